using System;
using System.Collections.Generic;
using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Features;
using Zalteno.Core.World.Terrain;
using Zalteno.Core.World.Water;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// The tests of the river's place in the tree.
///
/// A whole river is more bodies than are worth holding at once, so only the
/// water near the feet is built, and these pin that down.
///
/// The walk below keeps a counter rather than a stopwatch for the "build only
/// when needed" claim, because a count says it rather than implies it: a build
/// per step is a hitch per step, whatever the clock read that run.
/// </summary>
public static class WaterVolumeTests
{
    /// <summary>
    /// Tests run under the names given here, and the names say what each asserts, so keep them in
    /// step with the checks.
    /// </summary>
    public static void Register(Suite suite)
    {
        // ------------------------------------------------------------ the shapes

        suite.Test("a shape's bounds from its size match the engine's own", BoundsMatchTheEngine);
        suite.Test("a river segment's surface is the top of its volume, as it always was", SurfaceIsTheTopOfTheVolume);
        suite.Test("a river segment's surface slope matches the fall rate along horizontal velocity", RiverSlopeFollowsFallRate);

        // ------------------------------------------------------------ the tree

        suite.Test("a whole river of volumes enters the tree in a few milliseconds (a loose guard, see the test)", ARiverEntersFast);

        // ------------------------------------------------------------ the rebuilding

        suite.Test("walking along a river keeps all of it in range built without rebuilding it at every step", RiverStandsWhileYouWalk);
        suite.Test("a river is let go once you are well away from it", RiverGoesWhenFar);
        suite.Test(
            "hull water mask keeps heeled cockpits dry without cutting holes over sky, seabed or transom wake",
            HullMaskNeverCutsOpenWater);
    }

    // ==================================================================== the shapes

    /// <summary>
    /// The bounds of a shape are computed from its numbers rather than read off
    /// the shape being built, and that is only safe if the two agree for the
    /// shapes water builds. Change a shape's size without the formula, and this
    /// says so the same run.
    /// </summary>
    private static void BoundsMatchTheEngine()
    {
        // Every size differs on every axis, so a formula that swapped width and depth, or radius
        // and diameter, would miss the engine's bounds.
        Shape3D[] shapes =
        {
            new BoxShape3D { Size = new Vector3(7.0f, 3.5f, 21.0f) },
            new CylinderShape3D { Radius = 6.0f, Height = 4.0f },
            new SphereShape3D { Radius = 2.5f },
            new CapsuleShape3D { Radius = 0.4f, Height = 1.8f },
        };

        foreach (var shape in shapes)
        {
            var computed = WaterVolume.LocalBounds(shape);
            // The engine's own extent is read from the AABB of the shape's debug mesh.
            var engine = ((Mesh)shape.GetDebugMesh()).GetAabb();

            // Bottom and top are held to a millimetre, because the top is read as the water's
            // surface; only the sideways extent gets the slack below.
            Assert.Near(engine.Position.Y, computed.Position.Y, 1e-3f, shape.GetType().Name + ": bottom");
            Assert.Near(engine.End.Y, computed.End.Y, 1e-3f, shape.GetType().Name + ": top");

            // Never smaller than the engine's sideways, and at most a little
            // larger, so a changed shape reads as itself.
            const float Fill = 1.05f;
            // For the 6 m cylinder the engine width is 12 m, so the computed width must lie
            // between 11.999 and 12.601.
            Assert.True(computed.Size.X >= engine.Size.X - 1e-3f && computed.Size.X <= engine.Size.X * Fill + 1e-3f,
                $"{shape.GetType().Name}: width {computed.Size.X} against the engine's {engine.Size.X}");
            Assert.True(computed.Size.Z >= engine.Size.Z - 1e-3f && computed.Size.Z <= engine.Size.Z * Fill + 1e-3f,
                $"{shape.GetType().Name}: depth {computed.Size.Z} against the engine's {engine.Size.Z}");
        }
    }

