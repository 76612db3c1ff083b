/*
 * Keeps running play totals for one character in memory, and converts them to and from a Godot
 * dictionary whose snake_case keys form the JSON file layout. CharacterStats holds plain counters
 * that callers add to directly, plus helpers that keep the vehicle totals and the per-vehicle maps
 * in step. CharacterStatsStore is a static cache in front of the files. Get loads a character's
 * stats on first use and then hands back the same shared instance. Load recovers from a missing or
 * unreadable file by starting at zero, and Save writes to a temporary file, swaps it into place
 * and then refreshes the cache.
 */
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.Stats;

/// <summary>
/// Cumulative play metrics for one roster character. Persisted as JSON per player
/// and character; a character without a stats file simply starts at zero.
/// </summary>
public sealed class CharacterStats
{
    // ---- Distance (meters), broken down by source kind ----
    public double DistanceTotalMeters { get; set; }
    /// <summary>
    /// Apart from the three vehicle distances, no method here adds to these distance fields.
    /// Callers add to them directly, and AddVehicleDistance does not feed DistanceTotalMeters
    /// either.
    /// </summary>
    public double DistanceFootMeters { get; set; }
    public double DistanceWalkMeters { get; set; }
    public double DistanceJogMeters { get; set; }
    public double DistanceSprintMeters { get; set; }
    public double DistanceCrouchMeters { get; set; }
    public double DistanceSwimMeters { get; set; }
    public double DistanceWadeMeters { get; set; }
    public double DistanceAirMeters { get; set; }
    /// <summary>
    /// AddVehicleDistance adds each amount to this total and to exactly one of the pilot and
    /// passenger fields. As long as only that method changes them, total equals pilot plus
    /// passenger.
    /// </summary>
    public double DistanceVehicleTotalMeters { get; set; }
    public double DistanceVehiclePilotMeters { get; set; }
    public double DistanceVehiclePassengerMeters { get; set; }

    // ---- Movement events ----
    public double AirTimeSeconds { get; set; }
    public double LongestAirTimeSeconds { get; set; }
    public long JumpsCount { get; set; }
    public long StepsCount { get; set; }
    /// <summary>
    /// AddVehicleTime keeps these three times in step the same way: the total always gets the
    /// seconds, and piloting or passenger time gets them depending on the flag.
    /// </summary>
    public double TimeInVehiclesSeconds { get; set; }
    public double TimePilotingSeconds { get; set; }
    public double TimePassengerSeconds { get; set; }

