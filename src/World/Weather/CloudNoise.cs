using System;
using System.Threading.Tasks;

namespace Zalteno.Core.World.Weather;

/// <summary>
/// The tileable 3D noise volumes a volumetric cloud march samples, built once on the CPU:
///   - SHAPE, 128³: billowy gradient noise dilated by inverted Worley cells (Perlin-Worley),
///     the body of the cloud,
///   - DETAIL, 64³: inverted Worley octaves that erode its edges.
/// Both wrap on every axis, so the march can leave one face and re-enter the opposite one
/// without a seam. Both go through a cumulative distribution: each voxel's byte is its rank,
/// so the histogram is flat and a threshold at byte (1 - cover) * 255 keeps that fraction
/// of the volume.
/// </summary>
public static class CloudNoise
{
    public const int ShapeSize = 128;
    public const int DetailSize = 64;

    /// <summary>The offset of voxel (x, y, z) in a volume of <paramref name="size"/>³, x fastest.</summary>
    public static int Index(int x, int y, int z, int size) => (z * size + y) * size + x;

    /// <summary>The 128³ shape volume for <paramref name="seed"/>; the same seed gives the same bytes.</summary>
    public static byte[] BuildShape(int seed)
    {
        uint salt = (uint)seed * 2654435761u;
        return Build(ShapeSize, (u, v, w) =>
        {
            float perlin = 0.5f + 0.5f * (Gradient(u, v, w, 4, salt + 11) * 0.5f
                + Gradient(u, v, w, 8, salt + 23) * 0.3f + Gradient(u, v, w, 16, salt + 37) * 0.2f);
            perlin = Math.Clamp(perlin, 0f, 1f);
            float cells = Cells(u, v, w, 4, 8, 16, salt + 53);
            // The cells lift the noise where they are dense and leave it where they are thin.
            return cells + perlin * (1f - cells);
        });
    }

    /// <summary>The 64³ detail volume for <paramref name="seed"/>; the same seed gives the same bytes.</summary>
    public static byte[] BuildDetail(int seed)
    {
        uint salt = (uint)seed * 2654435761u;
        return Build(DetailSize, (u, v, w) => Cells(u, v, w, 4, 8, 16, salt + 71));
    }

    /// <summary>
    /// Samples the field at every voxel (u, v, w in 0..1 of the tile) and ranks the result into
    /// bytes, so each byte level holds an equal share of the volume.
    /// </summary>
    private static byte[] Build(int size, Func<float, float, float, float> field)
    {
        int n = size * size * size;
        var values = new float[n];
        // Every voxel depends only on its own position, so the slices may run in any order and
        // the volume still comes out the same.
        Parallel.For(0, size, z =>
        {
            float w = (z + 0.5f) / size;
            for (int y = 0; y < size; y++)
            {
                float v = (y + 0.5f) / size;
                for (int x = 0; x < size; x++)
                {
                    values[Index(x, y, z, size)] = field((x + 0.5f) / size, v, w);
                }
            }
        });

        var ranked = new int[n];
        for (int i = 0; i < n; i++)
        {
            ranked[i] = i;
        }

        // Sorting is deterministic for the same input, so equal values keep the same ranks on
        // every build.
        Array.Sort(values, ranked);

        var bytes = new byte[n];
        for (int rank = 0; rank < n; rank++)
        {
            bytes[ranked[rank]] = (byte)((long)rank * 256 / n);
        }

        return bytes;
    }

    /// <summary>
    /// Three octaves of inverted tileable Worley noise, 0..1: 1 at the feature points, falling
    /// away towards the cell borders.
    /// </summary>
    private static float Cells(float u, float v, float w, int a, int b, int c, uint salt)
    {
        float f = Nearest(u, v, w, a, salt) * 0.625f + Nearest(u, v, w, b, salt + 1)
            * 0.25f + Nearest(u, v, w, c, salt + 2) * 0.125f;
        return 1f - f;
    }

