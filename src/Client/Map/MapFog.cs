using System;
using System.Runtime.CompilerServices;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.World;
using Zalteno.Core.World.Persistence;
using Zalteno.Core.Net;
using Godot.Collections;
using System.Collections.Generic;

namespace Zalteno.Core.Client.Map;

/// <summary>
/// What the player has seen, and when — the CPU basis of the map's fog.
/// Two grids over the same world footprint:
///
/// <list type="bullet">
///   <item><see cref="_revealed"/> — <b>visibility</b>. One bit per 32-metre sub-chunk:
///         8x8 bits pack into one <c>ulong</c> per 256 m chunk. Grows only by exploring.</item>
///   <item><see cref="_surveyed"/> — <b>recency</b>. One timestamp per chunk, refreshed
///         whenever the chunk is looked at.</item>
/// </list>
///
/// The fog is drawn from a <see cref="Texture2DArray"/> of RG8 layers, each covering
/// 32x32 chunks at one texel per sub-chunk: R = unexplored, G = staleness (0..255 in
/// steps of 17) on revealed texels. Each layer keeps its CPU buffer and is re-uploaded
/// only when it changed. Staleness is computed from the timestamp and <see cref="Catchup"/>.
/// </summary>
[ScriptPath("res://Core/Client/Map/MapFog.cs")]
public sealed partial class MapFog : Node
{
	public const string NodeName = "MapFog";

	/// <summary>
	/// 256 / 32 gives 8 sub-chunks per side: 64 bits, exactly one ulong per chunk.
	/// </summary>
	public const float ChunkSpan = 256f;
	public const float SubChunkSpan = 32f;

	private bool _dirty;
	private double _saveTimer;
	private const double SaveInterval = 5.0;
	private double _staleNow;
	private double _staleCheckTimer;

	/// <summary>
	/// 32 chunks * 8 sub-chunks gives 256 texels per layer side.
	/// </summary>
	public const int LayerTexels = 256;
	private const int LayerChunks = 32;
	public const float MarginMetres = 2000f;
	private const int MaxUploadsPerFrame = 4;

	private int _minChunk;
	private int _layersPerSide;
	private int _chunksPerSide;
	private int _dirtyLayers;
	private Texture2DArray _fogTexture;
	private bool _unstampedFromLoad;

	private byte[][] _layerPixels = System.Array.Empty<byte[]>();
	private Image[] _layerImages = System.Array.Empty<Image>();
	private bool[] _layerDirty = System.Array.Empty<bool>();
	/// <summary>
	/// Only chunks currently drawn with a non-zero G byte, keyed to that byte.
	/// </summary>
	private readonly System.Collections.Generic.Dictionary<Vector2I, byte> _staleDrawn = new();

	/// <summary>Radius of the disc revealed around the player.</summary>
	public float RevealRadius { get; set; } = ChunkSpan;

	/// <summary>The save file — hand-written binary (magic, version, count, then
	/// chunk entries of x, z and mask; then a count and chunk entries of x, z and
	/// timestamp).</summary>
	public required string Path { get; init; }

	private readonly System.Collections.Generic.Dictionary<Vector2I, ulong> _revealed = new();
	private readonly System.Collections.Generic.Dictionary<Vector2I, double> _surveyed = new();

	/// <summary>Staleness by age, in days: nothing below ten, 0.4 at ten rising
	/// linearly to 1 at thirty.</summary>
	public const double StaleAfterDays = 10.0;
	public const double FullyStaleDays = 30.0;

	public static float Staleness(double ageSeconds)
	{
		var days = ageSeconds / 86400.0;
		if (days < StaleAfterDays)
			return 0f;
		// Staleness jumps from 0 straight to 0.4 at ten days; it never passes through the small
		// values.
		return Mathf.Lerp(0.4f, 1f, (float)Math.Clamp((days - StaleAfterDays) / (FullyStaleDays - StaleAfterDays), 0, 1));
	}

