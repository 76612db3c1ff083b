/*
 * Declares facing, hold-phase and movement-medium enums plus parameterless death and revival
 * signals for a Godot CharacterBody3D player controller.
 */
using Godot;

namespace Zalteno.Core.Actor;

public partial class PlayerController : CharacterBody3D
{
    public enum FacingMode { Strafe, FaceMovement }
    private enum HoldPhase { None, Pending, Charging }
    public enum MovementMedium { Ground, Air, Water, Fly }

    // --- Signals -------------------------------------------------------------
    [Signal]
    public delegate void PlayerDiedEventHandler();

    /// <summary>
    /// As with PlayerDied, Godot's source generator names this signal PlayerRevived by dropping the
    /// EventHandler suffix from the delegate name.
    /// </summary>
    [Signal]
    public delegate void PlayerRevivedEventHandler();
}
