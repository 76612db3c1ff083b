using Godot;

namespace Zalteno.Core.World.Water;

/// <summary>Keeps the player and vehicles acting on the ocean and the ocean showing for them:
/// the bow setting water aside, a body going in, the spray thrown off a fast hull.</summary>
/// <remarks>One of these rides each contactor.</remarks>
public sealed partial class WaterContactFx : Node
{
    /// <summary>How far the camera can be and a contact still show.</summary>
    public const float Reach = 180f;

    /// <summary>The slowest downward crossing that still makes a splash.</summary>
    public const float EntrySpeed = 1f;

    /// <summary>The speed along the surface above which a body in the water leaves a wake.</summary>
    public const float WakeSpeed = 1.2f;

    /// <summary>The extent below which a body raises a plunge splash and not a hull's wave.</summary>
    public const float HullSize = 0.9f;

    public required Node3D Body { get; init; }

    /// <summary>Where about on the body the ocean meets it, in the body's own frame.</summary>
    public Vector3 Centre { get; init; }

    /// <summary>The half-extents of the body's box around <see cref="Centre"/>.</summary>
    public Vector3 HalfSize { get; init; } = new Vector3(0.25f, 0.25f, 0.25f);

    public float Mass { get; init; } = 10f;

    /// <summary>Only the falls: a body set to this makes splashes on entry but no wake.</summary>
    public bool EntryOnly { get; init; }

    // Kept in world space rather than in the body's own frame: this is handed to the ocean's point
    // buffer, which is, and a movement read across the body's own turning would show up as waves.
    Vector3 _last;
    /// <summary>
    /// Until a first position is known, velocity reads zero, so the first step never makes a splash
    /// or wake.
    /// </summary>
    bool _hasLast;
    /// <summary>
    /// -1 means dry or untracked, so the next wet step moving down fast enough counts as an entry.
    /// </summary>
    float _wasIn = -1f;
    /// <summary>
    /// Cooldowns start at zero and keep counting below it, so each effect can fire at its first
    /// chance.
    /// </summary>
    float _entryCooldown, _wakeCooldown, _rippleCooldown, _sprayCooldown;

    public override void _Ready()
    {
        if (DisplayServer.GetName() == "headless") SetPhysicsProcess(false);
    }

    public override void _PhysicsProcess(double delta)
    {
        var dt = (float)delta;
        // A zero step would divide by zero in the velocity below.
        if (dt <= 0f || !GodotObject.IsInstanceValid(Body) || !Body.IsInsideTree()) return;

        // These count down before any early return, so cooldowns keep expiring while the body is
        // dry or out of view.
        _entryCooldown -= dt;
        _wakeCooldown -= dt;
        _rippleCooldown -= dt;
        _sprayCooldown -= dt;

        var xf = Body.GlobalTransform;
        var centre = xf * Centre;
        var vel = _hasLast ? (centre - _last) / dt : Vector3.Zero;
        // A jump of over 20 m in one step is taken as a teleport and makes no splash. _last still
        // updates, so the next step's velocity is normal.
        var moved = _hasLast && _last.DistanceSquaredTo(centre) > 20f * 20f;
        _last = centre;
        _hasLast = true;

var ocean = WaterSystem.Instance;
        // Every skip, including having no camera, resets _wasIn, so coming back into range or
        // water can count as an entry again.
        if (ocean is null || moved || !Near(centre) || !ocean.HasWaterAt(centre)) { _wasIn = -1f; return; }

        // The body's own extent lets either end be in the water.
        var depth = WaterContactFx.Extent(xf, Centre, HalfSize);
        (float lowest, float highest) = (depth.Item1, depth.Item2);
        var level = ocean.GetWaveHeight(centre);
        // This is the depth of the lowest corner below the wave height at the centre. A positive
        // value means at least partly wet.
        var wasIn = level - lowest;
        var at = new Vector3(centre.X, level, centre.Z);
        // Only horizontal extent chooses plunge or hull. The default 0.25 half-size stays under
        // HullSize.
        var size = (float)Mathf.Max(HalfSize.X, HalfSize.Z);

        // Downward speed is -vel.Y, and there is at most one entry every 0.6 s.
        if (GoesIn(_wasIn, wasIn, -(float)vel.Y) && _entryCooldown <= 0f)
        {
            _entryCooldown = 0.6f;
            Entry(ocean, at, xf, -(float)vel.Y, size);
        }

        // Stored before the wake check, so it is kept on steps that make no wake.
        _wasIn = wasIn;
        var along = new Vector3(vel.X, 0f, vel.Z);
        var speed = (float)along.Length();
        // A wake forms only while the body straddles the surface. A body fully under, or slower
        // than WakeSpeed, makes none.
        if (EntryOnly || wasIn <= 0f || highest < level || speed < WakeSpeed) return;

        // Wet depth is capped at the body's full height.
        Plough(ocean, at, xf, along, speed, Mathf.Min(wasIn, (float)(highest - lowest)), size);
    }

    /// <summary>When a body has begun going into the water, and so what kind of splash is made. Below
    /// the water (<paramref name="wasIn"/> ≤ 0 last step) and not already under it — the entry this
    /// asks about is that first touch, and the ploughing below it is what stirs the water once it is
    /// in, not a second entry. <paramref name="downSpeed"/> is how fast, so parting the surface rather
    /// than settling onto it makes the splash; a body at rest (or the level rising past it up a shelf)
    /// makes none.</summary>
    internal static bool GoesIn(float wasIn, float wetDepth, float downSpeed)
        => wasIn <= 0f && wetDepth > 0f && downSpeed > EntrySpeed;

