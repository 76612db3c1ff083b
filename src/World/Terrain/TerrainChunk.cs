using Godot;
using Zalteno.Core.App;
using Variant = Godot.Variant;

namespace Zalteno.Core.World.Terrain;

public sealed partial class TerrainChunk : MeshInstance3D
{
    public Vector2I Coord { get; private set; }

    public int Lod { get; private set; }

    public float Size { get; private set; }

    public int Resolution { get; private set; }

    public Vector2 OriginXZ { get; private set; }

    public bool IsReady { get; private set; }

    public bool HasCollision => _shape is not null && _collider is { Disabled: false };

    private ArrayMesh? _mesh;

    private StaticBody3D? _body;

    private CollisionShape3D? _collider;

    private HeightMapShape3D? _shape;

    private OccluderInstance3D? _occluder;

    private ArrayOccluder3D? _occluderShape;

    // The occluder is a coarse grid of conservative tiles per chunk so occlusion follows the
    // terrain shape. Keeping it to this one resolution and only on near chunks bounds the cull
    // cost.
    private const int OccluderQuads = 4;

    /// <summary>
    /// Shared by every chunk because the occluder topology depends only on OccluderQuads.
    /// </summary>
    private static readonly int[] OccluderIndices = BuildOccluderIndices();

    // Seam stitching: the neighbours' state reaches the shader as per-instance edge and
    // corner parameters.
    private ChunkNeighbours _neighbours;

    public ChunkNeighbours Neighbours
    {
        get => _neighbours;
        set
        {
            // Skips the two shader parameter writes when the neighbour state has not changed.
            if (value == _neighbours)
                return;
            _neighbours = value;
            // Channel order is X=South, Y=North, Z=West, W=East, and the shader must read them in
            // that order. Corners follow the same rule below.
            SetInstanceShaderParameter(ParamStitchEdges, new Vector4
            {
                X = value.South,
                Y = value.North,
                Z = value.West,
                W = value.East,
            });
            SetInstanceShaderParameter(ParamStitchCorners, new Vector4
            {
                X = value.SouthWest,
                Y = value.SouthEast,
                Z = value.NorthWest,
                W = value.NorthEast,
            });
        }
    }

    private static readonly StringName ParamStitchEdges = new("stitch_edges");
    private static readonly StringName ParamStitchCorners = new("stitch_corners");
    private static readonly StringName ParamStitchStep = new("stitch_step");

    public int BuiltOverlayVersion { get; private set; }

    // Decal-only render layer: the dig/flatten stamps project only onto geometry
    // tagged with this bit.
    public const uint DecalLayer = 2048u;

    /// <summary>World-space XZ rectangle this chunk's CURRENT mesh covers.</summary>
    public Rect2 Bounds => new Rect2(OriginXZ, new Vector2(Size, Size));

    public void Configure(Vector2I coord, int lod, float size, int resolution)
    {
        Coord = coord;
        Lod = lod;
        Size = size;
        Resolution = resolution;
        // For example, coord (3, -2) with size 64 gives an origin of (192, -128).
        OriginXZ = new Vector2(coord.X * size, coord.Y * size);
        Name = $"Chunk_L{lod}_{coord.X}_{coord.Y}";
        Position = new Vector3(OriginXZ.X, 0f, OriginXZ.Y);
        // Each mesh-grid cell maps to (size / resolution) metres, so the stitch
        // offsets scale with the chunk's LOD.
        SetInstanceShaderParameter(ParamStitchStep, size / resolution);
        // Hidden until the whole grid is built and swapped in.
        Visible = false;
        IsReady = false;
    }

    /// <summary>
    /// Swaps in a built mesh, updates or disables the height-map collision and marks the
    /// chunk ready.
    /// </summary>
    public void Apply(ChunkMeshData data, Material? material)
    {
        ApplyMesh(data, material);
        // With no collision heights the collider is only disabled; the body and shape stay for
        // later reuse.
        if (data.CollisionHeights is not null)
            ApplyCollision(data.CollisionHeights);
        else
            RemoveCollision();

        BuiltOverlayVersion = data.OverlayVersion;
        // Set last, after mesh, occluder and collision are all in place.
        IsReady = true;
    }

