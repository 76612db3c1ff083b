using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.App;
using Zalteno.Core.Client.Stats;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Net;
using Zalteno.Core.Stats;

namespace Zalteno.Core.Client.Menus;

/// <summary>
/// The operative roster: category navigation on the left, the content area on the right.
/// Uses no ScrollContainers, so everything on the screen stays in place.
///
/// Official survivors are account characters: created here against their account, kept on the
/// account (shown with the shield in the roster), and deletable from any computer.
/// </summary>
public sealed partial class CharacterScreen : MenuScreen
{
	private readonly Control[] _tabPanels = new Control[3];
	private readonly MenuActionButton[] _tabButtons = new MenuActionButton[3];
	private enum TabCategory { Roster, Dossier, Create }
	private TabCategory _activeTab;
	private CharacterStatsView _statsView = null!;
	private Label _categoryTitle = null!;
	private Label _categoryDescription = null!;

	private ItemList _list = null!;
	private Label _status = null!;
	private Label _selName = null!;
	private Label _selBody = null!;
	private Label _selStatus = null!;
	private Label _selOnline = null!;
	private string _onlineFor = string.Empty; // which character/sign-in the online row is showing
	private Control _selOnlineRow = null!;
	private Button _deleteBtn = null!;
	private Button _selectBtn = null!;
	private DeleteConfirmationDialog? _activeConfirmDialog;
	private LineEdit _newName = null!;
	private OptionButton _newKind = null!;
	private static readonly string[] KindOptions =
	[
		"Local — kept on this computer",
		$"Official — on your account, official servers only",
	];
	private Label _createStatus = null!;
	private Button _createBtn = null!;
	private bool _busy;              // an account round trip is in flight
	private const string OfficialBadge = "🛡️";

	/// <summary>
	/// Opens the screen on the create-survivor form with the OFFICIAL kind preselected.
	/// </summary>
	public bool AwakenOfficial { get; init; }

	/// <summary>
	/// Selecting a survivor normally returns via OnBack. Awakening a NEW official one is
	/// the exception: it is handed over through here instead.
	/// </summary>
	public Action<CharacterProfile>? OnOfficialCreated { get; init; }
	private OptionButton _newBody = null!;
	private ColourSwatchPicker _newEyes = null!;
	private OptionButton _newHair = null!;
	private OptionButton _newBeard = null!;
	private OptionButton _newBrows = null!;
	private ColourSwatchPicker _newHairColour = null!;
	private static readonly string[] BodyOptions = ["Male", "Female"];
	private CharacterPortrait _portrait = null!;
	private ColorRect _selEyes = null!;
	private Label _selHair = null!;
	private bool _hairChosen;  // don't clobber a hand-pick when the body flips later
	private bool _browsChosen; // ditto for the eyebrow colour

	public required Action OnBack { get; init; }

	protected override float BackdropAlpha => 0f;

