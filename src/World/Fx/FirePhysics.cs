using Godot;
using Zalteno.Core.World.Water;

namespace Zalteno.Core.World.Fx;

/// <summary>
/// Coupling between physical fire state and the environment around it:
///
/// <list type="bullet">
/// <item>
/// <description>
/// <b>Wet/snowy</b> wood burns weaker, smokier and sparks less
/// (<see cref="EvaluateState"/>).
/// </description>
/// </item>
/// <item>
/// <description>
/// <b>Wind</b> drift is folded into the local particle gravity
/// (<see cref="ComputeMotionLocalGravity"/>).
/// </description>
/// </item>
/// <item>
/// <description>
/// <b>Explosions</b> blast the embers and give the flame a shove through a ring
/// wave front (<see cref="RegisterBlastWave"/>, <see cref="SampleBlastGust"/>)
/// and push the water sheet (<see cref="ComputeWaterBlast"/>).
/// </description>
/// </item>
/// <item>
/// <description>
/// <b>Movement</b> through the air throws embers and smoke behind
/// (<see cref="ComputeMotionLocalGravity"/>), and rotor craft push flames
/// outward with downwash (<see cref="SampleRotorWashAccel"/>).
/// </description>
/// </item>
/// <item>
/// <description>
/// <b>Ground reflection</b>: fireballs glow brighter when the floor is
/// close beneath them (<see cref="ComputeGroundReflectionBoost"/>).
/// </description>
/// </item>
/// </list>
/// </summary>
public static class FirePhysics
{
    /// <summary>
    /// Dampening state of a resource lump, shared by every consumer so the
    /// same piece of wood behaves the same in world and handheld fires.
    /// </summary>
    /// <param name="FlameScale">
    /// Multiplier for flame size. 0 is out, 1.0 is a clean, dry burn.
    /// </param>
    /// <param name="CoalGlow">
    /// 0 = no ember; higher = bright orange ember.
    /// </param>
    /// <param name="SmokeDensity">
    /// How thick the smoke column is. Wet and snowy fires smoke far more than
    /// dry ones.
    /// </param>
    /// <param name="SmokeSteaminess">
    /// Blend toward light warm-grey steam column (wetness).
    /// </param>
    /// <param name="SparkRate">
    /// Ember spark production. Wet hissing fires barely sparkle.
    /// </param>
    /// <param name="WarmthScale">
    /// Overall warmth of the fire, from the flame and the coal bed.
    /// </param>
    /// <param name="HeatHazeScale">
    /// Scales the heat-haze amplitude. Damp fires distort the air above them less.
    /// </param>
    public readonly record struct FireState(
        float FlameScale,
        float CoalGlow,
        float SmokeDensity,
        float SmokeSteaminess,
        float SparkRate,
        float WarmthScale,
        float HeatHazeScale);

