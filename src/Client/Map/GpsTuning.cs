/*
 * Holds the GPS search limits and per-mode cost model, with built-in defaults, and reads overrides
 * from a JSON resource. Current loads once on first read and caches the result in a static field.
 * Parse starts from the defaults and replaces only the keys it finds, so a file may set just a few
 * values. Mode blocks sit under a "modes" object and are merged key by key into that mode's own
 * defaults.
 */
using System;
using System.Text.Json;
using Godot;

namespace Zalteno.Core.Client.Map;

/// <summary>Cost model and search limits for one travel mode.</summary>
public sealed record GpsModeTuning
{
    public float CellMin { get; init; } = 8.0f;
    public float CellMax { get; init; } = 40.0f;
    public float RoadCost { get; init; } = 1.0f;
    public float TerrainCost { get; init; } = 1.2f;
    public float ClimbCost { get; init; } = 6.0f;
    public float MaxSlopeDegrees { get; init; } = 34.0f;
    public float WadeCost { get; init; } = 4.0f;
    public float MaxDepth { get; init; } = 1.0f;
    public float WaterCost { get; init; } = 1.0f;
    public float ShallowCost { get; init; } = 2.5f;
    public float ShallowDepth { get; init; } = 2.5f;
    public float MinDepth { get; init; } = 0.9f;
    public float OffRoute { get; init; } = 30.0f;
    public float Arrive { get; init; } = 8.0f;

    /// <summary>The cheapest a metre can cost this mode — scales the search's optimism.</summary>
    public float CheapestMetre(GpsTravelMode mode) => mode == GpsTravelMode.Boat
        ? WaterCost
        : Math.Min(RoadCost, TerrainCost);
}

/// <summary>
/// Data/Gps.json. Every value in the file lands here, so nothing downstream
/// hard-codes a cost, a ceiling, or a distance. A missing or unreadable file falls
/// back to the defaults above (and logs why) — a tuning tweak never gates the game.
/// </summary>
public sealed record GpsTuning
{
    public const string Path = "res://Data/Gps.json";

    public int MaxExpanded { get; init; } = 260_000;
    public float HeuristicWeight { get; init; } = 1.3f;
    public float SteerAhead { get; init; } = 40.0f;
    public float ReplanSeconds { get; init; } = 2.0f;
    public float OffRouteSeconds { get; init; } = 1.5f;
    public float GoalSearch { get; init; } = 3000.0f;
    /// <summary>
    /// Foot keeps the plain GpsModeTuning defaults, while Car and Boat override some of them; any
    /// key a mode does not override keeps the shared default.
    /// </summary>
    public GpsModeTuning Foot { get; init; } = new();
    public GpsModeTuning Car { get; init; } = new()
    {
        CellMin = 10.0f, CellMax = 48.0f, TerrainCost = 5.0f, ClimbCost = 12.0f,
        MaxSlopeDegrees = 17.0f, WadeCost = 8.0f, MaxDepth = 0.35f,
        OffRoute = 45.0f, Arrive = 20.0f,
    };
    public GpsModeTuning Boat { get; init; } = new()
    {
        CellMin = 12.0f, CellMax = 64.0f, OffRoute = 60.0f, Arrive = 30.0f,
    };
    public float ArriveAir { get; init; } = 40.0f;

    /// <summary>
    /// Air has no GpsModeTuning of its own, so its arrival distance comes from the top-level
    /// ArriveAir rather than through For.
    /// </summary>
    public float ArriveFor(GpsTravelMode mode) => mode == GpsTravelMode.Air ? ArriveAir : For(mode).Arrive;

    /// <summary>
    /// Any mode other than Car and Boat, including Air, gets the Foot tuning.
    /// </summary>
    public GpsModeTuning For(GpsTravelMode mode) => mode switch
    {
        GpsTravelMode.Car => Car,
        GpsTravelMode.Boat => Boat,
        _ => Foot,
    };

    /// <summary>
    /// Stays null until the first read of Current and is never reset inside this type, so later
    /// edits to the file are not picked up.
    /// </summary>
    private static GpsTuning? _current;

