/*
 * Runs a scripted series of behaviour checks against a live PlayerInventory. Each case clears the
 * slots, sets stacks directly, drives the inventory through Perform, the craft requests,
 * ServerRestore or its own _Process, and records the outcome through the local Check function. The
 * sections cover slot mechanics, worn bags, world drops, timed crafting with save and restore, and
 * station requirements. Repair is covered only when a workbench can be placed beside the player.
 * It returns true only when no check failed, and it finishes by leaving a filled demo inventory
 * with jobs queued.
 */
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Drops;

namespace Zalteno.Core.Debug.Checks;

public static class InventoryChecks
{
    // The inventory's behaviour, checked against a live inventory.
    public static bool Run(PlayerInventory bag)
    {
        int passed = 0, failed = 0;
        // A local function that captures the passed and failed counters, so every case adds to the
        // one tally printed at the end.
        void Check(string what, bool ok)
        {
            if (ok) { passed++; GD.Print("CHECK ok    " + what); }
            else { failed++; GD.PrintErr("CHECK FAIL  " + what); }
        }

        // ----- inventory mechanics, straight on the slot arrays -----
        Reset(bag);
        bag.Main[0] = new ItemStack("stone", 5);
        bag.Perform(InventoryOp.Move, SlotRef.Main(0), SlotRef.Main(3));
        Check("a whole stack moves into an empty slot", bag.Main[0] is null && bag.Main[3]?.Count == 5);

        Reset(bag);
        bag.Main[0] = new ItemStack("stone", 10);
        bag.Main[1] = new ItemStack("stone", 25);
        bag.Perform(InventoryOp.Move, SlotRef.Main(0), SlotRef.Main(1));
        // The expected numbers assume a stone stack cap of 30: moving 10 onto 25 fills slot 1 to
        // 30 and leaves 5 behind in slot 0.
        Check("merging fills to the cap and leaves the rest behind",
            bag.Main[1]?.Count == 30 && bag.Main[0]?.Count == 5);

        Reset(bag);
        bag.Main[0] = new ItemStack("stone", 3);
        bag.Main[1] = new ItemStack("axe");
        bag.Perform(InventoryOp.Move, SlotRef.Main(0), SlotRef.Main(1));
        Check("two different items trade places", bag.Main[0]?.ItemId == "axe" && bag.Main[1]?.ItemId == "stone");

        Reset(bag);
        bag.Main[0] = new ItemStack("axe");
        bag.Main[1] = new ItemStack("axe");
        bag.Perform(InventoryOp.Move, SlotRef.Main(0), SlotRef.Main(1));
        Check("two of an unstackable item do not merge", bag.Main[0]?.Count == 1 && bag.Main[1]?.Count == 1);

        Reset(bag);
        bag.Main[0] = new ItemStack("stone", 9);
        // A split has no target slot, so default is passed; taking 4 from 9 should leave 5 in the
        // slot and 4 on the cursor.
        bag.Perform(InventoryOp.Split, SlotRef.Main(0), default, 4);
        Check("a split takes what was asked for onto the cursor", bag.Cursor[0]?.Count == 4 && bag.Main[0]?.Count == 5);
        bag.Perform(InventoryOp.Move, SlotRef.Cursor, SlotRef.Main(2));
        Check("the cursor puts its stack down in an empty slot", bag.Main[2]?.Count == 4 && bag.Cursor[0] is null);

        Reset(bag);
        bag.Cursor[0] = new ItemStack("nails", 7);
        // The trailing 1 limits the move to one item, so 7 on the cursor becomes 6, with 1 in the
        // slot.
        bag.Perform(InventoryOp.Move, SlotRef.Cursor, SlotRef.Main(4), 1);
        Check("a right-click deals one item off the cursor", bag.Main[4]?.Count == 1 && bag.Cursor[0]?.Count == 6);

        Reset(bag);
        bag.Main[0] = new ItemStack("axe");
        bag.Perform(InventoryOp.Split, SlotRef.Main(0), default, 1);
        Check("an unstackable item cannot be split", bag.Main[0] is not null && bag.Cursor[0] is null);

        Reset(bag);
        bag.Main[2] = new ItemStack("cloth", 4);
        bag.Perform(InventoryOp.QuickMove, SlotRef.Main(2));
        // The index test assumes slots 0 to 8 are the hotbar and storage starts at 9.
        Check("quick move sends a hotbar stack back into storage", bag.Main[2] is null && bag.Main.IndexOf("cloth") >= 9);

        Reset(bag);
        bag.Main[0] = new ItemStack("cap");
        bag.Perform(InventoryOp.Move, SlotRef.Main(0), SlotRef.Equipment(EquipSlot.Feet));
        // A refused equip must leave the cap where it was.
        Check("a hat will not go on the feet", bag.Main[0]?.ItemId == "cap");

        // ----- clothing and the bags it carries -----
        Reset(bag);
        bag.Main[0] = new ItemStack("hiking_pack");
        int before = bag.Main.Size;
        bag.Perform(InventoryOp.Use, SlotRef.Main(0));
        // The check expects the hiking pack to add exactly 20 main slots.
        Check("wearing a pack grants its slots", bag.Main.Size == before + 20
            && bag.Worn(EquipSlot.Back)?.ItemId == "hiking_pack");

        // before + 5 lies inside the slots the pack added. Removing the pack must either move the
        // stones into the remaining slots or drop them into the world, and the check accepts
        // either outcome.
        bag.Main[before + 5] = new ItemStack("stone", 2);
        // A missing DropField counts as zero drops.
        int dropsBefore = DropField.Current?.Items.Count ?? 0;
        bag.Perform(InventoryOp.Use, SlotRef.Equipment(EquipSlot.Back));
        Check("taking the pack off takes the slots back", bag.Main.Size == before && bag.Worn(EquipSlot.Back) is null);
        Check("what was in those slots is kept, not deleted",
            bag.Main.CountOf("stone") == 2 || (DropField.Current?.Items.Count ?? 0) > dropsBefore);

        // ----- dropping into the world -----
        Reset(bag);
        bag.Main[0] = new ItemStack("stone", 4);
        dropsBefore = DropField.Current?.Items.Count ?? 0;
        bag.Perform(InventoryOp.Drop, SlotRef.Main(0), default, 1);
        Check("dropping one leaves the rest in the slot", bag.Main[0]?.Count == 3
            && (DropField.Current?.Items.Count ?? 0) == dropsBefore + 1);
        bag.Perform(InventoryOp.Drop, SlotRef.Main(0));
        Check("dropping the rest empties the slot", bag.Main[0] is null
            && (DropField.Current?.Items.Count ?? 0) == dropsBefore + 2);

        // ----- crafting: a job on a clock, versus one instant step -----
        Reset(bag);
        bag.Main[0] = new ItemStack("plant_fibre", 3);
        bag.RequestCraft("rope");
        // Materials are taken when the job is queued, and the rope appears only when the job
        // finishes.
        Check("queuing a recipe takes its materials there and then",
            bag.Crafting.Count == 1 && bag.Main.CountOf("plant_fibre") == 0 && bag.Main.CountOf("rope") == 0);

        Work(bag, 1.0f);
        // The time left after one second of work is recorded so the restored job can be compared
        // with it.
        float progressed = bag.Crafting[0].Remaining;

        // A save is handed back to the inventory. The work already done must survive that,
        // and the reload must not refund the materials.
        Godot.Collections.Dictionary body = new()
        {
            ["main"]      = bag.Main.ToArray(),
            ["equipment"] = bag.Equipment.ToArray(),
            ["crafting"]  = bag.SaveCrafting(),
        };
        // The restore gets the inventory's own main and equipment arrays back, so only crafting
        // progress and the absence of a refund are under test.
        bag.ServerRestore(body);
        Check("a saved queue comes back with its progress and without a refund",
            bag.Crafting.Count == 1 && bag.Crafting[0].RecipeId == "rope"
            && Godot.Mathf.IsEqualApprox(bag.Crafting[0].Remaining, progressed)
            && bag.Main.CountOf("plant_fibre") == 0);

        // A saved queue of [id, seconds] pairs with an unknown recipe and an overlong time left.
        bag.ServerRestore(new Godot.Collections.Dictionary
        {
            ["main"]      = new Godot.Collections.Array(),
            ["equipment"] = bag.Equipment.ToArray(),
            ["crafting"]  = new Godot.Collections.Array
            {
                new Godot.Collections.Array { "no_such_recipe", 1.0 },
                new Godot.Collections.Array { "rope", 999.0 },
            },
        });
        // The unknown recipe must be dropped and the 999 seconds clamped to the recipe's total,
        // leaving a single job.
        Check("a restore skips unknown recipes and clamps the time left",
            bag.Crafting.Count == 1 && bag.Crafting[0].Remaining <= bag.Crafting[0].TotalSeconds);
        Work(bag, 1.0f);
        Check("a job in progress has not produced anything yet", bag.Crafting.Count == 1 && bag.Main.CountOf("rope") == 0);

        Work(bag, 5.0f);
        // Taken together with the previous check, this expects the clamped time to be more than
        // one second and no more than six.
        Check("the job finishes on its own clock and grants the output", bag.Crafting.Count == 0 && bag.Main.CountOf("rope") == 1);

        // The refund: cancelling a job puts back exactly what it consumed at the start.
        Reset(bag);
        bag.Main[0] = new ItemStack("plant_fibre", 3);
        bag.RequestCraft("rope");
        bag.RequestCancelCraft(0);
        Check("cancelling a job gives the whole cost back",
            bag.Crafting.Count == 0 && bag.Main.CountOf("plant_fibre") == 3 && bag.Main.CountOf("rope") == 0);

        // One set of materials queues one job only.
        Reset(bag);
        bag.Main[0] = new ItemStack("plant_fibre", 3);
        // Eight requests with materials for one should queue exactly one job.
        for (int i = 0; i < 8; i++) bag.RequestCraft("rope");
        Check("a recipe cannot be queued twice off one set of materials", bag.Crafting.Count == 1);
        bag.RequestCancelCraft(0);

        // A recipe that needs a bench only crafts near one.
        Reset(bag);
        bag.Main[0] = new ItemStack("scrap_metal", 2);
        bag.Main[1] = new ItemStack("rope");
        bool hadBench = bag.StationInReach("workbench");
        bag.RequestCraft("knife");
        // The expression parses as (Count == 1) == hadBench. It passes when a job was queued
        // exactly when a bench was already in reach, and when neither happened.
        Check("a station recipe is queued only where its station is in reach", bag.Crafting.Count == 1 == hadBench);
        while (bag.Crafting.Count > 0) bag.RequestCancelCraft(0);

        // ----- a placed station puts itself in reach -----
        Vector3 spot = bag.Body.GlobalPosition + new Vector3(1.5f, 0f, 0f);
        // The spot is dropped to the ground height when a world runtime exists.
        spot.Y = WorldRuntime.Current?.HeightAt(spot.X, spot.Z) ?? spot.Y;

        // A null result from ServerPlace means the placement was refused.
        bool placed = BuildField.Current?.ServerPlace("workbench", spot, 0f) is not null;
        if (placed)
        {
            Check("a placed workbench puts its station in reach", bag.StationInReach("workbench"));

            Reset(bag);
            bag.Main[0] = new ItemStack("scrap_metal", 2);
            bag.Main[1] = new ItemStack("rope");
            bag.RequestCraft("knife");
            Check("a bench in reach unlocks the recipes that need one", bag.Crafting.Count == 1);
            while (bag.Crafting.Count > 0) bag.RequestCancelCraft(0);

            // ----- repair: a broken pickaxe, and the workbench that fixes it -----
            Reset(bag);
            // A condition of 0.0 creates a pickaxe that should already count as broken.
            bag.Main[0] = new ItemStack("pickaxe", 1, 0.0f);
            bag.Main[1] = new ItemStack("scrap_metal", 5);
            bag.Main[2] = new ItemStack("wood_log", 5);
            bag.Main[3] = new ItemStack("rope", 5);

            string broken = "broken item does not disappear and is marked broken";
            Check(broken,
                       bag.Main[0] is { IsBroken: true });

            // Slots 1 to 3 hold possible repair materials; only the drop in scrap metal is checked
            // afterwards.
            bag.Perform(InventoryOp.Repair, SlotRef.Main(0));
            string repaired = "workbench repairs broken item to full condition";
            Check(repaired,
                       bag.Main[0] is { IsBroken: false, Condition: >= 0.999f });
            Check("workbench repair consumes materials",
                       bag.Main[1]?.Count < 5);
        }
        else
            GD.Print("CHECK skip  no workbench could be placed here; station checks stop at the refusal");

        LeaveDemoState(bag);
        GD.Print($"CHECK {passed} passed, {failed} failed");
        return failed == 0;
    }

