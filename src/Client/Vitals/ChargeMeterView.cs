using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Net;

namespace Zalteno.Core.Client.Vitals;

/// <summary>The charge meter by your crosshair:  a slim arc that FILLS CLOCKWISE as an
/// attack charges (or a bow draws), brightening (and going warm) at full charge — the
/// "winding up" cue for combat.  A charge that gets cancelled shows a short centre card
/// with the reason.  Client-side; hidden when nothing's charging.</summary>
public sealed partial class ChargeMeterView : Control
{
    const float Radius = 21f;
    const float Thickness = 3f;
    const float MessageSeconds = 1.4f;

    PlayerController? _body;
    string _message = string.Empty;
    float _messageLeft;
    float _fade;
    bool _wasShowing;

    public override void _Ready()
    {
        this.Fill();
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <summary>
    /// Unsubscribes on leaving the tree so the body's event stops calling into this view.
    /// </summary>
    public override void _ExitTree() => Watch(null);

    public override void _Process(double delta)
    {
        // Called every frame, but Watch returns early while the body is unchanged, so the handler
        // is attached once per body.
        Watch(GameSession.Current?.LocalClient?.Body);

        var dt = (float)delta;
        _messageLeft = Mathf.Max(0f, _messageLeft - dt);
        var show = _body is { IsCharging: true }
            || (_body is { HoldingBow: true, DrawShare: > 0f });
        // At 12 and 5 units per second, the ring fades in over about 1/12 s and out over 1/5 s.
        _fade = Mathf.MoveToward(_fade, show ? 1f : 0f, dt * (show ? 12f : 5f));
        var want = _fade > 0f || _messageLeft > 0f;
        // One extra redraw after both the fade and the message end clears the last drawn frame.
        if (want || _wasShowing) QueueRedraw();
        _wasShowing = want;
    }

    void Watch(PlayerController? body)
    {
        if (ReferenceEquals(body, _body)) return;
        // The previous body may already be freed, so detaching from a freed object is skipped.
        if (_body != null && GodotObject.IsInstanceValid(_body)) _body.ChargeCancelled -= OnCancelled;
        _body = body;
        if (_body != null) _body.ChargeCancelled += OnCancelled;
    }

    void OnCancelled(string reason)
    {
        // The reason gets a capital first letter, an empty one becomes "Cancelled" —
        // the card reads as a sentence, not an event name.
        _message = reason.Length == 0
            ? "Cancelled"
            : char.ToUpperInvariant(reason[0]) + reason[1..];
        // A new cancel replaces the text and restarts the full 1.4 s.
        _messageLeft = MessageSeconds;
    }

    public override void _Draw()
    {
        var center = GetViewportRect().Size * 0.5f;
        var r = Radius;
        var thickness = Thickness;

        if (_fade > 0.001f && _body != null)
        {
            var bow = _body is { HoldingBow: true, DrawShare: > 0f };
            var level = bow ? _body.DrawShare : _body.ChargeLevel;
            // WINDED gets its own colour:  a charge you can't afford reads red.  A bow
            // draw only reads winded once reserves drop below a share of the maximum.
            var winded = bow
                ? _body.GetNodeOrNull<PlayerVitals>("Vitals") is { MaxStamina: > 0f } vb
                  && vb.CurrentStamina < vb.MaxStamina * 0.18f
                : _body.GetNodeOrNull<PlayerVitals>("Vitals") is { } v
                  && v.CurrentStamina < _body.HeavyStaminaCost;
            var ready = winded
                ? new Color(0.95f, 0.28f, 0.22f)
                : (bow
                    // At full draw the ring steadies from white toward lit gold as
                    // the aim focuses.
                    ? (level >= 0.999f
                        ? new Color(0.95f, 0.95f, 0.95f)
                            .Lerp(new Color(1f, 0.72f, 0.25f), Mathf.Clamp(_body.AimFocus, 0f, 1f))
                        : new Color(0.95f, 0.95f, 0.95f))
                    : (level >= 0.999f ? new Color(1f, 0.72f, 0.25f) : new Color(0.95f, 0.95f, 0.95f)));
            // The whole ring fades in/out with the charge — empty rings don't pollute the crosshair.
            DrawArc(center, r, 0f, Mathf.Tau, 48, new Color(0f, 0f, 0f, 0.45f * _fade), thickness + 2f, true);
            if (level > 0.001f)
            {
                const float start = -(float)Mathf.Pi / 2f;                // 12 o'clock
                ready.A = 0.92f * _fade;
                // Godot's y axis points down, so increasing angle sweeps clockwise. Level 0.25
                // fills from 12 to 3 o'clock.
                DrawArc(center, r, start, start + Mathf.Tau * level, 48, ready, thickness, true);
            }
        }

        if (_messageLeft > 0f && _message.Length > 0)
        {
            var font = UiKit.FontUiBold ?? UiKit.FontHud;
            if (font != null)
            {
                // Full opacity until the last 0.4 s, then a linear fade. With 0.2 s left, alpha is
                // 0.5.
                var alpha = Mathf.Clamp(_messageLeft / 0.4f, 0f, 1f);
                // Headline size — this is the beat the player is LOOKING AT for a
                // moment.
                var size = Mathf.RoundToInt(23f);
                var sz = font.GetStringSize(_message, fontSize: size);
                // Centred on the measured text width, 28 px below the ring.
                var origin = new Vector2(center.X - sz.X * 0.5f, center.Y + r + 28f);
                DrawStringOutline(font, origin, _message, HorizontalAlignment.Left, -1, size,
                    Mathf.RoundToInt(5f), new Color(0f, 0f, 0f, 0.85f * alpha));
                DrawString(font, origin, _message, HorizontalAlignment.Left, -1, size,
                    new Color(0.98f, 0.45f, 0.38f, alpha));
            }
        }
    }
}
