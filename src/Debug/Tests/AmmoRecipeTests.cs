/*
 * Registers two self-test checks that read the global item, recipe and build-plan tables and
 * report through SelfTest.Assert. The checks keep no state of their own and share only the fixed
 * TargetIds list. The first check validates every recipe for each target field by field. The
 * second ties the same targets, plus every muzzle attachment, to the gunsmith station. It also
 * checks that the bench depends on the forge, both in its ingredients and in the BuildPlans order.
 */
using System.Collections.Generic;
using System.Linq;
using Zalteno.Core.Audio;
using Zalteno.Core.Items;
using Zalteno.Core.World.Building;

namespace Zalteno.Core.Debug.Tests
{
    /// <summary>
    /// Every round, magazine and flare item has to have a valid recipe at a station that some item
    /// provides. Every gun part has to be made at the gunsmith's bench, and that bench has to be
    /// built from forge iron.
    /// </summary>
    public static class AmmoRecipeTests
    {
        /// <summary>
        /// Both checks read this list. An id added here must exist, must have at least one recipe,
        /// and every recipe for it must use the gunsmith station.
        /// </summary>
        private static readonly string[] TargetIds =
        {
            "pistol_ammo", "rifle_ammo", "hunting_ammo", "sniper_ammo",
            "shotgun_ammo", "flare_round", "flare_pistol", "rifle_magazine",
            "pistol_magazine", "sniper_magazine",
        };

        public static void Register(SelfTest.Suite suite)
        {
            suite.Test("ammo and gun targets have valid craft recipes", AmmoTargetsHaveValidRecipes);
            suite.Test("the gunsmith's bench makes every round, magazine and muzzle device, and is built from forge iron", GunsmithMakesGunParts);
        }

        private static void AmmoTargetsHaveValidRecipes()
        {
            // Stations with an empty StationId are dropped, so a recipe with an empty StationId
            // fails the lookup below even if NeedsStation is true.
            var knownStations = new HashSet<string>(
                ItemDatabase.Stations.Select(s => s.StationId).Where(id => id.Length > 0));

            foreach (var targetId in TargetIds)
            {
                SelfTest.Assert.True(ItemDatabase.Has(targetId),
                    $"target item '{targetId}' must exist in ItemDatabase");

                // An item can have several recipes, and each one is checked, not just the first.
                var outputs = RecipeDatabase.All.Where(r => r.Output.ItemId == targetId).ToList();
                SelfTest.Assert.NotEmpty(outputs, $"no recipe outputs target item '{targetId}'");

                foreach (var recipe in outputs)
                {
                    SelfTest.Assert.True(recipe.Output.Count > 0,
                        $"recipe '{recipe.Id}' output count must be > 0, got {recipe.Output.Count}");
                    SelfTest.Assert.True(recipe.NeedsStation,
                        $"recipe '{recipe.Id}' for '{targetId}' must require a station");
                    SelfTest.Assert.True(knownStations.Contains(recipe.StationId),
                        $"recipe '{recipe.Id}' needs station '{recipe.StationId}', which no item provides");
                    SelfTest.Assert.NotEmpty(recipe.Ingredients,
                        $"recipe '{recipe.Id}' has no ingredients");

                    foreach (var ing in recipe.Ingredients)
                    {
                        SelfTest.Assert.True(ItemDatabase.Has(ing.ItemId),
                            $"recipe '{recipe.Id}' ingredient '{ing.ItemId}' must exist in ItemDatabase");
                        SelfTest.Assert.True(ing.Count > 0,
                            $"recipe '{recipe.Id}' ingredient '{ing.ItemId}' count must be > 0, got {ing.Count}");
                    }
                }
            }
        }

        /// <summary>
        /// The gunsmith's bench is a station, is built at a workbench from the ingots the forge
        /// makes, and every round, magazine and muzzle device comes off it.
        /// </summary>
        private static void GunsmithMakesGunParts()
        {
            var bench = ItemDatabase.Get("gunsmith_bench");
            SelfTest.Assert.True(bench.IsStation && bench.StationId == "gunsmith",
                "the gunsmith's bench is not the gunsmith station");

            // The bench's own recipe shares its id with the item, so the item and the recipe are
            // both looked up as "gunsmith_bench".
            var recipe = RecipeDatabase.Get("gunsmith_bench");
            SelfTest.Assert.Equal("workbench", recipe.StationId, "the bench is built at a workbench");
            SelfTest.Assert.True(recipe.Ingredients.Any(i => i.ItemId == "iron_ingot"),
                "the bench takes forge iron, so guns come after the forge");

            foreach (var id in TargetIds)
            {
                // A target with no recipe passes this loop without a failure; only the first check
                // requires that a recipe exists.
                foreach (var r in RecipeDatabase.All.Where(r => r.Output.ItemId == id))
                    SelfTest.Assert.Equal("gunsmith", r.StationId,
                        $"'{id}' is not made at the gunsmith's bench");
            }

            // The property pattern matches only a non-null Attachment whose Slot is "muzzle", so
            // items without an attachment are skipped.
            foreach (var item in ItemDatabase.All.Where(d => d.Attachment is { Slot: "muzzle" }))
            {
                var r = RecipeDatabase.Get(item.Id);
                // Because r is tested for null, a muzzle item that has no recipe fails with this
                // message.
                SelfTest.Assert.True(r != null && r.StationId == "gunsmith",
                    $"the {item.Id} is not made at the gunsmith's bench");
            }

            // The bench requires iron_ingot, so the forge must still make the ingots; otherwise
            // the forge-then-gunsmith progression no longer holds.
            SelfTest.Assert.Equal("forge", RecipeDatabase.Get("iron_ingot").StationId,
                "ingots left the forge");
            SelfTest.Assert.Equal("forge", RecipeDatabase.Get("nails").StationId,
                "nails left the forge");

            // The forge is listed before the gunsmith's bench, and the bench before the foundations.
            var order = BuildPlans.All.Select(p => p.Output.ItemId).ToList();
            // IndexOf returns -1 for an output that is missing from BuildPlans, and -1 counts as
            // the earliest position in these comparisons.
            SelfTest.Assert.True(order.IndexOf("forge") < order.IndexOf("gunsmith_bench") &&
                                 order.IndexOf("gunsmith_bench") < order.IndexOf("wood_foundation"),
                "the gunsmith's bench is not listed with the stations after the forge");
            // The gunsmith is expected to reuse the workbench craft cue rather than have a cue of
            // its own.
            SelfTest.Assert.Equal(SfxCue.CraftWorkbench, Sfx.CraftCue("gunsmith"),
                "the gunsmith's bench has no craft sound");
        }
    }
}
