/*
 * Runs the player body each physics step. It reads input, picks swim, fly or ground movement,
 * moves and slides, then climbs onto or steps down low ledges and keeps the drawn model's height
 * smooth across them. It also plays footstep and landing sounds and switches between alive and
 * ragdoll on death and revival. Physics work runs in a fixed order: TickStairs decays the step
 * offset and the per-frame flags are cleared before movement, StepUpIfBlocked runs before
 * MoveAndSlide, and StepDownIfOver runs after it. _Ready must have run first, since it wires the
 * vitals signals and the footstep touchdown callback.
 */
using Godot;
using System;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.Actor.Rigging;
using Zalteno.Core.Audio;
using Zalteno.Core.Items;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.World;
using Zalteno.Core.World.Weather;
using Zalteno.Core.World.Water;

namespace Zalteno.Core.Actor.Player;

[GlobalClass]
public partial class PlayerController : CharacterBody3D
{
    [ExportGroup("Body")]
    [Export] public App.BodyType Body { get; set; } = App.BodyType.Masculine;
    /// <summary>
    /// Null until assigned, which falls back to the default look for the body type.
    /// </summary>
    public Body.Appearance Appearance
    {
        // Nothing is cached here, so while no appearance is assigned, changing Body changes the
        // look this returns.
        get => _appearance ?? Zalteno.Core.Actor.Body.Appearance.Default(Body);
        set
        {
            _appearance = value;
            // If the model is not loaded yet, _Ready applies the stored appearance once it finds
            // the model.
            if (_model != null) value.ApplyTo(_model);
        }
    }

    public float JogSpeed => RunSpeed;

    public Godot.Vector2 LocomotionBlend { get; private set; }
    public float PlanarSpeed { get; private set; }

    public float ModelYaw => _modelYaw;

    public MovementMedium Medium { get; private set; }
    public float SubmersionDepth { get; private set; }
    public bool IsSubmerged { get; private set; }

    public float WaterDepth { get; private set; }
    public bool IsWading { get; private set; }
    public Godot.Vector3 WaterFlow { get; private set; } = Godot.Vector3.Zero;

    public bool LandedThisFrame { get; private set; }

    public bool IsSprinting { get; private set; }
    public bool IsCrouching { get; private set; }
    public bool IsJogging { get; private set; }
    public bool IsWalking { get; private set; }
    /// <summary>
    /// The ??= assignment stores null when the node is missing, so the lookup repeats on each
    /// access until a Vitals child exists, and is cached after that.
    /// </summary>
    public PlayerVitals? Vitals => _vitals ??= GetNodeOrNull<PlayerVitals>(Interned.Path(nameof(Vitals)));

    public bool JumpedThisFrame { get; private set; }
    public bool IsTakingOff => _takeoffTimer > 0f;
    public bool IsAttacking => _attackTimer > 0f;

    public bool IsCharging
    {
        // Copies that are not simulated here report the remote values instead of the local hold
        // phase.
        get => Simulated ? _hold == HoldPhase.Charging : _remoteCharging;
    }

    public float ChargeLevel
    {
        get => Simulated ? _charge : _remoteCharge;
    }

    /// <summary>
    /// This is an ease-out from HeavyChargeFrom at no charge to HeavyWindup at full charge. At
    /// ChargeLevel 0.5 the weight is 1 - 0.25 = 0.75, so the pose is already three quarters of the
    /// way along.
    /// </summary>
    public float ChargePoseTime => Mathf.Lerp(HeavyChargeFrom, HeavyWindup, 1f - Mathf.Pow(1f - ChargeLevel, 2f));

    public float StaggerTimer => _staggerTimer;

    public event Action<string>? ChargeCancelled;

    public int AttackComboStep => _attackComboStep;
    public string? HeldItemId => _currentHeldItemId;
    /// <summary>
    /// A null or empty id both count as bare hands.
    /// </summary>
    public bool IsBareHanded => string.IsNullOrEmpty(_currentHeldItemId);

