/*
 * Computes a weather sample for a world position and game time by combining terrain data with
 * three time-varying spectral noise fields: a large pressure field and smaller cell and cluster
 * fields for convection. Sample reads pressure and its tendency, turns the pressure gradient into
 * wind, then derives humidity, layer cloud, temperature, precipitation, convective towers, fog and
 * hail in sequence, each step reading earlier results. Steering is fixed by the seed in the
 * constructor; it is passed to all three fields and is also the fallback wind direction.
 * SlopeVector, Temperature and FogDensity are helpers called only from Sample.
 */
using System;
using Godot;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.World.Weather;

public sealed class WeatherField
{
    public Vector2 Steering { get; }

    public const float StandardPressureHpa = 1013.25f;
    private const float AirDensity = 1.2f;
    private const float Coriolis = 0.0001f;
    private const float LiftStep = 60f;
    private const float GradientRealism = 0.68f;

    private readonly TerrainField _terrain;
    private readonly SpectralField _pressure, _cells, _clusters;
    private readonly float _seasonalPhase;
    private readonly int _daysPerYear;

    public WeatherField(TerrainField terrain, int daysPerYear = 120)
    {
        _terrain = terrain;
        // Clamped to at least 1 so the yearProgress division in Sample never divides by zero; for
        // example, 0 or -5 becomes 1.
        _daysPerYear = Math.Max(daysPerYear, 1);

        var seed = terrain.Seed;
        int synoptic = seed.Derive("weather.synoptic");
        int cells = seed.Derive("weather.cells");
        int clusters = seed.Derive("weather.clusters");
        int world = seed.Derive("weather.world");

        // Direction is an angle in radians within ±0.52 of the +x axis, and speed is 8 to 13.5, so
        // Steering is never zero.
        float direction = WorldSeed.ToRange(WorldSeed.Hash(world, 0, 0), -0.52f, 0.52f);
        float speed = WorldSeed.ToRange(WorldSeed.Hash(world, 0, 1), 8f, 13.5f);
        Steering = new Vector2(MathF.Cos(direction), MathF.Sin(direction)) * speed;

        _pressure = new SpectralField(synoptic, 5, 500000f, 4000000f, 22f, Steering, 0.35f, 0.20f);
        // The cell and cluster fields receive Steering scaled by 1.35 and 1.10, while the pressure
        // field receives it unscaled.
        _cells = new SpectralField(cells, 6, 900f, 5200f, 1f, Steering * 1.35f, 0.6f, 0.45f);
        _clusters = new SpectralField(clusters, 3, 9000f, 34000f, 1f, Steering * 1.10f, 0.3f, 0.45f);
        _seasonalPhase = 0.375f;
    }

