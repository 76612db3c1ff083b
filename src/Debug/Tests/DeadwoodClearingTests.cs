using Godot;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.Debug.Tests;

using Assert = SelfTest.Assert;

/// <summary>
/// The ground a building piece stands on is cleared of dead wood: a footprint in
/// <see cref="FoliageClearings"/> covers its turned box and margin, no log or stump is laid
/// inside it, and taking the piece away gives the wood back.
/// </summary>
public static class DeadwoodClearingTests
{
    /// <summary>Far from any id the build field hands out, so a live world is not disturbed.</summary>
    private const int PieceId = int.MaxValue - 17;

    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("a footprint covers its turned box and margin, and is gone once removed", FootprintCovers);
        suite.Test("no dead wood is laid on a cleared footprint, and it comes back when the piece goes", DeadwoodKeepsOffClearings);
    }

    private static void FootprintCovers()
    {
        try
        {
            // A 4 x 2 m piece turned a quarter: its long side now runs along z.
            FoliageClearings.Add(PieceId, new Vector3(100f, 0f, 50f), new Vector3(4f, 3f, 2f), Mathf.Pi / 2f);
            Assert.True(FoliageClearings.Covers(100f, 50f), "the centre is covered");
            Assert.True(FoliageClearings.Covers(100f, 52.2f), "the turned long side is covered, margin included");
            Assert.False(FoliageClearings.Covers(102.2f, 50f), "past the turned short side is free");
            Assert.False(FoliageClearings.Covers(100f, 53f), "past the margin is free");
        }
        finally
        {
            FoliageClearings.Remove(PieceId);
        }
        Assert.False(FoliageClearings.Covers(100f, 50f), "a removed piece covers nothing");
    }

    private static void DeadwoodKeepsOffClearings()
    {
        var surface = new TerrainSurface(
            new TerrainField(new WorldSeed(1337), WorldPreset.Resolve("archipelago"), true, true), new TerrainOverlay());

        // The first tile along the strip the deadwood suite walks that holds a log or stump.
        DeadSite found = default;
        bool any = false;
        for (int i = 0; i < 6 && !any; i++)
        {
            var tile = new Rect2(-600f + i * 200f, -100f, 200f, 200f);
            foreach (var site in DeadwoodSites.Collect(surface, tile, 1f, null))
            {
                if (!PropMaterial.IsDeadwood(site.Mesh)) continue;
                found = site;
                any = true;
                break;
            }
        }
        Assert.True(any, "there is dead wood to clear");

        var area = new Rect2(found.X - 10f, found.Z - 10f, 20f, 20f);
        try
        {
            FoliageClearings.Add(PieceId, new Vector3(found.X, 0f, found.Z), new Vector3(6f, 3f, 6f), 0f);
            foreach (var site in DeadwoodSites.Collect(surface, area, 1f, null))
                Assert.False(FoliageClearings.Covers(site.X, site.Z),
                    $"no dead wood on the footprint (mesh {site.Mesh} at {site.X:0.0}, {site.Z:0.0})");
        }
        finally
        {
            FoliageClearings.Remove(PieceId);
        }

        bool back = false;
        foreach (var site in DeadwoodSites.Collect(surface, area, 1f, null))
            back |= site.Mesh == found.Mesh && Mathf.IsEqualApprox(site.X, found.X) && Mathf.IsEqualApprox(site.Z, found.Z);
        Assert.True(back, "the dead wood is back once the piece is gone");
    }
}