    public bool IsStandingOnVehicle { get; private set; }

    public int AttackIndex => _attackIndex;


    public Godot.Skeleton3D? Skeleton => _skeleton;
    public Godot.Node3D? HeldWeaponInstance => _heldWeaponInstance;
    public void SetWeaponSocketForTesting(Godot.Node3D socket) { _socketOffset = socket; }

    public bool HoldingLight { get; private set; }
    public bool IsDead { get; private set; }

    [Signal] public delegate void PlayerDiedEventHandler();
    [Signal] public delegate void PlayerRevivedEventHandler();

    public override void _Ready()
    {
        _model = GetNodeOrNull<Godot.Node3D>(ModelPath);
        if (_model != null) Appearance.ApplyTo(_model);
        // Reads gravity from the project settings, with 9.8 used when the setting is absent.
        _gravity = (float)ProjectSettings.GetSetting("physics/3d/default_gravity", 9.8f);
        // The OR adds these bits to the mask and keeps whatever layers are already set.
        CollisionMask |= 68544u;
        SafeMargin = 0.02f;
        // _modelYaw is kept without the model's yaw offset. SyncFirstPersonFacing adds the offset
        // back when it writes the rotation.
        _modelYaw = (_model?.Rotation.Y ?? 0f) - Mathf.DegToRad(ModelYawOffsetDegrees);
        if (_model != null) DrawnModel.Attach(this, _model);
        // Starting grounded stops the first physics step from reporting a landing, because
        // LandedThisFrame needs _wasGrounded to be false.
        _wasGrounded = true;
        EnsureCombatActions();
        _footstepDetector.OnTouchdown = OnFootTouchdown;
        SetupWeaponSocket();
        // ConnectVitals covers a Vitals node already present. The ChildEnteredTree handler covers
        // one added later.
        ConnectVitals();
        ChildEnteredTree += OnChildEnteredTree;
        // Headless runs skip these visual-only children.
        if (!App.LaunchOptions.Headless)
        {
            AddChild(new BreathVapour { Name = "BreathVapour" });
            AddChild(new BurnVisual { Name = "BurnVisual" });
        }
    }

    private void OnChildEnteredTree(Node child)
    {
        if (child is PlayerVitals vitals) vitals.HealthDepleted += OnHealthDepleted;
    }

    private void ConnectVitals()
    {
        var vitals = GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
        if (vitals != null) vitals.HealthDepleted += OnHealthDepleted;
    }

    // ===============================================================
    //  Death and revival
    // ===============================================================

    private void OnHealthDepleted()
    {
        // This guard stops a repeated depletion from re-running death or emitting PlayerDied
        // twice.
        if (IsDead) return;
        IsDead = true;
        _tripTimer = 0f;
        _getUpTimer = 0f;
        CancelAttack("died");
        InputEnabled = false;
        // GoLimp runs before Velocity is zeroed, so a ragdoll spawned right away still receives
        // the motion the body had at death.
        GoLimp();
        Velocity = Godot.Vector3.Zero;
        EmitSignal(SignalName.PlayerDied);
        string cause = Vitals?.CauseOfDeath.GetDescription() ?? "The Fog";
        GD.Print($"[player] {Name} died ({cause}).");
    }

    public Ragdoll? Ragdoll => _ragdoll;

