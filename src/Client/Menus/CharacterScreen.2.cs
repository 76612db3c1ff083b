/*
 * Builds a three-tab character menu: a roster list with a detail card, a stats dossier for the
 * selected operative, and a creation form with a live portrait preview. BuildScreen creates every
 * panel once and hides it, then SwitchTab shows one panel and Refresh fills the list from
 * CharacterStore. CharacterStore.Selected is the shared state. List selection, creation and
 * deletion all write it, and the card, the dossier and the enabled state of the buttons are
 * redrawn from it. Deletion goes through a nested overlay dialog, and the screen tracks it in one
 * field so that only one is open at a time and a tab switch closes it.
 */
using System;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.App;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Client.Stats;
using Zalteno.Core.Stats;

namespace Zalteno.Core.Client.Menus;

/// <summary>
/// Character screen: tabbed layout with dedicated Character Creation, Roster viewing, and
/// Service Dossier interfaces. Creating or selecting an operative makes that operative active immediately.
/// </summary>
public sealed partial class CharacterScreen : MenuScreen
{
    protected override float BackdropAlpha => 0f;
    /// <summary>
    /// Must be supplied at construction. The Back button and SELECT &amp; PROCEED call it, and so
    /// does activating a list row while a character is selected.
    /// </summary>
    public required Action OnBack { get; init; }

    public CharacterScreen() { }

    /// <summary>
    /// Order matters: the selected option index is cast straight to BodyType, so entry 0 must match
    /// BodyType value 0 and entry 1 must match value 1.
    /// </summary>
    private static readonly string[] BodyOptions = ["Male", "Female"];

    /// <summary>
    /// Enum values double as indices into _tabPanels and _tabButtons.
    /// </summary>
    private enum TabCategory { Roster, Dossier, Create }

    private TabCategory _activeTab = TabCategory.Roster;
    /// <summary>
    /// Indexed by (int)TabCategory. The length of 3 must equal the number of enum members, because
    /// SwitchTab walks this array and compares each index with the target tab.
    /// </summary>
    private readonly Control[] _tabPanels = new Control[3];
    private readonly MenuActionButton[] _tabButtons = new MenuActionButton[3];
    
    private CharacterStatsView _statsView = null!;
    private Label _categoryTitle = null!;
    private Label _categoryDescription = null!;

    private ItemList _list = null!;
    private Label _status = null!;

    // Selected detailed card
    private Label _selName = null!;
    private Label _selBody = null!;
    private Label _selStatus = null!;
    private Button _deleteBtn = null!;
    private Button _selectBtn = null!;

    /// <summary>
    /// Non-null while a delete confirmation overlay is open. PromptDeleteSelected refuses to open a
    /// second one, and SwitchTab closes it.
    /// </summary>
    private DeleteConfirmationDialog? _activeConfirmDialog;

    // New-character form
    private LineEdit _newName = null!;
    private OptionButton _newBody = null!;

    // Appearance & preview
    private ColourSwatchPicker _newEyes = null!;
    private OptionButton _newHair = null!;
    private OptionButton _newBeard = null!;
    private OptionButton _newBrows = null!;
    private ColourSwatchPicker _newHairColour = null!;
    private CharacterPortrait _portrait = null!;

    private ColorRect _selEyes = null!;
    private Label _selHair = null!;

    // Whether the player has deliberately chosen a hairstyle/brows (until then they
    // auto-follow a body change to that body's default).
    private bool _hairChosen;
    private bool _browsChosen;

