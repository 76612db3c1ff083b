using Godot;
using System;
using System.Collections.Generic;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// The forest's floor flora: heather, bilberry and lingonberry, sorrel, clover, tussock
/// grass, ferns and ivy. Each cell picks one kind from the biome weights, the canopy, and
/// the ground's moisture and slope.
///
/// Low, dense, vertex-coloured geometry and never a collider, drawn as prop tiles.
/// Deterministic: an identical world grows an identical carpet.
/// </summary>
public static class GroundCover
{
    public const float TileSize = 48;
    public const float Radius = 40f;
    public const float CellSize = 1.6f;
    /// <summary>Below this, the clumps sit too far apart to read as ground.</summary>
    public const float MinQuality = 0.6f;
    public const int HardCap = 2400;
    /// <summary>A rock face has nothing to root in.</summary>
    public const float MaxSlope = 38f;
    /// <summary>
    /// This must match the number of Kind values and of the slots that Suitability fills.
    /// </summary>
    public const int KindCount = 8;

    /// <summary>The atlas: four cells a row, four rows, 32 pixels each.</summary>
    const int QuadPx = 32;
    const int Quads = 4;
    static readonly Vector2 HeatherStem = GroundCover.Cell(0, 0);
    static readonly Vector2 HeatherBloom = GroundCover.Cell(1, 0);
    static readonly Vector2 BilberryLeaf = GroundCover.Cell(2, 0);
    static readonly Vector2 BilberryBerry = GroundCover.Cell(3, 0);
    static readonly Vector2 LingonLeaf = GroundCover.Cell(0, 1);
    static readonly Vector2 LingonBerry = GroundCover.Cell(1, 1);
    static readonly Vector2 SorrelLeaf = GroundCover.Cell(2, 1);
    static readonly Vector2 CloverLeaf = GroundCover.Cell(3, 1);
    static readonly Vector2 CloverHead = GroundCover.Cell(0, 2);
    static readonly Vector2 TussockGreen = GroundCover.Cell(1, 2);
    static readonly Vector2 TussockStraw = GroundCover.Cell(2, 2);
    static readonly Vector2 WoodyStem = GroundCover.Cell(3, 2);
    static readonly Vector2 IvyLeaf = GroundCover.Cell(0, 3);
    static readonly Vector2 IvyFlower = GroundCover.Cell(1, 3);
    static readonly Vector2 IvyRunner = GroundCover.Cell(2, 3);

    static Texture2D _palette;
    static readonly Mesh[] _meshes = new Mesh[(int)GroundCover.Kind.Ivy + 1];
    static Mesh _bilberryBare, _lingonberryBare;

    /// <summary>
    /// Kinds map to 31 to 38 in enum order. The bare berry meshes sit apart at 48 and 49.
    /// </summary>
    public static int MeshIndexOf(GroundCover.Kind kind) =>
        31 + (int)kind;

    /// <summary>
    /// Each entry is the centre UV of its atlas cell. Cell(1, 2) is (0.375, 0.625), and Texel maps
    /// it back with (int)(0.375 × 4) = 1.
    /// </summary>
    static Vector2 Cell(int column, int row) =>
        new((column + 0.5f) / GroundCover.Quads, (row + 0.5f) / GroundCover.Quads);

    /// <summary>The shared atlas every cover mesh reads its colours from.</summary>
    public static Texture2D Palette => GroundCover._palette ??= GroundCover.BuildPalette();

    public static Mesh MeshOf(int meshIndex)
    {
        if (meshIndex == 48)
        {
            return GroundCover._bilberryBare ??= GroundCover.BuildBilberry(false);
        }
        if (meshIndex == 49)
        {
            return GroundCover._lingonberryBare ??= GroundCover.BuildLingonberry(false);
        }

        int kind = meshIndex - 31;
        // The fern's mesh comes from PropMaterial and is never cached here, so its slot in _meshes
        // stays null and Reload leaves it alone.
        if (kind == (int)GroundCover.Kind.Fern)
        {
            return PropMaterial.MeshOf(13);
        }
        // Only 31 to 38, 48 and 49 are valid. Any other index falls outside _meshes. For valid
        // kinds, only Tussock reaches the default arm.
        return GroundCover._meshes[kind] ??= (GroundCover.Kind)kind switch
        {
            GroundCover.Kind.Heather => GroundCover.BuildHeather(),
            GroundCover.Kind.Bilberry => GroundCover.BuildBilberry(true),
            GroundCover.Kind.Lingonberry => GroundCover.BuildLingonberry(true),
            GroundCover.Kind.Sorrel => GroundCover.BuildSorrel(),
            GroundCover.Kind.Clover => GroundCover.BuildClover(),
            GroundCover.Kind.Ivy => GroundCover.BuildIvy(),
            _ => GroundCover.BuildTussock(),
        };
    }

    /// <summary>Drops the atlas and the meshes, so the next use builds them again.</summary>
    public static void Reload()
    {
        // The fern's mesh is left alone here because this class never caches it.
        GroundCover._palette = null;
        Array.Clear(GroundCover._meshes);
        GroundCover._bilberryBare = GroundCover._lingonberryBare = null;
    }

