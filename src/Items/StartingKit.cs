using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;

namespace Zalteno.Core.Items;

/// <summary>
/// What a new character is wearing and carrying when they wake up, and it is the same for
/// everyone; the list lives in <c>Data/StartingKit.json</c>, so what ships is what a designer
/// can read in a text editor.
/// </summary>
public static class StartingKit
{
    /// <summary>A developer's run reads the developer kit.</summary>
    public static string DefaultPath => LaunchOptions.Kit == "dev"
        ? "res://Data/StartingKit.Dev.json" : "res://Data/StartingKit.json";

    /// <summary>(itemId, count), in order; null when the file is there but cannot be read.</summary>
    public static List<(string ItemId, int Count)>? Read(string path)
    {
        List<(string, int)> kit = new();
        // A missing file is an empty kit, not null; only an unreadable file yields null.
        if (!FileAccess.FileExists(path))
        {
            return kit;
        }
        Variant json = Json.ParseString(FileAccess.GetFileAsString(path));
        if (json.VariantType != Variant.Type.Array)
        {
            GD.PrintErr($"StartingKit: {path} is not a list of items.");
            return null;
        }
        foreach (Variant entry in json.AsGodotArray())
        {
            if (entry.VariantType != Variant.Type.Dictionary)
            {
                continue;
            }
            Godot.Collections.Dictionary data = entry.AsGodotDictionary();
            string item = data.TryGetValue("item", out Variant i) ? i.AsString() : string.Empty;
            // A count of 0 or less is raised to 1 when added.
            int count = data.TryGetValue("count", out Variant c) ? c.AsInt32() : 1;
            // Unknown or unnamed items are reported and skipped, and the rest of the kit is still
            // read.
            if (item.Length == 0 || !ItemDatabase.Has(item))
            {
                GD.PrintErr($"StartingKit: {path} asks for unknown item '{item}'.");
                continue;
            }
            kit.Add((item, Mathf.Max(1, count)));
        }
        return kit;
    }

    /// <summary>
    /// True when this item goes in an equipment slot not yet filled, and marks that slot taken.
    /// </summary>
    public static bool IsWorn(ItemDefinition item, ISet<EquipSlot> filled) =>
        EquipmentLayout.IndexOf(item.Slot) >= 0 && filled.Add(item.Slot);

    /// <summary>The worn portion of the kit, one per slot, the first one listed winning.</summary>
    public static List<string> Worn(string? path = null)
    {
        List<string> worn = new();
        HashSet<EquipSlot> filled = new();
        // An unreadable file gives nothing worn. IsWorn's set makes a second item for an already
        // filled slot stay unworn.
        foreach ((string item, _) in Read(path ?? DefaultPath) ?? new List<(string, int)>())
        {
            if (IsWorn(ItemDatabase.Get(item), filled))
            {
                worn.Add(item);
            }
        }
        return worn;
    }
}
