using Godot;

using System.Linq;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.ScreenFx;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Actor.Body;

/// <summary>A puff of condensing breath at the face, shown in cold air during the first part of each exhale.
/// It rides the head through the skeleton's SkeletonUpdated and interpolates like the rest of the body.</summary>
public sealed partial class BreathVapour : Node3D
{
    /// <summary>Where the puff begins, in head bone space: under the mouth and nearly between the lips.
    /// Bone poses are skeleton-space, so this stays on the face as it moves.</summary>
    private static readonly Vector3 MouthInHead = new(0, -0.035f, 0.115f);

    /// <summary>The same spot in first person, from the camera-head bone's authored eye anchor.</summary>
    private const float EyeToMouthDown = 0.075f;
    private const float EyeToMouthForward = 0.03f;
    /// <summary>
    /// Fraction of the exhale during which the puff emits.
    /// </summary>
    private const float PuffUntil = 0.55f;

    private PlayerController _body;
    private CpuParticles3D _puff;
    private int _head = -1, _neck = -1, _upperChest = -1;

    private Skeleton3D _skeleton;
    private Transform3D _headPose;
    private bool _haveHeadPose;

    private float _phase, _amount, _airTimer, _airC = 15f, _airHumidity = .6f;
    private Vector2 _wind;

    // The mouth's own motion, carried into the world-space particles so the stream keeps up with the face.
    private Vector3 _lastMouth, _mouthVelocity;
    private bool _haveMouth;

    private static StandardMaterial3D _material;

    /// <summary>Ramps up as the air cools from 7 C to -10 C, scaled by humidity.</summary>
    public static float Amount(float airC, float humidity) =>
        ScreenFxModel.Ramp(7, -10, airC) * (.55f + .45f * Mathf.Clamp(humidity, 0f, 1f));

    /// <summary>Wind thins the puff, down to a fifth of its opacity in a strong wind.</summary>
    public static float WindDispersal(float windSpeed) => Mathf.Lerp(1f, .2f, Mathf.SmoothStep(3, 16, windSpeed));