    /// <summary>
    /// Combine burn fuel with moisture dampeners.
    /// </summary>
    /// <param name="burnStrength">0–1 remaining stack strength.</param>
    /// <param name="wetness">0–1 wetness.</param>
    /// <param name="snowLoad">0–1 snow load.</param>
    /// <param name="windSpeedMs">Wind speed in m/s; a breeze brightens the coals.</param>
    public static FireState EvaluateState(
        float burnStrength,
        float wetness = 0f,
        float snowLoad = 0f,
        float windSpeedMs = 0f)
    {
        // Every input is clamped, so out-of-range callers still get a valid state. With burn at 0,
        // flame, glow, smoke, sparks, warmth and haze all come out 0; only steaminess can stay
        // non-zero.
        float burn = Mathf.Clamp(burnStrength, 0f, 1f);
        float wet = Mathf.Clamp(wetness, 0f, 1f);
        float snow = Mathf.Clamp(snowLoad, 0f, 1f);
        // Negative wind counts as calm; only the speed matters, not its sign.
        float wind = Mathf.Max(0f, windSpeedMs);

        // Combined moisture load, snow extinguishes hardest.
        float moisture = Mathf.Clamp(wet * 0.85f + snow * 1.05f, 0f, 1f);

        // Heavy wet/snow smothers the flame.
        float flame = Mathf.Clamp(Mathf.Pow(burn * (1f - moisture * 0.88f), 0.92f), 0f, 1f);

        // Wind draw: gentle boost so a handheld held upright stays lively in a breeze.
        float windDraw = 1f + Mathf.Clamp(wind / 10f, 0f, 1f) * 0.25f * (1f - moisture);
        // Capped at 1.2 rather than 1 so a breeze can push the coals past a dry burn. For example,
        // burn 1, dry, 10 m/s wind gives a windDraw of 1.25, clamped to 1.2. Warmth reads this
        // through Min(coalGlow, 1).
        float coalGlow = Mathf.Clamp(
            Mathf.Pow(burn, 0.55f) * (1f - moisture * 0.65f) * windDraw,
            0f,
            1.2f);

        // Residual embers from a flame that just died.
        float dyingBed = burn > 0.01f ? (1f - flame) * Mathf.Sqrt(burn) : 0f;

        // Soaked but still burning: hissing coals smoulder.
        float wetEmber = burn > 0.02f ? moisture * Mathf.Sqrt(burn) : 0f;

        // Smouldering and wet embers thicken the smoke.
        float smoke = burn <= 0.001f
            ? 0f
            : Mathf.Clamp(0.55f + 0.45f * flame + dyingBed * 0.65f + wetEmber * 0.85f, 0f, 2.2f);

        // Steam: wet smoke is paler and lighter grey.
        float steaminess = Mathf.Clamp(moisture * 0.85f + dyingBed * 0.2f, 0f, 1f);

        // Wet fires hiss instead of exploding into sparks.
        float sparks = Mathf.Clamp(flame * (1f - moisture * 0.9f), 0f, 1f);

        // Warmth follows the flame, with a share from the coal bed.
        float warmth = Mathf.Clamp(flame * 0.72f + Mathf.Min(coalGlow, 1f) * 0.28f, 0f, 1f);

        // Heat haze fades less with moisture than the sparks do.
        float heatHaze = Mathf.Clamp(flame * (1f - moisture * 0.5f), 0f, 1f);

        // Worked example: burn 1 and wetness 1 give moisture 0.85, flame ≈0.28, sparks ≈0.07,
        // steaminess ≈0.87 and smoke ≈1.87. The dry case gives flame 1 and smoke 1.0.
        return new FireState(
            FlameScale: flame,
            CoalGlow: coalGlow,
            SmokeDensity: smoke,
            SmokeSteaminess: steaminess,
            SparkRate: sparks,
            WarmthScale: warmth,
            HeatHazeScale: heatHaze);
    }

    /// <summary>
    /// Extra bounce glow near the floor for fireballs.
    /// </summary>
    /// <param name="heightAboveGround">Metres fireball centre sits above ground.</param>
    /// <param name="blastSize">Blast radius authoring value.</param>
    public static float ComputeGroundReflectionBoost(float heightAboveGround, float blastSize)
    {
        // The size floor keeps the SmoothStep range non-zero. The boost runs from 1.28 at the
        // ground down to 1. For size 1 it reaches 1 at 2.6 m and is ≈1.14 at 1.3 m.
        float size = Mathf.Max(blastSize, 0.25f);
        // A centre below ground counts as resting on it and gets the full boost.
        float h = Mathf.Max(heightAboveGround, 0f);
        float proximity = 1f - Mathf.SmoothStep(0f, 2.6f * size, h);
        return 1f + 0.28f * proximity;
    }

    /// <summary>
    /// Hull strike point for an explosion blast probe: offsets the point from
    /// the hull centre toward the blast side and down toward the lower flank,
    /// so the shove gets a lever arm that can flip the machine.
    /// </summary>
    /// <param name="blastCentre">World centre of the explosion sphere.</param>
    /// <param name="hullMiddle">World centre of the hull AABB.</param>
    /// <param name="hullHalfWidth">Horizontal half extent of the hull in blast (metres).</param>
    /// <param name="hullHalfHeight">Vertical half extent of the hull in blast (metres).</param>
    public static Vector3 ComputeVehicleBlastPoint(
        Vector3 blastCentre,
        Vector3 hullMiddle,
        float hullHalfWidth = 1f,
        float hullHalfHeight = 0.65f)
    {
        // Probe hull offset along the horizontal blast-to-hull normal.
        Vector3 awayFromBlast = hullMiddle - blastCentre;
        // Flattened so a height difference cannot tilt the side offset.
        Vector3 flatAway = new Vector3(awayFromBlast.X, 0f, awayFromBlast.Z);
        // When the blast is straight above or below the hull there is no horizontal direction, so
        // +X is used.
        Vector3 normal = flatAway.LengthSquared() > 1e-3f ? flatAway.Normalized() : Vector3.Right;

        // With the default half width of 1 this is 0.55 m. The clamp keeps the lever arm between
        // 0.25 m and 1.4 m.
        float sideOffset = Mathf.Clamp(hullHalfWidth * 0.55f, 0.25f, 1.4f);
        float topOffset = Mathf.Clamp(hullHalfHeight * 0.42f, 0.15f, 0.75f);

        // Subtracting the away vector moves the point toward the blast, and subtracting Up lowers
        // it.
        return hullMiddle - normal * sideOffset - Vector3.Up * topOffset;
    }

