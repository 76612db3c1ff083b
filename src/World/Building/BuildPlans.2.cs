using System.Collections.Generic;
using System.Linq;
using Zalteno.Core.Items;

namespace Zalteno.Core.World.Building;

/// <summary>
/// The game's blueprint list: every recipe producing something buildable, in the order pieces
/// build in (what stands on the ground comes first). The recipes live in the content files.
/// </summary>
public static class BuildPlans
{
    /// <summary>Whether a recipe's product is something you can physically put down - the
    /// predicate that turns recipes into blueprints, shared with the recipe book.</summary>
    public static bool IsBlueprint(RecipeDefinition recipe)
        => ItemDatabase.Has(recipe.Output.ItemId) && ItemDatabase.Get(recipe.Output.ItemId).IsBuildable;

    /// <summary>Every buildable recipe from the loaded content, ordered by the step of the
    /// building it belongs to, timber before stone within a step, then by name.</summary>
    public static IReadOnlyList<RecipeDefinition> All
    {
        get
        {
            var plans = new List<RecipeDefinition>();
            // A recipe for an item id missing from ItemDatabase is filtered out by IsBlueprint
            // before Rank calls Get.
            plans.AddRange(RecipeDatabase.All
                .Where(IsBlueprint)
                .OrderBy(recipe => Rank(ItemDatabase.Get(recipe.Output.ItemId)))
                .ThenBy(recipe => Tier(ItemDatabase.Get(recipe.Output.ItemId)))
                .ThenBy(recipe => recipe.DisplayName));
            // A fresh list is built on every read, so callers should cache it rather than query it
            // inside a loop.
            return plans.AsReadOnly();
        }
    }

    public static RecipeDefinition For(string itemId)
    {
        var recipe = RecipeDatabase.Get(itemId);
        // Returns null both for an unknown recipe and for one whose output cannot be placed.
        return recipe != null && IsBlueprint(recipe) ? recipe : null;
    }

    public static ItemDefinition PieceOf(RecipeDefinition recipe) => ItemDatabase.Get(recipe.Output.ItemId);

    /// <summary>Stone pieces list after the timber ones at each step.</summary>
    private static int Tier(ItemDefinition piece)
    {
        return piece.Tags.Contains("stone") ? 1 : 0;
    }

    /// <summary>The order a building goes up: foundations, floors, walls and openings, then
    /// stairs, roofs and palisades. Only ever used to sort the blueprint list.</summary>
    private static int Rank(ItemDefinition piece)
        => BuildKinds.Of(piece) switch
        {
            BuildKind.Foundation => 0,
            BuildKind.Floor => 1,
            BuildKind.Wall => 2,
            BuildKind.Window or BuildKind.WideWindow or BuildKind.Doorway => 3,
            BuildKind.Door => 4,
            BuildKind.Pillar => 5,
            BuildKind.Stairs => 6,
            BuildKind.Steps => 6,
            BuildKind.Roof => 7,
            BuildKind.Gable => 7,
            BuildKind.Palisade => 8,
            _ => 9
        };
}
