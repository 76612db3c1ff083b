using System;
using Godot;

namespace Zalteno.Core.Client.Widgets;

/// <summary>
/// Shared glyphs — the icon badges of the status rail and the small icons throughout the client UI.
/// Drawn as vector shapes fit to their bounds, with dark cut-outs where a glyph needs inner detail.
/// </summary>
public static class UiGlyphs
{
    /// <summary>A status effect's icon badge — one per effect the player can carry at once.</summary>
    public enum BadgeIcon
    {
        Frost,
        Rain,
        Panic,
        Exhaust,
        Warmth,
        Blood,
        Starving,
        Parched,
        Pain,
        Attuned,
        Flame,
        Heat,
        Cozy
    }

    /// <summary>
    /// Ink for cut-outs. It is drawn over a glyph already filled in col, so every cut-out must come
    /// after its fill.
    /// </summary>
    private static readonly Color Cut = new(0.08f, 0.09f, 0.12f, 0.92f);

    /// <summary>
    /// Draws the badge icon for one status effect, fit to <paramref name="size"/> (a uniform centre-fit
    /// within each axis's own range) and drawn in <paramref name="col"/>.
    /// </summary>
    public static void Badge(CanvasItem ci, BadgeIcon icon, Vector2 size, Color col)
    {
        // An int cast to BadgeIcon outside the declared values reaches default and throws, rather
        // than drawing nothing.
        switch (icon)
        {
            case BadgeIcon.Frost: Snowflake(ci, size, col); break;
            case BadgeIcon.Rain: Rain(ci, size, col); break;
            case BadgeIcon.Panic: Spiral(ci, size, col); break;
            case BadgeIcon.Exhaust: Chevrons(ci, size, col); break;
            case BadgeIcon.Warmth: Sun(ci, size, col); break;
            case BadgeIcon.Blood: BloodDrop(ci, size, col); break;
            case BadgeIcon.Starving: EmptyBowl(ci, size, col); break;
            case BadgeIcon.Parched: EmptyGlass(ci, size, col); break;
            case BadgeIcon.Pain: PainBurst(ci, size, col); break;
            case BadgeIcon.Attuned: Spire(ci, size, col); break;
            case BadgeIcon.Flame: Flame(ci, size, col); break;
            case BadgeIcon.Heat: Heat(ci, size, col); break;
            case BadgeIcon.Cozy: Cozy(ci, size, col); break;
            default: throw new ArgumentOutOfRangeException(nameof(icon), icon, "no glyph for this badge");
        }
    }

    /// <summary>A centred heart (filled lobes + point) — the rail health mark.</summary>
    public static void Heart(CanvasItem ci, Vector2 size, Color col)
    {
        // The shortest side sets the scale, so circles and strokes stay round in a non-square box.
        // A zero or negative side draws nothing.
        float s = Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        Vector2 c = size * 0.5f;
        // The stroke is 4% of s, clamped to 0.6–1.4 px. For example, s = 24 gives 0.96 px, and any
        // s from 35 up gives 1.4 px. The same clamp recurs in the other glyphs.
        float r = s * 0.44f, stroke = Mathf.Clamp(s * 0.04f, 0.6f, 1.4f);
        Vector2[] pts = new Vector2[32];
        // Thirty-two samples over one full turn. The last point stops short of t = Tau, and the
        // polygon closes back to t = 0.
        for (var i = 0; i < 32; i++)
        {
            float t = i * Mathf.Tau / 32f;
            float flip = Mathf.Sin(t);
            // The curve's x spans ±16 and its y spans roughly -12 to 17, so dividing by 17 keeps
            // the heart within about ±r of centre.
            float xr = 16f * flip * flip * flip;   // parametric heart curve, normalised by its span
            float yr = -(13f * Mathf.Cos(t) - 5f * Mathf.Cos(2f * t) - 2f * Mathf.Cos(3f * t) - Mathf.Cos(4f * t));
            // The extra 0.12r moves every point down, shifting the shape vertically within the
            // box.
            pts[i] = new Vector2(c.X + xr / 17f * r, c.Y + yr / 17f * r + r * 0.12f);
        }
        DrawSmoothPolygon(ci, pts, col, stroke);
    }

