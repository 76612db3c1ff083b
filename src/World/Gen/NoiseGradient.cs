#nullable enable
using System.Runtime.CompilerServices;

namespace Zalteno.Core.World.Gen;

/// <summary>
/// A differentiable noise evaluation: the scalar and its analytic gradient in model
/// coordinates. This is the currency erosion and flow speak — slope at every point of
/// the field without a single finite difference.
/// </summary>
public readonly record struct NoiseGradient(float Value, float Dx, float Dy);
