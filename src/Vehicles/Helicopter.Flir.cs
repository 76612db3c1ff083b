/*
 * The chin camera turret is an optional pivot found on the model at setup, and only the first two
 * seats may use it. Every frame PresentFlir slews it after the co-pilot's view direction, or stows
 * it when that seat is empty or its occupant is gone or dead. While FlirViewedLocally is set
 * PresentFlir leaves it alone, and its aim comes only from outside calls to AimAlong. Aim is held
 * as yaw and pitch from the pivot's rest pose, clamped to the turret's limits.
 */
using Godot;
using Zalteno.Core.Actor.Player;

namespace Zalteno.Core.Vehicles;

/// The chin camera turret, aimed by the co-pilot's view.
public sealed partial class Helicopter
{
    public FlirTurret Flir { get; private set; }
    public bool FlirViewedLocally { get; set; }

    /// <summary>
    /// Seat indices 0 and 1 are the pilot and co-pilot in the order ReadSeats builds.
    /// </summary>
    public bool CanUseFlir(Seat seat) => Flir != null && seat.Vehicle == this && seat.Index <= 1;

    void FindFlir()
    {
        if (Model.FindChild("Flir", recursive: true, owned: false) is Node3D pivot)
            Flir = new FlirTurret { Vehicle = this, Pivot = pivot, Rest = pivot.Transform };
    }

    /// Follows the co-pilot's view, or stows when the seat is empty or its occupant dead.
    void PresentFlir(float dt)
    {
        if (Flir == null || FlirViewedLocally) return;
        PlayerController occupant = Seats.Count > 1 ? Seats[1].Occupant : null;
        // IsInstanceValid catches an occupant whose node has been freed while the seat still
        // refers to it.
        if (occupant == null || !GodotObject.IsInstanceValid(occupant) || occupant.IsDead)
        {
            Flir.Stow(dt);
            return;
        }
        Flir.AimAlong(occupant.ViewDirection, dt, false);
    }

    public sealed class FlirTurret
    {
        const float SlewRate = 3.0f;
        public static readonly float MaxYaw = Mathf.DegToRad(165), MinPitch = Mathf.DegToRad(-90), MaxPitch = Mathf.DegToRad(25);
        static readonly float StowPitch = Mathf.DegToRad(-12);

        public required Helicopter Vehicle { get; init; }
        public required Node3D Pivot { get; init; }
        public required Transform3D Rest { get; init; }
        public float Yaw { get; private set; }
        /// <summary>
        /// Starts at the stow pitch, so a new turret already looks stowed.
        /// </summary>
        public float Pitch { get; private set; } = StowPitch;
        public bool AtLimit { get; private set; }

        /// <summary>
        /// Taken from the parent's global basis, since the pivot's own basis is what Pose
        /// overwrites.
        /// </summary>
        Basis RestWorld => (((Node3D)Pivot.GetParent()).GlobalBasis * Rest.Basis).Orthonormalized();
        public Vector3 LineOfSight => RestWorld * Aimed * Vector3.Forward;
        Basis Aimed => new Basis(Vector3.Up, Yaw) * new Basis(Vector3.Right, Pitch);

        /// Slews (or snaps) toward a world direction within the turret's limits and returns the
        /// resulting line of sight.
        public Vector3 AimAlong(Vector3 worldDirection, float dt, bool instant)
        {
            Vector3 local = (RestWorld.Inverse() * worldDirection).Normalized();
            // Yaw 0 looks down the rest frame's -Z; local (-1,0,0) gives Atan2(1,0) = 90°. The yaw
            // limit of 165° leaves only a 30° blind arc behind.
            float rawYaw = (float)Mathf.Atan2(-local.X, -local.Z);
            float rawPitch = (float)Mathf.Asin(Mathf.Clamp(local.Y, -1, 1));
            float yaw = Mathf.Clamp(rawYaw, -MaxYaw, MaxYaw);
            float pitch = Mathf.Clamp(rawPitch, MinPitch, MaxPitch);
            AtLimit = !Mathf.IsEqualApprox(yaw, rawYaw) || !Mathf.IsEqualApprox(pitch, rawPitch);
            // Instant snaps straight to the clamped angles; otherwise each moves at most 3 rad/s.
            if (instant)
            {
                Yaw = yaw;
                Pitch = pitch;
            }
            else
            {
                Yaw = Mathf.MoveToward(Yaw, yaw, SlewRate * dt);
                Pitch = Mathf.MoveToward(Pitch, pitch, SlewRate * dt);
            }
            Pose();
            return LineOfSight;
        }

        public void Stow(float dt)
        {
            AtLimit = false;
            // Stowing clears AtLimit and returns at 1 rad/s to yaw 0 and 12° down.
            Yaw = Mathf.MoveToward(Yaw, 0, dt);
            Pitch = Mathf.MoveToward(Pitch, StowPitch, dt);
            Pose();
        }

        /// <summary>
        /// The whole transform is written, so the rest origin is restored along with the aimed
        /// basis.
        /// </summary>
        void Pose() => Pivot.Transform = new Transform3D(Rest.Basis * Aimed, Rest.Origin);
    }
}
