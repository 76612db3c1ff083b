using Godot;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// One vehicle&#8217;s tail lift.
/// </summary>
public sealed record TailLiftSpec(Vector3 PlatformSize, float GroundHingeHeight, float TiltSeconds, float LowerSeconds);
