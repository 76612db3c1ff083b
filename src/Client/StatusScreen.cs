using System;
using Godot;

namespace Zalteno.Core.Client;

/// <summary>
/// A single panel stating a state and offering at most one way out.
/// </summary>
public sealed partial class StatusScreen : MenuScreen
{
    private static readonly Color ErrorAccent = new Color(0.85f, 0.28f, 0.24f, 0.8f);

    /// <summary>What the state is called — small caps, mirroring the other screens' eyebrows.</summary>
    public required string Heading { get; init; }
    /// <summary>A line saying why, and what the player can do about it.</summary>
    public required string Message { get; init; }
    /// <summary>
    /// Error panels tint the heading, run <see cref="ErrorAccent"/> along the accent line
    /// and set the message in the bad-state colour.
    /// </summary>
    public bool IsError { get; init; }
    /// <summary>
    /// The way out of this panel. Null means none: the panel shows a progress sweep instead
    /// of an OK button.
    /// </summary>
    public Action? OnDismiss { get; init; }

    /// <summary>
    /// Opaque, never see-through: nothing behind the panel shows through.
    /// </summary>
    protected override float BackdropAlpha => 1f;
    protected override bool InstantEntrance => true;

    public override void _Ready()
    {
        // Base setup runs first, and then the cursor is set for the non-error case.
        base._Ready();
        // A non-error state is a wait, so the cursor says so.
        if (!IsError)
            MouseDefaultCursorShape = CursorShape.Wait;
    }

    /// <summary>One status panel: a small-caps title, an eyebrow, an accent line, the
    /// set-apart message, and either an OK button or a progress sweep.</summary>
    protected override void BuildScreen()
    {
        var card = BuildCard(480);
        // Error headings are tinted; all other headings keep the default colour.
        card.AddChild(UiKit.ScreenTitle(
            Heading.ToUpperInvariant(),
            30,
            null,
            IsError ? new Color(0.5f, 0.05f, 0.05f, 0.5f) : null,
            HorizontalAlignment.Left));
        // The eyebrow text depends only on IsError, not on whether there is a way out.
        card.AddChild(UiKit.Tagline(IsError ? "PROTOCOL INTERRUPTED" : "PLEASE STAND BY"));
        card.AddChild(UiKit.AccentLine(width: 220, color: IsError ? ErrorAccent : null));

        card.AddChild(UiKit.Gap(6));

        // The message stands a size above the eyebrow so it reads apart.
        var message = UiKit.Text(Message, IsError ? UiKit.Bad : UiKit.Ink, 16);
        // The medium font is applied only when it is loaded, and otherwise the message keeps the
        // default font.
        if (UiKit.FontUiMedium != null)
            message.AddThemeFontOverride("font", UiKit.FontUiMedium);
        card.AddChild(message);

        // With a way out the panel offers an OK button.
        if (OnDismiss != null)
        {
            card.AddChild(UiKit.Gap(12));
            card.AddChild(UiKit.AmberAction("OK", OnDismiss));
        }
        else
        {
            // Without one, a frozen panel would read like a hang, so a modest
            // sweep shows the game is still here, just waiting.
            card.AddChild(UiKit.Gap(8));
            card.AddChild(BuildProgressSweep());
        }
    }

    /// <summary>A thin track with a ~1.3s ease-in-out sweep across it — looping so
    /// it can never be mistaken for (or left as) a stuck spinner.</summary>
    private Control BuildProgressSweep()
    {
        // The zero minimum width lets the card's layout set the width while the height stays at 2.
        var track = new ColorRect
        {
            CustomMinimumSize = new Vector2(0, 2f),
            Color = UiKit.BorderSubtle,
            ClipContents = true,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        // The bar is 90 wide and 2 tall, matching the track height, so the track's ClipContents
        // hides whatever part of the bar sits outside it.
        var bar = new ColorRect { Color = UiKit.Gold, Size = new Vector2(90, 2f), MouseFilter = MouseFilterEnum.Ignore };
        track.AddChild(bar);

        // Left to right, restarting forever, easing at both ends.
        CreateTween().SetLoops().TweenMethod(Callable.From<float>(t =>
        {
            // The width is read on every step, not captured once, because the track's width comes
            // from the layout and is not known when the sweep is built.
            var travel = track.Size.X;
            // The bar starts one bar width left of the track, fully hidden, and ends at the
            // track's right edge, fully past it. With a 400 wide track, t = 0.5 puts the bar at x
            // = 155.
            bar.Position = new Vector2(Mathf.Lerp(-bar.Size.X, travel, t), 0);
        }), 0f, 1f, 1.3f).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.InOut);

        return track;
    }
}
