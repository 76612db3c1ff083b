/*
 * Turns a square patch of a terrain surface into mesh arrays. The field is sampled on a grid one
 * step wider than the chunk on each side, with overlay delta and damage added, in pooled buffers
 * that are returned before Build ends. Vertex positions are relative to the chunk origin. Normals
 * use central differences, which are widened near coarser neighbours. Border heights are then
 * lerped to match coarser neighbours. Triangle indices come from a cache shared across threads.
 * The result also records the neighbour levels and the overlay version it was built from.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using Godot;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.World.Terrain;

/// <summary>
/// Holds a built chunk's per-vertex arrays, all indexed by lattice position z * side + x.
/// </summary>
public sealed class ChunkMeshData
{
    public required Vector3[] Vertices { get; init; }
    public required Vector3[] Normals { get; init; }
    /// <summary>
    /// Four floats per vertex: the normalized tangent's X, Y and Z, then -1 as the bitangent sign.
    /// </summary>
    public required float[] Tangents { get; init; }
    public required float[] Attributes { get; init; }
    public const int AttributeStride = 4;
    public required int[] Indices { get; init; }

    // Per vertex, four floats: the overlay's damage in the first, the
    // rest zero.
    public required float[] SurfaceDamage { get; init; }

    // Filled only when the chunk is built with collision: the vertex
    // heights, overlay included.
    public float[]? CollisionHeights { get; init; }
    public ChunkNeighbours Neighbours { get; init; }
    /// <summary>
    /// The overlay's Version, read once the arrays are filled.
    /// </summary>
    public int OverlayVersion { get; init; }
}

// Builds a chunk's mesh arrays from the terrain surface on a
// (resolution + 1)² lattice.
public static class ChunkMesher
{
    public static ChunkMeshData Build(TerrainSurface surface,
        float originX, float originZ, float size, int resolution,
        ChunkNeighbours neighbours, bool withCollision)
    {
        // s is the lattice side. For example, resolution 32 gives 33 vertices per side, 1089
        // vertices, and step = size / 32.
        int s = resolution + 1;
        int count = s * s;
        float step = size / resolution;

        var vertices = new Vector3[count];
        var normals = new Vector3[count];
        var tangents = new float[count * 4];
        var attributes = new float[count * 4];
        var surfaceDamage = new float[count * 4];

        // Padded grid, one step wider on each side, for the 4-tap
        // central differences.
        int padSide = s + 2;
        // For resolution 32, padSide is 35 and padCount is 1225.
        int padCount = padSide * padSide;
        // Rented arrays may be longer than padCount, and only the first padCount entries are read.
        // The finally block returns them even if building throws, so none of them may escape
        // Build.
        var pad = ArrayPool<TerrainSample>.Shared.Rent(padCount);
        var flatHeights = ArrayPool<float>.Shared.Rent(padCount);
        var flatDeltas = ArrayPool<float>.Shared.Rent(padCount);
        var flatDamages = ArrayPool<float>.Shared.Rent(padCount);
        try
        {
            // Shifting the origin back one step makes pad cell (1, 1) land on the chunk's first
            // vertex.
            SamplePad(surface, originX - step, originZ - step,
                step, padSide, pad, flatHeights, flatDeltas, flatDamages);
            FillVertices(vertices, normals, tangents, attributes, pad, flatHeights,
                flatDeltas, s, padSide, step, surface, originX, originZ, neighbours);
            // Stitching runs after FillVertices, so normals, tangents and attributes come from
            // unstitched heights, and only the Y of border vertices changes.
            StitchBorders(vertices, s, neighbours);

            // The padded grid starts one step before the chunk, so vertex
            // (x, z) reads pad cell (x + 1, z + 1).
            for (int z = 0; z < s; z++)
            for (int x = 0; x < s; x++)
            {
                int i = z * s + x;
                int gi = (z + 1) * padSide + (x + 1);
                // Only the first of each four floats is written; the rest keep the zero of the new
                // array.
                surfaceDamage[i * 4] = flatDamages[gi];
            }
        }
        finally
        {
            ArrayPool<TerrainSample>.Shared.Return(pad);
            ArrayPool<float>.Shared.Return(flatHeights);
            ArrayPool<float>.Shared.Return(flatDeltas);
            ArrayPool<float>.Shared.Return(flatDamages);
        }

        // Collision heights are copied after stitching, so they match the rendered border.
        return new ChunkMeshData
        {
            Vertices = vertices,
            Normals = normals,
            Tangents = tangents,
            Attributes = attributes,
            Indices = IndicesFor(resolution),
            SurfaceDamage = surfaceDamage,
            CollisionHeights = withCollision ? ExtractCollision(vertices, count) : null,
            Neighbours = neighbours,
            OverlayVersion = surface.Overlay.Version,
        };
    }

    // Samples the field on the padded grid in one call and adds the
    // overlay's delta and damage where the overlay touches the grid.
    private static void SamplePad(TerrainSurface surface, float originX, float originZ,
        float step, int padSide, TerrainSample[] pad, float[] heights,
        float[] deltas, float[] damages)
    {
        surface.Field.SampleGrid(originX, originZ, step, padSide, padSide, pad);

        int padCount = padSide * padSide;
        // If the overlay doesn't touch the padded square, the per-cell queries are skipped. The
        // zeroing is still needed because pooled buffers keep old contents.
        if (!surface.Overlay.Touches(originX, originZ, step * (padSide - 1)))
        {
            for (int i = 0; i < padCount; i++)
            {
                heights[i] = pad[i].Height;
                deltas[i] = 0.0f;
                damages[i] = 0.0f;
            }
            return;
        }

        for (int dz = 0; dz < padSide; dz++)
        {
            float pz = originZ + dz * step;
            int row = dz * padSide;
            for (int dx = 0; dx < padSide; dx++)
            {
                int i = row + dx;
                float px = originX + dx * step;
                float delta = surface.Overlay.DeltaAt(px, pz);
                float damage = surface.Overlay.DamageAt(px, pz);
                deltas[i] = delta;
                damages[i] = damage;
                // heights carries field plus overlay, while pad[i].Height stays the raw field
                // height.
                heights[i] = pad[i].Height + delta;
            }
        }
    }

    // Vertices, normals and tangents per lattice point; attributes hold
    // temperature, moisture, slope and the overlay's delta.
    private static void FillVertices(Vector3[] vertices, Vector3[] normals,
        float[] tangents, float[] attributes,
        TerrainSample[] pad, float[] heights, float[] deltas,
        int side, int padSide, float step, TerrainSurface surface,
        float originX, float originZ, ChunkNeighbours neighbours)
    {
        float twoStep = 2.0f * step;
        float atExponent = 1.0f / twoStep;
        // A flat neighbour set skips NormalExponent for every vertex.
        bool isFlat = neighbours.IsFlat;

        for (int gz = 0; gz < side; gz++)
        {
            for (int gx = 0; gx < side; gx++)
            {
                int v = gz * side + gx;
                int p = (gz + 1) * padSide + (gx + 1);
                float x = gx * step;
                float z = gz * step;

                vertices[v] = new Vector3(x, heights[p], z);

                // Exponent 0 takes the four pad cells one step away, which are 2 * step apart.
                int exponent = isFlat ? 0 : NormalExponent(gx, gz, side, neighbours);

                float heightE, heightW, heightN, heightS, dE, dN;
                if (exponent == 0)
                {
                    heightE = heights[p + 1];
                    heightW = heights[p - 1];
                    heightN = heights[p + padSide];
                    heightS = heights[p - padSide];
                    dE = twoStep;
                    atExponent = 1.0f / dE;
                }
                else
                {
                    // d is step * 2^exponent. For example, exponent 2 with step 1 samples 4 units
                    // to each side through surface.Height, reaching outside the padded grid.
                    float d = step * (1 << exponent);
                    float worldX = originX + x;
                    float worldZ = originZ + z;
                    heightE = surface.Height(worldX + d, worldZ);
                    heightW = surface.Height(worldX - d, worldZ);
                    heightN = surface.Height(worldX, worldZ + d);
                    heightS = surface.Height(worldX, worldZ - d);
                    dE = 2.0f * d;
                    atExponent = 1.0f / dE;
                }

                // Example: heightE 12, heightW 10 and spacing 2 give dhdx 1, so with dhdz 0 the
                // normal is (-1, 1, 0) normalized, about (-0.707, 0.707, 0).
                float dhdx = (heightE - heightW) * atExponent;
                float dhdz = (heightN - heightS) * atExponent;
                normals[v] = new Vector3(-dhdx, 1.0f, -dhdz).Normalized();

                Vector3 tangent = new Vector3(1.0f, dhdx, 0.0f).Normalized();
                int t = v * 4;
                tangents[t] = tangent.X;
                tangents[t + 1] = tangent.Y;
                tangents[t + 2] = tangent.Z;
                tangents[t + 3] = -1.0f;

                int a = v * 4;
                attributes[a] = pad[p].Temperature;
                attributes[a + 1] = pad[p].Moisture;
                // Slope uses the same differences and spacing as the normal.
                attributes[a + 2] = TerrainField.SlopeFromDeltas(heightE - heightW,
                    heightN - heightS, dE);
                attributes[a + 3] = deltas[p];
            }
        }
    }

    private const int NormalBlendRows = 4;

    // Near a border with a coarser neighbour the normal's sample distance
    // widens toward that neighbour's cell size, easing off over the outer
    // NormalBlendRows rows.
    private static int NormalExponent(int gx, int gz, int side, ChunkNeighbours neighbours)
    {
        int last = side - 1;
        int west = gx;
        int east = last - gx;
        int south = gz;
        int north = last - gz;
        float strongest = 0.0f;
        // The level difference fades linearly across the outer rows. Take West = 2. At gx 0 this
        // gives 2. At gx 1, 1.5 rounds to 2. At gx 2 it is 1. At gx 3, 0.5 rounds to even 0. Row 4
        // and beyond are ignored.
        void Consider(int difference, int rows)
        {
            if (difference <= 0 || rows >= NormalBlendRows) return;
            float amount = difference * (1.0f - rows / (float)NormalBlendRows);
            if (amount > strongest) strongest = amount;
        }
        Consider(neighbours.West, west);
        Consider(neighbours.East, east);
        Consider(neighbours.South, south);
        Consider(neighbours.North, north);
        // Corner neighbours use the larger of the two distances, so they only count where both
        // border bands overlap.
        Consider(neighbours.SouthWest, Math.Max(west, south));
        Consider(neighbours.SouthEast, Math.Max(east, south));
        Consider(neighbours.NorthWest, Math.Max(west, north));
        Consider(neighbours.NorthEast, Math.Max(east, north));
        // The strongest pull over all eight neighbours wins, rounded to the nearest integer with
        // ties to even.
        return (int)MathF.Round(strongest);
    }

    private static float[] ExtractCollision(Vector3[] vertices, int vertexCount)
    {
        var heights = new float[vertexCount];
        for (int i = 0; i < vertexCount; i++)
        {
            heights[i] = vertices[i].Y;
        }
        return heights;
    }

    // Along a border with a coarser neighbour, the vertices between that
    // neighbour's lattice points are lerped onto its straight edge so the
    // two meshes meet.
    private static void StitchBorders(Vector3[] vertices, int side, ChunkNeighbours neighbours)
    {
        // Each lambda maps a position along one border to its vertex index: row z = 0, row z =
        // side - 1, column x = 0 and column x = side - 1. Corner neighbours are not stitched.
        Collapse(vertices, side, neighbours.South, i => i);
        Collapse(vertices, side, neighbours.North, i => (side - 1) * side + i);
        Collapse(vertices, side, neighbours.West, i => i * side);
        Collapse(vertices, side, neighbours.East, i => i * side + side - 1);
    }

    private static void Collapse(Vector3[] vertices, int side, int levelDifference,
        Func<int, int> index)
    {
        // Zero or negative means the neighbour is as fine or finer, so the edge keeps its heights.
        if (levelDifference <= 0) return;
        // For a difference of 1 the stride is 2, and every second vertex becomes the average of
        // the two beside it.
        int stride = 1 << levelDifference;
        if (stride >= side) return;

        // Only whole strides are walked. Vertices at multiples of stride stay put as anchors, and
        // any beyond the last full stride keep their heights.
        for (int i = 0; i + stride < side; i += stride)
        {
            float start = vertices[index(i)].Y;
            float end = vertices[index(i + stride)].Y;
            for (int j = 1; j < stride; j++)
            {
                int at = index(i + j);
                var kept = vertices[at];
                // j / stride is the share along the span. For stride 4, j = 1 gives 0.25.
                kept.Y = TerrainNoise.Lerp(start, end, j / (float)stride);
                vertices[at] = kept;
            }
        }
    }

    /// <summary>
    /// Every chunk of one resolution gets the same cached array, so Indices must not be written to.
    /// </summary>
    private static readonly ConcurrentDictionary<int, int[]> IndexCache = new();

    private static int[] IndicesFor(int resolution) =>
        IndexCache.GetOrAdd(resolution, static res =>
        {
            int s = res + 1;
            // res * res quads at two triangles each, so resolution 2 gives 24 indices.
            var indices = new int[res * res * 6];
            int n = 0;
            for (int z = 0; z < res; z++)
            for (int x = 0; x < res; x++)
            {
                int i = z * s + x;
                int right = i + 1;
                int up = i + s;
                int upRight = up + 1;
                // Each quad splits along its right-to-up diagonal, with both triangles wound the
                // same way.
                indices[n++] = i;
                indices[n++] = right;
                indices[n++] = up;
                indices[n++] = right;
                indices[n++] = upRight;
                indices[n++] = up;
            }
            return indices;
        });
}
