namespace Zalteno.Core.Bots;

/// <summary>
/// One frame's locomotion intent for a bot: the heading, the pace to walk it at, whether it has arrived, whether it
/// wants to hop, and the point it looks at.
/// </summary>
public readonly record struct BotSteerResult(Godot.Vector2 Direction, BotPace Pace, bool Arrived, bool WantJump, Godot.Vector2 LookTarget);
