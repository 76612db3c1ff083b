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
/// The little things that make a ground read as somewhere someone lives rather than a slab:
/// small props scattered in square tiles around Target. Each tile is built on a worker task
/// (at most CpuBudget.Workers at once) and uploaded on the main thread within the shared
/// stream budget. Tiles that leave the reach are pooled, up to MaxPooledTiles, before being freed.
///
/// The Litter, Cover and Seabed flags pick which builder fills the tiles; with none set the
/// field holds the general scatter. Fell cells that change are rebuilt through Invalidate.
/// </summary>
public sealed partial class PropField : Node3D
{
	/// <summary>Node name of the general scatter field.</summary>
	public const string NodeName = "Props";

	/// <summary>Node name of the ground litter field.</summary>
	public const string LitterNodeName = "Litter";

	/// <summary>Node name of the ground cover field.</summary>
	public const string CoverNodeName = "Cover";

	/// <summary>Node name of the seabed flora field.</summary>
	public const string SeabedNodeName = "Seabed";

	/// <summary>Kept cold a tile past its stay, so travelling back does not rebuild every chunk.</summary>
	const int MaxPooledTiles = 32;

	TerrainSurface _surface;

	/// <summary>
	/// Changed by workers as well as the main thread, so only touched through Interlocked.
	/// </summary>
	int _runningJobs;

	[Export] public float TileSize            { get; set; } = 64f;
	[Export] public float Radius              { get; set; } = 128f;
	[Export] public float UpdateMoveThreshold { get; set; } = 12f;
	[Export] public long  UploadBudgetUsec    { get; set; } = 2500L;

	readonly Dictionary<Vector2I, PropTile>           _tiles     = new();
	readonly Stack<PropTile>                          _pool      = new();
	readonly HashSet<Vector2I>                        _desired   = new();
	readonly HashSet<Vector2I>                        _inFlight  = new();
	/// <summary>
	/// One ticket per coord in flight; DropAllExcept sets Cancelled so a build finishing for a
	/// dropped tile is not applied.
	/// </summary>
	readonly Dictionary<Vector2I, BuildTicket>        _tickets   = new();
	/// <summary>
	/// Coords invalidated while their build was running, requeued once the result lands.
	/// </summary>
	readonly HashSet<Vector2I>                        _stale     = new();
	readonly List<(Vector2I Coord, float Distance)>   _queue     = new();
	readonly ConcurrentQueue<Result>                  _completed = new();
	readonly List<Vector2I>                           _scratch   = new();
	CancellationTokenSource                           _cancellation = new();

	int     _maxJobs      = 1;
	float   _quality      = 1f;
	/// <summary>
	/// Far-off start so the first Tick always lays out.
	/// </summary>
	Vector2 _lastLayoutAt = new(float.MaxValue, float.MaxValue);
	bool    _dirty        = true;

	/// <summary>
	/// Kept rather than recomputed: the reach used at the last layout, so a change in
	/// GroundClutterReach of a quarter tile or more triggers a new layout.
	/// Written from the main thread only, like every other _field.
	/// </summary>
	float _lastReach = -1f;

	/// <summary>Tiles are filled by GroundLitter.</summary>
	public bool Litter { get; init; }

	/// <summary>Tiles are filled by GroundCover.</summary>
	public bool Cover { get; init; }

	/// <summary>
	/// Tiles are filled by SeabedFlora. Like Litter and Cover, it is dropped entirely below
	/// a quality density of 0.6 and never casts bush shadows.
	/// </summary>
	public bool Seabed { get; init; }

	public Node3D Target { get; set; }

	public int TileCount => _tiles.Count;
	public int InstanceCount
	{
		get
		{
			int count = 0;
			foreach (var (_, tile) in _tiles)
			{
				count += tile.InstanceCount;
			}

			return count;
		}
	}

	public bool IsSettled => _queue.Count == 0 && _inFlight.Count == 0 && _completed.IsEmpty;

