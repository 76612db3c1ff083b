using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Actor.Poses;

namespace Zalteno.Core.Actor.Body;

/// <summary>
/// The body's reaction to its own state: how it leans into acceleration,
/// banks into turns, heaves when it breathes hard, shivers when cold,
/// hunches when hurt or winded, and catches a flinch when the world
/// hits back.
///
/// <para>
/// This is a baked layer: it runs after the pose is solved and turns the
/// spine bones (Spine, Chest, UpperChest) on top of it, each by its share,
/// and lifts the shoulders off the turned chest. Every input is felt state:
/// the body's locomotion blend and model yaw, stamina, health and
/// temperature from its vitals, and the last blow's own velocity.
/// </para>
///
/// <para>
/// Missing bones fall through: a build without UpperChest just has one
/// bone less to carry the turn.
/// </para>
/// </summary>
[GlobalClass]
public partial class BodyDynamics : SkeletonModifier3D
{
    /// <summary>Lean forward or back at most this far. Tight on purpose:
    /// the IK still owns the feet.</summary>
    const float MaxPitchLean = 0.12f;

    /// <summary>Bank into a turn this far at most.</summary>
    const float MaxBank = 0.16f;

    /// <summary>
    /// How quickly lean chases its target — the stiffness and damping of
    /// the lean spring (<see cref="Spring"/>).
    /// </summary>
    const float LeanStiffness = 110f;
    const float LeanDamping = 0.62f;

    /// <summary>How quickly a blow is caught and settled: a short,
    /// springy arc, not a stagger.</summary>
    private const float FlinchStiffness = 260f;
    private const float FlinchDamping = 0.45f;

    /// <summary>A blow only shows if it actually cost health: a graze
    /// below this is not a flinch.</summary>
    const float BlowThreshold = 1.5f;

    // Bones resolved once; negative where the build doesn't have one.
    readonly int[] _spine = new int[SpineShares.Length];
    readonly Basis[] _globals = new Basis[SpineShares.Length];
    int _leftShoulder = -2;
    int _rightShoulder;

    /// <summary>How the turn is shared over the spine bones, low to high.</summary>
    static readonly (string, float)[] SpineShares =
    [
        ("Spine", 0.38f),
        ("Chest", 0.34f),
        ("UpperChest", 0.28f),
    ];

    /// <summary>Prints the layer's state every 15 physics frames.</summary>
    public static bool Trace { get; set; }

    // ── State ─────────────────────────────────────────────────────

    Vector2 _lastVelocity;
    Vector2 _accel;            // ground-plane acceleration, smoothed
    float _lastYaw;
    float _yawRate;            // smoothed, body turn rate
    bool _primed;

    Vector2 _lean;             // pitch, bank — radians on both
    Vector2 _leanVelocity;

    Vector2 _flinch;           // spring on the same axes
    Vector2 _flinchVelocity;
    float _lastHealth = -1f;
    Vector3 _lastBlow;         // the blow already acted on

    float _breathPhase;
    float _shiverTime;

    /// <summary>This frame's spine turn and shoulder lift, computed once
    /// in the physics frame so the modification pass doesn't have to.</summary>
    Vector2 _tilt;             // x = forward pitch, y = bank (radians)
    float _chestHeave;
    float _shoulderLift;

