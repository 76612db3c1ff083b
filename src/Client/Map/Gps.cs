namespace Zalteno.Core.Client.Map;

public enum GpsLegKind
{
    Road    = 0,
    Terrain = 1,
    Water   = 2,
    Direct  = 3,
    /// <summary>A ride on a line the player does not steer, drawn as a solid line.</summary>
    Transit = 4,
}

public enum GpsTravelMode
{
    Foot = 0,
    Car  = 1,
    Boat = 2,
    Air  = 3,
}

/// <summary>
/// Every query takes only the horizontal x and z, and SnapToRoad returns a two-component vector.
/// </summary>
public interface IGpsGround
{
    float Height(float x, float z);
    float SlopeDegrees(float x, float z);
    float WaterDepth(float x, float z, float ground);
    bool OnRoad(float x, float z, float within);
    Godot.Vector2 SnapToRoad(float x, float z, float within);
}