    /// <summary>
    /// How much of each kind of floor the ground here can carry: eight independent scores
    /// in <c>[0, 1]</c>, from the biome weights, the canopy's cover, the moisture and the
    /// slope.
    /// </summary>
    public static void Suitability(
        ReadOnlySpan<float> biomes, float wood, float moisture, float slope, Span<float> into)
    {
        // biomes must hold at least 13 weights. Build passes 15.
        float grass = biomes[6];
        float snow = biomes[3];
        float spruce = biomes[11];
        float pine = biomes[9];
        float birch = biomes[10];
        float valley = biomes[7];
        float peat = biomes[1];
        float dense = biomes[12];
        float rocky = biomes[2];
        float forest = biomes[8];
        float moor = biomes[5];
        float heath = biomes[4];

        // edge peaks at 1 where wood is 0.5 and falls to 0 under full canopy or in open ground.
        // For example, wood 0.25 gives 4 × 0.25 × 0.75 = 0.75.
        float bare = 1f - wood;
        float edge = 4f * wood * bare;
        // The value is 0 at moisture 0.6 and below and 1 at 0.85 and above. Midway, at 0.725, it
        // is 0.5.
        float wet = GroundCover.Smooth(0.6f, 0.85f, moisture);
        // shaded is 1 up to 18° and 0 from 32°.
        float shaded = 1f - GroundCover.Smooth(18f, 32f, slope);

        // Rock and snow take their share first on every hillside.
        float stone = rocky + snow;
        // Rock and snow summing to 1 or more leave nothing. Between 30° and MaxSlope the cover
        // fades to nothing.
        float mergeable = MathF.Max(0f, 1f - stone) * (1f - GroundCover.Smooth(30f, GroundCover.MaxSlope, slope));

        // Heather: open heath and peat, reaching into the thinner woods.
        into[0] = mergeable * (1f - 0.7f * wet)
                  * (heath * 1f + peat * 0.55f + moor * (0.25f + 0.55f * bare) + birch * 0.2f * bare
                     + pine * 0.15f * bare);
        // Bilberry sits under the trees.
        into[1] = mergeable * (0.25f + 0.75f * wood)
                  * (moor + grass * 0.55f + heath * 0.2f);
        // Lingonberry likes the forest's edge, where wood and open ground meet.
        into[2] = mergeable * (1f - 0.5f * wet) * (0.3f + 0.4f * wood + 0.6f * edge)
                  * (moor * 0.85f + heath * 0.5f + grass * 0.25f + peat * 0.15f);

        // Sorrel wants the canopy's shade; clover the open ground between.
        into[3] = mergeable * shaded * wood * wood
                  * (0.5f + 0.5f * GroundCover.Smooth(0.4f, 0.7f, moisture))
                  * (grass * 0.9f + valley * 0.7f + moor * 0.35f + forest * 0.3f);
        into[4] = mergeable * shaded * bare * bare
                  * (pine * 1f + birch * 0.75f + spruce * 0.7f + dense * 0.15f + grass * 0.2f);
        into[5] = mergeable * shaded * (0.15f + 0.85f * wet) * (1f - 0.5f * wood)
                  * (forest * 1f + heath * 0.45f + pine * 0.35f * wet + spruce * 0.2f * wet
                     + moor * 0.2f * wet);
        into[6] = mergeable * (0.1f + 0.9f * wood)
                  * (0.4f + 0.6f * GroundCover.Smooth(0.45f, 0.8f, moisture))
                  * (valley * 1f + grass * 0.6f + forest * 0.45f + moor * 0.35f);
        // Ivy runs along the forest's edge on damp ground.
        into[7] = mergeable * shaded * (0.25f + 0.75f * edge) * (0.35f + 0.65f * GroundCover.Smooth(0.4f, 0.75f, moisture))
                  * (grass * 0.8f + pine * 0.45f + birch * 0.3f + spruce * 0.25f + valley * 0.2f + forest * 0.15f);
    }

    /// <summary>What one cell's draw roll breaks on: regional drifts, not a uniform sow.
    /// Each kind reads its own coherent field, so a heather bank or a fern bed is one
    /// decision across its ground. Returns [0,1] where 1 is its strongest ground.</summary>
    public static float DriftOf(int seed, GroundCover.Kind kind, float x, float z)
    {
        // size is the noise's feature scale in metres. A larger value makes broader, single-kind
        // banks.
        float size = kind switch
        {
            GroundCover.Kind.Heather => 22f,
            GroundCover.Kind.Clover => 9f,
            GroundCover.Kind.Sorrel => 7f,
            GroundCover.Kind.Tussock => 11f,
            GroundCover.Kind.Ivy => 8f,
            _ => 14f,
        };
        // The per-kind seed offset gives each kind its own field, so different kinds' banks don't
        // line up.
        float noise = TerrainNoise.Simplex(seed + 7919 + (int)kind * 104729, x / size, z / size);
        // Noise at -0.15 or below reads 0, and 0.45 or above reads 1.
        return GroundCover.Smooth(-0.15f, 0.45f, noise);
    }

    /// <summary>A berry bush on the floor: its cover id, where it stands, its mesh and
    /// its scale.</summary>
    public readonly record struct BerryClump(long Id, Transform3D At, int MeshIndex, float Scale);

