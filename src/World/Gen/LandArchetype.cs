/*
 * Holds the tuning for one kind of landmass: an elevation spline plus coast, continent, hill,
 * mountain, spine, fjord, lake, seabed and erosion parameters, each with a built-in default. Read
 * builds an instance from a Godot dictionary. It reads each key with a Builtin() value as fallback
 * and clamps several ranges, and returns null only when the elevation curve is rejected.
 * ForMainland derives a copy sized to given radii, multiplying continent-scale distances by one
 * factor and dividing their frequencies by it. ReadErosion takes a lookup function, so any key
 * source can feed it.
 */
using System;
using System.Collections.Generic;
using Godot;
using Godot.Collections;

namespace Zalteno.Core.World.Gen;

/// <summary>
/// Every property has only an init accessor, so ForMainland and Read build new objects rather than
/// changing an existing one.
/// </summary>
public sealed class LandArchetype
{
    public WorldPreset.LandShape Shape { get; init; }

    /// <summary>
    /// Required, so every object initializer must set it; Builtin and Read both do.
    /// </summary>
    public required Spline Elevation { get; init; }

    /// <summary>
    /// Coast settings are copied unchanged by ForMainland, so coastline wiggle keeps the same
    /// absolute size on a scaled continent.
    /// </summary>
    public float CoastWarpAmplitude { get; init; } = 420f;
    public float CoastWarpFrequency { get; init; } = 4.2e-4f;

    public float CoastNoiseAmplitude { get; init; } = 0.22f;
    public float CoastNoiseFrequency { get; init; } = 1.3e-3f;

    /// <summary>
    /// ForMainland replaces this with radiusX and uses the ratio between the two as its scale
    /// factor.
    /// </summary>
    public float ContinentRadius { get; init; } = 9500f;
    /// <summary>
    /// Read raises any preset value below 100 to 100.
    /// </summary>
    public float ContinentShelf { get; init; } = 2600f;
    public float ContinentWarpAmplitude { get; init; } = 2200f;
    public float ContinentWarpFrequency { get; init; } = 9e-5f;

    /// <summary>
    /// Sideways elongation of the continent mask: 1 is a circle, &lt;1 a wider E-W than N-S mass,
    /// &gt;1 a taller one.
    /// </summary>
    public float ContinentAspect { get; init; } = 1f;

    /// <summary>
    /// ForMainland divides BayFrequency by its scale factor but copies BayAmplitude unchanged.
    /// </summary>
    public float BayAmplitude { get; init; } = 0.32f;
    public float BayFrequency { get; init; } = 2.2e-4f;

    /// <summary>
    /// Read clamps preset values into 0.05 to 1.
    /// </summary>
    public float OffshoreIslandScale { get; init; } = 0.4f;

    public float HillAmplitude { get; init; } = 46f;
    public float HillFrequency { get; init; } = 1.6e-3f;
    public int HillOctaves { get; init; } = 6;
    public float HillDamping { get; init; } = 0.6f;
    /// <summary>
    /// ForMainland multiplies this by its mountainScale argument; the frequencies and octaves
    /// beside it are copied unscaled.
    /// </summary>
    public float MountainHeight { get; init; } = 420f;
    public float MountainFrequency { get; init; } = 5.5e-4f;
    public int MountainOctaves { get; init; } = 8;
    public float MountainWarp { get; init; } = 0.18f;
    /// <summary>
    /// Read clamps preset values into 0 to 0.95.
    /// </summary>
    public float MountainFloor { get; init; } = 0.28f;
    public float DetailAmplitude { get; init; } = 4.2f;
    public float DetailFrequency { get; init; } = 0.013f;
    public int DetailOctaves { get; init; } = 4;

    public float RuggedFrequency { get; init; } = 3.3e-4f;

    /// <summary>
    /// RuggedBias and the spine, fjord and lake strengths default to zero unless a preset sets
    /// them.
    /// </summary>
    public float RuggedBias { get; init; }

