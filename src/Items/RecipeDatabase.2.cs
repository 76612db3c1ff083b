/*
 * Builds a cache of recipe definitions, keyed by id, from the JSON files in the recipe folder. The
 * cache loads on the first use of All, Get or Has. Reload clears it, so the next access reads the
 * folder again. Each file must hold a JSON object, which FromDictionary turns into a recipe.
 * Missing or empty fields fall back to defaults, but a recipe with no output item is dropped with
 * an error.
 */
using System.Collections.Generic;
using System.Text.Json;
using Godot;

namespace Zalteno.Core.Items;

public static class RecipeDatabase
{
    public const string Folder = "res://Data/Recipes";
    private static Dictionary<string, RecipeDefinition> _recipes;
    public static IReadOnlyCollection<RecipeDefinition> All => Table.Values;
    /// <summary>
    /// Loads on first access; a null cache after Reload makes the next lookup rebuild the table
    /// from disk.
    /// </summary>
    private static Dictionary<string, RecipeDefinition> Table => _recipes ??= Load();

    /// <summary>
    /// Returns null for an unknown id rather than throwing.
    /// </summary>
    public static RecipeDefinition Get(string recipeId)
        => Table.TryGetValue(recipeId, out var recipe) ? recipe : null;

    public static bool Has(string recipeId) => Table.ContainsKey(recipeId);

    public static void Reload() => _recipes = null;

    private static Dictionary<string, RecipeDefinition> Load()
    {
        var recipes = new Dictionary<string, RecipeDefinition>();
        if (!DirAccess.DirExistsAbsolute(Folder))
        {
            GD.PrintErr($"RecipeDatabase: {Folder} does not exist; no recipes will be available.");
            return recipes;
        }

        foreach (var file in DirAccess.GetFilesAt(Folder))
        {
            // Strips a trailing ".remap" so a listed "x.json.remap" is read as "x.json"; names
            // that are not .json after this are ignored.
            var name = file.EndsWith(".remap") ? file.Substring(0, file.Length - ".remap".Length) : file;
            if (!name.EndsWith(".json")) continue;

            // The file name minus ".json" is the fallback id, so "iron_bar.json" with no "id"
            // field becomes recipe "iron_bar".
            var recipe = ReadFile($"{Folder}/{name}", name.Substring(0, name.Length - ".json".Length));
            // A null recipe was already reported as skipped. On a duplicate id, the file met first
            // in the folder listing wins.
            if (recipe != null && !recipes.TryAdd(recipe.Id, recipe))
            {
                GD.PrintErr($"RecipeDatabase: two files claim the id '{recipe.Id}'; keeping the first.");
            }
        }

        GD.Print($"[items] {recipes.Count} recipes from {Folder}");
        return recipes;
    }

    private static RecipeDefinition ReadFile(string path, string fallbackId)
    {
        var data = Json.ParseString(FileAccess.GetFileAsString(path));
        if (data.VariantType != Variant.Type.Dictionary)
        {
            GD.PrintErr($"RecipeDatabase: {path} is not a JSON object; skipping it.");
            return null;
        }

        return RecipeDefinition.FromDictionary(data.AsGodotDictionary(), fallbackId);
    }
}

public sealed class RecipeDefinition
{
    public required string Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;

    public IReadOnlyList<RecipeIngredient> Ingredients { get; init; } = System.Array.Empty<RecipeIngredient>();
    public required RecipeIngredient Output { get; init; }
    public float CraftSeconds { get; init; } = 3f;
    public string StationId { get; init; } = string.Empty;
    public bool NeedsStation => StationId.Length > 0;
    public string StationName => ItemDatabase.StationName(StationId);
    public string DisplayName => Name.Length > 0 ? Name : Id;
    /// <summary>
    /// Each ingredient entry is checked on its own, so two entries for the same item are not
    /// summed. A recipe with no ingredients is always craftable.
    /// </summary>
    public bool IsCraftable(System.Func<string, int> countOf)
    {
        foreach (var need in Ingredients)
        {
            if (countOf(need.ItemId) < need.Count) return false;
        }
        return true;
    }

    public static RecipeDefinition FromDictionary(Godot.Collections.Dictionary data, string fallbackId)
    {
        // Str treats an empty string like a missing key, so "id": "" also falls back to the file
        // name.
        var id = Str(data, "id", fallbackId);
        if (!data.TryGetValue("output", out var outputValue) || outputValue.VariantType != Variant.Type.Dictionary)
        {
            GD.PrintErr($"RecipeDatabase: recipe '{id}' has no 'output'; skipping it.");
            return null;
        }

        var output = (Godot.Collections.Dictionary)outputValue;
        var outputItem = Str(output, "item", string.Empty);
        if (outputItem.Length == 0)
        {
            GD.PrintErr($"RecipeDatabase: recipe '{id}' output has no 'item'; skipping it.");
            return null;
        }

        return new RecipeDefinition
        {
            Id = id,
            Name = Str(data, "name", id),
            Description = Str(data, "description", string.Empty),
            Ingredients = ReadIngredients(data),
            Output = new RecipeIngredient(outputItem, Mathf.Max(1, Int(output, "count", 1))),
            CraftSeconds = Mathf.Clamp(Flt(data, "seconds", 3f), 0f, 3600f),
            StationId = Str(data, "station", string.Empty),
        };
    }

    private static List<RecipeIngredient> ReadIngredients(Godot.Collections.Dictionary data)
    {
        // A missing or non-array "ingredients" gives no ingredients. Non-object entries and
        // entries without an item are skipped silently, and counts below 1 are raised to 1.
        if (!data.TryGetValue("ingredients", out var value) || value.VariantType != Variant.Type.Array)
        {
            return new();
        }

        var result = new List<RecipeIngredient>();
        foreach (var entry in value.AsGodotArray())
        {
            if (entry.VariantType != Variant.Type.Dictionary) continue;
            var dict = entry.AsGodotDictionary();
            var item = Str(dict, "item", string.Empty);
            if (item.Length == 0) continue;
            result.Add(new RecipeIngredient(item, Mathf.Max(1, Int(dict, "count", 1))));
        }

        return result;
    }

    private static string Str(Godot.Collections.Dictionary data, string key, string fallback)
        => data.TryGetValue(key, out var v) && v.AsString().Length > 0 ? v.AsString() : fallback;

    /// <summary>
    /// The value is read as a double and cast, so 2.9 becomes 2.
    /// </summary>
    private static int Int(Godot.Collections.Dictionary data, string key, int fallback)
        => data.TryGetValue(key, out var v) ? (int)v.AsDouble() : fallback;

    private static float Flt(Godot.Collections.Dictionary data, string key, float fallback)
        => data.TryGetValue(key, out var v) ? (float)v.AsDouble() : fallback;
}
