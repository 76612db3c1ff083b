using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Actor.Poses;
using static Godot.Mathf;

namespace Zalteno.Core.Actor.Body;

/// <summary>
/// Whole-body behaviour the animation cannot express: lean into the
/// acceleration, a flinch when something hits, and a breath that belongs
/// to the chest.
///
/// Why a modifier and not an overlay: it has to run after IK, so it bends
/// the spine from wherever IK left it. And it has to know the bones of
/// every rig, which is what its per bone shares are for.
/// </summary>
[GlobalClass]
public partial class BodyDynamics : SkeletonModifier3D
{
    public static bool Trace { get; set; }

    const float MaxPitchLean = 0.12f;
    const float MaxBank = 0.16f;

    const float LeanStiffness = 110f;
    const float LeanDamping = 0.62f;

    // One blow, decaying in under half a second.
    const float FlinchStiffness = 260f;
    const float FlinchDamping = 0.45f;

    // A blow under this is not worth a jerk.
    const float BlowThreshold = 1.5f;

    static readonly (string Bone, float Share)[] SpineShares =
    [
        ("Spine", 0.38f), ("Chest", 0.34f), ("UpperChest", 0.28f)
    ];

    readonly int[] _spine = new int[SpineShares.Length];
    readonly Basis[] _globals = new Basis[SpineShares.Length];

    int _leftShoulder = -2;
    int _rightShoulder;

    Vector2 _lastVelocity;
    Vector2 _accel;
    float _lastYaw;
    float _yawRate;
    bool _primed;

    Vector2 _lean;
    Vector2 _leanVelocity;

    Vector2 _flinch;
    Vector2 _flinchVelocity;
    float _lastHealth = -1f;
    Vector3 _lastBlow;

    float _breathPhase;
    float _shiverTime;

    // What the last Step computed; _ProcessModificationWithDelta writes it
    // onto the skeleton.
    Vector2 _tilt;
    float _chestHeave;
    float _shoulderLift;

