using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.World.Life
{
    /// <summary>One kind of animal, as described by database/animals.json.</summary>
    public sealed class AnimalSpecies
    {
        public required string Id { get; init; }

        public string Name { get; init; } = string.Empty;

        /// <summary>
        /// The files that make this animal, in the order you would like to see them. The first one is the fallback.
        /// Kept in a list so that "model" alone and "models" together can say the same thing.
        /// </summary>
        public IReadOnlyList<string> ModelPaths { get; init; } = System.Array.Empty<string>();
        /// <summary>
        /// Empty string when no model is listed.
        /// </summary>
        public string ModelPath => ModelPaths.Count > 0 ? ModelPaths[0] : string.Empty;

        /// <summary>1.0 keeps whatever size the model files author their own characters at.</summary>
        public float Scale { get; init; } = 1f;

        public Temperament Temperament { get; init; }

        /// <summary>This many points if it lands.</summary>
        public float Damage { get; init; }

        /// <summary>How close before it tries to.</summary>
        public float AttackRange { get; init; } = 2f;

        /// <summary>Seconds between blows. It will not go faster than this however often you ask it to try.</summary>
        public float AttackCooldown { get; init; } = 1.5f;

        /// <summary>How hard a blow from this kind knocks something loose. 0 for the ones which do not bite.</summary>
        public float Knockback { get; init; } = 3f;

        /// <summary>
        /// How heavy it is, in kilograms. What it knocks out of things and how.
        /// Everything else in the body follows from this — see <see cref="Knockback"/>.
        /// </summary>
        public float Mass { get; init; } = 60f;

        public float WalkSpeed { get; init; } = 1.2f;

        public float RunSpeed { get; init; } = 6f;

        public float TurnRate { get; init; } = 4f;

        /// <summary>How many seconds it can run flat out before it slows to a walk.</summary>
        public float Endurance { get; init; } = 20f;

        /// <summary>Where the animal starts to move when it notices something.</summary>
        public float FleeRange { get; init; }

        public float AggroRange { get; init; }

        /// <summary>Past this it has no reason to be there any more. It turns round and goes home.</summary>
        public float LoseInterestRange { get; init; } = 45f;

        /// <summary>
        /// How far it can see at all. Scaled down by the light, so a deer declines to step out of the trees until the sun is well up.
        /// The fraction comes from its model file.
        /// </summary>
        public float SightRange { get; init; } = 30f;

        /// <summary>
        /// The width of its forward cone, in degrees.
        /// </summary>
        public float SightFov { get; init; } = 200f;

        /// <summary>
        /// How well it hears. Scales how far away a thing may be, per kind of sound.
        /// The fraction comes from its model file.
        /// </summary>
        public float Hearing { get; init; } = 1f;

        /// <summary>Wind permitting. It will not out-walk a bad wind.</summary>
        public float SmellRange { get; init; } = 20f;

        /// <summary>
        /// How much better it sees in the dark, 0 to 1. The fraction comes from its model file.
        /// A wolf's is close to 1, and that is what makes it dangerous at night and not at noon.
        /// </summary>
        public float NightVision { get; init; } = 0.4f;

        /// <summary>Species ids it is able to eat. What it goes after when it is hungry.</summary>
        public IReadOnlySet<string> Prey { get; init; } = new HashSet<string>();

        /// <summary>
        /// How long a full belly is. What a wolf does with what it caught, and why it is still out again howling that night.
        /// </summary>
        public float SatedSeconds { get; init; } = 600f;

        /// <summary>Out to this far it tells the rest of its kind.</summary>
        public float CallRadius { get; init; }

        /// <summary>
        /// Comes apart in the middle of the day. Taken from the model file — the
        /// world does not decide which animals are made of flesh.
        /// </summary>
        public bool SunVulnerable { get; init; }

        /// <summary>True if it puts clothes on.</summary>
        public bool Dressed { get; init; }

        /// <summary>Bare skin only. The hands excepted. How grubby it is.</summary>
        public float Grime { get; init; }

        public string Voice { get; init; } = string.Empty;

        public float MaxHealth { get; init; } = 30f;

        /// <summary>This many drop out when one of this kind dies.</summary>
        public IReadOnlyList<AnimalDrop> Drops { get; init; } = System.Array.Empty<AnimalDrop>();

        /// <summary>Smallest herd of this kind to appear.</summary>
        public int GroupMin { get; init; } = 1;

        /// <summary>Biggest.</summary>
        public int GroupMax { get; init; } = 1;

        /// <summary>0 keeps it out of the world.</summary>
        public float Density { get; init; } = 1f;

        public float[] BiomeWeights { get; init; } = new float[15];

        public float RespawnDays { get; init; } = 3f;

        /// <summary>
        /// The ground this animal's body is pressed against, and no further.
        /// </summary>
        public float BodyRadius { get; init; } = 0.4f;

        public float BodyHeight { get; init; } = 0.9f;

        /// <summary>
        /// Whether it stands on two legs. Taken from "stance" if the entry gives one,
        /// otherwise decided from its proportions.
        /// </summary>
        public bool Upright { get; init; }

        /// <summary>State to clip name, from the model file.</summary>
        public IReadOnlyDictionary<string, string> Clips { get; init; } = new Dictionary<string, string>();

        /// <summary>
        /// Which of the model's files each clip it plays actually lives in. A model
        /// with no animation at all in its base file keeps them in a companion one,
        /// and every clip this is not told about is played from the base file —
        /// which is what it was before this existed.
        /// </summary>
        public IReadOnlyDictionary<string, string> ClipSources { get; init; } = new Dictionary<string, string>();

        /// <summary>
        /// Clip names used when the file gives none for a role. Clip() throws on a role that is not
        /// in this table and not in Clips.
        /// </summary>
        static readonly Dictionary<string, string> DefaultClips = new()
        {
            ["idle"] = "Idle",
            ["idle_alt"] = "Idle_2",
            ["graze"] = "Eating",
            ["walk"] = "Walk",
            ["run"] = "Gallop",
            ["attack"] = "Attack",
            ["hurt"] = "Idle_HitReact1",
            ["death"] = "Death"
        };

        /// <summary>
        /// A placeholder with every other field at its default.
        /// </summary>
        public static readonly AnimalSpecies Unknown = new() { Id = "unknown", Name = "Creature" };

        /// <summary>
        /// The biome value is used directly as an index into a 15-slot array.
        /// </summary>
        public float WeightIn(BiomeTable.Biome biome) => BiomeWeights[(int)biome];

        /// <summary>
        /// Falls back to the id when Name is empty.
        /// </summary>
        public string DisplayName => Name.Length > 0 ? Name : Id;

        /// <summary>
        /// How near it may stand to another animal: the two bodies, plus half a metre.
        /// </summary>
        public static float MinimumGap(AnimalSpecies a, AnimalSpecies b) => TouchDistance(a, b) + 0.5f;

        /// <summary>Whether this one is able to be eaten by that one.</summary>
        public bool Hunts(AnimalSpecies other) => Prey.Count > 0 && Prey.Contains(other.Id);

        /// <summary>
        /// Whether this one will run from that one without being asked to.
        /// </summary>
        public bool Fears(AnimalSpecies other) =>
            Temperament == Temperament.Skittish && other.IsHunter && other != this;

        /// <summary>
        /// An aggressive kind with no aggro range is not treated as a hunter.
        /// </summary>
        public bool IsHunter => Temperament == Temperament.Aggressive && AggroRange > 0f;

        /// <summary>How far apart two bodies are when they touch.</summary>
        public static float TouchDistance(AnimalSpecies a, AnimalSpecies b) => a.BodyRadius + b.BodyRadius;

        /// <summary>Its clip for that state, the file's name if it has one, ours if not.</summary>
        public string Clip(string role)
            => Clips.TryGetValue(role, out string? name) ? name : DefaultClips[role];

        /// <summary>
        /// Builds a species from one database entry. Keys that are missing fall back to defaults,
        /// and most numbers are clamped into a usable range, so a sparse or odd entry still loads.
        /// The id falls back to fallbackId when the entry has no non-empty "id".
        /// </summary>
        public static AnimalSpecies FromDictionary(Godot.Collections.Dictionary data, string fallbackId)
        {
            string id = Str(data, "id", fallbackId);
            var (groupMin, groupMax) = Group(data);

            // The temperament text is matched ignoring case and underscores, so "Very_Shy" is read
            // as "veryshy". Unknown words become Passive.
            Temperament temperament = ParseEnum(data, "temperament", Temperament.Passive);
            float fleeRange = Mathf.Max(0f, Flt(data, "flee_range", 0f));
            float aggroRange = Mathf.Max(0f, Flt(data, "aggro_range", 0f));

            // The three old keys become defaults. An explicit "sight_range" in the model file overrides this
            // inside AnimalDatabase, where the model is read.
            bool hunter = temperament == Temperament.Aggressive;
            // The default sight reaches 1.4 times the larger of the two ranges, and never less
            // than 24. For example, an aggro range of 30 gives 42, while a flee range of 10 gives
            // 24.
            float sightRange = Mathf.Max(24f, Mathf.Max(fleeRange, aggroRange) * 1.4f);
            // Hunters look in a narrower cone and skittish animals in a wider one.
            float sightFov = hunter ? 180f : temperament == Temperament.Skittish ? 300f : 240f;

            // Read here rather than in AnimalDatabase, because both of these are used by code that only
            // has a species to hand — the balance pane and whatever else asks "how near may these stand" about an entry it
            // has never spawned. Entry 0 and entry 1 are the radius and the height, 0.4/0.9 given only as a fallback.
            float bodyRadius = Mathf.Clamp(Flt(data, "body", 0.4f, 0), 0.1f, 3f);
            // Both values are clamped even when they are only the fallback, so a broken "body"
            // array cannot produce a zero-size collider.
            float bodyHeight = Mathf.Clamp(Flt(data, "body", 0.9f, 1), 0.2f, 6f);

            // An explicit word is allowed to overrule the numbers, because the body
            // it describes may not be anywhere near what that body is in evidence.
            string posture = Str(data, "stance", string.Empty).ToLowerInvariant();
            // With no stance given, a body at least 3.5 times as tall as its radius counts as
            // upright. For example, 0.25 by 0.9 is upright, and 0.4 by 0.9 is not.
            bool upright = posture.Length > 0
                ? posture is "upright" or "biped" or "bipedal" or "humanoid"
                : bodyHeight >= bodyRadius * 3.5f;

            // The "knockback" default grows with damage. For example, a damage of 10 gives 1.5 +
            // 1.5 = 3. The mass default scales with the radius squared times the height. For
            // example, a body of 0.8 by 0.9 gives 60 × 4 = 240 kg.
            return new AnimalSpecies
            {
                Id = id,
                Name = Str(data, "name", id),
                ModelPaths = ReadModels(data),
                Scale = Mathf.Max(0.001f, Flt(data, "scale", 1f)),
                Temperament = temperament,
                MaxHealth = Mathf.Max(1f, Flt(data, "health", 30f)),
                Damage = Mathf.Max(0f, Flt(data, "damage", 0f)),
                AttackRange = Mathf.Max(0.2f, Flt(data, "attack_range", 2f)),
                AttackCooldown = Mathf.Max(0.1f, Flt(data, "attack_cooldown", 1.5f)),
                Knockback = Mathf.Max(0f, Flt(data, "knockback", 1.5f + Flt(data, "damage", 0f) * 0.15f)),
                // Kilograms, and if the database does not say, scaled from its body against a
                // 0.4 by 0.9 body of 60 kilograms.
                Mass = Mathf.Clamp(Flt(data, "mass", 60f * Mathf.Pow(Flt(data, "body", 0.4f, 0) / 0.4f, 2f)
                    * (Flt(data, "body", 0.9f, 1) / 0.9f)), 1f, 5000f),
                WalkSpeed = Mathf.Max(0.05f, Flt(data, "walk_speed", 1.2f)),
                RunSpeed = Mathf.Max(0.1f, Flt(data, "run_speed", 6f)),
                TurnRate = Mathf.Max(0.1f, Flt(data, "turn_rate", 4f)),
                Endurance = Mathf.Max(0f, Flt(data, "endurance", 20f)),
                FleeRange = fleeRange,
                AggroRange = aggroRange,
                LoseInterestRange = Mathf.Max(5f, Flt(data, "lose_interest_range", 45f)),
                SightRange = Mathf.Clamp(Flt(data, "sight_range", sightRange), 2f, 200f),
                SightFov = Mathf.Clamp(Flt(data, "sight_fov", sightFov), 10f, 360f),
                Hearing = Mathf.Clamp(Flt(data, "hearing", 1f), 0f, 4f),
                SmellRange = Mathf.Clamp(Flt(data, "smell_range", hunter ? 30f : 20f), 0f, 200f),
                NightVision = Mathf.Clamp(Flt(data, "night_vision", 0.4f), 0.05f, 1f),
                Prey = ReadStringSet(data, "prey"),
                SatedSeconds = Mathf.Max(0f, Flt(data, "sated_seconds", 600f)),
                CallRadius = Mathf.Max(0f, Flt(data, "call_radius", 0f)),
                SunVulnerable = Bool(data, "sun_vulnerable", false),
                Dressed = Bool(data, "dressed", false),
                Grime = Mathf.Clamp(Flt(data, "grime", 0f), 0f, 1f),
                Voice = Str(data, "voice", string.Empty),
                GroupMin = groupMin,
                GroupMax = groupMax,
                Density = Mathf.Max(0f, Flt(data, "density", 1f)),
                BiomeWeights = ReadBiomes(data, id),
                RespawnDays = Mathf.Max(0f, Flt(data, "respawn_days", 3f)),
                BodyRadius = bodyRadius,
                BodyHeight = bodyHeight,
                Upright = upright,
                Clips = ReadStringMap(data, "clips"),
                ClipSources = ReadClipSources(data),
                Drops = ReadDrops(data)
            };
        }

        /// <summary>
        /// Biomes the entry does not name stay at weight 0. Names are matched ignoring case. An
        /// unknown name is reported and skipped rather than failing the whole entry.
        /// </summary>
        static float[] ReadBiomes(Godot.Collections.Dictionary data, string id)
        {
            var weights = new float[15];
            if (!data.TryGetValue("biomes", out var value) || value.VariantType != Godot.Variant.Type.Dictionary)
                return weights;

            Godot.Collections.Dictionary dict = value.AsGodotDictionary();
            foreach (Godot.Variant key in dict.Keys)
            {
                string name = key.AsString();
                if (!Enum.TryParse(name, true, out BiomeTable.Biome biome))
                {
                    Godot.GD.PrintErr($"AnimalDatabase: '{id}' asks for biome '{name}', which does not exist.");
                    continue;
                }
                // Weights are clamped to the range 0 to 8.
                weights[(int)biome] = Mathf.Clamp((float)dict[key].AsDouble(), 0f, 8f);
            }
            return weights;
        }

        static IReadOnlyList<AnimalDrop> ReadDrops(Godot.Collections.Dictionary data)
        {
            if (!data.TryGetValue("drops", out var value) || value.VariantType != Godot.Variant.Type.Dictionary)
                return Array.Empty<AnimalDrop>();

            var drops = new List<AnimalDrop>();
            Godot.Collections.Dictionary dict = value.AsGodotDictionary();
            foreach (Godot.Variant key in dict.Keys)
            {
                // Each drop is a [min, max] pair. With no numbers it gives 1, and with one number
                // min equals max. Max is raised to at least the raw min.
                Godot.Collections.Array pair = dict[key].AsGodotArray();
                int min = pair.Count > 0 ? (int)pair[0].AsDouble() : 1;
                int max = pair.Count > 1 ? (int)pair[1].AsDouble() : min;
                drops.Add(new AnimalDrop(key.AsString(), Mathf.Max(0, min), Mathf.Max(min, max)));
            }
            return drops;
        }

        /// <summary>"model" or "models", whichever is there, as a list.</summary>
        static IReadOnlyList<string> ReadModels(Godot.Collections.Dictionary data)
        {
            var paths = new List<string>();
            // A non-empty "models" list wins. "model" is only used when that list yields no usable
            // path.
            if (data.TryGetValue("models", out var value) && value.VariantType == Godot.Variant.Type.Array)
            {
                foreach (Godot.Variant item in value.AsGodotArray())
                {
                    string path = item.AsString().Trim();
                    if (path.Length > 0)
                        paths.Add(path);
                }
            }

            string single = Str(data, "model", string.Empty);
            if (paths.Count == 0 && single.Length > 0)
                paths.Add(single);
            return paths;
        }

        static IReadOnlyDictionary<string, string> ReadClipSources(Godot.Collections.Dictionary data)
        {
            var sources = new Dictionary<string, string>();
            if (!data.TryGetValue("clip_sources", out var value) || value.VariantType != Godot.Variant.Type.Dictionary)
                return sources;

            Godot.Collections.Dictionary dict = value.AsGodotDictionary();
            foreach (Godot.Variant key in dict.Keys)
                sources[key.AsString()] = dict[key].AsString();
            return sources;
        }

        static IReadOnlySet<string> ReadStringSet(Godot.Collections.Dictionary data, string key)
        {
            var set = new HashSet<string>();
            if (!data.TryGetValue(key, out var value) || value.VariantType != Godot.Variant.Type.Array)
                return set;

            foreach (Godot.Variant item in value.AsGodotArray())
            {
                // Prey ids are lowercased and trimmed, so they only match species ids that are
                // themselves lowercase.
                string s = item.AsString().Trim().ToLowerInvariant();
                if (s.Length > 0)
                    set.Add(s);
            }
            return set;
        }

        static IReadOnlyDictionary<string, string> ReadStringMap(Godot.Collections.Dictionary data, string key)
        {
            var map = new Dictionary<string, string>();
            if (!data.TryGetValue(key, out var value) || value.VariantType != Godot.Variant.Type.Dictionary)
                return map;

            Godot.Collections.Dictionary dict = value.AsGodotDictionary();
            foreach (Godot.Variant k in dict.Keys)
                map[k.AsString().ToLowerInvariant()] = dict[k].AsString();
            return map;
        }

        static (int Min, int Max) Group(Godot.Collections.Dictionary data)
        {
            // "group" may be a single number or a [min, max] pair. Both are at least 1, and max is
            // capped at 24 while min is not. For example, [30, 40] gives (30, 24).
            if (!data.TryGetValue("group", out var value))
                return (1, 1);

            if (value.VariantType != Godot.Variant.Type.Array)
            {
                int single = Mathf.Max(1, (int)value.AsDouble());
                return (single, single);
            }

            Godot.Collections.Array arr = value.AsGodotArray();
            int min = Mathf.Max(1, arr.Count > 0 ? (int)arr[0].AsDouble() : 1);
            int max = Mathf.Max(min, arr.Count > 1 ? (int)arr[1].AsDouble() : min);
            return (min, Mathf.Min(max, 24));
        }

        static string Str(Godot.Collections.Dictionary d, string key, string fallback)
            => d.TryGetValue(key, out var v) && v.AsString().Length > 0 ? v.AsString() : fallback;

        static bool Bool(Godot.Collections.Dictionary d, string key, bool fallback)
            => d.TryGetValue(key, out var v) ? v.AsBool() : fallback;

        static float Flt(Godot.Collections.Dictionary d, string key, float fallback)
            => d.TryGetValue(key, out var v) ? (float)v.AsDouble() : fallback;

        static float Flt(Godot.Collections.Dictionary d, string key, float fallback, int index)
        {
            if (!d.TryGetValue(key, out var v) || v.VariantType != Godot.Variant.Type.Array)
                return fallback;
            Godot.Collections.Array arr = v.AsGodotArray();
            // Reads one slot of an array value. A missing key, a non-array value or a short array
            // gives the fallback.
            return index < arr.Count ? (float)arr[index].AsDouble() : fallback;
        }

        static T ParseEnum<T>(Godot.Collections.Dictionary d, string key, T fallback) where T : struct, Enum
            => d.TryGetValue(key, out var v) && Enum.TryParse(v.AsString().Replace("_", string.Empty), true, out T value)
                ? value
                : fallback;
    }
}
