using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.World.Streaming;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// Ground cover near the player: pooled tiles around a moving focus, a
/// distance-sorted queue, a capped number of background tasks that only build
/// plain data, and uploads on the main thread under a microsecond budget.
///
/// A quality change drops every tile and rebuilds.
/// </summary>
public sealed partial class GrassField : Node3D
{
    public const string NodeName = "Grass";
    private const int MaxPooledTiles = 64;

    private static readonly GrassScatter.Ring[] Rings = { new GrassScatter.Ring(0.55f, 1.5f, 0.34f) };

    /// <summary>Tile edge in metres.</summary>
    [Export] public float TileSize { get; set; } = 16f;
    /// <summary>Hub ring radius in metres.</summary>
    [Export] public float NearRadius { get; set; } = 58f;
    /// <summary>How far the subject must move before a relayout is queued.</summary>
    [Export] public float UpdateMoveThreshold { get; set; } = 8f;
    /// <summary>Upload budget per frame in microseconds.</summary>
    [Export] public long UploadBudgetUsec { get; set; } = 2500;
    [Export] public float PlayerBendRadius { get; set; } = 1.5f;

    /// <summary>Metres a tile must pass a threshold by before it drops to a coarser LOD.</summary>
    private const float LodHysteresis = 1f;

    /// <summary>Focus point the distance LOD is measured from.</summary>
    private Vector2 _eye;
    private int _minLod;

    /// <summary>
    /// The hub radius the CURRENT layout was built for. It only follows the
    /// eased reach in steps of more than four metres, so easing does not
    /// rebuild the hub every frame.
    /// </summary>
    private float _layoutReach;
    private readonly Dictionary<Vector2I, GrassTile> _tiles = new();
    private readonly Stack<GrassTile> _pool = new();
    private readonly Dictionary<Vector2I, int> _desired = new(); // coord -> ring
    private readonly HashSet<Vector2I> _inFlight = new();
    private readonly Dictionary<Vector2I, BuildTicket> _tickets = new();
    private readonly HashSet<Vector2I> _stale = new();
    private readonly List<(Vector2I Coord, int Ring, float Distance)> _queue = new();
    private readonly ConcurrentQueue<Result> _completed = new();
    private readonly List<Vector2I> _scratch = new();
    private CancellationTokenSource _cancellation = new();
    private TerrainSurface? _surface;
    private int _maxJobs = 1;
    private int _runningJobs;
    private float _qualityDensity = 1f;
    private float _deadwoodQuality = 1f;
    /// <summary>
    /// Far away on purpose, so the first tick always meets the move threshold.
    /// </summary>
    private Vector2 _lastLayoutAt = new(float.MaxValue, float.MaxValue);
    private bool _dirty = true;
    private string _appliedQuality = string.Empty;
    // -1 until the first tick: the hub then starts at its full size instead of
    // easing up to it.
    private float _reach = -1f;
    // The reach last pushed to the shader; -1 until the first push.
    private float _shaderReach = -1f;

    /// <summary>The tracked player; nothing updates while it is null.</summary>
    public Node3D? Target { get; set; }

    public int TileCount => _tiles.Count;
    public int InstanceCount
    {
        get
        {
            var count = 0;
            foreach (var tile in _tiles.Values)
            {
                count += tile.InstanceCount;
            }

            return count;
        }
    }

    /// <summary>
    /// True only when nothing is queued, building or waiting to upload.
    /// </summary>
    public bool IsSettled => _queue.Count == 0 && _inFlight.Count == 0 && _completed.IsEmpty;

    /// <summary>
    /// Gives grass a real terrain surface.
    /// </summary>
    public void Bind(TerrainSurface surface)
    {
        _surface = surface;
        // Forces a relayout on the next tick.
        _dirty = true;
    }

    public override void _Ready()
    {
        // Headless runs never process grass.
        if (LaunchOptions.Headless)
        {
            SetProcess(false);
            return;
        }

        _maxJobs = CpuBudget.Workers;
        _qualityDensity = QualityDensity(GameSettings.GrassQuality);
        _deadwoodQuality = PropField.QualityDensity(GameSettings.GrassQuality);
    }

    public override void _EnterTree()
    {
        _appliedQuality = GameSettings.GrassQuality;
        GameSettings.OnSettingsChanged += RebuildOnQualityChange;
        FellField.CellsChanged += OnCellsChanged;
    }

