/*
 * Keeps the set of operator player ids by merging a JSON file under the user base directory with
 * ids taken from the ZALTENO_OPS environment variable. Load builds the instance, reads the
 * environment once and then reads the file. Add, Seen and Remove change only file entries and
 * rewrite the file at once. Poll, fed with elapsed time, rereads the file whenever its modified
 * time differs from the last one read or written. This lets outside edits take effect within about
 * two seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Json = Godot.Json;
using Zalteno.Core.App;
namespace Zalteno.Core.Net;
public sealed class OperatorList
{
    public sealed record Entry(string PlayerId, string Name, string Added);
    public const string FileName = "ops.json";
    public const int MinIdLength = 16;
    const double PollSeconds = 2.0;
    readonly string _path;
    ulong _knownModified;
    double _pollIn = PollSeconds;
    readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    readonly HashSet<string> _fromEnvironment = new(StringComparer.Ordinal);
    OperatorList(string path) { _path = path; }
    /// <summary>
    /// File entries come first, then environment ids that have no file entry, each with a
    /// placeholder name and an empty added time. When both sources hold the same id, the file entry
    /// wins.
    /// </summary>
    public IEnumerable<Entry> All => _entries.Values.Concat(_fromEnvironment.Where(id => !_entries.ContainsKey(id)).Select(id => new Entry(id, "(ZALTENO_OPS)", string.Empty)));
    public bool IsFromEnvironment(string playerId) => _fromEnvironment.Contains(playerId) && !_entries.ContainsKey(playerId);
    public static OperatorList Load()
    {
        var ops = new OperatorList(UserPaths.Base + "/" + FileName);
        // Tokens may be split by commas, spaces or semicolons, and any shorter than MinIdLength
        // are dropped, so "abc;def" adds nothing.
        foreach (var token in (System.Environment.GetEnvironmentVariable("ZALTENO_OPS") ?? string.Empty).Split([ ',', ' ', ';' ], StringSplitOptions.RemoveEmptyEntries))
            if (token.Length >= MinIdLength) ops._fromEnvironment.Add(token);
        ops.Read();
        GD.Print($"[ops] {ops._entries.Count} operator(s) in {ProjectSettings.GlobalizePath(ops._path)}{(ops._fromEnvironment.Count > 0 ? $", {ops._fromEnvironment.Count} from ZALTENO_OPS" : string.Empty)}");
        return ops;
    }
    public bool Contains(string playerId) => playerId.Length >= MinIdLength && (_entries.ContainsKey(playerId) || _fromEnvironment.Contains(playerId));
    public bool Add(string playerId, string name)
    {
        // An id that exists only in the environment can still be added, which gives it a file
        // entry.
        if (playerId.Length < MinIdLength || _entries.ContainsKey(playerId)) return false;
        _entries[playerId] = new Entry(playerId, name, DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"));
        Write();
        return true;
    }
    public void Seen(string playerId, string name)
    {
        // Only file entries are renamed. The write happens only when the name actually changed, so
        // repeated sightings do not rewrite the file.
        if (_entries.TryGetValue(playerId, out var entry) && entry.Name != name) { _entries[playerId] = entry with { Name = name }; Write(); }
    }
    public bool Remove(string playerId)
    {
        // Environment ids are not held in _entries, so removing one returns false and it stays an
        // operator.
        if (!_entries.Remove(playerId)) return false;
        Write();
        return true;
    }
    public Entry? Find(string token)
    {
        // Lookup goes by exact id first, then by a unique case-insensitive name, then by a unique
        // id prefix of at least four characters. For example, two entries both named "ana" fall
        // through to the prefix step, and any ambiguity returns null.
        var exact = All.FirstOrDefault(e => e.PlayerId == token);
        if (exact is not null) return exact;
        var byName = new List<Entry>(); byName.AddRange(All.Where(e => string.Equals(e.Name, token, StringComparison.OrdinalIgnoreCase))); var named = byName.ToArray();
        if (named.Length == 1) return named[0];
        var byPrefix = new List<Entry>(); if (token.Length >= 4) byPrefix.AddRange(All.Where(e => e.PlayerId.StartsWith(token, StringComparison.Ordinal))); var matches = byPrefix.ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }
    public void Poll(double delta)
    {
        _pollIn -= delta;
        if (_pollIn > 0) return;
        _pollIn = PollSeconds;
        // A deleted file is not noticed here, so the entries already loaded stay in place.
        if (FileAccess.FileExists(_path) && FileAccess.GetModifiedTime(_path) != _knownModified)
        {
            Read();
            GD.Print($"[ops] {_path} changed; {_entries.Count} operator(s) in the file.");
        }
    }
    void Read()
    {
        // Clearing first means a malformed file leaves only environment operators.
        _entries.Clear();
        if (!FileAccess.FileExists(_path)) return;
        _knownModified = FileAccess.GetModifiedTime(_path);
        var root = Json.ParseString(FileAccess.GetFileAsString(_path));
        if (root.VariantType != Variant.Type.Dictionary || !root.AsGodotDictionary().TryGetValue("ops", out var listV) || listV.VariantType != Variant.Type.Array)
        {
            GD.PrintErr($"[ops] {_path} is not an operator list ({{\"ops\": [...]}}); nobody is an operator from it.");
            return;
        }
        foreach (var item in listV.AsGodotArray())
        {
            if (item.VariantType != Variant.Type.Dictionary) continue;
            var dict = item.AsGodotDictionary();
            // Ids are cleaned before the length check. A repeated id overwrites the earlier entry.
            var id = GameHost.CleanId(dict.TryGetValue("playerId", out var idV) ? idV.AsString() : string.Empty);
            if (id.Length < MinIdLength) { GD.PrintErr($"[ops] ignoring an entry in {_path} without a full playerId."); continue; }
            _entries[id] = new Entry(id,
                dict.TryGetValue("name", out var nameV) ? nameV.AsString() : string.Empty,
                dict.TryGetValue("added", out var addedV) ? addedV.AsString() : string.Empty);
        }
    }
    void Write()
    {
        if (!UserPaths.EnsureFor(_path)) return;
        var list = new Godot.Collections.Array();
        foreach (var entry in _entries.Values) list.Add(new Godot.Collections.Dictionary { ["playerId"] = entry.PlayerId, ["name"] = entry.Name, ["added"] = entry.Added });
        var written = SafeFile.WriteText(_path, Json.Stringify(new Godot.Collections.Dictionary { ["ops"] = list }, indent: "  "), $"{nameof(OperatorList)}");
        if (!written) return;
        // Storing the time of our own write keeps the next Poll from reloading it.
        _knownModified = FileAccess.GetModifiedTime(_path);
    }
}
