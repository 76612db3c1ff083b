/*
 * Pause menu drawn over a lightly dimmed, heavily blurred backdrop, offering resume, settings and
 * leave buttons that call the actions the creator supplies. When the current session has a server
 * listing, it also shows the invite code or a LAN-only notice, plus a password note when one is
 * required, at the bottom of the rail.
 */
using System;
using Godot;
using Zalteno.Core.Net;

namespace Zalteno.Core.Client;

/// <summary>In-game pause menu — blurred backdrop + listing recap.</summary>
public sealed partial class PauseScreen : MenuScreen
{
    /// <summary>
    /// Marked required, so every creator must supply all three callbacks in the initializer.
    /// </summary>
    public required Action OnResume { get; init; }
    public required Action OnSettings { get; init; }
    public required Action OnLeave { get; init; }

    protected override float BackdropAlpha => 0.22f;

    /// <summary>Heavy LOD blur while paused.</summary>
    protected override float BackdropBlurLod => 1.75f;

    protected override void BuildScreen()
    {
        VBoxContainer rail = BuildRail("P  A  U  S  E  D", "SESSION SUSPENDED // PROTOCOL ACTIVE", 38);

        rail.AddChild(new MenuActionButton("RESUME", "Continue your journey", OnResume));
        rail.AddChild(new MenuActionButton("SETTINGS", "Display, audio & controls", OnSettings));

        rail.AddChild(UiKit.Gap(6));
        rail.AddChild(new MenuActionButton("LEAVE SESSION", "Disconnect and exit to menu", OnLeave));

        ServerListing? listing = GameSession.Current?.Listing;
        if (listing != null)
        {
            // This empty expanding control takes up the spare height and pushes the listing text
            // to the bottom of the rail.
            rail.AddChild(new Control { SizeFlagsVertical = Control.SizeFlags.ExpandFill });
            rail.AddChild(UiKit.Text(
                listing.Public
                    ? "INVITE CODE  " + listing.InviteCode
                    : "LAN ONLY — not on the public browser",
                UiKit.Gold,
                14));
            if (GameSession.Current!.PasswordRequired)
            {
                rail.AddChild(UiKit.Text("Password protected", UiKit.Dim, 12));
            }
        }
    }
}
