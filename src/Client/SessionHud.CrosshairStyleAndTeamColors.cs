using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Items;
using Zalteno.Core.Net;

namespace Zalteno.Core.Client;

/// <summary>
/// In-game overlay stack: crosshair, prompts, chat log, input and pause.
/// </summary>
public sealed partial class SessionHud : Control
{
    /// <summary>
    /// Cursor looks the overlay can show, one per kind of held tool or vehicle, plus a plain dot.
    /// </summary>
    enum CrosshairStyle
    {
        Dot,
        Melee,
        Firearm,
        Build,
        Car,
        Helicopter,
        Paint,
        Roller,
    }
}

/// <summary>
/// Side colours for team games.
/// </summary>
public static class TeamColors
{
    /// <summary>
    /// Teams 1–3 get fixed tints; any other number, including 0, falls back to UiKit.Dim.
    /// </summary>
    public static Color Of(int team) => team switch
    {
        1 => new(0.40f, 0.75f, 1.00f), // blue
        2 => new(0.95f, 0.50f, 0.35f), // red
        3 => new(0.45f, 0.85f, 0.55f),
        _ => UiKit.Dim,                // off the books
    };

    /// <summary>
    /// PvP games hide marks of the other side; other games keep every mark
    /// on the board.
    /// </summary>
    public static bool Reveal(SessionRules rules, bool sameTeam) => !rules.IsPvP || sameTeam;
}
