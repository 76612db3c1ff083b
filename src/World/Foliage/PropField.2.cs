using Godot;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Zalteno.Core.App;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// Placed vegetation around a target — clump grass, wildflowers, toadstools, blades. One
/// <see cref="PropTile"/> per grid cell gets its instances scattered on a background thread by
/// <see cref="PropScatter"/> and uploaded in a frame budget, so a chunk streaming in near the
/// player never hitches a frame.
/// </summary>
public sealed partial class PropField : Node3D
{
    /// <summary>Node name the surface resolver looks for under the scene's model container.</summary>
    public const string NodeName = "Props";

    /// <summary>Side of one grid cell in metres.</summary>
    [Export] public float TileSize { get; set; } = 64f;

    /// <summary>Streaming radius around the target, metres.</summary>
    [Export] public float Radius { get; set; } = 128f;

    /// <summary>Minimum target movement before the layout is recomputed, metres.</summary>
    [Export] public float UpdateMoveThreshold { get; set; } = 12f;

    /// <summary>Per-frame wall-clock budget for applying finished tiles to their nodes, in µs.</summary>
    [Export] public long UploadBudgetUsec { get; set; } = 2500;

    public Node3D Target { get; set; }

    // Cell coord → tile. One dictionary rather than cells-plus-tiles so "is this cell loaded" and
    // "drop it" can never disagree about which objects exist.
    private readonly Dictionary<Vector2I, PropTile> _tiles = new();
    private readonly HashSet<Vector2I> _desired = new();
    private readonly HashSet<Vector2I> _inFlight = new();
    private readonly List<(Vector2I Coord, float Distance)> _queue = new();
    private readonly ConcurrentQueue<Result> _completed = new();
    private readonly List<Vector2I> _scratch = new();

    private CancellationTokenSource _cancellation = new();

    private int _maxJobs = 1;
    private int _runningJobs;
    private float _quality = 1f;

    private TerrainSurface _surface;
    /// <summary>
    /// Starts far away so the first tick always lays out, even without _dirty.
    /// </summary>
    private Vector2 _lastLayoutAt = new(float.MaxValue, float.MaxValue);
    private bool _dirty = true;
    private string _appliedQuality = string.Empty;

    private sealed class Result
    {
        public required Vector2I Coord { get; init; }
        public required PropTileData Data { get; init; }
        public string Error { get; init; }
    }

    /// <summary>Loaded cells.</summary>
    public int TileCount => _tiles.Count;

    public int InstanceCount
    {
        get
        {
            var n = 0;
            foreach (var tile in _tiles.Values) n += tile.InstanceCount;
            return n;
        }
    }

    /// <summary>Nothing left to place: every cell in range has its props in the scene.</summary>
    public bool IsSettled => _queue.Count == 0 && _inFlight.Count == 0 && _completed.IsEmpty;

    public void Bind(TerrainSurface surface)
    {
        _surface = surface;
        _dirty = true;
    }

    public override void _Ready()
    {
        // Leaves two cores for the main and render threads, but never fewer than one worker.
        _maxJobs = Math.Max(1, Environment.ProcessorCount - 2);
        _quality = QualityDensity(GameSettings.GrassQuality);
    }

    public override void _EnterTree()
    {
        _appliedQuality = GameSettings.GrassQuality;
        GameSettings.OnSettingsChanged += RebuildOnQualityChange;
    }

    private void RebuildOnQualityChange()
    {
        if (GameSettings.GrassQuality == _appliedQuality) return;
        _appliedQuality = GameSettings.GrassQuality;

        // An empty keep set frees every tile; _dirty then forces a fresh layout with the new
        // density on the next tick.
        DropAllExcept(new HashSet<Vector2I>());
        _dirty = true;
    }

    public override void _ExitTree()
    {
        GameSettings.OnSettingsChanged -= RebuildOnQualityChange;

        // Any scatter still on a worker thread finishes into a queue nothing reads; `_surface` is
        // about to go away, so cancel them rather than let them probe a heightmap nobody owns.
        _cancellation.Cancel();
        _cancellation.Dispose();
        // A fresh source lets a later re-entry into the tree start jobs that are not already
        // cancelled.
        _cancellation = new CancellationTokenSource();
    }

    public override void _Process(double delta)
    {
        if (_surface == null || Target == null || !GodotObject.IsInstanceValid(Target)) return;

        // An escaped exception here would re-fire every frame for the rest of the session.
        try
        {
            Tick();
        }
        catch (Exception ex)
        {
            GD.Print($"[props] tick failed, disabling: {ex}");
            // With no surface, _Process returns early from then on, so the field stays off until
            // Bind is called again.
            _surface = null;
        }
    }

    private void Tick()
    {
        var pos = Target.GlobalPosition;
        var focus = new Vector2(pos.X, pos.Z);

        if (_dirty || focus.DistanceTo(_lastLayoutAt) >= UpdateMoveThreshold)
        {
            _dirty = false;
            _lastLayoutAt = focus;
            _quality = QualityDensity(GameSettings.GrassQuality);
            Relayout(focus);
        }

        Dispatch();
        Upload();
    }

    /// <summary>
    /// A cell's ground changed underneath it. Re-scatter the loaded, still desired cells whose
    /// bounds cross the touched area.
    /// </summary>
    public void Invalidate(Rect2 area)
    {
        foreach (var (coord, tile) in _tiles)
            if (tile.Area.Intersects(area) && _desired.Contains(coord)) Enqueue(coord, 0f);
    }

