/*
 * Self-tests that check the world's save stores (drops, building pieces, trees, players and
 * vitals) and the per-character inventory file. Each test builds objects in memory, captures them
 * into a store loaded from a freshly emptied scratch directory, saves it, then loads a second
 * store from the same directory and compares the two field by field. Other tests write hand-made
 * or damaged JSON straight to disk to check how old, future-format and corrupt files are read.
 * Every test runs its work inside try/finally, so the scratch directory is deleted, and any nodes
 * it made are freed, even when an assertion fails partway.
 */
using System.Collections.Generic;
using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Foliage;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Save and load. Each test writes into its own scratch directory under
/// user://, loads it back, and frees everything it built.
/// </summary>
public static class SaveTests
{
    /// <summary>
    /// Root for all scratch directories; Fresh appends one sub-directory per test, so tests never
    /// read each other's files.
    /// </summary>
    private static string Scratch => "user://saves/selftest";

    /// <summary>
    /// Adds each test to the suite under a readable name; the method passed in is the test body,
    /// and the name is what a failure is reported under.
    /// </summary>
    public static void Register(Suite suite)
    {
        suite.Test("drops survive a save and load", DropRoundTrip);
        suite.Test("buildings survive a save and load", BuildRoundTrip);
        suite.Test("trees survive a save and load", TreeRoundTrip);
        suite.Test("inventories survive a save and load", InventoryRoundTrip);
        suite.Test("players are keyed by player and character id", PlayerKeysAndLegacyRows);
        suite.Test("vital meters survive a save and load", VitalsRoundTrip);
        suite.Test("an empty store leaves no file behind", EmptySaveRemovesTheFile);
        suite.Test("a save from a future format is refused", FutureFormatIsRefused);
        suite.Test("a corrupt save does not throw", CorruptSaveIsSurvivable);
        suite.Test("saves go under user://, never res://", SavePathsAreWritable);
    }

    /// Several drops with distinct position, rotation, count and condition.
    private static void DropRoundTrip()
    {
        // Reloads the item definitions so AnyItemId picks from a known set rather than whatever an
        // earlier test left behind.
        ItemDatabase.Reload();
        string dir = Fresh("drops");
        string id = AnyItemId();
        var dropped = new List<DroppedItem>();

        try
        {
            // Three drops with values that differ by index, so a mix-up in order or field would
            // show: counts 1, 2, 3, conditions 0.5, 0.6, 0.7, positions (0, 12.5, 0), (3, 12.5,
            // -7), (6, 12.5, -14) and yaw 0, 0.4, 0.8.
            for (int i = 0; i < 3; i++)
            {
                DroppedItem drop = DroppedItem.Create(i, new ItemStack(id, i + 1, 0.5f + (i * 0.1f)));
                drop.Remember(new Vector3(i * 3f, 12.5f, -i * 7f), new Vector3(0f, i * 0.4f, 0f));
                dropped.Add(drop);
            }

            // Loading from the empty directory gives the store that will be written; its count
            // must start at zero or the compare below would be off by the stale rows.
            var written = DropStore.LoadFrom(dir);
            Assert.Equal(0, written.Count, "a fresh world already has drops in it");
            written.Capture(dropped);
            Assert.True(written.Save(), "DropStore.Save reported nothing written");

            // A second, separate store loaded from disk, so the check covers the file and not the
            // in-memory copy.
            DropStore read = DropStore.LoadFrom(dir);
            Assert.Equal(dropped.Count, read.Count, "drop count changed across a save");

            // Restored is indexed by the same i as the captured list, so this also requires the
            // store to keep the capture order.
            for (int i = 0; i < dropped.Count; i++)
            {
                DropRecord record = read.Restored[i];
                Assert.Equal(id, record.ItemId, $"drop {i} item id");
                Assert.Equal(i + 1, record.Count, $"drop {i} count");
                // Floats are compared with a 0.001 tolerance because the values pass through JSON
                // text and back.
                Assert.Near(0.5f + (i * 0.1f), record.Condition, 0.001f, $"drop {i} condition");
                Assert.Near(i * 3f, record.Position.X, 0.001f, $"drop {i} position X");
                Assert.Near(12.5f, record.Position.Y, 0.001f, $"drop {i} position Y");
                Assert.Near(-i * 7f, record.Position.Z, 0.001f, $"drop {i} position Z");
                Assert.Near(i * 0.4f, record.Rotation.Y, 0.001f, $"drop {i} rotation Y");
            }
        }
        finally
        {
            // The drop nodes are freed here rather than after the asserts, so a failed assertion
            // does not leave them alive.
            foreach (DroppedItem drop in dropped)
            {
                drop.Free();
            }

            UserPaths.RemoveTree(dir);
        }
    }

