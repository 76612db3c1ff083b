using System;
using Godot;
using Zalteno.Core.Items;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// A remote weapon station bolted to a vehicle hull. The turret and the elevation mount are child nodes of the model,
/// rotated about their local Y and X; the pitch limits are clamps on the elevation angle. The bore follows the
/// requested direction through a rate- and acceleration-limited servo, and is drawn between physics ticks by
/// interpolating the last two bores.
/// </summary>
public sealed class StationGun : MountedGun
{
    /// <summary>Servo rate cap and acceleration, per second.</summary>
    public const float SlewRate = 1.6f;
    /// <summary>
    /// At 7 rad/s² the servo reaches its 1.6 rad/s cap in about 0.23 s.
    /// </summary>
    public const float SlewAccel = 7f;

    /// <summary>
    /// Limits on the mount's local pitch, not on the world angle, so hull pitch shifts where they
    /// fall in the world.
    /// </summary>
    public static readonly float MinPitch = Mathf.DegToRad(-20f);
    public static readonly float MaxPitch = Mathf.DegToRad(60f);
    /// <summary>
    /// Faster than the servo's cap, so on a still hull the mounts keep pace with the demand.
    /// </summary>
    public const float DriveRate = 2.6f;

    public const float NearestConvergence = 25f;
    public static readonly Vector3 LensOnGun = new(-0.28f, 0f, -0.27f);

    /// <summary>The render layer the gun's own meshes move to, and the sight camera's mask that leaves it out.</summary>
    public const uint OwnGunLayer = 262144u;
    /// <summary>
    /// All of the first 20 layers except the gun's own: 786431 is 1048575 less 262144.
    /// </summary>
    public const uint CameraMask = 786431u;

    private const float SightHeight = 0.6f;

    public required Node3D Base { get; init; }

    /// <summary>The rig's yaw mount.</summary>
    public required Node3D Turret { get; init; }
    public required Node3D Gun { get; init; }
    public required string ItemName { get; init; }

    /// <summary>True while the bore is held by the operator.</summary>
    public bool Stabilised => _held;

    /// <summary>The bore direction of the last tick.</summary>
    public Vector3 HeldBore => _boreNow;

    private Transform3D _turretRest;
    private Transform3D _gunRest;
    private Vector3 _muzzleLocal;
    private bool _held;

    /// <summary>Where the operator asked the bore to go this frame, or <c>null</c> for none.</summary>
    public Vector3? Demand { get; set; }
    public override Node3D Pivot => Gun;
    public override FirearmSpec Spec => Hmg;
    internal static readonly FirearmSpec Hmg = new() { Capacity = 400, FireInterval = 0.11f, Modes = [FireMode.Auto], Hold = FirearmHold.Rifle,
                                      Range = 1500f, MuzzleVelocity = 890f, Zero = 0f, HipSpread = 0.35f, AimSpread = 0.35f,
                                      Recoil = 0.12f, Loudness = 300f, Structural = 0.18f, StructuralTier = 2 };
    public override float Damage => 110f;
    public override float Knockback => 4f;
    public override string Title => ItemName.ToUpperInvariant();
    public override string Role => "RWS OPERATOR";
    public override float ArcHalfDegrees => 180f;
    protected override float HeatPerShot => 0.035f;
    protected override float CoolRate => 0.2f;
    /// <summary>
    /// Off the drawn hull transform, so the sight does not jitter between physics ticks.
    /// </summary>
    public override Vector3? SightPoint => Vehicle.DrawnBody * BaseInBody * (_turretRest.Origin + Vector3.Up * SightHeight);

    /// <summary>Where this frame's tracking rings belong in <c>Control</c>'s own frame.</summary>
    public Transform3D SightView(float range)
    {
        // Orthonormalized so scale in the gun's chain does not stretch the lens offset.
        Transform3D bore = Gun.GlobalTransform.Orthonormalized();
        Vector3 origin = bore * LensOnGun;
        Vector3 forward = -bore.Basis.Z;
        // The rings converge no nearer than 25 ahead of the muzzle, and roll with the gun's own
        // up.
        Basis frame = Basis.LookingAt(Muzzle.GlobalPosition + forward * Mathf.Max(range, NearestConvergence) - origin, bore.Basis.Y);
        return new Transform3D(frame, origin);
    }

