using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Vehicles;

namespace Zalteno.Core.App;

/// <summary>
/// The rebindable layer of every control (Experiments/010): the catalogue, the defaults and the user’s
/// remaps. It presents no UI – the screen is ZaltenoGame’s Controls page.
///
/// <para>
/// Bindings live on the actions in <c>InputMap</c>; consumers ask <c>Input.IsActionPressed</c> and never
/// hear about a binding changing. Because context switching (foot / mount / vehicle / swimming) is
/// already action-based, rebinding costs the gameplay code nothing.
/// </para>
///
/// <para>
/// The action *names* are deliberate and stay: a binding change must not touch a line of gameplay code
/// (Experiments/004). Only the catalogue – what labels an action, what key is its factory default – is
/// owned here.
/// </para>
///
/// <para>
/// Not catalogued, on purpose: the <c>ui_*</c> actions (the engine’s own menu keys) and the Tweaks
/// panel’s keys, which are dev tooling, not a control players rebind.
/// </para>
/// </summary>
public static class InputBindings
{
    /// <summary>Keyboard slots per action: a primary and an alternate key.</summary>
    public const int KeySlots = 2;

    /// <summary>Index of the one gamepad slot, after the keyboard slots.</summary>
    public const int PadSlot = KeySlots;

    /// <summary>
    /// Three slots per action: indices 0 and 1 are keys, index 2 is the gamepad.
    /// </summary>
    public const int SlotCount = KeySlots + 1;

    /// <summary>The action that cycles to the next quick slot.</summary>
    public const string HotbarNextAction = "hotbar_next";

    /// <summary>
    /// Where an action is live: always, on foot, or in a vehicle. Only actions whose contexts can be
    /// live together conflict.
    /// </summary>
    public enum Context { Global, OnFoot, Vehicle }

    /// <summary>
    /// One rebindable action: its group on the Controls page, the InputMap action name, its label, its
    /// context, its gamepad default and an optional pinned keyboard default (otherwise the keyboard
    /// defaults are sampled from the engine’s own mapping).
    /// </summary>
    public sealed record Entry(
        string Group,
        string Action,
        string Label,
        Context Context,
        Bind? Pad,
        Bind? KeyDefault = null)
    {
        /// <summary>True when the gamepad default is an analogue stick axis, whose resting wobble the
        /// stick deadzone filters out (Experiments/012). Triggers are not sticks.</summary>
        public bool Stick => Pad is { Kind: BindKind.PadAxis, Code: 0 or 1 or 2 or 3 };
    }

