using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Persistence;

/// <summary>
/// Saves and restores the part of a world the generator can't regenerate on its own: the player's
/// edits and, with them, the world-local clock. `preset + seed` regenerate the base terrain; this
/// adds back exactly what the player changed. The overlay is deltas, so it's small and the load is
/// 4096 writes per touched chunk, no per-column keying.
/// </summary>
public static class WorldSave
{
	// Bump when the on-disk layout changes; an unrecognized number reads as empty rather than garbage.
	private const int OverlayFormat = 0;
	private const uint OverlayMagic = 0x564E4F56u; // "VONV" as little-endian bytes
	private const float OverlayQuantum = 0.01f;    // world units: hundredths of a unit

	/// <summary>
	/// SavedUnix is -1 when the header carries no save time.
	/// </summary>
	public readonly record struct Header(
		int Seed,
		String PresetId,
		int GeneratorVersion,
		uint PresetFingerprint,
		double TotalInGameSeconds,
		double SavedUnix = -1.0);

	/// <summary>
	/// Writes the world as-is: the edits, the preset id (so a seed is still its preset), the seed,
	/// the generator version and the world clock. Returns with nothing written when the save
	/// directory can't be created; a part that fails partway (disk full, say) leaves the previous
	/// file of its kind in place.
	///
	/// The current state is also snapshotted into the backup history. Any label other than the
	/// default "auto" forces the snapshot, so a phase label such as "expedition" or "campaign"
	/// keeps a lifecycle marker even when later changes are small.
	/// </summary>
	public static void Save(TerrainField field, TerrainOverlay overlay, string backupLabel = "auto")
	{
		String directory = UserPaths.World(field.Preset.Id, field.Seed.Value);
		SaveTo(directory, field, overlay);
		// The clock is read here for the snapshot; WriteHeader reads it again for the header.
		double clock = TimeManager.Instance?.TotalInGameSeconds ?? 0.0;
		// A label other than the default forces the snapshot.
		bool force = backupLabel != "auto";
		if (SafeFile.InBackgroundScope)
			// The snapshot copies files, so in a background scope it is queued there instead of
			// stalling the main thread. The clock is read now, at save time - the game keeps running
			// while the task waits its turn.
			SafeFile.EnqueueBackgroundWork(() => WorldBackups.Snapshot(directory, backupLabel, clock, force), "WorldSave");
		else
			try
			{
				WorldBackups.Snapshot(directory, backupLabel, clock, force);
			}
			catch (Exception e)
			{
				// A failure in the backup must not undo the save itself.
				GD.PrintErr("WorldSave: backup snapshot failed: " + e.Message);
			}
	}

	/// <summary>
	/// The directory-based core of `Save`, exposed for wiring tests so the save does not have to
	/// touch the player's user:// data - which also makes the target explicit instead of derived.
	/// </summary>
	public static void SaveTo(String directory, TerrainField field, TerrainOverlay overlay)
	{
		if (!UserPaths.Ensure(directory)) return;

		// The header is rewritten through the same atomic protocol as the rest: a crash leaves the old
		// header, whose preset and seed still match the old overlay (only the clock was new).
		WriteHeader(field, directory + "/world.json");
		// No overlay means no file; deleting one belongs here too, so a world reset clean is not
		// ruined by leftover deltas the next load would replay.
		WriteOverlay(overlay, directory + "/overlay.bin");
	}

	/// <summary>
	/// The count of tiles restored, 0 when there is no saved world. The caller holds the one
	/// TerrainOverlay instance. Uses the normal play-space world; tools that own another location
	/// use LoadFrom.
	/// </summary>
	public static int Load(TerrainField field, TerrainOverlay overlay)
		=> LoadFrom(UserPaths.World(field.Preset.Id, field.Seed.Value), overlay);

	/// <summary>
	/// The directory-based core of `Load`, exposed for wiring tests the same way
	/// <see cref="SaveTo"/> is: it reads from the given world directory instead of deriving
	/// the place from the seed.
	/// Returns the count of tiles restored - 0 for a directory with nothing saved.
	/// </summary>
	public static int LoadFrom(String directory, TerrainOverlay overlay)
	{
		byte[] data = SafeFile.ReadBytes(directory + "/overlay.bin", "WorldSave", IsCompleteOverlay);
		if (data is null) return 0;
		using var reader = new BinaryReader(new MemoryStream(data));
		// Magic and format are only read to advance the stream; IsCompleteOverlay, handed to
		// ReadBytes above, compares them.
		reader.ReadUInt32(); // magic
		reader.ReadUInt32(); // format
		// This must match the 4096 cells per tile that the writer emits and the validator counts.
		int cells = 64 * 64;
		uint count = reader.ReadUInt32();
		var surface = new float[cells];
		var blend = new float[cells];
		for (uint i = 0; i < count; i++)
		{
			int gcx = (int)reader.ReadUInt32();
			int gcy = (int)reader.ReadUInt32();
			int plane = (int)reader.ReadUInt32();
			for (int k = 0; k < cells; k++) surface[k] = reader.ReadInt16() * OverlayQuantum;
			for (int k = 0; k < cells; k++) blend[k] = reader.ReadByte() / 255f;
			overlay.Restore(gcx, gcy, plane, surface, blend);
		}
		// This counts tiles (chunks), not cells.
		return (int)count;
	}

