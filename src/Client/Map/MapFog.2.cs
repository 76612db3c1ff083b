using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Net;

namespace Zalteno.Core.Client.Map;

/// <summary>
/// Fog of war. The map starts black; the territory you walk becomes part of you and
/// stays bright forever. Reveal is driven locally as you move and persisted — it is
/// about where *your* client has explored, so there is no reason it has to live on
/// the server.
///
/// <para>The fog is applied as a texture sampled over world space by the render shader:
/// alpha marks fog, green marks how stale a revealed chunk is. Each 256 m chunk is an
/// 8×8 bitmask of 32 m sub-chunks, and each sub-chunk is one pixel.</para>
/// </summary>
public sealed partial class MapFog : Node
{
	public float RevealRadius { get; set; } = 256f;

	public const string NodeName = "MapFog";

	public const float ChunkSpan = 256f;
	public const float SubChunkSpan = 32f;

	private readonly Dictionary<Vector2I, ulong> _revealed = new();

	// ── Survey: when the player was last near each chunk ──
	//
	// Fog answers *whether you have been there*. It cannot answer *whether it is still
	// true* — because it never decays. Walking somewhere renews the survey stamp; a
	// chunk whose stamp is old enough is drawn as stale until it is walked again.

	private readonly Dictionary<Vector2I, double> _surveyed = new();
	private bool _dirty;
	private double _saveTimer;
	private const double SaveInterval = 5.0;
	private double _staleNow;
	private double _staleCheckTimer;
	private int _staleSignature;
	/// <summary>Age in days at which a chunk starts to show as stale.</summary>
	public const double StaleAfterDays = 10.0;

	/// <summary>Fully aged by here.</summary>
	public const double FullyStaleDays = 30.0;

	private Godot.Image? _fogImage;
	private ImageTexture? _fogTexture;
	private Vector2 _fogBoundsMin;
	private Vector2 _fogBoundsMax;
	private byte[] _fogPixels = System.Array.Empty<byte>();
	private bool _textureDirty;
	// Set after loading a fog file: the loaded chunks are stamped, once, on the
	// first survey after load, unless they already carry a survey time.
	private bool _unstampedFromLoad;

	private static readonly Color FogObscured = new Color(0f, 0f, 0f, 1f);
	private static readonly Color FogRevealed = new Color(0f, 0f, 0f, 0f);

	/// <summary>
	/// Surveyed age → how stale the chunk is drawn. 0 is current; from
	/// <see cref="StaleAfterDays"/> days it starts at 0.4 and rises to 1 at
	/// <see cref="FullyStaleDays"/> days.
	/// </summary>
	public static float Staleness(double ageSeconds)
	{
		double days = ageSeconds / 86400.0;
		if (days < StaleAfterDays) return 0f;
		// Jumps from 0 to 0.4 at ten days, then rises linearly. For example, 20 days gives 0.4 +
		// 0.6 × (10 / 20) = 0.7, and 30 days or more gives 1.
		return 0.40f + 0.6f * (float)System.Math.Clamp((days - StaleAfterDays) / (FullyStaleDays - StaleAfterDays), 0.0, 1.0);
	}

	/// <summary>When this client last surveyed the chunk holding that world point, or null
	/// if it never has.</summary>
	public double? SurveyedAt(Vector2 world)
	{
		Vector2I chunk = new(
			(int)MathF.Floor(world.X / ChunkSpan),
			(int)MathF.Floor(world.Y / ChunkSpan));
		return _surveyed.TryGetValue(chunk, out double at) ? at : null;
	}

	public ImageTexture? FogTexture => _fogTexture;
	public Vector2 FogBoundsMin => _fogBoundsMin;
	public Vector2 FogBoundsMax => _fogBoundsMax;

	public required string Path { get; init; }
	public required GameClient Client { get; init; }
	public int RevealedChunks => _revealed.Count;

	public override void _Ready()
	{
		Load();
		// Build the texture on the first frame even when the file was absent or empty.
		_textureDirty = true;
	}

