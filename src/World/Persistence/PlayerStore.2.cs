using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Array = Godot.Collections.Array;
using Dictionary = Godot.Collections.Dictionary;

namespace Zalteno.Core.World.Persistence;

/// <summary>
/// Everything kept per character, in one `players.json` in the save's own folder: its body
/// and place, its respawn point, its vitals, and any pack carried over from the predecessor
/// store. Loaded once and rewritten whole by <see cref="Save"/> when something changed.
/// </summary>
/// <remarks>
/// The keys are `player/character` keys; `players.json` keeps them as two columns per row
/// rather than as object keys:
/// <code>
/// {
///   "format": 1,
///   "players":  [ { "player": …, "character": …, "x": …, "y": …, "z": …, "yaw": …, "saved_at": … }, … ],
///   "vitals":   [ { "character": …, "health": …, … }, … ],
///   "respawns":   [ { "character": …, "x": …, "y": …, "z": … }, … ],
///   "inventories": [ { "character": …, "main": …, "equipment": …, "cursor": … }, … ]
/// }
/// </code>
/// The `inventories` rows are read into `_legacyBags` and handed out once, when their
/// character next connects; the rows still unclaimed are written back on every save.
/// </remarks>
public sealed class PlayerStore
{
    /// <summary>The only layout this build reads or writes.</summary>
    private const int Format = 1;

    /// <summary>The one file in a save's own folder.</summary>
    private const string FileName = "players.json";

    /// <summary>Position worth a rewrite, in metres: five centimetres.</summary>
    private const float MoveEpsilon = 0.05f;

    /// <summary>Heading worth a rewrite, in radians: just under three degrees.</summary>
    private const float TurnEpsilon = 0.05f;

    /// <summary>
    /// Stored bodies under `player/character` keys. A row loaded without a player column lives
    /// under the empty-player key until its owner records it again.
    /// </summary>
    private readonly Dictionary<string, PlayerState> _states = [];
    private readonly Dictionary<string, Vector3> _respawns = [];
    /// <summary>The predecessor's packs - see <see cref="TakeLegacyInventory"/>.</summary>
    private readonly Dictionary<string, Dictionary> _legacyBags = [];
    /// <summary>
    /// Vitals rows without their key columns. Save adds those back from the dictionary key.
    /// </summary>
    private readonly Dictionary<string, Dictionary> _vitals = [];
    /// <summary>
    /// The Stringify form of each vitals row, so RecordVitals can spot an unchanged row by
    /// comparing text.
    /// </summary>
    private readonly Dictionary<string, string> _vitalText = [];

    /// <summary>
    /// Left empty only on a store not built by LoadFrom. Save never writes while it is empty.
    /// </summary>
    private string _directory = string.Empty;
    /// <summary>
    /// Set by every real change and cleared only by a successful write. A failed write leaves it
    /// set, so the next Save tries again.
    /// </summary>
    private bool _dirty;

    /// <summary>How many characters have a stored body.</summary>
    public int Count => _states.Count;

    /// <summary>The dictionary key for a player's character - `player/character`.</summary>
    public static string Key(string playerId, string characterId) => $"{playerId}/{characterId}";

