using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Features;
using Zalteno.Core.World.Landmarks;

namespace Zalteno.Core.Debug.Tests;

using Assert = SelfTest.Assert;

/// <summary>
/// A monolith is met as a build and has to behave like one: it stands where the terrain is high,
/// it is the same build everywhere in a run, and its calm is at its foot rather than in the next
/// valley.
/// </summary>
public static class MonolithTests
{
    /// <summary>
    /// Every per-seed test runs over all three seeds. The determinism, round-trip, calm and
    /// push-out tests use only the first.
    /// </summary>
    private static readonly int[] Seeds = [4242, 12345, 777];

    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("every world has a monolith in it", EveryWorldHasOne);
        suite.Test("a monolith only stands on high outpost ground", OnlyHighOutposts);
        suite.Test("siting is a pure function of the seed", Deterministic);
        suite.Test("each pad names its own monolith", IdsAreDistinct);
        suite.Test("the model is there and is tall", ModelStandsUp);
        suite.Test("a spire is solid, not scenery", SpiresAreSolid);
        suite.Test("an id carries the place back", IdRoundTrips);
        suite.Test("a spire steadies the mind at its foot", CalmFallsOffWithDistance);
        suite.Test("nothing is left inside a plinth", PushOutClearsThePlinth);
    }

    private static void EveryWorldHasOne()
    {
        foreach (int seed in Seeds)
        {
            Assert.True(Survey(seed, out _).Count > 0, $"seed {seed} has no monolith anywhere in the world");
        }
    }

    /// <summary>
    /// A monolith only goes on an outpost pad, and only on one that lies at least 38 m high.
    /// </summary>
    private static void OnlyHighOutposts()
    {
        foreach (int seed in Seeds)
        {
            Survey(seed, out var pads);
            foreach (var pad in pads)
            {
                // Only pads that StandsOn accepts are checked. Every other pad is skipped, so this
                // test never asks for a monolith to exist.
                if (!MonolithSites.StandsOn(pad))
                {
                    continue;
                }
                Assert.Equal(LandmarkKind.Outpost, pad.Kind, $"seed {seed}: a monolith on a {pad.Kind} pad");
                Assert.True(pad.PadHeight >= 38f, $"seed {seed}: a monolith at {pad.PadHeight:0.0} m, under the 38 m floor");
            }
        }
    }

    private static void Deterministic()
    {
        var first = Survey(Seeds[0], out _);
        // A second, separate field is built from the same seed. Comparing by index also requires
        // both surveys to enumerate in the same order.
        var second = Survey(Seeds[0], out _);

        Assert.Equal(first.Count, second.Count, "two fields off one seed disagree on how many monoliths there are");
        for (int i = 0; i < first.Count; i++)
        {
            Assert.Equal(first[i].Id.Packed, second[i].Id.Packed, $"monolith {i} has a different id the second time");
            Assert.Near(first[i].Position.X, second[i].Position.X, 1e-3f, $"monolith {i} moved in X");
            Assert.Near(first[i].Position.Y, second[i].Position.Y, 1e-3f, $"monolith {i} moved in Y");
            Assert.Near(first[i].Position.Z, second[i].Position.Z, 1e-3f, $"monolith {i} moved in Z");
            Assert.Near(first[i].Yaw, second[i].Yaw, 1e-3f, $"monolith {i} turned");
        }
    }

    private static void IdsAreDistinct()
    {
        foreach (int seed in Seeds)
        {
            var seen = new HashSet<long>();
            foreach (var placement in Survey(seed, out _))
            {
                Assert.True(seen.Add(placement.Id.Packed), $"seed {seed}: two monoliths share the id {placement.Id}");
            }
        }
    }

    /// <summary>
    /// Measured in Godot's own Y-up space: the height is the Y extent and the base is the lowest Y.
    /// </summary>
    private static void ModelStandsUp()
    {
        Assert.True(ResourceLoader.Exists("res://Assets/Landmarks/monolith/monolith.glb"), "no monolith model at 'res://Assets/Landmarks/monolith/monolith.glb'");
        // An instanced tree that is not in the scene is never freed for us, so it is freed in the
        // finally block even when an assert throws.
        var node = ResourceLoader.Load<PackedScene>("res://Assets/Landmarks/monolith/monolith.glb").Instantiate();
        try
        {
            Aabb bounds = default;
            // The default Aabb sits at the origin. The first mesh box replaces it instead of
            // merging with it, or the origin would always be inside the bounds.
            bool any = false;
            Measure(node, ref bounds, ref any);

            Assert.True(any, "the monolith model has no mesh in it");
            Assert.True(bounds.Size.Y > 40.0, $"the monolith is only {bounds.Size.Y:0.0} m tall");
            // The base has to sit within half a metre of the origin, so that placing the model on
            // a pad neither floats it nor buries it.
            Assert.True(Mathf.Abs(bounds.Position.Y) < 0.5, $"the monolith's base sits at {bounds.Position.Y:0.00} m, not on its origin");
        }
        finally
        {
            node.Free();
        }
    }

    /// <summary>
    /// A spire carries its own collision on the terrain layer, as a concave shape with faces in it.
    /// </summary>
    private static void SpiresAreSolid()
    {
        var node = ResourceLoader.Load<PackedScene>("res://Assets/Landmarks/monolith/monolith.glb").Instantiate();
        try
        {
            // Solidify has to run before the bodies are collected, because the loaded model is
            // checked with its collision added.
            MonolithField.Solidify(node);

            var bodies = new List<StaticBody3D>();
            Collect(node, bodies);

            Assert.True(bodies.Count > 0, "an instanced monolith has no collision body");
            int faces = 0;
            foreach (var body in bodies)
            {
                // This is an exact match, so a body that is also on any other layer fails.
                Assert.Equal(1u, body.CollisionLayer, "a monolith is not on the terrain layer");
                foreach (var child in body.GetChildren())
                {
                    // Only concave shapes are counted. Any other shape type adds no faces, so a
                    // spire made only of those fails.
                    if (child is CollisionShape3D { Shape: ConcavePolygonShape3D shape })
                    {
                        faces += shape.GetFaces().Length;
                    }
                }
            }
            Assert.True(faces > 0, "the monolith's collision shape has no faces in it");
        }
        finally
        {
            node.Free();
        }
    }

    private static void IdRoundTrips()
    {
        // The points cover zero, mixed signs and corners near ±12000. Each one must unpack to
        // within a millimetre.
        foreach (var point in new (float, float)[] { (0f, 0f), (2822f, -7896f), (-7272f, -1846f), (-11999f, 11999f), (1f, -1f) })
        {
            var id = MonolithId.From(point.Item1, point.Item2);
            var (x, z) = id.Centre;
            Assert.Near(point.Item1, x, 1e-3f, $"X of ({point.Item1}, {point.Item2}) came back as {x}");
            Assert.Near(point.Item2, z, 1e-3f, $"Z of ({point.Item1}, {point.Item2}) came back as {z}");
        }

        // And the placement round-trips: its id is where it stands, to within a metre.
        foreach (var placement in Survey(Seeds[0], out _))
        {
            // A placement only has to unpack to within 1 m of where it stands, which is looser
            // than the millimetre of the direct round trip.
            var (x, z) = placement.Id.Centre;
            Assert.Near(placement.Position.X, x, 1f, $"{placement.Id} unpacks to the wrong X");
            Assert.Near(placement.Position.Z, z, 1f, $"{placement.Id} unpacks to the wrong Z");
        }
    }

    /// <summary>
    /// A spire is meant to hold you up, so the ground at its foot reads as calm, and the calm falls
    /// off with distance until nothing is left past its rim.
    /// </summary>
    private static void CalmFallsOffWithDistance()
    {
        var preset = WorldPreset.Resolve("archipelago");
        var field = new TerrainField(new WorldSeed(Seeds[0]), preset, true, true);
        var placements = Survey(Seeds[0], out _);
        Assert.True(placements.Count > 0, "no monolith to stand at");
        var placement = placements[0];
        float Height(float x, float z) => field.Height(x, z);

        // Full calm at 0 m and at 15 m means the core reaches at least 15 m out.
        Assert.Near(1f, MonolithSites.CalmAt(field, placement.Position, Height), 1e-3f, "at the foot of a spire the calm is not full");
        Assert.Near(1f, MonolithSites.CalmAt(field, placement.Position + new Vector3(15, 0, 0), Height), 1e-3f, "inside the core the calm is not full");

        // Past the rim nothing still reads as the monolith.
        float gone = MonolithSites.CalmAt(field, placement.Position + new Vector3(41f, 0f, 0f), Height);
        // Zero at 41 m puts the rim at or inside 41 m.
        Assert.Near(0f, gone, 1e-3f, $"past the rim the calm is still {gone:0.00}");

        float band = MonolithSites.CalmAt(field, placement.Position + new Vector3(28f, 0f, 0f), Height);
        // At 28 m the calm must be strictly between 0.05 and 0.95, so a step that jumps straight
        // from 1 to 0 fails.
        Assert.True(band > 0.05f && band < 0.95f, $"halfway out the calm is {band:0.00}, so it is a threshold and not a falloff");

        // Four kilometres off, and away from every spire, nothing reads as calm.
        var far = new Vector3(placement.Position.X + 4000f, 0, placement.Position.Z + 4000f);
        bool isolated = true;
        foreach (var other in placements)
        {
            // This is a 3D distance to a point at Y = 0. When any spire lies within 80 m, the far
            // check below is skipped without failing.
            isolated &= other.Position.DistanceTo(far) > 80f;
        }
        if (isolated)
        {
            Assert.Near(0f, MonolithSites.CalmAt(field, far, Height), 1e-3f, "open country four kilometres from any spire is calm");
        }
    }

    private static void Collect(Node node, List<StaticBody3D> into)
    {
        if (node is StaticBody3D body)
        {
            into.Add(body);
        }
        foreach (Node child in node.GetChildren())
        {
            Collect(child, into);
        }
    }

    private static void Measure(Node node, ref Aabb bounds, ref bool any)
    {
        if (node is MeshInstance3D { Mesh: Mesh mesh })
        {
            var box = mesh.GetAabb();
            bounds = any ? bounds.Merge(box) : box;
            any = true;
        }
        foreach (Node child in node.GetChildren())
        {
            Measure(child, ref bounds, ref any);
        }
    }

    /// <summary>
    /// A point inside the plinth, in the shaft or in the steps, is moved clear of it. A point above
    /// the plinth, or off it entirely, is untouched.
    /// </summary>
    private static void PushOutClearsThePlinth()
    {
        var preset = WorldPreset.Resolve("archipelago");
        var field = new TerrainField(new WorldSeed(Seeds[0]), preset, true, true);
        // Indexing the first placement throws when a world has none, which EveryWorldHasOne
        // already rules out for this seed.
        var placement = Survey(Seeds[0], out _)[0];
        float Height(float x, float z) => field.Height(x, z);

        Assert.True(MonolithSites.PushOut(field, placement.Position + Vector3.Up * 1f, Height, out var pushed), "a point in the shaft was not moved");
        var offset = new Vector2(pushed.X - placement.Position.X, pushed.Z - placement.Position.Z);
        // A pushed point has to end at least 11.8 m out in the horizontal plane, which puts it
        // beyond the plinth.
        Assert.True(offset.Length() >= 11.8f, "the point was moved but not out of the plinth");

        var inStep = placement.Position + new Vector3(9.8f, 0.5f, 0f);
        Assert.True(MonolithSites.PushOut(field, inStep, Height, out _), "a point in the steps was not moved");

        // A point 3 m out at 3.3 m up is expected above the plinth top, and a point 17.8 m out is
        // expected past its edge.
        var above = placement.Position + new Vector3(3f, 3.3f, 0f);
        Assert.False(MonolithSites.PushOut(field, above, Height, out _), "a point above the plinth was moved");

        var outside = placement.Position + new Vector3(17.8f, 1f, 0f);
        Assert.False(MonolithSites.PushOut(field, outside, Height, out _), "a point outside the plinth was moved");
    }

    /// <summary>
    /// The monoliths one world puts on its ground, in the order the field enumerates them. The pads
    /// the same pass saw are handed back too, for the tests that check about them.
    /// </summary>
    private static List<MonolithPlacement> Survey(int seed, out List<LandmarkFeature> pads)
    {
        var preset = WorldPreset.Resolve("archipelago");
        // The preset and flags are the same as in the other tests, so every check sees the same
        // world for a seed.
        var field = new TerrainField(new WorldSeed(seed), preset, true, true);
        pads = new List<LandmarkFeature>();
        var placements = new List<MonolithPlacement>();
        // Only features within the preset's world radius of the origin are surveyed.
        foreach (var feature in field.Features.Enumerate(0f, 0f, preset.WorldRadius))
        {
            if (feature is not LandmarkFeature pad)
            {
                continue;
            }
            pads.Add(pad);
            if (MonolithSites.TryPlace(pad, field.Height, out var placement))
            {
                placements.Add(placement);
            }
        }
        return placements;
    }
}
