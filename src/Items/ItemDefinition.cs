/*
 * Holds one item's data and builds it from a Godot dictionary. FromDictionary reads each key
 * through the Str, Int, Flt, Parse, Colour and Size helpers, and any missing or invalid key falls
 * back to a default. Many values are clamped to a range. When their keys are absent, warmth, fire
 * resistance, uses, knockback, carry capacity and station build range are derived from other
 * fields. Computed properties such as IsBuoyant, IsHammer and IsSolarPanel are recalculated from
 * category, tags, id or spec presence on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Zalteno.Core.Items;


// An immutable item definition, built from data and safe to share.
public sealed class ItemDefinition
{
	/// <summary>
	/// FromDictionary uses this to default CarryKg when "carry_kg" is absent, so extra_slots 10
	/// gives 10 × 0.6 = 6 kg.
	/// </summary>
	public const float KgPerExtraSlot = 0.6f;

	// Default seconds a consumable takes to use.
	public const float DefaultTreatSeconds = 1.5f;

	// Fallback for ids that have no definition.
	public static readonly ItemDefinition Unknown = new()
	{
		Id = "unknown",
		Name = "Unknown item",
		Description = "This build has no definition for this item.",
		Tint = new Color(0.75f, 0.25f, 0.3f, 1f),
		MaxStack = 99,
	};

	/// <summary>
	/// Being required, any object initializer must set it; FromDictionary uses fallbackId when the
	/// data has no non-empty "id".
	/// </summary>
	public required string Id { get; init; }
	public string Name { get; init; } = string.Empty;
	public string Description { get; init; } = string.Empty;
	public ItemRarity Rarity { get; init; }
	/// <summary>
	/// FromDictionary raises any tier below 1 to 1.
	/// </summary>
	public int Tier { get; init; } = 1;
	public ItemCategory Category { get; init; } = ItemCategory.Misc;

	public string Material { get; init; } = string.Empty;
	/// <summary>
	/// A value of 1 makes Stackable false; FromDictionary clamps the read value to 1..999.
	/// </summary>
	public int MaxStack { get; init; } = 1;
	/// <summary>
	/// Weight drives ChargeTime, the default knockback and the weight-based warmth fallback; for
	/// example, weight 2 gives a charge time of 0.85 + 2 × 0.2 = 1.25 s.
	/// </summary>
	public float Weight { get; init; }
	public Color Tint { get; init; } = new(0.62f, 0.64f, 0.68f, 1f);
	public ItemShape Shape { get; init; }

	// Equipment fields.
	public EquipSlot Slot { get; init; }
	/// <summary>
	/// DefaultWarmth and DefaultFireResistance look this key up after lowercasing, so "Peacoat" and
	/// "peacoat" match the same arm.
	/// </summary>
	public string Wear { get; init; } = string.Empty;
	/// <summary>
	/// FromDictionary clamps this to 0..120.
	/// </summary>
	public int ExtraSlots { get; init; }

	// Physical carrying capacity added by a carried item (backpacks and similar).
	public float CarryKg { get; init; }

	// A carried container's own slot count.
	public int StorageSlots { get; init; }

	// attack damage
	public float Damage { get; init; }

	// How hard a hit throws something or someone; loaded items default it from their weight.
	public float Knockback { get; init; } = 2f;

	// Seconds to ready an attack; heavier items take longer.
	public float ChargeTime => 0.85f + Weight * 0.2f;

	/// <summary>
	/// FromDictionary stores Armour unclamped, with a default of 0.
	/// </summary>
	public float Armour { get; init; }
	public float Warmth { get; init; }
	public float FireResistance { get; init; }

	/// <summary>
	/// A known wear name takes precedence over the slot; unknown names fall back to a per-slot
	/// value. Slots with no arm of their own (Back, OffHand, Wrist, or None on clothing) use weight
	/// × 2 clamped to 0.5..5: weight 0.1 gives 0.5, weight 1.2 gives 2.4 and weight 4 gives 5.
	/// </summary>
	public static float DefaultWarmth(ItemCategory category, string wear, EquipSlot slot, float weight)
	{
		// Non-clothing items still get warmth if they occupy an equip slot, and clothing with no
		// slot still gets warmth.
		if (category != ItemCategory.Clothing && slot == EquipSlot.None)
		{
			return 0f;
		}
		return wear.ToLowerInvariant() switch
		{
			"peacoat" => 8,
			"wool_sweater" => 7,
			"field_jacket" => 6.5f,
			"wool_tunic" => 5.5f,
			"wool_trousers" => 4.5f,
			"blazer" or "suit_jacket" => 4,
			"overalls" => 4,
			"tac_trousers" or "tac_undersuit" or "wrapped_trousers" => 3.5f,
			"hood" => 3,
			"suit_trousers" or "slacks" or "cargo_pants" or "jeans" or "baggy_trousers" => 3,
			"button_shirt" or "longsleeve" or "long_skirt" => 2.5f,
			"riding_boots" or "heeled_boots" or "leather_boots" or "wrapped_boots" or "ankle_boots" or "tac_boots" => 2.5f,
			"polo_shirt" or "blouse" or "leggings" or "tac_vest" => 2,
			"tac_helmet" or "army_helmet" or "motorcycle_helmet" => 2,
			"loafers" or "oxfords" or "canvas_shoes" or "pencil_skirt" or "tac_gloves" or "work_shoes" or "cloche_hat" or "tucked_tshirt" or "cuffed_gloves" or "tshirt" or "fedora" or "work_gloves" or "flats" or "gauntlets" => 1.5f,
			"crew_socks" => 1.2f,
			"knee_socks" => 1.8f,
			"baseball_cap" or "denim_shorts" or "ankle_socks" or "suspender_shorts" => 1,
			"sports_top" or "tank_top" or "camisole" => 0.8f,
			_ => slot switch
			{
				EquipSlot.Chest => 5,
				EquipSlot.Torso => 2,
				EquipSlot.Legs => 3,
				EquipSlot.Feet => 2,
				EquipSlot.Head => 2,
				EquipSlot.Hands => 1.5f,
				EquipSlot.Socks => 1,
				_ => Mathf.Clamp(weight * 2f, 0.5f, 5f),
			}
		};
	}

	/// <summary>
	/// Works the same way as DefaultWarmth, but unknown wear in Socks, Back, OffHand, Wrist or None
	/// gets 0, and weight plays no part.
	/// </summary>
	public static float DefaultFireResistance(ItemCategory category, string wear, EquipSlot slot)
	{
		if (category != ItemCategory.Clothing && slot == EquipSlot.None)
		{
			return 0f;
		}
		return wear.ToLowerInvariant() switch
		{
			"tac_vest" => 5f,
			"tac_helmet" or "motorcycle_helmet" or "army_helmet" => 3.5f,
			"tac_trousers" or "tac_boots" => 3f,
			"tac_gloves" or "work_shoes" or "work_gloves" or "tac_undersuit" => 2.5f,
			"riding_boots" or "field_jacket" or "gauntlets" or "leather_boots" or "peacoat" => 2f,
			"wool_tunic" or "wool_sweater" or "wool_trousers" => 1.5f,
			"overalls" or "cargo_pants" or "wrapped_boots" or "jeans" or "wrapped_trousers" => 1f,
			"ankle_boots" or "suit_jacket" or "cuffed_gloves" or "hood" or "blazer" => 0.8f,
			"longsleeve" or "button_shirt" or "suit_trousers" or "slacks" or "baggy_trousers" => 0.5f,
			"tank_top" or "camisole" or "sports_top" => 0f,
			_ => slot switch
			{
				EquipSlot.Chest => 1.5f,
				EquipSlot.Head => 1f,
				EquipSlot.Torso => 0.5f,
				EquipSlot.Legs => 0.8f,
				EquipSlot.Feet => 1f,
				EquipSlot.Hands => 1f,
				_ => 0f,
			}
		};
	}

	public float Durability { get; init; }

	// Uses before a tool, weapon or article of clothing wears out.
	public int Uses { get; init; }

	/// <summary>
	/// The firearm flag matters only for weapons; FromDictionary passes whether a FirearmSpec was
	/// built.
	/// </summary>
	public static int DefaultUses(ItemCategory category, bool firearm = false)
	{
		return category switch
		{
			ItemCategory.Tool => 800,
			ItemCategory.Weapon => firearm ? 2000 : 600,
			ItemCategory.Clothing => 360,
			_ => 0,
		};
	}

	public bool IsBuildable => Category == ItemCategory.Building;
	/// <summary>
	/// Recomputed on every read by scanning Tags and Id.
	/// </summary>
	public bool IsBuoyant
	{
		get
		{
			// A heavy tag vetoes buoyancy first, so an item tagged both "wood" and "metal" sinks.
			if (Tags.Contains("stone") || Tags.Contains("metal") || Tags.Contains("ore") || Tags.Contains("scrap") || Tags.Contains("iron") || Tags.Contains("lead") || Tags.Contains("ammo") || Tags.Contains("heavy"))
			{
				return false;
			}
			// Tag tests need exact matches, but the id tests are substring matches, so an id like
			// "oak_log_pile" floats through "log".
			return Category is ItemCategory.Food or ItemCategory.Consumable
				|| Tags.Contains("buoyant") || Tags.Contains("wood") || Tags.Contains("organic")
				|| Tags.Contains("plant") || Tags.Contains("fuel") || Tags.Contains("fabric")
				|| Tags.Contains("leather") || Id.Contains("wood") || Id.Contains("log")
				|| Id.Contains("plank") || Id.Contains("jerry_can") || Id.Contains("cloth");
		}
	}

	/// <summary>
	/// Null means the data had no such key, which keeps "unset" distinct from an explicit 0.
	/// </summary>
	public float? GroundLifeDays { get; init; }
	public float? GroundWearPerDay { get; init; }
	/// <summary>
	/// FromDictionary clamps both support-loss values to 0..1.
	/// </summary>
	public float SupportLossVertical { get; init; } = 0.1f;
	public float SupportLossHorizontal { get; init; } = 0.33f;
	/// <summary>
	/// These tool checks need both the Tool category and the tag, so a non-tool tagged "building"
	/// is not a hammer.
	/// </summary>
	public bool IsHammer => Category == ItemCategory.Tool && (Tags.Contains("building"));
	public bool IsPaintbrush => Category == ItemCategory.Tool && (Tags.Contains("painting"));
	public bool IsWallpaperRoller => Category == ItemCategory.Tool && (Tags.Contains("wallpapering"));
	public bool IsPaintTool => IsPaintbrush || IsWallpaperRoller;
	/// <summary>
	/// Unlike the tool checks, this one ignores the category.
	/// </summary>
	public bool IsWallpaperRoll => Tags.Contains("wallpaper");

	// A crafting station this item provides, and its reach.
	public string StationId { get; init; } = string.Empty;
	/// <summary>
	/// FromDictionary clamps this to 0.5..64.
	/// </summary>
	public float StationRange { get; init; } = 5f;
	public bool IsStation => StationId.Length > 0;

	/// <summary>
	/// When "station_build_range" is absent it takes the raw "station_range" value, and both are
	/// clamped to 0.5..64.
	/// </summary>
	public float StationBuildRange { get; init; } = 5f;

	// A firearm's loading and ballistic data; null for anything you cannot shoot.
	public FirearmSpec Firearm { get; init; }
	public bool IsFirearm => Firearm is not null;

	// A melee weapon's data.
	public MeleeSpec Melee { get; init; }

	// A gun accessory.
	public AttachmentSpec Attachment { get; init; }
	public bool IsAttachment => Attachment is not null;

	// Wrist equipment and the modules that install into it.
	public WatchSpec Watch { get; init; }
	public bool IsWatch => Watch is not null;
	public WatchModuleSpec WatchModule { get; init; }
	public bool IsWatchModule => WatchModule is not null;

	/// <summary>
	/// FromDictionary builds one effect for each key of the "effects" dictionary.
	/// </summary>
	public IReadOnlyList<ItemEffect> Effects { get; init; } = Array.Empty<ItemEffect>();
	/// <summary>
	/// Null when the data has no "intake_rate" key.
	/// </summary>
	public float? IntakeRate { get; init; }
	/// <summary>
	/// FromDictionary clamps this to 0..10 seconds.
	/// </summary>
	public float TreatSeconds { get; init; } = DefaultTreatSeconds;
	public float SolarHoursToFull { get; init; }
	/// <summary>
	/// Both positive hours and at least one storage slot are needed.
	/// </summary>
	public bool IsSolarPanel => SolarHoursToFull > 0f && StorageSlots > 0;
	public bool Stackable => MaxStack > 1;
	public bool IsEquipment => Slot != EquipSlot.None;
	public bool IsConsumable => Category == ItemCategory.Consumable;
	public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();
	public IReadOnlyList<string> Aliases { get; init; } = Array.Empty<string>();

	// Resource path of the item's icon.
	public string IconPath { get; init; } = string.Empty;

	// In-world geometry: the scene or model to instance and the item's size.
	public string ScenePath { get; init; } = string.Empty;
	public string ModelPath { get; init; } = string.Empty;
	public Vector3 WorldSize { get; init; } = new(0.22f, 0.22f, 0.22f);

	/// <summary>
	/// FromDictionary already defaults Name to the id, so the fallback here only applies to
	/// definitions built directly with an empty Name.
	/// </summary>
	public string DisplayName => Name.Length > 0 ? Name : Id;

	/// <summary>
	/// Common and any unlisted rarity get the grey colour.
	/// </summary>
	public Color RarityColour => Rarity switch
	{
		ItemRarity.Uncommon => new Color(0.45f, 0.8f, 0.45f, 1f),
		ItemRarity.Rare => new Color(0.36f, 0.62f, 0.95f, 1f),
		ItemRarity.Epic => new Color(0.72f, 0.45f, 0.95f, 1f),
		ItemRarity.Legendary => new Color(0.98f, 0.72f, 0.3f, 1f),
		_ => new Color(0.66f, 0.69f, 0.74f, 1f),
	};

	/// <summary>
	/// The enum member's name, not a localised label.
	/// </summary>
	public string CategoryLabel => Category.ToString();

	/// <summary>
	/// Warmth and fire resistance are worked out before construction because they need the parsed
	/// category, wear, slot and weight. Knockback reads "weight" again rather than using the
	/// clamped local: weight 2 gives 1.5 + 2 × 1.6 = 4.7, clamped to 0..12.
	/// </summary>
	public static ItemDefinition FromDictionary(Godot.Collections.Dictionary data, string fallbackId)
	{
		var id = Str(data, "id", fallbackId);
		var category = Parse(data, "category", ItemCategory.Misc);
		var wear = Str(data, "wear", string.Empty);
		var slot = Parse(data, "equip_slot", EquipSlot.None);
		// Negative weights become 0, and a missing key gives 0.1.
		var weight = Mathf.Max(0f, Flt(data, "weight", 0.1f));
		var warmth = DefaultWarmth(category, wear, slot, weight);
		var fireResistance = DefaultFireResistance(category, wear, slot);
		// The spec is built first because the default Uses depends on whether it exists.
		var firearm = FirearmSpec.From(data);
		return new ItemDefinition
		{
			Id = id,
			Name = Str(data, "name", id),
			Description = Str(data, "description", string.Empty),
			Category = category,
			Rarity = Parse(data, "rarity", ItemRarity.Common),
			Tier = Mathf.Max(1, Int(data, "tier", 1)),
			MaxStack = Mathf.Clamp(Int(data, "max_stack", 1), 1, 999),
			Weight = weight,
			Tint = Colour(data, "colour", new Color(0.62f, 0.64f, 0.68f, 1f)),
			Shape = Parse(data, "shape", ItemShape.Box),
			Slot = slot,
			Wear = wear,
			ExtraSlots = Mathf.Clamp(Int(data, "extra_slots", 0), 0, 120),
			CarryKg = Mathf.Clamp(Flt(data, "carry_kg", Mathf.Clamp(Int(data, "extra_slots", 0), 0, 120) * KgPerExtraSlot), 0f, 200f),
			StorageSlots = Mathf.Clamp(Int(data, "storage_slots", 0), 0, 60),
			Damage = Flt(data, "damage", 0f),
			Knockback = Mathf.Clamp(Flt(data, "knockback", 1.5f + Mathf.Max(0f, Flt(data, "weight", 0.1f)) * 1.6f), 0f, 12f),
			Armour = Flt(data, "armour", 0f),
			Warmth = Mathf.Max(0f, Flt(data, "warmth", warmth)),
			FireResistance = Mathf.Max(0f, Flt(data, "fire_resistance", fireResistance)),
			Durability = Flt(data, "durability", 0f),
			Uses = Mathf.Max(0, Int(data, "uses", DefaultUses(category, firearm is not null))),
			GroundLifeDays = data.ContainsKey("ground_life_days") ? Flt(data, "ground_life_days", 0f) : null,
			GroundWearPerDay = data.ContainsKey("ground_wear_per_day") ? Mathf.Max(0f, Flt(data, "ground_wear_per_day", 0f)) : null,
			SupportLossVertical = Mathf.Clamp(Flt(data, "support_loss_vertical", 0.1f), 0f, 1f),
			SupportLossHorizontal = Mathf.Clamp(Flt(data, "support_loss_horizontal", 0.33f), 0f, 1f),
			StationId = Str(data, "station", string.Empty),
			StationRange = Mathf.Clamp(Flt(data, "station_range", 5f), 0.5f, 64f),
			StationBuildRange = Mathf.Clamp(Flt(data, "station_build_range", Flt(data, "station_range", 5f)), 0.5f, 64f),
			Firearm = firearm,
			Melee = MeleeSpec.From(data),
			Attachment = AttachmentSpec.From(data),
			Watch = WatchSpec.From(data),
			WatchModule = WatchModuleSpec.From(data),
			Effects = ReadEffects(data),
			IntakeRate = data.ContainsKey("intake_rate") ? Flt(data, "intake_rate", 0f) : null,
			TreatSeconds = Mathf.Clamp(Flt(data, "treat_seconds", DefaultTreatSeconds), 0f, 10f),
			SolarHoursToFull = Mathf.Clamp(Flt(data, "solar_hours_to_full", 0f), 0f, 10000f),
			Tags = ReadStrings(data, "tags"),
			Material = Str(data, "material", string.Empty),
			Aliases = ReadStrings(data, "aliases"),
			IconPath = Str(data, "icon", string.Empty),
			ScenePath = Str(data, "scene", string.Empty),
			ModelPath = Str(data, "model", string.Empty),
			WorldSize = Size(data, "size", new Vector3(0.22f, 0.22f, 0.22f)),
		};
	}

	/// <summary>
	/// A missing "effects" key, or one that is not a dictionary, gives an empty list; otherwise
	/// each key becomes an effect name and its value is converted to float.
	/// </summary>
	static IReadOnlyList<ItemEffect> ReadEffects(Godot.Collections.Dictionary data)
	{
		if (!data.TryGetValue("effects", out var raw) || raw.VariantType != Godot.Variant.Type.Dictionary)
		{
			return Array.Empty<ItemEffect>();
		}
		var effects = new List<ItemEffect>();
		var dictionary = raw.AsGodotDictionary();
		foreach (var key in dictionary.Keys)
		{
			effects.Add(new ItemEffect(key.AsString(), (float)dictionary[key].AsDouble()));
		}
		return effects;
	}

	/// <summary>
	/// A missing key or a non-array value gives an empty list; each array element is converted with
	/// AsString.
	/// </summary>
	static IReadOnlyList<string> ReadStrings(Godot.Collections.Dictionary data, string key)
	{
		if (!data.TryGetValue(key, out var raw) || raw.VariantType != Godot.Variant.Type.Array)
		{
			return Array.Empty<string>();
		}
		var values = new List<string>();
		foreach (var item in raw.AsGodotArray())
		{
			values.Add(item.AsString());
		}
		return values;
	}

	/// <summary>
	/// An empty string counts as missing, so "name": "" falls back to the id.
	/// </summary>
	static string Str(Godot.Collections.Dictionary data, string key, string fallback)
	{
		return data.TryGetValue(key, out var value) && value.AsString().Length > 0 ? value.AsString() : fallback;
	}

	/// <summary>
	/// The cast truncates toward zero, so 2.9 reads as 2 and -0.5 reads as 0.
	/// </summary>
	static int Int(Godot.Collections.Dictionary data, string key, int fallback)
	{
		return data.TryGetValue(key, out var value) ? (int)value.AsDouble() : fallback;
	}

	static float Flt(Godot.Collections.Dictionary data, string key, float fallback)
	{
		return data.TryGetValue(key, out var value) ? (float)value.AsDouble() : fallback;
	}

	/// <summary>
	/// Underscores are removed and case is ignored, so "off_hand" and "OFFHAND" both parse to
	/// OffHand; unparsable text gives the fallback.
	/// </summary>
	static T Parse<T>(Godot.Collections.Dictionary data, string key, T fallback) where T : struct, Enum
	{
		return data.TryGetValue(key, out var value) && Enum.TryParse(value.AsString().Replace("_", string.Empty), true, out T parsed) ? parsed : fallback;
	}

	/// <summary>
	/// A leading '#' is stripped before validation, and invalid text gives the fallback.
	/// </summary>
	static Color Colour(Godot.Collections.Dictionary data, string key, Color fallback)
	{
		if (!data.TryGetValue(key, out var raw))
		{
			return fallback;
		}
		var hex = raw.AsString().TrimStart('#');
		return Color.HtmlIsValid(hex) ? Color.FromHtml(hex) : fallback;
	}

	/// <summary>
	/// A bare number above 0 gives a cube. A zero or negative number, or an array with fewer than
	/// three elements, gives the fallback. Elements beyond the third are ignored, and array
	/// components are not range-checked.
	/// </summary>
	static Vector3 Size(Godot.Collections.Dictionary data, string key, Vector3 fallback)
	{
		if (!data.TryGetValue(key, out var raw))
		{
			return fallback;
		}
		if (raw.VariantType != Godot.Variant.Type.Array)
		{
			// a bare number is a uniform box, handy for rocks and boulders
			var uniform = (float)raw.AsDouble();
			return uniform > 0f ? new Vector3(uniform, uniform, uniform) : fallback;
		}
		var size = raw.AsGodotArray();
		return size.Count < 3 ? fallback : new Vector3((float)size[0].AsDouble(), (float)size[1].AsDouble(), (float)size[2].AsDouble());
	}
}