    public static readonly InputBindings.Entry[] Catalogue =
    [
        new("Movement", "move_forward", "Move Forward", Context.OnFoot, Axis(JoyAxis.LeftY, -1)),
        new("Movement", "move_back", "Move Back", Context.OnFoot, Axis(JoyAxis.LeftY, +1)),
        new("Movement", "move_left", "Move Left", Context.OnFoot, Axis(JoyAxis.LeftX, -1)),
        new("Movement", "move_right", "Move Right", Context.OnFoot, Axis(JoyAxis.LeftX, +1)),
        new("Movement", "jump", "Jump", Context.OnFoot, Btn(JoyButton.A)),
        new("Movement", "sprint", "Sprint", Context.OnFoot, Btn(JoyButton.LeftStick)),
        new("Movement", "walk", "Walk (slow)", Context.OnFoot, null),
        new("Movement", "crouch", "Crouch", Context.OnFoot, Btn(JoyButton.B)),
        new("Movement", "lean_left", "Lean Left", Context.OnFoot, null),
        new("Movement", "lean_right", "Lean Right", Context.OnFoot, null),
        new("Movement", "sit", "Sit on the Ground", Context.OnFoot, null),
        new("Camera", "look_up", "Look Up", Context.Global, Axis(JoyAxis.RightY, -1)),
        new("Camera", "look_down", "Look Down", Context.Global, Axis(JoyAxis.RightY, +1)),
        new("Camera", "look_left", "Look Left", Context.Global, Axis(JoyAxis.RightX, -1)),
        new("Camera", "look_right", "Look Right", Context.Global, Axis(JoyAxis.RightX, +1)),
        new("Camera", "toggle_first_person", "First / Third Person", Context.Global, Btn(JoyButton.RightStick)),
        new(
            "Camera",
            "toggle_camera_shoulder",
            "Swap Camera Shoulder",
            Context.Global,
            null,
            Bind.Key(Key.V, KeyMods.Alt)
        ),
        new("Camera", "camera_zoom_in", "Camera Zoom In", Context.Global, null),
        new("Camera", "camera_zoom_out", "Camera Zoom Out", Context.Global, null),
        new("Combat", "attack", "Attack", Context.OnFoot, Axis(JoyAxis.TriggerRight, +1)),
        new("Combat", "aim", "Aim", Context.OnFoot, Axis(JoyAxis.TriggerLeft, +1)),
        new("Combat", "shove", "Shove", Context.OnFoot, Btn(JoyButton.LeftShoulder)),
        new("Combat", "reload", "Reload", Context.OnFoot, Btn(JoyButton.RightShoulder)),
        new("Combat", "fire_mode", "Fire Mode", Context.OnFoot, Btn(JoyButton.DpadLeft)),
        new("Interaction & menus", "interact", "Interact / Use", Context.Global, Btn(JoyButton.X)),
        new("Interaction & menus", "inventory", "Inventory", Context.Global, Btn(JoyButton.Y)),
        new("Interaction & menus", "crafting", "Crafting", Context.Global, null),
        new("Interaction & menus", "journal", "Journal", Context.Global, null),
        new("Interaction & menus", "world_map", "World Map", Context.Global, Btn(JoyButton.Back)),
        new("Interaction & menus", "map_zoom_in", "Map Zoom In", Context.Global, null),
        new("Interaction & menus", "map_zoom_out", "Map Zoom Out", Context.Global, null),
        new("Interaction & menus", "drop_item", "Drop Item", Context.OnFoot, Btn(JoyButton.DpadDown)),
        new("Interaction & menus", "flashlight", "Flashlight", Context.OnFoot, Btn(JoyButton.DpadUp)),
        new(
            "Interaction & menus",
            "emote_wheel",
            "Emote Wheel (hold)",
            Context.OnFoot,
            null,
            Bind.Key(Key.N, KeyMods.None)
        ),
        // Fit or remove a stowed mount, from either the inventory's stowed row or the hotbar.
        new("Interaction & menus", "fit_mount", "Fit / Remove Mount (hold)", Context.Global, null),
    ];

    /// <summary>The groups of the Controls page, in display order.</summary>
    public static readonly string[] Groups =
    [
        "Movement",
        "Camera",
        "Combat",
        "Interaction & menus",
        "Quick slots",
        "Vehicles"
    ];

    static readonly Dictionary<string, InputBindings.Entry> ByAction;

    private static BindingSet _defaults;
    private static BindingSet _current;

    /// <summary>Look an action up by name; null when it is not catalogued.</summary>
    public static Entry? Find(string action) => ByAction.GetValueOrDefault(action);

    private static Bind Btn(JoyButton b) => Bind.PadButton(b);

    private static Bind Axis(JoyAxis a, int sign) => Bind.PadAxis(a, sign);