	// A damaged byte is a plausible delta that silently loses a tile, so the file must close
	// exactly on its declared count: equal, never short, never a byte long.
	internal static bool IsCompleteOverlay(byte[] bytes)
	{
		if (bytes.Length < 12) return false;
		if (BitConverter.ToUInt32(bytes, 0) != OverlayMagic) return false;
		if (BitConverter.ToUInt32(bytes, 4) != OverlayFormat) return false;
		const int cells = 64 * 64;
		const long perTile = 4 * 3 + cells * 2 + cells;
		// Each tile holds three uint32s (12 bytes), 4096 int16 surfaces (8192) and 4096 blend
		// bytes, so 12300 bytes. Two tiles need exactly 12 + 2 * 12300 = 24612 bytes. The long
		// cast keeps a large count from overflowing int.
		return bytes.Length == 12 + (long)BitConverter.ToUInt32(bytes, 8) * perTile;
	}

	/// <summary>The saved world's header, cheaply, without touching the overlay - for a save-select
	/// screen to name the seed, the idea it came from and how far the player got before loading one.
	/// False when there is no readable header file.</summary>
	public static bool TryReadHeader(String presetId, int seed, out Header header)
	{
		header = default;
		String path = UserPaths.WorldFile(presetId, seed);
		if (!Godot.FileAccess.FileExists(path)) return false;
		var data = SafeFile.ReadObject(path, "WorldSave");
		if (data is null) return false;
		// A missing seed or preset falls back to the requested values. A missing clock or save
		// time gives -1, which keeps "never recorded" apart from a clock at zero.
		header = new Header(
			Whole(data, "seed", seed),
			Text(data, "preset", presetId),
			Whole(data, "generator", 0),
			data.TryGetValue("preset_fingerprint", out Variant fp) ? (uint)(long)fp.AsDouble() : 0u,
			data.TryGetValue("time_seconds", out Variant t) ? t.AsDouble() : -1.0,
			data.TryGetValue("saved_unix", out Variant savedUnix) ? savedUnix.AsDouble() : -1.0);
		return true;
	}

	private static void WriteHeader(TerrainField field, String path)
	{
		var data = new Godot.Collections.Dictionary
		{
			["seed"] = field.Seed.Value,
			["preset"] = field.Preset.Id,
			// The version of noise + layering this world was generated with.
			["generator"] = 0,
			["preset_fingerprint"] = field.Preset.Fingerprint,
			// The display string is for quick triage only; exact ordering comes from saved_unix.
			["saved_at"] = Time.GetDatetimeStringFromSystem(),
			["time_seconds"] = TimeManager.Instance?.TotalInGameSeconds ?? 0.0,
			["saved_unix"] = Time.GetUnixTimeFromSystem(),
		};
		SafeFile.WriteText(path, Json.Stringify(data, "  "), "WorldSave");
	}

	private static void WriteOverlay(TerrainOverlay overlay, String path)
	{
		if (overlay.IsEmpty)
		{
			if (Godot.FileAccess.FileExists(path))
				DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(path));
			return;
		}
		// Builds the whole file in memory, then writes it once atomically: a half-kept overlay with a
		// fresh header is the worst outcome a crash could leave. Fixed little-endian layout: magic,
		// format, count, then per touched chunk the grid coordinates, the plane, 4096 surfaces as
		// hundredths of a unit, then one byte per cell of blend.
		using var memory = new MemoryStream();
		// The writer is disposed, and so flushed, before ToArray; MemoryStream.ToArray still works
		// after the stream is closed.
		using (var writer = new BinaryWriter(memory))
		{
			writer.Write(OverlayMagic);
			writer.Write(OverlayFormat);
			// This count must equal the number of entries Snapshot yields, and every surface and
			// blend must hold 4096 cells, or IsCompleteOverlay rejects the write.
			writer.Write((uint)overlay.TileCount);
			foreach (var (gcx, gcy, plane, surface, blend) in overlay.Snapshot())
			{
				// Negative grid coordinates round-trip: -1 is written as 0xFFFFFFFF, and the (int)
				// cast on load turns it back into -1.
				writer.Write((uint)gcx);
				writer.Write((uint)gcy);
				writer.Write((uint)plane);
				foreach (float s in surface)
					writer.Write((short)Math.Clamp((int)MathF.Round(s / OverlayQuantum), short.MinValue, short.MaxValue));
				foreach (float b in blend)
					writer.Write((byte)Math.Clamp(MathF.Round(b * 255f), 0f, 255f));
			}
		}
		// Checked before it becomes current, so a damaged overlay is not written as the live file.
		SafeFile.WriteBytes(path, memory.ToArray(), "WorldSave", IsCompleteOverlay);
	}

	private static String Text(Godot.Collections.Dictionary data, String key, String fallback)
		=> data.TryGetValue(key, out Variant v) && v.AsString().Length > 0 ? v.AsString() : fallback;

	/// <summary>
	/// JSON numbers come back as doubles, so the value is truncated to int.
	/// </summary>
	private static int Whole(Godot.Collections.Dictionary data, String key, int fallback)
		=> data.TryGetValue(key, out Variant v) ? (int)v.AsDouble() : fallback;
}
