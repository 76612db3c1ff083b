using Godot;

namespace Zalteno.Core.Bots;

/// <summary>Where a bot is in the ride leg of its current operation.</summary>
public enum BotRidePhase
{
    WalkToMarker,
    WaitShortcut,
    DriveToVehicle,
    DriveToDestination,
    WalkToDestination,
    WalkIn
}

/// <summary>Ride state for one bot's current operation.</summary>
public sealed class BotRide
{
    public required long VehicleId { get; init; }
    public required BotGoal Goal { get; init; }
    public Vector3 Destination { get; set; }
    public BotRidePhase Phase { get; set; }
    public int StoreId { get; init; }
    public Vector3 StorePosition { get; init; }
    public float WorkTimer { get; set; }
    public float NoProgressFor { get; set; }
    public Vector3 Anchor { get; set; }
    public float Driven { get; set; }
    public float DriveBudget { get; set; }
    /// <summary>
    /// Set only through Leave.
    /// </summary>
    public string? Leaving { get; private set; }
    public bool ShunOnLeaving { get; private set; }
    public float BrakingFor { get; set; }

    /// <summary>Records the first reason for leaving the vehicle; <c>shun</c> accumulates.</summary>
    public void Leave(string why, bool shun)
    {
        // Only the first reason sticks; later calls leave it unchanged.
        Leaving ??= why;
        // Once any call asks to shun, this stays true for the rest of the ride.
        ShunOnLeaving |= shun;
    }

    public object? RouteWeighed { get; set; }
}
