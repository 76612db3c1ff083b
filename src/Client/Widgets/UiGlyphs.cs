/*
 * Draws small vector icons straight onto a Godot CanvasItem, each fitted to a cell of the given
 * size with (0,0) at its top-left corner and y growing downward. Badge maps each BadgeIcon value
 * to one drawing method, while the standalone glyphs above the Frost section are called directly
 * and are never reached through Badge. Most glyphs take their scale from the shorter side of the
 * cell and place points as fractions of the cell through At. Filled shapes go through
 * DrawSmoothPolygon, and dark details are painted afterwards in the shared Cut colour, so inside
 * each glyph the fill must come before its cut-outs.
 */
using System;
using Godot;

namespace Zalteno.Core.Client.Widgets;

// The shapes behind the gameplay badges — made of lines, discs and filled polygons, with a dark
// "cut" colour for the details punched back out of a filled shape.
public static class UiGlyphs
{
    /// <summary>
    /// Each value has a case in Badge's switch, so adding a value without a matching case makes
    /// Badge throw for it.
    /// </summary>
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
        Cozy,
        Overload,
    }

    /// <summary>
    /// Painted on top of a shape that has already been filled rather than erasing it, so a detail
    /// only looks cut out because it is drawn after the fill it sits on.
    /// </summary>
    private static readonly Color Cut = new(0.08f, 0.09f, 0.12f, 0.92f);

    /// <summary>
    /// Only dispatches; the cell size, colour and target canvas pass unchanged to the chosen
    /// drawer, which does its own scaling.
    /// </summary>
    public static void Badge(CanvasItem ci, BadgeIcon icon, Vector2 size, Color col)
    {
        switch (icon)
        {
            case BadgeIcon.Frost:    Snowflake(ci, size, col); break;
            case BadgeIcon.Rain:     Rain(ci, size, col);      break;
            case BadgeIcon.Panic:    Spiral(ci, size, col);    break;
            case BadgeIcon.Exhaust:  Chevrons(ci, size, col);  break;
            case BadgeIcon.Warmth:   Sun(ci, size, col);       break;
            case BadgeIcon.Blood:    BloodDrop(ci, size, col); break;
            case BadgeIcon.Starving: EmptyBowl(ci, size, col); break;
            case BadgeIcon.Parched:  EmptyGlass(ci, size, col);break;
            case BadgeIcon.Pain:     PainBurst(ci, size, col); break;
            case BadgeIcon.Attuned:  Spire(ci, size, col);     break;
            case BadgeIcon.Flame:    Flame(ci, size, col);     break;
            case BadgeIcon.Heat:     Heat(ci, size, col);      break;
            case BadgeIcon.Cozy:     Cozy(ci, size, col);      break;
            case BadgeIcon.Overload: Weight(ci, size, col);    break;
            // Reached only by a BadgeIcon value outside the declared members, such as an integer
            // cast to the enum.
            default: throw new ArgumentOutOfRangeException(nameof(icon), icon, "no glyph for this badge");
        }
    }

    // ----- Standalone glyphs ---------------------------------------------------------------

    public static void Heart(CanvasItem ci, Vector2 size, Color col)
    {
        // As in the other glyphs, s is the shorter side of the cell, so the icon stays square and
        // inside a non-square cell; a zero or negative size draws nothing.
        float s = (float)Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        var centre = size * 0.5f;
        float r = s * 0.44f;                            // outward extent of the lobes
        // The edge stroke grows with the cell but stays within 0.6 to 1.4: s = 12 gives 0.48,
        // raised to 0.6; s = 24 gives 0.96; s = 40 gives 1.6, capped at 1.4.
        float stroke = Mathf.Clamp(s * 0.04f, 0.6f, 1.4f);
        // The textbook parametric heart — 16sin³t, 13cos t − 5cos 2t − 2cos 3t − cos 4t — with
        // its notch at the top and point at the bottom, scaled to fit the cell.
        var poly = new Vector2[32];
        int n = 32;
        for (int i = 0; i < n; i++)
        {
            // 32 evenly spaced angles over one full turn; the last one stops short of 2π, so no
            // point repeats the first.
            float t = (float)(i * Mathf.Tau / n);
            float sn = Mathf.Sin(t);
            float hx = 16f * sn * sn * sn;
            // Negated because screen y grows downward; without the sign the point would sit at the
            // top. At t = 0 the bracket is 13 − 5 − 2 − 1 = 5, giving hy = −5, the notch; at t = π
            // it is −17, giving hy = 17, the point.
            float hy = -(13f * Mathf.Cos(t) - 5f * Mathf.Cos(2f * t)
                         - 2f * Mathf.Cos(3f * t) - Mathf.Cos(4f * t));
            // Dividing by 17 brings the curve's widest reach to about r. With s = 24, r = 10.56,
            // so the point (hy = 17) lands 10.56 + 1.27 below centre and the notch about 3.1 −
            // 1.27 = 1.84 above it.
            poly[i] = new Vector2(centre.X + hx / 17f * r,
                                  centre.Y + hy / 17f * r + r * 0.12f);  // settle it under centre
        }
        DrawSmoothPolygon(ci, poly, col, stroke);
    }

    public static void Bolt(CanvasItem ci, Vector2 size, Color col)
    {
        float s = (float)Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        // Six vertices, going around once, trace the zigzag outline of the bolt: top, across to
        // the left, down to the lower tip, then back up the right side.
        var poly = new[]
        {
            At(size, 0.60f, 0.04f), At(size, 0.24f, 0.54f), At(size, 0.46f, 0.54f),
            At(size, 0.38f, 0.96f), At(size, 0.78f, 0.44f), At(size, 0.56f, 0.44f),
        };
        float stroke = Mathf.Clamp(s * 0.04f, 0.6f, 1.4f);
        DrawSmoothPolygon(ci, poly, col, stroke);
    }

    // A brain: the classic simplified outline — a jagged lobed boundary plus the inner
    // folds — as one filled shape with the folds cut out of it.
    public static void Mind(CanvasItem ci, Vector2 size, Color col)
    {
        float s = (float)Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;

        // 48 outline vertices going around once; several of them are reused below as the start or
        // end points of the fold lines, so that each fold joins the edge cleanly.
        var outline = new[]
        {
            At(size, 0.13f, 0.45f), At(size, 0.1341f, 0.3781f), At(size, 0.1554f, 0.3186f),
            At(size, 0.1898f, 0.2722f), At(size, 0.2327f, 0.2391f), At(size, 0.2800f, 0.2200f),
            At(size, 0.3230f, 0.2082f), At(size, 0.3675f, 0.1973f), At(size, 0.4125f, 0.1883f),
            At(size, 0.4570f, 0.1822f), At(size, 0.5000f, 0.1800f), At(size, 0.5479f, 0.1824f),
            At(size, 0.5954f, 0.1896f), At(size, 0.6418f, 0.2016f), At(size, 0.6869f, 0.2184f),
            At(size, 0.7300f, 0.2400f), At(size, 0.7791f, 0.2698f), At(size, 0.8163f, 0.3081f),
            At(size, 0.8413f, 0.3538f), At(size, 0.8537f, 0.4052f), At(size, 0.8534f, 0.4611f),
            At(size, 0.8400f, 0.5200f), At(size, 0.8004f, 0.5344f), At(size, 0.7630f, 0.5422f),
            At(size, 0.7300f, 0.5500f), At(size, 0.7590f, 0.5908f), At(size, 0.7625f, 0.6364f),
            At(size, 0.7415f, 0.6796f), At(size, 0.6970f, 0.7132f), At(size, 0.6300f, 0.7300f),
            At(size, 0.5744f, 0.7370f), At(size, 0.5375f, 0.7563f), At(size, 0.5119f, 0.7848f),
            At(size, 0.4900f, 0.8200f), At(size, 0.4533f, 0.8193f), At(size, 0.4233f, 0.8141f),
            At(size, 0.4000f, 0.8000f), At(size, 0.3673f, 0.7846f), At(size, 0.3206f, 0.7707f),
            At(size, 0.2654f, 0.7525f), At(size, 0.2067f, 0.7242f), At(size, 0.1500f, 0.6800f),
            At(size, 0.1455f, 0.6241f), At(size, 0.1588f, 0.5775f), At(size, 0.1852f, 0.5422f),
            At(size, 0.2200f, 0.5200f), At(size, 0.1700f, 0.4996f), At(size, 0.1400f, 0.4770f),
        };
        float stroke = Mathf.Clamp(s * 0.04f, 0.6f, 1.4f);
        // The filled outline has to be drawn before the folds, because the folds are painted over
        // it in Cut.
        DrawSmoothPolygon(ci, outline, col, stroke);

        // Folds cut back out, as dark lines — heavier for the two long sweeps, finer for the rest.
        float cutHeavy = Mathf.Clamp(s * 0.046f, 1.3f, 2.6f);
        // Both cut widths have higher floors than the outline stroke so the folds stay visible in
        // small cells: s = 24 gives 1.104 and 0.912, raised to 1.3 and 1.1.
        float cutFine = Mathf.Clamp(s * 0.038f, 1.1f, 2.2f);

        // Runs from the outline vertex at (0.73, 0.55), where the right edge turns inward, across
        // to the middle of the shape.
        var rightLobe = new[]
        {
            At(size, 0.7300f, 0.5500f), At(size, 0.6512f, 0.5349f), At(size, 0.5724f, 0.5154f),
            At(size, 0.4960f, 0.4946f), At(size, 0.4244f, 0.4751f), At(size, 0.3600f, 0.4600f),
        };
        ci.DrawPolyline(rightLobe, Cut, cutHeavy, antialiased: true);

        // Starts at the topmost outline vertex (0.5, 0.18) and runs down into the shape.
        var leftShort = new[]
        {
            At(size, 0.5000f, 0.1800f), At(size, 0.4833f, 0.2442f), At(size, 0.4637f, 0.3037f),
            At(size, 0.4423f, 0.3614f), At(size, 0.4200f, 0.4200f),
        };
        ci.DrawPolyline(leftShort, Cut, cutFine, antialiased: true);

        var rightShort = new[]
        {
            At(size, 0.6800f, 0.2400f), At(size, 0.6616f, 0.3103f), At(size, 0.6825f, 0.3675f),
            At(size, 0.7222f, 0.4059f), At(size, 0.7600f, 0.4200f),
        };
        ci.DrawPolyline(rightShort, Cut, cutFine, antialiased: true);

        // Starts at (0.32, 0.21), next to the outline vertex at (0.3230, 0.2082), and curves down
        // toward the left edge.
        var under = new[]
        {
            At(size, 0.3200f, 0.2100f), At(size, 0.2870f, 0.2830f), At(size, 0.2513f, 0.3362f),
            At(size, 0.2173f, 0.3689f), At(size, 0.1900f, 0.3800f),
        };
        ci.DrawPolyline(under, Cut, cutFine, antialiased: true);

        // Starts at the outline vertex (0.22, 0.52), where the lower-left lobe meets the rest of
        // the outline; it is one of the two heavy folds.
        var lower = new[]
        {
            At(size, 0.2200f, 0.5200f), At(size, 0.2766f, 0.5391f), At(size, 0.3275f, 0.5675f),
            At(size, 0.3747f, 0.6072f), At(size, 0.4200f, 0.6600f),
        };
        ci.DrawPolyline(lower, Cut, cutHeavy, antialiased: true);

        var lowerShort = new[]
        {
            At(size, 0.1800f, 0.6800f), At(size, 0.2320f, 0.6861f), At(size, 0.2812f, 0.6913f),
            At(size, 0.3248f, 0.6983f), At(size, 0.3600f, 0.7100f),
        };
        ci.DrawPolyline(lowerShort, Cut, cutFine, antialiased: true);
    }

    public static void Morsel(CanvasItem ci, Vector2 size, Color col)
    {
        float s = (float)Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        // A filled rim with a bitten-out segment on the right — outer curve runner to runner,
        // inner edge cut with the corner teeth.
        var poly = new[]
        {
            At(size, 0.16f, 0.38f), At(size, 0.12f, 0.44f), At(size, 0.18f, 0.50f),
            At(size, 0.12f, 0.56f), At(size, 0.16f, 0.62f), At(size, 0.24f, 0.62f),
            At(size, 0.38f, 0.58f), At(size, 0.48f, 0.74f), At(size, 0.66f, 0.80f),
            At(size, 0.82f, 0.70f), At(size, 0.90f, 0.50f), At(size, 0.82f, 0.30f),
            At(size, 0.66f, 0.20f), At(size, 0.48f, 0.26f), At(size, 0.38f, 0.42f),
            At(size, 0.24f, 0.38f),
        };
        // The 16 vertices go around once, as DrawSmoothPolygon needs for a closed fill, and its
        // edge uses the same width rule as the other filled glyphs.
        float stroke = Mathf.Clamp(s * 0.04f, 0.6f, 1.4f);
        DrawSmoothPolygon(ci, poly, col, stroke);
    }

    /// <summary>
    /// The half-size passed here is the private overload's scale, not a radius. The drop reaches
    /// 1.05 × 0.42 ≈ 0.44 of the short side above centre and 0.26 + 0.76 = 1.02 times it, about
    /// 0.43, below, so it fits inside the cell.
    /// </summary>
    public static void Droplet(CanvasItem ci, Vector2 size, Color col)
        => Droplet(ci, size * 0.5f, (float)(Mathf.Min(size.X, size.Y) * 0.42f), col);

    public static void Bubbles(CanvasItem ci, Vector2 size, Color col)
    {
        float s = (float)Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        var c = size * 0.5f;
        // Three bubbles of falling size: a large one below and left of centre, a middle one up and
        // to the right, and a small one at the upper left. Each is placed and sized from s, so the
        // group keeps its shape in any cell.
        DrawBubble(ci, new Vector2(c.X - s * 0.14f, c.Y + s * 0.16f), s * 0.25f, col);
        DrawBubble(ci, new Vector2(c.X + s * 0.20f, c.Y - s * 0.16f), s * 0.18f, col);
        DrawBubble(ci, new Vector2(c.X - s * 0.20f, c.Y - s * 0.26f), s * 0.11f, col);
    }

    // A thin ring with a faint infill, and a highlight where it's big enough.
    private static void DrawBubble(CanvasItem ci, Vector2 centre, float r, Color col)
    {
        // Shared by the three calls in Bubbles; a bubble with a zero or negative radius is
        // skipped.
        if (r <= 0f) return;
        // A copy of the colour at 28% of its alpha, so the inside reads as a faint tint under the
        // ring.
        var infill = col; infill.A = col.A * 0.28f;
        ci.DrawCircle(centre, r, infill);
        float w = Mathf.Clamp(r * 0.24f, 1.1f, 2.4f);
        // The ring's radius is pulled in by 0.4 of its width, so most of the stroke falls inside
        // r. The 0.5 floor keeps the radius positive for tiny bubbles.
        ci.DrawArc(centre, Mathf.Max(0.5f, r - w * 0.4f), 0, Mathf.Tau, 24, col, w, antialiased: true);
        // Smaller bubbles get no highlight: at r = 2.5 the highlight already has a radius of only
        // 0.65.
        if (r >= 2.5f)
        {
            float hr = r * 0.26f;
            float off = r * 0.36f;
            // Offset up and to the left, where y is negative, at 0.36 r along each axis.
            var hiC = new Vector2(centre.X - off, centre.Y - off);
            var hi = col; hi.A = col.A * 0.9f;
            ci.DrawCircle(hiC, hr, hi);
        }
    }

    public static void Thermometer(CanvasItem ci, Vector2 size, Color col)
    {
        float s = (float)Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        var c = size * 0.5f;
        // The bulb at the base with a stem rising from it — filled, with a dark tube down the
        // middle of the stem and three little marks on the right.
        var bulb = new Vector2(c.X - s * 0.06f, c.Y + s * 0.24f);
        // With s = 24: bulbR = 4.8 and stemW = 4.32, the stem top is 8.64 above centre, and the
        // bulb centre is 5.76 below it, so the stem is 14.4 tall.
        float bulbR = s * 0.20f;
        float stemW = s * 0.18f;
        float stemTop = (float)(c.Y - s * 0.36f);
        float stemBottom = (float)bulb.Y;
        var stem = new Rect2(bulb.X - stemW * 0.5f, stemTop, stemW, stemBottom - stemTop);
        ci.DrawRect(stem, col);
        // The half-width disc at stemTop rounds off the flat top of the rectangle.
        ci.DrawCircle(new Vector2(bulb.X, stemTop), stemW * 0.5f, col);   // rounded top
        ci.DrawCircle(bulb, bulbR, col);                                   // the bulb
        float tube = stemW * 0.44f;
        // The tube starts 0.08 s below the stem top and runs 68% of the stem's height. With s = 24
        // it is 1.9 wide and 9.8 tall and ends about 3.1 below centre, above the bulb's centre.
        // The dark disc drawn next finishes it inside the bulb.
        var hole = new Rect2(bulb.X - tube * 0.5f, stemTop + s * 0.08f, tube, (stemBottom - stemTop) * 0.68f);
        // Both dark shapes must come after the three filled shapes they sit on.
        ci.DrawRect(hole, Cut);
        ci.DrawCircle(bulb, bulbR * 0.44f, Cut);
        float mark = Mathf.Clamp(s * 0.09f, 1.1f, 2.2f);
        // The marks start 0.04 s to the right of the stem's right edge and sit at 0.10, 0.24 and
        // 0.38 s below the stem top.
        float mx = (float)(bulb.X + stemW * 0.5f + s * 0.04f);
        float mlen = s * 0.14f;
        foreach (var fy in new[] { stemTop + s * 0.10f, stemTop + s * 0.24f, stemTop + s * 0.38f })
            ci.DrawLine(new Vector2(mx, fy), new Vector2(mx + mlen, fy), col, mark, antialiased: true);
    }

    // ----- Frost ---------------------------------------------------------------------------
    //
    // Six arms around a small disc plus a crossed pair on each arm — the classic six-point
    // crystal, pared back to what reads at twelve pixels.
    public static void Snowflake(CanvasItem ci, Vector2 size, Color col)
    {
        float s = (float)Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        var c = size * 0.5f;
        // With s = 24 the arms are 11.04 long and w = 1.77; the width is clamped to 1.2..2.4.
        float len = s * 0.46f;
        float w = Mathf.Clamp(len * 0.16f, 1.2f, 2.4f);

        // The disc is slightly narrower than the arm width, so the six arm ends meeting at the
        // centre are covered by one round joint.
        ci.DrawCircle(c, w * 0.95f, col);
        for (int i = 0; i < 6; i++)
        {
            // Arms are 60° apart, and the first one points right.
            float a = (float)(i * Mathf.Tau / 6f);
            var d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            ci.DrawLine(c, c + d * len, col, w, antialiased: true);

            // Two short cross-strokes part way out along each arm.
            var join = c + d * len * 0.58f;
            // side takes only the values −1 and +1, giving one stroke on each side of the arm.
            for (int side = -1; side <= 1; side += 2)
            {
                // 0.88 rad, about 50°, off the arm's direction. The strokes start 58% of the way
                // out, are 32% of the arm's length, and are drawn a little thinner than the arm.
                float a2 = a + side * 0.88f;
                var d2 = new Vector2(Mathf.Cos(a2), Mathf.Sin(a2));
                ci.DrawLine(join, join + d2 * len * 0.32f, col, w * 0.82f, antialiased: true);
            }
        }
    }

    // ----- Rain ----------------------------------------------------------------------------
    //
    // Three slanted strokes and a droplet — weather rather than a container, read loosely.
    public static void Rain(CanvasItem ci, Vector2 size, Color col)
    {
        float s = (float)Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        float w = Mathf.Clamp(s * 0.11f, 1.3f, 2.4f);
        // Only the streaks are faded to 70% alpha; the droplet keeps the full colour.
        var hang = col; hang.A *= 0.7f;
        ci.DrawLine(At(size, 0.14f, 0.12f), At(size, 0.32f, 0.52f), hang, w, antialiased: true);
        ci.DrawLine(At(size, 0.44f, 0.06f), At(size, 0.58f, 0.34f), hang, w * 0.85f, antialiased: true);
        ci.DrawLine(At(size, 0.74f, 0.10f), At(size, 0.90f, 0.48f), hang, w, antialiased: true);
        // Drawn last so the drop sits over any streak it overlaps.
        Droplet(ci, new Vector2(size.X * 0.52f, size.Y * 0.58f), s * 0.28f, col);
    }

    // ----- Blood ---------------------------------------------------------------------------
    //
    // One drop above, a pool below.
    public static void BloodDrop(CanvasItem ci, Vector2 size, Color col)
    {
        float s = (float)Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        // The drop is centred 34% of the way down the cell; the pool is centred at 82%.
        Droplet(ci, new Vector2(size.X * 0.50f, size.Y * 0.34f), s * 0.28f, col);

        // The pool — a rounded blob under the drop.
        var poly = new Vector2[20];
        // The pool is an ellipse of 20 vertices, 0.38 s wide each side and 0.14 s tall.
        var c = new Vector2(size.X * 0.5f, size.Y * 0.82f);
        float rx = s * 0.38f, ry = s * 0.14f;
        int n = 20;
        for (int i = 0; i < n; i++)
        {
            float a = (float)(i * Mathf.Tau / n);
            // Scales the radius by 1.06 at angles 0 and π and by 0.94 at ±π/2, so the pool spreads
            // a little more sideways and flattens a little vertically.
            float wobble = 1f + 0.06f * Mathf.Cos(2f * a);
            poly[i] = new Vector2(c.X + Mathf.Cos(a) * rx * wobble, c.Y + Mathf.Sin(a) * ry * wobble);
        }
        DrawSmoothPolygon(ci, poly, col, Mathf.Clamp(s * 0.04f, 0.6f, 1.4f));
    }

    // ----- Starving: a bowl standing empty -------------------------------------------------
    //
    // The rim with its runners either side, the bowl's loop turning downward, and a base line
    // under it.
    public static void EmptyBowl(CanvasItem ci, Vector2 size, Color col)
    {
        float s = (float)Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        var rim = new Vector2(size.X * 0.5f, size.Y * 0.38f);
        // With r = 0.42 s the loop is 0.84 s wide and 0.4 s deep, so from a rim at 38% of a square
        // cell it reaches about 78% down.
        float r = s * 0.42f;
        float w = Mathf.Clamp(r * 0.26f, 1.8f, 3.2f);

        // The rim: horizontal runners, steps, and the bowl's loop turning downward.
        var poly = new Vector2[16];
        // The left runner's end sits 1.12 r out and 0.28 r above the rim, so the segment to the
        // loop's first point forms the step.
        poly[0] = new Vector2(rim.X - r * 1.12f, rim.Y - r * 0.28f);
        int loop = 14;
        for (int i = 0; i < loop; i++)
        {
            // t runs from 0 to π with both ends included. At i = 0 the point is (rim.X − r,
            // rim.Y), and at i = 13 it is (rim.X + r, rim.Y). Sin is positive in between, so with
            // y growing downward the loop hangs below the rim.
            float t = (float)(Mathf.Pi * i / (loop - 1));
            poly[i + 1] = new Vector2(rim.X - Mathf.Cos(t) * r, rim.Y + Mathf.Sin(t) * r * 0.95f);
        }
        poly[15] = new Vector2(rim.X + r * 1.12f, rim.Y - r * 0.28f);
        // Drawn as an open polyline, so the rim stays open between the two runners.
        ci.DrawPolyline(poly, col, w, antialiased: true);

        // The base line is 0.72 r wide, at 88% of the cell height, and slightly thinner than the
        // rim.
        ci.DrawLine(new Vector2(rim.X - r * 0.36f, size.Y * 0.88f),
                    new Vector2(rim.X + r * 0.36f, size.Y * 0.88f), col, w * 0.9f, antialiased: true);
    }

    // ----- Parched: a glass standing empty -------------------------------------------------
    public static void EmptyGlass(CanvasItem ci, Vector2 size, Color col)
    {
        float s = (float)Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        float w = Mathf.Clamp(s * 0.13f, 1.6f, 2.8f);
        // Four points and no closing segment give the tapered sides and bottom with an open top:
        // 0.20..0.80 wide at the top and 0.28..0.72 at the base.
        ci.DrawPolyline(new[]
        {
            At(size, 0.20f, 0.14f), At(size, 0.28f, 0.86f), At(size, 0.72f, 0.86f), At(size, 0.80f, 0.14f),
        }, col, w, antialiased: true);
        // A horizontal stroke inside the glass, near its bottom, at 72% of the cell height.
        ci.DrawLine(At(size, 0.33f, 0.72f), At(size, 0.67f, 0.72f), col, w * 0.85f, antialiased: true);
    }

    // ----- Attuned: a spire on a base line, with two rays ----------------------------------
    public static void Spire(CanvasItem ci, Vector2 size, Color col)
    {
        float s = (float)Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        // Five vertices: the tip at the top, two shoulders, and two base corners at 74% height.
        // The base line drawn next sits just below at 80%.
        var spire = new[]
        {
            At(size, 0.50f, 0.08f), At(size, 0.58f, 0.18f), At(size, 0.62f, 0.74f),
            At(size, 0.38f, 0.74f), At(size, 0.42f, 0.18f),
        };
        float stroke = Mathf.Clamp(s * 0.04f, 0.6f, 1.4f);
        DrawSmoothPolygon(ci, spire, col, stroke);
        ci.DrawLine(At(size, 0.26f, 0.80f), At(size, 0.74f, 0.80f), col,
                    Mathf.Clamp(s * 0.11f, 1.6f, 2.8f), antialiased: true);
        // Two rays, one arc either side of the spire.
        float w = Mathf.Clamp(s * 0.08f, 1.2f, 2f);
        for (int side = -1; side <= 1; side += 2)
        {
            var rc = new Vector2(size.X * 0.5f, size.Y * 0.44f);
            // Each arc spans 1.1 rad, about 63°. The right one is centred on angle 0, from −0.55
            // to 0.55, and the left one on π. Both use radius 0.40 s around a point 44% down the
            // cell.
            float a0 = (float)(side > 0 ? -0.55f : Mathf.Pi - 0.55f);
            ci.DrawArc(rc, s * 0.40f, a0, a0 + 1.1f, 12, col, w, antialiased: true);
        }
    }

    // ----- Pain: a jagged burst -------------------------------------------------------------
    //
    // Alternating long and short rays, the short ones at two depths so the burst reads as
    // pain rather than light.
    public static void PainBurst(CanvasItem ci, Vector2 size, Color col)
    {
        float s = (float)Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        var c = size * 0.5f;
        float outer = s * 0.48f;
        var poly = new Vector2[16];
        for (int i = 0; i < poly.Length; i++)
        {
            float a = (float)(i * Mathf.Pi / 8f);              // 16 vertices ⇒ 8 rays
            // Even vertices are ray tips at the full radius. Odd vertices are the notches between
            // them, and i / 2 % 2 alternates their depth: i = 1 gives 0.34 of outer, i = 3 gives
            // 0.46, i = 5 gives 0.34 again.
            float r = (i % 2 == 0) ? outer : outer * (0.34f + 0.12f * (i / 2 % 2));
            poly[i] = new Vector2(c.X + Mathf.Cos(a) * r, c.Y + Mathf.Sin(a) * r);
        }
        float stroke = Mathf.Clamp(s * 0.04f, 0.6f, 1.4f);
        DrawSmoothPolygon(ci, poly, col, stroke);
    }

    // ----- chevrons: hustle, worn out ------------------------------------------------------
    public static void Chevrons(CanvasItem ci, Vector2 size, Color col)
    {
        float s = (float)Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        float w = Mathf.Clamp(s * 0.15f, 1.6f, 3f);
        for (int i = 0; i < 2; i++)
        {
            // Two downward-pointing Vs. The first spans y 0.16 to its point at 0.44, the second
            // 0.50 to 0.78; all x and y values are fractions of the cell.
            float y = 0.16f + i * 0.34f;
            ci.DrawPolyline(new[] { At(size, 0.18f, y), At(size, 0.50f, y + 0.28f), At(size, 0.82f, y) }, col, w, antialiased: true);
        }
    }

    // ----- sun: warm and full --------------------------------------------------------------
    public static void Sun(CanvasItem ci, Vector2 size, Color col)
    {
        float s = (float)Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        var c = size * 0.5f;
        // The disc radius is 0.42 of the glyph's half-extent 0.46 s, so about 0.19 s.
        ci.DrawCircle(c, s * 0.46f * 0.42f, col);
        float w = Mathf.Clamp(s * 0.46f * 0.16f, 1.3f, 2.6f);
        for (int i = 0; i < 8; i++)                    // arms alternate long and stubby
        {
            float a = (float)(i * Mathf.Tau / 8);
            var d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            bool longArm = i % 2 == 0;
            // Rays start at 0.28 s, leaving a gap around the disc. Long rays end at 0.46 s and
            // short ones at about 0.38 s, and the short ones are also 15% thinner.
            float inner = s * 0.46f * 0.6f;
            float outer = s * 0.46f * (longArm ? 1.0f : 0.82f);
            float lw = longArm ? w : w * 0.85f;
            ci.DrawLine(c + d * inner, c + d * outer, col, lw, antialiased: true);
        }
    }

    // ----- Panic: a spiral winding out from the centre -------------------------------------
    public static void Spiral(CanvasItem ci, Vector2 size, Color col)
    {
        float s = (float)Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        var c = size * 0.5f;
        float r = s * 0.44f;
        var poly = new Vector2[28];
        float sweep = 10.995574f;                      // one and three-quarter turns
        for (int i = 0; i < poly.Length; i++)
        {
            // t goes from 0 to 1 inclusive over the 28 points, so each segment turns about 0.41
            // rad.
            float t = i / 27f;
            float a = t * sweep;
            // The radius grows in step with the angle, from 8% of r at the centre to all of r at
            // the outer end.
            float rad = r * (0.08f + t * 0.92f);
            poly[i] = new Vector2(c.X + Mathf.Cos(a) * rad, c.Y + Mathf.Sin(a) * rad);
        }
        float w = Mathf.Clamp(r * 0.18f, 1.4f, 2.6f);
        ci.DrawPolyline(poly, col, w, antialiased: true);
    }

    // ----- Flame: a tongue of fire with a dark core ----------------------------------------
    public static void Flame(CanvasItem ci, Vector2 size, Color col)
    {
        float s = (float)Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        // The outline goes around once. Its last three points dip inward at (0.38, 0.48) and come
        // back up to (0.44, 0.26), so a smaller second tongue stands beside the main tip on the
        // left.
        var flame = new[]
        {
            At(size, 0.50f, 0.06f), At(size, 0.65f, 0.26f), At(size, 0.80f, 0.44f),
            At(size, 0.84f, 0.68f), At(size, 0.72f, 0.90f), At(size, 0.50f, 0.96f),
            At(size, 0.28f, 0.90f), At(size, 0.16f, 0.68f), At(size, 0.20f, 0.44f),
            At(size, 0.35f, 0.32f), At(size, 0.38f, 0.48f), At(size, 0.44f, 0.26f),
        };
        float stroke = Mathf.Clamp(s * 0.04f, 0.6f, 1.4f);
        DrawSmoothPolygon(ci, flame, col, stroke);
        var core = new[]
        {
            At(size, 0.50f, 0.44f), At(size, 0.60f, 0.64f), At(size, 0.56f, 0.82f),
            At(size, 0.50f, 0.86f), At(size, 0.44f, 0.82f), At(size, 0.40f, 0.64f),
        };
        // Drawn after the flame fill so the dark core shows on top of it, with a slightly thinner
        // edge.
        DrawSmoothPolygon(ci, core, Cut, stroke * 0.8f);
    }

    // ----- Heat: three wavy lines rising off a ground line ---------------------------------
    public static void Heat(CanvasItem ci, Vector2 size, Color col)
    {
        float s = (float)Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        float w = Mathf.Clamp(s * 0.1f, 1.3f, 2.4f);
        ci.DrawLine(At(size, 0.10f, 0.86f), At(size, 0.90f, 0.86f), col, w, antialiased: true);
        // The x position of each rising line as a fraction of the cell width; k also sets each
        // line's phase below.
        float[] columns = { 0.28f, 0.50f, 0.72f };
        for (int k = 0; k < columns.Length; k++)
        {
            float x = columns[k];
            var wave = new Vector2[12];
            for (int i = 0; i < 12; i++)
            {
                float t = i / 11f;
                float y = Mathf.Lerp(0.78f, 0.12f, t);
                // 1.5 sine periods along each line, swinging 8% of the cell width. The 1.8 rad
                // phase step per column keeps the three lines from swinging in step.
                float dx = (float)(Mathf.Sin(t * Mathf.Tau * 1.5f + k * 1.8f) * 0.08f);
                wave[i] = At(size, x + dx, y);
            }
            ci.DrawPolyline(wave, col, w, antialiased: true);
        }
    }

    // ----- Cozy: a rounded body with two ears and a dark diamond ---------------------------
    public static void Cozy(CanvasItem ci, Vector2 size, Color col)
    {
        float s = (float)Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        // Eight vertices: two ear peaks at (0.32, 0.14) and (0.68, 0.14) with a dip to 0.28
        // between them, then a rounded lower body.
        var body = new[]
        {
            At(size, 0.32f, 0.14f), At(size, 0.50f, 0.28f), At(size, 0.68f, 0.14f),
            At(size, 0.86f, 0.46f), At(size, 0.82f, 0.88f), At(size, 0.50f, 0.94f),
            At(size, 0.18f, 0.88f), At(size, 0.14f, 0.46f),
        };
        float stroke = Mathf.Clamp(s * 0.04f, 0.6f, 1.4f);
        DrawSmoothPolygon(ci, body, col, stroke);
        var diamond = new[]
        {
            At(size, 0.50f, 0.36f), At(size, 0.58f, 0.56f), At(size, 0.50f, 0.76f), At(size, 0.42f, 0.56f),
        };
        // Painted over the body after its fill, with a thinner edge than the body.
        DrawSmoothPolygon(ci, diamond, Cut, stroke * 0.8f);
    }

    // ----- Overload: a weight with its handle ----------------------------------------------
    public static void Weight(CanvasItem ci, Vector2 size, Color col)
    {
        float s = (float)Mathf.Min(size.X, size.Y);
        if (s <= 0f) return;
        float w = Mathf.Clamp(s * 0.12f, 1.2f, 2.6f);
        // Angles π to 2π run through −π/2, which points upward on screen, so the handle is the
        // upper half circle. Its ends are at 32% height, just above the block's top edge at 36%.
        ci.DrawArc(At(size, 0.5f, 0.32f), s * 0.18f, Mathf.Pi, Mathf.Tau, 14, col, w, antialiased: true);
        var block = new[]
        {
            At(size, 0.30f, 0.36f), At(size, 0.70f, 0.36f), At(size, 0.85f, 0.86f), At(size, 0.15f, 0.86f),
        };
        // The block's and plate's edge widths come from the handle width w, not from the 0.6..1.4
        // rule.
        DrawSmoothPolygon(ci, block, col, w * 0.7f);
        var plate = new[]
        {
            At(size, 0.42f, 0.52f), At(size, 0.58f, 0.52f), At(size, 0.62f, 0.70f), At(size, 0.38f, 0.70f),
        };
        // A dark plate painted over the block, so it must follow the block's fill.
        DrawSmoothPolygon(ci, plate, Cut, w * 0.5f);
    }

    // ----- Helpers -------------------------------------------------------------------------

    // Fills the polygon, then traces its closed outline antialiased to soften the edge.
    private static void DrawSmoothPolygon(CanvasItem ci, Vector2[] poly, Color col, float stroke = 1f)
    {
        // Fewer than three points cannot enclose an area, so nothing is drawn, not even the
        // outline.
        if (poly.Length < 3) return;
        ci.DrawColoredPolygon(poly, col);
        if (stroke > 0f)
        {
            // The closed outline copies the points and repeats the first at the end, because
            // DrawPolyline draws only the segments between consecutive points.
            var ring = new Vector2[poly.Length + 1];
            Array.Copy(poly, ring, poly.Length);
            ring[poly.Length] = poly[0];
            ci.DrawPolyline(ring, col, stroke, antialiased: true);
        }
    }

    // A round bowl with a point above it; the sides leave the bowl where they run straight
    // to the tip. Too short a drop falls back to a plain disc.
    private static void Droplet(CanvasItem ci, Vector2 centre, float s, Color col)
    {
        if (s <= 0f) return;
        // With r = 0.76 s, the bowl centre 0.26 s below centre and the tip 1.05 s above it, the
        // tip is 1.31 s from the bowl centre.
        float r = s * 0.76f;
        var bowl = new Vector2(centre.X, centre.Y + s * 0.26f);
        var tip = new Vector2(centre.X, centre.Y - s * 1.05f);
        float dist = (float)(bowl.Y - tip.Y);
        if (dist <= r)
        {
            ci.DrawCircle(bowl, r, col);
            return;
        }
        // Angle from the upward direction to where the line from the tip just touches the circle.
        // With r / dist = 0.76 / 1.31 ≈ 0.58, half ≈ 0.95 rad. The clamp keeps Acos within its
        // domain and away from 0 and π.
        float half = Mathf.Acos(Mathf.Clamp(r / dist, 0.01f, 0.99f));
        // −π/2 points at the tip, so the arc starts half a tangent angle to the right of straight
        // up.
        float start = (float)(half - Mathf.Pi / 2);
        var poly = new Vector2[21];
        for (int i = 0; i < 20; i++)
        {
            // i / 19 reaches 1 at i = 19, so both tangent points are included. The arc sweeps 2π −
            // 2·half, about 4.38 rad, around the bottom of the bowl.
            float a = (float)Mathf.Lerp(start, start + Mathf.Tau - 2f * half, i / 19f);
            poly[i] = new Vector2(bowl.X + Mathf.Cos(a) * r, bowl.Y + Mathf.Sin(a) * r);
        }
        // The tip closes the outline between the two tangent points, giving the straight sides.
        poly[20] = tip;
        float stroke = Mathf.Clamp(s * 0.05f, 0.6f, 1.4f);
        DrawSmoothPolygon(ci, poly, col, stroke);
    }

    /// <summary>
    /// Turns fractions of the cell into pixels: (0.5, 0.5) is the centre. x and y scale separately,
    /// so shapes built from At stretch with a non-square cell while sizes based on s do not.
    /// </summary>
    private static Vector2 At(Vector2 size, float x, float y) => new(size.X * x, size.Y * y);
}
