/*
 * Holds one MultiMeshInstance3D per prop mesh index for a tile and fills them from PropTileData.
 * Configure must run first, because Apply builds its culling boxes from Area. Apply creates
 * children on first need, reuses them for later payloads, and zeroes groups missing from a new
 * payload instead of freeing them. IsReady becomes true only at the end of Apply.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// One tile's props: one MultiMesh per prop mesh.
/// </summary>
public sealed partial class PropTile : Node3D
{
    private readonly Dictionary<int, MultiMeshInstance3D> _groups = new();

    public Vector2I Coord { get; private set; }
    public Rect2 Area { get; private set; }
    public bool IsReady { get; private set; }

    /// <summary>
    /// Sums instance counts over every group. Zeroed groups add nothing.
    /// </summary>
    public int InstanceCount
    {
        get
        {
            int n = 0;
            foreach (MultiMeshInstance3D m in _groups.Values)
            {
                n += m.Multimesh?.InstanceCount ?? 0;
            }
            return n;
        }
    }

    public void Configure(Vector2I coord, Rect2 area)
    {
        Coord = coord;
        Area = area;
        Name = $"Props_{coord.X}_{coord.Y}";
        // The buffer transforms already hold world coordinates, so any offset here would shift
        // every instance.
        Position = Vector3.Zero;      // buffers are world space
        // Apply makes the child instances visible but never the tile itself.
        Visible = false;
        IsReady = false;

        PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off;
    }

    /// <summary>Replace the whole payload. Groups missing from the payload are
    /// zeroed, not freed.</summary>
    public void Apply(PropTileData data)
    {
        // Collects the mesh indices present in this payload so the second loop can zero the rest.
        var seen = new HashSet<int>();

        foreach (PropGroup g in data.Groups)
        {
            seen.Add(g.MeshIndex);

            // The mesh and material are bound only when the instance is created, so a later
            // PropMaterial.Reload does not reach existing instances.
            if (!_groups.TryGetValue(g.MeshIndex, out MultiMeshInstance3D inst))
            {
                inst = new MultiMeshInstance3D
                {
                    Name = $"Mesh{g.MeshIndex}",
                    Multimesh = new MultiMesh
                    {
                        TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                        UseColors = true,
                        UseCustomData = true,
                        Mesh = PropMaterial.MeshOf(g.MeshIndex),
                    },
                    MaterialOverride = PropMaterial.MaterialOf(g.MeshIndex),
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.On,
                };
                AddChild(inst);
                _groups[g.MeshIndex] = inst;
            }

            MultiMesh mm = inst.Multimesh;
            // The count is set before the buffer, whose length must equal the count times 20
            // floats.
            mm.InstanceCount = g.Count;

            // When the group is empty, the buffer assignment is skipped.
            if (g.Count > 0)
            {
                mm.Buffer = g.Buffer;
            }

            // Per-group AABB: X/Z the tile rect padded by 2 m, Y from the
            // measured min/max with padding.
            var aabb = new Aabb(
                new Vector3(Area.Position.X - 2f, g.MinY - 0.5f, Area.Position.Y - 2f),
                new Vector3(Area.Size.X + 4f, g.MaxY - g.MinY + 1f, Area.Size.Y + 4f));
            // Instances live in world space under a node at the origin, so the box is given
            // explicitly. A tile at (0, 0) of size 64 with Y from 2 to 6 gets a box at (−2, 1.5,
            // −2) of size (68, 5, 68).
            inst.CustomAabb = aabb;
            inst.Visible = true;
        }

        foreach ((int mi, MultiMeshInstance3D inst) in _groups)
        {
            if (!seen.Contains(mi))
            {
                MultiMesh mm = inst.Multimesh;
                if (mm != null)
                {
                    // Zeroing keeps the node and its multimesh for reuse, and leaves the
                    // instance's Visible flag set.
                    mm.InstanceCount = 0;
                }
            }
        }

        IsReady = true;
    }
}
