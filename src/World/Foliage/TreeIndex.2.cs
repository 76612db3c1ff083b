using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// The deterministic tree population. Decide, per balanced cell, whether it holds a tree
/// (and which species) from the world seed alone -- nothing is stored, and a spot never
/// jumps between species when its chunk is rebuilt, unloads, or re-bakes. E10.
/// </summary>
public static class TreeIndex
{
    /// <summary>
    /// Tree cell size, metres.
    /// </summary>
    public const float CellSize = 5f;

    /// <summary>
    /// Floor rather than truncation keeps negative coordinates in the right cell. For example, x =
    /// -0.1 maps to cell -1, not 0.
    /// </summary>
    public static TreeId CellOf(float x, float z) => new(
        Mathf.FloorToInt(x / CellSize),
        Mathf.FloorToInt(z / CellSize));

    /// <summary>
    /// The deterministic placement of the (single) tree rooted at <paramref name="id"/>,
    /// written to <paramref name="placement"/> -- or returns <c>false</c> if the cell holds
    /// none: the scatter roll fails, its <paramref name="quality"/> is
    /// <c>&lt;= 0</c>, or its <paramref name="ledger"/> growth phase is
    /// <see cref="TreeGrowth.Stump"/> (felled within the stump phase -- E11). Quality is
    /// the bald/natural chunk factor in [0, 1].
    /// Interior chunks pass 1, so those trees are exactly as the world was generated.
    /// Caller-buffer overload.
    /// </summary>
    public static bool At(TerrainSurface surface, TreeId id, float quality,
        System.Span<float> weights, out TreePlacement placement, TreeLedger? ledger = null)
    {
        placement = default;
        // This check comes before any hashing or terrain sampling, so cells with zero quality cost
        // nothing.
        if (quality <= 0f) return false;
        // With no ledger every cell is Wild, which means no regrowth clamp is applied.
        TreeGrowth growth = ledger?.GrowthOf(id) ?? TreeGrowth.Wild;
        // Stumps stop here, so RegrownScale is never handed a Stump.
        if (growth == TreeGrowth.Stump) return false;

        int seed = surface.Field.Seed.Value;
        int cx = id.Cx;
        int cz = id.Cz;
        // Eight independent draws off one root.
        uint h0 = WorldSeed.Hash(seed, cx, cz, 40);   // x offset
        uint h1 = WorldSeed.Hash(seed, cx, cz, 41);   // z offset
        uint h2 = WorldSeed.Hash(seed, cx, cz, 42);   // species blend draw
        uint h3 = WorldSeed.Hash(seed, cx, cz, 43);   // species blend draw
        uint h4 = WorldSeed.Hash(seed, cx, cz, 44);   // scatter roll
        uint h5 = WorldSeed.Hash(seed, cx, cz, 45);   // yaw
        uint h6 = WorldSeed.Hash(seed, cx, cz, 46);   // damage roll (E13)
        uint h7 = WorldSeed.Hash(seed, cx, cz, 47);   // natural-stage roll

        // The position depends only on the seed and the cell, so the tree stands in the same place
        // every time its chunk is rebuilt.
        float x = (cx + WorldSeed.ToUnit(h0)) * CellSize;
        float z = (cz + WorldSeed.ToUnit(h1)) * CellSize;
        TerrainSample s = surface.Field.Sample(x, z);
        float slope = surface.Field.SlopeDegrees(x, z);

        BiomeTable.Jitter jitter = BiomeTable.Sample(surface.Field.JitterSeed, x, z);
        BiomeTable.Weights(s.Height, s.Temperature, s.Moisture, slope, jitter, weights);

        (float toughness, int bestIndex, (float, float, float) colorScales) hit =
            TreeProfiles.BlendSingle(weights, s.Height, slope, h2, h3);

        // The roll only places a tree when it falls below this threshold, so tree density follows
        // species toughness and chunk quality. For example, toughness 0.02 at quality 0.5 gives a
        // threshold of 0.25, and a threshold of 1 or more places a tree whenever the roll is below
        // 1.
        float threshold = hit.toughness * 25f * quality;
        if (WorldSeed.ToUnit(h4) >= threshold) return false;

        // Natural stage from its own roll, then clamped by the regrowth phase. A restart
        // reproduces every tree exactly. Velocity-free. E11.
        float stageScale = TreeLifecycle.RollStage(WorldSeed.ToUnit(h7)).scale;
        // The clamp only lowers the scale. A natural 1.2 in the Young phase becomes 0.68, while a
        // natural 0.35 stays 0.35.
        stageScale = TreeLifecycle.RegrownScale(stageScale, growth);

        // Damage from the same root hash -- a restart reproduces it, and it is velocity-free
        // like the stage above. E13.
        float damage = WorldSeed.ToUnit(h6);

        // The last factor falls from 1.0 on flat ground to 0.55 at 28 degrees of slope. For
        // example, 14 degrees gives 0.775. Godot's Lerp does not clamp, so slopes above 28 degrees
        // push it below 0.55.
        placement = new TreePlacement(
            id,
            new Vector3(x, surface.Height(x, z), z),
            hit.bestIndex,
            WorldSeed.ToUnit(h5) * Mathf.Tau,
            stageScale,
            hit.colorScales,
            Mathf.Lerp(1.0f, 0.55f, slope / 28f),
            damage);
        return true;
    }