    /// <summary>
    /// Fold this tick's state into the springs and their outputs. The
    /// writing onto the bones happens in _ProcessModificationWithDelta.
    /// </summary>
    public void Step(PlayerController body, float dt)
    {
        if (dt <= 0f) return;

        bool standing = body.Medium == BodyMedium.Land && !body.IsSeated && !body.IsSleeping && !body.IsDead;

        // The upper body does nothing when dead, and not at all in first person.
        Influence = MoveToward(Influence, body.IsDead || body.IsFirstPersonVisuals ? 0f : 1f, dt * 4f);

        Vector2 velocity = body.LocomotionBlend;
        float yaw = body.ModelYaw;

        if (!_primed)
        {
            _lastVelocity = velocity;
            _lastYaw = yaw;
            _primed = true;
        }

        // On the first tick after priming, velocity and yaw equal their last values, so accel and
        // yawRate start at zero instead of jumping from an empty history.
        Vector2 accel = (velocity - _lastVelocity) / dt;
        float yawRate = AngleDifference(_lastYaw, yaw) / dt;
        _lastVelocity = velocity;
        _lastYaw = yaw;

        // Smooth the digital velocity. Without this the spring hears a step
        // function and turns every foot plant into a flinch of its own.
        float smooth = 1f - Exp(-dt / 0.08f);
        _accel = _accel.Lerp(accel, smooth);
        _yawRate = Lerp(_yawRate, yawRate, smooth);

        // Target tilt: bank into the turn and the sideways acceleration,
        // pitch with the forward one.
        Vector2 target = Vector2.Zero;
        if (standing)
        {
            float speed = velocity.Length();
            // Bank is the angle a body would lean to balance centripetal acceleration,
            // yawRate*speed against gravity. At 2 rad/s and speed 3, atan(0.61)*0.7 ≈ 0.38 rad,
            // clamped to MaxBank 0.16.
            float bank = Atan(-_yawRate * speed / 9.81f) * 0.7f
                       + Atan(_accel.X / 9.81f) * 0.25f;
            float pitch = Atan(_accel.Y / 9.81f) * 0.3f;
            // A raised gun holds the body more steady.
            float damp = body.GunRaised ? 0.3f : 1f;
            target = new Vector2(Clamp(pitch, -MaxPitchLean, MaxPitchLean),
                                 Clamp(bank, -MaxBank, MaxBank)) * damp;
        }
        Spring(ref _lean, ref _leanVelocity, target, LeanStiffness, LeanDamping, dt);

        // A blow this tick kicks the flinch spring, which then settles
        // back to rest.
        PlayerVitals vitals = body.Vitals;
        if (vitals is not null)
        {
            float health = vitals.CurrentHealth;
            // _lastHealth starts at -1 so the first health reading sets the baseline and is never
            // taken as a blow. Healing gives a negative loss, which the threshold ignores.
            float lost = _lastHealth < 0 ? 0f : _lastHealth - health;
            _lastHealth = health;
            if (lost >= BlowThreshold && !body.IsDead)
                Flinch(vitals, lost);
        }
        Spring(ref _flinch, ref _flinchVelocity, Vector2.Zero, FlinchStiffness, FlinchDamping, dt);

        // Breath and shiver.
        //
        // A person short of breath does not slow down, they breathe faster.
        // So the pace follows spent stamina.
        float spent = 0f;
        float hurt = 0f;
        float cold = 0f;
        if (vitals is not null && !body.IsDead)
        {
            // Spent rises from 0 at 45% stamina used to 1 at 95% used. Max(1, ...) keeps a zero
            // max from dividing by zero.
            spent = SmoothStep(0.45f, 0.95f,
                1f - vitals.CurrentStamina / Max(1f, vitals.MaxStamina));
            // Edges are reversed, so hurt grows as health falls: 0 at 45% health, 1 at 12%.
            hurt = SmoothStep(0.45f, 0.12f,
                vitals.CurrentHealth / Max(1f, vitals.MaxHealth));
            // Reversed edges again: no shiver at 5 °C and above, full at -8 °C.
            cold = SmoothStep(5f, -8f, vitals.EffectiveTemperatureC);
        }

        float pace = Lerp(0.28f, 0.8f, spent);
        // PosMod keeps the phase in [0, Tau) so it does not lose float precision over a long
        // session.
        _breathPhase = PosMod(_breathPhase + Tau * pace * dt, Tau);
        float breath = Sin(_breathPhase);

        // Stoop when winded and standing still, or when hurt. Standing only.
        float still = 1f - Clamp(velocity.Length() / 2f, 0f, 1f);
        // Spent is squared so mild tiredness barely stoops. Still fades to 0 at a blend speed of
        // 2, so the stoop only shows when near a halt.
        float puff = standing ? (spent * spent * 0.13f * still) + hurt * 0.1f : 0f;

        _shiverTime += dt;
        float shiver = cold * 0.016f;
        Vector2 shake = new Vector2(
            Sin(_shiverTime * Tau * 9.7f) + 0.6f * Sin(_shiverTime * Tau * 6.3f + 1.1f),
            Sin(_shiverTime * Tau * 11.3f + 0.4f) + 0.5f * Sin(_shiverTime * Tau * 7.1f + 2.3f)) * shiver;

        _tilt = _lean + _flinch + new Vector2(puff, 0f) + shake;
        _chestHeave = -breath * spent * 0.06f;
        _shoulderLift = breath * spent * 0.045f + Abs(shake.Y) * 1.5f + cold * 0.05f;

        if (Trace && Engine.GetPhysicsFrames() % 15 == 0)
            GD.Print("[bodydyn] " +
                $"lean=({RadToDeg(_lean.X):0.0},{RadToDeg(_lean.Y):0.0}) " +
                $"flinch=({RadToDeg(_flinch.X):0.0},{RadToDeg(_flinch.Y):0.0}) " +
                $"spent={spent:0.00} hurt={hurt:0.00} cold={cold:0.00} " +
                $"accel={_accel.Snapped(Vector2.One * 0.1f)} yawRate={_yawRate:0.00}");
    }

    /// <summary>
    /// A blow. Read from vitals, so every damage source behind the vitals
    /// flinches alike.
    ///
    /// The direction is taken in the skeleton's frame: a player flinches
    /// toward the attacker, whichever way they are facing.
    /// <see cref="PlayerVitals.LastHitVelocity"/> is the blow.
    /// </summary>
    void Flinch(PlayerVitals vitals, float lost)
    {
        // A 30-point loss or more gives the full kick of 4.2; a loss at the threshold gets about
        // 1.8.
        float strength = Lerp(1.8f, 4.2f, Clamp(lost / 30f, 0f, 1f));

        Vector3 blow = vitals.LastHitVelocity;
        Vector2 direction = new(-1f, 0f);

        // A hit velocity already seen gives no direction of its own.
        if (blow.LengthSquared() > 0.01f && !blow.IsEqualApprox(_lastBlow) &&
            GetSkeleton() is { } skeleton)
        {
            // Orthonormalized strips scale from the skeleton transform, so only its rotation turns
            // the blow into local space.
            Vector3 local = skeleton.GlobalTransform.Basis.Orthonormalized().Inverse()
                          * blow.Normalized();

            // Bending toward it: pitch forward for a blow from ahead, roll
            // toward the hit side.
            direction = new Vector2(local.Z, -local.X);
            // A blow along the vertical leaves almost no horizontal part; below 0.2 in length it
            // falls back to the default pitch instead of normalizing noise.
            if (direction.LengthSquared() < 0.04f) direction = new Vector2(-1f, 0f);
            direction = direction.Normalized();
        }
        // Stored even when unused, so the same hit velocity reported on a later tick gives the
        // default direction.
        _lastBlow = blow;

        _flinchVelocity += direction * strength;
    }

