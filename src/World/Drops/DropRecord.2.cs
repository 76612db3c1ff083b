using Godot;
using Zalteno.Core.Items;

namespace Zalteno.Core.World.Drops;

/// <summary>Saved state of one dropped item.</summary>
public readonly record struct DropRecord(
    string ItemId,
    int Count,
    float Condition,
    Vector3 Position,
    Vector3 Rotation,
    int Loaded = -1,
    FireMode Mode = FireMode.Single,
    double Since = double.NaN,
    float Aged = 0f,
    float Share = 1f,
    string Mods = null);
