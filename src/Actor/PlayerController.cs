using Godot;

using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.Items;
using Zalteno.Core.Rigging;
using Zalteno.Core.World;

namespace Zalteno.Core.Actor;

/// <summary>
/// The human avatar. It walks and runs ashore, wades in shallow water, swims once
/// the water over the floor is deep enough, and flies when jump is double-tapped.
///
/// One physics step can change medium: wading into deep water, or walking off a bank.
/// So the medium is read again inside each step, before the velocity is resolved, and
/// the model follows the body rather than leading it.
/// </summary>
[GlobalClass]
public partial class PlayerController : CharacterBody3D
{
    /// <summary>Who the player is, as an outfit plus a little physique variation.</summary>
    private Appearance _appearance;
    public Appearance Appearance
    {
        get => _appearance ?? Core.Actor.Appearance.Default(Body);
        set
        {
            _appearance = value;
            if (_model != null) value.ApplyTo(_model);
        }
    }
    private PlayerVitals _vitals;
    private PlayerInventory _inventory;
    private Node3D _model;
    [ExportGroup("Orientation")]
    [Export(PropertyHint.None, "")]         public FacingMode Facing               { get; set; } = FacingMode.Movement;
    /// <summary>Raised when charging is broken off rather than played out, with the
    /// reason, for example when the player dies.</summary>
    public event System.Action<string> ChargeCancelled;
    [ExportGroup("Body")]
    [Export(PropertyHint.None, "")]     public BodyType Body                { get; set; } = BodyType.Man;

    public float JogSpeed        => RunSpeed;

    public bool IsSprinting  { get; private set; }
    public bool IsCrouching  { get; private set; }
    public bool IsJogging    { get; private set; }
    public bool IsWalking    { get; private set; }

    /// <summary>True during the physics step in which the body jumped.</summary>
    public bool JumpedThisFrame { get; private set; }

    /// <summary>True while the jump takeoff is playing.</summary>
    public bool IsTakingOff => _takeoffTimer > 0f;

    /// <summary>What the locomotion animation reads: the body's move state.</summary>
    public Vector2 LocomotionBlend { get; private set; }

    /// <summary>Horizontal speed of the body this step.</summary>
    public float PlanarSpeed { get; private set; }

    /// <summary>Planar-facing yaw; Y-only so limb lean can read as inertial delay.</summary>
    public float ModelYaw => _modelYaw;
    // Ground, air, water or flight. Swimming is decided by the water over the floor under
    // the body, not by how deep its centre is, so it does not depend on the step it is read in.
    public MovementMedium Medium { get; private set; } = MovementMedium.Ground;
    /// <summary>Depth of body centre below the surface.</summary>
    public float SubmersionDepth { get; private set; }
    /// <summary>Depth of water over the floor under the body.</summary>
    public float WaterDepth { get; private set; }
    /// <summary>In water, but not deep enough to swim.</summary>
    public bool IsWading { get; private set; }
    /// <summary>The current at the body. Read, never simulated.</summary>
    public Vector3 WaterFlow { get; private set; }
    /// <summary>Grounded transition detector used by the landing presentation.</summary>
    public bool LandedThisFrame { get; private set; }

    private float _gravity;

    /// <summary>Signed yaw of the model about world Y, kept continuous so slerping across the
    /// +/-180 boundary does not wind the long way round.</summary>
    private float _modelYaw;

    private float _coyoteTimer;
    private float _jumpBufferTimer;
    private float _jumpDoubleTapTimer;
    private const float DoubleTapThreshold = 0.3f;
    private float _takeoffTimer;
    private bool _wasGrounded;

    // --- The medium the body is in ------------------------------------------
    //
    // Kept here rather than borrowed from elsewhere, so entering and leaving are
    // detectable at all: the splash at plunging in and the wake while swimming.
    private WaterVolume _water;
    private bool _wasInWater;
    private float _swimWakeCooldown;
    private float _swimRippleCooldown;
    private float _wadeDistance;
    private float _strideDistance;
    private float _proxyFallSpeed;

    // --- Combat ------------------------------------------------------------------
    //
    //   tap      — bare-handed punch, or a quick swing with whatever is in hand:
    //              weapon combo, reset after a lull.
    //   hold ≥ .4 — heavy strike: release early to cancel, hold full charge to commit.
    private float _attackTimer;
    private float _attackDuration;
    private float _attackElapsed;
    private int _attackComboStep;
    private int _attackIndex;
    private bool _attackComboQueued;
    public const float ChopClipLength = 0.958f;
    public const float ComboResetWindow = 0.5f;
    private float _comboTimer;

    /// <summary>What the attack button is doing right now: nothing with it, winding up,
    /// or committed to a heavy swing.</summary>
    private HoldPhase _hold;
    private bool _attackHeldLastStep;
    private float _holdTime;
    /// <summary>Charge fraction 0..1.</summary>
    private float _charge;
    public const float HeavyChargeFrom = 0.4f;   // windup phase begins both the anim play and when charging may be cancelled
    public const float HeavyWindup = 0.94f;
    private const float HeavyHitStart = 1.008f;
    private const float HeavyHitEnd = 1.258f;
    private const float HeavyEnd = 1.458f;
    public const int HeavyStep = 2;