    public float SpineStrength { get; init; }
    public float SpineX { get; init; }
    public float SpineWobble { get; init; }
    /// <summary>
    /// Read raises any preset value below 100 to 100.
    /// </summary>
    public float SpineWidth { get; init; } = 2500f;
    /// <summary>
    /// float.MaxValue is a sentinel that ForMainland refuses to scale, because multiplying it would
    /// give infinity for a scale above 1 or a finite end for one below 1.
    /// </summary>
    public float SpineEnd { get; init; } = float.MaxValue;

    public float FjordDepth { get; init; }
    public float FjordFrequency { get; init; } = 5e-4f;
    /// <summary>
    /// Read keeps FjordStretch at least 1, FjordWidth within 0.005 to 0.5 and FjordReach at least
    /// 0.
    /// </summary>
    public float FjordStretch { get; init; } = 4f;
    public float FjordWidth { get; init; } = 0.08f;
    public float FjordReach { get; init; }

    public float LakeDepth { get; init; }
    public float LakeFrequency { get; init; } = 8e-4f;
    public float LakeThreshold { get; init; } = 0.4f;
    public float LakeReach { get; init; }

    public float ShoreRelief { get; init; }

    /// <summary>
    /// Read clamps SpineCalm into 0 to 1 and PondAbundance into 0 to 2.
    /// </summary>
    public float SpineCalm { get; init; }

    public float PondAbundance { get; init; } = 1f;

    public float SeabedRelief { get; init; } = 18f;
    public float SeabedFrequency { get; init; } = 8.5e-4f;

    /// <summary>
    /// Positional order matches ReadErosion: strength 0, scale 420, octaves 4, detail 1.5, slope
    /// 0.2, carve 0.55, falloff 0.7, terrace step 0, terrace strength 0, glacial 0, glacial trough
    /// 0.4, glacial scale 900.
    /// </summary>
    public ErosionSettings Erosion { get; init; } = new(0f, 420f, 4, 1.5f, 0.2f, 0.55f, 0.7f, 0f, 0f, 0f, 0.4f, 900f);

    /// <summary>Cooling with height: this much sea temperature lost per unit of terrain height.</summary>
    public float AltitudeCooling { get; init; } = 0.0032f;

    /// <summary>
    /// Returns a Continent-shaped copy whose radius is radiusX. Spine offsets, widths and continent
    /// warp grow by radiusX / ContinentRadius, and continent, bay, fjord, lake and rugged
    /// frequencies shrink by the same factor. Coast, hill, detail and seabed settings stay as they
    /// are. A null erosion argument keeps this instance's Erosion.
    /// </summary>
    public LandArchetype ForMainland(float radiusX, float radiusZ, float mountainScale = 1f, ErosionSettings? erosion = null)
    {
        // Both radii must be positive because radiusX is a divisor for the aspect and for the
        // scale factor.
        if (radiusX <= 0f)
            throw new ArgumentOutOfRangeException(nameof(radiusX), radiusX, "radiusX must be positive.");
        if (radiusZ <= 0f)
            throw new ArgumentOutOfRangeException(nameof(radiusZ), radiusZ, "radiusZ must be positive.");

        // With the default radius 9500, radiusX 19000 gives scale 2: warp amplitude 2200 becomes
        // 4400 and bay frequency 2.2e-4 becomes 1.1e-4. radiusZ 9500 then gives aspect 0.5, within
        // the 0.25 to 4 clamp.
        float scale = radiusX / ContinentRadius;
        return new LandArchetype
        {
            Shape = WorldPreset.LandShape.Continent,
            ContinentRadius = radiusX,
            ContinentAspect = Mathf.Clamp(radiusZ / radiusX, 0.25f, 4f),
            ContinentWarpAmplitude = ContinentWarpAmplitude * scale,
            SpineX = SpineX * scale,
            SpineWidth = SpineWidth * scale,
            SpineWobble = SpineWobble * scale,
            SpineEnd = SpineEnd < float.MaxValue / 2f ? SpineEnd * scale : SpineEnd,
            ContinentWarpFrequency = ContinentWarpFrequency / scale,
            BayFrequency = BayFrequency / scale,
            FjordFrequency = FjordFrequency / scale,
            LakeFrequency = LakeFrequency / scale,
            RuggedFrequency = RuggedFrequency / scale,
            CoastWarpAmplitude = CoastWarpAmplitude,
            CoastWarpFrequency = CoastWarpFrequency,
            CoastNoiseAmplitude = CoastNoiseAmplitude,
            CoastNoiseFrequency = CoastNoiseFrequency,
            ContinentShelf = ContinentShelf,
            OffshoreIslandScale = OffshoreIslandScale,
            Elevation = Elevation,
            HillAmplitude = HillAmplitude,
            HillFrequency = HillFrequency,
            HillOctaves = HillOctaves,
            HillDamping = HillDamping,
            MountainHeight = MountainHeight * mountainScale,
            MountainFrequency = MountainFrequency,
            MountainOctaves = MountainOctaves,
            MountainWarp = MountainWarp,
            MountainFloor = MountainFloor,
            DetailAmplitude = DetailAmplitude,
            DetailFrequency = DetailFrequency,
            DetailOctaves = DetailOctaves,
            RuggedBias = RuggedBias,
            SpineStrength = SpineStrength,
            SpineCalm = SpineCalm,
            FjordDepth = FjordDepth,
            FjordStretch = FjordStretch,
            FjordWidth = FjordWidth,
            FjordReach = FjordReach,
            LakeDepth = LakeDepth,
            LakeThreshold = LakeThreshold,
            LakeReach = LakeReach,
            BayAmplitude = BayAmplitude,
            ShoreRelief = ShoreRelief,
            PondAbundance = PondAbundance,
            SeabedRelief = SeabedRelief,
            SeabedFrequency = SeabedFrequency,
            AltitudeCooling = AltitudeCooling,
            Erosion = erosion ?? Erosion,
        };
    }

