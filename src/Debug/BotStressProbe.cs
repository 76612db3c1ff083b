/*
 * Runs a one-shot bot load test and exits with code 0 or 1. Command-line flags set the bot count
 * and measurement window. Each physics tick waits for a running authoritative session, then spawns
 * bodies in a ring once, lets a warm-up countdown expire, and samples the bot field's step time
 * and tick length. On every sampled tick it also checks each body still exists with finite
 * coordinates. `Evaluate` then turns the samples and travel distances into a pass/fail line. The
 * `_done` flag stops all callbacks once `Finish` has run, and `_spawned` and `_warmupRemaining`
 * gate both `_Process` and `_PhysicsProcess`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Bots;
using Zalteno.Core.Net;
using Zalteno.Core.World.Landmarks;

namespace Zalteno.Core.Debug;

/// <summary>
/// Headless contract for the active free-will bot path.
///
/// Launch: <c>--botstress[=N] [--botstress-secs=R]</c>. This is an authoritative
/// host session. It spawns N active free-will bodies spread over the PvP
/// teams, then measures only the single bot-field simulation pass. Headless has
/// no GPU budget, so the script also checks that every body remains finite
/// and that most bodies travel from their original spawn.
/// One-shot: exits on pass or failure.
/// </summary>
public sealed partial class BotStressProbe : Node
{
    /// <summary>
    /// Default bot count; `--botstress=N` overrides it, clamped to 1..32.
    /// </summary>
    private int _botCount = 8;

    /// <summary>
    /// Measurement window in seconds; `--botstress-secs=R` overrides it, clamped to 2..120.
    /// </summary>
    private double _measureSeconds = 8.0;

    private const double TimeoutSeconds = 180.0;

    private const double WarmupSeconds = 1.5;

    /// <summary>
    /// Counts every physics tick from the first one, including ticks spent waiting for the session,
    /// so the timeout covers startup as well as measurement.
    /// </summary>
    private double _elapsed;

    private double _measureElapsed;

    private readonly List<double> _botStepSamplesMs = [];

    private readonly List<double> _frameSamplesMs = [];

    /// <summary>
    /// Spawn positions keyed by `PeerId`, recorded only for bots that had a body at spawn time;
    /// `Evaluate` skips bots missing from here.
    /// </summary>
    private readonly Dictionary<long, Vector3> _startPositions = [];

    private bool _spawned;

    private bool _done;

    /// <summary>
    /// Counts down in physics ticks after spawning and also keeps `_Process` from recording render
    /// timings until it reaches zero.
    /// </summary>
    private double _warmupRemaining = 1.5;

    private readonly List<double> _renderFrameMs = [];

    /// <summary>
    /// Matches the bare flag or the `=N` form; `--botstress-secs=...` alone does not match, because
    /// the character after `--botstress` is `-`, not `=`.
    /// </summary>
    public static bool Requested()
    {
        foreach (var arg in OS.GetCmdlineUserArgs())
            if (arg == "--botstress" || arg.StartsWith("--botstress=", StringComparison.Ordinal))
                return true;
        return false;
    }

    public override void _Ready()
    {
        foreach (var arg in OS.GetCmdlineUserArgs())
        {
            if (arg.StartsWith("--botstress=", StringComparison.Ordinal))
            {
                var value = arg["--botstress=".Length..];
                // Unparsable values keep the default, and out-of-range ones are clamped, e.g.
                // `--botstress=100` gives 32 and `--botstress=0` gives 1.
                if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var count))
                    _botCount = Math.Clamp(count, 1, 32);
            }
            else if (arg.StartsWith("--botstress-secs=", StringComparison.Ordinal))
            {
                var value = arg["--botstress-secs=".Length..];
                if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
                    _measureSeconds = Math.Clamp(seconds, 2.0, 120.0);
            }
        }

        GD.Print(
            $"[botstress] armed: bots={_botCount} measure={_measureSeconds:0.0}s"
        );
    }

    public override void _Process(double delta)
    {
        // Render timings are observational telemetry only; they are reported
        // alongside Godot's FPS and process-time monitor.
        if (_done || !_spawned || _warmupRemaining > 0.0)
            return;
        _renderFrameMs.Add(delta * 1000.0);
    }

    public override void _PhysicsProcess(double delta)
    {
        if (_done)
            return;
        _elapsed += delta;
        // With the default 8 s window the probe gives up after 188 s of physics time.
        if (_elapsed > TimeoutSeconds + _measureSeconds)
        {
            Finish(false, $"timed out after {_elapsed:0.0}s waiting for session");
            return;
        }

        var session = GameSession.Current;
        // Returns quietly until the session is authoritative and running with a host and runtime,
        // but those ticks still count toward the timeout.
        if (session is null || !session.IsAuthority
            || session.State != GameSession.SessionState.Running
            || session.Host is null || session.Runtime is null)
            return;
        var bots = session.Bots;

        if (!_spawned)
        {
            // Set before any spawn, so a failing spawn is never retried; `Finish` ends the run
            // instead.
            _spawned = true;
            // Raises the cap only when needed, so every requested bot can be spawned.
            if (bots.MaxBots < _botCount)
                bots.MaxBots = _botCount;
            bots.BotsTakeSlots = false;

            var teams = Math.Max(1, session.Teams.Rules.Teams);
            var personalities = new[]
            {
                "balanced", "hunter", "builder", "scout", "soldier", "medic"
            };
            var professions = new[]
            {
                "starter", "hunter", "builder", "driver", "soldier", "medic"
            };
            var camps = CampSites.Of(session.Runtime.Field);
            // Spawns are centred on the first camp site, or on the origin at surface height when
            // the field has none.
            var ring = camps.Count > 0
                ? camps[0].Centre
                : new Vector3(0f, session.Runtime.Surface.Height(0f, 0f), 0f);

            for (var i = 0; i < _botCount; i++)
            {
                // Round-robin team ids from 1 to `teams`, e.g. with 2 teams bots 0..3 get 1, 2, 1,
                // 2.
                var teamId = i % teams + 1;
                var profession = professions[i % professions.Length];
                var personality = personalities[i % personalities.Length];
                // Bots are evenly spaced in angle, and the radius cycles 10, 15, 20. For example,
                // with 8 bots, bot 1 sits at angle π/4 on the 15-unit ring.
                var angle = i / (float)_botCount * MathF.Tau;
                var radius = 10f + (i % 3) * 5f;
                var x = (float)ring.X + MathF.Cos(angle) * radius;
                var z = (float)ring.Z + MathF.Sin(angle) * radius;
                var position = new Vector3(x, session.Runtime.Surface.Height(x, z), z);
                if (!bots.Spawn(null, teamId, profession, false,
                    position, null, out var spawned, out var reason)
                    || spawned is null)
                {
                    Finish(false, $"spawn #{i + 1} failed: {reason}");
                    return;
                }
                bots.SetFreeWill(spawned, personality);
                if (spawned.Body is { } startBody)
                    _startPositions[spawned.PeerId] = startBody.GlobalPosition;
            }
            GD.Print(
                $"[botstress] spawned {bots.Count} active free-will bots across "
                + $"2 PvP teams; warming up {WarmupSeconds:0.0}s...");
            // The spawn tick itself is not sampled; warm-up starts on the next tick.
            return;
        }

        if (_warmupRemaining > 0.0)
        {
            _warmupRemaining -= delta;
            return;
        }

        _measureElapsed += delta;

        // Sample this host physics tick's logic pass.
        _botStepSamplesMs.Add(bots.LastStepMs);
        _frameSamplesMs.Add(delta * 1000.0);

        // Any missing, freed or non-finite body fails the run at once, even during measurement.
        foreach (var entry in bots.All)
        {
            var body = entry.Body;
            if (body is null || !GodotObject.IsInstanceValid(body))
            {
                Finish(false, $"bot {entry.Session.DisplayName} lost its body");
                return;
            }
            var position = body.GlobalPosition;
            if (!float.IsFinite((float)position.X)
                || !float.IsFinite((float)position.Y)
                || !float.IsFinite((float)position.Z))
            {
                Finish(false, $"bot {entry.Session.DisplayName} produced "
                    + $"non-finite position {position}");
                return;
            }
        }

        // Evaluation runs on the first tick where the accumulated measurement time reaches the
        // window.
        if (_measureElapsed >= _measureSeconds)
            Evaluate(bots);
    }

    private void Evaluate(Zalteno.Core.Bots.BotField bots)
    {
        if (_botStepSamplesMs.Count == 0)
        {
            Finish(false, "no physics samples collected");
            return;
        }

        var sorted = _botStepSamplesMs.ToList();
        sorted.Sort();
        var average = sorted.Average();
        // The 95th-percentile index is floor(count × 0.95), capped at the last element; for
        // example, 480 samples give index 456.
        var p95 = sorted[(int)Math.Min(sorted.Count - 1, Math.Floor(sorted.Count * 0.95))];
        var max = sorted[^1];
        // Divides by the current bot count, with a minimum of 1 so an empty field cannot divide by
        // zero.
        var averagePerBot = average / Math.Max(1, bots.Count);

        var moved = 0;
        var maxTravel = 0.0;
        foreach (var entry in bots.All)
        {
            if (entry.Body is not { } body
                || !_startPositions.TryGetValue(entry.PeerId, out var start))
                continue;
            var travel = start.DistanceTo(body.GlobalPosition);
            // A bot counts as moved when its straight-line distance from its recorded spawn point
            // exceeds 1.5.
            if (travel > WarmupSeconds)
                moved++;
            if (travel > maxTravel)
                maxTravel = travel;
        }

        var frames = _renderFrameMs.ToList();
        frames.Sort();
        // Render statistics fall back to zero when `_Process` collected no frames.
        var frameAverage = frames.Count > 0 ? frames.Average() : 0.0;
        var frameP95 = frames.Count > 0
            ? frames[(int)Math.Min(frames.Count - 1, Math.Floor(frames.Count * 0.95))]
            : 0.0;

        var detail =
            $"bots={bots.Count} ticks={sorted.Count} "
            + $"botField avg={average:0.000}ms p95={p95:0.000}ms max={max:0.000}ms ("
            + $"{averagePerBot:0.000}ms/bot) moved={moved}/{bots.Count} "
            + $"maxTravel={maxTravel:0.0}m"
            + $" fps={Engine.GetFramesPerSecond():0}"
            + $" processFrame avg={Performance.GetMonitor(Performance.Monitor.TimeProcess) * 1000.0:0.00}ms"
            + $" frame avg={frameAverage:0.00}ms p95={frameP95:0.00}ms"
            + $" lod={(BotField.LoadLod ? "on" : "off")}"
            + $" thinks={bots.ThinkCount} ({bots.ThinkMsTotal / Math.Max(1L, bots.ThinkCount):0.000}ms each)"
            + $" walks={bots.WalkCount} ({bots.WalkMsTotal / Math.Max(1L, bots.WalkCount):0.000}ms each)";

        // Passing needs every requested bot still present, an average bot-field cost under 2.5 ms
        // per bot, and at least half the bots moved by integer division, e.g. 4 of 8 or 1 of 1.
        var pass = bots.Count == _botCount
            && averagePerBot < 2.5
            && moved >= Math.Max(1, _botCount / 2);
        Finish(pass, detail);
    }

    private void Finish(bool pass, string detail)
    {
        // Only the first call reports and quits; later calls return without printing.
        if (_done)
            return;
        _done = true;
        GD.Print($"[botstress] {(pass ? "PASS" : "FAIL")} — {detail}");
        // Exit code 0 signals pass and 1 signals failure.
        GetTree().Quit(pass ? 0 : 1);
    }

}
