/*
 * Computes per-tick throttle, brake and steering for a bot-driven car or boat, and chooses which
 * vehicle a bot should board. Step works on the vehicle's flat XZ pose, a lookahead waypoint and a
 * final goal. It keeps a stuck timer and a reverse timer between calls, so each instance carries
 * one vehicle's recovery state until Reset clears it. PickBestVehicle runs candidates through
 * MatchesFilter, which admits only the four kinds IsSupportedKind accepts, and returns the nearest
 * one that passes.
 */
namespace Zalteno.Core.Bots;

using System;
using System.Collections.Generic;
using Godot;

/// <summary>
/// Pure driving logic for NPC vehicle pilots.
/// </summary>
public sealed class BotVehicleController
{
    public const float CarCruiseSpeed = 13.5f;
    public const float BoatCruiseSpeed = 11f;
    public const float StuckWindowSeconds = 2.2f;
    public const float ReverseBurstSeconds = 1.6f;

    /// <summary>
    /// Grows by dt while strong throttle meets a near-stationary vehicle, and drains at twice dt
    /// otherwise; reaching StuckWindowSeconds starts a reverse burst.
    /// </summary>
    float _stuckTimer;
    float _reverseTimer;
    /// <summary>
    /// Steering held for the whole reverse burst, set opposite in sign to the steer at the moment
    /// the vehicle was judged stuck.
    /// </summary>
    float _reverseSteer = 1f;

    public bool IsReversing => _reverseTimer > 0f;

    public void Reset()
    {
        _stuckTimer = 0f;
        _reverseTimer = 0f;
        _reverseSteer = 1f;
    }

    /// <summary>
    /// Checks run in a fixed order: arrival, any running reverse burst, heading, the slow-car
    /// back-up turn, the speed target, and finally stuck detection.
    /// </summary>
    public BotDriveCommand Step(
        Vector2 pos,
        Vector2 forwardXZ,
        Vector2 rightXZ,
        float forwardSpeed,
        Vector2 lookahead,
        Vector2 finalGoal,
        float arriveRadius,
        bool isBoat,
        float dt)
    {
        Vector2 toGoal = finalGoal - pos;
        float goalDist = (float)toGoal.Length();
        if (goalDist <= arriveRadius)
        {
            _stuckTimer = 0f;
            _reverseTimer = 0f;
            bool moving = Math.Abs(forwardSpeed) > 0.6f;
            // Clearing both timers lets the next goal start fresh. Arrived is reported only once
            // speed is at most 0.6; a faster vehicle gets brake 0.9 instead of 0.4.
            return new BotDriveCommand(0f, moving ? 0.9f : 0.4f, 0f, Handbrake: true, Arrived: !moving);
        }

        if (_reverseTimer > 0f)
        {
            // A running burst overrides all steering and speed logic except the arrival check
            // above.
            _reverseTimer = Math.Max(0f, _reverseTimer - dt);
            return new BotDriveCommand(0f, 0.75f, _reverseSteer, Reversing: true, TargetSpeed: -3.5f);
        }

        // Steer toward the lookahead waypoint; fall back to the goal when the
        // lookahead sits on the vehicle itself.
        Vector2 aim = lookahead - pos;
        if (aim.LengthSquared() < 0.0001f)
        {
            aim = toGoal;
        }

        Vector2 aimDir = aim.Normalized();
        // A degenerate forward falls back to (0, -1), and a degenerate right to the perpendicular
        // of forward.
        Vector2 forward = forwardXZ.LengthSquared() > 0.0001f ? forwardXZ.Normalized() : new Vector2(0f, -1f);
        Vector2 right = rightXZ.LengthSquared() > 0.0001f ? rightXZ.Normalized() : new Vector2(-forward.Y, forward.X);

        float dot = (float)forward.Dot(aimDir);
        float cross = (float)right.Dot(aimDir);
        // The angle to the aim point in radians. An aim 90 degrees to the right gives about 1.571,
        // and the car's steer of -1.571 * 1.55 clamps to -1.
        float headingError = (float)Math.Atan2(cross, dot);
        float steerGain = isBoat ? 1.25f : 1.55f;
        float steer = Mathf.Clamp(-headingError * steerGain, -1f, 1f);

        // A slow car facing away from a nearby goal backs up while turning instead of circling.
        if (!isBoat && Math.Abs(headingError) > 2.0f && goalDist < 22f && forwardSpeed < 2.0f)
        {
            float reverseSteer = headingError > 0f ? 0.85f : -0.85f;
            return new BotDriveCommand(0f, 0.65f, reverseSteer, Reversing: true, TargetSpeed: -3f);
        }

        float cruise = isBoat ? BoatCruiseSpeed : CarCruiseSpeed;
        // Zero heading error keeps full cruise; 1.35 rad or more cuts it to 0.32. A car at 0.675
        // rad gets scale 0.66, so 13.5 * 0.66 = 8.91.
        float cornerScale = Mathf.Lerp(1f, 0.32f, Mathf.Clamp(Math.Abs(headingError) / 1.35f, 0f, 1f));
        float distWorld = Math.Max(1f, goalDist - arriveRadius);
        // Slows the approach near the goal. With the goal 10 m away and an arrive radius of 2,
        // distWorld is 8 and the cap is 8 * 0.55 + 2.2 = 6.6.
        float brakeCap = Math.Min(cruise, (distWorld * 0.55f) + 2.2f);
        float targetSpeed = Math.Min(cruise * cornerScale, brakeCap);

        float accel = 0f;
        float brake = 0f;
        // Between target - 0.4 and target + 1.2 the vehicle coasts with neither accel nor brake.
        if (forwardSpeed < targetSpeed - 0.4f)
        {
            float err = targetSpeed - forwardSpeed;
            // A speed error of 5 gives 0.28 + 0.7 = 0.98.
            accel = Mathf.Clamp(0.28f + (err * 0.14f), 0.25f, 1f);
        }
        else if (forwardSpeed > targetSpeed + 1.2f)
        {
            float err = forwardSpeed - targetSpeed;
            brake = Mathf.Clamp(0.25f + (err * 0.16f), 0.2f, 0.95f);
        }

        // Stuck detection: throttle commanded but vehicle barely moving.
        if (accel > 0.35f && Math.Abs(forwardSpeed) < 0.55f)
        {
            _stuckTimer += dt;
            if (_stuckTimer >= StuckWindowSeconds)
            {
                _stuckTimer = 0f;
                _reverseTimer = ReverseBurstSeconds;
                // A steer of exactly zero gives -0.9.
                _reverseSteer = steer >= 0f ? -0.9f : 0.9f;
            }
        }
        else
        {
            _stuckTimer = Math.Max(0f, _stuckTimer - dt * 2f);
        }

        return new BotDriveCommand(accel, brake, steer, TargetSpeed: targetSpeed);
    }

