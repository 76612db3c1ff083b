/*
 * Builds the saved-worlds menu: a list of every record in WorldLibrary, a detail card for the
 * selected record, and buttons to launch or delete it. BuildScreen lays out the rail and content
 * column, then calls Refresh, which fills the list and runs OnSelectionChanged to sync buttons,
 * cards and status text. Selection is read back through Selected, which maps a list position
 * straight to WorldLibrary.All, so the list must keep the library's order. Both launch paths save
 * GameSettings before passing the record to OnPlay. Deletion goes through a nested modal dialog,
 * and only one may be open at a time.
 */
using System;
using Godot;
using Zalteno.Core.App;

namespace Zalteno.Core.Client;

/// <summary>Saved worlds, each launchable as a host on your network or on the public server browser.</summary>
public sealed partial class WorldsScreen : MenuScreen
{
    private ItemList? _list;
    private Label? _status;
    private Button? _play;
    private Button? _delete; 
    
    private Control? _dossierCard; 
    private Control? _emptyCard;   
    private Label? _selName;
    private Label? _selPreset;
    private Label? _selSeed;
    private Label? _selPlayed;
    private Label? _selHost;
    private MenuActionButton? _savedBtn; 
    /// <summary>
    /// Non-null while a delete dialog is open, which makes DeleteSelected refuse to open another;
    /// both dialog callbacks reset it to null.
    /// </summary>
    private DeleteConfirmationDialog? _activeConfirmDialog; 

    /// <summary>
    /// Called by both PlaySelected and Play, always after GameSettings.Save.
    /// </summary>
    public required Action<WorldRecord> OnPlay { get; init; }
    public required Action OnCreate { get; init; }
    public required Action OnBack { get; init; }

    protected override float BackdropAlpha => 0f;

    protected override void BuildScreen()
    {
        var rail = BuildRail("WORLDS", "SAVED REALMS // EXPEDITION ARCHIVE", 38);
        // Marks this screen as the current rail entry; its click action is empty because the user
        // is already here.
        _savedBtn = new MenuActionButton("SAVED REALMS", "Browse and launch existing worlds", () => { });
        _savedBtn.SetActive(true, false);
        rail.AddChild(_savedBtn);
        var createNavBtn = new MenuActionButton("NEW EXPEDITION", "Configure and generate a new realm", OnCreate);
        rail.AddChild(createNavBtn);
        var spacer = new Control { SizeFlagsVertical = Control.SizeFlags.ExpandFill }; rail.AddChild(spacer);
        var bottomActions = new VBoxContainer { }; bottomActions.AddThemeConstantOverride("separation", 8); rail.AddChild(bottomActions);
        var back = UiKit.Action("Back", OnBack); bottomActions.AddChild(back);

        var content = BuildContentPanel(out Label title, out Label subtitle);
        title.Text = "EXPEDITION ARCHIVE"; subtitle.Text = "SELECT A REALM TO HOST OR RESUME EXPEDITION";
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 12); col.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill; content.AddChild(col);
        _list = new ItemList { CustomMinimumSize = new Vector2(0, 180), SizeFlagsVertical = Control.SizeFlags.ExpandFill, SelectMode = ItemList.SelectModeEnum.Single };
        _list.AddThemeStyleboxOverride("panel", UiKit.GlassPill(0.32f, 4));
        _list.AddThemeColorOverride("font_color", UiKit.Ink); _list.AddThemeColorOverride("font_selected_color", UiKit.Gold); _list.AddThemeColorOverride("font_hovered_color", UiKit.GoldHover);
        // The selected index passed by ItemSelected is ignored because OnSelectionChanged re-reads
        // the selection through Selected; ItemActivated launches by index directly.
        _list.ItemSelected += _ => OnSelectionChanged(); _list.ItemActivated += Play; col.AddChild(_list);
        _status = UiKit.Text(string.Empty, UiKit.Dim, 12); col.AddChild(_status);

