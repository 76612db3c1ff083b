using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.World.Streaming;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Foliage;

/// <summary>far band for living trees only. one multimesh card batch per tile.
/// each surviving cell becomes a camera-facing quad with an atlas frame</summary>
public sealed partial class TreeImpostorField : Node3D
{
	public const string NodeName = "Impostors";
	/// <summary>twenty floats per instance carry everything the card needs</summary>
	public const int Stride = 20;
	/// <summary>backstop only: the most survivors one tile may hold</summary>
	private const int HardCap = 2700;
	private const float MaxCardMetres = 28f;
	public const float ThinStart = 700f;
	public const float ThinEnd = 850f;
	public const float FarKeepFraction = 0.48f;
	private const int MaxPooledTiles = 48;

	private readonly Dictionary<Vector2I, MultiMeshInstance3D> _tiles = [];
	// far-kept survivor counts per tile: those sit at the front of the buffer, and a tree
	// chopped under the player must come out of that prefix too
	private readonly Dictionary<Vector2I, int> _tier0Counts = [];
	// tiles are parked and reused rather than freed and spawned on every crossing
	private readonly Stack<MultiMeshInstance3D> _pool = new();
	private readonly HashSet<Vector2I> _desired = [];
	private readonly HashSet<Vector2I> _inFlight = [];
	// a tile dropped while its job is running stays on the ledger until that worker retires
	private readonly Dictionary<Vector2I, BuildTicket> _tickets = [];
	// a tree chopped while a job was reading the ledger never reaches the ticket; this keeps
	// the stale copy from being uploaded and quietly undone
	private readonly HashSet<Vector2I> _stale = [];
	// orders rank by how close the tile already is, and anything beyond the worker cap waits
	// its turn instead of taking seats the near tiles need
	private readonly List<(Vector2I coord, float distance)> _queue = [];
	private readonly List<Vector2I> _scratch = [];
	private CancellationTokenSource _cancellation = new();
	private int _maxJobs = 1;
	private int _runningJobs;
	private readonly ConcurrentQueue<Result> _completed = new();
	/// <summary>
	/// Example: FadeStart 300 and StreamRange 400 give min(300, 355) - 5 = 295, so cards begin 5 m
	/// inside where mesh trees finish fading. A stream range of 0.5 or less means cards start at
	/// zero.
	/// </summary>
	public float InnerRadius => TreeMaterial.StreamRange > 0.5f
		? Mathf.Max(0f, Mathf.Min(TreeMaterial.FadeStart, TreeMaterial.StreamRange - 45f) - 5f)
		: 0f;

	public float Radius { get; private set; } = 1600f;
	private float _quality = 1f;
	public Node3D Target { get; set; }
	/// <summary>
	/// Starts infinitely far away so the first frame always lays out.
	/// </summary>
	private Vector2 _lastLayoutAt = new(float.MaxValue, float.MaxValue);
	private bool _dirty = true;
	private TerrainSurface _surface;

	public int TileCount => _tiles.Count;
	// every painted instance counts: this is what the field is holding
	public int InstanceCount
	{
		get
		{
			var n = 0;
			foreach (var tile in _tiles.Values)
			{
				var mesh = tile.Multimesh;
				// -1 means no cap, so every instance draws.
				if (mesh != null) n += mesh.VisibleInstanceCount >= 0 ? mesh.VisibleInstanceCount : mesh.InstanceCount;
			}
			return n;
		}
	}

	[Export] public float TileSize { get; set; } = 256f;
	[Export] public float UpdateMoveThreshold { get; set; } = 64f;
	[Export] public long UploadBudgetUsec { get; set; } = 1500;

	private ArrayMesh _card;

	public void Bind(TerrainSurface surface)
	{
		_surface = surface;
		_dirty = true;
	}

