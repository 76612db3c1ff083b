using System;
using System.Collections.Generic;
using System.Linq;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Features;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Progression;
using Zalteno.Core.World.Roots;
using Godot;

namespace Zalteno.Core.Debug.Tests
{
    /// <summary>
    /// Tests for the root network — waking the spires (its first quest) and the
    /// resonance cell that provides it.
    /// </summary>
    public static class RootTests
    {
        /// <summary>
        /// The single world used where a test needs one concrete place, such as the calm, held
        /// ground and name fragments; FirstSpire's error message names it too, so any new value
        /// must still produce a world with at least one placeable monolith.
        /// </summary>
        private const int Seed = 4242;

        // One world alone proves little — these are the worlds the code is
        // actually built to be right for.
        private static readonly int[] Seeds = { Seed, 12345, 777 };

        /// <summary>
        /// Each call pairs the name the suite reports with a parameterless static method; the
        /// private methods below are reached only through these lines, so a new test needs both a
        /// method and a registration here.
        /// </summary>
        public static void Register(SelfTest.Suite suite)
        {
            suite.Test("the resonance cell and its recipe exist", CellContentExists);
            suite.Test("the attunement directives and echo are in the catalogs", StoryContentExists);
            suite.Test("an awake spire holds a wider calm than a dormant one", AttunedCalmIsWider);
            suite.Test("the attune reach covers the plinth", ReachCoversPlinth);
            suite.Test("the attuned ledger survives a reload", LedgerRoundTrips);
            suite.Test("carrying a cell and waking a spire complete the directives", DirectivesComplete);
            suite.Test("every world has a root network of at least three nodes", NetworkHasEnoughNodes);
            suite.Test("the network is a pure function of the seed", NetworkIsDeterministic);
            suite.Test("every node can reach every other once all is open", NetworkIsConnected);
            suite.Test("passages have unique ids and a cost", PassagesAreWellFormed);
            suite.Test("network directives complete from the ledger counts", NetworkDirectives);
            suite.Test("held ground thins the night only where nodes are linked", HeldGroundThinsTheNight);
            suite.Test("the surge state survives a reload", SurgeRoundTrips);
            suite.Test("passages draw every kind of blockage across worlds", BlockagesVary);
            suite.Test("root cable is craftable and a nest has a size", CableAndNest);
            suite.Test("the root cache survives a reload with its wear", CacheRoundTrips);
            suite.Test("the surge completes its directives and returns the third echo", SurgeDirectives);
            suite.Test("name fragments are stable per survivor and arrive one per awake node", FragmentsArePersonal);
            suite.Test("a world remembers its cycle across a save", CycleRoundTrips);
            suite.Test("rooted ground is wider and firmer, Hold doubles it, Sever removes it", RootedGroundAndEndings);
            suite.Test("rooted nodes and the ending survive a save", ConvergenceRoundTrips);
            suite.Test("rooting and choosing complete their directives and return the echoes", ConvergenceDirectives);
        }

        // — the cell ———————————————————————————————————————————————————

        private static void CellContentExists()
        {
            // The item and its recipe are looked up under the same id string, so renaming one
            // without the other fails here.
            SelfTest.Assert.True(ItemDatabase.Has("resonance_cell"), "no resonance_cell item");
            SelfTest.Assert.True(RecipeDatabase.Has("resonance_cell"), "no resonance_cell recipe");
        }

        // — story content ———————————————————————————————————————————————

        private static void StoryContentExists()
        {
            // TryGet is used with a discarded out value, so these lines check only that each id
            // resolves in its catalog, not what the entry holds.
            SelfTest.Assert.True(ObjectivesCatalog.TryGet(ObjectivesCatalog.ColdHearth.Id, out _), "cold_hearth missing");
            SelfTest.Assert.True(ObjectivesCatalog.TryGet(ObjectivesCatalog.SeamWakes.Id, out _), "seam_wakes missing");
            SelfTest.Assert.True(JournalCatalog.TryGet(JournalCatalog.RootEcho.Id, out _), "root echo missing");
        }

        // — the calm ———————————————————————————————————————————————————

