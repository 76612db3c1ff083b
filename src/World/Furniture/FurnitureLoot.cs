using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Items;

namespace Zalteno.Core.World.Furniture;

/// <summary>
/// The drawer table read at load time: what may be found in a drawer, on a shelf, in a jar,
/// amongst a heap of junk, at what weight, which places take which finds, and how good a find
/// is how far out.
/// </summary>
public static class FurnitureLoot
{
    /// <summary>The table's path under <c>res://</c>.</summary>
    public const string Path = "res://Data/Loot/furniture.json";

    /// <summary>Chance of any find near.</summary>
    private static float _chanceNear = 0.6f;

    /// <summary>Chance far out.</summary>
    private static float _chanceFar = 0.8f;

    /// <summary>Extra rolls near.</summary>
    private static float _extraNear;

    /// <summary>Extra rolls far out.</summary>
    private static float _extraFar = 2f;

    /// <summary>
    /// Rows keep the table's order, and the weighted draw walks them in that order, so reordering
    /// the table changes which find a given roll lands on.
    /// </summary>
    private static readonly List<FurnitureFind> Finds = [];
    private static readonly Dictionary<LootRarity, (float Near, float Far)> RarityWeights = [];
    private static bool _loaded;

    /// <summary>Every find in the table; empty if it cannot be read. Loaded on first use.</summary>
    public static IReadOnlyList<FurnitureFind> All
    {
        get
        {
            Load();
            return Finds;
        }
    }

    /// <summary>Discards the read table, for tooling that edits it between draws.</summary>
    public static void Reload()
    {
        _loaded = false;
        Load();
    }

    /// <summary>
    /// How much a find of <paramref name="rarity"/> counts for <paramref name="outward"/>
    /// (0 near, 1 far out), from the table's span for that rarity; 1 if it has none.
    /// </summary>
    public static float RarityWeight(LootRarity rarity, float outward)
    {
        Load();
        // A rarity absent from the table counts 1 at every distance, leaving the row's own weight
        // as it is.
        var (near, far) = RarityWeights.TryGetValue(rarity, out var span) ? span : (1f, 1f);
        return Mathf.Lerp(near, far, Mathf.Clamp(outward, 0f, 1f));
    }

    /// <summary>
    /// The finds in one drawer: a chance roll for whether it holds anything, then weighted
    /// draws among the finds allowed there, each with its own count. <paramref name="outward"/>
    /// is how far out the drawer sits (0 near, 1 far out); <paramref name="place"/> is its kind,
    /// one of the strings in a row's Places. Fully determined by the inputs.
    /// </summary>
    /// <param name="rng">The generator the draws come from.</param>
    public static List<ItemStack> Roll(string place, float outward, RandomNumberGenerator rng)
    {
        Load();
        var result = new List<ItemStack>();
        outward = Mathf.Clamp(outward, 0f, 1f);
        // One roll decides whether the drawer holds anything at all; at 0.6 near and 0.8 far out,
        // a drawer halfway out holds something 70% of the time.
        if (rng.Randf() >= Mathf.Lerp(_chanceNear, _chanceFar, outward))
        {
            return result;
        }
        var extras = Mathf.Lerp(_extraNear, _extraFar, outward);
        // The fraction of the extra rolls becomes a chance of one more draw: with extras 1.4,
        // there are 2 draws, or 3 when the roll falls under 0.4.
        var draws = 1 + (int)extras + (rng.Randf() < extras - (int)extras ? 1 : 0);
        float total = 0f;
        foreach (var find in Finds)
        {
            if (Allows(find, place))
            {
                total += find.Weight * RarityWeight(find.Rarity, outward);
            }
        }
        // When nothing is allowed here, or every allowed weight is zero, the drawer is empty even
        // though the chance roll passed.
        if (total <= 0f)
        {
            return result;
        }
        for (int draw = 0; draw < draws; draw++)
        {
            // Weights are recomputed with the same outward value as the total, so the walk always
            // ends on an allowed find unless float rounding leaves a sliver over.
            var roll = rng.Randf() * total;
            foreach (var find in Finds)
            {
                if (!Allows(find, place))
                {
                    continue;
                }
                roll -= find.Weight * RarityWeight(find.Rarity, outward);
                // Stops at the first find that takes the roll to zero or below, so a zero-weight
                // row lying past the total is never picked.
                if (roll > 0f)
                {
                    continue;
                }
                // RandiRange is inclusive, so a count of [2, 4] gives 2, 3 or 4; min and max equal
                // draws nothing from the generator.
                var count = find.Max > find.Min ? rng.RandiRange(find.Min, find.Max) : find.Min;
                result.Add(new ItemStack(find.Item, Mathf.Max(1, count)));
                break;
            }
        }
        return result;
    }

