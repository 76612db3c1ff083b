/*
 * Builds the world-archive menu: a left rail of navigation actions and a right panel that lists
 * every world in WorldLibrary.All, with a details card, port settings and action buttons. The list
 * rows are built in library order, so a row index is used directly as a library index. Refresh
 * rebuilds the rows and then calls OnSelectionChanged, which keeps buttons, cards and the status
 * line in step with the current selection. Launching, deleting, retiring and starting a new cycle
 * all go through the library and then refresh, and _activeConfirmDialog limits the screen to one
 * confirmation overlay at a time.
 */
using System;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Net;

namespace Zalteno.Core.Client.Menus;

/// <summary>
/// Expedition archive screen.
/// Left rail carries the headline actions; the right panel lists the saved worlds and shows
/// details about the selected expedition.
/// </summary>
public sealed partial class WorldsScreen : MenuScreen
{
    #region Layout

    /// <summary>
    /// Rows are added in the same order as WorldLibrary.All, and outdated worlds stay in the list,
    /// so Selected and Play can treat a row index as a library index.
    /// </summary>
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
    private LineEdit _port = null!;
    private MenuActionButton _savedBtn = null!;
    /// <summary>
    /// The overlay that is currently open, or null. ShowOutdated and DeleteSelected return early
    /// while it is set, and every dialog callback clears it before doing any work.
    /// </summary>
    private DeleteConfirmationDialog? _activeConfirmDialog;

    #endregion

    /// <summary>
    /// Called by Launch only for worlds that are not outdated, and only after the port has been
    /// stored and GameSettings.Save has run.
    /// </summary>
    public required Action<WorldRecord> OnPlay { get; init; }

    public required Action OnCreate { get; init; }

    public required Action OnBack { get; init; }

    protected override float BackdropAlpha => 0f;

