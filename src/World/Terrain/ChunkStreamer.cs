using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Godot;

namespace Zalteno.Core.World.Terrain;

/// <summary>
/// Godot node that owns all chunk lifetime, LOD selection, neighbour references,
/// build scheduling and deferred uploads.
/// </summary>
public sealed partial class ChunkStreamer : Node3D
{
    /// <summary>Edge length of the finest (LOD 0) chunk.</summary>
    [Export] public float BaseChunkSize { get; set; } = 32;

    /// <summary>Grid intervals per chunk edge at every LOD.</summary>
    [Export] public int Resolution { get; set; } = 32;

    /// <summary>Number of LOD levels. Each level doubles the chunk edge length.</summary>
    [Export] public int LodLevels { get; set; } = 8;

    /// <summary>
    /// A chunk is subdivided while its horizontal distance to the focus is
    /// <c>&lt; SplitFactor * edge</c>.
    /// </summary>
    [Export] public float SplitFactor { get; set; } = 2.0f;

    /// <summary>Horizontal distance beyond which terrain is never considered.</summary>
    [Export] public float ViewDistance { get; set; } = 8192.0f;

    /// <summary>Coarsest LOD level that receives physics collision.</summary>
    [Export] public int CollisionLod { get; set; } = 0;

    /// <summary>LOD level of the 3x3 ring queued around the first focus.</summary>
    [Export] public int BootstrapLod { get; set; } = 4;

    /// <summary>Camera movement before the desired quadtree is recomputed, in metres.</summary>
    [Export] public float UpdateMoveThreshold { get; set; } = 8;

    /// <summary>Maximum main-thread upload time per frame, in microseconds.</summary>
    [Export] public long UploadBudgetUsec { get; set; } = 3000;

    public Node3D Target { get; set; }

    public int ChunkCount => _chunks.Count;
    public int ReadyCount { get; private set; }
    /// <summary>
    /// Counts both queued requests and jobs currently running on worker threads.
    /// </summary>
    public int PendingCount => _queue.Count + _runningJobs;
    public bool HasGroundCoverage { get; private set; }

    /// <summary>
    /// Set while the player is held at the loading gate: nothing is being played, so every
    /// finished build is uploaded at once rather than within <see cref="UploadBudgetUsec"/>.
    /// </summary>
    public bool Loading { get; set; }

    private TerrainSurface _surface;
    private Material _material;
    private int _runningJobs;
    private bool _bootstrapQueued;

    private readonly Dictionary<ChunkKey, TerrainChunk> _chunks = new();
    private readonly HashSet<ChunkKey> _desired = new();
    private readonly HashSet<ChunkKey> _bootstrap = new();
    private readonly HashSet<ChunkKey> _inFlight = new();
    private readonly HashSet<ChunkKey> _queued = new();
    private readonly HashSet<ChunkKey> _rebuild = new();
    private readonly List<BuildRequest> _queue = new();
    private readonly ConcurrentQueue<BuildResult> _completed = new();
    private readonly List<Rect2> _pendingRects = new();
    private readonly List<Rect2> _staleRects = new();
    private readonly List<ChunkKey> _scratch = new();
    private CancellationTokenSource _cancellation = new();
    private int _maxConcurrentJobs = 1;
    private bool _layoutDirty = true;
    /// <summary>
    /// With MaxValue the first distance check can never fall under the threshold.
    /// </summary>
    private Vector2 _lastLayoutAt = new(float.MaxValue, float.MaxValue);

    public void Bind(TerrainSurface surface, Material material)
    {
        _surface = surface;
        _material = material;
        _layoutDirty = true;
    }

    public override void _Ready()
    {
        // Leave cores for the main and render threads.
        _maxConcurrentJobs = Math.Max(1, System.Environment.ProcessorCount - 2);
    }

    public override void _ExitTree()
    {
        _cancellation.Cancel();
        _cancellation.Dispose();
        // A fresh source lets builds dispatched after the node re-enters the tree run again. Jobs
        // already started keep the cancelled token and post null data.
        _cancellation = new();
    }

    public override void _Process(double delta)
    {
        if (_surface is null || _material is null) return;

        UpdateLayout();
        Dispatch();
        Upload();
    }

