using Godot;

namespace Zalteno.Core.Client.Hud;

/// <summary>A brief top-center chip ("LINK ▸ …") that pops when control mode switches, then fades.</summary>
public sealed partial class ModeChip : PanelContainer
{
    private const float HoldSeconds = 2.0f;
    private const float FadeSeconds = 0.5f;
    /// <summary>Offset from the top the chip rests at (just under the top-center prompt stack).</summary>
    private const float Top = 68f;

    private readonly Label _mode;
    /// <summary>
    /// Starts past the hold-and-fade window, so a chip made visible without Show computes alpha 0
    /// on its first frame and hides.
    /// </summary>
    private float _shownFor = float.MaxValue;

    public ModeChip()
    {
        Name = "ModeChip";
        MouseFilter = MouseFilterEnum.Ignore;
        Visible = false;
        AddThemeStyleboxOverride("panel", HoloStyle.Panel(6));

        // Centre anchors, equal offsets and growth both ways keep the chip centred as its text
        // widens.
        AnchorLeft = 0.5f; AnchorRight = 0.5f;
        GrowHorizontal = GrowDirection.Both;
        OffsetTop = Top; OffsetBottom = Top;
        GrowVertical = GrowDirection.End;

        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 6);
        AddChild(row);
        row.AddChild(HoloStyle.CaptionLabel("LINK  ▸", 14));
        _mode = HoloStyle.CaptionLabel(string.Empty, 14);
        _mode.AddThemeColorOverride("font_color", HoloStyle.Amber);
        row.AddChild(_mode);
    }

    /// <summary>The chip's current text while it's showing ("" once it has faded).</summary>
    public string Showing => Visible ? _mode.Text : string.Empty;

    /// <summary>Show the chip with <paramref name="mode"/>, restarting its fade.</summary>
    public void Show(string mode)
    {
        _mode.Text = mode;
        _shownFor = 0f;
        Visible = true;
        // Reset alpha here as well, so a re-show during a fade is opaque before the next frame
        // runs.
        Modulate = Colors.White;
    }

    public override void _Process(double delta)
    {
        if (!Visible) return;
        _shownFor += (float)delta;
        // Full opacity for HoldSeconds, then a linear fade: at 2.25 s alpha is 0.5, at 2.5 s it is
        // 0.
        float alpha = 1f - Mathf.Clamp((_shownFor - HoldSeconds) / FadeSeconds, 0f, 1f);
        Modulate = new Color(1f, 1f, 1f, alpha);
        // Hiding stops the timer and makes Showing return empty.
        if (alpha <= 0f) Visible = false;
    }
}
