using System;
using Godot;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.Actor.Rigging;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.Net;
using Zalteno.Core.Stats.Skills;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Water;

namespace Zalteno.Core.Actor.Player;

[GlobalClass]
public partial class PlayerController : CharacterBody3D
{
    #region Crossbow

    /// <summary>Where the support hand sits (crossbow-local) at reload progress <paramref name="p"/> (0..1).</summary>
    internal Vector3 CrossbowReloadHandLocal(float p)
    {
        Vector3 side = Vector3.Left;
        Vector3 forward = Vector3.Forward;
        Vector3 down = Vector3.Down;
        Vector3 support = _crossbowSupport;
        Vector3 atRest = _crossbowRest + side * 0.032f + forward * 0.025f;
        Vector3 atNut = _crossbowNut + side * 0.032f + forward * 0.025f;
        Vector3 reach = _crossbowNut - side * 0.14f + down * 0.14f + forward * 0.15f;
        Vector3 grip = side * 0.035f + down * 0.2f + forward * 0.02f;
        Vector3 boltStart = CrossbowBoltAt(0f) + grip + side * 0.03f;
        Vector3 boltEnd = CrossbowBoltAt(1f) + grip;
        // Input outside 0..1 is clamped, so p ≤ 0 and p ≥ 1 both return exactly the support point.
        float t = Mathf.Clamp(p, 0f, 1f);

        // Godot's SmoothStep returns 1 at the phase's end, so each phase ends exactly where the
        // next one starts. The phases are: support→rest, rest→nut, nut→reach, reach→bolt start,
        // along the bolt, bolt end→support.
        if (t < 0.12f)
            return support.Lerp(atRest, Mathf.SmoothStep(0f, 0.12f, t));
        if (t < 0.56f)
            return atRest.Lerp(atNut, Mathf.SmoothStep(0.12f, 0.56f, t));
        if (t < 0.66f)
            return atNut.Lerp(reach, Mathf.SmoothStep(0.56f, 0.66f, t));
        if (t < 0.7f)
            return reach.Lerp(boltStart, Mathf.SmoothStep(0.66f, 0.7f, t));
        if (t < 0.86f)
        {
            Vector3 onBolt = CrossbowBoltAt(CrossbowReloadAt(t).BoltSeatT) + grip;
            // The hand starts at boltStart, which carries an extra sideways offset, and over
            // 0.7–0.72 eases onto the bolt. At t = 0.71 the weight is 0.5, so the hand is halfway;
            // from 0.72 on it follows the bolt alone.
            return onBolt.Lerp(boltStart, t < 0.72f ? 1f - Mathf.InverseLerp(0.7f, 0.72f, t) : 0f);
        }
        return boltEnd.Lerp(support, Mathf.SmoothStep(0.86f, 1f, t));
    }