    /// <summary>
    /// One store for the save folder at `directory`, holding the file if it exists and
    /// as a blank if it does not. A file left by another format is logged and ignored.
    /// </summary>
    public static PlayerStore LoadFrom(string directory)
    {
        PlayerStore store = new() { _directory = directory };
        string path = $"{directory}/{FileName}";

        // A null result leaves the store blank, and the first Save creates the file.
        Dictionary data = SafeFile.ReadObject(path, nameof(PlayerStore));
        if (data is null)
        {
            return store;
        }
        // Numbers come back from JSON as doubles, so 1.0 passes. An absent or other format keeps
        // the file out entirely rather than half-reading it.
        if (!data.TryGetValue("format", out Variant version) || (int)version.AsDouble() != Format)
        {
            GD.PrintErr($"{nameof(PlayerStore)}: {path} is format {version}, this build reads {Format}; ignoring it.");
            return store;
        }

        // Tolerant of absent keys: format 1 may grow optional columns, and an old format-1
        // reader must load a file a newer one wrote rather than decline it.
        foreach (Dictionary row in Rows(data, "respawns"))
        {
            // Rows without a character are dropped and are gone after the next save.
            string key = RowKey(row);
            if (key is not null)
            {
                store._respawns[key] = new Vector3(
                    Real(row, "x"),
                    Real(row, "y"),
                    Real(row, "z"));
            }
        }

        // One-way migration off the predecessor: every row here is a character that carried
        // a pack there, read into `_legacyBags` and handed out when that character next
        // connects. A character that never comes back keeps its row.
        foreach (Dictionary row in Rows(data, "inventories"))
        {
            // These rows are keyed by character alone, not `player/character`. A pack is claimed
            // by whichever player next brings that character in.
            string characterId = Text(row, "character");
            if (characterId is not null && characterId.Length > 0)
            {
                // Every bag gets all three arrays, empty if missing, so Save can index them
                // without checks.
                store._legacyBags[characterId] = new Dictionary
                {
                    ["main"] = List(row, "main"),
                    ["equipment"] = List(row, "equipment"),
                    ["cursor"] = List(row, "cursor"),
                };
            }
        }

        foreach (Dictionary row in Rows(data, "vitals"))
        {
            string key = RowKey(row);
            if (key is not null)
            {
                // Keeps every other column as it stands, so fields this build doesn't know still
                // survive a round trip.
                Dictionary meters = [];
                foreach (Variant name in row.Keys)
                {
                    string field = name.AsString();
                    // The row's key columns restore themselves; it keeps only the numbers.
                    if (field != "character" && field != "player")
                    {
                        meters[name] = row[name];
                    }
                }
                store._vitals[key] = meters;
                // The comparison form `RecordVitals` would have written: restoring from disk
                // is not a change worth a rewrite.
                store._vitalText[key] = Json.Stringify(meters);
            }
        }

        foreach (Dictionary row in Rows(data, "players"))
        {
            string key = RowKey(row);
            if (key is null)
            {
                continue;
            }
            // Unknown body codes fall back to the default: a format-1 file written by older
            // code that didn't know the body column at all (or had an unknown one) restores
            // as the default body - the old behaviour - rather than an invalid enum value.
            BodyType body = (BodyType)Whole(row, "body", 0);
            // Checked before use: casting an int to an enum never fails, so an unknown code would
            // otherwise be stored as is.
            bool bodyKnown = System.Enum.IsDefined(body);

            store._states[key] = new PlayerState(
                PlayerId: Text(row, "player"),
                CharacterId: Text(row, "character"),
                Name: Text(row, "name"),
                Body: bodyKnown ? body : default,
                Position: new Vector3(
                    Real(row, "x"),
                    Real(row, "y"),
                    Real(row, "z")),
                Yaw: Real(row, "yaw"),
                SavedAtUnix: Whole(row, "saved_at", 0),
                // Older files have no vehicle columns - absent reads as "on foot", the truth.
                VehicleId: long.TryParse(Text(row, "vehicle"), out long vehicleId) ? vehicleId : 0L,
                SeatIndex: Whole(row, "seat", 0),
                VehiclePosition: new Vector3(Real(row, "vx"), Real(row, "vy"), Real(row, "vz")));
        }

        return store;
    }

    /// <summary>A character's persisted respawn point, if it has one.</summary>
    public bool TryGetRespawn(string playerId, string characterId, out Vector3 point) => Find(_respawns, playerId, characterId, out point);

    /// <summary>
    /// Records the character's respawn point - or clears it, with `null`, so it falls
    /// back to the default. True if the world changed.
    /// </summary>
    public bool SetRespawn(string playerId, string characterId, Vector3? point)
    {
        // An empty character id is never stored or cleared.
        if (characterId.Length == 0)
        {
            return false;
        }
        bool had = TryGetRespawn(playerId, characterId, out Vector3 stored);
        // With a point, there is no change if one is stored within 0.1 m of it (0.01 is that
        // squared). With null, there is no change if nothing is stored.
        if (point is Vector3 given ? had && stored.DistanceSquaredTo(given) <= 0.01f : !had)
        {
            return false;
        }
        // The stored point may have been found under the empty-player key. Dropping that entry
        // leaves the character one entry, under its owner.
        Forget(_respawns, characterId);
        if (point is Vector3 fresh)
        {
            _respawns[Key(playerId, characterId)] = fresh;
        }
        else
        {
            _respawns.Remove(Key(playerId, characterId));
        }
        _dirty = true;
        return true;
    }

