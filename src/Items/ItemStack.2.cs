using Godot;
using Godot.Collections;

namespace Zalteno.Core.Items;

/// <summary>
/// A quantity of one item. Mirrors a single inventory slot or one cell of the hotbar.
/// </summary>
public sealed class ItemStack
{
    public const int HardStackCap = 999;
	public const int NoMagazine = -1;

	/// <summary>
	/// Count is clamped to HardStackCap, not to the definition's MaxStack, so a stack can exceed
	/// its own cap; SpaceLeft then reports 0.
	/// </summary>
	public ItemStack(string itemId, int count = 1, float condition = 1f, int loaded = NoMagazine)
    {
        ItemId = itemId;
        Count = Mathf.Clamp(count, 0, HardStackCap);
		Condition = Mathf.Clamp(condition, 0f, 1f);
		Loaded = Mathf.Clamp(loaded, NoMagazine, HardStackCap);
    }

	/// <summary>
	/// Rounds loaded into a firearm, or <see cref="NoMagazine"/> when no
	/// magazine count is kept.
	/// </summary>
	public int Loaded { get; set; }

	/// <summary>What the trigger will actually fire, never negative.</summary>
	public int RoundsLoaded => Mathf.Max(0, Loaded);

    public string ItemId { get; }
    public int Count { get; set; }

    /// <summary>0..1 wear on tools and armour; unused by ordinary stacks.</summary>
    public float Condition { get; set; }
    public ItemDefinition Definition => ItemDatabase.Get(ItemId);
    public bool IsEmpty => Count <= 0;
    public int SpaceLeft => Mathf.Max(0, Definition.MaxStack - Count);
    /// <summary>
    /// Total weight: 20 items at 0.1 weigh 2.0.
    /// </summary>
    public float Weight => Definition.Weight * Count;
    /// <summary>
    /// Only non-stackable items of these categories track wear.
    /// </summary>
    public bool TracksCondition =>
        !Definition.Stackable && Definition.Category is ItemCategory.Weapon or ItemCategory.Tool
            or ItemCategory.Armour or ItemCategory.Clothing;
    /// <summary>
    /// Counts of 0 or 1 show the bare name.
    /// </summary>
    public string Label => Count <= 1 ? Definition.DisplayName : $"{Definition.DisplayName} ×{Count}";

    /// <summary>
    /// Condition and magazine state are not compared, so a merge keeps this stack's values.
    /// </summary>
    public bool CanStackWith(ItemStack other)
        => other is not null && other.ItemId == ItemId && Definition.Stackable;

	/// <summary>
	/// Removes up to <paramref name="amount"/> into a new stack. The detached half
	/// keeps the magazine state so a gun doesn't forget its bullets mid-drag.
	/// </summary>
    public ItemStack Take(int amount)
    {
        // Asking for more than is held takes everything; zero or negative returns null. The source
        // can be left at Count 0 for the caller to clear.
        amount = Mathf.Clamp(amount, 0, Count);
        if (amount <= 0)
            return null;
        Count -= amount;
        return new ItemStack(ItemId, amount, Condition, Loaded);
    }

	/// <summary>
	/// Merges <paramref name="other"/> in as far as this stack's cap allows and
	/// returns how much was absorbed.
	/// </summary>
    public int Absorb(ItemStack other)
    {
        if (!CanStackWith(other))
            return 0;
        // Limited by this stack's free space; the remainder stays in other, which may end at 0.
        int transferred = Mathf.Min(SpaceLeft, other.Count);
        Count += transferred;
        other.Count -= transferred;
        return transferred;
    }

	/// <summary>
	/// A copy of this stack, carrying the magazine state too.
	/// </summary>
	public ItemStack Clone() => new(ItemId, Count, Condition, Loaded);

    /// <summary>Serialise to the compact form used in save files.</summary>
    public Array ToArray()
    {
        if (!Definition.IsFirearm)
        {
			// The three-element form is what non-firearm stacks write;
			// keeping it lets old and new saves read each other.
			return new Array { ItemId, Count, Condition };
		}
		// Firearms add the loaded round count as a fourth element.
		return new Array { ItemId, Count, Condition, Loaded };
    }

    public static ItemStack FromVariant(Variant value)
    {
        if (value.VariantType != Variant.Type.Array)
            return null;
        var data = value.AsGodotArray();
        // Id and count are required; shorter forms default condition to 1 and Loaded to
        // NoMagazine.
        if (data.Count < 2)
            return null;
        string id = data[0].AsString();
        int count = Mathf.Clamp(data[1].AsInt32(), 0, HardStackCap);
        float condition = data.Count > 2 ? (float)data[2].AsDouble() : 1f;
		int loaded = data.Count > 3 ? data[3].AsInt32() : NoMagazine;
        // An empty id or a zero count, including negative counts clamped to 0, yields null rather
        // than an empty stack.
        return id.Length > 0 && count > 0 ? new ItemStack(id, count, condition, loaded) : null;
    }
}