    /// <summary>Pose time within the heavy clip for the current charge, eased out so the
    /// windup moves fastest at the start of the charge.</summary>
    public float ChargePoseTime => Mathf.Lerp(
        HeavyChargeFrom, HeavyWindup, 1f - Mathf.Pow(1f - _charge, 2f));

    public bool IsAttacking => _attackTimer > 0f;
    public bool IsCharging => _hold == HoldPhase.Charging;
    public float ChargeLevel => _charge;

    /// <summary>Knockback to deliver on the next velocity step — the synthesis seam for
    /// external impulses (hits, explosions). Added and cleared by _PhysicsProcess.</summary>
    private Vector3 _pendingKnockback;
    /// <summary>Full seconds of control loss remaining after being hit; abilities gated on walking check this.</summary>
    private float _staggerTimer;
    public float StaggerTimer => _staggerTimer;

    /// <summary>Which step of the attack combo the body is playing.</summary>
    public int AttackComboStep => _attackComboStep;
    /// <summary>Id of the item in hand.</summary>
    public string HeldItemId => _currentHeldItemId;
    public int AttackIndex => _attackIndex;
    private MeshInstance3D _buildGhost;

    // --- The animation source, and the real skeleton it resolves to -------------
    private Skeleton3D _skeleton;
    /// <summary>The actor's grip on the prop carried in the weapon slot, attached to
    /// the skeleton's hand bone.</summary>
    private BoneAttachment3D _weaponAttachment;
    /// <summary>Moves the prop along its long axis without moving the grip — see
    /// <see cref="SetupWeaponSocket"/>.</summary>
    private Node3D _socketOffset;
    /// <summary>The prop's own instance in the weapon socket.</summary>
    private Node3D _heldWeaponInstance;
    public Skeleton3D Skeleton => _skeleton;
    private const float BodyMass = 75f;

    // --- Firearms -----------------------------------------------------------------
    private const ulong MiningStrokeId = ulong.MaxValue;
    public const uint BulletMask = 201u;
    private const float HipReadySeconds = 0.9f;
    private const float FalloffStart = 35f;
    private FirearmSpec _firearm;
    private float _fireCooldown;
    private float _hipReadyTimer;
    private float _reloadTimer;
    private float _reloadDuration;
    private bool _reloadRacks;
    private int _reloadCue;
    private Node3D _gunMagazine;
    private Node3D _handMagazine;
    private BoneAttachment3D _leftHandAttachment;
    private ItemStack _heldStack;

    public bool HoldingLight { get; private set; }

    // ---------- The death fall ----------------------------------------------
    //
    // When health reaches zero the animation stops driving the body, the capsule's
    // collision layer is cleared, and the ragdoll takes over the pose on the same
    // skeleton. _PhysicsProcess stops driving a dead body apart from letting it fall.

    private Zalteno.Core.Rigging.Ragdoll _ragdoll;
    private uint _aliveCollisionLayer;

    public bool IsDead { get; private set; }
    public Rigging.Ragdoll Ragdoll => _ragdoll;

    public override void _Ready()
    {
        _model = GetNodeOrNull<Node3D>(ModelPath);
        if (_model != null) Appearance.ApplyTo(_model);

        _gravity = (float)ProjectSettings.GetSetting("physics/3d/default_gravity", 9.8f);
        _modelYaw = (_model?.Rotation.Y ?? 0f) - Mathf.DegToRad(ModelYawOffsetDegrees);
        _wasGrounded = true;

        EnsureCombatActions();
        _footstepDetector.OnTouchdown = OnFootTouchdown;
        SetupWeaponSocket();
        ConnectVitals();
        ChildEnteredTree += OnChildEnteredTree;

        if (!LaunchOptions.Headless)
            AddChild(new BreathVapour { Name = "BreathVapour" });
    }

    private void OnChildEnteredTree(Node child)
    {
        if (child is PlayerVitals vitals)
            vitals.HealthDepleted += OnHealthDepleted;
    }

    private void ConnectVitals()
    {
        var vitals = GetNodeOrNull<PlayerVitals>("Vitals");
        if (vitals != null)
            vitals.HealthDepleted += OnHealthDepleted;
    }

    private void OnHealthDepleted()
    {
        // This guard makes death idempotent. HealthDepleted can arrive twice, because the handler
        // is connected in both ConnectVitals and OnChildEnteredTree.
        if (IsDead) return;

        IsDead = true;
        // The charge is cancelled before input is disabled, so ChargeCancelled listeners see
        // "died" while the state is still live.
        CancelAttack("died");
        InputEnabled = false;
        GoLimp();
        // Velocity is cleared only after GoLimp, because Ragdoll.Spawn reads it to launch the
        // fall.
        Velocity = Vector3.Zero;

        EmitSignal(SignalName.PlayerDied);
        GD.Print($"[player] {Name} died.");
    }