    /// <summary>
    /// The predecessor's pack for this character, if one was carried over - handed out
    /// once and forgotten, so the next save no longer writes it.
    /// </summary>
    public bool TakeLegacyInventory(string characterId, out Dictionary bag)
    {
        // Remove hands the pack out at most once. The dirty mark makes the next save drop its row.
        if (!_legacyBags.Remove(characterId, out bag))
        {
            return false;
        }
        _dirty = true;
        return true;
    }

    /// <summary>A character's persisted vitals row, if it has one.</summary>
    public bool TryGetVitals(string playerId, string characterId, out Dictionary meters) => Find(_vitals, playerId, characterId, out meters);

    /// <summary>
    /// Records a character's meters, unless <paramref name="meters"/> is exactly what is
    /// already recorded - the mark is rewritten only on a change.
    /// </summary>
    public void RecordVitals(string playerId, string characterId, Dictionary meters)
    {
        if (characterId.Length == 0)
        {
            return;
        }
        // Stringify sorts keys, so a dictionary rebuilt in another order compares equal.
        string key = Key(playerId, characterId);
        string text = Json.Stringify(meters);
        if (_vitalText.TryGetValue(key, out string prior) && prior == text)
        {
            return;
        }
        // Also drops an empty-player row, so Find cannot return the old row beside the new one.
        Forget(_vitals, characterId);
        Forget(_vitalText, characterId);
        _vitals[key] = meters;
        _vitalText[key] = text;
        _dirty = true;
    }

    /// <summary>The body stored for this character, if any.</summary>
    public bool TryGet(string playerId, string characterId, out PlayerState state) => Find(_states, playerId, characterId, out state);

    /// <summary>
    /// Records a character's current place and body, marking the file for a rewrite only if
    /// one of them moved - a body standing still changes nothing.
    /// </summary>
    public void Record(string playerId, string characterId, string name, BodyType body, Vector3 position, float yaw, long vehicleId = 0, int seatIndex = 0, Vector3 vehiclePosition = default)
    {
        if (characterId.Length == 0)
        {
            return;
        }
        string key = Key(playerId, characterId);
        // Any one field changing forces a rewrite. Position counts within 5 cm (0.0025 squared);
        // the vehicle position only within 1 m.
        if (_states.TryGetValue(key, out PlayerState prior)
            && prior.Position.DistanceSquaredTo(position) < MoveEpsilon * MoveEpsilon
            && Mathf.Abs(Mathf.Wrap(yaw - prior.Yaw, -Mathf.Pi, Mathf.Pi)) < TurnEpsilon
            && prior.Name == name
            && prior.Body == body
            && prior.VehicleId == vehicleId
            && prior.SeatIndex == seatIndex
            && prior.VehiclePosition.DistanceSquaredTo(vehiclePosition) < 1.0f)
        {
            return;
        }
        // Moves an entry stored under the empty-player key to its owner's key.
        Forget(_states, characterId);
        _states[key] = new PlayerState(playerId, characterId, name, body, position, yaw,
            (long)Time.GetUnixTimeFromSystem(), vehicleId, seatIndex, vehiclePosition);
        _dirty = true;
    }

    /// <summary>Writes the file if anything is new or changed since the last write; true if it did.</summary>
    public bool Save()
    {
        if (!_dirty || _directory.Length == 0)
        {
            return false;
        }
        if (!UserPaths.Ensure(_directory))
        {
            return false;
        }

        Array players = [];
        foreach (PlayerState state in _states.Values)
        {
            Dictionary row = new()
            {
                ["player"] = state.PlayerId,
                ["character"] = state.CharacterId,
                ["name"] = state.Name,
                ["body"] = (int)state.Body,
                ["x"] = state.Position.X,
                ["y"] = state.Position.Y,
                ["z"] = state.Position.Z,
                ["yaw"] = state.Yaw,
                ["saved_at"] = state.SavedAtUnix,
            };
            // Vehicle columns are written only while seated. The reader takes their absence as on
            // foot with zero seat and position.
            if (state.VehicleId != 0)
            {
                row["vehicle"] = state.VehicleId.ToString();
                row["seat"] = state.SeatIndex;
                row["vx"] = state.VehiclePosition.X;
                row["vy"] = state.VehiclePosition.Y;
                row["vz"] = state.VehiclePosition.Z;
            }
            players.Add(row);
        }
        Array respawns = [];
        foreach ((string key, Vector3 point) in _respawns)
        {
            Vector3 v = point;
            // Every key here was built by Key, so it always holds the slash KeyRow splits at.
            Dictionary row = KeyRow(key);
            row["x"] = v.X;
            row["y"] = v.Y;
            row["z"] = v.Z;
            respawns.Add(row);
        }
        Array vitals = [];
        // Key columns go in first, then the stored meters.
        foreach ((string key, Dictionary kept) in _vitals)
        {
            Dictionary row = KeyRow(key);
            foreach (Variant name in kept.Keys)
            {
                row[name] = kept[name];
            }
            vitals.Add(row);
        }
        Dictionary data = new()
        {
            ["format"] = Format,
            ["players"] = players,
            ["respawns"] = respawns,
            ["vitals"] = vitals,
        };
        // Only characters that are still unclaimed survive the round trip - each hand-out
        // removes its entry. Omitted when empty.
        if (_legacyBags.Count > 0)
        {
            Array bags = [];
            foreach ((string characterId, Dictionary bag) in _legacyBags)
            {
                bags.Add(new Dictionary
                {
                    ["character"] = characterId,
                    ["main"] = bag["main"],
                    ["equipment"] = bag["equipment"],
                    ["cursor"] = bag["cursor"],
                });
            }
            data["inventories"] = bags;
        }
        // Returning before the dirty mark is cleared keeps the change pending for the next Save.
        if (!SafeFile.WriteText($"{_directory}/{FileName}", Json.Stringify(data, "  "), nameof(PlayerStore)))
        {
            return false;
        }
        _dirty = false;
        return true;
    }

