/*
 * Steers a chasing or searching animal toward its quarry when the straight way may be blocked.
 * InReach is the strike test that Stalk and Strike share. TrailStep swaps an unreachable goal for
 * a reachable point on the quarry's trail, caches that choice on the record and rechecks it on a
 * short interval. TryUnwedgeOrPickDetour and PickDetourHeading choose a sideways heading once the
 * body has been stuck, and callers follow it while DetourTimer runs.
 */
using System;
using Godot;
using Zalteno.Core.Actor.Mind;

namespace Zalteno.Core.World.Life;

/// <summary>
/// Where a body meets reality on the chase: whether the quarry is in reach, following
/// the player's trail when the way is blocked, and detours around what is in the way.
/// </summary>
public static partial class AnimalBrain
{
    const float PressOn = 1.5f;
    const float TrailRecheck = 0.4f;
    const float TrailReach = 30f;
    const int TrailProbes = 24;
    const float TrailArrive = 0.8f;

    static readonly Vector3 TrailKnee = Vector3.Up * 0.6f;

    internal static bool InReach(AnimalRecord record, AnimalSpecies species, Vector3 target,
                                 IAnimalHabitat habitat, float slack = 1f)
    {
        // The target may sit at most LungeReach above the top of the body and at most ReachBelow
        // below the feet; with Strike's AttackSlack of 1.6, a beast with AttackRange 2 keeps
        // striking out to 3.2 m flat.
        float rise = (float)(target.Y - record.Position.Y);
        if (Senses.Flat(record.Position, target) > species.AttackRange * slack
            || rise > species.BodyHeight + LungeReach || rise < -ReachBelow)
        {
            return false;
        }

        // Next comes a clear line from about eye height, 70% of body height, to a point a metre
        // above the target.
        Vector3 eye = record.Position + Vector3.Up * (species.BodyHeight * 0.7f);
        Vector3 mark = target + Vector3.Up;
        return habitat.CanReach(eye, mark);
    }

    /// <summary>
    /// Where to head for the goal. While the goal itself is out of reach, the nearest
    /// reachable point of the quarry's trail from before he was last seen stands in for it.
    /// </summary>
    internal static Vector3 TrailStep(AnimalRecord record, IAnimalHabitat habitat, Vector3 goal, float delta)
    {
        PlayerTrail trail = habitat.TrailOf(record.Target);

        // A new quarry wipes the trail bookkeeping; with TrailSeenAt at MinValue every trail point
        // is skipped below, so no trail is followed until the quarry has been seen once.
        if (record.TrailTarget != record.Target)
        {
            record.TrailTarget = record.Target;
            record.TrailSeenAt = double.MinValue;
            record.TrailHeading = Vector3.Zero;
            record.OnTrail = false;
            record.TrailCheckIn = 0f;
        }

        if (trail != null && record.SeesTarget)
        {
            // Only points laid at or before this sighting count later, so the trail leads toward
            // where he was last seen; clearing TrailPressedOn lets Investigate press on again.
            record.TrailSeenAt = trail.Now;
            record.TrailPressedOn = false;
            if (trail.Count >= 2)
            {
                // The heading runs from trail entry 1 to entry 0, flattened; a near-zero step
                // keeps the previous heading.
                Vector3 heading = trail[0].Position - trail[1].Position;
                heading.Y = 0f;
                record.TrailHeading = heading.LengthSquared() > 0.01f
                    ? heading.Normalized() : record.TrailHeading;
            }
        }

        record.TrailCheckIn -= delta;
        // Between rechecks the cached waypoint or the goal is reused, and coming within 0.8 m of
        // the waypoint forces an early recheck.
        bool arrived = record.OnTrail
                       && Senses.Flat(record.Position, record.TrailWaypoint) < TrailArrive;
        if (record.TrailCheckIn > 0f && !arrived)
        {
            return record.OnTrail ? record.TrailWaypoint : goal;
        }

        record.TrailCheckIn = TrailRecheck;
        record.OnTrail = false;

        Vector3 from = record.Position + TrailKnee;
        if (trail == null || trail.Count == 0 || habitat.CanReach(from, goal + TrailKnee))
        {
            return goal;
        }

        int probes = 0;
        // Walks the trail in index order and reach-tests at most TrailProbes points within
        // TrailReach; it stops at the first point already underfoot.
        for (int i = 0; i < trail.Count && probes < TrailProbes; i++)
        {
            PlayerTrail.Point point = trail[i];
            if (point.Time > record.TrailSeenAt) continue;

            float away = Senses.Flat(record.Position, point.Position);
            if (away < TrailArrive) break;
            if (away > TrailReach) continue;

            probes++;
            if (habitat.CanReach(from, point.Position + TrailKnee))
            {
                record.TrailWaypoint = point.Position;
                record.OnTrail = true;
                return point.Position;
            }
        }

        return goal;
    }

