/*
 * Steers an NPC helicopter toward a landing zone by choosing a flight phase on each call, using
 * ground clearance, rotor speed, horizontal distance and ground speed. Each phase sets a target
 * altitude, horizontal speed and climb rate. Pitch, roll, yaw and collective commands are then
 * clamped, proportional responses to the gap between those targets and the measured state. Phase
 * is the only state kept between calls: Step reads it to hold Takeoff, and Reset sets it back to
 * IdleOnGround.
 */
using Godot;

namespace Zalteno.Core.Bots;

/// <summary>
/// Landed is true only when the bot has settled at the zone. DesiredVelocity holds the horizontal
/// target in X/Z and the target climb rate in Y.
/// </summary>
public readonly record struct BotHeliCommand(
    float Collective,
    float PitchRate,
    float RollRate,
    float YawRate,
    bool Boost,
    bool WantEngineOn,
    BotHeliPhase Phase,
    bool Landed,
    Vector3 DesiredVelocity);

public sealed class BotHeliPilot
{
    public const float CruiseAgl = 32f;
    public const float CruiseSpeed = 30f;
    public const float ApproachDist = 115f;
    public const float HoverDist = 16f;
    public const float MaxSinkRate = 3.2f;

    public BotHeliPhase Phase { get; private set; }

    public void Reset()
    {
        Phase = BotHeliPhase.IdleOnGround;
    }

