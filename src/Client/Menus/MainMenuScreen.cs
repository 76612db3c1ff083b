/*
 * Builds the title menu as a column of action buttons whose callbacks the creator supplies through
 * init properties, then adds a version readout, an update notice, one-shot dialogs and optional
 * backdrop and season switchers. BuildScreen reads character, settings, update, save-repair and
 * save-epoch state from App once, so most labels show that moment only. The one live link is the
 * ACCOUNT subtitle: BuildScreen subscribes OnLoginChanged to the static PlayerLogin.Changed event,
 * and _ExitTree removes it again. Buttons that need a selected character are still shown, but
 * disabled.
 */
using Godot;
using Zalteno.Core.Client.Widgets;
using System;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.Client.Menus;

/// <summary>Title / main menu.</summary>
public sealed partial class MainMenuScreen : MenuScreen
{
    /// <summary>
    /// Kept so OnLoginChanged can rewrite the subtitle later; it stays null when OnAccount is not
    /// set, and then login changes update nothing.
    /// </summary>
    private Widgets.MenuActionButton? _accountBtn;
    /// <summary>
    /// The nullable actions (OnContinue, OnCredits, OnAccount) leave their button out when null;
    /// the required ones must be set by whoever creates the screen.
    /// </summary>
    public Action? OnContinue { get; init; }
    public required Action OnWorlds { get; init; }
    public required Action OnJoin { get; init; }
    public required Action OnCharacters { get; init; }
    public required Action OnSettings { get; init; }
    public required Action OnHelp { get; init; }
    public Action? OnCredits { get; init; }
    public Action? OnAccount { get; init; }
    public required Action OnUpdate { get; init; }
    public required Action OnQuit { get; init; }
    public string? BackdropStyle { get; init; }
    /// <summary>
    /// Each cycle function advances a style and returns its new name, which the switcher shows; a
    /// switcher appears only when both its style and its cycle function are set.
    /// </summary>
    public Func<string>? OnCycleBackdrop { get; init; }
    public string? SeasonStyle { get; init; }
    public Func<string>? OnCycleSeason { get; init; }

    protected override float BackdropAlpha => 0f; // Main menu: transparent

    public override void _ExitTree()
    {
        Core.Net.PlayerLogin.Changed -= OnLoginChanged;  // unsubscribe from the static event
        base._ExitTree();
    }

    private static string AccountSubtitle() => Core.Net.PlayerLogin.SignedIn
        ? $"Signed in as {Core.Net.PlayerLogin.Username}"
        : "Not signed in — sign in to play online";

    private void OnLoginChanged()
    {
        // Because the event is static, it can fire after this node or the button has been freed;
        // these checks stop the handler from touching a freed object.
        if (!GodotObject.IsInstanceValid(this) || _accountBtn == null || !GodotObject.IsInstanceValid(_accountBtn)) return;
        _accountBtn.SetSubtitle(AccountSubtitle());
    }

