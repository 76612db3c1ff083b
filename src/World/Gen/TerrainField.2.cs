using System;
using MathF = System.MathF;
using System.Collections.Generic;
using Zalteno.Core.World.Gen.Features;

namespace Zalteno.Core.World.Gen;

/// <summary>
/// The composite terrain heightfield.
/// The stage chain is continentalness -> elevation -> relief noise -> world edge, and every stage is a pure function of (seed, preset,
/// position), so the terrain is a value that can be sampled anywhere.
/// </summary>
public sealed class TerrainField
{
    /// A voxel is half a metre across, so slope has to be measured over more than one of them or every hillside speckles.
    public const float SlopeStep = 2f;
    /// <summary>
    /// The reach must cover the widest feature, since a column only consults cells within this
    /// distance.
    /// </summary>
    public const float FeatureCellSize = 512f;
    public const float FeatureMaxReach = 130f;

    public const float SpawnProtectRadius = 30f;

    private readonly IslandField _islands;
    private readonly ClimateField _climate;
    private readonly Spline _elevation;

    private readonly int _hillSeed;
    private readonly int _mountainSeed;
    private readonly int _ruggedSeed;
    private readonly int _seabedSeed;
    private readonly int _detailSeed;
    private readonly int _featureSeed;

    private readonly FeatureGrid _features;
    private readonly RiverNetwork _rivers;

    public TerrainField(WorldSeed seed, WorldPreset preset)
    {
        Seed = seed;
        Preset = preset;
        _islands = new IslandField(seed, preset);
        _climate = new ClimateField(seed, preset);
        _elevation = preset.Elevation;
        _hillSeed = seed.Derive("relief.hills");
        _mountainSeed = seed.Derive("relief.mountains");
        _ruggedSeed = seed.Derive("relief.rugged");
        _seabedSeed = seed.Derive("relief.seabed");
        _detailSeed = seed.Derive("relief.detail");
        JitterSeed = seed.Derive("biome.jitter");
        _featureSeed = seed.Derive("features.sites");
        // The river network samples the base height, never Height, so it never reads back the features it places.
        _rivers = new RiverNetwork(seed.Derive("features.rivers"), preset.WorldRadius, BaseHeight);
        // Cells are filled on demand through PopulateFeatureCell, so placement has to depend only
        // on the cell coordinates and the seed.
        _features = new FeatureGrid(FeatureCellSize, FeatureMaxReach, PopulateFeatureCell);
    }

    public WorldSeed Seed { get; }
    public WorldPreset Preset { get; }
    public int JitterSeed { get; }
    public IslandField Islands => _islands;

    /// <summary>
    /// The ground height at a column, in metres above the origin: the base terrain with the placed features applied.
    /// This is the function everything else composes.
    /// </summary>
    public float Height(float x, float z) => _features.Apply(x, z, BaseHeight(x, z));

    public float BaseHeight(float x, float z) => BaseHeightFrom(_islands.Continentalness(x, z), x, z);

    public FeatureGrid Features => _features;
    public RiverNetwork Rivers => _rivers;

    /// The ground height of the column plus the temperature and moisture at it.
    public TerrainSample Sample(float x, float z)
    {
        float height = Height(x, z);
        return new TerrainSample(height, _climate.Temperature(x, z, height), _climate.Moisture(x, z));
    }

    /// Fills <paramref name="into"/> with a width by depth grid of samples at origin + step * index, row major from the minimum corner.
    public void SampleGrid(float originX, float originZ, float step, int width, int depth, Span<TerrainSample> into)
    {
        for (int row = 0; row < depth; row++)
        {
            float z = originZ + row * step;
            int offset = row * width;
            for (int column = 0; column < width; column++)
                into[offset + column] = Sample(originX + column * step, z);
        }
    }

    /// The local steepness at a column, in degrees above level: 0 on a flat plain, 90 on a cliff. Sampled over <see cref="SlopeStep"/>.
    public float SlopeDegrees(float x, float z)
    {
        float westHeight = Height(x - SlopeStep, z);
        float eastHeight = Height(x + SlopeStep, z);
        float southHeight = Height(x, z - SlopeStep);
        float northHeight = Height(x, z + SlopeStep);
        // Both deltas span twice the step, so a rise of 4 m over the 4 m span gives atan(1), which
        // is 45 degrees.
        return SlopeFromDeltas(eastHeight - westHeight, northHeight - southHeight, 2f * SlopeStep);
    }

    /// The angle above level, in degrees, of a slope with the given rises over the given span.
    public static float SlopeFromDeltas(float deltaX, float deltaZ, float span) =>
        MathF.Atan(MathF.Sqrt(deltaX * deltaX + deltaZ * deltaZ) / span) * (180f / MathF.PI);

    /// Every column's continentalness, which decides land against ocean.
    public float Continentalness(float x, float z) => _islands.Continentalness(x, z);

    public bool IsUnderwater(float x, float z) => Height(x, z) < 0f;

