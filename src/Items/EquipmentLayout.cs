using System;
using Zalteno.Core.Items;

namespace Zalteno.Core.Items;


// The equipment paperdoll's slot order lives here so every place that paints
// it agrees. IndexOf gives a slot's position in Order.
public static class EquipmentLayout
{
	// Collection order of the equipment slots.
	public static readonly EquipSlot[] Order =
	{
		EquipSlot.Head,
		EquipSlot.Chest,
		EquipSlot.Legs,
		EquipSlot.Feet,
		EquipSlot.Back,
		EquipSlot.Torso,
		EquipSlot.Hands,
		EquipSlot.Socks,
		EquipSlot.OffHand,
		EquipSlot.Wrist,
	};

	// The equipment window's grid, row by row.
	public static readonly EquipSlot[] DisplayOrder =
	{
		EquipSlot.Head,
		EquipSlot.Torso,
		EquipSlot.Chest,
		EquipSlot.Hands,
		EquipSlot.Wrist,
		EquipSlot.Legs,
		EquipSlot.Socks,
		EquipSlot.Feet,
		EquipSlot.Back,
		EquipSlot.OffHand,
	};

	/// <summary>
	/// Returns -1 for any slot not in Order, such as None. Order and DisplayOrder hold the same ten
	/// slots, so adding a slot means updating both arrays and Caption, which otherwise returns an
	/// empty caption.
	/// </summary>
	public static int IndexOf(EquipSlot slot) => Array.IndexOf(Order, slot);

	// The slot's name as the paperdoll shows it.
	public static string Caption(EquipSlot slot) => slot switch
	{
		EquipSlot.Head => "Head",
		EquipSlot.Torso => "Shirt",
		EquipSlot.Chest => "Jacket",
		EquipSlot.Hands => "Hands",
		EquipSlot.Wrist => "Wrist",
		EquipSlot.Legs => "Legs",
		EquipSlot.Socks => "Socks",
		EquipSlot.Feet => "Feet",
		EquipSlot.Back => "Back",
		EquipSlot.OffHand => "Off hand",
		_ => string.Empty,
	};
}
