using Zalteno.Core.App;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client.Menus;

/// <summary>
/// The two rows that decide what a hosted world is willing to be.
/// </summary>
public static class HostAccessRows
{
    /// <summary>Append the listing toggle and the password row to a column as glass rows.</summary>
    public static void AddTo(Godot.Container column, int captionWidth = 160)
    {
        // The box starts from the saved value, so reopening the menu shows the current setting.
        var publicBox = UiKit.Check("Show on the public server browser", GameSettings.HostPublicly);
        // The handler writes straight to settings on every toggle, so no save step is needed.
        publicBox.Toggled += on =>
        {
            GameSettings.HostPublicly = on;
        };
        column.AddChild(UiKit.GlassRow("Public Listing", publicBox, captionWidth));

        // The field holds at most 64 characters. An empty field leaves the placeholder showing.
        var password = UiKit.Field("No password — anyone can join", GameSettings.HostPassword, 64);
        // This hides the typed characters on screen.
        password.Secret = true;
        password.TextChanged += text =>
        {
            // Saved as the player goes.
            GameSettings.HostPassword = text;
        };
        column.AddChild(UiKit.GlassRow("Join Password", password, captionWidth));
    }
}