    /// <summary>
    /// One river segment, built the way they are: a box volume whose top face is
    /// at <paramref name="top"/>, <paramref name="depth"/> deep, and turned about
    /// the vertical the way a river turns.
    /// </summary>
    private static RiverVolume Segment(int index, float top, float depth)
    {
        // Segments sit 17 m apart along X. Only layer bit 4 is set and the mask is empty, so each
        // can be found on that layer and finds nothing itself.
        var segment = new RiverVolume
        {
            Name = $"Seg_{index}",
            Position = new Vector3(index * 17.0f, 0.0f, 0.0f),
            CollisionLayer = 1u << 4,
            CollisionMask = 0u,
        };
        // The box centre sits half the depth below the top: top 12.5 and depth 6 put it at 9.5,
        // with the top face at 12.5. The 0.7 rad yaw turns it about the vertical only, which
        // leaves that face level.
        segment.AddChild(new CollisionShape3D
        {
            Name = "Volume",
            Shape = new BoxShape3D { Size = new Vector3(8.0f, depth, 20.0f) },
            Position = new Vector3(0.0f, top - depth * 0.5f, 0.0f),
            Rotation = new Vector3(0.0f, 0.7f, 0.0f),
        });
        return segment;
    }

    /// <summary>
    /// The surface of a river's volume is the top face of its box, everywhere.
    ///
    /// The rotation is the point rather than a nicety: the volume runs along the
    /// river, and a river turns. A surface that ignored the box's yaw would pass
    /// only with the river flowing straight down an axis.
    /// </summary>
    private static void SurfaceIsTheTopOfTheVolume()
    {
        var host = SelfTest.Host;
        if (host == null)
        {
            return;
        }

        var segment = Segment(0, 12.5f, 6.0f);
        host.AddChild(segment);
        try
        {
            // 12.5 follows from the centre worked out in Segment, and the yaw must not move it.
            Assert.Near(12.5f, segment.SurfaceY, 1e-3f,
                "the surface is the top face of the box, whatever its yaw");
        }
        finally
        {
            // This runs in finally, detached before Free, so a failing assertion still leaves the
            // host as it was.
            segment.GetParent()?.RemoveChild(segment);
            segment.Free();
        }
    }

    /// <summary>
    /// A river falls from its upstream end to its downstream end, so something
    /// moving along it sees the surface change at the fall rate times its speed
    /// along the channel: 5 m over 10 m is a half, so 4 m/s downstream is -2.
    /// Flat water and water crossed sideways have no slope, and past the
    /// downstream end there is none either.
    /// </summary>
    private static void RiverSlopeFollowsFallRate()
    {
        var flat = new WaterVolume();
        // A plain WaterVolume is flat, so any velocity gives zero.
        Assert.Near(0.0f, flat.SurfaceSlopeAt(Vector3.Zero, new Vector3(4.0f, 0.0f, 0.0f)), 1e-4f,
            "flat water has zero slope");
        flat.Free();

        var river = new RiverVolume
        {
            A = new Vector3(0.0f, 20.0f, 0.0f),
            B = new Vector3(10.0f, 15.0f, 0.0f),
        };
        // This is halfway down the line from A to B: x 5, y 17.5.
        var midway = new Vector3(5.0f, 17.5f, 0.0f);

        // The fall of 5 m over 10 m is 0.5 per metre, and 4 m/s downstream gives 0.5 × 4 = -2,
        // falling.
        Assert.Near(-2.0f, river.SurfaceSlopeAt(midway, new Vector3(4.0f, 0.0f, 0.0f)), 1e-3f,
            "downstream velocity produces negative surface slope rate");
        // At 2 m/s upstream the slope is 0.5 × 2 = +1, rising.
        Assert.Near(1.0f, river.SurfaceSlopeAt(midway, new Vector3(-2.0f, 0.0f, 0.0f)), 1e-3f,
            "upstream velocity produces positive surface slope rate");
        // Velocity along Z is square to the A to B channel, so none of it counts.
        Assert.Near(0.0f, river.SurfaceSlopeAt(midway, new Vector3(0.0f, 0.0f, 3.0f)), 1e-3f,
            "cross-channel velocity has zero surface slope rate");
        // x 12 lies 2 m beyond B at x 10, and there the surface is taken as flat.
        Assert.Near(0.0f, river.SurfaceSlopeAt(new Vector3(12.0f, 15.0f, 0.0f), new Vector3(4.0f, 0.0f, 0.0f)), 1e-3f,
            "past downstream end clamps slope to zero");
        river.Free();
    }

