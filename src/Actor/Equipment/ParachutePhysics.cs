using Godot;

namespace Zalteno.Core.Actor.Equipment;

/// <summary>
/// Pure, side-effect-free parachute glide math. All state lives in a caller-
/// owned <see cref="State"/> so the player can swap it out on a body swap,
/// and <see cref="Step"/> has no scene-tree dependency — meaning it is
/// unit-testable headlessly.
///
/// Physics model (inspired by arcade parachute glide + aileron/trim mechanics):
///   Forward speed  = lerp(flare glide speed, dive speed, frontRiser amount)
///                   reduced by turn-banking penalty — turning bleeds airspeed.
///   Horizontal vel = rotated by heading yaw after steering integration.
///   Vertical sink  = lerp(trim sink, dive sink, frontRiser amount)
///                   + bank-induced slip extra sink.
///   Wind           = smooth-lerped toward target wind drift.
///   "G-limit"      = pitch amplitude capped so brakes never stall the chute.
///
/// Windows float32 safety:
///   Every arithmetic input clamped before transcendental calls.
/// </summary>
public static class ParachutePhysics
{
    // ── deploy gating ─────────────────────────────────────────────────────────
    public const float MinDeployAgl = 4.0f;
    public const float InflationDuration = 0.85f;
    public const float RedeployCooldown = 0.9f;

    // ── glide tuning ──────────────────────────────────────────────────────────
    /// <summary>Forward glide speed with risers straight and brakes off.</summary>
    public const float TrimForwardSpeed = 11.5f;
    /// <summary>Vertical sink rate at full inflation, flat-out glide.</summary>
    public const float TrimSinkSpeed = 4.2f;
    /// <summary>Forward speed with both front risers pulled (dive).</summary>
    public const float DiveForwardSpeed = 16.8f;
    /// <summary>Vertical sink rate at full dive (steeper descent).</summary>
    public const float DiveSinkSpeed = 7.8f;
    /// <summary>Forward speed under deep brake (net descending flare).</summary>
    public const float DeepBrakeForwardSpeed = 2.6f;
    /// <summary>Vertical sink rate under full deep brake (flare + minimal descent).</summary>
    public const float DeepBrakeSinkSpeed = 3.0f;

    // ── steering ──────────────────────────────────────────────────────────────
    /// <summary>Maximum yaw rate (deg/s) at full toggle deflection.</summary>
    public const float MaxTurnRateDeg = 78.0f;
    /// <summary>Maximum roll bank angle (deg) at full toggle deflection.</summary>
    public const float MaxBankDeg = 32.0f;
    /// <summary>Extra sink from slip when turning (coordinated-turn vertical component).</summary>
    public const float BankSinkBonus = 2.0f;

    // ── pitch ─────────────────────────────────────────────────────────────────
    /// <summary>Maximum dive dip (deg) when risers are fully pulled.</summary>
    public const float MaxDivePitchDeg = 14.0f;
    /// <summary>Maximum flare rise (deg) when brakes are fully pulled.</summary>
    public const float MaxFlarePitchDeg = 16.0f;

    // ── wind ──────────────────────────────────────────────────────────────────
    /// <summary>How much of the horizontal world-wind the chute picks up.</summary>
    public const float WindDriftScale = 0.65f;
    /// <summary>Speed cap on the wind drift contribution (prevents wind gusts from blowing you away).</summary>
    public const float MaxWindDriftSpeed = 9.0f;

    // ── public API ────────────────────────────────────────────────────────────

    /// <summary>Determines whether the chute can be deployed this frame.</summary>
    /// <param name="airborne">True if the player body is not on the floor.</param>
    /// <param name="hasChute">True if 'parachute' is in equipped gear slots.</param>
    /// <param name="alreadyOpen">True if the chute is already inflated.</param>
    /// <param name="agl">Altitude above ground level (metres).</param>
    /// <param name="verticalVel">Current vertical velocity (m/s, negative = falling).</param>
    /// <param name="fromEjection">
    /// True when called immediately on an ejection pop; bypasses the falling-speed
    /// gate so the chute can open the moment the player launches.
    /// </param>
    /// <param name="cooldownRemaining">Seconds remaining before re-deployment is allowed.</param>
    public static bool CanDeploy(bool airborne, bool hasChute, bool alreadyOpen,
        float agl, float verticalVel, bool fromEjection, float cooldownRemaining)
    {
        // Any remaining cooldown blocks deploy, as does being grounded, having no chute or already
        // being open.
        if (!airborne || !hasChute || alreadyOpen || cooldownRemaining > 0f) return false;
        // Below 4 m the chute never opens, even on an ejection.
        if (agl < MinDeployAgl) return false;
        // On a manual deploy require at least gentle falling so you can't slow
        // a landing by pulling the cord while stationary; ejection bypasses.
        return fromEjection || verticalVel < -3f;
    }

