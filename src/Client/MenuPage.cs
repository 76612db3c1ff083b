/*
 * Four menu pages; Inventory is the zero default value.
 */
namespace Zalteno.Core.Client;

public enum MenuPage
{
    Inventory,
    Crafting,
    Repair,
    Journal
}
