using System.Linq;
using System.Threading.Tasks;
using Godot;
using Godot.Collections;
using Zalteno.Core.App;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.World.Terrain;

/// <summary>
/// Loads the shared terrain shader, its per-biome layer textures, and
/// where roads run. Every surface in the world draws through the
/// returned material, so it is built at most once.
/// </summary>
/// <remarks>
/// <para>
/// The layers are parallel texture arrays (albedo, normal, roughness),
/// one slot per biome followed by one companion slot per biome.
/// </para>
/// <para>
/// A biome without a map of a kind takes that kind's flat fallback
/// colour, and the gap is logged.
/// </para>
/// </remarks>
public static class TerrainMaterial
{
    /// <summary>Where the layer set and its manifest live.</summary>
    public const string Folder = "res://Assets/Biomes";

    /// <summary>Edge length of every layer in the arrays.</summary>
    public const int LayerSize = 1_024;

    /// <summary>What every layer tiles at unless the manifest says otherwise.</summary>
    private const float DefaultTile = 4f;

    /// <summary>The per-biome tile sizes and companion shares.</summary>
    private const string ManifestPath = Folder + "/layers.json";

    /// <summary>
    /// The order is the search order: a png wins over a jpg of the same name.
    /// </summary>
    private static readonly string[] Extensions = new[] { "png", "jpg" };

    private const string ShaderPath = "res://Assets/Shaders/Terrain/Terrain.gdshader";

    /// <summary>Render priority every terrain material draws at.</summary>
    private const int DrawLast = 20;

    /// <summary>
    /// The order fixes the array index. Assemble binds index 0 as albedo, 1 as normal and 2 as
    /// roughness.
    /// </summary>
    private static readonly (string Kind, Color Fallback)[] Kinds =
    [
        ("albedo", new Color(0.4f, 0.4f, 0.4f, 0.5f)),
        ("normal", new Color(0.5f, 0.5f, 1f, 1f)),
        ("roughness", new Color(1f, 1f, 1f, 1f)),
    ];

    /// <summary>Fifteen biome slots, then fifteen companion slots.</summary>
    public const int LayerCount = 30;

    private const string VariantSuffix = "_b";

    private static ShaderMaterial _shared;
    /// <summary>
    /// While a preparation runs, every caller awaits this one task.
    /// </summary>
    private static Task _preparing;

    /// <summary>
    /// The first use builds synchronously when PrepareAsync has not finished.
    /// </summary>
    public static ShaderMaterial Shared => _shared ??= Build();

    public static void Bind(TerrainField field)
    {
        Shared.SetShaderParameter("jitter_seed", field.JitterSeed);
        // GroundColour gets the same seed the shader uses.
        GroundColour.Seed = field.JitterSeed;
        Shared.SetShaderParameter("sea_level", 0f);
    }

    /// <summary>
    /// Sets where the far forest shading fades, starting at 72% of the
    /// radius; a radius at or below zero moves the fade out of reach.
    /// </summary>
    public static void SetForestReach(float radius) =>
        PushForestReach(Shared, radius);

    private static void PushForestReach(ShaderMaterial material, float radius)
    {
        if (radius <= 0f)
        {
            // Both ends move far beyond any view distance, so the forest shading never fades.
            material.SetShaderParameter("forest_far_start", 1e7f);
            material.SetShaderParameter("forest_far_end", 1e7f);
            return;
        }

        // For example, a radius of 1600 fades from 1152 to 1600.
        material.SetShaderParameter("forest_far_start", radius * 0.72f);
        material.SetShaderParameter("forest_far_end", radius);
    }

    /// <summary>
    /// Sets where the grass shading fades: from 34 m to 8 m short of the
    /// given reach.
    /// </summary>
    public static void SetGrassReach(float reach) => PushGrassReach(Shared, reach);

    private static void PushGrassReach(ShaderMaterial material, float reach)
    {
        // For example, a reach of 58 fades from 24 to 50. The floors keep the end at least 0.5
        // past the start for any reach.
        material.SetShaderParameter("grass_far_start", Mathf.Max(reach - 34f, 0f));
        material.SetShaderParameter("grass_far_end", Mathf.Max(reach - 8f, 0.5f));
    }

    /// <summary>Drops the shared material so the next use rebuilds it.</summary>
    public static void Reload() => _shared = null;

