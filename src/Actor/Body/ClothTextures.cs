using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.Actor.Body;

public enum ClothFabric
{
    /// <summary>T-shirts, blouses, button-downs — smooth single weave, low contrast.</summary>
    PlainWeave,

    /// <summary>Sweaters, cardigans, knit caps, legwear — repeating brick of loops.</summary>
    Knit,

    /// <summary>Jeans, denim shorts, overalls — diagonal twill.</summary>
    Denim,

    /// <summary>Jackets, pants, “canvas” shoes — tighter, flatter twill.</summary>
    Canvas,

    /// <summary>Boots and shoes — grain, specular, no fabric weave.</summary>
    Leather,

    /// <summary>Hard shell — helmets and molle — CC0 paint micro + tonal roughness + normal.</summary>
    Shell,
}

/// <summary>
/// Cloth surface maps for worn clothing. Procedural fabrics derive their normal map from
/// the same height field as their albedo, so detail and relief agree in one direction.
///
/// CC0 scans (ambientCG *Fabric066* / *Canvas003*, *Leather006* / *Paint019*) supply
/// the micro-albedo where they are available; otherwise a procedural weave stands in.
/// </summary>
public static class ClothTextures
{
    /// <summary>Procedural tile — PlainWeave / Knit (tonal; see FabricSet.UvTile).</summary>
    private const int ProceduralSize = 128;

    /// <summary>Scan resolution cap — 256² keeps mips cheap.</summary>
    private const int LiftedScanSize = 256;

    /// <summary>
    /// Whatever Get builds first for a fabric, scan or fallback, is kept for the rest of the run,
    /// so a scan that turns up later is not picked up.
    /// </summary>
    private static readonly Dictionary<ClothFabric, FabricSet> Cache = new();

    public readonly record struct FabricSet(
        Texture2D Albedo,
        Texture2D Normal,
        Texture2D Roughness,
        float BaseRoughness,
        float Specular,
        float NormalScale,
        float UvTile);

    /// <summary>What a wearable is made of, or false if it isn't clothing worth texturing.</summary>
    public static bool TryFabricFor(string wear, out ClothFabric fabric)
    {
        // Ids match case-insensitively. Null, empty or unlisted ids report false and PlainWeave.
        if (!string.IsNullOrEmpty(wear) && WearMap.TryGetValue(wear, out fabric))
            return true;

        fabric = ClothFabric.PlainWeave;
        return false;
    }

    /// <summary>Fabric only — use <see cref="TryFabricFor"/> when empty slots must be skipped.</summary>
    public static ClothFabric FabricFor(string wear) =>
        TryFabricFor(wear, out var fabric) ? fabric : ClothFabric.PlainWeave;

    /// <summary>The albedo / normal / roughness set for a fabric, built once and cached.</summary>
    public static FabricSet Get(ClothFabric fabric)
    {
        if (Cache.TryGetValue(fabric, out var cached))
            return cached;

        // A scanned fabric falls back to a plain weave when its albedo or normal is missing or
        // unreadable. Each fallback keeps the fabric's roughness and specular, with a lower normal
        // scale and a larger tile.
        FabricSet set = fabric switch
        {
            ClothFabric.Denim =>
                FromScan("Fabric", baseRoughness: 0.86f, specular: 0.35f, normalScale: 0.65f, uvTile: 14f, strength: 1.25f)
                ?? BuildPlainWeave(0.86f, 0.35f, 0.5f, 18f),
            ClothFabric.Canvas =>
                FromScan("Canvas", baseRoughness: 0.88f, specular: 0.32f, normalScale: 0.55f, uvTile: 12f, strength: 1.0f)
                ?? BuildPlainWeave(0.88f, 0.32f, 0.48f, 16f),
            ClothFabric.Leather =>
                FromScan("Leather", baseRoughness: 0.52f, specular: 0.55f, normalScale: 0.6f, uvTile: 8f, strength: 1.0f)
                ?? BuildPlainWeave(0.52f, 0.55f, 0.35f, 12f),
            ClothFabric.Shell =>
                FromScan("Paint", baseRoughness: 0.48f, specular: 0.5f, normalScale: 0.25f, uvTile: 6f, strength: 0.65f)
                ?? BuildPlainWeave(0.48f, 0.5f, 0.2f, 10f),
            ClothFabric.Knit => BuildKnit(),
            _ => BuildPlainWeave(),
        };

        Cache[fabric] = set;
        return set;
    }