    /// <summary>A centred lightning bolt — the rail stamina mark.</summary>
    public static void Bolt(CanvasItem ci, Vector2 size, Color col)
    {
        float s = Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        // The six points run down the bolt's left edge to the bottom tip, then back up its right
        // edge. The pairs at y 0.54 and 0.44 form the horizontal steps of the zigzag.
        var pts = new[] { At(size, 0.60f, 0.04f), At(size, 0.24f, 0.54f), At(size, 0.46f, 0.54f), At(size, 0.38f, 0.96f), At(size, 0.78f, 0.44f), At(size, 0.56f, 0.44f) };
        float stroke = Mathf.Clamp(s * 0.04f, 0.6f, 1.4f);
        DrawSmoothPolygon(ci, pts, col, stroke);
    }

    /// <summary>A brain — a rounded puff, detail folds and sulci drawn as strokes so it reads at small sizes.</summary>
    public static void Mind(CanvasItem ci, Vector2 size, Color col)
    {
        float s = Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;

        // rounded puff — cortical lobes on top, the temporal bulge, and the cerebellum as one outline
        var outline = new[]
        {
            At(size, 0.13f, 0.45f),
            At(size, 0.1341f, 0.3781f), At(size, 0.1554f, 0.3186f), At(size, 0.1898f, 0.2722f), At(size, 0.2327f, 0.2391f),
            At(size, 0.28f, 0.22f), At(size, 0.323f, 0.2082f), At(size, 0.3675f, 0.1973f), At(size, 0.4125f, 0.1883f), At(size, 0.457f, 0.1822f), At(size, 0.5f, 0.18f), At(size, 0.5479f, 0.1824f), At(size, 0.5954f, 0.1896f), At(size, 0.6418f, 0.2016f), At(size, 0.6869f, 0.2184f),
            At(size, 0.73f, 0.24f), At(size, 0.7791f, 0.2698f), At(size, 0.8163f, 0.3081f), At(size, 0.8413f, 0.3538f), At(size, 0.8537f, 0.4052f), At(size, 0.8534f, 0.4611f), At(size, 0.84f, 0.52f), At(size, 0.8004f, 0.5344f), At(size, 0.763f, 0.5422f), At(size, 0.73f, 0.55f),   // frontal/temporal to the base of the occipital bulge
            At(size, 0.759f, 0.5908f), At(size, 0.7625f, 0.6364f), At(size, 0.7415f, 0.6796f), At(size, 0.697f, 0.7132f), At(size, 0.63f, 0.73f), At(size, 0.5744f, 0.737f), At(size, 0.5375f, 0.7563f), At(size, 0.5119f, 0.7848f), At(size, 0.49f, 0.82f), At(size, 0.4533f, 0.8193f), At(size, 0.4233f, 0.8141f),   // cerebellum hump
            At(size, 0.4f, 0.8f), At(size, 0.3673f, 0.7846f), At(size, 0.3206f, 0.7707f), At(size, 0.2654f, 0.7525f), At(size, 0.2067f, 0.7242f), At(size, 0.15f, 0.68f), At(size, 0.1455f, 0.6241f), At(size, 0.1588f, 0.5775f), At(size, 0.1852f, 0.5422f), At(size, 0.22f, 0.52f), At(size, 0.17f, 0.4996f), At(size, 0.14f, 0.477f),
        };
        float outlineStroke = Mathf.Clamp(s * 0.04f, 0.6f, 1.4f);
        DrawSmoothPolygon(ci, outline, col, outlineStroke);

        // The cleft and the lateral line use this heavier width. The other folds use the thinner
        // sulcus width.
        float cleft = Mathf.Clamp(s * 0.046f, 1.3f, 2.6f); // the longitudinal cleft, heavier
        float sulcus = Mathf.Clamp(s * 0.038f, 1.1f, 2.2f);

        // This starts on the outline vertex at (0.73, 0.55), so the cleft runs from the edge into
        // the brain without a gap.
        var cleftPts = new[] { At(size, 0.73f, 0.55f), At(size, 0.6512f, 0.5349f), At(size, 0.5724f, 0.5154f), At(size, 0.496f, 0.4946f), At(size, 0.4244f, 0.4751f), At(size, 0.36f, 0.46f) };
        // The folds are stroked in Cut after the fill, so they read as grooves cut into the shape.
        ci.DrawPolyline(cleftPts, Cut, cleft, antialiased: true);

        // This starts at the outline's top vertex (0.5, 0.18), so the groove opens at the top
        // edge.
        var longSulcus = new[] { At(size, 0.5f, 0.18f), At(size, 0.4833f, 0.2442f), At(size, 0.4637f, 0.3037f), At(size, 0.4423f, 0.3614f), At(size, 0.42f, 0.42f) };
        ci.DrawPolyline(longSulcus, Cut, sulcus, antialiased: true);

        var rightSulcus = new[] { At(size, 0.68f, 0.24f), At(size, 0.6616f, 0.3103f), At(size, 0.6825f, 0.3675f), At(size, 0.7222f, 0.4059f), At(size, 0.76f, 0.42f) };
        ci.DrawPolyline(rightSulcus, Cut, sulcus, antialiased: true);

        var lobeSulcus = new[] { At(size, 0.32f, 0.21f), At(size, 0.287f, 0.283f), At(size, 0.2513f, 0.3362f), At(size, 0.2173f, 0.3689f), At(size, 0.19f, 0.38f) };
        ci.DrawPolyline(lobeSulcus, Cut, sulcus, antialiased: true);

        var lateral = new[] { At(size, 0.22f, 0.52f), At(size, 0.2766f, 0.5391f), At(size, 0.3275f, 0.5675f), At(size, 0.3747f, 0.6072f), At(size, 0.42f, 0.66f) };
        ci.DrawPolyline(lateral, Cut, cleft, antialiased: true);

        var temporal = new[] { At(size, 0.18f, 0.68f), At(size, 0.232f, 0.6861f), At(size, 0.2812f, 0.6913f), At(size, 0.3248f, 0.6983f), At(size, 0.36f, 0.71f) };
        ci.DrawPolyline(temporal, Cut, sulcus, antialiased: true);
    }