    /// <summary>
    /// Builds the shared material before the world exists, loading one
    /// biome's layer per process frame so the loading scene keeps
    /// animating; resizing and compression run in the background.
    /// </summary>
    public static Task PrepareAsync(SceneTree tree) => _shared != null ? Task.CompletedTask
        : _preparing ??= Prepare(tree);

    /// <summary>
    /// Headless, or without a shader, this falls back to the plain build.
    /// </summary>
    private static async Task Prepare(SceneTree tree)
    {
        // The finally block clears _preparing even when preparation throws. A later PrepareAsync
        // then starts over instead of returning the failed task.
        try
        {
            Shader shader = ResourceLoader.Load<Shader>(ShaderPath, null, ResourceLoader.CacheMode.Reuse);
            // Headless runs skip textures entirely, as does a missing shader, by taking Build's
            // early returns.
            if (LaunchOptions.Headless || shader == null)
            {
                _shared ??= Build();
                return;
            }

            var (tiles, shares) = LayerTiles();
            var slots = new Image[Kinds.Length][];
            for (var z = 0; z < Kinds.Length; z++)
            {
                slots[z] = new Image[LayerCount];
                // Each step of the iterator loads one biome's layer and companion, then waits one
                // process frame.
                foreach (var biome in LoadSlots(Kinds[z].Kind, Kinds[z].Fallback, shares, slots[z]))
                    await tree.ToSignal(tree, SceneTree.SignalName.ProcessFrame); // one layer per frame
            }

            // Loading happens on the main thread, one biome per frame. Only the pixel work
            // (resize, mips, compression) moves to the thread pool.
            await Task.Run(() => { for (var z = 0; z < Kinds.Length; z++) ProcessSlots(Kinds[z].Kind, slots[z], tiles, shares); });

            // The Shared getter can run Build() while the awaits above are pending. A material
            // built that way is kept, and these images are dropped.
            if (_shared == null)
            {
                var arrays = new Texture2DArray[Kinds.Length];
                for (var z = 0; z < Kinds.Length; z++)
                    arrays[z] = CreateArray(Kinds[z].Kind, slots[z]);
                _shared = Assemble(shader, tiles, shares, arrays);
            }
        }
        finally { _preparing = null; }
    }

    private static ShaderMaterial Build()
    {
        var shader = ResourceLoader.Load<Shader>(ShaderPath, null, ResourceLoader.CacheMode.Reuse);
        if (LaunchOptions.Headless)
            return new ShaderMaterial { Shader = shader, RenderPriority = DrawLast };

        if (shader == null)
        {
            GD.PrintErr($"{nameof(TerrainMaterial)}: {ShaderPath} could not be loaded; terrain will draw untextured.");
            // The material still exists, so callers can set parameters on it; only the textures
            // are missing.
            return new ShaderMaterial { Shader = shader, RenderPriority = DrawLast };
        }

        var (tiles, shares) = LayerTiles();

        var arrays = new Texture2DArray[Kinds.Length];
        for (var z = 0; z < Kinds.Length; z++)
        {
            var slots = new Image[LayerCount];
            // LoadSlots is lazy, so this empty loop is what actually loads every biome.
            foreach (var biome in LoadSlots(Kinds[z].Kind, Kinds[z].Fallback, shares, slots)) { }
            ProcessSlots(Kinds[z].Kind, slots, tiles, shares);
            arrays[z] = CreateArray(Kinds[z].Kind, slots);
        }

        return Assemble(shader, tiles, shares, arrays);
    }

    private static ShaderMaterial Assemble(
        Shader shader, float[] tiles, float[] shares, Texture2DArray[] arrays)
    {
        var material = new ShaderMaterial { Shader = shader, RenderPriority = DrawLast };
        material.SetShaderParameter("biome_albedo", arrays[0]);
        material.SetShaderParameter("biome_normal", arrays[1]);
        material.SetShaderParameter("biome_roughness", arrays[2]);
        material.SetShaderParameter("layer_tile", tiles);
        material.SetShaderParameter("variant_share", shares);
        material.SetShaderParameter("macro_ratio", 0.13f);
        material.SetShaderParameter("macro_strength", 0.40f);
        material.SetShaderParameter("variant_frequency", 0.026f);
        material.SetShaderParameter("variant_detail_frequency", 0.110f);
        material.SetShaderParameter("variant_softness", 0.030f);
        material.SetShaderParameter("variant_height", 0.14f);
        material.SetShaderParameter("mottle_frequency", 0.011f);
        material.SetShaderParameter("mottle_strength", 0.09f);
        material.SetShaderParameter("mottle_warmth", 0.05f);
        PushRoads(material);
        PushBands(material);
        PushGrass(material);
        PushForest(material);
        return material;
    }

