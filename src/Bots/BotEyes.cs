using Godot;
using Zalteno.Core.Actor.Mind;
using Zalteno.Core.Actor.Player;

namespace Zalteno.Core.Bots;

/// <summary>
/// A bot's sense organ: a synthetic eye pose taken from the bot's own body
/// transform, a fixed human sense profile and the bot's sight memory.
/// </summary>
public sealed class BotEyes : IPerceiver
{
	/// <summary>Human-equivalent sense profile used by every bot.</summary>
	public static readonly SenseProfile Human = new(110f, 240f, 0.3f, 1f, 0f, 1.75f, 0.4f);

	/// <summary>
	/// Every bot returns the same shared Human instance.
	/// </summary>
	public SenseProfile Perception => Human;

	/// <summary>Eye point at the body: copies its position and facing.</summary>
	public void Follow(PlayerController body)
	{
		// This must run each tick before sensing; otherwise the pose stays where it was last set.
		Position = body.GlobalPosition;
		Yaw = body.ModelYaw;
	}

	/// <summary>Places the eye at a given position and facing, for when no body exists.</summary>
	public void Place(Vector3 position, float yaw)
	{
		Position = position;
		Yaw = yaw;
	}

	/// <summary>
	/// Stays at zero until Follow or Place is called.
	/// </summary>
	public Vector3 Position { get; private set; }

	public float Yaw { get; private set; }

	/// <summary>Sight memory kept for this bot.</summary>
	public SightMemo SightMemo { get; } = new();
}