    /// <summary>A bitten morsel — the hunger mark: a blob with a bite taken out on the left.</summary>
    public static void Morsel(CanvasItem ci, Vector2 size, Color col)
    {
        float s = Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        // 16-point blob, the bite cut into its left side
        var blob = new[] {
            At(size, 0.16f, 0.38f), At(size, 0.12f, 0.44f), At(size, 0.18f, 0.50f), At(size, 0.12f, 0.56f),
            At(size, 0.16f, 0.62f), At(size, 0.24f, 0.62f), At(size, 0.38f, 0.58f), At(size, 0.48f, 0.74f),
            At(size, 0.66f, 0.80f), At(size, 0.82f, 0.70f), At(size, 0.90f, 0.50f), At(size, 0.82f, 0.30f),
            At(size, 0.66f, 0.20f), At(size, 0.48f, 0.26f), At(size, 0.38f, 0.42f), At(size, 0.24f, 0.38f),
        };
        float stroke = Mathf.Clamp(s * 0.04f, 0.6f, 1.4f);
        DrawSmoothPolygon(ci, blob, col, stroke);
    }

    /// <summary>
    /// A teardrop centred on the bounds — the water meter's bar glyph: a round base with the point
    /// rising straight up. The base arc meets the point tangentially, so the mark stays smooth at icon size.
    /// </summary>
    public static void Droplet(CanvasItem ci, Vector2 size, Color col)
        => Droplet(ci, size * 0.5f, Mathf.Min(size.X, size.Y) * 0.42f, col);

    /// <summary>
    /// Three splash bubbles — the water meter's pill glyph: outline bubbles of falling size,
    /// a large one low on the left, a middle one up right and a small one up left.
    /// </summary>
    public static void Bubbles(CanvasItem ci, Vector2 size, Color col)
    {
        float s = Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        Vector2 c = size * 0.5f;
        // The three radii fall 0.25s, 0.18s and 0.11s from the large bubble to the small one.
        DrawBubble(ci, new Vector2(c.X - s * 0.14f, c.Y + s * 0.16f), s * 0.25f, col);
        DrawBubble(ci, new Vector2(c.X + s * 0.20f, c.Y - s * 0.16f), s * 0.18f, col);
        DrawBubble(ci, new Vector2(c.X - s * 0.20f, c.Y - s * 0.26f), s * 0.11f, col);
    }