	protected override void BuildScreen()
	{
		VBoxContainer nav = BuildRail("SURVIVORS", "BIOMETRIC DOSSIER // EXPEDITION ROSTER", 38);

		_tabButtons[(int)TabCategory.Roster] = new MenuActionButton("ACTIVE ROSTER", "Inspect and select active survivor", () => SwitchTab(TabCategory.Roster));
		nav.AddChild(_tabButtons[(int)TabCategory.Roster]);

		_tabButtons[(int)TabCategory.Dossier] = new MenuActionButton("SERVICE DOSSIER", "Inspect lifetime travel, vehicles & combat telemetry", () => SwitchTab(TabCategory.Dossier));
		nav.AddChild(_tabButtons[(int)TabCategory.Dossier]);

		_tabButtons[(int)TabCategory.Create] = new MenuActionButton("AWAKEN SURVIVOR", "Create a new operative profile", () => SwitchTab(TabCategory.Create));
		nav.AddChild(_tabButtons[(int)TabCategory.Create]);

		Control navSpacer = new() { SizeFlagsVertical = SizeFlags.ExpandFill };
		nav.AddChild(navSpacer);

		VBoxContainer footer = new();
		footer.AddThemeConstantOverride("separation", 8);
		nav.AddChild(footer);
		Button backBtn = UiKit.Action("Back", OnBack);
		footer.AddChild(backBtn);
		// The gamepad back action presses the real button, so it takes the same path as a click.
		PadBack = () => backBtn.EmitSignal(BaseButton.SignalName.Pressed);

		// Content Area
		MarginContainer content = BuildContentPanel(out _categoryTitle, out _categoryDescription);

		// Indices follow TabCategory's order, which SwitchTab uses to pick the visible panel.
		_tabPanels[0] = BuildRosterPanel();
		_statsView = new CharacterStatsView();
		_tabPanels[1] = _statsView;
		_tabPanels[2] = BuildCreatePanel();

		foreach (Control panel in _tabPanels)
		{
			panel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
			panel.SizeFlagsVertical = SizeFlags.ExpandFill;
			content.AddChild(panel);
			// All panels start hidden; SwitchTab then shows exactly one.
			panel.Visible = false;
		}

		SwitchTab(TabCategory.Roster);
		Refresh();

		if (AwakenOfficial)
		{
			// Preselect the official kind and open the Create tab.
			_newKind.Select(1);
			UpdateKindNote();
			SwitchTab(TabCategory.Create);
		}
		AccountCharacters.Synced += OnAccountChanged;
		PlayerLogin.Changed += OnAccountChanged;
		// The result is discarded on purpose: the Synced event above brings the screen up to date
		// when the sync finishes.
		_ = AccountCharacters.SyncAsync(); // signed in → pick up a survivor made on another computer
	}

	/// A Godot Control subscribes to hub events only as long as it is in a tree: both statics
	/// outlive every screen of every visit, and a sync that lands while the player is on
	/// another screen must not call into a freed one.
	public override void _ExitTree()
	{
		AccountCharacters.Synced -= OnAccountChanged;
		PlayerLogin.Changed -= OnAccountChanged;
		base._ExitTree();
	}

	private void OnAccountChanged()
	{
		// The event can fire after the node has been freed or taken out of the tree. Deferring
		// runs Refresh at idle time rather than inside whoever raised the event.
		if (GodotObject.IsInstanceValid(this) && IsInsideTree())
			Callable.From(Refresh).CallDeferred();
	}

