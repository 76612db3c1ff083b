/*
 * Declares the tuning values and runtime state of the player body, a CharacterBody3D. Exported
 * properties are grouped in the Godot inspector under speeds, acceleration, jump, fly, water,
 * orientation, nodes and combat. Alongside them sit unexported properties for simulation and input
 * switches, and private buffers for stepping, footsteps, struck targets, first-person shadows and
 * in-flight bullets. Two immutable record structs carry shot and impact data, and a nested mutable
 * class holds the state of one bullet.
 */
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.Biome;
using Zalteno.Core.Items;
using V = Zalteno.Core.Items.Values;
using Zalteno.Core.Util;
using Zalteno.Core.Sound;
using Zalteno.Core.Vehicle;
using Zalteno.Core.World;
using Zalteno.Core.Base;

namespace Zalteno.Core.Actor.Player;

/// <summary>
/// The player's Body. CharacterBody3D owns the rigid shape and velocity; this component decides what
/// that velocity should be.
/// </summary>
[GlobalClass]
public partial class PlayerController : CharacterBody3D
{
    // ---- Walking and running ------------------------------------------------

    // The terminal velocities in metres per second.

    [ExportGroup("Speeds (m/s)", "")]
    [Export] public float WalkSpeed { get; set; } = 1.4f;
    [Export] public float RunSpeed { get; set; } = 4.6f;
    [Export] public float StairJogSpeed { get; set; } = 2.6f;
    [Export] public float SprintSpeed { get; set; } = 7f;
    [Export] public float CrouchSpeed { get; set; } = 1.3f;
    [Export] public float MaxBackwardSpeed { get; set; } = 1.6f;

    [Export] public float MaxStrafeSpeed { get; set; } = 1.7f;

    /// <summary>
    /// An empty prefix puts every export that follows into this inspector group until the next
    /// ExportGroup, whatever the property names are.
    /// </summary>
    [ExportGroup("Acceleration", "")]
    [Export] public float Acceleration { get; set; } = 45f;

    [Export] public float Deceleration { get; set; } = 60f;

    /// <summary>
    /// The range hint limits only the inspector slider to 0 through 1 in steps of 0.01; values
    /// assigned from code are not clamped by it.
    /// </summary>
    [Export(PropertyHint.Range, "0,1,0.01")]
    public float AirControl { get; set; } = 0.35f;

    // ---- Jumping ------------------------------------------------------------

    [ExportGroup("Jump", "")]
    [Export] public float JumpHeight { get; set; } = 1.1f;

    [Export] public float CoyoteTime { get; set; } = 0.12f;

    [Export] public float JumpBufferTime { get; set; } = 0.12f;

    [Export] public float JumpAnticipation { get; set; } = 0.2f;

    // ---- Fly mode -----------------------------------------

    [ExportGroup("Fly", "")]
    [Export] public float FlySpeed { get; set; } = 15f;

    [Export] public float FlySprintSpeed { get; set; } = 60f;

    [Export] public float FlyVerticalSpeed { get; set; } = 10f;

    [Export] public float FlyAcceleration { get; set; } = 20f;

    [Export] public float FlyDeceleration { get; set; } = 80f;

    // ---- Water --------------------------------------------------------------

    [ExportGroup("Water", "")]
    [Export(PropertyHint.Layers3DPhysics)] public uint WaterMask { get; set; } = 1u << 4;

    [Export] public float SwimDepth { get; set; } = 1.25f; 

    [Export] public float SwimSpeed { get; set; } = 1.3f;

    [Export] public float SwimVerticalSpeed { get; set; } = 1.6f;

    [Export] public float FloatDepth { get; set; } = 1.3f;

    [Export] public float SwimExitMargin { get; set; } = 0.25f;

    [Export] public float SwimAcceleration { get; set; } = 9f;

    [Export] public float BuoyancyStiffness { get; set; } = 4f;

    [Export] public float WadeCurrentFactor { get; set; } = 0.55f;

    [Export] public float WadeCurrentDepth { get; set; } = 1.2f;

    /// <summary>
    /// As with AirControl, the 0.1 to 1 bound applies only in the editor, so code can still assign
    /// values outside it.
    /// </summary>
    [Export(PropertyHint.Range, "0.1,1,0.05")] public float WadeSpeedFactor { get; set; } = 0.55f;

    // ---- Orientation --------------------------------------------------------

    [ExportGroup("Orientation", "")]
    [Export] public FacingMode Facing { get; set; } = FacingMode.FaceMovement;

    [Export] public float TurnSpeed { get; set; } = 720f;

    [Export] public bool EightWaySnap { get; set; } = true;

    /// <summary>
    /// The default of 180 sits at the upper edge of the editor range of -180 to 180.
    /// </summary>
    [Export(PropertyHint.Range, "-180,180,1")]
    public float ModelYawOffsetDegrees { get; set; } = 180f;

    [ExportGroup("Nodes", "")]
    [Export] public NodePath ModelPath { get; set; } = "Model";

    /// <summary>
    /// This property and InputEnabled carry no Export attribute, so they are neither shown in the
    /// inspector nor saved with the scene; they start true on every new instance.
    /// </summary>
    public bool Simulated { get; set; } = true;

    public bool InputEnabled { get; set; } = true;

    /// <summary>
    /// Vector3.Forward is (0, 0, -1) in Godot. The private setter leaves this class as the only
    /// writer.
    /// </summary>
    public Vector3 ViewDirection { get; private set; } = Vector3.Forward;