    // a bubble as its rail mark: a faint tint of the ink, an outline ring, and a shine dot up-left
    private static void DrawBubble(CanvasItem ci, Vector2 centre, float r, Color col)
    {
        // A zero or negative radius draws nothing.
        if (r <= 0f) return;
        // This is a faint fill, 28% of the ink's own alpha, so the ring reads as an outline.
        var tint = col; tint.A = col.A * 0.28f;
        ci.DrawCircle(centre, r, tint);
        float stroke = Mathf.Clamp(r * 0.24f, 1.1f, 2.4f);
        // The ring is pulled in by 0.4 of its width so most of the stroke falls inside r. The Max
        // keeps the radius positive for tiny bubbles.
        ci.DrawArc(centre, Mathf.Max(0.5f, r - stroke * 0.4f), 0f, Mathf.Tau, 24, col, stroke, antialiased: true);
        // Below a 2.5 px radius the shine dot is skipped, since it would be too small to show.
        if (r < 2.5f) return;
        float shine = r * 0.26f;
        ci.DrawCircle(new Vector2(centre.X - r * 0.36f, centre.Y - r * 0.36f), shine,
            new Color(col, col.A * 0.9f));
    }

    /// <summary>A classic thermometer — the cold meter's bar glyph: a shaft, a bulb, a cut-out well and three ticks.</summary>
    public static void Thermometer(CanvasItem ci, Vector2 size, Color col)
    {
        float s = Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        Vector2 c = size * 0.5f;
        // the bulb sits left of centre so the ticks on the shaft's right keep clear of a
        // digit set to the bar's right
        var bulb = new Vector2(c.X - s * 0.06f, c.Y + s * 0.24f);
        float bulbR = s * 0.20f, shaftW = s * 0.18f;
        float top = c.Y - s * 0.36f, bottom = bulb.Y;
        // The shaft runs from top down to the bulb's centre, so the bulb covers its lower end.
        ci.DrawRect(new Rect2(bulb.X - shaftW * 0.5f, top, shaftW, bottom - top), col);
        // A round cap sits on the shaft top, half the shaft width wide.
        ci.DrawCircle(new Vector2(bulb.X, top), shaftW * 0.5f, col);
        ci.DrawCircle(bulb, bulbR, col);
        // the well — the meter's Cut ink, like every other glyph's cut-outs
        float innerW = shaftW * 0.44f;
        // The well must come after the shaft and bulb fills. It begins 0.08s below the top and
        // covers 68% of the shaft's length.
        ci.DrawRect(new Rect2(bulb.X - innerW * 0.5f, top + s * 0.08f, innerW, (bottom - top) * 0.68f), Cut);
        ci.DrawCircle(bulb, bulbR * 0.44f, Cut);
        // three tick marks on the shaft's right
        float stroke = Mathf.Clamp(s * 0.09f, 1.1f, 2.2f);
        // The ticks start 0.04s clear of the shaft's right edge.
        float tickL = bulb.X + shaftW * 0.5f + s * 0.04f, tickLen = s * 0.14f;
        // Ticks are 0.14s apart, counted down from the shaft top.
        foreach (float ty in new[] { top + s * 0.10f, top + s * 0.24f, top + s * 0.38f })
            ci.DrawLine(new Vector2(tickL, ty), new Vector2(tickL + tickLen, ty), col, stroke, antialiased: true);
    }

    /// <summary>A six-armed snowflake — the cold status, and the stiff-hands band.</summary>
    public static void Snowflake(CanvasItem ci, Vector2 size, Color col)
    {
        float s = Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        Vector2 c = size * 0.5f;
        float r = s * 0.46f, w = Mathf.Clamp(r * 0.16f, 1.2f, 2.4f);
        ci.DrawCircle(c, w * 0.95f, col);
        for (var i = 0; i < 6; i++)
        {
            float a = i * Mathf.Tau / 6f;
            var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            var tip = c + dir * r;
            ci.DrawLine(c, tip, col, w, antialiased: true);
            // Each fork sits at 58% of the arm's length, with branches of 0.32r.
            Vector2 fork = c + dir * r * 0.58f;  // a two-point fork on each arm
            for (int side = -1; side <= 1; side += 2)
            {
                // The branches leave at ±0.88 rad, about 50°, from the arm.
                float fa = a + side * 0.88f;
                ci.DrawLine(fork, fork + new Vector2(Mathf.Cos(fa), Mathf.Sin(fa)) * r * 0.32f, col, w * 0.82f, antialiased: true);
            }
        }
    }