    /// <summary>
    /// Builds an archetype from preset data; path is used only in the error message printed for a
    /// bad elevation curve. Any missing key takes the Builtin value. Shape is Continent only for
    /// the exact text "continent", and any other text or a missing key gives Islands.
    /// </summary>
    internal static LandArchetype? Read(Dictionary data, string path)
    {
        // A null spline means the curve was present but the Spline constructor rejected it, so the
        // whole archetype is refused.
        Spline? elevation = ReadSpline(data, path);
        if (elevation == null)
            return null;

        // Builtin carries the property initializer values, so a preset key that is left out
        // behaves the same as a bare archetype.
        LandArchetype fallback = Builtin();
        return new LandArchetype
        {
            Elevation = elevation,
            CoastWarpAmplitude = WorldPreset.Number(data, "coast_warp_amplitude", fallback.CoastWarpAmplitude),
            CoastWarpFrequency = WorldPreset.Number(data, "coast_warp_frequency", fallback.CoastWarpFrequency),
            CoastNoiseAmplitude = WorldPreset.Number(data, "coast_noise_amplitude", fallback.CoastNoiseAmplitude),
            CoastNoiseFrequency = WorldPreset.Number(data, "coast_noise_frequency", fallback.CoastNoiseFrequency),
            Shape = WorldPreset.Text(data, "shape", "islands") == "continent"
                ? WorldPreset.LandShape.Continent
                : WorldPreset.LandShape.Islands,
            ContinentRadius = WorldPreset.Number(data, "continent_radius", fallback.ContinentRadius),
            ContinentShelf = Mathf.Max(100f, WorldPreset.Number(data, "continent_shelf", fallback.ContinentShelf)),
            ContinentWarpAmplitude = WorldPreset.Number(data, "continent_warp_amplitude", fallback.ContinentWarpAmplitude),
            ContinentWarpFrequency = WorldPreset.Number(data, "continent_warp_frequency", fallback.ContinentWarpFrequency),
            ContinentAspect = Mathf.Clamp(WorldPreset.Number(data, "continent_aspect", fallback.ContinentAspect), 0.25f, 4f),
            BayAmplitude = WorldPreset.Number(data, "bay_amplitude", fallback.BayAmplitude),
            BayFrequency = WorldPreset.Number(data, "bay_frequency", fallback.BayFrequency),
            OffshoreIslandScale = Mathf.Clamp(WorldPreset.Number(data, "offshore_island_scale", fallback.OffshoreIslandScale), 0.05f, 1f),
            HillAmplitude = WorldPreset.Number(data, "hill_amplitude", fallback.HillAmplitude),
            HillFrequency = WorldPreset.Number(data, "hill_frequency", fallback.HillFrequency),
            HillOctaves = WorldPreset.Whole(data, "hill_octaves", fallback.HillOctaves),
            MountainHeight = WorldPreset.Number(data, "mountain_height", fallback.MountainHeight),
            MountainFrequency = WorldPreset.Number(data, "mountain_frequency", fallback.MountainFrequency),
            MountainOctaves = WorldPreset.Whole(data, "mountain_octaves", fallback.MountainOctaves),
            MountainWarp = WorldPreset.Number(data, "mountain_warp", fallback.MountainWarp),
            MountainFloor = Mathf.Clamp(WorldPreset.Number(data, "mountain_floor", fallback.MountainFloor), 0f, 0.95f),
            HillDamping = WorldPreset.Number(data, "hill_damping", fallback.HillDamping),
            DetailAmplitude = WorldPreset.Number(data, "detail_amplitude", fallback.DetailAmplitude),
            DetailFrequency = WorldPreset.Number(data, "detail_frequency", fallback.DetailFrequency),
            DetailOctaves = WorldPreset.Whole(data, "detail_octaves", fallback.DetailOctaves),
            RuggedFrequency = WorldPreset.Number(data, "rugged_frequency", fallback.RuggedFrequency),
            RuggedBias = WorldPreset.Number(data, "rugged_bias", fallback.RuggedBias),
            SpineStrength = WorldPreset.Number(data, "spine_strength", fallback.SpineStrength),
            SpineX = WorldPreset.Number(data, "spine_x", fallback.SpineX),
            SpineWidth = Mathf.Max(100f, WorldPreset.Number(data, "spine_width", fallback.SpineWidth)),
            SpineWobble = WorldPreset.Number(data, "spine_wobble", fallback.SpineWobble),
            SpineEnd = WorldPreset.Number(data, "spine_end", fallback.SpineEnd),
            FjordDepth = WorldPreset.Number(data, "fjord_depth", fallback.FjordDepth),
            FjordFrequency = WorldPreset.Number(data, "fjord_frequency", fallback.FjordFrequency),
            FjordStretch = Mathf.Max(1f, WorldPreset.Number(data, "fjord_stretch", fallback.FjordStretch)),
            FjordWidth = Mathf.Clamp(WorldPreset.Number(data, "fjord_width", fallback.FjordWidth), 0.005f, 0.5f),
            FjordReach = Mathf.Max(0f, WorldPreset.Number(data, "fjord_reach", fallback.FjordReach)),
            LakeDepth = WorldPreset.Number(data, "lake_depth", fallback.LakeDepth),
            LakeFrequency = WorldPreset.Number(data, "lake_frequency", fallback.LakeFrequency),
            LakeThreshold = WorldPreset.Number(data, "lake_threshold", fallback.LakeThreshold),
            LakeReach = Mathf.Max(0f, WorldPreset.Number(data, "lake_reach", fallback.LakeReach)),
            ShoreRelief = Mathf.Max(0f, WorldPreset.Number(data, "shore_relief", fallback.ShoreRelief)),
            SpineCalm = Mathf.Clamp(WorldPreset.Number(data, "spine_calm", fallback.SpineCalm), 0f, 1f),
            PondAbundance = Mathf.Clamp(WorldPreset.Number(data, "pond_abundance", fallback.PondAbundance), 0f, 2f),
            SeabedRelief = WorldPreset.Number(data, "seabed_relief", fallback.SeabedRelief),
            SeabedFrequency = WorldPreset.Number(data, "seabed_frequency", fallback.SeabedFrequency),
            AltitudeCooling = WorldPreset.Number(data, "altitude_cooling", fallback.AltitudeCooling),
            Erosion = ReadErosion(key =>
            {
                // Only Int and Float variants count as numbers here; a missing key or any other
                // type yields null, which makes ReadErosion use the fallback field.
                if (data.TryGetValue(key, out Variant value)
                    && value.VariantType is Variant.Type.Int or Variant.Type.Float)
                    return (float)value.AsDouble();
                return null;
            }, fallback.Erosion),
        };
    }

