using System;
using Godot;
using Zalteno.Core.Items;

namespace Zalteno.Core.World.Fx;

/// <summary>
/// S3: material flammability — ignition thresholds, burn-down, water quench,
/// and snow/wet dampening. Pure functions only.
/// Values are intentional first-pass tuning (not measured empirical constants).
/// </summary>
public static class FireSpreadModel
{
    /// <param name="CanIgnite">False for materials that never burn.</param>
    /// <param name="IgnitionThreshold">Required ember×intensity before a cell can light.</param>
    /// <param name="BurnDurationSec">Seconds to burn from 1→0 fuel at steady flame.</param>
    /// <param name="HeatOutput">Radiant heat intensity emitted while burning (≈ 0..2).</param>
    /// <param name="SpreadReach">Nominal heat reach in metres.</param>
    /// <param name="DamagePerSec">HP/sec at the actor when at full intensity over fuel.</param>
    /// <param name="RainResistance">0..1 — higher stands up to rain rewetting/quenching.</param>
    /// <param name="FlameScale">Volumetric FireFX scale multiplier for this material class.</param>
    public readonly record struct Flammability(
        bool CanIgnite,
        float IgnitionThreshold,
        float BurnDurationSec,
        float HeatOutput,
        float SpreadReach,
        float DamagePerSec,
        float RainResistance,
        float FlameScale
    );

    /// <summary>Local surface conditions at a grid cell (rain + snow accumulation).</summary>
    /// <param name="RainIntensity">Rainfall 0..1.</param>
    /// <param name="SnowIntensity">Snowfall 0..1.</param>
    /// <param name="SnowCover">Snow already lying on the ground 0..1.</param>
    /// <param name="SurfaceWetness">Ground wetness 0..1.</param>
    /// <param name="WindSpeedMs">Wind speed in m/s.</param>
    /// <param name="Sheltered">VQ3 shelter — indoors: weather dampening skipped.</param>
    /// <param name="WaterDepthM">Standing water over the cell in metres; 0 = dry ground. Deep water
    /// suffocates fire, so the pond wall holds against a spreading front.</param>
    public readonly record struct Environment(
        float RainIntensity = 0f,
        float SnowIntensity = 0f,
        float SnowCover = 0f,
        float SurfaceWetness = 0f,
        float WindSpeedMs = 0f,
        bool Sheltered = false,
        float WaterDepthM = 0f
    );

    /// <param name="Fuel">Remaining combustible mass 0..1 (1 = pristine).</param>
    /// <param name="Intensity">Flame intensity 0..1; 0 = dead cinders.</param>
    /// <param name="Dampness">Waterlogged 0..1 — suppresses re-ignition after quench.</param>
    /// <param name="SnowLoad">Snow load 0..1 — covers flame/fuel until meltwater wets it.</param>
    public readonly record struct BurnState(float Fuel, float Intensity, float Dampness, float SnowLoad)
    {
        /// <summary>True once the cell has no flame or no combustible left.
        /// A pristine unlit cell (Intensity 0, Fuel 1) already reports true.</summary>
        public bool IsExtinguished => Fuel <= 0.001f || Intensity <= FireSpreadModel.ExtinguishIntensity;
    }

    /// <param name="State">Burn state after the step.</param>
    /// <param name="DamageDealt">Damage dealt during the step.</param>
    /// <param name="Extinguished">True when the cell is out after the step.</param>
    /// <param name="QuenchedByWaterOrSnow">True when extinguish was driven by ambient water or snow.</param>
    /// <param name="SteamBurst">Steam effect strength 0..1.</param>
    public readonly record struct StepResult(
        BurnState State,
        float DamageDealt,
        bool Extinguished,
        bool QuenchedByWaterOrSnow,
        float SteamBurst
    );

    /// <summary>
    /// Water deeper than 4 cm submerges a cell: nothing lights there, and fire, spill and campfire
    /// go out.
    /// </summary>
    public const float SubmergeDepthM = 0.04f;
    /// <summary>
    /// Intensity at or below this counts as out, which includes every unlit cell.
    /// </summary>
    public const float ExtinguishIntensity = 0.03f;
    public const float JerryCanCapacityLitres = 20f;
    /// <summary>
    /// Spills of 2% of a pour (0.02 L) or less evaporate to nothing.
    /// </summary>
    public const float FuelLitresPerPour = 1f;
    public const float MaxSpillLitres = 4f;
    /// <summary>
    /// Grass density below 4 never burns.
    /// </summary>
    public const float MinBurnableGrassDensity = 4f;
    /// <summary>Rain intensity at which fine fuel refuses to catch.</summary>
    public const float FineFuelRainLimit = 0.35f;
    /// <summary>Snowfall intensity at which fine fuel refuses to catch.</summary>
    public const float FineFuelSnowLimit = 0.45f;
    /// <summary>Depth of snow pack at which fine fuel refuses to catch.</summary>
    public const float FineFuelSnowCoverLimit = 0.35f;
    /// <summary>
    /// Surface wetness at which brush refuses to catch.
    /// </summary>
    public const float FineFuelWetLimit = 0.7f;
    /// <summary>Still air: ≤ this wind-speed the wind drive is zero and
    /// spread is symmetric.</summary>
    public const float CalmWindMs = 1.5f;
    /// <summary>Wind speed at which <see cref="FireSpreadModel.WindDrive"/> reaches 1.</summary>
    public const float DrivingWindMs = 10.5f;
    /// <summary>Floor of the upwind heat factor: a front never stops entirely
    /// against the wind.</summary>
    public const float UpwindFloor = 0.08f;
    /// <summary>Probe reach in metres used when looking for a nearby shore.</summary>
    public const float ShoreReach = 2.5f;

