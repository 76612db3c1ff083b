using Godot;
using Zalteno.Core.World;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// Forward obstacle detection, graded with the reaction radius so the response is gradual rather than
/// panicked. A ray fan with the terrain height under it rather than a sphere sweep.
/// </summary>
internal sealed class CraftProximity
{
    public const float Brake = 60f;
    private const float MinSpeed = 14f;
    private const float TerrainMargin = 3f;
    private const float ObjectGap = 6f;
    private const float ScanSeconds = 0.04f;
    private static readonly float[] FanDegrees = [25f, -25f, 50f, -50f, 80f, -80f];
    private const int TerrainSteps = 12;

    /// <summary>The speed the craft can still stop from, taken from the worst of the terrain and object
    /// scans below.</summary>
    public float SpeedCap { get; private set; } = float.MaxValue;
    /// <summary>The gentlest climb that clears the ground at the current speed.</summary>
    public float ClimbWanted { get; private set; } = float.NegativeInfinity;
    /// <summary>A horizontal direction that passes an obstacle ahead, for thrust to be shaped toward;
    /// zero when nothing is needed or nothing is clear.</summary>
    public Vector3 Steer { get; private set; }
    /// <summary>How much of the shaped controls are handed over (0–1), ramping with threat depth so a
    /// grazing ridge turns the craft rather than stopping it.</summary>
    public float Urgency { get; private set; }
    /// <summary>The craft's horizontal direction of travel, the shaping's axis.</summary>
    public Vector3 Along { get; private set; }
    public bool Engaged { get; private set; }
    /// <summary>What the craft is doing about an obstacle, for the line the controls show.</summary>
    public string Action { get; private set; } = string.Empty;

    private float _clock;

    /// <summary>Throws away anything a previous pass decided, engaged or not — done when the pass doesn't
    /// run so a scan can't act on a state that pass changed.</summary>
    public void Reset()
    {
        ClimbWanted = float.NegativeInfinity;
        SpeedCap = float.MaxValue;
        Steer = Vector3.Zero;
        Urgency = 0f;
        Engaged = false;
        Action = string.Empty;
        _clock = 0f;
    }

    public void Scan(float dt, PhysicsDirectSpaceState3D space, Rid self, Vector3 origin,
        Vector3 v, Vector3 nose, float maxClimb)
    {
        // Scans run at most every ScanSeconds; between them the last decision stands, so Shape
        // keeps acting on it each frame.
        _clock -= dt;
        if (_clock > 0f) return;
        _clock = ScanSeconds;

        // Reset zeroes the clock, so it is set again afterwards or the next frame would rescan at
        // once.
        Reset();
        _clock = ScanSeconds;

        Vector3 dH = new(v.X, 0f, v.Z);
        float hv = dH.Length();
        // Below MinSpeed nothing engages and Along keeps its old value, which is harmless since
        // Shape returns early when not engaged.
        if (hv < MinSpeed) return;
        Vector3 dHHat = dH / hv;
        Along = dHHat;

        // Reaction distance grows from 8.6 to 12.6 as travel lines up with the nose; flying
        // sideways or backwards uses the shorter figure.
        float reaction = Mathf.Lerp(8.6f, 12.6f, Mathf.Max(0f, dHHat.Dot(nose)));
        // Stopping distance at Brake deceleration: at 30 horizontal speed, 900 / 120 = 7.5.
        float rigidGap = hv * hv / (2f * Brake);
        // At 30: 27 + 7.5 + up to 12.6 + 20, about 67; the window never drops below 60 or exceeds
        // 340.
        float look = Mathf.Clamp(hv * 0.9f + rigidGap + reaction + 20f, Brake, 340f);

        bool terrain = ScanTerrain(origin, dHHat, hv, look, reaction, maxClimb);
        bool obstacle = ScanObjects(space, self, origin, v, dHHat, hv, look, reaction, maxClimb);

        // The 2% slack keeps a cap just above current speed from engaging on its own.
        Engaged = SpeedCap < hv * 1.02f || Steer != Vector3.Zero || ClimbWanted > float.NegativeInfinity;
        // Objects outrank terrain in the label, because object evasion can also raise ClimbWanted.
        if (Engaged) Action = obstacle ? "EVADING" : terrain ? "CLIMBING" : "BRAKING";
    }

