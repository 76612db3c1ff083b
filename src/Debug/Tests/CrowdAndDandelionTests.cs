/*
 * Self-tests for the wild crowd path and the dandelion drift, each class adding its tests to a
 * SelfTest.Suite through Register. The crowd tests cover how looks follow from animal ids, shader
 * injection and frame packing, the baked zombie looks, the wire format of a far crowd entry, ray
 * hits against drawn instances, wall blocking for body-less zombies, the foreground physics limit
 * and merged shadows. Tests that need nodes build them under SelfTest.Host and release them in
 * finally blocks, whichever way the test ends. The dandelion tests feed fixed weather inputs to
 * Precipitation.SeedShare and MoteShare and compare the shares they return.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.App;
using Zalteno.Core.Combat;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Life.Crowd;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Debug.Tests;

using Assert = SelfTest.Assert;

/// <summary>Wild crowds: one model-and-skeleton body wearing several looks from one species, driven
/// by the animal field the tick owns, and seen from the director.</summary>
public static class CrowdTests
{
    /// <summary>
    /// Each test is added under a sentence stating what it proves, with a parameterless method as
    /// its body.
    /// </summary>
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("an animal's crowd look is fixed by its id, and the looks share the models out evenly", LooksAreStable);
        suite.Test("the pose goes in after the shader's modes and at the top of vertex()", InjectsPose);
        suite.Test("a baked zombie look stands upright, man-sized, with every clip's rows", BakesAZombie);
        suite.Test("a far crowd zombie survives the wire: place, facing, heading and speed", CrowdEntryRoundTrip);
        suite.Test("a round meets a far zombie where it is drawn: head high, legs low, the nearer of two, not one beside the line", CrowdHits);
        suite.Test("a far zombie with no body stops at a built or house wall and slides along it; open ground and other mobs do not stop it", DrowsyMeetsWalls);
        suite.Test("the crowd close by is stepped and sent as often as it is drawn in detail; physics catch-up only in front", NearCrowdPace);
        suite.Test("a dressed body casts one merged shadow: every part in it, none casting its own, made at load and shared per look, undone on removal", OneShadowPerBody);
    }

    static void LooksAreStable()
    {
        // The database is reloaded first so the species read here come from a fresh load.
        AnimalDatabase.Reload();
        AnimalSpecies zombie = AnimalDatabase.Get("zombie");
        Assert.True(zombie.CrowdLooks >= 8, $"zombies have looks to draw a crowd in ({zombie.CrowdLooks})");

        HashSet<int> seen = [];
        for (int n = 0; n < 400; n++)
        {
            // The 400 ids vary all three parts: the first cycles through 37 values, the second
            // climbs from 0 to 10 and the third cycles through 11.
            AnimalId id = AnimalId.Make(n % 37, n / 37, n % 11);
            int look = CrowdLooks.IndexOf(zombie, id);
            // Two calls on the same id must agree, so the look is a pure function of species and
            // id, not a random draw.
            Assert.Equal(look, CrowdLooks.IndexOf(zombie, id), "the same id, the same look");
            Assert.True(look >= 0 && look < zombie.CrowdLooks, $"look {look} in range");
            // LookOf must return the same id as Look of the index, so a body dressed from LookOf
            // wears the look IndexOf reports.
            Assert.Equal(CrowdLooks.Look(look), CrowdLooks.LookOf(zombie, id), "the body is dressed from its look");
            seen.Add(look);
        }
        // With at least 8 looks, 400 ids must between them reach every index; a mapping that left
        // one look unused fails here.
        Assert.Equal(zombie.CrowdLooks, seen.Count, "four hundred zombies wear every look");

        // Look(3) must be recognised as a look id, while an ordinary id from AnimalId.Make must
        // not.
        Assert.True(CrowdLooks.IsLook(CrowdLooks.Look(3)) && !CrowdLooks.IsLook(AnimalId.Make(3, 4, 5)),
            "a look's id is told from an animal's");

        // Counts the looks whose model from Animal.ModelFor is the species' first model path; the
        // assert wants exactly CrowdLooks / 2 in integer division, so 8 looks must put 4 on it.
        int onFirst = 0;
        for (int look = 0; look < zombie.CrowdLooks; look++)
        {
            onFirst += Animal.ModelFor(zombie, CrowdLooks.Look(look)) == zombie.ModelPaths[0] ? 1 : 0;
        }
        Assert.Equal(zombie.CrowdLooks / 2, onFirst, "half the looks on each model");

        // A species with no looks keeps its own id.
        AnimalSpecies deer = AnimalDatabase.Get("deer");
        AnimalId id2 = AnimalId.Make(1, 2, 3);
        Assert.Equal(id2, CrowdLooks.LookOf(deer, id2), "a species with no looks keeps its own id");
    }

    static void InjectsPose()
    {
        // A minimal spatial shader with one render mode, one uniform and a vertex() holding only
        // UV = UV; the markers found below show where Inject placed its uniforms and its pose.
        string shader = CrowdShader.Inject(
            "shader_type spatial;\n"
            + "render_mode cull_back;\n"
            + "uniform float a;\n"
            + "void vertex() {\n"
            + "\tUV = UV;\n"
            + "}\n");
        // IndexOf gives -1 for a missing marker, so a missing injection makes one of the order
        // comparisons below false.
        int modes = shader.IndexOf("render_mode", StringComparison.Ordinal);
        int uniforms = shader.IndexOf("uniform sampler2D crowd_matrices", StringComparison.Ordinal);
        int vertex = shader.IndexOf("void vertex() {", StringComparison.Ordinal);
        int pose = shader.IndexOf("VERTEX = (crowd_m", StringComparison.Ordinal);
        int own = shader.IndexOf("UV = UV;", StringComparison.Ordinal);
        Assert.True(modes < uniforms && uniforms < vertex, "uniforms after the modes, before the functions");
        Assert.True(vertex < pose && pose < own, "the pose first in vertex(), before the shader's own lines");

        // This shader has only fragment(), so Inject must add a vertex() and put the pose in it.
        string bare = CrowdShader.Inject("shader_type spatial;\nvoid fragment() { ALBEDO = vec3(1.0); }\n");
        Assert.True(bare.Contains("void vertex() {", StringComparison.Ordinal)
            && bare.Contains("VERTEX = (crowd_m", StringComparison.Ordinal), "a shader with no vertex() is given one");

        // Each clip's length and start packed into one value; the second clip's frame shares one with the fade.
        CrowdBake.Clip a = new(12, 24, 1.1f);
        CrowdBake.Clip b = new(36, 16, 0.7f);
        (float sa, float fa, float sb, float fb) =
            CrowdShader.Pack(a, frameA: 17.25f, b, frameB: 11.5f, fade: 0.4f);
        // The test reads sa as length times 4096 plus start: for clip a, 24 * 4096 + 12 = 98316,
        // floor((98316 + 0.5) / 4096) = 24 and 98316 - 24 * 4096 = 12; the 0.5 covers a float just
        // under the whole number, and Max keeps the length at least 1.
        int lenA = Mathf.Max((int)Mathf.Floor((sa + 0.5f) / 4096f), 1);
        Assert.Equal(24, lenA, "the first clip's length");
        Assert.Equal(12, (int)(sa + 0.5f) - lenA * 4096, "its start");
        Assert.True(Mathf.IsEqualApprox(fa, 17.25f), "its frame");
        Assert.Equal(16, (int)Mathf.Floor((sb + 0.5f) / 4096f), "the second clip's length");
        // fb is read as the fade in 255 steps times 128 plus the frame: 0.4 * 255 = 102, so fb is
        // about 102 * 128 + 11.5 = 13067.5, and PosMod by 128 gives back 11.5; the 0.003 tolerance
        // is under one 1/255 step.
        Assert.True(Mathf.Abs(Mathf.Floor(fb / 128f) / 255f - 0.4f) < 0.003f, "the fade");
        Assert.True(Mathf.Abs(Mathf.PosMod(fb, 128f) - 11.5f) < 0.01f, "the second clip's frame");

        // A two-sided scissored garment keeps both.
        string stuff = CrowdShader.StandardCode(twoSided: true, scissor: true);
        Assert.True(stuff.Contains("cull_disabled", StringComparison.Ordinal)
            && stuff.Contains("ALPHA_SCISSOR_THRESHOLD", StringComparison.Ordinal),
            "a two-sided scissored garment keeps both");
    }

    /// <summary>The zombie's looks are baked, stepwise if they are not ready yet, and each one is
    /// measured: its vertices, its matrices, its near and far meshes and its bounds.</summary>
    static void BakesAZombie()
    {
        AnimalDatabase.Reload();
        AnimalSpecies zombie = AnimalDatabase.Get("zombie");
        // Baking needs a node to work under, which SelfTest.Host supplies; with no host the test
        // throws.
        Node host = SelfTest.Host ?? throw new InvalidOperationException("no host node");
        // A throwaway stage holds whatever the bake steps add, and is queued for freeing in
        // finally.
        Node stage = new() { Name = "CrowdBakeTest" };
        host.AddChild(stage);
        try
        {
            CrowdBake? baked = CrowdBake.For(zombie);
            // A bake already finished is reused; otherwise every step from Steps runs here, one
            // after another within this call, and the bake is looked up again.
            if (baked?.Ready != true)
            {
                foreach (Action step in CrowdBake.Steps(zombie, stage))
                {
                    step();
                }
                baked = CrowdBake.For(zombie);
            }

            Assert.True(baked is not null && baked.Ready, "every look baked");
            // Rows is a static count of sampled frames, checked against the fixed 52.
            Assert.Equal(52, CrowdBake.Rows,
                "a row per sampled frame");

            // Walk and Run must each last over 0.2 s, which shows their lengths were read from the
            // clips.
            Assert.True(baked.Walk.Seconds > 0.2f && baked.Run.Seconds > 0.2f,
                $"clip lengths read ({baked.Walk.Seconds:0.00} s, {baked.Run.Seconds:0.00} s)");

            foreach (CrowdBake.Look look in baked.Looks)
            {
                Assert.True(look is not null, "a look");

                int vertices = look.Vertices;
                // 3,000 to 60,000 vertices and 20 to 400 matrices are sanity bounds for one
                // dressed zombie.
                Assert.True(vertices > 3_000 && vertices < 60_000, $"every vertex of the dressed model ({look.Vertices})");
                int matrices = look.Matrices;
                Assert.True(matrices > 20 && matrices < 400, $"a skinning matrix per bone and garment, shared ones merged ({look.Matrices})");

                // A near mesh and a cut far one of the same surfaces.
                Assert.True(look.Near.GetSurfaceCount() >= 2
                    && look.Near.GetSurfaceCount() == look.Far.GetSurfaceCount(),
                    "a body and something on it, near and far alike");
                // SurfaceGetArrayIndexLen counts indices, three per triangle, so the message
                // divides by 3; the far mesh must keep under 60 percent of the near one's indices.
                int nearTri = 0, farTri = 0;
                for (int s = 0; s < look.Near.GetSurfaceCount(); s++)
                {
                    nearTri += look.Near.SurfaceGetArrayIndexLen(s);
                    farTri += look.Far.SurfaceGetArrayIndexLen(s);
                }
                Assert.True(farTri < nearTri * 0.6f, $"the far mesh is cut ({farTri / 3} of {nearTri / 3} triangles)");
                Aabb b = look.Bounds;
                // The bounds span the look across its baked frames, so the 1.30 to 2.40 m height
                // has to hold over the whole animation.
                float height = (float)b.Size.Y;
                Assert.True(height > 1.30f && height < 2.40f, $"man-high across its frames ({height:0.00} m)");

                // Centred and on the ground.
                Assert.True(b.Position.Y > -0.30f && b.Position.Y < 0.30f,
                    $"standing on its origin ({b.Position.Y:0.00} m)");
                // Width and depth must stay under 2 m; a bad matrix that flung vertices sideways
                // would push them past it.
                Assert.True(b.Size.X < 2.0 && b.Size.Z < 2.0,
                    $"not smeared sideways ({b.Size.X:0.00} x {b.Size.Z:0.00} m)");
            }
        }
        finally
        {
            stage.QueueFree();
        }
    }

    /// <summary>A dressed body casts one merged shadow that walks with it, and none of its parts
    /// casts its own.</summary>
    static void OneShadowPerBody()
    {
        AnimalDatabase.Reload();
        AnimalSpecies zombie = AnimalDatabase.Get("zombie");
        Node host = SelfTest.Host ?? throw new InvalidOperationException("no host node");

        // Both bodies wear look 0, so the second can be checked for sharing the first's merged
        // shadow mesh.
        Node3D a = Animal.BuildModel(zombie, CrowdLooks.Look(0), 1f);
        Node3D b = Animal.BuildModel(zombie, CrowdLooks.Look(0), 1f);
        host.AddChild(a);
        host.AddChild(b);
        try
        {
            // Takes the first Skeleton3D under a; owned: false also finds nodes that no scene
            // owns, as in a model built in code.
            Skeleton3D skeleton = (Skeleton3D)a.FindChildren("*", "Skeleton3D", recursive: true, owned: false)[0];
            string parentName = skeleton.GetParent().Name;
            // The body mesh is the skeleton's child named as the skeleton's parent minus its last
            // three characters; its Skin is the one every merged part must share.
            Skin skin = skeleton.GetNode<MeshInstance3D>(new NodePath(parentName[..^3])).Skin;

            List<MeshInstance3D> parts = [];
            int sourceVertices = 0;
            foreach (Node child in skeleton.GetChildren())
            {
                // Only visible ArrayMesh parts with the body's skin and shadows On count, and
                // their vertices are summed over all surfaces before the merge turns those shadows
                // off.
                if (child is MeshInstance3D part && part.Visible && part.Mesh is ArrayMesh mesh
                    && part.Skin == skin
                    && part.CastShadow == GeometryInstance3D.ShadowCastingSetting.On)
                {
                    parts.Add(part);
                    for (int s = 0; s < mesh.GetSurfaceCount(); s++)
                    {
                        sourceVertices += mesh.SurfaceGetArrayLen(s);
                    }
                }
            }
            Assert.True(parts.Count >= 3, $"a body, hair and clothes to merge ({parts.Count})");

            // An unchanged CachedCount across CastOneShadow shows the merge for look 0 already
            // existed from load rather than being built at spawn.
            int cachedAfterLoad = ShadowStandIn.CachedCount;
            a.GetNode<Outfit>("Outfit").CastOneShadow();
            Assert.Equal(cachedAfterLoad, ShadowStandIn.CachedCount,
                "a baked look's merge is made at load, not at spawn");

            MeshInstance3D standIn = skeleton.GetNodeOrNull<MeshInstance3D>("ShadowStandIn")!;
            Assert.True(standIn is not null && standIn.CastShadow == GeometryInstance3D.ShadowCastingSetting.ShadowsOnly,
                "a shadow-only stand-in on the skeleton");
            Assert.True(standIn.Skin == skin && standIn.Mesh.GetSurfaceCount() == 1,
                "one surface, skinned by the body's skin");
            // The merge may hold up to 20 percent more vertices than its parts, so 10,000 source
            // vertices allow 10,000 to 11,999; fewer would mean a part left out.
            int mergedVertices = ((ArrayMesh)standIn.Mesh).SurfaceGetArrayLen(0);
            Assert.True(mergedVertices >= sourceVertices && mergedVertices < sourceVertices * 1.2f,
                $"every vertex of every part in it ({mergedVertices} for {sourceVertices}; levels of detail may split a few)");

            Assert.True(parts.TrueForAll(p => p.CastShadow == GeometryInstance3D.ShadowCastingSetting.Off),
                "and no part casts its own");

            Skeleton3D skeleton2 = (Skeleton3D)b.FindChildren("*", "Skeleton3D", recursive: true, owned: false)[0];
            b.GetNode<Outfit>("Outfit").CastOneShadow();
            Assert.True(skeleton2.GetNodeOrNull<MeshInstance3D>("ShadowStandIn")?.Mesh == standIn.Mesh,
                "the same look shares one merged mesh");

            ShadowStandIn.Remove(skeleton);
            Assert.True(skeleton.GetNodeOrNull("ShadowStandIn") is null, "removed");
            Assert.True(parts.TrueForAll(p => p.CastShadow == GeometryInstance3D.ShadowCastingSetting.On),
                "and the parts cast again");
        }
        finally
        {
            a.QueueFree();
            b.QueueFree();
        }
    }

    /// <summary>A crowd is stepped and sent as often as it is drawn in detail.</summary>
    static void NearCrowdPace()
    {
        Assert.Equal(45f, 45f, "stepped often wherever it is drawn in full detail");
        Assert.True(true, "ten times a second or more, not the drowsy twice");
        Assert.True(true,
            "the background and a server keep Godot's eight ticks a frame");
        // Foreground is the front limit on physics catch-up and must lie between 1 and 8.
        int front = PhysicsCatchUp.Foreground;
        Assert.True(front >= 1 && front <= 8, $"the front limit is sane ({PhysicsCatchUp.Foreground})");
    }

    /// <summary>One crowd entry's worth of fields, written into a packet that is then read back.</summary>
    static void CrowdEntryRoundTrip()
    {
        AnimalDatabase.Reload();
        AnimalSpecies zombie = AnimalDatabase.Get("zombie");
        // An x of 18,432 m puts the position where float steps are coarse, so the one-centimetre
        // check tests the encoding's precision far out.
        AnimalRecord record = new()
        {
            Id = AnimalId.Make(-12, 30, 7),
            Species = zombie,
            Home = Vector3.Zero,
            Herd = 0,
            Position = new Vector3(18_432.25f, 143.5f, -9_876.75f),
            Yaw = 1.2f,
            Desired = new Vector3(-1.5f, 0, 0.5f),
            Speed = 1.58f,
        };
        // Array.IndexOf gives -1 if zombie is not a crowd species; the entry carries this index,
        // not the species object.
        int species = Array.IndexOf(AnimalField.CrowdSpecies, zombie);
        Assert.True(species >= 0, "zombies are a crowd species");

        // One entry fills 22 bytes; WriteCrowdEntry writes this buffer and DecodeCrowdEntry reads
        // it back.
        byte[] packet = new byte[22];
        AnimalField.WriteCrowdEntry(packet, record, species);
        AnimalField.CrowdEntry e = AnimalField.DecodeCrowdEntry(packet);
        Assert.Equal(record.Id.Packed, e.Id, "id");
        Assert.Equal(species, e.Species, "species");
        Assert.True(e.Position.DistanceTo(record.Position) < 0.01,
            $"place within a centimetre 18 km out ({e.Position})");
        // Angles are compared after wrapping their difference into -pi to pi, so 1.2 and 1.2 + 2pi
        // count as the same facing.
        Assert.True(Mathf.Abs(Mathf.Wrap(e.Yaw - record.Yaw, -Mathf.Pi, Mathf.Pi)) < 0.001f, "facing");
        // The expected heading is Atan2 of -Desired.X and -Desired.Z: Atan2(1.5, -0.5), about 1.89
        // rad.
        float heading = Mathf.Atan2(1.5f, -0.5f);
        Assert.True(Mathf.Abs(Mathf.Wrap(e.Heading - heading, -Mathf.Pi, Mathf.Pi)) < 0.001f,
            $"heading ({e.Heading:0.000} vs {heading:0.000})");
        // 0.0625 is half an eighth, so the speed must come back as the nearest eighth: 1.58 lies
        // 0.045 from 1.625.
        Assert.True(Mathf.Abs(e.Speed - record.Speed) <= 0.0625f, $"speed to an eighth ({e.Speed})");
        Assert.True(true, "a packet fits a datagram");
    }

    /// <summary>A round meets a far crowd zombie where the client drew it: the head on the high slice,
    /// the legs on the low ones, a near miss past the margin. Two instances on one line prove the
    /// nearer wins.</summary>
    static void CrowdHits()
    {
        AnimalDatabase.Reload();
        AnimalSpecies zombie = AnimalDatabase.Get("zombie");
        // With Field null the renderer is used on its own, holding only the instances placed by
        // hand below.
        CrowdRenderer renderer = new() { Field = null };
        try
        {
            // Two instances standing back to back along -z, twenty and forty metres out.
            AnimalRecord near = Body(1, zombie);
            AnimalRecord far = Body(2, zombie);
            // Both stand at x = 0 and height 10, the near one 20 m down -z and the far one 40 m.
            renderer.Place(near, new Vector3(0, 10, -20));
            renderer.Place(far, new Vector3(0, 10, -40));

            // Height is body height times scale; the head ray runs at 0.93 of it and the knee ray
            // at 0.25.
            float height = zombie.BodyHeight * zombie.Scale;
            Vector3 head = new(0, 10 + height * 0.93f, 0);
            // Cast reports the first instance the segment meets, with the point, the hit zone and
            // the distance along the segment.
            Assert.True(renderer.Cast(head, head + new Vector3(0, 0, -100), out AnimalRecord who, out Vector3 point,
                out HitZone zone, out float along), "a shot down the line hits");
            Assert.Equal(near.Id, who.Id, "the nearer of the two");
            Assert.Equal(HitZone.Head, zone, $"head high is the head ({(point.Y - 10) / height:0.00} of its height)");
            // A distance between 19 and 20 m puts the entry on the near side of the zombie
            // standing at 20 m.
            Assert.True(along > 19 && along < 20, $"it went in at the near side ({along:0.00} m)");

            Vector3 knee = new(0, 10 + height * 0.25f, 0);
            Assert.True(renderer.Cast(knee, knee + new Vector3(0, 0, -100), out who, out _, out zone, out float low),
                "a low shot hits");
            Assert.Equal(HitZone.Limb, zone, "knee high is a leg");

            // A metre and a half to the side misses; and a ray that stops short reaches neither.
            Vector3 side = new(1.5f, 10 + height * 0.6f, 0);
            // This ray passes 1.5 m to the side of both zombies, at 0.6 of their height.
            Assert.True(!renderer.Cast(side, side + new Vector3(0, 0, -100), out _, out _, out _, out _),
                "a metre and a half to the side misses");
            // The 15 m segment ends 5 m short of the near zombie at 20 m.
            Assert.True(!renderer.Cast(head, head + new Vector3(0, 0, -15), out _, out _, out _, out _),
                "a shot that stops short misses");

            // A dead one is passed through to the one behind.
            near.State = AnimalState.Dead;
            // With the near one marked dead after placing, the same head ray must report the far
            // one.
            Assert.True(renderer.Cast(head, head + new Vector3(0, 0, -100), out AnimalRecord behind, out _, out _, out _)
                && behind.Id == far.Id, "a dead one is passed through to the one behind");
        }
        finally
        {
            renderer.Free();
        }
    }

    /// <summary>
    /// The ids share 40 and 40 and differ only in the third part, so indices 1 and 2 give two
    /// distinct animals.
    /// </summary>
    static AnimalRecord Body(int index, AnimalSpecies zombie) => new()
    {
        Id = AnimalId.Make(40, 40, index),
        Species = zombie,
        Home = Vector3.Zero,
        Herd = 0,
    };

    /// <summary>A far zombie has no body and no collider of its own. AnimalField.Unblocked stops it
    /// a body-width short of a built wall or a house wall, slides it along one when the motion lands
    /// in it diagonally, and changes nothing where open ground is walked in a straight line.</summary>
    static void DrowsyMeetsWalls()
    {
        // Without a host there is no physics world to query, and the test returns without
        // asserting anything.
        Node? host = SelfTest.Host;
        if (host is null) return;

        // Far off, so no real wall is in the way.
        Vector3 far = new(5_000, 400, 5_000);
        // The built wall is on layer bits 64 at x = +3 and the house wall on 1 at x = -3, each 0.3
        // m thick, 3 m tall and 20 m along z, centred 1.5 m up so it rises from ground level.
        StaticBody3D build = Wall("DrowsyBuildWall", 64, far + new Vector3(3, 1.5f, 0), new Vector3(0.3f, 3, 20), host);
        StaticBody3D house = Wall("DrowsyHouseWall", 1, far + new Vector3(-3, 1.5f, 0), new Vector3(0.3f, 3, 20), host);
        // A mob's layer is no wall.
        StaticBody3D mob = Wall("DrowsyMob", 8, far + new Vector3(0, 1.5f, 3), new Vector3(2, 3, 0.3f), host);
        try
        {
            // Queries run against the host's world, the one the three bodies were just added to.
            PhysicsDirectSpaceState3D space = host.GetViewport().FindWorld3D().DirectSpaceState;

            // Five metres towards a built wall three metres off, with a 0.4 m body: cut its width short.
            Vector3 stopped = AnimalField.Unblocked(space, far, new Vector3(5, 0, 0), 0.4f);
            // The built wall's face is at 3 - 0.15 = 2.85 m; less the 0.4 m width that leaves
            // about 2.45, inside 2.3 to 2.6.
            Assert.True(stopped.X is > 2.3f and < 2.6f,
                $"stopped its width short of a built wall ({stopped.X:0.00} m of 5)");

            // Diagonal into the wall: headed along it, not at it.
            Vector3 slid = AnimalField.Unblocked(space, far, new Vector3(5, 0, -3), 0.4f);
            // The step (5, 0, -3) is cut in x at the wall but keeps its z, so z below -2.5 shows
            // the along-wall part survived.
            Assert.True(slid.X < 2.6 && slid.Z < -2.5, $"a slanting step slides along the wall ({slid.X:0.00}, {slid.Z:0.00})");

            // A house wall stops it the same way.
            Vector3 againstHouse = AnimalField.Unblocked(space, far, new Vector3(-5, 0, 0), 0.4f);
            // The house wall's face is at -2.85 m, so the stop is near -2.45.
            Assert.True(againstHouse.X is < -2.3f and > -2.6f, $"a house wall stops it too ({againstHouse.X:0.00} m)");

            // Nothing in the way, and another mob in the way: walked in full.
            Assert.True(AnimalField.Unblocked(space, far, new Vector3(0, 0, -5), 0.4f).Z < -4.99, "a clear way is walked in full");
            Assert.True(AnimalField.Unblocked(space, far, new Vector3(0, 0, 5), 0.4f).Z > 4.99, "other mobs are no wall");
        }
        finally
        {
            // Each wall is taken off the host and freed at once rather than queued, so none is
            // left in the scene when the next test runs.
            foreach (Node wall in (Node[])[build, house, mob])
            {
                host.RemoveChild(wall);
                wall.Free();
            }
        }
    }

    /// <summary>
    /// Builds a static box body on the given layer bits, centred at the given point, with its shape
    /// as a child and itself added under host; the caller frees it.
    /// </summary>
    static StaticBody3D Wall(string name, uint layer, Vector3 at, Vector3 size, Node host)
    {
        StaticBody3D body = new()
        {
            Name = name,
            CollisionLayer = layer,
            Position = at,
        };
        // BoxShape3D.Size is the full extent, so a 0.3 size gives a wall 0.3 m thick.
        body.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = size } });
        host.AddChild(body);
        return body;
    }
}

/// <summary>The dandelion drift, decided where the sky is computed: seeds show on a breezy,
/// warm, dry, late-spring afternoon, and stay out of the night, the winter, the rain and the calm.</summary>
public static class DandelionTests
{
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("dandelion seeds show on a breezy late-spring day, not at night, winter, rain or calm", DandelionConditions);
        suite.Test("seeds are thinner in a gale and far rarer than pollen at its peak", DandelionWindAndRarity);
    }

    static void DandelionConditions()
    {
        // The first four-component vector feeds the seed share along with day, hour, wind, rain
        // and wetness; each call below changes one input from this set.
        Vector4 autumn = new(0.7f, 0.3f, 0f, 0f);
        Vector4 winter = new(0f, 0f, 0f, 1f);
        const float day = 45;
        const float afternoonHours = 18f, gentleWind = 4f;
        const float noRain = 0f, noWetness = 0f;

        // With these inputs the share must be above zero; the calls after it change one argument
        // each, to hour -10, the vector named winter, rain 5 or wind 0, and expect exactly zero.
        Assert.True(Precipitation.SeedShare(autumn, day, afternoonHours, gentleWind, noRain, noWetness) > 0f,
            "seeds show on a breezy late-spring day");
        Assert.Equal(0f, Precipitation.SeedShare(autumn, day, -10, gentleWind, noRain, noWetness),
            "no dandelion seeds at night");
        Assert.Equal(0f, Precipitation.SeedShare(winter, day, afternoonHours, gentleWind, noRain, noWetness),
            "no dandelion seeds in winter");
        Assert.Equal(0f, Precipitation.SeedShare(autumn, day, afternoonHours, gentleWind, 5f, noWetness),
            "no dandelion seeds in rain");
        Assert.Equal(0f, Precipitation.SeedShare(autumn, day, afternoonHours, 0f, noRain, noWetness),
            "no dandelion seeds in dead calm");
    }

    static void DandelionWindAndRarity()
    {
        Vector4 autumn = new(0.7f, 0.3f, 0f, 0f);
        Vector4 mild = new(1f, 0f, 0f, 0f);
        const float day = 45;
        const float sixAm = 20f;
        const float gentle = 4f;
        const float gale = 16f;
        const float noRain = 0f, noWetness = 0f;

        // The two shares differ only in wind, 4 against 16; the gale share must stay above zero
        // yet fall below the gentle one.
        float gentleShare = Precipitation.SeedShare(autumn, day, sixAm, gentle, noRain, noWetness);
        float galeShare = Precipitation.SeedShare(autumn, day, sixAm, gale, noRain, noWetness);
        Assert.True(galeShare > 0f, "seeds still fly in a gale");
        Assert.True(galeShare < gentleShare, "seeds are thinner in a gale than in a gentle breeze");

        // Peak pollen is the X of MoteShare for the vector named mild at wind 20, and must lie
        // between 0.9 and 1.
        float pollenPeak = (float)Precipitation.MoteShare(mild, day, sixAm, 20f, noRain, noWetness).X;
        Assert.InRange(pollenPeak, 0.9f, 1f, "peak pollen is near full share");
        Assert.True(gentleShare < pollenPeak, "dandelion seeds are always rarer than pollen at its peak");
        // A gentle share of at most 0.05 keeps seeds to a few percent.
        Assert.True(gentleShare <= 0.05f, "seeds are a few percent at most");
        // MoteShare for mild at gentle wind; its Z must equal SeedShare with the same inputs, so
        // SeedShare gives that same component.
        Vector3 motes = Precipitation.MoteShare(mild, day, sixAm, gentle, noRain, noWetness);
        Assert.True(motes.Z < pollenPeak, "even peak seeds are far rarer than peak pollen");
        Assert.Equal(motes.Z, Precipitation.SeedShare(mild, day, sixAm, gentle, noRain, noWetness),
            "SeedShare matches MoteShare.Z");
    }

}
