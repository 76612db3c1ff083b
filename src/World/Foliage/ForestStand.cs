using System;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// What the forest is like at one point.
/// </summary>
/// <param name="Wood">0 where nothing grows, 1 deep in the wood.</param>
/// <param name="Cover">How thickly trees grow, from 0.03 to 4.6.</param>
/// <param name="Age">0 to 1.</param>
/// <param name="Mix">0 to 1.</param>
/// <param name="Blight">0 to 1.</param>
/// <param name="Thicket">0 to 1.</param>
/// <param name="Drift">0 to 1.</param>
/// <param name="Hue">0 to 1.</param>
/// <param name="Conifer">0 to 1.</param>
public readonly record struct Stand(
    float Wood, float Cover, float Age, float Mix, float Blight, float Thicket, float Drift, float Hue, float Conifer);

/// <summary>
/// How close together the forest grows, from one place to the next.
/// </summary>
/// <remarks>
/// <para>
/// <b>Wood</b> is where wood is at all: a broad noise and an edge noise,
/// summed and smoothed between -0.26 and 0.08.
/// </para>
/// <para>
/// <b>Cover</b> runs from 0.03 to 4.6: the wood thinned by glades, or a copse
/// where that is thicker. Every other field is its own noise, mapped to 0..1.
/// </para>
/// </remarks>
public static class ForestStand
{
    public const float MaxCover = 4.6f;

    private const float MinCover = 0.03f;
    private const float WoodBroad = 820f;
    private const float WoodEdge = 260f;
    private const float GladeScale = 58f;
    private const float CopseScale = 96f;
    private const float AgeScale = 270f;
    private const float MixScale = 210f;
    private const float BlightScale = 120f;
    private const float ThicketScale = 34f;
    private const float DriftScale = 46f;
    private const float HueScale = 360f;
    private const float ConiferScale = 300f;

    /// <summary>
    /// The seeds last derived, so that asking again for the same world does
    /// not derive every salt again.
    /// </summary>
    static volatile Cached _cached;

    public static Seeds SeedsFor(WorldSeed seed)
    {
        var cached = _cached;
        // Only one world is kept, so switching back and forth between two seeds derives every salt
        // again each time.
        if (cached is null || cached.Value != seed.Value)
        {
            // Two threads racing here derive the same seeds, so whichever write wins is correct.
            _cached = cached = new Cached(seed.Value, new Seeds(seed));
        }
        return cached.Seeds;
    }

    /// <summary>
    /// How thickly trees grow at (x, z), in metres.
    /// </summary>
    /// <param name="seeds">from <see cref="SeedsFor"/></param>
    /// <param name="wood">0 where nothing grows, 1 deep in the wood</param>
    public static float CoverAt(in Seeds seeds, float x, float z, out float wood)
    {
        var heath = TerrainNoise.Simplex(seeds.WoodBroad, x / WoodBroad, z / WoodBroad) * 0.8f
            + TerrainNoise.Simplex(seeds.WoodEdge, x / WoodEdge, z / WoodEdge) * 0.36f;
        // Halfway between the limits (-0.09) gives 0.5.
        wood = Smooth01(-0.26f, 0.08f, heath);
        // Glades never fall below 0.34, so they thin the wood but never clear it.
        var glades = 0.34f + 0.66f * Smooth01(-0.55f, 0.15f, TerrainNoise.Simplex(seeds.Glade, x / GladeScale, z / GladeScale));
        // Copses reach 0.5 at most, so a copse on open ground gives at most 0.03 + 4.57 * 0.5 =
        // 2.315.
        var copses = 0.5f * Smooth01(0.48f, 0.74f, TerrainNoise.Simplex(seeds.Copse, x / CopseScale, z / CopseScale));
        // Full wood with glades at 0.34 gives 0.03 + 4.57 * 0.34 ≈ 1.58; cover never drops below
        // 0.03.
        return MinCover + (MaxCover - MinCover) * MathF.Max(wood * glades, copses);
    }

    /// <summary>
    /// The whole stand at (x, z).
    /// </summary>
    public static Stand At(in Seeds seeds, float x, float z)
    {
        var cover = CoverAt(in seeds, x, z, out var wood);
        return new Stand(
            wood,
            Cover: cover,
            Age: Unit(seeds.Age, x, z, AgeScale, 1.25f),
            Mix: Unit(seeds.Mix, x, z, MixScale, 1.45f),
            Blight: Unit(seeds.Blight, x, z, BlightScale, 1.3f),
            Thicket: Unit(seeds.Thicket, x, z, ThicketScale, 1.5f),
            Drift: Unit(seeds.Drift, x, z, DriftScale, 1.6f),
            Hue: Unit(seeds.Hue, x, z, HueScale, 1.4f),
            Conifer: Unit(seeds.Conifer, x, z, ConiferScale, 1.5f));
    }

    /// <summary>
    /// What the understorey of the stand is drawn out of.
    /// </summary>
    /// <remarks>
    /// Only wood, cover, thicket and drift: the rest stay zero.
    /// </remarks>
    public static Stand UnderstoryAt(in Seeds seeds, float x, float z)
    {
        var cover = CoverAt(in seeds, x, z, out var wood);
        // Thicket and drift use the same salts and scales as At, so both agree at a point; change
        // them together.
        return new Stand(wood, cover, 0f, 0f, 0f,
            Unit(seeds.Thicket, x, z, ThicketScale, 1.5f),
            Unit(seeds.Drift, x, z, DriftScale, 1.6f), 0f, 0f);
    }

    public static Stand At(WorldSeed seed, float x, float z)
    {
        var seeds = SeedsFor(seed);
        return At(in seeds, x, z);
    }

    private static float Unit(int seed, float x, float z, float metres, float gain)
        => Math.Clamp(TerrainNoise.Simplex(seed, x / metres, z / metres) * gain * 0.5f + 0.5f, 0f, 1f);

    private static float Smooth01(float lo, float hi, float x)
    {
        // Callers must keep lo below hi; at a quarter of the way the curve gives 0.156.
        var raw = Math.Clamp((x - lo) / (hi - lo), 0f, 1f);
        return raw * raw * (3f - 2f * raw);
    }

    /// <summary>
    /// One salt per noise, derived once from the world's seed.
    /// </summary>
    public readonly struct Seeds(WorldSeed seed)
    {
        /// <summary>
        /// Each name picks a noise; renaming one changes that field in every existing world.
        /// </summary>
        public readonly int Conifer = seed.Derive("forest.conifer");
        public readonly int WoodBroad = seed.Derive("forest.wood.broad");
        public readonly int WoodEdge = seed.Derive("forest.wood.edge");
        public readonly int Glade = seed.Derive("forest.glade");
        public readonly int Copse = seed.Derive("forest.copse");
        public readonly int Age = seed.Derive("forest.age");
        public readonly int Mix = seed.Derive("forest.mix");
        public readonly int Blight = seed.Derive("forest.blight");
        public readonly int Thicket = seed.Derive("forest.thicket");
        public readonly int Drift = seed.Derive("forest.drift");
        public readonly int Hue = seed.Derive("forest.hue");
    }
    private sealed record Cached(int Value, Seeds Seeds);
}
