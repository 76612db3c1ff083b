using System.Collections.Generic;
using Godot;
using Zalteno.Core.Audio;
using Zalteno.Core.World;
using Zalteno.Core.World.Fx;

namespace Zalteno.Core.Combat;

/// <summary>
/// A candle flare in flight, and then on the ground wearing out. It carries the whole job on
/// its own: a point `OmniLight3D` on a short budget (at most <see cref="MaxLit"/> at once), a
/// flame core that's a plain unshaded sprite rather than a lit mesh, hot smoke rising off it
/// and steered by the wind, and a hiss made from the campfire loop pitched up.
///
/// Once it lands it sticks to what it hit and, on the peer that owns the fire field, now and
/// then tries to ignite what's near it while it still burns bright.
/// </summary>
public sealed partial class FlareFx : Node3D
{
    // The speed quadratic drag settles a falling flare at, rather than a hard clamp on its velocity.
    public const float TerminalSpeed = 25f;
    // A hard cap on how many flares at once are actually lit: a new one culls the oldest.
    public const int MaxLit = 8;

    // How far a flare's own light reaches.
    public const float LightRange = 70f;
    private const float FadeSeconds = 1.2f; // the last bit of its own burn, rather than a hard cut-off when `Brightness` hits 0
    private const float LightEnergy = 6f; // the `OmniLight3D`'s own energy at full brightness
    private const float HissDb = -4f; // the flare's own hiss, kept just under the campfire loop so the two together don't swamp a noisy area

    private static readonly List<FlareFx> Lit = new List<FlareFx>();

    private Vector3 _velocity;   // launch, then drag-limited fall
    private float _gravity;      // the thrower's own gravity, snapshotted at spawn
    private float _burn;         // seconds
    private float _age;          // seconds since `Launch`
    private bool _landed;        // locked to the surface struck rather than falling through it once it hits
    private float _igniteTimer;  // counts down once landed; an ignition attempt each time it runs out
    private uint _mask;

    private Rid _exclude;
    private OmniLight3D _light;
    private CpuParticles3D _smoke;
    private AudioStreamPlayer3D _hiss; // null if the campfire loop itself is unavailable for some reason; everything else below doesn't depend on it
    private MeshInstance3D _star;
    private StandardMaterial3D _starMaterial;
    private Color _colour;

    public static FlareFx Launch(Node parent, Vector3 from, Vector3 velocity, float burnSeconds,
        Color colour, float gravity, uint mask, Rid exclude)
    {
        if (!parent.IsInsideTree() || burnSeconds <= 0f) return null;
        var scene = parent.GetTree().CurrentScene;
        if (scene == null) return null;

        // Oldest-first cull, so the new flare is always the one that gets lit.
        while (Lit.Count >= MaxLit)
        {
            var oldest = Lit[0];
            Lit.RemoveAt(0);
            if (IsInstanceValid(oldest)) oldest.QueueFree();
        }

        var fx = new FlareFx
        {
            Name = "Flare",
            _velocity = velocity,
            _gravity = gravity, _burn = burnSeconds,
            _mask = mask, _exclude = exclude, _colour = colour,
        };
        // Children must exist before AddChild, because _Ready runs inside it and plays the hiss.
        fx.Build();
        // It goes under the current scene, not `parent`, so freeing the thrower doesn't take the
        // flare with it.
        scene.AddChild(fx);
        // Set once it is in the tree, so the position is in world space.
        fx.GlobalPosition = from;
        Lit.Add(fx);
        return fx;
    }

    /// <summary>
    /// Explicit Euler step with quadratic drag k = g / 25². At 25 m/s the drag k·v² equals g, so
    /// the fall levels off there. With g = 9.8, k ≈ 0.0157.
    /// </summary>
    public static Vector3 Step(Vector3 velocity, float gravity, float dt)
    {
        // Quadratic drag that balances gravity exactly at `TerminalSpeed`, so the fall eases into it.
        var k = gravity / (TerminalSpeed * TerminalSpeed);
        var accel = Vector3.Down * gravity - velocity * (k * velocity.Length());
        return velocity + accel * dt;
    }

    /// <summary>
    /// Ramps up over the first 0.1 s and down over the last FadeSeconds, then returns 0 from `burn`
    /// on. With burn 10 at age 9.4 that is 1 × 0.6/1.2 = 0.5. A burn under 1.2 s never reaches full
    /// brightness.
    /// </summary>
    public static float Brightness(float age, float burn)
    {
        if (age >= burn || burn <= 0f) return 0f;
        var fadeIn = Mathf.Clamp(age / 0.1f, 0f, 1f);
        var fadeOut = Mathf.Clamp((burn - age) / FadeSeconds, 0f, 1f);
        return fadeIn * fadeOut;
    }

    public override void _ExitTree() {
        // Covers every way out: burn-out, falling out of the world, being culled or a freed parent
        // body.
        Lit.Remove(this);
    }
    public override void _Ready() {
        _hiss?.Play();
    }

