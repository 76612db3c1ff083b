/*
 * Builds the death screen as a card over a dark red wash. It shows a spaced-out title, a tagline
 * and a cause text drawn from Cause, the in-game day reached, and two buttons wired to the
 * OnRespawn and OnLeave callbacks the creator must supply. BuildScreen does all of the layout, and
 * the screen keeps no state beyond its init-only properties.
 */
using Godot;
using System;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Combat;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.Client.Menus;

/// <summary>
/// After death: what killed you, how long you survived,
/// and the way back.
/// </summary>
public sealed partial class DeathScreen : MenuScreen
{
    public required Action OnRespawn { get; init; }
    public required Action OnLeave { get; init; }
    /// <summary>
    /// This property is not required. A screen created without it shows the tagline and description
    /// for the default value of DeathCause.
    /// </summary>
    public DeathCause Cause { get; init; }

    /// <summary>
    /// Zero turns off the base backdrop, because BuildScreen adds its own red-tinted wash in its
    /// place.
    /// </summary>
    protected override float BackdropAlpha => 0f;

    protected override void BuildScreen()
    {
        ColorRect wash = UiKit.Backdrop(0.55f, 0f);
        // Replaces the tint that Backdrop chose. The alpha stays at 0.55 so the scene remains
        // partly visible underneath.
        wash.Color = new Color(0.16f, 0.02f, 0.03f, 0.55f);
        AddChild(wash);

        StyleBoxFlat glass = UiKit.FrostedPanel(0.5f);
        glass.BgColor = new Color(0.07f, 0.03f, 0.04f, 0.5f);
        glass.BorderColor = new Color(0.85f, 0.2f, 0.2f, 0.35f);
        VBoxContainer card = BuildCard(520, glass);

        card.AddChild(UiKit.ScreenTitle(
            "Y O U   D I E D", 44,
            new Color(0.92f, 0.22f, 0.2f, 1f),
            new Color(0.5f, 0.05f, 0.05f, 0.6f)));
        string tagline = Cause.GetTagline();
        card.AddChild(UiKit.Tagline(tagline, new Color(0.7f, 0.5f, 0.5f, 1f)));
        card.AddChild(UiKit.AccentLine(
            260f, new Color(0.85f, 0.2f, 0.2f, 0.75f)));
        card.AddChild(UiKit.Gap(12));

        string descr = Cause.GetDescription();
        // Upper-casing uses the invariant culture, so the label text does not change with the
        // player's locale casing rules.
        var causeLabel = new Label
        {
            Text = "CAUSE OF DEATH: " + descr.ToUpperInvariant(),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // The console font is optional. Without it, the label keeps the theme's font and only the
        // size and color overrides apply.
        if (UiKit.FontConsole != null)
        {
            causeLabel.AddThemeFontOverride("font", UiKit.FontConsole);
        }
        causeLabel.AddThemeFontSizeOverride("font_size", UiKit.Px(13));
        causeLabel.AddThemeColorOverride("font_color",
            new Color(0.92f, 0.4f, 0.4f, 1f));
        card.AddChild(causeLabel);

        // Falls back to day 1 when no TimeManager instance exists, so the label always has a
        // number.
        int day = TimeManager.Instance?.DayOfYear ?? 1;
        var dayLabel = new Label
        {
            Text = $"SURVIVED UNTIL DAY {day}",
            HorizontalAlignment = HorizontalAlignment.Center
        };
        if (UiKit.FontConsole != null)
        {
            dayLabel.AddThemeFontOverride("font", UiKit.FontConsole);
        }
        dayLabel.AddThemeFontSizeOverride("font_size", UiKit.Px(13));
        dayLabel.AddThemeColorOverride("font_color",
            new Color(0.85f, 0.85f, 0.82f, 1f));
        card.AddChild(dayLabel);

        card.AddChild(UiKit.Gap(16));

        // The buttons get the caller's callbacks directly, so whatever respawning or leaving
        // involves is decided by the code that created this screen.
        var respawn = new MenuActionButton(
            "RESPAWN AT SANCTUARY", "Return to the waking world", OnRespawn);
        card.AddChild(respawn);
        var leave = new MenuActionButton(
            "LEAVE SESSION", "Disconnect and exit to menu", OnLeave);
        card.AddChild(leave);
    }
}