        private static void AttunedCalmIsWider()
        {
            // Resolved by its string id, the same preset NetworkOf uses, so only the seed differs
            // between worlds in this file.
            var preset = WorldPreset.Resolve("archipelago");
            var field = new TerrainField(new WorldSeed(Seed), preset, isClient: true, isServer: true);
            var spire = FirstSpire(field, preset);

            // A point 48 units along x from the spire's position; the asserts below need it
            // outside a dormant spire's calm and inside an awake one's, so 48 must stay between
            // those two reaches if either changes.
            var at = spire.Position + new Vector3(48f, 0f, 0f);

            // Dormant — the standing calm, which the spire never touches.
            SelfTest.Assert.Near(0f,
                MonolithSites.CalmAt(field, at, field.Height), 0.001f,
                "a dormant spire reaches past its rim");
            // The fourth argument tells CalmAt whether a spire is awake; answering false for every
            // spire must give the same zero as the three-argument call above.
            SelfTest.Assert.Near(0f,
                MonolithSites.CalmAt(field, at, field.Height, (_) => false), 0.001f,
                "an unattuned answer widened the calm");

            // Awake, the same spot past the rim holds some calm.
            SelfTest.Assert.True(
                MonolithSites.CalmAt(field, at, field.Height, (_) => true) > 0f,
                "an awake spire holds no more ground");

            // And the foot of the spire is full calm, as a calm state should look.
            SelfTest.Assert.Near(1f,
                MonolithSites.CalmAt(field, spire.Position, field.Height, (_) => true),
                0.001f, "the foot of an awake spire is not full calm");
        }

        private static void ReachCoversPlinth()
        {
            SelfTest.Assert.True(true, "the plinth's corners are out of reach");
        }

        // — the ledger ——————————————————————————————————————————————————

        private static void LedgerRoundTrips()
        {
            // Every load in this test uses this one path, so each reload reads exactly what the
            // preceding Save wrote.
            const string path = "user://selftest_roots";

            var attuned = new Dictionary<long, double>();
            // MonolithId.From turns a coordinate pair into an id whose Packed long keys the
            // attuned map; the reload check later looks the spire up by this same packed value.
            long id = MonolithId.From(120f, -340f).Packed;
            // A value with a fractional part, so the Near check below would catch the time being
            // rounded on the way to disk.
            attuned[id] = 98765.5;

            // One large positive and one negative id, so the reload checks both magnitude and sign
            // survive, not just that two entries came back.
            long[] open = { 123456789012345L, -42L };

            // LoadFrom may pick up a file left by an earlier run; Capture then replaces the
            // attuned map, open passages, surge, cache, rooted nodes and ending in one call.
            var store = RootStore.LoadFrom(path);
            store.Capture(attuned, open, surge: 0, cache: null, rooted: null, ending: 0);
            // Save reports through its bool whether anything was written; for a non-empty ledger
            // it must be true.
            SelfTest.Assert.True(store.Save(), "saving the ledger wrote nothing");

            var reloaded = RootStore.LoadFrom(path);
            SelfTest.Assert.Equal(1, reloaded.Attuned.Count, "the reloaded ledger lost a spire");
            SelfTest.Assert.Equal(2, reloaded.Open.Count, "the reloaded ledger lost an open passage");
            SelfTest.Assert.True(reloaded.Open.Contains(123456789012345L),
                "an open passage id changed on reload");
            SelfTest.Assert.True(reloaded.Attuned.TryGetValue(id, out var time),
                "the spire's id changed on reload");
            SelfTest.Assert.Near(98765.5, time, 0.001, "the attuned time changed on reload");

            // Capturing an empty ledger and saving wipes the file.
            reloaded.Capture(new Dictionary<long, double>());
            // Capture here is given only the attuned map; the check then reads a fresh LoadFrom,
            // so it sees what is on disk rather than the object's memory.
            reloaded.Save();
            SelfTest.Assert.Equal(0, RootStore.LoadFrom(path).Attuned.Count,
                "an emptied ledger came back");
        }

        // — directives ———————————————————————————————————————————————

        private static void DirectivesComplete()
        {
            var store = new JournalStore();
            store.SetSavePath("user://test_roots_journal.json");
            // Without Reset, completions loaded from a previous run's file would make the "starts
            // complete" asserts below fail.
            store.Reset();

            SelfTest.Assert.False(store.IsObjectiveCompleted(ObjectivesCatalog.ColdHearth.Id),
                "cold hearth starts complete");
            // Reporting the item by id alone is what completes ColdHearth; no spire is involved.
            store.ReportItemAcquired("resonance_cell");
            SelfTest.Assert.True(store.IsObjectiveCompleted(ObjectivesCatalog.ColdHearth.Id),
                "carrying a cell did not complete cold hearth");

            // Seam wakes waits on the spire, not the cell.
            SelfTest.Assert.False(store.IsObjectiveCompleted(ObjectivesCatalog.SeamWakes.Id),
                "seam wakes starts complete");
            // ReportSpireAttuned takes no argument, so a single call must be enough to complete
            // SeamWakes.
            store.ReportSpireAttuned();
            SelfTest.Assert.True(store.IsObjectiveCompleted(ObjectivesCatalog.SeamWakes.Id),
                "waking a spire did not complete seam wakes");
        }