	private VBoxContainer BuildRosterPanel()
	{
		// No ScrollContainer! Everything must always remain visible on any resolution.
		VBoxContainer panel = new();
		panel.AddThemeConstantOverride("separation", 10);

		// Roster list filling the upper vertical space
		_list = new ItemList { CustomMinimumSize = new Vector2(0, 160), SizeFlagsVertical = SizeFlags.ExpandFill, SelectMode = ItemList.SelectModeEnum.Single };
		_list.AddThemeStyleboxOverride("panel", UiKit.GlassPill(0.32f, 4));
		_list.AddThemeColorOverride("font_color", UiKit.Ink);
		_list.AddThemeColorOverride("font_selected_color", UiKit.Gold);
		_list.AddThemeColorOverride("font_hovered_color", UiKit.GoldHover);
		_list.ItemSelected += OnSelected;
		// Activating a row only proceeds once the store holds a selection.
		_list.ItemActivated += _ => { if (CharacterStore.Selected != null) OnBack(); };
		panel.AddChild(_list);

		_status = UiKit.Text(string.Empty, UiKit.Dim, 12);
		panel.AddChild(_status);

		panel.AddChild(UiKit.Gap(6));

		// Selected Character Card Panel
		_selName = UiKit.Text("—", UiKit.Gold, 14);
		panel.AddChild(UiKit.GlassRow("Selected Operative", _selName));
		_selBody = UiKit.Text("—", UiKit.Ink, 14);
		panel.AddChild(UiKit.GlassRow("Physical Form", _selBody));

		// The eye colour as a swatch, with the hair described beside it.
		_selEyes = new ColorRect
		{
			CustomMinimumSize = new Vector2(18, 18),
			SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
			SizeFlagsVertical = SizeFlags.ShrinkCenter,
		};
		HBoxContainer hairAndFeatures = new();
		hairAndFeatures.AddThemeConstantOverride("separation", 8);
		hairAndFeatures.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		hairAndFeatures.AddChild(_selEyes);
		_selHair = UiKit.Text("—", UiKit.Ink, 13);
		// One line, since this label shares its row with the eye swatch to its left.
		_selHair.AutowrapMode = TextServer.AutowrapMode.Off;
		_selHair.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		_selHair.VerticalAlignment = VerticalAlignment.Center;
		hairAndFeatures.AddChild(_selHair);
		panel.AddChild(UiKit.GlassRow("Eyes & Hair", hairAndFeatures));

		_selStatus = UiKit.Text("ACTIVE READY // CAMPSITE RESTING", new Color(0.45f, 0.9f, 0.55f, 1f), 13);
		panel.AddChild(UiKit.GlassRow("Neural Status", _selStatus));

		_selOnline = UiKit.Text("—", UiKit.Ink, 13);
		_selOnline.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		_selOnline.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		_selOnlineRow = UiKit.GlassRow("Official Servers", _selOnline);
		panel.AddChild(_selOnlineRow);

		panel.AddChild(UiKit.Gap(4));
		Label desc = UiKit.Text("The active survivor stands relaxed beside the campfire and represents you across all expedition realms.", UiKit.Dim, 12);
		panel.AddChild(desc);

		panel.AddChild(UiKit.Gap(6));

		// Button bar
		HBoxContainer cardBtnBar = new();
		cardBtnBar.AddThemeConstantOverride("separation", 12);
		cardBtnBar.SizeFlagsHorizontal = SizeFlags.ExpandFill;

		_deleteBtn = UiKit.Action("Delete", PromptDeleteSelected);
		_deleteBtn.CustomMinimumSize = new Vector2(110, 44);
		cardBtnBar.AddChild(_deleteBtn);

		Button viewDossierBtn = UiKit.Action("View Dossier", () => SwitchTab(TabCategory.Dossier));
		viewDossierBtn.CustomMinimumSize = new Vector2(130, 44);
		cardBtnBar.AddChild(viewDossierBtn);

		_selectBtn = UiKit.AmberAction("SELECT & PROCEED", OnBack);
		_selectBtn.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		cardBtnBar.AddChild(_selectBtn);

		panel.AddChild(cardBtnBar);

		return panel;
	}

