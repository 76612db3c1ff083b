using System.Diagnostics.CodeAnalysis;
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;

namespace Zalteno.Core.Debug;

/// <summary>The cursor acts, the slots answer, and nothing is deleted on the way.</summary>
public static class InventoryChecks
{
    /// <summary>
    /// Runs every inventory check in order against the live bag, printing each result, and returns
    /// true only when none failed. The bag is left in the demo state afterwards whatever the
    /// outcome.
    /// </summary>
    public static bool Run(PlayerInventory bag)
    {
        var passed = 0;
        var failed = 0;
        // Local function so each check can bump the shared pass and fail tallies that decide the
        // return value.
        void Check(string what, bool ok)
        {
            if (ok) { passed++; GD.Print($"CHECK ok    {what}"); }
            else { failed++; GD.PrintErr($"CHECK FAIL  {what}"); }
        }

        // Every scenario starts from an empty bag, equipment and cursor, so one check's leftovers
        // cannot pass or fail the next.
        Reset(bag);

        // A whole stack is dropped into an empty slot.
        bag.Main[0] = new ItemStack("stone", 5);
        bag.Perform(InventoryOp.Move, SlotRef.Main(0), SlotRef.Main(3));
        Check("a whole stack moves into an empty slot",
            bag.Main[0] == null && bag.Main[3] != null && bag.Main[3]!.Count == 5);

        // Stones stack to the cap and the rest stays where it was.
        Reset(bag);
        bag.Main[0] = new ItemStack("stone", 10);
        bag.Main[1] = new ItemStack("stone", 25);
        // The stack size cap for stone is taken to be 30: 10 moved onto 25 fills the target to 30
        // and leaves 5 in the source.
        bag.Perform(InventoryOp.Move, SlotRef.Main(0), SlotRef.Main(1));
        Check("merging fills to the cap and leaves the rest behind",
            bag.Main[1]?.Count == 30 && bag.Main[0]?.Count == 5);

        // Two different stacks trade places.
        Reset(bag);
        bag.Main[0] = new ItemStack("stone", 3);
        bag.Main[1] = new ItemStack("axe", 1);
        bag.Perform(InventoryOp.Move, SlotRef.Main(0), SlotRef.Main(1));
        Check("two different items trade places",
            bag.Main[0]?.ItemId == "axe" && bag.Main[1]?.ItemId == "stone");

        // Two of an unstackable item stay apart.
        Reset(bag);
        bag.Main[0] = new ItemStack("axe", 1);
        bag.Main[1] = new ItemStack("axe", 1);
        bag.Perform(InventoryOp.Move, SlotRef.Main(0), SlotRef.Main(1));
        Check("two of an unstackable item do not merge",
            bag.Main[0]?.Count == 1 && bag.Main[1]?.Count == 1);

        // A split takes what was asked for onto the cursor; the rest stays.
        Reset(bag);
        bag.Main[0] = new ItemStack("stone", 9);
        // The target slot is not used by a split, so default is passed; 4 of the 9 go to the
        // cursor and 5 stay.
        bag.Perform(InventoryOp.Split, SlotRef.Main(0), default, 4);
        Check("a split takes what was asked for onto the cursor",
            bag.Cursor[0]?.Count == 4 && bag.Main[0]?.Count == 5);

        // Relies on the cursor still holding the 4 from the split above, so no Reset comes between
        // these two steps.
        bag.Perform(InventoryOp.Move, SlotRef.Cursor, SlotRef.Main(2));
        Check("the cursor puts its stack down in an empty slot",
            bag.Main[2]?.Count == 4 && bag.Cursor[0] == null);

        // Right-click deals one item at a time off the cursor.
        Reset(bag);
        bag.Cursor[0] = new ItemStack("nails", 7);
        // An amount of 1 places a single item: 7 on the cursor becomes 1 in the slot and 6 left
        // behind.
        bag.Perform(InventoryOp.Move, SlotRef.Cursor, SlotRef.Main(4), amount: 1);
        Check("a right-click deals one item off the cursor",
            bag.Main[4]?.Count == 1 && bag.Cursor[0]?.Count == 6);

        // One that will not stack cannot be split.
        Reset(bag);
        bag.Main[0] = new ItemStack("axe", 1);
        bag.Perform(InventoryOp.Split, SlotRef.Main(0), default, 1);
        Check("an unstackable item cannot be split", bag.Main[0] != null && bag.Cursor[0] == null);

        // Shift-click files a hotbar stack away into storage.
        Reset(bag);
        bag.Main[2] = new ItemStack("cloth", 4);
        bag.Perform(InventoryOp.QuickMove, SlotRef.Main(2));
        // Slots 0 to 8 are taken to be the hotbar, so a quick move from slot 2 must land at index
        // 9 or later.
        Check("quick move sends a hotbar stack back into storage",
            bag.Main[2] == null && bag.Main.IndexOf("cloth") >= 9);

        // Equipment only takes the right shape, and only with the item itself.
        Reset(bag);
        bag.Main[0] = new ItemStack("cap");
        bag.Perform(InventoryOp.Move, SlotRef.Main(0), SlotRef.Equipment(EquipSlot.Feet));
        Check("a hat will not go on the feet", bag.Main[0]?.ItemId == "cap");

        // Wearing a pack grants storage; taking it off takes the slots back and
        // keeps what was in them.
        Reset(bag);
        bag.Main[0] = new ItemStack("hiking_pack");
        // Captured before wearing the pack so the granted 20 slots can be checked and indexed past
        // the old size.
        var before = bag.Main.Size;
        bag.Perform(InventoryOp.Use, SlotRef.Main(0));
        Check("wearing a pack grants its slots",
            bag.Main.Size == before + 20 && bag.Worn(EquipSlot.Back)?.ItemId == "hiking_pack");
        // Placed in a slot that only exists while the pack is worn, to see whether removal keeps
        // or drops it.
        bag.Main[before + 5] = new ItemStack("stone", 2); // a pickup into a new slot

        // Ground count before removal; with no drop field the count is taken as 0.
        var onGround = DropField.Current?.Items.Count ?? 0;
        bag.Perform(InventoryOp.Use, SlotRef.Equipment(EquipSlot.Back));
        Check("taking the pack off takes the slots back",
            bag.Main.Size == before && bag.Worn(EquipSlot.Back) == null);
        // Either outcome passes: the stone was moved back into remaining slots, or it was dropped
        // so the ground count rose.
        Check("what was in those slots is kept, not deleted",
            bag.Main.CountOf("stone") == 2 || (DropField.Current?.Items.Count ?? 0) > onGround);

        // Partial and complete dropping onto the world.
        Reset(bag);
        bag.Main[0] = new ItemStack("stone", 4);
        onGround = DropField.Current?.Items.Count ?? 0;
        bag.Perform(InventoryOp.Drop, SlotRef.Main(0), default, amount: 1);
        Check("dropping one leaves the rest in the slot",
            bag.Main[0]?.Count == 3 && (DropField.Current?.Items.Count ?? 0) == onGround + 1);
        // With no amount the whole remaining stack is dropped, so the ground count ends at two
        // more than before.
        bag.Perform(InventoryOp.Drop, SlotRef.Main(0));
        Check("dropping the rest empties the slot",
            bag.Main[0] == null && (DropField.Current?.Items.Count ?? 0) == onGround + 2);

        // Making things: the job takes what it costs as soon as it is queued.
        Reset(bag);
        bag.Main[0] = new ItemStack("plant_fibre", 3);
        bag.RequestCraft("rope");
        Check("queuing a recipe takes its materials there and then",
            bag.Crafting.Count == 1 && bag.Main.CountOf("plant_fibre") == 0
            && bag.Main.CountOf("rope") == 0);

        // Saving mid-craft refunds every queued job into the bag it saves.
        var saved = new Inventory(1, "saved");
        // The save is applied to a separate one-slot inventory so the refund can be seen there
        // while the live bag and queue stay unchanged.
        saved.ApplyArray(bag.SaveMain());
        Check("saving mid-craft refunds the queued materials into the saved bag only",
            saved.CountOf("plant_fibre") == 3
            && bag.Main.CountOf("plant_fibre") == 0 && bag.Crafting.Count == 1);

        // The job runs on its own clock.
        Work(bag, 1f);
        // After one second the rope is still missing, so the recipe takes longer than that; by six
        // seconds in total it is done.
        Check("a job in progress has not produced anything yet",
            bag.Crafting.Count == 1 && bag.Main.CountOf("rope") == 0);
        Work(bag, 5f);
        Check("the job finishes on its own clock and grants the output",
            bag.Crafting.Count == 0 && bag.Main.CountOf("rope") == 1);

        // Cancelling gives the materials back, not the item.
        Reset(bag);
        bag.Main[0] = new ItemStack("plant_fibre", 3);
        bag.RequestCraft("rope");
        bag.RequestCancelCraft(0);
        Check("cancelling a job gives the whole cost back",
            bag.Crafting.Count == 0 && bag.Main.CountOf("plant_fibre") == 3
            && bag.Main.CountOf("rope") == 0);

        // One set of materials pays for one job only.
        Reset(bag);
        bag.Main[0] = new ItemStack("plant_fibre", 3);
        // Only the first attempt can pay the 3 fibre; the other seven must be refused, leaving one
        // job.
        for (var attempt = 0; attempt < 8; attempt++) bag.RequestCraft("rope");
        Check("a recipe cannot be queued twice off one set of materials", bag.Crafting.Count == 1);
        // Cancels the one job so its refund does not leak into the following scenario, even though
        // Reset comes next.
        bag.RequestCancelCraft(0);

        // A station's recipes only queue beside the station itself. Place one
        // where the probe stands, then test again.
        Reset(bag);
        bag.Main[0] = new ItemStack("scrap_metal", 2);
        bag.Main[1] = new ItemStack("rope", 1);
        // Reach is read first so the check holds either way: the knife queues exactly when a
        // workbench already stands near the body.
        var inReach = bag.StationInReach("workbench");
        bag.RequestCraft("knife");
        Check("a station recipe is queued only where its station is in reach",
            (bag.Crafting.Count == 1) == inReach);
        while (bag.Crafting.Count > 0) bag.RequestCancelCraft(0);

        // Assumes the body is a Node3D; the bench is set 1.5 units along X and lowered onto the
        // terrain height when a world exists.
        var ahead = ((Node3D)bag.Body!).GlobalPosition + new Vector3(1.5f, 0f, 0f);
        ahead.Y = WorldRuntime.Current?.HeightAt(ahead.X, ahead.Z) ?? ahead.Y;
        // A null result means the placement was refused, so the remaining station checks are
        // skipped rather than failed.
        if (BuildField.Current?.ServerPlace("workbench", ahead, 0f) != null)
        {
            Check("a placed workbench puts its station in reach", bag.StationInReach("workbench"));
            Reset(bag);
            bag.Main[0] = new ItemStack("scrap_metal", 2);
            bag.Main[1] = new ItemStack("rope", 1);
            bag.RequestCraft("knife");
            Check("a bench in reach unlocks the recipes that need one",
                bag.Crafting.Count == 1);
            while (bag.Crafting.Count > 0) bag.RequestCancelCraft(0);
        }
        else GD.Print("CHECK skip  no workbench could be placed here; station checks stop at the refusal");

        LeaveDemoState(bag);
        GD.Print($"CHECK {passed} passed, {failed} failed");
        return failed == 0;
    }

