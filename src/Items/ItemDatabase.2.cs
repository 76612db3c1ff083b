using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Zalteno.Core.Items;

/// <summary>
///     All item definitions, loaded from JSON.
///     <para>
///         The whole folder is read once and kept here as plain data, so the rest of the game never
///         touches a resource file.
///     </para>
/// </summary>
public static class ItemDatabase
{
    public const string Folder = "res://Data/Items";

    private static Dictionary<string, ItemDefinition> _items;

    public static IReadOnlyCollection<ItemDefinition> All => Table.Values;

    public static int Count => Table.Count;

    /// <summary>
    ///     Definitions are read once and kept here.
    /// </summary>
    private static Dictionary<string, ItemDefinition> Table => _items ??= Load();

    /// <summary>
    ///     The definition for an id, or <see cref="ItemDefinition.Unknown" /> for an id this build
    ///     does not know. That happens when a save, a stash or a snapshot outlives the data - the game
    ///     renders a placeholder rather than losing what they had.
    /// </summary>
    public static ItemDefinition Get(string itemId)
    {
        // Never returns null, so callers can read fields without checking; use Has to tell a real
        // item from the placeholder.
        return Table.TryGetValue(itemId, out ItemDefinition found) ? found : ItemDefinition.Unknown;
    }

    public static bool Has(string itemId)
    {
        return Table.ContainsKey(itemId);
    }

    /// <summary>Every definition in a category.</summary>
    public static IEnumerable<ItemDefinition> InCategory(ItemCategory category)
    {
        return Table.Values.Where(item => item.Category == category);
    }

    /// <summary>Every item that is a station.</summary>
    public static IEnumerable<ItemDefinition> Stations => Table.Values.Where(item => item.IsStation);

    /// <summary>The display name of a station, or the id unchanged if no item defines that station.</summary>
    public static string StationName(string stationId)
    {
        // An empty id returns an empty name rather than scanning, since no station should match
        // it.
        if (stationId.Length is 0) return string.Empty;
        foreach (ItemDefinition item in Table.Values)
        {
            // When several items share a station id, the first one met in the table names it.
            if (item.StationId == stationId) return item.DisplayName;
        }

        return stationId;
    }

    /// <summary>
    ///     Drops the cache so the next lookup re-reads the folder.
    /// </summary>
    public static void Reload()
    {
        // Only clears the cache; the re-read happens lazily on the next access.
        _items = null;
    }

    private static Dictionary<string, ItemDefinition> Load()
    {
        var table = new Dictionary<string, ItemDefinition>();

        if (DirAccess.DirExistsAbsolute(Folder) is false)
        {
            GD.PrintErr($"ItemDatabase: {Folder} does not exist; no items will be available.");
            return table;
        }

        foreach (string entry in DirAccess.GetFilesAt(Folder))
        {
            string name = entry;

            // An exported build may list entries with a .remap suffix.
            if (name.EndsWith(".remap")) name = name[..^6];
            if (name.EndsWith(".json") is false) continue;

            // The file name without ".json" is passed as the id to use when the definition names
            // none, e.g. "sword.json" gives "sword".
            ItemDefinition item = ReadFile($"{Folder}/{name}", name[..^5]);
            if (item is null) continue;

            // Folder listing order decides which of two duplicate ids wins, so the survivor
            // depends on file names rather than content.
            if (table.TryAdd(item.Id, item) is false)
            {
                GD.PrintErr($"ItemDatabase: two files claim the id '{item.Id}'; keeping the first.");
            }
        }

        GD.Print($"[items] {table.Count} definitions from {Folder}");
        return table;
    }

    private static ItemDefinition ReadFile(string path, string fallbackId)
    {
        var parsed = Json.ParseString(FileAccess.GetFileAsString(path));
        if (parsed.VariantType != Variant.Type.Dictionary)
        {
            GD.PrintErr($"ItemDatabase: {path} is not a JSON object; skipping it.");
            return null;
        }

        return ItemDefinition.FromDictionary(parsed.AsGodotDictionary(), fallbackId);
    }
}
