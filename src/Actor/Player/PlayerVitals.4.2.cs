using Godot;

namespace Zalteno.Core.Actor.Player;

public partial class PlayerVitals : Node
{
    /// <summary>Emitted when any of the tracked values changes.</summary>
    [Signal]
    public delegate void VitalsChangedEventHandler(float health, float maxHealth, float stamina, float maxStamina,
        float sanity, float maxSanity);
    /// <summary>Emitted when health reaches zero.</summary>
    [Signal]
    public delegate void HealthDepletedEventHandler();
    /// <summary>Emitted when sanity reaches zero.</summary>
    [Signal]
    public delegate void SanityDepletedEventHandler();
    /// <summary>Emitted when air changes.</summary>
    [Signal]
    public delegate void AirChangedEventHandler(float currentAir, float maxAir);

    /// <summary>Emitted when air reaches zero.</summary>
    [Signal]
    public delegate void AirDepletedEventHandler();

    /// <summary>Emitted when the player catches fire.</summary>
    [Signal]
    public delegate void BurnStartedEventHandler();
    /// <summary>Emitted when the burn goes out.</summary>
    [Signal]
    public delegate void BurnExtinguishedEventHandler();
}
