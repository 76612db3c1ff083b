/*
 * A tabbed journal menu with four panels (directives, lore notes, character stats and skills),
 * rebuilt from the journal store, the skill book and the stats sources. BuildScreen creates the
 * rail, the tab buttons and all four panels hidden. SwitchTab shows one panel and dereferences
 * those widgets, so BuildScreen must already have run when _Ready calls it. _Ready subscribes
 * Refresh to JournalStore.StateChanged and OnSkillsChanged to the skill book, picks the starting
 * tab and fills every panel. _ExitTree removes both handlers. The panel and button arrays are
 * indexed by the TabCategory value, so enum order, array slots and build order must all agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.Menus;
using Zalteno.Core.Client.Skills;
using Zalteno.Core.Client.Stats;
using Zalteno.Core.Net;
using Zalteno.Core.Stats;
using Zalteno.Core.Stats.Skills;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.World.Progression;

namespace Zalteno.Core.Client.Journal;

/// <summary>
/// Survival Directive Journal — tabs: Directives, Field Logs, Service Record and Skills. Gamepad friendly.
/// </summary>
public sealed partial class JournalScreen : MenuScreen
{
    /// <summary>
    /// Invoked both by the back input in _Input and by the rail's Close button.
    /// </summary>
    public required Action OnClose { get; init; }
    /// <summary>
    /// Called only for rail entries other than the Journal page; when null, those entries do
    /// nothing.
    /// </summary>
    public Action<MenuPage>? OnOpenPage { get; init; }

    /// <summary>When set, jump straight to Field Logs with this note selected.</summary>
    public string? InitialNoteId { get; init; }

    /// <summary>
    /// Values 0 to 3 double as indexes into _tabPanels and _tabButtons, so reordering members
    /// changes which panel each button shows.
    /// </summary>
    private enum TabCategory
    {
        Directives,
        FieldLogs,
        ServiceRecord,
        Skills
    }

    /// <summary>
    /// Written only by SwitchTab; OnSkillsChanged reads it to skip rebuilding the skills view while
    /// it is hidden.
    /// </summary>
    private TabCategory _activeTab;
    /// <summary>
    /// One slot per TabCategory member, filled in BuildScreen; SwitchTab loops over every slot, so
    /// none may stay null.
    /// </summary>
    private readonly Control[] _tabPanels = new Control[4];
    private readonly MenuActionButton[] _tabButtons = new MenuActionButton[4];

    private CharacterStatsView? _statsView;
    private SkillsView? _skillsView;
    /// <summary>
    /// Keeps the exact instance that was subscribed, so _ExitTree unsubscribes from that book even
    /// if SkillBook.Current changes later.
    /// </summary>
    private SkillBook? _skillBook;

    // Widgets
    private Label? _categoryTitle;
    private Label? _categoryDescription;

    private VBoxContainer? _directivesList;
    private VBoxContainer? _notesListColumn;
    private VBoxContainer? _noteDetailColumn;

    private Label? _detailTitle;
    private Label? _detailSubtitle;
    private Label? _detailCategory;
    private Label? _detailQuote;
    private Label? _detailBody;
    private Label? _detailHint;

    /// <summary>
    /// Default selection when no InitialNoteId is given; RefreshFieldLogs shows its details even if
    /// the note is still undiscovered.
    /// </summary>
    private string _selectedNoteId = JournalCatalog.ProtocolInit.Id;

    protected override float BackdropAlpha => 0.28f;
    protected override float BackdropBlurLod => 1.75f;

    public override void _Ready()
    {
        base._Ready();

        // Without a local client in the current session, the journal store is switched to the
        // selected character's journal, keyed by account and character ids. If no character is
        // selected, the store is left as it is.
        if (GameSession.Current?.LocalClient == null)
        {
            CharacterProfile? character = CharacterStore.Selected;
            if (character != null)
                JournalStore.UseCharacter(PlayerAccount.Current.Id, character.Id);
        }

        // Track progression changes in real time
        JournalStore.Current.StateChanged += Refresh;

        // Track skill changes in real time
        if (SkillBook.Current is { } book)
        {
            _skillBook = book;
            _skillBook.Changed += OnSkillsChanged;
        }

        // An empty string counts as unset, so the screen opens on Directives.
        if (!string.IsNullOrEmpty(InitialNoteId))
        {
            _selectedNoteId = InitialNoteId;
            SwitchTab(TabCategory.FieldLogs);
        }
        else
        {
            SwitchTab(TabCategory.Directives);
        }

        // Runs after SwitchTab so that every panel, not just the visible one, is filled; Stats or
        // Skills may therefore be built twice on open.
        Refresh();
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        JournalStore.Current.StateChanged -= Refresh;
        // Covers both subscription paths, the one in _Ready and the late one in RefreshSkills.
        // Clearing the field lets a later RefreshSkills subscribe again.
        if (_skillBook != null)
        {
            _skillBook.Changed -= OnSkillsChanged;
            _skillBook = null;
        }
    }

    public override void _Input(InputEvent @event)
    {
        if (MenuPad.IsBack(@event))
        {
            OnClose?.Invoke();
            // Marking the input handled stops the same back press from reaching other nodes after
            // the screen closes.
            GetViewport().SetInputAsHandled();
        }
    }

    protected override void BuildScreen()
    {
        VBoxContainer rail = BuildRail("JOURNAL", "SURVIVAL DIRECTIVES // FIELD ARCHIVE", 38);
        // Selecting the Journal entry itself is ignored because this screen is already showing it.
        MenuPages.AddEntries(rail, MenuPage.Journal, page =>
        {
            if (page != MenuPage.Journal)
                OnOpenPage?.Invoke(page);
        });

        rail.AddChild(UiKit.Gap(10));
        rail.AddChild(UiKit.AccentLine(220));
        rail.AddChild(UiKit.Gap(10));

        var objTab = new MenuActionButton("DIRECTIVES", "Survival goals, milestones & tech progression", () => SwitchTab(TabCategory.Directives))
        {
            FocusMode = Control.FocusModeEnum.All
        };
        // Slot 0 must match TabCategory.Directives; the next three buttons fill slots 1 to 3 in
        // enum order.
        _tabButtons[0] = objTab;
        rail.AddChild(objTab);

        var logsTab = new MenuActionButton("FIELD LOGS", "Recovered lore notes from landmark sites", () => SwitchTab(TabCategory.FieldLogs))
        {
            FocusMode = Control.FocusModeEnum.All
        };
        _tabButtons[1] = logsTab;
        rail.AddChild(logsTab);

        var statsTab = new MenuActionButton("SERVICE RECORD", "Operative biometrics, vehicle telemetry & survival metrics", () => SwitchTab(TabCategory.ServiceRecord))
        {
            FocusMode = Control.FocusModeEnum.All
        };
        _tabButtons[2] = statsTab;
        rail.AddChild(statsTab);

        var skillsTab = new MenuActionButton("SKILLS", "Operative proficiencies, physical masteries & experience progress", () => SwitchTab(TabCategory.Skills))
        {
            FocusMode = Control.FocusModeEnum.All
        };
        _tabButtons[3] = skillsTab;
        rail.AddChild(skillsTab);

        // The expanding spacer pushes the footer with the Close button to the bottom of the rail.
        Control spacer = new() { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        rail.AddChild(spacer);

        var footer = new VBoxContainer();
        footer.AddThemeConstantOverride("separation", 8);
        rail.AddChild(footer);

        Button close = UiKit.Action("Close  ·  Esc", () => OnClose?.Invoke());
        // Kept out of focus navigation, so gamepad focus moves only between page entries and tabs;
        // the back input closes the screen instead.
        close.FocusMode = Control.FocusModeEnum.None;
        footer.AddChild(close);

        // CONTENT PANEL
        MarginContainer content = BuildContentPanel(out _categoryTitle, out _categoryDescription);

        // Stored in enum order to line up with _tabButtons; SwitchTab relies on that pairing.
        _tabPanels[0] = BuildDirectivesPanel();
        _tabPanels[1] = BuildFieldLogsPanel();

        _statsView = new CharacterStatsView();
        _tabPanels[2] = _statsView;

        _skillsView = new SkillsView();
        _tabPanels[3] = _skillsView;

        // Every panel goes into the same content container and starts hidden; SwitchTab makes
        // exactly one visible.
        foreach (Control panel in _tabPanels)
        {
            panel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            panel.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
            content.AddChild(panel);
            panel.Visible = false;
        }
    }

    private Control BuildDirectivesPanel()
    {
        // Scrolls vertically only, so directive cards wrap to the panel width.
        var scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };

        // Emptied and refilled with one card per objective on every RefreshDirectives call.
        _directivesList = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _directivesList.AddThemeConstantOverride("separation", 16);
        scroll.AddChild(_directivesList);

        return scroll;
    }

    /// <summary>
    /// The left column's buttons are rebuilt on each refresh, while the right column's labels are
    /// created once here and only have their text replaced.
    /// </summary>
    private Control BuildFieldLogsPanel()
    {
        var row = new HBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        row.AddThemeConstantOverride("separation", 24);

        // LEFT COLUMN — Notes list
        var listScroll = new ScrollContainer
        {
            CustomMinimumSize = new Vector2(300, 0),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        _notesListColumn = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _notesListColumn.AddThemeConstantOverride("separation", 8);
        listScroll.AddChild(_notesListColumn);
        row.AddChild(listScroll);

        // RIGHT COLUMN — Note details
        var detailScroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill
        };
        _noteDetailColumn = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _noteDetailColumn.AddThemeConstantOverride("separation", 12);
        detailScroll.AddChild(_noteDetailColumn);

        // Labels start empty and get text only from RefreshFieldLogs.
        _detailTitle = UiKit.Text(string.Empty, UiKit.Gold, 22);
        _detailTitle.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _noteDetailColumn.AddChild(_detailTitle);

        var subBox = new HBoxContainer();
        subBox.AddThemeConstantOverride("separation", 12);
        _detailCategory = UiKit.Text(string.Empty, UiKit.GoldHover, 14);
        _detailSubtitle = UiKit.Text(string.Empty, UiKit.Dim, 14);
        // The category tag keeps to one line, and the subtitle takes the remaining width of the
        // row.
        _detailCategory.AutowrapMode = TextServer.AutowrapMode.Off;
        _detailSubtitle.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        subBox.AddChild(_detailCategory);
        subBox.AddChild(_detailSubtitle);
        _noteDetailColumn.AddChild(subBox);

        _noteDetailColumn.AddChild(UiKit.AccentLine(320));

        _detailQuote = UiKit.Text(string.Empty, new Color(0.95f, 0.85f, 0.65f), 15);
        _detailQuote.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _noteDetailColumn.AddChild(_detailQuote);

        _noteDetailColumn.AddChild(UiKit.Gap(6));

        _detailBody = UiKit.Text(string.Empty, UiKit.Ink, 15);
        _detailBody.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _noteDetailColumn.AddChild(_detailBody);

        _noteDetailColumn.AddChild(UiKit.Gap(12));
        _noteDetailColumn.AddChild(UiKit.AccentLine(240, UiKit.BorderSubtle));

        _detailHint = UiKit.Text(string.Empty, UiKit.Dim, 13);
        _detailHint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _noteDetailColumn.AddChild(_detailHint);

        row.AddChild(detailScroll);
        return row;
    }

    /// <summary>
    /// Shows the panel and highlights the button whose index equals the tab value, then sets the
    /// header text. Service Record and Skills are also rebuilt on every switch, so they show
    /// current values when opened.
    /// </summary>
    private void SwitchTab(TabCategory tab)
    {
        _activeTab = tab;

        for (int i = 0; i < _tabPanels.Length; i++)
        {
            // For example, FieldLogs (1) leaves only panel 1 visible and marks only button 1
            // active.
            _tabPanels[i].Visible = i == (int)tab;
            _tabButtons[i].SetActive(i == (int)tab);
        }

        if (tab == TabCategory.Directives)
        {
            // These labels come from BuildContentPanel's out parameters, so they are non-null once
            // BuildScreen has run.
            _categoryTitle!.Text = "SURVIVAL DIRECTIVES";
            _categoryDescription!.Text = "Primary operative milestones for conquering the mist and mastering the North.";
        }
        else if (tab == TabCategory.FieldLogs)
        {
            _categoryTitle!.Text = "RECOVERED FIELD LOGS";
            _categoryDescription!.Text = "Fragments of the Zalteno Protocol recovered from landmark monoliths and settlements.";
        }
        else if (tab == TabCategory.ServiceRecord)
        {
            _categoryTitle!.Text = "OPERATIVE SERVICE RECORD";
            _categoryDescription!.Text = "Biometric dossier, traversal logs, explicit vehicle metrics & survival telemetry.";
            RefreshStats();
        }
        else if (tab == TabCategory.Skills)
        {
            _categoryTitle!.Text = "OPERATIVE SKILLS";
            _categoryDescription!.Text = "Field masteries, physical conditioning & combat proficiencies.";
            RefreshSkills();
        }
    }

    /// <summary>
    /// Handler for JournalStore.StateChanged; it rebuilds all four panels whichever tab is showing.
    /// </summary>
    private void Refresh()
    {
        RefreshDirectives();
        RefreshFieldLogs();
        RefreshStats();
        RefreshSkills();
    }

    private void OnSkillsChanged()
    {
        // A hidden skills view is not rebuilt here, because SwitchTab refreshes it when the Skills
        // tab is opened.
        if (_activeTab == TabCategory.Skills)
            RefreshSkills();
    }

    private void RefreshSkills()
    {
        // Late subscription: if no skill book existed at _Ready, the first one seen here gets the
        // handler. The null check stops the handler from being added twice.
        if (_skillBook == null)
        {
            if (SkillBook.Current is { } book)
            {
                _skillBook = book;
                _skillBook.Changed += OnSkillsChanged;
            }
        }

        SkillSet skills;
        // Reads SkillBook.Current again rather than _skillBook, so the live book is preferred when
        // it exists.
        if (SkillBook.Current is { } live)
        {
            skills = live.Skills;
        }
        else
        {
            // No live skill book — read the persisted skill set straight off disk.
            skills = new SkillSet();
            // With no selected character, nothing is loaded and an empty SkillSet is displayed.
            if (CharacterStore.Selected is { } character)
                SkillBook.Load(UserPaths.SkillsFile(PlayerAccount.Current.Id, character.Id), skills);
        }

        _skillsView!.Display(skills);
    }

    private void RefreshStats()
    {
        // May be null; Display then receives a null character, and stats also stay null unless the
        // live tracker has them.
        CharacterProfile? character = CharacterStore.Selected;

        // Prefer the live tracker's stats; otherwise read the cached record.
        CharacterStats? stats = CharacterStatsTracker.Current?.Stats;
        // The stored record is read only when the tracker has no stats and a character exists to
        // key the lookup.
        if (stats == null && character != null)
            stats = CharacterStatsStore.Get(PlayerAccount.Current.Id, character.Id);

        _statsView!.Display(character, stats);
    }

    private void RefreshDirectives()
    {
        // Old cards are queued for freeing before new ones are appended, so every call produces a
        // full fresh list.
        foreach (Node child in _directivesList!.GetChildren()) child.QueueFree();

        JournalStore store = JournalStore.Current;

        // One card per catalog objective in catalog order, locked ones included.
        foreach (SurvivalObjective obj in ObjectivesCatalog.All)
        {
            ObjectiveState state = store.GetObjectiveState(obj.Id);
            int progress = store.GetObjectiveProgress(obj.Id);

            var card = new PanelContainer
            {
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
            };
            card.AddThemeStyleboxOverride("panel", UiKit.FrostedPanel(0.4f, 6));

            var vbox = new VBoxContainer();
            vbox.AddThemeConstantOverride("separation", 6);
            card.AddChild(vbox);

            // Header Row
            var header = new HBoxContainer();
            header.AddThemeConstantOverride("separation", 12);
            vbox.AddChild(header);

            // Any state other than Completed or InProgress is shown dimmed as locked.
            Color prefixColor = state switch
            {
                ObjectiveState.Completed => UiKit.Gold,
                ObjectiveState.InProgress => UiKit.GoldHover,
                _ => UiKit.Dim
            };

            string prefix = state switch
            {
                ObjectiveState.Completed => "[✓ COMPLETE]",
                ObjectiveState.InProgress => "[IN PROGRESS]",
                _ => "[LOCKED]"
            };

            Label prefixLbl = UiKit.Text(prefix, prefixColor, 14);
            prefixLbl.AutowrapMode = TextServer.AutowrapMode.Off;
            header.AddChild(prefixLbl);

            Label titleLbl = UiKit.Text(obj.Title, state == ObjectiveState.Completed ? UiKit.Gold : UiKit.Ink, 17);
            titleLbl.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            header.AddChild(titleLbl);

            // Category shown from its enum name in upper case, after a "//" marker.
            Label catLbl = UiKit.Text($"// {obj.Category.ToString().ToUpperInvariant()}", UiKit.Dim, 13);
            catLbl.AutowrapMode = TextServer.AutowrapMode.Off;
            catLbl.HorizontalAlignment = HorizontalAlignment.Right;
            header.AddChild(catLbl);

            // Description
            Label descLbl = UiKit.Text(obj.Description, UiKit.Ink, 14);
            descLbl.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            vbox.AddChild(descLbl);

            // Progress line if count > 1 or in-progress
            if (obj.TargetCount > 1 || state == ObjectiveState.InProgress)
            {
                // Clamps stored progress that runs past the target.
                int displayProgress = Math.Min(progress, obj.TargetCount);
                Label progLbl = UiKit.Text($"Progress: {displayProgress} / {obj.TargetCount}",
                    state == ObjectiveState.Completed ? UiKit.Gold : UiKit.GoldHover, 13);
                vbox.AddChild(progLbl);
            }

            // Hint
            Label hintLbl = UiKit.Text(obj.Hint, UiKit.Dim, 12);
            hintLbl.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            vbox.AddChild(hintLbl);

            _directivesList.AddChild(card);
        }
    }

    private void RefreshFieldLogs()
    {
        foreach (Node child in _notesListColumn!.GetChildren()) child.QueueFree();

        JournalStore store = JournalStore.Current;
        // Catalog notes are always listed, discovered or not; name fragments appear only once
        // discovered. The sequence is lazy, so the detail lookup below enumerates it and runs the
        // discovery filter again.
        IEnumerable<JournalNote> allEntries = JournalCatalog.All.Concat(NameFragments.All.Values.Where(f => store.IsNoteDiscovered(f.Id)));

        foreach (JournalNote note in allEntries)
        {
            bool discovered = store.IsNoteDiscovered(note.Id);
            // The selection matches note ids without regard to case.
            bool isSelected = string.Equals(_selectedNoteId, note.Id, StringComparison.OrdinalIgnoreCase);

            // Undiscovered catalog notes keep their place in the list but show a masked title and
            // category.
            string displayTitle = discovered ? note.Title : "[Encrypted Fragment]";
            string categoryStr = discovered ? note.Category.ToString() : "???";

            var button = new Button
            {
                Text = $"{displayTitle}\n  › {categoryStr}",
                Alignment = HorizontalAlignment.Left,
                CustomMinimumSize = new Vector2(280, 48),
                MouseDefaultCursorShape = Control.CursorShape.PointingHand
            };

            Color btnColor = discovered ? (isSelected ? UiKit.Gold : UiKit.Ink) : UiKit.Dim;
            button.AddThemeColorOverride("font_color", btnColor);
            button.AddThemeColorOverride("font_hover_color", UiKit.Gold);
            button.AddThemeFontSizeOverride("font_size", UiKit.Px(14));

            string captureId = note.Id;
            button.Pressed += () =>
            {
                // The handler records this button's note id and rebuilds the list, which moves the
                // gold highlight and updates the detail column.
                _selectedNoteId = captureId;
                RefreshFieldLogs();
            };

            _notesListColumn.AddChild(button);
        }

        // Render detail
        if ((JournalCatalog.TryGet(_selectedNoteId, out JournalNote? entry)
                || (entry = allEntries.FirstOrDefault(n => string.Equals(n.Id, _selectedNoteId, StringComparison.OrdinalIgnoreCase))) is not null)
            && entry is not null)
        {
            // Discovered notes show their own fields; otherwise placeholder text is shown, but the
            // real location hint is still revealed.
            if (store.IsNoteDiscovered(entry.Id))
            {
                _detailTitle!.Text = entry.Title;
                _detailSubtitle!.Text = entry.Subtitle;
                _detailCategory!.Text = "[" + entry.Category.ToString().ToUpperInvariant() + "]";
                _detailQuote!.Text = entry.Quote;
                _detailBody!.Text = entry.Content;
                _detailHint!.Text = "Location: " + entry.LocationHint;
            }
            else
            {
                _detailTitle!.Text = "[ENCRYPTED DATA FRAGMENT]";
                _detailSubtitle!.Text = "Signal corrupted. Memory telemetry not yet recovered.";
                _detailCategory!.Text = "[TELEMETRY PENDING]";
                _detailQuote!.Text = "“A faint pulse resonates across the high ground...”";
                _detailBody!.Text = "This journal log has not been recovered yet.\n\nSearch landmark pads across the North—ancient monolith spires, settlement workshops, and high mountain outposts—to discover and decrypt this entry.";
                _detailHint!.Text = "Sensor Triangulation: " + entry.LocationHint;
            }
        }
    }
}