    private static void BuildRoundTrip()
    {
        ItemDatabase.Reload();
        string dir = Fresh("buildings");
        // Any item in the Building category will do; its Durability sets the health values below.
        ItemDefinition part = AnyBuildable();

        var pieces = new List<BuildPiece>();

        try
        {
            for (int i = 0; i < 3; i++)
            {
                // Piece i sits at (4i, 3, -2i) with yaw 0.5i and health Durability - i, e.g. piece
                // 2 at (8, 3, -4), yaw 1.0, health two below full.
                pieces.Add(BuildPiece.Create(i, part, new Vector3(i * 4f, 3f, i * -2f), i * 0.5f, part.Durability - i));
            }

            var written = BuildStore.LoadFrom(dir);
            Assert.Equal(0, written.Count, "a fresh world already has buildings in it");
            written.Capture(pieces);
            Assert.True(written.Save(), "BuildStore.Save reported nothing written");

            BuildStore read = BuildStore.LoadFrom(dir);
            Assert.Equal(pieces.Count, read.Count, "building count changed across a save");

            for (int i = 0; i < pieces.Count; i++)
            {
                BuildRecord record = read.Restored[i];
                Assert.Equal(part.Id, record.ItemId, $"piece {i} item id");
                Assert.Near(i * 4f, record.Position.X, 0.001f, $"piece {i} position X");
                Assert.Near(3f, record.Position.Y, 0.001f, $"piece {i} position Y");
                Assert.Near(i * 0.5f, record.Yaw, 0.001f, $"piece {i} yaw");
                Assert.Near(part.Durability - i, record.Health, 0.001f, $"piece {i} health");
            }
        }
        finally
        {
            foreach (BuildPiece piece in pieces)
            {
                piece.Free();
            }

            UserPaths.RemoveTree(dir);
        }
    }

    /// A bag, its worn equipment and the cursor item must come back field for field.
    private static void InventoryRoundTrip()
    {
        ItemDatabase.Reload();

        // The scratch directory stands in for one character's folder; the bag file lives inside
        // it.
        string character = Fresh("inventory");
        string file = character + "/inventory.json";
        string id = AnyItemId();

        try
        {
            // Before anything is saved, loading the file must return null, which is how a missing
            // bag is told apart from an empty one.
            Assert.True(InventoryFile.Load(file) is null, "a character with no file already has a bag");

            // Slots 0, 7 and 17 cover the first, a middle and the last of the 18 slots; slot 17
            // being found checks that the grid is not cut short.
            var main = new Inventory(18, "main");
            main[0] = new ItemStack(id, 1, 0.25f);
            main[7] = new ItemStack(id, 3);
            main[17] = new ItemStack(id, 2, 0.5f);

            // The equipment grid is sized from the layout and left empty, so only the main grid
            // and the cursor carry items.
            var worn = new Inventory(EquipmentLayout.Order.Length, "equipment");
            var cursor = new Inventory(1, "cursor");
            cursor[0] = new ItemStack(id, 4);

            // Save returns null when nothing was written, so a non-null result is the success
            // signal.
            Assert.True(
                InventoryFile.Save(file, main.ToArray(), worn.ToArray(), cursor.ToArray()) is not null,
                "InventoryFile.Save reported nothing written");

            Godot.Collections.Dictionary loaded = InventoryFile.Load(file);
            Assert.True(loaded is not null, "the bag was not saved");

            // Created with a single slot on purpose: the Size check of 18 below then proves that
            // ApplyArray takes the grid size from the saved array.
            var read = new Inventory(1, "main");
            read.ApplyArray(loaded["main"].AsGodotArray());

            var readCursor = new Inventory(1, "cursor");
            readCursor.ApplyArray(loaded["cursor"].AsGodotArray());

            Assert.Equal(18, read.Size, "grid size changed across a save");
            Assert.Equal(3, read.UsedSlots, "used slot count changed across a save");
            Assert.Equal(id, read[0]?.ItemId, "slot 0 item");
            // If slot 0 came back empty, the null fallback of -1 makes the condition check fail
            // instead of throwing.
            Assert.Near(0.25f, read[0]?.Condition ?? -1f, 0.001f, "slot 0 condition");
            Assert.Equal(3, read[7]?.Count ?? 0, "slot 7 count");
            Assert.Equal(2, read[17]?.Count ?? 0, "last slot count");
            Assert.Equal(4, readCursor[0]?.Count ?? 0, "cursor count");

            // An empty bag is still a file; it must not read back as missing.
            var empty = new Inventory(18, "main");
            // An all-empty main grid and cursor are saved over the file; the load must still
            // return a dictionary, not null.
            InventoryFile.Save(file, empty.ToArray(), worn.ToArray(), new Inventory(1, "cursor").ToArray());
            Assert.True(InventoryFile.Load(file) is not null, "an empty bag read back as no bag");
        }
        finally
        {
            UserPaths.RemoveTree(character);
        }
    }

