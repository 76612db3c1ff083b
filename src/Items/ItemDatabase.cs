using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using FileAccess = Godot.FileAccess;

namespace Zalteno.Core.Items;

/// <summary>
/// The definitions, keyed by id. One file per item in res://Data/Items/, because
/// that is what a KI reads and writes well: create_file tells it the path, and a
/// separate file per item is something it already knows how to manage, while merging
/// new items into one shared JSON has to be taught and is easy to break. Files are
/// small, the cost is one directory walk, and the first lookup touches the disk
/// (loading is lazy, after the engine is up).
///
/// The filename is the fallback id when a file omits one. A missing folder is not
/// fine; that is a game without a database, and Get answers "Unknown" for everything.
/// </summary>
public static class ItemDatabase
{
    public const string Folder = "res://Data/Items";

    static Dictionary<string, ItemDefinition> _items;

    public static IReadOnlyCollection<ItemDefinition> All => Table.Values;

    public static int Count => Table.Count;

    /// <summary>
    /// The table is built on first access, not at startup. A missing folder caches an empty table,
    /// so every Get answers Unknown until Reload.
    /// </summary>
    static Dictionary<string, ItemDefinition> Table => _items ??= Load();

    /// <summary>
    /// The definition for an id, or <see cref="ItemDefinition.Unknown"/> for one that
    /// has no file. Unknown, not null: a save may name an item this export does not
    /// carry, and the UI shows that rather than pretending the slot is empty.
    /// </summary>
    public static ItemDefinition Get(string itemId) =>
        Table.TryGetValue(itemId, out var d) ? d : ItemDefinition.Unknown;

    public static bool Has(string itemId) => Table.ContainsKey(itemId);

    /// <summary>
    /// Resolve what a player typed to an item id: the exact id, then the id, the
    /// display name and the aliases ignoring case, spaces, dashes and underscores.
    /// "adamant pickaxe" and "Adamant-Pickaxe" both find adamant_pickaxe. Null when
    /// nothing matches.
    /// </summary>
    public static string Resolve(string typed)
    {
        // An exact, case-sensitive id match wins before any squashed comparison.
        if (Table.ContainsKey(typed)) return typed;

        var key = Squash(typed);
        // Input made only of spaces, dashes and underscores resolves to nothing, rather than
        // matching a name that squashes the same way.
        if (key.Length == 0) return null;

        // When two items squash alike, whichever the scan meets first wins. Within one item, the
        // id is checked before the display name and the aliases.
        foreach (var item in Table.Values)
        {
            if (Squash(item.Id) == key) return item.Id;
            if (Squash(item.DisplayName) == key) return item.Id;
            if (item.Aliases.Any(a => Squash(a) == key)) return item.Id;
        }
        return null;
    }

    public static IEnumerable<ItemDefinition> InCategory(ItemCategory category) =>
        Table.Values.Where(item => item.Category == category);

    public static IEnumerable<ItemDefinition> Stations =>
        Table.Values.Where(item => item.IsStation);

    /// <summary>
    /// The display name for a station id, or the id itself when no item carries that
    /// station. Station ids live on items, so the lookup walks the table; recipes ask
    /// rarely (to open a station, or on the "needs a:" check), which is not often enough
    /// to warrant an index.
    /// </summary>
    public static string StationName(string stationId)
    {
        // An empty id returns empty rather than the name of an item whose StationId is empty.
        if (stationId.Length == 0) return string.Empty;
        foreach (var item in Table.Values)
            if (item.StationId == stationId) return item.DisplayName;
        return stationId;
    }

    /// <summary>Throw the loaded table away and read the folder again. Console reload.</summary>
    public static void Reload() => _items = null;

    /// <summary>
    /// Reduce to what comparisons care about: lower case, no spaces, dashes or
    /// underscores. "adamant_pickaxe", "Adamant Pickaxe" and "adamant-pickaxe" all
    /// compare as adamantpickaxe.
    /// </summary>
    static string Squash(string name)
    {
        var chars = new List<char>();
        foreach (var c in name)
        {
            // Only these three separators are dropped, so other punctuation still has to match.
            // Invariant lowering gives the same result under any culture.
            if (c == ' ' || c == '-' || c == '_') continue;
            chars.Add(char.ToLowerInvariant(c));
        }
        return new string(chars.ToArray());
    }

    static Dictionary<string, ItemDefinition> Load()
    {
        var table = new Dictionary<string, ItemDefinition>();
        if (!DirAccess.DirExistsAbsolute(Folder))
        {
            GD.PrintErr($"ItemDatabase: {Folder} does not exist; no items will be available.");
            return table;
        }

        foreach (var raw in DirAccess.GetFilesAt(Folder))
        {
            // An exported game lists `.json.remap` for a resource file: the mapping
            // back to the imported path. The editor, and a plain dot-net run, see the
            // `.json` itself. Normalise to the .json name, then load the one path that
            // works in both, deduping on the id the file declares.
            var file = raw.EndsWith(".remap") ? raw[..^6] : raw;
            if (!file.EndsWith(".json")) continue;

            // Removing ".json" gives the fallback id, so "axe.json" yields "axe".
            var item = ReadFile($"{Folder}/{file}", file[..^5]);
            // On a duplicate id, the file that GetFilesAt lists first is kept.
            if (item != null && !table.TryAdd(item.Id, item))
                GD.PrintErr($"ItemDatabase: two files claim the id '{item.Id}'; keeping the first.");
        }
        GD.Print($"[items] {table.Count} definitions from {Folder}");
        return table;
    }

    static ItemDefinition ReadFile(string path, string fallbackId)
    {
        var parsed = Json.ParseString(FileAccess.GetFileAsString(path));
        // Text that fails to parse, or parses to an array or a scalar, is skipped; Load ignores
        // the null.
        if (parsed.VariantType != Variant.Type.Dictionary)
        {
            GD.PrintErr($"ItemDatabase: {path} is not a JSON object; skipping it.");
            return null;
        }
        return ItemDefinition.FromDictionary(parsed.AsGodotDictionary(), fallbackId);
    }
}
