using Godot;

namespace Zalteno.Core.World.Water;

/// <summary>
/// Floats a RigidBody3D on the WaterSystem. Samples the water surface under
/// probe points on the hull, applies per-probe upward forces (submerged
/// buoyancy plus a "reserve" term that ramps in below SubmergedDepth), and damps
/// the hull while it is in the water.
///
/// Probe points are LOCAL offsets on the body. If ProbePoints is left empty they
/// default to inset corners of the bounds. Place the component as a child of the
/// RigidBody3D so it can read sibling CollisionShape3D if present.
/// </summary>
public partial class BuoyancyComponent : Node
{
    [Export] public float        FloatForce         = 18f;   // upward force at full submersion
    [Export] public float        SubmergedDepth     = 1.0f;  // probe submersion that yields full FloatForce
    [Export] public float        SubmergedReserve   = 0.6f;  // extra fraction applied once deeper than SubmergedDepth
    [Export] public float        ReserveDepth       = 1.2f;
    [Export] public float        WaterDrag          = 2.5f;  // exponential damping coefficient while in water
    [Export] public float        SinkDrag           = 5f;    // extra downward velocity damping at depth
    [Export] public float        MinFreeboard       = -1f;   // hard clamp: keep the deck this many metres above the colliding surface (negative disables)
    private Vector3 _deckLocal = Vector3.Zero;             // local +Y deck point used by the freeboard clamp
    [Export] public float        WaterAngularDrag   = 2f;    // angular damping while in water
    [Export] public float        FlowInfluence      = 0.6f;  // fraction of water flow added to body velocity
    [Export] public Godot.Collections.Array<Vector3> ProbePoints = new Godot.Collections.Array<Vector3>();
    [Export] public bool         SplashRipples      = true;  // register ripples as the hull passes
    [Export] public float        SplashMinSpeed     = 1.5f;  // m/s vertical speed that triggers a splash FX + ripple

    private RigidBody3D? _body;
    private Vector3[]    _probes          = System.Array.Empty<Vector3>();
    private Aabb         _localBounds;
    private bool         _wasInWater      = false;
    private float        _rippleCooldown  = 0f;
    private float        _wakeCooldown    = 0f;

    public override void _Ready()
    {
        _body = GetParent<RigidBody3D>();
        if (_body == null)
        {
            GD.PrintErr("[BuoyancyComponent] Must be a child of a RigidBody3D.");
            SetPhysicsProcess(false);
            return;
        }
        BuildProbes();
    }

    private void BuildProbes()
    {
        _localBounds = GetLocalBounds();
        var b = _localBounds;
        // The deck point is the top-centre of the bounds, and it is set even when custom
        // ProbePoints are supplied.
        _deckLocal = new Vector3(
            b.Position.X + b.Size.X * 0.5f,
            b.Position.Y + b.Size.Y,             // top of the hull bounds (+Y up)
            b.Position.Z + b.Size.Z * 0.5f);

        // Authored probes replace the defaults completely and are copied once here, so changes to
        // ProbePoints after _Ready have no effect.
        if (ProbePoints != null && ProbePoints.Count > 0)
        {
            _probes = new Vector3[ProbePoints.Count];
            for (int i = 0; i < ProbePoints.Count; i++)
                _probes[i] = ProbePoints[i];
            return;
        }

        // Default: inset corners below the centre (-Y, the hull waterline side).
        b = GetLocalBounds();
        Vector3 half   = b.Size * 0.5f;
        Vector3 center = b.Position + half;
        float inset = 0.7f;                          // fraction toward centre
        float x  = half.X * inset;
        float z  = half.Z * inset;
        // The probes sit halfway between the centre and the bottom of the bounds.
        float y  = center.Y - half.Y * 0.5f;         // near waterline band
        _probes = new[]
        {
            new Vector3(center.X - x, y, center.Z - z),
            new Vector3(center.X + x, y, center.Z - z),
            new Vector3(center.X - x, y, center.Z + z),
            new Vector3(center.X + x, y, center.Z + z),
            new Vector3(center.X,     y, center.Z),       // central probe for stability
        };
    }

