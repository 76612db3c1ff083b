/*
 * Builds a settings menu of five tabbed panels whose widgets start from the values held by
 * GameSettings and GraphicsSettings. Slider readouts change as the widgets move, but nothing is
 * written back until Apply runs. BuildScreen creates the side rail, the bottom buttons and every
 * panel, then SwitchTab shows one panel at a time. On the graphics tab, MarkCustom and
 * FillGraphics keep the preset list in step with the individual options through the _fillingPreset
 * flag. Apply copies every widget into the settings stores, saves them, applies them and closes
 * the screen. RestoreDefaults only resets widgets, so its values persist only if Apply follows.
 */
using System;
using Godot;
using Zalteno.Core.App;

namespace Zalteno.Core.Client;

/// <summary>
/// The settings terminal. Slider readouts update live; values only persist on Apply.
/// </summary>
public sealed partial class SettingsScreen : MenuScreen
{
    /// <summary>
    /// Callback run by the Back button and again at the end of Apply. Because it is required, every
    /// creator must supply it.
    /// </summary>
    public required Action OnClose { get; init; }

    // -- Tabs & Navigation --
    private TabCategory _activeTab;
    /// <summary>
    /// Indexed by the TabCategory value. Both arrays hold five slots, matching the five enum
    /// members and the five tabData entries in BuildScreen.
    /// </summary>
    private readonly Control[] _tabPanels = new Control[5];
    private readonly MenuActionButton[] _tabButtons = new MenuActionButton[5];
    /// <summary>
    /// Assigned through BuildContentPanel's out parameters before the first SwitchTab call, which
    /// writes to them.
    /// </summary>
    private Label _categoryTitle = null!;
    private Label _categoryDescription = null!;

    // -- Video Tab Nodes --
    private OptionButton _windowMode = null!;
    private OptionButton _resolution = null!;
    // Set once a size is picked on the list. Until then Apply leaves the window size alone.
    private bool _resolutionTouched;
    private CheckBox _vsync = null!;
    private OptionButton _uiScale = null!;
    private HSlider _fov = null!;
    private Label _fovValue = null!;
    private HSlider _screenFx = null!;
    private Label _screenFxValue = null!;
    private HSlider _sensitivity = null!;
    private Label _sensitivityValue = null!;
    private HSlider _smoothing = null!;
    private Label _smoothingValue = null!;

    // -- Graphics Tab Nodes --
    private OptionButton _preset = null!;
    private OptionButton _upscaler = null!;
    private HSlider _renderScale = null!;
    private Label _renderScaleVal = null!;
    private OptionButton _shadows = null!;
    private OptionButton _clouds = null!;
    private OptionButton _vegetation = null!;
    private CheckBox _sdfgi = null!;
    private CheckBox _ssil = null!;
    private CheckBox _ssao = null!;
    private CheckBox _ssr = null!;
    private CheckBox _glow = null!;
    /// <summary>
    /// True while FillGraphics writes a preset into the widgets. MarkCustom checks it so that the
    /// change events raised by those writes do not re-read the widgets halfway through.
    /// </summary>
    private bool _fillingPreset;

    // -- Audio Tab Nodes --
    private HSlider _masterVol = null!;
    private Label _masterVolVal = null!;
    private HSlider _musicVol = null!;
    private Label _musicVolVal = null!;
    private HSlider _sfxVol = null!;
    private Label _sfxVolVal = null!;
    private HSlider _ambientVol = null!;
    private Label _ambientVolVal = null!;

    // -- Gameplay Tab Nodes --
    private LineEdit _playerName = null!;
    private LineEdit _hostPort = null!;
    private HSlider _maxPlayers = null!;
    private Label _maxPlayersVal = null!;

    /// <summary>
    /// A negative value, the default -1, means the property was not set, and the backdrop overrides
    /// then fall back to 0.
    /// </summary>
    public float CustomBackdropAlpha { get; init; } = -1.0f;
    public float CustomBackdropBlurLod { get; init; } = -1.0f;

