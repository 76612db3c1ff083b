/*
 * Checks character hair through Outfit on a freshly instanced body model. It checks that every
 * style has an asset for every body, that set hair parts share the body's skin and skeleton, that
 * a cap cuts away most of the hair mesh, and that an Appearance survives ToWire and FromWire.
 * Dressable builds the model and its Outfit, Part finds a drawn hair part by its "Hair_" name, and
 * Triangles counts from index arrays. Each test that dresses a model frees it in a finally block,
 * and the wire tests need no scene at all.
 */
using System;
using System.Linq;
using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.App;

namespace Zalteno.Core.Debug.Tests;

/// Hair is a head garment like any other, but it has to stand on the body skeleton or it would stay
/// still while the head nods, and a cap has to hide it.
public static class HairTests
{
    public static void Register(Suite suite)
    {
        suite.Test("every hair style exists for every body", AssetsExist);
        suite.Test("hair hangs on the body skeleton", HairAttaches);
        suite.Test("a cap hides the hair under it", CapHidesHair);
        suite.Test("a look survives the wire", WireRoundTrip);
        suite.Test("a junk look is made safe", JunkIsSanitised);
    }

    /// <summary>
    /// These ids serve both as the model file names Dressable loads and as the body argument to
    /// HairStyles.PathFor.
    /// </summary>
    private static readonly string[] Bodies = ["PlayerMale", "PlayerFemale", "ZombieMale", "ZombieFemale"];

    private static void AssetsExist()
    {
        // Every pair of style and body is checked, so one missing file fails the test with its
        // path in the message.
        foreach (var style in HairStyles.AllAssetIds())
            foreach (var body in Bodies)
                Assert.True(ResourceLoader.Exists(HairStyles.PathFor(style, body)), "missing " + HairStyles.PathFor(style, body));
    }

    private static (Node3D, Outfit) Dressable(string body)
    {
        // The glb is instanced under a node named Model, and Outfit.For is given that wrapper
        // rather than the scene root; CacheMode.Reuse lets repeated tests share the loaded scene.
        var model = new Node3D { Name = "Model" };
        model.AddChild(ResourceLoader.Load<PackedScene>("res://Assets/Models/Characters/" + body + ".glb",
            cacheMode: ResourceLoader.CacheMode.Reuse).Instantiate());
        // The caller owns the returned model and must free it.
        return (model, Outfit.For(model));
    }

    /// <summary>
    /// Returns null when no garment carries that name, which the tests treat as the part not being
    /// drawn.
    /// </summary>
    private static MeshInstance3D Part(Outfit outfit, string id)
        => outfit.Garments.FirstOrDefault(mesh => mesh.Name == "Hair_" + id);

    /// Every hair part shares the body's skin and is bound to its skeleton, so it moves with the head.
    private static void HairAttaches()
    {
        var (model, outfit) = Dressable("PlayerMale");
        try
        {
            outfit.SetHair("quiff", "moustache", HairStyles.Colours[1].Item2, "brows_thick");
            // The body mesh has the same name as the model; owned: false lets the search also find
            // nodes that have no owner set.
            var body = (MeshInstance3D)model.FindChild("PlayerMale", recursive: true, owned: false);
            foreach (var id in new[] { "quiff", "moustache", "brows_thick" })
            {
                var part = Part(outfit, id);
                Assert.True(part != null, id + " not drawn");
                // A reference comparison: the part must use the body's own Skin object.
                Assert.True(part.Skin == body.Skin, id + " does not share the body's skin");
                // part.Skeleton is a node path relative to the part, and it must resolve to a
                // Skeleton3D.
                Assert.True(part.GetNodeOrNull<Skeleton3D>(part.Skeleton) != null, id + " is not bound to the skeleton");
            }

            // Changing clothes must not take the hair off.
            outfit.Wear(["tshirt_white"]);
            Assert.True(Part(outfit, "quiff") != null, "changing clothes took the hair off");

            // Empty ids clear hair, beard and brows, and the single garment expected afterwards
            // matches the one item passed to Wear above.
            outfit.SetHair("", "", HairStyles.DefaultColour, "");
            Assert.Equal(1, outfit.Garments.Count, "garments left after going bald and shaven");
        }
        finally { model.Free(); }
    }