    /// <summary>
    /// 1 L spreads to 1.0 m and 4 L to about 1.42 m. The radius caps at 1.5 m, reached near 4.8 L.
    /// </summary>
    public static float FuelSpillRadius(float litres) =>
        Mathf.Clamp(
            0.58f + MathF.Sqrt(MathF.Max(litres, 0.1f)) * 0.42f,
            0.55f,
            1.5f
        );

    /// <summary>
    /// The first litre burns 28 s and each further litre adds 18 s, so 4 L burns 82 s. From about
    /// 4.33 L up the 88 s cap holds.
    /// </summary>
    public static float FuelBurnDuration(float litres) =>
        Mathf.Clamp(
            28f + MathF.Max(litres - FuelLitresPerPour, 0f) * 18f,
            14f,
            88f
        );

    /// <summary>Slow open-air evaporation of unlit oil; calm, dry fuel loses a litre in ≈ 3.5 min.</summary>
    public static float StepUnlitFuelSpill(float litres, in Environment env, float dt)
    {
        // Residues of 0.02 L or less come back as they are, clamped at 0, and are not zeroed here.
        if (dt <= 0f || litres <= FuelLitresPerPour * 0.02f)
        {
            return MathF.Max(0f, litres);
        }

        // VQ3.3: an open submerged spill is soaked away outright.
        if (env.WaterDepthM > SubmergeDepthM)
        {
            return 0f;
        }

        // Shelter removes rain and snow from evaporation, but wind still counts.
        var rain = env.Sheltered ? 0f : Mathf.Clamp(env.RainIntensity, 0f, 1f);
        var snow = env.Sheltered ? 0f : Mathf.Clamp(env.SnowIntensity, 0f, 1f);
        var wind = Mathf.Max(0f, env.WindSpeedMs);

        const float litresPerSecond = 1f / 210f;
        // Calm and dry loses 1/210 L per second. The wind factor caps at 1.975 from 15 m/s up, and
        // full rain multiplies the rate by 5.5.
        var evapRate = litresPerSecond *
            (1f + Mathf.Clamp(wind / 10f, 0f, 1.5f) * 0.65f) *
            (1f + rain * 4.5f + snow * 2.2f);

        var next = litres - evapRate * dt;
        // A step that leaves 0.02 L or less clears the spill.
        return next <= FuelLitresPerPour * 0.02f ? 0f : next;
    }

    /// <summary>Ignition threshold for a grass cell: sparse grass never burns;
    /// dry, dense grass catches more easily than brush.</summary>
    public static float GrassIgnitionThreshold(float grassDensity, float dryness, in Environment env)
    {
        if (grassDensity < MinBurnableGrassDensity)
        {
            return float.PositiveInfinity;
        }

        var baseThreshold = EffectiveIgnitionThreshold(MaterialKind.Brush, env);
        // Weather that locks brush locks grass too.
        if (float.IsPositiveInfinity(baseThreshold))
        {
            return float.PositiveInfinity;
        }

        var dry = Mathf.Lerp(1.05f, 0.58f, Mathf.Clamp(dryness, 0f, 1f));
        var densityBonus = Mathf.Lerp(
            1.12f,
            0.8f,
            Mathf.Clamp((grassDensity - MinBurnableGrassDensity) / 50f, 0f, 1f)
        );

        // Dense (54 or more), fully dry grass in clear weather gives 1.35 × 0.58 × 0.8 ≈ 0.63.
        // Barely dense, damp grass gives 1.35 × 1.05 × 1.12 ≈ 1.59.
        return baseThreshold * dry * densityBonus;
    }

    public static float ComputeFuelHeatTransfer(
        Vector3 sourcePos,
        float sourceIntensity,
        float sourceDampness,
        float sourceSnowLoad,
        Vector3 targetPos,
        Vector3 windDir,
        float windSpeedMs,
        float coverFactor = 1f
    ) => ComputeHeatTransferCore(
        FuelSpillProfile,
        sourcePos,
        sourceIntensity,
        sourceDampness,
        sourceSnowLoad,
        targetPos,
        windDir,
        windSpeedMs,
        coverFactor
    );

