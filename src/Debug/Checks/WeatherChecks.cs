/*
 * Offline tools for the procedural weather model, selected by command-line flags: a statistical
 * self-test, a 120-day forecast printout at one spot, a half-hourly printout of a single day, and
 * a hand-off to WeatherClimatology. Each built-in mode makes the same world, an archipelago
 * TerrainField from the seed with a WeatherField over it, and looks for a low land probe with
 * FindLand. Sample takes map coordinates and a time in seconds, so every loop converts days and
 * hours through Day. Check runs each test through Report, which prints one line and returns 1 on
 * failure so the results can be summed into the exit code.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Debug.Checks;

/// <summary>
/// Launches the weather simulation in several modes:
///
///   --weathercheck            the self-test: months of weather sampled across
///                             the whole island, and the statistics that
///                             define what it should be
///   --weathercheck --seed=N   the same, against another world
///   --weathersim              a readable forecast of the days at one place
///   --weatherday              a readable 24 hours of one day
///   --weatheryear             the synthetic climatology, optionally written
///                             to --out=path
/// </summary>
public static class WeatherChecks
{
    /// <summary>
    /// Seconds in a day, 86400. Every time passed to Sample is in seconds from the start of the
    /// clock.
    /// </summary>
    const double Day = 24.0 * 3600.0;

    public static bool TryRun(out int exitCode)
    {
        exitCode = 0;

        var args = OS.GetCmdlineArgs();
        var userArgs = OS.GetCmdlineUserArgs();
        var merged = new string[args.Length + userArgs.Length];
        int index = 0;
        foreach (var arg in args) merged[index++] = arg;
        foreach (var arg in userArgs) merged[index++] = arg;
        var all = merged;
        // Defaults to 1337. When --seed= appears more than once, the last one wins, because each
        // match overwrites the one before.
        int seed = 1337;
        foreach (var a in all)
            if (a.StartsWith("--seed=", StringComparison.Ordinal))
                seed = a["--seed=".Length..].ToInt();

        bool is_requested = System.Linq.Enumerable.Contains(all, "--weathercheck");
        bool is_sim_requested = System.Linq.Enumerable.Contains(all, "--weathersim");
        bool is_day_requested = System.Linq.Enumerable.Contains(all, "--weatherday");
        bool is_year_requested = System.Linq.Enumerable.Contains(all, "--weatheryear");

        // Only one mode runs, in this order of precedence. With none of the flags present, the
        // caller continues normally.
        if (is_requested) { exitCode = Check(seed); return true; }
        if (is_sim_requested) { Simulate(seed); return true; }
        if (is_day_requested) { Day24(seed); return true; }
        if (is_year_requested)
        {
            // Without --out= the path stays null and is passed to WeatherClimatology.Run
            // unchanged.
            string out_path = System.Linq.Enumerable.FirstOrDefault(all, a => a.StartsWith("--out=", System.StringComparison.Ordinal))?[6..]; // "--out=".Length = 6
            exitCode = WeatherClimatology.Run(seed, out_path);
            return true;
        }
        return false;
    }

    // ------------------------------------------------------------------
    // The self-test
    // ------------------------------------------------------------------

    static WeatherField Build(int seed) =>
        new(new TerrainField(new WorldSeed(seed), WorldPreset.Resolve("archipelago"), true, true), 365);

    /// <summary>
    /// A probe point on land.
    /// </summary>
    static (float X, float Z) FindLand(TerrainField terrain)
    {
        // Walks outward in rings 45 m apart with 16 points on each, up to a radius of 95 × 45 =
        // 4275 m. It returns the first point whose ground lies between 3 and 60 m, so nearer rings
        // win. If no point qualifies, the origin is returned whatever lies there.
        for (int ring = 1; ring < 96; ring++)
        {
            float radius = ring * 45f;

            for (int i = 0; i < 16; i++)
            {
                float angle = i * (MathF.PI * 2f / 16f);
                float x = MathF.Cos(angle) * radius;
                float z = MathF.Sin(angle) * radius;
                float y = terrain.Height(x, z);

                // Low ground, so the probe sees plenty of weather.
                if (y > 3f && y < 60f) return (x, z);
            }
        }

        return (0f, 0f);
    }

    /// <summary>A quick year of precipitation at one place, in millimetres.</summary>
    static float AnnualRainfall(WeatherField field, float x, float z)
    {
        float total = 0f;

        // 120 days of hourly samples, 2880 in all. A rate in mm/h held for one hour adds that many
        // millimetres. 120 days is the same four-by-30-day cycle that Simulate prints as seasons.
        for (int hour = 0; hour < 120 * 24; hour++)
            total += field.Sample(x, z, hour * 3600.0).PrecipitationMmH;

        return total;
    }

    /// <summary>
    /// Rainfall at a ring of points around the probe: the mean, the driest
    /// and the wettest. The range is what a map will be viewed across.
    /// </summary>
    static (float Mean, float Min, float Max) RainfallSpread(WeatherField field, TerrainField terrain)
    {
        float total = 0f;
        float dry = float.MaxValue;
        float wet = 0f;
        int n = 0;

        // Tries up to 64 points on a widening spiral, radius 600 m plus 340 m per step (up to
        // 22020 m), and stops once 12 qualify. Points at or below 2 m, or above 260 m, are
        // skipped.
        for (int i = 0; i < 64 && n < 12; i++)
        {
            float angle = i * 2.39996f;
            float radius = 600f + i * 340f;
            float x = MathF.Cos(angle) * radius;
            float z = MathF.Sin(angle) * radius;
            float elevation = terrain.Height(x, z);

            if (elevation is <= 2f or > 260f) continue;

            float mm = AnnualRainfall(field, x, z);
            total += mm;
            dry = MathF.Min(dry, mm);
            wet = MathF.Max(wet, mm);
            n++;
        }

        // If no point qualified, all three values are zero, which makes the daily rainfall check
        // fail instead of dividing by zero.
        return n == 0 ? (0f, 0f, 0f) : (total / n, dry, wet);
    }

    /// <summary>Hand-rolled so every check line can say what it measured.</summary>
    static int Check(int seed)
    {
        // first is built directly and again is built through Build with the same arguments, so the
        // determinism check compares two separately constructed fields.
        var terrain = new TerrainField(new WorldSeed(seed), WorldPreset.Resolve("archipelago"), true, true);
        var first = new WeatherField(terrain, 365);
        var (px, pz) = FindLand(terrain);
        int failures = 0;

        GD.Print($"[weathercheck] seed {seed}, probe at ({px:F0}, {pz:F0}), " +
                 $"ground {terrain.Height(px, pz):F0} m");

        // ---- Determinism ------------------------------------------------
        var again = Build(seed);
        int different = 0;
        // 512 probes at 4000 s plus 977 s per step, with positions offset by i % 17 × 411 m and i
        // % 23 × 313 m. Any probe whose two samples are not Equals counts as a difference.
        for (int i = 0; i < 512; i++)
        {
            double t = 4000 + i * 977.0;
            float x = px + i % 17 * 411f, z = pz - i % 23 * 313f;
            if (!first.Sample(x, z, t).Equals(again.Sample(x, z, t))) different++;
        }
        failures += Report("determinism", different == 0,
            $"{different} of 512 samples differed");

        // ---- The clock is unbounded -------------------------------------
        double far = 400.0 * Day; // day 400
        // Sampling the same place and time twice on one field must give the same value, even far
        // along the clock.
        var late_a = first.Sample(px, pz, far);
        var late_b = first.Sample(px, pz, far);
        failures += Report("late-clock stability", late_a.Equals(late_b),
            $"year 400 resampled to {(late_a.Equals(late_b) ? "the same" : "a DIFFERENT")} value " +
            $"({late_a.PressureHpa:F2} hPa)");

        // Half a second apart, the day must not quantise.
        double t0 = far + 0.5;
        // Half a second later, pressure must move by less than 0.05 hPa; a move of 0.05 hPa or
        // more fails the continuity check.
        var step0 = first.Sample(px, pz, far);
        var step1 = first.Sample(px, pz, t0);
        float moved = MathF.Abs(step1.PressureHpa - step0.PressureHpa);
        failures += Report("late-clock continuity", moved < 0.05f,
            $"pressure moved {moved:F4} hPa in half a second at year 400");

        // ---- Ranges, across a year and the whole map --------------------
        var stats = new Stats();

        // 120 days, every other hour, at 24 points: 120 × 12 × 24 = 34560 samples. The grid spans
        // x from -8000 to 8000 m and z from -4800 to 4800 m, in 3200 m steps.
        for (int day = 0; day < 120; day++)
            for (int hour = 0; hour < 24; hour += 2)
            {
                double t = day * Day + hour * 3600.0;

                // A 6 x 4 scatter of points across the island.
                for (int i = 0; i < 24; i++)
                {
                    float x = ((i % 6) - 2.5f) * 3200f;
                    float z = ((i / 6) - 1.5f) * 3200f;
                    stats.Add(first.Sample(x, z, t));
                }
            }

        failures += Report("pressure range", stats.PressureMin > 940 && stats.PressureMax < 1070,
            $"{stats.PressureMin:F0}..{stats.PressureMax:F0} hPa");
        failures += Report("temperature range", stats.TempMin > -55 && stats.TempMax < 58,
            $"{stats.TempMin:F0}..{stats.TempMax:F0} °C");
        // The .01 margin lets a value that lands a float rounding step above 34 m/s or 45 mm/h
        // still pass.
        failures += Report("wind range", stats.WindMax <= 34.01f,
            $"peak {stats.WindMax:F1} m/s");
        failures += Report("rain rate range", stats.PrecipMax <= 45.01f,
            $"peak {stats.PrecipMax:F1} mm/h");
        // The share of samples with any precipitation; anything between 2% and 40% passes.
        float wetFraction = (float)stats.PrecipitatingSamples / stats.Count;
        failures += Report("wet fraction", wetFraction > 0.02f && wetFraction < 0.4f,
            $"{wetFraction * 100:F1}% of samples had precipitation");
        float stormFraction = (float)stats.Counts[(int)WeatherType.Storm] / stats.Count;
        failures += Report("storm rarity", stormFraction < 0.06f,
            $"{stormFraction * 100:F2}% of samples were storms");

        // Counts how many weather kinds occurred at least once; seven or more pass.
        int distinct = System.Linq.Enumerable.Count(stats.Counts, c => c > 0);
        failures += Report("variety", distinct >= 7,
            $"only {distinct} of 10 kinds ever occurred");

        // ---- Realism ----------------------------------------------------
        // Rain must actually come to the land, in amounts comparable to
        // the Earth's.
        (float rainMean, float rainMin, float rainMax) = RainfallSpread(first, terrain);
        // The rainfall totals cover 120 days, so dividing by 120 gives mm per day. For example, a
        // 240 mm mean is 2 mm/day, reported as 730 mm a year. To pass, the mean must lie between
        // 0.3 and 5 mm/day and the wettest point must stay under 15.
        float earth = rainMean / 120f;
        failures += Report("daily rainfall",
            earth is > 0.3f and < 5f && rainMax / 120f < 15f,
            $"{earth:F2} mm/day over land, {earth * 365f:F0} mm/yr Earth-equivalent " +
            $"(driest {rainMin / 120f:F2}, wettest {rainMax / 120f:F2} mm/day)");

        // Clouds must vary across the map, not move as one block.
        double yearTime = 3592800.0;
        float spread = 0f;
        int counted = 0;

        // For each of 60 days from yearTime, the range of cloud cover is taken over a 6 × 6 grid
        // 3000 m apart (-7500 to 7500 m), and those ranges are averaged. counted is always 60.
        for (int day = 0; day < 60; day++)
        {
            double t = yearTime + day * Day;
            float low = float.MaxValue, high = float.MinValue;

            for (int i = 0; i < 36; i++)
            {
                float x = ((i % 6) - 2.5f) * 3000f, z = ((i / 6) - 2.5f) * 3000f;
                float cover = first.Sample(x, z, t).CloudCover;
                low = MathF.Min(low, cover);
                high = MathF.Max(high, cover);
            }

            spread += high - low;
            counted++;
        }

        spread /= counted;
        failures += Report("spatial variation", spread > 0.1f,
            $"cloud cover varied by only {spread:F3} across the map");

        // Snow cannot fall above 6 °C. The plainly warm day must not snow.
        int snowAboveFreezing = 0;
        // SnowSamples holds the temperature of each precipitating sample whose snow fraction is
        // above 0.5.
        for (int i = 0; i < stats.SnowSamples.Count; i++)
            if (stats.SnowSamples[i] > 6f) snowAboveFreezing++;

        failures += Report("snow is cold", snowAboveFreezing == 0,
            $"{snowAboveFreezing} snow samples fell above 6 °C");

        GD.Print(stats.Summary());
        GD.Print(failures == 0 ? "[weathercheck] PASS" : $"[weathercheck] FAIL — {failures} check(s)");
        return failures == 0 ? 0 : 1;
    }

    static int Report(string name, bool ok, string detail)
    {
        // The name is padded to 22 characters so the detail columns line up.
        GD.Print($"  {(ok ? "ok  " : "FAIL")}  {name,-22} {detail}");
        return ok ? 0 : 1;
    }

    // ------------------------------------------------------------------
    // A forecast, for the eye
    // ------------------------------------------------------------------

    static void Simulate(int seed)
    {
        var terrain = new TerrainField(new WorldSeed(seed), WorldPreset.Resolve("archipelago"), true, true);
        var weather = new WeatherField(terrain, 365);
        var (px, pz) = FindLand(terrain);

        GD.Print($"[weathersim] seed {seed} at ({px:F0}, {pz:F0}), " +
                 $"ground {terrain.Height(px, pz):F0} m");
        GD.Print("  day  season  hPa   trend  °C     wind        cloud  rain    weather");

        string[] months = { "Spring", "Summer", "Autumn", "Winter" };
        var season_rain = new float[4];

        // 120 days, each printed at 14:00. Each day's rainfall is summed from 24 hourly samples,
        // taken separately from the printed one. day / 30 gives 0 to 3, which indexes both the
        // season labels and the rainfall totals.
        for (int day = 0; day < 120; day++)
        {
            double t = day * Day + 14 * 3600.0;

            var s = weather.Sample(px, pz, t);
            int month = day / 30;

            float mm = 0f;
            for (int hour = 0; hour < 24; hour++)
                mm += weather.Sample(px, pz, day * Day + hour * 3600.0)
                             .PrecipitationMmH;
            season_rain[month] += mm;

            // Every third day is enough to see a month change by.
            if (day % 3 == 0)
                GD.Print($"  {day + 1,3}  {months[month],-6}  {s.PressureHpa,6:F1} {s.TendencyHpa3H,6:F2}  " +
                         $"{s.TemperatureC,5:F1}  {s.WindSpeed,4:F1} m/s {WeatherSample.Compass(s.WindAngle),-2}  " +
                         $"{s.CloudCover,5:F2}  {mm,5:F1}mm  {s.Classify()}");
        }

        GD.Print($"\n  rainfall   spring {season_rain[0]:F0} mm   summer {season_rain[1]:F0} mm   " +
                 $"autumn {season_rain[2]:F0} mm   winter {season_rain[3]:F0} mm   " +
                 $"year {System.Linq.Enumerable.Sum(season_rain):F0} mm");
    }

    // ------------------------------------------------------------------
    // One whole day, every half hour
    // ------------------------------------------------------------------

    /// <summary>
    /// The 24 hours of one day, sampled every half hour.
    /// </summary>
    static void Day24(int seed)
    {
        var terrain = new TerrainField(new WorldSeed(seed), WorldPreset.Resolve("archipelago"), true, true);
        var weather = new WeatherField(terrain, 365);
        var (px, pz) = FindLand(terrain);

        // A specific place, `--at=x,z`, else somewhere on damp lowland where
        // there is something worth watching.
        var place = System.Linq.Enumerable.FirstOrDefault(OS.GetCmdlineUserArgs(), a => a.StartsWith("--at=", StringComparison.Ordinal));
        // --at= and --day= are looked for only among the user arguments after "--", unlike --seed.
        // A place value with anything other than two comma-separated parts is ignored, and the
        // probe stays where it was.
        if (place != null)
        {
            string[] both = place["--at=".Length..].Split(',');
            if (both.Length == 2) { px = both[0].ToFloat(); pz = both[1].ToFloat(); }
        }

        // The wettest day of the year is the interesting one.
        int wettest = 0;
        float worst = -1f;
        // Scans 120 days for the highest 24-hour total. worst starts at -1 so day 0 always
        // qualifies, and the strict comparison keeps the earliest of any tied days.
        for (int day = 0; day < 120; day++)
        {
            float mm = 0f;
            for (int hour = 0; hour < 24; hour++)
                mm += weather.Sample(px, pz, day * Day + hour * 3600.0).PrecipitationMmH;
            if (mm > worst) { worst = mm; wettest = day; }
        }

        var day_arg = System.Linq.Enumerable.FirstOrDefault(OS.GetCmdlineUserArgs(), a => a.StartsWith("--day=", StringComparison.Ordinal));
        if (day_arg != null)
        {
            // --day= is one-based, so --day=1 selects index 0. Values are clamped into 0 to 119,
            // and the total is recomputed for the chosen day.
            wettest = Math.Clamp(day_arg["--day=".Length..].ToInt() - 1, 0, 119);
            worst = 0f;
            for (int hour = 0; hour < 24; hour++)
                worst += weather.Sample(px, pz, wettest * Day + hour * 3600.0).PrecipitationMmH;
        }

        GD.Print($"[weatherday] seed {seed} at ({px:F0}, {pz:F0}) — day {wettest + 1}, " +
                 $"the wettest of the year at {worst:F0} mm");

        GD.Print("  hh:mm   hPa   trend   °C  feels   wind        RH   cloud  fog   rain     weather");

        // 48 half-hour steps. Step 5, for example, prints 02:30: 5 / 2 = 2 hours, and 5 % 2 × 30 =
        // 30 minutes.
        for (int step = 0; step < 48; step++)
        {
            var s = weather.Sample(px, pz, wettest * Day + step * 1800.0);

            int h = step / 2;
            int m = step % 2 * 30;
            
            GD.Print($"  {h:D2}:{m:D2} {s.PressureHpa,6:F1} {s.TendencyHpa3H,6:F2}  " +
                     $"{s.TemperatureC,4:F1} {s.FeelsLikeC,5:F1}  {s.WindSpeed,4:F1} m/s {WeatherSample.Compass(s.WindAngle),-2}  " +
                     $"{s.Humidity * 100f,3:F0}%  {s.CloudCover,5:F2}  {s.FogDensity,4:F2}  {s.PrecipitationMmH,5:F1}mm  {s.Classify()}");
        }
    }

    // ------------------------------------------------------------------

    sealed class Stats
    {
        /// <summary>
        /// One slot per WeatherType, indexed by casting Classify(), so the enum's values must run
        /// 0, 1, 2 and so on without gaps.
        /// </summary>
        public readonly int[] Counts = new int[Enum.GetValues<WeatherType>().Length];
        public readonly List<float> SnowSamples = new();

        public int Count { get; private set; }
        public int PrecipitatingSamples { get; private set; }

        /// <summary>
        /// Minimums start at float.MaxValue and maximums at float.MinValue, so the first sample
        /// sets both. WindMax and PrecipMax start at 0.
        /// </summary>
        public float PressureMin { get; private set; } = float.MaxValue;
        public float PressureMax { get; private set; } = float.MinValue;
        public float TempMin { get; private set; } = float.MaxValue;
        public float TempMax { get; private set; } = float.MinValue;
        public float WindMax { get; private set; }
        public float PrecipMax { get; private set; }

        public void Add(WeatherSample s)
        {
            Count++;
            Counts[(int)s.Classify()]++;

            PressureMin = MathF.Min(PressureMin, s.PressureHpa);
            PressureMax = MathF.Max(PressureMax, s.PressureHpa);
            TempMin = MathF.Min(TempMin, s.TemperatureC);
            TempMax = MathF.Max(TempMax, s.TemperatureC);
            WindMax = MathF.Max(WindMax, s.WindSpeed);
            PrecipMax = MathF.Max(PrecipMax, s.PrecipitationMmH);

            // Only precipitating samples can be recorded as snow, so dry cold samples never enter
            // SnowSamples.
            if (s.IsPrecipitating)
            {
                PrecipitatingSamples++;
                if (s.SnowFraction > 0.5f) SnowSamples.Add(s.TemperatureC);
            }
        }

        public string Summary()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"\n  {Count} samples over a year and the whole map");
            sb.AppendLine($"  pressure {PressureMin:F0}..{PressureMax:F0} hPa   " +
                          $"temperature {TempMin:F0}..{TempMax:F0} °C   " +
                          $"wind up to {WindMax:F1} m/s   rain up to {PrecipMax:F1} mm/h");
            foreach (var t in Enum.GetValues<WeatherType>())
            {
                // Each kind's share of all samples, drawn as a bar of one '#' per rounded percent;
                // for example, 12.6% prints 13 marks.
                float percent = Counts[(int)t] * 100f / Count;
                sb.AppendLine($"    {t,-13} {percent,5:F1}%  {new string('#', (int)MathF.Round(percent))}");
            }
            // TrimEnd removes the trailing line break left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }
    }
}
