using Godot;
using Zalteno.Core.World.Water;

namespace Zalteno.Core.Vehicles
{
    /// <summary>
    /// Grades a hull's water impact into a splash, spaces repeated slams at least
    /// <see cref="Interval"/> apart unless a harder one arrives, and decides which boats
    /// are worth probing at all.
    /// </summary>
    public static class HullSlam
    {
        // Impact at which an arriving submersion counts as a slam.
        public const float Threshold = 3f;

        // Minimum time between two slams of the same or a lower grade.
        public const float Interval = 0.35f;

        public const float ProbeInterval = 0.05f;

        // Distance to the camera beyond which a boat is not probed.
        public const float ProbeRange = 250f;

        public const float ProbeMinSpeed = 2f;

        public const float ProbeMinSpin = 0.6f;

        public const float ProbeMaxSpeed = 60f;

        /// <summary>0 below <see cref="Threshold"/>, then 1, 2 or 3 at 5 and 8 and up.</summary>
        public static int Grade(float impact)
        {
            // Boundaries belong to the higher grade: 3 gives 1, 5 gives 2, 8 gives 3, and 2.99
            // gives 0.
            if (impact < Threshold)
                return 0;
            if (impact < 5f)
                return 1;
            if (impact < 8f)
                return 2;
            return 3;
        }

        public static WaterSplashFX.SplashScale ScaleOf(int grade)
        {
            // Anything but 1 or 2, including 0, falls to Heavy, so pass only the grade of a
            // triggering impact.
            switch (grade)
            {
                case 1:
                    return WaterSplashFX.SplashScale.Medium;
                case 2:
                    return WaterSplashFX.SplashScale.Large;
                default:
                    return WaterSplashFX.SplashScale.Heavy;
            }
        }

        public static Vector3 SprayVelocity(float impact, Vector3 boatVelocity)
        {
            // Keeps half the boat's horizontal velocity and drops its vertical; impact 6 with
            // velocity (10, 3, 4) gives (5, 2.7, 2).
            return new Vector3(boatVelocity.X, 0, boatVelocity.Z) * 0.5f + Vector3.Up * (impact * 0.45f);
        }

        public static bool WorthProbing(float speed, float spin, float distanceToCamera)
        {
            // Out of range or above max speed is never probed; otherwise a slow boat still
            // qualifies by spinning at 0.6 or more.
            return distanceToCamera <= ProbeRange
                && speed <= ProbeMaxSpeed
                && (speed >= ProbeMinSpeed || spin >= ProbeMinSpin);
        }

        /// <summary>Angular velocity that turns <paramref name="from"/> into <paramref name="to"/> over <paramref name="dt"/>.</summary>
        public static Vector3 SpinBetween(Quaternion from, Quaternion to, float dt)
        {
            if (dt <= 0f)
                return Vector3.Zero;

            Quaternion delta = (to * from.Inverse()).Normalized();
            // q and -q are the same rotation; a non-negative W keeps the angle within 180 degrees.
            if (delta.W < 0)
                delta = new Quaternion(-delta.X, -delta.Y, -delta.Z, -delta.W);

            float angle = (float)(2.0 * Mathf.Acos(Mathf.Clamp(delta.W, -1.0, 1.0)));
            float sinHalf = (float)Mathf.Sqrt(Mathf.Max(0.0, 1.0 - delta.W * delta.W));
            // A near-identity rotation has no usable axis, and dividing by a tiny sinHalf would
            // blow up.
            if (sinHalf < 1e-05f || angle < 1e-06f)
                return Vector3.Zero;

            return new Vector3(delta.X, delta.Y, delta.Z) / sinHalf * (angle / dt);
        }

        /// <summary>Re-solves the hull load from two transforms a step apart, deriving velocity and spin from them.</summary>
        public static BoatHull.Load Replay(BoatHull hull, in BoatHull.Coefficients k, float restWetted, float mass,
            Transform3D before, Transform3D now, float step, Vector3 centreOfMass, float[] depths, Vector3 flow,
            out Vector3 velocity)
        {
            velocity = (now.Origin - before.Origin) / step;
            Vector3 spin = SpinBetween(before.Basis.GetRotationQuaternion(), now.Basis.GetRotationQuaternion(), step);
            return hull.Solve(now, now * centreOfMass, velocity, spin, depths, flow, in k, restWetted, mass, step);
        }

        /// <summary>
        /// True when <paramref name="impact"/> should fire a slam: it has a grade, and either the previous
        /// slam's wait has run out or this one is of a higher grade.
        /// </summary>
        public static bool Triggers(float impact, ref float wait, ref float lastImpact, float dt)
        {
            // Decay first, and forget the last impact once the wait is over, so a fresh slam is
            // compared with nothing.
            wait = Mathf.Max(0f, wait - dt);
            if (wait <= 0f)
                lastImpact = 0f;

            int grade = Grade(impact);
            if (grade == 0)
                return false;
            if (wait > 0f && grade <= Grade(lastImpact))
                return false;

            wait = Interval;
            lastImpact = impact;
            return true;
        }
    }
}
