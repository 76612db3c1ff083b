using Zalteno.Core.World.Foliage;

namespace Zalteno.Core.Debug.Tests;

using Assert = SelfTest.Assert;

/// <summary>
/// A moss patch is a flat mat of moss lying on the ground, 1-1.7 m across and under 12 cm tall.
/// It is not deadwood, yet it draws with the deadwood material. These tests pin its gross shape,
/// its classification and that its mesh comes back the same after a reload.
/// </summary>
public static class MossPatchTests
{
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("moss patch mesh exists, has a surface, and matches expected dimensions", MeshDimensions);
        suite.Test("moss patch is not deadwood, but is moss patch and draws with deadwood material",
            MaterialAndPredicates);
        suite.Test("moss patch mesh is deterministic across reload", DeterministicAcrossReload);
    }

    /// <summary>
    /// The mat must stay flat and wide: under 12 cm tall, 1-1.7 m across in X and in Z, and resting
    /// on its origin rather than sinking below it.
    /// </summary>
    private static void MeshDimensions()
    {
        // Kind 25 is the moss patch in every test in this file.
        var mesh = PropMaterial.MeshOf(25);
        Assert.True(mesh is not null, "moss patch mesh exists");
        Assert.True(mesh.GetSurfaceCount() > 0, "moss patch mesh has at least one surface");

        var aabb = mesh.GetAabb();
        Assert.True(aabb.Size.Y < 0.12f, $"moss patch is < 0.12 m tall (was {aabb.Size.Y:0.####})");
        Assert.InRange((float)aabb.Size.X, 1.0f, 1.7f, "moss patch is between 1.0 and 1.7 m across in X");
        Assert.InRange((float)aabb.Size.Z, 1.0f, 1.7f, "moss patch is between 1.0 and 1.7 m across in Z");
        // The mat may dip about a centimetre below its origin and no further.
        Assert.True(aabb.Position.Y >= -0.011f, $"lowest point min Y >= -0.011 (was {aabb.Position.Y:0.####})");
    }

    private static void MaterialAndPredicates()
    {
        int moss = 25;

        // Because it is not deadwood, it is neither solid nor choppable.
        Assert.False(PropMaterial.IsDeadwood(moss), "moss patch is not deadwood (so it is not solid or choppable)");
        // the kinds 21 to 24 stay deadwood
        for (int kind = 21; kind <= 24; kind++)
        {
            Assert.True(PropMaterial.IsDeadwood(kind), $"{kind} is deadwood");
        }
        Assert.True(PropMaterial.IsMossPatch(moss), "MossPatch index is recognized as moss patch");
        Assert.False(PropMaterial.IsMossPatch(21), "stump is not moss patch");
        Assert.False(PropMaterial.IsMossPatch(24), "log is not moss patch");

        // The moss patch is not deadwood but still shares the deadwood material.
        Assert.Equal(PropMaterial.DeadwoodMaterial, PropMaterial.MaterialOf(moss),
            "moss patch draws with PropMaterial.DeadwoodMaterial");
        // The reported height of 0.06 m is half the 0.12 m ceiling that the mesh is held to.
        Assert.Near(0.06f, PropMaterial.HeightOf(moss), 1e-4f, "height of moss patch is 0.06");
    }

    /// <summary>
    /// The mesh is built again by a reload and must come back vertex for vertex the same.
    /// </summary>
    private static void DeterministicAcrossReload()
    {
        const int moss = 25;

        // Godot's array slot 0 of surface 0 holds the vertex positions.
        var first = Deadwood.MeshOf(moss).SurfaceGetArrays(0)[0].AsVector3Array();
        Assert.True(first.Length > 0, "first build produced vertices");

        Deadwood.Reload();

        var second = Deadwood.MeshOf(moss).SurfaceGetArrays(0)[0].AsVector3Array();
        Assert.Equal(first.Length, second.Length, "same vertex count across reload");

        for (int i = 0; i < first.Length; i++)
        {
            // Vertices must match exactly, with no tolerance, unlike the Near checks elsewhere.
            Assert.Identical(first[i].X, second[i].X, $"vertex {i} X identical");
            Assert.Identical(first[i].Y, second[i].Y, $"vertex {i} Y identical");
            Assert.Identical(first[i].Z, second[i].Z, $"vertex {i} Z identical");
        }
    }
}
