using Godot;

namespace Zalteno.Core.Vehicles;

/// <summary>Rotor wash: the downdraft hitting the ground under the aircraft and throwing dust off it. The ground shader gets its origin and strength through a global parameter.</summary>
public sealed partial class RotorWash : Node3D {
	public float Reach { get; set; } = 16.0F;

	static readonly StringName ParamWash = "rotor_wash"; // xyz origin, w strength
	static readonly StringName ParamWashRadius = "rotor_wash_radius"; // radius of the rotor disc
	GroundDust? _dust;

	public override void _Ready() {
		// Placed in world space each Drive call rather than following the helicopter's tilt.
		TopLevel = true;
		_dust = GroundDust.Create("Dust", 150, 2.2F, 3.2F);
		_dust.EmissionShape = CpuParticles3D.EmissionShapeEnum.Ring;
		_dust.EmissionRingAxis = Vector3.Up;
		_dust.EmissionRingRadius = 2.5F;
		_dust.EmissionRingInnerRadius = 1.0F;
		_dust.EmissionRingHeight = 0.2F;
		_dust.Direction = new Vector3(1.0F, 0.08F, 0.0F);
		_dust.Spread = 180.0F;
		_dust.Flatness = 0.9F;
		_dust.InitialVelocityMin = 7.0F;
		_dust.InitialVelocityMax = 14.0F;
		_dust.Gravity = new Vector3(0.0F, 0.9F, 0.0F); // buoyant, so it lingers where the wind left it
		_dust.DampingMin = 3.5F;
		_dust.DampingMax = 6.0F;
		AddChild(_dust);
	}

	/// <summary>power is the wash strength from the helicopter; it fades out with height above ground up to Reach.</summary>
	public void Drive(Helicopter heli, float power, float dt) {
		float agl = heli.HeightAboveGround;
		// Full strength up to 4 m above ground, fading smoothly to zero at Reach.
		float strength = power * (1.0F - Mathf.SmoothStep(4.0F, Reach, agl));

		// on the ground right under the disc
		var pos = heli.GlobalPosition;
		// Lifted 0.3 m so the ring emitter sits just above the surface under the aircraft.
		GlobalPosition = new Vector3(pos.X, pos.Y - agl + 0.3F, pos.Z);
		var (surface, density) = GroundDust.SurfaceAt(GlobalPosition);

		// Below 0.12 strength or when the helicopter is hidden, no dust is fed.
		_dust!.Feed(strength > 0.12F && heli.IsVisibleInTree() ? strength : 0.0F, surface, Mathf.Max(density, 0.35F), dt); // always a little loose under a rotor
		_dust.InitialVelocityMin = 5.0F + 8.0F * strength;
		_dust.InitialVelocityMax = 9.0F + 12.0F * strength;
		_dust.SpeedScale = 0.8F + 0.4F * strength;

		// The strongest wash this frame wins, since the ground shader holds only one
		ulong frame = Engine.GetProcessFrames();
		// Shared across all instances: the first wash in a new process frame resets the best, so
		// each frame starts fresh.
		if (frame != _washFrame) { _washFrame = frame; _washBest = -1.0F; }
		if (strength > _washBest) {
			_washBest = strength;
			// Only a positive winner owns the parameter and clears it when leaving the tree.
			_ownsWash = strength > 0.0F;
			RenderingServer.GlobalShaderParameterSet(ParamWash, new Vector4(GlobalPosition.X, GlobalPosition.Y, GlobalPosition.Z, strength));
			RenderingServer.GlobalShaderParameterSet(ParamWashRadius, heli.RotorRadius);
		}
	}

	static ulong _washFrame;
	static float _washBest;
	bool _ownsWash;

	public override void _ExitTree() {
		if (_ownsWash) RenderingServer.GlobalShaderParameterSet(ParamWash, Vector4.Zero);
	}
}
