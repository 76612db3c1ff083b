/*
 * Reports the terrain as generated plus the overlay's height changes, with each query adding the
 * overlay's delta at the same point. Slope and normal use central differences of Height two metres
 * either side, so overlay edits reach them, while an empty overlay takes slope straight from the
 * field.
 */
using Godot;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.World.Terrain;

/// <summary>
/// The terrain as it stands: the generated <see cref="TerrainField"/> with the overlay's
/// height changes added on top.
/// </summary>
public sealed class TerrainSurface
{
    public TerrainSurface(TerrainField field, TerrainOverlay overlay)
    {
        Field = field;
        Overlay = overlay;
    }

    public TerrainField Field { get; }
    public TerrainOverlay Overlay { get; }

    public float Height(float x, float z) => Field.Height(x, z) + Overlay.DeltaAt(x, z);

    public TerrainSample Sample(float x, float z)
    {
        TerrainSample sample = Field.Sample(x, z);
        float delta = Overlay.DeltaAt(x, z);
        // A zero delta returns the field's sample as is; otherwise a copy with only Height
        // shifted.
        return delta == 0f ? sample : sample with { Height = sample.Height + delta };
    }

    public float SlopeDegrees(float x, float z)
    {
        if (Overlay.IsEmpty)
            return Field.SlopeDegrees(x, z);

        float hxm = Height(x - 2f, z);
        float hxp = Height(x + 2f, z);
        float hzm = Height(x, z - 2f);
        float hzp = Height(x, z + 2f);
        return TerrainField.SlopeFromDeltas(hxp - hxm, hzp - hzm, 4f);
    }

    public Vector3 Normal(float x, float z)
    {
        float hxm = Height(x - 2f, z);
        float hxp = Height(x + 2f, z);
        float hzm = Height(x, z - 2f);
        float hzp = Height(x, z + 2f);
        // Flat ground gives (0,4,0), straight up; ground rising 4 m across the span in X gives
        // (-4,4,0), tilted 45° away from uphill.
        return new Vector3(hxm - hxp, 4f, hzm - hzp).Normalized();
    }

    public BiomeTable.Biome SurfaceBiome(float x, float z)
    {
        TerrainSample sample = Sample(x, z);
        float slope = SlopeDegrees(x, z);
        BiomeTable.Jitter jitter = BiomeTable.Sample(Field.JitterSeed, x, z);
        return BiomeTable.Classify(sample.Height, sample.Temperature, sample.Moisture, slope, jitter);
    }

    /// <summary>
    /// Any height below zero counts as underwater.
    /// </summary>
    public bool IsUnderwater(float x, float z) => Height(x, z) < 0f;
}