    public static void ApplyTo(StandardMaterial3D material, ClothFabric fabric, float grime)
    {
        var set = Get(fabric);
        material.AlbedoTexture = set.Albedo;
        material.NormalEnabled = true;
        material.NormalTexture = set.Normal;
        material.NormalScale = set.NormalScale;
        // Procedural sets carry no roughness map, so the material keeps whichever one it already
        // had.
        if (set.Roughness != null)
            material.RoughnessTexture = set.Roughness;

        // Grime is expected in 0..1 and is not clamped here. At full grime denim roughness goes
        // from 0.86 to 0.86 + (0.94 − 0.86) × 0.65 ≈ 0.91, and its specular goes from 0.35 to
        // 0.30.
        material.Roughness = Mathf.Lerp(set.BaseRoughness, 0.94f, grime * 0.65f);
        material.MetallicSpecular = Mathf.Lerp(set.Specular, 0.25f, grime * 0.5f);
        material.Uv1Scale = new Vector3(set.UvTile, set.UvTile, 1f);
        material.TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic;
    }

    // ------------------------------------------------------------------
    // CC0 scans — albedo detail + PBR maps.
    // ------------------------------------------------------------------

    private static FabricSet? FromScan(string set, float baseRoughness, float specular, float normalScale,
        float uvTile, float strength)
    {
        var albedo = SurfaceTextures.Load(set, "albedo");
        var normal = SurfaceTextures.Load(set, "normal");
        var roughness = SurfaceTextures.Load(set, "roughness");
        // A missing roughness map is allowed; a missing albedo or normal is not.
        if (albedo == null || normal == null)
            return null;

        var lifted = LiftDetailAlbedo(albedo, strength);
        if (lifted == null)
            return null;

        return new FabricSet(lifted, normal, roughness, baseRoughness, specular, normalScale, uvTile);
    }

    /// <summary>
    /// Put the scan through a tone window: each channel is lifted toward near-white and
    /// kept as detail, so the garment's own colours carry the value.
    /// </summary>
    private static Texture2D? LiftDetailAlbedo(Texture2D scan, float strength)
    {
        var img = scan.GetImage();
        if (img == null || img.IsEmpty())
            return null;

        // GetData, Resize and Convert need uncompressed pixels, so a scan that won't decompress is
        // given up.
        if (img.IsCompressed() && img.Decompress() != Error.Ok)
            return null;

        // Dropping mips leaves only the top level in GetData, which the w × h × 3 length check
        // below relies on.
        if (img.HasMipmaps())
            img.ClearMipmaps();

        // If either side is over the cap, the image becomes exactly 256×256, whatever its aspect.
        if (img.GetWidth() > LiftedScanSize || img.GetHeight() > LiftedScanSize)
            img.Resize(LiftedScanSize, LiftedScanSize, Image.Interpolation.Bilinear);

        // From here on each pixel is three bytes, which the loop's step of 3 relies on.
        if (img.GetFormat() != Image.Format.Rgb8)
            img.Convert(Image.Format.Rgb8);

        int w = img.GetWidth();
        int h = img.GetHeight();
        int need = w * h * 3;
        var data = img.GetData();
        if (data.Length < need)
            return null;

        // Extra bytes are cut so the loop only reads whole pixels.
        if (data.Length > need)
            data = data[..need];

        for (int i = 0; i < data.Length; i += 3)
        {
            float r = LiftChannel(data[i], strength);
            float g = LiftChannel(data[i + 1], strength);
            float b = LiftChannel(data[i + 2], strength);

            data[i] = ToSrgbByte(r);
            data[i + 1] = ToSrgbByte(g);
            data[i + 2] = ToSrgbByte(b);
        }

        var outImg = Image.CreateFromData(w, h, false, Image.Format.Rgb8, data);
        // Mips are rebuilt from the lifted pixels at the capped size.
        outImg.GenerateMipmaps();
        return ImageTexture.CreateFromImage(outImg);
    }

