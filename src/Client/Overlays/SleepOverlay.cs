/*
 * While the local player is asleep, fades in a dark veil with a clock and a get-up hint, and fades
 * it out on waking. Each frame eases one fade value toward the sleep state, and that value sets
 * both visibility and opacity.
 */
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Audio;

namespace Zalteno.Core.Client.Overlays;

using Zalteno.Core.Client.Widgets;

/// <summary>
/// The sleep view: while the local player is lying down, a darkening veil,
/// the time of day and a hint to get up; a chime plays on waking.
/// </summary>
public sealed partial class SleepOverlay : Control
{
    private ColorRect _shade;
    private Label _clock, _hint;
    /// <summary>
    /// Fade level from 0 to 1. It sets visibility and the whole overlay's alpha.
    /// </summary>
    private float _fade;
    /// <summary>
    /// Last frame's sleep state, so the chime fires once per change rather than every frame.
    /// </summary>
    private bool _wasAsleep;
    private const float Darkness = 0.88f;
    /// <summary>
    /// Fade units per second, so a full fade in or out takes 1 / 1.6 = 0.625 s.
    /// </summary>
    private const float FadeRate = 1.6f;

    public override void _Ready()
    {
        UiKit.Fill(this); // full screen
        MouseFilter = MouseFilterEnum.Ignore;

        _shade = new ColorRect
        {
            Color = new Color(0.010f, 0.012f, 0.020f, Darkness),
            MouseFilter = MouseFilterEnum.Ignore,
        };
        UiKit.Fill(_shade);
        AddChild(_shade);

        var stack = new VBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            Alignment = BoxContainer.AlignmentMode.Center,
        };
        stack.SetAnchorsPreset(LayoutPreset.FullRect);
        stack.AddThemeConstantOverride("separation", UiKit.Px(6));
        AddChild(stack);

        _clock = new Label { HorizontalAlignment = HorizontalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore };
        _clock.AddThemeFontOverride("font", UiKit.FontHud);
        _clock.AddThemeFontSizeOverride("font_size", UiKit.Px(40));
        _clock.AddThemeColorOverride("font_color", UiKit.Ink);
        stack.AddChild(_clock);

        _hint = new Label { HorizontalAlignment = HorizontalAlignment.Center, MouseFilter = MouseFilterEnum.Ignore };
        _hint.AddThemeFontOverride("font", UiKit.FontHud);
        _hint.AddThemeFontSizeOverride("font_size", UiKit.Px(16));
        _hint.AddThemeColorOverride("font_color", UiKit.Dim);
        stack.AddChild(_hint);

        Visible = false;
    }

    public override void _Process(double delta)
    {
        var controller = PlayerController.Local;
        bool asleep = controller?.IsSleeping == true;
        // MoveToward stops at the target, so the fade stays within 0..1.
        _fade = Mathf.MoveToward(_fade, asleep ? 1f : 0f, FadeRate * (float)delta);
        // The overlay stays shown during the fade-out until the fade reaches exactly 0.
        Visible = _fade > 0f;

        // waking rings out once the bed lets you go
        if (asleep != _wasAsleep)
        {
            _wasAsleep = asleep;
            // There is no chime on waking with no local controller, or when the player is dead.
            if (!asleep && controller is { IsDead: false })
                Sfx.PlayFlat(SfxCue.CraftDone);
        }

        if (!Visible) return;

        var c = Colors.White;
        // The alpha multiplies the shade's 0.88, so at a fade of 0.5 the veil's alpha is 0.44.
        c.A = _fade;
        Modulate = c;

        if (Zalteno.Core.World.Sky.TimeManager.Instance is { } time)
        {
            _clock.Text = $"{time.Hour:D2}:{time.Minute:D2}";
            // A time scale above 1 shows the sleeping hint. Otherwise the waiting-for-everyone
            // hint is shown.
            _hint.Text = time.TimeScale > 1.0
                ? $"Sleeping…   {ActionKeys.Of("jump")}  Get up"
                : $"Waiting for everyone to sleep…   {ActionKeys.Of("jump")}  Get up";
        }
    }
}
