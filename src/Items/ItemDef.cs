namespace Zalteno.Core.Items;

/// <summary>What kind of thing an item is.</summary>
public enum ItemCategory
{
    /// <summary>
    /// Resource is value 0, so an unset category is Resource, not Misc.
    /// </summary>
    Resource,
    Tool,
    Weapon,
    Ammunition,
    Consumable,
    Clothing,
    Container,
    Building,
    Misc,
}

/// <summary>The shape a world item is built from. Which primitive a shape lowers to
/// lives in ItemVisual, where the renderer does.</summary>
public enum ItemShape
{
    /// <summary>
    /// Box is value 0, so an unset shape builds as a box.
    /// </summary>
    Box,
    Crate,
    Sphere,
    Cylinder,
    Blade,
    Flask,
    Pouch,
    Plank,
}