        // The field is typed as Control, so each container-specific call below needs a cast back
        // to PanelContainer.
        _emptyCard = new PanelContainer { }; 
        ((PanelContainer)_emptyCard).AddThemeStyleboxOverride("panel", UiKit.GlassPill(0.25f, 4));
        var emptyVbox = new VBoxContainer(); emptyVbox.AddThemeConstantOverride("separation", 6);
        ((PanelContainer)_emptyCard).AddChild(emptyVbox);
        var eTitle = new Label { Text = "ARCHIVE EMPTY" };
        if (UiKit.FontOxanium != null) eTitle.AddThemeFontOverride("font", UiKit.FontOxanium);
        eTitle.AddThemeColorOverride("font_color", UiKit.Gold);
        eTitle.AddThemeFontSizeOverride("font_size", 14);
        emptyVbox.AddChild(eTitle);
        var eText = UiKit.Text("No saved expedition realms discovered. Click 'NEW EXPEDITION' on the left rail to initialize a new world with custom procedural terrain.", UiKit.Dim, 12);
        emptyVbox.AddChild(eText);
        col.AddChild(_emptyCard);

        _dossierCard = new VBoxContainer { }; 
        ((VBoxContainer)_dossierCard).AddThemeConstantOverride("separation", 8); 
        col.AddChild(_dossierCard);
        var dossierLabel = new Label { Text = "REALM DOSSIER // TELEMETRY" };
        if (UiKit.FontConsole != null) dossierLabel.AddThemeFontOverride("font", UiKit.FontConsole);
        dossierLabel.AddThemeFontSizeOverride("font_size", 12); dossierLabel.AddThemeColorOverride("font_color", UiKit.Gold);
        ((VBoxContainer)_dossierCard).AddChild(dossierLabel);
        
