using Godot;
using System;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// The painted grass-straw sprite: a 256x256 RGBA8 image with mipmaps, drawn
/// procedurally from seven straws laid out across the card.
///
/// Each pixel belongs to the nearest straw by signed distance. The channels hold:
/// R = that straw's shade, G = the height fraction along the straw, B = the
/// position across the straw (0 at its centre line, 1 at its edge), and
/// alpha = coverage anti-aliased from the distance to the straw's outline.
///
/// The layout is seeded, so every build produces the same image. The texture is
/// built on first access and cached until Reload drops it.
/// </summary>
public static class GrassStrawTexture
{
    private const int Size = 256;
    public const int StrawCount = 7;
    private const float CardWidth = 0.3f;
    private const float CardHeight = 0.34f;

    private static ImageTexture _texture;

    public static ImageTexture Texture =>
        _texture ??= Build();

    /// <summary>Drops the cached texture so the next access rebuilds it.</summary>
    public static void Reload() => _texture = null;

    private readonly record struct Straw(float X, float Height, float HalfWidth, float Lean, float Shade);

    private static Straw[] Layout()
    {
        // The fixed seed gives the same layout on every build, and the values depend on the order
        // of the rng draws below, so adding or moving a draw changes every later straw.
        var rng = new Random(22435);
        var straws = new Straw[StrawCount];
        for (var i = 0; i < StrawCount; i++)
        {
            // The straws spread evenly over 0.17..0.83 of the card with ±0.02 jitter: i = 0 sits
            // near 0.217 and i = 6 near 0.783.
            var x = 0.17f + 0.66f * ((i + 0.5f) / StrawCount) + ((float)rng.NextDouble() - 0.5f) * 0.04f;
            // This is 1 at the card centre and falls to about 0.6 at x = 0.17.
            var fore = 1.0f - MathF.Abs(x - 0.5f) * 1.2f;
            var shade = Math.Clamp(Mathf.Lerp(0.55f, 1.0f, fore)
                + ((float)rng.NextDouble() - 0.5f) * 0.25f, 0.5f, 1.0f);
            // The lean takes the sign of the side of the centre, so the outer straws bend outward.
            var lean = (x - 0.5f) * 0.22f + ((float)rng.NextDouble() - 0.5f) * 0.1f;
            var height = Mathf.Lerp(0.062f, 0.082f, (float)rng.NextDouble());
            var reach = Mathf.Lerp(0.78f, 1.0f, (float)rng.NextDouble());
            straws[i] = new Straw(x, i == 3 ? 1.0f : shade, height, lean, reach);
        }
        return straws;
    }

    /// <summary>
    /// The centre line bends quadratically with v, so the base at v = 0 stays at X.
    /// </summary>
    private static float Centre(in Straw s, float v) =>
        s.X + s.Lean * v * v;

    /// <summary>
    /// The width tapers to zero at v = Height and stays zero above it.
    /// </summary>
    private static float HalfWidth(in Straw s, float v) =>
        s.HalfWidth * MathF.Pow(MathF.Max(1.0f - v / s.Height, 0.0f), 0.55f);

    /// <summary>
    /// Negative inside the outline, positive outside. Above the tip it is the straight distance to
    /// the tip point, in card units.
    /// </summary>
    private static float Distance(in Straw s, float u, float v)
    {
        if (v <= s.Height)
            return (MathF.Abs(u - Centre(s, v)) - HalfWidth(s, v)) * CardWidth;
        var du = (u - Centre(s, s.Height)) * CardWidth;
        var dv = (v - s.Height) * CardHeight;
        return MathF.Sqrt(du * du + dv * dv);
    }

    private static ImageTexture Build()
    {
        var straws = Layout();
        var image = Image.CreateEmpty(Size, Size, true, Image.Format.Rgba8);
        for (var py = 0; py < Size; py++)
        {
            // Rows are flipped so that v = 1 is the top row; both axes sample pixel centres.
            var v = 1.0f - (py + 0.5f) / Size;
            for (var px = 0; px < Size; px++)
            {
                var u = (px + 0.5f) / Size;
                var best = 0;
                var bestDistance = float.MaxValue;
                for (var i = 0; i < straws.Length; i++)
                {
                    var d = Distance(straws[i], u, v);
                    // A strict comparison keeps the lower index on ties.
                    if (d < bestDistance) { bestDistance = d; best = i; }
                }
                var s = straws[best];
                var t = Math.Clamp(v / s.Height, 0.0f, 1.0f);
                // The 0.004 floor keeps the division below finite at the tip, where the width
                // reaches zero.
                var halfWidth = MathF.Max(HalfWidth(s, MathF.Min(v, s.Height)), 0.004f);
                var across = Math.Clamp(MathF.Abs(u - Centre(s, MathF.Min(v, s.Height))) / halfWidth,
                                        0.0f, 1.0f);
                // Alpha is 0.5 on the outline and ramps to 1 or 0 within half of 0.3/256 ≈ 0.00117
                // on either side.
                var alpha = Math.Clamp(0.5f - bestDistance / (0.3f / Size), 0.0f, 1.0f);
                image.SetPixel(px, py, new Color(s.Shade, t, across, alpha));
            }
        }
        // Mipmaps are built only after every pixel is written.
        image.GenerateMipmaps();
        return ImageTexture.CreateFromImage(image);
    }
}