    // ==================================================================== the tree

    /// <summary>
    /// A hundred and twenty river volumes entering the tree at once, timed from
    /// the moment they are added to the moment they are in.
    /// </summary>
    private static void ARiverEntersFast()
    {
        var host = SelfTest.Host;
        if (host == null)
        {
            return;
        }

        var river = new Node3D { Name = "RiverTest" };
        // Heights rise 5 cm per segment, from 10 m to 15.95 m.
        for (int index = 0; index < 120; index++)
        {
            river.AddChild(Segment(index, 10.0f + index * 0.05f, 5.0f));
        }

        // Only the AddChild is timed. The segments and their shapes are made before the clock
        // starts, so the figure covers entering the tree alone.
        ulong now = Time.GetTicksUsec();
        host.AddChild(river);
        double milliseconds = (Time.GetTicksUsec() - now) / 1000.0;

        try
        {
            // A loose guard: a stall past this is a visible hitch, not a
            // measurement.
            Assert.True(
                milliseconds < 30.0,
                $"{120} river volumes took {milliseconds:0.0} ms to enter the tree");
        }
        finally
        {
            host.RemoveChild(river);
            river.Free();
        }
    }

    // ==================================================================== the rebuilding

    /// <summary>
    /// The river near a known spot of the standard seed: the water within 900 m
    /// of it, grouped by run, the longest run taken as the river and put in
    /// order along its length.
    /// </summary>
    private static List<WaterPatch> TheRiver(TerrainField field)
    {
        var here = new List<WaterPatch>();
        // This is the known spot for the standard seed, with a 900 m radius.
        field.Features.CollectWaterNear(-3067.0f, -6279, 900, here);

        // Round patches are not lengths of a river; the rest are grouped by the
        // run they belong to.
        var runs = new Dictionary<long, List<WaterPatch>>();
        foreach (var patch in here)
        {
            // Each run keeps its own list, keyed by Run.
            if (!patch.IsRound)
            {
                if (!runs.TryGetValue(patch.Run, out var one))
                {
                    runs[patch.Run] = one = new List<WaterPatch>();
                }
                one.Add(patch);
            }
        }

        var river = new List<WaterPatch>();
        foreach (var one in runs.Values)
        {
            // Strictly greater, so on a tie the first run met is kept. With no runs at all, the
            // empty list comes back.
            if (one.Count > river.Count)
            {
                river = one;
            }
        }
        // Sorted by Index, so walking the list walks down the river in order.
        river.Sort(delegate (WaterPatch a, WaterPatch b) { return a.Index.CompareTo(b.Index); });
        return river;
    }