    // Leave the inventory filled, with bags worn and recipes queued, so the panel has
    // something to show after a run.
    private static void LeaveDemoState(PlayerInventory bag)
    {
        // Reset does not touch the crafting queue, which is why the checks above cancel their own
        // jobs.
        Reset(bag);
        bag.Main[0] = new ItemStack("axe");
        bag.Main[1] = new ItemStack("torch", 2);
        bag.Main[2] = new ItemStack("bandage", 3);
        bag.Main[3] = new ItemStack("canned_beans", 2);
        bag.Main[4] = new ItemStack("water_bottle");
        bag.Main[5] = new ItemStack("wood_log", 3);
        bag.Main[12] = new ItemStack("scrap_metal", 9);
        bag.Main[13] = new ItemStack("nails", 64);
        bag.Main[14] = new ItemStack("berries", 12);

        bag.Main[19] = new ItemStack("cargo_trousers");
        // Slot 19 is refilled between the two Use calls, so the same slot stages both garments.
        bag.Perform(InventoryOp.Use, SlotRef.Main(19));
        bag.Main[19] = new ItemStack("satchel");
        bag.Perform(InventoryOp.Use, SlotRef.Main(19));

        // A stack left on the cursor, the way an interrupted split leaves one.
        bag.Cursor[0] = new ItemStack("stone", 4);
        bag.Main[15] = new ItemStack("stone", 16);
        bag.Main[16] = new ItemStack("scrap_metal", 5);
        bag.Main[17] = new ItemStack("hide", 2);
        bag.Main[18] = new ItemStack("rope", 2);

        // Two jobs queued, then worked on for a while.
        bag.RequestCraft("forge");
        bag.RequestCraft("knife");
        Work(bag, 9.0f);
    }

    // Ticks in steps of a tenth of a second.
    private static void Work(PlayerInventory bag, float seconds)
    {
        // t accumulates 0.1f steps, so rounding can make the tick count differ by one from seconds
        // × 10.
        for (float t = 0f; t < seconds; t += 0.1f)
            bag._Process(0.1f);
    }

    private static void Reset(PlayerInventory bag)
    {
        bag.Main.Clear();
        bag.Equipment.Clear();
        bag.Cursor.Clear();
    }
}
