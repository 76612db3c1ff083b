using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using GodotArray = Godot.Collections.Array;
using GodotDictionary = Godot.Collections.Dictionary;

namespace Zalteno.Core.World;

/*
    The server's record of the people playing on it: where each character was left standing and facing, its respawn
    point, its vital meters, and the legacy starter inventory it may still have.

    players.json holds them as {"format", "players": [], "respawns": [], "vitals": []}. An "inventories" array is
    written back only while legacy bags that have not been taken yet remain.
*/
public sealed class PlayerStore {
    private const int Format = 1;
    private const string FileName = "players.json";
    /// <summary>
    /// Movement is measured in world units and turning in radians. Changes smaller than these
    /// values are not worth a save.
    /// </summary>
    private const float MoveEpsilon = 0.05f;
    private const float TurnEpsilon = 0.05f;

    private readonly Dictionary<string, PlayerState> _states = new();
    private readonly Dictionary<string, Vector3> _respawns = new();
    private readonly Dictionary<string, GodotDictionary> _legacyBags = new();
    private readonly Dictionary<string, GodotDictionary> _vitals = new();
    private readonly Dictionary<string, string> _vitalText = new();
    private string _directory = string.Empty;
    private bool _dirty;

    public int Count => _states.Count;

    // A character is keyed by the player and the character id together, joined by a slash.
    public static string Key(string playerId, string characterId) => playerId + "/" + characterId;

    // =================================================================================================
    #region Reading and writing the file

    /*
        An absent file, a file that is not a JSON object, or one of a format this build does not know all read as an
        empty store; the last two are logged. Rows without a character id are skipped.
    */
    public static PlayerStore LoadFrom(string directory) {
        // The directory is kept even when no file exists yet, so the first Save creates the file
        // there.
        PlayerStore store = new PlayerStore {
            _directory = directory,
        };
        string file = directory + "/" + FileName;
        if (!FileAccess.FileExists(file)) {
            return store;
        }

        Variant data = Json.ParseString(FileAccess.GetFileAsString(file));
        // Text that fails to parse also ends up here, because the parse result is then not a
        // dictionary.
        if (data.VariantType != Variant.Type.Dictionary) {
            GD.PrintErr("PlayerStore: " + file + " is not a player file; ignoring it.");
            return store;
        }

        GodotDictionary root = data.AsGodotDictionary();
        // JSON numbers come back as doubles, so the format is truncated to an int before the
        // comparison.
        if (!root.TryGetValue("format", out Variant format) || (int)format.AsDouble() != Format) {
            GD.PrintErr($"PlayerStore: {file} is format {format}, this build reads {Format}; ignoring it.");
            return store;
        }

        foreach (GodotDictionary row in Rows(root, "respawns")) {
            string key = RowKey(row);
            if (key is not null) {
                store._respawns[key] = new Vector3(Real(row, "x"), Real(row, "y"), Real(row, "z"));
            }
        }

        // Legacy bags are keyed by the character id alone, without a player half.
        foreach (GodotDictionary row in Rows(root, "inventories")) {
            string id = Text(row, "character");
            if (id.Length > 0) {
                store._legacyBags[id] = new GodotDictionary {
                    ["main"] = List(row, "main"),
                    ["equipment"] = List(row, "equipment"),
                    ["cursor"] = List(row, "cursor"),
                };
            }
        }

        foreach (GodotDictionary row in Rows(root, "vitals")) {
            string key = RowKey(row);
            if (key is not null) {
                GodotDictionary meters = new GodotDictionary();
                foreach (Variant name in row.Keys) {
                    string field = name.AsString();
                    // Every field other than the two key columns is kept as a meter, whatever its
                    // name.
                    if (field != "character" && field != "player") {
                        meters[name] = row[name];
                    }
                }
                store._vitals[key] = meters;
                // The meters are also kept as their JSON text so RecordVitals can detect an
                // unchanged recording by comparing strings.
                store._vitalText[key] = Json.Stringify(meters);
            }
        }

        foreach (GodotDictionary row in Rows(root, "players")) {
            string key = RowKey(row);
            if (key is null) {
                continue;
            }

            // A body value the enum does not define falls back to Male instead of being kept as an
            // unknown value.
            BodyType body = (BodyType)Whole(row, "body", (int)BodyType.Male);
            store._states[key] = new PlayerState(
                Text(row, "player"),
                Text(row, "character"),
                Text(row, "name"),
                Enum.IsDefined(body) ? body : BodyType.Male,
                new Vector3(Real(row, "x"), Real(row, "y"), Real(row, "z")),
                Real(row, "yaw"),
                Whole(row, "saved_at", 0));
        }

        return store;
    }