    /// <summary>Rebuilds terrain intersecting an updated horizontal rectangle.</summary>
    public void Invalidate(Rect2 area)
    {
        foreach (var (key, chunk) in _chunks)
            if (chunk.Bounds.Intersects(area) && _desired.Contains(key)) Enqueue(key, restitch: true);
    }

    /// <summary>
    /// True when every desired chunk around a world XZ position is built and
    /// no build for that area is queued or running.
    /// </summary>
    public bool IsDetailReadyAt(Vector3 position, float radius)
    {
        // Rect2 holds world XZ here, so its Y component is world Z.
        var query = new Rect2(position.X - radius, position.Z - radius, radius * 2, radius * 2);
        foreach (var key in _desired)
        {
            if (!RectOf(key).Intersects(query)) continue;
            if (!_chunks.TryGetValue(key, out var chunk) || !chunk.IsReady) return false;
        }
        foreach (var request in _queue)
            if (RectOf(request.Key).Intersects(query)) return false;
        lock (_inFlight)
            foreach (var key in _inFlight)
                if (RectOf(key).Intersects(query)) return false;
        return true;
    }

    /// <summary>True if a complete collision-LOD chunk exists at a world XZ position.</summary>
    /// <summary>
    /// True when no retired chunk still stands in for a pending one within
    /// <paramref name="radius"/> of a world XZ position.
    /// </summary>
    public bool IsClearOfStandIns(Vector3 position, float radius)
    {
        var query = new Rect2(position.X - radius, position.Z - radius, radius * 2, radius * 2);
        foreach (var rect in _staleRects)
            if (rect.Intersects(query)) return false;
        return true;
    }

    public bool HasCollisionAt(Vector3 position)
    {
        foreach (var chunk in _chunks.Values)
            if (chunk.HasCollision && chunk.IsReady
                && chunk.Bounds.HasPoint(new Vector2(position.X, position.Z)))
                return true;
        return false;
    }

    // -- Layout ---------------------------------------------------------------
    private void UpdateLayout()
    {
        var focus = FocusXZ();
        // Re-layout only after moving at least UpdateMoveThreshold from the last layout point, or
        // when something marked the layout dirty.
        if (!_layoutDirty && focus.DistanceTo(_lastLayoutAt) < UpdateMoveThreshold) return;

        _layoutDirty = false;
        _lastLayoutAt = focus;
        _desired.Clear();

        // Walk down from the coarsest level. With the defaults, the coarse edge is 32 * 2^7 =
        // 4096, so ring = ceil(8192 / 4096) + 1 = 3. That gives a 7x7 block of root cells around
        // the focus, and Subdivide drops the ones beyond ViewDistance.
        int lod = LodLevels - 1;
        float coarseSize = SizeOf(lod);
        int ring = Mathf.CeilToInt(ViewDistance / coarseSize) + 1;
        var origin = new Vector2I(
            FloorToInt(focus.X / coarseSize),
            FloorToInt(focus.Y / coarseSize));

        for (int z = -ring; z <= ring; z++)
            for (int x = -ring; x <= ring; x++)
                Subdivide(origin + new Vector2I(x, z), lod, focus);

        if (!_bootstrapQueued)
        {
            QueueBootstrap(focus);
            _bootstrapQueued = true;
        }

        CreateMissing();
        AssignNeighbours();
        QueueStaleBuilds(focus);
        RefreshVisibility();
    }

    private void Subdivide(Vector2I coord, int lod, Vector2 focus)
    {
        float size = SizeOf(lod);
        var bounds = new Rect2(coord.X * size, coord.Y * size, size, size);
        float distance = DistanceToRect(focus, bounds);
        if (distance > ViewDistance) return;

        // Distance is measured to the nearest edge of the cell and is 0 inside it, so the cell
        // holding the focus always splits down to LOD 0.
        if (lod > 0 && distance < SplitFactor * size)
        {
            int child = lod - 1;
            // Child coordinates are in units of the finer level, so each parent cell maps to the
            // 2x2 block starting at coord * 2.
            var c = coord * 2;
            Subdivide(c, child, focus);
            Subdivide(c + new Vector2I(1, 0), child, focus);
            Subdivide(c + new Vector2I(0, 1), child, focus);
            Subdivide(c + new Vector2I(1, 1), child, focus);
            return;
        }

        _desired.Add(new(coord, lod));
    }

