using System;
using System.Buffers;
using System.Collections.Concurrent;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;

namespace Zalteno.Core.World.Terrain;

/// <summary>
/// Raw mesh arrays for one terrain chunk, built by <see cref="ChunkMesher"/>.
///
/// Attributes is RGBA per vertex: R temperature, G moisture, B slope, and A the signed lateral
/// offset from the nearest painted road (0 where no road is painted).
/// </summary>
public sealed class ChunkMeshData
{
    /// <summary>
    /// Tangents and Attributes both use four floats per vertex.
    /// </summary>
    public const int AttributeStride = 4;
    public required Vector3[] Vertices { get; init; }
    public required Vector3[] Normals { get; init; }
    public required float[] Tangents { get; init; }
    public required float[] Attributes { get; init; }
    public required int[] Indices { get; init; }
    /// <summary>
    /// Four floats per vertex: the ground damage there (the overlay's damage, or the negated
    /// painted water bed where there is none), then the road paint's lateral offset, half-width
    /// and along-road distance.
    /// </summary>
    public required float[] SurfaceDamage { get; init; }
    /// <summary>
    /// One height per vertex for the collision body. Null when no collision was requested.
    /// </summary>
    public float[] CollisionHeights { get; init; }
    /// <summary>
    /// The overlay version this mesh was built against.
    /// </summary>
    public int OverlayVersion { get; init; }
    /// <summary>
    /// Four floats per vertex. Floats 0–2: on a border vertex, the height it takes when the
    /// neighbour across that border is one, two or three levels coarser — interpolated along the
    /// edge between every second, fourth or eighth vertex.
    ///
    /// Float 3: the edge code of the vertex (0 inside, 1–4 for south, north, west, east) plus the
    /// ridge term scaled by <see cref="ChunkMesher.RidgePacking"/>; read back with
    /// <see cref="ChunkMesher.EdgeOf"/> and <see cref="ChunkMesher.RidgeOf"/>.
    /// </summary>
    public required float[] StitchHeights { get; init; }
    /// <summary>
    /// Four floats per vertex — two pairs of x and z height gradients taken over two and four
    /// cells — filled only within <see cref="ChunkMesher.NormalBlendRows"/> of a border, where a
    /// coarser neighbour's normals are blended in.
    /// </summary>
    public required float[] StitchGradients { get; init; }
}

/// <summary>
/// Pure mesh generation over the terrain surface: a square grid of height vertices with the
/// overlay's runtime height delta added, lit with central-difference normals and wound so the
/// front face points at the sky. The sampling pads are rented, so it can run on any thread.
/// </summary>
public static class ChunkMesher
{
    /// <summary>
    /// How many rows in from a border a coarser neighbour's normals are blended in.
    /// </summary>
    public const int NormalBlendRows = 4;

    /// <summary>The widest gradient step used for border normals, as a power of two.</summary>
    public const int MaxNormalExponent = 2;

    /// <summary>The deepest level difference border heights are pulled across.</summary>
    public const int MaxCollapse = 3;

    /// <summary>
    /// Samples padded beyond each border; it must cover the widest gradient reach (1 &lt;&lt;
    /// MaxNormalExponent = 4) and the ridge's reach of Apron.
    /// </summary>
    private const int Apron = 4;

    /// <summary>Scale of the ridge term packed beside the edge code, keeping it under half a unit.</summary>
    public const float RidgePacking = 0.45f;

    /// <summary>
    /// The slope is multiplied by this before clamping, so a slope of 1/12 already gives a ridge of
    /// ±1.
    /// </summary>
    public const float RidgeGain = 12f;

    /// <summary>
    /// One index array is shared by every mesh of the same resolution, so callers must not modify
    /// it.
    /// </summary>
    private static readonly ConcurrentDictionary<int, int[]> IndexCache = new();

