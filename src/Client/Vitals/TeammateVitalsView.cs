using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Net;
using Zalteno.Core.World;

namespace Zalteno.Core.Client.Vitals;

/// <summary>
/// Floating health bars for remote players. They exist in multiplayer only, resolve through
/// the session's bodies table, and read the same replicated vitals as everywhere else. The
/// distance fade faints them out toward the cull distance; markers behind the camera or
/// behind terrain are not drawn.
/// </summary>
public sealed partial class TeammateVitalsView : Control
{
    private const float MaxDistance = 80f,
        FadeStartDistance = 60f,
        BarWidth = 90f,
        BarHeight = 6f,
        HeadHeight = 2.15f;
    private bool _wasDrawing;
    private const int SightEvery = 6;

    public override void _Ready()
    {
        UiKit.Fill(this);
        MouseFilter = MouseFilterEnum.Ignore;
    }
    public override void _Process(double delta)
    {
        var draw =
            NetworkService.Instance is { IsOnline: true }
            && GameSession.Current?.Bodies is { Count: > 1 };
        // _wasDrawing allows one more redraw after drawing stops, which clears the last bars;
        // after that nothing is queued.
        if (!draw && !_wasDrawing)
            return;
        QueueRedraw();
        _wasDrawing = draw;
    }
    public override void _Draw()
    {
        var s = GameSession.Current;
        var net = NetworkService.Instance;
        // This also covers that final redraw: returning without drawing leaves the canvas empty.
        if (s == null || net is not { IsOnline: true })
            return;
        var cam = GetViewport()?.GetCamera3D();
        if (cam == null)
            return;
        var font = UiKit.FontHud;
        var eye = cam.GlobalPosition;
        long local = net.LocalPeerId;
        var team = TeamField.Current;
        foreach (var (peerId, body) in s.Bodies)
        {
            // The local player never gets a marker; freed or detached bodies are skipped.
            if (peerId == local || !GodotObject.IsInstanceValid(body) || !body.IsInsideTree())
                continue;
            var vitals = body.GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
            if (vitals == null)
                continue;
            // Colour and names come from the session's identity — no RPCs at draw rate.
            if (team != null && !TeamColors.Reveal(team.Rules, team.SameTeam(local, peerId)))
                continue;
            var anchor = body.GlobalPosition + Vector3.Up * HeadHeight;
            var distance = (float)eye.DistanceTo(anchor);
            // These cheap culls come before the raycast in TerrainBetween.
            if (distance > MaxDistance || cam.IsPositionBehind(anchor))
                continue;
            if (TerrainBetween(peerId, cam, eye, anchor))
                continue; // a ridge hides the name too
            // The 20 spans FadeStartDistance to MaxDistance: 60 m gives 1, 70 m gives 0.5, 80 m
            // gives 0.
            var fade = 1f - Mathf.Clamp((distance - FadeStartDistance) / 20f, 0f, 1f);
            // A MaxHealth of zero or less draws an empty bar instead of dividing by it.
            var fraction = vitals.MaxHealth > 0f ? Mathf.Clamp(vitals.CurrentHealth / vitals.MaxHealth, 0f, 1f) : 0f;
            var label = GameSession.DisplayNameOf(body);
            // Names take a team colour only when the rules have more than one team.
            DrawTeammate(
                cam.UnprojectPosition(anchor),
                fraction,
                vitals.IsDead ? label + " — DOWN" : label,
                vitals.IsDead,
                fade,
                font,
                team is { Rules.Teams: > 1 } ? TeamColors.Of(team.TeamOf(peerId)) : null
            );
        }
    }

