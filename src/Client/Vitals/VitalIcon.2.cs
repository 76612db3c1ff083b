using Godot;

namespace Zalteno.Core.Client.Vitals;

/// <summary>
/// A small <see cref="Control._Draw">procedurally drawn</see> icon for a vital — a heart,
/// lightning bolt, brain, morsel or droplet — with no texture or font-glyph dependency.
/// Styled by <see cref="GlyphColor"/> (the chip's tint) and nudged toward white by
/// <see cref="PulseAmount"/> for a readout pulse.
/// </summary>
public sealed partial class VitalIcon : Control
{
    public VitalType Type { get; set; }
    public Color GlyphColor { get; set; } = Colors.White;
    public float PulseAmount { get; set; }

    public VitalIcon()
    {
        CustomMinimumSize = new Vector2(18, 18);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Draw()
    {
        var size = Size;
        // A zero-size control has nothing to draw, and its polygon points would all collapse onto
        // one point.
        if (size.X <= 0 || size.Y <= 0)
            return;
        var col = GlyphColor;
        // PulseAmount 0.5 blends the tint halfway to white; 1 gives pure white.
        if (PulseAmount > 0)
            col = col.Lerp(Colors.White, PulseAmount);
        switch (Type)
        {
            // Health heart, Stamina lightning, Sanity brain, Hunger morsel, Thirst droplet.
            case VitalType.Health:
                DrawHeart(size, col);
                break;
            case VitalType.Stamina:
                DrawLightning(size, col);
                break;
            case VitalType.Sanity:
                DrawBrain(size, col);
                break;
            case VitalType.Hunger:
                DrawMorsel(size, col);
                break;
            case VitalType.Thirst:
                DrawDroplet(size, col);
                break;
        }
    }

    // A sphere with a bite taken out of its right flank and a small nub on its left flank.
    private void DrawMorsel(Vector2 size, Color col)
    {
        var c = size * 0.5f;
        var r = Mathf.Min(size.X, size.Y) * 0.40f;
        const int n = 22;
        var pts = new Vector2[n];
        for (var i = 0; i < n; i++)
        {
            var ang = Mathf.Tau * i / n;
            // Pull the rim inward across its right quadrant — the bite.
            var rr = r * (1f - 0.28f * Mathf.Max(0f, Mathf.Cos(ang)));
            // The 1.05 and 0.82 factors stretch the circle into a slightly wide, flattened oval.
            pts[i] = new Vector2(c.X + Mathf.Cos(ang) * rr * 1.05f, c.Y + Mathf.Sin(ang) * rr * 0.82f);
        }
        DrawColoredPolygon(pts, col);
        // The nub sits 0.85r left of centre with radius 0.26r, so it overlaps the body's left rim.
        DrawCircle(new Vector2(c.X - r * 0.85f, c.Y), r * 0.26f, col);
    }

    // A teardrop: a circle below with its rim pulled up into a point.
    private void DrawDroplet(Vector2 size, Color col)
    {
        var c = size * 0.5f;
        var r = Mathf.Min(size.X, size.Y) * 0.42f;
        const int n = 24;
        var pts = new Vector2[n];
        for (var i = 0; i < n; i++)
        {
            var ang = Mathf.Tau * i / n;
            var x = Mathf.Sin(ang);
            // Angle 0 starts at the top, so y runs from -1 at the top to +1 at the bottom.
            var y = -Mathf.Cos(ang); // -1 at the top
            // Pull the rim in toward the vertical axis above the widest row, forming the point.
            var k = y < 0 ? 1f - y * y * 0.86f : 1f;
            // The 1.18 stretch makes the drop taller, and the +0.16r shift lowers it so the tip
            // and base both fit the box.
            pts[i] = new Vector2(c.X + x * r * k, c.Y + y * r * 1.18f + r * 0.16f);
        }
        DrawColoredPolygon(pts, col);
    }

    private void DrawHeart(Vector2 size, Color col)
    {
        var c = size * 0.5f;
        var r = Mathf.Min(size.X, size.Y) * 0.44f;
        // The classic parametric heart curve, polygonalised.
        const int steps = 28;
        var pts = new Vector2[steps];
        for (var i = 0; i < steps; i++)
        {
            var t = Mathf.Tau * i / steps;
            var cosT = Mathf.Cos(t);
            // The curve spans roughly ±16 horizontally and about -12..17 vertically, hence the
            // division by 17 to fit within r.
            var x = 16f * Mathf.Sin(t) * Mathf.Sin(t) * Mathf.Sin(t);
            var y = -(13f * cosT - 5f * Mathf.Cos(2f * t) - 2f * Mathf.Cos(3f * t) - Mathf.Cos(4f * t));
            // The 0.12r downward shift balances the taller lobes against the point below.
            pts[i] = new Vector2(c.X + x / 17f * r, c.Y + y / 17f * r + r * 0.12f);
        }
        DrawColoredPolygon(pts, col);
    }

    private void DrawLightning(Vector2 size, Color col)
    {
        // A bolt: two parallelogram stripes that meet at a shallow kink.
        var pts = new[]
        {
            new Vector2(size.X * 0.56f, size.Y * 0.08f),
            new Vector2(size.X * 0.26f, size.Y * 0.52f),
            new Vector2(size.X * 0.48f, size.Y * 0.52f),
            new Vector2(size.X * 0.38f, size.Y * 0.92f),
            new Vector2(size.X * 0.74f, size.Y * 0.44f),
            new Vector2(size.X * 0.52f, size.Y * 0.44f),
        };
        DrawColoredPolygon(pts, col);
    }

    private void DrawBrain(Vector2 size, Color col)
    {
        var c = size * 0.5f;
        var rx = size.X * 0.42f;
        var ry = size.Y * 0.42f;
        // Outline plus a midline fissure — enough to read as a brain.
        var pts = new[]
        {
            new Vector2(c.X, c.Y - ry * 0.75f),
            new Vector2(c.X - rx * 0.35f, c.Y - ry * 0.95f),
            new Vector2(c.X - rx * 0.75f, c.Y - ry * 0.65f),
            new Vector2(c.X - rx * 0.95f, c.Y - ry * 0.2f),
            new Vector2(c.X - rx * 0.85f, c.Y + ry * 0.35f),
            new Vector2(c.X - rx * 0.55f, c.Y + ry * 0.75f),
            new Vector2(c.X - rx * 0.25f, c.Y + ry * 0.9f),
            new Vector2(c.X, c.Y + ry * 0.65f),
            new Vector2(c.X + rx * 0.25f, c.Y + ry * 0.9f),
            new Vector2(c.X + rx * 0.55f, c.Y + ry * 0.75f),
            new Vector2(c.X + rx * 0.85f, c.Y + ry * 0.35f),
            new Vector2(c.X + rx * 0.95f, c.Y - ry * 0.2f),
            new Vector2(c.X + rx * 0.75f, c.Y - ry * 0.65f),
            new Vector2(c.X + rx * 0.35f, c.Y - ry * 0.95f),
        };
        DrawColoredPolygon(pts, col);
        // The central fissure, in a dark groove colour rather than the fill (which would hide it).
        DrawLine(
            new Vector2(c.X, c.Y - ry * 0.7f),
            new Vector2(c.X, c.Y + ry * 0.6f),
            new Color(0.08f, 0.09f, 0.12f, 0.85f),
            1.6f,
            false
        );
    }
}