    /// <summary>
    /// Builds the whole tree once and ends with Refresh, so the initial selection, button states
    /// and cards are correct from the start. The port field's handler reads _selHost, which is
    /// assigned further down; this works because the handler runs only on later user edits.
    /// </summary>
    protected override void BuildScreen()
    {
        // ---------- Left nav rail ----------
        var rail = BuildRail("WORLDS", "SAVED REALMS // EXPEDITION ARCHIVE", 38);

        // Has an empty action and stays marked active; it only shows that this screen is the
        // current rail entry.
        _savedBtn = new MenuActionButton("SAVED REALMS", "Browse and launch existing worlds", () => { });
        _savedBtn.SetActive(true);
        rail.AddChild(_savedBtn);

        var createBtn = new MenuActionButton("NEW EXPEDITION", "Configure and generate a new realm", OnCreate);
        rail.AddChild(createBtn);

        var spacer = new Control { SizeFlagsVertical = SizeFlags.ExpandFill };
        rail.AddChild(spacer);

        var bottomActions = new VBoxContainer();
        bottomActions.AddThemeConstantOverride("separation", 8);
        rail.AddChild(bottomActions);

        var backBtn = UiKit.Action("Back", OnBack);
        bottomActions.AddChild(backBtn);
        // A gamepad back press emits the Back button's Pressed signal, so it reaches OnBack by the
        // same path as a click.
        PadBack = () => backBtn.EmitSignal(BaseButton.SignalName.Pressed);

        // ---------- Right content panel ----------
        var panel = BuildContentPanel(out var titleLbl, out var subLbl);
        titleLbl.Text = "EXPEDITION ARCHIVE";
        subLbl.Text = "SELECT A REALM TO HOST OR RESUME EXPEDITION";

        var content = new VBoxContainer();
        content.AddThemeConstantOverride("separation", 12);
        content.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        panel.AddChild(content);

        _list = new ItemList
        {
            CustomMinimumSize = new Vector2(0, 180),
            SizeFlagsVertical = SizeFlags.ExpandFill,
            SelectMode = ItemList.SelectModeEnum.Single,
        };
        _list.AddThemeStyleboxOverride("panel", UiKit.GlassPill(0.32f, 4));
        _list.AddThemeColorOverride("font_color", UiKit.Ink);
        _list.AddThemeColorOverride("font_selected_color", UiKit.Gold);
        _list.AddThemeColorOverride("font_hovered_color", UiKit.GoldHover);
        // ItemActivated launches straight from the row index, so activating a row bypasses the
        // LAUNCH REALM button and its disabled state.
        _list.ItemSelected += _ => OnSelectionChanged();
        _list.ItemActivated += index => Play(index);
        content.AddChild(_list);

        _status = UiKit.Text(string.Empty, UiKit.Dim, 12);
        content.AddChild(_status);

        // Empty state panel alternative
        _emptyCard = new PanelContainer();
        _emptyCard.AddThemeStyleboxOverride("panel", UiKit.GlassPill(0.25f, 4));

        var emptyVBox = new VBoxContainer();
        emptyVBox.AddThemeConstantOverride("separation", 6);
        _emptyCard.AddChild(emptyVBox);

        var emptyTitle = new Label
        {
            Text = "ARCHIVE EMPTY",
        };
        if (UiKit.FontOxanium is not null)
        {
            emptyTitle.AddThemeFontOverride("font", UiKit.FontOxanium);
        }

        emptyTitle.AddThemeColorOverride("font_color", UiKit.Gold);
        emptyTitle.AddThemeFontSizeOverride("font_size", UiKit.Px(14));
        emptyVBox.AddChild(emptyTitle);

        var emptyDesc = UiKit.Text("No saved expedition realms discovered. Click 'NEW EXPEDITION' on the left rail to initialize a new world with custom procedural terrain.", UiKit.Dim, 12);
        emptyVBox.AddChild(emptyDesc);

        content.AddChild(_emptyCard);

        // Classified dossier metadata card
        _dossierCard = new VBoxContainer();
        _dossierCard.AddThemeConstantOverride("separation", 8);
        content.AddChild(_dossierCard);

        var cardHeader = new Label
        {
            Text = "REALM DOSSIER // TELEMETRY",
        };
        if (UiKit.FontConsole is not null)
        {
            cardHeader.AddThemeFontOverride("font", UiKit.FontConsole);
        }

        cardHeader.AddThemeFontSizeOverride("font_size", UiKit.Px(12));
        cardHeader.AddThemeColorOverride("font_color", UiKit.Gold);
        _dossierCard.AddChild(cardHeader);

        _selName = UiKit.Text("—", UiKit.Ink, 14);
        _dossierCard.AddChild(UiKit.GlassRow("Realm Name", _selName));

        _selPreset = UiKit.Text("—", UiKit.Ink, 14);
        _dossierCard.AddChild(UiKit.GlassRow("World Type", _selPreset));

        _selSeed = UiKit.Text("—", UiKit.Ink, 14);
        _dossierCard.AddChild(UiKit.GlassRow("World Seed", _selSeed));

        _selPlayed = UiKit.Text("—", UiKit.Ink, 14);
        _dossierCard.AddChild(UiKit.GlassRow("Expedition Log", _selPlayed));

        // Listen port configuration row
        var configuredPort = GameSettings.HostPort > 0 ? GameSettings.HostPort : NetProtocol.DefaultPort;
        _port = UiKit.Field(NetProtocol.DefaultPort.ToString(), configuredPort.ToString(), 5);
        _port.TextChanged += text =>
        {
            // Only text that parses as an integer from 1 to 65535 is stored and labelled. For
            // "70000" or "abc" the field keeps the typed text, but HostPort and the label keep
            // their earlier values.
            if (int.TryParse(text.Trim(), out var port) && port is > 0 and <= 65535)
            {
                GameSettings.HostPort = port;
                _selHost.Text = $"Listen Server // Port {port} // Cap {GameSettings.MaxPlayers} Survivors";
            }
        };
        _dossierCard.AddChild(UiKit.GlassRow("Listen Port", _port));

        // Starts from the same configuredPort as the field, so the label and the field agree
        // before any edit.
        _selHost = UiKit.Text($"Listen Server // Port {configuredPort} // Cap {GameSettings.MaxPlayers} Survivors", UiKit.Dim, 13);
        _dossierCard.AddChild(UiKit.GlassRow("Network Protocol", _selHost));

        // Host access status rows.
        HostAccessRows.AddTo((Container)_dossierCard);

        // The port help card reads the port the field shows and sets it as typing a valid one does;
        // setting the field's text raises no TextChanged, so the setter saves and labels it too.
        _dossierCard.AddChild(new PortHelpCard(() => GameSettings.HostPort > 0 ? GameSettings.HostPort : NetProtocol.DefaultPort, port =>
        {
            GameSettings.HostPort = port;
            _port.Text = port.ToString();
            _selHost.Text = $"Listen Server // Port {port} // Cap {GameSettings.MaxPlayers} Survivors";
        }));

        content.AddChild(UiKit.Gap(6));

        // Footer action row with nested split layout
        var actionsHbox = new HBoxContainer();
        actionsHbox.AddThemeConstantOverride("separation", 12);
        actionsHbox.SizeFlagsHorizontal = SizeFlags.ExpandFill;

        _delete = UiKit.Action("Delete", DeleteSelected);
        _delete.CustomMinimumSize = new Vector2(130, 44);
        actionsHbox.AddChild(_delete);

        _newCycle = UiKit.Action("New Cycle", BeginNewCycle);
        _newCycle.CustomMinimumSize = new Vector2(150, 44);
        _newCycle.TooltipText =
            "Available once the Convergence has been chosen: begins the world again on a new seed. You arrive with one Resonance Cell.";
        actionsHbox.AddChild(_newCycle);

        _play = UiKit.AmberAction("LAUNCH REALM", PlaySelected);
        _play.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        actionsHbox.AddChild(_play);

        content.AddChild(actionsHbox);

        // Fills the list and runs the selection sync before the screen is first drawn.
        Refresh();
    }

