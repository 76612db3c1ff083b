/*
 * Builds a two-tab survivor screen. The roster tab lists the profiles in CharacterStore with a
 * detail card and Delete and Select buttons. The create tab has appearance pickers that drive a
 * live portrait. BuildScreen builds the rail and both panels, shows the roster and calls Refresh,
 * which rebuilds the list from CharacterStore.All and keeps CharacterStore.Selected pointing at a
 * listed profile. Selecting, creating and deleting all go through CharacterStore and then refresh
 * the card. Deletion goes through a nested modal dialog; at most one is tracked in
 * _activeConfirmDialog, and switching tabs closes it.
 */
using Godot;
using System;
using System.Linq;
using Zalteno.Core.Actor;
using Zalteno.Core.App;

namespace Zalteno.Core.Client;

/// <summary>Character selection screen.</summary>
public sealed partial class CharacterScreen : MenuScreen
{
    /// <summary>
    /// Invoked by the Back button, by the Select button, and by activating a roster row while a
    /// survivor is selected; being required, it must be set in the object initializer.
    /// </summary>
    public required Action OnBack { get; init; }
    protected override float BackdropAlpha => 0f;

    private TabCategory _activeTab = TabCategory.Roster;
    /// <summary>
    /// Both arrays are indexed by a TabCategory cast to int, so their length of 2 and the order
    /// buttons are stored in BuildScreen must match the enum (Roster = 0, Create = 1).
    /// </summary>
    private readonly Control[] _tabPanels = new Control[2];
    private readonly MenuActionButton[] _tabButtons = new MenuActionButton[2];

    private Label _categoryTitle = null!;
    private Label _categoryDescription = null!;

    private ItemList _list = null!;
    private Label _status = null!, _selName = null!, _selBody = null!, _selStatus = null!;
    private Button _deleteBtn = null!, _selectBtn = null!;
    /// <summary>
    /// Non-null only while a delete confirmation is showing; the dialog's confirm and cancel
    /// callbacks and SwitchTab reset it to null, and PromptDeleteSelected refuses to open a second
    /// dialog while it is set.
    /// </summary>
    private DeleteConfirmationDialog? _activeConfirmDialog;

    private LineEdit _newName = null!;
    private OptionButton _newBody = null!, _newHair = null!, _newBeard = null!, _newBrows = null!;
    private ColourSwatchPicker _newEyes = null!, _newHairColour = null!;
    private CharacterPortrait _portrait = null!;
    private ColorRect _selEyes = null!;
    private Label _selHair = null!;
    /// <summary>
    /// These become true once the user picks a hair style or eyebrows themselves; until then each
    /// body change swaps in that body's defaults.
    /// </summary>
    private bool _hairChosen, _browsChosen;
    /// <summary>
    /// The selected index of the body picker is cast straight to BodyType, so this order has to
    /// follow the enum's numbering.
    /// </summary>
    private static readonly string[] BodyOptions = ["Male", "Female"];

    /// <summary>
    /// The values double as indices into _tabPanels and _tabButtons.
    /// </summary>
    private enum TabCategory
    {
        Roster,
        Create,
    }

