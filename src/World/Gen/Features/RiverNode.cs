namespace Zalteno.Core.World.Gen.Features;

/// <summary>A centreline node of the river channel.</summary>
public readonly record struct RiverNode(float X, float Z, float BedY, float WaterY, float HalfWidth);
