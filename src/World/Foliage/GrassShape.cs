namespace Zalteno.Core.World.Foliage;

/// <summary>
/// The shape of one grass kind: its silhouette, the ranges that keep its
/// blades from growing parallel, and the per-kind fields the grass material
/// pushes to the shader as one array each.
/// </summary>
/// <param name="Height">Height of the clump.</param>
/// <param name="Spread">Spread of the clump.</param>
/// <param name="CurveMin">Lowest blade curvature.</param>
/// <param name="CurveMax">Highest blade curvature.</param>
/// <param name="StiffMin">Lowest blade stiffness.</param>
/// <param name="StiffMax">Highest blade stiffness.</param>
/// <param name="BladeWidth">Width of a blade.</param>
/// <param name="Bulge">How much a blade bulges.</param>
/// <param name="TipDry">How dry a blade's tip reads.</param>
/// <param name="Whip">Wind whip.</param>
/// <param name="Flap">Wind flap.</param>
/// <param name="Lag">Wind lag.</param>
public readonly record struct GrassShape(
	float Height, float Spread,
	float CurveMin, float CurveMax,
	float StiffMin, float StiffMax,
	float BladeWidth, float Bulge, float TipDry,
	float Whip, float Flap, float Lag);
