using System;
using System.Collections.Generic;
using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Proves the deterministic world generator from the outside — through the same
/// <see cref="TerrainField"/> API the streaming pipeline consumes, not through
/// the noise it is built on.
///
/// <para>None of these assert that the world <i>looks</i> right. That is a
/// human's call in-engine; what can be proven here is that a seed means what it
/// says, that every query returns a number a renderer can trust, and that the
/// biome tables cover the space they claim to.</para>
/// </summary>
public static class WorldGenTests
{
    public static void Register(Suite suite)
    {
        suite.Test("same seed generates identical terrain", SameSeedIsIdentical);
        suite.Test("different seeds generate different terrain", DifferentSeedsDiffer);
        suite.Test("heights are finite and within the preset's range", HeightsAreSane);
        suite.Test("sea level splits the world into land and water", WorldHasBothLandAndSea);
        suite.Test("ToUnit spans [0,1) and stays uniform", ToUnitIsUniform);
        suite.Test("ToRange(int) stays inside the count", ToRangeStaysInBounds);
        suite.Test("Derive is stable per channel and differs between channels", DeriveIsStable);
        suite.Test("biome classification is total", BiomeClassificationIsTotal);
        suite.Test("tree ids survive being packed", TreeIdsRoundTrip);
        suite.Test("the tree index agrees with the scatter it drives", TreeIndexAgreesWithScatter);
        suite.Test("the tree index finds the tree that is there, and no other", TreeIndexFindsNearest);
        suite.Test("a felled cell is left out of the scatter", FelledTreesStayDown);
        suite.Test("a felled cell regrows through its stages to the seed's tree", FelledTreesRegrow);
        suite.Test("every tree cell belongs to exactly one streaming tile", TreeCellsPartitionTiles);
        suite.Test("distant tree cards are the trees the near forest draws", ImpostorsMatchScatter);
        suite.Test("impostor dilation spreads colour and never alpha", ImpostorDilationKeepsAlpha);
        suite.Test("every tree variant fits its impostor card", ImpostorCardsHoldTheTree);
    }

    // ---------------------------------------------------------- determinism ---

    /// <summary>
    /// The whole point of the package: one number reproduces the world. Two
    /// worlds built from the same recipe and number must agree exactly, or a
    /// save file's seed means nothing.
    /// </summary>
    static void SameSeedIsIdentical()
    {
        WorldPreset preset = WorldPreset.Resolve("archipelago");

        foreach (int seed in Seeds)
        {
            var a = new TerrainField(new WorldSeed(seed), preset);
            var b = new TerrainField(new WorldSeed(seed), preset);

            foreach ((float x, float z) in Lattice(preset, 21))
            {
                TerrainSample sa = a.Sample(x, z);
                TerrainSample sb = b.Sample(x, z);
                Assert.Identical(sa.Height, sb.Height, $"seed {seed} height at ({x:0}, {z:0})");
                Assert.Identical(sa.Temperature, sb.Temperature, $"seed {seed} temperature at ({x:0}, {z:0})");
                Assert.Identical(sa.Moisture, sb.Moisture, $"seed {seed} moisture at ({x:0}, {z:0})");
            }
        }
    }

    /// <summary>The other half of it: a different number must give a different
    /// world, or the seed is not doing anything.</summary>
    static void DifferentSeedsDiffer()
    {
        WorldPreset preset = WorldPreset.Resolve("archipelago");
        var a = new TerrainField(new WorldSeed(1337), preset);
        var b = new TerrainField(new WorldSeed(1338), preset);

        int compared = 0;
        int different = 0;
        foreach ((float x, float z) in Lattice(preset, 21))
        {
            compared++;
            // A 1 cm threshold, so float noise between two runs is not counted as a change.
            if (Mathf.Abs(a.Height(x, z) - b.Height(x, z)) > 0.01f)
            {
                different++;
            }
        }
        // More than half the points must move, so a seed that only shifts a few points does not
        // pass.
        Assert.True(different > compared / 2,
            $"only {different} of {compared} lattice points changed between seeds 1337 and 1338");
    }

    // --------------------------------------------------------- value ranges ---

