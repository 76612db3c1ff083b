/*
 * Draws the FLIR overlay with Godot immediate-mode calls, reading zoom, polarity, range and target
 * from View and turret angles and line of sight from the helicopter's Flir. _Ready calls
 * UiKit.Fill and sets the mouse filter to Ignore so clicks pass through. _Draw sizes every element
 * from the control's height, so the layout scales with the window. Line, Caret and Text each paint
 * a dark copy one pixel down-right before the light one.
 */
using Godot;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Vehicles;

namespace Zalteno.Core.Client.Overlays;

// The symbology of the FLIR display: reticle, gimbal tapes, sensor and target readouts, flight data
// and key hints. Nothing is drawn while the helicopter has no FLIR turret.
public partial class FlirSymbology : Control
{
    /// <summary>
    /// Source of all displayed state; _Draw does not null-check it and returns early only when
    /// View.Heli has no Flir.
    /// </summary>
    public required FlirView View { get; init; }

    private static readonly Color Ink = new(0.96f, 0.96f, 0.96f, 0.92f);
    private static readonly Color Shade = new(0f, 0f, 0f, 0.55f);
    private const int TextSize = 17;

    public override void _Ready()
    {
        UiKit.Fill(this);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Draw()
    {
        if (View.Heli is not { Flir: { } F })
            return;
        Vector2 S = Size;
        Vector2 C = S * 0.5f;
        // M is the control's height; G is the crosshair's centre gap and R its arm length. At 1080
        // px tall, G ≈ 19.4 and R ≈ 64.8.
        float M = S.Y, G = M * 0.018f, R = M * 0.06f;

        // Reticle: boresight crosshair (the aim point), and corner marks framing the field of view
        // of the next zoom step.
        Line(C + new Vector2(G, 0), C + new Vector2(G + R, 0));
        Line(C - new Vector2(G, 0), C - new Vector2(G + R, 0));
        Line(C + new Vector2(0, G), C + new Vector2(0, G + R));
        Line(C - new Vector2(0, G), C - new Vector2(0, G + R));
        // A non-positive next FOV means there is no further zoom step, so no frame is drawn.
        if (View.NextFovDegrees > 0f)
        {
            // Ratio of half-angle tangents gives the next field's size as a fraction of the
            // current one. For a current FOV of 20° and a next FOV of 10°: tan 5° / tan 10° ≈
            // 0.496, so the corners sit at about half the screen's half-extents.
            float Scale = Mathf.Tan(Mathf.DegToRad(View.NextFovDegrees) * 0.5f)
                        / Mathf.Tan(Mathf.DegToRad(View.FovDegrees) * 0.5f);
            Vector2 V = new Vector2(S.X / S.Y, 1f) * (M * 0.5f * Scale);
            // Each corner mark is 35% of the shorter half-extent.
            float L = Mathf.Min(V.X, V.Y) * 0.35f;
            foreach (Vector2 Sign in new Vector2[] { new(-1, -1), new(1, -1), new(1, 1), new(-1, 1) })
            {
                Vector2 P = C + Sign * V;
                Line(P, P - new Vector2(Sign.X * L, 0));
                Line(P, P - new Vector2(0, Sign.Y * L));
            }
        }

        // Gyroscope: azimuth tape along the bottom, its travel the turret's own pan limits.
        float Az = -Mathf.RadToDeg(F.Yaw);
        float El = Mathf.RadToDeg(F.Pitch);
        float AzLimit = Mathf.RadToDeg(Helicopter.FlirTurret.MaxYaw);
        Vector2 At = new(C.X - M * 0.4f, M * 0.86f), Bt = new(C.X + M * 0.4f, M * 0.86f);
        Line(At, Bt);
        // Ticks are fixed at every 30° from −150 to 150. Each maps to (A + AzLimit) / (2·AzLimit)
        // along the tape, so 0° gets the long tick at the tape's midpoint.
        for (int A = -150; A <= 150; A += 30)
        {
            float X = Mathf.Lerp(At.X, Bt.X, (A + AzLimit) / (2 * AzLimit));
            Line(new Vector2(X, At.Y), new Vector2(X, At.Y + (A == 0 ? 14 : 7)));
        }
        float Xc = Mathf.Lerp(At.X, Bt.X, (Az + AzLimit) / (2 * AzLimit));
        // Passing false makes the caret's base sit above its tip, so it points down onto the tape.
        Caret(new Vector2(Xc, At.Y - 3), false);

        // Elevation: pitch tape on the right.
        float ElMin = Mathf.RadToDeg(Helicopter.FlirTurret.MinPitch);
        float ElMax = Mathf.RadToDeg(Helicopter.FlirTurret.MaxPitch);
        Vector2 Tt = new(S.X - M * 0.08f, C.Y - M * 0.30f), Tb = new(Tt.X, C.Y + M * 0.30f);
        Line(Tt, Tb);
        for (int A = 20; A >= -90; A -= 10)
        {
            // ElMax maps to the top end and ElMin to the bottom; ticks run every 10° from +20 down
            // to −90.
            float Y = Mathf.Lerp(Tt.Y, Tb.Y, (ElMax - A) / (ElMax - ElMin));
            Line(new Vector2(Tt.X, Y), new Vector2(Tt.X + (A == 0 ? 14 : 7), Y));
        }
        float Yc = Mathf.Lerp(Tt.Y, Tb.Y, (ElMax - El) / (ElMax - ElMin));
        Text(new Vector2(Tt.X - 18, Yc + 6), "▶");

        float Pad = M * 0.04f;
        float Lh = TextSize * 1.35f;

        // Top row: what is on glass, how it is presented, where it is pointed.
        Text(new Vector2(Pad, Pad + Lh), "FLIR   " + (View.BlackHot ? "BLK HOT" : "WHT HOT"));
        Text(new Vector2(Pad, Pad + 2f * Lh), $"{View.FovName}   {View.FovDegrees:0.0}°");
        Text(new Vector2(Pad, Pad + 3f * Lh), F.AtLimit ? "GIMBAL LIMIT" : "STAB");
        // A negative range stands for no measurement: it shows dashes, and the TGT and ELEV rows
        // are skipped.
        string Range = View.Range >= 0f ? $"{View.Range:0} m" : "----";
        Text(new Vector2(S.X - Pad, Pad + Lh), "RNG   " + Range, HorizontalAlignment.Right);
        if (View.Range >= 0f)
        {
            Text(new Vector2(S.X - Pad, Pad + 2f * Lh),
                $"TGT   {View.Target.X:0}, {View.Target.Z:0}", HorizontalAlignment.Right);
            Text(new Vector2(S.X - Pad, Pad + 3f * Lh), $"ELEV  {View.Target.Y:0} m", HorizontalAlignment.Right);
        }

        // Bottom row: flight data and heading. HDG is the body's forward projected on the ground,
        // against the line of sight's own azimuth (BRG).
        Vector3 Los = F.LineOfSight;
        // Atan2(X, −Z) gives 0° along −Z and 90° along +X, and PosMod wraps the result into [0,
        // 360). For example, a line of sight of (1, 0, 0) reads BRG 090.
        float Brg = Mathf.PosMod(Mathf.RadToDeg(Mathf.Atan2(Los.X, -Los.Z)), 360f);
        Text(new Vector2(Pad, S.Y - Pad - Lh), $"AZ {Az:+0;-0;0}°   EL {El:+0;-0;0}°");
        Text(new Vector2(Pad, S.Y - Pad), $"BRG {Brg:000}°");
        Vector3 Fwd = -View.Heli.GlobalBasis.Z;
        float Hdg = Mathf.PosMod(Mathf.RadToDeg(Mathf.Atan2(Fwd.X, -Fwd.Z)), 360f);
        // Converts m/s to km/h. It uses the full velocity length, so climb rate is included.
        float Ground = View.Heli.LinearVelocity.Length() * 3.6f;
        Text(new Vector2(S.X - Pad, S.Y - Pad - Lh), $"HDG {Hdg:000}°   ALT {View.Heli.HeightAboveGround:0} m",
            HorizontalAlignment.Right);
        Text(new Vector2(S.X - Pad, S.Y - Pad), $"GS {Ground:0} km/h", HorizontalAlignment.Right);

        // Key hints along the bottom edge.
        Text(new Vector2(C.X, S.Y - Pad), "[MOUSE] Slew  ·  [WHEEL] Zoom  ·  [LMB] Polarity  ·  [T] Close",
            HorizontalAlignment.Center, 14);
    }

    private void Line(Vector2 A, Vector2 B)
    {
        DrawLine(A + Vector2.One, B + Vector2.One, Shade, 2f);
        DrawLine(A, B, Ink, 2f);
    }

    private void Caret(Vector2 Tip, bool Up)
    {
        float S = Up ? 1f : -1f;
        DrawColoredPolygon([Tip, Tip + new Vector2(-7, S * 11), Tip + new Vector2(7, S * 11)], Ink);
    }

    private void Text(Vector2 At, string Text, HorizontalAlignment Align = HorizontalAlignment.Left,
        int FontSize = TextSize)
    {
        Font Font = UiKit.FontConsole;
        // The width is measured left-aligned, then X is shifted by hand. Centre subtracts half the
        // width and Right the full width, so both draws can use Left alignment.
        float W = Font.GetStringSize(Text, HorizontalAlignment.Left, -1, FontSize).X;
        float X = Align switch
        {
            HorizontalAlignment.Center => At.X - W * 0.5f,
            HorizontalAlignment.Right => At.X - W,
            _ => At.X,
        };
        DrawString(Font, new Vector2(X + 1, At.Y + 1), Text, HorizontalAlignment.Left, -1, FontSize, Shade);
        DrawString(Font, new Vector2(X, At.Y), Text, HorizontalAlignment.Left, -1, FontSize, Ink);
    }
}
