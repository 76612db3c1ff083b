/*
 * Lists the saved worlds from WorldLibrary, shows details for the selected one, and lets the
 * player launch, delete or start a new cycle of a world. BuildScreen builds the rail and the
 * content panel, then calls Refresh. Refresh refills the list from WorldLibrary.All, and
 * OnSelectionChanged then updates the buttons, the empty or dossier card and the status line. Each
 * list row index is used directly as an index into WorldLibrary.All, so the list must stay in the
 * library's order. Deletion goes through a nested modal dialog, and _activeConfirmDialog tracks it
 * so only one can be open at a time.
 */
using System;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client.Menus;

/// <summary>Realm archive — expedition-log aesthetic with Saved Realms tab.</summary>
public sealed partial class WorldsScreen : MenuScreen
{
    /// <summary>
    /// Called with the chosen record from two places: the Launch button and list activation. Both
    /// call GameSettings.Save first.
    /// </summary>
    public required Action<WorldRecord> OnPlay { get; init; }
    public required Action OnCreate { get; init; }
    public required Action OnBack { get; init; }
    protected override float BackdropAlpha => 0.0f;

    private ItemList _list = null!;
    private Label _status = null!;
    private Button _play = null!;
    private Button _delete = null!;
    private Button _newCycle = null!;
    private Control _dossierCard = null!;
    private Control _emptyCard = null!;
    private Label _selName = null!;
    private Label _selPreset = null!;
    private Label _selSeed = null!;
    private Label _selPlayed = null!;
    private Label _selHost = null!;
    private MenuActionButton _savedBtn = null!;
    /// <summary>
    /// Non-null while a delete dialog is open. DeleteSelected will not open a second one, and both
    /// dialog callbacks set this back to null.
    /// </summary>
    private DeleteConfirmationDialog? _activeConfirmDialog;