    private void ApplyMesh(ChunkMeshData data, Material? material)
    {
        using var arrays = new Godot.Collections.Array();
        // AddSurfaceFromArrays expects an array of exactly ArrayType.Max slots; slots not assigned
        // below stay null and are left out of the surface.
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = data.Vertices;
        arrays[(int)Mesh.ArrayType.Normal] = data.Normals;
        arrays[(int)Mesh.ArrayType.Tangent] = data.Tangents;
        arrays[(int)Mesh.ArrayType.Index] = data.Indices;
        // Custom0: per-vertex surface attributes.
        arrays[(int)Mesh.ArrayType.Custom0] = data.Attributes;
        // Custom1: stamped surface damage.
        arrays[(int)Mesh.ArrayType.Custom1] = data.SurfaceDamage;
        // Custom2/Custom3: edge heights and directional stitch gradients for the seams.
        arrays[(int)Mesh.ArrayType.Custom2] = data.StitchHeights;
        arrays[(int)Mesh.ArrayType.Custom3] = data.StitchGradients;

        // All four custom channels are uploaded as RGBA floats.
        long customFormat = (long)Mesh.ArrayCustomFormat.RgbaFloat;
        // Each custom channel has its own bit field in the format flags, so the same RgbaFloat
        // value is shifted into all four fields.
        var format = (Mesh.ArrayFormat)(
            customFormat << (int)Mesh.ArrayFormat.FormatCustom0Shift |
            customFormat << (int)Mesh.ArrayFormat.FormatCustom1Shift |
            customFormat << (int)Mesh.ArrayFormat.FormatCustom2Shift |
            customFormat << (int)Mesh.ArrayFormat.FormatCustom3Shift);
        // The new mesh is assigned before the old one is disposed, so the node never points at a
        // disposed mesh.
        var old = _mesh;
        _mesh = new ArrayMesh();
        _mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays, null, null, format);
        Mesh = _mesh;
        MaterialOverride = material;
        old?.Dispose();

