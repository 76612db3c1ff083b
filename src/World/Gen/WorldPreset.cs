using System;
using System.Collections.Generic;
using System.Numerics;
using Godot;

namespace Zalteno.Core.World.Gen
{
    /// <summary>
    /// The data a new world is built from. Everything that distinguishes one world from the next lives here,
    /// and nowhere else: the sizes, the frequencies, the shaping curves, the latitude response, and — when the
    /// ground is an authored coastline rather than noise — the path to that. Two presets with the same
    /// <see cref="Fingerprint"/> build identical worlds; two with different ones differ.
    ///
    /// Presets are data: a JSON file each, under res://Data/Worlds; delete the file to remove the preset.
    /// Nothing in code names a preset, so an art pass can delete, add and retune freely. The `archipelago`
    /// preset is the exception by design: it is the default and the fallback.
    /// </summary>
    public sealed class WorldPreset
    {
        /// <summary>Where preset files live. Pre-baked into the export.</summary>
        public const string Folder = "res://Data/Worlds";

        /// <summary>The preset used when no other is found.</summary>
        public const string DefaultId = "archipelago";

        /// <summary>The world-type menu's data file: which presets it offers, which of those are dev-only, and
        /// what pressing "New World" builds.</summary>
        public const string WorldTypesFile = "res://Data/WorldTypes.json";

        public const int GeneratorVersion = 0;

        /// <summary>
        /// Heights are relative to this level. The default OceanFloor of -160 lies 160 below it.
        /// </summary>
        public const float SeaLevel = 0f;

        /// Cache for <see cref="TryResolve"/> and <see cref="All"/>; <see cref="Reload"/> clears it.
        private static Dictionary<string, WorldPreset> _presets;

        /// Cache for <see cref="ReadWorldTypes"/> (the <c>WorldTypes</c> property), cleared by <see cref="Reload"/>
        /// so a designer edit is picked up without a restart.
        private static WorldTypeList? _menu;

        /// <summary>Whether dev-only presets are offered; on by default in debug builds.</summary>
        public static bool DevBuild { get; set; } = OS.IsDebugBuild();

        /// <summary>Every loaded preset.</summary>
        public static IReadOnlyCollection<WorldPreset> All => Table.Values;

        /// <summary>
        /// The whole folder is read on first use of All, TryResolve, Resolve, Menu or NewWorldId.
        /// Load always leaves a DefaultId entry in the table, so Resolve always finds its fallback
        /// there.
        /// </summary>
        private static Dictionary<string, WorldPreset> Table => _presets ?? (_presets = Load());

        /// <summary>True, with the preset, when a preset with this id exists.</summary>
        public static bool TryResolve(string id, out WorldPreset preset) => Table.TryGetValue(id, out preset);

        /// <summary>The preset with this id, falling back to archipelago, then to the built-in values.</summary>
        public static WorldPreset Resolve(string id) => Table.TryGetValue(id, out var preset)
            ? preset
            : Table.TryGetValue(DefaultId, out var fallback) ? fallback : Builtin();

        /// <summary>Drops the cached files, so the next resolve reads the folder again. For the in-editor
        /// designer, after it writes a file; building worlds never writes one.</summary>
        public static void Reload()
        {
            // Both caches are cleared together, because the menu filters its ids against the
            // table. If only one were cleared, the menu could offer presets the reloaded table no
            // longer holds.
            _presets = null;
            _menu = null;
        }

        /// <summary>
        /// WorldTypes.json is read once per cache lifetime. IsDevOnly, Menu and NewWorldId all
        /// share this one read.
        /// </summary>
        private static WorldTypeList WorldTypes => _menu ??= ReadWorldTypes();

        /// <summary>True when this preset is only offered on a dev build.</summary>
        public static bool IsDevOnly(string id) => Array.IndexOf(WorldTypes.DevOnly, id) >= 0;

        /// <summary>
        /// The id to start or explore under this boot — dev presets only exist on a dev build, so a save that
        /// still names one falls back to the new-world default on a release build rather than replaying a
        /// dev map the menu no longer offers.
        /// </summary>
        public static string OfferedOrDefault(string id) => IsDevOnly(id) && !DevBuild ? NewWorldId : id;

