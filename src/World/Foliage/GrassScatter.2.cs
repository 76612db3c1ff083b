/*
 * Scatters grass blade instances over a rectangle of terrain and packs them into a flat float
 * array. Each grid cell whose centre lies in the rectangle is sampled for height, slope and biome
 * weights. Those feed a blended grass profile, whose density is reduced by overlay damage and
 * scaled by ring and quality. A per-cell hash turns the expected count into a whole number of
 * blades. Each blade's position, rotation, height, width and colour come from seeded hashes and
 * layered noise, and the vertical bounds of all blades are tracked alongside.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Foliage;

/// <summary>Instance data is explicitly packed, not inferred from Vector3's layout.</summary>
public sealed class GrassTileData
{
    /// <summary>
    /// Each instance is 20 floats: three rows of four forming a 3x4 transform, each row ending in
    /// the x, y or z position. Then come clamped RGB, colour variation, the packed ground normal,
    /// and three per-blade values.
    /// </summary>
    public const int Stride = 20;
    public required float[] Buffer { get; init; }
    public required int Count { get; init; }
    /// <summary>
    /// MinY is the lowest ground height and MaxY the highest estimated blade top; both are 0 when
    /// no blades were placed.
    /// </summary>
    public required float MinY { get; init; }
    public required float MaxY { get; init; }
}

/// <summary>Deterministic chunk scatter. Density is a soft expectation.</summary>
public static class GrassScatter
{
    const int MaxPerCell = 16;
    const float PaletteBlend = 0.78f;
    /// <summary>
    /// Once reached, both loops stop, so later cells in the rectangle get no grass.
    /// </summary>
    const int HardCap = 60_000;

    const float HeightBroadFrequency = 0.0125f;
    const float HeightPatchFrequency = 0.055f;
    const float HeightClumpFrequency = 0.24f;
    const float HeightBroadWeight = 0.5f;
    const float HeightPatchWeight = 0.32f;
    const float HeightClumpWeight = 0.18f;
    const float HeightSpreadMin = 0.45f;
    const float HeightSpreadMax = 1.65f;
    const int HeightStream = 18657;

    /// <summary>
    /// Share of a non-growing biome's weight kept for ground colour sampling: 0.15 for Desert and
    /// Beach, 0.5 otherwise.
    /// </summary>
    static float BarrenGroundShare(BiomeTable.Biome biome) => biome switch
    {
        BiomeTable.Biome.Desert or BiomeTable.Biome.Beach => .15f,
        _ => .5f,
    };

    public readonly record struct Ring(float CellSize,
        float DensityScale, float MeshHeight);

    public static GrassTileData Build(TerrainSurface surface, Rect2 area,
        Ring ring, float qualityDensity, GroundColour ground)
    {
        int worldSeed = surface.Field.Seed.Value;
        int jitterSeed = surface.Field.JitterSeed;
        int broadSeed = (int)WorldSeed.Hash(worldSeed, HeightStream, 0);
        int patchSeed = (int)WorldSeed.Hash(worldSeed, HeightStream, 1);
        int clumpSeed = (int)WorldSeed.Hash(worldSeed, HeightStream, 2);
        float cell = ring.CellSize;
        float cellArea = cell * cell;
        // Cell g has its centre at (g+0.5)*cell; these bounds select cells whose centre is at or
        // after the start and before the end. With cell 2 and X from 0 to 10, x0 = 0 and x1 = 4
        // (centres 1 to 9), so rectangles sharing an edge never both claim a cell.
        int x0 = Mathf.CeilToInt(area.Position.X / cell - 0.5f);
        int x1 = Mathf.CeilToInt(area.End.X / cell - 0.5f) - 1;
        int z0 = Mathf.CeilToInt(area.Position.Y / cell - 0.5f);
        int z1 = Mathf.CeilToInt(area.End.Y / cell - 0.5f) - 1;

        var values = new List<float>(4096);
        int count = 0;
        float minY = float.MaxValue, maxY = float.MinValue;
        Span<float> broad = stackalloc float[15];
        Span<float> ground4 = stackalloc float[15];
        for (var gz = z0; gz <= z1 && count < HardCap; gz++)
        for (var gx = x0; gx <= x1 && count < HardCap; gx++)
        {
            float cx = (gx + .5f) * cell, cz = (gz + .5f) * cell;
            var sample = surface.Sample(cx, cz);
            // Height differences across ±2 units, a span of 4, feed both the slope and the packed
            // normal.
            float dy = surface.Height(cx + 2, cz) - surface.Height(cx - 2, cz);
            float dz = surface.Height(cx, cz + 2) - surface.Height(cx, cz - 2);
            float slope = TerrainField.SlopeFromDeltas(dy, dz, 4f);
            float normalY = PackGroundNormal(dy, dz, 4f);
            var jitter = BiomeTable.Sample(jitterSeed, cx, cz);
            BiomeTable.Weights(sample.Height, sample.Temperature,
                sample.Moisture, slope, jitter, broad);
            var (density, bladeY, topY, targetTint, randomness) =
                GrassProfiles.Blend(broad, sample.Height, slope);
            float damage = surface.Overlay.DamageAt(cx, cz);
            // Clamping means a damage of 1 or more removes all grass in the cell.
            if (damage > 0f)
                density *= 1f - Math.Clamp(damage, 0f, 1f);
            for (int i = 0; i < 15; i++)
            {
                var biome = (BiomeTable.Biome)i;
                ground4[i] = GrassProfiles.For(biome).Grows
                    ? broad[i] : broad[i] * BarrenGroundShare(biome);
            }
            if (ground == null)
            {
                var (fallbackR, fallbackG, fallbackB) =
                    BiomeTable.BlendPalette(broad);
                targetTint = (
                    Mathf.Lerp(targetTint.Item1, fallbackR, PaletteBlend),
                    Mathf.Lerp(targetTint.Item2, fallbackG, PaletteBlend),
                    Mathf.Lerp(targetTint.Item3, fallbackB, PaletteBlend));
            }
            // For example, density 1, cell 2 (area 4), with ring and quality scales of 1, gives
            // 4/7 ≈ 0.571.
            float expected = density * cellArea * ring.DensityScale
                * qualityDensity / 7f;
            if (expected <= 0f) continue;

            uint cellHash = WorldSeed.Hash(worldSeed, gx, gz, 0);
            int n = (int)expected;
            // The fractional part acts as a probability. With 0.571, n starts at 0 and becomes 1
            // when the cell hash maps below 0.571, so the average matches expected up to the cap
            // of 16.
            if (WorldSeed.ToUnit(cellHash) < expected - n) n++;
            n = Math.Min(n, MaxPerCell);
            for (int i = 0; i < n && count < HardCap; i++)
            {
                // Blade i uses salts 4+5i to 8+5i. None of these equals salt 0, which drives the
                // count, and blade 15 ends at 83.
                int salt = 4 + i * 5;
                uint h = WorldSeed.Hash(worldSeed, gx, gz, salt);
                uint h2 = WorldSeed.Hash(worldSeed, gx, gz, salt + 1);
                uint h3 = WorldSeed.Hash(worldSeed, gx, gz, salt + 2);
                uint h4 = WorldSeed.Hash(worldSeed, gx, gz, salt + 3);
                uint h5 = WorldSeed.Hash(worldSeed, gx, gz, salt + 4);
                // Each unit offset is under one cell, so blades stay inside their own cell.
                float x = (gx + WorldSeed.ToUnit(h)) * cell;
                float z = (gz + WorldSeed.ToUnit(h2)) * cell;
                float y = surface.Height(x, z);
                // Three noise layers weighted 0.5, 0.32 and 0.18 (summing to 1) are centred on 0.5
                // and clamped. A smoothstep then maps them into a height factor between 0.45 and
                // 1.65; an input of 0.5 gives 1.05.
                float heightNoise = Math.Clamp((TerrainNoise.Value(
                    broadSeed, x * HeightBroadFrequency,
                    z * HeightBroadFrequency) * HeightBroadWeight
                    + TerrainNoise.Value(patchSeed,
                        x * HeightPatchFrequency,
                        z * HeightPatchFrequency) * HeightPatchWeight
                    + TerrainNoise.Value(clumpSeed,
                        x * HeightClumpFrequency,
                        z * HeightClumpFrequency) * HeightClumpWeight)
                    * 0.85f + 0.5f, 0f, 1f);
                heightNoise = heightNoise * heightNoise * (3f - 2f * heightNoise);
                float patchFactor = Godot.Mathf.Lerp(
                    HeightSpreadMin, HeightSpreadMax, heightNoise);
                float angle = WorldSeed.ToUnit(h3) * Mathf.Tau;
                float tall = Mathf.Lerp(bladeY, topY,
                    WorldSeed.ToUnit(h4)) * patchFactor;
                float width = Mathf.Lerp(.8f, 1.35f,
                    WorldSeed.ToUnit(h5));
                float cosA = Mathf.Cos(angle), sinA = Mathf.Sin(angle);
                // Rotates the blade about the vertical axis by angle, scales X and Z by width and
                // Y by tall, and stores the position in the last column.
                values.Add(cosA * width); values.Add(0f); values.Add(sinA * width);
                values.Add(x);
                values.Add(0f); values.Add(tall); values.Add(0f);
                values.Add(y);
                values.Add(-sinA * width); values.Add(0f); values.Add(cosA * width);
                values.Add(z);
                // h5 drives both width and colour variation, so wider blades also get a larger
                // variation value.
                var groundColour = ground == null ? targetTint
                    : GrassProfiles.BladeColour(
                    ground.Sample(ground4, x, z), targetTint, randomness);
                float colourVariation = Mathf.Lerp(.88f, 1.12f,
                    WorldSeed.ToUnit(h5));
                values.Add(Mathf.Clamp(groundColour.Item1, 0f, 1f));
                values.Add(Mathf.Clamp(groundColour.Item2, 0f, 1f));
                values.Add(Mathf.Clamp(groundColour.Item3, 0f, 1f));
                values.Add(colourVariation);
                values.Add(normalY);
                // h3, h4 and h also set angle, height and x, so these values move with them.
                values.Add(WorldSeed.ToUnit(h3));
                values.Add(Mathf.Lerp(.6f, 1f, WorldSeed.ToUnit(h4)));
                values.Add(Mathf.Lerp(.15f, .55f, WorldSeed.ToUnit(h)));
                count++;
                // Estimated blade top: the blade height scale times the ring's mesh height, with a
                // 15% margin.
                float top = y + tall * ring.MeshHeight * 1.15f;
                if (y < minY) minY = y; if (top > maxY) maxY = top;
            }
        }
        // This replaces the MaxValue and MinValue starting values when the result is empty.
        if (count == 0) { minY = 0; maxY = 0; }
        return new GrassTileData
        {
            Buffer = values.ToArray(),
            Count = count,
            MinY = minY,
            MaxY = maxY,
        };
    }

    /// <summary>
    /// The ground normal is (-slopeX, 1, -slopeZ) normalised; only X and Z are stored, since Y
    /// follows from unit length with Y positive. X is mapped to [0,1] and rounded to 0–1023 as the
    /// integer part. Z is mapped to [0,1] and capped at 0.998 as the fraction, so it never carries
    /// into X. Flat ground gives 512.5.
    /// </summary>
    static float PackGroundNormal(float deltaX, float deltaZ, float span)
    {
        float slopeX = deltaX / span;
        float slopeZ = deltaZ / span;
        float invLength = 1f / MathF.Sqrt(
            slopeX * slopeX + 1f + slopeZ * slopeZ);
        float normalX = -slopeX * invLength;
        float normalZ = -slopeZ * invLength;
        float xUnit = Math.Clamp(normalX * .5f + .5f, 0f, 1f);
        float zUnit = Math.Clamp(normalZ * .5f + .5f, 0f, .998f);
        float coarseX = MathF.Round(xUnit * 1023f);
        return coarseX + zUnit;
    }
}