        _selName = UiKit.Text("—", UiKit.Ink, 14); ((VBoxContainer)_dossierCard).AddChild(UiKit.GlassRow("Realm Name", _selName, 150));
        _selPreset = UiKit.Text("—", UiKit.Ink, 14); ((VBoxContainer)_dossierCard).AddChild(UiKit.GlassRow("Terrain Preset", _selPreset, 150));
        _selSeed = UiKit.Text("—", UiKit.Ink, 14); ((VBoxContainer)_dossierCard).AddChild(UiKit.GlassRow("World Seed", _selSeed, 150));
        _selPlayed = UiKit.Text("—", UiKit.Ink, 14); ((VBoxContainer)_dossierCard).AddChild(UiKit.GlassRow("Expedition Log", _selPlayed, 150));
        // This initial text is replaced by OnSelectionChanged as soon as a world is selected.
        _selHost = UiKit.Text($"Listen Server // Port {GameSettings.HostPort} // Cap {GameSettings.MaxPlayers} Players", UiKit.Dim, 13);
        ((VBoxContainer)_dossierCard).AddChild(UiKit.GlassRow("Network Protocol", _selHost, 150));
        HostAccessRows.AddTo((Container)_dossierCard, 150);
        col.AddChild(UiKit.Gap(6));
        var actions = new HBoxContainer { }; 
        actions.AddThemeConstantOverride("separation", 12); 
        actions.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _delete = UiKit.Action("Delete", DeleteSelected);
        _delete.CustomMinimumSize = new Vector2(130f, 44f); 
        actions.AddChild(_delete);
        _play = UiKit.AmberAction("LAUNCH REALM", PlaySelected); 
        _play.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill; 
        actions.AddChild(_play);
        col.AddChild(actions);
        // Runs last because OnSelectionChanged dereferences the list, buttons, cards and labels
        // with the null-forgiving operator, so all of them must already exist.
        Refresh();
    }

    private void Refresh()
    {
        // Clearing first keeps a rebuild after a delete from duplicating entries; items are added
        // as selectable in library order, matching the indexing in Selected.
        _list!.Clear();
        foreach (var w in WorldLibrary.All) _list.AddItem($"{w.Name}   —   {w.Summary}", null, true);
        // Preselecting the first entry enables Launch and Delete whenever at least one world
        // exists. For example, after deleting one of three worlds, two rows remain and the first
        // is selected.
        if (WorldLibrary.All.Count > 0) _list.Select(0);
        OnSelectionChanged();
    }
    
    /// <summary>
    /// With an empty library, the empty card shows, the dossier hides and both buttons disable.
    /// With a selected world, the dossier fills from that record.
    /// </summary>
    private void OnSelectionChanged()
    {
        var world = Selected(); 
        _play!.Disabled = world == null; 
        _delete!.Disabled = world == null;
        
        bool hasWorlds = WorldLibrary.All.Count > 0;
        _emptyCard!.Visible = !hasWorlds;
        _dossierCard!.Visible = hasWorlds && world != null;
        if (world == null) 
        { 
            _status!.Text = "You have no worlds yet — create one to play."; 
            // Theme overrides persist, so the success path below must set the colour back to Dim.
            _status.AddThemeColorOverride("font_color", UiKit.Bad); 
            return; 
        }
        
        _selName!.Text = world.Name; 
        _selPreset!.Text = world.PresetTitle; 
        _selSeed!.Text = world.Seed.ToString();
        // A LastPlayedUnix of zero or less is treated as never opened, and a placeholder replaces
        // the summary.
        _selPlayed!.Text = world.LastPlayedUnix > 0 ? world.Summary : "Never opened yet";
        _selHost!.Text = $"Listen Server // Port {GameSettings.HostPort} // Cap {GameSettings.MaxPlayers} Survivors";
        // HostPublicly is read on every selection change, so the hint follows the current setting.
        _status!.Text = GameSettings.HostPublicly
            ? "Hosting lists this world on the public server browser; share the invite code shown in game with friends."
            : "Hosting lets survivors on your network find and join this world.";
        _status.AddThemeColorOverride("font_color", UiKit.Dim);
    }
    
    /// <summary>
    /// Does nothing without a selection; the Launch button is also disabled in that state.
    /// </summary>
    private void PlaySelected() 
    { 
        var world = Selected(); 
        if (world != null) 
        { 
            GameSettings.Save(); 
            OnPlay(world); 
        } 
    }
    
    private void Play(long index) 
    { 
        // The signal index is a long; it is bounds-checked against the library before the int
        // cast, so an index outside the library returns without launching.
        if (index < 0 || index >= WorldLibrary.All.Count) return; 
        GameSettings.Save(); 
        OnPlay(WorldLibrary.All[(int)index]); 
    }
    
    private void DeleteSelected()
    {
        var world = Selected(); 
        // The world is captured by the dialog's callbacks, so the later confirm acts on this
        // record even if the list selection changes meanwhile.
        if (world == null || _activeConfirmDialog != null) return;
        _activeConfirmDialog = new DeleteConfirmationDialog(world, onConfirm: () => 
        { 
            // Cleared before deleting so that a failed delete still lets the user open a new
            // dialog.
            _activeConfirmDialog = null;
            // On failure, the list is left unchanged and only the status shows the error; on
            // success, Refresh rebuilds the list and reselects the first entry.
            if (!WorldLibrary.Delete(world)) 
            { 
                _status!.Text = $"'{world.Name}' could not be deleted; see the log."; 
                _status.AddThemeColorOverride("font_color", UiKit.Bad); 
                return; 
            }
            Refresh(); 
        }, onCancel: () => 
        {
            _activeConfirmDialog = null;
        });
        AddChild(_activeConfirmDialog);
    }
    
    /// <summary>
    /// Only the first selected index is used, since the list is single-select; an index past the
    /// library count yields null rather than throwing.
    /// </summary>
    private WorldRecord? Selected() 
    { 
        var s = _list!.GetSelectedItems(); 
        if (s.Length == 0 || s[0] >= WorldLibrary.All.Count) return null; 
        return WorldLibrary.All[s[0]]; 
    }

    private sealed partial class DeleteConfirmationDialog : Control
    {
        /// <summary>
        /// Used only to put the realm name into the warning text.
        /// </summary>
        private readonly WorldRecord _world;
        private readonly Action _onConfirm;
        private readonly Action _onCancel;

        /// <summary>
        /// Only stores the record and callbacks; the UI is built in _Ready once the node is in the
        /// tree.
        /// </summary>
        public DeleteConfirmationDialog(WorldRecord world, Action onConfirm, Action onCancel)
        {
            _world = world;
            _onConfirm = onConfirm;
            _onCancel = onCancel;
        }

        public override void _Ready()
        {
            // The full-rect root with a Stop mouse filter keeps clicks from reaching the screen
            // underneath while the dialog is open.
            UiKit.Fill(this);
            MouseFilter = MouseFilterEnum.Stop;

            var dimLayer = UiKit.Fill(new ColorRect { Color = new Color(0.04f, 0.05f, 0.07f, 0.72f) });
            dimLayer.MouseFilter = MouseFilterEnum.Stop;
            // A left press on the dimmed backdrop counts as cancel.
            dimLayer.GuiInput += @event =>
            {
                if (@event is InputEventMouseButton mouse && mouse.Pressed && mouse.ButtonIndex == MouseButton.Left)
                    Cancel();
            };
            AddChild(dimLayer);

            var anchor = UiKit.Fill(new CenterContainer());
            // Ignore lets clicks outside the panel fall through to the dim layer, so click-away
            // cancel works.
            anchor.MouseFilter = MouseFilterEnum.Ignore;
            AddChild(anchor);

            var frost = new PanelContainer { CustomMinimumSize = new Vector2(460, 0) };
            frost.AddThemeStyleboxOverride("panel", UiKit.FrostedPanel(0.55f, 8));
            anchor.AddChild(UiKit.Glass(frost, 3.5f));

            var margin = new MarginContainer();
            margin.AddThemeConstantOverride("margin_left", 24);
            margin.AddThemeConstantOverride("margin_right", 24);
            margin.AddThemeConstantOverride("margin_top", 20);
            margin.AddThemeConstantOverride("margin_bottom", 20);
            frost.AddChild(margin);

            var vbox = new VBoxContainer();
            vbox.AddThemeConstantOverride("separation", 12);
            margin.AddChild(vbox);

            var heading = UiKit.ScreenTitle("DELETE REALM", 20, UiKit.Bad);
            vbox.AddChild(heading);

            var tagline = UiKit.Tagline("CONFIRM EXPEDITION ARCHIVE PURGE");
            vbox.AddChild(tagline);

            vbox.AddChild(new ColorRect { CustomMinimumSize = new Vector2(0, 1), Color = new Color(UiKit.Bad.R, UiKit.Bad.G, UiKit.Bad.B, 0.35f) });
            vbox.AddChild(UiKit.Gap(4));

            var warningText = $"Are you sure you want to permanently delete the realm '{_world.Name}'?\n\nThis expedition and all associated terrain data will be permanently purged.";
            var warningLabel = UiKit.Text(warningText, UiKit.Ink, 14);
            warningLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            vbox.AddChild(warningLabel);

            vbox.AddChild(UiKit.Gap(8));

            var buttons = new HBoxContainer();
            buttons.AddThemeConstantOverride("separation", 12);
            
            var cancelButton = UiKit.Action("CANCEL", Cancel);
            cancelButton.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            buttons.AddChild(cancelButton);
            
            var deleteButton = UiKit.DangerAction("DELETE", Confirm);
            deleteButton.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            buttons.AddChild(deleteButton);
            
            vbox.AddChild(buttons);

            // Focus wraps between the two buttons in both directions, so keyboard navigation stays
            // inside the dialog.
            cancelButton.FocusNext = cancelButton.GetPathTo(deleteButton);
            cancelButton.FocusPrevious = cancelButton.GetPathTo(deleteButton);
            deleteButton.FocusNext = deleteButton.GetPathTo(cancelButton);
            deleteButton.FocusPrevious = deleteButton.GetPathTo(cancelButton);
            
            // Initial focus goes to Cancel, so a keyboard accept press without moving focus does
            // not delete.
            cancelButton.GrabFocus();
        }

        public override void _Input(InputEvent @event)
        {
            // Echo repeats are skipped, so holding Escape cancels only once.
            if (@event is InputEventKey key && key.Pressed && !key.Echo && key.Keycode == Key.Escape)
            {
                Cancel();
                // Marking the event handled keeps the same Escape press from also reaching other
                // nodes.
                GetViewport().SetInputAsHandled();
            }
        }

        public void Close()
        {
            // QueueFree defers deletion to the end of the frame, so input is switched off first to
            // stop a second Escape from firing Cancel again before the node is gone.
            SetProcessInput(false);
            QueueFree();
        }

        private void Cancel()
        {
            // Close runs before the callback, so the dialog is already being removed when the
            // owner clears its reference.
            Close();
            _onCancel();
        }

        private void Confirm()
        {
            // Same order as Cancel; the owner's confirm handler then attempts the delete and
            // refreshes or reports failure.
            Close();
            _onConfirm();
        }
    }
}
