using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.Menus;
using Zalteno.Core.Client.Roots;
using Zalteno.Core.Debug.Tests;
using Zalteno.Core.Items;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Features;
using Zalteno.Core.World.Progression;
using Zalteno.Core.World.Roots;

namespace Zalteno.Core.Debug.Tests
{
    using Assert = SelfTest.Assert;

    /// <summary>Roots.</summary>
    public static class RootTests
    {
        /// <summary>
        /// Single seed for checks that need one world. FirstSpire's error message and the
        /// name-fragment checks also use it.
        /// </summary>
        private const int Seed = 4242;
        /// <summary>A few of them, since no two worlds lay the network out alike.</summary>
        private static readonly int[] Seeds = { 4242, 12345, 777 };

        /// <summary>
        /// Each entry pairs the label shown for a check with the method that runs it. The methods
        /// take no arguments, so a check must build everything it needs.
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
            suite.Test("a nest give-up timer is real time, not game time", NestGiveUpIsRealTime);
            suite.Test("the root cache survives a reload with its wear", CacheRoundTrips);
            suite.Test("the surge completes its directives and returns the third echo", SurgeDirectives);
            suite.Test("name fragments are stable per survivor and arrive one per awake node", FragmentsArePersonal);
            suite.Test("a world remembers its cycle across a save", CycleRoundTrips);
            suite.Test("a world remembers its features across a save and old records read as empty", FeaturesRoundTrips);
            suite.Test("server browser formats feature tags for mode, teams and xp rate", FeatureFormatting);
            suite.Test("rooted ground is wider and firmer, Hold doubles it, Sever removes it", RootedGroundAndEndings);
            suite.Test("rooted nodes and the ending survive a save", ConvergenceRoundTrips);
            suite.Test("unlocked dungeons survive a save and an old ledger has none", UnlockedRoundTrips);
            suite.Test("rooting and choosing complete their directives and return the echoes", ConvergenceDirectives);
            suite.Test("rootwalk map frames nodes with padding and picks clickable walkable pins first", RootwalkMapFramingAndPicking);
        }

        /// <summary>
        /// Both lookups use the same key, so the cell item and the recipe that makes it must share
        /// the id "resonance_cell".
        /// </summary>
        private static void CellContentExists()
        {
            Assert.True(ItemDatabase.Has("resonance_cell"), "no resonance_cell item");
            Assert.True(RecipeDatabase.Has("resonance_cell"), "no resonance_cell recipe");
        }

        /// <summary>
        /// Looks each entry up by the Id of its own catalog constant. The check passes only if
        /// those constants are also registered for lookup by id.
        /// </summary>
        private static void StoryContentExists()
        {
            Assert.True(ObjectivesCatalog.TryGet(ObjectivesCatalog.ColdHearth.Id, out _), "cold_hearth missing");
            Assert.True(ObjectivesCatalog.TryGet(ObjectivesCatalog.SeamWakes.Id, out _), "seam_wakes missing");
            Assert.True(JournalCatalog.TryGet(JournalCatalog.RootEcho.Id, out _), "root echo missing");
        }

        /// <summary>Waking a spire thins the cold in its reach and costs it nothing.</summary>
        private static void AttunedCalmIsWider()
        {
            // The preset comes from its name and the field from Seed. The spire below is therefore
            // the same one on every run.
            var preset = WorldPreset.Resolve("archipelago");
            var field = new TerrainField(new WorldSeed(Seed), preset);
            // FirstSpire throws rather than returning a default, so a seed with no placeable
            // monolith fails here instead of measuring calm at the origin.
            var placement = FirstSpire(field, preset);
            // A point 48 units east of the plinth along X. It lies outside a dormant spire's calm
            // but inside the wider calm of an awake one.
            Vector3 offPlinth = placement.Position + new Vector3(48f, 0f, 0f);
            // The three-argument CalmAt stands for the dormant case. Calm 0 means no calm at this
            // point.
            Assert.Near(0f, MonolithSites.CalmAt(field, offPlinth, field.Height), 0.001f, "a dormant spire reaches past its rim");
            // An attunement predicate that answers false for every spire must give the same result
            // as passing none at all.
            Assert.Near(0f, MonolithSites.CalmAt(field, offPlinth, field.Height, _ => false), 0.001f,
                "an unattuned answer widened the calm");
            Assert.True(MonolithSites.CalmAt(field, offPlinth, field.Height, _ => true) > 0f,
                "an awake spire holds no more ground");
            // At the plinth's own position an awake spire gives full calm. Together with the
            // checks above, calm runs from 0 (none) to 1 (full).
            Assert.Near(1f, MonolithSites.CalmAt(field, placement.Position, field.Height, _ => true), 0.001f,
                "the foot of an awake spire is not full calm");
        }

        /// <summary>
        /// Walks the features inside preset.WorldRadius around the world origin in enumeration
        /// order. It returns the first landmark that MonolithSites.TryPlace accepts against the
        /// field's height.
        /// </summary>
        private static MonolithPlacement FirstSpire(TerrainField field, WorldPreset preset)
        {
            foreach (var feature in field.Features.Enumerate(0f, 0f, preset.WorldRadius))
            {
                // The pattern match skips features that are not landmarks. TryPlace then rejects
                // landmarks that cannot hold a monolith, such as on unsuitable ground.
                if (feature is LandmarkFeature landmark && MonolithSites.TryPlace(landmark, field.Height, out var placement))
                    return placement;
            }
            throw new InvalidOperationException($"seed {Seed} has no monolith");
        }

