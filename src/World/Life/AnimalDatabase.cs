/*
 * Lazily loads animal species from the JSON files in a fixed resource folder into an id-keyed
 * table on first access. The same load builds an index of species per biome. InBiome therefore
 * touches Table first, so that the index exists before it is read. Reload clears both fields, so
 * the next access reads the disk again. A missing folder leaves an empty table and empty biome
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.World.Life;

/// <summary>Every animal species the world knows, read once from res://Data/Animals/*.json.</summary>
public static class AnimalDatabase
{
    /// <summary>The shipped set. res:// is writable only in the editor, so it has to stay a constant.</summary>
    public const string Folder = "res://Data/Animals";

    private static Dictionary<string, AnimalSpecies>? _species;
    private static List<AnimalSpecies>[]? _byBiome;

    public static IReadOnlyCollection<AnimalSpecies> All => Table.Values;
    public static int Count => Table.Count;

    /// <summary>
    /// Load also fills _byBiome, so the two fields are always set together.
    /// </summary>
    private static Dictionary<string, AnimalSpecies> Table => _species ??= Load();

    public static AnimalSpecies Get(string id) => Table.TryGetValue(id, out var s) ? s : AnimalSpecies.Unknown;
    public static bool Has(string id) => Table.ContainsKey(id);

    /// <summary>Every species that has an opinion about this biome.</summary>
    public static IReadOnlyList<AnimalSpecies> InBiome(BiomeTable.Biome biome)
    {
        // Reading Table forces the lazy load, which is the step that fills _byBiome.
        _ = Table;
        return _byBiome![(int)biome];
    }

    /// <summary>Re-read from disk. For tooling; a running world has no use for it.</summary>
    public static void Reload()
    {
        _species = null;
        _byBiome = null;
    }

    private static Dictionary<string, AnimalSpecies> Load()
    {
        var table = new Dictionary<string, AnimalSpecies>();
        if (!DirAccess.DirExistsAbsolute(Folder))
        {
            GD.PrintErr($"AnimalDatabase: {Folder} does not exist; the world will have no wildlife.");
            _byBiome = EmptyIndex();
            return table;
        }

        var d = DirAccess.GetFilesAt(Folder);
        // The ordinal sort fixes the file order, so when two files share an id, the alphabetically
        // first file wins.
        foreach (var f in d.OrderBy(name => name, StringComparer.Ordinal))
        {
            // A listing name like "wolf.json.remap" becomes "wolf.json". The fallback id is that
            // name without ".json", here "wolf".
            var file = f.EndsWith(".remap") ? f[..^6] : f;
            if (!file.EndsWith(".json")) continue;
            var s = ReadFile($"{Folder}/{file}", file[..^5]);
            if (s is not null && !table.TryAdd(s.Id, s))
                GD.PrintErr($"AnimalDatabase: two files claim the id '{s.Id}'; keeping the first.");
        }
        _byBiome = BuildIndex(table.Values);
        GD.Print($"[animals] {table.Count} species from {Folder}");
        return table;
    }

    private static AnimalSpecies? ReadFile(string path, string fallbackId)
    {
        var v = Json.ParseString(FileAccess.GetFileAsString(path));
        if (v.VariantType != Variant.Type.Dictionary)
        {
            GD.PrintErr($"AnimalDatabase: {path} is not a JSON object; skipping it.");
            return null;
        }
        var s = AnimalSpecies.FromDictionary(v.AsGodotDictionary(), fallbackId);
        // A missing model is only logged; the species is still returned and kept.
        if (s.ModelPath.Length > 0 && !ResourceLoader.Exists(s.ModelPath))
            GD.PrintErr($"AnimalDatabase: '{s.Id}' names a model that is not there: {s.ModelPath}");
        return s;
    }

    private static List<AnimalSpecies>[] BuildIndex(IEnumerable<AnimalSpecies> species)
    {
        var a = EmptyIndex();
        foreach (var s in species)
            for (var b = 0; b < 15; b++)
                if (s.BiomeWeights[b] > 0f && s.Density > 0f)
                    a[b].Add(s);
        return a;
    }

    private static List<AnimalSpecies>[] EmptyIndex()
    {
        var a = new List<AnimalSpecies>[15];
        for (var i = 0; i < a.Length; i++) a[i] = [];
        return a;
    }
}