    private void DrawTeammate(
        Vector2 anchor,
        float fraction,
        string label,
        bool dead,
        float alpha,
        Godot.Font? font,
        Godot.Color? nameColor = null
    )
    {
        var barPos = new Vector2(anchor.X - BarWidth * 0.5f, anchor.Y);
        // A dark frame one pixel larger than the bar on every side.
        DrawRect(
            new Rect2(barPos - Vector2.One, new Vector2(BarWidth + 2, BarHeight + 2)),
            new Color(0f, 0f, 0f, 0.5f * alpha)
        );
        DrawRect(
            new Rect2(barPos, new Vector2(BarWidth, BarHeight)),
            new Color(0.09f, 0.10f, 0.12f, 0.85f * alpha)
        );
        if (fraction > 0.001f)
        {
            // Red at 30% health or less, blue above it.
            var fill =
                fraction > 0.30f
                    ? new Color(0.36f, 0.72f, 0.86f, 1f)
                    : new Color(0.90f, 0.30f, 0.26f, 1f);
            fill.A = 0.92f * alpha;
            DrawRect(new Rect2(barPos, new Vector2(BarWidth * fraction, BarHeight)), fill);
        }
        DrawRect(
            new Rect2(barPos, new Vector2(BarWidth, BarHeight)),
            new Color(0.02f, 0.02f, 0.03f, 0.7f * alpha),
            false,
            1f
        );
        // Without a font the bar still draws; only the name is dropped.
        if (font == null)
            return;
        var fontSize = UiKit.Px(16);
        var textSize = font.GetStringSize(
            label,
            HorizontalAlignment.Left,
            -1f,
            fontSize
        );
        // The name is centred over the bar, with its baseline 5 px above the bar's top.
        var textPos = new Vector2(anchor.X - textSize.X * 0.5f, anchor.Y - 5f);
        // red when down, the team's colour when known, snow otherwise
        var ink =
            dead ? new Color(0.95f, 0.45f, 0.40f, alpha)
            : nameColor is { } tc ? new Color(tc.R, tc.G, tc.B, alpha)
            : new Color(0.9f, 0.93f, 0.96f, alpha);
        DrawStringOutline(
            font,
            textPos,
            label,
            HorizontalAlignment.Left,
            -1f,
            fontSize,
            4,
            new Color(0.04f, 0.04f, 0.05f, 0.85f * alpha)
        );
        DrawString(
            font,
            textPos,
            label,
            HorizontalAlignment.Left,
            -1f,
            fontSize,
            ink
        );
    }

    /// <summary>
    /// A marker is hidden when terrain stands between the camera and its head — a name must
    /// never read through a ridge. Cheap: the raycast runs on a per-peer cadence (staggered so
    /// markers don't sample in lockstep under a large squad) and the last answer holds between.
    /// </summary>
    private readonly Dictionary<long, (ulong frame, bool hidden)> _sight = new();
    private bool TerrainBetween(long peerId, Camera3D camera, Vector3 from, Vector3 to)
    {
        var now = Engine.GetProcessFrames();
        // A cached answer holds for 6 to 9 frames; the low two bits of the peer id add the spread,
        // so peers don't all recast on the same frame.
        if (_sight.TryGetValue(peerId, out var cached)
            && now - cached.frame < (ulong)(SightEvery + (peerId & 3)))
            return cached.hidden;
        var hidden = false;
        // With no physics space there is no test, so the marker counts as visible.
        if (camera.GetWorld3D()?.DirectSpaceState is { } space)
        {
            var hit = Rays.Cast(space, from, to, 1u);
            if (hit.Collided)
            {
                // Terrain within a third of a metre of the camera is pressed against the view
                // and must not blank the markers; terrain within a metre of the head doesn't count.
                var dist = (float)from.DistanceTo(hit.Position);
                // For example, with the head 20 m away, a hit between 0.33 m and 19 m hides the
                // marker.
                hidden = dist > 0.33f && dist < from.DistanceTo(to) - 1.0;
            }
        }
        // Clearing drops every cached answer, so each peer recasts on its next check.
        if (_sight.Count > 64)
            _sight.Clear(); // keeps the cache bounded as peers come and go
        _sight[peerId] = (now, hidden);
        return hidden;
    }
}
