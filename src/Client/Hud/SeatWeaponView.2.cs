using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Vehicles.Helicopter;

namespace Zalteno.Core.Client.Hud;

/// <summary>
/// The gun in your hands, while you are driving it.
///
/// Two guns, one surface. A door gun gets a heat ring around where you are aiming and a
/// traverse readout showing its 150° arc and where the barrel is pointing.
///
/// The bench cannon gets a <b>firing</b> arc instead: a band with the arc limit marked,
/// where you are looking, and whether the line is clear of the vehicle, named before you
/// pull rather than discovered afterwards.
/// </summary>
public sealed partial class SeatWeaponView : Control
{
    private static readonly Color Danger = new(1f, 0.36f, 0.32f, 1f);
    private const float HeatRing = 34f;
    private const float BandWidth = 240f;
    private const float BandHalfSpan = 160f;
    private float _pulse;
    private bool _wasShowing;

    public required PlayerController Body { get; init; }
    public HudLayout Layout { get; init; }

    public override void _Ready()
    {
        UiKit.Fill(this);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Process(double delta)
    {
        _pulse += (float)delta;
        // Shown only while alive and either on a door gun or holding the bench gun drawn.
        var showing = !Body.IsDead && (Body.MountedGun != null || Body.BenchGunDrawn);
        // Redraws one frame after the gun is put away, so the last overlay is cleared rather than
        // left frozen on screen.
        if (showing || _wasShowing) QueueRedraw();
        _wasShowing = showing;
    }

    public override void _Draw()
    {
        if (Body.IsDead || !GodotObject.IsInstanceValid(Body)) return;
        var centre = GetViewportRect().Size * 0.5f;
        var caption = UiKit.FontUiBold;

        var gun = Body.MountedGun;
        // A mounted door gun takes precedence; the bench arc is drawn only when no door gun is
        // mounted.
        if (gun != null) { DrawHeat(centre, gun, caption); DrawTraverse(gun, caption); return; }
        if (Body.BenchGunDrawn) DrawBenchArc(centre, caption);
    }

    // ------------------------------------------------------ door gun: heat ring

    private void DrawHeat(Vector2 centre, DoorGun gun, Font caption)
    {
        // Heat is clamped to 0..1 so a reading past full never draws more than one full turn of
        // the ring.
        var heat = Mathf.Clamp(gun.Heat, 0f, 1f);
        var colour = gun.Overheated ? Danger : heat > 0.70f ? HoloStyle.Amber : HoloStyle.Cyan;
        // Overheated alpha swings between 0.2 and 1.0 at 8 radians per second of accumulated time.
        if (gun.Overheated) colour.A = 0.6f + 0.4f * Mathf.Sin(_pulse * 8f);

        DrawArc(centre, HeatRing, 0f, Mathf.Tau, 48, new Color(1, 1, 1, 0.14f), 3f, true);
        // Below half a percent the fill arc is skipped, so an almost cold gun shows only the faint
        // base ring.
        if (heat > 0.005f)
        {
            // Starts the fill at the top of the ring, since angle zero points right in Godot's
            // screen space.
            const float start = -Mathf.Pi * 0.5f;
            DrawArc(centre, HeatRing, start, start + Mathf.Tau * heat, 48, colour, 3f, true);
        }
        // Prong pips below the ring.
        for (var i = 0; i < 3; i++)
        {
            var y = centre.Y + 12f + i * 8f;
            var x = 4f - i;
            DrawLine(new Vector2(centre.X - x, y), new Vector2(centre.X + x, y), new Color(HoloStyle.Ink, 0.6f), 1.2f);
        }
        if (caption != null)
        {
            var text = gun.Overheated ? "COOLING" : $"HEAT {heat * 100f:0}%";
            DrawString(caption, new Vector2(centre.X - 60f, centre.Y - HeatRing - 8f), text,
                HorizontalAlignment.Center, 120f, UiKit.Px(11), colour with { A = Mathf.Max(colour.A, 0.8f) });
        }
    }

    // ------------------------------------- door gun: traverse, aim abeam

    private void DrawTraverse(DoorGun gun, Font caption)
    {
        // Zero radians points straight up on screen and positive angles turn clockwise, matching
        // the aircraft-relative bearing below.
        static Vector2 Dir(float s) => new(Mathf.Sin(s), -Mathf.Cos(s));

        var aircraft = gun.Vehicle;
        var viewport = GetViewportRect();
        var screen = viewport.Size;
        var reach = Layout?.Reach(HudLayout.Zone.BottomCentre) ?? 60f;
        var anchor = new Vector2(screen.X * 0.5f, screen.Y - reach - 10f - 18f);

        var toMuzzle = gun.Muzzle.GlobalPosition - gun.Pivot.GlobalPosition;
        // Brings the pivot-to-muzzle vector into the aircraft's frame, so the bearing is relative
        // to the nose, not to the world.
        var local = aircraft.GlobalBasis.Inverse() * toMuzzle;
        // Atan2(x, -z) measures from the aircraft's forward axis (-Z in Godot); for example, a
        // muzzle straight out to the right gives +π/2.
        var bearing = Mathf.Atan2(local.X, -local.Z);
        var aim = bearing + gun.Yaw;

        // Backing plate, then the 150° wedge.
        DrawRect(new Rect2(anchor - new Vector2(60f, 56f), new Vector2(120f, 80f)), HoloStyle.Glass, true);
        var cone = HoloStyle.Cyan with { A = 0.16f };
        var points = new Vector2[18];
        points[0] = anchor;
        for (var i = 0; i < 17; i++)
        {
            // 1.308997 is 75° in radians and 2.617994 is 150°, so 17 points step 150° evenly
            // across, centred on the aim.
            var angle = aim - 1.308997f + 2.617994f * i / 16f;
            points[i + 1] = anchor + Dir(angle) * 46f;
        }
        DrawColoredPolygon(points, cone);

        // What you are aiming at.
        DrawColoredPolygon([anchor + new Vector2(0f, -9f), anchor + new Vector2(5f, 7f), anchor + new Vector2(-5f, 7f)],
            HoloStyle.Cyan with { A = 0.6f });

        // Where <i>it</i> is pointing: ink while it can come round, amber when it has stopped.
        Color barrel = gun.AtLimit ? HoloStyle.Amber : HoloStyle.Ink;
        DrawLine(anchor, anchor + Dir(bearing) * 46f, barrel, 2.2f, true);

        if (caption != null)
        {
            // The sign of the aircraft-local X of the muzzle offset picks the side, so a negative
            // value reads as the left door.
            var side = local.X < 0 ? "LEFT DOOR" : "RIGHT DOOR";
            var text = gun.AtLimit ? $"{side} · ARC LIMIT" : $"{side} · ARC 150°";
            DrawString(caption, new Vector2(anchor.X - 80f, anchor.Y + 20f), text,
                HorizontalAlignment.Center, 160f, UiKit.Px(10), gun.AtLimit ? HoloStyle.Amber : HoloStyle.Caption);
        }
    }

    // --------------------------------------------------------- bench: firing arc

    private void DrawBenchArc(Vector2 centre, Font caption)
    {
        float arm = Body.BenchLookAngle;
        float limit = PlayerController.BenchArcRadians;
        float span = Mathf.DegToRad(BandHalfSpan); // the whole band covers this much either side

        // Whether the line is clear of the vehicle, said before you pull.
        bool axisClear = Body.BenchAimClear;

        var band = new Rect2(centre.X - BandWidth * 0.5f, centre.Y + 52f, BandWidth, 4f);
        DrawRect(band, Danger with { A = 0.35f });

        // The firing wedge: everything inside the arc limit.
        float Px(float angle) => centre.X - Mathf.Clamp(angle / span, -1f, 1f) * BandWidth * 0.5f;
        // Positive limit maps left and negative maps right, which keeps right - left non-negative
        // for the wedge's width.
        var left = Px(limit);
        var right = Px(-limit);
        DrawRect(new Rect2(left, band.Position.Y, right - left, band.Size.Y), HoloStyle.Cyan with { A = 0.6f });

        var ax = Px(arm);
        // Amber, not cyan, keeps the look marker visible against the cyan wedge it usually sits
        // inside.
        var mark = axisClear ? HoloStyle.Amber : Danger;
        DrawColoredPolygon([new(ax, band.Position.Y - 2f), new(ax - 5f, band.Position.Y - 9f),
            new(ax + 5f, band.Position.Y - 9f)], mark);

        if (caption != null)
        {
            DrawString(caption, new Vector2(band.Position.X, band.End.Y + 12f), "FIRING ARC",
                HorizontalAlignment.Left, -1f, UiKit.Px(10), HoloStyle.Caption);
            // Drawn at the same origin as the left caption, but right-aligned across the band
            // width so the two sit at opposite ends.
            DrawString(caption, new Vector2(band.Position.X, band.End.Y + 12f),
                axisClear ? "OUTBOARD" : "VEHICLE IN THE WAY",
                HorizontalAlignment.Right, BandWidth, UiKit.Px(10), axisClear ? HoloStyle.Caption : Danger);
        }

        // A cross on the centre: the line is sitting on something solid.
        if (!axisClear)
        {
            DrawLine(centre + new Vector2(-9f, -9f), centre + new Vector2(9f, 9f), Danger, 2.4f, true);
            DrawLine(centre + new Vector2(9f, -9f), centre + new Vector2(-9f, 9f), Danger, 2.4f, true);
        }
    }
}
