using Godot;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.Audio;
using Zalteno.Core.World;
using Zalteno.Core.World.Foliage;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Things move through bushes: <c>Zalteno.Core.World.Foliage.BushRustle</c> and the layer the reach
/// areas hang on.
/// </summary>
public static partial class RustleTests
{

    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("a round through a bush is its own impact kind, appended to the wire numbers and heard as leaves", ImpactKindIsAppended);
        suite.Test("the reach areas sit on a layer of their own that no body, bullet mask or walker uses", LayerIsPrivate);
        suite.Test("a ray finds a bush's area only when it asks for areas, and goes on past it to a log", RayFindsAreasInOrder);
        suite.Test("pokes fill, share and reuse slots, and die away", PokesAgeOut);
        suite.Test("a dedicated server shakes nothing", HeadlessIsMuted);
        suite.Test("something moving inside a bush shakes it; something standing still does not", WalkersShakeBushes);
        suite.Test("berry bushes sway in the wind with the leaf mound and berries tied to the bush root", BerryBushesSwayInWind);
        suite.Test("ferns, flowers and mushrooms are given the player's foot to bend from; bushes are not", SmallPlantsBendToTheFoot);
        suite.Test("saplings sit on their own physics layer so vehicles pass over them while players can still chop them", SaplingsSeparateLayerFromVehicles);
        suite.Test("driving over saplings bends them along travel direction and springs them back upright", SaplingsBendUnderVehiclesAndSpringBack);
        suite.Test("bushes lean away from vehicles, fallen logs and counter object centres", BushesLeanAwayFromCounterObjectCenter);
        suite.Test("bush bend filters big dropped items and keeps nearest slots within range", BushBendFiltersBigItemsAndCapsSlots);
        suite.Test("bushes cull backfaces while thin cards stay double-sided", BushesCullBackFaces);
    }

    /// <summary>
    /// The smaller plants are handed the player's foot and bend in the shader; a bush is
    /// shaken by <c>BushRustle</c> instead.
    /// </summary>
    private static void SmallPlantsBendToTheFoot()
    {
        Vector3 foot = new(4, 2, -3);
        PropMaterial.SetPlayer(foot, 1.5f);
        try
        {
            // Every small plant is handed the foot: ferns, flowers and mushrooms.
            foreach (int mesh in new[] { 13 /* fern */, 3 /* flower */, 15 /* cap */ })
            {
                var mat = (ShaderMaterial)PropMaterial.MaterialOf(mesh);
                // The test expects 0.8 here even though SetPlayer was given 1.5.
                SelfTest.Assert.Equal(0.8f, (float)mat.GetShaderParameter("player_radius"), $"mesh {mesh} feels a step");
                SelfTest.Assert.Equal(foot, (Vector3)mat.GetShaderParameter("player_pos"), $"mesh {mesh} knows where the foot is");
            }

            // A bush is not bent by the shader: the uniform is absent or left at zero.
            var bush = (ShaderMaterial)PropMaterial.MaterialOf(0);
            // A missing uniform reads back as Nil, so Nil is accepted as well as zero.
            SelfTest.Assert.True(
                bush.GetShaderParameter("player_radius").VariantType == Variant.Type.Nil ||
                (float)bush.GetShaderParameter("player_radius") == 0f,
                "a bush is shaken by BushRustle, not bent by the shader");

            // A radius of 0 means there is no player, so the shader applies no foot bend.
            PropMaterial.SetPlayer(foot, 0); // no player, no bend
            SelfTest.Assert.Equal(0f, (float)((ShaderMaterial)PropMaterial.MaterialOf(13)).GetShaderParameter("player_radius"),
                "no foot, no bend");
        }
        finally { PropMaterial.SetPlayer(Vector3.Zero, 0f); }
    }

    /// <summary>
    /// Impact kinds travel between peers as numbers, so the foliage kind is appended and
    /// the kinds before it keep theirs.
    /// </summary>
    private static void ImpactKindIsAppended()
    {
        // Impact kinds cross the wire as plain numbers, so renumbering an existing kind would make
        // an older peer read a different impact.
        SelfTest.Assert.Equal((int)GunFx.Impact.Water, 7, "water kept its number"); // history, not a choice
        SelfTest.Assert.Equal((int)GunFx.Impact.Foliage, 8, "foliage is appended after water");
        // Checks that the number 8 maps back to a defined kind, so a peer decoding 8 gets Foliage
        // rather than an undefined enum value.
        SelfTest.Assert.True(System.Enum.IsDefined(typeof(GunFx.Impact), 8),
            "a peer reads the number back as an impact");
        SelfTest.Assert.Equal(SfxCue.FoliageBrush, Zalteno.Core.Audio.Sfx.ImpactCue(GunFx.Impact.Foliage),
            "it sounds like leaves, not like a wall");
    }

    /// <summary>The reach areas' bit is a single layer that neither the bullet mask nor any
    /// other layer uses.</summary>
    private static void LayerIsPrivate()
    {
        const uint foliage = 131072u;
        // PopCount of 1 means the constant is exactly one layer bit, not a mask of several.
        SelfTest.Assert.Equal(1, System.Numerics.BitOperations.PopCount(foliage), "one layer"); // one layer, not a set
        // The plain bullet mask must not contain the bit; only CastBullet adds it for its first
        // pass.
        SelfTest.Assert.Equal(0u, 8424897u & foliage,
            "the bullet mask alone never sees them: CastBullet adds the layer, and passes through");
        // ...and no other layer shares its bit.
        uint bodies = 13238239u;
        SelfTest.Assert.Equal(0u, foliage & bodies, "no other layer is this one");
    }

    /// <summary>
    /// <b>A bullet meets a bush first.</b> A ray that does not ask for areas goes through both
    /// the bush and the log behind it; one that does finds the bush's area, and once that is
    /// excluded, the log. It needs the SceneTree, so it sits out where there is none.
    /// </summary>
    private static void RayFindsAreasInOrder()
    {
        // Without a SceneTree host there is nowhere to add the bodies, so the test returns without
        // asserting.
        var host = SelfTest.Host; if (host == null) { return; }
        var bush = new FoliageHitbox { Name = "RustleTestBush", Reach = 0.5f, Position = new Vector3(1200, .5f, 0) };
        bush.AddChild(new CollisionShape3D { Shape = new CylinderShape3D { Radius = 0.5f, Height = 1f } });
        var log = new FoliageHitbox { Name = "RustleTestLog", Solid = true, Reach = 0.3f, Position = new Vector3(1200, .5f, -4) };
        log.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new Vector3(0.6f, 0.6f, 3) } });
        try
        {
            host.AddChild(bush);
            host.AddChild(log);
            var from = new Vector3(1200, .5f, 5);
            var to = new Vector3(1200, .5f, -10);
            // 8424897 | 131072 = 8555969: the plain bullet mask plus the reach areas' bit.
            uint mask = 8555969u; // the bullet mask with the reach areas' bit

            // A ray that does not ask for areas never meets a reach area...
            SelfTest.Assert.False((bool)Rays.Cast(null, from, to, mask, new Rid(), false),
                "a ray that does not ask for areas goes through both");
            // ...and asking for areas with the plain bullet mask finds nothing either.
            SelfTest.Assert.False((bool)Rays.Cast(null, from, to, 8424897u, new Rid(), true),
                "the plain bullet mask never saw them");

            // A round asks: the bush's shell, not the log behind it.
            var hit = Rays.Cast(null, from, to, mask, new Rid(), true);
            // The bush cylinder has radius 0.5 at z = 0, so a ray coming from z = 5 toward -Z
            // meets it at z = 0.5.
            SelfTest.Assert.True(hit.Collided, "the ray finds the bush's area");
            var first = hit.Collider as FoliageHitbox;
            SelfTest.Assert.True(first != null && !first.Solid, "it is the bush, not the log behind it");
            SelfTest.Assert.Near(0.5, hit.Position.Z, 0.05f, "at its near face");

            // Pass two excludes the bush: this time the log stops the round.
            var exclude = new Godot.Collections.Array<Rid> { hit.Rid };
            // The same ray cast again with the bush's Rid excluded, so only what lies behind the
            // bush can be hit.
            var second = Rays.Cast(null, from, to, mask, exclude, true);
            var beyond = second.Collider as FoliageHitbox;
            SelfTest.Assert.True(beyond != null && beyond.Solid, "past the leaves, the log stops it");
            // The log box is centred at z = -4 with depth 3, spanning -5.5 to -2.5, so its near
            // face is at -2.5.
            SelfTest.Assert.Near(-2.5, second.Position.Z, 0.05f, "at the log's near face");
        }
        finally
        {
            bush.CollisionLayer = 0; log.CollisionLayer = 0;
            host.RemoveChild(bush); host.RemoveChild(log);
            bush.Free(); log.Free();
        }
    }

    /// <summary>
    /// Pokes near an existing one reuse its slot, no more than twelve are kept, and all of them
    /// expire as Step advances time.
    /// </summary>
    private static void PokesAgeOut()
    {
        bool was = BushRustle.AllowHeadless;
        // Forcing AllowHeadless lets pokes be recorded on a run with no renderer; the old value is
        // restored in finally.
        BushRustle.AllowHeadless = true; // there is no renderer in the headless tally either
        BushRustle.Clear();
        try
        {
            // Clear first so pokes left by earlier tests do not count toward Live.
            SelfTest.Assert.Equal(0, BushRustle.Live, "none to begin with");
            BushRustle.Poke(new Vector3(0, 1, 0), Vector3.Forward, 1f, 1.2f);
            BushRustle.Poke(new Vector3(10, 1, 0), Vector3.Forward, 1f, 1.2f);
            SelfTest.Assert.Equal(2, BushRustle.Live, "two places, two pokes");
            // A poke 0.1 m from the first is counted in that first slot, so Live stays at 2.
            BushRustle.Poke(new Vector3(0.1f, 1, 0), Vector3.Back, 1f, 1.2f);
            SelfTest.Assert.Equal(2, BushRustle.Live, "the same blow felt again takes its own slot, not another");

            // The shader reads twelve; past that no more are kept.
            for (int i = 0; i < 40; i++) { BushRustle.Poke(new Vector3(20 + i * 5, 1, 0), Vector3.Right, 1f, 1.2f); }
            // 2 earlier pokes plus 40 new ones, each 5 m apart, make 42 requests, but only 12 are
            // kept.
            SelfTest.Assert.Equal(12, BushRustle.Live, "no more than the shader can read");

            BushRustle.Step(0.5f);
            SelfTest.Assert.Equal(12, BushRustle.Live, "still moving half a second on");
            // 0.5 s + 1.2 s makes 1.7 s in all, and by then every poke has died away.
            BushRustle.Step(1.2f);
            SelfTest.Assert.Equal(0, BushRustle.Live, "and still after a second and a bit");
        }
        finally { BushRustle.Clear(); BushRustle.AllowHeadless = was; }
    }

    /// <summary>
    /// <b>No renderer, no shaking.</b> On a headless host a poke or a burst must leave no
    /// record at all.
    /// </summary>
    private static void HeadlessIsMuted()
    {
        // Muting can only be checked on a headless launch, so on other hosts the test returns
        // early.
        if (!Zalteno.Core.App.LaunchOptions.Headless) { return; }
        bool was = BushRustle.AllowHeadless;
        // With AllowHeadless false, neither Poke nor Burst may leave a record.
        BushRustle.AllowHeadless = false; // the server's own setting
        BushRustle.Clear();
        BushRustle.Poke(new Vector3(0, 1, 0), Vector3.Forward, 1f, 1.2f);
        BushRustle.Burst(new Vector3(0, 1, 0), Vector3.Forward, 1f, 0.6f, true, 1.2f);
        SelfTest.Assert.Equal(0, BushRustle.Live, "no renderer, nothing to shake");
        BushRustle.AllowHeadless = was;
    }

    /// <summary>
    /// Something that moves inside a bush shakes it; standing still, or moving once out of
    /// the bush, does not.
    /// </summary>
    private static void WalkersShakeBushes()
    {
        var host = SelfTest.Host; if (host == null) { return; }
        bool was = BushRustle.AllowHeadless;
        BushRustle.AllowHeadless = true; // there is no renderer in the headless tally either
        BushRustle.Clear();
        var bush = new FoliageHitbox { Name = "RustleTestWalkIn", Reach = 0.6f, Position = new Vector3(1300, .5f, 0) };
        bush.AddChild(new CollisionShape3D { Shape = new CylinderShape3D { Radius = 0.6f, Height = 1f } });
        var walker = new Node3D { Name = "RustleTestWalker", Position = new Vector3(1300, 0, 0) };
        try
        {
            host.AddChild(bush); host.AddChild(walker);
            BushRustle.Entered(bush, walker);
            // This first step follows Entered with no movement, so it must not start a rustle.
            BushRustle.Step(0.1f);
            SelfTest.Assert.Equal(0, BushRustle.Live, "standing in a bush moves nothing");

            // 0.4 m covered in a 0.1 s step is 4 m/s, which is enough to shake the bush.
            walker.Position += new Vector3(0.4f, 0, 0); // 0.4 m over the tenth of a second
            BushRustle.Step(0.1f);
            SelfTest.Assert.Equal(1, BushRustle.Live, "four metres a second does");

            // After Left, the walker is no longer tracked, so its next 0.4 m move must add
            // nothing.
            BushRustle.Left(bush, walker);
            walker.Position += new Vector3(0.4f, 0, 0);
            // 1.2 s also outlives the rustle started at 4 m/s, so Live is expected to fall to
            // zero.
            BushRustle.Step(1.2f); // long enough for the first rustle to die too
            SelfTest.Assert.Equal(0, BushRustle.Live, "out of the bush it is nobody's business, and the first rustle has died");
        }
        finally
        {
            BushRustle.Clear();
            host.RemoveChild(bush); host.RemoveChild(walker);
            bush.Free(); walker.Free();
            BushRustle.AllowHeadless = was;
        }
    }

    /// <summary>
    /// The berry bush shader sways with the shared wind include, and the leaf mound and every
    /// berry share one bush root so the bush sways as one.
    /// </summary>
    private static void BerryBushesSwayInWind()
    {
        var shader = ResourceLoader.Load<Shader>("res://Assets/Shaders/Foliage/BerryBush.gdshader",
            null, ResourceLoader.CacheMode.Reuse);
        SelfTest.Assert.True(shader != null, "BerryBush.gdshader loaded");
        // The ?? "" makes a missing shader fail the Contains asserts with their messages instead
        // of throwing.
        string code = shader?.Code ?? "";
        SelfTest.Assert.True(code.Contains("Wind.gdshaderinc"), "BerryBush.gdshader includes Wind.gdshaderinc");
        SelfTest.Assert.True(code.Contains("wind_sway"), "BerryBush.gdshader calls wind_sway");
        SelfTest.Assert.True(code.Contains("bush_root"), "BerryBush.gdshader declares bush_root");

        var placement = new BerryPlacement(BerryId.From(3, 5), new Vector3(14, 2.5f, -22), 0.4f);
        var bush = BerryBushMesh.Create(placement);
        try
        {
            var leaves = bush.GetNodeOrNull<MeshInstance3D>("Leaves");
            SelfTest.Assert.True(leaves != null, "bush has Leaves mesh");
            Variant leavesRoot = leaves!.GetInstanceShaderParameter("bush_root");
            SelfTest.Assert.Equal(Variant.Type.Vector3, leavesRoot.VariantType, "bush_root is a world position");
            SelfTest.Assert.Equal(placement.Position, leavesRoot.AsVector3(), "Leaves bush_root matches the placement");

            // The bush is expected to have 18 berry children, named Berry0 to Berry17.
            for (int i = 0; i < 18; i++)
            {
                var berry = bush.GetNodeOrNull<MeshInstance3D>($"Berry{i}");
                SelfTest.Assert.True(berry != null, $"bush has Berry{i} mesh");
                // Every berry must carry the same bush_root Variant as the leaf mound, so all
                // parts sway about one point.
                SelfTest.Assert.Equal(leavesRoot, berry!.GetInstanceShaderParameter("bush_root"),
                    $"Berry{i} shares bush_root with Leaves");
            }
        }
        finally { bush.Free(); }
    }

    /// <summary>
    /// Saplings must not share the mature-tree physics layer, which vehicles treat as solid;
    /// they stay on the bullet mask and the any-tree mask so they can still be shot and chopped.
    /// </summary>
    private static void SaplingsSeparateLayerFromVehicles()
    {
        uint saplingLayer = 8388608u;
        // A single bit, so each AND test below concerns exactly one layer.
        SelfTest.Assert.Equal(1, System.Numerics.BitOperations.PopCount(saplingLayer), "sapling layer is a single bit");
        SelfTest.Assert.Equal(0u, saplingLayer & 128u, "saplings do not share the solid mature tree layer");
        SelfTest.Assert.Equal(0u, saplingLayer & 4194304u, "saplings do not share the deadwood vehicle-obstacle layer");
        SelfTest.Assert.Equal(0u, saplingLayer & 65536u, "saplings do not share the bush layer");
        // Each mask below is a vehicle query; a zero AND means the query never reports a sapling.
        SelfTest.Assert.Equal(0u, 5245633u & saplingLayer, "vehicle hulls pass over saplings instead of colliding");
        SelfTest.Assert.Equal(0u, 4195008u & saplingLayer, "car tyre obstacle sweeps do not treat saplings as solid logs");
        SelfTest.Assert.Equal(0u, 4195009u & saplingLayer, "car suspension does not climb onto saplings");
        // 8388736 = 8388608 + 128, so AnyTreeLayer covers both saplings and mature trees.
        SelfTest.Assert.True((8388736u & saplingLayer) != 0, "AnyTreeLayer includes saplings for player chopping and collision");
        SelfTest.Assert.True((8424897u & saplingLayer) != 0, "bullets still see saplings");

        var saplingPlacement = new TreePlacement(
            new TreeId(1, 2), new Vector3(10, 0, 10), 0, 0, 0.5f, (1f, 1f, 1f), 1f, 0);
        // Copying the record with Scale 1 gives a mature tree, so the two placements differ only
        // in id and scale.
        var treePlacement = saplingPlacement with { Id = new TreeId(1, 3), Scale = 1f };

        var trunk = TreeTrunk.Create(saplingPlacement);
        var matureTrunk = TreeTrunk.Create(treePlacement);
        try
        {
            // The placement's Scale of 0.5 puts it in the sapling stage, below the shader's 0.70
            // bend limit.
            SelfTest.Assert.Equal(TreeStage.Sapling, saplingPlacement.Stage, "scale 0.50 is a sapling");
            SelfTest.Assert.Equal(8388608u, trunk.CollisionLayer, "sapling trunk uses SaplingLayer");
            SelfTest.Assert.Equal(128u, matureTrunk.CollisionLayer, "mature trunk stays on TreeLayer");
        }
        finally { trunk.Free(); matureTrunk.Free(); }
    }

    /// <summary>
    /// A pressed sapling bows nearly flat, springs back upright once nothing presses it, and
    /// the bends share a fixed number of shader slots.
    /// </summary>
    private static void SaplingsBendUnderVehiclesAndSpringBack()
    {
        var treeShader = ResourceLoader.Load<Shader>("res://Assets/Shaders/Foliage/Tree.gdshader",
            null, ResourceLoader.CacheMode.Reuse);
        SelfTest.Assert.True(treeShader != null, "Tree.gdshader loaded");
        string code = treeShader?.Code ?? "";
        SelfTest.Assert.True(code.Contains("sapling_bend_count"), "Tree.gdshader declares sapling_bend_count");
        SelfTest.Assert.True(code.Contains("sapling_bend_map"), "Tree.gdshader declares sapling_bend_map");
        // Only trees scaled under 0.70 may bend under vehicles; mature trees stay rigid in the
        // shader.
        SelfTest.Assert.True(code.Contains("tree_scale < 0.70"), "Tree.gdshader limits vehicle bending to saplings");

        var trunk = new Transform3D(Basis.Identity, Vector3.Zero);
        var hullBase = new Vector3(0f, 1.3f, 0f);
        var hullSize = new Vector3(2.1f, 1.7f, 5.1f);
        var travel = new Vector3(0.2f, 0f, -0.5f);
        // dir is a ground-plane Vector2, so its Y holds world Z; travel toward -Z should give
        // dir.Y near -1.
        SelfTest.Assert.True(SaplingBend.TestVehicleOverlap(trunk, hullBase, hullSize, new Vector3(0, 0, -8), travel, 2.8f, Vector2.Zero,
            out var dir, out var angle), "car driving over sapling overlaps it");
        SelfTest.Assert.True(angle > 0.8f, $"sapling under hull gets near-full bend target ({angle:0.00})");
        SelfTest.Assert.True(dir.Y < -0.7f, $"sapling bends along vehicle travel direction -Z (dir={dir})");

        // With zero velocity there is no travel direction, so the prior direction (0, -1) passed
        // in must be kept.
        SelfTest.Assert.True(SaplingBend.TestVehicleOverlap(trunk, hullBase, hullSize, Vector3.Zero, travel, 2.8f, new Vector2(0, -1),
            out var parkedDir, out var parkedAngle), "parked vehicle over sapling keeps holding it down");
        SelfTest.Assert.True(parkedAngle > 0.8f && parkedDir.Y < -0.95f, "parked vehicle preserves prior bend direction");

        // A trunk 12 m up is far above the hull, so no bend is expected.
        SelfTest.Assert.False(SaplingBend.TestVehicleOverlap(
            new Transform3D(Basis.Identity, new Vector3(0, 12, 0)), hullBase, hullSize,
            new Vector3(0, 0, -20), travel, 2.8f, Vector2.Zero, out _, out _), "aircraft flying overhead does not bend saplings");

        bool was = SaplingBend.AllowHeadless;
        SaplingBend.AllowHeadless = true;
        SaplingBend.Clear();
        try
        {
            SelfTest.Assert.Equal(0, SaplingBend.Live, "starts with no active bent saplings");
            var id = new TreeId(7, 9);
            long key = id.Packed;
            // Ten presses of 0.02 s each are 0.2 s of pressing.
            for (int i = 0; i < 10; i++)
            {
                SaplingBend.Press(key, travel, new Vector2(0, -1), 1f, false);
                SaplingBend.Step(0.02f, null);
            }
            SelfTest.Assert.Equal(1, SaplingBend.Live, "pressed sapling occupies one slot");
            float flatAngle = SaplingBend.AngleOf(key);
            // 1.173 rad is about 67 degrees, the bow counted as nearly flat.
            SelfTest.Assert.True(flatAngle > 1.173f,
                $"sapling bows nearly flat under vehicle ({flatAngle:0.00} rad)");

            // Nothing presses it any more: four seconds on it stands upright again.
            for (int i = 0; i < 200; i++)
                SaplingBend.Step(0.02f, null);
            // 200 steps of 0.02 s are 4 s with nothing pressing it.
            SelfTest.Assert.Equal(0, SaplingBend.Live, "sapling springs back upright and frees its slot after the vehicle passes");
            SelfTest.Assert.Near(0f, SaplingBend.AngleOf(key), 0.001f, "retired sapling is upright");

            // More bends than shader slots: only as many as the shader reads stay live.
            for (int i = 0; i < 34; i++)
                SaplingBend.Press(new TreeId(i, 42).Packed, new Vector3(i * 5f, 0f, 0f), Vector2.Right, 1f, false);
            SaplingBend.Step(0.02f, null);
            // 34 saplings, 5 m apart, are pressed, but only 24 stay live.
            SelfTest.Assert.Equal(24, SaplingBend.Live, "active bent saplings never exceed shader slot count");
            var bark = (ShaderMaterial)TreeMaterial.BarkMaterial(0);
            var leaf = (ShaderMaterial)TreeMaterial.LeafMaterial(0);
            var log = (ShaderMaterial)TreeMaterial.LogMaterial(0);
            TreeMaterial.SetSaplingBends(null, 3);
            SelfTest.Assert.Near(3f, (float)bark.GetShaderParameter("sapling_bend_count"), 0.001f,
                "standing bark receives sapling bend count");
            SelfTest.Assert.Near(3f, (float)leaf.GetShaderParameter("sapling_bend_count"), 0.001f,
                "standing leaf receives sapling bend count");
            // The felled-log material must stay at 0 even though SetSaplingBends pushed 3 to the
            // tree materials.
            SelfTest.Assert.Near(0f, (float)log.GetShaderParameter("sapling_bend_count"), 0.001f,
                "felled log material ignores sapling bends");
            // Reset to 0 so the count of 3 does not remain on shared materials after this test.
            TreeMaterial.SetSaplingBends(null, 0);
        }
        finally { SaplingBend.Clear(); SaplingBend.AllowHeadless = was; }
    }

    /// <summary>
    /// Bushes lean away from a hull's flanks and bumpers, bend from dead centre to the side
    /// the roll picks, stay upright under an aircraft and lean away from a fallen log's axis.
    /// Wild bushes, reeds and berry bushes receive the bend count; stumps and mushrooms do not.
    /// </summary>
    private static void BushesLeanAwayFromCounterObjectCenter()
    {
        var propShader = ResourceLoader.Load<Shader>("res://Assets/Shaders/Foliage/Prop.gdshader",
            null, ResourceLoader.CacheMode.Reuse);
        var berryShader = ResourceLoader.Load<Shader>("res://Assets/Shaders/Foliage/BerryBush.gdshader",
            null, ResourceLoader.CacheMode.Reuse);
        SelfTest.Assert.True(propShader != null && (propShader.Code ?? "").Contains("BushBend.gdshaderinc"),
            "Prop.gdshader includes BushBend.gdshaderinc");
        SelfTest.Assert.True(propShader != null && (propShader.Code ?? "").Contains("bush_bend_apply"),
            "Prop.gdshader calls bush_bend_apply");
        SelfTest.Assert.True(berryShader != null && (berryShader.Code ?? "").Contains("BushBend.gdshaderinc"),
            "BerryBush.gdshader includes BushBend.gdshaderinc");
        SelfTest.Assert.True(berryShader != null && (berryShader.Code ?? "").Contains("bush_bend_apply"),
            "BerryBush.gdshader calls bush_bend_apply");

        // The hull is 2.0 m wide and 5.0 m long, so its flanks are at x = ±1.0 and its bumpers at
        // z = ±2.5.
        var hull = BushBend.FromBox(
            new Transform3D(Basis.Identity, Vector3.Zero),
            new Vector3(0, 1.3f, 0), new Vector3(2.0f, 1.7f, 5.0f),
            0.55f, 1.0f);
        var slots = new[] { hull };

        // A bush at x = 1.25 stands 0.25 m past the right flank.
        SelfTest.Assert.True(BushBend.Evaluate(new Vector3(1.25f, 0f, 0f), 1f, 0.55f, 0.2f, 1f, slots,
                out var dir, out var ang), "bush beside right flank leans away");
        SelfTest.Assert.True(dir.X > 0.95f && ang > 0.5f, $"east bush leans +X (dir={dir}, ang={ang:0.00})");

        SelfTest.Assert.True(BushBend.Evaluate(new Vector3(-1.25f, 0f, 0f), 1f, 0.55f, 0.2f, 1f, slots,
                out var dirW, out var angW), "bush beside left flank leans away");
        SelfTest.Assert.True(dirW.X < -0.95f && angW > 0.5f, $"west bush leans -X (dir={dirW}, ang={angW:0.00})");

        // A bush at z = -2.8 is 0.3 m ahead of the front bumper, so dir.Y (world Z) should be near
        // -1.
        SelfTest.Assert.True(BushBend.Evaluate(new Vector3(0f, 0f, -2.8f), 1f, 0.55f, 0.2f, 1f, slots,
                out var dirF, out var angF), "bush ahead of front bumper leans away");
        SelfTest.Assert.True(dirF.Y < -0.95f && angF > 0.5f, $"front bush leans -Z (dir={dirF}, ang={angF:0.00})");

        SelfTest.Assert.True(BushBend.Evaluate(new Vector3(0f, 0f, 2.8f), 1f, 0.55f, 0.2f, 1f, slots,
                out var dirA, out var angA), "bush behind rear bumper leans away");
        SelfTest.Assert.True(dirA.Y > 0.95f && angA > 0.5f, $"rear bush leans +Z (dir={dirA}, ang={angA:0.00})");

        // A bush at (1.2, -2.5) is 0.2 m past the flank on the bumper line, so it leans partly +X
        // and partly -Z.
        SelfTest.Assert.True(BushBend.Evaluate(new Vector3(1.2f, 0f, -2.5f), 1f, 0.55f, 0.2f, 1f, slots,
                out var dirCorner, out var angCorner), "bush at front-right corner leans away");
        SelfTest.Assert.True(dirCorner.X > 0.25f && dirCorner.Y < -0.7f && angCorner > 0.4f,
            $"corner bush leans diagonally away from centre (dir={dirCorner}, ang={angCorner:0.00})");

        // Farther out the lean fades, and beyond the reach it is gone.
        SelfTest.Assert.True(BushBend.Evaluate(new Vector3(1.65f, 0f, 0f), 1f, 0.55f, 0.2f, 1f, slots,
                out _, out var angKiss), "bush near outer reach still leans slightly");
        // ang is from x = 1.25 (0.25 m past the flank) and angKiss from x = 1.65 (0.65 m past);
        // the nearer bush must lean more.
        SelfTest.Assert.True(ang > angKiss && angKiss > 0, $"closer bush leans more ({ang:0.00} > {angKiss:0.00})");
        // At x = 3.5 the bush is 2.5 m past the flank, outside the reach, so no bend is reported.
        SelfTest.Assert.False(BushBend.Evaluate(new Vector3(3.5f, 0f, 0f), 1f, 0.55f, 0.2f, 1f, slots,
            out _, out _), "bush beyond reach stays upright");

        // Dead centre: the roll picks the side, and the opposite roll the opposite side.
        SelfTest.Assert.True(BushBend.Evaluate(new Vector3(0f, 0f, 0f), 1f, 0.55f, 0.25f, 1f, slots,
                out var dirCentre, out var angCentre), "dead-centre bush under hull bends cleanly");
        // Only the fourth argument differs from the call above (0.75 against 0.25), and it alone
        // picks the side.
        SelfTest.Assert.True(BushBend.Evaluate(new Vector3(0f, 0f, 0f), 1f, 0.55f, 0.75f, 1f, slots,
                out var dirOpposite, out _), "opposite roll bends to opposite side");
        // At dead centre there is no away direction, yet the chosen direction must still be unit
        // length.
        SelfTest.Assert.Near(1f, dirCentre.Length(), 0.001f, "dead-centre direction is unit length");
        // 1.088 rad is about 62 degrees.
        SelfTest.Assert.True(angCentre > 1.088f, $"bush under hull leans hard ({angCentre:0.00} rad)");
        // A dot product below -0.95 means the two directions point almost exactly opposite ways.
        SelfTest.Assert.True(dirCentre.Dot(dirOpposite) < -0.95f, "opposite rolls pick opposite sides at dead centre");

        // Vertical gate: aircraft flying overhead must not bend ground props.
        var high = new Vector3(0f, 10f, 0f);
        // The same kind of box 10 m up must not bend a bush on the ground.
        SelfTest.Assert.False(BushBend.Evaluate(new Vector3(0f, 0f, 0f), 1f, 0.55f, 0.2f, 1f, new[] { BushBend.FromBox(
            new Transform3D(Basis.Identity, high), new Vector3(0, 1.3f, 0), new Vector3(2.2f, 2f, 6f), 0.55f, 1f) },
            out _, out _), "aircraft flying overhead does not bend bushes");

        // A fallen log: lean perpendicular away from its axis.
        var log = BushBend.FromBox(
            new Transform3D(new Basis(Vector3.Forward, Mathf.Pi * 0.5f), new Vector3(-4f, 0.25f, 0)),
            new Vector3(0, 4, 0), new Vector3(0.5f, 8f, 0.5f), 0.40f, 0.92f);
        // The quarter turn about Forward lays the 8 m log along X, centred at x = 0. A bush at z =
        // 0.45 is 0.2 m past the log's 0.25 m half-thickness, so it should lean +Z.
        SelfTest.Assert.True(BushBend.Evaluate(new Vector3(2.5f, 0f, 0.45f), 1f, 0.55f, 0.2f, 1f, new[] { log },
                out var dirLog, out var angLog), "bush beside a fallen log leans away from it");
        SelfTest.Assert.True(dirLog.Y > 0.9f && angLog > 0.4f,
            $"bush beside horizontal log leans perpendicular away from trunk (dir={dirLog})");

        // Mesh ids used below: 1 wild bush, 17 reed, 21 stump, 15 mushroom.
        var propMat = (ShaderMaterial)PropMaterial.MaterialOf(1); // common wild bush
        var leaveMat = (ShaderMaterial)PropMaterial.MaterialOf(17); // reed
        var stumpMat = (ShaderMaterial)PropMaterial.MaterialOf(21); // stump
        var shroomMat = (ShaderMaterial)PropMaterial.MaterialOf(15); // mushroom
        var berry = BerryBushMesh.Create(new BerryPlacement(BerryId.From(9, 11), new Vector3(2, 0, 2), 0f));
        try
        {
            PropMaterial.SetBushBends(null, 4);
            BerryBushMesh.SetBushBends(null, 4);
            // A bend_response of 1 is what opts a material into BushBend.
            SelfTest.Assert.Near(1f, (float)propMat.GetShaderParameter("bend_response"), 0.001f,
                "wild bush material opts into BushBend");
            SelfTest.Assert.Near(4f, (float)propMat.GetShaderParameter("bush_bend_count"), 0.001f,
                "wild bush receives active bend count");
            SelfTest.Assert.Near(4f, (float)leaveMat.GetShaderParameter("bush_bend_count"), 0.001f,
                "reeds receive active bend count");
            // A uniform the shader lacks reads back as Nil, so both Nil and 0 count as ignoring
            // BushBend.
            SelfTest.Assert.True(
                stumpMat.GetShaderParameter("bush_bend_count").VariantType == Variant.Type.Nil ||
                (float)stumpMat.GetShaderParameter("bush_bend_count") == 0f,
                "stumps and logs ignore BushBend");
            SelfTest.Assert.True(
                shroomMat.GetShaderParameter("bush_bend_count").VariantType == Variant.Type.Nil ||
                (float)shroomMat.GetShaderParameter("bush_bend_count") == 0f,
                "mushrooms ignore BushBend");
            // Each berry-bush part carries its own surface material, so the leaf mound and the
            // fruit are checked separately.
            var leafMat = berry.GetNode<MeshInstance3D>("Leaves").Mesh.SurfaceGetMaterial(0);
            var fruitMat = (ShaderMaterial)berry.GetNode<MeshInstance3D>("Berry0").Mesh.SurfaceGetMaterial(0);
            var leafShader = (ShaderMaterial)leafMat;
            SelfTest.Assert.Near(4f, (float)leafShader.GetShaderParameter("bush_bend_count"), 0.001f,
                "berry bush leaf mound receives bend count");
            SelfTest.Assert.Near(4f, (float)fruitMat.GetShaderParameter("bush_bend_count"), 0.001f,
                "berry bush fruit receives bend count");
        }
        finally
        {
            PropMaterial.SetBushBends(null, 0);
            BerryBushMesh.SetBushBends(null, 0);
            berry.Free();
        }
    }

    /// <summary>
    /// Clothing dropped on the ground bends nothing. Of more bodies than the strip holds, the
    /// nearest <see cref="BushBend.Slots"/> within <see cref="BushBend.MaxRange"/> are kept.
    /// </summary>
    private static void BushBendFiltersBigItemsAndCapsSlots()
    {
        foreach (var cloth in Zalteno.Core.Items.ItemDatabase.InCategory(Zalteno.Core.Items.ItemCategory.Clothing))
            SelfTest.Assert.False(BushBend.IsBigDroppedItem(cloth, out _, out _, out _), $"{cloth.Id} is clothing and bends nothing");

        bool was = BushBend.AllowHeadless;
        BushBend.AllowHeadless = true;
        try
        {
            // Twenty bodies 5 m apart out to 100 m, and one past the range.
            for (int i = 20; i >= 1; i--)
                BushBend.Push(BushBend.FromBox(new Transform3D(Basis.Identity, new Vector3(i * 5f, 0f, 0f)),
                    Vector3.Zero, Vector3.One, 0.5f));
            BushBend.Push(BushBend.FromBox(new Transform3D(Basis.Identity, new Vector3(BushBend.MaxRange + 10f, 0f, 0f)),
                Vector3.Zero, Vector3.One, 0.5f));
            BushBend.Step(1f / 60f, Vector3.Zero);

            SelfTest.Assert.Equal(BushBend.Slots, BushBend.Live, "the strip is filled and no more");
            foreach (var d in BushBend.Active)
                SelfTest.Assert.True(d.Center.X <= BushBend.Slots * 5f + 0.01f, $"a far body ({d.Center.X:0} m) took a near one's slot");
        }
        finally
        {
            BushBend.Clear();
            BushBend.AllowHeadless = was;
        }
    }

    /// <summary>
    /// Thin cards are double-sided so they still read from behind. Bushes are closed shapes
    /// and cull rear faces; <c>Prop.gdshader</c>'s <c>cull_back</c> uniform opts them in.
    /// </summary>
    private static void BushesCullBackFaces()
    {
        var shader = ResourceLoader.Load<Shader>("res://Assets/Shaders/Foliage/Prop.gdshader",
            null, ResourceLoader.CacheMode.Reuse);
        string code = shader?.Code ?? "";
        SelfTest.Assert.True(code.Contains("uniform bool cull_back"), "Prop.gdshader declares cull_back");
        // A back face is discarded only when cull_back is set and FRONT_FACING is false.
        SelfTest.Assert.True(code.Contains("cull_back && !FRONT_FACING"),
            "Prop.gdshader discards backfaces when cull_back is enabled");

        // The wild bush culls backfaces; thin flower and fern cards stay double-sided.
        var bushMat = (ShaderMaterial)PropMaterial.MaterialOf(1);
        // Mesh 3 is the flower card, which stays double-sided like the fern.
        var tileMat = (ShaderMaterial)PropMaterial.MaterialOf(3);
        var fernMat = (ShaderMaterial)PropMaterial.MaterialOf(13);
        SelfTest.Assert.True((bool)bushMat.GetShaderParameter("cull_back"), "bush leaf material enables backface culling");
        SelfTest.Assert.False((bool)tileMat.GetShaderParameter("cull_back"), "flower cards stay double-sided");
        SelfTest.Assert.False((bool)fernMat.GetShaderParameter("cull_back"), "fern fronds stay double-sided");
    }
}