    private void GoLimp()
    {
        SetFirstPersonVisuals(false);
        SetupWeaponSocket();
        // Nothing more happens without a skeleton, and no second ragdoll is made while one already
        // exists.
        if (_skeleton == null || _ragdoll != null) return;

        // Wait for the ground to load before dropping the body onto it.
        var world = WorldRuntime.Current;
        // When the world reports no collision under the body yet, the limp is deferred.
        // _PhysicsProcess retries it every step while _limpPending is set.
        if (world != null && !world.HasCollisionAt(GlobalPosition))
        {
            _limpPending = true;
            return;
        }
        _limpPending = false;

        var vitals = GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
        if (FindChild("AnimationTree", true, false) is Godot.AnimationTree tree) tree.Active = false;
        // The living collision layer is saved and cleared while the ragdoll stands in for the
        // body. StandUp restores it.
        _aliveCollisionLayer = CollisionLayer;
        CollisionLayer = 0u;
        // The hit point falls back to the body position and the hit velocity to zero when no
        // vitals node is found.
        _ragdoll = Ragdoll.Spawn(_skeleton, BodyMass, Velocity,
            vitals?.LastHitPoint ?? GlobalPosition, vitals?.LastHitVelocity ?? Godot.Vector3.Zero, false);
    }

    private void StandUp()
    {
        // Clearing the flag first means a limp that was still waiting for ground cannot fire after
        // the player stands.
        _limpPending = false;
        if (_ragdoll == null) return;
        _ragdoll.Dismiss();
        _ragdoll = null;
        CollisionLayer = _aliveCollisionLayer;
        if (FindChild("AnimationTree", true, false) is Godot.AnimationTree tree) tree.Active = true;
    }

    public void Revive(Godot.Vector3 spawnPosition)
    {
        StandUp();
        IsDead = false;
        InputEnabled = true;
        GlobalPosition = spawnPosition;
        // The teleport is not interpolated, so the drawn body does not sweep from the death spot
        // to the spawn.
        ResetPhysicsInterpolation();
        Velocity = Godot.Vector3.Zero;
        _modelYaw = 0f;
        var vitals = GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
        if (vitals != null)
        {
            vitals.Revive(1f, 1f, 0.65f);
        }
        EmitSignal(SignalName.PlayerRevived);
        GD.Print($"[player] {Name} revived at {spawnPosition}.");
    }

    public override void _ExitTree()
    {
        // The build ghost and the mining splat are freed and their references cleared.
        _buildGhost?.QueueFree(); _buildGhost = null;
        _miningSplat?.QueueFree(); _miningSplat = null;
    }

    public void SyncFirstPersonFacing(float cameraYaw, float cameraPitch)
    {
        // The camera yaw is stored raw. The model's own offset is added only when its rotation is
        // written below.
        _modelYaw = cameraYaw;
        AimPitch = cameraPitch;
        if (_model != null)
        {
            var rot = _model.Rotation;
            rot.Y = _modelYaw + Mathf.DegToRad(ModelYawOffsetDegrees);
            _model.Rotation = rot;
        }
    }

    public override void _Process(double delta)
    {
        // In first person, or while aiming a firearm, the model follows the camera every frame
        // instead of the movement facing.
        if ((_isFirstPersonVisuals || (IsAiming && HoldingFirearm)) && _model != null && !IsSleeping)
        {
            var basis = GetCameraBasis();
            // Yaw and pitch come from the camera's Z axis. For example, Z = (0, 0, 1) gives yaw 0.
            // The clamp keeps Asin defined when rounding pushes the value slightly past ±1.
            float yaw = Mathf.Atan2(basis.Z.X, basis.Z.Z);
            float pitch = Mathf.Asin(Mathf.Clamp(-basis.Z.Y, -1f, 1f));
            SyncFirstPersonFacing(yaw, pitch);
        }
        UpdateMiningSplat();
    }

