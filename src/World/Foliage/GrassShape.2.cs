namespace Zalteno.Core.World.Foliage;

/// <summary>
/// The shape a grass crowd wears: how long a blade grows, how wide the mat of them
/// is, the ranges of curve and stiffness, the blade's width and bulge, and how dry
/// the tips read.
/// </summary>
public readonly record struct GrassShape(
	float Height, float Spread,
	float CurveMin, float CurveMax,
	float StiffMin, float StiffMax,
	float BladeWidth, float Bulge,
	float TipDry
);
