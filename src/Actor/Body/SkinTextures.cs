/*
 * Bakes one tileable skin texture set (albedo, normal, roughness) on the CPU the first time Get is
 * called, and hands out StandardMaterial3D instances that share it, cached by opaque base color.
 * Apply walks a node tree and finds mesh surfaces whose material name starts with "Skin". It
 * overrides each with the cached material tinted by the original albedo color, or by the default
 * color. BuildSkinSet runs in two passes, because the normal map needs the finished roughness
 * field of neighboring texels.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.Actor.Body;

public static class SkinTextures
{
    public const string SkinMaterial = "Skin";
    public const int TextureSize = 256;
    /// <summary>UV repeat of the grain triple — one diffuse, one normal, one roughness for every skin surface.</summary>
    public const float UvTile = 14f;
    public const float BaseRoughness = 0.62f;
    public const float Specular = 0.38f;
    public const float NormalScale = 0.28f;
    public const float SubsurfStrength = 0.3f;

    public static readonly Color DefaultSkinColor = Color.FromHtml("e8c3a6");

    public readonly record struct SkinSet(Texture2D Albedo, Texture2D Normal, Texture2D Roughness);

    private static SkinSet? _shared;

    /// <summary>
    /// The bake runs once per process; every later call returns the same three textures.
    /// </summary>
    public static SkinSet Get() => _shared ??= BuildSkinSet();

    private static readonly Dictionary<Color, StandardMaterial3D> Cache = new();

    public static StandardMaterial3D MaterialFor(Color baseColor)
    {
        // Alpha is forced to 1, so colors that differ only in alpha share one material; for
        // example (0.9, 0.7, 0.6, 0.5) maps to the same entry as alpha 1.
        var key = new Color(baseColor.R, baseColor.G, baseColor.B, 1f);
        if (!Cache.TryGetValue(key, out var mat))
        {
            var set = Get();
            mat = new StandardMaterial3D
            {
                ResourceName = SkinMaterial,
                AlbedoColor = key,
                AlbedoTexture = set.Albedo,
                NormalEnabled = true,
                NormalTexture = set.Normal,
                NormalScale = NormalScale,
                Roughness = BaseRoughness,
                RoughnessTexture = set.Roughness,
                RoughnessTextureChannel = BaseMaterial3D.TextureChannel.Grayscale,
                Metallic = 0f,
                MetallicSpecular = Specular,
                SubsurfScatterEnabled = true,
                SubsurfScatterSkinMode = true,
                SubsurfScatterStrength = SubsurfStrength,
                Uv1Scale = new Vector3(UvTile, UvTile, 1f),
                TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic,
            };
            // Entries are never evicted, so there is one material per distinct opaque color for
            // the process lifetime.
            Cache[key] = mat;
        }
        return mat;
    }

    public static int Apply(Node model)
    {
        int applied = 0;
        foreach (var mi in BodyMeshes(model))
        {
            for (int s = 0; s < mi.Mesh.GetSurfaceCount(); s++)
            {
                var src = mi.Mesh.SurfaceGetMaterial(s);
                // A null or unnamed material becomes an empty string and is skipped. The prefix
                // match also accepts names like "Skin_Face". The mesh's own surface material is
                // read, not the override, so a second Apply still finds the same surfaces.
                if (!(src?.ResourceName ?? string.Empty).StartsWith(SkinMaterial, StringComparison.Ordinal))
                    continue;
                // A non-BaseMaterial3D, such as a ShaderMaterial, has no readable albedo, so it
                // gets the default color.
                var baseCol = src is BaseMaterial3D bm ? bm.AlbedoColor : DefaultSkinColor;
                mi.SetSurfaceOverrideMaterial(s, MaterialFor(baseCol));
                applied++;
            }
        }
        return applied;
    }

    private static IEnumerable<MeshInstance3D> BodyMeshes(Node node)
    {
        // Traversal is depth-first pre-order and includes the root node itself.
        if (node is MeshInstance3D mi && mi.Mesh is not null)
            yield return mi;
        foreach (Node child in node.GetChildren(includeInternal: false))
            foreach (var m in BodyMeshes(child))
                yield return m;
    }

    // ---------------------------------------------------------------
    // CPU baking (pure .NET, no Image encoding needed)
    // ---------------------------------------------------------------

    private static SkinSet BuildSkinSet()
    {
        // The first pass keeps the pore, vascular and roughness fields whole, because the second
        // pass reads neighboring roughness texels and the pore and vascular values again.
        var roughness = new float[TextureSize * TextureSize];
        var poreF = new float[TextureSize * TextureSize];
        var vascF = new float[TextureSize * TextureSize];

        for (int yi = 0; yi < TextureSize; yi++)
        {
            float fy = yi / (float)TextureSize;
            for (int xi = 0; xi < TextureSize; xi++)
            {
                float fx = xi / (float)TextureSize;

                // The coordinates are scaled by the same number as the period, so the cell lattice
                // wraps exactly at the texture edge and the tile repeats without a seam. Every
                // noise call here follows this rule.
                var (f1, f2) = PeriodicWorley(fx * 16f, fy * 16f, 16, 19);
                // Passing edge0 > edge1 inverts the curve. f1 = 0 gives 1, f1 >= 0.24 gives 0, and
                // f1 = 0.12 gives 0.5, which squaring turns into 0.25.
                float pore = Smoothstep(0.24f, 0f, f1);
                pore *= pore;
                // f2 − f1 is small along the borders between cells, so vasc draws thin lines on
                // cell edges.
                float vasc = Smoothstep(0.14f, 0f, f2 - f1);

                // The octave weights sum to 1, so low stays within [0, 1].
                float low = PeriodicValueNoise(fx * 4f, fy * 4f, 4, 101) * 0.55f
                          + PeriodicValueNoise(fx * 8f, fy * 8f, 8, 211) * 0.30f
                          + PeriodicValueNoise(fx * 16f, fy * 16f, 16, 307) * 0.15f;
                float jitter = (Hash(xi, yi, 409) - 0.5f) * 0.06f;

                int idx = yi * TextureSize + xi;
                poreF[idx] = pore;
                vascF[idx] = vasc;
                // With low = 0.5, pore = 0, vasc = 0 and jitter = 0, this gives exactly
                // BaseRoughness, 0.62.
                float r = BaseRoughness + (low - 0.5f) * 0.24f - pore * 0.34f - vasc * 0.12f + jitter;
                roughness[idx] = Math.Clamp(r, 0f, 1f);
            }
        }

        var albedo = new byte[TextureSize * TextureSize * 3];
        var normal = new byte[TextureSize * TextureSize * 3];
        var rough = new byte[TextureSize * TextureSize * 3];

        for (int yi = 0; yi < TextureSize; yi++)
        {
            // Neighbor indices wrap around, so edge texels take their gradient from the opposite
            // side and the tile stays seamless.
            int ym = (yi - 1 + TextureSize) % TextureSize;
            int yp = (yi + 1) % TextureSize;
            float fy = yi / (float)TextureSize;
            for (int xi = 0; xi < TextureSize; xi++)
            {
                int xm = (xi - 1 + TextureSize) % TextureSize;
                int xp = (xi + 1) % TextureSize;
                float fx = xi / (float)TextureSize;
                int idx = yi * TextureSize + xi;
                int p3 = idx * 3;

                float w1 = PeriodicValueNoise(fx * 2f, fy * 2f, 2, 503) * 0.65f
                         + PeriodicValueNoise(fx * 5f, fy * 5f, 5, 607) * 0.35f - 0.5f;
                float w2 = PeriodicValueNoise(fx * 3f, fy * 3f, 3, 709) * 0.6f
                         + PeriodicValueNoise(fx * 7f, fy * 7f, 7, 811) * 0.4f - 0.5f;
                float jitter = (PeriodicValueNoise(fx * 16f, fy * 16f, 16, 919) - 0.5f) * 0.03f;
                float mottle = PeriodicValueNoise(fx * 12f, fy * 12f, 12, 1031);
                float blotch = Smoothstep(0.76f, 0.94f, mottle) * 0.08f;
                float grain = poreF[idx] * 0.045f + vascF[idx] * 0.022f;

                // These are linear multipliers that the material multiplies by AlbedoColor. The
                // clamp floors keep the darkest texel at 72/70/68 percent of the tint per channel.
                float rMul = 0.96f + w1 * 0.055f - w2 * 0.035f + jitter - blotch * 0.65f - grain;
                float gMul = 0.95f - w1 * 0.03f - w2 * 0.05f + jitter - blotch - grain;
                float bMul = 0.94f - w1 * 0.045f - w2 * 0.065f + jitter - blotch * 1.2f - grain;
                albedo[p3 + 0] = ToSrgbByte(Math.Clamp(rMul, 0.72f, 1f));
                albedo[p3 + 1] = ToSrgbByte(Math.Clamp(gMul, 0.70f, 1f));
                albedo[p3 + 2] = ToSrgbByte(Math.Clamp(bMul, 0.68f, 1f));

                // A central difference on roughness, treated as a height field, gives the slope.
                // The normal is the normalized (−gx, −gy, 1); a flat spot with gx = gy = 0 packs
                // to (128, 128, 255).
                float gradX = (roughness[yi * TextureSize + xp] - roughness[yi * TextureSize + xm]) * 2.6f;
                float gradY = (roughness[yp * TextureSize + xi] - roughness[ym * TextureSize + xi]) * 2.6f;
                float invLen = 1f / MathF.Sqrt(gradX * gradX + gradY * gradY + 1f);
                float nx = -gradX * invLen;
                float ny = -gradY * invLen;
                float nz = invLen;
                normal[p3 + 0] = PackNormal(nx);
                normal[p3 + 1] = PackNormal(ny);
                normal[p3 + 2] = PackNormal(nz);

                float ao = PeriodicValueNoise(fx * 4f, fy * 4f, 4, 1151) - 0.5f;
                // The material samples this through the Grayscale channel, so the same byte is
                // written to all three channels.
                float rv = Math.Clamp(0.86f + ao * 0.14f + poreF[idx] * 0.12f + vascF[idx] * 0.06f, 0.72f, 1f);
                byte rb = PackLinear(rv);
                rough[p3 + 0] = rb;
                rough[p3 + 1] = rb;
                rough[p3 + 2] = rb;
            }
        }

        // The mipmaps are generated here for the material's LinearWithMipmapsAnisotropic filter.
        var albedoImage = Image.CreateFromData(TextureSize, TextureSize, false, Image.Format.Rgb8, albedo);
        albedoImage.GenerateMipmaps();
        var normalImage = Image.CreateFromData(TextureSize, TextureSize, false, Image.Format.Rgb8, normal);
        normalImage.GenerateMipmaps();
        var roughImage = Image.CreateFromData(TextureSize, TextureSize, false, Image.Format.Rgb8, rough);
        roughImage.GenerateMipmaps();
        return new SkinSet(ImageTexture.CreateFromImage(albedoImage), ImageTexture.CreateFromImage(normalImage), ImageTexture.CreateFromImage(roughImage));
    }

    /// <summary>
    /// Cellular noise over the 3×3 neighboring cells returns the nearest (f1) and second-nearest
    /// (f2) feature-point distances. Cell ids wrap by period for hashing, but positions use the
    /// unwrapped offsets x0 and y0, so distances stay continuous across the wrap.
    /// </summary>
    private static (float f1, float f2) PeriodicWorley(float x, float y, int period, int seed)
    {
        int ix = (int)MathF.Floor(x);
        int iy = (int)MathF.Floor(y);
        float fx = x - ix;
        float fy = y - iy;
        float best = 1e6f, second = 1e6f;
        for (int y0 = -1; y0 <= 1; y0++)
            for (int x0 = -1; x0 <= 1; x0++)
            {
                int cx = Mod(ix + x0, period);
                int cy = Mod(iy + y0, period);
                // Feature points fall within [0.15, 0.85] of their cell, keeping them off the cell
                // borders.
                float px = x0 + 0.15f + Hash(cx, cy, seed) * 0.7f;
                float py = y0 + 0.15f + Hash(cx, cy, seed + 37) * 0.7f;
                float dx = px - fx, dy = py - fy;
                float d = MathF.Sqrt(dx * dx + dy * dy);
                if (d < best) { second = best; best = d; }
                else if (d < second) second = d;
            }
        return (best, second);
    }

    private static float PeriodicValueNoise(float x, float y, int period, int seed)
    {
        int ix = (int)MathF.Floor(x);
        int iy = (int)MathF.Floor(y);
        float fx = x - ix;
        float fy = y - iy;
        // The smoothstep fade gives zero slope at the lattice points, which hides the grid.
        float ux = fx * fx * (3f - 2f * fx);
        float uy = fy * fy * (3f - 2f * fy);
        int x0 = Mod(ix, period), x1 = Mod(ix + 1, period);
        int y0 = Mod(iy, period), y1 = Mod(iy + 1, period);
        float v00 = Hash(x0, y0, seed), v10 = Hash(x1, y0, seed);
        float v01 = Hash(x0, y1, seed), v11 = Hash(x1, y1, seed);
        float top = v00 + (v10 - v00) * ux;
        float bottom = v01 + (v11 - v01) * ux;
        return top + (bottom - top) * uy;
    }

    /// <summary>
    /// C# % keeps the sign of v; −1 % 16 is −1, and this corrects it to 15.
    /// </summary>
    private static int Mod(int v, int m)
    {
        int r = v % m;
        return r < 0 ? r + m : r;
    }

    private static float Smoothstep(float edge0, float edge1, float x)
    {
        // t is the clamped position of x between the edges; for example, t = 0.5 gives 0.5 * 0.5 *
        // 2 = 0.5.
        float t = Math.Clamp((x - edge0) / (edge1 - edge0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    private static float Hash(int x, int y, int seed)
    {
        unchecked
        {
            // The arithmetic wraps under unchecked. Only the low 16 bits are kept, so the result
            // lies in [0, 1] inclusive, with 0xFFFF giving exactly 1.
            uint h = (uint)(x * 374761393 + y * 668265263 + seed * 1442695041);
            h = (h ^ (h >> 13)) * 1274126177u;
            h = (h ^ (h >> 16)) & 0xFFFF;
            return h / 65535f;
        }
    }

    private static byte ToSrgbByte(float lin)
    {
        float c = Math.Clamp(lin, 0f, 1f);
        // This applies the sRGB encoding curve to a linear value; for example, 0.5 gives about
        // 0.735, which stores as 188.
        float srgb = c <= 0.0031308f ? c * 12.92f : 1.055f * MathF.Pow(c, 1f / 2.4f) - 0.055f;
        return (byte)Math.Clamp((int)MathF.Round(srgb * 255f), 0, 255);
    }

    /// <summary>
    /// Maps [−1, 1] to [0, 255]; 0 lands on 127.5, and MathF.Round's ties-to-even gives 128.
    /// </summary>
    private static byte PackNormal(float v) => (byte)Math.Clamp((int)MathF.Round((v * 0.5f + 0.5f) * 255f), 0, 255);

    /// <summary>
    /// No gamma is applied here, because roughness is data rather than color.
    /// </summary>
    private static byte PackLinear(float v) => (byte)Math.Clamp((int)MathF.Round(v * 255f), 0, 255);
}
