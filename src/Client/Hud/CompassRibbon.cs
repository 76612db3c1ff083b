using Godot;
using Zalteno.Core.Client.Map;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client.Hud;

/// <summary>Heading ribbon hanging from the top of the screen.</summary>
/// <remarks>
/// Degrees slide past a fixed amber caret as the camera turns. The route target is shown as a cyan diamond
/// with its remaining distance, clamped to the edges of the band when it lies outside the visible arc and
/// dimmed in that case. The next steering point gets a cyan caret, also clamped to the band.
/// </remarks>
public sealed partial class CompassRibbon : Control
{
    public const float Width = 440f;
    public const float Height = 50f;
    private const float BandHeight = 30f;
    private const float Span = 120f;
    private const float Top = 12f;
    private static readonly string[] Cardinals = ["N", "NE", "E", "SE", "S", "SW", "W", "NW"];
    private readonly Texture2D _shade;

    private float _heading;

    /// <summary>
    /// No rounded heading equals int.MinValue, so the first processed frame always repaints.
    /// </summary>
    private int _drawnTenths = int.MinValue;

    public CompassRibbon()
    {
        Name = "CompassRibbon";
        MouseFilter = MouseFilterEnum.Ignore;
        // Centres the ribbon under any viewport width. The y offsets stay plain
        // constants since the top anchor is 0.
        AnchorLeft = 0.5f;
        AnchorRight = 0.5f;
        OffsetLeft = -Width * 0.5f;
        OffsetRight = Width * 0.5f;
        OffsetTop = Top;
        OffsetBottom = Top + Height;
        // The band is transparent at both ends and opaque between 20% and 80%, so its sides fade
        // out.
        GradientTexture2D tex = new() { Width = 64, Height = 4 };
        tex.Gradient = new Gradient
        {
            Offsets = [0f, 0.2f, 0.8f, 1f],
            Colors =
            [
                HoloStyle.Glass with { A = 0f },
                HoloStyle.Glass,
                HoloStyle.Glass,
                HoloStyle.Glass with { A = 0f },
            ],
        };
        _shade = tex;
    }

    public float Heading => _heading;

    /// <summary>Heading of a horizontal forward vector. Yaw zero looks down <c>-Z</c>, which reads as north.</summary>
    public static float HeadingOf(Vector3 forward) =>
        (float)Mathf.PosMod(Mathf.RadToDeg(Mathf.Atan2(forward.X, -forward.Z)), 360.0);

    /// <summary>Signed shortest turn from <paramref name="heading"/> to <paramref name="bearing"/>, in (-180, 180].</summary>
    public static float OffsetOf(float heading, float bearing) =>
        Mathf.RadToDeg(Mathf.AngleDifference(Mathf.DegToRad(heading), Mathf.DegToRad(bearing)));

    /// <summary>Cardinal point or numeric degree label, for an integer degree.</summary>
    public static string LabelOf(int degrees)
    {
        // Same wrap as for ticks, so any integer, including negatives, picks a valid cardinal
        // index.
        degrees = ((degrees % 360) + 360) % 360;
        return degrees % 45 == 0 ? Cardinals[degrees / 45] : degrees.ToString();
    }

    public override void _Process(double delta)
    {
        Camera3D? cam = GetViewport()?.GetCamera3D();
        if (cam is null)
        {
            return;
        }

        _heading = HeadingOf(-cam.GlobalTransform.Basis.Z);

        // Repaint when the rounded heading moves, and on every frame while a route target is set,
        // since the target can move without any heading movement.
        int tenths = Mathf.RoundToInt(_heading * 10.0f);
        if (tenths != _drawnTenths || GpsTarget.HasTarget)
        {
            _drawnTenths = tenths;
            QueueRedraw();
        }
    }

