using System.Collections.Generic;
using System.Linq;
using Zalteno.Core.Items;

namespace Zalteno.Core.World.Building;

// Build Hammer mode's working set, derived from data so no hardcoded list drifts from content:
// every recipe whose output is a known item flagged as buildable.
public static class BuildPlans
{
    /// <summary>
    /// Has is checked before Get, so the sort keys in All can call Get unguarded on the filtered
    /// recipes.
    /// </summary>
    public static bool IsBlueprint(RecipeDefinition recipe) =>
        ItemDatabase.Has(recipe.Output.ItemId) && ItemDatabase.Get(recipe.Output.ItemId).IsBuildable;

    // Book order: by section rank, then station order, role rank, sub tier and finally name.
    public static IReadOnlyList<RecipeDefinition> All
        => RecipeDatabase.All
            .Where(IsBlueprint)
            .OrderBy(SectionRank)
            .ThenBy(recipe => StationOrder(recipe, ItemDatabase.Get(recipe.Output.ItemId)))
            .ThenBy(recipe => RoleRank(ItemDatabase.Get(recipe.Output.ItemId)))
            .ThenBy(recipe => SubTier(ItemDatabase.Get(recipe.Output.ItemId)))
            .ThenBy(recipe => recipe.DisplayName)
            .ToList();

    // The blueprint for an item id, or null when it has no recipe or the output isn't buildable.
    public static RecipeDefinition? For(string itemId)
    {
        var recipe = RecipeDatabase.Get(itemId);
        return recipe is not null && IsBlueprint(recipe) ? recipe : null;
    }

    /// <summary>
    /// Get is unguarded here, so pass a recipe from All or For.
    /// </summary>
    public static ItemDefinition PieceOf(RecipeDefinition recipe) => ItemDatabase.Get(recipe.Output.ItemId);

    // Book sections, in order: stations, everyday wood, stone (and anything from the forge),
    // iron_wood and reinforced, then hedges.
    public static int SectionRank(RecipeDefinition recipe)
    {
        var piece = ItemDatabase.Get(recipe.Output.ItemId);
        if (piece.IsStation) return 0;
        // Hedges are tested before any material tag, so a hedge tagged stone or reinforced still
        // lands in the hedge section.
        if (Hedge.Is(piece)) return 4;
        // Checked before stone, so a piece tagged both stone and reinforced goes to section 3.
        if (piece.Tags.Contains("iron_wood") || piece.Tags.Contains("reinforced")) return 3;
        // A forge recipe lands here even without a stone tag, unless an earlier rule claimed it.
        if (piece.Tags.Contains("stone") || recipe.StationId == "forge") return 2;
        return 1;
    }

    // Within the stations: the workbench first, then those made by hand, then those that
    // need a station themselves.
    private static int StationOrder(RecipeDefinition recipe, ItemDefinition piece)
    {
        // Non-stations all get 0, so this key only orders pieces within the station section.
        if (!piece.IsStation) return 0;
        if (piece.Id == "workbench") return 0;
        return recipe.NeedsStation ? 2 : 1;
    }

    // core_wood pieces sort after the rest of their section.
    private static int SubTier(ItemDefinition piece) =>
        piece.Tags.Contains("core_wood") ? 1 : 0;

    // Structural order: ground up to the roof, then storage, then everything else.
    private static int RoleRank(ItemDefinition piece) => BuildKinds.Of(piece) switch
    {
        BuildKind.Foundation => 0,
        BuildKind.Floor => 1,
        BuildKind.Stairs => 2,
        BuildKind.Steps => 3,
        BuildKind.Wall or BuildKind.WallAngle => 4,
        BuildKind.Window or BuildKind.WideWindow => 5,
        BuildKind.Doorway or BuildKind.GateFrame or BuildKind.Arch => 6,
        BuildKind.Door or BuildKind.DoubleGate => 7,
        BuildKind.Palisade => 8,
        BuildKind.Pillar or BuildKind.BeamAngle or BuildKind.Beam or BuildKind.CrossBrace or BuildKind.Railing => 9,
        BuildKind.RoofSlope => 10,
        BuildKind.RoofRidge => 11,
        BuildKind.RoofOCorner or BuildKind.RoofICorner => 12,
        BuildKind.RoofOverhang => 13,
        BuildKind.Roof or BuildKind.RoofFlat => 14,
        BuildKind.Gable or BuildKind.RoofCrest => 15,
        _ => piece.StorageSlots > 0 ? 16 : 17,
    };
}
