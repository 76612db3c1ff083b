/*
 * Builds and reads the JSON text that holds a player's progress on an official server, and turns
 * that text into a one-line summary for the save screen. Compose writes the text from a bag,
 * skills and optional stats, monoliths and notes, and Read parses it back. Read treats empty text
 * as a fresh start and rejects text written in a newer format. MonolithsIn and WithMonoliths keep
 * a per-world list of claimed ids in the monoliths dictionary, keyed by WorldKey. BagOf turns a
 * live inventory into the bag shape that Compose stores and Summary counts.
 */
using System.Collections.Generic;
using Godot;
using Godot.Collections;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.Stats;
using Zalteno.Core.Stats.Skills;

namespace Zalteno.Core.Net;

public static class OfficialProgress
{
    /// <summary>
    /// Read refuses any saved "format" above this, so text from a newer writer is never loaded as
    /// if it were current.
    /// </summary>
    public const int Format = 0;
    public const double SaveInterval = 60;

    public static string Compose(Dictionary bag, Dictionary skills, Dictionary stats = null, Dictionary monoliths = null, IEnumerable<string> notes = null)
    {
        // Format and skills are always written; bag, stats, monoliths and notes appear only when
        // passed in, and Read leaves them at their defaults when they are absent.
        var state = new Dictionary { ["format"] = Format, ["skills"] = skills };
        if (bag != null)
        {
            state["bag"] = bag;
        }

        if (stats != null)
        {
            state["stats"] = stats;
        }

        if (monoliths != null)
        {
            state["monoliths"] = monoliths;
        }

        if (notes != null)
        {
            var list = new Godot.Collections.Array();
            foreach (var note in notes)
            {
                list.Add(note);
            }

            state["notes"] = list;
        }

        // Keys are sorted and full precision is off, so the same state always gives the same text.
        return Json.Stringify(state, "", true, false);
    }

    public static string WorldKey(string presetId, int seed)
    {
        // For example, preset "a" and seed 42 give "a:42".
        return $"{presetId}:{seed}";
    }

    // The ids already claimed in one persisted world, tolerating a missing file, hand edits, or bad numbers.
    public static HashSet<long> MonolithsIn(Dictionary monoliths, string worldKey)
    {
        var ids = new HashSet<long>();
        if (monoliths != null
            && monoliths.TryGetValue(worldKey, out var list)
            && list.VariantType == Variant.Type.Array)
        {
            foreach (var entry in list.AsGodotArray())
            {
                if (long.TryParse(entry.AsString(), out var id))
                {
                    ids.Add(id);
                }
            }
        }

        return ids;
    }

