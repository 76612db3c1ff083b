/*
 * Holds the player's survival vitals as Godot signals, inspector-tunable rates and limits, and
 * paired current and target values for health, stamina, sanity, comfort, hunger and thirst. Two
 * sets of last-sent caches start at -1. Two nested classes model an eaten item as a list of
 * per-stat effects, each delivered at its own rate toward a fixed total.
 */
using Godot;
using System;
using System.Collections.Generic;
using Zalteno.Core.Items;

namespace Zalteno.Core.Actor.Player;

/// <summary>
/// Tracks the player's survival vitals. Each bar has a maximum (designer-tunable)
/// and a current value.
/// </summary>
[GlobalClass]
public partial class PlayerVitals : Node
{
	/// <summary>
	/// Listeners must accept six floats in this order: health, maxHealth, stamina, maxStamina,
	/// sanity and maxSanity, each current value followed by its maximum.
	/// </summary>
	[Signal] public delegate void VitalsChangedEventHandler(float health, float maxHealth, float stamina, float maxStamina, float sanity, float maxSanity);
	[Signal] public delegate void HealthDepletedEventHandler();
	[Signal] public delegate void SanityDepletedEventHandler();
	[Signal] public delegate void AirChangedEventHandler(float currentAir, float maxAir);
	[Signal] public delegate void AirDepletedEventHandler();
	[Signal] public delegate void BurnStartedEventHandler();
	[Signal] public delegate void BurnExtinguishedEventHandler();

	// ----- Tunables (per-bar) -----

	[ExportGroup("Health")]
	[Export] public float MaxHealth { get; set; } = 100f;
	/// <summary>
	/// Current health is private, and only the target is readable from outside. Both start at a
	/// literal 100, so raising MaxHealth in the inspector does not raise these starting values.
	/// </summary>
	private float _currentHealth = 100f;
	public float TargetHealth { get; private set; } = 100f;

	[ExportGroup("Stamina")]
	[Export] public float MaxStamina { get; set; } = 100f;
	private float _currentStamina = 100f;
	public float TargetStamina { get; private set; } = 100f;

	[Export] public float SprintStaminaDrain { get; set; } = 4.0f;      // per second
	[Export] public float JogStaminaDrain { get; set; } = 0.5f;         // per second
	[Export] public float JumpStaminaCost { get; set; } = 7f;           // per jump
	[Export] public float SwimStaminaDrain { get; set; } = 2.0f;        // per second
	[Export] public float StaminaRegenRate { get; set; } = 25f;         // per second when recovering
	/// <summary>
	/// Per the comments on these fields, slow walking with the defaults recovers 0.5 × 25 = 12.5
	/// stamina per second.
	/// </summary>
	[Export] public float WalkStaminaRegenRatio { get; set; } = 0.5f;   // fraction of full regen while walking slowly
	[Export] public float StaminaRegenDelay { get; set; } = 0.65f;      // seconds after activity before recovery begins

	[ExportGroup("Sanity")]
	[Export] public float MaxSanity { get; set; } = 100f;
	private float _currentSanity = 100f;
	public float TargetSanity { get; private set; } = 100f;
	[Export] public float MidnightSanityDrain { get; set; } = 0.55f;     // per second
	[Export] public float NightSanityDrain { get; set; } = 0.25f;        // per second
	[Export] public float DaySanityRegen { get; set; } = 0.4f;            // per second
	[Export] public float NightSanityRegen { get; set; } = 0.4f;          // per second
	[Export] public float PanicMobRadius { get; set; } = 14f;
	[Export] public float PanicMobDrain { get; set; } = 1.4f;
	[Export] public float MonolithSanityRegen { get; set; } = 1.2f;
	[Export] public float MobHitSanityBoost { get; set; } = 2f;
	[Export] public float MobCritSanityBoost { get; set; } = 5f;

	[ExportGroup("Air (Submerged / Breath)")]
	[Export] public float MaxAir { get; set; } = 100f;
	/// <summary>
	/// Unlike health, stamina and sanity, current air is exported and publicly settable, so any
	/// caller or the inspector can change it directly.
	/// </summary>
	[Export] public float CurrentAir { get; set; } = 100f;
	[Export] public float AirDrainRate { get; set; } = 4.0f;             // per second while submerged
	[Export] public float AirRegenRate { get; set; } = 35f;              // per second when breaching the surface
	[Export] public float DrowningDamage { get; set; } = 12f;            // per second after Air is exhausted

	[ExportGroup("Comfort")]
	[Export] public float MaxComfort { get; set; } = 100f;
	/// <summary>
	/// Current comfort is exported and public like air. The target value can only be set from
	/// inside this class.
	/// </summary>
	[Export] public float CurrentComfort { get; set; } = 100f;
	public float TargetComfort { get; private set; } = 100f;

	[ExportGroup("Needs")]
	[Export] public float MaxHunger { get; set; } = 100f;
	private float _currentHunger = 100f;
	public float TargetHunger { get; private set; } = 100f;

	[Export] public float MaxThirst { get; set; } = 100f;
	private float _currentThirst = 100f;
	public float TargetThirst { get; private set; } = 100f;

	[ExportGroup("Consumable Digestion & Fill Rates")]
	// How fast consumables top up each vital.
	[Export] public float HungerFillRate { get; set; } = 8f;
	[Export] public float ThirstFillRate { get; set; } = 12f;
	[Export] public float HealthFillRate { get; set; } = 2f;
	[Export] public float StaminaFillRate { get; set; } = 15f;
	[Export] public float SanityFillRate { get; set; } = 5f;
	/// <summary>
	/// The range hint limits inspector edits to 0.5–1 in 0.01 steps. It does not clamp values
	/// assigned from code.
	/// </summary>
	[Export(PropertyHint.Range, "0.5,1,0.01")] public float SatedFraction { get; set; } = 0.95f;
	/// <summary>
	/// Holds the consumables whose effects are still being delivered. It is readonly, so the list
	/// instance is never replaced, only its contents.
	/// </summary>
	private readonly List<ActiveConsumable> _activeConsumables = new();

