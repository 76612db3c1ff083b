using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Items;

namespace Zalteno.Core.Client.Inventory;

/// <summary>
/// Procedurally rasterises each item kind's icon at runtime instead of shipping a
/// hand-drawn texture per item. <see cref="ItemDefinition.Shape"/> picks the silhouette
/// and <see cref="ItemDefinition.Tint"/> the colour.
///
/// The shape is described analytically (signed-distance functions per part) rather
/// than authored as coordinates, so adding more shapes means adding a few primitives.
/// </summary>
public static class ItemIcons
{
    const int Size = 64;
    const float EdgeSoftness = 0.02f;
    const float OutlineWidth = 0.06f;

    /// <summary>
    /// Keyed by item Id only, so a changed Shape or Tint keeps the old icon until Clear is called.
    /// </summary>
    static readonly Dictionary<string, Texture2D> Cache = new();

    public static Texture2D For(ItemDefinition item)
    {
        if (Cache.TryGetValue(item.Id, out var cached))
            return cached;
        // A definition may point at its own art (`IconPath`) instead of being drawn
        // procedurally; otherwise the analytic shading below is used.
        var texture = item.IconPath.Length > 0 && ResourceLoader.Exists(item.IconPath)
            ? GD.Load<Texture2D>(item.IconPath)
            : Draw(item);
        Cache[item.Id] = texture;
        return texture;
    }

    /// <summary>Drop memoised icons so they are rebuilt on the next request.</summary>
    public static void Clear() => Cache.Clear();

    static Texture2D Draw(ItemDefinition item)
    {
        var parts = Parts(item);
        var image = Image.CreateEmpty(Size, Size, false, Image.Format.Rgba8);
        for (var y = 0; y < Size; y++)
        {
            for (var x = 0; x < Size; x++)
            {
                // Maps pixel centres to [-1, 1] with +Y up, e.g. x=0 gives -0.984, x=63 gives
                // 0.984 and row 0 gives Y=0.984.
                var point = new Vector2((x + 0.5f) / Size * 2f - 1f, 1f - (y + 0.5f) / Size * 2f);
                image.SetPixel(x, y, Sample(parts, point));
            }
        }
        return ImageTexture.CreateFromImage(image);
    }

    static Color Sample(Part[] parts, Vector2 point)
    {
        // Parts merge as a union: the smallest distance sets the silhouette, and a point inside
        // several parts takes the colour of the last one listed, so later parts paint over earlier ones.
        var nearest = float.MaxValue;
        var colour = Colors.Transparent;
        var inside = false;
        foreach (var part in parts)
        {
            var distance = part.Distance(point);
            if (distance < 0f)
            {
                inside = true;
                colour = part.Colour;
            }
            else if (!inside && distance < nearest)
            {
                colour = part.Colour;
            }
            if (distance < nearest)
                nearest = distance;
        }
        // Pixels within the outline width of the edge become a dark silhouette outline;
        // the interior gets a fixed highlight lit from the upper left.
        var coverage = Mathf.Clamp((EdgeSoftness - nearest) / 0.04f, 0f, 1f);
        // Coverage runs from 0 at distance 0.02 to 1 at -0.02, e.g. 0.5 exactly on the edge;
        // anything further out is skipped as fully transparent.
        if (coverage <= 0f)
            return Colors.Transparent;
        // The outline band covers everything from 0.06 inside the edge out to the soft fringe.
        if (nearest > -OutlineWidth)
        {
            colour = colour.Darkened(0.55f);
        }
        else
        {
            // Brightest toward the upper left, e.g. (-1, 1) gives 0.885, the centre 0.5 and (1,
            // -1) 0.115.
            var highlight = (float)Mathf.Clamp(0.5 + (point.Y * 0.7 - point.X * 0.4) * 0.35, 0, 1);
            colour = colour.Lerp(colour.Lightened(0.35f), highlight);
        }
        // Coverage replaces the colour's alpha, so any alpha in the item's Tint never reaches the
        // icon.
        colour.A = coverage;
        return colour;
    }