    public WeatherSample Sample(float x, float z, double inGameSeconds)
    {
        var ground = _terrain.Sample(x, z);
        float height = ground.Height;
        bool overSea = height < 0f;

        var sp = _pressure.Sample(x, z, inGameSeconds);
        float pressure = StandardPressureHpa + sp.Value;
        // 10800 is the number of seconds in three hours.
        float tendency = sp.Tendency * 10800f;
        // Normalises the anomaly by 1.5 sigma, so an anomaly of exactly 1.5 sigma gives pn = 1;
        // the clamp holds pn within ±1.6.
        float pn = Mathf.Clamp(sp.Value / (_pressure.Sigma * 1.5f), -1.6f, 1.6f);

        Vector2 gradient = sp.Gradient * 100f;
        float gradMag = gradient.Length();
        Vector2 baseWind;
        // With a near-zero gradient there is no direction to follow, so a light wind of magnitude
        // AirDensity (1.2) blows along Steering.
        if (gradMag < 1e-9f)
        {
            baseWind = Steering.Normalized() * AirDensity;
        }
        else
        {
            float gv = gradMag / (AirDensity * Coriolis);
            // Rotates the gradient 90° counterclockwise, then turns it a further 0.31 rad over sea
            // or 0.52 rad over land.
            Vector2 tangential = new(-gradient.Y, gradient.X);
            float spin = overSea ? 0.31f : 0.52f;
            float sin = MathF.Sin(spin), cos = MathF.Cos(spin);
            Vector2 rotated = new(tangential.X * cos - tangential.Y * sin, tangential.X * sin + tangential.Y * cos);
            // On land the factor rises from 0.78 at sea level to 1.40 at heights of 260 and above.
            float subCarry = overSea ? 1f : 0.78f + 0.62f * Mathf.Clamp(height / 260f, 0f, 1f);
            float speedMs = Mathf.Clamp(gv * (overSea ? 0.65f : 0.45f) * subCarry * GradientRealism, 0.4f, 34f);
            baseWind = rotated.Normalized() * speedMs;
        }

        // High pressure dries the air: pn = 1.6 gives 0.07, and pn = -1.6 gives 1.03.
        float pNorm = 0.55f - 0.3f * pn;
        // Example: moisture 0.5 with pn 0 gives 0.14 + 0.275 + 0.2 = 0.615.
        float humidity = Mathf.Clamp(0.28f * ground.Moisture + 0.50f * pNorm + 0.20f, 0.06f, 1f);
        float humidityAloft = Mathf.Clamp(humidity + 0.18f * Mathf.Clamp(height / 1200f, 0f, 1f), 0.06f, 1f);
        // Runs from 150 at full humidity to about 1654 at the 0.06 floor.
        float lclHeight = 150f + 1600f * (1f - humidity);      // lifting base / cloud base

        // Falling pressure gives positive forcing; a tendency of -4.6 gives forcing 1.
        float forcing = Mathf.Clamp(-tendency / 4.6f, -1.2f, 1.6f);
        Vector2 slope = SlopeVector(x, z);
        // The dot product is positive when the wind blows upslope.
        float orographic = Mathf.Clamp(slope.Dot(baseWind) * 1.15f, -1.3f, 2.2f);
        float layerCloud = Mathf.Clamp(TerrainNoise.SmoothStep(0.4f, 0.82f, humidityAloft) * 0.85f
            + Mathf.Clamp(forcing, 0f, 1f) * 0.3f + Mathf.Clamp(orographic, -1f, 1f) * 0.22f,
            0f, 1f);

        double fullDays = inGameSeconds / 86400d;
        float hourFraction = (float)(fullDays - Math.Floor(fullDays));
        float yearProgress = (float)((fullDays % _daysPerYear) / _daysPerYear);
        // This is -1 at midnight and +1 at midday.
        float solar = -MathF.Cos(MathF.Tau * hourFraction);

        float temperature = Temperature(ground, hourFraction, yearProgress, layerCloud, tendency, overSea);
        // The first term grows from 11 °C and saturates at 28 °C, is strongest in daylight, and
        // scales with moisture aloft; low pressure adds up to 0.34 more.
        float precipitation = Mathf.Clamp(
            Mathf.Clamp((temperature - 11f) / 17f, 0f, 1f) *
            Mathf.Clamp(0.28f + solar * 0.85f, 0f, 1f) *
            humidityAloft * 1.5f +
            MathF.Max(0f, -pn) * 0.34f, 0f, 1f);

        float cellOk = _cells.ValueAt(x, z, inGameSeconds) / _cells.Sigma;
        float clusterOk = _clusters.ValueAt(x, z, inGameSeconds) / _clusters.Sigma;
        // 0.5288 equals 0.62² + 0.38², so dividing by its root keeps unit variance when the two
        // normalised fields are independent.
        float combinedOk = (cellOk * 0.62f + clusterOk * 0.38f) / MathF.Sqrt(0.5288f);

        // The threshold falls from 2.6 with no precipitation to 0.2 at full precipitation.
        float threshold = 2.6f - 2.4f * precipitation;
        float convective = MathF.Max(0f, combinedOk - threshold) * 1.3f;
        float convection = Mathf.Clamp(convective * 0.85f, 0f, 1f);
        // Convection fills only the sky that the layer cloud leaves clear.
        float cloudCover = Mathf.Clamp(layerCloud + convection * (1f - layerCloud), 0f, 1f);

        float cloudScore = forcing + orographic * 0.85f + convective + combinedOk * 0.35f;

        float towerTop = Mathf.Max(0f, cloudScore - 0.82f) * Mathf.Pow(humidityAloft, 1.6f) * Mathf.Pow(cloudCover, 1.5f) * 19f;
        towerTop = MathF.Min(towerTop, 45f);
        if (towerTop > 0.05f)
        {
            // Towers raise moisture aloft to at least 0.78, reaching 0.96 once towerTop is 8 or
            // more.
            humidityAloft = MathF.Max(humidityAloft, 0.78f + 0.18f * Mathf.Clamp(towerTop / 8f, 0f, 1f));
        }

        float wetBulb = WeatherSample.WetBulbC(temperature, humidityAloft);
        float overcast = 1f - TerrainNoise.SmoothStep(-0.4f, 2.2f, wetBulb);

        float dewPoint = WeatherSample.DewPointC(temperature, humidityAloft);
        float spread = MathF.Max(temperature - dewPoint, 0f);
        // The cloud base rises 125 above the ground for each degree of dew-point spread.
        var cloudBase = height + 125f * spread;

        float fog = FogDensity(spread, baseWind.Length(), layerCloud, cloudCover, solar, height, lclHeight, towerTop, overSea);

        float hail = TerrainNoise.SmoothStep(0.66f, 0.97f, precipitation) *
                     TerrainNoise.SmoothStep(3f, 16f, towerTop) * 14f;
        // The inner term maps to the range 0.72–0.98, so the outer clamp never binds.
        float kraftImpact = Mathf.Clamp(0.72f + 0.26f * Mathf.Clamp(towerTop / 6f + forcing * 0.4f, 0f, 1f), 0.6f, 0.99f);

        float windGhost = Mathf.Clamp(0.25f + 0.75f * Mathf.Clamp(-tendency / 2f, 0f, 1f), 0f, 1f) * (1f - Mathf.Clamp(towerTop / 3f, 0f, 1f));

        return new WeatherSample(pressure, tendency, baseWind, temperature, humidityAloft, cloudCover, kraftImpact, windGhost, towerTop, Mathf.Clamp(overcast, 0f, 1f), fog, hail, precipitation, cloudBase);
    }

