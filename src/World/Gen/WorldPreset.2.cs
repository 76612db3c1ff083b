/*
 * Loads terrain-generation presets from JSON files in a resource folder and serves them by id. The
 * table is built on first access through Table, kept in a static field, and rebuilt only after
 * Reload clears it. Each file becomes a WorldPreset whose absent keys take the built-in defaults.
 * A file that is not a JSON object, or whose elevation curve is rejected, is skipped. Load always
 * ensures the default id is present, so Resolve has an answer for any id.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.World.Gen;

/// <summary>
/// Immutable set of generator tuning values. Every property except Id and Elevation has an
/// initialiser, so a preset file only needs the keys it changes.
/// </summary>
public sealed class WorldPreset
{
    public const string Folder = "res://Data/Worlds";

    public const string DefaultId = "archipelago";

    public const int GeneratorVersion = 3;

    public const float SeaLevel = 0f;

    /// <summary>
    /// Null until Table first fills it, and null again after Reload clears it.
    /// </summary>
    private static Dictionary<string, WorldPreset>? _presets;

    public required string Id { get; init; }

    public string Title { get; init; } = string.Empty;
    public float WorldRadius { get; init; } = 12000f;
    public float EdgeFalloff { get; init; } = 1500f;
    public float OceanFloor { get; init; } = -160f;

    public float IslandCellSize { get; init; } = 3200f;
    public float IslandJitter { get; init; } = 0.38f;
    public float IslandChance { get; init; } = 0.62f;
    public float IslandRadiusMin { get; init; } = 700f;
    public float IslandRadiusMax { get; init; } = 2300f;
    public float StartIslandRadius { get; init; } = 1500f;

    public float CoastWarpAmplitude { get; init; } = 420f;
    public float CoastWarpFrequency { get; init; } = 0.00042f;
    public float CoastNoiseAmplitude { get; init; } = 0.22f;
    public float CoastNoiseFrequency { get; init; } = 0.0013f;

    public float HillAmplitude { get; init; } = 46f;
    public float HillFrequency { get; init; } = 0.0016f;
    public int HillOctaves { get; init; } = 6;
    public float HillDamping { get; init; } = 0.6f;

    public float MountainHeight { get; init; } = 420f;
    public float MountainFrequency { get; init; } = 0.00055f;
    public int MountainOctaves { get; init; } = 8;
    public float MountainWarp { get; init; } = 0.18f;
    public float MountainFloor { get; init; } = 0.28f;

    public float DetailAmplitude { get; init; } = 4.2f;
    public float DetailFrequency { get; init; } = 0.013f;
    public int DetailOctaves { get; init; } = 4;

    public float RuggedFrequency { get; init; } = 0.00033f;

    public float SeabedRelief { get; init; } = 18f;
    public float SeabedFrequency { get; init; } = 0.00085f;

    /// <summary>
    /// Required, so every construction path must supply a curve. ReadSpline supplies
    /// DefaultElevation when a file has none.
    /// </summary>
    public required Spline Elevation { get; init; }

    public float LatitudeStrength { get; init; } = 1f;
    public float AltitudeCooling { get; init; } = 0.0032f;
    public float TemperatureNoise { get; init; } = 0.16f;
    public float TemperatureFrequency { get; init; } = 0.00006f;
    public float MoistureFrequency { get; init; } = 0.00005f;

    /// <summary>
    /// Set from FingerprintOf over the file's text; Builtin leaves it at 0.
    /// </summary>
    public uint Fingerprint { get; init; }

    public static IReadOnlyCollection<WorldPreset> All => Table.Values;

    private static Dictionary<string, WorldPreset> Table => _presets ??= Load();

    /// <summary>
    /// Unlike Resolve, this reports a miss instead of substituting the default; on false, preset is
    /// null.
    /// </summary>
    public static bool TryResolve(string id, out WorldPreset preset) => Table.TryGetValue(id, out preset!);

    /// <summary>
    /// An unknown id gets the default id's entry; Builtin is built here only if that entry is also
    /// absent.
    /// </summary>
    public static WorldPreset Resolve(string id) =>
        Table.TryGetValue(id, out WorldPreset preset) ? preset
            : Table.TryGetValue(DefaultId, out WorldPreset archipelago) ? archipelago
            : Builtin();

    /// <summary>
    /// The next All, TryResolve or Resolve re-reads the folder. Preset objects already handed out
    /// are not changed.
    /// </summary>
    public static void Reload() => _presets = null;

    /// <summary>
    /// The files are the manifest: every *.json in the folder is a preset. Exported
    /// builds list them as ".remap" stubs, so that suffix is stripped before matching.
    /// Without an "archipelago" file the built-in fallback takes its place.
    /// </summary>
    private static Dictionary<string, WorldPreset> Load()
    {
        Dictionary<string, WorldPreset> presets = new();

        // A missing folder is not an error: the table then holds only the built-in fallback.
        if (DirAccess.DirExistsAbsolute(Folder))
        {
            foreach (string file in DirAccess.GetFilesAt(Folder))
            {
                // For example, "islands.json.remap" loses its 6-character suffix and becomes
                // "islands.json".
                string bare = file.EndsWith(".remap")
                    ? file[..^6]
                    : file;

                if(!bare.EndsWith(".json"))
                    continue;

                // bare[..^5] drops ".json", so "islands.json" gives the fallback id "islands".
                // That id is used only when the file has no non-empty "id".
                WorldPreset preset = ReadFile(Folder + "/" + bare, bare[..^5]);
                // Files are taken in the order GetFilesAt returns them. On a duplicate id the
                // first one added wins, and later ones are only logged.
                if (preset != null && !presets.TryAdd(preset.Id, preset))
                    GD.PrintErr($"WorldPreset: two files claim the id '{preset.Id}'; keeping the first.");
            }
        }

        // This also covers an "archipelago" file that exists but was skipped because it failed to
        // parse.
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
        string text = FileAccess.GetFileAsString(path);
        Variant parsed = Json.ParseString(text);

        // Any top-level value other than an object skips just this file rather than stopping the
        // whole load.
        if (parsed.VariantType != Variant.Type.Dictionary)
        {
            GD.PrintErr($"WorldPreset: {path} is not a JSON object; skipping it.");
            return null;
        }

        Godot.Collections.Dictionary data = parsed.AsGodotDictionary();

        // A null curve means the file's curve was rejected. The whole preset is then dropped
        // rather than built with a substitute curve.
        Spline elevation = ReadSpline(data, path);
        if (elevation == null)
            return null;

        // "version" and the comment keys are not read; the fingerprint of the whole
        // text is what identifies a preset's contents.

        WorldPreset fallback = Builtin();

        // Each tuning field falls back to the built-in value when its key is absent. Only jitter,
        // chance and mountain floor are clamped; for example, "island_jitter": 0.6 becomes 0.45.
        // All other values pass through as written, unchecked.
        return new WorldPreset
        {
            Id = Text(data, "id", fallbackId),
            Title = Text(data, "title", fallbackId),
            Fingerprint = FingerprintOf(text),

            Elevation = elevation,

            WorldRadius = Number(data, "world_radius", fallback.WorldRadius),
            EdgeFalloff = Number(data, "edge_falloff", fallback.EdgeFalloff),
            OceanFloor = Number(data, "ocean_floor", fallback.OceanFloor),

            IslandCellSize = Number(data, "island_cell_size", fallback.IslandCellSize),
            IslandJitter = Mathf.Clamp(Number(data, "island_jitter", fallback.IslandJitter), 0f, 0.45f),
            IslandChance = Mathf.Clamp(Number(data, "island_chance", fallback.IslandChance), 0f, 1f),
            IslandRadiusMin = Number(data, "island_radius_min", fallback.IslandRadiusMin),
            IslandRadiusMax = Number(data, "island_radius_max", fallback.IslandRadiusMax),
            StartIslandRadius = Number(data, "start_island_radius", fallback.StartIslandRadius),

            CoastWarpAmplitude = Number(data, "coast_warp_amplitude", fallback.CoastWarpAmplitude),
            CoastWarpFrequency = Number(data, "coast_warp_frequency", fallback.CoastWarpFrequency),
            CoastNoiseAmplitude = Number(data, "coast_noise_amplitude", fallback.CoastNoiseAmplitude),
            CoastNoiseFrequency = Number(data, "coast_noise_frequency", fallback.CoastNoiseFrequency),

            HillAmplitude = Number(data, "hill_amplitude", fallback.HillAmplitude),
            HillFrequency = Number(data, "hill_frequency", fallback.HillFrequency),
            HillOctaves = Whole(data, "hill_octaves", fallback.HillOctaves),

            MountainHeight = Number(data, "mountain_height", fallback.MountainHeight),
            MountainFrequency = Number(data, "mountain_frequency", fallback.MountainFrequency),
            MountainOctaves = Whole(data, "mountain_octaves", fallback.MountainOctaves),
            MountainWarp = Number(data, "mountain_warp", fallback.MountainWarp),
            // Kept below 1 so the floor stays a dial between smooth and full relief
            // instead of wiping every mountain.
            MountainFloor = Mathf.Clamp(Number(data, "mountain_floor", fallback.MountainFloor), 0f, 0.95f),

            HillDamping = Number(data, "hill_damping", fallback.HillDamping),

            DetailAmplitude = Number(data, "detail_amplitude", fallback.DetailAmplitude),
            DetailFrequency = Number(data, "detail_frequency", fallback.DetailFrequency),
            DetailOctaves = Whole(data, "detail_octaves", fallback.DetailOctaves),
            RuggedFrequency = Number(data, "rugged_frequency", fallback.RuggedFrequency),

            SeabedRelief = Number(data, "seabed_relief", fallback.SeabedRelief),
            SeabedFrequency = Number(data, "seabed_frequency", fallback.SeabedFrequency),

            LatitudeStrength = Number(data, "latitude_strength", fallback.LatitudeStrength),
            AltitudeCooling = Number(data, "altitude_cooling", fallback.AltitudeCooling),
            TemperatureNoise = Number(data, "temperature_noise", fallback.TemperatureNoise),
            TemperatureFrequency = Number(data, "temperature_frequency", fallback.TemperatureFrequency),
            MoistureFrequency = Number(data, "moisture_frequency", fallback.MoistureFrequency),
        };
    }

    /// <summary>
    /// An absent or non-array "elevation" gives the default curve. Entries that are not arrays, or
    /// hold fewer than two items, are skipped, and items past the second are ignored. For example,
    /// [[0,0],[1,86,5],[2]] keeps (0,0) and (1,86).
    /// </summary>
    private static Spline ReadSpline(Godot.Collections.Dictionary data, string path)
    {
        if (!data.TryGetValue("elevation", out Variant curve) || curve.VariantType != Variant.Type.Array)
            return DefaultElevation();

        List<(float, float)> keys = new();

        foreach (Variant entry in curve.AsGodotArray())
        {
            if (entry.VariantType != Variant.Type.Array)
                continue;

            Godot.Collections.Array pair = entry.AsGodotArray();
            if (pair.Count >= 2)
                keys.Add(((float)pair[0].AsDouble(), (float)pair[1].AsDouble()));
        }

        // An empty key list never reaches the constructor; it gets the default curve instead. An
        // ArgumentException from Spline is logged and becomes null, so ReadFile drops the file.
        try
        {
            return keys.Count > 0 ? new Spline(keys) : DefaultElevation();
        }
        catch (ArgumentException e)
        {
            GD.PrintErr($"WorldPreset: {path} has a bad elevation curve — {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Every tuning value comes from the property initialisers, and Fingerprint stays 0.
    /// </summary>
    private static WorldPreset Builtin() => new() { Id = DefaultId, Title = "Archipelago", Elevation = DefaultElevation() };

    /// <summary>
    /// Hand-tuned plateau levels. The outermost keys stay deep; the ocean floor is
    /// still explicit in the preset.
    /// </summary>
    private static Spline DefaultElevation() => new(
        (-1f,  -150f),
        ( -0.55f,  -90f),
        ( -0.25f,  -34f),
        ( -0.08f,   -9f),
        (  0f,       0f),
        (  0.06f,    3.5f),
        (  0.28f,   22f),
        (  0.6f,    52f),
        (  1f,      86f));

    /// <summary>
    /// FNV-1a over the text without tabs, line breaks and spaces: reformatting a
    /// hand-edited preset does not change it, but a changed value always does.
    /// </summary>
    private static uint FingerprintOf(string text)
    {
        // The FNV-1a offset basis; 16777619 below is its prime. These are the same constants
        // WorldSeed's StringHash uses.
        uint hash = 2166136261u;

        string normalised = text;
        foreach (char c in normalised)
        {
            // Only these four characters are skipped. Spaces inside a string value are dropped
            // too, so a title "a b" hashes the same as "ab".
            if (c is '\t' or '\n' or '\r' or ' ')
                continue;

            // Each char's full 16-bit code is XORed in before the multiply, not just its low byte.
            hash = (hash ^ c) * 16777619u;
        }

        return hash;
    }

    private static string Text(Godot.Collections.Dictionary data, string key, string fallback)
    {
        // An empty string counts as missing, so "title": "" still yields the file-name id, not
        // "Archipelago".
        return data.TryGetValue(key, out Variant v) && v.AsString().Length > 0 ? v.AsString() : fallback;
    }

    private static float Number(Godot.Collections.Dictionary data, string key, float fallback)
    {
        // The key's presence alone decides. The value is not type-checked before AsDouble, then it
        // is narrowed to float.
        return data.TryGetValue(key, out Variant v) ? (float)v.AsDouble() : fallback;
    }

    private static int Whole(Godot.Collections.Dictionary data, string key, int fallback)
    {
        // The cast truncates toward zero, so 6.9 octaves becomes 6 and -1.5 becomes -1. No clamp
        // is applied.
        return data.TryGetValue(key, out Variant v) ? (int)v.AsDouble() : fallback;
    }
}
