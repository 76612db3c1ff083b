using Godot;
using System;
using System.Collections.Generic;

namespace Zalteno.Core.World.Foliage;

public sealed partial class TreeTile : Node3D
{
    /// <summary>
    /// Floats per instance in the MultiMesh buffer: a 3x4 transform (12, with the origin at 3, 7
    /// and 11), then colour (4), then custom data (4). Every offset below assumes UseColors and
    /// UseCustomData are both on.
    /// </summary>
    private const int Stride = 20;

    public Vector2I Coord { get; private set; }
    public Rect2 Area { get; private set; }
    public bool IsReady { get; private set; }
    /// <summary>
    /// Toggle this tile's leaf shadows; existing leaf groups are updated at once.
    /// </summary>
    private bool _leafShadows;
    public bool LeafShadows
    {
        get => _leafShadows;
        set
        {
            if (_leafShadows == value) return;
            _leafShadows = value;
            // Leaf groups created later pick up the current setting through LeafCasting.
            foreach (var mmi in _leafGroups.Values)
                mmi.CastShadow = LeafCasting;
        }
    }
    /// <summary>
    /// Leaf shadows only when opted in.
    /// </summary>
    private GeometryInstance3D.ShadowCastingSetting LeafCasting =>
        _leafShadows ? GeometryInstance3D.ShadowCastingSetting.On
                     : GeometryInstance3D.ShadowCastingSetting.Off;

    /// <summary>Trunk instances currently drawn by this tile, over all varieties.</summary>
    public int InstanceCount
    {
        get
        {
            int total = 0;
            foreach (var bark in _barkGroups.Values)
                total += bark.Multimesh?.InstanceCount ?? 0;
            return total;
        }
    }
    /// <summary>
    /// One MultiMeshInstance3D per VARIETY per part. Bark always casts
    /// shadows; leaves only when LeafShadows is on.
    /// </summary>
    private readonly Dictionary<int, MultiMeshInstance3D> _barkGroups = new();
    private readonly Dictionary<int, MultiMeshInstance3D> _leafGroups = new();
    /// <summary>
    /// Crown circles per tree: (x, z, radius, isConifer).
    /// </summary>
    public List<Vector4> Crowns { get; } = new();

    #region Pooled reuse

    public void Configure(Vector2I coord, Rect2 area)
    {
        Coord = coord;
        Area = area;
        Name = $"Trees_{coord.X}_{coord.Y}";
        // Bounds are built from Area with no offset, so the tile node stays at the origin.
        Position = Vector3.Zero;
        Visible = false;
        IsReady = false;
        PhysicsInterpolationMode = PhysicsInterpolationModeEnum.On;
    }

    public void ResetForPool()
    {
        Visible = false;
        IsReady = false;
        Crowns.Clear();

        foreach (var mmi in _barkGroups.Values)
        {
            // Groups and their nodes are kept for the next Apply; only the instance data is
            // dropped.
            if (mmi.Multimesh is { } mm) mm.InstanceCount = 0;
            mmi.Visible = false;
        }
        foreach (var mmi in _leafGroups.Values)
        {
            if (mmi.Multimesh is { } mm) mm.InstanceCount = 0;
            mmi.Visible = false;
        }
    }

    #endregion

