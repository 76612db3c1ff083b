/*
 * Names five menu camera views, numbered from MainMenu 0 to Join 4.
 */
using Godot;

namespace Zalteno.Core.Client;

public enum MenuCameraView
{
	MainMenu,
	Survivors,
	Worlds,
	Settings,
	Join,
}
