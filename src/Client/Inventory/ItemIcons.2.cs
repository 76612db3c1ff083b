using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Items;

namespace Zalteno.Core.Client.Inventory;

/// <summary>
/// A small icon for each item, drawn the same way everywhere – slots, tooltips and the
/// handle at the corner of the cursor.
/// </summary>
/// <remarks>
/// An item with a declared <c>iconPath</c> that exists uses that texture; every other item
/// gets a generated icon.
///
/// <para>
/// The generated ones are a <b>silhouette with a shaded edge</b>, not pixel art. Each item
/// has a <b>shape</b> and a <b>tint</b> on its catalogue entry (<see cref="ItemShape"/>);
/// the tint is the silhouette's fill.
/// </para>
/// </remarks>
public static class ItemIcons
{
    /// <summary>
    /// Icons are generated at 64×64 pixels. Coordinates run from -1 to 1, so one pixel is 2/64 ≈
    /// 0.031 units.
    /// </summary>
    private const int Size = 64;
    /// <summary>
    /// Half-width of the anti-aliased band, in icon units. At 0.02 the fade spans about 0.04 units,
    /// a little over one pixel.
    /// </summary>
    private const float EdgeSoftness = 0.02f;
    /// <summary>
    /// Depth of the darkened rim inside each shape: 0.06 units, or about two pixels.
    /// </summary>
    private const float OutlineWidth = 0.06f;

    /// <summary>
    /// Keyed by item id, so two definitions sharing an id share one icon. Entries persist until
    /// Clear is called.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> Cache = new();

    /// <summary>One filled piece of a silhouette: its distance field and its colour.</summary>
    private readonly record struct Part(Func<Vector2, float> Distance, Color Colour);

    /// <summary>The texture for an item – its declared icon if it has one, else the drawn one.</summary>
    public static Texture2D For(ItemDefinition item)
    {
        // A loaded icon and a drawn icon are cached the same way; both are served from here on
        // every later call.
        if (Cache.TryGetValue(item.Id, out var cached)) return cached;

        // An empty IconPath or a path that does not exist falls back to the generated icon.
        Texture2D texture = item.IconPath.Length > 0 && ResourceLoader.Exists(item.IconPath)
            ? GD.Load<Texture2D>(item.IconPath)
            : Draw(item);
        Cache[item.Id] = texture;
        return texture;
    }

    /// <summary>Forget the cached icons.</summary>
    public static void Clear() => Cache.Clear();

    private static Texture2D Draw(ItemDefinition item)
    {
        var parts = Parts(item);

        var image = Image.CreateEmpty(Size, Size, false, Image.Format.Rgba8);
        for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
            {
                // Samples each pixel at its centre, mapped to -1..1. The Y axis is flipped so +Y
                // points up; for example, pixel (0,0) maps to about (-0.98, 0.98).
                var point = new Vector2((x + 0.5f) / Size * 2f - 1f, 1f - (y + 0.5f) / Size * 2f);
                image.SetPixel(x, y, Sample(parts, point));
            }
        return ImageTexture.CreateFromImage(image);
    }

    private static Color Sample(Part[] parts, Vector2 point)
    {
        // The silhouette is the union of the parts; where parts overlap, the later one is drawn
        // on top.
        float best = float.MaxValue;
        float own = float.MaxValue;
        Color colour = Colors.Transparent;
        foreach (var (distance, tint) in parts)
        {
            float d = distance(point);
            best = Mathf.Min(best, d);
            // Inside, a later part covers an earlier one; outside every part, the nearest keeps
            // the pixel for the soft edge.
            if (d < 0f || (own >= 0f && d < own)) { own = d; colour = tint; }
        }

        // Shape → alpha, anti-aliased: inside fades over EdgeSoftness.
        float alpha = Mathf.Clamp((EdgeSoftness - best) / (EdgeSoftness * 2f), 0f, 1f);
        // Alpha rises from 0 at distance +0.02 to 1 at -0.02. At distance 0 it is 0.5; past +0.02
        // the pixel is fully transparent.
        if (alpha <= 0f) return Colors.Transparent;

        // Just inside the boundary is where the dark ring reads as an edge; further in, a
        // fixed "light from the top-left" gives the fill a face instead of a flat blocker.
        if (best > -OutlineWidth) colour = colour.Darkened(0.55f);
        else
        {
            // Brighter toward the top-left. At (-1, 1) the value is 0.5 + 0.35 × 1.1 = 0.885; at
            // (1, -1) it is 0.115.
            float light = Mathf.Clamp(0.5f + 0.35f * (point.Y * 0.7f - point.X * 0.4f), 0f, 1f);
            colour = colour.Lerp(colour.Lightened(0.35f), light);
        }

        colour.A = alpha;
        return colour;
    }

