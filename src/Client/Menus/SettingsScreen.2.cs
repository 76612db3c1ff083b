/*
 * Builds a five-tab settings menu (display, graphics, audio, controls, player and network) whose
 * controls are seeded from GameSettings and GraphicsSettings.Current as each panel is built.
 * Nothing is written back while the player edits; Apply copies every control into those stores,
 * saves, applies and then calls OnClose, while Back calls OnClose without writing. BuildScreen
 * builds the tab rail and all panels, shows the Display tab and subscribes to window resizes. Two
 * flags link the handlers: _resolutionTouched stops resize events from rebuilding the size list
 * and lets Apply resize the window, and _fillingPreset stops MarkCustom while FillGraphics sets
 * controls in bulk. Several handlers fire before every control exists, so they check for null
 * fields and return early.
 */
using System;
using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.Widgets;

namespace Zalteno.Core.Client.Menus;

public sealed partial class SettingsScreen : MenuScreen
{
    /// <summary>
    /// Invoked by the Back button directly, and by Apply as its last step after saving.
    /// </summary>
    public required Action OnClose { get; init; }

    /// <summary>
    /// Ordered from largest to smallest; BuildResolutionItems keeps this order and drops any size
    /// larger than the current monitor in either dimension.
    /// </summary>
    private static readonly Vector2I[] StandardSizes =
    [
        new(3840, 2160), new(3440, 1440), new(2560, 1440), new(2560, 1080),
        new(1920, 1080), new(1600, 900), new(1366, 768), new(1280, 720), new(1024, 576)
    ];

    /// <summary>
    /// The selected index is used directly as an index into GameSettings.WindowModes, so these
    /// labels must stay in that array's order.
    /// </summary>
    private static readonly string[] WindowModeLabels =
        ["Fullscreen", "Borderless Window", "Windowed"];

    /// <summary>
    /// Any negative value, including this default of -1, means "not set", and BackdropAlpha then
    /// falls back to 0.
    /// </summary>
    public float CustomBackdropAlpha { get; init; } = -1.0f;
    /// <summary>
    /// Same rule as CustomBackdropAlpha: a negative value makes BackdropBlurLod return 0.
    /// </summary>
    public float CustomBackdropBlurLod { get; init; } = -1.0f;

    protected override float BackdropAlpha => CustomBackdropAlpha >= 0f ? CustomBackdropAlpha : 0f;
    protected override float BackdropBlurLod => CustomBackdropBlurLod >= 0f ? CustomBackdropBlurLod : 0f;

    /// <summary>
    /// One panel per TabCategory value; SwitchTab compares the slot index with the enum's integer
    /// value, so slot i must hold the panel for category i.
    /// </summary>
    private readonly Control[] _tabPanels = new Control[5];
    private readonly MenuActionButton[] _tabButtons = new MenuActionButton[5];
    private TabCategory _activeTab = TabCategory.Display;

    private Label _categoryTitle = null!;
    private Label _categoryDescription = null!;

    // Display
    private OptionButton _windowMode = null!;
    private OptionButton _resolution = null!;
    /// <summary>
    /// Parallel to the items of _resolution: item i of the dropdown shows _resolutionSizes[i],
    /// which is what Apply reads back.
    /// </summary>
    private Vector2I[] _resolutionSizes = [];
    private Label _resolutionInfo = null!;
    private CheckBox _vsync = null!;
    private OptionButton _uiScale = null!;
    private HSlider _interfaceSize = null!;
    private CheckBox _hudSafeArea = null!;
    private OptionButton _hudDensity = null!;
    private HSlider _hudFx = null!;
    private HSlider _fov = null!;
    private HSlider _screenFx = null!;
    // Graphics
    private HSlider _sensitivity = null!;
    private HSlider _smoothing = null!;
    private OptionButton _heliFlight = null!;
    private CheckBox _heliInvert = null!;
    private OptionButton _preset = null!;
    private OptionButton _upscaler = null!;
    private HSlider _renderScale = null!;
    private OptionButton _shadows = null!;
    private OptionButton _clouds = null!;
    private OptionButton _vegetation = null!;
    private OptionButton _drawDistance = null!;
    private CheckBox _sdfgi = null!;
    private CheckBox _ssil = null!;
    private CheckBox _ssao = null!;
    private CheckBox _ssr = null!;
    private CheckBox _glow = null!;
    /// <summary>
    /// True only inside FillGraphics, so the change events raised while it sets controls do not
    /// make MarkCustom recompute the preset halfway through.
    /// </summary>
    private bool _fillingPreset;

    private HSlider _masterVol = null!;
    private HSlider _musicVol = null!;
    private HSlider _sfxVol = null!;
    private HSlider _ambientVol = null!;
    private LineEdit _playerName = null!;
    private LineEdit _hostPort = null!;
    private HSlider _maxPlayers = null!;
    private CheckBox _checkForUpdates = null!;
    /// <summary>
    /// Set when the player picks a size, or when RestoreDefaults finds 1920 x 1080 in the list.
    /// Once set, resize events no longer rebuild the list, and Apply resizes the window to the
    /// chosen size.
    /// </summary>
    private bool _resolutionTouched;

