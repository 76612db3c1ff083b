using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Mind;

namespace Zalteno.Core.World.Life;

/// <summary>
/// Proximity pressure for a player from nearby hunters. How many hunters are near, how close they are,
/// and whether they can be seen or seem to be coming for the player change how strong it is.
/// </summary>
public static class Dread {
	/// <summary>Fraction of proximity that counts when they can't see each other: enough to raise hairs, not enough to confirm.</summary>
	public const float HeardWeight = 0.45f;

	/// <summary>Optimization cap: only the nearest few hunters get a visibility ray.</summary>
	public const int MaxRays = 6;

	/// <summary>cos(x), x about 37 degrees: their nose within this of the direction to the player counts as "facing you".</summary>
	private const float HeadingCos = 0.80f;

	/// <summary>Collision layers that block the line of sight to a hunter.</summary>
	public const uint Occluders = 37057u;

	/// <summary>
	/// Weight of one hunter, 0..1: proximity times whether it can be seen, or whether it is hunting the
	/// player when it cannot. Pure; the measuring is <see cref="Around(Node3D, float, out bool)"/>'s.
	/// </summary>
	public static float Weight(float closeness, bool seen, bool huntingPlayer) {
		// For example, closeness 0.5 gives 0.5 if seen, 0.225 if unseen but hunting, and 0
		// otherwise.
		return Mathf.Clamp(closeness, 0f, 1f) * (seen ? 1f : huntingPlayer ? HeardWeight : 0f);
	}

	/// <summary>
	/// Whether what this hunter is doing right now is after the player. On the authority the hunter's
	/// target is compared with the player's quarry. Elsewhere the target is not known, so contact range
	/// and the hunter's heading decide.
	/// </summary>
	public static bool IsHunting(AnimalRecord hunter, Vector3 playerPosition, long peerId, bool authority) {
		// Only Stalk and Attack count. A hunter in any other state never adds unseen pressure.
		if (hunter.State != AnimalState.Stalk && hunter.State != AnimalState.Attack) {
			return false;
		}

		if (authority) {
			return hunter.Target == Quarry.Player(peerId);
		}

		// Inside this of a hunter is contact: it has got you.
		Vector3 to = playerPosition - hunter.Position;
		float dy = Mathf.Abs(to.Y);
		// Flattened so the heading test works in the horizontal plane only.
		to.Y = 0.0f;
		float distance = (float)to.Length();
		const float ServicePoint = 1.8f;
		if (distance < ServicePoint && dy <= hunter.Species.BodyHeight + ServicePoint) {
			// Vertical allowance so a creature on a level just above or below still counts as in contact.
			return true;
		}

		// "Is this one after me": the player lies ahead of the nose.
		Vector3 forward = new(-Mathf.Sin(hunter.Yaw), 0, -Mathf.Cos(hunter.Yaw));
		// Yaw 0 faces -Z. At 0.80 the player must be within about 37 degrees of the nose.
		return forward.Dot(to / distance) >= HeadingCos;
	}

	/// <summary>Strongest hunter pressure at <paramref name="body"/>, 0..1.</summary>
	public static float Around(Node3D body, float radius) {
		return Around(body, radius, out _);
	}

	/// <summary>
	/// Strongest hunter pressure at <paramref name="body"/>, 0..1. One visibility check per
	/// hunter within <paramref name="radius"/>, nearest first; past MaxRays no more are checked.
	/// </summary>
	public static float Around(Node3D body, float radius, out bool hasHunterNearby) {
		hasHunterNearby = false;
		AnimalField field = AnimalField.Current;
		if (field == null || !body.IsInsideTree()) {
			return 0f;
		}

		Vector3 position = body.GlobalPosition;
		float radius2 = radius * radius;
		// Near is shared by every call, so the previous call's entries are cleared first.
		Near.Clear();
		foreach (AnimalRecord animal in field.Animals) {
			if (animal.IsDead || !animal.Species.IsHunter) {
				continue;
			}

			float distance2 = (float)animal.Position.DistanceSquaredTo(position);
			if (distance2 < radius2) {
				Near.Add((animal, distance2));
			}
		}

		if (Near.Count == 0) {
			return 0f;
		}

		// This is set even when every near hunter ends up weighing 0.
		hasHunterNearby = true;

		Near.Sort((a, b) => a.Distance2.CompareTo(b.Distance2));
		
		PhysicsDirectSpaceState3D space = body.GetWorld3D()?.DirectSpaceState;
		long peerId = body.GetMultiplayerAuthority();
		bool authority = field.IsAuthority;
		Vector3 eye = position + Vector3.Up * 1.65f;
		float strongest = 0f;
		for (int index = 0; index < Near.Count && index < MaxRays; index++) {
			(AnimalRecord hunter, float distance2) = Near[index];
			// For example, radius 20 and distance 5 give a closeness of 0.75.
			float closeness = 1f - Mathf.Sqrt(distance2) / radius;
			// Closeness only falls along the sorted list, so once it cannot beat the current best,
			// no later hunter can either.
			if (closeness <= strongest) {
				break; // Near is sorted: nobody behind this one is stronger. This prunes the visibility rays, not the
				       // scan, which already happened above; on a `continue` it would not have been pruning anything.
			}

			// With no physics space (no world), every hunter counts as seen and weighs its full
			// closeness.
			bool seen = space == null || Visible(space, eye, hunter);
			// IsHunting runs only for unseen hunters, because a seen one already has the full
			// weight.
			strongest = Mathf.Max(strongest, Weight(closeness, seen, !seen && IsHunting(hunter, position, peerId, authority)));
		}

		return strongest;
	}

	/// <summary>
	/// Whether the hunter can be seen from <paramref name="eye"/>: two points at different heights
	/// on its body, either of which unobstructed by occluders is enough.
	/// </summary>
	private static bool Visible(PhysicsDirectSpaceState3D space, Vector3 eye, AnimalRecord hunter) {
		float height = hunter.Species.BodyHeight;
		// The mid-body ray is cast only when the upper one is blocked.
		return Clear(space, eye, hunter.Position + Vector3.Up * (height * 0.9f)) ||
			   Clear(space, eye, hunter.Position + Vector3.Up * (height * 0.5f));
	}

	private static bool Clear(PhysicsDirectSpaceState3D space, Vector3 from, Vector3 to) {
		PhysicsRayQueryParameters3D parameters = PhysicsRayQueryParameters3D.Create(from, to, Occluders);
		return space.IntersectRay(parameters).Count == 0;
	}

	// Kept off the per-frame path: Around allocates nothing.
	private static readonly List<(AnimalRecord Animal, float Distance2)> Near = new();
}
