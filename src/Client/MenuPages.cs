using Godot;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client;

// The pause menu's destination rail: one button per page, each hint ending in the
// page's access key.
public static class MenuPages
{
    /// <summary>
    /// Each enum value must be the entry's index here; AddEntries stores buttons by (int)page.
    /// </summary>
    private static readonly (MenuPage Page, string Label, string Hint)[] Entries =
	{
		(MenuPage.Inventory, "INVENTORY", "Gear, hotbar & carried storage  ·  Tab"),
		(MenuPage.Crafting, "CRAFTING", "Recipes, stations & work queue  ·  C"),
		(MenuPage.Repair, "REPAIR", "Mend worn & broken gear at workbench  ·  R"),
		(MenuPage.Journal, "JOURNAL", "Survival directives & field logs  ·  J"),
	};

    // builds the rail entries and marks the button of the open page active;
    // returns the list indexed by page for builder-side refreshes.
    public static MenuActionButton[] AddEntries(
        VBoxContainer rail,
        MenuPage current,
        System.Action<MenuPage> open)
    {
        var buttons = new MenuActionButton[Entries.Length];
        // A page whose value is out of range for this array would throw; pages missing from the
        // table leave null slots.
        foreach (var (page, label, detail) in Entries)
        {
            // Focus is off so keyboard and controller focus never lands on the rail; pages open
            // only by click or access key.
            var item = new MenuActionButton(label, detail, () => open?.Invoke(page))
            {
                FocusMode = Control.FocusModeEnum.None,
            };
            item.SetActive(page == current);
            rail.AddChild(item);
            buttons[(int)page] = item;
        }
        return buttons;
    }
}