    static Part[] Parts(ItemDefinition item)
    {
        var fill = item.Tint;
        var shade = fill.Darkened(0.35f);
        var highlight = fill.Lightened(0.25f);

        // Any shape without its own case gets the generic box with a darker band.
        return item.Shape switch
        {
            ItemShape.Crate => new[]
            {
                new Part(p => RoundedBox(p, new Vector2(0.62f, 0.58f), 0.08f), fill),
                new Part(p => Segment(p, new Vector2(-0.62f, 0.58f), new Vector2(0.62f, -0.58f), 0.05f), shade),
                new Part(p => Segment(p, new Vector2(-0.62f, -0.58f), new Vector2(0.62f, 0.58f), 0.05f), shade),
            },
            ItemShape.Sphere => new[]
            {
                new Part(p => Circle(p, 0.58f), fill),
                new Part(p => Circle(p - new Vector2(-0.18f, 0.2f), 0.14f), highlight),
            },
            ItemShape.Cylinder => new[]
            {
                new Part(p => RoundedBox(p - new Vector2(0, -0.05f), new Vector2(0.34f, 0.6f), 0.1f), fill),
                new Part(p => Ellipse(p - new Vector2(0, 0.55f), new Vector2(0.34f, 0.14f)), highlight),
            },
            ItemShape.Flask => new[]
            {
                new Part(p => Circle(p - new Vector2(0, -0.24f), 0.46f), fill),
                new Part(p => RoundedBox(p - new Vector2(0, 0.44f), new Vector2(0.16f, 0.34f), OutlineWidth), fill),
                new Part(p => RoundedBox(p - new Vector2(0, 0.74f), new Vector2(0.22f, 0.1f), 0.04f), shade),
            },
            ItemShape.Blade => new[]
            {
                new Part(p => Segment(p, new Vector2(-0.52f, -0.52f), new Vector2(0.34f, 0.34f), 0.14f), highlight),
                new Part(p => Segment(p, new Vector2(-0.72f, -0.72f), new Vector2(-0.4f, -0.4f), 0.18f), shade),
            },
            ItemShape.Pouch => new[]
            {
                new Part(p => RoundedBox(p - new Vector2(0, -0.12f), new Vector2(0.56f, 0.46f), 0.18f), fill),
                new Part(p => RoundedBox(p - new Vector2(0, 0.42f), new Vector2(0.6f, 0.16f), 0.08f), shade),
            },
            ItemShape.Plank => new[]
            {
                new Part(p => RoundedBox(Rotate(p, 0.55f), new Vector2(0.72f, 0.22f), 0.1f), fill),
                new Part(p => Ellipse(Rotate(p, 0.55f) - new Vector2(0.62f, 0), new Vector2(0.12f, 0.22f)), highlight),
            },
            _ => new[]
            {
                new Part(p => RoundedBox(p, new Vector2(0.58f, 0.5f), 0.12f), fill),
                new Part(p => RoundedBox(p - new Vector2(0, -0.16f), new Vector2(0.58f, 0.1f), 0.04f), shade),
            },
        };
    }

    /// <summary>
    /// Distance takes a point in icon space ([-1, 1], +Y up) and returns a signed distance.
    /// </summary>
    readonly record struct Part(Func<Vector2, float> Distance, Color Colour);

    // Signed-distance primitives: negative inside, positive outside.

    static float Circle(Vector2 point, float radius) => (float)(point.Length() - radius);

    static float Ellipse(Vector2 point, Vector2 radii)
    {
        var scaled = new Vector2(point.X / radii.X, point.Y / radii.Y);
        // Scaling by the smaller radius makes this an approximate distance only; both radii must
        // be non-zero.
        return (float)((scaled.Length() - 1f) * Mathf.Min(radii.X, radii.Y));
    }

    static float RoundedBox(Vector2 point, Vector2 half, float radius)
    {
        // The corner radius is taken off the half extents, so the outer size stays at half and the
        // radius should not exceed the smaller half extent.
        var q = point.Abs() - half + Vector2.One * radius;
        return (float)(new Vector2(Mathf.Max(q.X, 0), Mathf.Max(q.Y, 0)).Length()
            + Mathf.Min(Mathf.Max(q.X, q.Y), 0) - radius);
    }

    static float Segment(Vector2 point, Vector2 from, Vector2 to, float radius)
    {
        var along = to - from;
        var offset = point - from;
        // Clamping t keeps the closest point on the segment's ends, and from must differ from to
        // or the division is by zero.
        var t = (float)Mathf.Clamp(offset.Dot(along) / along.Dot(along), 0, 1);
        return (float)((offset - along * t).Length() - radius);
    }

    /// <summary>
    /// Rotating the sample point turns the drawn shape by the opposite angle.
    /// </summary>
    static Vector2 Rotate(Vector2 point, float radians) => point.Rotated(radians);
}
