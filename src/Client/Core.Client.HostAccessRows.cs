using Godot;
using Zalteno.Core.App;

namespace Zalteno.Core.Client;

/// <summary>Shared "Public Listing" + "Join Password" glass rows for host configuration.</summary>
public static class HostAccessRows
{
    /// <summary>
    /// Adds the public-listing toggle and join-password row to a column.
    /// </summary>
    public static void AddTo(Container column, int captionWidth = 160)
    {
        var publicToggle = UiKit.Check(
            "Show on the public server browser",
            GameSettings.HostPublicly);
        // Each toggle writes straight to GameSettings; there is no apply or cancel step.
        publicToggle.Toggled += on => { GameSettings.HostPublicly = on; };
        column.AddChild(UiKit.GlassRow("Public Listing", publicToggle, captionWidth));

        var passwordField = UiKit.Field("No password — anyone can join",
            GameSettings.HostPassword, 64);
        passwordField.Secret = true;
        // Every keystroke overwrites the stored password immediately.
        passwordField.TextChanged += text => { GameSettings.HostPassword = text; };
        column.AddChild(UiKit.GlassRow("Join Password", passwordField, captionWidth));
    }
}
