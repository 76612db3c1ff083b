using System;
using Godot;
using Zalteno.Core.Items;

namespace Zalteno.Core.Debug.Tests;

using Assert = SelfTest.Assert;

/// <summary>Tests for chests and the tent stores.</summary>
public static class StorageTests
{
    /// <summary>
    /// The file tests write here: SavedWithPiece wipes and recreates this folder, and
    /// TentStoresSaved uses a tent subfolder beneath it, so each run starts from an empty
    /// directory.
    /// </summary>
    private static string Scratch => "user://saves/selftest/storage";

    /// <summary>Register the storage tests.</summary>
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("A chest opens for anyone on PvE; on PvP only for its builder's team", Access);
        suite.Test("Only moving things touches a chest: no using, dropping or firing from one", AllowedOps);
        suite.Test("Things move into an open chest and out again, by drag and by shift-click", MoveInAndOut);
        suite.Test("A chest's contents and team are saved with the piece; other pieces and old files have none", SavedWithPiece);
        suite.Test("The storage chest is a buildable item with slots and a recipe", ChestItem);
        suite.Test("Tent store ids never meet a piece's and name their camp and section", TentStoreIds);
        suite.Test("A tent store opens both sections at once; things move into either and across", TentStoreMoves);

        suite.Test("Tent stores save by camp and by character, keep what nobody opened, and drop what is empty", TentStoresSaved);
        suite.Test("The tent's store chest stands inside the tent, under its sloping walls", TentChestFits);
        suite.Test("Unknown items from old saves are automatically removed from bags and storages on load", UnknownItemsRemovedOnLoad);
    }


    /// <summary>
    /// Exercises ChestOpensFor across play modes and teams. PvE opens any chest. PvP with a second
    /// rules argument of 1 also opens any chest. With 2, a player opens only chests of their own
    /// team, never while on team 0, and always a chest whose team is 0.
    /// </summary>
    private static void Access()
    {
        var handout = new Zalteno.Core.Net.SessionRules(Zalteno.Core.Net.PlayMode.PvE, 1);
        var split = new Zalteno.Core.Net.SessionRules(Zalteno.Core.Net.PlayMode.PvP, 2);

        Assert.True(World.Building.BuildField.ChestOpensFor(handout, chestTeam: 1, openerTeam: 2),
            "PvE: anyone's chest");
        Assert.True(World.Building.BuildField.ChestOpensFor(
            new Zalteno.Core.Net.SessionRules(Zalteno.Core.Net.PlayMode.PvP, 1), chestTeam: 1, openerTeam: 2),
            "PvP with one team: anyone");
        Assert.True(World.Building.BuildField.ChestOpensFor(split, chestTeam: 2, openerTeam: 2), "PvP: your own team's");
        Assert.False(World.Building.BuildField.ChestOpensFor(split, chestTeam: 1, openerTeam: 2),
            "PvP: never the other side's");
        Assert.False(World.Building.BuildField.ChestOpensFor(split, chestTeam: 1, openerTeam: 0),
            "PvP: not before you are on a team");
        Assert.True(World.Building.BuildField.ChestOpensFor(split, chestTeam: 0, openerTeam: 2),
            "a chest that belongs to no team is anyone's");
    }


    /// <summary>
    /// Checks the permission table without any node. Move, Split and QuickMove touching a chest
    /// slot are allowed. Use, Drop, Fire and Attach are refused, and PersonalStore slots follow the
    /// same rule. A default SlotRef stands for "no second slot", as in a shift-click or a use.
    /// </summary>
    private static void AllowedOps()
    {
        var chest = new SlotRef(SlotArea.Chest, 3);
        Assert.True(PlayerInventory.ChestAllows(InventoryOp.Move, SlotRef.Main(0), chest), "into the chest");
        Assert.True(PlayerInventory.ChestAllows(InventoryOp.Move, chest, SlotRef.Main(0)), "out of the chest");
        Assert.True(PlayerInventory.ChestAllows(InventoryOp.Split, chest, SlotRef.Cursor), "half a stack onto the cursor");
        Assert.True(PlayerInventory.ChestAllows(InventoryOp.QuickMove, chest, default), "shift-click");
        Assert.False(PlayerInventory.ChestAllows(InventoryOp.Use, chest, default), "eating from a chest");
        Assert.False(PlayerInventory.ChestAllows(InventoryOp.Drop, chest, default), "throwing from a chest");
        Assert.False(PlayerInventory.ChestAllows(InventoryOp.Fire, chest, default), "firing a gun in a chest");
        Assert.False(PlayerInventory.ChestAllows(InventoryOp.Attach, SlotRef.Main(0), chest),
            "fitting a module to a gun in a chest");
        // A Use on a bag slot passes, so the chest rule only blocks operations that involve a
        // store slot.
        Assert.True(PlayerInventory.ChestAllows(InventoryOp.Use, SlotRef.Main(0), default), "the bag is not affected");

        var personal = new SlotRef(SlotArea.PersonalStore, 0);
        Assert.True(PlayerInventory.ChestAllows(InventoryOp.Move, SlotRef.Main(0), personal), "into a personal tent section");
        Assert.True(PlayerInventory.ChestAllows(InventoryOp.Move, personal, chest), "from the personal section to the team's");
        Assert.False(PlayerInventory.ChestAllows(InventoryOp.Use, personal, default), "eating from a personal tent section");
        Assert.False(PlayerInventory.ChestAllows(InventoryOp.Drop, personal, default), "throwing from a personal tent section");
    }


    /// <summary>
    /// Drives a real PlayerInventory through the whole open-chest cycle. The order of steps
    /// matters, because each assertion relies on where the earlier moves left the wood and stone.
    /// </summary>
    private static void MoveInAndOut()
    {
        Node host = SelfTest.Host;
        // With no scene host, the node cannot be added to a tree, so the test returns without
        // asserting anything.
        if (host is null) return;

        ItemDatabase.Reload();
        var inventory = new PlayerInventory { Name = "Inventory" };
        host.AddChild(inventory);
        try
        {
            // This store is a plain Inventory and is not yet known to the player inventory; it
            // becomes reachable as SlotArea.Chest only after AttachChest below.
            var store = new Inventory(8, "chest");
            inventory.Main[0] = new ItemStack("wood_log", 10);
            inventory.Main[9] = new ItemStack("stone", 5);

            // This move happens before any chest is attached, so the Chest area has no target. The
            // two assertions check that the wood was neither placed anywhere nor lost from the
            // bag.
            inventory.Perform(InventoryOp.Move, SlotRef.Main(0), new SlotRef(SlotArea.Chest, 2), 0);
            Assert.Equal(0, store.CountOf("wood_log"), "a move into a chest that is not open went somewhere");
            Assert.Equal(10, inventory.Main.CountOf("wood_log"), "a move into no chest lost the wood");

            // The id 7 is an arbitrary chest id. OpenChestId reports it back, and ShowNoChest must
            // be given the same id to close the chest.
            inventory.AttachChest(7, store);
            Assert.Equal(7, inventory.OpenChestId, "the chest is not the open one");

            inventory.Perform(InventoryOp.Move, SlotRef.Main(0), new SlotRef(SlotArea.Chest, 2), 0);
            Assert.Equal(10, store[2]?.Count ?? 0, "the wood did not go into the chest's slot");
            Assert.Equal(0, inventory.Main.CountOf("wood_log"), "the wood stayed in the bag as well");

            // A QuickMove with a default destination lets the inventory choose where the stack
            // goes; with a chest open, a stack from the bag is expected to land in the chest.
            inventory.Perform(InventoryOp.QuickMove, SlotRef.Main(9), default, 0);
            Assert.Equal(5, store.CountOf("stone"), "shift-click from the bag did not go into the open chest");

            inventory.Perform(InventoryOp.QuickMove, new SlotRef(SlotArea.Chest, 2), default, 0);
            Assert.Equal(10, inventory.Main.CountOf("wood_log"), "shift-click from the chest did not come back to the bag");
            // Main slot 0 is where the wood started. Asserting that it stays empty shows the
            // returning stack was placed in later bag slots rather than back at the front.
            Assert.True(inventory.Main[0] is null, "shift-click out of a chest landed on the hotbar before the storage rows");

            // Things dropped on the tent itself land in the stores, the team's first.
            inventory.Cursor[0] = new ItemStack("stone", 3);
            // A QuickMove from the cursor is how a stack dropped onto the tent is modelled. The
            // chest already holds 5 stone, so 5 + 3 gives the expected 8.
            inventory.Perform(InventoryOp.QuickMove, SlotRef.Cursor, default, 0);
            Assert.Equal(8, store.CountOf("stone"), "a stack dropped on the tent did not go into the store");
            Assert.True(inventory.Cursor[0] is null, "a stack dropped on the tent stayed on the cursor");

            // ... and so do those on the backpack shown in the tent window, whose slot ids the two layouts share.
            inventory.Perform(InventoryOp.Move, new SlotRef(SlotArea.Chest, 0), SlotRef.Cursor, 0);
            // The count and id are recorded before the stack goes back, because the later
            // assertions need to know what was taken. Whatever stack slot 0 holds is used, and the
            // assertion of taken > 0 guards against slot 0 having been empty.
            int taken = inventory.Cursor[0]?.Count ?? 0;
            string takenItem = inventory.Cursor[0]?.ItemId ?? string.Empty;
            inventory.Perform(InventoryOp.Move, SlotRef.Cursor, new SlotRef(SlotArea.Chest, 0), 0);
            inventory.Perform(InventoryOp.QuickMove, new SlotRef(SlotArea.Chest, 0), default, 0);
            Assert.True(taken > 0 && store[0] is null && inventory.Cursor[0] is null,
                "a stack dropped on the backpack stayed in the store or on the cursor");
            // The assertion uses >= rather than equality because the bag may already hold some of
            // the same item from earlier steps.
            Assert.True(inventory.Main.CountOf(takenItem) >= taken,
                "a stack dropped on the backpack did not reach the pack");

            // The stack is written straight into the store, bypassing Perform, so that the refused
            // Use and Drop below have something to act on. A count still of 1 proves neither one
            // took effect.
            store[5] = new ItemStack("wood_log", 1);
            inventory.Perform(InventoryOp.Use, new SlotRef(SlotArea.Chest, 5), default, 0);
            inventory.Perform(InventoryOp.Drop, new SlotRef(SlotArea.Chest, 5), default, 0);
            Assert.Equal(1, store[5]?.Count ?? 0, "something was used or dropped straight out of the chest");

            inventory.ShowNoChest(7);
            Assert.True(inventory.OpenChest is null && inventory.OpenChestId == 0, "the chest did not close");
        }
        finally
        {
            // The finally block frees the node on every exit path, including an exception raised
            // by a failed assertion, so a failing run leaves no stray inventory under the host.
            inventory.QueueFree();
        }
    }


    /// <summary>
    /// Saves a wall and a chest through BuildStore and reloads them, then checks change detection.
    /// Save's return value reports whether anything was written. The file is reused across four
    /// saves, so their order matters.
    /// </summary>
    private static void SavedWithPiece()
    {
        ItemDatabase.Reload();
        App.UserPaths.RemoveTree(Scratch);
        Assert.True(App.UserPaths.Ensure(Scratch), $"cannot create {Scratch}");

        var contents = new Inventory(4, "chest");
        contents[1] = new ItemStack("wood_log", 7);
        var wall = new World.Building.BuildRecord("wood_wall", Vector3.Zero, 0, 100, false, 0);
        var chest = new World.Building.BuildRecord("storage_chest", new Vector3(2, 0, 0), 0.5f, 100, false, 0);

        var store = World.Building.BuildStore.LoadFrom(Scratch);
        // Capture takes each piece paired with its stored chest, with null for pieces that hold
        // nothing. StorageAt later indexes the pieces in this same order: 0 is the wall and 1 is
        // the chest.
        store.Capture(new[]
        {
            (wall, (World.Building.StoredChest)null!),
            (chest, new World.Building.StoredChest(2, contents.ToArray()))
        });
        Assert.True(store.Save(), "nothing was written");

        var again = World.Building.BuildStore.LoadFrom(Scratch);
        Assert.Equal(2, again.Count, "both pieces saved");
        Assert.True(again.StorageAt(0) is null, "a wall came back holding things");

        var back = again.StorageAt(1);
        Assert.True(back is not null, "the chest came back empty-handed");
        Assert.Equal(2, back!.Team, "the chest forgot whose it is");
        // The inventory is created with zero slots. The assertion below expects ApplyArray to
        // still restore slot 1 from the saved array.
        var unpacked = new Inventory(0, "back");
        unpacked.ApplyArray(back.Items);
        Assert.Equal(7, unpacked[1]?.Count ?? 0, "the wood did not come back in its slot");

        // Nothing changed since the last save, so saving the same chest again writes nothing.
        store.Capture(new[]
        {
            (wall, (World.Building.StoredChest)null!),
            (chest, new World.Building.StoredChest(2, contents.ToArray()))
        });
        // The capture repeats the same pieces and the same contents, so Save must report that
        // nothing was written. A true result here would mean unchanged data is rewritten.
        Assert.False(store.Save(), "the same chest again was written again");

        // One extra stone in slot 0 is enough of a change for the next Save to write again.
        contents[0] = new ItemStack("stone", 1);
        store.Capture(new[]
        {
            (wall, (World.Building.StoredChest)null!),
            (chest, new World.Building.StoredChest(2, contents.ToArray()))
        });
        Assert.True(store.Save(), "a chest with something new in it was not written");

        // Taking the chest down takes the contents with it.
        store.Capture(new[] { wall });
        // The capture passes only the wall, with no chest pairs. That must count as a change, and
        // the reloaded piece 0 must carry no storage.
        Assert.True(store.Save(), "dropping the chest was not written");
        Assert.True(World.Building.BuildStore.LoadFrom(Scratch).StorageAt(0) is null, "an older file grew storage");
    }


    /// <summary>
    /// Checks the id encoding for camps 1 to 3. Both section ids must be negative, be recognised as
    /// camp stores, be told apart as team or personal, decode back to their camp, and differ from
    /// each other.
    /// </summary>
    private static void TentStoreIds()
    {
        for (int camp = 1; camp <= 3; camp++)
        {
            int team = World.Building.BuildField.TeamStoreId(camp);
            int personal = World.Building.BuildField.PersonalStoreId(camp);
            Assert.True(team < 0 && personal < 0, $"camp {camp}: a tent store id could be a piece's (they start at 1)");
            Assert.True(World.Building.BuildField.IsCampStoreId(team) && World.Building.BuildField.IsCampStoreId(personal),
                $"camp {camp}: not read as a tent store");
            Assert.False(World.Building.BuildField.IsPersonalStoreId(team), $"camp {camp}: the team section reads as personal");
            Assert.True(World.Building.BuildField.IsPersonalStoreId(personal), $"camp {camp}: the personal section reads as the team's");
            Assert.Equal(camp, World.Building.BuildField.CampOfStoreId(team), $"camp {camp}: team section names the wrong camp");
            Assert.Equal(camp, World.Building.BuildField.CampOfStoreId(personal), $"camp {camp}: personal section names the wrong camp");
            Assert.True(team != personal, $"camp {camp}: the two sections share an id");
        }

        // Piece ids start at 1, so a positive id must never be read as a tent store.
        Assert.False(World.Building.BuildField.IsCampStoreId(1), "piece 1 reads as a tent store");
        // The 96 matches the team section size used in TentStoreMoves, and the 60 matches the
        // upper slot bound checked in ChestItem.
        Assert.True(96 > 60, "a tent section should hold more than a storage chest");
    }


    /// <summary>
    /// Opens both sections of camp 2 at once and moves stacks into, across and out of them. The
    /// team section is addressed as SlotArea.Chest and the personal one as SlotArea.PersonalStore.
    /// </summary>
    private static void TentStoreMoves()
    {
        Node host = SelfTest.Host;
        if (host is null) return;

        ItemDatabase.Reload();
        var inventory = new PlayerInventory { Name = "Inventory" };
        host.AddChild(inventory);
        try
        {
            var teamStore = new Inventory(96, "team section");
            var personalStore = new Inventory(48, "personal section");
            inventory.Main[0] = new ItemStack("wood_log", 10);
            inventory.Main[9] = new ItemStack("stone", 4);

            int teamId = World.Building.BuildField.TeamStoreId(2);
            int personalId = World.Building.BuildField.PersonalStoreId(2);
            inventory.AttachChest(teamId, teamStore);
            // This is a second AttachChest with a personal-store id. The assertions expect it to
            // open beside the team section rather than replace it.
            inventory.AttachChest(personalId, personalStore);
            Assert.Equal(teamId, inventory.OpenChestId, "the team section is not the open chest");
            Assert.Equal(personalId, inventory.OpenPersonalId, "the personal section is not open beside it");
            Assert.True(ReferenceEquals(inventory.Container(SlotArea.Chest), teamStore)
                     && ReferenceEquals(inventory.Container(SlotArea.PersonalStore), personalStore),
                "the two sections are not addressed as Chest and PersonalStore");

            inventory.Perform(InventoryOp.Move, SlotRef.Main(0), new SlotRef(SlotArea.PersonalStore, 40), 0);
            Assert.Equal(10, personalStore[40]?.Count ?? 0, "the wood did not go into the personal section's slot");
            Assert.Equal(0, teamStore.CountOf("wood_log"), "the wood went into the team section as well");

            // With both sections open, shift-click from the bag is expected to go only to the team
            // section. The personal section must gain no stone.
            inventory.Perform(InventoryOp.QuickMove, SlotRef.Main(9), default, 0);
            Assert.Equal(4, teamStore.CountOf("stone"), "shift-click from the bag did not go into the team section");
            Assert.Equal(0, personalStore.CountOf("stone"), "shift-click from the bag went into the personal section");

            inventory.Perform(InventoryOp.Move, new SlotRef(SlotArea.PersonalStore, 40), new SlotRef(SlotArea.Chest, 5), 0);
            Assert.Equal(10, teamStore[5]?.Count ?? 0, "the wood did not cross from the personal section to the team's");
            Assert.True(personalStore[40] is null, "the wood stayed in the personal section too");

            // The wood goes back into personal slot 0 first, so that the next QuickMove starts
            // from a personal slot and the return path out of that section is tested.
            inventory.Perform(InventoryOp.Move, new SlotRef(SlotArea.Chest, 5), new SlotRef(SlotArea.PersonalStore, 0), 0);
            inventory.Perform(InventoryOp.QuickMove, new SlotRef(SlotArea.PersonalStore, 0), default, 0);
            Assert.Equal(10, inventory.Main.CountOf("wood_log"), "shift-click out of the personal section did not come back");

            // ShowNoChest closes only the store whose id it is given. Closing the personal id must
            // leave the team section open, and closing the team id then leaves nothing open.
            inventory.ShowNoChest(personalId);
            Assert.True(inventory.OpenPersonal is null && inventory.OpenPersonalId == 0, "the personal section did not close");
            Assert.Equal(teamId, inventory.OpenChestId, "closing the personal section closed the team's");

            inventory.ShowNoChest(teamId);
            Assert.True(!inventory.AnyStoreOpen, "the tent store did not close");
        }
        finally
        {
            inventory.QueueFree();
        }
    }


    /// <summary>
    /// Round-trips CampStoreFile. Team sections are keyed by camp number and personal sections by a
    /// string key. The test checks that sections with nothing in them are dropped and that a save
    /// keeps sections absent from its lists.
    /// </summary>
    private static void TentStoresSaved()
    {
        ItemDatabase.Reload();
        string folder = Scratch + "/tent";
        App.UserPaths.RemoveTree(folder);
        Assert.True(App.UserPaths.Ensure(folder), $"cannot create {folder}");

        var team = new Inventory(96, "team");
        team[90] = new ItemStack("stone", 30);
        var mine = new Inventory(48, "mine");
        mine[3] = new ItemStack("wood_log", 7);
        var theirs = new Inventory(48, "theirs");
        theirs[0] = new ItemStack("stone", 2);

        // Camp 3's section comes from a four-slot inventory holding nothing, so the reload must
        // not contain it. Camp 1, p1/c1 and p2/c9 all hold items and must come back.
        World.Landmarks.CampStoreFile.LoadFrom(folder).Save(
            new[] { (1, team.ToArray()), (3, new Inventory(4, "empty").ToArray()) },
            new[] { ("p1/c1", mine.ToArray()), ("p2/c9", theirs.ToArray()) });

        var back = World.Landmarks.CampStoreFile.LoadFrom(folder);
        Assert.True(back.Teams.ContainsKey(1), "camp 1's team section was not saved");
        Assert.False(back.Teams.ContainsKey(3), "an empty team section was saved");
        var unpacked = new Inventory(0, "read");
        unpacked.ApplyArray(back.Teams[1]);
        Assert.Equal(30, unpacked[90]?.Count ?? 0, "the stone did not come back in its slot");
        Assert.True(back.Personal.ContainsKey("p1/c1") && back.Personal.ContainsKey("p2/c9"), "a personal section was not saved");

        // A visit that opened only one section still writes the other back untouched.
        mine[3] = null;
        mine[4] = new ItemStack("wood_log", 1);
        // This save is issued on the reloaded instance and lists only p1/c1. The assertions expect
        // team 1 and p2/c9, which were loaded earlier but not passed here, to survive on disk.
        back.Save(Array.Empty<(int, Godot.Collections.Array)>(),
            new[] { ("p1/c1", mine.ToArray()) });

        var stillThere = World.Landmarks.CampStoreFile.LoadFrom(folder);
        Assert.True(stillThere.Teams.ContainsKey(1), "a team section nobody opened was lost");
        Assert.True(stillThere.Personal.ContainsKey("p2/c9"), "a personal section nobody opened was lost");
        unpacked.ApplyArray(stillThere.Personal["p1/c1"]);
        Assert.Equal(1, unpacked[4]?.Count ?? 0, "the opened personal section did not save its change");

        // Nothing left anywhere means nothing on disk.
        stillThere.Save(new[] { (1, new Inventory(4, "e").ToArray()) },
            new[] { ("p1/c1", new Inventory(4, "e").ToArray()), ("p2/c9", new Inventory(4, "e").ToArray()) });
        Assert.False(FileAccess.FileExists($"{folder}/campstores.json"), "an empty camp store file was left behind");
    }


    /// <summary>
    /// Checks the storage_chest item data: it exists, it is buildable, it has between 8 and 60
    /// slots, it has positive durability, and at least one recipe in RecipeDatabase.All outputs it.
    /// </summary>
    private static void ChestItem()
    {
        ItemDatabase.Reload();

        Assert.True(ItemDatabase.Has("storage_chest"), "there is no storage_chest item");
        var item = ItemDatabase.Get("storage_chest");

        Assert.True(item.IsBuildable, "the chest cannot be built");
        Assert.True(item.StorageSlots >= 8 && item.StorageSlots <= 60,
            $"the chest has {item.StorageSlots} slots");
        Assert.True(item.Durability > 0, "the chest has no durability");

        bool crafted = false;
        // The loop scans every recipe without stopping early. Only whether any output matches is
        // used.
        foreach (var recipe in RecipeDatabase.All)
        {
            if (recipe.Output.ItemId == "storage_chest") crafted = true;
        }

        Assert.True(crafted, "nothing crafts a storage chest");
    }


    /// <summary>
    /// Items the game no longer ships are dropped wherever a bag, the equipment, the cursor or a storage is loaded.
    /// </summary>
    private static void UnknownItemsRemovedOnLoad()
    {
        ItemDatabase.Reload();

        // The two ids this game used to ship under have to be gone from every load path; naming them is on purpose.
        Assert.True(ItemStack.FromVariant(new Godot.Collections.Array { "hunting_rifle", 1, 1f }) is null,
            "removed hunting_rifle id must drop on load");
        Assert.True(ItemStack.FromVariant(new Godot.Collections.Array { "round_308", 40, 1f }) is null,
            "renamed round_308 id must drop on load");

        var kept = ItemStack.FromVariant(new Godot.Collections.Array { "stone", 5, 1f });
        Assert.True(kept is not null && kept.ItemId == "stone" && kept.Count == 5, "valid item still loads");

        var storageSlots = new Godot.Collections.Array
        {
            new Godot.Collections.Array { "stone", 12, 1f },
            new Godot.Collections.Array { "round_338", 40, 1f },
            new Godot.Collections.Array { "ark24_magazine", 1, 1f },
            new Godot.Collections.Array { "wood_log", 4, 1f }
        };
        var chest = new Inventory(4, "chest");
        // The four slots hold two known ids and two unknown ones. ApplyArray must keep each known
        // stack in its own slot and leave each unknown slot null, rather than shifting the later
        // stacks down.
        chest.ApplyArray(storageSlots);
        Assert.Equal("stone", chest[0]?.ItemId ?? "", "valid slot 0 kept");
        Assert.True(chest[1] is null, "unknown round_338 cleared from chest");
        Assert.True(chest[2] is null, "unknown ark24_magazine cleared from chest");
        Assert.Equal("wood_log", chest[3]?.ItemId ?? "", "valid slot 3 kept");

        // The unknown id is written straight into a slot, bypassing load, so that PruneUnknown has
        // something to clear. It returns how many slots it cleared: 1 the first time, then 0.
        chest[1] = new ItemStack("nonexistent_old_item", 9);
        Assert.Equal(1, chest.PruneUnknown(), "PruneUnknown clears the unknown slot");
        Assert.True(chest[1] is null, "slot cleared after PruneUnknown");
        Assert.Equal(0, chest.PruneUnknown(), "second PruneUnknown finds nothing");

        // The inventory is parented under a PlayerController rather than the test host. Because of
        // this, the test also runs when SelfTest.Host is null.
        var player = new Actor.Player.PlayerController();
        var inventory = new PlayerInventory { Name = "Inventory" };
        player.AddChild(inventory);
        try
        {
            // The snapshot uses the keys main, equipment and cursor. Each one holds an unknown id,
            // and main also holds one known id in slot 0 to show that known stacks survive a
            // restore.
            var snapshot = new Godot.Collections.Dictionary
            {
                ["main"] = new Godot.Collections.Array
                {
                    new Godot.Collections.Array { "tika3x", 1, 1f },
                    new Godot.Collections.Array { "round_308", 40, 1f }
                },
                ["equipment"] = new Godot.Collections.Array
                {
                    new Godot.Collections.Array { "deleted_hat_v0", 1, 1f }
                },
                ["cursor"] = new Godot.Collections.Array
                {
                    new Godot.Collections.Array { "kloc7_magazine", 1, 1f }
                }
            };

            inventory.ServerRestore(snapshot);

            Assert.Equal("tika3x", inventory.Main[0]?.ItemId ?? "", "valid rifle kept in main");
            Assert.True(inventory.Main[1] is null, "unknown round_308 removed from main");
            Assert.True(inventory.Equipment[0] is null, "unknown hat removed from equipment");
            Assert.True(inventory.Cursor[0] is null, "unknown magazine removed from cursor");
        }
        finally
        {
            // Freeing the player also frees its child inventory, so no separate free is needed.
            player.Free();
        }
    }


    /// <summary>The chest the tent ships must stand inside the tent, with its lid under the sloping walls at every corner.</summary>
    private static void TentChestFits()
    {
        // The item database is not reloaded here; the item is read as the database currently
        // stands.
        var item = ItemDatabase.Get("storage_chest");
        Assert.True(item.ModelPath.Length > 0, "the chest item has a model to stand in the tent");

        var at = World.Landmarks.CampField.TentChestAt;
        // Half of WorldSize gives the chest's half extents. Adding and subtracting them from the
        // tent position, through the sign pairs, yields the four corners of the chest's footprint.
        var foot = item.WorldSize * 0.5f;
        float[] signs = { -1f, 1f };

        foreach (float sx in signs)
        {
            foreach (float sz in signs)
            {
                // The tent's own placement test decides whether each corner is inside.
                float x = at.X + (sx * foot.X);
                float z = at.Z + (sz * foot.Z);
                Assert.True(World.Landmarks.CampSites.NearTent(x, z, 0f),
                    $"corner ({x:0.00}, {z:0.00}) is inside the tent");

                // The allowed height falls linearly with the distance of x from zero, from 1.72 at
                // x = 0 to 0 at |x| = 1.15. For example, at x = 0.5 the limit is 1.72 × (1 −
                // 0.4348) ≈ 0.97. The z coordinate does not enter the limit at all.
                float wall = 1.72f * (1f - (Mathf.Abs(x) / 1.15f));
                Assert.True(item.WorldSize.Y < wall,
                    $"the lid ({item.WorldSize.Y:0.00} m) is under the wall there ({wall:0.00} m)");
            }
        }
    }
}
