using System;
using System.Threading;
using Godot;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.Debug.Tests;

using Assert = SelfTest.Assert;

/// <summary>
/// The terrain's shadow map (<see cref="TerrainShadowField"/>): flat ground and an overhead sun
/// cast nothing, a ridge shades the ground behind it lower by the sun's climb each texel, and a
/// recentred map reuses the heights both maps share.
/// </summary>
public static class TerrainShadowTests
{
    /// <summary>The field's texel, metres.</summary>
    private const float Texel = 16f;

    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("flat ground and an overhead or set sun cast no shadow", NothingToShade);
        suite.Test("a ridge shades the ground behind it, one sun climb lower each texel", RidgeShadesBehind);
        suite.Test("a recentred map reuses the shared texels and samples only the new ones", RecentreReuses);
    }

    private static void NothingToShade()
    {
        const int n = 8;
        var flat = new float[n * n];
        Array.Fill(flat, 12f);
        var lit = TerrainShadowField.ShadowHeights(flat, n, 1f, 0.3f, 1f);
        for (int i = 0; i < lit.Length; i++)
            Assert.Near(12f, lit[i], 1e-4f, $"flat ground texel {i} keeps its height");

        var ridge = Ridge(n);
        var overhead = TerrainShadowField.ShadowHeights(ridge, n, 0f, 0f, 1f);
        var set = TerrainShadowField.ShadowHeights(ridge, n, 1f, 0f, 0f);
        for (int i = 0; i < ridge.Length; i++)
        {
            Assert.Equal(ridge[i], overhead[i], $"overhead sun: texel {i} is its own ground");
            Assert.Equal(ridge[i], set[i], $"set sun: texel {i} is its own ground");
        }
    }

    private static void RidgeShadesBehind()
    {
        const int n = 8;
        var ridge = Ridge(n);
        // The sun at 45 degrees straight down the rows: the ray climbs one texel's width per row.
        var map = TerrainShadowField.ShadowHeights(ridge, n, 1f, 0f, 1f);
        for (int row = 0; row < n - 1; row++)
        {
            float expected = Math.Max(0f, 100f - (n - 1 - row) * Texel);
            Assert.Near(expected, map[row * n + 3], 1e-3f, $"row {row} lies under the ridge's shadow");
        }
        Assert.Near(100f, map[(n - 1) * n + 3], 1e-4f, "the ridge itself keeps its height");
        Assert.Near(0f, map[0 * n + 3], 1e-4f, "the shadow never dips under the ground");
    }

    private static void RecentreReuses()
    {
        const int n = 16;
        int calls = 0;
        Func<float, float, float> height = (x, z) =>
        {
            Interlocked.Increment(ref calls);
            return x * 0.5f - z * 0.25f;
        };
        var first = TerrainShadowField.Resample(null, default, Vector2.Zero, n, height);
        Assert.Equal(n * n, calls, "a first map samples every texel");

        calls = 0;
        var moved = new Vector2(Texel, 0f);
        var second = TerrainShadowField.Resample(first, Vector2.Zero, moved, n, height);
        Assert.Equal(n, calls, "one texel east samples only the new column");
        var fresh = TerrainShadowField.Resample(null, default, moved, n, (x, z) => x * 0.5f - z * 0.25f);
        for (int i = 0; i < fresh.Length; i++)
            Assert.Near(fresh[i], second[i], 1e-4f, $"texel {i} matches a fresh sampling");
    }

    /// <summary>Flat ground at 0 with a 100 m ridge along the row nearest the sun.</summary>
    private static float[] Ridge(int n)
    {
        var ground = new float[n * n];
        for (int x = 0; x < n; x++)
            ground[(n - 1) * n + x] = 100f;
        return ground;
    }
}
