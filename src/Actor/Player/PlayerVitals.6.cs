/*
 * Declares the Godot signals this node raises for health, stamina, sanity, air and burning;
 * Godot's source generator turns each [Signal] delegate into a signal that listeners can connect
 * to by name.
 */
using Godot;

namespace Zalteno.Core.Actor.Player;

[GlobalClass]
public partial class PlayerVitals : Node
{
    /// <summary>
    /// Sends the current and maximum value of all three meters in one emission, so a listener can
    /// redraw every bar from a single event.
    /// </summary>
    [Signal]
    public delegate void VitalsChangedEventHandler(
        float health, float maxHealth,
        float stamina, float maxStamina,
        float sanity, float maxSanity);

    [Signal]
    public delegate void HealthDepletedEventHandler();

    [Signal]
    public delegate void SanityDepletedEventHandler();

    [Signal]
    public delegate void AirChangedEventHandler(float currentAir, float maxAir);

    [Signal]
    public delegate void AirDepletedEventHandler();

    [Signal]
    public delegate void BurnStartedEventHandler();

    [Signal]
    public delegate void BurnExtinguishedEventHandler();
}