    private void QueueBootstrap(Vector2 focus)
    {
        int lod = Math.Clamp(BootstrapLod, 0, LodLevels - 1);
        float size = SizeOf(lod);
        int cx = FloorToInt(focus.X / size);
        int cz = FloorToInt(focus.Y / size);

        for (int z = -1; z <= 1; z++)
            for (int x = -1; x <= 1; x++)
            {
                var key = new ChunkKey(new(cx + x, cz + z), lod);
                // Keys already desired are built through CreateMissing. Bootstrap chunks are not
                // desired, so RefreshVisibility keeps one only while it is building or ready and
                // overlaps a pending desired chunk, and frees it otherwise.
                if (_desired.Contains(key)) continue;
                _bootstrap.Add(key);
                EnsureChunk(key);
                Enqueue(key, restitch: false);
            }
    }

    private void CreateMissing()
    {
        foreach (var key in _desired)
            if (EnsureChunk(key)) Enqueue(key, restitch: false);
    }

    private bool EnsureChunk(ChunkKey key)
    {
        if (_chunks.ContainsKey(key)) return false;

        var chunk = new TerrainChunk();
        chunk.Configure(
            key.Coord,
            key.Lod,
            SizeOf(key.Lod),
            ResolutionOf(key.Lod));
        _chunks[key] = chunk;
        AddChild(chunk);
        return true;
    }

    private void AssignNeighbours()
    {
        foreach (var key in _desired)
        {
            if (!_chunks.TryGetValue(key, out var chunk)) continue;

            float size = SizeOf(key.Lod);
            float half = size * 0.5f;
            // The 0.5 offset moves each sample just across the edge, into the neighbouring cell
            // rather than this one.
            const float epsilon = 0.5f;
            var origin = new Vector2(key.Coord.X * size, key.Coord.Y * size);
            var centre = origin + new Vector2(half, half);

            // Sample one point per side and corner; a corner takes the coarsest
            // of its own sample and its two adjacent sides.
            int west  = CoarsenessAt(new(origin.X - epsilon, centre.Y), key.Lod);
            int east  = CoarsenessAt(new(origin.X + size + epsilon, centre.Y), key.Lod);
            int north = CoarsenessAt(new(centre.X, origin.Y - epsilon), key.Lod);
            int south = CoarsenessAt(new(centre.X, origin.Y + size + epsilon), key.Lod);

            int northWest = Max3(west, north, CoarsenessAt(new(origin.X - epsilon, origin.Y - epsilon), key.Lod));
            int northEast = Max3(east, north, CoarsenessAt(new(origin.X + size + epsilon, origin.Y - epsilon), key.Lod));
            int southWest = Max3(west, south, CoarsenessAt(new(origin.X - epsilon, origin.Y + size + epsilon), key.Lod));
            int southEast = Max3(east, south, CoarsenessAt(new(origin.X + size + epsilon, origin.Y + size + epsilon), key.Lod));

            // The constructor takes south, north, west, east, then the corners as south-west,
            // south-east, north-west, north-east.
            chunk.Neighbours = new(south, north, west, east, southWest, southEast, northWest, northEast);
        }
    }

    /// <summary>Returns the coarseness of the leaf containing a world XZ sample point.</summary>
    private int CoarsenessAt(Vector2 point, int ownLod)
    {
        for (int lod = ownLod; lod < LodLevels; lod++)
        {
            float size = SizeOf(lod);
            var coord = new Vector2I(FloorToInt(point.X / size), FloorToInt(point.Y / size));
            // Returns how many levels coarser the covering leaf is than the caller, so 0 means the
            // same size. A finer neighbour is never matched here and also gives 0, as does a point
            // outside every desired leaf.
            if (_desired.Contains(new(coord, lod))) return lod - ownLod;
        }
        return 0;
    }