    public static StepResult StepFuelFire(
        in BurnState current,
        float pouredLitres,
        in Environment env,
        float dt
    )
    {
        // Burn time follows the poured volume, and every other spill value stays fixed.
        var spec = FuelSpillProfile with { BurnDurationSec = FuelBurnDuration(pouredLitres) };
        // Fuel flames ramp at 1.35 per second against 0.22 for materials. From a fresh light to
        // the calm target of 0.88 takes about 0.65 s rather than about 4 s.
        return StepFireCore(in current, in spec, in env, dt, rampUpRate: 1.35f);
    }

    /// <summary>Lookup for the open-fire wave. Non-flammable = <c>default</c>:
    /// <see cref="Flammability.CanIgnite"/> false and the sentinel ignition threshold.
    /// <paramref name="material"/> is the cell's own kind — callers stamp kinds at build.</summary>
    public static Flammability ProfileOf(MaterialKind material)
    {
        // Any kind not listed falls back to NonFlammable.
        return material switch
        {
            MaterialKind.Brush => BrushProfile,
            MaterialKind.Furniture => FurnitureProfile,
            MaterialKind.Softwood => SoftwoodProfile,
            MaterialKind.Timber => TimberProfile,
            MaterialKind.Hardwood => HardwoodProfile,
            _ => NonFlammable,
        };
    }

    /// <summary>True when the kind can ignite (false for stone/masonry/glass/water).</summary>
    public static bool IsFlammable(MaterialKind material) => ProfileOf(material).CanIgnite;

    /// <summary>Ignition threshold after material + weather. Fine fuel (DM.2)
    /// is stricter — moderate rain, snowfall, snow cover or wetness already lock it.
    /// VQ3.3: a submerged cell is inert — the pond wall holds against a
    /// spreading front by not being ignitable at all.</summary>
    public static float EffectiveIgnitionThreshold(MaterialKind material, in Environment env)
    {
        var p = ProfileOf(material);
        // Deep water overrides every profile before any weather is weighed.
        if (!p.CanIgnite || env.WaterDepthM > SubmergeDepthM)
        {
            return float.PositiveInfinity;
        }

        var rain = env.Sheltered ? 0f : Mathf.Clamp(env.RainIntensity, 0f, 1f);
        var snow = env.Sheltered ? 0f : Mathf.Clamp(env.SnowIntensity, 0f, 1f);
        var cover = env.Sheltered ? 0f : Mathf.Clamp(env.SnowCover, 0f, 1f);
        // Shelter removes rain and snow, but a quarter of surface wetness still counts.
        var wet = env.Sheltered
            ? Mathf.Clamp(env.SurfaceWetness, 0f, 1f) * 0.25f
            : Mathf.Clamp(env.SurfaceWetness, 0f, 1f);

        // Strict refusals: heavy rain or a deep snowpack locks every material.
        if (rain >= 0.75f || cover >= 0.85f)
        {
            return float.PositiveInfinity;
        }

        // Refused classes: fine fuel (DM.2) won't catch in moderate rain,
        // snowfall, snow cover or on a soaked surface.
        if (material == MaterialKind.Brush &&
            (rain >= FineFuelRainLimit || snow >= FineFuelSnowLimit ||
             cover >= FineFuelSnowCoverLimit || wet >= FineFuelWetLimit))
        {
            return float.PositiveInfinity;
        }

        // Softwood in rain 0.5 on wetness 0.2 gives a multiplier of 1 + 0.29 + 1.4 = 2.69, for a
        // threshold of about 9.7.
        var multiplier = 1f +
            wet * 1.45f +
            rain * 2.8f +
            snow * 2.4f +
            cover * 2.6f;

        return p.IgnitionThreshold * multiplier;
    }

    /// <summary>Wind pull builds from a breeze: at the calm-list speed the drive is
    /// 0 (symmetric spread), at <see cref="DrivingWindMs"/> it is 1, capped at 1.25.</summary>
    public static float WindDrive(float windSpeedMs) =>
        Mathf.Clamp((windSpeedMs - CalmWindMs) / 9f, 0f, 1.25f);

    /// <summary>Heat factor by wind alignment: a front crawling upwind is mostly
    /// resisted; one running with the wind is boosted.</summary>
    public static float WindHeatFactor(float align, float windSpeedMs)
    {
        var drive = WindDrive(windSpeedMs);
        if (align >= 0f)
        {
            // Downwind at drive 1 gives 1 + 0.9 + 0.1 = 2.0. Crosswind gets only the 0.1 × drive
            // base.
            return 1f + align * drive * 0.9f + drive * 0.1f;
        }

        // Straight upwind at drive 1, 1 − 1.1 falls below zero, so the floor of 0.08 applies.
        return MathF.Max(UpwindFloor, 1f + align * drive * 1.1f);
    }

