using System;
using System.Collections.Generic;
using Zalteno.Core.World.Gen.Features;

namespace Zalteno.Core.World.Gen;

/// <summary>
/// Everything the generator knows about the terrain: one composed height
/// field (shaped land plus staged features), the climate over it, and the
/// biome sample those produce. Pure value arithmetic, with no scene state, so
/// the same seed describes the same world on every machine.
/// <para>
/// Without a continent layout, height is the island field's continentalness
/// mapped through the land shaper. With one, it is the continent field's
/// height. The staged overlay then lands ponds, landmarks, rivers and
/// signature sites on their cells.
/// </para>
/// </summary>
public sealed class TerrainField
{
    /// <summary>The half-width of the cross that slopes are sampled over.</summary>
    public const float SlopeStep = 2f;

    /// <summary>The feature placement cell size.</summary>
    public const float FeatureCellSize = 512f;

    /// <summary>The highest base ground a seeded pond may sit on. It is also
    /// the reach handed to the feature grid.</summary>
    public const float FeatureMaxReach = 130f;

    /// <summary>The radius around the origin that may not be edited.</summary>
    public const float SpawnProtectRadius = 30f;

    readonly IslandField _islands;
    readonly ContinentField? _continents;
    readonly Lazy<PassageSites>? _passages;
    readonly Lazy<SignatureSites>? _signatures;
    readonly RegionField _regions;
    readonly ClimateField _climate;
    readonly LandShaper _shaper;
    readonly int _featureSeed;
    readonly Features.FeatureGrid _features;
    readonly Features.RiverNetwork _rivers;
    // The settlement network, built once at field construction.
    readonly Civil.SettlementNetwork _civil;

    // Airfield and camp sites, cached by the landmark code; empty when civil
    // construction is skipped.
    internal Landmarks.AirfieldSite[] AirfieldCache;
    internal Landmarks.CampSite[] CampCache;

    public TerrainField(WorldSeed seed, WorldPreset preset, bool civil = true,
        bool shareCivil = true)
    {
        Seed = seed;
        Preset = preset;
        _islands = new(seed, preset);
        _continents = preset.Layout == null ? null : new(seed, preset, preset.Layout);
        _passages = preset.Layout == null ? null
            : new Lazy<PassageSites>(() => new(preset.Layout, BaseHeight,
                FeatureCellSize));
        // Both site sets are lazy because their lambdas call BaseHeight. They resolve on first
        // read rather than here.
        _signatures = preset.Layout == null ? null
            : new Lazy<SignatureSites>(() => new(seed, preset.Layout,
                BaseHeight, FeatureCellSize));
        // The continent field reads the signature sites through the same
        // lazy cache as this field.
        if (_continents != null && _signatures != null)
            _continents.AttachSignatures(_signatures);
        _regions = new(seed, preset, _islands);
        _climate = new(seed, preset, _regions, _continents);
        _shaper = new(seed, preset);
        JitterSeed = seed.Derive("biome.jitter");
        _featureSeed = seed.Derive("features.sites");
        // Rivers are measured against BaseHeight, the ground before any staged feature.
        _rivers = new(seed.Derive("features.rivers"), preset.WorldRadius, BaseHeight);
        // Cells fill through PopulateFeatureCell, which reads only BaseHeight, so filling a cell
        // never reads the grid it is filling.
        _features = new(FeatureCellSize, FeatureMaxReach, PopulateFeatureCell);
        // The network receives this while the constructor is still running. Every field above is
        // set, but the camp and airfield caches are not.
        _civil = new(this, civil, shareCivil);

        // Without civil construction there are no camp or airfield sites.
        if (!civil)
        {
            CampCache = Array.Empty<Landmarks.CampSite>();
            AirfieldCache = Array.Empty<Landmarks.AirfieldSite>();
        }
    }

    public WorldSeed Seed { get; }
    public WorldPreset Preset { get; }
    /// <summary>The per-cell jitter stream the scene hands to <see
    /// cref="BiomeTable"/> for ground at this seed.</summary>
    public int JitterSeed { get; }
    public IslandField Islands => _islands;
    public RegionField Regions => _regions;

