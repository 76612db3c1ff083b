/*
 * Reads a starting kit, a JSON list of item and count entries, from a file chosen by the launch
 * options. Entries naming items unknown to ItemDatabase are dropped. Worn then picks the kit items
 * that fill equipment slots, keeping one item per slot.
 */
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.Items;

public static class StartingKit
{
    public static string DefaultPath => Zalteno.Core.App.LaunchOptions.Kit == "dev"
        ? "res://Data/StartingKit.Dev.json"
        : "res://Data/StartingKit.json";

    public static List<(string Item, int Count)> Read(string path)
    {
        var kit = new List<(string Item, int Count)>();
        // A missing file yields an empty kit, but a file that is not a JSON array yields null;
        // Worn treats both as empty.
        if (!FileAccess.FileExists(path))
        {
            return kit;
        }

        var json = Json.ParseString(FileAccess.GetFileAsString(path));
        if (json.VariantType != Variant.Type.Array)
        {
            GD.PrintErr($"StartingKit: {path} is not a list of items.");
            return null;
        }

        foreach (var entry in json.AsGodotArray())
        {
            if (entry.VariantType != Variant.Type.Dictionary) continue;
            var dict = (Godot.Collections.Dictionary)entry;
            var id = dict.TryGetValue("item", out var idValue) ? idValue.AsString() : string.Empty;
            // Count defaults to 1 and is raised to at least 1 below.
            var count = dict.TryGetValue("count", out var countValue) ? countValue.AsInt32() : 1;
            if (id.Length == 0 || !ItemDatabase.Has(id))
            {
                GD.PrintErr($"StartingKit: {path} asks for unknown item '{id}'.");
                continue;
            }

            kit.Add((id, Mathf.Max(1, count)));
        }

        return kit;
    }

    /// <summary>
    /// Claims the slot as a side effect. The first item for a slot in the layout is worn, and later
    /// items for the same slot return false.
    /// </summary>
    public static bool IsWorn(ItemDefinition item, ISet<EquipSlot> filled)
        => EquipmentLayout.IndexOf(item.Slot) >= 0 && filled.Add(item.Slot);

    public static List<string> Worn(string path = null)
    {
        var worn = new List<string>();
        var filled = new HashSet<EquipSlot>();
        foreach (var (id, _) in Read(path ?? DefaultPath) ?? new List<(string Item, int Count)>())
        {
            var item = ItemDatabase.Get(id);
            if (!IsWorn(item, filled)) continue;
            worn.Add(id);
        }

        return worn;
    }
}