	private HBoxContainer BuildCreatePanel()
	{
		HBoxContainer row = new();
		row.AddThemeConstantOverride("separation", 16);

		VBoxContainer leftCol = new();
		leftCol.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		VBoxContainer leftColumn = leftCol;
		leftColumn.AddThemeConstantOverride("separation", 10);
		row.AddChild(leftColumn);

		// Body+head model of the survivor being created
		_portrait = new CharacterPortrait
		{
			SizeFlagsVertical = SizeFlags.ShrinkBegin,
		};

		PanelContainer portraitBox = new() { SizeFlagsVertical = SizeFlags.ShrinkBegin };
		portraitBox.AddThemeStyleboxOverride("panel", UiKit.GlassPill(0.25f, 6));
		portraitBox.AddChild(_portrait);

		VBoxContainer actionBox = new();
		actionBox.SizeFlagsVertical = SizeFlags.ShrinkBegin;
		actionBox.AddThemeConstantOverride("separation", 12);
		actionBox.AddChild(portraitBox);
		_createBtn = UiKit.AmberAction("AWAKEN NEW SURVIVOR", CreateCharacter);
		actionBox.AddChild(_createBtn);
		actionBox.AddChild(UiKit.Action("Cancel", () => SwitchTab(TabCategory.Roster)));

		_createStatus = UiKit.Text(string.Empty, UiKit.Dim, 12);
		_createStatus.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		_createStatus.CustomMinimumSize = new Vector2(220, 0);
		actionBox.AddChild(_createStatus);

		row.AddChild(actionBox);

		// The form
		_newName = UiKit.Field("Survivor Name", GameSettings.PlayerName);
		_newName.TextChanged += text =>
		{
			string filtered = CharacterProfile.FilterNameInput(text);
			if (filtered != text)
			{
				// Setting Text moves the caret, so its column is read first and clamped to the
				// shorter filtered text. For example, caret 6 with one character filtered out of a
				// six-character entry becomes 5.
				int caret = Math.Min(_newName.CaretColumn, filtered.Length);
				_newName.Text = filtered;
				_newName.CaretColumn = caret;
			}
		};
		_newName.TextSubmitted += _ => CreateCharacter();
		leftColumn.AddChild(UiKit.GlassRow("Operative Name", _newName));

		_newKind = UiKit.Options(KindOptions);
		_newKind.ItemSelected += _ => UpdateKindNote();
		leftColumn.AddChild(UiKit.GlassRow("Survivor Kind", _newKind));

		_newBody = UiKit.Options(BodyOptions);
		// A body change moves the hair and brows to that body's defaults unless the player picked them.
		_newBody.ItemSelected += idx =>
		{
			// The option index is cast straight to BodyType, so BodyOptions must list the bodies
			// in the enum's order. The same holds where _newBody.Selected is cast at create time.
			BodyType body = (BodyType)(int)idx;
			if (!_hairChosen)     _newHair.Select(HairStyles.IndexOf(HairStyles.Styles, HairStyles.DefaultStyle(body)));
			if (!_browsChosen)    _newBrows.Select(HairStyles.IndexOf(HairStyles.Brows, HairStyles.DefaultBrows(body)));
			_portrait.SetBody(body);
			UpdatePortrait();
		};
		leftColumn.AddChild(UiKit.GlassRow("Physical Form", _newBody));

		_newEyes = new ColourSwatchPicker(Eyes.Presets, "Iris", Eyes.Default);
		_newEyes.Changed += _ => UpdatePortrait();
		leftColumn.AddChild(UiKit.GlassRow("Eye Colour", _newEyes));

		// The initial defaults use Male because BodyOptions starts on index 0. The body handler
		// only runs on a later change.
		_newHair = UiKit.Options(Array.ConvertAll(HairStyles.Styles, style => style.Item2), HairStyles.IndexOf(HairStyles.Styles, HairStyles.DefaultStyle(BodyType.Male)));
		_newHair.ItemSelected += _ => { _hairChosen = true; UpdatePortrait(); };
		leftColumn.AddChild(UiKit.GlassRow("Hair Style", _newHair));
		_newBeard = UiKit.Options(Array.ConvertAll(HairStyles.Beards, beard => beard.Item2), 0);
		_newBeard.ItemSelected += _ => UpdatePortrait();
		leftColumn.AddChild(UiKit.GlassRow("Facial Hair", _newBeard));
		_newBrows = UiKit.Options(Array.ConvertAll(HairStyles.Brows, brows => brows.Item2), HairStyles.IndexOf(HairStyles.Brows, HairStyles.DefaultBrows(BodyType.Male)));
		_newBrows.ItemSelected += _ => { _browsChosen = true; UpdatePortrait(); };
		leftColumn.AddChild(UiKit.GlassRow("Eyebrows", _newBrows));
		_newHairColour = new ColourSwatchPicker(HairStyles.Colours, "Hair", HairStyles.DefaultColour);
		_newHairColour.Changed += _ => UpdatePortrait();
		leftColumn.AddChild(UiKit.GlassRow("Hair Colour", _newHairColour));
		// Nothing raises ItemSelected while the form is built, so the portrait's body and look are
		// set here once every picker exists.
		_portrait.SetBody(BodyType.Male);
		UpdatePortrait();

		leftColumn.AddChild(UiKit.Gap(6));
		Label note = UiKit.Text("Upon awakening, the new operative will be synchronized with the campsite campfire and made active immediately. Drag the portrait to turn the head.", UiKit.Dim, 12);
		note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		leftColumn.AddChild(note);

		return row;
	}

	/// The look the new-survivor form describes — what gets awakened, and what the
	/// portrait shows.
	private Appearance ChosenLook() => new Appearance
	{
		Eyes = _newEyes.Colour,
		Hair = HairStyles.Styles[Math.Max(0, _newHair.Selected)].Item1,
		HairColour = _newHairColour.Colour,
		Beard = HairStyles.Beards[Math.Max(0, _newBeard.Selected)].Item1,
		Brows = HairStyles.Brows[Math.Max(0, _newBrows.Selected)].Item1,
	}.Sanitised();

