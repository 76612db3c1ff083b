using Godot;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client.Hud;

/// <summary>The strip of bearing digits riding at the top of the HUD.
/// Bearings are DEGREES here on an eight-point compass:
/// N NE E SE S SW W NW.
///
/// Not a HoloPanel: ribbons fly free, and the strip's own skirt does what the
/// panel shade does without the rest of the box. Pure geometry above that --
/// headings and labels are computed independent of a camera.</summary>
public sealed partial class CompassRibbon : Control
{
    public const float Width = 440f;
    public const float Height = 50f;
    private const float BandHeight = 30f; // tape band; the readout rides below it
    private const float Span = 120f; // degrees visible across the strip

    private static readonly string[] Cardinals =
        ["N", "NE", "E", "SE", "S", "SW", "W", "NW"];

    /// <summary>The strip's distance from the top of its parent.</summary>
    private const float Top = 12f;

    private readonly Texture2D _shade = new GradientTexture2D
    {
        Width = 64, Height = 4,
        Gradient = new Gradient
        {
            Offsets = [0f, 0.20f, 0.80f, 1f],
            Colors = [
                HoloStyle.Glass with { A = 0f },
                HoloStyle.Glass,
                HoloStyle.Glass,
                HoloStyle.Glass with { A = 0f },
            ],
        },
    };

    private float _heading;
    /// <summary>
    /// int.MinValue never equals a rounded heading, which forces the first frame to draw.
    /// </summary>
    private int _drawnTenths = int.MinValue;

    public float Heading => _heading;

    public CompassRibbon()
    {
        Name = nameof(CompassRibbon);
        MouseFilter = MouseFilterEnum.Ignore;
        // Centred horizontally: both anchors at the middle, offsets of half the width each side.
        AnchorLeft = AnchorRight = 0.5f;
        OffsetLeft = -Width * 0.5f;
        OffsetRight = Width * 0.5f;
        OffsetTop = Top;
        OffsetBottom = Top + Height;
    }

    /// <summary>Compass heading of a forward vector: degrees clockwise from
    /// north (-Z), wrapped into [0, 360).</summary>
    public static float HeadingOf(Vector3 forward) =>
        Mathf.PosMod(Mathf.RadToDeg(Mathf.Atan2(forward.X, -forward.Z)), 360f);

    /// <summary>The tape label for a compass degree: 0->N, 45->NE,
    /// 90->E, 135->SE, 180->S, 225->SW, 270->W, 315->NW; otherwise the
    /// degree number itself. Negative and past-full degrees wrap first.</summary>
    public static string LabelOf(int degrees)
    {
        degrees = (degrees % 360 + 360) % 360;
        return degrees % 45 == 0 ? Cardinals[degrees / 45] : degrees.ToString();
    }

    public override void _Process(double delta)
    {
        // With no active 3D camera the last heading is kept and nothing is redrawn.
        if (GetViewport()?.GetCamera3D() is not { } cam)
            return;
        _heading = HeadingOf(-cam.GlobalTransform.Basis.Z);
        // Redraws only when the bearing moves by a tenth of a degree, so a still camera costs no
        // redraw each frame.
        var tenths = Mathf.RoundToInt(_heading * 10f);
        if (tenths != _drawnTenths)
        {
            _drawnTenths = tenths;
            QueueRedraw();
        }
    }

    public override void _Draw()
    {
        var num = HoloStyle.FontNumeric ?? UiKit.FontUiBold;
        var cardinal = UiKit.FontUiBold ?? num;
        if (num == null || cardinal == null)
            return;

        var w = Size.X;
        // Pixels per degree: the 440-wide strip over 120 degrees gives about 3.67.
        var pxPer = w / Span;
        var cx = w * 0.5f;

        DrawTextureRect(_shade, new Rect2(0f, 0f, w, BandHeight), false);
        DrawLine(new Vector2(w * 0.15f, 0.5f), new Vector2(w * 0.85f, 0.5f),
            HoloStyle.Cyan with { A = 0.35f }, 1f);

        var labelSize = UiKit.Px(12);
        // Tape covers heading ±60 (Span/2), starting at the first multiple of 5 at or above the
        // left edge; e.g. heading 7.3 gives first = -50, last = 67.3. Degrees may run negative or
        // past 360 here and are wrapped only for labels.
        var first = Mathf.CeilToInt((_heading - 60f) / 5f) * 5;
        var last = _heading + 60f;
        for (var deg = first; deg <= last; deg += 5)
        {
            var x = cx + (deg - _heading) * pxPer;
            // Alpha is full within the inner ~55% of the half-width and falls to zero at the
            // edges: distance ratio 0.8 gives (1-0.8)*2.2 = 0.44.
            var fade = Mathf.Clamp(
                (1f - Mathf.Clamp(Mathf.Abs(x - cx) / (w * 0.5f), 0f, 1f)) * 2.2f,
                0f, 1f);
            // Every 15 degrees gets a tall tick and a label; the multiples of 45 among them take
            // compass-point names.
            var major = deg % 15 == 0;
            var tickH = major ? 8f : 4f;
            DrawLine(new Vector2(x, BandHeight - tickH), new Vector2(x, BandHeight),
                HoloStyle.Cyan with { A = 0.7f * fade }, 1f);
            if (major)
            {
                // Wraps into [0, 360) so that -45 labels as NW and 405 as NE, and the cardinal
                // check works on negatives.
                var wrapped = ((deg % 360) + 360) % 360;
                var onPoint = wrapped % 45 == 0;
                var label = LabelOf(wrapped);
                var face = HoloStyle.Cyan with { A = fade };
                if (!onPoint)
                    face = HoloStyle.Ink with { A = 0.7f * fade };
                var font = onPoint ? cardinal : num;
                var fsize = onPoint ? UiKit.Px(14) : labelSize;
                DrawString(font, new Vector2(x - 20f, 17f),
                    label, HorizontalAlignment.Center, 40f, fsize, face);
            }
        }

        // The now-marker and the degree readout below the band.
        var mark = new Vector2(cx, 31f);
        DrawColoredPolygon([mark, mark + new Vector2(-5f, 6f), mark + new Vector2(5f, 6f)],
            HoloStyle.Amber);
        // Rounding 359.6 gives 360, so the modulo keeps the readout at 000 rather than 360.
        var deg3 = Mathf.RoundToInt(_heading) % 360;
        DrawString(num, new Vector2(cx - 30f, 49f),
            $"{deg3:000}°", HorizontalAlignment.Center, 60f, UiKit.Px(14), HoloStyle.Amber);
    }
}