    /// <summary>
    /// Every berry bush within <paramref name="reach"/> of the point across the ground and
    /// within <paramref name="rise"/> of it in height, nearest first.
    /// </summary>
    public static void BerriesNear(
        TerrainSurface surface, Vector3 point, float reach, float rise,
        List<GroundCover.BerryClump> into)
    {
        // The list is reused, so it comes back empty when nothing is in reach.
        into.Clear();
        // Whole cells around the reach, so every clump that could be in range is grown.
        int minCellX = Mathf.FloorToInt(((float)point.X - reach) / GroundCover.CellSize);
        int minCellZ = Mathf.FloorToInt(((float)point.Z - reach) / GroundCover.CellSize);
        // For example, point.X 10 with reach 2 gives cells 5 to 7. The rect starts at 8.01 and is
        // 4.78 wide. Build floors 8.01 / 1.6 to 5 and rounds 4.78 / 1.6 to 3 columns, so it walks
        // the same cells.
        int maxCellX = Mathf.FloorToInt(((float)point.X + reach) / GroundCover.CellSize);
        int maxCellZ = Mathf.FloorToInt(((float)point.Z + reach) / GroundCover.CellSize);
        // Nudged a hair inside the cells, so the rounding lands on the same ones.
        var around = new Rect2(
            (minCellX * GroundCover.CellSize) + 0.01f,
            (minCellZ * GroundCover.CellSize) + 0.01f,
            ((maxCellX - minCellX + 1) * GroundCover.CellSize) - 0.02f,
            ((maxCellZ - minCellZ + 1) * GroundCover.CellSize) - 0.02f);
        // Grown at full density, then filtered down to the berry bushes in reach.
        var data = GroundCover.Build(surface, around, qualityDensity: 1f);
        float reachSquared = reach * reach;
        foreach (var group in data.Groups)
        {
            if (!PropMaterial.IsCoverBerry(group.MeshIndex))
            {
                continue;
            }
            for (int index = 0; index < group.Count; index++)
            {
                // Offsets 3, 7 and 11 hold the origin. Offsets 0 to 10, read down the rows,
                // rebuild the basis columns, and offset 16 holds the scale that Place wrote.
                int offset = index * 20;
                var at = new Vector3(
                    group.Buffer[offset + 3],
                    group.Buffer[offset + 7],
                    group.Buffer[offset + 11]);
                if (new Vector2(at.X - point.X, at.Z - point.Z).LengthSquared() > reachSquared
                    || Mathf.Abs((float)(at.Y - point.Y)) > rise)
                {
                    continue;
                }
                var basis = new Basis(
                    new Vector3(group.Buffer[offset], group.Buffer[offset + 4], group.Buffer[offset + 8]),
                    new Vector3(group.Buffer[offset + 1], group.Buffer[offset + 5], group.Buffer[offset + 9]),
                    new Vector3(group.Buffer[offset + 2], group.Buffer[offset + 6], group.Buffer[offset + 10]));
                into.Add(new GroundCover.BerryClump(
                    BushCuts.CoverIdAt((float)at.X, (float)at.Z), new Transform3D(basis, at),
                    group.MeshIndex, group.Buffer[offset + 16]));
            }
        }
        // List.Sort is unstable, so clumps at equal distance may come back in either order.
        into.Sort((a, b) =>
        {
            double aDistance = new Vector2(a.At.Origin.X - point.X, a.At.Origin.Z - point.Z)
                .LengthSquared();
            double bDistance = new Vector2(b.At.Origin.X - point.X, b.At.Origin.Z - point.Z)
                .LengthSquared();
            return aDistance.CompareTo(bDistance);
        });
    }

    static float Fraction(float value) => value - MathF.Floor(value);

    public static PropTileData Build(TerrainSurface surface, Rect2 area, float qualityDensity)
    {
        // BerriesNear always asks for density 1, so it is never turned away here.
        if (qualityDensity < GroundCover.MinQuality)
        {
            return PropTileData.Empty;
        }
        int seed = surface.Field.Seed.Value;
        int jitter = surface.Field.JitterSeed;
        ForestStand.Seeds stand = ForestStand.SeedsFor(surface.Field.Seed);
        TerrainField field = surface.Field;

        Span<float> weights = stackalloc float[15];
        Span<float> scores = stackalloc float[GroundCover.KindCount];
        int columns = Math.Max(1, Mathf.RoundToInt(area.Size.X / GroundCover.CellSize));
        int rows = Math.Max(1, Mathf.RoundToInt(area.Size.Y / GroundCover.CellSize));
        int firstX = Mathf.FloorToInt(area.Position.X / GroundCover.CellSize);
        int firstZ = Mathf.FloorToInt(area.Position.Y / GroundCover.CellSize);

        var lists = new Dictionary<int, List<float>>();
        var bounds = new Dictionary<int, (float Min, float Max)>();
        int kept = 0;

        // The cap is checked in both loops and the scan runs row by row, so a tile that hits 2400
        // clumps loses its later rows first.
        for (int z = 0; z < rows && kept < GroundCover.HardCap; z++)
        {
            int cz = firstZ + z;
            for (int x = 0; x < columns && kept < GroundCover.HardCap; x++)
            {
                int cx = firstX + x;
                // Jitter sampled before any gate, so a cell looks the same from every
                // quality tier and every side of the player - the clumps never jump
                // when the centre or the tier moves.
                float worldX = (cx + GroundCover.Unit(seed, cx, cz, 1100)) * GroundCover.CellSize;
                // The jitter keeps the clump inside its own cell: [cx × 1.6, (cx + 1) × 1.6).
                float worldZ = (cz + GroundCover.Unit(seed, cx, cz, 1101)) * GroundCover.CellSize;
                // Rect2.HasPoint includes the start edge and excludes the end. A clump jittered
                // over a tile border therefore belongs to exactly one of the two tiles. The
                // quality roll passes while its unit is below qualityDensity, so the cells kept at
                // a low tier are always a subset of those kept at a higher one.
                if (!area.HasPoint(new Vector2(worldX, worldZ))
                    || GroundCover.Unit(seed, cx, cz, 1102) >= qualityDensity
                    || field.WaterBed(worldX, worldZ) > 0f)
                {
                    continue;
                }
                float slope = surface.SlopeDegrees(worldX, worldZ);
                if (slope >= GroundCover.MaxSlope)
                {
                    continue;
                }
                TerrainSample sample = surface.Sample(worldX, worldZ);
                if (sample.Height < 0.4f)
                {
                    continue;
                }
                // Harvested ground stays bare.
                if (surface.Overlay.DamageAt(worldX, worldZ) > 0f)
                {
                    continue;
                }
                // A cleared floor stays bare too.
                if (FoliageClearings.Covers(worldX, worldZ))
                {
                    continue;
                }
                BiomeTable.Weights(
                    sample.Height, sample.Temperature, sample.Moisture, slope,
                    BiomeTable.Sample(jitter, worldX, worldZ), weights);
                // cover is the canopy's wood fraction, which Suitability reads as wood.
                ForestStand.CoverAt(in stand, worldX, worldZ, out float cover);
                GroundCover.Suitability(weights, cover, sample.Moisture, slope, scores);
                // One kind a ground: the strongest drifted score, scanned in kind order
                // for a stable pick.
                int pick = -1;
                float best = 0f;
                for (int kind = 0; kind < GroundCover.KindCount; kind++)
                {
                    if (scores[kind] <= 0.02f)
                    {
                        continue;
                    }
                    float driftScore = scores[kind]
                                       * GroundCover.DriftOf(seed, (GroundCover.Kind)kind, worldX, worldZ);
                    if (driftScore > best)
                    {
                        best = driftScore;
                        pick = kind;
                    }
                }
                // Thinned by how well the ground suits the winner.
                float density = Math.Min(0.9f, best * 2.4f);
                // For example, best 0.25 gives density 0.6. Any best from 0.375 up is capped at
                // 0.9, so even ideal ground leaves about one cell in ten empty. A pick of -1 means
                // no kind scored above 0.02.
                if (pick < 0 || GroundCover.Unit(seed, cx, cz, 1103) >= density)
                {
                    continue;
                }
                // Landmarks, camps and airfields keep their footprints clear, each with
                // its own margin.
                if (MonolithSites.Covers(field, worldX, worldZ, 1f)
                    || CampSites.Covers(field, worldX, worldZ, 0.5f)
                    || AirfieldSites.Covers(field, worldX, worldZ, 2f))
                {
                    continue;
                }
                // Settlements clear the ground around them; on the margin it thins by chance.
                float dead = field.Civil.Clearance(worldX, worldZ, 0.3f, true);
                // Full clearance always empties the cell. A partial clearance d empties it with
                // chance d.
                if (dead >= 1f
                    || (dead > 0f && dead > GroundCover.Unit(seed, cx, cz, 1106)))
                {
                    continue;
                }

                // A berry bush out of season, or one already picked, shows bare.
                bool bears = pick is >= (int)GroundCover.Kind.Bilberry
                             and <= (int)GroundCover.Kind.Lingonberry
                             && (!BerrySeason.Bears(
                                     (GroundCover.Kind)pick, GroundCover.Unit(seed, cx, cz, 1107),
                                     BerrySeason.LagOf(sample.Temperature))
                                 || BushCuts.IsCut(BushCuts.CoverIdAt(worldX, worldZ)));
                // Despite its name, bears is true when a bilberry or lingonberry is out of season
                // or already cut. It is passed on as picked, which swaps the clump to its bare
                // mesh.
                GroundCover.Place(
                    (GroundCover.Kind)pick, bears, surface,
                    worldX, worldZ, sample.Height,
                    GroundCover.Unit(seed, cx, cz, 1104),
                    GroundCover.Unit(seed, cx, cz, 1105),
                    lists, bounds);
                kept++;
            }
        }

        // A tile whose every cell was skipped returns the shared empty tile.
        if (kept == 0)
        {
            return PropTileData.Empty;
        }
        var groups = new List<PropGroup>(lists.Count);
        foreach ((int meshIndex, List<float> list) in lists)
        {
            (float min, float max) = bounds[meshIndex];
            groups.Add(new PropGroup
            {
                MeshIndex = meshIndex,
                Buffer = list.ToArray(),
                Count = list.Count / 20,
                MinY = min,
                MaxY = max,
            });
        }
        return new PropTileData { Groups = groups };
    }