    /*
        The character's respawn point: looked up by the player and character pair first, then by an older row whose
        player half is blank.
    */
    public bool TryGetRespawn(string playerId, string characterId, out Vector3 point) {
        // An empty character id finds nothing and returns false.
        return Find(_respawns, playerId, characterId, out point);
    }

    /*
        Sets or, given no point, clears a character's respawn point. Only a change marks the store for saving: a point
        that moved less than a tenth of a unit, or a clear of a point that was never set, returns false.
    */
    public bool SetRespawn(string playerId, string characterId, Vector3? point) {
        // Rows without a character id can never be read back, so none are stored.
        if (characterId.Length == 0) {
            return false;
        }

        bool had = TryGetRespawn(playerId, characterId, out Vector3 old);
        // With a point, this counts as a change if no point was known or the new one lies more
        // than 0.1 units away (0.01 squared). Without a point, it counts only if one was known,
        // even under the older blank-player key.
        if (!(point is { } place ? !had || old.DistanceSquaredTo(place) > 0.01f : had)) {
            return false;
        }

        // The blank-player entry is dropped before the pair key is written or removed, so a clear
        // also removes a point that was only found through the older key.
        Forget(_respawns, characterId);
        if (point is { } entry) {
            _respawns[Key(playerId, characterId)] = entry;
        } else {
            _respawns.Remove(Key(playerId, characterId));
        }

        _dirty = true;
        return true;
    }

    /*
        The legacy starter inventory of a character: one object holding its main, equipment and cursor lists. Returned
        once and removed, so the next save no longer writes it.
    */
    public bool TakeLegacyInventory(string characterId, out GodotDictionary bag) {
        // Taking a bag marks the store dirty so the next save writes the file without it.
        if (!_legacyBags.Remove(characterId, out bag)) {
            return false;
        }
        _dirty = true;
        return true;
    }

    // The vital meters a character was left with, as the dictionary they were recorded in.
    public bool TryGetVitals(string playerId, string characterId, out GodotDictionary meters) {
        return Find(_vitals, playerId, characterId, out meters);
    }

    public void RecordVitals(string playerId, string characterId, GodotDictionary meters) {
        if (characterId.Length == 0) {
            return;
        }

        string key = Key(playerId, characterId);
        string text = Json.Stringify(meters);
        // An identical text leaves the store clean, so resending the same meters never causes a
        // write.
        if (_vitalText.TryGetValue(key, out string kept) && kept == text) {
            return;
        }

        // The blank-player entry is forgotten in both tables so _vitals and _vitalText keep the
        // same keys.
        Forget(_vitals, characterId);
        Forget(_vitalText, characterId);
        _vitals[key] = meters;
        _vitalText[key] = text;
        _dirty = true;
    }

    // =================================================================================================
    #endregion

    // =================================================================================================
    #region Standing, and writing them back
    public bool TryGet(string playerId, string characterId, out PlayerState state) {
        return Find(_states, playerId, characterId, out state);
    }

    /*
        Records a character's name, body, position and facing. Nothing is marked for saving unless the character moved
        or turned beyond the epsilons, or its name or body changed.
    */
    public void Record(string playerId, string characterId, string name, BodyType body, Vector3 position, float yaw) {
        // Rows without a character id can never be read back, so none are stored.
        if (characterId.Length == 0) {
            return;
        }

        string key = Key(playerId, characterId);
        if (_states.TryGetValue(key, out PlayerState old)) {
            // The yaw difference is wrapped into [-π, π] so facings on either side of the seam
            // count as close. For example, 3.13 and -3.13 differ by 6.26, which wraps to about
            // -0.02 and stays under TurnEpsilon.
            bool still = old.Position.DistanceSquaredTo(position) < MoveEpsilon * MoveEpsilon
                && Mathf.Abs(Mathf.Wrap(yaw - old.Yaw, -Mathf.Pi, Mathf.Pi)) < TurnEpsilon
                && old.Name == name && old.Body == body;
            if (still) {
                return;
            }
        }

        Forget(_states, characterId);
        // The saved_at stamp is the time of recording, not of writing, so it only changes when the
        // character actually moved, turned or changed.
        _states[key] = new PlayerState(playerId, characterId, name, body, position, yaw, (long)Time.GetUnixTimeFromSystem());
        _dirty = true;
    }