    private static float LiftChannel(byte srgb, float strength)
    {
        // Decode sRGB to linear first, so the tone window works on light rather than encoded
        // bytes. Linear 0.5 maps to 0.9 at any strength. Linear 0.2 at strength 1.25 gives 0.9 −
        // 0.3 × 1.4 × 1.25 = 0.375, clamped up to 0.45. Anything above about 0.57 at strength 1
        // clamps to 1.
        float lin = srgb / 255f;
        if (lin <= 0.04045f)
            lin /= 12.92f;
        else
            lin = MathF.Pow((lin + 0.055f) / 1.055f, 2.4f);

        // Detail, not value — scaled per fabric (denim wants 1.25; canvas wants 1.0).
        // No authored tint: the garment already carries its colours.
        return Math.Clamp(0.9f + (lin - 0.5f) * 1.4f * strength, 0.45f, 1f);
    }

    private static byte ToSrgbByte(float lin)
    {
        // This is the inverse of the decode in LiftChannel; for example, linear 0.9 comes out as
        // byte 243.
        lin = Math.Clamp(lin, 0f, 1f);
        float srgb = lin <= 0.0031308f
            ? lin * 12.92f
            : 1.055f * MathF.Pow(lin, 1f / 2.4f) - 0.055f;
        return (byte)Math.Clamp((int)MathF.Round(srgb * 255f), 0, 255);
    }

    // ------------------------------------------------------------------
    // Procedural fabrics, also the fallbacks when a scan is missing
    // ------------------------------------------------------------------

    private static FabricSet BuildPlainWeave(
        float baseRoughness = 0.88f,
        float specular = 0.3f,
        float normalScale = 0.38f,
        float uvTile = 22f)
    {
        // Tone: almost-white cloth with a soft over/under.
        var height = new float[ProceduralSize * ProceduralSize];
        // Cells are 8 pixels, 16 per side of the 128 tile. That is an even count, so the
        // checkerboard repeats with no seam at the tile edge.
        for (int y = 0; y < ProceduralSize; y++)
        {
            int row = y / 8;
            float uy = (y % 8) / 8f;
            float overV = MathF.Sin(uy * MathF.PI);
            for (int x = 0; x < ProceduralSize; x++)
            {
                int col = x / 8;
                float ux = (x % 8) / 8f;
                float overU = MathF.Sin(ux * MathF.PI);
                // Alternate cells swap which thread lies on top.
                bool warpOver = ((row + col) & 1) == 0;
                // At the centre of a cell (x % 8 = y % 8 = 4) weave is 1, so height is 0.25 + 0.7
                // = 0.95 before noise. At a cell edge it drops to 0.25.
                float weave = warpOver
                    ? (0.55f + 0.45f * MathF.Sin(uy * MathF.PI)) * overU
                    : (0.55f + 0.45f * MathF.Sin(ux * MathF.PI)) * overV;
                // Thread tint is one value per column where the warp is on top and one per row
                // otherwise. The different seeds keep rows and columns from sharing values.
                float yarn = (Hash(warpOver ? col : row + 131, warpOver ? 17 : 73) - 0.5f) * 0.1f;
                float fiber = (Hash(x, y) - 0.5f) * 0.06f;
                height[y * ProceduralSize + x] = Math.Clamp(0.25f + weave * 0.7f + yarn + fiber, 0f, 1f);
            }
        }

        var (albedo, normal) = TexturesFromHeight(height, ProceduralSize, contrast: 0.2f, normalStrength: 2.2f);
        return new FabricSet(albedo, normal, null, baseRoughness, specular, normalScale, uvTile);
    }