    public override void _PhysicsProcess(double delta)
    {
        // Bullets are ticked before any early return, so they keep moving while dead, remote,
        // seated or tripped.
        TickBullets((float)delta);
        // A missing world counts as having ground, so a deferred limp is not held forever.
        if (_limpPending && IsDead && (WorldRuntime.Current?.HasCollisionAt(GlobalPosition) ?? true)) GoLimp();
        if (IsDead || IsSeated || IsSleeping) Lean = 0f;

        // Remote copies stop here. A dead local body only falls straight down, with its horizontal
        // speed dropped.
        if (!Simulated || IsDead)
        {
            // Falls, but nothing else does.
            if (IsDead && Simulated && !IsOnFloor())
            {
                Velocity = new Godot.Vector3(0, Velocity.Y - _gravity * (float)delta, 0);
                MoveAndSlide();
                KeepAboveGround();
            }
            return;
        }

        UpdateTripCooldown((float)delta);
        // Tripped, seated and sleeping each take over the whole step and skip normal movement.
        if (IsTripped)
        {
            UpdateTripped((float)delta);
            return;
        }
        if (IsSeated)
        {
            StepSeated((float)delta);
            return;
        }
        if (IsSleeping)
        {
            StepSleeping((float)delta);
            return;
        }

        StepUnstick((float)delta);

        float dt = (float)delta;
        TickStairs(dt);
        // Both flags are cleared every step, so they stay true for exactly one physics step.
        JumpedThisFrame = LandedThisFrame = false;

        Vector3 velocity = Velocity;

        // The grace timer is refilled while on the floor and counts down after leaving it. During
        // the grace the body still counts as grounded unless it is rising faster than 0.1.
        _groundGrace = IsOnFloor() ? GroundGrace : Mathf.Max(0f, _groundGrace - (float)delta);
        bool grounded = IsOnFloor() || (_groundGrace > 0f && velocity.Y <= 0.1f);

        UpdateMedium(grounded);
        UpdateTimers(dt, grounded);

        bool attack = Pressed("attack");
        // Holding the button now but not on the last physics step also counts as a press, in
        // addition to JustPressed.
        bool attackPressed = JustPressed("attack") || (attack && !_attackHeldLastStep);
        _attackHeldLastStep = attack;
        bool shove = Pressed("shove");
        bool shovePressed = JustPressed("shove") || (shove && !_shoveHeldLastStep);
        _shoveHeldLastStep = shove;

        // StepFirearm returning true means the firearm used the attack input, so mining-mode and
        // melee handling are skipped.
        if (!StepFirearm(dt, attackPressed, attack))
        {
            if (HoldingAMiningTool() && JustPressed("fire_mode")) CycleMiningMode();
            StepAttackInput(attackPressed, attack, dt);
        }
        if (shovePressed) TryShove();
        StepFlashlight();
        UpdateAttack(dt);
        _staggerTimer = Mathf.Max(0f, _staggerTimer - dt);
        // Knockback is applied once and then cleared. Its vertical part can only raise upward
        // speed, and is ignored in water.
        if (_pendingKnockback.LengthSquared() > 0.0001f)
        {
            velocity.X += _pendingKnockback.X;
            velocity.Z += _pendingKnockback.Z;
            if (_pendingKnockback.Y > 0f && Medium != MovementMedium.Water) velocity.Y = Mathf.Max(velocity.Y, _pendingKnockback.Y);
            _pendingKnockback = Godot.Vector3.Zero;
        }
        UpdateBuildGhost();

        // A takeoff in progress is cancelled once the body leaves the land medium.
        if (_takeoffTimer > 0 && Medium != MovementMedium.Land) _takeoffTimer = 0;

        var cameraBasis = GetCameraBasis();
        Vector3 wish = ReadWishDirection(cameraBasis);

        if (Medium == MovementMedium.Water) ApplySwim(ref velocity, wish, dt);
        else if (Medium == MovementMedium.Fly) ApplyFly(ref velocity, wish, dt);
        else
        {
            ApplyHorizontal(ref velocity, wish, ResolveTargetSpeed(wish), grounded, dt);
            ApplyVertical(ref velocity, grounded, dt);
            ApplyWadeCurrent(ref velocity, dt);
        }

        // fallSpeed is positive while descending, and is taken before collisions change the
        // velocity.
        float fallSpeed = -velocity.Y;
        // The pre-collision velocity is kept for the trip check after MoveAndSlide.
        Vector3 wishVelocity = velocity;
        Velocity = velocity;

        // Lifts the character onto a ledge the shape has come to rest on.
        StepUpIfBlocked(dt, grounded);
        float fallBefore = GlobalPosition.Y;
        MoveAndSlide();
        bool onVehicle = false;
        // Standing on a vehicle means a slide contact with a vehicle whose normal has Y above 0.5,
        // a surface less than 60 degrees from flat.
        for (int i = 0, n = GetSlideCollisionCount(); i < n; i++)
        {
            var c = GetSlideCollision(i);
            if (c.GetCollider(0) is Vehicles.Vehicle && c.GetNormal(0).Y > 0.5f)
            {
                onVehicle = true;
                break;
            }
        }
        IsStandingOnVehicle = onVehicle;
        CheckObstacleCollisionsForTrip(wishVelocity);
        bool snapped = KeepAboveGround();
        bool grounded2 = IsOnFloor() || snapped;

        // Covers the same step without a drop to ground from.
        bool steppedDown = !grounded2 && StepDownIfOver(grounded);
        grounded2 = grounded2 || steppedDown;

        // riseTaken is how far the body dropped during this step.
        float riseTaken = fallBefore - GlobalPosition.Y;
        // A drop counts as a step only if the body was grounded before and after, is on land, fell
        // more than 5 cm, and either stepped down or is on a nearly flat floor. The flat-floor
        // test keeps walking down a slope from registering as steps.
        if (grounded && grounded2 && Medium == MovementMedium.Land && riseTaken > 0.05f &&
            (steppedDown || GetFloorNormal().Y > 0.95f))
        {
            NoteStep(-riseTaken);
        }

        // Only a return to ground from the air medium counts as a landing, so leaving water or
        // flight does not.
        LandedThisFrame = grounded2 && !_wasGrounded && Medium == MovementMedium.Air;
        _wasGrounded = grounded2;
        if (LandedThisFrame) CheckLandingForTrip(fallSpeed);

        UpdateFootsteps(dt, grounded2, fallSpeed);
        UpdateLandingPrediction();
        UpdateFacing(cameraBasis, wish, dt);
        StepLean(dt, cameraBasis);

        AimPitch = Mathf.Asin(Mathf.Clamp(-cameraBasis.Z.Y, -1f, 1f));
        ViewDirection = -cameraBasis.Z;

        PublishAnimationState();
        UpdateWaterFX(dt);
        UpdateFoliageFX(dt);
    }

