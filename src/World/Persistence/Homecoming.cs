using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.Net;

namespace Zalteno.Core.World.Persistence;

/// <summary>
/// What changed while the players were away. The catch-ups note each change as they replay
/// the time the world was down; once the world has settled after loading, the notes are
/// told as one report, and cleared.
/// </summary>
public sealed partial class Homecoming : Node
{
    /// <summary>The most notes kept; past it, changes that are not losses are dropped first.</summary>
    const int MaxNotes = 200;

    /// <summary>The most event lines a report shows before it sums up the rest.</summary>
    const int MaxLines = 6;

    /// <summary>Wall-clock seconds after the session starts before the report is told.</summary>
    const double ReportDelay = 10.0;

    readonly List<(AwayEvent Event, bool Loss)> _notes = new();
    double _reportIn = ReportDelay;

    public static Homecoming? Current { get; private set; }

    public required GameSession Session { get; init; }

    public override void _Ready()
    {
        Current = this;
    }

    public override void _ExitTree()
    {
        if (Current == this) Current = null;
    }

    public override void _Process(double delta)
    {
        if (_reportIn <= 0) return;
        _reportIn -= delta;
        if (_reportIn > 0) return;
        // The absence runs from the earliest change noted to the clock at the start.
        double away = _notes.Count == 0 ? 0 : Math.Max(0, Catchup.Now - _notes.Min(n => n.Event.At));
        if (_notes.Count > 0 && Session.IsAuthority)
        {
            var lines = Compose(away, _notes.Select(n => n.Event));
            // The host's log keeps it, which is all a dedicated server has; each player present reads it on screen.
            foreach (string line in lines)
                GD.Print("[homecoming] " + line);
            foreach (var body in Session.Bodies.Values)
                if (IsInstanceValid(body) && body.GetNodeOrNull<PlayerInventory>("Inventory") is { } inventory)
                    foreach (string line in lines)
                        inventory.Notify(line);
        }
        _notes.Clear();
    }

    /// <summary>
    /// Notes a change at <paramref name="position"/>: <paramref name="what"/> happened at
    /// <paramref name="at"/> (now when null). A <paramref name="loss"/> is kept when the notes
    /// are full. <paramref name="subject"/> fills the "{0}" in <paramref name="what"/>.
    /// </summary>
    public static void Note(Vector3 position, string what, double? at = null, bool loss = false, string subject = null)
    {
        var current = Current;
        if (current == null) return;
        var note = (new AwayEvent(at ?? Catchup.Now, position, what, 1, subject), loss);
        if (current._notes.Count >= MaxNotes)
        {
            int drop = current._notes.FindIndex(n => !n.Loss);
            if (drop < 0 || !loss) return;
            current._notes.RemoveAt(drop);
        }
        current._notes.Add(note);
    }

    /// <summary>
    /// The report for an absence of <paramref name="away"/> seconds: a header, the weather when
    /// known, then the changes. Things taken share one line, first; identical changes add up,
    /// the commonest first; past <see cref="MaxLines"/> the rest are summed up.
    /// </summary>
    public static List<string> Compose(double away, IEnumerable<AwayEvent> events, WeatherRecap? weather = null)
    {
        var lines = new List<string> { $"While you were away ({Duration(away)}):" };
        if (weather is { } w)
            lines.Add(WeatherLine(w));

        var changes = new List<string>();
        var list = events.ToList();
        // Changes that name a subject share one line per kind, their subjects listed once each;
        // a kind with one subject adds up as the plain changes do.
        foreach (var group in list.Where(e => e.Subject != null && e.What.Contains("{0}")).GroupBy(e => e.What))
        {
            var subjects = group.GroupBy(e => e.Subject).Select(s => (Name: s.Key, Count: s.Sum(e => e.Count))).ToList();
            string line = string.Format(CultureInfo.InvariantCulture, group.Key, JoinAnd(subjects.Select(s => s.Name).ToList()));
            changes.Add(subjects.Count == 1 && subjects[0].Count > 1 ? $"{line} ×{subjects[0].Count}" : line);
        }
        var plain = list.Where(e => e.Subject == null || !e.What.Contains("{0}"))
            .GroupBy(e => e.What)
            .Select((g, order) => (What: g.Key, Count: g.Sum(e => e.Count), Order: order))
            .OrderByDescending(g => g.Count).ThenBy(g => g.Order);
        foreach (var (what, count, _) in plain)
            changes.Add(count > 1 ? $"{what} ×{count}" : what);

        if (changes.Count == 0)
        {
            lines.Add("Nothing at the base has changed.");
            return lines;
        }
        lines.AddRange(changes.Take(MaxLines));
        if (changes.Count > MaxLines)
            lines.Add($"…and {changes.Count - MaxLines} other changes.");
        return lines;
    }

    /// <summary>An absence in words: minutes under an hour, hours under a day, then days and hours.</summary>
    public static string Duration(double seconds)
    {
        if (seconds < 3600) return $"{(int)(seconds / 60)} min";
        if (seconds < Catchup.Day) return $"{(int)(seconds / 3600)} h";
        int days = (int)(seconds / Catchup.Day);
        int hours = (int)((seconds - days * Catchup.Day) / 3600);
        return hours == 0 ? $"{days} d" : $"{days} d {hours} h";
    }

    static string WeatherLine(WeatherRecap w)
    {
        var wet = new List<string>();
        if (w.RainHours > 0) wet.Add($"rain {w.RainHours} h");
        if (w.SnowHours > 0) wet.Add($"snow {w.SnowHours} h");
        string sky = wet.Count == 0 ? "dry" : string.Join(", ", wet);
        string cold = w.ColdestC < 0
            ? $"frost, down to {w.ColdestC.ToString("0", CultureInfo.InvariantCulture)} °C"
            : $"{w.ColdestC.ToString("0", CultureInfo.InvariantCulture)} to {w.WarmestC.ToString("0", CultureInfo.InvariantCulture)} °C";
        return $"Weather: {sky} · {cold}.";
    }

    static string JoinAnd(IReadOnlyList<string> items) =>
        items.Count == 1 ? items[0] : string.Join(", ", items.Take(items.Count - 1)) + " and " + items[^1];
}
