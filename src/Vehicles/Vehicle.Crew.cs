using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Stats.Skills;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// The crew's side of a vehicle: where hands hold the controls, who drives (a player or a bot's
/// control source), the guns on its mounts, the helm skill and how a rider leaves.
/// </summary>
public abstract partial class Vehicle
{
    /// <summary>
    /// Where a hand holds a control and how: the point, the way the fingers run and the way the
    /// palm faces, plus how far the wrist sits back along the fingers and off the palm. An
    /// unoriented grip is a bare point with no hand frame.
    /// </summary>
    public readonly record struct ControlGrip(Vector3 Point, Vector3 Fingers, Vector3 Palm, float AlongOffset, float PalmOffset)
    {
        /// <summary>True when the grip carries a hand frame as well as a point.</summary>
        public bool Oriented => Fingers != Vector3.Zero && Palm != Vector3.Zero;

        /// <summary>A bare point for the hand to reach, with no frame.</summary>
        public static ControlGrip Unoriented(Vector3 point) => new(point, Vector3.Zero, Vector3.Zero, 0f, 0f);

        /// <summary>A left hand closed round a bar along <paramref name="axis"/>, its palm facing <paramref name="facing"/>.</summary>
        public static ControlGrip ForLeftCylinder(Vector3 point, Vector3 axis, Vector3 facing, float alongOffset, float palmOffset) =>
            Cylinder(point, axis, facing, alongOffset, palmOffset, left: true);

        /// <summary>A right hand closed round a bar along <paramref name="axis"/>, its palm facing <paramref name="facing"/>.</summary>
        public static ControlGrip ForRightCylinder(Vector3 point, Vector3 axis, Vector3 facing, float alongOffset, float palmOffset) =>
            Cylinder(point, axis, facing, alongOffset, palmOffset, left: false);

        private static ControlGrip Cylinder(Vector3 point, Vector3 axis, Vector3 facing, float alongOffset, float palmOffset, bool left)
        {
            Vector3 bar = axis.Normalized();
            // The palm faces the bar square to its axis; the fingers wrap round it, the two hands
            // mirrored.
            Vector3 palm = (facing - bar * facing.Dot(bar)).Normalized();
            Vector3 fingers = (left ? bar.Cross(palm) : palm.Cross(bar)).Normalized();
            return new ControlGrip(point, fingers, palm, alongOffset, palmOffset);
        }
    }

    /// <summary>
    /// Where the hands of whoever sits in <paramref name="seat"/> hold its controls. By default
    /// the bare points from <see cref="HandTargets"/>; false when the seat has no controls.
    /// </summary>
    public virtual bool HandGrips(Seat seat, out ControlGrip left, out ControlGrip right)
    {
        if (HandTargets(seat, out Vector3 l, out Vector3 r))
        {
            left = ControlGrip.Unoriented(l);
            right = ControlGrip.Unoriented(r);
            return true;
        }
        left = right = default;
        return false;
    }

    /// <summary>A bot's hands on the controls, set while a bot drives; null for a player.</summary>
    public IVehicleControlSource? ControlSource { get; set; }

    /// <summary>True while a bot, not a player, drives.</summary>
    public bool IsBotPiloted => ControlSource != null;

    /// <summary>The helm skill this vehicle trains, or null for none.</summary>
    public virtual string? SkillId => null;

    /// <summary>
    /// How the helm's skill scales <paramref name="effect"/> (one plus the skill's effect, never
    /// under 0.05): the local pilot's own book, or on the host the pilot peer's ledger. 1 without
    /// a skill or a pilot.
    /// </summary>
    protected float HelmSkillFactor(string effect)
    {
        if (SkillId is not { } skill) return 1f;
        if (IsLocallyPiloted) return SkillBook.Factor(skill, effect);
        if (HelmSeat is { OccupantPeer: not 0 } helm && SkillField.Current is { } skills)
            return skills.HostFactor(helm.OccupantPeer, skill, effect);
        return 1f;
    }

    /// <summary>True when the stick (mouse) flies the vehicle rather than turning the view.</summary>
    public virtual bool StickFlies => false;

    /// <summary>Where the eye sits in a cockpit view, from the seat, in the seat's frame.</summary>
    public virtual Vector3 CockpitEyeOffset => Vector3.Zero;

    /// <summary>True when the cockpit camera rides rigidly with the airframe.</summary>
    public virtual bool StationaryCockpitCamera => false;

    /// <summary>True when leaving this seat now throws the rider out rather than stepping down.</summary>
    public virtual bool ShouldEjectOnLeave(Seat seat) => false;

    /// <summary>Puts a rider who leaves <paramref name="seat"/> on the ground beside it.</summary>
    protected virtual void ApplySeatExit(Seat seat, PlayerController rider, bool eject)
    {
        rider.LeaveSeat(StandingPoint(seat));
    }

    /// <summary>The hull's box in the body's frame (centre and size), or null for a body without one.</summary>
    public (Vector3 Centre, Vector3 Size)? HullBox => ImpactBox;

    /// <summary>How far a point lies outside a box of this size about its centre; zero inside it.</summary>
    public static float SurfaceDistance(Vector3 point, Vector3 boxCentre, Vector3 boxSize) =>
        ((point - boxCentre).Abs() - boxSize * 0.5f).Max(Vector3.Zero).Length();

    /// <summary>The model nodes the seats are anchored to, in seat order.</summary>
    public IEnumerable<string> SeatNodes => SeatLayout.Select(spec => spec.Node);

    private readonly List<MountedGun> _mountedGuns = new();

    /// <summary>The gun manned from <paramref name="seat"/>, or null when none is.</summary>
    public virtual MountedGun? GunAt(Seat seat)
    {
        foreach (MountedGun gun in _mountedGuns)
            if (gun.SeatNode == seat.Node) return gun;
        return null;
    }

    /// <summary>
    /// Builds the guns for whatever the record has fitted to the chassis's mount points: each
    /// one found under its mount's anchor and manned from the mount's operator seat.
    /// </summary>
    protected void ApplyMounts()
    {
        _mountedGuns.Clear();
        if (Model == null) return;
        IReadOnlyList<MountPoint> mounts = Record.Spec.Mounts;
        for (int i = 0; i < mounts.Count; i++)
        {
            string item = Record.MountedAt(i);
            if (item.Length == 0) continue;
            if (Model.FindChild(mounts[i].Anchor, true, false) is not Node3D anchor) continue;
            if (StationGun.Find(this, anchor, mounts[i].Operator, item) is { } gun)
                _mountedGuns.Add(gun);
        }
    }

    /// <summary>Drops the shared wreck textures and materials, so a quit leaves none behind.</summary>
    public static void ClearWreckCache()
    {
        _scorchTexture = null;
        _darkMetal = null;
        _rubber = null;
    }
}
