/*
 * Builds and runs a settings menu in Godot: BuildScreen makes a left rail of five tab buttons and
 * five content panels (display, graphics, audio, controls, player and network), and only one panel
 * is visible at a time. Each widget starts from GameSettings, GraphicsSettings, InputBindings and
 * InputDevices. Edits stay on screen in widget values, a cloned BindingSet and a table of pending
 * controller name choices. Apply writes everything back, saves, applies and then calls OnClose,
 * while Back calls OnClose directly and writes nothing. On the Controls tab, _Input runs a capture
 * state machine through _capturing and _pendingModifier, and it hands all input to Identify while
 * _identifying is set. The resolution list is rebuilt from the window mode, the screen size and
 * the room left for a window, and the graphics preset picker follows hand edits through
 * MarkCustom, with _fillingPreset silencing it during programmatic fills.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalteno.Core.App;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Net;

namespace Zalteno.Core.Client.Menus;

public sealed partial class SettingsScreen : MenuScreen
{
    /// <summary>
    /// Called at the end of Apply and straight from the Back button, and from the pad's B through
    /// PadBack, so the owner decides what closing the screen means.
    /// </summary>
    public required System.Action OnClose { get; init; }

    /// <summary>
    /// When set, BuildScreen opens on the Controls tab instead of Display.
    /// </summary>
    public bool OpenOnControls { get; init; }
    /// <summary>
    /// When set, the Controls tab opens on its gamepad page even if InputDevices.UsingPad is false.
    /// </summary>
    public bool OpenOnGamepad { get; init; }

    // -1 means use the screen's own value (no backdrop).
    public float CustomBackdropAlpha { get; init; } = -1f;
    /// <summary>
    /// Same convention as the alpha: a negative value makes BackdropBlurLod return 0.
    /// </summary>
    public float CustomBackdropBlurLod { get; init; } = -1f;

    /// <summary>
    /// Indexed by (int)TabCategory; SwitchTab relies on this order matching both the enum and the
    /// tab list built in BuildScreen.
    /// </summary>
    private readonly Control[] _tabPanels = new Control[5];
    private readonly MenuActionButton[] _tabButtons = new MenuActionButton[5];
    private HSlider _sensitivity, _smoothing;
    private CheckBox _mouseInvert, _heliInvert, _stickInvert;
    private HSlider _stickSensitivity, _stickDeadzone;
    private OptionButton _windowMode, _resolution;
    private Label _resolutionInfo;
    private CheckBox _vsync;
    private OptionButton _uiScale;
    private HSlider _interfaceSize;
    private CheckBox _hudSafeArea;
    private OptionButton _hudDensity, _temperatureUnit;
    private HSlider _hudFx, _fov, _screenFx;
    private OptionButton _preset;
    private OptionButton _upscaler, _antiAliasing;
    private HSlider _renderScale;
    private OptionButton _shadows, _clouds, _vegetation, _drawDistance;
    private CheckBox _sdfgi, _ssil, _ssao, _ssr, _glow, _shafts;
    /// <summary>
    /// True only while FillGraphics writes the graphics widgets, so the change handlers it sets off
    /// do not make MarkCustom re-pick the preset.
    /// </summary>
    private bool _fillingPreset;
    private HSlider _masterVol, _musicVol, _sfxVol, _ambientVol;
    private LineEdit _playerName, _hostPort;
    private HSlider _maxPlayers;
    private CheckBox _checkForUpdates;
    /// <summary>
    /// Set when the player picks a size, when a window mode change lands on a size other than the
    /// current windowed one, or by RestoreDefaults. Only then does Apply resize the window, and
    /// only an untouched list follows window resizes.
    /// </summary>
    private bool _resolutionTouched;
    /// <summary>
    /// Parallel to the _resolution items: item i of the option button shows _resolutionSizes[i].
    /// </summary>
    private Vector2I[] _resolutionSizes = System.Array.Empty<Vector2I>();
    /// <summary>
    /// Index of the screen-size entry that stands for borderless in windowed mode; -1 when the list
    /// has no such entry.
    /// </summary>
    private int _borderlessEntry = -1;

    /// <summary>
    /// Largest first; BuildResolutionItems keeps the ones that fit, in this order.
    /// </summary>
    private static readonly Vector2I[] StandardSizes =
    {
        new(3840, 2160),
        new(3440, 1440),
        new(2560, 1440),
        new(2560, 1080),
        new(1920, 1080),
        new(1600, 900),
        new(1366, 768),
        new(1280, 720),
        new(1024, 576),
    };

    /// <summary>
    /// Shown in this order, and the selected index is read as an index into
    /// GameSettings.WindowModes by SelectedMode, so the two arrays must line up.
    /// </summary>
    private static readonly string[] WindowModeLabels = { "Fullscreen", "Borderless Window", "Windowed" };

    // Controls page: a capture logic shared by keyboard and gamepad, the live
    // slot buttons, and the identification screen for controllers.
    private readonly List<SlotView> _slots = new();
    /// <summary>
    /// One warning label per action and side, with Pad true for the gamepad row; RefreshAllSlots
    /// fills and shows them.
    /// </summary>
    private readonly Dictionary<(string Action, bool Pad), Label>
        _rowWarnings = new();
    /// <summary>
    /// Indexed by (int)ControlsPage, as are the page buttons below.
    /// </summary>
    private readonly Control[] _controlsPages = new Control[3];
    private readonly Button[] _controlsPageButtons = new Button[3];
    /// <summary>
    /// Pad GUID to an index into PadNameChoices, chosen on screen but not yet saved; ApplyControls
    /// passes them to InputDevices.Choose and then clears the table.
    /// </summary>
    private readonly Dictionary<string, int> _pendingPadNames = new();
    /// <summary>
    /// Working copy cloned from InputBindings.Current; slot edits land here and reach InputBindings
    /// only in ApplyControls.
    /// </summary>
    private BindingSet _bindings = null!;
    /// <summary>
    /// The slot waiting for input, or null. RefreshAllSlots skips it so its prompt stays visible.
    /// </summary>
    private SlotView? _capturing;
    /// <summary>
    /// A modifier pressed on its own during capture; it becomes the binding if it is released
    /// before any other key is pressed.
    /// </summary>
    private Key _pendingModifier;
    /// <summary>
    /// Indexes match StyleAt and IndexOfStyle: entry 0, Automatic, maps to no style at all.
    /// </summary>
    private static readonly string[] PadNameChoices =
    {
        "Automatic",
        "Xbox (A B X Y, A at the bottom)",
        "PlayStation (Cross Circle Square Triangle)",
        "Nintendo (B A Y X, A on the right)",
    };
    private Label _padList = null!;
    private Label _padTester = null!;
    private OptionButton _padLabels = null!;
    private GamepadDiagram _padDiagram = null!;
    /// <summary>
    /// The last pad input the tester reported; _Process compares against it so the text is
    /// rewritten only when the input changes.
    /// </summary>
    private Bind? _lastShownPadInput;
    /// <summary>
    /// The pad the Button Names picker applies to, chosen by FollowLabelPad; null when no pad can
    /// be followed.
    /// </summary>
    private PadInfo? _labelPad;
    /// <summary>
    /// While true, _Input passes every event to Identify and _Process leaves the tester text alone.
    /// </summary>
    private bool _identifying;

    private enum ControlsPage { Keyboard, Mouse, Gamepad }

    private enum TabCategory { Display, Graphics, Audio, Controls, Gameplay }

    /// <summary>
    /// Slot indexes the per-action array of the BindingSet: 0 and 1 are keyboard or mouse, 2 is the
    /// gamepad.
    /// </summary>
    private sealed record SlotView(string Action, int Slot, Button Button);

    /// <summary>
    /// Index 0 (Automatic) and any unknown index give null, which callers read as "no explicit
    /// choice". IndexOfStyle is the inverse.
    /// </summary>
    private static PadStyle? StyleAt(int index) => index switch
    {
        1 => PadStyle.Xbox,
        2 => PadStyle.PlayStation,
        3 => PadStyle.Nintendo,
        _ => null,
    };

    /// <summary>
    /// Null or an unlisted style maps back to 0, the Automatic entry.
    /// </summary>
    private static int IndexOfStyle(PadStyle? style) => style switch
    {
        PadStyle.Xbox => 1,
        PadStyle.PlayStation => 2,
        PadStyle.Nintendo => 3,
        _ => 0,
    };

    /// <summary>
    /// Slot 2 is the gamepad column, the same slot BindingRow and RefreshAllSlots use for pad rows.
    /// </summary>
    private bool IsPadSlot(SlotView view) => view.Slot == 2;

    private VBoxContainer BuildControlsPanel()
    {
        // Edits go into a clone so the live bindings stay as they were until Apply; leaving with
        // Back drops the clone.
        _bindings = InputBindings.Current.Clone();

        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 6);

        var tabs = new HBoxContainer();
        tabs.AddThemeConstantOverride("separation", 8);
        col.AddChild(tabs);
        string[] names = { "KEYBOARD", "MOUSE", "GAMEPAD" };
        for (var i = 0; i < names.Length; i++)
        {
            // The loop variable is copied because a C# for loop shares one variable across
            // iterations, and every lambda would otherwise see its final value.
            var page = i;
            var button = UiKit.Action(names[i], () => ShowControlsPage((ControlsPage)page));
            button.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            _controlsPageButtons[i] = button;
            tabs.AddChild(button);
        }

        _controlsPages[0] = BuildKeyboardPage();
        _controlsPages[1] = BuildMousePage();
        _controlsPages[2] = BuildGamepadPage();
        foreach (var page in _controlsPages) col.AddChild(page);

        // Fills every slot's text before a page is shown; ShowControlsPage's CancelCapture
        // refreshes only when a capture is running.
        RefreshAllSlots();
        // The gamepad page opens first when a pad is the input in use or the caller asked for it.
        ShowControlsPage(InputDevices.UsingPad || OpenOnGamepad ? ControlsPage.Gamepad : ControlsPage.Keyboard);

        // Plugging a pad in or out refreshes the list and the labels.
        System.Action onDevices = OnDevicesChanged;
        // The handler is kept in a local so TreeExiting removes the same delegate that was added
        // here when the screen leaves the tree.
        InputDevices.Changed += onDevices;
        TreeExiting += () => InputDevices.Changed -= onDevices;
        // Also runs FollowLabelPad, which chooses the followed pad and sets the picker's starting
        // entry.
        RefreshPadList();
        return col;
    }

    private void ShowControlsPage(ControlsPage page)
    {
        // Switching pages ends any capture, so a slot on a page that is now hidden cannot keep
        // waiting for input.
        CancelCapture();
        for (var i = 0; i < _controlsPages.Length; i++)
        {
            // The shown page's button is drawn gold and the others dim, with a matching hover
            // colour.
            var on = i == (int)page;
            _controlsPages[i].Visible = on;
            _controlsPageButtons[i].AddThemeColorOverride(
                "font_color", on ? UiKit.Gold : UiKit.Dim);
            _controlsPageButtons[i].AddThemeColorOverride(
                "font_hover_color", on ? UiKit.Gold : UiKit.GoldHover);
        }
    }

    // Keyboard and mouse buttons share one page and one set of slots; only
    // the gamepad has its own.
    private VBoxContainer BuildKeyboardPage()
    {
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 6);
        Hint(col, "Click a slot, then press the key or mouse button for it. Esc cancels; Delete clears; right-click a slot to clear it.");
        // Keyboard rows get slots 0 and 1; mouse buttons are captured into the same slots.
        BindingList(col, pad: false);
        // The rows below are only labels built by Fixed; they have no slots and cannot be rebound
        // here.
        Section(col, "FIXED KEYS");
        Fixed(col, "Pause Menu / Free the Mouse", "Esc");
        Fixed(col, "Chat / Command", "Enter  or  /");
        Fixed(col, "Cycle Quick Slot", "Mouse Wheel");
        Fixed(col, "Rotate Building Piece", "Shift + Q / E  or  Shift + Wheel");
        Fixed(col, "Jet: Gear / Flaps / Eject", "G / N / Ctrl + E");
        col.AddChild(UiKit.Gap(6));
        col.AddChild(UiKit.Action("Reset Keyboard & Mouse Buttons", () =>
        {
            CancelCapture();
            // Resets only the keyboard and mouse slots of the working copy from the defaults;
            // nothing reaches InputBindings until Apply.
            _bindings.ResetDevice(InputBindings.Defaults, pad: false);
            RefreshAllSlots();
        }));
        return col;
    }

    private VBoxContainer BuildMousePage()
    {
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 6);

        Section(col, "MOUSE LOOK");
        // The sliders returned here are read back by ApplyControls; the readout shows a
        // multiplier, for example 1.25 as "1.25x".
        _sensitivity = SliderRow(col, "Mouse Sensitivity", 0.1f, 4.0f, 0.05f,
            GameSettings.MouseSensitivity, v => $"{v:0.00}x");
        // Range 0 to 0.06; FormatSmoothing shows 0.015 as "15 ms" and anything up to 0.001 as
        // "Off".
        _smoothing = SliderRow(col, "Mouse Smoothing", 0f, 0.06f, 0.005f,
            GameSettings.MouseSmoothing, FormatSmoothing);
        _mouseInvert = UiKit.Check("Moving the mouse forward looks down", GameSettings.MouseInvertY);
        col.AddChild(UiKit.GlassRow("Invert Look", _mouseInvert));

        Section(col, "HELICOPTER");
        _heliInvert = UiKit.Check("Mouse forward pulls the nose up", GameSettings.HeliInvertPitch);
        col.AddChild(UiKit.GlassRow("Invert Cyclic Pitch", _heliInvert));

        Hint(col, "Mouse buttons are bound with the keys, on the Keyboard page: any slot there takes a click.");
        return col;
    }

    private VBoxContainer BuildGamepadPage()
    {
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 6);
        Section(col, "CONTROLLERS");

        // Starts empty; RefreshPadList writes one line per connected pad.
        _padList = UiKit.Text(string.Empty, UiKit.Ink, 14);
        col.AddChild(Pill(_padList));
        _padTester = UiKit.Text("Press any button to test it.", UiKit.Dim, 13);
        col.AddChild(Pill(_padTester));
        _padLabels = UiKit.Options(PadNameChoices, 0);
        // The choice is stored per pad GUID and only when a pad is followed; the pad list and slot
        // labels redraw at once with the new names, and nothing is saved until Apply.
        _padLabels.ItemSelected += index =>
        {
            if (_labelPad is { } pad) _pendingPadNames[pad.Guid] = (int)index;
            RefreshPadList();
            RefreshAllSlots();
        };
        col.AddChild(UiKit.GlassRow("Button Names", _padLabels));
        col.AddChild(UiKit.GlassRow("Check the Names",
            UiKit.Action("Press A on the Controller", StartIdentify)));

        Section(col, "LAYOUT");
        // The diagram reads the bindings and the style through delegates on every draw, so it
        // follows _bindings even after RestoreControlDefaults replaces the object.
        _padDiagram = new GamepadDiagram
        {
            Bindings = () => _bindings,
            Style = () => SelectedPadStyle,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        col.AddChild(Pill(_padDiagram));

        Section(col, "STICKS");
        _stickSensitivity = SliderRow(col, "Look Sensitivity", 0.25f, 3.0f, 0.05f,
            GameSettings.StickSensitivity, v => $"{v:0.00}x");
        // Percent shows the deadzone as a share, for example 0.2 as "20%".
        _stickDeadzone = SliderRow(col, "Stick Deadzone", 0.05f, 0.5f, 0.01f,
            GameSettings.StickDeadzone, Percent);
        _stickInvert = UiKit.Check("Pushing the right stick up looks down", GameSettings.StickInvertY);
        col.AddChild(UiKit.GlassRow("Invert Look", _stickInvert));

        Hint(col, "Click a slot, then press the button, pull the trigger or push the stick for it. Esc or a click cancels; Delete clears.");
        BindingList(col, pad: true);
        col.AddChild(UiKit.Gap(6));
        // Same as the keyboard reset, but for the gamepad slot of every action.
        col.AddChild(UiKit.Action("Reset Gamepad Buttons", () =>
        {
            CancelCapture();
            _bindings.ResetDevice(InputBindings.Defaults, pad: true);
            RefreshAllSlots();
        }));
        return col;
    }

    // Which layout the diagram draws: the one chosen below, or the one
    // guessed for the followed pad.
    private PadStyle SelectedPadStyle =>
        _labelPad is { } p
            ? StyleAt(_padLabels?.Selected ?? 0)
                ?? InputDevices.Guess(p.Name, p.Vendor, p.Product).Style
            : PadStyle.Xbox;

    // The names as chosen on screen, before they reach the disk.
    private (PadStyle Style, StyleSource Source) PadNamesOnScreen(PadInfo pad)
    {
        // A pending choice wins: a named style is reported as Chosen, while a pending Automatic
        // falls back to the guess from name, vendor and product, even over a saved choice. With
        // nothing pending, InputDevices.StyleOf answers.
        if (_pendingPadNames.TryGetValue(pad.Guid, out var chosen))
            return StyleAt(chosen) is { } style
                ? (style, StyleSource.Chosen)
                : InputDevices.Guess(pad.Name, pad.Vendor, pad.Product);
        return InputDevices.StyleOf(pad);
    }

    // Follows the pad the names below apply to: the given one, else the
    // active pad, else the first connected one.
    private void FollowLabelPad(int id = -1)
    {
        // Before the gamepad page has built the picker there is nothing to follow.
        if (_padLabels == null) return;
        // With no id given: the active pad, else the first connected pad, else -1.
        if (id < 0) id = InputDevices.ActivePad >= 0
            ? InputDevices.ActivePad
            : InputDevices.Connected.Select(p => p.Id).DefaultIfEmpty(-1).First();

        // The id is checked against Godot's connected joypads, so an id of a pad that has been
        // unplugged yields null.
        PadInfo? current = id >= 0 && Godot.Input.GetConnectedJoypads().Contains(id)
            ? InputDevices.Info(id) : null;
        // Choices are keyed by GUID, so with no pad the picker is disabled.
        _padLabels.Disabled = current == null;
        // Same pad as before: only its info is refreshed and the picker keeps its current entry,
        // so a refresh does not overwrite a pick the player just made.
        if (current?.Guid == _labelPad?.Guid && current != null)
        {
            _labelPad = current;
            return;
        }
        _labelPad = current;
        // A newly followed pad shows its pending choice, else its saved choice through
        // InputDevices.ChoiceFor, where no saved choice maps to 0; with no pad the picker goes
        // back to Automatic.
        _padLabels.Selected = current is not { } pad ? 0
            : _pendingPadNames.TryGetValue(pad.Guid, out var chosen)
                ? chosen : IndexOfStyle(InputDevices.ChoiceFor(pad.Guid));
    }

    // Waits for one press of the button marked A: where it sits tells Xbox
    // names from Nintendo ones.
    private void StartIdentify()
    {
        // Ends any slot capture so the next press goes to Identify rather than a binding.
        CancelCapture();
        // With no pad connected the screen never enters identify mode.
        if (InputDevices.Connected.Count == 0)
        {
            _padTester.Text = "Plug a controller in first.";
            _padTester.AddThemeColorOverride("font_color", UiKit.Dim);
            return;
        }
        // From here _Input hands every event to Identify until a valid press, Esc or a click.
        _identifying = true;
        _padTester.Text = "Press the button marked A on the controller. A PlayStation pad has none: choose PlayStation above. Esc cancels.";
        _padTester.AddThemeColorOverride("font_color", UiKit.Gold);
    }

    private void Identify(InputEvent @event)
    {
        switch (@event)
        {
            // Godot reports the bottom face button as JoyButton.A and the right face button as
            // JoyButton.B, so where the button labelled A arrives tells the layout.
            case InputEventJoypadButton { Pressed: true } b:
                var style = b.ButtonIndex switch
                {
                    JoyButton.A => IndexOfStyle(PadStyle.Xbox),
                    JoyButton.B => IndexOfStyle(PadStyle.Nintendo),
                    _ => -1,
                };
                // Recorded as shown so _Process does not report this same press as a test once
                // identify mode ends.
                _lastShownPadInput = Bind.PadButton(b.ButtonIndex);
                // Any other button keeps identify mode on and shows the message in red.
                if (style < 0)
                {
                    _padTester.Text = "A is never there. Press the button marked A (Esc cancels).";
                    _padTester.AddThemeColorOverride("font_color", UiKit.Bad);
                    return;
                }
                _identifying = false;
                // Follows the pad that sent the press, so the choice lands on that pad even if
                // another one was active.
                FollowLabelPad(b.Device);
                // If the device is not found among Godot's connected joypads, _labelPad is null
                // and no choice is recorded.
                if (_labelPad is { } active)
                {
                    _pendingPadNames[active.Guid] = style;
                    _padLabels.Selected = style;
                }
                _padTester.Text = style == IndexOfStyle(PadStyle.Xbox)
                    ? "A is the bottom button: Xbox names. Apply to keep them."
                    : "A is the right-hand button: Nintendo names (B at the bottom). Apply to keep them.";
                _padTester.AddThemeColorOverride("font_color", UiKit.Gold);
                RefreshPadList();
                RefreshAllSlots();
                break;
            // Esc or any mouse click leaves identify mode; other keys and pad motion leave it
            // running.
            case InputEventKey { Pressed: true, Keycode: Key.Escape }:
            case InputEventMouseButton { Pressed: true }:
                _identifying = false;
                _padTester.Text = "Press any button to test it.";
                _padTester.AddThemeColorOverride("font_color", UiKit.Dim);
                break;
        }
    }

    // Plugging a pad in or out, while the page is shown.
    private void OnDevicesChanged()
    {
        // Both are needed: the followed pad may change, and slot labels depend on which names are
        // in use.
        RefreshPadList();
        RefreshAllSlots();
    }

    private void RefreshPadList()
    {
        // Does nothing until the gamepad page exists.
        if (_padList == null) return;
        // Followed first so the picker and the names listed below agree with the devices connected
        // now.
        FollowLabelPad();
        var pads = InputDevices.Connected;
        if (pads.Count == 0)
        {
            _padList.Text = "No controller connected. Plug one in at any time; it works straight away.";
            _padList.AddThemeColorOverride("font_color", UiKit.Dim);
            return;
        }
        // One line per pad, for example "●  name  (Xbox names, guessed from its name, in use)".
        _padList.Text = string.Join('\n', pads.Select(p =>
        {
            // Names come from PadNamesOnScreen, so unsaved choices already show in the list.
            var (asGuess, source) = PadNamesOnScreen(InputDevices.Info(p.Id));
            var names = asGuess switch
            {
                PadStyle.PlayStation => "PlayStation names",
                PadStyle.Nintendo => "Nintendo names",
                _ => "Xbox names",
            };
            var why = source switch
            {
                StyleSource.Chosen => "your choice",
                StyleSource.Maker => "guessed from its maker",
                StyleSource.Name => "guessed from its name",
                _ => "unknown pad, check them",
            };
            // Only the active pad gets a tail: "in use" while a pad is the current input, "ready"
            // otherwise.
            var tail = p.Id == InputDevices.ActivePad
                ? (InputDevices.UsingPad ? ", in use" : ", ready") : string.Empty;
            return $"●  {p.Name}  ({names}, {why}{tail})";
        }));
        _padList.AddThemeColorOverride("font_color", UiKit.Ink);
    }

    // Shows the last pad input and the actions bound to it.
    public override void _Process(double delta)
    {
        // Nothing to show before the gamepad page exists, and identify mode owns the tester text
        // while it runs.
        if (_padTester == null || _identifying) return;
        // Returns when no pad input has been seen or it equals the one already shown, so the text
        // is not rebuilt every frame.
        if (InputDevices.LastPadInput is not { } input
            || Nullable.Equals(input, _lastShownPadInput)) return;
        _lastShownPadInput = input;
        // Searches the working copy's gamepad slot of every action, so unsaved rebinds show; two
        // actions on the same button are both listed, comma-separated.
        var actions = InputBindings.Catalogue
            .Where(e => Nullable.Equals(_bindings[e.Action][2], input))
            .Select(e => e.Label).ToList();
        var used = actions.Count > 0 ? string.Join(", ", actions) : "nothing bound";
        _padTester.Text = $"Last pressed: {input.Label(SelectedPadStyle)}  →  {used}";
        _padTester.AddThemeColorOverride("font_color", UiKit.Gold);
    }

    // One line per action, one slot for the pad or two for the keyboard.
    private void BindingList(VBoxContainer col, bool pad)
    {
        // Groups keep the order of InputBindings.Groups; a group with no catalogue entries gets no
        // heading.
        foreach (var group in InputBindings.Groups)
        {
            var entries = InputBindings.Catalogue
                .Where(e => e.Group == group).ToArray();
            if (entries.Length == 0) continue;
            Section(col, group.ToUpperInvariant());
            foreach (var entry in entries)
                BindingRow(col, entry, pad);
        }
    }

    private void BindingRow(VBoxContainer col, InputBindings.Entry entry, bool pad)
    {
        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", UiKit.GlassPill(0.3f));

        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 2);
        panel.AddChild(box);

        var line = new HBoxContainer();
        line.AddThemeConstantOverride("separation", 10);
        box.AddChild(line);

        var name = UiKit.Text(entry.Label, UiKit.Ink, 14);
        name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        name.VerticalAlignment = VerticalAlignment.Center;
        if (UiKit.FontUiMedium is { } mid) name.AddThemeFontOverride("font", mid);
        line.AddChild(name);

        // A pad gets one slot, wide enough for 'Right Stick (push)'; the
        // keyboard gets two.
        var slots = pad ? new[] { 2 }
            : new[] { 0, 1 };
        // Each slot becomes one button, wider for the pad so long names fit.
        foreach (var slot in slots)
        {
            // Slots never take focus, so only a mouse click can start a capture.
            var button = new Button
            {
                CustomMinimumSize = new Vector2(UiKit.Px(pad ? 220 : 150), UiKit.Px(30)),
                ClipText = true,
                MouseDefaultCursorShape = CursorShape.PointingHand,
                FocusMode = FocusModeEnum.None,
            };
            // The console font is used when UiKit provides one.
            if (UiKit.FontConsole is { } font) button.AddThemeFontOverride("font", font);
            button.AddThemeFontSizeOverride("font_size", UiKit.Px(13));
            // The view ties the button to its action and slot for BeginCapture, SetSlot and
            // RefreshAllSlots.
            var view = new SlotView(entry.Action, slot, button);
            // Pressed fires on release by default, and capture binds a mouse button only on a
            // press, so the click that opened the slot is not bound itself.
            button.Pressed += () => BeginCapture(view);
            // Right-clicking a slot clears it.
            button.GuiInput += e =>
            {
                // Clears only when no capture is running; during capture _Input binds the right
                // click and marks it handled before the button sees it.
                if (e is InputEventMouseButton { ButtonIndex: MouseButton.Right, Pressed: true }
                    && _capturing == null)
                {
                    SetSlot(view, null);
                    button.AcceptEvent();
                }
            };
            // Registered so RefreshAllSlots keeps its text and colour up to date.
            _slots.Add(view);
            line.AddChild(button);
        }

        // Conflicts read underneath, in red.
        var warning = UiKit.Text(string.Empty, UiKit.Bad, 12);
        // Hidden until RefreshAllSlots finds a conflict for this row.
        warning.Visible = false;
        box.AddChild(warning);
        // Keyed by action and side, so the keyboard and gamepad rows of one action have separate
        // warnings.
        _rowWarnings[(entry.Action, pad)] = warning;

        col.AddChild(panel);
    }

    private static void Hint(VBoxContainer col, string text)
    {
        // Mode passed explicitly: C#'s default parameter of 0 for an enum
        // type emits a null default in the MethodInfo metadata that Godot's
        // _CreateCallableMP rejects during scene instantiation.
        var label = UiKit.Tagline(text, null, HorizontalAlignment.Left);
        // Long hints wrap at word boundaries instead of widening the column.
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        col.AddChild(label);
    }

    // A faint dark plate holding what the player must read together.
    private static PanelContainer Pill(Control content)
    {
        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", UiKit.GlassPill(0.3f));
        // The plate holds exactly the one control passed in.
        panel.AddChild(content);
        return panel;
    }

    private static void Fixed(VBoxContainer col, string action, string key)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 14);
        var name = UiKit.Text(action, UiKit.Dim, 14);
        name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        var keys = UiKit.Text(key, UiKit.Dim, 13);
        // The key text never wraps; the action name takes the spare width.
        keys.AutowrapMode = TextServer.AutowrapMode.Off;
        if (UiKit.FontConsole is { } font) keys.AddThemeFontOverride("font", font);
        row.AddChild(name);
        row.AddChild(keys);
        col.AddChild(Pill(row));
    }

    private void RefreshAllSlots()
    {
        // Read once per refresh so every slot and warning uses the same names.
        var style = SelectedPadStyle;
        // The diagram redraws to show the new bindings and names.
        _padDiagram?.QueueRedraw();
        foreach (var view in _slots)
        {
            // The slot being captured keeps its prompt instead of its old binding.
            if (view == _capturing) continue;
            var bind = _bindings[view.Action][view.Slot];
            // Only bound slots can conflict; ConflictsFor checks against the working copy.
            var conflict = bind != null
                && InputBindings.ConflictsFor(_bindings, view.Action, bind.Value).Any();
            view.Button.Text = bind?.Label(style) ?? "—";
            view.Button.AddThemeColorOverride("font_color",
                conflict ? UiKit.Bad : bind == null ? UiKit.Dim : UiKit.Gold);
            view.Button.TooltipText = bind == null
                ? "Not bound. Click to bind."
                : "Click to change, right-click to clear.";
        }
        // Each warning collects "X is also Y" for every conflict of every slot on that row's side;
        // Distinct drops repeats, such as both keyboard slots holding the same key that clashes
        // with the same other action.
        foreach (var ((action, pad), label) in _rowWarnings)
        {
            var conflicts = new List<string>();
            foreach (var slot in pad ? new[] { 2 }
                : new[] { 0, 1 })
                if (_bindings[action][slot] is { } bind)
                    conflicts.AddRange(InputBindings.ConflictsFor(_bindings, action, bind)
                        .Select(o => $"{bind.Label(style)} is also {o.Label}"));
            // Joined with "; " and ended with a full stop; an empty text also hides the label.
            label.Text = conflicts.Count > 0
                ? string.Join("; ", conflicts.Distinct()) + "." : string.Empty;
            label.Visible = conflicts.Count > 0;
        }
    }

    private void BeginCapture(SlotView view)
    {
        // A previous capture ends first, which restores that slot's own text.
        CancelCapture();
        _capturing = view;
        _pendingModifier = Key.None;
        // The prompt depends on the side of the slot being captured.
        view.Button.Text = IsPadSlot(view) ? "Press a button…" : "Press a key…";
        view.Button.AddThemeColorOverride("font_color", UiKit.GoldHover);
    }

    private void CancelCapture()
    {
        // Refreshes only when a capture was running, so extra calls cost nothing.
        if (_capturing == null) return;
        _capturing = null;
        _pendingModifier = Key.None;
        RefreshAllSlots();
    }

    private void SetSlot(SlotView view, Bind? bind)
    {
        // Null clears the slot; only the working copy changes.
        _bindings[view.Action][view.Slot] = bind;
        // Capture ends before the refresh so the slot shows its new binding rather than being
        // skipped.
        _capturing = null;
        _pendingModifier = Key.None;
        RefreshAllSlots();
    }

    /// <summary>
    /// Keys that can be bound alone or held with another key; pressed alone they wait for their
    /// release in _Input.
    /// </summary>
    private static bool IsModifier(Key key) =>
        key is Key.Ctrl or Key.Shift or Key.Alt or Key.Meta;

    public override void _Input(InputEvent @event)
    {
        // While naming the controllers, whatever is pressed is information
        // for the screen rather than an action for the menu underneath.
        if (_identifying)
        {
            Identify(@event);
            // Mouse motion is left to the rest of the interface so the pointer still works; every
            // other event is consumed.
            if (@event is not InputEventMouseMotion)
                GetViewport().SetInputAsHandled();
            return;
        }

        var capture = _capturing;
        // Outside capture, events pass to the menu untouched.
        if (capture == null) return;
        // Motion passes through so hovering still works during capture.
        if (@event is InputEventMouseMotion) return;
        var forPad = IsPadSlot(capture);

        switch (@event)
        {
            // Held-key repeats bind nothing but are still consumed below.
            case InputEventKey { Echo: true }:
                break;

            case InputEventKey k:
                // The physical keycode is preferred so a binding keeps the key's position on any
                // layout; the plain keycode is used when no physical one is set.
                var key = k.PhysicalKeycode != Key.None ? k.PhysicalKeycode : k.Keycode;
                // On a release only the pending lone modifier binds: Shift pressed then released
                // binds Shift, while Shift then A binds Shift+A and ends the capture, so the later
                // Shift release does nothing.
                if (!k.Pressed)
                {
                    // A lone modifier becomes a binding when it is released with
                    // nothing else having been pressed meanwhile.
                    if (!forPad && key == _pendingModifier)
                        SetSlot(capture, Bind.Key(key));
                    break;
                }
                // Esc cancels on both sides and cannot be bound.
                if (key == Key.Escape) { CancelCapture(); break; }
                // Delete clears the slot; it cannot be bound itself.
                if (key is Key.Delete or Key.Backspace) { SetSlot(capture, null); break; }
                // Other keys on a pad slot do nothing but are still consumed.
                if (forPad) break;
                // Remembered, not bound yet: it binds on release or is held into the next key's
                // modifiers.
                if (IsModifier(key)) { _pendingModifier = key; break; }
                // ModsOf adds the modifiers held with the key, so Ctrl held with E binds Ctrl+E.
                SetSlot(capture, Bind.Key(key, Bind.ModsOf(k)));
                break;

            case InputEventMouseButton { Pressed: true } mb:
                // A click on a pad slot cancels, as the gamepad page's hint says.
                if (forPad) { CancelCapture(); break; }
                // Any pressed mouse button binds with its held modifiers; wheel steps arrive as
                // mouse buttons too.
                SetSlot(capture, Bind.Mouse(mb.ButtonIndex, Bind.ModsOf(mb)));
                break;

            case InputEventJoypadButton { Pressed: true } jb:
                // Pad buttons on a keyboard slot are ignored but consumed.
                if (!forPad) break;
                SetSlot(capture, Bind.PadButton(jb.ButtonIndex));
                break;

            // A trigger resting with a little weight on it still moves the
            // axis; only a real pull binds.
            case InputEventJoypadMotion jm:
                // A rest of 0.2 on a trigger binds nothing; a stick pushed to -0.8 binds that axis
                // with direction -1.
                if (!forPad || Mathf.Abs(jm.AxisValue) < 0.6f) break;
                SetSlot(capture, Bind.PadAxis(jm.Axis, jm.AxisValue < 0 ? -1 : 1));
                break;

            default:
                break;
        }
        // Every event reaching here during capture is consumed so the menu underneath does not
        // react to it.
        GetViewport().SetInputAsHandled();
    }

    private void ApplyControls()
    {
        // Any capture ends before values are read so no slot is left waiting.
        CancelCapture();
        GameSettings.MouseSensitivity = (float)_sensitivity.Value;
        GameSettings.MouseSmoothing = (float)_smoothing.Value;
        GameSettings.MouseInvertY = _mouseInvert.ButtonPressed;
        GameSettings.HeliInvertPitch = _heliInvert.ButtonPressed;
        GameSettings.StickSensitivity = (float)_stickSensitivity.Value;
        GameSettings.StickDeadzone = (float)_stickDeadzone.Value;
        GameSettings.StickInvertY = _stickInvert.ButtonPressed;
        // Each pending choice goes to InputDevices; an Automatic entry is passed as null.
        foreach (var (guid, index) in _pendingPadNames)
            InputDevices.Choose(guid, StyleAt(index));
        _pendingPadNames.Clear();
        // The bindings are made live, then saved, and the controller name choices are saved after
        // Choose has received them.
        InputBindings.Apply(_bindings);
        InputBindings.Save(_bindings);
        InputDevices.SaveChoices(UserPaths.Controls);
    }

    private void RestoreControlDefaults()
    {
        CancelCapture();
        // Defaults are fixed values here rather than read from GameSettings; they stay on screen
        // until Apply.
        _sensitivity.Value = 1.0;
        _smoothing.Value = 0.0;
        _mouseInvert.ButtonPressed = false;
        _heliInvert.ButtonPressed = false;
        _stickSensitivity.Value = 1.0;
        _stickDeadzone.Value = 0.2;
        _stickInvert.ButtonPressed = false;
        _padLabels.Selected = 0;
        // Automatic is recorded as pending for the followed pad only; other pads keep their saved
        // names.
        if (_labelPad is { } pad) _pendingPadNames[pad.Guid] = 0;
        // A fresh clone of the defaults replaces the working copy; the diagram reads it through
        // its delegate, so it follows.
        _bindings = InputBindings.Defaults.Clone();
        RefreshAllSlots();
    }

    // Without a custom value the screen draws no backdrop of its own.
    protected override float BackdropAlpha =>
        CustomBackdropAlpha >= 0 ? CustomBackdropAlpha : 0.0f;

    /// <summary>
    /// As with the alpha, no custom value means no blur.
    /// </summary>
    protected override float BackdropBlurLod =>
        CustomBackdropBlurLod >= 0 ? CustomBackdropBlurLod : 0.0f;

    /// <summary>
    /// Written by SwitchTab.
    /// </summary>
    private TabCategory _activeTab = TabCategory.Display;
    private Label? _categoryTitle;
    private Label? _categoryDescription;

    protected override void BuildScreen()
    {
        var rail = BuildRail("SETTINGS", "SYSTEM CONFIGURATION // LOCAL PREFERENCES", 38);

        // Tab buttons (nav items).
        var tabs = new[]
        {
            ("DISPLAY", "Window, resolution & interface"),
            ("GRAPHICS", "Detail presets, lighting & upscaling"),
            ("AUDIO", "Volume levels & sound mixing"),
            ("CONTROLS", "Keyboard, mouse & gamepad bindings"),
            ("PLAYER & NETWORK", "Name, hosting & updates"),
        };
        // The tab order must match TabCategory and the _tabPanels indexes.
        for (var i = 0; i < tabs.Length; i++)
        {
            // Copied for the closure, since the for loop variable is shared across iterations.
            var tabIndex = i;
            var btn = new MenuActionButton(
                tabs[i].Item1, tabs[i].Item2,
                () => SwitchTab((TabCategory)tabIndex));
            _tabButtons[i] = btn;
            rail.AddChild(btn);
        }

        // Spacer pushes bottom actions down.
        var spacer = new Control { SizeFlagsVertical = SizeFlags.ExpandFill };
        rail.AddChild(spacer);

        // Bottom action group.
        var actions = new VBoxContainer();
        actions.AddThemeConstantOverride("separation", 8);
        rail.AddChild(actions);

        // Writes and saves every tab's values, then closes.
        var apply = UiKit.AmberAction("APPLY CHANGES", Apply);
        actions.AddChild(apply);

        var bottomRow = new HBoxContainer();
        bottomRow.AddThemeConstantOverride("separation", 10);
        actions.AddChild(bottomRow);

        var restore = UiKit.Action("Defaults", RestoreDefaults);
        restore.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        bottomRow.AddChild(restore);
        // Back closes without Apply, so none of the on-screen values are written.
        var cancel = UiKit.Action("Back", OnClose);
        cancel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        bottomRow.AddChild(cancel);

        // B on the pad presses the Back button.
        PadBack = () => cancel.EmitSignal(BaseButton.SignalName.Pressed);

        // Right column: category header + content panel.
        var contentArea = BuildContentPanel(out _categoryTitle, out _categoryDescription);

        // Tab panels (all live, only active visible).
        _tabPanels[0] = BuildDisplayPanel();
        _tabPanels[1] = BuildGraphicsPanel();
        _tabPanels[2] = BuildAudioPanel();
        // Building this panel clones the bindings and subscribes to device changes.
        _tabPanels[3] = BuildControlsPanel();
        _tabPanels[4] = BuildGameplayPanel();
        // Every panel is built up front and hidden; SwitchTab shows exactly one.
        foreach (var panel in _tabPanels)
        {
            panel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            panel.SizeFlagsVertical = SizeFlags.ExpandFill;
            contentArea.AddChild(panel);
            panel.Visible = false;
        }

        // Initial tab based on flags.
        var startTab = OpenOnControls ? TabCategory.Controls : TabCategory.Display;
        // SwitchTab activates the start button with its default animation; the next line sets it
        // again without animation.
        SwitchTab(startTab);
        _tabButtons[(int)startTab].SetActive(true, animate: false);

        // Listen for window resize to update resolution info live.
        var window = GetWindow();
        // Held in a local function so the same handler can be removed when the screen exits the
        // tree.
        void OnResized() => OnWindowResized();
        window.SizeChanged += OnResized;
        TreeExiting += () =>
        {
            // The window may already be freed when this screen leaves the tree.
            if (GodotObject.IsInstanceValid(window))
                window.SizeChanged -= OnResized;
        };

        // Runs after every panel exists; the list was first built before _resolutionInfo existed,
        // so only now does the info line fill in.
        UpdateResolutionState();
    }

    private void SwitchTab(TabCategory target)
    {
        _activeTab = target;
        for (var i = 0; i < _tabPanels.Length; i++)
        {
            var isActive = i == (int)target;
            _tabPanels[i].Visible = isActive;
            // Every rail button is switched on or off to match the shown panel.
            _tabButtons[i]?.SetActive(isActive);
        }

        // Update header.
        switch (target)
        {
            case TabCategory.Display:
                _categoryTitle!.Text = "DISPLAY";
                _categoryDescription!.Text = "Window mode and size, how large the interface draws, and the effects laid over the view.";
                break;
            case TabCategory.Graphics:
                _categoryTitle!.Text = "GRAPHICS DETAIL";
                _categoryDescription!.Text = "Pick a preset, or tune each feature. Lower settings trade looks for frame rate.";
                break;
            case TabCategory.Audio:
                _categoryTitle!.Text = "AUDIO SYSTEM";
                _categoryDescription!.Text = "Multi-bus volume levels, ambient soundscape, and sound effect mixing.";
                break;
            case TabCategory.Controls:
                _categoryTitle!.Text = "CONTROLS & INPUT";
                _categoryDescription!.Text = "Rebind the keyboard, mouse and gamepad. Controllers are picked up as soon as they are plugged in.";
                break;
            case TabCategory.Gameplay:
                _categoryTitle!.Text = "PLAYER & NETWORK";
                _categoryDescription!.Text = "Your survivor's name, the defaults for a game you host, and update checks.";
                break;
        }
    }

    private static void Section(VBoxContainer col, string title)
    {
        var heading = UiKit.Text(title, UiKit.Gold, 12);
        heading.AutowrapMode = TextServer.AutowrapMode.Off;
        var wrap = new MarginContainer();
        // The heading wrapper lets mouse input fall through to what lies beneath.
        wrap.MouseFilter = Control.MouseFilterEnum.Ignore;
        // The first child of a column gets no top margin, so a panel does not open with a gap.
        wrap.AddThemeConstantOverride("margin_top", col.GetChildCount() == 0 ? 0 : 10);
        wrap.AddChild(heading);
        col.AddChild(wrap);
    }

    /// <summary>
    /// The readout starts from the given value and follows every change, then the optional callback
    /// runs; the returned slider is where Apply reads the value.
    /// </summary>
    private static HSlider SliderRow(VBoxContainer col, string caption, float min, float max,
        float step, float value, Func<double, string> format, System.Action<double>? changed = null)
    {
        var slider = UiKit.Slider(min, max, step, value);
        var readout = SliderValueLabel(format(value));
        slider.ValueChanged += val =>
        {
            readout.Text = format(val);
            changed?.Invoke(val);
        };
        var fill = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        slider.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        fill.AddChild(slider);
        fill.AddChild(readout);
        col.AddChild(UiKit.GlassRow(caption, fill));
        return slider;
    }

    /// <summary>
    /// 0.85 shows as "85%", 1.5 as "150%".
    /// </summary>
    private static string Percent(double v) => $"{v * 100:0}%";

    // The readout beside a slider: right-aligned and never wrapped.
    private static Label SliderValueLabel(string initialText)
    {
        var label = UiKit.Text(initialText, UiKit.Gold, null);
        label.AutowrapMode = TextServer.AutowrapMode.Off;
        // A fixed minimum width keeps the slider's length steady as the readout text changes.
        label.CustomMinimumSize = new Vector2(64, 0);
        label.HorizontalAlignment = HorizontalAlignment.Right;
        return label;
    }

    /// <summary>
    /// For example 0.02 reads "20 ms".
    /// </summary>
    private static string FormatSmoothing(double val) =>
        val <= 0.001 ? "Off" : $"{val * 1000:0} ms";

    private VBoxContainer BuildDisplayPanel()
    {
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 8);

        Section(col, "WINDOW");
        // The saved mode's index in GameSettings.WindowModes; an unknown mode gives -1, which
        // Math.Max turns into the first entry.
        _windowMode = UiKit.Options(WindowModeLabels,
            Math.Max(0, Array.IndexOf(GameSettings.WindowModes, GameSettings.WindowMode)));
        // After the list is rebuilt for the new mode, outside full screen, a selected size that
        // differs from the current windowed size counts as a pick, so Apply will resize; for
        // example a list showing 1920 x 1080 while the window is 1280 x 720.
        _windowMode.ItemSelected += _ =>
        {
            UpdateResolutionState();
            if (SelectedMode != "fullscreen"
                && _resolution.Selected >= 0
                && _resolution.Selected < _resolutionSizes.Length
                && _resolutionSizes[_resolution.Selected] != CurrentWindowedSize())
                _resolutionTouched = true;
        };
        col.AddChild(UiKit.GlassRow("Window Mode", _windowMode));

        // A placeholder item, replaced straight away by BuildResolutionItems.
        _resolution = UiKit.Options(new[] { "-" }, 0);
        _resolution.ItemSelected += index =>
        {
            // Picking the screen's own size in windowed mode switches to
            // borderless.
            _resolutionTouched = true;
            // The borderless entry switches the mode to borderless; the rebuild keeps the screen's
            // size selected because the list is now marked as touched.
            if ((int)index == _borderlessEntry)
            {
                _windowMode.Selected = Array.IndexOf(
                    GameSettings.WindowModes, "borderless");
                UpdateResolutionState();
            }
            else RefreshResolutionInfo();
        };
        col.AddChild(UiKit.GlassRow("Resolution", _resolution));
        // Builds the first list from the current windowed size; the window mode picker already
        // exists, so SelectedMode can be read.
        BuildResolutionItems(null);
        _resolutionInfo = UiKit.Tagline(string.Empty, null, HorizontalAlignment.Left);
        _resolutionInfo.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        col.AddChild(_resolutionInfo);
        _vsync = UiKit.Check("Enable V-Sync (smooth pacing, avoids tearing)",
            GameSettings.Vsync);
        col.AddChild(UiKit.GlassRow("Vertical Sync", _vsync));

        // UI text scale
        Section(col, "INTERFACE");
        string[] uiOptions = { "Small", "Normal", "Large" };
        // The saved text is matched case-insensitively and anything else means Normal; Apply saves
        // the lowercased item text, so "Large" is stored as "large".
        int uiIdx = GameSettings.UiScale.ToLowerInvariant() switch
            {
                "small" => 0,
                "large" => 2,
                _ => 1,
            };
        _uiScale = UiKit.Options(uiOptions, uiIdx);
        col.AddChild(UiKit.GlassRow("Text Size", _uiScale));
        // The info line is refreshed on each change because the interface factor depends on this
        // slider.
        _interfaceSize = SliderRow(col, "Interface Scale", 0.75f, 1.5f, 0.05f,
            GameSettings.InterfaceSize, Percent, _ => RefreshResolutionInfo());
        _hudSafeArea = UiKit.Check("Keep HUD panels inside a 16:9 frame (ultrawide)",
            GameSettings.HudSafeArea);
        col.AddChild(UiKit.GlassRow("Ultrawide HUD", _hudSafeArea));
        // The selected index is an index into GameSettings.HudDensities, so these labels must keep
        // its order.
        _hudDensity = UiKit.Options(
            new[] { "Contextual (follows what you are doing)", "Full (every panel, always)", "Minimal (reticle, instruments, alarms)", "Off (screenshots)" },
            Math.Max(0, Array.IndexOf(GameSettings.HudDensities, GameSettings.HudDensity)));
        col.AddChild(UiKit.GlassRow("HUD Density", _hudDensity));
        // The index maps into GameSettings.TemperatureUnits, in this order.
        _temperatureUnit = UiKit.Options(
            new[] { "Celsius (°C)", "Fahrenheit (°F)" },
            Math.Max(0, Array.IndexOf(GameSettings.TemperatureUnits, GameSettings.TemperatureUnit)));
        col.AddChild(UiKit.GlassRow("Temperature", _temperatureUnit));

        _hudFx = SliderRow(col, "HUD Projection", 0.0f, 1.0f, 0.05f,
            GameSettings.HudProjection, Percent);

        // Camera and Effects
        Section(col, "CAMERA & EFFECTS");
        // Whole degrees from 60 to 115.
        _fov = SliderRow(col, "Field of View", 60f, 115f, 1f, GameSettings.Fov, v => $"{v:0}°");
        _screenFx = SliderRow(col, "Screen Effects", 0.0f, 1.0f, 0.05f,
            GameSettings.ScreenEffects, Percent);

        return col;
    }

    private string SelectedMode
    {
        get
        {
            var modes = GameSettings.WindowModes;
            // Clamped so -1 (nothing selected) reads as the first mode.
            return modes[Math.Clamp(_windowMode.Selected, 0, modes.Length - 1)];
        }
    }

    // The windowed size: while the window fills the screen, the size it had
    // before, as remembered in the window layout.
    private Vector2I CurrentWindowedSize()
    {
        var window = GetWindow();
        // In full screen the window's size is the screen's, so the remembered layout size is used
        // when there is one.
        var fullScreen = window.Mode is Window.ModeEnum.Fullscreen or Window.ModeEnum.ExclusiveFullscreen;
        return fullScreen && GameSettings.WindowLayout.HasRect
            ? new Vector2I(GameSettings.WindowLayout.Width, GameSettings.WindowLayout.Height)
            : window.Size;
    }

    /// <summary>
    /// Clamped to a valid screen index, and to 0 when the count is zero.
    /// </summary>
    private int CurrentScreen() => Math.Clamp(GetWindow().CurrentScreen, 0,
        Math.Max(0, DisplayServer.GetScreenCount() - 1));

    /// <summary>
    /// The full screen size, without any taskbar reserve.
    /// </summary>
    private Vector2I CurrentScreenSize() => DisplayServer.ScreenGetSize(CurrentScreen());

    // What the selected mode has room for on this screen. Windowed reserves
    // the frame and the strip Windows keeps free for the taskbar at the
    // bottom edge, measured with the window still in its windowed state.
    private Vector2I RoomForSelectedMode() => WindowGeometry.RoomFor(SelectedMode,
        DisplayServer.ScreenGetSize(CurrentScreen()),
        DisplayServer.ScreenGetUsableRect(CurrentScreen()).Size,
        WindowGeometry.FrameSize(GetWindow()));

    // The list holds the standard sizes that fit the room the selected mode
    // leaves, the current size when it fits and is not standard, and the
    // screen's own size.
    private void BuildResolutionItems(Vector2I? preferred)
    {
        // The preferred size wins; otherwise the list is built around the current windowed size.
        var current = preferred ?? CurrentWindowedSize();
        var screenSize = CurrentScreenSize();
        var room = RoomForSelectedMode();
        var windowed = SelectedMode == "windowed";
        var sizes = new List<Vector2I>();
        foreach (var size in StandardSizes)
            if (WindowGeometry.Fits(size, room)) sizes.Add(size);
        // A current size that is not standard but fits goes to the top, for example a window
        // dragged to 1700 x 950.
        if (!sizes.Contains(current) && WindowGeometry.Fits(current, room))
            sizes.Insert(0, current);
        // The screen's own size heads the list when it is not there yet;
        // in windowed mode picking it means borderless.
        _borderlessEntry = -1;
        // The screen size is inserted after the current size, so it ends up first; in other modes
        // it is a plain entry.
        if (!sizes.Contains(screenSize))
        {
            sizes.Insert(0, screenSize);
            if (windowed) _borderlessEntry = 0;
        }
        _resolutionSizes = sizes.ToArray();

        _resolution.Clear();
        // On a 2560 x 1440 screen in windowed mode, if 1920 x 1080 and below fit and the window is
        // 1280 x 720, the list is 2560 x 1440 (borderless), 1920 x 1080, 1600 x 900, 1366 x 768,
        // 1280 x 720, 1024 x 576, and index 4 matches.
        var matched = -1;
        for (var i = 0; i < _resolutionSizes.Length; i++)
        {
            var size = _resolutionSizes[i];
            // The borderless entry is tagged as such; a current size that is neither standard nor
            // the screen size reads "(current)"; the rest get SizeTag.
            var tag = i == _borderlessEntry ? " (borderless)"
                : size == current && Array.IndexOf(StandardSizes, size) < 0
                    && size != screenSize ? " (current)"
                : SizeTag(size);
            _resolution.AddItem($"{size.X} x {size.Y}{tag}");
            // The insert checks keep sizes distinct, so there is at most one match; with none, the
            // fallback picks index 1 in the example above, or 0 when there is no borderless entry.
            if (size == current && i != _borderlessEntry) matched = i;
        }
        // Nothing matches the current size: the first entry after the
        // borderless one is selected.
        _resolution.Selected = matched >= 0 ? matched
            : Math.Min(_borderlessEntry + 1, _resolutionSizes.Length - 1);
    }

    /// <summary>
    /// Only these sizes carry a name; the others show the bare size.
    /// </summary>
    private static string SizeTag(Vector2I size) => (size.X, size.Y) switch
    {
        (3840, 2160) => " (4K)",
        (3440, 1440) => " (ultrawide QHD)",
        (2560, 1440) => " (QHD)",
        (2560, 1080) => " (ultrawide FHD)",
        (1920, 1080) => " (FHD)",
        (1280, 720) => " (HD)",
        _ => string.Empty,
    };

    private void UpdateResolutionState()
    {
        // Full screen always takes the screen's size, so the list is disabled.
        var full = SelectedMode == "fullscreen";
        // A size counts as preferred only once the player has touched the list.
        Vector2I? preferred = _resolutionTouched && _resolution.Selected >= 0
            && _resolution.Selected < _resolutionSizes.Length
            ? _resolutionSizes[_resolution.Selected] : null;
        // Full screen always uses the screen's own size; otherwise a size
        // picked on the list is kept.
        BuildResolutionItems(full ? CurrentScreenSize() : preferred);
        _resolution.Disabled = full;
        // A disabled list is drawn faded.
        _resolution.Modulate = _resolution.Disabled
            ? new Color(1f, 1f, 1f, 0.4f) : Colors.White;
        RefreshResolutionInfo();
    }

    // Runs on every resize of the window: an untouched list follows the
    // window's size.
    private void OnWindowResized()
    {
        // Only an untouched list outside full screen follows the window's size; a picked size
        // stays selected.
        if (!_resolutionTouched && SelectedMode != "fullscreen"
            && _resolution != null)
            BuildResolutionItems(null);
        RefreshResolutionInfo();
    }

    private void RefreshResolutionInfo()
    {
        // Returns until the display panel has built all three widgets.
        if (_resolutionInfo == null || _resolution == null || _interfaceSize == null) return;
        var window = GetWindow();
        // The factor the interface draws at follows from the window's size
        // and the chosen Interface Scale.
        var factor = UiScaling.FactorFor(window.Size, (float)_interfaceSize.Value);
        // For example "Window now 1920 x 1080; the interface draws at 100% ".
        var window_line = $"Window now {window.Size.X} x {window.Size.Y}; "
            + $"the interface draws at {factor * 100:0}% ";
        // The note depends on the state: full screen, windowed, or borderless.
        var note = _resolution.Disabled
            ? "Full screen uses the desktop's own resolution; lower Render Resolution under Graphics to draw fewer pixels."
            : SelectedMode == "windowed"
                ? "Sizes are the game view inside the frame, so only those that fit above the taskbar are listed; your screen's full size is Borderless. The interface follows the window."
                : "A borderless window may cover the whole screen, taskbar included. The interface follows the window.";
        _resolutionInfo.Text = window_line + "(fits the window, then your Interface Scale). " + note;
    }

    private VBoxContainer BuildGraphicsPanel()
    {
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 8);
        col.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // The widgets start from the current graphics values; the preset picker starts from the
        // saved preset name.
        var current = GraphicsSettings.Current;

        Section(col, "PRESET");
        _preset = UiKit.Options(new[] { "Low", "Medium", "High", "Ultra", "Custom" },
            PresetIndex(GameSettings.GraphicsPreset));
        _preset.ItemSelected += index =>
        {
            // An index below Presets.Length fills every widget from that preset; any higher index,
            // such as Custom, changes nothing.
            if (index < GraphicsSettings.Presets.Length)
                FillGraphics(GraphicsSettings.PresetValues(GraphicsSettings.Presets[index]));
        };
        col.AddChild(UiKit.GlassRow("Quality Preset", _preset));
        _antiAliasing = UiKit.Options(
            new[] { "Smooth (TAA, soft edges)", "Sharp (FXAA, crisp detail, faster)" },
            Math.Max(0, Array.IndexOf(GraphicsSettings.AntiAliasModes,
                GameSettings.AntiAliasing)));
        col.AddChild(UiKit.GlassRow("Anti-Aliasing", _antiAliasing));

        Section(col, "RESOLUTION & DETAIL");
        _upscaler = UiKit.Options(new[] { "Off (native resolution)", "FSR 1.0 (upscaled, any GPU)" },
            Math.Max(0, Array.IndexOf(GraphicsSettings.Upscalers, current.Upscaler)));
        // The upscaler decides whether the render scale can be edited, and then the preset is
        // worked out again.
        _upscaler.ItemSelected += _ =>
        {
            UpdateRenderScaleEnabled();
            MarkCustom();
        };
        col.AddChild(UiKit.GlassRow("Upscaling", _upscaler));
        // Moving the slider works out the preset again.
        _renderScale = SliderRow(col, "Render Resolution", 0.5f, 1f, 0.01f,
            current.RenderScale, Percent, _ => MarkCustom());

        string[] levels = { "Low", "Medium", "High", "Ultra" };
        _shadows = UiKit.Options(levels, Math.Max(0, Array.IndexOf(GraphicsSettings.Levels, current.Shadows)));
        _shadows.ItemSelected += _ => MarkCustom();
        col.AddChild(UiKit.GlassRow("Shadows", _shadows));
        _clouds = UiKit.Options(levels, Math.Max(0, Array.IndexOf(GraphicsSettings.Levels, current.Clouds)));
        _clouds.ItemSelected += _ => MarkCustom();
        col.AddChild(UiKit.GlassRow("Volumetric Clouds", _clouds));
        _vegetation = UiKit.Options(new[] { "Off", "Low", "Medium", "High" },
            Math.Max(0, Array.IndexOf(GraphicsSettings.VegetationLevels, current.Vegetation)));
        _vegetation.ItemSelected += _ => MarkCustom();
        col.AddChild(UiKit.GlassRow("Grass & Undergrowth", _vegetation));
        _drawDistance = UiKit.Options(
            new[] { "Very short (450 m)", "Short (1.1 km)", "Medium (2.8 km)", "Long (unlimited)" },
            Math.Max(0, Array.IndexOf(GraphicsSettings.DrawDistances, current.DrawDistance)));
        _drawDistance.ItemSelected += _ => MarkCustom();
        col.AddChild(UiKit.GlassRow("Draw Distance", _drawDistance));

        Section(col, "LIGHTING & EFFECTS");

        // A local helper: each checkbox it builds works out the preset again when toggled.
        CheckBox Toggle(string caption, string text, bool on)
        {
            var check = UiKit.Check(text, on);
            check.Toggled += _ => MarkCustom();
            col.AddChild(UiKit.GlassRow(caption, check));
            return check;
        }
        _sdfgi = Toggle("Global Illumination", "SDFGI bounce light (costly)", current.Sdfgi);
        _ssil = Toggle("Indirect Lighting", "Screen-space indirect light (SSIL)", current.Ssil);
        _ssao = Toggle("Ambient Occlusion", "Contact shadows in creases (SSAO)", current.Ssao);
        _ssr = Toggle("Reflections", "Reflections on wet ground (everywhere at Ultra)", current.Ssr);
        _glow = Toggle("Bloom", "Glow around bright light", current.Glow);
        _shafts = Toggle("Light Shafts", "Sunbeams through the trees (High or Ultra shadows)", current.LightShafts);

        // Sets the slider's editability for the starting upscaler.
        UpdateRenderScaleEnabled();
        return col;
    }

    private static int PresetIndex(string preset)
    {
        // An unknown name, such as a custom mix, maps to the index right after the named presets.
        var index = Array.IndexOf(GraphicsSettings.Presets, preset);
        return index >= 0 ? index : GraphicsSettings.Presets.Length;
    }

    private GraphicsSettings.Values ReadGraphics()
    {
        // The picker's item order must match GraphicsSettings.Upscalers, as the other pickers must
        // match their arrays.
        var upscaler = GraphicsSettings.Upscalers[_upscaler.Selected];
        // Without upscaling the game renders at full resolution, whatever the
        // greyed-out slider shows.
        var scale = GraphicsSettings.IsNative(upscaler) ? 1f : (float)_renderScale.Value;
        // The arguments follow the order of the Values constructor: upscaler, scale, shadows, the
        // six toggles, clouds, vegetation, draw distance.
        return new GraphicsSettings.Values(upscaler, scale,
            GraphicsSettings.Levels[_shadows.Selected], _sdfgi.ButtonPressed,
            _ssil.ButtonPressed, _ssao.ButtonPressed, _ssr.ButtonPressed,
            _glow.ButtonPressed, _shafts.ButtonPressed,
            GraphicsSettings.Levels[_clouds.Selected],
            GraphicsSettings.VegetationLevels[_vegetation.Selected],
            GraphicsSettings.DrawDistances[_drawDistance.Selected]);
    }

    private void FillGraphics(GraphicsSettings.Values v)
    {
        // Setting a slider value or a checkbox emits its change signal, so the flag keeps
        // MarkCustom out until the whole preset is written.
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
        _shafts.ButtonPressed = v.LightShafts;
        _fillingPreset = false;
        // Run after the upscaler is set so the slider matches it.
        UpdateRenderScaleEnabled();
    }

    // Any hand-change moves the picker to the preset the values now match,
    // or to Custom.
    private void MarkCustom()
    {
        // _shafts is the last widget built, so this also waits until ReadGraphics can read every
        // widget.
        if (_fillingPreset || _preset == null || _shafts == null) return;
        // Values equal to a preset select that preset; any other mix makes PresetFor name no
        // preset, and PresetIndex then picks the entry after them.
        _preset.Selected = PresetIndex(GraphicsSettings.PresetFor(ReadGraphics()));
    }

    private void UpdateRenderScaleEnabled()
    {
        if (_renderScale == null || _upscaler == null) return;
        // The render scale can only be edited while an upscaler is on.
        _renderScale.Editable = !GraphicsSettings.IsNative(
            GraphicsSettings.Upscalers[_upscaler.Selected]);
        _renderScale.Modulate = _renderScale.Editable
            ? Colors.White : new Color(1f, 1f, 1f, 0.4f);
    }

    private VBoxContainer BuildAudioPanel()
    {
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 8);
        // Each volume runs from 0 to 1 and reads as a percentage.
        _masterVol = SliderRow(col, "Master Volume", 0f, 1f, 0.01f, GameSettings.MasterVolume, Percent);
        _musicVol = SliderRow(col, "Music & Atmosphere", 0f, 1f, 0.01f, GameSettings.MusicVolume, Percent);
        _sfxVol = SliderRow(col, "Sound Effects (SFX)", 0f, 1f, 0.01f, GameSettings.SfxVolume, Percent);
        _ambientVol = SliderRow(col, "Ambient & Wind", 0f, 1f, 0.01f, GameSettings.AmbientVolume, Percent);
        return col;
    }

    private VBoxContainer BuildGameplayPanel()
    {
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 8);

        Section(col, "IDENTITY");
        _playerName = UiKit.Field("Survivor Name", GameSettings.PlayerName, 24);
        // Every edit is filtered; when the filter changes the text, it is written back and the
        // caret kept within the new length, so a caret at 10 in text filtered to 8 characters
        // moves to 8.
        _playerName.TextChanged += text =>
        {
            var accepted = CharacterProfile.FilterNameInput(text);
            if (accepted == text) return;
            var caret = Math.Min(_playerName.CaretColumn, accepted.Length);
            _playerName.Text = accepted;
            _playerName.CaretColumn = caret;
        };
        col.AddChild(UiKit.GlassRow("Survivor Name", _playerName));

        Section(col, "HOSTING A GAME");
        // The default port is the placeholder and the saved port is the text.
        _hostPort = UiKit.Field(NetProtocol.DefaultPort.ToString(), GameSettings.HostPort.ToString(), 5);
        col.AddChild(UiKit.GlassRow("Default Host Port", _hostPort));
        // Whole steps from 1 to 8, shown as an integer.
        _maxPlayers = SliderRow(col, "Max Players Cap", 1f, 8f, 1f, GameSettings.MaxPlayers,
            v => $"{(int)v}");

        Section(col, "UPDATES");
        _checkForUpdates = UiKit.Check("Periodically check for updates", GameSettings.CheckForUpdates);
        col.AddChild(UiKit.GlassRow("Update Checking", _checkForUpdates));

        return col;
    }

    private void RestoreDefaults()
    {
        // Windowed is selected first so the rebuilt list reflects the room a window has.
        _windowMode.Selected = Array.IndexOf(GameSettings.WindowModes, "windowed");
        UpdateResolutionState();
        // 1920 x 1080 is picked when listed and not the borderless entry, else the first entry
        // after it; marking the list touched makes Apply resize to it.
        var standard = Array.IndexOf(_resolutionSizes, new Vector2I(1920, 1080));
        var pick = standard >= 0 && standard != _borderlessEntry
            ? standard : Math.Min(_borderlessEntry + 1, _resolutionSizes.Length - 1);
        if (pick >= 0) { _resolution.Selected = pick; _resolutionTouched = true; }
        _vsync.ButtonPressed = true;
        _uiScale.Selected = 1;
        _interfaceSize.Value = 1.0;
        _hudSafeArea.ButtonPressed = false;
        _hudDensity.Selected = 0;
        _temperatureUnit.Selected = 0;
        _hudFx.Value = 1.0;
        _fov.Value = 85.0;
        _screenFx.Value = 1.0;
        // This also resets the working bindings and the followed pad's pending names.
        RestoreControlDefaults();
        // The preset is set before filling, and _fillingPreset keeps the fill from moving it
        // again.
        _preset.Selected = PresetIndex("high");
        FillGraphics(GraphicsSettings.PresetValues("high"));
        _antiAliasing.Selected = 0;
        _masterVol.Value = 0.8;
        _musicVol.Value = 0.75;
        _sfxVol.Value = 0.85;
        _ambientVol.Value = 0.8;
        _hostPort.Text = NetProtocol.DefaultPort.ToString();
        _maxPlayers.Value = NetProtocol.DefaultMaxPlayers;
        _checkForUpdates.ButtonPressed = false;
        // Rebuilt after the interface size has been reset.
        RefreshResolutionInfo();
    }

    private void Apply()
    {
        var window = GetWindow();
        GameSettings.SaveWindow(window);
        GameSettings.WindowMode = SelectedMode;
        // The window is resized only outside full screen, after a pick, and with an index inside
        // the list.
        if (SelectedMode != "fullscreen" && _resolutionTouched
            && _resolution.Selected >= 0 && _resolution.Selected < _resolutionSizes.Length)
        {
            // Only a size picked on the list is applied; full screen keeps
            // the desktop's own.
            var size = _resolutionSizes[_resolution.Selected];
            GameSettings.SetWindowSize(window, size.X, size.Y);
        }
        GameSettings.Vsync = _vsync.ButtonPressed;
        // Stores the lowercased label, which matches how the display panel reads it back.
        GameSettings.UiScale = _uiScale.GetItemText(_uiScale.Selected).ToLowerInvariant();
        GameSettings.InterfaceSize = (float)_interfaceSize.Value;
        GameSettings.HudSafeArea = _hudSafeArea.ButtonPressed;
        // Clamped so a picker with nothing selected still stores a valid entry.
        GameSettings.HudDensity = GameSettings.HudDensities[Math.Clamp(_hudDensity.Selected, 0, GameSettings.HudDensities.Length - 1)];
        GameSettings.TemperatureUnit = GameSettings.TemperatureUnits[Math.Clamp(_temperatureUnit.Selected, 0, GameSettings.TemperatureUnits.Length - 1)];
        GameSettings.HudProjection = (float)_hudFx.Value;
        GameSettings.Fov = (float)_fov.Value;
        GameSettings.ScreenEffects = (float)_screenFx.Value;
        // Controls are applied and saved by ApplyControls, separate from GameSettings.Save.
        ApplyControls();
        var graphics = ReadGraphics();
        // The preset name comes from the values, so a hand-tuned mix that equals a preset is
        // stored under that preset.
        GraphicsSettings.Store(GraphicsSettings.PresetFor(graphics), graphics);
        GameSettings.AntiAliasing = GraphicsSettings.AntiAliasModes[
            Math.Clamp(_antiAliasing.Selected, 0, GraphicsSettings.AntiAliasModes.Length - 1)];
        GameSettings.MasterVolume = (float)_masterVol.Value;
        GameSettings.MusicVolume = (float)_musicVol.Value;
        GameSettings.SfxVolume = (float)_sfxVol.Value;
        GameSettings.AmbientVolume = (float)_ambientVol.Value;
        GameSettings.PlayerName = _playerName.Text;
        // Text that does not parse or is out of range, such as "abc" or "70000", leaves the saved
        // port as it was.
        if (int.TryParse(_hostPort.Text, out var port) && port is > 0 and <= 65535)
            GameSettings.HostPort = port;
        GameSettings.MaxPlayers = (int)_maxPlayers.Value;
        GameSettings.CheckForUpdates = _checkForUpdates.ButtonPressed;
        GameSettings.UpdateConsentAsked = true;
        // Saved before being applied, then the screen closes.
        GameSettings.Save();
        GameSettings.Apply();
        OnClose();
    }
}
