using Godot;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Combat;

// Hit-zone damage. Every weapon impact on a LIVING target resolves to one of three
// zones: the head doubles a strike's damage, a limb halves it, the body is neutral.
//
// The zones are GEOMETRIC: the point's altitude within the species' body height
// picks the band (an upright body's limbs span the lowest band, its head the top),
// and the horizontal offset from the body axis separates the band's core (body)
// from its extremities (limbs). On a four-legged body the low band is the legs
// and the head is the high band's forward end.
public static class HitZones
{
	public const float HeadMultiplier = 2.0f;
	public const float LimbMultiplier = 0.5f;

	// damage scaled by the zone's multiplier (body is the neutral 1.0)
	public static float Apply(float damage, HitZone zone)
	{
		return damage * Multiplier(zone);
	}

	public static float Multiplier(HitZone zone)
	{
		return zone switch
		{
			HitZone.Head => HeadMultiplier,
			HitZone.Limb => LimbMultiplier,
			_ => 1.0f,
		};
	}

	// the lowercased noun the event text uses for the zone
	public static string Label(HitZone zone)
	{
		return zone switch
		{
			HitZone.Head => "head",
			HitZone.Limb => "limb",
			_ => "body",
		};
	}

	public static HitZone Classify(AnimalRecord record, Vector3 worldPoint)
	{
		return Classify(record.Species, record.Position, record.Yaw, worldPoint);
	}

	public static HitZone Classify(AnimalSpecies species, Vector3 feet, float yaw, Vector3 worldPoint)
	{
		// A zero or negative size would divide by zero below; the 0.01 floor keeps the ratios
		// finite.
		var height = Mathf.Max(species.BodyHeight, 0.01f);
		var radius = Mathf.Max(species.BodyRadius, 0.01f);
		var offset = worldPoint - feet;
		// facing direction (-Z at yaw 0) and its horizontal side axis
		var forward = new Vector3(-Mathf.Sin(yaw), 0f, -Mathf.Cos(yaw));
		// Forward turned a quarter turn in the horizontal plane; only its absolute dot is used, so
		// left and right count alike.
		var side = new Vector3(-forward.Z, 0f, forward.X);
		// Fraction of body height above the feet: 0 at the feet, 1 at the top. A point above the
		// body still reads as head or body.
		var altitude = offset.Y / height;
		// Positive in front of the body axis, in units of body radius; only the four-legged test
		// uses it.
		var reach = offset.Dot(forward) / radius;
		var lateral = Mathf.Abs(offset.Dot(side)) / radius;
		if (species.Upright)
		{
			if (altitude < 0.45f)
			{
				return HitZone.Limb;
			}
			if (altitude >= 0.86f)
			{
				return HitZone.Head;
			}
			// Middle band of an upright body: more than 0.6 radii off the axis sideways is an arm,
			// so limb.
			return lateral > 0.6f ? HitZone.Limb : HitZone.Body;
		}
		if (altitude < 0.38f)
		{
			return HitZone.Limb;
		}
		// Four-legged head: high band and more than 0.2 radii forward; a high point at or behind
		// the axis is body.
		return altitude >= 0.62f && reach > 0.2f ? HitZone.Head : HitZone.Body;
	}

	// the point where a ray meets the body: the closest point of the ray to the
	// body capsule's vertical axis, pushed out to the body's surface radius.
	public static Vector3 ImpactPoint(AnimalRecord record, Vector3 origin, Vector3 direction)
	{
		var height = Mathf.Max(record.Species.BodyHeight, 0.01f);
		var radius = Mathf.Max(record.Species.BodyRadius, 0.01f);
		// Axis ends sit one radius in from the feet and top, but never past mid-height, so a squat
		// body keeps bottom at or below top.
		var bottom = record.Position + Vector3.Up * Mathf.Min(radius, height * 0.5f);
		var top = record.Position + Vector3.Up * Mathf.Max(height - radius, height * 0.5f);
		var ray = direction.Normalized();
		// A zero direction normalizes to zero; the shot then resolves to mid-body rather than a
		// meaningless closest point.
		if (ray.LengthSquared() < 0.5f)
		{
			return record.Position + Vector3.Up * height * 0.5f;
		}
		var axis = top - bottom;
		var toBottom = bottom - origin;
		var axisLengthSq = axis.LengthSquared();
		var rayDotAxis = ray.Dot(axis);
		var rayDotToBottom = ray.Dot(toBottom);
		var axisDotToBottom = axis.Dot(toBottom);
		// Zero when the ray runs parallel to the axis; the general closest-point solve would then
		// divide by near zero.
		var denominator = axisLengthSq - rayDotAxis * rayDotAxis;
		float along;
		if (denominator > 0.0001f)
		{
			// Distance along the ray to its closest approach to the axis line, floored at 0 so a
			// body behind the origin measures from the origin.
			along = Mathf.Max((rayDotAxis * axisDotToBottom - rayDotToBottom * axisLengthSq) / -denominator, 0f);
		}
		else
		{
			// Parallel ray: take the projection of the bottom end onto the ray instead.
			along = Mathf.Max(rayDotToBottom, 0f);
		}
		// a body no taller than its girth has a single-point axis
		var t = axisLengthSq > 0f
			? Mathf.Clamp(rayDotAxis * along - axisDotToBottom, 0f, axisLengthSq) / axisLengthSq
			: 0f;
		var onAxis = bottom + axis * t;
		var outward = origin + ray * along - onAxis;
		var distance = outward.Length();
		if (distance <= 0.0001f)
		{
			return onAxis;
		}
		// Points inside the capsule keep their depth; points farther than the radius are pulled
		// back onto the surface.
		return onAxis + outward * (Mathf.Min(distance, radius) / distance);
	}

	/// <summary>
	/// Aim-based zone: where the ray meets the body, classified by height and offset.
	/// </summary>
	public static HitZone Aimed(AnimalRecord record, Vector3 origin, Vector3 direction)
	{
		return Classify(record, ImpactPoint(record, origin, direction));
	}
}