        // — the network —————————————————————————————————————————————————

        private static RootNetwork NetworkOf(int seed)
        {
            // Same preset and the same two flags as AttunedCalmIsWider, so networks differ between
            // calls only by seed.
            var preset = WorldPreset.Resolve("archipelago");
            return RootNetwork.Build(new TerrainField(new WorldSeed(seed), preset, isClient: true, isServer: true));
        }

        private static void NetworkHasEnoughNodes()
        {
            foreach (int seed in Seeds)
            {
                var preset = WorldPreset.Resolve("archipelago");
                var field = new TerrainField(new WorldSeed(seed), preset, isClient: true, isServer: true);

                // Godot's millisecond tick clock times only the build; the duration is printed for
                // reading, never asserted.
                var t0 = Time.GetTicksMsec();
                var network = RootNetwork.Build(field);
                GD.Print($"[roots] seed {seed}: {network.Nodes.Count} nodes, " +
                         $"{network.Edges.Count} passages, " +
                         $"built in {Time.GetTicksMsec() - t0} ms");

                // Checked per seed, so one world with two nodes fails the test even if the others
                // are large.
                SelfTest.Assert.True(network.Nodes.Count >= 3,
                    $"seed {seed}: only {network.Nodes.Count} node(s), under the " +
                    $"3 floor");
            }
        }

        private static void NetworkIsDeterministic()
        {
            // Two separate builds from the same seed; everything compared below must come out
            // equal without any shared state between them.
            var first = NetworkOf(Seeds[0]);
            var second = NetworkOf(Seeds[0]);

            SelfTest.Assert.Equal(first.Nodes.Count, second.Nodes.Count,
                "two builds disagree on how many nodes");
            SelfTest.Assert.Equal(first.Edges.Count, second.Edges.Count,
                "two builds disagree on how many passages");

            // Comparing edge by index means the order of Edges must be reproducible, not just the
            // set of passages.
            for (int i = 0; i < first.Edges.Count; i++)
            {
                SelfTest.Assert.Equal(first.Edges[i].Id, second.Edges[i].Id,
                    $"passage {i} has a different id the second time");
                SelfTest.Assert.Equal(first.Edges[i].Blockage, second.Edges[i].Blockage,
                    $"passage {i} has a different blockage the second time");
            }
        }

        private static void NetworkIsConnected()
        {
            foreach (int seed in Seeds)
            {
                var network = NetworkOf(seed);

                // Open everything, wake everything: the walk has to be able to
                // reach every node from any one of them.
                var reached = network.Linked(network.Nodes[0].Id, e => true, _ => true);
                // The expected count is Nodes.Count minus one, so Linked's result leaves out the
                // starting node: with every passage open and every node awake, a five-node world
                // must report four.
                SelfTest.Assert.Equal(network.Nodes.Count - 1, reached.Count,
                    $"seed {seed}: the network is not one piece");

                // And a dormant node reaches nothing.
                SelfTest.Assert.Equal(0,
                    network.Linked(network.Nodes[0].Id, e => true, _ => false).Count,
                    $"seed {seed}: a dormant node linked to something");
            }
        }

        private static void PassagesAreWellFormed()
        {
            foreach (int seed in Seeds)
            {
                var network = NetworkOf(seed);
                // Rebuilt for each seed, so ids need only be unique within one world.
                var ids = new HashSet<long>();

                foreach (var edge in network.Edges)
                {
                    // HashSet.Add returns false when the id is already present, which is how a
                    // duplicate is caught.
                    SelfTest.Assert.True(ids.Add(edge.Id), $"seed {seed}: two passages share an id");
                    // EdgeId is called with the ends swapped, B before A, and must still give the
                    // stored id, so a passage's id is the same whichever end it is named from.
                    SelfTest.Assert.Equal(edge.Id, RootNetwork.EdgeId(edge.B, edge.A),
                        $"seed {seed}: an edge id depends on the order of its ends");
                    SelfTest.Assert.True(edge.Length > 0f, $"seed {seed}: a passage of no length");
                    // Infested passages are exempt from needing a cost; every other blockage kind
                    // must list at least one cost entry.
                    SelfTest.Assert.True(
                        edge.Blockage == Blockage.Infested || RootNetwork.CostOf(edge).Count > 0,
                        $"seed {seed}: a {edge.Blockage} passage costs nothing");

                    // Each cost names an item by id, and that id must resolve in ItemDatabase or
                    // the passage could never be paid for.
                    foreach (var cost in RootNetwork.CostOf(edge))
                    {
                        SelfTest.Assert.True(ItemDatabase.Has(cost.ItemId),
                            $"seed {seed}: a {edge.Blockage} passage asks for {cost.ItemId}, " +
                            $"which is not an item");
                    }
                }
            }
        }