    /// <summary>The silhouette for each shape, in the icon's own coordinates (±1).</summary>
    private static Part[] Parts(ItemDefinition item)
    {
        // The shade and highlight colours are derived from the tint, so each shape keeps its
        // item's hue.
        var fill = item.Tint;
        var shade = fill.Darkened(0.35f);
        var highlight = fill.Lightened(0.25f);

        // Parts are listed in drawing order: where parts overlap, the later part is on top.
        return item.Shape switch
        {
            // An ore, chip, tool or card: a rounded tile crossed by two shaded strokes.
            ItemShape.Crate => [new Part(p => RoundedBox(p, new Vector2(0.62f, 0.58f), 0.08f), fill),
                                new Part(p => Segment(p, new Vector2(-0.62f, 0.58f), new Vector2(0.62f, -0.58f), 0.05f), shade),
                                new Part(p => Segment(p, new Vector2(-0.62f, -0.58f), new Vector2(0.62f, 0.58f), 0.05f), shade)],

            // A lump; a lit spot so it reads as round.
            ItemShape.Sphere => [new Part(p => Circle(p, 0.58f), fill),
                                 new Part(p => Circle(p - new Vector2(-0.18f, 0.2f), 0.14f), highlight)],

            // A bottle or extract.
            ItemShape.Cylinder => [new Part(p => RoundedBox(p - new Vector2(0, -0.05f), new Vector2(0.34f, 0.6f), 0.1f), fill),
                                   new Part(p => Ellipse(p - new Vector2(0, 0.55f), new Vector2(0.34f, 0.14f)), highlight)],

            // A round flask with a neck – a potion or a dye bottle.
            ItemShape.Flask => [new Part(p => Circle(p - new Vector2(0, -0.24f), 0.46f), fill),
                                new Part(p => RoundedBox(p - new Vector2(0, 0.44f), new Vector2(0.16f, 0.34f), OutlineWidth), fill),
                                new Part(p => RoundedBox(p - new Vector2(0, 0.74f), new Vector2(0.22f, 0.1f), 0.04f), shade)],

            // A carving blade – the whittling knife.
            ItemShape.Blade => [new Part(p => Segment(p, new Vector2(-0.52f, -0.52f), new Vector2(0.34f, 0.34f), 0.14f), highlight),
                                new Part(p => Segment(p, new Vector2(-0.72f, -0.72f), new Vector2(-0.4f, -0.4f), 0.18f), shade)],

            // A bag of fibre – the strips of bark.
            ItemShape.Pouch => [new Part(p => RoundedBox(p - new Vector2(0, -0.12f), new Vector2(0.56f, 0.46f), 0.18f), fill),
                                new Part(p => RoundedBox(p - new Vector2(0, 0.42f), new Vector2(0.6f, 0.16f), 0.08f), shade)],

            // A cut plank, on its side.
            ItemShape.Plank => [new Part(p => RoundedBox(Rotate(p, 0.55f), new Vector2(0.72f, 0.22f), 0.1f), fill),
                                new Part(p => Ellipse(Rotate(p, 0.55f) - new Vector2(0.62f, 0), new Vector2(0.12f, 0.22f)), highlight)],

            // Any other shape: a plain block.
            _ => [new Part(p => RoundedBox(p, new Vector2(0.58f, 0.5f), 0.12f), fill),
                  new Part(p => RoundedBox(p - new Vector2(0, -0.16f), new Vector2(0.58f, 0.1f), 0.04f), shade)],
        };
    }

    // --- Signed distance fields (0 on the edge, negative inside) -------------

    private static float Circle(Vector2 point, float radius) => point.Length() - radius;

    private static float Ellipse(Vector2 point, Vector2 radii)
    {
        // Approximate SDF – exact enough for a 64px icon and cheap per pixel.
        var q = new Vector2(point.X / radii.X, point.Y / radii.Y);
        // Scaling by the smaller radius keeps the distance in icon units, so the soft edge and rim
        // stay about the same width as on the other shapes.
        return (q.Length() - 1f) * Mathf.Min(radii.X, radii.Y);
    }

    private static float RoundedBox(Vector2 point, Vector2 half, float radius)
    {
        // Adding the radius back shrinks the box by that amount, so after rounding the corners the
        // outer extent stays at half.
        var d = point.Abs() - half + Vector2.One * radius;
        return new Vector2(Mathf.Max(d.X, 0), Mathf.Max(d.Y, 0)).Length()
             + Mathf.Min(Mathf.Max(d.X, d.Y), 0) - radius;
    }

    /// <summary>A stroke along a segment – a blade, a handle, a diagonal across a tile.</summary>
    private static float Segment(Vector2 point, Vector2 from, Vector2 to, float radius)
    {
        var along = to - from;
        var offset = point - from;
        // Clamping t keeps the nearest point on the segment, so the ends come out rounded. A
        // zero-length segment divides zero by zero here.
        float t = Mathf.Clamp(offset.Dot(along) / along.Dot(along), 0, 1);
        return (offset - along * t).Length() - radius;
    }

    private static Vector2 Rotate(Vector2 point, float radians) => point.Rotated(radians);
}