    /// <summary>
    /// Torque impulse that tumbles a dropped body about the horizontal axis
    /// perpendicular to the blast direction, scaled by mass and blast share.
    /// </summary>
    public static Vector3 ComputeDropTorqueImpulse(
        Vector3 blastCentre,
        Vector3 dropPos,
        float massKg,
        float share,
        float strength)
    {
        Vector3 radial = dropPos - blastCentre;
        Vector3 flatRadial = new Vector3(radial.X, 0f, radial.Z);
        // A drop sitting almost on the blast axis falls back to +X so the spin axis stays defined.
        if (flatRadial.LengthSquared() < 1e-4f)
        {
            flatRadial = Vector3.Right;
        }
        else
        {
            flatRadial = flatRadial.Normalized();
        }

        // Perpendicular to radial-out: the spin axis the drop wants the hull on.
        Vector3 spinAxis = Vector3.Up.Cross(flatRadial);

        // The mass floor keeps near-massless drops from getting no spin at all.
        float safeMass = Mathf.Max(massKg, 0.2f);
        // The per-kg cap of 8.5 is reached at share × strength ≈ 2.02. For example, 10 kg, share
        // 0.5 and strength 1 give 21.
        float magnitude = Mathf.Clamp(share * strength * 4.2f, 0f, 8.5f) * safeMass;
        // Up crossed with a unit horizontal vector is itself unit length, so the magnitude scales
        // a unit axis.
        return spinAxis * magnitude;
    }

    // ------------------------------------------------------------------
    // Explosion blast wave / turbulence state.
    //
    // Each fireball or flak burst can register a ring wave that travels
    // outward for a short lifetime. Any render-side sampler reads the same
    // state back via SampleBlastGust(...), so the whole scene reacts to the
    // blast wherever the fronts currently are.
    //
    // The wave force is deliberately a *sum of decaying bells* rather than a
    // constant push: particles only get kicked while the front is crossing
    // them, after which the flame goes back to obeying its nominal upward +
    // breeze motion.
    // ------------------------------------------------------------------

    private readonly record struct BlastWave(
        Vector3 Origin,
        float MaxRadius,
        float Strength,
        double StartTimeSec,
        float DurationSec);

    /// <summary>
    /// Shared by every caller. Capacity is fixed at the wave cap, so adding never grows the list.
    /// </summary>
    private static readonly System.Collections.Generic.List<BlastWave> _waves = new(MaxActiveWaves);

    /// <summary>
    /// Expanding blast ring speed (m/s).
    /// </summary>
    public const float BlastWaveSpeedMs = 38f;
    /// <summary>
    /// The e-folding distance of the tail behind the front, also used as the cull margin past
    /// MaxRadius.
    /// </summary>
    public const float BlastWaveShellWidth = 4.5f;
    public const float MaxBlastGustAccel = 28f;
    private const int MaxActiveWaves = 8;

