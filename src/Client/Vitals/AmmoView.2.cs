/*
 * Shows a reload progress ring with a "RELOADING" label at the screen centre while the local
 * player holds a firearm and is alive. Each frame, _Process reads the local session's body and
 * caches whether to show the ring and the reload fraction. It queues a redraw only when either
 * value changes. _Draw works only from those cached fields.
 */
using Godot;

namespace Zalteno.Core.Client.Vitals;

/// <summary>Shows a manual-reload progress arc around the crosshair while a firearm is held.</summary>
public sealed partial class AmmoView : Control
{
    private const float ReloadRadius = 27f;

    private Actor.PlayerController _body;
    private float _reload;
    private bool _shown;

    /// <inheritdoc />
    public override void _Ready()
    {
        UiKit.Fill(this);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <inheritdoc />
    public override void _Process(double delta)
    {
        _body = Net.GameSession.Current?.LocalClient?.Body;
        bool show = _body is { HoldingFirearm: true, IsDead: false };
        float reload = show ? _body.ReloadProgress : 0f;
        // The approximate comparison keeps near-identical fractions from queueing a redraw every
        // frame while progress holds still.
        if (show != _shown || !Mathf.IsEqualApprox(reload, _reload))
        {
            _shown = show;
            _reload = reload;
            QueueRedraw();
        }
    }

    /// <inheritdoc />
    public override void _Draw()
    {
        if (!_shown || _reload <= 0f) return;
        // Sizes follow viewport height relative to 1080 px, floored at 0.5. A 720 px viewport
        // gives 0.667, so the radius is about 18.
        float scale = Mathf.Max(0.5f, GetViewportRect().Size.Y / 1080f);
        Vector2 centre = GetViewportRect().Size * 0.5f;
        float radius = ReloadRadius * scale;
        // Screen y grows downward, so -π/2 is the top of the circle. A _reload of 0.25 sweeps
        // clockwise to the right side.
        float start = -Mathf.Pi * 0.5f;

        DrawArc(centre, radius, 0f, Mathf.Tau, 48, new Color(0f, 0f, 0f, 0.45f), 4f * scale, true);
        DrawArc(centre, radius, start, start + Mathf.Tau * _reload, 48,
            new Color(0.95f, 0.85f, 0.45f, 0.95f), 3f * scale, true);

        Font font = UiKit.FontUiBold ?? UiKit.FontHud;
        // Without a font, the ring still shows but the label is skipped.
        if (font == null) return;
        const string text = "RELOADING";
        int fontSize = Mathf.RoundToInt(20f * scale);
        Vector2 size = font.GetStringSize(text, HorizontalAlignment.Left, -1, fontSize);
        Vector2 position = new(centre.X - size.X * 0.5f, centre.Y + radius + 28f * scale);
        DrawStringOutline(font, position, text, HorizontalAlignment.Left, -1, fontSize,
            Mathf.RoundToInt(5f * scale), new Color(0f, 0f, 0f, 0.9f));
        DrawString(font, position, text, HorizontalAlignment.Left, -1, fontSize,
            new Color(0.98f, 0.82f, 0.36f, 1f));
    }
}
