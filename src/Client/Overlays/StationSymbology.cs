/*
 * Draws the gun station's sight overlay from a StationSightView. _Draw returns without drawing
 * when the view has no station or camera, or the camera is no longer a valid instance. Otherwise
 * it lays the reticle, demand mark, next-zoom crop corners, compass, elevation tape and text
 * readouts over the picture. Most sizes follow the control's height, so the symbology scales with
 * the window. Strokes and strings go through small helpers that draw a dark copy one pixel
 * down-right before the light one. The control ignores the mouse, so clicks pass through it.
 */
using Godot;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Vehicles;
using static Zalteno.Core.Client.Widgets.UiKit;

namespace Zalteno.Core.Client.Overlays;

/// <summary>
/// The station's instruments, laid over the sight picture: the reticle and demand mark over the
/// sight, slew compass bottom-left, elevation tape right, readouts in the corners and the
/// controls along the bottom.
/// </summary>
public partial class StationSymbology : Control
{
    private const int TextSize = 17;

    private static readonly Color Ink = new(0.96F, 0.96F, 0.96F, 0.92F);
    private static readonly Color Shade = new(0F, 0F, 0F, 0.55F);
    private static readonly Color Warn = new(1F, 0.72F, 0.25F, 0.95F);
    private static readonly Color Danger = new(1F, 0.36F, 0.32F, 0.95F);

    public required StationSightView View { get; init; }