    protected override void BuildScreen()
    {
        var rail = BuildRail("SURVIVORS", "BIOMETRIC DOSSIER // EXPEDITION ROSTER", 38);

        var rosterTab = new MenuActionButton("ACTIVE ROSTER", "Inspect and select active survivor",
            () => SwitchTab(TabCategory.Roster));
        _tabButtons[0] = rosterTab;
        rail.AddChild(rosterTab);

        var createTab = new MenuActionButton("AWAKEN SURVIVOR", "Create a new operative profile",
            () => SwitchTab(TabCategory.Create));
        _tabButtons[1] = createTab;
        rail.AddChild(createTab);

        // An empty expanding control pushes the footer with the Back button to the bottom of the
        // rail.
        rail.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });

        var footer = new VBoxContainer();
        footer.AddThemeConstantOverride("separation", 8);
        rail.AddChild(footer);

        var backButton = UiKit.Action("Back", OnBack);
        footer.AddChild(backButton);

        // The two labels returned here are rewritten by SwitchTab for each tab.
        var content = BuildContentPanel(out _categoryTitle, out _categoryDescription);

        // Both panels must exist before SwitchTab runs, because it toggles every entry of
        // _tabPanels.
        _tabPanels[(int)TabCategory.Roster] = BuildRosterPanel();
        _tabPanels[(int)TabCategory.Create] = BuildCreatePanel();

        foreach (var panel in _tabPanels)
        {
            panel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            panel.SizeFlagsVertical = SizeFlags.ExpandFill;
            content.AddChild(panel);
            // Every panel starts hidden; SwitchTab then reveals only the target.
            panel.Visible = false;
        }

        // Refresh needs _list, _status and the two buttons created by BuildRosterPanel, so it can
        // only run after the panels are built.
        SwitchTab(TabCategory.Roster);
        Refresh();
    }

    private VBoxContainer BuildRosterPanel()
    {
        var left = new VBoxContainer();
        left.AddThemeConstantOverride("separation", 10);

        _list = new ItemList
        {
            CustomMinimumSize = new Vector2(0, 160),
            SizeFlagsVertical = SizeFlags.ExpandFill,
            SelectMode = ItemList.SelectModeEnum.Single,
        };
        _list.AddThemeStyleboxOverride("panel", UiKit.GlassPill(alpha: 0.32f, padding: 4));
        _list.AddThemeColorOverride("font_color", UiKit.Ink);
        _list.AddThemeColorOverride("font_selected_color", UiKit.Gold);
        _list.AddThemeColorOverride("font_hovered_color", UiKit.GoldHover);
        // Row indices match CharacterStore.All because Refresh adds rows in that order, which
        // OnSelected relies on.
        _list.ItemSelected += OnSelected;
        // Activation only proceeds when the store holds a selection, so an empty roster cannot
        // trigger OnBack this way.
        _list.ItemActivated += _ => { if (CharacterStore.Selected != null) OnBack(); };
        left.AddChild(_list);

        _status = UiKit.Text(string.Empty, UiKit.Dim, 12);
        left.AddChild(_status);

        left.AddChild(UiKit.Gap(6));

        _selName = UiKit.Text("—", UiKit.Gold, 14);
        left.AddChild(UiKit.GlassRow("Selected Operative", _selName));

        _selBody = UiKit.Text("—", UiKit.Ink, 14);
        left.AddChild(UiKit.GlassRow("Physical Form", _selBody));

        _selEyes = new ColorRect
        {
            CustomMinimumSize = new Vector2(18, 18),
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        var selLookLine = new HBoxContainer();
        selLookLine.AddThemeConstantOverride("separation", 8);
        selLookLine.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        selLookLine.AddChild(_selEyes);
        _selHair = UiKit.Text("—", UiKit.Ink, 13);
        _selHair.AutowrapMode = TextServer.AutowrapMode.Off;
        _selHair.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _selHair.VerticalAlignment = VerticalAlignment.Center;
        selLookLine.AddChild(_selHair);
        left.AddChild(UiKit.GlassRow("Eyes & Hair", selLookLine));

        // This placeholder is replaced by UpdateSelectedCard as soon as Refresh runs.
        _selStatus = UiKit.Text("ACTIVE READY // CAMPSITE RESTING", new Color(0.45f, 0.9f, 0.55f), 13);
        left.AddChild(UiKit.GlassRow("Neural Status", _selStatus));

        left.AddChild(UiKit.Gap(4));

        var footnote = UiKit.Text("The active survivor stands relaxed beside the campfire and represents you across all expedition realms.", UiKit.Dim, 12);
        left.AddChild(footnote);

        left.AddChild(UiKit.Gap(6));

        // Action buttons
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 12);
        row.SizeFlagsHorizontal = SizeFlags.ExpandFill;

        // Delete never removes directly; it opens the confirmation dialog.
        _deleteBtn = UiKit.Action("Delete", PromptDeleteSelected);
        _deleteBtn.CustomMinimumSize = new Vector2(130, 44);
        row.AddChild(_deleteBtn);

        // The survivor is already stored as selected by OnSelected or Refresh, so this button only
        // needs to invoke OnBack.
        _selectBtn = UiKit.AmberAction("SELECT & PROCEED", OnBack);
        _selectBtn.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row.AddChild(_selectBtn);

        left.AddChild(row);

        return left;
    }

    private HBoxContainer BuildCreatePanel()
    {
        var root = new HBoxContainer();
        root.AddThemeConstantOverride("separation", 16);

        var left = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        left.AddThemeConstantOverride("separation", 10);
        root.AddChild(left);

        // The portrait exists before the pickers so their handlers can update it; UpdatePortrait
        // still guards against fields that are not built yet.
        _portrait = new CharacterPortrait { SizeFlagsVertical = SizeFlags.ShrinkBegin };
        var portraitFrame = new PanelContainer { SizeFlagsVertical = SizeFlags.ShrinkBegin };
        portraitFrame.AddThemeStyleboxOverride("panel", UiKit.GlassPill(alpha: 0.25f, padding: 6));
        portraitFrame.AddChild(_portrait);

        var actionsCol = new VBoxContainer { SizeFlagsVertical = SizeFlags.ShrinkBegin };
        actionsCol.AddThemeConstantOverride("separation", 12);
        actionsCol.AddChild(portraitFrame);

        actionsCol.AddChild(UiKit.AmberAction("AWAKEN NEW SURVIVOR", CreateCharacter));
        actionsCol.AddChild(UiKit.Action("Cancel", () => SwitchTab(TabCategory.Roster)));
        root.AddChild(actionsCol);

        // The field is prefilled with the saved player name, and pressing Enter in it creates the
        // survivor just like the Awaken button.
        _newName    = UiKit.Field("Survivor Name", GameSettings.PlayerName);
        _newName.TextSubmitted += _ => CreateCharacter();
        left.AddChild(UiKit.GlassRow("Operative Name", _newName));
        _newBody    = UiKit.Options(BodyOptions);
        _newBody.ItemSelected += index =>
        {
            // The item index is cast straight to BodyType; 0 gives the first BodyOptions entry.
            var chosenBody = (BodyType)index;
            // Godot's Select does not raise ItemSelected, so applying a default here never marks
            // hair or brows as chosen. Example: a user who picked a hair style and then switches
            // to Female keeps that hair, but the eyebrows still change to the Female default.
            if (!_hairChosen)
                _newHair.Select(HairStyles.IndexOf(HairStyles.Styles, HairStyles.DefaultStyle(chosenBody)));
            if (!_browsChosen)
                _newBrows.Select(HairStyles.IndexOf(HairStyles.Brows, HairStyles.DefaultBrows(chosenBody)));
            _portrait.SetBody(chosenBody);
            UpdatePortrait();
        };
        left.AddChild(UiKit.GlassRow("Physical Form", _newBody));
        // Constructing this picker can raise Changed while _newHair and the later pickers are
        // still null; UpdatePortrait returns early in that case.
        _newEyes    = new ColourSwatchPicker(Eyes.Presets, "Iris", Eyes.Default);
        _newEyes.Changed += _ => UpdatePortrait();
        left.AddChild(UiKit.GlassRow("Eye Colour", _newEyes));
        // The initial hair index is the Male default, matching the body picker's first option and
        // the SetBody(Male) call below.
        _newHair    = UiKit.Options(Array.ConvertAll(HairStyles.Styles, style => style.Label),
            HairStyles.IndexOf(HairStyles.Styles, HairStyles.DefaultStyle(BodyType.Male)));
        _newHair.ItemSelected += _ => { _hairChosen = true; UpdatePortrait(); };
        left.AddChild(UiKit.GlassRow("Hair Style", _newHair));
        _newBeard   = UiKit.Options(Array.ConvertAll(HairStyles.Beards, beard => beard.Label));
        _newBeard.ItemSelected += _ => UpdatePortrait();
        left.AddChild(UiKit.GlassRow("Facial Hair", _newBeard));
        _newBrows   = UiKit.Options(Array.ConvertAll(HairStyles.Brows, brows => brows.Label),
            HairStyles.IndexOf(HairStyles.Brows, HairStyles.DefaultBrows(BodyType.Male)));
        _newBrows.ItemSelected += _ => { _browsChosen = true; UpdatePortrait(); };
        left.AddChild(UiKit.GlassRow("Eyebrows", _newBrows));
        _newHairColour = new ColourSwatchPicker(HairStyles.Colours, "Hair", HairStyles.DefaultColour);
        _newHairColour.Changed += _ => UpdatePortrait();
        left.AddChild(UiKit.GlassRow("Hair Colour", _newHairColour));

        // Syncs the portrait with the default picker values before any user input.
        _portrait.SetBody(BodyType.Male);
        UpdatePortrait();

        left.AddChild(UiKit.Gap(6));
        var footnote = UiKit.Text("Upon awakening, the new operative will be synchronized with the campsite campfire and made active immediately. Drag the portrait to turn the head.", UiKit.Dim, 12);
        footnote.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        left.AddChild(footnote);

        return root;
    }

    // The look chosen in the Create tab, used for both the portrait and the new survivor.
    private Appearance ChosenLook() => new()
    {
        Eyes      = _newEyes.Colour,
        Hair      = HairStyles.Styles[Math.Max(0, _newHair.Selected)].Kind,
        HairColour = _newHairColour.Colour,
        Beard     = HairStyles.Beards[Math.Max(0, _newBeard.Selected)].Kind,
        Brows     = HairStyles.Brows[Math.Max(0, _newBrows.Selected)].Kind,
    }.Sanitised();

    // Tolerant of signal connection order — the swatch pickers fire Changed when their buttons
    // are created, which can happen before the portrait node exists.
    private void UpdatePortrait()
    {
        // Also covers calls that arrive while BuildCreatePanel is still assigning fields, since
        // each picker may fire before the next one exists.
        if (_portrait == null || _newEyes == null || _newHair == null || _newBeard == null
            || _newBrows == null || _newHairColour == null)
            return;
        // ChosenLook reads every picker and clamps an unselected index of -1 to 0 before indexing
        // the style tables.
        _portrait.SetAppearance(ChosenLook());
    }

    private void SwitchTab(TabCategory target)
    {
        // Close does not invoke the dialog's callbacks, so the reference is cleared here instead.
        _activeConfirmDialog?.Close();
        _activeConfirmDialog = null;
        _activeTab = target;

        for (var index = 0; index < _tabPanels.Length; index++)
        {
            var isActive = index == (int)target;
            _tabPanels[index].Visible = isActive;
            // The null-conditional tolerates a button slot that has not been filled.
            _tabButtons[index]?.SetActive(isActive);
        }

        switch (target)
        {
            case TabCategory.Roster:
                _categoryTitle.Text = "ACTIVE ROSTER ARCHIVE";
                _categoryDescription.Text = "Inspect biometrics, active assignments, and switch operative profile.";
                break;
            case TabCategory.Create:
                _categoryTitle.Text = "AWAKEN NEW OPERATIVE";
                _categoryDescription.Text = "Materialize a new survivor into the protocol memory pool.";
                break;
        }
    }

    private void Refresh()
    {
        // The list is rebuilt from scratch, so row i always shows CharacterStore.All[i].
        _list.Clear();
        var selectedId = CharacterStore.Selected?.Id ?? string.Empty;
        var selectedRow = -1;
        for (var i = 0; i < CharacterStore.All.Count; i++)
        {
            var character = CharacterStore.All[i];
            _list.AddItem($"{character.Name}   [{character.Body}]");
            if (character.Id == selectedId) selectedRow = i;
        }
        // If the stored selection is still listed, that row is highlighted. Otherwise the first
        // profile is selected in both the list and the store; for example, when the selected id is
        // no longer present, row 0 becomes the active survivor.
        if (selectedRow >= 0)
            _list.Select(selectedRow);
        else if (CharacterStore.All.Count > 0)
        {
            _list.Select(0);
            CharacterStore.Select(CharacterStore.All[0]);
        }
        UpdateSelectedCard();
        // With zero profiles the status shows the empty-roster prompt in the Bad colour; otherwise
        // it shows the count in the dim colour.
        _status.Text = CharacterStore.All.Count == 0
            ? "No operatives registered — awaken one to begin."
            : $"{CharacterStore.All.Count} operative(s) registered. The highlighted survivor stands at the campsite.";
        _status.AddThemeColorOverride("font_color", CharacterStore.All.Count == 0 ? UiKit.Bad : UiKit.Dim);
        // Both buttons are disabled only when nothing is selected, which after the fallback above
        // means the roster is empty.
        _deleteBtn.Disabled = CharacterStore.Selected == null;
        _selectBtn.Disabled = CharacterStore.Selected == null;
    }

    private void UpdateSelectedCard()
    {
        if (CharacterStore.Selected is { } c)
        {
            _selName.Text = c.Name;
            _selBody.Text = c.Body.ToString();
            _selEyes.Color = c.Look.Eyes;
            _selEyes.TooltipText = Eyes.NameOf(c.Look.Eyes);
            // Empty parts are filtered out before joining. A survivor with no beard and a set brow
            // value reads "<style>, <brows> brows", and one with neither reads just the hair style
            // name.
            _selHair.Text = string.Join(", ", new[]
            {
                HairStyles.StyleName(c.Look.Hair),
                c.Look.Beard.Length > 0 ? HairStyles.BeardName(c.Look.Beard) : string.Empty,
                c.Look.Brows.Length > 0 ? HairStyles.BrowsName(c.Look.Brows) + " brows" : string.Empty,
            }.Where(part => part.Length > 0));
            _selStatus.Text = "SYNCHRONIZED // STANDING AT CAMPFIRE";
        }
        else
        {
            _selName.Text = "—";
            _selBody.Text = "—";
            // A fully transparent colour hides the eye swatch when no one is selected.
            _selEyes.Color = new Color(0, 0, 0, 0);
            _selHair.Text = "—";
            _selStatus.Text = "NO OPERATIVE SELECTED";
        }
    }

    private void OnSelected(long index)
    {
        // Out-of-range indices are ignored; valid ones map directly onto CharacterStore.All
        // because of the shared row order.
        if (index < 0 || index >= CharacterStore.All.Count) return;
        CharacterStore.Select(CharacterStore.All[(int)index]);
        UpdateSelectedCard();
        // A valid row implies a selection, so the buttons are enabled without a full Refresh.
        _deleteBtn.Disabled = false;
        _selectBtn.Disabled = false;
    }

    private void CreateCharacter()
    {
        // The sanitised name is used both for the profile and as the saved player name, so the two
        // always agree.
        var name = CharacterProfile.SanitiseName(_newName.Text);
        // The body index is cast to BodyType, and the appearance comes from the same ChosenLook
        // the portrait shows.
        var profile = CharacterStore.Create(name, (BodyType)_newBody.Selected, ChosenLook());
        CharacterStore.Select(profile);
        // The new name becomes the default for the name field and is persisted with the settings.
        GameSettings.PlayerName = name;
        GameSettings.Save();
        _newName.Text = string.Empty;
        // Switching back to the roster and refreshing shows the new profile already selected,
        // since Select ran before Refresh.
        SwitchTab(TabCategory.Roster);
        Refresh();
    }

    private void PromptDeleteSelected()
    {
        var selected = CharacterStore.Selected;
        // Does nothing with no selection or while a dialog is already open, so repeated Delete
        // presses cannot stack dialogs.
        if (selected == null || _activeConfirmDialog != null) return;

        // The profile is captured now, so confirming deletes exactly the survivor named in the
        // dialog.
        _activeConfirmDialog = new DeleteConfirmationDialog(selected, onConfirm: () =>
        {
            _activeConfirmDialog = null;
            CharacterStore.Delete(selected.Id);
            Refresh();
        }, onCancel: () =>
        {
            _activeConfirmDialog = null;
        });
        // Adding the dialog as a child of the screen puts it in the tree, which runs its _Ready
        // and lays the overlay over the screen.
        AddChild(_activeConfirmDialog);
    }

    // ---- Custom confirmation dialog ----

    private sealed partial class DeleteConfirmationDialog : Control
    {
        private readonly CharacterProfile _profile;
        private readonly Action _onConfirm;
        private readonly Action _onCancel;

        /// <summary>
        /// The constructor only stores the profile and callbacks; the UI is built in _Ready once
        /// the dialog enters the tree.
        /// </summary>
        public DeleteConfirmationDialog(CharacterProfile profile, Action onConfirm, Action onCancel)
        {
            _profile = profile;
            _onConfirm = onConfirm;
            _onCancel = onCancel;
        }

        public override void _Ready()
        {
            UiKit.Fill(this);
            // Stopping the mouse keeps clicks from reaching the screen behind the dialog.
            MouseFilter = MouseFilterEnum.Stop;

            // Dark overlay background
            var overlay = UiKit.Fill(new ColorRect { Color = new Color(0.04f, 0.05f, 0.07f, 0.72f) });
            overlay.MouseFilter = MouseFilterEnum.Stop;
            // A left press on the dark overlay cancels, just like the Cancel button.
            overlay.GuiInput += @event =>
            {
                if (@event is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
                    Cancel();
            };
            AddChild(overlay);

            var centerContainer = UiKit.Fill(new CenterContainer());
            // The centre container ignores the mouse, so clicks around the card fall through to
            // the overlay.
            centerContainer.MouseFilter = MouseFilterEnum.Ignore;
            AddChild(centerContainer);

            var card = new PanelContainer { CustomMinimumSize = new Vector2(460, 0) };
            card.AddThemeStyleboxOverride("panel", UiKit.FrostedPanel(alpha: 0.55f, padding: 8));
            centerContainer.AddChild(UiKit.Glass(card));

            var margins = new MarginContainer();
            margins.AddThemeConstantOverride("margin_left", 24);
            margins.AddThemeConstantOverride("margin_right", 24);
            margins.AddThemeConstantOverride("margin_top", 20);
            margins.AddThemeConstantOverride("margin_bottom", 20);
            card.AddChild(margins);

            var col = new VBoxContainer();
            col.AddThemeConstantOverride("separation", 12);
            margins.AddChild(col);

            col.AddChild(UiKit.ScreenTitle("DELETE OPERATIVE", size: 20, color: UiKit.Bad));
            col.AddChild(UiKit.Tagline("CONFIRM BIOMETRIC DOSSIER PURGE"));

            var rule = new ColorRect
            {
                CustomMinimumSize = new Vector2(0, 1),
                Color = new Color(UiKit.Bad.R, UiKit.Bad.G, UiKit.Bad.B, 0.35f),
            };
            col.AddChild(rule);

            col.AddChild(UiKit.Gap(4));

            var messageLabel = UiKit.Text(
                $"Are you sure you want to permanently delete operative '{_profile.Name}' ({_profile.Body})?\n\nThis record and all associated biometric data will be permanently purged.",
                UiKit.Ink, 14);
            messageLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            col.AddChild(messageLabel);

            col.AddChild(UiKit.Gap(8));

            // Action buttons
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 12);

            var cancelButton = UiKit.Action("CANCEL", Cancel);
            cancelButton.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            row.AddChild(cancelButton);

            var confirmButton = UiKit.DangerAction("DELETE", Confirm);
            confirmButton.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            row.AddChild(confirmButton);

            col.AddChild(row);

            // Keyboard navigation focus chaining
            cancelButton.FocusNext = cancelButton.GetPathTo(confirmButton);
            cancelButton.FocusPrevious = cancelButton.GetPathTo(confirmButton);

            confirmButton.FocusNext = confirmButton.GetPathTo(cancelButton);
            confirmButton.FocusPrevious = confirmButton.GetPathTo(cancelButton);

            // Focus starts on Cancel, so a keyboard accept press does not delete.
            cancelButton.GrabFocus();
        }

        public override void _Input(InputEvent @event)
        {
            // Only a fresh Escape press cancels; key repeats are ignored. Marking the event
            // handled stops it from reaching other input handlers.
            if (@event is InputEventKey key && key.Pressed && !key.Echo && key.Keycode == Key.Escape)
            {
                Cancel();
                GetViewport().SetInputAsHandled();
            }
        }

        public void Close()
        {
            // Input is turned off before QueueFree so that further key events arriving before the
            // node is freed cannot call Cancel again.
            SetProcessInput(false);
            QueueFree();
        }

        private void Cancel()
        {
            // Close runs first, then the callback, which clears the screen's dialog reference.
            Close();
            _onCancel?.Invoke();
        }

        private void Confirm()
        {
            Close();
            // The screen's confirm callback deletes the captured profile and refreshes the roster.
            _onConfirm?.Invoke();
        }
    }
}
