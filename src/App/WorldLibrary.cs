using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Godot;
using Zalteno.Core.Net;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Roots;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.App;

/// <summary>
/// The world select screen's list. Worlds are enumerated from
/// <see cref="UserPaths.Worlds"/> rather than kept in a database of truth: a world
/// exists exactly when its folder does on disk.
/// <para>
/// The list is a cache of that scan, kept up to date by this class's own writes;
/// <see cref="Reload"/> drops it after anything else changes the folders.
/// </para>
/// </summary>
public static class WorldLibrary
{
    /// <summary>
    /// Null until the first read of All, and again after Reload.
    /// </summary>
    private static List<WorldRecord>? _cache;

    /// <summary>
    /// Every world under <see cref="UserPaths.Worlds"/>, most recently played first.
    /// </summary>
    public static IReadOnlyList<WorldRecord> All => _cache ??= Scan();

    /// <summary>
    /// The world to resume: the one last marked played, else the most recent in the list.
    /// </summary>
    public static WorldRecord? LastPlayed => Find(GameSettings.LastWorldPreset, GameSettings.LastWorldSeed)
                                             ?? All.FirstOrDefault();

    /// <summary>The registered world for a preset and seed, or null when either is absent.</summary>
    public static WorldRecord? Find(string presetId, int seed)
    {
        // Zero seed and empty preset are the "nothing remembered" pair that Delete writes into
        // GameSettings.
        if (seed == 0 || presetId.Length == 0)
        {
            return null;
        }
        return All.FirstOrDefault(w => w.Seed == seed && w.PresetId == presetId);
    }

    /// <summary>
    /// Registers a world and writes its <c>meta.json</c>. A current world with the same
    /// preset and seed is renamed instead; a zero seed rolls a free one.
    /// </summary>
    /// <param name="features">
    /// The host's <c>features=</c> string (see <see cref="SessionRules.ToFeatures"/>).
    /// Empty means the defaults.
    /// </param>
    public static WorldRecord Create(string name, string worldId, string presetId, int seed,
                                     Difficulty difficulty = Difficulty.Easy, string features = "")
    {
        // Find reads the cached list; an outdated match is retired first, so a fresh record is
        // made under the same preset and seed.
        var existing = Current(Find(presetId, seed));
        if (existing != null)
        {
            // Re-selecting a world is how you rename it.
            existing.Name = WorldRecord.SanitiseName(name);
            Write(existing);
            return existing;
        }

        var record = new WorldRecord
        {
            Name = WorldRecord.SanitiseName(name),
            WorldId = worldId,
            PresetId = presetId,
            Seed = seed != 0 ? seed : RollFreeSeed(presetId),
            Difficulty = difficulty,
            Features = features ?? string.Empty,
        };
        ((List<WorldRecord>)All).Insert(0, record);
        Write(record);
        return record;
    }

    /// <summary>
    /// Registers the session that is actually running. <paramref name="seed"/> is what the
    /// host resolved; a world already known under it is reused as it is.
    /// </summary>
    public static WorldRecord Adopt(string name, string worldId, string presetId, int seed,
                                    Difficulty difficulty = Difficulty.Easy)
        => Current(Find(presetId, seed)) ?? Create(name, worldId, presetId, seed, difficulty);

    /// <summary>
    /// Picks the world for this launch: the last one played when no world was requested,
    /// the requested seed when one was given, else the world matching the preset and
    /// <paramref name="worldId"/>, created when there is none. Outdated worlds are renewed.
    /// </summary>
    public static WorldRecord Continue(string worldId, string name,
                                       Difficulty difficulty = Difficulty.Easy)
    {
        // A title-screen launch means you want to carry on where you were. Resume the
        // last world played instead of creating a fresh one and asking you to pick it.
        if (!LaunchOptions.WorldSpecified)
        {
            var resumed = LastPlayed;
            if (resumed != null && resumed.IsOutdated)
            {
                return Renew(resumed);
            }
            // With an empty list, a zero seed makes Create roll a free one.
            return LastPlayed ?? Create(name, worldId, LaunchOptions.Preset, 0, difficulty);
        }
        if (LaunchOptions.Seed != 0)
        {
            // An outdated world under this seed is retired and recreated by Adopt under the launch
            // name, not the old one as Renew would keep.
            return Adopt(name, worldId, LaunchOptions.Preset, LaunchOptions.Seed, difficulty);
        }
        var record = All.FirstOrDefault(w => w.PresetId == LaunchOptions.Preset
                                             && w.WorldId == worldId);
        if (record != null)
        {
            // All is in recency order, so the most recently played match wins when several share
            // preset and world id.
            return record.IsOutdated ? Renew(record) : record;
        }
        return Create(name, worldId, LaunchOptions.Preset, 0, difficulty);
    }