    public static bool IsSupportedKind(string kind) =>
        kind.Equals("car", StringComparison.OrdinalIgnoreCase) ||
        kind.Equals("boat", StringComparison.OrdinalIgnoreCase) ||
        kind.Equals("helicopter", StringComparison.OrdinalIgnoreCase) ||
        kind.Equals("jet", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A blank filter, or "any" or "vehicle", matches every supported kind. The listed aliases map
    /// to one kind, or two for "air"; any other filter must equal the kind, equal the spec id, or
    /// prefix the spec id.
    /// </summary>
    public static bool MatchesFilter(string specId, string kind, string filter)
    {
        if (!IsSupportedKind(kind))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(filter))
        {
            return true;
        }

        string f = filter.Trim().ToLowerInvariant();
        if (f is "any" or "vehicle")
        {
            return true;
        }

        if (f is "jeep" or "truck" or "ground")
        {
            return kind.Equals("car", StringComparison.OrdinalIgnoreCase);
        }

        if (f is "water" or "ship")
        {
            return kind.Equals("boat", StringComparison.OrdinalIgnoreCase);
        }

        if (f is "heli" or "chopper" or "rotor")
        {
            return kind.Equals("helicopter", StringComparison.OrdinalIgnoreCase);
        }

        if (f is "plane" or "fighter" or "fixedwing")
        {
            return kind.Equals("jet", StringComparison.OrdinalIgnoreCase);
        }

        if (f is "air" or "aircraft")
        {
            return kind.Equals("helicopter", StringComparison.OrdinalIgnoreCase) ||
                   kind.Equals("jet", StringComparison.OrdinalIgnoreCase);
        }

        return kind.Equals(f, StringComparison.OrdinalIgnoreCase) ||
               specId.Equals(f, StringComparison.OrdinalIgnoreCase) ||
               specId.StartsWith(f, StringComparison.OrdinalIgnoreCase);
    }

    public static BotVehicleCandidate? PickBestVehicle(
        IEnumerable<BotVehicleCandidate> candidates,
        Vector3 from,
        string filter = "",
        bool needPassengerSeat = false)
    {
        BotVehicleCandidate? best = null;
        float bestDist = float.MaxValue;
        foreach (BotVehicleCandidate c in candidates)
        {
            // Skips vehicles that are unrepaired, have fuel at or below 0.5, or whose helm is
            // taken.
            if (!c.Repaired || c.Fuel <= 0.5f || !c.HelmFree)
            {
                continue;
            }

            if (needPassengerSeat && c.FreePassengerSeats <= 0)
            {
                continue;
            }

            if (!MatchesFilter(c.SpecId, c.Kind, filter))
            {
                continue;
            }

            // Squared distance is enough to rank candidates. Because the test is strict, ties keep
            // the earlier candidate, and null is returned when none qualify.
            float d = (float)c.Position.DistanceSquaredTo(from);
            if (d < bestDist)
            {
                bestDist = d;
                best = c;
            }
        }

        return best;
    }
}