    public override void _Ready()
    {
        this.Fill();
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Draw()
    {
        if (View.Station is not {} station || View.Camera is not {} camera || !GodotObject.IsInstanceValid(camera)) return;
        Vector2 Size = this.Size;
        Vector2 Center = Size * 0.5F;
        // Every scaled size keys off the height alone. At 1080 px the Tick gap is 21.6 and each
        // cross arm is 75.6 long.
        float Shortest = (float)Size.Y;
        float Tick = Shortest * 0.02F;
        float Crosshair = Shortest * 0.07F;

        foreach (Vector2 Direction in new[] { Vector2.Right, Vector2.Left, Vector2.Down, Vector2.Up })
        {
            Line(Center + (Direction * Tick), Center + (Direction * (Tick + Crosshair)));
            for (int Mil = 1; Mil <= 2; Mil++)
            {
                // Cross-ticks sit at one and two thirds along each arm. At 1080 px they fall 46.8
                // and 72 px from the centre.
                Vector2 At = Center + (Direction * (Tick + (Crosshair * Mil / 3F)));
                // The arm direction turned a quarter turn, so each tick runs 5 px either side of
                // the arm.
                Vector2 Across = new Vector2(-Direction.Y, Direction.X) * 5F;
                Line(At - Across, At + Across);
            }
        }
        DrawCircle(Center + Vector2.One, 2F, Shade);
        DrawCircle(Center, 2F, Ink);

        Vector3 Demand = View.DemandPoint;
        bool Behind = camera.IsPositionBehind(Demand);
        Vector2 Mark = camera.UnprojectPosition(Demand);
        // A mark within 3 px of the centre counts as on the cross and is not drawn at all.
        bool OnReticle = !Behind && Mark.DistanceTo(Center) < 3F;

        // The demand mark: where the gun will point. Drawn only when it is off the cross.
        if (!OnReticle && !Behind && new Rect2(Vector2.Zero, Size).Grow(-24F).HasPoint(Mark)) Box(Mark, 9F);
        else if (!OnReticle)
        {
            // Off picture or behind the camera, the mark walks round the edge of the screen.
            Vector2 Sign = Behind ? Center - Mark : Mark - Center;
            // The difference is reversed when the point lies behind the camera. That lets the
            // arrow point the way the camera must turn.
            Vector2 Heading = Sign.Normalized();
            // X and Y are scaled separately, so the arrow rides an ellipse inset 40 px from each
            // edge. On 1920×1080 a heading straight right lands at x = 960 + 920 = 1880.
            Vector2 Edge = Center + new Vector2(Heading.X * (Size.X * 0.5F - 40F), Heading.Y * (Size.Y * 0.5F - 40F));
            Arrow(Edge, Heading);
        }

        // Where the NEXT field of view will crop the picture.
        if (View.NextFovDegrees > 0F)
        {
            // Ratio of half-angle tangents gives the next view's size as a share of this one.
            // Going from 20° to 10° gives tan 5° / tan 10° ≈ 0.50, so the corners sit at about
            // half the screen.
            float Ratio = Mathf.Tan(Mathf.DegToRad(View.NextFovDegrees) * 0.5F) / Mathf.Tan(Mathf.DegToRad(View.FovDegrees) * 0.5F);
            Vector2 Half = Size * 0.5F * Ratio;
            // Each corner leg is 35% of the smaller half-extent. The legs run back inward from the
            // corner point.
            float Corner = (float)(Mathf.Min(Half.X, Half.Y) * 0.35F);
            foreach (Vector2 Direction in new[] { new Vector2(-1F, -1F), new Vector2(1F, -1F), new Vector2(1F, 1F), new Vector2(-1F, 1F) })
            {
                Vector2 At = Center + (Direction * Half);
                Line(At, At - new Vector2(Direction.X * Corner, 0F));
                Line(At, At - new Vector2(0F, Direction.Y * Corner));
            }
        }

        // Slew compass, bottom left.
        float Margin = Shortest * 0.04F;
        // Text rows use a fixed pixel pitch, unlike the height-scaled marks.
        float Row = 22.95F;
        float Yaw = -Mathf.RadToDeg(station.Yaw);
        // Placed three rows plus 56 px above the bottom margin, clear of the two bottom-left
        // readout rows.
        Vector2 Compass = new(Margin + 46F, Size.Y - Margin - (3F * Row) - 56F);
        Rect(new Rect2(Compass - new Vector2(18F, 34F), new Vector2(36F, 68F)));
        // Two strokes meeting above the box form a chevron marking 0°.
        Line(Compass + new Vector2(-10F, -34F), Compass + new Vector2(0F, -42F));
        Line(Compass + new Vector2(10F, -34F), Compass + new Vector2(0F, -42F));
        float HalfFov = View.FovDegrees * 0.5F;
        Line(Compass, Compass + (YawDirection(Yaw - HalfFov) * 34F));                          // the sector it sees at this zoom
        Line(Compass, Compass + (YawDirection(Yaw + HalfFov) * 34F));
        DrawLine(Compass, Compass + (YawDirection(Yaw) * 48F), Shade, 5F);
        DrawLine(Compass, Compass + (YawDirection(Yaw) * 48F), Ink, 3F);
        DrawCircle(Compass, 6F, Ink);

        // Elevation tape, right of centre, ticked every 10° from +60 down to -20.
        float Up = Mathf.RadToDeg(StationGun.MinPitch);
        float Down = Mathf.RadToDeg(StationGun.MaxPitch);
        float Degrees = Mathf.RadToDeg(station.Pitch);
        Vector2 Top = new(Size.X - (Shortest * 0.08F), Center.Y - (Shortest * 0.30F));
        Vector2 Bottom = new(Top.X, Center.Y + (Shortest * 0.30F));
        Line(Top, Bottom);
        for (int Degree = 60; Degree >= -20; Degree -= 10)
        {
            // Fraction (Down − Degree) / (Down − Up) is 0 at Down and 1 at Up. The 0° tick is
            // drawn twice as long as the others.
            float Height = (float)Mathf.Lerp(Top.Y, Bottom.Y, (Down - Degree) / (Down - Up));
            Line(new Vector2(Top.X, Height), new Vector2(Top.X + (Degree == 0 ? 14F : 7F), Height));
        }
        float Pointer = (float)Mathf.Lerp(Top.Y, Bottom.Y, (Down - Degrees) / (Down - Up));
        // The pointer sits 18 px left of the tape and turns Warn when the station is at its
        // elevation limit.
        Text(new Vector2(Top.X - 18F, Pointer + 6F), "▶", HorizontalAlignment.Left, TextSize, station.AtLimit ? Warn : Ink);

        // Top left: sensor, field of view and stabiliser; top right: laser range and the station's name.
        string Mode = View.CurrentSensor switch
        {
            StationSightView.Sensor.ThermalWhiteHot => "TI   WHT HOT",
            StationSightView.Sensor.ThermalBlackHot => "TI   BLK HOT",
            _ => "DAY  TV",
        };
        Text(new Vector2(Margin, Margin + Row), Mode, HorizontalAlignment.Left, TextSize);
        Text(new Vector2(Margin, Margin + (2F * Row)), $"{View.FovName}   {View.FovDegrees:0.0}°", HorizontalAlignment.Left, TextSize);
        Text(new Vector2(Margin, Margin + (3F * Row)), station.AtLimit ? "ELEV LIMIT" : "STAB", HorizontalAlignment.Left, TextSize, station.AtLimit ? Warn : Ink);
        // A negative range, meaning nothing was measured, shows dashes. Otherwise the value is
        // zero-padded, so 85.4 m reads "0085 m".
        string Range = View.Range >= 0F ? $"{View.Range:0000} m" : "---- m";
        Text(new Vector2(Size.X - Margin, Margin + Row), "LRF  " + Range, HorizontalAlignment.Right);
        Text(new Vector2(Size.X - Margin, Margin + (2F * Row)), station.Title, HorizontalAlignment.Right);

        // Readouts, bottom left.
        Vector3 Forward = -camera.GlobalBasis.Z;
        // atan2(x, −z) makes camera −Z bearing 0° and +X bearing 90°. PosMod wraps negatives, so
        // −30 reads 330.
        float Bearing = (float)Mathf.PosMod(Mathf.RadToDeg(Mathf.Atan2(Forward.X, -Forward.Z)), 360.0);
        // The three format sections force a sign: 5 reads "+005", −12 reads "−012", and 0 reads
        // "000". This AZ uses the same negated yaw as the compass.
        Text(new Vector2(Margin, Size.Y - Margin - Row), $"AZ {Yaw:+000;-000;000}°   EL {Degrees:+00;-00;00}°", HorizontalAlignment.Left);
        Text(new Vector2(Margin, Size.Y - Margin), $"BRG {Bearing:000}°", HorizontalAlignment.Left);

        // Barrel heat, bottom right: the warning is its colour.
        Color Colour = station.Overheated ? Danger : station.Heat >= 0.7F ? Warn : Ink;
        // The small epsilon stops an exact tenth rounding up. Heat 0.3 gives 2.999 and 3 cells,
        // heat 0.35 gives 4 cells, and heat 0 gives none. Heat from 0 to 1 fills 0 to 10 cells.
        int Lit = Mathf.CeilToInt((station.Heat * 10F) - 0.001F);
        string Bar = new string('█', Lit) + new string('·', 10 - Lit);
        Text(new Vector2(Size.X - Margin, Size.Y - Margin - Row), "12.7 MM   AUTO", HorizontalAlignment.Right);
        Text(new Vector2(Size.X - Margin, Size.Y - Margin), station.Overheated ? "BBL HOT  COOLING" : "BBL " + Bar, HorizontalAlignment.Right, TextSize, Colour);

        // Controls, bottom centre.
        Text(new Vector2(Center.X, Size.Y - Margin),
            $"[LMB] Fire  ·  [MOUSE] Slew  ·  [WHEEL] Field  ·  [RMB] Narrow  ·  [{ActionKeys.Of("vehicle_flir")}] Day / Thermal  ·  [{ActionKeys.Of("toggle_first_person")}] Outside",
            HorizontalAlignment.Center, 14);
    }

    // A one-pixel shadow under each stroke keeps it legible over a bright picture as well as a dark one.
    private void Line(Vector2 A, Vector2 B)
    {
        DrawLine(A + Vector2.One, B + Vector2.One, Shade, 2F);
        DrawLine(A, B, Ink, 2F);
    }

    private void Rect(Rect2 Borders)
    {
        DrawRect(new Rect2(Borders.Position + Vector2.One, Borders.Size), Shade, false, 2F);
        DrawRect(Borders, Ink, false, 2F);
    }

    /// <summary>
    /// A square of side 2·Half centred on At.
    /// </summary>
    private void Box(Vector2 At, float Half) => Rect(new Rect2(At - new Vector2(Half, Half), new Vector2(Half, Half) * 2F));

    private void Arrow(Vector2 Tip, Vector2 Dir)
    {
        Vector2 Across = new(-Dir.Y, Dir.X);
        // A filled triangle with its tip at Tip, 14 px deep and 16 px wide at the base.
        DrawColoredPolygon([Tip, (Tip - (Dir * 14F)) + (Across * 8F), (Tip - (Dir * 14F)) - (Across * 8F)], Ink);
    }

    // Console font, shadowed like the strokes.
    private void Text(Vector2 At, string Text, HorizontalAlignment Align, int FontSize = TextSize, Color? Colour = null)
    {
        Font Mono = FontConsole;
        // Width is measured unaligned because DrawString receives a start point. Centre and right
        // alignment are done by shifting X by the whole or half width.
        float Width = (float)Mono.GetStringSize(Text, HorizontalAlignment.Left, -1F, FontSize).X;
        float X = (float)(Align switch
        {
            HorizontalAlignment.Center => At.X - (Width * 0.5F),
            HorizontalAlignment.Right => At.X - Width,
            _ => At.X,
        });
        // The shadow copy is always drawn in Shade, whatever colour the text itself takes.
        DrawString(Mono, new Vector2(X + 1F, At.Y + 1F), Text, default, -1F, FontSize, Shade);
        DrawString(Mono, new Vector2(X, At.Y), Text, default, -1F, FontSize, Colour ?? Ink);
    }

    // The 0°-is-north, clockwise-positive convention of the station's yaw, as a unit vector.
    private static Vector2 YawDirection(float Deg) => new(Mathf.Sin(Mathf.DegToRad(Deg)), -Mathf.Cos(Mathf.DegToRad(Deg)));
}