    /// <summary>
    /// Apply a scan result: per variety, reuse the pooled bark/leaf groups or
    /// create them on demand, then set the instance count and upload the
    /// whole buffer. Varieties missing from the snapshot are emptied.
    /// </summary>
    public void Apply(TreeTileData data)
    {
        var used = new HashSet<int>();
        Crowns.Clear();

        foreach (var group in data.Groups)
        {
            used.Add(group.MeshIndex);
            var (barkMesh, leafMesh) = TreeMaterial.MeshesOf(group.MeshIndex);

            if (!_barkGroups.TryGetValue(group.MeshIndex, out var bark))
            {
                bark = new MultiMeshInstance3D
                {
                    Name = $"Bark{group.MeshIndex}",
                    Multimesh = new MultiMesh
                    {
                        TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                        UseColors = true,
                        UseCustomData = true,
                        Mesh = barkMesh,
                    },
                    MaterialOverride = TreeMaterial.BarkMaterial(group.MeshIndex),
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.On,
                };
                AddChild(bark);
                _barkGroups[group.MeshIndex] = bark;
            }
            else
            {
                bark.Multimesh.Mesh = barkMesh;
            }

            var barkMm = bark.Multimesh;
            // The count is set first because the buffer must hold exactly Count * Stride floats.
            // An empty array is never assigned.
            barkMm.InstanceCount = group.Count;
            if (group.Count > 0) barkMm.Buffer = group.Buffer;
            SetCustomAabb(bark, group, 4.0f);
            bark.Visible = true;
            AddCrowns(group);

            // Varieties without a leaf mesh get bark only. Leaves reuse the bark buffer, so
            // instance i is the same tree in both groups.
            if (leafMesh == null) continue;

            if (!_leafGroups.TryGetValue(group.MeshIndex, out var leaf))
            {
                leaf = new MultiMeshInstance3D
                {
                    Name = $"Leaf{group.MeshIndex}",
                    Multimesh = new MultiMesh
                    {
                        TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                        UseColors = true,
                        UseCustomData = true,
                        Mesh = leafMesh,
                    },
                    MaterialOverride = TreeMaterial.LeafMaterial(group.MeshIndex),
                    CastShadow = LeafCasting,
                };
                AddChild(leaf);
                _leafGroups[group.MeshIndex] = leaf;
            }
            else
            {
                leaf.Multimesh.Mesh = leafMesh;
            }

            var leafMm = leaf.Multimesh;
            leafMm.InstanceCount = group.Count;
            if (group.Count > 0) leafMm.Buffer = group.Buffer;
            SetCustomAabb(leaf, group, 10.0f);
            leaf.Visible = true;
        }

        // Variety groups absent from this snapshot go dark (not freed).
        foreach (var (meshIndex, bark) in _barkGroups)
        {
            // These groups are emptied but stay in the dictionaries, so a later snapshot can
            // refill them.
            if (!used.Contains(meshIndex) && bark.Multimesh is { } mm)
                mm.InstanceCount = 0;
        }
        foreach (var (meshIndex, leaf) in _leafGroups)
        {
            if (!used.Contains(meshIndex) && leaf.Multimesh is { } mm)
                mm.InstanceCount = 0;
        }

        IsReady = true;
    }

    /// <summary>
    /// Hide a felled tree: scan for an instance within radius of position,
    /// copy the last instance over its slot (transform + colour + CUSTOM),
    /// shrink by one. Buffer writes only — mesh and material are never
    /// touched. Returns false if no variety draws a tree there.
    /// </summary>
    public bool RemoveInstance(int meshIndex, Vector3 position)
    {
        bool any = false;
        // Strike the given variety first, then every other one, so no
        // variety keeps drawing a tree at this spot.
        while (TryRemoveFromGroup(meshIndex, position)) any = true;
        foreach (var (index, _) in _barkGroups)
            if (index != meshIndex)
                while (TryRemoveFromGroup(index, position)) any = true;
        return any;
    }

    /// <summary>Does this tile currently draw a trunk at position? (felling).</summary>
    public bool Draws(Vector3 position)
    {
        foreach (var bark in _barkGroups.Values)
            if (bark.Multimesh is { } mm && IndexOf(mm, position) >= 0)
                return true;
        return false;
    }

    private bool TryRemoveFromGroup(int meshIndex, Vector3 position)
    {
        if (!_barkGroups.TryGetValue(meshIndex, out var bark)
            || bark.Multimesh is not { } mesh) return false;
        int index = IndexOf(mesh, position);
        if (index < 0) return false;

        Strike(mesh, index);
        if (TreeMaterial.CrownOf(meshIndex).radius > 0f) RemoveCrownNear(position);
        // Bark and leaf instances share indices, so the same slot is struck in both to keep them
        // aligned.
        if (_leafGroups.TryGetValue(meshIndex, out var leaf)
            && leaf.Multimesh is { } leafMesh && leafMesh.InstanceCount > index)
            Strike(leafMesh, index);
        return true;
    }

    /// <summary>Nearest instance origin within 0.5m, or -1.</summary>
    private static int IndexOf(MultiMesh mesh, Vector3 position)
    {
        var buffer = mesh.Buffer;
        int best = -1;
        float bestDist = float.MaxValue;
        for (int i = 0; i < mesh.InstanceCount; i++)
        {
            int o = i * Stride;
            float dx = buffer[o + 3] - position.X;
            float dy = buffer[o + 7] - position.Y;
            float dz = buffer[o + 11] - position.Z;
            // A match must lie within 0.5m horizontally (0.25 squared), and its height may differ
            // by up to 1.5m. Among matches the horizontally closest wins.
            float d2 = dx * dx + dz * dz;
            if (d2 < 0.25f && Mathf.Abs(dy) < 1.5f && d2 < bestDist)
            {
                bestDist = d2;
                best = i;
            }
        }
        return best;
    }