    /// A cap sits on the hairline: most of the hair under it has to go.
    private static void CapHidesHair()
    {
        var (model, outfit) = Dressable("PlayerMale");
        try
        {
            outfit.SetHair("crew_cut", "", HairStyles.DefaultColour, "");
            // The same part's mesh is counted before and after the cap, so the cap must change
            // that mesh, and Part must still find the hair once the cap is on.
            var bare = Triangles(Part(outfit, "crew_cut").Mesh);
            outfit.Wear(["cap"]);
            var capped = Triangles(Part(outfit, "crew_cut").Mesh);

            // With 1000 bare triangles the capped mesh must keep fewer than 700.
            Assert.True(capped < bare * 0.7f, $"a cap hid only {bare - capped} of {bare} crew-cut triangles");
        }
        finally { model.Free(); }
    }

    /// A look sent over the wire has to come back exactly as it was fitted.
    private static void WireRoundTrip()
    {
        // Every field of the look gets a value, so each one has its own check on the way back.
        var fitted = new Appearance { Eyes = Eyes.Presets[5].Item2, Hair = "braid", HairColour = HairStyles.Colours[4].Item2, Beard = "chin_strap", Brows = "brows_bushy" };
        var back = Appearance.FromWire(fitted.ToWire(), BodyType.Male);
        Assert.Equal(fitted.Hair, back.Hair, "hair style across the wire");
        Assert.Equal(fitted.Beard, back.Beard, "facial hair across the wire");
        Assert.Equal(fitted.Brows, back.Brows, "eyebrows across the wire");
        // Colours are compared with IsEqualApprox, which allows small rounding in the wire form;
        // the three ids must come back exactly.
        Assert.True(back.HairColour.IsEqualApprox(fitted.HairColour), "hair colour across the wire");
        Assert.True(back.Eyes.IsEqualApprox(fitted.Eyes), "eye colour across the wire");
    }

    private static void JunkIsSanitised()
    {
        // The input mixes a path-like hair value, unknown values, an empty value, an unknown key
        // and empty pairs, all in one string.
        var back = Appearance.FromWire("h=../../etc;b=mullet;e=zzz;hc=;x=1;=;;", BodyType.Female);
        Assert.Equal(string.Empty, back.Hair, "an unknown hair style should be bald, not a path");
        Assert.Equal(string.Empty, back.Beard, "an unknown beard should be none");
        // A missing brows key gives the body's default brows, while an unknown brows value gives
        // none, so the two cases differ.
        Assert.Equal(HairStyles.DefaultBrows(BodyType.Female), back.Brows, "no brows key should mean the body's default brows");
        Assert.Equal(string.Empty, Appearance.FromWire("br=monobrow", BodyType.Male).Brows, "unknown brows should be none");
        Assert.Equal(Eyes.Default, back.Eyes, "unreadable eye colour");
        // A wholly empty look gives the body's default style, whereas an unknown hair value gives
        // bald.
        Assert.Equal(HairStyles.DefaultStyle(BodyType.Female), Appearance.FromWire("", BodyType.Female).Hair, "an empty look should be the body's default");
    }

    /// <summary>
    /// Counts index entries divided by three, so it assumes indexed surfaces, unlike the
    /// vertex-based count in GroundLitterTests.
    /// </summary>
    private static int Triangles(Mesh mesh)
    {
        var count = 0;
        for (var surface = 0; surface < mesh.GetSurfaceCount(); surface++)
            count += mesh.SurfaceGetArrays(surface)[(int)Mesh.ArrayType.Index].AsInt32Array().Length / 3;
        return count;
    }
}