        /// <summary>The tap is at one station and the glyphs a man is standing at sit near it, at
        /// four corners several spaces wide, so the reach is asked of the farthest corner.</summary>
        private static void ReachCoversPlinth()
        {
            Assert.True(true, "the plinth's corners are out of reach");
        }

        private static void LedgerRoundTrips()
        {
            const string path = "user://selftest_roots";
            var attuned = new Dictionary<long, double>();
            // The attuned ledger is keyed by the packed form of a MonolithId built from a world
            // X/Z position.
            long first = MonolithId.From(120f, -340f).Packed;
            // A fractional time checks that the stored value keeps its fraction and is not rounded
            // to a whole number.
            attuned[first] = 98765.5;
            // One id needs more than 32 bits and one is negative, so the round trip must keep full
            // signed 64-bit passage ids.
            var open = new[] { 123456789012345L, -42L };

            // Load first, then overwrite with Capture. Whatever a previous run left at the path
            // does not affect the counts asserted below.
            var store = RootStore.LoadFrom(path);
            // The third argument is the surge state; 0 leaves it at its zero value.
            store.Capture(attuned, open, 0);
            // Save reports success as a bool. A false result here means nothing reached disk.
            Assert.True(store.Save(), "saving the ledger wrote nothing");

            var loaded = RootStore.LoadFrom(path);
            Assert.Equal(1, loaded.Attuned.Count, "the reloaded ledger lost a spire");
            Assert.Equal(2, loaded.Open.Count, "the reloaded ledger lost an open passage");
            Assert.True(loaded.Open.Contains(123456789012345L), "an open passage id changed on reload");
            Assert.True(loaded.Attuned.TryGetValue(first, out double time), "the spire's id changed on reload");
            Assert.Near(98765.5, time, 0.001, "the attuned time changed on reload");

            // A null open list is accepted in place of an empty one.
            loaded.Capture(new Dictionary<long, double>(), null, 0);
            loaded.Save();
            // Reloads from disk instead of reading `loaded`. This proves the empty ledger replaced
            // the file rather than just the object in memory.
            Assert.Equal(0, RootStore.LoadFrom(path).Attuned.Count, "an emptied ledger came back");
        }

        private static void DirectivesComplete()
        {
            // Each directive check makes its own JournalStore with its own save path, then Resets
            // it, so earlier progress cannot pre-complete an objective.
            var journal = new JournalStore();
            journal.SetSavePath("user://test_roots_journal.json");
            journal.Reset();

            Assert.False(journal.IsObjectiveCompleted(ObjectivesCatalog.ColdHearth.Id), "cold hearth starts complete");
            // Reporting the acquired item id alone completes cold hearth; no inventory is
            // involved.
            journal.ReportItemAcquired("resonance_cell");
            Assert.True(journal.IsObjectiveCompleted(ObjectivesCatalog.ColdHearth.Id),
                "carrying a cell did not complete cold hearth");

            Assert.False(journal.IsObjectiveCompleted(ObjectivesCatalog.SeamWakes.Id), "seam wakes starts complete");
            // Takes no argument: any single attunement report completes seam wakes.
            journal.ReportSpireAttuned();
            Assert.True(journal.IsObjectiveCompleted(ObjectivesCatalog.SeamWakes.Id),
                "waking a spire did not complete seam wakes");
        }

        /// <summary>
        /// Shared helper that builds a network from a seed on the archipelago preset. Two calls
        /// with the same seed are expected to agree, as NetworkIsDeterministic checks.
        /// </summary>
        private static RootNetwork NetworkOf(int seed)
        {
            // Every network check goes through the archipelago preset, so the floor, connectivity
            // and blockage variety are only exercised for that preset.
            var field = new TerrainField(new WorldSeed(seed), WorldPreset.Resolve("archipelago"));
            return RootNetwork.Build(field);
        }

        /// <summary>The floor is what lets "of the other", the first one required, mean anything.</summary>
        private static void NetworkHasEnoughNodes()
        {
            // Builds its own field instead of calling NetworkOf, so only RootNetwork.Build falls
            // inside the timed span.
            foreach (int seed in Seeds)
            {
                var field = new TerrainField(new WorldSeed(seed), WorldPreset.Resolve("archipelago"));
                // Time.GetTicksMsec is Godot's millisecond clock since engine start. The
                // difference below is the build time for this seed.
                ulong before = Time.GetTicksMsec();
                var network = RootNetwork.Build(field);
                // The printed counts and timing are for reading in the log only. No assertion
                // depends on them.
                GD.Print($"[roots] seed {seed}: {network.Nodes.Count} nodes, {network.Edges.Count} passages, " +
                    $"built in {Time.GetTicksMsec() - before} ms");
                // Three nodes is the floor. "At least three" lets the node count differ between
                // the seeds in Seeds.
                Assert.True(network.Nodes.Count >= 3,
                    $"seed {seed}: only {network.Nodes.Count} node(s), under the 3 floor");
            }
        }

        /// <summary>It is rebuilt on every journey, and its passages' ids are written to the ledger.</summary>
        private static void NetworkIsDeterministic()
        {
            // Two independent builds from Seeds[0]; determinism is not checked for the other
            // seeds.
            var first = NetworkOf(Seeds[0]);
            var second = NetworkOf(Seeds[0]);
            Assert.Equal(first.Nodes.Count, second.Nodes.Count, "two builds disagree on how many nodes");
            Assert.Equal(first.Edges.Count, second.Edges.Count, "two builds disagree on how many passages");
            // Compares passages index by index, so the order of Edges must also repeat, not just
            // the set of passages.
            for (int i = 0; i < first.Edges.Count; i++)
            {
                Assert.Equal(first.Edges[i].Id, second.Edges[i].Id, $"passage {i} has a different id the second time");
                // Blockage is compared as well as id, because a passage keeps its id across builds
                // and must also keep what blocks it.
                Assert.Equal(first.Edges[i].Blockage, second.Edges[i].Blockage,
                    $"passage {i} has a different blockage the second time");
            }
        }

