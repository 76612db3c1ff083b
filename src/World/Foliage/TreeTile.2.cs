using System;
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// One square of trees, drawn and culled on its own. Bark and leaves are separate batches because
/// they take different shaders and different materials; the two lists stay index-aligned, so a
/// trunk and its crown remove together.
/// </summary>
public sealed partial class TreeTile : Node3D
{
    /// <summary>
    /// Floats per instance in a MultiMesh buffer: 12 for the 3x4 transform, 4 for color and 4 for
    /// custom data. This matches the Transform3D, UseColors and UseCustomData flags set in Apply.
    /// </summary>
    private const int Stride = 20;

    /// <summary>
    /// Both dictionaries are keyed by mesh index. A leaf batch holds the same instances in the same
    /// order as the bark batch with the same key.
    /// </summary>
    private readonly Dictionary<int, MultiMeshInstance3D> _barkGroups = new();
    private readonly Dictionary<int, MultiMeshInstance3D> _leafGroups = new();

    /// <summary>
    /// One entry per tree with a crown: X and Z of the crown center, and the crown radius in Z.
    /// </summary>
    public List<Vector3> Crowns { get; } = new();

    public Vector2I Coord { get; private set; }
    public Rect2   Area  { get; private set; }

    public bool IsReady { get; private set; }

    /// <summary>
    /// whether the leaf batches cast shadows, both the ones that exist and the ones the next Apply creates
    /// </summary>
    private bool _leafShadows;

    /// <summary>
    /// Leaf shadows on or off, right now. Changing it updates every leaf batch already made.
    /// </summary>
    public bool LeafShadows
    {
        get => _leafShadows;
        set
        {
            if (_leafShadows == value) return;
            _leafShadows = value;

            foreach (var mmi in _leafGroups.Values)
                mmi.CastShadow = LeafCasting;
        }
    }

    /// <summary>
    /// The shadow setting applied to every leaf batch: by Apply, and by the toggle.
    /// </summary>
    private ShadowCastingSetting LeafCasting =>
        _leafShadows ? ShadowCastingSetting.On : ShadowCastingSetting.Off;

    public int InstanceCount
    {
        get
        {
            var total = 0;
            // Only bark batches are counted, since every tree has a trunk but not every tree has
            // leaves.
            foreach (var m in _barkGroups.Values) total += m.Multimesh?.InstanceCount ?? 0;
            return total;
        }
    }

    public void Configure(Vector2I coord, Rect2 area)
    {
        Coord   = coord;
        Area    = area;
        Name    = $"Trees_{coord.X}_{coord.Y}";
        Position = Vector3.Zero;
        Visible  = false;
        IsReady  = false;

        // Trees never move, so there is nothing to interpolate.
        PhysicsInterpolationMode = PhysicsInterpolationModeEnum.Off;
    }

