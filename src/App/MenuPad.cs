using Godot;

namespace Zalteno.Core.App;

/// <summary>
/// Everything a menu needs to be driven from the gamepad alone: actions that exist in every scene (UI_UP…, PAUSE, the bumpers), focus
/// going to the screen that was opened last, and the sticks doubling as D-pad and scrollbar.
/// </summary>
public static partial class MenuPad
{
    public const string PagePrev = "menu_page_prev";
    public const string PageNext = "menu_page_next";
    public const string Pause = "menu_pause";

    public const string TriggerLeft = "menu_trigger_left", TriggerRight = "menu_trigger_right";

    public const float RepeatDelay = 0.4f;
    public const float RepeatInterval = 0.09f;

    /// <summary>Past this the stick means a direction, under <see cref="StickRelease"/> it doesn't.</summary>
    public const float StickPush = 0.5f, StickRelease = 0.35f;
    public const float ScrollDeadzone = 0.2f, ScrollPixelsPerSecond = 1400f;
    static readonly string[] Directions = ["ui_up", "ui_down", "ui_left", "ui_right"];
    static readonly JoyButton[] MenuButtons = [JoyButton.A, JoyButton.B, JoyButton.Start, JoyButton.Back];

    public static void Ensure()
    {
        // Only the first call does anything, so calling it again adds nothing.
        if (_ensured) return; _ensured = true;
        // Device -1 matches every pad.
        AddEvent("ui_accept", new InputEventJoypadButton { Device = -1, ButtonIndex = JoyButton.A });
        AddEvent("ui_cancel", new InputEventJoypadButton { Device = -1, ButtonIndex = JoyButton.B });
        // the driver steps focus for the stick itself, so the engine's own stick mapping on the ui_* directions is taken out
        foreach (var a in Directions)
            if (InputMap.HasAction(a))
            {
                var drop = new System.Collections.Generic.List<InputEvent>();
                foreach (var e in InputMap.ActionGetEvents(a)) if (e is InputEventJoypadMotion) drop.Add(e);
                foreach (var e in drop) InputMap.ActionEraseEvent(a, e);
            }
        AddEvent(PagePrev, new InputEventJoypadButton { Device = -1, ButtonIndex = JoyButton.LeftShoulder });
        AddEvent(PageNext, new InputEventJoypadButton { Device = -1, ButtonIndex = JoyButton.RightShoulder });
        AddEvent(Pause, new InputEventJoypadButton { Device = -1, ButtonIndex = JoyButton.Start });
        // The low deadzone lets a light pull on the trigger count.
        AddEvent(TriggerLeft, new InputEventJoypadMotion { Device = -1, Axis = JoyAxis.TriggerLeft, AxisValue = 1 }, 0.08f);
        AddEvent(TriggerRight, new InputEventJoypadMotion { Device = -1, Axis = JoyAxis.TriggerRight, AxisValue = 1 }, 0.08f);
    }

    /// <summary>Never adds an event the action already has, so a binding that is already there survives <see cref="Ensure"/>.</summary>
    static void AddEvent(string action, InputEvent e, float deadzone = 0.5f)
    {
        // The deadzone applies only when the action is created here. An existing action keeps its
        // own.
        if (!InputMap.HasAction(action)) InputMap.AddAction(action, deadzone);
        foreach (var have in InputMap.ActionGetEvents(action))
            if (have.IsMatch(e)) return;
        InputMap.ActionAddEvent(action, e);
    }

    static bool _ensured, _watching;

    /// <summary>Adds the node that ticks the pad under <paramref name="parent"/>; only the first call adds it.</summary>
    public static void Watch(Node parent)
    {
        Ensure();
        if (_watching) return; _watching = true;
        // Processing Always keeps the pad working while the tree is paused.
        parent.AddChild(new Driver { Name = "MenuPadDriver", ProcessMode = Node.ProcessModeEnum.Always });
    }

    /// <summary>What it's called on screen, in the current pad style.</summary>
    public static string Name(JoyButton button) => Bind.PadButtonName(button, InputDevices.Style).ToUpperInvariant();
    public static string Name(JoyAxis trigger) => Bind.PadAxisName(trigger, 1, InputDevices.Style).ToUpperInvariant();

