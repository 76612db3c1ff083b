using Godot;

namespace Zalteno.Core.World.Water;

/// <summary>Everything the render needs for a submerged camera in one place.</summary>
/// <param name="Absorption">Per-channel extinction.</param>
/// <param name="Murk">The colour unabsorbed light trends towards.</param>
/// <param name="Murkiness">A global multiplier on how fast it trends there.</param>
/// <param name="GodRays">Crepuscular-ray intensity.</param>
/// <param name="CausticsStrength">Caustics intensity.</param>
/// <param name="CausticsDistance">How far the caustics reach.</param>
public readonly record struct WaterClarityValues(
    Vector3 Absorption, Color Murk, float Murkiness,
    float GodRays, float CausticsStrength, float CausticsDistance)
{
    // How far the eye sees: the distance at which the least absorbed channel, scaled by the
    // murkiness, has fallen to about 5% (e^-3).
    public float SightMetres => (float)(3.0 / (Mathf.Min(Absorption.X, Mathf.Min(Absorption.Y, Absorption.Z))
                                               * Murkiness));
}
