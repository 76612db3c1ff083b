namespace Zalteno.Core.World.Gen.Civil;

/// <summary>
/// One piece of a building: what it is, where it stands, which way it faces,
/// how it is scaled, and its paint.
/// </summary>
public readonly record struct PiecePlacement(string Piece, float X, float Y, float Z,
                                             float ForwardX, float ForwardZ,
                                             float ScaleX, float ScaleY, float ScaleZ,
                                             uint Paint = 0u);
