using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Bots;

namespace Zalteno.Core.Client;

/// <summary>
/// Assembles the bot-bubble art and caches the composite per kind — the UI answers every
/// query with the same `Texture2D`, so the tinting and compositing below run once, not per
/// frame.
///
/// The frame and the icon are loaded through the imported-resource path (`Resource.Duplicate`),
/// not `Image.Load`. The icon is drawn over the frame.
/// </summary>
public static class BotBubbleIcons
{
    /// <summary>Square transparent canvas the bubble is composed onto, in pixels.</summary>
    public const int CanvasSize = 128;

    private const string AssetRoot = "res://Assets/UI/BotBubbles";

    /// <summary>
    /// Fixed vertical nudge applied to every bubble icon, in canvas pixels.
    /// </summary>
    private const int IconLift = -12;

    private static readonly Dictionary<BotBubbleKind, ImageTexture> Cache = [];

    /// <summary>`res://` paths of the frame and the tintable icon for <paramref name="kind"/>.</summary>
    public static (string Frame, string Icon) AssetPathsFor(BotBubbleKind kind)
    {
        var style = StyleFor(kind);
        // These path shapes match what BuildImage loads; change the two together.
        return ($"{AssetRoot}/{style.FrameFile}", $"{AssetRoot}/icons/{style.IconFile}");
    }

    /// <summary>
    /// The composited 128x128 bubble for <paramref name="kind"/>, with the frame scaled to fit
    /// 112 pixels of the canvas. The caller owns and disposes the returned image.
    /// </summary>
    public static Image BuildImage(BotBubbleKind kind)
    {
        var style = StyleFor(kind);

        var canvas = Image.CreateEmpty(CanvasSize, CanvasSize, false, Image.Format.Rgba8);
        canvas.Fill(new Color(0, 0, 0, 0));

        const int Target = 112;

        var frame = LoadFrame($"{AssetRoot}/{style.FrameFile}");
        if (frame is not null)
        {
            // Fit inside 112 px while keeping the aspect ratio. A 256x192 frame gives a scale of
            // min(0.4375, 0.583) = 0.4375, so it becomes 112x84. Math.Max(1, ...) stops a
            // zero-sized image from causing a division by zero.
            var scale = MathF.Min(Target / (float)Math.Max(1, frame.GetWidth()), Target / (float)Math.Max(1, frame.GetHeight()));
            var width = Math.Max(1, (int)MathF.Round(frame.GetWidth() * scale));
            var height = Math.Max(1, (int)MathF.Round(frame.GetHeight() * scale));
            frame.Resize(width, height, Image.Interpolation.Lanczos);
            // Integer halving places a 112x84 frame at (8, 22). An odd leftover pixel goes to the
            // right or bottom edge.
            var dx = (CanvasSize - width) / 2;
            var dy = (CanvasSize - height) / 2;
            canvas.BlendRect(frame, new Rect2I(0, 0, width, height), new Vector2I(dx, dy));
            frame.Dispose();
        }

        var icon = LoadTintedSvg($"{AssetRoot}/icons/{style.IconFile}", style.HexColor);
        if (icon is not null)
        {
            // Drawn at the icon's own pixel size, centred, then nudged by the style's IconOffsetY.
            var iconWidth = icon.GetWidth();
            var iconHeight = icon.GetHeight();

            var dx = (CanvasSize - iconWidth) / 2;
            // The icon is not scaled. Image y grows downward, so with IconOffsetY of -12 a 64x64
            // icon lands at (32, 20), which is 12 px above centre.
            var dy = (CanvasSize - iconHeight) / 2 + style.IconOffsetY;
            canvas.BlendRect(icon, new Rect2I(0, 0, iconWidth, iconHeight), new Vector2I(dx, dy));
            icon.Dispose();
        }

        return canvas;
    }

    /// <summary>The bubble for <paramref name="kind"/>, composited once and cached.</summary>
    public static ImageTexture? TextureFor(BotBubbleKind kind)
    {
        if (kind is BotBubbleKind.None)
            return null;

        // Every kind except None is cached on its first request, even if its art was missing
        // then. Art imported later does not reach an already cached bubble.
        if (!Cache.TryGetValue(kind, out var texture))
        {
            // The built image is disposed once the texture exists; only the texture is kept.
            using var built = BuildImage(kind);
            texture = ImageTexture.CreateFromImage(built);
            Cache[kind] = texture;
        }

        return texture;
    }

