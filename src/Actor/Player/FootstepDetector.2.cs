using System;
using Godot;
using Zalteno.Core.Audio;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;

namespace Zalteno.Core.Actor.Player;

/// <summary>
/// Bone-driven footstep detector. Reads the skeleton's foot bone
/// positions, converts them to world space via the skeleton's
/// GlobalTransform, and fires OnTouchdown at descent-touchdown events
/// with a raycast-resolved Surface. It only reads bone poses; it never
/// writes to the skeleton.
///
/// State per foot: airborne flag with altitude hysteresis, peak
/// altitude tracking, and a plain time accumulator as cooldown. The
/// plant trigger fires when the foot descends through the sole height
/// threshold from an airborne state AND the body is currently grounded.
/// </summary>
public sealed class FootstepDetector
{
    private bool _initialized;
    private Foot _leftFoot = new();
    private Foot _rightFoot = new();

    /// <summary>Called at each plant-side transition with the world-
    /// space impact point, Surface tag, and a left/right flag.</summary>
    public Action<Vector3, Surface, bool>? OnTouchdown { get; set; }

    /// <summary>Latest sole-centre plant position (center of the foot at
    /// touchdown) and horizontal foot heading, updated on every plant.</summary>
    public Vector3 SoleCentre { get; private set; }
    public Vector3 FootForward { get; private set; }

    /// <summary>Minimum elapsed time between successive plants on the
    /// same foot. Suppresses double-fires from wobble at walk.</summary>
    public float MinStepInterval { get; set; } = 0.18f;

    /// <summary>
    /// Both feet must resolve; one missing foot leaves the detector disabled.
    /// </summary>
    public bool IsConfigured => _leftFoot.BoneIndex >= 0 && _rightFoot.BoneIndex >= 0;

    public bool Bind(Skeleton3D? skeleton)
    {
        // Candidate names cover several rig naming schemes; the first name that exists wins.
        _leftFoot = ResolveFoot(skeleton, "LeftFoot", "mixamorigLeftFoot", "foot_l");
        _rightFoot = ResolveFoot(skeleton, "RightFoot", "mixamorigRightFoot", "foot_r");
        // Toe bones are optional; without them a plant reports no heading and the sole centre
        // stays at the ground hit.
        _leftFoot.ToeIndex = FindBone(skeleton, "LeftToes", "LeftToeBase", "mixamorigLeftToeBase",
            "mixamorig_LeftToeBase", "toe_l");
        _rightFoot.ToeIndex = FindBone(skeleton, "RightToes", "RightToeBase", "mixamorigRightToeBase",
            "mixamorig_RightToeBase", "toe_r");
        _initialized = IsConfigured;
        return _initialized;
    }

    private static int FindBone(Skeleton3D? skeleton, params string[] candidates)
    {
        foreach (var c in candidates)
        {
            // The null-forgiving dereference assumes a non-null skeleton; Update always passes a
            // non-null one.
            int idx = skeleton!.FindBone(c);
            if (idx >= 0) return idx;
        }
        return -1;
    }


    private static Foot ResolveFoot(Skeleton3D? skeleton, params string[] candidates)
    {
        foreach (var c in candidates)
        {
            int idx = skeleton!.FindBone(c);
            if (idx < 0) continue;
            // Per-skeleton rest altitude — sole height above ground when
            // the foot is at rest in skel-space. Skeletons differ by
            // Y-offset and scale, so the plant threshold has to be
            // resolved from the actual rest pose rather than hard-coded.
            // Falls back to a 0.075 m nominal sole height if the rest
            // read is degenerate.
            float rest = skeleton.GetBoneGlobalRest(idx).Origin.Y;
            // A rest at or below the origin would make the thresholds meaningless, so a nominal
            // sole height is used instead.
            if (rest <= 0.001f) rest = 0.075f;
            return new Foot
            {
                BoneIndex = idx, BoneName = c,
                RestHeight = rest, PreviousAltitude = rest,
                Cooldown = 0.5f,
            };
        }
        return new Foot();
    }

    /// <summary>Reset the per-foot state to "just started on the
    /// ground" — called on respawn so the first frame doesn't fire
    /// a plant-event from the residual state.</summary>
    public void Reset()
    {
        // A 0.2 s cooldown still clears the default 0.18 s interval, so the first real plant after
        // respawn is not delayed.
        _leftFoot.InAir = false; _leftFoot.PeakAltitude = 0f; _leftFoot.Cooldown = 0.2f;
        _rightFoot.InAir = false; _rightFoot.PeakAltitude = 0f; _rightFoot.Cooldown = 0.2f;
    }

    /// <summary>Tick the detector. skeleton provides bone positions
    /// and the skeleton's global transform; world3D drives the ground
    /// raycast; bodyPosition supplies the fallback ground height when
    /// neither the raycast nor the world heightmap yields one.</summary>
    public void Update(
        Skeleton3D skeleton, World3D world3D, Vector3 bodyPosition,
        bool grounded, float speed, float dt,
        Func<Vector3, Surface> surfaceResolver)
    {
        // Binding is retried on every tick until both feet resolve, which lets the skeleton finish
        // loading first.
        if (!_initialized && !Bind(skeleton)) return;

        UpdateFoot(ref _leftFoot, skeleton, world3D, bodyPosition, grounded, speed, dt, surfaceResolver, isLeft: true);
        UpdateFoot(ref _rightFoot, skeleton, world3D, bodyPosition, grounded, speed, dt, surfaceResolver, isLeft: false);
    }

