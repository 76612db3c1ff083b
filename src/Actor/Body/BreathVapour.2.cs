using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.ScreenFx;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Actor.Body;

/// <summary>
/// Air exhaled out of the mouth: small puffs on the exhale phase of the breath, and nothing at
/// all while the body is underwater or dead, or while the air is too warm for it to show.
/// A simulated body takes its exhale from the screen effects. Any other body runs its own
/// breath cycle, paced by its stamina.
/// </summary>
public sealed partial class BreathVapour : Node3D
{
    /// <summary>
    /// Mouth offset in the head bone's space.
    /// </summary>
    private static readonly Vector3 MouthInHead = new(0, -0.035f, 0.115f);

    private PlayerController _body = null!;

    private CpuParticles3D _puff = null!;

    /// <summary>
    /// Bones on the watched skeleton: <c>-1</c> while the skeleton has none. They are resolved
    /// when the watch attaches, not polled per frame.
    /// </summary>
    private int _head = -1;
    private int _neck = -1;
    private int _upperChest = -1;
    private Skeleton3D? _skeleton;

    /// <summary>
    /// Head bone pose in skeleton space. It is captured each time the skeleton updates, as long
    /// as the pose's basis is not degenerate.
    /// </summary>
    private Transform3D _headPose;
    private bool _haveHeadPose;

    private float _phase;
    private float _amount;

    /// <summary>
    /// Outdoor air the body is standing in. A simulated body reads it every frame. Any other
    /// body samples it again every two seconds.
    /// </summary>
    private float _airTimer;
    private float _airC = 15f;
    private float _airHumidity = 0.6f;
    private Vector2 _wind;

    private Vector3 _lastMouth;
    private Vector3 _mouthVelocity;
    private bool _haveMouth;

    /// <summary>
    /// Shared puff material, built once.
    /// </summary>
    private static StandardMaterial3D? _material;

    /// <summary>
    /// Exhale progress below which puffs are emitted.
    /// </summary>
    private const float PuffUntil = 0.55f;

    /// <summary>
    /// Offset from the first-person eye to the mouth.
    /// </summary>
    private const float EyeToMouthDown = 0.075f;
    private const float EyeToMouthForward = 0.03f;

    /// <summary>
    /// Amount rises from 0 at 7 °C and upward to its full value at -10 °C and below. Humidity
    /// scales it from 0.55 when dry to 1.0 when saturated, so dry air at -10 °C gives 0.55.
    /// </summary>
    public static float Amount(float airC, float humidity) =>
        ScreenFxModel.Ramp(7f, -10f, airC) * (PuffUntil + 0.45f * Mathf.Clamp(humidity, 0, 1));

    public override void _Ready()
    {
        _body = GetParent() as PlayerController;

        // TopLevel makes the node ignore its parent's transform, because the global position is
        // set by hand each frame.
        TopLevel = true;
        PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off;

        // A random starting phase keeps bodies from breathing in step with each other.
        _phase = GD.Randf();

        _puff = new CpuParticles3D
        {
            Name = "Puff",
            Emitting = false,
            LocalCoords = false,
            Amount = 40,
            Lifetime = 1.4f,
            Mesh = new QuadMesh { Size = new(0.24f, 0.24f) },
            MaterialOverride = BuildMaterial(),
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = 0.02f,
            Spread = 14,
            InitialVelocityMin = 0.6f,
            InitialVelocityMax = 1.0f,
            DampingMin = 0.7f,
            DampingMax = 1.2f,
            ScaleAmountMin = 0.7f,
            ScaleAmountMax = 1.3f,
            ColorRamp = new Gradient
            {
                Offsets = [0.0f, 0.08f, 0.45f, 1.0f],
                Colors =
                [
                    new(1, 1, 1, 0),
                    new(1, 1, 1, 1),
                    new(1, 1, 1, 0.45f),
                    new(1, 1, 1, 0),
                ],
            },
            AngleMin = 0,
            AngleMax = 360,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };

        // Puffs grow over their life: a third of full size at spawn, well past it at the end.
        Curve scaleCurve = new() { MaxValue = 3 };
        scaleCurve.AddPoint(new Vector2(0, 0.3f));
        scaleCurve.AddPoint(new Vector2(0.35f, 1.4f));
        scaleCurve.AddPoint(new Vector2(1, 2.6f));
        _puff.ScaleAmountCurve = scaleCurve;

        AddChild(_puff);
    }

