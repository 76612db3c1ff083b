/*
 * Keeps trees drawn in tiles around a target's horizontal position, with tile contents built on
 * worker tasks and applied on the main thread. Each frame Tick may run Relayout, which picks the
 * tiles whose rectangles lie within Radius, creates and queues missing ones and drops the rest.
 * Dispatch then starts build jobs nearest first, and Upload applies finished results within a time
 * budget. The main thread owns _tiles, _desired, _queue, _inFlight and _stale; jobs touch only
 * _completed and _runningJobs. A tile asked for again while its job runs is marked stale and
 * queued again once that job's result comes back.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// Everywhere the world is forested. The area around the target is split into tiles, and each tile is built on a
/// background job and uploaded when it is done.
/// </summary>
public sealed partial class TreeField : Node3D
{
    /// <summary>The node's name.</summary>
    public const string NodeName = "Trees";

    /// <summary>
    /// Edge length of a square tile in world units; a position maps to tile floor(x / TileSize),
    /// floor(z / TileSize), so with 48 the tile (1,-1) spans x 48..96 and z -48..0.
    /// </summary>
    [Export] public float TileSize { get; set; } = 48.0f;
    [Export] public float Radius { get; set; } = 180.0f;
    /// <summary>
    /// Relayout runs when the focus has moved at least this far since the last layout, or when
    /// _dirty is set.
    /// </summary>
    [Export] public float UpdateMoveThreshold { get; set; } = 20.0f;
    /// <summary>
    /// Microseconds Upload may spend per frame; it is checked after each result, so one result is
    /// always applied and the last may overrun.
    /// </summary>
    [Export] public long UploadBudgetUsec { get; set; } = 2000;

    /// <summary>The node whose position decides which tiles are kept and which are dropped.</summary>
    public Node3D Target { get; set; }

    /// <summary>
    /// Every tile here is also a child node; entries are removed together with QueueFree in
    /// DropAllExcept.
    /// </summary>
    private readonly Dictionary<Vector2I, TreeTile> _tiles = new();
    /// <summary>
    /// Coordinates chosen by the last Relayout; a finished build for a tile outside this set is not
    /// applied.
    /// </summary>
    private readonly HashSet<Vector2I> _desired = new();
    /// <summary>
    /// Coordinates with a running job; Enqueue marks these stale instead of queuing them twice.
    /// </summary>
    private readonly HashSet<Vector2I> _inFlight = new();
    private readonly HashSet<Vector2I> _stale = new();
    /// <summary>
    /// Pending builds with their priority distance; Enqueue keeps each coordinate in it at most
    /// once, and Dispatch sorts it before use.
    /// </summary>
    private readonly List<(Vector2I coord, float distance)> _queue = new();
    /// <summary>
    /// The only collection shared with jobs: workers enqueue results, Upload dequeues them on the
    /// main thread.
    /// </summary>
    private readonly ConcurrentQueue<Result> _completed = new();
    private readonly List<Vector2I> _scratch = new();
    /// <summary>
    /// Jobs capture this token at dispatch; _ExitTree cancels it and swaps in a fresh source so
    /// later jobs start uncancelled.
    /// </summary>
    private CancellationTokenSource _cancellation = new();
    private TerrainSurface _surface;
    private int _maxJobs = 1;
    /// <summary>
    /// Changed with Interlocked from both the main thread and job threads.
    /// </summary>
    private int _runningJobs;
    private float _quality = 1.0f;
    /// <summary>
    /// Far from any real focus, so the first distance check also calls for a layout.
    /// </summary>
    private Vector2 _lastLayoutAt = new(float.MaxValue, float.MaxValue);
    private bool _dirty = true;
    private string _appliedQuality = string.Empty;
    /// <summary>
    /// Written by Relayout and compared in RebuildOnQualityChange to spot a changed leaf shadow
    /// range.
    /// </summary>
    private float _appliedLeafShadowRange = -1.0f;
    private TreeImpostorField _impostors;

    /// <summary>How many tiles exist right now.</summary>
    public int TileCount => _tiles.Count;

    /// <summary>Every tile.</summary>
    public IEnumerable<TreeTile> Tiles => _tiles.Values;

    /// <summary>Counts every change to the forest's shape.</summary>
    public int CanopyVersion { get; private set; }

    /// <summary>How many trees are drawn right now, across all tiles.</summary>
    public int InstanceCount
    {
        get
        {
            // Summed anew on each read, so the cost grows with the tile count.
            var count = 0;
            foreach (var tile in _tiles.Values)
            {
                count += tile.InstanceCount;
            }
            return count;
        }
    }

    /// <summary>The holdouts, or null when they are off.</summary>
    public TreeImpostorField Impostors => _impostors;

    /// <summary>
    /// True once nothing is left to build or upload.
    /// </summary>
    public bool IsSettled => _queue.Count == 0 && _inFlight.Count == 0 && _completed.IsEmpty;

    /// <summary>Say which terrain the trees grow on.</summary>
    public void Bind(TerrainSurface surface)
    {
        _surface = surface;
        // Forces a Relayout on the next Tick; it does not queue tiles that already exist.
        _dirty = true;
        _impostors?.Bind(surface);
    }

    public override void _Ready()
    {
        // Leaves two cores free: 8 cores give 6 jobs, 2 or fewer give 1.
        _maxJobs = Math.Max(1, System.Environment.ProcessorCount - 2);
        _quality = QualityDensity(GameSettings.GrassQuality);

        if (!LaunchOptions.Headless)
        {
            AddChild(new CanopyField { Name = "Canopy" });
        }

        // --no-impostors turns the holdouts off.
        if (!LaunchOptions.Headless && !OS.GetCmdlineUserArgs().Contains("--no-impostors"))
        {
            // Only created when not headless and the flag is absent, so every other use of
            // _impostors is null-conditional.
            _impostors = new TreeImpostorField { Name = "Impostors" };
            AddChild(_impostors);

            // Bind may have run before _Ready, so a surface already known is passed on here.
            if (_surface != null)
            {
                _impostors.Bind(_surface);
            }

            _impostors.SetQuality(_quality, GameSettings.GrassQuality);
        }
    }

    public override void _EnterTree()
    {
        // Records the current quality so a settings event that leaves it unchanged does not drop
        // every tile.
        _appliedQuality = GameSettings.GrassQuality;
        GameSettings.OnSettingsChanged += RebuildOnQualityChange;
        FellField.CellsChanged += OnCellsChanged;
    }

    private void OnCellsChanged(IReadOnlyList<TreeId> cells)
    {
        // The tiles the changed cells lie in are built again.
        foreach (var cell in cells)
        {
            // Only felled cells in tiles that exist and are still desired trigger a rebuild.
            var tile = TreeIndex.TileOf(cell, TileSize);
            if (!_tiles.ContainsKey(tile) || !_desired.Contains(tile))
            {
                continue;
            }

            // Distance 0 sorts ahead of every ordinary build in Dispatch.
            Enqueue(tile, 0.0f);
        }
    }

    private void RebuildOnQualityChange()
    {
        // A changed leaf shadow range only needs a new layout.
        if (!Mathf.IsEqualApprox(GraphicsSettings.LeafShadowRange, _appliedLeafShadowRange))
        {
            _dirty = true;
        }

        var quality = GameSettings.GrassQuality;
        if (quality == _appliedQuality)
        {
            return;
        }

        _appliedQuality = quality;

        // Tiles are not retargeted. They are dropped and built again, nearest first.
        DropAllExcept(new HashSet<Vector2I>());
        _dirty = true;
    }

    public override void _ExitTree()
    {
        GameSettings.OnSettingsChanged -= RebuildOnQualityChange;
        FellField.CellsChanged -= OnCellsChanged;

        // Running jobs still post a result, marked Cancelled, which Upload puts back in the queue.
        _cancellation.Cancel();
        _cancellation.Dispose();
        _cancellation = new CancellationTokenSource();
    }

    public override void _Process(double delta)
    {
        if (_surface == null || Target == null || !GodotObject.IsInstanceValid(Target))
        {
            return;
        }

        try
        {
            Tick();
        }
        catch (Exception error)
        {
            // Turn the field off rather than fail every frame.
            GD.Print($"[trees] tick failed, disabling: {error}");
            // With _surface null the guard in _Process returns every frame until Bind supplies a
            // surface again.
            _surface = null;
        }
    }

    private void Tick()
    {
        var position = Target.GlobalPosition;
        // The Y of this vector holds world Z, since layout works on the XZ plane.
        var focus = new Vector2(position.X, position.Z);

        // With a threshold of 20, moving from (0,0) to (12,16) is exactly 20 and triggers a
        // layout.
        if (_dirty || focus.DistanceTo(_lastLayoutAt) >= UpdateMoveThreshold)
        {
            _dirty = false;
            _lastLayoutAt = focus;
            _quality = QualityDensity(GameSettings.GrassQuality);
            Relayout(focus);
        }

        // The holdouts follow the same target and quality as the trees.
        if (_impostors != null)
        {
            _impostors.Target = Target;
            _impostors.SetQuality(_quality, GameSettings.GrassQuality);
        }

        // Dispatch runs before Upload, so results from jobs started this frame are usually applied
        // on a later frame.
        Dispatch();
        Upload();
    }

    /// <summary>Take one tree out of the draw. A tile it is not in is searched for.</summary>
    public bool RemoveTree(TreePlacement tree)
    {
        // Same floor mapping as Relayout uses, giving the tile whose rectangle holds the position.
        var tile = new Vector2I(
            Mathf.FloorToInt(tree.Position.X / TileSize),
            Mathf.FloorToInt(tree.Position.Z / TileSize));

        var removed = false;

        // The holdouts drop it too.
        _impostors?.RemoveTree(tree.Position);

        if (_tiles.TryGetValue(tile, out var owner))
        {
            // The |= keeps later calls running after a hit, so every searched tile holding the
            // tree drops it.
            removed |= owner.RemoveInstance(tree.MeshIndex, tree.Position);
        }

        // A tree near a tile edge may be held by a neighbour, so the eight around are asked too.
        for (var dy = -1; dy <= 1; dy++)
        {
            for (var dx = -1; dx <= 1; dx++)
            {
                if (dx == 0 && dy == 0)
                {
                    continue;
                }

                var neighbor = new Vector2I(tile.X + dx, tile.Y + dy);
                if (_tiles.TryGetValue(neighbor, out var other))
                {
                    removed |= other.RemoveInstance(tree.MeshIndex, tree.Position);
                }
            }
        }

        // Still not found: ask every tile.
        if (!removed)
        {
            // The full scan runs only when the 3x3 block around the tile found nothing.
            foreach (var (_, candidate) in _tiles)
            {
                removed |= candidate.RemoveInstance(tree.MeshIndex, tree.Position);
            }
        }

        if (removed)
        {
            // One bump per successful call, however many tiles dropped the tree.
            CanopyVersion++;
        }

        return removed;
    }

    /// <summary>Whether a full tree is drawn here.</summary>
    public bool IsDrawn(Vector3 position)
    {
        foreach (var (_, tile) in _tiles)
        {
            if (tile.Draws(position))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Something changed within this area. Those tiles are built again.</summary>
    public void Invalidate(Rect2 area)
    {
        foreach (var (coord, tile) in _tiles)
        {
            // Only desired tiles overlapping the area are rebuilt, at top priority.
            if (!tile.Area.Intersects(area) || !_desired.Contains(coord))
            {
                continue;
            }

            Enqueue(coord, 0.0f);
        }
    }

    private void Relayout(Vector2 focus)
    {
        _desired.Clear();

        // Quality 0 comes from "off"; with _desired already cleared, every tile is dropped.
        if (_quality <= 0.0f)
        {
            DropAllExcept(_desired);
            return;
        }

        // Leaf shadows reach as far as the setting says.
        var leafShadowRange = GraphicsSettings.LeafShadowRange;
        _appliedLeafShadowRange = leafShadowRange;

        // Radius 180 and TileSize 48 give ceil(3.75) + 1 = 5, so 11 x 11 candidates are tested and
        // the distance check trims them to a rough disc.
        var extent = Mathf.CeilToInt(Radius / TileSize) + 1;
        var center = new Vector2I(
            Mathf.FloorToInt(focus.X / TileSize),
            Mathf.FloorToInt(focus.Y / TileSize));

        for (var dy = -extent; dy <= extent; dy++)
        {
            for (var dx = -extent; dx <= extent; dx++)
            {
                var coord = new Vector2I(center.X + dx, center.Y + dy);
                var area = RectOf(coord);
                var distance = DistanceToRect(focus, area);

                // Strictly less than Radius; the tile holding the focus has distance 0.
                if (distance >= Radius)
                {
                    continue;
                }

                _desired.Add(coord);

                if (!_tiles.TryGetValue(coord, out var tile))
                {
                    tile = new TreeTile();
                    tile.Configure(coord, area);
                    _tiles[coord] = tile;
                    AddChild(tile);
                    // Only new tiles are queued here, carrying their distance so nearer ones build
                    // first.
                    Enqueue(coord, distance);
                }

                // Only the nearest tiles cast leaf shadows. The player decides how far.
                tile.LeafShadows = distance < leafShadowRange;
            }
        }

        DropAllExcept(_desired);
    }

    private void DropAllExcept(HashSet<Vector2I> keep)
    {
        // Keys are gathered first because removing from a Dictionary while enumerating it throws.
        _scratch.Clear();
        foreach (var coord in _tiles.Keys)
        {
            if (!keep.Contains(coord))
            {
                _scratch.Add(coord);
            }
        }

        foreach (var coord in _scratch)
        {
            // Removed from the dictionary right away, so any result for this coordinate arriving
            // later is not applied.
            _tiles[coord].QueueFree();
            _tiles.Remove(coord);
            CanopyVersion++;
        }
    }

    private void Enqueue(Vector2I coord, float distance)
    {
        if (_inFlight.Contains(coord))
        {
            // The running job uses older inputs; Upload queues the tile again when that result
            // arrives.
            _stale.Add(coord);
            return;
        }

        for (var i = 0; i < _queue.Count; i++)
        {
            if (_queue[i].coord != coord)
            {
                continue;
            }

            // Replaces the old distance, so an invalidation can raise an already queued tile to
            // priority 0.
            _queue[i] = (coord, distance);
            return;
        }

        _queue.Add((coord, distance));
    }

    private void Dispatch()
    {
        if (_queue.Count == 0)
        {
            return;
        }

        _queue.Sort((left, right) => left.distance.CompareTo(right.distance));

        // Copied into locals so each job uses the values from dispatch time even if _surface or
        // _quality change later.
        var surface = _surface;
        var token = _cancellation.Token;

        // The ledger is taken once at dispatch and read on the job's thread.
        var ledger = FellField.Current?.Ledger ?? TreeLedger.Empty;

        while (_queue.Count > 0 && _runningJobs < _maxJobs)
        {
            var next = _queue[0];
            var coord = next.coord;

            // After the ascending sort, index 0 is the nearest pending tile.
            _queue.RemoveAt(0);

            // Tiles dropped since being queued are skipped without starting a job.
            if (!_tiles.ContainsKey(coord))
            {
                continue;
            }

            var area = RectOf(coord);
            var quality = _quality;

            _inFlight.Add(coord);
            Interlocked.Increment(ref _runningJobs);

            Task.Run(() =>
            {
                TreeTileData data = null;
                string error = null;

                try
                {
                    // Checked once before building; a job cancelled before it starts posts empty
                    // data marked Cancelled.
                    if (!token.IsCancellationRequested)
                    {
                        data = TreeScatter.Build(surface, area, quality, ledger);
                    }
                }
                catch (Exception caught)
                {
                    error = caught.ToString();
                }
                finally
                {
                    // The finally block makes each started job post exactly one result and
                    // decrement the counter even on an exception; a failed build posts empty data,
                    // which Upload applies like any other unless the tile is stale or cancelled.
                    _completed.Enqueue(new Result { Coord = coord, Data = data ?? TreeTileData.Empty, Error = error, Cancelled = token.IsCancellationRequested });
                    Interlocked.Decrement(ref _runningJobs);
                }
            });
        }
    }

    private void Upload()
    {
        var started = Time.GetTicksUsec();

        while (_completed.TryDequeue(out var result))
        {
            // Cleared first so the Enqueue below adds to the queue instead of marking the tile
            // stale again.
            _inFlight.Remove(result.Coord);

            if (result.Error != null)
            {
                GD.PushError($"[trees] tile {result.Coord} scatter failed: {result.Error}");
            }

            // Remove both tests and clears the stale mark; stale or cancelled results are thrown
            // away and the tile is queued again at priority 0.
            if (_stale.Remove(result.Coord) || result.Cancelled)
            {
                Enqueue(result.Coord, 0.0f);
            }
            else if (_tiles.TryGetValue(result.Coord, out var tile) && _desired.Contains(result.Coord))
            {
                tile.Apply(result.Data);
                tile.Visible = true;
                CanopyVersion++;
            }

            if (Time.GetTicksUsec() - started >= (ulong)UploadBudgetUsec)
            {
                break;
            }
        }
    }

    private Rect2 RectOf(Vector2I coord)
    {
        // Coordinate (2,-1) at size 48 gives the rectangle at (96,-48) with size 48 x 48.
        return new Rect2(coord.X * TileSize, coord.Y * TileSize, TileSize, TileSize);
    }

    // Off turns the trees off entirely.
    private static float QualityDensity(string quality)
    {
        // Matching ignores case, and any other string, "high" included, gives full density.
        return quality.ToLowerInvariant() switch
        {
            "off" => 0.0f,
            "low" => 0.4f,
            "medium" or "med" => 0.7f,
            _ => 1.0f,
        };
    }

    private static float DistanceToRect(Vector2 point, Rect2 rect)
    {
        // Zero when the point lies within the rectangle's span, else the gap to the nearer edge: x
        // 100 against 48..96 gives max(max(-52, 0), 4) = 4.
        var dx = Math.Max(Math.Max(rect.Position.X - point.X, 0.0f), point.X - rect.End.X);
        var dy = Math.Max(Math.Max(rect.Position.Y - point.Y, 0.0f), point.Y - rect.End.Y);
        return MathF.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Carries one job's outcome to the main thread; Data is never null because the job substitutes
    /// TreeTileData.Empty.
    /// </summary>
    private sealed class Result
    {
        public required Vector2I Coord { get; init; }
        public required TreeTileData Data { get; init; }
        public string Error { get; init; }
        public bool Cancelled { get; init; }
    }
}
