using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Godot.Collections;
using Zalteno.Core.Items;
using static Zalteno.Core.World.Gen.BiomeTable;
using static Zalteno.Core.World.Gen.Frontier;

namespace Zalteno.Core.World.Deposits;

/// <summary>One kind of node in the game: what it looks like, how tough it is, what it
/// takes, where it sits, what it yields. Immutable, data-driven, loaded once.</summary>
public sealed class DepositKind
{
    /// <summary>The pick a player needs for the given tool tier.</summary>
    public static string PickFor(int tier) => tier switch
    {
        <= 1 => "a flint pick",
        2 => "a copper pick", 3 => "an iron pick",
        _ => "an obsidian pick",
    };

    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Item { get; init; }
    public int ToolTier { get; init; } = 1;

    public Ring MinRing { get; init; }
    /// <summary>The lowest ring when the cell lies in a named continent.</summary>
    public Ring ContinentMinRing { get; init; }
    public Ring MaxRing { get; init; } = Ring.OuterReaches;
    /// <summary>Continent names the deposit may sit in. Empty = anywhere.</summary>
    public IReadOnlySet<string> Continents { get; init; } = new HashSet<string>();
    /// <summary>Relative richness among kinds that compete for one cell.</summary>
    public float Weight { get; init; } = 1f;
    /// <summary>Empty means any biome.</summary>
    public IReadOnlySet<Biome> Biomes { get; init; } = new HashSet<Biome>();
    /// <summary>
    /// The default never filters anything out.
    /// </summary>
    public float MaxHeight { get; init; } = float.MaxValue;
    public float MinSlope { get; init; }

    /// <summary>Pick damage to break the deposit.</summary>
    public float Health { get; init; } = 100f;
    public MaterialKind Material { get; init; } = MaterialKind.Ore;
    /// <summary>Items the deposit yields.</summary>
    public int Yield { get; init; } = 6;

    public Color Rock { get; init; } = new("6e6e6e");
    public Color Vein { get; init; } = new("b0b0b0");
    /// <summary>How much of the rock the vein covers — the difference between flecks and a blanket.</summary>
    public float VeinAmount { get; init; } = 0.3f;
    public float VeinMetal { get; init; }
    public float VeinRoughness { get; init; } = 0.6f;

    /// <summary>Scale of the outcrop; a larger one may be struck from further away.</summary>
    public float Size { get; init; } = 1f;

    /// <summary>
    /// A null continent checks MinRing, and a named one checks ContinentMinRing. A kind that lists
    /// continents never fits a cell outside every continent.
    /// </summary>
    public bool Fits(Ring ring, Biome biome, float height, float slope, string continent = null)
        => ring >= (continent == null ? MinRing : ContinentMinRing) &&
           ring <= MaxRing &&
           (Continents.Count == 0 || (continent != null && Continents.Contains(continent))) &&
           (Biomes.Count == 0 || Biomes.Contains(biome)) &&
           height <= MaxHeight &&
           slope >= MinSlope;

