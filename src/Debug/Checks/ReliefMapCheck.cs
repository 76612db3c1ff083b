using System;
using System.Globalization;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.Debug.Checks;

/// <summary>
/// <c>--reliefmap=&lt;path.png&gt;</c> renders a shaded top-down image of
/// the terrain over a distance. Whether the ground reads as natural is hard
/// to judge from numbers printed in a console. It is easy to judge from an
/// image.
///
/// What to look for:
/// <list type="bullet">
/// <item>Water is light blue and gets darker with depth, so the coast
/// reads at a glance.</item>
/// <item>Below 60 m: pale green → green. Between 60 m and 150 m: green →
/// umber hill-land. Between 150 m and 300 m: umber → grey rock.
/// Above 300 m: grey → snow.</item>
/// <item>Contours every 100 m, with fainter ones every 25 m. They are drawn
/// only when a pixel covers 8 m or less.</item>
/// <item>Hill-shading from the north-west.</item>
/// </list>
/// --mapspan sets the distance each side of --mapat, and --mapsize sets the
/// pixels. --nocivil leaves out the settlements and their roads.
///
/// --heightprobe=X,Z prints the base terrain height every 0.5 m along x,
/// from X-15 to X+15.
/// </summary>
public static class ReliefMapCheck
{
    /// <summary>
    /// The default reaches 3000 m on each side of --mapat, so the image spans 6 km.
    /// </summary>
    private const float DefaultSpan = 3000f;
    /// <summary>
    /// With the default span this gives 6000 / 1024 ≈ 5.86 m per pixel, which is under the 8 m
    /// limit, so contours are drawn by default.
    /// </summary>
    private const int DefaultSize = 1024;

    /// <summary>Contours are drawn only when a pixel covers at most this many metres.</summary>
    private const float ContourLimitMetresPerPixel = 8f;

    /// <summary>
    /// Brightness runs from 0.35 to 1, so a slope facing away from the light still keeps 35% of its
    /// colour.
    /// </summary>
    private const float Ambient = 0.35f;