    /// <summary>
    /// Pushes each biome's grass profile and the grass fade settings.
    /// </summary>
    private static void PushGrass(ShaderMaterial material)
    {
        // Arrays are indexed by the biome's value, so every value must lie in 0–14.
        var cover = new float[15];
        var tint = new Vector3[15];
        var hue = new float[15];
        var dry = new float[15];
        foreach (Gen.BiomeTable.Biome biome in System.Enum.GetValues<Gen.BiomeTable.Biome>())
        {
            GrassProfile profile = GrassProfiles.For(biome);
            cover[(int)biome] = GrassProfiles.Cover(biome);
            tint[(int)biome] = new Vector3(profile.Tint.Item1, profile.Tint.Item2, profile.Tint.Item3);
            hue[(int)biome] = profile.HuePull;
            dry[(int)biome] = GrassProfiles.DryAmount(biome);
        }

        material.SetShaderParameter("grass_cover", cover);
        material.SetShaderParameter("grass_tint", tint);
        material.SetShaderParameter("grass_hue_pull", hue);
        material.SetShaderParameter("grass_dry", dry);
        material.SetShaderParameter("grass_dry_frequency", 0.03f);
        material.SetShaderParameter("grass_dry_detail_frequency", 0.11f);
        (float Item1, float Item2, float Item3) straw = GrassProfiles.Straw;
        float strawR = straw.Item1, strawG = straw.Item2, strawB = straw.Item3;
        material.SetShaderParameter("grass_straw", new Vector3(strawR, strawG, strawB));
        material.SetShaderParameter("grass_lift", 1.12f);

        PushGrassReach(material, 58f);
        material.SetShaderParameter("grass_top_shade", 0.64f);
        material.SetShaderParameter("grass_slope_fade", new Vector2(24f, 34f));
        material.SetShaderParameter("grass_shore_clearance", 0.6f);
    }

    /// <summary>
    /// Pushes each biome's canopy density as a draw fraction, its foliage
    /// tint and its conifer share, plus the forest fade settings.
    /// </summary>
    private static void PushForest(ShaderMaterial material)
    {
        var cover = new float[15];
        var tint = new Vector3[15];
        var conifer = new float[15];
        foreach (Gen.BiomeTable.Biome biome in System.Enum.GetValues<Gen.BiomeTable.Biome>())
        {
            TreeProfile profile = TreeProfiles.For(biome);
            float shape = profile.BirchWeight + profile.MapleWeight + profile.FirWeight + profile.PineWeight;
            float total = shape + profile.DeadWeight;
            // Dead trees lower the live fraction. A profile with no weights at all gets 0 instead
            // of dividing by zero.
            float live = total > 0f ? shape / total : 0f;
            // Live density is scaled so that 0.0095 counts as full cover. For example, density
            // 0.0057 with 80% live weight gives 0.00456 / 0.0095 = 0.48; anything past 0.0095
            // clamps to 1.
            cover[(int)biome] = Mathf.Clamp(profile.Density * live / 0.0095f, 0f, 1f);
            tint[(int)biome] = new Vector3(profile.FoliageTint.Item1, profile.FoliageTint.Item2, profile.FoliageTint.Item3);
            // The conifer share counts live shapes only and is 0 when there are none.
            conifer[(int)biome] = shape > 0f ? (profile.FirWeight + profile.PineWeight) / shape : 0f;
        }

        material.SetShaderParameter("forest_cover", cover);
        material.SetShaderParameter("forest_tint", tint);
        material.SetShaderParameter("forest_conifer", conifer);
        material.SetShaderParameter("forest_slope_fade", new Vector2(18f, 28f));
        material.SetShaderParameter("forest_shore_clearance", 2f);
        PushForestReach(material, 1_600f);
    }

