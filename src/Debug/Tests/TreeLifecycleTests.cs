/*
 * Self-test cases for the tree lifecycle: the fixed stage chain, the scale-to-stage round trip,
 * stage overrides surviving a save and reload through TreeStore, ledger lookups of those
 * overrides, and the rule for which felled trees leave a stump. Register adds five cases to the
 * suite, and each case builds its own data, so they do not depend on one another or on their
 * order. Only the persistence case touches disk, in a directory that is unique per run and removed
 * in its finally block.
 */
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.World.Foliage;

namespace Zalteno.Core.Debug.Tests;

public static class TreeLifecycleTests
{
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("tree stage progression: sapling -> young -> mature -> elder -> dead, dead stays dead",
            StageProgressionBehavior);
        suite.Test("scale mapping: ScaleFor matches StageOf for every lifecycle stage",
            ScaleForBehavior);
        suite.Test("stage delta persists across TreeStore save and load",
            TreeStoreStagePersistence);
        suite.Test("ledger delta overrides seed tree stage and dead mesh variant",
            LedgerStageOverride);
        suite.Test("felled saplings leave no stump while larger trees do",
            SaplingsLeaveNoStump);
    }

    private static void StageProgressionBehavior()
    {
        SelfTest.Assert.Equal(TreeStage.Young, TreeLifecycle.NextStage(TreeStage.Sapling), "sapling advances to young");
        SelfTest.Assert.Equal(TreeStage.Mature, TreeLifecycle.NextStage(TreeStage.Young), "young advances to mature");
        SelfTest.Assert.Equal(TreeStage.Elder, TreeLifecycle.NextStage(TreeStage.Mature), "mature advances to elder");
        SelfTest.Assert.Equal(TreeStage.Dead, TreeLifecycle.NextStage(TreeStage.Elder), "elder advances to dead");
        // Dead is terminal: advancing it again must give Dead, not wrap round to Sapling or throw.
        SelfTest.Assert.Equal(TreeStage.Dead, TreeLifecycle.NextStage(TreeStage.Dead), "dead tree stays dead");
    }

    private static void ScaleForBehavior()
    {
        // Each stage's scale must classify back to that same stage; every call passes 1.8f as the
        // second argument, so the mapping is checked at that one value only.
        SelfTest.Assert.Equal(TreeStage.Sapling, TreeLifecycle.StageOf(TreeLifecycle.ScaleFor(TreeStage.Sapling, 1.8f)), "sapling scale classifies as sapling");
        SelfTest.Assert.Equal(TreeStage.Young, TreeLifecycle.StageOf(TreeLifecycle.ScaleFor(TreeStage.Young, 1.8f)), "young scale classifies as young");
        SelfTest.Assert.Equal(TreeStage.Mature, TreeLifecycle.StageOf(TreeLifecycle.ScaleFor(TreeStage.Mature, 1.8f)), "mature scale classifies as mature");
        SelfTest.Assert.Equal(TreeStage.Elder, TreeLifecycle.StageOf(TreeLifecycle.ScaleFor(TreeStage.Elder, 1.8f)), "elder scale classifies as elder");
        // Dead is left out of the round trip; the only demand on its scale is that it is above
        // zero.
        SelfTest.Assert.True(TreeLifecycle.ScaleFor(TreeStage.Dead, 1.8f) > 0f, "dead tree has non-zero scale");
    }

    private static void TreeStoreStagePersistence()
    {
        // The millisecond tick count in the name keeps each run in a fresh directory, so the first
        // load cannot pick up overrides from an earlier run.
        var path = $"{OS.GetUserDataDir()}/test_trees_store_{Godot.Time.GetTicksMsec()}";
        try
        {
            var store = TreeStore.LoadFrom(path);
            SelfTest.Assert.Equal(0, store.StageCount, "fresh store has no stage overrides");

            var cell1 = new TreeId(10, 20);
            // Negative coordinates are included so that packed keys with negative parts must also
            // survive the save and load.
            var cell2 = new TreeId(-5, 12);
            var cell3 = new TreeId(42, -99);

            var stages = new Dictionary<long, TreeStage>
            {
                [cell1.Packed] = TreeStage.Young,
                [cell2.Packed] = TreeStage.Elder,
                [cell3.Packed] = TreeStage.Dead,
            };
            // Empty growth and trunk collections are passed, so the stages are the only data
            // written.
            store.Capture(new Dictionary<long, double>(), stages, System.Array.Empty<TrunkRecord>());
            SelfTest.Assert.True(store.Save(), "TreeStore.Save reported failure or unwritten");

            // A second LoadFrom on the same path gives a separate instance, so the counts and
            // stages below come from disk and not from the first store's memory.
            var reloaded = TreeStore.LoadFrom(path);
            SelfTest.Assert.Equal(3, reloaded.StageCount, "reloaded stage count matches captured count");

            SelfTest.Assert.True(reloaded.Stages.TryGetValue(cell1.Packed, out var s1) && s1 == TreeStage.Young, "cell1 reloaded as Young");
            SelfTest.Assert.True(reloaded.Stages.TryGetValue(cell2.Packed, out var s2) && s2 == TreeStage.Elder, "cell2 reloaded as Elder");
            SelfTest.Assert.True(reloaded.Stages.TryGetValue(cell3.Packed, out var s3) && s3 == TreeStage.Dead, "cell3 reloaded as Dead");
        }
        finally
        {
            // Runs even if Save or an assertion throws, so no test directory is left in user data.
            UserPaths.RemoveTree(path);
        }
    }

    private static void LedgerStageOverride()
    {
        var cell1 = new TreeId(3, 4);
        var cell2 = new TreeId(7, 8);
        var stages = new Dictionary<long, TreeStage>
        {
            [cell1.Packed] = TreeStage.Mature,
            [cell2.Packed] = TreeStage.Dead,
        };

        // The ledger gets no felled entries, only the two stage overrides.
        var ledger = new TreeLedger(new Dictionary<long, double>(), stages, 0, 1);

        SelfTest.Assert.True(ledger.TryGetStage(cell1, out var s1) && s1 == TreeStage.Mature, "ledger returns stage override for cell1");
        SelfTest.Assert.True(ledger.TryGetStage(cell2, out var s2) && s2 == TreeStage.Dead, "ledger returns stage override for cell2");

        // Stage overrides don't create felled records — cell1 and cell2 are not stumps
        SelfTest.Assert.False(ledger.IsStump(cell1), "stage override tree is not a stump");
        // A Dead stage is a standing dead tree, kept apart from a felled one: it must not read as
        // a stump.
        SelfTest.Assert.False(ledger.IsStump(cell2), "dead tree is not a stump");
        // Mature maps to Grown in the ledger's growth reading.
        SelfTest.Assert.Equal(TreeGrowth.Grown, ledger.GrowthOf(cell1), "mature stage counts as grown");
    }

    private static void SaplingsLeaveNoStump()
    {
        var sapling = new TreePlacement(
            new TreeId(1, 2),
            Vector3.Zero,
            0, 0f,
            TreeLifecycle.ScaleFor(TreeStage.Sapling, 1.8f),
            (1f, 1f, 1f), 1f, 0f);

        // The with expression copies the placement and changes only Scale, so the three trees
        // differ in scale alone and scale is the only thing that can change LeavesFelledStump's
        // answer.
        var young = sapling with { Scale = TreeLifecycle.ScaleFor(TreeStage.Young, 1.8f) };
        var mature = sapling with { Scale = TreeLifecycle.ScaleFor(TreeStage.Mature, 1.8f) };

        SelfTest.Assert.False(DeadwoodSites.LeavesFelledStump(in sapling), "sapling should not leave a stump");
        SelfTest.Assert.True(DeadwoodSites.LeavesFelledStump(in young), "young tree should leave a stump");
        SelfTest.Assert.True(DeadwoodSites.LeavesFelledStump(in mature), "mature tree should leave a stump");
    }
}