	public void SetQuality(float density, string setting)
	{
		var radius = setting.ToLowerInvariant() switch
		{
			"off" => 0f,
			"low" => ThinStart,
			"medium" or "med" => 1100f,
			_ => 1600f,
		};
		// the graphics draw distance caps the radius
		radius = Mathf.Min(radius, GraphicsSettings.DrawDistance);
		// The comparison uses the radius after the draw-distance cap, so a setting that caps to
		// the current value changes nothing.
		if (!Mathf.IsEqualApprox(radius, Radius) || !Mathf.IsEqualApprox(density, _quality))
		{
			Radius = radius;
			_quality = density;
			_dirty = true;
			// the shader dims a card between these two; follow a quality change the same way
			var shader = TreeImpostorAtlas.Material;
			if (shader != null)
			{
				// Example: a 1600 m radius starts dimming at 1360 m.
				shader.SetShaderParameter("far_start", radius * 0.85f);
				shader.SetShaderParameter("far_end", radius);
				shader.SetShaderParameter("thin_start", ThinStart);
				shader.SetShaderParameter("thin_end", ThinEnd);
			}
			// the terrain's forest reach follows the same radius
			TerrainMaterial.SetForestReach(radius);
			UpdateAllVisibilityRanges();
		}
	}

	// the atlas bakes after the field readies; OnAtlasBaked binds every tile once the material exists
	public override void _Ready()
	{
		_maxJobs = CpuBudget.BackgroundWorkers;
		_card = BuildCard();
		// Subscribing before the bake catches a bake that finishes inside the call.
		TreeImpostorAtlas.Baked += OnAtlasBaked;
		TreeImpostorAtlas.Bake(this);
	}

	public override void _EnterTree()
	{
		FellField.CellsChanged += OnCellsChanged;
		TreeMaterial.RangeChanged += ApplyRange;
	}

	// range motion must land here too rather than only in bind
	private void ApplyRange()
	{
		var shader = TreeImpostorAtlas.Material;
		if (shader != null)
		{
			shader.SetShaderParameter("fade_start", TreeMaterial.FadeStart);
			shader.SetShaderParameter("fade_end", TreeMaterial.FadeEnd);
		}
		UpdateAllVisibilityRanges();
		// InnerRadius reads TreeMaterial, so the wanted set has to be recomputed.
		_dirty = true;
	}

	// a chopped tree has to leave the card at once, not after the player steps off the tile;
	// every tile that read the cell is rebuilt at its normal rank, nearest-first like the rest
	private void OnCellsChanged(IReadOnlyList<TreeId> cells)
	{
		foreach (var cell in cells)
		{
			var tile = TreeIndex.TileOf(cell, TileSize);
			// Only tiles both held and wanted are rebuilt; one that is in flight is marked stale
			// by Enqueue.
			if (_tiles.ContainsKey(tile) && _desired.Contains(tile)) Enqueue(tile, 0f);
		}
	}

	public override void _ExitTree()
	{
		FellField.CellsChanged -= OnCellsChanged;
		TreeMaterial.RangeChanged -= ApplyRange;
		TreeImpostorAtlas.Baked -= OnAtlasBaked;
		// jobs cut short here post empty results; their tiles are asked for again on upload
		foreach (var coord in _inFlight) _stale.Add(coord);
		_cancellation.Cancel();
		_cancellation.Dispose();
		// A fresh source lets a node that re-enters the tree dispatch again.
		_cancellation = new CancellationTokenSource();
	}

	// the tiles carry the atlas material, so they all come along once it is baked
	private void OnAtlasBaked()
	{
		var shader = TreeImpostorAtlas.Material;
		if (shader == null) return;
		shader.SetShaderParameter("far_start", Radius * 0.85f);
		shader.SetShaderParameter("far_end", Radius);
		shader.SetShaderParameter("thin_start", ThinStart);
		shader.SetShaderParameter("thin_end", ThinEnd);
		ApplyRange();
		foreach (var tile in _tiles.Values) tile.MaterialOverride = shader;
		// pooled tiles get the new material too
		foreach (var tile in _pool) tile.MaterialOverride = shader;
	}

	public override void _Process(double delta)
	{
		if (_surface == null || Target == null || !GodotObject.IsInstanceValid(Target)) return;
		var t = Target.GlobalPosition;
		var focus = new Vector2(t.X, t.Z);
		if (_dirty || focus.DistanceTo(_lastLayoutAt) >= UpdateMoveThreshold)
		{
			_dirty = false;
			_lastLayoutAt = focus;
			Relayout(focus);
		}
		Dispatch();
		Upload();
	}