    private void QueueStaleBuilds(Vector2 focus)
    {
        // Neighbour LODs reach a built chunk as shader parameters, so a change of
        // neighbours needs no rebuild; only the queue's order is refreshed.
        SortQueue(focus);
    }

    private void Enqueue(ChunkKey key, bool restitch)
    {
        // A key being built is not queued again. A restitch asked for meanwhile is noted, and
        // Upload queues it once the running build has landed.
        lock (_inFlight) if (_inFlight.Contains(key)) { if (restitch) _rebuild.Add(key); return; }
        if (!_queued.Add(key)) return;
        _queue.Add(new(key, restitch, Distance: 0));
    }

    private void SortQueue(Vector2 focus)
    {
        for (int i = 0; i < _queue.Count; i++)
            _queue[i] = _queue[i] with { Distance = DistanceToRect(focus, RectOf(_queue[i].Key)) };

        // New chunks before restitches, then coarser LODs first,
        // followed by near-to-far horizontal distance.
        _queue.Sort((a, b) =>
        {
            // New chunks come before restitches, coarse before fine, and near before far. Large
            // areas get covered first, and edge fixes for chunks that are already visible come
            // last.
            if (a.IsRestitch != b.IsRestitch) return a.IsRestitch ? 1 : -1;
            if (a.Key.Lod != b.Key.Lod) return b.Key.Lod - a.Key.Lod;
            return a.Distance.CompareTo(b.Distance);
        });
    }

    // -- Build and upload -----------------------------------------------------
    private void Dispatch()
    {
        var surface = _surface;
        var token = _cancellation.Token;

        while (_queue.Count > 0 && _runningJobs < _maxConcurrentJobs)
        {
            var request = _queue[0];
            // Taking the front of the list follows the order set in SortQueue. Entries added after
            // the last sort are served in insertion order after that.
            _queue.RemoveAt(0);
            _queued.Remove(request.Key);

            // The chunk may have been freed since it was queued. If so, the request is dropped.
            if (!_chunks.TryGetValue(request.Key, out var chunk)) continue;

            // These values are copied into locals so the worker never reads the chunk node.
            var key = request.Key;
            float size = chunk.Size;
            int resolution = chunk.Resolution;
            float ox = chunk.OriginXZ.X, oz = chunk.OriginXZ.Y;
            bool withCollision = key.Lod <= CollisionLod;

            // The handoff lock is never held while meshing.
            lock (_inFlight) _inFlight.Add(key);
            Interlocked.Increment(ref _runningJobs);
            Task.Run(() =>
            {
                ChunkMeshData data = null;
                try
                {
                    if (!token.IsCancellationRequested)
                        data = ChunkMesher.Build(surface, ox, oz, size, resolution, withCollision);
                }
                catch (Exception exception)
                {
                    GD.PushError($"[terrain] chunk {key.Coord} L{key.Lod} failed to build: {exception}");
                }
                finally
                {
                    // A result is always posted, even when data is null after cancellation or an
                    // exception. Otherwise Upload would never remove the key from _inFlight, and
                    // Enqueue would refuse that key for good.
                    _completed.Enqueue(new() { Key = key, Data = data });
                    Interlocked.Decrement(ref _runningJobs);
                }
            });
        }
    }

    private void Upload()
    {
        var start = Time.GetTicksUsec();
        while (_completed.TryDequeue(out var result))
        {
            lock (_inFlight) _inFlight.Remove(result.Key);
            // That build may have read the ground from before the invalidation, so it runs again.
            if (_rebuild.Remove(result.Key)) Enqueue(result.Key, restitch: true);
            if (result.Data is not null && _chunks.TryGetValue(result.Key, out var chunk))
            {
                chunk.Apply(result.Data, _material);
                // This forces a layout pass next frame even if the focus has not moved. That
                // pass lets visibility and freeing of retired chunks catch up with the new
                // mesh.
                _layoutDirty = true; // Refresh visibility on the next layout pass.
            }

            // The budget is checked only after a result is handled, so every frame processes at
            // least one completed build. Whatever is left waits for the next frame; while loading
            // there is no budget.
            if (!Loading && Time.GetTicksUsec() - start >= (ulong)UploadBudgetUsec) break;
        }
    }