        /// <summary>
        /// What the menu offers: the menu's list in its own order, presets dropped when absent from
        /// the table, dev-only ones unless <see cref="DevBuild"/>; every preset when that leaves none.
        /// </summary>
        public static IReadOnlyList<WorldPreset> Menu
        {
            get
            {
                var offered = new List<WorldPreset>();
                foreach (var id in WorldTypes.Menu)
                {
                    // Menu order comes from the file. An id with no loaded preset is dropped
                    // without an error.
                    if ((DevBuild || !IsDevOnly(id)) && Table.TryGetValue(id, out var preset)) offered.Add(preset);
                }
                // This also covers a missing WorldTypes.json. The fallback list is the whole
                // table, dev-only presets included, because DevOnly filtering applies only to
                // listed ids.
                return offered.Count > 0 ? offered : [.. Table.Values];
            }
        }

        /// <summary>What "New World" builds: the file's choice when such a preset exists, else the default.</summary>
        public static string NewWorldId =>
            Table.ContainsKey(WorldTypes.NewWorld) ? WorldTypes.NewWorld : DefaultId;

        /// <summary>
        /// One session's world-type lists. Menu: which presets the selection offers, in menu order (every
        /// preset when this is empty). NewWorld: what "New World" builds. DevOnly: presets that wait behind
        /// the dev flag (DevBuild).
        /// </summary>
        private readonly record struct WorldTypeList(string[] Menu, string NewWorld, string[] DevOnly);

        private static WorldTypeList ReadWorldTypes()
        {
            // A missing file and a file that is not a JSON object are treated alike: the menu list
            // is empty and "new_world" is archipelago.
            if (FileAccess.FileExists(WorldTypesFile) &&
                Json.ParseString(FileAccess.GetFileAsString(WorldTypesFile)).Obj is Godot.Collections.Dictionary data)
                return new WorldTypeList(IdList(data, "menu"), Text(data, "new_world", DefaultId), IdList(data, "dev_only"));
            return new WorldTypeList([], DefaultId, []);
        }

        private static string[] IdList(Godot.Collections.Dictionary data, string key)
        {
            var ids = new List<string>();
            // A missing key or a non-array value gives an empty list. Non-string items go through
            // AsString, so a number is stored as its text.
            if (data.TryGetValue(key, out var raw) && raw.Obj is Godot.Collections.Array items)
                foreach (var item in items) ids.Add(item.AsString());
            return ids.ToArray();
        }

        private static Dictionary<string, WorldPreset> Load()
        {
            var presets = new Dictionary<string, WorldPreset>();
            if (DirAccess.DirExistsAbsolute(Folder))
            {
                // GetFilesAt returns file names only, without the folder. Subfolders are not
                // searched.
                foreach (string raw in DirAccess.GetFilesAt(Folder))
                {
                    // An export ships `*.json.remap`, not the json — strip the remap.
                    string file = raw.EndsWith(".remap") ? raw[..^".remap".Length] : raw;
                    // Anything that is not JSON, such as import sidecars, is skipped here.
                    if (!file.EndsWith(".json")) continue;
                    // The file name minus ".json" is the id when the file states none. For
                    // example, "tundra.json" gives "tundra".
                    var preset = ReadFile($"{Folder}/{file}", file[..^".json".Length]);
                    // A file's own "id" key can differ from its file name, so two differently
                    // named files can still claim the same id.
                    if (preset != null && !presets.TryAdd(preset.Id, preset))
                        GD.PrintErr($"WorldPreset: two files claim the id '{preset.Id}'; keeping the first.");
                }
            }
            // After this step the table is never empty and always holds DefaultId.
            if (!presets.ContainsKey(DefaultId))
            {
                GD.PrintErr($"WorldPreset: no '{DefaultId}' in {Folder}; using the built-in fallback.");
                presets[DefaultId] = Builtin();
            }
            GD.Print($"[world] {presets.Count} preset(s) from {Folder}");
            return presets;
        }

