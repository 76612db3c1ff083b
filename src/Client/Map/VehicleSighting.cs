using Godot;

namespace Zalteno.Core.Client.Map;

/// <summary>
/// A remembered vehicle: seen once, still marked.
/// </summary>
public readonly record struct VehicleSighting(
    long Id,
    string SpecId,
    Vector3 Position,
    float Yaw,
    bool Whole,
    double Seen);