    private static FabricSet BuildKnit()
    {
        // Tone: columns of V-shaped loops, alternate columns shaded.
        var height = new float[ProceduralSize * ProceduralSize];
        for (int y = 0; y < ProceduralSize; y++)
        {
            for (int x = 0; x < ProceduralSize; x++)
            {
                // Columns are 16 pixels, eight per tile, so the alternate-column shading wraps
                // cleanly.
                int col = x / 16;
                float local = Math.Abs((x % 16) / 16f - 0.5f) * 2f; // V at the loop top
                // Rows shift by up to 0.65 × 8 ≈ 5.2 pixels towards a column's edges, which bends
                // each 8-pixel course into a V.
                float row = ((y + local * 8f * 0.65f) % 8f) / 8f;
                // This peaks a quarter of the way in from each column edge (local = 0.5) and falls
                // to 0 at the edges and the centre.
                float vBlock = MathF.Sin(local * MathF.PI);
                float band = 0.45f + 0.55f * MathF.Sin(row * MathF.PI);
                float courseShade = (col & 1) == 0 ? 1f : 0.86f;
                float fiber = (Hash(x, y) - 0.5f) * 0.12f;
                float loopNoise = (Hash(col + 41, y / 8 + 97) - 0.5f) * 0.08f;
                height[y * ProceduralSize + x] = Math.Clamp(
                    0.18f + 0.74f * vBlock * band * courseShade + loopNoise + fiber, 0f, 1f);
            }
        }

        var (albedo, normal) = TexturesFromHeight(height, ProceduralSize, contrast: 0.28f, normalStrength: 3.4f);

        // Knit is rougher and less specular than the plain-weave defaults (0.88, 0.3), with a
        // deeper normal and a larger tile.
        return new FabricSet(albedo, normal, null, 0.93f, 0.22f, 0.62f, 14f);
    }

    /// <summary>
    /// The pattern above, in a texture — and the normal map is that SAME pattern's
    /// downhill, rather than a second opinion about where the folds are.
    /// </summary>
    private static (Texture2D Albedo, Texture2D Normal) TexturesFromHeight(float[] height, int n, float contrast, float normalStrength)
    {
        var albedo = new byte[n * n * 3];
        var normal = new byte[n * n * 3];

        for (int y = 0; y < n; y++)
        {
            // Neighbours wrap around the tile, so the normal map tiles seamlessly too.
            int y0 = (y - 1 + n) % n, y1 = (y + 1) % n;
            for (int x = 0; x < n; x++)
            {
                int x0 = (x - 1 + n) % n, x1 = (x + 1) % n;

                // Only LUMINANCE — no authored tint, so the same tile can stand in for
                // any cloth and the result is exactly the value the surface was given.
                float value = Math.Clamp(0.92f + (height[y * n + x] - 0.5f) * contrast, 0.55f, 1f);
                // Height 0.5 gives 0.92. With contrast 0.2 the range is 0.82 to 1.02, capped at 1.
                byte v = ToSrgbByte(value);
                int a = (y * n + x) * 3;
                albedo[a] = v;
                albedo[a + 1] = v;
                albedo[a + 2] = v;

                // The normal is derived from the same height field as the albedo, so
                // detail and relief agree on where the loops are.
                float dx = (height[y * n + x1] - height[y * n + x0]) * normalStrength;
                // These are central differences across two pixels; normalStrength steepens the
                // slope before normalising.
                float dy = (height[y1 * n + x] - height[y0 * n + x]) * normalStrength;
                float inv = 1f / MathF.Sqrt(dx * dx + dy * dy + 1f);
                // This encodes the normalised (−dx, −dy, 1) into 0..255; a flat spot gives 128,
                // 128, 255.
                normal[a] = (byte)Math.Clamp((int)MathF.Round((-dx * inv * 0.5f + 0.5f) * 255f), 0, 255);
                normal[a + 1] = (byte)Math.Clamp((int)MathF.Round((-dy * inv * 0.5f + 0.5f) * 255f), 0, 255);
                normal[a + 2] = (byte)Math.Clamp((int)MathF.Round((inv * 0.5f + 0.5f) * 255f), 0, 255);
            }
        }

        var albedoImg = Image.CreateFromData(n, n, false, Image.Format.Rgb8, albedo);
        albedoImg.GenerateMipmaps();

        var normalImg = Image.CreateFromData(n, n, false, Image.Format.Rgb8, normal);
        normalImg.GenerateMipmaps();

        return (ImageTexture.CreateFromImage(albedoImg), ImageTexture.CreateFromImage(normalImg));
    }