    /// <summary>
    /// A decompressed RGBA8 copy of the imported resource at <paramref name="resPath"/>.
    /// `GetImage()` hands back the imported image, so it is duplicated before it is decompressed
    /// or converted, and the caller gets an independently-owned image.
    /// </summary>
    private static Image? LoadImported(string resPath)
    {
        // Exists is checked first so a missing path takes the reported null branch. Reuse shares
        // the loaded texture with its other users, which is why the image is copied below.
        var imported = ResourceLoader.Exists(resPath)
            ? ResourceLoader.Load<Texture2D>(resPath, cacheMode: ResourceLoader.CacheMode.Reuse)?.GetImage()
            : null;

        if (imported is null)
        {
            // A missing or unimported asset: the bubble is drawn without it.
            GD.PrintErr($"BotBubbleIcons: {resPath} is not imported; the bubble is drawn without it.");
            return null;
        }

        var image = (Image)imported.Duplicate(subresources: false);

        if (image.IsCompressed())
            image.Decompress();

        // BlendRect onto the RGBA8 canvas needs matching formats. Decompression comes first so the
        // pixels can be read and written.
        if (image.GetFormat() != Image.Format.Rgba8)
            image.Convert(Image.Format.Rgba8);

        return image;
    }

    /// <summary>
    /// One bubble frame as an <b>independently-owned</b> RGBA8 image.
    /// </summary>
    private static Image? LoadFrame(string resPath) => LoadImported(resPath);

    /// <summary>
    /// Loads an imported SVG icon and recolours it: every pixel keeps its exact alpha and takes
    /// `#hexColor`. Returns null if the source is missing or not imported.
    /// </summary>
    private static Image? LoadTintedSvg(string resPath, string hexColor)
    {
        var source = LoadImported(resPath);
        if (source is null)
            return null;

        // Only the source alpha survives. Anti-aliased edges stay soft, but the icon's own colours
        // are discarded.
        var target = Color.FromHtml(hexColor);

        // This per-pixel loop runs once per kind, because results are cached.
        for (var y = 0; y < source.GetHeight(); y++)
            for (var x = 0; x < source.GetWidth(); x++)
            {
                var pixel = source.GetPixel(x, y);
                source.SetPixel(x, y, new Color(target.R, target.G, target.B, pixel.A));
            }

        return source;
    }

    /// <summary>Per-kind frame, icon and tint.</summary>
    private readonly record struct BubbleStyle(string FrameFile, string IconFile, string HexColor, int IconOffsetY);

    /// <summary>
    /// The frame, icon and tint for <paramref name="kind"/>; kinds without their own look get a
    /// neutral speech bubble.
    /// </summary>
    private static BubbleStyle StyleFor(BotBubbleKind kind)
    {
        // None also falls to the default here; only TextureFor turns it away.
        return kind switch
        {
            BotBubbleKind.Danger => new BubbleStyle("frame_shout.svg", "danger.svg", "#D9480F", IconLift),
            BotBubbleKind.Attack => new BubbleStyle("frame_shout.svg", "attack.svg", "#C92A2A", IconLift),
            BotBubbleKind.Defense => new BubbleStyle("frame_speech.svg", "defense.svg", "#1864AB", IconLift),
            BotBubbleKind.Follow => new BubbleStyle("frame_speech.svg", "follow.svg", "#0B7285", IconLift),
            BotBubbleKind.Yes => new BubbleStyle("frame_speech.svg", "yes.svg", "#2B8A3E", IconLift),
            BotBubbleKind.No => new BubbleStyle("frame_shout.svg", "no.svg", "#C92A2A", IconLift),
            BotBubbleKind.Thirsty => new BubbleStyle("frame_thought.svg", "thirsty.svg", "#1C7ED6", IconLift),
            BotBubbleKind.Hungry => new BubbleStyle("frame_thought.svg", "hungry.svg", "#B45309", IconLift),
            BotBubbleKind.Hurt => new BubbleStyle("frame_shout.svg", "hurt.svg", "#C92A2A", IconLift),
            BotBubbleKind.Bleeding => new BubbleStyle("frame_shout.svg", "bleeding.svg", "#A61E22", IconLift),
            BotBubbleKind.Cold => new BubbleStyle("frame_thought.svg", "cold.svg", "#0C8599", IconLift),
            BotBubbleKind.Fear => new BubbleStyle("frame_thought.svg", "fear.svg", "#6741D9", IconLift),
            BotBubbleKind.Build => new BubbleStyle("frame_thought.svg", "build.svg", "#8C5A2B", IconLift),
            BotBubbleKind.Wood => new BubbleStyle("frame_speech.svg", "wood.svg", "#8C5A2B", IconLift),
            BotBubbleKind.Stone => new BubbleStyle("frame_speech.svg", "stone.svg", "#495057", IconLift),
            BotBubbleKind.Forage => new BubbleStyle("frame_speech.svg", "forage.svg", "#5C940D", IconLift),
            BotBubbleKind.Hunt => new BubbleStyle("frame_speech.svg", "hunt.svg", "#862E9C", IconLift),

            _ => new BubbleStyle("frame_speech.svg", "yes.svg", "#1E293B", IconLift),
        };
    }
}
