using System;
using Godot;
using Zalteno.Core.Stats;
using Zalteno.Core.Combat;
using Zalteno.Core.Actor.Mind;
using Zalteno.Core.Actor.Steering;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.World.Life;

/// <summary>
/// One wild animal, whether or not it's awake and standing in the scene at the moment.
///
/// When a creature's body is freed, the creature itself lives on in one of these, so the same
/// animal can be put back later with the same health and the same state it was in.
/// </summary>
public sealed class AnimalRecord : IPerceiver
{
	public const int VariationSeed = 23063;
	public const string Ordinary = "ordinary";

	AnimalSpecies _species;

	public required AnimalId Id
	{
		get => _id;
		// Id and Species both recalculate on init, so whichever is set second sees both values and
		// the result does not depend on initializer order.
		init { _id = value; RecalculateVariations(); }
	}
	AnimalId _id = AnimalId.None;

	public required AnimalSpecies Species
	{
		get => _species;
		init { _species = value; RecalculateVariations(); }
	}

	public float SpeedMultiplier { get; set; } = 1f;
	public float AttackSpeedMultiplier { get; set; } = 1f;
	public float DamageMultiplier { get; set; } = 1f;
	public float KnockbackMultiplier { get; set; } = 1f;
	public string SpeedTypeName { get; private set; } = Ordinary;

	float _walkTypeFactor = 1f, _runTypeFactor = 1f;
	public float WalkSpeed => Species.WalkSpeed * _walkTypeFactor
		* SpeedMultiplier * GroundSpeed;
	public float RunSpeed => Species.RunSpeed * _runTypeFactor
		* SpeedMultiplier * GroundSpeed * (IsBoss ? BossSpecs.SpeedScaleFor(BossTier, BossPhase) : 1f);
	public float NearestPlayer = float.MaxValue;
	/// <summary>
	/// The 0.01 guard skips the division when the multiplier is near zero. A 2 s species cooldown
	/// with a 1.25 multiplier becomes 1.6 s before the boss and fatigue factors.
	/// </summary>
	public float AttackCooldown => (AttackSpeedMultiplier > 0.01f ? Species.AttackCooldown / AttackSpeedMultiplier : Species.AttackCooldown) * (IsBoss ? BossSpecs.CooldownScaleFor(BossTier, BossPhase) : 1f) / Exertion.Pace(1f - Fatigue);
	public float Damage => Species.Damage * DamageMultiplier
		* (IsBoss ? BossSpecs.DamageScaleFor(BossTier, BossPhase) : BossArchetype != WardenArchetype.None ? 1.25f : 1f);
	public float AttackKnockback => Species.Knockback * KnockbackMultiplier * (IsBoss ? 1.35f : 1f);
	public float MaxHealth => Species.MaxHealth * Toughness;

	public void RecalculateVariations()
	{
		// With no valid id there is nothing to hash, so every variation falls back to neutral.
		if (!_id.IsValid) {
			SpeedMultiplier = DamageMultiplier = KnockbackMultiplier = AttackSpeedMultiplier = 1f;
			SpeedTypeName = Ordinary;
			_walkTypeFactor = _runTypeFactor = 1f;
			return;
		}

		float rand = WorldSeed.ToUnit(WorldSeed.Hash(3012, _id.CellX, _id.CellZ, _id.Index));
		// Reset before the walk so a recalculation never keeps a type picked earlier.
		SpeedTypeName = Ordinary; _walkTypeFactor = _runTypeFactor = 1f;
		if (_species is not null) {
			foreach (SpeedType sp in _species.SpeedTypes) {
				// Cumulative walk over the shares. With shares 0.2 and 0.3, a roll of 0.35 passes
				// the first type (leaving 0.15) and lands in the second. A roll beyond the sum of
				// all shares stays ordinary.
				if (rand < sp.Share) {
					SpeedTypeName = sp.Name; _walkTypeFactor = sp.Walk; _runTypeFactor = sp.Run; break;
				}
				rand -= sp.Share;
			}
		}

		// Each multiplier uses its own salt, so speed, attack speed, damage and knockback vary
		// independently. Because every salt is hashed with the same cell and index, a woken animal
		// gets the same values again.
		uint h = WorldSeed.Hash(VariationSeed, _id.CellX, _id.CellZ, _id.Index);
		uint ha = WorldSeed.Hash(26233, _id.CellX, _id.CellZ, _id.Index);
		uint hd = WorldSeed.Hash(8606, _id.CellX, _id.CellZ, _id.Index);
		uint hk = WorldSeed.Hash(17725, _id.CellX, _id.CellZ, _id.Index);
		float speedVariance = _species?.SpeedVariance ?? 0.12f;
		float attackVariance = _species?.AttackVariance ?? 0.12f;
		float damageVariance = _species?.DamageVariance ?? 0.10f;
		// For example, a signed value of 0.5 with the default 0.12 variance gives a multiplier of
		// 1.06.
		SpeedMultiplier = 1f + WorldSeed.ToSigned(h) * speedVariance;
		AttackSpeedMultiplier = 1f + WorldSeed.ToSigned(ha) * attackVariance;
		DamageMultiplier = 1f + WorldSeed.ToSigned(hd) * damageVariance;
		KnockbackMultiplier = 1f + WorldSeed.ToSigned(hk) * 0.10f;
	}