    /// <summary>Slanted rain strokes over a droplet — the rain status.</summary>
    public static void Rain(CanvasItem ci, Vector2 size, Color col)
    {
        float s = Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        float w = Mathf.Clamp(s * 0.11f, 1.3f, 2.4f);
        // The streaks use 70% of the ink's alpha, so the solid droplet drawn after them stands
        // out.
        var rail = new Color(col, col.A * 0.7f);
        ci.DrawLine(At(size, 0.14f, 0.12f), At(size, 0.32f, 0.52f), rail, w, antialiased: true);
        ci.DrawLine(At(size, 0.44f, 0.06f), At(size, 0.58f, 0.34f), rail, w * 0.85f, antialiased: true);
        ci.DrawLine(At(size, 0.74f, 0.10f), At(size, 0.90f, 0.48f), rail, w, antialiased: true);
        Droplet(ci, new Vector2(size.X * 0.52f, size.Y * 0.58f), s * 0.28f, col);
    }

    /// <summary>A lifted blood drop over a flat pool — blood loss.</summary>
    public static void BloodDrop(CanvasItem ci, Vector2 size, Color col)
    {
        float s = Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        Droplet(ci, new Vector2(size.X * 0.5f, size.Y * 0.34f), s * 0.28f, col);
        var pool = new Vector2[20];
        var c = new Vector2(size.X * 0.5f, size.Y * 0.82f);
        // A wide, flat ellipse, with half-width 0.38s and half-height 0.14s.
        float big = s * 0.38f, small = s * 0.14f;
        for (var i = 0; i < 20; i++)
        {
            float a = i * Mathf.Tau / 20f;
            // The wobble makes the pool 6% wider at the ends (a = 0, π) and 6% narrower at the top
            // and bottom (a = π/2).
            float wob = 1f + 0.06f * Mathf.Cos(2f * a);
            pool[i] = new Vector2(c.X + Mathf.Cos(a) * big * wob, c.Y + Mathf.Sin(a) * small * wob);
        }
        float stroke = Mathf.Clamp(s * 0.04f, 0.6f, 1.4f);
        DrawSmoothPolygon(ci, pool, col, stroke);   // the pool
    }

    /// <summary>A tight spiral — the panic status.</summary>
    public static void Spiral(CanvasItem ci, Vector2 size, Color col)
    {
        float s = Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        Vector2 c = size * 0.5f;
        float rmax = s * 0.44f;
        var pts = new Vector2[28];
        // One and three quarter turns.
        const float sweep = 1.75f * Mathf.Tau;
        for (var i = 0; i < 28; i++)
        {
            // Dividing by 27 makes u run from 0 to 1 inclusive, so the last point reaches rmax.
            float u = i / 27f;
            float a = u * sweep;
            // The radius grows from 8% of rmax at the centre to the full rmax, so the first point
            // stays off-centre.
            float rr = rmax * (0.08f + u * 0.92f);
            pts[i] = new Vector2(c.X + Mathf.Cos(a) * rr, c.Y + Mathf.Sin(a) * rr);
        }
        float w = Mathf.Clamp(rmax * 0.18f, 1.4f, 2.6f);
        ci.DrawPolyline(pts, col, w, antialiased: true);
    }

    /// <summary>An eight-point jagged star — aching pain.</summary>
    public static void PainBurst(CanvasItem ci, Vector2 size, Color col)
    {
        float s = Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        Vector2 c = size * 0.5f;
        float r = s * 0.48f;
        var pts = new Vector2[16];
        for (var i = 0; i < pts.Length; i++)
        {
            // Sixteen vertices π/8 apart. Even vertices are the eight tips and odd vertices are
            // the notches.
            float a = i * Mathf.Pi / 8f;
            // Notch depth alternates between 0.34r and 0.46r (i = 1 gives 0.34, i = 3 gives 0.46),
            // which makes the star jagged.
            float rr = i % 2 == 0 ? r : r * (0.34f + 0.12f * ((i / 2) % 2));
            pts[i] = new Vector2(c.X + Mathf.Cos(a) * rr, c.Y + Mathf.Sin(a) * rr);
        }
        float stroke = Mathf.Clamp(s * 0.04f, 0.6f, 1.4f);
        DrawSmoothPolygon(ci, pts, col, stroke);
    }

    /// <summary>Two stacked chevrons — the exhaust status.</summary>
    public static void Chevrons(CanvasItem ci, Vector2 size, Color col)
    {
        float s = Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        float w = Mathf.Clamp(s * 0.15f, 1.6f, 3f);
        for (var i = 0; i < 2; i++)
        {
            // The two chevron tops are at y 0.16 and 0.50, and their points at 0.44 and 0.78.
            float y = 0.16f + i * 0.34f;
            ci.DrawPolyline([At(size, 0.18f, y), At(size, 0.5f, y + 0.28f), At(size, 0.82f, y)], col, w, antialiased: true);
        }
    }

