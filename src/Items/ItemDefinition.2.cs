/*
 * Describes one kind of item (text, stacking, equipment, combat, crafting station, firearm and
 * asset paths) as an object whose properties are fixed once initialised. FromDictionary builds a
 * definition from a Godot dictionary, reading each key through small private helpers that fall
 * back to a default when the key is missing or can't be read, and clamping several numeric fields
 * into ranges. Flags such as IsStation, Stackable and DisplayName are computed from the stored
 * properties each time they are read.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace Zalteno.Core.Items;

public sealed class ItemDefinition
{
    /// <summary>
    /// Shared placeholder definition; its MaxStack of 99 makes Stackable true, and every property
    /// it doesn't set keeps its default (Misc category, no slot, no firearm).
    /// </summary>
    public static readonly ItemDefinition Unknown = new()
    {
        Id = "unknown",
        Name = "Unknown item",
        Description = "This build has no definition for this item.",
        Tint = new Color(0.75f, 0.25f, 0.30f, 1f),
        MaxStack = 99,
    };

    /// <summary>
    /// Id is the only required member, so any object initializer must set it.
    /// </summary>
    public required string Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public ItemCategory Category { get; init; } = ItemCategory.Misc;
    public ItemRarity Rarity { get; init; } = ItemRarity.Common;
    /// <summary>
    /// The default of 1 leaves an item unstackable; FromDictionary clamps the value to between 1
    /// and ItemStack.HardStackCap.
    /// </summary>
    public int MaxStack { get; init; } = 1;
    public float Weight { get; init; } = 0.1f;
    public Color Tint { get; init; } = new(0.62f, 0.64f, 0.68f, 1f);
    public ItemShape Shape { get; init; } = ItemShape.Box;
    public EquipSlot Slot { get; init; } = EquipSlot.None;
    public string Wear { get; init; } = string.Empty;
    /// <summary>
    /// FromDictionary clamps this to between 0 and 120.
    /// </summary>
    public int ExtraSlots { get; init; }
    public float Damage { get; init; }

    /// <summary>
    /// Momentum delivered by a landed blow. When a definition doesn't set it,
    /// heavier items shove harder.
    /// </summary>
    public float Knockback { get; init; } = 2f;

    /// <summary>
    /// Seconds needed to charge a use; heavier items charge up slower.
    /// </summary>
    public float ChargeTime => 0.85f + Weight * 0.20f;
    public float Armour { get; init; }
    public float Durability { get; init; }
    /// <summary>
    /// Both support-loss values are clamped to between 0 and 1 when read from data.
    /// </summary>
    public float SupportLossVertical { get; init; } = 0.10f;
    public float SupportLossHorizontal { get; init; } = 0.33f;
    public string StationId { get; init; } = string.Empty;
    public float StationRange { get; init; } = 5f;
    /// <summary>
    /// Null for ordinary items; IsFirearm is true exactly when this is set.
    /// </summary>
    public FirearmSpec Firearm { get; init; }
    public IReadOnlyList<ItemEffect> Effects { get; init; } = Array.Empty<ItemEffect>();
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();
    public string IconPath { get; init; } = string.Empty;
    public string ScenePath { get; init; } = string.Empty;
    public string ModelPath { get; init; } = string.Empty;
    public Vector3 WorldSize { get; init; } = new(0.22f, 0.22f, 0.22f);

    /// <summary>A building piece, placed into the world rather than used.</summary>
    public bool IsBuildable => Category == ItemCategory.Building;

    /// <summary>A crafting station, identified by its station id.</summary>
    public bool IsStation => StationId.Length > 0;

    /// <summary>A firearm, which carries a firearm spec.</summary>
    public bool IsFirearm => Firearm is not null;
    /// <summary>
    /// A MaxStack of exactly 1 means each item occupies its own stack.
    /// </summary>
    public bool Stackable => MaxStack > 1;
    public bool IsEquipment => Slot != EquipSlot.None;
    public bool IsConsumable => Category == ItemCategory.Consumable;
    /// <summary>
    /// FromDictionary already defaults Name to the id, so this fallback matters mainly for
    /// definitions built directly with an empty Name.
    /// </summary>
    public string DisplayName => Name.Length > 0 ? Name : Id;

	/// <summary>
	/// Common, and any rarity not listed, falls through to the grey default.
	/// </summary>
	public Color RarityColour => Rarity switch
	{
		ItemRarity.Uncommon => new Color(0.45f, 0.80f, 0.45f, 1f),
		ItemRarity.Rare => new Color(0.36f, 0.62f, 0.95f, 1f),
		ItemRarity.Epic => new Color(0.72f, 0.45f, 0.95f, 1f),
		ItemRarity.Legendary => new Color(0.98f, 0.72f, 0.30f, 1f),
		_ => new Color(0.66f, 0.69f, 0.74f, 1f),
	};
    /// <summary>
    /// Uses the enum member name as written, e.g. "Misc".
    /// </summary>
    public string CategoryLabel => Category.ToString();

    /// <summary>
    /// fallbackId is used only when the data has no "id" key or an empty one.
    /// </summary>
    public static ItemDefinition FromDictionary(Godot.Collections.Dictionary data, string fallbackId)
    {
        // Read first because Name falls back to it.
        string id = Str(data, "id", fallbackId);
        // When "knockback" is absent it comes from weight: 1.5 + max(0, weight) × 1.6, then
        // clamped to 0..12, so weight 2.5 gives 5.5 and a missing weight (0.1) gives 1.66. Stack
        // size is clamped to 1..999 and station range to 0.5..64.
        return new ItemDefinition
        {
            Id = id,
            Name = Str(data, "name", id),
            Description = Str(data, "description", string.Empty),
            Category = Parse(data, "category", ItemCategory.Misc),
            Rarity = Parse(data, "rarity", ItemRarity.Common),
            MaxStack = Mathf.Clamp(Int(data, "max_stack", 1), 1, ItemStack.HardStackCap),
			Weight = Mathf.Max(0f, Flt(data, "weight", 0.1f)),
            Tint = Colour(data, "colour", new Color(0.62f, 0.64f, 0.68f, 1f)),
            Shape = Parse(data, "shape", ItemShape.Box),
            Slot = Parse(data, "equip_slot", EquipSlot.None),
            Wear = Str(data, "wear", string.Empty),
			ExtraSlots = Mathf.Clamp(Int(data, "extra_slots", 0), 0, 120),
			Damage = Flt(data, "damage", 0f),
			Knockback = Mathf.Clamp(
				Flt(data, "knockback", 1.5f + Mathf.Max(0f, Flt(data, "weight", 0.1f)) * 1.6f),
				0f, 12f),
			Armour = Flt(data, "armour", 0f),
            Durability = Flt(data, "durability", 0f),
            SupportLossVertical = Mathf.Clamp(Flt(data, "support_loss_vertical", 0.10f), 0f, 1f),
            SupportLossHorizontal = Mathf.Clamp(Flt(data, "support_loss_horizontal", 0.33f), 0f, 1f),
            StationId = Str(data, "station", string.Empty),
            StationRange = Mathf.Clamp(Flt(data, "station_range", 5f), 0.5f, 64f),
            Firearm = FirearmSpec.From(data),
            Effects = ReadEffects(data),
            Tags = ReadStrings(data, "tags"),
            IconPath = Str(data, "icon", string.Empty),
            ScenePath = Str(data, "scene", string.Empty),
            ModelPath = Str(data, "model", string.Empty),
            WorldSize = Size(data, "size", new Vector3(0.22f, 0.22f, 0.22f)),
        };
    }

    private static IReadOnlyList<ItemEffect> ReadEffects(Godot.Collections.Dictionary data)
    {
        // Expects a dictionary of effect name to number; an array or scalar under "effects" yields
        // an empty list.
        if (!data.TryGetValue("effects", out Variant value) || value.VariantType != Variant.Type.Dictionary)
            return Array.Empty<ItemEffect>();
        var result = new List<ItemEffect>();
        var dictionary = value.AsGodotDictionary();
        // Each value is read as a double and narrowed to float; list order follows the
        // dictionary's key order.
        foreach (Variant key in dictionary.Keys)
            result.Add(new ItemEffect(key.AsString(), (float)dictionary[key].AsDouble()));
        return result;
    }

    private static IReadOnlyList<string> ReadStrings(Godot.Collections.Dictionary data, string key)
    {
        // Any non-array value gives an empty list; each element is converted with AsString.
        if (!data.TryGetValue(key, out Variant value) || value.VariantType != Variant.Type.Array)
            return Array.Empty<string>();
        var result = new List<string>();
        foreach (Variant item in value.AsGodotArray())
            result.Add(item.AsString());
        return result;
    }

    private static string Str(Godot.Collections.Dictionary data, string key, string fallback)
        => data.TryGetValue(key, out Variant value) && value.AsString().Length > 0 ? value.AsString() : fallback;

    private static int Int(Godot.Collections.Dictionary data, string key, int fallback)
        => data.TryGetValue(key, out Variant value) ? (int)value.AsDouble() : fallback;

    private static float Flt(Godot.Collections.Dictionary data, string key, float fallback)
        => data.TryGetValue(key, out Variant value) ? (float)value.AsDouble() : fallback;

    /// <summary>
    /// Underscores are removed and matching ignores case, so "equip_slot": "back" yields Back; text
    /// that matches no member returns the fallback.
    /// </summary>
    private static T Parse<T>(Godot.Collections.Dictionary data, string key, T fallback)
        where T : struct, Enum
        => data.TryGetValue(key, out Variant value)
           && Enum.TryParse(value.AsString().Replace("_", string.Empty), true, out T parsed)
            ? parsed : fallback;

    /// <summary>
    /// A leading '#' is stripped before validation; text that isn't a valid HTML colour returns the
    /// fallback.
    /// </summary>
    private static Color Colour(Godot.Collections.Dictionary data, string key, Color fallback)
    {
        if (!data.TryGetValue(key, out Variant value))
            return fallback;
        string html = value.AsString().TrimStart('#');
        return Color.HtmlIsValid(html) ? Color.FromHtml(html) : fallback;
    }

    /// <summary>
    /// A single positive number gives a cube (0.5 becomes 0.5, 0.5, 0.5) and zero or a negative
    /// number gives the fallback. An array needs at least three elements, and any elements after
    /// the third are ignored.
    /// </summary>
    private static Vector3 Size(Godot.Collections.Dictionary data, string key, Vector3 fallback)
    {
        if (!data.TryGetValue(key, out Variant value))
            return fallback;
        if (value.VariantType != Variant.Type.Array)
        {
            float uniform = (float)value.AsDouble();
            return uniform > 0f ? new Vector3(uniform, uniform, uniform) : fallback;
        }
        var array = value.AsGodotArray();
        return array.Count < 3 ? fallback
            : new Vector3((float)array[0].AsDouble(), (float)array[1].AsDouble(), (float)array[2].AsDouble());
    }
}
