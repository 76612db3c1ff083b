namespace Zalteno.Core.Debug.Tests;

using System;
using Godot;
using static SelfTest;
using Zalteno.Core.World.Fx;

/// <summary>
/// What this stands or falls by is that a fresh print is whole at once,
/// because one that appears from nothing is the thing this whole change
/// exists to stop. The rules are held on both sides of the player: in
/// time - whole when fresh, gone when its clock is up - and in space -
/// prints only where enough snow lies, and none on a mere frosting. Bare
/// ground is checked too, because a print everywhere would pass the other
/// tests.
/// </summary>
public static class SnowTrackTests
{
    public static void Register(Suite suite)
    {
        suite.Test("deeper snow leaves a longer-lasting print", DeeperSnowLastsLonger);
        suite.Test("a print is whole when fresh and gone when its time is up", PrintsFillIn);
        suite.Test("a dusting shows nothing and a covering shows a print", BareGroundTakesNoPrint);
        suite.Test("a snowfall runs the clock faster, a clear spell does not", FallsSpeedTheClock);
        suite.Test("a snowfield takes prints without a fall", SnowfieldsAreAlwaysDeepEnough);
        suite.Test("a print is a hollow with a lip, and the feet are mirror images", PrintShape);
    }

    /// <summary>
    /// A print is a texture, not a mesh, so what it has to get right here is
    /// the texture itself: a hollow whose middle is snow and whose edge is
    /// not, relief that comes out as tilted normals, and a left and right
    /// boot that genuinely differ - a model that always came out one way
    /// made every step of a pair identical.
    /// </summary>
    static void PrintShape()
    {
        var (leftA, leftN) = SnowTracks.PrintImages(left: true);
        var (rightA, _) = SnowTracks.PrintImages(left: false);

        Assert.True(leftA.GetWidth() == leftN.GetWidth() && leftA.GetHeight() == leftN.GetHeight(),
            "albedo and normal map differ in size");

        // The centre of the texture is taken to lie inside the sole, and the corner (0, 0) outside
        // the print.
        Color center = leftA.GetPixel(leftA.GetWidth() / 2, leftA.GetHeight() / 2);
        Color outside = leftA.GetPixel(0, 0);
        Assert.True(center.A > 0.5f, "the middle of the sole is not a hollow");
        Assert.True(outside.A < 0.01f, "the corner of the print is not clear");

        // The hollow has to show relief in the normal map, not lie flat.
        int tilted = 0;
        for (int y = 0; y < leftN.GetHeight(); y++)
            for (int x = 0; x < leftN.GetWidth(); x++)
            {
                Color n = leftN.GetPixel(x, y);
                // In the normal map, 0.5 in R and G means flat. Any texel that leans more than 0.1
                // either way counts as relief.
                if (Math.Abs(n.R - 0.5f) > 0.1f || Math.Abs(n.G - 0.5f) > 0.1f) tilted++;
            }
        Assert.True(tilted > 150, $"the print has almost no relief ({tilted} tilted texels)");

        // Mirrored across the long axis, and differently from each other -
        // which is the whole reason there are two.
        int differs = 0, mirrored = 0;
        for (int y = 0; y < leftA.GetHeight(); y++)
            for (int x = 0; x < leftA.GetWidth(); x++)
            {
                float left = leftA.GetPixel(x, y).A;
                if (Math.Abs(left - rightA.GetPixel(x, y).A) > 0.05f) differs++;
                // This compares the left print with the right one read back to front. At least 98
                // % of texels must agree within 0.05 alpha.
                if (Math.Abs(left - rightA.GetPixel(leftA.GetWidth() - 1 - x, y).A) < 0.05f) mirrored++;
            }
        Assert.True(differs > 20, "the left and right print are the same way round");
        Assert.True(mirrored > leftA.GetWidth() * leftA.GetHeight() * 0.98f,
            $"the right print is not the left reversed ({mirrored} of {leftA.GetWidth() * leftA.GetHeight()} texels match)");
    }