    /// <summary>A filled sun with eight rays — the warmth status.</summary>
    public static void Sun(CanvasItem ci, Vector2 size, Color col)
    {
        float s = Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        Vector2 c = size * 0.5f;
        float r = s * 0.46f;
        // The core radius is 0.42r. The rays start at 0.6r, leaving a gap around the core.
        ci.DrawCircle(c, r * 0.42f, col);
        float w = Mathf.Clamp(r * 0.16f, 1.3f, 2.6f);
        for (var i = 0; i < 8; i++)
        {
            float a = i * Mathf.Tau / 8f;
            Vector2 dir = new(Mathf.Cos(a), Mathf.Sin(a));
            bool long_ray = i % 2 == 0;
            // Even rays reach the full r and odd rays reach 0.82r, alternating long and short.
            float r1 = r * (long_ray ? 1.00f : 0.82f);
            float ww = long_ray ? w : w * 0.85f;
            ci.DrawLine(c + dir * (r * 0.6f), c + dir * r1, col, ww, antialiased: true);
        }
    }

    /// <summary>An empty bowl — the hunger status: a dish with flared rims and nothing left in it.</summary>
    public static void EmptyBowl(CanvasItem ci, Vector2 size, Color col)
    {
        float s = Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        var c = new Vector2(size.X * 0.5f, size.Y * 0.38f);
        float half = s * 0.42f;
        float stroke = Mathf.Clamp(half * 0.26f, 1.8f, 3.2f);
        // The samples array has two extra slots for the rim points at each end.
        const int samples = 14;
        var pts = new Vector2[samples + 2];
        // The left rim flares 12% past the bowl's half-width and sits 0.28·half above the bowl's
        // centre line.
        pts[0] = new Vector2(c.X - half * 1.12f, c.Y - half * 0.28f);
        for (var i = 0; i < samples; i++)
        {
            // Dividing by samples - 1 makes t run exactly from 0 to π. Cos then takes x from the
            // left edge to the right edge, and sin drops the curve below c.
            float t = Mathf.Pi * i / (samples - 1);
            pts[i + 1] = new Vector2(c.X - Mathf.Cos(t) * half, c.Y + Mathf.Sin(t) * half * 0.95f);
        }
        // This mirrors the left rim on the right.
        pts[samples + 1] = new Vector2(c.X + half * 1.12f, c.Y - half * 0.28f);
        ci.DrawPolyline(pts, col, stroke, antialiased: true);
        // the stand
        ci.DrawLine(new Vector2(c.X - half * 0.36f, size.Y * 0.88f), new Vector2(c.X + half * 0.36f, size.Y * 0.88f),
            col, stroke * 0.9f, antialiased: true);
    }

    /// <summary>A tapered empty glass — the parched thirst status: wide at the rim, narrow at the base, drained dry.</summary>
    public static void EmptyGlass(CanvasItem ci, Vector2 size, Color col)
    {
        float s = Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;

        // tapered glass outline: top-left rim -> taper to base -> top-right rim, then a stand stroke.
        var outline = new[]
        {
            At(size, 0.20f, 0.14f),
            At(size, 0.28f, 0.86f),   // base left
            At(size, 0.72f, 0.86f),   // base right
            At(size, 0.80f, 0.14f),   // rim right
        };

        float lip = Mathf.Clamp(s * 0.13f, 1.6f, 2.8f);
        // An open polyline, so the glass shows no stroke across its top.
        ci.DrawPolyline(outline, col, lip, antialiased: true);

        // foot/stand
        ci.DrawLine(At(size, 0.33f, 0.72f), At(size, 0.67f, 0.72f), col, lip * 0.85f, antialiased: true);
    }