	public required Vector3 Home { get; init; }     // wander never strays more than StrayDistance from here
	public required int Herd { get; init; }

	public Vector3 Position;
	public float Yaw;
	public Vector3 Desired;
	public float Speed;
	public float Health;

	public float GroundSpeed = 1f;                  // from GroundCell.Softness where the body stands
	public float GroundStamina = 1f;

	// Boss encounters: a body with a Toughness of BossToughness or more is a boss, drawn at BossSize.
	public int BossPhase = 1;
	/// <summary>
	/// Keep this threshold equal to BossToughness.
	/// </summary>
	public bool IsBoss => Toughness >= 3f;
	public float Size => IsBoss ? BossSize : (BossArchetype == WardenArchetype.Ironclad && Toughness >= 1.8f ? 1.18f : 1f);
	/// <summary>
	/// Non-finite toughness falls back to 1 (ordinary), and anything else is held between 1 and
	/// 100.
	/// </summary>
	public static float ClampToughness(float wire) => float.IsFinite(wire) ? Mathf.Clamp(wire, 1f, 100f) : 1f;
	public const float BossToughness = 3f;
	public const float BossSize = 1.5f;
	internal float BossCooldown = 2f;               // seconds before the next move (at the top of the act loop)
	public WardenArchetype BossArchetype = WardenArchetype.None;
	public int BossTier = 0;
	public BossAction BossMove = BossAction.None;       // the move it is making (BossAction.None while idle)
	internal BossAction BossLastMove = BossAction.None;
	internal float BossActionTimer;               // seconds left in the move it is making
	internal Vector3 BossChargeDir;               // a charge is a straight line, no steering, for its duration
	internal Vector3 BossTargetPos;               // where its move is aimed (where the quarry stood)
	internal bool BossImpactDone;                 // a move's payoff (a slam, a bolt, a blast) has landed
	internal bool BossHitWall;                    // a charge hit something solid and will stop
	internal float BossLosLostTimer;
	internal int BossBurstLeft;                   // shots left in a spit burst (re-aimed every shot)
	internal float BossBurstTimer;                // seconds to the next shot of the burst
	internal bool BossSpitIsVomit;
	internal int BossComboLeft;                   // swings left in a hound's combo
	internal bool BossEchoPending;                // a hound's combo tail is an echo
	internal float BossEchoTimer;                 // seconds to the echo

	public AnimalState State = AnimalState.Idle;
	public float StateTimer;                        // counts down; when it hits zero the current state's moment has passed
	public Vector3 Goal;                            // where we're going, whether it's a waypoint or the player
	public float Awareness;                         // 0..1, climbs while it can see its target, drains while it can't
	public Vector3 LastKnown;                       // last seen target position (where it would be searching)
	public Vector3 LastKnownVelocity;               // its course when we last had it, not ours
	public float Toughness = 1f;                    // 1.0, ordinary; 3.0, a boss
	public float Fatigue;                           // 0..1: chasing without catching wears the animal down
	public ulong GroundReadMs;                      // ms; 0 sentinel
	public Vector3 GroundReadAt;

	public Quarry Target = Quarry.None;
	public Sense LastSense = Sense.None;
	public bool SeesTarget;
	public float SinceSensed = float.MaxValue;      // seconds since the target was last sensed
	public Vector3 TrailWaypoint;
	public double TrailSeenAt = double.MinValue;    // game time of the trail's freshest waypoint
	public Quarry TrailTarget = Quarry.None;        // whose trail that is
	public bool OnTrail;
	public float TrailCheckIn;
	public Vector3 TrailHeading;
	public bool TrailPressedOn;
	public float SenseTimer;                        // seconds until the next decision
	public float SenseElapsed;
	public Temper Temper { get; } = new();

