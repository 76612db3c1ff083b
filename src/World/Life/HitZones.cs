/*
 * Turns a shot on an animal into a hit zone and a damage multiplier. Classify moves the hit point
 * into the animal's own frame, with height as a fraction of body height and forward and sideways
 * offsets in body radii. It then applies separate thresholds for upright and non-upright species.
 * ImpactPoint finds where a shot ray passes closest to a vertical capsule around the animal. Aimed
 * feeds that point into Classify.
 */
using Godot;

namespace Zalteno.Core.World.Life
{
    public static class HitZones
    {
        public const float HeadMultiplier = 2f;
        public const float LimbMultiplier = 0.5f;

        /// <summary>
        /// For example, 40 damage gives 80 on the head, 20 on a limb and 40 elsewhere.
        /// </summary>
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

        public static HitZone Classify(AnimalRecord record, Vector3 worldPoint)
            => Classify(record.Species, record.Position, record.Yaw, worldPoint);

        public static HitZone Classify(
            AnimalSpecies species,
            Vector3 feet,
            float yaw,
            Vector3 worldPoint
        )
        {
            // Both sizes are floored at 0.01 so the divisions below stay finite.
            float height = Mathf.Max(species.BodyHeight, 0.01f);
            float bodyRadius = Mathf.Max(species.BodyRadius, 0.01f);
            Vector3 local = worldPoint - feet;
            Vector3 facing = new(-Mathf.Sin(yaw), 0f, -Mathf.Cos(yaw));
            // Horizontal unit vector at right angles to facing. Only its absolute dot is used, so
            // left and right count the same.
            Vector3 side = new(-facing.Z, 0f, facing.X);
            float fraction = local.Y / height;
            float forward = local.Dot(facing) / bodyRadius;
            float lateral = Mathf.Abs(local.Dot(side)) / bodyRadius;

            if (species.Upright)
            {
                // For example, with height 2 a hit at 0.8 gives fraction 0.4, which counts as
                // legs.
                if (fraction < 0.45f)
                {
                    return HitZone.Limb;
                }
                if (fraction >= 0.86f)
                {
                    return HitZone.Head;
                }
                // In the middle band, hits more than 0.6 radii to either side count as limbs. For
                // example, radius 0.4 and a sideways offset of 0.3 give 0.75, so Limb.
                return lateral > 0.6f ? HitZone.Limb : HitZone.Body;
            }

            if (fraction < 0.38f)
            {
                return HitZone.Limb;
            }
            // For a non-upright species the head must be high and also more than 0.2 radii ahead
            // of the feet along facing.
            return fraction >= 0.62f && forward > 0.2f ? HitZone.Head : HitZone.Body;
        }

        public static Vector3 ImpactPoint(AnimalRecord record, Vector3 origin, Vector3 direction)
        {
            float height = Mathf.Max(record.Species.BodyHeight, 0.01f);
            float bodyRadius = Mathf.Max(record.Species.BodyRadius, 0.01f);
            // The capsule axis runs from bodyRadius up to height minus bodyRadius. Both ends are
            // clamped at half height, so when the radius is at least half the height the axis
            // collapses to one point at mid height.
            Vector3 start = record.Position + Vector3.Up * Mathf.Min(bodyRadius, height * 0.5f);
            Vector3 end = record.Position + Vector3.Up * Mathf.Max(height - bodyRadius, height * 0.5f);
            Vector3 axis = direction.Normalized();
            // A zero direction normalizes to zero, so there is no ray; the mid-height point is
            // returned instead.
            if (axis.LengthSquared() < 0.5f)
            {
                return record.Position + Vector3.Up * (height * 0.5f);
            }

            Vector3 diff = end - start;
            Vector3 delta = start - origin;
            float diffLength = diff.LengthSquared();
            float axisDiff = axis.Dot(diff);
            float axisDelta = axis.Dot(delta);
            float deltaDiff = diff.Dot(delta);
            // Zero when the ray runs parallel to the axis, or when the axis has collapsed to a
            // point.
            float denominator = diffLength - axisDiff * axisDiff;
            float ray;
            float segment;
            if (denominator > 0.0001f)
            {
                ray = (axisDiff * deltaDiff - axisDelta * diffLength) / -denominator;
                // The ray parameter is kept at 0 or above, so the chosen point never lies behind
                // the shot's origin.
                ray = Mathf.Max(ray, 0f);
                // The axis point is found by projecting the clamped ray point onto the axis,
                // clamped to its ends, then scaled to 0..1.
                segment = Mathf.Clamp(axisDiff * ray - deltaDiff, 0f, diffLength) / diffLength;
            }
            else
            {
                // When parallel, the ray point nearest the axis start is used instead.
                ray = Mathf.Max(axisDelta, 0f);
                segment = diffLength > 0.0001f
                    ? Mathf.Clamp(axisDiff * ray - deltaDiff, 0f, diffLength) / diffLength
                    : 0f;
            }

            Vector3 center = start + diff * segment;
            Vector3 offset = origin + axis * ray - center;
            float length = offset.Length();
            // The surface point is the axis point moved toward the ray by at most bodyRadius. For
            // example, an offset of 3 with radius 0.5 lands 0.5 out from the axis.
            return length <= 0.0001f ? center : center + offset * (Mathf.Min(length, bodyRadius) / length);
        }

        public static HitZone Aimed(AnimalRecord record, Vector3 origin, Vector3 direction)
            => Classify(record, ImpactPoint(record, origin, direction));
    }
}