    /// <summary>Escape on the keyboard or B on the pad.</summary>
    public static bool IsBack(InputEvent e) => e is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape }
        || e is InputEventJoypadButton { Pressed: true, ButtonIndex: JoyButton.B };

    public static bool IsPad(InputEvent e, JoyButton button) => e is InputEventJoypadButton b && b.Pressed && b.ButtonIndex == button;

    /// <summary>The direction a pressed ui_* action amounts to, for a pad button or an action event.</summary>
    public static Vector2I NavStep(InputEvent e)
    {
        // Keys and stick motion always give Zero. Up is checked first, then down, left and right.
        if ((e is InputEventJoypadButton or InputEventAction) && e.IsPressed())
            return e.IsAction("ui_up") ? Vector2I.Up : e.IsAction("ui_down") ? Vector2I.Down : e.IsAction("ui_left") ? Vector2I.Left : e.IsAction("ui_right") ? Vector2I.Right : Vector2I.Zero;
        return Vector2I.Zero;
    }

    public static bool MenuButtonHeld()
    {
        // True if any connected pad holds A, B, Start or Back.
        foreach (var pad in Input.GetConnectedJoypads())
            foreach (var button in MenuButtons)
                if (Input.IsJoyButtonPressed(pad, button)) return true;
        return false;
    }

    /// <summary>A direction held down steps focus around a menu: one step when it's first pressed, then — held past
    /// <see cref="RepeatDelay"/> — another step each <see cref="RepeatInterval"/>, counted in seconds rather than frames.</summary>
    public struct Repeater
    {
        Vector2I _held;
        float _wait;

        /// <param name="pressStepsItself">The opening press already steps focus on its own, so it isn't stepped here again.</param>
        /// <param name="dt">Seconds since the last call: repeats are counted against this.</param>
        public Vector2I Step(Vector2I held, bool pressStepsItself, float dt)
        {
            // Any change of direction, including letting go, starts over. The new direction gets
            // its own first step and a fresh RepeatDelay before it repeats.
            if (held != _held)
            {
                _held = held; _wait = RepeatDelay;
                return held != Vector2I.Zero && !pressStepsItself ? held : Vector2I.Zero;
            }
            if (held == Vector2I.Zero) return Vector2I.Zero;
            _wait -= dt;
            if (_wait > 0) return Vector2I.Zero;
            // Carrying the overshoot keeps the pace in seconds: with wait at -0.05 after a 0.1 s
            // frame, the next step comes 0.04 s later. The clamp at zero stops a long stall from
            // building up a backlog, so there is at most one step per call.
            _wait = Mathf.Max(_wait + RepeatInterval, 0);
            return held;
        }
    }

    /// <summary>
    /// Ticks the pad: steps focus with the D-pad and left stick, scrolls with the right stick, and drops the focus of a control that wants
    /// the mouse (a button, or one opted in with <see cref="IPadFocusDrop"/>) as soon as the pointer really moves.
    /// </summary>
    internal sealed partial class Driver : Node
    {
        Repeater _repeat;
        Vector2I _stick;

        public override void _Ready() => GetViewport().GuiFocusChanged += OnFocusChanged;

        public override void _Input(InputEvent @event)
        {
            if (Input.MouseMode == Input.MouseModeEnum.Captured) return;   // free-look owns everything here
            var focus = GetViewport().GuiGetFocusOwner();
            if (@event is InputEventMouseMotion motion)
            {
                // The 6-pixel threshold ignores jitter. While the left button is held the focus is
                // kept, so a press or drag isn't cut off.
                if (motion.Relative.Length() >= MouseSwitchPixels
                    && focus != null && DropOnMouse(focus) && focus.HasFocus() && !Input.IsMouseButtonPressed(MouseButton.Left))
                    focus.ReleaseFocus();
                return;
            }
            if (@event is not InputEventKey key || !key.Pressed) return;
            // Keys only matter here when nothing visible holds focus. The first direction then
            // lands focus instead of stepping, and the key is consumed only if focus actually
            // landed.
            if (focus != null && focus.IsVisibleInTree()) return;
            if (key.IsAction("ui_up") || key.IsAction("ui_down") || key.IsAction("ui_left") || key.IsAction("ui_right")
                || key.IsAction("ui_focus_next") || key.IsAction("ui_focus_prev"))
            {
                var screen = Front();
                if (screen != null && FocusFirst(screen)) GetViewport().SetInputAsHandled();
            }
        }

        public override void _Process(double delta)
        {
            // Clearing here makes a direction still held when free-look ends count as a fresh
            // press, not a repeat.
            if (Input.MouseMode == Input.MouseModeEnum.Captured) { _repeat = default; _stick = Vector2I.Zero; return; }
            var dx = 0; var dy = 0; var stick = Vector2.Zero; var select = false;
            foreach (var pad in Input.GetConnectedJoypads())
            {
                dx += (Input.IsJoyButtonPressed(pad, JoyButton.DpadRight) ? 1 : 0) - (Input.IsJoyButtonPressed(pad, JoyButton.DpadLeft) ? 1 : 0);
                dy += (Input.IsJoyButtonPressed(pad, JoyButton.DpadDown) ? 1 : 0) - (Input.IsJoyButtonPressed(pad, JoyButton.DpadUp) ? 1 : 0);
                var axis = new Vector2(Input.GetJoyAxis(pad, JoyAxis.LeftX), Input.GetJoyAxis(pad, JoyAxis.LeftY));
                // With several pads connected, the stick pushed furthest wins.
                if (axis.LengthSquared() > stick.LengthSquared()) stick = axis;
                select |= Input.IsJoyButtonPressed(pad, JoyButton.A);
            }
            dx = Mathf.Clamp(dx, -1, 1);
            // A diagonal on the D-pad counts as horizontal only. Both axes are clamped because
            // opposite presses on several pads add up.
            dy = dy != 0 && dx == 0 ? Mathf.Clamp(dy, -1, 1) : 0;
            _stick = StickDirection(stick, _stick);
            // The D-pad outranks the stick whenever both are in use.
            var d = dx != 0 || dy != 0 ? new Vector2I(dx, dy) : _stick;
            var focus = GetViewport().GuiGetFocusOwner();
            // With nothing visible focused, the first press lands on the front screen's first control instead of stepping.
            if ((d != Vector2I.Zero || select) && (focus == null || !focus.IsVisibleInTree()) && Front() is { } screen && FocusFirst(screen))
            { _repeat.Step(d, true, 0); return; }
            // Text fields and IPadRaw controls take the directions themselves. The repeater is
            // cleared so a direction held on leaving them counts as a new press.
            if (focus is IPadRaw or LineEdit or TextEdit) { _repeat = default; return; }
            // D-pad buttons are still bound to the ui_* actions, so the engine steps their first
            // press itself. The stick lost that binding in Ensure, so its first press is stepped
            // here.
            var step = _repeat.Step(d, dx != 0 || dy != 0, (float)delta);
            if (step != Vector2I.Zero) Send(step);
            ScrollWithRightStick(focus, (float)delta);
        }

        /// <summary>The right stick scrolls the scroll area holding the focused control, or failing that the front screen's biggest
        /// scrollable area. Squared past the deadzone so a gentle nudge crawls and a full push covers the distance.</summary>
        void ScrollWithRightStick(Control owner, float dt)
        {
            var y = 0f;
            foreach (var pad in Input.GetConnectedJoypads())
            { var v = Input.GetJoyAxis(pad, JoyAxis.RightY); if (Mathf.Abs(v) > Mathf.Abs(y)) y = v; }
            if (Mathf.Abs(y) < ScrollDeadzone || Front() is not { } screen) return;
            ScrollContainer scroll = null;
            // The nearest surrounding area that can actually scroll wins, and ones too short are
            // passed over.
            for (var parent = owner?.GetParent(); parent != null && scroll == null; parent = parent.GetParent())
                if (parent is ScrollContainer s && CanScroll(s)) scroll = s;
            scroll ??= LargestScroll(screen);
            if (scroll == null) return;
            // Squaring keeps the sign. At 0.5 that gives 0.25 × 1400 = 350 px/s, and a full push
            // gives 1400 px/s, about 23 px per frame at 60 fps.
            var speed = Mathf.Sign(y) * y * y * ScrollPixelsPerSecond;
            scroll.ScrollVertical += Mathf.RoundToInt(speed * dt);
        }

        /// <summary>Visible and long enough to have somewhere to go.</summary>
        static bool CanScroll(ScrollContainer scroll) => scroll.IsVisibleInTree() && scroll.GetVScrollBar().MaxValue - scroll.GetVScrollBar().Page > 1;

        static ScrollContainer LargestScroll(Node root)
        {
            ScrollContainer best = null; var widest = 0f;
            var stack = new System.Collections.Generic.Stack<Node>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var n = stack.Pop();
                if (n is ScrollContainer s && CanScroll(s))
                { var area = s.Size.X * s.Size.Y; if (area > widest) { best = s; widest = area; } }
                foreach (var child in n.GetChildren())
                    if (child is not CanvasItem { Visible: false }) stack.Push(child);
            }
            return best;
        }

        /// <summary>Keeps a control focused from the pad or keyboard scrolled into view in every scroll area around it.</summary>
        static void OnFocusChanged(Control control)
        {
            if (Input.IsMouseButtonPressed(MouseButton.Left)) return;   // a click moved focus here, not a direction being followed
            for (var parent = control.GetParent(); parent != null; parent = parent.GetParent())
                if (parent is ScrollContainer s) s.EnsureControlVisible(control);
        }
    }

    /// <summary>The direction to step in while the stick's held — or the same one it was, until it comes back below
    /// <see cref="StickRelease"/>, so a hand resting at the threshold steps once rather than again and again as it dithers across it.</summary>
    public static Vector2I StickDirection(Vector2 stick, Vector2I wasHeld)
    {
        // Hysteresis: the stick must pass 0.5 to start a direction but only drops it under 0.35.
        // At 0.45 nothing starts, but a direction already held stays held.
        var release = wasHeld == Vector2I.Zero ? StickPush : StickRelease;
        if (Mathf.Max(Mathf.Abs(stick.X), Mathf.Abs(stick.Y)) < release) return Vector2I.Zero;
        // A tie between the axes goes to vertical.
        return Mathf.Abs(stick.X) > Mathf.Abs(stick.Y) ? new Vector2I(stick.X < 0 ? -1 : 1, 0) : new Vector2I(0, stick.Y < 0 ? -1 : 1);
    }

    /// <summary>The ui action for a direction.</summary>
    static string ActionFor(Vector2I direction) => direction.X < 0 ? "ui_left" : direction.X > 0 ? "ui_right" : direction.Y < 0 ? "ui_up" : "ui_down";

    public static void Send(Vector2I direction)
    {
        var action = ActionFor(direction);
        // a press followed by its release, so the action isn't left held
        Input.ParseInputEvent(new InputEventAction { Action = action, Pressed = true, Strength = 1 });
        Input.ParseInputEvent(new InputEventAction { Action = action, Pressed = false });
    }

    const float MouseSwitchPixels = 6f;

    /// <summary>Every screen, oldest first.</summary>
    static readonly System.Collections.Generic.List<Control> Screens = [];

    /// <summary>When a screen opens, the pad's focus goes to it rather than wherever the last click left some other screen's control —
    /// deferred a frame, so the screen has its children by then.</summary>
    public static void Enter(Control screen) { Screens.Remove(screen); Screens.Add(screen); if (InputDevices.UsingPad) Callable.From(() => FocusFirst(screen)).CallDeferred(); }

    public static void Leave(Control screen) => Screens.Remove(screen);

    /// <summary>The topmost screen actually showing.</summary>
    public static Control Front()
    {
        for (var i = Screens.Count - 1; i >= 0; i--)
        {
            var screen = Screens[i];
            // Freed or detached screens are pruned during the scan. Walking backwards keeps the
            // earlier indices valid.
            if (!GodotObject.IsInstanceValid(screen) || !screen.IsInsideTree()) Screens.RemoveAt(i);
            else if (screen.IsVisibleInTree()) return screen;
        }
        return null;
    }

    /// <summary>Gives the screen focus: a control of its own already holding focus keeps it, otherwise the screen's
    /// <see cref="IPadScreen.PadFocus"/> or its first focusable control takes it.</summary>
    public static bool FocusFirst(Control screen)
    {
        if (!GodotObject.IsInstanceValid(screen) || !screen.IsInsideTree()) return false;
        var held = screen.GetViewport().GuiGetFocusOwner();
        // Focus already inside the screen is left where it is.
        if (held != null && (held == screen || screen.IsAncestorOf(held))) return true;
        var control = screen is IPadScreen pad ? pad.PadFocus() : FirstFocusable(screen);
        if (control == null || !control.IsVisibleInTree()) return false;
        control.GrabFocus();
        return true;
    }

    public static Control FirstFocusable(Node root)
    {
        foreach (var node in root.GetChildren())
            if (node is Control { Visible: true } c)
            {
                // Text fields are skipped, since the driver stops stepping once one holds focus.
                // Disabled buttons are skipped too. A control that takes focus wins over its own
                // descendants.
                if (c.FocusMode == Control.FocusModeEnum.All && c is not LineEdit and not TextEdit
                    && (c is not BaseButton { Disabled: true })) return c;
                // Only Control children are searched, so a non-Control node hides its subtree.
                // Children of controls that can't take focus are still searched.
                if (FirstFocusable(c) is { } deeper) return deeper;
            }
        return null;
    }

    /// <summary>Buttons, and opt-in via <see cref="IPadFocusDrop"/> the rest.</summary>
    static bool DropOnMouse(Control control) => control is BaseButton or IPadFocusDrop;
}

/// <summary>A screen that names the control the pad's focus goes to when it opens; null leaves the pad with none.</summary>
public interface IPadScreen
{
    Control PadFocus();
}

/// <summary>A control that takes the pad's directions itself, so MenuPad does not move focus away from it.</summary>
public interface IPadRaw
{
}

/// <summary>A control that is not a button but still drops the pad's focus once the mouse really moves.</summary>
public interface IPadFocusDrop
{
}
