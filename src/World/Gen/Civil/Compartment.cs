namespace Zalteno.Core.World.Gen.Civil;

/// <summary>
/// Rectangular room region inside a building footprint.
/// </summary>
public readonly record struct Compartment(
    CompartmentMotion Motion,
    float X, float Y, float Width, float Height);
