/*
 * Names the menu screens; an unassigned MenuView holds MainMenu, its 0 member.
 */
namespace Zalteno.Core.Client.Menus;

public enum MenuView
{
    MainMenu  = 0,
    Survivors = 1,
    Worlds    = 2,
    Settings  = 3,
    Join      = 4,
    Loading   = 5,
}
