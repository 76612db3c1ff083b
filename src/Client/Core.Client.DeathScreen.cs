/*
 * Builds the death overlay: a red wash over the world, then a card with the title, a tagline, the
 * day reached and two buttons that hand control back to the caller through the OnRespawn and
 * OnLeave callbacks.
 */
using System;
using Godot;
using Zalteno.Core.World;

namespace Zalteno.Core.Client;

/// <summary>Fullscreen death overlay with a respawn action.</summary>
public sealed partial class DeathScreen : MenuScreen
{
    /// <summary>
    /// Both actions are required, so the object initializer must supply them before BuildScreen
    /// passes them to the buttons.
    /// </summary>
    public required Action OnRespawn { get; init; }
    public required Action OnLeave { get; init; }

    protected override float BackdropAlpha => 0f;

    protected override void BuildScreen()
    {
        // Blood-red wash on top of the world.
        var wash = UiKit.Backdrop(0.55f, 0f);
        // Replaces the colour Backdrop produced with a dark red tint; its alpha of 0.55 matches
        // the value passed to Backdrop.
        wash.Color = new Color(0.16f, 0.02f, 0.03f, 0.55f);
        AddChild(wash);

        var cardStyle = UiKit.FrostedPanel(0.5f, 8);
        cardStyle.BgColor = new Color(0.07f, 0.03f, 0.04f, 0.5f);
        cardStyle.BorderColor = new Color(0.85f, 0.2f, 0.2f, 0.35f);
        var card = BuildCard(520, cardStyle);

        card.AddChild(UiKit.ScreenTitle("Y O U   D I E D", 44,
            new Color(0.92f, 0.22f, 0.2f), new Color(0.5f, 0.05f, 0.05f, 0.6f)));
        card.AddChild(UiKit.Tagline("THE FOG HAS CLAIMED ANOTHER SOUL // PROTOCOL SEVERED",
            new Color(0.7f, 0.5f, 0.5f)));
        card.AddChild(UiKit.AccentLine(260, new Color(0.85f, 0.2f, 0.2f, 0.75f)));

        card.AddChild(UiKit.Gap(12));
        // With no TimeManager instance the label falls back to day 1.
        int day = TimeManager.Instance?.DayOfYear ?? 1;
        var survived = new Label
        {
            Text = $"SURVIVED UNTIL DAY {day}",
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // When the console font is missing, the label keeps its theme font and only size and
        // colour are overridden.
        if (UiKit.FontConsole is not null)
            survived.AddThemeFontOverride("font", UiKit.FontConsole);
        survived.AddThemeFontSizeOverride("font_size", 13);
        survived.AddThemeColorOverride("font_color", new Color(0.85f, 0.85f, 0.82f));
        card.AddChild(survived);

        card.AddChild(UiKit.Gap(16));
        card.AddChild(new MenuActionButton("RESPAWN AT SANCTUARY", "Return to the waking world", OnRespawn));
        card.AddChild(new MenuActionButton("LEAVE SESSION", "Disconnect and exit to menu", OnLeave));
    }
}