        ApplyOccluder(data.Vertices);
    }

    /// <summary>
    /// Builds the coarse conservative occluder for this chunk: one block grid per chunk
    /// whose outline corners sit on mesh vertices. Each corner's height is the MINIMUM
    /// terrain height over a window around it, sunk slightly below, so the union of the
    /// tiles ENCLOSES the terrain shape instead of cutting across it. Flat chunks get none.
    /// </summary>
    private void ApplyOccluder(Vector3[] vertices)
    {
        // The occluder only serves the player's runtime camera. Headless runs have no frustum
        // culling to feed.
        if (LaunchOptions.Headless || Lod > 3 || Resolution < 4)
        {
            DisableOccluder();
            return;
        }

        // Vertices are laid out row by row, gridSize per row, indexed z * gridSize + x. For
        // example, Resolution 32 gives gridSize 33 and blockSpan 8.
        int gridSize = Resolution + 1;
        int blockSpan = Resolution / OccluderQuads;
        // A vertex array shorter than the full grid would index out of range in the scan.
        if (blockSpan < 1 || vertices.Length < gridSize * gridSize)
        {
            DisableOccluder();
            return;
        }

        // Four quads per side need five outline corners per side, 25 in all.
        int block = OccluderQuads + 1;
        var occluder = new Vector3[block * block];

        // Conservative level: one and a half metres plus 0.6 per LOD level below the
        // minimum, so the tiles' tops stay under the mesh.
        float sink = 1.5f + 0.6f * Lod;

        float groundMin = float.MaxValue;
        float groundMax = float.MinValue;
        for (int bz = 0; bz < block; bz++)
        {
            // The scan window spans half a block either side of the outline corner, so the
            // minimum is conservative between grid vertices.
            int centerZ = System.Math.Min(bz * blockSpan, Resolution);
            int z0 = System.Math.Max(0, centerZ - blockSpan / 2);
            int z1 = System.Math.Min(Resolution, centerZ + blockSpan / 2);
            for (int bx = 0; bx < block; bx++)
            {
                int centerX = System.Math.Min(bx * blockSpan, Resolution);
                int x0 = System.Math.Max(0, centerX - blockSpan / 2);
                int x1 = System.Math.Min(Resolution, centerX + blockSpan / 2);

                float minH = float.MaxValue;
                for (int z = z0; z <= z1; z++)
                {
                    int row = z * gridSize;
                    for (int x = x0; x <= x1; x++)
                    {
                        float h = vertices[row + x].Y;
                        if (h < minH) minH = h;
                        // groundMax covers every scanned vertex, while groundMin only takes the
                        // per-window minima.
                        if (h > groundMax) groundMax = h;
                    }
                }
                if (minH < groundMin) groundMin = minH;

                // The corner keeps the vertex's X/Z, but its height is the window minimum minus
                // the sink, not the vertex height.
                Vector3 corner = vertices[centerZ * gridSize + centerX];
                occluder[bz * block + bx] = new Vector3(corner.X, minH - sink, corner.Z);
            }
        }

        // Flat chunks get no occluder: it would gain little and could occlude the
        // surrounding ridges from directly above.
        if (groundMax < 2.0f && groundMax - groundMin < 4.0f)
        {
            DisableOccluder();
            return;
        }

        // Created once and then reused across pool cycles. It is hidden, never freed, while
        // unused.
        if (_occluder is null)
        {
            _occluderShape = new ArrayOccluder3D();
            _occluder = new OccluderInstance3D
            {
                Name = "Occluder",
                Occluder = _occluderShape,
            };
            AddChild(_occluder);
        }

        // _occluderShape is always created together with _occluder, so it is non-null here.
        _occluderShape!.SetArrays(occluder, OccluderIndices);
        _occluder.Visible = true;
    }

    private void DisableOccluder()
    {
        if (_occluder is not null)
            _occluder.Visible = false;
    }

    /// <summary>
    /// Two triangles per quad, (i0, i0+1, i0+Block) and (i0+1, i0+Block+1, i0+Block), giving 4 * 4
    /// * 6 = 96 indices into the 25 corners.
    /// </summary>
    private static int[] BuildOccluderIndices()
    {
        const int Block = OccluderQuads + 1;
        var indices = new int[OccluderQuads * OccluderQuads * 6];
        int n = 0;
        for (int bz = 0; bz < OccluderQuads; bz++)
        {
            for (int bx = 0; bx < OccluderQuads; bx++)
            {
                int i0 = bz * Block + bx;
                indices[n++] = i0;
                indices[n++] = i0 + 1;
                indices[n++] = i0 + Block;
                indices[n++] = i0 + 1;
                indices[n++] = i0 + Block + 1;
                indices[n++] = i0 + Block;
            }
        }
        return indices;
    }


    private void ApplyCollision(float[] heights)
    {
        int gridSize = Resolution + 1;
        // For example, Size 64 with Resolution 32 gives a 2 m step.
        float step = Size / Resolution;

        if (_body is null)
        {
            // Terrain sits on layer 1 and queries nothing itself.
            _body = new StaticBody3D { Name = "Collision", CollisionLayer = 1, CollisionMask = 0 };
            _collider = new CollisionShape3D { Name = "Shape" };
            _body.AddChild(_collider);
            AddChild(_body);
        }

        // The heights must hold gridSize * gridSize values, since width and depth are both
        // gridSize.
        if (_shape is null || _shape.MapWidth != gridSize)
        {
            // The shape is only rebuilt when the grid size changes; otherwise the heights
            // are updated in place.
            _shape = new HeightMapShape3D { MapWidth = gridSize, MapDepth = gridSize };
            _collider!.Shape = _shape;
        }

        _shape.MapData = heights;
        _collider!.Disabled = false;

        // The height-map spans MapWidth = gridSize points, i.e. (gridSize - 1) = Resolution
        // SPACES, so each space is one mesh step.
        _collider.Scale = new Vector3(step, 1f, step);

        // The height-map is centred on its origin; shift it to cover [0, Size].
        _collider.Position = new Vector3(Size * 0.5f, 0f, Size * 0.5f);
    }

    /// <summary>
    /// Makes a chunk inert before it goes back into the pool: hidden, without mesh,
    /// collision or occluder.
    /// </summary>
    public void ResetForPool()
    {
        Visible = false;
        IsReady = false;

        // Same order as in ApplyMesh: detach the mesh first, then dispose it.
        Mesh = null;
        _mesh?.Dispose();
        _mesh = null;

        // Disabling makes HasCollision false but keeps the body and shape for the next Apply.
        if (_collider is not null)
            _collider.Disabled = true;
        DisableOccluder();
    }

    public override void _ExitTree()
    {
        Mesh = null;
        _mesh?.Dispose();
        _mesh = null;
        // The occluder resource is only released here; ResetForPool keeps it for reuse.
        _occluderShape?.Dispose();
        _occluderShape = null;
    }

    private void RemoveCollision()
    {
        if (_collider is not null)
            _collider.Disabled = true;
    }
}
