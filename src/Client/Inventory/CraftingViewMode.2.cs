/*
 * Two crafting view modes; Craft is the zero default value.
 */
namespace Zalteno.Core.Client.Inventory;

public enum CraftingViewMode
{
    Craft,
    Repair
}