    /// The file is keyed by player id and character id, not by body, and a
    /// bag saved against a character has to be handed to exactly one player.
    private static void PlayerKeysAndLegacyRows()
    {
        string dir = Fresh("playerkeys");

        try
        {
            // The file below is written by hand, so the directory has to exist first.
            UserPaths.Ensure(dir);

            // A file from before keys existed: one row, a character name but
            // no player id, and a bag still keyed by character.
            using (FileAccess file = FileAccess.Open(dir + "/players.json", FileAccess.ModeFlags.Write))
            {
                // Format 1 players file with one row that has a character and a name but no player
                // id, and an inventory row keyed only by that character.
                var root = new Godot.Collections.Dictionary
                {
                    ["format"] = 1,
                    ["players"] = new Godot.Collections.Array
                    {
                        new Godot.Collections.Dictionary
                        {
                            ["character"] = "old", ["name"] = "Old",
                            ["x"] = 5.0, ["y"] = 1.0, ["z"] = 7.0,
                        },
                    },
                    ["inventories"] = new Godot.Collections.Array
                    {
                        new Godot.Collections.Dictionary
                        {
                            ["character"] = "old",
                            ["main"] = new Godot.Collections.Array(),
                            ["equipment"] = new Godot.Collections.Array(),
                            ["cursor"] = new Godot.Collections.Array(),
                        },
                    },
                };
                // Json.Stringify turns the Godot dictionary into the text the store's reader will
                // parse.
                file.StoreString(Json.Stringify(root));
            }

            var read = PlayerStore.LoadFrom(dir);

            // Found under any player id, so an old world still restores.
            Assert.True(read.TryGet("p1", "old", out PlayerState legacy), "a row from before player ids was not found");
            // The legacy row's x of 5.0 must come through as Position.X.
            Assert.Near(5f, legacy.Position.X, 0.001f, "legacy row position");

            // The bag handed out once, then it stays handed out.
            Assert.True(read.TakeLegacyInventory("old", out _), "the old bag was not handed out");
            // A second take must fail, which is the rule that one saved bag goes to only one
            // player.
            Assert.False(read.TakeLegacyInventory("old", out _), "the old bag was handed out twice");

            // Two different players both use the character id hero; the names A and B let the
            // reload tell the two rows apart.
            read.Record("p1", "hero", "A", BodyType.Male, new Vector3(1f, 0f, 0f), 0f);
            read.Record("p2", "hero", "B", BodyType.Male, new Vector3(2f, 0f, 0f), 0f);
            // The same player playing the old character again moves the old
            // row onto the full key rather than leaving both behind.
            read.Record("p1", "old", "Old", BodyType.Male, new Vector3(9f, 0f, 0f), 0f);
            // Save returns false when nothing was written; here new rows were recorded, so it must
            // return true.
            Assert.True(read.Save(), "PlayerStore.Save reported nothing written");

            var reread = PlayerStore.LoadFrom(dir);
            // Three rows are expected: p1/hero, p2/hero and p1/old. If the legacy row had stayed
            // beside p1/old, the count would be four.
            Assert.Equal(3, reread.Count, "the legacy row was not replaced by the full key");
            Assert.True(reread.TryGet("p1", "hero", out PlayerState a) && a.Name == "A", "player 1's hero");
            Assert.True(reread.TryGet("p2", "hero", out PlayerState b) && b.Name == "B", "player 2's hero");
            // Checks that the player id itself is stored in the row, not only used as a lookup
            // key.
            Assert.Equal("p2", b.PlayerId, "player id was not saved");

            // The legacy bag went with the row it belonged to, so it cannot be
            // handed to a second player later even though the row is gone.
            Assert.False(reread.TakeLegacyInventory("old", out _), "a handed-out bag came back after a save");
        }
        finally
        {
            UserPaths.RemoveTree(dir);
        }
    }