    /// <summary>
    /// A NaN height poisons every mesh that touches it, and a height outside the
    /// preset's range means a seam the streamer cannot match up. Both are
    /// cheap to check here and expensive to find in-engine.
    /// </summary>
    static void HeightsAreSane()
    {
        WorldPreset preset = WorldPreset.Resolve("archipelago");
        var field = new TerrainField(new WorldSeed(1337), preset);

        // Below the trench and above a mountain plus its ridge band — the
        // generous ceiling, so a legitimate peak does not fail the test.
        float lowest = preset.OceanFloor - 200f;
        // The floor allows 200 m below OceanFloor and the ceiling 600 m above MountainHeight.
        float highest = preset.MountainHeight + 600f;

        foreach ((float x, float z) in Lattice(preset, 31))
        {
            TerrainSample s = field.Sample(x, z);
            Assert.Finite(s.Height, $"height at ({x:0}, {z:0})");
            Assert.InRange(s.Height, lowest, highest, $"height at ({x:0}, {z:0})");
            // The 0.05 slack on each side allows for float error at the edges of [-1, 1] and [0,
            // 1].
            Assert.InRange(s.Temperature, -1.05f, 1.05f, $"temperature at ({x:0}, {z:0})");
            Assert.InRange(s.Moisture, -0.05f, 1.05f, $"moisture at ({x:0}, {z:0})");
        }
    }

    /// <summary>
    /// A preset with no land, or no sea, degenerates every biome blend — and it
    /// fails silently. Archipelago must produce both, somewhere within its own
    /// world radius.
    /// </summary>
    static void WorldHasBothLandAndSea()
    {
        WorldPreset preset = WorldPreset.Resolve("archipelago");
        var field = new TerrainField(new WorldSeed(1337), preset);

        int land = 0, water = 0;
        foreach ((float x, float z) in Lattice(preset, 41))
        {
            // Height zero counts as land, so sea level is taken to be 0.
            if (field.Height(x, z) >= 0f)
            {
                land++;
            }
            else
            {
                water++;
            }
        }

        Assert.True(land > 0, "the world is all water");
        Assert.True(water > 0, "the world is all land");
    }

    // ------------------------------------------------------- WorldSeed draws ---

    /// <summary>ToUnit has to be in [0,1) and spread over it, or every draw built
    /// on it — material variation, density scatter — clusters.</summary>
    static void ToUnitIsUniform()
    {
        const int draws = 20000;
        int[] buckets = new int[8];
        for (int i = 0; i < draws; i++)
        {
            float u = WorldSeed.ToUnit(WorldSeed.Hash(4242, i, i * 31));
            // 0.99999 rather than 1 is the upper bound, so a draw of exactly 1.0 fails here.
            Assert.InRange(u, 0f, 0.99999f, $"ToUnit draw {i}");
            // Math.Min guards the bucket index, so a draw at the top edge cannot index past bucket
            // 7.
            buckets[Math.Min(7, (int)(u * 8f))]++;
        }

        // Each of the eight buckets should hold roughly an eighth. 40% tolerance
        // is loose enough that a different hash function still passes, tight
        // enough that a clustering one does not.
        int expected = draws / 8;
        for (int b = 0; b < 8; b++)
        {
            // The message prints 8 through an interpolation hole, so the text reads "bucket b of
            // 8".
            Assert.InRange(buckets[b], expected * 0.6f, expected * 1.4f, $"ToUnit bucket {b} of {8} count");
        }
    }

    /// <summary>ToRange(int) indexes arrays — one draw outside [0, count) is an
    /// IndexOutOfRange deep in a hot loop rather than a missing asset.</summary>
    static void ToRangeStaysInBounds()
    {
        foreach (int count in new[] { 1, 2, 3, 7, 64 })
        {
            for (int i = 0; i < 4000; i++)
            {
                // Count is also fed into the hash, so each count gets its own stream of draws.
                int v = WorldSeed.ToRange(WorldSeed.Hash(99, i, count), count);
                Assert.True(v >= 0 && v < count, $"ToRange({count}) returned {v}");
            }
        }

        for (int i = 0; i < 4000; i++)
        {
            // The range is deliberately lopsided around zero, so that a result which ignores the
            // lower bound is caught.
            float v = WorldSeed.ToRange(WorldSeed.Hash(7, i, 3), -5f, 12f);
            Assert.InRange(v, -5f, 12f, "ToRange(float) draw");
        }
    }

