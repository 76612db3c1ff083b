/*
 * Loads a wreck-loot table from a JSON resource into static storage on first use, then rolls item
 * stacks for wrecks by landmark kind. All, ChanceAt, Roll and Reload each call Load first, and
 * Load parses only while the loaded flag is clear. Roll first checks the per-kind chance, then
 * makes a weighted pick among finds allowed for that kind and sizes the stack from the find's
 * count range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.World.Gen.Features;

namespace Zalteno.Core.World.Salvage;

/// <summary>One thing a wreck may give up, and how much of it.</summary>
public readonly record struct SalvageFind(
    string Item,
    float Weight,
    int Min,
    int Max,
    IReadOnlyList<LandmarkKind> Kinds);

/// <summary>
/// Data-driven wreck loot. What a sunken building gives up when its hulk is
/// boarded comes from <c>Data/Loot/salvage.json</c>, so the table can change
/// without rebuilding the game.
/// </summary>
public static class SalvageLoot
{
    public const string Path = "res://Data/Loot/salvage.json";

    private static readonly List<SalvageFind> Finds = new();
    private static readonly Dictionary<LandmarkKind, float> Chances = new();
    /// <summary>
    /// Set before parsing, so a missing or malformed file leaves the table empty and is not read
    /// again until Reload.
    /// </summary>
    private static bool _loaded;

    /// <summary>Every find in the table, in order.</summary>
    public static IReadOnlyList<SalvageFind> All { get { Load(); return Finds; } }

    /// <summary>The chance a given landmark kind turns up salvage at all.</summary>
    public static float ChanceAt(LandmarkKind kind)
    {
        Load();
        // Kinds missing from the chance object get 0, so Roll gives them nothing.
        return Chances.TryGetValue(kind, out float c) ? c : 0f;
    }

    /// <summary>Read the table afresh.</summary>
    public static void Reload() { _loaded = false; Load(); }

    /// <summary>
    /// Roll what a wreck of this kind hands over, or <c>null</c> when it gives
    /// nothing.
    /// </summary>
    public static ItemStack Roll(LandmarkKind kind, RandomNumberGenerator rng)
    {
        Load();
        if (rng.Randf() >= ChanceAt(kind))
            return null;

        float total = 0f;
        foreach (SalvageFind f in Finds) if (Allows(f, kind)) total += f.Weight;
        // Zero when no find allows this kind or every allowed weight is 0; Load never stores a
        // negative weight.
        if (total <= 0f)
            return null;

        // With allowed weights 2 and 3, total is 5; a roll of 2.5 leaves 0.5 after the first find
        // and -2.5 after the second, so the second is chosen.
        float roll = rng.Randf() * total;
        foreach (SalvageFind f in Finds)
        {
            if (!Allows(f, kind))
                continue;

            roll -= f.Weight;
            if (roll > 0f)
                continue;

            // RandiRange includes both ends, so a count of [2,4] yields 2, 3 or 4; Load already
            // keeps Min at least 1 and Max at least Min.
            int count = f.Max > f.Min ? rng.RandiRange(f.Min, f.Max) : f.Min;
            return new ItemStack(f.Item, Mathf.Max(1, count));
        }

        // Reached only if float rounding leaves roll above zero after the last allowed find.
        return null;
    }

    /// <summary>
    /// An empty kind list makes the find available to every landmark kind.
    /// </summary>
    private static bool Allows(SalvageFind find, LandmarkKind kind)
        => find.Kinds.Count == 0 || find.Kinds.Contains(kind);

    private static void Load()
    {
        if (_loaded)
            return;
        _loaded = true;
        // Cleared first so Reload replaces the table instead of appending duplicates.
        Finds.Clear();
        Chances.Clear();

        if (!FileAccess.FileExists(Path))
        {
            GD.PrintErr($"[loot] no salvage table at '{Path}'; wrecks will give up scrap and nothing else.");
            return;
        }

        Variant parsed = Json.ParseString(FileAccess.GetFileAsString(Path));
        if (parsed.AsGodotDictionary() is not { } root)
        {
            GD.PrintErr($"[loot] '{Path}' is not a JSON object.");
            return;
        }

        if (root.TryGetValue("chance", out Variant chances) &&
            chances.AsGodotDictionary() is { } c)
        {
            // Unknown kind names are skipped without a message; chances are clamped to the range 0
            // to 1.
            foreach (Variant key in c.Keys)
                if (Enum.TryParse<LandmarkKind>(key.AsString(), ignoreCase: true, out LandmarkKind kind))
                    Chances[kind] = Mathf.Clamp((float)c[key].AsDouble(), 0f, 1f);
        }

        // Without a finds array, chances still load but every Roll returns null.
        if (!root.TryGetValue("finds", out Variant finds) || finds.AsGodotArray() is not { } list)
            return;

        foreach (Variant entry in list)
        {
            // Entries lacking an item key are skipped silently, while unknown item ids below are
            // logged.
            if (entry.AsGodotDictionary() is not { } f || !f.TryGetValue("item", out Variant item))
                continue;

            string id = item.AsString();
            if (!ItemDatabase.Has(id))
            {
                GD.PrintErr($"[loot] '{Path}' offers '{id}', which is not an item.");
                continue;
            }

            // Count must be a two-element array, else 1 to 1; [0,-3] becomes min 1, max 1.
            int min = 1, max = 1;
            if (f.TryGetValue("count", out Variant count) &&
                count.AsGodotArray() is { Count: 2 } pair)
            {
                min = Mathf.Max(1, pair[0].AsInt32());
                max = Mathf.Max(min, pair[1].AsInt32());
            }

            var kinds = new List<LandmarkKind>();
            if (f.TryGetValue("kinds", out Variant ks) && ks.AsGodotArray() is { } arr)
                foreach (Variant k in arr)
                    if (Enum.TryParse<LandmarkKind>(k.AsString(), ignoreCase: true, out LandmarkKind kind))
                        kinds.Add(kind);

            // A missing or negative weight becomes 0, adding nothing to the total in Roll.
            Finds.Add(new SalvageFind(
                id,
                Mathf.Max(0f, f.TryGetValue("weight", out Variant weight) ? (float)weight.AsDouble() : 0f),
                min,
                max,
                kinds));
        }

        GD.Print($"[loot] {Finds.Count} salvage find(s) from {Path.GetFile()}");
    }
}
