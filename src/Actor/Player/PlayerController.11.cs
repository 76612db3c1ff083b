/*
 * Declares the player body's inspector-tunable settings (speeds, jump, flight, swimming, turning,
 * melee timing) alongside public runtime state fields and two Godot signals. The class derives
 * from CharacterBody3D, and [GlobalClass] registers it with the editor as a selectable node type.
 */
using Godot;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.Actor.Rigging;
using Zalteno.Core.App;
using Zalteno.Core.Combat;
using Zalteno.Core.Items;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Terrain;
using Zalteno.Core.World.Water;

namespace Zalteno.Core.Actor.Player;

/// Movement + attacks + vitals for the player.
[GlobalClass]
public partial class PlayerController : CharacterBody3D
{
    [Export] public long ChairId = 0;
    /// <summary>
    /// Defaults to the identity transform, which leaves any position or basis it is applied to
    /// unchanged.
    /// </summary>
    [Export] public Transform3D HeldClearanceShift = Transform3D.Identity;
    /// <summary>
    /// Default ground speeds rise from CrouchSpeed 1.2 through WalkSpeed 2.3, StairJogSpeed 4.0 and
    /// RunSpeed 5.0 to SprintSpeed 7.4.
    /// </summary>
    [Export] public float WalkSpeed = 2.3f;
    [Export] public float RunSpeed = 5.0f;
    [Export] public float StairJogSpeed = 4.0f;
    [Export] public float SprintSpeed = 7.4f;
    [Export] public float CrouchSpeed = 1.2f;
    [Export] public float LoadFactor = 0.5f;
    [Export] public float MaxBackwardSpeed = 5f;
    [Export] public float MaxStrafeSpeed = 5.31f;
    [Export] public float PickupSlowdownSpeed = 5.0f;
    [Export] public float PickupSlowdownDuration = 1.1f;
    [Export] public float Acceleration = 40f;
    [Export] public float Deceleration = 34f;
    [Export] public float AirControl = 0.15f;
    [Export] public float JumpHeight = 1.6f;
    [Export] public float CoyoteTime = 0.15f;
    [Export] public float JumpBufferTime = 0.15f;
    [Export] public float JumpAnticipation = 0.25f;
    [Export] public float FlySpeed = 10f;
    [Export] public float FlySprintSpeed = 25f;
    [Export] public float FlyVerticalSpeed = 8f;
    [Export] public float FlyAcceleration = 36f;
    [Export] public float FlyDeceleration = 48f;
    [Export] public uint WaterMask = 24;
    [Export] public float SwimDepth = 1.5f;
    [Export] public float SwimSpeed = 1.27f;
    [Export] public float SwimVerticalSpeed = 2f;
    [Export] public float FloatDepth = 0.9f;
    [Export] public float SwimExitMargin = 0.08f;
    /// <summary>
    /// The private setters mean only this class can change these two flags; other code can only
    /// read them.
    /// </summary>
    public bool IsSwimSprinting { get; private set; }
    public bool IsSwimStrokingVertically { get; private set; }
    [Export] public float SwimAcceleration = 28f;
    [Export] public float BuoyancyStiffness = 8f;
    [Export] public float WadeCurrentFactor = 0.7f;
    [Export] public float WadeCurrentDepth = 1f;
    [Export] public float WadeSpeedFactor = 0.65f;
    [Export] public float TurnSpeed = 9f;
    [Export] public bool EightWaySnap = true;
    [Export] public float ModelYawOffsetDegrees = 0f;
    [Export] public BodyType Body = BodyType.Male;
    [Export] public NodePath ModelPath;
    /// <summary>
    /// Exported with a private setter, so outside code cannot assign it, though the editor can
    /// still set it.
    /// </summary>
    [Export] public bool Simulated { get; private set; }
    /// <summary>
    /// Parses the node's Name as an integer on each read, so a node named "17" gives PeerId 17.
    /// </summary>
    public long PeerId => Name.ToString().ToInt();
    public bool BotGrounded;
    public bool InputEnabled = true; // multiplayer opt-out (chat/death)
    public Vector2 LocomotionBlend;
    public float PlanarSpeed;
    public MovementMedium Medium;
    public float SubmersionDepth, HeadDepth; // metres underwater (body / eyes)
    /// <summary>
    /// The comparison is strict: with the default SwimDepth of 1.5, a HeadDepth of exactly 1.5 is
    /// not submerged, but 1.6 is.
    /// </summary>
    public bool IsSubmerged => HeadDepth > SwimDepth;
    public float WaterDepth;
    public bool IsWading;
    public Vector3 WaterFlow;
    public bool LandedThisFrame;
    public float TimeToLand;
    [Export] public float MeleeReach = 2.2f;
    [Export] public float MeleeRadius = 0.35f;
    [Export] public float SlashDuration = 0.8f;
    /// <summary>
    /// With the defaults, the hit start (0.33) comes before the hit end (0.5), and both fall within
    /// SlashDuration (0.8); the chop values keep the same order (0.5 &lt; 0.67 &lt; 1.0).
    /// </summary>
    [Export] public float SlashHitStart = 0.33f;
    [Export] public float SlashHitEnd = 0.5f;
    [Export] public float ChopDuration = 1.0f;
    [Export] public float ChopHitStart = 0.5f;
    [Export] public float ChopHitEnd = 0.67f;
    public float Strength = 5f;
    public bool IsStandingOnVehicle;
    public string BuildPlanId = "";
    public string BuildGhostWarning = "";
    public Vector3 BuildGhostPosition;
    public bool HoldingLight;
    public bool IsDead;
    public string FootWear = "";
    public float LookChaseAccel = 80f;
    public float LookChaseBrake = 40f;
    public float TorsoLeadMax = 1.25f;
    public float TorsoLead; // ± toward look-left/right
    public float FirstPersonEyeForward = 0.045f;
    public int EmoteId = -1;
    public float EmoteTime = -1.5f;
    public int EmoteIndex = -1;
    public ulong LastShotMsec;
    /// <summary>
    /// Both flags are declared on one line and both start false.
    /// </summary>
    public bool IsAiming, IsSteadyingAim;
    public float AimPitch;
    public Vector3 ViewDirection;
    public float DrawShare;
    public float IdleSeconds;
    public Vector3 LeanEyeShift;
    public BuildMode BuildMode = BuildMode.Piece;
    public long SleepBedId;
    public float SightTilt;
    public bool FlashlightOn = false;
    /// <summary>
    /// Godot's C# source generator drops the EventHandler suffix, so these signals are emitted and
    /// connected as PlayerDied and PlayerRevived.
    /// </summary>
    [Signal] public delegate void PlayerDiedEventHandler();
    [Signal] public delegate void PlayerRevivedEventHandler();
}
