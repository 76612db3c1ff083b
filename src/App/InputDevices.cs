using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Zalteno.Core.App;

/// <summary>A connected gamepad: its id while connected, its name, its guid, and the two numbers that identify its maker and model.</summary>
/// <remarks>The guid is the stable key here because an id changes every time the pad is plugged in.</remarks>
public readonly record struct PadInfo(int Id, string Name, string Guid, int Vendor, int Product, bool XInput);

/// <summary>How a pad's buttons are named, taken from who makes it.</summary>
/// <remarks>SDL's gamepad model puts the same buttons in the same places under all three, so these are labels, and a binding made on one works on the others.</remarks>
public enum PadStyle { Xbox, PlayStation, Nintendo }

/// <summary>Where a pad's style came from, which the picker shows beside it so a guess does not look like a claim.</summary>
public enum StyleSource { Chosen, Maker, XInput, Guess, Name }

/// <summary>Whether the player is driving the game on a gamepad right now, which switches the prompts on screen, and the gamepads plugged in, told apart by their names.</summary>
/// <remarks>
/// A pad's button layout is the one the player chose for it; failing that, the one its maker's vendor id points at; failing that, the one its
/// name points at; and failing all of these, an Xbox controller's.
/// </remarks>
public static partial class InputDevices
{
    /// <summary>How far the mouse must move in one event, in pixels, before it counts as the player switching to it.</summary>
    private const float MouseSwitchPixels = 6f;

    /// <summary>How far a stick or trigger must be pushed before it counts as the player switching to the pad.</summary>
    private const float AxisSwitch = 0.5f;

    /// <summary>The config section holding the layouts the player chose.</summary>
    private const string ChoiceSection = "pad_layouts";

    /// <summary>Who makes a pad, by USB vendor id.</summary>
    private const int VendorMicrosoft = 0x045E;
    private const int VendorSony = 0x054C;
    private const int VendorNintendo = 0x057E;

    /// <summary>8BitDo's own vendor id; its pads come in both Xbox and Nintendo layouts.</summary>
    private const int Vendor8BitDo = 0x2DC8;

    /// <summary>8BitDo pads that present as an Xbox controller, by product id.</summary>
    private static readonly int[] EightBitDoXboxPrint = { 0x2002, 0x310A };

    /// <summary>Set by <see cref="Watch"/>, so it runs once.</summary>
    private static bool _watching;

    /// <summary>The gamepad last connected or last used; -1 with none.</summary>
    public static int ActivePad { get; private set; } = -1;

    /// <summary>Fires when the prompts on screen would change: a pad connected or gone, a layout chosen, or the player switching between pad and keyboard and mouse.</summary>
    public static event Action Changed;

    /// <summary>Fires when a gamepad is plugged in or out, with its name (or "Controller" when it is gone) and whether it is in.</summary>
    public static event Action<string, bool> Connection;

    /// <summary>Whether the controller is driving the game now, as opposed to the mouse and keyboard.</summary>
    public static bool UsingPad { get; private set; }

    /// <summary>The gamepad button or stick the player last reached for.</summary>
    public static Bind? LastPadInput { get; private set; }

    /// <summary>What the player chose for each gamepad, by guid.</summary>
    private static readonly Dictionary<string, PadStyle> Chosen = new();

    /// <summary>Which gamepads are plugged in now, with the names they gave.</summary>
    public static IReadOnlyList<(int Id, string Name)> Connected
    {
        get
        {
            // A fresh list is built on every read, a snapshot that does not follow later
            // connections.
            var list = new List<(int, string)>();
            foreach (var id in Input.GetConnectedJoypads()) list.Add((id, Input.GetJoyName(id)));
            return list;
        }
    }

    /// <summary>The style of the active pad, or of the first connected one; Xbox with none.</summary>
    public static PadStyle Style
    {
        get
        {
            // A forced test style wins over every connected pad.
            if (StyleForTests is { } forced) return forced;
            // With no active pad, the first connected one stands in.
            var pad = ActivePad >= 0 ? ActivePad : FirstConnected();
            return pad < 0 ? PadStyle.Xbox : StyleOf(Info(pad)).Style;
        }
    }

    /// <summary>What each connected pad reports, ready for the settings window to say which is which.</summary>
    public static PadInfo Info(int id)
    {
        var info = Input.GetJoyInfo(id);
        // A missing key, or one that is not a number, reads as 0. That matches none of the vendor
        // ids, so Guess falls through to the name.
        int Number(string key) => info.ContainsKey(key) && int.TryParse(info[key].AsString(), out var n) ? n : 0;
        // XInput is true whenever the key is present, whatever its value.
        return new PadInfo(id, Input.GetJoyName(id), Input.GetJoyGuid(id), Number("vendor_id"), Number("product_id"), info.ContainsKey("xinput_index"));
    }

