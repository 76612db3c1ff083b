using System;
using Godot;

namespace Zalteno.Core.Items;

/// <summary>
/// A pile of one item with a durability fraction in 0..1 — what actually lives in a
/// <see cref="InventoryGrid"/> cell. Every mutation delegates to <see cref="ItemDefinition"/> so
/// runtime content (mods) reads through the same API as core data.
/// Saves round-trip as a plain Variant array because save data must stay pure data
/// (Godot.Collections on write, unpacked again in <see cref="FromVariant"/>).
/// </summary>
public sealed class ItemStack
{
    public const int HardStackCap = 999;

    public const int NoMagazine = -1;

    private FirearmSpec _fitted;

    private string _mods = string.Empty;

    /// <param name="mods">
    /// Attached attachments as slot-keyed slug text, or null for the firearm base's own
    /// <see cref="FirearmSpec.DefaultMods"/>. The text is sanitised against the item's definition.
    /// </param>
    public ItemStack(
        string itemId,
        int count = 1,
        float condition = 1f,
        int loaded = NoMagazine,
        FireMode mode = FireMode.Single,
        string mods = null)
    {
        ItemId = itemId;
        // Only the hard cap applies here, so Count may exceed Definition.MaxStack.
        Count = Mathf.Clamp(count, 0, HardStackCap);
        Condition = Mathf.Clamp(condition, 0f, 1f);
        // The lower bound is NoMagazine rather than 0, so the sentinel survives construction and
        // loading.
        Loaded = Mathf.Clamp(loaded, NoMagazine, HardStackCap);
        // An undefined value, such as a bad number from a save, falls back to Single.
        Mode = Enum.IsDefined(mode) ? mode : FireMode.Single;
        ItemDefinition definition = Definition;
        FirearmSpec spec = definition.Firearm;
        if (spec != null)
        {
            // Null takes the base's default attachments, while any non-null text, even empty, is
            // sanitised as given; Take and Clone pass Mods so copies keep their fit.
            Mods = WeaponMods.Sanitise(definition, mods ?? spec.DefaultMods);
        }
        else if (definition.Watch != null)
        {
            Mods = WatchMods.Sanitise(definition, mods ?? string.Empty);
        }
        else
        {
            Mods = string.Empty;
        }
    }

    /// <summary>
    /// Attached attachment slug — the only attachment storage on a stack. Setting it drops the
    /// cached fitted firearm spec.
    /// </summary>
    public string Mods
    {
        get => _mods;
        set
        {
            _mods = value ?? string.Empty;
            _fitted = null;
        }
    }

    /// <summary>
    /// The firearm spec for this stack with its attachments applied. Null for non-firearms.
    /// </summary>
    public FirearmSpec Firearm
    {
        get
        {
            FirearmSpec spec = Definition.Firearm;
            if (spec == null)
            {
                return null;
            }
            // Built once per Mods value and reused; the Mods setter clears it, so writing _mods
            // directly would leave a stale spec.
            return _fitted ??= spec.With(_mods);
        }
    }

    /// <summary>The slug fitted in one slot ("" if empty) — ammunition/barrel/magazine/...</summary>
    public string ModIn(string slot)
    {
        return WeaponMods.Parse(_mods).TryGetValue(slot, out string slug) ? slug : string.Empty;
    }

    /// <summary>
    /// Rounds in the detachable magazine when <see cref="ReloadArrangement.MagGun"/>;
    /// <see cref="NoMagazine"/> otherwise. Unused by the other arrangements.
    /// </summary>
    public int Loaded { get; set; }

    /// <summary>Live fire mode; <see cref="FirearmSpec.Modes"/> gates which are reachable.</summary>
    public FireMode Mode { get; set; }

    /// <summary>Live mag count for sizing/display, clamped at 0.</summary>
    public int RoundsLoaded => Mathf.Max(0, Loaded);

    public string ItemId { get; }

    public int Count { get; set; }

    /// <summary>0..1 durability fraction.</summary>
    public float Condition { get; set; }

    public ItemDefinition Definition => ItemDatabase.Get(ItemId);

    public bool IsEmpty => Count <= 0;

    /// <summary>
    /// Max keeps this at 0 when Count is above MaxStack.
    /// </summary>
    public int SpaceLeft => Mathf.Max(0, Definition.MaxStack - Count);

    public float Weight => Definition.Weight * Count;