	public override void _ExitTree() => Flush();

	/// <summary>
	/// Saves on window close as well as on leaving the tree. Flush does nothing when there are no
	/// unsaved changes.
	/// </summary>
	public override void _Notification(int what)
	{
		if (what == NotificationWMCloseRequest)
			Flush();
	}

	public override void _Process(double delta)
	{
		RevealAroundPlayer();

		// Staleness is checked every 5 s, not every frame: when the set of stale
		// chunks changes, the texture is rebuilt.
		_staleCheckTimer -= delta;
		if (_staleCheckTimer <= 0.0)
		{
			_staleCheckTimer = 5.0;
			int signature = StaleSignature(Zalteno.Core.World.Persistence.Catchup.Now);
			if (signature != _staleSignature)
			{
				_staleSignature = signature;
				_textureDirty = true;
			}
		}

		if (_textureDirty)
		{
			// Staleness is measured against the time of this rebuild, not live per frame.
			_staleNow = Zalteno.Core.World.Persistence.Catchup.Now;
			RebuildTexture();
			_textureDirty = false;
		}

		// Persistence flush — only when something changed.
		if (_dirty)
		{
			_saveTimer += delta;
			// The timer advances only while there are unsaved changes, and Flush resets it. The
			// first save therefore comes 5 s after the first change.
			if (_saveTimer >= SaveInterval)
				Flush();
		}
	}

	/// <summary>A rolling signature over the stale chunks and their quantized staleness.</summary>
	private int StaleSignature(double now)
	{
		int signature = 17;
		foreach (var (key, time) in _surveyed)
		{
			// Staleness quantized to one decimal place.
			int quantized = (int)(Staleness(now - time) * 10.0f);
			if (quantized > 0)
				signature = unchecked(signature * 31 + key.GetHashCode() + quantized);
		}

		return signature;
	}

	private void RevealAroundPlayer()
	{
		if (Client.Body == null) return;

		var pos = Client.Body.GlobalPosition;
		// The body's X and Z become the map's X and Y.
		var center = new Vector2(pos.X, pos.Z);

		RevealArea(center, RevealRadius);

		// Walking renews the survey — whether or not any fog is still black.
		Survey(center, RevealRadius, Zalteno.Core.World.Persistence.Catchup.Now);
	}

	/// <summary>Marks every chunk within the radius as surveyed at <paramref name="now"/>.
	/// A stamp is saved when it is new or an hour newer than the last; restamping a chunk
	/// that had gone stale sets <c>_textureDirty</c>.</summary>
	private void Survey(Vector2 center, float radius, double now)
	{
		// Loaded chunks without a survey time are stamped once, before the loop.
		if (_unstampedFromLoad)
		{
			_unstampedFromLoad = false;
			foreach (var key in _revealed.Keys)
			{
				// TryAdd keeps any survey time read from a version 2 file. Only chunks with no
				// time get now.
				if (_surveyed.TryAdd(key, now))
					_dirty = true;
			}
		}

		int minChunkX = (int)MathF.Floor((center.X - radius) / ChunkSpan);
		int maxChunkX = (int)MathF.Floor((center.X + radius) / ChunkSpan);
		int minChunkY = (int)MathF.Floor((center.Y - radius) / ChunkSpan);
		int maxChunkY = (int)MathF.Floor((center.Y + radius) / ChunkSpan);

		for (int chunkY = minChunkY; chunkY <= maxChunkY; chunkY++)
		{
			for (int chunkX = minChunkX; chunkX <= maxChunkX; chunkX++)
			{
				var chunk = new Vector2I(chunkX, chunkY);

				// Read the old stamp before overwriting it. Both checks below depend on the
				// previous time.
				bool known = _surveyed.TryGetValue(chunk, out double wasSurveyedAt);
				// The stamp is always renewed in memory. Only the save is throttled.
				_surveyed[chunk] = now;

				// Saving is throttled: a new stamp saves, a renewed one only after an hour.
				if (!known || now - wasSurveyedAt >= 3600.0)
				{
					_dirty = true;
				}

				// Restamping a fresh chunk changes no pixel; renewing a stale one does.
				if (known && Staleness(now - wasSurveyedAt) > 0f)
					_textureDirty = true;
			}
		}
	}

