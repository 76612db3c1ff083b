/*
 * Builds the menu for hosting a new world: a sidebar rail with two tab buttons plus Start, Roll
 * Seed and Back actions, and a content panel that holds one panel per tab, with only one shown at
 * a time. BuildScreen first creates every input widget, then the two panel builders place those
 * widgets into rows, and then SwitchTab and OnWorldChanged set the initial visibility and text.
 * Start reads the widgets, saves the port and player count to GameSettings, creates a record
 * through WorldLibrary and passes a host SessionRequest to OnStart. Seed text becomes an int
 * through TypedSeed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Net;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.Client.Menus;

/// <summary>
/// New-world configuration, structured as a tabbed workflow with mutually-exclusive sidebar tabs.
/// </summary>
public sealed partial class CreateWorldScreen : MenuScreen
{
    /// <summary>
    /// Required init callback, so whoever creates the screen must supply it; Start calls it once
    /// with the finished host request.
    /// </summary>
    public required Action<SessionRequest> OnStart { get; init; }
    public required Action OnBack { get; init; }

    // The backdrop is the map itself.
    protected override float BackdropAlpha => 0f;

    /// <summary>
    /// The enum values 0 and 1 double as indexes into _tabPanels and _tabButtons through the cast
    /// in SwitchTab, so a new category also needs both arrays grown.
    /// </summary>
    private enum TabCategory { Terrain, Network }

    private readonly List<WorldPreset> _presets;

    // Tab state
    private TabCategory _activeTab = TabCategory.Terrain;
    /// <summary>
    /// Both arrays are sized 2 in the constructor and filled in BuildScreen, button i and panel i
    /// belonging to the same category.
    /// </summary>
    private readonly Control[] _tabPanels;
    private readonly MenuActionButton[] _tabButtons;

    private Label _categoryTitle;
    private Label _categoryDescription;

    /// <summary>
    /// Assigned in BuildScreen before BuildTerrainPanel and BuildNetworkPanel run, because those
    /// builders wrap these existing widgets in rows.
    /// </summary>
    private LineEdit _name, _seed, _port;
    private OptionButton _world;
    private OptionButton _preset;
    private OptionButton _difficulty;
    private SpinBox _maxPlayers;

    /// <summary>
    /// OnWorldChanged shows or hides these rows, and writes _note, whenever the world choice
    /// changes.
    /// </summary>
    private Control _presetRow;
    private Control _seedRow;
    private Label _note;

    public CreateWorldScreen()
    {
        // Copied list whose order matches the _preset items, so _preset.Selected indexes straight
        // into it in Start.
        _presets = [.. WorldPreset.All];
        _tabPanels = new Control[2];
        _tabButtons = new MenuActionButton[2];
    }

    protected override void BuildScreen()
    {
        // Throws when no character is selected; Start later reads the same store with the
        // null-forgiving operator and relies on this check having passed.
        var character = CharacterStore.Selected
            ?? throw new InvalidOperationException("CreateWorldScreen needs a selected character.");

        // HOST & GENERATION sidebar
        var rail = BuildRail("NEW REALM", $"WORLD GENERATION // HOSTING AS {character.Name.ToUpperInvariant()}", 38);

        // Create tab selectors
        var terrainTab = new MenuActionButton("TERRAIN & SEED", "Configure world geography and procedural seed", () => SwitchTab(TabCategory.Terrain));
        _tabButtons[0] = terrainTab;
        rail.AddChild(terrainTab);

        var networkTab = new MenuActionButton("HOST & NETWORK", "Listen server port and player capacity", () => SwitchTab(TabCategory.Network));
        _tabButtons[1] = networkTab;
        rail.AddChild(networkTab);

        rail.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });

        var actions = new VBoxContainer();
        actions.AddThemeConstantOverride("separation", 8);
        rail.AddChild(actions);

        var start = UiKit.AmberAction("INITIALIZE REALM", Start);
        actions.AddChild(start);

        var actionRow = new HBoxContainer();
        actionRow.AddThemeConstantOverride("separation", 10);
        actions.AddChild(actionRow);

        var roll = UiKit.Action("Roll Seed", RollRandomSeed);
        roll.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        actionRow.AddChild(roll);

        // Action back
        var back = UiKit.Action("Back", OnBack);
        back.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        actionRow.AddChild(back);

        // CONTENT PANEL glass pill
        var content = BuildContentPanel(out _categoryTitle, out _categoryDescription);

        _name = UiKit.Field("World name", $"{character.Name}'s world", 48);
        _world = UiKit.Options(WorldCatalog.Menu.Select(w => w.Title).ToArray());
        // DefaultPreset sets the initially selected item, which needs _presets already filled by
        // the constructor.
        _preset = UiKit.Options(_presets.Select(PresetTitle).ToArray(), DefaultPreset());
        // Start turns the selected index into a difficulty through DifficultyRules.FromInt, so the
        // order of these two items is the integer it receives.
        _difficulty = UiKit.Options([DifficultyRules.Name(Difficulty.Easy), DifficultyRules.Name(Difficulty.Survival)]);
        _seed = UiKit.Field("Leave blank for a random seed", string.Empty, 11);
        _port = UiKit.Field("Port", GameSettings.HostPort.ToString(), 5);
        // Player capacity is limited to the range 1 to 8, starting from the saved setting.
        _maxPlayers = new SpinBox { MinValue = 1, MaxValue = 8, Value = GameSettings.MaxPlayers };

        // Must run after the widgets above exist and after BuildContentPanel, because SwitchTab
        // and OnWorldChanged later use the rows and labels created here.
        _tabPanels[0] = BuildTerrainPanel();
        _tabPanels[1] = BuildNetworkPanel(character);

        // Every panel is added hidden; SwitchTab below makes exactly one visible.
        foreach (var p in _tabPanels)
        {
            p.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            p.SizeFlagsVertical = SizeFlags.ExpandFill;
            content.AddChild(p);
            p.Visible = false;
        }

        _world.ItemSelected += _ => OnWorldChanged();
        SwitchTab(TabCategory.Terrain);
        // Called once directly because assigning the handler does not fire for the initial
        // selection, so the preset row, seed row and note start in the right state.
        OnWorldChanged();
    }

    private Control BuildTerrainPanel()
    {
        var w = new VBoxContainer();
        w.AddThemeConstantOverride("separation", 10);

        w.AddChild(UiKit.GlassRow("Realm Name", _name));

        var typeRow = UiKit.GlassRow("World Environment", _world);
        typeRow.Visible = WorldCatalog.Menu.Count > 1;   // no point setting a field there is one option
        w.AddChild(typeRow);

        _presetRow = UiKit.GlassRow("World Type", _preset);
        w.AddChild(_presetRow);

        _seedRow = UiKit.GlassRow("World Seed", _seed);
        w.AddChild(_seedRow);

        w.AddChild(UiKit.GlassRow("Difficulty", _difficulty));

        // Text footnote card
        var blurb = new PanelContainer();
        blurb.AddThemeStyleboxOverride("panel", UiKit.GlassPill(0.28f, 4));

        var blurbBox = new VBoxContainer();
        blurbBox.AddThemeConstantOverride("separation", 4);
        blurb.AddChild(blurbBox);

        var hdr = new Label { Text = "PROCEDURAL PROTOCOL" };
        if (UiKit.FontConsole is not null) hdr.AddThemeFontOverride("font", UiKit.FontConsole);
        hdr.AddThemeFontSizeOverride("font_size", UiKit.Px(11));
        hdr.AddThemeColorOverride("font_color", UiKit.Gold);
        blurbBox.AddChild(hdr);

        _note = UiKit.Text(string.Empty, UiKit.Dim, 12);
        blurbBox.AddChild(_note);

        w.AddChild(blurb);
        return w;
    }

    private Control BuildNetworkPanel(CharacterProfile character)
    {
        var w = new VBoxContainer();
        w.AddThemeConstantOverride("separation", 10);

        w.AddChild(UiKit.GlassRow("Listen Port", _port));
        w.AddChild(UiKit.GlassRow("Max Survivors", _maxPlayers));

        // How anyone finds this world, and whether it is announced to the lobby at all.
        HostAccessRows.AddTo(w);

        // The getter applies the same rule as Start: text that parses to 1 through 65535 is used
        // as-is, anything else gives 27015, so "70000" or "abc" reports 27015. The setter writes a
        // chosen port back into the field.
        w.AddChild(new PortHelpCard(() => int.TryParse(_port.Text, out var p) && p is > 0 and < 65536 ? p : 27015,
            p => _port.Text = p.ToString()));

        var blurb = new PanelContainer();
        blurb.AddThemeStyleboxOverride("panel", UiKit.GlassPill(0.28f, 4));
        var blurbBox = new VBoxContainer();
        blurbBox.AddThemeConstantOverride("separation", 6);
        blurb.AddChild(blurbBox);

        var hdr = new Label { Text = "HOSTING ARCHITECTURE" };
        if (UiKit.FontConsole is not null) hdr.AddThemeFontOverride("font", UiKit.FontConsole);
        hdr.AddThemeFontSizeOverride("font_size", UiKit.Px(11));
        hdr.AddThemeColorOverride("font_color", UiKit.Gold);
        blurbBox.AddChild(hdr);

        var desc = UiKit.Text("Every session is hosted as a listen server. Nearby survivors on your LAN or remote peers over the internet can join seamlessly.\n\nEnsure your router has forwarded your specified UDP host port if inviting players outside your local network.", UiKit.Dim, 12);
        blurbBox.AddChild(desc);

        var localChar = UiKit.Text($"Hosting Operative: {character.Name} ({character.Body})", UiKit.Gold, 12);
        if (UiKit.FontConsole is not null) localChar.AddThemeFontOverride("font", UiKit.FontConsole);
        blurbBox.AddChild(localChar);

        w.AddChild(blurb);
        return w;
    }

    private void SwitchTab(TabCategory tab)
    {
        _activeTab = tab;
        for (int i = 0; i < _tabPanels.Length; i++)
        {
            // A panel and its button are active only when their index equals the enum value, so
            // switching to Network shows panel 1 and hides panel 0.
            bool active = i == (int)tab;
            _tabPanels[i].Visible = active;
            _tabButtons[i].SetActive(active);
        }

        // Update typography header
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

    private void RollRandomSeed()
    {
        // GD.Randi returns a uint; masking with int.MaxValue clears the top bit so the cast is
        // never negative, for example 0xFFFFFFFF becomes 2147483647. The digits land in the seed
        // field and TypedSeed parses them again.
        _seed.Text = ((int)(GD.Randi() & int.MaxValue)).ToString();
    }

    private void OnWorldChanged()
    {
        var chosen = Chosen();
        // Worlds that are not generated ignore preset and seed, so their rows are hidden.
        _presetRow.Visible = chosen.Generated;
        _seedRow.Visible = chosen.Generated;

        _note.Text = chosen.Generated
            ? "Two worlds of the same type and seed are identical — typing the seed of one you already have opens that one.\n\nOther players join with this machine's LAN address, or its public address with the port forwarded."
            : "The sandbox is a fixed test scene. It is not saved and does not appear in your worlds.";
    }

    private void Start()
    {
        var character = CharacterStore.Selected!;
        var chosen = Chosen();

        // For example "8080" gives 8080, while "0" or an empty field gives 27015.
        var port = int.TryParse(_port.Text, out var p) && p is > 0 and < 65536 ? p : 27015;
        GameSettings.HostPort = port;
        GameSettings.MaxPlayers = (int)_maxPlayers.Value;
        GameSettings.Save();

        var sanitisedName = WorldRecord.SanitiseName(_name.Text);
        var difficulty = DifficultyRules.FromInt(_difficulty.Selected);
        // Generated worlds take the selected preset's Id; any other world passes its own world Id
        // as the preset id.
        var presetId = chosen.Generated ? _presets[_preset.Selected].Id : chosen.Id;
        // TypedSeed may return 0 for a blank field; the request below uses record.Seed rather than
        // the typed value.
        var record = WorldLibrary.Create(sanitisedName, chosen.Id, presetId, TypedSeed(), difficulty);

        // Launch options override the saved settings: Public falls back to HostPublicly when null,
        // and Password falls back to HostPassword when the launch password is empty.
        OnStart(new SessionRequest
        {
            Role = SessionRole.Host,
            WorldId = record.WorldId,
            Seed = record.Seed,
            PresetId = record.PresetId,
            Port = port,
            MaxPlayers = (int)_maxPlayers.Value,
            Public = LaunchOptions.Public ?? GameSettings.HostPublicly,
            Password = LaunchOptions.Password.Length > 0 ? LaunchOptions.Password : GameSettings.HostPassword,
            SessionName = record.Name,
            LocalCharacter = character,
            Difficulty = record.Difficulty,
        });
    }

    /// <summary>
    /// _world's items were built from WorldCatalog.Menu in the same order, so the selected index
    /// maps directly to its definition.
    /// </summary>
    private WorldDefinition Chosen() => WorldCatalog.Menu[_world.Selected];

    private int TypedSeed()
    {
        var raw = _seed.Text.Trim();
        // A blank or all-whitespace field yields 0.
        if (raw.Length == 0) return 0;                       // the start flow rolls one
        if (int.TryParse(raw, out var explicitSeed))
            return explicitSeed == int.MinValue ? int.MaxValue : Math.Abs(explicitSeed);
        // Non-numeric text such as a word is hashed, mixed through WorldSeed.Mix and masked to a
        // non-negative int, so the same text always gives the same seed.
        return (int)(WorldSeed.Mix(Hash(raw)) & int.MaxValue);
    }

    // Stable across builds — string.GetHashCode is not guaranteed to be.
    private static uint Hash(string text)
    {
        // Unchecked so the multiply wraps modulo 2^32 instead of throwing in a checked build; this
        // is the 32-bit FNV-1a scheme, applied to each UTF-16 char.
        unchecked
        {
            uint hash = 2166136261;
            foreach (var c in text) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }

    /// <summary>
    /// Presets with an empty Title show their Id in the menu.
    /// </summary>
    private static string PresetTitle(WorldPreset preset) => preset.Title.Length > 0 ? preset.Title : preset.Id;

    private int DefaultPreset()
    {
        // Falls back to the first preset when no preset has the Id "archipelago".
        var archipelago = _presets.FindIndex(p => p.Id == "archipelago");
        return archipelago < 0 ? 0 : archipelago;
    }
}
