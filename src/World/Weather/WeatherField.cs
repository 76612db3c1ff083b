using System;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.World.Weather
{
    /// <summary>
    /// One deterministic synoptic sky over the whole planet: spectral fields of pressure lows and
    /// highs drifting east on a westerly steering flow. From that, observables are derived
    /// everywhere: surface pressure (hPa) and its tendency, the wind (turned across the isobars by
    /// surface friction, stronger around lows, with a daytime breeze up warm slopes), moisture and
    /// cloud, convective showers and rain, temperature, dew point, wet-bulb, fog and mist.
    /// Nothing here integrates the atmosphere forward: every value is re-derived from
    /// (seed, x, z, time).
    /// </summary>
    public sealed class WeatherField
    {
        /// <summary>Synoptic lows and highs, 500-4000 km across.</summary>
        private readonly SpectralField _pressure;

        /// <summary>Convective cells, 9-28 km across.</summary>
        private readonly SpectralField _cells;

        /// <summary>Cell clusters, 40-120 km across.</summary>
        private readonly SpectralField _clusters;

        private readonly TerrainField _terrain;
        private readonly float _seasonalPhase;
        private readonly int _monsoonSeed;
        private readonly int _daysPerYear;

        /// <summary>
        /// The year progress of a locked season's midpoint. When set it always wins over the
        /// world's real calendar.
        /// </summary>
        private readonly float? _lockedYearProgress;

        /// <summary>Mean sea-level pressure the pressure field is added to.</summary>
        public const float StandardPressureHpa = 1013.25f;

        /// <summary>Mean number of days between lows the pressure field is retempoed towards.</summary>
        public const double DaysBetweenLows = 3d;

        private const float AirDensity = 1.2f; // kg/m3

        /// <summary>Coriolis parameter (1/s) of the mid-latitudes.</summary>
        private const float Coriolis = 1f / 10_000f;

        /// <summary>Step in metres of the central differences the terrain slope is taken over.</summary>
        private const float LiftStep = 60f;

        /// <summary>Fraction of the geostrophic speed the surface wind keeps.</summary>
        private const float GradientRealism = 0.68f;

        /// <summary>Seasonal swing of the pressure field's strength.</summary>
        private const float StormTrackSeasonality = 0.22f;

        /// <summary>How much the low's own spin strengthens the wind around it.</summary>
        private const float CyclonicTightening = 0.45f;

        /// <summary>Lift the sky needs before it lets rain fall.</summary>
        private const float RainThreshold = 1f;

        /// <summary>Scale of the rain rate once the lift passes its threshold.</summary>
        private const float RainScale = 2.4f;

        /// <summary>Pressure-tendency rms per 3 h the uplift was tuned against.</summary>
        private const float ReferenceTendencyRms = 1.86f;

        /// <summary>Monsoon lag behind the seasonal calendar.</summary>
        private const float MonsoonLag = 0.06f;

        /// <summary>Moisture the monsoon adds where it reaches.</summary>
        private const float MonsoonSurge = 0.4f;

        /// <summary>How late the sea lags the land's seasonal temperature.</summary>
        private const float SeaLag = 0.12f;

        /// <summary>Calendar month of the northern midsummer heat peak (July).</summary>
        private const float BorealSummer = 7f;

        /// <summary>Pressure-gradient rms the wind speeds were tuned against.</summary>
        private const float ReferenceGradientRms = 2.6f;

        /// <summary>Westerly steering flow the features drift on (8-13.5 m/s, within 0.52 rad of east).</summary>
        public Vector2 Steering { get; }

        /// <summary>The synoptic calendar factor the pressure field was retempoed by (cached).</summary>
        public double TempoScale { get; }

        /// <summary>Pressure-tendency rms per 3 h of the calibrated field (cached climatology).</summary>
        public float TendencyRms { get; }

        /// <summary>Pressure-gradient rms of the calibrated field (cached climatology).</summary>
        public float GradientRms { get; }

        /// <summary>
        /// Builds the weather of the terrain's world. A locked season pins the year progress to the
        /// midpoint of that season.
        /// </summary>
        public WeatherField(TerrainField terrain, int daysPerYear = 365, Season? lockedSeason = null)
        {
            _terrain = terrain;
            _daysPerYear = Math.Max(daysPerYear, 1);
            _lockedYearProgress = lockedSeason is { } season ? TimeManager.MidSeasonYearProgress(season) : null;
            WorldSeed seed = terrain.Seed;
            int synopticSeed = seed.Derive("weather.synoptic");
            int cellSeed = seed.Derive("weather.cells");
            int clusterSeed = seed.Derive("weather.clusters");
            int worldSeed = seed.Derive("weather.world");
            _monsoonSeed = seed.Derive("weather.monsoon");
            float steerAngle = WorldSeed.ToRange(WorldSeed.Hash(worldSeed, 0, 0), -0.52f, 0.52f);
            float steerSpeed = WorldSeed.ToRange(WorldSeed.Hash(worldSeed, 0, 1), 8f, 13.5f);
            Steering = new Vector2(Mathf.Cos(steerAngle), Mathf.Sin(steerAngle)) * steerSpeed;

            // Lows and highs; the field is measured and retempoed so that lows arrive about every
            // DaysBetweenLows days.
            _pressure = new SpectralField(synopticSeed, 5, 500_000f, 4_000_000f, 22f, Steering, 0.35f, 0.20f);

            TempoScale = 1.0;
            // Two passes because one clamped rescale may not land on DaysBetweenLows; the second
            // pass re-measures the rescaled field. For example, a 6-day gap gives a factor of 2.0,
            // and TempoScale keeps the product of all applied factors.
            for (int pass = 0; pass < 2; pass++)
            {
                double gap = MeanDaysBetweenLows(_pressure);
                // A gap of 0 means fewer than two lows were found, so the tempo is left as it
                // stands.
                if (gap <= 0) break;

                double factor = Math.Clamp(gap / DaysBetweenLows, 0.25, 4.0);
                _pressure.ScaleTempo(factor);
                TempoScale *= factor;
            }

            // These must run after the retempo so the cached climatology describes the final
            // field, which the wind calibration and uplift divide by.
            TendencyRms = RmsTendency(_pressure);
            GradientRms = RmsGradient(_pressure);

            // Cells: 9-28 km.
            _cells = new SpectralField(cellSeed, 6, 9_000f, 28_000f, 1f, Steering * 1.15f, 0.35f, CyclonicTightening);
            // Clusters: 40-120 km.
            _clusters = new SpectralField(clusterSeed, 3, 40_000f, 120_000f, 1f, Steering * 1.05f, 0.30f, CyclonicTightening);

            // Mid-July (day 196 of a 365-day year): the northern-summer peak.
            _seasonalPhase = 196f / 365f;
        }

        public WeatherSample Sample(float x, float z, double inGameSeconds)
        {
            TerrainSample ground = _terrain.Sample(x, z);
            float height = ground.Height;
            bool overSea = height < 0f;
            double simulatedDays = inGameSeconds / 86400d;
            // Fraction of the day, 0 at midnight. For example, 129600 s is 1.5 days, which gives
            // 0.5 (noon).
            float hourFraction = (float)(simulatedDays - Math.Floor(simulatedDays));
            float yearProgress;
            if (_lockedYearProgress is float locked)
            {
                yearProgress = locked;
            }
            else
            {
                // Day 400 of a 365-day year gives 35/365 ≈ 0.096.
                yearProgress = (float)((simulatedDays % _daysPerYear) / _daysPerYear);
            }

            // seasonalBuzz peaks at midwinter; it scales the pressure field's strength.
            float seasonalBuzz = -MathF.Cos((float)(Mathf.Tau * (yearProgress - _seasonalPhase)));
            float stormTrackShift = 1f + StormTrackSeasonality * seasonalBuzz;

            SpectralField.Reading pressureReading = _pressure.Sample(x, z, inGameSeconds);
            float pressureSeasonal = pressureReading.Value * stormTrackShift;
            float pressure = StandardPressureHpa + pressureSeasonal;
            float tendency = pressureReading.Tendency * stormTrackShift * 10800f; // per 3 h
            float storm = Godot.Mathf.Clamp(pressureSeasonal / (_pressure.Sigma * 1.5f), -1.6f, 1.6f);
            Vector2 gradient = pressureReading.Gradient * stormTrackShift * 100f;
            float gradientMag = (float)gradient.Length();

            // Wind: geostrophic speed along the isobars, turned towards low pressure by friction.
            Vector2 wind;
            if (gradientMag < 1e-9f)
            {
                // With no gradient there is no direction to normalize, so a light 1.2 m/s wind
                // follows the steering flow.
                wind = Steering.Normalized() * 1.2f;
            }
            else
            {
                // For example, a gradient magnitude of 0.001 gives 0.001 / 1.2e-4 ≈ 8.3 m/s before
                // the factors below.
                float geostrophicSpeed = gradientMag / (AirDensity * Coriolis);
                // The gradient rotated a quarter turn runs along the isobars.
                Vector2 alongIsobars = new Vector2(-gradient.Y, gradient.X);
                float inflowAngle = overSea ? 0.31f : 0.52f;
                float friction = overSea ? 0.65f : 0.45f;
                float cos = MathF.Cos(inflowAngle);
                float sin = MathF.Sin(inflowAngle);
                // The inflow angle is about 18° over sea and about 30° over land.
                Vector2 turned = new Vector2(alongIsobars.X * cos - alongIsobars.Y * sin, alongIsobars.X * sin + alongIsobars.Y * cos);
                Vector2 direction = turned.Normalized();
                // Land exposure is 0.78 at sea level and rises to 1.4 at 260 m and above.
                float exposure = overSea ? 1f : 0.78f + 0.62f * Godot.Mathf.Clamp((height - 0f) / 260f, 0f, 1f);
                // Only lows strengthen the wind. At storm = -1.6 the factor is about 1.91.
                float cyclonic = 1f + CyclonicTightening * MathF.Pow(MathF.Max(0f, -storm), 1.5f);
                // Land mixing is 0.7 through the night and reaches 1.12 near midday.
                float mixing = overSea ? 1f : 0.7f + 0.42f * Godot.Mathf.Clamp(-MathF.Cos((float)(Mathf.Tau * hourFraction)) + 0.3f, 0f, 1f);
                // A zero GradientRms gives infinity here, which the clamp holds at 1.4.
                float calibration = Godot.Mathf.Clamp(ReferenceGradientRms / GradientRms, 0.7f, 1.4f);
                float speed = Godot.Mathf.Clamp(geostrophicSpeed * friction * exposure * cyclonic * mixing * calibration * GradientRealism, 0.4f, 34f);
                wind = direction * speed;
            }

            // Moisture: monsoon, season and the pressure pattern.
            float warmth = TerrainNoise.SmoothStep(0.15f, 0.55f, ground.Temperature);
            // The monsoon peaks MonsoonLag of a year after the summer peak and is zero for most of
            // the winter half.
            float monsoonSeason = TerrainNoise.SmoothStep(0.15f, 0.85f, MathF.Cos((float)(Mathf.Tau * (yearProgress - _seasonalPhase - MonsoonLag))));
            float monsoon = warmth * MonsoonReach(x, z) * monsoonSeason;
            // Subsidence is 1.0 in midsummer and 0.1 in midwinter, and the monsoon cuts it by up
            // to 90%.
            float subsidence = warmth * (0.55f + 0.45f * -seasonalBuzz) * (1f - 0.9f * monsoon);
            float coolMoisture = 0.07f * seasonalBuzz * (1f - TerrainNoise.SmoothStep(0.15f, 0.55f, ground.Temperature));
            // HighDrying is 0.3 in summer and 0.072 in winter.
            float highDrying = 0.3f * (0.62f - 0.38f * seasonalBuzz);
            // A low at storm = -1 adds 0.3 to the drive, and highs take some away.
            float moistureDrive = 0.55f - 0.3f * MathF.Min(storm, 0f) - highDrying * MathF.Max(storm, 0f) + coolMoisture + MonsoonSurge * monsoon * (0.3f + 0.7f * TerrainNoise.SmoothStep(0f, 0.25f, ground.Moisture));
            float altitude = Godot.Mathf.Clamp((height - 0f) / 1200f, 0f, 1f);
            float moisture = Godot.Mathf.Clamp(0.28f * ground.Moisture + 0.5f * moistureDrive + 0.2f, 0.06f, 1f);
            float humidity = Godot.Mathf.Clamp(moisture + 0.18f * altitude, 0.06f, 1f);
            // The deck base is 150 m when saturated and about 1650 m at the minimum moisture of
            // 0.06.
            float deckBase = 150f + 1600f * (1f - moisture);
            // Falling pressure means rising air. The 0.2 floor keeps a tiny measured TendencyRms
            // from inflating the uplift.
            float uplift = Godot.Mathf.Clamp(-tendency * (ReferenceTendencyRms / MathF.Max(TendencyRms, 0.2f)) / 3.4f + 0.55f * MathF.Max(0f, -storm), -1.2f, 1.8f);
            Vector2 slope = SlopeVector(x, z);
            // Positive when the wind blows upslope. For example, a 0.1 slope under 10 m/s straight
            // up it gives 1.15.
            float orographic = (float)Godot.Mathf.Clamp(slope.Dot(wind) * 1.15f, -1.3f, 2.2f);
            float cloud = Godot.Mathf.Clamp(TerrainNoise.SmoothStep(0.4f, 0.82f, humidity) * 0.85f + Godot.Mathf.Clamp(uplift, 0f, 1f) * 0.3f + Godot.Mathf.Clamp(orographic, -1f, 1f) * 0.22f - MathF.Max(storm, 0f) * 0.38f, 0f, 1f);
            float solar = -MathF.Cos((float)(Mathf.Tau * hourFraction));
            // This needs cloud and tendency, so it must come after them. Its out values feed the
            // breeze, the dew point and the sea fog.
            float temperature = Temperature(ground, hourFraction, yearProgress, cloud, tendency, overSea, out float diurnal, out float seaSurface, out float landAir);

            // Daytime breeze up warm slopes near the coast.
            if (diurnal > 0f && solar > 0.15f && slope.LengthSquared() > 1e-6f)
            {
                float landSeaContrast = temperature - seaSurface;
                if (landSeaContrast > 0.5f)
                {
                    float coast = overSea ? TerrainNoise.SmoothStep(-100f, 0f, height) : 1f - TerrainNoise.SmoothStep(0f, 75f, height);
                    float heating = Godot.Mathf.Clamp(diurnal / 3f, 0f, 1f) * (1f - 0.5f * cloud);
                    float contrast = Godot.Mathf.Clamp((landSeaContrast - 0.5f) / 5f, 0f, 1f);
                    float calm = 1f - TerrainNoise.SmoothStep(4.5f, 11f, (float)wind.Length());
                    float breeze = 3.5f * contrast * heating * coast * calm;
                    if (breeze > 0.05f)
                    {
                        // The breeze is added after cloud and uplift are set, so it only reaches
                        // the fog and gust terms below.
                        wind += slope.Normalized() * breeze;
                    }
                }
            }

            // Convection and rain.
            float warmthFactor = Godot.Mathf.Clamp(MathF.Exp(0.06f * (temperature - 10f)), 0.1f, 2.2f);
            float dryness = (1f - TerrainNoise.SmoothStep(0.05f, 0.65f, ground.Moisture)) * (1f - 0.7f * monsoon);
            float convection = Godot.Mathf.Clamp((Godot.Mathf.Clamp((temperature - 11f) / 17f, 0f, 1f) * Godot.Mathf.Clamp(0.28f + solar * 0.85f, 0f, 1f) * humidity * 1.5f + MathF.Max(0f, -storm) * 0.34f) * (1f - 0.45f * subsidence) * (1f - 0.35f * dryness), 0f, 1f);
            float clusters = _clusters.ValueAt(x, z, inGameSeconds) / _clusters.Sigma;
            // The 0.62 and 0.38 weights have squares summing to 0.5288, so dividing by its root
            // gives the blend unit spread, provided the two fields are uncorrelated and each Sigma
            // is its field's spread.
            float cells = (_cells.ValueAt(x, z, inGameSeconds) / _cells.Sigma * 0.62f + clusters * 0.38f) / MathF.Sqrt(0.5288f);
            // The cell threshold falls from 2.6 with no convection to 0.2 at full convection.
            float cellThreshold = 2.6f - 2.4f * convection;
            float cellExcess = MathF.Max(0f, cells - cellThreshold) * 1.3f;
            float showerCover = Godot.Mathf.Clamp(cellExcess * 0.85f, 0f, 1f);
            // Shower cloud fills only the part of the sky not already clouded.
            float cloudCover = Godot.Mathf.Clamp(cloud + showerCover * (1f - cloud), 0f, 1f);
            float lift = uplift + Godot.Mathf.Clamp(orographic, -1.3f, 1.2f) * 0.7f + cellExcess + clusters * 0.3f;
            float liftThreshold = RainThreshold + dryness * 0.3f + subsidence * 0.7f;
            // For example, lift 2 against threshold 1, humidity 0.9, full cover and warmth 1 give
            // 2.4 × 0.845 ≈ 2.0.
            float precipitation = MathF.Pow(MathF.Max(0f, lift - liftThreshold), 1.5f) * MathF.Pow(humidity, 1.6f) * MathF.Pow(cloudCover, 1.5f) * warmthFactor * RainScale;
            precipitation = MathF.Min(precipitation, 45f);

            // Dew point, humidity and wet-bulb.
            float dewPoint = WeatherSample.DewPointC(temperature - diurnal, humidity);
            humidity = Godot.Mathf.Clamp(WeatherSample.RelativeHumidity(temperature, dewPoint), 0.06f, 1f);
            // The dew point never exceeds the air temperature.
            dewPoint = MathF.Min(dewPoint, temperature);
            if (precipitation > 0.05f)
            {
                // Rain holds humidity at 0.78 or more, rising to 0.96 at a precipitation of 8 or
                // above.
                humidity = MathF.Max(humidity, 0.78f + 0.18f * Godot.Mathf.Clamp(precipitation / 8f, 0f, 1f));
                dewPoint = MathF.Max(dewPoint, WeatherSample.DewPointC(temperature, humidity));
            }

            float wetBulb = WeatherSample.WetBulbC(temperature, humidity);
            // Fully frozen at a wet-bulb of -0.4°C or below, and none frozen at 2.2°C or above.
            float frozenFraction = 1f - TerrainNoise.SmoothStep(-0.4f, 2.2f, wetBulb);
            float spread = MathF.Max(temperature - dewPoint, 0f);
            // The cloud base sits 125 m above the ground per degree of spread, so a 4° spread
            // gives 500 m.
            float cloudBase = height + 125f * spread;

            // Fog: radiation fog and stratus, then sea fog carried onshore.
            float fog = FogDensity(spread, (float)wind.Length(), cloud, cloudCover, solar, height, deckBase, precipitation, overSea, out float radiationMist);
            // Seasonal land air without the diurnal swing is compared with the sea surface, so
            // warm moist air over a colder sea makes fog.
            float seaDewPoint = WeatherSample.DewPointC(landAir, moisture);
            float seaChill = TerrainNoise.SmoothStep(-1f, 1.5f, seaDewPoint - seaSurface);
            float lightWind = 1f - TerrainNoise.SmoothStep(9f, 15f, (float)wind.Length());
            float nearShore = overSea ? 1f : 1f - TerrainNoise.SmoothStep(3f, 28f, height);
            float dayBurnOff = overSea ? 1f : 1f - 0.65f * TerrainNoise.SmoothStep(0.2f, 0.8f, solar);
            float dryAir = 1f - TerrainNoise.SmoothStep(0.8f, 4f, precipitation);
            float seaFog = 0.9f * seaChill * lightWind * dayBurnOff * dryAir;
            float coastalFog = seaFog * nearShore;
            fog = MathF.Max(fog, coastalFog);
            // Mist takes seaFog before the shore weighting, so mist reaches further inland than
            // fog.
            float mist = MathF.Max(radiationMist, seaFog);

            float convectiveGust = TerrainNoise.SmoothStep(0.5f, 0.9f, convection) * TerrainNoise.SmoothStep(1.5f, 9f, precipitation) * 14f;
            float deckDarkness = Godot.Mathf.Clamp(0.72f + 0.26f * Godot.Mathf.Clamp(WeatherSample.RainLook(precipitation * 1.3f) + uplift * 0.4f, 0f, 1f), 0.6f, 0.99f);
            // Rising pressure clears the air, from 0.25 up to 1 at a fall of -2 per 3 h, and rain
            // takes clarity away.
            float clarity = Godot.Mathf.Clamp(0.25f + 0.75f * Godot.Mathf.Clamp(-tendency / 2f, 0f, 1f), 0f, 1f) * (1f - WeatherSample.RainLook(precipitation * 2.5f));
            return new WeatherSample(pressure, tendency, wind, temperature, humidity, cloudCover, deckDarkness, clarity, precipitation, Godot.Mathf.Clamp(frozenFraction, 0f, 1f), fog, convectiveGust, convection, cloudBase, mist);
        }

        /// <summary>How far the monsoon reaches at this point, 0..1.</summary>
        public float MonsoonReach(float x, float z)
        {
            return TerrainNoise.SmoothStep(-0.22f, 0.22f, TerrainNoise.Fbm(_monsoonSeed, x, z, 2, 0.00007f, 2f, 0.5f));
        }

        private static float RmsTendency(SpectralField field)
        {
            double squared = 0;
            // All reads are at the origin, one point standing for the whole field.
            const int Samples = 2880; // every 3 h over 360 days
            for (int step = 0; step < Samples; step++)
            {
                float pa = field.Sample(0f, 0f, step * 10_800d).Tendency * 10_800f;
                squared += pa * pa;
            }

            return (float)Math.Sqrt(squared / Samples);
        }

        /// <summary>
        /// Pressure-gradient rms of the calibrated field, the normalizer that holds the wind speeds
        /// to <see cref="ReferenceGradientRms"/>.
        /// </summary>
        private static float RmsGradient(SpectralField field)
        {
            double squared = 0;
            const int Samples = 2880;
            for (int step = 0; step < Samples; step++)
            {
                Vector2 wind = field.Sample(0f, 0f, step * 10_800d).Gradient * 100_000f;
                squared += wind.LengthSquared();
            }

            return (float)Math.Sqrt(squared / Samples);
        }

        /// <summary>
        /// Mean number of days between successive pressure minima at the origin over one year of
        /// hourly reads of the field.
        /// </summary>
        private static double MeanDaysBetweenLows(SpectralField field)
        {
            // 8640 hours is 360 days.
            const int Year = 8640; // one calibration year at the hourly read grid
            float[] values = new float[Year];
            for (int hour = 0; hour < Year; hour++)
            {
                values[hour] = field.ValueAt(0f, 0f, hour * 3600d);
            }

            int first = -1;
            int last = -1;
            int arrivals = 0;
            const float storm = 2f;
            const int Guard = 12, Radius = 36; // 12 h on each side, a 72 h window
            for (int hour = Guard; hour < Year - Guard; hour++)
            {
                bool strictMinimum = true;
                for (int d = -Guard; d <= Guard && strictMinimum; d++)
                {
                    // Equal neighbours do not disqualify a minimum; only a lower value within 12 h
                    // does.
                    strictMinimum = values[hour + d] >= values[hour];
                }

                if (!strictMinimum) continue;

                float floor = float.MinValue;
                for (int d = Math.Max(hour - Radius, 0); d <= Math.Min(hour + Radius, Year - 1); d++)
                {
                    // Despite its name, floor ends as the highest value in the window, which can
                    // extend up to 36 h either side.
                    floor = Math.Max(floor, values[d]);
                }

                if (floor - values[hour] < storm) continue; // a dip between cells, not a core

                if (first < 0) first = hour;
                last = hour;
                arrivals++;
            }

            // Returns 0 with no or one low, which the constructor takes as the signal to stop.
            if (arrivals <= 1) return 0;

            // Spacing of the first to last low. For example, lows at hours 100 and 8500 with 36
            // arrivals give 8400 / 24 / 35 = 10 days.
            return (last - first) / 24.0 / (arrivals - 1);
        }

        /// <summary>
        /// The terrain slope (rise per metre along +x and +z) by central differences over
        /// <see cref="LiftStep"/>.
        /// </summary>
        private Vector2 SlopeVector(float x, float z)
        {
            float east = _terrain.Height(x + LiftStep, z);
            float west = _terrain.Height(x - LiftStep, z);
            // North is -z, so the second component is the rise along +z.
            float north = _terrain.Height(x, z - LiftStep);
            float south = _terrain.Height(x, z + LiftStep);
            return new Vector2((east - west) / (2f * LiftStep), (south - north) / (2f * LiftStep));
        }

        /// <summary>
        /// Surface temperature in degC: a base from the terrain's climate, a seasonal swing (larger
        /// over land, with extra summer heat in dry deserts), a diurnal cycle damped by cloud, and
        /// a chill while pressure rises. Also gives the diurnal term, the sea-surface temperature
        /// and the seasonal land air temperature.
        /// </summary>
        private float Temperature(TerrainSample ground, float hourFraction, float yearProgress, float cloud, float tendency, bool overSea, out float diurnal, out float seaSurface, out float landAir)
        {
            // For example, a ground temperature of 0.5 gives 21°C and -0.5 gives -5°C.
            float baseTemp = ground.Temperature >= 0f ? 9f + ground.Temperature * 24f : 9f + ground.Temperature * 28f; // desert hotter, ice colder

            float sunlightDamping = overSea ? 0.55f : 1f;
            float regimeRange = ground.Temperature >= 0f ? 10f : 16f;
            // For example, 0.5 gives a half range of 10.5 over land and about 5.8 over sea.
            float seasonalHalfRange = (5.5f + regimeRange * Math.Abs(ground.Temperature)) * sunlightDamping;
            float seasonalCycle = MathF.Cos((float)(Mathf.Tau * (yearProgress - _seasonalPhase)));
            float seasonal = seasonalHalfRange * seasonalCycle;
            float dryDesert = TerrainNoise.SmoothStep(-0.7f, -0.55f, ground.Temperature) * (1f - TerrainNoise.SmoothStep(-0.25f, -0.1f, ground.Temperature));
            float parchedGround = 1f - TerrainNoise.SmoothStep(0.6f, 0.78f, ground.Moisture);
            seasonal += 7f * dryDesert * parchedGround * Math.Max(seasonalCycle, 0f) * sunlightDamping;

            float seaHalfRange = (5.5f + regimeRange * Math.Abs(ground.Temperature)) * 0.45f;
            float seaSeasonal = seaHalfRange * MathF.Cos((float)(Mathf.Tau * (yearProgress - _seasonalPhase - SeaLag)));
            // The sea surface is held at -1.8°C or warmer.
            seaSurface = Math.Max(baseTemp + seaSeasonal, -1.8f);

            float cloudExposure = 6f * (1f - TerrainNoise.SmoothStep(0.05f, 0.5f, ground.Moisture));
            float diurnalRange = (overSea ? 2.5f : 9f + cloudExposure) * (1f - 0.62f * cloud);
            // The diurnal term peaks at 0.625 of the day, which is 15:00.
            diurnal = 0.5f * diurnalRange * MathF.Cos((float)(Mathf.Tau * (hourFraction - 0.625f)));
            // A rise of 3 hPa per 3 h chills by 3.2°, and the clamp limits the chill or warming to
            // 4.48°.
            float stormChill = -3.2f * Godot.Mathf.Clamp(tendency / 3f, -1.4f, 1.4f);
            // Unlike the return value, landAir has no desert boost, no sea damping and no diurnal
            // term.
            landAir = baseTemp + (5.5f + regimeRange * Math.Abs(ground.Temperature)) * seasonalCycle + stormChill;

            return baseTemp + seasonal + diurnal + stormChill;
        }

        /// <summary>
        /// Fog density 0..1: radiation fog (calm, clear nights with a small dewpoint spread,
        /// settling into low ground), stratus where the cloud deck meets the terrain, and a share
        /// from heavy rain. Also gives the radiation mist before the terrain weighting.
        /// </summary>
        private static float FogDensity(float spread, float windSpeed, float layerCloud, float cloudCover, float solar, float height, float deckBase, float precipitation, bool overSea, out float radiationMist)
        {
            float weakWind = 1f - TerrainNoise.SmoothStep(1.5f, 6.5f, windSpeed);
            float clearSky = 1f - layerCloud * 0.7f;
            float night = 1f - TerrainNoise.SmoothStep(-0.15f, 0.45f, solar);
            float radiationLikelihood = weakWind * clearSky * night;
            // The more likely radiation fog is, the wider the spread it forms at: up to 3.5° more
            // at full likelihood.
            float close = 1f - TerrainNoise.SmoothStep(0.5f, 3.5f, spread - 3f * radiationLikelihood);
            radiationMist = close * (0.35f + 0.65f * weakWind * clearSky) * night;
            // Low ground collects radiation fog.
            float basin = overSea ? 0.85f : 1f - Mathf.Clamp((height - 0f) / 150f, 0f, 1f);
            float radiation = radiationMist * basin;
            // Terrain reaching into the cloud deck.
            float deck = TerrainNoise.SmoothStep(0.45f, 0.8f, cloudCover) * TerrainNoise.SmoothStep(deckBase - 60f, deckBase + 260f, height) * (1f - TerrainNoise.SmoothStep(0.2f, 1.6f, spread));
            // Heavy rain adds up to 0.3 on top of the larger of radiation fog and deck fog.
            float advection = 0.3f * TerrainNoise.SmoothStep(3f, 15f, precipitation);
            return Godot.Mathf.Clamp(Math.Max(radiation, deck) + advection, 0f, 1f);
        }
    }
}
