/*
 * Declares the item value sets: blow kinds, equipment slots, fire modes and holds, inventory
 * operations, categories, rarities, shapes, materials, melee styles, sights, slot areas and vital
 * stats. Each member has an explicit number, and a field that is never assigned holds the 0
 * member, such as EquipSlot.None or FireMode.Single.
 */
namespace Zalteno.Core.Items;

public enum BlowKind
{
    Bare   = 0,
    Chop   = 1,
    Cut    = 2,
    Crush  = 3,
    Pick   = 4,
    Pry    = 5,
    Pierce = 6,
    Round  = 7,
    Blast  = 8,
}

/// <summary>
/// None at 0 stands for no slot, and the wearable slots take 1–10.
/// </summary>
public enum EquipSlot
{
    None    = 0,
    Head    = 1,
    Chest   = 2,
    Legs    = 3,
    Feet    = 4,
    Back    = 5,
    Torso   = 6,
    Hands   = 7,
    Socks   = 8,
    OffHand = 9,
    Wrist   = 10,
}

public enum FireMode
{
    Single = 0,
    Burst  = 1,
    Auto   = 2,
}

public enum FirearmHold
{
    Pistol = 0,
    Rifle  = 1,
}

/// <summary>
/// Operations run from 0 to 16, with Move at 0 as the default.
/// </summary>
public enum InventoryOp
{
    Move         = 0,
    Split        = 1,
    QuickMove    = 2,
    Use          = 3,
    Drop         = 4,
    Sort         = 5,
    Fire         = 6,
    Wear         = 7,
    WearWorn     = 8,
    Reload       = 9,
    Repair       = 10,
    RepairAll    = 11,
    DebugRepair  = 12,
    DebugRestock = 13,
    SetFireMode  = 14,
    Attach       = 15,
    Detach       = 16,
}

public enum ItemCategory
{
    Resource   = 0,
    Tool       = 1,
    Weapon     = 2,
    Ammunition = 3,
    Consumable = 4,
    Clothing   = 5,
    Container  = 6,
    Building   = 7,
    Misc       = 8,
    Food       = 9,
    Melee      = 10,
    Watch      = 11,
    Firestarter = 12,
    Equipment  = 13,
}

/// <summary>
/// Common, Uncommon and Rare have the same numbers, 0–2, as in LootRarity.
/// </summary>
public enum ItemRarity
{
    Common    = 0,
    Uncommon  = 1,
    Rare      = 2,
    Epic      = 3,
    Legendary = 4,
}

public enum ItemShape
{
    Box      = 0,
    Crate    = 1,
    Sphere   = 2,
    Cylinder = 3,
    Blade    = 4,
    Flask    = 5,
    Pouch    = 6,
    Plank    = 7,
}

public enum MaterialKind
{
    Brush     = 0,
    Softwood  = 1,
    Hardwood  = 2,
    Timber    = 3,
    Masonry   = 4,
    Metal     = 5,
    Stone     = 6,
    Ore       = 7,
    Earth     = 8,
    Wreck     = 9,
    Furniture = 10,
    Crystal   = 11,
    Bone      = 12,
}

public enum MeleeStyle
{
    Default = 0,
    Knife   = 1,
    Cleaver = 2,
    Spear   = 3,
    Club    = 4,
    Axe     = 5,
    Heavy   = 6,
}

public enum SightKind
{
    Irons  = 0,
    RedDot = 1,
    Holo   = 2,
    Scope  = 3,
}

/// <summary>
/// Where an item is being looked for or put down: the main bag, the worn equipment slots,
/// the cursor, or an open store.
/// </summary>
public enum SlotArea
{
    Main          = 0,
    Equipment     = 1,
    Cursor        = 2,
    Chest         = 3,
    PersonalStore = 4,
}

/// <summary>
/// None is 0 here, so Health, Stamina and Sanity are each one higher than in VitalType. A numeric
/// cast from this type therefore turns Health (1) into Stamina, while Hunger and Thirst stay at 4
/// and 5 in both.
/// </summary>
public enum VitalStat
{
    None     = 0,
    Health   = 1,
    Stamina  = 2,
    Sanity   = 3,
    Hunger   = 4,
    Thirst   = 5,
    Bleeding = 6,
    Pain     = 7,
}