    static void Spring(ref Vector2 value, ref Vector2 velocity, Vector2 target,
                       float stiffness, float damping, float dt)
    {
        // Critical damping is 2*sqrt(k); damping is the fraction of it. For the lean, c =
        // 2*0.62*sqrt(110) ≈ 13.0, underdamped, so the lean overshoots slightly.
        float c = 2f * damping * Sqrt(stiffness);
        // Semi-implicit Euler: velocity first, then position with the new velocity. Swapping the
        // two lines makes the stiff flinch spring gain energy at large dt.
        velocity += (stiffness * (target - value) - c * velocity) * dt;
        value += velocity * dt;
    }

    public override void _ProcessModificationWithDelta(double delta)
    {
        Skeleton3D skeleton = GetSkeleton();
        if (skeleton is null) return;

        // -2 marks bone lookup as not yet done; FindBone returns -1 for a missing bone, so -1
        // means "absent" and is kept, and the lookup runs once per rig.
        if (_leftShoulder == -2)
        {
            for (int i = 0; i < SpineShares.Length; i++)
                _spine[i] = skeleton.FindBone(SpineShares[i].Bone);
            _leftShoulder = skeleton.FindBone("LeftShoulder");
            _rightShoulder = skeleton.FindBone("RightShoulder");
        }

        // Nothing to write. Leaving the pose alone is the whole of
        // stillness: no wobble, no bob to stop.
        if (_tilt.LengthSquared() < 1e-8f && Abs(_chestHeave) < 1e-5f &&
            Abs(_shoulderLift) < 1e-5f) return;

        // All global poses are read before any are written, since writing a parent moves its
        // children's globals.
        for (int i = 0; i < _spine.Length; i++)
            _globals[i] = _spine[i] >= 0 ? skeleton.GetBoneGlobalPose(_spine[i]).Basis : Basis.Identity;

        Basis? previous = null;
        float pitchSum = 0f;
        float rollSum = 0f;

        for (int i = 0; i < _spine.Length; i++)
        {
            if (_spine[i] < 0) continue;

            // Shares are summed, so each bone turns by the running total; the shares add to 1,
            // giving the full tilt at the upper chest. A missing bone's share is skipped, not
            // passed on.
            pitchSum += _tilt.X * SpineShares[i].Share;
            rollSum += _tilt.Y * SpineShares[i].Share;

            // The breath goes on the last bone of the list, the upper chest,
            // alone.
            float heave = i == _spine.Length - 1 ? _chestHeave : 0f;

            Basis basis = Turn(pitchSum + heave, rollSum) * _globals[i];
            // Previous is the parent basis just written, so each bone's local rotation is solved
            // against the already-tilted bone below it.
            BoneMath.SetGlobalRotation(skeleton, _spine[i], basis, previous);
            previous = basis;
        }

        // Shoulders: only ever after the chest, because raising one is
        // expressed against where the chest ended up.
        if (previous is Basis chest && Abs(_shoulderLift) > 1e-5f)
        {
            Shrug(skeleton, _leftShoulder, chest, _shoulderLift);
            // Opposite signs about the back axis raise both shoulders symmetrically.
            Shrug(skeleton, _rightShoulder, chest, -_shoulderLift);
        }
    }

    static void Shrug(Skeleton3D skeleton, int bone, Basis chest, float angle)
    {
        if (bone < 0) return;
        // The shoulder's global is rebuilt from its local rotation under the new chest, since its
        // stored global pose still reflects the untilted chest.
        Basis global = chest * new Basis(skeleton.GetBonePoseRotation(bone));
        BoneMath.SetGlobalRotation(skeleton, bone,
            new Basis(Vector3.Back, angle) * global, chest);
    }

    /// <summary>Pitch about the right axis, then roll about the back axis.</summary>
    static Basis Turn(float pitch, float roll) =>
        new Basis(Vector3.Back, roll) * new Basis(Vector3.Right, pitch);
}