    public override void _Draw()
    {
        Font? numeric = HoloStyle.FontNumeric ?? UiKit.FontUiBold;
        Font? label = UiKit.FontUiBold ?? numeric;
        if (numeric is null || label is null)
        {
            return;
        }

        float width = (float)Size.X;
        // At the default 440 px width this is about 3.67 px per degree.
        float pxPerDeg = width / Span;
        float centerX = width * 0.5f;
        DrawTextureRect(_shade, new Rect2(0.0f, 0.0f, width, BandHeight), false);
        Vector2 baselineA = new(width * 0.15f, 0.5f);
        Vector2 baselineB = new(width * 0.85f, 0.5f);
        DrawLine(baselineA, baselineB, HoloStyle.Cyan with { A = 0.35f });

        int fontPx = UiKit.Px(12);
        // Rounds up to the first multiple of 5 in the visible arc. At heading 37 the arc starts at
        // -23, so ticks begin at -20.
        int firstTick = Mathf.CeilToInt((_heading - Span * 0.5f) / 5.0f) * 5;
        for (int tick = firstTick; tick <= _heading + Span * 0.5f; tick += 5)
        {
            float x = centerX + (tick - _heading) * pxPerDeg;
            // Labels are fully opaque within about 54% of the half-width from centre, since (1 -
            // 0.545) × 2.2 ≈ 1, then fade to zero at the band edge.
            float focus = Mathf.Clamp((1.0f - Mathf.Clamp(Mathf.Abs(x - centerX) / (width * 0.5f), 0f, 1f)) * 2.2f, 0f, 1f);
            bool major = tick % 15 == 0;
            float tickH = major ? 8f : 4f;
            DrawLine(new Vector2(x, BandHeight - tickH), new Vector2(x, BandHeight), HoloStyle.Cyan with { A = 0.7f * focus });

            if (!major)
            {
                continue;
            }

            // Ticks can be negative or at least 360, and C# % keeps the sign, so this maps -15 to
            // 345 before labelling.
            int wrapped = ((tick % 360) + 360) % 360;
            bool cardinal = wrapped % 45 == 0;
            string text = LabelOf(wrapped);
            Color ink = cardinal ? HoloStyle.Cyan with { A = focus } : HoloStyle.Ink with { A = 0.7f * focus };
            Font font = cardinal ? label : numeric;
            int size = cardinal ? UiKit.Px(14) : fontPx;
            DrawString(font, new Vector2(x - 20.0f, 17.0f), text, HorizontalAlignment.Center, 40.0f, size, ink);
        }

        float? routeX = null;
        if (GpsTarget.HasTarget && GpsTarget.Target is Vector3 target
            && GetViewport()?.GetCamera3D() is Camera3D cam)
        {
            Color cyan = new(0.2f, 0.9f, 1.0f, 1.0f);
            const float RouteSpan = 60f;
            float trueOffset = OffsetOf(_heading, HeadingOf(target - cam.GlobalPosition));
            if (GpsNavigator.Steer is Vector2 steerTarget)
            {
                // Steer's Y component is the world Z coordinate. The point is placed at camera
                // height so only its horizontal bearing is used.
                Vector3 apparent = new(steerTarget.X, cam.GlobalPosition.Y, steerTarget.Y);
                float steerOffset = OffsetOf(_heading, HeadingOf(apparent - cam.GlobalPosition));
                routeX = centerX + Mathf.Clamp(steerOffset, -RouteSpan, RouteSpan) * pxPerDeg;
            }

            // RouteSpan is half of Span, so a clamp of ±60° pins the marker exactly on the band
            // edge.
            bool behind = Mathf.Abs(trueOffset) > RouteSpan;
            float x = centerX + Mathf.Clamp(trueOffset, -RouteSpan, RouteSpan) * pxPerDeg;
            // With a route, the remaining route length is shown. Otherwise the straight-line
            // distance to the target is shown.
            float metres = (float)(GpsNavigator.Route is null
                ? (target - cam.GlobalPosition).Length()
                : GpsNavigator.RemainingMetres);
            // 1234 m reads "1.2k" and 850 m reads "850m".
            string distance = metres >= 1000.0f ? $"{metres / 1000.0f:0.0}k" : $"{metres:0}m";
            Color triangle = behind ? cyan with { A = 0.5f } : cyan;
            Vector2 centre = new(x, BandHeight - 12f);
            CanvasShapes.FillFan(this, [
                centre + new Vector2(0f, -5f),
                centre + new Vector2(5f, 0f),
                centre + new Vector2(0f, 5f),
                centre + new Vector2(-5f, 0f),
            ], triangle);
            DrawString(label, new Vector2(x - 25.0f, Height - 6f), distance,
                HorizontalAlignment.Center, Height, UiKit.Px(10), triangle);
        }

        Vector2 tip = new(centerX, BandHeight + 1f);
        if (routeX is float steerX)
        {
            Vector2 steer = new(steerX, BandHeight - 1f);
            CanvasShapes.FillFan(this, [steer, steer + new Vector2(-7.5f, 9), steer + new Vector2(7.5f, 9)],
                new Color(0.2f, 0.9f, 1.0f, 1.0f));
        }
        // Drawn after the steering caret so the heading caret stays on top.
        CanvasShapes.FillFan(this, [tip, tip + new Vector2(-5, 6), tip + new Vector2(5, 6)], HoloStyle.Amber);
        // Heading lies in [0, 360), but rounding 359.6 gives 360, so the modulo makes the readout
        // "000" rather than "360".
        int degrees = Mathf.RoundToInt(_heading) % 360;
        DrawString(numeric, new Vector2(centerX - 30.0f, Height - 1.0f), $"{degrees:000}°",
            HorizontalAlignment.Center, 60.0f, UiKit.Px(14), HoloStyle.Amber);
    }
}