    /// <summary>
    /// Shows ready desired chunks. Retired chunks stay visible while they are
    /// ready and cover a desired chunk that is still pending, so the terrain
    /// never shows holes; bootstrap chunks still building over one stay hidden;
    /// all other retired chunks are freed.
    /// </summary>
    private void RefreshVisibility()
    {
        _pendingRects.Clear();
        _staleRects.Clear();
        _scratch.Clear();
        ReadyCount = 0;

        foreach (var key in _desired)
        {
            if (!_chunks.TryGetValue(key, out var chunk) || !chunk.IsReady)
                _pendingRects.Add(RectOf(key));
            else
                ReadyCount++;
        }

        // Keep retired terrain visible behind every currently missing chunk.
        foreach (var (key, chunk) in _chunks)
        {
            if (_desired.Contains(key)) continue;
            if (chunk.IsReady && OverlapsAny(chunk.Bounds, _pendingRects))
            {
                chunk.Visible = true;
                _staleRects.Add(chunk.Bounds);
            }
            // A bootstrap chunk still building is kept, hidden, while it overlaps a pending
            // chunk, so its build is not dropped before it can stand in.
            else if (chunk.IsReady || !_bootstrap.Contains(key) || !OverlapsAny(chunk.Bounds, _pendingRects))
            {
                _scratch.Add(key);
            }
        }

        // Freeing happens after the loop because _chunks cannot be modified while it is being
        // enumerated.
        foreach (var key in _scratch)
        {
            _chunks[key].QueueFree();
            _chunks.Remove(key);
            _bootstrap.Remove(key);
        }

        bool ground = true;
        foreach (var key in _desired)
        {
            if (!_chunks.TryGetValue(key, out var chunk))
            {
                ground = false;
                continue;
            }

            // A desired chunk stays hidden while any retained retired chunk overlaps it, so the
            // two meshes are not drawn over the same ground.
            chunk.Visible = chunk.IsReady && !OverlapsAny(chunk.Bounds, _staleRects);
            // Ground is covered when each desired chunk is either ready itself or under a visible
            // retired chunk. A desired key with no chunk at all counts as uncovered.
            ground &= chunk.IsReady || OverlapsAny(chunk.Bounds, _staleRects);
        }
        HasGroundCoverage = ground;
    }

    private static bool OverlapsAny(Rect2 rect, List<Rect2> others)
    {
        foreach (var other in others)
            if (rect.Intersects(other)) return true;
        return false;
    }

    // -- Geometry helpers -----------------------------------------------------
    private float SizeOf(int lod) => BaseChunkSize * (1 << lod);

    // Every LOD uses the same grid resolution.
    private int ResolutionOf(int lod) => Resolution;
    private Rect2 RectOf(ChunkKey key)
    {
        float size = SizeOf(key.Lod);
        return new(key.Coord.X * size, key.Coord.Y * size, size, size);
    }

    private Vector2 FocusXZ()
    {
        if (Target is null) return Vector2.Zero;
        var position = Target.GlobalPosition;
        return new(position.X, position.Z);
    }

    private static float DistanceToRect(Vector2 point, Rect2 rect)
    {
        // Each axis gap is 0 while the point lies within that axis's span.
        float dx = Math.Max(Math.Max(rect.Position.X - point.X, 0), point.X - rect.End.X);
        float dz = Math.Max(Math.Max(rect.Position.Y - point.Y, 0), point.Y - rect.End.Y);
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    private static int Max3(int a, int b, int c) => Math.Max(a, Math.Max(b, c));

    private static int FloorToInt(float value)
    {
        // A cast truncates toward zero, so negative values need one step down. For -2.5 the cast
        // gives -2, -2.5 < -2 holds, and the result is -3. Without this, cells on both sides of
        // zero would share coordinate 0.
        int truncated = (int)value;
        return value < truncated ? truncated - 1 : truncated;
    }

    private readonly record struct ChunkKey(Vector2I Coord, int Lod);

    private readonly record struct BuildRequest(ChunkKey Key, bool IsRestitch, float Distance);

    private sealed class BuildResult
    {
        public required ChunkKey Key { get; init; }
        public required ChunkMeshData Data { get; init; }
    }
}
