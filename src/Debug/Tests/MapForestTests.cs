/*
 * Paints map tiles of a seed-42 archipelago world with MapPainter and scores the RGB bytes it
 * returns. Split tiles must equal one continuous paint, and wooded ground must show
 * canopy-coloured pixels while a point near the world rim shows none. A TreeLedger that removes
 * every tree cell must thin those pixels, and a regrown ledger must restore them exactly.
 * PickTreeKind must also give each biome its expected species mix. The paint tests share
 * FindWoodedOrigin to choose a forested tile and CountDarkCanopyPixels to reduce a tile to one
 * number.
 */
using System;
using Godot;
using Zalteno.Core.Client.Map;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Map;

namespace Zalteno.Core.Debug.Tests;

public static class MapForestTests {
    public static void Register(SelfTest.Suite suite) {
        suite.Test("adjacent tiles agree bit-for-bit across their shared seam", TilesAreSeamless);
        suite.Test("wooded tiles carry tree symbols while open country stays clear", WoodedTilesCarrySymbols);
        suite.Test("felling a forest clears its map symbols and regrowth restores them", FellingClearsAndRegrowthRestores);
        suite.Test("biome species mix produces plausible and varied tree symbols", BiomeSpeciesArePlausibleAndMixed);
    }

    private static void TilesAreSeamless() {
        WorldPreset preset = WorldPreset.Resolve("archipelago");
        var field = new TerrainField(new WorldSeed(42), preset);
        (float origin_x, float origin_z) = FindWoodedOrigin(field);

        // Both tiles span 256 world units at 128 pixels, and the whole spans 512 units at 256
        // pixels. All three therefore sample 2 units per pixel, so the split tiles should coincide
        // with the left and right halves of the whole image.
        byte[] rgb_left = MapPainter.Paint(field, origin_x, origin_z, 256f, 128);
        byte[] rgb_right = MapPainter.Paint(field, origin_x + 256f, origin_z, 256f, 128);
        byte[] rgb_whole = MapPainter.Paint(field, origin_x, origin_z, 512f, 256);

        int mismatched = 0;
        for (int y = 0; y < 128; y++) {
            for (int x = 0; x < 128; x++) {
                // Buffers are row-major with 3 bytes per pixel, and the whole image has 256-pixel
                // rows. Pixel (x=2, y=1) sits at 390 in a tile, at 774 in the whole for the left
                // half, and at 1158 for the right half, which is offset by 128 columns.
                int left = (y * 128 + x) * 3;
                int left_in_whole = (y * 256 + x) * 3;
                int right_in_whole = (y * 256 + 128 + x) * 3;
                if (rgb_left[left] != rgb_whole[left_in_whole] || rgb_left[left + 1] != rgb_whole[left_in_whole + 1] || rgb_left[left + 2] != rgb_whole[left_in_whole + 2]
                    || rgb_right[left] != rgb_whole[right_in_whole] || rgb_right[left + 1] != rgb_whole[right_in_whole + 1] || rgb_right[left + 2] != rgb_whole[right_in_whole + 2]) {
                    mismatched += 1;
                }
            }
        }

        SelfTest.Assert.Equal(0, mismatched, "split tiles match the continuous paint across the seam");
    }

    private static void WoodedTilesCarrySymbols() {
        WorldPreset preset = WorldPreset.Resolve("archipelago");
        var field = new TerrainField(new WorldSeed(42), preset);
        (float origin_x, float origin_z) = FindWoodedOrigin(field);

        byte[] wooded_rgb = MapPainter.Paint(field, origin_x, origin_z, 256f, 128);
        int wooded_pixels = CountDarkCanopyPixels(wooded_rgb);
        SelfTest.Assert.True(wooded_pixels >= 80, $"expected tree symbol pixels in wooded tile, got {wooded_pixels}");

        // This tile starts at 98% of the preset's world radius on the x axis, with z at 0, and
        // must contain no canopy-coloured pixel at all.
        byte[] sea_rgb = MapPainter.Paint(field, field.Preset.WorldRadius * 0.98f, 0f, 256f, 128);
        SelfTest.Assert.Equal(0, CountDarkCanopyPixels(sea_rgb), "sea tile has no tree symbol pixels");
    }

