using System;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.World;
using Zalteno.Core.World.Landmarks;

namespace Zalteno.Core.Bots;

/// <summary>
/// The bot's airframe decisions: the airfield approach geometry shared with the low-flight path
/// (<see cref="BotAirPilot.PlanRunwayApproach"/>), a takeoff roll with rotation and climb-out,
/// a level-flight control loop that aims body-frame error terms at a point, and the parking step.
/// </summary>
public sealed class BotJetPilot
{
    /// <summary>Ground speed at which the pilot rotates to liftoff (m/s).</summary>
    public const float RotationSpeed = 66f;

    /// <summary>The level-flight cruise and despatch target (m/s).</summary>
    public const float CruiseSpeed = 135f;

    /// <summary>Final-approach target (m/s).</summary>
    public const float ApproachSpeed = 82f;

    /// <summary>Altitude held on the climb and the patrol, metres above ground.</summary>
    public const float PatrolAltitudeAgl = 185f;

    /// <summary>Patrol circle radius around the player anchor, in metres.</summary>
    public const float OrbitRadius = 620f;

    /// <summary>
    /// Radians around the anchor, kept in [0, Tau) and advanced only while orbiting; Reset zeroes
    /// it, so a fresh patrol starts on the anchor's +X side.
    /// </summary>
    float orbitAngle;

    public BotJetPhase Phase { get; private set; }

    public void Reset()
    {
        // Parked with no landing request falls into TakeoffRoll on the next Step, because the
        // wheels still carry the load.
        Phase = BotJetPhase.Parked;
        orbitAngle = 0f;
    }