    /// <summary>
    /// Moves a world's folder aside and drops it from the list. Returns false, leaving
    /// the list untouched, when the folder could not be moved.
    /// </summary>
    public static bool Retire(WorldRecord record)
    {
        // A null path means the move failed; the record stays listed.
        if (SaveEpoch.MoveAside(record.Directory, "worlds", record.Epoch) == null)
        {
            return false;
        }
        ((List<WorldRecord>)All).Remove(record);
        return true;
    }

    /// <summary>Retires an outdated world and registers it afresh under the same seed.</summary>
    private static WorldRecord Renew(WorldRecord old)
    {
        // Carrying the name is deliberate: the player still calls it this.
        Retire(old);
        // If the retire failed, Create still finds the old record listed, tries again through
        // Current and, failing again, renames it to its own name and returns it, still outdated.
        return Create(old.Name, old.WorldId, old.PresetId, old.Seed, old.Difficulty, old.Features);
    }

    /// <summary>
    /// <paramref name="record"/>, or null once it was outdated and has been retired.
    /// If the retire fails the record is returned untouched.
    /// </summary>
    private static WorldRecord? Current(WorldRecord? record)
        => record != null && record.IsOutdated && Retire(record) ? null : record;

    /// <summary>
    /// Whether a world has been won, going by the ending stored in its folder.
    /// </summary>
    public static bool HasEnded(WorldRecord record)
        => RootStore.LoadFrom(record.Directory).Ending != 0;

    /// <summary>
    /// A fresh entry for the next cycle of <paramref name="finished"/>: the same preset
    /// and difficulty under a new seed.
    ///
    /// <para>
    /// The name line is stripped of its cycle suffix before it is restated rather than
    /// appended to, or ascending would produce <c>(cycle 2) (cycle 3)</c> within two turns.
    /// </para>
    /// </summary>
    public static WorldRecord NextCycle(WorldRecord finished)
    {
        // Only a suffix at the very end is stripped: "Isles (cycle 2)" becomes "Isles".
        var bare = Regex.Replace(finished.Name, @" \(cycle \d+\)$", string.Empty);
        // Cycle counts from zero and the name from one. A finished Cycle 0 gives Cycle 1, named
        // "(cycle 2)".
        var cycle = finished.Cycle + 1;
        // Features are not carried over, so a new cycle starts with the default rules.
        var next = new WorldRecord
        {
            // The list counts from one, the save from zero.
            Name = WorldRecord.SanitiseName($"{bare} (cycle {cycle + 1})"),
            WorldId = finished.WorldId,
            PresetId = finished.PresetId,
            Seed = RollFreeSeed(finished.PresetId),
            Difficulty = finished.Difficulty,
            Cycle = cycle,
        };
        ((List<WorldRecord>)All).Insert(0, next);
        Write(next);
        return next;
    }

    /// <summary>
    /// Stamps the world as played now, so it sorts to the top of every screen that
    /// shows it and remembers the preset+seed pair to resume with on plain Play.
    /// </summary>
    public static void MarkPlayed(WorldRecord record)
    {
        // The cast truncates to whole seconds.
        record.LastPlayedUnix = (long)Godot.Time.GetUnixTimeFromSystem();
        Write(record);
        ((List<WorldRecord>)All).Sort(ByRecency);

        // LastPlayed resolves this pair through Find on the next launch.
        GameSettings.LastWorldPreset = record.PresetId;
        GameSettings.LastWorldSeed = record.Seed;
        GameSettings.Save();
    }