    /// <summary>
    /// i % 10 over 1..10 yields hotbar_1 … hotbar_9 and then hotbar_0, so slot 0 is listed last,
    /// after 9.
    /// </summary>
    static InputBindings()
    {
        // The quick slots and the vehicle controls follow the fixed rows.
        List<Entry> rows =
        [
            ..Catalogue,
            ..Enumerable.Range(1, 10)
                .Select(i => new Entry(
                    "Quick slots",
                    $"hotbar_{i % 10}",
                    $"Quick Slot {i % 10}",
                    Context.Global,
                    null
                )),
            new(
                "Quick slots",
                HotbarNextAction,
                "Next Quick Slot",
                Context.Global,
                Btn(JoyButton.DpadRight)
            ),
            new(
                "Vehicles",
                "vehicle_throttle",
                "Throttle",
                Context.Vehicle,
                Axis(JoyAxis.TriggerRight, +1)
            ),
            new(
                "Vehicles",
                "vehicle_brake",
                "Brake / Reverse",
                Context.Vehicle,
                Axis(JoyAxis.TriggerLeft, +1)
            ),
            new("Vehicles", "vehicle_steer_left", "Steer Left", Context.Vehicle, Axis(JoyAxis.LeftX, -1)),
            new("Vehicles", "vehicle_steer_right", "Steer Right", Context.Vehicle, Axis(JoyAxis.LeftX, +1)),
            new("Vehicles", "vehicle_engine", "Engine On / Off", Context.Vehicle, Btn(JoyButton.RightShoulder)),
            new("Vehicles", "vehicle_lights", "Vehicle Lights", Context.Vehicle, Btn(JoyButton.DpadUp)),
            new("Vehicles", "vehicle_flir", "FLIR Camera", Context.Vehicle, Btn(JoyButton.DpadLeft)),
            new(
                "Vehicles",
                "vehicle_flight_mode",
                "Helicopter Easy / Advanced",
                Context.Vehicle,
                Btn(JoyButton.LeftShoulder)
            ),
            new("Vehicles", "vehicle_drive_mode", "Drive Mode (4WD / range)", Context.Vehicle, null),
            new("Vehicles", "vehicle_diff_lock", "Diff Lock", Context.Vehicle, null),
        ];

        // The field initializer has already run when this body starts, so ..Catalogue above held
        // only the fixed rows. The reassignment appends the quick-slot and vehicle rows, and
        // ByAction is built afterwards so it covers all of them. A duplicate action name makes
        // ToDictionary throw, which fails the whole type's initialisation.
        Catalogue = [.. rows];
        ByAction = Catalogue.ToDictionary(e => e.Action);
    }

    /// <summary>The defaults: what a reset restores, and what a fresh install uses.</summary>
    public static BindingSet Defaults
    {
        get
        {
            Initialise();
            return _defaults;
        }
    }

    /// <summary>What the program is currently bound to: the defaults plus the player’s remaps.</summary>
    public static BindingSet Current
    {
        get
        {
            Initialise();
            return _current;
        }
    }

    /// <summary>
    /// Raised by Apply only; ApplyDeadzone and Save do not raise it.
    /// </summary>
    public static event Action Changed;

    /// <summary>
    /// Runs once; _defaults being non-null is the only guard. The Ensure calls come first so the
    /// actions they declare exist in InputMap before their events are sampled.
    /// </summary>
    public static void Initialise()
    {
        if (_defaults != null)
        {
            return;
        }

        MenuPad.Ensure();
        VehicleInput.Ensure();
        Car.EnsureKeys();
        PlayerController.EnsureSitAction();

        // Sample the engine’s defaults: every action's declared events, before any remap overwrites them.
        BindingSet sampled = new();
        foreach (InputBindings.Entry entry in Catalogue)
        {
            if (!InputMap.HasAction(entry.Action))
            {
                // An action the engine does not declare gets no events, so its row holds only the
                // catalogue's gamepad default.
                InputMap.AddAction(entry.Action, 0.2f);
            }

            Bind?[] row = new Bind?[SlotCount];

            // A pinned default fills slot 0 only, so the alternate key slot starts empty.
            if (entry.KeyDefault is { } pinned)
            {
                // A pinned keyboard default replaces whatever the engine maps for this action.
                row[0] = pinned;
            }
            else
            {
                int slot = 0;

                foreach (InputEvent evt in InputMap.ActionGetEvents(entry.Action))
                {
                    if (slot >= KeySlots)
                    {
                        break;
                    }

                    if (Bind.FromEvent(evt) is not { } bind || bind.IsPad)
                    {
                        continue; // pointer, gesture, pad: the key slots hold keyboard bindings only
                    }

                    // A key declared twice takes one slot, not both. Keys beyond the second are
                    // dropped by the check above.
                    if (Array.IndexOf(row, bind) < 0)
                    {
                        row[slot++] = bind;
                    }
                }
            }

            row[PadSlot] = entry.Pad;
            sampled[entry.Action] = row;
        }

        _defaults = sampled;
        // A separate copy, so edits to Current never alter the defaults.
        _current = sampled.Clone();
    }

    /// <summary>Initialise, load the player’s remaps over the defaults and apply them – the boot step.
    ///
    /// <para>First the persisted joystick identities, so the axis slots address the right pad.</para></summary>
    public static void LoadAndApply()
    {
        // Load reads Defaults, and the device choices must be in place before Apply adds axis
        // events.
        Initialise();
        InputDevices.LoadChoices(FilePath);
        Apply(Load(FilePath));
    }