    private Aabb GetLocalBounds()
    {
        if (_body == null)
            return new Aabb(new Vector3(-0.5f, -0.5f, -0.5f), Vector3.One);
        foreach (var child in _body.GetChildren())
        {
            if (child is CollisionShape3D cs && cs.Shape != null)
            {
                // Only the first CollisionShape3D is used, and its rotation and scale are ignored.
                // A body with no shape gets a unit cube centred on the origin.
                var aabb = cs.Shape.GetDebugMesh().GetAabb();
                return new Aabb(aabb.Position + cs.Position, aabb.Size);
            }
        }
        return new Aabb(new Vector3(-0.5f, -0.5f, -0.5f), Vector3.One);
    }

    public override void _PhysicsProcess(double delta)
    {
        var water = WaterSystem.Instance;
        if (water == null || _body == null || _probes == null || _probes.Length == 0)
            return;

        float dt = (float)delta;
        _rippleCooldown -= dt;
        _wakeCooldown   -= dt;
        // Each probe gets an equal share, so the total lift and flow do not depend on how many
        // probes there are. With five probes, each one carries 0.2.
        float probeWeight    = 1f / _probes.Length;
        float totalSubmerged = 0f;
        Vector3 flowSum      = Vector3.Zero;

        foreach (var localOffset in _probes)
        {
            // GlobalTransform * local point — probes are authored in body-local space.
            Vector3 worldPt = _body.GlobalTransform * localOffset;
            if (!water.HasWaterAt(worldPt))
                continue;

            water.SampleWater(worldPt, out float wy, out Vector3 _, out Vector3 waterFlow);
            float submersion = wy - worldPt.Y;
            if (submersion <= 0f)
                continue;

            // Smooth 0..1 ramp for the submerged portion.
            float t = Mathf.Min(submersion / SubmergedDepth, 1f);
            totalSubmerged += t * probeWeight;
            flowSum        += waterFlow * probeWeight;

            // Reserve: extra lift that ramps in once the probe is deeper than SubmergedDepth.
            float reserveBoost = ReserveDepth > 0f
                ? SubmergedReserve * Mathf.Min(Mathf.Max(submersion - SubmergedDepth, 0f) / ReserveDepth, 1f)
                : 0f;
            // t is capped at 1, so lift beyond full submersion comes only from the reserve term.
            float force = FloatForce * (t + reserveBoost) * probeWeight;

            Vector3 applyPt = worldPt - _body.GlobalPosition;
            // The force is multiplied by Mass, so FloatForce works as an acceleration and hulls of
            // any mass float alike. It is applied at the probe's offset from the body origin,
            // which gives a righting torque.
            _body.ApplyForce(Vector3.Up * (force * _body.Mass), applyPt);
        }

        // With no probe submerged, the body skips drag, freeboard and splashes, and the next entry
        // counts as a fresh plunge.
        if (totalSubmerged <= 0f)
        {
            _wasInWater = false;
            return;
        }

        // Fractional angular/linear damping while in the water.
        float linearDrag  = Mathf.Exp(-WaterDrag * totalSubmerged * dt);
        float angularDrag = Mathf.Exp(-WaterAngularDrag * totalSubmerged * dt);
        Vector3 avgFlow = flowSum; // already probe-weighted above

        // Note: flow can be non-horizontal (waterfall / outflow regions),
        // so a body already moving with that flow is left alone on Y.
        Vector3 velocity       = _body.LinearVelocity;
        // The body is damped toward the flow-carried velocity, not toward zero, so drift with the
        // current survives the drag. Example: flow (2,0,0) with FlowInfluence 0.6 settles the body
        // at 1.2 m/s along X.
        Vector3 relativeToFlow = velocity - avgFlow * FlowInfluence;
        Vector3 dampedRelative = relativeToFlow * linearDrag;
        Vector3 newVelocity    = avgFlow * FlowInfluence + dampedRelative;

        // Sinking relative to the flow gets extra damping from SinkDrag. Rising relative to it is
        // left as is, so the body can still bob up freely.
        float relativeY = newVelocity.Y - avgFlow.Y * FlowInfluence;
        if (relativeY < 0f)
            newVelocity.Y = avgFlow.Y * FlowInfluence + relativeY * Mathf.Exp(-SinkDrag * totalSubmerged * dt);

        _body.LinearVelocity  = newVelocity;
        _body.AngularVelocity *= angularDrag;

        EnforceFreeboard(water, dt);

        // Splash as the hull first dips in — one splash per entry, then a cooldown
        // so bobbing doesn't constantly pulse the surface.
        if (SplashRipples)
        {
            // The plunge splash fires only on the first step in water after being out. A slow
            // entry below SplashMinSpeed gets no plunge, and bobbing afterwards cannot retrigger
            // it.
            if (!_wasInWater && _rippleCooldown <= 0f)
            {
                float vy = Mathf.Abs(_body.LinearVelocity.Y);
                if (vy >= SplashMinSpeed)
                {
                    water.RegisterRipple(_body.GlobalPosition, Mathf.Min(vy / 8f, 1.5f));
                    WaterSplashFX.SpawnPlunge(_body.GlobalPosition, vy, _body.Mass, GetTree()?.Root);
                    _rippleCooldown = 0.25f;
                }
            }
            else if (_wasInWater)
            {
                // Under way, the hull throws a trailing wake whose strength and
                // reach scale with speed.
                Vector3 horizV = new Vector3(_body.LinearVelocity.X, 0f, _body.LinearVelocity.Z);
                float speed = horizV.Length();
                if (speed > 0.5f)
                {
                    // The hull length has a floor of 1.8 so small bounds still throw a visible
                    // wake.
                    float hullLength = Mathf.Max(_localBounds.Size.X, 1.8f);
                    // Spray is spawned only when the wake call returns true and the speed exceeds
                    // 3.2 m/s. Both sprays sit 0.4 of the hull length along the body's ±X axis,
                    // which is taken as the bow direction.
                    if (water.RegisterWakeWithCooldown(
                            _body.GlobalPosition, horizV, hullLength,
                            Mathf.Clamp(speed / 4f, 0.6f, 1.8f), ref _wakeCooldown, 0.18f)
                        && speed > 3.2f)
                    {
                        Vector3 bow = _body.GlobalTransform.Basis.X.Normalized();
                        WaterSplashFX.SpawnBoatSpray(_body.GlobalPosition + bow * (hullLength * 0.4f), bow, speed, GetTree()?.Root);
                        WaterSplashFX.SpawnBoatSpray(_body.GlobalPosition - bow * (hullLength * 0.4f), -bow, speed, GetTree()?.Root);
                    }
                    water.RegisterRippleWithCooldown(
                        _body.GlobalPosition, Mathf.Clamp(speed / 6f, 0.2f, 0.7f),
                        ref _rippleCooldown, 0.35f);
                }
            }
        }

        _wasInWater = true;
    }