    /// <summary>Stops animation driving the body and hands it to the ragdoll.</summary>
    private void GoLimp()
    {
        SetupWeaponSocket();
        // GoLimp needs a skeleton, and it does nothing if a ragdoll already exists, so a second
        // call never spawns a second ragdoll.
        if (_skeleton == null || _ragdoll != null) return;

        // Take the last hit from the vitals before anything is disabled, so the
        // ragdoll is pushed the way the body was struck.
        var vitals = GetNodeOrNull<PlayerVitals>("Vitals");

        // Disable animation driving
        var tree = FindChild("AnimationTree", true, false) as AnimationTree;
        if (tree != null) tree.Active = false;

        // Pull character collision layer
        _aliveCollisionLayer = CollisionLayer;
        // With layer 0, nothing collides with the capsule, so the ragdoll owns contact.
        CollisionLayer = 0;

        // Spawn the ragdoll fall
        _ragdoll = Zalteno.Core.Rigging.Ragdoll.Spawn(_skeleton, BodyMass, Velocity,
            vitals?.LastHitPoint ?? GlobalPosition, vitals?.LastHitVelocity ?? Vector3.Zero);
    }

    private void StandUp()
    {
        if (_ragdoll == null) return;

        _ragdoll.Dismiss();
        _ragdoll = null;

        // Restore collision layer
        CollisionLayer = _aliveCollisionLayer;

        // Re-enable animation driving
        var tree = FindChild("AnimationTree", true, false) as AnimationTree;
        if (tree != null) tree.Active = true;
    }

    public void Revive(Vector3 spawnPosition)
    {
        // StandUp must run first: it restores the collision layer and animation before the body is
        // moved.
        StandUp();
        IsDead = false;
        InputEnabled = true;

        GlobalPosition = spawnPosition;
        // After a teleport, this stops interpolation from drawing the body sweeping from the death
        // spot to the spawn point.
        ResetPhysicsInterpolation();
        Velocity = Vector3.Zero;
        // The yaw is reset to 0 while the model's rotation is left alone. UpdateFacing is expected
        // to converge the two.
        _modelYaw = 0f;

        var vitals = GetNodeOrNull<PlayerVitals>("Vitals");
        vitals?.Revive(1f, 1f, 0.65f);

        EmitSignal(SignalName.PlayerRevived);
        GD.Print($"[player] {Name} revived at {spawnPosition}.");
    }

    public override void _ExitTree()
    {
        _buildGhost?.QueueFree();
        _buildGhost = null;
    }

    public override void _PhysicsProcess(double delta)
    {
        if (!Simulated || IsDead)
        {
            // A dead body still drops to the ground before it rests.
            if (IsDead && Simulated && !IsOnFloor())
            {
                // X and Z are zeroed so the capsule drops straight down while the ragdoll carries
                // the visible motion.
                Velocity = new Vector3(0f, Velocity.Y - _gravity * (float)delta, 0f);
                MoveAndSlide();
            }
            return;
        }

        float dt = (float)delta;
        JumpedThisFrame = false;
        LandedThisFrame = false;
        var velocity = Velocity;
        bool grounded = IsOnFloor();

        // The medium is read before timers and input. A double-tapped jump in UpdateTimers can
        // then override the medium for this same step, and velocity is resolved against the
        // result.
        UpdateMedium(grounded);
        UpdateTimers(dt, grounded);

        bool attackHeld = Pressed("attack");
        // JustPressed can miss a press that lands between physics steps. The held-edge test
        // catches that case, and _attackHeldLastStep must be updated after both reads.
        bool attackPressed = JustPressed("attack") || (attackHeld && !_attackHeldLastStep);
        _attackHeldLastStep = attackHeld;
        // A firearm that consumes the press stops melee input for this step. UpdateAttack still
        // runs either way.
        if (!StepFirearm(dt, attackPressed))
            StepAttackInput(attackPressed, attackHeld, dt);
        UpdateAttack(dt);

        _staggerTimer = Mathf.Max(0f, _staggerTimer - dt);
        // Knockback is applied once and then cleared. Its horizontal part adds to velocity. Its
        // upward part only raises Y, never lowers it, and is dropped in water, where the buoyancy
        // spring owns Y.
        if (_pendingKnockback.LengthSquared() > 0.0001f)
        {
            velocity.X += _pendingKnockback.X;
            velocity.Z += _pendingKnockback.Z;
            if (_pendingKnockback.Y > 0f && Medium != MovementMedium.Water)
                velocity.Y = Mathf.Max(velocity.Y, _pendingKnockback.Y);
            _pendingKnockback = Vector3.Zero;
        }

        UpdateBuildGhost();

        // The takeoff pose is cut as soon as the body leaves the ground medium, so it never plays
        // in air, water or flight.
        if (_takeoffTimer > 0f && Medium != MovementMedium.Ground)
            _takeoffTimer = 0f;

        var cameraBasis = GetCameraBasis();
        var wish = ReadWishDirection(cameraBasis);

        if (Medium == MovementMedium.Water)
        {
            ApplySwim(ref velocity, wish, dt);
        }
        else if (Medium == MovementMedium.Fly)
        {
            ApplyFly(ref velocity, wish, dt);
        }
        else
        {
            ApplyHorizontal(ref velocity, wish, ResolveTargetSpeed(wish), grounded, dt);
            ApplyVertical(ref velocity, grounded, dt);
            ApplyWadeCurrent(ref velocity, dt);
        }

        // The fall speed is captured before MoveAndSlide, because landing zeroes Y. The landing
        // sound needs the speed of the impact.
        float fallSpeed = -velocity.Y;
        Velocity = velocity;
        MoveAndSlide();

        bool groundedAfter = IsOnFloor();
        // The landing flag is the grounded edge measured after the move. It is suppressed in water
        // so a swimmer touching bottom makes no thud.
        LandedThisFrame = groundedAfter && !_wasGrounded && Medium != MovementMedium.Water;
        _wasGrounded = groundedAfter;

        UpdateFootsteps(dt, groundedAfter, fallSpeed);
        UpdateLandingPrediction();
        UpdateFacing(cameraBasis, wish, dt);
        // The pitch is asin of the view's vertical component. Clamping guards against rounding
        // just past ±1, which would give NaN.
        AimPitch = Mathf.Asin(Mathf.Clamp(-cameraBasis.Z.Y, -1f, 1f));
        ViewDirection = -cameraBasis.Z;
        PublishAnimationState();
        UpdateWaterFX(dt);
    }