    #region Behaviour

    /// <summary>
    /// Rebuilds every row from the library, selects the first row when there is one, then re-syncs.
    /// Deletion, retirement and new-cycle creation all call this, so indices stay aligned with the
    /// library afterwards.
    /// </summary>
    private void Refresh()
    {
        _list.Clear();
        foreach (var world in WorldLibrary.All)
        {
            _list.AddItem(
                world.IsOutdated
                    ? world.Name + "   —   Older alpha version, cannot be opened"
                    : world.Name + "   —   " + world.Summary);
        }

        if (WorldLibrary.All.Count > 0)
        {
            _list.Select(0);
        }

        // Called explicitly because selecting a row in code does not raise ItemSelected, so the
        // handler wired in BuildScreen would not run.
        OnSelectionChanged();
    }

    /// <summary>
    /// Play and Delete need a selection, and New Cycle also needs WorldLibrary.HasEnded for that
    /// world. The empty card shows only when the library has no worlds; the details card shows only
    /// when there are worlds and one is selected.
    /// </summary>
    private void OnSelectionChanged()
    {
        var selected = Selected();
        _play.Disabled = selected is null;
        _delete.Disabled = selected is null;
        _newCycle.Disabled = selected is null || !WorldLibrary.HasEnded(selected);

        var hasWorlds = WorldLibrary.All.Count > 0;
        _emptyCard.Visible = !hasWorlds;
        _dossierCard.Visible = hasWorlds && selected is not null;

        // Whenever nothing is selected, the status line shows the no-worlds message in the bad
        // colour.
        if (selected is null)
        {
            _status.Text = "You have no worlds yet — create one to play.";
            _status.AddThemeColorOverride("font_color", UiKit.Bad);
        }
        else
        {
            _selName.Text = selected.Name;
            _selPreset.Text = selected.PresetTitle;
            _selSeed.Text = selected.Seed.ToString();
            _selPlayed.Text = selected.LastPlayedUnix > 0 ? selected.Summary : "Never opened yet";

            // Each selection change resets the field and label to the saved port, which discards
            // any invalid text still in the field.
            var configuredPort = GameSettings.HostPort > 0 ? GameSettings.HostPort : NetProtocol.DefaultPort;
            _port.Text = configuredPort.ToString();
            _selHost.Text = $"Listen Server // Port {configuredPort} // Cap {GameSettings.MaxPlayers} Survivors";

            // The hint depends on GameSettings.HostPublicly at the moment the selection changes;
            // it is not re-read later.
            _status.Text = GameSettings.HostPublicly
                ? "Hosting lists this world on the public server browser; share the invite code shown in game with friends."
                : "Hosting lets survivors on your network find and join this world.";
            _status.AddThemeColorOverride("font_color", UiKit.Dim);
        }
    }

