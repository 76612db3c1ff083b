/*
 * Builds and drives the journal menu screen: a left rail with page entries and three tab buttons,
 * and a content panel with one panel per tab, of which only the active one is visible. BuildScreen
 * creates the controls once and keeps the list containers and detail labels in fields. The Refresh
 * methods then clear and refill those containers from JournalStore.Current, the objective and note
 * catalogs, and the character stats sources. _Ready subscribes Refresh to the store's StateChanged
 * event so each change rebuilds all three tabs, and _ExitTree removes that subscription. The
 * selected field log lives in _selectedNoteId and survives every rebuild.
 */
using System;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.Menus;
using Zalteno.Core.Client.Stats;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Stats;
using Zalteno.Core.World.Progression;

namespace Zalteno.Core.Client.Journal;

/// <summary>
/// Unified tabbed journal catalog & char stats screen. Contains Survival Directives, recovered Field Logs, and
/// Service Record (biometric status, vehicle telemetry, making off traversal).
/// </summary>
public sealed partial class JournalScreen : MenuScreen
{
    /// <summary>
    /// The numeric values (Directives 0, FieldLogs 1, ServiceRecord 2) are used as indexes into
    /// _tabPanels and _tabButtons, so the enum order and the array length of 3 must stay in step.
    /// </summary>
    private enum TabCategory
    {
        Directives,
        FieldLogs,
        ServiceRecord
    }

    private TabCategory _activeTab = TabCategory.Directives;
    /// <summary>
    /// Filled in BuildScreen, one slot per TabCategory value; SwitchTab walks all slots, so none
    /// may be left null.
    /// </summary>
    private readonly Control[] _tabPanels = new Control[3];
    private readonly MenuActionButton[] _tabButtons = new MenuActionButton[3];

    // Sub-pages
    private CharacterStatsView _statsView = null!;
    private Label _categoryTitle = null!;
    private Label _categoryDescription = null!;
    private VBoxContainer _directivesList = null!;
    private VBoxContainer _notesListColumn = null!;
    private VBoxContainer _noteDetailColumn = null!;

    // Detail labels
    private Label _detailTitle = null!;
    private Label _detailSubtitle = null!;
    private Label _detailCategory = null!;
    private Label _detailQuote = null!;
    private Label _detailBody = null!;
    private Label _detailHint = null!;

    /// <summary>
    /// Starts on the catalog's ProtocolInit note, so the detail pane has something to show before
    /// the player picks a log; button presses and InitialNoteId overwrite it.
    /// </summary>
    private string _selectedNoteId = JournalCatalog.ProtocolInit.Id;

    public required Action OnClose { get; init; }
    public Action<MenuPage>? OnOpenPage { get; init; }

    /// <summary>Optional specific note ID to seed selection.</summary>
    public string? InitialNoteId { get; init; }

    protected override float BackdropAlpha => 0.28f;
    protected override float BackdropBlurLod => 1.75f;

    /// <summary>
    /// SwitchTab indexes _tabPanels and _tabButtons, so both arrays must already be filled when
    /// this runs.
    /// </summary>
    public override void _Ready()
    {
        base._Ready();
        JournalStore.Current.StateChanged += Refresh;
        // A non-empty InitialNoteId both selects that note and opens the Field Logs tab; otherwise
        // the screen opens on Directives with the default selection.
        if (!string.IsNullOrEmpty(InitialNoteId))
        {
            _selectedNoteId = InitialNoteId;
            SwitchTab(TabCategory.FieldLogs);
        }
        else
        {
            SwitchTab(TabCategory.Directives);
        }
        // Fills all three tabs once up front, because StateChanged only fires on later store
        // changes.
        Refresh();
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        // Unsubscribing keeps the store's event from calling Refresh on this screen after it has
        // left the tree.
        JournalStore.Current.StateChanged -= Refresh;
    }