    /// <summary>
    /// Decides whether the ejection-seat chute should auto-deploy this frame so
    /// it "just works" without a manual press. Deploys after a brief delay (so
    /// the player separates from the launching aircraft first), once low enough.
    /// </summary>
    /// <param name="hasEjectChute">True if an ejection chute is fitted.</param>
    /// <param name="alreadyOpen">True if any chute is already inflated / deploying.</param>
    /// <param name="sinceEjectSec">Seconds since the ejection pop.</param>
    /// <param name="agl">Altitude above ground level (metres).</param>
    /// <param name="verticalVel">Current vertical velocity (m/s, negative = falling).</param>
    public static bool ShouldAutoDeployAfterEject(bool hasEjectChute, bool alreadyOpen,
        float sinceEjectSec, float agl, float verticalVel)
    {
        if (!hasEjectChute || alreadyOpen) return false;
        // Ejection seat chute: one-shot, hands-free, after a brief delay.
        if (sinceEjectSec < 0.75f) return false;
        // Below 75 m the chute opens unless the body is still climbing faster than 1.5 m/s.
        if (agl < 75f && verticalVel < 1.5f) return true;
        return agl < 55f && verticalVel < -8f;
    }

    /// <summary>Initialise a fresh deploy state from heading + current body velocity.</summary>
    public static State BeginDeploy(float initialYaw, Vector3 initialVelocity)
    {
        Vector3 fwd = ForwardOf(initialYaw);
        // The vertical part is zeroed so falling speed never feeds the starting airspeed.
        double ignoredVert = 0.0;
        Vector3 horiz = new Vector3(initialVelocity.X, (float)ignoredVert, initialVelocity.Z);
        // Only the horizontal velocity along the heading counts; drifting backwards floors it at
        // zero before the clamp.
        float v0 = (float)Mathf.Max(ignoredVert, horiz.Dot(fwd));
        return new State
        {
            Yaw = initialYaw,
            Inflation = 0.05f,
            Airspeed = Mathf.Clamp(v0, 4.0f, DiveForwardSpeed),
            BankRad = 0f,
            PitchRad = 0f,
            LeftToggle = 0f,
            RightToggle = 0f,
            FrontRiser = 0f,
            FlareEnergy = 0f,
        };
    }

    /// <summary>Forward unit vector for a given yaw (Godot -Z convention).</summary>
    public static Vector3 ForwardOf(float yaw)
        => new Vector3(-Mathf.Sin(yaw), 0f, -Mathf.Cos(yaw));

