using Godot;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// The rotor's own footprint on the ground: a dust ring centred on the rotor axis and a shader ring at the rotor edge.
/// The gameplay uniform is driven by the pilot's collective and the ground clearance, not by the rotor angular velocity.
/// </summary>
public sealed partial class RotorWash : Node3D
{
    /// <summary>The source is forced to zero above this height. The blow needs a surface.</summary>
    public float Reach { get; set; } = 16f;

    private GroundDust _dust;

    private static readonly StringName ParamWash = "rotor_wash";
    private static readonly StringName ParamWashRadius = "rotor_wash_radius";

    /// <summary>The frame the strongest wash was last picked in, and how strong it was.</summary>
    private static ulong _washFrame;
    private static float _washBest;

    /// <summary>Whether this wash was the last to write the shader globals.</summary>
    private bool _ownsWash;

    /// <summary>Position, radius and strength of the strongest wash this frame, or zero for none.</summary>
    public static (Vector3 position, float radius, float strength) Current { get; private set; }

    public override void _Ready()
    {
        // Top level, so the node ignores the airframe's tilt and stays level on the ground where
        // Drive places it.
        TopLevel = true;
        _dust = GroundDust.Create("Dust", amount: 150, lifetime: 2.2f, size: 3.2f);
        _dust.EmissionShape = CpuParticles3D.EmissionShapeEnum.Ring;
        _dust.EmissionRingAxis = Vector3.Up;
        _dust.EmissionRingRadius = 2.5f;
        _dust.EmissionRingInnerRadius = 1f;
        _dust.EmissionRingHeight = 0.2f;
        _dust.Direction = new Vector3(1, 0.08f, 0);      // mostly out, a little up
        _dust.Spread = 180f;
        _dust.Flatness = 0.9f;
        _dust.InitialVelocityMin = 7f;                   // outward at the floor, so it meets the ground and pushes out
        _dust.InitialVelocityMax = 14f;
        _dust.Gravity = new Vector3(0, 0.9f, 0);         // mostly buoyant, so the mushroom hangs
        _dust.DampingMin = 3.5f;
        _dust.DampingMax = 6f;
        AddChild(_dust);
    }
    /// <summary>
    /// <paramref name="power"/> is the thrust the pilot is actually using, 0..1. Height is ground clearance.
    /// </summary>
    public void Drive(Helicopter heli, float power, float dt)
    {
        // Full strength up to 4 above the ground, fading smoothly to zero at Reach; at 10 with
        // Reach 16 the factor is 0.5.
        float height = heli.HeightAboveGround;

        // The source is the ground column itself, so nothing is displaced while there is nothing to displace.
        power *= 1f - Mathf.SmoothStep(4f, Reach, height);
        // The ground point under the helicopter, raised 0.3: a helicopter at Y 20 with height 8
        // puts the source at Y 12.3.
        GlobalPosition = heli.GlobalPosition with { Y = heli.GlobalPosition.Y - height + 0.3f };

        // Fed every frame, not only when this helicopter wins the frame.
        (Color colour, float grain) = GroundDust.SurfaceAt(GlobalPosition);
        // Dust only shows above 0.12 power and while the helicopter is visible; grain never drops
        // below 0.35.
        _dust.Feed(power > 0.12f && heli.IsVisibleInTree() ? power : 0f, colour, Mathf.Max(grain, 0.35f), dt);
        // Overrides the speeds set in _Ready: power 0 gives 5..9, power 1 gives 13..21.
        _dust.InitialVelocityMin = 5f + 8f * power;
        _dust.InitialVelocityMax = 9f + 12f * power;
        _dust.SpeedScale = 0.8f + 0.4f * power;

        // Every rotor writes the same globals, so the strongest wash of the frame wins them.
        ulong frame = Engine.GetProcessFrames();
        // The first rotor in a new frame resets the best to -1, so even a zero wash wins and
        // clears the globals when it is alone.
        if (frame != _washFrame)
        {
            _washFrame = frame;
            _washBest = -1f;
        }
        if (power > _washBest)
        {
            _washBest = power;
            _ownsWash = power > 0f;
            Current = power > 0.001f ? (GlobalPosition, heli.RotorRadius, power) : default;
            RenderingServer.GlobalShaderParameterSet(ParamWash, new Vector4(GlobalPosition.X, GlobalPosition.Y, GlobalPosition.Z, power));
            RenderingServer.GlobalShaderParameterSet(ParamWashRadius, heli.RotorRadius);
        }
    }

    public override void _ExitTree()
    {
        // Only the last writer clears the globals, so a rotor leaving the tree does not blank
        // another's wash.
        if (_ownsWash)
        {
            Current = default;
            RenderingServer.GlobalShaderParameterSet(ParamWash, Vector4.Zero);
        }
    }
}
