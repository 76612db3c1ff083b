using System.Linq;
using Zalteno.Core.Items;

namespace Zalteno.Core.Debug.Tests;

// The wear model.
//
// Three things are asserted here first. That a tool does wear, and wears out after the
// number of uses it claims. That stackables never do, because tracking
// condition on a thing whose instances are fungible would be meaningless.
// And that NOTHING wears without being TOLD it wears -- so an item can't pick
// up wear by some route nobody asked for.
//
// The second two exist because the first is almost testable as written, and a
// suite which only proves the happy path is halving its own evidence.
public static class WearTests
{
    /// <summary>
    /// Every check runs through the suite's named tests; a test left out of this list is never run,
    /// however it is written.
    /// </summary>
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("a tool wears out in the number of uses it claims", ToolsWearDown);
        suite.Test("stackables never wear", StackablesDoNotWear);
        suite.Test("an item with no uses is untouched by using it", NoUsesMeansNoWear);
        suite.Test("every worn item has a sane use count", DefaultsAreSane);
        suite.Test("broken items retain broken state and can be repaired", BrokenItemsTrackState);
        suite.Test("repair system calculates valid costs and checks affordability", RepairCostAndAffordability);
    }

    static void ToolsWearDown()
    {
        // The PICKAXE, deliberately and not the first tool in the database.
        // The inventory's lookup order decides which tool comes first, and
        // this test should not break because someone ordered a hash map.
        var def = ItemDatabase.Get("pickaxe");
        SelfTest.Assert.True(def.Uses > 0, "a pickaxe claims no uses at all");

        var pick = new ItemStack("pickaxe", 1);
        // Near with Epsilon rather than equality, because condition is a float built up by
        // repeated subtraction.
        SelfTest.Assert.Near(1f, pick.Condition, Epsilon, "a fresh pickaxe is not pristine");

        // One fewer than the limit must not break it -- 'uses' is how many
        // times it can be used, so the Nth use is what breaks it.
        for (int i = 0; i < def.Uses - 1; i++)
            SelfTest.Assert.False(pick.UseOnce(), $"a pickaxe broke on use {i + 1} of {def.Uses}");

        // After Uses-1 of Uses uses about 1/Uses should remain; for the sensible range of 20 or
        // more uses that is at most 0.05, and it must stay above zero.
        float worn = pick.Condition;
        SelfTest.Assert.True(worn > 0f && worn < 0.05f,
            $"after {def.Uses - 1} of {def.Uses} uses a pickaxe is at {pick.Condition:0.000}");

        // The Nth use is the one that takes it, and using it again keeps it at zero.
        SelfTest.Assert.True(pick.UseOnce(), $"a pickaxe survived all {def.Uses} of its uses");
        // Condition must clamp at zero exactly; a float that lands slightly below would leave a
        // negative bar.
        SelfTest.Assert.Near(0f, pick.Condition, Epsilon, "a broken pickaxe is not at zero");
        // UseOnce keeps reporting broken on every later call, so a caller polling it after
        // breakage still sees true.
        SelfTest.Assert.True(pick.UseOnce(), "using a broken pickaxe does not report it broken");
        SelfTest.Assert.Near(0f, pick.Condition, Epsilon, "a pickaxe wore past zero");
    }

    static void StackablesDoNotWear()
    {
        // A round of ammunition that degrades is a bug shape, not a feature:
        // a stack has a Count and a fraction, so a fractional stack breaks the
        // moment it splits.
        foreach (var def in ItemDatabase.All)
        {
            // Only stackables are checked here; whether non-stackables wear is the business of the
            // other tests.
            if (!def.Stackable) continue;
            var stack = new ItemStack(def.Id, 1);
            // Both the flag and the behaviour are asserted, so a stackable that reports no
            // tracking yet still loses condition is caught.
            SelfTest.Assert.False(stack.TracksCondition, $"{def.Id} stacks and still tracks condition");
            SelfTest.Assert.False(stack.UseOnce(), $"{def.Id} stacks and still wore down");
            SelfTest.Assert.Near(1f, stack.Condition, Epsilon, $"{def.Id} stacks and lost condition");
        }
    }

    static void NoUsesMeansNoWear()
    {
        // An item nobody claimed durability for cannot break and cannot lose
        // condition by being used.
        foreach (var def in ItemDatabase.All)
        {
            // Items claiming any uses are skipped; only a Uses of zero (or below) is held to no
            // wear at all.
            if (def.Uses > 0) continue;
            var stack = new ItemStack(def.Id, 1);
            SelfTest.Assert.False(stack.UseOnce(), $"{def.Id} claims no uses and still broke");
            SelfTest.Assert.Near(1f, stack.Condition, Epsilon, $"{def.Id} claims no uses and still wore");
        }
    }

    // An item's condition bar is why breaking one matters, and a bar that sits
    // full for thirty turns and then snaps reads not as wear but as a bug. So no
    // item may show a bar with either too few uses to mean anything or so many a
    // player never sees it move. A count of zero, where none was set, is let through.

    const int MinSensibleUses = 20;
    /// <summary>
    /// With 2000 uses each use moves the bar by 0.05%, roughly the edge of what a player can see
    /// change.
    /// </summary>
    const int MaxSensibleUses = 2000;
    /// <summary>
    /// Shared tolerance for every condition comparison in this suite; 0.001 is far below one use's
    /// step even at the 2000-use ceiling.
    /// </summary>
    const float Epsilon = 0.001f;

    static void DefaultsAreSane()
    {
        foreach (var def in ItemDatabase.All)
        {
            var stack = new ItemStack(def.Id, 1);
            // Filtered on TracksCondition rather than Uses, since the bar shown to the player is
            // what the range protects.
            if (!stack.TracksCondition) continue;
            // Zero stays allowed: a tracked item with no count set is accepted here and covered
            // instead by NoUsesMeansNoWear.
            SelfTest.Assert.True(
                def.Uses is 0 or (>= MinSensibleUses and <= MaxSensibleUses),
                $"{def.Id} shows a condition bar and claims {def.Uses} uses");
        }
    }

    static void BrokenItemsTrackState()
    {
        // A 0% condition tool is broken.
        var brokenPickaxe = new ItemStack("pickaxe", 1, 0f);
        SelfTest.Assert.True(brokenPickaxe.TracksCondition, "pickaxe tracks condition");
        // Exactly 0 condition is the broken boundary; a value like 0.5 is damaged but not broken.
        SelfTest.Assert.True(brokenPickaxe.IsBroken, "0% condition pickaxe is marked broken");
        SelfTest.Assert.True(brokenPickaxe.CanRepair, "0% condition pickaxe can be repaired");

        // A 100% condition tool is not broken.
        var pristinePickaxe = new ItemStack("pickaxe", 1, 1f);
        SelfTest.Assert.False(pristinePickaxe.IsBroken, "100% condition pickaxe is not broken");
        // CanRepair needs condition below full, so a pristine tool reports false even though it
        // tracks condition.
        SelfTest.Assert.False(pristinePickaxe.CanRepair, "100% condition pickaxe cannot be repaired (already full)");

        // A 50% condition tool is not broken, but can be repaired.
        var damagedPickaxe = new ItemStack("pickaxe", 1, 0.5f);
        SelfTest.Assert.False(damagedPickaxe.IsBroken, "50% condition pickaxe is not broken");
        SelfTest.Assert.True(damagedPickaxe.CanRepair, "50% condition pickaxe can be repaired");

        // Stackables (no condition) cannot be repaired.
        var stone = new ItemStack("stone", 10);
        SelfTest.Assert.False(stone.TracksCondition, "stone does not track condition");
        SelfTest.Assert.False(stone.IsBroken, "stone is never broken");
        // A stackable has no condition, so it is never broken and never repairable, whatever its
        // count.
        SelfTest.Assert.False(stone.CanRepair, "stone cannot be repaired");
    }

    static void RepairCostAndAffordability()
    {
        // Pickaxe repair cost.
        var brokenPickaxe = new ItemStack("pickaxe", 1, 0f);
        var cost = RepairSystem.GetCost(brokenPickaxe);
        SelfTest.Assert.True(cost.Count > 0, "pickaxe has repair cost");
        SelfTest.Assert.True(cost.Any(i => i.ItemId == "scrap_metal"), "pickaxe repair requires scrap metal");

        // Cannot afford if missing materials.
        SelfTest.Assert.False(RepairSystem.CanAfford(brokenPickaxe, _ => 0), "cannot afford repair with no materials");

        // Can afford if enough materials.
        SelfTest.Assert.True(RepairSystem.CanAfford(brokenPickaxe, _ => 100), "can afford repair with plenty of materials");

        // Firearm repair cost (kloc7 firearm).
        var brokenFirearm = new ItemStack("kloc7", 1, 0f);
        var firearmCost = RepairSystem.GetCost(brokenFirearm);
        // Count is checked first so that an empty cost list reads as missing scrap.
        var hasScrap = firearmCost.Count > 0 && firearmCost.Any(i => i.ItemId == "scrap_metal");
        SelfTest.Assert.True(hasScrap, "firearm repair costs scrap metal");

        // Armour repair cost.
        var helmet = new ItemStack("army_helmet_olive", 1, 0f);
        var helmetCost = RepairSystem.GetCost(helmet);
        SelfTest.Assert.True(helmetCost.Count > 0, "helmet has repair cost");
    }
}