    /// <summary>Build raw mesh arrays; the chunk store turns them into an ArrayMesh.</summary>
    public static ChunkMeshData Build(TerrainSurface surface, float originX, float originZ,
        float size, int resolution, bool withCollision)
    {
        // Example: resolution 32 gives side 33, count 1089, step size / 32 and padSide 41.
        var side = resolution + 1;
        var count = side * side;
        var step = size / resolution;
        var positions = new Vector3[count];
        var normals = new Vector3[count];
        var tangents = new float[count * ChunkMeshData.AttributeStride];
        var surfaceAttributes = new float[count * ChunkMeshData.AttributeStride];
        var stitchHeights = new float[count * 4];
        var stitchGradients = new float[count * 4];
        var padSide = side + 2 * Apron;
        var padCount = padSide * padSide;
        // Rented arrays may be longer than padCount; only the first padCount entries are used, and
        // all four are returned in finally.
        var pad = ArrayPool<TerrainSample>.Shared.Rent(padCount);
        var heights = ArrayPool<float>.Shared.Rent(padCount);
        var deltas = ArrayPool<float>.Shared.Rent(padCount);
        var damages = ArrayPool<float>.Shared.Rent(padCount);
        var surfaceDamage = new float[count * 4];
        try
        {
            // The pad starts Apron steps before the origin, so vertex (gx, gz) sits at pad index
            // (gz + Apron) * padSide + gx + Apron.
            SamplePad(surface, originX - Apron * step, originZ - Apron * step, step, padSide, pad, heights, deltas, damages);
            FillVertices(positions, normals, tangents, surfaceAttributes, stitchGradients, stitchHeights,
                pad, heights, deltas, side, padSide, step);
            // Must follow FillVertices: it reads the final heights and adds edge codes onto the
            // ridge term already written.
            StitchTargets(positions, stitchHeights, side);
            // Road paint is sampled only for steps of 16 or less and where it touches the chunk;
            // otherwise every vertex gets RoadPaint.None.
            var painted = step <= 16f && surface.Field.Civil.PaintTouches(originX, originZ, size);
            for (var gz = 0; gz < side; gz++)
            {
                for (var gx = 0; gx < side; gx++)
                {
                    var vertex = gz * side + gx;
                    var padded = (gz + Apron) * padSide + gx + Apron;
                    var paint = painted
                        ? surface.Field.Civil.Paint(originX + gx * step, originZ + gz * step, step)
                        : RoadPaint.None;
                    surfaceDamage[vertex * 4] = damages[padded];
                    surfaceDamage[vertex * 4 + 1] = paint.Lateral;
                    surfaceDamage[vertex * 4 + 2] = paint.HalfWidth;
                    surfaceDamage[vertex * 4 + 3] = paint.Along;
                    // This replaces the overlay delta that FillVertices stored in channel A.
                    surfaceAttributes[vertex * ChunkMeshData.AttributeStride + 3] = paint.SignedLateral;
                }
            }
        }
        finally
        {
            ArrayPool<TerrainSample>.Shared.Return(pad);
            ArrayPool<float>.Shared.Return(heights);
            ArrayPool<float>.Shared.Return(deltas);
            ArrayPool<float>.Shared.Return(damages);
        }
        return new ChunkMeshData
        {
            Vertices = positions,
            Normals = normals,
            Tangents = tangents,
            Attributes = surfaceAttributes,
            Indices = IndicesFor(resolution),
            SurfaceDamage = surfaceDamage,
            StitchHeights = stitchHeights,
            StitchGradients = stitchGradients,
            CollisionHeights = withCollision ? ExtractCollision(positions, count) : null,
            OverlayVersion = surface.Overlay.Version,
        };
    }

    private static void SamplePad(TerrainSurface surface, float originX, float originZ, float step, int padSide,
        TerrainSample[] pad, float[] heights, float[] deltas, float[] damages)
    {
        surface.Field.SampleGrid(originX, originZ, step, padSide, padSide, pad);
        // The extent step * (padSide - 1) spans the whole pad; when the overlay misses it, heights
        // stay raw and deltas are zero.
        if (!surface.Overlay.Touches(originX, originZ, step * (padSide - 1)))
        {
            for (var row = 0; row < padSide; row++)
            {
                var z = originZ + row * step;
                for (var column = 0; column < padSide; column++)
                {
                    var index = row * padSide + column;
                    heights[index] = pad[index].Height;
                    deltas[index] = 0f;
                    damages[index] = -surface.Field.PaintedWaterBed(originX + column * step, z);
                }
            }
            return;
        }
        for (var row = 0; row < padSide; row++)
        {
            var z = originZ + row * step;
            var rowStart = row * padSide;
            for (var column = 0; column < padSide; column++)
            {
                var index = rowStart + column;
                var x = originX + column * step;
                var delta = surface.Overlay.DeltaAt(x, z);
                var damage = surface.Overlay.DamageAt(x, z);
                deltas[index] = delta;
                // Positive overlay damage wins; otherwise the painted water bed is stored negated,
                // so the sign tells the two apart.
                damages[index] = damage > 0f ? damage : -surface.Field.PaintedWaterBed(x, z);
                heights[index] = pad[index].Height + delta;
            }
        }
    }

    /// <summary>The edge code packed into a stitch float: 0 inside, 1–4 on an edge.</summary>
    public static int EdgeOf(float packed)
        => (int)MathF.Floor(packed + 0.5f);

    /// <summary>The ridge term packed into a stitch float, in <c>[-1, 1]</c>.</summary>
    public static float RidgeOf(float packed)
        => (packed - EdgeOf(packed)) / RidgePacking;