    /// <summary>The style a pad is taken for, and whether that is a choice or a reading of its maker and name.</summary>
    public static (PadStyle Style, StyleSource Source) StyleOf(PadInfo pad) =>
        Chosen.TryGetValue(pad.Guid, out var chosen) ? (chosen, StyleSource.Chosen) : Guess(pad.Name, pad.Vendor, pad.Product);

    /// <summary>The layout the player chose for this pad, or null when they chose none.</summary>
    public static PadStyle? ChoiceFor(string guid) => Chosen.TryGetValue(guid, out var style) ? style : null;

    /// <summary>Names the layout a pad's buttons are, or with none, goes back to reading its name.</summary>
    public static void Choose(string guid, PadStyle? style)
    {
        // Choosing what is already chosen, or clearing a pad with no choice, changes no prompt, so
        // Changed does not fire.
        if (ChoiceFor(guid) == style) return;
        // A null style drops the choice, so StyleOf goes back to Guess.
        if (style is { } chosen) Chosen[guid] = chosen;
        else Chosen.Remove(guid);
        Changed?.Invoke();
    }

    /// <summary>The style a pad's name and maker point at, and whether that is from the maker, the name, or only the Xbox guess an unrecognised one falls to.</summary>
    public static (PadStyle Style, StyleSource Source) Guess(string name, int vendor = 0, int product = 0)
    {
        var lower = name.ToLowerInvariant();
        // The maker's vendor id first where it settles the layout; Microsoft's is only asked after the names.
        switch (vendor)
        {
            case VendorSony: return (PadStyle.PlayStation, StyleSource.Maker);
            case VendorNintendo: return (PadStyle.Nintendo, StyleSource.Maker);
            case Vendor8BitDo:
                // An 8BitDo pad is Xbox when its product id is listed or its name says so, and
                // Nintendo otherwise.
                return (EightBitDoXboxPrint.Contains(product) || EightBitDoXboxName(lower) ? PadStyle.Xbox : PadStyle.Nintendo, StyleSource.Maker);
        }
        // PlayStation names are tried before Nintendo ones, so a name matching both reads as
        // PlayStation.
        if (lower.Contains("dualsense") || lower.Contains("dualshock") || lower.Contains("playstation")
            || lower.Contains("ps4") || lower.Contains("ps5") || lower.Contains("ps3") || lower.Contains("sony"))
            return (PadStyle.PlayStation, StyleSource.Name);
        if (lower.Contains("nintendo") || lower.Contains("switch") || lower.Contains("joy-con") || lower.Contains("pro controller"))
            return (PadStyle.Nintendo, StyleSource.Name);
        // 8BitDo pads are Nintendo-style unless their name says Xbox.
        if (lower.Contains("8bitdo"))
            return (EightBitDoXboxName(lower) ? PadStyle.Xbox : PadStyle.Nintendo, StyleSource.Name);
        if (vendor == VendorMicrosoft) return (PadStyle.Xbox, StyleSource.Maker);
        // An Xbox name changes only the source shown, never the style, because every pad that
        // reaches here is Xbox.
        return (PadStyle.Xbox, lower.Contains("xbox") || lower.Contains("xinput") ? StyleSource.XInput : StyleSource.Guess);
    }

    /// <summary>
    /// Expects a name that is already lowercased; "Ultimate 2" in capitals would not match.
    /// </summary>
    private static bool EightBitDoXboxName(string lowerName) => lowerName.Contains("xbox") || lowerName.Contains("ultimate 2");

    /// <summary>Restores the layouts the player chose for gamepads, keyed by guid.</summary>
    public static void LoadChoices(string path)
    {
        // Cleared first, so a missing file or section leaves no choices behind from an earlier
        // load.
        Chosen.Clear();
        var cfg = new ConfigFile();
        if (cfg.Load(path) != Error.Ok || !cfg.HasSection(ChoiceSection)) return;
        // Values are matched ignoring case, since SaveChoices writes them lowercased. A value that
        // names no style is skipped.
        foreach (var guid in cfg.GetSectionKeys(ChoiceSection))
            if (Enum.TryParse<PadStyle>(cfg.GetValue(ChoiceSection, guid, new Variant()).AsString(), ignoreCase: true, out var style))
                Chosen[guid] = style;
    }

    /// <summary>Writes the layouts the player chose for pads to the config file, leaving whatever else is in it.</summary>
    public static void SaveChoices(string path)
    {
        var cfg = new ConfigFile();
        // A file that fails to load starts empty. When it does load, its other sections are kept.
        cfg.Load(path);
        // The section is rebuilt from Chosen, so a choice removed since the last save is gone from
        // the file.
        if (cfg.HasSection(ChoiceSection)) cfg.EraseSection(ChoiceSection);
        foreach (var (guid, style) in Chosen) cfg.SetValue(ChoiceSection, guid, style.ToString().ToLowerInvariant());
        UserPaths.EnsureFor(path);
        var error = cfg.Save(path);
        // A failed save is only logged, and the choices stay in memory.
        if (error != Error.Ok) GD.PrintErr($"InputDevices: cannot write {path}: {error}");
    }