    /// <summary>
    /// Footstep, jump and landing sounds. When the detector can follow the feet it owns
    /// the footsteps; otherwise they are paced by distance travelled.
    /// </summary>
    private void UpdateFootsteps(float dt, bool grounded, float fallSpeed)
    {
        if (JumpedThisFrame)
        {
            Audio.Sfx.Play(Audio.Sfx.Footstep(SurfaceUnderfoot()), GlobalPosition, 2f);
            _footstepDetector.Reset();
        }

        // Falls slower than 2.5 make no landing sound. The impact reaches full at 8.5. For
        // example, a fall at 5.5 gives impact 0.5, a Land level of -2 and a footstep at +2.5.
        if (LandedThisFrame && fallSpeed > 2.5f)
        {
            float impact = Mathf.Clamp((fallSpeed - 2.5f) / 6f, 0f, 1f);
            Audio.Sfx.Play(SfxCue.Land, GlobalPosition, Mathf.Lerp(-8f, 4f, impact));
            Audio.Sfx.Play(Audio.Sfx.Footstep(SurfaceUnderfoot()), GlobalPosition,
                Mathf.Lerp(0f, 5f, impact));
            _strideDistance = 0f;
            _footstepDetector.Reset();
            // The landing returns early so its stride reset is not followed by a distance step in
            // the same frame.
            return;
        }

        if (Medium != MovementMedium.Ground && !IsWading)
        {
            _strideDistance = 0f;
            return;
        }

        float speed = new Vector2(Velocity.X, Velocity.Z).Length();

        // The skeleton is looked up lazily, because the model's rig may not exist yet at _Ready.
        // The humanoid-retargeted name is tried first.
        if (_skeleton == null && _model != null)
        {
            _skeleton = _model.FindChild("GeneralSkeleton", true, false) as Skeleton3D
                     ?? _model.FindChild("Skeleton3D", true, false) as Skeleton3D;
        }
        if (_skeleton != null)
        {
            _footstepDetector.Update(_skeleton, GetWorld3D(), GlobalPosition, grounded,
                speed, dt, SurfaceUnderfoot);
        }

        // Once the detector follows the feet, it owns footsteps. Distance pacing below is only the
        // fallback.
        if (_footstepDetector.IsConfigured) return;

        if (IsWading)
        {
            _strideDistance = 0f;
            return;
        }

        if (!grounded || speed < 0.3f)
        {
            // While airborne or nearly still, stride progress is capped at 0.5. This keeps a step
            // from firing the instant movement resumes.
            _strideDistance = Mathf.Min(_strideDistance, 0.5f);
            return;
        }

        _strideDistance += speed * dt;
        // The stride grows with speed, from 0.7 at 1.4 up to 1.5 at 6.0. At 3.7, for example, a
        // step sounds about every 1.1 of travel.
        float stride = Mathf.Lerp(0.7f, 1.5f, Mathf.Clamp((speed - 1.4f) / 4.6f, 0f, 1f));
        if (_strideDistance < stride) return;
        // The stride is subtracted rather than zeroed, so leftover distance carries and the
        // cadence stays even.
        _strideDistance -= stride;

        float level = IsCrouching ? -9f : (IsSprinting ? 3f : (IsWalking ? -4f : 0f));
        Audio.Sfx.Play(Audio.Sfx.Footstep(SurfaceUnderfoot()), GlobalPosition, level);
    }

    private void OnFootTouchdown(Vector3 contactPoint, Audio.Surface surface, bool isLeft)
    {
        // Wading footfalls splash and ripple instead of thudding. This is the per-foot counterpart
        // of the distance-paced wading in UpdateWaterFX.
        if (IsWading)
        {
            Zalteno.Core.World.WaterSplashFX.SpawnFootstep(contactPoint,
                IsSprinting ? 1.3f : 0.8f, GetTree().Root);
            Audio.Sfx.Play(SfxCue.Wade, contactPoint,
                IsSprinting ? 2f : -2f);
            var system = Zalteno.Core.World.WaterSystem.Instance;
            if (system != null)
            {
                system.RegisterRipple(contactPoint, IsSprinting ? 0.45f : 0.25f);
                var velocityH = new Vector3(Velocity.X, 0f, Velocity.Z);
                system.RegisterWake(contactPoint, velocityH,
                    0.65f, 0.5f);
            }
            return;
        }

        if (Medium != MovementMedium.Ground) return;

        float level = IsCrouching ? -9f : (IsSprinting ? 3f : (IsWalking ? -4f : 0f));

        Audio.Sfx.Play(Audio.Sfx.Footstep(surface), contactPoint, level);
    }

