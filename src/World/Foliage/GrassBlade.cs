/*
 * Builds three level-of-detail grass tuft meshes for Godot and caches each one the first time it
 * is requested. Lod maps a level to a blade count and a segment count and calls Build. Build takes
 * blades from Layout, which reseeds the same random generator on every call, so a lower level
 * keeps exactly the first blades of the full tuft. Reload replaces the cache array so that later
 * Lod calls rebuild the meshes.
 */
using System;
using Godot;
using Godot.Collections;
using Array = Godot.Collections.Array;

namespace Zalteno.Core.World.Foliage;

// Grass tuft mesh. One MultiMesh instance is not one blade but a tuft of several,
// laid out on the ground around that instance's own origin.
//
// Every LOD is built from the same per-tuft layout, so swapping meshes between LODs
// does not move a single blade; lower LODs just keep fewer blades and segments.

public static class GrassBlade
{
    public const float Height = 0.42f;
    public const int BladesPerInstance = 7;
    public const int MidBlades = 4;
    public const int FarBlades = 2;

    // Largest height scale of any blade in a tuft.
    public const float TallestBlade = 1.15f;

    /// <summary>
    /// X and Z give the root offset from the instance origin, LeanX and LeanZ form a unit
    /// horizontal lean direction, and Shade lies in [0, 1).
    /// </summary>
    private readonly record struct BladeLayout(float X, float Z, float LeanX, float LeanZ,
        float HeightScale, float WidthScale, float Shade);

    private const float TuftRadius = 0.085f;
    private const float RootHalfWidth = 0.022f;
    private const float TipHalfWidth = 0.009f;

    // Each LOD mesh is built the first time it is asked for.
    private static Mesh[] _lods = new Mesh[3];

    public static Mesh Lod(int level)
    {
        // The field is read once, so the lookup and the store use the same array even if Reload
        // swaps it. Any level above 1 gets the two-blade mesh, but a level outside 0..2 is outside
        // the array.
        var meshes = _lods;
        return meshes[level] ?? (meshes[level] = level switch
        {
            0 => Build(BladesPerInstance, segments: 3),
            1 => Build(MidBlades, segments: 2),
            _ => Build(FarBlades, segments: 1),
        });
    }

    /// Drops the cached meshes so the next Lod() call rebuilds them.
    public static void Reload() => _lods = new Mesh[3];

    // Fixed seed, so every LOD gets the same blade layout.
    private static BladeLayout[] Layout()
    {
        var rng = new Random(27221);
        var layout = new BladeLayout[BladesPerInstance];
        for (int i = 0; i < BladesPerInstance; i++)
        {
            // The step is the golden angle in radians, plus up to 0.5 rad of jitter. Changing the
            // order of the NextDouble calls changes the whole layout.
            float angle = i * 2.3999631f + (float)rng.NextDouble() * 0.5f;
            // The square root spreads roots evenly over the disc's area. For example, i=0 gives
            // 0.085·√(0.5/7) ≈ 0.023 and i=6 gives ≈ 0.082.
            float r = TuftRadius * MathF.Sqrt((i + 0.5f) / BladesPerInstance);
            float x = MathF.Cos(angle) * r;
            float z = MathF.Sin(angle) * r;
            // Blades lean roughly outward from the centre, within ±0.6 rad of their own angle.
            float leanAngle = angle + ((float)rng.NextDouble() - 0.5f) * 1.2f;
            layout[i] = new BladeLayout(
                X: x,
                Z: z,
                LeanX: MathF.Cos(leanAngle),
                LeanZ: MathF.Sin(leanAngle),
                HeightScale: Mathf.Lerp(TallestBlade, 0.62f, i / (float)(BladesPerInstance - 1))
                    * Mathf.Lerp(0.92f, 1f, (float)rng.NextDouble()),
                WidthScale: Mathf.Lerp(0.85f, 1.15f, (float)rng.NextDouble()),
                Shade: (float)rng.NextDouble());
        }
        return layout;
    }

