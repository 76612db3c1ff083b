/*
 * Immutable value holding one vehicle's id, spec, position, repair, fuel and seat state.
 */
using Godot;

namespace Zalteno.Core.Bots;

public readonly record struct BotVehicleCandidate(
    long Id,
    string SpecId,
    string Kind,
    Vector3 Position,
    bool Repaired,
    float Fuel,
    bool HelmFree,
    int FreePassengerSeats);