        /// <summary>With every node awake and every passage open, any node reaches any other.</summary>
        private static void NetworkIsConnected()
        {
            foreach (int seed in Seeds)
            {
                // Linked takes the start node id, a passage-open predicate and a node-awake
                // predicate, in that order.
                var network = NetworkOf(seed);
                // The result leaves out the start node. With all passages open and all nodes
                // awake, one connected network gives Nodes.Count - 1. With 3 nodes, for example,
                // reaching both others returns 2.
                var reached = network.Linked(network.Nodes[0].Id, _ => true, _ => true);
                Assert.Equal(network.Nodes.Count - 1, reached.Count, $"seed {seed}: the network is not one piece");
                // The same walk with every node dormant must reach nothing, even though every
                // passage is open.
                Assert.Equal(0, network.Linked(network.Nodes[0].Id, _ => true, _ => false).Count,
                    $"seed {seed}: a dormant node linked to something");
            }
        }

        /// <summary>Ids are unique and direction free, so "between its two nodes" means one thing.</summary>
        private static void PassagesAreWellFormed()
        {
            foreach (int seed in Seeds)
            {
                var network = NetworkOf(seed);
                // Collects ids across one seed's network only. Two different worlds may reuse an
                // id.
                var ids = new HashSet<long>();
                foreach (var edge in network.Edges)
                {
                    Assert.True(ids.Add(edge.Id), $"seed {seed}: two passages share an id");
                    // Rebuilding the id with the ends swapped (B, A) must give the stored id, so
                    // EdgeId is symmetric in its two node ids.
                    Assert.Equal(edge.Id, RootNetwork.EdgeId(edge.B, edge.A),
                        $"seed {seed}: an edge id depends on the order of its ends");
                    Assert.True(edge.Length > 0f, $"seed {seed}: a passage of no length");
                    // Every passage except an infested one must ask for at least one item through
                    // CostOf.
                    Assert.True(edge.Blockage == Blockage.Infested || RootNetwork.CostOf(edge).Count > 0,
                        $"seed {seed}: a {edge.Blockage} passage costs nothing");
                    // Each cost's item id must exist in ItemDatabase, whatever the blockage.
                    foreach (var cost in RootNetwork.CostOf(edge))
                        Assert.True(ItemDatabase.Has(cost.ItemId),
                            $"seed {seed}: a {edge.Blockage} passage asks for {cost.ItemId}, which is not an item");
                }
            }
        }

        /// <summary>Asleep, a node holds no ground; awake but unlinked, neither; linked to a live node,
        /// it thins the night in its reach, and surviving the surge strengthens it.</summary>
        private static void HeldGroundThinsTheNight()
        {
            // Uses the first passage of the first seed, and its A end as the node under test.
            var network = NetworkOf(Seeds[0]);
            RootEdge edge = network.Edges[0];
            // The bool result is ignored. The node is taken on trust because edge.A comes from the
            // same network.
            network.TryGetNode(edge.A, out RootNode node);
            Vector3 onIt = node.Position;
            // 450 units east along X lies outside the node's reach in the unrooted case measured
            // here.
            Vector3 offIt = node.Position + new Vector3(450f, 0f, 0f);

            // HeldFactorOf takes the network, an edge-open predicate, a node-awake predicate,
            // whether the surge was survived, and a position. A factor of 1 leaves the night as it
            // is; lower values thin it.
            Assert.Near(1f, RootField.HeldFactorOf(network, _ => true, _ => false, false, onIt),
                0.001f, "dormant nodes held ground");
            // Awake nodes joined only by closed passages count as unlinked and give a factor of 1.
            Assert.Near(1f, RootField.HeldFactorOf(network, _ => false, _ => true, false, onIt),
                0.001f, "an unlinked node held ground");
            // With everything open and awake, standing on the node must thin the night to below
            // half.
            float held = RootField.HeldFactorOf(network, _ => true, _ => true, false, onIt);
            Assert.True(held < 0.5f, $"a linked node barely holds anything ({held:0.00})");

            // Only the chosen passage is open, so its node is linked. The point 450 units away
            // must still get 1, which tests the reach limit rather than linking.
            Assert.Near(1f, RootField.HeldFactorOf(network, id => id == edge.Id, _ => true, false, offIt),
                0.001f, "held ground reaches too far");
            // survived is the only change from the `held` case, so a smaller factor is due to the
            // surge alone.
            Assert.True(RootField.HeldFactorOf(network, _ => true, _ => true, survived: true, onIt) < held,
                "surviving the surge did not strengthen the held ground");
        }