    /// <summary>
    /// Add an expanding ring-wave that gusts every flame in range. Call once
    /// when a fireball detonates.
    /// </summary>
    /// <param name="origin">World centre of the burst.</param>
    /// <param name="maxRadius">Radius at which the wave has fully dissipated.</param>
    /// <param name="strength">Authoring scale, 1 = normal blast.</param>
    /// <param name="nowSec">Override the engine clock, mainly for tests.</param>
    public static void RegisterBlastWave(Vector3 origin, float maxRadius, float strength = 1f, double? nowSec = null)
    {
        // A non-finite origin would turn every later sample's delta into NaN.
        if (!origin.IsFinite())
        {
            return;
        }

        // Tiny or feeble waves are never stored.
        if (maxRadius <= 0.5f || strength <= 0.01f)
        {
            return;
        }

        double now = nowSec ?? NowSeconds();
        // The front gets time to cross the radius plus a 0.55 s tail. For example, radius 20 lasts
        // ≈1.08 s; radius 70 hits the 2.2 s cap.
        float duration = Mathf.Clamp(maxRadius / BlastWaveSpeedMs + 0.55f, 0.65f, 2.2f);
        // Pruning before the cap check lets expired waves free their slots instead of a live wave
        // being evicted.
        PruneExpired(now);

        if (_waves.Count >= MaxActiveWaves)
        {
            // Waves are appended in time order, so index 0 is the oldest when the clock only moves
            // forward.
            _waves.RemoveAt(0);
        }

        // Strength passed the 0.01 guard, then is clamped. For example, 0.05 is stored as 0.1.
        _waves.Add(new BlastWave(origin, maxRadius, Mathf.Clamp(strength, 0.1f, 4f), now, duration));
    }

    /// <summary>
    /// Drop every active blast wave.
    /// </summary>
    public static void ClearBlastWaves()
    {
        _waves.Clear();
    }

    /// <summary>
    /// World-space gust acceleration at a single point. Sum of every active
    /// wave's contribution, clamped so a pile of overlapping debris blasts
    /// cannot fling embers off to infinity.
    /// </summary>
    public static BlastGust SampleBlastGust(Vector3 worldPos, double? nowSec = null)
    {
        // Returns early without reading the clock or pruning.
        if (_waves.Count == 0)
        {
            return default;
        }

        // Ages are differences, so the register and sample calls must use the same timebase,
        // whether engine or override.
        double now = nowSec ?? NowSeconds();
        PruneExpired(now);

        Vector3 totalAccel = Vector3.Zero;
        Vector2 shaderNudge = Vector2.Zero;
        float intensity = 0f;

        for (int i = 0; i < _waves.Count; i++)
        {
            BlastWave wave = _waves[i];
            float age = (float)(now - wave.StartTimeSec);
            // A negative age means the wave was registered later than this sample time.
            if (age < 0f || age > wave.DurationSec)
            {
                continue;
            }

            Vector3 delta = worldPos - wave.Origin;
            float dist = (float)delta.Length();
            if (dist > wave.MaxRadius + BlastWaveShellWidth)
            {
                continue;
            }

            // Positive means the front has already passed the point. For example, at age 0.5 s the
            // front is at 19 m, so a point at 15 m gets +4.
            float frontDist = age * BlastWaveSpeedMs - dist;
            if (frontDist < -1.2f)
            {
                continue;
            }

            // Peaks at 1 on the front. It ramps linearly over the 1.2 m ahead of the front and
            // decays exponentially behind it. For example, a point 4 m behind the front gives
            // ≈0.41.
            float shell = frontDist < 0f
                ? 1f - Mathf.Clamp(-frontDist / 1.2f, 0f, 1f)
                : Mathf.Exp(-frontDist / BlastWaveShellWidth);
            float falloff = 1f - Mathf.SmoothStep(0f, wave.MaxRadius, dist);
            float temporal = 1f - Mathf.Clamp(age / wave.DurationSec, 0f, 1f);
            // One wave contributes at most 1.5, which means 33 m/s² before the 28 m/s² cap.
            float contribution = Mathf.Clamp(shell * falloff * temporal * wave.Strength, 0f, 1.5f);
            if (contribution <= 0.005f)
            {
                continue;
            }

            Vector3 sideways = new Vector3(delta.X, 0f, delta.Z);
            // A point straight above the origin falls back to +X so the gust still has a
            // direction.
            Vector3 radialDir = sideways.LengthSquared() > 1e-3f ? sideways.Normalized() : Vector3.Right;

            float accelMag = Mathf.Min(contribution * 22f, MaxBlastGustAccel);
            totalAccel += radialDir * accelMag;
            shaderNudge += new Vector2((float)radialDir.X, (float)radialDir.Z) * Mathf.Min(contribution * 2.4f, 3.2f);
            // Intensity is the strongest single wave, capped at 1, not the sum.
            intensity = Mathf.Max(intensity, Mathf.Min(contribution, 1f));
        }

        // Overlapping waves can sum past the cap. Rescaling keeps the direction.
        if (totalAccel.Length() > MaxBlastGustAccel)
        {
            totalAccel = totalAccel.Normalized() * MaxBlastGustAccel;
        }

        if (shaderNudge.Length() > 3.2f)
        {
            shaderNudge = shaderNudge.Normalized() * 3.2f;
        }

        return new BlastGust(totalAccel, shaderNudge, intensity);
    }