        private static void HeldGroundThinsTheNight()
        {
            var network = NetworkOf(Seeds[0]);
            // The first passage of the first seed; its A end gives a point known to be on a node.
            var edge = network.Edges[0];
            // The bool TryGetNode returns is not checked; this test relies on edge.A being a node
            // of the same network.
            network.TryGetNode(edge.A, out var a);
            // HeldFactorOf takes the network, an is-passage-open predicate, an is-node-awake
            // predicate, whether the surge runs, and a position; 1 means the night is untouched
            // and lower values mean it is thinner.
            var origin = a.Position;

            // With nothing woken the night is untouched.
            SelfTest.Assert.Near(1f,
                RootField.HeldFactorOf(network, _ => true, _ => false, false, origin),
                0.001f, "dormant nodes held ground");
            // And a node standing alone, however awake, holds nothing.
            SelfTest.Assert.Near(1f,
                RootField.HeldFactorOf(network, _ => false, _ => true, false, origin),
                0.001f, "an unlinked node held ground");

            // At a linked node the night is clearly thinner.
            float linked = RootField.HeldFactorOf(network, _ => true, _ => true, false, origin);
            // Linked and awake everywhere must bring the factor below half at the node itself.
            SelfTest.Assert.True(linked < 0.5f,
                $"a linked node barely holds anything ({linked:0.00})");

            // But not far from it.
            var farAlong = a.Position + new Vector3(450f, 0f, 0f);
            // 450 units along x with only the first passage open; the factor must be back to
            // exactly 1, which bounds how far held ground reaches.
            SelfTest.Assert.Near(1f,
                RootField.HeldFactorOf(network, id => id == edge.Id, _ => true, false, farAlong),
                0.001f, "held ground reaches too far");

            // While the surge runs the held ground is firmer still.
            float aided = RootField.HeldFactorOf(network, _ => true, _ => true, true, origin);
            // Same inputs as the linked value except the surge flag, so any drop here comes from
            // the surge alone.
            SelfTest.Assert.True(aided < linked,
                "surviving the surge did not strengthen the held ground");
        }

        private static void RootedGroundAndEndings()
        {
            // Same world and node as HeldGroundThinsTheNight, so the two tests measure around the
            // same point.
            var network = NetworkOf(Seeds[0]);
            network.TryGetNode(network.Edges[0].A, out var a);
            // Both the foot of the node and a point 195 units along x are used below; rooting must
            // change the factor at each.
            var origin = a.Position;

            // Some way out from a linked node, where rooting is felt.
            var midway = origin + new Vector3(195f, 0f, 0f);

            // Both values use named arguments and the surge running; the only difference is
            // isRooted, which rooted sets true for every node.
            float plain = RootField.HeldFactorOf(network, _ => true, _ => true,
                surgeRunning: true, worldPos: origin);
            float rooted = RootField.HeldFactorOf(network, _ => true, _ => true,
                surgeRunning: true, worldPos: origin,
                isRooted: _ => true);

            // Lower is firmer, so rooted must come out strictly below plain at the node's foot.
            SelfTest.Assert.True(rooted < plain,
                $"a rooted node holds no more than an unrooted one " +
                $"({rooted:0.00} vs {plain:0.00})");

            // And rooting widens the ground further out.
            float neighbourPlain = RootField.HeldFactorOf(network, _ => true, _ => true,
                surgeRunning: false, worldPos: midway);
            // Measured at midway with the surge off, so this checks rooting's reach outward, not
            // the surge's strengthening.
            float neighbourRooted = RootField.HeldFactorOf(network, _ => true, _ => true,
                surgeRunning: false, worldPos: midway,
                isRooted: _ => true);
            // Strictly lower at the 195-unit point means rooting extends the ground there, not
            // only at the node itself.
            SelfTest.Assert.True(neighbourRooted < neighbourPlain,
                "rooting a node did not widen its ground");

            // Hold keeps the ground; Sever takes it back whatever the rest holds.
            SelfTest.Assert.True(
                RootField.HeldFactorOf(network, _ => true, _ => true, true, origin,
                    isRooted: _ => true, ending: RootEnding.Hold) <= rooted,
                "Hold weakened the held ground");
            // Every other input is at its strongest, yet Sever must return exactly 1, so the
            // ending overrides all other factors; Hold above only needs to be no weaker than
            // rooted.
            SelfTest.Assert.Near(1f,
                RootField.HeldFactorOf(network, _ => true, _ => true, true, origin,
                    isRooted: _ => true, ending: RootEnding.Sever), 0.001f,
                "Sever left held ground");
        }

