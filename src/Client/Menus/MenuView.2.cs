/*
 * Six menu views; MainMenu comes first and is the default.
 */
namespace Zalteno.Core.Client.Menus;

public enum MenuView
{
    MainMenu,
    Survivors,
    Worlds,
    Settings,
    Join,
    Loading,
}