    /// <summary>Deepest ambient water along a straight segment: a cell only half
    /// ringed by water is a shore/ford, and its fire must quench on the water
    /// cells themselves, not only its own.</summary>
    public static float WaterAlong(Vector3 from, Vector3 to, Func<float, float, float> waterAt)
    {
        var length = new Vector2(to.X - from.X, to.Z - from.Z).Length();
        // Samples fall about every 0.6 m with both ends included, so a 3 m segment takes 5 steps
        // and 6 samples. Steps are capped at 24, so segments past 14.4 m are sampled more
        // sparsely. A zero-length segment samples its start twice.
        var steps = Math.Clamp((int)MathF.Ceiling((float)length / 0.6f), 1, 24);
        // Starting at 0 means negative depths never come back.
        var deepest = 0f;
        for (var s = 0; s <= steps; s++)
        {
            var t = s / (float)steps;
            deepest = MathF.Max(deepest, waterAt(
                (float)Mathf.Lerp(from.X, to.X, t),
                (float)Mathf.Lerp(from.Z, to.Z, t)
            ));
            // No point walking the rest of a segment already known to quench.
            if (deepest >= 1f) break;
        }
        return deepest;
    }

    /// <summary>Chance that a vivid flame throws a short-range spot during
    /// <paramref name="dt"/>: live only in a real breeze, on a flame near its peak.</summary>
    public static float EmberChance(float intensity, float windSpeedMs, float dt)
    {
        var drive = WindDrive(windSpeedMs);
        // Drive 0.5 means a 6 m/s wind.
        if (drive < 0.5f || intensity < 0.55f || dt <= 0f)
        {
            return 0f;
        }

        // The chance is linear in dt: 0.05 per second at drive 0.5, and 0.25 per second at full
        // drive 1.25 with intensity 1. Long steps clamp to 1.
        return Mathf.Clamp(
            (0.2f * Mathf.Clamp((drive - 0.5f) / 0.75f, 0f, 1f) *
                Mathf.Clamp(intensity, 0f, 1f) + 0.05f) * dt,
            0f, 1f
        );
    }

    /// <summary>Nearest-shore wetness for a targeted spot: 1 in the water, fading
    /// over a couple of probe rings out; dry ground returns 0.</summary>
    public static float ShoreWetness(Vector3 at, Func<float, float, float> waterAt)
    {
        float xAt = (float)at.X, zAt = (float)at.Z;
        if (waterAt(xAt, zAt) >= 0.5f)
        {
            return 1f;
        }

        // Two rings of six probes, 60° apart. A hit at 1.25 m returns 1 and a hit at 2.5 m returns
        // 0.55. The first hit wins, checked from the centre outward.
        for (var step = 1; step <= 2; step++)
        {
            var reach = ShoreReach * step * 0.5f;
            var wet = 1f - (step - 1) * 0.45f;
            for (var k = 0; k < 6; k++)
            {
                var angle = k * MathF.Tau / 6f;
                if (waterAt(
                        xAt + MathF.Cos(angle) * reach,
                        zAt + MathF.Sin(angle) * reach
                    ) >= 0.5f)
                {
                    return wet;
                }
            }
        }

        return 0f;
    }

    public static float ComputeHeatTransfer(
        Vector3 sourcePos,
        MaterialKind sourceMaterial,
        float sourceIntensity,
        float sourceDampness,
        float sourceSnowLoad,
        Vector3 targetPos,
        Vector3 windDir,
        float windSpeedMs,
        float coverFactor = 1f
    ) => ComputeHeatTransferCore(
        ProfileOf(sourceMaterial),
        sourcePos,
        sourceIntensity,
        sourceDampness,
        sourceSnowLoad,
        targetPos,
        windDir,
        windSpeedMs,
        coverFactor
    );