    private static double NowSeconds()
    {
        return Time.GetTicksUsec() * 1e-6;
    }

    private static void PruneExpired(double now)
    {
        // Backward so that RemoveAt does not skip the next element.
        for (int i = _waves.Count - 1; i >= 0; i--)
        {
            if (now - _waves[i].StartTimeSec > _waves[i].DurationSec)
            {
                _waves.RemoveAt(i);
            }
        }
    }

    /// <summary>Horizontal gust sample at a world point for blast spray.</summary>
    public readonly record struct BlastGust(
        Vector3 HorizontalAccel,
        Vector2 ShaderPush,
        float Intensity);

    /// <summary>
    /// Settle the water sheet under an explosion blast: ring radius, crest,
    /// band width and ring amplitude of the surface impact.
    /// <paramref name="strength"/> scales everything; 0 returns zeros.
    /// </summary>
    public static WaterDisplacement.Impact ComputeWaterBlast(
        float blastSize,
        float heightAboveWater,
        float strength = 1f)
    {
        float size = Mathf.Clamp(blastSize, 0.25f, 4.5f);
        float s = Mathf.Max(strength, 0f);
        // For size 1 the band reaches 4.2 m above or below the surface.
        float bandRadius = 4.2f * size;
        float dist = Mathf.Abs(heightAboveWater);
        // At or beyond the band, or with no strength, the surface is left untouched.
        if (s <= 0.001f || dist >= bandRadius)
        {
            return new WaterDisplacement.Impact(0f, 0f, 0f, 0f);
        }

        // Ride only the actual top of the water: the effect falls off sharply
        // with height, so fireballs/flak well above a lake cannot kick its
        // vertices sideways. Submerged centres get a slightly stronger shove.
        float falloff = 1f - Mathf.SmoothStep(0f, bandRadius, dist);
        // Submerged centres get 15% more, capped at full.
        if (heightAboveWater < 0f)
        {
            falloff = Mathf.Min(1f, falloff * 1.15f);
        }

        float a = falloff * s;

        // Worked example at the surface with size 1 and strength 1: ring 4.6, crest −1.2, band
        // 2.8, amplitude −5.0.
        float ringRadius = Mathf.Clamp((2.2f + 2.4f * size) * (0.65f + 0.35f * falloff), 1f, 12f);
        // Negated, so crest and amplitude are always depressions. Even a weak hit keeps at least
        // 0.15 and 0.5 of magnitude.
        float crest = -Mathf.Clamp(0.45f + 0.75f * size * a, 0.15f, 2.6f);
        float bandWidth = Mathf.Clamp(1.2f + 1.6f * size * a, 0.3f, 4.5f);
        float ringAmplitude = -Mathf.Clamp(1.8f + 3.2f * size * a, 0.5f, 11f);
        return new WaterDisplacement.Impact(
            ringRadius,
            crest,
            bandWidth,
            ringAmplitude);
    }

    // ------------------------------------------------------------------
    // Airflow / motion-based plume steering
    // ------------------------------------------------------------------

    /// <summary>
    /// Airflow around a moving parent. Returns a small horizontal push that
    /// opposes the parent's motion so the plume trails behind it. Designed to
    /// layer on top of <see cref="ComputeMotionLocalGravity"/>.
    /// </summary>
    /// <param name="worldVelocity">
    /// Linear velocity of the parent in world coordinates (m/s).
    /// </param>
    /// <param name="strength">Authoring knob; 0 disables the drag.</param>
    /// <param name="maxPush">Cap on the resulting push magnitude (m/s).</param>
    public static Vector2 ComputeMotionAirflow(Vector3 worldVelocity, float strength = 0.22f, float maxPush = 2.2f)
    {
        // Non-finite velocity yields no push rather than NaN.
        if (!worldVelocity.IsFinite())
        {
            return Vector2.Zero;
        }

        // Y is ignored; only horizontal motion drags the plume. For example, 10 m/s × 0.22 = 2.2,
        // which is exactly the default cap.
        Vector2 horizontalDrag = new Vector2(
            -(float)worldVelocity.X,
            -(float)worldVelocity.Z) * Mathf.Max(strength, 0f);

        float dragMagnitude = (float)horizontalDrag.Length();
        // The size check also guards the division against a near-zero magnitude.
        if (dragMagnitude > maxPush && dragMagnitude > 1e-5f)
        {
            horizontalDrag = horizontalDrag / dragMagnitude * maxPush;
        }

        return horizontalDrag;
    }