    /// <summary>
    /// A calf-deep drift holds a print for longer than a thin layer, and a
    /// thin layer longer than a dusting.
    /// </summary>
    static void DeeperSnowLastsLonger()
    {
        Assert.True(SnowTracks.Hold(0.30f) > SnowTracks.Hold(0.08f), "deep snow did not outlast a thin layer");
        Assert.True(SnowTracks.Hold(0.08f) > SnowTracks.Hold(0.03f), "a thin layer did not outlast a dusting");

        // A dusting is the shallowest a print can be read at all, and a print
        // cannot be smaller than that - there is nothing smaller to show.
        Assert.True(SnowTracks.Prominence(0.03f) >= 0.2f, "a print can be too faint to have a size");
        // Prominence is capped at 1, so 2 m of snow gives the same full print as any deep drift.
        Assert.Near(1f, SnowTracks.Prominence(2f), 0.0001f, "a metre of snow made a print bigger than the biggest");
    }

    /// <summary>
    /// The heart of it: whole when it is fresh - no matter how deep the snow
    /// it was made in - untouched most of the way through, then pressed shut
    /// over its last stretch of life, and gone at its deadline.
    /// </summary>
    static void PrintsFillIn()
    {
        float deep = SnowTracks.Hold(0.20f);
        Assert.Near(1f, SnowTracks.Remaining(0f, deep), 0.0001f, "a fresh print is not whole");
        // Remaining stays at exactly 1 through at least the first 30 % of a print's hold time. The
        // fade only starts later in its life.
        Assert.Near(1f, SnowTracks.Remaining(deep * 0.3f, deep), 0.0001f,
            "a print softened in the first third of its life");

        float mid = SnowTracks.Remaining(deep * 0.7f, deep);
        Assert.True(mid > 0f && mid < 1f, "a print part way through its life is not fading");

        // At the hold time and beyond it, Remaining is 0. Ages long past the hold never come back
        // above zero.
        Assert.Near(0f, SnowTracks.Remaining(deep, deep), 0.0001f, "a print outlived its time");
        Assert.Near(0f, SnowTracks.Remaining(deep * 5f, deep), 0.0001f, "a print came back to life");
    }

    /// <summary>
    /// Bare ground, where the rule lives as much as the fade: a frosting
    /// must not leave anything behind.
    /// </summary>
    static void BareGroundTakesNoPrint()
    {
        // Shows switches between 0 at 0.02 m and fully on at 0.10 m, so the threshold lies
        // somewhere between the two.
        Assert.Near(0f, SnowTracks.Shows(0f), 0.0001f, "bare ground shows a print");
        Assert.Near(0f, SnowTracks.Shows(0.02f), 0.0001f, "a frosting shows a print");
        Assert.Near(1f, SnowTracks.Shows(0.10f), 0.0001f, "ankle-deep snow does not show a print");
    }

    /// <summary>
    /// A snowfall passes in a couple of minutes of real time, so prints
    /// measured in real seconds alone would outlast it; a fall runs their
    /// clock faster.
    /// </summary>
    static void FallsSpeedTheClock()
    {
        // A rate of 1 with no snow falling means that a clear spell runs the print clock at real
        // time.
        Assert.Near(1f, SnowTracks.ClockRate(0f), 0.0001f, "the clock ran off real time with no snow falling");
        Assert.True(SnowTracks.ClockRate(1f) > SnowTracks.ClockRate(0.3f), "a heavier fall did not fill prints faster");
        // The rate is capped at the top of the snowfall scale, so inputs above 1 speed the clock
        // no further.
        Assert.True(SnowTracks.ClockRate(5f) <= SnowTracks.ClockRate(1f), "snowfall above the scale sped the clock further");
    }

    /// <summary>
    /// A snowfield lies deep whether or not snow is falling, so it takes
    /// prints in clear weather too, while bare ground takes none.
    /// </summary>
    static void SnowfieldsAreAlwaysDeepEnough()
    {
        // With no fall, a snowfield still has to report a depth that shows a full print.
        float scare = SnowTracks.Lying(groundIsSnow: true, 0f);
        Assert.True(SnowTracks.Shows(scare) > 0.99f, "a snowfield in clear weather takes no print");
        Assert.Near(0f, SnowTracks.Shows(SnowTracks.Lying(groundIsSnow: false, 0f)), 0.0001f, "bare ground took a print");

        // Under a fall, the snowfield reports the fall's depth, and never less than it.
        Assert.Near(0.25f, SnowTracks.Lying(groundIsSnow: true, 0.25f), 0.0001f, "a snowfield under a fall was made shallower");
    }
}
