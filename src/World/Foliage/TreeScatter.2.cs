/*
 * Turns TreeIndex placements over a rectangular area into per-mesh instance buffers for one tile.
 * Build walks the cells from TreeIndex.CellsOf row by row and asks TreeIndex.At for a placement in
 * each one. For each hit it appends a packed transform, tint and extra values to the list for that
 * placement's mesh index, and widens that mesh's vertical range. Placement stops after HardCap
 * trees, and each list then becomes a TreeGroup whose Count is its float count divided by Stride.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Foliage;

public sealed class TreeGroup
{
    public required int MeshIndex { get; init; }
    public required float[] Buffer { get; init; }   // TreeScatter.Stride floats per instance
    public required int Count { get; init; }
    // Vertical extent: lowest placement Y up to the highest placement Y plus tree height.
    public required float MinY { get; init; }
    public required float MaxY { get; init; }
}

public sealed class TreeTileData
{
    public required IReadOnlyList<TreeGroup> Groups { get; init; }

    public static readonly TreeTileData Empty = new() { Groups = Array.Empty<TreeGroup>() };
}

/// <summary>
/// Shared tile scatter built on TreeIndex placements.
/// </summary>
public static class TreeScatter
{
    /// <summary>
    /// One read-only scatter pass over <paramref name="area"/> at the given quality, grouped by
    /// mesh.
    /// </summary>
    public static TreeTileData Build(TerrainSurface surface, Rect2 area, float qualityDensity,
                                     TreeLedger ledger = null)
    {
        if (qualityDensity <= 0f) return TreeTileData.Empty;

        var (i0, j0, ci, cj) = TreeIndex.CellsOf(area);

        var groups = new Dictionary<int, List<float>>();
        var heightRanges = new Dictionary<int, (float Min, float Max)>();

        int placed = 0;
        // Scratch weights buffer reused for every cell; its 15 slots match the 15 rows of the
        // profile table.
        Span<float> weights = stackalloc float[15];

        // HardCap is checked in both loops, so scanning stops as soon as 800 trees are placed,
        // even partway through a row.
        for (int dj = 0; dj < cj && placed < HardCap; dj++)
            for (int di = 0; di < ci && placed < HardCap; di++)
            {
                var idx = new TreeId(i0 + di, j0 + dj);
                if (!TreeIndex.At(surface, idx, qualityDensity,
                        weights, out TreePlacement placement, ledger))
                    continue;

                float s = placement.Scale;
                float cosY = Mathf.Cos(placement.Yaw), sinY = Mathf.Sin(placement.Yaw);
                float px = placement.Position.X, py = placement.Position.Y, pz = placement.Position.Z;

                if (!groups.TryGetValue(placement.MeshIndex, out var list))
                {
                    list = new List<float>(128);
                    groups[placement.MeshIndex] = list;
                    // Seeded with MaxValue and MinValue so the first placement sets both ends of
                    // the range.
                    heightRanges[placement.MeshIndex] = (float.MaxValue, float.MinValue);
                }
                // The first twelve floats are a row-major 3x4 transform: a yaw rotation about Y
                // scaled uniformly by s, with the position in each row's last slot. For example,
                // yaw 0 and s 1.2 give (1.2,0,0,px), (0,1.2,0,py), (0,0,1.2,pz).
                list.Add(cosY * s);
                list.Add(0f);
                list.Add(sinY * s);
                list.Add(px);
                list.Add(0f);
                list.Add(s);
                list.Add(0f);
                list.Add(py);
                list.Add(-sinY * s);
                list.Add(0f);
                list.Add(cosY * s);
                list.Add(pz);
                // Tint is clamped to 0..1.5 and followed by alpha 1, then Ao, wind phase and two
                // zero pads, making 20 floats.
                list.Add(Mathf.Clamp(placement.Tint.R, 0f, 1.5f));
                list.Add(Mathf.Clamp(placement.Tint.G, 0f, 1.5f));
                list.Add(Mathf.Clamp(placement.Tint.B, 0f, 1.5f));
                list.Add(1f);
                list.Add(placement.Ao);
                list.Add(placement.WindPhase);
                list.Add(0f);
                list.Add(0f);

                // MaxY tracks the tree top, which is the placement Y plus its height, while MinY
                // tracks the base.
                float worldY = py + placement.Height;
                var hr = heightRanges[placement.MeshIndex];
                heightRanges[placement.MeshIndex] = (Math.Min(hr.Min, py), Math.Max(hr.Max, worldY));

                placed++;
            }

        if (groups.Count == 0) return TreeTileData.Empty;

        var built = new List<TreeGroup>(groups.Count);
        foreach (var (meshIndex, list) in groups)
        {
            var (minY, maxY) = heightRanges[meshIndex];
            built.Add(new TreeGroup
            {
                MeshIndex = meshIndex,
                Buffer = list.ToArray(),
                Count = list.Count / Stride,
                MinY = minY,
                MaxY = maxY,
            });
        }
        return new TreeTileData { Groups = built };
    }

    /// <summary>
    /// Must equal the number of floats appended per placement, or Count and buffer reads go out of
    /// step.
    /// </summary>
    public const int Stride = 20;
    private const int HardCap = 800;
}