    /// <summary>The file the user's remaps travel in.</summary>
    static string FilePath => UserPaths.Controls;

    /// <summary>Defaults overlaid with whatever the file rebinds. Human-edited by design, so every line is
    /// checked; the one broken line does not cost the rest.
    ///
    /// <para>Keys the running version no longer defines are skipped.</para></summary>
    public static BindingSet Load(string path)
    {
        // Starting from the defaults keeps every action the file does not mention at its default.
        BindingSet set = Defaults.Clone();
        ConfigFile cfg = new();
        Error err = cfg.Load(path);

        // A missing file is a fresh install and is not reported.
        if (err == Error.FileNotFound)
        {
            return set;
        }

        if (err != Error.Ok)
        {
            global::Godot.GD.PrintErr(
                $"InputBindings: {path} unreadable ({err}); using the default controls."
            );
            return set;
        }

        if (!cfg.HasSection("bindings"))
        {
            return set;
        }

        foreach (string action in cfg.GetSectionKeys("bindings"))
        {
            if (!ByAction.ContainsKey(action))
            {
                continue;
            }

            string[] parts = cfg.GetValue("bindings", action, default(Variant)).AsStringArray();
            // The indexer returns the stored row, so writes to slots land in set directly.
            Bind?[] slots = set[action];

            // A short row leaves its later slots at the default. Entries past SlotCount are
            // ignored.
            for (int i = 0; i < SlotCount && i < parts.Length; i++)
            {
                if (parts[i].Length == 0)
                {
                    slots[i] = null; // explicitly unbound
                    continue;
                }

                // A slot that fails to parse, or holds a pad binding in a key slot (or a key in
                // the pad slot), keeps the default.
                if (Bind.TryParse(parts[i], out Bind bind) && bind.IsPad == (i == PadSlot))
                {
                    slots[i] = bind;
                }
            }
        }

        return set;
    }

    /// <summary>Rewrite the file to hold exactly the given remaps, and only those: values at the
    /// defaults are left out, so the file says what differs from the program and nothing more.</summary>
    public static void Save(BindingSet set, string path = null)
    {
        path ??= FilePath;

        ConfigFile cfg = new();
        // The load result is ignored; with no file, cfg starts empty and only the bindings section
        // is written.
        cfg.Load(path); // keep the file's other sections

        // Erasing first means an action the player has returned to its defaults disappears from
        // the file.
        if (cfg.HasSection("bindings"))
        {
            cfg.EraseSection("bindings");
        }

        foreach (InputBindings.Entry entry in Catalogue)
        {
            Bind?[] slots = set[entry.Action];

            // All SlotCount slots must match for a row to be left out.
            if (Same(slots, Defaults[entry.Action]))
            {
                continue;
            }

            // Every slot is written, empty included: an action with NO keyboard binding (a gamepad-
            // only default, or one the player cleared) needs its row at all to re-apply as cleared.
            cfg.SetValue(
                "bindings",
                entry.Action,
                slots.Select(b => b?.ToString() ?? string.Empty).ToArray()
            );
        }

        UserPaths.EnsureFor(path);
        Error err = cfg.Save(path);

        if (err != Error.Ok)
        {
            GD.PrintErr($"InputBindings: cannot write {path}: {err}");
        }
    }

    /// <summary>Replace what every action is bound to with this set.</summary>
    public static void Apply(BindingSet set)
    {
        Initialise();
        float dz = GameSettings.StickDeadzone;

        foreach (InputBindings.Entry entry in Catalogue)
        {
            // The old events go first; otherwise a remap would add to the previous binding rather
            // than replace it. A row of all nulls leaves the action with no events.
            InputMap.ActionEraseEvents(entry.Action);

            foreach (Bind? bind in set[entry.Action])
            {
                if (bind is { } b)
                {
                    InputMap.ActionAddEvent(entry.Action, b.ToEvent());
                }
            }

            // Triggers and keys keep the action's existing deadzone; only stick axes take the
            // player's value.
            if (entry.Stick) // analogue sticks read through the player's deadzone (Experiments/012)
            {
                InputMap.ActionSetDeadzone(entry.Action, dz);
            }
        }

        // A copy, so later edits to the caller's set do not reach Current without another Apply.
        _current = set.Clone();
        // Subscribers hear of this only after the InputMap already holds the new events.
        Changed?.Invoke();
    }