    /// Health and the body meters are saved against the character, so
    /// reloading the world does not refill a body that was left wounded.
    private static void VitalsRoundTrip()
    {
        string dir = Fresh("vitals");

        try
        {
            var store = PlayerStore.LoadFrom(dir);
            // Before any meters are recorded, no vitals may be found for this player and
            // character.
            Assert.False(store.TryGetVitals("p", "hero", out _), "a fresh world already remembers meters");

            // Each meter gets a distinct, non-round value so a swapped or dropped field would show
            // on reload.
            store.RecordVitals("p", "hero", new Godot.Collections.Dictionary
            {
                ["health"] = 41.5,
                ["stamina"] = 12.0,
                ["sanity"] = 66.25,
                ["hunger"] = 3.5,
                ["thirst"] = 80.0,
                ["bleeding"] = 22.0,
                ["pain"] = 9.0,
            });

            Assert.True(store.Save(), "PlayerStore.Save reported nothing written");

            var read = PlayerStore.LoadFrom(dir);
            Assert.True(read.TryGetVitals("p", "hero", out var saved), "the meters were not saved");

            // Restoring into a fresh PlayerVitals checks that the saved dictionary's keys are the
            // ones Restore reads.
            var vitals = new Zalteno.Core.Actor.PlayerVitals();
            vitals.Restore(saved);

            // Tolerance is 0.01 here, looser than the other tests, as the values go through a
            // double dictionary into float meters.
            Assert.Near(41.5f, vitals.CurrentHealth, 0.01f, "health");
            Assert.Near(12f, vitals.CurrentStamina, 0.01f, "stamina");
            Assert.Near(66.25f, vitals.CurrentSanity, 0.01f, "sanity");
            Assert.Near(3.5f, vitals.CurrentHunger, 0.01f, "hunger");
            Assert.Near(80f, vitals.CurrentThirst, 0.01f, "thirst");
            Assert.Near(22f, vitals.CurrentBleeding, 0.01f, "bleeding");
            Assert.Near(9f, vitals.CurrentPain, 0.01f, "pain");

            // A character that died does not come back on the road: a load
            // that left health at zero would read back as dead.
            var dies = new Zalteno.Core.Actor.PlayerVitals();
            // Only health is given; the test requires the restored health to be above zero,
            // whatever value Restore picks.
            dies.Restore(new Godot.Collections.Dictionary { ["health"] = 0.0 });
            Assert.True(dies.CurrentHealth > 0f, "a character saved at zero health woke up dead");

            // The clamps hold on the way in, not only on the way out.
            var clamp = new Zalteno.Core.Actor.PlayerVitals();
            // Out-of-range input: hunger of 9999 must end at MaxHunger and pain of -50 at zero, so
            // Restore clamps rather than trusting the file.
            clamp.Restore(new Godot.Collections.Dictionary { ["hunger"] = 9999.0, ["pain"] = -50.0 });
            Assert.Near(clamp.MaxHunger, clamp.CurrentHunger, 0.01f, "hunger past the meter");
            Assert.Near(0f, clamp.CurrentPain, 0.01f, "pain below zero");

            // Recording what is already recorded does not make a file to write.
            read.RecordVitals("p", "hero", saved);
            read.Save();
            read.RecordVitals("p", "hero", saved);
            Assert.False(read.Save(), "an unchanged set of meters was written again");
        }
        finally
        {
            UserPaths.RemoveTree(dir);
        }
    }

