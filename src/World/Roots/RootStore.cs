/*
 * Keeps one account's beacon progress in a single roots.json under a chosen directory. LoadFrom
 * builds a store from that file and treats each missing or malformed field as empty. Capture
 * replaces every collection and scalar with a round's state and marks the store dirty. Save writes
 * the whole state only while dirty, and removes the file instead when everything is empty or zero.
 * Beacon ids travel as decimal text and contract rounds as "id:tier" text, while scalars come back
 * from JSON as doubles and are truncated to int.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;

namespace Zalteno.Core.World.Roots;

/// Each account's beacon stamps and unlocks, kept between games.
///
/// JSON with ids as text, because Json.ParseString reads every number as a double. A
/// foreign or torn file is set aside and this begins empty; the unreadable bytes are
/// worth more unread than rewritten.
public sealed class RootStore
{
    /// <summary>
    /// Save stamps this value into every file, and LoadFrom sets aside any file whose truncated
    /// format value differs from it.
    /// </summary>
    private const int Format = 0;
    private const string FileName = "roots.json";

    /// <summary>
    /// Maps a beacon id to its stamp, written as objects holding the id as text and the stamp as
    /// the number "at".
    /// </summary>
    private readonly Dictionary<long, double> _attuned = new();
    private readonly HashSet<long> _open = new();
    private readonly HashSet<long> _rooted = new();
    private readonly HashSet<long> _unlocked = new();
    private readonly HashSet<long> _stocked = new();
    private readonly HashSet<long> _bossDoorsUnlocked = new();
    public IReadOnlyDictionary<long, double> Attuned => _attuned;
    public IReadOnlyCollection<long> Open => _open;
    public int Surge { get; private set; }

    public IReadOnlyCollection<long> Rooted => _rooted;
    public IReadOnlyCollection<long> Unlocked => _unlocked;
    public IReadOnlyCollection<long> Stocked => _stocked;
    public IReadOnlyCollection<long> BossDoorsUnlocked => _bossDoorsUnlocked;
    /// <summary>
    /// Maps a beacon id to its tier. Only tiers above zero are kept, both on load and in Capture,
    /// so a zero or negative tier never reaches the file.
    /// </summary>
    private readonly Dictionary<long, int> _contractRounds = new();
    public IReadOnlyDictionary<long, int> ContractRounds => _contractRounds;

    /// <summary>
    /// Turns the set into decimal strings in the set's enumeration order; LoadFrom parses them back
    /// with long.TryParse.
    /// </summary>
    private Godot.Collections.Array RootedAsText()
    {
        Godot.Collections.Array ids = new();
        foreach (long beaconId in _rooted)
            ids.Add(beaconId.ToString());
        return ids;
    }

    /// Contract rounds are saved as id:tier text because this store's JSON reader keeps
    /// numbers as doubles.
    private Godot.Collections.Array ContractRoundsAsText()
    {
        Godot.Collections.Array rows = new();
        foreach (KeyValuePair<long, int> row in _contractRounds)
            rows.Add($"{row.Key}:{row.Value}");
        return rows;
    }

    private Godot.Collections.Array UnlockedAsText()
    {
        Godot.Collections.Array ids = new();
        foreach (long beaconId in _unlocked)
            ids.Add(beaconId.ToString());
        return ids;
    }

    private Godot.Collections.Array StockedAsText()
    {
        Godot.Collections.Array ids = new();
        foreach (long beaconId in _stocked)
            ids.Add(beaconId.ToString());
        return ids;
    }

    private Godot.Collections.Array BossDoorsUnlockedAsText()
    {
        Godot.Collections.Array ids = new();
        foreach (long beaconId in _bossDoorsUnlocked)
            ids.Add(beaconId.ToString());
        return ids;
    }

    /// The stored items, saved alongside the rooted set.
    public Godot.Collections.Array Cache { get; private set; } = new();

    /// <summary>
    /// A cache counts only if at least one element is itself an array, so a cache of only non-array
    /// values is saved as empty and can let Save delete the file.
    /// </summary>
    private bool HasCache => Cache.Count > 0 && HasStoredItems(Cache);

    private static bool HasStoredItems(Godot.Collections.Array cache)
    {
        foreach (Variant variant in cache)
            if (variant.VariantType == Variant.Type.Array)
                return true;
        return false;
    }

    /// The ending this account has reached, if any. Numeric, stored the same way Surge is.
    public int Ending { get; private set; }

    private string _directory = string.Empty;

    /// The folder holds the whole account.
    public static RootStore LoadFrom(string directory)
    {
        // The directory is kept so that Save writes back to the same place; a store with an empty
        // directory never saves.
        RootStore store = new() { _directory = directory };
        string path = directory + "/" + FileName;
        // With no file yet this is a fresh account, and the empty store returns without logging an
        // error.
        if (!FileAccess.FileExists(path))
            return store;

        // Text that fails to parse, or that parses to anything other than a JSON object, falls
        // into the set-aside branch below.
        Variant parsed = Json.ParseString(FileAccess.GetFileAsString(path));
        if (parsed.VariantType != Variant.Type.Dictionary)
        {
            GD.PrintErr($"RootStore: {path} is not a roots file; ignoring it.");
            SafeFile.SetAside(path, "RootStore");
            return store;
        }

        Godot.Collections.Dictionary dict = parsed.AsGodotDictionary();
        // The format value arrives as a double and is truncated before the comparison. A missing
        // format key is treated the same as a wrong one.
        if (!dict.TryGetValue("format", out Variant format) || (int)format.AsDouble() != Format)
        {
            GD.PrintErr($"RootStore: {path} is not format {Format}; ignoring it.");
            SafeFile.SetAside(path, "RootStore");
            return store;
        }

        // A missing or odd field reads as absent rather than dropping the whole file.
        if (dict.TryGetValue("attuned", out Variant attuned) && attuned.VariantType == Variant.Type.Array)
        {
            foreach (Variant entry in attuned.AsGodotArray())
            {
                if (entry.VariantType != Variant.Type.Dictionary)
                    continue;
                Godot.Collections.Dictionary item = entry.AsGodotDictionary();
                // An entry lacking "id" or "at", or whose id text is not a long, is skipped; when
                // an id repeats, the last entry's stamp wins.
                if (item.TryGetValue("id", out Variant id) && item.TryGetValue("at", out Variant at) && long.TryParse(id.AsString(), out long beaconId))
                    store._attuned[beaconId] = at.AsDouble();
            }
        }
        // Surge and ending are read without a type check and truncated from double, so 3.0 becomes
        // 3.
        if (dict.TryGetValue("surge", out Variant surge))
            store.Surge = (int)surge.AsDouble();
        // The array is adopted as read, and HasCache decides later whether its contents count.
        if (dict.TryGetValue("cache", out Variant cache) && cache.VariantType == Variant.Type.Array)
            store.Cache = cache.AsGodotArray();
        if (dict.TryGetValue("ending", out Variant ending))
            store.Ending = (int)ending.AsDouble();

        if (dict.TryGetValue("rooted", out Variant rooted) && rooted.VariantType == Variant.Type.Array)
            foreach (Variant id in rooted.AsGodotArray())
                if (long.TryParse(id.AsString(), out long beaconId))
                    store._rooted.Add(beaconId);

        if (dict.TryGetValue("unlocked", out Variant unlocked) && unlocked.VariantType == Variant.Type.Array)
            foreach (Variant id in unlocked.AsGodotArray())
                if (long.TryParse(id.AsString(), out long beaconId))
                    store._unlocked.Add(beaconId);

        // Accounts made before this flag existed read it as empty.
        if (dict.TryGetValue("stocked", out Variant stocked) && stocked.VariantType == Variant.Type.Array)
            foreach (Variant id in stocked.AsGodotArray())
                if (long.TryParse(id.AsString(), out long beaconId))
                    store._stocked.Add(beaconId);
        if (dict.TryGetValue("boss_doors_unlocked", out Variant bossDoors) && bossDoors.VariantType == Variant.Type.Array)
            foreach (Variant id in bossDoors.AsGodotArray())
                if (long.TryParse(id.AsString(), out long beaconId))
                    store._bossDoorsUnlocked.Add(beaconId);

        if (dict.TryGetValue("contract_rounds", out Variant rounds) && rounds.VariantType == Variant.Type.Array)
            foreach (Variant row in rounds.AsGodotArray())
            {
                // A row that is not two colon-separated parts, or whose tier is zero or below, is
                // skipped; "7:0" is dropped.
                string[] pair = row.AsString().Split(':');
                if (pair.Length == 2 && long.TryParse(pair[0], out long beaconId) && int.TryParse(pair[1], out int tier) && tier > 0)
                    store._contractRounds[beaconId] = tier;
            }

        if (dict.TryGetValue("open", out Variant open) && open.VariantType == Variant.Type.Array)
            foreach (Variant id in open.AsGodotArray())
                if (long.TryParse(id.AsString(), out long beaconId))
                    store._open.Add(beaconId);

        return store;
    }

    /// Copies the round's state in and marks the store for the next save.
    public void Capture(IReadOnlyDictionary<long, double> attuned, IReadOnlyCollection<long> open = null, int surge = 0, Godot.Collections.Array cache = null, IReadOnlyCollection<long> rooted = null, int ending = 0, IReadOnlyCollection<long> unlocked = null, IReadOnlyDictionary<long, int> contractRounds = null, IReadOnlyCollection<long> stocked = null, IReadOnlyCollection<long> bossDoorsUnlocked = null)
    {

        // Every collection is cleared first, so Capture replaces the whole state. A null optional
        // argument empties that part rather than leaving it unchanged.
        _attuned.Clear();
        foreach (KeyValuePair<long, double> row in attuned)
            _attuned[row.Key] = row.Value;

        Surge = surge;
        // A null cache becomes a fresh empty array. A non-null cache is held by reference, so
        // later changes made by the caller show up at the next Save.
        Cache = cache ?? new Godot.Collections.Array();
        Ending = ending;

        _rooted.Clear();
        if (rooted != null)
            _rooted.UnionWith(rooted);

        _unlocked.Clear();
        if (unlocked != null)
            _unlocked.UnionWith(unlocked);

        _stocked.Clear();
        if (stocked != null)
            _stocked.UnionWith(stocked);

        _bossDoorsUnlocked.Clear();
        if (bossDoorsUnlocked != null)
            _bossDoorsUnlocked.UnionWith(bossDoorsUnlocked);

        _contractRounds.Clear();
        if (contractRounds != null)
            foreach (KeyValuePair<long, int> row in contractRounds)
                if (row.Value > 0)
                    _contractRounds[row.Key] = row.Value;

        _open.Clear();
        if (open != null)
            _open.UnionWith(open);
        // Only Capture sets this flag, so a store straight from LoadFrom has nothing to save.
        _dirty = true;
    }

    private bool _dirty;

    /// No directory is a request to do nothing; an empty store leaves no file.
    public bool Save()
    {
        // Returns false both when nothing has changed since the last save and when there is no
        // directory; in the second case the dirty flag stays set.
        if (!_dirty || _directory.Length == 0)
            return false;

        string path = _directory + "/" + FileName;
        // When every part is empty or zero, the file is removed instead of written, and this still
        // counts as a successful save.
        if (_attuned.Count == 0 && _open.Count == 0 && Surge == 0 && !HasCache && _rooted.Count == 0 && _unlocked.Count == 0 && _stocked.Count == 0 && _bossDoorsUnlocked.Count == 0 && _contractRounds.Count == 0 && Ending == 0)
        {
            if (FileAccess.FileExists(path))
                DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(path));
            _dirty = false;
            return true;
        }

        // If the directory cannot be ensured, the dirty flag stays set and a later Save tries
        // again.
        if (!App.UserPaths.Ensure(_directory))
            return false;

        Godot.Collections.Array attuned = new();
        foreach (KeyValuePair<long, double> row in _attuned)
            attuned.Add(new Godot.Collections.Dictionary
            {
                ["id"] = row.Key.ToString(),
                ["at"] = row.Value
            });

        Godot.Collections.Array open = new();
        foreach (long beaconId in _open)
            open.Add(beaconId.ToString());

        // Each key has a fixed name, and Stringify sorts keys without indentation, so key order in
        // the file does not depend on insertion order.
        Godot.Collections.Dictionary root = new()
        {
            ["format"] = Format,
            ["attuned"] = attuned,
            ["open"] = open,
            ["surge"] = Surge,
            ["cache"] = HasCache ? Cache : new Godot.Collections.Array(),
            ["rooted"] = RootedAsText(),
            ["unlocked"] = UnlockedAsText(),
            ["stocked"] = StockedAsText(),
            ["boss_doors_unlocked"] = BossDoorsUnlockedAsText(),
            ["contract_rounds"] = ContractRoundsAsText(),
            ["ending"] = Ending
        };
        // A failed write leaves the store dirty, so the next Save retries the whole file.
        if (!SafeFile.WriteText(path, Json.Stringify(root, indent: "", sortKeys: true), "RootStore"))
            return false;
        _dirty = false;
        return true;
    }
}