    /// <summary>
    /// Saves explicit session rules without touching <see cref="WorldRecord.LastPlayedUnix"/>.
    ///
    /// <para>Returns whether there was a locally known world to apply the rules to.</para>
    /// </summary>
    public static bool SaveRules(string presetId, int seed, SessionRules rules)
    {
        var record = Find(presetId, seed);
        if (record is null)
        {
            return false;
        }
        record.Features = rules.ToFeatures(record.Features);
        Write(record);
        return true;
    }

    /// <summary>
    /// Records the season the host locked in the world's rules, without touching
    /// <see cref="WorldRecord.LastPlayedUnix"/>. Returns whether the world is known locally.
    /// </summary>
    public static bool SaveLockedSeason(string presetId, int seed, Season? season)
    {
        var record = Find(presetId, seed);
        if (record is null)
        {
            return false;
        }
        record.Features = SessionRules.WithLockedSeason(record.Features, season);
        Write(record);
        return true;
    }

    /// <summary>
    /// Removes the world from disk and from the list. Returns false if the files could
    /// not be removed, in which case neither happens.
    /// </summary>
    public static bool Delete(WorldRecord record)
    {
        if (!UserPaths.RemoveTree(record.Directory))
        {
            return false;
        }
        ((List<WorldRecord>)All).Remove(record);
        // Forget the remembered pair so LastPlayed falls back to the top of the list.
        if (GameSettings.LastWorldPreset == record.PresetId && GameSettings.LastWorldSeed == record.Seed)
        {
            GameSettings.LastWorldPreset = string.Empty;
            GameSettings.LastWorldSeed = 0;
            GameSettings.Save();
        }
        return true;
    }

    /// <summary>Call after anything else changed what a world's folder holds.</summary>
    public static void Reload()
    {
        _cache = null;
    }

    // --- disk ----------------------------------------------------------------

    private static void Write(WorldRecord record)
    {
        // The path depends only on preset and seed, so a rename rewrites the same file.
        var path = UserPaths.WorldMetaFile(record.PresetId, record.Seed);
        // If the folder cannot be made, nothing is written and the caller is not told.
        if (!UserPaths.EnsureFor(path))
        {
            return;
        }
        SafeFile.WriteText(path, Json.Stringify(record.ToDictionary(), "  "), "WorldLibrary");
    }

    /// <summary>
    /// One pass over the worlds directory. The folder name is the whole identity, so
    /// this is enough to give every world a record, whether it was written by this
    /// game or put there by hand.
    /// </summary>
    private static List<WorldRecord> Scan()
    {
        var records = new List<WorldRecord>();
        // A missing worlds directory gives an empty list, and that result is cached like any other
        // scan.
        if (!DirAccess.DirExistsAbsolute(UserPaths.Worlds))
        {
            return records;
        }

        foreach (var folder in DirAccess.GetDirectoriesAt(UserPaths.Worlds))
        {
            if (TryRead(folder, out var record))
            {
                records.Add(record!);
            }
        }

        records.Sort(ByRecency);
        return records;
    }

    private static bool TryRead(string folder, out WorldRecord? record)
    {
        record = null;

        // Folders not named {preset}-{seed} are skipped outright.
        if (!TryParseFolder(folder, out var presetId, out var seed))
        {
            return false;
        }

        var metaPath = UserPaths.Worlds + "/" + folder + "/meta.json";
        // A missing or unreadable meta.json both give null here.
        var data = Godot.FileAccess.FileExists(metaPath) ? SafeFile.ReadObject(metaPath, "WorldLibrary") : null;

        if (data is null)
        {
            // Worlds written before meta.json existed lack it; a folder holding a
            // world.json still counts, under the oldest epoch. Anything else is not a world.
            if (!Godot.FileAccess.FileExists(UserPaths.Worlds + "/" + folder + "/world.json"))
            {
                return false;
            }
            record = new WorldRecord
            {
                Name = $"{PresetTitle(presetId)} {seed}",
                PresetId = presetId,
                Seed = seed,
                Epoch = -1,
            };
            return true;
        }

        // The folder is the identity, so the meta file's preset and seed are taken
        // only when they name this same folder.
        if (data.TryGetValue("preset", out var p) && data.TryGetValue("seed", out var s)
            && UserPaths.World(p.AsString(), s.AsInt32()) == UserPaths.Worlds + "/" + folder)
        {
            presetId = p.AsString();
            seed = s.AsInt32();
        }

        record = WorldRecord.FromDictionary(data, presetId, seed);
        return true;
    }

