/*
 * Sets up a frame-cost probe that runs only when the command line asks for it. On ready it makes
 * itself the last node to process, adds a FrameStart child, turns on per-viewport render timing
 * and stamps the start of every physics tick. BuildPhysicsPhases and BuildCpuPhases take a census
 * of the scene tree and append labelled (disable, restore) pairs to _phases. Each restore puts
 * back the state its disable saved or assumed. ScatterDrops optionally spawns a seeded ring of
 * item drops around the camera, so load-dependent costs can be measured with many drops present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Atmosphere;
using Zalteno.Core.Debug;
using Zalteno.Core.World;
using Zalteno.Core.World.Drops;

namespace Zalteno.Core.Debug;

/// <summary>
/// Frame-cost experiments behind <c>--perfprobe</c>. Boots alone, lets the world settle, then measures
/// the real frame time with one system switched off at a time. Prints a single report and quits.
/// </summary>
public sealed partial class PerfProbe : Node
{
    // Semi-arbitrary on purpose. The world and the chunk streamer take a while to land after init.
    private const double SettleSeconds = 25.0;
    private const double WarmSeconds = 1.5;
    private const double MeasureSeconds = 3.0;

    private double _clock;
    private bool _started;
    private Sample _sample = new();
    private Sample _baseline = new();
    /// <summary>
    /// Set from Time.GetTicksUsec on every physics tick, so it holds microseconds since engine
    /// start at the beginning of the most recent physics step; _physTickSeen turns true on the
    /// first tick and nothing here resets it.
    /// </summary>
    private ulong _physTickStart;
    private bool _physTickSeen;
    private bool _scattered;

    /// <summary>
    /// GLSL source declaring eight ripple uniforms, up to WAKE_MAX (16) wake slots and
    /// ripple_height. Amplitude is the product of a Gaussian band around the front (age times
    /// ripple_speed), fade squared and 1/(1+0.35·dist). Example: with age 1 and speed 4 the front
    /// is at 4; at dist 4 band is 1, fade is 0.667 and falloff is 0.417. The code reads time, so
    /// the shader it is spliced into must provide that name.
    /// </summary>
    private const string OldWakeUniforms = "\n" +
        "uniform vec4 ripple_0 = vec4(0.0);\n" +
        "uniform vec4 ripple_1 = vec4(0.0);\n" +
        "uniform vec4 ripple_2 = vec4(0.0);\n" +
        "uniform vec4 ripple_3 = vec4(0.0);\n" +
        "uniform vec4 ripple_4 = vec4(0.0);\n" +
        "uniform vec4 ripple_5 = vec4(0.0);\n" +
        "uniform vec4 ripple_6 = vec4(0.0);\n" +
        "uniform vec4 ripple_7 = vec4(0.0);\n" +
        "uniform float ripple_speed = 4.0;\n" +
        "uniform float ripple_wavelength = 1.2;\n" +
        "uniform float ripple_life = 3.0;\n" +
        "uniform float ripple_amplitude = 0.15;\n" +
        "const int WAKE_MAX = 16;\n" +
        "uniform int   wake_count = 16;\n" +
        "uniform vec4  wake_points[WAKE_MAX];\n" +
        "uniform vec4  wake_dirs[WAKE_MAX];\n" +
        "uniform float wake_lifetime = 6.0;\n" +
        "\n" +
        "float ripple_height(vec4 r, vec2 world_xz, inout vec2 grad, inout float foam_accum) {\n" +
        "\tif (r.w <= 0.0) {\n" +
        "\t\treturn 0.0;\n" +
        "\t}\n" +
        "\tfloat age = mod(time - r.z, ripple_life);\n" +
        "\tvec2  offset = world_xz - r.xy;\n" +
        "\tfloat dist   = length(offset);\n" +
        "\tif (dist < 0.0001) {\n" +
        "\t\treturn 0.0;\n" +
        "\t}\n" +
        "\tfloat front   = age * ripple_speed;\n" +
        "\tfloat band    = exp(-pow((dist - front) * 0.6, 2.0));\n" +
        "\tfloat fade    = 1.0 - age / ripple_life;\n" +
        "\tfloat falloff = 1.0 / (1.0 + dist * 0.35);\n" +
        "\tfloat amp     = ripple_amplitude * r.w * band * fade * fade * falloff;\n" +
        "\tfloat k     = TAU / ripple_wavelength;\n" +
        "\tfloat phase = k * (dist - front);\n" +
        "\tfloat sp    = sin(phase);\n" +
        "\tgrad += (amp * k * cos(phase)) * (offset / dist);\n" +
        "\tfoam_accum += amp * max(0.0, sp) * band * 2.0;\n" +
        "\treturn amp * sp;\n" +
        "}\n";

    /// <summary>
    /// GLSL loop body expecting v_world_xz_base, dg, ripple_att and noise in scope. Ripple return
    /// values are discarded; only the gradients reach dg. A wake slot is skipped when wp.z ≤ 0.001
    /// or wd.w ≤ 0.01. A pixel is skipped when it is outside the stamp radius, more than 1.2 ahead,
    /// or laterally wider than a width that grows 0.42 per unit behind. Example: base width 0.4 at
    /// along −5 gives 2.5.
    /// </summary>
    private const string OldWakeLoop = "\n" +
        "\tfloat rh_foam = 0.0;\n" +
        "\tvec2 ripple_grad = vec2(0.0);\n" +
        "\tripple_height(ripple_0, v_world_xz_base, ripple_grad, rh_foam);\n" +
        "\tripple_height(ripple_1, v_world_xz_base, ripple_grad, rh_foam);\n" +
        "\tripple_height(ripple_2, v_world_xz_base, ripple_grad, rh_foam);\n" +
        "\tripple_height(ripple_3, v_world_xz_base, ripple_grad, rh_foam);\n" +
        "\tripple_height(ripple_4, v_world_xz_base, ripple_grad, rh_foam);\n" +
        "\tripple_height(ripple_5, v_world_xz_base, ripple_grad, rh_foam);\n" +
        "\tripple_height(ripple_6, v_world_xz_base, ripple_grad, rh_foam);\n" +
        "\tripple_height(ripple_7, v_world_xz_base, ripple_grad, rh_foam);\n" +
        "\tdg += ripple_grad * ripple_att;\n" +
        "\tfloat wake_foam_accum = 0.0;\n" +
        "\tvec2  wake_grad = vec2(0.0);\n" +
        "\tfor (int w = 0; w < wake_count && w < WAKE_MAX; w++) {\n" +
        "\t\tvec4 wp = wake_points[w];\n" +
        "\t\tif (wp.z <= 0.001) continue;\n" +
        "\t\tfloat age = mod(time - wp.z, wake_lifetime);\n" +
        "\t\tvec4 wd = wake_dirs[w];\n" +
        "\t\tif (wd.w <= 0.01) continue;\n" +
        "\t\tvec2 wake_pos = wp.xy;\n" +
        "\t\tfloat base_width = max(wp.w, 0.4);\n" +
        "\t\tfloat speed = wd.z;\n" +
        "\t\tfloat intensity = wd.w;\n" +
        "\t\tvec2 dir = wd.xy;\n" +
        "\t\tvec2 to_pix = v_world_xz_base - wake_pos;\n" +
        "\t\tfloat wake_stamp_radius = base_width + age * (1.6 + speed * 0.25);\n" +
        "\t\tfloat dist_sq = dot(to_pix, to_pix);\n" +
        "\t\tif (dist_sq > wake_stamp_radius * wake_stamp_radius) continue;\n" +
        "\t\tfloat along = dot(to_pix, dir);\n" +
        "\t\tif (along > 1.2 || along < -wake_stamp_radius) continue;\n" +
        "\t\tvec2 perp = vec2(-dir.y, dir.x);\n" +
        "\t\tfloat lateral = abs(dot(to_pix, perp));\n" +
        "\t\tfloat width_at_along = base_width + max(0.0, -along) * 0.42;\n" +
        "\t\tif (lateral > width_at_along) continue;\n" +
        "\t\tfloat lat_norm = lateral / max(width_at_along, 0.001);\n" +
        "\t\tfloat in_wake = 1.0 - smoothstep(0.35, 1.0, lat_norm);\n" +
        "\t\tfloat rear_fade = 1.0 - (-along / max(wake_stamp_radius, 0.001));\n" +
        "\t\tfloat life_fade = 1.0 - (age / wake_lifetime);\n" +
        "\t\tfloat strength = intensity * life_fade * clamp(rear_fade, 0.0, 1.0);\n" +
        "\t\tfloat w_noise_c = noise(v_world_xz_base * 4.0 - dir * time * 0.4);\n" +
        "\t\tfloat w_noise_f = noise(v_world_xz_base * 12.0 + time * 0.6);\n" +
        "\t\tfloat w_bubble = w_noise_c * 0.65 + w_noise_f * 0.35;\n" +
        "\t\tfloat dissolve_thresh = 0.20 + (age / wake_lifetime) * 0.45;\n" +
        "\t\tfloat bubble_lace = smoothstep(dissolve_thresh, dissolve_thresh + 0.35, w_bubble);\n" +
        "\t\tfloat froth = in_wake * bubble_lace * (0.5 + 0.5 * w_noise_f);\n" +
        "\t\tfloat center_churn = exp(-pow(lat_norm * 2.8, 2.0)) * 0.35 * bubble_lace;\n" +
        "\t\tfloat edge_dist = abs(lateral - width_at_along * 0.82);\n" +
        "\t\tfloat rip = sin(edge_dist * 3.5 - age * 4.0) * exp(-edge_dist * 1.0);\n" +
        "\t\twake_grad += perp * (rip * 0.12 * strength * sign(dot(to_pix, perp)));\n" +
        "\t\twake_foam_accum += (froth + center_churn) * strength * 1.1;\n" +
        "\t}\n" +
        "\tdg += wake_grad * ripple_att;\n";

    // Rounds of every experiment, interleaved: for each round the baseline runs once, then one round of
    // each experiment back to back. Baseline and variant then see near-identical load, so a transient
    // landing mid-run lands on both runs instead of skewing one.
    private const int ExperimentRounds = 2;

    // The screen-effect experiments toggle a postprocess for a clean before/after on the same frame.
    private const int ScreenFxRounds = 3;

    // One-off experiment hooks. The base build runs with these off; a single measured change is then
    // toggled on a scratch branch.
    private Action _restore = () => {};

    private bool _cloudsOff;
    private int _dumpFrames;
    private bool _travel;
    private int _avgFrames;
    private double _lastPause;
    private double _avgMs;
    private double _avgGpu;
    private int _markerCount;
    private long _lastAlloc;
    private int _spikes;
    private int _spikeFrames;
    private double _spikeMax;

    private Node.ProcessModeEnum _suspectMode;

    private bool _flipOff;
    private double _flipGpu;
    private double _flipFrame;
    private int _flipFrames;
    private double _flipRun;
    private Vector3 _flipFrom;

    private AllocTally _allocTally;
    private ulong _allocFrom;

    private GcTimeline? _gcTimeline;
    private int _gcTimelines;
    private bool _gcCensus;
    private double _censusClock;
    private bool _censusBaseTaken;
    private HashSet<object> _censusKnown;
    private double _censusKnownAt;
    private int _censusDetails;
    private bool _gcTimelineWanted;
    private int _bisectGen0;
    private bool _bisectCounting;
    private ulong _lastTick;

    private bool _loadProfile;
    private double _loadClock;
    private double _loadWindow;
    private int _loadFrames;
    private double _loadFrame;
    private double _loadScripts;
    private double _loadPhys;
    private double _loadCpu;
    private double _loadGpu;
    private double _loadWorst;

    /// <summary>
    /// Exact, case-sensitive match among the user args Godot passes after the argument separator,
    /// so a form like "--perfprobe=1" does not count.
    /// </summary>
    public static bool Requested()
    {
        return Array.IndexOf(OS.GetCmdlineUserArgs(), "--perfprobe") >= 0;
    }

    public override void _Ready()
    {
        // Godot processes lower priority values first, so the maximum makes this node's per-frame
        // work run after every other node's in the tree.
        ProcessPriority = int.MaxValue;
        // Added as a child so it shares the probe's lifetime and is freed with it.
        AddChild(new FrameStart());
        // Without this the viewport's measured CPU/GPU render times stay unavailable from the
        // RenderingServer.
        RenderingServer.ViewportSetMeasureRenderTime(GetViewport().GetViewportRid(), true);
        // SceneTree emits PhysicsFrame just before physics processing on each tick, so the stamp
        // marks where the physics step begins; the handler is never unsubscribed.
        GetTree().PhysicsFrame += () =>
        {
            _physTickStart = Time.GetTicksUsec();
            _physTickSeen = true;
        };
    }

    // Physics phases: the physics server, interpolation and every physics-processing script type.
    private void BuildPhysicsPhases()
    {
        // Stops the 3D physics server from stepping while the phase runs and turns it back on
        // afterwards.
        _phases.Add(("PhysicsServer3D inactive",
            () => PhysicsServer3D.SetActive(false),
            () => PhysicsServer3D.SetActive(true)));

        // Captured at build time, then re-read when the phase disables, so restore returns
        // whatever mode the root had at that moment rather than at build time.
        var interpolation = GetTree().Root.PhysicsInterpolationMode;
        _phases.Add(("physics interpolation off (root)", () =>
        {
            interpolation = GetTree().Root.PhysicsInterpolationMode;
            GetTree().Root.PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off;
        }, () =>
        {
            GetTree().Root.PhysicsInterpolationMode = interpolation;
        }));

        var scripts = new Dictionary<string, List<Node>>();
        var counts = new Dictionary<string, int>();
        // Recursive search with owned false, so nodes added at runtime without an owner are
        // included too.
        foreach (var node in GetTree().Root.FindChildren("*", "", true, false))
        {
            // Counted only for the printed census; collision nodes get no toggle here.
            if (node is CollisionObject3D or CollisionShape3D)
            {
                var cls = node.GetClass();
                counts[cls] = counts.GetValueOrDefault(cls) + 1;
            }
            // Only types whose namespace starts with Zalteno are grouped; a null namespace counts
            // as no match. Grouping is by short type name, so same-named classes from different
            // namespaces share one list.
            if (node.IsPhysicsProcessing() && (node.GetType().Namespace?.StartsWith("Zalteno") ?? false))
            {
                var typeName = node.GetType().Name;
                if (!scripts.TryGetValue(typeName, out var list))
                    scripts[typeName] = list = new List<Node>();
                list.Add(node);
            }
        }

        GD.Print("PERF physics census: " + string.Join(", ",
            counts.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Key} x{kv.Value}")));

        // Only the 30 types with the most instances get a phase. Restore re-enables every listed
        // node, which holds because each was physics processing at census time. Nodes freed since
        // are skipped, and nodes created after the census are never touched.
        foreach (var (name, nodes) in scripts.OrderByDescending(kv => kv.Value.Count).Take(30))
        {
            _phases.Add(($"phys scripts: {name} x{nodes.Count}", () =>
            {
                foreach (var n in nodes)
                    if (IsInstanceValid(n))
                        n.SetPhysicsProcess(false);
            }, () =>
            {
                foreach (var n in nodes)
                    if (IsInstanceValid(n))
                        n.SetPhysicsProcess(true);
            }));
        }
    }

    private void BuildCpuPhases()
    {
        var scripts = new Dictionary<string, List<Node>>();
        var mixers = new List<AnimationMixer>();
        var particles = new List<GpuParticles3D>();
        var counts = new Dictionary<string, int>();
        foreach (var node in GetTree().Root.FindChildren("*", "", true, false))
        {
            // Leaves the probe's own nodes out of the census and the toggles, so its cost is
            // neither reported nor switched off.
            if (node is PerfProbe or FrameStart or Marker)
                continue;

            var cls = node.GetClass();
            counts[cls] = counts.GetValueOrDefault(cls) + 1;

            // Only active mixers and emitting particle systems are kept, which is what lets their
            // restore steps simply set the flag back to true.
            if (node is AnimationMixer { Active: true } mixer)
                mixers.Add(mixer);
            if (node is GpuParticles3D { Emitting: true } emitter)
                particles.Add(emitter);

            // A type qualifies if it has either per-frame or physics processing on, so unlike the
            // physics list this covers both.
            if ((node.IsProcessing() || node.IsPhysicsProcessing())
                && (node.GetType().Namespace?.StartsWith("Zalteno") ?? false))
            {
                var typeName = node.GetType().Name;
                if (!scripts.TryGetValue(typeName, out var list))
                    scripts[typeName] = list = new List<Node>();
                list.Add(node);
            }
        }

        GD.Print("PERF node census: " + string.Join(", ",
            counts.OrderByDescending(kv => kv.Value).Take(40).Select(kv => $"{kv.Key} x{kv.Value}")));
        GD.Print($"PERF script types processing: {scripts.Count}, instances {scripts.Values.Sum(l => l.Count)}");

        // Defaults to 70 types; a valid "--perfcpu=N" argument overrides it, the last valid one
        // wins, and a value that fails to parse is ignored.
        var limit = 70;
        foreach (var arg in OS.GetCmdlineUserArgs())
        {
            if (arg.StartsWith("--perfcpu=") && int.TryParse(arg["--perfcpu=".Length..], out var parsed))
                limit = parsed;
        }

        foreach (var (name, nodes) in scripts.OrderByDescending(kv => kv.Value.Count).Take(limit))
        {
            // Each node's own flags are saved at disable time, so a node that only had per-frame
            // processing gets only that back. The arrays are reused and overwritten on every
            // disable of this phase.
            var proc = new bool[nodes.Count];
            var phys = new bool[nodes.Count];
            _phases.Add(($"cpu: {name} x{nodes.Count}", () =>
            {
                for (var i = 0; i < nodes.Count; i++)
                {
                    if (!IsInstanceValid(nodes[i]))
                        continue;
                    proc[i] = nodes[i].IsProcessing();
                    phys[i] = nodes[i].IsPhysicsProcessing();
                    nodes[i].SetProcess(false);
                    nodes[i].SetPhysicsProcess(false);
                }
            }, () =>
            {
                for (var i = 0; i < nodes.Count; i++)
                {
                    if (!IsInstanceValid(nodes[i]))
                        continue;
                    nodes[i].SetProcess(proc[i]);
                    nodes[i].SetPhysicsProcess(phys[i]);
                }
            }));
        }

        if (mixers.Count > 0)
        {
            _phases.Add(($"cpu: AnimationMixer inactive x{mixers.Count}", () =>
            {
                foreach (var m in mixers)
                    if (IsInstanceValid(m))
                        m.Active = false;
            }, () =>
            {
                foreach (var m in mixers)
                    if (IsInstanceValid(m))
                        m.Active = true;
            }));
        }

        if (particles.Count > 0)
        {
            _phases.Add(($"cpu: GPU particles off x{particles.Count}", () =>
            {
                foreach (var p in particles)
                    if (IsInstanceValid(p))
                        p.Emitting = false;
            }, () =>
            {
                foreach (var p in particles)
                    if (IsInstanceValid(p))
                        p.Emitting = true;
            }));
        }

        // The same physics-server toggle as in the physics list, added here so the CPU run also
        // has it for comparison.
        _phases.Add(("cpu: PhysicsServer3D inactive",
            () => PhysicsServer3D.SetActive(false),
            () => PhysicsServer3D.SetActive(true)));
    }

    private void ScatterDrops()
    {
        // Does nothing unless "--dropscatter=" is given and there is an authoritative drop field,
        // a 3D camera and a world runtime. The count is parsed with int.Parse, so a non-integer
        // value throws.
        var spec = System.Array.Find(
            OS.GetCmdlineUserArgs(), a => a.StartsWith("--dropscatter="));
        if (spec is null || Zalteno.Core.World.Drops.DropField.Current is not { } field || !field.IsAuthority
            || GetViewport().GetCamera3D() is not { } cam || WorldRuntime.Current is not { } runtime)
            return;
        var count = int.Parse(spec["--dropscatter=".Length..], System.Globalization.CultureInfo.InvariantCulture);
        var items = new[] { "nails", "stone", "wood_log" };
        // Fixed seed, so each run places the same pattern relative to the camera.
        var rng = new RandomNumberGenerator { Seed = 4242 };
        var origin = cam.GlobalPosition;
        for (var i = 0; i < count; i++)
        {
            var a = (float)rng.RandfRange(0f, Mathf.Tau);
            // The square root of a uniform value spreads drops evenly by area over the ring from
            // radius 2 to 16. Example: Randf 0.25 gives 0.5·14+2 = 9.
            var r = (float)Mathf.Sqrt(rng.Randf()) * 14f + 2f;
            var x = (float)(origin.X + Mathf.Cos(a) * r);
            var z = (float)(origin.Z + Mathf.Sin(a) * r);
            // Spawned 0.4 above the terrain height at that x,z.
            var pos = new Vector3(x, runtime.Field.Height(x, z) + 0.4f, z);
            // Items cycle by index modulo 3; a count of 5 yields nails, stone, wood_log, nails,
            // stone.
            field.ServerSpawn(new Items.ItemStack(items[i % items.Length], 1), pos, Vector3.Zero, Vector3.Zero);
        }
        GD.Print($"PERF scattered {count} drops about ({origin.X:F0}, {origin.Z:F0})");
    }
}