	/// Pushes the form's current look into the portrait.
	private void UpdatePortrait()
	{
		// The pickers are built one by one; until all of them exist there is no look to show.
		if (_portrait == null || _newEyes == null || _newHair == null || _newBeard == null || _newBrows == null || _newHairColour == null) return;
		_portrait.SetAppearance(ChosenLook());
	}

	private void SwitchTab(TabCategory target)
	{
		// Close does not run either callback, so the reference is cleared by hand here too. A
		// dialog left open would otherwise outlive the tab it was opened from.
		_activeConfirmDialog?.Close();
		_activeConfirmDialog = null;

		_activeTab = target;
		for (int i = 0; i < _tabPanels.Length; i++)
		{
			bool active = i == (int)target;
			_tabPanels[i].Visible = active;
			_tabButtons[i]?.SetActive(active);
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
				// Stats are re-read whenever the dossier is shown, since the selection may have
				// changed on the roster.
				UpdateDossier();
				break;
			case TabCategory.Create:
				_categoryTitle.Text = "AWAKEN NEW OPERATIVE";
				_categoryDescription.Text = "Materialize a new survivor into the protocol memory pool.";
				break;
		}
	}

	private void Refresh()
	{
		_list.Clear();
		IReadOnlyList<CharacterProfile> all = CharacterStore.Listed;
		string selectedId = CharacterStore.Selected?.Id ?? string.Empty;
		int selectedRow = -1;
		for (int i = 0; i < all.Count; i++)
		{
			CharacterProfile p = all[i];
			// The signedIn argument is whether this survivor can be played on official servers
			// right now, not just whether anyone is signed in.
			_list.AddItem(RosterLine(p, CharacterStore.CanPlayOfficial(p)), selectable: true);
			if (p.Id == selectedId) selectedRow = i;
		}

		// If the stored selection is no longer listed, for example after a delete, the first row
		// is selected in the store as well. With an empty list nothing is selected and the store
		// is left alone.
		if (selectedRow >= 0) _list.Select(selectedRow);
		else if (all.Count > 0) { _list.Select(0); CharacterStore.Select(all[0]); }

		UpdateSelectedCard();
		UpdateDossier();
		_status.Text = all.Count == 0
			? "No operatives registered — awaken one to begin."
			: $"{all.Count} operative(s) registered. {OfficialBadge} marks an official survivor, kept on your account.";
		_status.AddThemeColorOverride("font_color", all.Count == 0 ? UiKit.Bad : UiKit.Dim);
		UpdateRosterButtons();
		UpdateKindNote();
	}

	/// A roster line. An official survivor you can't play on NOW (signed out) still
	/// shows — it never pretends the survivor is gone — but spells out why it can't be
	/// played on official servers until that's fixed.
	internal static string RosterLine(CharacterProfile profile, bool signedIn)
		=> $"{(profile.IsOfficial ? OfficialBadge + " " : string.Empty)}{profile.Name}   [{profile.Body}]"
			+ (profile.IsOfficial && !signedIn ? "   (sign in for official servers)" : "");

	private void UpdateRosterButtons()
	{
		CharacterProfile? sel = CharacterStore.Selected;
		_deleteBtn.Disabled = sel == null || _busy
			|| (sel.IsOfficial && !CharacterStore.CanPlayOfficial(sel)); // can't see it to delete it
		_selectBtn.Disabled = sel == null || _busy;
	}

	/// Blocks the form while an account round trip (create/delete official) is in flight,
	/// so a second submit can't race the first.
	private void SetBusy(bool busy, string message)
	{
		_busy = busy;
		_createBtn.Disabled = busy;
		if (busy)
		{
			_createStatus.Text = message;
			_createStatus.AddThemeColorOverride("font_color", UiKit.Dim);
		}
		UpdateRosterButtons();
	}