    /// <summary>Finds the crossbow's string markers and adds the animated strands and
    /// the loaded bolt. False (and no string) when the model lacks a marker.</summary>
    private bool BuildCrossbowParts(Node3D xbow)
    {
        _crossbowFor = xbow;
        _crossbowBaseTransform = xbow.Transform;
        _crossbowStaticString = xbow.FindChild("String", true, false) as MeshInstance3D;
        // All five markers are required; SupportWrist is optional. _crossbowFor and the base
        // transform are recorded even when this fails.
        if (_crossbowStaticString == null
            || xbow.FindChild("StringLeft", true, false) is not Node3D left
            || xbow.FindChild("StringRight", true, false) is not Node3D right
            || xbow.FindChild("StringNut", true, false) is not Node3D nut
            || xbow.FindChild("StringRest", true, false) is not Node3D rest
            || xbow.FindChild("BoltSeat", true, false) is not Node3D boltSeat)
        {
            // Cleared so the static string is kept only when every marker was found.
            _crossbowStaticString = null;
            return false;
        }

        _crossbowLeft = left.TransformOf(xbow).Origin;
        _crossbowRight = right.TransformOf(xbow).Origin;
        _crossbowNut = nut.TransformOf(xbow).Origin;
        _crossbowRest = rest.TransformOf(xbow).Origin;
        _crossbowBoltSeat = boltSeat.TransformOf(xbow).Origin;
        // Fallback support-wrist point, used when the model has no SupportWrist marker.
        _crossbowSupport = xbow.FindChild("SupportWrist", true, false) is Node3D wrist
            ? wrist.TransformOf(xbow).Origin
            : new Vector3(0.056f, 0.125f, 0f);

        Material? stringMaterial = _crossbowStaticString.Mesh?.SurfaceGetMaterial(0)
                                   ?? _crossbowStaticString.GetActiveMaterial(0);
        // A unit height makes the strand's length equal to whatever Y scale it is given.
        var strand = new CylinderMesh
        {
            TopRadius = 0.0022f,
            BottomRadius = 0.0022f,
            Height = 1f,
            RadialSegments = 6,
            Rings = 1,
        };
        if (stringMaterial != null)
            strand.Material = stringMaterial;

        // Both strands share one mesh resource, so a change to it shows on both.
        _crossbowStrandLeft = new MeshInstance3D { Name = "StrandLeft", Mesh = strand, Visible = false };
        _crossbowStrandRight = new MeshInstance3D { Name = "StrandRight", Mesh = strand, Visible = false };
        xbow.AddChild(_crossbowStrandLeft);
        xbow.AddChild(_crossbowStrandRight);

        // A missing bolt item or model only leaves the bolt out; the method still returns true.
        string boltPath = ItemDatabase.Has("crossbow_bolt") ? ItemDatabase.Get("crossbow_bolt").ModelPath : string.Empty;
        PackedScene? boltScene = boltPath.Length > 0 ? ResourceLoader.Load<PackedScene>(boltPath) : null;
        _crossbowBolt = boltScene?.Instantiate<Node3D>();
        if (_crossbowBolt != null)
        {
            _crossbowBolt.Name = "LoadedBolt";
            ItemSkin.Apply(_crossbowBolt);
            _crossbowBolt.Visible = false;
            _crossbowBolt.Transform = new Transform3D(Basis.Identity, _crossbowBoltSeat);
            xbow.AddChild(_crossbowBolt);
        }
        return true;
    }

    #endregion

    #region State

    public float JogSpeed => RunSpeed;

    /// <summary>The inventory carries more than the player can haul.</summary>
    public bool Overloaded
    {
        get
        {
            // The node is cached once found. If absent, the lookup repeats on each get and the
            // result is false.
            var inventory = _inventory ??= GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
            return inventory != null && inventory.Overloaded;
        }
    }

    public bool IsSwimSprinting { get; private set; }
    public bool IsSwimStrokingVertically { get; private set; }

    [ExportGroup("Body")]
    [Export]
    public BodyType Body { get; set; }

    /// <summary>The body's look; the body type's default until one is set.</summary>
    public Appearance Appearance
    {
        // The default is built on each get until a value is set. It is not stored.
        get => _appearance ?? Appearance.Default(Body);
        set
        {
            _appearance = value;
            // With no model yet, _Ready applies the appearance instead.
            if (_model != null)
                value.ApplyTo(_model);
        }
    }

    /// <summary>
    /// Negative peer ids mark bots.
    /// </summary>
    public bool IsBot => PeerId < 0L;

    public bool IsGrounded => IsBot ? BotGrounded : IsOnFloor();

    /// <summary>
    /// Outside the tree, or with no multiplayer peer, this instance counts as authority.
    /// </summary>
    public bool IsAuthority => !IsInsideTree() || !Multiplayer.HasMultiplayerPeer() || IsMultiplayerAuthority();

    public Vector2 LocomotionBlend { get; private set; }
    public float PlanarSpeed { get; private set; }
    public float ModelYaw => _modelYaw;

    /// <summary>Turns the drawn model toward the view yaw when the difference is small
    /// (up to 30°), in first person or while aiming a firearm.</summary>
    internal void FaceDrawnToView(float viewYaw)
    {
        if (_model == null || _drawnModel == null || !IsInstanceValid(_model) || !_model.TopLevel
            || IsSeated || IsParachuting
            || (!_isFirstPersonVisuals && !(IsAiming && HoldingFirearm)))
            return;

        Basis basis = _model.GlobalTransform.Basis;
        float drawnYaw = Mathf.Atan2(basis.Z.X, basis.Z.Z) - Mathf.DegToRad(ModelYawOffsetDegrees);
        // Wrapped to [-π, π) so the turn takes the short way round.
        float turn = Mathf.Wrap(viewYaw - drawnYaw, -Mathf.Pi, Mathf.Pi);
        // Turns under 1e-6 rad or over 30° are left alone. With the view at 20° and the drawn
        // model at 0°, it turns 20°; at 40°, it does not turn.
        if (Mathf.Abs(turn) < 1e-6f || Mathf.Abs(turn) > Mathf.DegToRad(30f))
            return;
        _drawnModel.TurnAbout(_model.GlobalPosition, new Basis(Vector3.Up, turn));
    }

