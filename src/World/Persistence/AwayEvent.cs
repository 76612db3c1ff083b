using Godot;

namespace Zalteno.Core.World.Persistence;

/// <summary>
/// One thing that happened while the player was away: when, where, what, how many,
/// and whom it concerned. <c>Subject</c> is null when there is nobody to name.
/// </summary>
public readonly record struct AwayEvent(double At, Vector3 Position, string What, int Count = 1, string Subject = null);