    /// <summary>
    /// The ignore-case comparer makes "Boat" and "boat" share one entry. Because these are init
    /// properties with initializers, FromDictionary fills the default instances, so a loaded object
    /// keeps the comparer.
    /// </summary>
    public Dictionary<string, double> DistanceByVehicle { get; init; } =
        new(System.StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, double> TimeByVehicle { get; init; } =
        new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Trips are counted only per vehicle. There is no overall trip total, and recording a trip
    /// touches neither time nor distance.
    /// </summary>
    public Dictionary<string, long> TripsByVehicle { get; init; } =
        new(System.StringComparer.OrdinalIgnoreCase);

    // ---- Session ----
    public double PlayTimeSeconds { get; set; }
    public double TimeOnFootSeconds { get; set; }
    public double TimeSwimmingSeconds { get; set; }
    public double TimeCrouchingSeconds { get; set; }
    public long Deaths { get; set; }
    public long Respawns { get; set; }
    /// <summary>
    /// Both life timers are saved and loaded, so a life still in progress carries its
    /// CurrentLifeSeconds across a save and reload.
    /// </summary>
    public double LongestLifeSeconds { get; set; }
    public double CurrentLifeSeconds { get; set; }
    public long CampfiresUsed { get; set; }

    // ---- Combat ----
    public double DamageDealtTotal { get; set; }
    public double DamageDealtMelee { get; set; }
    public double DamageDealtFirearms { get; set; }
    public long MeleeSwings { get; set; }
    public long HeavyAttacks { get; set; }
    public long MeleeHits { get; set; }
    public long ShotsFired { get; set; }
    public long ShotsHit { get; set; }
    public long Headshots { get; set; }
    public long CreaturesKilled { get; set; }
    public double DamageTakenTotal { get; set; }
    public double DamageTakenFalls { get; set; }
    public double DamageTakenDrowning { get; set; }
    public double DamageTakenCombat { get; set; }
    public double DamageTakenBleed { get; set; }
    public double DamageTakenFire { get; set; }
    public double DamageTakenStarvation { get; set; }
    public double DamageTakenDehydration { get; set; }
    public double DamageTakenTemperature { get; set; }
    public double TotalHealed { get; set; }
    public double LongestFallSurvivedMeters { get; set; }
    public long ShovesPerformed { get; set; }

    // ---- Construction / resources ----
    public long TreesChopped { get; set; }
    public long OreMined { get; set; }
    public long ItemsCrafted { get; set; }
    public long ItemsRepaired { get; set; }
    public long BuildingPiecesPlaced { get; set; }
    public long BuildingPiecesRepaired { get; set; }
    public long BuildingPiecesDismantled { get; set; }
    public long MonolithsAttuned { get; set; }
    public long NotesDiscovered { get; set; }

    // ---- Derived ----
    public double DistanceTotalKm => DistanceTotalMeters / 1000.0;
    /// <summary>
    /// The kilometre values are recomputed from the metre fields on every read and are never
    /// written to the file. For example, 2500 m reads as 2.5 km.
    /// </summary>
    public double DistanceFootKm => DistanceFootMeters / 1000.0;
    public double DistanceWalkKm => DistanceWalkMeters / 1000.0;
    public double DistanceJogKm => DistanceJogMeters / 1000.0;
    public double DistanceSprintKm => DistanceSprintMeters / 1000.0;
    public double DistanceCrouchKm => DistanceCrouchMeters / 1000.0;
    public double DistanceSwimKm => DistanceSwimMeters / 1000.0;
    public double DistanceWadeKm => DistanceWadeMeters / 1000.0;
    public double DistanceAirKm => DistanceAirMeters / 1000.0;
    public double DistanceVehicleTotalKm => DistanceVehicleTotalMeters / 1000.0;
    public double DistanceVehiclePilotKm => DistanceVehiclePilotMeters / 1000.0;
    public double DistanceVehiclePassengerKm => DistanceVehiclePassengerMeters / 1000.0;
    /// <summary>
    /// A zero or negative shot count returns 0 instead of dividing. For example, 40 shots fired
    /// with 10 hits gives 10 / 40 × 100 = 25%.
    /// </summary>
    public double AccuracyPercent => ShotsFired <= 0 ? 0.0 : (double)ShotsHit / ShotsFired * 100.0;
    /// <summary>
    /// The base here is hits, not shots fired. For example, 10 hits with 3 headshots gives 30%,
    /// even if 40 shots were fired.
    /// </summary>
    public double HeadshotPercent => ShotsHit <= 0 ? 0.0 : (double)Headshots / ShotsHit * 100.0;

    /// <summary>
    /// An id the map doesn't hold gives 0, as it does in the two lookups below. A null id throws
    /// from the dictionary lookup.
    /// </summary>
    public double GetVehicleDistanceKm(string vehicleId) =>
        DistanceByVehicle.TryGetValue(vehicleId, out double m) ? m / 1000.0 : 0.0;

    public double GetVehicleTime(string vehicleId) =>
        TimeByVehicle.TryGetValue(vehicleId, out double s) ? s : 0.0;

    public long GetVehicleTrips(string vehicleId) =>
        TripsByVehicle.TryGetValue(vehicleId, out long n) ? n : 0;

    /// <summary>
    /// Adds one distance to three places: the vehicle total, either the pilot or the passenger
    /// bucket, and the vehicle's own map entry. For example, 120 m as pilot in "boat" followed by
    /// 30 m as passenger gives total 150, pilot 120, passenger 30 and boat 150.
    /// </summary>
    public void AddVehicleDistance(string vehicleId, double meters, bool isPilot)
    {
        DistanceVehicleTotalMeters += meters;
        if (isPilot) DistanceVehiclePilotMeters += meters;
        else DistanceVehiclePassengerMeters += meters;
        // Reading the current value before writing means the first amount for an id starts the
        // entry instead of throwing. Later writes keep the key as first stored, whatever its
        // casing.
        if (DistanceByVehicle.TryGetValue(vehicleId, out double cur)) DistanceByVehicle[vehicleId] = cur + meters;
        else DistanceByVehicle[vehicleId] = meters;
    }

    /// <summary>
    /// Works like AddVehicleDistance, but for seconds. For example, 60 s as passenger in "cart"
    /// adds 60 to the time in vehicles, to passenger time and to the cart entry.
    /// </summary>
    public void AddVehicleTime(string vehicleId, double seconds, bool isPilot)
    {
        TimeInVehiclesSeconds += seconds;
        if (isPilot) TimePilotingSeconds += seconds;
        else TimePassengerSeconds += seconds;
        if (TimeByVehicle.TryGetValue(vehicleId, out double cur)) TimeByVehicle[vehicleId] = cur + seconds;
        else TimeByVehicle[vehicleId] = seconds;
    }

    /// <summary>
    /// Starts an unseen id at 1 and adds one to a known id.
    /// </summary>
    public void RecordVehicleTrip(string vehicleId)
    {
        if (TripsByVehicle.TryGetValue(vehicleId, out long cur)) TripsByVehicle[vehicleId] = cur + 1;
        else TripsByVehicle[vehicleId] = 1L;
    }

    /// <summary>
    /// Flattens every stored field into one Godot dictionary for JSON writing. The kilometre and
    /// percentage properties are left out because they are derived.
    /// </summary>
    public Godot.Collections.Dictionary ToDictionary()
    {
        // The three maps are copied into Godot dictionaries so that they can sit as nested values
        // in the result.
        var distVeh = new Godot.Collections.Dictionary();
        foreach (var (k, v) in DistanceByVehicle) distVeh[k] = v;
        var timeVeh = new Godot.Collections.Dictionary();
        foreach (var (k, v) in TimeByVehicle) timeVeh[k] = v;
        var tripVeh = new Godot.Collections.Dictionary();
        foreach (var (k, v) in TripsByVehicle) tripVeh[k] = v;

        // These key strings are the file format, and FromDictionary reads the same strings back.
        // Some differ from the property names: the BuildingPieces fields are stored under
        // "pieces_*". Renaming a key on one side only makes that value load as zero.
        return new Godot.Collections.Dictionary
        {
            // Distance
            ["distance_total_m"] = DistanceTotalMeters,
            ["distance_foot_m"] = DistanceFootMeters,
            ["distance_walk_m"] = DistanceWalkMeters,
            ["distance_jog_m"] = DistanceJogMeters,
            ["distance_sprint_m"] = DistanceSprintMeters,
            ["distance_crouch_m"] = DistanceCrouchMeters,
            ["distance_swim_m"] = DistanceSwimMeters,
            ["distance_wade_m"] = DistanceWadeMeters,
            ["distance_air_m"] = DistanceAirMeters,
            ["distance_vehicle_total_m"] = DistanceVehicleTotalMeters,
            ["distance_vehicle_pilot_m"] = DistanceVehiclePilotMeters,
            ["distance_vehicle_passenger_m"] = DistanceVehiclePassengerMeters,
            ["distance_by_vehicle"] = distVeh,
            // Movement
            ["air_time_s"] = AirTimeSeconds,
            ["longest_air_time_s"] = LongestAirTimeSeconds,
            ["jumps_count"] = JumpsCount,
            ["steps_count"] = StepsCount,
            ["time_in_vehicles_s"] = TimeInVehiclesSeconds,
            ["time_piloting_s"] = TimePilotingSeconds,
            ["time_passenger_s"] = TimePassengerSeconds,
            ["time_by_vehicle"] = timeVeh,
            ["trips_by_vehicle"] = tripVeh,
            // Session
            ["play_time_s"] = PlayTimeSeconds,
            ["time_on_foot_s"] = TimeOnFootSeconds,
            ["time_swimming_s"] = TimeSwimmingSeconds,
            ["time_crouching_s"] = TimeCrouchingSeconds,
            ["deaths"] = Deaths,
            ["respawns"] = Respawns,
            ["longest_life_s"] = LongestLifeSeconds,
            ["current_life_s"] = CurrentLifeSeconds,
            ["campfires_used"] = CampfiresUsed,
            // Combat
            ["damage_dealt_total"] = DamageDealtTotal,
            ["damage_dealt_melee"] = DamageDealtMelee,
            ["damage_dealt_firearms"] = DamageDealtFirearms,
            ["melee_swings"] = MeleeSwings,
            ["heavy_attacks"] = HeavyAttacks,
            ["melee_hits"] = MeleeHits,
            ["shots_fired"] = ShotsFired,
            ["shots_hit"] = ShotsHit,
            ["headshots"] = Headshots,
            ["creatures_killed"] = CreaturesKilled,
            ["damage_taken_total"] = DamageTakenTotal,
            ["damage_taken_falls"] = DamageTakenFalls,
            ["damage_taken_drowning"] = DamageTakenDrowning,
            ["damage_taken_combat"] = DamageTakenCombat,
            ["damage_taken_bleed"] = DamageTakenBleed,
            ["damage_taken_fire"] = DamageTakenFire,
            ["damage_taken_starvation"] = DamageTakenStarvation,
            ["damage_taken_dehydration"] = DamageTakenDehydration,
            ["damage_taken_temperature"] = DamageTakenTemperature,
            ["total_healed"] = TotalHealed,
            ["longest_fall_survived_m"] = LongestFallSurvivedMeters,
            ["shoves_performed"] = ShovesPerformed,
            // Construction / resources
            ["trees_chopped"] = TreesChopped,
            ["ore_mined"] = OreMined,
            ["items_crafted"] = ItemsCrafted,
            ["items_repaired"] = ItemsRepaired,
            ["pieces_placed"] = BuildingPiecesPlaced,
            ["pieces_repaired"] = BuildingPiecesRepaired,
            ["pieces_dismantled"] = BuildingPiecesDismantled,
            ["monoliths_attuned"] = MonolithsAttuned,
            ["notes_discovered"] = NotesDiscovered
        };
    }

    /// <summary>
    /// Rebuilds stats from a parsed dictionary. Any key that is absent comes back as zero, so a
    /// file with fewer keys still loads.
    /// </summary>
    public static CharacterStats FromDictionary(Godot.Collections.Dictionary data)
    {
        // Every scalar goes through ReadDouble or ReadLong, which return 0 for a missing key.
        var s = new CharacterStats
        {
            // Distance
            DistanceTotalMeters = ReadDouble(data, "distance_total_m"),
            DistanceFootMeters = ReadDouble(data, "distance_foot_m"),
            DistanceWalkMeters = ReadDouble(data, "distance_walk_m"),
            DistanceJogMeters = ReadDouble(data, "distance_jog_m"),
            DistanceSprintMeters = ReadDouble(data, "distance_sprint_m"),
            DistanceCrouchMeters = ReadDouble(data, "distance_crouch_m"),
            DistanceSwimMeters = ReadDouble(data, "distance_swim_m"),
            DistanceWadeMeters = ReadDouble(data, "distance_wade_m"),
            DistanceAirMeters = ReadDouble(data, "distance_air_m"),
            DistanceVehicleTotalMeters = ReadDouble(data, "distance_vehicle_total_m"),
            DistanceVehiclePilotMeters = ReadDouble(data, "distance_vehicle_pilot_m"),
            DistanceVehiclePassengerMeters = ReadDouble(data, "distance_vehicle_passenger_m"),
            // Movement
            AirTimeSeconds = ReadDouble(data, "air_time_s"),
            LongestAirTimeSeconds = ReadDouble(data, "longest_air_time_s"),
            JumpsCount = ReadLong(data, "jumps_count"),
            StepsCount = ReadLong(data, "steps_count"),
            TimeInVehiclesSeconds = ReadDouble(data, "time_in_vehicles_s"),
            TimePilotingSeconds = ReadDouble(data, "time_piloting_s"),
            TimePassengerSeconds = ReadDouble(data, "time_passenger_s"),
            // Session
            PlayTimeSeconds = ReadDouble(data, "play_time_s"),
            TimeOnFootSeconds = ReadDouble(data, "time_on_foot_s"),
            TimeSwimmingSeconds = ReadDouble(data, "time_swimming_s"),
            TimeCrouchingSeconds = ReadDouble(data, "time_crouching_s"),
            Deaths = ReadLong(data, "deaths"),
            Respawns = ReadLong(data, "respawns"),
            LongestLifeSeconds = ReadDouble(data, "longest_life_s"),
            CurrentLifeSeconds = ReadDouble(data, "current_life_s"),
            CampfiresUsed = ReadLong(data, "campfires_used"),
            // Combat
            DamageDealtTotal = ReadDouble(data, "damage_dealt_total"),
            DamageDealtMelee = ReadDouble(data, "damage_dealt_melee"),
            DamageDealtFirearms = ReadDouble(data, "damage_dealt_firearms"),
            MeleeSwings = ReadLong(data, "melee_swings"),
            HeavyAttacks = ReadLong(data, "heavy_attacks"),
            MeleeHits = ReadLong(data, "melee_hits"),
            ShotsFired = ReadLong(data, "shots_fired"),
            ShotsHit = ReadLong(data, "shots_hit"),
            Headshots = ReadLong(data, "headshots"),
            CreaturesKilled = ReadLong(data, "creatures_killed"),
            DamageTakenTotal = ReadDouble(data, "damage_taken_total"),
            DamageTakenFalls = ReadDouble(data, "damage_taken_falls"),
            DamageTakenDrowning = ReadDouble(data, "damage_taken_drowning"),
            DamageTakenCombat = ReadDouble(data, "damage_taken_combat"),
            DamageTakenBleed = ReadDouble(data, "damage_taken_bleed"),
            DamageTakenFire = ReadDouble(data, "damage_taken_fire"),
            DamageTakenStarvation = ReadDouble(data, "damage_taken_starvation"),
            DamageTakenDehydration = ReadDouble(data, "damage_taken_dehydration"),
            DamageTakenTemperature = ReadDouble(data, "damage_taken_temperature"),
            TotalHealed = ReadDouble(data, "total_healed"),
            LongestFallSurvivedMeters = ReadDouble(data, "longest_fall_survived_m"),
            ShovesPerformed = ReadLong(data, "shoves_performed"),
            // Construction / resources
            TreesChopped = ReadLong(data, "trees_chopped"),
            OreMined = ReadLong(data, "ore_mined"),
            ItemsCrafted = ReadLong(data, "items_crafted"),
            ItemsRepaired = ReadLong(data, "items_repaired"),
            BuildingPiecesPlaced = ReadLong(data, "pieces_placed"),
            BuildingPiecesRepaired = ReadLong(data, "pieces_repaired"),
            BuildingPiecesDismantled = ReadLong(data, "pieces_dismantled"),
            MonolithsAttuned = ReadLong(data, "monoliths_attuned"),
            NotesDiscovered = ReadLong(data, "notes_discovered")
        };

        // A map is read only if its value really is a dictionary. Otherwise that map stays empty.
        if (data.TryGetValue("distance_by_vehicle", out var distVeh) && distVeh.VariantType == Variant.Type.Dictionary)
        {
            // Keys pass through the ignore-case comparer, so two file keys that differ only in
            // case collapse into one entry, with the later one winning.
            foreach (var kv in distVeh.AsGodotDictionary()) s.DistanceByVehicle[kv.Key.AsString()] = kv.Value.AsDouble();
        }
        if (data.TryGetValue("time_by_vehicle", out var timeVeh) && timeVeh.VariantType == Variant.Type.Dictionary)
        {
            foreach (var kv in timeVeh.AsGodotDictionary()) s.TimeByVehicle[kv.Key.AsString()] = kv.Value.AsDouble();
        }
        if (data.TryGetValue("trips_by_vehicle", out var tripVeh) && tripVeh.VariantType == Variant.Type.Dictionary)
        {
            // Trip counts are converted with AsInt64, so the map holds whole numbers whatever
            // numeric Variant the parser produced.
            foreach (var kv in tripVeh.AsGodotDictionary()) s.TripsByVehicle[kv.Key.AsString()] = kv.Value.AsInt64();
        }

        return s;
    }

    /// <summary>
    /// Returns 0.0 when the key is absent. Otherwise the Variant is converted with AsDouble.
    /// </summary>
    private static double ReadDouble(Godot.Collections.Dictionary data, string key) =>
        data.TryGetValue(key, out var v) ? v.AsDouble() : 0.0;

    /// <summary>
    /// Returns 0 when the key is absent. Otherwise the Variant is converted with AsInt64.
    /// </summary>
    private static long ReadLong(Godot.Collections.Dictionary data, string key) =>
        data.TryGetValue(key, out var v) ? v.AsInt64() : 0L;
}

/// <summary>
/// Stores stats in a static per-process cache keyed by player and character, with one JSON file per
/// pair.
/// </summary>
public static class CharacterStatsStore
{
    /// <summary>
    /// Holds the live instances that Get hands out, so changes callers make to them stay in memory
    /// until Save or ClearCache.
    /// </summary>
    private static readonly Dictionary<string, CharacterStats> _cache = new();

