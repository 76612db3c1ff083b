/*
 * Declares the player body's editor-tunable settings for ground movement, jumping, flying, water,
 * turning and melee combat. It also holds static pistol socket offsets, a shot record type, public
 * state and private per-attack and held-item fields. The exports here are plain auto-properties
 * with defaults and perform no validation.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.Actor;

/// <summary>
/// The player body. Movement: walk/run/sprint/crouch, backward and strafe caps,
/// acceleration and deceleration, jump with coyote time and a jump buffer.
/// </summary>
[GlobalClass]
public partial class PlayerController : CharacterBody3D
{
	/// <summary>
	/// Static, so one value is shared by every PlayerController instance and can be changed at
	/// runtime without touching any scene.
	/// </summary>
	public static Vector3 PistolSocketDegrees { get; set; } = new Vector3(0.7f, 175.8f, -12.6f);
	public static Vector3 PistolSocketPosition { get; set; } = new Vector3(0.007f, 0.06f, 0.02f);

	/// <summary>
	/// A readonly record struct gets value equality, so two shots with the same endpoints, normal
	/// and impact compare equal.
	/// </summary>
	public readonly record struct ShotRecord(Vector3 From, Vector3 To, Vector3 Normal, GunFx.Impact Impact);

	#region Exports

	/// <summary>
	/// Each ExportGroup heads the exports after it in the inspector until the next group starts.
	/// </summary>
	[ExportGroup("Speeds (m/s)")]
	[Export] public float WalkSpeed { get; set; } = 1.4f;
	[Export] public float RunSpeed { get; set; } = 4.6f;
	[Export] public float SprintSpeed { get; set; } = 7.0f;
	[Export] public float CrouchSpeed { get; set; } = 1.3f;
	[Export] public float MaxBackwardSpeed { get; set; } = 1.6f;
	[Export] public float MaxStrafeSpeed { get; set; } = 1.7f;

	[ExportGroup("Acceleration")]
	[Export] public float Acceleration { get; set; } = 45.0f;
	[Export] public float Deceleration { get; set; } = 60.0f;
	/// <summary>
	/// The range hint only limits the inspector slider to 0 to 1 in 0.01 steps. Setting it from
	/// code is not clamped.
	/// </summary>
	[Export(PropertyHint.Range, "0,1,0.01")] public float AirControl { get; set; } = 0.35f;

	[ExportGroup("Jump")]
	[Export] public float JumpHeight { get; set; } = 1.1f;
	[Export] public float CoyoteTime { get; set; } = 0.12f;
	[Export] public float JumpBufferTime { get; set; } = 0.12f;
	[Export] public float JumpAnticipation { get; set; } = 0.20f;

	[ExportGroup("Fly")]
	[Export] public float FlySpeed { get; set; } = 15.0f;
	[Export] public float FlySprintSpeed { get; set; } = 60.0f;
	[Export] public float FlyVerticalSpeed { get; set; } = 10.0f;
	[Export] public float FlyAcceleration { get; set; } = 20.0f;
	[Export] public float FlyDeceleration { get; set; } = 80.0f;

	[ExportGroup("Water")]
	[Export(PropertyHint.Layers3DPhysics)] public uint WaterMask { get; set; } = 16;
	[Export] public float SwimDepth { get; set; } = 1.25f;
	[Export] public float SwimSpeed { get; set; } = 1.3f;
	[Export] public float SwimVerticalSpeed { get; set; } = 1.6f;
	[Export] public float FloatDepth { get; set; } = 1.3f;
	[Export] public float SwimExitMargin { get; set; } = 0.25f;
	[Export] public float SwimAcceleration { get; set; } = 9f;
	[Export] public float BuoyancyStiffness { get; set; } = 4f;
	[Export] public float WadeCurrentFactor { get; set; } = 0.55f;
	[Export] public float WadeCurrentDepth { get; set; } = 1.2f;
	[Export(PropertyHint.Range, "0.1,1,0.05")] public float WadeSpeedFactor { get; set; } = 0.55f;

	/// <summary>
	/// No ExportGroup precedes this line, so it and the next two exports appear under the Water
	/// heading in the inspector.
	/// </summary>
	[Export] public float TurnSpeed { get; set; } = 720f;
	[Export] public bool EightWaySnap { get; set; } = true;
	[Export(PropertyHint.Range, "-180,180,1")] public float ModelYawOffsetDegrees { get; set; } = 180f;

	[ExportGroup("Combat")]
	[Export] public float MeleeReach { get; set; } = 2.4f;
	[Export] public float MeleeRadius { get; set; } = 0.75f;
	[Export] public float SlashDuration { get; set; } = 0.46f;
	[Export] public float SlashHitStart { get; set; } = 0.10f;
	[Export] public float SlashHitEnd { get; set; } = 0.32f;
	[Export] public float ChopDuration { get; set; } = 0.92f;
	[Export] public float ChopHitStart { get; set; } = 0.28f;
	[Export] public float ChopHitEnd { get; set; } = 0.55f;
	[Export] public float Strength { get; set; } = 1.0f;
	[Export] public float HoldThreshold { get; set; } = 0.22f;
	[Export] public float ChargeStaminaDrain { get; set; } = 14f;
	[Export] public float HeavyStaminaCost { get; set; } = 10f;
	[Export] public float ChargeBreakShove { get; set; } = 5.0f;
	[Export] public float ChargeMoveFactor { get; set; } = 0.5f;

	[ExportGroup("Nodes")]
	[Export] public NodePath ModelPath { get; set; } = "Model";

	#endregion

	#region Public state

	/// <summary>
	/// Starts as Godot's Vector3.Forward, which is (0, 0, -1).
	/// </summary>
	public Vector3 ViewDirection { get; private set; } = Vector3.Forward;

	public bool Simulated { get; set; } = true;

	public bool InputEnabled { get; set; } = true;

	/// <summary>
	/// Starts at positive infinity and has a private setter, so only this class can assign it.
	/// </summary>
	public float TimeToLand { get; private set; } = float.PositiveInfinity;

	#endregion

	#region State

	private readonly FootstepDetector _footstepDetector = new();
	private float _heldWeaponDamage = 5f;
	/// <summary>
	/// Being a set, adding the same id twice keeps a single entry.
	/// </summary>
	private readonly HashSet<ulong> _struckTargetsThisAttack = new();
	private int _lastAttackComboStep = -1;
	private string _buildGhostItemId = string.Empty;
	private string _currentHeldItemId = string.Empty;
	/// <summary>
	/// A per-instance generator, so its sequence is separate from Godot's global random functions.
	/// </summary>
	private readonly RandomNumberGenerator _spreadRng = new();

	#endregion
}
