using System;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Features;

namespace Zalteno.Core.World.Map;

/// <summary>
/// Paints the map's ground: one biome colour per point, shaded by slope so a scarp reads on a player's map
/// too rather than only on the ground it describes.
/// </summary>
/// <remarks>
/// It reads nothing but the terrain field: no settlement, farm or plot. What it returns is raw pixels, not PNG.
/// </remarks>
public static class MapPainter
{
    /// <summary>Bytes per pixel in the returned buffer: RGB8, rows top to bottom.</summary>
    public const int Stride = 3;

    /// <summary>
    /// Bump when the painting itself changes (the palette, the shading), so old textures are repainted rather
    /// than served.
    /// </summary>
    public const int Version = 2;

    /// <summary>Slope (rise over run) at which shading has reached full depth.</summary>
    private const float ShadeSlope = 42f;

    /// <summary>How dark the steepest broad ground reads: enough to see a scarp, not a second relief.</summary>
    private const float ShadeDepth = 0.45f;

    /// <summary>
    /// This is never read here; the lake cutoff below uses its own literal 8.
    /// </summary>
    private const float WaterDetailScale = 8f;

    /// <summary>
    /// A terrain-only map colour, row-major RGB8, no alpha.
    /// <c>resolution * resolution * Stride</c> bytes, each rounded and clamped, identical for the same field.
    /// </summary>
    public static byte[] Paint(
        TerrainField field,
        float originX, float originZ, float size,
        int resolution)
    {
        // Each pixel covers size/resolution world units, sampled at its top-left corner and not at
        // its centre.
        float stride = size / resolution;
        var pixels = new byte[resolution * resolution * Stride];

        // Points one beyond each edge, so the rim can take a slope.
        int width = resolution + 2;
        var sampled = new TerrainSample[width * width];
        // The grid starts one stride before the origin, so grid index (row+1, col+1) is pixel
        // (row, col), and every pixel, rim included, has neighbours on all four sides.
        field.SampleGrid(originX - stride, originZ - stride, stride, width, width, sampled);

        for (int row = 0; row < resolution; row++)
        {
            float z = originZ + row * stride;

            for (int col = 0; col < resolution; col++)
            {
                float x = originX + col * stride;
                // With resolution 4, width is 6, so pixel (0,0) reads grid cell 7.
                int sample = (row + 1) * width + col + 1;

                TerrainSample here = sampled[sample];
                int offset = (row * resolution + col) * Stride;

                // Anything below zero counts as sea and is never slope-shaded, so the coast has no
                // relief edge.
                if (here.Height < 0f)
                {
                    Write(pixels, offset, SeaColour(here.Height, field.Preset));
                    continue;
                }

                // Central difference, two strides out.
                float dx = sampled[sample + 1].Height - sampled[sample - 1].Height;
                float dz = sampled[sample + width].Height - sampled[sample - width].Height;
                // The neighbours sit 2 strides apart, so the run is stride*2.
                float slope = TerrainField.SlopeFromDeltas(dx, dz, stride * 2f);

                Write(pixels, offset, LandColour(field, here, x, z, slope));
            }
        }

        // Lakes are only painted where a pixel is fine enough to show them.
        if (stride <= 8f)
            PaintWater(field, pixels, originX, originZ, size, stride, resolution);

        return pixels;
    }

    /// <summary>
    /// The biome's blended colour at this point, shaded by the local slope.
    /// </summary>
    private static (float R, float G, float B) LandColour(
        TerrainField field, TerrainSample sample, float x, float z, float slope)
    {
        var (r, g, b) = BiomeTable.BlendedColour(
            sample.Height, sample.Temperature, sample.Moisture, slope,
            BiomeTable.Sample(field.JitterSeed, x, z));

        // A slope of 0 keeps full colour, 21 gives 0.775, and 42 or more bottoms out at 0.55.
        float shade = 1f - MathF.Min(slope, ShadeSlope) / ShadeSlope * ShadeDepth;
        return (r * shade, g * shade, b * shade);
    }