    private void PlaySelected()
    {
        var selected = Selected();
        if (selected is not null)
        {
            Launch(selected);
        }
    }

    /// <summary>
    /// ItemList passes the index as a long, so it is bounds-checked against the library before
    /// narrowing; an index outside the library is ignored.
    /// </summary>
    private void Play(long index)
    {
        if (index >= 0 && index < WorldLibrary.All.Count)
        {
            Launch(WorldLibrary.All[(int)index]);
        }
    }

    /// <summary>
    /// Outdated worlds open the notice dialog and are never passed to OnPlay. Otherwise the field
    /// text is parsed again, so a valid value such as "7777" becomes HostPort, while empty or
    /// invalid text keeps the previous HostPort. Settings are saved in either case before OnPlay
    /// runs.
    /// </summary>
    private void Launch(WorldRecord world)
    {
        if (world.IsOutdated)
        {
            ShowOutdated(world);
            return;
        }

        if (int.TryParse(_port.Text.Trim(), out var port) && port is > 0 and <= 65535)
        {
            GameSettings.HostPort = port;
        }

        GameSettings.Save();
        OnPlay(world);
    }

    /// <summary>
    /// Passing onDelete switches the dialog into its outdated mode. Confirm retires the world to
    /// old saves, Delete removes it, and Back only clears the dialog field.
    /// </summary>
    private void ShowOutdated(WorldRecord world)
    {
        if (_activeConfirmDialog is not null)
        {
            return;
        }

        _activeConfirmDialog = new DeleteConfirmationDialog(
            world,
            onConfirm: () =>
            {
                _activeConfirmDialog = null;
                // Retire's result becomes either null, which triggers a refresh, or a failure
                // message that Report shows.
                Report(
                    WorldLibrary.Retire(world)
                        ? null
                        : "'" + world.Name + "' could not be moved to old saves; see the log.");
            },
            onCancel: () => _activeConfirmDialog = null,
            onDelete: () =>
            {
                _activeConfirmDialog = null;
                Report(
                    WorldLibrary.Delete(world)
                        ? null
                        : "'" + world.Name + "' could not be deleted; see the log.");
            });
        AddChild(_activeConfirmDialog);
    }

    /// <summary>
    /// Null means the operation succeeded, so the list is rebuilt. A message is shown in the bad
    /// colour and the list is left as it was.
    /// </summary>
    private void Report(string? failure)
    {
        if (failure is null)
        {
            Refresh();
            return;
        }

        _status.Text = failure;
        _status.AddThemeColorOverride("font_color", UiKit.Bad);
    }

    /// <summary>
    /// Checks the same condition that enables the button, so a press is ignored unless the selected
    /// world has ended.
    /// </summary>
    private void BeginNewCycle()
    {
        var world = Selected();
        if (world is null || !WorldLibrary.HasEnded(world))
        {
            return;
        }

        WorldLibrary.NextCycle(world);
        Refresh();
        // The message is set after Refresh because Refresh calls OnSelectionChanged, which
        // overwrites the status line.
        _status.Text = "A new cycle is ready at the top of the list. Launch it when you are.";
        _status.AddThemeColorOverride("font_color", UiKit.Dim);
    }