    public override void _Process(double delta)
    {
        // The parent may not be a player body, or may already be freed.
        if (_body is null || !GodotObject.IsInstanceValid(_body))
            return;
        float dtf = (float)delta;
        ReadAir(dtf);
        float t = Exhale(dtf);
        // Puffs appear only in the early part of the exhale, and never while dead, in water, or
        // when the vapour would be too faint to see.
        bool puffing = !_body.IsDead && _body.Medium != PlayerController.MovementMedium.Water
            && _amount > 0.02f && t >= 0 && t < PuffUntil;
        (Vector3 Point, Vector3 Forward)? mouth = Mouth();
        if (mouth.HasValue)
        {
            (Vector3 mouthPoint, Vector3 forward) = mouth.Value;
            TrackMouth(mouthPoint, dtf);
            GlobalPosition = mouthPoint;
            bool heated = _body.CurrentSeat is { Heated: true };
            // In a heated seat, the puffs are simulated in local space so they ride along with the
            // vehicle instead of trailing behind it.
            if (_puff.LocalCoords != heated) _puff.LocalCoords = heated;
            // In local space the puffs already follow the seat, so adding the mouth's own motion
            // would push them along twice.
            if (heated) _mouthVelocity = Vector3.Zero;
            if (puffing)
            {
                Aim(forward);
                _puff.Color = new(0.93f, 0.95f, 0.98f, 0.8f * _amount);
            }
        }
        if (_puff.Emitting != puffing)
            _puff.Emitting = puffing;
    }

    /// <summary>
    /// Smoothed mouth velocity. A jump faster than 40 m/s is treated as a teleport and
    /// resets it.
    /// </summary>
    private void TrackMouth(Vector3 mouth, float dt)
    {
        if (_haveMouth && dt > 0)
        {
            Vector3 velocity = (mouth - _lastMouth) / dt;
            // A jump faster than 40 m/s is treated as a teleport. It resets the velocity so one
            // frame cannot fling the puffs across the world.
            _mouthVelocity = velocity.LengthSquared() > 40 * 40f
                ? Vector3.Zero
                : _mouthVelocity.Lerp(velocity, 1 - Mathf.Exp(-12 * dt));
        }
        _lastMouth = mouth;
        _haveMouth = true;
    }

    private void Aim(Vector3 forward)
    {
        // Puffs leave about 0.8 m/s along the facing, tilted a little downward, plus most of the
        // mouth's own motion.
        Vector3 velocity = (forward + Vector3.Down * 0.15f).Normalized() * 0.8f + _mouthVelocity * 0.8f;
        float speed = velocity.Length();
        _puff.Direction = speed > 0.01f ? velocity / speed : forward;
        _puff.InitialVelocityMin = speed * 0.8f;
        _puff.InitialVelocityMax = speed * 1.1f;
        // Faster puffs are damped harder so they still stop close to the face.
        float baseline = 1.4f + speed * 1.2f;
        _puff.DampingMin = baseline * 0.8f;
        _puff.DampingMax = baseline * 1.2f;
        // Wind pushes the puffs sideways, with a slight lift.
        float windGrade = _wind.Length();
        // Sway has magnitude 0.45·|wind| plus baseline·min(1, |wind|/1.5), which offsets the
        // damping so the drift still shows. For example, with wind 3 and baseline 2, the sway is
        // 1.35 + 2 = 3.35.
        Vector2 sway = windGrade > 0.01f ? _wind * (0.45f + baseline * Mathf.Min(1, windGrade / 1.5f) / windGrade) : Vector2.Zero;
        _puff.Gravity = new(sway.X, 0.12f, sway.Y);
    }

    private float Exhale(float dt)
    {
        if (_body.Simulated
            && ScreenEffects.Instance is { } effects)
            return effects.ExhaleProgress;

        // Own breath cycle, faster the more exhausted the body is.
        float exhaustion = 0;
        PlayerVitals? vitals = _body.GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
        if (vitals is not null)
            exhaustion = ScreenFxModel.Exhaustion(vitals.CurrentStamina / Mathf.Max(vitals.MaxStamina, 1));
        // BreathRate is per minute, so dividing by 60 turns it into cycles per second. PosMod
        // keeps the phase in [0, 1).
        _phase = Mathf.PosMod(_phase + dt * ScreenFxModel.BreathRate(exhaustion, 0, 0) / 60f, 1);
        return ScreenFxModel.ExhaleProgress(_phase);
    }

    private void ReadAir(float dt)
    {
        WeatherManager? weather = WeatherManager.Instance;
        if (weather is null)
        {
            // With no weather there is nothing to read, so the puffs are switched off.
            _amount = 0;
            return;
        }
        if (_body.Simulated)
        {
            WeatherSample sample = weather.AtPlayer;
            _airC = sample.TemperatureC;
            _airHumidity = sample.Humidity;
            _wind = sample.Wind;
        }
        else
        {
            _airTimer -= dt;
            if (_airTimer <= 0)
            {
                // A body that is not simulated resamples only every two seconds and keeps its last
                // air values in between.
                _airTimer = 2f;
                WeatherSample sample = weather.SampleAt(_body.GlobalPosition);
                _airC = sample.TemperatureC;
                _airHumidity = sample.Humidity;
                _wind = sample.Wind;
            }
        }
        // A heated seat breathes cabin air, out of the wind.
        if (_body.CurrentSeat is { Heated: true } seat)
        {
            _wind = Vector2.Zero;
            _amount = Amount(seat.Vehicle.CabinAirC(_airC), _airHumidity);
            return;
        }
        PlayerVitals? vitals = _body.Vitals;
        if (vitals is not null && vitals.IndoorShare > 0.05f)
            _wind = _wind.Lerp(Vector2.Zero, vitals.IndoorShare);
        _amount = Amount(_airC, _airHumidity);
    }

