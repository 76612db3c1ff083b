using Godot;
using Godot.Collections;
using Zalteno.Core.App;

namespace Zalteno.Core.Items;

/// <summary>
/// The single owner of the inventory's on-disk shape.
///
/// This class only converts between an inventory's lists and a file.
/// </summary>
public static class InventoryFile
{
    /// <summary>
    /// Written into every save. Loading sets aside any file with a higher number.
    /// </summary>
    private const int Format = 0;

    public static Godot.Collections.Dictionary? Load(string playerId, string characterId) =>
        Load(UserPaths.InventoryFile(playerId, characterId));

    /// <summary>Null means "no usable inventory here", which callers treat as a first session.</summary>
    public static Godot.Collections.Dictionary? Load(string path)
    {
        // A missing file is a first session and is not set aside.
        if (!FileAccess.FileExists(path)) return null;

        Variant parsed = Json.ParseString(FileAccess.GetFileAsString(path));
        // Damaged text or any JSON that is not an object is set aside and treated as no inventory.
        if (parsed.VariantType != Variant.Type.Dictionary)
        {
            GD.PrintErr($"InventoryFile: {path} is not an inventory; ignoring it.");
            SafeFile.SetAside(path, nameof(InventoryFile));
            return null;
        }

        Godot.Collections.Dictionary data = parsed.AsGodotDictionary();
        // JSON numbers parse as doubles, hence AsDouble before the cast. A file without a format
        // key is read as the current one.
        if (data.TryGetValue("format", out Variant format) && (int)format.AsDouble() > Format)
        {
            GD.PrintErr($"InventoryFile: {path} is from a newer build; ignoring it.");
            SafeFile.SetAside(path, nameof(InventoryFile));
            return null;
        }

        // Every key is always present. A missing or non-array list comes back empty, and a missing
        // selected becomes 0.
        return new Godot.Collections.Dictionary
        {
            ["main"]      = List(data, "main"),
            ["equipment"] = List(data, "equipment"),
            ["cursor"]    = List(data, "cursor"),
            ["crafting"]  = List(data, "crafting"),
            ["selected"]  = data.TryGetValue("selected", out Variant s) ? Mathf.Clamp((int)s.AsDouble(), 0, 8) : 0,
        };
    }

    /// <summary>
    /// Empty lists are still written rather than omitted.
    /// Returns the exact string written so the caller can use it as a dirty-check reference,
    /// rather than re-serialising and getting a subtly different string.
    /// </summary>
    public static string? Save(string path, Godot.Collections.Array main, Godot.Collections.Array equipment, Godot.Collections.Array cursor, int selected = 0, Godot.Collections.Array? crafting = null)
    {
        // Null means nothing was written.
        if (!UserPaths.EnsureFor(path)) return null;

        var data = new Godot.Collections.Dictionary
        {
            ["format"] = Format, ["main"] = main, ["equipment"] = equipment, ["cursor"] = cursor,
            ["crafting"] = crafting ?? new Godot.Collections.Array(),
            ["selected"] = Mathf.Clamp(selected, 0, 8),
        };
        string text = Json.Stringify(data, "  ");

        // A failed write returns null, so unsaved text never becomes the dirty-check reference.
        return SafeFile.WriteText(path, text, nameof(InventoryFile)) ? text : null;
    }

    private static Godot.Collections.Array List(Godot.Collections.Dictionary data, string key) =>
        data.TryGetValue(key, out Variant v) && v.VariantType == Variant.Type.Array
            ? v.AsGodotArray() : new Godot.Collections.Array();
}