	/// Sets the creation form's note for the chosen kind — and greys the awaken button for
	/// official while signed out, with the note saying why.
	private void UpdateKindNote()
	{
		if (_createStatus == null || _busy) return; // mid-flight, the busy message is the truthful one
		// Index 1 is the official entry in KindOptions; CreateCharacter and the AwakenOfficial
		// path rely on the same index.
		bool official = _newKind.Selected == 1;
		_createStatus.Text = official
			? PlayerLogin.SignedIn
				? "Official: its progress on official servers is kept on your account. It plays at home too, where what it carries and learns stays on this computer."
				: "Sign in to your Zalteno account first (main menu → ACCOUNT): official survivors live on your account."
			: "Local: kept on this computer only (copy your save folder to move it). Plays in your own games and on unofficial servers, not on official ones.";
		_createStatus.AddThemeColorOverride("font_color", official && !PlayerLogin.SignedIn ? UiKit.Bad : UiKit.Dim);
		// CreateCharacter checks this Disabled flag, which also blocks the Enter key in the name
		// field.
		_createBtn.Disabled = official && !PlayerLogin.SignedIn;
	}

	private void UpdateDossier()
	{
		CharacterProfile? sel = CharacterStore.Selected;
		if (sel != null)
		{
			// Stats are looked up per player and per survivor, so the same survivor shows separate
			// stats for each player.
			CharacterStats stats = CharacterStatsStore.Get(CharacterStore.Player.Id, sel.Id);
			_statsView.Display(sel, stats);
		}
		else
		{
			_statsView.Display(null, null);
		}
	}

	private void UpdateSelectedCard()
	{
		CharacterProfile? sel = CharacterStore.Selected;
		if (sel != null)
		{
			_selName.Text = sel.Name;
			_selBody.Text = sel.Body.ToString();
			_selEyes.Color = sel.Look.Eyes;
			_selEyes.TooltipText = Eyes.NameOf(sel.Look.Eyes);
			_selHair.Text = string.Join(", ",
				new[]
				{
					HairStyles.StyleName(sel.Look.Hair),
					sel.Look.Beard.Length > 0 ? HairStyles.BeardName(sel.Look.Beard) : string.Empty,
					sel.Look.Brows.Length > 0 ? HairStyles.BrowsName(sel.Look.Brows) + " brows" : string.Empty,
				}.Where(part => part.Length > 0));
			_selStatus.Text = !sel.IsOfficial ? "LOCAL // KEPT ON THIS COMPUTER"
				: CharacterStore.CanPlayOfficial(sel) ? "OFFICIAL // ON YOUR ACCOUNT"
				: "OFFICIAL // SIGN IN FOR OFFICIAL SERVERS";
			ShowOnline(sel);
		}
		else
		{
			_selName.Text = "—";
			_selBody.Text = "—";
			// Fully transparent, so the swatch keeps its space in the row but shows nothing.
			_selEyes.Color = new Color(0f, 0f, 0f, 0f); // no swatch when nothing's selected
			_selHair.Text = "—";
			_selStatus.Text = "NO OPERATIVE SELECTED";
			ShowOnline(null);
		}
	}

	/// <summary>Shows what an official survivor has on your account, read from the
	/// account; the row is hidden for local survivors.</summary>
	private async void ShowOnline(CharacterProfile? sel)
	{
		_selOnlineRow.Visible = sel != null && sel.IsOfficial;
		// Clearing the key here means coming back to an official survivor after a local one always
		// reads the account again.
		if (sel == null || !sel.IsOfficial) { _onlineFor = string.Empty; return; }

		string key = sel.Id + "|" + PlayerLogin.Subject;
		// The key pairs the survivor with the signed-in subject, so signing in as someone else
		// re-reads the same survivor, while re-selecting the same survivor under the same sign-in
		// asks the account nothing.
		if (key == _onlineFor) return; // same answer already on screen
		_onlineFor = key;

		_selOnline.Text = CharacterStore.CanPlayOfficial(sel)
			? "Reading your account..."
			: "Sign in to see what it carries there.";
		_selOnline.AddThemeColorOverride("font_color", UiKit.Dim);
		// Signed out, there is no account to read, so the placeholder stays.
		if (!CharacterStore.CanPlayOfficial(sel)) return;

		(string line, string error) = await AccountCharacters.OnlineSummaryAsync(sel);

		// Answer landed after the selection moved or the screen closed — leave it be.
		if (!GodotObject.IsInstanceValid(this) || _onlineFor != key) return;
		// An empty summary line means the read failed and error says why.
		_selOnline.Text = line.Length > 0 ? line : "Could not read it: " + error;
		_selOnline.AddThemeColorOverride("font_color", line.Length > 0 ? UiKit.Ink : UiKit.Dim);
	}