    /// <summary>The interval along a body the ocean can show. Built by hand — the global transform's
    /// basis is not orthonormal once the node scales the swimmer's collider into a head and body.
    /// One corner is the lowest the body can be and another the highest,
    /// whatever way it is turned; measuring the centre's height instead reads as dry whenever the level is
    /// between the two, which is exactly when only one end has gone in.</summary>
    internal static (float lowest, float highest) Extent(Transform3D xf, Vector3 centre, Vector3 half)
    {
        var lo = float.PositiveInfinity;
        var hi = float.NegativeInfinity;
        // The three low bits of i choose the sign on X, Y and Z, giving all eight corners.
        for (var i = 0; i < 8; i++)
        {
            var corner = centre + new Vector3(
                (i & 1) == 0 ? -half.X : half.X,
                (i & 2) == 0 ? -half.Y : half.Y,
                (i & 4) == 0 ? -half.Z : half.Z);
            // Each corner goes through the full transform, so scale and shear are counted.
            var y = (float)(xf * corner).Y;
            lo = Mathf.Min(lo, y);
            hi = Mathf.Max(hi, y);
        }
        return (lo, hi);
    }

    bool Near(Vector3 at)
    {
        var camera = ((Node)Body).GetViewport()?.GetCamera3D();
        return camera is not null && camera.GlobalPosition.DistanceSquaredTo(at) < Reach * Reach;
    }

    void Entry(WaterSystem ocean, Vector3 point, Transform3D xf, float impact, float size)
    {
        var root = ((Node)Body).GetTree()?.Root;
        var kind = WaterDisplacement.ForImpact(impact, Mass, size);
        if (size < HullSize)
        {
            ocean.RegisterSplash(point, kind);
            WaterSplashFX.SpawnPlunge(point, impact, Mass, root, false);
            return;
        }
        WaterSplashFX.SpawnImpact(point, impact, size, root);
        ocean.RegisterSplash(point, kind);

        // A hull also splashes at the ends of its two axes.
        var reduced = WaterDisplacement.ForImpact(impact * 0.8f, Mass * 0.4f, size * 0.6f);
        // Normalised so each offset is exactly the half-extent, whatever the node's scale.
        var across = xf.Basis.X.Normalized() * HalfSize.X;
        var lengthwise = xf.Basis.Z.Normalized() * HalfSize.Z;
        var offsets = new Vector3[] { across, -across, lengthwise, -lengthwise };
        for (var i = 0; i < offsets.Length; i++)
        {
            // Flattened so all four splashes sit at the centre's wave height.
            var p = point + new Vector3(offsets[i].X, 0f, offsets[i].Z);
            ocean.RegisterSplash(p, reduced);
            WaterSplashFX.SpawnImpact(p, impact * 0.8f, size * 0.6f, root);
        }
    }

    /// <param name="depth">How much of the body is in the water just now; the wake is that tall,
    /// because a hull that only floats on the surface leaves no scar.</param>
    void Plough(WaterSystem ocean, Vector3 point, Transform3D xf, Vector3 along, float speed, float depth, float size)
    {
        // This is only reached with speed ≥ WakeSpeed, so dir is a unit horizontal vector.
        var dir = along / speed;
        var body = WaterDisplacement.ForObjectWake(Mass, size, depth, speed);
        if (size >= HullSize)
        {
            // The vehicle's own heading, flattened; where it has none, the direction of travel.
            var bow = -xf.Basis.Z;
            bow.Y = 0f;
            // A heading pointing straight up or down flattens to nothing, and the travel direction
            // stands in.
            if (bow.LengthSquared() < 0.0001f) bow = dir;
            ocean.AddHull(Body.GetInstanceId(), point, bow.Normalized(), along,
                (float)HalfSize.Z, (float)HalfSize.X, body.Depth, body.Foam, body.Push);
        }
        else
        {
            // The cooldown is passed by ref with a 0.2 s interval; this class only counts it down.
            ocean.RegisterWakeWithCooldown(point, along, size * 2f,
                body.WakeIntensity, ref _wakeCooldown, 0.2f, body.Push);
        }

        if (_rippleCooldown <= 0f)
        {
            var rear = point + dir * size;
            ocean.RegisterSplash(rear, WaterDisplacement.ForImpact(speed * 0.6f, Mass * 0.35f, size * 0.65f));
            _rippleCooldown = 0.3f;
        }
        // Spray off both sides of a fast body, and unlike a body going in this is the one that
        // repeats all the way along.
        if (speed > 4f && _sprayCooldown <= 0f)
        {
            // The interval is 2/speed clamped to 0.08–0.3 s. Just over 4 m/s gives 0.3, 10 m/s
            // gives 0.2, and 25 m/s or more gives 0.08.
            _sprayCooldown = Mathf.Clamp(0.5f / speed * 4f, 0.08f, 0.3f);
            var root = ((Node)Body).GetTree()?.Root;
            // This is dir turned 90° in the horizontal plane and still unit length, so the two
            // sprays mirror each other at 0.8·size.
            var side = new Vector3(-dir.Z, 0f, dir.X);
            var rear = point + dir * size;
            WaterSplashFX.SpawnBoatSpray(rear + side * size * 0.8f, side, speed, root);
            WaterSplashFX.SpawnBoatSpray(rear - side * size * 0.8f, -side, speed, root);
        }
    }
}
