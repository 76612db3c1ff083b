namespace Zalteno.Core.Bots;

/// <summary>Where to walk for a bot waypoint.</summary>
public readonly record struct BotWaypoint(Godot.Vector3 Position, string Label);