	public float TrackEase = 0.6f;                  // from the ground its body stands on
	public long HeardUpTo;                          // ms-ticks of the newest clue; 0 sentinel
	public SightMemo SightMemo { get; } = new();    // last sighting of each quarry

	public float SatedTimer;
	public ulong DiedAtMs;
	public Vector3 DeathImpactPoint;
	public Vector3 DeathImpactVelocity;
	public Vector3 FleeHeading;
	public bool Searching;
	public ulong TickedAtMs;                        // last real Animal._PhysicsProcess, for the tick starvation
													// alarm
	public Animal Body;                             // null while the animal is asleep, which is the common case
	internal byte[] WireCache;

	public AvoidState Avoid;
	public bool IsStaggered => StaggerTimer > 0f;
	public bool IsRising => RiseLeft > 0f;

	public Vector3 ShoveVelocity;                   // m/s, horizontal
	public float ShoveLift;                         // m/s up
	public float StaggerTimer;                      // counts down
	public float RiseLeft;                          // counts down
	public bool HasRisen;
	public float StuckDuration;                     // seconds spent not covering ground

	public float UnreachableTimer;
	public Vector3 DetourHeading;                   // the way round, while a detour is on
	public float DetourTimer;                       // counts down
	public int DetourSide = 1;
	public float JumpLift;
	public Vector3 JumpBoost;
	public float JumpCooldown;                      // no second jump straight away
	public Vector3 LastObstacleNormal;              // for the debug overlay
	public ulong LastObstacleTime;

	public const float StrayDistance = 32f;
	public const int ScriptedIndexBase = 128;
	public bool Persists;
	public SavedWake? PendingWake;
	public float PendingWakeWaited;
	public float BurnRemaining;
	internal float BurnDamageAccum;
	internal float BurnSpreadTimer;
	public float AttackTimer;                       // counts down, can swing again; starts random so a pack
													// doesn't strike as one

	public Wits Wits => new(Species.Wits);

	Vector3 IPerceiver.Position => Position;
	float IPerceiver.Yaw => Yaw;
	public SenseProfile Perception => Species.Perception;

	public void Shove(Vector3 impulse)
	{
		Vector3 running = new(impulse.X, 0, impulse.Z);
		// An impulse under 0.01 m/s horizontally with no upward part changes nothing.
		if (running.LengthSquared() < 0.0001f && impulse.Y <= 0) {
			return;
		}
		// Horizontal shove replaces the old one, while lift and stagger only ever grow.
		ShoveVelocity = running;
		ShoveLift = (float)Mathf.Max(ShoveLift, impulse.Y);
		StaggerTimer = Mathf.Max(StaggerTimer, Knockback.StaggerFor((float)running.Length()));
	}

	public bool IsScripted => Id.Index >= ScriptedIndexBase;
	public bool IsAwake => !IsDead && State is AnimalState.Alert or AnimalState.Stalk or AnimalState.Investigate or AnimalState.Flee or AnimalState.Attack;
	public bool IsBurning => !IsDead && BurnRemaining > 0f;
	/// <summary>
	/// A freed Godot node can still be referenced here, so a non-null Body alone does not mean it
	/// is in the scene.
	/// </summary>
	public bool IsActive => Body is not null && GodotObject.IsInstanceValid(Body) && Body.IsInsideTree();
	public bool IsDead => State == AnimalState.Dead;

	public bool IsPristine => !IsDead && Health >= MaxHealth
		&& Position.DistanceSquaredTo(Home) <= StrayDistance * StrayDistance;

	/// <summary>
	/// Returns true only for the blow that kills. Hits on a dead animal return false, so death
	/// handling runs once.
	/// </summary>
	public bool ApplyDamage(float amount)
	{
		if (IsDead) {
			return false;
		}
		Health -= amount;
		if (Health > 0f) {
			return false;
		}
		// Overkill is clamped so health never reads below zero.
		Health = 0f;
		State = AnimalState.Dead;
		Speed = 0f;
		// Burning stops with death so a corpse takes no more fire damage.
		BurnRemaining = BurnDamageAccum = 0f;
		Desired = Vector3.Zero;
		DiedAtMs = Time.GetTicksMsec();
		return true;
	}
}