    /// Felled trees and fallen wood come back as themselves.
    private static void TreeRoundTrip()
    {
        string dir = Fresh("trees");

        try
        {
            // The second argument is the time given to stumps that carry no felling time; zero is
            // enough while every stump here has one.
            var written = TreeStore.LoadFrom(dir, 0);
            Assert.Equal(0, written.FelledCount, "fresh world already has felled trees");
            Assert.Equal(0, written.TrunkCount, "fresh world already has fallen trunks");

            // Felled trees are keyed by the packed tree id and map to a felling time.
            var felled = new Dictionary<long, double>
            {
                [new TreeId(10, 20).Packed] = 1234567.891,
                [new TreeId(-5, 15).Packed] = 0.0,
                // Far chunk, far from the origin, to check the packing sign bits.
                [new TreeId(2_000_000_000, -2_000_000_000).Packed] = 98765432.1250,
            };

            // Normalised so the stored quaternion is a valid rotation and its four components can
            // be compared one by one.
            var rotation = new Quaternion(0.1f, 0.2f, 0.3f, 0.9f).Normalized();
            var trunks = new List<TrunkRecord>
            {
                new TrunkRecord(new TreeId(10, 20), new Vector3(52f, 10.2f, 103f), rotation, 35.5f, 0.68f),
                new TrunkRecord(new TreeId(3, 4), Vector3.Zero, Quaternion.Identity, 0f, 0f),
            };

            written.Capture(felled, trunks);
            Assert.True(written.Save(), "TreeStore.Save reported nothing written");

            TreeStore read = TreeStore.LoadFrom(dir, 0);
            Assert.Equal(3, read.FelledCount, "felled tree count changed across save");
            Assert.Equal(1, read.TrunkCount, "trunk count changed across save");

            foreach (KeyValuePair<long, double> record in felled)
            {
                Assert.True(read.Felled.TryGetValue(record.Key, out double time),
                    $"missing felled id {TreeId.FromPacked(record.Key)}");
                // Times are compared exactly, not within a tolerance, so values such as
                // 1234567.891 and 98765432.125 must survive the file with every digit.
                Assert.Equal(record.Value, time, $"felling time of {TreeId.FromPacked(record.Key)}");
            }

            // Only the first trunk is checked, the one with id (10, 20) and non-default values.
            TrunkRecord trunk = read.Trunks[0];
            Assert.Equal(new TreeId(10, 20), trunk.Id, "trunk id");
            Assert.Near(52f, trunk.Position.X, 0.001f, "trunk position X");
            Assert.Near(10.2f, trunk.Position.Y, 0.001f, "trunk position Y");
            Assert.Near(103f, trunk.Position.Z, 0.001f, "trunk position Z");
            Assert.Near(35.5f, trunk.Health, 0.001f, "trunk health");
            Assert.Near(0.68f, trunk.Scale, 0.001f, "trunk scale");
            Assert.Near(rotation.X, trunk.Rotation.X, 0.001f, "trunk rotation X");
            Assert.Near(rotation.Y, trunk.Rotation.Y, 0.001f, "trunk rotation Y");
            Assert.Near(rotation.Z, trunk.Rotation.Z, 0.001f, "trunk rotation Z");
            Assert.Near(rotation.W, trunk.Rotation.W, 0.001f, "trunk rotation W");
        }
        finally
        {
            UserPaths.RemoveTree(dir);
        }
    }


