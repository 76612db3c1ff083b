using Godot;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// The tail lift on a truck that carries one: the platform's size, the height of its hinge above the ground, and the seconds a tilt and a lower take.
/// </summary>
public sealed record TailLiftSpec(Vector3 PlatformSize, float GroundHingeHeight, float TiltSeconds, float LowerSeconds);