    /// <summary>One clump: a scale from its kind's band, tipped with the ground, yawed,
    /// and written into its mesh's list.</summary>
    static void Place(
        GroundCover.Kind kind, bool picked, TerrainSurface surface, float x, float z, float ground,
        float yawUnit, float sizeUnit,
        Dictionary<int, List<float>> lists, Dictionary<int, (float Min, float Max)> bounds)
    {
        int meshIndex = GroundCover.MeshIndexOf(kind);
        if (picked)
        {
            meshIndex = PropMaterial.PickedOf(meshIndex);
        }
        (float minScale, float maxScale) = kind switch
        {
            GroundCover.Kind.Heather => (0.80f, 1.50f),
            GroundCover.Kind.Bilberry => (0.80f, 1.40f),
            GroundCover.Kind.Lingonberry => (0.80f, 1.50f),
            GroundCover.Kind.Sorrel => (0.80f, 1.30f),
            GroundCover.Kind.Clover => (0.80f, 1.40f),
            GroundCover.Kind.Tussock => (0.70f, 1.40f),
            GroundCover.Kind.Ivy => (0.80f, 1.50f),
            _ => (0.55f, 1.00f),
        };
        float scale = Mathf.Lerp(minScale, maxScale, sizeUnit);
        // Tipped by the ground's fall over half a metre each way.
        var drop = new Vector3(
            ground - surface.Height(x + 0.5f, z), 0.5f,
            ground - surface.Height(x, z + 0.5f));
        Vector3 squashed = drop.Normalized();
        Vector3 up = (Vector3.Up + squashed).Normalized();
        Basis basis = new Basis(new Quaternion(Vector3.Up, up))
            * new Basis(Vector3.Up, yawUnit * MathF.Tau)
            * Basis.FromScale(new Vector3(scale, scale, scale));
        // This is the tangent of the clump's tilt: sine over cosine, with the cosine floored at
        // 0.2. A 45° tip gives 1, which sinks the foot by 0.13 × scale.
        float vertical =
            MathF.Sqrt(MathF.Max(0f, 1f - (float)(up.Y * up.Y))) / MathF.Max((float)up.Y, 0.2f);
        // Sunk a little into the ground, deeper the steeper it tips.
        float foot = ground - (scale * (0.01f + 0.12f * vertical));
        // size and scale both come from sizeUnit, so a larger clump is also a larger stretch.
        float size = Mathf.Lerp(0.86f, 1.1f, sizeUnit);
        // Reusing the yaw roll keeps the lean tied to the same hash, so no new channel is needed.
        // The lean stays within ±0.05.
        float lean = (Fraction(yawUnit * 7f) - 0.5f) * 0.1f;
        float sx, sy, sz;
        // The fern's proportions are non-uniform and ignore lean. Its scale band, 0.55 to 1.0, is
        // also the smallest.
        if (kind == GroundCover.Kind.Fern)
        {
            // A fern keeps its own proportions and no lean.
            sx = 0.3f * size;
            sy = 0.68f * size;
            sz = 0.62f * size;
        }
        else
        {
            // One size, a little stretch one way and squeeze the other.
            sx = size * (1f + lean);
            sy = size;
            sz = size * (1f - lean);
        }

        if (!lists.TryGetValue(meshIndex, out var list))
        {
            list = new List<float>(512);
            lists[meshIndex] = list;
            // The bounds start inverted, so the first clump sets both ends.
            bounds[meshIndex] = (float.MaxValue, float.MinValue);
        }
        // Each clump is 20 floats. The first 12 are the basis rows, with the origin x, foot and z
        // in the fourth column. Then come sx, sy, sz and 1, then scale, sizeUnit, 0 and 0.
        // BerriesNear reads this layout back by offset, and PropGroup.Count divides by 20.
        list.Add((float)basis.Row0.X); list.Add((float)basis.Row0.Y); list.Add((float)basis.Row0.Z); list.Add(x);
        list.Add((float)basis.Row1.X); list.Add((float)basis.Row1.Y); list.Add((float)basis.Row1.Z); list.Add(foot);
        list.Add((float)basis.Row2.X); list.Add((float)basis.Row2.Y); list.Add((float)basis.Row2.Z); list.Add(z);
        list.Add(sx);
        list.Add(sy);
        list.Add(sz);
        list.Add(1f);
        // The clump's scale and size roll, then two channels left at zero.
        list.Add(scale);
        list.Add(sizeUnit);
        list.Add(0f);
        list.Add(0f);

        // Bounds widen by how far the tilt can reach.
        (float min, float max) = bounds[meshIndex];
        // extra is 0 on flat ground and grows as the clump tips.
        float extra = (float)(1.0 - up.Y);
        bounds[meshIndex] = (
            MathF.Min(min, foot - (scale * extra)),
            MathF.Max(max, foot + (scale * (PropMaterial.HeightOf(meshIndex) + extra))));
    }