    /// <summary>
    /// One frame. <paramref name="forward"/> and <paramref name="right"/> are the body's unit axes
    /// on the ground plane; <paramref name="wantLand"/> with a landing airfield runs the circuit and
    /// approach, otherwise the bot patrols around <paramref name="targetPoint"/>.
    /// </summary>
    public BotJetCommand Step(
        Vector3 pos, Vector3 forward, Vector3 right, float forwardSpeed, float pitchRad, float rollRad,
        float agl, bool weightOnWheels, float groundBelowY, Vector3 targetPoint, bool wantLand,
        AirfieldSite? landingAirfield, float dt)
    {
        // Everything below steers on the ground plane, so the body axes are flattened to X/Z.
        // pos2.Y holds world Z.
        var pos2 = new Vector2(pos.X, pos.Z);
        var f = new Vector2(forward.X, forward.Z);
        // Near-vertical axes flatten to almost nothing; these fallbacks give a usable frame, e.g.
        // f = (0, -1) gives r = (1, 0).
        if (f.LengthSquared() < 1e-4f) f = new Vector2(0f, -1f); else f = f.Normalized();
        var r = new Vector2(right.X, right.Z);
        if (r.LengthSquared() < 1e-4f) r = new Vector2(-f.Y, f.X); else r = r.Normalized();

        // Only a rolled-out or already parked jet is stopped here, so a slow start of a takeoff
        // roll is never cut off.
        if (wantLand && weightOnWheels && forwardSpeed < 3.5f
            && Phase is BotJetPhase.Parked or BotJetPhase.FlareAndRollout
            && !(Phase == BotJetPhase.Parked && landingAirfield is { } parkedField && RunwayDistance(parkedField, pos) >= 1400f))
        {
            Phase = BotJetPhase.Parked;
            return new BotJetCommand(0f, 0f, 0f, 0f, false, true, true, false, Phase, true, 0f, (float)pos.Y);
        }

        if (wantLand && landingAirfield is { } field)
        {
            var (approachStart, threshold, heading) = BotAirPilot.PlanRunwayApproach(field, pos);
            var runwayDist = (float)new Vector2(pos.X - threshold.X, pos.Z - threshold.Z).Length();
            // Approach is sticky once entered and is only left for the flare. A parked jet told to
            // land at a field over 1400 m away takes off first. Other phases carry on below until
            // the jet is in range.
            if (runwayDist >= 1400f && Phase is BotJetPhase.Parked or BotJetPhase.TakeoffRoll or BotJetPhase.Climb)
                Phase = weightOnWheels || (Phase != BotJetPhase.Climb && agl < 22f) ? BotJetPhase.TakeoffRoll
                    : agl < 95f ? BotJetPhase.Climb : BotJetPhase.Patrol;
            else if (weightOnWheels || (agl < 16f && runwayDist < 180f)) Phase = BotJetPhase.FlareAndRollout;
            else if (runwayDist < 1400f || Phase == BotJetPhase.Approach) Phase = BotJetPhase.Approach;
            else if (Phase == BotJetPhase.Parked) Phase = BotJetPhase.TakeoffRoll;

            if (Phase == BotJetPhase.FlareAndRollout)
            {
                // Drift toward the centreline dead ahead, a hair of pitch up through the flare,
                // flaps down, airbrakes once the wheels carry the load or while the speed is still high.
                var axisAhead = threshold + heading * 450f;
                var toAxis = new Vector2(axisAhead.X - pos.X, axisAhead.Z - pos.Z);
                // The angle to a point 450 m down the runway axis. The length guard avoids
                // normalising a near-zero vector.
                var crosswind = toAxis.LengthSquared() > 1f
                    ? Mathf.Atan2((float)r.Dot(toAxis.Normalized()), (float)f.Dot(toAxis.Normalized()))
                    : 0f;
                // A small nose-up hold while airborne; on the wheels it drops to zero so the nose
                // comes down.
                var flareTarget = weightOnWheels ? 0f : 0.070f;
                var cmd = new BotJetCommand(
                    0f,
                    Math.Clamp((flareTarget - pitchRad) * 2f, -0.5f, 0.5f),
                    Math.Clamp(-rollRad * 2.5f, -0.6f, 0.6f),
                    Math.Clamp(crosswind * 1.4f, -0.6f, 0.6f),
                    false, true, weightOnWheels || forwardSpeed > 72f, !weightOnWheels || forwardSpeed > 8f,
                    Phase, false, weightOnWheels ? 0f : 65f, (float)field.Centre.Y);
                return cmd;
            }
            if (Phase == BotJetPhase.Approach)
            {
                var startDist = (float)new Vector2(pos.X - approachStart.X, pos.Z - approachStart.Z).Length();
                // Two stages: fly to approachStart until within 220 m of it or 650 m of the
                // threshold. Then aim at the threshold raised by 0.085 per metre out, clamped to
                // 4–88 m. For example, 600 m out gives 51 m and 40 m out gives 4 m.
                var aim = startDist > 220f && runwayDist > 650f
                    ? approachStart
                    : threshold + new Vector3(0f, Math.Clamp(runwayDist * 0.085f, 4f, 88f), 0f);
                return FlyToPoint(pos2, (float)pos.Y, f, r, forwardSpeed, pitchRad, rollRad, aim, ApproachSpeed, flaps: true, allowBoost: false, Phase);
            }
        }
        else if (weightOnWheels || (Phase == BotJetPhase.TakeoffRoll && agl < 22f))
        {
            Phase = BotJetPhase.TakeoffRoll;
        }
        else if (agl < 95f && Phase is BotJetPhase.TakeoffRoll or BotJetPhase.Climb)
        {
            Phase = BotJetPhase.Climb;
        }
        else
        {
            Phase = BotJetPhase.Patrol;
        }

        if (Phase == BotJetPhase.TakeoffRoll)
        {
            // Throttle up on the ground, hold wheels flat until the speed reads rotation speed, then
            // ease the nose up, steering toward the target point until rotation.
            var rotating = forwardSpeed >= RotationSpeed;
            // Near-flat pitch keeps the wheels down until rotation speed, then 0.21 rad lifts the
            // nose.
            var pitchDemand = rotating ? 0.21f : 0.010f;
            var yawDemand = 0f;
            if (!rotating)
            {
                var toTarget = new Vector2(targetPoint.X - pos.X, targetPoint.Z - pos.Z);
                // No steering within 5 m of the target (25 is the squared distance).
                if (toTarget.LengthSquared() > 25f)
                    yawDemand = Math.Clamp(Mathf.Atan2((float)r.Dot(toTarget.Normalized()), (float)f.Dot(toTarget.Normalized())) * 0.6f, -0.35f, 0.35f);
            }
            var cmd = new BotJetCommand(
                1f,
                Math.Clamp((pitchDemand - pitchRad) * 2.2f, -0.6f, 0.6f),
                Math.Clamp(-rollRad * 2.5f, -0.6f, 0.6f),
                yawDemand,
                true, true, false, true,
                Phase, false, 105f, groundBelowY + 45f);
            return cmd;
        }

        if (Phase == BotJetPhase.Climb)
        {
            // The aim is 185 m above whichever is higher, the terrain below or the target.
            var climbAlt = Mathf.Max(groundBelowY + PatrolAltitudeAgl, (float)targetPoint.Y + PatrolAltitudeAgl);
            var cmd = new BotJetCommand(
                1f,
                Math.Clamp((0.20f - pitchRad) * 2f, -0.6f, 0.6f),
                Math.Clamp(-rollRad * 2.5f, -0.6f, 0.6f),
                0f,
                forwardSpeed < 100f, forwardSpeed < 105f, false, true,
                Phase, false, CruiseSpeed, climbAlt);
            return cmd;
        }

        // Patrol: orbit around the despatching player, or fly the outbound leg when they have
        // drifted clear.
        var target = (float)new Vector2(targetPoint.X - pos.X, targetPoint.Z - pos.Z).Length();
        Vector3 aimPoint;
        // Orbit within 713 m of the anchor; beyond that fly straight at it, with boost allowed
        // only past 1800 m.
        if (target < OrbitRadius + 93f)
        {
            // At 0.20 rad/s a lap takes about 31 s, and the aim point moves at 124 m/s on the 620
            // m circle.
            orbitAngle = (orbitAngle + 0.20f * dt) % Mathf.Tau;
            aimPoint = new Vector3(
                targetPoint.X + Mathf.Cos(orbitAngle) * OrbitRadius,
                Mathf.Max(groundBelowY + PatrolAltitudeAgl, (float)targetPoint.Y + PatrolAltitudeAgl),
                targetPoint.Z + Mathf.Sin(orbitAngle) * OrbitRadius);
        }
        else
        {
            aimPoint = new Vector3(targetPoint.X, Mathf.Max(groundBelowY + PatrolAltitudeAgl, (float)targetPoint.Y + PatrolAltitudeAgl), targetPoint.Z);
        }
        return FlyToPoint(pos2, (float)pos.Y, f, r, forwardSpeed, pitchRad, rollRad, aimPoint, CruiseSpeed, flaps: false, allowBoost: target > 1800f, Phase);
    }

