using Godot;
using Godot.Collections;
using Zalteno.Core.App;

namespace Zalteno.Core.Items;

/// <summary>
///     Reads and writes a character's inventory as JSON. One file per character.
/// </summary>
public static class InventoryFile
{
    private const int Format = 1;

    /// <summary>A character's inventory, or null when they have never saved one.</summary>
    public static Dictionary Load(string playerId, string characterId)
    {
        return Load(UserPaths.InventoryFile(playerId, characterId));
    }

    /// <summary>Reads a full path, not a character.</summary>
    public static Dictionary Load(string path)
    {
        if (FileAccess.FileExists(path) is false) return null;

        // A file that is not valid JSON also fails the dictionary check below and is treated like
        // a missing one.
        var parsed = Json.ParseString(FileAccess.GetFileAsString(path));
        if (parsed.VariantType != Variant.Type.Dictionary)
        {
            GD.PrintErr($"InventoryFile: {path} is not an inventory; ignoring it.");
            return null;
        }

        Dictionary data = parsed.AsGodotDictionary();
        // The format is stored as an integer but JSON numbers parse back as doubles, so it is read
        // with AsDouble and cast. A file with no format key is accepted as the current format.
        if (data.TryGetValue("format", out Variant format) && (int)format.AsDouble() > Format)
        {
            GD.PrintErr($"InventoryFile: {path} is from a newer build; ignoring it.");
            SafeFile.SetAside(path, nameof(InventoryFile));
            return null;
        }

        // Only the three known lists are kept, and any missing or non-array entry becomes an empty
        // array, so callers can index all three keys without checks.
        return new Dictionary { ["main"] = List(data, "main"), ["equipment"] = List(data, "equipment"), ["cursor"] = List(data, "cursor") };
    }

    /// <summary>Writes the inventory and hands back the same JSON that went to disk, for the wire.</summary>
    public static string Save(string path, Array main, Array equipment, Array cursor)
    {
        if (UserPaths.EnsureFor(path) is false) return null;

        // The format number is written on every save so a later build can recognise and refuse or
        // migrate it.
        string json = Json.Stringify(new Dictionary { ["format"] = Format, ["main"] = main, ["equipment"] = equipment, ["cursor"] = cursor },
            "  ");
        using FileAccess file = FileAccess.Open(path, FileAccess.ModeFlags.Write);
        if (file is null)
        {
            GD.PrintErr($"InventoryFile: cannot write {path}: {FileAccess.GetOpenError()}");
            return null;
        }

        // The returned string is exactly what was stored, so a peer receives the same bytes the
        // file holds.
        file.StoreString(json);
        return json;
    }

    private static Array List(Dictionary data, string key)
    {
        return data.TryGetValue(key, out Variant found) && found.VariantType == Variant.Type.Array
            ? found.AsGodotArray()
            : new Array();
    }
}
