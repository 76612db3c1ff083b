using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;
using Zalteno.Core.World.Gen.Features;
using Zalteno.Core.World.Life;

namespace Zalteno.Tests;

/// <summary>The shipped data, read under the keys its loaders read (their Godot parsers need the engine).</summary>
public class ShippedDataTests
{
    private static string DataFile(string name) => WeatherTests.DataFile(name);

    private static JsonElement Read(string path) => JsonDocument.Parse(File.ReadAllText(path)).RootElement;

    [Fact]
    public void DataHoldsWhatTheCodeReads()
    {
        // WreckSites places a vehicle at a landmark by its "wrecks" (keys parsed as LandmarkKind,
        // never a boat) or on a beach by its "beach_chance"; jets lie at airfields instead.
        foreach (string file in Directory.GetFiles(DataFile("Vehicles"), "*.json"))
        {
            var spec = Read(file);
            string kind = spec.GetProperty("kind").GetString();
            if (kind == "jet") continue;
            bool atLandmarks = kind != "boat" && spec.TryGetProperty("wrecks", out var wrecks)
                && wrecks.EnumerateObject().Any(w => Enum.TryParse(w.Name, out LandmarkKind _) && w.Value.GetDouble() > 0);
            bool onBeaches = spec.TryGetProperty("beach_chance", out var beach) && beach.GetDouble() > 0;
            Assert.True(atLandmarks || onBeaches, $"{Path.GetFileName(file)} is never wrecked anywhere");
        }

        // Car reads "looseGrip" from the Driving skill.
        var skills = Read(DataFile("Skills.json")).GetProperty("skills").EnumerateArray()
            .ToDictionary(s => s.GetProperty("id").GetString(), s => s.GetProperty("effects"));
        Assert.Equal(0.15, skills["driving"].GetProperty("looseGrip").GetDouble(), 4);
        Assert.False(skills["piloting"].TryGetProperty("looseGrip", out _));

        // A mount takes an item by its tag; the bench is no weapon station.
        var bench = Read(DataFile("Items/gunsmith_bench.json")).GetProperty("tags").EnumerateArray().Select(t => t.GetString());
        Assert.DoesNotContain("weapon_station", bench);

        // Every boss drop, at every tier, is an item (the file's "id", else its name).
        var items = Directory.GetFiles(DataFile("Items"), "*.json")
            .Select(f => Read(f).TryGetProperty("id", out var id) ? id.GetString() : Path.GetFileNameWithoutExtension(f)).ToHashSet();
        for (int tier = 0; tier <= BossSpecs.MaxTier; tier++)
            foreach (var (item, _) in BossSpecs.BossDropsFor(tier, 1))
                Assert.Contains(item, items);
    }
}
