using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Items;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// One weapon station on a vehicle: a turret a player can man, or one a bot flies on the driver's behalf. This type adds
/// turret limits, heat, crew seating, and gun-specific presentation.
/// </summary>
public abstract class MountedGun
{
    /// <summary>The rotating node that carries the barrel — aimed with [AimAlong]/[Settle].</summary>
    public abstract Node3D Pivot { get; }

    /// <summary>The actual cartridge this mount bores. Its damage, cadence and drop are what fires, so a watching gunner sees the SAME round the hitscan resolves.</summary>
    public abstract FirearmSpec Spec { get; }

    public abstract float Damage { get; }
    public abstract float Knockback { get; }
    public abstract string Title { get; }
    public abstract string Role { get; }
    public abstract float ArcHalfDegrees { get; }

    /// <summary>Turn toward a world-space direction, clamped to the mount's own range.</summary>
    public abstract void AimAlong(Vector3 worldDirection, float dt);

    /// <summary>No crew: ease back to the mount's rest so the barrel does not hold a heading nobody is holding.</summary>
    public abstract void Settle(float dt);

    /// <summary>Where the barrel is and where it points, world space, for the round it fires.</summary>
    public abstract void Bore(out Vector3 muzzle, out Vector3 direction);

    /// <summary>The vehicle this mount belongs to.</summary>
    public required Vehicle Vehicle { get; init; }

    /// <summary>Seat node name that can man this gun.</summary>
    public required string SeatNode { get; init; }

    /// <summary>Muzzle node of this mount.</summary>
    public required Node3D Muzzle { get; init; }

    /// <summary>
    /// A scope's own eye, in the MOUNT's space, for a mount that has one. Null for every plain gun.
    /// </summary>
    public virtual Vector3? SightPoint => null;

    /// <summary>Heat added per shot, expressed in 1.0 = overheat.</summary>
    protected virtual float HeatPerShot => 0.03f;

    /// <summary>Heat the barrel gives back each second.</summary>
    protected virtual float CoolRate => 0.22f;

    /// <summary>
    /// The heat at or below which an overheated mount is released again.
    /// </summary>
    protected virtual float CoolTo => 0.35f;

    /// <summary>Current yaw, pitch (radians), heat (0..1) and overheated latch.</summary>
    public float Yaw { get; protected set; }
    public float Pitch { get; protected set; }
    public float Heat { get; private set; }
    public bool Overheated { get; private set; }

    /// <summary>Shared fire-delay timer.</summary>
    public float Cooldown { get; set; }

    /// <summary>Did the last [AimAlong] hit a travel limit?</summary>
    public bool AtLimit { get; protected set; }

    /// <summary>
    /// Where the gunner's hands hold this mount, given the body transform it is drawn with; false for a mount without grips.
    /// </summary>
    public virtual bool Grips(Transform3D drawnBody, out Vector3 left, out Vector3 right) { left = right = Vector3.Zero; return false; }

    /// <summary>
    /// The grips as poses. The default puts an unoriented pose on each point from [Grips].
    /// </summary>
    public virtual bool GripPoses(Transform3D drawnBody, out Vehicle.ControlGrip left, out Vehicle.ControlGrip right)
    {
        if (Grips(drawnBody, out var l, out var r)) { left = Vehicle.ControlGrip.Unoriented(l); right = Vehicle.ControlGrip.Unoriented(r); return true; }
        left = right = default; return false;
    }

    /// <summary>Run down the fire delay and cool the barrel.</summary>
    public void Tick(float dt)
    {
        Cooldown = Mathf.Max(0f, Cooldown - dt);
        // Cooling runs every tick whether or not the gun fires, and floors at zero. At the base
        // 0.22 per second, a barrel latched at 1.0 reaches the 0.35 release after about 2.95 s.
        Heat = Mathf.Max(0f, Heat - CoolRate * dt);
        if (Overheated && Heat <= CoolTo) // hysteresis: locked out until it has actually cooled
        {
            Overheated = false;
        }
    }

    /// <summary>Spend one round's cadence and heat; true only for the shot that overheats the mount.</summary>
    public bool Fired(float interval)
    {
        Cooldown = interval;
        // Heat clamps at 1.0. This method does not refuse a shot while Overheated; the latch only
        // shapes the return value, so callers must check it. At the base 0.03 per shot, a cold
        // barrel latches on about the 34th shot if it gets no cooling between shots.
        Heat = Mathf.Min(1f, Heat + HeatPerShot);
        // The latch means an already-overheated gun stays false here, so a mount that cooks off once reports
        // exactly one overheat event rather than one per shot of it.
        if (Heat >= 1f && !Overheated)
        {
            Overheated = true;
            return true;
        }
        return false;
    }