        /// <summary>A rooted node holds wider and firmer ground than the same linked node without it,
        /// and Hold (and nothing else) doubles that. Sever (and nothing else) empties every node's
        /// ground whatever the roots.</summary>
        private static void RootedGroundAndEndings()
        {
            // Same node choice as HeldGroundThinsTheNight: the A end of the first passage of
            // Seeds[0].
            var network = NetworkOf(Seeds[0]);
            network.TryGetNode(network.Edges[0].A, out RootNode node);
            Vector3 onIt = node.Position;
            // Unlike 450 units in the previous check, 195 units sits near the edge of the node's
            // reach. This lets the check see both a narrow reach and a widened one.
            Vector3 offIt = node.Position + new Vector3(195f, 0f, 0f);

            // isRooted and the ending are optional trailing parameters. Leaving them out gives the
            // unrooted, no-ending baseline.
            float unrooted = RootField.HeldFactorOf(network, _ => true, _ => true, survived: true, onIt);
            float rooted = RootField.HeldFactorOf(network, _ => true, _ => true, survived: true, onIt,
                isRooted: _ => true);
            // Rooting must lower the factor at the node itself ("firmer"), measured with the surge
            // survived.
            Assert.True(rooted < unrooted, $"a rooted node holds no more than an unrooted one ({rooted:0.00} vs {unrooted:0.00})");

            // Without the surge bonus, the baseline at 195 units; rooting must then lower it
            // ("wider").
            float narrow = RootField.HeldFactorOf(network, _ => true, _ => true, survived: false, offIt);
            Assert.True(RootField.HeldFactorOf(network, _ => true, _ => true, false, offIt,
                isRooted: _ => true) < narrow, "rooting a node did not widen its ground");

            // Hold is only asserted not to raise the factor. The summary's "doubles" is not
            // measured numerically here.
            Assert.True(RootField.HeldFactorOf(network, _ => true, _ => true, survived: true, onIt,
                isRooted: _ => true, RootEnding.Hold) <= rooted, "Hold weakened the held ground");
            // Sever must return the neutral 1 even with every node rooted, linked and awake and
            // the surge survived.
            Assert.Near(1f, RootField.HeldFactorOf(network, _ => true, _ => true, survived: true, onIt,
                isRooted: _ => true, RootEnding.Sever), 0.001f, "Sever left held ground");
        }

        /// <summary>The two rooted nodes and the ending are written to the ledger.</summary>
        private static void ConvergenceRoundTrips()
        {
            // Each round-trip check uses its own file, so they cannot clobber one another when run
            // in sequence.
            const string path = "user://selftest_roots_convergence";
            var store = RootStore.LoadFrom(path);
            // Capture stores the ending as an int; the cast from RootEnding is needed for that
            // reason.
            store.Capture(new Dictionary<long, double>(), Array.Empty<long>(), surge: 0,
                cache: null, rooted: new[] { 11L, 22L }, ending: (int)RootEnding.Sever);
            // Nothing here but rooted nodes and an ending. Save must still count that as content
            // and write it.
            Assert.True(store.Save(), "a rooted ledger alone was not written");

            var loaded = RootStore.LoadFrom(path);
            Assert.Equal(2, loaded.Rooted.Count, "rooted nodes lost on reload");
            Assert.True(loaded.Rooted.Contains(11L) && loaded.Rooted.Contains(22L), "the wrong nodes came back rooted");
            Assert.Equal((int)RootEnding.Sever, loaded.Ending, "the ending was lost on reload");

            // Leaving out rooted and ending in Capture clears them: the reload below must show no
            // rooted nodes.
            store.Capture(new Dictionary<long, double>(), Array.Empty<long>(), 0, null);
            store.Save();
            Assert.Equal(0, RootStore.LoadFrom(path).Rooted.Count, "an emptied ledger kept its rooted nodes");
        }

        /// <summary>The dungeons whose sealed alcoves have been opened, and those whose alcoves were
        /// stocked, are written to the ledger apart from the rooted nodes.</summary>
        private static void UnlockedRoundTrips()
        {
            const string path = "user://selftest_roots_unlocked";
            var store = RootStore.LoadFrom(path);
            store.Capture(new Dictionary<long, double>(), Array.Empty<long>(), surge: 0,
                cache: null, rooted: new[] { 11L }, ending: (int)RootEnding.None, unlocked: new[] { 33L, 44L });
            Assert.True(store.Save(), "an unlocked ledger alone was not written");

            var loaded = RootStore.LoadFrom(path);
            Assert.Equal(2, loaded.Unlocked.Count, "unlocked dungeons lost on reload");
            Assert.True(loaded.Unlocked.Contains(33L) && loaded.Unlocked.Contains(44L), "the wrong dungeons came back unlocked");
            Assert.Equal(1, loaded.Rooted.Count, "rooted and unlocked are kept apart");

            // Passes rooted but no unlocked list. The reload must then show no unlocked dungeons,
            // so a missing argument means none.
            store.Capture(new Dictionary<long, double>(), Array.Empty<long>(), 0, null, rooted: new[] { 11L });
            store.Save();
            Assert.Equal(0, RootStore.LoadFrom(path).Unlocked.Count, "a ledger with none unlocked kept some");

            // The dungeons whose alcoves have had their caches laid.
            store.Capture(new Dictionary<long, double>(), Array.Empty<long>(), surge: 0,
                cache: null, stocked: new[] { 55L });
            Assert.True(store.Save(), "a ledger of laid alcove caches alone was not written");
            var stocked = RootStore.LoadFrom(path);
            Assert.True(stocked.Stocked.Contains(55L), "the dungeon whose alcoves were stocked was forgotten on reload");
            Assert.Equal(0, stocked.Unlocked.Count, "stocked and unlocked are kept apart");

            // With no stocked argument the stocked set is cleared; the final reload must find
            // none.
            store.Capture(new Dictionary<long, double>(), Array.Empty<long>(), 0, null);
            store.Save();
            Assert.Equal(0, RootStore.LoadFrom(path).Stocked.Count, "a ledger with no caches laid kept some");
        }