    /// <summary>
    /// What the body is standing on at the given point: a build piece it touches, then,
    /// for a body that is not simulated here, anything at its footing; otherwise the
    /// surface of the biome there.
    /// </summary>
    private Audio.Surface SurfaceUnderfoot(Vector3 atPosition)
    {
        // Contact truth first. A supporting build piece is a Building — containment
        // by identity, not a string compare against its runtime family name.
        for (int i = 0; i < GetSlideCollisionCount(); i++)
        {
            var col = GetSlideCollision(i);
            if (col.GetCollider(0) is Zalteno.Core.World.Building.BuildPiece)
                return Audio.Surface.Wood;
        }

        // A body that is not simulated has no slide contacts, so a short ray of ±0.3 on layer mask
        // 64 stands in for them.
        if (!Simulated)
        {
            var space = GetWorld3D()?.DirectSpaceState;
            if (space != null)
            {
                var query = PhysicsRayQueryParameters3D.Create(
                    atPosition + Vector3.Up * 0.3f,
                    atPosition + Vector3.Down * 0.3f,
                    64u);
                if (space.IntersectRay(query).Count > 0) return Audio.Surface.Wood;
            }
        }

        var world = World.WorldRuntime.Current;
        // With no world runtime, the surface defaults to grass.
        if (world == null) return Audio.Surface.Grass;
        return Audio.Sfx.SurfaceOf(world.BiomeAt(atPosition.X, atPosition.Z));
    }

    private Audio.Surface SurfaceUnderfoot() => SurfaceUnderfoot(GlobalPosition);

    /// <summary>
    /// Water visuals and sounds, derived from the medium rather than owned by the body:
    /// entering water splashes, swimming leaves a wake and ripples, and wading without
    /// per-foot contacts splashes by distance travelled.
    /// </summary>
    private void UpdateWaterFX(float dt)
    {
        _swimWakeCooldown -= dt;
        _swimRippleCooldown -= dt;

        bool inWater = Medium == MovementMedium.Water || IsWading;
        // ENTERING. The splash is the whole tell: without it you cannot tell where the
        // depth begins. Its size follows how hard you came in.
        if (inWater && !_wasInWater)
        {
            float speed = Mathf.Abs(Velocity.Y);
            if (speed > 1f)
            {
                Zalteno.Core.World.WaterSplashFX.SpawnPlunge(
                    GlobalPosition, speed, 70f, GetTree().Root);
                Audio.Sfx.Play(SfxCue.Splash, GlobalPosition,
                    Mathf.Clamp((speed - 6f) * 0.8f, -8f, 3f));
            }
            else Zalteno.Core.World.WaterSplashFX.SpawnFootstep(
                GlobalPosition, 1f, GetTree().Root);
        }
        _wasInWater = inWater;

        var system = WaterSystem.Instance;
        // Effects are skipped where the water system reports no surface, even if a volume was
        // found.
        if (system == null || !system.HasWaterAt(GlobalPosition)) return;

        var velocity = new Vector3(Velocity.X, 0f, Velocity.Z);
        float speedH = velocity.Length();

        if (Medium == MovementMedium.Water)
        {
            if (speedH > 0.35f)
            {
                // The wake: fading and carrying direction, driven by actual speed.
                if (system.RegisterWakeWithCooldown(GlobalPosition, velocity,
                    0.8f, 0.85f, ref _swimWakeCooldown, 0.2f))
                {
                    Zalteno.Core.World.WaterSplashFX.SpawnSwimStroke(
                        GlobalPosition + velocity.Normalized() * 0.4f, 0.9f, GetTree().Root);
                    Audio.Sfx.Play(SfxCue.SwimStroke, GlobalPosition, 0f);
                }

                system.RegisterRippleWithCooldown(GlobalPosition, 0.35f,
                    ref _swimRippleCooldown, 0.35f);
            }
            return;
        }

        // Wading. If a per-foot source is present, the footstep path owns the event
        // (one splash at contact), so this builder stands down.
        if (IsWading && !_footstepDetector.IsConfigured && speedH > 0.4f)
        {
            _wadeDistance += speedH * dt;
            float step = IsSprinting ? 1.5f : 1.0f;
            if (_wadeDistance >= step)
            {
                // Zeroing here, unlike the stride fallback, drops the overshoot. Splash spacing is
                // loose by design.
                _wadeDistance = 0f;
                Zalteno.Core.World.WaterSplashFX.SpawnFootstep(GlobalPosition,
                    IsSprinting ? 1.3f : 0.8f, GetTree().Root);
                Audio.Sfx.Play(SfxCue.Wade, GlobalPosition,
                    IsSprinting ? 2f : -2f);
                system.RegisterRipple(GlobalPosition, IsSprinting ? 0.45f : 0.25f);
                system.RegisterWake(GlobalPosition, velocity,
                    0.65f, 0.5f);
            }
        }
    }


    // ---------- Step 1: Medium ----------