    /// <summary>Shape a heading's controls: deflect toward a clear way around, and cap the speed along
    /// that heading at whatever the worst committed scan decided.</summary>
    public Vector3 Shape(Vector3 vd)
    {
        if (!Engaged) return vd;

        // A way around is a change of heading, handed over as the magnitude the heading had.
        if (Steer != Vector3.Zero && Urgency > 0f && vd.LengthSquared() > 1f)
            vd = vd.Lerp(Steer * vd.Length(), Urgency);

        float along = vd.Dot(Along);
        // Only the component along travel is trimmed; sideways and vertical parts pass untouched,
        // so steering still works at the cap.
        if (along > SpeedCap) vd -= Along * (along - SpeedCap);
        return vd;
    }

    private bool ScanTerrain(Vector3 origin, Vector3 dH, float hv, float look, float radius, float maxClimb)
    {
        var world = WorldRuntime.Current;
        if (world == null) return false;

        // Three samples across, so a wing tip over a ridge counts as much as the nose does.
        Vector3 side = new Vector3(-dH.Z, 0f, dH.X) * 6.9f;
        float climb = Mathf.Max(0f, maxClimb * 0.85f);
        float needed = float.NegativeInfinity;
        float safe = float.MaxValue;

        for (int i = 1; i <= TerrainSteps; i++)
        {
            // Samples start at the reaction radius and end at the look distance: with radius 10
            // and look 70, the first is at 15 and the last at 70.
            float d = radius + (look - radius) * i / TerrainSteps;
            Vector3 at = origin + dH * d;
            float under = Mathf.Max(world.HeightAt(at.X, at.Z),
                              Mathf.Max(world.HeightAt(at.X + side.X, at.Z + side.Z),
                                        world.HeightAt(at.X - side.X, at.Z - side.Z)));
            // Positive rise means the ground plus margin is above the craft at that sample.
            float rise = under + TerrainMargin - origin.Y;
            if (rise <= 0f) continue;

            // Vertical speed needed to gain rise in the time it takes to get there: rise 12 at 40
            // ahead and speed 20 gives 12 / 2 = 6.
            needed = Mathf.Max(needed, rise / (d / hv));
            // Highest speed at which the capped climb still clears this sample; when the climb is
            // under 0.5 the cap drops to zero and the craft has to stop.
            safe = Mathf.Min(safe, climb > 0.5f ? d * climb / rise : 0f);
        }

        if (needed == float.NegativeInfinity) return false;
        // The 10% is headroom, but it never goes above 85% of maxClimb.
        ClimbWanted = Mathf.Min(needed * 1.1f, climb);
        SpeedCap = Mathf.Min(SpeedCap, safe);
        // A tiny needed climb still sets the cap and climb, but does not count as terrain for the
        // label.
        return needed > 0.5f;
    }

