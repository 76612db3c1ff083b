using Godot;

namespace Zalteno.Core.Vehicles;

public sealed partial class Car : Vehicle
{
    /// <summary>A control on the tail lift: which button, where it sits and which way it faces.</summary>
    public readonly record struct LiftControl(LiftButton Button, Vector3 Position, Vector3 Facing);

    /// <summary>
    /// Only two lift controls exist; a LiftControl record names one of these.
    /// </summary>
    public enum LiftButton
    {
        Tilt,
        Lower,
    }

    /// <summary>
    /// Off is the first member, so a default LightMode is Off.
    /// </summary>
    public enum LightMode
    {
        Off,
        Daylight,
        Headlights,
    }
}
