using System;
using Godot;
using Godot.Collections;
using Zalteno.Core.App;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Persistence
{
    /// <summary>
    /// Persists the handful of things that actually make a world *this* world: the seed, the preset it was generated
    /// from, the generator version, the clock, and the digging ever done to it. Everything else in a save is noise to
    /// regenerate.
    /// </summary>
    /// <remarks>
    /// Two files per world, both under <see cref="UserPaths.World"/>: <c>world.json</c> for the small, hand-readable
    /// header, and <c>overlay.bin</c> for the per-tile deltas: depths quantised to 0.01 as 2 bytes apiece, then
    /// moisture as one byte per cell. Format 1 files carry no moisture and still load.
    /// </remarks>
    public static class WorldSave
    {
        private const uint OverlayMagic = 0x564E4F56; // Lets us refuse a file that happens to share the path.
        private const int OverlayFormat = 2;
        private const float OverlayQuantum = 0.01f;

        /// <summary>
        /// Writes the world to <see cref="UserPaths.World"/> and takes a backup snapshot under
        /// <paramref name="backupLabel"/>; a failed snapshot is logged, not thrown.
        /// </summary>
        public static void Save(TerrainField field, TerrainOverlay overlay, string backupLabel = "auto")
        {
            string directory = UserPaths.World(field.Preset.Id, field.Seed.Value);
            SaveTo(directory, field, overlay);
            // Without a TimeManager the snapshot is stamped with 0 in-game seconds.
            try { WorldBackups.Snapshot(directory, backupLabel, TimeManager.Instance?.TotalInGameSeconds ?? 0); }
            catch (Exception ex) { GD.PrintErr("WorldSave: backup snapshot failed: " + ex.Message); }
        }

        /// <summary>
        /// Writes to <paramref name="directory"/> directly, with no backup. Nothing is written when
        /// <see cref="UserPaths.Ensure"/> cannot provide the directory.
        /// </summary>
        public static void SaveTo(string directory, TerrainField field, TerrainOverlay overlay)
        {
            // Both files are skipped when the directory is unavailable, so a save never writes
            // only half of a world.
            if (!UserPaths.Ensure(directory)) return;

            // The header and overlay are written separately. A failed overlay write leaves the new
            // header beside whatever overlay.bin was already there.
            WriteHeader(field, directory + "/world.json");
            WriteOverlay(overlay, directory + "/overlay.bin");
        }

        /// <summary>
        /// Applies the world's own save into <paramref name="overlay"/>. Returns the number of tiles restored; 0 when
        /// there is no save for this world, the file is not one of ours, or it is a version this build cannot read —
        /// load failures are logged and fall through to generation, never thrown.
        /// </summary>
        public static int Load(TerrainField field, TerrainOverlay overlay)
        {
            return LoadFrom(UserPaths.World(field.Preset.Id, field.Seed.Value), overlay);
        }

        /// <summary>
        /// <see cref="Load"/> against the overlay in <paramref name="directory"/>.
        /// </summary>
        public static int LoadFrom(string directory, TerrainOverlay overlay)
        {
            string path = directory + "/overlay.bin";
            if (!FileAccess.FileExists(path)) return 0;

            using var file = FileAccess.Open(path, FileAccess.ModeFlags.Read);
            if (file == null)
            {
                GD.PrintErr($"WorldSave: cannot read {path}: {FileAccess.GetOpenError()}");
                return 0;
            }
            if (file.Get32() != OverlayMagic)
            {
                GD.PrintErr($"WorldSave: {path} is not a Zalteno overlay; ignoring it.");
                return 0;
            }
            uint format = file.Get32();
            // Format 1 is still accepted; any other version, older or newer, is ignored so the
            // world regenerates.
            if (format is not (1 or OverlayFormat))
            {
                GD.PrintErr($"WorldSave: {path} is format {format}, this build reads {OverlayFormat}; ignoring it.");
                return 0;
            }

            // Every tile holds 64×64 cells in both formats, and these two buffers are reused for
            // every tile read.
            int count = 64 * 64;
            var depths = new float[count];
            var moisture = new float[count];
            int restored = 0;

            uint tiles = file.Get32();
            // The tile count comes from the file, so truncation is only noticed by the end-of-file
            // check at each tile boundary.
            for (uint it = 0; it < tiles; it++)
            {
                if (file.EofReached())
                {
                    // A truncated file keeps the tiles read so far rather than refusing the world.
                    GD.PrintErr($"WorldSave: {path} ended after {restored} of {tiles} tiles; keeping what was read.");
                    break;
                }
                // Coordinates and sequence are written as uint casts of ints, so negative values
                // round-trip through the same casts.
                int cx = (int)file.Get32();
                int cz = (int)file.Get32();
                int seq = (int)file.Get32();
                // Depths come back as signed 16-bit steps of OverlayQuantum: a stored -250 reads
                // as -2.5, and the range is about -327.68 to 327.67.
                for (int n = 0; n < count; n++) depths[n] = (short)file.Get16() * OverlayQuantum;
                if (format >= OverlayFormat)
                {
                    for (int n = 0; n < count; n++) moisture[n] = file.Get8() / 255f;
                }
                else System.Array.Clear(moisture, 0, moisture.Length);
                overlay.Restore(cx, cz, seq, depths, moisture);
                restored++;
            }
            return restored;
        }

        /// <summary>
        /// The save's identity block, for the picker. False on no file or a file that cannot be read as a JSON object.
        /// The seed and preset fall back to the ones asked for.
        /// </summary>
        public static bool TryReadHeader(string presetId, int seed, out Header header)
        {
            header = default;
            string path = UserPaths.WorldFile(presetId, seed);
            if (!FileAccess.FileExists(path)) return false;

            var data = SafeFile.ReadObject(path, nameof(WorldSave));
            if (data == null) return false;

            header = new Header(
                Seed: Whole(data, "seed", seed),
                PresetId: Text(data, "preset", presetId),
                GeneratorVersion: Whole(data, "generator", 0),
                PresetFingerprint: data.TryGetValue("preset_fingerprint", out var f) ? (uint)f.AsDouble() : 0u,
                TotalInGameSeconds: data.TryGetValue("time_seconds", out var t) ? t.AsDouble() : -1,
                SavedUnix: data.TryGetValue("saved_unix", out var u) ? u.AsDouble() : -1);
            return true;
        }

        private static void WriteHeader(TerrainField field, string path)
        {
            var data = new Dictionary
            {
                ["seed"] = field.Seed.Value,
                ["preset"] = field.Preset.Id,
                ["generator"] = 9,
                ["preset_fingerprint"] = field.Preset.Fingerprint,
                ["saved_at"] = Godot.Time.GetDatetimeStringFromSystem(),
                ["time_seconds"] = TimeManager.Instance?.TotalInGameSeconds ?? 0,
                ["saved_unix"] = Godot.Time.GetUnixTimeFromSystem(),
            };
            SafeFile.WriteText(path, Json.Stringify(data, "  "), nameof(WorldSave));
        }

        private static void WriteOverlay(TerrainOverlay overlay, string path)
        {
            // An empty overlay removes any old file, so earlier digging cannot be restored and
            // Load returns 0.
            if (overlay.IsEmpty)
            {
                if (FileAccess.FileExists(path)) DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(path));
                return;
            }
            using var file = FileAccess.Open(path, FileAccess.ModeFlags.Write);
            if (file == null)
            {
                GD.PrintErr($"WorldSave: cannot write {path}: {FileAccess.GetOpenError()}");
                return;
            }
            file.Store32(OverlayMagic);
            file.Store32(OverlayFormat);
            // The count written here must equal the number of tiles Snapshot yields, because Load
            // reads exactly this many.
            file.Store32((uint)overlay.TileCount);
            foreach (var (cx, cz, seq, depths, moisture) in overlay.Snapshot())
            {
                file.Store32((uint)cx);
                file.Store32((uint)cz);
                file.Store32((uint)seq);
                // Depths are clamped to the short range so out-of-range values saturate instead of
                // wrapping. For example, 1.234 is stored as 123 and read back as 1.23.
                foreach (float d in depths) file.Store16((ushort)(short)Math.Clamp((int)MathF.Round(d / OverlayQuantum),
                    short.MinValue, short.MaxValue));
                // Moisture in 0..1 is scaled to a byte. 0.5 becomes 128 and reads back as about
                // 0.502; values outside 0..1 clamp to 0 or 255.
                foreach (float m in moisture) file.Store8((byte)Math.Clamp(MathF.Round(m * 255), 0f, 255f));
            }
        }

        private static string Text(Dictionary data, string key, string fallback)
        {
            // A missing or empty preset string falls back to the preset that was asked for.
            return data.TryGetValue(key, out var v) && v.AsString().Length > 0 ? v.AsString() : fallback;
        }

        private static int Whole(Dictionary data, string key, int fallback)
        {
            // Fractional numbers are truncated toward zero by the int cast.
            return data.TryGetValue(key, out var v) ? (int)v.AsDouble() : fallback;
        }

        /// <summary>What <c>world.json</c> says about a saved world, enough to list it without loading it.</summary>
        public readonly record struct Header(
            int Seed,
            string PresetId,
            int GeneratorVersion,
            uint PresetFingerprint,
            double TotalInGameSeconds,
            double SavedUnix = -1);
    }
}