    /// <summary>
    /// The value for this character, under the exact key or the empty-player key -
    /// whichever the caller reached the character through.
    /// </summary>
    private static bool Find<T>(Dictionary<string, T> table, string playerId, string characterId, out T value)
    {
        // Set first so an empty character id returns false with a default value.
        value = default;
        // The exact key wins. The empty-player key is the fallback for rows that had no player
        // column.
        return characterId.Length > 0
            && (table.TryGetValue(Key(playerId, characterId), out value)
                || table.TryGetValue(Key(string.Empty, characterId), out value));
    }

    /// <summary>
    /// Clears this character's value stored under the empty-player key, so a value the
    /// caller is about to store under its owner's key is never present twice.
    /// </summary>
    private static void Forget<T>(Dictionary<string, T> table, string characterId) => table.Remove(Key(string.Empty, characterId));

    /// <summary>The dictionary key a row's character columns name, or null for a row that names none.</summary>
    private static string RowKey(Dictionary row)
    {
        string character = Text(row, "character");
        // An absent player column reads as empty, giving `/character`, the empty-player key Find
        // falls back to.
        return character is not null && character.Length > 0 ? Key(Text(row, "player"), character) : null;
    }

    /// <summary>
    /// The two columns a dictionary key splits back into - the write side keeps the key as
    /// two columns so the key's internal grammar stays this class's business alone.
    /// </summary>
    private static Dictionary KeyRow(string key)
    {
        // Splits at the first slash. The player part is everything before it.
        int split = key.IndexOf('/');
        return new Dictionary { ["player"] = key[..split], ["character"] = key[(split + 1)..] };
    }

    /// <summary>The array rows of `data[key]` that are dictionaries; empty if absent or not an array.</summary>
    private static IEnumerable<Dictionary> Rows(Dictionary data, string key)
    {
        // Rows that are not dictionaries are skipped without a word.
        if (data.TryGetValue(key, out Variant rows) && rows.VariantType == Variant.Type.Array)
        {
            foreach (Variant row in rows.AsGodotArray())
            {
                if (row.VariantType == Variant.Type.Dictionary)
                {
                    yield return row.AsGodotDictionary();
                }
            }
        }
    }

    /// <summary>The string at `data[key]`, or empty if absent.</summary>
    private static string Text(Dictionary data, string key) => data.TryGetValue(key, out Variant v) ? v.AsString() : string.Empty;

    /// <summary>The array at `data[key]`, or empty if absent or not an array.</summary>
    private static Array List(Dictionary data, string key) => data.TryGetValue(key, out Variant v) && v.VariantType == Variant.Type.Array ? v.AsGodotArray() : [];

    /// <summary>The number at `data[key]`, or 0 if absent.</summary>
    private static float Real(Dictionary data, string key) => data.TryGetValue(key, out Variant v) ? (float)v.AsDouble() : 0.0f;

    /// <summary>The whole number at `data[key]`, or `fallback` if absent.</summary>
    private static int Whole(Dictionary data, string key, int fallback) => data.TryGetValue(key, out Variant v) ? (int)v.AsDouble() : fallback;
}
