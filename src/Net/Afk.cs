using Godot;

namespace Zalteno.Core.Net;

/// <summary>
/// Idle handling in a world. Past five minutes the body stands AFK, and a minute before ten the
/// player is told they are about to be dropped, and at ten they are. The clock resets on any input.
///
/// This is the DECISION only; the driver keeps the bookkeeping.
/// </summary>
public static class Afk
{
    public const double AwaySeconds = 300;
    public const double KickSeconds = 600;
    public const double WarnBeforeKickSeconds = 60;
    /// <summary>How often a body's idle clock is reported.</summary>
    public const double ReportIntervalSeconds = 30;
    /// <summary>Pads and sticks are never quite still; a move below this is not counted.</summary>
    public const float StickDeadzone = 0.3f;
    /// <summary>
    /// The minutes here follow KickSeconds (600 s) and the warning point (540 s); change them
    /// together.
    /// </summary>
    public const string KickMessage = "You were disconnected for being inactive for 10 minutes.";
    public const string WarnMessage =
        "You have been inactive for 9 minutes. Move or type something, or you will be disconnected in a minute.";

    public enum Step
    {
        None,
        /// <summary>Five minutes in: stood AFK.</summary>
        GoAway,
        /// <summary>A minute from the drop, warned.</summary>
        Warn,
        /// <summary>Dropped.</summary>
        Kick,
    }

    /// <summary>
    /// What to do now, given how long nothing has happened. The driver keeps the bookkeeping: a
    /// step is taken once; activity starts the clocks again and resets both.
    /// </summary>
    public static Step Next(double idleSeconds, bool away, bool warned, bool kickable)
    {
        // Kick is checked first, so a jump straight to 600 s or more drops the player even if
        // never stood away or warned.
        if (kickable && idleSeconds >= KickSeconds) return Step.Kick;
        // This applies to players who cannot be kicked too. At 560 s with neither flag set it
        // returns GoAway, and Warn follows on a later call.
        if (!away && idleSeconds >= AwaySeconds) return Step.GoAway;
        // 600 − 60 = 540 s.
        if (kickable && !warned && idleSeconds >= KickSeconds - WarnBeforeKickSeconds)
            return Step.Warn;
        return Step.None;
    }

    /// <summary>Would this input be taken for the player themselves (and so reset the clock)?</summary>
    public static bool IsActivity(InputEvent e) => e switch
    {
        InputEventKey k => k.Pressed,
        InputEventMouseButton b => b.Pressed,
        InputEventMouseMotion m => m.Relative.LengthSquared() > 0,
        InputEventJoypadButton j => j.Pressed,
        InputEventJoypadMotion a => Mathf.Abs(a.AxisValue) >= StickDeadzone,
        InputEventScreenTouch t => t.Pressed,
        _ => false,
    };
}