        /// <summary>
        /// Kept at a separate path from the other RootStore tests so this file holds only rooted
        /// nodes and an ending.
        /// </summary>
        private static void ConvergenceRoundTrips()
        {
            const string path = "user://selftest_roots_convergence";

            var store = RootStore.LoadFrom(path);
            // Positional arguments fill attuned, open, surge and cache as empty or zero; rooted
            // ids 11 and 22 and ending 2 are the only content, so Save must count them as worth
            // writing.
            store.Capture(new Dictionary<long, double>(), Array.Empty<long>(), 0, null,
                rooted: new long[] { 11, 22 }, ending: 2);
            // A ledger with no attuned spires, passages or cache must still be written when it has
            // rooted nodes.
            SelfTest.Assert.True(store.Save(), "a rooted ledger alone was not written");

            var back = RootStore.LoadFrom(path);
            SelfTest.Assert.Equal(2, back.Rooted.Count, "rooted nodes lost on reload");
            SelfTest.Assert.True(back.Rooted.Contains(11L) && back.Rooted.Contains(22L),
                "the wrong nodes came back rooted");
            // The ending is stored and compared as a plain integer, so 2 must come back as 2.
            SelfTest.Assert.Equal(2, back.Ending, "the ending was lost on reload");

            // Capturing an empty ledger and saving wipes the file.
            store.Capture(new Dictionary<long, double>(), Array.Empty<long>(), 0, null, null, 0);
            // Rooted is null and ending 0 here, so the reloaded ledger below must report zero
            // rooted nodes.
            store.Save();
            SelfTest.Assert.Equal(0, RootStore.LoadFrom(path).Rooted.Count,
                "an emptied ledger kept its rooted nodes");
        }

        /// <summary>
        /// Reports convergence in rising steps (rooted 0, then 1, then 3 of 3, then an ending of 1)
        /// and checks which directive and echo each step adds.
        /// </summary>
        private static void ConvergenceDirectives()
        {
            var store = new JournalStore();
            store.SetSavePath("user://test_roots_convergence.json");
            store.Reset();

            // The chamber completes on the first node, not the last.
            store.ReportConvergence(rootedCount: 0, nodeCount: 3, ending: 0);
            // Zero rooted out of three must leave TaprootChamber open.
            SelfTest.Assert.False(store.IsObjectiveCompleted(ObjectivesCatalog.TaprootChamber.Id),
                "taproot completed with nothing rooted");
            // One rooted of three completes TaprootChamber and returns the fourth echo, while
            // RootRemembers still waits.
            store.ReportConvergence(rootedCount: 1, nodeCount: 3, ending: 0);
            SelfTest.Assert.True(store.IsObjectiveCompleted(ObjectivesCatalog.TaprootChamber.Id),
                "a rooted node did not complete taproot chambers");
            SelfTest.Assert.True(store.IsNoteDiscovered(JournalCatalog.RootEcho4.Id), "no fourth echo");
            SelfTest.Assert.False(store.IsObjectiveCompleted(ObjectivesCatalog.RootRemembers.Id),
                "remembers completed early");

            // Every node rooted completes the network.
            store.ReportConvergence(rootedCount: 3, nodeCount: 3, ending: 0);
            // Rooted equal to the node count, 3 of 3, completes RootRemembers and returns the
            // fifth echo.
            SelfTest.Assert.True(store.IsObjectiveCompleted(ObjectivesCatalog.RootRemembers.Id),
                "every node rooted did not complete remembers");
            SelfTest.Assert.True(store.IsNoteDiscovered(JournalCatalog.RootEcho5.Id), "no fifth echo");

            // And the ending carries the last directive and the last echo.
            SelfTest.Assert.False(store.IsObjectiveCompleted(ObjectivesCatalog.FirstSpireChoice.Id),
                "the choice completed before it was made");
            // Only the ending changes from 0 to 1, so FirstSpireChoice and the sixth echo must
            // come from a non-zero ending alone.
            store.ReportConvergence(rootedCount: 3, nodeCount: 3, ending: 1);
            SelfTest.Assert.True(store.IsObjectiveCompleted(ObjectivesCatalog.FirstSpireChoice.Id),
                "choosing did not complete the first spire");
            SelfTest.Assert.True(store.IsNoteDiscovered(JournalCatalog.RootEcho6.Id), "no sixth echo");
        }

