using Godot;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Combat;

/// <summary>
/// Targeted hits: an impact point on a body resolved to a zone, plus the
/// damage each zone takes. Geometry is deliberately simple — most bodies are
/// capsules or box torsos — so one rule covers everything: a point above the
/// upper band of the body is the head, one outside the torso cross-section is
/// a limb, the rest is the body. The rule works in the body's own facing, so
/// a flank hit on a tall figure still reads as a limb.
/// </summary>
public static class HitZones
{
    public const float HeadMultiplier = 2f;
    public const float LimbMultiplier = 0.5f;

    public static float Apply(float damage, HitZone zone) => damage * Multiplier(zone);

    public static float Multiplier(HitZone zone) => zone switch
    {
        HitZone.Head => HeadMultiplier,
        HitZone.Limb => LimbMultiplier,
        _ => 1f,
    };

    public static string Label(HitZone zone) => zone switch
    {
        HitZone.Head => "head",
        HitZone.Limb => "limb",
        _ => "body",
    };

    /// <summary>
    /// Where on a body an impact at <paramref name="worldPoint"/> landed.
    /// Uprights split by height: the low band is the legs, the top band the
    /// head, and in between the sides of the torso count as limbs. Other
    /// bodies read the low band as limbs and the raised front as the head.
    /// </summary>
    public static HitZone Classify(AnimalRecord record, Vector3 worldPoint)
        => Classify(record.Species, record.Position, record.Yaw, worldPoint);

    public static HitZone Classify(AnimalSpecies species, Vector3 feet, float yaw, Vector3 worldPoint)
    {
        // Floors keep the divisions below finite when a species reports zero or negative size.
        float height = Mathf.Max(species.BodyHeight, 0.01f);
        float radius = Mathf.Max(species.BodyRadius, 0.01f);
        Vector3 rel = worldPoint - feet;

        // Facing is -Z after the yaw rotation.
        var forward = new Vector3(-Mathf.Sin(yaw), 0f, -Mathf.Cos(yaw));
        // Horizontal perpendicular to forward. The absolute value taken below makes left and right
        // flanks read the same.
        Vector3 side = new Vector3(-forward.Z, 0f, forward.X);

        // Fraction of body height above the feet. With height 2 and a point 1.8 up, the result is
        // 0.9, which is the head band for uprights.
        float up = (float)(rel.Y / height);
        // Measured in body radii, so the head test scales with body width.
        float along = (float)(rel.Dot(forward) / radius);
        float across = (float)(Mathf.Abs(rel.Dot(side)) / radius);

        if (species.Upright)
        {
            if (up < 0.45f) return HitZone.Limb;
            if (up >= 0.86f) return HitZone.Head;
            // A point more than 0.6 radii off the center line at torso height is an arm.
            return across > 0.6f ? HitZone.Limb : HitZone.Body;
        }

        if (up < 0.38f) return HitZone.Limb;
        // The head of a non-upright body is the raised band that also sits in front of the feet.
        return up >= 0.62f && along > 0.2f ? HitZone.Head : HitZone.Body;
    }

    /// <summary>
    /// The visible body point where a shot line from
    /// <paramref name="origin"/> along <paramref name="direction"/> passes
    /// closest to the body's volume. A line that misses the body still gives
    /// the surface point nearest to it.
    /// </summary>
    public static Vector3 ImpactPoint(AnimalRecord record, Vector3 origin, Vector3 direction)
    {
        float height = Mathf.Max(record.Species.BodyHeight, 0.01f);
        float radius = Mathf.Max(record.Species.BodyRadius, 0.01f);
        // The min and max keep the spine ends ordered. A body shorter than two radii collapses the
        // spine to one point at mid height, giving a zero-length segment.
        Vector3 p0 = record.Position + Vector3.Up * Mathf.Min(radius, height * 0.5f);
        Vector3 p1 = record.Position + Vector3.Up * Mathf.Max(height - radius, height * 0.5f);
        Vector3 d = direction.Normalized();
        // Normalizing a zero vector yields zero, so this test catches a missing direction.
        if (d.LengthSquared() < 0.5f)
        {
            // A zero direction gives no line to measure with, so the center
            // mass stands in.
            return record.Position + Vector3.Up * height * 0.5f;
        }

        // Closest approach between the shot line and the body's spine. A line
        // nearly parallel to the spine falls back to the line point nearest
        // the spine's base.
        Vector3 seg = p1 - p0;
        Vector3 delta = p0 - origin;
        float segLen2 = (float)seg.LengthSquared();
        float dirDotSeg = (float)d.Dot(seg);
        float dirDotDelta = (float)d.Dot(delta);
        float segDotDelta = (float)seg.Dot(delta);
        float denom = segLen2 - dirDotSeg * dirDotSeg;
        float spineT, s;
        if (denom > 1e-4f)
        {
            // With a unit direction, spineT is the distance along the shot. Negative values would
            // aim behind the shooter, so they are clamped to zero.
            spineT = (dirDotSeg * segDotDelta - dirDotDelta * segLen2) / -denom;
            spineT = Mathf.Max(spineT, 0f);
            // s is the fraction along the spine, from 0 at its base to 1 at its top.
            s = Mathf.Clamp(dirDotSeg * spineT - segDotDelta, 0f, segLen2) / segLen2;
        }
        else
        {
            spineT = Mathf.Max(dirDotDelta, 0f);
            // A collapsed spine has no length to divide by, so its base is used.
            s = segLen2 > 1e-6f
                ? Mathf.Clamp(dirDotSeg * spineT - segDotDelta, 0f, segLen2) / segLen2
                : 0f;
        }

        // Clamp the offset from the spine to the body's radius.
        Vector3 spinePoint = p0 + seg * s;
        Vector3 correction = origin + d * spineT - spinePoint;
        float dist = (float)correction.Length();
        if (dist <= 0.0001f) return spinePoint;
        // Offsets within the radius are kept; farther ones are pulled in to the surface.
        return spinePoint + correction * (Mathf.Min(dist, radius) / dist);
    }

    /// <summary>
    /// The zone an actual shot line would connect with — where the aimed ray
    /// passes the target's volume, not merely where its origin stands.
    /// </summary>
    public static HitZone Aimed(AnimalRecord record, Vector3 origin, Vector3 direction)
        => Classify(record, ImpactPoint(record, origin, direction));
}