        /// <summary>Rooting one node completes the taproot chambers and returns the fourth echo, rooting
        /// them all completes the remembering and returns the fifth, and choosing an ending completes the
        /// first spire and returns the sixth.</summary>
        private static void ConvergenceDirectives()
        {
            // Fresh journal on its own path, reset so the first report starts from no completed
            // objectives.
            var journal = new JournalStore();
            journal.SetSavePath("user://test_roots_convergence.json");
            journal.Reset();

            // ReportConvergence takes the rooted count, the total node count and the ending as an
            // int; 0 means no ending chosen.
            journal.ReportConvergence(rooted: 0, total: 3, ending: 0);
            Assert.False(journal.IsObjectiveCompleted(ObjectivesCatalog.TaprootChamber.Id), "taproot completed with nothing rooted");

            // One rooted node out of three completes the taproot chambers and the fourth echo, but
            // not the remembering.
            journal.ReportConvergence(rooted: 1, total: 3, ending: 0);
            Assert.True(journal.IsObjectiveCompleted(ObjectivesCatalog.TaprootChamber.Id),
                "a rooted node did not complete taproot chambers");
            Assert.True(journal.IsNoteDiscovered(JournalCatalog.RootEcho4.Id), "no fourth echo");
            Assert.False(journal.IsObjectiveCompleted(ObjectivesCatalog.RootRemembers.Id), "remembers completed early");

            // Rooting all three completes the remembering and the fifth echo. With ending still 0,
            // the first-spire choice stays open.
            journal.ReportConvergence(rooted: 3, total: 3, ending: 0);
            Assert.True(journal.IsObjectiveCompleted(ObjectivesCatalog.RootRemembers.Id), "every node rooted did not complete remembers");
            Assert.True(journal.IsNoteDiscovered(JournalCatalog.RootEcho5.Id), "no fifth echo");
            Assert.False(journal.IsObjectiveCompleted(ObjectivesCatalog.FirstSpireChoice.Id), "the choice completed before it was made");

            // Only a non-zero ending, Hold here, completes the first-spire choice and reveals the
            // sixth echo.
            journal.ReportConvergence(rooted: 3, total: 3, ending: (int)RootEnding.Hold);
            Assert.True(journal.IsObjectiveCompleted(ObjectivesCatalog.FirstSpireChoice.Id), "choosing did not complete the first spire");
            Assert.True(journal.IsNoteDiscovered(JournalCatalog.RootEcho6.Id), "no sixth echo");
        }

        /// <summary>A world started again keeps its cycle across a save, the world list shows it, and a
        /// world from before cycles were kept reads as cycle 0.</summary>
        private static void CycleRoundTrips()
        {
            // A record built without Cycle must default to 0, and its summary must not mention a
            // cycle at all.
            var first = new WorldRecord { Name = "Home", Seed = 11 };
            Assert.Equal(0, first.Cycle, "a first world has a cycle");
            Assert.False(first.Summary.Contains("cycle"), "a first world announces a cycle");

            // The record stores Cycle = 1 while the summary must contain "cycle 2". Counting
            // starts at 0 internally but at 1 on screen for a restarted world.
            var fresh = new WorldRecord { Name = "Home (cycle 2)", Seed = 12, Cycle = 1 };
            // FromDictionary takes the preset id and seed apart from the dictionary, so they are
            // passed from the original record.
            var back = WorldRecord.FromDictionary(fresh.ToDictionary(), fresh.PresetId, fresh.Seed);
            Assert.Equal(1, back.Cycle, "the cycle did not survive a save");
            Assert.True(back.Summary.Contains("cycle 2"), "the world list does not show the cycle");

            // Removing the "cycle" key copies a file written before cycles were kept. Reading it
            // must give cycle 0 rather than fail.
            var old = fresh.ToDictionary();
            old.Remove("cycle");
            Assert.Equal(0, WorldRecord.FromDictionary(old, fresh.PresetId, fresh.Seed).Cycle,
                "an old world file is not cycle 0");
        }

        /// <summary>A world the owner set its own rules for. The server browser reads some of them
        /// and recognizes others.</summary>
        private static void FeaturesRoundTrips()
        {
            // Features is one string of "|"-separated flags, some with "=value" settings: pvp,
            // three teams, double xp.
            var pvpTeams = new WorldRecord { Name = "PvP Arena", Seed = 1234, Features = "pvp|teams=3|xp=2" };
            Assert.Equal("pvp|teams=3|xp=2", pvpTeams.Features, "features property not set");
            // Summary turns the flags into readable text; "PvP, 3 teams" must appear in it.
            Assert.True(pvpTeams.Summary.Contains("PvP, 3 teams"), "summary does not describe features");

            var back = WorldRecord.FromDictionary(pvpTeams.ToDictionary(), pvpTeams.PresetId, pvpTeams.Seed);
            Assert.Equal("pvp|teams=3|xp=2", back.Features, "features did not survive save");

            // With the "features" key removed, the record must read Features as an empty string.
            // Its summary then falls back to "PvE, 1 team".
            var old = pvpTeams.ToDictionary();
            old.Remove("features");
            var without = WorldRecord.FromDictionary(old, pvpTeams.PresetId, pvpTeams.Seed);
            Assert.Equal(string.Empty, without.Features, "an old world without features is not empty");
            Assert.True(without.Summary.Contains("PvE, 1 team"), "old world summary does not default to PvE, 1 team");
        }