    /// <summary>Re-apply only the analogue-stick deadzone: the Settings screen’s filter changed (the
    /// bindings were not touched).</summary>
    public static void ApplyDeadzone()
    {
        Initialise();
        float dz = GameSettings.StickDeadzone;

        foreach (InputBindings.Entry entry in Catalogue)
        {
            if (entry.Stick && InputMap.HasAction(entry.Action))
            {
                InputMap.ActionSetDeadzone(entry.Action, dz);
            }
        }
    }

    /// <summary>Other actions already bound to <paramref name="bind"/> in this set, whose contexts can
    /// share a press with <paramref name="action"/>: the caller's to enumerate and to show.</summary>
    public static IEnumerable<Entry> ConflictsFor(BindingSet set, string action, Bind bind)
    {
        Entry self = Find(action);

        foreach (Entry other in Catalogue)
        {
            // An uncatalogued action yields no conflicts. The match checks all three slots of the
            // other row. Results are lazy, so the set is read when the caller enumerates, not when
            // this is called.
            if (other.Action != action && self != null && Overlap(self.Context, other.Context) && Array.IndexOf(set[other.Action], bind) >= 0)
            {
                yield return other;
            }
        }
    }

    // Only same (or global) contexts share a press, so vehicle keys don't flag on-foot keys.
    private static bool Overlap(Context a, Context b) =>
        a == Context.Global || b == Context.Global || a == b;

    /// <summary>
    /// Both rows must hold at least SlotCount entries; rows created by BindingSet's indexer do.
    /// </summary>
    private static bool Same(Bind?[] a, Bind?[] b)
    {
        for (int i = 0; i < SlotCount; i++)
        {
            if (!Nullable.Equals(a[i], b[i]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Test isolation (Experiments/008): drop the memoised defaults so the next Initialise
    /// recaptures from the live InputMap.</summary>
    internal static void ResetForTests()
    {
        // With _defaults null, the next Initialise samples InputMap again. That includes any
        // events a previous Apply left there.
        _defaults = null;
        _current = null;
    }
}

/// <summary>A set of bindings: per action, the keyboard slots and the gamepad slot.</summary>
public sealed class BindingSet
{
    /// <summary>Slot 0..KeySlots-1: keys. slot PadSlot: gamepad. Null = explicitly unbound.</summary>
    public Bind?[] this[string action]
    {
        get
        {
            // Reading an action that has no row creates and stores an all-null row. A lookup
            // therefore adds the action as fully unbound.
            if (!_slots.TryGetValue(action, out Bind?[] row))
            {
                row = new Bind?[InputBindings.SlotCount];
                _slots[action] = row;
            }

            return row;
        }
        // Stores the caller's array itself, not a copy, so later writes to that array change this
        // set.
        set => _slots[action] = value;
    }

    public BindingSet Clone()
    {
        BindingSet copy = new();

        foreach ((string action, Bind?[] row) in _slots)
        {
            // Each row array is copied, so the clone's slots change independently of this set's.
            copy._slots[action] = (Bind?[])row.Clone();
        }

        return copy;
    }

    /// <summary>Restore one device to its defaults, leaving the other untouched (Experiments/010).</summary>
    public void ResetDevice(BindingSet from, bool pad)
    {
        // The pad slot follows the key slots: ask, do not hard-code its index.
        foreach (InputBindings.Entry e in InputBindings.Catalogue)
        {
            // Reading through the indexer creates rows for actions this set lacks, so every
            // catalogued action ends up with a row.
            Bind?[] mine = this[e.Action];
            Bind?[] theirs = from[e.Action];

            for (int s = 0; s < InputBindings.SlotCount; s++)
            {
                // With pad true only slot PadSlot (2) is copied; with pad false, slots 0 and 1.
                if ((s == InputBindings.PadSlot) == pad)
                {
                    mine[s] = theirs[s];
                }
            }
        }
    }

    readonly Dictionary<string, Bind?[]> _slots = [];
}
