using Godot;

namespace Zalteno.Core.Combat;

/// <summary>
/// Impact physics: how hard a blow throws its target, and where the thrown
/// body comes to rest. Weapons carry a base knockback scaled here by mass and
/// the shove's own power — a heavy body holds its ground against a light
/// weapon. Pure math; the world applies the impulse.
/// </summary>
public static class Knockback
{
    /// <summary>Mass at which a weapon's full base knockback applies.</summary>
    public const float ReferenceMass = 80f;

    /// <summary>Hard cap so no shove ends with a wild ballistic launch.</summary>
    public const float MaxSpeed = 12f;

    /// <summary>m/s² of horizontal slide deceleration.</summary>
    public const float Friction = 11f;

    /// <summary>
    /// Horizontal slide speed dealt by a weapon of <paramref name="weaponKnockback"/>
    /// base, <paramref name="power"/> (1.0 = a committed blow; walk bumps are
    /// fractions) against a target of <paramref name="targetMass"/> kilograms.
    /// </summary>
    public static float Speed(float weaponKnockback, float power, float targetMass)
    {
        // The floor of 1 kg avoids a division by zero.
        float mass = Mathf.Max(1f, targetMass);
        // Speed scales with the square root of 80 divided by the mass. A weapon of 6 at power 1
        // gives 3 m/s on 320 kg and 12 m/s (the cap) on 20 kg. Negative results clamp to zero.
        return Mathf.Clamp(weaponKnockback * power * Mathf.Sqrt(ReferenceMass / mass),
            0f, MaxSpeed);
    }

    /// <summary>
    /// The shove vector for a hit delivered from <paramref name="from"/> (the
    /// striking body) to <paramref name="to"/> (the hit point), falling back
    /// to <paramref name="fallbackDirection"/> when the points coincide. A
    /// hard hit also kicks a small upward toss — bodies bounce a little rather
    /// than sliding flat.
    /// </summary>
    public static Vector3 Impulse(Vector3 from, Vector3 to, float speed, Vector3 fallbackDirection)
    {
        var direction = to - from;
        // Only the horizontal direction counts here; the height offset adds no vertical push, and
        // lift is added separately.
        direction.Y = 0f;
        if (direction.LengthSquared() < 0.0001f)
        {
            direction = fallbackDirection;
            direction.Y = 0f;
        }

        // A fallback that is also vertical or zero yields no shove.
        if (direction.LengthSquared() < 0.0001f || speed <= 0f)
        {
            return Vector3.Zero;
        }

        // Lift starts above 5 m/s at 0.35 per m/s. At 9 m/s it is 1.4, and at the 12 m/s cap it is
        // 2.45.
        var lift = speed > 5f ? Mathf.Min((speed - 5f) * 0.35f, 2.5f) : 0f;
        return direction.Normalized() * speed + Vector3.Up * lift;
    }

    /// <summary>
    /// How long a body is locked out of its own pursuit after being shoved at
    /// <paramref name="speed"/>: a solid blow staggers meaningfully, a light
    /// nudge not at all, capped so no one freezes for long.
    /// </summary>
    public static float StaggerFor(float speed)
    {
        // Shoves at or below 0.5 m/s do not stagger. Above that, stagger lasts 0.15 s minimum, and
        // reaches 0.9 s from 7.2 m/s.
        return speed <= 0.5f ? 0f : Mathf.Clamp(speed / 8f, 0.15f, 0.9f);
    }

    /// <summary>One frame of the slide: bleeds the shove toward still, linearly.</summary>
    public static Vector3 Decay(Vector3 shove, float delta)
    {
        // MoveToward never overshoots past zero, so a 12 m/s shove stops in about 1.1 s.
        return shove.LengthSquared() < 0.0001f
            ? Vector3.Zero
            : shove.MoveToward(Vector3.Zero, Friction * delta);
    }
}