    /// <summary>Compute control inputs toward a landing zone.
    /// The step returns commands; the caller applies them. hoverCollective is the collective at which
    /// the aircraft would hover.</summary>
    public BotHeliCommand Step(Vector3 pos, Vector3 forward, Vector3 right,
        Vector3 velocity, float pitchRad, float rollRad, float agl, float rpm, float hoverCollective,
        float groundBelowY,
        Vector3 targetLz, bool wantLand)
    {
        var toLz = new Vector2(targetLz.X - pos.X, targetLz.Z - pos.Z);
        float horiz = (float)toLz.Length();
        var velXZ = new Vector2(velocity.X, velocity.Z);
        float speed = (float)velXZ.Length();
        bool onGround = agl < 0.4f;

        // Spool-up is checked before anything else. While the bot is grounded with rpm below 0.9,
        // it gets zero collective and zero rates.
        if (rpm < 0.9f && onGround)
        {
            Phase = BotHeliPhase.SpoolUp;
            return new BotHeliCommand { Collective = 0f, WantEngineOn = true, Phase = Phase };
        }

        // This check runs before phase selection, so a bot sitting within 9 m of the zone reports
        // Landed instead of falling into Takeoff, which onGround would otherwise select.
        if (wantLand && horiz <= 9f && onGround && speed < 2.2f)
        {
            Phase = BotHeliPhase.IdleOnGround;
            return new BotHeliCommand { Collective = 0f, WantEngineOn = true, Phase = Phase, Landed = true };
        }

        // Takeoff holds once entered: an airborne bot stays in Takeoff until it reaches 14 m AGL,
        // unless it is already within HoverDist of the zone.
        if (horiz <= HoverDist && wantLand)
            Phase = (agl < 2.4f && speed < 2.4f) ? BotHeliPhase.Touchdown : BotHeliPhase.HoverOverLz;
        else if (onGround || (Phase == BotHeliPhase.Takeoff && agl < 14f && horiz > HoverDist))
            Phase = BotHeliPhase.Takeoff;
        else if (horiz <= ApproachDist)
            Phase = BotHeliPhase.Approach;
        else
            Phase = BotHeliPhase.Cruise;

        // For example, in Approach at horiz 100 the target is the zone's height plus 24 m, but
        // never less than 12 m above the ground below.
        float targetY = Phase switch
        {
            BotHeliPhase.Takeoff => groundBelowY + CruiseAgl,
            BotHeliPhase.Cruise => Mathf.Max(groundBelowY + CruiseAgl, (float)targetLz.Y + CruiseAgl),
            BotHeliPhase.Approach => Mathf.Max(groundBelowY + 12f, (float)targetLz.Y + Mathf.Max(10f, horiz * 0.24f)),
            BotHeliPhase.HoverOverLz => (float)targetLz.Y + (horiz > 5f ? 6f : 0f),
            BotHeliPhase.Touchdown => (float)targetLz.Y - 0.5f,
            _ => (float)pos.Y,
        };

        // For example, in Approach at horiz 50 the target speed is 12. At horiz 10 it is clamped
        // up to 4.
        float desiredSpeed = Phase switch
        {
            BotHeliPhase.Takeoff => 0f,
            BotHeliPhase.Cruise => CruiseSpeed,
            BotHeliPhase.Approach => Mathf.Clamp(horiz * 0.24f, 4f, 18f),
            BotHeliPhase.HoverOverLz => Mathf.Clamp(horiz * 0.45f, 0f, 5.5f),
            BotHeliPhase.Touchdown => Mathf.Clamp(horiz * 0.3f, 0f, 1.5f),
            _ => 0f,
        };

        // Below 0.25 m the direction is zeroed, so the code never divides by a near-zero distance.
        var dir = horiz > 0.25f ? toLz / horiz : Vector2.Zero;
        var desiredVel = dir * desiredSpeed;

        float vyErr = targetY - (float)pos.Y;
        // For example, 10 m below the target, a bot outside hover asks for 4.5 m/s of climb.
        // Sinking is capped at MaxSinkRate.
        float desiredVy = Phase switch
        {
            BotHeliPhase.HoverOverLz => Mathf.Clamp(vyErr * 0.6f, -2.08f, 4f),
            BotHeliPhase.Touchdown => -1.1f,
            _ => Mathf.Clamp(vyErr * 0.45f, -MaxSinkRate, 6.5f),
        };

        var fwd = new Vector2(forward.X, forward.Z);
        var rgt = new Vector2(right.X, right.Z);
        // These fallbacks give a usable frame when the body axes point nearly straight up or down.
        if (fwd.LengthSquared() < 1e-4f)
            fwd = new Vector2(0, -1);
        else
            fwd = fwd.Normalized();
        if (rgt.LengthSquared() < 1e-4f)
            rgt = new Vector2(-fwd.Y, fwd.X);
        else
            rgt = rgt.Normalized();

        var velDelta = desiredVel - new Vector2(velocity.X, velocity.Z);
        float longErr = (float)velDelta.Dot(fwd);
        float latErr = (float)velDelta.Dot(rgt);
        float maxTilt = (Phase == BotHeliPhase.Takeoff || Phase == BotHeliPhase.Touchdown) ? 0.14f : 0.32f;
        // A positive forward speed error gives negative pitch. For example, 10 m/s short gives
        // -0.32, which is capped at 0.14 in Takeoff and Touchdown.
        float desiredPitch = Mathf.Clamp(-longErr * 0.032f, -maxTilt, maxTilt);
        float desiredRoll = Mathf.Clamp(latErr * 0.032f, -maxTilt, maxTilt);

        const float pitchRate = 2.4f; // error * rate
        float pitchCmd = Mathf.Clamp((desiredPitch - pitchRad) * pitchRate, -0.75f, 0.75f);
        float rollCmd = Mathf.Clamp((desiredRoll - rollRad) * pitchRate, -0.75f, 0.75f);

        float yawCmd = 0f;
        if (horiz > 10f && (Phase is BotHeliPhase.Cruise or BotHeliPhase.Approach))
        {
            // This is the zone's bearing in the body frame, with zero meaning dead ahead.
            float heading = Mathf.Atan2((float)rgt.Dot(dir), (float)fwd.Dot(dir));
            yawCmd = Mathf.Clamp(heading * 1.15f, -0.75f, 0.75f);
        }

        float vyCur = (float)velocity.Y;
        float vyError = desiredVy - vyCur;
        // Dividing by the tilt cosine keeps vertical lift when the aircraft is banked. The 0.75
        // floor caps that boost at about 1.33x. For example, hoverCollective 0.5 with tilt 0.9
        // gives 0.556.
        float tilt = Mathf.Max(0.75f, Mathf.Cos(pitchRad) * Mathf.Cos(rollRad));
        float fwdCollective = Mathf.Clamp(hoverCollective / tilt, 0.25f, 0.85f);
        float collective = Phase == BotHeliPhase.Touchdown && agl < 0.55f
            ? 0.05f
            : Mathf.Clamp(fwdCollective + vyError * 0.075f, 0.12f, 0.98f);

        // Boost is used only in Takeoff, when the climb rate lags its target by more than 2.5.
        bool boost = Phase == BotHeliPhase.Takeoff && vyError > 2.5f;

        return new BotHeliCommand
        {
            Collective = collective,
            PitchRate = pitchCmd,
            RollRate = rollCmd,
            YawRate = yawCmd,
            Boost = boost,
            WantEngineOn = true,
            Phase = Phase,
            Landed = false,
            DesiredVelocity = new Vector3(desiredVel.X, desiredVy, desiredVel.Y),
        };
    }
}
