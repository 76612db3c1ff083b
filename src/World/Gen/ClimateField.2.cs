/*
 * Computes per-column climate for terrain generation. Temperature comes from latitude, seeded
 * noise and cooling above height zero. Moisture is seeded noise minus a dry band toward high
 * positive z. Both are pure functions of position, using seeds derived once in the constructor.
 */
using System;

namespace Zalteno.Core.World.Gen;

public sealed class ClimateField
{
    private readonly WorldPreset _preset;
    private readonly int _temperatureSeed;
    private readonly int _moistureSeed;

    public ClimateField(WorldSeed seed, WorldPreset preset)
    {
        _preset = preset;
        _temperatureSeed = seed.Derive("climate.temperature");
        _moistureSeed = seed.Derive("climate.moisture");
    }

    public float Temperature(float x, float z, float height)
    {
        float latitude = Math.Clamp(z / _preset.WorldRadius, -1f, 1f);
        float value = latitude * _preset.LatitudeStrength;
        value += TerrainNoise.Fbm(_temperatureSeed, x, z, 3, _preset.TemperatureFrequency, 2f, 0.5f) * _preset.TemperatureNoise;
        if (height > 0f)
        {
            value -= (height - 0f) * _preset.AltitudeCooling;
        }
        return Math.Clamp(value, -1f, 1f);
    }

    public float Moisture(float x, float z)
    {
        // Noise is scaled by 1.4, shifted by one and halved, so a noise value of 0 gives 0.5.
        float moisture = (TerrainNoise.Fbm(_moistureSeed, x, z, 3, _preset.MoistureFrequency, 2f, 0.5f) * 1.4f + 1f) * 0.5f;
        float latitude = z / _preset.WorldRadius;
        // The dry band ramps in between 0.30 and 0.85 of the world radius and removes up to 0.45
        // moisture.
        float dryDesert = TerrainNoise.SmoothStep(0.30f, 0.85f, latitude) * 0.45f;
        return Math.Clamp(moisture - dryDesert, 0f, 1f);
    }
}
