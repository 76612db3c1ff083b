namespace Zalteno.Core.Debug.Tests;

using Godot;
using static SelfTest;
using Zalteno.Core.World.Foliage;

/// <summary>
/// Reed beds, cattails and lily pads. These tests hold the meshes to the
/// sizes the scatter pass assumes.
/// </summary>
public static class ShorePlantTests
{
    /// <summary>
    /// These indices must match the prop table that PropMaterial reads, because every lookup below
    /// goes by them.
    /// </summary>
    const int REED = 17;
    const int CATTAIL = 18;
    const int LILY_PAD = 19;
    const int LILY_BLOOM = 20;

    public static void Register(Suite suite)
    {
        suite.Test("reed, cattail and lily meshes exist and are as tall as the scatter assumes", MeshesMatchTheirHeights);
        suite.Test("lilies lie flat on the water and reeds stand clear of it", LiliesFlatReedsTall);
        suite.Test("shore plants draw with their own materials, never a bush's", MaterialsAreTheirOwn);
        suite.Test("a mesh stripped to a placeholder (dedicated server) can still be baked and measured", BushesMeasurableHeadless);
    }

    static Aabb Box(int index) => PropMaterial.MeshOf(index).GetAabb();

    static void MeshesMatchTheirHeights()
    {
        foreach (int id in new[] { REED, CATTAIL, LILY_PAD, LILY_BLOOM })
        {
            Mesh mesh = PropMaterial.MeshOf(id);
            Assert.True(mesh.GetSurfaceCount() > 0, $"mesh {id} has a surface");
            Assert.True(mesh.GetAabb().Size.Length() > 0.1f, $"mesh {id} has some size");
            // The mesh may rise up to 25 % above its nominal height, plus 5 cm, before it counts
            // as taller than the scatter bound.
            Assert.True(Box(id).End.Y <= PropMaterial.HeightOf(id) * 1.25f + 0.05f,
                $"mesh {id} is no taller than the height the scatter bounds it by");
        }
    }

    /// <summary>
    /// A lily floats a few centimetres above the surface, with its pad
    /// spreading wide; its bloom stands a hand above. Reeds and cattails are
    /// the other way round - narrow, and taller than anything else near them.
    /// </summary>
    static void LiliesFlatReedsTall()
    {
        var pad = Box(LILY_PAD);
        var bloom = Box(LILY_BLOOM);
        Assert.True(pad.Size.Y < 0.08f, "a pad is a flat disc");
        Assert.True(bloom.Size.Y < 0.3f, "a bloom stands a hand above its pad");

        var reed = Box(REED);
        var cattail = Box(CATTAIL);
        Assert.True(reed.Size.Y > 0.9f, "reeds are tall");
        Assert.True(cattail.Size.Y > reed.Size.Y * 0.9f, "cattails stand about as tall as the reeds, or taller");
        Assert.True(reed.Size.X < 1.2f, "a reed clump is under a metre or so across");
    }

    /// <summary>
    /// A dedicated server never sees an imported mesh, only Godot's
    /// placeholder carrying the same size. Baking and measuring must work on
    /// it anyway, or the headless side would disagree with the client about
    /// every height and width.
    /// </summary>
    static void BushesMeasurableHeadless()
    {
        // The box spans 1 m in X, 0.6 m in Y and 0.8 m in Z. Those three sizes are what the
        // rotation is checked against below.
        var placeholder = new PlaceholderMesh { Aabb = new Aabb(new Vector3(-0.5f, 0f, -0.4f), new Vector3(1f, 0.6f, 0.8f)) };

        // Stood on its side, as a bush is: the 0.8 m face now points up.
        var stood = new Transform3D(new Basis(Vector3.Right, -Mathf.Pi / 2f), Vector3.Zero);
        var aabb = ((Mesh)PropMaterial.Bake(placeholder, stood)).GetAabb();

        Assert.Near(0.8f, aabb.Size.Y, 0.001f, "the 0.8 m side stands up");
        Assert.Near(0.6f, aabb.Size.Z, 0.001f, "the 0.6 m side lies back");
        Assert.Near(1f, aabb.Size.X, 0.001f, "width is unchanged");
    }

    static void MaterialsAreTheirOwn()
    {
        Assert.True(PropMaterial.IsReed(REED) && PropMaterial.IsReed(CATTAIL), "reed and cattail are reeds");
        Assert.True(PropMaterial.IsLily(LILY_PAD) && PropMaterial.IsLily(LILY_BLOOM), "pad and bloom are lilies");
        Assert.False(PropMaterial.IsBush(REED), "a reed is not a bush, so it is never made solid or cut for sticks");
        Assert.True(PropMaterial.MaterialOf(REED) != PropMaterial.BushMaterial, "reeds draw with their own material");
        Assert.True(PropMaterial.MaterialOf(LILY_PAD) != PropMaterial.MaterialOf(REED),
            "lilies do not sway with the reeds");
    }
}