    private static Mesh Build(int bladeCount, int segments)
    {
        BladeLayout[] layout = Layout();

        // For example, segments=3 gives 4 rings and 8 vertices per blade, so 7 blades need 56
        // vertices and 126 indices.
        int rings = segments + 1;
        int vertsPerBlade = rings * 2;
        int vertCount = bladeCount * vertsPerBlade;

        var verts = new Vector3[vertCount];
        var normals = new Vector3[vertCount];
        var uvs = new Vector2[vertCount];
        var uv2s = new Vector2[vertCount];
        var customs = new float[vertCount * 4];
        int[] indices = new int[bladeCount * segments * 6];

        int ii = 0;
        for (int b = 0; b < bladeCount; b++)
        {
            BladeLayout blade = layout[b];

            float leanX = blade.LeanX;
            float leanZ = blade.LeanZ;

            int bladeBase = b * vertsPerBlade;
            // This vector is horizontal and perpendicular to the lean direction, because its dot
            // product with (leanX, 0, leanZ) is zero.
            var right = new Vector3(leanZ, 0f, -leanX);
            var normal = new Vector3(leanX, 0.25f, leanZ).Normalized();
            float height = Height * blade.HeightScale;
            // The integer part holds the blade index and the fraction holds shade in [0, 0.9), so
            // the two can be split apart again.
            float baseAmp = b + blade.Shade * 0.9f;

            for (int j = 0; j < rings; j++)
            {
                // t runs from 0 at the root to 1 at the tip. Because segments is at least 1,
                // rings-1 is never zero.
                float t = j / (float)(rings - 1);
                float y = t * height;
                float halfW = Mathf.Lerp(RootHalfWidth, TipHalfWidth, t) * blade.WidthScale;
                for (int k = 0; k < 2; k++)
                {
                    int vi = bladeBase + j * 2 + k;
                    Vector3 edge = right * (k == 0 ? -halfW : halfW);
                    verts[vi] = new Vector3(blade.X, y, blade.Z) + edge;
                    normals[vi] = normal;
                    uvs[vi] = new Vector2(k, t);
                    uv2s[vi] = new Vector2(leanX, leanZ);

                    // Four floats per vertex, matching the RgbaFloat custom format set below.
                    int ci = vi * 4;
                    customs[ci] = edge.X;
                    customs[ci + 1] = edge.Y;
                    customs[ci + 2] = edge.Z;
                    customs[ci + 3] = baseAmp;
                }
            }

            for (int s = 0; s < segments; s++)
            {
                // r0 and r1 are the left and right vertices of the lower ring, and r2 and r3 are
                // those of the ring above. The two triangles share the r1–r2 diagonal.
                int r0 = bladeBase + s * 2;
                int r1 = r0 + 1;
                int r2 = r0 + 2;
                int r3 = r0 + 3;
                indices[ii++] = r0;
                indices[ii++] = r2;
                indices[ii++] = r1;

                indices[ii++] = r1;
                indices[ii++] = r2;
                indices[ii++] = r3;
            }
        }

        var arrays = new Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = verts;
        arrays[(int)Mesh.ArrayType.Normal] = normals;
        arrays[(int)Mesh.ArrayType.TexUV] = uvs;
        arrays[(int)Mesh.ArrayType.TexUV2] = uv2s;
        arrays[(int)Mesh.ArrayType.Custom0] = customs;
        arrays[(int)Mesh.ArrayType.Index] = indices;

        // This tells Godot to read the customs array as four floats per vertex.
        const Mesh.ArrayFormat flags = (Mesh.ArrayFormat)((long)Mesh.ArrayCustomFormat.RgbaFloat
            << (int)Mesh.ArrayFormat.FormatCustom0Shift);

        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays, null, null, flags);
        // These fixed bounds replace the computed ones. They reach ±0.8 horizontally and 0.6762
        // upward, more than the blades themselves occupy.
        mesh.CustomAabb = new Aabb(new Vector3(-0.8f, 0f, -0.8f), new Vector3(1.6f, 0.6762f, 1.6f));
        return mesh;
    }
}