    /// <summary>
    /// Joins the two ids with a slash. For example, player "p1" and character "knight" give the key
    /// "p1/knight".
    /// </summary>
    private static string CacheKey(string playerId, string characterId) => playerId + "/" + characterId;

    /// <summary>Cached stats for a character; empty if never played.</summary>
    public static CharacterStats Get(string playerId, string characterId)
    {
        string key = CacheKey(playerId, characterId);
        // A cache hit returns the same object each time, so every caller shares and changes one
        // instance.
        if (_cache.TryGetValue(key, out var s)) return s;
        // On a miss, the result is cached even when Load returned a fresh zeroed object, so the
        // file isn't read again until ClearCache.
        s = Load(playerId, characterId);
        _cache[key] = s;
        return s;
    }

    /// <summary>
    /// Reads the file without touching the cache. A missing file, bad JSON or an exception each
    /// lead to a new zeroed object instead of an error.
    /// </summary>
    public static CharacterStats Load(string playerId, string characterId)
    {
        string path = App.UserPaths.StatsFile(playerId, characterId);
        // A character with no file yet is normal and simply starts at zero.
        if (!FileAccess.FileExists(path)) return new CharacterStats();
        try
        {
            string raw = FileAccess.GetFileAsString(path);
            var json = new Json();
            // Both checks are needed: the text must parse, and its root must be a dictionary,
            // because FromDictionary expects one.
            if (json.Parse(raw) == Error.Ok && json.Data.VariantType == Variant.Type.Dictionary)
                return CharacterStats.FromDictionary(json.Data.AsGodotDictionary());

            GD.PushWarning($"CharacterStatsStore: {path} is corrupt; moved aside and starting fresh");
            // Renaming the unreadable file to ".corrupt" moves it out of the way, so the next Load
            // finds no file and the next Save writes a new one.
            DirAccess.RenameAbsolute(ProjectSettings.GlobalizePath(path), ProjectSettings.GlobalizePath(path) + ".corrupt");
        }
        catch (System.Exception e)
        {
            // Only the message is logged, and execution falls through to return zeroed stats.
            GD.PrintErr($"CharacterStatsStore: failed to load {path}: {e.Message}");
        }
        return new CharacterStats();
    }