    /// <summary>The final terrain surface: the uncamped height with camp
    /// sites flattened in.</summary>
    public float Height(float x, float z) =>
        Landmarks.CampSites.Flatten(this, x, z, UncampedHeight(x, z));

    /// <summary>The height before camp sites flatten it: airfields applied
    /// over the pre-airfield height. The airfields are sited first, so that
    /// height holds their access roads.</summary>
    public float UncampedHeight(float x, float z) =>
        Landmarks.AirfieldSites.Flatten(Landmarks.AirfieldSites.Of(this), x, z, PreAirfieldHeight(x, z));

    /// <summary>The feature height with the settlement network's edits
    /// applied, before airfields grade it.</summary>
    public float PreAirfieldHeight(float x, float z) =>
        _civil.Apply(x, z, FeatureHeight(x, z));

    /// <summary>The slope in degrees over the uncamped height, sampled with
    /// the same cross as <see cref="SlopeDegrees"/>.</summary>
    public float UncampedSlopeDegrees(float x, float z)
    {
        var west = UncampedHeight(x - 2f, z);
        var east = UncampedHeight(x + 2f, z);
        var north = UncampedHeight(x, z - 2f);
        var south = UncampedHeight(x, z + 2f);
        // The cross spans 4 m. An east-west rise of 4 m gives atan(1) = 45°.
        return SlopeFromDeltas(east - west, south - north, 2f * SlopeStep);
    }

    /// <summary>Base terrain plus the staged features.</summary>
    public float FeatureHeight(float x, float z) =>
        _features.Apply(x, z, BaseHeight(x, z));

    /// <summary>The continental (or island) shape with the world edge
    /// applied: the ground that features are measured against.</summary>
    public float BaseHeight(float x, float z)
    {
        // Both branches pass through the world edge.
        if (_continents != null)
            return ApplyWorldEdge(x, z, _continents.Height(x, z));
        var continentalness = _islands.Continentalness(x, z,
            out var envelope, out var tilt);
        return ApplyWorldEdge(x, z,
            _shaper.Height(continentalness, x, z, envelope, tilt));
    }

    /// <summary>The staged features over this seed's grid.</summary>
    public Features.FeatureGrid Features => _features;

    /// <summary>The continent field, or null without a continent layout.</summary>
    public ContinentField? Continents => _continents;

    /// <summary>The seeded river network, populated per feature cell.</summary>
    public Features.RiverNetwork Rivers => _rivers;

    /// <summary>The authored signature sites (see <see cref="SignatureSites"/>),
    /// resolved lazily. Null without a continent layout.</summary>
    public SignatureSites? Signatures => _signatures?.Value;

    /// <summary>The settlement network.</summary>
    public Civil.SettlementNetwork? Civil => _civil;

    /// <summary>
    /// One sample at a world position: the height plus the climate at it.
    /// </summary>
    public TerrainSample Sample(float x, float z)
    {
        // The climate reads the final height, camps included.
        var height = Height(x, z);
        var (temperature, moisture) = _climate.At(x, z, height);
        return new(height, temperature, moisture);
    }

    /// <summary>Fills a width-by-depth grid of samples at a fixed step from
    /// the origin.</summary>
    public void SampleGrid(float originX, float originZ, float step,
        int width, int depth, Span<TerrainSample> into)
    {
        // Samples are row-major: (column, row) goes to row * width + column. into must hold at
        // least width * depth entries, or the span indexer throws.
        for (var row = 0; row < depth; row++)
        {
            var z = originZ + row * step;
            var offset = row * width;
            for (var column = 0; column < width; column++)
                into[offset + column] = Sample(originX + column * step, z);
        }
    }

    /// <summary>The slope at a position in degrees, sampled with a cross of
    /// ±<see cref="SlopeStep"/>.</summary>
    public float SlopeDegrees(float x, float z)
    {
        var west = Height(x - SlopeStep, z);
        var east = Height(x + SlopeStep, z);
        var north = Height(x, z - SlopeStep);
        var south = Height(x, z + SlopeStep);
        return SlopeFromDeltas(east - west, south - north, 2f * SlopeStep);
    }