    /// <summary>Remove instance <paramref name="index"/>, keeping the buffer saturated.</summary>
    private static void Strike(MultiMesh mesh, int index)
    {
        // The buffer is read before the count changes and written after it, so the new buffer
        // matches the new size. For example, with 5 instances and index 1, floats 80..99 move to
        // 20..39 and the first 80 floats are kept.
        var buffer = mesh.Buffer;          // copy
        int count = mesh.InstanceCount;
        if (index != count - 1)
            Array.Copy(buffer, (count - 1) * Stride, buffer, index * Stride, Stride);

        var saturated = new float[(count - 1) * Stride];
        Array.Copy(buffer, saturated, saturated.Length);
        mesh.InstanceCount = count - 1;
        // With zero instances left there is nothing to upload.
        if (saturated.Length > 0) mesh.Buffer = saturated;
    }

    /// <summary>
    /// Crown circles from the packed instance data: the crown centre goes
    /// through the instance's 3x4 transform, the radius is scaled by the
    /// length of the basis' first row. Felled trunks get none.
    /// </summary>
    private void AddCrowns(TreeGroup group)
    {
        var (localCenter, localRadius) = TreeMaterial.CrownOf(group.MeshIndex);
        if (localRadius <= 0f) return;
        float conifer = TreeMaterial.IsConifer(group.MeshIndex) ? 1f : 0f;

        var buffer = group.Buffer;
        for (int i = 0; i < group.Count; i++)
        {
            int o = i * Stride;
            // Offset 18 is the third custom-data float.
            if (buffer[o + 18] > 0.5f) continue; // felled trunk: no crown
            // Only rows 0 and 2 of the transform are needed, because crowns are flat circles in
            // XZ. The Vector4 keeps z in its Y component.
            float x = (float)(buffer[o + 0] * localCenter.X + buffer[o + 1] * localCenter.Y
                            + buffer[o + 2] * localCenter.Z + buffer[o + 3]);
            float z = (float)(buffer[o + 8] * localCenter.X + buffer[o + 9] * localCenter.Y
                            + buffer[o + 10] * localCenter.Z + buffer[o + 11]);
            // A basis row's length equals the uniform scale whatever the rotation, so scale 1.5
            // turns a 2m local radius into 3m.
            float scale = MathF.Sqrt(buffer[o + 0] * buffer[o + 0]
                                   + buffer[o + 1] * buffer[o + 1]
                                   + buffer[o + 2] * buffer[o + 2]);
            Crowns.Add(new Vector4(x, z, localRadius * scale, conifer));
        }
    }

    /// <summary>Drop the crown nearest this spot, if it is within 5m (felling).</summary>
    private void RemoveCrownNear(Vector3 position)
    {
        int best = -1;
        float bestDist = float.MaxValue;
        for (int i = 0; i < Crowns.Count; i++)
        {
            float dx = Crowns[i].X - position.X;
            // Crown z is stored in the Y component.
            float dz = Crowns[i].Y - position.Z;
            float d2 = dx * dx + dz * dz;
            if (d2 < bestDist) { bestDist = d2; best = i; }
        }
        // 25 is 5m squared. Only the single nearest crown is removed, whichever instance was
        // struck.
        if (best >= 0 && bestDist < 25f) Crowns.RemoveAt(best);
    }

    private void SetCustomAabb(MultiMeshInstance3D mmi, TreeGroup group, float margin)
    {
        // Area is an XZ rectangle, so its Y becomes world Z. The bounds span the whole tile plus
        // the margin, and the group's height range plus 0.5m on either side.
        var aabb = new Aabb(
            new Vector3(Area.Position.X - margin, group.MinY - 0.5f, Area.Position.Y - margin),
            new Vector3(Area.Size.X + margin * 2f, group.MaxY - group.MinY + 1f, Area.Size.Y + margin * 2f));
        mmi.CustomAabb = aabb;
        ApplyVisibilityRange(mmi, TreeMaterial.FadeEnd, aabb.Size);
    }

    public void UpdateVisibilityRange(float fadeEnd)
    {
        foreach (var bark in _barkGroups.Values)
            ApplyVisibilityRange(bark, fadeEnd, bark.CustomAabb.Size);
        foreach (var leaf in _leafGroups.Values)
            ApplyVisibilityRange(leaf, fadeEnd, leaf.CustomAabb.Size);
    }

    /// <summary>
    /// Hard stop past the shader's fade end, padded by half the bounds'
    /// diagonal (the range is measured to the centre, not the object edge),
    /// with a 2m margin and no engine fade.
    /// </summary>
    private static void ApplyVisibilityRange(MultiMeshInstance3D mmi, float fadeEnd, Vector3 size)
    {
        // For example, a 64m tile with a 10m margin and trees from 0 to 20m gives a size of (84,
        // 21, 84) and a diagonal of about 120.6, so the range ends 60.3m past fadeEnd.
        mmi.VisibilityRangeEnd = fadeEnd + 0.5f * size.Length();
        mmi.VisibilityRangeEndMargin = 2.0f;
        mmi.VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Disabled;
    }
}