    private void UpdateMedium(bool grounded)
    {
        var water = FindWater();
        _water = water;

        // COLUMN, not bounding box. A body standing on a slope can cross the box's floor
        // plane with its head clear, so swimming is decided by the water over the floor.
        //
        // HYSTERESIS. Entry needs SwimDepth; leaving needs the depth to fall below
        // SwimDepth - SwimExitMargin, so the media cannot flip every step at the threshold.
        //
        // Flight is left alone here; only a double-tapped jump enters or leaves it.
        if (water == null)
        {
            SubmersionDepth = 0f;
            WaterDepth = 0f;
            IsWading = false;
            WaterFlow = Vector3.Zero;
            // Flight survives leaving the water. Only the double-tap in UpdateTimers enters or
            // leaves Fly.
            if (Medium != MovementMedium.Fly)
                Medium = grounded ? MovementMedium.Ground : MovementMedium.Air;
            return;
        }

        SubmersionDepth = water.DepthAt(GlobalPosition);
        WaterDepth = DepthOverFloor(water);
        WaterFlow = water.Flow;

        // Hysteresis on the draught. Swimming is entered at WaterDepth >= SwimDepth and kept until
        // WaterDepth drops to SwimDepth - SwimExitMargin or below. So a body standing right at the
        // threshold stays in whichever medium it already had, and does not flip every step.
        bool swim = Medium == MovementMedium.Water
            ? WaterDepth > SwimDepth - SwimExitMargin
            : WaterDepth >= SwimDepth;

        // Wading is any submersion that is not swimming. On dry land SubmersionDepth is 0, so
        // IsWading is false there even when a volume overlaps the point.
        IsWading = !swim && SubmersionDepth > 0f;
        if (Medium != MovementMedium.Fly)
            Medium = swim ? MovementMedium.Water
                   : grounded ? MovementMedium.Ground : MovementMedium.Air;
    }

    /// <summary>
    /// Depth of water over the *floor* under the body — the draught. Where no floor is
    /// found within reach, the reach itself is returned.
    /// </summary>
    private float DepthOverFloor(WaterVolume water)
    {
        // The probe reaches 3 past SwimDepth and starts 0.3 above the origin. That is enough to
        // tell any swimmable column from a shallow one without casting further.
        float probe = SwimDepth + 3f;
        var origin = GlobalPosition + Vector3.Up * 0.3f;
        var q = PhysicsRayQueryParameters3D.Create(
            origin, origin + Vector3.Down * probe, CollisionMask,
            new Godot.Collections.Array<Rid> { GetRid() });
        var hit = GetWorld3D().DirectSpaceState.IntersectRay(q);
        if (hit.Count == 0) return probe;
        // The draught is the surface height minus the floor height. For example, a surface at Y
        // 2.0 over a floor hit at Y 0.5 gives 1.5. If nothing is hit, the full probe (SwimDepth +
        // 3) comes back, which is always at least SwimDepth, so a bottomless column counts as
        // swimmable.
        return water.SurfaceY - ((Vector3)hit["position"]).Y;
    }

    /// <summary>
    /// The water volume with the highest surface containing this position, or null.
    ///
    /// Overlapping volumes are legal — one for a river and one for the lagoon it runs into
    /// — so this takes the highest surface rather than the first intersection, which would
    /// make the answer depend on collider order.
    /// </summary>
    private WaterVolume FindWater()
    {
        var world = GetWorld3D();
        if (world == null) return null;

        var space = world.DirectSpaceState;
        var query = new PhysicsPointQueryParameters3D
        {
            Position = GlobalPosition + Vector3.Up * 0.1f,
            CollideWithAreas = true,
            CollideWithBodies = false,
            CollisionMask = WaterMask,
        };

        WaterVolume best = null;
        foreach (var hit in space.IntersectPoint(query, 4))
        {
            if (hit["collider"].As<GodotObject>() is not WaterVolume volume) continue;
            // When volumes overlap, the highest surface wins, so the answer does not depend on hit
            // order. Only 4 hits are read, so if more volumes overlap the point, the extra ones
            // are ignored.
            if (best == null || volume.SurfaceY > best.SurfaceY) best = volume;
        }
        return best;
    }

    // ---------- Step 5: Flying space medium ----------

    private void ApplyFly(ref Vector3 velocity, Vector3 wish, float dt)
    {
        IsSprinting = Pressed("sprint");
        IsCrouching = Pressed("crouch");
        IsJogging = false;
        IsWalking = false;

        float moveSpeed = IsSprinting ? FlySprintSpeed : FlySpeed;
        // Flight sprinting triples the acceleration. With no wish, the deceleration applies
        // instead.
        float horizontalAccel = (wish.LengthSquared() > 0.0001f) ? (IsSprinting ? (FlyAcceleration * 3.0f) : FlyAcceleration) : FlyDeceleration;

        Vector3 horizontalVelocity = new Vector3(velocity.X, 0f, velocity.Z);
        horizontalVelocity = horizontalVelocity.MoveToward(wish * moveSpeed, horizontalAccel * dt);

        velocity.X = horizontalVelocity.X;
        velocity.Z = horizontalVelocity.Z;

        // Vertical axis
        float verticalDir = 0f;
        // Jump rises and crouch sinks. Holding both cancels out to a hover, which then
        // decelerates.
        if (Pressed("jump")) verticalDir += 1.0f;
        if (IsCrouching) verticalDir -= 1.0f;

        // Sprinting in flight also speeds vertical travel, using the horizontal sprint speed.
        float verticalSpeed = IsSprinting ? FlySprintSpeed : FlyVerticalSpeed;
        float verticalAccel = (Mathf.Abs(verticalDir) > 0.001f) ? (IsSprinting ? (FlyAcceleration * 3.0f) : FlyAcceleration) : FlyDeceleration;

        velocity.Y = Mathf.MoveToward(velocity.Y, verticalDir * verticalSpeed, verticalAccel * dt);
    }