    /// <summary>
    /// Returns false when no argument here applies, so the caller can try other checks. All map
    /// options are read before the probe or lab runs.
    /// </summary>
    public static bool TryRun(string[] args, int seed, out int exitCode)
    {
        exitCode = 0;
        string? outPath = null;
        float span = DefaultSpan;
        float atX = 0f, atZ = 0f;
        int size = DefaultSize;

        foreach (string arg in args)
        {
            // A later --reliefmap replaces an earlier one. An empty or blank path makes this check
            // decline at the end.
            if (arg.StartsWith("--reliefmap=", StringComparison.Ordinal))
                outPath = arg[12..];
            else if (arg.StartsWith("--mapspan=", StringComparison.Ordinal)
                && float.TryParse(arg[10..], NumberStyles.Float, CultureInfo.InvariantCulture, out float s)
                && s > 0f) span = s;
            else if (arg.StartsWith("--mapat=", StringComparison.Ordinal))
            {
                // Anything other than exactly two numbers is ignored, and the centre stays at (0,
                // 0).
                string[] p = arg[8..].Split(',');
                if (p.Length == 2 && float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                { atX = x; atZ = z; }
            }
            else if (arg.StartsWith("--mapsize=", StringComparison.Ordinal)
                && int.TryParse(arg[10..], NumberStyles.Integer, CultureInfo.InvariantCulture, out int w)
                && w >= 2) size = w;
        }

        // Uses whichever preset the game was launched with so that this is the
        // game being inspected, not the default world.
        foreach (string arg in args)
        {
            // This is tested before the map, so a probe or lab runs even when --reliefmap is also
            // given. Whichever of the two comes first in the arguments wins.
            if (arg.StartsWith("--heightprobe=", StringComparison.Ordinal))
            {
                string[] p = arg[14..].Split(',');
                float x0 = float.Parse(p[0], CultureInfo.InvariantCulture);
                float z0 = float.Parse(p[1], CultureInfo.InvariantCulture);
                var probeField = new TerrainField(new WorldSeed(seed), WorldPreset.Resolve(LaunchOptions.Preset), false);
                var sb = new System.Text.StringBuilder();
                // A step of 0.5 is exact in binary, so dx lands exactly on 15 and gives 61
                // samples.
                for (float dx = -15f; dx <= 15f; dx += 0.5f)
                    sb.Append(probeField.BaseHeight(x0 + dx, z0).ToString("0.0", CultureInfo.InvariantCulture) + " ");
                GD.Print($"[heightprobe] ({x0}, {z0}) along x: {sb}");
                exitCode = 0;
                return true;
            }

            // Not a map: an erosion lab. This renders a test mound under one set
            // of erosion settings, so the texture can be judged on its own.
            // Format: --erosionlab=<path.png>, optionally with
            // --lab=strength,scale,octaves,falloff,slopeRef,detail
            if (arg.StartsWith("--erosionlab=", StringComparison.Ordinal))
            {
                exitCode = ErosionLab(arg[13..], args);
                return true;
            }
        }

        // Without a --reliefmap path nothing has been handled here.
        if (string.IsNullOrWhiteSpace(outPath))
            return false;

        exitCode = Run(seed, outPath, span, atX, atZ, size);
        return true;
    }

    private static int ErosionLab(string outPath, string[] args)
    {
        // Only the first six values can be changed through --lab. The rest always keep these
        // defaults.
        var settings = new ErosionSettings(1.6f, 500f, 4, 1.5f, .20f, .55f, .7f, 0f, 0f, 0f, .4f, 900f);
        foreach (string arg in args)
        {
            if (!arg.StartsWith("--lab=", StringComparison.Ordinal))
                continue;

            // Strength is required and missing trailing values keep their current setting. Each
            // --lab starts from the previous result, so later ones override earlier ones. Octaves
            // is truncated to an integer.
            float[] v = Array.ConvertAll(arg[6..].Split(','), p => float.Parse(p, CultureInfo.InvariantCulture));
            settings = settings with
            {
                Strength = v[0],
                Scale = v.Length > 1 ? v[1] : settings.Scale,
                Octaves = v.Length > 2 ? (int)v[2] : settings.Octaves,
                Falloff = v.Length > 3 ? v[3] : settings.Falloff,
                SlopeReference = v.Length > 4 ? v[4] : settings.SlopeReference,
                Detail = v.Length > 5 ? v[5] : settings.Detail
            };
        }

        // The view reaches 2600 m each side and the mound 2400 m, which leaves a 200 m margin.
        // 5200 / 900 ≈ 5.78 m per pixel, so contours are drawn.
        const float span = 2600f, size = 900f, sea = 2f;
        // The seed 0 is only printed. The erosion uses its own fixed seed 17, so the lab output
        // does not depend on --seed.
        return Render(0, "erosionlab", outPath, span, 0f, 0f, (int)size, (x, z) =>
        {
            // A 400 m mound that falls to sea level 2400 m out. Its gradient is
            // worked out exactly and passed to the erosion.
            float r = MathF.Sqrt(x * x + z * z);
            // f falls from 1 at the centre to 0 at 2400 m and stays 0 beyond.
            float f = MathF.Max(0f, 1f - r / 2400f);
            float height = 400f * f * f;
            // dh/dr = 400·2f·(−1/2400) = −800f/2400, split into x and z by x/r and z/r. At r =
            // 1200: f = 0.5, height 100 m, |gradient| ≈ 0.167. At r = 0 it is set to 0 to avoid
            // dividing by zero.
            float gx = r > 0f ? -800f * f / 2400f * x / r : 0f;
            float gz = r > 0f ? -800f * f / 2400f * z / r : 0f;
            return sea + Erosion.Gullies(17, x, z, height, gx, gz, settings, out _);
        });
    }

    /// <summary>
    /// --nocivil is read from the engine's user arguments, not from args.
    /// </summary>
    private static int Run(int seed, string outPath, float span, float atX, float atZ, int size)
    {
        var preset = WorldPreset.Resolve(LaunchOptions.Preset);

        // The settlements and their roads are drawn on top by default. With
        // --nocivil they are left out, so the bare terrain can be judged on
        // its own.
        bool markCivil = System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--nocivil") < 0;
        var field = new TerrainField(new WorldSeed(seed), preset, markCivil);
        // heightAt is called from several threads at once by the Parallel.For below.
        return Render(seed, preset.Id, outPath, span, atX, atZ, size, field.Height);
    }

    private static int Render(int seed, string presetId, string outPath, float span,
        float atX, float atZ, int size, Func<float, float, float> heightAt)
    {
        // Pixel (0, 0) is the corner at the smallest x and z. Row grows with z.
        float originX = atX - span, originZ = atZ - span;
        // Metres per pixel. For example, 3000 · 2 / 1024 ≈ 5.86.
        float step = span * 2f / size;

        // One grid point more than there are pixels, because each pixel's slope
        // and shading are taken from the points on either side of it.
        int grid = size + 1;
        // For 1024 px this is 1025² ≈ 1.05 million floats. Each task writes only its own row, so
        // no lock is needed.
        var heights = new float[grid * grid];
        System.Threading.Tasks.Parallel.For(0, grid, row =>
        {
            float z = originZ + row * step;
            int rowStart = row * grid;
            for (int column = 0; column < grid; column++)
                heights[rowStart + column] = heightAt(originX + column * step, z);
        });

        // Light from the north-west, fairly high. Shading from a fixed direction
        // is what makes ridges and dimples read as shape instead of as colour.
        float azimuth = 5.497787f; // 315 degrees, NW
        float elevation = 40f * MathF.PI / 180f;
        // At 315° and 40° this comes to about (−0.54, 0.64, −0.54), a unit vector pointing to −x
        // and −z, which is west and north.
        float lx = MathF.Cos(elevation) * MathF.Sin(azimuth);
        float ly = MathF.Sin(elevation);
        float lz = -MathF.Cos(elevation) * MathF.Cos(azimuth);

        // For example, span 3000 at 512 px gives 11.7 m per pixel, so no contours are drawn.
        bool drawContours = step <= ContourLimitMetresPerPixel;

        var pixels = new byte[size * size * 3];
        // Min and max cover every pixel's own grid point, water included, but not the extra row
        // and column.
        float minHeight = float.MaxValue, maxHeight = float.MinValue;
        long landPixels = 0, steep30Pixels = 0, steep45Pixels = 0;
        // Each worker keeps its own totals and merges them once, under this lock.
        object statsLock = new();

        System.Threading.Tasks.Parallel.For(
            0, size,
            () => (Min: float.MaxValue, Max: float.MinValue, Land: 0L, Steep30: 0L, Steep45: 0L),
            (row, _, local) =>
            {
                // south and east never pass the last grid index because the grid has one extra row
                // and column. Only north and west need clamping.
                int north = Math.Max(0, row - 1), south = row + 1; // row +z is south
                // This is 2·step inside the image and step on row 0.
                float vertical = (south - north) * step;
                for (int column = 0; column < size; column++)
                {
                    int west = Math.Max(0, column - 1), east = column + 1;
                    float horizontal = (east - west) * step;
                    float h = heights[row * grid + column];
                    local.Min = MathF.Min(local.Min, h);
                    local.Max = MathF.Max(local.Max, h);

                    float r, g, b;
                    // Exactly 0 counts as land. Water pixels get no shading or contours and stay
                    // out of the slope statistics.
                    if (h < 0f)
                    {
                        (r, g, b) = WaterColour(-h);
                    }
                    else
                    {
                        // Central differences for the slope. At the north and
                        // west edges they are one-sided.
                        float hEast = heights[row * grid + east], hWest = heights[row * grid + west];
                        float hSouth = heights[south * grid + column], hNorth = heights[north * grid + column];
                        float dzdx = (hEast - hWest) / horizontal;
                        float dzds = (hSouth - hNorth) / vertical;

                        // The slope is in degrees, with tan 30° ≈ 0.577 and tan 45° = 1. The tests
                        // below are strict, so exactly 45° does not count as steep.
                        float slope = MathF.Atan(MathF.Sqrt(dzdx * dzdx + dzds * dzds)) * (180f / MathF.PI);

                        local.Land++;
                        if (slope > 30f) local.Steep30++;
                        if (slope > 45f) local.Steep45++;

                        // Normal of y = h(x, z) is (−dzdx, 1, −dzds), normalised. On flat ground
                        // shade = 0.64, so brightness = 0.35 + 0.65·0.64 ≈ 0.77.
                        float nLen = 1f / MathF.Sqrt(dzdx * dzdx + 1f + dzds * dzds);
                        float nx = -dzdx * nLen, ny = nLen, nz = -dzds * nLen;
                        var shade = MathF.Max(0f, nx * lx + ny * ly + nz * lz);
                        float brightness = Ambient + (1f - Ambient) * shade;

                        (r, g, b) = LandColour(h);
                        r *= brightness; g *= brightness; b *= brightness;

                        // 25 m interval and then 100 m over the top.
                        if (drawContours)
                        {
                            // Contours darken the shaded colour and are tested on the unshaded
                            // height h.
                            float folded = ContourFactor(h, hEast, hSouth);
                            r *= folded; g *= folded; b *= folded;
                        }
                    }

                    int pixel = (row * size + column) * 3;
                    pixels[pixel] = ToByte(r);
                    pixels[pixel + 1] = ToByte(g);
                    pixels[pixel + 2] = ToByte(b);
                }
                // local is a value tuple, so the updated counts persist only through this return.
                return local;
            },
            local =>
            {
                // Each worker takes the lock once, when it finishes.
                lock (statsLock)
                {
                    minHeight = MathF.Min(minHeight, local.Min);
                    maxHeight = MathF.Max(maxHeight, local.Max);
                    landPixels += local.Land;
                    steep30Pixels += local.Steep30;
                    steep45Pixels += local.Steep45;
                }
            });

        // A bare file name has no directory part, so nothing is created.
        string? directory = System.IO.Path.GetDirectoryName(outPath);
        if (!string.IsNullOrEmpty(directory))
            System.IO.Directory.CreateDirectory(directory);

        // Rgb8 expects size·size·3 bytes, which matches the buffer filled above.
        var image = Image.CreateFromData(size, size, false, Image.Format.Rgb8, pixels);
        var error = image.SavePng(outPath);
        // On a failed write the statistics are not printed.
        if (error != Error.Ok)
        {
            GD.PrintErr($"[reliefmap] could not write {outPath}: {error}");
            return 1;
        }

        // An all-water image reports 0% instead of dividing by zero.
        double land = landPixels > 0 ? steep30Pixels * 100.0 / landPixels : 0;
        double cliff = landPixels > 0 ? steep45Pixels * 100.0 / landPixels : 0;
        GD.Print($"[reliefmap] seed {seed} preset {presetId}: {size} px covering {span * 2f / 1000f:0.0} km "
            + $"around ({atX:0}, {atZ:0}), min/max {minHeight:0.0}/{maxHeight:0.0} m, "
            + $"land >30deg {land:0.0}% >45deg {cliff:0.0}%, written to {outPath}");
        return 0;
    }

    /// <summary>Light blue in the shallows, darker blue with depth.</summary>
    private static (float r, float g, float b) WaterColour(float depth)
    {
        // The darkening follows an exponential with a 35 m scale, so it
        // already starts in the first few metres.
        float t = 1f - MathF.Exp(-MathF.Max(0f, depth) / 35f);
        // Depth 0 gives (0.24, 0.48, 0.68). At 35 m t = 1 − e⁻¹ ≈ 0.63, giving about (0.11, 0.25,
        // 0.44). The darkest end is approached but never reached.
        return (Lerp(0.24f, 0.04f, t), Lerp(0.48f, 0.12f, t), Lerp(0.68f, 0.30f, t));
    }

    /// <summary>
    /// Adjacent bands share their end colours, so there is no jump at 60, 150 or 300 m. Above 500 m
    /// the colour stays at snow. For example, 105 m gives t = 0.5, about (0.61, 0.58, 0.34).
    /// </summary>
    private static (float r, float g, float b) LandColour(float height)
    {
        // pale green → green → umber hill-land → grey → snow
        if (height <= 60f)
            return LerpRgb((0.34f, 0.56f, 0.28f), (0.52f, 0.56f, 0.28f), Math.Clamp(height / 60f, 0f, 1f));
        if (height <= 150f)
            return LerpRgb((0.52f, 0.56f, 0.28f), (0.70f, 0.60f, 0.40f), (height - 60f) / 90f);
        if (height <= 300f)
            return LerpRgb((0.70f, 0.60f, 0.40f), (0.52f, 0.46f, 0.42f), (height - 150f) / 150f);
        return LerpRgb((0.52f, 0.46f, 0.42f), (0.88f, 0.88f, 0.88f), Math.Clamp((height - 300f) / 200f, 0f, 1f));
    }

    /// <summary>
    /// Returns 0.6 on every 100 m line and 0.84 on every 25 m one. A line is
    /// found by checking whether the eastern or the southern neighbour of
    /// this pixel lies in another band. Neighbours under water are ignored.
    /// Diagonal neighbours are not tested.
    /// </summary>
    private static float ContourFactor(float h, float hRight, float hDown)
    {
        // The 100 m test runs first, so a height on both lines gets the darker 0.6. The line falls
        // on the pixel north or west of the crossing.
        int band = (int)MathF.Floor(h / 100f);
        if ((hRight >= 0f && (int)MathF.Floor(hRight / 100f) != band)
            || (hDown >= 0f && (int)MathF.Floor(hDown / 100f) != band))
            return 0.6f;

        int thin = (int)MathF.Floor(h / 25f);
        if ((hRight >= 0f && (int)MathF.Floor(hRight / 25f) != thin)
            || (hDown >= 0f && (int)MathF.Floor(hDown / 25f) != thin))
            return 0.84f;

        return 1f;
    }

    private static (float r, float g, float b) LerpRgb((float, float, float) a, (float, float, float) b, float t)
        => (Lerp(a.Item1, b.Item1, t), Lerp(a.Item2, b.Item2, t), Lerp(a.Item3, b.Item3, t));

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;

    /// <summary>
    /// Rounds and then clamps, so 1.0 becomes 255 and negatives become 0.
    /// </summary>
    private static byte ToByte(float v) => (byte)Math.Clamp((int)MathF.Round(v * 255f), 0, 255);
}
