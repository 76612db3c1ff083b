using System;
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// The trunk that connects a standing tree to the roots under it.
///
/// A tapered bark cylinder with a flat disc at each end. Its radius comes from the
/// tree's trunk radius (<see cref="TreeMaterial.TrunkRadiusOf"/>) times its scale, and
/// its length from the tree's height. Meshes are cached by mesh index, length and base
/// radius.
/// </summary>
public static class TreeStemMesh
{
    private const int RadialSegments = 12;

    /// <summary>The basal spread is set by the trunk radius of the tree's mesh and its scale.</summary>
    public static float StemBaseDiameter(TreePlacement tree)
    {
        // The doubling turns the radius into a diameter; callers that need a radius must halve it.
        return TreeMaterial.TrunkRadiusOf(tree.MeshIndex) * tree.Scale * 2f;
    }

    public static float StemTopDiameter(TreePlacement tree)
    {
        return StemBaseDiameter(tree) * 0.65f;
    }

    public static float StemLength(TreePlacement tree)
    {
        return tree.Height * 0.85f;
    }

    private static readonly Dictionary<(int, int, int), ArrayMesh> _cache = new();

    public static Mesh GetOrCreateStemMesh(int meshIndex, float baseRadius, float topRadius, float stemLength)
    {
        // Keys are quantized to hundredths, so lengths or radii within 0.005 share one mesh. The
        // top radius is not part of the key: two calls that differ only in top radius get
        // whichever mesh was built first.
        int stemLenKey = Mathf.RoundToInt(stemLength * 100f);
        int baseKey = Mathf.RoundToInt(baseRadius * 100f);
        (int, int, int) cacheKey = (meshIndex, stemLenKey, baseKey);
        // A cached mesh that has been freed is rebuilt and replaces the stale entry instead of
        // being returned.
        if (_cache.TryGetValue(cacheKey, out ArrayMesh existing) && GodotObject.IsInstanceValid(existing))
        {
            return existing;
        }

        ArrayMesh mesh = BuildStemMesh(baseRadius, topRadius, stemLength);
        _cache[cacheKey] = mesh;
        return mesh;
    }

    // The side normals follow the cone slope set by the taper. The rings are duplicated
    // for the caps: a cap is a flat face, so it needs flat normals, and sharing ring
    // vertices would smooth the cap onto the sides.
    private static ArrayMesh BuildStemMesh(float baseRadius, float topRadius, float length)
    {
        var verts = new List<Vector3>();
        var norms = new List<Vector3>();
        var uvs = new List<Vector2>();
        var indices = new List<int>();

        // Radius lost per unit of height. It becomes the normal's Y, so a narrowing trunk gets
        // normals tilted upward; a zero length divides by zero.
        float taper = (baseRadius - topRadius) / length;
        // Bark repeats about once per four base radii of height, and at least once. For example, a
        // 0.25 radius and a length of 5 give 5 / 1 = 5 repeats.
        float vSpan = Mathf.Max(1f, length / (baseRadius * 4f));

        // The ring runs to RadialSegments inclusive, so the seam vertex appears twice, with U of 0
        // and 2. That lets the texture wrap twice without a backward jump at the seam.
        for (int s = 0; s <= RadialSegments; s++)
        {
            float u = s / (float)RadialSegments;
            float ang = u * Mathf.Tau;
            float cos = Mathf.Cos(ang);
            float sin = Mathf.Sin(ang);
            var normal = new Vector3(cos, taper, sin).Normalized();

            verts.Add(new Vector3(cos * baseRadius, 0f, sin * baseRadius));
            norms.Add(normal);
            uvs.Add(new Vector2(u * 2f, 0f));

            verts.Add(new Vector3(cos * topRadius, length, sin * topRadius));
            norms.Add(normal);
            uvs.Add(new Vector2(u * 2f, vSpan));
        }

        for (int s = 0; s < RadialSegments; s++)
        {
            // Side vertices alternate bottom, top, so the bottom of segment s is at 2s and its top
            // at 2s + 1.
            int bl = s * 2;
            int tl = bl + 1;
            int br = (s + 1) * 2;
            int tr = br + 1;
            indices.Add(bl);
            indices.Add(tl);
            indices.Add(br);
            indices.Add(br);
            indices.Add(tl);
            indices.Add(tr);
        }

        // Bottom cap: flat disc at y = 0
        int botCenter = verts.Count;
        verts.Add(new Vector3(0f, 0f, 0f));
        norms.Add(Vector3.Down);
        uvs.Add(new Vector2(0.5f, 0.5f));
        int botRingStart = verts.Count;
        for (int s = 0; s < RadialSegments; s++)
        {
            float ang = s / (float)RadialSegments * Mathf.Tau;
            float cos = Mathf.Cos(ang);
            float sin = Mathf.Sin(ang);
            verts.Add(new Vector3(cos * baseRadius, 0f, sin * baseRadius));
            norms.Add(Vector3.Down);
            uvs.Add(new Vector2(0.5f + cos * 0.5f, 0.5f + sin * 0.5f));
        }
        for (int s = 0; s < RadialSegments; s++)
        {
            // The cap ring has no duplicate seam vertex, so the last triangle wraps back to index
            // 0.
            int next = (s + 1) % RadialSegments;
            indices.Add(botCenter);
            // The winding is reversed from the top cap so the bottom disc faces down.
            indices.Add(botRingStart + next);
            indices.Add(botRingStart + s);
        }

        // Top cap: flat disc at y = length
        int topCenter = verts.Count;
        verts.Add(new Vector3(0f, length, 0f));
        norms.Add(Vector3.Up);
        uvs.Add(new Vector2(0.5f, 0.5f));
        int topRingStart = verts.Count;
        for (int s = 0; s < RadialSegments; s++)
        {
            float ang = s / (float)RadialSegments * Mathf.Tau;
            float cos = Mathf.Cos(ang);
            float sin = Mathf.Sin(ang);
            verts.Add(new Vector3(cos * topRadius, length, sin * topRadius));
            norms.Add(Vector3.Up);
            uvs.Add(new Vector2(0.5f + cos * 0.5f, 0.5f + sin * 0.5f));
        }
        for (int s = 0; s < RadialSegments; s++)
        {
            int next = (s + 1) % RadialSegments;
            indices.Add(topCenter);
            indices.Add(topRingStart + s);
            indices.Add(topRingStart + next);
        }

        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = verts.ToArray();
        arrays[(int)Mesh.ArrayType.Normal] = norms.ToArray();
        arrays[(int)Mesh.ArrayType.TexUV] = uvs.ToArray();
        arrays[(int)Mesh.ArrayType.Index] = indices.ToArray();

        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        return mesh;
    }
}
