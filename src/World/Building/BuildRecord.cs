/*
 * Immutable value describing one placed item: id, position, yaw, health.
 */
namespace Zalteno.Core.World.Building;

/// <summary>
/// As a record struct, equality compares all four fields by value.
/// </summary>
public readonly record struct BuildRecord(string ItemId, Godot.Vector3 Position, float Yaw, float Health);