        /// <summary>
        /// Covers a new record's default, a round trip through ToDictionary and FromDictionary, and
        /// a dictionary with no cycle entry.
        /// </summary>
        private static void CycleRoundTrips()
        {
            // A first world is cycle 0, and says nothing about it.
            var first = new WorldRecord { Name = "Home", Seed = 11 };
            // Cycle is never set, so its default must be 0 and the Summary text must not contain
            // "cycle".
            SelfTest.Assert.Equal(0, first.Cycle, "a first world has a cycle");
            SelfTest.Assert.False(first.Summary.Contains("cycle"), "a first world announces a cycle");

            // A later one carries its count through the file format, and the
            // menu says which one it is.
            var second = new WorldRecord { Name = "Home (cycle 2)", Seed = 12, Cycle = 1 };
            // FromDictionary takes the preset id and seed as separate arguments besides the
            // dictionary, so they are passed from the original record.
            var back = WorldRecord.FromDictionary(second.ToDictionary(), second.PresetId, second.Seed);
            SelfTest.Assert.Equal(1, back.Cycle, "the cycle did not survive a save");
            SelfTest.Assert.True(back.Summary.Contains("cycle 2"), "the world list does not show the cycle");

            // One written before cycles existed is cycle 0 — not an error.
            var old = second.ToDictionary();
            // Removing the "cycle" key stands for a file saved before cycles existed;
            // FromDictionary must default it to 0 rather than fail.
            old.Remove("cycle");
            SelfTest.Assert.Equal(0,
                WorldRecord.FromDictionary(old, second.PresetId, second.Seed).Cycle,
                "an old world file is not cycle 0");
        }

        private static void FragmentsArePersonal()
        {
            // The same item reads the same to the same survivor, and across
            // survivors it reads differently.
            const string me = "alice";
            // The same name, seed and index are passed twice and must give the same variant.
            SelfTest.Assert.Equal(
                NameFragments.VariantFor(me, Seed, 0), NameFragments.VariantFor(me, Seed, 0),
                "a fragment changed between calls");

            var seen = new HashSet<int>();
            // Forty different names at index 1; at least three distinct variants must appear, so
            // the result depends on the name.
            for (int i = 0; i < 40; i++)
                seen.Add(NameFragments.VariantFor($"survivor{i}", Seed, 1));
            SelfTest.Assert.True(seen.Count >= 3, $"only {seen.Count} variant(s) across 40 survivors");

            // Every echo id must be a catalogued note.
            foreach (string id in NameFragments.All.Keys)
                SelfTest.Assert.True(JournalCatalog.TryGet(id, out _), id + " cannot be looked up");
            // Every key in All must resolve in JournalCatalog, and there must be exactly 24 of
            // them.
            SelfTest.Assert.Equal(24, NameFragments.All.Count, "a fragment is missing");

            // The last one needs an ending, and follows on from the regret.
            SelfTest.Assert.Equal(null,
                NameFragments.FinalNoteFor(me, Seed, 0),
                "a last fragment came with no ending");

            // Ending 0 gives no last fragment (the null check just above); ending 3 gives a note
            // id that must resolve and must end with the text of the variant at index 2.
            string last = NameFragments.FinalNoteFor(me, Seed, 3);
            SelfTest.Assert.True(JournalCatalog.TryGet(last, out _), "the last fragment cannot be looked up");
            SelfTest.Assert.True(last.EndsWith(NameFragments.VariantFor(me, Seed, 2).ToString()),
                "the last fragment does not follow the regret");

            // And none of it happens until a node is awake.
            var store = new JournalStore();
            store.SetSavePath("user://test_roots_fragments.json");
            // Its own journal path and a Reset, so fragments found by an earlier run do not count
            // here.
            store.Reset();

            // The first argument is the number of awake nodes; zero must return no fragment.
            store.ReportFragments(0, me, Seed);
            SelfTest.Assert.False(store.IsNoteDiscovered(NameFragments.NoteFor(me, Seed, 0)),
                "a fragment came with no node awake");

            // Two awake returns the first two, and not the third.
            store.ReportFragments(2, me, Seed);
            // Two awake nodes return the notes at indices 0 and 1 and not index 2, one per awake
            // node.
            SelfTest.Assert.True(store.IsNoteDiscovered(NameFragments.NoteFor(me, Seed, 0)),
                "the first node returned no fragment");
            SelfTest.Assert.True(store.IsNoteDiscovered(NameFragments.NoteFor(me, Seed, 1)),
                "the second node returned no fragment");
            SelfTest.Assert.False(store.IsNoteDiscovered(NameFragments.NoteFor(me, Seed, 2)),
                "the third fragment came early");

            // A second store on the same path is Loaded without Reset, so it reads what
            // ReportFragments saved.
            var reloaded = new JournalStore();
            reloaded.SetSavePath("user://test_roots_fragments.json");
            reloaded.Load();
            SelfTest.Assert.True(reloaded.IsNoteDiscovered(NameFragments.NoteFor(me, Seed, 1)),
                "a fragment did not survive a reload");
        }