    private void OnCellsChanged(IReadOnlyList<TreeId> cells)
    {
        // A felled tree rebuilds the tiles under its five-metre cell, widened
        // by two metres on each side.
        foreach (var cell in cells)
        {
            // Example: cell (3, 4) covers x 13 to 22 and z 18 to 27.
            Invalidate(new Rect2(cell.Cx * 5f - 2f,
                cell.Cz * 5f - 2f, 9, 9));
        }
    }

    private void RebuildOnQualityChange()
    {
        if (GameSettings.GrassQuality == _appliedQuality)
        {
            return;
        }

        // Settings notifications fire for every change; only a grass quality
        // change drops and rebuilds the hub.
        _appliedQuality = GameSettings.GrassQuality;
        // An empty keep set drops every tile and cancels every build in flight.
        DropAllExcept(new Dictionary<Vector2I, int>());
        _dirty = true;
    }

    public override void _ExitTree()
    {
        GameSettings.OnSettingsChanged -= RebuildOnQualityChange;
        FellField.CellsChanged -= OnCellsChanged;
        // Builds cut short here hand over empty data, so their tiles are built again on upload.
        foreach (var coord in _inFlight) _stale.Add(coord);
        // A fresh source replaces the disposed one, so builds dispatched after re-entering the
        // tree get a live token.
        _cancellation.Cancel();
        _cancellation.Dispose();
        _cancellation = new CancellationTokenSource();
    }

    public override void _Process(double delta)
    {
        // Also stops when Target has been freed but the reference remains.
        if (_surface == null || Target == null || !GodotObject.IsInstanceValid(Target))
        {
            return;
        }

        try
        {
            Tick();
        }
        catch (Exception ex)
        {
            GD.Print($"[grass] tick failed, disabling: {ex}");
            // With the surface cleared, nothing ticks again until Bind supplies one.
            _surface = null;
        }
    }

    private void Tick()
    {
        var position = Target!.GlobalPosition;
        var focus = new Vector2(position.X, position.Z);

        // The player's bending is pushed every frame, independently of the layout.
        PushPlayer(position);

        var wanted = NearRadius * TravelDetail.Keep(12f, 45f, 0f);
        // Growing eases at 22 m/s; shrinking snaps at once. Example: reach 40, wanted 58, 0.016 s
        // frame gives 40.352.
        var eased = _reach < 0f || wanted <= _reach
            ? wanted
            : Mathf.MoveToward(_reach, wanted, 22f * TravelDetail.LastDt);
        // The shader is pushed only on steps above 0.25 m, or on the frame the easing lands on the
        // wanted value, so the final value always arrives.
        _reach = eased;
        if (Mathf.Abs(eased - _shaderReach) > 0.25f
            || (Mathf.IsEqualApprox(eased, wanted) && !Mathf.IsEqualApprox(_shaderReach, wanted)))
        {
            // The shader follows the same eased reach.
            _shaderReach = eased;
            GrassMaterial.SetReach(eased);
        }

        var layoutReach = TravelDetail.GroundReach(_reach);
        // Relayout on a dirty flag, on moving UpdateMoveThreshold metres, or on the layout reach
        // shifting by more than 4 m.
        if (_dirty
            || focus.DistanceTo(_lastLayoutAt) >= UpdateMoveThreshold
            || Mathf.Abs(layoutReach - _layoutReach) > 4f)
        {
            _dirty = false;
            _lastLayoutAt = focus;
            _layoutReach = layoutReach;
            // Quality is re-read at every relayout, not only on the settings event.
            _qualityDensity = QualityDensity(GameSettings.GrassQuality);
            _deadwoodQuality = PropField.QualityDensity(GameSettings.GrassQuality);
            Relayout(focus);
        }

        var camera = GetViewport()?.GetCamera3D();
        if (camera != null)
        {
            var eye = camera.GlobalPosition;
            _eye = new Vector2(eye.X, eye.Z);
        }
        _minLod = TravelDetail.GrassMinLod(TravelDetail.Speed, _minLod);
        Dispatch();
        Upload();
        UpdateLods();
    }