    private static void FellingClearsAndRegrowthRestores() {
        WorldPreset preset = WorldPreset.Resolve("archipelago");
        var field = new TerrainField(new WorldSeed(42), preset);
        (float origin_x, float origin_z) = FindWoodedOrigin(field);

        byte[] pristine = MapPainter.Paint(field, origin_x, origin_z, 256f, 128);
        int pristine_pixels = CountDarkCanopyPixels(pristine);
        SelfTest.Assert.True(pristine_pixels >= 80, $"expected wooded tile to start with tree symbols, got {pristine_pixels}");

        var removed = new System.Collections.Generic.Dictionary<long, double>();
        // Cells are 5 units wide, and the range reaches 16 units past each tile edge. With
        // origin_x = 256 that gives cells floor(240/5) = 48 through floor(528/5) = 105.
        int min_cell_x = (int)System.MathF.Floor((origin_x - 16f) / 5f);
        int max_cell_x = (int)System.MathF.Floor((origin_x + 256f + 16f) / 5f);
        int min_cell_z = (int)System.MathF.Floor((origin_z - 16f) / 5f);
        int max_cell_z = (int)System.MathF.Floor((origin_z + 256f + 16f) / 5f);
        for (int cz = min_cell_z; cz <= max_cell_z; cz++) {
            for (int cx = min_cell_x; cx <= max_cell_x; cx++) {
                // Every cell in the range gets an entry keyed by its packed TreeId with the value
                // 0.0, whether or not a tree stands there.
                removed[new TreeId(cx, cz).Packed] = 0.0;
            }
        }
        var cleared = new TreeLedger(removed, null, 0.0, 1);
        byte[] cleared_rgb = MapPainter.Paint(field, origin_x, origin_z, 256f, 128, ledger: cleared);
        int cleared_pixels = CountDarkCanopyPixels(cleared_rgb);
        // Integer division sets the bar: with 200 pristine pixels, the cleared tile must fall
        // under 50.
        SelfTest.Assert.True(cleared_pixels < pristine_pixels / 4, $"clear-cut forest should drop tree symbols (pristine={pristine_pixels}, cleared={cleared_pixels})");

        // Same removal table, but the third argument moves from 0.0 to
        // TreeLifecycle.RegrowthSeconds + 1.0. The tile must then be byte-identical to the
        // pristine one.
        var regrown = new TreeLedger(removed, null, TreeLifecycle.RegrowthSeconds + 1.0, 2);
        byte[] regrown_rgb = MapPainter.Paint(field, origin_x, origin_z, 256f, 128, ledger: regrown);
        int mismatched = 0;
        for (int index = 0; index < pristine.Length; index++) {
            if (pristine[index] != regrown_rgb[index]) {
                mismatched += 1;
            }
        }
        SelfTest.Assert.Equal(0, mismatched, "regrown forest matches pristine map tile bit-for-bit");
    }

    private static void BiomeSpeciesArePlausibleAndMixed() {
        // A moderate, mixed stand: plenty of variety within each biome.
        var stand = new Stand(1.0f, 3.0f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f);
        int[] forest = CountKindsFor(BiomeTable.Biome.Forest, in stand);
        SelfTest.Assert.True(forest[(int)MapPainter.MapTreeKind.Birch] > 0, "Forest includes birch");
        SelfTest.Assert.True(forest[(int)MapPainter.MapTreeKind.Conifer] > 0, "Forest includes conifers in mixed stands");
        SelfTest.Assert.True(forest[(int)MapPainter.MapTreeKind.Maple] > 0, "Forest includes maples");

        int[] taiga = CountKindsFor(BiomeTable.Biome.Taiga, in stand);
        SelfTest.Assert.True(taiga[(int)MapPainter.MapTreeKind.Conifer] > taiga[(int)MapPainter.MapTreeKind.Birch] * 4, "Taiga is predominantly conifer");

        int[] rainforest = CountKindsFor(BiomeTable.Biome.Rainforest, in stand);
        SelfTest.Assert.True(rainforest[(int)MapPainter.MapTreeKind.Maple] > rainforest[(int)MapPainter.MapTreeKind.Birch] * 2, "Rainforest is predominantly maple");

        int[] swamp = CountKindsFor(BiomeTable.Biome.Swamp, in stand);
        SelfTest.Assert.True(swamp[(int)MapPainter.MapTreeKind.Dead] > swamp[(int)MapPainter.MapTreeKind.Birch], "Swamp favours dead snags");
        SelfTest.Assert.True(swamp[(int)MapPainter.MapTreeKind.Birch] > 0, "Swamp still mixes in birch");

        int[] desert = CountKindsFor(BiomeTable.Biome.Desert, in stand);
        SelfTest.Assert.Equal(100, desert[(int)MapPainter.MapTreeKind.Dead], "Desert only produces dead snags");
    }