	[Export] public float HungerDrain { get; set; } = 0.035f;            // per second
	[Export] public float ThirstDrain { get; set; } = 0.055f;            // per second
	[Export] public float HungerSprintFactor { get; set; } = 1.6f;
	[Export] public float ThirstSprintFactor { get; set; } = 2.5f;
	[Export] public float StarvingDamage { get; set; } = 0.6f;           // health/sec at hunger==0
	[Export] public float ParchedDamage { get; set; } = 0.9f;            // health/sec at thirst==0
	/// <summary>
	/// Per the comments here, 50 Bleeding with the defaults costs 50 × 0.015 = 0.75 health per
	/// second, and Bleeding falls by 2 per second.
	/// </summary>
	[Export] public float BleedDamagePerPoint { get; set; } = 0.015f;     // health/sec per 1.0 Bleeding
	[Export] public float BleedDecay { get; set; } = 2f;                 // Bleeding fall/sec

	// ----- Natural healing -----
	[ExportGroup("Natural Healing")]
	[Export] public float NaturalHealDelay { get; set; } = 45f;
	[Export] public float NaturalHealRamp { get; set; } = 20f;
	[Export] public float NaturalHealRate { get; set; } = 0.1f;
	[Export] public float NaturalHealHungryShare { get; set; } = 0.35f;
	[Export] public float NaturalHealPainCeiling { get; set; } = 10f;

	[ExportGroup("Sleep")]
	[Export] public float SleepHealthPerHour { get; set; } = 8f;
	[Export] public float SleepSanityPerHour { get; set; } = 14f;
	[Export] public float SleepStaminaPerHour { get; set; } = 100f;
	[Export] public float PainDecay { get; set; } = 0.8f;             // per second, constant
	[Export] public float PainFromDamage { get; set; } = 0.6f;
	[Export] public float BleedFromDamage { get; set; } = 0.35f;
	[Export] public float PainSlowFloor { get; set; } = 0.65f;

	// ----- Environmental damage (heat/cold/fire) -----
	public float EffectiveTemperatureC { get; internal set; } = 15f;
	[Export] public float MaxBurnDuration { get; set; } = 8f;
	[Export] public float BurnDamagePerSecond { get; set; } = 7.5f;
	[Export] public float DirectFireDamage { get; set; } = 15f;
	/// <summary>
	/// With the defaults, temperatures from -10 °C to 46 °C lie between the freezing and heat
	/// thresholds.
	/// </summary>
	[Export] public float HeatDamageThresholdC { get; set; } = 46f;
	[Export] public float HeatDamagePerDegree { get; set; } = 0.4f;
	[Export] public float FreezingDamageThresholdC { get; set; } = -10f;
	[Export] public float FreezingDamagePerDegree { get; set; } = 0.35f;

	// Last values we emitted in a snapshot.
	private float _lastEmittedHealth = -1f;
	private float _lastEmittedStamina = -1f;
	private float _lastEmittedSanity = -1f;
	private float _lastEmittedAir = -1f;
	private float _lastEmittedComfort = -1f;
	/// <summary>
	/// This second cache covers more values than the one above, adding hunger, thirst, wetness,
	/// bleeding, pain and burn.
	/// </summary>
	private float _sentHealth = -1f;
	private float _sentStamina = -1f;
	private float _sentSanity = -1f;
	private float _sentHunger = -1f;
	private float _sentThirst = -1f;
	private float _sentWetness = -1f;
	private float _sentBleeding = -1f;
	private float _sentPain = -1f;
	private float _sentBurn = -1f;

	/// <summary>
	/// Groups the effects of one consumed item under its id and display name.
	/// </summary>
	public sealed class ActiveConsumable
	{
		public string ItemId { get; }
		public string DisplayName { get; }
		public List<ActiveConsumableEffect> Effects { get; } = new();
		public ActiveConsumable(string itemId, string displayName) { ItemId = itemId; DisplayName = displayName; }
		/// <summary>
		/// Completion means the Effects list is empty. An effect that has reached its total still
		/// keeps the item incomplete until that effect is removed from the list.
		/// </summary>
		public bool IsComplete => Effects.Count == 0;
	}

	public sealed class ActiveConsumableEffect
	{
		public VitalStat Stat { get; }
		public float TotalAmount { get; }
		public float DeliveredAmount { get; set; }
		public float Rate { get; }
		/// <summary>
		/// The rate is clamped to at least 0.01, so a rate of 0 or -3 becomes 0.01 and delivery
		/// never stalls at a zero rate. The total is stored as given.
		/// </summary>
		public ActiveConsumableEffect(VitalStat stat, float totalAmount, float rate) { Stat = stat; TotalAmount = totalAmount; Rate = Mathf.Max(0.01f, rate); }
		/// <summary>
		/// This never goes negative: with a total of 10 and 12 delivered, Remaining is 0.
		/// </summary>
		public float Remaining => Mathf.Max(0f, TotalAmount - DeliveredAmount);
		/// <summary>
		/// The 0.001 tolerance absorbs float rounding. With a total of 10, a delivered amount of
		/// 9.9995 already counts as reached.
		/// </summary>
		public bool IsReached => DeliveredAmount >= TotalAmount - 0.001f;
	}
}