    public float HeadDepth { get; private set; } = -100f;
    public float TimeToLand { get; private set; } = Mathf.Inf;

    [ExportGroup("Combat", "")]
    [Export] public float MeleeReach { get; set; } = 2.4f;

    [Export] public float MeleeRadius { get; set; } = 0.75f;

    [Export] public float SlashDuration { get; set; } = 0.46f;

    [Export] public float SlashHitStart { get; set; } = 0.1f;

    [Export] public float SlashHitEnd { get; set; } = 0.32f;

    [Export] public float ChopDuration { get; set; } = 0.92f;

    [Export] public float ChopHitStart { get; set; } = 0.28f;

    [Export] public float ChopHitEnd { get; set; } = 0.55f;

    [Export] public float Strength { get; set; } = 1f;

    [Export] public float HoldThreshold { get; set; } = 0.22f;

    [Export] public float ChargeStaminaDrain { get; set; } = 14f;

    [Export] public float HeavyStaminaCost { get; set; } = 10f;

    [Export] public float ChargeBreakShove { get; set; } = 5f;

    [Export] public float ChargeMoveFactor { get; set; } = 0.5f;

    /// <summary>
    /// This instance and _stepLanding are allocated once per controller, and the readonly fields
    /// keep the same objects for the controller's whole life.
    /// </summary>
    private readonly KinematicCollision3D _stepBlocked = new KinematicCollision3D();
    private readonly KinematicCollision3D _stepLanding = new KinematicCollision3D();
    private readonly FootstepDetector _footstepDetector = new FootstepDetector();

    private float _heldWeaponDamage = 5f;
    /// <summary>
    /// Being a set, adding an id that is already present leaves a single entry.
    /// </summary>
    private readonly HashSet<ulong> _struckTargetsThisAttack = new HashSet<ulong>();
    private int _lastAttackComboStep = -1;

    public string BuildPlanId { get; set; } = string.Empty;
    private string _buildGhostItemId = string.Empty;
    private string _currentHeldItemId = string.Empty;

    private float _sinceStep = float.MaxValue;
    public GroundSurface Footing { get; private set; } = GroundSurface.Of(SurfaceKind.Dirt);
    private Vector3 _footingProbe = new Vector3(float.MaxValue, 0f, 0f);

    /// <summary>
    /// Keyed by mesh reference, so each mesh maps to exactly one stored shadow setting, and a
    /// second insert for the same mesh needs the indexer or a prior removal.
    /// </summary>
    private readonly Dictionary<MeshInstance3D, GeometryInstance3D.ShadowCastingSetting> _firstPersonOriginalShadows =
        new Dictionary<MeshInstance3D, GeometryInstance3D.ShadowCastingSetting>();

    private readonly RandomNumberGenerator _spreadRng = new RandomNumberGenerator();
    private string _heldMods = string.Empty;

    /// <summary>
    /// Getter-only, so callers always see the same queue instance. They may enqueue and dequeue
    /// through it, and items leave in the order they were added.
    /// </summary>
    public Queue<ImpactRecord> PendingImpacts { get; } = new Queue<ImpactRecord>();
    private readonly List<Bullet> _bullets = new List<Bullet>();

    public string OffHandItemId { get; private set; } = string.Empty;

    private float _unstickFor = 12f;

    public static readonly Vector3 FirstPersonEyeOffset = new Vector3(0f, 0.15f, 0.03f);

    /// <summary>
    /// Static, so one spec object is shared by every PlayerController instead of being built per
    /// player.
    /// </summary>
    private static readonly FirearmSpec DoorGunSpec = new FirearmSpec
    {
        Capacity = 200,
        FireInterval = 0.08f,
        Modes = new[] { FireMode.Auto },
        Hold = FirearmHold.Rifle,
        Range = 800f,
        MuzzleVelocity = 850f,
        Zero = 0f,
        HipSpread = 0.6f,
        AimSpread = 0.6f,
        Recoil = 0.3f,
        Loudness = 220f,
        Structural = 0.1f,
        StructuralTier = 2,
    };

    /// <summary>
    /// Converted once at type initialisation: 60 degrees is about 1.047 radians, and BenchArc's 110
    /// degrees is about 1.920 radians.
    /// </summary>
    private static readonly float BenchSwivel = Mathf.DegToRad(60f);
    private static readonly float BenchArc = Mathf.DegToRad(110f);

    /// <summary>
    /// A readonly record struct gives value equality over all four members and immutable positional
    /// properties. ImpactRecord below carries the same data minus the From point.
    /// </summary>
    public readonly record struct ShotRecord(Vector3 From, Vector3 To, Vector3 Normal, GunFx.Impact Impact);

    public readonly record struct ImpactRecord(Vector3 At, Vector3 Normal, GunFx.Impact Impact);

    /// <summary>
    /// A class rather than a struct, so a Bullet held in _bullets is a reference and its fields can
    /// be changed in place without writing it back into the list.
    /// </summary>
    private sealed class Bullet
    {
        /// <summary>
        /// Every required member must be set in the object initializer when a Bullet is created, or
        /// the code does not compile.
        /// </summary>
        public required Vector3 Origin;
        public required Vector3 Position;
        public required Vector3 Velocity;
        public required FirearmSpec Gun;
        public required float Damage;
        public required float Knockback;
        /// <summary>
        /// Not marked required, so it starts at 0 on each new Bullet.
        /// </summary>
        public float Flown;
    }
}
