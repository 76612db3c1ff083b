namespace Zalteno.Core.Debug.Tests;

using Godot;
using static SelfTest;
using Zalteno.Core.App;
using Zalteno.Core.Client.Menus;

/// <summary>
/// The settings screen, and the controls it advertises.
///
/// The controls tab is no longer free text: it is read out of the input
/// map at the moment it opens. These tests are the guard on that claim -
/// they name every action and key the tab shows, so renaming one in the
/// project map fails here if the tab was not following it.
/// </summary>
public static class SettingsTests
{
    public static void Register(Suite suite)
    {
        suite.Test("interface scale follows the window height, width when narrow, and the player's size on top", InterfaceScaleFollowsWindow);
        suite.Test("window mode reads the old fullscreen flag and keeps borderless apart from full screen", WindowModeSemantics);
        suite.Test("settings screen builds all five tabs, and full screen switches the resolution list off", ScreenBuildsAndFullscreenDisablesResolution);
        suite.Test("every key the controls tab lists is bound in the input map", ListedKeysAreBound);
        suite.Test("draw distance levels reach further each step, an unknown one is unlimited, and presets name real ones", DrawDistanceLevels);
    }

    /// <summary>
    /// How far the world draws is a setting: Low through Ultra in range,
    /// and Long as it always was. The level has to be a real one - an
    /// unknown level must read as the unlimited Long, not as a black screen
    /// - and each level has to reach further than the one before it, or the
    /// slider lies about what it does.
    /// </summary>
    static void DrawDistanceLevels()
    {
        // Starting at zero means the first level only has to reach somewhere, and each later one
        // must beat the one before it.
        float last = 0f;
        foreach (string level in GraphicsSettings.DrawDistances)
        {
            float metres = GraphicsSettings.DrawDistanceMetres(level);
            Assert.True(metres > last, $"{level} reaches further than the level before it");
            last = metres;
        }
        // Only the last level in the list has to be unlimited. The loop has already proved that
        // every earlier level is finite and rising.
        Assert.True(float.IsPositiveInfinity(last), "the last level is unlimited");
        Assert.True(float.IsPositiveInfinity(GraphicsSettings.DrawDistanceMetres("nonsense")),
            "an unknown level is unlimited, not a black screen");

        // A preset that named a level the slider does not offer would be
        // unreachable, and therefore never be thought of as the preset.
        foreach (string preset in GraphicsSettings.Presets)
        {
            var values = GraphicsSettings.PresetValues(preset);
            Assert.True(System.Array.IndexOf(GraphicsSettings.DrawDistances, values.DrawDistance) >= 0,
                $"{preset} names a real draw distance");
        }

        // And a value that is not a preset must still say what it is.
        var high = GraphicsSettings.PresetValues("high");
        // This copies the preset and then changes one field. The test therefore assumes the preset
        // values are a value type, so that "high" itself is left untouched.
        var drawn = high;
        drawn.DrawDistance = "minimal";
        Assert.Equal("custom", GraphicsSettings.PresetFor(drawn),
            "a changed draw distance is no longer the preset");

        // The stored setting is put back in the finally block, so a failed assertion cannot leave
        // the player's own draw distance changed.
        string stored = GameSettings.DrawDistance;
        try
        {
            GameSettings.DrawDistance = "short";
            Assert.Equal("short", GameSettings.DrawDistance, "a level is kept");
            GameSettings.DrawDistance = "nonsense";
            Assert.Equal("long", GameSettings.DrawDistance, "an unknown level reads as the unlimited one");
        }
        finally { GameSettings.DrawDistance = stored; }
    }

