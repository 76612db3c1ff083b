/*
 * Checks weather-driven models, each through direct calls and returned values. A campfire is
 * stepped second by second in dry air and in a downpour, and the ocean spectrum is measured by a
 * local significant-height helper. Dust lift, water sight and tyre grip are compared across
 * biomes, water kinds and surfaces, with the tyres loaded from the Data folder found by walking up
 * from the test binary.
 */
using System;
using System.IO;
using System.Linq;
using Godot;
using Xunit;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;
using Zalteno.Core.World.Fx;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Water;
using Zalteno.Core.World.Weather;

namespace Zalteno.Tests;

/// <summary>
/// Weather, water, effects and vehicles: a campfire burning down, the sea's wave height, what the
/// wind lifts, how far the water lets you see, and the tyres read from their data file.
/// </summary>
public class WeatherTests
{
    /// <summary>
    /// The h0 array holds four floats per texel; the first two floats of each texel in the run are
    /// squared and summed in double, and the height is 4·sqrt(2·sum).
    /// </summary>
    private static float SignificantHeight(float[] h0, int firstTexel, int texels)
    {
        double sum = 0;
        for (int t = firstTexel; t < firstTexel + texels; t++)
            sum += (double)h0[t * 4] * h0[t * 4] + (double)h0[t * 4 + 1] * h0[t * 4 + 1];
        return 4f * (float)Math.Sqrt(2.0 * sum);
    }

    [Fact]
    public void CampfireBurnsInTheDryAndDrownsInADownpour()
    {
        // A default Environment, with no rain, shelter or water set, is the dry case.
        var dry = new FireSpreadModel.Environment();
        float strength = 0.5f, damp = 0f, snow = 0f;
        for (int second = 0; second < 30; second++)
        {
            // StepCampfire returns the new strength, dampness and snow load; the tuple assignment
            // feeds them into the next call, so the fire's state lives in these locals.
            var step = FireSpreadModel.StepCampfire(strength, damp, snow, dry, 1f);
            (strength, damp, snow) = (step.BurnStrength, step.Dampness, step.SnowLoad);
            Assert.False(step.Extinguished);
        }
        // From 0.5, thirty one-second dry steps must lift the strength above 0.9 without the fire
        // ever going out.
        Assert.True(strength > 0.9f, $"dry tinder brings a fire back up ({strength:0.00})");

        var deluge = new FireSpreadModel.Environment(RainIntensity: 1f);
        int outAfter = -1;
        // The loop stops at the first extinguished step, so outAfter holds that second, or -1 if
        // the fire survived all 300.
        for (int second = 0; second < 300 && outAfter < 0; second++)
        {
            var step = FireSpreadModel.StepCampfire(strength, damp, snow, deluge, 1f);
            (strength, damp, snow) = (step.BurnStrength, step.Dampness, step.SnowLoad);
            if (step.Extinguished) outAfter = second;
        }
        // The lower bound of 5 means a downpour must take a few seconds to put the fire out, and
        // once out the strength is exactly zero.
        Assert.InRange(outAfter, 5, 299);
        Assert.Equal(0f, strength);

        // Under a roof the same rain does not reach the hearth.
        var sheltered = FireSpreadModel.StepCampfire(1f, 0f, 0f, new FireSpreadModel.Environment(RainIntensity: 1f, Sheltered: true), 60f);
        Assert.False(sheltered.Extinguished);
        // Set down in water it goes out at once.
        Assert.True(FireSpreadModel.StepCampfire(1f, 0f, 0f, new FireSpreadModel.Environment(WaterDepthM: 0.5f), 0.1f).Extinguished);
    }

    [Fact]
    public void WindSeaHeightFollowsTheWindAndTheSwellRidesCascadeZero()
    {
        // This is the texel count of one cascade: at four floats per texel, 3 * cascade texels
        // span three cascades, and 4 * cascade floats span exactly the first.
        const int cascade = OceanSpectrum.Size * OceanSpectrum.Size;
        float[] calm = OceanSpectrum.Build(8f, 0f);
        // Hs = 0.21 U² / g: 1.37 m at 8 m/s.
        Assert.Equal(0.21f * 64f / 9.81f, SignificantHeight(calm, 0, 3 * cascade), 2);
        // Uncapped, 40 m/s would give 0.21 × 1600 / 9.81 ≈ 34.3 m, so the height must be clamped
        // to MaxSignificantWaveHeight.
        Assert.Equal(OceanSpectrum.MaxSignificantWaveHeight, SignificantHeight(OceanSpectrum.Build(40f, 0f), 0, 3 * cascade), 2);

        // A standing swell adds its own height to the long waves only, and none is no change.
        float[] swell = OceanSpectrum.Build(8f, 0f, null, 0.8f, 2.1f);
        // Past the first cascade's floats the arrays must match exactly, and the difference over
        // the first cascade alone carries the 0.8 swell height passed in.
        Assert.Equal(calm.Skip(4 * cascade), swell.Skip(4 * cascade));
        var added = new float[4 * cascade];
        for (int i = 0; i < added.Length; i++) added[i] = swell[i] - calm[i];
        Assert.Equal(0.8f, SignificantHeight(added, 0, cascade), 2);
        // A zero swell height must reproduce the calm array exactly, whatever the other swell
        // argument is.
        Assert.Equal(calm, OceanSpectrum.Build(8f, 0f, null, 0f, 1f));

        // A world's swell is fixed by its seed.
        Assert.Equal(OceanSpectrum.SwellHeightFor(42), OceanSpectrum.SwellHeightFor(42));
        // Negative seeds and int.MinValue must still give a height within 0.35–1.1 and an angle
        // within a full turn.
        Assert.InRange(OceanSpectrum.SwellHeightFor(-7), 0.35f, 1.1f);
        Assert.InRange(OceanSpectrum.SwellAngleFor(int.MinValue), 0f, MathF.PI * 2f);
    }