    /// <summary>
    /// Opens the dialog in plain delete mode because no onDelete is given. On a failed delete the
    /// message is shown and the list is not refreshed.
    /// </summary>
    private void DeleteSelected()
    {
        var world = Selected();
        if (world is null || _activeConfirmDialog is not null)
        {
            return;
        }

        _activeConfirmDialog = new DeleteConfirmationDialog(world, () =>
        {
            _activeConfirmDialog = null;
            if (!WorldLibrary.Delete(world))
            {
                _status.Text = "'" + world.Name + "' could not be deleted; see the log.";
                _status.AddThemeColorOverride("font_color", UiKit.Bad);
                return;
            }

            Refresh();
        }, () => _activeConfirmDialog = null);
        AddChild(_activeConfirmDialog);
    }

    /// <summary>
    /// Uses the first selected index, since the list allows a single selection. An index at or past
    /// the library count gives null, for example when the library has shrunk since the rows were
    /// built.
    /// </summary>
    private WorldRecord? Selected()
    {
        var selectedItems = _list.GetSelectedItems();
        return selectedItems.Length > 0 && selectedItems[0] < WorldLibrary.All.Count
            ? WorldLibrary.All[selectedItems[0]]
            : null;
    }

    #endregion

    #region Custom Confirmation Dialog

    private sealed partial class DeleteConfirmationDialog : Control
    {
        private readonly WorldRecord _world;
        private readonly Action _onConfirm;
        private readonly Action _onCancel;
        /// <summary>
        /// Whether this is set decides the dialog's mode; it is null in plain delete mode.
        /// </summary>
        private readonly Action? _onDelete;

        public DeleteConfirmationDialog(
            WorldRecord world,
            Action onConfirm,
            Action onCancel,
            Action? onDelete = null)
        {
            _world = world;
            _onConfirm = onConfirm;
            _onCancel = onCancel;
            _onDelete = onDelete;
        }

        /// <summary>
        /// The mode comes from which constructor arguments were supplied, not from
        /// _world.IsOutdated.
        /// </summary>
        private bool Outdated => _onDelete is not null;

