using Godot;
using Zalteno.Core.World;
namespace Zalteno.Core.Vehicles;

/// <summary>Driving stick, set up in code rather than in <c>project.godot</c>.
/// <para>Folding four actions into the input map file would add a second copy of every key binding
/// to keep in step; here they stand next to the reader that uses them.</para>
/// <para>Steering is an axis -- A and D, and the left stick, share one.</para>
/// <para>Throttle and brake are separate actions rather than one axis read with <c>GetAxis(forward,
/// back)</c>: each trigger keeps its own deadzone, and a trigger below its deadzone isn't pressed
/// at all.</para></summary>
public static class VehicleInput
{
    public const string ThrottleAction = "vehicle_throttle";
    public const string BrakeAction = "vehicle_brake";
    public const string SteerLeftAction = "vehicle_steer_left";
    public const string SteerRightAction = "vehicle_steer_right";
    internal const float TriggerDeadzone = 0.08f;   // a trigger at rest that doesn't report 0.00
    internal const float StickDeadzone = 0.20f;

    public static float Throttle => Strength(ThrottleAction);
    public static float Brake => Strength(BrakeAction);

    /// <summary>+1 is a hard turn left.</summary>
    public static float Steer
    {
        // GetAxis returns left strength minus right strength, so left comes out positive.
        get { Ensure(); return Godot.Input.GetAxis(SteerRightAction, SteerLeftAction); }
    }

    /// <summary>Edges rather than held state.</summary>
    public static bool ThrottleJustPressed { get { Ensure(); return Godot.Input.IsActionJustPressed(ThrottleAction); } }
    public static bool BrakeJustPressed { get { Ensure(); return Godot.Input.IsActionJustPressed(BrakeAction); } }

    /// <summary>The look stick, for flying. Zero while the look actions are not registered.</summary>
    public static Vector2 FlightStick => !InputMap.HasAction(Interned.Name("look_left")) ? Vector2.Zero
        : Godot.Input.GetVector(Interned.Name("look_left"), Interned.Name("look_right"),
            Interned.Name("look_up"), Interned.Name("look_down"), -1);

    /// <summary>Shapes a stick deflection into a rate.
    /// <para>A small tilt gives a shallow response; past it the response steepens, up to the full
    /// deflection at the end of the stick.</para></summary>
    public static float StickRate(float deflection)
    {
        var pitch = Mathf.Clamp(deflection, -1f, 1f);
        // Example: 0.2 gives 0.096, 0.5 gives 0.3375 and 1 gives 1, with the sign kept.
        return pitch * (0.35f + 0.65f * Mathf.Abs(pitch));
    }

    /// <summary>Right trigger minus left trigger, read straight from the pads. Zero when no pad
    /// is connected.</summary>
    public static float PadTriggers => PadAxis(JoyAxis.TriggerRight) - PadAxis(JoyAxis.TriggerLeft);

    /// <summary>Whether aim is held while the left trigger is released.</summary>
    public static bool LookHeld => Godot.Input.IsActionPressed(Interned.Name("aim")) && PadAxis(JoyAxis.TriggerLeft) <= 0f;

    private static float PadAxis(JoyAxis axis)
    {
        // The strongest reading across all connected pads, with the deadzone taken out.
        var value = 0f;
        foreach (var pad in Godot.Input.GetConnectedJoypads())
            value = Mathf.Max(value, Godot.Input.GetJoyAxis(pad, axis));
        // Rescaled so the travel past the deadzone still runs to 1: a reading of 0.54 gives 0.5.
        // Negative readings never beat the starting 0.
        return value <= TriggerDeadzone ? 0f : (value - TriggerDeadzone) / (1f - TriggerDeadzone);
    }

    /// <summary>
    /// Goes through Ensure so the action exists before it is first read.
    /// </summary>
    private static float Strength(string action) { Ensure(); return Godot.Input.GetActionStrength(action); }

    private static bool _ensured;

    /// <summary>
    /// Adds the actions on first read. An action already in the input map is left alone, so
    /// bindings from the project file win.
    /// </summary>
    public static void Ensure()
    {
        if (_ensured) return;
        _ensured = true;

        Add(ThrottleAction, TriggerDeadzone, Key.W, JoyAxis.TriggerRight, +1);
        Add(BrakeAction, TriggerDeadzone, Key.S, JoyAxis.TriggerLeft, +1);
        Add(SteerLeftAction, StickDeadzone, Key.A, JoyAxis.LeftX, -1);
        Add(SteerRightAction, StickDeadzone, Key.D, JoyAxis.LeftX, +1);
    }

    private static void Add(string action, float deadzone, Key key, JoyAxis axis, float direction)
    {
        if (InputMap.HasAction(action)) return;

        InputMap.AddAction(action, deadzone);
        // A physical keycode keeps the same key positions on any layout; Device -1 accepts every
        // device.
        InputMap.ActionAddEvent(action, new InputEventKey { PhysicalKeycode = key, Device = -1 });
        // Steer left and right share LeftX with opposite signs, which GetAxis folds back into one
        // axis.
        InputMap.ActionAddEvent(action, new InputEventJoypadMotion { Axis = axis, AxisValue = direction, Device = -1 });
    }
}