    // ---------------------------------------------------------------
    //  Stepping up
    // ---------------------------------------------------------------

    /// <summary>
    /// Climbs onto a ledge the body has stopped against.
    /// </summary>
    private void StepUpIfBlocked(float dt, bool grounded)
    {
        // The snap length is reset every step: short on vehicles, and MaxStepUp elsewhere.
        FloorSnapLength = IsStandingOnVehicle ? 0.04f : MaxStepUp;
        var planar = new Godot.Vector3(Velocity.X, 0f, Velocity.Z);
        // Only a grounded, land-bound body that is not rising fast and is moving sideways tries to
        // climb.
        if (!grounded || Medium != MovementMedium.Land || Velocity.Y > 0.5f || planar.LengthSquared() < 0.0001f) return;

        var from = GlobalTransform;
        var ahead = planar.Normalized();
        // The probe distance is at least StepTouch, so a slow walker still reaches the ledge it is
        // pressed against.
        var motion = ahead * Mathf.Max(planar.Length() * dt, StepTouch);
        if (RiserAhead(from, motion, ahead) is not { } riser) return;

        float footY = from.Origin.Y;
        // The ray starts just past the riser, goes from above the highest climbable height down to
        // just above the feet, and needs a walkable top.
        var probe = riser + ahead * StepReach;
        var hit = Rays.Cast(GetWorld3D().DirectSpaceState,
            new Godot.Vector3(probe.X, footY + MaxStepUp + 0.02f, probe.Z),
            new Godot.Vector3(probe.X, footY + 0.01f, probe.Z),
            CollisionMask, GetRid(), false);
        if (!hit.Collided || hit.Normal.Y < StairStepGap) return;

        // For example, a top hit 0.2 above the feet gives a lift of 0.21.
        float rise = hit.Position.Y - footY;
        if (rise <= 0.01f || rise > MaxStepUp) return;

        var lift = Godot.Vector3.Up * (rise + 0.01f);
        // The climb is refused if lifting would hit something, or if the lifted body could not
        // then move StepProbe forward.
        if (TestMove(from, lift, null, 0.001f, false, 1) ||
            TestMove(from.Translated(lift), ahead * StepProbe, null, 0.001f, false, 1)) return;

        GlobalPosition += lift;
        Velocity = new Godot.Vector3(Velocity.X, 0f, Velocity.Z);
        // Vertical speed is zeroed and the grace timer refilled, so the next step still treats the
        // body as grounded.
        _groundGrace = StepGrace;
        NoteStep(lift.Y);
    }