    /// <summary>
    /// Finds its <c>RWS_Base</c>/<c>RWS_Turret</c>/<c>RWS_Gun</c>/<c>Muzzle_RWS</c> nodes; nothing to do when a fitted
    /// variant lacks them, the same as a gunless vehicle.
    /// </summary>
    public static StationGun Find(Vehicle vehicle, Node3D fitted, string seatNode, string itemName)
    {
        // Null when any of the four nodes is missing; callers treat that as no gun.
        if (fitted.FindChild("RWS_Base", true, false) is not Node3D baseMount ||
            fitted.FindChild("RWS_Turret", true, false) is not Node3D turret ||
            fitted.FindChild("RWS_Gun", true, false) is not Node3D gun ||
            fitted.FindChild("Muzzle_RWS", true, false) is not Node3D muzzle)
        {
            GD.PushWarning($"[vehicles] {vehicle.Record.SpecId}: the fitted {itemName} lacks RWS_Base/RWS_Turret/RWS_Gun/Muzzle_RWS");
            return null;
        }

        var station = new StationGun
        {
            Vehicle = vehicle, SeatNode = seatNode, Muzzle = muzzle,
            Base = baseMount, Turret = turret, Gun = gun, ItemName = itemName,
        };
        // The gun's own meshes move to a layer the sight camera leaves out.
        foreach (Node node in gun.FindChildren("*", nameof(GeometryInstance3D), recursive: true, owned: false))
            ((GeometryInstance3D)node).Layers = OwnGunLayer;
        // FindChildren lists descendants only, so the gun node itself is checked here.
        if (gun is GeometryInstance3D self) self.Layers = OwnGunLayer;

        // Captured once; every yaw and pitch is relative to these rest poses.
        station._turretRest = turret.Transform;
        station._gunRest = gun.Transform;
        station._muzzleLocal = muzzle.Position;
        return station;
    }

    // Base > Turret > Gun as one composed rotation.
    private Transform3D BaseInBody => Vehicle.RelativeTransform(Base, Vehicle);

    /// <summary>Turret and barrel placed at the current yaw and pitch.</summary>
    private Transform3D TurretPose => TurretAt(Yaw);
    private Transform3D GunPose => GunAt(Pitch);

    /// <summary>The turret's rest pose turned by <paramref name="yaw"/> about its own local vertical.</summary>
    private Transform3D TurretAt(float yaw) => new(_turretRest.Basis * new Basis(Vector3.Up, yaw), _turretRest.Origin);

    /// <summary>The barrel's rest pose pitched by <paramref name="pitch"/> about its own local right axis.</summary>
    private Transform3D GunAt(float pitch) => new(_gunRest.Basis * new Basis(Vector3.Right, pitch), _gunRest.Origin);

    // The turret's rest frame in world space, orthonormalized once.
    private Basis RestFrame(Transform3D body) => (body.Basis * BaseInBody.Basis * _turretRest.Basis).Orthonormalized();
    private Vector3 _borePrev = Vector3.Forward;
    private Vector3 _boreNow = Vector3.Forward;

    /// <summary>Slews toward the requested world direction within the limits, then poses the angle nodes.</summary>
    public override void AimAlong(Vector3 worldDirection, float dt)
    {
        // The live hull transform, so the servo runs on simulated motion rather than the drawn
        // one.
        Lay(((Node3D)Vehicle).GlobalTransform, worldDirection, dt);
    }

    private float _aimYaw;
    private float _aimPitch;
    private float _yawRate;
    private float _pitchRate;