    private static float ComputeHeatTransferCore(
        in Flammability spec,
        Vector3 sourcePos,
        float sourceIntensity,
        float sourceDampness,
        float sourceSnowLoad,
        Vector3 targetPos,
        Vector3 windDir,
        float windSpeedMs,
        float coverFactor
    )
    {
        if (!spec.CanIgnite || sourceIntensity <= ExtinguishIntensity)
        {
            return 0f;
        }

        // Wet / snowed source radiates less heat.
        var smothered = Mathf.Clamp(
            sourceDampness * 0.85f + sourceSnowLoad * 1.05f,
            0f,
            1f
        );
        // Full smothering leaves 12% of the intensity.
        var effectiveIntensity = Mathf.Clamp(
            sourceIntensity * (1f - smothered * 0.88f),
            0f,
            1f
        );
        // A source smothered down to 0.08 or less passes no heat at all.
        if (effectiveIntensity <= 0.08f)
        {
            return 0f;
        }

        var span = targetPos - sourcePos;
        var distance = (float)span.Length();
        if (distance <= 0.001f)
        {
            // A coincident source and target skip falloff, slope and wind and get a flat 2.5×
            // factor.
            return spec.HeatOutput * effectiveIntensity * 2.5f;
        }

        var horizontal = new Vector3(span.X, 0, span.Z);
        var horizontalLength = (float)horizontal.Length();

        var windFlat = new Vector3(windDir.X, 0, windDir.Z);
        var align = 0f;
        if (horizontalLength > 0.01f && windFlat.LengthSquared() > 0.001f)
        {
            // Only the wind's direction is used here, and its strength comes from windSpeedMs.
            // Vertical offsets and vertical wind play no part in alignment.
            align = (float)(horizontal / horizontalLength).Dot(windFlat.Normalized());
        }

        var drive = WindDrive(windSpeedMs);
        // At drive 1, reach stretches to 1.72× downwind and shrinks to 0.62× upwind, then scales
        // 0.55..1.1 with intensity. Softwood at full intensity in calm air reaches 5.4 × 1.1 =
        // 5.94 m.
        var effectiveReach = spec.SpreadReach *
            Mathf.Clamp(1f + (align >= 0f ? align * drive * 0.72f : align * drive * 0.38f), 0.5f, 1.9f) *
            Mathf.Lerp(0.55f, 1.1f, effectiveIntensity);

        if (distance >= effectiveReach)
        {
            return 0f;
        }

        var normalized = distance / Mathf.Max(effectiveReach, 0.1f);
        // Falloff is quadratic, so at half reach the heat is a quarter.
        var falloff = (1f - normalized) * (1f - normalized);

        // The run is at least 1 m, so a target straight overhead still gets a bounded slope.
        // Uphill gains up to 36%, downhill loses up to 15%.
        var elevation = Mathf.Clamp((float)span.Y / MathF.Max(horizontalLength, 1f), -0.6f, 0.8f);
        var elevationFactor = 1f + (elevation > 0 ? elevation * 0.45f : elevation * 0.25f);

        var windFactor = WindHeatFactor(align, windSpeedMs);

        // Cover shades the receiving cell's exposure.
        var coverTransfer = Mathf.Lerp(0.06f, 1f, Mathf.Clamp(coverFactor, 0f, 1f));
        // Softwood, full flame, calm, level ground, target 3 m away: normalized ≈ 0.505, falloff ≈
        // 0.245, heat ≈ 1.38 × 0.245 × 2.4 ≈ 0.81. Full cover (coverFactor 0) keeps 6% of it.
        return spec.HeatOutput * effectiveIntensity * falloff * elevationFactor * windFactor * coverTransfer * 2.4f;
    }

    public static StepResult StepFire(
        in BurnState current,
        MaterialKind material,
        in Environment env,
        float dt
    )
    {
        var spec = ProfileOf(material);
        return StepFireCore(in current, in spec, in env, dt, rampUpRate: 0.22f);
    }