    public override void _Input(InputEvent @event)
    {
        // Global keyboard handling when screen is active:
        // Escape = return to parent (close)
        if (@event is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape })
        {
            OnClose?.Invoke();
            GetViewport().SetInputAsHandled();
        }
    }

    protected override void BuildScreen()
    {
        // Left tab rail
        var rail = BuildRail("JOURNAL", "SURVIVAL DIRECTIVES // FIELD ARCHIVE", titleSize: 38);
        // The callback ignores MenuPage.Journal because this screen is already that page; any
        // other entry is handed to OnOpenPage, if one was given.
        MenuPages.AddEntries(rail, MenuPage.Journal, page =>
        {
            if (page != MenuPage.Journal) OnOpenPage?.Invoke(page);
        });
        rail.AddChild(UiKit.Gap(10));
        rail.AddChild(UiKit.AccentLine(220f));
        rail.AddChild(UiKit.Gap(10));

        // Directives tab button
        _tabButtons[(int)TabCategory.Directives] = new MenuActionButton(
            "DIRECTIVES",
            "Survival goals, milestones & tech progression",
            () => SwitchTab(TabCategory.Directives))
        { FocusMode = FocusModeEnum.None };
        rail.AddChild(_tabButtons[(int)TabCategory.Directives]);

        // Field Logs tab button
        _tabButtons[(int)TabCategory.FieldLogs] = new MenuActionButton(
            "FIELD LOGS",
            "Recovered lore notes from landmark sites",
            () => SwitchTab(TabCategory.FieldLogs))
        { FocusMode = FocusModeEnum.None };
        rail.AddChild(_tabButtons[(int)TabCategory.FieldLogs]);

        // Service Record tab button
        _tabButtons[(int)TabCategory.ServiceRecord] = new MenuActionButton(
            "SERVICE RECORD",
            "Operative biometrics, vehicle telemetry & survival metrics",
            () => SwitchTab(TabCategory.ServiceRecord))
        { FocusMode = FocusModeEnum.None };
        rail.AddChild(_tabButtons[(int)TabCategory.ServiceRecord]);

        // The expanding filler pushes the bottom container with the close button to the foot of
        // the rail.
        var filler = new Control { SizeFlagsVertical = SizeFlags.ExpandFill };
        rail.AddChild(filler);

        var bottom = new VBoxContainer();
        bottom.AddThemeConstantOverride("separation", 8);
        rail.AddChild(bottom);

        var closeButton = UiKit.Action("Close  ·  Esc", () => OnClose?.Invoke());
        closeButton.FocusMode = FocusModeEnum.None;
        bottom.AddChild(closeButton);

        // Content panel container
        var panel = BuildContentPanel(out _categoryTitle, out _categoryDescription);

        // Build panels for each tab
        _tabPanels[(int)TabCategory.Directives] = BuildDirectivesPanel();
        _tabPanels[(int)TabCategory.FieldLogs] = BuildFieldLogsPanel();
        _statsView = new CharacterStatsView();
        _tabPanels[(int)TabCategory.ServiceRecord] = _statsView;

        // Every panel starts hidden; the first SwitchTab call shows exactly one of them.
        foreach (var p in _tabPanels)
        {
            p.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            p.SizeFlagsVertical = SizeFlags.ExpandFill;
            panel.AddChild(p);
            p.Visible = false;
        }
    }

    /// <summary>
    /// Only creates the scrolling container; RefreshDirectives adds the objective cards to
    /// _directivesList later.
    /// </summary>
    private Control BuildDirectivesPanel()
    {
        var scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };

        _directivesList = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _directivesList.AddThemeConstantOverride("separation", 16);
        scroll.AddChild(_directivesList);

        return scroll;
    }

    /// <summary>
    /// Lays out a fixed-minimum 300-wide note list on the left and an expanding detail pane on the
    /// right; the detail labels are created empty here and given text by RefreshFieldLogs.
    /// </summary>
    private Control BuildFieldLogsPanel()
    {
        var hbox = new HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        hbox.AddThemeConstantOverride("separation", 24);

        // Left list sidebar
        var leftScroll = new ScrollContainer
        {
            CustomMinimumSize = new Vector2(300, 0),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        _notesListColumn = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _notesListColumn.AddThemeConstantOverride("separation", 8);
        leftScroll.AddChild(_notesListColumn);

        hbox.AddChild(leftScroll);

        // Right detail pane
        var rightScroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        _noteDetailColumn = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _noteDetailColumn.AddThemeConstantOverride("separation", 12);
        rightScroll.AddChild(_noteDetailColumn);

        _detailTitle = UiKit.Text(string.Empty, UiKit.Gold, 22);
        _detailTitle.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _noteDetailColumn.AddChild(_detailTitle);

        var metaRow = new HBoxContainer();
        metaRow.AddThemeConstantOverride("separation", 12);
        _detailCategory = UiKit.Text(string.Empty, UiKit.GoldHover, 14);
        _detailSubtitle = UiKit.Text(string.Empty, UiKit.Dim, 14);
        _detailCategory.AutowrapMode = TextServer.AutowrapMode.Off;
        _detailSubtitle.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        metaRow.AddChild(_detailCategory);
        metaRow.AddChild(_detailSubtitle);
        _noteDetailColumn.AddChild(metaRow);

        _noteDetailColumn.AddChild(UiKit.AccentLine(320f));

        _detailQuote = UiKit.Text(string.Empty, new Color(0.95f, 0.85f, 0.65f), 15);
        _detailQuote.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _noteDetailColumn.AddChild(_detailQuote);
        _noteDetailColumn.AddChild(UiKit.Gap(6));

        _detailBody = UiKit.Text(string.Empty, UiKit.Ink, 15);
        _detailBody.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _noteDetailColumn.AddChild(_detailBody);

        _noteDetailColumn.AddChild(UiKit.Gap(12));
        _noteDetailColumn.AddChild(UiKit.AccentLine(240f, UiKit.BorderSubtle));

        _detailHint = UiKit.Text(string.Empty, UiKit.Dim, 13);
        _detailHint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _noteDetailColumn.AddChild(_detailHint);

        hbox.AddChild(rightScroll);
        return hbox;
    }

    private void SwitchTab(TabCategory tab)
    {
        _activeTab = tab;
        for (var i = 0; i < _tabPanels.Length; i++)
        {
            // Visibility and the button highlight use the same index test, so exactly the panel
            // and button for the chosen tab are active.
            _tabPanels[i].Visible = i == (int)tab;
            _tabButtons[i].SetActive(i == (int)tab);
        }

        if (tab == TabCategory.Directives)
        {
            _categoryTitle.Text = "SURVIVAL DIRECTIVES";
            _categoryDescription.Text = "Primary operative milestones for conquering the mist and mastering the North.";
        }
        else if (tab == TabCategory.FieldLogs)
        {
            _categoryTitle.Text = "RECOVERED FIELD LOGS";
            _categoryDescription.Text = "Fragments of the Zalteno Protocol recovered from landmark monoliths and settlements.";
        }
        else
        {
            _categoryTitle.Text = "OPERATIVE SERVICE RECORD";
            _categoryDescription.Text = "Biometric dossier, traversal logs, explicit vehicle metrics & survival telemetry.";
            // Stats are re-read each time this tab is opened, in addition to the refresh on store
            // changes, so the record reflects the current tracker or stored values.
            RefreshStats();
        }
    }

    /// <summary>
    /// Rebuilds all three tabs, including the hidden ones, so any tab shows current data when the
    /// player switches to it.
    /// </summary>
    private void Refresh()
    {
        RefreshDirectives();
        RefreshFieldLogs();
        RefreshStats();
    }

    /// <summary>
    /// Prefers the live stats from CharacterStatsTracker.Current; only when that gives null and a
    /// character is selected does it load saved stats for the current account and that character.
    /// With no tracker and no selected character, Display receives null for both.
    /// </summary>
    private void RefreshStats()
    {
        var selectedChar = CharacterStore.Selected;
        var stats = CharacterStatsTracker.Current?.Stats;
        if (stats == null && selectedChar != null)
        {
            stats = CharacterStatsStore.Get(PlayerAccount.Current.Id, selectedChar.Id);
        }
        _statsView.Display(selectedChar, stats);
    }

    private void RefreshDirectives()
    {
        // QueueFree defers deletion to the end of the frame, so the old cards are only freed after
        // the new ones have been added.
        foreach (var child in _directivesList.GetChildren())
            child.QueueFree();

        var store = JournalStore.Current;
        var allObj = ObjectivesCatalog.All;

        foreach (var obj in allObj)
        {
            var state = store.GetObjectiveState(obj.Id);
            var progress = store.GetObjectiveProgress(obj.Id);

            var card = new PanelContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
            card.AddThemeStyleboxOverride("panel", UiKit.FrostedPanel(frost: 0.4f, radius: 6));

            var vbox = new VBoxContainer();
            vbox.AddThemeConstantOverride("separation", 6);
            card.AddChild(vbox);

            // Header row
            var header = new HBoxContainer();
            header.AddThemeConstantOverride("separation", 12);
            vbox.AddChild(header);

            // Any state other than Completed or InProgress falls through to the dim colour and the
            // "[LOCKED]" text.
            var statusColor = state switch
            {
                ObjectiveState.Completed => UiKit.Gold,
                ObjectiveState.InProgress => UiKit.GoldHover,
                _ => UiKit.Dim
            };
            var statusText = state switch
            {
                ObjectiveState.Completed => "[✓ COMPLETE]",
                ObjectiveState.InProgress => "[IN PROGRESS]",
                _ => "[LOCKED]"
            };

            var statusLabel = UiKit.Text(statusText, statusColor, 14);
            statusLabel.AutowrapMode = TextServer.AutowrapMode.Off;
            header.AddChild(statusLabel);

            var titleLabel = UiKit.Text(obj.Title, state == ObjectiveState.Completed ? UiKit.Gold : UiKit.Ink, 17);
            titleLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            header.AddChild(titleLabel);

            var catLabel = UiKit.Text("// " + obj.Category.ToString().ToUpperInvariant(), UiKit.Dim, 13);
            catLabel.AutowrapMode = TextServer.AutowrapMode.Off;
            catLabel.HorizontalAlignment = HorizontalAlignment.Right;
            header.AddChild(catLabel);

            // Description & hint
            var descLabel = UiKit.Text(obj.Description, UiKit.Ink, 14);
            descLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            vbox.AddChild(descLabel);

            // The counter appears for multi-step objectives in any state, and for single-step ones
            // only while in progress. Progress is clamped to the target, so progress 7 on a target
            // of 5 shows "Progress: 5 / 5".
            if (obj.TargetCount > 1 || state == ObjectiveState.InProgress)
            {
                var progLabel = UiKit.Text($"Progress: {Math.Min(progress, obj.TargetCount)} / {obj.TargetCount}",
                    state == ObjectiveState.Completed ? UiKit.Gold : UiKit.GoldHover, 13);
                vbox.AddChild(progLabel);
            }

            var hintLabel = UiKit.Text(obj.Hint, UiKit.Dim, 12);
            hintLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            vbox.AddChild(hintLabel);

            _directivesList.AddChild(card);
        }
    }

    private void RefreshFieldLogs()
    {
        // Rebuilding the list on every call also moves the selected highlight, because button
        // colours depend on _selectedNoteId.
        foreach (var child in _notesListColumn.GetChildren())
            child.QueueFree();

        var store = JournalStore.Current;
        var normal = JournalCatalog.All;
        // Catalog notes are always listed, with undiscovered ones masked, while name fragments
        // appear only once discovered. The query is lazy and is evaluated again by FirstOrDefault
        // below.
        var fragments = NameFragments.All.Values.Where(f => store.IsNoteDiscovered(f.Id));
        var allNotes = normal.Concat(fragments);

        foreach (var note in allNotes)
        {
            var discovered = store.IsNoteDiscovered(note.Id);
            // The comparison ignores case, so an id given in a different case still highlights and
            // resolves the note.
            var isSelected = string.Equals(_selectedNoteId, note.Id, StringComparison.OrdinalIgnoreCase);

            var title = discovered ? note.Title : "[Encrypted Fragment]";
            var subtitle = discovered ? note.Category.ToString() : "???";

            var btn = new Button
            {
                Text = title + "\n  › " + subtitle,
                Alignment = HorizontalAlignment.Left,
                CustomMinimumSize = new Vector2(280, 48),
                MouseDefaultCursorShape = CursorShape.PointingHand
            };
            // Undiscovered entries are dim whether selected or not; discovered ones are gold when
            // selected and ink otherwise.
            btn.AddThemeColorOverride("font_color", discovered ? (isSelected ? UiKit.Gold : UiKit.Ink) : UiKit.Dim);
            btn.AddThemeColorOverride("font_hover_color", UiKit.Gold);
            btn.AddThemeFontSizeOverride("font_size", UiKit.Px(14));

            // The id is copied into a local so each button's handler keeps the id of its own note.
            var captureId = note.Id;
            btn.Pressed += () =>
            {
                _selectedNoteId = captureId;
                // Calling back into this method redraws the list highlight and updates the detail
                // pane for the new selection.
                RefreshFieldLogs();
            };

            _notesListColumn.AddChild(btn);
        }

        // Update detail pane
        if (JournalCatalog.TryGet(_selectedNoteId, out var selectedNote)
            || (selectedNote = allNotes.FirstOrDefault(n => string.Equals(n.Id, _selectedNoteId, StringComparison.OrdinalIgnoreCase))) is not null)
        {
            // An undiscovered note that is selected still resolves here and gets the encrypted
            // placeholder below.
            var discovered = store.IsNoteDiscovered(selectedNote.Id);
            if (discovered)
            {
                _detailTitle.Text = selectedNote.Title;
                _detailSubtitle.Text = selectedNote.Subtitle;
                _detailCategory.Text = "[" + selectedNote.Category.ToString().ToUpperInvariant() + "]";
                _detailQuote.Text = selectedNote.Quote;
                _detailBody.Text = selectedNote.Content;
                _detailHint.Text = "Location: " + selectedNote.LocationHint;
            }
            else
            {
                _detailTitle.Text = "[ENCRYPTED DATA FRAGMENT]";
                _detailSubtitle.Text = "Signal corrupted. Memory telemetry not yet recovered.";
                _detailCategory.Text = "[TELEMETRY PENDING]";
                _detailQuote.Text = "“A faint pulse resonates across the high ground...”";
                _detailBody.Text = "This journal log has not been recovered yet.\n\n" +
                                   "Search landmark pads across the North—ancient monolith spires, settlement workshops, " +
                                   "and high mountain outposts—to discover and decrypt this entry.";
                // Even a locked entry reveals its location hint, so the player is told where to
                // look for it.
                _detailHint.Text = "Sensor Triangulation: " + selectedNote.LocationHint;
            }
        }
    }
}