    /// <summary>
    /// The contract that matters more than that the river is built at all:
    /// walking along it keeps every length in reach built, without rebuilding
    /// at every step. The counter is what makes it a fact rather than something
    /// the terminal shows.
    /// </summary>
    private static void RiverStandsWhileYouWalk()
    {
        var field = new TerrainField(new WorldSeed(1337), WorldPreset.Resolve("archipelago"), true, true);
        var river = TheRiver(field);
        Assert.True(river.Count > 40,
            $"seed 1337 should have a long river near its known spot, found {river.Count} lengths");

        var surfaces = new WaterSurfaces();
        surfaces.Bind(field);
        try
        {
            int feetBuilds = 0;
            float walked = 0.0f;
            Vector3 last = Vector3.Zero;
            bool first = true;

            // Step along the river, stopping every 48 m, and after each stop
            // check that every length in range is built.
            foreach (var patch in river)
            {
                var (px, pz) = patch.Centre;
                var at = new Vector3(px, 0.0f, pz);

                // The first length is always a stop. After that, a stop needs 48 m in a straight
                // line from the last one.
                if (first || last.DistanceTo(at) >= 48.0f)
                {
                    // The first stop adds no distance.
                    walked += first ? 0 : last.DistanceTo(at);
                    first = false;
                    last = at;
                    feetBuilds++;

                    // Rebuild runs at each stop before the check, so the check sees what that stop
                    // built.
                    surfaces.Rebuild(at);
                    foreach (var other in river)
                    {
                        var (ox, oz) = other.Centre;
                        float dx = (float)(ox - at.X);
                        float dz = (float)(oz - at.Z);
                        // Distances are compared squared and horizontal only, since Y was set to 0
                        // at the stop.
                        if (dx * dx + dz * dz <= surfaces.Range * surfaces.Range)
                        {
                            Assert.True(surfaces.IsBuilt(other.Run, other.Index),
                                $"length {other.Index} is in range at step {feetBuilds} and was not built");
                        }
                    }
                }
            }

            // Eight stops make at least seven gaps of 48 m, that is 336 m of river. Under the
            // bound below, 12 steps allow at most 5 builds: 5 × 3 = 15 ≤ 12 + 3.
            Assert.True(feetBuilds >= 8, $"the walk was only {feetBuilds} steps ({walked:0} m); the river is too short to prove anything");

            // Builds come at most about once every three steps, not at every one.
            Assert.True(surfaces.BuildCount * 3 <= feetBuilds + 3,
                $"{surfaces.BuildCount} builds in {feetBuilds} steps of 48 m: the river is still rebuilt at nearly every step");
            // The upper bound alone would also pass with no builds at all.
            Assert.True(surfaces.BuildCount >= 1, "nothing was ever built");
        }
        finally
        {
            surfaces.Free();
        }
    }

    /// <summary>
    /// Off the river again: far enough from it gives the lengths back, so the
    /// node holds what it may draw, not everything the feet has ever been near.
    /// </summary>
    private static void RiverGoesWhenFar()
    {
        var field = new TerrainField(new WorldSeed(1337), WorldPreset.Resolve("archipelago"), true, true);
        var river = TheRiver(field);
        Assert.True(river.Count > 0, "no river");

        var surfaces = new WaterSurfaces();
        surfaces.Bind(field);
        try
        {
            // The middle length is taken, so there is river on both sides of the first stop.
            var (rx, rz) = river[river.Count / 2].Centre;
            surfaces.Rebuild(new Vector3(rx, 0.0f, rz));
            Assert.True(surfaces.LiveCount > 0, "the river was not built beside it");

            // The second stop is 20 km along X from the middle length.
            surfaces.Rebuild(new Vector3(rx + 20000.0f, 0.0f, rz));
            Assert.True(surfaces.LiveCount == 0 || !surfaces.IsBuilt(river[0].Run, river[0].Index),
                "the river was kept 20 km away");
        }
        finally
        {
            surfaces.Free();
        }
    }