	/// <returns>true when a card was struck</returns>
	public bool RemoveTree(Vector3 position)
	{
		var baseTile = new Vector2I(Mathf.FloorToInt(position.X / TileSize), Mathf.FloorToInt(position.Z / TileSize));
		// own tile and the eight beside it: a card near the tile edge could otherwise stand
		// beside a tree the player is cutting and never be found
		for (var oz = -1; oz <= 1; oz++)
		for (var ox = -1; ox <= 1; ox++)
		{
			var coord = new Vector2I(baseTile.X + ox, baseTile.Y + oz);
			if (!_tiles.TryGetValue(coord, out var tile)) continue;
			var mesh = tile.Multimesh;
			if (mesh == null) continue;
			// With no recorded prefix, the whole buffer is treated as far-kept, so any strike
			// shortens the prefix too.
			var tier0 = _tier0Counts.GetValueOrDefault(coord, mesh.InstanceCount);
			if (!Strike(mesh, position, ref tier0)) continue;
			_tier0Counts[coord] = tier0;
			// Only a tile already thinned (count not -1) is re-capped, so the shortened prefix is
			// still what draws.
			if (mesh.VisibleInstanceCount >= 0) mesh.VisibleInstanceCount = tier0;
			return true;
		}
		return false;
	}

	// desired set and the pass that manages it: tiles outside the band drop
	private void Relayout(Vector2 focus)
	{
		_desired.Clear();
		if (_quality <= 0f || Radius <= InnerRadius)
		{
			// quality off drops every tile
			DropAllExcept(_desired);
			return;
		}

		// tiles are queued by their distance from a point ahead of the walker, while Radius still
		// decides whether a tile exists at all
		var shortest = TravelDetail.Ahead(focus, 4f);
		// Example: 1600 / 256 rounds up to 7, plus 1 gives 8, so a 17 x 17 block is tested. The
		// extra ring covers the focus sitting anywhere inside its own tile.
		var reach = Mathf.CeilToInt(Radius / TileSize) + 1;
		var center = new Vector2I(Mathf.FloorToInt(focus.X / TileSize), Mathf.FloorToInt(focus.Y / TileSize));
		for (var oz = -reach; oz <= reach; oz++)
		for (var ox = -reach; ox <= reach; ox++)
		{
			var coord = new Vector2I(center.X + ox, center.Y + oz);
			var rect = RectOf(coord);
			var near = NearestDistance(focus, rect);
			if (near >= Radius) continue;
			if (FurthestDistance(focus, rect) <= InnerRadius) continue;    // inside the mesh band
			_desired.Add(coord);

			if (!_tiles.TryGetValue(coord, out var tile))
			{
				if (_pool.Count > 0)
				{
					// a reused tile must wear the current atlas material
					tile = _pool.Pop();
					tile.Name = $"Impostors_{coord.X}_{coord.Y}";
					tile.MaterialOverride = TreeImpostorAtlas.Material;
					tile.Visible = false;
				}
				else
				{
					tile = new MultiMeshInstance3D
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
						PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off,
						// nothing exists yet; the worker below paints the tile in its own time and the
						// upload makes it visible
						Visible = false,
					};
					AddChild(tile);
				}
				_tiles[coord] = tile;
				Enqueue(coord, NearestDistance(shortest, rect));
			}
			else if (_tier0Counts.TryGetValue(coord, out var tier0) && tile.Multimesh != null)
			{
				// Held tiles only have their thinning refreshed: tiles wholly beyond ThinEnd draw
				// just the far-kept prefix, and nearer ones draw everything (-1).
				tile.Multimesh.VisibleInstanceCount = near >= ThinEnd ? tier0 : -1;
			}
		}

