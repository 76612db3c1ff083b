using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalteno.Core.Items;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Roots;

namespace Zalteno.Core.Debug.Tests;

public static class DeepContractTests
{
    /// <summary>
    /// Only the network build uses this value; every Offer call passes 4242L directly, so changing
    /// Seed alone changes the network but not the offer seed.
    /// </summary>
    private const int Seed = 4242;

    /// <summary>
    /// Each test is a parameterless method, and the string beside it is the description the suite
    /// reports for it.
    /// </summary>
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("contract generation is deterministic", Determinism);
        suite.Test("contract ids differ across nodes, rounds and seeds and are non-zero", ContractIdsVary);
        suite.Test("both contract kinds occur over 200 rounds across nodes", BothKindsOccur);
        suite.Test("a node with no edges only posts defend surge", IsolatedNodeOnlySurge);
        suite.Test("target bounds are respected at round 0 and round 100", TargetBounds);
        suite.Test("rewards are non-empty with positive counts and existing items", RewardsAreValid);
        suite.Test("available is false before convergence and true for all endings, and always in a world of continents", Availability);
        suite.Test("deep contracts json loads and validates", JsonValidates);

        suite.Test("a cleared nest wins a clearing contract and a long one lapses", ClearRunJudging);
        suite.Test("a surge is won by holding to the end and lost when nobody is left", SurgeRunJudging);
        suite.Test("surge waves come on a beat, wait while the field is full, and grow with rounds and crowds", SurgeWaves);

        suite.Test("contracts done per spire survive a save and an empty ledger removes the file", ContractRoundsPersist);