    private static string PresetTitle(string presetId)
        => WorldPreset.TryResolve(presetId, out var p) && p!.Title.Length > 0 ? p.Title : presetId;

    /// <summary>
    /// Splits <c>{preset}-{seed}</c> back apart. The last hyphen is the cut, since
    /// preset ids are treated as opaque strings and may carry hyphens of their own.
    /// </summary>
    private static bool TryParseFolder(string folder, out string presetId, out int seed)
    {
        presetId = string.Empty;
        seed = 0;
        var cut = folder.LastIndexOf('-');
        // A cut of -1 means no hyphen, and 0 means an empty preset; both are rejected, as is seed
        // zero, which means absent. For example, "my-preset-1234" gives preset "my-preset" and
        // seed 1234.
        if (cut <= 0 || !int.TryParse(folder[(cut + 1)..], out seed) || seed == 0)
        {
            return false;
        }
        presetId = folder[..cut];
        return true;
    }

    /// <summary>
    /// A random nonzero seed not already taken on this machine. Nonzero because a
    /// zero seed means "absent" to <see cref="Find"/> and <see cref="Create"/>.
    /// </summary>
    private static int RollFreeSeed(string presetId)
    {
        for (var i = 0; i < 32; i++)
        {
            // Masking off the sign bit keeps seeds in 0..int.MaxValue. Zero can still come up,
            // hence the check below.
            var seed = (int)(GD.Randi() & int.MaxValue);
            if (seed != 0 && Find(presetId, seed) == null && !DirAccess.DirExistsAbsolute(UserPaths.World(presetId, seed)))
            {
                return seed;
            }
        }
        // Setting the low bit makes the value nonzero, and the mask then clears only the sign bit,
        // so this is always a positive odd seed. Unlike the loop above, it is not checked against
        // taken seeds.
        return ((int)(GD.Randi() | 1) & int.MaxValue);
    }

    private static int ByRecency(WorldRecord a, WorldRecord b)
    {
        // Never-played worlds rank by creation time. Comparing b to a sorts descending, so a world
        // played at 200 sorts above one created at 300 but played at 100.
        var ka = a.LastPlayedUnix > 0 ? a.LastPlayedUnix : a.CreatedUnix;
        var kb = b.LastPlayedUnix > 0 ? b.LastPlayedUnix : b.CreatedUnix;
        return kb.CompareTo(ka);
    }
}

/// <summary>
/// One world on disk. The whole world identity is <see cref="PresetId"/> and
/// <see cref="Seed"/>: that pair is what regenerates the terrain, and what the folder
/// <c>{preset}-{seed}</c> is named for. Everything else lives in <c>meta.json</c>.
/// </summary>
public sealed class WorldRecord
{
    /// <summary>Long enough for a local name, short enough to fit the row it is printed in.</summary>
    public const int MaxNameLength = 48;

    public static WorldRecord FromDictionary(Godot.Collections.Dictionary data, string presetId, int seed)
    {
        // A missing key reads as the default Variant.
        var difficulty = Read(data, "difficulty").AsInt32();
        // A negative stored cycle is read as zero.
        var cycle = Read(data, "cycle").AsInt32();
        return new WorldRecord
        {
            Name = SanitiseName(Read(data, "name").AsString()),
            WorldId = Read(data, "world").AsString() is { Length: > 0 } w ? w : "world",
            PresetId = presetId,
            Seed = seed,
            Difficulty = DifficultyRules.FromInt(difficulty),
            Features = Read(data, "features").AsString() ?? string.Empty,
            Cycle = Mathf.Max(0, cycle),
            CreatedUnix = Read(data, "created").AsInt64(),
            LastPlayedUnix = Read(data, "last_played").AsInt64(),
            Epoch = SaveEpoch.Of(data),
        };
    }

