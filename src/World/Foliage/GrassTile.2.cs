using Godot;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// One grass cell: a MultiMeshInstance3D holding that chunk's blades.
/// </summary>
public sealed partial class GrassTile : MultiMeshInstance3D
{
    private MultiMesh _multi;

    public Vector2I Coord { get; private set; }
    /// Ring level it was built for (0 = full detail).
    public int Ring { get; private set; }
    public Rect2 Area { get; private set; }
    public bool IsReady { get; private set; }

    public int InstanceCount => _multi?.InstanceCount ?? 0;

    /// <summary>Reset before reuse: rename, hide and mark as not ready.</summary>
    public void Configure(Vector2I coord, int ring, Rect2 area)
    {
        Coord = coord;
        Ring = ring;
        Area = area;
        // Name carries ring and coord so reused tiles stay distinct in the tree.
        Name = $"Grass_R{ring}_{coord.X}_{coord.Y}";
        Position = Vector3.Zero;
        Visible = false;
        IsReady = false;
        PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off;
        CastShadow = ShadowCastingSetting.Off;
    }

    /// <summary>
    /// Swap the server MultiMesh's mesh. No-op when unchanged; never resets
    /// InstanceCount, so there is no hidden-instance frame after a swap.
    /// </summary>
    public void SetMesh(Mesh mesh)
    {
        if (_multi != null && _multi.Mesh != mesh) _multi.Mesh = mesh;
    }

    public void Apply(GrassTileData data, Mesh blade, Material material)
    {
        // The MultiMesh is created once and kept across reuse; later calls only refill it.
        if (_multi == null)
        {
            _multi = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                UseColors = true,
                UseCustomData = true,
            };
            Multimesh = _multi;
        }

        _multi.Mesh = blade;
        // Set the count before the buffer, since the buffer length must match it.
        _multi.InstanceCount = data.Count;
        // An empty tile skips the buffer copy; the count is already zero, so nothing draws.
        if (data.Count > 0) _multi.Buffer = data.Buffer;

        MaterialOverride = material;
        // Full tile footprint, padded for the wind's lateral sway.
        var min = new Vector3(Area.Position.X - 1.5f, data.MinY - 0.5f, Area.Position.Y - 1.5f);
        var size = new Vector3(Area.Size.X + 3.0f, data.MaxY - data.MinY + 1.5f, Area.Size.Y + 3.0f);
        CustomAabb = new Aabb(min, size);
        IsReady = true;
    }
}