    /// <summary>
    /// Keeps the body on the floor when it walks off a low ledge, instead of letting it fall.
    /// </summary>
    private bool StepDownIfOver(bool grounded)
    {
        // A jump or takeoff this step is left to fall normally.
        if (!grounded || Medium != MovementMedium.Land || Velocity.Y > 0.1f || JumpedThisFrame || _takeoffTimer > 0f) return false;

        var pos = GlobalPosition;
        // The ray runs from 5 cm above the feet to 47 cm below them and must find walkable ground.
        var hit = Rays.Cast(GetWorld3D().DirectSpaceState, pos + Godot.Vector3.Up * 0.05f, pos + Godot.Vector3.Down * 0.47f,
            CollisionMask, GetRid(), false);
        if (!hit.Collided || hit.Normal.Y < StairStepGap) return false;

        var landing = _stepLanding;
        // If a downward move of MaxStepUp touches nothing, the drop is too tall and the body is
        // left to fall.
        if (!TestMove(GlobalTransform, Godot.Vector3.Down * MaxStepUp, landing, 0.001f, false, 1)) return false;
        // While on a vehicle, the body steps down only onto the vehicle.
        if (IsStandingOnVehicle && landing.GetCollider(0) is not Vehicles.Vehicle) return false;

        GlobalPosition += landing.GetTravel();
        Velocity = new Godot.Vector3(Velocity.X, 0f, Velocity.Z);
        _groundGrace = StepGrace;
        return true;
    }

    /// <summary>
    /// Contact point of a low ledge in the path, or null. Falls back to the
    /// wall contacts of the last slide when the test move finds none.
    /// </summary>
    private Godot.Vector3? RiserAhead(Godot.Transform3D from, Godot.Vector3 motion, Godot.Vector3 ahead)
    {
        var collision = _stepBlocked;
        // Up to four contacts are checked, and the first that faces the movement is returned.
        if (TestMove(from, motion, collision, safeMargin: 0.001f, recoveryAsCollision: false, maxCollisions: 4))
        {
            for (int i = 0; i < collision.GetCollisionCount(); i++)
            {
                if (IsRiser(collision.GetNormal(i), ahead)) return collision.GetPosition(i);
            }
        }

        // IsOnWall sits in the loop condition, so the last slide is only searched when it touched
        // a wall. Only the first contact of each slide collision is checked.
        for (int i = 0; IsOnWall() && i < GetSlideCollisionCount(); i++)
        {
            var slide = GetSlideCollision(i);
            if (IsRiser(slide.GetNormal(0), ahead)) return slide.GetPosition(0);
        }
        return null;
    }

    /// <summary>
    /// A riser is steep and faces against the motion. A wall with normal (0, 0, -1) against ahead
    /// (0, 0, 1) gives a dot of -1 and counts. A glancing wall at -0.2 does not.
    /// </summary>
    private static bool IsRiser(Godot.Vector3 normal, Godot.Vector3 ahead) =>
        normal.Y < StairStepGap && normal.X * ahead.X + normal.Z * ahead.Z < -0.3f;