    public void Apply(TreeTileData data)
    {
        // Collects the mesh indices this data uses, so batches from earlier data that it no longer
        // mentions can be emptied below.
        var seen = new HashSet<int>();
        // Crowns are rebuilt from scratch on every Apply, in group order.
        Crowns.Clear();

        foreach (var group in data.Groups)
        {
            seen.Add(group.MeshIndex);
            var (barkMesh, leafMesh) = TreeMaterial.MeshesOf(group.MeshIndex);

            // bark
            if (!_barkGroups.TryGetValue(group.MeshIndex, out var bark))
            {
                bark = new MultiMeshInstance3D
                {
                    Name      = $"Bark{group.MeshIndex}",
                    Multimesh = new MultiMesh
                    {
                        TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                        UseColors       = true,
                        UseCustomData   = true,
                        Mesh            = barkMesh,
                    },
                    MaterialOverride = TreeMaterial.BarkMaterial(group.MeshIndex),
                    CastShadow       = ShadowCastingSetting.On,
                };
                AddChild(bark);
                _barkGroups[group.MeshIndex] = bark;
            }
            else
            {
                // A reused batch keeps its material and shadow setting. Only the mesh is
                // refreshed.
                bark.Multimesh.Mesh = barkMesh;
            }

            var bm = bark.Multimesh;
            bm.InstanceCount = group.Count;
            // The buffer is skipped for an empty group. With a count of zero nothing draws,
            // whatever the old buffer holds.
            if (group.Count > 0) bm.Buffer = group.Buffer;

            // The bounds come from the tile area and the group's height range, not from the
            // instances. Leaves get a wider margin than bark because crowns reach further past
            // their trunk.
            SetCustomAabb(bark, group, margin: 1.5f);
            bark.Visible = true;

            AddCrowns(group);

            // leaves — only for a group that has a leaf mesh
            if (leafMesh != null)
            {
                // The same group buffer feeds both batches. This keeps leaf index i on bark index
                // i, which Strike relies on.
                if (!_leafGroups.TryGetValue(group.MeshIndex, out var leaf))
                {
                    leaf = new MultiMeshInstance3D
                    {
                        Name      = $"Leaf{group.MeshIndex}",
                        Multimesh = new MultiMesh
                        {
                            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                            UseColors       = true,
                            UseCustomData   = true,
                            Mesh            = leafMesh,
                        },
                        MaterialOverride = TreeMaterial.LeafMaterial(group.MeshIndex),
                        CastShadow       = LeafCasting,
                    };
                    AddChild(leaf);
                    _leafGroups[group.MeshIndex] = leaf;
                }
                else
                {
                    leaf.Multimesh.Mesh = leafMesh;
                }

                var lm = leaf.Multimesh;
                lm.InstanceCount = group.Count;
                if (group.Count > 0) lm.Buffer = group.Buffer;

                SetCustomAabb(leaf, group, margin: 3.0f);
                leaf.Visible = true;
            }
        }

        // a group that existed last time and not this one must not keep drawing
        foreach (var (idx, mmi) in _barkGroups)
        {
            // Batches are hidden by setting the count to zero rather than freed, so they can be
            // reused if the mesh index comes back.
            if (!seen.Contains(idx) && mmi.Multimesh is { } mm) mm.InstanceCount = 0;
        }
        foreach (var (idx, mmi) in _leafGroups)
        {
            if (!seen.Contains(idx) && mmi.Multimesh is { } mm) mm.InstanceCount = 0;
        }

        IsReady = true;
    }

    /// <summary>
    /// Removes every tree standing at a world position: first from the given mesh's group, then from
    /// every other group. Returns true when something was struck.
    /// </summary>
    public bool RemoveInstance(int meshIndex, Vector3 position)
    {
        var removed = false;
        while (TryRemoveFromGroup(meshIndex, position)) removed = true;

        // The given group is searched first. After that every other group is tried, since the
        // index the caller passed may not match the batch the tree is actually in.
        foreach (var index in _barkGroups.Keys)
        {
            if (index == meshIndex) continue;
            while (TryRemoveFromGroup(index, position)) removed = true;
        }

        return removed;
    }

    /// <summary>
    /// Whether a tree still stands here. Looked up in the bark batches rather than kept as a set.
    /// </summary>
    public bool Draws(Vector3 position)
    {
        foreach (var mmi in _barkGroups.Values)
        {
            var mesh = mmi.Multimesh;
            if (mesh != null && IndexOf(mesh, position) >= 0) return true;
        }
        return false;
    }

    private bool TryRemoveFromGroup(int meshIndex, Vector3 position)
    {
        if (!_barkGroups.TryGetValue(meshIndex, out var bark) || bark.Multimesh is null)
            return false;

        var index = IndexOf(bark.Multimesh, position);
        if (index < 0) return false;

        // This swaps the last instance into the hole. The leaf batch is struck at the same index
        // right after, so both batches move the same instance and stay aligned.
        Strike(bark.Multimesh, index);

        // the crown goes with its trunk, and the leaf batch is struck at the same index as the bark
        var (_, crownRadius) = TreeMaterial.CrownOf(meshIndex);
        if (crownRadius > 0.0f) RemoveCrownNear(position);

        // The count check skips a leaf batch that is shorter than its bark batch, for example one
        // that was emptied.
        if (_leafGroups.TryGetValue(meshIndex, out var leaf) && leaf.Multimesh is { } leafMesh && leafMesh.InstanceCount > index)
            Strike(leafMesh, index);

        return true;
    }

