/*
 * Handles the crossbow's reload hand path and string parts, the read-only state that animation and
 * other systems read, melee swing timing tables, fly permission rules, and the death, ragdoll and
 * revival cycle, and holds most of the controller's private fields. _Ready caches the model,
 * applies the appearance, attaches the drawn model, and wires PlayerVitals.HealthDepleted to
 * OnHealthDepleted. On death, GoLimp swaps the animated body for a ragdoll, and Revive reverses
 * this through StandUp. Each frame, _Process derives the view direction from the camera and turns
 * the model toward it in first person or while aiming a firearm. _PhysicsProcess wraps PhysicsTick
 * in a profiling sample.
 */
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
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Fx;
using Zalteno.Core.Combat;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Water;

namespace Zalteno.Core.Actor.Player;

public partial class PlayerController : CharacterBody3D
{
    #region Crossbow

    /// <summary>Where the support hand sits (crossbow-local) at reload progress <paramref name="p"/> (0..1).</summary>
    internal Vector3 CrossbowReloadHandLocal(float p)
    {
        // Works in the crossbow-local frame, using marker positions cached by BuildCrossbowParts.
        // Until that has run, those fields hold their zero defaults, so every key point collapses
        // toward the offsets alone.
        Vector3 side = Vector3.Left;
        Vector3 forward = Vector3.Forward;
        Vector3 down = Vector3.Down;
        Vector3 support = _crossbowSupport;
        // The rest and nut positions get the same shift, 0.032 toward Left and 0.025 toward
        // Forward, so the segment from rest to nut runs parallel to the string line.
        Vector3 atRest = _crossbowRest + side * 0.032f + forward * 0.025f;
        Vector3 atNut = _crossbowNut + side * 0.032f + forward * 0.025f;
        Vector3 reach = _crossbowNut - side * 0.14f + down * 0.14f + forward * 0.15f;
        Vector3 grip = side * 0.035f + down * 0.2f + forward * 0.02f;
        // Both bolt key points add the same grip offset to the bolt path at its two ends. Only the
        // start is pushed a further 0.03 sideways.
        Vector3 boltStart = CrossbowBoltAt(0f) + grip + side * 0.03f;
        Vector3 boltEnd = CrossbowBoltAt(1f) + grip;
        // Clamping holds out-of-range progress at the ends. For example, p = 1.3 gives t = 1,
        // which falls to the last branch with SmoothStep(0.86, 1, 1) = 1 and returns the support
        // position.
        float t = Mathf.Clamp(p, 0f, 1f);

        // There are six phases in order: support to rest (0 to 0.12), rest to nut (0.12 to 0.56),
        // nut to reach (0.56 to 0.66), reach to bolt start (0.66 to 0.7), riding the bolt (0.7 to
        // 0.86), and back to support (0.86 to 1). For t = 0.34, SmoothStep(0.12, 0.56, 0.34) is
        // 0.5, so the hand sits halfway between rest and nut.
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
            // The hand follows the bolt at the seat fraction CrossbowReloadAt gives for t. Over
            // 0.7 to 0.72 it blends from boltStart onto the bolt: at t = 0.7 the weight is 1,
            // which matches where the previous phase ended. At t = 0.71 the weight is 0.5, and
            // from 0.72 on it is 0.
            Vector3 onBolt = CrossbowBoltAt(CrossbowReloadAt(t).BoltSeatT) + grip;
            return onBolt.Lerp(boltStart, t < 0.72f ? 1f - Mathf.InverseLerp(0.7f, 0.72f, t) : 0f);
        }
        // The last phase starts from the bolt's end position and eases back to the support wrist,
        // reaching it exactly at t = 1.
        return boltEnd.Lerp(support, Mathf.SmoothStep(0.86f, 1f, t));
    }

    /// <summary>Finds the crossbow's string markers and adds the animated strands and
    /// the loaded bolt. False (and no string) when the model lacks a marker.</summary>
    private bool BuildCrossbowParts(Node3D xbow)
    {
        // The owner and base transform are recorded before any marker lookup, so both stay set
        // even when the build fails.
        _crossbowFor = xbow;
        _crossbowBaseTransform = xbow.Transform;
        _crossbowStaticString = xbow.FindChild("String", true, false) as MeshInstance3D;
        // The static String mesh and all five markers are required. If any is missing, the static
        // string reference is cleared and the method returns false before adding any strand or
        // bolt.
        if (_crossbowStaticString == null
            || xbow.FindChild("StringLeft", true, false) is not Node3D left
            || xbow.FindChild("StringRight", true, false) is not Node3D right
            || xbow.FindChild("StringNut", true, false) is not Node3D nut
            || xbow.FindChild("StringRest", true, false) is not Node3D rest
            || xbow.FindChild("BoltSeat", true, false) is not Node3D boltSeat)
        {
            _crossbowStaticString = null;
            return false;
        }

        // Each marker's origin is read relative to xbow, which is the same frame
        // CrossbowReloadHandLocal returns positions in.
        _crossbowLeft = left.TransformOf(xbow).Origin;
        _crossbowRight = right.TransformOf(xbow).Origin;
        _crossbowNut = nut.TransformOf(xbow).Origin;
        _crossbowRest = rest.TransformOf(xbow).Origin;
        _crossbowBoltSeat = boltSeat.TransformOf(xbow).Origin;
        // The SupportWrist marker is optional. Without it, a fixed crossbow-local offset stands in
        // as the support hand position.
        _crossbowSupport = xbow.FindChild("SupportWrist", true, false) is Node3D wrist
            ? wrist.TransformOf(xbow).Origin
            : new Vector3(0.056f, 0.125f, 0f);

        // The material comes from the mesh's first surface, or else from the instance's active
        // material. If neither exists, the strands keep the cylinder's default material.
        Material? stringMaterial = _crossbowStaticString.Mesh?.SurfaceGetMaterial(0)
                                   ?? _crossbowStaticString.GetActiveMaterial(0);
        // Both strands share this one mesh resource, so any change to it shows on both.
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

        // Both strands start hidden.
        _crossbowStrandLeft = new MeshInstance3D { Name = "StrandLeft", Mesh = strand, Visible = false };
        _crossbowStrandRight = new MeshInstance3D { Name = "StrandRight", Mesh = strand, Visible = false };
        xbow.AddChild(_crossbowStrandLeft);
        xbow.AddChild(_crossbowStrandRight);

        // The bolt model path is looked up only when the item is registered. With no path, or a
        // scene that fails to load, _crossbowBolt stays null and the build still returns true,
        // leaving a working string without a loaded bolt.
        string boltPath = ItemDatabase.Has("crossbow_bolt") ? ItemDatabase.Get("crossbow_bolt").ModelPath : string.Empty;
        PackedScene? boltScene = boltPath.Length > 0 ? ResourceLoader.Load<PackedScene>(boltPath) : null;
        _crossbowBolt = boltScene?.Instantiate<Node3D>();
        if (_crossbowBolt != null)
        {
            _crossbowBolt.Name = "LoadedBolt";
            ItemSkin.Apply(_crossbowBolt);
            _crossbowBolt.Visible = false;
            // The loaded bolt is placed at the bolt seat with no rotation relative to the
            // crossbow.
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
            // The Inventory child is looked up lazily and cached. While it is missing, the lookup
            // repeats on each read and Overloaded reports false.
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
        // With no appearance set, each read builds a fresh default for the current Body without
        // storing it, so changing Body changes the default. The setter applies the new look right
        // away only if the model is already cached; _Ready applies it otherwise.
        get => _appearance ?? Appearance.Default(Body);
        set
        {
            _appearance = value;
            if (_model != null)
                value.ApplyTo(_model);
        }
    }

    /// <summary>
    /// Bots are recognised purely by a negative peer id.
    /// </summary>
    public bool IsBot => PeerId < 0L;

    /// <summary>
    /// Bots use the BotGrounded flag instead of the physics floor test.
    /// </summary>
    public bool IsGrounded => IsBot ? BotGrounded : IsOnFloor();

    /// <summary>
    /// A node outside the tree, or in a session with no multiplayer peer, counts as authority, so
    /// offline play and not-yet-added nodes behave as the owner.
    /// </summary>
    public bool IsAuthority => !IsInsideTree() || !Multiplayer.HasMultiplayerPeer() || IsMultiplayerAuthority();

    public Vector2 LocomotionBlend { get; private set; }
    public float PlanarSpeed { get; private set; }
    public float ModelYaw => _modelYaw;

    /// <summary>Turns the drawn model toward the view yaw when the difference is small
    /// (up to 30°), in first person or while aiming a firearm.</summary>
    internal void FaceDrawnToView(float viewYaw)
    {
        // Does nothing unless the model is top-level and valid, the player is neither seated nor
        // parachuting, and the view is first person or a firearm is being aimed.
        if (_model == null || _drawnModel == null || !IsInstanceValid(_model) || !_model.TopLevel
            || IsSeated || IsParachuting
            || (!_isFirstPersonVisuals && !(IsAiming && HoldingFirearm)))
            return;

        Basis basis = _model.GlobalTransform.Basis;
        // The drawn yaw comes from the model's Z axis minus the yaw offset, the same convention
        // _modelYaw uses.
        float drawnYaw = Mathf.Atan2(basis.Z.X, basis.Z.Z) - Mathf.DegToRad(ModelYawOffsetDegrees);
        // Wrapping picks the short way round. A view of 170° against a drawn 170° in the other
        // direction gives 340°, which wraps to -20°.
        float turn = Mathf.Wrap(viewYaw - drawnYaw, -Mathf.Pi, Mathf.Pi);
        // Near-zero differences and differences over 30° are both left untouched here.
        if (Mathf.Abs(turn) < 1e-6f || Mathf.Abs(turn) > Mathf.DegToRad(30f))
            return;
        // Rotates the drawn model about the model's world position, around the world up axis.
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

    /// <summary>
    /// Cached on first successful lookup; the lookup repeats while no Vitals child exists.
    /// </summary>
    public PlayerVitals Vitals => _vitals ??= GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));

    public bool JumpedThisFrame { get; private set; }
    public int Jumps { get; private set; }
    public bool IsTakingOff => _takeoffTimer > 0f;

    #endregion

    #region Damage

    public bool IsAttacking => _attackTimer > 0f;

    /// <summary>
    /// Only a simulated instance reads its own hold phase and charge. Others report the replicated
    /// remote values.
    /// </summary>
    public bool IsCharging => Simulated ? _hold is HoldPhase.Charging : _remoteCharging;
    public float ChargeLevel => Simulated ? _charge : _remoteCharge;

    /// <summary>
    /// Eases out from 0.4 at no charge to HeavyWindup at full charge. At level 0.5 the factor is 1
    /// - 0.25 = 0.75, giving 0.4 + 0.54 × 0.75 = 0.805.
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
        // Non-authoritative instances always get the neutral factor 1, so skill effects are
        // computed only where this body is authoritative.
        if (!IsAuthority) return 1f;
        return SkillBook.Factor(skillId, effect);
    }

    /// <summary>Like OwnSkillFactor, for the skill that's currently relevant to the held item.</summary>
    public float HeldSkillFactor(string effect)
    {
        // An item with no associated skill yields 1, the same as a non-authoritative call.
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
        // Each style has a first-swing duration and a later-swing duration. Heavy, Club and Axe
        // share chopDuration for later swings, and Knife and Cleaver share slashDuration for the
        // first swing.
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
        // Speed is floored at 0.45, so a slow or zero speed cannot stretch or divide by zero. For
        // example, Axe step 0 at speed 0.85 takes 0.68 / 0.85 = 0.8 s, and at speed 0.2 it takes
        // 0.68 / 0.45 ≈ 1.51 s.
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
        // The styles pair up the same way as in SwingDurationFor, with Spear and later Knife or
        // Cleaver swings sharing a window. Any unlisted style uses the default slash window for
        // the first swing and the chop window after that.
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
        // Both ends use the same 0.45 floor as the duration. A default first swing at speed 2 is
        // armed over (0.05, 0.16).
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

    /// <summary>
    /// A current session that is not the authority counts as joined. With no session, the
    /// single-player FlyAllowed gate decides.
    /// </summary>
    private static bool FlyPermittedHere
    {
        get
        {
            var session = GameSession.Current;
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
        // Leaving fly depends only on grounding. Otherwise any medium, water included, switches to
        // Fly when allowed and is kept as is when not. For example, Swim with flyAllowed true
        // gives Fly.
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

    /// <summary>
    /// Raised for every player after the instance's own PlayerDied signal.
    /// </summary>
    public static event Action<PlayerController>? AnyPlayerDied;

    public bool IsDead { get; private set; }

    public override void _Ready()
    {
        // The appearance is applied here because the setter can run before the model is cached.
        _model = GetNodeOrNull<Node3D>(ModelPath);
        if (_model != null)
            Appearance.ApplyTo(_model);

        // Gravity is read once from project settings, with 9.8 as the fallback when the setting is
        // absent.
        _gravity = (float)ProjectSettings.GetSetting("physics/3d/default_gravity", 9.8f);
        // Adds a fixed set of mask bits on top of whatever the scene set, without clearing any
        // existing bits.
        CollisionMask |= 10554304u;
        SafeMargin = 0.02f;
        // _modelYaw is stored without the yaw offset. SyncFirstPersonFacing adds the offset back
        // when it writes the model's rotation.
        _modelYaw = (_model?.Rotation.Y ?? 0f) - Mathf.DegToRad(ModelYawOffsetDegrees);
        if (_model != null)
            _drawnModel = DrawnModel.Attach(this, _model);
        // The body starts as grounded, so the first physics tick does not treat spawning as a
        // landing.
        _wasGrounded = true;

        EnsureCombatActions();
        EnsureSitAction();
        _footstepDetector.OnTouchdown = OnFootTouchdown;
        SetupWeaponSocket();
        // Connects a Vitals child that already exists. The ChildEnteredTree hook covers any
        // PlayerVitals added later, and the IsDead guard makes a repeated notification harmless.
        ConnectVitals();
        ChildEnteredTree += OnChildEnteredTree;

        // These effect nodes are purely visual, so they are skipped in headless runs.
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
        // Repeated notifications after death do nothing until Revive clears IsDead.
        if (IsDead) return;
        IsDead = true;

        // Parachute, timers, attack and input are all cleared before the body goes limp.
        CloseParachute(false, false);
        _hasEjectChute = false;
        _tripTimer = 0f;
        _getUpTimer = 0f;
        _pickupSlowdownTimer = 0f;
        CancelAttack("died");
        InputEnabled = false;
        // GoLimp hands the current Velocity to the ragdoll, so zeroing must come after it or the
        // body would drop dead still.
        GoLimp();
        Velocity = Vector3.Zero;

        // The instance signal fires before the static event.
        EmitSignal(SignalName.PlayerDied);
        AnyPlayerDied?.Invoke(this);

        // "The Fog" is the cause used when Vitals is unavailable.
        string cause = Vitals?.CauseOfDeath.GetDescription() ?? "The Fog";
        GD.Print($"[player] {Name} died ({cause}).");
    }

    public Ragdoll? Ragdoll => _ragdoll;

    /// <summary>Drops the body into a ragdoll; deferred while there is no world
    /// collision under the player yet.</summary>
    private void GoLimp()
    {
        // First-person visuals are turned off and the weapon socket is set up before checking for
        // a skeleton.
        SetFirstPersonVisuals(false);
        SetupWeaponSocket();
        // The ragdoll guard also keeps _aliveCollisionLayer from being overwritten with 0 by a
        // second call.
        if (_skeleton == null || _ragdoll != null) return;

        var world = WorldRuntime.Current;
        // Deferral happens only when a world runtime exists and reports no collision here. It just
        // sets _limpPending and leaves the body animated.
        if (world != null && !world.HasCollisionAt(GlobalPosition))
        {
            _limpPending = true;
            return;
        }
        _limpPending = false;

        var vitals = GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
        if (FindChild("AnimationTree", true, false) is AnimationTree animationTree)
            animationTree.Active = false;

        // The living layer is saved and the capsule removed from every layer while the ragdoll
        // stands in. StandUp restores it.
        _aliveCollisionLayer = CollisionLayer;
        CollisionLayer = 0u;
        // The ragdoll spawns with the body's mass, current velocity, and the last hit point and
        // velocity, falling back to the body's own position and no hit velocity.
        _ragdoll = Ragdoll.Spawn(_skeleton, BodyMass, Velocity,
            vitals?.LastHitPoint ?? GlobalPosition,
            vitals?.LastHitVelocity ?? Vector3.Zero,
            false);
    }

    private void StandUp()
    {
        // The pending flag is cleared even when no ragdoll exists, cancelling a deferred GoLimp.
        _limpPending = false;
        if (_ragdoll == null) return;

        _ragdoll.Dismiss();
        _ragdoll = null;
        // Restores the layer saved in GoLimp.
        CollisionLayer = _aliveCollisionLayer;
        if (FindChild("AnimationTree", true, false) is AnimationTree animationTree)
            animationTree.Active = true;
    }

    public void HaltMotion()
    {
        Velocity = Vector3.Zero;
        if (_parachuting)
            CloseParachute(false, false);
        // Resets interpolation so the halt is not drawn as a slide from the previous frame's
        // position.
        ResetPhysicsInterpolation();
    }

    public void Revive(Vector3 spawnPosition)
    {
        // Standing up first restores collision and re-enables the animation tree before the
        // teleport.
        StandUp();
        IsDead = false;
        InputEnabled = true;
        GlobalPosition = spawnPosition;
        // Resets interpolation after moving, so the jump to the spawn point is not smoothed across
        // frames.
        ResetPhysicsInterpolation();
        Velocity = Vector3.Zero;
        _modelYaw = 0f;

        var vitals = GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));
        if (vitals != null)
            vitals.Revive(1f, 1f, 0.65f);

        EmitSignal(SignalName.PlayerRevived);
        GD.Print($"[player] {Name} revived at {spawnPosition}.");
    }

    public override void _ExitTree()
    {
        // Each build or mining helper is freed and its field nulled, so later null checks see it
        // as gone.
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
        // While seated, sleeping, sitting down or parachuting, the view direction and facing are
        // left unchanged.
        if (IsSeated || IsSleeping || IsSittingDown || IsParachuting) return;

        _modelYaw = cameraYaw;
        AimPitch = cameraPitch;
        // Yaw 0 and pitch 0 give (0, 0, -1), the forward direction. Pitch 90° gives (0, 1, 0).
        float flat = Mathf.Cos(cameraPitch);
        ViewDirection = new Vector3(
            -Mathf.Sin(cameraYaw) * flat,
            Mathf.Sin(cameraPitch),
            -Mathf.Cos(cameraYaw) * flat);

        if (_model != null)
        {
            Vector3 rotation = _model.Rotation;
            // Adds the yaw offset back, since _modelYaw is kept without it.
            rotation.Y = _modelYaw + Mathf.DegToRad(ModelYawOffsetDegrees);
            _model.Rotation = rotation;
        }
    }

    public override void _Process(double delta)
    {
        // Only a simulated, living player derives facing here, and not while manning a station gun
        // that has a Demand.
        if (Simulated && !IsDead && MountedGun is not StationGun { Demand: not null })
        {
            Basis cameraBasis = GetCameraBasis();
            ViewDirection = -cameraBasis.Z;
            if ((_isFirstPersonVisuals || (IsAiming && HoldingFirearm))
                && _model != null && !IsSeated && !IsSleeping && !IsSittingDown && !IsParachuting)
            {
                // A camera looking along -Z has Z = (0, 0, 1), giving yaw 0, which
                // SyncFirstPersonFacing maps back to a view of (0, 0, -1). The clamp keeps Asin in
                // range despite rounding.
                float yaw = Mathf.Atan2(cameraBasis.Z.X, cameraBasis.Z.Z);
                float pitch = Mathf.Asin(Mathf.Clamp(-cameraBasis.Z.Y, -1f, 1f));
                SyncFirstPersonFacing(yaw, pitch);
            }
        }

        // The swim tilt and mining splat update every frame, even for dead or non-simulated
        // players.
        UpdateSwimTilt((float)delta);
        UpdateMiningSplat();
    }

    public override void _PhysicsProcess(double delta)
    {
        // Each physics tick is timed under the "BotBody" or "PlayerBody" label.
        long started = LifeProfile.Begin();
        PhysicsTick(delta);
        LifeProfile.End(IsBot ? "BotBody" : "PlayerBody", started);
    }

    #endregion


    /// <summary>
    /// Null means the body type's default appearance is used.
    /// </summary>
    private Body.Appearance? _appearance;

    private PlayerVitals? _vitals;

    private PlayerInventory? _inventory;

    public const float HeadHeight = 1.65f;

    private Godot.Node3D? _model;
    /// <summary>
    /// Set in _Ready from project settings.
    /// </summary>
    private float _gravity;

    // ---- movement tuning -----------------------------------------------

    private float _modelYaw;

    // Timers.
    private float _coyoteTimer;
    private float _jumpBufferTimer;
    /// <summary>
    /// Seconds allowed between two jump presses for them to count as a double tap.
    /// </summary>
    private const float DoubleTapThreshold = 0.3f;
    private float _jumpDoubleTapTimer;
    private float _takeoffTimer;
    private bool _wasGrounded;
    private float _groundGrace;
    private WaterVolume? _water;
    private bool _wasInWater;
    private float _swimWakeCooldown;
    private float _swimRippleCooldown;
    private float _wadeDistance;
    private float _foliageCooldown;
    private float _strideDistance;

    private float _proxyFallSpeed;

    // ---- melee ---------------------------------------------------------

    public const float ChopClipLength = 0.958f;
    /// <summary>
    /// HeavyChargeFrom matches the 0.4 start of the ChargePoseTime lerp. The heavy phases run in
    /// order: windup 0.94, hit 1.008 to 1.258, end 1.458.
    /// </summary>
    public const float HeavyChargeFrom = 0.4f;
    public const float HeavyWindup = 0.94f;
    private const float HeavyHitStart = 1.008f;
    private const float HeavyHitEnd = 1.258f;
    private const float HeavyEnd = 1.458f;
    public const int HeavyStep = 2;

    /// <summary>
    /// The shove and heavy attacks use their own combo step indices, 3 and 2, separate from each
    /// other.
    /// </summary>
    public const int ShoveStep = 3;
    private const float ShoveDuration = 0.55f;
    private const float ShoveHitStart = 0.12f;
    private const float ShoveHitEnd = 0.3f;
    private const float ShoveStaminaCost = 10f;
    private const float ShoveDamage = 2f;
    private const float ShoveKnockback = 4f;
    public const float VehicleShoveImpulse = 1500f;

    /// <summary>
    /// Replicated charge state, read by IsCharging and ChargeLevel when this instance is not
    /// simulated.
    /// </summary>
    private bool _remoteCharging;
    private float _remoteCharge;

    private float _attackTimer;
    private float _attackDuration;
    private float _attackElapsed;
    private int _attackComboStep;
    private int _attackIndex;
    private bool _attackComboQueued;
    private bool _wornThisAttack;
    public const float ComboResetWindow = 0.5f;

    private float _comboTimer;

    private HoldPhase _hold = HoldPhase.None;
    private bool _attackHeldLastStep;
    private bool _shoveHeldLastStep;
    private float _holdTime;

    private float _charge;
    private Vector3 _pendingKnockback;
    private float _staggerTimer;

    private Godot.Node3D? _buildGhost;
    private Godot.StandardMaterial3D? _ghostMaterial;
    /// <summary>
    /// Passed to Ragdoll.Spawn as the body's mass.
    /// </summary>
    private const float BodyMass = 75f;
    private Godot.Decal? _miningSplat;

    private Godot.Skeleton3D? _skeleton;
    private Godot.BoneAttachment3D? _weaponAttachment;
    private Godot.Node3D? _socketOffset;
    private Godot.Node3D? _heldWeaponInstance;

    private Ragdoll? _ragdoll;
    private bool _limpPending;
    /// <summary>
    /// The collision layer saved by GoLimp and restored by StandUp.
    /// </summary>
    private uint _aliveCollisionLayer;

    // ---- stepping up ---------------------------------------------------

    /// <summary>Highest single step the body climbs. Above this, it is a wall or a fence.</summary>
    public const float MaxStepUp = 0.42f;

    /// <summary>
    /// Time after leaving the floor during which the body still counts as grounded.
    /// </summary>
    private const float GroundGrace = 0.12f;

    /// <summary>
    /// Ground grace granted after a step up or down.
    /// </summary>
    private const float StepGrace = 0.25f;

    /// <summary>
    /// Forward clearance checked on top of a step before climbing it.
    /// </summary>
    private const float StepProbe = 0.12f;
    private const float StepTouch = 0.05f;
    private const float StepReach = 0.06f;

    /// <summary>Smallest rise counted as a step, so slope noise does not smooth.</summary>
    private const float MinStep = 0.05f;

    // ---- the eye over a stair -------------------------------------------
    // Steps are taken whole, so the drawn height eases out the rise over a
    // few frames instead of snapping a whole riser.

    private const float StepSmoothTime = 0.06f;

    /// <summary>
    /// Offsets and timers for easing the drawn height over a step, paired with StepSmoothTime and
    /// the stair constants.
    /// </summary>
    private float _stepOffset;
    private float _stepOffsetPrev;
    private float _stairTimer;
    private float _stairBlend;

    /// <summary>One more step this soon after the last keeps everyone on stairs.</summary>
    private const float StairStepGap = 0.7f;

    /// <summary>How long after the last step everyone counts as being on stairs.</summary>
    private const float StairHold = 0.45f;

    /// <summary>Seconds for the stair blend to ease in or out.</summary>
    private const float StairEase = 0.3f;

    private ulong _footingMsec;

    private bool _isFirstPersonVisuals;

    // ---- head clearance ------------------------------------------------

    public const float HeadClearance = 0.17f;
    public const float HeadClearanceAimed = 0.11f;
    public const float HeadClearanceMargin = 0.06f;

    private const float MeleeAimReach = 8f;
    private const ulong MiningStrokeId = ulong.MaxValue;
    private ulong _lastToolNoticeAt;

    // ===============================================================
    //  Firearm
    // ===============================================================

    private const float DoorGunDamage = 55f;
    private const float DoorGunKnockback = 2f;
    public const uint BulletMask = 36289u;
    private const float HipReadySeconds = 0.9f;
    private const float FalloffStart = 35f;
    private const float BulletGravity = 9.81f;

    private FirearmSpec? _firearm;

    private float _fireCooldown;

    private float _hipReadyTimer;

    // ---- reload --------------------------------------------------------

    private float _reloadTimer;
    private float _reloadDuration;
    private bool _reloadRacks;
    private int _reloadCue;

    private Godot.Node3D? _gunMagazine;
    private Godot.Node3D? _handMagazine;
    private Godot.BoneAttachment3D? _leftHandAttachment;

    // -------------------------------------------------------------------
    //  Firing
    // -------------------------------------------------------------------

    private int _burstLeft;
    private ItemStack? _heldStack;

    private Flashlight? _flashlight;

    private const float SinkSlack = 0.5f;
    private double _lastRescueLog;

    private const float LeanTime = 0.2f;
    private const float LeanReach = 0.3f;
    private const float LeanMargin = 0.2f;

    /// <summary>
    /// 0.2617994 rad is 15°, so 24 turn steps make a full circle.
    /// </summary>
    public const float BuildTurnStep = 0.2617994f;
    private float _buildTurn;
    private const float BenchSwivelRate = 6f;
    private float _benchTurn;

    private float _unstickTimer;
    private Godot.Transform3D _liePose;
    private float _getUpGrace;
    private bool _getUpAsked;
    private const float GetUpGraceSeconds = 0.8f;

    private const float StoneShare = 0.5f;
    private const float MetalShare = 0.5f;

    private const float TripMinDuration = 1f;
    private const float TripMaxDuration = 2.2f;
    private const float GetUpDuration = 0.45f;
    private float _tripTimer;
    private float _getUpTimer;
    private float _tripCooldown;
    private bool _wasFirstPersonBeforeTrip;

    // ---- state the pieces share that no piece declared -----------------------

    private const float AfkSitSeconds = 60f;
    private const float EmbedDepth = 0.1f;
    private const float EmbedInterval = 0.25f;
    private const float GlideReach = 4f;
    private const float SlopeMinNormalY = 0.3f;
    public const float SwimSprintMultiplier = 1.15f;
    public const float SwimSprintStaminaDrain = 5f;
    public const float SwimMaxTilt = 60f;
    private const float TriggerTravel = 0.006f;
    private const float TripSlidingMaxDuration = 3f;
    /// <summary>
    /// These item ids come from FireField, so both places use the same ids.
    /// </summary>
    private const string FuelCanItemId = FireField.FuelCanItemId;
    private const string MatchesItemId = FireField.MatchItemId;
    private const string ParachuteItemId = "parachute";
    private const float MatchCooldownSec = 1.5f;
    private const float PourIntervalSec = 0.3f;
    private const float PourReachM = 2.5f;
    /// <summary>
    /// The mask covers collision layer 1 only.
    /// </summary>
    private const uint PourSurfaceMask = 1u;

    private DrawnModel _drawnModel;
    private CollisionShape3D _bodyShape;
    private float _pickupSlowdownTimer;
    private float _swimTilt;
    private bool _diving;
    private ulong _surfaceTick;
    private double _lastSurfaceY;
    private bool _proxyAirborne;
    private float _embedSince;
    private float _embedTimer;
    private Vector3? _enterFrom;
    private Vector3 _glideFrom;
    private float _sitGrace;
    private int _lastGroundSitPose;
    private float _pantPhase;

    // Looking and turning.
    private float _lookChaseTimer;
    private bool _lookTurnActive;
    private float _lookTurnSpeed;
    private float _lookViewRate;
    private bool _lookViewTracked;
    private float _lookViewYaw;
    private float _torsoLeadTarget;
    private bool _turnTracked;
    private float _turnTrackedYaw;

    // Head, tilt and hit boxes.
    private Skeleton3D _drawnHeadHooked;
    private Transform3D _drawnHead;
    private bool _drawnHeadValid;
    private bool _headHiddenForWall;
    private Node3D _tiltNode;
    private Transform3D _tiltRest;
    private bool _tiltApplied;
    private HitRig _hitRig;
    private bool _hitRigTried;

    // Attacks, aiming and firearms.
    private float _swingRest;
    private bool _wasAiming;
    private bool _steadyNeedsRelease;
    private bool _drawNeedsRelease;
    private bool _concentratingCrossbow;
    private float _fireCycle;
    private int _roundTicks;
    private Node3D _trigger;
    private Node3D _triggerOf;
    private Vector3 _triggerRest;

    // Building.
    private BuildGridOverlay _buildGrid;
    private bool _buildGridKeyWasDown;
    private MeshInstance3D _snapAnchorDot;

    // Parachute.
    private ParachutePhysics.State _chuteState;
    /// <summary>
    /// Local parachute state. The _remote fields below carry the replicated values for instances
    /// that do not simulate this body.
    /// </summary>
    private bool _parachuting;
    private bool _hasEjectChute;
    private ParachuteVisual _parachuteVisual;
    private float _chuteAgl;
    private bool _chuteCutHeldLast;
    private bool _chuteJumpHeldLast;
    private float _chuteRedeployCooldown;
    private float _sinceEject;
    private bool _remoteParachuting;
    private float _remoteChuteInflation;
    private float _remoteChuteBank;
    private float _remoteChuteBrake;

    // Tripping.
    private float _tripElapsed;
    private float _fumbleTimer;
    private float _slopeSlideTimer;
    private float _slopeTripCooldown;
    private Vector3 _standUpCarryVelocity;

    // Fuel, matches and treating others.
    private float _pourTilt;
    private float _pourCooldown;
    private CpuParticles3D _pourStream;
    private float _matchCooldown;
    private float _treatHeldFor;
    private long _treatPeer;
}
