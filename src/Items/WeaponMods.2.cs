namespace Zalteno.Core.Items;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The <c>mods</c> string on a firearm stack — <c>"side=zalteno:scope;bore=zalteno:rifled_barrel"</c>
/// — the fitted add-ons, carried on the <em>item</em> so every bit of code that knows a gun (the
/// gunsmith bench, the weapon checker, the viewmodel and the HUD) reads the <em>same</em> refit:
/// the slots a model carries live in the registry, what's fitted goes where it's shot.
/// </summary>
public static class WeaponMods
{
	/// <summary>The fitted add-ons by slot (sorted), from the <c>mods</c> string.</summary>
	public static System.Collections.Generic.IReadOnlyDictionary<string, string> Parse(string? text)
	{
		// A SortedDictionary keeps slots in key order, so the same fit always reads back the same
		// way.
		var result = new SortedDictionary<string, string>();
		if (string.IsNullOrEmpty(text))
		{
			return result;
		}
		foreach (string part in text.Split(';', StringSplitOptions.RemoveEmptyEntries))
		{
			int cut = part.IndexOf('=');
			// Parts with no key (cut 0), no '=', or nothing after '=' are skipped; a repeated slot
			// keeps its last value.
			if (cut > 0 && cut < part.Length - 1)
			{
				result[part[..cut].Trim()] = part[(cut + 1)..].Trim();
			}
		}
		return result;
	}

	/// <summary>The <c>mods</c> string for these add-ons (sorted, no empty slots).</summary>
	public static string Format(IEnumerable<KeyValuePair<string, string>> mods)
	{
		// Empty values are dropped and keys sorted ordinally, so Format(Parse(s)) gives one
		// canonical string for any fit.
		return string.Join(';', mods.Where(kv => kv.Value.Length > 0).OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => $"{kv.Key}={kv.Value}"));
	}

	/// <summary>The <c>mods</c> string with one slot refitted (an empty <paramref name="itemId"/> unfits it).</summary>
	public static string With(string? text, string slot, string itemId)
	{
		var mods = new SortedDictionary<string, string>(Parse(text).ToDictionary(kv => kv.Key, kv => kv.Value));
		// An empty item id removes the slot instead of storing "slot=".
		if (itemId.Length == 0)
		{
			mods.Remove(slot);
		}
		else
		{
			mods[slot] = itemId;
		}
		return Format(mods);
	}

	/// <summary>The fitted add-ons that still fit this gun — dropping anything whose item is gone or
	/// that this model can't carry (<see cref="AttachmentSpec.FitsOn"/> checks both), in the same
	/// slot. A non-firearm carries none, whatever <c>mods</c> records.</summary>
	public static string Sanitise(ItemDefinition gun, string? text)
	{
		if (gun.Firearm is null)
		{
			return string.Empty;
		}
		// The item must exist, be an attachment, name this exact slot and fit the gun; anything
		// else is dropped rather than moved.
		return Format(Parse(text).Where(kv => ItemDatabase.Has(kv.Value) && ItemDatabase.Get(kv.Value).Attachment is { } spec && spec.Slot == kv.Key && spec.FitsOn(gun)));
	}
}