    /// <summary>The slope in degrees of a rise of deltaX and deltaZ over a
    /// span.</summary>
    public static float SlopeFromDeltas(float deltaX, float deltaZ, float span)
    {
        // For example, deltas of 3 and 4 over a 4 m span give atan(5 / 4) ≈ 51.3°. span must be
        // positive.
        return MathF.Atan(MathF.Sqrt(deltaX * deltaX + deltaZ * deltaZ) / span) * (180f / MathF.PI);
    }

    /// <summary>Continentalness from the continent field, or from the island
    /// field when there is no continent layout.</summary>
    public float Continentalness(float x, float z)
    {
        if (_continents == null)
            return _islands.Continentalness(x, z);
        return _continents.Continentalness(x, z);
    }

    /// <summary>The authored passage sites, resolved lazily. Null without a
    /// continent layout.</summary>
    public PassageSites? Passages => _passages?.Value;

    /// <summary>Whether a position lies beneath the waterline.</summary>
    public bool IsUnderwater(float x, float z) => Height(x, z) < WorldPreset.SeaLevel;

    /// <summary>The water depth that the staged features paint at a
    /// position.</summary>
    public float WaterBed(float x, float z) => _features.WaterBed(x, z);

    /// <summary>
    /// <see cref="WaterBed"/> faded out over the first 1.6 m of base ground
    /// above sea level.
    /// </summary>
    public float PaintedWaterBed(float x, float z)
    {
        var bed = _features.WaterBed(x, z);
        if (bed <= 0f)
            return 0f;
        // The fade uses base ground, so staged features do not move it. Base at or below sea level
        // gives 0; 0.8 m above gives toward 0.5 and half the bed.
        var toward = Math.Clamp((BaseHeight(x, z) - WorldPreset.SeaLevel) / 1.6f,
            0f, 1f);
        // Hermite smoothstep (3t^2 - 2t^3): the blend enters and leaves flat.
        return bed * toward * toward * (3f - 2f * toward);
    }

    /// <summary>
    /// The biome of a position's climate on flat ground, without jitter.
    /// </summary>
    public BiomeTable.Biome ClimateBiome(float x, float z)
    {
        var sample = Sample(x, z);
        return BiomeTable.Classify(sample.Height, sample.Temperature,
            sample.Moisture, slopeDegrees: 0f, jitter: BiomeTable.Jitter.None);
    }

    /// <summary>The combined snow and tundra weight at a position on
    /// flat ground, without jitter.</summary>
    public float SnowBiomeWeight(float x, float z)
    {
        var sample = Sample(x, z);
        // The buffer must have a slot for every Biome index read below.
        Span<float> weights = stackalloc float[15];
        BiomeTable.Weights(sample.Height, sample.Temperature, sample.Moisture,
            slopeDegrees: 0f, BiomeTable.Jitter.None, weights);
        // The two weights are summed and capped at 1.
        return Math.Clamp(weights[(int)BiomeTable.Biome.Snow]
            + weights[(int)BiomeTable.Biome.Tundra], 0f, 1f);
    }

    /// <summary>The surface biome at a position: the climate classified on
    /// the local slope, with the seeded jitter applied.</summary>
    public BiomeTable.Biome SurfaceBiome(float x, float z)
    {
        var sample = Sample(x, z);
        return BiomeTable.Classify(sample.Height, sample.Temperature,
            sample.Moisture, SlopeDegrees(x, z),
            BiomeTable.Sample(JitterSeed, x, z));
    }

    /// <summary>Whether ground may be edited: outside the spawn radius, and
    /// not protected by a staged feature, a settlement road or an airfield.</summary>
    public bool IsEditable(float x, float z) =>
        x * x + z * z >= SpawnProtectRadius * SpawnProtectRadius
        && !_features.Protects(x, z)
        && !Civil.ProtectsRoad(x, z)
        && !Landmarks.AirfieldSites.Covers(this, x, z, margin: 0f);