	public void Bind(TerrainSurface surface)
	{
		_surface = surface;
		_dirty = true;
	}

	public override void _Ready()
	{
		if (LaunchOptions.Headless)
		{
			SetProcess(false);
			return;
		}

		_maxJobs = CpuBudget.Workers;
		_quality = QualityDensity(GameSettings.GrassQuality);
	}

	string               _appliedQuality    = string.Empty;
	float                _appliedBushShadowRange = -1f;

	public override void _EnterTree()
	{
		_appliedQuality = GameSettings.GrassQuality;
		GameSettings.OnSettingsChanged += RebuildOnQualityChange;
		FellField.CellsChanged         += OnCellsChanged;
	}

	void OnCellsChanged(IReadOnlyList<TreeId> cells)
	{
		foreach (TreeId cell in cells)
		{
			// Each fell cell covers a 5 by 5 world square: cell (3, -2) becomes the rect at (15,
			// -10) sized 5.
			Invalidate(new Rect2(cell.Cx * 5f,
			                     cell.Cz * 5f,
			                     5f, 5f));
		}
	}

	void RebuildOnQualityChange()
	{
		// A changed bush shadow range only needs a new layout; a changed grass quality
		// drops every tile so they are rebuilt at the new density.
		if (!Mathf.IsEqualApprox(GraphicsSettings.BushShadowRange, _appliedBushShadowRange))
		{
			_dirty = true;
		}

		if (GameSettings.GrassQuality == _appliedQuality)
		{
			return;
		}

		_appliedQuality = GameSettings.GrassQuality;
		// An empty keep set drops every tile; the relayout that follows recreates them at the new
		// density.
		DropAllExcept(new HashSet<Vector2I>());
		_dirty = true;
	}

	public override void _ExitTree()
	{
		GameSettings.OnSettingsChanged -= RebuildOnQualityChange;
		FellField.CellsChanged         -= OnCellsChanged;

		// Builds cut short here post empty data, so their tiles are built again on upload.
		foreach (var coord in _inFlight) _stale.Add(coord);
		// Replaced after cancelling so the field can enter the tree again and still dispatch.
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
		catch (Exception exception)
		{
			GD.Print($"[props] tick failed, disabling: {exception}");
			// With no surface, _Process returns early until Bind is called again.
			_surface = null;
		}
	}

	void Tick()
	{
		var  position = Target.GlobalPosition;
		var  focus    = new Vector2(position.X, position.Z);
		// On the ground's own distance, not the skyline's: the same reach Relayout uses.
		float reach = TravelDetail.GroundClutterReach(Radius);

		// With TileSize 64 the reach must change by 16 or more to force a layout.
		if (_dirty || focus.DistanceTo(_lastLayoutAt) >= UpdateMoveThreshold || Mathf.Abs(reach - _lastReach) >= TileSize * 0.25f)
		{
			_dirty = false;
			_lastLayoutAt = focus;
			_lastReach    = reach;
			_quality      = QualityDensity(GameSettings.GrassQuality);
			Relayout(focus);
		}

		Dispatch();
		Upload();
	}

	/// <summary>
	/// Requeues every wanted tile that overlaps the area, at top priority.
	/// </summary>
	public void Invalidate(Rect2 area)
	{
		foreach (var (coord, tile) in _tiles)
		{
			if (tile.Area.Intersects(area) && _desired.Contains(coord))
			{
				Enqueue(coord, 0f);
			}
		}
	}