    public override void _PhysicsProcess(double delta)
    {
        var dt = (float)delta;
        _age += dt;

        var b = Brightness(_age, _burn);
        // The brightness is already 0 here, so the last frame never goes dark before freeing.
        if (_age >= _burn) { QueueFree(); return; }

        // Lies roughly between 0.61 and 1.03.
        var flicker = 0.82f + 0.18f * Mathf.Sin(_age * 37f) * Mathf.Sin(_age * 23f + 1.3f) + 0.06f * (GD.Randf() - 0.5f);
        _light.LightEnergy = LightEnergy * b * flicker;
        _smoke.Emitting = b > 0.3f;
        // Wind steers the smoke downstream; the light, the glow and the hiss carry on unaffected.
        _smoke.Gravity = FireWind.CurrentAt(GlobalPosition, 1f).SmokeGravity(0.38f);
        if (_hiss != null)
            _hiss.VolumeDb = Mathf.LinearToDb(Mathf.Max(b, 0.001f)) + HissDb;
        _starMaterial.EmissionEnergyMultiplier = 8f * b * flicker; // same flicker as the light
        _star.Scale = Vector3.One * Mathf.Max(0.05f, b); // fades with `b` instead of just snapping on with the light's own fade-in

        if (_landed)
        {
            _igniteTimer -= dt;
            // Attempts come 1.6 s after landing, then every 2.4 s while the brightness stays above
            // 0.35. Only the fire field's authority acts on them.
            if (_igniteTimer <= 0f && b > 0.35f)
            {
                _igniteTimer = 2.4f;
                var field = FireField.Current;
                if (field != null && field.IsAuthority)
                    field.ServerTryIgniteNear(GlobalPosition, 2.2f, 1.8f, false, 1);
            }
            return;
        }

        var from = GlobalPosition;
        _velocity = Step(_velocity, _gravity, dt);
        var to = from + _velocity * dt;
        // Treated as having fallen out of the world.
        if (to.Y < -500f) { QueueFree(); return; }

        var exclude = new Godot.Collections.Array<Rid> { _exclude };
        var hit = Rays.Cast(GetWorld3D().DirectSpaceState, from, to, _mask, exclude, true);
        if (!hit.Collided)
        {
            GlobalPosition = to;
            return;
        }

        _landed = true;
        _igniteTimer = 1.6f;
        // Nudged 0.08 along the normal so the sprite and light sit just off the surface, not
        // inside it.
        GlobalPosition = hit.Position + hit.Normal * 0.08f;
        var landField = FireField.Current;
        if (landField != null && landField.IsAuthority)
            landField.ServerTryIgniteNear(GlobalPosition, 3.1f, 1.9f, true, 1);

        // Ride along with whatever moving thing it struck; static geometry never moves, so stay put.
        if (hit.Collider is Node3D body && body is not StaticBody3D && body.IsInsideTree())
            Reparent(body, true);
    }

    private void Build()
    {
        _starMaterial = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            AlbedoColor = _colour.Lerp(Colors.White, 0.55f),
            EmissionEnabled = true,
            Emission = _colour.Lerp(Colors.White, 0.3f),
            EmissionEnergyMultiplier = 8f,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled,
        };
        _star = new MeshInstance3D
        {
            Name = "Star",
            Mesh = new SphereMesh { Radius = 0.09f, Height = 0.18f, RadialSegments = 8, Rings = 4 },
            MaterialOverride = _starMaterial,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(_star);

        _light = new OmniLight3D
        {
            Name = "FlareLight",
            LightColor = _colour,
            LightEnergy = 0f,
            OmniRange = LightRange,
            OmniAttenuation = 1.6f,
            ShadowEnabled = false,
        };
        AddChild(_light);

        var smokeMaterial = FireWind.CreateFireSmokeMaterial(0.94f, 0.74f, 0.45f, 0.58f, 2.5f, 0.65f, _colour, 0.32f, 2, 0.64f);
        var ramp = new Gradient
        {
            Offsets = new[] { 0f, 0.15f, 1f },
            Colors = new[]
            {
                new Color(0.9f, 0.86f, 0.84f, 0f),
                new Color(0.8f, 0.79f, 0.78f, 0.55f),
                new Color(0.66f, 0.68f, 0.7f, 0f),
            },
        };
        var scaleCurve = new Curve();
        scaleCurve.AddPoint(new Vector2(0f, 0.32f));
        scaleCurve.AddPoint(new Vector2(1f, 1.25f));
        var wind = FireWind.Current(1f);
        _smoke = new CpuParticles3D
        {
            Name = "FlareSmoke",
            LocalCoords = false,
            Emitting = true,
            Amount = 70,
            Lifetime = 3.8f,
            Mesh = new QuadMesh { Size = new Vector2(1.05f, 1.05f) },
            MaterialOverride = smokeMaterial,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Direction = Vector3.Up,
            Spread = 25f,
            InitialVelocityMin = 0.12f,
            InitialVelocityMax = 0.55f,
            Gravity = wind.SmokeGravity(0.38f),
            DampingMin = 0.3f,
            DampingMax = 0.6f,
            AngleMin = 0f,
            AngleMax = 360f,
            AngularVelocityMin = -26f,
            AngularVelocityMax = 26f,
            AnimOffsetMin = 0f,
            AnimOffsetMax = 1f,
            ScaleAmountMin = 0.65f,
            ScaleAmountMax = 1.3f,
            ScaleAmountCurve = scaleCurve,
            ColorRamp = ramp,
        };
        AddChild(_smoke);

        // The hiss a real flare makes, leaning on the campfire loop pitched up.
        var loop = SampleBank.Loop("res://Assets/Audio/Ambience/campfire_loop.ogg");
        if (loop != null)
        {
            _hiss = new AudioStreamPlayer3D
            {
                Name = "FlareHiss",
                Stream = loop,
                PitchScale = 1.9f,
                VolumeDb = HissDb,
                MaxDistance = 45f,
                UnitSize = 4f,
                AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.InverseDistance,
                Bus = "SFX",
            };
            AddChild(_hiss);
        }
    }
}