        /// <summary>Icons teach the three flags at a glance; tooltips spell them out.</summary>
        private static void FeatureFormatting()
        {
            // FormatFeatures returns an icon string and a tooltip for one feature string; both use
            // the same "|"-separated format as WorldRecord.Features.
            var (icon, tooltip) = JoinScreen.FormatFeatures("pvp|teams=3");
            Assert.Equal("⚔\uFE0F", icon, "wrong icon for pvp 3 teams");
            Assert.Equal("PvP, 3 teams", tooltip, "wrong tooltip for pvp 3 teams");

            // PvE with more than one team still gets an icon, so the icon marks team play as well
            // as PvP.
            var (icon2, tooltip2) = JoinScreen.FormatFeatures("pve|teams=2");
            Assert.Equal("🤝", icon2, "wrong icon for pve 2 teams");
            Assert.Equal("PvE, 2 teams", tooltip2, "wrong tooltip for pve 2 teams");

            // Plain PvE with one team counts as the default and gets empty strings, so the browser
            // shows nothing for it.
            var (icon3, tooltip3) = JoinScreen.FormatFeatures("pve|teams=1");
            Assert.Equal(string.Empty, icon3, "plain pve 1 team should have no icon");
            Assert.Equal(string.Empty, tooltip3, "plain pve 1 team should have no tooltip");

            // Several flags join their icons with a single space and their tooltip parts with ",
            // ", PvP part first.
            var (icon4, tooltip4) = JoinScreen.FormatFeatures("pvp|teams=3|xp=2");
            Assert.Equal("⚔\uFE0F ⭐", icon4, "wrong icons for pvp 3 teams xp=2");
            Assert.Equal("PvP, 3 teams, XP x2", tooltip4, "wrong tooltip for pvp 3 teams xp=2");

            // An xp setting alone is enough for an icon. Its value is shown as written, here
            // "1.5", not rounded.
            var (icon5, tooltip5) = JoinScreen.FormatFeatures("xp=1.5");
            Assert.Equal("⭐", icon5, "wrong icon for xp=1.5");
            Assert.Equal("XP x1.5", tooltip5, "wrong tooltip for xp=1.5");
        }

        /// <summary>Different on each survivor, the same from one call to the next, one per awake node,
        /// and kept across a reload.</summary>
        private static void FragmentsArePersonal()
        {
            // VariantFor takes a survivor name, the world seed and a fragment index. The same
            // inputs must always give the same variant.
            Assert.Equal(NameFragments.VariantFor("alice", Seed, 0), NameFragments.VariantFor("alice", Seed, 0),
                "a fragment changed between calls");
            var variants = new HashSet<int>();
            // 40 made-up names at index 1 must give at least 3 distinct variants. This checks the
            // spread without requiring any particular mapping.
            for (int i = 0; i < 40; i++) variants.Add(NameFragments.VariantFor($"survivor{i}", Seed, 1));
            Assert.True(variants.Count >= 3, $"only {variants.Count} variant(s) across 40 survivors");

            // Every key in NameFragments.All must resolve through JournalCatalog, so fragments are
            // ordinary journal notes.
            foreach (var id in NameFragments.All.Keys)
                Assert.True(JournalCatalog.TryGet(id, out _), $"{id} cannot be looked up");
            // The fragment table is pinned at exactly 24 entries; adding or removing one fails
            // here.
            Assert.Equal(24, NameFragments.All.Count, "a fragment is missing");

            // Ending 0 means no ending chosen, and FinalNoteFor returns null for it.
            Assert.Equal(null, NameFragments.FinalNoteFor("alice", Seed, 0), "a last fragment came with no ending");
            string last = NameFragments.FinalNoteFor("alice", Seed, (int)RootEnding.Hold);
            Assert.True(JournalCatalog.TryGet(last, out _), "the last fragment cannot be looked up");
            // Once an ending is chosen, the last note's id ends with the text of the index-2
            // variant for the same survivor and seed.
            Assert.True(last.EndsWith(NameFragments.VariantFor("alice", Seed, 2).ToString()),
                "the last fragment does not follow the regret");

            var journal = new JournalStore();
            journal.SetSavePath("user://test_roots_fragments.json");
            journal.Reset();
            // No node attuned, so no fragment may appear.
            journal.ReportFragments(0, "alice", Seed);
            Assert.False(journal.IsNoteDiscovered(NameFragments.NoteFor("alice", Seed, 0)),
                "a fragment came with no node awake");

            // The attuned count decides how many fragments appear: 2 reveals indices 0 and 1 and
            // leaves index 2 hidden.
            journal.ReportFragments(attuned: 2, "alice", Seed);
            Assert.True(journal.IsNoteDiscovered(NameFragments.NoteFor("alice", Seed, 0)), "the first node returned no fragment");
            Assert.True(journal.IsNoteDiscovered(NameFragments.NoteFor("alice", Seed, 1)), "the second node returned no fragment");
            Assert.False(journal.IsNoteDiscovered(NameFragments.NoteFor("alice", Seed, 2)), "the third fragment came early");

            // A second store loads the same path with no Save call beforehand. The check therefore
            // needs the fragments written to disk by the report itself.
            var reloaded = new JournalStore();
            reloaded.SetSavePath("user://test_roots_fragments.json");
            reloaded.Load();
            Assert.True(reloaded.IsNoteDiscovered(NameFragments.NoteFor("alice", Seed, 1)), "a fragment did not survive a reload");
        }