    // ---------- Step 3: Aquatic space medium ----------

    private void ApplySwim(ref Vector3 velocity, Vector3 wish, float dt)
    {
        IsSprinting = false;
        IsCrouching = false;
        IsJogging = false;
        IsWalking = false;

        // Horizontal: Drive toward the flow plus intended movement.
        Vector3 target = WaterFlow + wish * SwimSpeed;
        Vector3 horizontalVelocity = new Vector3(velocity.X, 0f, velocity.Z);
        horizontalVelocity = horizontalVelocity.MoveToward(target, SwimAcceleration * dt);

        velocity.X = horizontalVelocity.X;
        velocity.Z = horizontalVelocity.Z;

        // Vertical: buoyancy spring.
        float verticalWish = 0f;
        if (Pressed("jump"))   verticalWish += 1.0f;
        if (Pressed("crouch")) verticalWish -= 1.0f;

        float target_y;
        if (Mathf.Abs(verticalWish) > 0.001f)
        {
            // Explicit vertical input: go up or down.
            target_y = verticalWish * SwimVerticalSpeed;
        }
        else
        {
            // No input: spring toward FloatDepth.
            target_y = Mathf.Clamp((SubmersionDepth - FloatDepth) * BuoyancyStiffness, -SwimVerticalSpeed, SwimVerticalSpeed);
        }

        velocity.Y = Mathf.MoveToward(velocity.Y, target_y, SwimAcceleration * dt);
    }

    private void ApplyWadeCurrent(ref Vector3 velocity, float dt)
    {
        if (!IsWading || WaterFlow.LengthSquared() < 0.0001f) return;

        // Ramp the current impact over [0, WadeCurrentDepth] of submersion.
        float ratio = Mathf.Clamp(SubmersionDepth / WadeCurrentDepth, 0f, 1f);
        // The current's push grows linearly with submersion. A body at half of WadeCurrentDepth
        // feels half of it.
        Vector3 current = WaterFlow * WadeCurrentFactor * ratio;

        // Additively bend the ground velocity toward the current.
        Vector3 horizontalVelocity = new Vector3(velocity.X, 0f, velocity.Z);
        // The target is the current velocity plus the current, so the push is added on top of
        // walking and is not a destination.
        Vector3 target = horizontalVelocity + current;
        horizontalVelocity = horizontalVelocity.MoveToward(target, SwimAcceleration * dt);

        velocity.X = horizontalVelocity.X;
        velocity.Z = horizontalVelocity.Z;
    }

    // ---------- Step 2: Forgiveness timers ----------

    private void UpdateTimers(float dt, bool grounded)
    {
        // Coyote time is refilled on every grounded step, so the grace period counts only from the
        // last step with floor contact.
        _coyoteTimer = grounded
            ? CoyoteTime
            : Mathf.Max(0f, _coyoteTimer - dt);
        _jumpDoubleTapTimer = Mathf.Max(0f, _jumpDoubleTapTimer - dt);

        if (JustPressed("jump"))
        {
            // A second press inside DoubleTapThreshold (0.3 s) toggles flight. It also clears the
            // jump buffer, so the tap that toggles flight is never also consumed as a jump.
            if (_jumpDoubleTapTimer > 0f)
            {
                // Detect double-tap
                if (Medium == MovementMedium.Fly)
                {
                    // Land immediately
                    Medium = grounded ? MovementMedium.Ground : MovementMedium.Air;
                }
                else
                {
                    // Enter Fly mode
                    Medium = MovementMedium.Fly;
                }
                
                _jumpDoubleTapTimer = 0f;
                _jumpBufferTimer = 0f;
            }
            else
            {
                // The first press both arms the double-tap window and buffers a normal jump. A
                // single tap therefore still jumps, and a second tap within 0.3 s becomes flight.
                _jumpDoubleTapTimer = DoubleTapThreshold;
                _jumpBufferTimer = JumpBufferTime;
            }
        }
        else
        {
            _jumpBufferTimer = Mathf.Max(0f, _jumpBufferTimer - dt);
        }
    }

    private Vector3 ReadWishDirection(Basis cameraBasis)
    {
        var axis = MoveAxis();
        if (axis.LengthSquared() < 0.0001f) return Vector3.Zero;

        // Snapping quantises the *stick angle* to 45°: a key exists at exactly that
        // angle, so analogue input must not toggle a combined key and its two
        // neighbours around the boundary flutter. Magnitude is kept, so a half-tilted
        // stick stays a half-walk.
        if (EightWaySnap)
            axis = Vector2.FromAngle(Mathf.Round(axis.Angle() / (Mathf.Pi / 4f)) * (Mathf.Pi / 4f))
                 * Mathf.Min(axis.Length(), 1f);
        else if (axis.LengthSquared() > 1f) axis = axis.Normalized();

        // Forward is continuous, not quantised to 90°: the basis is orthonormal so the
        // blend is still unit length, and snapping here would have had the camera
        // jerk across an axis while the player is walking in it.
        var right   = Flatten(cameraBasis.X);
        var forward = Flatten(-cameraBasis.Z);
        // With the camera pitched straight down, forward flattens to zero, so the camera's up axis
        // stands in as the heading.
        if (forward.LengthSquared() < 0.0001f)
            // Camera pitched straight down: the view axis is vertical, so the camera's
            // up axis gives the heading instead.
            forward = Flatten(cameraBasis.Y);

        Vector3 wish = right * axis.X + forward * (-axis.Y);

        // Clamp instead of normalize — normalizing would snap diagonal input
        // back to unit length and make keyboard diagonals faster than straight input.
        return wish.LimitLength(1f);
    }