    /// <summary>
    /// A two-level bore servo: the demanded world angles follow the request through <see cref="Servo"/>, and the turret
    /// and elevation mount follow the demand at <see cref="DriveRate"/>, the pitch clamped to its limits.
    /// </summary>
    public void Lay(Transform3D body, Vector3 worldDirection, float dt)
    {
        // Rebuilt every tick, so hull motion is turned into fresh mount angles.
        Basis rest = RestFrame(body);

        // Seeded from the bore the rest pose already has, so a new hold starts where the gun points.
        if (!_held)
        {
            _held = true;
            _boreNow = WorldBore(rest, Yaw, Pitch);
            _borePrev = _boreNow;
            (_aimYaw, _aimPitch) = Angles(_boreNow);
            // Rates start at zero so a new hold does not inherit an old sweep.
            _pitchRate = _yawRate = 0f;
        }

        Vector3 bore = worldDirection.Normalized();
        (float wantYaw, float wantPitch) = Angles(bore);

        // The demand is the pair this servo integrated, not the angle nodes read back.
        _aimYaw = Mathf.Wrap(_aimYaw + Servo(Mathf.Wrap(wantYaw - _aimYaw, -Mathf.Pi, Mathf.Pi), ref _yawRate, dt), -Mathf.Pi, Mathf.Pi);
        // Not wrapped, as every pitch from Angles stays within ±π/2.
        _aimPitch += Servo(wantPitch - _aimPitch, ref _pitchRate, dt);

        // Where that demand points, and whether the request falls outside the elevation mount's travel.
        Vector3 asked = Direction(_aimYaw, _aimPitch);
        (float reqYaw, float reqPitch) = Angles(rest.Inverse() * asked);
        // Judged on the raw request, with a 0.001 rad margin, not on the servo's demand.
        AtLimit = Angles(rest.Inverse() * bore).Item2 is var v && (v < MinPitch - 0.001f || v > MaxPitch + 0.001f);

        // The shortest signed turn, so the turret never goes the long way past ±π.
        float yaw = Mathf.Wrap(reqYaw - Yaw, -Mathf.Pi, Mathf.Pi);
        Yaw = Mathf.Wrap(Yaw + Mathf.Clamp(yaw, -DriveRate * dt, DriveRate * dt), -Mathf.Pi, Mathf.Pi);
        // Only ever moves toward a clamped target, so the mount stays within its travel.
        Pitch = Mathf.MoveToward(Pitch, Mathf.Clamp(reqPitch, MinPitch, MaxPitch), DriveRate * dt);
        Pose();

        Vector3 now = WorldBore(rest, Yaw, Pitch);

        // Where the gun could not follow, the demand is pulled back to the achieved bore, and each axis that
        // was cut short loses its rate.
        if (now.AngleTo(asked) > 0.002f)
        {
            (float achYaw, float achPitch) = Angles(now);
            // Only an axis off by more than 0.001 rad loses its rate; the other keeps moving.
            if (Mathf.Abs(Mathf.Wrap(achYaw - _aimYaw, -Mathf.Pi, Mathf.Pi)) > 0.001f) _yawRate = 0f;
            if (Mathf.Abs(achPitch - _aimPitch) > 0.001f) _pitchRate = 0f;
            (_aimYaw, _aimPitch) = (achYaw, achPitch);
        }

        // Shifted once per tick, so Draw interpolates across exactly the last step.
        _borePrev = _boreNow;
        _boreNow = now;
    }

    /// <summary>
    /// One step of a rate- and acceleration-limited approach to zero error. Returns the angle to move this tick and
    /// updates <paramref name="rate"/>; lands exactly on the target when the step would reach or pass it.
    /// </summary>
    public static float Servo(float error, ref float rate, float dt)
    {
        // The speed from which braking at SlewAccel stops on the target, v = √(2·a·d): an error of
        // 0.1 rad gives 1.18 rad/s, and anything past about 0.183 rad is capped at 1.6.
        float wanted = Mathf.Sign(error) * Mathf.Min(SlewRate, Mathf.Sqrt(2f * SlewAccel * Mathf.Abs(error)));
        // The rate changes by at most SlewAccel·dt a tick, about 0.117 rad/s at 60 Hz.
        rate = Mathf.MoveToward(rate, wanted, SlewAccel * dt);
        float step = rate * dt;

        // Inside one tick of the error, or reaching it.
        if (Mathf.Abs(error) <= SlewAccel * dt * dt || (Mathf.Sign(step) == Mathf.Sign(error) && Mathf.Abs(step) >= Mathf.Abs(error)))
        {
            // The rate that would have covered the error this tick, so the next tick starts
            // consistent.
            rate = Mathf.Clamp(error / dt, -SlewRate, SlewRate);
            return error;
        }

        return step;
    }

