using Godot;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.World.Weather;

/// <summary>
/// How loud each bed of nature sound is, 0 to 1: birds by day, crickets on a warm night, owls
/// in the night woods, frogs in the wet country, insects on a warm afternoon in the open and
/// gulls over a day beach. Rain, a gale, walls and height hush them.
/// </summary>
public static class NatureBeds
{
    /// <summary>The levels of the inland beds at one moment.</summary>
    public readonly record struct Levels(float Birds, float Crickets, float Owls, float Frogs, float Insects);

    /// <summary>
    /// The inland beds for the sun's altitude (degrees), the air (°C), rain (mm/h), wind (m/s),
    /// how enclosed the listener is (0 open to 1 indoors), the biome (null: no biome known, so
    /// only the birds and the crickets) and the listener's height above the ground.
    /// </summary>
    public static Levels Of(float sunAltitude, float temperatureC, float rainMmH, float windMs,
        float indoors, BiomeTable.Biome? biome, float heightAboveGround)
    {
        float day = Mathf.SmoothStep(-6f, 6f, sunAltitude);
        float night = 1f - day;
        // A proper night: owls wait for the sun well under the horizon.
        float deepNight = 1f - Mathf.SmoothStep(-12f, -4f, sunAltitude);
        // Birds and crickets hush from a drizzle and are silent by 1 mm/h.
        float dry = 1f - Mathf.SmoothStep(0.2f, 1f, rainMmH);
        // A gale drowns the small callers: silent past 16 m/s.
        float calm = 1f - Mathf.SmoothStep(8f, 16f, windMs);
        // Walls take 70% away.
        float walls = 1f - 0.7f * Mathf.Clamp(indoors, 0f, 1f);
        float near = GroundFade(heightAboveGround) * walls;

        float birds = day * dry * calm * Habitat(biome, BirdLands) * near;
        float crickets = night * Mathf.SmoothStep(8f, 14f, temperatureC) * dry * calm * Habitat(biome, CricketLands) * near;
        float owls = deepNight * calm * (biome is { } b1 && Treed(b1) ? 1f : 0f) * near;
        // Frogs call on a mild night in the wet country, and the rain only wakes them more.
        float frogs = night * Mathf.SmoothStep(6f, 12f, temperatureC)
            * (0.6f + 0.4f * Mathf.SmoothStep(0f, 3f, rainMmH))
            * (biome is BiomeTable.Biome.Swamp or BiomeTable.Biome.Rainforest ? 1f : 0f) * near;
        float insects = day * Mathf.SmoothStep(16f, 22f, temperatureC) * dry * calm
            * (biome is { } b2 && Open(b2) ? 1f : 0f) * near;
        return new Levels(birds, crickets, owls, frogs, insects);
    }

    /// <summary>
    /// Gulls over the shore: by day, by how near the coast is (0 inland to 1 on the beach), out
    /// of the rain and the gale, and only close to the ground.
    /// </summary>
    public static float Seabirds(float sunAltitude, float coast, float rainMmH, float windMs,
        float indoors, float heightAboveGround)
    {
        float day = Mathf.SmoothStep(-3f, 6f, sunAltitude);
        float dry = 1f - Mathf.SmoothStep(0.5f, 3f, rainMmH);
        float calm = 1f - Mathf.SmoothStep(12f, 20f, windMs);
        float walls = 1f - 0.7f * Mathf.Clamp(indoors, 0f, 1f);
        return day * Mathf.Clamp(coast, 0f, 1f) * dry * calm * walls * GroundFade(heightAboveGround);
    }

    /// <summary>
    /// Chirps a second for a cricket in air of <paramref name="temperatureC"/>: faster the warmer,
    /// about four at 16 °C, never under one.
    /// </summary>
    public static float ChirpRate(float temperatureC) => Mathf.Max(1f, (temperatureC - 4f) / 3f);

    /// <summary>
    /// How much of a ground-level bed reaches a listener this high: all of it to a treetop (15 m),
    /// none from 120 m up.
    /// </summary>
    public static float GroundFade(float heightAboveGround) =>
        1f - Mathf.SmoothStep(15f, 120f, heightAboveGround);

    private const int BirdLands = 0;
    private const int CricketLands = 1;

    /// <summary>1 where the biome keeps that bed (and where no biome is known), else 0.</summary>
    private static float Habitat(BiomeTable.Biome? biome, int bed) => biome switch
    {
        null => 1f,
        BiomeTable.Biome.Glacier or BiomeTable.Biome.Snow => 0f,
        BiomeTable.Biome.Tundra or BiomeTable.Biome.Volcanic when bed == CricketLands => 0f,
        _ => 1f,
    };

    private static bool Treed(BiomeTable.Biome biome) =>
        biome is BiomeTable.Biome.Forest or BiomeTable.Biome.Taiga or BiomeTable.Biome.Rainforest or BiomeTable.Biome.Swamp;

    private static bool Open(BiomeTable.Biome biome) =>
        biome is BiomeTable.Biome.Meadow or BiomeTable.Biome.Plains or BiomeTable.Biome.Grassland or BiomeTable.Biome.Savanna;
}
