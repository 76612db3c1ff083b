namespace Zalteno.Core.Debug.Tests;

using Zalteno.Core.Actor;
using Zalteno.Core.App;
using Godot;
using Assert = SelfTest.Assert;

/// <summary>
/// The styles have to actually be on disk for every body — a missing
/// one is a face with no hair, which is what shipped first and was not
/// caught until it was seen.
/// </summary>
public static class HairTests
{
    static readonly string[] Bodies =
    {
        "PlayerMale", "PlayerFemale", "ZombieMale", "ZombieFemale",
    };

    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("every hair style exists for every body", AssetsExist);
        suite.Test("hair hangs on the body skeleton", HairAttaches);
        suite.Test("a cap hides the hair under it", CapHidesHair);
        suite.Test("a look survives the wire", WireRoundTrip);
        suite.Test("a junk look is made safe", JunkIsSanitised);
    }

    static void AssetsExist()
    {
        // Every style against every body: one missing file for any pair fails the test.
        foreach (var id in HairStyles.AllAssetIds())
        foreach (var body in Bodies)
        {
            string path = HairStyles.PathFor(id, body);
            Assert.True(ResourceLoader.Exists(path), "missing " + path);
        }
    }

    /// <summary>
    /// The glb is placed under an extra "Model" root, and the outfit is built for that root.
    /// </summary>
    static (Node3D root, Outfit outfit) Dressable(string body)
    {
        var root = new Node3D { Name = "Model" };
        var scene = ResourceLoader.Load<PackedScene>("res://Assets/Characters/" + body + ".glb");
        // A missing body asset throws here and fails the test.
        root.AddChild(scene!.Instantiate());
        return (root, Outfit.For(root));
    }

    static MeshInstance3D? Part(Outfit outfit, string id)
        => System.Linq.Enumerable.FirstOrDefault(outfit.Garments, mesh => mesh.Name == "Hair_" + id);

    static void HairAttaches()
    {
        // A hair mesh that is not bound to the skeleton stands still
        // while the head turns. Checking the geometry alone would not
        // catch it.
        var (root, outfit) = Dressable("PlayerMale");
        try
        {
            // Hair, beard, colour and brows are set in one call; index 1 picks a colour that is
            // not the first entry in the list.
            outfit.SetHair("quiff", "moustache", HairStyles.Colours[1].Item2, "brows_thick");
            var body = (MeshInstance3D)root.FindChild("PlayerMale", true);

            foreach (string id in new[] { "quiff", "moustache", "brows_thick" })
            {
                var mesh = Part(outfit, id);
                Assert.True(mesh != null, id + " not drawn");
                // Sharing the body's skin is what lets the hair follow the same bones as the body.
                Assert.True(mesh!.Skin == body.Skin, id + " does not share the body's skin");
                Assert.True(mesh.GetNodeOrNull<Skeleton3D>(mesh.Skeleton) != null, id + " is not bound to the skeleton");
            }

            outfit.Wear("tshirt_white");
            // Putting on clothes must not drop the hair garment.
            Assert.True(Part(outfit, "quiff") != null, "changing clothes took the hair off");

            // Empty ids mean bald and shaven; the brows argument is left out.
            outfit.SetHair(string.Empty, string.Empty, HairStyles.DefaultColour);
            // Only one garment should remain once hair and beard are off.
            Assert.Equal(1, outfit.Garments.Count, "garments left after going bald and shaven");
        }
        finally
        {
            // Nodes built outside the scene tree are freed by hand, even when an assertion throws.
            root.Free();
        }
    }

    static void CapHidesHair()
    {
        var (root, outfit) = Dressable("PlayerMale");
        try
        {
            outfit.SetHair("crew_cut", string.Empty, HairStyles.DefaultColour);
            // Triangles are counted with no cap on, then again with the cap.
            int bare = Triangles(Part(outfit, "crew_cut")!.Mesh);
            outfit.Wear("cap");
            int capped = Triangles(Part(outfit, "crew_cut")!.Mesh);
            // The cap must hide more than 30% of the crew-cut triangles.
            Assert.True(capped < bare * 0.7f, $"a cap hid only {bare - capped} of {bare} crew-cut triangles");
        }
        finally
        {
            root.Free();
        }
    }

    static void WireRoundTrip()
    {
        var look = new Appearance
        {
            Eyes = Eyes.Presets[5].Item2,
            Hair = "braid",
            HairColour = HairStyles.Colours[4].Item2,
            Beard = "chin_strap",
            Brows = "brows_bushy",
        };
        // Decoding uses the male body, so defaults come from that body.
        var back = Appearance.FromWire(look.ToWire(), BodyType.Male);
        Assert.Equal(look.Hair, back.Hair, "hair style across the wire");
        Assert.Equal(look.Beard, back.Beard, "facial hair across the wire");
        Assert.Equal(look.Brows, back.Brows, "eyebrows across the wire");
        // Colours are compared approximately, since the wire may not carry the exact float.
        Assert.True(back.HairColour.IsEqualApprox(look.HairColour), "hair colour across the wire");
        Assert.True(back.Eyes.IsEqualApprox(look.Eyes), "eye colour across the wire");
    }

    static void JunkIsSanitised()
    {
        // An unknown style has to come out bald or shaven rather than
        // reaching the path builder.
        var back = Appearance.FromWire("h=../../etc;b=mullet;e=zzz;hc=;x=1;=;;", BodyType.Female);
        Assert.Equal(string.Empty, back.Hair, "an unknown hair style should be bald, not a path");
        Assert.Equal(string.Empty, back.Beard, "an unknown beard should be none");
        // No brows key at all means the body's own default — unlike the
        // beard, which has to be sent explicitly or it could not be
        // turned off.
        Assert.Equal(HairStyles.DefaultBrows(BodyType.Female), back.Brows, "no brows key should mean the body's default brows");
        // An unknown brows id sent explicitly becomes none, not the body's default.
        Assert.Equal(string.Empty, Appearance.FromWire("br=monobrow", BodyType.Male).Brows, "unknown brows should be none");
        Assert.Equal(Eyes.Default, back.Eyes, "unreadable eye colour");
        // An empty string gives the body's default style, not bald.
        Assert.Equal(HairStyles.DefaultStyle(BodyType.Female), Appearance.FromWire(string.Empty, BodyType.Female).Hair, "an empty look should be the body's default");
    }

    static int Triangles(Mesh mesh)
    {
        int total = 0;
        for (int surface = 0; surface < mesh.GetSurfaceCount(); surface++)
            total += mesh.SurfaceGetArrays(surface)[(int)Mesh.ArrayType.Index].AsInt32Array().Length / 3;
        return total;
    }
}
