/*
 * Shows a small centred chip near the top of the screen reading "LINK ▸" followed by a mode name
 * in amber. Show sets the text, restarts the timer and makes it fully opaque; after that, _Process
 * holds it for HoldSeconds, fades it over FadeSeconds and then hides it.
 */
using GodotEngine = global::Godot;

namespace Zalteno.Core.Client.Hud;

public sealed partial class ModeChip : GodotEngine.PanelContainer
{
    private const float HoldSeconds = 2f;
    private const float FadeSeconds = 0.5f;
    private const float Top = 68f;

    private readonly GodotEngine.Label _mode;
    /// <summary>
    /// Seconds since the last Show call; _Process advances it only while the chip is visible.
    /// </summary>
    private float _shownFor = float.MaxValue;

    public ModeChip()
    {
        Name = "ModeChip";
        MouseFilter = GodotEngine.Control.MouseFilterEnum.Ignore;
        Visible = false;
        AddThemeStyleboxOverride("panel", HoloStyle.Panel(6));
        AnchorLeft = 0.5f;
        AnchorRight = 0.5f;
        GrowHorizontal = GodotEngine.Control.GrowDirection.Both;
        OffsetTop = Top;
        OffsetBottom = Top;
        GrowVertical = GodotEngine.Control.GrowDirection.End;

        var row = new GodotEngine.HBoxContainer { MouseFilter = GodotEngine.Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 6);
        AddChild(row);
        row.AddChild(HoloStyle.CaptionLabel("LINK  ▸", 14));
        _mode = HoloStyle.CaptionLabel(string.Empty, 14);
        _mode.AddThemeColorOverride("font_color", HoloStyle.Amber);
        row.AddChild(_mode);
    }

    /// <summary>
    /// Returns an empty string once the fade has hidden the chip, even though _mode keeps its last
    /// text.
    /// </summary>
    public string Showing => Visible ? _mode.Text : string.Empty;

    public void Show(string mode)
    {
        _mode.Text = mode;
        _shownFor = 0f;
        Visible = true;
        // Resets any partial fade so a repeated Show starts fully opaque.
        Modulate = GodotEngine.Colors.White;
    }

    public override void _Process(double delta)
    {
        if (!Visible)
        {
            return;
        }

        _shownFor += (float)delta;
        // Example: at _shownFor 2.25, (2.25 − 2) / 0.5 = 0.5, so the alpha is 0.5. Alpha is 1
        // until 2 s and reaches 0 at 2.5 s.
        var t = 1f - GodotEngine.Mathf.Clamp((_shownFor - HoldSeconds) / FadeSeconds, 0f, 1f);
        Modulate = new GodotEngine.Color(1f, 1f, 1f, t);
        if (t <= 0f)
        {
            Visible = false;
        }
    }
}
