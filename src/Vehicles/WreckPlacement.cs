using Godot;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// One campaign vessel wreck - where a derelict hull lies and which hull type it lays down.
/// Value object (record -> value equality).
/// </summary>
/// <param name="Id">Stable placement index.</param>
/// <param name="SpecId">Campaign vessel hull type.</param>
/// <param name="Position">World position.</param>
/// <param name="Yaw">Heading in radians about +Y.</param>
public readonly record struct WreckPlacement(long Id, string SpecId, Vector3 Position, float Yaw);
