using Godot;
using System;

namespace Zalteno.Core.Net;

/// <summary>
/// Runs the build's mandatory update.
///
/// The deadline - the Unix time at which the server will restart - is read
/// from one line in a file. The node turns that file into an in-game warning
/// and, at the deadline, an orderly disconnect for whoever is still online.
/// </summary>
public sealed partial class MaintenanceWatcher : Node
{
    /// <summary>Where the deadline is written, and the default used on a server.</summary>
    public const string DefaultPath = "/run/zalteno-maintenance";

    /// <summary>Seconds between reads of the file.</summary>
    private const double PollInterval = 2.0;

    /// <summary>What a dropped client learns if the update happens mid-game.</summary>
    public const string KickMessage =
        "The server is restarting to install an update. It will be back in a few minutes.";

    /// <summary>
    /// Seconds left at which a countdown warning is broadcast, largest first.
    /// Marks already passed when the window opens are skipped.
    /// </summary>
    private static readonly int[] Marks = { 600, 300, 120, 60, 30, 10 };

    public required GameSession Session { get; init; }

    private string _path = string.Empty;
    private double _poll;
    private long _deadline;

    /// <summary>Index of the next entry of <see cref="Marks"/> not yet spoken.</summary>
    private int _nextMark;

    /// <summary>Once set, nothing more is done here: the server is gone.</summary>
    private bool _kicked;

    public override void _Ready()
    {
        // Always keeps polling and counting down while the tree is paused.
        ProcessMode = ProcessModeEnum.Always;

        string? env = System.Environment.GetEnvironmentVariable("ZALTENO_MAINTENANCE_FILE");
        // The environment variable overrides the default path. Off Linux, with no variable set,
        // the path stays empty and the node does nothing.
        _path = !string.IsNullOrEmpty(env)
            ? env
            : OperatingSystem.IsLinux() ? DefaultPath : string.Empty;

        // Read on the first frame rather than waiting out the first interval.
        _poll = 0.0;
    }

    public override void _Process(double delta)
    {
        if (_path.Length == 0 || _kicked)
        {
            return;
        }

        _poll -= delta;
        if (_poll <= 0.0)
        {
            _poll = PollInterval;
            Poll();
        }

        if (Session.InMaintenance)
        {
            Tick();
        }
    }

    /// <summary>Reads the file and opens or closes the window to match it.</summary>
    private void Poll()
    {
        long? deadline = ReadDeadline();
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        if (!Session.InMaintenance)
        {
            if (deadline is { } d && d > now)
            {
                // The deadline is in the future here, so the cast carries a positive count that
                // fits an int for any deadline within about 68 years.
                Begin(d, (int)(d - now));
            }
            return;
        }

        // A deadline that is still written but now lies in the past leaves the window open; only a
        // missing or unreadable line ends it.
        if (deadline is null)
        {
            // The line is gone: the update was called off, so joining opens again.
            GD.Print("[maintenance] the update was called off; joining is open again");
            Session.EndMaintenance();
            Session.BroadcastChat(
                "*",
                "The scheduled update was cancelled. The server stays up.");
        }
    }

    private void Begin(long deadline, int seconds)
    {
        _deadline = deadline;

        // Skip every mark the countdown has already passed.
        _nextMark = 0;
        // Marks are spoken when time left falls to or below them, so a mark at or above the
        // starting count is skipped here. Example: 250 s left skips 600 and 300, and the first
        // warning is at 120.
        while (_nextMark < Marks.Length && Marks[_nextMark] >= seconds)
        {
            _nextMark++;
        }

        // Close the door to new players before announcing the update.
        GD.Print($"[maintenance] update in {seconds} s: closing the door to new players");
        Session.BeginMaintenance(seconds);

        Session.BroadcastChat(
            "*",
            $"Server update: this server restarts in {Describe(seconds)}. " +
            $"New players cannot join until it is done. " +
            $"You will be disconnected when the countdown ends.");
    }

    /// <summary>
    /// Counting down. Warns once per mark and, at zero, takes the remaining
    /// players off.
    /// </summary>
    private void Tick()
    {
        // A missing value counts as zero seconds left, which the check below treats as the
        // deadline.
        int left = (int)Math.Ceiling(Session.MaintenanceSecondsLeft.GetValueOrDefault());

        // At most one mark is spoken per frame. When several are passed at once, the rest follow
        // on later frames.
        if (_nextMark < Marks.Length && left <= Marks[_nextMark])
        {
            Session.BroadcastChat(
                "*",
                $"Server restarting for an update in {Describe(Marks[_nextMark])}.");
            _nextMark++;
        }

        // The kick waits for a host; without one the countdown keeps ticking at zero and tries
        // again each frame until a host exists.
        if (left <= 0 && Session.Host is { } host)
        {
            // Set before the kick so that _Process returns early from the next frame on, and the
            // players are sent out only once.
            _kicked = true;
            GD.Print("[maintenance] deadline reached: sending players out");

            host.KickEveryone(KickMessage);
        }
    }

    /// <summary>
    /// The deadline, if one is written. A missing or empty file means no
    /// window. A line that will not parse is read as no window either, and
    /// not as an immediate kick.
    /// </summary>
    private long? ReadDeadline()
    {
        try
        {
            using FileAccess? file = FileAccess.Open(_path, FileAccess.ModeFlags.Read);
            if (file is null)
            {
                return null;
            }
            string text = file.GetAsText().Trim();
            return long.TryParse(text, out long parsed) ? parsed : null;
        }
        catch (Exception)
        {
            // A read that fails is treated as no window.
            return null;
        }
    }

    /// <summary>"10 minutes", "1 minute", "30 seconds", for a positive count.</summary>
    private static string Describe(int seconds)
    {
        if (seconds >= 120)
        {
            // Whole minutes are rounded down: 150 s reads as "2 minutes".
            return $"{seconds / 60} minutes";
        }
        return seconds >= 60
            ? "1 minute"
            : $"{seconds} seconds";
    }
}