		DropAllExcept(_desired);
	}

	private void DropAllExcept(HashSet<Vector2I> keep)
	{
		_scratch.Clear();
		// Keys are gathered first because the dictionary cannot change while it is being
		// enumerated.
		foreach (var coord in _tiles.Keys) if (!keep.Contains(coord)) _scratch.Add(coord);
		foreach (var coord in _scratch)
		{
			// a job already running for this tile still retires into _completed, but by then its
			// ticket is marked and the upload drops it instead of repopulating a dropped tile
			if (_tickets.TryGetValue(coord, out var ticket)) ticket.Cancelled = true;
			var tile = _tiles[coord];
			_tiles.Remove(coord);
			_tier0Counts.Remove(coord);
			if (_pool.Count < MaxPooledTiles)
			{
				// clear the counts so a pooled tile never carries the last tile's instances
				tile.Visible = false;
				var mesh = tile.Multimesh;
				if (mesh != null)
				{
					mesh.VisibleInstanceCount = -1;
					// Zero instances empties the buffer, and -1 removes any thinning cap.
					mesh.InstanceCount = 0;
				}
				_pool.Push(tile);
			}
			else tile.QueueFree();
		}
	}

	// a tile already in flight is marked stale and asked for again when its job lands
	private void Enqueue(Vector2I coord, float distance)
	{
		// A coord is never queued while in flight, so there is never more than one job, and one
		// ticket, per tile.
		if (_inFlight.Contains(coord))
		{
			_stale.Add(coord);
			return;
		}
		// There is one queue entry per coord, and a repeat request only replaces its rank.
		for (var i = 0; i < _queue.Count; i++) if (_queue[i].coord == coord) { _queue[i] = (coord, distance); return; }
		_queue.Add((coord, distance));
	}

	private void Dispatch()
	{
		if (_queue.Count == 0) return;
		// Nearest first. A rebuild enqueued at distance 0 goes ahead of every streamed tile.
		_queue.Sort((a, b) => a.distance.CompareTo(b.distance));
		var surface = _surface;
		var token = _cancellation.Token;
		var ledger = FellField.Current?.Ledger ?? TreeLedger.Empty;
		var quality = _quality;
		// worker count only, never the finished-buffer count: completed tiles wait for upload
		while (_queue.Count > 0 && _runningJobs < _maxJobs)
		{
			var (coord, _) = _queue[0];
			_queue.RemoveAt(0);
			if (!_tiles.ContainsKey(coord)) continue;
			var area = RectOf(coord);
			var ticket = new BuildTicket();
			_tickets[coord] = ticket;
			_inFlight.Add(coord);
			Interlocked.Increment(ref _runningJobs);
			// Surface, token, ledger and quality are captured at dispatch, so the worker never
			// reads fields the main thread changes later.
			Task.Run(() =>
			{
				Result result;
				try
				{
					// A skipped job still posts an empty result, so in-flight and the worker count
					// unwind.
					result = token.IsCancellationRequested || ticket.Cancelled
						? new Result(coord, null, 0, 0, 0f, 0f, false, null)
						: ScatterPooled(coord, surface, area, quality, ledger);
				}
				catch (Exception exception)
				{
					// A failure posts a result too; the error is only printed at upload.
					result = new Result(coord, null, 0, 0, 0f, 0f, false, exception.ToString());
				}
				_completed.Enqueue(result);
				Interlocked.Decrement(ref _runningJobs);
			});
		}
	}

	// finished results are uploaded until the frame's budget is spent
	private void Upload()
	{
		var start = Time.GetTicksUsec();
		var budget = StreamBudget.Allowance(UploadBudgetUsec);
		if (budget <= 0) return;
		// This runs as a do-while, so one result is always taken once the allowance is positive,
		// even if that one upload alone overruns it.
		do
		{
			if (!_completed.TryDequeue(out var result)) break;
			// In-flight is cleared first so the re-enqueue below is accepted instead of just
			// marking the tile stale again.
			_inFlight.Remove(result.Coord);
			var cancelled = _tickets.Remove(result.Coord, out var ticket) && ticket.Cancelled;
			// the pooled buffer goes back on every path
			try
			{
				if (result.Error != null) GD.PrintErr($"[trees] impostor tile {result.Coord} scatter failed: {result.Error}");
				// a chop while the job ran invalidates the copy it read
				if (_stale.Remove(result.Coord))
				{
					Enqueue(result.Coord, 0f);
					// Inside a do-while, continue still passes through the budget check.
					continue;
				}
				if (!cancelled && _tiles.TryGetValue(result.Coord, out var tile) && _desired.Contains(result.Coord))
				{
					var mesh = tile.Multimesh;
					// The count is set before the buffer so the buffer length matches count *
					// Stride.
					mesh.InstanceCount = result.Count;
					if (result.Count > 0 && result.Buffer != null)
					{
						// the pooled rent is longer than the population, so the upload must name the
						// slots that carry it
						RenderingServer.MultimeshSetBuffer(mesh.GetRid(), result.Buffer.AsSpan(0, result.Count * Stride));
					}
					_tier0Counts[result.Coord] = result.Tier0Count;
					var rect = RectOf(result.Coord);
					// past the thin band only the far-kept prefix draws
					var distance = NearestDistance(_lastLayoutAt, rect);
					mesh.VisibleInstanceCount = distance >= ThinEnd ? result.Tier0Count : -1;
					// The tile is padded by 28 m on each side and card height on top. Example: a
					// 256 m tile with trees from Y 10 to 40 gives a box of 312 x 60 x 312.
					var aabb = new Vector3(rect.Size.X + 56f, result.MaxY - result.MinY + MaxCardMetres + 2f, rect.Size.Y + 56f);
					tile.CustomAabb = new Aabb(new Vector3(rect.Position.X - 28f, result.MinY - 2f, rect.Position.Y - 28f), aabb);
					ApplyVisibilityRange(tile, aabb);
					// an empty tile stays hidden
					tile.Visible = result.Count > 0;
					continue;
				}

				// a cancelled job whose tile is wanted again and still hidden asks for a rebuild
				if (cancelled && _tiles.TryGetValue(result.Coord, out var settled)
					&& !settled.Visible && _desired.Contains(result.Coord)) Enqueue(result.Coord, 0f);
			}
			finally
			{
				if (result.Pooled && result.Buffer != null) ArrayPool<float>.Shared.Return(result.Buffer);
			}
		} while (Time.GetTicksUsec() - start < (ulong)budget);
		StreamBudget.Spend(Time.GetTicksUsec() - start);
	}

	/// <summary>builds one tile's cards into a buffer of exact length</summary>
	public static (float[] buffer, int count, float minY, float maxY) Build(
		TerrainSurface surface, Rect2 area, float quality, TreeLedger ledger)
	{
		var (pooled, count, _, minY, maxY) = BuildIntoPool(surface, area, quality, ledger);
		// An empty tile returns a shared empty array rather than a rent.
		if (count == 0 || pooled == null)
		{
			if (pooled != null) ArrayPool<float>.Shared.Return(pooled);
			return (Array.Empty<float>(), 0, 0f, 0f);
		}
		// exact length: the multimesh buffer setter requires it
		var buffer = new float[count * Stride];
		Array.Copy(pooled, buffer, buffer.Length);
		ArrayPool<float>.Shared.Return(pooled);
		return (buffer, count, minY, maxY);
	}

	// far-kept survivors first, the rest after them, in one pooled buffer
	private static (float[] buffer, int count, int farCount, float minY, float maxY) BuildIntoPool(
		TerrainSurface surface, Rect2 area, float quality, TreeLedger ledger)
	{
		var (minX, minZ, cellsX, cellsZ) = TreeIndex.CellsOf(area);
		var far = ArrayPool<float>.Shared.Rent(HardCap * Stride);
		var near = ArrayPool<float>.Shared.Rent(HardCap * Stride);
		var minY = float.MaxValue;
		var maxY = float.MinValue;
		var farCount = 0;
		var nearCount = 0;
		Span<float> scratch = stackalloc float[15];
		// The cap is checked on the combined count, so neither rented array can receive more than
		// HardCap instances.
		for (var oz = 0; oz < cellsZ && farCount + nearCount < HardCap; oz++)
		for (var ox = 0; ox < cellsX && farCount + nearCount < HardCap; ox++)
		{
			var cx = minX + ox;
			var cz = minZ + oz;
			if (TreeIndex.At(surface, new TreeId(cx, cz), quality, scratch, out var placement, ledger))
			{
				var keepFar = IsFarKept(cx, cz);
				var (target, slot) = keepFar ? (far, farCount++) : (near, nearCount++);
				var position = placement.Position;
				var offset = slot * Stride;
				// identity basis; the shader turns the card using the yaw below
				target[offset] = 1f;
				target[offset + 1] = 0f;
				target[offset + 2] = 0f;
				target[offset + 3] = (float)position.X;
				target[offset + 4] = 0f;
				target[offset + 5] = 1f;
				target[offset + 6] = 0f;
				target[offset + 7] = (float)position.Y;
				target[offset + 8] = 0f;
				target[offset + 9] = 0f;
				target[offset + 10] = 1f;
				target[offset + 11] = (float)position.Z;
				// a bare tree gets a fixed pale tint
				var bareHere = placement.Bare;
				target[offset + 12] = bareHere ? 1.15f : Mathf.Clamp(placement.Tint.Item1, 0f, 1.5f);
				target[offset + 13] = bareHere ? 1.05f : Mathf.Clamp(placement.Tint.Item2, 0f, 1.5f);
				target[offset + 14] = bareHere ? 0.95f : Mathf.Clamp(placement.Tint.Item3, 0f, 1.5f);
				target[offset + 15] = keepFar ? 1f : 0f;
				target[offset + 16] = TreeImpostorAtlas.RowOf(placement.MeshIndex, bareHere);
				target[offset + 17] = placement.Yaw;
				target[offset + 18] = placement.Scale;
				target[offset + 19] = placement.Ao;
				minY = Mathf.Min(minY, (float)position.Y);
				maxY = Mathf.Max(maxY, (float)(position.Y + placement.Height));
			}
		}
		var total = farCount + nearCount;
		// Returning early here keeps the untouched min and max sentinels from reaching the bounds.
		if (total == 0)
		{
			ArrayPool<float>.Shared.Return(far);
			ArrayPool<float>.Shared.Return(near);
			return (null, 0, 0, 0f, 0f);
		}
		// Near survivors are appended right after the far prefix. The far rent has room because
		// total never exceeds HardCap.
		if (nearCount > 0) Array.Copy(near, 0, far, farCount * Stride, nearCount * Stride);
		ArrayPool<float>.Shared.Return(near);
		return (far, total, farCount, minY, maxY);
	}

	// hashed per cell: a fixed share of trees stays drawn past the thin band
	private static bool IsFarKept(int cx, int cz)
	{
		var hash = cx * 374761393 ^ cz * 668265263;
		var mixed = (hash ^ (hash >>> 13)) * 1274126177;
		// 0.48 * 65536 is 31457.28, and the cast keeps 31457, so about 48% of cells pass. The hash
		// depends only on the cell, so every rebuild keeps the same trees far.
		return (uint)((mixed ^ (mixed >>> 16)) & 0xFFFF) < (uint)(FarKeepFraction * 65536f);
	}

	// runs on a worker; the main thread uploads the pooled buffer and returns it
	private static Result ScatterPooled(Vector2I coord, TerrainSurface surface, Rect2 area, float quality, TreeLedger ledger)
	{
		var (pooled, count, farCount, minY, maxY) = BuildIntoPool(surface, area, quality, ledger);
		return new Result(coord, pooled, count, farCount, minY, maxY, pooled != null, null);
	}

	// unit quad standing on its base: the shader turns it toward the camera per instance
	private static ArrayMesh BuildCard()
	{
		using var arrays = new Godot.Collections.Array();
		arrays.Resize((int)Mesh.ArrayType.Max);
		arrays[(int)Mesh.ArrayType.Vertex] = new Vector3[]
		{
			new(-0.5f, 0f, 0f), new(0.5f, 0f, 0f), new(0.5f, 1f, 0f), new(-0.5f, 1f, 0f),
		};
		arrays[(int)Mesh.ArrayType.Normal] = new Vector3[]
		{
			Vector3.Back, Vector3.Back, Vector3.Back, Vector3.Back,
		};
		// V runs from 1 at the base to 0 at the top.
		arrays[(int)Mesh.ArrayType.TexUV] = new Vector2[]
		{
			new(0f, 1f), new(1f, 1f), new(1f, 0f), new(0f, 0f),
		};
		// Clockwise seen from +Z, the side the normals face, which Godot treats as the front.
		arrays[(int)Mesh.ArrayType.Index] = new[] { 0, 2, 1, 0, 3, 2 };
		var mesh = new ArrayMesh();
		mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
		return mesh;
	}

	// removes the first instance within chop reach of the position
	private static bool Strike(MultiMesh mesh, Vector3 position, ref int tier0Count)
	{
		var count = mesh.InstanceCount;
		if (count == 0) return false;
		var floats = mesh.Buffer;
		for (var i = 0; i < count; i++)
		{
			var o = i * Stride;
			var dx = (float)(floats[o + 3] - position.X);
			var dz = (float)(floats[o + 11] - position.Z);
			// Only the origin X (float 3) and Z (float 11) are compared. 0.25 is 0.5 m squared, so
			// only a card within half a metre on the ground plane is struck.
			if (dx * dx + dz * dz >= 0.25f) continue;
			if (i < tier0Count)
			{
				// tier-0 survivors live at the front: a hole there is filled from the prefix's
				// last entry, and that slot from the buffer's last
				var tier0 = tier0Count - 1;
				// Swap-removal keeps the rule that the first tier0Count instances are the far-kept
				// ones. Example: count 10, tier0Count 4, hit at 1: slot 3 moves into 1, slot 9
				// moves into 3, and the result is count 9 with tier0Count 3. Order inside either
				// group does not matter.
				if (i != tier0) Array.Copy(floats, tier0 * Stride, floats, o, Stride);
				if (tier0 != count - 1) Array.Copy(floats, (count - 1) * Stride, floats, tier0 * Stride, Stride);
				tier0Count = tier0;
			}
			else if (i != count - 1) Array.Copy(floats, (count - 1) * Stride, floats, o, Stride);
			// The setter needs a buffer of exactly count * Stride floats, so the tail is trimmed
			// off.
			var trimmed = new float[(count - 1) * Stride];
			Array.Copy(floats, trimmed, trimmed.Length);
			mesh.InstanceCount = count - 1;
			// an empty buffer is not set
			if (trimmed.Length > 0) mesh.Buffer = trimmed;
			return true;
		}
		return false;
	}

	private void UpdateAllVisibilityRanges()
	{
		foreach (var tile in _tiles.Values) ApplyVisibilityRange(tile, tile.CustomAabb.Size);
	}

	private void ApplyVisibilityRange(MultiMeshInstance3D tile, Vector3 aabbSize)
	{
		// Half the box diagonal. Example: for 312 x 60 x 312 the diagonal is about 445.3, so the
		// pad is about 222.7, and a 1600 m radius ends at about 1822.7. Before a tile's first
		// upload its box is zero, so its pad is zero.
		var pad = (float)(0.5 * aabbSize.Length());
		tile.VisibilityRangeBegin = Mathf.Max(0f, InnerRadius - pad);
		tile.VisibilityRangeEnd = Radius + pad;
		tile.VisibilityRangeBeginMargin = 4f;
		tile.VisibilityRangeEndMargin = 4f;
		tile.VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Disabled;
	}

	private Rect2 RectOf(Vector2I coord) => new(
		coord.X * TileSize, coord.Y * TileSize, TileSize, TileSize);

	private static float NearestDistance(Vector2 point, Rect2 rect)
	{
		var dx = (float)Math.Max(Math.Max(rect.Position.X - point.X, 0.0), point.X - rect.End.X);
		var dz = (float)Math.Max(Math.Max(rect.Position.Y - point.Y, 0.0), point.Y - rect.End.Y);
		return Mathf.Sqrt(dx * dx + dz * dz);
	}

	// farthest corner from the point; with NearestDistance it decides whether the whole tile
	// sits inside the mesh band
	private static float FurthestDistance(Vector2 point, Rect2 rect)
	{
		var dx = Math.Max(Mathf.Abs((float)(rect.Position.X - point.X)), Mathf.Abs((float)(rect.End.X - point.X)));
		var dz = Math.Max(Mathf.Abs((float)(rect.Position.Y - point.Y)), Mathf.Abs((float)(rect.End.Y - point.Y)));
		return Mathf.Sqrt(dx * dx + dz * dz);
	}

	private sealed class BuildTicket
	{
		// set when the tile is dropped while its job runs; the upload then discards the result
		public volatile bool Cancelled;
	}

	private sealed record Result(
		Vector2I Coord, float[] Buffer, int Count, int Tier0Count, float MinY, float MaxY, bool Pooled, string Error);
}