    /// <summary>
    /// Advance one physics tick. Mutates <paramref name="st"/> and returns the
    /// desired body vertical+lateral velocity (the caller owns horizontal
    /// velocity integration, exactly like <see cref="WingSuit"/>).
    ///
    /// Windows float32 safety: every scalar from Input passes through Math.Clamp.
    /// </summary>
    public static Vector3 Step(ref State st, Vector3 currentVelocity,
        Input input, Vector3 windVelocity, float dt)
    {
        // A zero or negative dt returns the incoming velocity and leaves the state untouched, so a
        // paused tick never divides by dt or advances any easing.
        if (dt <= 0f) return currentVelocity;

        // 1) Inflation ease-in.
        st.Inflation = Mathf.MoveToward(st.Inflation, 1f, dt / InflationDuration);
        // Inflation rises linearly at 1/0.85 per second; starting from 0.05 it is full after about
        // 0.81 s. SmoothStep then eases both ends of that ramp.
        float inflation = Mathf.SmoothStep(0f, 1f, st.Inflation);

        // 2) Toggle steering, eased toward the target positions so turns feel
        // responsive but not twitchy.
        float steerInput = System.Math.Clamp(input.Steer, -1f, 1f);
        float brakeInput = System.Math.Clamp(input.Brake, 0f, 1f);
        // Brakes override the front risers: any brake above 0.1 drops the dive input to zero.
        float rawDive = brakeInput > 0.1f ? 0f : System.Math.Clamp(input.Dive, 0f, 1f);

        // Both-brake combines with a small penalty so full deep-brake looks
        // a touch more aggressive on the toggles, like a real flare.
        float brakeLeft = System.Math.Clamp(brakeInput + System.MathF.Max(0f, -steerInput) * (1f - 0.35f * brakeInput), 0f, 1f);
        // Steer adds to one side's brake but is scaled down by up to 35% as brake rises. Brake 0.5
        // with steer 1 gives right 0.5 + 0.825, clamped to 1, and left 0.5. At full brake both
        // sides clamp to 1, so steering has no effect.
        float brakeRight = System.Math.Clamp(brakeInput + System.MathF.Max(0f, steerInput) * (1f - 0.35f * brakeInput), 0f, 1f);

        // This blend is frame-rate independent. At 60 Hz it is 1 - e^-0.15, about 0.14 of the gap
        // per tick.
        float toggleRate = 1f - System.MathF.Exp(-dt * 9f);
        st.LeftToggle = Mathf.Lerp(st.LeftToggle, brakeLeft, toggleRate);
        st.RightToggle = Mathf.Lerp(st.RightToggle, brakeRight, toggleRate);
        st.FrontRiser = Mathf.Lerp(st.FrontRiser, rawDive, toggleRate);

        // 3) Yaw — differential toggle produces yaw rate.
        // asymmetric toggle positions = asymmetric drag = yaw.
        float deflect = st.RightToggle - st.LeftToggle; // [-1, 1]
        // The shared part of both toggles is the symmetric brake amount. It drives speed, sink and
        // flare, while the difference drives the turn.
        float commonToggle = Mathf.Min(st.LeftToggle, st.RightToggle);
        // The speed ratio is clamped to [0.25, 1.3], so the factor runs from about 0.66 to 1.14
        // times inflation. At trim speed and full inflation it is 1.
        float airspeedFactor = inflation * (0.55f + 0.45f * System.Math.Clamp(st.Airspeed / TrimForwardSpeed, 0.25f, 1.3f));
        // A deeper right toggle gives a negative yaw rate. With the forward vector used here, that
        // turns the heading to the right.
        float turnRateRad = -deflect * Mathf.DegToRad(MaxTurnRateDeg) * airspeedFactor;
        // Wrapping keeps yaw in [-π, π) however long the pilot circles.
        st.Yaw = (float)Mathf.Wrap((double)(st.Yaw + turnRateRad * dt), -Mathf.Pi, Mathf.Pi);

        // 4) Bank — chute visually rolls into turns like a real one.
        float targetBank = deflect * Mathf.DegToRad(MaxBankDeg) * inflation;
        float bankRate = 1f - System.MathF.Exp(-dt * 4.2f);
        st.BankRad = Mathf.Lerp(st.BankRad, targetBank, bankRate);

        // 5) Forward airspeed — toggles blend the glide rate between
        // trim (everything flat), deep brake and dive (front risers pulled).
        float targetForward = commonToggle > 0.02f
            ? Mathf.Lerp(TrimForwardSpeed, DeepBrakeForwardSpeed, commonToggle)
            : Mathf.Lerp(TrimForwardSpeed, DiveForwardSpeed, st.FrontRiser);

        // 6) Bank-bleed speed loss — turning bleeds a bit of forward speed.
        // This is the honest half of the glide trade-off.
        float absBank = System.MathF.Abs(st.BankRad) / Mathf.DegToRad(MaxBankDeg);
        // A full 32° bank costs 12% of target speed, for example trim 11.5 becomes about 10.1 m/s.
        float bankSpeedBleed = 1f - 0.12f * absBank;
        targetForward *= bankSpeedBleed;

        // The previous airspeed is kept to measure this tick's deceleration for the flare.
        float prevAirspeed = st.Airspeed;
        // Airspeed drops faster (rate 3.2) than it builds (rate 2.1).
        float accelRate = targetForward < st.Airspeed ? 3.2f : 2.1f;
        st.Airspeed = Mathf.Lerp(st.Airspeed, targetForward, 1f - System.MathF.Exp(-dt * accelRate));

        // 7) Flare — deceleration while braking builds flare energy, which adds
        // an upward body pitch that smoothly fades out as flare energy bleeds.
        float rawSpeedDelta = System.MathF.Max(0f, prevAirspeed - st.Airspeed);
        // Flooring dt at 1 ms bounds the deceleration estimate on very short ticks.
        float decelFromSpeed = rawSpeedDelta / System.MathF.Max(dt, 0.001f);
        // This reads 0 at deep-brake speed and 1 at trim speed, capped at 1.5. An airspeed of 7.05
        // gives 0.5.
        float senseUpper = System.Math.Clamp(
            (st.Airspeed - DeepBrakeForwardSpeed) / (TrimForwardSpeed - DeepBrakeForwardSpeed),
            0f, 1.5f);
        // Flare only builds under symmetric brake on an inflating canopy. A deceleration of 5 m/s²
        // adds 0.55 before the clamp to 1.
        float flareTarget = commonToggle * inflation
            * System.Math.Clamp(decelFromSpeed * 0.11f + senseUpper * 0.58f, 0f, 1f);
        // Flare energy builds quickly but fades slowly, so the lift outlasts the brake pull.
        float flareRate = flareTarget > st.FlareEnergy ? 7.5f : 2.2f;
        st.FlareEnergy = Mathf.Lerp(st.FlareEnergy, flareTarget, 1f - System.MathF.Exp(-dt * flareRate));
        // Combined pitch: flare energy lifts body; front-riser diving lowers it.
        float targetFlarePitchRad = st.FlareEnergy * Mathf.DegToRad(MaxFlarePitchDeg)
            - st.FrontRiser * Mathf.DegToRad(MaxDivePitchDeg);
        // Positive pitch is a flare lift, and negative pitch is a dive dip.
        st.PitchRad = Mathf.Lerp(st.PitchRad, targetFlarePitchRad, 1f - System.MathF.Exp(-dt * 4.5f));

        // 8) Vertical sink — dive is a steeper descent, deep brake a shallower
        // one (the flare further reduces it). Plus a bank-slip sink so harder
        // turns add extra drop.
        float diveSinkMix = commonToggle > 0.02f ? Mathf.Lerp(TrimSinkSpeed, DeepBrakeSinkSpeed, commonToggle) : Mathf.Lerp(TrimSinkSpeed, DiveSinkSpeed, st.FrontRiser);
        // Slip sink grows with the square of bank. Half bank adds 0.5 m/s and full bank adds 2.
        float slipSink = absBank * absBank * BankSinkBonus;
        // Net sink = diveSinkMix + slip - flare-lift (flare fights sink).
        float netSink = System.MathF.Max(0.65f, diveSinkMix + slipSink - st.FlareEnergy * (diveSinkMix - 0.75f));

        // 9) Wind — chute picks up a fraction of world wind direction.
        // Scaled by inflation so a mid-inflation chute is partially wind-blown.
        Vector3 desiredWindXZ = new Vector3(windVelocity.X, 0f, windVelocity.Z) * WindDriftScale;
        // The cap applies after scaling, so a 20 m/s wind gives 13 m/s, cut to 9.
        Vector3 capped = desiredWindXZ.LimitLength(MaxWindDriftSpeed);
        // Both glide and wind are scaled by inflation, so a barely open chute targets almost no
        // horizontal speed.
        Vector3 glideXZ = ForwardOf(st.Yaw) * (st.Airspeed * inflation) + capped * inflation;

        // 10) Smooth ease-in/out of both axes.
        float vertSign = -netSink;
        // A fuller canopy pulls the body toward its target faster, both horizontally and
        // vertically.
        float horizRate = 1f - System.MathF.Exp(-dt * Mathf.Lerp(1.6f, 4.4f, inflation));
        float verticalRate = 1f - System.MathF.Exp(-dt * Mathf.Lerp(2.4f, 5.6f, inflation));
        // The incoming Y is dropped here because the vertical axis is eased separately below.
        Vector3 currentHoriz = new Vector3(currentVelocity.X, 0f, currentVelocity.Z);
        Vector3 horiz = currentHoriz.Lerp(glideXZ, horizRate);
        float vertical = Mathf.Lerp((float)currentVelocity.Y, vertSign, verticalRate);

        return new Vector3(horiz.X, vertical, horiz.Z);
    }

    /// <summary>Per-tick pilot input: steer [-1, 1], dive [0, 1], brake [0, 1].</summary>
    public readonly record struct Input(float Steer, float Dive, float Brake);

    /// <summary>Caller-owned canopy state advanced by <see cref="Step"/>.</summary>
    public struct State
    {
        public float Yaw;
        /// <summary>
        /// Inflation is linear progress in [0, 1]. The eased value is derived from it each tick.
        /// </summary>
        public float Inflation;
        public float Airspeed;
        public float BankRad;
        public float PitchRad;
        public float LeftToggle;
        public float RightToggle;
        public float FrontRiser;
        /// <summary>
        /// Flare energy stays in [0, 1] because its target is clamped and it only lerps toward it.
        /// </summary>
        public float FlareEnergy;
    }
}