    private static int IndexOf(MultiMesh mesh, Vector3 position)
    {
        var buffer     = mesh.Buffer;
        var best       = -1;
        var bestDistSq = float.MaxValue;

        // the nearest trunk within half a meter on the ground and a meter and a half up or down
        for (var i = 0; i < mesh.InstanceCount; i++)
        {
            // Offsets 3, 7 and 11 are the translation column of the row-major 3x4 transform, that
            // is, the trunk's world X, Y and Z.
            var p  = i * Stride;
            var dx = buffer[p  + 3] - position.X;
            var dy = buffer[p  + 7] - position.Y;
            var dz = buffer[p + 11] - position.Z;

            var distSq = dx * dx + dz * dz;
            // 0.25 is half a meter squared. Of all trunks inside that range, the nearest one on
            // the ground wins.
            if (distSq < 0.25f && Mathf.Abs(dy) < 1.5f && distSq < bestDistSq)
            {
                bestDistSq = distSq;
                best       = i;
            }
        }

        return best;
    }

    /// <summary>
    /// The last instance fills the hole, so any index smaller than the count stays a tree.
    /// A MultiMesh only takes the front of its buffer, so it is cut to what is kept.
    /// </summary>
    private static void Strike(MultiMesh mesh, int index)
    {
        var buffer = mesh.Buffer;
        var count  = mesh.InstanceCount;

        // When the struck instance is the last one, the copy is skipped: it would copy the
        // instance onto itself.
        if (index != count - 1)
            Array.Copy(buffer, (count - 1) * Stride, buffer, index * Stride, Stride);

        // Example: with 5 instances, 4 × 20 = 80 floats are kept.
        var kept = new float[(count - 1) * Stride];
        Array.Copy(buffer, kept, kept.Length);

        mesh.InstanceCount = count - 1;
        // an empty buffer is not written back
        if (kept.Length > 0) mesh.Buffer = kept;
    }

    private void AddCrowns(TreeGroup group)
    {
        var (crown, radius) = TreeMaterial.CrownOf(group.MeshIndex);
        if (radius <= 0.0f) return; // no crown

        // For a group with a crown, the buffer is assumed present whenever Count is greater than
        // zero.
        var buffer = group.Buffer!;
        for (var i = 0; i < group.Count; i++)
        {
            var p = i * Stride;

            // the crown center is a point in the mesh: through the full affine, not just the rotation
            var x  = buffer[p]      * crown.X + buffer[p + 1] * crown.Y + buffer[p + 2]  * crown.Z + buffer[p + 3];
            // The third row of the transform gives world Z. It is stored in the Y slot of the
            // crown entry.
            var cy = buffer[p + 8]  * crown.X + buffer[p + 9] * crown.Y + buffer[p + 10] * crown.Z + buffer[p + 11];

            // and the radius is not the mesh's: scaled by the instance's own scale
            var scale = MathF.Sqrt(buffer[p] * buffer[p] + buffer[p + 1] * buffer[p + 1] + buffer[p + 2] * buffer[p + 2]);

            Crowns.Add(new Vector3(x, cy, radius * scale));
        }
    }

    private void RemoveCrownNear(Vector3 position)
    {
        var best       = -1;
        var bestDistSq = float.MaxValue;

        // the nearest crown, measured on the ground
        for (var i = 0; i < Crowns.Count; i++)
        {
            var dx     = Crowns[i].X - position.X;
            // The crown's Y slot holds world Z.
            var dz     = Crowns[i].Y - position.Z;
            var distSq = dx * dx + dz * dz;
            if (distSq >= bestDistSq) continue;
            bestDistSq = distSq;
            best       = i;
        }
        // 6 is a squared distance, so a crown within about 2.45 m on the ground is removed. A
        // crown further away stays, because it belongs to another tree.
        if (best >= 0 && bestDistSq < 6.0f)
            Crowns.RemoveAt(best);
    }

    private void SetCustomAabb(MultiMeshInstance3D mmi, TreeGroup group, float margin)
    {
        // The box covers the whole tile plus the margin on each side, and the height range plus
        // half a meter above and below. For example, a 64 m tile with a margin of 3 gives a box 70
        // m wide.
        var aabb = new Aabb(
            new Vector3(Area.Position.X - margin, group.MinY - 0.5f, Area.Position.Y - margin),
            new Vector3(Area.Size.X + margin * 2.0f, group.MaxY - group.MinY + 1.0f, Area.Size.Y + margin * 2.0f));
        mmi.CustomAabb = aabb;
    }
}