    /// <summary>Drops the hold and returns the turret and barrel slowly to rest.</summary>
    public override void Settle(float dt)
    {
        // With the hold dropped, the next Lay reseeds from wherever this leaves the gun.
        _held = false;
        AtLimit = false;
        float step = Mathf.Wrap(-Yaw, -Mathf.Pi, Mathf.Pi);
        // Back to rest at 0.6 rad/s, the shortest way round.
        Yaw = Mathf.Wrap(Yaw + Mathf.Clamp(step, -0.6f * dt, 0.6f * dt), -Mathf.Pi, Mathf.Pi);
        Pitch = Mathf.MoveToward(Pitch, 0f, 0.6f * dt);
        Pose();
    }

    /// <summary>
    /// Re-places the turret and barrel at the current fraction of the last step, off the hull's interpolated transform
    /// when physics interpolation is on.
    /// </summary>
    public void Draw()
    {
        // Settle poses the nodes directly, so drawing only applies while held.
        if (!_held || !GodotObject.IsInstanceValid(Vehicle) || !Vehicle.IsInsideTree()) return;
        Transform3D body = Vehicle.IsPhysicsInterpolatedAndEnabled()
            ? Vehicle.GetGlobalTransformInterpolated() : Vehicle.GlobalTransform;
        PoseDrawn(body, (float)Engine.GetPhysicsInterpolationFraction());
    }

    /// <summary>
    /// Poses the turret and barrel at <paramref name="fraction"/> between <c>_borePrev</c> and <c>_boreNow</c>,
    /// interpolated by slerp.
    /// </summary>
    public void PoseDrawn(Transform3D body, float fraction)
    {
        // Slerp between the two unit bores keeps the drawn sweep at an even angular speed.
        Vector3 bore = _borePrev.Slerp(_boreNow, Mathf.Clamp(fraction, 0f, 1f)).Normalized();
        (float drawnYaw, float drawnPitch) = Angles(RestFrame(body).Inverse() * bore);
        Turret.Transform = TurretAt(drawnYaw);
        // Only pitch is clamped; yaw turns freely.
        Gun.Transform = GunAt(Mathf.Clamp(drawnPitch, MinPitch, MaxPitch));
    }

    private void Pose()
    {
        Turret.Transform = TurretPose;
        Gun.Transform = GunPose;
    }
    private static Vector3 WorldBore(Basis rest, float yaw, float pitch) => (rest * Direction(yaw, pitch)).Normalized();

    /// <summary>Yaw and pitch of a direction, forward being -Z.</summary>
    private static (float yaw, float pitch) Angles(Vector3 d)
    {
        d = d.Normalized();
        // Yaw 0 is -Z and +π/2 is -X, matching a turn about +Y; the clamp keeps rounding past 1
        // out of Asin.
        return (Mathf.Atan2(-d.X, -d.Z), Mathf.Asin(Mathf.Clamp(d.Y, -1f, 1f)));
    }
    /// <summary>The unit direction for a yaw and pitch, forward being -Z.</summary>
    private static Vector3 Direction(float yaw, float pitch) => new(-Mathf.Sin(yaw) * Mathf.Cos(pitch), Mathf.Sin(pitch), -Mathf.Cos(yaw) * Mathf.Cos(pitch));

    // Composed straight from the hull's live transform.
    public override void Bore(out Vector3 muzzle, out Vector3 direction)
    {
        // Tick angles rather than the drawn nodes, so shots leave from the simulated pose even
        // when the drawing lags.
        Transform3D bore = ((Node3D)Vehicle).GlobalTransform * BaseInBody * TurretPose * GunPose;
        muzzle = bore * _muzzleLocal;
        direction = (bore.Basis * Vector3.Forward).Normalized();
    }
}
