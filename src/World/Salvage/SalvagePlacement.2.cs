/*
 * Immutable value record pairing a salvage id with its position, yaw and yield; equality compares
 * all four fields.
 */
using Godot;

namespace Zalteno.Core.World.Salvage;

public readonly record struct SalvagePlacement(SalvageId Id, Vector3 Position, float Yaw, int Yield);