    /// <summary>
    /// The body's whole reaction for this frame: lean from how it moved,
    /// the spring that takes blows, and the vitals-read signals for the
    /// hunch, the heave and the shiver. Dead, first-person and aiming
    /// bodies fade the layer out.
    /// </summary>
    public void Step(PlayerController body, float dt)
    {
        // Every rate below divides by dt.
        if (dt <= 0f)
        {
            return;
        }

        var onFoot = body.Medium == PlayerController.MovementMedium.Ground && !body.IsSeated && !body.IsSleeping && !body.IsSittingDown && !body.IsDead;
        // Fades at 6 per second, so a full fade takes about a sixth of a second.
        Influence = Mathf.MoveToward(Influence, body.IsDead || body.IsFirstPersonVisuals || (body.IsAiming && body.HoldingFirearm) ? 0f : 1f, dt * 6f);

        // ── Acceleration, from the velocity ───────────────────────

        var velocity = body.LocomotionBlend;
        var yaw = body.ModelYaw;
        // Without priming, the first frame would read the whole velocity and yaw as one jump.
        if (!_primed)
        {
            _lastVelocity = velocity;
            _lastYaw = yaw;
            _primed = true;
        }

        var rawAccel = (velocity - _lastVelocity) / dt;
        var turn = Mathf.AngleDifference(_lastYaw, yaw) / dt;
        _lastVelocity = velocity;
        _lastYaw = yaw;

        // Settle over 80 ms so a single step's jolt isn't read as the
        // body lurching.
        const float accelSettle = 0.08f;
        // Frame-rate independent smoothing: at dt = 1/60, k = 1 − e^(−0.208) ≈ 0.19 per frame.
        var k = 1f - Mathf.Exp(-dt / accelSettle);
        _accel = _accel.Lerp(rawAccel, k);
        _yawRate = Mathf.Lerp(_yawRate, turn, k);

        var target = Vector2.Zero;
        if (onFoot)
        {
            var speed = (float)velocity.Length();
            // Example: _accel.Y of 5 gives atan(0.51) ≈ 0.47, times 0.30 ≈ 0.14, clamped to 0.12.
            var pitch = Mathf.Atan(_accel.Y / 9.81f) * 0.30f;
            var bank = Mathf.Atan(-_yawRate * speed / 9.81f) * 0.7f
                     + Mathf.Atan(_accel.X / 9.81f) * 0.25f;
            // A raised gun keeps the body steadier: it leans less.
            var mass = body.GunRaised ? 0.3f : 1f;
            // The gun scale is applied after the clamp, so a raised gun caps the lean at 0.3 of
            // the limits.
            target = new Vector2(Mathf.Clamp(pitch, -MaxPitchLean, MaxPitchLean), Mathf.Clamp(bank, -MaxBank, MaxBank)) * mass;
        }

        Spring(ref _lean, ref _leanVelocity, target, LeanStiffness, LeanDamping, dt);

        // ── What the world does to it: the flinch ─────────────────

        var vitals = body.Vitals;
        if (vitals != null)
        {
            var health = vitals.CurrentHealth;
            // The -1 start means the first reading counts as no loss. Healing gives a negative
            // loss, which never reaches the threshold.
            var lost = _lastHealth < 0f ? 0f : _lastHealth - health;
            _lastHealth = health;

            if (lost >= BlowThreshold && !body.IsDead)
            {
                Flinch(vitals, lost);
            }
        }

        Spring(ref _flinch, ref _flinchVelocity, Vector2.Zero, FlinchStiffness, FlinchDamping, dt);

        // ── The vitals' voice: the hunch, the heave and the shiver ─

        float spent = 0f, hurt = 0f, cold = 0f;
        if (vitals != null && !body.IsDead)
        {
            spent = Mathf.SmoothStep(0.45f, 0.95f, 1f - vitals.CurrentStamina / Mathf.Max(1f, vitals.MaxStamina));
            // Reversed edges: hurt is 0 above 45% health and reaches 1 at 12%. Max(1, …) keeps a
            // zero maximum from dividing by zero.
            hurt = Mathf.SmoothStep(0.45f, 0.12f, vitals.CurrentHealth / Mathf.Max(1f, vitals.MaxHealth));
            // 0 at 5 °C and warmer, 1 at −8 °C and colder.
            cold = Mathf.SmoothStep(5f, -8f, vitals.EffectiveTemperatureC);
        }

        // The heave: quiet at rest, working as the stamina drains. Rate as
        // well as depth, so a winded body breathes faster.
        const float restingBreath = 0.28f;
        var rate = Mathf.Lerp(restingBreath, 0.8f, spent);
        // Wrapping keeps the phase small, so float precision doesn't drift. At 0.28 Hz a resting
        // breath takes about 3.6 s.
        _breathPhase = (float)Mathf.PosMod(_breathPhase + Mathf.Tau * rate * dt, Mathf.Tau);
        var breath = Mathf.Sin(_breathPhase);

        // A winded or hurt body hunches forward, most of all when standing still.
        var calm = (float)(1f - Mathf.Clamp(velocity.Length() / 2f, 0f, 1f));
        var hunch = onFoot ? spent * spent * 0.13f * calm + hurt * 0.1f : 0f;
        if (onFoot && body.IsPickingUp)
        {
            // The hunch is zero at the pickup's start and end and peaks at 0.18 halfway through.
            hunch += (float)(Mathf.Sin(body.PickupSlowdownProgress * Mathf.Pi) * 0.18f);
        }

        // The shiver: a few detuned sines, scaled by the cold.
        _shiverTime += dt;
        // The sine sums reach about 1.6, so the pitch shiver stays under about 0.026 rad.
        var shiverAmp = cold * 0.016f;
        var shiver = new Vector2(
            (float)(Mathf.Sin(_shiverTime * Mathf.Tau * 9.7f) + 0.6f * Mathf.Sin(_shiverTime * Mathf.Tau * 6.3f + 1.1f)),
            (float)(Mathf.Sin(_shiverTime * Mathf.Tau * 11.3f + 0.4f) + 0.5f * Mathf.Sin(_shiverTime * Mathf.Tau * 7.1f + 2.3f))) * shiverAmp;

        _tilt = _lean + _flinch + new Vector2(hunch, 0f) + shiver;
        _chestHeave = -breath * spent * 0.06f;
        _shoulderLift = (float)(breath * spent * 0.045f + Mathf.Abs(shiver.Y) * 1.5f + cold * 0.05f);

        if (Trace && Engine.GetPhysicsFrames() % 15 == 0)
        {
            GD.Print($"[bodydyn] lean=({Mathf.RadToDeg(_lean.X):0.0},{Mathf.RadToDeg(_lean.Y):0.0}) "
                + $"flinch=({Mathf.RadToDeg(_flinch.X):0.0},{Mathf.RadToDeg(_flinch.Y):0.0}) spent={spent:0.00} "
                + $"hurt={hurt:0.00} cold={cold:0.00} accel={_accel.Snapped(Vector2.One * 0.1f)} yawRate={_yawRate:0.00}");
        }
    }

