/*
 * Scatters bush and flower instances over a rectangle on a 2.5 m grid, with one candidate per
 * cell. Each cell's offset, mesh pick, scale, rotation and card value come from hashes of the seed
 * and absolute cell coordinates with distinct salts, so a cell gets the same values whichever area
 * includes it. Terrain samples feed the biome weights, PropProfiles turns those into densities,
 * and one roll chooses a bush, a flower or nothing. Accepted instances append 20 floats to a
 * per-mesh list, and each list becomes a PropGroup whose vertical bounds PropTile uses for culling
 * boxes.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Terrain;
using static Zalteno.Core.World.Gen.BiomeTable;
using static Zalteno.Core.World.Foliage.PropMaterial;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// Buffer holds Count instances of 20 floats each. MinY and MaxY span the lowest ground height to
/// the highest instance top for that mesh.
/// </summary>
public sealed class PropGroup
{
    public required int MeshIndex { get; init; }
    public required float[] Buffer { get; init; }
    public required int Count { get; init; }
    public required float MinY { get; init; }
    public required float MaxY { get; init; }
}

public sealed class PropTileData
{
    public required IReadOnlyList<PropGroup> Groups { get; init; }

    /// <summary>
    /// Shared result for a call where density is off or nothing was placed.
    /// </summary>
    public static readonly PropTileData Empty = new() { Groups = Array.Empty<PropGroup>() };
}

public static class PropScatter
{
    private const float CellSize = 2.5f;
    /// <summary>
    /// Caps the instances placed per call. Once the cap is reached both loops stop, and the
    /// remaining rows and cells get nothing.
    /// </summary>
    private const int HardCap = 4000;

    public static PropTileData Build(TerrainSurface surface, Rect2 area, float qualityDensity)
    {
        if (qualityDensity <= 0f)
        {
            return PropTileData.Empty;
        }

        int seed = surface.Field.Seed.Value;
        int jitterSeed = surface.Field.JitterSeed;

        // Cell counts round the area size to whole cells, with at least one on each axis. A 64 m
        // width gives 25.6, rounded to 26 cells, so the grid can run slightly past the area. The
        // start floors, so x = −11 gives cell −5.
        int nx = Math.Max(1, Mathf.RoundToInt(area.Size.X / CellSize));
        int nz = Math.Max(1, Mathf.RoundToInt(area.Size.Y / CellSize));
        int cx0 = Mathf.FloorToInt(area.Position.X / CellSize);
        int cz0 = Mathf.FloorToInt(area.Position.Y / CellSize);

        var buffers = new Dictionary<int, List<float>>();
        var minY = new Dictionary<int, float>();
        var maxY = new Dictionary<int, float>();

        int placed = 0;
        // Holds the biome weights for each cell and is sized to the 15 profile rows.
        Span<float> w = stackalloc float[15];

        for (int cz = 0; cz < nz && placed < HardCap; cz++)
        {
            int iz = cz0 + cz;
            for (int cx = 0; cx < nx && placed < HardCap; cx++)
            {
                int ix = cx0 + cx;

                uint hx = WorldSeed.Hash(seed, ix, iz, 20);
                uint hz = WorldSeed.Hash(seed, ix, iz, 21);
                uint roll = WorldSeed.Hash(seed, ix, iz, 22);

                // The cell origin plus a hashed fraction of a cell gives the candidate position.
                float x = (ix + WorldSeed.ToUnit(hx)) * CellSize;
                float z = (iz + WorldSeed.ToUnit(hz)) * CellSize;

                TerrainSample s = surface.Sample(x, z);
                float slope = surface.SlopeDegrees(x, z);
                Jitter jit = BiomeTable.Sample(jitterSeed, x, z);
                BiomeTable.Weights(s.Height, s.Temperature, s.Moisture, slope, jit, w);

                (float bush, float flower, (float r, float g, float b) tint) =
                    PropProfiles.Blend(w, s.Height, slope);

                float p = WorldSeed.ToUnit(roll);
                // Densities are per square metre, and multiplying by the cell area of 6.25 gives a
                // per-cell chance. With full Savanna weight and an open gate, flower gives 1.375
                // and bush 0.1375, so every such cell places something.
                float bushP = bush * CellSize * CellSize * qualityDensity;
                float flowerP = flower * CellSize * CellSize * qualityDensity;

                // Damaged ground grows nothing.
                if (surface.Overlay.DamageAt(x, z) > 0f)
                {
                    bushP = 0f;
                    flowerP = 0f;
                }

                int meshIndex;
                // One roll is split into bands: below bushP gives a bush, the next flowerP band
                // gives a flower, and anything above leaves the cell empty.
                if (p < bushP)
                {
                    float pick = WorldSeed.ToUnit(WorldSeed.Hash(seed, ix, iz, 23));
                    // Bush sizes split 30% small, 50% medium and 20% large.
                    meshIndex = pick < 0.3f ? MeshIndex.BushSmall
                              : pick < 0.8f ? MeshIndex.Bush
                              : MeshIndex.BushLarge;
                }
                else if (p < bushP + flowerP)
                {
                    // Picks a flower index from 3 to 7, and the modulo keeps a unit value of
                    // exactly 1 from reaching 8.
                    meshIndex = MeshIndex.Flower1 + (int)(WorldSeed.ToUnit(WorldSeed.Hash(seed, ix, iz, 24)) * 5) % 5;
                }
                else
                {
                    continue;
                }

                uint scaleHash = WorldSeed.Hash(seed, ix, iz, 25);
                uint angleHash = WorldSeed.Hash(seed, ix, iz, 26);
                uint cardHash = WorldSeed.Hash(seed, ix, iz, 27);

                float angle = WorldSeed.ToUnit(angleHash) * Mathf.Tau;
                // Uniform scale between 0.8 and 1.35.
                float scl = Mathf.Lerp(0.8f, 1.35f, WorldSeed.ToUnit(scaleHash));

                float gy = surface.Height(x, z);

                // 20 floats per instance: three transform rows, colour, custom data.
                if (!buffers.TryGetValue(meshIndex, out List<float> buf))
                {
                    buf = new List<float>(256);
                    buffers[meshIndex] = buf;
                    minY[meshIndex] = float.MaxValue;
                    maxY[meshIndex] = float.MinValue;
                }

                float px = x;
                float pz = z;
                float cosa = Mathf.Cos(angle);
                float sina = Mathf.Sin(angle);

                // The first three rows of a 3x4 transform: a rotation about the Y axis times the
                // uniform scale, with the world-space translation in the fourth column.
                buf.Add(cosa * scl);
                buf.Add(0f);
                buf.Add(sina * scl);
                buf.Add(px);

                buf.Add(0f);
                buf.Add(scl);
                buf.Add(0f);
                buf.Add(gy);

                buf.Add(-sina * scl);
                buf.Add(0f);
                buf.Add(cosa * scl);
                buf.Add(pz);

                // Colour channels are clamped to [0, 1.5], and alpha is fixed at 1.
                buf.Add(Mathf.Clamp(tint.r, 0f, 1.5f));
                buf.Add(Mathf.Clamp(tint.g, 0f, 1.5f));
                buf.Add(Mathf.Clamp(tint.b, 0f, 1.5f));
                buf.Add(1f);

                // Custom data carries the scale and a hashed per-instance value, and the last two
                // floats are zero.
                buf.Add(scl);
                buf.Add(WorldSeed.ToUnit(cardHash));
                buf.Add(0f);
                buf.Add(0f);

                // MinY tracks ground height and MaxY tracks instance tops. Ground at 5 with scale
                // 1.2 on a Bush gives a top of 5.564.
                float top = gy + scl * PropMaterial.HeightOf(meshIndex);
                minY[meshIndex] = Math.Min(minY[meshIndex], gy);
                maxY[meshIndex] = Math.Max(maxY[meshIndex], top);

                placed++;
            }
        }

        if (buffers.Count == 0)
        {
            return PropTileData.Empty;
        }

        var groups = new List<PropGroup>(buffers.Count);
        foreach ((int mi, List<float> floats) in buffers)
        {
            // Count divides the float count by 20, matching the floats written per instance.
            groups.Add(new PropGroup
            {
                MeshIndex = mi,
                Buffer = floats.ToArray(),
                Count = floats.Count / 20,
                MinY = minY[mi],
                MaxY = maxY[mi],
            });
        }

        return new PropTileData { Groups = groups };
    }
}