        private static WorldPreset ReadFile(string path, string fallbackId)
        {
            string json = FileAccess.GetFileAsString(path);
            // A parse failure or a top-level array drops the file. Its id then falls back through
            // Resolve.
            if (Json.ParseString(json).Obj is not Godot.Collections.Dictionary data)
            {
                GD.PrintErr($"WorldPreset: {path} is not a JSON object; skipping it.");
                return null;
            }

            // The land's own authoring, read by LandArchetype.
            var land = LandArchetype.Read(data, path);
            // A null land drops the whole preset, the same as bad JSON does.
            if (land == null) return null;

            // Fields a file leaves out keep the built-in values.
            var defaults = Builtin();

            // When a layout is named, its file is the land (see ContinentLayout). Read it before the fingerprint:
            // the shape is what the player sees, so when it changes, the world has.
            string layoutFile = Text(data, "layout", "");
            ContinentLayout layout = null;
            string layoutText = "";
            // An empty or absent "layout" means no layout. The fingerprint then covers only the
            // preset file.
            if (layoutFile.Length > 0)
            {
                layoutText = FileAccess.GetFileAsString(layoutFile);
                layout = ContinentLayout.Parse(layoutText);
            }
            // Every knob falls back to the built-in value when its key is absent. DaysPerYear is
            // clamped to 8..2000, IslandJitter to 0..0.45 and IslandChance to 0..1. The
            // fingerprint covers the raw text, so two files that clamp to the same world still get
            // different fingerprints. For example, jitter 0.6 and jitter 0.9 both build 0.45.
            return new WorldPreset
            {
                Id = Text(data, "id", fallbackId),
                Title = Text(data, "title", fallbackId),
                // The file's whole text, bar whitespace, is the identity; a stale edit only ever costs a rebuild.
                // Erosion and the river fix are folded in when they are off, so an old map cache does not
                // survive switching either of them.
                Fingerprint = FingerprintOf(
                    (layout == null ? json : json + layoutText)
                    + (Erosion.Off ? "|erosion=0" : "")
                    + (Features.RiverNetwork.Legacy ? "|river-fix=0" : "")),
                Layout = layout,
                Land = land,

                // Scale and climate are the world's own — an authored preset states only what it means to change.
                WorldRadius = Number(data, "world_radius", defaults.WorldRadius),
                EdgeFalloff = Number(data, "edge_falloff", defaults.EdgeFalloff),
                DaysPerYear = Math.Clamp(Whole(data, "days_per_year", defaults.DaysPerYear), 8, 2000),
                OceanFloor = Number(data, "ocean_floor", defaults.OceanFloor),

                // The island cells: their size, how far each island strays, how often one exists, and its size.
                IslandCellSize = Number(data, "island_cell_size", defaults.IslandCellSize),
                IslandJitter = Mathf.Clamp(Number(data, "island_jitter", defaults.IslandJitter), 0f, 0.45f),
                IslandChance = Mathf.Clamp(Number(data, "island_chance", defaults.IslandChance), 0f, 1f),
                IslandRadiusMin = Number(data, "island_radius_min", defaults.IslandRadiusMin),
                IslandRadiusMax = Number(data, "island_radius_max", defaults.IslandRadiusMax),
                StartIslandRadius = Number(data, "start_island_radius", defaults.StartIslandRadius),

                // The climate's latitude response, plus a seeded weather wobble.
                LatitudeStrength = Number(data, "latitude_strength", defaults.LatitudeStrength),
                TemperatureNoise = Number(data, "temperature_noise", defaults.TemperatureNoise),
                TemperatureFrequency = Number(data, "temperature_frequency", defaults.TemperatureFrequency),
                MoistureFrequency = Number(data, "moisture_frequency", defaults.MoistureFrequency),

                // The authored decks. Absent (or empty) from a preset file means "use the shared default".
                NearDeck = Deck(data, "near_deck", path),
                FarDeck = Deck(data, "far_deck", path),
                OuterDeck = Deck(data, "outer_deck", path)
            };
        }

        /// <summary>
        /// A preset's biome deck: the list of regions it offers, in file order. Null when the key is absent or
        /// names no region at all — a preset file that omits a deck trusts the shared default.
        /// </summary>
        private static RegionKind[] Deck(Godot.Collections.Dictionary data, string key, string path)
        {
            // An absent key or a non-array value returns null, which leaves the shared default
            // deck in force.
            if (!data.TryGetValue(key, out var value) || value.Obj is not Godot.Collections.Array list) return null;
            var kinds = new List<RegionKind>();
            foreach (var item in list)
            {
                // Parsing ignores case. IsDefined also rejects numeric strings such as "7", which
                // TryParse accepts even when no member has that value.
                if (Enum.TryParse<RegionKind>(item.AsString(), true, out var kind) && Enum.IsDefined(kind)) kinds.Add(kind);
                else GD.PrintErr($"WorldPreset: {path} {key} names no region '{item.AsString()}'; skipping it.");
            }
            // A list in which every entry was rejected counts as absent, so null is returned. It
            // never yields an empty deck.
            return kinds.Count > 0 ? kinds.ToArray() : null;
        }

