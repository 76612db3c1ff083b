using Godot;
using Godot.Collections;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.App;

/// <summary>
/// One entry in the world list - its name, preset, seed and difficulty, carried as data while
/// generator parameters (<see cref="WorldPreset"/>) ship with the code. The preset id and seed sit
/// inside it redundantly with the folder name.
/// </summary>
public sealed class WorldRecord
{
    /// <summary>
    /// Names are cut to this many UTF-16 characters by SanitiseName.
    /// </summary>
    public const int MaxNameLength = 48;

    // The player's own name for the world, shown in the list.
    public required string Name { get; set; }

    /// The world this record belongs to, stored rather than defaulted so a record can't fall out
    /// of step with what it was generated from.
    public string WorldId { get; init; } = "archipelago";

    /// <summary>
    /// Defaults apply only when a record is built without these; FromDictionary always passes the
    /// folder's preset and seed.
    /// </summary>
    public string PresetId { get; init; } = "archipelago";

    public required int Seed { get; init; }

    /// Set when the record is made.
    public long CreatedUnix { get; init; } = (long)Time.GetUnixTimeFromSystem();

    /// 0 until the world is first entered.
    public long LastPlayedUnix { get; set; }

    /// Chosen when the world is created and kept for its life.
    public Difficulty Difficulty { get; init; }

    /// <summary>
    /// Derived from preset and seed, so a record's folder cannot be changed without changing those.
    /// </summary>
    public string Directory => UserPaths.World(PresetId, Seed);

    /// Preset is what generates the landscape; seed picks which instance of it, so it has to be
    /// shown or the player can't tell whether they already have a given world.
    public string PresetTitle => WorldPreset.TryResolve(PresetId, out var preset) && preset.Title.Length > 0 ? preset.Title : PresetId;

    /// <summary>
    /// Built each time it's read, so PresetTitle reflects the presets as currently resolved.
    /// </summary>
    public string Summary => $"{PresetTitle} · {DifficultyRules.Name(Difficulty)} · seed {Seed} · {(LastPlayedUnix > 0 ? "played " + Played : "never played")}";

    /// <summary>
    /// The first 16 characters of "YYYY-MM-DDTHH:MM:SS" keep date and minutes, dropping seconds.
    /// </summary>
    private string Played { get { var stamp = Time.GetDatetimeStringFromUnixTime(LastPlayedUnix, true); return stamp.Length >= 16 ? stamp.Substring(0, 16) : stamp; } }

    public static string SanitiseName(string raw)
    {
        // Line breaks become spaces so the name stays on one row in the list; null or blank input
        // becomes "New World".
        var name = (raw ?? string.Empty).Replace("\n", " ").Replace("\r", " ").Trim();
        if (name.Length > MaxNameLength) name = name.Substring(0, MaxNameLength);
        return name.Length > 0 ? name : "New World";
    }

    /// dict: { "name", "world", "preset", "seed", "difficulty", "created", "last_played" }
    public Dictionary ToDictionary() => new()
    {
        { "name", Name }, { "world", WorldId },
        { "preset", PresetId }, { "seed", Seed },
        { "difficulty", (int)Difficulty },
        { "created", CreatedUnix }, { "last_played", LastPlayedUnix },
    };

    /// <summary>
    /// Preset and seed come from the caller rather than the dictionary, so the folder, not the
    /// file, decides them.
    /// </summary>
    public static WorldRecord FromDictionary(Dictionary data, string presetId, int seed) => new()
    {
        Name = SanitiseName(Read(data, "name").AsString()),
        WorldId = Read(data, "world").AsString() is { Length: > 0 } id ? id : "archipelago",
        PresetId = presetId, Seed = seed,
        Difficulty = DifficultyRules.FromInt(Read(data, "difficulty").AsInt32()),
        CreatedUnix = Read(data, "created").AsInt64(), LastPlayedUnix = Read(data, "last_played").AsInt64(),
    };

    /// <summary>
    /// A missing key gives an empty Variant, which reads as "", 0 or the fallbacks above rather
    /// than failing.
    /// </summary>
    private static Variant Read(Dictionary data, string key) => data.TryGetValue(key, out var value) ? value : default;
}
