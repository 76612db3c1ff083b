/*
 * Turns prebuilt chunk mesh data into one terrain tile's render mesh and, when heights are
 * supplied, a heightmap collider. Configure places, names and hides the node and clears IsReady;
 * Apply then uploads the mesh, adds, refreshes or removes collision, and records the neighbour and
 * overlay stamps the geometry was built from. The collision body is created on first need and
 * reused, and its shape is rebuilt only when the sample count per side changes.
 */
using Godot;

namespace Zalteno.Core.World.Terrain;

/// <summary>
/// One cell of the terrain grid — a renderable mesh plus, when the build data
/// carries heights, a collision heightmap. The chunk stays hidden and not
/// ready from <see cref="Configure"/> until its first <see cref="Apply"/>.
/// </summary>
public sealed partial class TerrainChunk : MeshInstance3D
{
    private ArrayMesh _mesh;
    private StaticBody3D _body;
    private CollisionShape3D _collider;
    private HeightMapShape3D _shape;

    public Vector2I Coord { get; private set; }
    public int Lod { get; private set; }
    public float Size { get; private set; }
    public int Resolution { get; private set; }
    public Vector2 OriginXZ { get; private set; }
    public bool IsReady { get; private set; }
    public bool HasCollision => _shape != null;

    /// <summary>Neighbour identity, which decides the skirt layout. Set before
    /// building.</summary>
    public ChunkNeighbours Neighbours { get; set; }

    /// <summary>Neighbour identity baked into the current geometry.</summary>
    public ChunkNeighbours BuiltNeighbours { get; private set; }

    /// <summary>The overlay version baked into the current geometry.</summary>
    public int BuiltOverlayVersion { get; private set; }

    public Rect2 Bounds => new(OriginXZ, new Vector2(Size, Size));

    public void Configure(Vector2I coord, int lod, float size, int resolution)
    {
        Coord = coord;
        Lod = lod;
        Size = size;
        Resolution = resolution;
        // The origin is the chunk's corner in world XZ, so coord (3, -2) with size 64 gives (192,
        // -128).
        OriginXZ = new Vector2(coord.X * size, coord.Y * size);

        Name = $"Chunk_L{lod}_{coord.X}_{coord.Y}";
        Position = new Vector3(OriginXZ.X, 0f, OriginXZ.Y);
        Visible = false;
        IsReady = false;
    }

    public void Apply(ChunkMeshData data, Material material)
    {
        ApplyMesh(data, material);
        // Null heights mean this build carries no collision, so any collider left from an earlier
        // build is dropped.
        if (data.CollisionHeights != null)
            ApplyCollision(data.CollisionHeights);
        else
            RemoveCollision();

        // These stamps let a caller compare Neighbours and the current overlay version against
        // what the mesh was actually built with.
        BuiltNeighbours = data.Neighbours;
        BuiltOverlayVersion = data.OverlayVersion;
        IsReady = true;
    }

    private void ApplyMesh(ChunkMeshData data, Material material)
    {
        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = data.Vertices;
        arrays[(int)Mesh.ArrayType.Normal] = data.Normals;
        arrays[(int)Mesh.ArrayType.Tangent] = data.Tangents;
        arrays[(int)Mesh.ArrayType.Index] = data.Indices;
        arrays[(int)Mesh.ArrayType.Custom0] = data.Attributes;
        arrays[(int)Mesh.ArrayType.Custom1] = data.SurfaceDamage;

        // Both custom channels are declared as RGBA float, so Attributes and SurfaceDamage must
        // hold four floats per vertex.
        var format = (Mesh.ArrayFormat)(
            ((long)Mesh.ArrayCustomFormat.RgbaFloat << (int)Mesh.ArrayFormat.FormatCustom0Shift)
            | ((long)Mesh.ArrayCustomFormat.RgbaFloat << (int)Mesh.ArrayFormat.FormatCustom1Shift));

        _mesh = new ArrayMesh();
        _mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays,
            flags: format);

        Mesh = _mesh;
        MaterialOverride = material;
    }

    private void ApplyCollision(float[] heights)
    {
        // A grid of Resolution cells needs one more sample per side: Resolution 32 gives a 33 by
        // 33 map of 1089 heights, with cell = Size / 32.
        var mapSide = Resolution + 1;
        var cell = Size / Resolution;

        if (_body == null)
        {
            _body = new StaticBody3D { Name = "Collision" };
            // Layer 1 with mask 0 makes the terrain something others collide with, while it scans
            // for nothing itself.
            _body.CollisionLayer = 1u;
            _body.CollisionMask = 0;
            _collider = new CollisionShape3D { Name = "Shape" };
            _body.AddChild(_collider);
            AddChild(_body);
        }

        // The map size fixes how many heights MapData must hold, so the shape is replaced only
        // when that size changes.
        if (_shape == null || _shape.MapWidth != mapSide)
        {
            _shape = new HeightMapShape3D { MapWidth = mapSide, MapDepth = mapSide };
            _collider.Shape = _shape;
        }

        _shape.MapData = heights;
        // A heightmap shape is centred on its node with unit spacing, so scaling by the cell size
        // and shifting by half the chunk lines it up with the mesh, which spans 0 to Size.
        _collider.Scale = new Vector3(cell, 1f, cell);
        _collider.Position = new Vector3(Size * 0.5f, 0f, Size * 0.5f);
    }

    private void RemoveCollision()
    {
        if (_body == null) return;
        // QueueFree deletes later, so the fields are cleared now and the next ApplyCollision
        // builds a fresh body.
        _body.QueueFree();
        _body = null;
        _collider = null;
        _shape = null;
    }
}