    static float Smooth(float from, float to, float value)
    {
        float unit = Math.Clamp((value - from) / (to - from), 0f, 1f);
        return unit * unit * (3f - 2f * unit);
    }

    static float Unit(int seed, int x, int z, int channel) =>
        WorldSeed.ToUnit(WorldSeed.Hash(seed, x, z, channel));

    // ------------------------------------------------------------------ the palette

    static Texture2D BuildPalette()
    {
        // One RGBA8 atlas, a flat colour a cell.
        var image = Image.CreateEmpty(QuadPx * Quads, QuadPx * Quads, true, Image.Format.Rgba8);
        // The sixteenth cell, (3, 3), is never painted and keeps this fill.
        image.Fill(new Color(0.30f, 0.35f, 0.20f));

        // Heather: stem and bloom.
        GroundCover.Texel(GroundCover.HeatherStem, new Color(0.34f, 0.35f, 0.21f), ref image);
        GroundCover.Texel(GroundCover.HeatherBloom, new Color(0.55f, 0.33f, 0.50f), ref image);
        // Bilberry and lingonberry, leaf and berry each.
        GroundCover.Texel(GroundCover.BilberryLeaf, new Color(0.34f, 0.52f, 0.17f), ref image);
        GroundCover.Texel(GroundCover.BilberryBerry, new Color(0.17f, 0.19f, 0.33f), ref image);
        GroundCover.Texel(GroundCover.LingonLeaf, new Color(0.15f, 0.29f, 0.12f), ref image);
        GroundCover.Texel(GroundCover.LingonBerry, new Color(0.68f, 0.07f, 0.08f), ref image);
        // Sorrel, clover and its head; tussock's green and straw; the woody stem; ivy's
        // leaf, flower and runner.
        GroundCover.Texel(GroundCover.SorrelLeaf, new Color(0.46f, 0.62f, 0.30f), ref image);
        GroundCover.Texel(GroundCover.CloverLeaf, new Color(0.28f, 0.47f, 0.19f), ref image);
        GroundCover.Texel(GroundCover.CloverHead, new Color(0.86f, 0.84f, 0.76f), ref image);
        GroundCover.Texel(GroundCover.TussockGreen, new Color(0.38f, 0.45f, 0.20f), ref image);
        GroundCover.Texel(GroundCover.TussockStraw, new Color(0.60f, 0.53f, 0.33f), ref image);
        GroundCover.Texel(GroundCover.WoodyStem, new Color(0.30f, 0.33f, 0.16f), ref image);
        GroundCover.Texel(GroundCover.IvyLeaf, new Color(0.24f, 0.42f, 0.17f), ref image);
        GroundCover.Texel(GroundCover.IvyFlower, new Color(0.47f, 0.33f, 0.66f), ref image);
        GroundCover.Texel(GroundCover.IvyRunner, new Color(0.33f, 0.26f, 0.22f), ref image);

        // The image was created with mipmaps, but those were built before the cells were painted.
        // Regenerating them here makes the smaller levels carry the cell colours.
        image.GenerateMipmaps(false);
        return ImageTexture.CreateFromImage(image);
    }

    static void Texel(Vector2 cell, Color colour, ref Image image)
    {
        int column = (int)(cell.X * GroundCover.Quads), row = (int)(cell.Y * GroundCover.Quads);
        for (int y = 0; y < GroundCover.QuadPx; y++)
        {
            for (int x = 0; x < GroundCover.QuadPx; x++)
            {
                image.SetPixel(
                    column * GroundCover.QuadPx + x, row * GroundCover.QuadPx + y, colour);
            }
        }
    }

