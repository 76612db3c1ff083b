using System;
using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Debug.Tests;

/// Clouds are defined by what the fragment shaders read from the volumes, so
/// the value tests pin the noise and the weather-map channels rather than any
/// picture. The property that would show on screen as a seam is checked first.
public static class CloudTests
{
    /// <summary>
    /// The volumes are built with fixed seeds. Lazy builds each one once and shares it across the
    /// tests.
    /// </summary>
    private static readonly Lazy<byte[]> Shape = new(() => CloudNoise.BuildShape(377101));
    private static readonly Lazy<byte[]> Detail = new(() => CloudNoise.BuildDetail(866209));

    public static void Register(Suite suite)
    {
        suite.Test("detail volume is deterministic", DetailIsDeterministic);
        suite.Test("shape volume tiles without a seam", () => Tiles(Shape.Value, 128, "shape"));
        suite.Test("detail volume tiles without a seam", () => Tiles(Detail.Value, 64, "detail"));
        suite.Test("coverage threshold keeps the asked-for fraction", CoverageMeansFraction);
        suite.Test("weather-map channels stay in range", MapChannelsInRange);
    }

    private static void DetailIsDeterministic()
    {
        byte[] first = CloudNoise.BuildDetail(866209);
        // The second build is compared with the cached one, so both builds must come out byte for
        // byte the same.
        byte[] second = Detail.Value;
        Assert.Equal(second.Length, first.Length, "detail volume size");
        for (var i = 0; i < second.Length; i++)
            if (first[i] != second[i])
                Assert.Fail($"detail voxel {i} differs between two builds ({second[i]} vs {first[i]})");
    }

    /// Both volumes wrap: the march exits one face and re-enters the opposite
    /// one. A wrap edge that jumps further than a step inside the volume is a
    /// band across the sky, so the two steps have to be comparable.
    private static void Tiles(byte[] voxels, int size, string name)
    {
        double inside = 0;
        double wrap = 0;
        var samples = 0;
        for (var z = 0; z < size; z++)
            for (var y = 0; y < size; y++)
            {
                // The inside step is taken mid-volume, between x = size/2 - 1 and x = size/2, and
                // compared with the wrap step between x = size-1 and x = 0.
                int deep = size / 2;
                inside += Math.Abs(voxels[CloudNoise.Index(deep, y, z, size)]
                                   - voxels[CloudNoise.Index(deep - 1, y, z, size)]);
                wrap += Math.Abs(voxels[CloudNoise.Index(0, y, z, size)]
                                 - voxels[CloudNoise.Index(size - 1, y, z, size)]);
                samples++;
            }
        inside /= samples;
        wrap /= samples;
        // The wrap may be 1.6 times the inside step plus one byte level, and the extra 1 keeps a
        // very smooth volume from failing on rounding.
        Assert.True(wrap <= inside * 1.6 + 1, $"{name} volume: mean step across the wrap {wrap:F2} against {inside:F2} inside");
    }

    /// Cover is the quantile of the shape volume the renderer thresholds at,
    /// so the fraction kept has to match the cover the weather map asks for.
    private static void CoverageMeansFraction()
    {
        byte[] voxels = Shape.Value;
        foreach (var cover in new[] { 0.15f, 0.35f, 0.6f, 0.9f })
        {
            // For example, cover 0.35 gives round(0.65*255) = 166, and strictly more than 35%
            // (±3%) of the voxels must be above it.
            var threshold = (int)MathF.Round((1f - cover) * 255f);
            long above = 0;
            foreach (byte voxel in voxels)
                if (voxel > threshold)
                    above++;
            Assert.Near(cover, above / (float)voxels.Length, 0.03f, $"fraction of the shape volume kept at cover {cover}");
        }
    }

    private static void MapChannelsInRange()
    {
        WeatherSample fair = WeatherSample.Default;
        WeatherSample storm = fair with
        {
            CloudCover = 1f, CloudOpacity = 1f, PrecipitationMmH = 45f, Instability = 1f,
        };
        foreach (WeatherSample sky in new[] { fair, storm })
        {
            Assert.InRange(CloudLayer.Towering(sky), 0, 1, "towering");
            Assert.InRange(CloudLayer.Wetness(sky), 0, 1, "wetness");
        }
        // Raising cover, opacity, precipitation and instability together has to raise both
        // channels, and not only keep them within 0 to 1.
        Assert.True(CloudLayer.Towering(storm) > CloudLayer.Towering(fair), "a storm stands taller than fair weather");
        Assert.True(CloudLayer.Wetness(storm) > CloudLayer.Wetness(fair), "a storm is darker than fair weather");
    }
}
