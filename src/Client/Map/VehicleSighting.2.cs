using Godot;

namespace Zalteno.Core.Client.Map;

/// <summary>What one peer last reported seeing: id, model, where, whether the contact is whole, and when it was seen.</summary>
public readonly record struct VehicleSighting(long Id, string SpecId, Vector3 Position, bool Whole, double Seen);