    /// <summary>
    /// Returns false and leaves the cache untouched if the folder check, the temporary write or the
    /// rename fails.
    /// </summary>
    public static bool Save(string playerId, string characterId, CharacterStats stats)
    {
        string path = App.UserPaths.StatsFile(playerId, characterId);
        // If EnsureFor returns false, the method returns before anything is written.
        if (!App.UserPaths.EnsureFor(path))
            return false;

        // The JSON goes to a side file first, so the existing stats file is replaced only by the
        // rename below.
        string tmp = path + ".tmp";
        using (var fw = FileAccess.Open(tmp, FileAccess.ModeFlags.Write))
        {
            // Open returns null when the file can't be created. The error from GetOpenError is
            // logged before giving up.
            if (fw == null)
            {
                GD.PrintErr($"CharacterStatsStore: cannot write {tmp}: {FileAccess.GetOpenError()}");
                return false;
            }
            // The stats are written as indented JSON. The using block closes the file before the
            // rename below runs.
            fw.StoreString(Json.Stringify(stats.ToDictionary(), "  "));
        }
        // The completed temporary file is renamed over the real path. If the rename fails, the old
        // stats file is not replaced.
        if (DirAccess.RenameAbsolute(ProjectSettings.GlobalizePath(tmp),
                                          ProjectSettings.GlobalizePath(path)) != Error.Ok)
        {
            GD.PrintErr($"CharacterStatsStore: cannot replace {path}");
            return false;
        }
        // The cache is updated only after the rename succeeds, so a later Get returns exactly the
        // object that was written.
        _cache[CacheKey(playerId, characterId)] = stats;
        return true;
    }

    /// <summary>Drop all cached stats.</summary>
    public static void ClearCache() => _cache.Clear();
}