    /// <summary>Hand a seated gunner's heading to the mount, or let it ease home, and carry on either way.</summary>
    public void Present(PlayerController gunner, float dt)
    {
        // Tick runs before the crew check, so an unmanned mount or one with a dead gunner still
        // cools and still runs down its fire delay.
        Tick(dt);
        if (gunner == null || !GodotObject.IsInstanceValid(gunner) || gunner.IsDead)
        {
            Settle(dt);
            return;
        }
        // A Simulated gunner is neither aimed nor settled here, so the mount keeps its current yaw
        // and pitch.
        if (!gunner.Simulated)
        {
            AimAlong(gunner.ViewDirection, dt);
        }
    }
}

/// <summary>
/// A belt-fed gun on a ring mount, traversing up to <see cref="MaxYawDegrees"/> either side of its rest and elevating
/// between its own limits. <see cref="Solve"/> turns a direction into the aim; <see cref="Find"/> wires it from a model.
/// </summary>
public sealed class RingGun : MountedGun
{
    public const float MaxYawDegrees = 110f;
    /// <summary>
    /// About 1.92 rad. Pitch runs from 12° below to 55° above the rest pose.
    /// </summary>
    static readonly float MaxYaw = Mathf.DegToRad(MaxYawDegrees);
    static readonly float MinPitch = Mathf.DegToRad(-12f);
    static readonly float MaxPitch = Mathf.DegToRad(55f);
    /// <summary>
    /// Radians per second on each axis. A full 220° traverse (3.84 rad) takes about 1.5 s.
    /// </summary>
    const float SlewRate = 2.6f;

    public required Node3D PivotNode { get; init; }
    public override Node3D Pivot => PivotNode;
    static readonly FirearmSpec Manned = StationGun.Hmg with { HipSpread = 0.7f, AimSpread = 0.7f, Recoil = 0.2f };
    public override FirearmSpec Spec => Manned;
    public override float Damage => 110f;
    public override float Knockback => 4f;
    public override string Title => "RING GUN";
    public override string Role => "RING GUNNER";
    public override float ArcHalfDegrees => MaxYawDegrees;
    /// <summary>
    /// From cold this latches on the 29th uninterrupted shot (29 × 0.035 = 1.015). At 0.2 per
    /// second, cooling back to 0.35 takes 3.25 s.
    /// </summary>
    protected override float HeatPerShot => 0.035f;
    protected override float CoolRate => 0.2f;

    /// <summary>Parent-relative rest from the pivot's own scene transform (see <see cref="Find"/>).</summary>
    public required Transform3D Rest { get; init; }
    public required Vector3 MuzzleLocal { get; init; }
    public required Vector3 GripLocal { get; init; }

    /// <summary>The pivot parent's transform, expressed in the VEHICLE's own frame.</summary>
    Transform3D ParentInBody => Vehicle.RelativeTransform((Node3D)PivotNode.GetParent(), Vehicle);

    /// <summary>
    /// What the pivot is actually being shown with, which is what the round has to leave with.
    ///
    /// Yaw then pitch: a weapon traverses about its own up-axis first and elevates about the horizontal it now stands on,
    /// which is the same order [Solve] inverts.
    /// </summary>
    Basis Aimed => Rest.Basis * Turned(Yaw, Pitch);

    /// <summary>
    /// Aimed multiplies this onto Rest, so yaw 0, pitch 0 is exactly the pivot's scene pose.
    /// </summary>
    public static Basis Turned(float yaw, float pitch) =>
        new Basis(Vector3.Up, yaw) * new Basis(Vector3.Right, pitch);

    /// <summary>Yaw/pitch of a LOCAL direction — the inverse of the aim, decomposed (yaw, pitch).</summary>
    public static (float Yaw, float Pitch) Solve(Vector3 local)
    {
        // At yaw 0, pitch 0 a mount's barrel is -Z in its OWN space.
        var l = local.Normalized();
        // Positive yaw turns toward -X: local (-1, 0, 0) gives yaw +π/2, pitch 0. The clamp keeps
        // Asin defined when rounding leaves |Y| just over 1.
        return ((float)Mathf.Atan2(-l.X, -l.Z), (float)Mathf.Asin(Mathf.Clamp(l.Y, -1, 1)));
    }

    public override void AimAlong(Vector3 worldDirection, float dt)
    {
        // Orthonormalized so the inverse is a pure rotation; scale anywhere in the chain would
        // otherwise skew the solved angles.
        var airframe = (Vehicle.GlobalTransform.Basis * ParentInBody.Basis * Rest.Basis).Orthonormalized();
        var (wantYaw, wantPitch) = Solve(airframe.Inverse() * worldDirection);
        var tgtYaw = Mathf.Clamp(wantYaw, -MaxYaw, MaxYaw);
        var tgtPitch = Mathf.Clamp(wantPitch, MinPitch, MaxPitch);
        // This compares the request with its clamp, not the current pose. It is true as soon as
        // the aim is asked past a limit, even while the barrel is still slewing toward it.
        AtLimit = !Mathf.IsEqualApprox(tgtYaw, wantYaw) || !Mathf.IsEqualApprox(tgtPitch, wantPitch);

        Yaw = Mathf.MoveToward(Yaw, tgtYaw, SlewRate * dt);
        Pitch = Mathf.MoveToward(Pitch, tgtPitch, SlewRate * dt);
        Pose();
    }

