namespace Zalteno.Core.World.Gen.Civil;

/// <summary>Determinized furnishing instance.</summary>
public readonly record struct FurniturePlacement(
    int Index,
    FurnitureKind Kind,
    string Room,
    float X,
    float Y,
    float Z,
    float ForwardX,
    float ForwardZ);