    public override void _ExitTree()
    {
        // Detach from the skeleton so its update signal no longer calls into this freed node.
        Watch(null);
    }

    /// <summary>
    /// Mouth position and facing in world space. Without a head bone, the mouth is placed above
    /// the body along its model yaw. In first person it is placed just below and in front of the
    /// eye, facing where the camera looks. Otherwise it comes from the head bone's pose.
    /// </summary>
    private (Vector3 Point, Vector3 Forward)? Mouth()
    {
        PlayerController body = _body;
        // Rebind only when the body swaps skeletons, so bone lookups run once per skeleton and not
        // every frame.
        if (body.Skeleton != _skeleton)
            Watch(body.Skeleton);
        if (_skeleton is null || _head < 0 || !GodotObject.IsInstanceValid(_skeleton))
        {
            Vector3 facing = new(-Mathf.Sin(body.ModelYaw), 0, -Mathf.Cos(body.ModelYaw));
            // Without a head bone the mouth sits at a fixed height of 1.58 m, pushed forward along
            // the model's yaw.
            return (body.GlobalPosition + Vector3.Up * 1.58f + facing * MouthInHead.Z, facing);
        }
        Transform3D skeletonTransform = _skeleton.GlobalTransform;
        if (body.IsFirstPersonVisuals && _neck >= 0)
        {
            Camera3D? camera = GetViewport().GetCamera3D();
            if (camera is not null)
            {
                // Without an upper chest bone, the eye offset is applied unrotated.
                Basis chest = _upperChest < 0
                    ? Basis.Identity
                    : _skeleton.GetBoneGlobalPose(_upperChest).Basis.Orthonormalized();
                Vector3 eye = skeletonTransform * (_skeleton.GetBoneGlobalPose(_neck).Origin + chest * PlayerController.FirstPersonEyeOffset);
                Vector3 look = -camera.GlobalBasis.Z;
                return (eye + Vector3.Down * EyeToMouthDown + look * EyeToMouthForward, look);
            }
        }
        // Prefer the pose captured on the skeleton's last update. Only before the first capture is
        // the bone read directly.
        Transform3D headPose = _haveHeadPose ? _headPose : _skeleton.GetBoneGlobalPose(_head);
        Basis headBasis = headPose.Basis.Orthonormalized();
        Vector3 mouthPoint = skeletonTransform * (headPose.Origin + headBasis * MouthInHead);
        // The head's local +Z is taken as the facing direction.
        Vector3 forward = (skeletonTransform.Basis * headBasis.Z).Normalized();
        return (mouthPoint, forward);
    }

    private void Watch(Skeleton3D? skeleton)
    {
        // Unsubscribe only from a skeleton that still exists, since one that is already freed
        // cannot be touched.
        if (_skeleton is not null && GodotObject.IsInstanceValid(_skeleton))
            _skeleton.SkeletonUpdated -= OnSkeletonUpdated;
        _skeleton = skeleton;
        _haveHeadPose = false;
        _head = _neck = _upperChest = -1;
        if (skeleton is null)
            return;
        _head = skeleton.FindBone("Head");
        _neck = skeleton.FindBone("Neck");
        _upperChest = skeleton.FindBone("UpperChest");
        skeleton.SkeletonUpdated += OnSkeletonUpdated;
    }

    private void OnSkeletonUpdated()
    {
        if (_skeleton is null || _head < 0)
            return;
        Transform3D pose = _skeleton.GetBoneGlobalPose(_head);
        // A near-zero determinant marks a collapsed pose, for example a bone scaled to zero. That
        // pose is skipped and the last good one is kept.
        if (Mathf.Abs(pose.Basis.Determinant()) > 1e-6f)
        {
            _headPose = pose;
            _haveHeadPose = true;
        }
    }

    private static StandardMaterial3D BuildMaterial()
    {
        // The material is built only once and shared by every instance.
        if (_material is not null)
            return _material;
        StandardMaterial3D material = new()
        {
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            BillboardKeepScale = true,
            VertexColorUseAsAlbedo = true,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            DisableReceiveShadows = true,
            Roughness = 1f,
            BacklightEnabled = true,
            Backlight = new Color(0.85f, 0.85f, 0.85f, 1f),
            DistanceFadeMode = BaseMaterial3D.DistanceFadeModeEnum.PixelAlpha,
            DistanceFadeMinDistance = 0.3f,
            DistanceFadeMaxDistance = 1f,
            AlbedoTexture = Precipitation.BuildPuffTexture(),
        };
        _material = material;
        return _material;
    }
}
