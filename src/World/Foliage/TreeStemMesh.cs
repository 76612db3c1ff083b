/*
 * Builds and caches tapered cylinder meshes for tree trunks. The three size helpers derive a
 * stem's base diameter, top diameter and length from a tree placement. GetOrCreateStemMesh reuses
 * a cached ArrayMesh for the same mesh index and centimetre-rounded size, or builds one with
 * BuildStemMesh. The built mesh is a side of RadialSegments quads plus a fan cap at each end, all
 * in one triangle surface.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.World.Foliage;

public static class TreeStemMesh
{
    internal const int RadialSegments = 12;

    /// <summary>
    /// Shared by all callers and keyed by mesh index plus length and base radius rounded to whole
    /// centimetres.
    /// </summary>
    private static readonly Dictionary<(int MeshIndex, int LengthCm, int BaseRadiusCm), ArrayMesh> _cache = new();

    public static float StemBaseDiameter(TreePlacement tree) =>
        TreeMaterial.TrunkRadiusOf(tree.MeshIndex) * tree.Scale * 2f;

    /// <summary>
    /// The top is 65% of the base: a base of 0.40 gives a top of 0.26.
    /// </summary>
    public static float StemTopDiameter(TreePlacement tree) =>
        StemBaseDiameter(tree) * 0.65f;

    public static float StemLength(TreePlacement tree) =>
        tree.Height * 0.85f;

    public static Mesh GetOrCreateStemMesh(int meshIndex, float baseRadius, float topRadius, float stemLength)
    {
        // Rounding to centimetres lets near-equal sizes share one mesh. Lengths 3.456 and 3.459
        // both key as 346.
        int lengthCm = Mathf.RoundToInt(stemLength * 100f);
        int baseRadiusCm = Mathf.RoundToInt(baseRadius * 100f);
        var key = (meshIndex, lengthCm, baseRadiusCm);

        // A cached mesh that Godot has since freed is not returned. It is rebuilt, and the entry
        // is replaced.
        if (_cache.TryGetValue(key, out var cached)
            && GodotObject.IsInstanceValid(cached))
        {
            return cached;
        }

        var mesh = BuildStemMesh(baseRadius, topRadius, stemLength);
        _cache[key] = mesh;
        return mesh;
    }

    private static ArrayMesh BuildStemMesh(float baseRadius, float topRadius, float length)
    {
        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tangents = new List<Vector2>();
        var indices = new List<int>();

        // The bark repeats once per four base radii of length, and at least once. A length of 4
        // with a radius of 0.25 gives 4 repeats.
        float uvYRepeat = MathF.Max(1f, length / (baseRadius * 4f));
        int seg = RadialSegments;

        // There are seg + 1 columns, so the last one duplicates the first at u = 2 and the seam
        // gets its own UVs. U runs from 0 to 2, which wraps the texture twice around the stem.
        for (int s = 0; s <= seg; s++)
        {
            float t = (float)s / seg;
            float angle = t * MathF.PI * 2f;
            float cos = MathF.Cos(angle);
            float sin = MathF.Sin(angle);
            // Tilting the normal up by the taper per unit of length keeps it perpendicular to the
            // cone's side rather than to a straight cylinder's.
            float slope = (baseRadius - topRadius) / length;
            Vector3 cylNormal = new Vector3(cos, slope, sin).Normalized();

            vertices.Add(new Vector3(cos * baseRadius, 0, sin * baseRadius));
            normals.Add(cylNormal);
            uvs.Add(new Vector2(t * 2f, 0f));
            // UV2 stays zero on the side and is (1,0) on every cap vertex, which tells the two
            // apart.
            tangents.Add(Vector2.Zero);

            vertices.Add(new Vector3(cos * topRadius, length, sin * topRadius));
            normals.Add(cylNormal);
            uvs.Add(new Vector2(t * 2f, uvYRepeat));
            tangents.Add(Vector2.Zero);
        }

        for (int s = 0; s < seg; s++)
        {
            // Vertices alternate bottom and top in each column, so column s has its bottom at 2s
            // and its top at 2s+1. Each pair of neighbouring columns forms two triangles.
            int b = s * 2, t = b + 1, bn = (s + 1) * 2, tn = bn + 1;
            indices.Add(b); indices.Add(t); indices.Add(bn);
            indices.Add(bn); indices.Add(t); indices.Add(tn);
        }
        int baseCenter = vertices.Count;
        vertices.Add(Vector3.Zero);
        normals.Add(Vector3.Down);
        uvs.Add(new Vector2(0.5f, 0.5f));
        tangents.Add(Vector2.Right);

        // The cap ring has its own vertices because its normals and planar UVs differ from the
        // side's at the same positions. The modulo closes the fan without a duplicate seam vertex.
        int baseStart = vertices.Count;
        for (int i = 0; i < seg; i++)
        {
            float angle = (float)i / seg * MathF.PI * 2f;
            float cos = MathF.Cos(angle);
            float sin = MathF.Sin(angle);
            vertices.Add(new Vector3(cos * baseRadius, 0, sin * baseRadius));
            normals.Add(Vector3.Down);
            uvs.Add(new Vector2(0.5f + cos * 0.5f, 0.5f + sin * 0.5f));
            tangents.Add(Vector2.Right);
        }
        for (int i = 0; i < seg; i++)
        {
            int next = (i + 1) % seg;
            indices.Add(baseCenter);
            indices.Add(baseStart + next);
            // The base fan lists the ring in the opposite order to the top fan, so the two caps
            // wind oppositely, matching their Down and Up normals.
            indices.Add(baseStart + i);
        }

        int topCenter = vertices.Count;
        vertices.Add(new Vector3(0, length, 0));
        normals.Add(Vector3.Up);
        uvs.Add(new Vector2(0.5f, 0.5f));
        tangents.Add(Vector2.Right);

        int topStart = vertices.Count;
        for (int i = 0; i < seg; i++)
        {
            float angle = (float)i / seg * MathF.PI * 2f;
            float cos = MathF.Cos(angle);
            float sin = MathF.Sin(angle);
            vertices.Add(new Vector3(cos * topRadius, length, sin * topRadius));
            normals.Add(Vector3.Up);
            uvs.Add(new Vector2(0.5f + cos * 0.5f, 0.5f + sin * 0.5f));
            tangents.Add(Vector2.Right);
        }
        for (int i = 0; i < seg; i++)
        {
            int next = (i + 1) % seg;
            indices.Add(topCenter);
            indices.Add(topStart + i);
            indices.Add(topStart + next);
        }

        var arrays = new Godot.Collections.Array();
        // Any array slot that is not filled below stays empty after the resize.
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = vertices.ToArray();
        arrays[(int)Mesh.ArrayType.Normal] = normals.ToArray();
        arrays[(int)Mesh.ArrayType.TexUV] = uvs.ToArray();
        arrays[(int)Mesh.ArrayType.TexUV2] = tangents.ToArray();
        arrays[(int)Mesh.ArrayType.Index] = indices.ToArray();

        var am = new ArrayMesh();
        am.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        return am;
    }
}