    /// <summary>
    /// Uses central differences over ±60 units, giving the height change per unit in x and z.
    /// </summary>
    private Vector2 SlopeVector(float x, float z)
    {
        const float step = LiftStep;
        float h1 = _terrain.Height(x + step, z);
        float h0 = _terrain.Height(x - step, z);
        float z1 = _terrain.Height(x, z + step);
        float z0 = _terrain.Height(x, z - step);
        return new Vector2((h1 - h0) / (step * 2f), (z1 - z0) / (step * 2f));
    }

    private float Temperature(TerrainSample ground, float hourFraction, float yearProgress, float cloud, float tendency, bool overSea)
    {
        float climate = ground.Temperature;
        // Colder climates are scaled more steeply: climate 1 gives 30, while -1 gives -22.
        float baseTemp = climate >= 0f ? 9f + climate * 21f : 9f + climate * 31f;

        float seaModerate = overSea ? 0.55f : 1.0f;
        // The seasonal swing peaks when yearProgress equals _seasonalPhase (0.375), and the sea
        // roughly halves it.
        float seasonal = (5.5f + 10f * MathF.Abs(ground.Temperature)) *
                         seaModerate *
                         MathF.Cos(MathF.Tau * (yearProgress - _seasonalPhase));

        float diurnalSwing = (overSea ? 2.5f : 9f) * (1f - 0.62f * cloud);
        // The daily warmth peaks at 0.625 of the day, which is 15:00, and cloud reduces the swing
        // by up to 62%.
        float solarPhase = 0.5f * diurnalSwing * MathF.Cos(MathF.Tau * (hourFraction - 0.625f));

        // Rising pressure cools, and the effect is limited to ±4.48.
        float adiabatic = -3.2f * Mathf.Clamp(tendency / 3f, -1.4f, 1.4f);

        return baseTemp + seasonal + solarPhase + adiabatic;
    }

    // surface dew spread + wind + high cloud (radiation cooling) + daylight + distance from sea
    private static float FogDensity(float spread, float windSpeed, float layerCloud, float cloudCover, float solar, float height, float deckBase, float precipitation, bool overSea)
    {
        float saturated = TerrainNoise.SmoothStep(2.6f, 0.3f, spread);
        float calm = 1f - TerrainNoise.SmoothStep(1.4f, 6.5f, windSpeed);
        float clearSky = 1f - layerCloud * 0.75f;
        float night = 1f - TerrainNoise.SmoothStep(-0.15f, 0.45f, solar);
        float coastal = overSea ? 0.85f : 1f - Mathf.Clamp(height / 150f, 0f, 1f);
        float radiation = saturated * calm * clearSky * night * coastal;

        // fog is a cloud that touches the ground — a stratus deck whose base has
        // settled to the elevation
        float lowDeck = TerrainNoise.SmoothStep(0.45f, 0.8f, cloudCover) *
                        TerrainNoise.SmoothStep(deckBase - LiftStep, deckBase + 260f, height) *
                        TerrainNoise.SmoothStep(1.6f, 0.2f, spread);

        float showers = 0.3f * TerrainNoise.SmoothStep(3f, 15f, precipitation);

        // Fog takes the stronger of the radiation and low-deck terms, then adds the shower term.
        return Mathf.Clamp(MathF.Max(radiation, lowDeck) + showers, 0f, 1f);
    }
}