    /// <summary>
    /// What it comes down to: the interface is read at 1080p, doubled at 4K,
    /// larger where the window is, never bigger than it can possibly be, and
    /// a minimised window changes nothing.
    /// </summary>
    static void InterfaceScaleFollowsWindow()
    {
        Assert.Near(1f, UiScaling.FactorFor(new Vector2I(1920, 1080), 1f), 0.0001f, "1080p at 100%");
        // Worked example: 1440 / 1080 is about 1.3333. The factor comes from the height when the
        // window is in landscape.
        Assert.Near(1.3333f, UiScaling.FactorFor(new Vector2I(2560, 1440), 1f), 0.001f, "1440p at 100%");
        Assert.Near(2f, UiScaling.FactorFor(new Vector2I(3840, 2160), 1f), 0.0001f, "4K at 100%");
        // 720 / 1080 is about 0.667, which lies under the floor, so the result is clamped up to
        // 0.75.
        Assert.Near(0.75f, UiScaling.FactorFor(new Vector2I(1280, 720), 1f), 0.0001f, "720p never drops below the 0.75 floor");
        // 1440 / 1080 × 0.75 = 1.0. A 3440-wide window is not narrow, so its width is ignored.
        Assert.Near(1f, UiScaling.FactorFor(new Vector2I(3440, 1440), 0.75f), 0.001f, "an ultrawide follows its height, and the player's 75% on top");
        Assert.Near(1.5f, UiScaling.FactorFor(new Vector2I(1920, 1080), 1.5f), 0.0001f, "interface size multiplies");
        // A portrait window is limited by its width. 900 / 1920 is about 0.47, which is then
        // lifted to the 0.75 floor.
        Assert.Near(0.75f, UiScaling.FactorFor(new Vector2I(900, 1600), 1f), 0.0001f, "a narrow window is limited by its width, down to the floor");
        // A zero size must not divide down to nothing. It gives back a neutral 1.
        Assert.Near(1f, UiScaling.FactorFor(Vector2I.Zero, 1f), 0.0001f, "a minimised window changes nothing");
        // 4320 / 1080 × 1.5 = 6 would go past the top of the range, so this only checks that the
        // result stays within 0.5 to 3.
        Assert.InRange(UiScaling.FactorFor(new Vector2I(7680, 4320), 1.5f), 0.5f, 3f, "the scale is clamped");
    }

    /// <summary>
    /// The window has three shapes and they are not interchangeable:
    /// full screen hands the monitor the game's current picture, borderless
    /// fills the screen without leaving it. Setting or clearing Fullscreen
    /// must not silently turn one of the others on.
    /// </summary>
    static void WindowModeSemantics()
    {
        // The window mode is restored in the finally block so that the test leaves the player's
        // real setting as it found it.
        string stored = GameSettings.WindowMode;
        try
        {
            GameSettings.WindowMode = "borderless";
            Assert.Equal("borderless", GameSettings.WindowMode, "borderless is kept");
            // The test starts from borderless on purpose. Fullscreen has to read false here, and
            // clearing it next must leave the mode unchanged.
            Assert.False(GameSettings.Fullscreen, "borderless is not full screen");

            // Clearing the flag must not clear borderless along the way.
            GameSettings.Fullscreen = false;
            Assert.Equal("borderless", GameSettings.WindowMode, "clearing full screen leaves borderless as it is");

            GameSettings.Fullscreen = true;
            Assert.Equal("fullscreen", GameSettings.WindowMode, "setting full screen");
            Assert.True(GameSettings.Fullscreen, "reads back as full screen");

            // Only this clear, made while the mode really is full screen, moves the window to
            // windowed.
            GameSettings.Fullscreen = false;
            Assert.Equal("windowed", GameSettings.WindowMode, "leaving full screen lands in a window");

            GameSettings.WindowMode = "nonsense";
            Assert.Equal("windowed", GameSettings.WindowMode, "an unknown mode is a window");
        }
        finally { GameSettings.WindowMode = stored; }
    }