	/// <summary>When this chunk was last observed, or null if never.</summary>
	public double? SurveyedAt(Vector2 world)
	{
		var chunk = new Vector2I((int)Mathf.Floor(world.X / ChunkSpan), (int)Mathf.Floor(world.Y / ChunkSpan));
		return _surveyed.TryGetValue(chunk, out var at) ? at : null;
	}

	/// <summary>
	/// Extent in world metres, or null to take it from <see cref="WorldRuntime"/> plus
	/// <see cref="MarginMetres"/>.
	/// </summary>
	public float? ExtentRadius { get; init; }

	public Texture2DArray FogTexture => _fogTexture;
	public Vector2 FogBoundsMin => _layersPerSide == 0
		? Vector2.Zero
		: new Vector2(_minChunk * ChunkSpan, _minChunk * ChunkSpan);
	public Vector2 FogBoundsMax => FogBoundsMin +
		new Vector2(_chunksPerSide * ChunkSpan, _chunksPerSide * ChunkSpan);
	/// <summary>
	/// The layer side, clamped to one so the bounds never describe a zero-layer array.
	/// </summary>
	public int FogLayers => Math.Max(_layersPerSide, 1);

	public required GameClient Client { get; init; }

	public override void _Ready()
	{
		Load();
	}

	public override void _ExitTree() => Flush();

	public override void _Notification(int what)
	{
		// Flush on a window close too, so changes inside the save debounce are not lost.
		if (what == NotificationWMCloseRequest)
			Flush();
	}

	public override void _Process(double delta)
	{
		// Nothing is revealed, uploaded or saved by the debounce until the extent is known.
		if (!EnsureExtent())
			return;
		RevealAroundPlayer();
		_staleCheckTimer -= delta;
		if (_staleCheckTimer <= 0)
		{
			_staleCheckTimer = 5.0;
			// Captured once, so every chunk repainted in this pass is aged against the same
			// instant.
			_staleNow = Catchup.Now;
			// Only revealed chunks are drawn with an age: repaint those whose age changed.
			foreach (var chunk in _revealed.Keys)
				if (StaleByte(chunk) != _staleDrawn.GetValueOrDefault(chunk))
					PaintChunk(chunk);
		}
		Upload();
		if (_dirty)
		{
			_saveTimer += delta;
			if (_saveTimer >= SaveInterval)
				Flush();
		}
	}

	private void RevealAroundPlayer()
	{
		if (Client.Body is null)
			return;
		var p = Client.Body.GlobalPosition;
		_staleNow = Catchup.Now;
		RevealArea(new Vector2(p.X, p.Z), RevealRadius);
		// Watching refreshes what it watches.
		Survey(new Vector2(p.X, p.Z), RevealRadius, Catchup.Now);
	}

	private void Survey(Vector2 center, float radius, double now)
	{
		// After a load, revealed chunks without a saved timestamp get this look's time
		// once; every later look overwrites the stamp.
		if (_unstampedFromLoad)
		{
			// Cleared before stamping, so it runs once. TryAdd keeps any timestamp loaded from a
			// version-2 file.
			_unstampedFromLoad = false;
			foreach (var chunk in _revealed.Keys)
				if (_surveyed.TryAdd(chunk, now))
					_dirty = true;
		}
		var minX = (int)Mathf.Floor((center.X - radius) / ChunkSpan);
		var maxX = (int)Mathf.Floor((center.X + radius) / ChunkSpan);
		var minZ = (int)Mathf.Floor((center.Y - radius) / ChunkSpan);
		var maxZ = (int)Mathf.Floor((center.Y + radius) / ChunkSpan);
		for (var cz = minZ; cz <= maxZ; cz++)
			for (var cx = minX; cx <= maxX; cx++)
			{
				var chunk = new Vector2I(cx, cz);
				if (!InExtent(chunk))
					continue;
				var known = _surveyed.TryGetValue(chunk, out var previous);
				// The stamp is always updated in memory. A later save writes it whenever something
				// else has made the fog dirty.
				_surveyed[chunk] = now;
				// A refresh is only worth saving once an hour has passed.
				if (!known || now - previous >= 3600.0)
					_dirty = true;
				// Repaint only chunks drawn with an age.
				if (_staleDrawn.ContainsKey(chunk))
					PaintChunk(chunk);
			}
	}

