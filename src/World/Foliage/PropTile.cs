using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// One patch of ground props: a persistent container holding one lazily-built
/// <see cref="MultiMeshInstance3D"/> per catalogue mesh that actually appears inside the patch
/// (count + transform buffer handed in by the worker).
/// </summary>
public sealed partial class PropTile : Node3D
{
    /// <summary>The tile's cell index. Set by <see cref="Configure"/>.</summary>
    public Vector2I Coord { get; private set; }

    /// <summary>XZ rectangle this tile is responsible for. Set by <see cref="Configure"/>.</summary>
    public Rect2 Area { get; private set; }

    /// <summary>True once <see cref="Apply"/> has run; <see cref="Configure"/> and
    /// <see cref="ResetForPool"/> clear it.</summary>
    public bool IsReady { get; private set; }

    // One persistent MultiMeshInstance3D per catalogue mesh index, created on first Apply.
    private readonly Dictionary<int, MultiMeshInstance3D> _groups = new();

    /// <summary>When set, bush and deadwood groups cast shadows; every other group, and all groups
    /// while it is unset, stay at Off.</summary>
    private bool _bushShadows;
    public bool BushShadows
    {
        get => _bushShadows;
        set
        {
            // Skipping unchanged values avoids re-walking every group when the flag is set each
            // frame to the same value.
            if (_bushShadows == value) { return; }
            _bushShadows = value;
            // Re-apply the cast policy to the bush/deadwood groups that already exist.
            foreach ((int meshIndex, MultiMeshInstance3D mmi) in _groups)
            {
                // Only bush and deadwood groups react to the flag; all other groups are created
                // Off and stay Off.
                if (PropMaterial.IsBush(meshIndex) || PropMaterial.IsDeadwood(meshIndex))
                {
                    mmi.CastShadow = BushCasting(meshIndex);
                }
            }
        }
    }

    /// <summary>Shadow casting for one mesh group: On only for bushes and deadwood while
    /// <see cref="BushShadows"/> is set, Off otherwise.</summary>
    private GeometryInstance3D.ShadowCastingSetting BushCasting(int meshIndex) =>
        _bushShadows && (PropMaterial.IsBush(meshIndex) || PropMaterial.IsDeadwood(meshIndex))
            ? GeometryInstance3D.ShadowCastingSetting.On
            : GeometryInstance3D.ShadowCastingSetting.Off;

    /// <summary>Assigns the tile's cell and area and hides it until the next <see cref="Apply"/>;
    /// does NOT start the worker build.</summary>
    public void Configure(Vector2I coord, Rect2 area)
    {
        Coord = coord;
        Area = area;
        Name = $"Props_{coord.X}_{coord.Y}";
        Position = Vector3.Zero;

        // Hidden until Apply has filled the groups, so a reused tile never shows props from its
        // previous cell.
        Visible = false;
        IsReady = false;

        // Static foliage — no physics interpolation.
        PhysicsInterpolationMode = Node.PhysicsInterpolationModeEnum.Off;
    }

    /// <summary>Hides the tile and zeroes every group mesh's instance count so the pooled tile has
    /// no lingering props; the groups themselves stay allocated.</summary>
    public void ResetForPool()
    {
        Visible = false;
        IsReady = false;
        foreach (MultiMeshInstance3D mmi in _groups.Values)
        {
            // Only the count is zeroed; the MultiMesh and its mesh stay allocated for the next
            // Apply.
            if (mmi.Multimesh != null) { mmi.Multimesh.InstanceCount = 0; }
            mmi.Visible = false; // hidden until the next Apply shows it again
        }
    }

    /// <summary>Total live instances across this tile's per-mesh groups.</summary>
    public int InstanceCount
    {
        get
        {
            int total = 0;
            foreach (MultiMeshInstance3D mmi in _groups.Values)
            {
                total += mmi.Multimesh?.InstanceCount ?? 0;
            }
            return total;
        }
    }

    /// <summary>
    /// Applies worker-prepared group buffers. Each <see cref="PropGroup"/> carries its mesh index
    /// and a float buffer the worker built off the main thread — this step is pure
    /// bookkeeping + a MultiMesh <c>Buffer</c> swap per group. Meshes in the cached tile that no
    /// longer appear in this build get zeroed so they don't keep rendering; meshes that appear for
    /// the first time are lazily added.
    /// </summary>
    public void Apply(PropTileData data)
    {
        // Mesh indices present in this build; any group missing from it is zeroed after the loop.
        HashSet<int> seen = new();

        foreach (PropGroup group in data.Groups)
        {
            seen.Add(group.MeshIndex);

            // Lazy-create this mesh's MMI on first apply — most tiles use only a subset of the
            // catalogue meshes.
            if (!_groups.TryGetValue(group.MeshIndex, out MultiMeshInstance3D? mmi))
            {
                mmi = new MultiMeshInstance3D
                {
                    Name = $"Mesh{group.MeshIndex}",
                    Multimesh = new MultiMesh
                    {
                        TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                        UseColors = true,
                        UseCustomData = true,
                        Mesh = PropMaterial.MeshOf(group.MeshIndex),  // catalogue mesh
                    },
                    MaterialOverride = PropMaterial.MaterialOf(group.MeshIndex),
                    // Per-group cast policy (BushCasting).
                    CastShadow = BushCasting(group.MeshIndex),
                };
                // Groups stay children of the tile, so hiding the tile hides all of them.
                AddChild(mmi, false, Node.InternalMode.Disabled);
                _groups[group.MeshIndex] = mmi;
            }

            MultiMesh mm = mmi.Multimesh;
            // The count must be set before the buffer, because the buffer length has to equal
            // count × stride. With transform, color and custom data the stride is 12 + 4 + 4 = 20
            // floats, so 50 instances need 1000 floats.
            mm.InstanceCount = group.Count;
            // With a count of zero there is no data to upload, and the group renders nothing.
            if (group.Count > 0)
            {
                mm.Buffer = group.Buffer;
            }

            // Visibility AABB collapsed to the tile extent (XZ padded by 4 m, Y from the group's
            // recorded bounds); the visibility range ends at the mesh's fade distance plus half
            // the extent's diagonal.
            Vector3 extentOrigin = new(Area.Position.X - 4.0f, group.MinY - 0.5f, Area.Position.Y - 4.0f);
            // Example: an area at (100, 200) of size 32×32 with MinY 1 and MaxY 3 gives origin
            // (96, 0.5, 196) and size (40, 3, 40).
            Vector3 extentSize = new(Area.Size.X + 8.0f, group.MaxY - group.MinY + 1.0f, Area.Size.Y + 8.0f);
            mmi.CustomAabb = new Aabb(extentOrigin, extentSize);
            // For the example extent, the length is √3209 ≈ 56.6, so the range ends at the fade
            // distance plus about 28.3 m.
            mmi.VisibilityRangeEnd = PropMaterial.FadeEndOf(group.MeshIndex) + 0.5f * (float)extentSize.Length();
            mmi.VisibilityRangeEndMargin = 2.0f;
            mmi.VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Disabled;

            mmi.Visible = true;
        }

        // Groups that don't appear in this build get zeroed so the cached tile doesn't leave
        // ghost instances when the worker rebuilds with a different mesh distribution.
        foreach ((int meshIdx, MultiMeshInstance3D mmi) in _groups)
        {
            // A group that is not in this build keeps its node and stays visible, but with zero
            // instances.
            if (!seen.Contains(meshIdx) && mmi.Multimesh != null)
            {
                mmi.Multimesh.InstanceCount = 0;
            }
        }

        // Set only after every group has its new count and buffer.
        IsReady = true;
    }
}
