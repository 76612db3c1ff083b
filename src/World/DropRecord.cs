/*
 * Immutable value record holding an item drop's identifier, count, condition, position and
 * rotation; Loaded defaults to -1 when omitted.
 */
using Godot;

namespace Zalteno.Core.World;

public readonly record struct DropRecord(string ItemId, int Count, float Condition, Vector3 Position, Vector3 Rotation, int Loaded = -1);
