using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Godot.Collections;

namespace Zalteno.Core.Items;

/// <summary>
/// What a weapon attachment does to a firearm. Modifiers are multipliers
/// (floored to 5%), so stacks compound and nothing flips sign.
/// Attachments are items with an "attachment" object.
/// </summary>
public sealed record AttachmentSpec
{
    public string Slot { get; init; } = string.Empty;
    public IReadOnlyList<string> Fits { get; init; } = System.Array.Empty<string>();  // gun ids or tags; empty fits any
    public float Recoil { get; init; } = 1f;
    public float HipSpread { get; init; } = 1f;
    public float AimSpread { get; init; } = 1f;
    public float Loudness { get; init; } = 1f;         // noise the shot makes
    public bool Flash { get; init; } = true;           // muzzle flash shows
    public float FlashScale { get; init; } = 1f;
    public float PelletSpread { get; init; } = 1f;     // shotgun pattern widening
    public SightSpec Sight { get; init; }              // optic: what you see of it

    /// <summary>A part that cuts loudness below 60% counts as a suppressor.</summary>
    public bool IsSuppressor => Loudness < 0.6f;

    /// <summary>Whether this part mounts on the given gun: slot the gun offers, and one
    /// of its "fits" matches the gun's id or one of its tags (empty fits = any).</summary>
    public bool FitsOn(ItemDefinition gun)
    {
        var firearm = gun.Firearm;
        // Items without firearm data never take attachments, even when fits is empty.
        if (firearm is null || !firearm.HasSlot(Slot)) return false;
        if (Fits.Count == 0) return true;
        // Matching is exact and case-sensitive, unlike Slot, which is lowercased on load.
        return Fits.Any(f => f == gun.Id || gun.Tags.Contains(f));
    }

    public static AttachmentSpec? From(Dictionary item)
    {
        // Returns null when the item has no "attachment" entry or that entry is not a dictionary.
        if (!item.TryGetValue("attachment", out var raw) || raw.VariantType != Variant.Type.Dictionary)
            return null;
        var data = raw.AsGodotDictionary();
        var fits = new List<string>();
        // A "fits" value that is not an array is ignored, so the part fits any gun with the slot.
        if (data.TryGetValue("fits", out var fitsVariant) && fitsVariant.VariantType == Variant.Type.Array)
            foreach (var tag in fitsVariant.AsGodotArray())
                fits.Add(tag.AsString());
        return new AttachmentSpec
        {
            Slot = data.TryGetValue("slot", out var slot) ? slot.AsString().ToLowerInvariant() : string.Empty,
            Fits = fits,
            Recoil = Mul(data, "recoil"),
            HipSpread = Mul(data, "hip_spread"),
            AimSpread = Mul(data, "aim_spread"),
            Loudness = Mul(data, "loudness"),
            Flash = !data.TryGetValue("flash", out var flash) || flash.AsBool(),
            FlashScale = Mul(data, "flash_scale"),
            PelletSpread = Mul(data, "pellet_spread"),
            Sight = data.ContainsKey("sight") ? SightSpec.From(data) : null,
        };
    }

    /// <summary>
    /// Absent keys stay neutral at 1. Set values clamp to 0.05..4, so 0 becomes 0.05 and 10 becomes
    /// 4. Two 0.5 parts compound to 0.25 and never go negative.
    /// </summary>
    private static float Mul(Dictionary data, string key) =>
        data.TryGetValue(key, out var v) ? Mathf.Clamp((float)v.AsDouble(), 0.05f, 4f) : 1f;
}