    [Fact]
    public void GaleLiftsDryLooseGroundButNotWetGround()
    {
        // `with` copies the default sample with warm, dry air, so only the arguments passed to At
        // vary between calls.
        var air = WeatherSample.Default with { TemperatureC = 24f, Humidity = 0.2f };
        // Only the biome, the third argument (20 or 5) and the sixth (0 or 1) differ: a 1 in the
        // sixth zeroes the load, and 5 lifts nothing.
        var desert = WindborneDrift.At(air, BiomeTable.Biome.Desert, 20f, 0f, 0f, 0f, 0f);
        var soaked = WindborneDrift.At(air, BiomeTable.Biome.Desert, 20f, 0f, 0f, 1f, 0f);
        var forest = WindborneDrift.At(air, BiomeTable.Biome.Forest, 20f, 0f, 0f, 0f, 0f);
        Assert.True(desert.Load > 0.9f);
        Assert.Equal(0f, soaked.Load);
        Assert.True(forest.Load < desert.Load * 0.2f);
        Assert.Equal(0f, WindborneDrift.At(air, BiomeTable.Biome.Desert, 5f, 0f, 0f, 0f, 0f).Load);
    }

    [Fact]
    public void WaterClaritySeesFurthestThroughTheSea()
    {
        var sea = WaterClarity.For(WaterKind.Sea, 2f, 0f, 0f);
        var pond = WaterClarity.For(WaterKind.Pond, 2f, 0f, 0f);
        var river = WaterClarity.For(WaterKind.River, 2f, 0f, 0f);
        Assert.True(sea.SightMetres > pond.SightMetres && pond.SightMetres > river.SightMetres);
        Assert.True(sea.GodRays >= pond.GodRays && pond.GodRays >= river.GodRays);
        Assert.True(sea.CausticsDistance >= pond.CausticsDistance && pond.CausticsDistance >= river.CausticsDistance);
        // Raising the second argument from 2 to 18 shortens the sea's sight, and an 8 in the third
        // argument shortens the river's.
        Assert.True(WaterClarity.For(WaterKind.Sea, 18f, 0f, 0f).SightMetres < sea.SightMetres);
        Assert.True(WaterClarity.For(WaterKind.River, 2f, 8f, 0f).SightMetres < river.SightMetres);
    }

    internal static string DataFile(string name)
    {
        // The search walks up from the test binary's folder until a directory holding Data
        // appears, and NotNull fails the test if it reaches the root first.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "Data"))) dir = dir.Parent;
        Assert.NotNull(dir);
        return Path.Combine(dir.FullName, "Data", name);
    }

    [Fact]
    public void TyresReadFromTheirDataFileShadeTheGroundsGrip()
    {
        var tyres = TyreSpec.Parse(File.ReadAllText(DataFile("Tyres.json")));
        Assert.Contains(TyreSpec.DefaultId, tyres.Keys);
        var mud = tyres["mud_terrain"];
        var road = tyres["road"];
        // The mud tyre should beat road on Mud and lose to it on Tarmac, and the default tyre's
        // ice grip and cross_country's rolling are expected at 1.
        Assert.True(mud.GripOn(SurfaceKind.Mud) > road.GripOn(SurfaceKind.Mud));
        Assert.True(road.GripOn(SurfaceKind.Tarmac) > mud.GripOn(SurfaceKind.Tarmac));
        Assert.Equal(1f, tyres[TyreSpec.DefaultId].GripOn(SurfaceKind.Ice));
        Assert.Equal(1f, tyres["cross_country"].Rolling);

        // Every vehicle file names a tyre that exists, when it names one.
        foreach (string file in Directory.GetFiles(Path.Combine(Path.GetDirectoryName(DataFile("Tyres.json"))!, "Vehicles"), "*.json"))
        {
            // JsonDocument is disposable and rents pooled memory, hence the using.
            using var spec = System.Text.Json.JsonDocument.Parse(File.ReadAllText(file));
            // Vehicle files without a tyres property are skipped.
            if (spec.RootElement.TryGetProperty("tyres", out var named))
                Assert.Contains(named.GetString(), tyres.Keys);
        }

        // An unknown surface name in a grip table throws FormatException, while empty text parses
        // to an empty set.
        Assert.Throws<FormatException>(() => TyreSpec.Parse("""{ "bad": { "grip": { "Lava": 1.2 } } }"""));
        Assert.Empty(TyreSpec.Parse(""));
    }
}
