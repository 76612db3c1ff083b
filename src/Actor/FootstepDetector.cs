/*
 * Tracks how high each foot bone sits above the ground under it and raises OnTouchdown when a foot
 * that rose past a lift threshold comes back down near the ground. Update binds the skeleton
 * lazily through Bind, then runs UpdateFoot for the left foot and then the right, passing each
 * Foot struct by ref so its state carries over between calls. Ground height comes from a downward
 * physics ray when a space state exists; otherwise it comes from the world height query or the
 * body's own height. Each foot's Cooldown gathers elapsed time, and MinStepInterval uses it to
 * limit how often that foot can fire.
 */
using System;
using Godot;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;

namespace Zalteno.Core.Actor
{
    using SurfaceType = Audio.Surface;

    /// <summary>
    /// Detects foot contacts on world geometry. The detector samples both foot
    /// bones and reports a touchdown when an airborne foot reaches the ground.
    /// </summary>
    public sealed class FootstepDetector
    {
        /// <summary>
        /// Set only by Bind; while it is false, every Update call retries Bind before touching
        /// either foot.
        /// </summary>
        private bool _initialized;

        /// <summary>Raised once after a foot decelerates to a planted ground contact.</summary>
        public Action<Vector3, SurfaceType, bool> OnTouchdown { get; set; }

        /// <summary>Minimum interval between two touchdowns of the same foot.</summary>
        public float MinStepInterval { get; set; } = 0.18f;

        /// <summary>True once both foot bones are resolved on the active skeleton.</summary>
        public bool IsConfigured => _leftFoot.BoneIndex >= 0 && _rightFoot.BoneIndex >= 0;

        /// <summary>
        /// Foot is a struct, so these fields hold the per-foot state directly; UpdateFoot receives
        /// them by ref so its writes persist.
        /// </summary>
        private Foot _leftFoot = new();
        private Foot _rightFoot = new();

        /// <summary>Per-foot state used by clearance-based snap detection.</summary>
        public struct Foot
        {
            public int BoneIndex;
            public string BoneName;
            /// <summary>
            /// Set while the body is airborne or when a grounded foot rises past the airborne
            /// margin; cleared on touchdown or at low speed.
            /// </summary>
            public bool InAir;
            /// <summary>
            /// Highest clearance reached since the last touchdown or clear; a touchdown needs it to
            /// have reached the airborne margin.
            /// </summary>
            public float PeakAltitude;
            /// <summary>
            /// Clearance from the previous update, used by the descending test.
            /// </summary>
            public float PreviousAltitude;
            /// <summary>
            /// Seconds since this foot's last touchdown or reset, grown by dt on every update.
            /// </summary>
            public float Cooldown;
            /// <summary>Foot height (metres) in the skeleton's rest pose.</summary>
            public float RestHeight;

            /// <summary>
            /// Explicit constructor so that new Foot() marks the bone as unresolved (-1), which
            /// IsConfigured checks.
            /// </summary>
            public Foot()
            {
                InAir = false;
                PeakAltitude = 0f;
                PreviousAltitude = 0f;
                Cooldown = 0f;
                RestHeight = 0f;
                BoneIndex = -1;
                BoneName = string.Empty;
            }
        }

        /// <summary>
        /// Replaces both foot states, so a foot whose names all miss stays at BoneIndex -1 and Bind
        /// returns false.
        /// </summary>
        public bool Bind(Skeleton3D skeleton)
        {
            _leftFoot = ResolveFoot(skeleton, "LeftFoot", "mixamorigLeftFoot", "foot_l");
            _rightFoot = ResolveFoot(skeleton, "RightFoot", "mixamorigRightFoot", "foot_r");
            _initialized = IsConfigured;
            return _initialized;
        }

        /// <summary>
        /// Candidates are tried in order and the first bone found wins; if none is found, an
        /// unresolved Foot is returned.
        /// </summary>
        private static Foot ResolveFoot(Skeleton3D skeleton, params string[] candidates)
        {
            foreach (string candidate in candidates)
            {
                int bone = skeleton.FindBone(candidate);
                if (bone >= 0)
                {
                    // Foot ground clearance at the rest pose (used to convert extra height into a lift trigger).
                    float rest = skeleton.GetBoneGlobalRest(bone).Origin.Y;
                    // A rest height at or below 1 mm is treated as unusable and replaced by 0.075
                    // m.
                    if (rest <= 0.001f)
                    {
                        rest = 0.075f;
                    }

                    // PreviousAltitude starts at the rest height so the first descending test has
                    // a baseline; Cooldown 0.5 already exceeds the default 0.18 interval.
                    return new Foot
                    {
                        BoneIndex = bone,
                        BoneName = candidate,
                        RestHeight = rest,
                        PreviousAltitude = rest,
                        Cooldown = 0.5f,
                    };
                }
            }

            return new Foot();
        }

        /// <summary>Clears the lift state of both feet.</summary>
        public void Reset()
        {
            // Bone bindings, RestHeight and PreviousAltitude are kept; a Cooldown of 0.2 is
            // already past the default 0.18 interval.
            _leftFoot.InAir = false;
            _leftFoot.PeakAltitude = 0f;
            _leftFoot.Cooldown = 0.2f;
            _rightFoot.InAir = false;
            _rightFoot.PeakAltitude = 0f;
            _rightFoot.Cooldown = 0.2f;
        }

