using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Foliage
{

public sealed partial class TreeColliders : Node3D
{
    [Export] public float Radius { get; set; } = 40f;
    [Export] public float UpdateMoveThreshold { get; set; } = 8f;
    [Export] public long BuildBudgetUsec { get; set; } = 800;

    public const string NodeName = "TreeColliders";
    /// <summary>
    /// Physics layer 8.
    /// </summary>
    public const uint TreeLayer = 1U << 7;

    readonly Dictionary<long, TreeTrunk> _trunks = new();
    readonly List<TreePlacement> _pending = new();
    readonly HashSet<long> _wanted = new();
    readonly List<long> _scratch = new();

    TerrainSurface _surface;
    CancellationTokenSource _cancellation = new();
    List<TreePlacement> _completed;
    volatile bool _running;
    /// <summary>
    /// Starts far from any real position, so the first frame counts as a move.
    /// </summary>
    Vector2 _lastLayoutAt = new(float.MaxValue, float.MaxValue);
    bool _dirty = true;
    bool _stale;

    public Node3D Target { get; set; }
    public int TrunkCount => _trunks.Count;
    public IReadOnlyCollection<TreeTrunk> Standing => _trunks.Values;

    /// <summary>The physical body for one tree, or null if it is not standing. A
    /// hit resolves against it, so what is struck is what is felled — same
    /// record, so they cannot disagree.</summary>
    public TreeTrunk Find(TreeId id) => _trunks.TryGetValue(id.Packed, out var trunk) ? trunk : null;
    // Until the ring has been gathered once the streamer has stood up no
    // colliders, so the player must not start: it would fall through a floor
    // built later.
    public bool IsReady { get; private set; }

    /// <summary>Drop one tree's collider and anything still queued for it — a
    /// fresh stump where a trunk stood is not solid, so the player walks out of
    /// the ground instead of balancing on its base.</summary>
    public void Remove(TreeId id)
    {
        if (_trunks.Remove(id.Packed, out var trunk))
        {
            // Detached now so it stops colliding this frame; QueueFree only frees it later.
            trunk.GetParent()?.RemoveChild(trunk);
            trunk.QueueFree();
        }
        for (int i = _pending.Count - 1; i >= 0; i--)
        {
            if (_pending[i].Id == id) _pending.RemoveAt(i);
        }
    }

    public void Bind(TerrainSurface surface)
    {
        _surface = surface;
        _dirty = true;
    }

    public override void _EnterTree()
    {
        FellField.CellsChanged += OnCellsChanged;
    }

    void OnCellsChanged(IReadOnlyList<TreeId> cells)
    {
        foreach (var id in cells) Remove(id);
        _dirty = true;
        // Anything already gathering was gathered against a ledger that is now
        // out of date, so its answer must not stand.
        if (_running || Volatile.Read(ref _completed) != null) _stale = true;
    }

    public override void _ExitTree()
    {
        FellField.CellsChanged -= OnCellsChanged;
        _cancellation.Cancel();
        _cancellation.Dispose();
        // A fresh source lets the node dispatch again after re-entering the tree; any pass already
        // running keeps the cancelled token.
        _cancellation = new CancellationTokenSource();
    }

    public override void _Process(double delta)
    {
        if (_surface == null || Target == null || !GodotObject.IsInstanceValid(Target)) return;

        Vector3 p = Target.GlobalPosition;
        var focus = new Vector2(p.X, p.Z);

        // Only one pass runs at a time; a move during a pass is picked up once it finishes.
        if (!_running && (_dirty || focus.DistanceTo(_lastLayoutAt) >= UpdateMoveThreshold))
        {
            _dirty = false;
            _lastLayoutAt = focus;
            Dispatch(focus);
        }

        Collect();
        Build();
    }

    // Trees are placed per 5 m cell, so the working set has to be gathered
    // walking cells.
    void Dispatch(Vector2 focus)
    {
        // Everything the worker needs is read here on the main thread, so the background pass
        // never touches this node's fields.
        var surface = _surface;
        float radius = Radius;
        var token = _cancellation.Token;
        // With no fell field, every tree counts as standing.
        var ledger = FellField.Current?.Ledger ?? TreeLedger.Empty;
        _running = true;

        Task.Run(() =>
        {
            var into = new List<TreePlacement>();
            try
            {
                if (!token.IsCancellationRequested) Collect(surface, focus, radius, into, ledger);
            }
            catch (Exception e)
            {
                GD.PushError($"[trees] collider pass failed: {e}");
            }
            finally
            {
                // The result is published before _running is cleared, so OnCellsChanged always
                // sees either a pass in flight or a result waiting, and can mark it stale.
                Interlocked.Exchange(ref _completed, into);
                _running = false;
            }
        });
    }

    static void Collect(TerrainSurface surface, Vector2 focus, float radius, List<TreePlacement> into, TreeLedger ledger)
    {
        Span<float> scratch = stackalloc float[15];
        // Cells are 5 m, so a 40 m radius spans 8 cells each way: a 17 by 17 grid of 289 cells,
        // trimmed to the circle below.
        int span = Mathf.CeilToInt(radius / 5f);
        var center = TreeIndex.CellOf(focus.X, focus.Y);
        float r2 = radius * radius;
        for (int cz = -span; cz <= span; cz++)
        for (int cx = -span; cx <= span; cx++)
        {
            var id = new TreeId(center.Cx + cx, center.Cz + cz);
            if (!TreeIndex.At(surface, id, 1f, scratch, out var placement, ledger)) continue;

            float dx = placement.Position.X - focus.X, dz = placement.Position.Z - focus.Y;
            if (dx * dx + dz * dz > r2) continue;
            into.Add(placement);
        }
    }

    void Collect()
    {
        var completed = Interlocked.Exchange(ref _completed, null);
        if (completed == null) return;

        // A result gathered against an outdated ledger is dropped whole and a fresh pass goes out
        // next frame; IsReady stays as it was until a current result arrives.
        if (_stale)
        {
            _stale = false;
            _dirty = true;
            return;
        }

        _wanted.Clear();
        // Queued builds are replaced by the new result, so trees that left the ring are never
        // built.
        _pending.Clear();
        foreach (var p in completed)
        {
            _wanted.Add(p.Id.Packed);
            if (!_trunks.ContainsKey(p.Id.Packed)) _pending.Add(p);
        }

        // Keys are copied out first because the dictionary cannot change while it is being
        // enumerated.
        _scratch.Clear();
        foreach (long key in _trunks.Keys)
            if (!_wanted.Contains(key)) _scratch.Add(key);
        foreach (long key in _scratch)
        {
            _trunks[key].QueueFree();
            _trunks.Remove(key);
        }

        IsReady = true;
    }

    /// <summary>Adds whatever fits in this frame's budget, between frames so a
    /// move does not stall the one that triggered it. A move just redispatches
    /// and reconciles.</summary>
    void Build()
    {
        if (_pending.Count == 0) return;
        ulong start = Time.GetTicksUsec();
        while (_pending.Count > 0)
        {
            var p = _pending[^1];
            _pending.RemoveAt(_pending.Count - 1);
            // A trunk may have been built since this placement was queued, so duplicates are
            // skipped rather than replaced.
            if (_trunks.ContainsKey(p.Id.Packed)) continue;

            var trunk = TreeTrunk.Create(p);
            _trunks[p.Id.Packed] = trunk;
            AddChild(trunk);

            // The budget is checked after each build, so every frame adds at least one trunk even
            // with a tiny budget, and may overrun it by one trunk's cost.
            if (Time.GetTicksUsec() - start >= (ulong)BuildBudgetUsec) return;
        }
    }
}

}