    /// <inheritdoc cref="At(TerrainSurface, TreeId, float, Span{float}, out TreePlacement, TreeLedger?)"/>
    public static bool At(TerrainSurface surface, TreeId id, float quality,
        out TreePlacement placement, TreeLedger? ledger = null)
    {
        // The buffer must be at least as long as the number of weights BiomeTable writes.
        Span<float> weights = stackalloc float[15];
        return At(surface, id, quality, weights, out placement, ledger);
    }

    /// <summary>
    /// The balanced tree cells overlapping a world area: the first cell and the cell counts
    /// along each axis, never negative.
    /// </summary>
    public static (int cx, int cz, int w, int h) CellsOf(Rect2 area) => (
        Mathf.CeilToInt(area.Position.X / CellSize),
        Mathf.CeilToInt(area.Position.Y / CellSize),
        Math.Max(0, Mathf.CeilToInt(area.End.X / CellSize) - Mathf.CeilToInt(area.Position.X / CellSize)),
        Math.Max(0, Mathf.CeilToInt(area.End.Y / CellSize) - Mathf.CeilToInt(area.Position.Y / CellSize)));

    /// <summary>Which tree tile a cell belongs to at a given tile size (world metres).</summary>
    public static Vector2I TileOf(TreeId id, float tileSize)
        => new(Mathf.FloorToInt(id.Cx * CellSize / tileSize),
               Mathf.FloorToInt(id.Cz * CellSize / tileSize));

    /// <summary>
    /// The nearest tree to a point, within a radius -- by walking the cells around it.
    /// Deterministic, so a hit-test can use it directly: no collider, no scene node.
    /// </summary>
    public static TreePlacement? Nearest(TerrainSurface surface, Vector3 point, float radius,
        TreeLedger? ledger = null)
    {
        // One buffer is reused for every cell in the scan, which avoids a stackalloc inside the
        // loop.
        Span<float> weights = stackalloc float[15];
        // The search covers a square of 2*reach+1 cells per side. For example, radius 7 gives
        // reach 2, which is a 5x5 scan of 25 cells.
        int reach = Mathf.CeilToInt(radius / CellSize);
        TreeId center = CellOf(point.X, point.Z);
        TreePlacement? best = null;
        // Starting from radius squared means only trees strictly inside the radius count. On equal
        // distances the first cell scanned, by dz and then dx, wins.
        float bestD2 = radius * radius;
        for (int dz = -reach; dz <= reach; dz++)
        for (int dx = -reach; dx <= reach; dx++)
        {
            // Quality is fixed at 1 here, so a hit-test finds the tree as first generated, even in
            // a chunk whose quality factor would thin it out.
            if (!At(surface, new TreeId(center.Cx + dx, center.Cz + dz), 1f, weights,
                    out TreePlacement p, ledger)) continue;
            float ex = p.Position.X - point.X;
            float ez = p.Position.Z - point.Z;
            float d2 = ex * ex + ez * ez;
            if (d2 >= bestD2) continue;
            bestD2 = d2;
            best = p;
        }
        return best;
    }
}

