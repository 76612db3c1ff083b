using Godot;

namespace Zalteno.Core.World.Life;

/// <summary>
/// How a hit lands. A weapon’s knockback and the power behind the swing multiply. The result is scaled by the
/// square root of <see cref="ReferenceMass"/> over the target’s weight, so a heavier target is sent less far
/// but still moves. The speed is capped at <see cref="MaxSpeed"/>.
/// </summary>
public static class Knockback
{
    /// <summary>A weight that carries a hit unchanged — not any particular being’s weight.</summary>
    public const float ReferenceMass = 80f;

    /// <summary>The most a hit sends anyone, in metres per second. The weight still counts beneath it.</summary>
    public const float MaxSpeed = 12f;

    /// <summary>How quickly a shove dies away, in metres per second lost each second.</summary>
    public const float Friction = 11f;

    /// <summary>
    /// Example: knockback 3 and power 2 on a 320 kg target give 6 × √(80/320) = 3 m/s; on a 20 kg
    /// target 6 × 2 = 12, right at the cap.
    /// </summary>
    public static float Speed(float weaponKnockback, float power, float targetMass)
    {
        // A weight of zero or below counts as 1, so the square root never divides by zero.
        float mass = Mathf.Max(1f, targetMass);
        return Mathf.Clamp(weaponKnockback * power * Mathf.Sqrt(ReferenceMass / mass), 0f, MaxSpeed);
    }

    /// <summary>
    /// The shove a hit gives, as the velocity to set. Away from the attacker; if there is no attacker
    /// there, along the swing; and if there is no swing either, nowhere.
    ///
    /// The shove is horizontal. Above 5 metres per second it also lifts, by a share of the speed past that,
    /// at most 2.5 metres per second upwards.
    /// </summary>
    public static Vector3 Impulse(Vector3 from, Vector3 to, float speed, Vector3 fallbackDirection)
    {
        Vector3 away = to - from;
        away.Y = 0f;

        // An attacker standing right on or above the target leaves no horizontal direction, so the
        // swing is used instead.
        if (away.LengthSquared() < 0.0001f)
        {
            Vector3 fallback = fallbackDirection;
            fallback.Y = 0f;
            away = fallback;
        }

        if (away.LengthSquared() < 0.0001f || speed <= 0f)
            return Vector3.Zero;

        // Example: 8 m/s lifts by 3 × 0.35 = 1.05 m/s.
        float lift = speed > 5f ? Mathf.Min((speed - 5f) * 0.35f, 2.5f) : 0f;
        return away.Normalized() * speed + Vector3.Up * lift;
    }

    /// <summary>How long a being is staggered after a hit of this speed — nothing for a slight one, otherwise
    /// in proportion to the speed, within limits.</summary>
    public static float StaggerFor(float speed)
    {
        // Example: 4 m/s staggers for 0.5 s. Anything from 7.2 m/s up gets the 0.9 s maximum.
        return speed <= 0.5f ? 0f : Mathf.Clamp(speed / 8f, 0.15f, 0.9f);
    }

    /// <summary>What's left of a shove after a moment’s friction.</summary>
    public static Vector3 Decay(Vector3 shove, float delta)
    {
        // MoveToward stops at zero rather than overshooting. A 12 m/s shove is gone after about
        // 1.1 s.
        return shove.LengthSquared() < 0.0001f
            ? Vector3.Zero
            : shove.MoveToward(Vector3.Zero, Friction * delta);
    }
}