        /// <param name="bodyPosition">Character origin; its height is the fallback ground height.</param>
        public void Update(
            Skeleton3D skeleton,
            World3D world3D,
            Vector3 bodyPosition,
            bool grounded,
            float speed,
            float dt,
            Func<Vector3, SurfaceType> surfaceResolver)
        {
            // Bind runs only while uninitialised; if it fails, neither foot is updated this call.
            if (!_initialized && !Bind(skeleton))
            {
                return;
            }

            UpdateFoot(ref _leftFoot, skeleton, world3D, bodyPosition, grounded, speed, dt, surfaceResolver, true);
            UpdateFoot(ref _rightFoot, skeleton, world3D, bodyPosition, grounded, speed, dt, surfaceResolver, false);
        }

        private void UpdateFoot(
            ref Foot foot,
            Skeleton3D skeleton,
            World3D world3D,
            Vector3 bodyPosition,
            bool grounded,
            float speed,
            float dt,
            Func<Vector3, SurfaceType> surfaceResolver,
            bool isLeft)
        {
            foot.Cooldown += dt;

            // Thresholds follow from rest height: rest 0.08 gives liftMargin 0.115 and
            // airborneMargin 0.15, so a foot must rise to 0.15 m clearance and drop back to 0.115
            // m.
            float rest = foot.RestHeight > 0.01f ? foot.RestHeight : 0.075f;
            float liftMargin = rest + 0.035f;
            float airborneMargin = rest + 0.07f;

            Vector3 localFootPosition = skeleton.GetBoneGlobalPose(foot.BoneIndex).Origin;

            // GetBoneGlobalPose is skeleton-local; convert it to world space.
            Vector3 footPosition = skeleton.IsInsideTree()
                ? skeleton.GlobalTransform * localFootPosition
                : skeleton.Transform * localFootPosition;

            float surfaceHeight;
            Vector3 contactPoint;
            SurfaceType type;

            var state = world3D?.DirectSpaceState;
            if (state is not null)
            {
                // The ray runs from 0.35 m above the foot to 0.55 m below it, so ground up to 0.55
                // m under the foot is found.
                var query = PhysicsRayQueryParameters3D.Create(
                    footPosition + Vector3.Up * 0.35f,
                    footPosition + Vector3.Down * 0.55f,
                    65u);
                var hit = state.IntersectRay(query);
                if (hit.Count > 0)
                {
                    contactPoint = (Vector3)hit["position"];
                    surfaceHeight = contactPoint.Y;
                    // Colliders that are BuildPiece always report Wood; all other hits ask the
                    // resolver.
                    type = hit["collider"].AsGodotObject() is BuildPiece
                        ? SurfaceType.Wood
                        : surfaceResolver(contactPoint);
                }
                else
                {
                    // With no ray hit, the world height at the foot's XZ is used, or the body
                    // height when no world runtime is current.
                    float jolt = WorldRuntime.Current?.HeightAt(footPosition.X, footPosition.Z) ?? bodyPosition.Y;
                    surfaceHeight = jolt;
                    contactPoint = new Vector3(footPosition.X, jolt, footPosition.Z);
                    type = surfaceResolver(contactPoint);
                }
            }
            else
            {
                float jolt = WorldRuntime.Current?.HeightAt(footPosition.X, footPosition.Z) ?? bodyPosition.Y;
                surfaceHeight = jolt;
                contactPoint = new Vector3(footPosition.X, jolt, footPosition.Z);
                type = surfaceResolver(contactPoint);
            }

            // Clearance goes negative when the foot is below the resolved surface.
            float clearance = footPosition.Y - surfaceHeight;
            // While the body is not grounded, the foot only records its height; the first grounded
            // update can then fire if the peak reached the airborne margin.
            if (!grounded)
            {
                foot.InAir = true;
                foot.PeakAltitude = Mathf.Max(foot.PeakAltitude, clearance);
                foot.PreviousAltitude = clearance;
                return;
            }

            if (clearance >= airborneMargin)
            {
                foot.InAir = true;
                foot.PeakAltitude = Mathf.Max(foot.PeakAltitude, clearance);
            }

            // Allows a rise of up to 0.02 m: previous 0.10 and current 0.11 still counts as
            // descending.
            bool descending = clearance <= foot.PreviousAltitude + 0.02f;
            if (foot.InAir && foot.PeakAltitude >= airborneMargin
                && clearance <= liftMargin && descending && foot.Cooldown >= MinStepInterval)
            {
                foot.InAir = false;
                foot.PeakAltitude = 0f;
                foot.Cooldown = 0f;
                OnTouchdown?.Invoke(contactPoint, type, isLeft);
            }

            // Runs after the touchdown check, so a touchdown this update still fires; at low speed
            // a foot near the ground drops its swing state, so a later touchdown needs a fresh
            // lift.
            if (speed < 0.2f && clearance <= liftMargin)
            {
                foot.InAir = false;
                foot.PeakAltitude = 0f;
            }

            // Saved for the next update's descending test.
            foot.PreviousAltitude = clearance;
        }
    }
}
