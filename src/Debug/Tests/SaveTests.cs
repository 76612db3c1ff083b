/*
 * Runs self-tests of the save and load code. Each test makes its own scratch folder with Fresh and
 * writes data through a store (DropStore, BuildStore, TreeStore, PlayerStore, InventoryFile) or
 * through SafeFile, WorldBackups or SaveEpoch directly. It then reads the data back and checks it
 * with SelfTest.Assert. Some tests plant damaged, future-format or pre-epoch files with the plain
 * Write helper, to check that readers refuse them, recover from a backup, or move them aside
 * instead of throwing or overwriting them. Most tests remove their scratch tree in a finally
 * block, and the ones that provoke a recovery also call SafeFile.TakeReport. The last test touches
 * no files: it drives the static StreamBudget and puts its settings back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Persistence;
using Zalteno.Core.World.Streaming;
using Zalteno.Core.World.Towns;

namespace Zalteno.Core.Debug.Tests
{
    /// <summary>
    /// Every test shares the Scratch root and picks its own sub-folder name in Fresh. Two tests
    /// given the same name would wipe each other's files, because Fresh deletes the folder first.
    /// </summary>
    public static class SaveTests
    {
        private static string Scratch => "user://saves/selftest";

        /// <summary>
        /// Each call pairs a description string with a parameterless test method. The description
        /// states what the method asserts, so keep the two in step when either one changes.
        /// </summary>
        public static void Register(SelfTest.Suite suite)
        {
            suite.Test("drops survive a save and load", DropRoundTrip);
            suite.Test("buildings survive a save and load", BuildRoundTrip);
            suite.Test("a door left open is found open", DoorStateRoundTrip);
            suite.Test("a settlement door left open is found open, and alone keeps the file", SettlementDoorRoundTrip);
            suite.Test("trees survive a save and load", TreeRoundTrip);
            suite.Test("inventories survive a save and load", InventoryRoundTrip);
            suite.Test("players are keyed by player and character id", PlayerKeysAndLegacyRows);
            suite.Test("a world keeps each character's team, and a file from before teams has none", TeamsSurviveSave);
            suite.Test("vital meters survive a save and load", VitalsRoundTrip);
            suite.Test("an empty store leaves no file behind", EmptySaveRemovesTheFile);
            suite.Test("a save from a future format is refused", FutureFormatIsRefused);
            suite.Test("a world from before the last clean slate is outdated and moved, never overwritten", OutdatedWorldIsMovedAside);
            suite.Test("characters from before the last clean slate are moved aside once", OutdatedPlayersAreMovedOnce);
            suite.Test("a corrupt save does not throw", CorruptSaveIsSurvivable);
            suite.Test("saves go under user://, never res://", SavePathsAreWritable);
            suite.Test("unloaded drops survive capture and save", StreamedDropsSurviveSave);
            suite.Test("unloaded buildings survive capture and save", StreamedBuildingsSurviveSave);
            suite.Test("a safe write swaps in whole and keeps the last good copy as .bak", SafeWriteKeepsBackup);
            suite.Test("a damaged binary file is read from its backup", DamagedBinaryReadsBackup);
            suite.Test("a truncated overlay falls back to the previous save's", TruncatedOverlayFallsBack);
            suite.Test("a file a store will not read is set aside, not overwritten", UnreadFileIsSetAside);
            suite.Test("a backup takes every save file, and an unchanged world takes none", BackupTakesEveryFile);
            suite.Test("a restore waits for the next start and keeps the save it replaces", RestoreAppliesOnNextStart);
            suite.Test("background backup work runs after queued writes on the writer queue", BackgroundBackupRunsAfterQueuedWrites);
            // This check is about the streaming frame budget, not saving. It changes static
            // settings, and its finally block restores them.
            suite.Test("StreamBudget grows when GPU-bound and stays conservative when CPU-bound", AdaptiveStreamBudgetGrowsWhenGpuBound);
        }

        /// <summary>
        /// Checks SafeFile.WriteText's backup rule. With no earlier file, nothing goes to .bak. The
        /// second write puts v2 in place and moves the v1 file to .bak, leaving no .tmp behind.
        /// After the current file is then torn by a plain write, a third write must still leave v1
        /// as the backup.
        /// </summary>
        private static void SafeWriteKeepsBackup()
        {
            string dir = Fresh("safewrite");
            string file = dir + "/thing.json";
            try
            {
                // The third argument is a label passed with each write. These tests pass "test" or
                // the test name.
                SelfTest.Assert.True(SafeFile.WriteText(file, "{\"v\":1}", "test"), "first write failed");
                // There was no file before the first write, so there is nothing to roll into .bak.
                SelfTest.Assert.False(FileAccess.FileExists(file + ".bak"), "a first write made a backup of nothing");

                SelfTest.Assert.True(SafeFile.WriteText(file, "{\"v\":2}", "test"), "second write failed");
                SelfTest.Assert.Equal(
                    "{\"v\":2}",
                    FileAccess.GetFileAsString(file),
                    "the file after the second write");
                SelfTest.Assert.Equal(
                    "{\"v\":1}",
                    FileAccess.GetFileAsString(file + ".bak"),
                    "the backup after the second write");
                // A finished write must not leave its temporary file next to the target.
                SelfTest.Assert.False(FileAccess.FileExists(file + ".tmp"), "a finished write left its temp file");

                // A write never copies a file it could not read back, so a torn
                // current file can never take over the backup.
                Write(file, "{\"v\":");
                // The torn file holds "{\"v\":" and cannot be parsed. The write itself must still
                // succeed.
                SelfTest.Assert.True(SafeFile.WriteText(file, "{\"v\":3}", "test"), "third write failed");
                // The backup is expected to stay at v1. It must not become the torn text, and it
                // cannot be v2, because the plain Write already replaced v2.
                SelfTest.Assert.Equal(
                    "{\"v\":1}",
                    FileAccess.GetFileAsString(file + ".bak"),
                    "a damaged file became the backup");
            }
            finally { UserPaths.RemoveTree(dir); }
        }

        /// <summary>
        /// Binary writes take an isGood predicate instead of parsing. After two writes the file
        /// holds {171,4,5,6} and .bak holds {171,1,2,3}. The test then puts a single "x" byte over
        /// the file, so it fails Good. ReadBytes is expected to return the backup, keep the bad
        /// file as .corrupt, and copy the backup back into place.
        /// </summary>
        private static void DamagedBinaryReadsBackup()
        {
            // Good accepts only a four-byte array whose first byte is 171. The one-byte "x" file
            // fails the length test, so the contents are never inspected.
            bool Good(byte[] o) => o.Length == 4 && o[0] == 171;
            string dir = Fresh("safebytes");
            string file = dir + "/thing.bin";
            try
            {
                // The same predicate is passed to the write, so a write can apply the same test to
                // what it would roll into .bak.
                SelfTest.Assert.True(SafeFile.WriteBytes(file, new byte[] { 171, 1, 2, 3 }, "test", isGood: Good), "first write failed");
                SelfTest.Assert.True(SafeFile.WriteBytes(file, new byte[] { 171, 4, 5, 6 }, "test", isGood: Good), "second write failed");

                Write(file, "x"); // cut short or otherwise unreadable
                byte[] read = SafeFile.ReadBytes(file, "test", Good);

                // Byte 1 tells the two writes apart: 1 came from the first write and 4 from the
                // second. Reading 1 shows the data came from .bak.
                SelfTest.Assert.True(read != null && read[1] == 1, "the damaged file was not replaced by its backup");
                SelfTest.Assert.True(FileAccess.FileExists(file + ".corrupt"), "the damaged file was not kept as .corrupt");
                // The main file must now hold the backup's bytes. A later read therefore finds
                // good data without going through recovery again.
                SelfTest.Assert.Equal(1, FileAccess.GetFileAsBytes(file)[1], "the backup was not copied back into place");
            }
            finally { UserPaths.RemoveTree(dir); SafeFile.TakeReport(); }
        }

        /// <summary>
        /// Checks that WorldSave.LoadFrom falls back to the previous overlay. The first save has
        /// one brush. The second save adds a brush and rolls the first into overlay.bin.bak. The
        /// overlay.bin file is then cut to half its length. Loading must return the first save's
        /// tile count and checksum and keep the cut file as .corrupt.
        /// </summary>
        private static void TruncatedOverlayFallsBack()
        {
            string dir = Fresh("overlay");
            try
            {
                // A field from the fixed seed 4242 and the launch preset is passed to every SaveTo
                // call. The test only checks what comes back in the overlay.
                var field = new Zalteno.Core.World.Gen.TerrainField(
                    new Zalteno.Core.World.Gen.WorldSeed(4242),
                    Zalteno.Core.World.Gen.WorldPreset.Resolve(LaunchOptions.Preset));

                var first = new Zalteno.Core.World.Terrain.TerrainOverlay();
                // The second overlay repeats this exact brush, so the two saves differ only by the
                // extra brush at -140, 90.
                first.ApplyBrush(60f, 40f, 6f, -2.5f, limit: 12f);
                Zalteno.Core.World.Persistence.WorldSave.SaveTo(dir, field, first);

                var back = new Zalteno.Core.World.Terrain.TerrainOverlay();
                // LoadFrom returns how many tiles it read into the given overlay, and that count
                // is compared with the one that was saved.
                SelfTest.Assert.Equal(first.TileCount, Zalteno.Core.World.Persistence.WorldSave.LoadFrom(dir, back), "tiles read back from the first save");

                // The second save rolls the first into overlay.bin.bak before writing.
                var second = new Zalteno.Core.World.Terrain.TerrainOverlay();
                second.ApplyBrush(60f, 40f, 6f, -2.5f, limit: 12f);
                second.ApplyBrush(-140f, 90f, 9f, 1.75f, limit: 12f);
                Zalteno.Core.World.Persistence.WorldSave.SaveTo(dir, field, second);

                var whole = new Zalteno.Core.World.Terrain.TerrainOverlay();
                SelfTest.Assert.Equal(second.TileCount, Zalteno.Core.World.Persistence.WorldSave.LoadFrom(dir, whole), "tiles read back from a whole overlay");
                // The two saves must differ. If they matched, a recovered checksum equal to the
                // first save's would not prove the data came from the backup.
                SelfTest.Assert.False(whole.Checksum() == back.Checksum(), "the second save reads back the same as the first");

                string file = dir + "/overlay.bin";
                byte[] bytes = FileAccess.GetFileAsBytes(file);
                // Opening in Write mode truncates the file, so storing half the bytes leaves a
                // cut-short file. For example, 1000 bytes become 500.
                using (var f = FileAccess.Open(file, FileAccess.ModeFlags.Write))
                    f.StoreBuffer(bytes[..(bytes.Length / 2)]); // a power cut, mid-write

                // The overlay cannot be read, so it is kept whole and the world
                // falls back to what was saved before it.
                var recovered = new Zalteno.Core.World.Terrain.TerrainOverlay();
                // The expected count is first.TileCount, not second's, because the cut overlay is
                // unreadable and only the .bak copy of the first save is left.
                SelfTest.Assert.Equal(first.TileCount, Zalteno.Core.World.Persistence.WorldSave.LoadFrom(dir, recovered), "tiles read after the truncation");
                SelfTest.Assert.Equal(back.Checksum(), recovered.Checksum(), "the overlay recovered from the backup");
                SelfTest.Assert.True(FileAccess.FileExists(file + ".corrupt"), "the truncated overlay was not kept as .corrupt");
            }
            finally { UserPaths.RemoveTree(dir); SafeFile.TakeReport(); }
        }

        /// <summary>
        /// A store that refuses a file must move it out of the way, so a later save cannot
        /// overwrite newer data. The renamed file keeps a "drops.json.unread-" prefix with a suffix
        /// the test does not fix, so the test scans the folder for it.
        /// </summary>
        private static void UnreadFileIsSetAside()
        {
            string dir = Fresh("setaside");
            try
            {
                Write(dir + "/drops.json", "{\"format\":99,\"drops\":[]}");     // saved by a newer build
                // LoadFrom must both read nothing from the format 99 file and take it away from
                // the drops.json name.
                var store = DropStore.LoadFrom(dir);

                SelfTest.Assert.Equal(0, store.Count, "a future-format drops.json was read");
                SelfTest.Assert.False(FileAccess.FileExists(dir + "/drops.json"),
                    "the refused file was left where a save would overwrite it");

                bool kept = false;
                foreach (string name in DirAccess.GetFilesAt(dir))
                {
                    // An ordinal prefix match finds the renamed file whatever its suffix. The
                    // contents check makes sure it is the refused file and not something else.
                    if (name.StartsWith("drops.json.unread-", StringComparison.Ordinal)
                        && FileAccess.GetFileAsString(dir + "/" + name).Contains("\"format\":99"))
                        kept = true;
                }
                SelfTest.Assert.True(kept, "the refused file was not kept as drops.json.unread-*");
            }
            finally { UserPaths.RemoveTree(dir); SafeFile.TakeReport(); }
        }

        /// <summary>
        /// Checks WorldBackups.Snapshot, which returns the new snapshot folder or null when it
        /// skips. Save files are copied but .bak copies are not. An auto snapshot within the
        /// interval is skipped unless some file changed. A forced snapshot is always taken.
        /// </summary>
        private static void BackupTakesEveryFile()
        {
            string dir = Fresh("backups");
            try
            {
                // These three files are the save contents. The towns.json.bak planted below checks
                // that backups skip rolled copies.
                Write(dir + "/world.json", "{\"seed\":1,\"saved_unix\":1}");
                Write(dir + "/vehicles.json", "{\"format\":1}");
                Write(dir + "/towns.json", "{\"format\":1}");
                Write(dir + "/towns.json.bak", "{\"format\":0}");      // an older copy, not taken

                string first = WorldBackups.Snapshot(dir, reason: "auto", intervalSeconds: 100d, force: false);
                SelfTest.Assert.True(first is not null, "no snapshot was taken");
                // GetFilesAt lists only files. Three means world.json, vehicles.json and
                // towns.json, without towns.json.bak.
                SelfTest.Assert.Equal(3, DirAccess.GetFilesAt(first).Length, "files in the snapshot (world, vehicles, towns; no .bak)");
                SelfTest.Assert.True(FileAccess.FileExists(first + "/vehicles.json"), "vehicles.json was not backed up");

                // Nothing changed since, and the last snapshot was recent.
                Write(dir + "/world.json", "{\"seed\":1,\"saved_unix\":2}");
                // Only saved_unix differs from the snapshotted world.json. The test expects that
                // rewrite, within the 100-second interval, not to count as a change.
                SelfTest.Assert.True(WorldBackups.Snapshot(dir, reason: "auto", intervalSeconds: 100d, force: false) is null,
                    "an unchanged world took a second snapshot");
                // force: true takes a snapshot even though nothing changed and the interval has
                // not passed.
                SelfTest.Assert.True(WorldBackups.Snapshot(dir, reason: "manual", intervalSeconds: 100d, force: true) is not null,
                    "a forced snapshot was skipped");

                // A changed file is taken even within the interval.
                Write(dir + "/vehicles.json", "{\"format\":1,\"vehicles\":[]}");
                // vehicles.json now has different contents, and that alone is enough to take an
                // auto snapshot inside the interval.
                SelfTest.Assert.True(WorldBackups.Snapshot(dir, reason: "auto", intervalSeconds: 100d, force: false) is not null,
                    "a changed world took no snapshot");
            }
            finally { UserPaths.RemoveTree(dir); }
        }

        /// <summary>
        /// Checks a two-step restore. RequestRestore only records a pending restore, returning null
        /// on success and a non-null value for an unknown name. ApplyPendingRestore does the work
        /// and returns the restored snapshot's name. The folder must then match the snapshot
        /// exactly, the replaced save must be kept as a "_prerestore_" snapshot, and the marker
        /// must be cleared so a second call does nothing.
        /// </summary>
        private static void RestoreAppliesOnNextStart()
        {
            string dir = Fresh("restore");
            try
            {
                Write(dir + "/world.json", "{\"seed\":1}");
                Write(dir + "/drops.json", "{\"old\":true}");

                // Snapshot returns a folder path. GetFileName keeps only the snapshot's own name,
                // which RequestRestore and ApplyPendingRestore take.
                string name = System.IO.Path.GetFileName(
                    WorldBackups.Snapshot(dir, reason: "auto", intervalSeconds: 100d, force: false));

                Write(dir + "/drops.json", "{\"new\":true}");                 // the save changed since
                Write(dir + "/vehicles.json", "{\"new\":true}");            // a file the snapshot never had

                // "bk_nope" names no snapshot. A non-null result means the request was refused.
                SelfTest.Assert.True(WorldBackups.RequestRestore(dir, "bk_nope") is not null, "a missing snapshot was accepted");
                // The type argument is written out because a bare null does not let the compiler
                // infer T.
                SelfTest.Assert.Equal<string>(null, WorldBackups.RequestRestore(dir, name), "the restore request");

                // Nothing is restored until the next start.
                SelfTest.Assert.Equal("{\"new\":true}", FileAccess.GetFileAsString(dir + "/drops.json"),
                    "the restore ran before the next start");

                // Only this call changes files. It returns the name of the snapshot it applied.
                SelfTest.Assert.Equal(name, WorldBackups.ApplyPendingRestore(dir, 200d), "the snapshot restored");
                SelfTest.Assert.Equal("{\"old\":true}", FileAccess.GetFileAsString(dir + "/drops.json"), "drops after the restore");
                // A restore makes the folder match the snapshot, so files the snapshot never had
                // are removed, not left beside the restored ones.
                SelfTest.Assert.False(FileAccess.FileExists(dir + "/vehicles.json"), "a file newer than the snapshot survived the restore");
                SelfTest.Assert.Equal<string>(null, WorldBackups.PendingRestore(dir), "the marker after the restore");

                // The save that was replaced is kept, so a restore is not undone by one.
                bool kept = false;
                // List yields folder names under dir/backups, as the path built in the loop shows.
                foreach (string folder in WorldBackups.List(dir))
                {
                    if (folder.Contains("_prerestore_")
                        && FileAccess.GetFileAsString($"{dir}/backups/{folder}/drops.json") == "{\"new\":true}")
                        kept = true;
                }
                SelfTest.Assert.True(kept, "the replaced save was not kept as a prerestore snapshot");

                // Only one start may look, or every later one would undo something
                // made with the world already running again.
                SelfTest.Assert.Equal<string>(null, WorldBackups.ApplyPendingRestore(dir, 200d), "a second start restored again");
            }
            finally { UserPaths.RemoveTree(dir); }
        }

        /// <summary>
        /// Round-trips three live drops. For index i, the count is i+1, condition 0.5+0.1i,
        /// position (3i, 12.5, -7i) and rotation Y 0.4i. For i = 2 that is count 3, condition 0.7,
        /// position (6, 12.5, -14) and rotation Y 0.8. The reloaded records must come back in
        /// capture order.
        /// </summary>
        private static void DropRoundTrip()
        {
            // Reloads the item definitions before AnyItemId reads from them.
            ItemDatabase.Reload();
            string dir = Fresh("drops");
            string itemId = AnyItemId();
            var live = new List<DroppedItem>();
            try
            {
                for (int i = 0; i < 3; i++)
                {
                    var stack = new ItemStack(itemId, count: i + 1, condition: 0.5f + i * 0.1f);
                    var drop = DroppedItem.Create(i, stack);
                    // Remember stores the position and rotation that Capture later reads. The
                    // reload checks both.
                    drop.Remember(new Vector3(i * 3f, 12.5f, -i * 7f), new Vector3(0f, i * 0.4f, 0f));
                    live.Add(drop);
                }

                var store = DropStore.LoadFrom(dir);
                SelfTest.Assert.Equal(0, store.Count, "a fresh world already has drops in it");

                store.Capture(live);
                // Save returns whether it wrote anything, and a store with three captured drops
                // must write.
                SelfTest.Assert.True(store.Save(), "DropStore.Save reported nothing written");

                var reloaded = DropStore.LoadFrom(dir);
                SelfTest.Assert.Equal(live.Count, reloaded.Count, "drop count changed across a save");

                for (int i = 0; i < live.Count; i++)
                {
                    // Restored is indexed like the captured list, so record i must match drop i.
                    DropRecord r = reloaded.Restored[i];
                    SelfTest.Assert.Equal(itemId, r.ItemId, $"drop {i} item id");
                    SelfTest.Assert.Equal(i + 1, r.Count, $"drop {i} count");
                    // A tolerance of 1e-3 allows for float rounding across the save and load.
                    SelfTest.Assert.Near(0.5f + i * 0.1f, r.Condition, 1e-3f, $"drop {i} condition");
                    SelfTest.Assert.Near(i * 3f, r.Position.X, 1e-3f, $"drop {i} position X");
                    SelfTest.Assert.Near(12.5f, r.Position.Y, 1e-3f, $"drop {i} position Y");
                    SelfTest.Assert.Near(-i * 7f, r.Position.Z, 1e-3f, $"drop {i} position Z");
                    SelfTest.Assert.Near(i * 0.4f, r.Rotation.Y, 1e-3f, $"drop {i} rotation Y");
                }
            }
            finally
            {
                // These nodes are never added to a scene tree, so the test frees them itself.
                foreach (DroppedItem drop in live) drop.Free();
                UserPaths.RemoveTree(dir);
            }
        }

        /// <summary>
        /// Checks that BuildStore keeps a door's open flag. Two wood_door pieces are saved, and
        /// only the second has had SetOpen(true). They must reload in that order, with only the
        /// second one open.
        /// </summary>
        private static void DoorStateRoundTrip()
        {
            ItemDatabase.Reload();
            string dir = Fresh("doors");
            ItemDefinition def = ItemDatabase.Get("wood_door");

            // Both pieces start at full health from the definition's Durability. Only the open
            // flag differs between them.
            var shut = BuildPiece.Create(1, def, Vector3.Zero, yaw: 0f, health: def.Durability);
            var open = BuildPiece.Create(2, def, new Vector3(4f, 0f, 0f), yaw: 0f, health: def.Durability);
            open.SetOpen(true);

            try
            {
                var store = BuildStore.LoadFrom(dir);
                store.Capture(new List<BuildPiece> { shut, open });
                SelfTest.Assert.True(store.Save(), "BuildStore.Save reported nothing written");

                var reloaded = BuildStore.LoadFrom(dir);
                SelfTest.Assert.Equal(2, reloaded.Count, "both doors saved");
                SelfTest.Assert.False(reloaded.Restored[0].Open, "the shut door came back shut");
                SelfTest.Assert.True(reloaded.Restored[1].Open, "the open door came back open");
            }
            finally
            {
                shut.QueueFree();
                open.QueueFree();
            }
        }

        /// <summary>
        /// Checks the open-door set for settlement buildings, kept apart from placed pieces.
        /// SettlementDoor.Pack combines a building number and a door number into one long. Building
        /// 70000 is past 65535, the largest 16-bit value, so the packing must keep wider building
        /// numbers.
        /// </summary>
        private static void SettlementDoorRoundTrip()
        {
            string dir = Fresh("settlementdoors");
            // A few doors spread over two buildings, including a high-numbered
            // building whose door id does not fit in 16 bits.
            long door = SettlementDoor.Pack(353, 4);
            long farDoor = SettlementDoor.Pack(70000, 12);

            var store = BuildStore.LoadFrom(dir);
            SelfTest.Assert.Equal(0, store.OpenDoors.Count, "a fresh world already has open settlement doors");

            // An empty piece list makes the open doors the only content. Save is still expected to
            // write a file.
            store.Capture(System.Array.Empty<BuildRecord>());
            store.CaptureDoors(new List<long> { door, farDoor });
            SelfTest.Assert.True(store.Save(), "BuildStore.Save wrote nothing for a world with only open doors");

            var reloaded = BuildStore.LoadFrom(dir);
            SelfTest.Assert.Equal(2, reloaded.OpenDoors.Count, "open settlement doors changed across a save");
            // The reloaded set is compared by packed value, so both the building and door parts
            // must survive.
            SelfTest.Assert.True(reloaded.OpenDoors.Contains(door), "the first open door came back shut");
            SelfTest.Assert.True(reloaded.OpenDoors.Contains(farDoor), "a door in a high-numbered building lost its id");

            // A world with every door shut again forgets them on the next save.
            reloaded.CaptureDoors(System.Array.Empty<long>());
            // Save reports true because the set went from two doors to none. That change must
            // reach the file, or the doors would reopen on the next load.
            SelfTest.Assert.True(reloaded.Save(), "shutting every door wrote nothing");
            SelfTest.Assert.Equal(0, BuildStore.LoadFrom(dir).OpenDoors.Count, "a door shut again came back open");
        }

        /// <summary>
        /// Round-trips three placed pieces of the first building item. For index i, the position is
        /// (4i, 3, -2i), the yaw 0.5i and the health Durability minus i. For i = 2 that is (8, 3,
        /// -4), yaw 1.0 and health Durability-2.
        /// </summary>
        private static void BuildRoundTrip()
        {
            ItemDatabase.Reload();
            string dir = Fresh("buildings");
            ItemDefinition buildable = AnyBuildable();
            var live = new List<BuildPiece>();
            try
            {
                for (int i = 0; i < 3; i++)
                {
                    var position = new Vector3(i * 4f, 3f, -i * 2f);
                    // Health below Durability shows that the saved value is the piece's current
                    // health, not one recomputed from the definition.
                    live.Add(BuildPiece.Create(i, buildable, position, yaw: i * 0.5f, health: buildable.Durability - i));
                }

                var store = BuildStore.LoadFrom(dir);
                SelfTest.Assert.Equal(0, store.Count, "a fresh world already has buildings in it");

                store.Capture(live);
                SelfTest.Assert.True(store.Save(), "BuildStore.Save reported nothing written");

                var reloaded = BuildStore.LoadFrom(dir);
                SelfTest.Assert.Equal(live.Count, reloaded.Count, "building count changed across a save");

                for (int i = 0; i < live.Count; i++)
                {
                    BuildRecord r = reloaded.Restored[i];
                    SelfTest.Assert.Equal(buildable.Id, r.ItemId, $"piece {i} item id");
                    SelfTest.Assert.Near(i * 4f, r.Position.X, 1e-3f, $"piece {i} position X");
                    SelfTest.Assert.Near(3f, r.Position.Y, 1e-3f, $"piece {i} position Y");
                    SelfTest.Assert.Near(i * 0.5f, r.Yaw, 1e-3f, $"piece {i} yaw");
                    SelfTest.Assert.Near(buildable.Durability - i, r.Health, 1e-3f, $"piece {i} health");
                }
            }
            finally
            {
                foreach (BuildPiece piece in live) piece.Free();
                UserPaths.RemoveTree(dir);
            }
        }

        /// <summary>
        /// Checks InventoryFile and the player's inventory nodes. It saves an 18-slot bag with
        /// slots 0, 7 and 17 filled, plus an empty equipment set and a cursor holding 4. It reloads
        /// them, then saves an empty bag with hotbar slot 5 selected. Finally it restores that into
        /// a PlayerInventory and has an InventorySaver write slot 3.
        /// </summary>
        private static void InventoryRoundTrip()
        {
            ItemDatabase.Reload();
            string dir = Fresh("inventory");
            string saved = dir + "/inventory.json";
            string itemId = AnyItemId();

            try
            {
                // Load returns null when no file exists yet.
                SelfTest.Assert.True(InventoryFile.Load(saved) is null, "a character with no file already has a bag");

                var main = new Inventory(18);
                main[0] = new ItemStack(itemId, count: 1, condition: 0.25f);
                main[7] = new ItemStack(itemId, count: 3);
                main[17] = new ItemStack(itemId, count: 2, condition: 0.5f);

                var equipment = new Inventory(EquipmentLayout.Order.Length, "equipment");
                var cursor = new Inventory(1, "cursor");
                cursor[0] = new ItemStack(itemId, count: 4);

                // Save returns null when nothing was written, so the check is that the result is
                // not null.
                SelfTest.Assert.False(InventoryFile.Save(
                        saved, main.ToArray(), equipment.ToArray(), cursor.ToArray()) is null,
                    "InventoryFile.Save reported nothing written");

                var read = InventoryFile.Load(saved);
                SelfTest.Assert.True(read is not null, "the bag was not saved");

                // The inventory is made with one slot, yet the test expects 18 after ApplyArray,
                // so the size comes from the saved array.
                var restored = new Inventory(1);
                restored.ApplyArray(read["main"].AsGodotArray());
                var restoredCursor = new Inventory(1, "cursor");
                restoredCursor.ApplyArray(read["cursor"].AsGodotArray());

                SelfTest.Assert.Equal(18, restored.Size, "grid size changed across a save");
                SelfTest.Assert.Equal(3, restored.UsedSlots, "used slot count changed across a save");
                SelfTest.Assert.Equal(itemId, restored[0]?.ItemId, "slot 0 item");
                // The ?. with a -1 fallback makes an empty slot fail the Near check instead of
                // throwing.
                SelfTest.Assert.Near(0.25f, restored[0]?.Condition ?? -1f, 1e-3f, "slot 0 condition");
                SelfTest.Assert.Equal(3, restored[7]?.Count ?? 0, "slot 7 count");
                SelfTest.Assert.Equal(2, restored[17]?.Count ?? 0, "last slot count");
                SelfTest.Assert.Equal(4, restoredCursor[0]?.Count ?? 0, "cursor count");

                var empty = new Inventory(18);
                // An all-empty bag must still produce a file, since it carries the selected hotbar
                // slot, here 5.
                InventoryFile.Save(saved, empty.ToArray(), equipment.ToArray(), new Inventory(1, "cursor").ToArray(), selected: 5);
                var afterEmpty = InventoryFile.Load(saved);
                SelfTest.Assert.True(afterEmpty is not null, "an empty bag read back as no bag");
                SelfTest.Assert.Equal(5, (int)afterEmpty["selected"], "saved hotbar slot round-tripped");

                // End to end through a player's inventory node and its saver.
                var owner = new PlayerController();
                // The inventory node is named and made a child of a PlayerController before
                // ServerRestore, matching how it sits under a player.
                var restored2 = new PlayerInventory { Name = "Inventory" };
                owner.AddChild(restored2);
                restored2.ServerRestore(afterEmpty);
                SelfTest.Assert.Equal(5, restored2.Selected, "ServerRestore restored selected hotbar slot");

                // The saver is given the same file path and hung under the inventory. Flush writes
                // the inventory's current state, so Selected changed to 3 must appear in the file.
                var saver = new InventorySaver { Name = nameof(InventorySaver), Path = saved };
                restored2.AddChild(saver);
                restored2.Selected = 3;
                saver.Flush();
                var afterFlush = InventoryFile.Load(saved);
                SelfTest.Assert.Equal(3, (int)afterFlush["selected"], "InventorySaver wrote updated hotbar slot");
                // Freeing the owner also frees the inventory and saver nodes under it.
                owner.Free();
            }
            finally { UserPaths.RemoveTree(dir); }
        }

        /// <summary>
        /// Checks that teams are keyed by both player id and character id. SetTeam returns true
        /// only when the stored team changes: 2 is set, 2 again is no change, and 7 is refused
        /// while 2 and 3 are accepted. Another player's character with the same id gets its own
        /// team.
        /// </summary>
        private static void TeamsSurviveSave()
        {
            string dir = Fresh("teams");
            try
            {
                var store = PlayerStore.LoadFrom(dir);
                SelfTest.Assert.False(store.TryGetTeam("p1", "hero", out _), "a new world knows no teams");
                SelfTest.Assert.True(store.SetTeam("p1", "hero", 2), "setting a team changed nothing");
                SelfTest.Assert.False(store.SetTeam("p1", "hero", 2), "the same team twice counted as a change");
                SelfTest.Assert.False(store.SetTeam("p1", "hero", 7), "a team past the cap was kept");
                // The same character id under another player keeps its own team:
                // two people can both have a character called Hero.
                store.SetTeam("p2", "hero", 3);

                // The character itself is recorded too before saving.
                store.Record("p1", "hero", "A", BodyType.Male, Vector3.Zero, 0f);
                // Both the team and the recorded character are in the store, so Save must write.
                SelfTest.Assert.True(store.Save(), "nothing written");

                var read = PlayerStore.LoadFrom(dir);
                SelfTest.Assert.True(read.TryGetTeam("p1", "hero", out int blue) && blue == 2, "player 1's hero lost Team 2");
                SelfTest.Assert.True(read.TryGetTeam("p2", "hero", out int orange) && orange == 3, "player 2's hero, same character id, lost Team 3");
                // An unknown player has no team entry, whatever the character id.
                SelfTest.Assert.False(read.TryGetTeam("p3", "hero", out _), "a stranger has a team");
            }
            finally { UserPaths.RemoveTree(dir); }
        }

        /// <summary>
        /// Checks how a format 0 players.json is read. Its rows have no player id. A row must still
        /// be found under any player's key, and its bag handed out exactly once. After the same
        /// character is recorded with a full key, the old row must be replaced rather than
        /// duplicated.
        /// </summary>
        private static void PlayerKeysAndLegacyRows()
        {
            string dir = Fresh("playerkeys");
            const string playerId = "p1";
            const string charactersId = "hero";

            try
            {
                // Hand-craft format 0 rows: no player id on any of them, which is
                // what a character and its bag saved before the split look like.
                UserPaths.Ensure(dir);
                // The file is built by hand with a plain Write-mode open, because the store itself
                // would write the current format.
                using (var f = FileAccess.Open(dir + "/players.json", FileAccess.ModeFlags.Write))
                    f.StoreString(Json.Stringify(new Godot.Collections.Dictionary
                    {
                        ["format"] = 0,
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
                    }));

                var store = PlayerStore.LoadFrom(dir);

                // The old row is still found while its character is played, and
                // only once, so the bag it carries can be moved for it.
                SelfTest.Assert.True(store.TryGet(playerId, "old", out PlayerState old), "a row from before player ids was not found");
                // The null-forgiving operator is there because TryGet's out value is typed as
                // nullable. The assert above has already checked that the row was found.
                SelfTest.Assert.Near(5f, old!.Position.X, 1e-3f, "legacy row position");
                SelfTest.Assert.True(store.TakeLegacyInventory("old", out _), "the old bag was not handed out");
                // A second take must fail, so the same bag cannot be given to the character twice.
                SelfTest.Assert.False(store.TakeLegacyInventory("old", out _), "the old bag was handed out twice");

                // Two players with a character of the same id are two characters.
                store.Record(playerId, charactersId, "A", BodyType.Male, new Vector3(1f, 0f, 0f), 0f);
                store.Record("p2", charactersId, "B", BodyType.Male, new Vector3(2f, 0f, 0f), 0f);
                // Rewriting the old character fills in its player id and takes
                // its bag back out of the file.
                store.Record(playerId, "old", "Old", BodyType.Male, new Vector3(9f, 0f, 0f), 0f);
                SelfTest.Assert.True(store.Save(), "PlayerStore.Save reported nothing written");

                var reloaded = PlayerStore.LoadFrom(dir);
                // Three rows: p1/hero, p2/hero and p1/old. A legacy row kept beside the
                // re-recorded one would make four.
                SelfTest.Assert.Equal(3, reloaded.Count, "the legacy row was not replaced by the full key");
                SelfTest.Assert.True(reloaded.TryGet(playerId, charactersId, out PlayerState a) && a!.Name == "A", "player 1's hero");
                SelfTest.Assert.True(reloaded.TryGet("p2", charactersId, out PlayerState b) && b!.Name == "B", "player 2's hero");
                SelfTest.Assert.Equal("p2", b!.PlayerId, "player id was not saved");
                SelfTest.Assert.False(reloaded.TakeLegacyInventory("old", out _), "a handed-out bag came back after a save");
            }
            finally { UserPaths.RemoveTree(dir); }
        }

        /// <summary>
        /// Checks the vital meters kept per player and character. Seven values round-trip within
        /// 1e-2. A restore from zero health must leave health above zero, and restored values are
        /// kept within each meter's range. Recording the same values again must not make Save
        /// write.
        /// </summary>
        private static void VitalsRoundTrip()
        {
            string dir = Fresh("vitals");
            try
            {
                // Nothing remembered before anything is played.
                var store = PlayerStore.LoadFrom(dir);
                SelfTest.Assert.False(store.TryGetVitals("p", "hero", out _), "a fresh world already remembers meters");

                store.RecordVitals("p", "hero", new Godot.Collections.Dictionary
                {
                    ["health"] = 41.5, ["stamina"] = 12.0, ["sanity"] = 66.25,
                    ["hunger"] = 3.5, ["thirst"] = 80.0, ["bleeding"] = 22.0, ["pain"] = 9.0,
                });
                SelfTest.Assert.True(store.Save(), "PlayerStore.Save reported nothing written");

                var back = PlayerStore.LoadFrom(dir);
                SelfTest.Assert.True(back.TryGetVitals("p", "hero", out Godot.Collections.Dictionary values), "the meters were not saved");

                // Each PlayerVitals is passed through SelfTest.AutoFree, which returns the node so
                // it can be assigned directly.
                var restored = SelfTest.AutoFree(new PlayerVitals());
                restored.Restore(values);
                SelfTest.Assert.Near(41.5f, restored.CurrentHealth, 1e-2f, "health");
                SelfTest.Assert.Near(12f, restored.CurrentStamina, 1e-2f, "stamina");
                SelfTest.Assert.Near(66.25f, restored.CurrentSanity, 1e-2f, "sanity");
                SelfTest.Assert.Near(3.5f, restored.CurrentHunger, 1e-2f, "hunger");
                SelfTest.Assert.Near(80f, restored.CurrentThirst, 1e-2f, "thirst");
                SelfTest.Assert.Near(22f, restored.CurrentBleeding, 1e-2f, "bleeding");
                SelfTest.Assert.Near(9f, restored.CurrentPain, 1e-2f, "pain");

                // A row saved when health had run out must take the character
                // back to its feet, not leave them dead in their own save.
                var downed = SelfTest.AutoFree(new PlayerVitals());
                downed.Restore(new Godot.Collections.Dictionary { ["health"] = 0.0 });
                // The test requires health above zero but does not check any particular value.
                SelfTest.Assert.True(downed.CurrentHealth > 0f, "a character saved at zero health woke up dead");

                // A restored meter never goes past its edges.
                var clamped = SelfTest.AutoFree(new PlayerVitals());
                clamped.Restore(new Godot.Collections.Dictionary { ["hunger"] = 9999.0, ["pain"] = -50.0 });
                // A hunger of 9999 is expected to be cut to MaxHunger, and a pain of -50 to be
                // raised to 0.
                SelfTest.Assert.Near(clamped.MaxHunger, clamped.CurrentHunger, 1e-2f, "hunger past the meter");
                SelfTest.Assert.Near(0f, clamped.CurrentPain, 1e-2f, "pain below zero");

                // Unchanged meters are not rewritten on the next save.
                back.RecordVitals("p", "hero", values);
                back.Save();
                back.RecordVitals("p", "hero", values);
                SelfTest.Assert.False(back.Save(), "an unchanged set of meters was written again");
            }
            finally { UserPaths.RemoveTree(dir); }
        }

        /// <summary>
        /// Round-trips felled trees and fallen trunks. Felled maps a packed TreeId to a time. The
        /// third id uses coordinates of ±2,000,000,000, close to the int limit of 2,147,483,647, so
        /// the packing must keep both halves whole. Of the two trunks, only the first is expected
        /// back.
        /// </summary>
        private static void TreeRoundTrip()
        {
            string dir = Fresh("trees");
            try
            {
                var store = TreeStore.LoadFrom(dir);
                SelfTest.Assert.Equal(0, store.FelledCount, "fresh world already has felled trees");
                SelfTest.Assert.Equal(0, store.TrunkCount, "fresh world already has fallen trunks");

                var felled = new Dictionary<long, double>();
                long a = new TreeId(10, 20).Packed;
                long b = new TreeId(-5, 15).Packed;
                long c = new TreeId(2_000_000_000, -2_000_000_000).Packed;
                felled[a] = 1234567.891;
                // A felling time of 0.0 must still be kept, not treated as missing.
                felled[b] = 0.0;
                felled[c] = 98765432.125;

                // The quaternion is normalized before saving, and the reloaded components are
                // compared with these normalized values.
                var rot = new Quaternion(0.1f, 0.2f, 0.3f, 0.9f).Normalized();
                var trunks = new List<TrunkRecord>
                {
                    new TrunkRecord(new TreeId(10, 20), new Vector3(52f, 10.2f, 103f), rot, Health: 35.5f, Scale: 0.68f),
                    new TrunkRecord(new TreeId(3, 4), Vector3.Zero, Quaternion.Identity, 0f, 0f),
                };

                store.Capture(felled, trunks);
                SelfTest.Assert.True(store.Save(), "TreeStore.Save reported nothing written");

                var reloaded = TreeStore.LoadFrom(dir);
                SelfTest.Assert.Equal(3, reloaded.FelledCount, "felled tree count changed across save");
                // The test expects the trunk with zero health and zero scale not to be restored,
                // so one trunk comes back out of two.
                SelfTest.Assert.Equal(1, reloaded.TrunkCount, "trunk count changed across save");

                foreach (var kv in felled)
                {
                    long packed = kv.Key;
                    double timeMs = kv.Value;
                    SelfTest.Assert.True(reloaded.Felled.TryGetValue(packed, out double got),
                        $"missing felled id {TreeId.FromPacked(packed)}");
                    // Equal compares the doubles exactly, so a time such as 98765432.125 must
                    // survive with no rounding.
                    SelfTest.Assert.Equal(timeMs, got, $"felling time of {TreeId.FromPacked(packed)}");
                }

                TrunkRecord t = reloaded.Trunks[0];
                SelfTest.Assert.Equal(new TreeId(10, 20), t.Id, "trunk id");
                SelfTest.Assert.Near(52f, t.Position.X, 1e-3f, "trunk position X");
                SelfTest.Assert.Near(10.2f, t.Position.Y, 1e-3f, "trunk position Y");
                SelfTest.Assert.Near(103f, t.Position.Z, 1e-3f, "trunk position Z");
                SelfTest.Assert.Near(35.5f, t.Health, 1e-3f, "trunk health");
                SelfTest.Assert.Near(0.68f, t.Scale, 1e-3f, "trunk scale");
                SelfTest.Assert.Near(rot.X, t.Rotation.X, 1e-3f, "trunk rotation X");
                SelfTest.Assert.Near(rot.Y, t.Rotation.Y, 1e-3f, "trunk rotation Y");
                SelfTest.Assert.Near(rot.Z, t.Rotation.Z, 1e-3f, "trunk rotation Z");
                SelfTest.Assert.Near(rot.W, t.Rotation.W, 1e-3f, "trunk rotation W");
            }
            finally { UserPaths.RemoveTree(dir); }
        }

        /// <summary>
        /// Checks that a store whose contents become empty deletes its file instead of writing an
        /// empty one. Drops go from one to none, and trees from one felled id to none, and each
        /// file must disappear.
        /// </summary>
        private static void EmptySaveRemovesTheFile()
        {
            ItemDatabase.Reload();
            string dir = Fresh("empty");
            var drop = DroppedItem.Create(0, new ItemStack(AnyItemId()));
            try
            {
                drop.Remember(new Vector3(1f, 2f, 3f), Vector3.Zero);

                var store = DropStore.LoadFrom(dir);
                store.Capture(new[] { drop });
                store.Save();
                SelfTest.Assert.True(FileAccess.FileExists(dir + "/drops.json"), "the save wrote no file");

                // Clearing the ground later must not leave the old drops behind.
                store.Capture(Array.Empty<DropRecord>());
                store.Save();
                SelfTest.Assert.False(FileAccess.FileExists(dir + "/drops.json"), "clearing the ground left drops.json behind");
                SelfTest.Assert.Equal(0, DropStore.LoadFrom(dir).Count, "a cleared world still restores drops");

                var trees = TreeStore.LoadFrom(dir);
                // The key 12345 is used only as a packed id to make the tree store non-empty.
                trees.Capture(new Dictionary<long, double> { [12345] = 1.0 }, Array.Empty<TrunkRecord>());
                trees.Save();
                SelfTest.Assert.True(FileAccess.FileExists(dir + "/trees.json"), "the tree save wrote no file");

                trees.Capture(new Dictionary<long, double>(), Array.Empty<TrunkRecord>());
                trees.Save();
                SelfTest.Assert.False(FileAccess.FileExists(dir + "/trees.json"), "clearing trees left trees.json behind");
                SelfTest.Assert.Equal(0, TreeStore.LoadFrom(dir).FelledCount, "cleared tree store still had felled trees");
            }
            finally
            {
                drop.Free();
                UserPaths.RemoveTree(dir);
            }
        }

        /// <summary>
        /// Checks that stores refuse files they must not trust. A format 99 file for drops,
        /// buildings or trees yields no records. A format 1 trees.json holding a valid packed id
        /// also yields none, because that format predates the reset.
        /// </summary>
        private static void FutureFormatIsRefused()
        {
            string dir = Fresh("future");
            try
            {
                Write(dir + "/drops.json",
                    "{\"format\":99,\"drops\":[{\"item\":\"rope\",\"count\":1,\"x\":0,\"y\":0,\"z\":0}]}");
                SelfTest.Assert.Equal(0, DropStore.LoadFrom(dir).Count, "a future-format drops.json was read anyway");

                Write(dir + "/buildings.json",
                    "{\"format\":99,\"pieces\":[{\"item\":\"wood_wall\",\"x\":0,\"y\":0,\"z\":0}]}");
                SelfTest.Assert.Equal(0, BuildStore.LoadFrom(dir).Count, "a future-format buildings.json was read anyway");
                Write(dir + "/trees.json", "{\"format\":99,\"felled\":[123],\"trunks\":[]}");
                SelfTest.Assert.Equal(0, TreeStore.LoadFrom(dir).FelledCount, "a future-format trees.json was read anyway");

                // A pre-reset save for one of today's object kinds must be
                // skipped too, even when its contents happen to parse.
                long id = new TreeId(7, -8).Packed;
                // Doubled braces in the interpolated string write literal JSON braces around the
                // id.
                Write(dir + "/trees.json", $"{{\"format\":1,\"felled\":[{id}],\"trunks\":[]}}");
                SelfTest.Assert.Equal(0, TreeStore.LoadFrom(dir).FelledCount, "a pre-reset trees.json was read anyway");
            }
            finally { UserPaths.RemoveTree(dir); }
        }

        /// <summary>
        /// Feeds each store seven kinds of bad content: empty text, non-JSON, a bare array, a
        /// missing list, a list of the wrong type, a record with missing fields and a list with
        /// wrong element types. For the tree store only the trunk count is checked.
        /// </summary>
        private static void CorruptSaveIsSurvivable()
        {
            string dir = Fresh("corrupt");
            try
            {
                string[] junk =
                {
                    "",
                    "not json at all",
                    "[]",
                    "{\"format\":0}",
                    "{\"format\":0,\"drops\":\"nope\"}",
                    "{\"format\":0,\"drops\":[{\"count\":3}]}",                   // missing item/position
                    "{\"format\":0,\"drops\":[null,17,{\"item\":\"rope\"}]}",     // wrong element types
                };

                foreach (string text in junk)
                {
                    Write(dir + "/drops.json", text);
                    // Replace moves the list key to the one each store reads, so every reader
                    // meets the damage under its own key.
                    Write(dir + "/buildings.json", text.Replace("drops", "pieces"));
                    Write(dir + "/trees.json", text.Replace("drops", "trunks"));

                    // None of these may throw; at most a placeholder record survives.
                    SelfTest.Assert.True(DropStore.LoadFrom(dir).Count <= 1, "drops reader invented records from: " + text);
                    SelfTest.Assert.True(BuildStore.LoadFrom(dir).Count <= 1, "pieces reader invented records from: " + text);
                    SelfTest.Assert.True(TreeStore.LoadFrom(dir).TrunkCount <= 1, "trees reader invented records from: " + text);
                }
            }
            finally { UserPaths.RemoveTree(dir); }
        }

        private static void SavePathsAreWritable()
        {
            string[] all =
            {
                "user://saves",
                UserPaths.Base,
                UserPaths.Worlds,
                UserPaths.Settings,
                UserPaths.World("x", 1),
                UserPaths.PlayerFile("p"),
                UserPaths.CharacterFile("p", "c"),
                UserPaths.InventoryFile("p", "c"),
            };
            foreach (string path in all)
            {
                // Only the prefix is checked. The rest of each path is not.
                SelfTest.Assert.True(path.StartsWith("user://"), $"save path '{path}' is not under user://");
            }
        }

        /// <summary>
        /// Checks the save epoch on world records, then SaveEpoch.MoveAside. A new record has epoch
        /// 1. A record that lost its epoch, or has an older one, reads as outdated. MoveAside moves
        /// the folder to the archive under "-pre-epoch", and a second move of a rebuilt folder gets
        /// "-pre-epoch-2".
        /// </summary>
        private static void OutdatedWorldIsMovedAside()
        {
            // A current record reads back current; anything saved without
            // an epoch, or with an older one, reads back outdated.
            SelfTest.Assert.True(new WorldRecord { Name = "New", Seed = 5 }.Epoch == 1,
                "a new world is not stamped with the current epoch");

            var saved = new WorldRecord { Name = "Here", Seed = 7 }.ToDictionary();
            // FromDictionary takes the saved dictionary with a preset name and seed. A record from
            // this build must not read as outdated.
            SelfTest.Assert.False(WorldRecord.FromDictionary(saved, "continents", 7).IsOutdated,
                "a world saved by this build reads back as outdated");

            saved.Remove("epoch");
            SelfTest.Assert.True(WorldRecord.FromDictionary(saved, "continents", 7).IsOutdated,
                "a meta.json with no epoch was taken as current");

            saved["epoch"] = 0;
            SelfTest.Assert.True(WorldRecord.FromDictionary(saved, "continents", 7).IsOutdated,
                "an older epoch was taken as current");

            // Moving one aside takes it out of use, and a second outdated
            // copy gets its own name.
            string scratch = Fresh("epoch-worlds");
            try
            {
                string world = scratch + "/worlds/continents-7";
                UserPaths.Ensure(world);
                Write(world + "/world.json", "{}");

                string archive = scratch + "/old-saves";
                // MoveAside returns where the folder ended up. The -1 argument is passed as it
                // stands in both calls.
                string movedTo = SaveEpoch.MoveAside(world, "worlds", -1, archive);

                SelfTest.Assert.Equal(archive + "/worlds/continents-7-pre-epoch", movedTo,
                    "where an outdated world went");
                // The old world folder must be gone, so nothing keeps loading the outdated world
                // from it.
                SelfTest.Assert.False(DirAccess.DirExistsAbsolute(world), "the outdated world was copied, not moved");
                SelfTest.Assert.True(FileAccess.FileExists(movedTo + "/world.json"),
                    "the outdated world lost its files on the way");

                // The world folder can be made again, so a later move must not
                // land on the first.
                UserPaths.Ensure(world);
                SelfTest.Assert.Equal(archive + "/worlds/continents-7-pre-epoch-2",
                    SaveEpoch.MoveAside(world, "worlds", -1, archive),
                    "a second outdated copy overwrote the first");
            }
            finally { UserPaths.RemoveTree(scratch); }
        }

        /// <summary>
        /// Checks SaveEpoch.SweepPlayers, which returns whether it moved characters. An empty
        /// folder is only stamped with epoch.json. A folder holding characters but no stamp is
        /// moved to the archive as players-pre-epoch. A third sweep finds nothing to move.
        /// </summary>
        private static void OutdatedPlayersAreMovedOnce()
        {
            string scratch = Fresh("epoch-players");
            try
            {
                string players = scratch + "/players";
                string archive = scratch + "/old-saves";

                // No characters, no marker yet: an install that only ever started
                // the game is stamped and nothing is moved.
                SelfTest.Assert.False(SaveEpoch.SweepPlayers(players, archive), "an empty install reported characters moved");
                SelfTest.Assert.True(FileAccess.FileExists(players + "/epoch.json"),
                    "a fresh players folder was not stamped");
                // Removing the folder also removes the stamp, so the next step starts from an
                // unstamped folder that has characters.
                UserPaths.RemoveTree(players);

                // Characters saved in a players folder with no marker.
                UserPaths.Ensure(players + "/player-p1");
                Write(players + "/player-p1/player.json", "{\"format\":1,\"id\":\"p1\"}");
                SelfTest.Assert.True(SaveEpoch.SweepPlayers(players, archive), "pre-epoch characters were not moved aside");

                // The archive keeps the folder's inner layout, so the character file sits under
                // player-p1 inside players-pre-epoch.
                string moved = archive + "/players/players-pre-epoch";
                SelfTest.Assert.True(FileAccess.FileExists(moved + "/player-p1/player.json"),
                    "the old characters were not kept");
                SelfTest.Assert.False(DirAccess.DirExistsAbsolute(players + "/player-p1"),
                    "the old characters are still in use");

                // Nothing pre-epoch left, so no further copy is made.
                SelfTest.Assert.False(SaveEpoch.SweepPlayers(players, archive), "current characters were moved aside again");
            }
            finally { UserPaths.RemoveTree(scratch); }
        }

        // --- helpers ---------------------------------------------------------

        /// <summary>Make a clean, empty scratch directory for one test.</summary>
        private static string Fresh(string name)
        {
            string dir = Scratch + "/" + name;
            // Deletes anything left from an earlier run first, so every test starts with an empty
            // folder.
            UserPaths.RemoveTree(dir);
            // Ensure returns false when the folder cannot be created, and the test stops here
            // instead of failing later on a write.
            SelfTest.Assert.True(UserPaths.Ensure(dir), "cannot create the scratch directory " + dir);
            return dir;
        }

        /// <summary>
        /// Writes text directly with a plain Write-mode open, which truncates the file. Unlike
        /// SafeFile, it makes no backup and does no check, which lets tests plant torn, foreign or
        /// outdated files.
        /// </summary>
        private static void Write(string path, string content)
        {
            using var f = FileAccess.Open(path, FileAccess.ModeFlags.Write);
            if (f is null)
            {
                SelfTest.Assert.Fail($"cannot write {path}: {FileAccess.GetOpenError()}");
                // Returning here means StoreString is never called on a null handle.
                return;
            }
            f.StoreString(content);
        }

        /// <summary>
        /// Returns the id of the first defined item, whichever it is. With no items, the test fails
        /// and an empty id is returned.
        /// </summary>
        private static string AnyItemId()
        {
            foreach (ItemDefinition def in ItemDatabase.All) return def.Id;
            SelfTest.Assert.Fail("no items are defined, so nothing can be dropped");
            return string.Empty;
        }

        private static ItemDefinition AnyBuildable()
        {
            // Returns the first definition in the Building category. With none, the test fails and
            // ItemDefinition.Unknown is returned.
            foreach (ItemDefinition def in ItemDatabase.InCategory(ItemCategory.Building)) return def;
            SelfTest.Assert.Fail("no buildable items are defined, so nothing can be placed");
            return ItemDefinition.Unknown;
        }

        /// <summary>
        /// Captures drops as plain DropRecords, with no nodes involved. Two records must reload
        /// with the same ids, counts and X positions, in capture order.
        /// </summary>
        private static void StreamedDropsSurviveSave()
        {
            string dir = Fresh("streameddrops");
            var store = DropStore.LoadFrom(dir);
            var records = new List<DropRecord>
            {
                new DropRecord("wood", 10, 1f, new Vector3(300f, 10f, 300f), Vector3.Zero),
                new DropRecord("stone", 5, 0.8f, new Vector3(500f, 15f, 500f), new Vector3(0.1f, 0.2f, 0.3f)),
            };
            store.Capture(records);
            SelfTest.Assert.True(store.Save(), "store.Save failed for record capture");

            var reloaded = DropStore.LoadFrom(dir);
            SelfTest.Assert.Equal(2, reloaded.Count, "reloaded count mismatch");
            SelfTest.Assert.Equal("wood", reloaded.Restored[0].ItemId, "first item mismatch");
            SelfTest.Assert.Equal(10, reloaded.Restored[0].Count, "first count mismatch");
            SelfTest.Assert.Near(300f, reloaded.Restored[0].Position.X, 1e-3f, "first position mismatch");
            SelfTest.Assert.Equal("stone", reloaded.Restored[1].ItemId, "second item mismatch");
            SelfTest.Assert.Equal(5, reloaded.Restored[1].Count, "second count mismatch");
            SelfTest.Assert.Near(500f, reloaded.Restored[1].Position.X, 1e-3f, "second position mismatch");
        }

        /// <summary>
        /// Captures pieces as plain BuildRecords, with no nodes involved. The door's Open flag is
        /// kept as part of each record, and both records must reload in capture order.
        /// </summary>
        private static void StreamedBuildingsSurviveSave()
        {
            string dir = Fresh("streamedbuildings");
            var store = BuildStore.LoadFrom(dir);
            var records = new List<BuildRecord>
            {
                new BuildRecord("wood_wall", new Vector3(400f, 5f, 400f), Yaw: 1.57f, Health: 100f, Open: false),
                new BuildRecord("wood_door", new Vector3(600f, 5f, 600f), Yaw: 0f, Health: 80f, Open: true),
            };
            store.Capture(records);
            SelfTest.Assert.True(store.Save(), "store.Save failed for record capture");

            var reloaded = BuildStore.LoadFrom(dir);
            SelfTest.Assert.Equal(2, reloaded.Count, "reloaded building count mismatch");
            SelfTest.Assert.Equal("wood_wall", reloaded.Restored[0].ItemId, "first building item mismatch");
            SelfTest.Assert.Near(400f, reloaded.Restored[0].Position.X, 1e-3f, "first building position mismatch");
            SelfTest.Assert.Equal(false, reloaded.Restored[0].Open, "first building door state mismatch");
            SelfTest.Assert.Equal("wood_door", reloaded.Restored[1].ItemId, "second building item mismatch");
            SelfTest.Assert.Equal(true, reloaded.Restored[1].Open, "second building door state mismatch");
        }

        /// <summary>
        /// Checks ordering on the background writer. Inside a BackgroundWrites scope, two WriteText
        /// calls report success, and a snapshot job is queued after them. Once the scope ends,
        /// FlushPending runs the queued items. The snapshot must exist and contain both files,
        /// which shows the job ran after the writes queued before it.
        /// </summary>
        private static void BackgroundBackupRunsAfterQueuedWrites()
        {
            string directory = Fresh("bgbackup");
            // The job writes its result to this captured local, which stays null until the job
            // runs.
            string snapshot = null;

            // The scope must not already be open, or the writes below would join work left pending
            // from elsewhere.
            SelfTest.Assert.True(!SafeFile.InBackgroundScope, "outside scope initially");
            using (SafeFile.BackgroundScope scope = SafeFile.BackgroundWrites())
            {
                SelfTest.Assert.True(SafeFile.InBackgroundScope, "inside BackgroundWrites scope");
                SelfTest.Assert.True(SafeFile.WriteText(directory + "/world.json", "{\"seed\":42}", "SaveTests"), "queued world.json");
                SelfTest.Assert.True(SafeFile.WriteText(directory + "/drops.json", "{\"items\":[]}", "SaveTests"), "queued drops.json");
                SafeFile.EnqueueBackgroundWork(() =>
                {
                    // force: true takes the snapshot even within the 3600-second interval, so the
                    // result depends only on queue order.
                    snapshot = WorldBackups.Snapshot(directory, reason: "auto", intervalSeconds: 3600d, force: true);
                }, "SaveTests");
            }
            SelfTest.Assert.True(!SafeFile.InBackgroundScope, "scope exited cleanly");

            // The snapshot is only checked after FlushPending, because the queued work may not
            // have run before this call.
            SafeFile.FlushPending();
            SelfTest.Assert.True(snapshot is not null, "queued backup snapshot completed after flush");
            SelfTest.Assert.True(FileAccess.FileExists(snapshot + "/world.json"), "snapshot copied queued world.json");
            SelfTest.Assert.True(FileAccess.FileExists(snapshot + "/drops.json"), "snapshot copied queued drops.json");
        }

        /// <summary>
        /// Checks the adaptive streaming budget. ComputeAdaptiveUsec takes the frame time, the CPU
        /// time, the base and the cap. It stays at the base 3000 µs for a CPU-bound frame (8.3 ms
        /// with 7.5 ms on the CPU) or a zero frame time. It grows past 5000 µs for 12.5 ms with 4
        /// ms on the CPU, and stops at the 8000 µs cap for 40 ms with 2 ms on the CPU. SampleFrame
        /// then smooths these targets over several frames.
        /// </summary>
        private static void AdaptiveStreamBudgetGrowsWhenGpuBound()
        {
            // These are process-wide static settings, so they are saved here and restored in
            // finally, where the smoothing is also reset.
            long savedBase = StreamBudget.FrameUsec;
            long savedMax = StreamBudget.MaxFrameUsec;
            bool savedAdaptive = StreamBudget.AdaptiveEnabled;

            try
            {
                StreamBudget.FrameUsec = 3000;
                StreamBudget.MaxFrameUsec = 8000;
                StreamBudget.AdaptiveEnabled = true;
                // Clears the smoothed state, so samples from the running game do not shift the
                // expectations below.
                StreamBudget.ResetAdaptive();

                SelfTest.Assert.Equal(3000L,
                    StreamBudget.ComputeAdaptiveUsec(8.3, 7.5, 3000L, 8000L),
                    "CPU-bound frame stays at base");

                SelfTest.Assert.Equal(3000L,
                    StreamBudget.ComputeAdaptiveUsec(0.0, 4.0, 3000L, 8000L),
                    "invalid frameMs stays at base");

                long target = StreamBudget.ComputeAdaptiveUsec(12.5, 4.0, 3000L, 8000L);
                SelfTest.Assert.True(
                    target > 5000 && target <= 8000,
                    $"GPU-bound target should grow (got {target})");

                SelfTest.Assert.Equal(8000L,
                    StreamBudget.ComputeAdaptiveUsec(40.0, 2.0, 3000L, 8000L),
                    "clamps at MaxFrameUsec");

                // Twelve frames at 13 ms with 3.5 ms on the CPU are needed, because the smoothed
                // budget moves only part of the way toward the target on each sample.
                for (int i = 0; i < 12; i++)
                {
                    StreamBudget.SampleFrame(frameMs: 13.0, cpuMs: 3.5);
                }

                // EffectiveFrameUsec reads the smoothed value that SampleFrame keeps.
                long grown = StreamBudget.EffectiveFrameUsec;
                SelfTest.Assert.True(grown > 5500,
                    $"smoothed budget should grow under sustained GPU load (got {grown})");

                // Twenty CPU-bound frames must bring the smoothed value back below the grown
                // figure. It is not required to reach the base.
                for (int i = 0; i < 20; i++)
                {
                    StreamBudget.SampleFrame(frameMs: 8.3, cpuMs: 8.0);
                }

                SelfTest.Assert.True(StreamBudget.EffectiveFrameUsec < grown,
                    "smoothed budget relaxes back toward base when CPU-bound");

                // With adaptive sampling off, SampleFrame is expected to return FrameUsec, 3000,
                // even for a GPU-heavy 20 ms frame.
                StreamBudget.AdaptiveEnabled = false;
                SelfTest.Assert.Equal(3000L,
                    StreamBudget.SampleFrame(frameMs: 20.0, cpuMs: 2.0),
                    "disabled adaptive returns base FrameUsec");
            }
            finally
            {
                StreamBudget.FrameUsec = savedBase;
                StreamBudget.MaxFrameUsec = savedMax;
                StreamBudget.AdaptiveEnabled = savedAdaptive;
                // Resetting after the restore keeps samples taken in this test out of the game's
                // own smoothing.
                StreamBudget.ResetAdaptive();
            }
        }
    }
}
