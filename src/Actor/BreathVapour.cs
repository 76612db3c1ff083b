/*
 * Draws breath vapour as a top-level particle node in front of its parent player's mouth. Each
 * frame, _Process refreshes the air sample through ReadAir and turns it into an opacity with
 * Amount. It then advances or reads the breathing phase through Exhale, and emits only during the
 * early part of each exhale, while the body is alive, out of water and the opacity is above .02.
 * Mouth places and aims the emitter at the head bone or at a fixed height. The particle material
 * is built once and shared through a static field.
 */
namespace Zalteno.Core.Actor;

using Godot;
using Zalteno.Core.Client.ScreenFx;
using Zalteno.Core.World.Weather;

public sealed partial class BreathVapour : Node3D
{
    private const float MouthForward = .13f;
    private const float MouthUp = .04f;
    /// <summary>
    /// Used twice: as the exhale progress below which puffs emit, and as the floor of the humidity
    /// factor in Amount. That factor runs from .55 at humidity 0 to 1 at humidity 1.
    /// </summary>
    private const float PuffUntil = .55f;
    private static StandardMaterial3D _material;

    private PlayerController _body;
    private CpuParticles3D _puff;
    /// <summary>
    /// A value of -1 means no head bone. It is recomputed only when the body's Skeleton reference
    /// changes.
    /// </summary>
    private int _head = -1;
    private Skeleton3D _skeleton;
    private float _phase;
    private float _amount;
    /// <summary>
    /// Starts at 0, so a non-simulated body samples the weather on its first frame.
    /// </summary>
    private float _airTimer;
    private float _airC = 15f;
    private float _airHumidity = .6f;
    private Vector2 _wind;

    /// <summary>How opaque the breath should be. An exhalation shows
    /// itself where the air is below 7 C, and more so as it grows
    /// humid. Above 7 C there is no vapour at all.</summary>
    public static float Amount(float airC, float humidity) =>
        ScreenFxModel.Ramp(7f, -10f, airC) * (PuffUntil + .45f * Mathf.Clamp(humidity, 0f, 1f));

