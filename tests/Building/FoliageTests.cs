using System.Collections.Generic;
using Xunit;
using Zalteno.Core.World.Foliage;

namespace Zalteno.Tests;

public class FoliageTests
{
    private const double Day = TreeLifecycle.SecondsPerDay;

    [Fact]
    public void AFelledTreeRegrowsStumpSaplingYoungGrown()
    {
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
        Assert.Equal(TreeGrowth.Wild, soon.GrowthOf(new TreeId(3, -6)));

        var restored = TreeLedger.Stumps(soon.FelledAt.Keys);
        Assert.True(restored.IsStump(TreeId.FromPacked(felled.Packed)));

        var later = new TreeLedger(felledAt, 1000.0 + TreeLifecycle.RegrowthSeconds, 1);
        Assert.Equal(TreeGrowth.Grown, later.GrowthOf(felled));
    }
}
