using Godot;

namespace Zalteno.Core.Bots;

/// <summary>
/// Values only; nothing here checks or limits them.
/// </summary>
public readonly record struct BotDriveCommand(
    float Throttle,
    float Brake,
    float Steer,
    bool Handbrake,
    bool Arrived,
    bool Reversing,
    float TargetSpeed);
