using Godot;

namespace Zalteno.Core.Combat;

// Impact knock-back - the pure math a confirmed hit derives its shove from, kept
// off the game nodes so the headless unit tests pin it without a live run. The
// shove is sourced from the weapon's own knock-back value, scaled by the power the
// shooter paid, and inversely by the target's mass so the heavies stay put while
// the light targets actually stumble.
public static class Knockback
{
	// the mass a knock-back value is authored against; bigger mass shoves less.
	public const float ReferenceMass = 80f;
	// hard ceiling so no single impact flings an object clear of the map
	public const float MaxSpeed = 12f;
	// per-second horizontal friction decay the live shove runs down at
	public const float Friction = 11f;

	public static float Speed(float weaponKnockback, float power, float targetMass)
	{
		// Masses below 1 are floored so a zero or negative mass cannot blow up or go NaN.
		var mass = Mathf.Max(1f, targetMass);
		// Example: knockback 4, power 1, mass 20 gives 4 * sqrt(4) = 8; mass 320 gives 2. Negative
		// products clamp to 0.
		return Mathf.Clamp(weaponKnockback * power * Mathf.Sqrt(ReferenceMass / mass), 0f, MaxSpeed);
	}

	public static Vector3 Impulse(Vector3 from, Vector3 to, float speed, Vector3 fallbackDirection)
	{
		var direction = to - from;
		direction.Y = 0f;
		// Attacker and target stacked vertically give no horizontal direction, so the fallback is
		// used.
		if (direction.LengthSquared() < 0.0001f)
		{
			var fallback = fallbackDirection;
			fallback.Y = 0f;
			direction = fallback;
		}
		if (direction.LengthSquared() < 0.0001f || speed <= 0f)
		{
			return Vector3.Zero;
		}
		// Only hard shoves lift: speed 8 gives 1.05 upward, capped at 2.5 from speed about 12.1,
		// so the MaxSpeed of 12 reaches just under it.
		var lift = speed > 5f ? Mathf.Min((speed - 5f) * 0.35f, 2.5f) : 0f;
		return direction.Normalized() * speed + Vector3.Up * lift;
	}

	// stagger scales with how hard the hit landed and eases back out on its own
	public static float StaggerFor(float speed) => speed <= 0.5f ? 0f : Mathf.Clamp(speed / 8f, 0.15f, 0.9f);

	public static Vector3 Decay(Vector3 shove, float delta)
	{
		// Tiny leftovers snap to zero so the shove ends instead of creeping.
		return shove.LengthSquared() < 0.0001f
			? Vector3.Zero
			: shove.MoveToward(Vector3.Zero, Friction * delta);
	}
}
