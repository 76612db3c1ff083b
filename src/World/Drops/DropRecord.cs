using Godot;
using Godot.Collections;
using Zalteno.Core.App;
using Zalteno.Core.Items;

namespace Zalteno.Core.World.Drops;

/// <summary>
/// One dropped stack as it is saved: the item, its count and condition, where it rests and how it lies. For a firearm it also holds how much of its
/// magazine is loaded and its firing mode. It further holds when the stack was left (<c>Since</c>), how long it has aged, its share and its mods.
/// NaN and `-1` stand for "nothing here" rather than a missing field, so a file written before a field existed reads as "none of it".
/// </summary>
public readonly record struct DropRecord(
	string ItemId,
	int Count,
	float Condition,
	Vector3 Position,
	Vector3 Rotation,
	int Loaded = -1,
	FireMode Mode = FireMode.Single,
	double Since = double.NaN,
	float Aged = 0.0f,
	float Share = 1.0f,
	string Mods = null);
