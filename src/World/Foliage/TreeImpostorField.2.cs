/*
 * Streams far-off trees as flat cards: the ground around a moving target is split into square
 * tiles, and each tile in the ring between the near hand-over radius and the far radius gets one
 * hidden MultiMesh child. Each frame, _Process re-lays the ring when the target has moved far
 * enough, hands queued tiles, nearest first, to thread-pool jobs that build instance buffers from
 * the terrain and the fell ledger, and then uploads finished buffers on the main thread until a
 * time budget runs out. Workers touch only the captured inputs, the _completed queue and the job
 * counter; everything else is main-thread state. _inFlight and _stale work together so that a tile
 * changed mid-scatter has its old result thrown away and is queued again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Foliage
{
    // Far trees as one MultiMesh per tile. Every tree the ledger still shows between the
    // scene-tree hand-over (InnerRadius) and the far radius becomes one 20-float line: the
    // transform, the tint and the custom data (mesh index, yaw, scale, AO). The line is drawn on a
    // shared card with the impostor atlas material, so each tile is one draw call.
    //
    // Tiles are scattered on worker threads, nearest first, and uploaded under a per-frame time
    // budget. A felled cell rescatters the shown tiles it touches. Removing a tree strikes its
    // line out of the buffer: the last line is copied over it.
    public sealed partial class TreeImpostorField : Node3D
    {

        public const string NodeName = "Impostors";
        // The per-instance record width: 12 transform, 4 colour and 4 custom floats.
        public const int Stride = 20;
        // The most trees one tile scatters.
        private const int HardCap = 2700;
        // Room around a tile's rect and its trees' height range for the cards themselves.
        private const float MaxCardMetres = 16.0f;
        /// <summary>
        /// Side of a square tile in metres; it sets the tile coordinates, the tile rects and the
        /// coordinates TreeIndex.TileOf returns for changed cells.
        /// </summary>
        [Export] public float TileSize { get; set; } = 256.0f;
        /// <summary>
        /// A tile whose furthest corner is within this distance of the target is skipped entirely.
        /// </summary>
        [Export] public float InnerRadius { get; set; } = 140.0f;
        /// <summary>
        /// Relayout runs only when the target has moved this far in XZ since the last one, or when
        /// _dirty is set.
        /// </summary>
        [Export] public float UpdateMoveThreshold { get; set; } = 64.0f;
        /// <summary>
        /// Upload stops taking results once this many microseconds have passed; it checks only
        /// after each result, so one large upload can run past it.
        /// </summary>
        [Export] public long UploadBudgetUsec { get; set; } = 1500;
        /// <summary>
        /// Set by SetQuality; "off" makes it 0, which is below InnerRadius, so Relayout then drops
        /// every tile.
        /// </summary>
        public float Radius { get; private set; } = 1600.0f;
        public Node3D? Target { get; set; }
        public int TileCount => _tiles.Count;
        /// <summary>
        /// Tiles still waiting for their first scatter report zero instances.
        /// </summary>
        public int InstanceCount
        {
            get
            {
                var total = 0;
                foreach (var tile in _tiles.Values)
                {
                    total += tile.Multimesh?.InstanceCount ?? 0;
                }

                return total;
            }
        }

        /// <summary>
        /// Every tile node, keyed by tile coordinate, including hidden ones still waiting for a
        /// scatter.
        /// </summary>
        private readonly Dictionary<Vector2I, MultiMeshInstance3D> _tiles = new();
        /// <summary>
        /// Rebuilt from scratch by each Relayout; Upload discards results for tiles no longer in
        /// it.
        /// </summary>
        private readonly HashSet<Vector2I> _desired = new();
        /// <summary>
        /// Tiles with a job running; Enqueue marks these stale instead of queueing them twice.
        /// </summary>
        private readonly HashSet<Vector2I> _inFlight = new();
        /// <summary>
        /// Tiles whose running job will be out of date; Upload requeues them instead of showing the
        /// result.
        /// </summary>
        private readonly HashSet<Vector2I> _stale = new();
        /// <summary>
        /// Pending scatters with their priority distance; Dispatch sorts it ascending, so
        /// rescatters queued at 0 go first.
        /// </summary>
        private readonly List<(Vector2I coord, float distance)> _queue = new();
        /// <summary>
        /// The only collection written by worker threads; Upload drains it on the main thread.
        /// </summary>
        private readonly ConcurrentQueue<Result> _completed = new();
        private readonly List<Vector2I> _scratch = new();
        private TerrainSurface? _surface;
        private CancellationTokenSource _cancellation = new();
        private int _maxJobs = 1;
        /// <summary>
        /// Decremented by worker threads, hence the Interlocked calls on both sides.
        /// </summary>
        private int _runningJobs;
        private float _quality = 1.0f;
        /// <summary>
        /// Starts at the far corner of float space so the first distance check always passes.
        /// </summary>
        private Vector2 _lastLayoutAt = new Vector2(float.MaxValue, float.MaxValue);
        private bool _dirty = true;
        private ArrayMesh? _card;

        public void Bind(TerrainSurface surface)
        {
            _surface = surface;
            _dirty = true;
        }

        /// <summary>
        /// The setting is matched case-insensitively: "Med" becomes "med" and gives 1100 m, so the
        /// fade begins at 935 m; any unknown word gives 1600 m. If the atlas material does not
        /// exist yet, OnAtlasBaked sets these parameters later.
        /// </summary>
        public void SetQuality(float density, string setting)
        {
            var radius = setting.ToLowerInvariant() switch
            {
                "off" => 0.0f,
                "low" => 700.0f,
                "medium" or "med" => 1100.0f,
                _ => 1600.0f,
            };

            // Nothing changes when both radius and density are about equal to the current ones, so
            // no relayout is forced.
            if (Mathf.IsEqualApprox(radius, Radius) && Mathf.IsEqualApprox(density, _quality))
            {
                return;
            }

            Radius = radius;
            _quality = density;
            _dirty = true;
            var material = TreeImpostorAtlas.Material;
            material?.SetShaderParameter("far_start", radius * 0.85f);
            material?.SetShaderParameter("far_end", radius);
        }

        /// <summary>
        /// With eight processors, (8 - 2) / 2 allows three jobs at once; with two or three
        /// processors, the zero is raised to one.
        /// </summary>
        public override void _Ready()
        {
            // Leave cores for the renderer and the main thread, so the scatter jobs are slow
            // rather than hitchy.
            _maxJobs = Math.Max(1, (Environment.ProcessorCount - 2) / 2);
            _card = BuildCard();
            // Subscribing before the bake starts means a Baked raised during Bake is still
            // handled.
            TreeImpostorAtlas.Baked += OnAtlasBaked;
            TreeImpostorAtlas.Bake(this);
        }

        public override void _EnterTree()
        {
            // Paired with the unsubscribe in _ExitTree, so the handler is attached only while the
            // node is in the tree.
            FellField.CellsChanged += OnCellsChanged;
        }

        // Leaving the tree: the static events must not keep this node reachable, and the
        // scatter jobs still running are cancelled.
        public override void _ExitTree()
        {
            FellField.CellsChanged -= OnCellsChanged;
            TreeImpostorAtlas.Baked -= OnAtlasBaked;
            // Jobs cut short here post empty results; their tiles are asked for again on upload.
            foreach (var coord in _inFlight) _stale.Add(coord);
            _cancellation.Cancel();
            _cancellation.Dispose();
            // A fresh source gives jobs dispatched after re-entry an uncancelled token; jobs
            // already running keep the old, cancelled one, which they check only before
            // scattering.
            _cancellation = new CancellationTokenSource();
        }

        private void OnCellsChanged(IReadOnlyList<TreeId> cells)
        {
            // A changed cell rescatters every shown tile it touches, ahead of the queue. A tile
            // not yet scattered needs nothing: its first scatter reads the current ledger.
            foreach (var cell in cells)
            {
                // Only tiles both built and still wanted are queued; a cell in a tile that is not
                // shown is ignored.
                var tile = TreeIndex.TileOf(cell, TileSize);
                if (_tiles.ContainsKey(tile) && _desired.Contains(tile))
                {
                    Enqueue(tile, 0.0f);
                }
            }
        }

        /// <summary>
        /// Tiles built before the bake finished got a null MaterialOverride, so every existing tile
        /// is given the material here. With a 1600 m radius, the fade runs from 1360 m to 1600 m.
        /// </summary>
        private void OnAtlasBaked()
        {
            var material = TreeImpostorAtlas.Material;
            if (material is null)
            {
                return;
            }

            material.SetShaderParameter("far_start", Radius * 0.85f);
            material.SetShaderParameter("far_end", Radius);
            foreach (var tile in _tiles.Values)
            {
                tile.MaterialOverride = material;
            }
        }

        public override void _Process(double delta)
        {
            if (_surface is null || Target is null || !GodotObject.IsInstanceValid(Target))
            {
                return;
            }

            // Only X and Z matter; the tile grid is flat.
            var position = Target.GlobalPosition;
            var focus = new Vector2(position.X, position.Z);
            if (_dirty || focus.DistanceTo(_lastLayoutAt) >= UpdateMoveThreshold)
            {
                _dirty = false;
                _lastLayoutAt = focus;
                Relayout(focus);
            }

            // Order matters: a relayout queues new tiles this frame, Dispatch starts as many as
            // the job limit allows, and Upload shows whatever has finished.
            Dispatch();
            Upload();
        }

        // Strikes the impostor standing within 0.5 m of the position out of its tile or a
        // neighbouring one. Returns whether one was removed.
        public bool RemoveTree(Vector3 position)
        {
            // For example, with 256 m tiles, X = 300 gives floor(1.17) = 1. The neighbouring tiles
            // are searched too, row by row, and both loops stop at the first strike.
            var tile = new Vector2I(Mathf.FloorToInt(position.X / TileSize), Mathf.FloorToInt(position.Z / TileSize));
            var removed = false;
            for (var dz = -1; dz <= 1 && !removed; dz++)
            {
                for (var dx = -1; dx <= 1 && !removed; dx++)
                {
                    if (!_tiles.TryGetValue(new Vector2I(tile.X + dx, tile.Y + dz), out var tileInstance)
                        || tileInstance.Multimesh is not { } mesh)
                    {
                        continue;
                    }

                    removed = Strike(mesh, position);
                }
            }

            return removed;
        }

        private void Relayout(Vector2 focus)
        {
            _desired.Clear();
            if (_quality <= 0.0f || Radius <= InnerRadius)
            {
                // _desired was just emptied, so this frees every tile.
                DropAllExcept(_desired);
                return;
            }

            // The ring reaches one tile past the radius: 1600 m over 256 m tiles gives ceil(6.25)
            // + 1 = 8, so 17 by 17 candidate tiles are tested.
            var ring = Mathf.CeilToInt(Radius / TileSize) + 1;
            var focusTile = new Vector2I(Mathf.FloorToInt(focus.X / TileSize), Mathf.FloorToInt(focus.Y / TileSize));
            for (var dz = -ring; dz <= ring; dz++)
            {
                for (var dx = -ring; dx <= ring; dx++)
                {
                    var coord = new Vector2I(focusTile.X + dx, focusTile.Y + dz);
                    var rect = RectOf(coord);
                    var nearest = NearestDistance(focus, rect);
                    if (nearest >= Radius)
                    {
                        continue; // The whole tile is past the far distance.
                    }

                    if (FurthestDistance(focus, rect) <= InnerRadius)
                    {
                        continue; // The whole tile is inside the scene-tree LOD hand-over.
                    }

                    _desired.Add(coord);
                    // An existing tile keeps its current buffer and is not queued again.
                    if (_tiles.ContainsKey(coord))
                    {
                        continue;
                    }

                    var tile = new MultiMeshInstance3D
                    {
                        Name = $"Impostors_{coord.X}_{coord.Y}",
                        Multimesh = new MultiMesh
                        {
                            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                            UseColors = true,
                            UseCustomData = true,
                            Mesh = _card,
                        },
                        MaterialOverride = TreeImpostorAtlas.Material,
                        CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                        GIMode = GeometryInstance3D.GIModeEnum.Disabled,
                        PhysicsInterpolationMode = Node.PhysicsInterpolationModeEnum.Off,
                        Visible = false, // Shown once its scatter lands.
                    };
                    _tiles[coord] = tile;
                    // Adding it hidden lets the node exist, and be rescattered, before any data is
                    // ready.
                    AddChild(tile, false, InternalMode.Disabled);
                    // Nearest first.
                    Enqueue(coord, nearest);
                }
            }

            DropAllExcept(_desired);
        }

        /// <summary>
        /// Coordinates are gathered first, because removing from _tiles while enumerating its keys
        /// would throw. A dropped tile still in flight is skipped later in Upload, since it is gone
        /// from _tiles.
        /// </summary>
        private void DropAllExcept(HashSet<Vector2I> keep)
        {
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
                _tiles[coord].QueueFree();
                _tiles.Remove(coord);
            }
        }

        /// <summary>
        /// At most one queue entry per tile: a repeat request replaces the stored distance, so a
        /// changed cell's 0 moves an existing entry to the front.
        /// </summary>
        private void Enqueue(Vector2I coord, float distance)
        {
            if (_inFlight.Contains(coord))
            {
                _stale.Add(coord);
                return;
            }

            for (var i = 0; i < _queue.Count; i++)
            {
                if (_queue[i].coord == coord)
                {
                    _queue[i] = (coord, distance);
                    return;
                }
            }

            _queue.Add((coord, distance));
        }

        private void Dispatch()
        {
            if (_queue.Count == 0)
            {
                return;
            }

            // Sorting each frame puts newly queued near tiles ahead of older far ones.
            _queue.Sort((a, b) => a.distance.CompareTo(b.distance));
            var surface = _surface!; // _Process already guarded; Dispatch is called there only.
            var token = _cancellation.Token;
            // The jobs capture their inputs here, on the main thread, never the live state.
            var ledger = FellField.Current?.Ledger ?? TreeLedger.Empty;
            var quality = _quality;
            while (_queue.Count > 0 && _runningJobs < _maxJobs)
            {
                var (coord, _) = _queue[0];
                _queue.RemoveAt(0);
                // The tile may have been dropped by a relayout since it was queued.
                if (!_tiles.ContainsKey(coord))
                {
                    continue;
                }

                var area = RectOf(coord);
                _inFlight.Add(coord);
                Interlocked.Increment(ref _runningJobs);
                Task.Run(
                    () =>
                    {
                        Result result;
                        try
                        {
                            // A job that starts after cancellation skips the scatter but still
                            // posts a result, so _inFlight and _runningJobs are settled.
                            result = token.IsCancellationRequested
                                ? new Result(coord, Array.Empty<float>(), 0, 0f, 0f, null)
                                : Scatter(coord, surface, area, quality, ledger);
                        }
                        catch (Exception error)
                        {
                            // A failed scatter draws no impostors for the tile; the error is
                            // reported when the result is uploaded.
                            result = new Result(coord, Array.Empty<float>(), 0, 0f, 0f, error.ToString());
                        }

                        _completed.Enqueue(result);
                        // Decremented only after the result is queued, so the job limit counts a
                        // job until its result can be seen.
                        Interlocked.Decrement(ref _runningJobs);
                    });
            }
        }

        /// <summary>
        /// The do-while tries at least one result every frame, even with a zero budget.
        /// </summary>
        private void Upload()
        {
            var start = Time.GetTicksUsec();
            do
            {
                if (!_completed.TryDequeue(out var result))
                {
                    break;
                }

                // Cleared first, so a requeue below is not turned back into a stale mark.
                _inFlight.Remove(result.Coord);
                if (result.Error is not null)
                {
                    GD.PushError($"[trees] impostor tile {result.Coord} scatter failed: {result.Error}");
                }

                // A failed or cancelled result also takes this path when stale, so its tile is
                // scattered again.
                if (_stale.Remove(result.Coord))
                {
                    // A change arrived while this tile was scattering: the result is out of
                    // date, rescatter fresh.
                    Enqueue(result.Coord, 0.0f);
                    continue;
                }

                if (!_tiles.TryGetValue(result.Coord, out var tile) || !_desired.Contains(result.Coord))
                {
                    continue;
                }

                var mesh = tile.Multimesh;
                // Count first: the buffer's size must match it.
                mesh.InstanceCount = result.Count;
                if (result.Count > 0)
                {
                    mesh.Buffer = result.Buffer;
                }

                var rect = RectOf(result.Coord);
                // Example: the tile at 256..512 with trees from Y 10 to 40 gets a box from (240,
                // 8, 240) sized 288 by 48 by 288, covering Y 8 to 56; the 16 m pads give room to
                // cards reaching past the rect.
                tile.CustomAabb = new Aabb(
                    new Vector3(rect.Position.X - MaxCardMetres, result.MinY - 2.0f, rect.Position.Y - MaxCardMetres),
                    new Vector3(
                        rect.Size.X + 2.0f * MaxCardMetres,
                        result.MaxY - result.MinY + MaxCardMetres + 2.0f,
                        rect.Size.Y + 2.0f * MaxCardMetres));
                // Tiles with no trees, including failed scatters, stay hidden.
                tile.Visible = result.Count > 0;
            }
            while (Time.GetTicksUsec() - start < (ulong)UploadBudgetUsec);
        }

        /// <summary>
        /// Walks the ledger cells covering the area, row by row along Z and then X, and writes one
        /// Stride-wide line per placed tree until HardCap. Public and static, so it uses only its
        /// arguments and can run on any thread.
        /// </summary>
        public static (float[] Buffer, int Count, float MinY, float MaxY) Build(TerrainSurface surface, Rect2 area, float quality, TreeLedger ledger)
        {
            var (firstX, firstZ, width, depth) = TreeIndex.CellsOf(area);
            var data = new List<float>(1024);
            var minY = float.MaxValue;
            var maxY = float.MinValue;
            var count = 0;
            // One 15-float scratch on the stack is reused by TreeIndex.At for every cell.
            Span<float> scratch = stackalloc float[15];
            for (var z = 0; z < depth && count < HardCap; z++)
            {
                for (var x = 0; x < width && count < HardCap; x++)
                {
                    if (!TreeIndex.At(surface, new TreeId(firstX + x, firstZ + z), quality, scratch, out var placement, ledger))
                    {
                        continue;
                    }

                    var origin = placement.Position;
                    // Transform rows: an identity basis with the origin in the last column.
                    data.Add(1f);
                    data.Add(0f);
                    data.Add(0f);
                    data.Add(origin.X);
                    data.Add(0f);
                    data.Add(1f);
                    data.Add(0f);
                    data.Add(origin.Y);
                    data.Add(0f);
                    data.Add(0f);
                    data.Add(1f);
                    data.Add(origin.Z);
                    // Colour: the tint.
                    data.Add(Mathf.Clamp(placement.Tint.Item1, 0f, 1.5f));
                    data.Add(Mathf.Clamp(placement.Tint.Item2, 0f, 1.5f));
                    data.Add(Mathf.Clamp(placement.Tint.Item3, 0f, 1.5f));
                    data.Add(1f);
                    // Custom data: mesh index, yaw, scale, AO.
                    data.Add((float)placement.MeshIndex);
                    data.Add(placement.Yaw);
                    data.Add(placement.Scale);
                    data.Add(placement.Ao);
                    minY = MathF.Min(minY, origin.Y);
                    // The top bound includes the tree height, so the box covers the whole card,
                    // not just its foot.
                    maxY = MathF.Max(maxY, origin.Y + placement.Height);
                    count++;
                }
            }

            if (count == 0)
            {
                // No trees gives an empty buffer and zero bounds; Upload then hides the tile.
                return (Array.Empty<float>(), 0, 0f, 0f);
            }

            return (data.ToArray(), count, minY, maxY);
        }

        /// <summary>
        /// The job body: the tile coordinate is attached so Upload can find the tile, and Error is
        /// null on success.
        /// </summary>
        private static Result Scatter(Vector2I coord, TerrainSurface surface, Rect2 area, float quality, TreeLedger ledger)
        {
            var (buffer, count, minY, maxY) = Build(surface, area, quality, ledger);
            return new Result(coord, buffer, count, minY, maxY, null);
        }

        // A unit quad standing on its base, facing +Z.
        private static ArrayMesh BuildCard()
        {
            var arrays = new Godot.Collections.Array();
            arrays.Resize((int)Mesh.ArrayType.Max);
            arrays[(int)Mesh.ArrayType.Vertex] = new[]
            {
                new Vector3(-0.5f, 0f, 0f),
                new Vector3(0.5f, 0f, 0f),
                new Vector3(0.5f, 1f, 0f),
                new Vector3(-0.5f, 1f, 0f),
            };
            arrays[(int)Mesh.ArrayType.Normal] = new[] { Vector3.Back, Vector3.Back, Vector3.Back, Vector3.Back };
            arrays[(int)Mesh.ArrayType.TexUV] = new[]
            {
                new Vector2(0f, 1f),
                new Vector2(1f, 1f),
                new Vector2(1f, 0f),
                new Vector2(0f, 0f),
            };
            arrays[(int)Mesh.ArrayType.Index] = new[] { 0, 2, 1, 0, 3, 2 };
            var mesh = new ArrayMesh();
            mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
            return mesh;
        }

        /// <summary>
        /// Offsets 3 and 11 are the origin X and Z in the row-major transform Build writes, and
        /// 0.25 is 0.5 squared, so only a tree within 0.5 m in XZ matches. Only the first match is
        /// removed.
        /// </summary>
        private static bool Strike(MultiMesh mesh, Vector3 position)
        {
            var count = mesh.InstanceCount;
            if (count == 0)
            {
                return false;
            }

            var buffer = mesh.Buffer;
            for (var i = 0; i < count; i++)
            {
                var offset = i * Stride;
                var dx = buffer[offset + 3] - position.X;
                var dz = buffer[offset + 11] - position.Z;
                if (dx * dx + dz * dz >= 0.25f)
                {
                    continue;
                }

                // Copying the last line over the hit keeps the lines packed, but changes the
                // instance order.
                if (i != count - 1)
                {
                    Array.Copy(buffer, (count - 1) * Stride, buffer, offset, Stride);
                }

                var trimmed = new float[(count - 1) * Stride];
                Array.Copy(buffer, trimmed, trimmed.Length);
                mesh.InstanceCount = count - 1;
                // When the last tree goes, only the count is set to zero and the buffer is left
                // alone.
                if (trimmed.Length != 0)
                {
                    mesh.Buffer = trimmed;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Tile (-1, 2) with 256 m tiles covers X -256..0 and Z 512..768.
        /// </summary>
        private Rect2 RectOf(Vector2I coord)
        {
            return new Rect2(coord.X * TileSize, coord.Y * TileSize, TileSize, TileSize);
        }

        /// <summary>
        /// Distance from the point to the rect's closest point, 0 when the point is inside. A focus
        /// at X 600 beside a rect ending at 512, level with it in Z, is 88 m away.
        /// </summary>
        private static float NearestDistance(Vector2 point, Rect2 rect)
        {
            var dx = Math.Max(Math.Max(rect.Position.X - point.X, 0f), point.X - rect.End.X);
            var dy = Math.Max(Math.Max(rect.Position.Y - point.Y, 0f), point.Y - rect.End.Y);
            return MathF.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Distance to the farthest corner: from the centre of a 256 m tile it is about 181 m,
        /// which exceeds the default 140 m InnerRadius, so the tile under the target is still kept.
        /// </summary>
        private static float FurthestDistance(Vector2 point, Rect2 rect)
        {
            var dx = Math.Max(MathF.Abs(rect.Position.X - point.X), MathF.Abs(rect.End.X - point.X));
            var dy = Math.Max(MathF.Abs(rect.Position.Y - point.Y), MathF.Abs(rect.End.Y - point.Y));
            return MathF.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Cancelled and failed jobs carry an empty buffer with Count 0; only failures set Error.
        /// </summary>
        private sealed record Result(Vector2I Coord, float[] Buffer, int Count, float MinY, float MaxY, string? Error);
    }
}
