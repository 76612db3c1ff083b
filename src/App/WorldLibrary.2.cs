using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.App;

/// <summary>
/// The worlds this device has played, scanned fresh from `user://worlds/` - the directory itself is
/// the truth, so nothing can fall out of step with it.
/// </summary>
public static class WorldLibrary
{
    /// <summary>
    /// Null until first read; All fills it from disk once, and every later change edits this list
    /// in place so it stays sorted newest first.
    /// </summary>
    private static List<WorldRecord> _cache;

    /// Newest first, whether or not it's been played.
    public static IReadOnlyList<WorldRecord> All
        => _cache ??= Scan();

    /// The world the title screen should offer first - the one stored in GameSettings, or else the
    /// newest one.
    public static WorldRecord LastPlayed
        => Find(GameSettings.LastWorldPreset, GameSettings.LastWorldSeed) ?? All.FirstOrDefault();

    /// <summary>
    /// A zero seed or empty preset id never matches a record, so a cleared GameSettings entry finds
    /// nothing and LastPlayed falls back to the newest world.
    /// </summary>
    public static WorldRecord Find(string presetId, int seed)
        => seed == 0 || presetId.Length == 0
            ? null
            : All.FirstOrDefault(w => w.Seed == seed && w.PresetId == presetId);

    /// Registers a freshly picked seed. An already-adopted combination is renamed instead, so "New
    /// World" on a seed you already have hands you back that world rather than a namesake.
    public static WorldRecord Create(string name, string worldId, string presetId, int seed,
                                     Difficulty difficulty = Difficulty.Easy)
    {
        // Reusing the record keeps one entry per preset and seed, since both pick the folder the
        // meta file is written into.
        var existing = Find(presetId, seed);
        if (existing != null)
        {
            existing.Name = WorldRecord.SanitiseName(name);
            Write(existing);
            return existing;
        }
        // A zero seed means none was picked, so a free one is rolled here before the record is
        // built and its folder named.
        var record = new WorldRecord
        {
            Name = WorldRecord.SanitiseName(name), WorldId = worldId, PresetId = presetId,
            Seed = seed != 0 ? seed : RollFreeSeed(presetId), Difficulty = difficulty,
        };
        ((List<WorldRecord>)All).Insert(0, record);
        Write(record);
        return record;
    }

    /// The world at this preset and seed, registering it first if it is new to this device.
    public static WorldRecord Adopt(string name, string worldId, string presetId, int seed,
                                    Difficulty difficulty = Difficulty.Easy)
        => Find(presetId, seed) ?? Create(name, worldId, presetId, seed, difficulty);

    /// "Continue" follows the world given at launch: with a seed it adopts that world, without one
    /// it takes a stored world of that preset and world id. With no world given it falls back to
    /// the one played last. A new world is created whenever nothing matches.
    public static WorldRecord Continue(string worldId, string name,
                                       Difficulty difficulty = Difficulty.Easy)
    {
        // With no world given and none stored, a zero seed makes Create roll a fresh one.
        if (!LaunchOptions.WorldSpecified)
            return LastPlayed ?? Create(name, worldId, LaunchOptions.Preset, 0, difficulty);
        if (LaunchOptions.Seed != 0)
            return Adopt(name, worldId, LaunchOptions.Preset, LaunchOptions.Seed, difficulty);
        // Without a seed only preset and world id can match, so the first, most recent, such world
        // wins.
        return All.FirstOrDefault(w => w.PresetId == LaunchOptions.Preset && w.WorldId == worldId)
            ?? Create(name, worldId, LaunchOptions.Preset, 0, difficulty);
    }

    /// Stamps the record, writes it, re-sorts the list and remembers it as the world to continue.
    public static void MarkPlayed(WorldRecord record)
    {
        // Stamping before the sort moves this record to the front, since ByRecency prefers the
        // last-played time.
        record.LastPlayedUnix = (long)Time.GetUnixTimeFromSystem();
        Write(record);
        ((List<WorldRecord>)All).Sort(ByRecency);
        GameSettings.LastWorldPreset = record.PresetId;
        GameSettings.LastWorldSeed = record.Seed;
        GameSettings.Save();
    }

    /// Removes the world's whole folder along with its record. A world that was last played has no
    /// `last_*` left to point at.
    public static bool Delete(WorldRecord record)
    {
        // The record stays in the list when the folder can't be removed, so the list still shows
        // what is on disk.
        if (!UserPaths.RemoveTree(record.Directory)) return false;
        ((List<WorldRecord>)All).Remove(record);
        // Clearing both values makes Find return null for them, so LastPlayed drops to the newest
        // remaining world.
        if (GameSettings.LastWorldPreset == record.PresetId && GameSettings.LastWorldSeed == record.Seed)
        {
            GameSettings.LastWorldPreset = string.Empty;
            GameSettings.LastWorldSeed = 0;
            GameSettings.Save();
        }
        return true;
    }