    /// A save with nothing in it leaves no file behind, so an emptied world
    /// cannot be restored by one that was saved while items were lying about.
    private static void EmptySaveRemovesTheFile()
    {
        ItemDatabase.Reload();
        string dir = Fresh("empty");

        // Made outside the try so the finally block can always free it.
        var dropped = DroppedItem.Create(0, new ItemStack(AnyItemId(), 1));

        try
        {
            dropped.Remember(new Vector3(1f, 2f, 3f), Vector3.Zero);

            var store = DropStore.LoadFrom(dir);
            store.Capture(new[] { dropped });
            // Saving one drop must create drops.json, which the next assert checks before the file
            // is expected to go.
            store.Save();
            Assert.True(FileAccess.FileExists(dir + "/drops.json"), "the save wrote no file");

            // Capturing an empty list and saving again must delete the file, not write an empty
            // one, and a reload must then find no drops.
            store.Capture(System.Array.Empty<DroppedItem>());
            store.Save();

            Assert.False(FileAccess.FileExists(dir + "/drops.json"), "clearing the ground left drops.json behind");
            Assert.Equal(0, DropStore.LoadFrom(dir).Count, "a cleared world still restores drops");

            var trees = TreeStore.LoadFrom(dir, 0);
            // The same rule for trees: one felled entry creates trees.json, and an empty capture
            // removes it.
            trees.Capture(new Dictionary<long, double> { [12345] = 1.0 }, System.Array.Empty<TrunkRecord>());
            trees.Save();
            Assert.True(FileAccess.FileExists(dir + "/trees.json"), "the tree save wrote no file");

            trees.Capture(new Dictionary<long, double>(), System.Array.Empty<TrunkRecord>());
            trees.Save();
            Assert.False(FileAccess.FileExists(dir + "/trees.json"), "clearing trees left trees.json behind");
            Assert.Equal(0, TreeStore.LoadFrom(dir, 0).FelledCount, "cleared tree store still had felled trees");
        }
        finally
        {
            dropped.Free();
            UserPaths.RemoveTree(dir);
        }
    }

    private static void FutureFormatIsRefused()
    {
        string dir = Fresh("future");

        try
        {
            // Format 99 is higher than any the readers accept; each store must load nothing from
            // such a file rather than guess at its shape.
            Write(dir + "/drops.json", "{\"format\":99,\"drops\":[{\"item\":\"rope\",\"count\":1,\"x\":0,\"y\":0,\"z\":0}]}");
            Assert.Equal(0, DropStore.LoadFrom(dir).Count, "a future-format drops.json was read anyway");

            Write(dir + "/buildings.json", "{\"format\":99,\"pieces\":[{\"item\":\"wood_wall\",\"x\":0,\"y\":0,\"z\":0}]}");
            Assert.Equal(0, BuildStore.LoadFrom(dir).Count, "a future-format buildings.json was read anyway");

            Write(dir + "/trees.json", "{\"format\":99,\"felled\":[123],\"trunks\":[]}");
            Assert.Equal(0, TreeStore.LoadFrom(dir, 0).FelledCount, "a future-format trees.json was read anyway");

            // Format 1 is the old shape: ids as pairs, no felling times. It
            // must read, with the stumps treated as just felled.
            long packed = new TreeId(7, -8).Packed;
            // A format 1 file with one felled id and one trunk, written in the old shape where
            // stumps carry no time.
            Write(dir + "/trees.json",
                $"{{\"format\":1,\"felled\":[{packed}],\"trunks\":[{{\"id\":{packed},\"x\":1,\"y\":2,\"z\":3,\"qx\":0,\"qy\":0,\"qz\":0,\"qw\":1,\"health\":9}}]}}");

            // Load time 4321 is passed in; the stump read from the format 1 file must take it as
            // its felling time.
            TreeStore old = TreeStore.LoadFrom(dir, 4321);
            Assert.Equal(1, old.FelledCount, "a format 1 trees.json lost its stumps");
            Assert.True(old.Felled.TryGetValue(packed, out double time) && time == 4321,
                "a format 1 stump did not take the load time as its felling time");
            Assert.Equal(1, old.TrunkCount, "a format 1 trees.json lost its trunk");
            Assert.Equal(new TreeId(7, -8), old.Trunks[0].Id, "a format 1 trunk id");
        }
        finally
        {
            UserPaths.RemoveTree(dir);
        }
    }

