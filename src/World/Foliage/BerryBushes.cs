using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Landmarks;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// One bush's identity: its grid cell on the lattice, packed.
/// </summary>
/// <param name="Packed">The packed cell: 22 bits of <c>CellX</c> above 22 of
/// <c>CellZ</c>.</param>
public readonly record struct BerryId(long Packed)
{
    /// <summary>The id of the cell at (<paramref name="cellX"/>, <paramref name="cellZ"/>).</summary>
    public static BerryId From(int cellX, int cellZ)
        => new(((long)(cellX & 0x3FFFFF) << 22) | (uint)(cellZ & 0x3FFFFF));

    /// <summary>The cell this id names, recovered by sign-extending the packed halves.</summary>
    public (int CellX, int CellZ) Cell
    {
        get
        {
            // A field at or above 2^21 is negative: 0x3FFFFF comes back as -1.
            static int Extend(long bits) => bits >= (1 << 21) ? (int)(bits - (1 << 22)) : (int)bits;
            return (Extend((Packed >> 22) & 0x3FFFFF), Extend(Packed & 0x3FFFFF));
        }
    }

    /// <summary>
    /// The packed value in hex, so cell (0, 1) shows as B1.
    /// </summary>
    public override string ToString() => $"B{Packed:X}";
}

/// <summary>One bush as placed: identity, where it stands, and which way it faces.</summary>
public readonly record struct BerryPlacement(BerryId Id, Vector3 Position, float Yaw);

/// <summary>
/// The world's wild berry bushes, placed by a seeded lattice.
/// </summary>
public static class BerryBushes
{
    /// <summary>Side of one lattice cell, in metres.</summary>
    public const float CellSize = 26f;

    /// <summary>How close the body must stand to pluck, in metres.</summary>
    public const float PickReach = 3f;

    /// <summary>In-world days until a plucked bush fruits again.</summary>
    public const double RegrowDays = 2d;

    /// <summary>Fewest berries a bush yields.</summary>
    public const int YieldMin = 3;

    /// <summary>Most berries a bush yields.</summary>
    public const int YieldMax = 6;

    /// <summary>Seed of the bushes' hashes (<see cref="WorldSeed"/>).</summary>
    private const int SiteSeed = 0x8E77;

    /// <summary>
    /// What chance of a bush a biome's ground gives: lush land is thick with them and the rest
    /// has none.
    /// </summary>
    public static float ChanceIn(BiomeTable.Biome biome) => biome switch
    {
        BiomeTable.Biome.Rainforest => 0.42f,
        BiomeTable.Biome.Forest => 0.34f,
        BiomeTable.Biome.Swamp => 0.26f,
        BiomeTable.Biome.Meadow => 0.30f,
        BiomeTable.Biome.Grassland => 0.16f,
        BiomeTable.Biome.Taiga => 0.12f,
        BiomeTable.Biome.Plains => 0.08f,
        _ => 0f,
    };

    /// <summary>
    /// The bush generated at (<paramref name="cellX"/>, <paramref name="cellZ"/>), if it grows
    /// there: the cell's seeded site on dry ground, off the monoliths, clear of buildings, and
    /// passing its biome's chance roll.
    /// </summary>
    public static bool TryGrow(TerrainField field, int cellX, int cellZ, out BerryPlacement placement)
    {
        var (x, z) = Site(cellX, cellZ);
        return TryGrowAt(field, cellX, cellZ, x, z, out placement);
    }

    /// <summary>
    /// Where a berry bush at cell (<paramref name="cellX"/>, <paramref name="cellZ"/>) would
    /// stand: a seeded point inside the cell.
    /// </summary>
    private static (float X, float Z) Site(int cellX, int cellZ)
    {
        // Hash slots 1 to 5 feed the site x, site z, chance roll, yaw and yield, so each cell's
        // draws are independent and fixed by its coordinates.
        var x = cellX * CellSize + WorldSeed.ToUnit(WorldSeed.Hash(SiteSeed, cellX, cellZ, 1)) * CellSize;
        var z = cellZ * CellSize + WorldSeed.ToUnit(WorldSeed.Hash(SiteSeed, cellX, cellZ, 2)) * CellSize;
        return (x, z);
    }

    /// <summary>
    /// Adds every bush that grows within <paramref name="radius"/> of (<paramref name="x"/>,
    /// <paramref name="z"/>) to <paramref name="into"/>.
    /// </summary>
    public static void Near(TerrainField field, float x, float z, float radius, List<BerryPlacement> into)
    {
        // A site can sit anywhere in its cell, so the scan reaches one cell past the radius; at
        // radius 30 it covers 3 cells each side, a 7 by 7 block.
        int span = Mathf.CeilToInt(radius / CellSize) + 1;
        int centreX = Mathf.FloorToInt(x / CellSize);
        int centreZ = Mathf.FloorToInt(z / CellSize);
        float radius2 = radius * radius;
        for (int dz = -span; dz <= span; dz++)
        {
            for (int dx = -span; dx <= span; dx++)
            {
                int cellX = centreX + dx;
                int cellZ = centreZ + dz;

                var (sx, sz) = Site(cellX, cellZ);
                float ddx = sx - x;
                float ddz = sz - z;
                // The distance test comes first, so the terrain lookups run only for sites within
                // reach.
                if (ddx * ddx + ddz * ddz > radius2 ||
                    !TryGrowAt(field, cellX, cellZ, sx, sz, out var placed))
                {
                    continue;
                }
                into.Add(placed);
            }
        }
    }

    /// <summary>
    /// <see cref="TryGrow"/> at cell (<paramref name="cellX"/>, <paramref name="cellZ"/>)'s
    /// given site rather than its own computed one.
    /// </summary>
    private static bool TryGrowAt(TerrainField field, int cellX, int cellZ, float x, float z, out BerryPlacement placement)
    {
        placement = default;
        float height = field.Height(x, z);
        // Ground at 0.6 or below, water, and a 1.5 m margin around the monoliths take no bush.
        if (height <= 0.6f ||
            field.WaterBed(x, z) > 0f ||
            MonolithSites.Covers(field, x, z, 1.5f))
        {
            return false;
        }

        if (field.Civil.Clearance(x, z, 1.5f, true) > 0.5f)
        {
            return false;
        }

        var biome = field.SurfaceBiome(x, z);
        var chance = ChanceIn(biome);
        // Biomes without bushes are turned away before the hash, and a bush grows when its hash
        // falls under the chance: about 42 in 100 cells in rainforest.
        if (chance <= 0f ||
            WorldSeed.ToUnit(WorldSeed.Hash(SiteSeed, cellX, cellZ, 3)) >= chance)
        {
            return false;
        }
        placement = new BerryPlacement(
            BerryId.From(cellX, cellZ),
            new Vector3(x, height, z),
            Yaw: WorldSeed.ToUnit(WorldSeed.Hash(SiteSeed, cellX, cellZ, 4)) * Mathf.Tau);
        return true;
    }

    /// <summary>How many berries a bush holds before it is stripped, 3-6.</summary>
    public static int YieldOf(BerryId id)
    {
        var (cellX, cellZ) = id.Cell;
        // ToRange draws from the span, here 4 values, so the yield runs 3 to 6 and is fixed by the
        // cell.
        return YieldMin + WorldSeed.ToRange(WorldSeed.Hash(SiteSeed, cellX, cellZ, 5), YieldMax - YieldMin + 1);
    }
}