	/// <summary>
	/// Reveals the subchunks whose centre lies within the circle.
	/// </summary>
	public void RevealArea(Vector2 center, float radius)
	{
		float r2 = radius * radius;
		int minX = (int)MathF.Floor((center.X - radius) / SubChunkSpan);
		int maxX = (int)MathF.Floor((center.X + radius) / SubChunkSpan);
		int minY = (int)MathF.Floor((center.Y - radius) / SubChunkSpan);
		int maxY = (int)MathF.Floor((center.Y + radius) / SubChunkSpan);

		for (int y = minY; y <= maxY; y++)
		{
			for (int x = minX; x <= maxX; x++)
			{
				Vector2 subCore = new((x + 0.5f) * SubChunkSpan, (y + 0.5f) * SubChunkSpan);
				if (center.DistanceSquaredTo(subCore) <= r2)
					RevealSubChunk(x, y);
			}
		}
	}

	/// <summary>Reveals every chunk within the radius — used after remote catch-up,
	/// which has no particular player position to work from. Returns how many were
	/// new.</summary>
	public int RevealChunks(Vector2 center, float radius, double now)
	{
		int minChunkX = (int)MathF.Floor((center.X - radius) / ChunkSpan);
		int maxChunkX = (int)MathF.Floor((center.X + radius) / ChunkSpan);
		int minChunkY = (int)MathF.Floor((center.Y - radius) / ChunkSpan);
		int maxChunkY = (int)MathF.Floor((center.Y + radius) / ChunkSpan);
		// Widens the cutoff by a little over half a chunk's diagonal (128·√2 ≈ 181.02 m), so a
		// chunk counts if any part of it could lie inside the circle, not only its centre.
		float extentRadius = radius + 181.0432f;
		float extentRadius2 = extentRadius * extentRadius;

		int newChunks = 0;
		for (int chunkY = minChunkY; chunkY <= maxChunkY; chunkY++)
		{
			for (int chunkX = minChunkX; chunkX <= maxChunkX; chunkX++)
			{
				Vector2 chunkCenter = new(
					(chunkX + 0.5f) * ChunkSpan,
					(chunkY + 0.5f) * ChunkSpan
				);
				if (center.DistanceSquaredTo(chunkCenter) > extentRadius2) continue;

				var chunk = new Vector2I(chunkX, chunkY);
				// A chunk that is missing or only partly revealed counts as new, then becomes
				// fully revealed.
				if (!_revealed.TryGetValue(chunk, out ulong mask) || mask != ulong.MaxValue)
				{
					_revealed[chunk] = ulong.MaxValue;
					newChunks++;
				}
				// Stamp every chunk the catch-up walk visits, the same as walking there.
				_surveyed[chunk] = now;
			}
		}

		// Always marks both saving and redrawing, even when no chunk was new.
		_dirty = true;
		_textureDirty = true;
		return newChunks;
	}

	/// <summary>Clears all revealed territory and survey times.</summary>
	public void ResetAll()
	{
		_revealed.Clear();
		_surveyed.Clear();
		_unstampedFromLoad = false;
		_dirty = true;
		_textureDirty = true;
	}