    /// <summary>Derive has to be stable (the same channel yields the same seed
    /// every time it is asked) and a genuinely separate draw (different channels
    /// do not reproduce the same "random" events).</summary>
    static void DeriveIsStable()
    {
        var seed = new WorldSeed(1337);

        Assert.Equal(seed.Derive("animals"), seed.Derive("animals"), "Derive('animals') is not stable");
        Assert.True(seed.Derive("animals") != seed.Derive("weather"),
            "Derive returns the same value for different channels");
        Assert.True(new WorldSeed(1337).Derive("animals") != new WorldSeed(1338).Derive("animals"),
            "Derive ignores the seed it was built from");
    }

    // ------------------------------------------------------------ biomes -----

    /// <summary>
    /// The biome tables have no "unclassified" case, and the splat shader trusts
    /// the blended weights to sum to 1 — a hole in coverage renders as a black
    /// band, and weights not summing to 1 over- or under-paints a texture.
    /// </summary>
    static void BiomeClassificationIsTotal()
    {
        // The buffer is reused across every call, so Weights has to write all 15 slots each time;
        // a slot it skipped would carry the last call's value into the sum.
        var weights = new float[15];
        // The grid runs 60 m steps from -120 to 480 m, temperature across [-1, 1] and moisture
        // across [0, 1] in eighths. The steps are binary fractions, so the float loops land
        // exactly on their end values.
        for (float altitude = -120f; altitude <= 480f; altitude += 60f)
        {
            for (float temperature = -1f; temperature <= 1f; temperature += 0.125f)
            {
                for (float moisture = 0f; moisture <= 1f; moisture += 0.125f)
                {
                    // Jitter.None fixes the blend, so a failing point reproduces exactly.
                    BiomeTable.Weights(altitude, temperature, moisture, 0f, BiomeTable.Jitter.None, weights);

                    float sum = 0f;
                    foreach (float w in weights)
                    {
                        Assert.Finite(w, $"biome weight at ({altitude:0}, {temperature:0.00}, {moisture:0.00})");
                        Assert.True(w >= 0f, $"negative biome weight at ({altitude:0}, {temperature:0.00})");
                        sum += w;
                    }

                    // A 0.001 tolerance leaves room for float rounding across 15 summed weights.
                    Assert.Near(1f, sum, 0.001f,
                        $"biome weights at ({altitude:0} m, temp {temperature:0.00}, moist {moisture:0.00}) " +
                        "do not sum to 1");
                }
            }
        }
    }

    /// <summary>
    /// Tree identity is one signed 32-bit integer per axis packed into a long —
    /// so it has to survive the extremes, or two distant trees alias and the
    /// ledger starts handing one tree another's stump.
    /// </summary>
    static void TreeIdsRoundTrip()
    {
        (int, int)[] probes =
        {
            (0, 0),
            (1, 0),
            (0, 1),
            (-1, 0),
            (0, -1),
            (-1, -1),
            (12345, -67890),
            (int.MinValue, int.MaxValue),
            (int.MaxValue, int.MinValue),
        };

        // Probes that decode correctly could still share a packed value, so the set checks that
        // each probe packs to its own value.
        var seen = new HashSet<long>();
        foreach ((int cx, int cz) in probes)
        {
            var id = new TreeId(cx, cz);
            var back = TreeId.FromPacked(id.Packed);

            Assert.Equal(cx, back.Cx, $"packed tree id ({cx}, {cz}) lost its X");
            Assert.Equal(cz, back.Cz, $"packed tree id ({cx}, {cz}) lost its Z");
            Assert.True(seen.Add(id.Packed), $"tree id ({cx}, {cz}) collides with another cell");
        }
    }

