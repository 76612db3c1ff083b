/*
 * Switches the crafting view between crafting and repairing, with Craft as the default value.
 */
namespace Zalteno.Core.Client.Inventory;

public enum CraftingViewMode
{
    Craft  = 0,
    Repair = 1,
}