    public static Dictionary WithMonoliths(Dictionary monoliths, string worldKey, IEnumerable<long> ids)
    {
        // The caller's dictionary is not given the new key; the list for this world replaces any
        // earlier one whole.
        var result = monoliths == null ? new Dictionary() : monoliths.Duplicate();
        var list = new Godot.Collections.Array();
        foreach (var id in ids)
        {
            // Ids go out as invariant-culture strings, which MonolithsIn reads back with
            // long.TryParse.
            list.Add(id.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        result[worldKey] = list;
        return result;
    }

    public static bool Read(string stateJson, out Dictionary bag, out Dictionary skills)
    {
        return Read(stateJson, out bag, out skills, out _, out _, out _);
    }

    public static bool Read(
        string stateJson,
        out Dictionary bag,
        out Dictionary skills,
        out CharacterStats stats,
        out Dictionary monoliths,
        out HashSet<string> notes
    )
    {
        bag = null;
        skills = new Dictionary();
        stats = null;
        monoliths = null;
        notes = new HashSet<string>();
        // Empty or "null" text means nothing has been saved yet: this counts as success, with a
        // null bag, empty skills and no notes.
        if (string.IsNullOrWhiteSpace(stateJson) || stateJson.Trim() == "null")
        {
            return true;
        }

        var data = Json.ParseString(stateJson);
        if (data.VariantType != Variant.Type.Dictionary)
        {
            return false;
        }

        var dict = data.AsGodotDictionary();
        // The format is read as a double and then cast, so a value written as 0.0 still counts as
        // 0.
        if (dict.TryGetValue("format", out var format) && (int)format.AsDouble() > Format)
        {
            return false;
        }

        if (dict.TryGetValue("bag", out var savedBag) && savedBag.VariantType == Variant.Type.Dictionary)
        {
            bag = savedBag.AsGodotDictionary();
        }

        if (dict.TryGetValue("skills", out var savedSkills) && savedSkills.VariantType == Variant.Type.Dictionary)
        {
            skills = savedSkills.AsGodotDictionary();
        }

        if (dict.TryGetValue("stats", out var savedStats) && savedStats.VariantType == Variant.Type.Dictionary)
        {
            stats = CharacterStats.FromDictionary(savedStats.AsGodotDictionary());
        }

        if (dict.TryGetValue("monoliths", out var savedMonoliths) && savedMonoliths.VariantType == Variant.Type.Dictionary)
        {
            monoliths = savedMonoliths.AsGodotDictionary();
        }

        if (dict.TryGetValue("notes", out var savedNotes) && savedNotes.VariantType == Variant.Type.Array)
        {
            foreach (var note in savedNotes.AsGodotArray())
            {
                // Only non-empty strings of at most 96 characters are kept; other entries are
                // skipped and the rest still load.
                if (note.VariantType == Variant.Type.String
                    && note.AsString().Length > 0
                    && note.AsString().Length <= 96)
                {
                    notes.Add(note.AsString());
                }
            }
        }

        return true;
    }

    // A short description for the save screen.
    public static string Summary(string stateJson)
    {
        if (!Read(stateJson, out var bag, out var skills, out var stats, out _, out _))
        {
            // This wording is shown whenever Read returns false, which includes text that is not a
            // JSON object.
            return $"saved by a newer game version";
        }

        var set = new SkillSet();
        set.Read(skills, true);
        // Having no bag and no skill entries means the player starts over; the wording depends on
        // whether any text was saved at all.
        if (bag == null && set.Entries.Count == 0)
        {
            return string.IsNullOrWhiteSpace(stateJson) || stateJson.Trim() == "null"
                ? "not played on an official server yet: starts with the starting kit"
                : "starts again with the starting kit";
        }

        var items = bag == null ? 0 : CountItems(bag, "main") + CountItems(bag, "cursor");
        var stacks = bag == null ? 0 : CountStacks(bag, "equipment");
        var summary = bag != null
            ? $"{items} item{(items == 1 ? "" : "s")} carried, {stacks} worn"
            : "the starting kit next time";
        summary += $" · main level {set.MainLevel()}";
        if (stats != null)
        {
            var kills = stats.CreaturesKilled;
            summary += $" · {Played(stats.PlayTimeSeconds)} played · {kills} kill{(kills == 1 ? "" : "s")}";
        }

        return summary;
    }

    public static string Played(double seconds)
    {
        // Seconds are divided by SaveInterval to give whole minutes; NaN, infinite or non-positive
        // input counts as zero. For example, 3725 seconds gives 62 minutes, shown as "1h 2m".
        var minutes = double.IsFinite(seconds) && seconds > 0 ? (long)(seconds / SaveInterval) : 0;
        return minutes < 1
            ? "under a minute"
            : minutes < 60 ? $"{minutes}m" : $"{minutes / 60}h {minutes % 60}m";
    }

    private static int CountItems(Dictionary bag, string key)
    {
        var slots = Section(bag, key);
        var count = 0;
        foreach (var slot in slots)
        {
            if (slot.VariantType == Variant.Type.Array)
            {
                var pair = slot.AsGodotArray();
                if (pair != null && pair.Count >= 2)
                {
                    // Each slot is an array of at least two entries whose second entry is the
                    // count; a count of 0 or less still counts as one item, so [x, 5] adds 5 and
                    // [x, 0] adds 1.
                    count += Mathf.Max(1, (int)pair[1].AsDouble());
                }
            }
        }

        return count;
    }

    private static int CountStacks(Dictionary bag, string key)
    {
        var slots = Section(bag, key);
        var count = 0;
        foreach (var slot in slots)
        {
            // Every non-empty array slot counts once, whatever its stack size.
            if (slot.VariantType == Variant.Type.Array && slot.AsGodotArray().Count > 0)
            {
                count++;
            }
        }

        return count;
    }

    private static Godot.Collections.Array Section(Dictionary bag, string key)
    {
        // A missing or non-array section gives an empty array, so the counters return zero.
        return bag.TryGetValue(key, out var section) && section.VariantType == Variant.Type.Array
            ? section.AsGodotArray()
            : new Godot.Collections.Array();
    }

    public static Dictionary BagOf(PlayerInventory inventory)
    {
        // A null bag is what Summary reports as the starting kit.
        if (inventory == null || !inventory.HasState)
        {
            return null;
        }

        return new Dictionary
        {
            ["main"] = inventory.Main.ToArray(),
            ["equipment"] = inventory.Equipment.ToArray(),
            ["cursor"] = inventory.Cursor.ToArray(),
            ["crafting"] = inventory.SaveCrafting(),
            ["selected"] = Mathf.Clamp(inventory.Selected, 0, 8),
        };
    }
}