    /// Files that are truncated, not JSON, not a dictionary, or whose entries
    /// are malformed must fall back to nothing rather than throwing.
    private static void CorruptSaveIsSurvivable()
    {
        string dir = Fresh("corrupt");

        try
        {
            // Samples run from an empty file, through text that is not JSON and a top-level array,
            // to well-formed files whose list is missing, not a list, or holds bad entries.
            string[] bad =
            {
                "",
                "not json at all",
                "[]",
                "{\"format\":1}",
                "{\"format\":1,\"drops\":\"nope\"}",
                "{\"format\":1,\"drops\":[{\"count\":3}]}",
                "{\"format\":1,\"drops\":[null,17,{\"item\":\"rope\"}]}",
            };

            foreach (string content in bad)
            {
                Write(dir + "/drops.json", content);
                // The same samples are reused for the other two readers by swapping the list key,
                // so each reader sees the damage in its own field.
                Write(dir + "/buildings.json", content.Replace("drops", "pieces"));
                Write(dir + "/trees.json", content.Replace("drops", "trunks"));

                // At most one record is allowed, since the last sample holds one entry with an
                // item id; anything more means the reader built records from garbage.
                Assert.True(DropStore.LoadFrom(dir).Count <= 1, "drops reader invented records from: " + content);
                Assert.True(BuildStore.LoadFrom(dir).Count <= 1, "pieces reader invented records from: " + content);
                Assert.True(TreeStore.LoadFrom(dir, 0).TrunkCount <= 1, "trees reader invented records from: " + content);
            }
        }
        finally
        {
            UserPaths.RemoveTree(dir);
        }
    }

    private static void SavePathsAreWritable()
    {
        // The list covers the fixed folders and the builders for per-world, per-player and
        // per-character paths, called with sample arguments.
        string[] paths =
        {
            "user://saves",
            UserPaths.Base, UserPaths.Worlds, UserPaths.Settings,
            UserPaths.World("x", 1), UserPaths.PlayerFile("p"),
            UserPaths.CharacterFile("p", "c"), UserPaths.InventoryFile("p", "c"),
        };

        foreach (string path in paths)
        {
            // Only the prefix is checked; nothing is written to these paths.
            Assert.True(path.StartsWith("user://"), "save path '" + path + "' is not under user://");
        }
    }

    /// <summary>
    /// Returns a scratch directory for one test under Scratch.
    /// </summary>
    private static string Fresh(string name)
    {
        string dir = Scratch + "/" + name;
        // Removing the tree first clears files left by an earlier run that did not clean up, so
        // the "fresh world" asserts start from nothing.
        UserPaths.RemoveTree(dir);

        // Ensure reports whether the directory exists afterwards; the test stops here if it cannot
        // be made.
        Assert.True(UserPaths.Ensure(dir), "cannot create the scratch directory " + dir);
        return dir;
    }

    /// <summary>
    /// Writes raw text to a path, replacing what is there; used for hand-made, old-format and
    /// corrupt save files.
    /// </summary>
    private static void Write(string path, string content)
    {
        using FileAccess file = FileAccess.Open(path, FileAccess.ModeFlags.Write);

        // FileAccess.Open returns null when the file cannot be opened, and the reason is then read
        // from GetOpenError.
        if (file is null)
        {
            Assert.Fail($"cannot write {path}: {FileAccess.GetOpenError()}");
            return;
        }

        file.StoreString(content);
    }

    /// <summary>
    /// Returns the id of the first item in the database's order, for tests that need any real item.
    /// </summary>
    private static string AnyItemId()
    {
        foreach (ItemDefinition item in ItemDatabase.All)
        {
            return item.Id;
        }

        Assert.Fail("no items are defined, so nothing can be dropped");
        return string.Empty;
    }

    /// <summary>
    /// Returns the first item in the Building category, for tests that need something placeable.
    /// </summary>
    private static ItemDefinition AnyBuildable()
    {
        foreach (ItemDefinition item in ItemDatabase.InCategory(ItemCategory.Building))
        {
            return item;
        }

        Assert.Fail("no buildable items are defined, so nothing can be placed");
        return ItemDefinition.Unknown;
    }
}