    private static StepResult StepFireCore(
        in BurnState current,
        in Flammability spec,
        in Environment env,
        float dt,
        float rampUpRate
    )
    {
        // A pristine unlit cell already counts as extinguished, so stepping it returns it
        // unchanged. A caller must raise Intensity above ExtinguishIntensity (0.03) to light it
        // before the first step.
        if (dt <= 0 || current.IsExtinguished)
        {
            return new StepResult
            {
                State = current,
                DamageDealt = 0f,
                Extinguished = current.IsExtinguished,
                QuenchedByWaterOrSnow = false,
                SteamBurst = 0f,
            };
        }

        // A non-igniting profile comes back with no fuel and full dampness, reported out.
        if (!spec.CanIgnite)
        {
            // Carriers inert
            // Catch-all (lanterns) — no fuel to burn, nothing to burn down.
            return new StepResult
            {
                State = new BurnState { Fuel = 0f, Intensity = 0f, Dampness = 1f, SnowLoad = current.SnowLoad },
                DamageDealt = 0f,
                Extinguished = true,
                QuenchedByWaterOrSnow = false,
                SteamBurst = 0f,
            };
        }

        // VQ3.3: standing water smothers a running fire — flame suffocates, the
        // cell goes out with nothing to light back.
        if (env.WaterDepthM > SubmergeDepthM)
        {
            // Steam is at least 0.25 even from a faint flame.
            var smother = Mathf.Clamp(current.Intensity * 1.15f, 0.25f, 1f);
            return new StepResult
            {
                State = new BurnState
                {
                    Fuel = current.Fuel,
                    Intensity = 0f,
                    Dampness = 1f,
                    SnowLoad = current.SnowLoad,
                },
                DamageDealt = 0f,
                Extinguished = true,
                QuenchedByWaterOrSnow = true,
                SteamBurst = smother,
            };
        }

        var rain = env.Sheltered ? 0f : Mathf.Clamp(env.RainIntensity, 0f, 1f);
        var snow = env.Sheltered ? 0f : Mathf.Clamp(env.SnowIntensity, 0f, 1f);
        var snowCover = env.Sheltered ? 0f : Mathf.Clamp(env.SnowCover, 0f, 1f);
        // Unlike ignition, shelter zeroes surface wetness entirely here.
        var wetness = env.Sheltered ? 0f : Mathf.Clamp(env.SurfaceWetness, 0f, 1f);
        var wind = Mathf.Max(0f, env.WindSpeedMs);

        var dampness = Mathf.Clamp(current.Dampness, 0f, 1f);
        var snowLoad = Mathf.Clamp(current.SnowLoad, 0f, 1f);
        var flame = Mathf.Clamp(current.Intensity, 0f, 1f);
        var fuel = Mathf.Clamp(current.Fuel, 0f, 1f);
        // The clamp keeps every material at least partly exposed to rain and none fully immune.
        var rainResist = Mathf.Clamp(spec.RainResistance, 0.1f, 0.9f);

        // Dampness tracking — moisture accrual vs. drying.
        var flameVent = flame * 0.11f;
        // Brush in full rain gains about 0.25 dampness per second.
        var dampIn = rain * (0.28f - rainResist * 0.14f) +
            wetness * 0.025f * (1f - rainResist);
        // Drying runs only while rain is below 0.04. Dry, calm, full flame: 0.04 + 0.11 = 0.15
        // dampness shed per second.
        var dampOut = rain < 0.04f
            ? 0.04f + flameVent + Mathf.Clamp(wind / 14f, 0f, 1f) * 0.03f
            : 0f;
        dampness = Mathf.Clamp(dampness + (dampIn - dampOut) * dt, 0f, 1f);

        // Snow load tracking + wetness handoff.
        var snowGain = snow * (0.3f - rainResist * 0.12f) +
            snowCover * 0.055f * (1f - flame * 0.55f);
        var snowMelt = snow < 0.04f
            ? 0.025f + flame * 0.1f
            : 0f;
        // Melt is bounded by the load held before this step's gain, so snowLoad never goes
        // negative. 45% of the melted amount passes into dampness.
        var meltTransfer = Mathf.Min(snowLoad, snowMelt * dt);
        snowLoad = Mathf.Clamp(snowLoad + snowGain * dt - meltTransfer, 0f, 1f);
        dampness = Mathf.Clamp(
            dampness + meltTransfer * 0.45f,
            0f,
            1f
        );

        // Snow smothers harder than damp: a full snow load alone reaches 1, full dampness only
        // 0.85.
        var wet = Mathf.Clamp(dampness * 0.85f + snowLoad * 1.05f, 0f, 1f);

        // Wind grows / flickers the flame.
        var gust = (1f - wet) * Mathf.Clamp(wind / 10f, 0f, 1f) * 0.25f;
        // Wet of about 0.87 or more drives the target to 0. Dry and calm gives 0.88, and dry with
        // 10 m/s wind gives 0.88 + 0.25, clamped to 1.
        var intensityTarget = Mathf.Clamp(
            (1f - wet * 1.15f) * (0.88f + gust),
            0f,
            1f
        );

        // A dying cell bleeds low before it snuffs.
        if (fuel < 0.22f)
        {
            // Below 22% fuel the target scales with what is left, so 0.11 fuel halves it.
            intensityTarget *= Mathf.Clamp(fuel / 0.22f, 0f, 1f);
        }

        // Rising uses the caller's rate. Falling uses 0.16 per second, up to 0.58 per second when
        // fully wet.
        var ramp = intensityTarget > flame ? rampUpRate : 0.16f + wet * 0.42f;
        flame = Mathf.MoveToward(flame, intensityTarget, ramp * dt);

        // Fuel consumption — scales with flame and gusts.
        var consumeRate = (1f / MathF.Max(spec.BurnDurationSec, 1f)) *
            Mathf.Lerp(0.35f, 1.25f, flame) *
            (1f + gust * 0.55f);
        // Softwood at flame 1 in calm air burns 1/44 × 1.25 ≈ 0.028 fuel per second, so full fuel
        // lasts about 35 s. The 1 s floor on duration keeps the rate finite.
        fuel = Mathf.Max(0f, fuel - consumeRate * dt);

        // Damage scales with live flame; reduced when soaked.
        var damage = spec.DamagePerSec * flame * (1f - wet * 0.65f) * dt;

        var nextState = new BurnState
        {
            Fuel = fuel,
            Intensity = flame,
            Dampness = dampness,
            SnowLoad = snowLoad,
        };

        var extinguished = nextState.IsExtinguished;
        // Only a cell that goes out with fuel left (over 0.04) while wet is over 0.45 counts as
        // quenched. A cell that simply burns through its fuel gives no steam.
        var quenchedByWater = extinguished && fuel > 0.04f && wet > 0.45f;
        var steam = quenchedByWater ? Mathf.Clamp(wet * 0.75f, 0.2f, 0.85f) : 0f;

        return new StepResult
        {
            State = nextState,
            DamageDealt = damage,
            Extinguished = extinguished,
            QuenchedByWaterOrSnow = quenchedByWater,
            SteamBurst = steam,
        };
    }

