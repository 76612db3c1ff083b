using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Mind;
using Zalteno.Core.World.Fx;
using Biome = Zalteno.Core.World.Gen.BiomeTable.Biome;
using Dictionary = Godot.Collections.Dictionary;

namespace Zalteno.Core.World.Life;

/// <summary>
/// One animal species - its authored data (mesh, stats, how it behaves).
/// </summary>
public sealed class AnimalSpecies
{
    public required string Id { get; init; }
    public string Name { get; init; } = string.Empty;

    /// <summary>Glb files this animal may mesh as. One is picked per live animal.</summary>
    public IReadOnlyList<string> ModelPaths { get; init; } = Array.Empty<string>();

    /// <summary>The first of <see cref="ModelPaths"/>, or empty when there is none.</summary>
    public string ModelPath => ModelPaths.Count > 0 ? ModelPaths[0] : string.Empty;
    public float Scale { get; init; } = 1f;
    public Temperament Temperament { get; init; }
    public int Tier { get; init; } = 1;

    public float MaxHealth { get; init; } = 30f;
    public float Damage { get; init; }
    public float AttackRange { get; init; } = 2f;
    public float AttackCooldown { get; init; } = 1.5f;
    public float Knockback { get; init; } = 3f;

    /// kg.
    public float Mass { get; init; } = 60f;
    public float WalkSpeed { get; init; } = 1.2f;
    public float RunSpeed { get; init; } = 6f;
    public float TurnRate { get; init; } = 4f;

    /// Two animals of one kind do not move alike - this shifts each one's pace by up to
    /// this fraction, left or right, so ten deer are not ten robots.
    public float SpeedVariance { get; init; } = 0.12f;

    /// The paces this animal actually runs at, each with its share of the herd. Empty means
    /// one pace fits all.
    public IReadOnlyList<SpeedType> SpeedTypes { get; init; } = Array.Empty<SpeedType>();

    public float AttackVariance { get; init; } = 0.12f;
    public float DamageVariance { get; init; } = 0.1f;
    public float Endurance { get; init; } = 20f;

