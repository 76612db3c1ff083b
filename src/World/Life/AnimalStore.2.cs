using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;

namespace Zalteno.Core.World.Life;

/// <summary>
/// The wildlife that has happened, saved in the world folder: which animals the player
/// killed (and when, so they come back) and which ones have moved from where the seed put
/// them. Everything else is still being computed, not remembered.
/// </summary>
public sealed class AnimalStore
{
    /// <summary>
    /// Files whose "format" differs from this value are ignored on load, so a change of layout
    /// needs a new number here.
    /// </summary>
    private const int Format = 1;
    private const string FileName = "animals.json";

    /// <summary>A position that differs from the generated one by less than this is the same one.</summary>
    private const float MoveEpsilon = 1f;

    /// <summary>
    /// Both maps are keyed by the animal's packed id, and the same key in each refers to one
    /// animal.
    /// </summary>
    private readonly Dictionary<int, Kill> _dead = new();
    private readonly Dictionary<int, AnimalOverride> _moved = new();
    private string _directory = string.Empty;
    private bool _dirty;

    /// <summary>Animals currently dead, pending respawn.</summary>
    public int DeadCount => _dead.Count;

    /// <summary>Animals that have wandered from where they were generated.</summary>
    public int MovedCount => _moved.Count;

    /// <summary>
    /// Reads the world's animal file, forgetting kills old enough to respawn. Numbers are
    /// read back as doubles and converted, so whole and fractional values both load.
    /// </summary>
    public static AnimalStore LoadFrom(string directory, double today)
    {
        // The directory is kept even when no file exists yet, so a later Save still has somewhere
        // to write.
        AnimalStore store = new() { _directory = directory };
        string path = directory + "/" + FileName;
        if (!FileAccess.FileExists(path))
        {
            return store;
        }

        Variant parsed = Json.ParseString(FileAccess.GetFileAsString(path));
        if (parsed.VariantType != Variant.Type.Dictionary)
        {
            GD.PrintErr($"AnimalStore: {path} is not an animal file; ignoring it.");
            return store;
        }

        Godot.Collections.Dictionary data = parsed.AsGodotDictionary();
        // JSON gives back every number as a double, so the format is compared after a cast to int;
        // a missing key also lands here and the file is ignored.
        if (!data.TryGetValue("format", out Variant format) || (int)format.AsDouble() != Format)
        {
            GD.PrintErr($"AnimalStore: {path} is format {format}, this build reads {Format}; ignoring it.");
            return store;
        }

        // Kills go first, but the two reads are independent: a moved entry for a dead animal is
        // still loaded as read.
        store.ReadDead(data, today);
        store.ReadMoved(data);
        return store;
    }

    /// <summary>Whether the player has killed this one, and it has not yet respawned.</summary>
    public bool IsDead(AnimalId id) => _dead.ContainsKey(id.Packed);

    /// <summary>Notes a kill. Stays until the species' respawn time has passed.</summary>
    public void RecordKill(AnimalId id, string species, double day)
    {
        _dead[id.Packed] = new Kill(species, day);
        // A dead animal has no position worth keeping, and Record ignores dead animals, so its
        // override is dropped here.
        _moved.Remove(id.Packed);
        _dirty = true;
    }

    /// <summary>Forgets kills that have respawned. Returns how many there were.</summary>
    public int Prune(double today)
    {
        List<int> done = new();
        foreach ((int packed, Kill kill) in _dead)
        {
            // A species no longer in the database waits the longest respawn of any known species,
            // so it never comes back sooner than a known one would.
            float respawn = AnimalDatabase.Has(kill.Species) ? AnimalDatabase.Get(kill.Species).RespawnDays : LongestRespawn();
            // A kill on day 10 with a respawn of 3 days is forgotten from day 13 on.
            if (today - kill.Day >= respawn)
            {
                done.Add(packed);
            }
        }

        // Removal happens after the scan because a Dictionary cannot be changed while it is
        // enumerated.
        foreach (int packed in done)
        {
            _dead.Remove(packed);
        }

        if (done.Count > 0)
        {
            _dirty = true;
        }

        return done.Count;
    }

    /// <summary>Where this one has ended up, if it has ever been moved.</summary>
    public bool TryGet(AnimalId id, out AnimalOverride state) => _moved.TryGetValue(id.Packed, out state);

    /// <summary>
    /// Remembers an animal that has ended up somewhere the seed did not put it. An animal
    /// that is back where it was leaves the record; a dead one is ignored.
    /// </summary>
    public void Record(AnimalRecord animal)
    {
        if (animal.IsDead)
        {
            return;
        }

        // A pristine animal needs no record, so any stale entry goes and only its removal counts
        // as a change.
        if (animal.IsPristine)
        {
            if (_moved.Remove(animal.Id.Packed))
            {
                _dirty = true;
            }

            return;
        }

        // Moves under one unit with the same health are not written, which keeps small wanders
        // from marking the store changed every frame.
        if (_moved.TryGetValue(animal.Id.Packed, out AnimalOverride existing)
            && existing.Position.DistanceSquaredTo(animal.Position) < MoveEpsilon * MoveEpsilon
            && Mathf.IsEqualApprox(existing.Health, animal.Health))
        {
            return;
        }

        _moved[animal.Id.Packed] = new AnimalOverride(
            animal.Species.Id, animal.Position, animal.Yaw, animal.Health);
        _dirty = true;
    }

