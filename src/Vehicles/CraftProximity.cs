using System;
using Godot;
using Zalteno.Core.World;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// The fly-craft's forward proximity sensor. The controller reads <see cref="SpeedCap"/>,
/// <see cref="ClimbWanted"/> and <see cref="Steer"/>, and brakes, climbs and steers on them.
///
/// Terrain is sampled from the heightmap along the heading, on the centre line and to
/// either side. Objects are probed with rays straight ahead. When something is close
/// enough to matter, a fan of other headings and a climb ray are tried, and the one with
/// clearly more clear air wins. A cliff means climb, and a building means steer to the
/// clear side.
/// </summary>
internal sealed class CraftProximity
{
    public const float Brake = 60f;
    const float MinSpeed    = 14f;
    const float TerrainMargin = 3f;
    const float ObjectGap     = 6f;
    const float ScanSeconds = 0.04f;  // 25 Hz
    const int TerrainSteps = 12;      // height samples along the forward sightline

    /// <summary>
    /// Seconds until the next scan. Reset zeroes it, so a Reset from outside makes the next Scan
    /// run at once.
    /// </summary>
    float _clock;

    /// Highest speed along the heading that still leaves room to stop, in m/s.
    public float SpeedCap { get; private set; } = float.MaxValue;

    /// Climb rate wanted to clear terrain or buildings, in m/s. Negative infinity
    /// when no climb is needed.
    public float ClimbWanted { get; private set; } = float.NegativeInfinity;

    /// A unit heading around buildings. ZERO = none needed.
    public Vector3 Steer { get; private set; } = Vector3.Zero;

    /// 0 = straight ahead, 1 = max lateral commitment.
    public float Urgency { get; private set; }

    /// Forward direction (unit, horizontal) as of the last scan.
    public Vector3 Along { get; private set; }

    // For debug / HUD diagnostics.
    public string Action { get; private set; } = "";
    public bool   Engaged { get; private set; }

    public void Reset()
    {
        ClimbWanted = float.NegativeInfinity;
        SpeedCap    = float.MaxValue;
        Steer       = Vector3.Zero;
        Urgency     = 0f;
        Engaged     = false;
        Action      = "";
        _clock      = 0f;
    }

    public void Scan(float dt, PhysicsDirectSpaceState3D space, Rid self,
                     Vector3 origin, Vector3 v, Vector3 nose, float maxClimb)
    {
        _clock -= dt;
        if (_clock > 0f) return;
        _clock = ScanSeconds;
        Reset();   // Reset zeroes the clock; it is set again below
        _clock = ScanSeconds;

        var hv = new Vector3(v.X, 0f, v.Z);
        float speed = (float)hv.Length();
        // Below 14 m/s of horizontal speed the outputs keep their reset values, so Shape passes
        // velocity through. Along keeps the heading from the last full scan.
        if (speed < MinSpeed) return;   // hovering / slow taxi
        var dH = hv / speed;
        Along = dH;

        // The look: long enough to stop from this speed (v²/(2·60)), padded a little more
        // when the nose is on the heading. The floor keeps a slow craft looking at least
        // this far ahead.
        const float MinLook = 60f;
        float pad  = (float)Mathf.Lerp(8.6f, 12.6f, Mathf.Max(0f, dH.Dot(nose)));
        // Stopping distance at Brake, v²/(2·60). At 40 m/s with the nose on the heading the look
        // is 36 + 13.3 + 12.6 + 20, about 82 m.
        float want = speed * speed / 120f;
        float look = Mathf.Clamp(speed * 0.9f + want + pad + 20f, MinLook, 340f);

        // Terrain must run first, because it assigns ClimbWanted while the object scan only raises
        // it.
        bool t = ScanTerrain(origin, dH, speed, look, pad, maxClimb);
        bool o = ScanObjects(space, self, origin, v, dH, speed, look, pad, maxClimb);
        // A cap up to 2% above the current speed does not count as engaged.
        Engaged = SpeedCap < speed * 1.02f || Steer != Vector3.Zero || ClimbWanted > float.NegativeInfinity;
        if (Engaged) Action = o ? "EVADING" : t ? "CLIMBING" : "BRAKING";
    }