    static float RunwayDistance(AirfieldSite field, Vector3 pos)
    {
        var (_, threshold, _) = BotAirPilot.PlanRunwayApproach(field, pos);
        return (float)new Vector2(pos.X - threshold.X, pos.Z - threshold.Z).Length();
    }

    /// <summary>
    /// The flight controller proper: bank toward the aim point, pitch for the aim altitude (an
    /// altitude-error term biased up by the bank so the nose holds instead of sinking in a turn),
    /// throttle by speed error. All terms are in the body's own heading frame.
    /// </summary>
    static BotJetCommand FlyToPoint(
        Vector2 pos2, float posY, Vector2 fwd2, Vector2 right2, float forwardSpeed, float pitchRad, float rollRad,
        Vector3 aimPt, float targetSpeed, bool flaps, bool allowBoost, BotJetPhase phase)
    {
        var toAim = new Vector2(aimPt.X - pos2.X, aimPt.Z - pos2.Y);
        var crossBody = toAim.LengthSquared() > 1f
            ? Mathf.Atan2((float)right2.Dot(toAim.Normalized()), (float)fwd2.Dot(toAim.Normalized()))
            : 0f;
        var rollDemand = Math.Clamp(crossBody * 1.1f, -0.73f, 0.73f);
        var altErr = (float)aimPt.Y - posY;
        // At the 0.73 rad bank cap this adds about 0.053 rad of nose-up.
        var bankLift = Mathf.Abs(Mathf.Sin(rollRad)) * 0.08f;
        // The target pitch is capped to -0.22..0.26 rad before the rate gain. A 50 m altitude
        // error asks for 0.225 rad.
        var pitchDemand = Math.Clamp((Math.Clamp(altErr * 0.0045f + bankLift, -0.22f, 0.26f) - pitchRad) * 2.2f, -0.75f, 0.75f);
        var rollAxis = Math.Clamp((rollDemand - rollRad) * 2.2f, -0.8f, 0.8f);
        var yawDemand = Math.Clamp(crossBody * 0.30f, -0.25f, 0.25f);
        var speedErr = targetSpeed - forwardSpeed;
        // Throttle is 0.62 on speed. It reaches full at about 21 m/s slow and the 0.15 floor at
        // about 26 m/s fast. Brake engages past 16 m/s fast and boost past 25 m/s slow.
        var throttle = Math.Clamp(0.62f + speedErr * 0.018f, 0.15f, 1f);
        var brake = speedErr < -16f;
        var boost = allowBoost && speedErr > 25f;
        return new BotJetCommand(throttle, pitchDemand, rollAxis, yawDemand, boost, flaps, brake, true, phase, false, targetSpeed, (float)aimPt.Y);
    }
}
