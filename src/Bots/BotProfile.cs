/*
 * Holds process-wide bot settings, personalities, name rosters and starter kits, read from two
 * Godot resource JSON files the first time any public member is touched. Every public accessor
 * calls EnsureLoaded, which runs LoadConfig and then LoadKits once until Reload clears the flag.
 * LoadConfig and LoadKits each reset their data before reading, so a missing section leaves the
 * built-in values in place. Spawning code can pick a free roster name with PickRosterEntry, then
 * derive a fixed look from that name with AppearanceFor and a per-spawn intelligence with
 * RollIntelligence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.Items;
using Zalteno.Core.App;

namespace Zalteno.Core.Bots;

/// <summary>A bot personality: its opening stance, preferred build and how it weighs its activities.</summary>
/// <remarks>
/// A profile is just data. Weights are relative multipliers; 1.0 means "pursue at full strength".
/// </remarks>
public sealed record BotProfile(string Id,
                                string Description,
                                BotStance DefaultStance,
                                string PreferredBuild,
                                float GatherWeight,
                                float HuntAnimalsWeight,
                                float HuntZombiesWeight,
                                float PvpWeight,
                                float BuildWeight,
                                float ExploreWeight,
                                float SupportWeight);

/// <summary>Loads bot personalities, name rosters and starter kits from Data JSON with code fallbacks.</summary>
/// <remarks>
/// A missing or malformed file degrades to the built-in defaults below rather than throwing,
/// and entries are keyed case-insensitively by id.
/// </remarks>
public static class BotCatalog
{
    /// <summary>Bot population and server-side defaults.</summary>
    public const string ConfigPath = "res://Data/Bots.json";

    /// <summary>Starter kits.</summary>
    public const string KitsPath = "res://Data/BotKits.json";

    /// <summary>
    /// Used as the starting roster, restored on every LoadConfig, and used by PickRosterEntry if
    /// the loaded list is somehow empty.
    /// </summary>
    private static readonly BotNameEntry[] FallbackNames =
    {
        new("Torsten", BodyType.Male), new("Freja", BodyType.Female),
        new("Astrid", BodyType.Female), new("Bjorn", BodyType.Male),
        new("Sigrid", BodyType.Female), new("Erik", BodyType.Male),
        new("Linnea", BodyType.Female), new("Soren", BodyType.Male)
    };

    // Hairstyle pools per body, sampled deterministically from the name.
    private static readonly string[] MaleHairStyles =
        { "crew_cut", "slicked_back", "side_part", "short_fringe", "cropped_curls", "messy", "quiff", "shaggy" };

    private static readonly string[] FemaleHairStyles =
        { "bob", "swept_bob", "blunt_bob", "ponytail", "braid", "long_straight", "curly", "tied_back" };

    /// <summary>
    /// Two of the six entries are empty, so about a third of male bots come out clean-shaven.
    /// </summary>
    private static readonly string[] MaleBeards = { "", "", "stubble", "short_beard", "full_beard", "goatee" };

    /// <summary>
    /// Godot colours with RGBA components in 0..1; AppearanceFor picks one by hash, so their order
    /// matters for which names get which colour.
    /// </summary>
    private static readonly Color[] HairPalette =
    {
        new(0.14f, 0.11f, 0.09f, 1f), new(0.28f, 0.19f, 0.12f, 1f), new(0.45f, 0.31f, 0.18f, 1f),
        new(0.68f, 0.56f, 0.34f, 1f), new(0.55f, 0.24f, 0.14f, 1f), new(0.42f, 0.41f, 0.40f, 1f)
    };

    private static readonly Color[] EyePalette =
    {
        new(0.32f, 0.52f, 0.72f, 1f), new(0.34f, 0.50f, 0.36f, 1f),
        new(0.42f, 0.31f, 0.19f, 1f), new(0.46f, 0.52f, 0.56f, 1f)
    };

    /// <summary>
    /// Set before the files are read, so a load runs once; Reload clears it to force a fresh read.
    /// </summary>
    private static bool _loaded;
    private static int _maxBots = Net.NetProtocol.DefaultMaxBots;
    private static double _respawnSeconds = 5d;
    private static string _defaultKit = "starter";
    private static string _defaultProfile = "balanced";
    private static float _defaultIntelligence = 0.5f;
    private static float _intelligenceSpread = 0.15f;
    /// <summary>
    /// Replaced wholesale by LoadConfig only when the file yields at least one valid name.
    /// </summary>
    private static List<BotNameEntry> _names = new List<BotNameEntry>(FallbackNames);
    /// <summary>
    /// Both dictionaries ignore case, so "Starter" and "starter" find the same entry.
    /// </summary>
    private static readonly Dictionary<string, BotKit> _kits = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, BotProfile> _profiles = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Seeded into _profiles on every load, so the "balanced" id resolves unless the file supplies
    /// its own entry with that id; its weights match the defaults that LoadConfig uses for missing
    /// keys.
    /// </summary>
    private static readonly BotProfile FallbackProfile =
        new("balanced", "All-round survivor.", BotStance.Defensive, "campfire",
            1.0f, 1.0f, 1.0f, 1.0f, 0.9f, 0.9f, 0.8f);

    /// <summary>How many bots the roster grows to (1..32).</summary>
    public static int MaxBots { get { EnsureLoaded(); return _maxBots; } }

    /// <summary>Seconds a vacancy waits before a fresh arrival fills it.</summary>
    public static double RespawnSeconds { get { EnsureLoaded(); return _respawnSeconds; } }

    /// <summary>Kit applied to bots that do not name one.</summary>
    public static string DefaultKit { get { EnsureLoaded(); return _defaultKit; } }

    public static IReadOnlyList<BotNameEntry> Names { get { EnsureLoaded(); return _names; } }

    public static IReadOnlyList<string> KitIds
    {
        // Returns a sorted copy, so callers get a stable order and cannot change the catalogue
        // through it.
        get { EnsureLoaded(); return _kits.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToArray(); }
    }

    public static string DefaultProfile { get { EnsureLoaded(); return _defaultProfile; } }

    /// <summary>Configured default intelligence, in 0..1.</summary>
    public static float DefaultIntelligence { get { EnsureLoaded(); return _defaultIntelligence; } }

    /// <summary>Random-roll spread around the default, in 0..0.5.</summary>
    public static float IntelligenceSpread { get { EnsureLoaded(); return _intelligenceSpread; } }

    /// <summary>
    /// A fresh intelligence for one spawn: the configured default nudged within the configured
    /// spread, so a cohort is a mix of reliable and dim rather than all one strength.
    /// </summary>
    public static float RollIntelligence(float unit)
    {
        // Maps a unit value of 0..1 onto -spread..+spread around the default. With default 0.5,
        // spread 0.15 and unit 0.8, the result is 0.5 + (1.6 - 1) * 0.15 = 0.59, before
        // BotIntelligence.Clamp.
        return BotIntelligence.Clamp(DefaultIntelligence + (unit * 2f - 1f) * IntelligenceSpread);
    }

    public static IReadOnlyList<string> ProfileIds
    {
        get { EnsureLoaded(); return _profiles.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToArray(); }
    }

    public static bool TryGetProfile(string id, out BotProfile profile)
    {
        EnsureLoaded();
        // Ids are trimmed before lookup, so " Hunter " matches a profile stored as "hunter".
        if (!string.IsNullOrWhiteSpace(id) && _profiles.TryGetValue(id.Trim(), out var found))
        {
            profile = found;
            return true;
        }
        // On a miss this hands back the built-in balanced profile, not the configured default; use
        // GetProfileOrDefault to get the configured default.
        profile = FallbackProfile;
        return false;
    }

    /// <summary>Profile by id, falling back to the configured default then a built-in balanced one.</summary>
    public static BotProfile GetProfileOrDefault(string id)
    {
        EnsureLoaded();
        if (!string.IsNullOrWhiteSpace(id) && _profiles.TryGetValue(id.Trim(), out var found))
        {
            return found;
        }
        // Second fallback: the id named by default_profile, and if that id was never loaded, the
        // built-in profile.
        return _profiles.GetValueOrDefault(_defaultProfile) ?? FallbackProfile;
    }

    public static bool TryGetKit(string id, out BotKit kit)
    {
        EnsureLoaded();
        if (!string.IsNullOrWhiteSpace(id) && _kits.TryGetValue(id.Trim(), out var found))
        {
            kit = found;
            return true;
        }
        // Unlike profiles, a missing kit yields null, so callers must check the return value
        // before using kit.
        kit = null;
        return false;
    }

    /// <summary>Next unused roster name; re-rolls with a numeral suffix if every name is taken.</summary>
    public static BotNameEntry PickRosterEntry(ISet<string> takenNames, int seedIndex)
    {
        EnsureLoaded();
        // Whether a name counts as taken follows the comparer of the set the caller passes in.
        IReadOnlyList<BotNameEntry> pool = _names.Count > 0 ? _names : FallbackNames;
        // Spreads bots across the roster. With 8 names and seedIndex 10, the search starts at
        // index 2 and wraps past the end back to index 1.
        var start = Math.Abs(seedIndex) % pool.Count;
        for (var offset = 0; offset < pool.Count; offset++)
        {
            var candidate = pool[(start + offset) % pool.Count];
            if (!takenNames.Contains(candidate.Name))
            {
                return candidate;
            }
        }
        // All names are taken, so the name at the start position gets a suffix: "Astrid 2", then
        // "Astrid 3", and so on, keeping that entry's body.
        var basis = pool[start];
        for (var n = 2; n < 1000; n++)
        {
            var name = $"{basis.Name} {n}";
            if (!takenNames.Contains(name))
            {
                return new BotNameEntry(name, basis.Body);
            }
        }
        // If every suffix up to 999 is also taken, the unsuffixed name is returned even though it
        // is already in use.
        return basis;
    }

    /// <summary>
    /// A stable look for a named bot: the same name always gets the same hair, beard and colours.
    /// </summary>
    public static Appearance AppearanceFor(string name, BodyType body)
    {
        // A custom hash is used because string.GetHashCode is randomised per process in .NET,
        // which would change a bot's look between runs.
        var hash = StableHash(name);
        var hairPool = body == BodyType.Female ? FemaleHairStyles : MaleHairStyles;
        var hair = hairPool[hash % (uint)hairPool.Length];
        // Each trait reads a different bit window of the hash (shifted by 0, 5, 10 and 15), so
        // hair, beard, colour and eyes vary independently of one another.
        var beard = body == BodyType.Male ? MaleBeards[(hash >> 5) % (uint)MaleBeards.Length] : "";
        var colour = HairPalette[(hash >> 10) % (uint)HairPalette.Length];
        var eyes = EyePalette[(hash >> 15) % (uint)EyePalette.Length];
        // The result goes through Appearance.Sanitised like any other appearance.
        return new Appearance
        {
            Hair = hair,
            Beard = beard,
            HairColour = colour,
            Eyes = eyes,
            Brows = HairStyles.DefaultBrows(body)
        }.Sanitised();
    }

    /// <summary>Re-read both files.</summary>
    public static void Reload()
    {
        _loaded = false;
        EnsureLoaded();
    }

    private static void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }
        // Config is loaded before kits, though neither step reads what the other produces.
        _loaded = true;
        LoadConfig();
        LoadKits();
    }

    private static void LoadConfig()
    {
        // Defaults are restored first so that keys removed from the file between reloads fall back
        // to built-in values.
        _maxBots = Net.NetProtocol.DefaultMaxBots;
        _respawnSeconds = 5.0;
        _defaultKit = "starter";
        _defaultProfile = "balanced";
        _names = new List<BotNameEntry>(FallbackNames);
        _profiles.Clear();
        _profiles[FallbackProfile.Id] = FallbackProfile;
        if (!FileAccess.FileExists(ConfigPath))
        {
            return;
        }
        // Anything that does not parse to a JSON object, including unreadable text, is reported
        // and leaves the defaults in place.
        var root = Json.ParseString(FileAccess.GetFileAsString(ConfigPath));
        if (root.VariantType != Variant.Type.Dictionary)
        {
            GD.PrintErr("BotCatalog: res://Data/Bots.json is not a JSON object.");
            return;
        }
        var dict = root.AsGodotDictionary();
        if (dict.TryGetValue("max_bots", out var max))
        {
            // Clamped to 1..HardBotCap, so 0 or a negative value still allows one bot.
            _maxBots = Math.Clamp(max.AsInt32(), 1, Net.NetProtocol.HardBotCap);
        }
        if (dict.TryGetValue("respawn_seconds", out var respawn))
        {
            var seconds = respawn.AsDouble();
            // Values that are NaN, infinite or below half a second are ignored, keeping the
            // previous value.
            if (double.IsFinite(seconds) && seconds >= 0.5)
            {
                _respawnSeconds = seconds;
            }
        }
        if (dict.TryGetValue("default_kit", out var defaultKit))
        {
            var kit = defaultKit.AsString().Trim();
            if (kit.Length > 0)
            {
                _defaultKit = kit;
            }
        }
        if (dict.TryGetValue("default_profile", out var defaultProfile))
        {
            var profile = defaultProfile.AsString().Trim();
            if (profile.Length > 0)
            {
                _defaultProfile = profile;
            }
        }
        if (dict.TryGetValue("default_intelligence", out var defaultIntelligence))
        {
            _defaultIntelligence = BotIntelligence.Clamp((float)defaultIntelligence.AsDouble());
        }
        if (dict.TryGetValue("intelligence_spread", out var spread))
        {
            // Capped at 0.5, so a spread can move the default by at most half the 0..1 range
            // either way.
            _intelligenceSpread = Math.Clamp((float)spread.AsDouble(), 0f, 0.5f);
        }
        if (dict.TryGetValue("profiles", out var profilesValue) && profilesValue.VariantType == Variant.Type.Array)
        {
            static float Flt(Godot.Collections.Dictionary entry, string key, float fallback)
            {
                // Weights are never negative; a missing key takes the supplied default rather than
                // zero.
                return entry.TryGetValue(key, out var v) ? Math.Max(0f, (float)v.AsDouble()) : fallback;
            }
            foreach (var entry in profilesValue.AsGodotArray())
            {
                if (entry.VariantType != Variant.Type.Dictionary)
                {
                    continue;
                }
                var item = entry.AsGodotDictionary();
                // Entries without an id are skipped. A later entry with the same id replaces an
                // earlier one.
                var id = item.TryGetValue("id", out var iv) ? iv.AsString().Trim().ToLowerInvariant() : "";
                if (id.Length == 0)
                {
                    continue;
                }
                var description = item.TryGetValue("description", out var dv) ? dv.AsString() : "";
                // An unknown or missing stance name falls back to Defensive, matching the built-in
                // profile.
                var stance = item.TryGetValue("default_stance", out var sv)
                    && System.Enum.TryParse<BotStance>(sv.AsString(), true, out var parsed)
                    ? parsed
                    : BotStance.Defensive;
                var build = item.TryGetValue("preferred_build", out var bv)
                    ? bv.AsString().Trim().ToLowerInvariant()
                    : "campfire";
                _profiles[id] = new BotProfile(id, description, stance, build,
                    Flt(item, "gather", 1f),
                    Flt(item, "hunt_animals", 1f),
                    Flt(item, "hunt_zombies", 1f),
                    Flt(item, "pvp", 1f),
                    Flt(item, "build", 0.9f),
                    Flt(item, "explore", 0.9f),
                    Flt(item, "support", 0.8f));
            }
        }
        if (dict.TryGetValue("names", out var namesValue) && namesValue.VariantType == Variant.Type.Array)
        {
            var names = new List<BotNameEntry>();
            foreach (var entry in namesValue.AsGodotArray())
            {
                if (entry.VariantType != Variant.Type.Dictionary)
                {
                    continue;
                }
                var item = entry.AsGodotDictionary();
                var name = item.TryGetValue("name", out var nv) ? nv.AsString().Trim() : "";
                // A missing or unrecognised body falls back to Male.
                var body = item.TryGetValue("body", out var bv) ? bv.AsString().Trim() : "Male";
                if (name.Length == 0)
                {
                    continue;
                }
                var bodyType = System.Enum.TryParse<BodyType>(body, true, out var parsed) ? parsed : BodyType.Male;
                names.Add(new BotNameEntry(name, bodyType));
            }
            if (names.Count > 0)
            {
                _names = names;
            }
        }
    }

    private static void LoadKits()
    {
        // Kits are cleared on each load, so a kit removed from the file disappears after Reload.
        _kits.Clear();
        // The bare-handed kit is always available, even without a kits file.
        _kits["empty"] = new BotKit("empty", "Bare-handed survivor with no gear.",
            Array.Empty<string>(), "", Array.Empty<BotKitItem>());
        if (!FileAccess.FileExists(KitsPath))
        {
            return;
        }
        var root = Json.ParseString(FileAccess.GetFileAsString(KitsPath));
        if (root.VariantType != Variant.Type.Dictionary)
        {
            GD.PrintErr("BotCatalog: res://Data/BotKits.json is not a JSON object.");
            return;
        }
        var dict = root.AsGodotDictionary();
        if (!dict.TryGetValue("kits", out var kitsValue) || kitsValue.VariantType != Variant.Type.Array)
        {
            return;
        }
        foreach (var entry in kitsValue.AsGodotArray())
        {
            if (entry.VariantType != Variant.Type.Dictionary)
            {
                continue;
            }
            var item = entry.AsGodotDictionary();
            var id = item.TryGetValue("id", out var iv) ? iv.AsString().Trim().ToLowerInvariant() : "";
            if (id.Length == 0)
            {
                continue;
            }
            var description = item.TryGetValue("description", out var dv) ? dv.AsString().Trim() : "";
            var held = item.TryGetValue("held", out var hv) ? hv.AsString().Trim() : "";
            var worn = new List<string>();
            if (item.TryGetValue("worn", out var wornValue) && wornValue.VariantType == Variant.Type.Array)
            {
                foreach (var globe in wornValue.AsGodotArray())
                {
                    var slot = globe.AsString().Trim();
                    // Worn items are checked only once ItemDatabase holds entries; with an empty
                    // database every non-blank slot is accepted.
                    if (slot.Length > 0 && (ItemDatabase.Count == 0 || ItemDatabase.Has(slot)))
                    {
                        worn.Add(slot);
                    }
                    else if (slot.Length > 0)
                    {
                        GD.PrintErr($"BotCatalog: kit '{id}' references unknown worn item '{slot}'.");
                    }
                }
            }
            var items = new List<BotKitItem>();
            if (item.TryGetValue("items", out var itemsValue) && itemsValue.VariantType == Variant.Type.Array)
            {
                foreach (var raw in itemsValue.AsGodotArray())
                {
                    if (raw.VariantType != Variant.Type.Dictionary)
                    {
                        continue;
                    }
                    var line = raw.AsGodotDictionary();
                    var itemId = line.TryGetValue("id", out var lv) ? lv.AsString().Trim() : "";
                    // Count is raised to at least 1 and loaded to at least 0, so "count": 0 still
                    // grants one item.
                    var count = line.TryGetValue("count", out var cv) ? Math.Max(1, cv.AsInt32()) : 1;
                    var loaded = line.TryGetValue("loaded", out var lv2) ? Math.Max(0, lv2.AsInt32()) : 0;
                    if (itemId.Length == 0)
                    {
                        continue;
                    }
                    // Unlike worn slots, an unknown item is dropped from the kit after the error
                    // is printed, but only when the item database is populated.
                    if (ItemDatabase.Count > 0 && !ItemDatabase.Has(itemId))
                    {
                        GD.PrintErr($"BotCatalog: kit '{id}' references unknown item '{itemId}'.");
                        continue;
                    }
                    items.Add(new BotKitItem(itemId, count, loaded));
                }
            }
            // The kit is registered even if all of its worn and item entries were rejected.
            _kits[id] = new BotKit(id, description, worn.ToArray(), held, items.ToArray());
        }
    }

    /// <summary>
    /// 32-bit FNV-1a over UTF-16 code units; uint arithmetic wraps silently, which the hash relies
    /// on.
    /// </summary>
    private static uint StableHash(string text)
    {
        uint hash = 2166136261;
        foreach (var ch in text)
        {
            hash ^= ch;
            hash *= 16777619;
        }
        return hash;
    }
}