	private void OnSelected(long index)
	{
		IReadOnlyList<CharacterProfile> all = CharacterStore.Listed;
		// The index comes from the list widget, so it is checked against the store's current list
		// before use.
		if (index >= 0 && index < all.Count)
		{
			CharacterStore.Select(all[(int)index]);
			UpdateSelectedCard();
			UpdateDossier();
			UpdateRosterButtons();
		}
	}

	private async void CreateCharacter()
	{
		if (_busy || _createBtn.Disabled) return; // also the Enter-in-name-field path
		string name = CharacterProfile.SanitiseName(_newName.Text);

		CharacterProfile? profile;
		if (_newKind.Selected == 1)
		{
			// Official survivors are account characters — the server mints the real id.
			SetBusy(true, "Awakening on your account...");
			(CharacterProfile? made, string error) =
				await AccountCharacters.CreateAsync(name, (BodyType)_newBody.Selected, ChosenLook());
			// The await can outlast the screen. Touching a freed node after it would fail, so
			// nothing below runs then.
			if (!GodotObject.IsInstanceValid(this)) return; // menu closed mid-round-trip
			// SetBusy(false) leaves the status text alone, so the error written next is what stays
			// on screen.
			SetBusy(false, string.Empty);
			if (made == null)
			{
				_createStatus.Text = error;
				_createStatus.AddThemeColorOverride("font_color", UiKit.Bad);
				return;
			}
			profile = made;
		}
		else
		{
			profile = CharacterStore.Create(name, (BodyType)_newBody.Selected, ChosenLook());
		}

		CharacterStore.Select(profile);
		// The sanitised name is saved so the next visit's name field starts with it.
		GameSettings.PlayerName = name;
		GameSettings.Save();

		// A new official survivor is handed to the caller instead of going back to the roster.
		if (profile.IsOfficial && OnOfficialCreated != null)
		{
			OnOfficialCreated(profile);
			return;
		}
		_newName.Text = string.Empty;
		SwitchTab(TabCategory.Roster);
		Refresh();
	}

	private void PromptDeleteSelected()
	{
		CharacterProfile? sel = CharacterStore.Selected;
		// Only one confirmation at a time: a second Delete press while one is open does nothing.
		if (sel == null || _activeConfirmDialog != null) return;

		_activeConfirmDialog = new DeleteConfirmationDialog(sel,
			async () =>
			{
				// The dialog has already queued itself for freeing by the time this runs, so the
				// reference is dropped first. Otherwise PromptDeleteSelected would refuse every
				// later prompt.
				_activeConfirmDialog = null;
				if (!sel.IsOfficial)
				{
					CharacterStore.Delete(sel.Id); // next in the cast takes over
					Refresh();
					return;
				}
				SetBusy(true, string.Empty);
				// The message goes into the roster status, because the empty busy message only
				// blanks the create form's note.
				_status.Text = "Deleting from your account...";
				string error = await AccountCharacters.DeleteAsync(sel);
				// The screen may have closed during the round trip.
				if (!GodotObject.IsInstanceValid(this)) return;
				SetBusy(false, string.Empty);
				// Refresh rewrites _status, so the failure text has to be written after it or it
				// would be lost.
				Refresh();
				if (error.Length > 0)
				{
					_status.Text = "Not deleted: " + error;
					_status.AddThemeColorOverride("font_color", UiKit.Bad);
				}
			},
			() =>
			{
				_activeConfirmDialog = null;
			});

		AddChild(_activeConfirmDialog);
	}

	private sealed partial class DeleteConfirmationDialog : Control
	{
		private readonly CharacterProfile _profile;
		private readonly Action _onConfirm;
		private readonly Action _onCancel;

		public DeleteConfirmationDialog(CharacterProfile profile, Action onConfirm, Action onCancel)
		{
			_profile = profile;
			_onConfirm = onConfirm;
			_onCancel = onCancel;
		}