    /// Clip names by role; roles not listed fall back to the defaults.
    public IReadOnlyDictionary<string, string> Clips { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// Keys are kept as written, unlike Clips.
    /// </summary>
    public IReadOnlyDictionary<string, string> ClipSources { get; init; } = new Dictionary<string, string>();

    /// How much the spine is bent (0..1).
    public float SpineBend { get; init; } = 1f;

    /// What the animal drops: each key an item, its value a [min, max] count.
    public IReadOnlyList<AnimalDrop> Drops { get; init; } = Array.Empty<AnimalDrop>();

    public float JumpHeight { get; init; } = 1.25f;
    public bool CanJump { get; init; } = true;
    public float JumpCooldownTime { get; init; } = 1.2f;

    /// How close a threat must come before it is worth fleeing, how close prey must come
    /// before it is worth attacking, and how far a target must get before the animal loses interest.
    public float FleeRange { get; init; }
    public float AggroRange { get; init; }
    public float LoseInterestRange { get; init; } = 45f;

    /// How well it sees, hears and smells; <see cref="Perception"/> bundles them.
    public float SightRange { get; init; } = 30f;
    public float SightFov { get; init; } = 200f;
    public float Hearing { get; init; } = 1f;
    public float SmellRange { get; init; } = 20f;

    /// What night costs an animal's sight.
    public float NightVision { get; init; } = 0.4f;

    private SenseProfile? _perception;

    /// <summary>
    /// Built on first read and then reused; every input is init-only, so the cached profile does
    /// not go stale.
    /// </summary>
    public SenseProfile Perception => _perception ??= new SenseProfile(SightRange, SightFov, NightVision, Hearing, SmellRange, BodyHeight, BodyRadius);

    /// The type ids this animal takes as food.
    public IReadOnlySet<string> Prey { get; init; } = new HashSet<string>();

    /// How long a full meal lasts before it will hunt again.
    public float SatedSeconds { get; init; } = 600f;

    /// Radius, in metres, of its call (0 for none).
    public float CallRadius { get; init; }

    /// True where the sun harms this animal.
    public bool SunVulnerable { get; init; }

    /// Seconds it takes to rise, 0 for none.
    public float RiseSeconds { get; init; }

    public bool Pressured { get; init; }

    public bool Dressed { get; init; }

    /// <summary>
    /// Loaded within 0..64, with fractions truncated.
    /// </summary>
    public int CrowdLooks { get; init; }

    /// <summary>
    /// Loaded within 0..1.
    /// </summary>
    public float Grime { get; init; }

    /// AI weights: how readily it aggresses (0 - almost never provokes, 1 - almost always)
    public float AggressionBase { get; init; }

    /// <summary>
    /// Loaded as written, with no clamp.
    /// </summary>
    public float AnimalsFromAggression { get; init; } = 2f;

    /// The cry this animal makes; empty for the silent ones.
    public string Voice { get; init; } = string.Empty;

    /// Herd size range.
    public int GroupMin { get; init; } = 1;
    public int GroupMax { get; init; } = 1;

    /// Relative odds of being picked at a spawn point.
    public float Density { get; init; } = 1f;

    /// Relative odds of being picked at a point of each biome, indexed by
    /// <see cref="Biome"/>. A zero means the animal never shows up there.
    public float[] BiomeWeights { get; init; } = new float[15];

    /// How long, in days, its removal holds a place against a re-scatter.
    public float RespawnDays { get; init; } = 3f;

    /// Hit radius for projectiles, in metres - about half the body's width.
    public float BodyRadius { get; init; } = 0.4f;

    /// How well its kind notices it is in danger (0..1).
    public float Wits { get; init; } = 0.6f;

    /// The full height of the body, in metres.
    public float BodyHeight { get; init; } = 0.9f;

    /// One foot's step, in metres.
    public float TrackLength { get; init; } = 0.1f;

    /// The shape of the footprints it leaves.
    public TrackShape Track { get; init; }

    /// <summary>
    /// Stands in with every default when a species cannot be resolved.
    /// </summary>
    public static readonly AnimalSpecies Unknown = new() { Id = "unknown", Name = "Creature" };

    /// <summary>
    /// Clip falls back to this map without a check, so a role missing from both this map and the
    /// species' own clips throws.
    /// </summary>
    private static readonly Dictionary<string, string> DefaultClips = new()
    {
        ["idle"] = "Idle",
        ["idle_alt"] = "Idle_2", ["graze"] = "Eating", ["walk"] = "Walk",
        ["run"] = "Gallop", ["attack"] = "Attack", ["hurt"] = "Idle_HitReact1",
        ["death"] = "Death", ["jump"] = "Jump", ["fall"] = "Fall",
        ["land"] = "Land", ["turn_left"] = "TurnLeft", ["turn_right"] = "TurnRight",
        ["rise"] = "Rise",
    };

    /// <summary>
    /// The species' stance - whether it stands upright, named in its data file. Until it is
    /// named, an animal is assumed upright when its <see cref="BodyHeight"/> is at least three
    /// and a half times its <see cref="BodyRadius"/>.
    /// </summary>
    public bool Upright { get; init; }

    public bool Hunts(AnimalSpecies other) => Prey.Count > 0 && Prey.Contains(other.Id);

    /// <summary>
    /// Only skittish animals fear, and only hunters other than this very instance.
    /// </summary>
    public bool Fears(AnimalSpecies other) => Temperament == Temperament.Skittish && other.IsHunter && !ReferenceEquals(other, this);

    /// <summary>
    /// An aggressive animal with no aggro range does not count as a hunter.
    /// </summary>
    public bool IsHunter => Temperament == Temperament.Aggressive && AggroRange > 0f;

    public string DisplayName => Name.Length > 0 ? Name : Id;

    /// <summary>
    /// The biome's value must be below the array's length.
    /// </summary>
    public float WeightIn(Biome biome) => BiomeWeights[(int)biome];

    /// The minimum gap, between two animals' centres.
    public static float MinimumGap(AnimalSpecies a, AnimalSpecies b) => TouchDistance(a, b) + 0.5f;

    /// <summary>The distance between two animals' centres at which their bodies touch.</summary>
    public static float TouchDistance(AnimalSpecies a, AnimalSpecies b) => a.BodyRadius + b.BodyRadius;

    /// <summary>The clip name for a role - the species' own, or the default.</summary>
    public string Clip(string role) => Clips.TryGetValue(role, out var name) ? name : DefaultClips[role];

    /// <summary>Builds a species from its JSON object. Unknown keys are ignored.</summary>
    public static AnimalSpecies FromDictionary(Dictionary data, string fallbackId) {
        // A missing or empty "id" takes the fallback, and the name then defaults to this id.
        var id = Str(data, "id", fallbackId);
        var (num, rng) = Group(data);
        var temperament = ParseEnum(data, "temperament", Temperament.Passive);
        // Negative ranges load as zero; an aggro range of zero keeps the animal from counting as a
        // hunter.
        var fleeRange = Mathf.Max(0f, Flt(data, "flee_range", 0f));
        var aggroRange = Mathf.Max(0f, Flt(data, "aggro_range", 0f));
        var aggressive = temperament == Temperament.Aggressive;
        // Default sight reaches at least 24 m, or 1.4 times the larger of flee and aggro range. An
        // aggro range of 30 gives 42 m, which is later clamped to 2..200.
        var visionFallback = Mathf.Max(24f, Mathf.Max(fleeRange, aggroRange) * 1.4f);

        // Default field of view: aggressive 180°, skittish 300°, others 240°.
        var fovFallback = aggressive ? 180f : temperament == Temperament.Skittish ? 300f : 240f;
        // "body" is read as [radius, height]: index 1 is the height and index 0 the radius. A
        // missing entry or a non-array falls back per index.
        var tall = Mathf.Clamp(Flt(data, "body", 0.9f, 1), 0.2f, 6f);
        var radius = Mathf.Clamp(Flt(data, "body", 0.4f, 0), 0.1f, 3f);
        var stance = Str(data, "stance", string.Empty).ToLowerInvariant();
        // A named stance always wins, and any name outside this list means not upright. Unnamed,
        // the default body is not upright, because 0.9 is less than 0.4 × 3.5 = 1.4.
        var upright = stance.Length > 0
            ? stance is "upright" or "biped" or "bipedal" or "humanoid"
            : tall >= radius * 3.5f;
        return new() {
            Id = id,
            Name = Str(data, "name", id),
            ModelPaths = ReadModels(data),
            Scale = Mathf.Max(0.001f, Flt(data, "scale", 1f)),
            Temperament = temperament,
            Tier = Mathf.Max(1, (int)Flt(data, "tier", 1f)),
            MaxHealth = Mathf.Max(1f, Flt(data, "health", 30f)),
            Damage = Mathf.Max(0f, Flt(data, "damage", 0f)),
            AttackRange = Mathf.Max(0.2f, Flt(data, "attack_range", 2f)),
            AttackCooldown = Mathf.Max(0.1f, Flt(data, "attack_cooldown", 1.5f)),
            Knockback = Mathf.Max(0f, Flt(data, "knockback", 1.5f + Flt(data, "damage", 0f) * 0.15f)),
            Mass = Mathf.Clamp(Flt(data, "mass", 60f * Mathf.Pow(Flt(data, "body", 0.4f, 0) / 0.4f, 2f) * (Flt(data, "body", 0.9f, 1) / 0.9f)), 1f, 5000f),
            WalkSpeed = Mathf.Max(0.05f, Flt(data, "walk_speed", 1.2f)),
            RunSpeed = Mathf.Max(0.1f, Flt(data, "run_speed", 6f)),
            TurnRate = Mathf.Max(0.1f, Flt(data, "turn_rate", 4f)),
            SpeedVariance = Mathf.Clamp(Flt(data, "speed_variance", 0.12f), 0f, 0.5f),
            AttackVariance = Mathf.Clamp(Flt(data, "attack_variance", 0.12f), 0f, 0.5f),
            DamageVariance = Mathf.Clamp(Flt(data, "damage_variance", 0.10f), 0f, 0.5f),
            Endurance = Mathf.Max(0f, Flt(data, "endurance", 20f)),
            JumpHeight = Mathf.Clamp(Flt(data, "jump_height", id is "cow" or "bull" ? 0.75f : id is "deer" or "stag" or "horse" or "horse_white" ? 1.5f : 1.25f), 0.2f, 3.5f),
            CanJump = Bool(data, "can_jump", true),
            JumpCooldownTime = Mathf.Max(0.2f, Flt(data, "jump_cooldown", 1.2f)),
            FleeRange = fleeRange,
            AggroRange = aggroRange,
            LoseInterestRange = Mathf.Max(5f, Flt(data, "lose_interest_range", 45f)),
            SightRange = Mathf.Clamp(Flt(data, "sight_range", visionFallback), 2f, 200f),
            SightFov = Mathf.Clamp(Flt(data, "sight_fov", fovFallback), 10f, 360f),
            Hearing = Mathf.Clamp(Flt(data, "hearing", 1f), 0f, 4f),
            SmellRange = Mathf.Clamp(Flt(data, "smell_range", aggressive ? 30f : 20f), 0f, 200f),
            NightVision = Mathf.Clamp(Flt(data, "night_vision", 0.4f), 0.05f, 1f),
            Prey = ReadStringSet(data, "prey"),
            SatedSeconds = Mathf.Max(0f, Flt(data, "sated_seconds", 600f)),
            CallRadius = Mathf.Max(0f, Flt(data, "call_radius", 0f)),
            SunVulnerable = Bool(data, "sun_vulnerable", false),
            RiseSeconds = Mathf.Clamp(Flt(data, "rise_seconds", 0f), 0f, 10f),
            Pressured = Bool(data, "pressured", false),
            Dressed = Bool(data, "dressed", false),
            CrowdLooks = Mathf.Clamp((int)Flt(data, "crowd_looks", 0f), 0, 64),
            Grime = Mathf.Clamp(Flt(data, "grime", 0f), 0f, 1f),
            Voice = Str(data, "voice", string.Empty),
            GroupMin = num,
            GroupMax = rng,
            Density = Mathf.Max(0f, Flt(data, "density", 1f)),
            BiomeWeights = ReadBiomes(data, id),
            RespawnDays = Mathf.Max(0f, Flt(data, "respawn_days", 3f)),
            BodyRadius = radius,
            Wits = Mathf.Clamp(Flt(data, "wits", 0.6f), 0f, 1f),
            AggressionBase = Mathf.Clamp(Flt(data, "aggression", 0f), 0f, 1f),
            AnimalsFromAggression = Flt(data, "aggression_animals_from", 2f),
            BodyHeight = tall,
            Upright = upright,
            Track = Str(data, "track", upright ? "boot" : "paw").ToLowerInvariant() switch {
                "boot" or "foot" => TrackShape.Boot,
                "cloven" => TrackShape.Cloven,
                "hoof" => TrackShape.Hoof,
                _ => TrackShape.Paw,
            },
            TrackLength = Mathf.Clamp(Flt(data, "track_length", upright ? 0.29f : 0.10f), 0.03f, 0.5f),
            Clips = ReadStringMap(data, "clips"),
            ClipSources = ReadClipSources(data),
            SpineBend = Mathf.Clamp(Flt(data, "spine_bend", 1f), 0f, 1f),
            Drops = ReadDrops(data),
            SpeedTypes = ReadSpeedTypes(data, id),
        };
    }

    /// The speed types; when their shares add up to more than one they are scaled down to fit.
    private static IReadOnlyList<SpeedType> ReadSpeedTypes(Dictionary data, string id) {
        // Missing or not an array means no speed types, so one pace fits all.
        if (!data.TryGetValue("speed_types", out var v) || v.VariantType != Variant.Type.Array)
            return Array.Empty<SpeedType>();
        var list = new List<SpeedType>();
        foreach (var entry in v.AsGodotArray()) {
            // Entries that are not objects are skipped.
            if (entry.VariantType != Variant.Type.Dictionary) continue;
            var d = entry.AsGodotDictionary();
            list.Add(new SpeedType(
                d.TryGetValue("name", out var n) ? n.AsString() : $"type{list.Count}",
                Mathf.Clamp(Flt(d, "share", 0f), 0f, 1f),
                Mathf.Clamp(Flt(d, "walk", 1f), 0.1f, 3f),
                Mathf.Clamp(Flt(d, "run", 1f), 0.1f, 3f)));
        }
        // Shares totalling one or less are kept as written. Only a total above one is scaled down,
        // so 0.6 and 0.8 become about 0.43 and 0.57.
        float total = 0f;
        foreach (var t in list) total += t.Share;
        if (total > 1f) {
            GD.PushWarning($"{id}: speed_types shares add up to {total:0.00}; scaled to fit in 1");
            for (int i = 0; i < list.Count; i++)
                list[i] = list[i] with { Share = list[i].Share / total };
        }
        return list;
    }

    /// Per-biome weights from "biomes"; a biome name that does not exist is reported.
    private static float[] ReadBiomes(Dictionary data, string id) {
        // This must match the length of BiomeWeights, since WeightIn indexes by the Biome value.
        var weights = new float[15];
        if (!data.TryGetValue("biomes", out var v) || v.VariantType != Variant.Type.Dictionary) return weights;
        var dict = v.AsGodotDictionary();
        foreach (var key in dict.Keys) {
            var name = key.AsString();
            // Names match case-insensitively, and an unknown name is reported and skipped while
            // the rest still load.
            if (!Enum.TryParse<Biome>(name, true, out var biome)) {
                GD.PrintErr($"AnimalDatabase: '{id}' asks for biome '{name}', which does not exist.");
                continue;
            }
            // Each weight is kept within 0..8; biomes not listed stay at zero and never spawn this
            // animal.
            weights[(int)biome] = Mathf.Clamp((float)dict[key].AsDouble(), 0f, 8f);
        }
        return weights;
    }

    /// Read the dictionary {key: [min, max]} which becomes a list of AnimalDrop
    private static IReadOnlyList<AnimalDrop> ReadDrops(Dictionary data) {
        if (!data.TryGetValue("drops", out var v) || v.VariantType != Variant.Type.Dictionary) return Array.Empty<AnimalDrop>();
        var list = new List<AnimalDrop>();
        var dict = v.AsGodotDictionary();
        foreach (var key in dict.Keys) {
            var range = dict[key].AsGodotArray();
            // An empty range counts as one, and a single value means exactly that many. For
            // example, [2] gives 2..2, and a max below min is raised to min.
            var min = range.Count > 0 ? (int)range[0].AsDouble() : 1;
            var max = range.Count > 1 ? (int)range[1].AsDouble() : min;
            list.Add(new AnimalDrop(key.AsString(), Mathf.Max(0, min), Mathf.Max(min, max)));
        }
        return list;
    }

    /// Model paths: the "models" array, or the single "model" when it lists none.
    private static IReadOnlyList<string> ReadModels(Dictionary data) {
        var list = new List<string>();
        if (data.TryGetValue("models", out var v) && v.VariantType == Variant.Type.Array)
            foreach (var entry in v.AsGodotArray()) {
                var path = entry.AsString().Trim();
                if (path.Length > 0) list.Add(path);
            }
        var single = Str(data, "model", string.Empty);
        // "model" is used only when "models" yields no non-blank path.
        if (list.Count == 0 && single.Length > 0) list.Add(single);
        return list;
    }

    /// Reads the "clip_sources" object as a string map.
    private static IReadOnlyDictionary<string, string> ReadClipSources(Dictionary data) {
        var result = new Dictionary<string, string>();
        if (!data.TryGetValue("clip_sources", out var v) || v.VariantType != Variant.Type.Dictionary) return result;
        var dict = v.AsGodotDictionary();
        foreach (var key in dict.Keys)
            result[key.AsString()] = dict[key].AsString();
        return result;
    }

    /// Reads a JSON array as a set of trimmed, lower-case ids.
    private static IReadOnlySet<string> ReadStringSet(Dictionary data, string key) {
        var result = new HashSet<string>();
        if (!data.TryGetValue(key, out var v) || v.VariantType != Variant.Type.Array) return result;
        foreach (var entry in v.AsGodotArray()) {
            // Prey ids are stored trimmed and lower-case, and Hunts compares them with the other
            // species' Id exactly.
            var id = entry.AsString().Trim().ToLowerInvariant();
            if (id.Length > 0) result.Add(id);
        }
        return result;
    }

    /// <summary>
    /// Reads a JSON object {<i>string</i>: <i>string</i>}, keys lower-cased.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ReadStringMap(Dictionary data, string key) {
        var result = new Dictionary<string, string>();
        if (!data.TryGetValue(key, out var v) || v.VariantType != Variant.Type.Dictionary) return result;
        var dict = v.AsGodotDictionary();
        // Role keys are lower-cased here, but Clip looks them up as given, so roles must be asked
        // for in lower case. ClipSources keeps its keys as written.
        foreach (var k in dict.Keys) result[k.AsString().ToLowerInvariant()] = dict[k].AsString();
        return result;
    }

