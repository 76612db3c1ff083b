using System;
using System.Linq;
using Godot;

namespace Zalteno.Core.World.Building;

/// <summary>
/// The patterns the blocks are painted with: the pictures the paints point at, stacked
/// as the layers of one texture array so a single shader parameter reaches them all,
/// with the tile size of each layer beside it. Each layer gets its own mipmaps.
/// </summary>
public static class PaintPatterns
{
    public const int MaxLayers = 32;
    public const int LayerSize = 256;

    private static Texture2DArray? _array;
    private static Vector2[] _tiles = null!;
    private static bool _built;

    public static Texture2DArray? Array { get { Build(); return _array; } }
    public static Vector2[] Tiles { get { Build(); return _tiles; } }

    /// <summary>
    /// Hands a material the pattern array, when there is one, and the tile size of
    /// every layer.
    /// </summary>
    public static void Apply(ShaderMaterial material)
    {
        if (Array is { } array)
            material.SetShaderParameter("paint_patterns", array);
        material.SetShaderParameter("pattern_tile", Tiles);
    }

    private static void Build()
    {
        if (_built) return;
        // This is set before anything can fail, so a failed build is not retried.
        _built = true;

        _tiles = new Vector2[MaxLayers];
        // Every slot starts at 1×1, so the shader always gets MaxLayers tile sizes, even for
        // unused layers.
        System.Array.Fill(_tiles, Vector2.One);
        // Layers run from 0 with no gaps, so sorting makes image i the layer the shader reads as
        // i.
        var layers = PaintCatalog.All.Where(p => p.IsPattern).OrderBy(p => p.PatternLayer).ToArray();
        foreach (var paint in layers)
            _tiles[paint.PatternLayer] = paint.PatternSize;

        // The tile sizes are filled either way. Only the texture is skipped when there are no
        // patterns or no display.
        if (layers.Length == 0 || App.LaunchOptions.Headless) return;

        var images = new Godot.Collections.Array<Image>();
        foreach (var paint in layers)
            images.Add(LoadLayer(paint));

        var array = new Texture2DArray();
        // Every image arrives at the same size and format with its own mipmaps, as this call
        // needs.
        var error = array.CreateFromImages(images);
        if (error != Error.Ok)
        {
            GD.PrintErr($"PaintPatterns: could not build the pattern array: {error}");
            return;
        }
        _array = array;
    }

    /// <summary>
    /// The picture the palette names by path, or a square of the paint's plain colour
    /// when there is none.
    /// </summary>
    private static Image LoadLayer(PaintDef paint)
    {
        Image? picture = ResourceLoader.Exists(paint.Pattern)
            ? ResourceLoader.Load<Texture2D>(paint.Pattern)?.GetImage()
            : null;
        if (picture is null)
        {
            GD.PrintErr($"PaintPatterns: no picture at {paint.Pattern} for \"{paint.Id}\"; it paints its plain colour.");
            picture = Image.CreateEmpty(LayerSize, LayerSize, false, Image.Format.Rgba8);
            picture.Fill(paint.Colour);
        }
        else
        {
            // The imported picture may be compressed and carry its own mipmaps, so a copy
            // is brought to the layer's format and size before the layers are stacked.
            picture = (Image)picture.Duplicate();
            if (picture.IsCompressed())
                picture.Decompress();
            picture.ClearMipmaps();
            picture.Convert(Image.Format.Rgba8);
            // Nearest keeps pattern edges hard. A picture that isn't square is stretched to fit.
            picture.Resize(LayerSize, LayerSize, Image.Interpolation.Nearest);
        }

        // This is done after resizing and in both branches, so every layer carries a matching mip
        // chain.
        picture.GenerateMipmaps();
        return picture;
    }

}
