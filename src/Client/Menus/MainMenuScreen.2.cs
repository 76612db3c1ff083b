/*
 * Builds the title menu: a vertical rail of action buttons, a version footer, an update notice, an
 * optional damaged-save dialog, and up to two caption buttons that cycle the backdrop and season
 * styles. Button visibility and enabled state depend on the selected character, the stored last
 * world and the update check, all read once while the screen is built. Each button only invokes a
 * delegate supplied by the caller. The cycle buttons rebuild their caption from the string their
 * delegate returns.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client.Menus
{
    /// <summary>Title screen: Continue / Worlds / Join / Survivors / Settings / Help / Updates / Quit, with version footer.</summary>
    public sealed partial class MainMenuScreen : MenuScreen
    {
        /// <summary>
        /// Optional, unlike the other actions; when left null, the Continue button is never added.
        /// </summary>
        public Action OnContinue { get; init; }
        public required Action OnWorlds { get; init; }
        public required Action OnJoin { get; init; }
        public required Action OnCharacters { get; init; }
        public required Action OnSettings { get; init; }
        public required Action OnHelp { get; init; }
        public required Action OnUpdate { get; init; }
        public required Action OnQuit { get; init; }

        /// <summary>
        /// BackdropStyle and OnCycleBackdrop must both be set for the backdrop switcher to appear;
        /// SeasonStyle and OnCycleSeason work the same way for the season switcher.
        /// </summary>
        public string BackdropStyle { get; init; }
        public Func<string> OnCycleBackdrop { get; init; }
        public string SeasonStyle { get; init; }
        public Func<string> OnCycleSeason { get; init; }
        protected override float BackdropAlpha => 0f;

        protected override void BuildScreen()
        {
            // Children of this vertical container stack in the order they are added, so the
            // AddChild order below is the on-screen order.
            VBoxContainer rail = BuildRail("V  A  I  N  E  C", "THE PROTOCOL OF LOST MEMORIES", 42);

            CharacterProfile active = CharacterStore.Selected;
            bool hasSurvivor = active != null;
            // A seed of 0 or a null or empty preset counts as no remembered world.
            bool hasLastWorld = GameSettings.LastWorldSeed != 0 && !string.IsNullOrEmpty(GameSettings.LastWorldPreset);

            // Continue needs all three conditions; with a selected survivor but a seed of 0, the
            // button is not created at all.
            if (hasSurvivor && hasLastWorld && OnContinue != null)
            {
                string subtitle = $"Resume: {GameSettings.LastWorldPreset} · Seed {GameSettings.LastWorldSeed}";
                rail.AddChild(new MenuActionButton("CONTINUE", subtitle, OnContinue));
            }

            MenuActionButton worlds = new MenuActionButton("WORLDS", "Host or explore realms", OnWorlds);
            // Worlds and Join stay visible but disabled without a survivor, while Survivors,
            // Settings, Help and Quit remain usable.
            worlds.SetDisabledState(!hasSurvivor);
            rail.AddChild(worlds);

            MenuActionButton join = new MenuActionButton("JOIN GAME", "Connect to a remote host", OnJoin);
            join.SetDisabledState(!hasSurvivor);
            rail.AddChild(join);

            string survivorSubtitle = active == null
                ? "No survivor yet — create one to play"
                : $"Active: {active.Name} ({active.Body})";
            rail.AddChild(new MenuActionButton("SURVIVORS", survivorSubtitle, OnCharacters));
            rail.AddChild(new MenuActionButton("SETTINGS", "Display, audio & controls", OnSettings));
            rail.AddChild(new MenuActionButton("HELP", "Guides to how things work", OnHelp));

            // updateVersion is read only on the branches where hasUpdate is true.
            bool hasUpdate = UpdateChecker.HasUpdate(out string updateVersion);
            string updateSubtitle = hasUpdate
                ? $"Update available: {updateVersion}"
                : "Check downloads.example for latest version";
            MenuActionButton updates = new MenuActionButton("UPDATES", updateSubtitle, OnUpdate);
            if (hasUpdate)
            {
                // Tinting the whole button gold draws attention to it only when an update exists.
                updates.Modulate = UiKit.Gold;
            }
            rail.AddChild(updates);
            // The gap sets Quit apart from the other actions.
            rail.AddChild(UiKit.Gap(6));
            rail.AddChild(new MenuActionButton("QUIT", "Exit protocol", OnQuit));

            string footerText = hasUpdate
                ? $"ZALTENO {AppVersion.Version}  ·  UPDATE {updateVersion} AVAILABLE"
                : $"ZALTENO {AppVersion.Version}";
            Label footer = new Label
            {
                Text = footerText,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            // When the console font is not loaded, the label keeps its theme font; size and colour
            // are still overridden.
            if (UiKit.FontConsole != null)
            {
                footer.AddThemeFontOverride("font", UiKit.FontConsole);
            }
            footer.AddThemeFontSizeOverride("font_size", UiKit.Px(11));
            footer.AddThemeColorOverride("font_color",
                hasUpdate ? UiKit.Gold : UiKit.Dim * 0.7f);
            // Anchored to the bottom-right corner, below both switchers, which sit at -82 and
            // -112.
            UiKit.AnchorBottomRight(footer, new Vector2(-40f, -50f), new Vector2(400f, 40f));
            AddChild(footer);

            // Added on every build, regardless of the update check above.
            AddChild(new UpdateNotice());

            IReadOnlyList<string> damaged = SafeFile.TakeReport();
            // The dialog appears only when the report lists at least one file; each name gets its
            // own bullet, so ["a", "b"] becomes "• a\n• b".
            if (damaged.Count > 0)
            {
                AcceptDialog dialog = new AcceptDialog
                {
                    Title = "Damaged save files",
                    DialogText = "Some save files were damaged (usually after a crash or power loss) "
                        + "and were repaired automatically:\n\n• " + string.Join("\n• ", damaged)
                        + "\n\nDamaged files are kept beside the originals with a .corrupt ending.",
                    DialogAutowrap = true,
                    MinSize = new Vector2I(UiKit.Px(560), 0),
                };
                // The dialog is added to the tree before PopupCentered, so it has a parent when it
                // is shown.
                AddChild(dialog);
                dialog.PopupCentered();
            }

            if (OnCycleBackdrop != null && BackdropStyle != null)
            {
                AddChild(BuildBackdropSwitcher(OnCycleBackdrop, BackdropStyle));
            }
            if (OnCycleSeason != null && SeasonStyle != null)
            {
                AddChild(BuildSeasonSwitcher(OnCycleSeason, SeasonStyle));
            }
        }

        /// <summary>
        /// Builds a flat, unfocusable, right-aligned caption button for seasonal ambiance, styled
        /// like the footer but brighter.
        /// </summary>
        private static Button BuildSeasonSwitcher(Func<string> cycle, string style)
        {
            Button button = new Button
            {
                Text = SeasonCaption(style),
                Flat = true,
                FocusMode = Control.FocusModeEnum.None,
                MouseDefaultCursorShape = Control.CursorShape.PointingHand,
                Alignment = HorizontalAlignment.Right,
                TooltipText = "Cycle seasonal easter egg ambiance (snow, autumn leaves, spring blossoms, fireflies & holiday specials)",
            };

            if (UiKit.FontConsole != null)
            {
                button.AddThemeFontOverride("font", UiKit.FontConsole);
            }
            button.AddThemeFontSizeOverride("font_size", UiKit.Px(11));
            button.AddThemeColorOverride("font_color", UiKit.Dim * 0.85f);
            button.AddThemeColorOverride("font_hover_color", UiKit.GoldHover);
            button.AddThemeColorOverride("font_pressed_color", UiKit.Gold);

            // The button stores no state of its own: each press calls the delegate and shows
            // whatever style string it returns as the new caption.
            button.Pressed += () => button.Text = SeasonCaption(cycle());
            // Placed 30 pixels above the backdrop switcher, at -112 against -82.
            UiKit.AnchorBottomRight(button, new Vector2(-34f, -112f), new Vector2(400f, 30f));
            return button;
        }

        internal static string SeasonCaption(string style)
        {
            // For example, "winter" becomes "SEASON  ·  WINTER  ▸"; style must not be null, which
            // BuildScreen checks before calling.
            return "SEASON  ·  " + style.ToUpperInvariant() + "  ▸";
        }

        /// <summary>
        /// Mirrors the season switcher, differing only in caption, tooltip and vertical offset.
        /// </summary>
        private static Button BuildBackdropSwitcher(Func<string> cycle, string style)
        {
            Button button = new Button
            {
                Text = BackdropCaption(style),
                Flat = true,
                FocusMode = Control.FocusModeEnum.None,
                MouseDefaultCursorShape = Control.CursorShape.PointingHand,
                Alignment = HorizontalAlignment.Right,
                TooltipText = "Cycle the menu backdrop",
            };

            if (UiKit.FontConsole != null)
            {
                button.AddThemeFontOverride("font", UiKit.FontConsole);
            }
            button.AddThemeFontSizeOverride("font_size", UiKit.Px(11));
            button.AddThemeColorOverride("font_color", UiKit.Dim * 0.85f);
            button.AddThemeColorOverride("font_hover_color", UiKit.GoldHover);
            button.AddThemeColorOverride("font_pressed_color", UiKit.Gold);

            button.Pressed += () => button.Text = BackdropCaption(cycle());
            UiKit.AnchorBottomRight(button, new Vector2(-34f, -82f), new Vector2(400f, 30f));
            return button;
        }

        internal static string BackdropCaption(string style)
        {
            // For example, "ruins" becomes "BACKDROP  ·  RUINS  ▸".
            return "BACKDROP  ·  " + style.ToUpperInvariant() + "  ▸";
        }
    }
}