    /// <summary>True while the feet are on stairs.</summary>
    public bool OnStairs => _stairTimer > 0f;

    /// <summary>Height the model is drawn at: on the floor, plus what is still being absorbed from the last step.</summary>
    public float DrawnFloorY
    {
        // With physics interpolation on, this uses the interpolated origin, so the value matches
        // the rendered frame rather than the physics position.
        get => (IsPhysicsInterpolatedAndEnabled()
            ? GetGlobalTransformInterpolated().Origin.Y
            : GlobalPosition.Y) + StepVisualOffset;
    }

    public float StepVisualOffset
    {
        // This blends the previous and current offset by the interpolation fraction, so the offset
        // eases between physics steps.
        get => Mathf.Lerp(_stepOffsetPrev, _stepOffset, (float)Godot.Engine.GetPhysicsInterpolationFraction());
    }

    private void TickStairs(float dt)
    {
        // The previous value is saved before the decay, for StepVisualOffset to interpolate from.
        _stepOffsetPrev = _stepOffset;
        // This is exponential decay: after StepSmoothTime seconds the offset is down to about 37
        // percent.
        _stepOffset *= Mathf.Exp(-dt / StepSmoothTime);
        _sinceStep += dt;
        _stairTimer = Mathf.Max(0f, _stairTimer - dt);
        // The blend moves toward 1 on stairs and toward 0 off them, covering the full range in
        // StairEase seconds.
        _stairBlend = Mathf.MoveToward(_stairBlend, OnStairs ? 1f : 0f, dt / StairEase);
    }

    private void NoteStep(float rise)
    {
        if (Mathf.Abs(rise) < MinStep) return;
        // Clamped so a run of steps cannot leave the drawn body far off the floor.
        _stepOffset = Mathf.Clamp(_stepOffset - rise, -MaxStepUp, MaxStepUp);
        // A second step soon after the last one marks the feet as on stairs for StairHold.
        if (_sinceStep < StairStepGap) _stairTimer = StairHold;
        _sinceStep = 0f;
    }

    // ---------------------------------------------------------------
    //  Footsteps
    // ---------------------------------------------------------------

    /// <summary>
    /// Plays the footfall for what the body is doing on those steps.
    ///
    /// A jump and a landing are taken as their own sound rather than a step.
    /// </summary>
    private void UpdateFootsteps(float dt, bool grounded, float fallSpeed)
    {
        if (JumpedThisFrame)
        {
            // A jump plays the footstep louder and resets the detector, so its stride state does
            // not carry over.
            Sfx.Play(Sfx.Footstep(SurfaceUnderfoot()), GlobalPosition, 2f);
            _footstepDetector.Reset();
        }

        if (LandedThisFrame && fallSpeed > 2.5f)
        {
            // Fractional volume between 2.5 and 8.5 m/s so a slight hop is not
            // the same sound as dropping off a roof.
            float t = Mathf.Clamp((fallSpeed - 2.5f) / 6f, 0f, 1f);
            Sfx.Play(SfxCue.Land, GlobalPosition, Mathf.Lerp(-8f, 4f, t));
            Sfx.Play(Sfx.Footstep(SurfaceUnderfoot()), GlobalPosition, Mathf.Lerp(0f, 5f, t));
            _strideDistance = 0f;
            _footstepDetector.Reset();
            return;
        }

        // In water or air without wading, the stride is reset and no step is played.
        if (Medium != MovementMedium.Land && !IsWading) { _strideDistance = 0f; return; }

        float speed = new Godot.Vector2(Velocity.X, Velocity.Z).Length();

        if (_skeleton == null && _model != null)
        {
            // The skeleton is looked up on demand by name, with the second name as a fallback.
            _skeleton = (_model.FindChild("GeneralSkeleton", true, false) as Godot.Skeleton3D)
                ?? (_model.FindChild("Skeleton3D", true, false) as Godot.Skeleton3D);
        }

        if (_skeleton != null)
        {
            _footstepDetector.Update(_skeleton, GetWorld3D(), GlobalPosition, grounded, speed, dt,
                SurfaceUnderfoot);
        }

        // When the detector is not configured, steps are spaced by distance travelled instead.
        if (!_footstepDetector.IsConfigured)
        {
            if (IsWading) { _strideDistance = 0f; return; }
            // While stopped, the stride is capped at 0.5 so the next step comes sooner after
            // moving off.
            if (!grounded || speed < 0.3f) { _strideDistance = Mathf.Min(_strideDistance, 0.5f); return; }

            _strideDistance += speed * dt;
            // The stride grows from 0.7 m at 1.4 m/s to 1.5 m at 6 m/s. At 3.7 m/s, t = 0.5 gives
            // 1.1 m.
            float stride = Mathf.Lerp(0.7f, 1.5f, Mathf.Clamp((speed - 1.4f) / 4.6f, 0f, 1f));
            if (_strideDistance < stride) return;
            // Subtracting rather than zeroing keeps the leftover distance toward the next step.
            _strideDistance -= stride;

            float volume = IsCrouching ? -9f : (IsSprinting ? 3f : (IsWalking ? -4f : 0f));
            Sfx.Play(Sfx.Footstep(SurfaceUnderfoot()), GlobalPosition, volume);
        }
    }

