using Godot;

namespace Zalteno.Core.Actor.Steering;

/// <summary>A circular ground hazard an actor steers around.</summary>
public readonly record struct HazardSpot(Vector3 Position, float Radius);