    // Fills one feature cell with its passage pads, signature features,
    // seeded landmark, ponds and rivers.
    void PopulateFeatureCell(int cellX, int cellZ, List<Features.TerrainFeature> into)
    {
        var minX = cellX * FeatureCellSize;
        var minZ = cellZ * FeatureCellSize;
        // Only pads that claim the cell set this flag, and it suppresses only the seeded landmark.
        // Ponds and rivers are still placed.
        var signatured = false;

        // Authored passage sites land on their cells as outpost pads.
        if (_passages != null)
        {
            foreach (var site in _passages.Value.InCell(cellX, cellZ))
            {
                // Passage outposts always use a 40 m radius at the resolved pad height.
                into.Add(new Features.LandmarkFeature(
                    LandmarkKind.Outpost, site.X, site.Z,
                    40f, site.PadHeight));
                signatured = true;
            }
        }

        // Signature sites place their own features. A cell that holds a
        // landmark-carrying signature gets no seeded landmark.
        if (_signatures != null)
        {
            foreach (var site in _signatures.Value.InCell(cellX, cellZ))
            {
                switch (site.Kind)
                {
                    // Oasis and mire leave signatured unset, so their cells may still roll a
                    // seeded landmark.
                    case ContinentLayout.SignatureKind.Oasis:
                        // The basin is one pond feature with its seeded shape.
                        into.Add(new Features.PondFeature(
                            site.X, site.Z, site.Radius,
                            site.Height, site.RimHeight,
                            SignatureSites.ShapeFor(_featureSeed, site)));
                        break;
                    // The shore camp's radius is the rim radius clamped to 18-34 m, so a rim
                    // radius of 50 gives 34.
                    case ContinentLayout.SignatureKind.FrozenLake:
                        into.Add(new Features.PondFeature(
                            site.X, site.Z, site.Radius,
                            site.Height, site.RimHeight,
                            SignatureSites.ShapeFor(_featureSeed, site)));
                        // The shore camp: an outpost pad just above the water
                        // surface.
                        into.Add(new Features.LandmarkFeature(
                            LandmarkKind.Outpost, site.X, site.Z,
                            Math.Clamp(site.RimRadius, 18f, 34f),
                            site.WaterSurfaceY + 1.4f) { Spire = false });
                        signatured = true;
                        break;
                    // The pad radius is 32% of the site radius, clamped to 24-42 m. For example, a
                    // 100 m site gets 32 m.
                    case ContinentLayout.SignatureKind.StoneHenge:
                        // The ring marker on a clearing pad at the rim height.
                        into.Add(new Features.LandmarkFeature(
                            LandmarkKind.Clearing, site.X, site.Z,
                            Math.Clamp(site.Radius * 0.32f, 24f, 42f),
                            site.RimHeight) { Spire = false });
                        signatured = true;
                        break;
                    case ContinentLayout.SignatureKind.Meadow:
                        // A clearing pad with no tower: the flat plateau the
                        // scene lays its meadow floor on.
                        into.Add(new Features.LandmarkFeature(
                            LandmarkKind.Clearing, site.X, site.Z,
                            SignatureSites.PadRadius(site), site.RimHeight) { Spire = false });
                        signatured = true;
                        break;
                    // The pool is 2.4 m deep below the rim height. A 200 m site gets a 32 m pool,
                    // and a 100 m site is clamped up to 26 m.
                    case ContinentLayout.SignatureKind.Mire:
                        // The mire's pool: a shallow pond under the basin.
                        into.Add(new Features.PondFeature(
                            site.X, site.Z, SignatureSites.MirePoolRadius(site), SignatureSites.MirePoolDepth,
                            site.RimHeight, SignatureSites.ShapeFor(_featureSeed, site)));
                        break;
                    case ContinentLayout.SignatureKind.Cirque:
                        // A rim shelf pad at the rim height.
                        into.Add(new Features.LandmarkFeature(
                            LandmarkKind.Outpost, site.X, site.Z,
                            SignatureSites.PadRadius(site), site.RimHeight) { Spire = false });
                        signatured = true;
                        break;
                    // The pad is centered on PadX/PadZ, not the canyon center, with PadRadius's
                    // fixed 26 m.
                    case ContinentLayout.SignatureKind.Canyon:
                        // The hamlet pad, set back from the canyon's rim.
                        into.Add(new Features.LandmarkFeature(
                            LandmarkKind.Outpost, site.PadX, site.PadZ,
                            SignatureSites.PadRadius(site), site.RimHeight) { Spire = false });
                        signatured = true;
                        break;
                }
            }
        }

        // Features are added in this order: signature features, the seeded landmark, ponds, then
        // rivers.
        if (!signatured)
            TryPlaceLandmark(cellX, cellZ, minX, minZ, into);
        TryPlacePonds(cellX, cellZ, minX, minZ, into);
        _rivers.Populate(minX, minZ, FeatureCellSize, into);
    }

