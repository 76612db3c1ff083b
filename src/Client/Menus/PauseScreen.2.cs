/*
 * Builds the pause panel as a rail of three action buttons that forward to the resume, settings
 * and leave callbacks. If the current session has a listing, it adds the invite or LAN-only
 * details below them, plus a password notice when one is required.
 */
namespace Zalteno.Core.Client.Menus;

using Godot;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Net;
using static Zalteno.Core.Client.Widgets.UiKit;

/// <summary>
/// Pause panel over the playfield. Pure presentation; the modal stack decides
/// when it opens and closes.
/// </summary>
public sealed partial class PauseScreen : MenuScreen
{
    public required System.Action OnResume { get; init; }
    public required System.Action OnSettings { get; init; }
    public required System.Action OnLeave { get; init; }

    protected override float BackdropAlpha => 0.22f;
    protected override float BackdropBlurLod => 1.75f;

    protected override void BuildScreen()
    {
        var column = BuildRail("P  A  U  S  E  D", "SESSION SUSPENDED // PROTOCOL ACTIVE", 38);

        column.AddChild(new MenuActionButton("RESUME", "Continue your journey", OnResume));
        column.AddChild(new MenuActionButton("SETTINGS", "Display, audio & controls", OnSettings));
        column.AddChild(Gap(6));
        // The extra gap visually separates the disconnecting action from the two harmless ones
        // above it.
        column.AddChild(new MenuActionButton("LEAVE SESSION", "Disconnect and exit to menu", OnLeave));

        // Invite code + access details, for anyone who joined to get one.
        if (GameSession.Current?.Listing is { } listing)
        {
            // This expanding spacer takes up the free height, pushing the session details to the
            // bottom of the rail.
            column.AddChild(new Control { SizeFlagsVertical = Control.SizeFlags.ExpandFill });
            column.AddChild(Text(listing.Public
                ? $"INVITE CODE  {listing.InviteCode}"
                : "LAN ONLY — not on the public browser", color: Gold, size: 14));
            // Current was non-null when the listing matched above, so it is read directly here.
            if (GameSession.Current.PasswordRequired)
                column.AddChild(Text("Password protected", color: Dim, size: 12));
        }
    }
}