    private bool ScanObjects(PhysicsDirectSpaceState3D space, Rid self, Vector3 origin,
        Vector3 v, Vector3 dH, float hv, float look, float radius, float maxClimb)
    {
        // The forward rays follow the full velocity, climb or dive included, while the fan below
        // uses the horizontal heading.
        Vector3 aheadHat = v.Normalized();
        Vector3 side = new Vector3(-dH.Z, 0f, dH.X);
        Vector3 torso = origin + Vector3.Up * 0.9f;
        float wing = 6.9f;

        // Probe with the wings too: a ship flies through a span as well as along its line.
        float raw = Cast(space, self, torso, aheadHat, look);
        raw = Mathf.Min(raw, Cast(space, self, torso + side * wing, aheadHat, look));
        raw = Mathf.Min(raw, Cast(space, self, torso - side * wing, aheadHat, look));
        // The fourth ray sits 1 above the torso to catch overhangs at canopy height.
        raw = Mathf.Min(raw, Cast(space, self, torso + Vector3.Up * 1f, aheadHat, look));

        if (raw >= look) return false;
        // Clearance left after the reaction radius; it can be negative when the hit is inside the
        // radius.
        float ahead = raw - radius;

        float safe = SafeSpeed(ahead);
        SpeedCap = Mathf.Min(SpeedCap, safe);
        // Urgency is 0 until speed reaches 70% of the safe speed and 1 at 120%, so distant
        // obstacles only cap speed.
        float urgency = Mathf.SmoothStep(0.7f, 1.2f, hv / Mathf.Max(safe, 1f));
        // When urgency is zero nothing is steered, but SpeedCap already holds the cap.
        if (urgency <= 0f) return false;

        // Rate every direction, and keep the clear way that keeps most of the heading: left or right
        // alone leaves forward arcs a corner still blocks.
        float best = ahead;
        Vector3 steer = Vector3.Zero;
        bool climb = false;

        foreach (float degrees in FanDegrees)
        {
            Vector3 heading = dH.Rotated(Vector3.Up, Mathf.DegToRad(degrees));
            float clear = Cast(space, self, torso, heading, look);
            clear = Mathf.Min(clear, Cast(space, self, torso + new Vector3(-heading.Z, 0f, heading.X) * wing, heading, look));
            clear = Mathf.Min(clear, Cast(space, self, torso - new Vector3(-heading.Z, 0f, heading.X) * wing, heading, look));
            clear -= radius;
            // An alternative must beat the current best by 30% plus 10 to be chosen. Because
            // FanDegrees runs from narrow to wide, small turns win unless a wider one is clearly
            // better.
            if (clear > best * 1.3f + 10f && clear > best)
            {
                best = clear;
                steer = heading;
                climb = false;
            }
        }

        // The climb probe is tried last, so it wins only when it beats the best sideways heading
        // by the same margin.
        if (maxClimb > 5f)
        {
            float elev = Mathf.DegToRad(30f);
            Vector3 up = dH * Mathf.Cos(elev) + Vector3.Up * Mathf.Sin(elev);
            float clear = Cast(space, self, torso, up, look) - radius;
            if (clear > best * 1.3f + 10f && clear > best)
            {
                best = clear;
                steer = Vector3.Zero;
                climb = true;
            }
        }

        Urgency = urgency;
        if (climb) ClimbWanted = Mathf.Max(ClimbWanted, maxClimb * 0.9f * urgency);
        else if (steer != Vector3.Zero) Steer = steer;
        // Allows more speed as urgency rises and a clearer way is found; with no better way, best
        // equals ahead and this is the same as safe.
        SpeedCap = Mathf.Min(SpeedCap, Mathf.Lerp(safe, SafeSpeed(best), urgency));

        return steer != Vector3.Zero;
    }

    /// <summary>
    /// Equivalent to braking at 42 per second squared over clear minus ObjectGap: with 56 clear,
    /// sqrt(84 * 50) is about 65.
    /// </summary>
    private static float SafeSpeed(float clear) => Mathf.Sqrt(84f * Mathf.Max(0f, clear - ObjectGap));

    private static float Cast(PhysicsDirectSpaceState3D space, Rid self, Vector3 from, Vector3 dir, float length)
    {
        // 2753 is the collision mask for the ray.
        var query = PhysicsRayQueryParameters3D.Create(from, from + dir * length, 2753u);
        // Without this the ships own body answers at zero range and it brakes with itself.
        query.Exclude = [self];
        var hit = space.IntersectRay(query);
        // When nothing is hit the full length is returned, which callers read as clear.
        return hit.Count != 0 ? from.DistanceTo(hit[Interned.Key("position")].AsVector3()) : length;
    }
}
