using System;

namespace Zalteno.Core.Items;

/// <summary>
/// Eight equipment slots: head, shirt, jacket, hands, legs, socks, feet and back.
/// </summary>
public static class EquipmentLayout
{
    /// <summary>
    /// Storage order: IndexOf and per-slot stored values depend on it, so new slots go at the end
    /// rather than in between.
    /// </summary>
    public static readonly EquipSlot[] Order =
    {
        EquipSlot.Head,
        EquipSlot.Chest, EquipSlot.Legs, EquipSlot.Feet,
        EquipSlot.Back,
        EquipSlot.Torso, EquipSlot.Hands, EquipSlot.Socks,
    };

    /// <summary>
    /// The order itself is stable — callers that zip it up with stored values
    /// need it — so anyone drawing the paperdoll should iterate this instead.
    /// </summary>
    public static readonly EquipSlot[] DisplayOrder =
    {
        EquipSlot.Head,
        EquipSlot.Torso, EquipSlot.Chest, EquipSlot.Hands,
        EquipSlot.Legs, EquipSlot.Socks, EquipSlot.Feet,
        EquipSlot.Back,
    };

    /// <summary>
    /// Returns -1 for EquipSlot.None and for any slot not in Order.
    /// </summary>
    public static int IndexOf(EquipSlot slot) => Array.IndexOf(Order, slot);

    /// <summary>
    /// Torso is captioned "Shirt" and Chest "Jacket"; any slot outside the eight gets an empty
    /// caption.
    /// </summary>
    public static string Caption(EquipSlot slot) => slot switch
    {
        EquipSlot.Head => "Head",
        EquipSlot.Torso => "Shirt",
        EquipSlot.Chest => "Jacket",
        EquipSlot.Hands => "Hands",
        EquipSlot.Legs => "Legs",
        EquipSlot.Socks => "Socks",
        EquipSlot.Feet => "Feet",
        EquipSlot.Back => "Back",
        _ => string.Empty,
    };
}
