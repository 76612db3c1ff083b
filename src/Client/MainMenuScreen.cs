/*
 * Builds the main menu as a vertical rail of MenuActionButton entries, each wired to one of the
 * init-only callbacks, plus a small version label in the bottom-right corner. It reads the
 * selected character and the last saved world once, while the screen is built. Those two values
 * decide whether a Continue entry appears and whether the Worlds and Join entries are enabled.
 */
using System;
using Godot;
using Zalteno.Core.App;

namespace Zalteno.Core.Client;

/// <summary>
/// Primary menu rail.
/// </summary>
public sealed partial class MainMenuScreen : MenuScreen
{
    /// <summary>
    /// Optional: when null, the Continue entry is never added, even if a resumable world was saved.
    /// </summary>
    public Action? OnContinue { get; init; }
    public required Action OnWorlds { get; init; }
    public required Action OnJoin { get; init; }
    public required Action OnCharacters { get; init; }
    public required Action OnSettings { get; init; }
    public required Action OnQuit { get; init; }

    protected override float BackdropAlpha => 0f;

    protected override void BuildScreen()
    {
        VBoxContainer rail = BuildRail("V  A  I  N  E  C", "THE PROTOCOL OF LOST MEMORIES", 42);

        CharacterProfile? active = CharacterStore.Selected;
        bool hasSurvivor = active != null;
        // A saved world counts only when both a nonzero seed and a non-empty preset name exist, so
        // a seed of 0 means nothing to resume.
        bool canContinue = GameSettings.LastWorldSeed != 0
            && !string.IsNullOrEmpty(GameSettings.LastWorldPreset);

        // Example: with a survivor selected, preset "Archipelago", seed 1234 and OnContinue set,
        // the rail starts with CONTINUE subtitled "Resume: Archipelago · Seed 1234".
        if (hasSurvivor && canContinue && OnContinue != null)
        {
            string resume = $"Resume: {GameSettings.LastWorldPreset} · Seed {GameSettings.LastWorldSeed}";
            rail.AddChild(new MenuActionButton("CONTINUE", resume, OnContinue));
        }

        MenuActionButton worlds = new("WORLDS", "Host or explore realms", OnWorlds);
        // Without a selected survivor, Worlds and Join stay visible but disabled, which dims their
        // labels and makes them ignore hover.
        worlds.SetDisabledState(!hasSurvivor);
        rail.AddChild(worlds);

        MenuActionButton join = new("JOIN GAME", "Connect to a remote host", OnJoin);
        join.SetDisabledState(!hasSurvivor);
        rail.AddChild(join);

        // Survivors is left enabled in both cases, so a survivor can be created from here.
        string survivorLine =
            active == null ? "No survivor yet — create one to play" : $"Active: {active.Name} ({active.Body})";
        rail.AddChild(new MenuActionButton("SURVIVORS", survivorLine, OnCharacters));

        rail.AddChild(new MenuActionButton("SETTINGS", "Display, audio & controls", OnSettings));
        rail.AddChild(UiKit.Gap(6));
        rail.AddChild(new MenuActionButton("QUIT", "Exit protocol", OnQuit));

        // Version line anchored to the bottom right.
        var versionLabel = new Label
        {
            Text = $"ZALTENO {AppVersion.Version}",
            HorizontalAlignment = HorizontalAlignment.Right
        };
        
        // The console font is applied only when it loaded; otherwise the label keeps the theme's
        // default font.
        if (UiKit.FontConsole is not null)
            versionLabel.AddThemeFontOverride("font", UiKit.FontConsole);
            
        versionLabel.AddThemeFontSizeOverride("font_size", 11);
        versionLabel.AddThemeColorOverride("font_color", UiKit.Dim * 0.7f);
        UiKit.AnchorBottomRight(versionLabel, new Vector2(-40, -50), new Vector2(320, 40));
        AddChild(versionLabel);
    }
}
