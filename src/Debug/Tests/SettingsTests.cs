using System;
using System.Reflection;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Client.Menus;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.Debug.Tests;

using Assert = SelfTest.Assert;

// Settings alignment: the UI size that follows the window, and the Video
// settings tab.
public static class SettingsTests
{
    /// <summary>
    /// Each entry pairs the label shown in the self-test report with the method it runs. Tests that
    /// change a GameSettings value put it back in a finally block, because later tests read the
    /// same setting.
    /// </summary>
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("interface scale follows the window height, width when narrow, and the player's size on top", InterfaceScaleFollowsWindow);
        suite.Test("window mode reads the old fullscreen flag and keeps borderless apart from full screen", WindowModeSemantics);
        suite.Test("settings screen builds all five tabs, and full screen switches the resolution list off", ScreenBuildsAndFullscreenDisablesResolution);
        suite.Test("a framed window's game view must fit frame and all above the taskbar; borderless and full screen take the whole screen", WindowRoomPerMode);
        suite.Test("every key the controls tab lists is bound in the input map", ListedKeysAreBound);
        suite.Test("draw distance levels reach further each step, an unknown one is unlimited, and presets name real ones", DrawDistanceLevels);
        suite.Test("SDFGI: High uses coarser cells and one cascade fewer than Ultra, with the same reach", SdfgiCascadesPerPreset);
        suite.Test("soft shadow filter gets finer each preset, High is SoftHigh and Ultra SoftUltra, and the sun shadow turns every frame", ShadowSmoothness);
        suite.Test("foliage shadow ranges grow with shadow quality and keep bush shadows inside canopy range", FoliageShadowRanges);
        suite.Test("only Low upscales, at no less than 67 %, and anti-aliasing is its own choice that reads unknown as Smooth", PresetLadder);
        suite.Test("quiesce runtime and static resource release leaves caches clean", QuiesceRuntimeReleasesStaticCaches);