    /// <summary>
    /// A blow kicks the flinch spring, harder the more health it cost,
    /// along the hit's direction in the skeleton's own frame.
    /// </summary>
    void Flinch(PlayerVitals vitals, float lost)
    {
        // Example: 15 health lost gives t = 0.5 and a kick of 3.0; 30 or more gives the full 4.2.
        var strength = Mathf.Lerp(1.8f, 4.2f, Mathf.Clamp(lost / 30f, 0f, 1f));
        var strongBlow = vitals.LastHitVelocity;

        var direction = new Vector2(-1f, 0f);  // default: snap back
        // A hit velocity equal to the last one acted on is the same blow seen again; it gets the
        // default snap-back direction.
        if (strongBlow.LengthSquared() > 0.01f && !strongBlow.IsEqualApprox(_lastBlow))
        {
            var skeleton = GetSkeleton();
            if (skeleton != null)
            {
                // The skeleton's own frame: pitch follows the blow's
                // forward part, bank its sideways part. A blow with
                // neither falls back to snapping back.
                var local = skeleton.GlobalTransform.Basis.Orthonormalized().Inverse() * strongBlow.Normalized();
                direction = new Vector2(local.Z, -local.X);
                // Under 0.2 of horizontal part in the skeleton frame, the blow is mostly vertical
                // and gives no usable lean direction.
                if (direction.LengthSquared() < 0.04f)
                {
                    direction = new Vector2(-1f, 0f);
                }
                direction = direction.Normalized();
            }
        }

        // Stored even on the fallback path, so a repeated value is never read as a fresh
        // direction.
        _lastBlow = strongBlow;
        _flinchVelocity += direction * strength;
    }