    /// <summary>
    /// The two road surface sets and their world tile sizes.
    /// </summary>
    private static void PushRoads(ShaderMaterial material)
    {
        (string Param, string Set, string Kind)[] maps =
        [
            ("road_asphalt", "Asphalt", "albedo"),
            ("road_asphalt_normal", "Asphalt", "normal"),
            ("road_gravel", "Gravel", "albedo"),
            ("road_gravel_normal", "Gravel", "normal"),
        ];
        foreach ((string param, string set, string kind) in maps)
        {
            Texture2D texture = SurfaceTextures.Load(set, kind);
            // A missing surface leaves that parameter at the shader's default.
            if (texture != null) material.SetShaderParameter(param, texture);
            else GD.PrintErr($"{nameof(TerrainMaterial)}: no {kind} for {set} under res://Assets/Surfaces; roads draw flat.");
        }

        material.SetShaderParameter("road_tile", new Vector2(
            SurfaceTextures.Tile("Asphalt", 3f), SurfaceTextures.Tile("Gravel", 2.6f)));
    }

    /// <summary>
    /// The canonical band limits as uniforms, plus the blend jitter's
    /// share of the band width and its two noise frequencies.
    /// </summary>
    private static void PushBands(ShaderMaterial material)
    {
        // Each band becomes its own uniform, named "band_" plus the band's name.
        foreach (BiomeTable.Band band in BiomeTable.Bands)
            material.SetShaderParameter("band_" + band.Name, new Vector2(band.Lo, band.Hi));

        material.SetShaderParameter("jitter_fraction", 0.35f);
        material.SetShaderParameter("jitter_fine_frequency", 0.021f);
        material.SetShaderParameter("jitter_coarse_frequency", 0.0073f);
    }