	/// <summary>
	/// Reveals the sub-chunks whose centres lie within the disc.
	/// </summary>
	public void RevealArea(Vector2 center, float radius)
	{
		if (!EnsureExtent())
			return;
		var r2 = radius * radius;
		var minSubX = (int)Mathf.Floor((center.X - radius) / SubChunkSpan);
		var maxSubX = (int)Mathf.Floor((center.X + radius) / SubChunkSpan);
		var minSubZ = (int)Mathf.Floor((center.Y - radius) / SubChunkSpan);
		var maxSubZ = (int)Mathf.Floor((center.Y + radius) / SubChunkSpan);
		for (var subZ = minSubZ; subZ <= maxSubZ; subZ++)
			for (var subX = minSubX; subX <= maxSubX; subX++)
				if (center.DistanceSquaredTo(new Vector2((subX + 0.5f) * SubChunkSpan, (subZ + 0.5f) * SubChunkSpan)) <= r2)
					RevealSubChunk(subX, subZ);
	}

	/// <summary>
	/// Marks whole chunks near <paramref name="center"/> as fully revealed and surveyed at
	/// <paramref name="now"/>. Returns how many chunks gained revealed bits.
	/// </summary>
	public int RevealChunks(Vector2 center, float radius, double now)
	{
		var minX = (int)Mathf.Floor((center.X - radius) / ChunkSpan);
		var maxX = (int)Mathf.Floor((center.X + radius) / ChunkSpan);
		var minZ = (int)Mathf.Floor((center.Y - radius) / ChunkSpan);
		var maxZ = (int)Mathf.Floor((center.Y + radius) / ChunkSpan);
		var r2 = (radius + ChunkSpan * 0.7072f) * (radius + ChunkSpan * 0.7072f);
		var stamped = 0;
		for (var cz = minZ; cz <= maxZ; cz++)
			for (var cx = minX; cx <= maxX; cx++)
			{
				// Measured from the chunk's centre, with half a chunk diagonal of slack so
				// chunks that only touch the disc are included.
				var center_pos = new Vector2((cx + 0.5f) * ChunkSpan, (cz + 0.5f) * ChunkSpan);
				if (center.DistanceSquaredTo(center_pos) > r2)
					continue;
				var chunk = new Vector2I(cx, cz);
				// Before the extent is known there is nothing to filter against. Out-of-range
				// entries are dropped once EnsureExtent runs, and RepaintAll does nothing until
				// then.
				if (_layersPerSide > 0 && !InExtent(chunk))
					continue;
				if (!_revealed.TryGetValue(chunk, out var prev) || prev != ulong.MaxValue)
				{
					_revealed[chunk] = ulong.MaxValue;
					stamped++;
				}
				// A chunk stamped this way reads as freshly surveyed.
				_surveyed[chunk] = now;
			}
		// Set even when nothing was stamped, because the timestamps always change.
		_dirty = true;
		RepaintAll();
		return stamped;
	}

	/// <summary>Forget what is learned — seen and surveyed both.</summary>
	public void ResetAll()
	{
		_revealed.Clear();
		_surveyed.Clear();
		_unstampedFromLoad = false;
		_dirty = true;
		RepaintAll();
	}

	public int RevealedChunks => _revealed.Count;

	private void RevealSubChunk(int subX, int subZ)
	{
		// Floor division keeps negative sub-chunks in the right chunk. Sub-chunk -1 belongs to
		// chunk -1 at local index 7, where integer division would give chunk 0.
		var chunk = new Vector2I((int)Mathf.Floor(subX / 8f), (int)Mathf.Floor(subZ / 8f));
		if (!InExtent(chunk))
			return; // outside the fog's extent — nothing could be drawn there anyway
		var local = subX - chunk.X * 8;
		// Bits are row-major, z * 8 + x. PaintChunk and IsRevealed read them in the same order.
		var bit = (subZ - chunk.Y * 8) * 8 + local;
		var mask = _revealed.GetValueOrDefault(chunk);
		var add = 1UL << bit;
		if ((mask & add) != 0)
			return;
		_revealed[chunk] = mask | add;
		_dirty = true;
		PaintChunk(chunk);
	}

