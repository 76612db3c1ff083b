/*
 * Turns the trees of a rectangular area into per-mesh instance buffers for MultiMesh drawing.
 * Build walks the area's grid cells row by row and asks TreeIndex.At for a placement in each. Each
 * accepted tree adds a Stride-float record to the list for its mesh index and widens that mesh's
 * vertical bounds. When the cells run out or the cap is reached, each list becomes one TreeGroup.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Foliage;

/// One mesh's share of a tile: a packed Transform3D, Color and custom data
/// buffer, ready for a single MultiMesh, and the Y span it occupies.
public sealed class TreeGroup
{
    public required int MeshIndex { get; init; }
    public required float[] Buffer { get; init; }
    public required int Count { get; init; }
    public required float MinY { get; init; }
    public required float MaxY { get; init; }
}

public sealed class TreeTileData
{
    public required IReadOnlyList<TreeGroup> Groups { get; init; }

    public static readonly TreeTileData Empty = new() { Groups = System.Array.Empty<TreeGroup>() };
}

public static class TreeScatter
{
    /// <summary>
    /// Floats per instance: 12 for a 3x4 transform, 4 for colour and 4 for custom data.
    /// </summary>
    public const int Stride = 20;
    /// <summary>
    /// Placement stops once this many trees are packed across all meshes, so cells late in the
    /// row-by-row scan are the ones dropped.
    /// </summary>
    private const int HardCap = 800;

    public static TreeTileData Build(
        TerrainSurface surface,
        Rect2 area,
        float qualityDensity,
        TreeLedger? ledger = null)
    {
        // A non-positive quality density returns the shared empty tile without scanning any cells.
        if (qualityDensity <= 0f) return TreeTileData.Empty;
        var (i0, j0, cx, cy) = TreeIndex.CellsOf(area);

        var packed = new Dictionary<int, List<float>>();
        var bounds = new Dictionary<int, (float Min, float Max)>();
        int placed = 0;
        // One weight buffer is reused for every cell, so the scan allocates nothing per cell for
        // it.
        Span<float> scratch = stackalloc float[15];
        for (int j = 0; j < cy && placed < HardCap; j++)
        {
            for (int i = 0; i < cx && placed < HardCap; i++)
            {
                var id = new TreeId(i0 + i, j0 + j);
                if (!TreeIndex.At(
                        surface,
                        id,
                        qualityDensity,
                        scratch,
                        out var t,
                        ledger))
                    continue;

                float s = t.Scale;
                float cos = Mathf.Cos(t.Yaw);
                float sin = Mathf.Sin(t.Yaw);
                float px = (float)t.Position.X;
                float py = (float)t.Position.Y;
                float pz = (float)t.Position.Z;

                if (!packed.TryGetValue(t.MeshIndex, out var list))
                {
                    list = new List<float>(128);
                    packed[t.MeshIndex] = list;
                    // Sentinel bounds, so the first tree's base and top replace both ends.
                    bounds[t.MeshIndex] = (float.MaxValue, float.MinValue);
                }

                // The rows of a yaw rotation about Y with uniform scale s, each followed by one
                // origin component.
                list.Add( cos * s); list.Add(0f); list.Add(sin * s); list.Add(px);
                list.Add(0f);       list.Add(s);  list.Add(0f);      list.Add(py);
                list.Add(-sin * s); list.Add(0f); list.Add(cos * s); list.Add(pz);
                // Tint channels are clamped to 0..1.5 and alpha is fixed at 1. The four custom
                // floats carry AO, wind phase, a bare flag and leaf thinning.
                list.Add(Mathf.Clamp(t.Tint.R, 0f, 1.5f));
                list.Add(Mathf.Clamp(t.Tint.G, 0f, 1.5f));
                list.Add(Mathf.Clamp(t.Tint.B, 0f, 1.5f));
                list.Add(1f);
                list.Add(t.Ao);
                list.Add(t.WindPhase);
                list.Add(t.Bare ? 1f : 0f);
                list.Add(t.LeafThinning);

                float top = py + t.Height;
                var (min, max) = bounds[t.MeshIndex];
                bounds[t.MeshIndex] = (System.Math.Min(min, py), System.Math.Max(max, top));
                placed++;
            }
        }

        if (packed.Count == 0) return TreeTileData.Empty;

        var groups = new List<TreeGroup>(packed.Count);
        foreach (var (meshIndex, list) in packed)
        {
            var (min, max) = bounds[meshIndex];
            // Each record is exactly Stride floats, so the instance count is the list length
            // divided by Stride.
            groups.Add(new TreeGroup
            {
                MeshIndex = meshIndex,
                Buffer = list.ToArray(),
                Count = list.Count / Stride,
                MinY = min,
                MaxY = max,
            });
        }
        return new TreeTileData { Groups = groups };
    }
}