    /// <summary>A tapered spire over a base bar, flanked by two side arcs — the Attuned status band.</summary>
    public static void Spire(CanvasItem ci, Vector2 size, Color col)
    {
        float s = Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        var spires = new[]
        {
            At(size, 0.50f, 0.08f), At(size, 0.58f, 0.18f), At(size, 0.62f, 0.74f), At(size, 0.38f, 0.74f), At(size, 0.42f, 0.18f),
        };
        float outlineStroke = Mathf.Clamp(s * 0.04f, 0.6f, 1.4f);
        DrawSmoothPolygon(ci, spires, col, outlineStroke);
        // A long bar across the bottom as the base-platform.
        ci.DrawLine(At(size, 0.26f, 0.80f), At(size, 0.74f, 0.80f), col, Mathf.Clamp(s * 0.11f, 1.6f, 2.8f), antialiased: true);
        // Small side arcs around the spire (a flick of energy).
        float arcW = Mathf.Clamp(s * 0.08f, 1.2f, 2f);
        for (int side = -1; side <= 1; side += 2)
        {
            Vector2 center = new Vector2(size.X * 0.5f, size.Y * 0.44f);
            const float radius = 0.4f;
            const float arcSpan = 1.1f;
            // Each arc spans 1.1 rad, centred on angle 0 on the right and π on the left, so the
            // two mirror each other around the spire.
            float start = side > 0 ? -0.55f : Mathf.Pi - 0.55f;
            ci.DrawArc(center, s * radius, start, start + arcSpan, 12, col, arcW, antialiased: true);
        }
    }

    /// <summary>A teardrop flame with a cut-out inner pupil — the Burning status.</summary>
    public static void Flame(CanvasItem ci, Vector2 size, Color col)
    {
        float s = Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        // outer flicker outline
        var outerPts = new[]
        {
            At(size, 0.50f, 0.06f), At(size, 0.65f, 0.26f), At(size, 0.80f, 0.44f),
            At(size, 0.84f, 0.68f), At(size, 0.72f, 0.90f), At(size, 0.50f, 0.96f),
            At(size, 0.28f, 0.90f), At(size, 0.16f, 0.68f), At(size, 0.20f, 0.44f),
            At(size, 0.35f, 0.32f), At(size, 0.38f, 0.48f), At(size, 0.44f, 0.26f),
        };
        float outerStroke = Mathf.Clamp(s * 0.04f, 0.6f, 1.4f);
        // The outline dips back inward at (0.35, 0.32) and (0.38, 0.48) to cut a notch in the left
        // side.
        DrawSmoothPolygon(ci, outerPts, col, outerStroke);
        // inner cut-out (teardrop pupil)
        var innerPts = new[]
        {
            At(size, 0.50f, 0.44f), At(size, 0.60f, 0.64f), At(size, 0.56f, 0.82f),
            At(size, 0.50f, 0.86f), At(size, 0.44f, 0.82f), At(size, 0.40f, 0.64f),
        };
        float innerStroke = Mathf.Clamp(s * 0.04f, 0.6f, 1.4f);
        // The pupil is drawn in Cut after the outer fill, with a lighter edge stroke.
        DrawSmoothPolygon(ci, innerPts, Cut, innerStroke * 0.8f);
    }

    /// <summary>A baseline with three wavy heat lines — the Heat-haze status.</summary>
    public static void Heat(CanvasItem ci, Vector2 size, Color col)
    {
        float s = Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        float lineW = Mathf.Clamp(s * 0.10f, 1.3f, 2.4f);
        // ground line
        ci.DrawLine(At(size, 0.10f, 0.86f), At(size, 0.90f, 0.86f), col, lineW, antialiased: true);
        // three smooth heat wisps
        var heads = new[] { 0.28f, 0.50f, 0.72f };
        const int wispSamples = 12;
        for (int h = 0; h < heads.Length; h++)
        {
            float bx = heads[h];
            var pts = new Vector2[wispSamples];
            for (int i = 0; i < wispSamples; i++)
            {
                // Dividing by wispSamples - 1 makes t reach 1, so each wisp runs from y 0.78 up to
                // 0.12.
                float t = i / (wispSamples - 1f);
                float y = Mathf.Lerp(0.78f, 0.12f, t);
                // Each wisp covers 1.5 sine cycles with a swing of ±0.08 of the width. A phase
                // shift of 1.8 rad per wisp keeps the three out of step.
                float drift = Mathf.Sin(t * Mathf.Tau * 1.5f + h * 1.8f) * 0.08f;
                pts[i] = At(size, bx + drift, y);
            }
            ci.DrawPolyline(pts, col, lineW, antialiased: true);
        }
    }

