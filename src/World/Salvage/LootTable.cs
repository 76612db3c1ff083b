using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.World.Gen.Features;

namespace Zalteno.Core.World.Salvage;

/// <summary>
/// One weighted salvage find. Data, not a type: a new thing to find is a new row in salvage.json, not a
/// new class to wire up.
/// </summary>
/// <param name="Item">The bare item (scrap, fuel, ammunition, a food tin).</param>
/// <param name="Weight">Its share of the wrecks that do yield anything.</param>
/// <param name="Kinds">The <see cref="LandmarkKind"/>s it belongs to. Empty means every kind.</param>
/// <param name="Min">Fewest of it, inclusive.</param>
/// <param name="Max">Most of it, inclusive. Clamped up to <see cref="Min"/> if the file gets that wrong.</param>
public readonly record struct SalvageFind(
    string Item,
    float Weight,
    int Min,
    int Max,
    IReadOnlyList<LandmarkKind> Kinds
);

/// <summary>
/// What a wreck site gives up, read from <c>res://Data/Loot/salvage.json</c>.
/// </summary>
/// <remarks>
/// <para>
/// How often a site yields anything at all is read from the <c>chance</c> block by kind; which finds it
/// can give is decided by each find's kinds and weight.
/// </para>
/// <para>
/// The roll is from <see cref="RandomNumberGenerator"/>, not from a hash of the id, so two ships taking
/// from the same place do not come away with the same thing.
/// </para>
/// </remarks>
public static class SalvageLoot
{
    /// <summary>
    /// Read once on first use and cached in the static state below until Reload is called.
    /// </summary>
    public const string Path = "res://Data/Loot/salvage.json";

    private static readonly List<SalvageFind> Finds = new();

    private static readonly Dictionary<LandmarkKind, float> Chances = new();

    private static bool _loaded;

    /// <summary>Every find, for a test that wants the shape of the table.</summary>
    public static IReadOnlyList<SalvageFind> All
    {
        get
        {
            Load();
            return Finds;
        }
    }

    /// <summary>
    /// The chance a site of <paramref name="kind"/> yields anything, 0..1. Zero for a kind the table does
    /// not say, which is a kind that does not salvage at all.
    /// </summary>
    public static float ChanceAt(LandmarkKind kind)
    {
        Load();
        return Chances.GetValueOrDefault(kind, 0f);
    }

    /// <summary>Re-read the file.</summary>
    public static void Reload()
    {
        _loaded = false;
        Load();
    }

    /// <summary>
    /// Decide what a site breaks open into: nothing, or one bare stack. The chance decides whether the
    /// wreck gives anything at all; the weights decide what.
    /// </summary>
    /// <param name="kind">Which kind of site this is, for <see cref="ChanceAt"/> and the find's kinds.</param>
    /// <param name="rng">The ship's roll. Not the world's — see the class notes.</param>
    /// <returns>The item to put on the ground, or null.</returns>
    public static ItemStack? Roll(LandmarkKind kind, RandomNumberGenerator rng)
    {
        Load();
        // A kind missing from the chance block has chance 0, and Randf() is never below 0, so that
        // kind never yields anything.
        if (rng.Randf() >= ChanceAt(kind)) return null;

        float total = 0f;
        foreach (var find in Finds)
        {
            if (Allows(find, kind))
            {
                total += find.Weight;
            }
        }
        // No allowed find with a positive weight: there is nothing to pick from, so the site
        // yields nothing.
        if (total <= 0f) return null;

        // Walk the allowed finds, subtracting each weight until the pick reaches zero or below.
        // With weights 3 and 1 (total 4), a pick of 3.5 leaves 0.5 after the first find and lands
        // on the second.
        float pick = (float)(rng.Randf() * total);
        foreach (var find in Finds)
        {
            if (!Allows(find, kind)) continue;
            pick -= find.Weight;
            if (pick > 0f) continue;

            // RandiRange includes both ends. The loader already keeps Min at 1 or more and Max at
            // Min or more.
            int count = find.Max > find.Min ? rng.RandiRange(find.Min, find.Max) : find.Min;
            return new ItemStack(find.Item, Mathf.Max(1, count));
        }
        // Reached only if float rounding leaves the pick slightly above zero after the last
        // allowed find.
        return null;
    }

