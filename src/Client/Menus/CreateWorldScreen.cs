/*
 * Builds the host-a-new-world menu: a left rail with two tab buttons and the start, seed-roll and
 * back actions, plus a content area whose two panels hold the form fields. BuildScreen must create
 * every field before the panels that wrap them, and it must build the terrain panel before writing
 * the note text, because that panel creates _note. SwitchTab shows one panel at a time and
 * rewrites the header labels. Start reads the fields and saves the port and player cap to
 * GameSettings. It then builds the feature set, creates the world record through WorldLibrary and
 * hands a host SessionRequest to OnStart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Net;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.Client.Menus;

/// <summary>
/// Host a new world as a listen server.
/// </summary>
public sealed partial class CreateWorldScreen : MenuScreen
{
    /// <summary>
    /// OnStart receives the request only after the world record has been created. OnBack runs from
    /// the Back button and also through PadBack.
    /// </summary>
    public required Action<SessionRequest> OnStart { get; init; }
    public required Action OnBack { get; init; }
    protected override float BackdropAlpha => 0f;

    // The catalogue, not a hand-written list.
    private readonly List<WorldPreset> _presets;

    // ── Narrow vertical category tab system ──
    private enum TabCategory { Terrain, Network }
    /// <summary>
    /// A TabCategory's integer value is its slot in _tabPanels and _tabButtons (Terrain 0, Network
    /// 1), and SwitchTab relies on that cast.
    /// </summary>
    private TabCategory _activeTab = TabCategory.Terrain;
    /// <summary>
    /// There are two slots, one per TabCategory value, so a new category needs these sizes, the
    /// buttons, the panels and the switch in SwitchTab extended together.
    /// </summary>
    private readonly Control[] _tabPanels = new Control[2];
    private readonly MenuActionButton[] _tabButtons = new MenuActionButton[2];

    // Premium category header fields
    private Label _categoryTitle;
    private Label _categoryDescription;

    /// <summary>
    /// These controls are created in BuildScreen and read by Start, so they stay null until
    /// BuildScreen has run.
    /// </summary>
    private LineEdit _name;
    private LineEdit _seed;
    private LineEdit _port;
    private OptionButton _preset;
    private OptionButton _difficulty;
    private OptionButton _mode;   // ARK's formats: PvE / PvP
    private OptionButton _teams;
    private OptionButton _season; // ARK "Day Cycle Speed" — pins season, day cycle stays
    private OptionButton _xpRate; // XP rate multiplier for public server listing
    private SpinBox _maxPlayers;
    private Control _presetRow;
    private Control _seedRow;
    /// <summary>
    /// _note is created inside BuildTerrainPanel, and BuildScreen sets its text afterwards.
    /// </summary>
    private Label _note;

    public CreateWorldScreen() : base()
    {
        // The preset list is copied so that option indices line up with list indices; Start and
        // DefaultPreset both depend on that order.
        _presets = new List<WorldPreset>(WorldPreset.Menu);
    }

    protected override void BuildScreen()
    {
        // With no selected character the screen refuses to build, since the character's name feeds
        // the rail subtitle, the default world name and the network panel.
        var character = CharacterStore.Selected
            ?? throw new InvalidOperationException("CreateWorldScreen needs a selected character.");

        // Premium vertical tabs rail
        var tabs = BuildRail("NEW REALM", $"WORLD GENERATION // HOSTING AS {character.Name.ToUpperInvariant()}");
        
        var terrainTab = new MenuActionButton("TERRAIN & SEED", "Configure world geography and procedural seed", () => SwitchTab(TabCategory.Terrain));
        _tabButtons[0] = terrainTab;
        tabs.AddChild(terrainTab);

        var networkTab = new MenuActionButton("HOST & NETWORK", "Listen server port and player capacity", () => SwitchTab(TabCategory.Network));
        _tabButtons[1] = networkTab;
        tabs.AddChild(networkTab);

        // This expand-fill spacer takes the rail's free height, which pushes the sidebar actions
        // below it to the bottom.
        tabs.AddChild(new Control { SizeFlagsVertical = Control.SizeFlags.ExpandFill });

        // Premium call-to-action actions on the sidebar
        var sidebarActions = new VBoxContainer();
        sidebarActions.AddThemeConstantOverride("separation", 8);
        tabs.AddChild(sidebarActions);

        var start = UiKit.AmberAction("INITIALIZE REALM", Start);
        sidebarActions.AddChild(start);

        var sideButtons = new HBoxContainer();
        sideButtons.AddThemeConstantOverride("separation", 10);
        sidebarActions.AddChild(sideButtons);

        var reroll = UiKit.Action("Roll Seed", RollRandomSeed);
        reroll.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        sideButtons.AddChild(reroll);

        var backBtn = UiKit.Action("Back", OnBack);
        backBtn.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        sideButtons.AddChild(backBtn);

        // PadBack emits the Back button's Pressed signal, so it follows the same path as a click
        // and reaches OnBack.
        PadBack = () => backBtn.EmitSignal(BaseButton.SignalName.Pressed);

        // Content glass panel
        var content = BuildContentPanel(out _categoryTitle, out _categoryDescription);

        // ── Terrain fields ──
        _name = UiKit.Field("World name", $"{character.Name}'s world", 48);
        // Option i shows _presets[i], and Start uses the selected index straight into _presets to
        // get the preset id.
        _preset = UiKit.Options(_presets.Select(PresetTitle).ToArray(), DefaultPreset());
        // Start converts the selected index with DifficultyRules.FromInt, so the order of these
        // two entries is tied to that conversion.
        _difficulty = UiKit.Options([DifficultyRules.Name(Difficulty.Easy), DifficultyRules.Name(Difficulty.Survival)], 0);
        _mode = UiKit.Options(["PvE", "PvP"], 0);
        _teams = UiKit.Options(["1", "2", "3"], 0);
        _season = UiKit.Options(["Auto", "Spring", "Summer", "Autumn", "Winter"], 0);
        _xpRate = UiKit.Options(["1x", "1.5x", "2x", "3x"], 0);
        // PvP needs at least two teams, so a single team is disabled there.
        _mode.ItemSelected += index =>
        {
            // Index 1 is PvP. There, team count "1" is disabled, and a current choice of one team
            // is moved to two (index 1).
            var pvp = index == 1;
            _teams.SetItemDisabled(0, pvp);
            if (pvp && _teams.Selected == 0)
                _teams.Selected = 1;
        };
        _teams.ItemSelected += index =>
        {
            // If PvP is on and index 0 still gets selected, the choice is pushed back to index 1;
            // since Start adds one, this means two teams.
            if (_mode.Selected == 1 && index == 0)
                _teams.Selected = 1;
        };
        // A length limit of 11 fits the longest int text, "-2147483648".
        _seed = UiKit.Field("Leave blank for a random seed", string.Empty, 11);

        // ── Network fields ──
        var savedPort = GameSettings.HostPort > 0 ? GameSettings.HostPort : NetProtocol.DefaultPort;
        // The placeholder shows the default port. The text starts at the saved port, or at the
        // default when the saved value is zero or less, and five characters fit 65535.
        _port = UiKit.Field(NetProtocol.DefaultPort.ToString(), savedPort.ToString(), 5);
        // Typing a valid port saves it at once.
        _port.TextChanged += text =>
        {
            // Only 1 to 65535 is stored, so partial or bad text such as "", "0" or "70000" leaves
            // the saved port unchanged.
            if (int.TryParse(text.Trim(), out var parsed) && parsed is > 0 and <= 65_535)
                GameSettings.HostPort = parsed;
        };
        // The spin box limits the player cap to 1 through 8 and starts from the stored setting.
        _maxPlayers = new SpinBox { MinValue = 1, MaxValue = 8, Value = GameSettings.MaxPlayers };

        // ── Category panels ──
        _tabPanels[0] = BuildTerrainPanel();
        // The panels are built here because they wrap the field controls created above.
        _tabPanels[1] = BuildNetworkPanel(character);

        foreach (var panel in _tabPanels)
        {
            panel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            panel.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
            content.AddChild(panel);
            // Every panel starts hidden, and SwitchTab then shows exactly one.
            panel.Visible = false;
        }

        // Opening on Terrain also fills the header labels, which start with no text set here.
        SwitchTab(TabCategory.Terrain);

        // This must come after BuildTerrainPanel, which created _note.
        _note.Text = "Two worlds of the same type and seed are identical — typing the seed of one you "
            + "already have opens that one.\n\nOther players join with this machine's LAN address, or its "
            + "public address with the port forwarded.";
    }

    // ── Content Panels Construction ──

    private Control BuildTerrainPanel()
    {
        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 10);

        // Row 1: Name
        column.AddChild(UiKit.GlassRow("Realm Name", _name));
        
        // Row 2: World Type (Preset)
        _presetRow = UiKit.GlassRow("World Type", _preset);
        // The world-type row appears only in dev builds; elsewhere the selection stays at
        // DefaultPreset.
        _presetRow.Visible = WorldPreset.DevBuild;
        column.AddChild(_presetRow);

        // Row 3: Seed field
        _seedRow = UiKit.GlassRow("World Seed", _seed);
        column.AddChild(_seedRow);

        // Row 4: Difficulty
        column.AddChild(UiKit.GlassRow("Difficulty", _difficulty));

        // Row 5: Play Mode
        column.AddChild(UiKit.GlassRow("Mode", _mode));

        // Row 6: Teams
        column.AddChild(UiKit.GlassRow("Teams", _teams));

        // Row 7: Season
        column.AddChild(UiKit.GlassRow("Season", _season));

        // Row 8: XP Rate
        column.AddChild(UiKit.GlassRow("XP Rate", _xpRate));
        column.AddChild(UiKit.Text("XP rate multiplier applies only when the world is listed on the public server list.", UiKit.Dim, 11));

        // Premium Note Block
        var noteBackdrop = new PanelContainer();
        noteBackdrop.AddThemeStyleboxOverride("panel", UiKit.GlassPill(0.28f, 4));
        column.AddChild(noteBackdrop);

        var noteBox = new VBoxContainer();
        noteBox.AddThemeConstantOverride("separation", 4);
        noteBackdrop.AddChild(noteBox);

        var noteHead = new Label { Text = "PROCEDURAL PROTOCOL" };
        if (UiKit.FontConsole != null) noteHead.AddThemeFontOverride("font", UiKit.FontConsole);
        noteHead.AddThemeFontSizeOverride("font_size", UiKit.Px(11));
        noteHead.AddThemeColorOverride("font_color", UiKit.Gold);
        noteBox.AddChild(noteHead);

        // The text is left empty here and filled in at the end of BuildScreen.
        _note = UiKit.Text(string.Empty, UiKit.Dim, 12);
        noteBox.AddChild(_note);

        return column;
    }

    private Control BuildNetworkPanel(CharacterProfile character)
    {
        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 10);

        // Row 1: Port
        column.AddChild(UiKit.GlassRow("Listen Port", _port));

        // Row 2: Max Players
        column.AddChild(UiKit.GlassRow("Max Survivors", _maxPlayers));

        // Row 3: Public server privacy + password
        HostAccessRows.AddTo(column);

        // The port help card reads the port Start would use and sets it as typing a valid one does;
        // setting the field's text raises no TextChanged, so the setter saves it too.
        column.AddChild(new PortHelpCard(() => GameSettings.HostPort > 0 ? GameSettings.HostPort : NetProtocol.DefaultPort,
            port => { GameSettings.HostPort = port; _port.Text = port.ToString(); }));

        // Premium Info Zone
        var infoBackdrop = new PanelContainer();
        infoBackdrop.AddThemeStyleboxOverride("panel", UiKit.GlassPill(0.28f, 4));
        column.AddChild(infoBackdrop);

        var infoBox = new VBoxContainer();
        infoBox.AddThemeConstantOverride("separation", 6);
        infoBackdrop.AddChild(infoBox);

        var infoTitle = new Label { Text = "HOSTING ARCHITECTURE" };
        if (UiKit.FontConsole != null) infoTitle.AddThemeFontOverride("font", UiKit.FontConsole);
        infoTitle.AddThemeFontSizeOverride("font_size", UiKit.Px(11));
        infoTitle.AddThemeColorOverride("font_color", UiKit.Gold);
        infoBox.AddChild(infoTitle);

        var infoText = UiKit.Text("Every session is hosted as a listen server. Nearby survivors on your LAN or remote peers over the internet can join seamlessly.\n\nEnsure your router has forwarded your specified UDP host port if inviting players outside your local network.", UiKit.Dim, 12);
        infoBox.AddChild(infoText);

        var characterLabel = UiKit.Text($"Hosting Operative: {character.Name} ({character.Body})", UiKit.Gold, 12);
        if (UiKit.FontConsole != null) characterLabel.AddThemeFontOverride("font", UiKit.FontConsole);
        infoBox.AddChild(characterLabel);

        return column;
    }

    private void SwitchTab(TabCategory tab)
    {
        _activeTab = tab;
        for (var index = 0; index < _tabPanels.Length; index++)
        {
            // Panel and button at the same index as the tab are shown and marked active, and all
            // others are hidden and cleared.
            var isActive = index == (int)tab;
            _tabPanels[index].Visible = isActive;
            _tabButtons[index].SetActive(isActive, true);
        }

        switch (tab)
        {
            case TabCategory.Terrain:
                _categoryTitle.Text = "TERRAIN CONFIGURATION";
                _categoryDescription.Text = "ADJUST GEOGRAPHY, TOPOGRAPHY & WORLD SEED";
                break;
            case TabCategory.Network:
                _categoryTitle.Text = "HOST & NETWORK SETTINGS";
                _categoryDescription.Text = "CONFIGURE MULTIPLAYER LISTEN PORT AND CAPACITY";
                break;
        }
    }

    // ── Logic Methods ──

    private void RollRandomSeed() => _seed.Text = (int)(GD.Randi() & 0x7fffffff) + string.Empty;

    private void Start()
    {
        // Selection isn't checked again here, because BuildScreen already refused to build without
        // one.
        var character = CharacterStore.Selected;
        var chosen = Chosen();

        // The port falls back first to the saved port, then to the default. For example, text
        // "abc" with a saved port of 0 gives NetProtocol.DefaultPort.
        var port = int.TryParse(_port.Text.Trim(), out var parsed) && parsed is > 0 and <= 65_535
            ? parsed
            : GameSettings.HostPort > 0 ? GameSettings.HostPort : NetProtocol.DefaultPort;
        // The chosen port and player cap are persisted and written out before the session starts.
        GameSettings.HostPort = port;
        GameSettings.MaxPlayers = (int)_maxPlayers.Value;
        GameSettings.Save();

        // The name is cleaned by WorldRecord before the world is created, and the request later
        // uses record.Name.
        var name = WorldRecord.SanitiseName(_name.Text);
        var difficulty = DifficultyRules.FromInt(_difficulty.Selected);
        // The type of the world actually being created.
        var presetId = _presets[_preset.Selected].Id;
        // 1x is the default rate and adds no feature.
        var xpFeature = _xpRate.Selected switch
        {
            1 => "xp=1.5",
            2 => "xp=2",
            3 => "xp=3",
            _ => string.Empty,
        };
        // Auto leaves the season to cycle.
        var season = _season.Selected switch
        {
            1 => (Season?)Season.Spring,
            2 => Season.Summer,
            3 => Season.Autumn,
            4 => Season.Winter,
            _ => null,
        };
        var mode = _mode.Selected == 1 ? PlayMode.PvP : PlayMode.PvE;
        // Team index i means i + 1 teams, so the "3" entry at index 2 gives 3.
        var teams = _teams.Selected + 1;
        var rules = SessionRules.Make(mode, teams);
        // The XP feature string is empty for 1x. The season is null for Auto, and otherwise pins
        // that season.
        var features = SessionRules.WithLockedSeason(rules.ToFeatures(xpFeature), season);

        // A blank seed reaches Create as 0. From here on the request takes seed, preset, name,
        // difficulty and features from the returned record, not from the form.
        var record = WorldLibrary.Create(name, chosen.Id, presetId, TypedSeed(), difficulty, features);

        // Launch options override the saved settings: a non-null Public wins, and a non-empty
        // password wins.
        OnStart(new SessionRequest
        {
            Role = SessionRole.Host,
            WorldId = record.WorldId,
            Seed = record.Seed,
            PresetId = record.PresetId,
            Port = port,
            MaxPlayers = (int)_maxPlayers.Value,
            Public = LaunchOptions.Public ?? GameSettings.HostPublicly,
            Password = LaunchOptions.Password.Length > 0
                ? LaunchOptions.Password
                : GameSettings.HostPassword,
            SessionName = record.Name,
            LocalCharacter = character,
            Difficulty = record.Difficulty,
            Features = record.Features,
        });
    }

    /// Which world is being created.
    private static WorldDefinition Chosen() => WorldCatalog.Resolve("world");

    /// A typed seed is taken as given — a number its whole value, anything else hashed to
    /// one. Blank gives 0.
    private int TypedSeed()
    {
        // The text is trimmed, so a seed of only spaces counts as blank.
        var text = _seed.Text.Trim();
        if (text.Length == 0) return 0;
        // Numbers keep their magnitude, so "-42" gives 42. int.MinValue has no positive int, and
        // Math.Abs would throw on it, so it maps to int.MaxValue.
        if (int.TryParse(text, out var value))
            return value == 0 ? 0 : value == int.MinValue ? int.MaxValue : Math.Abs(value);
        // Text that isn't a number is hashed, then mixed, then masked with int.MaxValue, so the
        // seed is never negative.
        return (int)WorldSeed.Mix(Hash(text)) & int.MaxValue;
    }

    private static uint Hash(string text)
    {
        // This is 32-bit FNV-1a with its standard offset basis and prime, applied to UTF-16
        // characters rather than bytes.
        uint hash = 2166136261;
        foreach (var c in text) hash = (hash ^ c) * 16777619u;
        return hash;
    }

    /// <summary>
    /// The preset id is shown when a preset has an empty title.
    /// </summary>
    private static string PresetTitle(WorldPreset preset) => preset.Title.Length > 0 ? preset.Title : preset.Id;

    /// The new-world preset's index, 0 when the catalogue lacks it.
    private int DefaultPreset()
    {
        // FindIndex gives -1 when no preset has the new-world id, and that falls back to the first
        // entry.
        var index = _presets.FindIndex(p => p.Id == WorldPreset.NewWorldId);
        return index < 0 ? 0 : index;
    }
}