    protected override float BackdropAlpha => CustomBackdropAlpha >= 0.0f ? CustomBackdropAlpha : 0.0f;
    protected override float BackdropBlurLod => CustomBackdropBlurLod >= 0.0f ? CustomBackdropBlurLod : 0.0f;

    /// <summary>
    /// Builds the rail (tab buttons, a spacer and the Apply, Defaults and Back buttons) and the
    /// content area holding all five panels. It then opens the Video tab. Every panel builder must
    /// run before SwitchTab, because SwitchTab touches every entry of _tabPanels.
    /// </summary>
    protected override void BuildScreen()
    {
        var rail = BuildRail("SETTINGS", "SYSTEM CONFIGURATION // LOCAL PREFERENCES", 38);

        // Side Navigation Tabs
        var tabData = new[]
        {
            ("DISPLAY & VIDEO", "Screen mode, resolution & optics"),
            ("GRAPHICS", "Detail presets, lighting & upscaling"),
            ("AUDIO", "Volume levels & sound mixing"),
            ("CONTROLS", "Key bindings & actions"),
            ("GAMEPLAY", "Identity & network preferences")
        };

        for (int i = 0; i < tabData.Length; i++)
        {
            // Copies the loop variable so that each button's lambda keeps its own index. With this
            // copy, button 2 switches to Audio.
            int tabIndex = i;
            var tabBtn = new MenuActionButton(tabData[i].Item1, tabData[i].Item2, () => SwitchTab((TabCategory)tabIndex));
            _tabButtons[i] = tabBtn;
            rail.AddChild(tabBtn);
        }

        // The expanding spacer pushes the Apply, Defaults and Back buttons to the bottom of the
        // rail.
        var spacer = new Control { SizeFlagsVertical = SizeFlags.ExpandFill };
        rail.AddChild(spacer);

        // Control panel at the bottom left
        var bottomControls = new VBoxContainer();
        bottomControls.AddThemeConstantOverride("separation", 8);
        rail.AddChild(bottomControls);

        var apply = UiKit.AmberAction("APPLY CHANGES", Apply);
        bottomControls.AddChild(apply);

        var utilRow = new HBoxContainer();
        utilRow.AddThemeConstantOverride("separation", 10);
        bottomControls.AddChild(utilRow);

        var restore = UiKit.Action("Defaults", RestoreDefaults);
        restore.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        utilRow.AddChild(restore);

        var close = UiKit.Action("Back", OnClose);
        close.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        utilRow.AddChild(close);

        // Content panel
        var content = BuildContentPanel(out _categoryTitle, out _categoryDescription);

        // Build the panels
        _tabPanels[(int)TabCategory.Video] = BuildVideoPanel();
        _tabPanels[(int)TabCategory.Graphics] = BuildGraphicsPanel();
        _tabPanels[(int)TabCategory.Audio] = BuildAudioPanel();
        _tabPanels[(int)TabCategory.Controls] = BuildControlsPanel();
        _tabPanels[(int)TabCategory.Gameplay] = BuildGameplayPanel();

        // Each panel starts hidden and all of them share the same content area. SwitchTab then
        // makes exactly one of them visible.
        foreach (var panel in _tabPanels)
        {
            panel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            panel.SizeFlagsVertical = SizeFlags.ExpandFill;
            content.AddChild(panel);
            panel.Visible = false;
        }

        SwitchTab(TabCategory.Video);
        // SwitchTab has just activated button 0 with animation, and this call sets it active again
        // with animation off.
        _tabButtons[0].SetActive(true, animate: false);
    }

    /// <summary>
    /// Shows the panel whose index equals the target, hides the rest, switches the tab buttons to
    /// match, and rewrites the header title and description for that category.
    /// </summary>
    private void SwitchTab(TabCategory target)
    {
        _activeTab = target;
        for (int i = 0; i < _tabPanels.Length; i++)
        {
            bool active = i == (int)target;
            _tabPanels[i].Visible = active;
            _tabButtons[i]?.SetActive(active, animate: true);
        }

        switch (target)
        {
            case TabCategory.Video:
                _categoryTitle.Text = "DISPLAY & VIDEO";
                _categoryDescription.Text = "Configure monitor output, resolution, pacing, and camera optics.";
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
                _categoryDescription.Text = "Keyboard and mouse keybindings for movement, interactions, and actions.";
                break;
            case TabCategory.Gameplay:
                _categoryTitle.Text = "GAMEPLAY & IDENTITY";
                _categoryDescription.Text = "Local survivor configuration, identity, and multiplayer host defaults.";
                break;
        }
    }

