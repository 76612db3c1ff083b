/*
 * Holds one crafting recipe, built from a parsed JSON object by FromDictionary. FromDictionary
 * reads each field through lenient helpers that fall back to defaults, and gives up with null only
 * when the output or its item is missing. IsCraftable checks the ingredient list against a count
 * function supplied by the caller.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.Items;

public sealed record RecipeIngredient(string ItemId, int Count);

/// <summary>
/// A crafting recipe, read out of <c>Data/Recipes/*.json</c>.
/// </summary>
public sealed class RecipeDefinition
{
    public required string Id { get; init; }

    public string Name { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    public IReadOnlyList<RecipeIngredient> Ingredients { get; init; } = Array.Empty<RecipeIngredient>();

    public required RecipeIngredient Output { get; init; }

    /// <summary>Seconds a crafter needs; 0 makes it on the spot.</summary>
    public float CraftSeconds { get; init; } = 3f;

    /// <summary>The station this can only be made at ("" — made by hand).</summary>
    public string StationId { get; init; } = string.Empty;

    public bool NeedsStation => StationId.Length > 0;

    public string StationName => ItemDatabase.StationName(StationId);

    /// <summary>The name a player sees: the recipe's own, else the id.</summary>
    public string DisplayName => Name.Length > 0 ? Name : Id;

    /// <summary>
    /// Stops at the first ingredient that countOf reports as short, so a recipe with no ingredients
    /// is always craftable. Repeated item ids are each checked against the full count, not summed.
    /// </summary>
    public bool IsCraftable(Func<string, int> countOf)
    {
        foreach (RecipeIngredient ingredient in Ingredients)
        {
            if (countOf(ingredient.ItemId) < ingredient.Count)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The id falls back to the file-derived id, and the name falls back to that id. Counts are
    /// raised to at least 1, and seconds are clamped to 0–3600, so 5000 gives 3600 and -2 gives 0.
    /// </summary>
    public static RecipeDefinition? FromDictionary(Godot.Collections.Dictionary data, string fallbackId)
    {
        string id = Str(data, "id", fallbackId);
        if (!data.TryGetValue("output", out Variant output) || output.VariantType != Variant.Type.Dictionary)
        {
            GD.PrintErr($"RecipeDatabase: recipe '{id}' has no 'output'; skipping it.");
            return null;
        }
        Godot.Collections.Dictionary outputData = output.AsGodotDictionary();
        string outputItem = Str(outputData, "item", string.Empty);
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
            Output = new RecipeIngredient(outputItem, Mathf.Max(1, Int(outputData, "count", 1))),
            CraftSeconds = Mathf.Clamp(Flt(data, "seconds", 3f), 0f, 3600f),
            StationId = Str(data, "station", string.Empty),
        };
    }

    private static List<RecipeIngredient> ReadIngredients(Godot.Collections.Dictionary data)
    {
        List<RecipeIngredient> list = new();
        // When "ingredients" is missing or is not an array, the list is empty and the recipe needs
        // nothing.
        if (!data.TryGetValue("ingredients", out Variant raw) || raw.VariantType != Variant.Type.Array)
        {
            return list;
        }
        foreach (Variant entry in raw.AsGodotArray())
        {
            // Entries that are not objects, or that have an empty "item", are dropped without an
            // error.
            if (entry.VariantType != Variant.Type.Dictionary)
            {
                continue;
            }
            Godot.Collections.Dictionary data2 = entry.AsGodotDictionary();
            string item = Str(data2, "item", string.Empty);
            if (item.Length > 0)
            {
                list.Add(new RecipeIngredient(item, Mathf.Max(1, Int(data2, "count", 1))));
            }
        }
        return list;
    }

    /// <summary>
    /// An empty string counts as missing, so "name": "" still falls back.
    /// </summary>
    private static string Str(Godot.Collections.Dictionary data, string key, string fallback) =>
        data.TryGetValue(key, out Variant value) && value.AsString().Length > 0 ? value.AsString() : fallback;

    /// <summary>
    /// The cast truncates toward zero, so a count of 2.9 gives 2. A count of 0.5 gives 0, which the
    /// callers then raise to 1.
    /// </summary>
    private static int Int(Godot.Collections.Dictionary data, string key, int fallback) =>
        data.TryGetValue(key, out Variant value) ? (int)value.AsDouble() : fallback;

    private static float Flt(Godot.Collections.Dictionary data, string key, float fallback) =>
        data.TryGetValue(key, out Variant value) ? (float)value.AsDouble() : fallback;
}