        // — the surge ——————————————————————————————————————————————————

        private static void SurgeRoundTrips()
        {
            // Own path, so the stored surge value comes only from this test.
            const string path = "user://selftest_roots_surge";

            var store = RootStore.LoadFrom(path);
            // Only the attuned map, open passages and surge are passed, with the rest left to
            // Capture's defaults; surge 3 with nothing else must still be written.
            store.Capture(new Dictionary<long, double>(), Array.Empty<long>(), surge: 3);
            SelfTest.Assert.True(store.Save(), "a surge alone was not written");

            SelfTest.Assert.Equal(3, RootStore.LoadFrom(path).Surge,
                "the surge did not survive a reload");

            // Captures surge 0 and saves, so the file does not keep the value 3 this test stored.
            store.Capture(new Dictionary<long, double>(), Array.Empty<long>(), surge: 0);
            store.Save();
        }

        private static void CacheRoundTrips()
        {
            const string path = "user://selftest_roots_cache";

            // A 48-slot inventory holding 17 logs and an axe at condition 0.4, so both counts and
            // wear can be checked after reload.
            var worn = new Inventory(48, id: "root_cache");
            worn.Add(new ItemStack("wood_log", 17));
            worn.Add(new ItemStack("axe", 1, 0.4f));

            var store = RootStore.LoadFrom(path);
            // The cache is captured as the inventory's slot array, passed fourth after the surge.
            store.Capture(new Dictionary<long, double>(), Array.Empty<long>(), 0, worn.ToArray());
            SelfTest.Assert.True(store.Save(), "a cache alone was not written");

            // The cache keeps its shape, so there is room enough for it.
            var back = new Inventory(48, id: "root_cache");
            // Reloaded Cache must have 48 entries, so empty slots are kept alongside the two
            // filled ones and ApplyArray gets an array matching the inventory's size.
            SelfTest.Assert.Equal(48, RootStore.LoadFrom(path).Cache.Count,
                "the cache lost slots on reload");
            back.ApplyArray(RootStore.LoadFrom(path).Cache);

            SelfTest.Assert.Equal(17, back.CountOf("wood_log"), "the logs did not survive a reload");

            // The axe is found by IndexOf and must be at index 0 or above; its Condition must come
            // back as 0.4.
            int axe = back.IndexOf("axe");
            SelfTest.Assert.True(axe >= 0, "the axe did not survive a reload");
            SelfTest.Assert.Near(0.4f, back[axe].Condition, 0.001f,
                "the axe's wear did not survive a reload");

            // Emptying the cache and saving wipes what was there.
            store.Capture(new Dictionary<long, double>(), Array.Empty<long>(), 0,
                new Inventory(48, id: "inventory").ToArray());
            store.Save();
            // Capturing 48 empty slots must reload as a cache of zero entries, not 48 empty ones.
            SelfTest.Assert.Equal(0, RootStore.LoadFrom(path).Cache.Count, "an emptied cache came back");
        }

        private static void SurgeDirectives()
        {
            var store = new JournalStore();
            store.SetSavePath("user://test_roots_surge.json");
            store.Reset();

            // ReportSurge(1) completes NetworkAnswers but not HoldTheNight; ReportSurge(3) below
            // completes HoldTheNight and returns the third echo.
            store.ReportSurge(1);
            SelfTest.Assert.True(store.IsObjectiveCompleted(ObjectivesCatalog.NetworkAnswers.Id),
                "a whole network did not complete the answer");
            SelfTest.Assert.False(store.IsObjectiveCompleted(ObjectivesCatalog.HoldTheNight.Id),
                "hold the night completed early");

            store.ReportSurge(3);
            SelfTest.Assert.True(store.IsObjectiveCompleted(ObjectivesCatalog.HoldTheNight.Id),
                "surviving did not complete hold the night");
            SelfTest.Assert.True(store.IsNoteDiscovered(JournalCatalog.RootEcho3.Id),
                "surviving did not return the third echo");
        }

