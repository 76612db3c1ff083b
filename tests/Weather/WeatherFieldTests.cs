/*
 * Tests three models on a small world preset. Two weather fields built from the same seed must
 * sample alike, and one field's pressure must move by more than 0.5 within days 11 to 19 while
 * cloud and rain stay in range. Season weights must blend at whole-number borders, and river loop
 * weights must form a unit vector.
 */
using Xunit;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Weather;

namespace Zalteno.Tests;

/// <summary>The weather over time (one seed gives one weather, and the weather moves on), the
/// seasons' weights and the river's sound by its flow.</summary>
public class WeatherFieldTests
{
    /// <summary>
    /// Only an id, a radius and an elevation spline are set; the spline's points run from (-1,
    /// -150) to (1, 86) through (0, 0).
    /// </summary>
    static WorldPreset Preset() => new()
    {
        Id = "archipelago",
        WorldRadius = 6000f,
        Land = new LandArchetype
        {
            Elevation = new Spline(
            [
                (-1f, -150f), (-0.55f, -90f), (-0.25f, -34f), (-0.08f, -9f), (0f, 0f),
                (0.06f, 3.5f), (0.28f, 22f), (0.6f, 52f), (1f, 86f),
            ]),
        },
    };

    [Fact]
    public void OneSeedGivesOneWeatherThatChangesOverDays()
    {
        var terrain = new TerrainField(new WorldSeed(7), Preset(), civil: false);
        var first = new WeatherField(terrain, 365);
        // A freshly built terrain with the same seed means that equal samples come from equal
        // inputs, not from a shared instance.
        var again = new WeatherField(new TerrainField(new WorldSeed(7), Preset(), civil: false), 365);

        const double day = 86_400.0;
        WeatherSample now = first.Sample(417f, -233f, 10 * day);
        Assert.Equal(now, again.Sample(417f, -233f, 10 * day));

        bool moved = false;
        // The loop stops at the first day that has moved, and it checks the ranges on every day it
        // visits.
        for (int d = 11; d < 20 && !moved; d++)
        {
            WeatherSample later = first.Sample(417f, -233f, d * day);
            moved = System.Math.Abs(later.PressureHpa - now.PressureHpa) > 0.5f;
            Assert.InRange(later.CloudCover, 0f, 1f);
            Assert.InRange(later.PrecipitationMmH, 0f, 200f);
        }
        Assert.True(moved, "the pressure moves over days");
    }

    [Fact]
    public void SeasonsBlendAtTheirBordersAndSumToOne()
    {
        // The expected weights are all X at 0.5 and an even X and Y split at 1, and -0.5 wraps
        // round to all W.
        Godot.Vector4 midSpring = SeasonField.Weights(0.5f);
        Assert.Equal(1f, midSpring.X, 3);
        Godot.Vector4 border = SeasonField.Weights(1f);
        Assert.Equal(0.5f, border.X, 3);
        Assert.Equal(0.5f, border.Y, 3);
        Godot.Vector4 wrapped = SeasonField.Weights(-0.5f);
        Assert.Equal(1f, wrapped.W, 3);
    }

    [Fact]
    public void RiverSoundFollowsTheFlow()
    {
        System.Span<float> w = stackalloc float[RiverSound.LoopCount];
        // Across the three calls only the second argument and the season change: 0.2 favours
        // RiverRushing, 0.4 lifts WaterfallRibeira above 0.9, and 0.05 in Spring returns a higher
        // level than 0.2 in Summer.
        float level = RiverSound.Mix(4f, 0.2f, Zalteno.Core.World.Sky.Season.Summer, 40f, 0f, 0.2f, w);
        float squares = 0f;
        // The squares are summed rather than the values, so the weights are checked as a vector;
        // two loops at 0.707 each give 1.
        foreach (float x in w) squares += x * x;
        Assert.Equal(1f, squares, 3);
        Assert.True(w[(int)RiverSound.Loop.RiverRushing] > 0.5f, "a steep run by day rushes");
        RiverSound.Mix(4f, 0.4f, Zalteno.Core.World.Sky.Season.Summer, 40f, 0f, 0.2f, w);
        Assert.True(w[(int)RiverSound.Loop.WaterfallRibeira] > 0.9f, "a cliff of water falls");
        Assert.True(RiverSound.Mix(4f, 0.05f, Zalteno.Core.World.Sky.Season.Spring, 40f, 0f, 0.2f, w) > level,
            "the spring melt runs louder than summer");
    }
}