    public override void Settle(float dt)
    {
        AtLimit = false;
        // Homing runs at 0.6 rad/s, slower than aiming. From full 110° traverse that takes about
        // 3.2 s.
        Yaw = Mathf.MoveToward(Yaw, 0f, dt * 0.6f);
        Pitch = Mathf.MoveToward(Pitch, 0f, dt * 0.6f);
        Pose();
    }
    // The grips ride on the aimed pivot, so the gunner's hands follow the cradle as it traverses and elevates.
    public override bool Grips(Transform3D drawnBody, out Vector3 left, out Vector3 right)
    {
        // Built from drawnBody rather than the vehicle's global transform, so the hands match the
        // body as rendered. Bore uses the global transform.
        var drawnPivot = drawnBody * ParentInBody * new Transform3D(Aimed, Rest.Origin);
        const float panelHalfWidth = 0.075f;
        // The grips sit 0.075 either side of GripLocal along the pivot's own X, so they are 0.15
        // apart.
        var tilted = new Vector3(panelHalfWidth, 0f, 0f);
        right = drawnPivot * (GripLocal + tilted);
        left = drawnPivot * (GripLocal - tilted);
        return true;
    }

    /// <summary>
    /// The pose as well as the position: the same two grip points as [Grips], each held as a cylinder along the aimed
    /// pivot's up-axis.
    /// </summary>
    public override bool GripPoses(Transform3D drawnBody, out Vehicle.ControlGrip left, out Vehicle.ControlGrip right)
    {
        var drawnPivot = drawnBody * ParentInBody * new Transform3D(Aimed, Rest.Origin);
        const float panelHalfWidth = 0.075f;
        var tilted = new Vector3(panelHalfWidth, 0f, 0f);
        var rightGrip = drawnPivot * (GripLocal + tilted);
        var leftGrip = drawnPivot * (GripLocal - tilted);
        // Orthonormalized so scale does not stretch the cylinder axes. The right hand takes the
        // mirrored side axis.
        var drawn = drawnPivot.Basis.Orthonormalized();
        left = Vehicle.ControlGrip.ForLeftCylinder(leftGrip, drawn.Y, drawn.X, 0.08f, 0.03f);
        right = Vehicle.ControlGrip.ForRightCylinder(rightGrip, drawn.Y, -drawn.X, 0.08f, 0.03f);
        return true;
    }

    /// <summary>
    /// Only the basis is written, so the node keeps its scene position; Rest.Origin supplies that
    /// same position everywhere the pivot is rebuilt.
    /// </summary>
    void Pose() => PivotNode.Basis = Aimed;

    public override void Bore(out Vector3 muzzle, out Vector3 direction)
    {
        var pivot = Vehicle.GlobalTransform * ParentInBody * new Transform3D(Aimed, Rest.Origin);
        muzzle = pivot * MuzzleLocal;
        // The round leaves along the line from the pivot origin through the muzzle point, turned
        // with the pivot.
        direction = (pivot.Basis * MuzzleLocal).Normalized();
    }

    /// <summary>
    /// The ring gun in a model, by its node name.
    ///
    /// Returns null when the role is absent, because an empty cradle is a legal loadout. A role that IS present but whose
    /// muzzle went missing is logged and also returns null, since the gun cannot bore anywhere.
    /// </summary>
    public static RingGun Find(Vehicle vehicle, Node3D model, string seatNode)
    {
        // The search is recursive. Passing owned as false also finds nodes that have no owner.
        if (model.FindChild("RingGun", true, false) is not Node3D pivotNode)
        {
            return null;
        }
        if (pivotNode.FindChild("Muzzle_RingGun", true, false) is not Node3D muzzle)
        {
            GD.PrintErr($"[{vehicle.GetType().Name}] RingGun has no Muzzle_RingGun under it.");
            return null;
        }
        // Rest and MuzzleLocal are read from the scene here, so this must run before anything
        // turns the pivot. Without a Grip_RingGun node, the grips center on a fixed pivot-space
        // point.
        return new RingGun
        {
            Vehicle = vehicle,
            SeatNode = seatNode,
            PivotNode = pivotNode,
            Muzzle = muzzle,
            Rest = pivotNode.Transform,
            MuzzleLocal = muzzle.Position,
            GripLocal = pivotNode.FindChild("Grip_RingGun", true, false) is Node3D grip
                ? grip.Position
                : new Vector3(0f, 0.07f, 0.4f),
        };
    }
}
