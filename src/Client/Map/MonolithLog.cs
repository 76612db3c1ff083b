/*
 * Tracks which monoliths this client's body has come within 3 km of, holding their packed ids in a
 * set and saving them as a JSON array of strings. _Ready publishes the node as Current and loads
 * any saved list. _Process then sweeps every 2 seconds, and once a sweep adds something new it
 * schedules a save. _ExitTree writes out pending changes and clears Current only if it still
 * points at this node.
 */
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Net;
using Zalteno.Core.World;
using Zalteno.Core.World.Landmarks;

namespace Zalteno.Core.Client.Map;

/// <summary>
/// The monoliths this client's body has come near, kept as a JSON list in
/// the file at <see cref="Path"/>.
/// </summary>
public sealed partial class MonolithLog : Node
{
    public const string NodeName = "MonolithLog";

    public required string Path { get; init; }
    public required GameClient Client { get; init; }

    /// <summary>
    /// Set in _Ready, so the most recently readied log wins; _ExitTree leaves it alone if another
    /// log has since taken over.
    /// </summary>
    public static MonolithLog? Current { get; private set; }

    private const double SweepInterval = 2.0;
    private const double SaveInterval = 5.0;

    private readonly HashSet<long> _sighted = new();
    private double _sweepTimer;
    private double _saveTimer;
    private bool _dirty;

    /// <summary>The sweep's scratch, reused every tick.</summary>
    private readonly List<MonolithPlacement> _scratch = new();

    public int Count => _sighted.Count;
    public bool IsSighted(MonolithId id) => _sighted.Contains(id.Packed);

    public IEnumerable<MonolithId> Sighted
    {
        // Ids are rebuilt from their packed form on each enumeration, in the set's order, which is
        // not sorted.
        get { foreach (long packed in _sighted) yield return new MonolithId(packed); }
    }

    public override void _Ready()
    {
        Current = this;
        Load();
    }

    public override void _ExitTree()
    {
        Flush();
        if (Current == this) Current = null;
    }

    public override void _Process(double delta)
    {
        _sweepTimer -= delta;
        // The sweep timer starts at zero, so the first frame sweeps at once.
        if (_sweepTimer <= 0) { _sweepTimer = SweepInterval; Sweep(); }
        if (!_dirty) return;
        _saveTimer -= delta;
        // Each new sighting resets the save timer to 5 s, so a run of sightings saves 5 s after
        // the last one rather than the first.
        if (_saveTimer <= 0) Flush();
    }

    /// <summary>Your body, against the world's monoliths: anything within
    /// 3 km you haven't been near before becomes yours.</summary>
    private void Sweep()
    {
        PlayerController? body = Client.Body;
        if (body == null || !GodotObject.IsInstanceValid(body)) return;
        WorldRuntime? world = WorldRuntime.Current;
        if (world == null) return;

        Vector3 at = body.GlobalPosition;
        _scratch.Clear();
        MonolithSites.Near(world.Field, at.X, at.Z, 3000f, world.HeightAt, _scratch);
        foreach (MonolithPlacement m in _scratch)
        {
            // Ids loaded from the file are already in the set, so the stat is recorded once per
            // monolith, not once per session.
            if (!_sighted.Add(m.Id.Packed)) continue; // already yours
            _dirty = true;
            _saveTimer = SaveInterval;
            Zalteno.Core.Stats.CharacterStatsTracker.Current?.RecordMonolithAttuned();
            GD.Print($"[monoliths] sighted {m.Id} at {m.Position.X:0}, {m.Position.Z:0} " +
                     $"({at.DistanceTo(m.Position) / 1000f:0.0} km off)");
        }
    }

    public void Flush()
    {
        if (!_dirty) return;
        _dirty = false;
        _saveTimer = SaveInterval;
        if (!UserPaths.Ensure(Path.GetBaseDir())) return;

        var ids = new Godot.Collections.Array();
        // i64 round-trips through JSON as a string (a double loses the low
        // bits above 2^53)
        foreach (long packed in _sighted) ids.Add(packed.ToString());
        using FileAccess? f = FileAccess.Open(Path, FileAccess.ModeFlags.Write);
        if (f == null) { GD.PrintErr($"[monoliths] cannot write {Path}: {FileAccess.GetOpenError()}"); return; }
        f.StoreString(Json.Stringify(ids));
    }

    private void Load()
    {
        if (!FileAccess.FileExists(Path)) return;
        using FileAccess? f = FileAccess.Open(Path, FileAccess.ModeFlags.Read);
        if (f == null) { GD.PrintErr($"[monoliths] cannot read {Path}: {FileAccess.GetOpenError()}"); return; }
        Variant parsed = Json.ParseString(f.GetAsText());
        // Content that is not an array is ignored, as is any entry that does not parse as a long;
        // for example "42" loads as 42.
        if (parsed.AsGodotArray() is not { } ids) return;
        foreach (Variant v in ids)
            if (long.TryParse(v.AsString(), out long packed)) _sighted.Add(packed);
    }
}