    protected override void BuildScreen()
    {
        // The order of the AddChild calls on rail below sets the order of the buttons.
        var rail = BuildRail("V  A  I  N  E  C", "THE PROTOCOL OF LOST MEMORIES", 42);
        var active = App.CharacterStore.Selected;
        bool hasActive = active != null;
        // A world counts as resumable only with a nonzero seed and a non-empty preset; a stored
        // preset with seed 0 still hides CONTINUE.
        bool hasWorld = App.GameSettings.LastWorldSeed != 0
            && !string.IsNullOrEmpty(App.GameSettings.LastWorldPreset);

        // CONTINUE needs all three: a selected character, a last world and a handler.
        if (hasActive && hasWorld && OnContinue != null)
        {
            var last = $"Resume: {App.GameSettings.LastWorldPreset} · Seed {App.GameSettings.LastWorldSeed}";
            rail.AddChild(new Widgets.MenuActionButton("CONTINUE", last, OnContinue));
        }

        var worlds = new Widgets.MenuActionButton("WORLDS", "Host or explore realms", OnWorlds);
        // Disabled rather than hidden, so the layout stays the same with or without a character.
        worlds.SetDisabledState(!hasActive);
        rail.AddChild(worlds);

        var join = new Widgets.MenuActionButton("JOIN GAME", "Connect to a remote host", OnJoin);
        join.SetDisabledState(!hasActive);
        rail.AddChild(join);

        var activeLabel = active == null
            ? "No survivor yet — create one to play"
            : $"Active: {active.Name} ({active.Body})";
        var survivors = new Widgets.MenuActionButton("SURVIVORS", activeLabel, OnCharacters);
        rail.AddChild(survivors);

        if (OnAccount != null)
        {
            _accountBtn = new Widgets.MenuActionButton("ACCOUNT", AccountSubtitle(), OnAccount);
            rail.AddChild(_accountBtn);
        }

        // Refresh ACCOUNT subtitle when the session changes (static event — unsubscribed in _ExitTree).
        Core.Net.PlayerLogin.Changed -= OnLoginChanged;
        // Removing the handler first leaves a single subscription if BuildScreen runs again;
        // removing a handler that was never added does nothing.
        Core.Net.PlayerLogin.Changed += OnLoginChanged;

        if (Core.Net.PlayerLogin.SignedIn)
        {
            // Fire-and-forget check that the session is still valid.
            _ = Core.Net.PlayerLogin.VerifySessionAsync();
        }

        var settings = new Widgets.MenuActionButton("SETTINGS", "Display, audio & controls", OnSettings);
        rail.AddChild(settings);
        var help = new Widgets.MenuActionButton("HELP", "Guides to how things work", OnHelp);
        rail.AddChild(help);
        if (OnCredits != null)
        {
            rail.AddChild(new Widgets.MenuActionButton("CREDITS", "Who made it, and licences", OnCredits));
        }

        // HasUpdate fills latest, which both the UPDATES subtitle and the corner readout use.
        bool hasUpdate = App.UpdateChecker.HasUpdate(out string latest);
        string updateSub = hasUpdate ? $"Update available: {latest}" : "Check for the latest version";
        var updates = new Widgets.MenuActionButton("UPDATES", updateSub, OnUpdate);
        if (hasUpdate) updates.Modulate = Widgets.UiKit.Gold;
        rail.AddChild(updates);
        rail.AddChild(Widgets.UiKit.Gap(6));
        var quit = new Widgets.MenuActionButton("QUIT", "Exit protocol", OnQuit);
        rail.AddChild(quit);

        // Persistent version readout in the bottom-right corner, so an update-available
        // warning doesn't live only on the UPDATES button.
        string versionText = hasUpdate
            ? $"ZALTENO {App.AppVersion.Version}  ·  UPDATE {latest} AVAILABLE"
            : $"ZALTENO {App.AppVersion.Version}";
        var versionLbl = new Label
        {
            Text = versionText,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        if (Widgets.UiKit.FontConsole != null) versionLbl.AddThemeFontOverride("font", Widgets.UiKit.FontConsole);
        versionLbl.AddThemeFontSizeOverride("font_size", Widgets.UiKit.Px(11));
        // Gold when an update exists; otherwise the dim colour scaled by 0.7 so the readout stays
        // in the background.
        versionLbl.AddThemeColorOverride("font_color", hasUpdate ? Widgets.UiKit.Gold : Widgets.UiKit.Dim * 0.7f);
        // Anchored to the bottom-right; the switchers sit above it at offsets -82 and -112.
        Widgets.UiKit.AnchorBottomRight(versionLbl, new Vector2(-40, -50), new Vector2(400, 40));
        AddChild(versionLbl);

        // Update notice.
        AddChild(new UpdateNotice());

        // Save-integrity notice: lists the save files SafeFile had to repair this session.
        var saveRepairs = App.SafeFile.TakeReport();
        // The dialog appears only when the report lists at least one file; two names a and b are
        // shown as "• a" and "• b" on separate lines.
        if (saveRepairs.Count > 0)
        {
            var repairDlg = new AcceptDialog
            {
                Title = "Damaged save files",
                DialogText = "Some save files were damaged (usually after a crash or power loss) and "
                    + "were repaired automatically:\n\n• " + string.Join("\n• ", saveRepairs)
                    + "\n\nDamaged files are kept beside the originals with a .corrupt ending.",
                DialogAutowrap = true,
                MinSize = new Vector2I(Widgets.UiKit.Px(560), 0),
            };
            AddChild(repairDlg);
            repairDlg.PopupCentered();
        }

        // Alpha save reset notice, shown once.
        if (App.SaveEpoch.PlayersWereMoved)
        {
            // The flag is cleared before the dialog is built, so a rebuild of this screen does not
            // show the notice a second time.
            App.SaveEpoch.PlayersWereMoved = false; // one-shot
            var epochDlg = new AcceptDialog
            {
                Title = "Alpha save reset",
                DialogText = App.SaveEpoch.PlayersNotice,
                DialogAutowrap = true,
                MinSize = new Vector2I(Widgets.UiKit.Px(560), 0),
            };
            AddChild(epochDlg);
            epochDlg.PopupCentered();
        }

        if (OnCycleBackdrop != null && BackdropStyle != null)
            AddChild(BuildBackdropSwitcher(OnCycleBackdrop, BackdropStyle));

        // Unlike the backdrop switcher, the season switcher also needs a dev build.
        if (WorldPreset.DevBuild && OnCycleSeason != null && SeasonStyle != null)
            AddChild(BuildSeasonSwitcher(OnCycleSeason, SeasonStyle));
    }

    /// <summary>
    /// Builds a flat, right-aligned text button that shows the current season style and steps to
    /// the next one when pressed; FocusMode None keeps keyboard and gamepad focus on the menu rail.
    /// </summary>
    private static Button BuildSeasonSwitcher(Func<string> cycle, string style)
    {
        var b = new Button
        {
            Text = $"SEASON  ·  {style.ToUpperInvariant()}  ▸",
            Flat = true,
            Alignment = HorizontalAlignment.Right,
            FocusMode = Control.FocusModeEnum.None,
            MouseDefaultCursorShape = Control.CursorShape.PointingHand,
            TooltipText = "Cycle seasonal easter egg ambiance (snow, autumn leaves, spring blossoms, fireflies & holiday specials)",
        };
        if (Widgets.UiKit.FontConsole != null) b.AddThemeFontOverride("font", Widgets.UiKit.FontConsole);
        b.AddThemeFontSizeOverride("font_size", Widgets.UiKit.Px(11));
        b.AddThemeColorOverride("font_color", Widgets.UiKit.Dim * 0.85f);
        b.AddThemeColorOverride("font_hover_color", Widgets.UiKit.GoldHover);
        b.AddThemeColorOverride("font_pressed_color", Widgets.UiKit.Gold);
        // The button text is the only display of the current season, so each press calls cycle and
        // shows the returned name in upper case.
        b.Pressed += () => b.Text = $"SEASON  ·  {cycle().ToUpperInvariant()}  ▸";
        Widgets.UiKit.AnchorBottomRight(b, new Vector2(-34, -112), new Vector2(400, 30));
        return b;
    }

    /// <summary>
    /// Same layout as the season switcher, placed 30 pixels lower, just above the version readout.
    /// </summary>
    private static Button BuildBackdropSwitcher(Func<string> cycle, string style)
    {
        var b = new Button
        {
            Text = $"BACKDROP  ·  {style.ToUpperInvariant()}  ▸",
            Flat = true,
            Alignment = HorizontalAlignment.Right,
            FocusMode = Control.FocusModeEnum.None,
            MouseDefaultCursorShape = Control.CursorShape.PointingHand,
            TooltipText = "Cycle the menu backdrop",
        };
        if (Widgets.UiKit.FontConsole != null) b.AddThemeFontOverride("font", Widgets.UiKit.FontConsole);
        b.AddThemeFontSizeOverride("font_size", Widgets.UiKit.Px(11));
        b.AddThemeColorOverride("font_color", Widgets.UiKit.Dim * 0.85f);
        b.AddThemeColorOverride("font_hover_color", Widgets.UiKit.GoldHover);
        b.AddThemeColorOverride("font_pressed_color", Widgets.UiKit.Gold);
        // Rewrites the label with whatever name cycle returns, so it matches the backdrop after
        // each press.
        b.Pressed += () => b.Text = $"BACKDROP  ·  {cycle().ToUpperInvariant()}  ▸";
        Widgets.UiKit.AnchorBottomRight(b, new Vector2(-34, -82), new Vector2(400, 30));
        return b;
    }
}
