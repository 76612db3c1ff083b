namespace Zalteno.Core.Items;

using System.Collections.Generic;
using System.Linq;
using Godot;
using Godot.Collections;

/// <summary>
/// The bolt-on a firearm accepts: a <b>suppressor</b> muffles, a <b>sight</b> is laid down over
/// the back up (ADS centres on the lens, a scope marks up over its glass), a grip trims spread
/// and recoil. Data lives under the item's <c>attachment</c> key; a firearm with a matching slot
/// must also list it in its <c>has</c>.
/// </summary>
public sealed record AttachmentSpec
{
	/// <summary>The slot it fits - <c>side</c> for a sight <b>and</b> a bayonet, <c>muzzle</c> for
	/// the muffler and the grip, <c>stock</c> for the butt, <c>barrel</c> for a rifled bore.</summary>
	public string Slot { get; init; } = string.Empty;

	/// <summary>The firearms it fits - ids or groups. Empty = any firearm with a free 'slot'.</summary>
	public IReadOnlyList<string> Fits { get; init; } = System.Array.Empty<string>();

	/// <summary>Multiplier on the gun's kick per shot while fitted.</summary>
	public float Recoil { get; init; } = 1f;

	/// <summary>sqrt-degree cone multiplier at the hip while fitted (see FirearmSpec.HipSpread).</summary>
	public float HipSpread { get; init; } = 1f;

	/// <summary>sqrt-degree cone multiplier - floor while aimed (see FirearmSpec.AimSpread).</summary>
	public float AimSpread { get; init; } = 1f;

	/// <summary>The gunshot's noise multiplier - under 0.6 reads as a suppressor.</summary>
	public float Loudness { get; init; } = 1f;

	/// <summary>False for a suppressor - the muzzle flash stays in (the bigger and better it is).</summary>
	public bool Flash { get; init; } = true;

	/// <summary>The optic it carries, or null for a plain rail / a suppressor.</summary>
	public SightSpec? Sight { get; init; }

	/// <summary>A suppressor - quiet, but it robs the shot of most of its flash.</summary>
	public bool IsSuppressor => Loudness < 0.6f;

	/// <summary>True if this fits in that gun's slot and the gun accepts its model.</summary>
	public bool FitsOn(ItemDefinition gun)
	{
		// A gun with no firearm data, or without this slot, never takes the attachment, even when
		// Fits is empty.
		FirearmSpec? firearm = gun.Firearm;
		if (firearm is null || !firearm.HasSlot(Slot))
		{
			return false;
		}
		// An empty Fits list means any firearm that has the slot.
		if (Fits.Count == 0)
		{
			return true;
		}
		foreach (string group in Fits)
		{
			// Each Fits entry is matched against both the gun's exact id and its tags, so one list
			// can mix ids and groups.
			if (group == gun.Id || gun.Tags.Contains(group))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Returns null when the item has no attachment dictionary; a non-dictionary value counts as
	/// none.
	/// </summary>
	public static AttachmentSpec? From(Dictionary item)
	{
		if (!item.TryGetValue("attachment", out Variant raw) || raw.VariantType != Variant.Type.Dictionary)
		{
			return null;
		}
		Dictionary data = raw.AsGodotDictionary();
		var fits = new List<string>();
		if (data.TryGetValue("fits", out Variant list) && list.VariantType == Variant.Type.Array)
		{
			foreach (Variant entry in list.AsGodotArray())
			{
				// Entries are turned into strings as they stand; they are not lower-cased, unlike
				// Slot.
				fits.Add(entry.AsString());
			}
		}
		return new AttachmentSpec
		{
			Slot = data.TryGetValue("slot", out Variant slot) ? slot.AsString().ToLowerInvariant() : string.Empty,
			Fits = fits,
			Recoil = Mul(data, "recoil"),
			HipSpread = Mul(data, "hip_spread"),
			AimSpread = Mul(data, "aim_spread"),
			Loudness = Mul(data, "loudness"),
			Flash = !data.TryGetValue("flash", out Variant flash) || flash.AsBool(),
			Sight = data.ContainsKey("sight") ? SightSpec.From(data) : null
		};
	}

	/// <summary>
	/// Missing keys give 1 (no change); given values are clamped to 0.05..4, so a multiplier can
	/// never zero or flip a stat, e.g. 0 becomes 0.05 and 10 becomes 4.
	/// </summary>
	private static float Mul(Dictionary data, string key)
	{
		return data.TryGetValue(key, out Variant raw) ? Mathf.Clamp((float)raw.AsDouble(), 0.05f, 4f) : 1f;
	}
}