    /// <summary>
    /// Order matters here. Every panel and label must exist before SwitchTab writes the category
    /// labels, and before Refresh touches _list, the card labels and the action buttons.
    /// </summary>
    protected override void BuildScreen()
    {
        // LEFT RAIL: Tab Navigation
        var rail = BuildRail("SURVIVORS", "BIOMETRIC DOSSIER // EXPEDITION ROSTER", buttonHeight: 38);

        _tabButtons[(int)TabCategory.Roster] = new MenuActionButton("ACTIVE ROSTER", "Inspect and select active survivor", () => SwitchTab(TabCategory.Roster));
        rail.AddChild(_tabButtons[(int)TabCategory.Roster]);

        _tabButtons[(int)TabCategory.Dossier] = new MenuActionButton("SERVICE DOSSIER", "Inspect lifetime travel, vehicles & combat telemetry", () => SwitchTab(TabCategory.Dossier));
        rail.AddChild(_tabButtons[(int)TabCategory.Dossier]);

        _tabButtons[(int)TabCategory.Create] = new MenuActionButton("AWAKEN SURVIVOR", "Create a new operative profile", () => SwitchTab(TabCategory.Create));
        rail.AddChild(_tabButtons[(int)TabCategory.Create]);

        // The expanding spacer pushes the Back button to the bottom of the rail.
        rail.AddChild(new Control { SizeFlagsVertical = Control.SizeFlags.ExpandFill });

        var bottomActions = new VBoxContainer();
        bottomActions.AddThemeConstantOverride("separation", 8);
        rail.AddChild(bottomActions);

        var backBtn = UiKit.Action("Back", OnBack);
        bottomActions.AddChild(backBtn);

        // RIGHT RAIL: Content Area
        var panel = BuildContentPanel(out _categoryTitle, out _categoryDescription);

        // 1. Roster Tab
        _tabPanels[(int)TabCategory.Roster] = BuildRosterPanel();
        
        // 2. Dossier Tab
        _statsView = new CharacterStatsView();
        _tabPanels[(int)TabCategory.Dossier] = _statsView;

        // 3. Create Tab
        _tabPanels[(int)TabCategory.Create] = BuildCreatePanel();

        // Panels are added once and then only have Visible toggled, so each tab keeps its widget
        // state, such as a half-filled creation form, across tab changes.
        foreach (var tabPanel in _tabPanels)
        {
            tabPanel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            tabPanel.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
            panel.AddChild(tabPanel);
            tabPanel.Visible = false;
        }

        // Refresh runs after the tab is shown. It may auto-select the first character, so the card
        // and dossier are filled from the settled selection.
        SwitchTab(TabCategory.Roster);
        Refresh();
    }