	void Relayout(Vector2 focus)
	{
		_desired.Clear();

		// Low density (0.5) removes litter, cover and seabed tiles entirely.
		if (_quality <= 0f || ((Litter || Cover || Seabed) && _quality < 0.6f))
		{
			DropAllExcept(_desired);
			return;
		}

		float shadowRange = GraphicsSettings.BushShadowRange;
		_appliedBushShadowRange = shadowRange;

		var    ahead    = TravelDetail.Ahead(focus, 1.5f);
		float  radius   = TravelDetail.GroundClutterReach(Radius);

		if (radius <= 0f)
		{
			DropAllExcept(_desired);
			return;
		}

		// One ring past the reach: with reach 128 and TileSize 64 this is 3, a 7 by 7 block of
		// candidates, of which only tiles whose nearest edge is closer than the reach are kept.
		int coverage = Mathf.CeilToInt(radius / TileSize) + 1;
		var centre   = new Vector2I(Mathf.FloorToInt(focus.X / TileSize),
		                            Mathf.FloorToInt(focus.Y / TileSize));

		for (int row = -coverage; row <= coverage; row++)
		{
			for (int column = -coverage; column <= coverage; column++)
			{
				var coord  = new Vector2I(centre.X + column, centre.Y + row);
				var area   = RectOf(coord);
				float distance = DistanceToRect(focus, area);

				if (distance >= radius)
				{
					continue;
				}

				_desired.Add(coord);

				if (!_tiles.TryGetValue(coord, out var tile))
				{
					// Pooled tiles are still children, so only a new tile is added.
					if (_pool.Count > 0)
					{
						tile = _pool.Pop();
						tile.Configure(coord, area);
					}
					else
					{
						tile = new PropTile();
						tile.Configure(coord, area);
						AddChild(tile);
					}

					_tiles[coord] = tile;
					// Priority is the distance from the ahead point rather than from the focus, so
					// tiles on that side build first.
					Enqueue(coord, DistanceToRect(ahead, area));
				}

				// Hysteresis: shadows switch on below shadowRange but only off from shadowRange
				// plus half a tile, e.g. on under 40 and off from 72 with TileSize 64, so a tile
				// near the edge does not flicker.
				tile.BushShadows = !Litter && !Cover && !Seabed &&
				                   distance < (tile.BushShadows ? shadowRange + TileSize * 0.5f : shadowRange);
			}
		}

		DropAllExcept(_desired);
	}

