using System;
using Xunit;
using Zalteno.Core.Client;
using Zalteno.Core.Client.ScreenFx;

namespace Zalteno.Tests;

/// <summary>The client's own rules that run without the engine: how a distance is written on the
/// map, pings and pause screen, the main menu's seasonal calendar, and the screen effects' cold sting.</summary>
public class ClientTests
{
    [Theory]
    [InlineData(0d, "0 m")]
    [InlineData(640.4, "640 m")]
    [InlineData(999.7, "1 km")]
    [InlineData(1500d, "1.5 km")]
    [InlineData(2000d, "2 km")]
    [InlineData(9960d, "1 mil")]
    [InlineData(19079d, "1.9 mil")]
    [InlineData(-250d, "250 m")]
    public void DistancesPickTheirUnitAfterRounding(double metres, string shown) =>
        Assert.Equal(shown, DistanceText.Format(metres));

    [Fact]
    public void TheColdStingSwitchesWithHysteresisAndRampsSmoothly()
    {
        Assert.True(ScreenFxModel.Freezing(-5f, wasFreezing: false));
        // Between the on point (-4 °C) and the off point (-1 °C) the previous state holds.
        Assert.False(ScreenFxModel.Freezing(-2f, wasFreezing: false));
        Assert.True(ScreenFxModel.Freezing(-2f, wasFreezing: true));
        Assert.False(ScreenFxModel.Freezing(0f, wasFreezing: true));
        // -7 °C lies midway between the onset (4 °C) and full bite (-18 °C).
        Assert.Equal(0.5f, ScreenFxModel.Cold(-7f), 3);
        Assert.Equal(0f, ScreenFxModel.Cold(10f));
    }

    [Fact]
    public void TheSeasonalCalendarNamesTheSeasonAndTheEventOfADate()
    {
        var newYear = SeasonalCalendar.Evaluate(new DateTime(2026, 12, 31), allowSouthernHemisphere: false);
        Assert.Equal(SeasonType.Winter, newYear.Season);
        Assert.Equal(SeasonalEventType.NewYear, newYear.Event);

        // Easter Sunday 2026 falls on 5 April.
        var easter = SeasonalCalendar.CalculateEaster(2026);
        Assert.Equal(new DateTime(2026, 4, 5), easter);
        Assert.Equal(SeasonalEventType.Easter, SeasonalCalendar.Evaluate(easter, allowSouthernHemisphere: false).Event);
    }
}