    void TryPlacePonds(int cellX, int cellZ, float minX, float minZ,
                       List<Features.TerrainFeature> into)
    {
        // Hash salts are 11 and 20/40/60/80 + slot for ponds, and 3-7 for the landmark. With at
        // most three ponds they never overlap. At an abundance of 1, a roll of 0.9 gives two
        // ponds; three need the scaled roll to reach 1.3.
        var roll = WorldSeed.ToUnit(WorldSeed.Hash(_featureSeed, cellX, cellZ, 11)) * Preset.PondAbundance;
        var count = roll < 0.55f ? 0 : roll < 0.88f ? 1 : roll < 1.3f ? 2 : 3;
        for (var slot = 0; slot < count; slot++)
        {
            // A center can fall anywhere in the cell, so a pond of up to 95 m can reach into
            // neighbouring cells.
            var px = minX + WorldSeed.ToUnit(WorldSeed.Hash(_featureSeed, cellX, cellZ, 20 + slot)) * FeatureCellSize;
            var pz = minZ + WorldSeed.ToUnit(WorldSeed.Hash(_featureSeed, cellX, cellZ, 40 + slot)) * FeatureCellSize;
            // The seeded pond radius: 26-95 m.
            var radius = WorldSeed.ToRange(WorldSeed.Hash(_featureSeed, cellX, cellZ, 60 + slot), 26f, 95f);

            // A pond needs dry ground at its center that is not too high.
            var ground = BaseHeight(px, pz);
            if (ground < 4f || ground > FeatureMaxReach)
                continue;

            // Sample the pond's shaped rim; too uneven a rim rejects it.
            var shape = new Features.PondShape(_featureSeed, cellX, cellZ, slot);
            float lowest = float.MaxValue, highest = float.MinValue;
            for (var i = 0; i < 16; i++)
            {
                var (dirX, dirZ) = PondShape.RingDirection(i);
                // Samples follow the shaped edge: the radius scaled by the shape's reach in each
                // direction.
                var reach = radius * shape.Reach(dirX, dirZ);
                var sample = BaseHeight(px + dirX * reach, pz + dirZ * reach);
                lowest = Math.Min(lowest, sample);
                highest = Math.Max(highest, sample);
            }
            if (highest - lowest > 5f)
                continue;

            // The seeded pond depth: 2.2-5.5 m below the lowest rim point.
            var shallowDepth = WorldSeed.ToRange(
                WorldSeed.Hash(_featureSeed, cellX, cellZ, 80 + slot), 2.2f, 5.5f);
            // The lowest rim sample becomes the pond's rim height.
            into.Add(new Features.PondFeature(px, pz, radius, shallowDepth, lowest, shape));
        }
    }