	void DropAllExcept(HashSet<Vector2I> keep)
	{
		_scratch.Clear();

		// Collected first because _tiles cannot change while it is enumerated.
		foreach (var coord in _tiles.Keys)
		{
			if (!keep.Contains(coord))
			{
				_scratch.Add(coord);
			}
		}

		foreach (var coord in _scratch)
		{
			if (_tickets.TryGetValue(coord, out var ticket))
			{
				ticket.Cancelled = true;
			}

			var tile = _tiles[coord];
			_tiles.Remove(coord);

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

	void Enqueue(Vector2I coord, float distance)
	{
		// A running build would land with stale data, so the coord is marked and Upload queues one
		// more build when it lands; a coord is never dispatched twice at once.
		if (_inFlight.Contains(coord))
		{
			_stale.Add(coord);
			return;
		}

		// At most one entry per coord; a repeat only replaces its priority.
		for (int index = 0; index < _queue.Count; index++)
		{
			if (_queue[index].Coord == coord)
			{
				_queue[index] = (coord, distance);
				return;
			}
		}

		_queue.Add((coord, distance));
	}

	void Dispatch()
	{
		if (_queue.Count == 0)
		{
			return;
		}

		_queue.Sort((left, right) => left.Distance.CompareTo(right.Distance));

		var surface     = _surface;
		var token       = _cancellation.Token;

		while (_queue.Count > 0 && _runningJobs < _maxJobs)
		{
			var (coord, _) = _queue[0];
			_queue.RemoveAt(0);

			// Dropped since it was queued.
			if (!_tiles.ContainsKey(coord))
			{
				continue;
			}

			var area     = RectOf(coord);
			// Copied into locals so the task never reads fields the main thread may change.
			float quality    = _quality;
			bool  litter      = Litter;
			bool  cover       = Cover;
			bool  seabed      = Seabed;
			// Live fell cells, read here on the main thread — never from a Task body.
			var   ledger      = FellField.Current?.Ledger ?? TreeLedger.Empty;
			var   ticket      = new BuildTicket();
			_tickets[coord]   = ticket;
			_inFlight.Add(coord);

			Interlocked.Increment(ref _runningJobs);
			Task.Run(() =>
			{
				PropTileData data  = null;
				string       error = null;

				try
				{
					if (!token.IsCancellationRequested && !ticket.Cancelled)
					{
						// Seabed wins over cover, cover over litter; with no flag set the tile
						// is plain scatter.
						data = seabed ? SeabedFlora.Build(surface, area, quality)
							: cover ? GroundCover.Build(surface, area, quality)
							: litter ? GroundLitter.Build(surface, area, quality, ledger)
							: PropScatter.Build(surface, area, quality, ledger);
					}
				}
				catch (Exception exception)
				{
					error = exception.ToString();
				}
				finally
				{
					// Always posts a result, even on failure or cancel, so the coord leaves
					// _inFlight; Data is never null.
					_completed.Enqueue(new Result { Coord = coord, Data = data ?? PropTileData.Empty, Error = error });
					Interlocked.Decrement(ref _runningJobs);
				}
			});
		}
	}

	void Upload()
	{
		ulong     start     = Time.GetTicksUsec();
		long      allowance = StreamBudget.Allowance(UploadBudgetUsec);

		if (allowance <= 0)
		{
			return;
		}

		while (_completed.TryDequeue(out var result))
		{
			// Removed first so the Enqueue calls below queue the coord instead of marking it stale
			// again.
			_inFlight.Remove(result.Coord);
			bool cancelled  = _tickets.Remove(result.Coord, out var ticket) && ticket.Cancelled;
			bool restale    = _stale.Remove(result.Coord);

			if (result.Error != null)
			{
				GD.PrintErr($"[props] tile {result.Coord} scatter failed: {result.Error}");
			}

			if (!cancelled && _tiles.TryGetValue(result.Coord, out var tile) && _desired.Contains(result.Coord))
			{
				tile.Apply(result.Data);
				tile.Visible = true;

				if (restale)
				{
					Enqueue(result.Coord, 0f);
				}
			}
			else if (cancelled && _tiles.TryGetValue(result.Coord, out var replacement)
			                 && !replacement.IsReady && _desired.Contains(result.Coord))
			{
				Enqueue(result.Coord, 0f);
			}

			// Checked after each result, so at least one is applied whenever any allowance
			// remains.
			if (Time.GetTicksUsec() - start >= (ulong)allowance)
			{
				break;
			}
		}

		StreamBudget.Spend(Time.GetTicksUsec() - start);
	}

	Rect2 RectOf(Vector2I coord) =>
	    new(coord.X * TileSize, coord.Y * TileSize, TileSize, TileSize);

	/// <summary>
	/// Case-insensitive; any unknown name gives full density.
	/// </summary>
	internal static float QualityDensity(string quality) => quality.ToLowerInvariant() switch
	{
		"off" => 0f,
		"low" => 0.5f,
		"medium" or "med" => 0.78f,
		_ => 1f,
	};

	static float DistanceToRect(Vector2 point, Rect2 rect)
	{
		// Zero inside the rect; point (70, 10) against the tile at (0, 0) sized 64 gives 6.
		float x = (float)Math.Max(Math.Max(rect.Position.X - point.X, 0d), point.X - rect.End.X);
		float y = (float)Math.Max(Math.Max(rect.Position.Y - point.Y, 0d), point.Y - rect.End.Y);
		return MathF.Sqrt(x * x + y * y);
	}

	sealed class Result
	{
		public required Vector2I      Coord { get; init; }
		public required PropTileData  Data  { get; init; }
		public string                 Error { get; init; }
	}

	sealed class BuildTicket
	{
		/// <summary>
		/// Written on the main thread and read by the worker.
		/// </summary>
		public volatile bool Cancelled;
	}
}