    /// <summary>
    /// For each key, a null lookup result selects the matching fallback field, and the value is
    /// clamped either way, so fallback values are clamped too.
    /// </summary>
    internal static ErosionSettings ReadErosion(Func<string, float?> number, ErosionSettings fallback)
    {
        float strength = Mathf.Clamp(number("erosion_strength") ?? fallback.Strength, 0f, 4f);
        float scale = Mathf.Clamp(number("erosion_scale") ?? fallback.Scale, 16f, 4000f);
        // The cast truncates before clamping, so 5.9 gives 5 octaves and 12 gives 8.
        int octaves = Math.Clamp((int)(number("erosion_octaves") ?? fallback.Octaves), 0, 8);
        float detail = Mathf.Clamp(number("erosion_detail") ?? fallback.Detail, 0f, 4f);
        float slope = Mathf.Clamp(number("erosion_slope") ?? fallback.SlopeReference, 0.05f, 4f);
        float carve = Mathf.Clamp(number("erosion_carve") ?? fallback.Carve, 0f, 1f);
        float falloff = Mathf.Clamp(number("erosion_falloff") ?? fallback.Falloff, 0f, 1f);
        // terrace_step only has a floor of 0, with no upper bound.
        float terraceStep = Mathf.Max(0f, number("terrace_step") ?? fallback.TerraceStep);
        float terraceStrength = Mathf.Clamp(number("terrace_strength") ?? fallback.TerraceStrength, 0f, 1f);
        float glacial = Mathf.Clamp(number("glacial_strength") ?? fallback.Glacial, 0f, 0.9f);
        float glacialTrough = Mathf.Clamp(number("glacial_trough") ?? fallback.GlacialTrough, 0.05f, 1f);
        float glacialScale = Mathf.Clamp(number("glacial_scale") ?? fallback.GlacialScale, 100f, 100000f);
        return new ErosionSettings(strength, scale, octaves, detail, slope, carve, falloff,
            terraceStep, terraceStrength, glacial, glacialTrough, glacialScale);
    }

