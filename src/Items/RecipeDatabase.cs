/*
 * Loads every crafting recipe from the JSON files in one resource folder into a table keyed by
 * recipe id, and serves all lookups from that cached table. The table is built on first access by
 * any member. Load walks the folder, keeps names ending in ".json" (optionally followed by
 * ".remap"), and passes each file to ReadFile. ReadFile parses the file and hands the resulting
 * object to RecipeDefinition.FromDictionary, with the file name as a fallback id. Reload drops the
 * cache, so the next access reads the folder again.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.Items;

/// <summary>
/// Every <see cref="RecipeDefinition"/> in the game, read out of <c>Data/Recipes/*.json</c> at
/// run time so a designer adds a recipe by dropping a file into that folder.
/// </summary>
public static class RecipeDatabase
{
    public const string Folder = "res://Data/Recipes";

    private static Dictionary<string, RecipeDefinition>? _recipes;

    public static IReadOnlyCollection<RecipeDefinition> All => Table.Values;

    /// <summary>
    /// The ??= loads only on first use. An empty table from a missing folder is cached too, so the
    /// folder is not checked again until Reload.
    /// </summary>
    private static Dictionary<string, RecipeDefinition> Table => _recipes ??= Load();

    public static RecipeDefinition? Get(string recipeId) =>
        Table.TryGetValue(recipeId, out RecipeDefinition? recipe) ? recipe : null;

    public static bool Has(string recipeId) => Table.ContainsKey(recipeId);

    /// <summary>Forget the loaded recipes so the files are read again on next use.</summary>
    public static void Reload() => _recipes = null;

    private static Dictionary<string, RecipeDefinition> Load()
    {
        Dictionary<string, RecipeDefinition> table = new();
        if (!DirAccess.DirExistsAbsolute(Folder))
        {
            GD.PrintErr($"RecipeDatabase: {Folder} does not exist; no recipes will be available.");
            return table;
        }

        foreach (string name in DirAccess.GetFilesAt(Folder))
        {
            // A name such as "axe.json.remap" is cut back to "axe.json", so it is read through the
            // same path as a plain file.
            string json = name.EndsWith(".remap") ? name[..^".remap".Length] : name;
            if (!json.EndsWith(".json"))
            {
                continue;
            }
            // The file name without ".json" is the fallback id; for example, "axe.json" gives
            // "axe" when the file has no "id".
            RecipeDefinition? recipe = ReadFile($"{Folder}/{json}", json[..^".json".Length]);
            // Files that fail to parse are skipped. On a duplicate id, TryAdd keeps whichever file
            // GetFilesAt listed first.
            if (recipe is not null && !table.TryAdd(recipe.Id, recipe))
            {
                GD.PrintErr($"RecipeDatabase: two files claim the id '{recipe.Id}'; keeping the first.");
            }
        }
        GD.Print($"[items] {table.Count} recipes from {Folder}");
        return table;
    }

    private static RecipeDefinition? ReadFile(string path, string fallbackId)
    {
        Variant parsed = Json.ParseString(FileAccess.GetFileAsString(path));
        if (parsed.VariantType != Variant.Type.Dictionary)
        {
            GD.PrintErr($"RecipeDatabase: {path} is not a JSON object; skipping it.");
            return null;
        }
        return RecipeDefinition.FromDictionary(parsed.AsGodotDictionary(), fallbackId);
    }
}