    static void Spring(ref Vector2 value, ref Vector2 velocity, Vector2 target, float stiffness, float damping, float dt)
    {
        // Critical damping scaled by the damping ratio; below 1 the spring overshoots. Lean: 2 ×
        // 0.62 × √110 ≈ 13.0; flinch: 2 × 0.45 × √260 ≈ 14.5.
        var c = 2f * damping * Mathf.Sqrt(stiffness);
        velocity += (stiffness * (target - value) - c * velocity) * dt;
        // Velocity is updated first and the new velocity moves the value.
        value += velocity * dt;
    }

    public override void _ProcessModification() => _ProcessModificationWithDelta(GetProcessDeltaTime());

    public void _ProcessModificationWithDelta(double delta)
    {
        var skeleton = GetSkeleton();
        if (skeleton == null)
        {
            return;
        }

        // -2 means "not looked up yet", distinct from FindBone's -1 for a missing bone, so bones
        // are resolved once, on the first pass that has a skeleton.
        if (_leftShoulder == -2)
        {
            for (var i = 0; i < SpineShares.Length; i++)
            {
                _spine[i] = skeleton.FindBone(SpineShares[i].Item1);
            }
            _leftShoulder = skeleton.FindBone("LeftShoulder");
            _rightShoulder = skeleton.FindBone("RightShoulder");
        }

        // Nothing to add leaves the solved pose untouched.
        if (_tilt.LengthSquared() < 1e-8f && Mathf.Abs(_chestHeave) < 1e-5f && Mathf.Abs(_shoulderLift) < 1e-5f)
        {
            return;
        }

        // Each spine bone keeps its own orientation and carries its share
        // of the turn, accumulated up the column; the chest's heave goes
        // on the top bone.
        for (var i = 0; i < _spine.Length; i++)
        {
            // Every solved orientation is read before any bone is written, so turning a lower bone
            // doesn't leak into the pose read for the bone above it.
            _globals[i] = _spine[i] >= 0 ? skeleton.GetBoneGlobalPose(_spine[i]).Basis : Basis.Identity;
        }

        Basis? carry = null;
        float pitchL = 0f, rollL = 0f;
        for (var i = 0; i < _spine.Length; i++)
        {
            if (_spine[i] < 0) continue;
            // The shares sum to 1, so the top bone carries the whole tilt. A missing bone's share
            // is dropped, not passed on: without UpperChest the column turns 0.72 of it.
            pitchL += (float)(_tilt.X * SpineShares[i].Item2);
            rollL  += (float)(_tilt.Y * SpineShares[i].Item2);
            // The heave goes only on the last slot; if that bone is missing, no heave is applied.
            var heave = i == _spine.Length - 1 ? _chestHeave : 0f;
            // Turn is premultiplied, so pitch and roll are about the skeleton's Right and Back
            // axes, not the bone's own.
            var newGlobal = Turn(pitchL + heave, rollL) * _globals[i];
            Actor.Poses.BoneMath.SetGlobalRotation(skeleton, _spine[i], newGlobal, carry);
            carry = newGlobal;
        }
        // Shoulders lift only when at least one spine bone was found; they hang off the topmost
        // one.
        if (carry is { } chest && Mathf.Abs(_shoulderLift) > 1e-5f)
        {
            Shrug(skeleton, _leftShoulder, chest, _shoulderLift);
            Shrug(skeleton, _rightShoulder, chest, -_shoulderLift);
        }
    }

    /// <summary>
    /// Lifts a shoulder off the turned chest by the given angle.
    /// </summary>
    static void Shrug(Skeleton3D skeleton, int bone, Basis chest, float angle)
    {
        if (bone < 0)
        {
            return;
        }

        // The bone's frame under the turned chest.
        var local = chest * new Basis(skeleton.GetBonePoseRotation(bone));

        // The lift turns about the back axis, on top of that frame.
        Actor.Poses.BoneMath.SetGlobalRotation(skeleton, bone, new Basis(Vector3.Back, angle) * local, chest);
    }

    static Basis Turn(float pitch, float roll) =>
        new Basis(Vector3.Back, roll) * new Basis(Vector3.Right, pitch);
}