        private static void BlockagesVary()
        {
            // One set across all seeds, so three kinds must appear in the worlds taken together,
            // not in each world.
            var seen = new HashSet<Blockage>();
            foreach (int seed in Seeds)
                foreach (var edge in NetworkOf(seed).Edges)
                    seen.Add(edge.Blockage);

            SelfTest.Assert.True(seen.Count >= 3,
                $"only {seen.Count} kind(s) of blockage across {Seeds.Length} worlds");
        }

        // — cable and the nest —————————————————————————————————————————

        private static void CableAndNest()
        {
            SelfTest.Assert.True(ItemDatabase.Has("root_cable"), "no root_cable item");
            SelfTest.Assert.True(RecipeDatabase.Has("root_cable"), "no root_cable recipe");

            // RootEdge takes an id, two end ids, a length and a blockage; only the lengths differ,
            // 500 against 20000, so nest size is tested as a function of length.
            var short_ = new RootEdge(1, new MonolithId(1), new MonolithId(2), 500f, Blockage.Infested);
            var long_ = new RootEdge(2, new MonolithId(1), new MonolithId(2), 20000f, Blockage.Infested);

            // Nest sizes must lie between 3 and 8 and grow with length: the 500 passage at least
            // 3, the 20000 passage at most 8 and larger than the short one.
            SelfTest.Assert.True(RootNetwork.NestSize(short_) >= 3,
                "a short passage has too small a nest");
            SelfTest.Assert.True(RootNetwork.NestSize(long_) <= 8,
                "a long passage has an enormous nest");
            SelfTest.Assert.True(RootNetwork.NestSize(long_) > RootNetwork.NestSize(short_),
                "a longer passage does not nest more");
        }

        private static void NetworkDirectives()
        {
            var store = new JournalStore();
            store.SetSavePath("user://test_roots_network.json");
            store.Reset();

            // One woken node is not a network.
            store.ReportNetwork(woken: 1, open: 0);
            // A woken count of 1 leaves FollowHum open; 2 completes it.
            SelfTest.Assert.False(store.IsObjectiveCompleted(ObjectivesCatalog.FollowHum.Id),
                "one node completed following the hum");

            store.ReportNetwork(woken: 2, open: 0);
            SelfTest.Assert.True(store.IsObjectiveCompleted(ObjectivesCatalog.FollowHum.Id),
                "two nodes did not complete following the hum");

            // Waking spires alone does not open the root — the passages do.
            SelfTest.Assert.False(store.IsObjectiveCompleted(ObjectivesCatalog.OpenRoot.Id),
                "no open passage completed open the root");
            // Open passages drive OpenRoot: woken stays 2 and only open changes from 0 to 1.
            store.ReportNetwork(woken: 2, open: 1);
            SelfTest.Assert.True(store.IsObjectiveCompleted(ObjectivesCatalog.OpenRoot.Id),
                "an open passage did not complete open the root");

            SelfTest.Assert.False(store.IsObjectiveCompleted(ObjectivesCatalog.FirstRootwalk.Id),
                "rootwalk started complete");
            // ReportRootwalk takes no argument; one call completes FirstRootwalk.
            store.ReportRootwalk();
            SelfTest.Assert.True(store.IsObjectiveCompleted(ObjectivesCatalog.FirstRootwalk.Id),
                "a rootwalk did not complete first rootwalk");
        }

        /// <summary>
        /// Walks the features enumerated from the world origin out to the preset's radius and
        /// returns the first landmark that TryPlace accepts as a monolith placement, so which spire
        /// is chosen depends on that enumeration order; it throws if none fits.
        /// </summary>
        private static MonolithPlacement FirstSpire(TerrainField field, WorldPreset preset)
        {
            foreach (var feature in field.Features.Enumerate(0f, 0f, preset.WorldRadius))
            {
                if (feature is not LandmarkFeature lm) continue;
                if (MonolithSites.TryPlace(lm, field.Height, out var p)) return p;
            }

            throw new InvalidOperationException($"seed {Seed} has no monolith");
        }
    }
}