    /// <summary>
    /// A missing or non-array "elevation" key gives the default curve. Entries that are not arrays,
    /// or that hold fewer than two items, are skipped, and items past the second are ignored.
    /// </summary>
    private static Spline? ReadSpline(Dictionary data, string path)
    {
        if (!data.TryGetValue("elevation", out Variant curve) || curve.VariantType != Variant.Type.Array)
            return DefaultElevation();

        var points = new List<(float, float)>();
        foreach (Variant entry in curve.AsGodotArray())
        {
            if (entry.VariantType != Variant.Type.Array)
                continue;
            var pair = entry.AsGodotArray();
            if (pair.Count >= 2)
                points.Add(((float)pair[0].AsDouble(), (float)pair[1].AsDouble()));
        }

        try
        {
            // An elevation list with no usable pairs also falls back to the default curve. Only a
            // non-empty list reaches the constructor, whose ArgumentException is caught below.
            return points.Count > 0 ? new Spline(points) : DefaultElevation();
        }
        catch (ArgumentException e)
        {
            // The error is reported to Godot's error output, and the null return makes Read return
            // null for this preset.
            GD.PrintErr("WorldPreset: " + path + " has a bad elevation curve — " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Nine points rise from (-1, -150) to (1, 86) and pass through (0, 0), so negative inputs give
    /// negative heights; an input of 0.6 maps to 52.
    /// </summary>
    private static Spline DefaultElevation() => new Spline(
    [
        (-1f, -150f), (-0.55f, -90f), (-0.25f, -34f), (-0.08f, -9f), (0f, 0f),
        (0.06f, 3.5f), (0.28f, 22f), (0.6f, 52f), (1f, 86f),
    ]);

    /// <summary>
    /// Every property besides Elevation keeps its initializer value, and Read uses this object as
    /// its source of fallbacks.
    /// </summary>
    internal static LandArchetype Builtin() => new LandArchetype { Elevation = DefaultElevation() };
}