    /// <summary>
    /// Particle gravity in the parent's local frame: wind drift plus drag
    /// against the parent's horizontal motion, with buoyancy as the vertical
    /// term.
    /// </summary>
    public static Vector3 ComputeMotionLocalGravity(
        FireWind.Reading worldWind,
        Vector3 worldVelocity,
        Basis localBasis,
        float buoyancyY,
        float airDragPerMs = 0.65f,
        float maxDragAccel = 9.5f)
    {
        // Non-finite velocity contributes no drag.
        Vector3 horizontalDrag = -(worldVelocity.IsFinite()
            ? new Vector3(worldVelocity.X, 0f, worldVelocity.Z)
            : Vector3.Zero) * Mathf.Max(airDragPerMs, 0f);

        // For example, 20 m/s × 0.65 = 13, which is limited to 9.5.
        horizontalDrag = horizontalDrag.LimitLength(maxDragAccel);

        Vector3 worldAccel = new(
            worldWind.FlameDrift.X + horizontalDrag.X,
            buoyancyY,
            worldWind.FlameDrift.Z + horizontalDrag.Z);

        // Orthonormalising strips scale and shear so the inverse is a pure world-to-local
        // rotation.
        return localBasis.Orthonormalized().Inverse() * worldAccel;
    }

    // ------------------------------------------------------------------
    // Down-wash from rotor craft (helicopter trails)
    // ------------------------------------------------------------------

    /// <summary>
    /// World-space outward horizontal acceleration from a rotor disc's
    /// downwash. Sums into each burning part's nominal flame gravity so a fire
    /// near a hovering chopper visibly bends away.
    /// </summary>
    /// <param name="worldPos">Particle world position (any burning part).</param>
    /// <param name="rotorOrigin">World centre of the rotor disc.</param>
    /// <param name="rotorRadius">
    /// Effective radius of the disc. The falloff horizontal band stops at
    /// ~2.5×rotorRadius so we don't permanently flatten every fire that
    /// happens to be within view of the chopper.
    /// </param>
    /// <param name="rotorStrength">
    /// 0 = rotor idle; 1 = full beat.
    /// </param>
    public static Vector3 SampleRotorWashAccel(Vector3 worldPos, Vector3 rotorOrigin, float rotorRadius, float rotorStrength)
    {
        if (rotorStrength <= 0.001f)
        {
            return Vector3.Zero;
        }

        float dx = (float)(worldPos.X - rotorOrigin.X);
        float dz = (float)(worldPos.Z - rotorOrigin.Z);
        float horizontalDist = Mathf.Sqrt(dx * dx + dz * dz);
        // The floor keeps the SmoothStep ranges non-degenerate for tiny discs.
        float radius = Mathf.Max(rotorRadius, 0.5f);

        // Zero directly under the hub, full from 0.5r to 1.2r, and zero by 2.5r.
        float lateralBand = Mathf.SmoothStep(0f, 0.5f * radius, horizontalDist)
            * (1f - Mathf.SmoothStep(1.2f * radius, 2.5f * radius, horizontalDist));

        float verticalDist = Mathf.Abs((float)(worldPos.Y - rotorOrigin.Y));
        // Full within 0.8r vertically, zero beyond 2.2r, the same above and below the disc.
        float verticalBand = 1f - Mathf.SmoothStep(0.8f * radius, 2.2f * radius, verticalDist);

        Vector3 radial = horizontalDist > 0.01f
            ? new Vector3(dx / horizontalDist, 0f, dz / horizontalDist)
            : Vector3.Right;

        // At full strength the peak push is 11.5 m/s².
        return radial * (rotorStrength * lateralBand * verticalBand * 11.5f);
    }
}
