/*
 * Turns a snapshot of crowns into an RGBA8 canopy map and installs it as a global shader texture.
 * Rasterise multiplies each crown's soft disc into a per-texel open fraction while summing conifer
 * and total weights. It then turns open into cover and blurs that cover at two radii. Near cover,
 * wide cover and conifer share become red, green and blue, each faded towards the border.
 * Rasterise returns scratch.Pixels itself, not a copy. Upload runs on the main thread and keeps
 * those pixels as the held map.
 */
namespace Zalteno.Core.World.Foliage;

using System;
using Godot;

public sealed partial class CanopyField
{
    /// <summary>
    /// Splats the crowns into a cover layer and a conifer layer and blurs the
    /// cover at two scales, off the main thread, into caller-owned scratch.
    /// </summary>
    private static byte[] Rasterise(Vector2 origin, Vector4[] crowns, Scratch scratch)
    {
        float[] open = scratch.Open;
        // Open starts at 1 so the per-disc multiplications compose; the weights are cleared
        // because the scratch arrays carry the previous bake.
        Array.Fill(open, 1f);
        float[] coniferWeight = scratch.ConiferWeight;
        Array.Clear(coniferWeight);
        float[] totalWeight = scratch.TotalWeight;
        Array.Clear(totalWeight);

        // Overlaps multiply: every disc leaves its own open fraction of what
        // the discs before it left.
        foreach (Vector4 crown in crowns)
        {
            float cx = (crown.X - origin.X) / Texel;
            float cy = (crown.Y - origin.Y) / Texel;
            float radius = crown.Z / Texel;
            float conifer = crown.W;
            // Inside the core, alpha is the full CrownOpacity; beyond it, alpha falls off by
            // smoothstep. For radius 10 the core is 5.5, and at dist 7.75 t is 0.5, giving alpha
            // 0.375.
            float core = radius * 0.55f;
            // The bounds are clamped to the map, so a crown near or past the edge only touches its
            // overlapping texels.
            int x0 = Math.Max(0, (int)MathF.Floor(cx - radius));
            int x1 = Math.Min(Size - 1, (int)MathF.Ceiling(cx + radius));
            int y0 = Math.Max(0, (int)MathF.Floor(cy - radius));
            int y1 = Math.Min(Size - 1, (int)MathF.Ceiling(cy + radius));
            for (int y = y0; y <= y1; y++)
            {
                int row = y * Size;
                for (int x = x0; x <= x1; x++)
                {
                    // Distances are measured from texel centres.
                    float dx = x + 0.5f - cx;
                    float dy = y + 0.5f - cy;
                    float dist = MathF.Sqrt(dx * dx + dy * dy);
                    if (dist >= radius) continue;
                    float t = Math.Clamp((radius - dist) / Math.Max(radius - core, 0.001f), 0f, 1f);
                    float alpha = CrownOpacity * t * t * (3f - 2f * t);
                    int i = row + x;
                    // Two full-strength centres on one texel leave 0.25 × 0.25 = 0.0625 open, that
                    // is 0.9375 cover.
                    open[i] *= 1f - alpha;
                    coniferWeight[i] += alpha * conifer;
                    totalWeight[i] += alpha;
                }
            }
        }

        float[] cover = scratch.Cover;
        for (int i = 0; i < cover.Length; i++)
            cover[i] = 1f - open[i];

        // Two scales: a tight read and a wide one.
        float[] near = BoxBlur(BoxBlur(cover, 1, scratch.Tmp, scratch.Mid), 1, scratch.Tmp, scratch.Near);
        float[] wide = BoxBlur(BoxBlur(cover, 6, scratch.Tmp, scratch.Mid), 6, scratch.Tmp, scratch.Deep);

        var px = scratch.Pixels;
        for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
            {
                // Edge is the distance to the nearest border over EdgeFade; x = 8 gives 0.25, and
                // 32 or more gives 1.
                float edge = Math.Clamp(Math.Min(Math.Min(x, y), Math.Min(Size - 1 - x, Size - 1 - y)) / (float)EdgeFade, 0, 1);
                int i = y * Size + x;
                float share = ConiferShare(coniferWeight[i], totalWeight[i]);
                px[i * 4] = (byte)Math.Clamp((int)MathF.Round(near[i] * edge * 255), 0, 255);
                px[i * 4 + 1] = (byte)Math.Clamp((int)MathF.Round(wide[i] * edge * 255), 0, 255);
                px[i * 4 + 2] = (byte)Math.Clamp((int)MathF.Round(share * edge * 255), 0, 255);
                px[i * 4 + 3] = 255;
            }
        return px;
    }

    /// <summary>
    /// Separable box blur: horizontal into tmp, then vertical into dst.
    /// </summary>
    private static float[] BoxBlur(float[] src, int radius, float[] tmp, float[] dst)
    {
        // Out-of-range taps are skipped but the divisor stays the full width, so texels beyond the
        // map count as zero.
        float scale = 1f / (radius * 2 + 1);

        for (int y = 0; y < Size; y++)
        {
            int row = y * Size;
            for (int x = 0; x < Size; x++)
            {
                float sum = 0;
                for (int dx = -radius; dx <= radius; dx++)
                {
                    int xx = x + dx;
                    if (xx >= 0 && xx < Size) sum += src[row + xx];
                }
                tmp[row + x] = sum * scale;
            }
        }

        for (int x = 0; x < Size; x++)
            for (int y = 0; y < Size; y++)
            {
                float sum = 0;
                for (int dy = -radius; dy <= radius; dy++)
                {
                    int yy = y + dy;
                    if (yy >= 0 && yy < Size) sum += tmp[yy * Size + x];
                }
                dst[y * Size + x] = sum * scale;
            }
        return dst;
    }

    /// <summary>
    /// Hands a finished bake to the shaders and keeps it as the held map.
    /// </summary>
    private void Upload(Bake bake)
    {
        var image = Image.CreateFromData(Size, Size, false, Image.Format.Rgba8, bake.Pixels);

        // The texture is created and bound once; later bakes update it in place.
        if (_texture is null)
        {
            _texture = ImageTexture.CreateFromImage(image);
            RenderingServer.GlobalShaderParameterSet(ParamMap, _texture);
        }
        else
        {
            _texture.Update(image);
        }

        RenderingServer.GlobalShaderParameterSet(ParamRect,
            new Vector4(bake.Origin.X, bake.Origin.Y, Size * Texel, Size * Texel));
        RenderingServer.GlobalShaderParameterSet(ParamReady, 1f);

        // UpdateViewerCover samples these pixels at the camera.
        _live = bake.Pixels;
        _liveOrigin = bake.Origin;
    }
}