    // -- Panel Builders --

    private Control BuildVideoPanel()
    {
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 8);

        const int rowWidth = 180;

        // GameSettings keeps a single fullscreen flag, so the list opens on Fullscreen (0) when it
        // is set and on Windowed (2) otherwise. In Apply, only item 0 counts as fullscreen.
        _windowMode = UiKit.Options(["Fullscreen", "Borderless Window", "Windowed"], GameSettings.Fullscreen ? 0 : 2);
        col.AddChild(UiKit.GlassRow("Window Mode", _windowMode, rowWidth));

        string[] resolutions = ["3840 x 2160 (4K)", "2560 x 1440 (2K)", "1920 x 1080 (FHD)", "1600 x 900", "1280 x 720 (HD)"];
        // The list opens on the stored window size when it is one of the items, else on 1920 x 1080.
        int idx = Array.FindIndex(resolutions, r => r.Split(" (")[0] == $"{GameSettings.WindowLayout.Width} x {GameSettings.WindowLayout.Height}");
        if (idx < 0) idx = 2;
        _resolution = UiKit.Options(resolutions, idx);
        // Only a choice made on the list sets the flag. Opening the screen or leaving the list
        // alone keeps Apply from resizing the window.
        _resolution.ItemSelected += _ => _resolutionTouched = true;
        col.AddChild(UiKit.GlassRow("Resolution", _resolution, rowWidth));

        _vsync = UiKit.Check("Enable V-Sync (smooth pacing, avoids tearing)", GameSettings.Vsync);
        col.AddChild(UiKit.GlassRow("Vertical Sync", _vsync, rowWidth));

        _uiScale = UiKit.Options(["Small", "Normal", "Large"],
            GameSettings.UiScale.ToLowerInvariant() switch { "small" => 0, "large" => 2, _ => 1 });
        col.AddChild(UiKit.GlassRow("UI Scale", _uiScale, rowWidth));

        // Range 60 to 115 in whole steps. The readout is shown in degrees, so 85 reads "85°".
        _fov = UiKit.Slider(60, 115, 1, GameSettings.Fov);
        _fovValue = SliderValueLabel($"{GameSettings.Fov:0}\u00b0");
        _fov.ValueChanged += val => _fovValue.Text = $"{val:0}\u00b0";
        var fovRow = new HBoxContainer();
        fovRow.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _fov.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        fovRow.AddChild(_fov);
        fovRow.AddChild(_fovValue);
        col.AddChild(UiKit.GlassRow("Field of View", fovRow, rowWidth));

        // Range 0 to 1 in steps of 0.05, shown as a rounded percentage, so 0.35 reads "35%".
        _screenFx = UiKit.Slider(0.0f, 1.0f, 0.05f, GameSettings.ScreenEffects);
        _screenFxValue = SliderValueLabel($"{GameSettings.ScreenEffects * 100f:0}%");
        _screenFx.ValueChanged += val => _screenFxValue.Text = $"{val * 100:0}%";
        var fxRow = new HBoxContainer();
        fxRow.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _screenFx.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        fxRow.AddChild(_screenFx);
        fxRow.AddChild(_screenFxValue);
        col.AddChild(UiKit.GlassRow("Screen Effects", fxRow, rowWidth));

        // Range 0.1 to 4 in steps of 0.05, shown with two decimals as a multiplier, so 1.5 reads
        // "1.50x".
        _sensitivity = UiKit.Slider(0.1f, 4.0f, 0.05f, GameSettings.MouseSensitivity);
        _sensitivityValue = SliderValueLabel($"{GameSettings.MouseSensitivity:0.00}x");
        _sensitivity.ValueChanged += val => _sensitivityValue.Text = $"{val:0.00}x";
        var sensRow = new HBoxContainer();
        sensRow.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _sensitivity.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        sensRow.AddChild(_sensitivity);
        sensRow.AddChild(_sensitivityValue);
        col.AddChild(UiKit.GlassRow("Mouse Sensitivity", sensRow, rowWidth));

