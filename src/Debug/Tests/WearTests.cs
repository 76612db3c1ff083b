using System.Linq;
using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.Items;
using Zalteno.Core.Actor.Player;

namespace Zalteno.Core.Debug.Tests;

public static class WearTests
{
    public static void Register(Suite suite)
    {
        suite.Test("a tool wears out in the number of uses it claims", ToolsWearDown);
        suite.Test("stackables never wear", StackablesDoNotWear);
        suite.Test("an item with no uses is untouched by using it", NoUsesMeansNoWear);
        suite.Test("every worn item has a sane use count", DefaultsAreSane);
        suite.Test("tools and guns last a working while, not one job", ToolsLastAWorkingWhile);
        suite.Test("armour wears once a second in fire, not once a frame", FireWearsArmourPerSecond);
        suite.Test("broken items retain broken state and can be repaired", BrokenItemsTrackState);
        suite.Test("repair system calculates valid costs and checks affordability", RepairCostAndAffordability);
    }

    /// <summary>
    /// UseOnce returns true only on the use that leaves the item broken, and keeps returning true
    /// once it is.
    /// </summary>
    private static void ToolsWearDown()
    {
        var pickaxe = ItemDatabase.Get("pickaxe");

        Assert.True(pickaxe.Uses > 0, "a pickaxe claims no uses at all");

        var stack = new ItemStack("pickaxe", 1);
        Assert.Near(1.0f, stack.Condition, 1e-3f, "a fresh pickaxe is not pristine");

        // Every use but the last wears it a step without breaking it.
        int strokes;
        for (strokes = 0; strokes < pickaxe.Uses - 1; strokes++)
        {
            Assert.False(stack.UseOnce(), $"a pickaxe broke on use {strokes + 1} of {pickaxe.Uses}");
        }

        float worn = stack.Condition;
        // The last step must be under 5% of the bar and not already zero, so one use is left, not
        // none.
        Assert.True(worn > 0.0f && worn < 0.05f,
            $"after {pickaxe.Uses - 1} of {pickaxe.Uses} uses a pickaxe is at {stack.Condition:0.000}");

        // The last use wears it out and reports it broken.
        Assert.True(stack.UseOnce(), $"a pickaxe survived all {pickaxe.Uses} of its uses");
        Assert.Near(0.0f, stack.Condition, 1e-3f, "a broken pickaxe is not at zero");

        // And a broken one reports broken on every use after, without wearing
        // past zero.
        Assert.True(stack.UseOnce(), "using a broken pickaxe does not report it broken");
        Assert.Near(0.0f, stack.Condition, 1e-3f, "a pickaxe wore past zero");
    }

    private static void StackablesDoNotWear()
    {
        // Stackables are counted, never worn out one at a time.
        foreach (var definition in ItemDatabase.All)
        {
            if (!definition.Stackable)
            {
                continue;
            }

            var stack = new ItemStack(definition.Id, 1);
            Assert.False(stack.TracksCondition, definition.Id + " stacks and still tracks condition");
            Assert.False(stack.UseOnce(), definition.Id + " stacks and still wore down");
            Assert.Near(1.0f, stack.Condition, 1e-3f, definition.Id + " stacks and lost condition");
        }
    }

    private static void NoUsesMeansNoWear()
    {
        // An item that names no uses on its definition is not worn at all:
        // UseOnce reports it intact and the condition stays full.
        foreach (var definition in ItemDatabase.All)
        {
            // Zero and negative counts both name no uses.
            if (definition.Uses <= 0)
            {
                var stack = new ItemStack(definition.Id, 1);
                Assert.False(stack.UseOnce(), definition.Id + " claims no uses and still broke");
                Assert.Near(1.0f, stack.Condition, 1e-3f, definition.Id + " claims no uses and still wore");
            }
        }
    }

    private static void DefaultsAreSane()
    {
        // Guard against a number that reads like a typo: a use count under 20
        // (a tool that dies before it has worked) or over 2000 (a tool a player
        // never sees break). A tracked item that claims no uses at all passes.
        foreach (var definition in ItemDatabase.All)
        {
            var stack = new ItemStack(definition.Id, 1);
            if (!stack.TracksCondition)
            {
                continue;
            }

            int uses = definition.Uses;
            // Negative counts fail here; zero passes.
            Assert.True(uses == 0 || (uses >= 20 && uses <= 2000),
                $"{definition.Id} shows a condition bar and claims {definition.Uses} uses");
        }
    }