    private void Relayout(Vector2 focus)
    {
        _desired.Clear();

        // Off: no cell is desired, so `DropAllExcept` below frees everything and nothing is queued.
        if (_quality <= 0f)
        {
            DropAllExcept(_desired);
            return;
        }

        // One extra ring beyond the radius; cells farther than Radius are rejected below. Example:
        // Radius 128 and TileSize 64 give reach 3, a 7×7 scan.
        var reach = Mathf.CeilToInt(Radius / TileSize) + 1;
        var centre = new Vector2I(Mathf.FloorToInt(focus.X / TileSize), Mathf.FloorToInt(focus.Y / TileSize));

        for (var dz = -reach; dz <= reach; dz++)
        for (var dx = -reach; dx <= reach; dx++)
        {
            var coord = new Vector2I(centre.X + dx, centre.Y + dz);
            var rect = RectOf(coord);
            var distance = DistanceToRect(focus, rect);
            // Distance is to the nearest edge of the cell, so a cell partly inside the radius is
            // kept, and a cell containing the focus has distance 0.
            if (distance >= Radius) continue;

            _desired.Add(coord);

            // Existing tiles keep their props; only new cells get a node and a scatter job.
            if (_tiles.ContainsKey(coord)) continue;

            var tile = new PropTile();
            tile.Configure(coord, rect);
            _tiles[coord] = tile;
            AddChild(tile);
            Enqueue(coord, distance);
        }

        DropAllExcept(_desired);
    }

    private void DropAllExcept(HashSet<Vector2I> keep)
    {
        _scratch.Clear();
        foreach (var coord in _tiles.Keys)
            if (!keep.Contains(coord)) _scratch.Add(coord);

        foreach (var coord in _scratch)
        {
            _tiles[coord].QueueFree();
            _tiles.Remove(coord);
        }
    }

    private void Enqueue(Vector2I coord, float distance)
    {
        // A cell already on a worker thread is not queued again; its current build finishes and is
        // applied if the cell is still desired.
        if (_inFlight.Contains(coord)) return;
        for (var i = 0; i < _queue.Count; i++)
            if (_queue[i].Coord == coord) { _queue[i] = (coord, distance); return; }
        _queue.Add((coord, distance));
    }

    private void Dispatch()
    {
        if (_queue.Count == 0) return;
        _queue.Sort((a, b) => a.Distance.CompareTo(b.Distance));

        // Captured into locals so the worker never reads fields the main thread may replace, such
        // as the token source swapped in _ExitTree.
        var surface = _surface;
        var token = _cancellation.Token;

        while (_queue.Count > 0 && _runningJobs < _maxJobs)
        {
            var (coord, _) = _queue[0];
            _queue.RemoveAt(0);
            // A cell dropped since it was queued has no tile left to fill, so it is skipped
            // without starting a job.
            if (!_tiles.ContainsKey(coord)) continue;

            var area = RectOf(coord);
            // Copied per job so a later quality change does not alter a scatter already running.
            var quality = _quality;

            _inFlight.Add(coord);
            Interlocked.Increment(ref _runningJobs);

            Task.Run(() =>
            {
                PropTileData built = null;
                string error = null;
                try
                {
                    if (!token.IsCancellationRequested) built = PropScatter.Build(surface, area, quality);
                }
                catch (Exception ex)
                {
                    error = ex.ToString();
                }
                finally
                {
                    // Every job posts exactly one result, even on cancel or failure, so Upload
                    // always clears the cell from _inFlight and IsSettled can become true.
                    _completed.Enqueue(new Result { Coord = coord, Data = built ?? PropTileData.Empty, Error = error });
                    // Decremented after the enqueue, so a freed slot never appears before its
                    // result can be read.
                    Interlocked.Decrement(ref _runningJobs);
                }
            });
        }
    }

    private void Upload()
    {
        var deadline = Time.GetTicksUsec() + (ulong)UploadBudgetUsec;

        while (_completed.TryDequeue(out var result))
        {
            // Removed before the budget check so a dequeued result never leaves its cell stuck in
            // flight.
            _inFlight.Remove(result.Coord);

            if (result.Error != null)
                GD.PushError($"[props] tile {result.Coord} scatter failed: {result.Error}");

            // A result can outlive its cell; applying only to a loaded and still desired tile
            // discards builds for cells dropped meanwhile.
            if (_tiles.TryGetValue(result.Coord, out var tile) && _desired.Contains(result.Coord))
            {
                tile.Apply(result.Data);
                tile.Visible = true;
            }

            // Checked after applying, so at least one tile lands per frame even when the budget is
            // smaller than one Apply.
            if (Time.GetTicksUsec() >= deadline) break;
        }
    }

    private Rect2 RectOf(Vector2I coord) =>
        new(coord.X * TileSize, coord.Y * TileSize, TileSize, TileSize);

    /// <summary>
    /// Scatter density multiplier for a quality setting. Unknown values read as full density.
    /// </summary>
    private static float QualityDensity(string quality) => quality.ToLowerInvariant() switch
    {
        "off" => 0f,
        "low" => 0.5f,
        "medium" or "med" => 0.78f,
        _ => 1f,
    };

    private static float DistanceToRect(Vector2 point, Rect2 rect)
    {
        // Each axis gap is zero when the point lies within that span of the rectangle. Example:
        // point (70, 10) against cell (0, 0, 64, 64) gives dx 6, dy 0, distance 6.
        var dx = Math.Max(Math.Max(rect.Position.X - point.X, 0f), point.X - rect.End.X);
        var dy = Math.Max(Math.Max(rect.Position.Y - point.Y, 0f), point.Y - rect.End.Y);
        return MathF.Sqrt(dx * dx + dy * dy);
    }
}