    /// <summary>
    /// The index and the scatter must agree on what stands in a tile. If they
    /// differ, an axe falls on a hitbox with no trunk under it, which is a bug a
    /// tidy refactor could reintroduce.
    /// </summary>
    static void TreeIndexAgreesWithScatter()
    {
        WorldPreset preset = WorldPreset.Resolve("archipelago");
        int trees = 0;
        int tiles = 0;

        foreach (int seed in new[] { 0, 1337, -7 })
        {
            var field = new TerrainField(new WorldSeed(seed), preset);

            foreach (Rect2 tile in ForestTiles(field, preset, 2))
            {
                tiles++;

                // Trees the scatter draws in this tile, by transform.
                var drawn = new HashSet<(int, float, float, float)>();
                foreach (TreeGroup group in TreeScatter.Build(new TerrainSurface(field, new TerrainOverlay()), tile, 1f, null).Groups)
                {
                    for (int i = 0; i < group.Count; i++)
                    {
                        // Each instance in a group's buffer is 20 floats; offsets 3, 7 and 11 are
                        // read as X, Y and Z, so the set keys a tree by variant and position.
                        int o = i * 20;
                        // A HashSet keyed on exact floats demands bit-identical positions from
                        // both paths; a tree computed a different way but landing a hair off would
                        // count as missing.
                        drawn.Add((group.MeshIndex, group.Buffer[o + 3], group.Buffer[o + 7], group.Buffer[o + 11]));
                    }
                }

                // Trees the index says are standing, read back through its
                // public placement API the way hit detection reads them.
                var indexed = new HashSet<(int, float, float, float)>();
                foreach (TreeId id in CellsOf(tile))
                {
                    if (TreeIndex.At(new TerrainSurface(field, new TerrainOverlay()), id, 1f, out TreePlacement placement))
                    {
                        indexed.Add((placement.MeshIndex, placement.Position.X, placement.Position.Y, placement.Position.Z));
                    }
                }

                // The counts are compared first because the membership loop below only checks
                // indexed against drawn; with equal counts and every indexed tree drawn, the two
                // sets are the same.
                Assert.Equal(drawn.Count, indexed.Count,
                    $"seed {seed} tile at ({tile.Position.X:0}, {tile.Position.Y:0}): " +
                    "the index and the scatter disagree on how many trees are here");

                foreach ((int mesh, float x, float y, float z) in indexed)
                {
                    Assert.True(drawn.Contains((mesh, x, y, z)),
                        $"seed {seed}: the index puts a tree (mesh {mesh}) at " +
                        $"({x:0.###}, {y:0.###}, {z:0.###}) that the scatter did not draw");
                }

                trees += drawn.Count;
            }
        }

        // A handful of empty comparisons would pass for the wrong reason.
        Assert.Equal(6, tiles, "could not find two forested tiles for each of the three seeds");
        // Six tiles each holding at least eight trees gives at least 48, so this asks for more
        // than the minimum the tile search guarantees.
        Assert.True(trees > 48, $"only {trees} trees compared — not enough forest to trust the result");
    }

    /// <summary>
    /// The distant cards are only believable from far away because they are the
    /// same trees as the near ones — same position, same variant, same scale,
    /// from the same seed. Checks each card's position and scale against the
    /// trees scattered in its tile.
    /// </summary>
    static void ImpostorsMatchScatter()
    {
        WorldPreset preset = WorldPreset.Resolve("archipelago");
        var field = new TerrainField(new WorldSeed(1337), preset);
        int cards = 0;

        foreach (Rect2 tile in ForestTiles(field, preset, 2))
        {
            var scattered = new HashSet<(float, float, float)>();
            foreach (TreeGroup group in TreeScatter.Build(new TerrainSurface(field, new TerrainOverlay()), tile, 1f, null).Groups)
            {
                for (int i = 0; i < group.Count; i++)
                {
                    int o = i * 20;
                    // The key is X, Z and the float at offset 5, matched against the card's offset
                    // 18 below; Y is left out, so a card is matched by ground position and that
                    // value.
                    scattered.Add((group.Buffer[o + 3], group.Buffer[o + 11], group.Buffer[o + 5]));
                }
            }

            (float[] huge, int count, float _, float _) = TreeImpostorField.Build(new TerrainSurface(field, new TerrainOverlay()), tile, 1f, null);

            Assert.Equal(scattered.Count, count, $"tile ({tile.Position.X:0}, {tile.Position.Y:0}): card count vs near trees");
            for (int i = 0; i < count; i++)
            {
                // Cards use the same 20-float stride as the scatter buffers, so the offsets line
                // up between the two.
                int o = i * 20;
                (float x, float z, float scale) = (huge[o + 3], huge[o + 11], huge[o + 18]);

                Assert.True(scattered.Contains((x, z, scale)),
                    $"card at ({x:0.##}, {z:0.##}) scale {scale:0.##} is not a near tree");
                // Twenty variants, 0 through 19, matching the range ImpostorCardsHoldTheTree
                // measures.
                Assert.InRange(huge[o + 16], 0f, 19f, "card variant");
            }

            // Felling a tree must take its card out too, or a distant forest
            // keeps showing the trees the nearby one lost.
            TreeId cut = TreeIndex.CellOf(huge[3], huge[11]);
            // Felling a single cell must drop exactly one card, so two cards can never share a
            // cell.
            int afterFelling = TreeImpostorField.Build(new TerrainSurface(field, new TerrainOverlay()), tile, 1f, TreeLedger.Stumps(new[] { cut.Packed })).Item2;
            Assert.Equal(count - 1, afterFelling, "cards after felling one tree");

            cards += count;
        }

        Assert.True(cards > 16, $"only {cards} cards compared — not enough forest to trust the result");
    }