    /// <summary>A clean bag, carrying what a session is built to show off.</summary>
    private static void LeaveDemoState(PlayerInventory bag)
    {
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
        // Use on slot 19 wears each item in turn, so the slot is refilled before the satchel is
        // used.
        bag.Perform(InventoryOp.Use, SlotRef.Main(19));
        bag.Main[19] = new ItemStack("satchel", 1);
        bag.Perform(InventoryOp.Use, SlotRef.Main(19));

        bag.Cursor[0] = new ItemStack("stone", 4);
        bag.Main[15] = new ItemStack("stone", 16);
        bag.Main[16] = new ItemStack("scrap_metal", 5);
        bag.Main[17] = new ItemStack("hide", 2);
        bag.Main[18] = new ItemStack("rope", 2);
        // Both jobs are queued and then worked for nine seconds, so the session opens with
        // crafting already progressed.
        bag.RequestCraft("forge");
        bag.RequestCraft("knife");
        Work(bag, 9);
    }

    private static void Work(PlayerInventory bag, float seconds)
    {
        // Steps in fixed 0.1 second frames so job timing does not depend on real frame rate; 1
        // second is about ten frames.
        for (var time = 0f; time < seconds; time += 0.1f) bag._Process(0.1f);
    }

    private static void Reset(PlayerInventory bag)
    {
        bag.Main.Clear();
        bag.Equipment.Clear();
        bag.Cursor.Clear();
    }
}