    private static bool Allows(SalvageFind find, LandmarkKind kind) =>
        find.Kinds.Count == 0 || find.Kinds.Contains(kind);

    private static void Load()
    {
        if (_loaded) return;
        // Set before reading, so a missing or broken file is not re-read on every call. Only
        // Reload retries it.
        _loaded = true;
        Finds.Clear();
        Chances.Clear();

        // Without the file both tables stay empty, so ChanceAt is 0 for every kind.
        if (!FileAccess.FileExists(Path))
        {
            GD.PrintErr($"[loot] no salvage table at '{Path}'; wrecks will give up scrap and nothing else.");
            return;
        }
        var root = Json.ParseString(FileAccess.GetFileAsString(Path)).AsGodotDictionary();
        if (root is null) { GD.PrintErr($"[loot] '{Path}' is not a JSON object."); return; }

        if (root.TryGetValue("chance", out Variant chanceV) && chanceV.AsGodotDictionary() is { } chance)
        {
            foreach (var key in chance.Keys)
            {
                // Keys are matched ignoring case. A key that names no LandmarkKind is dropped
                // silently, and a chance outside 0..1 is clamped into it.
                if (Enum.TryParse<LandmarkKind>(key.AsString(), ignoreCase: true, out var kind))
                {
                    Chances[kind] = Mathf.Clamp((float)chance[key].AsDouble(), 0f, 1f);
                }
            }
        }

        if (root.TryGetValue("finds", out Variant findsV)
            && findsV.AsGodotArray() is { } finds)
        {
            foreach (var entry in finds)
            {
                var row = entry.AsGodotDictionary();
                if (row is null || !row.TryGetValue("item", out var itemV)) continue;

                string item = itemV.AsString();
                // Dropped here, so Roll only ever returns item ids that exist in ItemDatabase.
                if (!ItemDatabase.Has(item))
                {
                    GD.PrintErr($"[loot] '{Path}' offers '{item}', which is not an item.");
                    continue;
                }

                // Only a two-element "count" array is read, and anything else means exactly one.
                // [0, -3] loads as 1..1, and [3, 2] loads as 3..3.
                int min = 1, max = 1;
                if (row.TryGetValue("count", out Variant countV)
                    && countV.AsGodotArray() is { Count: 2 } count)
                {
                    min = Mathf.Max(1, count[0].AsInt32());
                    max = Mathf.Max(min, count[1].AsInt32());
                }

                // Unknown kind names are skipped. A row whose names are all unknown ends with an
                // empty list, and an empty list allows every kind.
                var kinds = new List<LandmarkKind>();
                if (row.TryGetValue("kinds", out Variant kindsV)
                    && kindsV.AsGodotArray() is { } kindsArray)
                {
                    foreach (var kv in kindsArray)
                    {
                        if (Enum.TryParse<LandmarkKind>(kv.AsString(), ignoreCase: true, out var parsed))
                        {
                            kinds.Add(parsed);
                        }
                    }
                }

                // A negative weight is stored as 0.
                float weight = row.TryGetValue("weight", out Variant weightV) ? (float)weightV.AsDouble() : 0f;
                Finds.Add(new SalvageFind(item,
                    Mathf.Max(0f, weight), min, max, kinds));
            }
        }
        else
        {
            // With no "finds" array the chances are kept, but Roll returns null because the total
            // weight is 0.
            return;
        }

        GD.Print($"[loot] {Finds.Count} salvage find(s) from {Path.GetFile()}");
    }
}