/// <summary>
/// The world's tree ledger -- stumps are the only persistent tree state. A snapshot of one
/// plane's felled cells (keys as <see cref="TreeId.Packed"/>, values as the time felled),
/// so readers -- regenerating chunks, hit-tests, the HUD -- look the ledger up without a
/// dependency on the player or the shell. E11.
/// </summary>
public sealed class TreeLedger
{
    private readonly Dictionary<long, double> _felledAt;

    public TreeLedger(IReadOnlyDictionary<long, double> felledAt, double now, int version)
    {
        // The ledger copies the dictionary, so later edits to the caller's dictionary do not
        // change this snapshot.
        _felledAt = new Dictionary<long, double>(felledAt);
        Now = now;
        Version = version;
    }

    /// <summary>
    /// A starting ledger: the given cells, all felled at time zero on a clock at zero --
    /// so every one of them reads as a stump.
    /// </summary>
    public static TreeLedger Stumps(IEnumerable<long> cells)
    {
        var felledAt = new Dictionary<long, double>();
        foreach (long cell in cells)
            felledAt[cell] = 0.0;
        // A starting ledger has version 1, unlike Empty at version 0, so a tile pool built against
        // Empty sees its decals as stale.
        return new TreeLedger(felledAt, 0.0, 1);
    }

    /// <summary>A world seen through an empty ledger -- tests, and replays before a file loads.</summary>
    public static readonly TreeLedger Empty = new(new Dictionary<long, double>(), 0.0, 0);

    /// <summary>The clock all ages are measured against; restored with the ledger.</summary>
    public double Now { get; }

    /// <summary>The ledger's version, so a tile pool can tell its decals are stale.</summary>
    public int Version { get; }

    /// <summary>
    /// This counts every felled entry, including cells that have since grown back.
    /// </summary>
    public int Count => _felledAt.Count;

    /// <summary>
    /// Every felled cell as recorded -- its key and the clock time it fell.
    /// </summary>
    public IReadOnlyDictionary<long, double> FelledAt => _felledAt;

    public TreeGrowth GrowthOf(TreeId id) => GrowthOf(id.Packed);

    /// <summary>
    /// Age is Now minus the felling time, so an entry felled after Now has a negative age and reads
    /// as a stump. A missing key is Wild, not Grown.
    /// </summary>
    public TreeGrowth GrowthOf(long packed) =>
        !_felledAt.TryGetValue(packed, out double felledAt)
            ? TreeGrowth.Wild
            : TreeLifecycle.GrowthAt(Now - felledAt);

    /// <summary>
    /// A cell is a stump only during its first StumpDays after felling. Sapling, Young and Grown
    /// cells all return false.
    /// </summary>
    public bool IsStump(TreeId id) => GrowthOf(id) == TreeGrowth.Stump;

}

/// <summary>
/// The tree lifecycle contract (ADR-0005): a felled tree is a <b>stump</b>, which
/// <b>regrows</b> through sapling and young phases until it is grown again. Ages are
/// deterministic state -- seconds since a cell was felled. Velocity-free: growth in a read
/// is age arithmetic, never a draw. The durations are in-world days (<see cref="SecondsPerDay"/>).
/// </summary>
public static class TreeLifecycle
{
    /// <summary>One in-world day, seconds -- the unit the phase durations are written in.</summary>
    public const double SecondsPerDay = 86400.0;

    /// <summary>
    /// The phases run back to back, so a felled cell is Grown again after 18 in-world days in
    /// total.
    /// </summary>
    public const double StumpDays = 3.0;
    public const double SaplingDays = 5.0;
    public const double YoungDays = 10.0;

    /// <summary>
    /// The full regrowth window: stump, sapling and young phases together. Past it a felled
    /// tree is grown again.
    /// </summary>
    public static double RegrowthSeconds => (StumpDays + SaplingDays + YoungDays) * SecondsPerDay;