    private static void ToolsLastAWorkingWhile()
    {
        // An axe fells at least 50 trees at 14 chops each, and every firearm
        // lasts at least 30 full loads.
        var axe = ItemDatabase.Get("axe");
        // Integer division means the axe needs at least 700 uses, 50 × 14.
        int treesPerTest = axe.Uses / 14;
        Assert.True(treesPerTest >= 50,
            $"a stone axe fells only {treesPerTest} grown birches before it breaks");

        foreach (var definition in ItemDatabase.All)
        {
            var firearm = definition.Firearm;
            if (firearm == null || definition.Uses <= 0)
            {
                continue;
            }

            // Max(1, ...) keeps a zero capacity from dividing by zero. A 7-round gun needs 210
            // uses for 30 loads.
            int fullLoads = definition.Uses / Mathf.Max(1, firearm.Capacity);
            Assert.True(fullLoads >= 30,
                $"{definition.Id} breaks after {fullLoads} full loads ({definition.Uses} rounds)");
        }
    }

    private static void FireWearsArmourPerSecond()
    {
        // Armour wears once a second of fire, not once a frame. Counted across
        // ten seconds of 60 fps frames rather than read off a frame.
        float worn = 0.0f;
        int ticks = 0;
        const float dt = 1.0f / 60.0f;
        // 600 frames at 1/60 s make 10 s.
        for (int frame = 0; frame < 600; frame++)
        {
            if (PlayerVitals.BankFireWear(ref worn, dt))
            {
                ticks++;
            }
        }

        // Nine ticks are allowed as well, since sixty float additions of 1/60 may land just under
        // a second and hold the tenth tick back.
        Assert.True(ticks >= 9 && ticks <= 10,
            $"ten seconds in fire cost {ticks} uses, not about 10");

        // And a long frame costs one use, however long it is.
        worn = 0.0f;
        int longFrame = 0;
        for (int frame = 0; frame < 3; frame++)
        {
            // 30 s in one frame yields one use, not 30, so three long frames make three.
            longFrame += PlayerVitals.BankFireWear(ref worn, 30.0f) ? 1 : 0;
        }
        Assert.Equal(3, longFrame, "a long frame in fire did not cost exactly one use");

        // And clothing has uses enough to take it.
        int clothingUses = ItemDefinition.DefaultUses(ItemCategory.Clothing, false);
        Assert.True(clothingUses >= 300, $"armour survives only {clothingUses} absorbed blows");
    }

    private static void BrokenItemsTrackState()
    {
        // An item at zero condition is broken and can be repaired.
        var pickaxe = new ItemStack("pickaxe", 1, condition: 0.0f);
        // The stack is built straight at zero condition rather than worn down, so these checks
        // hold apart from UseOnce.
        Assert.True(pickaxe.TracksCondition, "pickaxe tracks condition");
        Assert.True(pickaxe.IsBroken, "0% condition pickaxe is marked broken");
        Assert.True(pickaxe.CanRepair, "0% condition pickaxe can be repaired");

        // A pristine one is not, and a damaged one short of zero is not broken.
        var pristine = new ItemStack("pickaxe", 1, condition: 1.0f);
        Assert.False(pristine.IsBroken, "100% condition pickaxe is not broken");
        // At full condition there is nothing to repair.
        Assert.False(pristine.CanRepair, "100% condition pickaxe cannot be repaired (already full)");

        var damaged = new ItemStack("pickaxe", 1, condition: 0.50f);
        Assert.False(damaged.IsBroken, "50% condition pickaxe is not broken");
        Assert.True(damaged.CanRepair, "50% condition pickaxe can be repaired");

        // An item that does not track condition is never broken and never repairable.
        var stone = new ItemStack("stone", 10, condition: 1.0f);
        Assert.False(stone.TracksCondition, "stone does not track condition");
        Assert.False(stone.IsBroken, "stone is never broken");
        Assert.False(stone.CanRepair, "stone cannot be repaired");
    }

    private static void RepairCostAndAffordability()
    {
        var brokenPickaxe = new ItemStack("pickaxe", 1, condition: 0.0f);

        // A broken pickaxe has a repair cost, and it includes scrap metal.
        var cost = RepairSystem.GetCost(brokenPickaxe);
        Assert.True(cost.Count > 0, "pickaxe has repair cost");
        Assert.True(cost.Any(i => i.ItemId == "scrap_metal"), "pickaxe repair requires scrap metal");

        // Zero affordability with no materials; abundant with plenty of scrap metal.
        Assert.False(RepairSystem.CanAfford(brokenPickaxe, _ => 0), "cannot afford repair with no materials");
        Assert.True(RepairSystem.CanAfford(brokenPickaxe, _ => 100), "can afford repair with plenty of materials");

        // A firearm's repair costs scrap metal.
        var brokenPistol = new ItemStack("kloc7", 1, condition: 0.0f);
        var pistolCost = RepairSystem.GetCost(brokenPistol);
        Assert.True(pistolCost.Count > 0 && pistolCost.Any(i => i.ItemId == "scrap_metal"), "firearm repair costs scrap metal");

        // Equipment has a repair cost too.
        var brokenHelmet = new ItemStack("army_helmet_olive", 1, condition: 0.0f);
        var helmetCost = RepairSystem.GetCost(brokenHelmet);
        Assert.True(helmetCost.Count > 0, "helmet has repair cost");
    }
}