    /// <summary>
    /// Distance LOD, under the shared frame budget.
    /// </summary>
    private void UpdateLods()
    {
        if (_tiles.Count == 0)
        {
            return;
        }

        var allowance = StreamBudget.Allowance(1000);
        if (allowance <= 0)
        {
            return;
        }

        var start = Time.GetTicksUsec();
        var changed = false;
        foreach (var tile in _tiles.Values)
        {
            if (!tile.IsReady)
            {
                continue;
            }

            var lod = LodFor(tile, tile.Lod, _minLod);
            if (lod != tile.Lod)
            {
                tile.SetLod(lod);
                changed = true;
                // The budget is checked only after a real LOD change, so a pass with no changes
                // always scans every tile.
                if (Time.GetTicksUsec() - start >= (ulong)allowance)
                {
                    break;
                }
            }
        }
        if (changed)
        {
            // Time is charged to the shared budget only when some tile changed.
            StreamBudget.Spend(Time.GetTicksUsec() - start);
        }
    }

    /// <summary>
    /// Hysteresis keeps a tile sitting on the boundary from flickering between
    /// pairs.
    /// </summary>
    private int LodFor(GrassTile tile, int current, int floor)
    {
        // The decision is per tile, off the tile's shortest distance to the eye.
        var distance = DistanceToRect(_eye, tile.Area);
        var desired = Math.Max(floor,
            distance >= 32f ? 2
                : distance >= 15f ? 1
                : 0);
        if (desired > current)
        {
            // Coarsening must clear a threshold by one metre. Example: at LOD 0 and 15.5 m, held
            // is 14.5, so the tile stays at 0; only at 16 m does it drop to 1. Moving to a finer
            // LOD is immediate, and the floor wins over both.
            var held = distance - LodHysteresis;
            desired = Math.Max(floor, Math.Max(current,
                held >= 32f ? 2
                    : held >= 15f ? 1
                    : 0));
        }
        return desired;
    }

    public void Invalidate(Rect2 area)
    {
        foreach (var (coord, tile) in _tiles)
        {
            // Only tiles still in the layout rebuild; distance 0 puts them at the front of the
            // queue.
            if (tile.Area.Intersects(area) && _desired.ContainsKey(coord))
            {
                Enqueue(coord, tile.Ring, 0f);
            }
        }
    }

    // ------------------------------------------------------------------
    // Layout
    // ------------------------------------------------------------------

    private void Relayout(Vector2 focus)
    {
        _desired.Clear();
        if (_qualityDensity <= 0f)
        {
            DropAllExcept(_desired);
            return;
        }

        // Grid half-width in tiles. Example: reach 58 m, tile 16 m gives ceil(3.625) + 1 = 5, an
        // 11 by 11 scan trimmed to a circle below.
        var ring = Mathf.CeilToInt(_layoutReach / TileSize) + 1;
        var centre = new Vector2I(Mathf.FloorToInt(focus.X / TileSize), Mathf.FloorToInt(focus.Y / TileSize));

        // Priority is measured from a point ahead of the player on the current
        // heading, so the tiles in front are built before the ones behind it.
        var ahead = TravelDetail.Ahead(focus, 1.5f);

        for (var j = -ring; j <= ring; j++)
        {
            for (var i = -ring; i <= ring; i++)
            {
                var coord = new Vector2I(centre.X + i, centre.Y + j);
                var area = RectOf(coord);
                // Kept only when the tile's nearest edge lies inside the reach, so corner tiles
                // fall away.
                if (DistanceToRect(focus, area) >= _layoutReach)
                {
                    continue;
                }

                var distance = DistanceToRect(ahead, area);
                // Every tile uses ring 0, the only entry in Rings.
                _desired[coord] = 0;
                if (!_tiles.TryGetValue(coord, out var tile))
                {
                    if (_pool.Count > 0)
                    {
                        tile = _pool.Pop();
                        tile.Configure(coord, 0, area);
                    }
                    else
                    {
                        tile = new GrassTile();
                        tile.Configure(coord, 0, area);
                        // Only new tiles are added as children; pooled tiles stay in the tree.
                        AddChild(tile);
                    }
                    _tiles[coord] = tile;
                    Enqueue(coord, 0, distance);
                }
                else if (tile.Ring != 0)
                {
                    tile.Configure(coord, 0, area);
                    Enqueue(coord, 0, distance);
                }
            }
        }
        DropAllExcept(_desired);
    }

