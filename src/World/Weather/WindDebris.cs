using Godot;
using Zalteno.Core.World.Sky;
using Biome = Zalteno.Core.World.Gen.BiomeTable.Biome;

// A shared language for "the wind is doing something to things": fallen foliage
// skidding along the ground, petals leaving the trees, snow sliding off, needles
// shaken down - everything that makes a windy world LOOK windy.
//
// This file only DECIDES. The effects that show the debris read these numbers, so
// none of the "how hard is the wind and what would it do here" logic is written
// more than once.
namespace Zalteno.Core.World.Weather;

/// <summary>
/// Pure and stateless: every method maps its inputs straight to numbers and keeps nothing between
/// calls.
/// </summary>
public static class WindDebris
{
    /// <summary>Wind starts moving debris at a gentle breeze.</summary>
    public const float Onset = 4.2f;

    /// <summary>...and moves it at full strength from about a near gale.</summary>
    public const float Full = 16.5f;

    /// <summary>
    /// The three flavours of foliage a tree sheds - stated once so every debris visual
    /// agrees about what a leaf looks like: autumn is gold, rust and brown, summer is
    /// deep green, spring green with pale blossom, winter dry brown.
    /// </summary>
    public static (Color A, Color B, Color C) LeafPalette(Season season) => season switch
    {
        Season.Spring => (new Color(0.42f, 0.66f, 0.24f), new Color(0.55f, 0.74f, 0.30f), new Color(0.88f, 0.78f, 0.82f)),
        Season.Summer => (new Color(0.26f, 0.52f, 0.18f), new Color(0.38f, 0.58f, 0.22f), new Color(0.52f, 0.64f, 0.28f)),
        Season.Autumn => (new Color(0.82f, 0.54f, 0.14f), new Color(0.76f, 0.24f, 0.10f), new Color(0.60f, 0.38f, 0.16f)),
        _ => (new Color(0.48f, 0.42f, 0.32f), new Color(0.40f, 0.36f, 0.28f), new Color(0.54f, 0.48f, 0.36f)),
    };

    /// <summary>
    /// How fast LEAVES (and petals - same law, different stock) come off a canopy right
    /// now, in [0,1].
    ///
    /// Autumn sheds whenever the air is moving at all: a light breeze already takes a
    /// few leaves, and the fall grows as the wind rises; rain loads a wet canopy a little
    /// harder. Summer/spring trees shed only a small share of their stock.
    /// </summary>
    public static float CanopyFall(Season season, float windSpeed, float rainMmH)
    {
        // The share of foliage the season still has to lose; winter has none, so it returns 0
        // before any wind term is worked out.
        float stock = season switch
        {
            Season.Autumn => 1.0f,
            Season.Summer => 0.14f,
            Season.Spring => 0.18f,
            _ => 0f,
        };
        if (stock <= 0f) return 0f;
        // Only autumn gets a light-air term. It tops out at 0.07 by a wind of 3.5, below where
        // rate starts at 4.5. Example: wind 2 gives smoothstep about 0.42, so gust is about 0.029.
        float gust = season == Season.Autumn ? 0.07f * Mathf.SmoothStep(0.8f, 3.5f, windSpeed) : 0f;
        float rate = Mathf.SmoothStep(4.5f, 17.0f, windSpeed);
        float wet = 1.0f + 0.5f * Mathf.Clamp(rainMmH / 8f, 0f, 1f);
        // Max, not sum, so gust only matters while rate is still near zero. Autumn with heavy rain
        // can reach 1.5 here; the clamp holds it to 1.
        return Mathf.Clamp(Mathf.Max(gust * stock, rate * stock * wet), 0f, 1f);
    }

