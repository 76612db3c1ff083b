/*
 * The helicopter finds up to two door guns on its model at setup and poses them every frame.
 * FindDoorGuns walks fixed pivot and seat name pairs, skips a pivot that is absent or has no
 * Muzzle child, and records the pivot's rest transform, its side and its muzzle and grip offsets.
 * DoorGunAt and SeatOf map between seats and guns through the seat layout's node names, so GunAt
 * offers a door gun before the base class's mount. Each frame PresentDoorGuns passes each gun its
 * seat's occupant, or null. Bore, Grips and GripPoses rebuild the same aimed bracket that AimAlong
 * and Settle write to the pivot, so shots and hands line up with the drawn gun.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Items;

namespace Zalteno.Core.Vehicles;

/// The door guns: one in each cargo door window, found on the model's "DoorGunL"/"DoorGunR"
/// pivots. The player sits at it, holds its grips, aims it within the mount's arc and fires
/// from its own muzzle.
public sealed partial class Helicopter
{
    readonly List<DoorGun> _doorGuns = new();

    public DoorGun DoorGunAt(Seat seat)
    {
        // Returns null when no guns were found, when the seat belongs to another vehicle, or when
        // its index is past the layout; the last test keeps SeatLayout[seat.Index] in range.
        if (_doorGuns.Count == 0 || seat.Vehicle != this || seat.Index >= SeatLayout.Count) return null;
        // Seats and guns meet by layout node name: a seat whose layout node is "Seat_GunnerR" gets
        // the gun built from the "DoorGunR" pivot.
        string node = SeatLayout[seat.Index].Node;
        foreach (DoorGun gun in _doorGuns)
            if (gun.SeatNode == node) return gun;
        return null;
    }

    /// <summary>
    /// A door gun wins; seats without one fall through to the base class.
    /// </summary>
    public override MountedGun GunAt(Seat seat) => DoorGunAt(seat) ?? base.GunAt(seat);

    Seat SeatOf(DoorGun gun)
    {
        // Bounded by both lists because the layout and the live seats can differ in count; null
        // here means the gun is presented with no occupant.
        for (int i = 0; i < SeatLayout.Count && i < Seats.Count; i++)
            if (SeatLayout[i].Node == gun.SeatNode) return Seats[i];
        return null;
    }

    void FindDoorGuns()
    {
        foreach ((string node, string seat) in new[] { ("DoorGunL", "Seat_GunnerL"), ("DoorGunR", "Seat_GunnerR") })
        {
            // A model without this pivot has no gun on that side. Searching with owned false also
            // finds nodes that come from instanced sub-scenes.
            if (Model.FindChild(node, recursive: true, owned: false) is not Node3D pivot) continue;
            Node3D muzzle = null, grip = null;
            // Only direct children of the pivot are searched, and when two children share a prefix
            // the later one wins.
            foreach (Node child in pivot.GetChildren())
            {
                string name = child.Name;
                if (child is Node3D m && name.StartsWith("Muzzle", StringComparison.Ordinal)) muzzle = m;
                else if (child is Node3D g && name.StartsWith("Grip", StringComparison.Ordinal)) grip = g;
            }
            // A gun with no muzzle is logged and left out. A missing grip is allowed and puts the
            // hands at the pivot's origin.
            if (muzzle == null)
            {
                GD.PrintErr($"[{GetType().Name}] {node} has no Muzzle.");
                continue;
            }
            // Side comes from the muzzle's side of the pivot: a muzzle at local X of zero or more
            // gives +1 and the barrel runs along +X, otherwise -1 and it runs along -X. AimAlong,
            // Aimed, Bore and the grips all flip their axes by it.
            _doorGuns.Add(new DoorGun
            {
                Vehicle = this,
                SeatNode = seat,
                PivotNode = pivot,
                Muzzle = muzzle,
                Rest = pivot.Transform,
                Side = muzzle.Position.X >= 0 ? 1 : -1,
                MuzzleLocal = muzzle.Position,
                GripLocal = grip?.Position ?? Vector3.Zero,
            });
        }
    }

    void PresentDoorGuns(float dt)
    {
        foreach (DoorGun gun in _doorGuns)
            gun.Present(SeatOf(gun)?.Occupant, dt);
    }

    public sealed class DoorGun : MountedGun
    {
        /// <summary>
        /// Radians per second: with dt 0.016 each step turns at most 0.08 rad.
        /// </summary>
        const float SlewRate = 5.0f;
        /// <summary>
        /// Limits about the rest pose: 75° either way in yaw, 55° down to 25° up in pitch.
        /// </summary>
        static readonly float MaxYaw = Mathf.DegToRad(75), MinPitch = Mathf.DegToRad(-55), MaxPitch = Mathf.DegToRad(25);

        static readonly FirearmSpec M240 = new()
        {
            Capacity = 200,
            FireInterval = 0.08f,
            Modes = new[] { FireMode.Auto },
            Hold = FirearmHold.Rifle,
            Range = 800,
            MuzzleVelocity = 850,
            Zero = 0,
            HipSpread = 0.6f,
            AimSpread = 0.6f,
            Recoil = 0.6f * 0.5f,
            Loudness = 220,
            Structural = 0.1f,
            StructuralTier = 2,
        };

        /// The gun's pivot node on the model.
        public required Node3D PivotNode { get; init; }
        public override Node3D Pivot => PivotNode;
        public override FirearmSpec Spec => M240;
        public override float Damage => 55;
        public override float Knockback => 2;
        public override string Title => SeatNode.EndsWith('L') ? "LEFT DOOR" : "RIGHT DOOR";
        public override string Role => "DOOR GUNNER";
        /// <summary>
        /// Matches MaxYaw's 75°.
        /// </summary>
        public override float ArcHalfDegrees => 75;
        public required Transform3D Rest { get; init; }
        public required float Side { get; init; }
        public required Vector3 MuzzleLocal { get; init; }
        public required Vector3 GripLocal { get; init; }

        /// The pivot's parent in the airframe's frame.
        Transform3D ParentInBody => Vehicle.RelativeTransform((Node3D)PivotNode.GetParent(), Vehicle);

        /// Aim by turning the pivot node itself, clamped to the mount's range: the gun slews,
        /// the seat does not. The aim is measured in the bracket's resting frame.
        public override void AimAlong(Vector3 worldDirection, float dt)
        {
            // The rest frame in world space: the vehicle's world basis, then the parent's basis in
            // the body, then the pivot's rest basis. Orthonormalizing strips scale, so the inverse
            // below is a pure rotation.
            Basis car = (((Node3D)Vehicle).GlobalTransform.Basis * ParentInBody.Basis * Rest.Basis).Orthonormalized();
            Vector3 want = (car.Inverse() * worldDirection).Normalized();
            // Side flips the axes so straight out along the barrel gives 0 on either door. With
            // Side 1, want (1,0,0) gives Atan2(0,1) = 0, and want (0,0,-1) gives Atan2(1,0) = 90°,
            // which the clamp cuts to 75°.
            float rawYaw = (float)Mathf.Atan2(-want.Z * Side, want.X * Side);
            // The clamp keeps Asin's argument within ±1 when normalizing rounds just past it.
            float rawPitch = (float)Mathf.Asin(Mathf.Clamp(want.Y, -1, 1));
            float yaw = Mathf.Clamp(rawYaw, -MaxYaw, MaxYaw);
            float pitch = Mathf.Clamp(rawPitch, MinPitch, MaxPitch);
            // AtLimit is set when either angle had to be clamped.
            AtLimit = !Mathf.IsEqualApprox(yaw, rawYaw) || !Mathf.IsEqualApprox(pitch, rawPitch);
            // Each angle moves at most SlewRate·dt toward its clamped target, so the gun lags a
            // fast turn of the view.
            Yaw = Mathf.MoveToward(Yaw, yaw, SlewRate * dt);
            Pitch = Mathf.MoveToward(Pitch, pitch, SlewRate * dt);
            Pose();
        }

        public override void Settle(float dt)
        {
            // Settling clears AtLimit and returns to the rest pose at 1 rad/s, slower than aiming.
            AtLimit = false;
            Yaw = Mathf.MoveToward(Yaw, 0, dt);
            Pitch = Mathf.MoveToward(Pitch, 0, dt);
            Pose();
        }

        /// <summary>
        /// Only the basis is written, so the pivot keeps its position.
        /// </summary>
        void Pose() => PivotNode.Basis = Aimed;

        /// <summary>
        /// Yaw about the bracket's up axis, then pitch about its back axis signed by Side, so
        /// positive pitch raises the muzzle on either door; this is the rotation whose angles
        /// AimAlong's Atan2 and Asin recover.
        /// </summary>
        Basis Aimed => Rest.Basis * new Basis(Vector3.Up, Yaw) * new Basis(Vector3.Back, Side * Pitch);

        public override void Bore(out Vector3 muzzle, out Vector3 direction)
        {
            Transform3D parent = ((Node3D)Vehicle).GlobalTransform * ParentInBody;
            // The bracket is rebuilt from Aimed and the rest origin rather than read from the
            // node, so it matches the pose AimAlong last wrote.
            Transform3D bracket = parent * new Transform3D(Aimed, Rest.Origin);
            muzzle = bracket * MuzzleLocal;
            // The barrel runs along the bracket's +X or -X, chosen by Side.
            direction = (bracket.Basis * new Vector3(Side, 0, 0)).Normalized();
        }

        public override bool Grips(Transform3D drawnBody, out Vector3 left, out Vector3 right)
        {
            // Built from the drawn body passed in, not from the physics transform, so the hands
            // follow the rendered model.
            Transform3D parent = drawnBody * ParentInBody;
            Transform3D bracket = parent * new Transform3D(Aimed, Rest.Origin);
            // The hands sit 7 cm either side of the grip along the bracket's Z, flipped by Side so
            // right and left swap sides with the door.
            Vector3 lateral = new(0, 0, 0.07f * Side);
            right = bracket * (GripLocal + lateral);
            left = bracket * (GripLocal - lateral);
            return true;
        }

        /// The same hands as a pose: each hand closed round its grip, the grips running along
        /// the bracket's outward axis.
        public override bool GripPoses(Transform3D drawnBody, out Vehicle.ControlGrip left, out Vehicle.ControlGrip right)
        {
            Transform3D parent = drawnBody * ParentInBody;
            Transform3D bracket = parent * new Transform3D(Aimed, Rest.Origin);
            Vector3 lateral = new(0, 0, 0.07f * Side);
            Vector3 right0 = bracket * (GripLocal + lateral);
            Vector3 left0 = bracket * (GripLocal - lateral);
            // Orthonormalized so the axes handed to ControlGrip are unit length.
            Basis outward = bracket.Basis.Orthonormalized();
            // The grips run along the bracket's Z signed by Side; the right hand is given the
            // opposite run.
            Vector3 run = outward.Z * Side;
            left = Vehicle.ControlGrip.ForLeftCylinder(left0, outward.Y, run, 0.08f, 0.03f);
            right = Vehicle.ControlGrip.ForRightCylinder(right0, outward.Y, -run, 0.08f, 0.03f);
            return true;
        }
    }
}
