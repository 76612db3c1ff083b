using System;
using Godot;

namespace Zalteno.Core.Client.Map;

/// <summary>
/// The point the GPS routes towards. It lives outside any one screen on purpose,
/// so every screen that shows the course reads the same target.
/// </summary>
public static class GpsTarget
{
    private static string _label = "Waypoint";
    private static Vector3? _target;

    public static event Action<Vector3?, string>? Changed;

    public static Vector3? Target
    {
        get => _target;
        set
        {
            // Keeps the current label, which Clear does not reset.
            _target = value;
            // Fires even when the value is unchanged.
            Changed?.Invoke(_target, _label);
        }
    }

    /// <summary>What the target is called — "Waypoint" when no name is given.</summary>
    public static string Label
    {
        get => _label;
        // Changing the label alone raises no Changed event.
        set => _label = value ?? "Waypoint";
    }

    public static bool HasTarget => _target is not null;

    public static void Set(Vector3 position, string label = "Waypoint")
    {
        _target = position;
        _label = label ?? "Waypoint";
        Changed?.Invoke(_target, _label);
    }

    public static void Clear()
    {
        _target = null;
        // Listeners get an empty label, though the stored label is kept.
        Changed?.Invoke(null, string.Empty);
    }
}