    private static Vector3 Flatten(Vector3 v)
    {
        v.Y = 0f;
        if (v.LengthSquared() <= 0.0001f) return Vector3.Zero;
        return v.Normalized();
    }

    private Basis GetCameraBasis()
    {
        var viewport = GetViewport();
        var cam = viewport != null ? viewport.GetCamera3D() : null;
        if (cam == null)
        {
            // Nothing attached yet: the body's own basis keeps its yaw and, because
            // the horizon flatten projects onto the world XZ plane, comes out
            // identical while upright.
            return IsInsideTree() ? GlobalTransform.Basis : Basis.Identity;
        }
        return cam.GlobalTransform.Basis;
    }

    internal float ResolveTargetSpeed(Vector3 wish)
    {
        // Running is gated by capability: sprint only while the vitals allow it,
        // jog likewise.
        if (_vitals == null) _vitals = GetNodeOrNull<PlayerVitals>("Vitals");
        bool canSprint = _vitals?.CanSprint ?? true;
        bool canJog = _vitals?.CanJog ?? true;

        if (_inventory == null) _inventory = GetNodeOrNull<PlayerInventory>("Inventory");
        bool overloaded = _inventory?.Overloaded ?? false;
        float overloadFactor = _inventory?.OverloadSpeedFactor ?? 1f;

        bool hasInput = wish.LengthSquared() > 0.0001f;

        // The attack check comes before the charge check, so a swing in progress caps speed at
        // 0.35 of walk even while charging.
        if (IsAttacking)
        {
            if (!hasInput) return 0f;
            // swings slow the walk rather than stopping it — committed, but not stopped
            return WalkSpeed * 0.35f * overloadFactor;
        }

        // CHARGING blocks the run outright: a charging body only walks.
        if (IsCharging)
        {
            // Charging forces the locomotion flags off, except walking. Crouch is not read here,
            // so it keeps its last value.
            IsSprinting = false;
            IsJogging = false;
            IsWalking = hasInput;
            if (!hasInput) return 0f;
            return WalkSpeed * ChargeMoveFactor * overloadFactor;
        }

        IsCrouching = Pressed("crouch");

        // Sprint needs the key held and is refused while crouched, overloaded or gated.
        IsSprinting = !IsCrouching && !overloaded && canSprint && Pressed("sprint") && hasInput;

        bool capJog = !canJog || overloaded;

        // The body walks when jog is unavailable, when walk is held, or when the stick
        // is only partly tilted.
        bool walk = Pressed("walk") || wish.Length() < HipReadySeconds;
        // Walking is chosen when jog is capped, walk is held, or the wish is short of the
        // threshold. The threshold used is HipReadySeconds (0.9), so a wish length under 0.9
        // walks: a stick tilted to 0.85 walks, a full keyboard press at 1.0 jogs.
        IsWalking = !IsCrouching && !IsSprinting && hasInput && (capJog || walk);

        IsJogging = !IsCrouching && !IsSprinting && !IsWalking && hasInput;

        // A raised gun refuses sprint after the fact, falling back to a jog unless the body is
        // walking.
        if (GunRaised && IsSprinting)
        {
            IsSprinting = false;
            IsJogging = hasInput && !IsWalking;
        }

        // Aiming turns a jog into a walk. Sprint has already been resolved above and is left as it
        // is.
        if (IsAiming && IsJogging)
        {
            IsJogging = false;
            IsWalking = true;
        }

        float move = IsCrouching ? CrouchSpeed :
                     IsSprinting ? SprintSpeed :
                     IsWalking ? WalkSpeed : RunSpeed;

        // Base speed * overload drain * pain.
        move *= overloadFactor * (_vitals?.PainSpeedFactor ?? 1.0f);

        // Wading pays a per-medium factor; dry land and depth pay 1.0 (no division).
        return IsWading ? move * WadeSpeedFactor : move;
    }

    private void ApplyHorizontal(ref Vector3 velocity, Vector3 wish, float targetSpeed, bool grounded, float dt)
    {
        Vector3 horizontalVelocity = new Vector3(velocity.X, 0f, velocity.Z);
        // ClampDirectional may bound the target by direction. Its length never exceeds
        // targetSpeed.
        Vector3 target = ClampDirectional(wish * targetSpeed, targetSpeed);

        float accel = (wish.LengthSquared() > 0.0001f) ? Acceleration : Deceleration;
        // In the air, control is scaled by AirControl, and the same scale slows braking as well as
        // steering.
        if (!grounded) accel *= AirControl;
        // A struck body has no purchase on the ground: it slides where it was pushed instead of answering the wish.
        if (_staggerTimer > 0f) accel *= 0.12f;

        horizontalVelocity = horizontalVelocity.MoveToward(target, accel * dt);
        velocity.X = horizontalVelocity.X;
        velocity.Z = horizontalVelocity.Z;
    }
}
