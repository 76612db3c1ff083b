using System;
using Godot;

namespace Zalteno.Core.Net;

/// <summary>
/// A dedicated server's side of "update, then bounce" while someone is still playing on it.
///
/// The runbook writes the UTC time the restart is scheduled for into <c>/run/zalteno-maintenance</c>
/// and removes the file if the update is called off. This node is the other end.
///
/// While the file names a future deadline: nobody new gets in (<see cref="GameSession.BeginMaintenance"/>),
/// a chat line comes at fixed times so a player sees the countdown rather than discovering it by
/// disconnecting, and at the deadline everyone still on is removed with a reason they can read.
/// If the file disappears the update is off and the doors reopen.
/// </summary>
public sealed partial class MaintenanceWatcher : Node
{
    /// <summary>The flag file the runbook's maintenance helper writes (a UTC epoch, on its own).</summary>
    public const string DefaultPath = "/run/zalteno-maintenance";

    private const double PollInterval = 2.0;

    /// <summary>Chat lines go out when this many seconds remain.</summary>
    private static readonly int[] Marks = { 600, 300, 120, 60, 30, 10 };

    /// <summary>How long the listing is told the restart will take, in seconds.</summary>
    public const int ExpectedDowntimeSeconds = 900;

    public const string KickMessage =
        "The server is restarting to install an update. It will be back in a few minutes.";

    public required GameSession Session { get; init; }

    private string _path = string.Empty;
    private double _poll;

    private long _deadline;
    private int _nextMark;
    private bool _kicked;
    private double _exitIn = -1.0;

    public override void _Ready()
    {
        // Keeps counting while a modal holds the tree.
        ProcessMode = ProcessModeEnum.Always;
        string overridden = System.Environment.GetEnvironmentVariable("ZALTENO_MAINTENANCE_FILE");
        // The environment variable overrides the path. Off Linux, with no override, the path is
        // empty and the watcher never polls.
        _path = !string.IsNullOrEmpty(overridden)
            ? overridden
            : OperatingSystem.IsLinux() ? DefaultPath : string.Empty;
        _poll = 0;
    }

    public override void _Process(double delta)
    {
        // Once the exit countdown runs, polling and ticking stop. ExitForUpdate fires once, on the
        // frame it drops below zero. After that, _kicked keeps the node idle.
        if (_exitIn >= 0.0)
        {
            _exitIn -= delta;
            if (_exitIn < 0.0)
            {
                GD.Print("[maintenance] players are out: saving and quitting so the supervisor can install the update");
                ExitForUpdate?.Invoke();
            }
            return;
        }
        // After the kick the watcher never reads the file again, even if a new deadline appears.
        if (_path.Length == 0 || _kicked)
        {
            return;
        }
        _poll -= delta;
        // _poll starts at 0, so the first frame reads the file at once, then every 2 s.
        if (_poll <= 0)
        {
            _poll = PollInterval;
            Poll();
        }
        if (Session.InMaintenance)
        {
            Tick();
        }
    }

    /// <summary>
    /// When this environment variable is "1", <see cref="ExitForUpdate"/> is raised a few seconds
    /// after everyone was removed, so the server can quit and the update can be installed.
    /// </summary>
    public const string ExitForUpdateVariable = "ZALTENO_EXIT_FOR_UPDATE";
    public const double ExitAfterKickSeconds = 3.0;

    public static event Action ExitForUpdate;

    private void Poll()
    {
        long? deadline = ReadDeadline();
        long now = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Once in maintenance, only the file's removal matters; a changed deadline is not picked
        // up.
        if (!Session.InMaintenance)
        {
            // Only a deadline still in the future starts maintenance. A past or non-positive epoch
            // is ignored.
            if (deadline is > 0 and var d && d > now)
            {
                Begin(d, (int)(d - now));
            }
            return;
        }
        // A missing, empty or unreadable file means the update was called off: open the door
        // rather than keeping it shut for a reason that is no longer there.
        if (deadline is null)
        {
            GD.Print("[maintenance] the update was called off; joining is open again");
            Session.EndMaintenance();
            Session.BroadcastChat("*", "The scheduled update was cancelled. The server stays up.");
        }
    }

    private void Begin(long deadline, int seconds)
    {
        _deadline = deadline;
        // With 450 s left, the loop skips the 600 mark, so the first chat warning comes at 300.
        _nextMark = 0;
        // Mark only the ones still ahead of us: a watcher that starts late should not restate a
        // ten-minute warning as if it were new.
        while (_nextMark < Marks.Length && Marks[_nextMark] >= seconds)
        {
            _nextMark++;
        }
        GD.Print($"[maintenance] update in {seconds} s: closing the door to new players");
        Session.BeginMaintenance(seconds);
        Session.BroadcastChat("*",
            "Server update: this server restarts in " + Describe(seconds)
            + ". New players cannot join until it is done. You will be disconnected when the countdown ends.");
    }

    private void Tick()
    {
        // Rounding up keeps 0.2 s from reading as 0, so the kick waits until no time remains. A
        // null count reads as 0.
        int left = (int)Math.Ceiling(Session.MaintenanceSecondsLeft ?? 0);
        // At most one mark goes out per frame. The message names the mark, not the exact time
        // left.
        if (_nextMark < Marks.Length && left <= Marks[_nextMark])
        {
            Session.BroadcastChat("*", "Server restarting for an update in " + Describe(Marks[_nextMark]) + ".");
            _nextMark++;
        }
        // With no host yet, the kick is retried on each frame.
        if (left <= 0 && Session.Host is { } host)
        {
            _kicked = true;
            GD.Print("[maintenance] deadline reached: sending players out");
            // Say the why in the listing too, so whoever is choosing between servers sees it
            // before they join rather than only once they are in.
            Session.Listing?.GoingDown(ExpectedDowntimeSeconds);
            host.KickEveryone(KickMessage);
            if (System.Environment.GetEnvironmentVariable(ExitForUpdateVariable) == "1")
            {
                _exitIn = ExitAfterKickSeconds;
            }
        }
    }

    /// <summary>The UTC epoch the runbook wrote, or null when the file is absent, empty, or junk.</summary>
    private long? ReadDeadline()
    {
        try
        {
            using var file = FileAccess.Open(_path, FileAccess.ModeFlags.Read);
            // Trimming lets a trailing newline after the epoch still parse.
            return file is null || !long.TryParse(file.GetAsText().Trim(), out long deadline)
                ? null
                : deadline;
        }
        catch (System.Exception)
        {
            return null;
        }
    }

    private static string Describe(int seconds)
        => seconds < 60 ? $"{seconds} seconds" : seconds < 120 ? "1 minute" : $"{seconds / 60} minutes";
}