    /// <summary>The growth a felled tree is at <paramref name="ageSeconds"/> in.</summary>
    public static TreeGrowth GrowthAt(double ageSeconds)
    {
        // For example, 4 days reads as Sapling (3 to 8), 12 days as Young (8 to 18), and 18 days
        // or more as Grown.
        double days = ageSeconds / SecondsPerDay;
        return days < StumpDays ? TreeGrowth.Stump
            : days < StumpDays + SaplingDays ? TreeGrowth.Sapling
            : days < StumpDays + SaplingDays + YoungDays ? TreeGrowth.Young
            : TreeGrowth.Grown;
    }

    /// <summary>
    /// Both ceilings sit inside StageOf bands: 0.4 is below 0.52 (Sapling) and 0.68 is below 0.85
    /// (Young), so the label matches the regrowth phase.
    /// </summary>
    private const float RegrownSaplingScale = 0.4f;
    private const float RegrownYoungScale = 0.68f;

    /// <summary>
    /// What regrowth may fold onto a natural scale: nothing once grown, and a clamp to the
    /// phase's ceiling at sapling/young -- so a regrowing stump whose hash rolled a mature
    /// scale gets a small tree, while an already-small natural tree is untouched (Min, not an
    /// override). Stump never reaches here -- the population omits stumps.
    /// </summary>
    public static float RegrownScale(float naturalScale, TreeGrowth growth) => growth switch
    {
        TreeGrowth.Sapling => Mathf.Min(naturalScale, RegrownSaplingScale),
        TreeGrowth.Young => Mathf.Min(naturalScale, RegrownYoungScale),
        _ => naturalScale,
    };

    /// <summary>
    /// Which growth stage a final (post-regrowth) scale shows -- for the inspect label, so
    /// "Sapling"/"Young" mean the tree's actual size. Band edges sit inside the gaps between
    /// the natural scale ranges.
    /// </summary>
    public static TreeStage StageOf(float scale) => scale switch
    {
        < 0.52f => TreeStage.Sapling,
        < 0.85f => TreeStage.Young,
        < 1.35f => TreeStage.Mature,
        _ => TreeStage.Elder,
    };

    /// <summary>
    /// The natural stage a scatter roll selects, and its scale -- weighted 15/25/45/15:
    /// Sapling 0.32–0.48, Young 0.55–0.8, Mature 0.9–1.3, Elder 1.45–1.85.
    /// </summary>
    public static (TreeStage stage, float scale) RollStage(float roll) => roll switch
    {
        < 0.15f => (TreeStage.Sapling, Mathf.Lerp(0.32f, 0.48f, roll / 0.15f)),
        < RegrownSaplingScale => (TreeStage.Young, Mathf.Lerp(0.55f, 0.8f, (roll - 0.15f) / 0.25f)),
        < 0.85f => (TreeStage.Mature, Mathf.Lerp(0.9f, 1.3f, (roll - RegrownSaplingScale) / 0.45f)),
        _ => (TreeStage.Elder, Mathf.Lerp(1.45f, 1.85f, (roll - 0.85f) / 0.15f)),
    };

    /// <summary>The stage named for players. Project terminology: Sapling/Young/Mature/Elder.</summary>
    public static string StageName(TreeStage stage) => stage switch
    {
        TreeStage.Sapling => "Sapling",
        TreeStage.Young => "Young",
        TreeStage.Mature => "Mature",
        TreeStage.Elder => "Elder",
        _ => "Tree",
    };

    /// <summary>
    /// What the HUD calls a tree: its kind plus its stage -- "Maple Sapling", "Young Birch",
    /// "Maple Tree", "Elder Maple". The mesh index picks the kind; an index past the biome
    /// specs is the dead pool and reads as such.
    /// </summary>
    public static string DisplayName(TreeStage stage, int meshIndex)
    {
        // Mesh indices 0 to 4 read as Birch and 5 to 9 as Maple. Any index outside 0 to 9,
        // including a negative one, is named Dead Tree.
        string kind = meshIndex < 0 || meshIndex > 9 ? "Dead Tree" : meshIndex < 5 ? "Birch" : "Maple";
        return stage switch
        {
            TreeStage.Sapling => $"{kind} Sapling",
            TreeStage.Young => $"Young {kind}",
            TreeStage.Mature => $"{kind} Tree",
            TreeStage.Elder => $"Elder {kind}",
            _ => kind,
        };
    }
}
