using Godot;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// One grass tile: a square area of grass blade instances drawn through a
/// MultiMesh whose blade mesh comes from GrassBlade.Lod. Pooled by the streamer
/// so ring scroll reuses tile nodes instead of churning them.
/// </summary>
public sealed partial class GrassTile : MultiMeshInstance3D
{
    private MultiMesh _multi;
    private GrassTileData _data;
    private Aabb _bounds;

    public Vector2I Coord { get; private set; }
    public int Ring { get; private set; }
    public Rect2 Area { get; private set; }
    public bool IsReady { get; private set; }
    public int Lod { get; private set; }

    public int InstanceCount => _multi?.InstanceCount ?? 0;

    public void Configure(Vector2I coord, int ring, Rect2 area)
    {
        Coord = coord;
        Ring = ring;
        Area = area;
        Name = $"Grass_R{ring}_{coord.X}_{coord.Y}";
        // The tile node stays at the origin so the instance transforms in the
        // buffer are used as they are.
        Position = Vector3.Zero;
        // The tile stays hidden and not ready until Apply uploads a buffer.
        Visible = false;
        IsReady = false;
        PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off;
        // The grass casts no shadows; its materials still receive the shadows
        // of everything else.
        CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
    }

    /// <summary>Sets the build-thread result live; safe only on the main thread.</summary>
    public void Apply(GrassTileData data, int lod, Material material)
    {
        // A tile can be applied again without a pool reset, so the earlier data is released first.
        _data?.Release();
        _data = data;
        // The bounds reach 1.5m past the tile on each side, and from 0.5m below
        // the lowest instance to 1m above the highest.
        var min = new Vector3(Area.Position.X - 1.5f, data.MinY - 0.5f,
                              Area.Position.Y - 1.5f);
        // For example, a 32m tile at x = 0 spans -1.5..33.5, and with MinY 10 and MaxY 12 it spans
        // 9.5..13.
        var size = new Vector3(Area.Size.X + 3f,
                               data.MaxY - data.MinY + 1.5f, Area.Size.Y + 3f);
        _bounds = new Aabb(min, size);
        MaterialOverride = material;
        // Static bounds for the CPU cull.
        CustomAabb = _bounds;
        // Upload copies _bounds into the new MultiMesh, so it must run after the bounds are set.
        Upload(lod);
        IsReady = true;
    }

    /// <summary>Re-uploads at another LOD; only the main-thread apply calls this.</summary>
    public void SetLod(int lod)
    {
        // Tiles that are not yet ready, or already at this LOD, are left untouched.
        if (IsReady && lod != Lod)
            Upload(lod);
    }

    private void Upload(int lod)
    {
        var multi = new MultiMesh
        {
            // 3D transform + colour + custom data per instance.
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseColors = true,
            UseCustomData = true,
            Mesh = GrassBlade.Lod(lod),
            CustomAabb = _bounds,
        };
        var count = _data?.Count ?? 0;
        // The formats are set in the initializer, before the count, and the count must be set
        // before the buffer.
        multi.InstanceCount = count;
        if (count > 0)
            RenderingServer.MultimeshSetBuffer(multi.GetRid(), _data.Values);

        // The old MultiMesh is disposed only after the node points at the new one.
        var previous = _multi;
        _multi = multi;
        Multimesh = multi;
        previous?.Dispose();
        Lod = lod;
    }

    /// <summary>Pool reuse: parked tiles drop their buffers.</summary>
    public void ResetForPool()
    {
        Visible = false;
        IsReady = false;
        _data?.Release();
        _data = null;
        // The node drops its reference before the MultiMesh is disposed, in the same order as
        // Upload.
        Multimesh = null;
        _multi?.Dispose();
        _multi = null;
    }

    public override void _ExitTree()
    {
        _data?.Release();
        _data = null;
        Multimesh = null;
        _multi?.Dispose();
        _multi = null;
    }
}