    /// <summary>
    /// Distance to the nearest feature point of a tileable Worley pattern with
    /// <paramref name="period"/> cells per side, in cell units and clamped to 0..1: one hashed
    /// point per cell, searched over the surrounding 3x3x3 cells.
    /// </summary>
    private static float Nearest(float u, float v, float w, int period, uint salt)
    {
        float x = u * period, y = v * period, z = w * period;
        int cx = (int)MathF.Floor(x), cy = (int)MathF.Floor(y), cz = (int)MathF.Floor(z);
        float best = float.MaxValue;
        for (int oz = -1; oz <= 1; oz++)
        {
            for (int oy = -1; oy <= 1; oy++)
            {
                for (int ox = -1; ox <= 1; ox++)
                {
                    int px = cx + ox, py = cy + oy, pz = cz + oz;
                    // Cell indices wrap at the period, so cells across the tile edge reuse the
                    // points of the opposite side.
                    uint h = Hash(Wrap(px, period), Wrap(py, period), Wrap(pz, period), salt);
                    float dx = px + (h & 0x3FF) / 1023f - x;
                    float dy = py + ((h >> 10) & 0x3FF) / 1023f - y;
                    float dz = pz + ((h >> 20) & 0x3FF) / 1023f - z;
                    best = MathF.Min(best, dx * dx + dy * dy + dz * dz);
                }
            }
        }

        return MathF.Min(MathF.Sqrt(best), 1f);
    }

    /// <summary>
    /// Tileable gradient noise, about -1..1, with <paramref name="period"/> lattice cells per
    /// side and quintic fades, so no creases show along the cell borders.
    /// </summary>
    private static float Gradient(float u, float v, float w, int period, uint salt)
    {
        float x = u * period, y = v * period, z = w * period;
        int ix = (int)MathF.Floor(x), iy = (int)MathF.Floor(y), iz = (int)MathF.Floor(z);
        float fx = x - ix, fy = y - iy, fz = z - iz;

        float Corner(int cx, int cy, int cz) =>
            Dot(Hash(Wrap(ix + cx, period), Wrap(iy + cy, period), Wrap(iz + cz, period), salt),
                fx - cx, fy - cy, fz - cz);

        float tx = Fade(fx), ty = Fade(fy), tz = Fade(fz);
        float x00 = Lerp(Corner(0, 0, 0), Corner(1, 0, 0), tx);
        float x10 = Lerp(Corner(0, 1, 0), Corner(1, 1, 0), tx);
        float x01 = Lerp(Corner(0, 0, 1), Corner(1, 0, 1), tx);
        float x11 = Lerp(Corner(0, 1, 1), Corner(1, 1, 1), tx);
        return Lerp(Lerp(x00, x10, ty), Lerp(x01, x11, ty), tz);
    }

    /// <summary>The offset dotted with one of the twelve cube-edge gradients the hash picks.</summary>
    private static float Dot(uint hash, float x, float y, float z) => (hash % 12) switch
    {
        0 => x + y, 1 => -x + y, 2 => x - y, 3 => -x - y,
        4 => x + z, 5 => -x + z, 6 => x - z, 7 => -x - z,
        8 => y + z, 9 => -y + z, 10 => y - z, _ => -y - z,
    };

    private static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;

    /// <summary>Wraps negative indices as well as overflowing ones (-1 with 4 cells gives 3).</summary>
    private static uint Wrap(int i, int period) => (uint)(((i % period) + period) % period);

    private static uint Hash(uint x, uint y, uint z, uint salt)
    {
        // An unchecked integer mix; the multiplications wrap modulo 2^32.
        uint m = x * 2376512323u ^ y * 3625334849u ^ z * 2654435769u ^ salt * 3407524639u;
        m = (m ^ (m >> 15)) * 739982445u;
        m = (m ^ (m >> 12)) * 695872825u;
        return m ^ (m >> 15);
    }
}