    private void DropAllExcept(Dictionary<Vector2I, int> keep)
    {
        _scratch.Clear();
        foreach (var coord in _tiles.Keys)
        {
            if (!keep.ContainsKey(coord))
            {
                _scratch.Add(coord);
            }
        }
        foreach (var coord in _scratch)
        {
            if (_tickets.TryGetValue(coord, out var ticket))
            {
                // The worker checks this before it scatters.
                ticket.Cancelled = true;
            }
            var tile = _tiles[coord];
            _tiles.Remove(coord);
            // The pool holds at most MaxPooledTiles; surplus tiles are freed.
            if (_pool.Count < MaxPooledTiles)
            {
                tile.ResetForPool();
                _pool.Push(tile);
            }
            else
            {
                tile.QueueFree();
            }
        }
    }

    private sealed class Result
    {
        public required Vector2I Coord { get; init; }
        public required int Ring { get; init; }
        public required GrassTileData Data { get; init; }
        public string? Error { get; init; }
    }

    private sealed class BuildTicket
    {
        /// <summary>
        /// Volatile: set on the main thread, read by the worker before it scatters.
        /// </summary>
        public volatile bool Cancelled;
    }

    // ------------------------------------------------------------------
    // Scatter queue
    // ------------------------------------------------------------------

    private void Enqueue(Vector2I coord, int ring, float distance)
    {
        // A coord that is building is not queued twice; it is marked stale and queued again when
        // its result lands.
        if (_inFlight.Contains(coord))
        {
            _stale.Add(coord);
            return;
        }

        // At most one queue entry per coord: a repeat only updates ring and priority.
        for (var i = 0; i < _queue.Count; i++)
        {
            if (_queue[i].Coord == coord)
            {
                _queue[i] = (coord, ring, distance);
                return;
            }
        }

        _queue.Add((coord, ring, distance));
    }

    private void Dispatch()
    {
        if (_queue.Count == 0)
        {
            return;
        }

        _queue.Sort((a, b) => a.Distance.CompareTo(b.Distance));
        var surface = _surface!;
        var token = _cancellation.Token;
        // Read the ground colour once, on the main thread, so every tile in this
        // batch uses the same one. When none exists yet, the shared terrain
        // material is touched first.
        if (GroundColour.Current == null)
        {
            _ = TerrainMaterial.Shared;
        }
        var ground = Core.World.Terrain.GroundColour.Current;
        while (_queue.Count > 0 && _runningJobs < _maxJobs)
        {
            var (coord, ring, _) = _queue[0];
            _queue.RemoveAt(0);
            if (!_tiles.TryGetValue(coord, out var tile) || tile.Ring != ring)
            {
                continue; // dropped or outdated while it waited
            }

            var area = RectOf(coord);
            var ringSpec = Rings[ring];
            // Captured per dispatch, not read by the task: the density the worker
            // sees must be the one in force when this tile was dispatched.
            var quality = _qualityDensity;
            // Read here, not in the worker: the ledger lives on FellField and is
            // rebuilt whole by one assignment, so a worker that had to reach
            // FellField.Current could read a ledger that changed mid-tile.
            var deadwoodQuality = _deadwoodQuality;
            var ledger = FellField.Current?.Ledger ?? TreeLedger.Empty;
            var ticket = new BuildTicket();
            // The coord is never in flight here, as Enqueue keeps in-flight coords out of the
            // queue, so no live ticket is overwritten.
            _tickets[coord] = ticket;
            _inFlight.Add(coord);
            // Interlocked, because the worker decrements this counter on another thread.
            Interlocked.Increment(ref _runningJobs);
            _ = Task.Run(() =>
            {
                GrassTileData? data = null;
                string? error = null;
                try
                {
                    if (!token.IsCancellationRequested && !ticket.Cancelled)
                    {
                        data = GrassScatter.Build(surface, area, ringSpec, quality, ground, deadwoodQuality, ledger);
                    }
                }
                catch (Exception ex)
                {
                    error = ex.ToString();
                }
                finally
                {
                    // Always posted, even when cancelled or failed, so the upload side clears
                    // _inFlight and the job count; a skipped build hands over empty data.
                    _completed.Enqueue(new Result { Coord = coord, Ring = ring, Data = data ?? Empty(), Error = error });
                    Interlocked.Decrement(ref _runningJobs);
                }
            });
        }
    }

