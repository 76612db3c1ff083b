using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.World.Foliage;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// The species → wet-litter axis. The suite already proves the conifer map *exists*;
/// these pin *where it reads conifer* (and where it doesn't): open ground cannot rot
/// into pine duff, a pure-birch wood cannot either, and the evergreen fraction is the
/// crown-weight share of the canopies actually standing over the ground.
/// </summary>
public static class NeedleLitterTests
{
    public static void Register(Suite suite)
    {
        suite.Test("conifer share is zero in open ground and pure broadleaf wood", ConiferShareZero);
        suite.Test("conifer share is one under pure conifer crown", ConiferSharePureConifer);
        suite.Test("conifer share divides mixed crowns by weight", ConiferShareMixed);
        suite.Test("conifer species classification matches tree material ranges", SpeciesClassification);
    }

    private static void ConiferShareZero()
    {
        // With no crowns at all the share must come out zero, not NaN from dividing zero by zero.
        Assert.Equal(0f, CanopyField.ConiferShare(0f, 0f), "open ground with no crowns has zero conifer share");
        Assert.Equal(0f, CanopyField.ConiferShare(0f, 1.5f), "pure broadleaf cover has zero conifer share");
        // A negative conifer weight is clamped, so the share never drops below zero.
        Assert.Equal(0f, CanopyField.ConiferShare(-0.5f, 1f), "negative weight clamped to zero");
    }

    private static void ConiferSharePureConifer()
    {
        // The first argument is the conifer crown weight and the second the total, so equal values
        // give one at any size, even when overlapping crowns sum past one.
        Assert.Equal(1f, CanopyField.ConiferShare(1f, 1f), "pure conifer gives one");
        Assert.Equal(1f, CanopyField.ConiferShare(0.8f, 0.8f), "single conifer crown");
        Assert.Equal(1f, CanopyField.ConiferShare(2f, 2f), "multiple overlapping conifers");
    }

    private static void ConiferShareMixed()
    {
        // The share is conifer over total: 1/2 = 0.5, 3/4 = 0.75, 1/4 = 0.25.
        Assert.Equal(0.5f, CanopyField.ConiferShare(1f, 2f), "50/50 mix gives 0.5");
        // A range rather than exact equality leaves room for float rounding.
        Assert.InRange(CanopyField.ConiferShare(3f, 4f), 0.749f, 0.751f, "75% conifer gives 0.75");
        Assert.InRange(CanopyField.ConiferShare(1f, 4f), 0.249f, 0.251f, "25% conifer gives 0.25");
    }

    private static void SpeciesClassification()
    {
        // Both end ids of each conifer range are checked, so moving either bound breaks a case.
        Assert.True(TreeMaterial.IsConifer(20), "fir first is conifer");
        Assert.True(TreeMaterial.IsConifer(22), "fir last is conifer");
        Assert.True(TreeMaterial.IsConifer(23), "pine first is conifer");
        Assert.True(TreeMaterial.IsConifer(25), "pine last is conifer");
        Assert.False(TreeMaterial.IsConifer(0), "birch is broadleaf");
        Assert.False(TreeMaterial.IsConifer(5), "maple is broadleaf");
        Assert.False(TreeMaterial.IsConifer(10), "dead snag is not conifer");
    }
}