    void TryPlaceLandmark(int cellX, int cellZ, float minX, float minZ,
                          List<Features.TerrainFeature> into)
    {
        // About one in six cells carries a landmark: beacons instead of
        // clutter.
        if (WorldSeed.ToUnit(WorldSeed.Hash(_featureSeed, cellX, cellZ, 3)) >= 0.16f)
            return;

        var x = minX + WorldSeed.ToUnit(WorldSeed.Hash(_featureSeed, cellX, cellZ, 4)) * FeatureCellSize;
        var z = minZ + WorldSeed.ToUnit(WorldSeed.Hash(_featureSeed, cellX, cellZ, 5)) * FeatureCellSize;
        var radius = WorldSeed.ToRange(WorldSeed.Hash(_featureSeed, cellX, cellZ, 6), 26f, 52f);

        var ground = BaseHeight(x, z);
        // Too low (near the waterline) or too high for a landmark.
        if (ground < 3f || ground > 120f)
            return;

        // The center counts in the average, so the nine samples are divided by nine below.
        var average = ground;
        var lowest = ground;
        var highest = ground;
        for (var i = 0; i < 8; i++)
        {
            var (dirX, dirZ) = RingOffset(i);
            // Samples sit at 70% of the radius, so a 40 m landmark is sampled 28 m out.
            var sample = BaseHeight(x + dirX * radius * 0.7f, z + dirZ * radius * 0.7f);
            average += sample;
            lowest = MathF.Min(lowest, sample);
            highest = MathF.Max(highest, sample);
        }
        if (highest - lowest > 9f)
            return;

        // Rolls 0 and 1 pick Settlement and Outpost. Anything else falls through to Clearing.
        var kindRoll = WorldSeed.ToRange(WorldSeed.Hash(_featureSeed, cellX, cellZ, 7), 3);
        var kind = kindRoll switch
        {
            0 => LandmarkKind.Settlement,
            1 => LandmarkKind.Outpost,
            _ => LandmarkKind.Clearing
        };
        into.Add(new Features.LandmarkFeature(kind, x, z, radius, average / 9f)
        {
            // Spires only mark landmarks on worlds without a continent layout.
            Spire = _continents == null
        });
    }

    static (float X, float Z) RingOffset(int index)
    {
        // 1/√2, so the diagonal offsets have unit length.
        const float diagonal = 0.70710677f;
        return index switch
        {
            0 => (1f, 0f),
            1 => (diagonal, diagonal),
            2 => (0f, 1f),
            3 => (-diagonal, diagonal),
            4 => (-1f, 0f),
            5 => (-diagonal, -diagonal),
            6 => (0f, -1f),
            _ => (diagonal, -diagonal)
        };
    }

    // The spine's axis, in one place: the height passes and the climate read
    // the same wobbled center and band.
    internal static float SpineAxis(int spineSeed, WorldPreset preset, float z) =>
        preset.SpineX + TerrainNoise.Fbm(spineSeed, 0f, z, octaves: 3,
            frequency: 0.00012f, lacunarity: 2f, gain: 0.5f) * preset.SpineWobble;

    internal static float SpineBand(int spineSeed, WorldPreset preset,
        float x, float z, float widen = 1f)
    {
        // With a width of 300, the band is at full strength within 99 m of the axis and fades to 0
        // at 300 m. Along z it fades from SpineEnd - 300 to SpineEnd + 300. widen scales both.
        var width = preset.SpineWidth * widen;
        var toAxis = MathF.Abs(x - SpineAxis(spineSeed, preset, z));
        var across = 1f - TerrainNoise.SmoothStep(width * 0.33f, width, toAxis);
        var length = 1f - TerrainNoise.SmoothStep(
            preset.SpineEnd - width, preset.SpineEnd + width, z);
        return across * length;
    }

    // Beyond the preset's world radius the ground blends toward the ocean
    // floor over the edge falloff.
    float ApplyWorldEdge(float x, float z, float height)
    {
        // Inside the world radius the height is unchanged. At WorldRadius + EdgeFalloff and beyond
        // it is fully ocean floor.
        var distance = MathF.Sqrt(x * x + z * z);
        if (distance <= Preset.WorldRadius)
            return height;

        var blend = TerrainNoise.SmoothStep(Preset.WorldRadius,
            Preset.WorldRadius + Preset.EdgeFalloff, distance);
        return TerrainNoise.Lerp(height, Preset.OceanFloor, blend);
    }
}

public readonly record struct TerrainSample(float Height, float Temperature, float Moisture);