    private static Variant Read(Godot.Collections.Dictionary data, string key)
        => data.TryGetValue(key, out var v) ? v : default;

    public required string Name { get; set; }
    public string WorldId { get; init; } = "world";
    /// <summary>
    /// Default preset for a record built without one.
    /// </summary>
    public string PresetId { get; init; } = "archipelago";
    public required int Seed { get; init; }

    /// <summary>
    /// The host's rules, as the wire string. Empty means defaults, so it never needs
    /// filling in and changing its meaning later leaves old folders readable.
    /// </summary>
    public string Features { get; set; } = string.Empty;

    /// <summary>
    /// Set at construction; FromDictionary's initializer overrides it with the stored value.
    /// </summary>
    public long CreatedUnix { get; init; } = (long)Godot.Time.GetUnixTimeFromSystem();
    public long LastPlayedUnix { get; set; }
    public Difficulty Difficulty { get; init; }

    /// <summary>
    /// The save epoch this world was written under (see <see cref="SaveEpoch"/>);
    /// -1 for folders that predate <c>meta.json</c>.
    /// </summary>
    public int Epoch { get; init; } = 1;

    public bool IsOutdated => !SaveEpoch.IsCurrent(Epoch);

    /// <summary>
    /// Absolute, whether or not it exists yet.
    /// </summary>
    public string Directory => UserPaths.World(PresetId, Seed);

    /// <summary>
    /// Zero for a first playthrough; <see cref="WorldLibrary.NextCycle"/> counts up from there.
    /// </summary>
    public int Cycle { get; init; }

    /// <summary>
    /// The preset's display title, with the preset id as the fallback for an unknown
    /// or untitled preset.
    /// </summary>
    public string PresetTitle
        => WorldPreset.TryResolve(PresetId, out var p) && p!.Title.Length > 0 ? p.Title : PresetId;

    /// <summary>
    /// Cycle is shown one-based and only from the second cycle on; Cycle 1 prints "cycle 2".
    /// </summary>
    public string Summary => $"{PresetTitle} · {DifficultyRules.Name(Difficulty)} · {SessionRules.FromFeatures(Features).Describe()} · {(Cycle > 0 ? $"cycle {Cycle + 1} · " : string.Empty)}seed {Seed} · {(LastPlayedUnix > 0 ? "played " + Played : "never played")}";

    private string Played
    {
        get
        {
            var s = Time.GetDatetimeStringFromUnixTime(LastPlayedUnix, true);
            // The first 16 characters keep date, hour and minute, dropping the seconds.
            return s.Length >= 16 ? s[..16] : s;
        }
    }

    /// <summary>
    /// Trimmed, single-line and bounded. Never empty: a blank name becomes the default.
    /// </summary>
    public static string SanitiseName(string? raw)
    {
        // Line breaks become spaces before trimming, so a trailing newline is trimmed away too.
        var s = (raw ?? string.Empty).Replace('\n', ' ').Replace('\r', ' ').Trim();
        if (s.Length > MaxNameLength)
        {
            // The length counts UTF-16 code units.
            s = s[..MaxNameLength];
        }
        return s.Length == 0 ? "New World" : s;
    }

    /// <summary>
    /// Keys must match the ones FromDictionary and SaveEpoch.Of read back.
    /// </summary>
    public Godot.Collections.Dictionary ToDictionary() => new()
    {
        { "name", Name },
        { "world", WorldId },
        { "preset", PresetId },
        { "seed", Seed },
        { "difficulty", (int)Difficulty },
        { "features", Features },
        { "cycle", Cycle },
        { "created", CreatedUnix },
        { "last_played", LastPlayedUnix },
        { "epoch", Epoch },
    };
}
