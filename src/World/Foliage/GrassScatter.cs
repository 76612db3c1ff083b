using System;
using System.Buffers;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Foliage
{
    /// <summary>One tile's ground-cover instances, packed for a MultiMesh.</summary>
    /// <remarks>
    /// Twenty floats per instance: the 3x4 transform row-major, then the
    /// blade colour (r, g, b, vertex-colour scale), then the packed ground
    /// normal, the blade form with its per-blade fraction, stiffness and
    /// curve.
    /// </remarks>
    public sealed class GrassTileData
    {
        /// <summary>Twenty floats: twelve of transform, four of blade colour, four of blade data.</summary>
        public const int Stride = 20;

        /// <summary>
        /// A pooled rent can be longer than Count × Stride. Only Values holds placed instances.
        /// </summary>
        public required float[] Buffer { get; init; }
        public required int Count { get; init; }

        /// <summary>Vertical bounds of the placed instances — the AABB's source.</summary>
        public required float MinY { get; init; }
        /// <summary>
        /// MaxY includes the estimated blade top, not only the ground.
        /// </summary>
        public required float MaxY { get; init; }

        /// <summary>
        /// True when <see cref="Buffer"/> was rented from the shared pool —
        /// <see cref="Release"/> returns it.
        /// </summary>
        public bool Pooled { get; init; }

        public ReadOnlySpan<float> Values => Buffer.AsSpan(0, Count * Stride);

        public void Release()
        {
            // The flag stops a second Release from returning the same array to the pool twice.
            // Buffer must not be read after Release.
            if (Pooled && !_released) { _released = true; ArrayPool<float>.Shared.Return(Buffer); }
        }

        private bool _released;
    }

    /// <summary>
    /// A growable <c>float[]</c> feeding the grass pass, rented from the
    /// shared pool and doubled as it fills.
    /// </summary>
    internal struct PooledFloats
    {
        /// <summary>
        /// Rent can hand back a larger array than asked for, and it is not cleared.
        /// </summary>
        public PooledFloats(int capacity) => Items = ArrayPool<float>.Shared.Rent(capacity);

        public float[] Items;
        public int Length;

        public void Add(float value)
        {
            if (Length == Items.Length)
            {
                // Doubling keeps additions amortised. Only the first Length values are copied
                // before the old array goes back to the pool.
                var bigger = ArrayPool<float>.Shared.Rent(Items.Length * 2);
                Array.Copy(Items, bigger, Length);
                ArrayPool<float>.Shared.Return(Items);
                Items = bigger;
            }
            Items[Length++] = value;
        }
    }

    /// <summary>
    /// Places the world's GROUND COVER — the dense, continuous grass layer
    /// between the placed furniture.
    ///
    /// CELL-ANCHORED deterministic stipple (a jittered point per cell,
    /// ≤ <see cref="MaxPerCell"/>): tile-seamless by construction, and
    /// every spot keeps its own seeded facing, so the cells read as ground
    /// cover, not a planted row.
    /// </summary>
    public static class GrassScatter
    {
        /// <summary>Cap of blades per cell.</summary>
        private const int MaxPerCell = 16;

        /// <summary>How far the blended biome palette pulls the tint when no ground colour is given.</summary>
        private const float PaletteBlend = 0.78f;

        /// <summary>Instance ceiling for one tile.</summary>
        private const int HardCap = 60_000;

        // Spot HEIGHT — three noise layers (broad ~80 m waves, patches and
        // clumps), so blades within a clump sit at one height and the clump
        // edges ride the wave.
        private const float HeightBroadFrequency = 12.5f / 1000f;
        private const float HeightPatchFrequency = 55f / 1000f;
        private const float HeightClumpFrequency = 0.24f;
        private const float HeightBroadWeight = 0.5f;
        private const float HeightPatchWeight = 0.32f;
        private const float HeightClumpWeight = 0.18f;
        private const float HeightSpreadMin = 0.55f;
        private const float HeightSpreadMax = 1.4f;

        /// <summary>
        /// Its own hash stream on the world's seed for the three per-spot
        /// blade-height noise layers.
        /// </summary>
        private const int HeightStream = 18657;

        /// <summary>
        /// The first per-cell hash stream of the per-blade biome and form
        /// picks, kept clear of the streams each blade's placement uses.
        /// </summary>
        private const int PickStream = 84;

        /// <summary>The size and density of one ring's grass cells, and its blade mesh height.</summary>
        public readonly record struct Ring(float CellSize, float DensityScale, float MeshHeight);

        public static GrassTileData Build(
            TerrainSurface surface, Rect2 area, Ring ring, float qualityDensity,
            GroundColour ground, float deadwoodQuality = 1f, TreeLedger ledger = null)
        {
            // THE WORLD'S ONE SEED, straight off the map.
            int seed = surface.Field.Seed.Value;
            var deadwood = new DeadwoodSites.Footprints(DeadwoodSites.Collect(surface, area, deadwoodQuality, ledger));
            int jitterSeed = surface.Field.JitterSeed;

            // Three distinct hashes give the height layers independent noise.
            int broadSeed = (int)WorldSeed.Hash(seed, HeightStream, 0);
            int patchSeed = (int)WorldSeed.Hash(seed, HeightStream, 1);
            int clumpSeed = (int)WorldSeed.Hash(seed, HeightStream, 2);

            float cell = ring.CellSize;
            float cellArea = cell * cell;
            // Cells run over those whose centre lies in [Position, End), so abutting tiles share
            // no cell. For cell 2 and X from 0 to 64, cells run 0..31, and the next tile starts at
            // 32. Blades can still land up to half a cell outside the area.
            int firstX = Mathf.CeilToInt(area.Position.X / cell - 0.5);
            int lastX = Mathf.CeilToInt(area.End.X / cell - 0.5) - 1;
            int firstZ = Mathf.CeilToInt(area.Position.Y / cell - 0.5);
            int lastZ = Mathf.CeilToInt(area.End.Y / cell - 0.5) - 1;

            var values = new PooledFloats(4096);
            int count = 0;
            float minY = float.MaxValue;
            float maxY = float.MinValue;

            // One slot per biome, matching the 15 rows GrassProfiles walks.
            Span<float> weights = stackalloc float[15];
            Span<float> groundWeights = stackalloc float[15];

            for (int cz = firstZ; cz <= lastZ && count < HardCap; cz++)
            {
                for (int cx = firstX; cx <= lastX && count < HardCap; cx++)
                {
                    float u = (cx + 0.5f) * cell;
                    float v = (cz + 0.5f) * cell;

                    TerrainSample sample = surface.Sample(u, v);
                    // Central differences over ±2 m give a span of 4, which the slope and the
                    // normal both take.
                    float deltaX = surface.Height(u + 2f, v) - surface.Height(u - 2f, v);
                    float deltaZ = surface.Height(u, v + 2f) - surface.Height(u, v - 2f);
                    float slope = TerrainField.SlopeFromDeltas(deltaX, deltaZ, 4f);
                    float normal = PackGroundNormal(deltaX, deltaZ, 4f);

                    BiomeTable.Jitter jitter = BiomeTable.Sample(jitterSeed, u, v);
                    BiomeTable.Weights(sample.Height, sample.Temperature, sample.Moisture, slope, jitter, weights);
                    // Blend's scale and pull outputs are not used here. Each blade takes its own
                    // profile further down.
                    var (density, _, _, tint, _) = GrassProfiles.Blend(weights, sample.Height, slope);

                    // Everything that clears or thins the sward at this cell.
                    density *= 1f - surface.Field.Civil.Clearance(u, v, 0f, false);
                    float damage = surface.Overlay.DamageAt(u, v);
                    if (damage > 0f)
                        density *= 1f - Math.Clamp(damage, 0f, 1f);
                    if (FoliageClearings.Covers(u, v))
                        density = 0f;
                    // Once density is zero, the remaining lookups are skipped.
                    if (density > 0f)
                        density *= 1f - surface.Field.WaterBed(u, v);
                    if (density > 0f && MonolithSites.Covers(surface.Field, u, v, 0.4f))
                        density = 0f;
                    if (density > 0f)
                    {
                        density *= CampSites.GrassFactor(surface.Field, u, v);
                        density *= AirfieldSites.GrassFactor(surface.Field, u, v);
                    }

                    // The ground behind the blades: barren covers only count by their share.
                    for (int i = 0; i < 15; i++)
                    {
                        var biome = (BiomeTable.Biome)i;
                        // Barren covers still tint the ground the blades are pulled toward, but
                        // only at their share.
                        groundWeights[i] = GrassProfiles.For(biome).Grows
                            ? weights[i]
                            : weights[i] * BarrenGroundShare(biome);
                    }

                    // With no ground colour, this cell tint is the colour of every blade in the
                    // cell.
                    if (ground == null)
                    {
                        var (pr, pg, pb) = BiomeTable.BlendPalette(weights);
                        tint = (Mathf.Lerp(tint.R, pr, PaletteBlend),
                                Mathf.Lerp(tint.G, pg, PaletteBlend),
                                Mathf.Lerp(tint.B, pb, PaletteBlend));
                    }

                    // Expected blades per cell. Density 34 on a 1 m cell at full scale gives 34/14
                    // ≈ 2.43, so 2 blades and a third 43% of the time. The random rounding keeps
                    // the mean at the expected count.
                    float expected = density * cellArea * ring.DensityScale * qualityDensity / 14f;
                    if (expected <= 0f) continue;

                    int blades = (int)expected;
                    if (WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, 0)) < expected - blades)
                        blades++;
                    // The cap applies after rounding, so very dense cells flatten at MaxPerCell.
                    blades = Math.Min(blades, MaxPerCell);

                    for (int b = 0; b < blades && count < HardCap; b++)
                    {
                        // Blade b takes streams 4+5b..8+5b. Blade 15 ends at 83, so PickStream 84
                        // onward never collides with them.
                        int stream = 4 + b * 5;
                        uint hashX = WorldSeed.Hash(seed, cx, cz, stream);
                        uint hashZ = WorldSeed.Hash(seed, cx, cz, stream + 1);
                        uint hashAngle = WorldSeed.Hash(seed, cx, cz, stream + 2);
                        uint hashHeight = WorldSeed.Hash(seed, cx, cz, stream + 3);
                        uint hashWidth = WorldSeed.Hash(seed, cx, cz, stream + 4);

                        float px = (cx + WorldSeed.ToUnit(hashX)) * cell;
                        float pz = (cz + WorldSeed.ToUnit(hashZ)) * cell;

                        // Cell-level checks sample only the centre. These catch blades jittered
                        // into cleared footprints.
                        if (FoliageClearings.Covers(px, pz)
                            || CampSites.CoversCampFootprint(surface.Field, px, pz)
                            || AirfieldSites.OnTarmac(surface.Field, px, pz, 2.5f))
                            continue;
                        if (!deadwood.IsEmpty && deadwood.Covers(px, pz))
                            continue;

                        float y = surface.Height(px, pz);

                        // The layer weights sum to 1. Scaling by 0.85 and adding 0.5 centres the
                        // result before the clamp.
                        float heightNoise = Math.Clamp(
                            (TerrainNoise.Value(broadSeed, px * HeightBroadFrequency, pz * HeightBroadFrequency) * HeightBroadWeight
                             + TerrainNoise.Value(patchSeed, px * HeightPatchFrequency, pz * HeightPatchFrequency) * HeightPatchWeight
                             + TerrainNoise.Value(clumpSeed, px * HeightClumpFrequency, pz * HeightClumpFrequency) * HeightClumpWeight)
                            * 0.85f + 0.5f, 0f, 1f);
                        heightNoise = heightNoise * heightNoise * (3f - 2f * heightNoise);
                        float spread = Mathf.Lerp(HeightSpreadMin, HeightSpreadMax, heightNoise);

                        uint pickHash = WorldSeed.Hash(seed, cx, cz, PickStream + b * 2);
                        uint kindHash = WorldSeed.Hash(seed, cx, cz, PickStream + b * 2 + 1);
                        var bladeBiome = GrassProfiles.PickBiome(weights, seed, px, pz, WorldSeed.ToUnit(pickHash));
                        GrassProfile profile = GrassProfiles.For(bladeBiome);
                        GrassKind kind = GrassProfiles.PickKind(bladeBiome, seed, px, pz, WorldSeed.ToUnit(kindHash));
                        GrassShape shape = GrassProfiles.Shape(kind);

                        float angle = (float)(WorldSeed.ToUnit(hashAngle) * Math.Tau);
                        float bladeHeight = Mathf.Lerp(profile.ScaleMin, profile.ScaleMax, WorldSeed.ToUnit(hashHeight)) * spread * shape.Height;
                        float width = Mathf.Lerp(0.8f, 1.35f, WorldSeed.ToUnit(hashWidth)) * shape.Spread;
                        // The rows below are (cos·w, 0, sin·w, x), (0, h, 0, y) and (−sin·w, 0,
                        // cos·w, z): a yaw about Y, width on both horizontal axes, height on Y
                        // only.
                        float cos = Mathf.Cos(angle);
                        float sin = Mathf.Sin(angle);

                        // Transform, row-major.
                        values.Add(cos * width);
                        values.Add(0f);
                        values.Add(sin * width);
                        values.Add(px);
                        values.Add(0f);
                        values.Add(bladeHeight);
                        values.Add(0f);
                        values.Add(y);
                        values.Add(-sin * width);
                        values.Add(0f);
                        values.Add(cos * width);
                        values.Add(pz);

                        // A Grassland blade (0.30) at full spot dryness moves 30% of the way to
                        // straw.
                        float dry = GrassProfiles.DryAmount(bladeBiome) * GrassProfiles.Dryness(jitterSeed, px, pz);
                        (float R, float G, float B) driedTint = (
                            Mathf.Lerp(profile.Tint.R, GrassProfiles.Straw.R, dry),
                            Mathf.Lerp(profile.Tint.G, GrassProfiles.Straw.G, dry),
                            Mathf.Lerp(profile.Tint.B, GrassProfiles.Straw.B, dry));

                        // The dried tint reaches only the ground-colour path. The palette path
                        // keeps the cell tint.
                        var colour = ground != null
                            ? GrassProfiles.BladeColour(ground.Sample(groundWeights, px, pz), driedTint, profile.HuePull)
                            : tint;
                        // This reuses hashWidth, so the colour scale rises with blade width.
                        float scale = Mathf.Lerp(0.88f, 1.12f, WorldSeed.ToUnit(hashWidth));

                        // Blade colour, then blade data.
                        values.Add(Mathf.Clamp(colour.R, 0f, 1f));
                        values.Add(Mathf.Clamp(colour.G, 0f, 1f));
                        values.Add(Mathf.Clamp(colour.B, 0f, 1f));
                        values.Add(scale);
                        values.Add(normal);
                        // The kind sits in the integer part. The fraction is capped below 1 so it
                        // never rolls into the next kind.
                        values.Add((int)kind + MathF.Min(WorldSeed.ToUnit(hashAngle), 0.999f));
                        values.Add(Mathf.Lerp(shape.StiffMin, shape.StiffMax, WorldSeed.ToUnit(hashHeight)));
                        values.Add(Mathf.Lerp(shape.CurveMin, shape.CurveMax, WorldSeed.ToUnit(hashX)));
                        count++;

                        // The 1.15 margin sits above the mesh's scaled height.
                        float top = y + bladeHeight * ring.MeshHeight * 1.15f;
                        if (y < minY) minY = y;
                        if (top > maxY) maxY = top;
                    }
                }
            }

            // An empty tile gets zero bounds rather than the ±MaxValue seeds.
            if (count == 0)
            {
                minY = 0f;
                maxY = 0f;
            }

            // The buffer is rented, so the caller owns it until Release.
            return new GrassTileData
            {
                Buffer = values.Items,
                Pooled = true,
                Count = count,
                MinY = minY,
                MaxY = maxY,
            };
        }

        /// <summary>
        /// Beach counts at 0.15, other barren covers at 0.5.
        /// </summary>
        private static float BarrenGroundShare(BiomeTable.Biome biome) =>
            biome is BiomeTable.Biome.Beach
                ? 0.15f                // grass over wet sand reads pale
                : 0.5f;

        /// <summary>
        /// Packs the ground normal from two height deltas over a span into
        /// one float: the X component in 1/1023 steps in the integer part,
        /// the Z component in the fraction.
        /// </summary>
        private static float PackGroundNormal(float deltaX, float deltaZ, float span)
        {
            // The normal is (−sx, 1, −sz) normalised. Flat ground packs to 512 + 0.5 = 512.5.
            float sx = deltaX / span;
            float sz = deltaZ / span;
            float inv = 1f / MathF.Sqrt(sx * sx + 1f + sz * sz);
            float nx = -sx * inv;
            float nz = -sz * inv;
            float whole = MathF.Round(Math.Clamp(nx * 0.5f + 0.5f, 0f, 1f) * 1023f);
            // The cap stops the fraction reaching 1 and carrying into the X part.
            float fraction = Math.Clamp(nz * 0.5f + 0.5f, 0f, 0.998f);
            return whole + fraction;
        }
    }
}