    /// <summary>How far the height at a padded sample stands above the average of the four
    /// samples an apron away, as a gained and clamped slope in <c>[-1, 1]</c>.</summary>
    public static float Ridge(float[] heights, int padded, int padSide, float step)
    {
        // The padded index must be at least Apron from each pad edge. Example: centre 10, around
        // average 9, step 2 gives reach 8 and -((9 - 10) / 8) * 12 = 1.5, clamped to 1.
        var centre = heights[padded];
        var around = heights[padded + Apron] + heights[padded - Apron]
            + heights[padded + Apron * padSide] + heights[padded - Apron * padSide];
        var reach = Apron * step;
        return Math.Clamp(-((0.25f * around - centre) / reach) * RidgeGain, -1f, 1f);
    }

    private static void FillVertices(Vector3[] vertices, Vector3[] normals, float[] tangents, float[] attributes,
        float[] stitchGradients, float[] stitchHeights, TerrainSample[] pad, float[] heights, float[] deltas,
        int side, int padSide, float step)
    {
        // Central differences span two cells, one on each side of the vertex.
        var span = 2f * step;
        var inverseSpan = 1f / span;
        var last = side - 1;
        for (var gz = 0; gz < side; gz++)
        {
            for (var gx = 0; gx < side; gx++)
            {
                var vertex = gz * side + gx;
                var padded = (gz + Apron) * padSide + gx + Apron;
                vertices[vertex] = new Vector3(gx * step, heights[padded], gz * step);
                var dx = heights[padded + 1] - heights[padded - 1];
                var dz = heights[padded + padSide] - heights[padded - padSide];
                var gradientX = dx * inverseSpan;
                var gradientZ = dz * inverseSpan;
                // Wider gradients are stored only within NormalBlendRows of a border; elsewhere
                // they stay zero, since Stitched never uses them there.
                if (Math.Min(Math.Min(gx, gz), Math.Min(last - gx, last - gz)) < NormalBlendRows)
                {
                    var gradients = vertex * 4;
                    for (var exponent = 1; exponent <= MaxNormalExponent; exponent++)
                    {
                        // Reach 2 and 4 give gradients over 4 and 8 cells, matching neighbours one
                        // and two levels coarser.
                        var reach = 1 << exponent;
                        var inverse = 1f / (2f * step * reach);
                        stitchGradients[gradients + (exponent - 1) * 2] =
                            (heights[padded + reach] - heights[padded - reach]) * inverse;
                        stitchGradients[gradients + (exponent - 1) * 2 + 1] =
                            (heights[padded + reach * padSide] - heights[padded - reach * padSide]) * inverse;
                    }
                }
                // The y component is 1 before normalising, so the normal always points upward.
                normals[vertex] = new Vector3(-gradientX, 1f, -gradientZ).Normalized();
                var tangent = new Vector3(1f, gradientX, 0f).Normalized();
                var t = vertex * ChunkMeshData.AttributeStride;
                tangents[t] = (float)tangent.X;
                tangents[t + 1] = (float)tangent.Y;
                tangents[t + 2] = (float)tangent.Z;
                // The fourth tangent float is the bitangent sign Godot reads.
                tangents[t + 3] = -1f;
                attributes[t] = pad[padded].Temperature;
                attributes[t + 1] = pad[padded].Moisture;
                attributes[t + 2] = TerrainField.SlopeFromDeltas(dx, dz, span);
                attributes[t + 3] = deltas[padded];
                // Only the ridge term is written here; StitchTargets later adds the edge code for
                // border vertices.
                stitchHeights[vertex * 4 + 3] = RidgePacking * Ridge(heights, padded, padSide, step);
            }
        }
    }

    private static void StitchTargets(Vector3[] vertices, float[] stitch, int side)
    {
        // Edge codes: 1 is the gz = 0 row (south), 2 the last row (north), 3 column 0 (west), and
        // 4 the last column (east).
        Targets(vertices, stitch, side, 1, i => i);
        Targets(vertices, stitch, side, 2, i => (side - 1) * side + i);
        Targets(vertices, stitch, side, 3, i => i * side);
        Targets(vertices, stitch, side, 4, i => i * side + side - 1);
    }

    private static void Targets(Vector3[] vertices, float[] stitch, int side, int edge, Func<int, int> index)
    {
        // Corners are skipped, so they keep edge code 0 and Stitched never moves their height.
        for (var along = 1; along < side - 1; along++)
        {
            var vertex = index(along);
            for (var collapse = 1; collapse <= MaxCollapse; collapse++)
            {
                var stride = 1 << collapse;
                // Example: along 5 with stride 4 gives start 4 and offset 1, a lerp a quarter of
                // the way from vertex 4 to vertex 8. Where start + stride passes the edge, the
                // vertex keeps its own height.
                var start = along / stride * stride;
                var offset = along - start;
                stitch[vertex * 4 + collapse - 1] = offset == 0 || start + stride >= side
                    ? (float)vertices[vertex].Y
                    : TerrainNoise.Lerp((float)vertices[index(start)].Y, (float)vertices[index(start + stride)].Y,
                        (float)offset / stride);
            }
            // Added onto the ridge term already in this slot.
            stitch[vertex * 4 + 3] += edge;
        }
    }

