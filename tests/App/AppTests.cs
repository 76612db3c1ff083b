/*
 * Checks three pure rules: launch arguments parsed into LaunchOptions, a recipe judged craftable
 * through a lookup of held counts, and a music mood chosen from a situation record. LaunchOptions
 * keeps its results in static properties, so each Parse call replaces the previous results, and
 * every group of assertions must follow the parse it checks.
 */
using System.Collections.Generic;
using Xunit;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.Items;
using Zalteno.Core.World.Sky;

namespace Zalteno.Tests;

/// <summary>The start's launch options, the crafting rule and the music's choice of mood.</summary>
public class AppTests
{
    [Fact]
    public void LaunchOptionsAreParsedFromTheArguments()
    {
        // Single and double dashes are both accepted, as are "=" and space-separated values; with
        // -private among them Public reads false, and Headless comes out true from "--headless"
        // even though the headless argument is false.
        LaunchOptions.Parse(
            ["--headless", "-server", "-world", "nordic", "--seed=42", "-port=28000", "-private",
             "-spawnat=120.5,-40", "-time=18.5", "-difficulty=survival", "--selftest"],
            headless: false, password: "from-env");

        Assert.Equal(AppMode.Server, LaunchOptions.Mode);
        Assert.True(LaunchOptions.Headless);
        Assert.Equal("nordic", LaunchOptions.World);
        Assert.True(LaunchOptions.WorldSpecified);
        Assert.Equal(42, LaunchOptions.Seed);
        Assert.Equal(28000, LaunchOptions.Port);
        Assert.False(LaunchOptions.Public);
        Assert.Equal((120.5f, -40f), LaunchOptions.SpawnAt);
        Assert.Equal(18.5f, LaunchOptions.TimeOfDay);
        Assert.Equal(Difficulty.Survival, LaunchOptions.Difficulty);
        Assert.Equal("from-env", LaunchOptions.Password);

        // A second parse starts again from the defaults; a join address carries its port.
        LaunchOptions.Parse(["-connect=host.lan:4000", "-password=secret"], headless: false);
        Assert.Equal(AppMode.Client, LaunchOptions.Mode);
        Assert.Equal("host.lan", LaunchOptions.ConnectAddress);
        Assert.Equal(4000, LaunchOptions.Port);
        Assert.Equal("secret", LaunchOptions.Password);
        Assert.Null(LaunchOptions.SpawnAt);
        // Public holds three states: it stays null when the arguments set it neither way, and a
        // time of day that was never given is held as a negative number.
        Assert.Null(LaunchOptions.Public);
        Assert.True(LaunchOptions.TimeOfDay < 0f);

        // The space form takes a negative number, and a bracketed IPv6 join address loses its brackets.
        LaunchOptions.Parse(["-seed", "-5", "--connect", "[::1]:7777"], headless: false);
        Assert.Equal(-5, LaunchOptions.Seed);
        Assert.Equal("::1", LaunchOptions.ConnectAddress);
        Assert.Equal(7777, LaunchOptions.Port);
    }

    [Fact]
    public void ARecipeIsCraftableOnlyWithEveryIngredientInHand()
    {
        var axe = new RecipeDefinition
        {
            Id = "axe",
            Output = new RecipeIngredient("axe", 1),
            Ingredients = [new RecipeIngredient("stick", 2), new RecipeIngredient("stone", 3)],
        };
        var held = new Dictionary<string, int> { ["stick"] = 2, ["stone"] = 3 };

        // GetValueOrDefault gives 0 for an item that isn't held, and exactly the required counts
        // (2 sticks, 3 stones) are enough.
        Assert.True(axe.IsCraftable(id => held.GetValueOrDefault(id)));
        held["stone"] = 2;
        Assert.False(axe.IsCraftable(id => held.GetValueOrDefault(id)));
    }

    [Fact]
    public void TheMusicMoodFollowsTheSituation()
    {
        // Calm(12f) is the situation at hour 12 with nothing else going on; each later line
        // changes one or two fields through a record "with" copy to show which field switches the
        // mood.
        MusicSituation calm = MusicSituation.Calm(12f);

        Assert.Equal(MusicMood.Day, MusicPlan.Choose(calm));
        Assert.Equal(MusicMood.Night, MusicPlan.Choose(calm with { Hour = 23f }));
        Assert.Equal(MusicMood.Sea, MusicPlan.Choose(calm with { Travel = MusicTravel.Sailing }));
        // Danger beats the place, and a surge beats everything.
        Assert.Equal(MusicMood.Threat, MusicPlan.Choose(calm with { InDungeon = true, Threat = 0.3f }));
        Assert.Equal(MusicMood.Surge, MusicPlan.Choose(calm with { Threat = 1f, InSurge = true }));
        Assert.Equal(MusicSky.Storm, MusicPlan.SkyOf(Zalteno.Core.World.Weather.WeatherType.Storm));
    }
}