    /// <summary>
    /// This reads a private field of the screen by name. Renaming the field makes the
    /// null-forgiving operator throw, rather than the test quietly passing.
    /// </summary>
    static T Field<T>(SettingsScreen screen, string name) where T : class
        => (T)typeof(SettingsScreen).GetField(name,
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(screen)!;

    /// <summary>
    /// The window tab is what gave the player control of the window, so the
    /// screen must build all three modes - and switching to full screen must
    /// switch the resolution list off, since the desktop's own resolution is
    /// the one it uses.
    /// </summary>
    static void ScreenBuildsAndFullscreenDisablesResolution()
    {
        Node? host = Host;
        // When there is no host or window, for example when running headless, the test returns
        // early and counts as passed.
        if (host is null || host.GetWindow() is null) return;

        // OnClose is given an empty handler, so anything the screen does on closing has something
        // to call during the test.
        var screen = new SettingsScreen { OnClose = () => { } };
        host.AddChild(screen);
        try
        {
            var panels = (Control[])typeof(SettingsScreen).GetField("_tabPanels",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(screen)!;
            Assert.Equal(5, panels.Length, "five tabs");
            foreach (Control panel in panels) Assert.True(panel is not null, "every tab is built");

            var mode = Field<OptionButton>(screen, "_windowMode");
            var resolution = Field<OptionButton>(screen, "_resolution");
            Assert.Equal(3, mode.ItemCount, "fullscreen, borderless and windowed");
            Assert.True(resolution.ItemCount > 0, "the resolution list is never empty");

            // Setting Selected alone does not emit ItemSelected, so the signal is raised by hand
            // to run the screen's handler. Index 0 is full screen and index 2 is windowed.
            mode.Selected = 0;
            mode.EmitSignal(OptionButton.SignalName.ItemSelected, 0);
            Assert.True(resolution.Disabled, "full screen uses the desktop's own resolution, so the list is off");

            mode.Selected = 2;
            mode.EmitSignal(OptionButton.SignalName.ItemSelected, 2);
            Assert.False(resolution.Disabled, "a window can be sized");
        }
        finally { screen.QueueFree(); }
    }

    static bool Bound(string action, Key key)
    {
        foreach (InputEvent ev in InputMap.ActionGetEvents(action))
        {
            if (ev is not InputEventKey k) continue;
            // Either the physical or the logical keycode counts. The project map may bind an
            // action by either one.
            if (k.PhysicalKeycode == key || k.Keycode == key) return true;
        }
        return false;
    }

    static bool BoundMouse(string action, MouseButton button)
    {
        foreach (InputEvent ev in InputMap.ActionGetEvents(action))
            if (ev is InputEventMouseButton m && m.ButtonIndex == button) return true;
        return false;
    }

    /// <summary>
    /// The table of actions and keys is written out here so that a remapped
    /// action fails a test instead of quietly advertising a key that no
    /// longer does anything.
    /// </summary>
    static void ListedKeysAreBound()
    {
        (string Action, Key Key)[] placements =
        {
            ("move_forward", Key.W), ("move_back", Key.S),
            ("move_left", Key.A), ("move_right", Key.D),
            ("sprint", Key.Shift), ("walk", Key.Alt),
            ("jump", Key.Space), ("crouch", Key.Ctrl),
            ("lean_left", Key.Q), ("lean_right", Key.E),
            ("reload", Key.R), ("fire_mode", Key.B),
            ("interact", Key.F),
            ("flashlight", Key.Y), ("inventory", Key.Tab),
            ("inventory", Key.I), ("crafting", Key.C), ("journal", Key.J),
            ("world_map", Key.M),
            ("drop_item", Key.G), ("toggle_mouse_capture", Key.Escape),
            ("toggle_first_person", Key.V),
            ("vehicle_engine", Key.X), ("vehicle_lights", Key.L),
            ("vehicle_flir", Key.T), ("vehicle_flight_mode", Key.H),
            ("hotbar_1", Key.Key1), ("hotbar_5", Key.Key5), ("hotbar_0", Key.Key0),
        };
        foreach (var (action, key) in placements)
        {
            Assert.True(InputMap.HasAction(action), $"{action} exists");
            Assert.True(Bound(action, key), $"{action} is bound to {key}");
        }

        // The mouse row of the controls tab.
        Assert.True(BoundMouse("attack", MouseButton.Left), "attack is the left mouse button");
        Assert.True(BoundMouse("aim", MouseButton.Right), "aim is the right mouse button");
        // Shove only has to be on the middle button when the action exists. A map without shove
        // passes.
        Assert.True(BoundMouse("shove", MouseButton.Middle) || !InputMap.HasAction("shove"),
            "shove is the middle mouse button (the player adds it itself when the map lacks it)");
    }
}