    // --------------------------------------------------------------------- meshes

    /// <summary>Heather: a low mound of splayed stems, each with a bloom crossed at its tip.</summary>
    static Mesh BuildHeather()
    {
        SurfaceTool st = GroundCover.Begin();
        var rng = new GroundCover.Rng(61u);
        for (int stem = 0; stem < 22; stem++)
        {
            float angle = rng.Next() * MathF.Tau;
            float reach = rng.Next() * 0.26f;
            var root = new Vector3(MathF.Cos(angle) * reach, 0f, MathF.Sin(angle) * reach);
            float height = 0.1f + rng.Next() * 0.12f;
            Vector3 splay = new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle))
                            * (0.35f + rng.Next() * 0.5f + reach * 1.5f);
            Vector3 rise = (Vector3.Up + splay).Normalized();
            float yaw = rng.Next() * MathF.Tau;
            Vector3 knee = root + rise * height * 0.45f;
            Vector3 tip = root + rise * height;
            // Each of the 22 stems is one stem blade plus two bloom blades crossed at right
            // angles.
            GroundCover.Blade(st, root, knee, yaw, 0.06f, 0.055f, GroundCover.HeatherStem);
            GroundCover.Blade(st, knee, tip, yaw, 0.055f, 0.035f, GroundCover.HeatherBloom);
            GroundCover.Blade(st, knee, tip, yaw + MathF.PI / 2f, 0.05f, 0.03f, GroundCover.HeatherBloom);
        }
        return st.Commit();
    }

    /// <summary>Bilberry: a few woody shoots with leaves up their length and, when
    /// bearing, a berry hung on some.</summary>
    static Mesh BuildBilberry(bool berries)
    {
        SurfaceTool st = GroundCover.Begin();
        var rng = new GroundCover.Rng(67u);
        for (int shoot = 0; shoot < 5; shoot++)
        {
            float angle = rng.Next() * MathF.Tau;
            float reach = MathF.Sqrt(rng.Next()) * 0.2f;
            var root = new Vector3(MathF.Cos(angle) * reach, 0f, MathF.Sin(angle) * reach);
            float height = 0.16f + rng.Next() * 0.14f;
            Vector3 outward = new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle)) * 0.3f;
            Vector3 tip = root + (Vector3.Up + outward).Normalized() * height;
            GroundCover.Blade(st, root, tip, rng.Next() * MathF.Tau, 0.012f, 0.006f, GroundCover.WoodyStem);
            for (int leaf = 0; leaf < 4; leaf++)
            {
                float along = 0.35f + leaf * 0.18f;
                Vector3 at = root.Lerp(tip, along);
                float yaw = rng.Next() * MathF.Tau;
                GroundCover.Leaf(st, at, yaw, 0.045f, 0.022f, 0.35f, GroundCover.BilberryLeaf);
            }
            // rng.Next() runs before berries is read, so the bare and bearing builds consume the
            // same rolls. They keep identical shoots and leaves and differ only in the berries.
            if (rng.Next() < 0.6f && berries)
            {
                GroundCover.Berry(st, root.Lerp(tip, 0.45f) + new Vector3(0.015f, -0.01f, 0f),
                    0.009f, GroundCover.BilberryBerry);
            }
        }
        return st.Commit();
    }

    /// <summary>Lingonberry: a low cushion of leaves and, when bearing, two small clusters.</summary>
    static Mesh BuildLingonberry(bool berries)
    {
        SurfaceTool st = GroundCover.Begin();
        var rng = new GroundCover.Rng(71u);
        for (int leaf = 0; leaf < 16; leaf++)
        {
            float angle = rng.Next() * MathF.Tau;
            float reach = MathF.Sqrt(rng.Next()) * 0.24f;
            var at = new Vector3(
                MathF.Cos(angle) * reach, 0.03f + rng.Next() * 0.07f, MathF.Sin(angle) * reach);
            GroundCover.Leaf(st, at, rng.Next() * MathF.Tau, 0.045f, 0.026f, 0.25f, GroundCover.LingonLeaf);
        }
        // The clusters are rolled after every leaf, so the bare build draws the same sixteen
        // leaves as the bearing one.
        int clusters = berries ? 2 : 0;
        for (int cluster = 0; cluster < clusters; cluster++)
        {
            float angle = rng.Next() * MathF.Tau;
            var centre = new Vector3(MathF.Cos(angle) * 0.1f, 0.09f, MathF.Sin(angle) * 0.1f);
            for (int berry = 0; berry < 3; berry++)
            {
                GroundCover.Berry(st, centre + new Vector3(
                        (rng.Next() - 0.5f) * 0.03f, (rng.Next() - 0.5f) * 0.015f, (rng.Next() - 0.5f) * 0.03f),
                    0.008f, GroundCover.LingonBerry);
            }
        }
        return st.Commit();
    }

    /// <summary>Sorrel: a scatter of drooping trefoils.</summary>
    static Mesh BuildSorrel()
    {
        SurfaceTool st = GroundCover.Begin();
        var rng = new GroundCover.Rng(73u);
        for (int stem = 0; stem < 8; stem++)
        {
            float angle = rng.Next() * MathF.Tau;
            float reach = MathF.Sqrt(rng.Next()) * 0.22f;
            var root = new Vector3(MathF.Cos(angle) * reach, 0f, MathF.Sin(angle) * reach);
            float height = 0.04f + rng.Next() * 0.04f;
            GroundCover.Trefoil(st, root, height, rng.Next() * MathF.Tau, 0.032f, 0.25f, GroundCover.SorrelLeaf);
        }
        return st.Commit();
    }

    /// <summary>Clover: a patch of flatter trefoils with three heads standing above.</summary>
    static Mesh BuildClover()
    {
        SurfaceTool st = GroundCover.Begin();
        var rng = new GroundCover.Rng(79u);
        for (int stem = 0; stem < 12; stem++)
        {
            float angle = rng.Next() * MathF.Tau;
            float reach = MathF.Sqrt(rng.Next()) * 0.3f;
            var root = new Vector3(MathF.Cos(angle) * reach, 0f, MathF.Sin(angle) * reach);
            float height = 0.04f + rng.Next() * 0.04f;
            GroundCover.Trefoil(st, root, height, rng.Next() * MathF.Tau, 0.034f, 0.15f, GroundCover.CloverLeaf);
        }
        for (int head = 0; head < 3; head++)
        {
            float angle = rng.Next() * MathF.Tau;
            float reach = rng.Next() * 0.18f;
            var root = new Vector3(MathF.Cos(angle) * reach, 0f, MathF.Sin(angle) * reach);
            Vector3 top = root + new Vector3(0f, 0.09f + rng.Next() * 0.03f, 0f);
            GroundCover.Blade(st, root, top, rng.Next() * MathF.Tau, 0.004f, 0.003f, GroundCover.CloverLeaf);
            GroundCover.Berry(st, top, 0.02f, GroundCover.CloverHead);
        }
        return st.Commit();
    }

    /// <summary>Tussock: a ring of arching blades, some gone to straw.</summary>
    static Mesh BuildTussock()
    {
        SurfaceTool st = GroundCover.Begin();
        var rng = new GroundCover.Rng(83u);
        for (int blade = 0; blade < 18; blade++)
        {
            // The eighteen blades are spread evenly around the ring, each jittered by up to 0.4
            // radians.
            float angle = blade / 18f * MathF.Tau + rng.Next() * 0.4f;
            float reach = rng.Next() * 0.06f;
            var root = new Vector3(MathF.Cos(angle) * reach, 0.02f, MathF.Sin(angle) * reach);
            var outward = new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle));
            float length = 0.35f + rng.Next() * 0.2f;
            float arch = 0.25f + rng.Next() * 0.45f;
            Vector3 knee = root + (Vector3.Up * 0.8f + outward * arch * 0.5f).Normalized() * length * 0.55f;
            Vector3 tip = knee + (Vector3.Up * (0.6f - arch) + outward * (0.5f + arch)).Normalized() * length * 0.45f;
            Vector2 uv = rng.Next() < 0.3f ? GroundCover.TussockStraw : GroundCover.TussockGreen;
            float yaw = angle + MathF.PI / 2f;
            GroundCover.Blade(st, root, knee, yaw, 0.018f, 0.012f, uv);
            GroundCover.Blade(st, knee, tip, yaw, 0.012f, 0.002f, uv);
        }
        return st.Commit();
    }

    /// <summary>Ivy: four runners creeping out along the ground, round leaves either side
    /// and at most two flowers on short stalks.</summary>
    static Mesh BuildIvy()
    {
        SurfaceTool st = GroundCover.Begin();
        var rng = new GroundCover.Rng(89u);
        int flowers = 0;
        for (int runner = 0; runner < 4; runner++)
        {
            float heading = runner / 4f * MathF.Tau + rng.Next() * 0.6f;
            var direction = new Vector3(MathF.Cos(heading), 0f, MathF.Sin(heading));
            Vector3 from = new Vector3(0f, 0.01f, 0f) + direction * 0.02f;
            for (int step = 0; step < 3; step++)
            {
                heading += (rng.Next() - 0.5f) * 0.6f;
                direction = new Vector3(MathF.Cos(heading), 0f, MathF.Sin(heading));
                Vector3 to = from + direction * (0.07f + rng.Next() * 0.03f);
                to.Y = 0.01f;
                GroundCover.Blade(st, from, to, heading + MathF.PI / 2f, 0.004f, 0.004f, GroundCover.IvyRunner);
                for (int side = -1; side <= 1; side += 2)
                {
                    float leafYaw = heading + side * (1.1f + rng.Next() * 0.4f);
                    var outward = new Vector3(MathF.Cos(leafYaw), 0f, MathF.Sin(leafYaw));
                    float lift = 0.02f + rng.Next() * 0.025f;
                    Vector3 centre = to + outward * (0.02f + lift * 0.6f) + new Vector3(0f, lift, 0f);
                    GroundCover.RoundLeaf(st, centre, leafYaw, 0.022f + rng.Next() * 0.01f, GroundCover.IvyLeaf);
                }
                // Flowers only open at the middle step of a runner, and at most two open across
                // the whole clump.
                if (step == 1 && flowers < 2 && rng.Next() < 0.6f)
                {
                    flowers++;
                    Vector3 top = to + new Vector3(0f, 0.06f + rng.Next() * 0.03f, 0f);
                    GroundCover.Blade(st, to, top, heading, 0.003f, 0.003f, GroundCover.IvyRunner);
                    GroundCover.Berry(st, top, 0.012f, GroundCover.IvyFlower);
                }
                from = to;
            }
        }
        return st.Commit();
    }

    /// <summary>A lobed round leaf: a fan of five triangles, the rim alternating full and
    /// slightly pulled in.</summary>
    static void RoundLeaf(SurfaceTool st, Vector3 centre, float yaw, float radius, Vector2 uv)
    {
        Vector3 Rim(int point)
        {
            float angle = yaw + point * MathF.Tau / 5f;
            float reach = radius * ((point & 1) == 0 ? 1f : 0.86f);
            return centre + new Vector3(MathF.Cos(angle) * reach, 0.004f, MathF.Sin(angle) * reach);
        }
        for (int point = 0; point < 5; point++)
        {
            GroundCover.Tri(st, centre, Rim(point + 1), Rim(point), uv, 0.7f);
        }
    }

    /// <summary>One blade of a clump: four vertices carrying the atlas texel in the UV
    /// channel, so the clump is a single colour and the material a single draw. Its
    /// normals lean toward up, so the blades light much like the ground beneath.</summary>
    static void Blade(
        SurfaceTool st, Vector3 from, Vector3 to, float yaw,
        float baseWidth, float tipWidth, Vector2 uv)
    {
        var across = new Vector3(MathF.Cos(yaw), 0f, MathF.Sin(yaw));
        Vector3 bl = from - (across * baseWidth * 0.5f);
        Vector3 br = from + (across * baseWidth * 0.5f);
        Vector3 tl = to + (across * tipWidth * 0.5f);
        Vector3 tr = to - (across * tipWidth * 0.5f);
        // Blades bias their normals by 0.6.
        GroundCover.Quad(st, bl, br, tl, tr, uv, 0.6f);
    }

    /// <summary>One leaf: a tilted triangle pair from the root out to the tip.</summary>
    static void Leaf(
        SurfaceTool st, Vector3 at, float yaw, float length, float width, float tilt, Vector2 uv)
    {
        Vector3 outward = new Vector3(MathF.Cos(yaw), tilt, MathF.Sin(yaw)).Normalized();
        Vector3 across = outward.Cross(Vector3.Up).Normalized();
        Vector3 tip = at + (outward * length);
        Vector3 mid = at + (outward * (length * 0.45f));
        Vector3 l = mid + (across * width * 0.5f);
        Vector3 r = mid - (across * width * 0.5f);
        GroundCover.Quad(st, at, l, tip, r, uv, 0.75f);
    }

    /// <summary>One trefoil clover stem: three drooping leaflets around a vertical petiole.</summary>
    static void Trefoil(
        SurfaceTool st, Vector3 root, float height, float yaw, float size, float droop, Vector2 uv)
    {
        Vector3 head = root + new Vector3(0f, height, 0f);
        GroundCover.Blade(st, root, head, yaw, 0.004f, 0.003f, uv);
        for (int leaflet = 0; leaflet < 3; leaflet++)
        {
            float pointing = yaw + (leaflet * MathF.Tau / 3f);
            Vector3 outward = new Vector3(MathF.Cos(pointing), -droop, MathF.Sin(pointing)).Normalized();
            Vector3 across = outward.Cross(Vector3.Up).Normalized();
            Vector3 apex = head + (outward * size);
            Vector3 cornerL = head + (outward * size * 1.1f) + (across * size * 0.55f);
            Vector3 cornerR = head + (outward * size * 1.1f) - (across * size * 0.55f);
            GroundCover.Tri(st, head, cornerL, apex, uv, 0.8f);
            GroundCover.Tri(st, head, apex, cornerR, uv, 0.8f);
        }
    }

    /// <summary>A berry as a cross of walls: two quads at right angles through its
    /// centre, so no backface of a sphere is ever what the camera opens on.</summary>
    static void Berry(SurfaceTool st, Vector3 at, float radius, Vector2 uv)
    {
        Vector3 top = at + (Vector3.Up * radius);
        Vector3 bottom = at - (Vector3.Up * radius);
        GroundCover.Quad(st, bottom,
            at + new Vector3(radius, 0f, 0f), top, at - new Vector3(radius, 0f, 0f), uv, 0.3f);
        GroundCover.Quad(st, bottom,
            at + new Vector3(0f, 0f, radius), top, at - new Vector3(0f, 0f, radius), uv, 0.3f);
    }

    /// <summary>Two triangles over a quad's four corners.</summary>
    static void Quad(
        SurfaceTool st, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector2 uv, float upBias)
    {
        GroundCover.Tri(st, a, b, c, uv, upBias);
        GroundCover.Tri(st, a, c, d, uv, upBias);
    }

    static void Tri(SurfaceTool st, Vector3 a, Vector3 b, Vector3 c, Vector2 uv, float upBias)
    {
        // Vertices are emitted a, c, b, so the triangle's front face is the reverse of the (b − a)
        // × (c − a) order.
        Vector3 drawn = (b - a).Cross(c - a);
        if (drawn.LengthSquared() < 1e-14f)
        {
            return; // a zero-area sliver
        }
        drawn = drawn.Normalized();
        if (drawn.Y < 0f)
        {
            drawn = -drawn; // always facing up
        }
        // An upBias of 0 keeps the face's own normal and 1 points straight up. At 0.7 the normal
        // is mostly up.
        Vector3 normal = drawn.Lerp(Vector3.Up, upBias).Normalized();
        st.SetNormal(normal);
        st.SetUV(uv);
        st.AddVertex(a);
        st.SetNormal(normal);
        st.SetUV(uv);
        st.AddVertex(c);
        st.SetNormal(normal);
        st.SetUV(uv);
        st.AddVertex(b);
    }

    static SurfaceTool Begin()
    {
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        return st;
    }

    /// <summary>A tiny deterministic generator: the meshes must cut the same shape on
    /// every run and every peer, so no mesh reaches for the world's noise or Godot's.</summary>
    sealed class Rng
    {
        uint _state;

        public Rng(uint seed)
        {
            // The +1 stops seed 0 from starting at state 0, where xorshift would return 0 forever.
            _state = seed * 2654435761u + 1u;
        }

        public float Next()
        {
            _state ^= _state << 13;
            _state ^= _state >> 17;
            _state ^= _state << 5;
            // This keeps the low 24 bits, giving a float in [0, 1) that steps by 2^-24. Adding or
            // removing a Next call in a builder reshapes everything drawn after it.
            return (_state & 0xFFFFFFu) / 16777216f;
        }
    }

    /// <summary>The kinds of floor cover; a kind's number is its mesh's offset.</summary>
    public enum Kind
    {
        Heather, Bilberry, Lingonberry, Sorrel, Clover,
        Tussock, Fern, Ivy,
    }
}