    /// <summary>True if <paramref name="find"/> turns up in <paramref name="place"/>; no stated
    /// places means anywhere.</summary>
    private static bool Allows(FurnitureFind find, string place)
        => find.Places.Count == 0 || find.Places.Contains(place);

    /// <summary>The <c>[near, far]</c> span a tuning key holds, or the fallback if it is
    /// absent: a chance, or a count of rolls.</summary>
    private static (float Near, float Far) Span(Godot.Collections.Dictionary data, string key, (float, float) fallback)
    {
        return data.TryGetValue(key, out var raw) && raw.AsGodotDictionary() is { } span
            ? ((float)span.GetValueOrDefault<Variant, Variant>("near", fallback.Item1).AsDouble(),
               (float)span.GetValueOrDefault<Variant, Variant>("far", fallback.Item2).AsDouble())
            : fallback;
    }

    /// <summary>Reads the table once, and drops any find that is not an item.</summary>
    private static void Load()
    {
        if (_loaded)
        {
            return;
        }
        // Set before reading, so a missing or broken table is not retried on each call; only
        // Reload clears it.
        _loaded = true;
        Finds.Clear();
        RarityWeights.Clear();
        var data = FileAccess.FileExists(Path)
            ? Json.ParseString(FileAccess.GetFileAsString(Path)).AsGodotDictionary()
            : null;
        if (data is null)
        {
            GD.PrintErr($"[loot] no furniture table at '{Path}'; drawers will be empty.");
            return;
        }
        (_chanceNear, _chanceFar) = Span(data, "chance", (_chanceNear, _chanceFar));
        (_extraNear, _extraFar) = Span(data, "extra_rolls", (_extraNear, _extraFar));
        if (data.TryGetValue("rarity", out var raritiesRaw) &&
            raritiesRaw.AsGodotDictionary() is { } rarityTable)
        {
            // Only rarities the enum knows are read, by their lower-case names; with no rarity
            // table at all, every rarity counts 1.
            foreach (LootRarity rarity in Enum.GetValues(typeof(LootRarity)))
            {
                RarityWeights[rarity] = Span(rarityTable, rarity.ToString().ToLowerInvariant(),
                    (1f, 1f));
            }
        }
        if (!(data.TryGetValue("finds", out var raw) && raw.AsGodotArray() is { } array))
        {
            return;
        }
        foreach (var entry in array)
        {
            // An entry that is not an object, or has no item, is dropped without a message.
            if (entry.AsGodotDictionary() is not { } find ||
                !find.TryGetValue("item", out var itemRaw))
            {
                continue;
            }
            var item = itemRaw.AsString();
            if (!ItemDatabase.Has(item))
            {
                GD.PrintErr($"[loot] '{Path}' offers '{item}', which is not an item.");
                continue;
            }
            var min = 1;
            var max = 1;
            if (find.TryGetValue("count", out var countRaw) &&
                countRaw.AsGodotArray() is { Count: 2 } pair)
            {
                // Counts are held to at least 1, and max never falls below min; any count that is
                // not a pair of two leaves 1 to 1.
                min = Mathf.Max(1, pair[0].AsInt32());
                max = Mathf.Max(min, pair[1].AsInt32());
            }
            var rarity = find.TryGetValue("rarity", out var rarityRaw) &&
                         Enum.TryParse<LootRarity>(rarityRaw.AsString(), ignoreCase: true, out var parsed)
                ? parsed
                : LootRarity.Common;
            // A row with no places, or a places value that is not an array, turns up anywhere.
            var places = new List<string>();
            if (find.TryGetValue("places", out var placesRaw) &&
                placesRaw.AsGodotArray() is { } placesArray)
            {
                places.AddRange(placesArray.Select(p => p.AsString()));
            }
            var weight = find.TryGetValue("weight", out var weightRaw) ? (float)weightRaw.AsDouble() : 1f;
            // A negative weight becomes 0, so the row is kept yet never drawn.
            Finds.Add(new FurnitureFind(item, Mathf.Max(0f, weight), min, max, rarity, places));
        }
        GD.Print($"[loot] {Finds.Count} furniture find(s) from {Path.GetFile()}");
    }
}