    /// <summary>
    /// The atlas is filtered, so the slack around a card's own pixels is read at
    /// the silhouette. Dilation extends the colour and leaves the alpha — doing
    /// it the other way would fatten every card by a texel.
    /// </summary>
    static void ImpostorDilationKeepsAlpha()
    {
        // One opaque pixel in a 5-wide transparent strip.
        byte[] pixels = new byte[5 * 4];
        // Only red is set, so any other channel would stay zero; that is why only red and alpha
        // are checked.
        pixels[2 * 4] = 200;
        pixels[2 * 4 + 3] = 255;

        // Dilating by 2 from pixel 2 reaches both ends of a 5-pixel strip, which is why every
        // pixel is expected to hold red 200.
        TreeImpostorAtlas.Dilate(pixels, 5, 1, 2);

        for (int x = 0; x < 5; x++)
        {
            Assert.Equal(200, pixels[x * 4], $"pixel {x} red after dilation");
            // Alpha must stay 255 only at the source pixel and 0 everywhere else.
            Assert.Equal(x == 2 ? 255 : 0, pixels[x * 4 + 3], $"pixel {x} alpha after dilation");
        }
    }

    /// <summary>
    /// Every card is laid over a tree of that variant, so each has to be at
    /// least as tall as its tree and sit on the ground. Ends with a reload of
    /// the tree material and a full collection.
    /// </summary>
    static void ImpostorCardsHoldTheTree()
    {
        for (int v = 0; v < 20; v++)
        {
            (float size, float baseY) = TreeImpostorAtlas.Measure(v);

            // A 2% slack lets rounding in the measurement pass while still catching a card that is
            // too short.
            Assert.True(size >= TreeMaterial.HeightOf(v) * 0.98f,
                $"variant {v}: card {size:0.00} m is shorter than the tree ({TreeMaterial.HeightOf(v):0.00} m)");
            Assert.InRange(size, 1f, 20f, $"variant {v} card size");
            Assert.InRange(baseY, -1f, 0.5f, $"variant {v} card base");
        }

        // This runs last so that the reload and the collection follow the Measure calls; nothing
        // after it is asserted.
        TreeMaterial.Reload();
        GC.Collect();
        GC.WaitForPendingFinalizers();
    }

