#if DEBUG
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.Client.Menus;

namespace Zalteno.Core.Debug.Tests;

/// <summary>Key bindings: how one is saved, and how they are checked against each other.</summary>
public static partial class InputBindingTests
{
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("a bind is saved as a short string and read back the same; junk is refused", BindRoundTrip);
        suite.Test("every rebindable action exists, the keyboard defaults are the project's and the pad layout has no clashes", DefaultLayout);
        suite.Test("only changed actions are saved, a load puts them back, and apply rewrites the input map", SaveLoadApply);
        suite.Test("pad names follow the controller family, and prompts switch between key and button with the device in use", PromptsFollowDevice);
        suite.Test("a pad's printed names are guessed from its maker's id (8BitDo Lite SE: Nintendo), and a choice per pad overrides and is saved", PadNamesPerController);
        suite.Test("a clash is reported only where both actions can be read at once", Conflicts);
        suite.Test("the controls tab captures a key, a modifier alone, a pad button and a clear, into its working copy only", ScreenCapture);
        suite.Test("the drawn pad has a place for every default pad bind, inside its body, and labels a stick as one action", DiagramCoversLayout);
        suite.Test("a double-tapped jump toggles fly mode in a debug build only", DoubleJumpFliesInDebugOnly);
        suite.Test("on another host only an operator may fly", FlyOnJoinedServerNeedsOperator);
    }

    /// <summary>A double-tapped jump takes off and lands again in a debug build; a release build does not fly.</summary>
    private static void DoubleJumpFliesInDebugOnly()
    {
        const PlayerController.MovementMedium Ground = PlayerController.MovementMedium.Ground;
        const PlayerController.MovementMedium Air = PlayerController.MovementMedium.Air;
        const PlayerController.MovementMedium Swim = PlayerController.MovementMedium.Water;
        const PlayerController.MovementMedium Fly = PlayerController.MovementMedium.Fly;

        // A debug build: the second jump takes off on the ground and in the air alike,
        // and a second jump while flying lands.
        SelfTest.Assert.Equal(Fly, PlayerController.AfterDoubleJump(Ground, grounded: true, flyAllowed: true), "debug: ground does not take off");
        SelfTest.Assert.Equal(Fly, PlayerController.AfterDoubleJump(Air, grounded: false, flyAllowed: true), "debug: mid-air does not take off");
        SelfTest.Assert.Equal(Ground, PlayerController.AfterDoubleJump(Fly, grounded: true, flyAllowed: true), "debug: flying on the ground does not land");
        SelfTest.Assert.Equal(Air, PlayerController.AfterDoubleJump(Fly, grounded: false, flyAllowed: true), "debug: flying aloft does not drop");

        // A release build has no fly mode: the second jump leaves the medium as it is,
        // and a flying body drops.
        SelfTest.Assert.Equal(Ground, PlayerController.AfterDoubleJump(Ground, grounded: true, flyAllowed: false), "release: ground takes off");
        SelfTest.Assert.Equal(Air, PlayerController.AfterDoubleJump(Air, grounded: false, flyAllowed: false), "release: mid-air takes off");
        SelfTest.Assert.Equal(Swim, PlayerController.AfterDoubleJump(Swim, grounded: false, flyAllowed: false), "release: swimming takes off");
        SelfTest.Assert.Equal(Air, PlayerController.AfterDoubleJump(Fly, grounded: false, flyAllowed: false), "release: a flying body is not let down");
    }

    /// <summary>On another host fly is an operator's power, whatever the build.</summary>
    private static void FlyOnJoinedServerNeedsOperator()
    {
        SelfTest.Assert.Equal(true, PlayerController.FlyPermitted(flyAllowed: true, joined: false, localOperator: true), "debug build cannot fly in its own world");
        SelfTest.Assert.Equal(false, PlayerController.FlyPermitted(flyAllowed: false, joined: false, localOperator: true), "release build flies in its own world");
        SelfTest.Assert.Equal(false, PlayerController.FlyPermitted(flyAllowed: true, joined: true, localOperator: false), "debug build flies on another host without being an operator");
        SelfTest.Assert.Equal(true, PlayerController.FlyPermitted(flyAllowed: true, joined: true, localOperator: true), "operator in a debug build cannot fly on another host");
        SelfTest.Assert.Equal(true, PlayerController.FlyPermitted(flyAllowed: false, joined: true, localOperator: true), "operator in a release build cannot fly on another host");
    }


    /// <summary>
    /// Every bind survives the trip through text, through an input-map event, and comes back the
    /// same — modifiers included; junk text is refused.
    /// </summary>
    private static void BindRoundTrip()
    {
        var samples = new[]
        {
            Bind.Key(Key.Space),
            Bind.Key(Key.V, KeyMods.Alt),
            Bind.Key(Key.E, KeyMods.Shift | KeyMods.Ctrl),
            Bind.Mouse(MouseButton.Left),
            Bind.Mouse(MouseButton.WheelUp, KeyMods.Alt),
            Bind.PadButton(JoyButton.A),
            Bind.PadButton(JoyButton.DpadLeft),
            Bind.PadAxis(JoyAxis.TriggerRight, +1),
            Bind.PadAxis(JoyAxis.LeftY, -1)
        };
        foreach (var bind in samples)
        {
            SelfTest.Assert.True(Bind.TryParse(bind.ToString(), out var again), $"{bind} parses");
            SelfTest.Assert.Equal(bind, again, $"{bind} reads back the same");
            SelfTest.Assert.Equal(bind, Bind.FromEvent(bind.ToEvent()), $"{bind} survives the trip through an input-map event");
        }

        const string saved = "key:86+alt";
        SelfTest.Assert.Equal(saved, Bind.Key(Key.V, KeyMods.Alt).ToString(), "the saved form is readable");
        foreach (var junk in new[] { "", "key", "key:abc", "padaxis:5", "padaxis:5:x", "mouse:0", "teleport:3", "padbtn:999" })
            SelfTest.Assert.False(Bind.TryParse(junk, out _), $"'{junk}' is refused");

        const string expect = "Alt + V";
        var bind2 = Bind.Key(Key.V, KeyMods.Alt);
        SelfTest.Assert.Equal(expect, bind2.Label(), "a modifier is named before the key");
        const string label = "Right Mouse";
        var bind3 = Bind.Mouse(MouseButton.Right);
        SelfTest.Assert.Equal(label, bind3.Label(), "mouse buttons have names");
    }

    /// <summary>
    /// The shipped layout: every action exists and is bound to something, the named defaults are in
    /// place, and no default clashes under the rule <c>InputBindings.ConflictsFor</c> applies when
    /// the player rebinds.
    /// </summary>
    private static void DefaultLayout()
    {
        var d = InputBindings.Defaults;
        foreach (var entry in InputBindings.Catalogue)
        {
            SelfTest.Assert.True(InputMap.HasAction(entry.Action), $"{entry.Action} exists");
            SelfTest.Assert.True(d[entry.Action].Any(b => b != null), $"{entry.Action} is bound to something by default");
        }

        // Some of the shipped defaults, by name.
        SelfTest.Assert.Equal(Bind.Key(Key.Space), d["jump"][0], "jump is Space");
        SelfTest.Assert.Equal(Bind.Key(Key.Tab), d["inventory"][0], "inventory is Tab");
        SelfTest.Assert.Equal(Bind.Key(Key.I), d["inventory"][1], "and I");
        SelfTest.Assert.Equal(Bind.Mouse(MouseButton.Left), d["attack"][0], "attack is the left mouse button");
        SelfTest.Assert.Equal(Bind.Key(Key.V, KeyMods.Alt), d["toggle_camera_shoulder"][0], "the shoulder is Alt + V");
        SelfTest.Assert.Equal(Bind.Key(Key.W), d["vehicle_throttle"][0], "the throttle is W");
        SelfTest.Assert.Equal(Bind.PadAxis(JoyAxis.LeftY, -1), d["move_forward"][2], "the left stick walks");
        SelfTest.Assert.Equal(Bind.PadAxis(JoyAxis.TriggerRight, +1), d["attack"][2], "RT attacks");
        SelfTest.Assert.Equal(Bind.PadButton(JoyButton.B), d["crouch"][2], "B crouches (it shared LB with attack before)");

        // Defaults must be clean against one another under the same rule a rebind is checked by.
        foreach (var entry in InputBindings.Catalogue)
            foreach (var bind in d[entry.Action])
            {
                if (bind is null) continue;
                var clash = InputBindings.ConflictsFor(d, entry.Action, bind.Value).Select(e => e.Action).ToArray();
                SelfTest.Assert.Equal(0, clash.Length, $"default {bind.Value.Label()} on {entry.Action} clashes with [{string.Join(", ", clash)}]");
            }
    }

    /// <summary>
    /// What the file holds is what was changed and nothing else; what is loaded is what was saved;
    /// and applying a binding set rewrites the input map the rest of the game reads from.
    /// </summary>
    private static void SaveLoadApply()
    {
        var path = ProjectSettings.GlobalizePath("user://selftest/controls.cfg");
        var set = InputBindings.Defaults.Clone();
        set["jump"][0] = Bind.Key(Key.K);
        set["crouch"][2] = null;                                          // a slot can be left empty
        set["interact"][1] = Bind.Mouse(MouseButton.Xbutton1);

        try
        {
            InputBindings.Save(set, path);
            var file = new ConfigFile();
            SelfTest.Assert.Equal(Error.Ok, file.Load(path), "the file was written");
            var saved = file.GetSectionKeys("bindings");
            SelfTest.Assert.Equal(3, saved.Length, "only the three changed actions are in it");

            var loaded = InputBindings.Load(path);
            SelfTest.Assert.Equal(Bind.Key(Key.K), loaded["jump"][0], "jump came back as K");
            SelfTest.Assert.Equal(null, loaded["crouch"][2], "a cleared slot stays cleared");
            SelfTest.Assert.Equal(Bind.Mouse(MouseButton.Xbutton1), loaded["interact"][1], "a mouse button in a keyboard slot");
            SelfTest.Assert.Equal(InputBindings.Defaults["move_forward"][0], loaded["move_forward"][0], "untouched actions keep the default");

            // A bind of the wrong kind in a slot is ignored, not crashed on.
            file.SetValue("bindings", "reload", new[] { "padbtn:0", "", "" });
            file.Save(path);
            SelfTest.Assert.Equal(InputBindings.Defaults["reload"][0], InputBindings.Load(path)["reload"][0], "a pad bind cannot sit in a key slot");

            InputBindings.Apply(loaded);
            var jumpsK = InputMap.ActionGetEvents("jump").Any(e => e is InputEventKey k && k.PhysicalKeycode == Key.K);
            var hasOldJump = InputMap.ActionGetEvents("jump").Any(e => e is InputEventKey k && k.PhysicalKeycode == Key.Space);
            SelfTest.Assert.True(jumpsK && !hasOldJump,
                "the input map's jump is K, and Space is gone");
            SelfTest.Assert.Equal("K", ActionKeys.KeyOf("jump"), "prompts follow the rebind at once");
            SelfTest.Assert.Near(GameSettings.StickDeadzone, InputMap.ActionGetDeadzone("move_forward"),
                0.0001f, "stick actions take the player's deadzone");
        }
        finally
        {
            InputBindings.Apply(InputBindings.Defaults);                  // back, so the next tests see the shipped layout
            DirAccess.RemoveAbsolute(path);
        }
        SelfTest.Assert.Equal("Space", ActionKeys.KeyOf("jump"), "and back with the defaults");
    }


    /// <summary>
    /// Which glyphs the prompts use: a pad's family, guessed from its name, and the keyboard's until
    /// a pad input arrives — at which point the prompts relabel themselves.
    /// </summary>
    private static void PromptsFollowDevice()
    {
        SelfTest.Assert.Equal(PadStyle.Xbox, InputDevices.Guess("8BitDo Ultimate 2C Wireless Controller", 0, 0).Style, "an 8BitDo pad in X-input mode is Xbox-style");
        SelfTest.Assert.Equal(PadStyle.Xbox, InputDevices.Guess("XInput Gamepad", 0, 0).Style, "so is any X-input pad");
        SelfTest.Assert.Equal(PadStyle.PlayStation, InputDevices.Guess("PS5 Controller", 0, 0).Style, "a DualSense is PlayStation-style");
        SelfTest.Assert.Equal(PadStyle.PlayStation, InputDevices.Guess("Sony DualShock 4", 0, 0).Style, "so is a DualShock");
        SelfTest.Assert.Equal(PadStyle.Nintendo, InputDevices.Guess("Nintendo Switch Pro Controller", 0, 0).Style, "a Switch Pro is Nintendo-style");

        // The same pad button is named per family; SDL numbers its buttons by position.
        SelfTest.Assert.Equal("Cross", Bind.PadButton(JoyButton.A).Label(PadStyle.PlayStation), "the bottom button is Cross on a PlayStation pad");
        SelfTest.Assert.Equal("B", Bind.PadButton(JoyButton.A).Label(PadStyle.Nintendo), "and B on a Nintendo one: SDL's buttons are by position");
        SelfTest.Assert.Equal("RT", Bind.PadAxis(JoyAxis.TriggerRight, +1).Label(PadStyle.Xbox), "the right trigger is RT");
        SelfTest.Assert.Equal("R2", Bind.PadAxis(JoyAxis.TriggerRight, +1).Label(PadStyle.PlayStation), "or R2");

        try
        {
            InputBindings.Apply(InputBindings.Defaults);
            InputDevices.ResetForTests();
            InputDevices.StyleForTests = PadStyle.Xbox;                   // do not depend on the controller plugged in

            SelfTest.Assert.Equal("F", ActionKeys.Of("interact"), "on the keyboard the prompt is the key");

            InputDevices.Observe(new InputEventJoypadButton { ButtonIndex = JoyButton.X, Pressed = true });
            SelfTest.Assert.True(InputDevices.UsingPad, "a pad button switches to the pad");
            SelfTest.Assert.Equal("X", ActionKeys.Of("interact"), "and the prompt names the pad button");
            SelfTest.Assert.Equal(ActionKeys.KeyOf("walk"), ActionKeys.Of("walk"), "walk has no pad button, so it shows its key");

            // A stick that has not crossed the deadzone is drift, not a switch — nor is a mouse nudge.
            InputDevices.Observe(new InputEventJoypadMotion { Axis = JoyAxis.LeftX, AxisValue = 0.1f });
            SelfTest.Assert.True(InputDevices.UsingPad, "stick drift does not count as a switch either way");
            InputDevices.Observe(new InputEventMouseMotion { Relative = new Vector2(1, 1) });
            SelfTest.Assert.True(InputDevices.UsingPad, "nor does a nudge of the mouse");

            InputDevices.Observe(new InputEventKey { PhysicalKeycode = Key.W, Pressed = true });
            SelfTest.Assert.False(InputDevices.UsingPad, "a key switches back");
            SelfTest.Assert.Equal("F", ActionKeys.Of("interact"), "and the prompt is the key again");

            // The pad's family renames the buttons.
            InputDevices.StyleForTests = PadStyle.PlayStation;
            SelfTest.Assert.Equal("Square", ActionKeys.PadOf("interact"), "the pad's family renames the buttons");
            InputDevices.StyleForTests = PadStyle.Nintendo;
            SelfTest.Assert.Equal("Y", ActionKeys.PadOf("interact"), "the left face button is printed Y on a Nintendo pad");
        }
        finally
        {
            InputDevices.ResetForTests();
        }
    }

    /// <summary>
    /// Which buttons a pad prints: guessed from the maker's id, overridden per pad, and the choice
    /// saved.
    /// </summary>
    private static void PadNamesPerController()
    {
        SelfTest.Assert.Equal((PadStyle.Nintendo, StyleSource.Maker), InputDevices.Guess("8BitDo Lite SE", 0x2dc8, 0x5111), "the Lite SE has Nintendo print");
        SelfTest.Assert.Equal((PadStyle.Xbox, StyleSource.Maker), InputDevices.Guess("8BitDo Ultimate Wired Controller for Xbox", 0x2dc8, 0x2002), "8BitDo's Xbox pads do not");
        SelfTest.Assert.Equal(PadStyle.Xbox, InputDevices.Guess("8BitDo Ultimate 2C Wireless Controller", 0x2dc8, 0x310a).Style, "nor does the Ultimate 2C");
        SelfTest.Assert.Equal((PadStyle.Nintendo, StyleSource.Name), InputDevices.Guess("8BitDo SN30 Pro", 0, 0), "with no id, an 8BitDo name is Nintendo print");
        SelfTest.Assert.Equal((PadStyle.PlayStation, StyleSource.Maker), InputDevices.Guess("Wireless Controller", 0x054c, 0x0ce6), "Sony's id is PlayStation whatever the name");
        SelfTest.Assert.Equal((PadStyle.Nintendo, StyleSource.Maker), InputDevices.Guess("Pro Controller", 0x057e, 0x2009), "Nintendo's id is Nintendo");
        SelfTest.Assert.Equal((PadStyle.Xbox, StyleSource.Maker), InputDevices.Guess("Xbox 360 Controller", 0x045e, 0x028e), "Microsoft's id is Xbox");
        SelfTest.Assert.Equal((PadStyle.Xbox, StyleSource.Guess), InputDevices.Guess("USB Gamepad", 0x0079, 0x0006), "an unknown pad gets Xbox names, marked unknown");

        // The choice: announced to listeners, and saved beside the bindings in the same file —
        // saving either must not lose the other.
        const string padId = "selftest0000000000000000c82d5111";
        var pad = new PadInfo(0, "8BitDo Lite SE", padId, 0x2dc8, 0x5111, true);
        var path = ProjectSettings.GlobalizePath("user://selftest/controls.cfg");
        int changes = 0;
        void onChange() => changes++;
        InputDevices.Changed += onChange;
        try
        {
            SelfTest.Assert.Equal(StyleSource.Maker, InputDevices.StyleOf(pad).Source, "with no choice the pad is guessed");
            InputDevices.Choose(padId, PadStyle.Xbox);
            SelfTest.Assert.Equal((PadStyle.Xbox, StyleSource.Chosen), InputDevices.StyleOf(pad), "a choice overrides the guess (an X-input 8BitDo, say)");
            SelfTest.Assert.Equal(1, changes, "and tells the prompts to relabel");
            InputDevices.Choose(padId, PadStyle.Xbox);
            SelfTest.Assert.Equal(1, changes, "choosing the same again changes nothing");

            InputDevices.SaveChoices(path);
            var set = InputBindings.Defaults.Clone();
            set["jump"][0] = Bind.Key(Key.K);
            InputBindings.Save(set, path);
            InputDevices.Choose(padId, null);
            SelfTest.Assert.Equal(StyleSource.Maker, InputDevices.StyleOf(pad).Source, "clearing the choice goes back to the guess");

            InputDevices.LoadChoices(path);
            SelfTest.Assert.Equal(PadStyle.Xbox, InputDevices.ChoiceFor(padId), "the choice survives the bindings being saved into the same file");
            InputDevices.SaveChoices(path);
            SelfTest.Assert.Equal(Bind.Key(Key.K), InputBindings.Load(path)["jump"][0], "and the bindings survive the choice being saved");
        }
        finally
        {
            InputDevices.Changed -= onChange;
            InputDevices.Choose(padId, null);
            DirAccess.RemoveAbsolute(path);
        }
    }

    /// <summary>
    /// A clash is reported only where both actions can be read at once: two on-foot actions clash,
    /// an engine key shared with an on-foot one does not (one is read in the seat, the other on
    /// foot), and a global one collides with both.
    /// </summary>
    /// <summary>
    /// Every default pad bind lands on a control of the drawn pad and is named there, Start reads
    /// "Pause", and a control shared by several binds (a stick's two axes) names each action once.
    /// </summary>
    private static void DiagramCoversLayout()
    {
        var defaults = InputBindings.Defaults;
        var callouts = GamepadDiagram.Callouts(defaults);
        foreach (var entry in InputBindings.Catalogue)
        {
            if (defaults[entry.Action][InputBindings.PadSlot] is not { } bind) continue;
            if (bind.Kind == BindKind.PadButton && (JoyButton)bind.Code == JoyButton.Start) continue;
            SelfTest.Assert.True(callouts.Values.Any(c => c.Split(" / ").Contains(entry.Label)),
                $"the pad diagram names '{entry.Label}' ({entry.Action})");
        }
        SelfTest.Assert.Equal("Pause", callouts[GamepadDiagram.Part.Start], "Start reads Pause");
        foreach (var (part, callout) in callouts)
        {
            var labels = callout.Split(" / ");
            SelfTest.Assert.Equal(labels.Length, labels.Distinct().Count(), $"{part} names each action once ({callout})");
        }
    }

    private static void Conflicts()
    {
        var set = InputBindings.Defaults.Clone();
        set["reload"][0] = Bind.Key(Key.Space);
        SelfTest.Assert.Equal("jump", string.Join(",", InputBindings.ConflictsFor(set, "reload", Bind.Key(Key.Space)).Select(e => e.Action)), "two on-foot actions on Space clash");

        set["vehicle_engine"][0] = Bind.Key(Key.Space);
        SelfTest.Assert.False(InputBindings.ConflictsFor(set, "vehicle_engine", Bind.Key(Key.Space)).Any(), "an engine key shared with jump is fine: one is read in the seat, the other on foot");

        set["inventory"][0] = Bind.Key(Key.Space);
        SelfTest.Assert.True(InputBindings.ConflictsFor(set, "vehicle_engine", Bind.Key(Key.Space)).Any(e => e.Action == "inventory"), "a global action clashes with both");
    }

    /// <summary>Reads a private instance field off the settings screen (fields and controls are private).</summary>
    private static T Field<T>(SettingsScreen screen, string name)
        => (T)typeof(SettingsScreen).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(screen)!;

    /// <summary>
    /// Rebinding on the controls tab: clicking a slot listens, the next key becomes the bind (and
    /// nothing reaches the input map until Apply), a modifier held with a key binds the pair; in a
    /// pad slot a key is refused, a pad button is taken; Escape cancels; Delete clears.
    /// </summary>
    private static void ScreenCapture()
    {
        var tree = SelfTest.Host;
        if (tree?.GetWindow() is null) return; // no window to hold the screen

        InputBindings.Apply(InputBindings.Defaults);
        var screen = new SettingsScreen { OnClose = () => { } };
        BindingSet Working() => Field<BindingSet>(screen, "_bindings");
        tree!.AddChild(screen);
        try
        {
            // The screen's slots, as it built them on entering the tree.
            var slots = (IList)typeof(SettingsScreen).GetField("_slots", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(screen)!;
            Button Slot(string action, int slot)
            {
                foreach (var s in slots)
                {
                    var type = s.GetType();
                    if ((string)type.GetProperty("Action")!.GetValue(s)! == action && (int)type.GetProperty("Slot")!.GetValue(s)! == slot)
                        return (Button)type.GetProperty("Button")!.GetValue(s)!;
                }
                SelfTest.Assert.Fail($"no slot {action}/{slot}");
                return null!;
            }
            SelfTest.Assert.True(slots.Count >= InputBindings.Catalogue.Length * 3, "every action has two key slots and a pad slot");

            // A key.
            var jump0 = Slot("jump", 0);
            SelfTest.Assert.Equal("Space", jump0.Text, "the slot shows the bound key");
            jump0.EmitSignal(BaseButton.SignalName.Pressed);
            SelfTest.Assert.Equal("Press a key…", jump0.Text, "clicking a slot listens");
            screen._Input(new InputEventKey { PhysicalKeycode = Key.K, Keycode = Key.K, Pressed = true });
            SelfTest.Assert.Equal(Bind.Key(Key.K), Working()["jump"][0], "the key pressed is bound");
            SelfTest.Assert.Equal("K", jump0.Text, "and shown");

            // A modifier alone, then with a key.
            var walk = Slot("walk", 1);
            walk.EmitSignal(BaseButton.SignalName.Pressed);
            screen._Input(new InputEventKey { PhysicalKeycode = Key.Alt, Pressed = true, AltPressed = true });
            screen._Input(new InputEventKey { PhysicalKeycode = Key.Alt, Pressed = false });
            SelfTest.Assert.Equal(Bind.Key(Key.Alt), Working()["walk"][1], "a modifier alone binds when let go");

            walk.EmitSignal(BaseButton.SignalName.Pressed);
            screen._Input(new InputEventKey { PhysicalKeycode = Key.Alt, Pressed = true, AltPressed = true });
            screen._Input(new InputEventKey { PhysicalKeycode = Key.G, Pressed = true, AltPressed = true });
            SelfTest.Assert.Equal(Bind.Key(Key.G, KeyMods.Alt), Working()["walk"][1], "a modifier held with a key binds the pair");

            // Pad slots: keys are refused, a trigger barely touched is ignored, a button is taken,
            // and a clash is warned about on the row.
            var jump2 = Slot("jump", 2);
            jump2.EmitSignal(BaseButton.SignalName.Pressed);
            screen._Input(new InputEventKey { PhysicalKeycode = Key.K, Pressed = true });
            SelfTest.Assert.Equal(Bind.PadButton(JoyButton.A), Working()["jump"][2], "a key does not go on the pad slot");
            screen._Input(new InputEventJoypadMotion { Axis = JoyAxis.TriggerLeft, AxisValue = 0.3f });
            SelfTest.Assert.Equal(Bind.PadButton(JoyButton.A), Working()["jump"][2], "a trigger barely touched is not taken");
            screen._Input(new InputEventJoypadButton { ButtonIndex = JoyButton.Y, Pressed = true });
            SelfTest.Assert.Equal(Bind.PadButton(JoyButton.Y), Working()["jump"][2], "a pad button is bound");
            var warnings = (IDictionary)typeof(SettingsScreen).GetField("_rowWarnings", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(screen)!;
            var warning = (Label)warnings[("jump", true)]!;
            SelfTest.Assert.True(warning.Visible && warning.Text.Contains("Inventory"), "Y is also the inventory: both rows say so");

            // Escape cancels (the binding set is untouched).
            jump2.EmitSignal(BaseButton.SignalName.Pressed);
            screen._Input(new InputEventKey { PhysicalKeycode = Key.Escape, Pressed = true });
            SelfTest.Assert.Equal(Bind.PadButton(JoyButton.Y), Working()["jump"][2], "Esc cancels and keeps the bind");

            // Delete clears the slot.
            jump2.EmitSignal(BaseButton.SignalName.Pressed);
            screen._Input(new InputEventKey { PhysicalKeycode = Key.Delete, Pressed = true });
            SelfTest.Assert.Equal(null, Working()["jump"][2], "Delete clears it");
            SelfTest.Assert.Equal("—", jump2.Text, "and the slot says so");

            SelfTest.Assert.True(InputMap.ActionGetEvents("jump").Any(e => e is InputEventKey k && k.PhysicalKeycode == Key.Space), "nothing reaches the input map until Apply");
        }
        finally
        {
            screen.QueueFree();
            InputBindings.Apply(InputBindings.Defaults); // the changes above were not saved, but the map is what Apply left
        }
    }
}
#endif
