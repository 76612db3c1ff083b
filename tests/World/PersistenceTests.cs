/*
 * Checks that Homecoming.Compose turns an away time, a list of AwayEvents and an optional
 * WeatherRecap into report lines: a header with the duration, a weather line when a recap is
 * given, then merged event lines.
 */
using Godot;
using Xunit;
using Zalteno.Core.World.Persistence;

namespace Zalteno.Tests;

/// <summary>Persistence: what the world tells its players about the time they were away.</summary>
public class PersistenceTests
{
    [Fact]
    public void AwayReportAddsUpAndTellsTheftsFirst()
    {
        // Away time 2 × Catchup.Day + 6 × 3600 seconds shows as 2 d 6 h in the header.
        var lines = Homecoming.Compose(2 * Catchup.Day + 6 * 3600,
        [
            new AwayEvent(1, Vector3.Zero, "Wood Wall damaged"),
            new AwayEvent(2, Vector3.Zero, "Wood Wall damaged"),
            new AwayEvent(3, Vector3.Zero, "Scavengers took {0} left outside", 1, "the Axe"),
            new AwayEvent(4, Vector3.Zero, "Scavengers took {0} left outside", 1, "the Bandage"),
        ], new WeatherRecap(9, 0, -3f, 8f));
        // Thefts with different subjects join into one line with "and" and come before the damage,
        // though logged later; the two identical damage events fold into "×2".
        Assert.Equal(
        [
            "While you were away (2 d 6 h):",
            "Weather: rain 9 h · frost, down to -3 °C.",
            "Scavengers took the Axe and the Bandage left outside",
            "Wood Wall damaged ×2",
        ], lines);
        // Identical twins, subject-filled as the drops note them: each kind is one line.
        var rotted = Homecoming.Compose(600,
        [
            new AwayEvent(1, Vector3.Zero, "{0} rotted away", 1, "Raw Meat"),
            new AwayEvent(2, Vector3.Zero, "{0} rotted away", 1, "Raw Meat"),
            new AwayEvent(3, Vector3.Zero, "Scavengers took {0} left outside", 1, "the Axe"),
            new AwayEvent(4, Vector3.Zero, "Scavengers took {0} left outside", 1, "the Axe"),
            new AwayEvent(5, Vector3.Zero, "Scavengers took {0} left outside", 1, "the Bandage"),
        ]);
        Assert.Equal(["Raw Meat rotted away ×2", "Scavengers took the Axe and the Bandage left outside"], rotted[1..]);
        // With no events, the line after the header says that nothing changed.
        Assert.Equal("Nothing at the base has changed.", Homecoming.Compose(600, [])[1]);
        Assert.Equal("40 min", Homecoming.Duration(2400));
        Assert.Equal("3 d", Homecoming.Duration(3 * Catchup.Day));
    }
}