    /// <summary>
    /// Nearest is the swing's hit test. It has to name the tree that is
    /// standing, and empty ground has to find nothing — or every swing is a
    /// hit.
    /// </summary>
    static void TreeIndexFindsNearest()
    {
        WorldPreset preset = WorldPreset.Resolve("archipelago");
        var field = new TerrainField(new WorldSeed(1337), preset);
        int checks = 0;

        foreach (Rect2 tile in ForestTiles(field, preset, 1))
        {
            foreach (TreeId id in CellsOf(tile))
            {
                // The loop stops testing after eight trees to keep it cheap; cells with no tree
                // are skipped because Nearest has nothing there to name.
                if (checks >= 8 || !TreeIndex.At(new TerrainSurface(field, new TerrainOverlay()), id, 1f, out TreePlacement found))
                {
                    continue;
                }

                // Standing on the trunk, the swing finds that tree.
                TreePlacement? hit = TreeIndex.Nearest(new TerrainSurface(field, new TerrainOverlay()), found.Position, 4f, null);
                Assert.True(hit.HasValue, $"Nearest found nothing standing on {id}");
                Assert.Equal(id, hit.Value.Id, $"Nearest at the foot of {id} named a different tree");
                checks++;
            }
        }

        Assert.True(checks > 0, "no forested tile to search");

        // And empty ground beside the forest finds nothing at all — otherwise
        // every swing on a tile edge fells something the player never hit.
        foreach (Rect2 tile in BareTiles(field, preset, 1))
        {
            Vector2 mid = tile.Position + tile.Size * 0.5f;
            // The probe sits at height 0 in the middle of the tile with a 3 m radius, so it relies
            // on the bare tile having no tree anywhere near its centre.
            var p = new Vector3(mid.X, 0f, mid.Y);
            Assert.True(TreeIndex.Nearest(new TerrainSurface(field, new TerrainOverlay()), p, 3f, null) is null,
                $"Nearest invented a tree in the middle of an empty tile at ({mid.X:0}, {mid.Y:0})");
        }
    }

    /// <summary>
    /// One felled cell, left out of the scatter: the tile keeps every other
    /// tree, draws one fewer, and asks for nothing in the cut cell at all —
    /// which is what stops the forest regrowing out from under a stump.
    /// </summary>
    static void FelledTreesStayDown()
    {
        WorldPreset preset = WorldPreset.Resolve("archipelago");
        var field = new TerrainField(new WorldSeed(1337), preset);
        int checked_ = 0;

        foreach (Rect2 tile in ForestTiles(field, preset, 1))
        {
            // This count is taken with no ledger and is the baseline the felled count must be
            // exactly one below.
            int before = Standing(field, tile, null);

            // Fell the first standing tree — any will do, they all came from
            // the same seed.
            foreach (TreeId id in CellsOf(tile))
            {
                if (!TreeIndex.At(new TerrainSurface(field, new TerrainOverlay()), id, 1f, out _))
                {
                    continue;
                }

                TreeLedger felled = TreeLedger.Stumps(new[] { id.Packed });

                Assert.Equal(before - 1, Standing(field, tile, felled),
                    $"felling {id} did not remove exactly one tree from the tile");
                Assert.False(TreeIndex.At(new TerrainSurface(field, new TerrainOverlay()), id, 1f, out _, felled), $"the index still grows a tree in felled cell {id}");

                // And only that cell: no tree moved, none appeared, and the
                // cells either side kept their trunks.
                foreach (TreeId other in CellsOf(tile))
                {
                    if (other == id)
                    {
                        continue;
                    }

                    // Both calls are evaluated before Equal, so before_ and after are assigned
                    // even when no tree stands there; the X comparison then holds for empty cells
                    // too.
                    Assert.Equal(TreeIndex.At(new TerrainSurface(field, new TerrainOverlay()), other, 1f, out TreePlacement before_),
                        TreeIndex.At(new TerrainSurface(field, new TerrainOverlay()), other, 1f, out TreePlacement after, felled),
                        $"felling {id} changed whether {other} grows a tree");
                    Assert.Identical(before_.Position.X, after.Position.X, $"felling {id} moved {other}");
                }

                checked_++;
                // One felled tree per tile is enough; the break also keeps the inner loop from
                // felling cells one after another.
                break;
            }
        }

        Assert.True(checked_ > 0, "no forested tile to fell a tree in");
    }