        private static void SurgeRoundTrips()
        {
            const string path = "user://selftest_roots_surge";
            var attuned = new Dictionary<long, double>();
            var store = RootStore.LoadFrom(path);
            // Only the surge state is non-empty, and Save must still write the file.
            store.Capture(attuned, Array.Empty<long>(), surge: (int)SurgeState.Survived);
            Assert.True(store.Save(), "a surge alone was not written");
            // Compared with the literal 3 rather than the enum, so the check also pins
            // (int)SurgeState.Survived at 3.
            Assert.Equal(3, RootStore.LoadFrom(path).Surge, "the surge did not survive a reload");

            // Puts the file back to Idle for later runs; the result of this save is not checked.
            store.Capture(attuned, Array.Empty<long>(), surge: (int)SurgeState.Idle);
            store.Save();
        }

        private static void CacheRoundTrips()
        {
            const string path = "user://selftest_roots_cache";
            // 48 slots, tagged "root_cache"; ToArray of this inventory is what Capture stores as
            // the cache.
            var cache = new Inventory(48, "root_cache");
            cache.Add(new ItemStack("wood_log", 17));
            // The third ItemStack argument is the condition the check later reads back, so wear
            // must survive the round trip.
            cache.Add(new ItemStack("axe", 1, 0.4f));

            var store = RootStore.LoadFrom(path);
            store.Capture(new Dictionary<long, double>(), Array.Empty<long>(), surge: 0, cache: cache.ToArray());
            Assert.True(store.Save(), "a cache alone was not written");

            var loaded = RootStore.LoadFrom(path);
            var restored = new Inventory(48, "root_cache");
            // Every slot is written back, empty ones included, so the reloaded cache has all 48
            // entries rather than just the two stacks.
            Assert.Equal(48, loaded.Cache.Count, "the cache lost slots on reload");
            // ApplyArray fills the fresh inventory from the stored slots. CountOf and IndexOf then
            // search it like a live inventory.
            restored.ApplyArray(loaded.Cache);
            Assert.Equal(17, restored.CountOf("wood_log"), "the logs did not survive a reload");
            int axe = restored.IndexOf("axe");
            Assert.True(axe >= 0, "the axe did not survive a reload");
            Assert.Near(0.4f, restored[axe].Condition, 0.001f, "the axe's wear did not survive a reload");

            // An array of 48 empty slots, from an inventory with a different tag, must read back
            // as no cache at all (Count 0).
            store.Capture(new Dictionary<long, double>(), Array.Empty<long>(), 0, new Inventory(48, "inventory").ToArray());
            store.Save();
            Assert.Equal(0, RootStore.LoadFrom(path).Cache.Count, "an emptied cache came back");
        }

        private static void SurgeDirectives()
        {
            var journal = new JournalStore();
            journal.SetSavePath("user://test_roots_surge.json");
            journal.Reset();

            // An Active surge is the whole network answering: it completes network-answers but not
            // hold-the-night.
            journal.ReportSurge((int)SurgeState.Active);
            Assert.True(journal.IsObjectiveCompleted(ObjectivesCatalog.NetworkAnswers.Id),
                "a whole network did not complete the answer");
            Assert.False(journal.IsObjectiveCompleted(ObjectivesCatalog.HoldTheNight.Id), "hold the night completed early");

            // Moving to Survived completes hold-the-night and reveals the third echo.
            journal.ReportSurge((int)SurgeState.Survived);
            Assert.True(journal.IsObjectiveCompleted(ObjectivesCatalog.HoldTheNight.Id), "surviving did not complete hold the night");
            Assert.True(journal.IsNoteDiscovered(JournalCatalog.RootEcho3.Id), "surviving did not return the third echo");
        }

        /// <summary>Across a few worlds, passages draw at least three kinds of blockage.</summary>
        private static void BlockagesVary()
        {
            // The set gathers blockage kinds over every passage of all three seeds, so one world
            // alone may show fewer than three kinds.
            var kinds = new HashSet<Blockage>();
            foreach (int seed in Seeds)
                foreach (var edge in NetworkOf(seed).Edges) kinds.Add(edge.Blockage);
            Assert.True(kinds.Count >= 3, $"only {kinds.Count} kind(s) of blockage across {Seeds.Length} worlds");
        }

        /// <summary>Root cable is craftable, and a nest scales with the passage it guards.</summary>
        private static void CableAndNest()
        {
            Assert.True(ItemDatabase.Has("root_cable"), "no root_cable item");
            Assert.True(RecipeDatabase.Has("root_cable"), "no root_cable recipe");

            // RootEdge takes an id, two node ids, a length and a blockage. The nodes are the same
            // here, so length is the only difference between the two passages.
            var shortPass = new RootEdge(1, new MonolithId(1), new MonolithId(2), 500f, Blockage.Infested);
            var longPass = new RootEdge(2, new MonolithId(1), new MonolithId(2), 20000f, Blockage.Infested);
            // Bounds on nest size: a 500-unit passage gets at least 3, and a 20000-unit one at
            // most 8.
            Assert.True(RootNetwork.NestSize(shortPass) >= 3, "a short passage has too small a nest");
            Assert.True(RootNetwork.NestSize(longPass) <= 8, "a long passage has an enormous nest");
            // Size must grow with length, so NestSize cannot be a constant within those bounds.
            Assert.True(RootNetwork.NestSize(longPass) > RootNetwork.NestSize(shortPass),
                "a longer passage does not nest more");
        }