    /// <summary>
    /// The sea darkens with its own depth, down to the preset's ocean floor.
    /// </summary>
    private static (float R, float G, float B) SeaColour(float height, WorldPreset preset)
    {
        // Depth is taken as a fraction of the ocean floor's magnitude and clamped, so the colour
        // stops changing below the floor. A floor of zero would give a division by zero.
        float d = Math.Clamp(-height / MathF.Abs(preset.OceanFloor), 0f, 1f);
        float shallow = 1f - d;
        return (
            0.05f + 0.2f * shallow,
            0.2f + 0.35f * shallow,
            0.38f + 0.32f * shallow);
    }

    /// <summary>
    /// Lakes and streams, stamped as circles along each water patch's segment.
    /// </summary>
    private static void PaintWater(
        TerrainField field, byte[] pixels,
        float originX, float originZ, float size, float stride, int resolution)
    {
        var patches = new System.Collections.Generic.List<WaterPatch>();

        // Look a little past the texture, so water lying just beyond its edge can still reach into it.
        float half = size * 0.5f;
        // The search is a circle around the texture's centre: its half-side plus a 64-unit margin.
        field.Features.CollectWaterNear(originX + half, originZ + half, half + 64f, patches);

        (float R, float G, float B) water = (0.16f, 0.42f, 0.62f);

        foreach (WaterPatch patch in patches)
        {
            // Radius is held to at least 0.75 pixel, so a thin stream still covers a pixel
            // somewhere along its path.
            float radius = MathF.Max(patch.Radius, stride * 0.75f);
            float dx = patch.Bx - patch.Ax, dz = patch.Bz - patch.Az;
            float length = MathF.Sqrt(dx * dx + dz * dz);
            // Stamps are spaced at 0.6 radius or one pixel, whichever is larger, so neighbouring
            // circles overlap. A patch of zero length still gets stamps at both ends, which land
            // on the same spot.
            int steps = Math.Max(1, (int)(length / MathF.Max(radius * 0.6f, stride)) + 1);

            for (int a = 0; a <= steps; a++)
            {
                // Steps is at least 1, so the zero branch is never taken.
                float t = steps == 0 ? 0f : (float)a / steps;
                float px = patch.Ax + dx * t, pz = patch.Az + dz * t;
                Stamp(pixels, resolution, water, (px - originX) / stride, (pz - originZ) / stride, radius / stride);
            }
        }
    }

    private static void Stamp(byte[] pixels, int resolution, (float R, float G, float B) colour, float centreX, float centreY, float radius)
    {
        // The circle's box is clamped to the texture, so water reaching in from beyond the edge
        // paints only the part that falls inside.
        int left = Math.Max(0, (int)(centreX - radius));
        int right = Math.Min(resolution - 1, (int)(centreX + radius) + 1);
        int bottom = Math.Max(0, (int)(centreY - radius));
        int top = Math.Min(resolution - 1, (int)(centreY + radius) + 1);
        float radius2 = radius * radius;

        for (int row = bottom; row <= top; row++)
        {
            for (int col = left; col <= right; col++)
            {
                // Distance is measured to the pixel's centre in pixel units; centreY indexes rows,
                // so here bottom is the lower row index, the top of the image.
                float dx = col + 0.5f - centreX, dz = row + 0.5f - centreY;
                if (dx * dx + dz * dz <= radius2)
                    Write(pixels, (row * resolution + col) * Stride, colour);
            }
        }
    }

    /// <summary>
    /// Later writes overwrite, so water always covers the land or sea colour beneath it.
    /// </summary>
    private static void Write(byte[] pixels, int offset, (float R, float G, float B) colour)
    {
        pixels[offset] = ToByte(colour.R);
        pixels[offset + 1] = ToByte(colour.G);
        pixels[offset + 2] = ToByte(colour.B);
    }

    private static byte ToByte(float value)
    {
        // Round after scaling rather than truncate.
        return (byte)Math.Clamp((int)(value * 255f + 0.5f), 0, 255);
    }
}
