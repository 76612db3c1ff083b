/*
 * Tests the shore plant props that PropMaterial serves by index, where 17 and 18 are reeds and 19
 * and 20 are lilies. Register adds four tests to the suite, and each one reads meshes, heights,
 * materials or type checks by those indices. The Box helper supplies mesh bounds to the size
 * checks.
 */
using Godot;
using Zalteno.Core.World.Foliage;

namespace Zalteno.Core.Debug.Tests;

using Assert = SelfTest.Assert;

/// <summary>
/// Shore plants: the reed, cattail and lily meshes scattered at the bank.
/// `PropMaterial` routes them by index, and they keep their own materials
/// rather than a bush's.
/// </summary>
public static class ShorePlantTests
{
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("reed, cattail and lily meshes exist and are as tall as the scatter assumes", MeshesMatchTheirHeights);
        suite.Test("lilies lie flat on the water and reeds stand clear of it", LiliesFlatReedsTall);
        suite.Test("shore plants draw with their own materials, never a bush's", MaterialsAreTheirOwn);
        suite.Test("a mesh stripped to a placeholder (dedicated server) can still be baked and measured", BushesMeasurableHeadless);
    }

    static Aabb Box(int index)
    {
        // A mesh resource has no placement, so this box is in the mesh's own space with Y as
        // height.
        return PropMaterial.MeshOf(index).GetAabb();
    }

    static void MeshesMatchTheirHeights()
    {
        foreach (int index in new[] { 17, 18, 19, 20 })
        {
            Mesh mesh = PropMaterial.MeshOf(index);
            Assert.True(mesh.GetSurfaceCount() > 0, $"mesh {index} has a surface");
            Assert.True(mesh.GetAabb().Size.Length() > 0.1f, $"mesh {index} has some size");
            // Allows a quarter of headroom plus 5 cm over HeightOf. For example, a height of 1.2
            // lets the top reach 1.55.
            Assert.True(
                Box(index).End.Y <= PropMaterial.HeightOf(index) * 1.25f + 0.05f,
                $"mesh {index} is no taller than the height the scatter bounds it by");
        }
    }

    static void LiliesFlatReedsTall()
    {
        Assert.True(Box(19).Size.Y < 0.08f, "a pad is a flat disc");
        Assert.True(Box(20).Size.Y < 0.30f, "a bloom stands a hand above its pad");
        Assert.True(Box(17).Size.Y > 0.90f, "reeds are tall");
        // Cattails may be up to a tenth shorter than reeds: a 1.0 m reed passes any cattail over
        // 0.9 m.
        Assert.True(Box(18).Size.Y > Box(17).Size.Y * 0.90f, "cattails stand about as tall as the reeds, or taller");
        Assert.True(Box(17).Size.X < 1.2f, "a reed clump is under a metre or so across");
    }

    // A dedicated server strips meshes to placeholders, which carry no
    // surfaces; baking one must still give a mesh whose box can be
    // measured.
    static void BushesMeasurableHeadless()
    {
        PlaceholderMesh placeholder = new() { Aabb = new Aabb(new Vector3(-0.5f, 0f, -0.4f), new Vector3(1f, 0.6f, 0.8f)) };
        // A -90° turn about the X axis swaps the Y and Z extents, so the 0.8 depth becomes the
        // height and the 0.6 height becomes the depth.
        Transform3D flip = new(new Basis(Vector3.Right, -Mathf.Pi / 2f), Vector3.Zero);
        // The cast lets the baked result be measured like any mesh, although the placeholder has
        // no surfaces.
        Aabb box = ((Mesh)PropMaterial.Bake(placeholder, flip)).GetAabb();

        Assert.Near(0.8f, box.Size.Y, 1e-3f, "the 0.8 m side stands up");
        Assert.Near(0.6f, box.Size.Z, 1e-3f, "the 0.6 m side lies back");
        Assert.Near(1f, box.Size.X, 1e-3f, "width is unchanged");
    }

    static void MaterialsAreTheirOwn()
    {
        Assert.True(PropMaterial.IsReed(17) && PropMaterial.IsReed(18), "reed and cattail are reeds");
        Assert.True(PropMaterial.IsLily(19) && PropMaterial.IsLily(20), "pad and bloom are lilies");
        Assert.False(PropMaterial.IsBush(17), "a reed is not a bush, so it is never made solid or cut for sticks");
        Assert.True(PropMaterial.MaterialOf(17) != PropMaterial.BushMaterial, "reeds draw with their own material");
        Assert.True(PropMaterial.MaterialOf(19) != PropMaterial.MaterialOf(17), "lilies do not sway with the reeds");
    }
}
