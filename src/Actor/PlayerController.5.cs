/*
 * Holds the tuning values and runtime state of the player's CharacterBody3D. Designer tunables are
 * exported to the Godot inspector under named groups. Public state fields cover locomotion, water,
 * melee, building and firearms. The expression-bodied properties at the end keep no storage of
 * their own; they are computed from those fields on every read, so other parts of this partial
 * class only need to update the underlying timers and ids.
 */
using Godot;
using Zalteno.Core.Inventory;
using Zalteno.Core.Items;
using Zalteno.Core.Npc;
using Zalteno.Core.Event;
using Zalteno.Core.Locomotion.Derived;
using Zalteno.Core.Locomotion.Derived.Ocean;
using Zalteno.Core.Locomotion.Derived.River;
using Zalteno.Core.Weapons;
using Zalteno.Core.SceneTree;

namespace Zalteno.Core.Actor;

[GlobalClass]
public partial class PlayerController : CharacterBody3D
{
    /// <summary>
    /// Each ExportGroup heading applies to the exported members after it until the next heading.
    /// Fields without Export, such as JogSpeed or Simulated, stay out of the inspector even when
    /// they sit inside a group.
    /// </summary>
    [ExportGroup("Speeds (m/s)")]
    [Export] public float WalkSpeed = 1.5f;
    [Export] public float RunSpeed = 3.2f;
    public float JogSpeed = 4.4f;
    /// <summary>
    /// The Export attribute on a multi-variable declaration applies to every variable in it, so all
    /// four speeds are editable in the inspector.
    /// </summary>
    [Export] public float SprintSpeed = 6.0f, CrouchSpeed = 0.9f, MaxBackwardSpeed = 0.8f, MaxStrafeSpeed = 2.0f;
    [ExportGroup("Acceleration")]
    [Export] public float Acceleration = 10.0f, Deceleration = 12.0f;
    /// <summary>
    /// The inspector slider limits this to 0..1 in steps of 0.01. Code can still assign values
    /// outside that range.
    /// </summary>
    [Export(PropertyHint.Range, "0,1,0.01")] public float AirControl = 0.2f;
    [ExportGroup("Jump")]
    [Export] public float JumpHeight = 1.4f, CoyoteTime = 0.1f, JumpBufferTime = 0.1f, JumpAnticipation = 0.24f;
    [ExportGroup("Fly")]
    [Export] public float FlySpeed = 8.0f, FlySprintSpeed = 16.0f;
    [Export] public float FlyVerticalSpeed = 0f;
    [Export] public float FlyAcceleration = 32f;
    [Export] public float FlyDeceleration = 32f;
    [ExportGroup("Water")]
    /// <summary>Collision layer(s) that count as water.</summary>
    [Export(PropertyHint.Layers3DPhysics)] public uint WaterMask = 1u << 16;
    [Export] public float SwimDepth = 0.3f;
    [Export] public float SwimSpeed = 1.15f;
    [Export] public float SwimVerticalSpeed = 1.2f;
    [Export] public float FloatDepth = 1.6f;
    [Export] public float SwimExitMargin = 0.15f;
    [Export] public float SwimAcceleration = 10f;
    [Export] public float BuoyancyStiffness = 6f;
    [Export] public float WadeCurrentFactor = 0.4f;
    [Export] public float WadeCurrentDepth = 0.75f;
    /// <summary>
    /// The inspector limits this value to 0.1..1.
    /// </summary>
    [Export(PropertyHint.Range, "0.1,1,0.05")] public float WadeSpeedFactor = 0.55f;
    [ExportGroup("Orientation")]
    [Export] public Facing Facing = Facing.FaceMovement;
    [Export] public float TurnSpeed = 12.0f;
    [Export] public bool EightWaySnap = true;
    /// <summary>
    /// The inspector limits this to -180..180 degrees.
    /// </summary>
    [Export(PropertyHint.Range, "-180,180,1")] public float ModelYawOffsetDegrees = 0f;
    [ExportGroup("Body")]
    [Export] public BodyStyle Body = BodyStyle.Male;
    [ExportGroup("Nodes")]
    [Export] public NodePath ModelPath = null;
    public bool Simulated = false;
    public bool InputEnabled = true;
    public Vector2 LocomotionBlend = Vector2.Zero;
    public float PlanarSpeed = 0f;
    public float ModelYaw = 0f;
    public WaterMedium Medium = WaterMedium.Air;
    public float SubmersionDepth = 0f;
    public float WaterDepth = 0f;
    public bool IsWading = false;
    public Vector3 WaterFlow = Vector3.Zero;
    public bool LandedThisFrame = false;
    public bool IsSprinting = false;
    public bool IsCrouching = false;
    public bool IsJogging = false;
    public bool IsWalking = false;
    public VitalsDefinition _vitals;
    public InventoryDefinition _inventory;
    public bool JumpedThisFrame = false;
    public bool IsTakingOff = false;
    public float TimeToLand = 0f;
    [ExportGroup("Combat")]
    [Export] public float MeleeReach = 1.5f, MeleeRadius = 1.2f;
    [Export] public float SlashDuration = 0.45f, SlashHitStart = 0.1f, SlashHitEnd = 0.3f;
    [Export] public float ChopDuration = 0.6f, ChopHitStart = 0.2f, ChopHitEnd = 0.45f;
    [Export] public float Strength = 1.0f;
    [Export] public float HoldThreshold = 0.30f;
    [Export] public float ChargeStaminaDrain = 20f;
    [Export] public float HeavyStaminaCost = 15f;
    [Export] public float ChargeBreakShove = 1.0f;
    [Export] public float ChargeMoveFactor = 0f;
    public bool IsAttacking = false;
    public bool IsCharging = false;
    public float ChargeLevel = 0f;
    /// <summary>
    /// This property and the ones below with private setters can only be written by code inside
    /// PlayerController, including its other partial parts.
    /// </summary>
    public float ChargePoseTime { get; private set; } = 0f;
    public float StaggerTimer = 0f;
    public int AttackComboStep = 0;
    public string? HeldItemId { get; private set; }
    public int AttackIndex { get; private set; } = 0;
    public ActorModel _model;
    public float _gravity = 0f;
    public float _modelYaw = 0f;
    public float _coyoteTimer = 0f;
    public float _jumpBufferTimer = 0f;
    public float _jumpDoubleTapTimer = 0f;
    public float _takeoffTimer = 0f;
    public bool _wasGrounded = false;
    public Node3D _water = null;
    public bool _wasInWater = false;
    public float _swimWakeCooldown = 0f;
    public float _swimRippleCooldown = 0f;
    public float _wadeDistance = 0f;
    public float _strideDistance = 0f;
    public float _proxyFallSpeed = 0f;
    public float _attackTimer = 0f;
    public float _attackDuration = 0.6f;
    public float _attackElapsed = 0f;
    public int _attackComboStep = 0;
    public int _attackIndex = 0;
    public bool _attackComboQueued = false;
    public float _heldWeaponDamage = 0f;
    public float _comboTimer = 0f;
    public int _lastAttackComboStep = 0;
    public int _hold;
    public bool _attackHeldLastStep = false;
    public float _holdTime;
    public float _charge;
    public Vector3 _pendingKnockback = Vector3.Zero;
    public float _staggerTimer = 0f;
    public Node3D _buildGhost = null;
    public string? _buildGhostItemId;
    public Skeleton3D _skeleton = null;
    public Skeleton3D Skeleton => _skeleton;
    public BoneAttachment3D _weaponAttachment = null;
    public Node3D _socketOffset = null;
    public Node3D _heldWeaponInstance = null;
    public string? _currentHeldItemId = null;
    public bool HoldingLight = false;
    /// <summary>
    /// The property pattern fails when _vitals is null, so a controller with no vitals assigned
    /// never reports as dead.
    /// </summary>
    public bool IsDead => _vitals is { IsAlive: false };
    public ActorRagdoll _ragdoll = null;
    public uint _aliveCollisionLayer = 1u;
    public ActorRagdoll Ragdoll => _ragdoll;
    public string? WornKey { get; private set; }
    public float SwingPower { get; private set; }
    public float _fireCooldown = 0f;
    public float _hipReadyTimer = 0f;
    public float _reloadTimer = 0f;
    public float _reloadDuration = 0f;
    public bool _reloadRacks = false;
    public int _reloadCue = 0;
    public MagazineComponent _gunMagazine = null;
    public MagazineComponent _handMagazine = null;
    public AttachmentPoint _leftHandAttachment = null;
    public RandomNumberGenerator _spreadRng = null;
    /// <summary>
    /// This is true only when an item id is held, PlayerSituation.Instance and its Catalog both
    /// exist, and the catalog types that id as a firearm. The null-conditional access returns false
    /// instead of throwing before a situation exists.
    /// </summary>
    public bool HoldingFirearm => _currentHeldItemId != null && PlayerSituation.Instance?.Catalog != null && PlayerSituation.Instance.Catalog.IsType(_currentHeldItemId, ItemTypes.Firearm);
    public bool IsAiming { get; private set; }
    /// <summary>
    /// Reload state lives entirely in _reloadTimer. Any positive value means a reload is in
    /// progress, and the same value is exposed as the seconds remaining.
    /// </summary>
    public bool IsReloading => _reloadTimer > 0f;
    public float ReloadSecondsRemaining => _reloadTimer;
    /// <summary>
    /// A duration of zero or less returns 0 and avoids dividing by zero. Example: with
    /// _reloadDuration 2 and _reloadTimer 0.5, the result is 1 - 0.25 = 0.75. The clamp keeps the
    /// result in 0..1 if the timer exceeds the duration.
    /// </summary>
    public float ReloadProgress => _reloadDuration <= 0f ? 0f : Mathf.Clamp(1f - (_reloadTimer / _reloadDuration), 0f, 1f);
    /// <summary>
    /// The gun counts as raised while the hip-ready timer is still positive, while aiming, or while
    /// charging. Any one of these is enough.
    /// </summary>
    public bool GunRaised => _hipReadyTimer > 0f || IsAiming || IsCharging;
    /// <summary>Signed degrees: + = look up, - = look down.</summary>
    public float AimPitch { get; private set; } = 0f;
    /// <summary>
    /// The default is Godot's Vector3.Back, which is (0, 0, 1).
    /// </summary>
    public Vector3 ViewDirection { get; private set; } = Vector3.Back;
    public uint ShotIndex { get; private set; } = 0;
    public uint ReloadIndex { get; private set; } = 0;
    public bool ReloadRacks => _reloadRacks;
    public MagazineComponent? Bag => _handMagazine;
}