    /// <summary>
    /// Whether this stack has a serviceable/repairable life: a non-stacking item of a wearing
    /// category, or a non-stacking item with a finite <see cref="ConsumableSpec.Uses"/> pool.
    /// </summary>
    public bool TracksCondition => TracksConditionFor(Definition);

    public static bool TracksConditionFor(ItemDefinition definition)
    {
        return !definition.Stackable
            && (definition.Category is ItemCategory.Weapon
                or ItemCategory.Melee
                or ItemCategory.Tool
                or ItemCategory.Watch
                || definition.Uses > 0);
    }

    public bool IsBroken => TracksCondition && Condition <= 0f;

    /// <summary>True while this stack has damage to repair.</summary>
    public bool CanRepair => TracksCondition && Condition < 1f && Definition.Category != ItemCategory.Firestarter;

    /// <summary>
    /// Wears a condition-tracking item by one use; returns true when it just broke.
    /// </summary>
    public bool UseOnce()
    {
        // Items without a Uses pool never wear here, and this also avoids dividing by zero.
        if (!TracksCondition || Definition.Uses <= 0)
        {
            return false;
        }
        // Each use removes 1/Uses. With Uses = 4: 1 → 0.75 → 0.5 → 0.25 → 0, so it breaks on the
        // fourth use.
        Condition = Mathf.Max(0f, Condition - 1f / Definition.Uses);
        return Condition <= 0f;
    }

    public string Label => Count > 1 ? $"{Definition.DisplayName} ×{Count}" : Definition.DisplayName;

    public bool CanStackWith(ItemStack other)
    {
        // Condition, Loaded, Mode and Mods are not compared, so merged items take this stack's
        // values.
        return other != null && other.ItemId == ItemId && Definition.Stackable;
    }

    /// <summary>Splits up to <paramref name="amount"/> off into a new stack; null if none taken.</summary>
    public ItemStack Take(int amount)
    {
        amount = Mathf.Clamp(amount, 0, Count);
        if (amount <= 0)
        {
            return null;
        }
        Count -= amount;
        return new ItemStack(ItemId, amount, Condition, Loaded, Mode, Mods);
    }

    /// <summary>
    /// Moves as much of a matching stack into this one as fits; returns how many items moved.
    /// </summary>
    public int Absorb(ItemStack other)
    {
        if (!CanStackWith(other))
        {
            return 0;
        }
        // Whatever does not fit stays in other.
        int moved = Mathf.Min(SpaceLeft, other.Count);
        Count += moved;
        other.Count -= moved;
        return moved;
    }

    public ItemStack Clone()
    {
        return new ItemStack(ItemId, Count, Condition, Loaded, Mode, Mods);
    }

    public Godot.Collections.Array ToArray()
    {
        // Entry order must match the indexes read in FromVariant. Items that are neither firearms
        // nor watches save only id, count and condition.
        if (!Definition.IsFirearm && !Definition.IsWatch)
        {
            return new Godot.Collections.Array { ItemId, Count, Condition };
        }

        return new Godot.Collections.Array { ItemId, Count, Condition, Loaded, (int)Mode, Mods };
    }

    public static ItemStack FromVariant(Godot.Variant value)
    {
        if (value.VariantType != Godot.Variant.Type.Array)
        {
            return null;
        }

        Godot.Collections.Array array = value.AsGodotArray();
        if (array.Count < 2)
        {
            return null;
        }

        string itemId = array[0].AsString();
        // Clamping first means a negative count becomes 0 and the entry is dropped.
        int count = Mathf.Clamp(array[1].AsInt32(), 0, HardStackCap);
        if (itemId.Length == 0 || count <= 0)
        {
            return null;
        }

        // Items missing from the database are dropped so that Definition never looks up an unknown
        // id.
        if (!ItemDatabase.Has(itemId))
        {
            GD.Print($"[items] dropped unknown item '{itemId}' (x{count}) on load");
            return null;
        }

        // Missing trailing entries take defaults. A null mods value gives a firearm its default
        // attachments.
        float condition = array.Count > 2 ? (float)array[2].AsDouble() : 1f;
        int loaded = array.Count > 3 ? array[3].AsInt32() : NoMagazine;
        FireMode mode = (FireMode)(array.Count > 4 ? array[4].AsInt32() : 0);
        string mods = array.Count > 5 ? array[5].AsString() : null;
        return new ItemStack(itemId, count, condition, loaded, mode, mods);
    }
}
