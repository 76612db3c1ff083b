using Godot;
using Zalteno.Core.Server;
using Zalteno.Core.World;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Features;
using Zalteno.Core.World.Roots;

namespace Zalteno.Core.Debug.Tests;

using Assert = SelfTest.Assert;

/// <summary>The edge of the known world (<see cref="WorldEdge"/>): where the storm is, where
/// the hard limit is, what is allowed past it, and that nobody can walk to it for free.
/// None of this is seed-specific, so it all runs against the default preset's radius.</summary>
public static class WorldEdgeTests
{
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("the edge storm rises over the last kilometre and the hard limit is the radius", StormAndLimit);
        suite.Test("the Taproot dungeon district past the edge is exempt from both", DungeonsExempt);
        suite.Test("a jet flat out at the edge is stopped short of it and pushed back", JetTurnsBack);
        suite.Test("the back-current outruns any swimmer and the storm turns a heading round", SwimmerAndTurn);
        suite.Test("a teleport lands on the water at sea and in a pond, on the ground on land", TeleportLandsOnTop);
    }

    /// <summary>
    /// Stands for the default preset. None of these checks depend on a particular seed.
    /// </summary>
    private static WorldPreset Preset()
    {
        return WorldPreset.Resolve("archipelago");
    }

    private static Vector3 OnX(float x, float y = 0f)
    {
        return new Vector3(x, y, 0f);
    }

    private static void StormAndLimit()
    {
        WorldPreset preset = Preset();
        float radius = preset.WorldRadius;
        float band = WorldEdge.BandFor(preset);

        // A world this size has the full band; a tiny one has less of itself kept calm.
        Assert.Equal(1000f, band, "a full-size world gets the full band");

        // 10 m inside the inner edge of the band, where the strength must be exactly zero.
        Assert.Equal(0f, WorldEdge.StormStrength(preset, OnX(radius - band - 10f)), "calm inside the band");

        // Loose bounds, so the ramp across the band need not be linear.
        float half = WorldEdge.StormStrength(preset, OnX(radius - band * 0.5f));
        Assert.True(half > 0.3f && half < 0.7f, $"half-way in ({half:0.00})");

        Assert.Near(1f, WorldEdge.StormStrength(preset, OnX(radius)), 0.0001f, "full at the radius");

        // Height is ignored. Only the horizontal distance counts.
        Assert.False(WorldEdge.Beyond(preset, OnX(radius - 1f, 300f)), "inside the radius, at any height");
        Assert.True(WorldEdge.Beyond(preset, new Vector3(0f, 50f, -(radius + 1f))), "past it to the north");
        Assert.True(WorldEdge.Beyond(preset, new Vector3(315000f, 100f, 0f)), "the 315 km trip");

        // Not finite, so not real.
        Assert.True(WorldEdge.Beyond(preset, new Vector3(float.NaN, 0f, 0f)), "no position at all");
        // NaN fails every comparison, so a plain distance check would let it through. Non-finite
        // positions have to count as beyond.
        Assert.True(WorldEdge.Beyond(preset, new Vector3(float.PositiveInfinity, 0f, 0f)), "an infinite one");

        WorldPreset small = WorldPreset.Resolve("small_archipelago");
        // A quarter of the radius at most. The extra 0.01 absorbs float rounding.
        Assert.True(WorldEdge.BandFor(small) <= small.WorldRadius * 0.25f + 0.01f,
            "a tiny world keeps most of itself calm");
    }

    private static void DungeonsExempt()
    {
        WorldPreset preset = Preset();
        float district = TaprootChamber.DistrictX(preset);

        // Samples dungeons 0, 5, 10, 15 and 20 out of 24, each at four levels.
        for (int dungeon = 0; dungeon < 24; dungeon += 5)
        {
            for (int level = 0; level < 4; level++)
            {
                Vector3 centre = TaprootChamber.Centre(district, dungeon, level);
                // Assumes the footprint extends at least 95 m from the centre in both x and z.
                Vector3 corner = centre + new Vector3(95f, 0f, 95f);   // anywhere inside the footprint

                Assert.False(WorldEdge.Beyond(preset, centre), $"dungeon {dungeon} level {level} is allowed");
                Assert.False(WorldEdge.Beyond(preset, corner), $"dungeon {dungeon} level {level} corner is allowed");
                Assert.Equal(0f, WorldEdge.StormStrength(preset, centre), $"no storm in dungeon {dungeon} level {level}");
            }
        }

        // And it is specific: the district past the limit is not a loophole.
        Assert.True(WorldEdge.Beyond(preset, new Vector3(district, 60f, -346f)),
            "just outside the district is past the edge again");
    }

    private static void JetTurnsBack()
    {
        WorldPreset preset = Preset();
        float radius = preset.WorldRadius;
        // 1 km inside the edge and 500 m up, well clear of the terrain.
        Vector3 start = OnX(radius - 1000f, 500f);   // 1 km from the edge

        // Start the jet flat out, walk the physics step at its real rate, check the resting
        // point, at several starting speeds.
        foreach (float eastward in new[] { 40f, 120f, 300f })
        {
            Vector3 p = start;
            Vector3 v = new Vector3(eastward, 0f, 0f);
            double furthest = p.X;

            // 7200 steps of 1/60 s make 120 s.
            for (int step = 0; step < 7200; step++)     // 2 minutes
            {
                // 0.25 m/s per step is 15 m/s². The jet keeps trying to go out for the whole run.
                v += new Vector3(0.25f, 0f, 0f);        // the thrust
                // Push returns a velocity change. It must be added before the position step so
                // that it acts on this frame's movement.
                v += WorldEdge.Push(preset, p, v, 1f / 60f);
                p += v * (1f / 60f);

                furthest = System.Math.Max(furthest, p.X);
            }

            // Stopped SHORT of the line, not at it.
            Assert.True(furthest < radius, $"{eastward} m/s stopped short of the edge " +
                $"(furthest {(radius - furthest):0} m inside)");
            // And then it is coming back in, not sitting against the wall.
            Assert.True(p.X < furthest, $"{eastward} m/s is being pushed back in");
        }
    }

    private static void SwimmerAndTurn()
    {
        WorldPreset preset = Preset();
        float radius = preset.WorldRadius;

        // Near the line, the current runs inward faster than anybody swims. Out in the
        // open sea it is not there at all.
        Vector3 close = WorldEdge.Current(preset, OnX(radius - 100f));
        // The probe is on the +X axis, so a negative X component means inward.
        Assert.True(close.X < -4f, $"near the edge the current runs inward faster than a swimmer ({close.X:0.0} m/s)");
        // 3000 m inside is past the 1000 m band, so the current must be exactly zero, not just
        // small.
        Assert.Equal(Vector3.Zero, WorldEdge.Current(preset, OnX(radius - 3000f)), "and nothing out in open sea");

        // A heading out is turned back, a heading in is not.
        float turning = WorldEdge.TurnRate(preset, OnX(radius - 200f), Vector3.Right + new Vector3(0f, 0f, 0.3f));
        // An outward heading with a sideways component still has to be turned.
        Assert.True(Mathf.Abs(turning) > 0.1f, $"heading out is turned ({turning:0.00} rad/s)");
        Assert.Near(0f, WorldEdge.TurnRate(preset, OnX(radius - 200f), -Vector3.Right), 0.0001f,
            "heading in is left alone");
    }

    private static void TeleportLandsOnTop()
    {
        // What is at the point is what lands them: the water at sea, the ground on land.
        WorldPreset preset = Preset();
        TerrainField terrain = new(new WorldSeed(1337), preset, false, true);
        float radius = preset.WorldRadius;

        // Deep sea is water over a seabed well below the surface.
        float seaX = radius - 3000f;
        // Checks the test's own premise first, so a terrain change shows up here rather than as a
        // wrong sea result.
        Assert.True(terrain.Height(seaX, 0f) < -20f, "the test point is deep sea");
        // The sea surface is at height 0.
        Assert.Near(0f, ConsoleCommands.TeleportSurface(terrain, seaX, 0f), 0.0001f,
            "at sea: the surface, not the seabed");

        // Dry land, found from the terrain rather than remembered, so a generator change
        // cannot make this test wrong.
        bool foundLand = false;
        // Walks along z = 0 in 50 m steps and stops at the first dry point.
        for (float x = 0f; x < 5000f && !foundLand; x += 50f)
        {
            float h = terrain.Height(x, 0f);
            // Well above sea level and with no water bed above zero, so there is no pond or river
            // here.
            if (h > 5f && terrain.WaterBed(x, 0f) <= 0f)
            {
                Assert.Near(h, ConsoleCommands.TeleportSurface(terrain, x, 0f), 0.0001f,
                    "on land: the ground");
                foundLand = true;
            }
        }
        Assert.True(foundLand, "found dry land to test");

        // And in a pond: its surface, which sits above the ground beneath it.
        PondFeature pond = null;
        foreach (TerrainFeature feature in terrain.Features.Enumerate(0f, 0f, 8000f))
        {
            if (feature is PondFeature found)
            {
                pond = found;
                break;
            }
        }
        // If no pond is found, this part checks nothing and the test still passes.
        if (pond != null)
        {
            (float x0, float z0, float x1, float z1) = pond.Bounds;
            // The centre of the bounds. The check below makes sure it actually lies in this pond.
            float px = (x0 + x1) * 0.5f;
            float pz = (z0 + z1) * 0.5f;

            // The pond's surface, and only if the standing point is in this pond rather than
            // one overlapping it.
            if (terrain.Features.TryPond(px, pz, out PondFeature hit, out _)
                && ReferenceEquals(hit, pond)
                && terrain.Height(px, pz) < pond.SurfaceY)
            {
                // Reached only when the ground lies below the pond's surface, so surface and
                // ground give different answers.
                Assert.Near(pond.SurfaceY, ConsoleCommands.TeleportSurface(terrain, px, pz), 0.0001f,
                    "in a pond: its surface");
            }
        }
    }
}