	private void RevealSubChunk(int subX, int subZ)
	{
		// A 32 m sub-chunk is one bit; 8×8 of them tile a fog chunk.
		int chunkX = (int)MathF.Floor(subX / 8f);
		int chunkY = (int)MathF.Floor(subZ / 8f);

		var chunkKey = new Vector2I(chunkX, chunkY);
		int localX = subX - chunkX * 8;
		int localY = subZ - chunkY * 8;
		int bit = localY * 8 + localX;
		ulong bitValue = 1UL << bit;

		// A missing chunk reads as mask 0, so its first bit creates the entry.
		_revealed.TryGetValue(chunkKey, out ulong currentMask);
		if ((currentMask & bitValue) == 0)
		{
			_revealed[chunkKey] = currentMask | bitValue;
			_dirty = true;
			_textureDirty = true;
		}
	}

	public bool IsRevealed(Vector2 world)
	{
		int subX = (int)MathF.Floor(world.X / SubChunkSpan);
		int subZ = (int)MathF.Floor(world.Y / SubChunkSpan);

		int chunkX = (int)MathF.Floor(subX / 8f);
		int chunkZ = (int)MathF.Floor(subZ / 8f);
		int localX = subX - chunkX * 8;
		int localZ = subZ - chunkZ * 8;
		int bit = localZ * 8 + localX;

		var mask = GetChunkMask(new Vector2I(chunkX, chunkZ));
		return (mask & (1UL << bit)) != 0;
	}

	public ulong GetChunkMask(Vector2I chunk)
	{
		return _revealed.TryGetValue(chunk, out var mask) ? mask : 0UL;
	}

	/// <summary>Rebuilds the fog image over the bounding rect of the explored chunks,
	/// one pixel per sub-chunk.</summary>
	private void RebuildTexture()
	{
		if (_revealed.Count == 0)
		{
			// With nothing revealed there is no texture, and the bounds keep their last values.
			_fogTexture = null;
			return;
		}

		// Bounding rect of the explored chunks — the image covers ONLY this, not the
		// whole world.
		int minChunkX = int.MaxValue;
		int maxChunkX = int.MinValue;
		int minChunkZ = int.MaxValue;
		int maxChunkZ = int.MinValue;

		foreach (var key in _revealed.Keys)
		{
			minChunkX = System.Math.Min(minChunkX, key.X);
			maxChunkX = System.Math.Max(maxChunkX, key.X);
			minChunkZ = System.Math.Min(minChunkZ, key.Y);
			maxChunkZ = System.Math.Max(maxChunkZ, key.Y);
		}

		int spanX = maxChunkX - minChunkX + 1;
		int spanZ = maxChunkZ - minChunkZ + 1;
		int widthPx = spanX * 8;    // 8×8 subchunk pixels per chunk
		int heightPx = spanZ * 8;

		// Recreate the image only when the bounds change.
		if (_fogImage == null
			|| _fogImage.GetWidth() != widthPx
			|| _fogImage.GetHeight() != heightPx)
		{
			_fogImage = Image.CreateEmpty(widthPx, heightPx, false, Image.Format.Rgba8);
			// A new size needs a new texture, because an existing ImageTexture is updated in place
			// below with an image of its original size.
			_fogTexture = null;
		}

		int pixelCount = widthPx * heightPx;
		int byteSize = pixelCount * 4;

		if (_fogPixels.Length != byteSize)
			_fogPixels = new byte[byteSize];

		// Every pixel starts black and opaque, alpha 255. Revealed pixels are then set to alpha 0.
		byte obscuredAlpha = (byte)(FogObscured.A * 255f);
		for (int i = 3; i < byteSize; i += 4)
		{
			_fogPixels[i - 3] = 0;
			_fogPixels[i - 2] = 0;
			_fogPixels[i - 1] = 0;
			_fogPixels[i] = obscuredAlpha;
		}

		// Revealed sub-chunks clear the fog; green carries the chunk's staleness.
		byte revealedAlpha = (byte)(FogRevealed.A * 255f);
		foreach (var (key, mask) in _revealed)
		{
			int offsetX = key.X - minChunkX;
			int offsetZ = key.Y - minChunkZ;
			// A revealed chunk with no survey time is drawn as current.
			float staleness = _surveyed.TryGetValue(key, out double surveyedAt) ? Staleness(_staleNow - surveyedAt) : 0f;
			byte staleByte = (byte)(System.Math.Clamp(staleness, 0f, 1f) * 255f);

			for (int localY = 0; localY < 8; localY++)
			{
				for (int localX = 0; localX < 8; localX++)
				{
					if ((mask & (1UL << (localY * 8 + localX))) != 0)
					{
						// Rows follow chunk Z, then local Y. For example, chunk offset (1, 0) at
						// local (2, 3) in a 16 px wide image gives ((0 + 3) × 16 + 8 + 2) × 4 =
						// 232.
						int index = ((offsetZ * 8 + localY) * widthPx + offsetX * 8 + localX) * 4;
						_fogPixels[index + 1] = staleByte;
						_fogPixels[index + 3] = revealedAlpha;
					}
				}
			}
		}

		_fogImage.SetData(widthPx, heightPx, false, Image.Format.Rgba8, _fogPixels);

		// Bounds cover whole chunks, so they match the image at 32 m per pixel.
		_fogBoundsMin = new Vector2(minChunkX * ChunkSpan, minChunkZ * ChunkSpan);
		_fogBoundsMax = new Vector2((maxChunkX + 1) * ChunkSpan, (maxChunkZ + 1) * ChunkSpan);

		// Texture handle allocated once and updated in place.
		if (_fogTexture == null)
			_fogTexture = ImageTexture.CreateFromImage(_fogImage);
		else
			_fogTexture.Update(_fogImage);
	}

