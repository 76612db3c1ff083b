using Godot;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client.Menus;

using GameSettings = Zalteno.Core.App.GameSettings;



/// <summary>
/// The two options that decide who may connect: whether the server is offered to
/// anyone browsing the public list, and an optional password.
/// </summary>
public static class HostAccessRows
{
	/// <summary>
	/// Both rows get the same caption width, so their captions line up.
	/// </summary>
	public static void AddTo(Container column, int captionWidth = 160)
	{
		var publicListing = UiKit.Check(
			"Show on the public server browser",
			GameSettings.HostPublicly);

		// Each toggle is written to GameSettings at once, with no apply step.
		publicListing.Toggled += on => GameSettings.HostPublicly = on;
		column.AddChild(UiKit.GlassRow("Public Listing", publicListing, captionWidth));

		var password = UiKit.Field(
			"No password — anyone can join",
			GameSettings.HostPassword,
			64);

		password.Secret = true;
		// This saves on every keystroke, so the setting always holds the field's current text,
		// even half-typed.
		password.TextChanged += text => GameSettings.HostPassword = text;
		column.AddChild(UiKit.GlassRow("Join Password", password, captionWidth));
	}
}