    public override void _Ready()
    {
        _body = GetParent() as PlayerController;
        // Detaches the node from the parent's transform, so the world GlobalPosition set in
        // _Process is where it stays.
        TopLevel = true;
        // A random start phase keeps bodies on the fallback phase in Exhale from breathing in
        // step.
        _phase = GD.Randf();

        // LocalCoords is false, so emitted puffs stay where they were released when the node moves
        // with the head.
        _puff = new CpuParticles3D
        {
            Name = "Puff",
            Emitting = false,
            LocalCoords = false,
            Amount = 24,
            Lifetime = 1.7f,
            Mesh = new QuadMesh { Size = new Vector2(.24f, .24f) },
            MaterialOverride = BuildMaterial(),
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = .02f,
            Spread = 14f,
            InitialVelocityMin = .6f,
            InitialVelocityMax = 1f,
            DampingMin = .7f,
            DampingMax = 1.2f,
            ScaleAmountMin = .8f,
            ScaleAmountMax = 1.2f,
            ColorRamp = new Gradient
            {
                Offsets = new[] { 0f, .15f, 1f },
                Colors = new[]
                {
                    new Color(1, 1, 1, 0), new Color(1, 1, 1, 1),
                    new Color(1, 1, 1, 0),
                },
            },
            // Without an angular spread every puff billboards to exactly the
            // same plane and a column reads as one painted card.
            AngleMin = 0f,
            AngleMax = 360f,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        // MaxValue 3 lets the 2.6 point fit. Puffs grow from .3 to 2.6 times their size over their
        // lifetime.
        _puff.ScaleAmountCurve = new Curve
        {
            MaxValue = 3f,
        };
        _puff.ScaleAmountCurve.AddPoint(new Vector2(0f, .3f));
        _puff.ScaleAmountCurve.AddPoint(new Vector2(.35f, 1.4f));
        _puff.ScaleAmountCurve.AddPoint(new Vector2(1f, 2.6f));
        AddChild(_puff);
    }

    public override void _Process(double delta)
    {
        // With no valid PlayerController parent, nothing is updated and Emitting keeps its last
        // value.
        if (_body is null || !GodotObject.IsInstanceValid(_body)) return;

        float dt = (float)delta;
        ReadAir(dt);
        float phaseLoop = Exhale(dt);
        bool exhaling = !_body.IsDead
            && _body.Medium != PlayerController.MovementMedium.Water
            && _amount > .02f
            && phaseLoop >= 0f && phaseLoop < PuffUntil;

        if (exhaling)
        {
            var mouth = Mouth();
            if (mouth is { } th)
            {
                GlobalPosition = th.Position;
                _puff.Direction = th.Forward + Vector3.Down * .15f;
                // Wind X/Y maps to world X/Z at .18 strength, plus a .1 upward lift. For example,
                // wind (5, 0) gives gravity (.9, .1, 0).
                _puff.Gravity = new Vector3(_wind.X * .18f, .1f, _wind.Y * .18f);
                // Full vapour (amount 1) gives .8 alpha.
                _puff.Color = new Color(.93f, .95f, .98f, .8f * _amount);
            }
        }

        // Emitting is assigned only when it changes, not on every frame.
        if (_puff.Emitting != exhaling) _puff.Emitting = exhaling;
    }

    /// <summary>Where in the breathing cycle we are, as the exhale
    /// progress.</summary>
    private float Exhale(float dt)
    {
        // If ScreenEffects has no instance, this falls through to the locally kept phase.
        if (_body.Simulated)
        {
            // The local body's phase is read straight off ScreenEffects so
            // the breath here and the one on screen move at the same time.
            var fx = ScreenEffects.Instance;
            if (fx is not null) return fx.ExhaleProgress;
        }

        float exhaustion = 0f;
        var vitals = _body.GetNodeOrNull<PlayerVitals>("Vitals");
        if (vitals is not null)
            exhaustion = ScreenFxModel.Exhaustion(
                vitals.CurrentStamina / Mathf.Max(vitals.MaxStamina, 1f));

        // The rate is divided by 60 as cycles per minute. For example, 12 per minute over dt .5
        // advances the phase by .1. PosMod wraps the phase into [0, 1).
        _phase = Mathf.PosMod(
            _phase + dt * ScreenFxModel.BreathRate(exhaustion, 0f, 0f) / 60f, 1f);
        return ScreenFxModel.ExhaleProgress(_phase);
    }

    private void ReadAir(float dt)
    {
        var weather = WeatherManager.Instance;
        // With no weather, the amount is zero, which stops emission.
        if (weather is null) { _amount = 0f; return; }

        if (_body.Simulated)
        {
            var sample = weather.AtPlayer;
            _airC = sample.TemperatureC;
            _airHumidity = sample.Humidity;
            _wind = sample.Wind;
        }
        else
        {
            _airTimer -= dt;
            if (_airTimer <= 0f)
            {
                // Remote bodies resample only every 2 seconds.
                _airTimer = 2f;
                var sample = weather.SampleAt(_body.GlobalPosition);
                _airC = sample.TemperatureC;
                _airHumidity = sample.Humidity;
                _wind = sample.Wind;
            }
        }

        _amount = Amount(_airC, _airHumidity);
    }

    /// <summary>Where the breath leaves the body, in world space, and the
    /// way it points. Built from the head bone when there is one, which is
    /// what keeps it level with the nose as the body breathes and looks
    /// around, and otherwise from the body's own yaw a little above the
    /// origin.</summary>
    private (Vector3 Position, Vector3 Forward)? Mouth()
    {
        var body = _body;
        // Yaw 0 gives (0, 0, -1), the forward direction in Godot.
        var forward = new Vector3(-Mathf.Sin(body.ModelYaw), 0f, -Mathf.Cos(body.ModelYaw));

        if (!ReferenceEquals(body.Skeleton, _skeleton))
        {
            _skeleton = body.Skeleton;
            _head = _skeleton?.FindBone("Head") ?? -1;
        }

        Vector3 mouth;
        // The bone pose is skeleton-relative, so the skeleton's GlobalTransform carries it into
        // world space.
        if (_skeleton is not null && _head >= 0 && GodotObject.IsInstanceValid(_skeleton))
            mouth = _skeleton.GlobalTransform * _skeleton.GetBoneGlobalPose(_head).Origin;
        else
            mouth = body.GlobalPosition + Vector3.Up * 1.62f;

        // Pushes the point .13 forward and .04 up from the head bone's origin toward the mouth.
        return (mouth + forward * MouthForward + Vector3.Up * MouthUp, forward);
    }

    private static StandardMaterial3D BuildMaterial()
    {
        // Every instance shares the first material built.
        if (_material is not null) return _material;

        var material = new StandardMaterial3D
        {
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            BillboardKeepScale = true,
            VertexColorUseAsAlbedo = true,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            DisableReceiveShadows = true,
            Roughness = 1f,
            AlbedoTexture = new GradientTexture2D
            {
                Width = 64,
                Height = 64,
                Fill = GradientTexture2D.FillEnum.Radial,
                FillFrom = new Vector2(.5f, .5f),
                FillTo = new Vector2(1f, .5f),
                Gradient = new Gradient
                {
                    Offsets = new[] { 0f, .4f, 1f },
                    Colors = new[] { new Color(1, 1, 1, .9f), new Color(1, 1, 1, .45f), new Color(1, 1, 1, 0) },
                },
            },
            BacklightEnabled = true,
            Backlight = new Color(.85f, .85f, .85f, 1f),
            DistanceFadeMode = BaseMaterial3D.DistanceFadeModeEnum.PixelAlpha,
            DistanceFadeMinDistance = .3f,
            DistanceFadeMaxDistance = 1f,
        };

        _material = material;
        return _material;
    }
}