        // Godot may still hold a modifier the OS has let go of.
        suite.Test("a modifier Godot holds but the OS has released is let go, with its actions", StuckModifierIsReleased);
    }

    /// <summary>
    /// Low is the only preset allowed a non-native upscaler. Anti-aliasing sits outside the
    /// presets, so changing it never turns a preset into Custom.
    /// </summary>
    static void PresetLadder()
    {
        // Every preset above Low renders at native resolution.
        foreach (string name in new[] { "medium", "high", "ultra" })
        {
            Assert.True(GraphicsSettings.IsNative(GraphicsSettings.PresetValues(name).Upscaler),
                name + " renders at native resolution: a lower render scale is the loss players see most");
        }

        GraphicsSettings.Values low = GraphicsSettings.PresetValues("low");
        Assert.False(GraphicsSettings.IsNative(low.Upscaler), "Low is the preset that upscales");
        // The bound sits just under 0.67 so that a stored 0.67f passes despite float rounding. A
        // two-thirds scale (0.6667) fails it.
        Assert.True(low.RenderScale >= 0.669f,
            "Low upscales from 67 %: below it the frame is CPU work and 50 % bought nothing");

        // The setting is restored in finally, so a failed assert does not leave "smaa" or "fsr2"
        // in place for the tests that follow.
        string before = GameSettings.AntiAliasing;
        try
        {
            GameSettings.AntiAliasing = "smaa";
            Assert.Equal("smaa", GameSettings.AntiAliasing, "Sharp is kept");
            Assert.Equal("low", GraphicsSettings.PresetFor(GraphicsSettings.PresetValues("low")),
                "and the preset still matches: anti-aliasing is not part of one");

            GameSettings.AntiAliasing = "fsr2";
            Assert.Equal("taa", GameSettings.AntiAliasing, "an unknown value reads as Smooth");
        }
        finally
        {
            GameSettings.AntiAliasing = before;
        }
    }

    /// <summary>
    /// The lambda given to Reconcile reports which keys the OS still holds. Alt is reported and
    /// Shift is not, so only Shift should get a key-up.
    /// </summary>
    static void StuckModifierIsReleased()
    {
        // Synthetic key-ups here release the key for the rest of the test
        // run, which is where they belong.
        static void Send(Key key, bool pressed)
        {
            // Keycode, physical keycode and label all carry the key. The checks below read both
            // IsKeyPressed and IsPhysicalKeyPressed, and an action may match either code.
            Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, KeyLabel = key, Pressed = pressed });
            // Flushing applies the parsed event at once, so the pressed state can be read in this
            // same call rather than on a later frame.
            Input.FlushBufferedEvents();
        }

        Send(Key.Shift, true);
        Send(Key.Alt, true);
        Assert.True(Input.IsKeyPressed(Key.Shift) && Input.IsKeyPressed(Key.Alt), "both modifiers read as held");
        // Shift also sprints: its action reports down while it reads down.
        if (InputMap.HasAction("sprint"))
        {
            Assert.True(Input.IsActionPressed("sprint"), "Shift holds sprint");
        }

        // Holding Alt is a deliberate press the reconcile must not eat.
        int released = ModifierKeyGuard.Reconcile(key => key == Key.Alt);
        // The key-ups that Reconcile sends are parsed events too, and they need the same flush
        // before Shift reads as up.
        Input.FlushBufferedEvents();

        Assert.Equal(1, released, "only the missed key-up is sent");
        Assert.False(Input.IsKeyPressed(Key.Shift) || Input.IsPhysicalKeyPressed(Key.Shift), "Shift is up");
        Assert.True(Input.IsKeyPressed(Key.Alt), "Alt, really held, stays down");
        if (InputMap.HasAction("sprint"))
        {
            Assert.False(Input.IsActionPressed("sprint"), "sprint lets go with Shift");
        }

        ModifierKeyGuard.ReleaseAll();
        Input.FlushBufferedEvents();
        Assert.False(Input.IsKeyPressed(Key.Alt), "Alt is up after a focus change");
        // ReleaseAll has already let every modifier go, so even a test that reports no key as held
        // finds nothing left to send.
        Assert.Equal(0, ModifierKeyGuard.Reconcile(_ => false), "nothing left to release");
    }

    static void ShadowSmoothness()
    {
        // The ladder never drops a notch as the preset rises.
        int previous = -1;
        foreach (string name in GraphicsSettings.Presets)
        {
            // The cast relies on Godot's ShadowQuality order, with Hard first and SoftUltra last,
            // and on Presets listing Low to Ultra. Previous starts at -1, so the first preset
            // passes whatever its level.
            int level = (int)GraphicsSettings.SoftFilter(name);
            Assert.True(level >= previous, name + ": the filter is not coarser than the preset below");
            previous = level;
        }

        Assert.Equal(RenderingServer.ShadowQuality.SoftHigh, GraphicsSettings.SoftFilter("high"), "High uses SoftHigh");
        Assert.Equal(RenderingServer.ShadowQuality.SoftUltra, GraphicsSettings.SoftFilter("ultra"), "Ultra uses SoftUltra");

        // Every Soft level dithers its kernel, and only TAA averages that
        // out. Sharp has no TAA, so its shadows are Hard on every preset;
        // Smooth keeps its Soft level.
        foreach (string name in GraphicsSettings.Presets)
        {
            Assert.Equal(RenderingServer.ShadowQuality.Hard, GraphicsSettings.ShadowFilter(name, hard: true),
                name + " on Sharp uses the Hard filter: every Soft level dithers its kernel, a hatch on screen with no TAA to average it");
            Assert.Equal(GraphicsSettings.SoftFilter(name), GraphicsSettings.ShadowFilter(name, hard: false),
                name + " on Smooth keeps its Soft level");
        }

        // And the rule itself: Smooth keeps Soft shadows, on foot and in a
        // ride; Sharp is Hard everywhere, because it runs no TAA to average
        // the dither.
        Assert.False(GraphicsSettings.HardShadowsWanted(taaChosen: true), "Smooth (TAA) keeps Soft shadows, on foot and in a ride");
        Assert.True(GraphicsSettings.HardShadowsWanted(taaChosen: false), "Sharp (SMAA) has nothing to average Soft noise, so it is Hard");

        // UpdateTemporalAa runs every frame and must leave the chosen
        // anti-aliasing as it is.
        SubViewport viewport = SelfTest.AutoFree(new SubViewport());
        bool wanted = GraphicsSettings.TaaActive;
        // 120 frames of 0.016 s come to 1.92 s, the "two seconds" the assert names.
        for (int frame = 0; frame < 120; frame++)
        {
            GraphicsSettings.UpdateTemporalAa(viewport, 0.016);
        }
        // Two seconds of frames.
        Assert.Equal(wanted, GraphicsSettings.TaaActive, "two seconds of frames leave the anti-aliasing as chosen");
        Assert.Equal(wanted, viewport.UseTaa, "and the viewport draws with it");

        // The sun is slower than the shadow map: a step per texel is
        // imperceptible and keeps the coarse grid steady between steps.
        CelestialController celestials = SelfTest.AutoFree(new CelestialController());
        Assert.Near(0f, celestials.ShadowStepMetres, 1e-6f, "a bare controller follows the sun every frame until a preset says otherwise");

        Assert.True(GraphicsSettings.ShadowStepFor("low") > 0f,
            "Low shadows move in steps, so the coarse texel grid holds still between them");
        Assert.True(GraphicsSettings.ShadowStepFor("medium") > 0f,
            "Medium shares Low's 2048 atlas and steps too");
        Assert.Near(0f, GraphicsSettings.ShadowStepFor("high"), 1e-6f, "High follows the sun every frame");
        Assert.Near(0f, GraphicsSettings.ShadowStepFor("ultra"), 1e-6f, "Ultra follows the sun every frame");
    }

    static void FoliageShadowRanges()
    {
        Assert.Near(0f, GraphicsSettings.LeafShadowRangeFor("low"), 1e-6f, "Low disables leaf canopy shadows");
        Assert.Near(0f, GraphicsSettings.BushShadowRangeFor("low"), 1e-6f, "Low disables bush and deadwood shadows");

        // Both start at -1, so Low's zero ranges pass the first "does not shrink" check.
        float previousLeaf = -1f;
        float previousBush = -1f;
        foreach (string name in GraphicsSettings.Presets)
        {
            float leafRange = GraphicsSettings.LeafShadowRangeFor(name);
            float bushRange = GraphicsSettings.BushShadowRangeFor(name);
            Assert.True(leafRange >= previousLeaf, name + ": leaf shadow range does not shrink");
            Assert.True(bushRange >= previousBush, name + ": bush shadow range does not shrink");
            Assert.True(bushRange <= leafRange, name + ": bush shadow range stays within canopy shadow range");
            previousLeaf = leafRange;
            previousBush = bushRange;
        }

        Assert.True(
            GraphicsSettings.LeafShadowRangeFor("ultra") > GraphicsSettings.LeafShadowRangeFor("high"),
            "Ultra canopy shadow range exceeds High");
        Assert.True(
            GraphicsSettings.BushShadowRangeFor("ultra") > GraphicsSettings.BushShadowRangeFor("high"),
            "Ultra bush shadow range exceeds High");
    }

    static void SdfgiCascadesPerPreset()
    {
        (float normalHigh, int cascadesHigh) = GraphicsSettings.SdfgiCascades("high");
        (float normalUltra, int cascadesUltra) = GraphicsSettings.SdfgiCascades("ultra");

        // High's cells are coarser and it has one cascade fewer, so it
        // costs less — and both reach the same distance.
        Assert.True(normalHigh > normalUltra, "High's cells are coarser");
        Assert.True(cascadesHigh < cascadesUltra, "High has fewer cascades");
        // Reach is cell size × 2^cascades, so doubling the cell size lets one cascade go at equal
        // reach. For example, 0.2 × 2^4 = 3.2 matches 0.1 × 2^5 = 3.2.
        Assert.Near(
            normalHigh * MathF.Pow(2f, cascadesHigh),
            normalUltra * MathF.Pow(2f, cascadesUltra),
            1e-3f,
            "both reach the same distance");

        // "nonsense" must give exactly High's pair, so the default cannot drift away from High.
        Assert.Equal(
            GraphicsSettings.SdfgiCascades("high"),
            GraphicsSettings.SdfgiCascades("nonsense"),
            "an unknown preset gets the default");
    }

    static void DrawDistanceLevels()
    {
        // Each step reaches further than the one before it.
        float previous = 0f;
        foreach (string level in GraphicsSettings.DrawDistances)
        {
            float d = GraphicsSettings.DrawDistanceMetres(level);
            Assert.True(d > previous, level + " reaches further than the level before it");
            previous = d;
        }

        // Each level must exceed the one before, and infinity never exceeds infinity. So only the
        // last level can be unlimited.
        Assert.True(float.IsPositiveInfinity(previous), "the last level is unlimited");
        Assert.True(
            float.IsPositiveInfinity(GraphicsSettings.DrawDistanceMetres("nonsense")),
            "an unknown level is unlimited, not a black screen");

        // A preset that names a level the list lacks would read as a
        // changed setting and show the whole thing as Custom.
        foreach (string name in GraphicsSettings.Presets)
        {
            Assert.True(Array.IndexOf(GraphicsSettings.DrawDistances, GraphicsSettings.PresetValues(name).DrawDistance) >= 0,
                name + " names a real draw distance");
        }

        GraphicsSettings.Values values = GraphicsSettings.PresetValues("high");
        // The with expression builds a new value with only DrawDistance changed, and that single
        // change is enough to make it read as Custom.
        Assert.Equal("custom", GraphicsSettings.PresetFor(values with { DrawDistance = "minimal" }),
            "a changed draw distance is no longer the preset");

        string before = GameSettings.DrawDistance;
        try
        {
            GameSettings.DrawDistance = "short";
            Assert.Equal("short", GameSettings.DrawDistance, "a level is kept");

            GameSettings.DrawDistance = "nonsense";
            // "long" is the unlimited level, so an unknown stored value falls back to no distance
            // limit rather than to a nearby level.
            Assert.Equal("long", GameSettings.DrawDistance, "an unknown level reads as the unlimited one");
        }
        finally
        {
            GameSettings.DrawDistance = before;
        }
    }

    /// <summary>
    /// The factor is window height over 1080, times the player's interface size, raised to a 0.75
    /// floor and kept within 0.5–3. For example, 1440 / 1080 = 1.333 and 2160 / 1080 = 2. 720 /
    /// 1080 = 0.667 is lifted to 0.75. 8K at 150 % would be 4 × 1.5 = 6 before the clamp.
    /// </summary>
    static void InterfaceScaleFollowsWindow()
    {
        // Height decides it: the UI keeps its size as the window widens,
        // which ultrawide monitors need and one fixed size did not give.
        Assert.Near(1f, UiScaling.FactorFor(new Vector2I(1920, 1080), 1f), 1e-4f, "1080p at 100%");
        // On the ultrawide below, 1440 / 1080 × 0.75 = 1.0, so the player's setting scales the
        // height-derived factor.
        Assert.Near(1.3333f, UiScaling.FactorFor(new Vector2I(2560, 1440), 1f), 1e-3f, "1440p at 100%");
        Assert.Near(2f, UiScaling.FactorFor(new Vector2I(3840, 2160), 1f), 1e-4f, "4K at 100%");

        // A low-resolution window never gets smaller than the floor, which
        // keeps its labels readable.
        Assert.Near(0.75f, UiScaling.FactorFor(new Vector2I(1280, 720), 1f), 1e-4f, "720p never drops below the 0.75 floor");

        // An ultrawide window: its height decides, and the player's own
        // 75 % applies on top.
        Assert.Near(1f, UiScaling.FactorFor(new Vector2I(3440, 1440), 0.75f), 1e-3f, "an ultrawide follows its height, and the player's 75% on top");
        // 1080p gives a base of 1, so the factor is the player's 1.5 unchanged.
        Assert.Near(1.5f, UiScaling.FactorFor(new Vector2I(1920, 1080), 1.5f), 1e-4f, "interface size multiplies");

        // A portrait window is narrower than it is tall, so the width limit
        // decides and its floor holds too.
        Assert.Near(0.75f, UiScaling.FactorFor(new Vector2I(900, 1600), 1f), 1e-4f, "a narrow window is limited by its width, down to the floor");

        // No usable screen size yet.
        Assert.Near(1f, UiScaling.FactorFor(Vector2I.Zero, 1f), 1e-4f, "a minimised window changes nothing");

        // And it cannot run away.
        Assert.InRange(UiScaling.FactorFor(new Vector2I(7680, 4320), 1.5f), 0.5f, 3f, "the scale is clamped");
    }

    static void WindowModeSemantics()
    {
        string before = GameSettings.WindowMode;
        try
        {
            GameSettings.WindowMode = "borderless";
            Assert.Equal("borderless", GameSettings.WindowMode, "borderless is kept");
            Assert.False(GameSettings.Fullscreen, "borderless is not full screen");

            // Order matters here. Clearing Fullscreen only changes a mode that is full screen, so
            // borderless survives this write, but the same write below lands in windowed.
            GameSettings.Fullscreen = false;
            Assert.Equal("borderless", GameSettings.WindowMode, "clearing full screen leaves borderless as it is");

            GameSettings.Fullscreen = true;
            Assert.Equal("fullscreen", GameSettings.WindowMode, "setting full screen");
            Assert.True(GameSettings.Fullscreen, "reads back as full screen");

            GameSettings.Fullscreen = false;
            Assert.Equal("windowed", GameSettings.WindowMode, "leaving full screen lands in a window");

            GameSettings.WindowMode = "nonsense";
            Assert.Equal("windowed", GameSettings.WindowMode, "an unknown mode is a window");
        }
        finally
        {
            GameSettings.WindowMode = before;
        }
    }

    /// <summary>
    /// GetField returns null for a renamed private field, so a rename in SettingsScreen fails here
    /// as a NullReferenceException rather than as an assert. A changed field type fails the cast.
    /// </summary>
    static T Field<T>(SettingsScreen screen, string name)
    {
        return (T)typeof(SettingsScreen)
            .GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)
            .GetValue(screen);
    }

    static void WindowRoomPerMode()
    {
        // What a framed window may occupy: the screen's work area, minus
        // the frame it carries.
        Vector2I screen = new(1920, 1080);
        // 1080 rows minus a 40 px taskbar leave 1040, so a framed window has less than 1080 rows
        // for its game view.
        Vector2I work = new(1920, 1040); // one 40 px taskbar
        Vector2I frame = WindowGeometry.DefaultFrame;
        Vector2I windowed = WindowGeometry.RoomFor("windowed", screen, work, frame);

        Assert.False(WindowGeometry.Fits(screen, windowed),
            "a framed 1920 x 1080 game view cannot fit on a 1920 x 1080 screen");
        Assert.True(WindowGeometry.Fits(new Vector2I(1600, 900), windowed), "1600 x 900 does");

        // Borderless and full screen both take the whole screen, taskbar
        // included.
        Assert.True(WindowGeometry.Fits(screen, WindowGeometry.RoomFor("borderless", screen, work, frame)),
            "borderless covers the taskbar too");
        Assert.True(WindowGeometry.Fits(screen, WindowGeometry.RoomFor("fullscreen", screen, work, frame)),
            "and full screen is the screen");

        // A zero size fails even though it is smaller than any room, so an unset resolution is
        // never accepted.
        Assert.False(WindowGeometry.Fits(Vector2I.Zero, windowed), "an empty size never fits");
    }

    static void ScreenBuildsAndFullscreenDisablesResolution()
    {
        // Needs a window, so run inside the scene tree like the other
        // settings tests.
        Node host = SelfTest.Host;
        // Without a window, as when run headless, the test returns early and passes with nothing
        // checked.
        if (host == null || host.GetWindow() == null)
        {
            return;
        }

        SettingsScreen screen = new() { OnClose = () => { } };
        host.AddChild(screen);
        try
        {
            Control[] tabs = Field<Control[]>(screen, "_tabPanels");
            Assert.Equal(5, tabs.Length, "five tabs");
            foreach (Control tab in tabs)
            {
                Assert.True(tab != null, "every tab is built");
            }

            OptionButton mode = Field<OptionButton>(screen, "_windowMode");
            OptionButton resolution = Field<OptionButton>(screen, "_resolution");
            // The steps below rely on this order: index 0 is full screen, 1 is borderless and 2 is
            // windowed.
            Assert.Equal(3, mode.ItemCount, "fullscreen, borderless and windowed");
            Assert.True(resolution.ItemCount > 0, "the resolution list is never empty");

            // Full screen uses the desktop's own resolution, so the list
            // does nothing there.
            mode.Selected = 0;
            // Setting Selected in code does not emit ItemSelected, so the signal is raised by hand
            // to run the screen's handler.
            mode.EmitSignal(OptionButton.SignalName.ItemSelected, 0);
            Assert.True(resolution.Disabled, "full screen uses the desktop's own resolution, so the list is off");

            mode.Selected = 2;
            mode.EmitSignal(OptionButton.SignalName.ItemSelected, 2);
            Assert.False(resolution.Disabled, "a window can be sized");

            // Every size the list offers fits a framed window on this
            // screen, except the screen's own, which switches to borderless.
            Vector2I[] sizes = Field<Vector2I[]>(screen, "_resolutionSizes");
            int borderless = Field<int>(screen, "_borderlessEntry");
            // CurrentScreen is clamped to 0 so that a negative value still names a screen for the
            // DisplayServer calls.
            int on = Math.Max(0, host.GetWindow().CurrentScreen);
            Vector2I window = WindowGeometry.RoomFor(
                "windowed",
                DisplayServer.ScreenGetSize(on),
                DisplayServer.ScreenGetUsableRect(on).Size,
                WindowGeometry.FrameSize(host.GetWindow()));

            for (int i = 0; i < sizes.Length; i++)
            {
                // The borderless entry is the screen's full size. It is exempt because choosing it
                // leaves windowed mode.
                Assert.True(i == borderless || WindowGeometry.Fits(sizes[i], window),
                    $"{sizes[i]} fits a framed window");
            }

            // A negative index means the list has no entry for the screen's own size, so there is
            // no switch to check.
            if (borderless >= 0)
            {
                resolution.Selected = borderless;
                resolution.EmitSignal(OptionButton.SignalName.ItemSelected, borderless);
                Assert.Equal(1, mode.Selected, "the screen's own size switches to Borderless");
            }
        }
        finally
        {
            // QueueFree frees the screen at the end of the frame, not at once, so it stays in the
            // tree until then.
            screen.QueueFree();
        }
    }

    static bool Bound(string action, Key key)
    {
        foreach (InputEvent ev in InputMap.ActionGetEvents(action))
        {
            // A binding may store a physical or a logical keycode, so either one counts as a
            // match.
            if (ev is InputEventKey k && (k.PhysicalKeycode == key || k.Keycode == key))
            {
                return true;
            }
        }

        return false;
    }

    static bool BoundMouse(string action, MouseButton button)
    {
        foreach (InputEvent ev in InputMap.ActionGetEvents(action))
        {
            if (ev is InputEventMouseButton m && m.ButtonIndex == button)
            {
                return true;
            }
        }

        return false;
    }

    static void ListedKeysAreBound()
    {
        // Of the hotbar slots, only 1, 5 and 0 are sampled.
        foreach ((string action, Key key) in new (string, Key)[]
        {
            ("move_forward", Key.W), ("move_back", Key.S), ("move_left", Key.A), ("move_right", Key.D),
            ("sprint", Key.Shift), ("walk", Key.Alt), ("jump", Key.Space), ("crouch", Key.Ctrl),
            ("lean_left", Key.Q), ("lean_right", Key.E), ("reload", Key.R), ("fire_mode", Key.B),
            ("interact", Key.F), ("flashlight", Key.Y),
            ("inventory", Key.Tab), ("inventory", Key.I), ("crafting", Key.C),
            ("journal", Key.J), ("world_map", Key.M), ("drop_item", Key.G),
            ("toggle_mouse_capture", Key.Escape), ("toggle_first_person", Key.V),
            ("vehicle_engine", Key.X), ("vehicle_lights", Key.L),
            ("vehicle_flir", Key.T),
            ("vehicle_flight_mode", Key.H), ("vehicle_drive_mode", Key.N), ("vehicle_diff_lock", Key.K),
            ("hotbar_1", Key.Key1), ("hotbar_5", Key.Key5), ("hotbar_0", Key.Key0),
        })
        {
            Assert.True(InputMap.HasAction(action), action + " exists");
            Assert.True(Bound(action, key), $"{action} is bound to {key}");
        }

        Assert.True(BoundMouse("attack", MouseButton.Left), "attack is the left mouse button");
        Assert.True(BoundMouse("aim", MouseButton.Right), "aim is the right mouse button");
        // Shove is the middle button; the player adds it when the loaded
        // input map lacks it.
        Assert.True(BoundMouse("shove", MouseButton.Middle) || !InputMap.HasAction("shove"),
            "shove is the middle mouse button (the player adds it itself when the map lacks it)");
    }

    // UiKit.FontConsole and HoloStyle.FontNumeric are static resource
    // caches. Quitting.QuiesceRuntime and ReleaseStaticResources release
    // them, and the next read loads them again.
    static void QuiesceRuntimeReleasesStaticCaches()
    {
        // Warm caches under normal timing.
        using (var it = Zalteno.Core.Items.ItemDatabase.All.GetEnumerator())
        {
            // An empty item database skips the icon warm-up. The map icon and both fonts are still
            // read.
            if (it.MoveNext())
            {
                _ = Zalteno.Core.Client.Inventory.ItemIcons.For(it.Current);
            }

            _ = Zalteno.Core.Client.Map.MapIcons.Get("wreck");
            _ = Zalteno.Core.Client.Widgets.UiKit.FontConsole;
            _ = Zalteno.Core.Client.Hud.HoloStyle.FontNumeric;

            // Both release calls run before the reads below, which must find the fonts loaded
            // again.
            Zalteno.Core.App.Quitting.ReleaseStaticResources();
            Zalteno.Core.App.Quitting.QuiesceRuntime();

            // Both caches load again on the next read.
            Assert.True(Zalteno.Core.Client.Widgets.UiKit.FontConsole != null,
                "UiKit.FontConsole reloads on next demand");
            Assert.True(Zalteno.Core.Client.Hud.HoloStyle.FontNumeric != null,
                "HoloStyle.FontNumeric reloads on next demand");

            // ReleaseStaticResources is idempotent in the live tree.
            Zalteno.Core.App.Quitting.ReleaseStaticResources();
        }
    }
}