    /// The biome from the climate alone. The terrain field only reads the climate table, and does not
    /// look at the ground beneath it.
    public BiomeTable.Biome ClimateBiome(float x, float z)
    {
        TerrainSample sample = Sample(x, z);
        // Slope zero and no jitter give the pure climate answer, so nearby columns never scatter
        // across a boundary.
        return BiomeTable.Classify(sample.Height, sample.Temperature, sample.Moisture, 0f, BiomeTable.Jitter.None);
    }

    /// <summary>
    /// The biome a column actually wears: its climate, classified together with the slope of the local ground and the boundary scatter.
    /// </summary>
    public BiomeTable.Biome SurfaceBiome(float x, float z)
    {
        TerrainSample sample = Sample(x, z);
        return BiomeTable.Classify(
            sample.Height, sample.Temperature, sample.Moisture,
            SlopeDegrees(x, z), BiomeTable.Sample(JitterSeed, x, z));
    }

    /// Whether an edit may reach a column: not inside the spawn radius and not on ground a placed feature protects.
    public bool IsEditable(float x, float z) =>
        x * x + z * z >= SpawnProtectRadius * SpawnProtectRadius && !_features.Protects(x, z);

    // --- The placed features -------------------------------------------------------------------------------------------------

    /// Places the features of one cell: at most one landmark, up to two ponds, then the rivers crossing it.
    private void PopulateFeatureCell(int cellX, int cellZ, List<TerrainFeature> into)
    {
        float minX = cellX * FeatureCellSize;
        float minZ = cellZ * FeatureCellSize;
        // The landmark is placed before the ponds, so it comes first in the list the grid
        // receives.
        TryPlaceLandmark(cellX, cellZ, minX, minZ, into);
        TryPlacePonds(cellX, cellZ, minX, minZ, into);
        // Sites sample the base terrain, so nothing ever samples a feature's result: features never feed one another.
        _rivers.Populate(minX, minZ, FeatureCellSize, into);
    }

    private void TryPlacePonds(int cellX, int cellZ, float minX, float minZ, List<TerrainFeature> into)
    {
        // Each hash salt (11, 20+, 40+, 60+, 80+) draws an independent value for the same cell, so
        // changing a salt reshuffles only that property.
        float occupied = WorldSeed.ToUnit(WorldSeed.Hash(_featureSeed, cellX, cellZ, 11));
        // 55% of cells get no pond, 33% one and 12% two.
        int count = occupied < 0.55f ? 0 : occupied < 0.88f ? 1 : 2;
        for (int slot = 0; slot < count; slot++)
        {
            float x = minX + WorldSeed.ToUnit(WorldSeed.Hash(_featureSeed, cellX, cellZ, 20 + slot)) * FeatureCellSize;
            float z = minZ + WorldSeed.ToUnit(WorldSeed.Hash(_featureSeed, cellX, cellZ, 40 + slot)) * FeatureCellSize;
            // A 95 m radius plus an 8-spoke rim still stays under the 130 m feature reach.
            float radius = WorldSeed.ToRange(WorldSeed.Hash(_featureSeed, cellX, cellZ, 60 + slot), 26f, 95f);

            float middle = BaseHeight(x, z);
            // Only on land clearly above the sea and below the feature reach.
            if (middle < 4f || middle > FeatureMaxReach) continue;

            float rimHighest = float.MinValue;
            float rimLowest = float.MaxValue;
            // Eight spokes at 45 degrees sample the rim at the full radius; the lowest rim height
            // becomes the water level, so the pond never spills.
            for (int spoke = 0; spoke < 8; spoke++)
            {
                var (cos, sin) = RingOffset(spoke);
                float height = BaseHeight(x + cos * radius, z + sin * radius);
                rimLowest = MathF.Min(rimLowest, height);
                rimHighest = MathF.Max(rimHighest, height);
            }
            // Flat ground only: a pond on a slope either spills out of its own rim or stands like a well with two damp toes.
            if (rimHighest - rimLowest > 5f) continue;

            float depth = WorldSeed.ToRange(WorldSeed.Hash(_featureSeed, cellX, cellZ, 80 + slot), 2.2f, 5.5f);
            into.Add(new PondFeature(x, z, radius, depth, rimLowest));
        }
    }

    private void TryPlaceLandmark(int cellX, int cellZ, float minX, float minZ, List<TerrainFeature> into)
    {
        // Only about 16% of cells try for a landmark.
        if (WorldSeed.ToUnit(WorldSeed.Hash(_featureSeed, cellX, cellZ, 3)) >= 0.16f) return;

        float x = minX + WorldSeed.ToUnit(WorldSeed.Hash(_featureSeed, cellX, cellZ, 4)) * FeatureCellSize;
        float z = minZ + WorldSeed.ToUnit(WorldSeed.Hash(_featureSeed, cellX, cellZ, 5)) * FeatureCellSize;
        float reach = WorldSeed.ToRange(WorldSeed.Hash(_featureSeed, cellX, cellZ, 6), 26f, 52f);

        // Land that is clearly land: above the shore and below the high ground.
        float middle = BaseHeight(x, z);
        if (middle < 3f || middle > 120f) return;

        float sum = middle;
        float lowest = middle;
        float highest = middle;
        for (int spoke = 0; spoke < 8; spoke++)
        {
            var (cos, sin) = RingOffset(spoke);
            // Spokes at 0.7 of the reach sample the platform's footprint, not its outer edge.
            float height = BaseHeight(x + cos * reach * 0.7f, z + sin * reach * 0.7f);
            sum += height;
            lowest = MathF.Min(lowest, height);
            highest = MathF.Max(highest, height);
        }

        // Only on fairly level ground: a platform dug into a hillside reads as a bite taken out of the land.
        if (highest - lowest > 9f) return;

        LandmarkKind kind = WorldSeed.ToRange(WorldSeed.Hash(_featureSeed, cellX, cellZ, 7), 3) switch
        {
            0 => LandmarkKind.Settlement,
            1 => LandmarkKind.Outpost,
            _ => LandmarkKind.Clearing,
        };

        // The platform sits at the mean of the centre and the eight spokes, which is nine samples.
        into.Add(new LandmarkFeature(kind, x, z, reach, sum / 9f));
    }

