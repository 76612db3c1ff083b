using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;
using Zalteno.Core.World.Gen;

namespace Zalteno.Tests;

/// <summary>
/// The release world's data files, read engine-free. ContinentLayout.Validate resolves each continent's
/// archetype through WorldPreset, and WorldPreset reads its files through the engine, so neither runs
/// here: the layout goes through ContinentLayout.Parse, the preset and world-type files through plain JSON.
/// </summary>
public class WorldDataTests
{
    private static string DataFile(string name) => WeatherTests.DataFile(name);

    private static JsonElement Json(string name) => JsonDocument.Parse(File.ReadAllText(DataFile(name))).RootElement;

    [Fact]
    public void ShippedLayoutOpensARingOutForItemsThatExist()
    {
        var layout = ContinentLayout.Parse(File.ReadAllText(DataFile("Continents.json")));
        Assert.Equal(0, layout.Home.Ring);

        var items = Directory.GetFiles(DataFile("Items"), "*.json")
            .Select(f => JsonDocument.Parse(File.ReadAllText(f)).RootElement.GetProperty("id").GetString())
            .ToHashSet();
        var gates = layout.Continents.SelectMany(c => c.Gates.Select(g => (From: c, Gate: g))).ToList();
        // A bool, not Assert.Contains: printing a Continent reads Land, which goes through the engine.
        Assert.True(gates.Any(g => layout.Find(g.Gate.Opens)?.Ring > g.From.Ring), "no gate opens a continent on a higher ring");
        foreach (var cost in gates.SelectMany(g => g.Gate.Cost)
                     .Concat(layout.Continents.Where(c => c.Ring > 0).SelectMany(c => c.LandingUnlock)))
        {
            Assert.Contains(cost.Item, items);
            Assert.True(cost.Count > 0, $"{cost.Item} costs {cost.Count}");
        }

        // A deposit that names a continent stands only there, so the layout must hold it.
        foreach (var file in Directory.GetFiles(DataFile("Deposits"), "*.json"))
            if (JsonDocument.Parse(File.ReadAllText(file)).RootElement.TryGetProperty("continents", out var named))
                foreach (var id in named.EnumerateArray())
                    Assert.True(layout.Continents.Any(c => string.Equals(c.Id, id.GetString(), StringComparison.OrdinalIgnoreCase)),
                        $"{Path.GetFileName(file)} names continent '{id}', which the layout lacks");
    }

    [Fact]
    public void NewWorldIsTheReleasePresetAndItNamesTheLayout()
    {
        var types = Json("WorldTypes.json");
        string newWorld = types.GetProperty("new_world").GetString();
        Assert.Equal("continents", newWorld);
        // Menu drops an id that has no preset file without a word, so every listed id needs one.
        foreach (var id in types.GetProperty("menu").EnumerateArray().Concat(types.GetProperty("dev_only").EnumerateArray()))
            Assert.True(File.Exists(DataFile($"Worlds/{id.GetString()}.json")), $"no preset file for '{id}'");
        Assert.DoesNotContain(types.GetProperty("dev_only").EnumerateArray(), id => id.GetString() == newWorld);

        Assert.Equal(ContinentLayout.Path, Json($"Worlds/{newWorld}.json").GetProperty("layout").GetString());
    }
}
