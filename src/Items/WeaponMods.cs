using System.Collections.Generic;
using System.Linq;

namespace Zalteno.Core.Items;

/// <summary>
/// What an instance's mods are: a map of slot to item id, riding the
/// <c>shared_meta</c> carrier string. An optic is <c>sight=id</c>, a suppressor
/// <c>barrel=id</c>.
///
/// <para>The string is <c>sight=item_m416_optic_acog</c>, several joined by
/// <c>;</c>, rather than the dictionary itself, and these delimiters
/// rather than JSON's braces, so every string a save can produce comes back
/// unchanged. Slot names are from a closed set and item ids are
/// <c>snake_case</c>, so neither has a delimiter in it.</para>
/// </summary>
public static class WeaponMods
{
    /// <summary>The mods in a value, slot name to item id, ordered by slot. An empty,
    /// <c>null</c> or unreadable value is no mods at all, which is what a gun
    /// without one is, so nothing has to treat the carrier specially.</summary>
    public static IReadOnlyDictionary<string, string> Parse(string? text)
    {
        var mods = new SortedDictionary<string, string>();
        if (string.IsNullOrEmpty(text))
            return mods;
        foreach (var pair in text.Split(';', System.StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            // This skips pairs without '=', with an empty key, or with an empty value. Only the
            // first '=' splits, so a=b=c reads as slot a, item b=c.
            if (eq <= 0 || eq == pair.Length - 1)
                continue;
            // A repeated slot keeps its last pair.
            mods[pair[..eq].Trim()] = pair[(eq + 1)..].Trim();
        }
        return mods;
    }

    /// <summary>The mods as the string they are stored as.</summary>
    public static string Format(IEnumerable<KeyValuePair<string, string>> mods)
    {
        // Empty ids are dropped and slots are sorted ordinally, so the same mods always give the
        // same string, such as barrel=b;sight=a.
        return string.Join(';', mods
            .Where(kv => kv.Value.Length > 0)
            .OrderBy(kv => kv.Key, System.StringComparer.Ordinal)
            .Select(kv => $"{kv.Key}={kv.Value}"));
    }

    /// <summary>The value with one slot set or, for an empty id, cleared.</summary>
    public static string With(string? text, string slot, string itemId)
    {
        var mods = new SortedDictionary<string, string>(Parse(text).ToDictionary(kv => kv.Key, kv => kv.Value));
        // An empty id clears the slot. Clearing a slot that isn't set only reorders the text.
        if (itemId.Length == 0)
            mods.Remove(slot);
        else
            mods[slot] = itemId;
        return Format(mods);
    }

    /// <summary>What a certain gun actually accepts: its own slot names, and only
    /// things whose attachment says the slot and mechanism fit.</summary>
    public static string Sanitise(ItemDefinition gun, string? text)
    {
        if (gun.Firearm is null)
            return string.Empty;
        // A pair survives only if its item is known, is an attachment, names this exact slot and
        // fits the gun. An optic stored under barrel is dropped.
        return Format(Parse(text).Where(
            kv => ItemDatabase.Has(kv.Value)
                  && ItemDatabase.Get(kv.Value).Attachment is { } attachment
                  && attachment.Slot == kv.Key
                  && attachment.FitsOn(gun)));
    }
}