    /// <summary>
    /// Unit vectors at 45-degree steps, starting east and turning counter-clockwise; any index of 7
    /// or more yields the last one.
    /// </summary>
    private static (float cos, float sin) RingOffset(int index) => index switch
    {
        0 => (1f, 0f),
        1 => (0.70710678f, 0.70710678f),
        2 => (0f, 1f),
        3 => (-0.70710678f, 0.70710678f),
        4 => (-1f, 0f),
        5 => (-0.70710678f, -0.70710678f),
        6 => (0f, -1f),
        _ => (0.70710678f, -0.70710678f),
    };

    private float BaseHeightFrom(float c, float x, float z)
    {
        float height = _elevation.At(c);
        // Positive continentalness counts as land and gets land relief; zero and below get the
        // seabed instead.
        if (c > 0f)
        {
            height += LandRelief(c, x, z);
        }
        else
        {
            // The seabed: gentle relief that fades in away from the coastline, so the shore itself stays smooth.
            float depth = 1f - TerrainNoise.SmoothStep(-0.35f, -0.02f, c);
            if (depth > 0f)
            {
                height += TerrainNoise.Fbm(_seabedSeed, x, z, 3, Preset.SeabedFrequency, 2f, 0.5f)
                          * Preset.SeabedRelief * depth;
            }
        }
        return ApplyWorldEdge(x, z, height);
    }

    private float LandRelief(float c, float x, float z)
    {
        // Mountains need the regional mask, otherwise one alpine valley would force its whole neighbourhood alpine.
        float region = TerrainNoise.SmoothStep(-0.30f, 0.55f,
            TerrainNoise.Fbm(_ruggedSeed, x, z, 2, Preset.RuggedFrequency, 2f, 0.5f));
        // No hills at the waterline: a bank wants to read flat.
        float shore = TerrainNoise.SmoothStep(0.02f, 0.14f, c);

        float hills = TerrainNoise.ErodedFbm(_hillSeed, x, z,
                          Preset.HillOctaves, Preset.HillFrequency, 2f, 0.52f, Preset.HillDamping)
                      * Preset.HillAmplitude * (0.4f + 0.6f * region) * shore;

        // Mountains need both inland ground and a rugged region; the mask is zero near the shore
        // or in calm regions.
        var mountainMask = TerrainNoise.SmoothStep(0.05f, 0.62f, c)
                           * TerrainNoise.SmoothStep(0.12f, 0.82f, region);
        if (mountainMask > 0f)
        {
            float peaks = TerrainNoise.Swiss(_mountainSeed, x, z,
                Preset.MountainOctaves, Preset.MountainFrequency, 2f, 0.5f, Preset.MountainWarp);
            float above = 1f - Preset.MountainFloor;
            // Peaks below the floor are cut to zero and the remainder is rescaled to 0..1; a floor
            // of 1 or more gives no ridges at all.
            float ridge = above > 0f ? MathF.Max(0f, peaks - Preset.MountainFloor) / above : 0f;
            hills += ridge * mountainMask * Preset.MountainHeight;
        }

        // Ground texture scales with the relief below it: a flat plain or a flat beach stays flat enough to read as one,
        // while a mountain side is allowed a little life.
        float detail = TerrainNoise.Fbm(_detailSeed, x, z,
                           Preset.DetailOctaves, Preset.DetailFrequency, 2f, 0.5f)
                       * Preset.DetailAmplitude * (0.19f + 0.81f * TerrainNoise.SmoothStep(10f, 80f, hills)) * shore;

        return hills + detail;
    }

    /// Pulls every column past the playable radius down to the ocean floor over the edge falloff, so the world has a definite edge.
    private float ApplyWorldEdge(float x, float z, float height)
    {
        float radius = MathF.Sqrt(x * x + z * z);
        if (radius <= Preset.WorldRadius)
        {
            return height;
        }
        // The blend is 0 at the world radius and 1 at radius plus falloff, beyond which every
        // column sits on the ocean floor.
        float t = TerrainNoise.SmoothStep(Preset.WorldRadius, Preset.WorldRadius + Preset.EdgeFalloff, radius);
        return TerrainNoise.Lerp(height, Preset.OceanFloor, t);
    }
}