	/// <summary>
	/// True if the sub-chunk containing <paramref name="world"/> has been revealed.
	/// </summary>
	public bool IsRevealed(Vector2 world)
	{
		var sub = new Vector2I(
			(int)Mathf.Floor(world.X / SubChunkSpan),
			(int)Mathf.Floor(world.Y / SubChunkSpan));
		var chunk = new Vector2I((int)Mathf.Floor(sub.X / 8f), (int)Mathf.Floor(sub.Y / 8f));
		var bit = (sub.Y - chunk.Y * 8) * 8 + (sub.X - chunk.X * 8);
		return (GetChunkMask(chunk) & (1UL << bit)) != 0;
	}

	public ulong GetChunkMask(Vector2I chunk) => _revealed.GetValueOrDefault(chunk);

	/// <summary>
	/// Adopt the bound on first use. Explored cells outside it (a save reused against a
	/// smaller radius) are dropped: they could never render.
	/// </summary>
	private bool EnsureExtent()
	{
		if (_layersPerSide > 0)
			return true;
		float extent;
		if (ExtentRadius is { } e)
			extent = e;
		else if (WorldRuntime.Current is { } runtime)
			extent = runtime.Preset.WorldRadius + MarginMetres;
		else
			return false; // engine not ready yet — Process retries
		// whole layers of 32 chunks each way, on chunk boundaries
		_minChunk = (int)Mathf.Floor(-extent / ChunkSpan);
		var maxChunk = (int)Mathf.Floor(extent / ChunkSpan);
		// Rounds the chunk span up to whole layers. With an extent of 6000 m, _minChunk is -24 and
		// maxChunk is 23, a span of 48 chunks; (23 + 24 + 32) / 32 = 2 layers per side, so 64
		// chunks covering -24..39.
		_layersPerSide = (maxChunk - _minChunk + LayerChunks) / LayerChunks;
		_chunksPerSide = _layersPerSide * LayerChunks;
		var count = _layersPerSide * _layersPerSide;
		_layerPixels = new byte[count][];
		_layerImages = new Image[count];
		_layerDirty = new bool[count];
		for (var l = 0; l < count; l++)
			_layerPixels[l] = new byte[LayerTexels * LayerTexels * 2];
		// Swept after the loop, not during: Dictionary forbids mutation mid-enumeration.
		var stale = new List<Vector2I>();
		foreach (var chunk in _revealed.Keys)
			if (!InExtent(chunk))
				stale.Add(chunk);
		foreach (var chunk in _surveyed.Keys)
			if (!InExtent(chunk))
				stale.Add(chunk);
		foreach (var chunk in stale)
		{
			_revealed.Remove(chunk);
			_surveyed.Remove(chunk);
			_dirty = true; // a save reused against a smaller radius rewrites without the ghosts
		}
		_staleNow = Catchup.Now;
		RepaintAll();
		return true;
	}

	/// <summary>
	/// The uint casts make a negative offset wrap to a huge value, so one comparison per axis
	/// checks both the lower and the upper bound.
	/// </summary>
	private bool InExtent(Vector2I chunk) =>
		(uint)(chunk.X - _minChunk) < (uint)_chunksPerSide
		&& (uint)(chunk.Y - _minChunk) < (uint)_chunksPerSide;