    /// <summary>
    /// Impact water/snow directly onto a cell. Amounts are capped per hit;
    /// a soaking or heavily packed hit drops the flame below the extinguish level.
    /// </summary>
    public static (BurnState State, float SteamBurst, bool Extinguished) ApplySplash(
        in BurnState current,
        float waterAmount,
        float snowAmount
    )
    {
        // Each amount is capped at 1.5 per hit. Water 1 lowers intensity by 0.75 and raises
        // dampness by 0.85.
        var water = Mathf.Clamp(waterAmount, 0f, 1.5f);
        var snow = Mathf.Clamp(snowAmount, 0f, 1.5f);
        if (water <= 0.0001f && snow <= 0.0001f)
        {
            return (current, 0f, false);
        }

        var damp = Mathf.Clamp(current.Dampness + water * 0.85f, 0f, 1f);
        var packed = Mathf.Clamp(current.SnowLoad + snow * 0.9f, 0f, 1f);
        var quench = water * 0.75f + snow * 0.82f;
        var intensity = Mathf.Max(0f, current.Intensity - quench);

        // Capping at 0.015 puts the flame under ExtinguishIntensity (0.03) however much intensity
        // was left.
        if (damp >= 0.95f || packed >= 0.92f)
        {
            intensity = Mathf.Min(intensity, 0.015f);
        }

        // Only a flame above 0.08 before the hit gives steam.
        var steam = current.Intensity > 0.08f
            ? Mathf.Clamp((water + snow * 0.8f) * (0.45f + current.Intensity * 0.75f), 0f, 1f)
            : 0f;

        var nextState = new BurnState
        {
            Fuel = current.Fuel,
            Intensity = intensity,
            Dampness = damp,
            SnowLoad = packed,
        };

        // This is true only on the transition, so splashing a cell already out reports false. Fuel
        // is left untouched.
        var extinguishedNow = !current.IsExtinguished && nextState.IsExtinguished;

        return (nextState, steam, extinguishedNow);
    }

    /// <summary>
    /// Decay a campfire's lit strength. Rain and snow accrual/melt wet the hearth,
    /// but only a sustained deluge or snowpack dowses it.
    /// </summary>
    public static (float BurnStrength, float Dampness, float SnowLoad, bool Extinguished) StepCampfire(
        float burnStrength,
        float dampness,
        float snowLoad,
        in Environment env,
        float dt
    )
    {
        if (dt <= 0)
        {
            return (burnStrength, dampness, snowLoad, false);
        }

        // Only a fire above 0.05 can report going out.
        var wasLit = burnStrength > 0.05f;

        // VQ4.4: a campfire over water goes out.
        if (env.WaterDepthM > SubmergeDepthM)
        {
            // Reports extinguished only if the fire had been lit.
            return (0f, 1f, snowLoad, wasLit);
        }

        var rain = env.Sheltered ? 0f : Mathf.Clamp(env.RainIntensity, 0f, 1f);
        var snow = env.Sheltered ? 0f : Mathf.Clamp(env.SnowIntensity, 0f, 1f);
        var snowCover = env.Sheltered ? 0f : Mathf.Clamp(env.SnowCover, 0f, 1f);
        var wind = Mathf.Max(0f, env.WindSpeedMs);

        var strength = Mathf.Clamp(burnStrength, 0f, 1f);
        var wet = Mathf.Clamp(dampness, 0f, 1f);
        var packed = Mathf.Clamp(snowLoad, 0f, 1f);

        // Rain soaks the hearth toward its own level; without rain it dries.
        var targetDamp = rain > 0.02f
            ? Mathf.Clamp(rain * 1.12f, 0f, 1f)
            : 0f;
        if (rain > 0.02f)
        {
            var wetRate = 0.018f + rain * 0.115f;
            // The fire's heat slows soaking only while rain is short of 1. At full rain, strength
            // has no effect.
            wetRate *= 1f - strength * 0.3f * (1f - rain);
            wet = Mathf.MoveToward(wet, targetDamp, wetRate * dt);
        }
        else
        {
            // Dry, calm, full fire: 0.035 + 0.09 = 0.125 dampness shed per second.
            var dryRate = 0.035f + strength * 0.09f + Mathf.Clamp(wind / 15f, 0f, 1f) * 0.025f;
            wet = Mathf.Max(0f, wet - dryRate * dt);
        }

        // Lying snow alone builds only on a weak fire, strength below 0.25.
        if (snow > 0.02f || (snowCover > 0.35f && strength < 0.25f))
        {
            var gainRate = snow * 0.15f + snowCover * 0.02f * (1f - strength);
            var meltRate = strength * 0.06f;
            var netGain = gainRate - meltRate;
            if (netGain > 0f)
            {
                packed = Mathf.Min(1f, packed + netGain * dt);
            }
            else
            {
                // Melted snow passes 35% of its amount into wetness.
                var transfer = Mathf.Min(packed, -netGain * dt);
                packed -= transfer;
                wet = Mathf.Min(1f, wet + transfer * 0.35f);
            }
        }
        else if (packed > 0f)
        {
            // With no snow source a lingering load melts off, and 30% of it becomes wetness.
            var meltDry = Mathf.Min(packed, (0.025f + strength * 0.085f) * dt);
            packed -= meltDry;
            wet = Mathf.Min(1f, wet + meltDry * 0.3f);
        }

        var wetTotal = Mathf.Clamp(wet * 0.85f + packed * 1.05f, 0f, 1f);

        // A soaked hearth fades and dies instead of holding a glow.
        if (wetTotal > 0.62f)
        {
            // Fully soaked, strength drops 0.45 × 0.22 ≈ 0.1 per second, so a full fire dies in
            // about 10 s. Below 0.04 it snaps to 0.
            var drown = (wetTotal - 0.55f) * 0.22f;
            strength = Mathf.Max(0f, strength - drown * dt);
            if (strength < 0.04f)
            {
                strength = 0f;
            }
        }
        else if (strength > 0.08f && wetTotal < 0.45f)
        {
            // Dry tender coaxes the sticks back to life.
            var relight = (0.45f - wetTotal) * 0.16f;
            // Relighting needs wetTotal below 0.45 and strength above 0.08, and bone-dry gains
            // 0.072 per second. Between 0.45 and 0.62 strength holds.
            strength = Mathf.Min(1f, strength + relight * dt);
        }

        // Strength of 0.01 or less counts as out, but only for a fire that was lit.
        var extinguished = wasLit && strength <= 0.01f;
        return (strength, wet, packed, extinguished);
    }