    /// <summary>A notched box with a diamond-shaped inner pocket — the Feels-cozy status.</summary>
    public static void Cozy(CanvasItem ci, Vector2 size, Color col)
    {
        float s = Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        // large box outline
        var boxPts = new[]
        {
            At(size, 0.32f, 0.14f), At(size, 0.50f, 0.28f), At(size, 0.68f, 0.14f), At(size, 0.86f, 0.46f),
            At(size, 0.82f, 0.88f), At(size, 0.50f, 0.94f), At(size, 0.18f, 0.88f), At(size, 0.14f, 0.46f),
        };
        float boxStroke = Mathf.Clamp(s * 0.04f, 0.6f, 1.4f);
        DrawSmoothPolygon(ci, boxPts, col, boxStroke);
        // cut-out inner pocket
        var heartPts = new[]
        {
            At(size, 0.50f, 0.36f), At(size, 0.58f, 0.56f), At(size, 0.50f, 0.76f), At(size, 0.42f, 0.56f),
        };
        float heartStroke = Mathf.Clamp(s * 0.04f, 0.6f, 1.4f);
        // The inner diamond is stroked in Cut after the box fill, so it reads as a hole.
        DrawSmoothPolygon(ci, heartPts, Cut, heartStroke * 0.8f);
    }

    // fills the polygon, then closes its outline and strokes it lightly so the filled edge doesn't stair-step
    private static void DrawSmoothPolygon(CanvasItem ci, Vector2[] poly, Color col, float stroke = 1f)
    {
        // Fewer than three points cannot enclose an area, so nothing is drawn.
        if (poly.Length < 3) return;
        ci.DrawColoredPolygon(poly, col);
        if (stroke > 0f)
        {
            // The copy repeats the first point at the end so the polyline closes the outline. The
            // caller's array is left unchanged.
            var closed = new Vector2[poly.Length + 1];
            Array.Copy(poly, closed, poly.Length);
            closed[poly.Length] = poly[0];
            ci.DrawPolyline(closed, col, stroke, antialiased: true);
        }
    }

    // teardrop as a polygon: a 20-point circle arc for the base, tangent at both joins to the point
    // at top centre
    private static void Droplet(CanvasItem ci, Vector2 centre, float s, Color col)
    {
        if (s <= 0f) return;
        // The tip sits 1.05s above centre and the circle centre sits 0.26s below it, so the drop
        // spans from -1.05s to about +1.02s around centre.
        float r = s * 0.76f, cy = centre.Y + s * 0.26f, tipY = centre.Y - s * 1.05f;
        float d = cy - tipY;
        // For any positive s this never triggers, because d = 1.31s while r = 0.76s. It keeps Acos
        // below from being handed a ratio of 1 or more if the proportions change.
        if (d <= r) { ci.DrawCircle(new Vector2(centre.X, cy), r, col); return; } // nearly spherical drop
        // Cut is the half-angle at which a line from the tip touches the circle: acos(r / d). For
        // example, s = 10 gives r = 7.6 and d = 13.1, so cut = acos(0.58), about 0.95 rad. The
        // clamp keeps Acos inside its domain.
        float cut = Mathf.Acos(Mathf.Clamp(r / d, 0.01f, 0.99f));
        // The tip lies straight up (angle -π/2 on screen), so the two tangent points sit at -π/2 ±
        // cut. The arc starts at the right-hand one.
        float a0 = cut - Mathf.Pi * 0.5f;
        var pts = new Vector2[21];
        for (var i = 0; i < 20; i++)
        {
            // The arc runs the long way round through the bottom, covering Tau - 2·cut. Dividing
            // by 19 makes point 19 land exactly on the left tangent point, so both joins to the
            // tip are smooth.
            float a = Mathf.Lerp(a0, a0 + Mathf.Tau - 2 * cut, i / 19f); // base arc, tangent at both joins
            pts[i] = new Vector2(centre.X + Mathf.Cos(a) * r, cy + Mathf.Sin(a) * r);
        }
        // The last vertex is the tip. The polygon closes from here back to pts[0], which is the
        // other tangent point.
        pts[20] = new Vector2(centre.X, tipY);
        float stroke = Mathf.Clamp(s * 0.05f, 0.6f, 1.4f);
        DrawSmoothPolygon(ci, pts, col, stroke);
    }

    /// <summary>
    /// This scales by each axis on its own, so At-built glyphs stretch when size isn't square.
    /// Glyphs built from c and s stay round.
    /// </summary>
    private static Vector2 At(Vector2 size, float x, float y) => new(size.X * x, size.Y * y);
}
