using Godot;
using static Zalteno.Core.World.Gen.BiomeTable;

namespace Zalteno.Core.World.Weather;

/// <summary>
/// What the wind is <em>carrying</em> — the small central conveyor of the whole model.
///
/// Dust, sand and dry snow move through the air together (saltation): on sand and dust the creep along the
/// ground and the visible smoke off the dunes are the <em>same</em> flow, so the terrain puff and the sky
/// haze are one phenomenon at two scales rather than two effects agreeing. That single answer — <c>how much
/// loose material is airborne here, and what colour is it</c> — is this type's entire job.
///
/// One function, two consumers: <see cref="WorldWeather"/> adds it into the atmosphere, and every cell reads
/// back that air's own thermal wind <b>at its own height</b> — which is what lifts dry powder off bare sand
/// before a front arrives. Previously the terrain patch rebuilt a separate, simpler threshold from the raw
/// broad-air vector and never saw the damping, the thermal drive or the ground wind, so it could disagree
/// with — and be out of step the day a front arrived. Computing once removes the possibility.
/// </summary>
public static partial class WindborneDrift
{
    // ---- What the wind is able to pick up -----------------------------------

    /// <summary>Friction speeds around this are where a dry bare surface starts to give material up (Bagnold saltation threshold). [m/s]</summary>
    public const float LiftOnset = 7f;

    /// <summary>Clearly strong lift [m/s]. The gap is hysteresis: once material is off the ground a gust does not have to survive the full onset to keep it airborne.</summary>
    public const float LiftFull = 20f;

    /// <summary>
    /// How readily a surface turns its bare material into airborne load — the supply side. Bagnold: the
    /// minimum friction speed for saltation falls as grains get coarser, so sand lets go sooner than silt.
    /// This is what makes the dunes read as one body rather than single grains of sand.
    /// </summary>
    public static float Supply(Biome biome) => biome switch
    {
        Biome.Beach or Biome.Desert => 1f, // dunes and strand: the most obliging supply anywhere
        Biome.Volcanic => 0.55f,            // fine coarse ash
        Biome.Rock or Biome.Tundra => 0.4f, // grit
        Biome.Plains or Biome.Grassland or Biome.Savanna => 0.28f, // dusty dry grass
        Biome.Snow or Biome.Glacier => 0.2f, // loose dry snow
        _ => 0.07f,                          // vegetation, mud, soaked or saline ground
    };

    /// <summary>
    /// What this place's ground is giving up to the air <b>right now</b>. Every input but thermal lift is
    /// something the air already knows elsewhere — a snow floor, a blizzard at the ground, standing soil
    /// moisture, the sea fetch — collected because no other answer to "how much is airborne <i>over this
    /// cell</i>" existed; the direction of travel deliberately does not blend into it (what is carried does
    /// not turn after a gust). Reads the site's <em>own</em> ground wind, so the thermal belongs to the
    /// ground it heats rather than to the coarse region the air was built on.
    /// </summary>
    /// <param name="air">The anchor box at the ground the marks are drawn on: the colour and load.</param>
    /// <param name="biome">The surface it picks up from.</param>
    /// <param name="windSpeed">Speed of the ground wind [m/s].</param>
    /// <param name="groundBlizzard">How blizzard-like the wind is <b>at the ground</b> (0.0..1.0).</param>
    /// <param name="snowDepth">Height of loose snow on the ground [units] (0.0..0.14).</param>
    /// <param name="wetness">Standing, looser-than-endurable moisture of the site's own ground (0.0..1.0) — earth and vegetation on soil that has stopped being open. Bare rock, dune and low ground never accumulate it.</param>
    /// <param name="coastal">Striking-water fetch at this place — standing water off the sea (0.0..1.0), not air moisture.</param>
    public static Reading At(
        WeatherSample air, Biome biome, float windSpeed,
        float groundBlizzard, float snowDepth, float wetness, float coastal)
    {
        // Mud has carried everything it can hold. Dry bare ground feeds the wind; ground that has given up
        // its load waits to refill (Nickling & McKenna 1997) — so a soak, or a wash around the shores, is
        // something the surface already says and this reads from it. The one thing the discount cannot touch
        // is a blizzard: there the wind itself carries the load, which is what makes the morning after a
        // snowing night read as before-and-after rather than one more storm.
        float giveUp = 1f - Mathf.SmoothStep(0.15f, 0.55f, wetness);

        // Zero below the 7 m/s onset and full at 20; the smooth step eases the transition between
        // them.
        float thermal = Mathf.SmoothStep(LiftOnset, LiftFull, windSpeed) * Supply(biome) * giveUp;
        // A ground blizzard lifts 0.5 to 1.4 times its strength, more as snow deepens from 0.03 to
        // 0.4.
        float surface = groundBlizzard * Mathf.Lerp(0.5f, 1.4f, Mathf.SmoothStep(0.03f, 0.4f, snowDepth));

        // Snow on the ground is entrained by the same wind, so the air over deep snow is never fully clear —
        // this is what makes Cursed Dunes the blizzard dunes rather than plain dry ones.
        float snow = Mathf.Clamp(snowDepth / 0.1f, 0f, 1f);

        // The larger of blizzard lift and snow-damped dry lift wins rather than the sum, and the
        // result is clamped to 0..1; blizzard lift is never reduced by wetness.
        return new Reading(Mathf.Clamp(Mathf.Max(surface, thermal * (1f - snow)), 0f, 1f), Tint(air, snow, coastal));
    }

    static readonly Color Dust = new(0.72f, 0.69f, 0.63f, 1f);
    static readonly Color Sand = new(0.86f, 0.72f, 0.5f, 1f);
    static readonly Color Flakes = new(0.93f, 0.95f, 1f, 1f);
    static readonly Color Spray = new(0.8f, 0.85f, 0.87f, 1f);

    public readonly record struct Reading(float Load, Color Tint);
}