    /// <summary>Watches the player's inputs and gamepad connections. Guarded so a second boot cannot connect them twice, which would announce every change two times over.</summary>
    public static void Watch(Node parent)
    {
        if (_watching) return;
        _watching = true;
        Input.JoyConnectionChanged += OnJoyConnectionChanged;
        // Set before any input arrives, so the prompts have a pad to name from boot.
        ActivePad = FirstConnected();
        foreach (var id in Input.GetConnectedJoypads()) PrintPad(Info(id), "found");
        // ProcessMode Always keeps the watcher seeing input while the tree is paused.
        parent.AddChild(new Watcher { Name = "InputDeviceWatcher", ProcessMode = Node.ProcessModeEnum.Always });
    }

    /// <summary>One line per gamepad in the log, at connection or boot.</summary>
    private static void PrintPad(PadInfo pad, string what)
    {
        var (style, source) = StyleOf(pad);
        GD.Print($"[input] gamepad {pad.Id} {what}: {pad.Name} (vendor {pad.Vendor:x4}, product {pad.Product:x4}{(pad.XInput ? ", x-input" : "")}, guid {pad.Guid}): {style} names, {source.ToString().ToLowerInvariant()}");
    }

    /// <summary>
    /// This is the first id the engine lists, or -1 with no pad.
    /// </summary>
    private static int FirstConnected() => Input.GetConnectedJoypads() is { Count: > 0 } pads ? pads[0] : -1;

    private static void OnJoyConnectionChanged(long device, bool connected)
    {
        // A pad that is gone is announced by this generic name.
        var name = "Controller";
        if (connected)
        {
            var pad = Info((int)device);
            name = pad.Name;
            PrintPad(pad, "connected");
            // A pad just plugged in becomes the active one, even while another is in use.
            ActivePad = (int)device;
        }
        else
        {
            GD.Print($"[input] gamepad {device} disconnected");
            // Losing any other pad leaves the active one as it is.
            if (ActivePad == device)
            {
                ActivePad = FirstConnected();
                // With no pad left, the prompts go back to keyboard and mouse, and Changed below
                // announces it.
                if (ActivePad < 0) UsingPad = false;
            }
        }
        // Connection fires before Changed.
        Connection?.Invoke(name, connected);
        Changed?.Invoke();
    }

    /// <summary>Tells from an input event whether the player is on the pad or on the keyboard and mouse, and raises <see cref="Changed"/> when that switches.</summary>
    public static void Observe(InputEvent e)
    {
        // Releases, small stick moves and small mouse moves give null and leave the state alone. A
        // stick at 0.3 does not switch, but at 0.5 it does. A mouse move of (3, 4) is 5 pixels and
        // does not switch, while (6, 0) does.
        bool? usingPad = e switch
        {
            InputEventJoypadButton pad when pad.Pressed => true,
            InputEventJoypadMotion axis when Mathf.Abs(axis.AxisValue) >= AxisSwitch => true,
            InputEventKey key when key.Pressed => false,
            InputEventMouseButton button when button.Pressed => false,
            InputEventMouseMotion motion when motion.Relative.Length() >= MouseSwitchPixels => false,
            _ => null,
        };
        if (usingPad is not { } now) return;
        if (now)
        {
            // An axis that gets here is past 0.5, so FromEvent never treats it as at rest.
            LastPadInput = Bind.FromEvent(e);
            // The pad the player last used becomes the active one.
            ActivePad = e.Device;
        }
        // Changed fires only on a switch, not on every event.
        if (UsingPad != now)
        {
            UsingPad = now;
            Changed?.Invoke();
        }
    }

    /// <summary>This state is static, so it outlives each test: reset it before asserting guessed prompts.</summary>
    internal static void ResetForTests()
    {
        // ActivePad and the chosen layouts are left as they are.
        UsingPad = false;
        LastPadInput = null;
        StyleForTests = null;
    }

    /// <summary>Forces the style the pad is taken for, so a test does not depend on which gamepads are plugged into whatever runs it.</summary>
    /// <remarks>Clear it afterwards, or the next test reads the one this left behind.</remarks>
    internal static PadStyle? StyleForTests { get; set; }

    private sealed partial class Watcher : Node
    {
        /// <summary>
        /// _Input sees events before the GUI can consume them, so clicks on controls still switch
        /// the prompts.
        /// </summary>
        public override void _Input(InputEvent e) => InputDevices.Observe(e);
    }
}