	/// <summary>The G byte (0..255, steps of 17) for one chunk at the captured `_staleNow`.</summary>
	private byte StaleByte(Vector2I chunk)
	{
		if (!_surveyed.TryGetValue(chunk, out var at))
			return 0;
		// Staleness is quantised to 16 levels and scaled by 17, so 15 maps to 255. At exactly ten
		// days it is 0.4, giving 6 * 17 = 102; at thirty days or more it gives 255. Anything under
		// ten days gives 0, which means no age is drawn.
		return (byte)(Mathf.Round(Mathf.Clamp(Staleness(_staleNow - at), 0f, 1f) * 15f) * 17f);
	}

	private void PaintChunk(Vector2I chunk)
	{
		if (_layersPerSide == 0 || !InExtent(chunk))
			return;
		var cx = chunk.X - _minChunk;
		var cz = chunk.Y - _minChunk;
		// Layers are row-major across the grid. With 2 layers per side, offset (33, 5) lands in
		// layer 1 at texel (8, 40).
		var layer = (cz / LayerChunks) * _layersPerSide + cx / LayerChunks;
		var texX = (cx % LayerChunks) * 8;
		var texY = (cz % LayerChunks) * 8;
		var mask = GetChunkMask(chunk);
		// An unrevealed chunk draws no age. _staleDrawn only ever holds non-zero bytes, so the 0
		// default in _Process matches "not drawn".
		var stale = mask == 0 ? (byte)0 : StaleByte(chunk);
		if (stale == 0)
			_staleDrawn.Remove(chunk);
		else
			_staleDrawn[chunk] = stale;
		var px = _layerPixels[layer];
		for (var y = 0; y < 8; y++)
		{
			// RG8 uses two bytes per texel.
			var row = ((texY + y) * LayerTexels + texX) * 2;
			for (var x = 0; x < 8; x++)
			{
				var seen = (mask & (1UL << (y * 8 + x))) != 0;
				px[row + x * 2] = seen ? (byte)0 : (byte)255;     // R: unexplored
				px[row + x * 2 + 1] = seen ? stale : (byte)0;     // G: age
			}
		}
		MarkDirty(layer);
	}

	private void RepaintAll()
	{
		if (_layersPerSide == 0)
			return;
		_staleDrawn.Clear();
		foreach (var px in _layerPixels)
			for (var i = 0; i < px.Length; i += 2)
			{
				// All texels go back to unexplored, then only revealed chunks are repainted.
				// Chunks that were surveyed but never revealed stay red.
				px[i] = 255;     // red: unexplored
				px[i + 1] = 0;
			}
		for (var i = 0; i < _layerDirty.Length; i++)
			MarkDirty(i);
		foreach (var chunk in _revealed.Keys)
			PaintChunk(chunk);
	}

	private void MarkDirty(int layer)
	{
		if (!_layerDirty[layer])
		{
			_layerDirty[layer] = true;
			_dirtyLayers++;
		}
	}

	/// <summary>Create the texture on first use, then only the layers that actually changed.</summary>
	private void Upload()
	{
		if (_dirtyLayers == 0)
			return;
		// The first upload builds every layer image and clears all dirty flags. Later SetData
		// calls rely on these images existing.
		if (_fogTexture is null)
		{
			var images = new Array<Image>();
			for (var l = 0; l < _layerPixels.Length; l++)
			{
				_layerImages[l] = Image.CreateFromData(LayerTexels, LayerTexels, false, Image.Format.Rg8, _layerPixels[l]);
				images.Add(_layerImages[l]);
				_layerDirty[l] = false;
			}
			_dirtyLayers = 0;
			_fogTexture = new Texture2DArray();
			_fogTexture.CreateFromImages(images);
			return;
		}
		// At most a few layers per frame; the rest stay dirty and follow on later frames.
		var uploaded = 0;
		// The scan always starts at layer 0, so lower layers go first when more than the cap are
		// waiting.
		for (var l = 0; l < _layerDirty.Length && uploaded < MaxUploadsPerFrame; l++)
			if (_layerDirty[l])
			{
				_layerDirty[l] = false;
				_dirtyLayers--;
				uploaded++;
				_layerImages[l].SetData(LayerTexels, LayerTexels, false, Image.Format.Rg8, _layerPixels[l]);
				_fogTexture.UpdateLayer(_layerImages[l], l);
			}
	}