    /// <summary>
    /// Herd size: a number, a [min, max] pair (max capped at 24), or one when missing.
    /// </summary>
    private static (int, int) Group(Dictionary data)
    {
        // A plain number fixes the herd size with no cap, while an array is raised to at least 1
        // and its max capped at 24. For example, [3, 40] gives 3..24.
        if (!data.TryGetValue("group", out var v))
        {
            return (1, 1);
        }
        if (v.VariantType != Variant.Type.Array)
        {
            var n = Mathf.Max(1, (int)v.AsDouble());
            return (n, n);
        }
        var a = v.AsGodotArray();
        var num = Mathf.Max(1, a.Count > 0 ? (int)a[0].AsDouble() : 1);
        var max = Mathf.Max(num, a.Count > 1 ? (int)a[1].AsDouble() : num);
        return (num, Mathf.Min(max, 24));
    }

    /// <summary>
    /// An empty string counts as missing, so the fallback is used.
    /// </summary>
    private static string Str(Dictionary data, string key, string fallback) => data.TryGetValue(key, out var v) && v.AsString().Length > 0 ? v.AsString() : fallback;

    private static bool Bool(Dictionary data, string key, bool fallback) => data.TryGetValue(key, out var v) ? v.AsBool() : fallback;

    private static float Flt(Dictionary data, string key, float fallback) => data.TryGetValue(key, out var v) ? (float)v.AsDouble() : fallback;

    /// <summary>
    /// Reads one element of an array value. A missing key, a non-array or a short array gives the
    /// fallback.
    /// </summary>
    private static float Flt(Dictionary data, string key, float fallback, int index) {
        if (!data.TryGetValue(key, out var v) || v.VariantType != Variant.Type.Array) return fallback;
        var array = v.AsGodotArray();
        return index < array.Count ? (float)array[index].AsDouble() : fallback;
    }

    private static T ParseEnum<T>(Dictionary data, string key, T fallback) where T : struct, Enum {
        // Underscores are dropped and case ignored, so snake_case names in data match PascalCase
        // members. An unparsable value gives the fallback.
        return data.TryGetValue(key, out var v) && Enum.TryParse(v.AsString().Replace("_", string.Empty), true, out T t) ? t : fallback;
    }
}
