/*
 * Immutable value bundling throttle, brake, steer and several optional driving flags.
 */
using Godot;

namespace Zalteno.Core.Bots;

public readonly record struct BotDriveCommand(
    float Throttle,
    float Brake,
    float Steer,
    bool Handbrake = false,
    bool Arrived = false,
    bool Reversing = false,
    float TargetSpeed = 0f);