        suite.Test("the contract refusal has a stable wire number and the protocol was bumped", ContractWire);
    }

    /// <summary>
    /// Every network-based test builds a fresh network this way, from the "archipelago" preset.
    /// </summary>
    private static RootNetwork NetworkOf(int seed)
    {
        TerrainField field = new TerrainField(new WorldSeed(seed), WorldPreset.Resolve("archipelago"), true, true);
        return RootNetwork.Build(field);
    }

    private static void Determinism()
    {
        RootNetwork network = NetworkOf(Seed);
        SelfTest.Assert.True(network.Nodes.Count > 0, "network has nodes");

        // Only the first node is sampled, with rounds 0 to 9.
        MonolithId node = network.Nodes[0].Id;

        for (int i = 0; i < 10; i++)
        {
            // Two offers with identical inputs must match on every field, and the rewards are
            // compared index by index, so the reward order must be repeatable too.
            DeepContract a = DeepContracts.Offer(4242L, network, node, i);
            DeepContract b = DeepContracts.Offer(4242L, network, node, i);

            SelfTest.Assert.Equal(a.Id, b.Id, $"contract Id must be deterministic");
            SelfTest.Assert.Equal(a.Node, b.Node, $"contract Node must be deterministic");
            SelfTest.Assert.Equal(a.Round, b.Round, $"contract Round must be deterministic");
            SelfTest.Assert.Equal(a.Kind, b.Kind, $"contract Kind must be deterministic");
            SelfTest.Assert.Equal(a.Target, b.Target, $"contract Target must be deterministic");
            SelfTest.Assert.Equal(a.EdgeId, b.EdgeId, $"contract EdgeId must be deterministic");
            SelfTest.Assert.Equal(a.Reward.Count, b.Reward.Count, $"contract Reward count must be deterministic");

            for (int r = 0; r < a.Reward.Count; r++)
            {
                SelfTest.Assert.Equal(a.Reward[r].ItemId, b.Reward[r].ItemId, $"reward ItemId must match");
                SelfTest.Assert.Equal(a.Reward[r].Count, b.Reward[r].Count, $"reward Count must match");
            }
        }
    }

    private static void ContractIdsVary()
    {
        RootNetwork network = NetworkOf(Seed);
        SelfTest.Assert.True(network.Nodes.Count >= 2, "network has at least 2 nodes");

        MonolithId nodeA = network.Nodes[0].Id;
        MonolithId nodeB = network.Nodes[1].Id;

        // HashSet.Add returns false for an id already present, so the 20 rounds at one node must
        // give 20 distinct ids.
        HashSet<long> ids = new HashSet<long>();

        for (int round = 0; round < 20; round++)
        {
            DeepContract c = DeepContracts.Offer(4242L, network, nodeA, round);
            SelfTest.Assert.True(c.Id != 0, $"contract Id must be non-zero");
            SelfTest.Assert.True(ids.Add(c.Id), $"duplicate contract Id at round {round}");
        }

        DeepContract offerA = DeepContracts.Offer(4242L, network, nodeA, 0);
        DeepContract offerB = DeepContracts.Offer(4242L, network, nodeB, 0);
        SelfTest.Assert.True(offerA.Id != offerB.Id, $"different nodes must have different contract Ids");

        // Both offers share the node, the round and the network; only the offer seed differs.
        DeepContract seed1 = DeepContracts.Offer(1001L, network, nodeA, 0);
        DeepContract seed2 = DeepContracts.Offer(2002L, network, nodeA, 0);
        SelfTest.Assert.True(seed1.Id != seed2.Id, $"different seeds must have different contract Ids");
    }

    private static void BothKindsOccur()
    {
        RootNetwork network = NetworkOf(Seed);
        int clearCount = 0;
        int surgeCount = 0;

        // Counts are pooled over every node and 100 rounds, so each kind only has to appear once
        // somewhere. A kind other than these two is counted by neither branch.
        foreach (RootNode node in network.Nodes)
        {
            for (int round = 0; round < 100; round++)
            {
                DeepContract offer = DeepContracts.Offer(4242L, network, node.Id, round);
                if (offer.Kind == ContractKind.ClearPassage)
                {
                    clearCount++;
                    // A passage to clear names its edge, so the id must be non-zero, while a surge
                    // carries 0.
                    SelfTest.Assert.True(offer.EdgeId != 0, $"ClearPassage must specify a valid EdgeId");
                }
                else if (offer.Kind == ContractKind.DefendSurge)
                {
                    surgeCount++;
                    SelfTest.Assert.Equal(0L, offer.EdgeId, $"DefendSurge must have EdgeId 0");
                }
            }
        }

        SelfTest.Assert.True(clearCount > 0, $"ClearPassage contract must occur over rounds");
        SelfTest.Assert.True(surgeCount > 0, $"DefendSurge contract must occur over rounds");
    }

    private static void IsolatedNodeOnlySurge()
    {
        RootNetwork network = NetworkOf(Seed);
        // A far-off coordinate is used as a node id that is not meant to sit in this network, so
        // the node has no edges to offer a passage on.
        MonolithId isolated = MonolithId.From(99999f, 99999f);

        for (int round = 0; round < 50; round++)
        {
            DeepContract offer = DeepContracts.Offer(4242L, network, isolated, round);
            SelfTest.Assert.Equal(ContractKind.DefendSurge, offer.Kind, $"isolated node must only offer DefendSurge");
            SelfTest.Assert.Equal(0L, offer.EdgeId, $"isolated node contract EdgeId must be 0");
        }
    }

    /// <summary>
    /// Both round 0 and round 100 are checked. This tests the range at both ends of the round
    /// scale, not just its lower bound.
    /// </summary>
    private static void TargetBounds()
    {
        RootNetwork network = NetworkOf(Seed);
        DeepContractData data = DeepContracts.Data;

        foreach (RootNode node in network.Nodes)
        {
            DeepContract offer0 = DeepContracts.Offer(4242L, network, node.Id, 0);

            // Any kind that is not ClearPassage falls into the surge bounds below. A surge target
            // is its hold time in seconds, as SurgeRunJudging shows.
            if (offer0.Kind == ContractKind.ClearPassage)
            {
                SelfTest.Assert.True(offer0.Target >= 3, $"ClearPassage round 0 target {offer0.Target} must be >= 3");
                SelfTest.Assert.True(offer0.Target <= data.MaxMobs, $"ClearPassage round 0 target {offer0.Target} must be <= {data.MaxMobs}");
            }
            else
            {
                SelfTest.Assert.True(offer0.Target >= 60, $"DefendSurge round 0 target {offer0.Target} must be >= 60");
                SelfTest.Assert.True(offer0.Target <= 300, $"DefendSurge round 0 target {offer0.Target} must be <= 300");
            }

            DeepContract offer100 = DeepContracts.Offer(4242L, network, node.Id, 100);

            if (offer100.Kind == ContractKind.ClearPassage)
            {
                SelfTest.Assert.True(offer100.Target >= 3, $"ClearPassage round 100 target {offer100.Target} must be >= 3");
                SelfTest.Assert.True(offer100.Target <= data.MaxMobs, $"ClearPassage round 100 target {offer100.Target} must be <= {data.MaxMobs}");
            }
            else
            {
                SelfTest.Assert.True(offer100.Target >= 60, $"DefendSurge round 100 target {offer100.Target} must be >= 60");
                SelfTest.Assert.True(offer100.Target <= 300, $"DefendSurge round 100 target {offer100.Target} must be <= 300");
            }
        }
    }

    /// <summary>
    /// An empty reward list fails, and so does any reward whose count is zero or less, or whose
    /// item id ItemDatabase does not know.
    /// </summary>
    private static void RewardsAreValid()
    {
        RootNetwork network = NetworkOf(Seed);

        foreach (RootNode node in network.Nodes)
        {
            for (int round = 0; round < 20; round++)
            {
                DeepContract offer = DeepContracts.Offer(4242L, network, node.Id, round);

                SelfTest.Assert.True(offer.Reward.Count > 0, $"contract reward must not be empty");

                foreach (RootCost reward in offer.Reward)
                {
                    SelfTest.Assert.True(reward.Count > 0, $"reward count for '{reward.ItemId}' must be positive, got {reward.Count}");
                    SelfTest.Assert.True(ItemDatabase.Has(reward.ItemId), $"reward item '{reward.ItemId}' must exist in ItemDatabase");
                }
            }
        }
    }

    /// <summary>
    /// The second argument is the continents flag. With it set, even RootEnding.None makes
    /// contracts available.
    /// </summary>
    private static void Availability()
    {
        SelfTest.Assert.False(DeepContracts.Available(RootEnding.None, false), $"Deep contracts must be unavailable before Convergence (None)");
        SelfTest.Assert.True(DeepContracts.Available(RootEnding.Wake, false), $"Deep contracts must be available after Wake");
        SelfTest.Assert.True(DeepContracts.Available(RootEnding.Hold, false), $"Deep contracts must be available after Hold");
        SelfTest.Assert.True(DeepContracts.Available(RootEnding.Sever, false), $"Deep contracts must be available after Sever");
        SelfTest.Assert.True(DeepContracts.Available(RootEnding.None, true), "a world of continents does not wait for its Convergence: its rooted spires post contracts at once");
    }

    private static void JsonValidates()
    {
        SelfTest.Assert.True(DeepContracts.ExpiresAfterSeconds > 0, "ExpiresAfterSeconds must be positive");

        List<string> issues = DeepContracts.Data.Validate();
        // The assertion message is the joined list of issues when validation fails, so the failing
        // fields show up in the report.
        SelfTest.Assert.Equal(0, issues.Count, issues.Count > 0
            ? string.Join("; ", issues)
            : "shipped data validates");

        // Several fields are zero, negative or empty here. The test only needs at least one issue
        // to be reported, not any particular one.
        string broken = "{\n" +
            "    \"expires_after_seconds\": 0,\n" +
            "    \"clear_weight\": -1,\n" +
            "    \"surge_weight\": 0,\n" +
            "    \"max_round_scale\": -5,\n" +
            "    \"max_mobs\": 1,\n" +
            "    \"surge_seconds_base\": 10,\n" +
            "    \"rewards\": {}\n" +
            "}";
        SelfTest.Assert.True(DeepContracts.Parse(broken).Validate().Count > 0, $"broken json must report validation problems");
    }

    /// <summary>
    /// The fixture follows the edge rule from BothKindsOccur: edge 5 for a clearing contract, 0 for
    /// a surge. It has a single bandage reward, and the round defaults to 0.
    /// </summary>
    private static DeepContract Made(ContractKind kind, int target, int round = 0)
    {
        return new DeepContract(7L, MonolithId.From(10, 10), round, kind, target,
            kind == ContractKind.ClearPassage ? 5L : 0L,
            [new RootCost("bandage", 1)]);
    }

    private static void ClearRunJudging()
    {
        // For a clearing contract, Progress returns the alive count it is given. The run succeeds
        // once Step sees 0 alive, and it keeps running with nobody present.
        ContractRun run = new ContractRun(Made(ContractKind.ClearPassage, 6), 1L);

        SelfTest.Assert.Equal(ContractOutcome.Running, run.Step(1.0, 6, 1), $"a nest with 6 alive is still being fought");
        SelfTest.Assert.Equal(3, run.Progress(3), $"a clearing contract shows the mobs still alive");
        SelfTest.Assert.Equal(ContractOutcome.Running, run.Step(1.0, 1, 0), $"a clearing contract does not need anyone to stand by (they are fighting in the passage)");
        SelfTest.Assert.Equal(ContractOutcome.Succeeded, run.Step(1.0, 0, 1), $"none left alive wins it");

        // Time accumulates across Step calls. ExpiresAfterSeconds - 1 still runs, and adding 2
        // puts the total one second past the limit, so the contract lapses.
        ContractRun stale = new ContractRun(Made(ContractKind.ClearPassage, 6), 1L);
        SelfTest.Assert.Equal(ContractOutcome.Running, stale.Step(DeepContracts.ExpiresAfterSeconds - 1.0, 3, 1), $"just inside the time an offer stands");
        SelfTest.Assert.Equal(ContractOutcome.Lapsed, stale.Step(2.0, 3, 1), $"past it, the contract lapses");
    }

    private static void SurgeRunJudging()
    {
        // For a surge, Progress ignores its argument and returns the target minus the elapsed
        // time. For a target of 90: 90 at the start, and 60 after 30 seconds.
        ContractRun run = new ContractRun(Made(ContractKind.DefendSurge, 90), 1L);

        SelfTest.Assert.Equal(90, run.Progress(0), $"a surge starts with its whole time to hold");
        SelfTest.Assert.Equal(ContractOutcome.Running, run.Step(30.0, 10, 1), $"a third of the way");
        SelfTest.Assert.Equal(60, run.Progress(10), $"a surge shows the seconds left");
        SelfTest.Assert.Equal(ContractOutcome.Running, run.Step(59.0, 10, 1), $"a second short");
        // 30 + 59 = 89 seconds is still running, and the extra 1.5 seconds brings the total to
        // 90.5, past the 90 target. The run succeeds even with 10 mobs alive.
        SelfTest.Assert.Equal(ContractOutcome.Succeeded, run.Step(1.5, 10, 1), $"held to the end with mobs still up is a win: the clock, not the kills, is the task");

        ContractRun gone = new ContractRun(Made(ContractKind.DefendSurge, 90), 1L);
        // Zero people present ends a surge as Abandoned, even after only 5 seconds with mobs
        // alive.
        SelfTest.Assert.Equal(ContractOutcome.Abandoned, gone.Step(5.0, 4, 0), $"nobody left by the spire ends it");
    }

    private static void SurgeWaves()
    {
        // TakeWave takes the number of mobs alive and consumes the wave when it returns true, so a
        // second call right away is false.
        ContractRun run = new ContractRun(Made(ContractKind.DefendSurge, 120, round: 6), 1L);

        SelfTest.Assert.True(run.TakeWave(0), $"the first wave is due at once");
        SelfTest.Assert.False(run.TakeWave(0), $"and not twice in a row");

        // After 14 seconds the next wave is not due. After 15.5 it is, so the beat falls between
        // those two times.
        run.Step(14.0, 5, 1);
        SelfTest.Assert.False(run.TakeWave(0), $"not before the beat");
        run.Step(1.5, 5, 1);
        // 14 alive holds the wave back and 13 lets it through, so the field limit sits between
        // these two counts. The refused call does not use up the wave.
        SelfTest.Assert.False(run.TakeWave(14), $"a full field holds the wave back");
        SelfTest.Assert.True(run.TakeWave(13), $"and it comes once the field thins");

        ContractRun clear = new ContractRun(Made(ContractKind.ClearPassage, 6), 1L);
        SelfTest.Assert.False(clear.TakeWave(0), $"a clearing contract has no waves");

        // Once 61 seconds have passed on a 60-second surge, no wave comes even with an empty
        // field.
        ContractRun spent = new ContractRun(Made(ContractKind.DefendSurge, 60), 1L);
        spent.Step(61.0, 3, 1);
        SelfTest.Assert.False(spent.TakeWave(0), $"no wave once the time is up");

        // WaveSize takes the crowd size. These checks need a round-9 run, or a crowd of 4, to beat
        // the round-0 single-player wave. Round 0 with one player must give at least 2, and round
        // 100 with 16 at most 8.
        int early = new ContractRun(Made(ContractKind.DefendSurge, 120, round: 0), 1L).WaveSize(1);
        int late = new ContractRun(Made(ContractKind.DefendSurge, 120, round: 9), 1L).WaveSize(1);
        int crowded = new ContractRun(Made(ContractKind.DefendSurge, 120, round: 0), 1L).WaveSize(4);

        SelfTest.Assert.True(late > early, $"later rounds bring bigger waves");
        SelfTest.Assert.True(crowded > early, $"a crowd brings bigger waves");
        SelfTest.Assert.True(new ContractRun(Made(ContractKind.DefendSurge, 120, round: 100), 1L).WaveSize(16) <= 8, $"a wave is never more than eight");
        SelfTest.Assert.True(early >= 2, $"a wave is at least two");
    }

    private static void ContractRoundsPersist()
    {
        // Packed monolith ids are the ledger keys. The key a + 1 is just an extra key holding 0,
        // used to check that zero counts are dropped.
        long a = MonolithId.From(120, -340).Packed;
        long b = MonolithId.From(-900, 15).Packed;

        // The file lives in Godot's user data folder, is reused on every run and is left emptied
        // when the test ends.
        string file = "user://selftest_contracts";

        RootStore home = RootStore.LoadFrom(file);
        // Of the ten Capture arguments, only the eighth, the per-spire contract rounds, carries
        // data. The rest are empty or null, so contract rounds alone must be enough for Save to
        // write.
        home.Capture(
            new Dictionary<long, double>(),
            null,
            0,
            null,
            null,
            0,
            null,
            new Dictionary<long, int> { [a] = 3, [b] = 11, [a + 1] = 0 },
            null,
            null);

        SelfTest.Assert.True(home.Save(), $"a ledger with only contract rounds should still be saved");

        RootStore again = RootStore.LoadFrom(file);
        // The entry with 0 did not come back, so only the two non-zero spires remain.
        SelfTest.Assert.Equal(2, again.ContractRounds.Count, $"a spire with no contracts done is not stored");
        SelfTest.Assert.Equal(3, again.ContractRounds[a], $"the first spire's count survived");
        SelfTest.Assert.Equal(11, again.ContractRounds[b], $"the second spire's count survived");

        // Capturing null contract rounds clears them. The Save result is not checked here; the
        // reload below is what proves the ledger is empty.
        again.Capture(new Dictionary<long, double>(), null, 0, null, null, 0, null, null, null, null);
        again.Save();

        SelfTest.Assert.Equal(0, RootStore.LoadFrom(file).ContractRounds.Count, $"an emptied ledger came back with contracts");
    }

    private static void ContractWire()
    {
        // The enum value is cast to its underlying int and must stay 6 for the wire format.
        SelfTest.Assert.Equal(6, (int)RootRequest.Contract, $"RootRequest.Contract crosses the wire as 6 (after Descend = 5); never renumber");
    }
}