    /// <summary>
    /// Keeps the hull deck at least MinFreeboard above the water surface by lifting
    /// the body, and stops it sinking faster than the vertical water flow.
    /// </summary>
    private void EnforceFreeboard(WaterSystem water, float dt)
    {
        // A negative MinFreeboard disables the clamp, and that is the default. A zero or negative
        // dt also skips it.
        if (_body == null || MinFreeboard < 0f || dt <= 0f)
            return;
        Vector3 deck = _body.GlobalTransform * _deckLocal;
        if (!water.HasWaterAt(deck))
            return;
        water.SampleWater(deck, out float wy, out _, out Vector3 waterFlow);
        float limit = wy + MinFreeboard;
        float overshoot = limit - deck.Y;
        if (overshoot <= 0f)
            return;

        // This moves the body directly instead of applying force, so the deck clamp holds in the
        // same step even when the force balance would let it dip.
        _body.GlobalPosition += Vector3.Up * overshoot;

        Vector3 frozenVelocity = _body.LinearVelocity;
        // The body may still sink, but no faster than the flow-carried vertical speed. A downward
        // outflow can therefore still carry it, while ordinary sinking under the deck limit stops.
        float verticalFloor = waterFlow.Y * FlowInfluence;
        if (frozenVelocity.Y < verticalFloor)
        {
            frozenVelocity.Y = verticalFloor;
            _body.LinearVelocity = frozenVelocity;
        }
    }
}
