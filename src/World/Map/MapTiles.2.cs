using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.World.Map;

/// <summary>
/// The quadtree tile layer: paints, uploads and evicts the <see cref="MapTiles"/> textures the
/// map samples. All of it runs on the main thread — only the paint itself is off it — so the
/// tables it reads need no synchronisation.
/// </summary>
/// <remarks>
/// Three rules keep a pan from hitching. At most <see cref="_maxJobs"/> tiles paint at once and
/// at most three finished tiles are uploaded to the GPU a frame, so a burst of arrivals — a flight
/// crossing a preset seam settles whole ranks of tiles together — spreads out instead of landing
/// as a single frame. A tile that comes back from the disk cache is enqueued rather than ready,
/// so even the read waits its turn.
/// </remarks>
public sealed partial class MapTiles : Node
{
	public const string NodeName = "MapTiles";

	/// <summary>Pixels per tile edge; tiles are square.</summary>
	public const int Resolution = 128;

	/// <summary>
	/// The finest level's tile edge in world metres, 2 m per pixel. The constant is independent
	/// of the preset on purpose, so a tile's footprint doesn't shrink with its region.
	/// </summary>
	public const float BaseSpan = 256f;

	/// <summary>Tiles span 256 m .. 32 768 m at doublings of the finest width.</summary>
	public const int Levels = 8;

	/// <summary>The livable tile LRU bound, per the design doc.</summary>
	public const int CacheLimit = 512;

	private readonly Dictionary<TileKey, ImageTexture> _ready = new();
	private readonly Dictionary<TileKey, ulong> _touched = new();
	private readonly HashSet<TileKey> _inFlight = new();
	private readonly ConcurrentQueue<Baked> _done = new();
	private readonly List<TileKey> _scratch = new();

	private CancellationTokenSource _cancellation = new();
	private TerrainField? _field;
	private string _cacheDir = string.Empty;
	private int _running;
	private ulong _clock;

	/// <summary>How many tiles may paint at once.</summary>
	private int _maxJobs = 1;

	/// <summary>Tiles painted and alive. Also how tests wait for a burst to land.</summary>
	public int ReadyCount => _ready.Count;

	/// <summary>Tiles queued or painting. The other half of waiting on a burst.</summary>
	public int PendingCount => _running;

	/// <summary>Sets the field every tile is painted from and opens <em>its</em> cache.</summary>
	public void Bind(TerrainField field)
	{
		_cancellation.Cancel();
		_cancellation.Dispose();
		_cancellation = new CancellationTokenSource();
		_ready.Clear();
		_touched.Clear();
		_inFlight.Clear();
		_field = field;
		_cacheDir = OpenCache(field);
	}

	/// <summary>The fingerprinted cache directory for this field's painter, wiped if stale.</summary>
	/// <remarks>
	/// The generator version, the painter version, the resolution and this field's own
	/// fingerprint gate the tiles, not just the preset — the preset's fingerprint only bakes
	/// content, so a painter or generator edit would otherwise serve last release's tiles.
	/// Keyed by seed as well as preset, so switching seeds repaints rather than swapping what
	/// the disk hands back.
	/// </remarks>
	private static string OpenCache(TerrainField field)
	{
		var dir = UserPaths.MapCache(field.Preset.Id, field.Seed.Value);
		var file = $"{dir}/cache.json";
		var fingerprint = Json.Stringify(new Godot.Collections.Dictionary
		{
			["generator"] = 3,
			["biome"] = BiomeTable.Fingerprint(),
			["preset"] = field.Preset.Fingerprint,
			["painter"] = 2,
			["resolution"] = Resolution,
			["base_span"] = BaseSpan,
		});
		// Any difference in the stamp text, including a missing file, counts as stale and the
		// directory's files are removed before new tiles are written.
		var fresh = FileAccess.FileExists(file) && FileAccess.GetFileAsString(file) == fingerprint;
		if (!fresh && DirAccess.DirExistsAbsolute(dir))
			Clear(dir);
		// An empty directory string turns the disk cache off: TilePath is skipped and ReadTile and
		// WriteTile return at once.
		if (!UserPaths.Ensure(dir)) return string.Empty;
		// The stamp is rewritten only after a wipe, so a fresh cache keeps its existing file
		// untouched.
		if (!fresh && FileAccess.Open(file, FileAccess.ModeFlags.Write) is { } stamp)
		{
			using (stamp)
				stamp.StoreString(fingerprint);
		}

		return dir;
	}