    // ------------------------------------------------------------------
    // Main thread: upload
    // ------------------------------------------------------------------

    private void Upload()
    {
        var frameStart = Time.GetTicksUsec();
        // Single shared allowance (StreamBudget) across the streaming systems.
        var allowance = StreamBudget.Allowance(UploadBudgetUsec);
        if (allowance <= 0)
        {
            return;
        }
        // Do-while: once any allowance is left, at least one result is handled per frame, even if
        // that one overruns the budget.
        do
        {
            if (!_completed.TryDequeue(out var result))
            {
                break;
            }
            _inFlight.Remove(result.Coord);
            // A result counts as superseded only when its tile was dropped while the build ran;
            // the ticket is removed either way, so each coord holds at most one ticket.
            var superseded = _tickets.Remove(result.Coord, out var ticket) && ticket.Cancelled;
            var retry = _stale.Remove(result.Coord);

            if (result.Error != null)
            {
                // A failed tile still applies, as an empty handoff, so it stops
                // showing the grass it held before.
                GD.PrintErr($"[grass] tile {result.Coord} ring {result.Ring} scatter failed: {result.Error}");
            }

            if (!superseded
                && _tiles.TryGetValue(result.Coord, out var tile)
                && _desired.TryGetValue(result.Coord, out var desiredRing)
                && desiredRing == result.Ring)
            {
                // A tile with no data yet is judged as if it were at LOD 0, so hysteresis starts
                // from the finest level.
                tile.Apply(result.Data, LodFor(tile, tile.IsReady ? tile.Lod : 0, _minLod), GrassMaterial.Blade);
                tile.Visible = true;
            }
            else
            {
                // Results that will not be shown hand their data back here.
                result.Data.Release();
                // A tile dropped and then laid out again at the same coord while its old build ran
                // still waits for data of its own, so it is queued again at the front; Enqueue
                // merges this with any retry below.
                if (superseded && _tiles.TryGetValue(result.Coord, out var pending)
                    && !pending.IsReady && _desired.ContainsKey(result.Coord))
                {
                    Enqueue(result.Coord, pending.Ring, 0f);
                }
            }

            // Work that arrived while this tile was building now waits for it,
            // rather than racing and wasting a second scatter against stale rules.
            if (retry && _tiles.TryGetValue(result.Coord, out var again)
                && _desired.ContainsKey(result.Coord))
            {
                Enqueue(result.Coord, again.Ring, 0f);
            }
        }
        while (Time.GetTicksUsec() - frameStart < (ulong)allowance);
        StreamBudget.Spend(Time.GetTicksUsec() - frameStart);
    }

    private void PushPlayer(Vector3 position)
    {
        // With grass off, bending is switched off for grass and props alike.
        var playerBendRadius = _qualityDensity > 0f ? PlayerBendRadius : 0f;
        GrassMaterial.SetPlayer(position, playerBendRadius);
        PropMaterial.SetPlayer(position, playerBendRadius);
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    private Rect2 RectOf(Vector2I coord)
    {
        return new Rect2(coord.X * TileSize, coord.Y * TileSize, TileSize, TileSize);
    }

    private static GrassTileData Empty() => new()
    {
        Buffer = Array.Empty<float>(),
        Count = 0,
        MinY = 0f,
        MaxY = 0f,
    };

    /// <summary>
    /// Case-insensitive; any unknown value, including a high setting, means full density.
    /// </summary>
    private static float QualityDensity(string quality) => quality.ToLowerInvariant() switch
    {
        "off" => 0f,
        "low" => 0.42f,
        "medium" or "med" => 0.7f,
        _ => 1f,
    };

    /// <summary>
    /// Shortest distance from a point to an axis-aligned rectangle: 0 when the
    /// point is inside or on its edge.
    /// </summary>
    private static float DistanceToRect(Vector2 point, Rect2 rect)
    {
        // Zero on each axis where the point lies within the rectangle's span. Example: point (20,
        // 5), rectangle 0 to 16 on both axes gives dx 4, dy 0, distance 4.
        var dx = (float)Math.Max(Math.Max(rect.Position.X - point.X, 0.0), point.X - rect.End.X);
        var dy = (float)Math.Max(Math.Max(rect.Position.Y - point.Y, 0.0), point.Y - rect.End.Y);
        return MathF.Sqrt(dx * dx + dy * dy);
    }
}
