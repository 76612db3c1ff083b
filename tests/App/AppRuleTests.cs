/*
 * Three separate rules, each checked by direct calls: a key binding survives a write-and-parse
 * round trip, release versions order by their numeric parts, and an Alcove loot roll repeats
 * exactly for the same seed, slot and depth.
 */
using System.Linq;
using Godot;
using Xunit;
using Zalteno.Core.App;
using Zalteno.Core.World.Roots;

namespace Zalteno.Tests;

/// <summary>Key bindings' stored form, the update check's version order and an Alcove's loot roll.</summary>
public class AppRuleTests
{
    [Fact]
    public void ABindingReadsBackFromItsStoredForm()
    {
        Bind shortcut = Bind.Key(Key.V, KeyMods.Alt | KeyMods.Shift);
        // ToString gives the stored form, so parsing it back must give a binding equal to the
        // original, modifiers included.
        Assert.True(Bind.TryParse(shortcut.ToString(), out Bind read));
        Assert.Equal(shortcut, read);

        Assert.True(Bind.TryParse("padaxis:1:-", out Bind stick));
        Assert.Equal(Bind.PadAxis(JoyAxis.LeftY, -1), stick);
        Assert.False(Bind.TryParse("key:0", out _));
    }

    [Fact]
    public void ReleaseVersionsCompareByNumber()
    {
        Assert.True(UpdateChecker.CompareVersions("2026.12.02.0930", "v2026.12.10.0800") < 0);
        // "1.10" ranking above "1.9" shows the parts compare as numbers, not as text; the next
        // line shows that a leading v and a trailing zero part are ignored.
        Assert.True(UpdateChecker.CompareVersions("1.10", "1.9") > 0);
        Assert.Equal(0, UpdateChecker.CompareVersions("v1.2.0", "1.2"));
    }

    [Fact]
    public void AnAlcoveRollsTheSameLootFromTheSameSeed()
    {
        AlcoveLoot.Table table = AlcoveLoot.Parse(
            "{\"stacks_min\": 2, \"stacks_max\": 3, \"table\": [" +
            "{\"item\": \"scrap_metal\", \"weight\": 4, \"min\": 2, \"max\": 5}," +
            "{\"item\": \"rope\", \"weight\": 2}, {\"item\": \"bandage\", \"weight\": 1, \"min\": 1, \"max\": 2}]}");

        var first = AlcoveLoot.Roll(table, worldSeed: 1234, slot: 3, depth: 1);
        Assert.Equal(first, AlcoveLoot.Roll(table, 1234, 3, 1));
        Assert.InRange(first.Count, 2, 3);
        Assert.Equal(first.Count, first.Select(drop => drop.Item).Distinct().Count());
    }
}