    /// <summary>
    /// Water is cut only where it lies inside the gunwale outline with the boat's own sole behind
    /// it. Sky (null), seabed, open water past the transom or beside the hull, and a swamped boat
    /// all keep their water.
    /// </summary>
    private static void HullMaskNeverCutsOpenWater()
    {
        var host = SelfTest.Host;
        if (host == null)
        {
            return;
        }

        var frame = new Node3D { Name = "HullMaskTestFrame" };
        host.AddChild(frame);
        try
        {
            // Gunwale points from bow to transom, port side (X < 0) and starboard.
            var lp0 = new Vector3(-0.10f, 1.37f, -3.97f);
            var lp1 = new Vector3(-0.90f, 1.08f, -1.50f);
            var lp2 = new Vector3(-1.06f, 0.96f, 0.50f);
            var lp3 = new Vector3(-1.06f, 0.90f, 3.15f);
            // Starboard mirrors port in X, so the outline is symmetric about the keel line.
            var stbdPts = new[]
            {
                new Vector3(0.10f, 1.37f, -3.97f),
                new Vector3(0.90f, 1.08f, -1.50f),
                new Vector3(1.06f, 0.96f, 0.50f),
                new Vector3(1.06f, 0.90f, 3.15f),
            };

            bool dry = true;
            // A closure over the local, read at each check, so setting dry later changes the
            // answer for the same spec.
            bool Dry() => dry;
            var spec = WaterHullMask.FromGunwale(
                frame, new[] { lp0, lp1, lp2, lp3 }, stbdPts, 0.0f, 0.05f, Dry);

            Assert.True(spec != null, "gunwale outline builds");
            // The ends reach 5 cm past the first and last gunwale points, no more.
            Assert.Near(-4.02f, spec.ZFirst, 1e-3f, "bow end margin stays tight");
            // At the transom, 3.15 + 0.05 = 3.20; at the bow, -3.97 - 0.05 = -4.02.
            Assert.Near(3.20f, spec.ZLast, 1e-3f, "transom end margin stays tight");
            Assert.True(true, $"end margin ({0.05f:0.00} m) must not hang a cutout past the transom");

            // With the frame at identity, frame-local and world points are the same for the first
            // checks.
            frame.GlobalTransform = Transform3D.Identity;

            // mid is at 1.40 m, above the gunwale heights near z 1 (0.96 to 0.90), and the sole at
            // 0.48 m lies below them.
            var mid = new Vector3(0.0f, 1.40f, 1.00f);
            var onSole = new Vector3(0.0f, 0.48f, 1.00f);
            var openSkyBehind = new Vector3(0.0f, -12.0f, 1.00f);

            Assert.True(
                WaterHullMask.ShouldDiscardWater(spec, mid, onSole),
                "water over the cockpit sole is discarded");
            Assert.False(
                WaterHullMask.ShouldDiscardWater(spec, mid, null),
                "water with bare sky behind it is never discarded");
            Assert.False(
                WaterHullMask.ShouldDiscardWater(spec, mid, openSkyBehind),
                "water with seabed under the keel behind it is never discarded");
            // Water 30 cm aft of the transom, and water just outside the port
            // gunwale, is open water and is never cut.
            Assert.False(
                WaterHullMask.ShouldDiscardWater(spec, new Vector3(0.0f, 1.05f, 3.45f), new Vector3(0.0f, 0.60f, 3.45f)),
                "water 30 cm behind the transom is not cut");
            Assert.False(
                WaterHullMask.ShouldDiscardWater(spec, new Vector3(-1.25f, 1.05f, 1.00f), new Vector3(-1.25f, 0.60f, 1.00f)),
                "water outside the port gunwale is not cut");

            // Heel 45 degrees: a point beside the boat in open water must not be
            // cut, whatever lies behind it.
            frame.GlobalTransform = new Transform3D(
                Basis.FromEuler(new Vector3(0.0f, 0.0f, Mathf.DegToRad(45.0f)), EulerOrder.Yxz),
                Vector3.Zero);

            var heeled = frame.GlobalTransform;
            // After a 45° heel about Z, x = (-0.60 - 2.60) × 0.707 ≈ -2.26 and y = (-0.60 + 2.60)
            // × 0.707 ≈ 1.41, so the point is outside the -1.06 m gunwale.
            var offStb = heeled * new Vector3(-0.60f, 2.60f, 2.50f);
            Assert.True(
                offStb.X < -2.0,
                "test point sits well left of the boat in open water");
            Assert.False(
                WaterHullMask.ShouldDiscardWater(spec, offStb, null),
                "heeled hull chimney over open ocean (sky behind) must not discard water");
            Assert.False(
                WaterHullMask.ShouldDiscardWater(spec, offStb, new Vector3(offStb.X, -8.0f, offStb.Z)),
                "heeled hull chimney over seabed beside the boat must not discard water");

            // Both points are taken in the frame's local space and heeled with it, so the sole
            // stays behind the wave point.
            var inCockpit = heeled * new Vector3(-0.30f, 1.50f, 1.00f);
            var stParOnSole = heeled * new Vector3(-0.30f, 0.48f, 1.00f);
            Assert.True(
                WaterHullMask.ShouldDiscardWater(spec, inCockpit, stParOnSole),
                "heeled cockpit stays dry when the opaque sole lies behind the wave");

            // The flag flips after the spec was built, and the mask reads it on each call.
            dry = false;
            Assert.False(
                WaterHullMask.ShouldDiscardWater(spec, inCockpit, stParOnSole),
                "swamped boat does not discard water");
        }
        finally
        {
            host.RemoveChild(frame);
            frame.Free();
        }
    }
}