    /// Test support - forces the next access to rescan the user:// folders.
    public static void Reload() => _cache = null;

    /// Failures are logged, never thrown.
    private static void Write(WorldRecord record)
    {
        var path = UserPaths.WorldMetaFile(record.PresetId, record.Seed);
        // When the folder can't be made nothing is written, and the in-memory record still carries
        // the change.
        if (!UserPaths.EnsureFor(path)) return;
        using var file = FileAccess.Open(path, FileAccess.ModeFlags.Write);
        if (file == null)
        {
            GD.PrintErr($"WorldLibrary: cannot write {path}: {FileAccess.GetOpenError()}");
            return;
        }
        file.StoreString(Json.Stringify(record.ToDictionary(), "  "));
    }

    private static List<WorldRecord> Scan()
    {
        var worlds = new List<WorldRecord>();
        if (!DirAccess.DirExistsAbsolute(UserPaths.Worlds)) return worlds;

        // Folders whose names don't parse, or that hold neither meta.json nor world.json, are
        // skipped silently.
        foreach (var entry in DirAccess.GetDirectoriesAt(UserPaths.Worlds))
            if (TryRead(entry, out var record))
                worlds.Add(record);

        worlds.Sort(ByRecency);
        return worlds;
    }

    /// A stored record's preset id and seed are used only while they still point at its folder;
    /// otherwise the folder's own are. A folder with a world but no record is rebuilt from the
    /// folder name alone.
    private static bool TryRead(string folder, out WorldRecord record)
    {
        record = null;
        // The folder name decides preset and seed first; a name that doesn't end in a nonzero
        // number after its last hyphen is not a world.
        if (!TryParseFolder(folder, out var presetId, out var seed)) return false;

        var path = UserPaths.Worlds + "/" + folder + "/meta.json";
        if (!FileAccess.FileExists(path))
        {
            if (!FileAccess.FileExists(UserPaths.Worlds + "/" + folder + "/world.json")) return false;  // not a world folder at all
            // CreatedUnix defaults to the scan time here, so a rebuilt record sorts as just made
            // until it is played.
            record = new WorldRecord { Name = $"{PresetTitle(presetId)} {seed}", PresetId = presetId, Seed = seed };
            return true;
        }
        var parsed = Json.ParseString(FileAccess.GetFileAsString(path));
        if (parsed.VariantType != Variant.Type.Dictionary)
        {
            GD.PrintErr("WorldLibrary: " + path + " is not a world; ignoring it.");
            return false;
        }
        var data = parsed.AsGodotDictionary();
        // Stored values win only when they map back to this same folder, so a meta.json copied
        // into another folder cannot point the record elsewhere.
        if (data.TryGetValue("preset", out var p) && data.TryGetValue("seed", out var v)
            && UserPaths.World(p.AsString(), v.AsInt32()) == UserPaths.Worlds + "/" + folder)
        {
            presetId = p.AsString();
            seed = v.AsInt32();
        }
        record = WorldRecord.FromDictionary(data, presetId, seed);
        return true;
    }

    private static string PresetTitle(string presetId) => WorldPreset.TryResolve(presetId, out var preset) && preset.Title.Length > 0 ? preset.Title : presetId;

    private static bool TryParseFolder(string folder, out string presetId, out int seed)
    {
        presetId = string.Empty;
        seed = 0;
        var split = folder.LastIndexOf('-');
        // split <= 0 rejects a name with no hyphen or one starting with it. For "archipelago-1234"
        // the preset is "archipelago" and the seed 1234; "x-0" and "x--5" fail.
        if (split <= 0 || !int.TryParse(folder[(split + 1)..], out seed) || seed == 0)
            return false;
        presetId = folder[..split];
        return true;
    }

    /// A seed no stored world of this preset is using and whose folder doesn't exist, always clear
    /// of 0 (which means "pick one"). After 32 tries it settles for any odd seed.
    private static int RollFreeSeed(string presetId)
    {
        for (var attempt = 0; attempt < 32; attempt++)
        {
            // Masking the sign bit keeps seeds non-negative, so folder names never hold a second
            // hyphen after the split.
            var seed = (int)GD.Randi() & int.MaxValue;
            if (seed != 0 && Find(presetId, seed) == null && !DirAccess.DirExistsAbsolute(UserPaths.World(presetId, seed)))
                return seed;
        }
        // OR with 1 makes it odd and so never 0; the mask then clears only the sign bit. It may
        // still collide with an existing world.
        return ((int)GD.Randi() | 1) & int.MaxValue;
    }

    private static int ByRecency(WorldRecord a, WorldRecord b)
    {
        // An unplayed world ranks by its creation time, so a new world sorts ahead of ones last
        // played earlier.
        long U(WorldRecord w) => w.LastPlayedUnix > 0 ? w.LastPlayedUnix : w.CreatedUnix;
        return U(b).CompareTo(U(a));
    }
}