    private static float Hash(int x, int y)
    {
        int n = x * 374761393 + y * 668265263;
        // The multiplies wrap, as in the default unchecked context. The same x and y always give
        // the same value, so tiles come out identical every run. ">>>" shifts in zeros whatever
        // the sign.
        n = (n ^ (n >>> 13)) * 1274126177;
        // The result lies in 0..1 in 65536 steps.
        return ((uint)(n ^ (n >>> 16)) & 0xFFFF) / 65535f;
    }

    // ------------------------------------------------------------------
    // Which item wears what — the ONLY place that knows. Everything else asks by fabric.
    // ------------------------------------------------------------------

    private static readonly Dictionary<string, ClothFabric> WearMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["wool_sweater"] = ClothFabric.Knit,
        ["wool_tunic"] = ClothFabric.Knit,
        ["wool_trousers"] = ClothFabric.Knit,
        ["hood"] = ClothFabric.Knit,
        ["leggings"] = ClothFabric.Knit,
        ["ankle_socks"] = ClothFabric.Knit,
        ["crew_socks"] = ClothFabric.Knit,
        ["knee_socks"] = ClothFabric.Knit,
        ["cloche_hat"] = ClothFabric.Knit,

        ["jeans"] = ClothFabric.Denim,
        ["denim_shorts"] = ClothFabric.Denim,
        ["overalls"] = ClothFabric.Denim,

        ["field_jacket"] = ClothFabric.Canvas,
        ["peacoat"] = ClothFabric.Canvas,
        ["blazer"] = ClothFabric.Canvas,
        ["suit_jacket"] = ClothFabric.Canvas,
        ["suit_trousers"] = ClothFabric.Canvas,
        ["cargo_pants"] = ClothFabric.Canvas,
        ["baggy_trousers"] = ClothFabric.Canvas,
        ["slacks"] = ClothFabric.Canvas,
        ["suspender_shorts"] = ClothFabric.Canvas,
        ["wrapped_trousers"] = ClothFabric.Canvas,
        ["baseball_cap"] = ClothFabric.Canvas,
        ["fedora"] = ClothFabric.Canvas,
        ["canvas_shoes"] = ClothFabric.Canvas,
        ["work_gloves"] = ClothFabric.Canvas,

        ["leather_boots"] = ClothFabric.Leather,
        ["ankle_boots"] = ClothFabric.Leather,
        ["riding_boots"] = ClothFabric.Leather,
        ["heeled_boots"] = ClothFabric.Leather,
        ["work_shoes"] = ClothFabric.Leather,
        ["oxfords"] = ClothFabric.Leather,
        ["loafers"] = ClothFabric.Leather,
        ["flats"] = ClothFabric.Leather,
        ["wrapped_boots"] = ClothFabric.Leather,
        ["cuffed_gloves"] = ClothFabric.Leather,
        ["gauntlets"] = ClothFabric.Leather,

        ["army_helmet"] = ClothFabric.Shell,
        ["motorcycle_helmet"] = ClothFabric.Shell,
        ["tac_helmet"] = ClothFabric.Shell,
        ["tac_vest"] = ClothFabric.Shell,
        ["tac_boots"] = ClothFabric.Shell,
        ["tac_gloves"] = ClothFabric.Shell,
        ["tac_trousers"] = ClothFabric.Shell,
        ["tac_undersuit"] = ClothFabric.Shell,

        ["tshirt"] = ClothFabric.PlainWeave,
        ["tucked_tshirt"] = ClothFabric.PlainWeave,
        ["longsleeve"] = ClothFabric.PlainWeave,
        ["tank_top"] = ClothFabric.PlainWeave,
        ["camisole"] = ClothFabric.PlainWeave,
        ["sports_top"] = ClothFabric.PlainWeave,
        ["polo_shirt"] = ClothFabric.PlainWeave,
        ["button_shirt"] = ClothFabric.PlainWeave,
        ["blouse"] = ClothFabric.PlainWeave,
        ["long_skirt"] = ClothFabric.PlainWeave,
        ["pencil_skirt"] = ClothFabric.PlainWeave,
    };
}
