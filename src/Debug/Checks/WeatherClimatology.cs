/*
 * Runs a 120-day weather year at a few sample places in each climatic zone and reduces the samples
 * to climate statistics, which are printed and optionally written as JSON. Run builds the terrain
 * and weather fields, picks probe places with FindProbes, and simulates each place with
 * SimulatePoint in parallel. Combine then folds each zone's years into monthly, daily and annual
 * figures. Two separate measurements follow: pressure lows at the origin, and shower lengths at
 * one-minute resolution. Run sets three static fields from the weather field that PrintSummary
 * later reads, so printing is only meaningful after Run has filled them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Debug.Checks
{
    /// <summary>
    /// A year of weather, run for a few places in each climatic zone at once and reduced to the
    /// distributions that describe a climate: how long spells last, how the weather type changes,
    /// the shape of a month and the character of a year. It answers "what does a place live through
    /// over a year": mean daily high and low, the share of each weather type, how many days a year
    /// precipitation falls and how heavy it lands, how much of it is snow, how often fog, thunder
    /// and gales come.
    ///
    /// One year here is 120 days, so a month is 10 days, read in ten-minute steps.
    /// </summary>
    public static class WeatherClimatology
    {
        /// <summary>
        /// Seconds in a day. With 120 days and 12 months a month is 10 days, and 144 steps a day
        /// make each step 600 seconds.
        /// </summary>
        private const double Day = 86400.0;
        private const int DaysPerYear = 120;
        private const int Months = 12;
        private const int DaysPerMonth = DaysPerYear / Months;
        private const int StepsPerDay = 144;
        private const double StepSeconds = Day / StepsPerDay;
        /// <summary>
        /// Weather types are cast to int and used as array indices below, so every WeatherType
        /// value must fall in 0..9.
        /// </summary>
        private const int TypeCount = 10;

        /// <summary>
        /// Copied from the weather field at the start of Run and only read by PrintSummary; being
        /// static, they hold the values of the latest Run.
        /// </summary>
        private static double TempoScale;
        private static float Rms;
        private static float Grad;

        /// <summary>
        /// The order of steps matters: probes come first because both the per-zone years and the
        /// shower measurement use them. Results keep the order of the Zones table, and zones
        /// without probes are skipped. The method always returns 0.
        /// </summary>
        public static int Run(int seed, string outPath)
        {
            var seedValue = new WorldSeed(seed);
            var terrain = new TerrainField(seedValue, WorldPreset.Resolve("archipelago"), true, true);
            var weather = new WeatherField(terrain, DaysPerYear);
            TempoScale = weather.TempoScale;
            Rms = weather.TendencyRms;
            Grad = weather.GradientRms;

            // Find probes: walk the land, classify it with the game's biome table, keep a few per zone.
            var probes = FindProbes(terrain, weather);

            var results = new List<ZoneResult>();
            // Zones whose probe list is empty are reported and left out of the results, so later
            // stages only see zones that found land or sea.
            foreach (var (name, biomes, _) in Zones)
            {
                if (!probes.TryGetValue(name, out var points) || points.Count == 0)
                {
                    GD.Print($"[weatheryear] {name}: no land found in this world");
                    continue;
                }

                // Each parallel iteration writes only its own slot of perPoint, so Combine
                // receives one year per probe in the probe order.
                var perPoint = new PointYear[points.Count];
                Parallel.For(0, points.Count, i => { perPoint[i] = SimulatePoint(weather, terrain, points[i].X, points[i].Z); });
                results.Add(Combine(name, points, perPoint, terrain));
            }

            // MeasureShowers indexes the dictionary by three zone names; FindProbes creates a key
            // for every entry of Zones, so those lookups find a list even when it is empty.
            var synoptic = MeasureSynoptic(weather, terrain);
            var showerTiming = MeasureShowers(weather, probes);

            PrintSummary(seed, results, synoptic, showerTiming);

            // JSON is written only when a path is given; the console summary is printed either
            // way.
            if (!string.IsNullOrEmpty(outPath))
            {
                var json = ToJson(seed, weather, results, synoptic, showerTiming);
                File.WriteAllText(outPath, json);
                GD.Print($"[weatheryear] wrote {outPath}");
            }

            return 0;
        }

        // One place's year: 120 days of 144 ten-minute reads.
        private sealed class PointYear
        {
            /// <summary>
            /// Every Day array is indexed by day, 0..119, and filled once per day at the end of
            /// that day's 144 steps.
            /// </summary>
            public readonly float[] DayMax = new float[DaysPerYear];
            public readonly float[] DayMin = new float[DaysPerYear];
            public readonly float[] DayMean = new float[DaysPerYear];
            public readonly float[] DayPrecip = new float[DaysPerYear]; // mm as 10-minute reads summed
            public readonly float[] DaySnow = new float[DaysPerYear];
            public readonly float[] DayWind = new float[DaysPerYear];
            public readonly float[] DayCloud = new float[DaysPerYear];
            public readonly float[] DayFeels = new float[DaysPerYear];
            public readonly int[] DayWetSteps = new int[DaysPerYear];
            public readonly int[] DayThunderSteps = new int[DaysPerYear];
            public readonly int[] DayGaleSteps = new int[DaysPerYear];
            public readonly int[] DayFogSteps = new int[DaysPerYear];
            /// <summary>
            /// Step counts per month and weather type; Combine turns them into shares of each
            /// month's steps.
            /// </summary>
            public readonly int[,] MonthTypes = new int[Months, TypeCount];
            /// <summary>
            /// Holds the standard deviation of pressure in hPa over the month's 1440 reads,
            /// computed at the end of SimulatePoint.
            /// </summary>
            public readonly float[] MonthPressureVar = new float[Months];
            /// <summary>
            /// Number of ten-minute steps at 4 mm/h or more, across the whole year.
            /// </summary>
            public int HeavySteps;
            public float MaxFog;
            /// <summary>
            /// A readable timestamp plus conditions at the step with the densest fog; it stays
            /// empty if fog density never rises above zero.
            /// </summary>
            public string MaxFogAt = "";
            /// <summary>
            /// Spell lengths in ten-minute steps; a step counts as wet at 0.1 mm/h or more.
            /// </summary>
            public readonly List<int> WetSpells = new();
            public readonly List<int> DrySpells = new();

            public readonly List<int> TypeRuns = new(); // run lengths of the weather type, in steps
            /// <summary>
            /// Indexed [from type, to type], counting each change of weather type between two
            /// consecutive steps.
            /// </summary>
            public readonly int[,] Transitions = new int[TypeCount, TypeCount];
            public int WetSteps;
            public float MaxRate;
            public float MaxWind;
            /// <summary>
            /// Start at the extremes so the first day's minimum and maximum always replace them.
            /// </summary>
            public float AbsMin = float.MaxValue;
            public float AbsMax = float.MinValue;
        }

        // One climatic zone's combination of probe years.
        private sealed class ZoneResult
        {
            public string Name = "";
            public int Points;
            /// <summary>
            /// Coordinates of the zone's first probe, printed so a run can be located on the map.
            /// </summary>
            public (float X, float Z) First;
            public float MeanHeight;
            public float MeanClimate;
            public float MeanMoisture;

            /// <summary>
            /// The class name qualifies the constant because inside ZoneResult the name Months
            /// refers to this field.
            /// </summary>
            public readonly Month[] Months = new Month[WeatherClimatology.Months];

            // daily profile, averaged over the zone: [120]
            public readonly float[] DailyMax = new float[DaysPerYear];
            public readonly float[] DailyMin = new float[DaysPerYear];
            public readonly float[] DailyPrecip = new float[DaysPerYear];
            public readonly float[] DailySnow = new float[DaysPerYear];
            public readonly float[] AnnualTypes = new float[TypeCount];

            public float AnnualMean; // mean air temperature
            public float AnnualPrecipDay;
            public float AnnualPrecipYear;
            public float WetDayShare;
            public float WetHourShare;
            public float SnowShare;
            public float HeavyShareOfWet;
            public float MaxRate;
            public float MaxWind;
            public float AbsMin;
            public float AbsMax;
            public float WetSpellMeanH;
            public float WetSpellP90H;
            public float DrySpellMeanH;
            public float DrySpellP90H;
            public string TopTransitions = "";
            public float TypeRunMeanH;
            public float TypeRunMedianH;
            public float TypeChangesPerDay;
            public float MaxDailyPrecip;
            public string Foggiest = "";
        }

        /// <summary>
        /// One month of a zone: most fields are averages per probe over the month's 10 days; Types
        /// holds shares of all steps.
        /// </summary>
        private sealed class Month
        {
            public float TMean;
            public float TMax;
            public float TMin;
            public float FeelsMean;
            public float PrecipDay;
            public float SnowShare;
            /// <summary>
            /// Days out of the month's 10 with at least 1 mm of precipitation, averaged over the
            /// probes.
            /// </summary>
            public float WetDays;
            public float WetHourShare;
            public float ThunderHours;
            public float GaleHours;
            public float FogHours;
            public float Wind;
            public float Cloud;
            public float PressureSd;
            public float SnowDays;
            public readonly float[] Types = new float[TypeCount];
        }

        // ---------------------------------------------------------------- probes

        private static Dictionary<string, List<(float X, float Z)>> FindProbes(TerrainField terrain, WeatherField weather)
        {
            // Candidate places per zone, keyed by every zone name, including the monsoon, highland
            // and sea entries the biome lookup cannot reach directly.
            var found = Zones.ToDictionary(z => z.Name, _ => new List<(float X, float Z, float Height)>());
            float r = terrain.Preset.WorldRadius;

            // Walks a square grid of 230-unit spacing over the whole world radius; places are
            // added in row order, which FindProbes relies on to spread its picks.
            for (float z = -r; z <= r; z += 230f)
            for (float x = -r; x <= r; x += 230f)
            {
                var s = terrain.Sample(x, z);
                float h = s.Height;
                // Shallow water, between 0 and -6 in height, in a middle temperature band counts
                // as the sea coast zone; deeper or colder water is skipped by the next test.
                bool sea = h < 0f && h > -6f && s.Temperature > -0.55f && s.Temperature < 0.2f;
                if (sea) { found["Coast (sea)"].Add((x, z, h)); continue; }
                // Order decides the zone: anything below 3 is dropped, then high and not too cold
                // ground is Highland. Ground between 80 and 170, and cold ground above 170, fits
                // no zone.
                if (h < 3f) continue;
                if (h > 170f && s.Temperature > -0.3f) { found["Highland"].Add((x, z, h)); continue; }
                if (h > 80f) continue;

                // The lowland place is classified by the game's biome table, and the first zone
                // listing that biome takes it.
                var biome = BiomeTable.Classify(h, s.Temperature, s.Moisture, 0f, BiomeTable.Jitter.None);
                foreach (var (name, biomes, _) in Zones)
                {
                    if (!biomes.Contains(biome)) continue;
                    // The monsoon bands are wind, not classification: a savanna or desert place counts
                    // as monsoon where the monsoon reaches it.
                    bool monsoon = (biome == BiomeTable.Biome.Savanna || biome == BiomeTable.Biome.Desert) && weather.MonsoonReach(x, z) > 0.5f;
                    // Savanna and Desert places well inside monsoon reach go to "Savanna monsoon"
                    // or "Desert monsoon", which exist in the Zones table with no biomes of their
                    // own.
                    found[monsoon ? name + " monsoon" : name].Add((x, z, h));
                    break;
                }
            }

            // At least 1, so the percentage print cannot divide by zero when nothing was found.
            int land = Math.Max(found.Sum(c => c.Value.Count), 1);
            GD.Print("[weatheryear] land share by zone (lowland + highland only): " +
                     string.Join("  ", found.Select(c => $"{c.Key} {c.Value.Count * 100f / land:F0}%")));

            var result = new Dictionary<string, List<(float X, float Z)>>();
            foreach (var (name, list) in found)
            {
                var chosen = new List<(float X, float Z)>();
                // Takes up to six candidates spread evenly through the row-order list, each near
                // the middle of its sixth. With 20 candidates the picked indices are 1, 5, 8, 11,
                // 15 and 18.
                int n = Math.Min(6, list.Count);
                for (int i = 0; i < n; i++)
                {
                    var p = list[(int)((i + 0.5f) * list.Count / n)];
                    chosen.Add((p.X, p.Z));
                }
                result[name] = chosen;
            }
            return result;
        }

        // ---------------------------------------------------------------- the year

        private static PointYear SimulatePoint(WeatherField weather, TerrainField terrain, float x, float z)
        {
            // Running state across the whole year: the current wet or dry spell, the current
            // weather-type run, and per-month pressure sums for the standard deviation.
            var y = new PointYear();
            bool lastWet = false;
            int runLength = 0;
            WeatherType lastType = (WeatherType)(-1);
            int typeRun = 0;
            var pressSum = new double[Months];
            var pressSq = new double[Months];
            var pressCount = new int[Months];

            for (int day = 0; day < DaysPerYear; day++)
            {
                float tMin = float.MaxValue, tMax = float.MinValue, tSum = 0f, pSum = 0f, sSum = 0f;
                float wSum = 0f, cSum = 0f, fSum = 0f;
                int month = day / DaysPerMonth;

                for (int step = 0; step < StepsPerDay; step++)
                {
                    // Absolute time in seconds from the start of the year; the sample time never
                    // wraps within the 120 days.
                    double t = day * Day + step * StepSeconds;
                    WeatherSample s = weather.Sample(x, z, t);
                    // One step is 1/6 of an hour, so a rate in mm/h times dt gives the millimetres
                    // that fell in that step.
                    float dt = (float)(StepSeconds / 3600.0);

                    tMin = MathF.Min(tMin, s.TemperatureC);
                    tMax = MathF.Max(tMax, s.TemperatureC);
                    tSum += s.TemperatureC;
                    fSum += s.FeelsLikeC;
                    pSum += s.PrecipitationMmH * dt;
                    sSum += s.SnowMmH * dt;
                    wSum += s.WindSpeed;
                    cSum += s.CloudCover;
                    y.MaxRate = MathF.Max(y.MaxRate, s.PrecipitationMmH);
                    y.MaxWind = MathF.Max(y.MaxWind, s.WindSpeed);

                    // Thresholds used throughout: wet at 0.1 mm/h, heavy at 4 mm/h, thunder above
                    // one lightning per minute, gale at wind 17.2, fog above density 0.55.
                    bool wet = s.PrecipitationMmH >= 0.1f;
                    if (wet)
                    {
                        y.DayWetSteps[day]++;
                        y.WetSteps++;
                        if (s.PrecipitationMmH >= 4f) y.HeavySteps++;
                    }
                    if (s.LightningPerMinute > 1f) y.DayThunderSteps[day]++;
                    if (s.WindSpeed >= 17.2f) y.DayGaleSteps[day]++;
                    if (s.FogDensity > 0.55f) y.DayFogSteps[day]++;
                    if (s.FogDensity > y.MaxFog)
                    {
                        y.MaxFog = s.FogDensity;
                        // Six steps make an hour, so step 75 prints as 12:30; days are shown
                        // counting from 1.
                        y.MaxFogAt = $"day {day + 1} {step / 6:D2}:{step % 6 * 10:D2} fog {s.FogDensity:F2} T {s.TemperatureC:F1} RH {s.Humidity * 100f:F0}% wind {s.WindSpeed:F1} cloud {s.CloudCover:F2} base {s.CloudBaseM:F0}";
                    }
                    var type = s.Classify();
                    y.MonthTypes[month, (int)type]++;

                    // The first read seeds the spell and type state, so the first comparison
                    // extends a run instead of closing an empty one.
                    if (day == 0 && step == 0) { lastWet = wet; lastType = type; }
                    // A spell grows while wetness stays the same; when it flips, the finished
                    // spell goes to the wet or dry list and the new spell starts at length 1.
                    if (wet == lastWet)
                    {
                        runLength++;
                    }
                    else
                    {
                        (lastWet ? y.WetSpells : y.DrySpells).Add(runLength);
                        runLength = 1;
                        lastWet = wet;
                    }
                    // Same scheme for the weather type: a change records the finished run's length
                    // and the from-to pair in Transitions.
                    if (type == lastType)
                    {
                        typeRun++;
                    }
                    else
                    {
                        y.TypeRuns.Add(typeRun);
                        y.Transitions[(int)lastType, (int)type]++;
                        typeRun = 1;
                        lastType = type;
                    }

                    // Sums of pressure and its square, kept in double to limit rounding over 1440
                    // reads a month.
                    pressSum[month] += s.PressureHpa;
                    pressSq[month] += (double)s.PressureHpa * s.PressureHpa;
                    pressCount[month]++;
                }

                y.DayMin[day] = tMin;
                y.DayMax[day] = tMax;
                y.DayMean[day] = tSum / StepsPerDay;
                y.DayFeels[day] = fSum / StepsPerDay;
                y.DayPrecip[day] = pSum;
                y.DaySnow[day] = sSum;
                y.DayWind[day] = wSum / StepsPerDay;
                y.DayCloud[day] = cSum / StepsPerDay;
                y.AbsMin = MathF.Min(y.AbsMin, tMin);
                y.AbsMax = MathF.Max(y.AbsMax, tMax);
            }

            for (int m = 0; m < Months; m++)
            {
                // Standard deviation as sqrt(E[p²] − mean²). Max(0, …) keeps rounding from
                // producing a negative variance and a NaN root when pressure barely moves.
                double mean = pressSum[m] / pressCount[m];
                y.MonthPressureVar[m] = (float)Math.Sqrt(Math.Max(0.0, pressSq[m] / pressCount[m] - mean * mean));
            }

            return y;
        }

        /// <summary>
        /// Folds the years of all probes in one zone into a ZoneResult. Per-day sums are weighted
        /// so each figure is a mean per probe, and the terrain is sampled again at each probe for
        /// mean height, climate and moisture.
        /// </summary>
        private static ZoneResult Combine(string name, List<(float X, float Z)> points, PointYear[] ys, TerrainField terrain)
        {
            int n = ys.Length;
            var zone = new ZoneResult { Name = name, Points = n, First = points[0] };

            foreach (var p in points)
            {
                var s = terrain.Sample(p.X, p.Z);
                zone.MeanHeight += s.Height / n;
                zone.MeanClimate += s.Temperature / n;
                zone.MeanMoisture += s.Moisture / n;
            }

            const float dtHours = (float)(StepSeconds / 3600.0);

            for (int m = 0; m < Months; m++)
            {
                var month = new Month();
                int days = 0;
                foreach (var y in ys)
                {
                    for (int d = m * DaysPerMonth; d < (m + 1) * DaysPerMonth; d++)
                    {
                        // Each day of each probe gets weight 1/(n·10). With 6 probes every day
                        // contributes 1/60, so adding 60 values gives the monthly mean.
                        float inv = 1f / (n * DaysPerMonth);
                        month.TMean += y.DayMean[d] * inv;
                        month.TMax += y.DayMax[d] * inv;
                        month.TMin += y.DayMin[d] * inv;
                        month.FeelsMean += y.DayFeels[d] * inv;
                        month.PrecipDay += y.DayPrecip[d] * inv;
                        // Counts are divided by n only, giving days per month per probe: 6 probes
                        // with 24 wet days between them give 4 wet days.
                        month.WetDays += (y.DayPrecip[d] >= 1f ? 1f : 0f) / n;
                        month.SnowDays += (y.DaySnow[d] >= 1f ? 1f : 0f) / n;
                        month.WetHourShare += y.DayWetSteps[d] / (float)StepsPerDay * inv;
                        // Steps times 1/6 hour, divided by n, gives the mean hours per probe in
                        // the month; 12 thunder steps at one probe with n = 6 adds 0.33 h.
                        month.ThunderHours += y.DayThunderSteps[d] * dtHours / n;
                        month.GaleHours += y.DayGaleSteps[d] * dtHours / n;
                        month.FogHours += y.DayFogSteps[d] * dtHours / n;
                        month.Wind += y.DayWind[d] * inv;
                        month.Cloud += y.DayCloud[d] * inv;
                    }
                    // days sums step counts, not days: n·10·144 steps per month, which turns the
                    // type counts into shares below.
                    for (int t = 0; t < TypeCount; t++)
                    {
                        month.Types[t] += y.MonthTypes[m, t];
                        days += y.MonthTypes[m, t];
                    }
                    // Mean of the per-probe standard deviations, not the deviation of the pooled
                    // reads.
                    month.PressureSd += y.MonthPressureVar[m] / n;
                }
                float snow = 0f, rain = 0f;
                foreach (var y in ys)
                    for (int d = m * DaysPerMonth; d < (m + 1) * DaysPerMonth; d++)
                    {
                        snow += y.DaySnow[d];
                        rain += y.DayPrecip[d];
                    }
                // Snow millimetres over all precipitation millimetres for the month, pooled across
                // probes; it reads 0 when no precipitation fell.
                month.SnowShare = rain > 0 ? snow / rain : 0f;
                // Max(days, 1) keeps an empty month from dividing by zero.
                for (int t = 0; t < TypeCount; t++) month.Types[t] /= Math.Max(days, 1);
                zone.Months[m] = month;
            }

            // Daily profile across the year, averaged over the probes, kept for the JSON output.
            for (int d = 0; d < DaysPerYear; d++)
            {
                foreach (var y in ys)
                {
                    zone.DailyMax[d] += y.DayMax[d] / n;
                    zone.DailyMin[d] += y.DayMin[d] / n;
                    zone.DailyPrecip[d] += y.DayPrecip[d] / n;
                    zone.DailySnow[d] += y.DaySnow[d] / n;
                }
            }

            // Annual figures are averages of the 12 monthly values; the months all have equal
            // length, so this equals the mean over days.
            zone.AnnualMean = zone.Months.Average(m => m.TMean);
            zone.AnnualPrecipDay = zone.Months.Average(m => m.PrecipDay);
            zone.AnnualPrecipYear = zone.AnnualPrecipDay * DaysPerYear;
            // Wet days per probe summed over the year and divided by 120 give the share of wet
            // days.
            zone.WetDayShare = zone.Months.Sum(m => m.WetDays) / DaysPerYear;
            zone.WetHourShare = zone.Months.Average(m => m.WetHourShare);
            float snow2 = (float)ys.Sum(y => y.DaySnow.Sum());
            float rain2 = (float)ys.Sum(y => y.DayPrecip.Sum());
            zone.SnowShare = rain2 > 0 ? snow2 / rain2 : 0f;
            int wetSteps = ys.Sum(y => y.WetSteps);
            // Share of wet steps that were heavy, pooled over every probe; 0 when no step was wet.
            zone.HeavyShareOfWet = wetSteps > 0 ? ys.Sum(y => y.HeavySteps) / (float)wetSteps : 0f;
            zone.MaxRate = ys.Max(y => y.MaxRate);
            zone.MaxWind = ys.Max(y => y.MaxWind);
            zone.AbsMin = ys.Min(y => y.AbsMin);
            zone.AbsMax = ys.Max(y => y.AbsMax);
            zone.MaxDailyPrecip = ys.Max(y => y.DayPrecip.Max());

            var wet = ys.SelectMany(y => y.WetSpells).ToList();
            var dry = ys.SelectMany(y => y.DrySpells).ToList();
            var runs = ys.SelectMany(y => y.TypeRuns).ToList();
            // Spell lengths are pooled over all probes and turned from steps into hours by the
            // 1/6-hour step.
            zone.WetSpellMeanH = wet.Count > 0 ? (float)wet.Average() * dtHours : 0f;
            zone.WetSpellP90H = Percentile(wet, 0.9f) * dtHours;
            // With no dry spell on record the mean is reported as the whole year, 120 · 24 = 2880
            // hours.
            zone.DrySpellMeanH = dry.Count > 0 ? (float)dry.Average() * dtHours : DaysPerYear * 24f;
            zone.DrySpellP90H = Percentile(dry, 0.9f) * dtHours;
            zone.TypeRunMeanH = runs.Count > 0 ? (float)runs.Average() * dtHours : 0f;
            zone.TypeRunMedianH = Percentile(runs, 0.5f) * dtHours;
            // Every recorded type run ends in one change, so their number over probe-days gives
            // changes per day.
            zone.TypeChangesPerDay = runs.Count / (float)(n * DaysPerYear);

            for (int t = 0; t < TypeCount; t++)
                zone.AnnualTypes[t] = zone.Months.Average(m => m.Types[t]);

            var transitions = new List<(int, int, int)>();
            for (int a = 0; a < TypeCount; a++)
                for (int b = 0; b < TypeCount; b++)
                {
                    int total = ys.Sum(y => y.Transitions[a, b]);
                    if (total > 0) transitions.Add((a, b, total));
                }
            // Reports the conditions from whichever probe saw the densest fog.
            zone.Foggiest = ys.OrderByDescending(y => y.MaxFog).First().MaxFogAt;
            int allChanges = Math.Max(transitions.Sum(p => p.Item3), 1);
            // Percentages use integer division, so 37 changes out of 200 prints as 18%; only the
            // five most frequent pairs are listed.
            zone.TopTransitions = string.Join("  ", transitions.OrderByDescending(p => p.Item3).Take(5)
                .Select(p => $"{(WeatherType)p.Item1}>{(WeatherType)p.Item2} {p.Item3 * 100 / allChanges}%"));
            return zone;
        }

        /// <summary>
        /// Nearest-rank value at the floor of p·(count−1) in sorted order: for 10 values and p =
        /// 0.9 the index is 8, the ninth smallest. It returns 0 for an empty list.
        /// </summary>
        private static float Percentile(List<int> values, float p)
        {
            if (values.Count == 0) return 0f;
            var sorted = values.OrderBy(v => v).ToList();
            return sorted[Math.Clamp((int)(p * (sorted.Count - 1)), 0, sorted.Count - 1)];
        }

        // A synoptic year in miniature: 480 six-hour reads, the lows found in the hourly record, the spacing between them.
        private sealed class Synoptic
        {
            /// <summary>
            /// 30 · 4 · 4 = 480 reads at six-hour spacing, which covers 2880 hours, the full
            /// 120-day year.
            /// </summary>
            public readonly float[] Pressure = new float[30 * 4 * 4];
            public float MeanIntervalDays, MinIntervalDays, MaxIntervalDays;
            public int Lows;
            public float DeepLowShare;
        }

        // How the showers take shape: the lengths of the showers against the gaps between them, taken over one month
        // at a few places in each belt that rains, at one-minute resolution.
        private sealed class ShowerTiming
        {
            public float MedianOnMinutes, MeanOnMinutes, P90OnMinutes, MedianOffMinutes, ShareUnderFiveMinutes;
            public int Events;
        }

        // Pressure at the origin, read hourly across a year: the lows, the spacing between them, and how much
        // of the time it stands below 1000 hPa.
        private static Synoptic MeasureSynoptic(WeatherField weather, TerrainField terrain)
        {
            var syn = new Synoptic();
            // 120 · 24 = 2880 hourly reads, all at world coordinates (0, 0).
            const int total = DaysPerYear * 24; // a year at hourly resolution
            var pressure = new float[total];
            for (int i = 0; i < total; i++) pressure[i] = weather.Sample(0f, 0f, i * 3600.0).PressureHpa;

            // Every sixth read, which is what a pass printed at six hours would have measured.
            for (int i = 0; i < syn.Pressure.Length; i++) syn.Pressure[i] = pressure[i * 6];

            var lows = new List<int>();
            // The scan starts and ends twelve reads in, so the ±12 window below stays inside the
            // array.
            for (int i = Months; i < total - Months; i++)
            {
                bool isLow = true;
                // A read is a candidate low when none of the 12 hourly reads on either side is
                // lower; ties do not disqualify it, so a flat trough can give several candidates.
                for (int k = -Months; k <= Months && isLow; k++) if (pressure[i + k] < pressure[i]) isLow = false;
                // Horizon: the high within three days around must stand two hectopascals above the low,
                // so that flat pressure does not count.
                if (!isLow) continue;
                float before = float.MinValue;
                // Highest pressure within 36 hours on either side, with indices clamped to the
                // year; the low counts only if this stands at least 2 hPa above it.
                for (int k = -36; k <= 36; k++) before = MathF.Max(before, pressure[Math.Clamp(i + k, 0, total - 1)]);
                if (before - pressure[i] >= 2f) lows.Add(i);
            }
            syn.Lows = lows.Count;
            if (lows.Count > 1)
            {
                // Spacing between consecutive lows, converted from hours to days; the interval
                // fields stay 0 when fewer than two lows were found.
                var gaps = lows.Zip(lows.Skip(1), (a, b) => (b - a) / 24f).ToList();
                syn.MeanIntervalDays = gaps.Average();
                syn.MinIntervalDays = gaps.Min();
                syn.MaxIntervalDays = gaps.Max();
            }
            // Share of all hourly reads below 1000 hPa.
            syn.DeepLowShare = pressure.Count(v => v < 1000f) / (float)total;
            return syn;
        }

        // Minute by minute through one month from day 30, at up to three places in each of three belts that rain:
        // the lengths of the showers against the gaps between them.
        private static ShowerTiming MeasureShowers(WeatherField weather, Dictionary<string, List<(float X, float Z)>> probes)
        {
            var on = new List<int>();
            var off = new List<int>();
            // 30 days · 24 · 60 = 43200 one-minute reads per place.
            const int minutes = 30 * 24 * 60; // one month at minute resolution
            // Only these three zones are measured, each at its first three probes at most; a zone
            // with no probes adds nothing.
            foreach (var name in new[] { "Temperate", "Temperate wet", "Savanna" })
            {
                foreach (var p in probes[name].Take(3))
                {
                    bool wetAt = false;
                    int run = 0;
                    for (int m = 0; m < minutes; m++)
                    {
                        // The window starts at day 30; with 10-day months and month 1 being March,
                        // days 30 to 59 fall in June, July and August.
                        double t = 30.0 * Day + m * 60.0;
                        bool wet = weather.Sample(p.X, p.Z, t).PrecipitationMmH >= 0.1f;
                        if (m == 0) wetAt = wet;
                        if (wet == wetAt) { run++; continue; }
                        (wetAt ? on : off).Add(run);
                        run = 1;
                        wetAt = wet;
                    }
                }
            }
            // Events is the number of completed showers; a shower still running at the end of a
            // window is not counted.
            return new ShowerTiming
            {
                Events = on.Count,
                MedianOnMinutes = Percentile(on, 0.5f),
                MeanOnMinutes = on.Count > 0 ? (float)on.Average() : 0f,
                P90OnMinutes = Percentile(on, 0.9f),
                MedianOffMinutes = Percentile(off, 0.5f),
                ShareUnderFiveMinutes = on.Count > 0 ? on.Count(v => v < 5) / (float)on.Count : 0f,
            };
        }

        // ---------------------------------------------------------------- output

        private static readonly (string Name, BiomeTable.Biome[] Biomes, bool Highland)[] Zones =
        {
            ("Polar", new[] { BiomeTable.Biome.Snow, BiomeTable.Biome.Glacier }, false),
            ("Tundra", new[] { BiomeTable.Biome.Tundra }, false),
            ("Taiga", new[] { BiomeTable.Biome.Taiga }, false),
            ("Temperate wet", new[] { BiomeTable.Biome.Rainforest, BiomeTable.Biome.Swamp, BiomeTable.Biome.Meadow }, false),
            ("Temperate", new[] { BiomeTable.Biome.Forest, BiomeTable.Biome.Plains }, false),
            ("Temperate dry", new[] { BiomeTable.Biome.Grassland }, false),
            ("Savanna", new[] { BiomeTable.Biome.Savanna }, false),
            ("Savanna monsoon", Array.Empty<BiomeTable.Biome>(), false),
            ("Desert", new[] { BiomeTable.Biome.Desert }, false),
            ("Desert monsoon", Array.Empty<BiomeTable.Biome>(), false),
            ("Highland", Array.Empty<BiomeTable.Biome>(), true),
            ("Coast (sea)", Array.Empty<BiomeTable.Biome>(), false),
        };

        /// <summary>
        /// The first month of the 120-day year is labelled March, so index 10 is January.
        /// </summary>
        private static readonly string[] MonthNames =
        {
            // month 1 is March
            "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec", "Jan", "Feb",
        };

        /// <summary>
        /// Writes a one-line header, the synoptic and shower results, then per zone the annual
        /// figures, spell statistics, the five most frequent type changes, the foggiest moment and
        /// a twelve-row monthly table.
        /// </summary>
        private static void PrintSummary(int seed, List<ZoneResult> results, Synoptic syn, ShowerTiming showers)
        {
            GD.Print($"[weatheryear] seed {seed}: {DaysPerYear}-day year, months of {DaysPerMonth} days (month 1 = Mar)");
            GD.Print($"  pressure tempo scaled x{TempoScale:F2} to a low every {3.0:F1} days; tendency RMS {Rms:F2} hPa/3h, gradient RMS {Grad:F2} hPa/100km");
            GD.Print($"  synoptic: {syn.Lows} lows/year, one every {syn.MeanIntervalDays:F1} days " +
                     $"({syn.MinIntervalDays:F1}..{syn.MaxIntervalDays:F1}); below 1000 hPa {syn.DeepLowShare * 100f:F1}% of the time");
            GD.Print($"  showers (1-min, summer): {showers.Events} events, median {showers.MedianOnMinutes:F0} min, " +
                     $"mean {showers.MeanOnMinutes:F0}, p90 {showers.P90OnMinutes:F0}; median gap {showers.MedianOffMinutes:F0} min; {showers.ShareUnderFiveMinutes * 100f:F0}% under 5 min");
            foreach (var z in results)
            {
                GD.Print($"\n  == {z.Name} ({z.Points} pts, {z.MeanHeight:F0} m, climate {z.MeanClimate:F2}, moisture {z.MeanMoisture:F2}) first probe at {z.First.X:F0},{z.First.Z:F0}");
                // The per-day mean times 365 gives an annual total on an Earth-length year,
                // besides the 120-day total kept in AnnualPrecipYear.
                GD.Print($"     year {z.AnnualMean:F1}°C, {z.AbsMin:F0}..{z.AbsMax:F0}; {z.AnnualPrecipDay:F2} mm/day " +
                         $"(={z.AnnualPrecipDay * 365f:F0} mm/yr Earth-equivalent); wet days {z.WetDayShare * 100f:F0}%, " +
                         $"wet time {z.WetHourShare * 100f:F1}%, snow {z.SnowShare * 100f:F0}%, heavy {z.HeavyShareOfWet * 100f:F0}% of wet");
                GD.Print($"     spells: wet mean {z.WetSpellMeanH:F1} h (p90 {z.WetSpellP90H:F1}), dry mean {z.DrySpellMeanH:F1} h " +
                         $"(p90 {z.DrySpellP90H:F1}); label changes {z.TypeChangesPerDay:F1}/day, median run {z.TypeRunMedianH:F1} h");
                GD.Print($"     changes: {z.TopTransitions}");
                GD.Print($"     foggiest: {z.Foggiest}");
                GD.Print($"     mon   Tmax  Tmin  mm/d  wetd  snow%  thun  gale  fog   cloud  top weathers");
                for (int m = 0; m < Months; m++)
                {
                    var mo = z.Months[m];
                    // The three weather types with the largest share of the month's steps, as
                    // percentages.
                    string top = string.Join(" ", Enumerable.Range(0, TypeCount)
                        .OrderByDescending(t => mo.Types[t])
                        .Take(3)
                        .Select(t => $"{(WeatherType)t}:{mo.Types[t] * 100f:F0}"));
                    GD.Print($"     {MonthNames[m]}  {mo.TMax,5:F1} {mo.TMin,5:F1} {mo.PrecipDay,5:F1} {mo.WetDays,5:F1} {mo.SnowShare * 100f,5:F0} {mo.ThunderHours,5:F1} {mo.GaleHours,5:F1} {mo.FogHours,5:F1} {mo.Cloud,5:F2}  {top}");
                }
            }
        }

        /// <summary>
        /// Builds the JSON by hand in a fixed key order; the doubled braces in the interpolated
        /// strings produce literal braces.
        /// </summary>
        private static string ToJson(int seed, WeatherField weather, List<ZoneResult> results,
            Synoptic syn, ShowerTiming showers)
        {
            var inv = CultureInfo.InvariantCulture;
            // Numbers use the invariant culture so the decimal mark is always a dot; NaN and
            // infinities become null, which JSON accepts where those values are not.
            string F(float v) => float.IsFinite(v) ? v.ToString("0.###", inv) : "null";
            string A(IEnumerable<float> v) => "[" + string.Join(",", v.Select(F)) + "]";

            var sb = new StringBuilder();
            sb.Append('{');
            // steering is the length of the weather field's steering vector.
            sb.Append($"\"seed\":{seed},\"daysPerYear\":{DaysPerYear},\"steering\":{F(weather.Steering.Length())},");
            // Type names in enum order, so the position of a share in annualTypes and in each
            // month's types matches a name here.
            sb.Append($"\"types\":[{string.Join(",", Enum.GetNames<WeatherType>().Select(n => "\"" + n + "\""))}],");
            sb.Append($"\"synoptic\":{{\"lows\":{syn.Lows},\"meanIntervalDays\":{F(syn.MeanIntervalDays)},");
            sb.Append($"\"minIntervalDays\":{F(syn.MinIntervalDays)},\"maxIntervalDays\":{F(syn.MaxIntervalDays)},");
            sb.Append($"\"deepLowShare\":{F(syn.DeepLowShare)},\"pressure6h\":{A(syn.Pressure)}}},");
            sb.Append($"\"showers\":{{\"events\":{showers.Events},\"medianOnMin\":{F(showers.MedianOnMinutes)},");
            sb.Append($"\"meanOnMin\":{F(showers.MeanOnMinutes)},\"p90OnMin\":{F(showers.P90OnMinutes)},");
            sb.Append($"\"medianOffMin\":{F(showers.MedianOffMinutes)},\"underFive\":{F(showers.ShareUnderFiveMinutes)}}},");
            sb.Append("\"zones\":[");
            for (int i = 0; i < results.Count; i++)
            {
                var z = results[i];
                if (i > 0) sb.Append(',');
                sb.Append('{');
                sb.Append($"\"name\":\"{z.Name}\",\"points\":{z.Points},\"height\":{F(z.MeanHeight)},\"climate\":{F(z.MeanClimate)},");
                sb.Append($"\"moisture\":{F(z.MeanMoisture)},\"annualMean\":{F(z.AnnualMean)},\"precipDay\":{F(z.AnnualPrecipDay)},");
                sb.Append($"\"precipYear\":{F(z.AnnualPrecipYear)},\"wetDayShare\":{F(z.WetDayShare)},\"wetHourShare\":{F(z.WetHourShare)},");
                sb.Append($"\"snowShare\":{F(z.SnowShare)},\"heavyShare\":{F(z.HeavyShareOfWet)},\"maxRate\":{F(z.MaxRate)},");
                sb.Append($"\"maxWind\":{F(z.MaxWind)},\"absMin\":{F(z.AbsMin)},\"absMax\":{F(z.AbsMax)},\"maxDaily\":{F(z.MaxDailyPrecip)},");
                sb.Append($"\"wetSpellMean\":{F(z.WetSpellMeanH)},\"wetSpellP90\":{F(z.WetSpellP90H)},");
                sb.Append($"\"drySpellMean\":{F(z.DrySpellMeanH)},\"drySpellP90\":{F(z.DrySpellP90H)},");
                sb.Append($"\"typeRunMean\":{F(z.TypeRunMeanH)},\"typeRunMedian\":{F(z.TypeRunMedianH)},\"typeChangesPerDay\":{F(z.TypeChangesPerDay)},");
                sb.Append($"\"annualTypes\":{A(z.AnnualTypes)},");
                sb.Append($"\"dailyMax\":{A(z.DailyMax)},\"dailyMin\":{A(z.DailyMin)},\"dailyPrecip\":{A(z.DailyPrecip)},\"dailySnow\":{A(z.DailySnow)},");
                sb.Append("\"months\":[");
                for (int m = 0; m < Months; m++)
                {
                    var mo = z.Months[m];
                    if (m > 0) sb.Append(',');
                    sb.Append($"{{\"tMean\":{F(mo.TMean)},\"tMax\":{F(mo.TMax)},\"tMin\":{F(mo.TMin)},\"feels\":{F(mo.FeelsMean)},");
                    sb.Append($"\"precipDay\":{F(mo.PrecipDay)},\"wetDays\":{F(mo.WetDays)},\"snowDays\":{F(mo.SnowDays)},");
                    sb.Append($"\"snowShare\":{F(mo.SnowShare)},\"wetHourShare\":{F(mo.WetHourShare)},\"thunderH\":{F(mo.ThunderHours)},");
                    sb.Append($"\"galeH\":{F(mo.GaleHours)},\"fogH\":{F(mo.FogHours)},\"wind\":{F(mo.Wind)},\"cloud\":{F(mo.Cloud)},");
                    sb.Append($"\"pressureSd\":{F(mo.PressureSd)},\"types\":{A(mo.Types)}}}");
                }
                sb.Append("]}");
            }
            sb.Append("]}");
            return sb.ToString();
        }
    }
}
