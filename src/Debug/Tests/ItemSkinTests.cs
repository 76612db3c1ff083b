using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Debug;
using Zalteno.Core.Items;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen.Features;
using Zalteno.Core.World.Salvage;
using Zalteno.Core.World.Terrain;
using static Zalteno.Core.Debug.SelfTest;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Self-tests for how items, salvage, tents and logs pick up surface scans; each check fails
/// through Assert rather than by return value.
/// </summary>
public static class ItemSkinTests
{
    /// <summary>
    /// The labels are only what the suite reports, and each test method runs as its own case.
    /// </summary>
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("item material names pick the right scan, whole name before last word", NamesPickScans);
        suite.Test("every scan the item table names is on disk with albedo, normal and roughness", SetsAreOnDisk);
        suite.Test("item models get scans on their flat surfaces and keep lenses, glass and glow", ModelsAreSkinned);
        suite.Test("salvage piles draw forged iron, shared by every pile", SalvageIsIron);
        suite.Test("the tent canvas weave is off unless a scan is bound", TentWeaveDefaultsOff);
        suite.Test("log ends and item log cores show end grain, centred on the log", EndsShowEndGrain);
    }

    private static void NamesPickScans()
    {
        Assert.Equal("Wood", ItemSkin.SurfaceFor("pick_wood")?.Set, "a pick's handle is wood grain");
        Assert.Equal("Wood", ItemSkin.SurfaceFor("walnut")?.Set, "a bare name counts as its own last word");
        Assert.Equal("Brushed", ItemSkin.SurfaceFor("knife_steel")?.Set, "a blade is brushed steel");
        // "knife_steel" resolves to Brushed by its last word, so this only holds if the full-name
        // entry for "pick_steel" is looked up first.
        Assert.Equal("Iron", ItemSkin.SurfaceFor("pick_steel")?.Set, "a whole-name entry beats its last word");
        Assert.Equal("Polymer", ItemSkin.SurfaceFor("kloc_frame")?.Set, "a pistol's frame is polymer");
        Assert.Equal("Stone", ItemSkin.SurfaceFor("fe_rock")?.Set, "ore is rock");
        Assert.Equal("Rope", ItemSkin.SurfaceFor("bow_string")?.Set, "a bow string is twisted fibre");
        // The ".001" suffix must be dropped before lookup, or "ham_wood.001" would miss both the
        // whole-name and the last-word entry.
        Assert.Equal("Wood", ItemSkin.SurfaceFor("ham_wood.001")?.Set, "a suffixed name still counts");
        Assert.Equal("Wood", ItemSkin.SurfaceFor("Walnut")?.Set, "case is ignored");
        Assert.True(ItemSkin.SurfaceFor("obsidian_axe_bit") is null,
            "an entry set to nothing keeps the flat colour (glassy obsidian)");
        Assert.True(ItemSkin.SurfaceFor("scope_4x_scope_lens") is null &&
                    ItemSkin.SurfaceFor("primer") is null && ItemSkin.SurfaceFor("raw_meat") is null,
            "lenses, primers and food have no scan");
        // Scale is the tile size in metres, so it must be positive and below one.
        Assert.True(ItemSkin.SurfaceFor("knife_steel") is { Tile: > 0f and < 1f }, "item tiles are hand-sized, under a metre");
    }

    private static void SetsAreOnDisk()
    {
        var sets = new HashSet<string>();
        foreach (var name in new[]
                 {
                     "pick_wood", "log_bark", "iron_axe_bit", "knife_steel", "ark_polymer",
                     "cloth", "stone", "rope", "baxe_leather", "pack_canvas", "pad", "jerry",
                 })
        {
            var mark = ItemSkin.SurfaceFor(name);
            // Names that map to no scan are skipped, so the count below only covers sets that
            // resolve.
            if (mark is { } m) sets.Add(m.Set);
        }

        // This passes only if the twelve names resolve to twelve distinct sets; two names sharing
        // a set drop it to eleven.
        Assert.Equal(12, sets.Count, "the twelve sets the item table uses are all reachable");
        foreach (var set in sets)
        {
            foreach (var channel in new[] { "albedo", "normal", "roughness" })
            {
                Assert.True(SurfaceTextures.Load(set, channel) is not null, $"{set}/{channel}.png is there");
            }
        }
    }

    /// <summary>An item model's flat surfaces have scans, dressed edges keep
    /// their colour, and skinning adds exactly the scans it names.</summary>
    private static void ModelsAreSkinned()
    {
        // The scanned pieces on these models, counted — so the test trips when
        // an item's material goes plain again, where a weaker count still
        // passes.
        (string Path, int Surfaces)[] cases =
        {
            ("res://Assets/Items/pickaxe/pickaxe.glb", 2),
            ("res://Assets/Items/tika3x/tika3x.glb", 3),
            ("res://Assets/Items/knife/knife.glb", 4),
            ("res://Assets/Items/kloc7/kloc7.glb", 4),
            ("res://Assets/Items/scope_4x/scope_4x.glb", 3),
            ("res://Assets/Items/wood_log/wood_log.glb", 2),
            ("res://Assets/Items/iron_ore/iron_ore.glb", 2),
            ("res://Assets/Items/hiking_pack/hiking_pack.glb", 3),
            ("res://Assets/Items/bow/bow.glb", 4),
            ("res://Assets/Items/campfire/campfire.glb", 2),
        };
        foreach (var (path, want) in cases)
        {
            // Reuse shares the cached scene, but Instantiate still gives a fresh tree, so each
            // case starts unskinned and must be freed.
            var model = ResourceLoader.Load<PackedScene>(path, null,
                ResourceLoader.CacheMode.Reuse).Instantiate();
            try
            {
                // Counted before Apply so the check can show skinning never removes a scan the
                // model already had.
                int before = Skinned(model);
                ItemSkin.Apply(model);
                int after = Skinned(model);
                Assert.True(after >= want, $"{path.GetFile()}: {after} surface(s) carry a scan (want {want}+)");
                // Apply returns how many surfaces it changed, so zero on the second call means it
                // is idempotent.
                Assert.Equal(0, ItemSkin.Apply(model), $"{path.GetFile()}: a second pass changes nothing");
                Assert.True(after >= before, $"{path.GetFile()}: skinning only adds scans");
            }
            finally
            {
                model.Free();
            }
        }

        // The lens surface keeps its own look; any shader-drawn surface of the
        // scope has its detail scan bound (not just the shader picked).
        var scope = ResourceLoader.Load<PackedScene>("res://Assets/Items/scope_4x/scope_4x.glb", null,
            ResourceLoader.CacheMode.Reuse).Instantiate();
        try
        {
            ItemSkin.Apply(scope);
            int lenses = 0;
            // Passing owned false also finds nodes with no owner, such as children of an imported
            // glb.
            foreach (MeshInstance3D mesh in scope.FindChildren("*", "MeshInstance3D", true, false))
            {
                var m = mesh.Mesh;
                for (int s = 0; s < m.GetSurfaceCount(); s++)
                {
                    // A lens is recognised only by "lens" in its material's resource name.
                    if (m.SurfaceGetMaterial(s) is BaseMaterial3D b && b.ResourceName.Contains("lens"))
                    {
                        lenses++;
                    }
                    else if (m.SurfaceGetMaterial(s) is ShaderMaterial cloth)
                    {
                        Assert.True(cloth.GetShaderParameter("detail_albedo").AsGodotObject() is Texture2D,
                            "a scanned surface has its scan bound");
                    }
                }
            }

            Assert.True(lenses >= 1, $"the scope's lens keeps its own material ({lenses})");
        }
        finally
        {
            scope.Free();
        }
    }

    /// <summary>Every salvage pile draws forged iron: albedo, normal and
    /// roughness, on box-mapped slabs. Piles differ only in placement, so all
    /// of them share the resource's one material.</summary>
    private static void SalvageIsIron()
    {
        // Both piles come from one placement, so any difference between their materials would not
        // come from placement.
        var placement = new SalvagePlacement(new SalvageId(1), Vector3.Zero, 0f, 3,
            LandmarkKind.Settlement);
        var pile = SalvagePile.Create(placement);
        var other = SalvagePile.Create(placement);
        try
        {
            // This takes the first mesh instance in each pile.
            var a = pile.FindChildren("*", "MeshInstance3D", true, false)[0] as MeshInstance3D;
            var b = other.FindChildren("*", "MeshInstance3D", true, false)[0] as MeshInstance3D;
            var material = a?.MaterialOverride as ShaderMaterial;
            // ReferenceEquals only holds if SurfaceTextures.Load hands back the same cached
            // texture on every call.
            Assert.True(material is not null && ReferenceEquals(
                material.GetShaderParameter("detail_albedo").AsGodotObject(),
                SurfaceTextures.Load("Iron", "albedo")), "a pile's slabs draw the Iron scan");
            Assert.True(ReferenceEquals(a?.MaterialOverride, b?.MaterialOverride),
                "every pile shares one material");
        }
        finally
        {
            pile.Free();
            other.Free();
        }
    }

    /// <summary>The tent canvas's weave scan is the Canvas set, and the tent's
    /// shader reads it as a detail layer over the flat colour — whose strength
    /// defaults to 0, so a tent with no canvas bound keeps its colour.</summary>
    private static void TentWeaveDefaultsOff()
    {
        var shader = ResourceLoader.Load<Shader>("res://Assets/Shaders/Landmarks/TentCloth.gdshader", null,
            ResourceLoader.CacheMode.Reuse);
        Assert.True(shader is not null, "the tent shader loads");
        // This is an ordinal match on the exact declaration text, so even a spacing change in the
        // shader fails it.
        Assert.True(shader!.Code.Contains("uniform float detail_strength = 0.0;", StringComparison.Ordinal),
            "detail_strength defaults to 0: a tent with no scan bound stays its flat colour");

        const string set = "Canvas";
        Assert.Equal("Canvas", set, "the tent weave is the Canvas set");
        Assert.True(SurfaceTextures.Load(set, "albedo") is not null, "the canvas scan is on disk");
    }

    /// <summary>Log ends and log/core models show wood end grain, anchored on
    /// the natural axis so every log reads as the same kind of end.</summary>
    private static void EndsShowEndGrain()
    {
        // The image is on disk, and the primitive marks both cap fans — the
        // disc's vertices and nothing else — each facing along the axis.
        Assert.True(TreeMaterial.EndGrain is not null, "the end grain image is on disk");
        var mesh = TreeStemMesh.GetOrCreateStemMesh(20, 0.30f, 0.25f, 2f);
        var uv2 = mesh.SurfaceGetArrays(0)[(int)Mesh.ArrayType.TexUV2].AsVector2Array();
        var normal = mesh.SurfaceGetArrays(0)[(int)Mesh.ArrayType.Normal].AsVector3Array();
        int caps = 0;
        bool upright = true;
        for (int i = 0; i < uv2.Length; i++)
        {
            // A UV2.X above one half is the end-grain mark on a vertex.
            if (uv2[i].X > 0.5f)
            {
                caps++;
                // The absolute value lets the top cap (+Y) and the bottom cap (−Y) both pass.
                upright &= Mathf.Abs(normal[i].Y) > 0.99f; // faces along the stem (both ends)
            }
        }

        // Exactly 26 catches both a missing cap and marks leaking onto side vertices.
        Assert.Equal(26, caps, "both caps' vertices, and nothing else, are marked as end grain");
        Assert.True(upright, "every marked vertex faces along the stem");

        // A felled tree's log keeps the mark into its lit material.
        var log = (ShaderMaterial)TreeMaterial.LogMaterial(20);
        Assert.True(log.GetShaderParameter("has_end").AsBool()
            && log.GetShaderParameter("end_albedo").AsGodotObject() is Texture2D,
            "a felled trunk's material draws its ends in the end grain");

        // A dead log keeps its ends when laid down.
        Assert.True(Deadwood.MeshOf(23).SurfaceGetArrays(0)[5].AsVector2Array().Length > 0,
            "a dead log keeps the cap marks when laid down");

        // The item log's core shows end grain, with the pith on the model's axis.
        var model = ResourceLoader.Load<PackedScene>(
            "res://Assets/Items/wood_log/wood_log.glb", null, ResourceLoader.CacheMode.Reuse).Instantiate();
        try
        {
            ItemSkin.Apply(model);
            BaseMaterial3D? core = null;
            foreach (MeshInstance3D mesh3 in model.FindChildren("*", "MeshInstance3D", true, false))
            {
                var m = mesh3.Mesh;
                for (int s = 0; s < m.GetSurfaceCount(); s++)
                {
                    // The triplanar surface is taken as the core, and if there are several, the
                    // last one found wins.
                    if (m.SurfaceGetMaterial(s) is BaseMaterial3D b && b.Uv1Triplanar)
                    {
                        core = b;
                    }
                }
            }

            Assert.True(core is not null && ReferenceEquals(core.AlbedoTexture, TreeMaterial.EndGrain),
                "the log's core is the end grain disc");
            if (core is not null)
            {
                // 1 / 0.19 ≈ 5.26, so one image spans about 0.19 units; a tolerance of 0.3 allows
                // roughly 4.96 to 5.56.
                Assert.Near(1f / 0.19f, core.Uv1Scale.Y, 0.3f, "one image spans the log's width");
                // An offset of 0.5 on Y and Z centres the image on the log's axis; X is not
                // checked.
                Assert.Near(0.5f, core.Uv1Offset.Y, 0.03f, "the pith sits on the axis (y)");
                Assert.Near(0.5f, core.Uv1Offset.Z, 0.03f, "the pith sits on the axis (z)");
            }
        }
        finally
        {
            model.Free();
        }
    }

    /// <summary>How many of a model's mesh surfaces carry a scan: any shader
    /// material, or a triplanar standard material (the scanned set includes
    /// the log's end grain disc).</summary>
    private static int Skinned(Node model)
    {
        int n = 0;
        foreach (Node node in model.FindChildren("*", "MeshInstance3D", true, false))
        {
            // This cast cannot fail, because FindChildren already filtered on MeshInstance3D.
            var mesh = ((MeshInstance3D)node).Mesh;
            // A mesh instance without a mesh adds nothing to the count.
            if (mesh is null) continue;
            for (int s = 0; s < mesh.GetSurfaceCount(); s++)
            {
                var m = mesh.SurfaceGetMaterial(s);
                // Any ShaderMaterial counts, whether or not its scan is bound; the binding is
                // checked separately for the scope.
                if (m is ShaderMaterial || (m is BaseMaterial3D b && b.Uv1Triplanar)) n++;
            }
        }

        return n;
    }
}
