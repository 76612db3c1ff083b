using Godot;
using Zalteno.Core.World.Landmarks;

namespace Zalteno.Core.Bots;

/// <summary>
/// Shared nearshore landing-site search plus fixed-wing glide-slope geometry for NPC air bots.
/// Falls back to the ground point below <c>nearPoint</c> when no acceptable flat, dry, land-backed LZ is found inside the search radius.
/// </summary>
public static class BotAirPilot
{
    /// <summary>
    /// Searches rings 8 m apart out to maxRadius: one sample at the centre, then 12 samples 30°
    /// apart per ring. If nothing passes, it returns the ground height directly below nearPoint,
    /// even over water or blocked ground.
    /// </summary>
    public static Vector3 FindLandingZone(
        Vector3 nearPoint,
        System.Func<float, float, float> sampleHeight,
        System.Func<float, float, bool>? isBlocked = null,
        System.Func<float, float, float>? sampleWaterDepth = null,
        float maxRadius = 80f)
    {
        var fallback = new Vector3(nearPoint.X, sampleHeight((float)nearPoint.X, (float)nearPoint.Z), nearPoint.Z);
        float best = float.MaxValue;
        bool found = false;
        for (float r = 0f; r <= maxRadius; r += 8f)
        {
            // At r = 0 all angles give the same point, so a single sample is taken.
            int samples = r < 1f ? 1 : 12;
            for (int s = 0; s < samples; s++)
            {
                float a = s / (float)samples * 6.2831855f;
                float px = (float)nearPoint.X + Mathf.Cos(a) * r;
                float pz = (float)nearPoint.Z + Mathf.Sin(a) * r;
                if (isBlocked != null && isBlocked(px, pz))
                    continue;
                float y = sampleHeight(px, pz);
                if (y < 0.6f)
                    continue; // do not land over open water
                if (sampleWaterDepth != null && sampleWaterDepth(px, pz) > 0.25f)
                    continue;
                float min = y;
                float max = y;
                bool flat = true;
                // Four probes 7 m out in the cardinal directions. Any probe that is low, wet or
                // blocked rejects the candidate.
                for (int d = 0; d < 4; d++)
                {
                    float ang = d * (float)(Mathf.Pi / 2f);
                    float qx = px + Mathf.Cos(ang) * 7f;
                    float qz = pz + Mathf.Sin(ang) * 7f;
                    float qy = sampleHeight(qx, qz);
                    if (qy < 0.4f || (sampleWaterDepth != null && sampleWaterDepth(qx, qz) > 0.25f)
                        || (isBlocked != null && isBlocked(qx, qz)))
                    {
                        flat = false;
                        break;
                    }
                    if (qy < min) min = qy;
                    if (qy > max) max = qy;
                }
                // The height spread across centre and probes must stay within 2.2 m.
                if (!flat || (max - min) > 2.2f)
                    continue;
                // Lower is better. Example: a 0.5 m spread on the 8 m ring scores 0.5*4 + 8*0.15 =
                // 3.2. Ties keep the earlier sample.
                float score = (max - min) * 4f + r * 0.15f;
                if (score < best)
                {
                    best = score;
                    // The returned height is the centre sample, not an average of the probes.
                    fallback = new Vector3(px, y, pz);
                    found = true;
                }
            }
            // Stops after a ring only when best is under 1.6. Because of the r*0.15 term, that is
            // possible only on the 0 m and 8 m rings.
            if (found && best < 1.6f)
                break;
        }
        return fallback;
    }

    /// <summary>Glide-slope landing geometry: picks the runway end nearer the aircraft and returns the
    /// final approach point, that threshold and the approach direction.</summary>
    public static (Vector3 previousWaypoint, Vector3 threshold, Vector3 approachDirection)
        PlanRunwayApproach(AirfieldSite site, Vector3 aircraftPos)
    {
        var a = site.Threshold(false);
        var b = site.Threshold(true);
        // The Threshold(true) end is used only when strictly nearer; ties go to the other end.
        bool far = aircraftPos.DistanceSquaredTo(b) < aircraftPos.DistanceSquaredTo(a);
        var threshold = far ? b : a;
        // Flipped with the chosen end so it always points from the final approach point toward the
        // threshold.
        var approach = (far ? -site.RunwayForward : site.RunwayForward).Normalized();
        // Final approach point 850 m out along the runway axis, 88 m up.
        var final = threshold - approach * 850f + Vector3.Up * 88f;
        // The third element is the unit approach direction.
        return (final, threshold, approach);
    }
}
