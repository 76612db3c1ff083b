/*
 * Reads a JSON world description into a list of continents, each an axis-aligned ellipse with
 * gates, a landing cost, landform numbers and hand-placed signature landforms, and then checks
 * that layout. Parse and Load are the only ways to build an instance, and the private constructor
 * runs ReadJson once. Validate does not throw on a bad layout. It collects problem strings:
 * per-continent costs, bounds and signatures, the islet scatter ranges, a single home, sea gaps
 * between each pair of continents, and whether each continent can be reached through gates from
 * the home. Find and Home both scan the continent list in file order, and Validate uses both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Zalteno.Core.World.Gen;

/// <summary>
/// The authored chain of continents that makes up the world. Each continent
/// carries a Ring number and gates that open the next continent once their item
/// cost is paid; passages only lead outward, never back to a lower ring.
/// </summary>
public sealed class ContinentLayout
{
    /// <summary>
    /// Godot resource path that Load reads the whole file from.
    /// </summary>
    public const string Path = "res://Data/Continents.json";

    /// <summary>
    /// X and Z are world coordinates, because ReadJson adds the continent centre to the gate's "at"
    /// offset; with centre (100, -50) and at [20, 5] the gate sits at (120, -45).
    /// </summary>
    public sealed record Gate(
        float X,
        float Z,
        string Opens,
        IReadOnlyList<ItemCost>? Unlock = null)
    {
        /// <summary>What the gate asks of the party. Every gate costs something;
        /// Validate reports an empty list.</summary>
        public IReadOnlyList<ItemCost> Cost => Unlock ?? Array.Empty<ItemCost>();
    }

    /// <summary>
    /// Validate rejects an empty Item or a Count of zero or less, in both gate and landing costs.
    /// </summary>
    public readonly record struct ItemCost(string Item, int Count);

    /// <summary>
    /// The scatter of small offshore islets: a jittered grid of cells, each holding
    /// an islet by chance, kept clear of the continents' coasts by the margins.
    /// </summary>
    public sealed record OffshoreIsletsSpec(
        float CellSize,
        float Jitter,
        float Chance,
        float RadiusMin,
        float RadiusMax,
        float ClearMargin,
        float CoastMargin);

    /// <summary>
    /// ReadJson strips underscores and ignores case before parsing, so "frozen_lake" matches
    /// FrozenLake; an unknown name makes Enum.Parse throw.
    /// </summary>
    public enum SignatureKind
    {
        Oasis,
        Mesa,
        Caldera,
        FrozenLake,
        StoneHenge,
        Meadow,
        Mire,
        Cirque,
        Canyon,
        Mangrove,
        DeadMarsh,
        Anomaly,
        BituminousSeep,
    }

    /// <summary>
    /// One landform laid by hand. DirX/DirZ is its world bearing as a unit vector.
    /// </summary>
    public sealed record SignatureSpec(
        string Id,
        SignatureKind Kind,
        float X,
        float Z,
        float Radius,
        float Height,
        float RimRadius,
        float DirX = 1f,
        float DirZ = 0f);

    /// <summary>
    /// Validate compares each continent's farthest possible reach against this radius around the
    /// world origin.
    /// </summary>
    public float WorldRadius { get; private set; }
    /// <summary>
    /// Minimum coast-to-coast distance that Validate requires between every pair of continents.
    /// </summary>
    public float MinSeaGap { get; private set; }

    /// <summary>The offshore islet scatter, or null when the file has none.</summary>
    public OffshoreIsletsSpec? OffshoreIslets { get; private set; }

    /// <summary>
    /// Kept in the order of the JSON array, and that order decides which match Find and Home
    /// return.
    /// </summary>
    public IReadOnlyList<Continent> Continents => _continents;
    public sealed class Continent
    {
        /// <summary>
        /// Gates refer to continents by this Id; when two share an Id, Find returns the earlier
        /// one.
        /// </summary>
        public string Id = "";
        public string Name = "";
        /// <summary>
        /// Ring 0 is the home; a gate may open a continent of the same or a higher ring, never a
        /// lower one.
        /// </summary>
        public int Ring = 0;
        public float X = 0.0f;
        public float Z = 0.0f;
        /// <summary>
        /// Semi-axes along world X and Z; NormalizedDistance and RadiusToward divide by them, so a
        /// zero radius gives infinity or NaN there.
        /// </summary>
        public float RadiusX;
        public float RadiusZ;

        /// <summary>
        /// Kept when the entry has no "archetype" key or its value is null.
        /// </summary>
        public string ArchetypeId = "archipelago";

        /// <summary>The preset's land blueprint, resolved by ArchetypeId; null
        /// when no world preset resolves for it.</summary>
        public LandArchetype? Land
        {
            // Resolved again on every read, with nothing cached; Validate reads it once per
            // continent.
            get
            {
                WorldPreset preset;
                return WorldPreset.TryResolve(ArchetypeId, out preset)
                    ? preset.Land
                    : null;
            }
        }


        /// <summary>The main region, and an optional second one (HasSecond).</summary>
        public RegionKind Region;
        /// <summary>
        /// Only meaningful when HasSecond is true, otherwise it keeps the enum's default value.
        /// </summary>
        public RegionKind Second;
        public bool HasSecond = false;
        public float Mix;

        /// <summary>Offsets to this continent's temperature and moisture.</summary>
        public float TempOffset = 0.0f;
        public float MoistOffset = 0.0f;

        public List<Gate> Gates = new();

        /// <summary>Named landform parameters, taken from the numeric entries of
        /// the "landform" object.</summary>
        public Dictionary<string, float> Landform = new();

        public float Relief;

        /// <summary>The landing point, and the unlock cost of the landing monolith
        /// there.</summary>
        public float LandingX = 0.0f;
        public float LandingZ = 0.0f;
        /// <summary>
        /// Empty when the entry has no "landing_unlock"; Validate requires a non-empty, well-formed
        /// cost for every ring above 0.
        /// </summary>
        public List<ItemCost> LandingUnlock = new();
        /// <summary>
        /// Positions are in world space, offset from the centre the same way gates are.
        /// </summary>
        public List<SignatureSpec> Signatures = new();

        /// <summary>Distance of (x, z) from the centre in normalized ellipse
        /// space; 1.0 is the rim itself.</summary>
        public float NormalizedDistance(float x, float z)
        {
            // Dividing each axis by its own radius maps the ellipse onto the unit circle; with
            // radii (200, 100), the point (100, 50) from the centre gives 0.5 and 0.5, a distance
            // of about 0.707.
            float dx = (x - X) / RadiusX;
            float dz = (z - Z) / RadiusZ;
            return MathF.Sqrt(dx * dx + dz * dz);
        }

        public float MeanRadius => 0.5f * (RadiusX + RadiusZ);

        /// <summary>How far from this centre the coast lies in the direction of
        /// (x, z); the smaller radius when the point sits on the centre.</summary>
        public float RadiusToward(float x, float z)
        {
            // The ray from the centre hits the rim at r where (r·ux/RadiusX)² + (r·uz/RadiusZ)² =
            // 1, and the return line solves this for r.
            float dx = x - X;
            float dz = z - Z;
            float length = MathF.Sqrt(dx * dx + dz * dz);
            // Below a millimetre the direction cannot be normalized, so the shorter semi-axis
            // stands in as the cautious answer.
            if (length < 1e-3f)
            {
                return MathF.Min(RadiusX, RadiusZ);
            }
            float ax = dx / length / RadiusX;
            float az = dz / length / RadiusZ;
            // With radii (200, 100), a ray along X gives 200 and a 45° ray gives 1/√(0.003536² +
            // 0.007071²) ≈ 126.5.
            return 1.0f / MathF.Sqrt(ax * ax + az * az);
        }
    }
    /// <summary>
    /// Filled once by ReadJson and not changed afterwards by this class.
    /// </summary>
    private readonly List<Continent> _continents = new();
    private ContinentLayout(string json) { ReadJson(json); }
    public static ContinentLayout Parse(string json) => new ContinentLayout(json);
    public static ContinentLayout Load() => Parse(Godot.FileAccess.GetFileAsString(Path));

    /// <summary>
    /// Linear scan with ordinal string equality; returns null when no Id matches, which Validate
    /// reports as a gate to nowhere.
    /// </summary>
    public Continent? Find(string id)
    {
        foreach (var continent in _continents)
        {
            if (continent.Id == id) return continent;
        }
        return null;
    }

    /// <summary>The first ring-0 continent, the home. Validate reports when there
    /// is not exactly one.</summary>
    public Continent Home
    {
        // Throws when there is no ring-0 continent; Validate reads Home only after counting
        // exactly one.
        get
        {
            foreach (var continent in _continents)
                if (continent.Ring == 0)
                    return continent;
            throw new InvalidOperationException("The layout has no ring 0 continent.");
        }
    }

    private void ReadJson(string json)
    {
        // GetProperty throws KeyNotFoundException on a missing required key and GetSingle throws
        // on a non-number, so a malformed file aborts parsing rather than producing a partial
        // layout.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        WorldRadius = root.GetProperty("world_radius").GetSingle();
        MinSeaGap = root.GetProperty("min_sea_gap").GetSingle();
        // Optional; when the key is present but not an object, OffshoreIslets stays null just as
        // when it is absent.
        if (root.TryGetProperty("offshore_islets", out var islets)
            && islets.ValueKind == JsonValueKind.Object)
        {
            OffshoreIslets = new OffshoreIsletsSpec(
                islets.GetProperty("cell_size").GetSingle(),
                islets.GetProperty("jitter").GetSingle(),
                islets.GetProperty("chance").GetSingle(),
                islets.GetProperty("radius_min").GetSingle(),
                islets.GetProperty("radius_max").GetSingle(),
                islets.GetProperty("clear_margin").GetSingle(),
                islets.GetProperty("coast_margin").GetSingle());
        }
        foreach (var entry in root.GetProperty("continents").EnumerateArray())
        {
            var continent = new Continent
            {
                Id = entry.GetProperty("id").GetString() ?? "",
                Name = entry.GetProperty("name").GetString() ?? "",
                Ring = entry.GetProperty("ring").GetInt32(),
                X = entry.GetProperty("centre")[0].GetSingle(),
                Z = entry.GetProperty("centre")[1].GetSingle(),
                RadiusX = entry.GetProperty("radii")[0].GetSingle(),
                RadiusZ = entry.GetProperty("radii")[1].GetSingle(),
                Region = Enum.Parse<RegionKind>(entry.GetProperty("region").GetString() ?? "", ignoreCase: true),
                Mix = entry.GetProperty("mix").GetSingle(),
                TempOffset = entry.GetProperty("temp_offset").GetSingle(),
                MoistOffset = entry.GetProperty("moist_offset").GetSingle(),
                Relief = entry.GetProperty("relief").GetSingle(),
                LandingX = entry.GetProperty("landing")[0].GetSingle(),
                LandingZ = entry.GetProperty("landing")[1].GetSingle(),
            };
            // GetString returns null for a JSON null, which falls back to the default archetype;
            // any other non-string value throws.
            if (entry.TryGetProperty("archetype", out var archetypeElement))
            {
                continent.ArchetypeId = archetypeElement.GetString() ?? "archipelago";
            }
            // An empty string means no second region.
            string second = entry.GetProperty("second").GetString() ?? "";
            // A non-empty name is parsed ignoring case, and an unknown name throws.
            if (second.Length > 0)
            {
                continent.Second = Enum.Parse<RegionKind>(second, ignoreCase: true);
                continent.HasSecond = true;
            }
            // "gates" is required but may be an empty array.
            foreach (var gateElement in entry.GetProperty("gates").EnumerateArray())
            {
                continent.Gates.Add(new Gate(
                    continent.X + gateElement.GetProperty("at")[0].GetSingle(),
                    continent.Z + gateElement.GetProperty("at")[1].GetSingle(),
                    gateElement.GetProperty("opens").GetString() ?? "",
                    ReadCost(gateElement, "unlock")));
            }
            continent.LandingUnlock = ReadCost(entry, "landing_unlock");
            if (entry.TryGetProperty("landform", out var landform)
                && landform.ValueKind == JsonValueKind.Object)
            {
                // Non-numeric entries are skipped; if a name repeats, the later value overwrites
                // the earlier one.
                foreach (var entryProperty in landform.EnumerateObject())
                {
                    if (entryProperty.Value.ValueKind == JsonValueKind.Number)
                    {
                        continent.Landform[entryProperty.Name] = entryProperty.Value.GetSingle();
                    }
                }
            }
            if (entry.TryGetProperty("signatures", out var signaturesElement)
                && signaturesElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var signature in signaturesElement.EnumerateArray())
                {
                    var kind = Enum.Parse<SignatureKind>(
                        (signature.GetProperty("kind").GetString() ?? "")
                            .Replace("_", "", StringComparison.Ordinal),
                        ignoreCase: true);
                    float radius = signature.GetProperty("radius").GetSingle();
                    // A missing or non-numeric rim_radius defaults to one and a half times the
                    // radius, so radius 40 gives a rim of 60.
                    float rim = signature.TryGetProperty("rim_radius", out var rimElement)
                        && rimElement.ValueKind == JsonValueKind.Number
                        ? rimElement.GetSingle()
                        : radius * 1.5f;
                    float dirX = 1f;
                    float dirZ = 0f;
                    // Only a two-element array is used, and it is scaled to unit length, so [3, 4]
                    // becomes (0.6, 0.8); a near-zero vector keeps the default bearing along +X.
                    if (signature.TryGetProperty("dir", out var dirElement)
                        && dirElement.ValueKind == JsonValueKind.Array
                        && dirElement.GetArrayLength() == 2)
                    {
                        float rawX = dirElement[0].GetSingle();
                        float rawZ = dirElement[1].GetSingle();
                        float length = MathF.Sqrt(rawX * rawX + rawZ * rawZ);
                        if (length > 1e-4f)
                        {
                            dirX = rawX / length;
                            dirZ = rawZ / length;
                        }
                    }
                    continent.Signatures.Add(new SignatureSpec(
                        signature.GetProperty("id").GetString() ?? "",
                        kind,
                        continent.X + signature.GetProperty("at")[0].GetSingle(),
                        continent.Z + signature.GetProperty("at")[1].GetSingle(),
                        radius,
                        signature.GetProperty("height").GetSingle(),
                        rim,
                        dirX,
                        dirZ));
                }
            }
            _continents.Add(continent);
        }
    }

    /// <summary>
    /// Returns an empty list when the key is absent; a present value must be an array, or
    /// EnumerateArray throws.
    /// </summary>
    private static List<ItemCost> ReadCost(JsonElement parent, string key)
    {
        var cost = new List<ItemCost>();
        if (parent.TryGetProperty(key, out var element))
        {
            foreach (var line in element.EnumerateArray())
            {
                cost.Add(new ItemCost(
                    line.GetProperty("item").GetString() ?? "",
                    line.GetProperty("count").GetInt32()));
            }
        }
        return cost;
    }

    /// <summary>
    /// Checks everything and returns every problem found; an empty list means the layout passed.
    /// </summary>
    public List<string> Validate()
    {
        var problems = new List<string>();
        int homes = 0;
        foreach (var continent in _continents)
        {
            if (continent.Ring == 0)
            {
                homes += 1;
            }
            if (continent.Land is null)
            {
                problems.Add($"{continent.Id}: archetype '{continent.ArchetypeId}' is not a world in Data/Worlds");
            }
            // Centre distance from the origin plus the larger semi-axis is a bound that does not
            // depend on orientation; centre (300, 400) with radii (150, 80) reaches 500 + 150 =
            // 650.
            float maxReach = MathF.Sqrt(continent.X * continent.X + continent.Z * continent.Z)
                + MathF.Max(continent.RadiusX, continent.RadiusZ);
            if (maxReach > WorldRadius)
            {
                problems.Add($"{continent.Id}: reaches {maxReach:0} m from the centre, past the world radius {WorldRadius:0}");
            }
            // Every continent past the home needs a landing unlock cost with
            // no empty item and no non-positive count.
            if (continent.Ring > 0
                && (continent.LandingUnlock.Count == 0
                    || continent.LandingUnlock.Any(line => line.Item.Length == 0 || line.Count <= 0)))
            {
                problems.Add($"{continent.Id}: its landing monolith has no unlock cost");
            }
            foreach (var gate in continent.Gates)
            {
                if (gate.Cost.Count == 0 || gate.Cost.Any(line => line.Item.Length == 0 || line.Count <= 0))
                {
                    problems.Add($"{continent.Id}: the gate to '{gate.Opens}' has no unlock cost (or a line with no item or no count)");
                }
                // A gate that opens an unknown continent is reported here and skipped again in the
                // reachability walk.
                var other = Find(gate.Opens);
                if (other is null)
                {
                    problems.Add($"{continent.Id}: a gate opens '{gate.Opens}', which is not a continent");
                }
                else if (other.Ring < continent.Ring)
                {
                    problems.Add($"{continent.Id} (ring {continent.Ring}) opens {other.Id} (ring {other.Ring}): passages must not lead back");
                }
            }
            foreach (var signature in continent.Signatures)
            {
                if (signature.Id.Length == 0)
                {
                    problems.Add($"{continent.Id}: a signature landform has an empty id");
                }
                // A rim radius of zero is allowed; only the radius and height must be positive.
                if (signature.Radius <= 0f || signature.Height <= 0f || signature.RimRadius < 0f)
                {
                    problems.Add($"{continent.Id}: signature '{signature.Id}' has non-positive dimensions");
                }
                float normalized = continent.NormalizedDistance(signature.X, signature.Z);
                // Anything at 92% of the way to the rim or beyond is rejected, leaving a band of
                // land between the landform and the coast.
                if (normalized >= 0.92f)
                {
                    problems.Add($"{continent.Id}: signature '{signature.Id}' sits too close to or outside the coast (normalized distance {normalized:0.00})");
                }
            }
        }
        // Jitter is capped at 0.45 and chance at 1, the larger islet radius may not be below the
        // smaller, and the coast margin may not be below the clear margin.
        if (OffshoreIslets is { } islets
            && (islets.CellSize <= 0f || islets.Jitter < 0f || islets.Jitter > 0.45f
                || islets.Chance < 0f || islets.Chance > 1f
                || islets.RadiusMin <= 0f || islets.RadiusMax < islets.RadiusMin
                || islets.ClearMargin < 0f || islets.CoastMargin < islets.ClearMargin))
        {
            problems.Add("offshore_islets: invalid scatter dimensions or margins");
        }
        if (homes != 1)
        {
            problems.Add($"expected exactly one ring 0 continent, found {homes}");
        }
        // Every pair of coasts must keep at least the minimum sea gap.
        for (int a = 0; a < _continents.Count; a++)
        {
            for (int b = a + 1; b < _continents.Count; b++)
            {
                var first = _continents[a];
                var second = _continents[b];
                float dx = second.X - first.X;
                float dz = second.Z - first.Z;
                // Centre distance minus each coast's reach toward the other: A at (0, 0) with
                // radii (200, 100) and B at (500, 0) with radii (100, 100) leave 500 − 200 − 100 =
                // 200 m, and overlapping coasts give a negative gap.
                float gap = MathF.Sqrt(dx * dx + dz * dz)
                    - first.RadiusToward(second.X, second.Z)
                    - second.RadiusToward(first.X, first.Z);
                if (gap < MinSeaGap)
                {
                    problems.Add($"{first.Id} and {second.Id}: {gap:0} m of sea between them, the layout asks for {MinSeaGap:0}");
                }
            }
        }
        // Every continent is reachable through gates from the ring 0 home.
        var reachable = new HashSet<string>();
        // Breadth-first walk from the home; when there is no single home it is skipped, the set
        // stays empty, and every continent is then reported as unreachable.
        if (homes == 1)
        {
            var frontier = new Queue<Continent>();
            frontier.Enqueue(Home);
            reachable.Add(Home.Id);
            while (frontier.Count > 0)
            {
                var current = frontier.Dequeue();
                foreach (var gate in current.Gates)
                {
                    var other = Find(gate.Opens);
                    // HashSet.Add returns false for an Id already seen, so gate cycles and gates
                    // converging on one continent enqueue it only once.
                    if (other is not null && reachable.Add(other.Id))
                    {
                        frontier.Enqueue(other);
                    }
                }
            }
        }
        foreach (var continent in _continents)
        {
            // Checked by Id, so continents that share an Id share the result.
            if (!reachable.Contains(continent.Id))
            {
                problems.Add($"{continent.Id}: no chain of gates from home reaches it");
            }
        }
        return problems;
    }
}