    /// <summary>
    /// Reshapes a desired velocity: bends it toward <see cref="Steer"/> by
    /// <see cref="Urgency"/> and caps its part along the heading at <see cref="SpeedCap"/>.
    /// </summary>
    public Vector3 Shape(Vector3 vd)
    {
        if (!Engaged) return vd;
        // A desired velocity of 1 m/s or less is left unturned, and a bent one keeps its length.
        if (Steer != Vector3.Zero && Urgency > 0f && vd.LengthSquared() > 1f)
            vd = vd.Lerp(Steer * vd.Length(), Urgency);
        float along = (float)vd.Dot(Along);
        // Only the forward part above the cap is removed. The lateral part and any reverse part
        // are untouched.
        if (along > SpeedCap) vd -= Along * (along - SpeedCap);
        return vd;
    }

    /// <summary>
    /// Samples the heightmap along the heading, on the centre line and to either side,
    /// for the climb needed to clear it and the speed that leaves time for that climb.
    /// </summary>
    bool ScanTerrain(Vector3 origin, Vector3 dH, float hv, float look, float radius, float maxClimb)
    {
        var wr = WorldRuntime.Current;
        if (wr == null) return false;
        // Side samples sit 6.9 m to either side, and the highest of the three is what must be
        // cleared.
        var side = new Vector3(-dH.Z, 0f, dH.X) * 6.9f;
        float cap = Mathf.Max(0f, maxClimb * 0.85f);

        // Climb rates at or below this count as none.
        const float MinNear = 0.5f;

        float worst = float.NegativeInfinity, speed = float.MaxValue;
        for (int i = 1; i <= TerrainSteps; i++)
        {
            // Twelve even steps from radius out to look, the first one step past radius. With look
            // 82 and radius 12.6 the steps are about 5.8 m.
            float d = radius + (look - radius) * i / TerrainSteps;
            var p = origin + dH * d;
            float ground = Mathf.Max(wr.HeightAt((float)p.X, (float)p.Z),
                           Mathf.Max(wr.HeightAt((float)(p.X + side.X), (float)(p.Z + side.Z)),
                                     wr.HeightAt((float)(p.X - side.X), (float)(p.Z - side.Z))));
            float need = (float)(ground + TerrainMargin - origin.Y);
            if (need <= 0f) continue;
            // Climb rate that gains need by the time d is reached: 10 m over 40 m at 20 m/s is 5
            // m/s.
            worst = Mathf.Max(worst, need / (d / hv));
            // Speed at which climbing at cap still makes it, d·cap/need. A cap of 8.5 m/s, a need
            // of 10 m and a distance of 40 m give 34 m/s. A cap of 0.5 or less gives 0.
            speed = Mathf.Min(speed, cap > MinNear ? d * cap / need : 0f);
        }
        if (worst == float.NegativeInfinity) return false;

        ClimbWanted = Mathf.Min(worst * 1.1f, cap);
        SpeedCap    = Mathf.Min(SpeedCap, speed);
        // A climb is still set when worst is 0.5 m/s or less, but the scan then reports no
        // terrain.
        return worst > MinNear;
    }

