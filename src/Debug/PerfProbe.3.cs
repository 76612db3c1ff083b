/*
 * Measures where frame time and managed wrapper churn come from, with step methods that each take
 * one frame's delta. The census steps count Godot wrapper objects between gen-0 collections and
 * list the kinds newly created. The bisect and spike steps disable one node from _suspects per
 * window, print a figure, restore that node's saved process mode and move on, quitting the tree
 * after the last node. FlipStep toggles one phase in alternating windows. StartLoadProfile must
 * run before LoadStep so that marker slots and names exist; several steps share _clock, _lastTick
 * and the suspect cursor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Godot;
using Zalteno.Core.World;

namespace Zalteno.Core.Debug;

/// <summary>Performance triage probe.</summary>
public sealed partial class PerfProbe : Node
{
    /// <summary>
    /// Groups wrappers absent from known by a readable description and prints the 70 most frequent
    /// as creations per second, e.g. 45 new StringName "x" over 1.5 s prints 30/s.
    /// </summary>
    static void PrintNewWrappers(HashSet<object> known, double seconds)
    {
        var kinds = new System.Collections.Generic.Dictionary<string, int>();
        foreach (var w in Wrappers())
        {
            // CensusStep builds known with reference equality, so only objects not present at that
            // snapshot are counted.
            if (known.Contains(w)) continue;
            string description;
            // Describing a wrapper can throw; the catch keeps the type name plus the exception
            // name so one object does not end the report.
            try
            {
                // Dictionaries show at most six keys, and arrays show their count and element 0's
                // variant type, so wrappers of the same shape fold into one line.
                if (w is StringName sn) description = $"StringName \"{sn}\"";
                else if (w is NodePath np) description = $"NodePath \"{np}\"";
                else if (w is Godot.Collections.Dictionary d) description = "Dictionary {" + string.Join(",", d.Keys.Take(6).Select(k => k.ToString())) + "}";
                else if (w is Godot.Collections.Array a) description = $"Array[{a.Count}] of " + (a.Count > 0 ? a[0].VariantType + (a[0].VariantType == Variant.Type.Object ? ":" + a[0].AsGodotObject()?.GetType().Name : "") : "-");
                else if (w.GetType().Name == "Disposer") description = "Disposer " + DisposerType(w, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                else description = w.GetType().Name;
            }
            catch (Exception e) { description = w.GetType().Name + " (" + e.GetType().Name + ")"; }
            // GetValueOrDefault gives 0 for a new key, so the first sighting stores 1.
            kinds[description] = kinds.GetValueOrDefault(description) + 1;
        }
        foreach (var (description, n) in kinds.OrderByDescending(kv => kv.Value).Take(70))
            GD.Print(string.Create(CultureInfo.InvariantCulture, $"PERFNEW {n / seconds,7:F0}/s  {description}"));
    }
    /// <summary>
    /// Walks at most four levels. At each level it returns the first field whose name contains
    /// "type", casting integers to Variant.Type for the enum name; otherwise, or when that field is
    /// null, it descends into the first struct field. It returns "?" when the chain runs out.
    /// </summary>
    static string DisposerType(object disposer, BindingFlags inst)
    {
        object current = disposer;
        for (int depth = 0; depth < 4 && current != null; depth++)
        {
            var fields = current.GetType().GetFields(inst);
            var type = Array.Find(fields, f => f.Name.Contains("type", StringComparison.OrdinalIgnoreCase));
            if (type != null) { var v = type.GetValue(current); if (v != null) return v is int or uint or long ? ((Variant.Type)Convert.ToInt32(v)).ToString() : v.ToString() ?? "?"; }
            // GetValue on a struct field returns a boxed copy, which the next pass reads.
            current = Array.Find(fields, f => f.FieldType.IsValueType && !f.FieldType.IsPrimitive)?.GetValue(current);
        }
        return "?";
    }

    /// <summary>
    /// Drains every queued line on each call but prints only the 5th to 16th lines ever seen,
    /// because the post-increment tests old counter values 4 to 15.
    /// </summary>
    void TimelineStep()
    {
        _gcTimeline ??= new GcTimeline();
        while (_gcTimeline.Lines.TryDequeue(out var line))
            if (_gcTimelines++ is >= 4 and < 16) GD.Print("PERFGCT" + line);
    }
    /// <summary>
    /// Runs one cycle per gen-0 collection: base census at 0.3 s, a new-wrapper listing one second
    /// later in the first two cycles, a refresh every 0.2 s, and a growth report when the next
    /// collection arrives.
    /// </summary>
    void CensusStep(double delta)
    {
        int g = GC.CollectionCount(0);
        if (g != _censusGen0)
        {
            // Lists the types that grew by more than 20 (top 12) and the 8 largest live counts;
            // when a collection comes before the base is taken, nothing prints and the cycle
            // restarts.
            if (_censusBaseTaken)
                GD.Print($"PERFCENSUS over {_censusClock:F1} s: {string.Join(", ", _censusLatest
                    .Select(kv => (kv.Key, Delta: kv.Value - _censusBase.GetValueOrDefault(kv.Key))).Where(x => x.Delta > 20)
                    .OrderByDescending(x => x.Delta).Take(12).Select(x => $"{x.Key} +{x.Delta}"))} | live: {string.Join(", ", _censusLatest.OrderByDescending(kv => kv.Value).Take(8).Select(kv => $"{kv.Key} {kv.Value}"))}");
            _censusGen0 = g; _censusClock = 0; _censusBaseTaken = false; return;
        }
        double before = _censusClock; _censusClock += delta;
        if (!_censusBaseTaken && _censusClock > 0.3)
        {
            _censusBase = WrapperCensus();
            _censusLatest = _censusBase;
            _censusBaseTaken = true;
            // _censusDetails counts finished listings, so only the first two cycles snapshot every
            // live wrapper.
            _censusKnown = _censusDetails < 2 ? new HashSet<object>(Wrappers(), ReferenceEqualityComparer.Instance) : null;
            _censusKnownAt = _censusClock;
            return;
        }
        if (_censusKnown != null && _censusClock - _censusKnownAt > 1.0)
        {
            PrintNewWrappers(_censusKnown, _censusClock - _censusKnownAt);
            _censusKnown = null;
            _censusDetails++;
            return;
        }
        // Buckets the clock into 0.2 s slots and refreshes only when a slot boundary is crossed,
        // e.g. 0.38 to 0.41 moves from slot 1 to slot 2.
        if (_censusBaseTaken && (int)(_censusClock / 0.2) != (int)(before / 0.2)) _censusLatest = WrapperCensus();
    }

    /// <summary>
    /// Waits 0.25 s, takes a census, then compares 0.6 s later; a gen-0 collection in between
    /// discards the window and starts over without advancing the suspect.
    /// </summary>
    void CensusBisectStep(double delta)
    {
        _clock += delta;
        if (!_bisectCounting)
        {
            if (_clock < 0.25) return;
            _bisectFrom = WrapperCensus();
            _bisectGen0 = GC.CollectionCount(0);
            _bisectCounting = true;
            _clock = 0;
            return;
        }
        if (_clock < 0.6) return;
        if (GC.CollectionCount(0) != _bisectGen0)
        {
            _bisectCounting = false;
            _clock = 0;
            return;
        }
        var now = WrapperCensus();
        // Growth per type divided by elapsed time, e.g. 30 more StringName over 0.6 s gives 50/s.
        double Rate(string type) => (now.GetValueOrDefault(type) - _bisectFrom.GetValueOrDefault(type)) / _clock;
        double total = (now.Values.Sum() - _bisectFrom.Values.Sum()) / _clock;
        // _suspect starts below zero on the first report, which is the baseline with nothing
        // disabled.
        string suspected = _suspect >= 0 ? $"{_suspects[_suspect].GetPath()} [{_suspects[_suspect].GetType().Name}]" : "(nothing suspended)";
        GD.Print(string.Create(CultureInfo.InvariantCulture, $"PERFWRAP total {total,6:F0}/s StringName {Rate("StringName"),5:F0} Disposer {Rate("Disposer"),5:F0} Dictionary {Rate("Dictionary"),5:F0} NodePath {Rate("NodePath"),5:F0} Array {Rate("Array"),5:F0} — {suspected}"));
        // The suspect may have been freed meanwhile, so its mode is restored only if it is still
        // valid.
        if (_suspect >= 0 && GodotObject.IsInstanceValid(_suspects[_suspect])) _suspects[_suspect].ProcessMode = _suspectMode;
        // Skips freed nodes, probes, FrameStart nodes and ancestors of this probe, so the probe
        // itself keeps running.
        _suspect++;
        while (_suspect < _suspects.Count && (!GodotObject.IsInstanceValid(_suspects[_suspect]) || _suspects[_suspect] is PerfProbe || _suspects[_suspect] is FrameStart || _suspects[_suspect].IsAncestorOf(this))) _suspect++;
        if (_suspect >= _suspects.Count) { GD.Print("PERF probe done"); GetTree().Quit(0); return; }
        // The mode is saved before disabling so the next report can restore it.
        _suspectMode = _suspects[_suspect].ProcessMode;
        _suspects[_suspect].ProcessMode = Node.ProcessModeEnum.Disabled;
        _bisectCounting = false;
        _clock = 0;
    }
    /// <summary>
    /// Every 1.2 s it prints mean GPU and frame time for the window, ignoring the first 0.3 s after
    /// each toggle, then flips the phase; speed is camera distance moved per second.
    /// </summary>
    void FlipStep(double delta)
    {
        _clock += delta; _flipRun += delta;
        ulong now = Time.GetTicksUsec();
        if (_clock > 0.3)
        {
            _flipFrames++;
            _flipGpu += RenderingServer.ViewportGetMeasuredRenderTimeGpu(GetViewport().GetViewportRid());
            // Microseconds to milliseconds, e.g. 16667 µs gives 16.667 ms.
            _flipFrame += (now - _lastTick) / 1000.0;
        }
        // Updated every frame, even during the settle time, so each counted frame measures a
        // single frame gap.
        _lastTick = now;
        if (_clock < 1.2) return;
        var pos = GetViewport().GetCamera3D()?.GlobalPosition ?? Vector3.Zero;
        if (_flipFrames > 0) GD.Print(string.Create(CultureInfo.InvariantCulture, $"PERFFLIP t={_flipRun:0.0} state={(_flipOff ? "off" : "on")} gpu={_flipGpu / _flipFrames:0.000} frame={_flipFrame / _flipFrames:0.000} speed={pos.DistanceTo(_flipFrom) / _clock:0.0} y={pos.Y:0}"));
        _flipFrom = pos;
        _flipOff = !_flipOff;
        // Item2 runs on entering the off state and Item3 on entering on; the printed state is the
        // one that held during the window.
        if (_flipOff) _phases[_flip].Item2(); else _phases[_flip].Item3();
        _clock = 0; _flipFrames = 0; _flipGpu = 0; _flipFrame = 0;
    }
    /// <summary>
    /// Uses 2.3 s windows with the first 0.3 s ignored, counts frames over 6 ms, and rotates
    /// suspects as the bisect step does.
    /// </summary>
    void SpikeStep(double delta)
    {
        _clock += delta;
        if (_clock > 0.3)
        {
            // Covers only the time from FrameStart's tick up to this call, not the whole frame.
            double frame = (Time.GetTicksUsec() - FrameStart.Tick) / 1000.0;
            _spikeFrames++; _spikeMax = Math.Max(_spikeMax, frame);
            if (frame > 6.0) _spikes++;
        }
        if (_clock < 2.3) return;
        string suspected = _suspect < 0 ? "(nothing suspended)" : $"{_suspects[_suspect].GetPath()} [{_suspects[_suspect].GetType().Name}]";
        GD.Print($"PERFS {_spikes,3} spikes /{_spikeFrames,4} frames, max {_spikeMax,5:F1} ms — {suspected}");
        if (_suspect >= 0 && GodotObject.IsInstanceValid(_suspects[_suspect])) _suspects[_suspect].ProcessMode = _suspectMode;
        _suspect++;
        while (_suspect < _suspects.Count && (!GodotObject.IsInstanceValid(_suspects[_suspect]) || ReferenceEquals(_suspects[_suspect], this) || _suspects[_suspect] is PerfProbe || _suspects[_suspect] is FrameStart || _suspects[_suspect].IsAncestorOf(this))) _suspect++;
        if (_suspect >= _suspects.Count) { GD.Print("PERF probe done"); GetTree().Quit(0); return; }
        _suspectMode = _suspects[_suspect].ProcessMode;
        _suspects[_suspect].ProcessMode = Node.ProcessModeEnum.Disabled;
        _clock = 0; _spikes = 0; _spikeFrames = 0; _spikeMax = 0;
    }

    /// <summary>
    /// When first is set, the marker is moved to index 0 of the parent.
    /// </summary>
    void AddMarker(int slot, int priority, Node parent, bool first)
    {
        var m = new Marker { Slot = slot, ProcessPriority = priority, Name = $"PerfMarker{slot}", ProcessMode = Node.ProcessModeEnum.Always };
        parent.AddChild(m);
        if (first) parent.MoveChild(m, 0);
    }
    /// <summary>
    /// Recursive search with owned set to false, so nodes without a scene owner are also found.
    /// </summary>
    static Node FindNode(Node root, string name) => root.FindChild(name, true, false);

    // Full-frame profile of the real game: a marker before every project node, ranked by total milliseconds.
    void StartLoadProfile()
    {
        _loadProfile = true;
        var world = WorldRuntime.Current;
        var root = GetTree().Root;
        _markerNames.Clear();
        int slot = 0;
        // Inserts the marker at the kid's index, which places it just before the kid in tree
        // order; slot k pairs with _markerNames[k].
        void Before(Node parent, Node kid)
        {
            var m = new Marker { Slot = slot, Name = $"PerfMarker{slot}", ProcessMode = Node.ProcessModeEnum.Always };
            parent.AddChild(m);
            parent.MoveChild(m, kid.GetIndex());
            _markerNames.Add(kid.GetPath().ToString().Replace("/root/", ""));
            slot++;
        }
        // GetChildren returns a new array, so markers added during the loop are not revisited.
        foreach (var kid in root.GetChildren()) Before(root, kid);
        var scene = world.GetParent();
        // This level is skipped when the world sits directly under root, whose children were
        // already marked.
        if (scene != null && scene != root) foreach (var kid in scene.GetChildren()) Before(scene, kid);
        foreach (var kid in world.GetChildren()) Before(world, kid);
        _markerCount = slot;
        _lastTick = Time.GetTicksUsec();
        // Enables render-time measurement so the viewport timing queries in LoadStep report
        // values.
        RenderingServer.ViewportSetMeasureRenderTime(GetViewport().GetViewportRid(), true);
        GD.Print($"PERFLOAD start: {slot} markers");
    }

    /// <summary>
    /// Adds each frame to totals over 0.5 s windows, then prints averages and the six costliest
    /// segments; it quits once more than 3 s have passed since the player's release, checked at
    /// window ends.
    /// </summary>
    void LoadStep(double delta)
    {
        ulong now = Time.GetTicksUsec();
        double frame = (now - _lastTick) / 1000.0;
        _lastTick = now;
        _loadClock += delta; _loadWindow += delta;
        // Each segment between two markers is charged to the node that follows the earlier marker.
        ulong prev = FrameStart.Tick; int prevSlot = -1;
        // Uses only markers that ticked this frame, in time order, e.g. start 1000 µs, marker 3 at
        // 1400, marker 0 at 1900, now 2500: segments 0, 4 and 1 gain 0.4, 0.5 and 0.6 ms.
        foreach (int ticked in Enumerable.Range(0, _markerCount).Where(k => Marker.Ticks[k] >= FrameStart.Tick).OrderBy(k => Marker.Ticks[k]))
        {
            // Index 0 is frame start to first marker; index k+1 belongs to the node after marker
            // k, hence _markerNames[i - 1] below.
            _segSum[prevSlot + 1] += (Marker.Ticks[ticked] - prev) / 1000.0;
            prev = Marker.Ticks[ticked]; prevSlot = ticked;
        }
        _segSum[prevSlot + 1] += (now - prev) / 1000.0;
        var rid = GetViewport().GetViewportRid();
        _loadFrames++; _loadFrame += frame; _loadWorst = Math.Max(_loadWorst, frame);
        _loadScripts += (now - FrameStart.Tick) / 1000.0;
        _loadPhys += Performance.GetMonitor(Performance.Monitor.TimePhysicsProcess) * 1000.0;
        _loadCpu += RenderingServer.ViewportGetMeasuredRenderTimeCpu(rid);
        _loadGpu += RenderingServer.ViewportGetMeasuredRenderTimeGpu(rid);
        // A negative _loadAfterRelease means release has not yet been seen, so the message prints
        // once.
        if (WorldRuntime.Current?.IsPlayerReleased == true && _loadAfterRelease < 0)
        { GD.Print($"PERFLOAD released at {_loadClock:F2}s"); _loadAfterRelease = 0; }
        else if (_loadAfterRelease >= 0) _loadAfterRelease += delta;
        if (_loadWindow < 0.5) return;
        int n = _loadFrames;
        // Frame time left after scripts, physics and render CPU; GPU time is not subtracted.
        double other = (_loadFrame - _loadScripts - _loadPhys - _loadCpu) / n;
        var top = Enumerable.Range(0, _markerCount + 1).OrderByDescending(i => _segSum[i]).Take(6)
            .Select(i => $"{(i == 0 ? "(frame start)" : _markerNames[i - 1])}={_segSum[i] / n:F1}");
        GD.Print(string.Create(CultureInfo.InvariantCulture, $"PERFLOAD t={_loadClock:F1} fps={n / _loadWindow:F0} frame={_loadFrame / n:F1} worst={_loadWorst:F0} scripts={_loadScripts / n:F1} " +
            $"phys={_loadPhys / n:F1} renderCpu={_loadCpu / n:F1} gpu={_loadGpu / n:F1} other={other:F1} | {string.Join(" ", top)}"));
        Array.Clear(_segSum);
        _loadWindow = 0; _loadFrames = 0; _loadFrame = _loadScripts = _loadPhys = _loadCpu = _loadGpu = _loadWorst = 0;
        if (_loadAfterRelease > 3.0) { GD.Print("PERF probe done"); GetTree().Quit(0); }
    }

    /// <summary>
    /// Resets to phase 0 with a fresh baseline step, an empty sample and a zero clock.
    /// </summary>
    void Advance()
    {
        _phase = 0; _baselineStep = true; _sample = default; _clock = 0;
    }
}
