using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Frontier;

namespace Zalteno.Core.World.Deposits;

/// <summary>One kind of ore deposit, read from the authoring deposits: which mineral item it yields, how
/// much of which tool it needs, where in the world it grows, and how its rock looks (Design/Data.md).
/// Deposits are data: adding one is a JSON file in Data/Deposits, not code and not a scene.</summary>
public sealed class DepositKind
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    /// <summary>The item id of the mineral this rock yields.</summary>
    public required string Item { get; init; }
    /// <summary>The lowest pick tier that can mine this rock. A hand cannot mine any rock at all.</summary>
    public int ToolTier { get; init; } = 1;

    /// <summary>How far from the Home Ground this rock turns up (Design/World.md: further out, richer ore).</summary>
    public Ring MinRing { get; init; }
    public Ring MaxRing { get; init; } = Ring.OuterReaches;
    /// <summary>How common this kind is where its vein is - its place in the reveal ratio.</summary>
    public float Weight { get; init; } = 1;
    /// <summary>Surface-cell classes (BiomeTable) that grow the rock. Empty = anywhere.</summary>
    public IReadOnlySet<BiomeTable.Biome> Biomes { get; init; } = new HashSet<BiomeTable.Biome>();
    /// <summary>Highest above Sea level the rock grows (metres).</summary>
    public float MaxHeight { get; init; } = float.MaxValue;
    /// <summary>The smallest slope value it grows on (0..1).</summary>
    public float MinSlope { get; init; }

    /// <summary>How much work it takes to break the rock.</summary>
    public float Health { get; init; } = 100;
    /// <summary>Units of its mineral one rock holds.</summary>
    public int Yield { get; init; } = 6;

    /// <summary>The rock's colour and its vein's colour.</summary>
    public Color Rock { get; init; } = new("6e6e6e");
    public Color Vein { get; init; } = new("b0b0b0");
    /// <summary>The vein mask's contrast: how much of the rock is vein (0..1).</summary>
    public float VeinAmount { get; init; } = 0.3f;
    /// <summary>How metallic the vein is (0..1).</summary>
    public float VeinMetal { get; init; }
    /// <summary>How rough the vein is (0..1).</summary>
    public float VeinRoughness { get; init; } = 0.6f;
    /// <summary>How big a lump this rock is (0.3..3).</summary>
    public float Size { get; init; } = 1;

    /// <summary>The name of the pick for the given tier: 1 (or lower) flint, 2 copper, 3 iron, anything higher obsidian.</summary>
    public static string PickFor(int tier) => tier switch
    {
        <= 1 => "a flint pick",
        2 => "a copper pick",
        3 => "an iron pick",
        _ => "an obsidian pick",
    };

    /// <summary>Whether this kind grows at a surface cell: the right ring, over a suitable biome classification,
    /// within the height band, on slope no lower than asked.</summary>
    public bool Fits(Ring ring, BiomeTable.Biome biome, float height, float slope)
        => ring >= MinRing && ring <= MaxRing
            && (Biomes.Count == 0 || Biomes.Contains(biome))
            && height - 0f <= MaxHeight
            && slope >= MinSlope;

    /// <summary>Parses one deposit file's object into a kind; the file id is the fallback.</summary>
    public static DepositKind? FromDictionary(Godot.Collections.Dictionary data, string fallbackId)
    {
        string id = Str(data, "id", fallbackId);
        string item = Str(data, "item", "");
        // Without an item the rock would yield nothing, so the whole kind is dropped, not loaded
        // with an empty item.
        if (item.Length == 0)
        {
            GD.PrintErr($"DepositDatabase: deposit '{id}' names no item; skipping it.");
            return null;
        }
        var biomes = new HashSet<BiomeTable.Biome>();
        if (data.TryGetValue("biomes", out var list) && list.VariantType == Variant.Type.Array)
            foreach (var b in list.AsGodotArray())
                if (System.Enum.TryParse(b.AsString(), ignoreCase: true, out BiomeTable.Biome biome)) biomes.Add(biome);
                else GD.PrintErr($"DepositDatabase: deposit '{id}' names an unknown biome '{b.AsString()}'.");

        return new DepositKind
        {
            Id = id,
            Name = Str(data, "name", id),
            Item = item,
            ToolTier = Mathf.Max(1, (int)Flt(data, "tool_tier", 1)),
            MinRing = (Ring)Mathf.Clamp((int)Flt(data, "min_ring", 0), 0, 3),
            MaxRing = (Ring)Mathf.Clamp((int)Flt(data, "max_ring", 3), 0, 3),
            Weight = Mathf.Max(0, Flt(data, "weight", 1)),
            Biomes = biomes,
            MaxHeight = Flt(data, "max_height", float.MaxValue),
            MinSlope = Flt(data, "min_slope", 0),
            Health = Mathf.Max(1, Flt(data, "health", 100)),
            Yield = Mathf.Max(1, (int)Flt(data, "yield", 6)),
            Rock = new Color(Str(data, "rock", "6e6e6e")),
            Vein = new Color(Str(data, "vein", "b0b0b0")),
            VeinAmount = Mathf.Clamp(Flt(data, "vein_amount", 0.3f), 0, 1),
            VeinMetal = Mathf.Clamp(Flt(data, "vein_metal", 0), 0, 1),
            VeinRoughness = Mathf.Clamp(Flt(data, "vein_roughness", 0.6f), 0, 1),
            Size = Mathf.Clamp(Flt(data, "size", 1), 0.3f, 3),
        };
    }

    /// <summary>
    /// A key that is present but empty counts as absent, so "name": "" falls back to the id.
    /// </summary>
    private static string Str(Godot.Collections.Dictionary data, string key, string fallback)
        => data.TryGetValue(key, out var v) && v.AsString().Length > 0 ? v.AsString() : fallback;

    private static float Flt(Godot.Collections.Dictionary data, string key, float fallback)
        => data.TryGetValue(key, out var v) ? (float)v.AsDouble() : fallback;
}

