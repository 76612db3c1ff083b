using Godot;

namespace Zalteno.Core.Vehicles;

public sealed partial class Car : Vehicle
{
    /// <summary>
    /// Off is listed first, so a default LightMode means lights off.
    /// </summary>
    public enum LightMode { Off, Daylight, Headlights }

    /// <summary>Which of the hand controls a lift control carries.</summary>
    public enum LiftButton { Tilt, Lower }

    /// <summary>
    /// Controls with equal fields compare equal.
    /// </summary>
    public readonly record struct LiftControl(LiftButton Button, Vector3 Position, Vector3 Facing);
}