	/// <summary>For tests: the number of layers awaiting upload, clearing them.</summary>
	internal int TakeDirtyLayers()
	{
		var was = _dirtyLayers;
		System.Array.Fill(_layerDirty, false);
		_dirtyLayers = 0;
		return was;
	}

	/// <summary>The painted R byte at one world position, straight off the CPU buffer.
	/// -1 before the extent is known or outside it.</summary>
	internal int PaintedAt(Vector2 world)
	{
		// These are offsets in sub-chunk units from the fog's minimum corner. A layer spans 256 of
		// them (32 chunks * 8).
		var px = (int)Mathf.Floor(world.X / SubChunkSpan) - _minChunk * 8;
		var py = (int)Mathf.Floor(world.Y / SubChunkSpan) - _minChunk * 8;
		if (_layersPerSide == 0 || (uint)px >= (uint)(_chunksPerSide * 8)
			|| (uint)py >= (uint)(_chunksPerSide * 8))
			return -1;
		var layer = (py / LayerTexels) * _layersPerSide + px / LayerTexels;
		var i = ((py % LayerTexels) * LayerTexels + px % LayerTexels) * 2;
		return _layerPixels[layer][i]; // R = unexplored: 255 unseen, 0 seen
	}

	private void Load()
	{
		if (!Godot.FileAccess.FileExists(Path))
			return;
		using var file = Godot.FileAccess.Open(Path, Godot.FileAccess.ModeFlags.Read);
		if (file is null)
			return;
		// An unrecognised file is ignored.
		if (file.Get32() != 0x474F4656u)
			return;
		var version = file.Get32();
		if (version != 1u && version != 2u)
			return;
		// Version 1 has no timestamps; version 2 follows the revealed block with them.
		var count = file.Get32();
		// Stops early on a truncated file and keeps whatever entries were read in full.
		for (uint i = 0; i < count && !file.EofReached(); i++)
		{
			// Coordinates are written as uint casts of ints; casting back restores negative chunk
			// indices.
			var cx = (int)file.Get32();
			var cz = (int)file.Get32();
			_revealed[new Vector2I(cx, cz)] = file.Get64();
		}
		// Set for both versions, so revealed chunks that lack a stored timestamp get one on the
		// first survey.
		_unstampedFromLoad = true;
		if (version == 2u && !file.EofReached())
		{
			var stamped = file.Get32();
			for (uint i = 0; i < stamped && !file.EofReached(); i++)
			{
				var cx = (int)file.Get32();
				var cz = (int)file.Get32();
				_surveyed[new Vector2I(cx, cz)] = file.GetDouble();
			}
		}
	}

	public void Flush()
	{
		if (!_dirty)
			return;
		// Cleared before writing, so changes made after this point start a fresh debounce.
		_dirty = false;
		_saveTimer = 0;
		if (!UserPaths.EnsureFor(Path))
			return;
		// Built in memory, then written through SafeFile, which checks the header.
		using var ms = new System.IO.MemoryStream();
		// BinaryWriter writes little-endian, which matches how FileAccess reads by default.
		using var w = new System.IO.BinaryWriter(ms);
		// The same magic that Load checks. The validator below also requires at least the 12-byte
		// header of magic, version and count.
		w.Write(0x474F4656u);
		w.Write(2u);
		w.Write((uint)_revealed.Count);
		foreach (var (chunk, mask) in _revealed) { w.Write((uint)chunk.X); w.Write((uint)chunk.Y); w.Write(mask); }
		w.Write((uint)_surveyed.Count);
		foreach (var (chunk, at) in _surveyed) { w.Write((uint)chunk.X); w.Write((uint)chunk.Y); w.Write(at); }
		using (SafeFile.BackgroundWrites())
			SafeFile.WriteBytes(Path, ms.ToArray(), NodeName,
				bytes => bytes.Length >= 12 && System.BitConverter.ToUInt32(bytes, 0) == 0x474F4656u);
	}
}