/// <summary>Finds the deposit kinds: every *.json in res://Data/Deposits (Design/Data.md). On an exported
/// game (PCK) the folder may list *.json.remap entries; the loader takes the logical names.</summary>
public static class DepositDatabase
{
    public const string Folder = "res://Data/Deposits";

    /// <summary>
    /// Null until first read; All fills it lazily and Reload clears it so the next read loads the
    /// folder again.
    /// </summary>
    private static List<DepositKind>? _kinds;

    /// <summary>Every deposit kind, in a stable order (sorted by id) - the deposit index is stored per cell,
    /// so the order has to match between runs (Design/Save.md).</summary>
    public static IReadOnlyList<DepositKind> All => _kinds ??= Load();

    /// <summary>The deposit kind at an index, or null for an index the data no longer holds.</summary>
    public static DepositKind? At(int index)
        => index >= 0 && index < All.Count ? All[index] : null;

    /// <summary>
    /// Linear scan; ids are not checked for uniqueness, so a duplicate id returns the first in
    /// sorted order.
    /// </summary>
    public static DepositKind? Get(string id) => All.FirstOrDefault(k => k.Id == id);

    public static void Reload() => _kinds = null;

    private static List<DepositKind> Load()
    {
        var kinds = new List<DepositKind>();
        // A missing folder yields an empty list, which All caches until Reload.
        if (!DirAccess.DirExistsAbsolute(Folder))
        {
            GD.PrintErr($"DepositDatabase: {Folder} does not exist; the world will have no ore.");
            return kinds;
        }
        foreach (string file in DirAccess.GetFilesAt(Folder))
        {
            // Strips ".remap" so "iron.json.remap" is read as "iron.json"; the loader resolves the
            // logical name to the exported resource.
            string name = file.EndsWith(".remap") ? file[..^".remap".Length] : file; // exported builds mount logical names
            if (!name.EndsWith(".json"))
                continue;
            var root = Json.ParseString(FileAccess.GetFileAsString($"{Folder}/{name}"));
            if (root.VariantType != Variant.Type.Dictionary)
            {
                GD.PrintErr($"DepositDatabase: {name} is not a JSON object; skipping it.");
                continue;
            }
            // The fallback id is the file name without ".json": "iron.json" gives "iron" when the
            // object has no "id".
            var kind = DepositKind.FromDictionary(root.AsGodotDictionary(), name[..^".json".Length]);
            if (kind is not null)
                kinds.Add(kind);
        }
        // Ordinal order keeps the index stable across cultures and runs, since saves store each
        // cell's deposit as a position in this list. Adding a kind whose id sorts before existing
        // ones shifts their indices.
        kinds.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
        GD.Print($"[deposits] {kinds.Count} deposit kinds from {Folder}");
        return kinds;
    }
}