    /// <summary>
    /// How much the blossom is falling right now - the blossom stock taken from the
    /// season weights, scaled by the breeze (some blossom falls even without wind, more
    /// as it rises) and a rain bonus. Capped at 0.5.
    /// </summary>
    public static float PetalFall(Godot.Vector4 seasons, float windSpeed, float rainMmH)
    {
        // X plus a 0.12 share of Y. At 0.01 or below there is too little blossom, so it returns 0.
        float blossom = (float)(seasons.X + 0.12f * seasons.Y);
        if (blossom <= 0.01f) return 0f;
        // Runs from 0.3 in still air up to 0.65 from a wind of 9, so some petals fall even at zero
        // wind.
        float breeze = 0.3f + 0.35f * Mathf.SmoothStep(0.5f, 9f, windSpeed);
        float wet = 1.0f + 0.3f * Mathf.Clamp(rainMmH / 5f, 0f, 1f);
        // Full blossom, strong wind and heavy rain give 1 * 0.7 * 0.65 * 1.3, about 0.59, which
        // the cap holds to 0.5.
        return Mathf.Clamp(blossom * 0.7f * breeze * wet, 0f, 0.5f);
    }

    /// <summary>
    /// How much of a snow cover SLIDES off right now, in [0,1]: the cover's own amount,
    /// times whichever is stronger - thawing snow near or above freezing, or wind
    /// carrying it away.
    /// </summary>
    public static float SnowSlide(float snowCover, float temperatureC, float windSpeed)
    {
        // Cover below 0.12 counts as none and returns 0; from 0.45 on it counts in full.
        float cover = Mathf.SmoothStep(0.12f, 0.45f, snowCover);
        if (cover <= 0f) return 0f;
        float wet = 0.35f * Mathf.SmoothStep(-5f, 1.5f, temperatureC);
        float dry = 0.8f * Mathf.SmoothStep(4f, 13f, windSpeed);
        // The stronger of thaw (up to 0.35 from 1.5 degrees) or wind (up to 0.8 from 13); the two
        // are never added. With cover at most 1 the result tops out at 0.8.
        return Mathf.Clamp(cover * Mathf.Max(wet, dry), 0f, 1f);
    }

    /// <summary>
    /// How strongly a conifer sheds needles, in [0,1] - independent of the season (the
    /// caller gates on biome and season itself). Needles go once the wind properly gets
    /// into the canopy, and rain adds a little more.
    /// </summary>
    public static float NeedleFall(float windSpeed, float rainMmH)
    {
        float rate = Mathf.SmoothStep(6f, 18f, windSpeed);
        float wet = 1.0f + 0.4f * Mathf.Clamp(rainMmH / 8f, 0f, 1f);
        // Tops out at 0.6 * 1.4 = 0.84.
        return Mathf.Clamp(rate * 0.6f * wet, 0f, 1f);
    }

    /// <summary>
    /// What the wind makes of a biome RIGHT NOW: the overall amount, the weight of each
    /// kind of debris, and the three colours it is tinted with.
    /// </summary>
    public readonly record struct Profile(float Amount, float LeafWeight, float NeedleWeight, float GrassWeight,
        float PetalWeight, float CinderWeight, Color ColorA, Color ColorB, Color ColorC);