    /// <summary>
    /// Puts weight 1 on the given biome and 0 in the other 14 slots, then feeds 100 evenly spaced
    /// jitter values through PickTreeKind and tallies the kinds returned. The result is
    /// deterministic and sums to 100, so Desert's 100 means every draw was a dead snag.
    /// </summary>
    private static int[] CountKindsFor(BiomeTable.Biome biome, in Stand stand) {
        Span<float> weights = stackalloc float[15];
        weights[(int)biome] = 1f;
        var counts = new int[4];
        const int Samples = 100;
        for (int step = 0; step < Samples; step++) {
            // Jitter runs 0.005, 0.015, ..., 0.995, the midpoints of 100 equal slices of the unit
            // range.
            float jitter = (step + 0.5f) / Samples;
            counts[(int)MapPainter.PickTreeKind(weights, in stand, jitter)] += 1;
        }
        return counts;
    }

    /// <summary>
    /// A pixel counts when green is under 85, more than 10 above red and more than 4 above blue.
    /// (40, 70, 60) counts; (60, 70, 60) does not, because 70 only ties red plus 10.
    /// </summary>
    private static int CountDarkCanopyPixels(byte[] rgb) {
        var count = 0;
        for (int i = 0; i < rgb.Length; i += 3) {
            byte r = rgb[i];
            byte g = rgb[i + 1];
            byte b = rgb[i + 2];
            if (g < 85 && g > r + 10 && g > b + 4) {
                count += 1;
            }
        }
        return count;
    }

    /// <summary>
    /// Walks a 13 by 13 grid of 256-unit tile origins from -1536 to 1536, z outer and x inner. It
    /// returns the first tile whose centre, 128 units in, has cover of at least 2, height of at
    /// least 2 and base tree density of at least 0.004.
    /// </summary>
    private static (float, float) FindWoodedOrigin(TerrainField field) {
        var seeds = ForestStand.SeedsFor(field.Seed);
        Span<float> weights = stackalloc float[15];
        for (int dz = -6; dz <= 6; dz++) {
            for (int dx = -6; dx <= 6; dx++) {
                float origin_x = dx * 256f;
                float origin_z = dz * 256f;
                float cx = origin_x + 128f;
                float cz = origin_z + 128f;
                // The cover check needs only the seeds, so terrain sampling, slope and biome
                // weights are computed only for candidates that pass it.
                if (ForestStand.CoverAt(in seeds, cx, cz, out _) < 2f) {
                    continue;
                }
                TerrainSample sample = field.Sample(cx, cz);
                if (sample.Height < 2f) {
                    continue;
                }
                float slope = field.SlopeDegrees(cx, cz);
                BiomeTable.Jitter jitter = BiomeTable.Sample(field.JitterSeed, cx, cz);
                BiomeTable.Weights(sample.Height, sample.Temperature, sample.Moisture, slope, jitter, weights);
                if (TreeProfiles.BaseDensity(weights, sample.Height, slope) < 0.004f) {
                    continue;
                }
                return (origin_x, origin_z);
            }
        }
        // When no candidate qualifies, the search falls back to the world origin, and the callers
        // paint there without checking.
        return (0f, 0f);
    }
}
