namespace Zalteno.Core.Items;

/// <summary>Where an equipped item sits in the equipment grid. A slot accepts exactly one
/// piece. <see cref="None"/> marks a piece that fits no slot at all.</summary>
public enum EquipSlot
{
    /// <summary>
    /// None is value 0, so a default EquipSlot fits no slot.
    /// </summary>
    None,
    /// Helmets, hoods and caps.
    Head,
    /// Chest armor and breastplates.
    Chest,
    /// Trousers and leg armor.
    Legs,
    /// Boots and footwear.
    Feet,
    /// An item worn on the back.
    Back,
    /// An item worn on the torso.
    Torso,
    /// An item worn on the hands.
    Hands,
    /// Socks.
    Socks,
}
