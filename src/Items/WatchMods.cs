using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.Items;

/// <summary>
/// The modules a watch holds, encoded into a string so it can ride a stack's
/// <c>shared_meta</c> like a gun's mods do. Keys are <c>mod1</c>, <c>mod2</c>, …;
/// same delimiters, same order rule, because the format is the same.
/// </summary>
public static class WatchMods
{
    /// <inheritdoc cref="WeaponMods.Parse"/>
    public static IReadOnlyDictionary<string, string> Parse(string? text) => WeaponMods.Parse(text);

    /// <inheritdoc cref="WeaponMods.Format"/>
    public static string Format(IEnumerable<KeyValuePair<string, string>> mods) => WeaponMods.Format(mods);

    /// <inheritdoc cref="WeaponMods.With"/>
    public static string With(string? text, string slot, string itemId) =>
        WeaponMods.With(text, slot, itemId);

    /// <summary>
    /// What a certain watch actually accepts: its own key names, and only module items.
    /// </summary>
    public static string Sanitise(ItemDefinition watchDef, string? text)
    {
        var spec = watchDef.Watch;
        // An item that isn't a watch holds no modules.
        if (spec is null)
            return string.Empty;
        var want = Parse(text);
        var kept = new SortedDictionary<string, string>();
        // Only this watch's own keys survive, so a two-slot watch drops mod3.
        for (int i = 0; i < spec.Slots; i++)
        {
            string slot = $"mod{i + 1}";
            // Has is checked before Get, so an unknown id is dropped rather than looked up. A
            // known item that isn't a module is dropped too.
            if (!want.TryGetValue(slot, out string? id) || !ItemDatabase.Has(id))
                continue;
            if (ItemDatabase.Get(id).WatchModule is not null)
                kept[slot] = id!;
        }
        return Format(kept);
    }
}
