using System.Linq;
using Godot;

namespace Zalteno.Core.App;

/// <summary>What an action is bound to. A record so two binds are equal when their fields are.</summary>
/// <remarks><c>Sign</c> tells which way a pad axis counts (-1 its negative side, as the left stick left).</remarks>
public readonly record struct Bind(BindKind Kind, int Code, KeyMods Mods = KeyMods.None, int Sign = 0)
{
    /// <summary>Whether this is a gamepad button or axis.</summary>
    public bool IsPad => Kind is BindKind.PadButton or BindKind.PadAxis;

    /// <param name="key">A physical key code, so the binding is the key's position on the board in any layout.</param>
    public static Bind Key(Key key, KeyMods mods = KeyMods.None) =>
        new(BindKind.Key, (int)key, mods);

    public static Bind Mouse(MouseButton button, KeyMods mods = KeyMods.None) =>
        new(BindKind.Mouse, (int)button, mods);

    public static Bind PadButton(JoyButton button) => new(BindKind.PadButton, (int)button);

    /// <param name="sign">Negative for the axis's negative side, anything else for its positive side.</param>
    public static Bind PadAxis(JoyAxis axis, int sign) => new(BindKind.PadAxis, (int)axis, Sign: sign < 0 ? -1 : 1);

    /// <summary>What input would be bound from this event, or null: anything that is not a key, a button or an axis, and the axes that are at rest.</summary>
    public static Bind? FromEvent(InputEvent e)
    {
        switch (e)
        {
            // The physical key first; the keycode when an event carries none.
            case InputEventKey key: return Key(key.PhysicalKeycode != Godot.Key.None ? key.PhysicalKeycode : key.Keycode, ModsOf(key));
            case InputEventMouseButton mouse: return Mouse(mouse.ButtonIndex, ModsOf(mouse));
            case InputEventJoypadButton pad: return PadButton(pad.ButtonIndex);
            // Anything this close to zero is an axis at rest and binds nothing. The side comes
            // from the push, so -0.8 on the left stick's X binds its left side.
            case InputEventJoypadMotion axis when Mathf.Abs(axis.AxisValue) > 0.0001f:
                return PadAxis(axis.Axis, axis.AxisValue < 0 ? -1 : 1);
            default: return null;
        }
    }

    /// <summary>The modifier keys an input carries, mapped to the record's own flags.</summary>
    public static KeyMods ModsOf(InputEventWithModifiers e) =>
        (e.ShiftPressed ? KeyMods.Shift : 0) | (e.CtrlPressed ? KeyMods.Ctrl : 0)
        | (e.AltPressed ? KeyMods.Alt : 0) | (e.MetaPressed ? KeyMods.Meta : 0);

    /// <summary>An input event carrying this binding: a mouse button pressed, an axis pushed fully to the sign's side.</summary>
    public InputEvent ToEvent()
    {
        switch (Kind)
        {
            case BindKind.Key:
                // Only the physical keycode is set, matching Key's rule that a binding is a
                // position on the board. Device -1 is Godot's value for all devices, so the event
                // matches input from any device.
                var key = new InputEventKey { Device = -1, PhysicalKeycode = (Key)Code };
                SetMods(key);
                return key;
            case BindKind.Mouse:
                var mouse = new InputEventMouseButton { Device = -1, ButtonIndex = (MouseButton)Code, Pressed = true };
                SetMods(mouse);
                return mouse;
            case BindKind.PadButton:
                return new InputEventJoypadButton { Device = -1, ButtonIndex = (JoyButton)Code };
            default:
                // The axis at the extreme on the side the sign names: the event a full push of the stick sends, so a binding to it is the same thing as pushing it that far.
                return new InputEventJoypadMotion { Device = -1, Axis = (JoyAxis)Code, AxisValue = Sign < 0 ? -1 : 1 };
        }
    }

    /// <summary>
    /// Each of the four flags is written, set or cleared, so the event carries exactly the record's
    /// modifiers.
    /// </summary>
    private void SetMods(InputEventWithModifiers e)
    {
        e.ShiftPressed = Mods.HasFlag(KeyMods.Shift);
        e.CtrlPressed = Mods.HasFlag(KeyMods.Ctrl);
        e.AltPressed = Mods.HasFlag(KeyMods.Alt);
        e.MetaPressed = Mods.HasFlag(KeyMods.Meta);
    }

    /// <summary>
    /// This is the stored text form that TryParse reads back. Modifiers come in the fixed order
    /// shift, ctrl, alt, meta, pad inputs carry none, and an axis's side is its own field.
    /// Bind.PadButton(JoyButton.A) gives "padbtn:0", and the left stick up gives "padaxis:1:-".
    /// </summary>
    public override string ToString()
    {
        var mods = (Mods.HasFlag(KeyMods.Shift) ? "+shift" : "") + (Mods.HasFlag(KeyMods.Ctrl) ? "+ctrl" : "")
            + (Mods.HasFlag(KeyMods.Alt) ? "+alt" : "") + (Mods.HasFlag(KeyMods.Meta) ? "+meta" : "");
        return Kind switch
        {
            BindKind.Key => $"key:{Code}{mods}",
            BindKind.Mouse => $"mouse:{Code}{mods}",
            BindKind.PadButton => $"padbtn:{Code}",
            _ => $"padaxis:{Code}:{(Sign < 0 ? "-" : "+")}",
        };
    }

    /// <summary>Reads back <see cref="ToString"/>; false on anything else, and the caller keeps the default.</summary>
    public static bool TryParse(string text, out Bind bind)
    {
        bind = default;
        // Trimmed and lowercased, so " Key:32+SHIFT " reads the same as "key:32+shift".
        var parts = text.Trim().ToLowerInvariant().Split(':');
        // Text with no colon, the empty string included, has no code.
        if (parts.Length < 2) return false;
        var bits = parts[1].Split('+');
        // The code is whatever comes before the first '+'. A missing or negative number fails the
        // whole parse.
        if (!int.TryParse(bits[0], out var code) || code < 0) return false;
        var mods = KeyMods.None;
        // An unknown modifier name adds nothing rather than failing, so "key:32+foo" is key 32
        // alone. Modifiers parsed here are dropped for the pad kinds.
        foreach (var mod in bits.Skip(1))
            mods |= mod switch { "shift" => KeyMods.Shift, "ctrl" => KeyMods.Ctrl, "alt" => KeyMods.Alt, "meta" => KeyMods.Meta, _ => KeyMods.None };
        switch (parts[0])
        {
            // Pad buttons are numbered below 26.
            case "padbtn" when code < 26: bind = new Bind(BindKind.PadButton, code); return true;
            // Zero is rejected for keys and mouse buttons, since it names no key or button.
            case "key" when code > 0: bind = new Bind(BindKind.Key, code, mods); return true;
            case "mouse" when code > 0: bind = new Bind(BindKind.Mouse, code, mods); return true;
            // The six axes a stick or trigger actually is.
            case "padaxis" when parts.Length == 3 && code < 6 && parts[2] is "+" or "-":
                bind = new Bind(BindKind.PadAxis, code, Sign: parts[2] == "-" ? -1 : 1);
                return true;
            default: return false;
        }
    }

    /// <summary>How an action reads to a player. A button reads as its name on that controller's own face, a key as what it says on the board.</summary>
    /// <param name="style">Which controller's buttons the pad's are named after; a key or the mouse is the same whatever it says.</param>
    public string Label(PadStyle style = PadStyle.Xbox) => Kind switch
    {
        BindKind.Key => ModLabel() + KeyName((Key)Code),
        BindKind.Mouse => ModLabel() + (MouseButton)Code switch
        {
            MouseButton.Left => "Left Mouse",
            MouseButton.Right => "Right Mouse",
            MouseButton.Middle => "Middle Mouse",
            MouseButton.WheelUp => "Wheel Up",
            MouseButton.WheelDown => "Wheel Down",
            MouseButton.WheelLeft => "Wheel Left",
            MouseButton.WheelRight => "Wheel Right",
            MouseButton.Xbutton1 => "Mouse 4",
            MouseButton.Xbutton2 => "Mouse 5",
            _ => $"Mouse {Code}",
        },
        BindKind.PadButton => PadButtonName((JoyButton)Code, style),
        _ => PadAxisName((JoyAxis)Code, Sign, style),
    };

    /// <summary>
    /// The label's order is Ctrl, Shift, Alt, Meta, which differs from the text form's. With both
    /// flags on S this reads "Ctrl + Shift + S".
    /// </summary>
    private string ModLabel() =>
        (Mods.HasFlag(KeyMods.Ctrl) ? "Ctrl + " : "") + (Mods.HasFlag(KeyMods.Shift) ? "Shift + " : "")
        + (Mods.HasFlag(KeyMods.Alt) ? "Alt + " : "") + (Mods.HasFlag(KeyMods.Meta) ? "Meta + " : "");

    /// <summary>What a key says on the board in the current layout, resolved from its physical position, or the physical key's own name when that gives nothing.</summary>
    public static string KeyName(Key physical)
    {
        var key = physical;
        if (DisplayServer.GetName() != "headless")
        {
            // Headless has no keyboard layout to ask.
            var mapped = DisplayServer.KeyboardGetKeycodeFromPhysical(physical);
            // When no key sits at that position in the layout, the physical key itself is named.
            if (mapped != Godot.Key.None) key = mapped;
        }
        // An empty name from the mapped key falls back to the physical key's name.
        return OS.GetKeycodeString(key) is { Length: > 0 } named ? named : OS.GetKeycodeString(physical);
    }

    /// <summary>The name a player knows the button by on that controller, which for the four face buttons can be any of three.</summary>
    public static string PadButtonName(JoyButton button, PadStyle style) => button switch
    {
        JoyButton.A => style switch { PadStyle.PlayStation => "Cross", PadStyle.Nintendo => "B", _ => "A" },
        JoyButton.B => style switch { PadStyle.PlayStation => "Circle", PadStyle.Nintendo => "A", _ => "B" },
        JoyButton.X => style switch { PadStyle.PlayStation => "Square", PadStyle.Nintendo => "Y", _ => "X" },
        JoyButton.Y => style switch { PadStyle.PlayStation => "Triangle", PadStyle.Nintendo => "X", _ => "Y" },
        JoyButton.LeftShoulder => style switch { PadStyle.PlayStation => "L1", PadStyle.Nintendo => "L", _ => "LB" },
        JoyButton.RightShoulder => style switch { PadStyle.PlayStation => "R1", PadStyle.Nintendo => "R", _ => "RB" },
        JoyButton.Back => style switch { PadStyle.PlayStation => "Share", PadStyle.Nintendo => "−", _ => "View" },
        JoyButton.Start => style switch { PadStyle.PlayStation => "Options", PadStyle.Nintendo => "+", _ => "Menu" },
        JoyButton.LeftStick => "L3",
        JoyButton.RightStick => "R3",
        JoyButton.Guide => "Home",
        JoyButton.DpadUp => "D-pad Up",
        JoyButton.DpadDown => "D-pad Down",
        JoyButton.DpadLeft => "D-pad Left",
        JoyButton.DpadRight => "D-pad Right",
        JoyButton.Misc1 => "Capture",
        JoyButton.Paddle1 => "Paddle 1",
        JoyButton.Paddle2 => "Paddle 2",
        JoyButton.Paddle3 => "Paddle 3",
        JoyButton.Paddle4 => "Paddle 4",
        JoyButton.Touchpad => "Touchpad",
        _ => $"Button {(int)button}",
    };

    /// <summary>
    /// On the Y axes the negative side is up. Triggers read the same whatever the sign. An axis
    /// outside the six reads as its number and side, as in "Axis 7+".
    /// </summary>
    public static string PadAxisName(JoyAxis axis, int sign, PadStyle style) => axis switch
    {
        JoyAxis.LeftX => sign < 0 ? "Left Stick Left" : "Left Stick Right",
        JoyAxis.LeftY => sign < 0 ? "Left Stick Up" : "Left Stick Down",
        JoyAxis.RightX => sign < 0 ? "Right Stick Left" : "Right Stick Right",
        JoyAxis.RightY => sign < 0 ? "Right Stick Up" : "Right Stick Down",
        JoyAxis.TriggerLeft => style switch { PadStyle.PlayStation => "L2", PadStyle.Nintendo => "ZL", _ => "LT" },
        JoyAxis.TriggerRight => style switch { PadStyle.PlayStation => "R2", PadStyle.Nintendo => "ZR", _ => "RT" },
        _ => $"Axis {(int)axis}{(sign < 0 ? "−" : "+")}",
    };
}

/// <summary>What kind of input a <see cref="Bind"/> names.</summary>
public enum BindKind
{
    Key,
    Mouse,
    PadButton,
    PadAxis,
}

/// <summary>The modifier keys held with a key or mouse binding.</summary>
[System.Flags]
public enum KeyMods
{
    None = 0,
    Shift = 1,
    Ctrl = 2,
    Alt = 4,
    Meta = 8,
}