        /// <summary>
        /// The fallback when archipelago.json is missing or unreadable: the built-in land with its
        /// knobs' own defaults. This only has to keep a broken or absent file from zeroing the world.
        /// </summary>
        private static WorldPreset Builtin() => new()
        {
            Id = DefaultId,
            Title = "Archipelago",
            Land = LandArchetype.Builtin()
        };

        /// <summary>
        /// 32-bit FNV-1a over the text's characters, skipping spaces, tabs and line breaks. Formatting never
        /// changes it; a value change — even a re-sorted one — always does.
        /// </summary>
        private static uint FingerprintOf(string text)
        {
            uint hash = 2166136261;
            foreach (char c in text)
            {
                // Whitespace is skipped everywhere, including inside JSON string values. "a b" and
                // "ab" therefore hash the same.
                if (c is ' ' or '\t' or '\n' or '\r') continue;
                // Each character is mixed in as its UTF-16 code unit.
                hash = (hash ^ c) * 16777619;
            }
            return hash;
        }

        /// <summary>
        /// An empty string counts as absent. Non-string values are converted to their text.
        /// </summary>
        internal static string Text(Godot.Collections.Dictionary data, string key, string fallback) =>
            data.TryGetValue(key, out var value) && value.AsString().Length > 0 ? value.AsString() : fallback;

        /// <summary>
        /// JSON numbers arrive as doubles and are narrowed to float here.
        /// </summary>
        internal static float Number(Godot.Collections.Dictionary data, string key, float fallback) =>
            data.TryGetValue(key, out var value) ? (float)value.AsDouble() : fallback;

        /// <summary>
        /// The cast truncates toward zero. For example, 365.9 becomes 365 before any clamp.
        /// </summary>
        internal static int Whole(Godot.Collections.Dictionary data, string key, int fallback) =>
            data.TryGetValue(key, out var value) ? (int)value.AsDouble() : fallback;

        /// <summary>
        /// This is the file's "id" value, or the file name when it states none.
        /// </summary>
        public required string Id { get; init; }
        public string Title { get; init; } = string.Empty;
        /// <summary>
        /// Builtin() never sets this, so the built-in fallback's fingerprint is 0.
        /// </summary>
        public uint Fingerprint { get; init; }
        /// <summary>The authored coastline, when the preset names one; null otherwise.</summary>
        public ContinentLayout Layout { get; init; }

        // --- The world's scale and climate ---------------------------------------------------------
        // A preset file states only those it changes; the rest keep these defaults.
        /// <summary>Where the island fan stops: past it, Sea.</summary>
        public float WorldRadius { get; init; } = 20000f;
        /// <summary>The distance over which the island fan fades to Sea at the rim.</summary>
        public float EdgeFalloff { get; init; } = 1500f;
        /// <summary>Length of a year, in days.</summary>
        public int DaysPerYear { get; init; } = 365;
        /// <summary>The height of the open sea floor.</summary>
        public float OceanFloor { get; init; } = -160f;
        /// <summary>Edge length of each candidate-island cell.</summary>
        public float IslandCellSize { get; init; } = 3200f;
        /// <summary>How far an island centre strays from its cell centre, as a fraction of the cell.</summary>
        public float IslandJitter { get; init; } = 0.38f;
        /// <summary>Chance a cell holds an island at all.</summary>
        public float IslandChance { get; init; } = 0.62f;
        public float IslandRadiusMin { get; init; } = 700f;
        public float IslandRadiusMax { get; init; } = 2300f;
        /// <summary>Radius of the starting island.</summary>
        public float StartIslandRadius { get; init; } = 1500f;
        /// <summary>How strongly latitude sets temperature.</summary>
        public float LatitudeStrength { get; init; } = 1f;
        /// <summary>Weather noise, in latitude units.</summary>
        public float TemperatureNoise { get; init; } = 0.16f;
        public float TemperatureFrequency { get; init; } = 0.00006f;
        public float MoistureFrequency { get; init; } = 0.00005f;