    /// <summary>
    /// A felled cell is not gone — it comes back along the stage ladder, a whole
    /// seeded tree, whole days later. Winds the clock across every boundary that
    /// matters: the exact moment it is cut, just before it is due, just after,
    /// and past the top of the ladder.
    /// </summary>
    static void FelledTreesRegrow()
    {
        const double Day = 86400d;
        const double FelledAt = 100 * Day;

        WorldPreset preset = WorldPreset.Resolve("archipelago");
        var field = new TerrainField(new WorldSeed(1337), preset);
        int checked_ = 0;

        foreach (Rect2 tile in ForestTiles(field, preset, 1))
        {
            foreach (TreeId id in CellsOf(tile))
            {
                // Only a mature tree, so every stage it regrows through can be
                // told apart from it.
                if (!TreeIndex.At(new TerrainSurface(field, new TerrainOverlay()), id, 1f, out TreePlacement grown) || grown.Stage < TreeStage.Mature)
                {
                    continue;
                }

                var felled = new Dictionary<long, double> { [id.Packed] = FelledAt };

                // The ledger as it reads the given number of days after the cut.
                TreeLedger After(double days)
                {
                    // The last argument is passed as 1; its meaning is not shown here.
                    return new TreeLedger(felled, FelledAt + days * Day, 1);
                }

                // Nothing stands on the day of the cut, nor with the clock wound back.
                Assert.False(TreeIndex.At(new TerrainSurface(field, new TerrainOverlay()), id, 1f, out _, After(0d)), $"{id} stands on the day it was cut");
                // A negative elapsed time must still read as a stump, so a clock behind the
                // felling time never brings the tree back early.
                Assert.False(TreeIndex.At(new TerrainSurface(field, new TerrainOverlay()), id, 1f, out _, After(-2d)), $"{id} stands when the clock is wound back");

                // Not one moment early…
                Assert.False(TreeIndex.At(new TerrainSurface(field, new TerrainOverlay()), id, 1f, out _, After(3 - 0.01)), $"{id} regrew before its stump days were up");

                // …and the stump is gone the moment it is due — the same tree,
                // from the same placement code, at the same ground.
                double dueAt = 3.01;
                Assert.True(TreeIndex.At(new TerrainSurface(field, new TerrainOverlay()), id, 1f, out TreePlacement regrown, After(dueAt)), $"{id} did not grow back after {dueAt:0.00} days");
                Assert.Equal(TreeStage.Sapling, regrown.Stage, $"{id} regrown stage");
                Assert.Equal(grown.MeshIndex, regrown.MeshIndex, $"{id} regrew as a different variant");
                Assert.Identical(grown.Position.X, regrown.Position.X, $"{id} regrew somewhere else");

                // A young tree is scaled between the sapling and the grown tree.
                double midYoungAt = 8.01;
                Assert.True(TreeIndex.At(new TerrainSurface(field, new TerrainOverlay()), id, 1f, out TreePlacement young, After(midYoungAt)), $"{id} young");
                Assert.Equal(TreeStage.Young, young.Stage, $"{id} stage after {midYoungAt:0.00} days");
                // The young tree's scale must lie strictly between sapling and mature; this needs
                // a Mature original, which the filter above ensures.
                Assert.True(young.Scale > regrown.Scale && young.Scale < grown.Scale,
                    $"{id} young scale {young.Scale} is not between sapling {regrown.Scale} and grown {grown.Scale}");

                // Past the last stage it is the seed's own tree again, fully grown.
                Assert.True(TreeIndex.At(new TerrainSurface(field, new TerrainOverlay()), id, 1f, out TreePlacement back, After(TreeLifecycle.RegrowthSeconds / Day + 0.01)), $"{id} grown");
                // The whole placement must match the original after RegrowthSeconds, including
                // stage and scale, not just position.
                Assert.Equal(grown, back, $"{id} fully regrown is not the seed's own tree");
                Assert.Equal(TreeGrowth.Grown, After(TreeLifecycle.RegrowthSeconds / Day + 0.01).GrowthOf(id), $"{id} growth once regrown");

                checked_++;
                break;
            }
        }

        Assert.True(checked_ > 0, "no mature tree to fell and regrow");
    }

    /// <summary>A tree cell owned by two tiles is drawn twice, and one owned by
    /// none is never drawn — every cell has to belong to exactly one tile.</summary>
    static void TreeCellsPartitionTiles()
    {
        // Checked at two tile sizes, 48 m and 256 m.
        foreach (float size in new[] { 48f, 256f })
        {
            var owner = new Dictionary<TreeId, Vector2I>();

            for (int tz = -3; tz <= 2; tz++)
            {
                for (int tx = -3; tx <= 2; tx++)
                {
                    var tileCell = new Vector2I(tx, tz);
                    foreach (TreeId id in CellsOf(new Rect2(tx * size, tz * size, size, size)))
                    {
                        // The check comes before the owner is written, so the second claim on a
                        // cell is the one caught.
                        Assert.False(owner.ContainsKey(id), $"{size} m tiles: {id} is in both {owner.GetValueOrDefault(id)} and {tileCell}");
                        owner[id] = tileCell;
                        // TreeIndex.TileOf has to agree with the tile that enumerated the cell, so
                        // a lookup from a cell id finds the same tile.
                        Assert.Equal(tileCell, TreeIndex.TileOf(id, size), $"{size} m tiles: owner of {id}");
                    }
                }
            }

            // Six tiles a side span [-3, 3) tiles on each axis; at one cell per
            // 5 m that is this many cells per axis.
            int expected = Mathf.CeilToInt(3f * size / 5f) - Mathf.CeilToInt(-3f * size / 5f);
            Assert.Equal(expected * expected, owner.Count, $"{size} m tiles: cells covered");
        }
    }