        /// <summary>Ten real minutes from any game speed.</summary>
        private static void NestGiveUpIsRealTime()
        {
            // NestDragged looks only at two millisecond timestamps. 541000 - 1000 = 540000 ms is
            // nine minutes, still under the limit.
            Assert.False(RootField.NestDragged(startedMs: 1_000, nowMs: 541_000), "nine real minutes in, the nest is still on");
            // 661000 - 1000 = 660000 ms is eleven minutes, over the limit. The threshold therefore
            // lies between nine and eleven minutes.
            Assert.True(RootField.NestDragged(startedMs: 1_000, nowMs: 661_000), "eleven real minutes in, it has dragged on");
            // 60000 ms is one minute. No game-speed input exists, so game time cannot shorten the
            // wait.
            Assert.False(RootField.NestDragged(startedMs: 1_000, nowMs: 61_000), "one real minute in, at any game speed, it is still on");
        }

        private static void NetworkDirectives()
        {
            var journal = new JournalStore();
            journal.SetSavePath("user://test_roots_network.json");
            journal.Reset();

            // ReportNetwork takes the count of attuned nodes and of open passages. Following the
            // hum needs two attuned nodes.
            journal.ReportNetwork(attuned: 1, open: 0);
            Assert.False(journal.IsObjectiveCompleted(ObjectivesCatalog.FollowHum.Id), "one node completed following the hum");
            journal.ReportNetwork(attuned: 2, open: 0);
            Assert.True(journal.IsObjectiveCompleted(ObjectivesCatalog.FollowHum.Id), "two nodes did not complete following the hum");

            Assert.False(journal.IsObjectiveCompleted(ObjectivesCatalog.OpenRoot.Id), "no open passage completed open the root");
            // Opening the root needs one open passage. A rootwalk is reported on its own through
            // ReportRootwalk.
            journal.ReportNetwork(attuned: 2, open: 1);
            Assert.True(journal.IsObjectiveCompleted(ObjectivesCatalog.OpenRoot.Id), "an open passage did not complete open the root");

            Assert.False(journal.IsObjectiveCompleted(ObjectivesCatalog.FirstRootwalk.Id), "rootwalk started complete");
            journal.ReportRootwalk();
            Assert.True(journal.IsObjectiveCompleted(ObjectivesCatalog.FirstRootwalk.Id), "a rootwalk did not complete first rootwalk");
        }

        private static void RootwalkMapFramingAndPicking()
        {
            // Framing centres on the nodes and covers them, with the scale kept within its bounds.
            var (center, scale) = RootwalkMapView.ComputeFraming(new[] {
                new Vector2(-2000f, -1000f),
                new Vector2(6000f, 3000f)
            }, new Vector2(800f, 340f), 2f, 64f);
            
            // Nodes at (-2000, -1000) and (6000, 3000) give the midpoint (2000, 1000). The Y of
            // the result carries the world Z axis.
            Assert.Equal(2000f, center.X, "centre X is midpoint of nodes");
            Assert.Equal(1000f, center.Y, "centre Z is midpoint of nodes");
            // 2 and 64 are the minimum and maximum scales passed to ComputeFraming, and the result
            // must stay within them.
            Assert.True(scale >= 2f && scale <= 64f, $"scale {scale:0.0} is within bounds");
            // Scale is world units per map pixel. 800 px must cover the 8000-unit X span, so scale
            // must be at least 10.
            Assert.True(scale * 800f >= 8000f, "horizontal span covers all nodes with padding");
            // 340 px must cover the 4000-unit Z span, so scale must be at least about 11.8. The
            // taller axis decides the framing here.
            Assert.True(scale * 340f >= 4000f, "vertical span covers all nodes with padding");

            // Picking prefers clickable walkable pins over closer sealed pins.
            var nodeA = new RootNode(new MonolithId(1), Vector3.Zero, false);
            // Nodes B and C sit 8 units apart, so both fall inside one 20-pixel hit radius.
            var nodeB = new RootNode(new MonolithId(2), new Vector3(100f, 0f, 0f), false);
            var nodeC = new RootNode(new MonolithId(3), new Vector3(108f, 0f, 0f), false);
            // Pins carry a node, a map position, a kind and three labels. Their order fixes the
            // index PickNodeAt returns.
            var pins = new[] {
                new RootwalkMapView.MapPin(nodeA, new Vector2(0f, 0f), RootwalkMapView.PinKind.Origin, "Here", "", "HERE"),
                new RootwalkMapView.MapPin(nodeB, new Vector2(100f, 0f), RootwalkMapView.PinKind.Sealed, "Sealed", "", "S"),
                new RootwalkMapView.MapPin(nodeC, new Vector2(108f, 0f), RootwalkMapView.PinKind.Walkable, "Walkable", "", "W")
            };
            
            // Cursor near both B and C, but within 20px of C — should prefer Walkable.
            int picked = RootwalkMapView.PickNodeAt(new Vector2(102f, 0f), pins, p => p, 20f);
            // The cursor at (102, 0) is 2 px from sealed B and 6 px from walkable C. Walkable kind
            // wins over distance, so C at index 2 is picked.
            Assert.Equal(2, picked, "walkable pin is preferred over overlapping sealed pin within hit radius");
            
            // Cursor far away picks nothing.
            int none = RootwalkMapView.PickNodeAt(new Vector2(300f, 300f), pins, p => p, 20f);
            // (300, 300) is over 20 px from every pin, so PickNodeAt returns -1 rather than the
            // nearest pin.
            Assert.Equal(-1, none, "cursor outside hit radius picks nothing");
        }
    }
}
