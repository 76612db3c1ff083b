/*
 * Checks the regrowth stages of a felled tree over time, the ledger of felled trees keyed by
 * packed ids, and that forest stands repeat from the world seed.
 */
using System.Collections.Generic;
using Xunit;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;

namespace Zalteno.Tests;

public class FoliageTests
{
    private const double Day = TreeLifecycle.SecondsPerDay;

    [Fact]
    public void AFelledTreeRegrowsStumpSaplingYoungGrown()
    {
        // The stage follows time since felling: stump at once, sapling by day 4, young by day 10
        // and grown at RegrowthSeconds.
        Assert.Equal(TreeGrowth.Stump, TreeLifecycle.GrowthAt(0));
        Assert.Equal(TreeGrowth.Sapling, TreeLifecycle.GrowthAt(4 * Day));
        Assert.Equal(TreeGrowth.Young, TreeLifecycle.GrowthAt(10 * Day));
        Assert.Equal(TreeGrowth.Grown, TreeLifecycle.GrowthAt(TreeLifecycle.RegrowthSeconds));
    }

    [Fact]
    public void AFelledTreeIsRecordedAndStaysFelledUntilItRegrows()
    {
        var felled = new TreeId(3, -7);
        var felledAt = new Dictionary<long, double> { [felled.Packed] = 1000.0 };

        var soon = new TreeLedger(felledAt, 1000.0 + Day, 1);
        Assert.True(soon.IsStump(felled));
        // A tree that was never felled reads as Wild, not as a regrowth stage.
        Assert.Equal(TreeGrowth.Wild, soon.GrowthOf(new TreeId(3, -6)));

        // A ledger rebuilt from the packed keys alone still shows the stump, and FromPacked
        // reverses Packed.
        var restored = TreeLedger.Stumps(soon.FelledAt.Keys);
        Assert.True(restored.IsStump(TreeId.FromPacked(felled.Packed)));

        var later = new TreeLedger(felledAt, 1000.0 + TreeLifecycle.RegrowthSeconds, 1);
        Assert.Equal(TreeGrowth.Grown, later.GrowthOf(felled));
    }

    [Fact]
    public void WhereTheForestGrowsIsRepeatableFromTheSeed()
    {
        var seed = new WorldSeed(1234);
        bool differs = false;
        // Sixteen points run from (−900, 40) to (1695, 1495). Another seed only has to differ at
        // one of them, which is why the results are combined with OR.
        for (int i = 0; i < 16; i++)
        {
            float x = i * 173f - 900f, z = i * 97f + 40f;
            Stand first = ForestStand.At(seed, x, z);

            Assert.Equal(first, ForestStand.At(new WorldSeed(1234), x, z));
            Assert.InRange(first.Cover, 0f, ForestStand.MaxCover);
            differs |= ForestStand.At(new WorldSeed(99), x, z) != first;
        }
        Assert.True(differs);
    }
}