    /// <summary>How many trees of a tile still stand, from the same transform
    /// buffers the renderer uploads.</summary>
    static int Standing(TerrainField field, Rect2 tile, TreeLedger felled)
    {
        int count = 0;
        foreach (TreeGroup group in TreeScatter.Build(new TerrainSurface(field, new TerrainOverlay()), tile, 1f, felled).Groups)
        {
            count += group.Count;
        }
        return count;
    }

    /// <summary>Every cell the tree index assigns to a tile, as tree ids.</summary>
    static IEnumerable<TreeId> CellsOf(Rect2 tile)
    {
        (int baseCx, int baseCz, int cellsX, int cellsZ) = TreeIndex.CellsOf(tile);
        for (int gz = 0; gz < cellsZ; gz++)
        {
            for (int gx = 0; gx < cellsX; gx++)
            {
                yield return new TreeId(baseCx + gx, baseCz + gz);
            }
        }
    }

    /// <summary>
    /// Up to <paramref name="wanted"/> tiles with at least eight trees standing
    /// in them — forest is what the test needs, and forest is found, not
    /// assumed from the same thresholds <see cref="BiomeTable"/> draws with.
    /// </summary>
    static IEnumerable<Rect2> ForestTiles(TerrainField field, WorldPreset preset, int wanted)
    {
        return TilesWhere(field, preset, wanted, forested: true);
    }

    /// <summary>
    /// Tiles where the scatter draws nothing at all — for asserting a swing in
    /// the middle of empty ground finds nothing, which no forested tile can
    /// say, because there a tree always stands somewhere.
    /// </summary>
    static IEnumerable<Rect2> BareTiles(TerrainField field, WorldPreset preset, int wanted)
    {
        return TilesWhere(field, preset, wanted, forested: false);
    }

    static IEnumerable<Rect2> TilesWhere(TerrainField field, WorldPreset preset, int wanted, bool forested)
    {
        int given = 0;
        int scanned = 0;
        foreach ((float x, float z) in Lattice(preset, 21))
        {
            // The scan stops after 400 lattice points even if fewer than wanted were found;
            // callers check the counts themselves.
            if (given >= wanted || ++scanned > 400)
            {
                yield break;
            }

            // The 48 m tile holding this lattice point.
            var tile = new Rect2(Mathf.Floor(x / 48f) * 48f, Mathf.Floor(z / 48f) * 48f, 48f, 48f);

            int standing = 0;
            foreach (TreeGroup group in TreeScatter.Build(new TerrainSurface(field, new TerrainOverlay()), tile, 1f, null).Groups)
            {
                standing += group.Count;
            }

            if (forested ? standing >= 8 : standing == 0)
            {
                given++;
                yield return tile;
            }
        }
    }

    /// <summary>A square grid across the preset's world radius, corners
    /// included.</summary>
    static IEnumerable<(float x, float z)> Lattice(WorldPreset preset, int steps)
    {
        float span = preset.WorldRadius;
        // With 21 steps the stride is a tenth of the radius. The first and last points land on
        // -span and +span, which is what "corners included" means. Steps must be at least 2.
        float stride = (span * 2f) / (steps - 1);
        for (int iz = 0; iz < steps; iz++)
        {
            for (int ix = 0; ix < steps; ix++)
            {
                yield return (-span + ix * stride, -span + iz * stride);
            }
        }
    }

    // Mixed signs and magnitudes, including zero — determinism has to hold for
    // a negative seed exactly as it does for a positive one.
    static readonly int[] Seeds = { 0, 1337, -7, 987654321 };
}
