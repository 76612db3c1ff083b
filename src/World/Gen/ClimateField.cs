using Godot;

namespace Zalteno.Core.World.Gen;

/// <summary>
/// Per-point temperature and moisture. Temperature is a linear function of latitude plus
/// low-frequency noise, so whole climate zones follow the planet's band structure. Moisture
/// is dominated by its own noise field, with a dry belt towards the positive pole.
/// </summary>
public sealed class ClimateField
{
    private readonly WorldPreset _preset;
    // Optional REGION layer: when set, temperature and moisture are blended toward the
    // settlement's own climate near it.
    private readonly RegionField _regions;
    // Optional CONTINENTS layer: used only together with the regions layer, and when set its
    // blend is used in place of the regions' blend.
    private readonly ContinentField _continents;
    private readonly int _temperatureSeed;
    private readonly int _moistureSeed;
    // A small, purely-horizontal variation of a region's own climate, kept gentle so it
    // cannot throw a community into a neighbour's zone.
    private readonly int _localTemperatureSeed;
    private readonly int _localMoistureSeed;
    private const float LocalFrequency = 0.00042f;
    private const float LocalMoisture = 0.30f;
    private const float LocalTemperature = 0.10f;

    public ClimateField(WorldSeed seed, WorldPreset preset, RegionField regions = null, ContinentField continents = null)
    {
        _preset = preset;
        _regions = regions;
        _continents = continents;
        _temperatureSeed = seed.Derive("climate.temperature");
        _moistureSeed = seed.Derive("climate.moisture");
        _localTemperatureSeed = seed.Derive("climate.local.temperature");
        _localMoistureSeed = seed.Derive("climate.local.moisture");
    }

    /// <summary>Temperature and moisture at one column, both climate layers applied - the single
    /// composition the density function reads, so cooling stays tied to the temperature it shifts.</summary>
    public (float temperature, float moisture) At(float x, float z, float height)
    {
        float temperature = LatitudeTemperature(x, z);
        float moisture = LatitudeMoisture(x, z);
        // How much of the altitude cooling is applied; the climate layer scales it by its
        // blend weight.
        float share = 1f;

        // A climate layer pulls temperature and moisture toward its own climate (with a gentle
        // local wander) in proportion to its blend weight, and sets the cooling share the same
        // way. With no layer the globe stays the latitude gradient.
        if (_regions != null)
        {
            RegionClimate climate;
            float blend;
            if (_continents != null)
                climate = _continents.Blend(x, z, out blend);
            else
                climate = _regions.Blend(x, z, out blend);

            // With a zero blend the result would equal the plain latitude values, so the two noise
            // lookups are skipped.
            if (blend > 0f)
            {
                float localTemperature = climate.Temperature
                    + TerrainNoise.Fbm(_localTemperatureSeed, x, z, 2, LocalFrequency, 2f, 0.5f) * LocalTemperature * climate.Variety;
                float localMoisture = climate.Moisture
                    + TerrainNoise.Fbm(_localMoistureSeed, x, z, 3, LocalFrequency, 2f, 0.5f) * LocalMoisture * climate.Variety;

                // Linear pull toward the local climate: temperature 0.2, local 0.6 and blend 0.5
                // give 0.4.
                temperature += (localTemperature - temperature) * blend;
                moisture += (localMoisture - moisture) * blend;
                // The cooling share moves from 1 toward the layer's Cooling in step with the
                // blend: Cooling 0.5 and blend 0.5 give 0.75.
                share = 1f + (climate.Cooling - 1f) * blend;
            }
        }

        // Altitude cooling is applied after blending so that it acts on the blended temperature
        // with the blended share. Results always stay in [-1, 1] for temperature and [0, 1] for
        // moisture.
        return (Clamp(ApplyAltitude(temperature, height, share), -1f, 1f), Clamp(moisture, 0f, 1f));
    }

    /// <summary>Temperature only - the cooling part of the resolved climate.</summary>
    public float Temperature(float x, float z, float height) => At(x, z, height).temperature;

    // A linear gradient along z, clamped at the world radius, plus low-frequency noise.
    // `TemperatureFrequency` is low, so weather ripples stay broad and whole zones follow the
    // planet.
    private float LatitudeTemperature(float x, float z)
    {
        float latitude = z / _preset.WorldRadius;
        // Beyond the world radius the gradient stops growing, so far-out columns keep the pole's
        // value.
        latitude = latitude < -1f ? -1f : (latitude > 1f ? 1f : latitude);

        // At a pole this is ±LatitudeStrength before the noise is added.
        return latitude * _preset.LatitudeStrength
            + TerrainNoise.Fbm(_temperatureSeed, x, z, 3, _preset.TemperatureFrequency, 2f, 0.5f) * _preset.TemperatureNoise;
    }

    // Higher ground runs colder. share is the fraction of the cooling that is applied, set by
    // the climate layer in charge of this column.
    private float ApplyAltitude(float temperature, float height, float share)
    {
        const float sea = 0f;
        // Columns at or below height 0 get no cooling, and negative heights never warm.
        return height > sea
            ? temperature - (height - sea) * _preset.AltitudeCooling * share
            : temperature;
    }

    private static float Clamp(float v, float lo, float hi) => v < lo ? lo : (v > hi ? hi : v);

    public float Moisture(float x, float z)
    {
        // Height only shifts temperature, so passing 0 leaves moisture unchanged.
        return At(x, z, 0f).moisture;
    }

    private float LatitudeMoisture(float x, float z)
    {
        // A noise value of 0 maps to 0.5 moisture; the 1.4 factor widens the spread before
        // clamping in At.
        float moisture = (TerrainNoise.Fbm(_moistureSeed, x, z, 3, _preset.MoistureFrequency, 2f, 0.5f) * 1.4f + 1f) * 0.5f;

        // Only the poleward DESERT BELT is dryer - never a latitude curve that pushes the
        // equator to unbroken forest. The belt is a smooth dip that starts past the equator
        // towards the positive pole, so the equatorial band can still be wet.
        float latitude = z / _preset.WorldRadius;
        float desertBelt = TerrainNoise.SmoothStep(0.30f, 0.85f, latitude) * 0.45f;
        return moisture - desertBelt;
    }
}