    public override void _Ready()
    {
        _body = GetParent() as PlayerController;
        // Placed in world space every frame, so the parent's transform is not applied twice.
        TopLevel = true;
        PhysicsInterpolationMode = PhysicsInterpolationModeEnum.On;
        // A random start phase keeps bodies from breathing in step.
        _phase = GD.Randf();

        _puff = new CpuParticles3D
        {
            Name = "Puff", Emitting = false, LocalCoords = false, Amount = 40, Lifetime = 1.4f,
            Mesh = new QuadMesh { Size = new Vector2(.24f, .24f) }, MaterialOverride = BuildMaterial(),
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere, EmissionSphereRadius = .02f, Spread = 14,
            InitialVelocityMin = .6f, InitialVelocityMax = 1f, DampingMin = .7f, DampingMax = 1.2f,
            ScaleAmountMin = .7f, ScaleAmountMax = 1.3f,
            ColorRamp = new Gradient { Offsets = [0, 0.08f, 0.45f, 1], Colors = [new Color(1, 1, 1, 0), new Color(1, 1, 1, 1), new Color(1, 1, 1, .45f), new Color(1, 1, 1, 0)] },
            AngleMin = 0, AngleMax = 360,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        // Curve values are clamped to MaxValue, so it is raised to fit the 2.6 end point.
        var scale = new Curve { MaxValue = 3 };
        scale.AddPoint(new Vector2(0, .3f)); scale.AddPoint(new Vector2(.35f, 1.4f)); scale.AddPoint(new Vector2(1, 2.6f));
        _puff.ScaleAmountCurve = scale;
        AddChild(_puff);
    }

    public override void _Process(double delta)
    {
        if (_body == null || !GodotObject.IsInstanceValid(_body)) return;
        var dt = (float)delta;

        ReadAir(dt);
        var exhale = Exhale(dt);
        var show = !_body.IsDead && _body.Medium != PlayerController.MovementMedium.Water
            && _amount > .02f && exhale >= 0 && exhale < PuffUntil;

        var mouth = Mouth();
        if (mouth is { } m)
        {
            TrackMouth(m.Position, dt);
            GlobalPosition = m.Position;
            var local = _body is { CurrentSeat: { Heated: true } };
            // Properties are written only on change, here and for Emitting.
            if (_puff.LocalCoords != local) _puff.LocalCoords = local;
            // In local coordinates the particles already move with the vehicle, so adding the
            // mouth's motion would count it twice.
            if (local) _mouthVelocity = Vector3.Zero;
            if (show)
            {
                Aim(m.Forward);
                _puff.Color = new Color(.93f, .95f, .98f, .8f * _amount * WindDispersal((float)_wind.Length()));
            }
        }
        if (_puff.Emitting != show) _puff.Emitting = show;
    }

    private void TrackMouth(Vector3 mouth, float dt)
    {
        if (_haveMouth && dt > 0)
        {
            var measured = (mouth - _lastMouth) / dt;
            // A jump above 40 m/s is treated as a teleport or respawn and resets the inherited
            // velocity instead of flinging the plume.
            _mouthVelocity = measured.LengthSquared() > 40f * 40f
                ? Vector3.Zero
                : _mouthVelocity.Lerp(measured, 1f - Mathf.Exp(-12f * dt));
        }
        _lastMouth = mouth;
        _haveMouth = true;
    }

    /// <summary>Sends the cloud out along the face, tipped slightly down and carried by the mouth's own motion.</summary>
    private void Aim(Vector3 forward)
    {
        var drift = (forward + Vector3.Down * .15f).Normalized() * .8f + _mouthVelocity * .8f;
        var speed = drift.Length();
        // A near-zero drift falls back to the face's forward so Direction is never a zero vector.
        _puff.Direction = speed > .01f ? drift / speed : forward;
        _puff.InitialVelocityMin = speed * .8f;
        _puff.InitialVelocityMax = speed * 1.1f;
        // A faster drift is damped harder, keeping the cloud near the face.
        var damping = 1.4f + speed * 1.2f;
        _puff.DampingMin = damping * .8f;
        _puff.DampingMax = damping * 1.2f;

        // Wind pushes the cloud as it forms.
        var wind = (float)_wind.Length();
        // At and above 1.5 m/s of wind the push is 0.45 of the wind plus the full damping along
        // the wind's direction; below that the damping share grows linearly from zero, so a light
        // breeze barely bends the plume. With wind 3 m/s and damping 2.4, the push is 1.35 + 2.4 =
        // 3.75.
        var push = wind > .01f ? _wind * (.45f + damping * Mathf.Min(1f, wind / 1.5f) / wind) : Vector2.Zero;
        _puff.Gravity = new Vector3(push.X, .12f, push.Y);
    }

    /// <summary>How far through the current exhale we are: from the screen effects' own breath for the local player
    /// while they exist, from the same breath model otherwise.</summary>
    private float Exhale(float dt)
    {
        // The local player's puff follows the same breath the screen effects show.
        if (_body.Simulated && ScreenEffects.Instance is { } fx) return fx.ExhaleProgress;
        var exhaustion = 0f;
        var vitals = _body.GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
        // Max(…, 1) avoids dividing by zero stamina capacity.
        if (vitals != null) exhaustion = ScreenFxModel.Exhaustion(vitals.CurrentStamina / Mathf.Max(vitals.MaxStamina, 1f));
        // BreathRate is per minute; dividing by 60 gives cycles per second.
        _phase = Mathf.PosMod(_phase + dt * ScreenFxModel.BreathRate(exhaustion, 0f, 0f) / 60f, 1f);
        return ScreenFxModel.ExhaleProgress(_phase);
    }

    private void ReadAir(float dt)
    {
        if (WeatherManager.Instance is not { } weather) { _amount = 0; return; }
        if (_body.Simulated)
        {
            // The local player's own sample is already one cache hit away.
            var sample = weather.AtPlayer;
            _airC = sample.TemperatureC;
            _airHumidity = sample.Humidity;
            _wind = sample.Wind;
        }
        else if ((_airTimer -= dt) <= 0)
        {
            // Other bodies resample the weather every 2 seconds to spread the cost.
            _airTimer = 2f;
            var sample = weather.SampleAt(_body.GlobalPosition);
            _airC = sample.TemperatureC;
            _airHumidity = sample.Humidity;
            _wind = sample.Wind;
        }
        if (_body.CurrentSeat is { Heated: true } seat)
        {
            // A heated cabin breathes its own air, out of the wind.
            _wind = Vector2.Zero;
            _amount = Amount(seat.Vehicle.CabinAirC(_airC), _airHumidity);
            return;
        }
        // Wind fades in proportion to how far indoors the body is.
        if (_body.Vitals is { IndoorShare: > .05f } vitals) _wind = _wind.Lerp(Vector2.Zero, vitals.IndoorShare);
        _amount = Amount(_airC, _airHumidity);
    }

    public override void _ExitTree() => Watch(null);

    /// <summary>Where the next breath rolls out of the mouth and which way.</summary>
    private (Vector3 Position, Vector3 Forward)? Mouth()
    {
        var body = _body;
        if (body.Skeleton != _skeleton) Watch(body.Skeleton);

        // No rig (script-built bodies, very early frames): out of the face in the body's yaw.
        if (_skeleton == null || _head < 0 || !GodotObject.IsInstanceValid(_skeleton))
        {
            // Yaw 0 faces -Z, the forward direction in Godot.
            var forward = new Vector3(-Mathf.Sin(body.ModelYaw), 0, -Mathf.Cos(body.ModelYaw));
            return (body.GlobalPosition + Vector3.Up * 1.58f + forward * MouthInHead.Z, forward);
        }

        var poseBasis = _skeleton.GlobalTransform;

        // In first person the vapor sits where the camera's eyes are.
        if (body.IsFirstPersonVisuals && _neck >= 0 && GetViewport().GetCamera3D() is { } camera)
        {
            // The eye offset is turned by the upper chest; without that bone it stays unrotated.
            var head = _upperChest < 0 ? Basis.Identity : _skeleton.GetBoneGlobalPose(_upperChest).Basis.Orthonormalized();
            var eyes = poseBasis * (_skeleton.GetBoneGlobalPose(_neck).Origin + head * PlayerController.FirstPersonEyeOffset);
            var front = -camera.GlobalBasis.Z;
            return (eyes + Vector3.Down * EyeToMouthDown + front * EyeToMouthForward, front);
        }

        // Prefers the pose cached at the last skinning update over a fresh read.
        var pose = _haveHeadPose ? _headPose : _skeleton.GetBoneGlobalPose(_head);
        var basis = pose.Basis.Orthonormalized();
        var position = poseBasis * (pose.Origin + basis * MouthInHead);

        // The head bone's +Z is the face's forward.
        var globalForward = (poseBasis.Basis * basis.Z).Normalized();
        return (position, globalForward);
    }

    /// <summary>Caches the head pose on every SkeletonUpdated, so this never reads a pose the skinning didn't use.</summary>
    private void Watch(Skeleton3D skeleton)
    {
        // The old skeleton may already be freed; disconnecting from it then is skipped.
        if (_skeleton != null && GodotObject.IsInstanceValid(_skeleton)) _skeleton.SkeletonUpdated -= OnSkeletonUpdated;
        _skeleton = skeleton;
        _haveHeadPose = false;
        // Bone indices belong to one skeleton and are looked up again for the new one.
        _head = _neck = _upperChest = -1;
        if (skeleton == null) return;
        _head = skeleton.FindBone("Head");
        _neck = skeleton.FindBone("Neck");
        _upperChest = skeleton.FindBone("UpperChest");
        skeleton.SkeletonUpdated += OnSkeletonUpdated;
    }

    private void OnSkeletonUpdated()
    {
        if (_skeleton == null || _head < 0) return;
        var pose = _skeleton.GetBoneGlobalPose(_head);
        // Skips degenerate poses, such as a zero-scaled head; the negated test also rejects NaN.
        if (!(Mathf.Abs(pose.Basis.Determinant()) > 1e-6f)) return;
        _headPose = pose;
        _haveHeadPose = true;
    }

    private static StandardMaterial3D BuildMaterial()
    {
        // One material is shared by every breath puff.
        if (_material != null) return _material;
        _material = new StandardMaterial3D
        {
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            BillboardKeepScale = true, VertexColorUseAsAlbedo = true,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled, DisableReceiveShadows = true,
            // Full roughness keeps the diffuse term soft; the backlight is what lights the plume.
            Roughness = 1, BacklightEnabled = true, Backlight = new Color(.85f, .85f, .85f),
            DistanceFadeMode = BaseMaterial3D.DistanceFadeModeEnum.PixelAlpha,
            DistanceFadeMinDistance = .3f, DistanceFadeMaxDistance = 1,
            AlbedoTexture = Precipitation.BuildPuffTexture(),
        };
        return _material;
    }
}
