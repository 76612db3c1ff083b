using Godot;
using Zalteno.Core.Net;
using Zalteno.Core.Actor;

namespace Zalteno.Core.Client.Vitals;

/// <summary>
/// Small floating health bars above connected teammates. A bar fades out with
/// distance and is hidden when terrain blocks the line of sight or the
/// teammate is behind the camera. The bars are drawn each frame by projecting
/// the teammate's head position onto the screen.
/// </summary>
public sealed partial class TeammateVitalsView : Control
{
    /// <summary>
    /// Bars beyond this distance from the camera are skipped entirely; FadeStartDistance must stay
    /// below it or the fade divisor is zero or negative.
    /// </summary>
    private const float MaxDistance = 80f;
    private const float FadeStartDistance = 60f;
    private const float BarWidth = 90f;
    private const float BarHeight = 6f;
    private const float HeadHeight = 2.15f;

    public override void _Ready()
    {
        UiKit.Fill(this);
        // The overlay fills the screen and must not swallow mouse input meant for the game.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <summary>
    /// The bars follow moving teammates and the camera, so the control is redrawn every frame.
    /// </summary>
    public override void _Process(double delta) => QueueRedraw();

    public override void _Draw()
    {
        var session = GameSession.Current;
        var network = NetworkService.Instance;
        if (session is null || network is null || !network.IsOnline)
        {
            return;
        }
        var camera = GetViewport()?.GetCamera3D();
        if (camera is null)
        {
            return;
        }
        var font = UiKit.FontHud;
        var eye = camera.GlobalPosition;
        long local = network.LocalPeerId;
        foreach (var (peerId, body) in session.Bodies)
        {
            if (peerId == local || !GodotObject.IsInstanceValid(body) || !body.IsInsideTree())
            {
                continue;
            }
            var vitals = body.GetNodeOrNull<PlayerVitals>("Vitals");
            if (vitals is null)
            {
                continue;
            }
            // HeadHeight lifts the anchor above the body origin so the bar sits over the head.
            var anchorWorld = body.GlobalPosition + Vector3.Up * HeadHeight;
            float distance = eye.DistanceTo(anchorWorld);
            // Cheap checks run before the raycast so only nearby, in-front teammates pay for a
            // physics query.
            if (distance > MaxDistance || camera.IsPositionBehind(anchorWorld) || TerrainBetween(camera, eye, anchorWorld))
            {
                continue;
            }
            // Linear fade over the last 20 m: at 70 m alpha is 1 - (10 / 20) = 0.5, at 60 m or
            // closer it is 1.
            float alpha = 1f - Mathf.Clamp((distance - FadeStartDistance) / (MaxDistance - FadeStartDistance), 0f, 1f);
            // A zero or negative MaxHealth draws an empty bar instead of dividing by zero.
            float fraction = vitals.MaxHealth > 0f ? Mathf.Clamp(vitals.CurrentHealth / vitals.MaxHealth, 0f, 1f) : 0f;
            string name = GameSession.DisplayNameOf(body);
            var anchor = camera.UnprojectPosition(anchorWorld);
            DrawTeammate(anchor, fraction, vitals.IsDead ? name + " — DOWN" : name, vitals.IsDead, alpha, font);
        }
    }

    private void DrawTeammate(Vector2 anchor, float fraction, string label, bool dead, float alpha, Font? font)
    {
        float left = anchor.X - BarWidth * 0.5f;
        var bar = new Vector2(left, anchor.Y);
        var background = new Color(0f, 0f, 0f, 0.5f * alpha);
        // The background is one pixel larger on every side, framing the bar.
        DrawRect(new Rect2(bar - Vector2.One, new Vector2(BarWidth + 2f, BarHeight + 2f)), background);
        DrawRect(new Rect2(bar, new Vector2(BarWidth, BarHeight)), new Color(0.09f, 0.10f, 0.12f, 0.85f * alpha));
        // Skips a fill too thin to see, which also covers zero health.
        if (fraction > 0.001f)
        {
            // Body tone while healthy, blood/danger once hurt: reads at a glance.
            var fill = fraction > 0.3f
                ? new Color(0.36f, 0.72f, 0.86f, 1f)
                : new Color(0.90f, 0.30f, 0.26f, 1f);
            fill.A = 0.92f * alpha;
            DrawRect(new Rect2(bar, new Vector2(BarWidth * fraction, BarHeight)), fill);
        }
        DrawRect(new Rect2(bar, new Vector2(BarWidth, BarHeight)), new Color(0.02f, 0.02f, 0.03f, 0.70f * alpha), false, 1f);
        if (font is null)
        {
            return;
        }
        var textSize = font.GetStringSize(label, HorizontalAlignment.Left, -1f, 16);
        // The label is centred on the anchor and sits 5 pixels above the bar's top edge.
        var textPos = new Vector2(anchor.X - textSize.X * 0.5f, anchor.Y - 5f);
        var text = dead ? new Color(0.95f, 0.45f, 0.4f, alpha) : new Color(0.9f, 0.93f, 0.96f, alpha);
        // The outline is drawn first so the fill text lands on top of it.
        DrawStringOutline(font, textPos, label, HorizontalAlignment.Left, -1f, 16, 4, new Color(0.04f, 0.04f, 0.05f, 0.85f * alpha));
        DrawString(font, textPos, label, HorizontalAlignment.Left, -1f, 16, text);
    }

    /// <summary>True when terrain occludes the line between eye and anchor.</summary>
    private static bool TerrainBetween(Camera3D camera, Vector3 from, Vector3 to)
    {
        var space = camera.GetWorld3D()?.DirectSpaceState;
        if (space is null)
        {
            return false;
        }
        // Collision mask 1 limits the ray to layer 1 only.
        var query = PhysicsRayQueryParameters3D.Create(from, to, 1u);
        var hit = space.IntersectRay(query);
        if (hit.Count == 0 || !hit.TryGetValue("position", out var pos))
        {
            return false;
        }
        float hitDistance = from.DistanceTo(pos.AsVector3());
        // Only hits between the eye and the nameplate count; hits right at the
        // eye or within a metre of the anchor (the teammate's own collider) do not.
        return hitDistance > 0.33f && hitDistance < from.DistanceTo(to) - 1f;
    }
}