    /// <summary>No inherent flammability. Lamps/wicks stay inert.
    /// Furniture binds <see cref="FurnitureProfile"/>, not this inert profile.
    /// <c>NonFlammable</c> is the fallback <see cref="ProfileOf"/>
    /// returns for any other kind (stone, masonry, water, glass).</summary>
    private static readonly Flammability NonFlammable = new()
    {
        CanIgnite = false,
        IgnitionThreshold = float.PositiveInfinity,
        BurnDurationSec = 0f,
        HeatOutput = 0f,
        SpreadReach = 0f,
        DamagePerSec = 0f,
        RainResistance = 1f,
        FlameScale = 0f,
    };

    /// <summary>Fine fuel: catches easily, burns fast, weak against rain (DM.1h).</summary>
    private static readonly Flammability BrushProfile = new()
    {
        CanIgnite = true,
        IgnitionThreshold = 1.35f,
        BurnDurationSec = 18f,
        HeatOutput = 1.15f,
        SpreadReach = 4.8f,
        DamagePerSec = 5.2f,
        RainResistance = 0.22f,
        FlameScale = 0.92f,
    };

    /// <summary>Dry fabric catches between brush and softwood.</summary>
    private static readonly Flammability FurnitureProfile = new()
    {
        CanIgnite = true,
        IgnitionThreshold = 2.8f,
        BurnDurationSec = 32f,
        HeatOutput = 1.12f,
        SpreadReach = 3.8f,
        DamagePerSec = 6.2f,
        RainResistance = 0.42f,
        FlameScale = 0.95f,
    };

    private static readonly Flammability SoftwoodProfile = new()
    {
        CanIgnite = true,
        IgnitionThreshold = 3.6f,
        BurnDurationSec = 44f,
        HeatOutput = 1.38f,
        SpreadReach = 5.4f,
        DamagePerSec = 4.4f,
        RainResistance = 0.56f,
        FlameScale = 1.35f,
    };

    /// <summary>VF.7l: hewn beam between softwood and hardwood.</summary>
    private static readonly Flammability TimberProfile = new()
    {
        CanIgnite = true,
        IgnitionThreshold = 4.4f,
        BurnDurationSec = 50f,
        HeatOutput = 1.28f,
        SpreadReach = 4.6f,
        DamagePerSec = 5.8f,
        RainResistance = 0.64f,
        FlameScale = 1.18f,
    };

    private static readonly Flammability HardwoodProfile = new()
    {
        CanIgnite = true,
        IgnitionThreshold = 6.2f,
        BurnDurationSec = 68f,
        HeatOutput = 1.48f,
        SpreadReach = 5.0f,
        DamagePerSec = 3.5f,
        RainResistance = 0.78f,
        FlameScale = 1.3f,
    };

    /// <summary>
    /// StepFuelFire replaces BurnDurationSec per pour, and the 28 s here matches one litre.
    /// </summary>
    public static readonly Flammability FuelSpillProfile = new()
    {
        CanIgnite = true,
        IgnitionThreshold = 0.22f,
        BurnDurationSec = 28f,
        HeatOutput = 1.95f,
        SpreadReach = 5.4f,
        DamagePerSec = 7.5f,
        RainResistance = 0.52f,
        FlameScale = 1.28f,
    };
}