		public override void _Ready()
		{
			this.Fill();
			// Stops clicks from reaching the screen underneath while the dialog is up.
			MouseFilter = MouseFilterEnum.Stop;

			ColorRect dimmer = UiKit.Fill(new ColorRect { Color = new Color(0.04f, 0.05f, 0.07f, 0.72f) });
			dimmer.MouseFilter = MouseFilterEnum.Stop;
			dimmer.GuiInput += @event =>
			{
				// A left press on the dim outside the card cancels; the card's own buttons
				// are untouched.
				if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
					Cancel();
			};
			AddChild(dimmer);

			CenterContainer center = UiKit.Fill(new CenterContainer());
			// Ignored so clicks outside the card fall through to the dimmer, which treats them as
			// cancel.
			center.MouseFilter = MouseFilterEnum.Ignore;
			AddChild(center);

			PanelContainer card = new() { CustomMinimumSize = new Vector2(460, 0) };
			card.AddThemeStyleboxOverride("panel", UiKit.FrostedPanel(0.55f));
			center.AddChild(card.Glass());

			MarginContainer pad = new();
			pad.AddThemeConstantOverride("margin_left", 24);
			pad.AddThemeConstantOverride("margin_right", 24);
			pad.AddThemeConstantOverride("margin_top", 20);
			pad.AddThemeConstantOverride("margin_bottom", 20);
			card.AddChild(pad);

			VBoxContainer col = new();
			col.AddThemeConstantOverride("separation", 12);
			pad.AddChild(col);

			col.AddChild(UiKit.ScreenTitle("DELETE OPERATIVE", 20, UiKit.Bad));
			col.AddChild(UiKit.Tagline("CONFIRM BIOMETRIC DOSSIER PURGE"));

			col.AddChild(new ColorRect { CustomMinimumSize = new Vector2(0, 1), Color = new Color(UiKit.Bad.R, UiKit.Bad.G, UiKit.Bad.B, 0.35f) });
			col.AddChild(UiKit.Gap(4));

			Label msg = UiKit.Text(_profile.IsOfficial
				? $"Are you sure you want to permanently delete official survivor '{_profile.Name}' ({_profile.Body})?\n\nIt is deleted from your account, with everything it carries, on every computer."
				: $"Are you sure you want to permanently delete operative '{_profile.Name}' ({_profile.Body})?\n\nThis record and all associated biometric data will be permanently purged.",
				UiKit.Ink, 14);
			msg.AutowrapMode = TextServer.AutowrapMode.WordSmart;
			col.AddChild(msg);

			col.AddChild(UiKit.Gap(8));

			HBoxContainer btnBar = new();
			btnBar.AddThemeConstantOverride("separation", 12);

			Button cancel = UiKit.Action("CANCEL", Cancel);
			cancel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
			btnBar.AddChild(cancel);

			Button confirm = UiKit.DangerAction("DELETE", Confirm);
			confirm.SizeFlagsHorizontal = SizeFlags.ExpandFill;
			btnBar.AddChild(confirm);

			col.AddChild(btnBar);

			// Both focus directions point at the other button, so focus cycles between the two and
			// never leaves the dialog.
			cancel.FocusNext = cancel.GetPathTo(confirm);
			cancel.FocusPrevious = cancel.GetPathTo(confirm);
			confirm.FocusNext = confirm.GetPathTo(cancel);
			confirm.FocusPrevious = confirm.GetPathTo(cancel);

			// Focus starts on CANCEL, so an immediate accept press cancels rather than deletes.
			cancel.GrabFocus();
		}

		public override void _Input(InputEvent @event)
		{
			if (MenuPad.IsBack(@event))
			{
				Cancel();
				// Marked handled so the same back press does not also reach the screen and leave
				// it.
				GetViewport().SetInputAsHandled();
			}
		}

		public void Close()
		{
			// QueueFree only takes effect at the end of the frame. Turning input off first keeps a
			// further back press from running Cancel twice.
			SetProcessInput(false);
			QueueFree();
		}

		private void Cancel()
		{
			// Close runs before the callback, so the callback sees the dialog already on its way
			// out.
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