    /// <summary>The tuning the running game uses, loaded once and then served from memory.</summary>
    public static GpsTuning Current => _current ??= Load();

    private static GpsTuning Load()
    {
        try
        {
            // A missing file is not an error: it yields the defaults with no warning.
            return FileAccess.FileExists(Path)
                ? Parse(FileAccess.GetFileAsString(Path))
                : new GpsTuning();
        }
        catch (Exception e) when (e is JsonException or FormatException or InvalidOperationException)
        {
            // Only the three filtered exception types are caught. Any other exception escapes
            // Current, and because ??= never assigned, _current stays null and the next read tries
            // again.
            GD.PushWarning($"[gps] {Path} unreadable, using defaults: {e.Message}");
            return new GpsTuning();
        }
    }

    public static GpsTuning Parse(string json)
    {
        var d = new GpsTuning();
        // Blank text counts as an empty file and returns the defaults instead of letting
        // JsonDocument.Parse throw.
        if (string.IsNullOrWhiteSpace(json)) return d;
        using var doc = JsonDocument.Parse(json);
        JsonElement r = doc.RootElement;
        // Without "modes" this is a default JsonElement whose ValueKind is Undefined, which Mode
        // treats as absent.
        JsonElement modes = r.TryGetProperty("modes", out var m) ? m : default;
        // max_expanded alone is read with GetInt32: a string there throws
        // InvalidOperationException and 2.5 throws FormatException, and Load turns either into
        // full defaults.
        return new GpsTuning
        {
            MaxExpanded = r.TryGetProperty("max_expanded", out var mx) ? mx.GetInt32() : d.MaxExpanded,
            HeuristicWeight = Num(r, "heuristic_weight", d.HeuristicWeight),
            SteerAhead = Num(r, "steer_ahead", d.SteerAhead),
            ReplanSeconds = Num(r, "replan_seconds", d.ReplanSeconds),
            OffRouteSeconds = Num(r, "off_route_seconds", d.OffRouteSeconds),
            GoalSearch = Num(r, "goal_search", d.GoalSearch),
            ArriveAir = Num(r, "arrive_air", d.ArriveAir),
            Foot = Mode(modes, "foot", d.Foot),
            Car = Mode(modes, "car", d.Car),
            Boat = Mode(modes, "boat", d.Boat),
        };
    }

    private static GpsModeTuning Mode(JsonElement modes, string name, GpsModeTuning d)
    {
        // Falls back to the defaults passed in, so a missing car block keeps the car-specific
        // values such as TerrainCost 5, not the foot ones.
        if (modes.ValueKind != JsonValueKind.Object || !modes.TryGetProperty(name, out var m) || m.ValueKind != JsonValueKind.Object) return d;
        return new GpsModeTuning
        {
            CellMin = Num(m, "cell_min", d.CellMin),
            CellMax = Num(m, "cell_max", d.CellMax),
            RoadCost = Num(m, "road_cost", d.RoadCost),
            TerrainCost = Num(m, "terrain_cost", d.TerrainCost),
            ClimbCost = Num(m, "climb_cost", d.ClimbCost),
            MaxSlopeDegrees = Num(m, "max_slope_deg", d.MaxSlopeDegrees),
            WadeCost = Num(m, "wade_cost", d.WadeCost),
            MaxDepth = Num(m, "max_depth", d.MaxDepth),
            WaterCost = Num(m, "water_cost", d.WaterCost),
            ShallowCost = Num(m, "shallow_cost", d.ShallowCost),
            ShallowDepth = Num(m, "shallow_depth", d.ShallowDepth),
            MinDepth = Num(m, "min_depth", d.MinDepth),
            OffRoute = Num(m, "off_route", d.OffRoute),
            Arrive = Num(m, "arrive", d.Arrive),
        };
    }

    /// <summary>
    /// A non-number value keeps the fallback instead of throwing; for example
    /// {"modes":{"car":{"arrive":"25"}}} leaves Car.Arrive at 20.
    /// </summary>
    private static float Num(JsonElement e, string name, float fallback)
        => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number ? p.GetSingle() : fallback;
}
