/*
 * Builds a 256×256 single-channel foam mask once and caches it. Each texel blends three octaves of
 * value noise with two Voronoi wall layers and an inverted nearest-point distance layer. Every
 * layer wraps its cell indices modulo its cell count, so the texture tiles seamlessly. The values
 * are then rank-remapped to bytes, uploaded as an L8 image with mipmaps, and returned on every
 * later call.
 */
using System;
using Godot;

namespace Zalteno.Core.World.Water;

/// <summary>
/// Foam mask for the water surface: Voronoi CELL WALLS plus value noise,
/// rank-remapped so the texels spread evenly over 0..255. 256^2 L8,
/// built once on first use and cached.
/// </summary>
public static class FoamTexture
{
    public const int Size = 256;

    private static ImageTexture _cached = null!;

    public static ImageTexture Get()
    {
        // Only the first call computes the field; later calls return the same texture object.
        if (_cached != null)
            return _cached;
        var field = new float[Size * Size];
        for (int y = 0; y < Size; y++)
        {
            for (int x = 0; x < Size; x++)
            {
                // Samples sit at texel centres, so x = 0 gives u = 1/512 and x = 255 gives u =
                // 511/512.
                float u = (x + 0.5f) / Size;
                float v = (y + 0.5f) / Size;
                float foamFine   = Walls(u, v, cells: 9, salt: 81u, width: 0.22f);
                float foamMedium = Walls(u, v, cells: 23, salt: 163u, width: 0.26f);
                float foamBroad   = 1f - Cells(u, v, cells: 53, salt: 119u);
                float noize = Noise(u, v, 4,  19) * 0.50f
                            + Noise(u, v, 8,  41) * 0.30f
                            + Noise(u, v, 16, 59) * 0.20f;
                // The noise weights sum to 1 and the layer weights sum to 1, and each layer lies
                // in 0..1, so the blended value also stays in 0..1.
                field[y * Size + x] = noize * 0.50f + foamFine * 0.22f + foamMedium * 0.18f + foamBroad * 0.10f;
            }
        }

        // Rank-remap: spread the values evenly over 0..255.
        var order = new int[field.Length];
        for (int i = 0; i < order.Length; i++)
            order[i] = i;
        // Sorting a clone with order as the item array leaves field untouched and leaves
        // order[rank] holding the texel index of the rank-th smallest value.
        Array.Sort((float[])field.Clone(), order);
        var bytes = new byte[field.Length];
        for (int rank = 0; rank < order.Length; rank++)
            bytes[order[rank]] = (byte)(rank * 255 / (order.Length - 1));

        var image = Image.CreateFromData(Size, Size, false, Image.Format.L8, bytes);
        image.GenerateMipmaps(false);
        return _cached = ImageTexture.CreateFromImage(image);
    }

    /// <summary>Periodic corner-hashed value noise, smoothly interpolated.</summary>
    private static float Noise(float u, float v, int cells, uint salt)
    {
        // Integer-hashed value noise per corner, smoothstep-interpolated.
        float Corner(int x, int y)
        {
            // The double modulo wraps negative indices too, so x = -1 with cells = 4 becomes 3.
            x = (x % cells + cells) % cells;
            y = (y % cells + cells) % cells;
            return (Hash((uint)x, (uint)y, salt) & 0xffffu) / 65535f;
        }
        float gx = u * cells, gy = v * cells;
        int x0 = (int)MathF.Floor(gx), y0 = (int)MathF.Floor(gy);
        float fx = gx - x0, fy = gy - y0;
        fx = fx * fx * (3f - 2f * fx);   // smoothstep — C1 across cells
        fy = fy * fy * (3f - 2f * fy);
        float a = Mathf.Lerp(Corner(x0, y0), Corner(x0 + 1, y0), fx);
        float b = Mathf.Lerp(Corner(x0, y0 + 1), Corner(x0 + 1, y0 + 1), fx);
        return Mathf.Lerp(a, b, fy);
    }

    private static float Walls(float u, float v, int cells, uint salt, float width)
    {
        Distances(u, v, cells, salt, out float f1, out float f2);
        // f2 - f1 approaches 0 on the boundary between two feature points, so the result is 1 on a
        // wall and fades to 0 once the gap reaches width cell units.
        float t = Mathf.Clamp((f2 - f1) / width, 0f, 1f);
        return 1f - t * t * (3f - 2f * t);
    }

    private static float Cells(float u, float v, int cells, uint salt)
    {
        Distances(u, v, cells, salt, out float f1, out _);
        return Mathf.Clamp(f1 * 1.4f, 0f, 1f);
    }

    private static void Distances(float u, float v, int cells, uint salt, out float f1, out float f2)
    {
        float gx = u * cells, gy = v * cells;
        int cx = (int)MathF.Floor(gx), cy = (int)MathF.Floor(gy);
        f1 = f2 = float.MaxValue;
        // Each grid cell holds one feature point, so searching the 3×3 neighbourhood finds the
        // nearest (f1) and second-nearest (f2) points.
        for (int oy = -1; oy <= 1; oy++)
        {
            for (int ox = -1; ox <= 1; ox++)
            {
                int nx = cx + ox, ny = cy + oy;
                int wx = (nx % cells + cells) % cells, wy = (ny % cells + cells) % cells;
                uint h = Hash((uint)wx, (uint)wy, salt);
                // The low 16 bits jitter the point's X within its cell and the high 16 bits jitter
                // its Y.
                float px = nx + (h & 0xffffu) / 65535f;
                float py = ny + (h >> 16) / 65535f;
                float d = MathF.Sqrt((px - gx) * (px - gx) + (py - gy) * (py - gy));
                if (d < f1)
                {
                    f2 = f1;
                    f1 = d;
                }
                else if (d < f2)
                {
                    f2 = d;
                }
            }
        }
    }

    private static uint Hash(uint x, uint y, uint salt)
    {
        uint h = x * 2376512323u ^ y * 3625334849u ^ salt * 3407524639u;
        h = (h ^ (h >> 15)) * 739982445u;
        h = (h ^ (h >> 12)) * 695872825u;
        return h ^ (h >> 15);
    }
}