    /// <summary>Writes the file, if anything changed. Returns false when it could not.</summary>
    public bool Save()
    {
        // A store with no directory has nowhere to write, and nothing changed means the file
        // already matches, so both return false.
        if (!_dirty || _directory.Length == 0)
        {
            return false;
        }

        // The world folder may not exist yet for a new world.
        if (!UserPaths.Ensure(_directory))
        {
            return false;
        }

        Godot.Collections.Array dead = new();
        foreach ((int packed, Kill kill) in _dead)
        {
            dead.Add(new Godot.Collections.Dictionary
            {
                ["id"] = packed, ["species"] = kill.Species, ["day"] = kill.Day,
            });
        }

        Godot.Collections.Array moved = new();
        foreach ((int packed, AnimalOverride state) in _moved)
        {
            moved.Add(new Godot.Collections.Dictionary
            {
                ["id"] = packed, ["species"] = state.Species,
                ["x"] = state.Position.X, ["y"] = state.Position.Y, ["z"] = state.Position.Z,
                ["yaw"] = state.Yaw, ["health"] = state.Health,
            });
        }

        string path = _directory + "/" + FileName;
        using FileAccess? file = FileAccess.Open(path, FileAccess.ModeFlags.Write);
        if (file is null)
        {
            GD.PrintErr($"AnimalStore: cannot write {path}: {FileAccess.GetOpenError()}");
            return false;
        }

        file.StoreString(Json.Stringify(new Godot.Collections.Dictionary
        {
            ["format"] = Format, ["dead"] = dead, ["moved"] = moved,
        }, "  "));
        // Only cleared after the write, so a failed open leaves the changes pending for the next
        // Save.
        _dirty = false;
        return true;
    }

    private void ReadDead(Godot.Collections.Dictionary data, double today)
    {
        if (!data.TryGetValue("dead", out Variant value) || value.VariantType != Variant.Type.Array)
        {
            return;
        }

        foreach (Variant entry in value.AsGodotArray())
        {
            if (entry.VariantType != Variant.Type.Dictionary)
            {
                continue;
            }

            Godot.Collections.Dictionary item = entry.AsGodotDictionary();
            string species = Text(item, "species");
            double day = Day(item, "day");
            // Same respawn rule as Prune, applied at load so expired kills never reach memory.
            float respawn = AnimalDatabase.Has(species) ? AnimalDatabase.Get(species).RespawnDays : LongestRespawn();
            if (today - day >= respawn)
            {
                // The file still lists this kill, so it is marked changed to rewrite the file
                // without it.
                _dirty = true; // already back; do not carry it forward
                continue;
            }

            // An entry with no id falls back to 0, and later entries with the same id replace
            // earlier ones.
            _dead[Whole(item, "id")] = new Kill(species, day);
        }
    }

    private void ReadMoved(Godot.Collections.Dictionary data)
    {
        if (!data.TryGetValue("moved", out Variant value) || value.VariantType != Variant.Type.Array)
        {
            return;
        }

        foreach (Variant entry in value.AsGodotArray())
        {
            if (entry.VariantType != Variant.Type.Dictionary)
            {
                continue;
            }

            Godot.Collections.Dictionary item = entry.AsGodotDictionary();
            string species = Text(item, "species");
            // Entries for species the database no longer knows are dropped, and the file is
            // rewritten without them.
            if (!AnimalDatabase.Has(species))
            {
                _dirty = true;
                continue;
            }

            _moved[Whole(item, "id")] = new AnimalOverride(
                species,
                new Vector3(Real(item, "x"), Real(item, "y"), Real(item, "z")),
                Real(item, "yaw"),
                Real(item, "health"));
        }
    }

    private static float LongestRespawn()
    {
        // Starting at 1 keeps the fallback at least one day, even when the database is empty.
        float longest = 1f;
        foreach (AnimalSpecies animal in AnimalDatabase.All)
        {
            longest = Mathf.Max(longest, animal.RespawnDays);
        }

        return longest;
    }

    private static string Text(Godot.Collections.Dictionary data, string key)
        => data.TryGetValue(key, out Variant value) ? value.AsString() : string.Empty;

    private static float Real(Godot.Collections.Dictionary data, string key)
        => data.TryGetValue(key, out Variant value) ? (float)value.AsDouble() : 0f;

    private static double Day(Godot.Collections.Dictionary data, string key)
        => data.TryGetValue(key, out Variant value) ? value.AsDouble() : 0.0;

    /// <summary>
    /// Every number comes back from JSON as a double, so ids are cast back to int here.
    /// </summary>
    private static int Whole(Godot.Collections.Dictionary data, string key, int fallback = 0)
        => data.TryGetValue(key, out Variant value) ? (int)value.AsDouble() : fallback;
}