    public MovementMedium Medium { get; private set; }
    public float SubmersionDepth { get; private set; }
    public bool IsSubmerged { get; private set; }
    public float WaterDepth { get; private set; }
    public bool IsWading { get; private set; }
    public Vector3 WaterFlow { get; private set; }
    public bool LandedThisFrame { get; private set; }
    public bool IsSprinting { get; private set; }
    public bool IsCrouching { get; private set; }
    public bool IsJogging { get; private set; }
    public bool IsWalking { get; private set; }

    public PlayerVitals Vitals => _vitals ??= GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));

    public bool JumpedThisFrame { get; private set; }
    public int Jumps { get; private set; }
    public bool IsTakingOff => _takeoffTimer > 0f;

    #endregion

    #region Damage

    public bool IsAttacking => _attackTimer > 0f;

    public bool IsCharging => Simulated ? _hold is HoldPhase.Charging : _remoteCharging;
    public float ChargeLevel => Simulated ? _charge : _remoteCharge;

    /// <summary>
    /// Ease-out of the charge. Level 0 → 0.4, level 1 → HeavyWindup, level 0.5 → 75% of the way
    /// between them.
    /// </summary>
    public float ChargePoseTime
        => Mathf.Lerp(0.4f, HeavyWindup, 1f - Mathf.Pow(1f - ChargeLevel, 2f));

    public event Action<string>? ChargeCancelled;

    /// <summary>Seconds of stagger left (0 = not staggered).</summary>
    public float StaggerTimer => _staggerTimer;
    #endregion

    #region Attack

    /// <summary>Which swing of the combo is next (0 = the first/wind-up hit).</summary>
    public int AttackComboStep => _attackComboStep;

    /// <summary>Definition id of the tool in hand ("" = empty).</summary>
    public string HeldItemId => _currentHeldItemId;

    /// <summary>A skill's effect factor, authoritatively ONLY (1 elsewhere).</summary>
    public float OwnSkillFactor(string skillId, string effect)
    {
        // Non-authoritative instances always get 1, so skills only scale values on the authority.
        if (!IsAuthority) return 1f;
        return SkillBook.Factor(skillId, effect);
    }

    /// <summary>Like OwnSkillFactor, for the skill that's currently relevant to the held item.</summary>
    public float HeldSkillFactor(string effect)
    {
        var skill = SkillDatabase.ForItem(_currentHeldItemId);
        return skill == null ? 1f : OwnSkillFactor(skill.Id, effect);
    }

    /// <summary>The swing's stamina multiplier — weapon skill, plus Woodcutting
    /// when a chopping tool is held.</summary>
    private float SwingStaminaFactor()
        => HeldSkillFactor("attackStamina")
           * (HoldingAChoppingTool() ? OwnSkillFactor("woodcutting", "chopStamina") : 1f);

    #endregion

    public bool IsBareHanded => string.IsNullOrEmpty(_currentHeldItemId);

    /// <summary>The held item's melee spec, or the default one.</summary>
    public Zalteno.Core.Items.MeleeSpec HeldMelee
    {
        get
        {
            // Guarded first: Get() is a hard lookup that throws on an unknown/stale id.
            if (_currentHeldItemId.Length > 0 && ItemDatabase.Has(_currentHeldItemId))
                return ItemDatabase.Get(_currentHeldItemId).Melee ?? MeleeSpec.Default;
            return MeleeSpec.Default;
        }
    }
    /// <summary>A two-handed melee weapon is held (not a firearm, not bare hands).</summary>
    public bool HoldingTwoHandedMelee => !HoldingFirearm && !IsBareHanded && HeldMelee.TwoHanded;

    #region Movement (Animation driven frame by frame)

    /// <summary>One swing's full duration for the held weapon's
    /// <see cref="Zalteno.Core.Items.MeleeSpec.Style"/> and combo step, divided by its speed.
    /// <paramref name="slashDuration"/>/<paramref name="chopDuration"/> are the
    /// durations of the two Default swings.</summary>
    public static float SwingDurationFor(
        Zalteno.Core.Items.MeleeSpec spec, int step,
        float slashDuration = 0.46f,
        float chopDuration = 0.92f)
    {
        float baseDuration = spec.Style switch
        {
            Zalteno.Core.Items.MeleeStyle.Spear => step == 0 ? 0.73f : 0.48f,
            Zalteno.Core.Items.MeleeStyle.Heavy => step == 0 ? 0.96f : chopDuration,
            Zalteno.Core.Items.MeleeStyle.Knife
            or Zalteno.Core.Items.MeleeStyle.Cleaver => step == 0 ? slashDuration : 0.48f,
            Zalteno.Core.Items.MeleeStyle.Club
            or Zalteno.Core.Items.MeleeStyle.Axe => step == 0 ? 0.68f : chopDuration,
            _ => step == 0 ? slashDuration : chopDuration,
        };
        // Speed is floored at 0.45, which caps the stretch at about 2.2×. Any nonzero step uses
        // the follow-up value. Example: Axe, step 0, speed 2 → 0.68 / 2 = 0.34 s; speed 0.2 → 0.68
        // / 0.45 ≈ 1.51 s.
        return baseDuration / Mathf.Max(0.45f, spec.Speed);
    }

    /// <summary>The normalised-time window a swing's hitbox is armed over for a
    /// given weapon style and combo step, divided by the weapon's speed like
    /// <see cref="SwingDurationFor"/>.</summary>
    public static (float Start, float End) SwingHitWindowFor(
        Zalteno.Core.Items.MeleeSpec spec, int step,
        float slashStart = 0.1f,
        float slashEnd = 0.32f,
        float chopStart = 0.28f,
        float chopEnd = 0.55f)
    {
        var (start, end) = spec.Style switch
        {
            Zalteno.Core.Items.MeleeStyle.Spear
                => step == 0 ? (0.18f, 0.46f) : (0.12f, 0.34f),
            Zalteno.Core.Items.MeleeStyle.Heavy
                => step == 0 ? (0.34f, 0.66f) : (chopStart, chopEnd),
            Zalteno.Core.Items.MeleeStyle.Knife
            or Zalteno.Core.Items.MeleeStyle.Cleaver
                => step == 0 ? (slashStart, slashEnd) : (0.12f, 0.34f),
            Zalteno.Core.Items.MeleeStyle.Club
            or Zalteno.Core.Items.MeleeStyle.Axe
                => step == 0 ? (0.18f, 0.46f) : (chopStart, chopEnd),
            _ => step == 0 ? (slashStart, slashEnd) : (chopStart, chopEnd),
        };
        // Same floor as SwingDurationFor. Example: Knife, step 0, speed 0.5 → (0.1 / 0.5, 0.32 /
        // 0.5) = (0.2, 0.64).
        float scale = Mathf.Max(0.45f, spec.Speed);
        return (start / scale, end / scale);
    }

    /// <summary>True while the player is standing on a vehicle.</summary>
    public bool IsStandingOnVehicle { get; private set; }

    public int AttackIndex => _attackIndex;

    /// <summary>The water volume containing this body, or null on dry land.</summary>
    public WaterVolume? InWater => _water;
    #endregion

    #region Movement — fly/swim stance

    /// <summary>Whether FLY may be ENTERED on this instance. Single-player: the
    /// fly-allowed gate. In a joined session: only the local operator.</summary>
    public static bool FlyPermitted(bool flyAllowed, bool joined, bool localOperator)
        => joined ? localOperator : flyAllowed;

    private static bool FlyPermittedHere
    {
        get
        {
            var session = GameSession.Current;
            // "Joined" means a session exists and this side is not its authority. With no session,
            // only FlyAllowed applies.
            return FlyPermitted(FlyAllowed, session is { IsAuthority: false },
                session?.IsLocalOperator == true);
        }
    }

    /// <summary>The mode a double jump selects from: FLY turns it off (back to the
    /// ground or the air, depending on whether the body is grounded); anywhere else,
    /// when <paramref name="flyAllowed"/>, flies.</summary>
    public static MovementMedium AfterDoubleJump(
        MovementMedium current, bool grounded, bool flyAllowed)
    {
        // Leaving FLY lands in Ground or Air by grounding. Without permission, any other medium
        // stays as it is.
        if (current == MovementMedium.Fly)
            return grounded ? MovementMedium.Ground : MovementMedium.Air;
        return flyAllowed ? MovementMedium.Fly : current;
    }

    #endregion

    #region Pick-up

    /// <summary>True while the pick-up slowdown is active (player is picking up an item).</summary>
    public bool IsPickingUp => _pickupSlowdownTimer > 0f;

    /// <summary>0 = just started, 1 = just finished.</summary>
    public float PickupSlowdownProgress
        => PickupSlowdownDuration > 0f && _pickupSlowdownTimer > 0f
            ? 1f - (_pickupSlowdownTimer / PickupSlowdownDuration) : 0f;

    /// <summary>World-space position of the build ghost.</summary>
    public Godot.Vector3 BuildGhostPosition { get; private set; }

    #endregion

    #region Weapon Socket

    public Godot.Skeleton3D? Skeleton => _skeleton;
    /// <summary>The held tool's visual instance (null unarmed/bare-handed) — test seam.</summary>
    public Godot.Node3D? HeldWeaponInstance => _heldWeaponInstance;

    /// <summary>TEST SEAM: use the given node as the weapon socket.</summary>
    public void SetWeaponSocketForTesting(Godot.Node3D socket) => _socketOffset = socket;

    #endregion

    #region CANT TOUCH THIS

    /// <summary>Whether the player is currently holding a light source.</summary>
    public bool HoldingLight { get; private set; }

    #endregion

    #region Life and death

    public static event Action<PlayerController>? AnyPlayerDied;

    public bool IsDead { get; private set; }

    public override void _Ready()
    {
        _model = GetNodeOrNull<Node3D>(ModelPath);
        if (_model != null)
            Appearance.ApplyTo(_model);

        // Falls back to 9.8 when the project setting is absent.
        _gravity = (float)ProjectSettings.GetSetting("physics/3d/default_gravity", 9.8f);
        // ORed in, so collision bits already set on the node are kept.
        CollisionMask |= 10554304u;
        SafeMargin = 0.02f;
        // _modelYaw holds yaw without ModelYawOffsetDegrees. The offset is added back only when
        // the model's rotation is written.
        _modelYaw = (_model?.Rotation.Y ?? 0f) - Mathf.DegToRad(ModelYawOffsetDegrees);
        if (_model != null)
            _drawnModel = DrawnModel.Attach(this, _model);
        _wasGrounded = true;

        EnsureCombatActions();
        EnsureSitAction();
        _footstepDetector.OnTouchdown = OnFootTouchdown;
        SetupWeaponSocket();
        ConnectVitals();
        // Hooked after ConnectVitals. A Vitals node that is already present is subscribed there;
        // one added later is subscribed here.
        ChildEnteredTree += OnChildEnteredTree;

        // Purely visual children are skipped in headless runs.
        if (!LaunchOptions.Headless)
        {
            AddChild(new BreathVapour { Name = "BreathVapour" });
            AddChild(new BurnVisual { Name = "BurnVisual" });
            AddChild(new WetLook { Name = "WetLook" });
            AddChild(new NearLensFade { Name = "NearLensFade" });
        }
    }

    private void OnChildEnteredTree(Node child)
    {
        if (child is PlayerVitals vitals)
            vitals.HealthDepleted += OnHealthDepleted;
    }

    private void ConnectVitals()
    {
        var vitals = GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
        if (vitals != null)
            vitals.HealthDepleted += OnHealthDepleted;
    }

    private void OnHealthDepleted()
    {
        // Death runs once per life; Revive clears IsDead.
        if (IsDead) return;
        IsDead = true;

        CloseParachute(false, false);
        _hasEjectChute = false;
        _tripTimer = 0f;
        _getUpTimer = 0f;
        _pickupSlowdownTimer = 0f;
        CancelAttack("died");
        InputEnabled = false;
        // GoLimp reads Velocity to give the ragdoll its momentum, so the zeroing must come after
        // it.
        GoLimp();
        Velocity = Vector3.Zero;

        EmitSignal(SignalName.PlayerDied);
        AnyPlayerDied?.Invoke(this);

        // "The Fog" is reported when there is no Vitals node.
        string cause = Vitals?.CauseOfDeath.GetDescription() ?? "The Fog";
        GD.Print($"[player] {Name} died ({cause}).");
    }

    public Ragdoll? Ragdoll => _ragdoll;

    /// <summary>Drops the body into a ragdoll; deferred while there is no world
    /// collision under the player yet.</summary>
    private void GoLimp()
    {
        SetFirstPersonVisuals(false);
        SetupWeaponSocket();
        // Returns if a ragdoll already exists, so a repeated call never spawns a second one.
        if (_skeleton == null || _ragdoll != null) return;

        var world = WorldRuntime.Current;
        // The ragdoll is held back while the world reports no collision here. With no world
        // runtime it spawns at once.
        if (world != null && !world.HasCollisionAt(GlobalPosition))
        {
            _limpPending = true;
            return;
        }
        _limpPending = false;

        var vitals = GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
        if (FindChild("AnimationTree", true, false) is AnimationTree animationTree)
            animationTree.Active = false;

        // The layer is saved before being cleared so StandUp can restore it exactly.
        _aliveCollisionLayer = CollisionLayer;
        CollisionLayer = 0u;
        _ragdoll = Ragdoll.Spawn(_skeleton, 75f, Velocity,
            vitals?.LastHitPoint ?? GlobalPosition,
            vitals?.LastHitVelocity ?? Vector3.Zero,
            false);
    }

    private void StandUp()
    {
        // Cleared even when no ragdoll exists, so a pending collapse is dropped too.
        _limpPending = false;
        if (_ragdoll == null) return;

        _ragdoll.Dismiss();
        _ragdoll = null;
        CollisionLayer = _aliveCollisionLayer;
        if (FindChild("AnimationTree", true, false) is AnimationTree animationTree)
            animationTree.Active = true;
    }

    public void HaltMotion()
    {
        Velocity = Vector3.Zero;
        if (_parachuting)
            CloseParachute(false, false);
        ResetPhysicsInterpolation();
    }

    public void Revive(Vector3 spawnPosition)
    {
        StandUp();
        IsDead = false;
        InputEnabled = true;
        GlobalPosition = spawnPosition;
        // Position is set first and interpolation reset after, so the body does not visibly slide
        // from where it died.
        ResetPhysicsInterpolation();
        Velocity = Vector3.Zero;
        _modelYaw = 0f;

        var vitals = GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
        if (vitals != null)
            vitals.Revive(1f, 1f, MatchCooldownSec);

        EmitSignal(SignalName.PlayerRevived);
        GD.Print($"[player] {Name} revived at {spawnPosition}.");
    }

    public override void _ExitTree()
    {
        _buildGhost?.QueueFree();
        _buildGhost = null;
        _snapAnchorDot?.QueueFree();
        _snapAnchorDot = null;
        _buildGrid?.QueueFree();
        _buildGrid = null;
        _miningSplat?.QueueFree();
        _miningSplat = null;
    }

    #endregion

    #region Facing and ticks

    /// <summary>Points the model and the view direction along the camera.</summary>
    public void SyncFirstPersonFacing(float cameraYaw, float cameraPitch)
    {
        if (IsSeated || IsSleeping || IsSittingDown || IsParachuting) return;

        _modelYaw = cameraYaw;
        AimPitch = cameraPitch;
        // cos(pitch) scales the flat part so the direction stays unit length. Yaw 0, pitch 0 → (0,
        // 0, -1).
        float flat = Mathf.Cos(cameraPitch);
        ViewDirection = new Vector3(
            -Mathf.Sin(cameraYaw) * flat,
            Mathf.Sin(cameraPitch),
            -Mathf.Cos(cameraYaw) * flat);

        if (_model != null)
        {
            Vector3 rotation = _model.Rotation;
            rotation.Y = _modelYaw + Mathf.DegToRad(ModelYawOffsetDegrees);
            _model.Rotation = rotation;
        }
    }

    public override void _Process(double delta)
    {
        // The camera drives the view only on the simulated, living instance, and not while a
        // StationGun with a Demand is mounted.
        if (Simulated && !IsDead && MountedGun is not StationGun { Demand: not null })
        {
            Basis cameraBasis = GetCameraBasis();
            ViewDirection = -cameraBasis.Z;
            if ((_isFirstPersonVisuals || (IsAiming && HoldingFirearm))
                && _model != null && !IsSeated && !IsSleeping && !IsSittingDown && !IsParachuting)
            {
                float yaw = Mathf.Atan2(cameraBasis.Z.X, cameraBasis.Z.Z);
                // The clamp keeps rounding error from pushing the argument past ±1, where Asin
                // returns NaN.
                float pitch = Mathf.Asin(Mathf.Clamp(-cameraBasis.Z.Y, -1f, 1f));
                SyncFirstPersonFacing(yaw, pitch);
            }
        }

        UpdateSwimTilt((float)delta);
        UpdateMiningSplat();
    }

    public override void _PhysicsProcess(double delta)
    {
        long started = LifeProfile.Begin();
        PhysicsTick(delta);
        LifeProfile.End(IsBot ? "BotBody" : "PlayerBody", started);
    }

    #endregion

}