    /// <summary>
    /// One biome's own layer and — where it has a companion share — its
    /// companion; a missing layer takes its kind's flat fallback and a
    /// missing companion repeats the biome's own layer, so every slot is
    /// full. Yields after each biome.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<int> LoadSlots(
        string kind, Color fallback, float[] shares, Image[] slots)
    {
        foreach (Gen.BiomeTable.Biome biome in System.Enum.GetValues<Gen.BiomeTable.Biome>())
        {
            var folder = Folder + "/" + BiomeTable.FolderFor(biome);
            int slot = (int)biome;

            Image image = Load(folder, kind);
            if (image == null)
            {
                GD.PrintErr($"{nameof(TerrainMaterial)}: no {kind} for {biome} under {folder}; using a flat colour.");
                // The fallback is made at full layer size. Normalise still gives it mips like any
                // loaded layer.
                image = Image.CreateEmpty(LayerSize, LayerSize, false, Image.Format.Rgba8);
                image.Fill(fallback);
            }

            slots[slot] = image;
            // The companion slot is always slot + 15. A biome with no share, or no companion file
            // of this kind, repeats its own layer.
            slots[slot + 15] = shares[slot] > 0f
                ? Load(folder, kind + VariantSuffix) ?? image
                : image;
            yield return slot;
        }
    }

    private static void ProcessSlots(string kind, Image[] slots, float[] tiles, float[] shares)
    {
        // An image can fill several slots, since a companion without its own file repeats the
        // biome's layer. Deduplicating by reference means each image is resized and compressed
        // once, and no two parallel workers ever touch the same image.
        Image[] decoded = slots.Distinct<object>(System.Collections.Generic.ReferenceEqualityComparer.Instance)
            .Cast<Image>().ToArray();

        // Every layer, original or fallback, brought to one shape:
        // mipmaps regenerated by the rule for its kind.
        Parallel.ForEach(decoded, image => Normalise(image, kind == "normal"));
        // Before compression, because it reads pixels.
        if (kind == "albedo") GroundColour.Publish(new Array<Image>(slots), tiles, shares);

        Parallel.ForEach(decoded, image => Compress(image, kind));
    }

    private static Texture2DArray CreateArray(string kind, Image[] slots)
    {
        var texture = new Texture2DArray();
        // Every image must share size, format and mip count. Normalise and Compress give them that
        // shape.
        Error error = texture.CreateFromImages(new Array<Image>(slots));
        if (error != Error.Ok)
            GD.PrintErr($"{nameof(TerrainMaterial)}: could not build the {kind} array: {error}");
        return texture;
    }

    /// <summary>
    /// The first format that exists for the name, as an image.
    /// </summary>
    private static Image Load(string folder, string name)
    {
        foreach (var extension in Extensions)
        {
            var path = $"{folder}/{name}.{extension}";
            if (!ResourceLoader.Exists(path)) continue;

            Texture2D texture = ResourceLoader.Load<Texture2D>(path, null, ResourceLoader.CacheMode.Reuse);
            // A file that exists but yields no image falls through to the next extension.
            if (texture?.GetImage() is { } image) return image;
        }

        return null;
    }

    /// <summary>
    /// The tile sizes and companion shares from the layer manifest, in
    /// slot order: tiles hold the fifteen biome slots, then the fifteen
    /// companions; shares hold one entry per biome.
    /// </summary>
    /// <remarks>
    /// Companion slots without a tile of their own ride their biome's tile.
    /// </remarks>
    private static (float[] Tiles, float[] Shares) LayerTiles()
    {
        var tiles = new float[LayerCount];
        var shares = new float[15];
        System.Array.Fill(tiles, DefaultTile);

        using FileAccess file = FileAccess.Open(ManifestPath, FileAccess.ModeFlags.Read);
        // Without the file, the defaults from above are returned unchanged.
        Dictionary manifest = file != null ? Json.ParseString(file.GetAsText()).AsGodotDictionary() : null;
        if (manifest == null)
        {
            GD.PrintErr($"{nameof(TerrainMaterial)}: no {ManifestPath}; every layer tiles at {DefaultTile} m.");
            return (tiles, shares);
        }

        foreach (Gen.BiomeTable.Biome biome in System.Enum.GetValues<Gen.BiomeTable.Biome>())
        {
            int slot = (int)biome;
            var name = BiomeTable.FolderFor(biome);
            // A biome missing from the manifest keeps the default tile for both slots and a share
            // of 0.
            if (!manifest.TryGetValue(name, out Variant record)) continue;

            Dictionary layer = record.AsGodotDictionary();
            if (layer.TryGetValue("tile", out Variant value))
                tiles[slot] = Mathf.Max((float)value.AsDouble(), 0.5f);

            // The companion copies the biome's tile unless the variant sets its own.
            tiles[slot + 15] = tiles[slot];
            // A share is granted only when an albedo companion exists on disk. Without one the
            // share stays 0, whatever the manifest says.
            if (layer.TryGetValue("variant", out Variant variant)
                && Extensions.Any(extension => ResourceLoader.Exists(
                    $"{Folder}/{name}/albedo{VariantSuffix}.{extension}")))
            {
                Dictionary spec = variant.AsGodotDictionary();
                if (spec.TryGetValue("tile", out Variant custom))
                    tiles[slot + 15] = Mathf.Max((float)custom.AsDouble(), 0.5f);
                shares[slot] = spec.TryGetValue("share", out Variant fraction)
                    ? Mathf.Clamp((float)fraction.AsDouble(), 0f, 1f) : 0.45f;
            }
        }

        return (tiles, shares);
    }

    /// <summary>
    /// Compresses one layer as S3TC: roughness is reduced to one channel
    /// first, and the source hint follows the kind. A failure leaves the
    /// layer uncompressed.
    /// </summary>
    private static void Compress(Image image, string kind)
    {
        // Roughness needs only one channel. Converting to R8 before compression also changes the
        // shared image for every slot that holds it.
        if (kind == "roughness") image.Convert(Image.Format.R8);

        var source = kind == "normal" ? Image.CompressSource.Normal
            : kind == "albedo" ? Image.CompressSource.Srgb : Image.CompressSource.Generic;

        Error error = image.Compress(Image.CompressMode.S3Tc, source);
        if (error != Error.Ok)
            GD.PrintErr($"{nameof(TerrainMaterial)}: could not compress a {kind} layer ({error}); it stays uncompressed.");
    }

    /// <summary>
    /// One shape every layer takes: compression cleared first, mips
    /// regenerated, one format, one resolution.
    /// </summary>
    private static Image Normalise(Image image, bool isNormalMap)
    {
        // Resize and Convert need uncompressed data. Old mips are cleared so they are rebuilt from
        // the resized image.
        if (image.IsCompressed()) image.Decompress();
        image.ClearMipmaps();

        if (image.GetWidth() != LayerSize || image.GetHeight() != LayerSize)
            image.Resize(LayerSize, LayerSize, Image.Interpolation.Lanczos);

        if (image.GetFormat() != Image.Format.Rgba8)
            image.Convert(Image.Format.Rgba8);

        // The flag renormalises each mip level of a normal map.
        image.GenerateMipmaps(isNormalMap);
        return image;
    }
}
