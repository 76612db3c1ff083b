/*
 * Measures what each render feature, preset, node or screen effect costs, by running the live game
 * world and printing results to stdout. _Process drives everything: it waits until the world and
 * sky controller exist plus SettleSeconds, reads the user command-line arguments once, and enters
 * one mode. Phase modes build (name, Apply, Restore) triples. Each phase measures a baseline
 * window, calls Apply, measures again, calls Restore and prints the difference. Spike mode
 * suspends candidate nodes one by one, and frame mode dumps marker timings for 240 frames. All
 * modes share _clock, _lastTick and the static FrameStart.Tick stamp.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.ScreenFx;
using Zalteno.Core.World;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Water;

namespace Zalteno.Core.Debug;

/// <summary>
/// Before/after measurement of each render feature. Launched as: godot -- --perfprobe
///
/// Runs in the real game world, so it measures the scene that matters rather than
/// an empty one. It waits for the world to settle. Then, for each phase, it captures
/// a few seconds of frames, switches one feature off, captures again, and reports:
///
///   - RenderingServer measured GPU/CPU time for this viewport
///     (needs ViewportSetMeasureRenderTime)
///   - frame time from our own clock
///   - worst frame time and the count of frames over 20ms
///   - draw calls and primitives
///
/// Other modes:
///   --perfpresets   graphics presets (with --perfshadows: upscaler and shadow settings)
///   --perfspikes    suspends one node at a time and counts frame spikes
///   --perfframes    per-frame segment timing through markers in the scene tree
///   --perfscreenfx  screen effects
///   --perfscale=x   sets the 3D render scale before measuring
///
/// Subsystems are toggled by ProcessMode and (for Node3D) Visible. Both are restored.
///
/// Writes its report to stdout and quits.
/// </summary>
public sealed partial class PerfProbe : Node
{
    /// <summary>
    /// Seconds to let the world generate and the first frames settle before measuring.
    /// </summary>
    private const double SettleSeconds = 25.0;

    private const double WarmSeconds = 1.5;

    /// <summary>Seconds of measurement per phase.</summary>
    private const double MeasureSeconds = 3.0;

    /// <summary>
    /// Seconds accumulated in the current stage: settling, a warm-up plus measure window, or a
    /// spike window. Reset at every stage change.
    /// </summary>
    private double _clock;
    /// <summary>
    /// Set once, when settling ends and the mode has been chosen.
    /// </summary>
    private bool _started;

    /// <summary>
    /// Running sums for the window being measured. _baseline keeps the finished feature-on window
    /// of the current phase.
    /// </summary>
    private Sample _sample;
    private Sample _baseline;

    // Each screen effect is measured this many times, so a median can be reported.
    private const int ScreenFxRounds = 3;

    /// <summary>Restores the settings the preset sweep changed; runs when the probe finishes.</summary>
    private Action? _restore;

    /// <summary>
    /// While true, _Process writes 0 to the global shader parameter cloud_volume_ready every frame.
    /// </summary>
    private bool _cloudsOff;

    // Frames left to dump in --perfframes mode.
    private int _dumpFrames;

    /// <summary>
    /// Number of marker slots in use. The frame dump sorts slots 0.._markerCount-1.
    /// </summary>
    private int _markerCount;

    /// <summary>
    /// Total allocated bytes at the previous dumped frame. It starts at 0, so the first dumped
    /// frame reports every allocation made since startup.
    /// </summary>
    private long _lastAlloc;

    /// <summary>
    /// Spike window counters: frames with script time over 6 ms, frames sampled, and the largest
    /// script time seen.
    /// </summary>
    private int _spikes;
    private int _spikeFrames;
    private double _spikeMax;
    /// <summary>
    /// Process mode of the node currently suspended, put back when its window ends.
    /// </summary>
    private ProcessModeEnum _suspectMode;
    /// <summary>
    /// Microsecond stamp of the previous frame, used to compute our own frame time.
    /// </summary>
    private ulong _lastTick;

    /// <summary>
    /// Phases run in insertion order. Apply switches the tested state on or off after the baseline
    /// window, and Restore undoes it after the second window.
    /// </summary>
    private readonly List<(string Name, Action Apply, Action Restore)> _phases = new();
    /// <summary>
    /// Index of the running phase. It is -1 until Advance sets 0, and once it reaches _phases.Count
    /// the phase machine stops.
    /// </summary>
    private int _phase = -1;
    /// <summary>
    /// True while the baseline (unchanged) window is being measured, false during the window after
    /// Apply.
    /// </summary>
    private bool _baselineStep = true;
    private readonly List<string> _report = new();
    /// <summary>
    /// GPU savings per phase name. Screen effect phases repeat names across rounds, so their lists
    /// grow and get a median.
    /// </summary>
    private readonly Dictionary<string, List<double>> _savings = new();

    /// <summary>Seconds to wait after each switch before measuring.</summary>
    private double _warm = 1.5;

    /// <summary>
    /// Label for each marker slot, at the same index as the slot.
    /// </summary>
    private readonly List<string> _markerNames = new();
    private readonly List<Node> _suspects = new();
    /// <summary>
    /// -2 means spike mode is off. -1 is the reference window with nothing suspended, and 0 or more
    /// indexes the suspended entry of _suspects.
    /// </summary>
    private int _suspect = -2;

    /// <summary>Frame statistics accumulated over one measurement window.</summary>
    private struct Sample
    {
        /// <summary>
        /// All timing fields are sums over the window, except WorstMs, which is a maximum. Format
        /// divides the sums by Frames to get averages.
        /// </summary>
        public int Frames; public double FrameMs, WorstMs, GpuMs, CpuRenderMs, ProcessMs, PhysicsMs, DrawCalls, Primitives; public int Hitches;

        /// <summary>
        /// Prints per-frame averages. For example, FrameMs 480 over 30 frames prints 16.00 ms.
        /// Hitches counts frames whose own clock time exceeded 20 ms.
        /// </summary>
        public readonly string Format()
        {
            if (Frames == 0) return "no frames";
            return $"frame {FrameMs / Frames,6:F2} ms (worst {WorstMs,6:F1}, >20ms x{Hitches}) gpu {GpuMs / Frames,6:F2} cpuRender {CpuRenderMs / Frames,5:F2} " +
                   $"scripts {ProcessMs / Frames,5:F2} physics {PhysicsMs / Frames,5:F2} draws {DrawCalls / Frames,6:F0} prims {Primitives / Frames,9:F0}";
        }
    }

    /// <summary>
    /// Stamps the start of each frame's script processing. It has the lowest
    /// process priority, so it runs before everything else.
    /// </summary>
    private sealed partial class FrameStart : Godot.Node
    {
        /// <summary>
        /// Static so the probe can read it. Because the probe runs last, now minus Tick covers the
        /// script processing of the whole frame.
        /// </summary>
        public static ulong Tick;
        public override void _Ready() => ProcessPriority = int.MinValue;
        public override void _Process(double delta) => Tick = Time.GetTicksUsec();
    }

    /// <summary>
    /// Records when processing reached its place in the scene tree this frame.
    /// </summary>
    private sealed partial class Marker : Godot.Node
    {
        /// <summary>
        /// Shared by all markers and indexed by Slot. Frame mode caps slots placed by Instrument at
        /// 500 to stay inside the 512 entries.
        /// </summary>
        public static readonly ulong[] Ticks = new ulong[512];
        public int Slot;
        /// <summary>
        /// Each marker overwrites its slot every frame with the time processing reached it.
        /// </summary>
        public override void _Process(double delta) => Ticks[Slot] = Time.GetTicksUsec();
    }

    /// <summary>
    /// True only if the exact token --perfprobe appears among the user arguments, meaning those
    /// after "--".
    /// </summary>
    public static bool Requested()
        => Array.IndexOf(OS.GetCmdlineUserArgs(), "--perfprobe") >= 0;

    /// <summary>
    /// The highest process priority makes this node's _Process run after every other node in the
    /// frame. Render time measuring must be enabled for the viewport before
    /// ViewportGetMeasuredRenderTime* returns data.
    /// </summary>
    public override void _Ready()
    {
        ProcessPriority = int.MaxValue;
        AddChild(new FrameStart());
        RenderingServer.ViewportSetMeasureRenderTime(GetViewport().GetViewportRid(), true);
    }

    /// <summary>
    /// Builds the default phase list from whatever subsystems exist. Phases whose node or object is
    /// missing are left out, so the phase count varies. Each Apply closure re-reads the current
    /// value before changing it, so Restore returns the state from just before that phase, not from
    /// build time.
    /// </summary>
    private void Build()
    {
        var world = WorldRuntime.Current;
        var celestial = CelestialController.Instance;
        var env = celestial?.EnvironmentRef?.Environment;
        if (env != null)
        {
            Toggle("SDFGI", () => env.SdfgiEnabled, v => env.SdfgiEnabled = v);
            Toggle("SSIL", () => env.SsilEnabled, v => env.SsilEnabled = v);
            Toggle("SSR", () => env.SsrEnabled, v => env.SsrEnabled = v);
            Toggle("SSAO", () => env.SsaoEnabled, v => env.SsaoEnabled = v);
            Toggle("Glow", () => env.GlowEnabled, v => env.GlowEnabled = v);
            Toggle("Fog", () => env.FogEnabled, v => env.FogEnabled = v);

            var sky = env.Sky;
            if (sky != null)
            {
                // These build-time values are overwritten in Apply. The captured variables exist
                // so the Restore closure can share them.
                var mode = sky.ProcessMode;
                var size = sky.RadianceSize;
                // Unlike the other phases, the second window runs with a cheaper sky rather than
                // the feature off: 32 px radiance with incremental updates.
                _phases.Add(("Sky radiance 32px+incremental", () =>
                {
                    mode = sky.ProcessMode;
                    size = sky.RadianceSize;
                    sky.RadianceSize = Sky.RadianceSizeEnum.Size32;
                    sky.ProcessMode = Sky.ProcessModeEnum.Incremental;
                }, () =>
                {
                    sky.RadianceSize = size;
                    sky.ProcessMode = mode;
                }));
            }
        }

        var sun = celestial?.SunLight;
        if (sun != null)
            Toggle("Sun shadows", () => sun.ShadowEnabled, v => sun.ShadowEnabled = v);

        // Only raises the flag. _Process then keeps the cloud shader parameter at 0 each frame
        // until Restore clears it.
        _phases.Add(("Volumetric clouds", () => _cloudsOff = true, () => _cloudsOff = false));

        // Hide logs and skips labels whose node is missing or not a Node3D. Several of these
        // overlap, for example tree impostors and all trees.
        Hide("Grass", world.GetNodeOrNull("Grass"));
        Hide("Props", world.GetNodeOrNull("Props"));
        Hide("Tree impostors", world.Trees?.Impostors);
        Hide("Trees (all)", world.GetNodeOrNull("Trees"));
        Hide("Ocean (WaterSystem)", WaterSystem.Instance);
        Hide("Rivers/ponds", world.GetNodeOrNull("Water"));
        Hide("Terrain", world.GetNodeOrNull("Terrain"));

        // Searched anywhere under the root, since these nodes are not looked up through the world
        // runtime. Only processing is stopped, and nothing is hidden.
        var animals = FindNode(GetTree().Root, "Animals");
        if (animals != null)
        {
            var animalsMode = animals.ProcessMode;
            _phases.Add(("Animals (process off)", () =>
            {
                animalsMode = animals.ProcessMode;
                animals.ProcessMode = ProcessModeEnum.Disabled;
            }, () => animals.ProcessMode = animalsMode));
        }

        var weather = FindNode(GetTree().Root, "WeatherManager");
        if (weather != null)
        {
            var weatherMode = weather.ProcessMode;
            _phases.Add(("WeatherManager (process off)", () =>
            {
                weatherMode = weather.ProcessMode;
                weather.ProcessMode = ProcessModeEnum.Disabled;
            }, () => weather.ProcessMode = weatherMode));
        }

        // Baseline is standing still, and the second window holds forward and sprint. A negative
        // "saves" value is therefore the cost of moving.
        _phases.Add(("[moving] idle vs sprinting", () => Move(true), () => Move(false)));
        // In these phases the baseline is idle with the node shown, and the second window is
        // sprinting with the node hidden. Both changes land in the same difference.
        HideWhileMoving("[moving] sprint + grass off", world.GetNodeOrNull("Grass"));
        HideWhileMoving("[moving] sprint + props off", world.GetNodeOrNull("Props"));
        HideWhileMoving("[moving] sprint + trees off", world.GetNodeOrNull("Trees"));

        var viewport = GetViewport();
        // Halves the scale in effect at Apply time. With --perfscale=0.8 the second window renders
        // at 0.4.
        var scale = viewport.Scaling3DScale;
        _phases.Add(("Render scale 0.5 (fill-rate test)", () =>
        {
            scale = viewport.Scaling3DScale;
            viewport.Scaling3DScale = scale * 0.5f;
        }, () => viewport.Scaling3DScale = scale));

        // Apply records the current flag and then forces it false. Restore writes the recorded
        // value back. If the feature was already off, both windows measure the same state.
        void Toggle(string name, Func<bool> get, Action<bool> set)
        {
            bool was = false;
            _phases.Add((name, () =>
            {
                was = get();
                set(false);
            }, () => set(was)));
        }

        // Apply hides the node and disables processing. Restore always sets Visible true and puts
        // back the process mode recorded in Apply.
        void Hide(string label, Node node)
        {
            if (node is not Node3D n)
            {
                GD.Print("PERF skip " + label + ": not found");
                return;
            }
            var pm = n.ProcessMode;
            _phases.Add((label, () =>
            {
                pm = n.ProcessMode;
                n.Visible = false;
                n.ProcessMode = ProcessModeEnum.Disabled;
            }, () =>
            {
                n.Visible = true;
                n.ProcessMode = pm;
            }));
        }

        // Restore releases the input, shows the node and sets ProcessMode to Inherit.
        void HideWhileMoving(string label, Node node)
        {
            if (node is not Node3D n) return;
            _phases.Add((label, () =>
            {
                Move(true);
                n.Visible = false;
                n.ProcessMode = ProcessModeEnum.Disabled;
            }, () =>
            {
                Move(false);
                n.Visible = true;
                n.ProcessMode = ProcessModeEnum.Inherit;
            }));
        }

        // Simulates the input actions at full strength, so the player moves without a keyboard.
        static void Move(bool on)
        {
            foreach (var action in new[] { "move_forward", "sprint" })
            {
                if (on) Input.ActionPress(action, 1f);
                else Input.ActionRelease(action);
            }
        }
    }

    /// <summary>
    /// The preset sweep takes baselines at ultra, or at high with --perfshadows. Each phase applies
    /// one other setting and Restore goes back to the baseline. The starting preset, settings
    /// values, fullscreen flag and window mode are captured first. _restore stores and saves them
    /// again when the whole probe ends.
    /// </summary>
    private void BuildPresetPhases()
    {
        var original = GraphicsSettings.Current;
        var originalPreset = GameSettings.GraphicsPreset;
        var window = GetWindow();
        var originalMode = window.Mode;
        var originalFullscreen = GameSettings.Fullscreen;
        // Set before the first ApplyPreset or ApplyValues call below, which runs
        // GameSettings.Apply.
        GameSettings.Fullscreen = true;
        _restore = () =>
        {
            GameSettings.Fullscreen = originalFullscreen;
            GraphicsSettings.Store(originalPreset, original);
            GameSettings.Save();
            GameSettings.Apply();
            window.Mode = originalMode;
        };

        if (Array.IndexOf(OS.GetCmdlineUserArgs(), "--perfshadows") >= 0)
        {
            // Each variant is a copy of the high preset values with one field replaced through a
            // record "with" expression.
            var high = GraphicsSettings.PresetValues("high");
            _phases.Add(("high -> taa native", () => ApplyValues(high with { Upscaler = "taa" }), () => ApplyValues(high)));
            _phases.Add(("high -> no upscaler", () => ApplyValues(high with { Upscaler = "off" }), () => ApplyValues(high)));
            _phases.Add(("high -> fsr1 75%", () => ApplyValues(high with { Upscaler = "fsr1" }), () => ApplyValues(high)));
            _phases.Add(("high -> shadows ultra", () => ApplyValues(high with { Shadows = "ultra" }), () => ApplyValues(high)));
            _phases.Add(("high -> shadows medium", () => ApplyValues(high with { Shadows = "medium" }), () => ApplyValues(high)));
            _phases.Add(("high -> shadows low", () => ApplyValues(high with { Shadows = "low" }), () => ApplyValues(high)));
            // Puts the game at the baseline state before the first window measures it. Settings
            // changes get 6 s of warm-up instead of 1.5 s.
            ApplyValues(high);
            _warm = 6.0;
            return;
        }

        foreach (var preset in new[] { "high", "medium", "low" })
        {
            _phases.Add(("preset ultra -> " + preset, () =>
            {
                ApplyPreset(preset);
                // Logs the window and scaling state actually in effect for the tested preset.
                GD.Print($"PERF   using {preset}: window {window.Size} mode {window.Mode} scale {window.Scaling3DScale} {window.Scaling3DMode}");
            }, () => ApplyPreset("ultra")));
        }
        ApplyPreset("ultra");
        _warm = 6.0;

        static void ApplyPreset(string preset)
        {
            // Stores the named preset's values under that name and then applies all game settings.
            GraphicsSettings.Store(preset, GraphicsSettings.PresetValues(preset));
            GameSettings.Apply();
        }

        static void ApplyValues(GraphicsSettings.Values v)
        {
            // The stored preset name is whatever PresetFor reports for the given values.
            GraphicsSettings.Store(GraphicsSettings.PresetFor(v), v);
            GameSettings.Apply();
        }
    }

    /// <summary>
    /// Builds 5 effects × ScreenFxRounds = 15 phases. The baseline window of phase i runs with
    /// effect i active, Apply turns effects off with "none", and Restore activates the next effect.
    /// The GPU "saving" is therefore the effect's cost. For example, phase 4 (cold) restores into
    /// effect 0 of round two, and phase 14 restores "auto".
    /// </summary>
    private void BuildScreenFxPhases()
    {
        // Every channel name in ScreenEffects gets intensity 1 for the worst-case entry.
        var all = new Dictionary<string, float>();
        foreach (var channel in ScreenEffects.ChannelNames)
            all[channel] = 1f;

        (string Name, Action Apply)[] effects =
        {
            ("every channel at 1 (worst case)", () => SetOverrides(all)),
            ("deathsdoor (split + double)", () => ScreenEffects.Command(new[] { "deathsdoor" })),
            ("blizzard (frost, streaks, snow)", () => ScreenEffects.Command(new[] { "blizzard" })),
            ("rain on the lens", () => ScreenEffects.Command(new[] { "rain" })),
            ("cold 0.55 (frost only)", () => ScreenEffects.Command(new[] { "cold" })),
        };

        int total = effects.Length * ScreenFxRounds;
        for (int i = 0; i < total; i++)
        {
            var current = effects[i % effects.Length];
            Action next = i + 1 < total
                ? effects[(i + 1) % effects.Length].Apply
                : () => ScreenEffects.Command(new[] { "auto" });
            _phases.Add(("ScreenFx: " + current.Name, () => ScreenEffects.Command(new[] { "none" }), next));
        }
        // Activates the first effect so the first baseline window already has it on.
        effects[0].Apply();

        // Replaces the whole override table rather than merging into it.
        static void SetOverrides(Dictionary<string, float> values)
        {
            ScreenEffects.Overrides.Clear();
            foreach (var (name, value) in values)
                ScreenEffects.Overrides[name] = value;
        }
    }

    /// <summary>
    /// Sorting changes the lists in place. Names with fewer than two runs are skipped, so the
    /// default mode prints no medians. For even counts this picks the upper middle value, for
    /// example index 2 of 4.
    /// </summary>
    private void PrintMedians()
    {
        foreach (var (name, gpu) in _savings)
        {
            if (gpu.Count < 2) continue;
            gpu.Sort();
            double median = gpu[gpu.Count / 2];
            GD.Print($"PERF median {name,-44} gpu {median,6:F2} ms over {gpu.Count} runs " +
                     $"[{string.Join(", ", gpu.Select(v => v.ToString("F2")))}]");
        }
    }

    /// <summary>
    /// Called each frame in spike mode. A window lasts 2.3 s, and frames in the first 0.3 s are
    /// ignored after each switch. The time sampled is script time from FrameStart to now, not
    /// whole-frame time, and over 6 ms counts as a spike. When a window closes, it prints, restores
    /// the suspended node, suspends the next candidate and resets the counters.
    /// </summary>
    private void SpikeStep(double delta)
    {
        _clock += delta;
        if (_clock > 0.3)
        {
            double ms = (Time.GetTicksUsec() - FrameStart.Tick) / 1000.0;
            _spikeFrames++;
            _spikeMax = Math.Max(_spikeMax, ms);
            if (ms > 6.0) _spikes++;
        }
        if (_clock < 2.3) return;

        string what = _suspect < 0
            ? "(nothing suspended)"
            : $"{_suspects[_suspect].GetPath()} [{_suspects[_suspect].GetType().Name}]";
        GD.Print($"PERFS {_spikes,3} spikes /{_spikeFrames,4} frames, max {_spikeMax,5:F1} ms — {what}");

        // The node may have been freed while suspended, so it is only touched if still valid.
        if (_suspect >= 0 && IsInstanceValid(_suspects[_suspect]))
            _suspects[_suspect].ProcessMode = _suspectMode;

        _suspect++;
        // Freed nodes, the probe, its frame-start stamp and the probe's ancestors are skipped;
        // suspending any of them would stop the measurement.
        while (_suspect < _suspects.Count &&
               (!IsInstanceValid(_suspects[_suspect]) || _suspects[_suspect] == this || _suspects[_suspect] is PerfProbe
                || _suspects[_suspect] is FrameStart || _suspects[_suspect].IsAncestorOf(this)))
            _suspect++;

        // Quits once every candidate has had a window.
        if (_suspect >= _suspects.Count)
        {
            GD.Print("PERF probe done");
            GetTree().Quit();
            return;
        }

        _suspectMode = _suspects[_suspect].ProcessMode;
        _suspects[_suspect].ProcessMode = ProcessModeEnum.Disabled;
        _clock = 0.0;
        _spikes = 0;
        _spikeFrames = 0;
        _spikeMax = 0.0;
    }

    private void AddMarker(int slot, int priority, Node parent, bool first)
    {
        var marker = new Marker { Slot = slot, ProcessPriority = priority, Name = $"PerfMarker{slot}", ProcessMode = ProcessModeEnum.Always };
        parent.AddChild(marker);
        if (first) parent.MoveChild(marker, 0);
    }

    /// <summary>
    /// Recursive search. Passing false for owned also matches nodes added at runtime without an
    /// owner.
    /// </summary>
    private static Node FindNode(Node root, string name) => root.FindChild(name, true, false);

    /// <summary>
    /// Mode checks run in a fixed order: settling and setup, then spike windows, then the frame
    /// dump, then the phase machine.
    /// </summary>
    public override void _Process(double delta)
    {
        if (_cloudsOff)
            RenderingServer.GlobalShaderParameterSet("cloud_volume_ready", 0f);

        if (!_started)
        {
            // The settle clock only counts once both the world runtime and the sky controller
            // exist.
            if (WorldRuntime.Current == null || CelestialController.Instance == null) return;
            _clock += delta;
            if (_clock < SettleSeconds) return;
            _started = true;

            foreach (var arg in OS.GetCmdlineUserArgs())
            {
                // Parsed with the invariant culture, so --perfscale=0.75 works under any locale.
                // It is applied before every mode.
                if (arg.StartsWith("--perfscale="))
                    GetViewport().Scaling3DScale = float.Parse(arg["--perfscale=".Length..], CultureInfo.InvariantCulture);
            }

            if (Array.IndexOf(OS.GetCmdlineUserArgs(), "--perfpresets") >= 0)
            {
                // Preset mode starts its phases right away, without printing the phase-count line.
                BuildPresetPhases();
                Advance();
                return;
            }

            if (Array.IndexOf(OS.GetCmdlineUserArgs(), "--perfspikes") >= 0)
            {
                // Candidates are the world's direct children and the root's children other than
                // the current scene. They also include every node of a type in a Zalteno namespace
                // whose parent has fewer than 40 children. Nodes already listed are not added
                // twice.
                foreach (var child in WorldRuntime.Current.GetChildren())
                    _suspects.Add(child);
                foreach (var child in GetTree().Root.GetChildren())
                {
                    if (child != GetTree().CurrentScene)
                        _suspects.Add(child);
                }
                foreach (var node in GetTree().Root.FindChildren("*", "", true, false))
                {
                    var parent = node.GetParent();
                    if (parent != null && parent.GetChildCount() < 40 &&
                        (node.GetType().Namespace?.StartsWith("Zalteno") ?? false) && !_suspects.Contains(node))
                        _suspects.Add(node);
                }
                // The first window runs with nothing suspended, as a reference for the others.
                _suspect = -1;
                _clock = 0.0;
                return;
            }

            if (Array.IndexOf(OS.GetCmdlineUserArgs(), "--perfframes") >= 0)
            {
                // Prints 240 frames and then quits.
                _dumpFrames = 240;
                var root = GetTree().Root;
                var topLevel = root.GetChildren();
                _markerNames.Clear();
                int slot = 0;
                foreach (var node in topLevel)
                {
                    var marker = new Marker { Slot = slot, Name = $"PerfMarker{slot}", ProcessMode = ProcessModeEnum.Always };
                    root.AddChild(marker);
                    // Moving the marker to the node's current index puts it directly before that
                    // node among the root's children.
                    root.MoveChild(marker, node.GetIndex());
                    _markerNames.Add($"before /root/{node.Name}");
                    slot++;
                }

                // Only these two subtrees get per-child markers. The world is covered by markers
                // on its ancestor chain below.
                Instrument(root.GetNode("Main"), 0);
                Instrument(root.GetNode("WeatherManager"), 0);

                // Walks from the world runtime up to the root, excluding the root. Each marker is
                // made the first child, so it stamps when processing enters that subtree.
                for (Node ancestor = WorldRuntime.Current; ancestor != null && ancestor != root; ancestor = ancestor.GetParent())
                {
                    var marker = new Marker { Slot = slot, Name = $"PerfMarker{slot}", ProcessMode = ProcessModeEnum.Always };
                    ancestor.AddChild(marker);
                    ancestor.MoveChild(marker, 0);
                    _markerNames.Add($"first child of {ancestor.GetPath()}");
                    slot++;
                }

                _markerCount = slot;
                // Prints the slot-to-label legend once, so PERFF lines can refer to slots by
                // number.
                for (int i = 0; i < _markerNames.Count; i++)
                    GD.Print($"PERFM {i}:{_markerNames[i]}");
                _lastTick = Time.GetTicksUsec();
                return;

                // Recurses down to depth 6 and skips parents with more than 60 children. Slot 500
                // and up are not used, and markers already present are not instrumented.
                void Instrument(Node parent, int depth)
                {
                    if (depth > 6 || parent.GetChildCount() > 60) return;
                    foreach (var child in parent.GetChildren())
                    {
                        if (child is Marker || slot >= 500) continue;
                        var marker = new Marker { Slot = slot, Name = $"PerfMarker{slot}", ProcessMode = ProcessModeEnum.Always };
                        parent.AddChild(marker);
                        parent.MoveChild(marker, child.GetIndex());
                        _markerNames.Add($"before {child.GetPath()}");
                        slot++;
                        Instrument(child, depth + 1);
                    }
                }
            }

            // Default and screen effect modes both run through the phase machine below.
            if (Array.IndexOf(OS.GetCmdlineUserArgs(), "--perfscreenfx") >= 0)
                BuildScreenFxPhases();
            else
                Build();

            GD.Print($"PERF probe start: {_phases.Count} phases, window {GetViewport().GetVisibleRect().Size}");
            Advance();
            return;
        }

        // Spike mode is marked by a non-empty candidate list with _suspect at -1 or more.
        if (_suspect >= -1 && _suspects.Count > 0)
        {
            SpikeStep(delta);
            return;
        }

        // Orders marker slots by the tick they wrote, then walks forward from FrameStart.Tick.
        // Gaps over 1 ms print as slot:ms, for example FrameStart at 1000 µs and slot 3 at 3500 µs
        // gives " 3:2.5". The last value is the time from the latest marker to now.
        if (_dumpFrames > 0)
        {
            ulong now = Time.GetTicksUsec();
            var rid = GetViewport().GetViewportRid();
            string segs = "";
            ulong prev = FrameStart.Tick;
            foreach (int idx in Enumerable.Range(0, _markerCount).OrderBy(k => Marker.Ticks[k]).ToArray())
            {
                double ms = (Marker.Ticks[idx] - prev) / 1000.0;
                if (ms > 1.0)
                    segs += $" {idx}:{ms:F1}";
                prev = Marker.Ticks[idx];
            }
            segs += $" {(now - prev) / 1000.0:F1}";

            // The first number is our own frame time since the previous dump. gc lists collection
            // counts per generation, and allocKB is whole kilobytes allocated since the previous
            // dumped frame.
            GD.Print($"PERFF segs[{segs}] {(now - _lastTick) / 1000.0,6:F2} gpu {RenderingServer.ViewportGetMeasuredRenderTimeGpu(rid),6:F2} " +
                     $"cpu {RenderingServer.ViewportGetMeasuredRenderTimeCpu(rid),5:F2} scripts {(now - FrameStart.Tick) / 1000.0,5:F2} " +
                     $"phys {Performance.GetMonitor(Performance.Monitor.TimePhysicsProcess) * 1000.0,5:F2} " +
                     $"gc {GC.CollectionCount(0)}/{GC.CollectionCount(1)}/{GC.CollectionCount(2)} " +
                     $"allocKB {(GC.GetTotalAllocatedBytes() - _lastAlloc) / 1024}");
            _lastAlloc = GC.GetTotalAllocatedBytes();
            _lastTick = now;
            if (--_dumpFrames == 0)
                GetTree().Quit();
            return;
        }

        // Nothing is left to measure once every phase has finished.
        if (_phase >= _phases.Count) return;

        // During warm-up _lastTick is refreshed every frame, so the first measured frame does not
        // include time spent before or across the switch.
        _clock += delta;
        if (_clock < _warm)
        {
            _lastTick = Time.GetTicksUsec();
            return;
        }

        var viewportRid = GetViewport().GetViewportRid();
        ulong tick = Time.GetTicksUsec();
        double frameMs = (tick - _lastTick) / 1000.0;
        _lastTick = tick;
        if (frameMs > 20.0) _sample.Hitches++;
        _sample.Frames++;
        _sample.FrameMs += frameMs;
        _sample.WorstMs = Math.Max(_sample.WorstMs, frameMs);
        _sample.GpuMs += RenderingServer.ViewportGetMeasuredRenderTimeGpu(viewportRid);
        _sample.CpuRenderMs += RenderingServer.ViewportGetMeasuredRenderTimeCpu(viewportRid);
        _sample.ProcessMs += (tick - FrameStart.Tick) / 1000.0;
        _sample.PhysicsMs += Performance.GetMonitor(Performance.Monitor.TimePhysicsProcess) * 1000.0;
        _sample.DrawCalls += Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame);
        _sample.Primitives += Performance.GetMonitor(Performance.Monitor.RenderTotalPrimitivesInFrame);

        // The window closes after MeasureSeconds of measured time. Every frame that gets here has
        // been counted, so each finished window has at least one frame.
        if (_clock < _warm + MeasureSeconds) return;

        var (name, _, restore) = _phases[_phase];
        // Closing the baseline window snapshots it and applies the change. The sample and clock
        // are reset below, so warm-up starts again for the second window.
        if (_baselineStep)
        {
            _baseline = _sample;
            _phases[_phase].Apply();
            _baselineStep = false;
        }
        else
        {
            // Restore runs before reporting, so the next baseline starts from the unchanged state.
            // Saved time is baseline average minus second-window average. For example, 16.00 minus
            // 12.50 gives 3.50 ms, and a negative value means the change made things slower.
            restore();
            double frameSaved = _baseline.FrameMs / _baseline.Frames - _sample.FrameMs / Math.Max(1, _sample.Frames);
            double gpuSaved = _baseline.GpuMs / _baseline.Frames - _sample.GpuMs / Math.Max(1, _sample.Frames);
            string line = $"PERF {name,-34} saves frame {frameSaved,6:F2} ms, gpu {gpuSaved,6:F2} ms\n" +
                          $"PERF    base: {_baseline.Format()}\n" +
                          $"PERF    off : {_sample.Format()}";
            GD.Print(line + $"\nPERF    camera at {GetViewport().GetCamera3D()?.GlobalPosition}");
            _report.Add(line);

            // Results collect by phase name, so repeated screen effect rounds share one list.
            if (!_savings.TryGetValue(name, out var savings))
                _savings[name] = savings = new List<double>();
            savings.Add(gpuSaved);

            _baselineStep = true;
            _phase++;
            if (_phase >= _phases.Count)
            {
                // After the last phase it prints medians, undoes the preset changes if any were
                // made, and quits.
                PrintMedians();
                GD.Print("PERF probe done");
                _restore?.Invoke();
                GetTree().Quit();
                return;
            }
        }

        // Both branches start a fresh window with warm-up from zero.
        _sample = default;
        _clock = 0.0;
    }

    /// <summary>
    /// Starts the phase machine at phase 0 with a baseline window. It is called once, after the
    /// phase list is built.
    /// </summary>
    private void Advance()
    {
        _phase = 0;
        _baselineStep = true;
        _sample = default;
        _clock = 0.0;
    }
}