    private void UpdateFoot(
        ref Foot foot, Skeleton3D skeleton, World3D world3D,
        Vector3 bodyPosition, bool grounded, float speed, float dt,
        Func<Vector3, Surface> surfaceResolver, bool isLeft)
    {
        foot.Cooldown += dt;
        // Per-foot rest altitude (captured at Bind from the rest pose).
        // A plant fires when the foot is back within Epsilon of rest
        // AFTER having risen at least Lift above it. Both bands are
        // expressed relative to the skeleton's own nominal sole height.
        float restH = foot.RestHeight > 0.01f ? foot.RestHeight : 0.075f;
        // Example with rest 0.075: plant band ends at 0.11 above ground, and lift-off needs 0.145.
        float epsilon = restH + 0.035f;
        float lift = restH + 0.07f;
        float minPeak = lift;
        // Global pose is skeleton space, so the world transform below is required before comparing
        // with the ground.
        var boneSkel = skeleton.GetBoneGlobalPose(foot.BoneIndex).Origin;
        // Skeleton space → world space via the skeleton's GlobalTransform
        // (its local Transform when it is not inside the tree).
        var worldTransform = skeleton.IsInsideTree()
            ? skeleton.GlobalTransform
            : skeleton.Transform;
        Vector3 worldSole = worldTransform * boneSkel;
        float worldAltitude;
        Vector3 worldHit;
        Surface surface;
        if (world3D?.DirectSpaceState is { } space)
        {
            // Ray spans 0.35 above to 0.55 below the foot bone, so a foot slightly sunk into the
            // ground still finds the surface.
            var hit = Rays.Cast(
                space,
                worldSole + Vector3.Up * 0.35f,
                worldSole + Vector3.Down * 0.55f,
                65u);
            if (hit.Collided)
            {
                worldHit = hit.Position;
                worldAltitude = worldHit.Y;
                // Building pieces always report Wood and bypass the resolver.
                surface = hit.Collider is BuildPiece ? Surface.Wood : surfaceResolver(worldHit);
            }
            else
            {
                // Fallback chain: world heightmap, then the body height, so altitude is always
                // defined.
                worldAltitude = WorldRuntime.Current?.HeightAt(worldSole.X, worldSole.Z) ?? bodyPosition.Y;
                worldHit = new Vector3(worldSole.X, worldAltitude, worldSole.Z);
                surface = surfaceResolver(worldHit);
            }
        }
        else
        {
            worldAltitude = WorldRuntime.Current?.HeightAt(worldSole.X, worldSole.Z) ?? bodyPosition.Y;
            worldHit = new Vector3(worldSole.X, worldAltitude, worldSole.Z);
            surface = surfaceResolver(worldHit);
        }
        // Altitude is foot bone height above the found ground, which is compared against the
        // rest-relative bands.
        float altitude = worldSole.Y - worldAltitude;

        // While the body is airborne every foot counts as raised, so landing after a jump can fire
        // a plant once descending.
        if (!grounded)
        {
            foot.InAir = true;
            foot.PeakAltitude = Mathf.Max(foot.PeakAltitude, altitude);
            foot.PreviousAltitude = altitude;
            return;
        }

        if (altitude >= lift)
        {
            foot.InAir = true;
            foot.PeakAltitude = Mathf.Max(foot.PeakAltitude, altitude);
        }

        if (foot.InAir && foot.PeakAltitude >= minPeak)
        {
            // The 0.02 slack tolerates small upward jitter at the bottom of the swing.
            bool descending = altitude <= foot.PreviousAltitude + 0.02f;
            bool atRest = altitude <= epsilon && descending;
            if (atRest && foot.Cooldown >= MinStepInterval)
            {
                foot.InAir = false;
                foot.PeakAltitude = 0f;
                foot.Cooldown = 0f;
                // Sole centre + heading at touchdown: the midpoint of the
                // foot and toe bones over the ground hit, and the
                // horizontal foot-to-toe direction, normalized.
                SoleCentre = worldHit;
                FootForward = Vector3.Zero;
                if (foot.ToeIndex >= 0)
                {
                    var worldToe = worldTransform * skeleton.GetBoneGlobalPose(foot.ToeIndex).Origin;
                    var dir = new Vector3(worldToe.X - worldSole.X, 0f, worldToe.Z - worldSole.Z);
                    // Horizontal gap under 3 cm (0.0009 = 0.03²) gives an unreliable direction, so
                    // heading stays zero.
                    if (dir.LengthSquared() > 0.0009f) // > 3 cm toe-ball gap
                    {
                        FootForward = dir.Normalized();
                        SoleCentre = new Vector3(
                            (worldSole.X + worldToe.X) * 0.5f,
                            worldHit.Y,
                            (worldSole.Z + worldToe.Z) * 0.5f);
                    }
                }
                // SoleCentre and FootForward are set before the callback so a handler can read
                // them for this same step.
                OnTouchdown?.Invoke(worldHit, surface, isLeft);
            }
        }

        // At rest with the foot below the early-plant band — clear the
        // airborne flag so a sustained stand fires no plants. Lift-off
        // for the next step gates on `altitude >= lift`, which is well
        // above the resting band.
        if (speed < 0.2f && altitude <= epsilon)
        {
            foot.InAir = false;
            foot.PeakAltitude = 0f;
        }

        // Stored last so the next tick's descending test compares against this tick's final
        // altitude.
        foot.PreviousAltitude = altitude;
    }

    public struct Foot
    {
        public int BoneIndex, ToeIndex;
        public string BoneName;
        public bool InAir;
        public float PeakAltitude;
        public float PreviousAltitude;
        public float Cooldown;
        public float RestHeight;

        public Foot()
        {
            InAir = false;
            PeakAltitude = 0f;
            PreviousAltitude = 0f;
            Cooldown = 0f;
            RestHeight = 0f;
            BoneIndex = -1;
            ToeIndex = -1;
            BoneName = string.Empty;
        }
    }
}
