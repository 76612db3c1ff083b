using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.Actor.Player {
    /// <summary>
    ///     First- and third-person controller for the character body.
    ///     Movement runs in CharacterBody3D._PhysicsProcess; the facing target is
    ///     consumed by the model container for visual rotation, which decouples
    ///     render interpolation from physics.
    /// </summary>
    public partial class PlayerController : CharacterBody3D {
        /// <summary>
        ///     Whether the fly, God mode ability exists at all. Debug builds default to allowed, so
        ///     standalone scenes can use it. Set the flag before the scene instantiates.
        /// </summary>
        public static bool FlyAllowed { get; set; } = OS.IsDebugBuild();

        /// <summary>
        /// A start far below zero, so a time-since check made early in the run already reads as
        /// long past.
        /// </summary>
        private double _wardNotedAt = -1000d;
        /// <summary>
        /// Identity means no shift until one is assigned.
        /// </summary>
        public Transform3D HeldClearanceShift { get; set; } = Transform3D.Identity;
        private bool _remoteCrossbowLoaded = true;
        /// <summary>
        /// Identity until a base transform is stored.
        /// </summary>
        private Transform3D _crossbowBaseTransform = Transform3D.Identity;

        [ExportGroup("Speeds (m/s)")]
        [Export] public float WalkSpeed { get; set; } = 1.4f;
        [Export] public float RunSpeed { get; set; } = 4.6f;
        /// <summary>
        /// The uphill part of a stair-speed jog.
        /// </summary>
        [Export] public float StairJogSpeed { get; set; } = 2.6f;
        /// <summary>
        /// The default ground speeds run crouch 1.3 &lt; walk 1.4 &lt; stair jog 2.6 &lt; run 4.6
        /// &lt; sprint 7 m/s.
        /// </summary>
        [Export] public float SprintSpeed { get; set; } = 7f;
        /// <summary>
        /// The default crouch pace of 1.3 is slightly below walking, not above it.
        /// </summary>
        [Export] public float CrouchSpeed { get; set; } = 1.3f;
        /// <summary>The carry's pace scale.</summary>
        public float LoadFactor { get; private set; } = 1f;
        /// <summary>
        ///     Ground speed limit while the player faces one way and moves another, in m/s. Set it
        ///     higher than <see cref="WalkSpeed" /> to remove the clamp while walking.
        /// </summary>
        [Export] public float MaxBackwardSpeed { get; set; } = 1.6f;
        /// <summary>
        ///     Ground speed limit while moving across the facing direction, in m/s (see
        ///     <see cref="MaxBackwardSpeed" />).
        /// </summary>
        [Export] public float MaxStrafeSpeed { get; set; } = 1.7f;
        /// <summary>
        ///     Ground speed held while the pickup slowdown is active.
        /// </summary>
        [Export] public float PickupSlowdownSpeed { get; set; } = 1.4f;
        [Export] public float PickupSlowdownDuration { get; set; } = 0.45f;

        [ExportGroup("Acceleration")]
        [Export] public float Acceleration { get; set; } = 45f;
        /// <summary>
        /// Deceleration is higher than acceleration, so stopping is quicker than starting. At the
        /// defaults, reaching the run speed of 4.6 takes 4.6 / 45 ≈ 0.10 s, and stopping from it
        /// takes 4.6 / 60 ≈ 0.077 s.
        /// </summary>
        [Export] public float Deceleration { get; set; } = 60f;
        /// <summary>
        /// The 0–1 range is enforced only by the inspector slider. A value set from code is not
        /// clamped here.
        /// </summary>
        [Export(PropertyHint.Range, "0,1,0.01")]
        public float AirControl { get; set; } = 0.35f;

        [ExportGroup("Jump")]
        [Export] public float JumpHeight { get; set; } = 1.1f;
        /// <summary>
        /// The default coyote time and jump buffer are both 0.12 s.
        /// </summary>
        [Export] public float CoyoteTime { get; set; } = 0.12f;
        [Export] public float JumpBufferTime { get; set; } = 0.12f;
        /// <summary>
        /// Seconds between the jump input and leaving the ground, so the
        /// jump clip plays out under the jumper rather than the legs
        /// flicking between stances while falling.
        /// </summary>
        [Export] public float JumpAnticipation { get; set; } = 0.20f;

        [ExportGroup("Fly")]
        [Export] public float FlySpeed { get; set; } = 15f;
        /// <summary>
        /// The default fly sprint of 60 is four times the base fly speed of 15.
        /// </summary>
        [Export] public float FlySprintSpeed { get; set; } = 60f;
        [Export] public float FlyVerticalSpeed { get; set; } = 10f;
        [Export] public float FlyAcceleration { get; set; } = 20f;
        /// <summary>
        /// At the defaults, reaching the fly speed of 15 takes 15 / 20 = 0.75 s, and stopping from
        /// it takes 15 / 80 ≈ 0.19 s.
        /// </summary>
        [Export] public float FlyDeceleration { get; set; } = 80f;

        /// <summary>
        /// A mask of 16 is bit 4, shown in the editor as physics layer 5.
        /// </summary>
        [ExportGroup("Water")]
        /// <summary>
        ///     Bodies that mark a volume as water it swims in.
        /// </summary>
        [Export(PropertyHint.Layers3DPhysics)]
        public uint WaterMask { get; set; } = 16u;
        /// <summary>
        ///     How deep the chest-depth test runs below the eye.
        /// </summary>
        [Export] public float SwimDepth { get; set; } = 1.25f;
        /// <summary>
        ///     Horizontal pace while swimming normally.
        /// </summary>
        [Export] public float SwimSpeed { get; set; } = 1.3f;
        /// <summary>Peak up/down rate while swimming, and while diving.</summary>
        [Export] public float SwimVerticalSpeed { get; set; } = 1.6f;
        /// <summary>
        ///     How deep the player hovers while treading water — chest at or below the surface.
        /// </summary>
        [Export] public float FloatDepth { get; set; } = 1.3f;
        /// <summary>
        ///     Margin above the rest surface where treading holds still rather than chasing the
        ///     wave.
        /// </summary>
        [Export] public float SwimExitMargin { get; set; } = 0.25f;
        /// <summary>
        ///     Acceleration toward the swim's target velocity, in m/s².
        /// </summary>
        [Export] public float SwimAcceleration { get; set; } = 9f;
        /// <summary>
        ///     Spring rate that eases the player toward the surface while treading, in 1/s.
        /// </summary>
        [Export] public float BuoyancyStiffness { get; set; } = 4f;
        /// <summary>
        ///     Share of a water current a player walking on the bottom gets, in 0–1.
        /// </summary>
        [Export] public float WadeCurrentFactor { get; set; } = 0.55f;
        /// <summary>
        ///     The depth over which wading drops from dry feet to swim depth.
        /// </summary>
        [Export] public float WadeCurrentDepth { get; set; } = 1.2f;
        /// <summary>
        ///     Top walking speed while wading, as a 0–1 fraction of the dry-land speed. A wader
        ///     slows as the water takes more of them.
        /// </summary>
        [Export(PropertyHint.Range, "0.1,1,0.05")]
        public float WadeSpeedFactor { get; set; } = 0.55f;

        [ExportGroup("Orientation")]
        [Export] public FacingMode Facing { get; set; } = FacingMode.FaceMovement;
        [Export] public float TurnSpeed { get; set; } = 720f;
        /// <summary>
        ///     Snaps facing to octant directions when <see cref="Facing" /> is FaceMovement.
        /// </summary>
        [Export] public bool EightWaySnap { get; set; } = true;

        /// <summary>
        ///     Extra yaw applied to the model when aligning its visible front to the facing's -Z. 180
        ///     degrees gives an anim whose rest pose faces +Z.
        /// </summary>
        [Export(PropertyHint.Range, "-180,180,1")]
        public float ModelYawOffsetDegrees { get; set; } = 180f;

        /// <summary>
        /// A relative path, resolved from this node, so by default it names a child called "Model".
        /// </summary>
        [ExportGroup("Nodes")]
        [Export] public NodePath ModelPath { get; set; } = "Model";
        /// <summary>
        ///     Whether this body is simulated locally.
        /// </summary>
        public bool Simulated { get; set; } = true;
        /// <summary>
        ///     The network peer this body belongs to; 1 is the host.
        /// </summary>
        public long PeerId { get; set; } = 1;
        /// <summary>
        /// The last believed grounded state for network-peer players.
        /// </summary>
        public bool BotGrounded { get; set; } = true;
        public bool InputEnabled { get; set; } = true;
        public float HeadDepth { get; private set; } = -100f;
        /// <summary>
        /// Infinity is greater than any finite threshold, so a "lands within N seconds" check fails
        /// until a landing time is set.
        /// </summary>
        public float TimeToLand { get; private set; } = float.PositiveInfinity;
        /// <summary>
        /// Godot's source generator needs the "EventHandler" suffix on the delegate name. The
        /// signal itself is named PlayerDied.
        /// </summary>
        [Signal]
        public delegate void PlayerDiedEventHandler();

        /// <summary>
        /// Generated as the PlayerRevived signal, by the same suffix rule as PlayerDied.
        /// </summary>
        [Signal]
        public delegate void PlayerRevivedEventHandler();

        public string BuildPlanId { get; set; } = string.Empty;

        public string BuildGhostWarning { get; private set; } = string.Empty;
        private string _buildGhostItemId = string.Empty;
        private string _currentHeldItemId = string.Empty;

        /// <summary>
        /// Created once per controller. Being readonly, these instances are never replaced; only
        /// their contents change between uses.
        /// </summary>
        private readonly KinematicCollision3D _stepBlocked = new();
        private readonly KinematicCollision3D _stepLanding = new();

        /// <summary>
        /// Detects footsteps from the contacts the move_and_slide pass already found.
        /// </summary>
        private readonly FootstepDetector _footstepDetector = new();

        /// <summary>
        /// The ground underfoot; <see cref="Zalteno.Core.World.SurfaceKind.Dirt" /> on a
        /// sourceless floor.
        /// </summary>
        public Zalteno.Core.World.GroundSurface Footing { get; private set; } =
            Zalteno.Core.World.GroundSurface.Of(Zalteno.Core.World.SurfaceKind.Dirt);

        /// <summary>
        /// What the player's boots are.
        /// </summary>
        public string FootWear { get; private set; } = "work_shoes";

        /// <summary>
        /// The point <see cref="Footing" /> was sampled at. float.MaxValue forces the first
        /// step's sample; after that a step away from the point resamples.
        /// </summary>
        private Vector3 _footingProbe = new Vector3(float.MaxValue, 0f, 0f);

        [ExportGroup("Combat")]
        [Export] public float MeleeReach { get; set; } = 2.4f;
        [Export] public float MeleeRadius { get; set; } = 0.75f;
        [Export] public float SlashDuration { get; set; } = 0.46f;
        [Export] public float SlashHitStart { get; set; } = 0.1f;
        /// <summary>
        /// The slash hit window runs from 0.1 to 0.32, which is 0.22 long. That leaves 0.14 of the
        /// 0.46 swing after the window closes.
        /// </summary>
        [Export] public float SlashHitEnd { get; set; } = 0.32f;
        [Export] public float ChopDuration { get; set; } = 0.92f;
        [Export] public float ChopHitStart { get; set; } = 0.28f;
        /// <summary>
        /// The chop hit window runs from 0.28 to 0.55, which is 0.27 long. That leaves 0.37 of the
        /// 0.92 swing after the window closes.
        /// </summary>
        [Export] public float ChopHitEnd { get; set; } = 0.55f;
        /// <summary>
        /// The fist's shove multiplier.
        /// </summary>
        [Export] public float Strength { get; set; } = 1f;

        /// <summary>
        /// Seconds the attack input must be held before it reads as a charge.
        /// </summary>
        [Export] public float HoldThreshold { get; set; } = 0.22f;
        /// <summary>
        /// Stamina spent per second while the charge is held.
        /// </summary>
        [Export] public float ChargeStaminaDrain { get; set; } = 14f;
        /// <summary>
        /// Stamina a heavy melee swing costs up front, once the charge breaks.
        /// </summary>
        [Export] public float HeavyStaminaCost { get; set; } = 10f;
        /// <summary>
        /// Shove when the charge breaks.
        /// </summary>
        [Export] public float ChargeBreakShove { get; set; } = 5f;

        /// <summary>
        /// Movement speed factor while committed to a held charge.
        /// </summary>
        [Export] public float ChargeMoveFactor { get; set; } = 0.5f;

        /// <summary>
        /// Damage the held melee weapon deals.
        /// </summary>
        private float _heldWeaponDamage = 5f;

        /// <summary>Targets already struck by the current attack.</summary>
        private readonly System.Collections.Generic.HashSet<ulong> _struckTargetsThisAttack = new();
        /// <summary>
        ///     Targets already rustled by the current attack, so one hit gives one rustle.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<ulong> _rustledThisAttack = new();
        /// <summary>
        /// -1 marks that no combo step has been recorded yet.
        /// </summary>
        private int _lastAttackComboStep = -1;

        /// <summary>
        /// The item used by the current treatment.
        /// </summary>
        private string _treatItem = string.Empty;
        /// <summary>
        /// Seconds since this body's last footstep. Starts past everything so the first step
        /// needs no special case.
        /// </summary>
        private float _sinceStep = float.MaxValue;

        /// <summary>
        /// Look-chase follower: the torso strays from its aim point.
        /// </summary>
        [Export] public float LookChaseDeadzone { get; set; } = 25f;
        /// <summary>
        /// The defaults keep the deadzone of 25 below the follow point of 32, and both below the
        /// hard limit of 60.
        /// </summary>
        [Export] public float LookChaseDelay { get; set; } = 0.4f;
        [Export] public float LookChaseFollow { get; set; } = 32f;
        [Export] public float LookChaseHardLimit { get; set; } = 60f;
        [Export] public float LookChaseSpeed { get; set; } = 280f;
        /// <summary>
        /// At the default speed of 280 and accel of 1200, the follower reaches full speed in about
        /// 0.23 s. At the brake of 900, it stops from full speed in about 0.31 s.
        /// </summary>
        [Export] public float LookChaseAccel { get; set; } = 1200f;
        [Export] public float LookChaseBrake { get; set; } = 900f;
        [Export] public float LookChaseLead { get; set; } = 0.12f;

        /// <summary>Per-bone torso share of the follower error (the lean).</summary>
        [Export] public float TorsoLeadShare { get; set; } = 0.5f;

        /// <summary>
        ///     The largest torso off-axis delta, in degrees.
        /// </summary>
        [Export] public float TorsoLeadMax { get; set; } = 8f;

        /// <summary>
        /// Forward offset of the first-person eyes from the head origin, facing -Z.
        /// </summary>
        public float FirstPersonEyeForward { get; private set; } = 0.14f;

        /// <summary>
        /// The +0.03 on Z points backward when the front faces -Z. This offset is separate from the
        /// 0.14 forward of FirstPersonEyeForward.
        /// </summary>
        public static readonly Vector3 FirstPersonEyeOffset = new Vector3(0f, 0.15f, 0.03f);

        /// <summary>
        /// Tiny rather than zero, because a zero scale gives a bone basis with no inverse.
        /// </summary>
        public static readonly Vector3 HiddenHeadScale = new Vector3(0.001f, 0.001f, 0.001f);

        /// <summary>
        /// Converted to radians once at type load: 60° ≈ 1.047 rad here, and 110° ≈ 1.920 rad for
        /// BenchArc.
        /// </summary>
        private static readonly float BenchSwivel = Mathf.DegToRad(60f);
        private static readonly float BenchArc = Mathf.DegToRad(110f);

        /// <summary>
        /// Keyed by mesh instance, so each mesh holds at most one saved shadow setting.
        /// </summary>
        private readonly
            System.Collections.Generic.Dictionary<MeshInstance3D, GeometryInstance3D.ShadowCastingSetting>
            _firstPersonOriginalShadows = new();

        /// <summary>
        /// Bone whose scale is forced to <see cref="HiddenHeadScale" /> while the first-person
        /// player model draws, so that model's own face mesh does not cover the viewport.
        /// -1 when none.
        /// </summary>
        private int _drawnHeadBone = -1;

        /// <summary>The one random draw in the shooting path, for spread.</summary>
        private readonly RandomNumberGenerator _spreadRng = new();

        private string _heldMods = string.Empty;

        [Export] public float SightConcentrationStaminaDrain { get; set; } = 18f;

        private float _fallbackSteadyAimStamina = 1f;

        /// <summary>
        /// The aiming axis the first-person camera was last driven to.
        /// </summary>
        public Vector3 ViewDirection { get; private set; } = Vector3.Forward;

        /// <summary>
        /// Impacts waiting to be painted; each is drained once.
        /// </summary>
        public Queue<ImpactRecord> PendingImpacts { get; } = new();

        /// <summary>
        /// As a readonly record struct, its members are init-only and equality compares every
        /// member.
        /// </summary>
        internal readonly record struct CrossbowReloadFrame(
            float Span,
            bool BoltVisible,
            float BoltSeatT,
            float Tilt,
            float Strain,
            bool SpanningGrip,
            bool SeatingGrip);

        /// <summary>
        /// A shot: where it started, where it ended, the surface normal, and what it struck.
        /// </summary>
        public readonly record struct ShotRecord(Vector3 From, Vector3 To, Vector3 Normal, GunFx.Impact Impact);

        /// <summary>
        /// An impact to paint: where, the surface normal, and what it struck.
        /// </summary>
        public readonly partial record struct ImpactRecord(Vector3 At, Vector3 Normal, GunFx.Impact Impact);

        /// <summary>Bolt flight, for the mounted-crossbow sim.</summary>
        private readonly System.Collections.Generic.List<Bullet> _bullets = new();

        private float _loosedAt = 1f;

        /// <summary>
        /// The off hand's item.
        /// </summary>
        public string OffHandItemId { get; private set; } = string.Empty;

        /// <summary>
        /// -1 marks that no snap point is selected.
        /// </summary>
        public int BuildSnapPointIndex { get; private set; } = -1;
        /// <summary>
        /// Grid snapping starts on.
        /// </summary>
        public bool BuildGridEnabled { get; private set; } = true;

        /// <summary>
        /// Wall and floor paintings kept per class, material and slot.
        /// </summary>
        public Dictionary<(PaintClass Cls, PaintMaterial Mat, PaintSlot Slot), int>
            PaintChoices { get; } = new();

        /// <summary>
        /// Chosen wallpaper over the paint base, same shape.
        /// </summary>
        public Dictionary<(PaintClass Cls, PaintMaterial Mat, PaintSlot Slot), int>
            WallpaperChoices { get; } = new();

        private float _glideElapsed = 0.35f;
        private float _unstickFor = 12f;

        /// <summary>
        /// Centre of the throw tilt — the chest, ~1.2 m above the feet.
        /// </summary>
        private Vector3 _tiltPivot = new(0f, 1.2f, 0f);

    public Node3D MiningGlowTarget;
    public MiningMode MiningMode = MiningMode.Dig;
    }
}