        /// <summary>The preset's near-ground deck: the regions a walkable island may be dressed in. Null unless the file authors one (then Config falls back to the shared default).</summary>
        public RegionKind[] NearDeck { get; init; }
        /// <summary>The preset's far-ground deck — see <see cref="NearDeck"/>.</summary>
        public RegionKind[] FarDeck { get; init; }
        /// <summary>The preset's outer-ring deck — see <see cref="NearDeck"/>.</summary>
        public RegionKind[] OuterDeck { get; init; }

        // --- The land: how the surface height is made ----------------------------------------------
        // Every knob below is Land's own (LandArchetype, and what each one means there); these forward them so
        // callers keep reading the world by name.

        public float CoastWarpAmplitude => Land.CoastWarpAmplitude;
        public float CoastWarpFrequency => Land.CoastWarpFrequency;
        public float CoastNoiseAmplitude => Land.CoastNoiseAmplitude;
        public float CoastNoiseFrequency => Land.CoastNoiseFrequency;
        public LandShape Shape => Land.Shape;
        public float ContinentRadius => Land.ContinentRadius;
        public float ContinentShelf => Land.ContinentShelf;
        public float ContinentWarpAmplitude => Land.ContinentWarpAmplitude;
        public float ContinentWarpFrequency => Land.ContinentWarpFrequency;
        public float ContinentAspect => Land.ContinentAspect;
        public float BayAmplitude => Land.BayAmplitude;
        public float BayFrequency => Land.BayFrequency;
        /// <summary>
        /// Every forwarding property in this class reads Land, so Land must be set. Builtin()
        /// supplies LandArchetype.Builtin().
        /// </summary>
        public required LandArchetype Land { get; init; }
        // --- Offshore islands ----------------------------------------------------------------------
        public float OffshoreIslandScale => Land.OffshoreIslandScale;

        // --- Elevation and hills -------------------------------------------------------------------
        public Spline Elevation => Land.Elevation;
        public float HillAmplitude => Land.HillAmplitude;
        public float HillFrequency => Land.HillFrequency;
        public int HillOctaves => Land.HillOctaves;
        public float HillDamping => Land.HillDamping;

        // --- Mountains -----------------------------------------------------------------------------
        public float MountainHeight => Land.MountainHeight;
        public float MountainFrequency => Land.MountainFrequency;
        public int MountainOctaves => Land.MountainOctaves;
        public float MountainWarp => Land.MountainWarp;
        public float MountainFloor => Land.MountainFloor;
        // --- Detail, ruggedness and the spine ------------------------------------------------------
        public float DetailAmplitude => Land.DetailAmplitude;
        public float DetailFrequency => Land.DetailFrequency;
        public int DetailOctaves => Land.DetailOctaves;
        public float RuggedFrequency => Land.RuggedFrequency;
        public float RuggedBias => Land.RuggedBias;
        public float SpineStrength => Land.SpineStrength;
        public float SpineX => Land.SpineX;
        public float SpineWidth => Land.SpineWidth;
        public float SpineWobble => Land.SpineWobble;
        public float SpineEnd => Land.SpineEnd;

        // --- Fjords and lakes ----------------------------------------------------------------------
        public float FjordDepth => Land.FjordDepth;
        public float FjordFrequency => Land.FjordFrequency;
        public float FjordStretch => Land.FjordStretch;
        public float FjordWidth => Land.FjordWidth;
        public float FjordReach => Land.FjordReach;
        public float LakeDepth => Land.LakeDepth;
        public float LakeFrequency => Land.LakeFrequency;
        public float LakeThreshold => Land.LakeThreshold;
        public float LakeReach => Land.LakeReach;

        // --- Shore relief and the smooth interior --------------------------------------------------
        public float ShoreRelief => Land.ShoreRelief;
        public float SpineCalm => Land.SpineCalm;
        public float PondAbundance => Land.PondAbundance;
        // --- Seabed relief -------------------------------------------------------------------------
        public float SeabedRelief => Land.SeabedRelief;
        public float SeabedFrequency => Land.SeabedFrequency;

        // --- Altitude response ---------------------------------------------------------------------
        public float AltitudeCooling => Land.AltitudeCooling;

        /// <summary>Whether the land is scattered islands or one continent.</summary>
        public enum LandShape
        {
            Islands = 0,
            Continent = 1
        }
    }
}