    // Returns whether it wrote.
    public bool Save() {
        // A store without a directory never writes and stays dirty.
        if (!_dirty || _directory.Length == 0) {
            return false;
        }
        // If the directory cannot be made, the store stays dirty so a later save can try again.
        if (!UserPaths.Ensure(_directory)) {
            return false;
        }

        GodotArray players = new GodotArray();
        foreach (PlayerState state in _states.Values) {
            players.Add(new GodotDictionary {
                ["player"] = state.PlayerId,
                ["character"] = state.CharacterId,
                ["name"] = state.Name,
                ["body"] = (int)state.Body,
                ["x"] = state.Position.X,
                ["y"] = state.Position.Y,
                ["z"] = state.Position.Z,
                ["yaw"] = state.Yaw,
                ["saved_at"] = state.SavedAtUnix,
            });
        }

        GodotArray respawns = new GodotArray();
        foreach (var (key, point) in _respawns) {
            GodotDictionary row = KeyRow(key);
            row["x"] = point.X;
            row["y"] = point.Y;
            row["z"] = point.Z;
            respawns.Add(row);
        }

        GodotArray vitals = new GodotArray();
        foreach (var (key, meters) in _vitals) {
            GodotDictionary row = KeyRow(key);
            foreach (Variant name in meters.Keys) {
                row[name] = meters[name];
            }
            vitals.Add(row);
        }

        GodotDictionary data = new GodotDictionary {
            ["format"] = Format,
            ["players"] = players,
            ["respawns"] = respawns,
            ["vitals"] = vitals,
        };
        // The inventories array is left out once every legacy bag has been taken.
        if (_legacyBags.Count > 0) {
            // Written back as it was read, so legacy bags not yet taken survive the save.
            GodotArray inventories = new GodotArray();
            foreach (var (id, bag) in _legacyBags) {
                inventories.Add(new GodotDictionary {
                    ["character"] = id,
                    ["main"] = bag["main"],
                    ["equipment"] = bag["equipment"],
                    ["cursor"] = bag["cursor"],
                });
            }
            data["inventories"] = inventories;
        }

        string file = _directory + "/" + FileName;
        using FileAccess writer = FileAccess.Open(file, FileAccess.ModeFlags.Write);
        if (writer is null) {
            GD.PrintErr($"PlayerStore: cannot write {file}: {FileAccess.GetOpenError()}");
            return false;
        }
        writer.StoreString(Json.Stringify(data, "  "));
        // The dirty flag is cleared only after a successful open and write.
        _dirty = false;
        return true;
    }

    // =================================================================================================
    #endregion

    // =================================================================================================
    #region The respawn table
    private static bool Find<T>(Dictionary<string, T> table, string playerId, string characterId, out T value) {
        value = default!;
        // An empty character id never matches anything, not even under the blank-player key.
        return characterId.Length > 0
            // The pair key first, then an older key whose player half is blank.
            && (table.TryGetValue(Key(playerId, characterId), out value)
                || table.TryGetValue(Key("", characterId), out value));
    }

    // Drops the older entry of a character whose player half is blank, so it is not kept beside the pair key.
    private static void Forget<T>(Dictionary<string, T> table, string characterId) {
        table.Remove(Key("", characterId));
    }

    /*
        A key is written out as two columns, player and character, rather than as the joined string. A row read back
        without a character id yields no key and is skipped.
    */
    private static GodotDictionary KeyRow(string key) {
        // The key is split at its first slash. For example, "p1/c2" becomes player "p1" and
        // character "c2". A blank player half gives "" as the player column.
        int cut = key.IndexOf('/');
        return new GodotDictionary {
            ["player"] = key[..cut],
            ["character"] = key[(cut + 1)..],
        };
    }

    private static string RowKey(GodotDictionary row) {
        string character = Text(row, "character");
        return character.Length > 0 ? Key(Text(row, "player"), character) : null;
    }

    private static IEnumerable<GodotDictionary> Rows(GodotDictionary data, string key) {
        // A missing or non-array field yields no rows, and elements that are not objects are
        // skipped.
        if (!data.TryGetValue(key, out Variant value) || value.VariantType != Variant.Type.Array) {
            yield break;
        }
        foreach (Variant element in value.AsGodotArray()) {
            if (element.VariantType == Variant.Type.Dictionary) {
                yield return element.AsGodotDictionary();
            }
        }
    }

    private static string Text(GodotDictionary data, string key) {
        return data.TryGetValue(key, out Variant value) ? value.AsString() : string.Empty;
    }

    private static GodotArray List(GodotDictionary data, string key) {
        return data.TryGetValue(key, out Variant value) && value.VariantType == Variant.Type.Array
            ? value.AsGodotArray()
            : new GodotArray();
    }

    private static float Real(GodotDictionary data, string key) {
        // A missing coordinate reads as 0.
        return data.TryGetValue(key, out Variant value) ? (float)value.AsDouble() : 0f;
    }

    private static int Whole(GodotDictionary data, string key, int fallback) {
        // Fractional values are truncated toward zero, so 2.9 reads as 2.
        return data.TryGetValue(key, out Variant value) ? (int)value.AsDouble() : fallback;
    }

    // =================================================================================================
    #endregion
}