        // Range 0 to 0.06 in steps of 0.005, read as seconds and displayed in milliseconds by
        // FormatSmoothing.
        _smoothing = UiKit.Slider(0.0f, 0.06f, 0.005f, GameSettings.MouseSmoothing);
        _smoothingValue = SliderValueLabel(FormatSmoothing(GameSettings.MouseSmoothing));
        _smoothing.ValueChanged += val => _smoothingValue.Text = FormatSmoothing((float)val);
        var smoothRow = new HBoxContainer();
        smoothRow.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _smoothing.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        smoothRow.AddChild(_smoothing);
        smoothRow.AddChild(_smoothingValue);
        col.AddChild(UiKit.GlassRow("Mouse Smoothing", smoothRow, rowWidth));

        return col;
    }

    /// <summary>
    /// Multiplies seconds by 1000 and rounds, so 0.02 reads "20 ms". Any value at or below 0.001,
    /// including 0, reads "Off", which keeps a float that is not exactly zero from showing as "1
    /// ms".
    /// </summary>
    private static string FormatSmoothing(float val) => val <= 0.001f ? "Off" : $"{val * 1000:0} ms";

    // A shared right-hand readout for a slider row.
    private static Label SliderValueLabel(string initialText)
    {
        // Autowrap off, a 64-pixel minimum width and right alignment keep the readout on one line
        // at a fixed width, so the slider beside it does not shift as the text changes.
        var label = UiKit.Text(initialText, UiKit.Gold);
        label.AutowrapMode = TextServer.AutowrapMode.Off;
        label.CustomMinimumSize = new Vector2(64, 0);
        label.HorizontalAlignment = HorizontalAlignment.Right;
        return label;
    }

    /// <summary>
    /// Builds the graphics tab inside a scroll container. The initial widget values come from
    /// GraphicsSettings.Current, while the preset list starts from the stored preset name.
    /// </summary>
    private Control BuildGraphicsPanel()
    {
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 8);
        col.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        var values = GraphicsSettings.Current;

        // PresetIndex turns an unknown stored name into the index just past the named presets,
        // where this list places Custom.
        _preset = UiKit.Options(["Low", "Medium", "High", "Ultra", "Custom"], PresetIndex(GameSettings.GraphicsPreset));
        _preset.ItemSelected += index =>
        {
            // Choosing a named preset loads its values through FillGraphics. Choosing Custom has
            // an index past the end of Presets, so the widgets keep their current values.
            if (index < GraphicsSettings.Presets.Length)
                FillGraphics(GraphicsSettings.PresetValues(GraphicsSettings.Presets[index]));
        };
        col.AddChild(UiKit.GlassRow("Quality Preset", _preset, 180));

        _upscaler = UiKit.Options(
        [
            "Off (native resolution)", "TAA (native, smoothest edges)",
            "FSR 1.0 (sharp, any GPU)", "FSR 2.2 (temporal, any GPU)"
        ], Math.Max(0, Array.IndexOf(GraphicsSettings.Upscalers, values.Upscaler)));
        // Changing the upscaler both enables or disables the render-scale slider and may move the
        // preset list to Custom.
        _upscaler.ItemSelected += _ => { UpdateRenderScaleEnabled(); MarkCustom(); };
        col.AddChild(UiKit.GlassRow("Upscaling", _upscaler, 180));

        _renderScale = UiKit.Slider(0.5f, 1.0f, 0.01f, values.RenderScale);
        _renderScaleVal = SliderValueLabel($"{values.RenderScale * 100:0}%");
        // A render-scale move updates its rounded percentage readout, so 0.67 reads "67%", and
        // then re-checks the preset.
        _renderScale.ValueChanged += val => { _renderScaleVal.Text = $"{val * 100:0}%"; MarkCustom(); };
        var scaleRow = new HBoxContainer();
        scaleRow.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _renderScale.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        scaleRow.AddChild(_renderScale);
        scaleRow.AddChild(_renderScaleVal);
        col.AddChild(UiKit.GlassRow("Render Resolution", scaleRow, 180));

        string[] levels = ["Low", "Medium", "High", "Ultra"];
        // An entry missing from GraphicsSettings.Levels gives IndexOf -1, which Math.Max lifts to
        // 0, so the list shows Low instead of having no selection.
        _shadows = UiKit.Options(levels, Math.Max(0, Array.IndexOf(GraphicsSettings.Levels, values.Shadows)));
        _shadows.ItemSelected += _ => MarkCustom();
        col.AddChild(UiKit.GlassRow("Shadows", _shadows, 180));

        _clouds = UiKit.Options(levels, Math.Max(0, Array.IndexOf(GraphicsSettings.Levels, values.Clouds)));
        _clouds.ItemSelected += _ => MarkCustom();
        col.AddChild(UiKit.GlassRow("Volumetric Clouds", _clouds, 180));

        _vegetation = UiKit.Options(["Off", "Low", "Medium", "High"], Math.Max(0, Array.IndexOf(GraphicsSettings.VegetationLevels, values.Vegetation)));
        _vegetation.ItemSelected += _ => MarkCustom();
        col.AddChild(UiKit.GlassRow("Grass & Trees", _vegetation, 180));

        _sdfgi = Toggle("Global Illumination", "SDFGI bounce light (costly)", values.Sdfgi);
        _ssil = Toggle("Indirect Lighting", "Screen-space indirect light (SSIL)", values.Ssil);
        _ssao = Toggle("Ambient Occlusion", "Contact shadows in creases (SSAO)", values.Ssao);
        _ssr = Toggle("Reflections", "Screen-space reflections on water", values.Ssr);
        _glow = Toggle("Bloom", "Glow around bright light", values.Glow);

        // Sets the slider's editable state once, after both it and the upscaler exist, so it
        // matches the starting upscaler.
        UpdateRenderScaleEnabled();

        // Horizontal scrolling is disabled, so the column can only scroll vertically when it is
        // taller than the content area.
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        scroll.AddChild(col);
        return scroll;

        // Local helper that creates a check box, adds its captioned row to col and makes toggling
        // it re-check the preset. Its rows follow the combo rows because it runs after them.
        CheckBox Toggle(string caption, string text, bool on)
        {
            var box = UiKit.Check(text, on);
            box.Toggled += _ => MarkCustom();
            col.AddChild(UiKit.GlassRow(caption, box, 180));
            return box;
        }
    }

    /// <summary>
    /// Returns the position of the name in GraphicsSettings.Presets, or Presets.Length when the
    /// name is absent. That extra index is the Custom item, provided the presets line up with Low
    /// through Ultra.
    /// </summary>
    private static int PresetIndex(string preset)
    {
        int index = Array.IndexOf(GraphicsSettings.Presets, preset);
        return index >= 0 ? index : GraphicsSettings.Presets.Length;
    }

    /// <summary>
    /// Builds a Values record from the widgets. Each selected index is used directly as an index
    /// into the matching GraphicsSettings array, so the item order in each list has to follow the
    /// order of that array.
    /// </summary>
    private GraphicsSettings.Values ReadGraphics() => new(
        GraphicsSettings.Upscalers[_upscaler.Selected],
        (float)_renderScale.Value,
        GraphicsSettings.Levels[_shadows.Selected],
        _sdfgi.ButtonPressed, _ssil.ButtonPressed, _ssao.ButtonPressed, _ssr.ButtonPressed, _glow.ButtonPressed,
        GraphicsSettings.Levels[_clouds.Selected],
        GraphicsSettings.VegetationLevels[_vegetation.Selected]);

    /// <summary>Loads a preset's settings into the widgets without that marking them Custom.</summary>
    private void FillGraphics(GraphicsSettings.Values v)
    {
        // Setting a slider's value or a check box's pressed state raises its change event, which
        // would call MarkCustom. The flag makes those calls return early until every widget holds
        // the preset's values.
        _fillingPreset = true;
        _upscaler.Selected = Math.Max(0, Array.IndexOf(GraphicsSettings.Upscalers, v.Upscaler));
        _renderScale.Value = v.RenderScale;
        _shadows.Selected = Math.Max(0, Array.IndexOf(GraphicsSettings.Levels, v.Shadows));
        _clouds.Selected = Math.Max(0, Array.IndexOf(GraphicsSettings.Levels, v.Clouds));
        _vegetation.Selected = Math.Max(0, Array.IndexOf(GraphicsSettings.VegetationLevels, v.Vegetation));
        _sdfgi.ButtonPressed = v.Sdfgi;
        _ssil.ButtonPressed = v.Ssil;
        _ssao.ButtonPressed = v.Ssao;
        _ssr.ButtonPressed = v.Ssr;
        _glow.ButtonPressed = v.Glow;
        // The flag is cleared before UpdateRenderScaleEnabled, which does not depend on it and has
        // to reflect the newly selected upscaler.
        _fillingPreset = false;
        UpdateRenderScaleEnabled();
    }

    /// <summary>
    /// Recomputes the preset list from the widgets. If the current values match a named preset,
    /// that preset is selected; otherwise PresetFor's result is not in Presets and PresetIndex
    /// selects Custom.
    /// </summary>
    private void MarkCustom()
    {
        // The null checks cover calls made while the panel is still being built. _glow is the last
        // widget created, and ReadGraphics reads it, so returning while it is null avoids reading
        // controls that do not exist yet.
        if (_fillingPreset || _preset == null || _glow == null) return;
        _preset.Selected = PresetIndex(GraphicsSettings.PresetFor(ReadGraphics()));
    }

    private void UpdateRenderScaleEnabled()
    {
        if (_renderScale == null || _upscaler == null) return;
        // The slider can be edited only when the chosen upscaler is not native. Otherwise it is
        // dimmed to 40 percent opacity as well as locked.
        _renderScale.Editable = !GraphicsSettings.IsNative(GraphicsSettings.Upscalers[_upscaler.Selected]);
        _renderScale.Modulate = _renderScale.Editable ? Colors.White : new Color(1, 1, 1, 0.4f);
    }

    private Control BuildAudioPanel()
    {
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 8);

        const int rowWidth = 180;

        // Each volume slider runs from 0 to 1 in steps of 0.01.
        _masterVol = UiKit.Slider(0, 1, 0.01f, GameSettings.MasterVolume);
        // The audio readouts truncate with an int cast instead of rounding, unlike the other
        // percentage readouts on this screen.
        _masterVolVal = SliderValueLabel($"{(int)(GameSettings.MasterVolume * 100)}%");
        _masterVol.ValueChanged += val => _masterVolVal.Text = $"{(int)(val * 100)}%";
        var masterRow = new HBoxContainer();
        masterRow.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _masterVol.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        masterRow.AddChild(_masterVol);
        masterRow.AddChild(_masterVolVal);
        col.AddChild(UiKit.GlassRow("Master Volume", masterRow, rowWidth));

        _musicVol = UiKit.Slider(0, 1, 0.01f, GameSettings.MusicVolume);
        _musicVolVal = SliderValueLabel($"{(int)(GameSettings.MusicVolume * 100)}%");
        _musicVol.ValueChanged += val => _musicVolVal.Text = $"{(int)(val * 100)}%";
        var musicRow = new HBoxContainer();
        musicRow.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _musicVol.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        musicRow.AddChild(_musicVol);
        musicRow.AddChild(_musicVolVal);
        col.AddChild(UiKit.GlassRow("Music & Atmosphere", musicRow, rowWidth));

        _sfxVol = UiKit.Slider(0, 1, 0.01f, GameSettings.SfxVolume);
        _sfxVolVal = SliderValueLabel($"{(int)(GameSettings.SfxVolume * 100)}%");
        _sfxVol.ValueChanged += val => _sfxVolVal.Text = $"{(int)(val * 100)}%";
        var sfxRow = new HBoxContainer();
        sfxRow.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _sfxVol.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        sfxRow.AddChild(_sfxVol);
        sfxRow.AddChild(_sfxVolVal);
        col.AddChild(UiKit.GlassRow("Sound Effects (SFX)", sfxRow, rowWidth));

        _ambientVol = UiKit.Slider(0, 1, 0.01f, GameSettings.AmbientVolume);
        _ambientVolVal = SliderValueLabel($"{(int)(GameSettings.AmbientVolume * 100)}%");
        _ambientVol.ValueChanged += val => _ambientVolVal.Text = $"{(int)(val * 100)}%";
        var ambientRow = new HBoxContainer();
        ambientRow.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _ambientVol.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        ambientRow.AddChild(_ambientVol);
        ambientRow.AddChild(_ambientVolVal);
        col.AddChild(UiKit.GlassRow("Ambient & Wind", ambientRow, rowWidth));

        return col;
    }

    /// <summary>
    /// Lists fixed action and key pairs as read-only rows. Nothing here is stored or applied, and
    /// Apply does not read this panel.
    /// </summary>
    private Control BuildControlsPanel()
    {
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 6);

        void AddBind(string action, string key)
        {
            var panel = new PanelContainer();
            panel.AddThemeStyleboxOverride("panel", UiKit.GlassPill(radius: 4));
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 14);

            var actionLabel = UiKit.Text(action, UiKit.Ink, 14);
            actionLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            actionLabel.VerticalAlignment = VerticalAlignment.Center;
            // The font overrides apply only when UiKit has loaded the font. Otherwise the label
            // keeps its theme font.
            if (UiKit.FontUiMedium != null)
                actionLabel.AddThemeFontOverride("font", UiKit.FontUiMedium);
            
            var keyLabel = new Label { Text = "  [" + key + "]  ", HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            keyLabel.AddThemeColorOverride("font_color", UiKit.Gold);
            if (UiKit.FontConsole != null)
                keyLabel.AddThemeFontOverride("font", UiKit.FontConsole);
            keyLabel.AddThemeFontSizeOverride("font_size", 13);

            row.AddChild(actionLabel);
            row.AddChild(keyLabel);
            panel.AddChild(row);
            col.AddChild(panel);
        }

        AddBind("Move Forward", "W");
        AddBind("Move Backward", "S");
        AddBind("Move Left", "A");
        AddBind("Move Right", "D");
        AddBind("Sprint", "Left Shift");
        AddBind("Jump", "Space");
        AddBind("Crouch", "C");
        AddBind("Primary Attack", "Left Mouse Button");
        AddBind("Interact / Use", "E");
        AddBind("Inventory", "Tab / I");
        AddBind("World Map", "M");
        AddBind("Drop Item", "G");
        AddBind("Camera Shoulder", "V");
        AddBind("Quick Slots", "1 - 0");

        return col;
    }

    private Control BuildGameplayPanel()
    {
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 8);

        const int rowWidth = 180;

        _playerName = UiKit.Field("Survivor Name", GameSettings.PlayerName, 24);
        col.AddChild(UiKit.GlassRow("Survivor Name", _playerName, rowWidth));

        // The placeholder text is 7777. The field starts with the stored port as text, and Apply
        // re-validates whatever is typed into it.
        _hostPort = UiKit.Field("7777", GameSettings.HostPort.ToString(), 5);
        col.AddChild(UiKit.GlassRow("Default Host Port", _hostPort, rowWidth));

        // Whole numbers from 1 to 64. The readout casts the double value to int, so 12.0 reads
        // "12".
        _maxPlayers = UiKit.Slider(1, 64, 1, GameSettings.MaxPlayers);
        _maxPlayersVal = SliderValueLabel($"{GameSettings.MaxPlayers}");
        _maxPlayers.ValueChanged += val => _maxPlayersVal.Text = $"{(int)val}";
        var plrRow = new HBoxContainer();
        plrRow.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _maxPlayers.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        plrRow.AddChild(_maxPlayers);
        plrRow.AddChild(_maxPlayersVal);
        col.AddChild(UiKit.GlassRow("Max Players Cap", plrRow, rowWidth));

        return col;
    }

    // -- Controls Actions --

    private void RestoreDefaults()
    {
        // Resets the display, graphics and audio widgets to fixed values and leaves the Gameplay
        // fields as they are. The event handlers still update the readouts, and the graphics
        // values go through FillGraphics so the preset list stays on High.
        _windowMode.Selected = 0;
        _resolution.Selected = 2;
        _vsync.ButtonPressed = true;
        _uiScale.Selected = 1;
        _fov.Value = 85.0;
        _screenFx.Value = 1.0;
        _sensitivity.Value = 1.0;
        _smoothing.Value = 0.02f;

        // The preset list is set to High first, then FillGraphics writes the High values with its
        // guard flag raised, so MarkCustom cannot move the list to another preset partway through.
        _preset.Selected = PresetIndex("high");
        FillGraphics(GraphicsSettings.PresetValues("high"));

        _masterVol.Value = 0.8f;
        _musicVol.Value = 0.75;
        _sfxVol.Value = 0.85f;
        _ambientVol.Value = 0.8f;
    }

    /// <summary>
    /// Copies every widget into GameSettings and GraphicsSettings, then runs Save, then Apply, and
    /// finally OnClose. The order matters: values must be written before Save persists them and
    /// before Apply pushes them to the window and engine.
    /// </summary>
    private void Apply()
    {
        // The current window is passed to GameSettings.SaveWindow before any setting field
        // changes.
        GameSettings.SaveWindow(GetWindow());
        GameSettings.Fullscreen = _windowMode.Selected == 0;
        // A size picked on the list is stored as the window layout, which GameSettings.Apply puts
        // on the window; full screen keeps the desktop's own. Items read "width x height", with
        // an optional tag after them.
        if (!GameSettings.Fullscreen && _resolutionTouched)
        {
            // The selected text is split on spaces. "1920 x 1080 (FHD)" gives ["1920", "x",
            // "1080", "(FHD)"], and "1600 x 900" gives ["1600", "x", "900"], so parts 0 and 2 are
            // always the width and height.
            string[] size = _resolution.GetItemText(_resolution.Selected).Split(' ');
            GameSettings.SetWindowSize(GetWindow(), int.Parse(size[0]), int.Parse(size[2]));
        }
        GameSettings.Vsync = _vsync.ButtonPressed;
        GameSettings.UiScale = _uiScale.GetItemText(_uiScale.Selected).ToLowerInvariant();
        GameSettings.Fov = (float)_fov.Value;
        GameSettings.ScreenEffects = (float)_screenFx.Value;
        GameSettings.MouseSensitivity = (float)_sensitivity.Value;
        GameSettings.MouseSmoothing = (float)_smoothing.Value;

        var graphics = ReadGraphics();
        // The preset name is derived from the values themselves, so a hand-tuned set that equals a
        // named preset is stored under that name and any other set under PresetFor's non-preset
        // result.
        GraphicsSettings.Store(GraphicsSettings.PresetFor(graphics), graphics);

        GameSettings.MasterVolume = (float)_masterVol.Value;
        GameSettings.MusicVolume = (float)_musicVol.Value;
        GameSettings.SfxVolume = (float)_sfxVol.Value;
        GameSettings.AmbientVolume = (float)_ambientVol.Value;

        GameSettings.PlayerName = _playerName.Text;
        // Only whole numbers from 1 through 64 534 are accepted. Empty, non-numeric or
        // out-of-range text leaves the stored port unchanged, without an error.
        if (int.TryParse(_hostPort.Text, out int port) && port > 0 && port < 65535)
            GameSettings.HostPort = port;
        GameSettings.MaxPlayers = (int)_maxPlayers.Value;

        GameSettings.Save();
        // Apply runs after Save, so the new values are persisted before they take effect, and then
        // the screen closes through the same callback as Back.
        GameSettings.Apply();
        
        OnClose();
    }

    /// <summary>
    /// The member order sets the panel and button indices, so Video is 0 and Gameplay is 4,
    /// matching the order of tabData.
    /// </summary>
    private enum TabCategory
    {
        Video,
        Graphics,
        Audio,
        Controls,
        Gameplay
    }
}