    bool ScanObjects(PhysicsDirectSpaceState3D space, Rid self,
                     Vector3 origin, Vector3 v, Vector3 dH, float hv, float look, float radius, float maxClimb)
    {
        // Forward rays follow the full velocity, vertical part included, while the fan uses the
        // level heading.
        var dn   = v.Normalized();
        var side = new Vector3(-dH.Z, 0f, dH.X);
        var eye  = origin + Vector3.Up * 0.9f;

        // Straight ahead, then probes on either side and one a metre higher.
        float forward = Cast(space, self, eye, dn, look);
        forward = Mathf.Min(forward, Cast(space, self, eye + side * 6.9f, dn, look));
        forward = Mathf.Min(forward, Cast(space, self, eye - side * 6.9f, dn, look));
        forward = Mathf.Min(forward, Cast(space, self, eye + Vector3.Up, dn, look));
        // Cast returns look for a miss, so only nearer hits get past this.
        if (forward >= look) return false;              // clear — the pilot drives

        float nearClear = forward - radius;
        float nearSpeed = SafeSpeed(nearClear);
        SpeedCap = Mathf.Min(SpeedCap, nearSpeed);
        // How hard to turn, rising as the speed nears what this clearance can stop from.
        float urgency = Mathf.SmoothStep(0.7f, 1.2f, hv / Mathf.Max(nearSpeed, 1f));
        // The cap set above stays even when no turn is wanted.
        if (urgency <= 0f) return false;

        // Look for a heading, or a climb, with clearly more clear air than straight ahead.
        float best = nearClear;
        var clear = Vector3.Zero;
        bool climb = false;
        foreach (var deg in FanDegrees)
        {
            var dir = dH.Rotated(Vector3.Up, Mathf.DegToRad(deg));
            float c = Cast(space, self, eye, dir, look);
            c = Mathf.Min(c, Cast(space, self, eye + new Vector3(-dir.Z, 0f, dir.X) * 6.9f, dir, look));
            c = Mathf.Min(c, Cast(space, self, eye - new Vector3(-dir.Z, 0f, dir.X) * 6.9f, dir, look));
            c -= radius;
            // Each later heading must beat the best so far by 30% plus 10 m. The c > best test
            // only matters when best is below about -33 m.
            if (c > best * 1.3f + 10f && c > best) { best = c; clear = dir; climb = false; }
        }
        if (maxClimb > 5f)
        {
            const float climbDeg = 30f;
            var dir = dH * Mathf.Cos(Mathf.DegToRad(climbDeg)) + Vector3.Up * Mathf.Sin(Mathf.DegToRad(climbDeg));
            float c = Cast(space, self, eye, dir, look) - radius;
            // The climb ray is tried last. When it wins it replaces any fan heading.
            if (c > best * 1.3f + 10f && c > best) { best = c; clear = Vector3.Zero; climb = true; }
        }

        Urgency = urgency;
        if (climb) ClimbWanted = Mathf.Max(ClimbWanted, maxClimb * 0.9f * urgency);
        else if (clear != Vector3.Zero) Steer = clear;
        // Let speed carry into the better direction rather than dropping it.
        SpeedCap = Mathf.Min(SpeedCap, Mathf.Lerp(nearSpeed, SafeSpeed(best), urgency));
        return clear != Vector3.Zero;
    }

    /// <summary>
    /// The speed from which the craft still stops in time: the clear distance less a
    /// 6 m margin, as <c>v = sqrt(2·a·d)</c> with a deceleration of 42 m/s².
    /// </summary>
    static float SafeSpeed(float clear) => Mathf.Sqrt(84f * Mathf.Max(0f, clear - 6f));

    // Each side at increasing deflection.
    static readonly float[] FanDegrees = { 25f, -25f, 50f, -50f, 80f, -80f };

    /// Hit distance, or <paramref name="length"/> when the ray is clear.
    static float Cast(PhysicsDirectSpaceState3D space, Rid self,
                      Vector3 from, Vector3 dir, float length)
    {
        // The number is the collision mask. The craft's own body is excluded so the ray never hits
        // it.
        var q = PhysicsRayQueryParameters3D.Create(from, from + dir * length, 5245633u);
        q.Exclude = new Godot.Collections.Array<Rid> { self };
        var hit = space.IntersectRay(q);
        return (float)(hit.Count == 0 ? length : from.DistanceTo(hit[Interned.Key("position")].AsVector3()));
    }
}
