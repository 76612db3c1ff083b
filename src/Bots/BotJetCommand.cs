/*
 * Carries one tick of jet control outputs, along with the phase, a landed flag, and the target
 * speed and altitude.
 */
namespace Zalteno.Core.Bots;

public readonly record struct BotJetCommand(
    float Throttle,
    float PitchRate,
    float RollRate,
    float YawRate,
    bool Boost,
    bool FlapsDown,
    bool Airbrake,
    bool WantEngineOn,
    BotJetPhase Phase,
    bool Landed,
    float TargetSpeed,
    float TargetAltitude);
