using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Overlays;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Vehicles;

namespace Zalteno.Core.Client.Hud;

/// <summary>
/// The weapon mode of the holo-sight. A mounted gun shows its barrel heat as a
/// ring round the sight centre and, near the bottom of the screen, the arc it can
/// traverse against its vehicle. A bench gun shows its firing arc and whether the
/// aim is clear of the vehicle being ridden.
/// </summary>
public sealed partial class SeatWeaponView : Control
{
    static readonly Color Danger = new(1f, 0.36f, 0.32f);

    const float HeatRing = 34f;
    const float BandWidth = 240f;
    const float BandHalfSpan = 160f;

    public required PlayerController Body { get; init; }
    public HudLayout? Layout { get; init; }

    float _pulse;
    bool _wasShowing;

    public override void _Ready()
    {
        UiKit.Fill(this);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Process(double delta)
    {
        _pulse += (float)delta;
        bool show = !Body.IsDead && (Body.MountedGun != null || Body.BenchGunDrawn)
                    && StationSightView.Active == null;
        // Redraw one frame past hiding as well: _Draw then returns early and the canvas is
        // cleared, so the last sight does not linger on screen.
        if (show || _wasShowing)
            QueueRedraw();
        _wasShowing = show;
    }

    public override void _Draw()
    {
        if (Body.IsDead || !GodotObject.IsInstanceValid(Body) || StationSightView.Active != null)
            return;
        var screen = GetViewportRect().Size;
        var centre = screen * 0.5f;
        var font = UiKit.FontUiBold;
        if (Body.MountedGun is { } gun)
        {
            DrawHeat(centre, gun, font);
            DrawTraverse(gun, font);
        }
        else if (Body.BenchGunDrawn)
            DrawBenchArc(centre, font);
    }

    void DrawHeat(Vector2 centre, MountedGun gun, Font? caption)
    {
        float heat = Mathf.Clamp(gun.Heat, 0f, 1f);
        Color colour = gun.Overheated ? Danger
                     : heat > 0.7f ? HoloStyle.Amber : HoloStyle.Cyan;
        if (gun.Overheated)
            colour.A = 0.6f + 0.4f * Mathf.Sin(_pulse * 8f);

        DrawArc(centre, HeatRing, 0f, Mathf.Tau, 48, new Color(1, 1, 1, 0.14f), 3f, true);
        // Skips an arc too short to show.
        if (heat > 0.005f)
        {
            // With y pointing down, -π/2 is the top of the ring, so the fill grows clockwise from
            // there; heat 0.25 reaches the right side.
            float start = -Mathf.Pi * 0.5f;
            DrawArc(centre, HeatRing, start, start + Mathf.Tau * heat,
                    48, colour, 3f, true);
        }

        // Three strokes 8 px apart with half widths 4, 3 and 2, narrowing downward.
        for (int i = 0; i < 3; i++)
        {
            float y = centre.Y + 12f + i * 8f;
            float half = 4f - i;
            DrawLine(new Vector2(centre.X - half, y), new Vector2(centre.X + half, y),
                     new Color(HoloStyle.Ink, 0.6f), 1.2f);
        }

        if (caption != null)
        {
            string label = gun.Overheated ? "COOLING" : $"HEAT {heat * 100f:0}%";
            // The 120-wide box starts 60 left of centre so the text centres on the sight. Alpha is
            // floored at 0.8 so the caption stays readable while the ring pulses.
            DrawString(caption, new Vector2(centre.X - 60f, centre.Y - HeatRing - 8f),
                       label, HorizontalAlignment.Center, 120f, UiKit.Px(11),
                       colour with { A = Mathf.Max(colour.A, 0.8f) });
        }
    }

    /// A 120 by 80 box above the bottom-centre HUD zone: the wedge the gun can
    /// reach against its vehicle, straight ahead, and the gun's own line, with a
    /// caption naming the gun and its arc.
    void DrawTraverse(MountedGun gun, Font? caption)
    {
        // Screen direction for a yaw, with straight ahead pointing up.
        Vector2 Dir(float yaw) => new(Mathf.Sin(yaw), -Mathf.Cos(yaw));

        var vehicle = gun.Vehicle;
        var size = GetViewportRect().Size;
        float reach = Layout?.Reach(HudLayout.Zone.BottomCentre) ?? 60f;
        // Sits 28 px above the bottom-centre zone's reach, which is 60 when there is no layout. On
        // a 1080-high screen that puts the centre at y 992.
        var centre = new Vector2(size.X * 0.5f, size.Y - reach - 10f - 18f);

        // Vehicle-relative, not the turret's own Yaw: a mount swings with its
        // vehicle, and this cage says where that turret can go against it.
        var offset = gun.Muzzle.GlobalPosition - gun.Pivot.GlobalPosition;
        var local = vehicle.GlobalBasis.Inverse() * offset;
        // Godot's forward is -Z, so a muzzle straight ahead of the vehicle gives 0 and one out to
        // its +X side gives +π/2; Dir maps these to up and right.
        float zero = Mathf.Atan2(local.X, -local.Z);
        float current = zero + gun.Yaw;
        float span = Mathf.DegToRad(gun.ArcHalfDegrees);
        // 179° and above counts as all-round, giving a disc and a "360°" caption.
        bool full = gun.ArcHalfDegrees >= 179f;

        // Runs from 56 above to 24 below the centre, holding the 46 px radius and the caption at
        // +20.
        DrawRect(new Rect2(centre - new Vector2(60, 56), new Vector2(120, 80)),
                 HoloStyle.Glass);

        // The area it can reach: a full disc for an all-round mount, otherwise a
        // fan either side of the current bearing.
        var band = HoloStyle.Cyan;
        band.A = 0.16f;
        if (full)
            DrawCircle(centre, 46, band);
        else
        {
            // The centre plus 17 rim points at 16 equal steps from current - span to current +
            // span.
            var wedge = new Vector2[1 + 17];
            wedge[0] = centre;
            for (int i = 0; i < 17; i++)
                wedge[i + 1] = centre + Dir(current - span + 2f * span * i / 16) * 46f;
            DrawColoredPolygon(wedge, band);
        }

        // Straight ahead, and the gun's line, amber when it is against a stop.
        Vector2[] ahead = [centre + new Vector2(0, -9), centre + new Vector2(5, 7),
                           centre + new Vector2(-5, 7)];
        var up = HoloStyle.Cyan;
        up.A = 0.6f;
        DrawColoredPolygon(ahead, up);
        var stop = gun.AtLimit ? HoloStyle.Amber : HoloStyle.Ink;
        DrawLine(centre, centre + Dir(zero) * 46f, stop, 2.2f, true);

        if (caption != null)
        {
            string arc = full ? "360°" : $"ARC {gun.ArcHalfDegrees * 2f:0}°";
            string label = gun.AtLimit ? $"{gun.Title} · ARC LIMIT" : $"{gun.Title} · {arc}";
            // The box starts 80 left of centre and is 160 wide, so the text is centred.
            DrawString(caption, new Vector2(centre.X - 80f, centre.Y + 20f), label,
                       HorizontalAlignment.Center, 160f, UiKit.Px(10),
                       gun.AtLimit ? HoloStyle.Amber : HoloStyle.Caption);
        }
    }

    /// The passenger gun: a band under the sight with the firing arc marked in
    /// it, a marker for the current look angle, and whether the aim is outboard
    /// or would hit the vehicle being ridden.
    void DrawBenchArc(Vector2 centre, Font? caption)
    {
        float angle = Body.BenchLookAngle;
        float span = PlayerController.BenchArcRadians;
        // The band's ends stand for ±160°. ArcX puts 80° at 60 px left of centre and pins anything
        // past 160° to an end.
        float half = Mathf.DegToRad(BandHalfSpan);
        var band = new Rect2(centre.X - BandWidth * 0.5f, centre.Y + 52f,
                             BandWidth, 4f);

        bool clear = Body.BenchAimClear;
        // The whole band is painted red first and the arc drawn over it in cyan, so only angles
        // outside the arc stay red.
        DrawRect(band, Danger with { A = 0.35f });
        float left = ArcX(span);
        // ArcX(span) lies left of ArcX(-span), so this width stays positive for any non-negative
        // span.
        float right = ArcX(-span);
        DrawRect(new Rect2(left, band.Position.Y, right - left, band.Size.Y),
                 HoloStyle.Cyan with { A = 0.6f });
        float x = ArcX(angle);
        Color marker = clear ? HoloStyle.Amber : Danger;
        DrawColoredPolygon([new Vector2(x, band.Position.Y - 2),
                            new Vector2(x - 5, band.Position.Y - 9),
                            new Vector2(x + 5, band.Position.Y - 9)], marker);

        if (caption != null)
        {
            DrawString(caption, new Vector2(band.Position.X, band.End.Y + 12),
                       "FIRING ARC", HorizontalAlignment.Left, -1f, UiKit.Px(10),
                       HoloStyle.Caption);
            // Same origin as the label above but right-aligned within BandWidth, so the two sit at
            // opposite ends of the band.
            DrawString(caption, new Vector2(band.Position.X, band.End.Y + 12),
                       clear ? "OUTBOARD" : "VEHICLE IN THE WAY",
                       HorizontalAlignment.Right, BandWidth, UiKit.Px(10),
                       clear ? HoloStyle.Caption : Danger);
        }

        if (!clear)
        {
            // A cross where it would be firing at the vehicle being ridden.
            DrawLine(centre + new Vector2(-9, -9), centre + new Vector2(9, 9),
                     Danger, 2.4f, true);
            DrawLine(centre + new Vector2(9, -9), centre + new Vector2(-9, 9),
                     Danger, 2.4f, true);
        }

        // Positive angles plot left of centre, clamped to the band's ends.
        float ArcX(float a)
            => centre.X - Mathf.Clamp(a / half, -1f, 1f) * BandWidth * 0.5f;
    }
}