    protected override void BuildScreen()
    {
        // Rail with 5 category tabs
        var rail = BuildRail("SETTINGS", "SYSTEM CONFIGURATION // LOCAL PREFERENCES", gap: 38);
        (string Code, string Text)[] tabs = [
            ("DISPLAY", "Window, resolution & interface"),
            ("GRAPHICS", "Detail presets, lighting & upscaling"),
            ("AUDIO", "Volume levels & sound mixing"),
            ("CONTROLS", "Mouse, flight & key bindings"),
            ("PLAYER & NETWORK", "Name, hosting & updates")
        ];

        // tabIndex is copied on each pass so every button's lambda captures its own index rather
        // than the shared loop variable.
        for (int i = 0; i < tabs.Length; i++)
        {
            int tabIndex = i;
            var btn = new MenuActionButton(tabs[i].Code, tabs[i].Text, () => SwitchTab((TabCategory)tabIndex));
            _tabButtons[i] = btn;
            rail.AddChild(btn);
        }

        // An expanding empty control takes the spare height, pushing the Apply, Defaults and Back
        // group to the bottom of the rail.
        rail.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });

        var bottom = new VBoxContainer();
        bottom.AddThemeConstantOverride("separation", 8);
        rail.AddChild(bottom);

        bottom.AddChild(UiKit.AmberAction("APPLY CHANGES", Apply));
        
        var footerRow = new HBoxContainer();
        footerRow.AddThemeConstantOverride("separation", 10);
        bottom.AddChild(footerRow);
        
        var defaults = UiKit.Action("Defaults", RestoreDefaults);
        defaults.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        footerRow.AddChild(defaults);

        // Closes without calling Apply, so edits made on this screen never reach GameSettings.
        var back = UiKit.Action("Back", OnClose);
        back.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        footerRow.AddChild(back);

        // Content area
        var content = BuildContentPanel(out _categoryTitle, out _categoryDescription);

        // Build tabs
        _tabPanels[0] = BuildDisplayPanel();
        // Built in TabCategory order; BuildGraphicsPanel reads GraphicsSettings.Current once, so
        // its controls show the stored values at the time the screen opens.
        _tabPanels[1] = BuildGraphicsPanel();
        _tabPanels[2] = BuildAudioPanel();
        _tabPanels[3] = BuildControlsPanel();
        _tabPanels[4] = BuildGameplayPanel();

        // Every panel starts hidden; SwitchTab then shows exactly the one that matches the target
        // category.
        foreach (var tab in _tabPanels)
        {
            tab.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            tab.SizeFlagsVertical = SizeFlags.ExpandFill;
            content.AddChild(tab);
            tab.Visible = false;
        }

        // Default tab is active
        SwitchTab(TabCategory.Display);
        _tabButtons[0].SetActive(true);

        var window = GetWindow();
        // Kept in a local so the same delegate instance that was added can be removed when the
        // screen leaves the tree.
        Action onResized = OnWindowResized;
        window.SizeChanged += onResized;
        // Unsubscribes when this node exits the tree. The validity check skips the removal if the
        // window object has already been freed.
        TreeExiting += () => { if (GodotObject.IsInstanceValid(window)) window.SizeChanged -= onResized; };

        // Runs only now, because the earlier calls made during panel building return early while
        // _resolutionInfo, _resolution or _interfaceSize is still null.
        RefreshResolutionInfo();
    }

    /// <summary>
    /// Shows one panel, highlights its button and replaces the content header's title and
    /// description with the text for that category.
    /// </summary>
    private void SwitchTab(TabCategory target)
    {
        _activeTab = target;
        for (int i = 0; i < _tabPanels.Length; i++)
        {
            bool active = i == (int)target;
            _tabPanels[i].Visible = active;
            _tabButtons[i]?.SetActive(active, true);
        }

        switch (target)
        {
            case TabCategory.Display:
                _categoryTitle.Text = "DISPLAY";
                _categoryDescription.Text = "Window mode and size, how large the interface draws, and the effects laid over the view.";
                break;
            case TabCategory.Graphics:
                _categoryTitle.Text = "GRAPHICS DETAIL";
                _categoryDescription.Text = "Pick a preset, or tune each feature. Lower settings trade looks for frame rate.";
                break;
            case TabCategory.Audio:
                _categoryTitle.Text = "AUDIO SYSTEM";
                _categoryDescription.Text = "Multi-bus volume levels, ambient soundscape, and sound effect mixing.";
                break;
            case TabCategory.Controls:
                _categoryTitle.Text = "CONTROLS & INPUT";
                _categoryDescription.Text = "Mouse and helicopter handling, and the keys for everything else.";
                break;
            case TabCategory.Gameplay:
                _categoryTitle.Text = "PLAYER & NETWORK";
                _categoryDescription.Text = "Your survivor's name, the defaults for a game you host, and update checks.";
                break;
        }
    }

    /// <summary>
    /// The first heading in a column gets no top margin and each later heading gets 10, which
    /// separates groups without leaving a gap at the top.
    /// </summary>
    private static void Section(VBoxContainer col, string title)
    {
        var heading = UiKit.Text(title, UiKit.Gold, 12);
        heading.AutowrapMode = TextServer.AutowrapMode.Off;
        var margin = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        margin.AddThemeConstantOverride("margin_top", col.GetChildCount() == 0 ? 0 : 10);
        margin.AddChild(heading);
        col.AddChild(margin);
    }

    /// <summary>
    /// The readout starts as format(value) and is updated on every ValueChanged before the optional
    /// callback runs, so values set from code, as in RestoreDefaults, also refresh the readout.
    /// </summary>
    private static HSlider SliderRow(VBoxContainer col, string caption, float min, float max, float step,
        float value, Func<double, string> format, Action<double>? changed = null)
    {
        var slider = UiKit.Slider(min, max, step, value);
        var readout = SliderValueLabel(format(value));
        slider.ValueChanged += val =>
        {
            readout.Text = format(val);
            changed?.Invoke(val);
        };
        var row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        slider.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        row.AddChild(slider);
        row.AddChild(readout);
        col.AddChild(UiKit.GlassRow(caption, row));
        return slider;
    }

    /// <summary>
    /// Formats a 0 to 1 fraction with no decimals: 0.85 becomes "85%" and 0.755 rounds to "76%".
    /// </summary>
    private static string Percent(double v) => $"{v * 100:0}%";

    private static Label SliderValueLabel(string initialText)
    {
        var l = UiKit.Text(initialText, UiKit.Gold)!;
        l.AutowrapMode = TextServer.AutowrapMode.Off;
        // The 64-pixel minimum width keeps the slider the same length as the readout text grows or
        // shrinks.
        l.CustomMinimumSize = new Vector2(64, 0);
        l.HorizontalAlignment = HorizontalAlignment.Right;
        return l;
    }

    /// <summary>
    /// Converts seconds to whole milliseconds: 0.025 shows "25 ms". Anything at or below 0.001
    /// shows "Off", which includes the slider's 0 minimum.
    /// </summary>
    private static string FormatSmoothing(double val) => val <= 0.001 ? "Off" : $"{val * 1000:0} ms";

    private VBoxContainer BuildDisplayPanel()
    {
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 8);

        Section(col, "WINDOW");
        // A stored mode not found in WindowModes gives -1, which Math.Max turns into 0, the first
        // entry.
        _windowMode = UiKit.Options(WindowModeLabels,
            Math.Max(0, Array.IndexOf(GameSettings.WindowModes, GameSettings.WindowMode)));
        // Changing the mode only updates whether the resolution row is enabled and refreshes the
        // info text; nothing is applied to the window until Apply.
        _windowMode.ItemSelected += _ => UpdateResolutionState();
        col.AddChild(UiKit.GlassRow("Window Mode", _windowMode));

        // Starts with a single "-" item, which BuildResolutionItems replaces right away with the
        // real list.
        _resolution = UiKit.Options(["-"], 0);
        _resolution.ItemSelected += _ => { _resolutionTouched = true; RefreshResolutionInfo(); };
        col.AddChild(UiKit.GlassRow("Resolution", _resolution));
        BuildResolutionItems();

        _resolutionInfo = UiKit.Tagline(string.Empty)!;
        _resolutionInfo.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        col.AddChild(_resolutionInfo);

        _vsync = UiKit.Check("Enable V-Sync (smooth pacing, avoids tearing)", GameSettings.Vsync);
        col.AddChild(UiKit.GlassRow("Vertical Sync", _vsync));

        Section(col, "INTERFACE");
        string[] scaleLabels = ["Small", "Normal", "Large"];
        // Only "small" and "large" are recognised, in any letter case; every other stored value,
        // including "normal", selects the middle entry.
        int scaleIndex = GameSettings.UiScale.ToLowerInvariant() switch
        {
            "small" => 0,
            "large" => 2,
            _ => 1
        };
        _uiScale = UiKit.Options(scaleLabels, scaleIndex);
        col.AddChild(UiKit.GlassRow("Text Size", _uiScale));

        // The info text depends on this slider's value, so every move refreshes it.
        _interfaceSize = SliderRow(col, "Interface Scale", 0.75f, 1.5f, 0.05f, GameSettings.InterfaceSize,
            Percent, _ => RefreshResolutionInfo());

        _hudSafeArea = UiKit.Check("Keep HUD panels inside a 16:9 frame (ultrawide)", GameSettings.HudSafeArea);
        col.AddChild(UiKit.GlassRow("Ultrawide HUD", _hudSafeArea));

        // The selected index is looked up in GameSettings.HudDensities by Apply, so these four
        // labels must stay in that array's order.
        _hudDensity = UiKit.Options(
            ["Contextual (follows what you are doing)", "Full (every panel, always)",
             "Minimal (reticle, instruments, alarms)", "Off (screenshots)"],
            Math.Max(0, Array.IndexOf(GameSettings.HudDensities, GameSettings.HudDensity)));
        col.AddChild(UiKit.GlassRow("HUD Density", _hudDensity));

        _hudFx = SliderRow(col, "HUD Projection", 0f, 1f, 0.05f, GameSettings.HudProjection, Percent);

        Section(col, "CAMERA & EFFECTS");

        _fov = SliderRow(col, "Field of View", 60f, 115f, 1f, GameSettings.Fov, v => $"{v:0}°");
        _screenFx = SliderRow(col, "Screen Effects", 0f, 1f, 0.05f, GameSettings.ScreenEffects, Percent);

        return col;
    }

    /// <summary>
    /// The clamp keeps the lookup in range when nothing is selected (-1), which gives the first
    /// mode.
    /// </summary>
    private string SelectedMode => GameSettings.WindowModes[Math.Clamp(_windowMode.Selected, 0, GameSettings.WindowModes.Length - 1)];

    /// The size the window holds when windowed: its live size, or the size restored on open.
    private Vector2I CurrentWindowedSize()
    {
        var window = GetWindow();
        // A fullscreen window reports the screen's size, so in that case the saved windowed size
        // is used instead, as long as WindowLayout holds one; otherwise the live size is returned.
        var live = window.Mode is not (Window.ModeEnum.Fullscreen or Window.ModeEnum.ExclusiveFullscreen);
        return live || !GameSettings.WindowLayout.HasRect
            ? window.Size
            : new Vector2I(GameSettings.WindowLayout.Width, GameSettings.WindowLayout.Height);
    }

    /// <summary>
    /// Lists the standard sizes that fit the monitor plus the size the window has now, and selects
    /// that size. A preferred size, when passed, takes the place of the window's size.
    /// </summary>
    private void BuildResolutionItems(Vector2I? preferred = null)
    {
        var current = preferred ?? CurrentWindowedSize();
        // Clamps the window's screen index into the range of connected screens so ScreenGetSize is
        // never asked for a screen that does not exist.
        int screen = Math.Clamp(GetWindow().CurrentScreen, 0, Math.Max(0, DisplayServer.GetScreenCount() - 1));
        var monitor = DisplayServer.ScreenGetSize(screen);

        var list = new System.Collections.Generic.List<Vector2I>();
        foreach (var size in StandardSizes)
            if (size.X <= monitor.X && size.Y <= monitor.Y) list.Add(size);
        // A size that is not already listed goes first, even when it is a standard size larger
        // than the monitor. Sizes with a zero or negative side are never added.
        if (!list.Contains(current) && current.X > 0 && current.Y > 0)
            list.Insert(0, current);
        _resolutionSizes = [.. list];

        _resolution.Clear();
        int selectedItem = 0;
        for (int i = 0; i < _resolutionSizes.Length; i++)
        {
            var item = _resolutionSizes[i];
            // The "(current)" tag appears only for a size that is not in StandardSizes; a standard
            // current size such as 1920 x 1080 keeps its own tag, "(FHD)", and is simply selected.
            string tag = item == current && Array.IndexOf(StandardSizes, item) < 0
                ? " (current)"
                : SizeTag(item);
            _resolution.AddItem($"{item.X} x {item.Y}{tag}");
            // Selection stays on item 0 only when the current size had a non-positive side and so
            // was never added to the list.
            if (item == current) selectedItem = i;
        }
        _resolution.Selected = selectedItem;
    }

    /// <summary>
    /// Sizes without a case here, such as 1600 x 900, 1366 x 768 and 1024 x 576, get no tag.
    /// </summary>
    private static string SizeTag(Vector2I size) => (size.X, size.Y) switch
    {
        (3840, 2160) => " (4K)",
        (3440, 1440) => " (ultrawide QHD)",
        (2560, 1440) => " (QHD)",
        (2560, 1080) => " (ultrawide FHD)",
        (1920, 1080) => " (FHD)",
        (1280, 720) => " (HD)",
        _ => string.Empty
    };

    private void UpdateResolutionState()
    {
        // Only the "fullscreen" mode disables the size choice; borderless and windowed modes keep
        // it enabled.
        bool fullscreen = SelectedMode == "fullscreen";
        _resolution.Disabled = fullscreen;
        // A disabled row is dimmed to 40% opacity so it looks inactive as well as ignoring input.
        _resolution.Modulate = fullscreen ? new Color(1f, 1f, 1f, 0.4f) : Colors.White;
        RefreshResolutionInfo();
    }

    /// Tracks the window as it is dragged to or away from maximized or fullscreen.
    private void OnWindowResized()
    {
        // The list follows the real window size only until the player picks a size, so a manual
        // choice is not overwritten by a later resize.
        if (!_resolutionTouched && SelectedMode != "fullscreen" && _resolution != null)
            BuildResolutionItems();
        RefreshResolutionInfo();
    }

    private void RefreshResolutionInfo()
    {
        // Returns quietly while the display panel is still being built and any of these three
        // controls is not yet assigned.
        if (_resolutionInfo == null || _resolution == null || _interfaceSize == null) return;
        // Reports the live window size, not the size picked in the dropdown, which only takes
        // effect on Apply.
        var size = GetWindow().Size;
        float factor = UiScaling.FactorFor(size, (float)_interfaceSize.Value);
        string text = $"Window now {size.X} x {size.Y}; the interface draws at {factor * 100f:0}% ";
        string hint = _resolution.Disabled
            ? "Full screen uses the desktop's own resolution; lower Render Resolution under Graphics to draw fewer pixels."
            : "Drag the window's edge or pick a size; the interface follows the window.";
        _resolutionInfo.Text = text + "(fits the window, then your Interface Scale). " + hint;
    }

    private VBoxContainer BuildGraphicsPanel()
    {
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 8);
        col.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        var graphics = GraphicsSettings.Current;

        Section(col, "PRESET");
        // A stored preset that is not one of the named presets maps to the index just after them,
        // which is where "Custom" sits in these labels.
        _preset = UiKit.Options(["Low", "Medium", "High", "Ultra", "Custom"], PresetIndex(GameSettings.GraphicsPreset));
        _preset.ItemSelected += index =>
        {
            // Picking "Custom" has an index past the named presets, so nothing happens and the
            // current detail values stay as they are.
            if (index < GraphicsSettings.Presets.Length) FillGraphics(GraphicsSettings.PresetValues(GraphicsSettings.Presets[index]));
        };
        col.AddChild(UiKit.GlassRow("Quality Preset", _preset));

        Section(col, "RESOLUTION & DETAIL");
        _upscaler = UiKit.Options(["Off (native resolution)", "FSR 1.0 (upscaled, any GPU)"],
            Math.Max(0, Array.IndexOf(GraphicsSettings.Upscalers, graphics.Upscaler)));
        // The upscaler decides whether Render Resolution can be edited, so that is updated first
        // and the preset is then recomputed from the new values.
        _upscaler.ItemSelected += _ => { UpdateRenderScaleEnabled(); MarkCustom(); };
        col.AddChild(UiKit.GlassRow("Upscaling", _upscaler));
        _renderScale = SliderRow(col, "Render Resolution", 0.5f, 1f, 0.01f, graphics.RenderScale, Percent,
            _ => MarkCustom());

        string[] levels = ["Low", "Medium", "High", "Ultra"];
        _shadows = UiKit.Options(levels, Math.Max(0, Array.IndexOf(GraphicsSettings.Levels, graphics.Shadows)));
        _shadows.ItemSelected += _ => MarkCustom();
        col.AddChild(UiKit.GlassRow("Shadows", _shadows));
        _clouds = UiKit.Options(levels, Math.Max(0, Array.IndexOf(GraphicsSettings.Levels, graphics.Clouds)));
        _clouds.ItemSelected += _ => MarkCustom();
        col.AddChild(UiKit.GlassRow("Volumetric Clouds", _clouds));
        _vegetation = UiKit.Options(["Off", "Low", "Medium", "High"],
            Math.Max(0, Array.IndexOf(GraphicsSettings.VegetationLevels, graphics.Vegetation)));
        _vegetation.ItemSelected += _ => MarkCustom();
        col.AddChild(UiKit.GlassRow("Grass & Undergrowth", _vegetation));
        _drawDistance = UiKit.Options(["Very short (450 m)", "Short (1.1 km)", "Medium (2.8 km)", "Long (unlimited)"],
            Math.Max(0, Array.IndexOf(GraphicsSettings.DrawDistances, graphics.DrawDistance)));
        _drawDistance.ItemSelected += _ => MarkCustom();
        col.AddChild(UiKit.GlassRow("Draw Distance", _drawDistance));

        Section(col, "LIGHTING & EFFECTS");
        // Each toggle, like every other detail control here, calls MarkCustom on change so the
        // preset dropdown keeps matching the current values.
        _sdfgi = ToggleRow("Global Illumination", "SDFGI bounce light (costly)", graphics.Sdfgi);
        _ssil = ToggleRow("Indirect Lighting", "Screen-space indirect light (SSIL)", graphics.Ssil);
        _ssao = ToggleRow("Ambient Occlusion", "Contact shadows in creases (SSAO)", graphics.Ssao);
        _ssr = ToggleRow("Reflections", "Reflections on wet ground (everywhere at Ultra)", graphics.Ssr);
        _glow = ToggleRow("Bloom", "Glow around bright light", graphics.Glow);

        // Sets the Render Resolution slider's starting editable state from the upscaler the panel
        // was built with.
        UpdateRenderScaleEnabled();
        return col;

        // A local function so it can add rows to this panel's col without passing the column in.
        CheckBox ToggleRow(string caption, string text, bool on)
        {
            var check = UiKit.Check(text, on);
            check.Toggled += _ => MarkCustom();
            col.AddChild(UiKit.GlassRow(caption, check));
            return check;
        }
    }

    private static int PresetIndex(string preset)
    {
        int i = Array.IndexOf(GraphicsSettings.Presets, preset);
        // Unknown names, including empty ones, return Presets.Length, the index of the "Custom"
        // entry.
        return i >= 0 ? i : GraphicsSettings.Presets.Length;
    }

    private GraphicsSettings.Values ReadGraphics()
    {
        string upscaler = GraphicsSettings.Upscalers[_upscaler.Selected];
        // With a native upscaler the scale is always 1, whatever the greyed-out slider still
        // shows.
        float scale = GraphicsSettings.IsNative(upscaler) ? 1f : (float)_renderScale.Value;
        return new GraphicsSettings.Values(
            Upscaler: upscaler,
            RenderScale: scale,
            Shadows: GraphicsSettings.Levels[_shadows.Selected],
            Sdfgi: _sdfgi.ButtonPressed,
            Ssil: _ssil.ButtonPressed,
            Ssao: _ssao.ButtonPressed,
            Ssr: _ssr.ButtonPressed,
            Glow: _glow.ButtonPressed,
            Clouds: GraphicsSettings.Levels[_clouds.Selected],
            Vegetation: GraphicsSettings.VegetationLevels[_vegetation.Selected],
            DrawDistance: GraphicsSettings.DrawDistances[_drawDistance.Selected]);
    }

    private void FillGraphics(GraphicsSettings.Values v)
    {
        // Raised before the controls change so every change event they fire returns early in
        // MarkCustom, and lowered once all of them hold the new values.
        _fillingPreset = true;
        _upscaler.Selected = Math.Max(0, Array.IndexOf(GraphicsSettings.Upscalers, v.Upscaler));
        _renderScale.Value = v.RenderScale;
        _shadows.Selected = Math.Max(0, Array.IndexOf(GraphicsSettings.Levels, v.Shadows));
        _clouds.Selected = Math.Max(0, Array.IndexOf(GraphicsSettings.Levels, v.Clouds));
        _vegetation.Selected = Math.Max(0, Array.IndexOf(GraphicsSettings.VegetationLevels, v.Vegetation));
        _drawDistance.Selected = Math.Max(0, Array.IndexOf(GraphicsSettings.DrawDistances, v.DrawDistance));
        _sdfgi.ButtonPressed = v.Sdfgi;
        _ssil.ButtonPressed = v.Ssil;
        _ssao.ButtonPressed = v.Ssao;
        _ssr.ButtonPressed = v.Ssr;
        _glow.ButtonPressed = v.Glow;
        _fillingPreset = false;
        // Run after the fill because the upscaler may have changed, which decides whether the
        // render scale slider can be edited.
        UpdateRenderScaleEnabled();
    }

    private void MarkCustom()
    {
        // Fires for every control while the panel is still being built.
        if (_fillingPreset || _preset == null || _glow == null) return;
        // Shows whatever preset name PresetFor gives for the current values; a name outside
        // Presets selects "Custom".
        _preset.Selected = PresetIndex(GraphicsSettings.PresetFor(ReadGraphics()));
    }

    private void UpdateRenderScaleEnabled()
    {
        // Returns early while the graphics panel is being built, before both controls exist.
        if (_renderScale == null || _upscaler == null) return;
        bool native = GraphicsSettings.IsNative(GraphicsSettings.Upscalers[_upscaler.Selected]);
        _renderScale.Editable = !native;
        _renderScale.Modulate = _renderScale.Editable ? Colors.White : new Color(1f, 1f, 1f, 0.4f);
    }

    private VBoxContainer BuildAudioPanel()
    {
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 8);

        // All four volumes are 0 to 1 fractions with a 0.01 step, shown as whole percentages.
        _masterVol = SliderRow(col, "Master Volume", 0f, 1f, 0.01f, GameSettings.MasterVolume, Percent);
        _musicVol = SliderRow(col, "Music & Atmosphere", 0f, 1f, 0.01f, GameSettings.MusicVolume, Percent);
        _sfxVol = SliderRow(col, "Sound Effects (SFX)", 0f, 1f, 0.01f, GameSettings.SfxVolume, Percent);
        _ambientVol = SliderRow(col, "Ambient & Wind", 0f, 1f, 0.01f, GameSettings.AmbientVolume, Percent);

        return col;
    }

    private VBoxContainer BuildControlsPanel()
    {
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 6);

        Section(col, "MOUSE");

        // Shown with two decimals and an "x" suffix, for example 1.25x.
        _sensitivity = SliderRow(col, "Mouse Sensitivity", 0.1f, 4f, 0.05f, GameSettings.MouseSensitivity, v => $"{v:0.00}x");

        // Adds a read-only row showing an action name and its key text. Nothing here reads or
        // changes input mappings, and the text is passed in by the callers below.
        void AddBind(string action, string key)
        {
            var p = new PanelContainer();
            p.AddThemeStyleboxOverride("panel", UiKit.GlassPill(0.30f));
            var h = new HBoxContainer();
            h.AddThemeConstantOverride("separation", 14);
            var nameLabel = UiKit.Text(action, UiKit.Ink, 14)!;
            nameLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            nameLabel.VerticalAlignment = VerticalAlignment.Center;
            if (UiKit.FontUiMedium != null) nameLabel.AddThemeFontOverride("font", UiKit.FontUiMedium);
            var k = new Label { Text = $"  [{key}]  ", HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            k.AddThemeColorOverride("font_color", UiKit.Gold);
            if (UiKit.FontConsole != null) k.AddThemeFontOverride("font", UiKit.FontConsole);
            k.AddThemeFontSizeOverride("font_size", UiKit.Px(13));
            h.AddChild(nameLabel);
            h.AddChild(k);
            p.AddChild(h);
            col.AddChild(p);
        }

        // The range is 0 to 0.06 seconds, shown by FormatSmoothing as Off up to 60 ms.
        _smoothing = SliderRow(col, "Mouse Smoothing", 0f, 0.06f, 0.005f, GameSettings.MouseSmoothing, FormatSmoothing);

        Section(col, "HELICOPTER");
        _heliFlight = UiKit.Options(["Easy (stabilised, hovers when released)", "Advanced (mouse cyclic, aerobatic)"],
            GameSettings.HeliAdvancedFlight != false ? 1 : 0);
        col.AddChild(UiKit.GlassRow("Helicopter Controls", _heliFlight));
        _heliInvert = UiKit.Check("Mouse forward pulls the nose up (advanced flight)", GameSettings.HeliInvertPitch);
        col.AddChild(UiKit.GlassRow("Invert Cyclic Pitch", _heliInvert));

        Section(col, "KEY BINDINGS: MOVEMENT");
        AddBind("Move", "W A S D");
        AddBind("Sprint", "Left Shift");
        AddBind("Walk (slow)", "Left Alt");
        AddBind("Jump", "Space");
        AddBind("Crouch", "Ctrl");
        AddBind("Lean Left / Right", "Q / E");
        AddBind("Look (keyboard)", "Arrow keys");

        Section(col, "KEY BINDINGS: COMBAT");
        AddBind("Primary Attack", "Left Mouse Button");
        AddBind("Shove", "Middle Mouse Button");
        AddBind("Aim", "Right Mouse Button");
        AddBind("Reload", "R");
        AddBind("Fire Mode (single / burst / auto)", "B");

        Section(col, "KEY BINDINGS: INTERACTION & MENUS");
        AddBind("Interact / Use", "F");
        AddBind("Quick Slots", "1 - 0");
        AddBind("Cycle Quick Slot", "Mouse Wheel");
        AddBind("Inventory", "Tab / I");
        AddBind("Crafting", "C");
        AddBind("Journal", "J");
        AddBind("World Map (zoom)", "M  ( + / - )");
        AddBind("Drop Item", "G");
        AddBind("Flashlight", "Y");
        AddBind("Release Mouse / Menu", "Esc");

        Section(col, "KEY BINDINGS: CAMERA & BUILDING");
        AddBind("First / Third Person", "V");
        AddBind("Swap Camera Shoulder", "Alt + V");
        AddBind("Camera Zoom", "Alt + Mouse Wheel");
        AddBind("Rotate Building Piece", "Shift + Q / E  or  Shift + Wheel");

        Section(col, "KEY BINDINGS: VEHICLES");
        AddBind("Engine", "X");
        AddBind("Vehicle Lights", "L  or  Y");
        AddBind("FLIR Camera", "T");
        AddBind("Helicopter Easy / Advanced Flight", "H");

        return col;
    }

    private VBoxContainer BuildGameplayPanel()
    {
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 8);

        Section(col, "IDENTITY");
        _playerName = UiKit.Field("Survivor Name", GameSettings.PlayerName);
        col.AddChild(UiKit.GlassRow("Survivor Name", _playerName));

        Section(col, "HOSTING A GAME");
        _hostPort = UiKit.Field(27015.ToString(), GameSettings.HostPort.ToString(), 5);
        col.AddChild(UiKit.GlassRow("Default Host Port", _hostPort));
        // Whole numbers only, from 1 to 8, shown without decimals.
        _maxPlayers = SliderRow(col, "Max Players Cap", 1f, 8f, 1f, GameSettings.MaxPlayers, v => $"{(int)v}");

        Section(col, "UPDATES");
        _checkForUpdates = UiKit.Check("Periodically check updates.example for updates", GameSettings.CheckForUpdates);
        col.AddChild(UiKit.GlassRow("Update Checking", _checkForUpdates));

        return col;
    }

    /// Back to the client's defaults: the look of a fresh install, undone locally.
    private void RestoreDefaults()
    {
        // Resets controls only; nothing is stored until Apply, so leaving with Back keeps the
        // saved settings.
        _windowMode.Selected = Array.IndexOf(GameSettings.WindowModes, "windowed");
        // Called here so the resolution row is enabled again before a size is chosen below.
        UpdateResolutionState();   // a fresh install opens windowed
        // 1920 x 1080 is selected only if it is in the list, meaning it fits the monitor or is the
        // current size; otherwise the resolution choice is left as it was.
        int idx = Array.IndexOf(_resolutionSizes, new Vector2I(1920, 1080));
        if (idx >= 0) { _resolution.Selected = idx; _resolutionTouched = true; }
        _vsync.ButtonPressed = true;
        _uiScale.Selected = 1;            // normal
        _interfaceSize.Value = 1.0;
        _hudSafeArea.ButtonPressed = false;
        _hudDensity.Selected = 0;          // contextual
        _hudFx.Value = 1.0;
        _fov.Value = 85.0;
        _screenFx.Value = 1.0;
        _sensitivity.Value = 1.0;
        _smoothing.Value = 0.0;
        _heliFlight.Selected = 0;          // easy
        _heliInvert.ButtonPressed = false;
        // The preset is selected before FillGraphics; the fill raises _fillingPreset, so
        // MarkCustom cannot change this selection while the detail controls are reset.
        _preset.Selected = PresetIndex("high");
        FillGraphics(GraphicsSettings.PresetValues("high"));
        _masterVol.Value = 0.8f;
        _musicVol.Value = 0.75;
        _sfxVol.Value = 0.85f;
        _ambientVol.Value = 0.8f;
        _hostPort.Text = 27015.ToString();
        _maxPlayers.Value = 8;
        _checkForUpdates.ButtonPressed = false;
        // Refreshed at the end so the info text reflects both the reset interface scale and the
        // re-enabled resolution row.
        RefreshResolutionInfo();
    }

    private void Apply()
    {
        var window = GetWindow();
        GameSettings.SaveWindow(window);
        GameSettings.WindowMode = SelectedMode;
        // The window is resized only outside fullscreen, only when a size was chosen, and only
        // when the selection index lies inside _resolutionSizes.
        if (SelectedMode != "fullscreen" && _resolutionTouched && _resolution.Selected >= 0 && _resolution.Selected < _resolutionSizes.Length)
        {
            var picked = _resolutionSizes[_resolution.Selected];
            GameSettings.SetWindowSize(window, picked.X, picked.Y);
        }
        GameSettings.Vsync = _vsync.ButtonPressed;
        // Stores the lowercased label, so "Normal" becomes "normal", which is what
        // BuildDisplayPanel's switch expects when reading it back.
        GameSettings.UiScale = _uiScale.GetItemText(_uiScale.Selected).ToLowerInvariant();
        GameSettings.InterfaceSize = (float)_interfaceSize.Value;
        GameSettings.HudSafeArea = _hudSafeArea.ButtonPressed;
        // The clamp keeps the lookup in range even if no density is selected.
        GameSettings.HudDensity = GameSettings.HudDensities[Math.Clamp(_hudDensity.Selected, 0, GameSettings.HudDensities.Length - 1)];
        GameSettings.HudProjection = (float)_hudFx.Value;
        GameSettings.Fov = (float)_fov.Value;
        GameSettings.ScreenEffects = (float)_screenFx.Value;
        GameSettings.MouseSensitivity = (float)_sensitivity.Value;
        GameSettings.MouseSmoothing = (float)_smoothing.Value;
        GameSettings.HeliAdvancedFlight = _heliFlight.Selected == 1;
        GameSettings.HeliInvertPitch = _heliInvert.ButtonPressed;
        var graphics = ReadGraphics();
        // The preset name stored is derived from the detail values, not read from the preset
        // dropdown, so the two cannot disagree.
        GraphicsSettings.Store(GraphicsSettings.PresetFor(graphics), graphics);
        GameSettings.MasterVolume = (float)_masterVol.Value;
        GameSettings.MusicVolume = (float)_musicVol.Value;
        GameSettings.SfxVolume = (float)_sfxVol.Value;
        GameSettings.AmbientVolume = (float)_ambientVol.Value;
        GameSettings.PlayerName = _playerName.Text;
        // A port that does not parse or lies outside 1 to 65535, such as "70000" or "abc", is
        // ignored and the previous port is kept.
        if (int.TryParse(_hostPort.Text, out int port) && port > 0 && port <= 65535)
            GameSettings.HostPort = port;
        GameSettings.MaxPlayers = (int)_maxPlayers.Value;
        GameSettings.CheckForUpdates = _checkForUpdates.ButtonPressed;
        // Set on every Apply, whether or not the update checkbox changed.
        GameSettings.UpdateConsentAsked = true;

        // Save runs before Apply and OnClose runs last, so the screen closes only after both.
        GameSettings.Save();
        GameSettings.Apply();
        OnClose();
    }

    /// <summary>
    /// The values 0 to 4 double as indexes into _tabPanels and _tabButtons, so their order must
    /// match the order in which BuildScreen fills those arrays.
    /// </summary>
    private enum TabCategory
    {
        Display,
        Graphics,
        Audio,
        Controls,
        Gameplay
    }
}