	private static void Clear(string directory)
	{
		foreach (var file in DirAccess.GetFilesAt(directory))
			DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath($"{directory}/{file}"));
	}

	/// <summary>A tile's edge at a level — level zero's span, doubled per level.</summary>
	public static float SpanOf(int level) => BaseSpan * (1 << level);

	/// <summary>Metres per pixel at a level.</summary>
	public static float ScaleOf(int level) => SpanOf(level) / Resolution;

	/// <summary>The level whose pixel is nearest the given metres-per-pixel, clamped.</summary>
	public static int LevelFor(float metresPerPixel)
	{
		var ratio = metresPerPixel / ScaleOf(0);
		// E.g. 8 m per pixel against level zero's 2 m gives ratio 4, log2 = 2, level 2; a zero or
		// negative scale maps to level 0.
		var level = ratio <= 0f ? 0 : (int)MathF.Round(MathF.Log(ratio) / MathF.Log(2f));
		return Math.Clamp(level, 0, Levels - 1);
	}

	/// <summary>The tile at a level containing a world-space column.</summary>
	public static Vector2I TileAt(int level, float x, float z)
	{
		var span = SpanOf(level);
		// Floor rather than truncation, so a column at x = -1 falls in tile -1, not tile 0.
		return new Vector2I(TerrainNoise.Floor(x / span), TerrainNoise.Floor(z / span));
	}

	public override void _Ready()
	{
		// Half the CPU count can read 0 on a single-core machine.
		_maxJobs = Math.Max(2, System.Environment.ProcessorCount / 2);
	}

	/// <summary>
	/// Cancels queued-but-not-started jobs and refuses further ones, so the generator's next
	/// <c>Bind</c> can't inherit stale work. Queued jobs also <em>check</em> the token when
	/// they start.
	/// </summary>
	public override void _ExitTree()
	{
		// A new source replaces the old one so jobs queued after re-entering the tree get a live
		// token; jobs already holding the old token still see it cancelled.
		_cancellation.Cancel();
		_cancellation.Dispose();
		_cancellation = new CancellationTokenSource();
	}

	public override void _Process(double delta)
	{
		_clock++;
		Upload();
		Evict();
	}

	/// <summary>
	/// The livable tile, or <c>null</c> while it bakes — the caller falls back to a coarser
	/// level meanwhile and fades the real tile in, so the seam is always palette against palette.
	/// </summary>
	public ImageTexture? Get(int level, int tileX, int tileZ)
	{
		var key = new TileKey(level, tileX, tileZ);
		// Stamped even on a miss, so a tile still baking ranks as recent and its key is in
		// _touched before it lands in _ready.
		_touched[key] = _clock;
		if (_ready.TryGetValue(key, out var tile))
			return tile;
		Queue(key);
		return null;
	}

	private void Queue(TileKey key)
	{
		// Queue refuses once _maxJobs jobs are counted, so Get keeps returning null for the extra
		// tiles and a later frame asks again; _inFlight.Add also drops a duplicate request for a
		// tile already in flight.
		if (_field == null || _running >= _maxJobs || !_inFlight.Add(key)) return;
		var field = _field;
		var source = _cancellation.Token;
		var span = SpanOf(key.Level);
		var cached = _cacheDir.Length == 0 ? string.Empty : TilePath(_cacheDir, key);
		// Raised here on the main thread before the job starts, so the next Queue call in the same
		// frame already sees this job against _maxJobs.
		Interlocked.Increment(ref _running);
		// The token is not passed to Task.Run, so a job cancelled before it starts still runs its
		// body, returns at the check and lowers _running in its finally.
		Task.Run(() =>
		{
			// A throw here would otherwise be swallowed by Task.Run, and releasing _inFlight
			// regardless lets the next frame requeue (and re-fail) the same tile — the log
			// flooded every frame and the map sat blank with no trace of why.
			byte[]? pixels = null;
			var started = Time.GetTicksMsec();
			try
			{
				if (source.IsCancellationRequested) return;
				pixels = ReadTile(cached);
				if (pixels == null)
				{
					// Tile origin in world metres is the tile index times its span, so tile (−1,
					// 0) at level 0 starts at x = −256.
					pixels = MapPainter.Paint(field, key.X * span, key.Z * span, span, Resolution);
					WriteTile(cached, pixels);
					var spent = Time.GetTicksMsec() - started;
					if (spent > 250)
						GD.Print($"[map] tile L{key.Level} ({key.X}, {key.Z}) baked in {spent} ms");
				}
			}
			catch (Exception e)
			{
				GD.PushError($"[map] tile L{key.Level} ({key.X}, {key.Z}) failed to bake: {e}");
			}
			finally
			{
				// Enqueued only when pixels came back; a failed or cancelled paint leaves the key
				// in _inFlight, so Queue never retries that tile until the next Bind.
				if (pixels != null) _done.Enqueue(new Baked(key, pixels, field));
				Interlocked.Decrement(ref _running);
			}
		});
	}

	private void Upload()
	{
		// A cap on texture creations per frame: they're GPU work, and a cache-warm flight arrives
		// a whole rank at a time.
		for (var uploads = 0; uploads < 3 && _done.TryDequeue(out var baked); uploads++)
		{
			if (!ReferenceEquals(baked.Field, _field)) continue;
			// Released only at upload, not when the paint finishes, so a tile waiting in _done
			// can't be queued a second time.
			_inFlight.Remove(baked.Key);
			var image = Image.CreateFromData(Resolution, Resolution, false, Image.Format.Rgb8, baked.Pixels);
			_ready[baked.Key] = ImageTexture.CreateFromImage(image);
		}
	}

	/// <summary>A tile is a 128² compressed file, not a PNG: a flight reads dozens at once.</summary>
	private static string TilePath(string directory, TileKey key)
		=> $"{directory}/L{key.Level}_{key.X}_{key.Z}.tile";

	private static byte[]? ReadTile(string path)
	{
		if (path.Length == 0 || !FileAccess.FileExists(path)) return null;
		using var file = FileAccess.OpenCompressed(path, FileAccess.ModeFlags.Read, FileAccess.CompressionMode.Zstd);
		if (file == null) return null;
		// Three bytes a pixel to match the Rgb8 format used in Upload: 128 × 128 × 3 = 49 152
		// bytes.
		const int size = Resolution * Resolution * 3;
		var pixels = file.GetBuffer(size);
		return pixels.Length == size ? pixels : null; // wrong size = an old or torn tile: repaint.
	}

	private static void WriteTile(string path, byte[] pixels)
	{
		if (path.Length == 0) return;
		using var file = FileAccess.OpenCompressed(path, FileAccess.ModeFlags.Write, FileAccess.CompressionMode.Zstd);
		file?.StoreBuffer(pixels);
	}

	/// <summary>
	/// Drops the least-recently-touched tiles down to <see cref="CacheLimit"/>. A tile a pending
	/// level draw needs is always recent, so fallback tiles never vanish under the draw.
	/// </summary>
	private void Evict()
	{
		if (_ready.Count <= CacheLimit) return;
		_scratch.Clear();
		_scratch.AddRange(_ready.Keys);
		// Sorted oldest first; a key with no _touched entry counts as clock 0 and goes first.
		_scratch.Sort((a, b) => Recency(a).CompareTo(Recency(b)));
		// E.g. 515 ready tiles against the limit of 512 drops the 3 oldest.
		var drop = _ready.Count - CacheLimit;
		for (var i = 0; i < drop; i++)
		{
			_ready.Remove(_scratch[i]);
			_touched.Remove(_scratch[i]);
		}
	}

	private ulong Recency(TileKey key) => _touched.GetValueOrDefault(key);

	/// <summary>One tile address at one level.</summary>
	private readonly record struct TileKey(int Level, int X, int Z);

	/// <summary>A painted tile on its way back to the main thread.</summary>
	private sealed record Baked(TileKey Key, byte[] Pixels, TerrainField Field);
}