    private void OnFootTouchdown(Godot.Vector3 contactPoint, Audio.Surface surface, bool isLeft)
    {
        // A wading foot plays its splash, sound, ripple and wake, and then nothing else.
        if (IsWading)
        {
            WaterSplashFX.SpawnFootstep(contactPoint, IsSprinting ? 1.3f : 0.8f, GetTree().Root);
            Sfx.Play(SfxCue.Wade, contactPoint, IsSprinting ? 2f : -2f);
            var sys = WaterSystem.Instance;
            if (sys != null)
            {
                sys.RegisterRipple(contactPoint, IsSprinting ? 0.45f : 0.25f);
                var vel = new Vector3(Velocity.X, 0, Velocity.Z);
                sys.RegisterWake(contactPoint, vel, 0.65f, 0.5f);
            }
            return;
        }

        if (Medium != MovementMedium.Land) return;

        float vol = IsCrouching ? -9f : (IsSprinting ? 3f : (IsWalking ? -4f : 0f));
        Sfx.Play(Sfx.Footstep(surface), contactPoint, vol);
        // Tracks are pressed only off wood and when the body is not sheltered.
        if (surface != Audio.Surface.Wood && Vitals?.IsSheltered != true)
        {
            var tracks = World.Fx.SnowTracks.Current;
            if (tracks != null)
        {
            var fwd = _footstepDetector.FootForward;
            var ctr = _footstepDetector.SoleCentre;
            if (fwd == Godot.Vector3.Zero)
            {
                var vel = new Godot.Vector3(Velocity.X, 0, Velocity.Z);
                // Without a foot direction from the detector, the horizontal velocity is used when
                // faster than 0.3 m/s, or else the body's forward -Z.
                fwd = vel.LengthSquared() > 0.09f ? vel : -GlobalBasis.Z;
                ctr = contactPoint;
            }
            float depth = IsCrouching ? 0.25f : (IsWalking ? 0.5f : (IsSprinting ? 1f : 0.75f));
            tracks.Press(ctr, fwd, isLeft, depth);
            }
        }

        float wetness = WeatherManager.Instance?.SurfaceWetness ?? 0f;
        // Surfaces wetter than 0.25 add a small splash under unsheltered, non-wood steps.
        if (wetness > 0.25f && surface != Audio.Surface.Wood && Vitals?.IsSheltered != true)
            WaterSplashFX.SpawnFootstep(contactPoint, IsSprinting ? 0.6f : 0.35f, GetTree().Root);
    }
}