    protected override void BuildScreen()
    {
        var rail = BuildRail("WORLDS", "SAVED REALMS // EXPEDITION ARCHIVE", 38);

        // Left navigation pill buttons (Saved vs New)
        _savedBtn = new MenuActionButton("SAVED REALMS", "Browse and launch existing worlds", () => { /* Already on Saved Realms */ });
        // The Saved Realms button's callback does nothing because this screen already is that
        // view. SetActive only marks it as the current pill.
        _savedBtn.SetActive(true);
        rail.AddChild(_savedBtn);

        var newBtn = new MenuActionButton("NEW EXPEDITION", "Configure and generate a new realm", OnCreate);
        rail.AddChild(newBtn);

        // An expanding empty control that pushes the footer holding Back to the bottom of the
        // rail.
        var spacer = new Control { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        rail.AddChild(spacer);

        var footer = new VBoxContainer();
        footer.AddThemeConstantOverride("separation", 8);
        rail.AddChild(footer);

        var back = UiKit.Action("Back", OnBack);
        footer.AddChild(back);

        var content = BuildContentPanel(out var contentTitle, out var contentSubtitle);
        contentTitle.Text = "EXPEDITION ARCHIVE";
        contentSubtitle.Text = "SELECT A REALM TO HOST OR RESUME EXPEDITION";

        var split = new VBoxContainer();
        split.AddThemeConstantOverride("separation", 12);
        split.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        content.AddChild(split);

        // Realm list scroll area
        _list = new ItemList
        {
            CustomMinimumSize = new Vector2(0, 180),
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            SelectMode = ItemList.SelectModeEnum.Single
        };
        _list.AddThemeStyleboxOverride("panel", UiKit.GlassPill(0.32f, 4));
        _list.AddThemeColorOverride("font_color", UiKit.Ink);
        _list.AddThemeColorOverride("font_selected_color", UiKit.Gold);
        _list.AddThemeColorOverride("font_hovered_color", UiKit.GoldHover);
        // Selecting a row only refreshes the details. Activating a row (double-click or Enter)
        // launches the world at that index directly, without going through the Launch button.
        _list.ItemSelected += _ => OnSelectionChanged();
        _list.ItemActivated += index => Play(index);
        split.AddChild(_list);

        // Starts empty. OnSelectionChanged, BeginNewCycle and a failed delete each overwrite both
        // its text and its colour.
        _status = UiKit.Text(string.Empty, UiKit.Dim, 12);
        split.AddChild(_status);

        // Empty state panel
        _emptyCard = new PanelContainer();
        _emptyCard.AddThemeStyleboxOverride("panel", UiKit.GlassPill(0.25f, 4));
        var emptyBox = new VBoxContainer();
        emptyBox.AddThemeConstantOverride("separation", 6);
        _emptyCard.AddChild(emptyBox);
        var emptyTitle = new Label { Text = "ARCHIVE EMPTY" };
        if (UiKit.FontOxanium != null) emptyTitle.AddThemeFontOverride("font", UiKit.FontOxanium);
        emptyTitle.AddThemeColorOverride("font_color", UiKit.Gold);
        emptyTitle.AddThemeFontSizeOverride("font_size", UiKit.Px(14));
        emptyBox.AddChild(emptyTitle);
        var emptyDesc = UiKit.Text("No saved expedition realms discovered. Click 'NEW EXPEDITION' on the left rail to initialize a new world with custom procedural terrain.", UiKit.Dim, 12);
        emptyBox.AddChild(emptyDesc);
        split.AddChild(_emptyCard);

        // Dossier panel for the selected expedition realm
        _dossierCard = new VBoxContainer();
        _dossierCard.AddThemeConstantOverride("separation", 8);
        split.AddChild(_dossierCard);

        var dossierHeader = new Label { Text = "REALM DOSSIER // TELEMETRY" };
        if (UiKit.FontConsole != null) dossierHeader.AddThemeFontOverride("font", UiKit.FontConsole);
        dossierHeader.AddThemeFontSizeOverride("font_size", UiKit.Px(12));
        dossierHeader.AddThemeColorOverride("font_color", UiKit.Gold);
        _dossierCard.AddChild(dossierHeader);

        _selName = UiKit.Text("—", UiKit.Ink, 14);
        _dossierCard.AddChild(UiKit.GlassRow("Realm Name", _selName));
        _selPreset = UiKit.Text("—", UiKit.Ink, 14);
        _dossierCard.AddChild(UiKit.GlassRow("World Type", _selPreset));
        _selSeed = UiKit.Text("—", UiKit.Ink, 14);
        _dossierCard.AddChild(UiKit.GlassRow("World Seed", _selSeed));
        _selPlayed = UiKit.Text("—", UiKit.Ink, 14);
        _dossierCard.AddChild(UiKit.GlassRow("Expedition Log", _selPlayed));
        // Initial host text. It is rebuilt by the port callback below and again on every selection
        // change.
        _selHost = UiKit.Text($"Listen Server // Port {GameSettings.HostPort} // Cap {GameSettings.MaxPlayers} Players", UiKit.Dim, 13);
        _dossierCard.AddChild(UiKit.GlassRow("Network Protocol", _selHost));
        
        HostAccessRows.AddTo(_dossierCard);

        // The card reads the port through the getter and writes it back through the setter. The
        // setter also rewrites the host row so the new port shows at once; the value is saved only
        // when a world is launched.
        _dossierCard.AddChild(new PortHelpCard(
            () => GameSettings.HostPort,
            p => {
                GameSettings.HostPort = p;
                _selHost.Text = $"Listen Server // Port {p} // Cap {GameSettings.MaxPlayers} Players";
            }
        ));

        split.AddChild(UiKit.Gap(6));

        var buttonRow = new HBoxContainer();
        buttonRow.AddThemeConstantOverride("separation", 12);
        buttonRow.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;

        _delete = UiKit.Action("Delete", DeleteSelected);
        _delete.CustomMinimumSize = new Vector2(130, 44);
        buttonRow.AddChild(_delete);

        // Stays disabled unless the selected world has ended; see OnSelectionChanged.
        _newCycle = UiKit.Action("New Cycle", BeginNewCycle);
        _newCycle.CustomMinimumSize = new Vector2(150, 44);
        _newCycle.TooltipText =
            "Available once the Convergence has been chosen: begins the world again on a new seed. "
            + "You arrive with one Resonance Cell.";
        buttonRow.AddChild(_newCycle);

        _play = UiKit.AmberAction("LAUNCH REALM", PlaySelected);
        _play.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        buttonRow.AddChild(_play);

        split.AddChild(buttonRow);

        // Must run after every field above is assigned, because OnSelectionChanged touches all of
        // them.
        Refresh();
    }

    private void Refresh()
    {
        // Rebuilds the whole list each time, so row N always matches WorldLibrary.All[N]. Selected
        // and Play depend on this.
        _list.Clear();
        foreach (var world in WorldLibrary.All)
        {
            _list.AddItem($"{world.Name}   —   {world.Summary}");
        }

        if (WorldLibrary.All.Count > 0)
        {
            // Selecting from code does not raise ItemSelected, so OnSelectionChanged is called
            // explicitly below. With an empty library nothing is selected and the empty state is
            // shown.
            _list.Select(0);
        }

        OnSelectionChanged();
    }

    private void OnSelectionChanged()
    {
        var world = Selected();
        _play.Disabled = world is null;
        _delete.Disabled = world is null;
        // New Cycle needs both a selection and a world that WorldLibrary reports as ended.
        _newCycle.Disabled = world is null || !WorldLibrary.HasEnded(world);

        bool hasWorlds = WorldLibrary.All.Count > 0;
        _emptyCard.Visible = !hasWorlds;
        // The empty card shows only with no worlds, and the dossier only with a selected world.
        // With no worlds, both conditions give the empty-state layout.
        _dossierCard.Visible = hasWorlds && world != null;

        if (world is not null)
        {
            _selName.Text = world.Name;
            _selPreset.Text = world.PresetTitle;
            _selSeed.Text = world.Seed.ToString();
            // A LastPlayedUnix of zero or less means the world was never opened, so a placeholder
            // replaces the summary.
            _selPlayed.Text = world.LastPlayedUnix > 0 ? world.Summary : "Never opened yet";
            _selHost.Text = $"Listen Server // Port {GameSettings.HostPort} // Cap {GameSettings.MaxPlayers} Survivors";

            var status = GameSettings.HostPublicly
                ? "Hosting lists this world on the public server browser; share the invite code shown in game with friends."
                : "Hosting lets survivors on your network find and join this world.";
            _status.Text = status;
            // The colour is set again here because earlier paths may have left the Bad colour, and
            // a theme override persists until it is replaced.
            _status.AddThemeColorOverride("font_color", UiKit.Dim);
            return;
        }

        // Reached only when nothing is selected.
        _status.Text = "You have no worlds yet — create one to play.";
        _status.AddThemeColorOverride("font_color", UiKit.Bad);
    }

    private void PlaySelected()
    {
        var world = Selected();
        if (world is not null)
        {
            // Settings are saved before control passes to OnPlay, so a port chosen in the help
            // card is stored first.
            GameSettings.Save();
            OnPlay(world);
        }
    }

    private void Play(long index)
    {
        // The index comes from the ItemActivated signal as a long. The bounds check rejects a row
        // that no longer exists in the library before the index is cast to int.
        if (index >= 0 && index < WorldLibrary.All.Count)
        {
            GameSettings.Save();
            OnPlay(WorldLibrary.All[(int)index]);
        }
    }

    private void BeginNewCycle()
    {
        var world = Selected();
        if (world is null || !WorldLibrary.HasEnded(world))
        {
            return; // the list has moved on since the button was enabled
        }

        // Refresh reselects row 0 and runs OnSelectionChanged, which overwrites the status line.
        // The cycle message is therefore set after Refresh, or it would be lost.
        WorldLibrary.NextCycle(world);
        Refresh();
        _status.Text = "A new cycle is ready at the top of the list. Launch it when you are.";
        _status.AddThemeColorOverride("font_color", UiKit.Dim);
    }

    private void DeleteSelected()
    {
        var world = Selected();
        // Ignores the press when nothing is selected or a dialog is already open, so dialogs never
        // stack.
        if (world is null || _activeConfirmDialog != null)
        {
            return;
        }

        // The world is captured when the dialog opens, so confirming deletes that record even if
        // the selection changes meanwhile. On failure the list is left unchanged and only the
        // status line reports the error; on success Refresh rebuilds the list.
        _activeConfirmDialog = new DeleteConfirmationDialog(world,
            () =>
            {
                _activeConfirmDialog = null;
                if (!WorldLibrary.Delete(world))
                {
                    _status.Text = $"'{world.Name}' could not be deleted; see the log.";
                    _status.AddThemeColorOverride("font_color", UiKit.Bad);
                    return;
                }

                Refresh();
            },
            () => _activeConfirmDialog = null);

        // The dialog is a child of this screen and frees itself through Close when either button,
        // Escape or an outside click ends it.
        AddChild(_activeConfirmDialog);
    }

    private WorldRecord? Selected()
    {
        // SelectMode is Single, so at most one index is returned. An index at or past the
        // library's count yields null instead of throwing.
        var selected = _list.GetSelectedItems();
        return selected.Length == 0 || selected[0] >= WorldLibrary.All.Count
            ? null
            : WorldLibrary.All[selected[0]];
    }

    private sealed partial class DeleteConfirmationDialog : Control
    {
        /// <summary>
        /// Full-screen modal that only collects a yes or no answer. The actual deletion happens in
        /// the owner's confirm callback.
        /// </summary>
        private readonly WorldRecord _world;
        private readonly Action _onConfirm;
        private readonly Action _onCancel;

        public DeleteConfirmationDialog(WorldRecord world, Action onConfirm, Action onCancel)
        {
            _world = world;
            _onConfirm = onConfirm;
            _onCancel = onCancel;
        }

        public override void _Ready()
        {
            UiKit.Fill(this);
            // Both the root and the dimming overlay stop mouse events, so clicks never reach the
            // screen behind the dialog.
            MouseFilter = MouseFilterEnum.Stop;

            var overlay = UiKit.Fill(new ColorRect { Color = new Color(0.04f, 0.05f, 0.07f, 0.72f) });
            overlay.MouseFilter = MouseFilterEnum.Stop;
            // A left click on the dim area outside the panel cancels. Clicks on the panel hit its
            // own controls, which sit above the overlay.
            overlay.GuiInput += @event =>
            {
                if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
                {
                    Cancel();
                }
            };
            AddChild(overlay);

            var center = UiKit.Fill(new CenterContainer());
            // Ignore lets clicks in the empty space around the centred panel fall through to the
            // overlay.
            center.MouseFilter = MouseFilterEnum.Ignore;
            AddChild(center);

            var panel = new PanelContainer
            {
                CustomMinimumSize = new Vector2(460, 0)
            };
            panel.AddThemeStyleboxOverride("panel", UiKit.FrostedPanel(0.55f, 8));
            center.AddChild(UiKit.Glass(panel, 3.5f));

            var margin = new MarginContainer();
            margin.AddThemeConstantOverride("margin_left", 24);
            margin.AddThemeConstantOverride("margin_right", 24);
            margin.AddThemeConstantOverride("margin_top", 20);
            margin.AddThemeConstantOverride("margin_bottom", 20);
            panel.AddChild(margin);

            var box = new VBoxContainer();
            box.AddThemeConstantOverride("separation", 12);
            margin.AddChild(box);

            box.AddChild(UiKit.ScreenTitle("DELETE REALM", 20, UiKit.Bad));
            box.AddChild(UiKit.Tagline("CONFIRM EXPEDITION ARCHIVE PURGE"));
            box.AddChild(new ColorRect
            {
                CustomMinimumSize = new Vector2(0, 1),
                Color = new Color(UiKit.Bad.R, UiKit.Bad.G, UiKit.Bad.B, 0.35f)
            });
            box.AddChild(UiKit.Gap(4));

            var message = UiKit.Text(
                $"Are you sure you want to permanently delete the realm '{_world.Name}'?\n\nThis expedition and all associated terrain data will be permanently purged.",
                UiKit.Ink, 14);
            message.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            box.AddChild(message);

            box.AddChild(UiKit.Gap(8));

            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 12);
            var cancel = UiKit.Action("CANCEL", Cancel);
            cancel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            row.AddChild(cancel);

            var confirm = UiKit.DangerAction("DELETE", Confirm);
            confirm.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            row.AddChild(confirm);
            box.AddChild(row);

            // Focus wraps between just the two buttons. Cancel takes focus first, so pressing
            // Enter right away does not delete.
            cancel.FocusNext = cancel.GetPathTo(confirm);
            cancel.FocusPrevious = cancel.GetPathTo(confirm);
            confirm.FocusNext = confirm.GetPathTo(cancel);
            confirm.FocusPrevious = confirm.GetPathTo(cancel);
            cancel.GrabFocus();
        }

        public override void _Input(InputEvent @event)
        {
            // _Input receives the key before GUI controls, so Escape cancels wherever focus is.
            // Echo is excluded so a held key does not repeat the cancel.
            if (@event is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape })
            {
                Cancel();
                // Marks Escape as handled so it does not also reach other input handlers.
                GetViewport().SetInputAsHandled();
            }
        }

        public void Close()
        {
            // QueueFree only frees the node later, so input is switched off first to stop a second
            // Escape in the same frame from running the callbacks twice.
            SetProcessInput(false);
            QueueFree();
        }

        private void Cancel()
        {
            // Closes before calling the owner, so the dialog is already on its way out when the
            // owner clears _activeConfirmDialog.
            Close();
            _onCancel();
        }

        private void Confirm()
        {
            Close();
            _onConfirm();
        }
    }
}