    public static DepositKind FromDictionary(Dictionary data, string fallbackId)
    {
        // The fallback id is the file stem.
        string id = Str(data, "id", fallbackId);
        string item = Str(data, "item", string.Empty);
        // A kind without an item returns null, and Load leaves it out.
        if (item.Length == 0)
        {
            GD.PrintErr($"DepositDatabase: deposit '{id}' names no item; skipping it.");
            return null;
        }

        var biomes = new HashSet<Biome>();
        if (data.TryGetValue("biomes", out Variant b) && b.VariantType == Variant.Type.Array)
        {
            foreach (Variant entry in b.AsGodotArray())
            {
                // Biome names match without regard to case. Unknown names are logged and dropped,
                // so if every listed biome is unknown the set is empty and any biome fits.
                if (Enum.TryParse(entry.AsString(), true, out Biome biome)) biomes.Add(biome);
                else GD.PrintErr($"DepositDatabase: deposit '{id}' names an unknown biome '{entry.AsString()}'.");
            }
        }

        // Continent names compare without regard to case. Empty entries are skipped.
        var continents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (data.TryGetValue("continents", out Variant ct) && ct.VariantType == Variant.Type.Array)
            foreach (Variant entry in ct.AsGodotArray())
                if (entry.AsString().Length > 0) continents.Add(entry.AsString());

        // The float is truncated before clamping to 0..3, so 1.9 becomes ring 1.
        Ring minRing = (Ring)Mathf.Clamp((int)Flt(data, "min_ring", 0f), 0, 3);
        // Clamped fields keep their limits: health at least 1, yield at least 1, weight at least
        // 0, size 0.3–3, vein values 0–1.
        return new DepositKind
        {
            Id = id,
            Name = Str(data, "name", id),
            Item = item,
            ToolTier = Mathf.Max(1, (int)Flt(data, "tool_tier", 1f)),
            MinRing = minRing,
            ContinentMinRing = (Ring)Mathf.Clamp((int)Flt(data, "continent_min_ring", (int)minRing), 0, 3),
            Continents = continents,
            MaxRing = (Ring)Mathf.Clamp((int)Flt(data, "max_ring", 3f), 0, 3),
            Weight = Mathf.Max(0f, Flt(data, "weight", 1f)),
            Biomes = biomes,
            MaxHeight = Flt(data, "max_height", float.MaxValue),
            MinSlope = Flt(data, "min_slope", 0f),
            Health = Mathf.Max(1f, Flt(data, "health", 100f)),
            Material = Enum.TryParse(Str(data, "material", "ore"), true, out MaterialKind material)
                ? material : MaterialKind.Ore,
            Yield = Mathf.Max(1, (int)Flt(data, "yield", 6f)),
            Rock = new Color(Str(data, "rock", "6e6e6e")),
            Vein = new Color(Str(data, "vein", "b0b0b0")),
            VeinAmount = Mathf.Clamp(Flt(data, "vein_amount", 0.3f), 0f, 1f),
            VeinMetal = Mathf.Clamp(Flt(data, "vein_metal", 0f), 0f, 1f),
            VeinRoughness = Mathf.Clamp(Flt(data, "vein_roughness", 0.6f), 0f, 1f),
            Size = Mathf.Clamp(Flt(data, "size", 1f), 0.3f, 3f),
        };
    }

    /// <summary>
    /// An empty string counts as absent and gives the fallback.
    /// </summary>
    static string Str(Dictionary data, string key, string fallback)
        => data.TryGetValue(key, out Variant v) && v.AsString().Length > 0 ? v.AsString() : fallback;

    static float Flt(Dictionary data, string key, float fallback)
        => data.TryGetValue(key, out Variant v) ? (float)v.AsDouble() : fallback;
}

/// <summary>The ordered list of deposit kinds, loaded from <c>Data/Deposits/*.json</c>.
/// Each file's stem is its id and fills in deficient fields, so a file may be nothing
/// but <c>{"item": "Coal"}</c>.</summary>
public static class DepositDatabase
{
    public const string Folder = "res://Data/Deposits";

    static List<DepositKind> _kinds;

    /// <summary>
    /// The kinds are read on first access and kept until Reload.
    /// </summary>
    public static IReadOnlyList<DepositKind> All => _kinds ??= Load();

    /// <summary>
    /// An index outside the list gives null.
    /// </summary>
    public static DepositKind At(int index)
        => index >= 0 && index < All.Count ? All[index] : null;

    /// <summary>
    /// If several kinds share an id, this returns the first one in sorted order.
    /// </summary>
    public static DepositKind Get(string id) => All.FirstOrDefault(k => k.Id == id);

    /// <summary>Forces a re-read on the next access — for development, not a hot path.</summary>
    public static void Reload() => _kinds = null;

    static List<DepositKind> Load()
    {
        var list = new List<DepositKind>();
        if (!DirAccess.DirExistsAbsolute(Folder))
        {
            GD.PrintErr($"DepositDatabase: {Folder} does not exist; the world will have no ore.");
            return list;
        }

        foreach (string file in DirAccess.GetFilesAt(Folder))
        {
            // ".remap" is 6 characters. Stripping it leaves the ".json" name that the file is read
            // under.
            string name = file.EndsWith(".remap") ? file[..^6] : file; // Exported builds store .json.remap.
            if (!name.EndsWith(".json")) continue;

            Variant parsed = Json.ParseString(FileAccess.GetFileAsString($"{Folder}/{name}"));
            if (parsed.VariantType != Variant.Type.Dictionary)
            {
                GD.PrintErr($"DepositDatabase: {name} is not a JSON object; skipping it.");
                continue;
            }

            // name[..^5] drops ".json" to get the stem.
            DepositKind kind = DepositKind.FromDictionary(parsed.AsGodotDictionary(), name[..^5]);
            if (kind is not null) list.Add(kind);
        }

        // Indexes used by At follow this ordinal order, not the order the directory lists its
        // files.
        list.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id)); // Stable across filesystems.
        GD.Print($"[deposits] {list.Count} deposit kinds from {Folder}");
        return list;
    }
}