    private VBoxContainer BuildRosterPanel()
    {
        var roster = new VBoxContainer();
        roster.AddThemeConstantOverride("separation", 10);

        _list = new ItemList
        {
            CustomMinimumSize = new Vector2(0, 160),
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            SelectMode = ItemList.SelectModeEnum.Single,
        };
        _list.AddThemeStyleboxOverride("panel", UiKit.GlassPill(0.32f, 4));
        _list.AddThemeColorOverride("font_color", UiKit.Ink);
        _list.AddThemeColorOverride("font_selected_color", UiKit.Gold);
        _list.AddThemeColorOverride("font_hovered_color", UiKit.GoldHover);
        _list.ItemSelected += OnSelected;
        // Activating a row leaves the screen only when the store holds a selection.
        _list.ItemActivated += _ => { if (CharacterStore.Selected != null) OnBack(); };
        roster.AddChild(_list);

        _status = UiKit.Text(string.Empty, UiKit.Dim, 12);
        roster.AddChild(_status);
        roster.AddChild(UiKit.Gap(6));

        // SELECTED OPERATIVE PROFILE CARD
        _selName = UiKit.Text("—", UiKit.Gold, 14);
        roster.AddChild(UiKit.GlassRow("Selected Operative", _selName, 180));

        _selBody = UiKit.Text("—", UiKit.Ink, 14);
        roster.AddChild(UiKit.GlassRow("Physical Form", _selBody, 180));

        _selEyes = new ColorRect
        {
            CustomMinimumSize = new Vector2(18, 18),
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        // Eye colour swatch beside a plain-text description of the hair.
        var appearance = new HBoxContainer();
        appearance.AddThemeConstantOverride("separation", 8);
        appearance.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        appearance.AddChild(_selEyes);
        _selHair = UiKit.Text("—", UiKit.Ink, 13);
        _selHair.AutowrapMode = TextServer.AutowrapMode.Off;
        _selHair.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _selHair.VerticalAlignment = VerticalAlignment.Center;
        appearance.AddChild(_selHair);
        roster.AddChild(UiKit.GlassRow("Eyes & Hair", appearance, 180));

        // Placeholder text; UpdateSelectedCard overwrites it during the first Refresh.
        _selStatus = UiKit.Text("ACTIVE READY // CAMPSITE RESTING", new Color(0.45f, 0.9f, 0.55f), 13);
        roster.AddChild(UiKit.GlassRow("Neural Status", _selStatus, 180));

        roster.AddChild(UiKit.Gap(4));
        var hint = UiKit.Text("The active survivor stands relaxed beside the campfire and represents you across all expedition realms.", UiKit.Dim, 12);
        roster.AddChild(hint);

        roster.AddChild(UiKit.Gap(6));
        var actionRow = new HBoxContainer();
        actionRow.AddThemeConstantOverride("separation", 12);
        actionRow.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;

        // Delete only opens a confirmation overlay; the store is changed in the dialog's confirm
        // callback.
        _deleteBtn = UiKit.Action("Delete", PromptDeleteSelected);
        _deleteBtn.CustomMinimumSize = new Vector2(110, 44);
        actionRow.AddChild(_deleteBtn);

        var viewDossierBtn = UiKit.Action("View Dossier", () => SwitchTab(TabCategory.Dossier));
        viewDossierBtn.CustomMinimumSize = new Vector2(130, 44);
        actionRow.AddChild(viewDossierBtn);

        // Selection is already written to the store by OnSelected or Refresh, so proceeding only
        // needs to leave the screen.
        _selectBtn = UiKit.AmberAction("SELECT & PROCEED", OnBack);
        _selectBtn.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        actionRow.AddChild(_selectBtn);

        roster.AddChild(actionRow);
        return roster;
    }

    private HBoxContainer BuildCreatePanel()
    {
        var create = new HBoxContainer();
        create.AddThemeConstantOverride("separation", 16);

        // Left: Fields
        var fields = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        fields.AddThemeConstantOverride("separation", 10);
        create.AddChild(fields);

        _portrait = new CharacterPortrait { SizeFlagsVertical = Control.SizeFlags.ShrinkBegin }; // Prevents vertical squash
        var portraitPane = new PanelContainer { SizeFlagsVertical = Control.SizeFlags.ShrinkBegin };
        portraitPane.AddThemeStyleboxOverride("panel", UiKit.GlassPill(0.25f, 6));
        portraitPane.AddChild(_portrait);

        // Right: Portrait Preview (Glassmorphism panel) and actions
        var portraitBox = new VBoxContainer { SizeFlagsVertical = Control.SizeFlags.ShrinkBegin };
        portraitBox.AddThemeConstantOverride("separation", 12);
        portraitBox.AddChild(portraitPane);

        // Both this button and pressing Enter in the name field run CreateCharacter.
        portraitBox.AddChild(UiKit.AmberAction("AWAKEN NEW SURVIVOR", CreateCharacter));
        portraitBox.AddChild(UiKit.Action("Cancel", () => SwitchTab(TabCategory.Roster)));

        create.AddChild(portraitBox);

        // Prefilled with the saved player name, which CreateCharacter overwrites on every
        // creation.
        _newName = UiKit.Field("Survivor Name", GameSettings.PlayerName, 24);
        _newName.TextSubmitted += _ => CreateCharacter();
        fields.AddChild(UiKit.GlassRow("Operative Name", _newName, 180));

        _newBody = UiKit.Options(BodyOptions, 0);
        // The body handler refers to _newHair and _newBrows, which are assigned further down this
        // method. This works because the handler runs on a later selection, not while the panel is
        // being built.
        _newBody.ItemSelected += index =>
        {
            // The option index maps directly to a BodyType value: index 1 becomes (BodyType)1,
            // matching the order of BodyOptions.
            var body = (BodyType)(int)index;
            // Hairstyle and brows follow the new body's defaults until the player picks them.
            if (!_hairChosen) _newHair.Select(HairStyles.IndexOf(HairStyles.Styles, HairStyles.DefaultStyle(body)));
            if (!_browsChosen) _newBrows.Select(HairStyles.IndexOf(HairStyles.Brows, HairStyles.DefaultBrows(body)));
            // The portrait's body is updated before the appearance is reapplied, so the redraw
            // uses the new body.
            _portrait.SetBody(body);
            UpdatePortrait();
        };
        fields.AddChild(UiKit.GlassRow("Physical Form", _newBody, 180));

        _newEyes = new ColourSwatchPicker(Eyes.Presets, "Iris", Eyes.Default);
        _newEyes.Changed += _ => UpdatePortrait();
        fields.AddChild(UiKit.GlassRow("Eye Colour", _newEyes, 180));

        // The initial hair index uses the Male default because _newBody starts at option 0.
        _newHair = UiKit.Options(System.Array.ConvertAll(HairStyles.Styles, style => style.Name), HairStyles.IndexOf(HairStyles.Styles, HairStyles.DefaultStyle(BodyType.Male)));
        // A manual pick sets the flag, so from then on body changes leave the hairstyle alone.
        _newHair.ItemSelected += _ => { _hairChosen = true; UpdatePortrait(); };
        fields.AddChild(UiKit.GlassRow("Hair Style", _newHair, 180));

        // Facial hair has no body-based default and starts at the first entry.
        _newBeard = UiKit.Options(System.Array.ConvertAll(HairStyles.Beards, beard => beard.Name), 0);
        _newBeard.ItemSelected += _ => UpdatePortrait();
        fields.AddChild(UiKit.GlassRow("Facial Hair", _newBeard, 180));

        _newBrows = UiKit.Options(System.Array.ConvertAll(HairStyles.Brows, brows => brows.Name), HairStyles.IndexOf(HairStyles.Brows, HairStyles.DefaultBrows(BodyType.Male)));
        // Same rule as hair: once the player picks brows, body changes stop resetting them.
        _newBrows.ItemSelected += _ => { _browsChosen = true; UpdatePortrait(); };
        fields.AddChild(UiKit.GlassRow("Eyebrows", _newBrows, 180));

        _newHairColour = new ColourSwatchPicker(HairStyles.Colours, "Hair", HairStyles.DefaultColour);
        _newHairColour.Changed += _ => UpdatePortrait();
        fields.AddChild(UiKit.GlassRow("Hair Colour", _newHairColour, 180));

        // Preview defaults to Male looks initially
        _portrait.SetBody(BodyType.Male);
        // This is the first point at which all six widgets UpdatePortrait checks have been
        // assigned, so the preview is actually drawn here.
        UpdatePortrait();

        fields.AddChild(UiKit.Gap(6));
        var createHint = UiKit.Text("Upon awakening, the new operative will be synchronized with the campsite campfire and made active immediately. Drag the portrait to turn the head.", UiKit.Dim, 12);
        createHint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        fields.AddChild(createHint);

        return create;
    }

    /// <summary>
    /// OptionButton.Selected is -1 when nothing is chosen. Math.Max clamps that to 0, so an empty
    /// choice falls back to the first style, beard or brows entry instead of indexing out of range.
    /// The assembled look then goes through Sanitised before use.
    /// </summary>
    private Appearance ChosenLook() => new()
    {
        Eyes = _newEyes.Colour,
        Hair = HairStyles.Styles[Math.Max(0, _newHair.Selected)].Key,
        HairColour = _newHairColour.Colour,
        Beard = HairStyles.Beards[Math.Max(0, _newBeard.Selected)].Key,
        Brows = HairStyles.Brows[Math.Max(0, _newBrows.Selected)].Key,
    }.Sanitised();

    private void UpdatePortrait()
    {
        // Returns early until every form widget and the portrait exist, because ChosenLook reads
        // all of them and the create panel wires change handlers one widget at a time.
        if (_portrait == null || _newEyes == null || _newHair == null || _newBeard == null || _newBrows == null || _newHairColour == null) return;
        _portrait.SetAppearance(ChosenLook());
    }

    private void SwitchTab(TabCategory target)
    {
        // Close frees the dialog without invoking its cancel callback, so the field is cleared
        // here explicitly.
        _activeConfirmDialog?.Close();
        _activeConfirmDialog = null;

        _activeTab = target;
        for (var i = 0; i < _tabPanels.Length; i++)
        {
            var isActive = i == (int)target;
            _tabPanels[i].Visible = isActive;
            // The null-conditional skips any button slot that was never filled.
            _tabButtons[i]?.SetActive(isActive, animate: true);
        }

        switch (target)
        {
            case TabCategory.Roster:
                _categoryTitle.Text = "ACTIVE ROSTER ARCHIVE";
                _categoryDescription.Text = "Inspect biometrics, active assignments, and switch operative profile.";
                break;
            case TabCategory.Dossier:
                _categoryTitle.Text = "OPERATIVE SERVICE DOSSIER";
                _categoryDescription.Text = "Inspect lifetime biometric telemetry, vehicle usage, traversal logs, and combat history.";
                // The stats view is redrawn from the current selection every time this tab is
                // entered.
                UpdateDossier();
                break;
            case TabCategory.Create:
                _categoryTitle.Text = "AWAKEN NEW OPERATIVE";
                _categoryDescription.Text = "Materialize a new survivor into the protocol memory pool.";
                break;
        }
    }

    /// <summary>
    /// Rebuilds the list from the store, keeping the current selection by Id and falling back to
    /// the first character when no row matches.
    /// </summary>
    private void Refresh()
    {
        _list.Clear();
        var selectedId = CharacterStore.Selected?.Id ?? string.Empty;
        // Stays -1 unless some stored character carries the selected Id.
        var selectedIndex = -1;
        for (var i = 0; i < CharacterStore.All.Count; i++)
        {
            var character = CharacterStore.All[i];
            _list.AddItem($"{character.Name}   [{character.Body}]");
            if (character.Id == selectedId) selectedIndex = i;
        }
        // When no row matched, the first character is both highlighted and written to the store.
        // Godot's ItemList.Select does not emit ItemSelected, so OnSelected won't run for it. For
        // example, with three characters and no match, row 0 becomes the selection shown in the
        // card and the dossier.
        if (selectedIndex >= 0) _list.Select(selectedIndex);
        else if (CharacterStore.All.Count > 0)
        {
            _list.Select(0);
            CharacterStore.Select(CharacterStore.All[0]);
        }

        // Card and dossier are refreshed only after the store selection has settled above.
        UpdateSelectedCard();
        UpdateDossier();

        _status.Text = CharacterStore.All.Count == 0
            ? "No operatives registered — awaken one to begin."
            : $"{CharacterStore.All.Count} operative(s) registered. The highlighted survivor stands at the campsite.";
        // The status colour switches to the error tone only when the roster is empty.
        _status.AddThemeColorOverride("font_color", CharacterStore.All.Count == 0 ? UiKit.Bad : UiKit.Dim);

        // Delete and proceed stay disabled whenever the store has no selection after the fallback
        // above.
        _deleteBtn.Disabled = CharacterStore.Selected == null;
        _selectBtn.Disabled = CharacterStore.Selected == null;
    }

    /// <summary>Renders the Player's Character Dossier based on the selected character's biometrics and stats.</summary>
    private void UpdateDossier()
    {
        var character = CharacterStore.Selected;
        if (character != null)
        {
            // Stats are looked up by both the player's id and the character's id.
            var stats = CharacterStatsStore.Get(
                playerId: CharacterStore.Player.Id,
                characterId: character.Id);
            _statsView.Display(character, stats);
        }
        else
        {
            // Passing nulls clears the view when no operative is selected.
            _statsView.Display(null, null);
        }
    }

    private void UpdateSelectedCard()
    {
        var character = CharacterStore.Selected;
        if (character != null)
        {
            _selName.Text = character.Name;
            _selBody.Text = character.Body.ToString();
            _selEyes.Color = character.Look.Eyes;
            _selEyes.TooltipText = Eyes.NameOf(character.Look.Eyes);
            // Parts with a zero-length beard or brows key are dropped before joining. For a look
            // with a brows key but no beard, the text is the style name, a comma, then the brows
            // name followed by " brows".
            _selHair.Text = string.Join(", ",
                new[]{HairStyles.StyleName(character.Look.Hair),
                    character.Look.Beard.Length > 0 ? HairStyles.BeardName(character.Look.Beard) : string.Empty,
                    character.Look.Brows.Length > 0 ? HairStyles.BrowsName(character.Look.Brows) + " brows" : string.Empty}
                    .Where(part => part.Length > 0));
            _selStatus.Text = "SYNCHRONIZED // STANDING AT CAMPFIRE";
        }
        else
        {
            _selName.Text = "—";
            _selBody.Text = "—";
            // A fully transparent colour hides the swatch when nothing is selected.
            _selEyes.Color = new Color(0, 0, 0, 0);
            _selHair.Text = "—";
            _selStatus.Text = "NO OPERATIVE SELECTED";
        }
    }

    private void OnSelected(long index)
    {
        // The signal index is checked against the store's count before it is used to index All.
        if (index < 0 || index >= CharacterStore.All.Count) return;
        CharacterStore.Select(CharacterStore.All[(int)index]);
        UpdateSelectedCard();
        UpdateDossier();

        // A valid row implies a selection, so the buttons are enabled directly without a full
        // Refresh, which would rebuild the list.
        _deleteBtn.Disabled = false;
        _selectBtn.Disabled = false;
    }

    /// <summary>Creates an operative, makes it the active one, and returns to the roster.</summary>
    private void CreateCharacter()
    {
        // The sanitised name is used both for the profile and for the saved PlayerName, so the
        // next form is prefilled with exactly what was stored.
        var name = CharacterProfile.SanitiseName(_newName.Text);
        // The body comes from casting the option index, which relies on BodyOptions matching the
        // BodyType order.
        var profile = CharacterStore.Create(name, (BodyType)_newBody.Selected, ChosenLook());
        CharacterStore.Select(profile);
        GameSettings.PlayerName = name;
        GameSettings.Save();
        // The name field is cleared; appearance choices keep their current values for the next
        // creation.
        _newName.Text = string.Empty;
        // Refresh runs after the tab switch so the new profile is found by its Id and highlighted.
        SwitchTab(TabCategory.Roster);
        Refresh();
    }

    /// <summary>Overlays a dialog requiring explicit confirmation before deleting.</summary>
    private void PromptDeleteSelected()
    {
        // The profile is captured when the dialog opens, and confirm deletes by that captured Id.
        var sel = CharacterStore.Selected;
        // A second prompt is ignored while a dialog is already open.
        if (sel == null || _activeConfirmDialog != null) return;

        _activeConfirmDialog = new DeleteConfirmationDialog(sel,
            onConfirm: () =>
            {
                // The dialog has already started closing itself in Confirm; this only releases the
                // screen's reference.
                _activeConfirmDialog = null;
                CharacterStore.Delete(sel.Id);
                Refresh();
            },
            onCancel: () =>
            {
                _activeConfirmDialog = null;
            });
        // The dialog is added as a child of the screen so it overlays the whole screen.
        AddChild(_activeConfirmDialog);
    }

    /// <summary>
    /// An overlay prompt confirming the deletion of an operative, styled with the glass aesthetic.
    /// </summary>
    private sealed partial class DeleteConfirmationDialog : Control
    {
        private readonly CharacterProfile _profile;
        private readonly Action _onConfirm;
        private readonly Action _onCancel;

        /// <summary>
        /// The constructor only stores the arguments. The visuals are built in _Ready, once the
        /// node enters the tree.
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
            MouseFilter = MouseFilterEnum.Stop; // Block background clicks

            // 1. Dimmer
            var dimmer = UiKit.Fill(new ColorRect
            {
                Color = new Color(0.04f, 0.05f, 0.07f, 0.72f)
            });
            // Clicks on the dimmed area outside the panel reach this handler and cancel the
            // dialog.
            dimmer.MouseFilter = MouseFilterEnum.Stop;
            dimmer.GuiInput += @event =>
            {
                if (@event is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
                {
                    Cancel();
                }
            };
            AddChild(dimmer);

            // 2. Center wrapper
            var center = UiKit.Fill(new CenterContainer());
            // With Ignore, the full-screen centring wrapper lets clicks on its empty area fall
            // through to the dimmer beneath.
            center.MouseFilter = MouseFilterEnum.Ignore;
            AddChild(center);

            var panel = new PanelContainer
            {
                CustomMinimumSize = new Vector2(460, 0),
            };
            panel.AddThemeStyleboxOverride("panel", UiKit.FrostedPanel(0.55f, 8));
            center.AddChild(UiKit.Glass(panel, 3.5f));

            var margin = new MarginContainer();
            margin.AddThemeConstantOverride("margin_left", 24);
            margin.AddThemeConstantOverride("margin_right", 24);
            margin.AddThemeConstantOverride("margin_top", 20);
            margin.AddThemeConstantOverride("margin_bottom", 20);
            panel.AddChild(margin);

            var stack = new VBoxContainer();
            stack.AddThemeConstantOverride("separation", 12);
            margin.AddChild(stack);

            // Title & tagline
            stack.AddChild(UiKit.ScreenTitle("DELETE OPERATIVE", size: 20, accent: UiKit.Bad));
            stack.AddChild(UiKit.Tagline("CONFIRM BIOMETRIC DOSSIER PURGE"));

            // Divider
            stack.AddChild(new ColorRect
            {
                CustomMinimumSize = new Vector2(0, 1),
                Color = new Color(UiKit.Bad.R, UiKit.Bad.G, UiKit.Bad.B, 0.35f),
            });

            stack.AddChild(UiKit.Gap(4));

            // Warning text
            var message = UiKit.Text($"Are you sure you want to permanently delete operative '{_profile.Name}' ({_profile.Body})?\n\nThis record and all associated biometric data will be permanently purged.",
                UiKit.Ink, 14);
            message.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            stack.AddChild(message);

            stack.AddChild(UiKit.Gap(8));

            // Buttons
            var buttonRow = new HBoxContainer();
            buttonRow.AddThemeConstantOverride("separation", 12);

            var cancelBtn = UiKit.Action("CANCEL", Cancel);
            cancelBtn.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            buttonRow.AddChild(cancelBtn);

            var deleteBtn = UiKit.DangerAction("DELETE", Confirm);
            deleteBtn.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            buttonRow.AddChild(deleteBtn);

            stack.AddChild(buttonRow);

            // Focus config
            cancelBtn.FocusNext = cancelBtn.GetPathTo(deleteBtn);
            cancelBtn.FocusPrevious = cancelBtn.GetPathTo(deleteBtn);
            deleteBtn.FocusNext = deleteBtn.GetPathTo(cancelBtn);
            deleteBtn.FocusPrevious = deleteBtn.GetPathTo(cancelBtn);
            cancelBtn.GrabFocus(); // Focus cancel by default for safety
        }

        public override void _Input(InputEvent @event)
        {
            // Echo repeats are skipped, so holding Escape cancels once.
            if (@event is InputEventKey k && k.Pressed && !k.Echo && (long)k.Keycode == (long)Key.Escape)
            {
                Cancel();
                // The Escape press is marked handled so no later input handler in the viewport
                // also reacts to it.
                GetViewport().SetInputAsHandled();
            }
        }

        public void Close()
        {
            // Input processing stops at once, because QueueFree only frees the node at the end of
            // the frame. This prevents a second Escape in the same frame from cancelling twice.
            SetProcessInput(false);
            QueueFree();
        }

        /// <summary>
        /// Close runs before the callback, so the dialog is already leaving when the screen clears
        /// its reference. SwitchTab calls Close alone, which is why it clears the field itself.
        /// </summary>
        private void Cancel()
        {
            Close();
            _onCancel();
        }

        /// <summary>
        /// Confirm follows the same order as Cancel: close first, then run the deletion callback,
        /// which refreshes the roster.
        /// </summary>
        private void Confirm()
        {
            Close();
            _onConfirm();
        }
    }
}