        /// <summary>
        /// Fills its parent and stops mouse input, so nothing on the screen underneath can be
        /// clicked while the dialog is open.
        /// </summary>
        public override void _Ready()
        {
            UiKit.Fill(this);
            MouseFilter = MouseFilterEnum.Stop;

            // Dark scrim backdrop
            var scrim = UiKit.Fill(new ColorRect
            {
                Color = new Color(0.04f, 0.05f, 0.07f, 0.72f),
            });
            scrim.MouseFilter = MouseFilterEnum.Stop;
            // A left click that reaches the scrim means the click landed outside the box, and it
            // cancels the dialog the same way Back does.
            scrim.GuiInput += (@event) =>
            {
                if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
                {
                    Cancel();
                }
            };
            AddChild(scrim);

            var centering = UiKit.Fill(new CenterContainer());
            // Ignoring the mouse here lets clicks in the empty space around the box fall through
            // to the scrim.
            centering.MouseFilter = MouseFilterEnum.Ignore;
            AddChild(centering);

            // Classified dossier confirmation box
            var box = new PanelContainer
            {
                CustomMinimumSize = new Vector2(460, 0),
            };
            box.AddThemeStyleboxOverride("panel", UiKit.FrostedPanel(0.55f, 8));
            centering.AddChild(UiKit.Glass(box, 3.5f));

            var margin = new MarginContainer();
            margin.AddThemeConstantOverride("margin_left", 24);
            margin.AddThemeConstantOverride("margin_right", 24);
            margin.AddThemeConstantOverride("margin_top", 20);
            margin.AddThemeConstantOverride("margin_bottom", 20);
            box.AddChild(margin);

            var vboxLayout = new VBoxContainer();
            vboxLayout.AddThemeConstantOverride("separation", 12);
            margin.AddChild(vboxLayout);

            vboxLayout.AddChild(UiKit.ScreenTitle(Outdated ? "OLDER ALPHA SAVE" : "DELETE REALM", 20, UiKit.Bad));
            vboxLayout.AddChild(
                UiKit.Tagline(Outdated ? "SAVES WERE RESET ON 2026-12-02" : "CONFIRM EXPEDITION ARCHIVE PURGE"));
            vboxLayout.AddChild(
                new ColorRect
                {
                    CustomMinimumSize = new Vector2(0, 1),
                    Color = new Color(UiKit.Bad, 0.35f),
                });
            vboxLayout.AddChild(UiKit.Gap(4));

            var messageLabel = UiKit.Text(
                Outdated
                    ? SaveEpoch.WorldNotice(_world.Name)
                    : $"Are you sure you want to permanently delete the realm '{_world.Name}'?\n\n" +
                      "This expedition and all associated terrain data will be permanently purged.",
                UiKit.Ink,
                14);
            messageLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            vboxLayout.AddChild(messageLabel);

            vboxLayout.AddChild(UiKit.Gap(8));

            var buttonsHbox = new HBoxContainer();
            buttonsHbox.AddThemeConstantOverride("separation", 12);

            var cancelBtn = UiKit.Action(Outdated ? "BACK" : "CANCEL", Cancel);
            cancelBtn.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            buttonsHbox.AddChild(cancelBtn);

            // Stays null in plain delete mode, which leaves the focus ring with two buttons.
            Button? deleteBtn = null;
            if (Outdated)
            {
                deleteBtn = UiKit.DangerAction("DELETE", Delete);
                deleteBtn.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                buttonsHbox.AddChild(deleteBtn);
            }

            // In outdated mode Confirm invokes _onConfirm, which ShowOutdated wires to Retire; in
            // plain mode it is the delete.
            var confirmBtn = Outdated
                ? UiKit.AmberAction("MOVE TO OLD SAVES", Confirm)
                : UiKit.DangerAction("DELETE", Confirm);
            confirmBtn.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            buttonsHbox.AddChild(confirmBtn);

            vboxLayout.AddChild(buttonsHbox);

            // Explicit gamepad focus chaining: cancel → delete → confirm → cancel.
            Button[] ring = deleteBtn is not null
                ? [cancelBtn, deleteBtn, confirmBtn]
                : [cancelBtn, confirmBtn];
            // Links each button to its neighbours with wrap-around. With three buttons, index 0
            // gets next 1 and previous (0+3-1)%3 = 2; adding Length keeps the left operand from
            // going negative.
            for (var index = 0; index < ring.Length; index++)
            {
                ring[index].FocusNext = ring[index].GetPathTo(ring[(index + 1) % ring.Length]);
                ring[index].FocusPrevious = ring[index].GetPathTo(ring[(index + ring.Length - 1) % ring.Length]);
            }

            // Initial focus is on the non-destructive button, so an immediate accept press backs
            // out.
            cancelBtn.GrabFocus();
        }

        /// <summary>
        /// A pad back press cancels the dialog and is marked handled, so that event goes no further
        /// through input handling.
        /// </summary>
        public override void _Input(InputEvent @event)
        {
            if (MenuPad.IsBack(@event))
            {
                Cancel();
                GetViewport().SetInputAsHandled();
            }
        }

        /// <summary>
        /// QueueFree removes the node only at the end of the frame, so input is switched off first
        /// to keep further events in that frame from reaching the dialog.
        /// </summary>
        public void Close()
        {
            SetProcessInput(false);
            QueueFree();
        }

        /// <summary>
        /// Each handler closes the dialog before running its callback; the callbacks then clear
        /// _activeConfirmDialog and may refresh the screen.
        /// </summary>
        private void Cancel()
        {
            Close();
            _onCancel();
        }

        private void Confirm()
        {
            Close();
            _onConfirm();
        }

        private void Delete()
        {
            Close();
            // The null-conditional call matters only in plain mode, where no Delete button is
            // created.
            _onDelete?.Invoke();
        }
    }

    #endregion
}