	private void Load()
	{
		if (!FileAccess.FileExists(Path)) return;

		using var file = FileAccess.Open(Path, FileAccess.ModeFlags.Read);
		if (file == null) return;

		// Any other magic, or any version other than 1 or 2, leaves the fog empty.
		uint magic = file.Get32();
		if (magic != 0x474F4656) return; // "VFOG"

		uint version = file.Get32();
		if (version != 1 && version != 2) return;

		// Both versions store the revealed chunks the same way; version 2 adds
		// the survey times after them.
		uint count = file.Get32();
		for (uint i = 0; i < count; i++)
		{
			// A truncated file stops early and keeps the chunks read so far.
			if (file.EofReached()) break;
			int x = (int)file.Get32();
			int y = (int)file.Get32();
			ulong mask = file.Get64();
			_revealed[new Vector2I(x, y)] = mask;
		}

		// Set even when version 2 survey times follow. The TryAdd in Survey keeps those times.
		_unstampedFromLoad = true;

		if (version == 2 && !file.EofReached())
		{
			uint surveyCount = file.Get32();
			for (uint i = 0; i < surveyCount && !file.EofReached(); i++)
			{
				var key = new Vector2I((int)file.Get32(), (int)file.Get32());
				_surveyed[key] = file.GetDouble();
			}
		}
	}

	/// <summary>Writes the fog file if anything changed since the last save.</summary>
	public void Flush()
	{
		if (!_dirty)
			return;

		// Cleared before writing, so a failed directory check or open drops this save until
		// something changes again.
		_dirty = false;
		_saveTimer = 0.0;

		if (!UserPaths.EnsureFor(Path)) return;

		using var file = FileAccess.Open(Path, FileAccess.ModeFlags.Write);
		if (file == null)
			return;

		file.Store32(0x474F4656); // "VFOG"
		file.Store32(2);

		file.Store32((uint)_revealed.Count);
		foreach (var kvp in _revealed)
		{
			// Negative coordinates are stored as their uint bit pattern. The (int) casts in Load
			// restore them.
			file.Store32((uint)kvp.Key.X);
			file.Store32((uint)kvp.Key.Y);
			file.Store64(kvp.Value);
		}

		// Version 2 trailer: survey times.
		file.Store32((uint)_surveyed.Count);
		foreach (var (key, time) in _surveyed)
		{
			file.Store32((uint)key.X);
			file.Store32((uint)key.Y);
			file.StoreDouble(time);
		}
	}
}