    /// <summary>
    /// Copies of a mesh's vertices and normals with its borders fitted to coarser neighbours:
    /// border heights pulled onto the neighbour's coarser line and normals near the border taken
    /// from the wider gradients.
    /// </summary>
    public static (Vector3[], Vector3[]) Stitched(ChunkMeshData data, int resolution, ChunkNeighbours neighbours)
    {
        var side = resolution + 1;
        // Clones leave the built data untouched, so it can be stitched again when the neighbours
        // change.
        var vertices = (Vector3[])data.Vertices.Clone();
        var normals = (Vector3[])data.Normals.Clone();
        // Ordered to match edge codes 1–4, indexed by edge - 1.
        Span<int> levels = [neighbours.South, neighbours.North, neighbours.West, neighbours.East];
        for (var gz = 0; gz < side; gz++)
        {
            for (var gx = 0; gx < side; gx++)
            {
                var vertex = gz * side + gx;
                var edge = EdgeOf(data.StitchHeights[vertex * 4 + 3]);
                if (edge > 0 && levels[edge - 1] >= 1)
                {
                    // Level differences above MaxCollapse use the three-level target.
                    var collapse = Math.Min(levels[edge - 1], MaxCollapse);
                    vertices[vertex].Y = data.StitchHeights[vertex * 4 + collapse - 1];
                }
                // Capped because gradients are stored only for exponents 1 and 2.
                var exponent = Math.Min(NormalExponent(gx, gz, side, neighbours), MaxNormalExponent);
                if (exponent >= 1)
                {
                    var gradientX = data.StitchGradients[vertex * 4 + (exponent - 1) * 2];
                    var gradientZ = data.StitchGradients[vertex * 4 + (exponent - 1) * 2 + 1];
                    normals[vertex] = new Vector3(-gradientX, 1f, -gradientZ).Normalized();
                }
            }
        }
        return (vertices, normals);
    }

    /// <summary>
    /// The gradient exponent a vertex's normal should use: the strongest level difference of a
    /// coarser neighbour within <see cref="NormalBlendRows"/>, faded with distance from it.
    /// </summary>
    public static int NormalExponent(int gx, int gz, int side, ChunkNeighbours neighbours)
    {
        var last = side - 1;
        var west = gx;
        var east = last - gx;
        var south = gz;
        var north = last - gz;
        var strongest = 0f;

        // Example: difference 2 at one row in gives 2 * (1 - 1/4) = 1.5, which rounds to 2;
        // difference 1 at two rows gives 0.5, which rounds to even, 0.
        void Consider(int difference, int rows)
        {
            if (difference <= 0 || rows >= NormalBlendRows)
            {
                return;
            }
            var weight = difference * (1f - rows / (float)NormalBlendRows);
            if (weight > strongest)
            {
                strongest = weight;
            }
        }

        Consider(neighbours.West, west);
        Consider(neighbours.East, east);
        Consider(neighbours.South, south);
        Consider(neighbours.North, north);
        // A diagonal neighbour counts only when the vertex is within range of both of its borders.
        Consider(neighbours.SouthWest, Math.Max(west, south));
        Consider(neighbours.SouthEast, Math.Max(east, south));
        Consider(neighbours.NorthWest, Math.Max(west, north));
        Consider(neighbours.NorthEast, Math.Max(east, north));
        return (int)MathF.Round(strongest);
    }

    private static float[] ExtractCollision(Vector3[] vertices, int vertexCount)
    {
        var heights = new float[vertexCount];
        for (var i = 0; i < vertexCount; i++)
        {
            heights[i] = (float)vertices[i].Y;
        }
        return heights;
    }

    private static int[] IndicesFor(int resolution)
        => IndexCache.GetOrAdd(resolution, res =>
        {
            var side = res + 1;
            // Two triangles per cell, six indices each; the vertex order fixes which face is
            // front.
            var indices = new int[res * res * 6];
            var next = 0;
            for (var gz = 0; gz < res; gz++)
            {
                for (var gx = 0; gx < res; gx++)
                {
                    var topLeft = gz * side + gx;
                    var topRight = topLeft + 1;
                    var bottomLeft = topLeft + side;
                    var bottomRight = bottomLeft + 1;
                    indices[next++] = topLeft;
                    indices[next++] = topRight;
                    indices[next++] = bottomLeft;
                    indices[next++] = topRight;
                    indices[next++] = bottomRight;
                    indices[next++] = bottomLeft;
                }
            }
            return indices;
        });
}