    /// <summary>
    /// The kind weights are relative and not normalised; only Amount is clamped to [0,1]. Each
    /// biome sums just some weights into mix, so a kind left out of mix never raises Amount.
    /// </summary>
    public static Profile Evaluate(Biome biome, Season season, float windSpeed, float snowCover, float wetness)
    {
        float intensity = Mathf.SmoothStep(Onset, Full, windSpeed);
        // Below Onset every field is zero, the colours included, not the season palette.
        if (intensity <= 0.001f) return default;

        // Full wetness cuts Amount by 30%.
        float damp = 1f - Mathf.Clamp(wetness, 0f, 1f) * 0.3f;
        // This is 1 for snow cover up to 0.15 and 0 from 0.65; it scales the ground-level kinds.
        float snowGate = 1f - Mathf.SmoothStep(0.15f, 0.65f, snowCover);

        // Leaves - the forest floor carpet, blown hardest in autumn and gone in winter.
        float leafAmount = season switch
        {
            Season.Spring => 0.55f,
            Season.Summer => 0.7f,
            Season.Autumn => 1.35f,
            Season.Winter => 0f,
            _ => 0.5f,
        };
        // Petals - heaviest in spring, fewer in summer, almost none in autumn.
        float petalAmount = season switch
        {
            Season.Spring => 1.25f,
            Season.Summer => 0.75f,
            Season.Autumn => 0.15f,
            Season.Winter => 0f,
            _ => 0.5f,
        };
        // Grass - loose stalks most of the year, only a little left above winter snow.
        float grassAmount = season switch
        {
            Season.Spring => 0.75f,
            Season.Summer => 1.0f,
            Season.Autumn => 0.9f,
            Season.Winter => 0.18f * snowGate,
            _ => 0.7f,
        };
        // The three-leaf palette - the SAME numbers the near tree uses (one definition:
        // LeafPalette) so a leaf that travels from canopy to ground never changes colour.
        var (leafA, leafB, leafC) = LeafPalette(season);

        // Biomes not listed fall to default and get an all-zero profile.
        switch (biome)
        {
            case Biome.Forest:
            case Biome.Rainforest:
                {
                    bool rain = biome == Biome.Rainforest;
                    // Rainforest keeps 0.25 leaves in winter, where Forest has 0. Snow trims the
                    // leaves by at most 10%.
                    float leaves = (rain && season == Season.Winter ? 0.25f : leafAmount) * (0.9f + 0.1f * snowGate);
                    float needles = rain ? 0.05f : 0.18f;
                    float grass = 0.22f * grassAmount * snowGate;
                    float petals = 0.25f * petalAmount * snowGate;
                    // Cinder is carried as a weight only; it is not part of mix.
                    float cinder = season == Season.Winter ? 0.25f : 0.06f;
                    // Autumn forest without snow sums to about 1.77, so mix is about 1.50 and
                    // Amount is already 1 once intensity passes about 0.67.
                    float mix = (leaves + needles + grass + petals) * 0.85f;
                    return new Profile(Mathf.Clamp(intensity * mix * damp, 0f, 1f),
                        leaves, needles, grass, petals, cinder, leafA, leafB, leafC);
                }
            case Biome.Meadow:
                {
                    float leaves = 0.45f * leafAmount;
                    float grass = 0.55f * grassAmount * snowGate;
                    float petals = 0.85f * petalAmount * snowGate;
                    float mix = (leaves + grass + petals) * 0.78f;
                    // Wildflower petals joining the scurry in spring
                    Color petalA = season == Season.Spring ? new Color(0.92f, 0.85f, 0.42f) : leafA;
                    Color petalB = season == Season.Spring ? new Color(0.90f, 0.72f, 0.80f) : leafB;
                    // A meadow's standing greens as the third tint
                    Color dustyC = new Color(0.38f, 0.6f, 0.22f);
                    // The fixed 0.04 needle and cinder weights stay out of mix.
                    return new Profile(Mathf.Clamp(intensity * mix * damp, 0f, 1f),
                        leaves, 0.04f, grass, petals, 0.04f, petalA, petalB, dustyC);
                }
            case Biome.Plains:
            case Biome.Grassland:
                {
                    float leaves = 0.22f * leafAmount;
                    float grass = 0.85f * grassAmount * snowGate;
                    float petals = 0.35f * petalAmount * snowGate;
                    float mix = (leaves + grass + petals) * 0.75f;
                    // Autumn grassland bleeds leaf colour into the scurry; other seasons dry straw
                    Color straw = new Color(0.68f, 0.62f, 0.32f);
                    Color greenDry = new Color(0.42f, 0.56f, 0.24f);
                    // Only autumn takes leaf A as the first tint. The third tint is always leaf B,
                    // so winter gets the dry-brown palette.
                    return new Profile(Mathf.Clamp(intensity * mix * damp, 0f, 1f),
                        leaves, 0.05f, grass, petals, 0.05f,
                        season == Season.Autumn ? leafA : greenDry, straw, leafB);
                }
            case Biome.Savanna:
                {
                    // Winter keeps 0.35 of the leaf weight here, where leafAmount itself is 0.
                    float leaves = 0.28f * (season == Season.Winter ? 0.35f : leafAmount);
                    // Grass ignores the season's grassAmount and depends on snow alone.
                    float grass = 0.9f * snowGate;
                    float mix = (leaves + grass) * 0.8f;
                    Color strawA = new Color(0.78f, 0.64f, 0.3f);
                    Color strawB = new Color(0.64f, 0.48f, 0.22f);
                    Color dryC = new Color(0.52f, 0.54f, 0.24f);
                    return new Profile(Mathf.Clamp(intensity * mix * damp, 0f, 1f),
                        leaves, 0.08f, grass, 0.1f * snowGate, 0.12f,
                        strawA, strawB, dryC);
                }
            case Biome.Taiga:
                {
                    // Taiga is conifer-forward everywhere: needles dominate the mix
                    float leaves = 0.18f * leafAmount;
                    // Needles do not fall with snow, so deep snow still leaves Amount at 0.85 *
                    // 0.72, about 0.61, times intensity and damp.
                    float needles = 0.85f;
                    float grass = 0.15f * grassAmount * snowGate;
                    float mix = (leaves + needles + grass) * 0.72f;
                    Color needleA = new Color(0.22f, 0.38f, 0.2f);
                    Color needleB = new Color(0.36f, 0.44f, 0.24f);
                    Color woodyC = season == Season.Autumn ? leafA : new Color(0.42f, 0.32f, 0.22f);
                    return new Profile(Mathf.Clamp(intensity * mix * damp, 0f, 1f),
                        leaves, needles, grass, 0f, 0.18f, needleA, needleB, woodyC);
                }
            case Biome.Swamp:
                {
                    // A humid wood: leaf carpet plus grass plus an undergrowth bonus
                    float leaves = 0.32f * leafAmount;
                    float grass = 0.65f * grassAmount * snowGate;
                    // The fixed 0.18 keeps Amount above zero under full winter snow: 0.18 * 0.68,
                    // about 0.12, times intensity and damp.
                    float mix = (leaves + grass + 0.18f) * 0.68f;
                    Color muckA = new Color(0.36f, 0.44f, 0.22f);
                    Color muckB = new Color(0.46f, 0.38f, 0.22f);
                    Color mossC = season == Season.Autumn ? leafA : new Color(0.3f, 0.36f, 0.18f);
                    return new Profile(Mathf.Clamp(intensity * mix * damp, 0f, 1f),
                        leaves, 0.12f, grass, 0.05f, 0.22f, muckA, muckB, mossC);
                }
            case Biome.Tundra:
                {
                    float needles = 0.42f * snowGate;
                    float grass = 0.38f * grassAmount * snowGate;
                    float cinder = 0.3f * snowGate;
                    // Every term in mix carries snowGate, so full snow cover brings Amount to
                    // zero. The leaf weight is not in mix.
                    float mix = (needles + grass + cinder) * 0.55f;
                    Color straw = new Color(0.54f, 0.46f, 0.32f);
                    Color dryD = new Color(0.42f, 0.44f, 0.28f);
                    Color woody = new Color(0.62f, 0.38f, 0.24f);
                    return new Profile(Mathf.Clamp(intensity * mix * damp, 0f, 1f),
                        0.08f * leafAmount * snowGate, needles, grass, 0f, cinder, straw, dryD, woody);
                }
            case Biome.Beach:
            case Biome.Desert:
                // No leaves or petals on open sand - the wind moves the sand itself.
                {
                    float grass = 0.35f * snowGate;
                    float cinder = 0.45f * snowGate;
                    // The 0.15 needle weight passed below is not part of mix.
                    float mix = (grass + cinder) * 0.45f;
                    Color sand = new Color(0.76f, 0.66f, 0.44f);
                    Color faintSand = new Color(0.64f, 0.52f, 0.34f);
                    Color crest = new Color(0.82f, 0.72f, 0.52f);
                    return new Profile(Mathf.Clamp(intensity * mix * damp, 0f, 1f),
                        0f, 0.15f * snowGate, grass, 0f, cinder, sand, faintSand, crest);
                }
            case Biome.Volcanic:
                {
                    // Cinders only - no foliage at all on the rock
                    float cinder = 1.0f;
                    float mix = 0.75f * cinder;
                    Color cinderA = new Color(0.26f, 0.24f, 0.22f);
                    Color cinderB = new Color(0.42f, 0.36f, 0.32f);
                    Color emberSpark = new Color(0.88f, 0.42f, 0.14f);
                    // No damp or snowGate here, so rain and snow never change Amount, which peaks
                    // at 0.75.
                    return new Profile(Mathf.Clamp(intensity * mix, 0f, 1f),
                        0f, 0f, 0f, 0f, cinder, cinderA, cinderB, emberSpark);
                }
            default:
                return default;
        }
    }
}
