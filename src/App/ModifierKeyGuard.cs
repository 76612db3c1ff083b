using System;
using System.Runtime.InteropServices;
using Godot;

namespace Zalteno.Core.App;

/// <summary>
/// Releases modifier keys that Godot still considers held after the OS has released them.
/// On Windows the OS key state is polled every frame while the window is focused, and
/// every held modifier and pressed action is released when application focus changes.
/// </summary>
public sealed partial class ModifierKeyGuard : Node
{
    internal static readonly (Key Key, int VKey)[] Modifiers =
    {
        (Key.Shift, 0x10), (Key.Ctrl, 0x11), (Key.Alt, 0x12), (Key.Meta, 0x5B),
    };

    private static readonly bool Windows = OperatingSystem.IsWindows();

    private const int VkRWin = 0x5C;

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    public override void _Ready()
    {
        // Always keeps polling while the tree is paused; GetAsyncKeyState exists only on Windows,
        // so polling runs only there.
        ProcessMode = ProcessModeEnum.Always;
        SetProcess(Windows);
    }

    public override void _Notification(int what)
    {
        // Both directions release everything, since a key-up sent while another window had focus
        // never reaches Godot.
        if (what == NotificationApplicationFocusOut || what == NotificationApplicationFocusIn)
        {
            ReleaseAll();
        }
    }

    public override void _Process(double delta)
    {
        // Unfocused windows are skipped; the focus change already released everything.
        if (!DisplayServer.WindowIsFocused(0))
        {
            return;
        }
        Reconcile(OsKeyDown);
    }

    /// <summary>Releases every held modifier the OS reports up. Returns how many.</summary>
    internal static int Reconcile(Func<Key, bool> osDown)
    {
        int released = 0;
        foreach ((Key key, _) in Modifiers)
        {
            if (GodotHolds(key) && !osDown(key))
            {
                Release(key);
                released++;
            }
        }
        return released;
    }

    /// <summary>
    /// Releases every held modifier and every action Godot still considers pressed.
    /// </summary>
    internal static void ReleaseAll()
    {
        foreach ((Key key, _) in Modifiers)
        {
            if (GodotHolds(key))
            {
                Release(key);
            }
        }
        foreach (StringName action in InputMap.GetActions())
        {
            if (Input.IsActionPressed(action))
            {
                Input.ActionRelease(action);
            }
        }
    }

    private static bool GodotHolds(Key key) =>
        Input.IsKeyPressed(key) || Input.IsPhysicalKeyPressed(key);

    /// <summary>
    /// Keycode, physical keycode and label are all set so both the logical and the physical pressed
    /// checks see the release.
    /// </summary>
    private static void Release(Key key) =>
        Input.ParseInputEvent(new InputEventKey
        {
            Keycode = key,
            PhysicalKeycode = key,
            KeyLabel = key,
            Pressed = false,
        });

    private static bool OsKeyDown(Key key)
    {
        foreach ((Key modifier, int vKey) in Modifiers)
        {
            if (modifier == key)
            {
                // The high bit of GetAsyncKeyState is set while the key is down at the time of the
                // call.
                bool down = (GetAsyncKeyState(vKey) & 0x8000) != 0;
                if (key == Key.Meta)
                {
                    // Either Windows key counts as Meta.
                    down |= (GetAsyncKeyState(VkRWin) & 0x8000) != 0;
                }
                return down;
            }
        }
        // A key missing from the table reports down, so Reconcile never releases it.
        return true;
    }
}
