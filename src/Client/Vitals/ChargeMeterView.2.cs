/*
 * Draws a hold-to-charge ring at the screen centre and briefly shows why a charge was cancelled.
 * Each frame, _Process passes the local body to Watch, which moves the ChargeCancelled
 * subscription whenever the body changes. OnCancelled then stores a capitalised reason and
 * restarts the message timer. _Process also eases _fade toward 1 while charging and toward 0
 * otherwise. It keeps queueing redraws while the ring or message is visible. _Draw colours the
 * ring from charge level and stamina, and fades the message out.
 */
using Godot;

namespace Zalteno.Core.Client.Vitals;

/// <summary>Hold-to-charge progress arc around crosshair, with cancel reason.</summary>
public sealed partial class ChargeMeterView : Control
{
    private const float Radius = 21f;
    private const float Thickness = 3f;
    private const float MessageSeconds = 1.4f;

    private Actor.Player.PlayerController _body;
    private string _message = string.Empty;
    private float _messageLeft;
    private float _fade;
    private bool _wasShowing;

    /// <inheritdoc />
    public override void _Ready()
    {
        UiKit.Fill(this);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <inheritdoc />
    public override void _ExitTree() => Watch(null);

    /// <inheritdoc />
    public override void _Process(double delta)
    {
        Watch(Net.GameSession.Current?.LocalClient?.Body);
        float dt = (float)delta;
        _messageLeft = Mathf.Max(0f, _messageLeft - dt);
        bool charging = _body is { IsCharging: true };
        // The ring fades in within about 1/12 s and fades out over 0.2 s.
        _fade = Mathf.MoveToward(_fade, charging ? 1f : 0f, dt * (charging ? 12f : 5f));
        bool showing = _fade > 0f || _messageLeft > 0f;
        // When showing has just turned false, _wasShowing is still true. That allows one more
        // redraw, which clears the last frame.
        if (showing || _wasShowing) QueueRedraw();
        _wasShowing = showing;
    }

    private void Watch(Actor.Player.PlayerController body)
    {
        if (ReferenceEquals(body, _body)) return;
        // The previous body may already be freed. In that case, unsubscribing is skipped and only
        // the reference is replaced.
        if (_body != null && GodotObject.IsInstanceValid(_body))
            _body.ChargeCancelled -= OnCancelled;
        _body = body;
        if (_body != null) _body.ChargeCancelled += OnCancelled;
    }

    private void OnCancelled(string reason)
    {
        // A reason such as "too slow" becomes "Too slow". An empty reason falls back to
        // "Cancelled".
        _message = reason.Length > 0
            ? char.ToUpperInvariant(reason[0]) + reason[1..]
            : "Cancelled";
        _messageLeft = MessageSeconds;
    }

    /// <inheritdoc />
    public override void _Draw()
    {
        float scale = Mathf.Max(0.5f, GetViewportRect().Size.Y / 1080f);
        Vector2 centre = GetViewportRect().Size * 0.5f;
        float radius = Radius * scale;
        float thickness = Thickness * scale;
        float start = -Mathf.Pi * 0.5f;

        if (_fade > 0.001f && _body != null)
        {
            float level = _body.ChargeLevel;
            Actor.PlayerVitals vitals = _body.GetNodeOrNull<Actor.PlayerVitals>("Vitals");
            // Red takes priority when stamina is below the heavy cost. Otherwise the ring is amber
            // at full charge (level ≥ 0.999) and white below that. A missing Vitals node skips the
            // stamina check.
            Color fill = vitals != null && vitals.CurrentStamina < _body.HeavyStaminaCost
                ? new Color(0.95f, 0.28f, 0.22f, 1f)
                : level >= 0.999f ? new Color(1f, 0.72f, 0.25f, 1f) : new Color(0.95f, 0.95f, 0.95f, 1f);
            DrawArc(centre, radius, 0f, Mathf.Tau, 48,
                new Color(0f, 0f, 0f, 0.45f * _fade), thickness + 2f * scale, true);
            // The dark track fades with _fade, while the fill arc appears only once there is
            // measurable charge.
            if (level > 0.001f)
            {
                fill.A = 0.92f * _fade;
                DrawArc(centre, radius, start, start + Mathf.Tau * level, 48, fill, thickness, true);
            }
        }

        if (_messageLeft > 0f && _message.Length > 0)
        {
            Font font = UiKit.FontUiBold ?? UiKit.FontHud;
            if (font != null)
            {
                // Alpha stays at 1 until the last 0.4 s, then falls linearly. For example, 0.2 s
                // left gives 0.5.
                float alpha = Mathf.Clamp(_messageLeft / 0.4f, 0f, 1f);
                int fontSize = Mathf.RoundToInt(20f * scale);
                Vector2 size = font.GetStringSize(_message, HorizontalAlignment.Left, -1, fontSize);
                Vector2 position = new(centre.X - size.X * 0.5f, centre.Y + radius + 28f * scale);
                DrawStringOutline(font, position, _message, HorizontalAlignment.Left, -1, fontSize,
                    Mathf.RoundToInt(5f * scale), new Color(0f, 0f, 0f, 0.85f * alpha));
                DrawString(font, position, _message, HorizontalAlignment.Left, -1, fontSize,
                    new Color(0.98f, 0.45f, 0.38f, alpha));
            }
        }
    }
}
