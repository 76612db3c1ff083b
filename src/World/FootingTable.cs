using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;

namespace Zalteno.Core.World;

/// Loader for the footing table in Data/Footing.json: speed and stamina factors per surface,
/// per footwear and per animal. Every default is neutral (1.0); the tuned rows live in the file.
public static class FootingTable
{
    public const string Path = "res://Data/Footing.json";

    /// The footwear key used when an actor wears nothing.
    public const string Barefoot = "barefoot";

    /// <summary>
    /// Null means not loaded, and the next read of Data parses the file again.
    /// </summary>
    static Table _table;

    /// <summary>
    /// A missing surface row is neutral. Composed in For, a surface speed of 0.8 and a footwear
    /// speed of 1.1 give 0.88.
    /// </summary>
    public static FootPace Surface(SurfaceKind kind) =>
        Data.Surfaces.TryGetValue(kind, out FootPace pace) ? pace : FootPace.Neutral;

    /// The footwear's row for this surface, else the footwear's default, else neutral.
    public static FootPace Footwear(string wear, SurfaceKind kind)
    {
        // Null and empty both mean barefoot.
        string key = string.IsNullOrEmpty(wear) ? Barefoot : wear;
        // Footwear absent from the table is neutral. It does not fall back to the barefoot row.
        if (!Data.Footwear.TryGetValue(key, out (FootPace Default, Dictionary<SurfaceKind, FootPace> Rows) chart))
        {
            return FootPace.Neutral;
        }
        return chart.Rows.TryGetValue(kind, out FootPace pace) ? pace : chart.Default;
    }

    /// Surface × Footwear, composed — the pace an actor reads this tick.
    public static FootPace For(SurfaceKind kind, string wear) => Surface(kind) * Footwear(wear, kind);

    /// Surface × the animal row for this surface (neutral when there is none).
    public static FootPace ForAnimal(SurfaceKind kind) =>
        Surface(kind) * (Data.Animals.TryGetValue(kind, out FootPace pace) ? pace : FootPace.Neutral);

    /// Test/tuning seam: replaces the table with one parsed from raw JSON; null reloads the file.
    public static void Override(string json) => _table = json == null ? null : Parse(json);

    /// <summary>
    /// The table loads lazily on first read. A missing file parses as an empty object, so every
    /// lookup is neutral.
    /// </summary>
    static Table Data => _table ??= Parse(FileAccess.FileExists(Path) ? FileAccess.GetFileAsString(Path) : "{}");

    static Table Parse(string json)
    {
        var surfaces = new Dictionary<SurfaceKind, FootPace>();
        var footwear = new Dictionary<string, (FootPace Default, Dictionary<SurfaceKind, FootPace> Rows)>(StringComparer.Ordinal);
        var animals = new Dictionary<SurfaceKind, FootPace>();
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (root.TryGetProperty("surfaces", out JsonElement sur))
            {
                ReadRows(sur, surfaces, FootPace.Neutral);
            }
            if (root.TryGetProperty("animals", out JsonElement ani))
            {
                ReadRows(ani, animals, FootPace.Neutral);
            }
            if (root.TryGetProperty("footwear", out JsonElement fw) && fw.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty wear in fw.EnumerateObject())
                {
                    FootPace def = wear.Value.TryGetProperty("default", out JsonElement d) ? Pace(d, FootPace.Neutral) : FootPace.Neutral;
                    var rows = new Dictionary<SurfaceKind, FootPace>();
                    // Surface rows under a footwear inherit any omitted scalar from that
                    // footwear's default, not from neutral.
                    ReadRows(wear.Value, rows, def);
                    // When a footwear name repeats, the last entry wins.
                    footwear[wear.Name] = (def, rows);
                }
            }
        }
        catch (JsonException e)
        {
            GD.PushError($"[footing] {Path}: {e.Message}");
        }
        return new Table(surfaces, footwear, animals);
    }

    /// Every row of an object keyed by SurfaceKind enum name: an unknown key is skipped, and a
    /// row that omits a scalar inherits it from the fallback.
    static void ReadRows(JsonElement obj, Dictionary<SurfaceKind, FootPace> into, FootPace fallback)
    {
        if (obj.ValueKind != JsonValueKind.Object)
        {
            return;
        }
        foreach (JsonProperty row in obj.EnumerateObject())
        {
            // Enum.TryParse is case-sensitive here and also accepts numeric strings, so "2" maps
            // to that underlying value.
            if (Enum.TryParse(row.Name, out SurfaceKind kind))
            {
                into[kind] = Pace(row.Value, fallback);
            }
        }
    }

    /// <summary>
    /// An omitted scalar takes the fallback's value, so a row with only "speed" keeps the fallback
    /// stamina.
    /// </summary>
    static FootPace Pace(JsonElement e, FootPace fallback) => new(
        e.TryGetProperty("speed", out JsonElement s) ? s.GetSingle() : fallback.Speed,
        e.TryGetProperty("stamina", out JsonElement st) ? st.GetSingle() : fallback.Stamina);

    sealed record Table(
        Dictionary<SurfaceKind, FootPace> Surfaces,
        Dictionary<string, (FootPace Default, Dictionary<SurfaceKind, FootPace> Rows)> Footwear,
        Dictionary<SurfaceKind, FootPace> Animals);
}