    /// <summary>
    /// Long stuck: back out and try the other side. Stuck a little: pick a detour
    /// heading if none is running.
    /// </summary>
    static bool TryUnwedgeOrPickDetour(AnimalRecord record, IAnimalHabitat habitat, Vector3 goal, float minStuck)
    {
        // The back vector is the reverse of the facing, since Turn treats yaw 0 as facing −Z.
        // Returning true tells the caller this tick's steering is done.
        if (record.StuckDuration > 1.2f)
        {
            Vector3 back = new Vector3(Mathf.Sin(record.Yaw), 0f, Mathf.Cos(record.Yaw));
            record.Desired = back * record.WalkSpeed;
            record.DetourSide = -record.DetourSide;
            record.DetourHeading = PickDetourHeading(record, habitat, goal, record.DetourSide);
            record.DetourTimer = 1.6f;
            record.StuckDuration = 0f;
            FaceToward(record, record.Position + record.Desired);
            return true;
        }

        // A short stall with no detour running picks one for 1.4 to 2.2 s, but the caller still
        // steers this tick.
        if (record.StuckDuration > minStuck && record.DetourTimer <= 0f)
        {
            record.DetourHeading = PickDetourHeading(record, habitat, goal, record.DetourSide);
            record.DetourTimer = 1.4f + Unit(record, Time.GetTicksMsec(), 8) * 0.8f;
        }

        return false;
    }

    static bool IsDetourClear(AnimalRecord record, IAnimalHabitat habitat, Vector3 dir,
                              float probeDist, bool checkReach)
    {
        float x = (float)(record.Position.X + dir.X * probeDist);
        float z = (float)(record.Position.Z + dir.Z * probeDist);
        float ground = habitat.Height(x, z);
        // A probe point is open only where the ground height is at least 0.4, the level PickGoal
        // also requires, and within 2.5 of the current height.
        if (ground < 0.4f || Mathf.Abs(ground - record.Position.Y) >= 2.5)
        {
            return false;
        }

        if (!checkReach) return true;

        float knee = Mathf.Clamp(record.Species.BodyHeight * 0.5f, 0.35f, 1f);
        Vector3 from = record.Position + Vector3.Up * knee;
        return habitat.CanReach(from, from + dir * probeDist);
    }

    /// <summary>
    /// A heading around what blocks the way to the goal: first sliding along the last
    /// obstacle hit, then fanning out from the goal direction on the preferred side.
    /// </summary>
    static Vector3 PickDetourHeading(AnimalRecord record, IAnimalHabitat habitat, Vector3 goal, int preferredSide)
    {
        Vector3 forward = goal - record.Position;
        forward.Y = 0f;
        if (forward.LengthSquared() < 0.01f)
        {
            forward = new Vector3(-Mathf.Sin(record.Yaw), 0f, -Mathf.Cos(record.Yaw));
        }
        forward = forward.Normalized();

        float side = preferredSide >= 0 ? 1f : -1f;
        float probe = Mathf.Max(record.Species.BodyRadius + 2.5f, 3.2f);

        // An obstacle hit within the last 2 s gives a wall to slide along. With side +1 it takes
        // the tangent that points more toward the goal, with −1 the other one, then tilts it 0.2
        // away from the wall.
        if (record.LastObstacleNormal.LengthSquared() > 0.01f
            && Time.GetTicksMsec() - record.LastObstacleTime < 2000ul)
        {
            Vector3 normal = record.LastObstacleNormal;
            Vector3 left = new Vector3(-normal.Z, 0f, normal.X).Normalized();
            Vector3 right = new Vector3(normal.Z, 0f, -normal.X).Normalized();
            float leftAlong = (float)left.Dot(forward);
            float rightAlong = (float)right.Dot(forward);

            Vector3 slide = ((leftAlong * side >= rightAlong * side ? left : right) * 0.9f
                             + normal * 0.2f).Normalized();
            if (IsDetourClear(record, habitat, slide, probe, true))
            {
                return slide;
            }
        }

        // Degrees from the goal direction, mirrored by side. The first pass needs reachable open
        // ground at the probe distance; the second needs only ground at 4 m.
        ReadOnlySpan<float> angles = new float[] { 45f, 75f, 105f, 140f, -45f, -75f, -105f, -140f, 170f, -170f };

        foreach (float angle in angles)
        {
            Vector3 dir = forward.Rotated(Vector3.Up, Mathf.DegToRad(angle * side));
            if (IsDetourClear(record, habitat, dir, probe, true)) return dir;
        }

        foreach (float angle in angles)
        {
            Vector3 dir = forward.Rotated(Vector3.Up, Mathf.DegToRad(angle * side));
            if (IsDetourClear(record, habitat, dir, 4f, false)) return dir;
        }

        // If nothing is open, it takes a plain right angle on the preferred side.
        return forward.Rotated(Vector3.Up, Mathf.DegToRad(90f * side));
    }
}
