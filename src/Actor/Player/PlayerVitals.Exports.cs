/*
 * Holds the player's vitals configuration and state. It declares signals for vital changes, breath
 * and burning, and two nested types that track a consumed item's effects as they are delivered
 * over time. It also declares exported tuning values for health, stamina, sanity, air, comfort,
 * needs, healing, sleep, pain and temperature. Each current value sits beside its maximum, and the
 * Target properties start at 100 to match the default maximums. The last-emitted and sent fields
 * start at -1 instead of a real reading, so they differ from the shown starting values of 100.
 */
using System;
using Godot;
using System.Collections.Generic;
using Zalteno.Core.Items;

namespace Zalteno.Core.Actor.Player
{
    public partial class PlayerVitals : Node
    {
        /// <summary>
        /// Listeners receive six floats in a fixed order: current then maximum for health, stamina
        /// and sanity, and must read them by position.
        /// </summary>
        [Signal] public delegate void VitalsChangedEventHandler(float health, float maxHealth, float stamina, float maxStamina, float sanity, float maxSanity);
        [Signal] public delegate void HealthDepletedEventHandler();
        [Signal] public delegate void SanityDepletedEventHandler();
        /// <summary>
        /// Air reports through its own signal pair rather than through VitalsChanged, so air
        /// listeners connect separately.
        /// </summary>
        [Signal] public delegate void AirChangedEventHandler(float currentAir, float maxAir);
        [Signal] public delegate void AirDepletedEventHandler();
        [Signal] public delegate void BurnStartedEventHandler();
        [Signal] public delegate void BurnExtinguishedEventHandler();

        /// <summary>
        /// Groups the per-stat effects of one consumed item under the item's id and display name.
        /// </summary>
        public sealed class ActiveConsumable
    {
        public string ItemId { get; }
        public string DisplayName { get; }
        public List<ActiveConsumableEffect> Effects { get; } = new();
        public ActiveConsumable(string itemId, string displayName)
        {
            ItemId = itemId;
            DisplayName = displayName;
        }
        /// <summary>
        /// Completion depends only on the effect list being empty. An item created with no effects
        /// is complete at once, and entries must be removed from Effects for an item to finish.
        /// </summary>
        public bool IsComplete => Effects.Count == 0;
    }

    /// <summary>
    /// One stat's share of a consumable. It has a fixed total, a delivered amount that its owner
    /// advances through the public setter, and a delivery rate.
    /// </summary>
    public sealed class ActiveConsumableEffect
    {
        public Zalteno.Core.Items.VitalStat Stat { get; }
        public float TotalAmount { get; }
        public float DeliveredAmount { get; set; }
        public float Rate { get; }
        public ActiveConsumableEffect(Zalteno.Core.Items.VitalStat stat, float totalAmount, float rate)
        {
            Stat = stat;
            TotalAmount = totalAmount;
            // The rate is clamped to at least 0.01, so a zero or negative rate cannot stall
            // delivery. For example, a rate of 0 or -5 both become 0.01.
            Rate = Mathf.Max(0.01f, rate);
        }
        /// <summary>
        /// Remaining never goes negative when DeliveredAmount overshoots. A total of 20 with 20.5
        /// delivered gives 0, not -0.5.
        /// </summary>
        public float Remaining => Mathf.Max(0.0f, TotalAmount - DeliveredAmount);
        /// <summary>
        /// The 0.001 tolerance absorbs float rounding from repeated increments, so a total of 20
        /// counts as reached once 19.999 is delivered. A total at or below 0.001 is reached from
        /// the start, since the delivered amount begins at 0.
        /// </summary>
        public bool IsReached => DeliveredAmount >= TotalAmount - 0.001f;
    }

    // ----------------------------------------------------- Health
    [ExportGroup("Health")]
    [Export] public float MaxHealth { get; set; } = 100.0f;
    /// <summary>
    /// Current health is private while its maximum is exported. Raising MaxHealth in the inspector
    /// changes the cap, but the starting value stays 100.
    /// </summary>
    private float _currentHealth = 100.0f;

    // --------------------------------------------------- Stamina
    [ExportGroup("Stamina")]
    [Export] public float MaxStamina { get; set; } = 100.0f;
    private float _currentStamina = 100.0f;
    [Export] public float SprintStaminaDrain { get; set; } = 4.0f;
    [Export] public float JogStaminaDrain { get; set; } = 0.5f;
    [Export] public float JumpStaminaCost { get; set; } = 7.0f;
    [Export] public float SwimStaminaDrain { get; set; } = 2.0f;
    [Export] public float SightConcentrationStaminaDrain { get; set; } = 18.0f;
    [Export] public float StaminaRegenRate { get; set; } = 25.0f;
    [Export] public float WalkStaminaRegenRatio { get; set; } = 0.5f;
    [Export] public float StaminaRegenDelay { get; set; } = 0.65f;
    [Export] public float StretchRegenBoost { get; set; } = 1.5f;

    // ---------------------------------------------------- Sanity
    [ExportGroup("Sanity")]
    [Export] public float MaxSanity { get; set; } = 100.0f;
    private float _currentSanity = 100.0f;
    [Export] public float MidnightSanityDrain { get; set; } = 0.55f;
    [Export] public float NightSanityDrain { get; set; } = 0.25f;
    [Export] public float DaySanityRegen { get; set; } = 0.4f;
    [Export] public float NightSanityRegen { get; set; } = 0.4f;
    [Export] public float PanicMobRadius { get; set; } = 14.0f;
    [Export] public float PanicMobDrain { get; set; } = 1.4f;
    [Export] public float MonolithSanityRegen { get; set; } = 1.2f;
    //flat nudge applied to sanity  when the player swings at or gets hit.
    //hitting is a small cope/anger release.
    [Export] public float MobHitSanityBoost { get; set; } = 2.0f;
    //a critical hit gets a correspondingly larger sanity nudge
    [Export] public float MobCritSanityBoost { get; set; } = 5.0f;

    // Air / breath
    [ExportGroup("Air (Submerged / Breath)")]
    [Export] public float MaxAir { get; set; } = 100.0f;
    /// <summary>
    /// Unlike health, stamina and sanity, air exposes its current value as an exported, publicly
    /// settable property next to its maximum.
    /// </summary>
    [Export] public float CurrentAir { get; set; } = 100.0f;
    [Export] public float AirDrainRate { get; set; } = 4.0f;
    [Export] public float AirRegenRate { get; set; } = 35.0f;
    [Export] public float DrowningDamage { get; set; } = 12.0f;

    //Comfort
    [ExportGroup("Comfort")]
    [Export] public float MaxComfort { get; set; } = 100.0f;
    [Export] public float CurrentComfort { get; set; } = 100.0f;
    /// <summary>
    /// TargetComfort and FeltTemperatureC can be read anywhere but set only inside this class. Felt
    /// temperature starts at 22.
    /// </summary>
    public float TargetComfort { get; private set; } = 100.0f;
    public float FeltTemperatureC { get; private set; } = 22.0f;

    // Needs
    [ExportGroup("Needs")]
    [Export] public float MaxHunger { get; set; } = 100.0f;
    private float _currentHunger = 100.0f;
    [Export] public float MaxThirst { get; set; } = 100.0f;
    private float _currentThirst = 100.0f;

    [ExportGroup("Consumable Digestion & Fill Rates")]
    [Export] public float HungerFillRate { get; set; } = 8.0f; 
    [Export] public float ThirstFillRate { get; set; } = 12.0f; 
    [Export] public float HealthFillRate { get; set; } = 2.0f; 
    [Export] public float StaminaFillRate { get; set; } = 15.0f; 
    [Export] public float SanityFillRate { get; set; } = 5.0f; 
    /// <summary>
    /// The inspector hint limits SatedFraction to 0.5 through 1 in steps of 0.01. Assignments made
    /// in code are not bound by the hint.
    /// </summary>
    [Export(PropertyHint.Range, "0.5,1,0.01")]
    public float SatedFraction { get; set; } = 0.95f;
    /// <summary>
    /// These targets are readable from outside but writable only within this class.
    /// </summary>
    public float TargetHealth { get; private set; } = 100.0f;
    public float TargetStamina { get; private set; } = 100.0f;
    public float TargetSanity { get; private set; } = 100.0f;
    public float TargetHunger { get; private set; } = 100.0f;
    public float TargetThirst { get; private set; } = 100.0f;
    /// <summary>
    /// Readonly fixes the list reference. The set of active consumables changes only by adding and
    /// removing entries, never by replacing the list.
    /// </summary>
    private readonly List<ActiveConsumable> _activeConsumables = new();
    [Export] public float HungerDrain { get; set; } = 0.035f;
    [Export] public float ThirstDrain { get; set; } = 0.055f;
    [Export] public float HungerSprintFactor { get; set; } = 1.6f;
    [Export] public float ThirstSprintFactor { get; set; } = 2.5f;
    [Export] public float StarvingDamage { get; set; } = 0.6f;
    [Export] public float ParchedDamage { get; set; } = 0.9f;
    [Export] public float BleedDamagePerPoint { get; set; } = 0.015f;
    [Export] public float BleedDecay { get; set; } = 2.0f;

    //Natural healing
    [ExportGroup("Natural Healing")]
    [Export] public float NaturalHealDelay { get; set; } = 45.0f;
    [Export] public float NaturalHealRamp { get; set; } = 20.0f;
    [Export] public float NaturalHealRate { get; set; } = 0.1f;
    [Export] public float NaturalHealHungryShare { get; set; } = 0.35f;
    [Export] public float NaturalHealPainCeiling { get; set; } = 10.0f;

    //Sleep
    [ExportGroup("Sleep")]
    [Export] public float SleepHealthPerHour { get; set; } = 8.0f;
    [Export] public float SleepSanityPerHour { get; set; } = 14.0f;
    [Export] public float SleepStaminaPerHour { get; set; } = 100.0f;

    //Pain & bleeding
    [Export] public float PainDecay { get; set; } = 0.8f;
    [Export] public float PainFromDamage { get; set; } = 0.6f;
    [Export] public float BleedFromDamage { get; set; } = 0.35f;
    [Export] public float PainSlowFloor { get; set; } = 0.65f;

    //Temperature auras, shelter, burning
    public float EffectiveTemperatureC { get; internal set; } = 15.0f;
    [Export] public float MaxBurnDuration { get; set; } = 8.0f;
    [Export] public float BurnDamagePerSecond { get; set; } = 7.5f;
    [Export] public float DirectFireDamage { get; set; } = 15.0f;
    [Export] public float HeatDamageThresholdC { get; set; } = 46.0f;       // damage begins above this
    [Export] public float HeatDamagePerDegree { get; set; } = 0.4f;      // HP/s per degree over the threshold
    [Export] public float FreezingDamageThresholdC { get; set; } = -10.0f;    // damage begins below this
    [Export] public float FreezingDamagePerDegree { get; set; } = 0.35f;     // HP/s per degree under the threshold

    // Client-side bookkeeping
    private float _lastEmittedHealth = -1.0f;
    private float _lastEmittedStamina = -1.0f;
    private float _lastEmittedSanity = -1.0f;
    private float _lastEmittedAir = -1.0f;
    private float _lastEmittedComfort = -1.0f;
    //Replicated values
    private float _sentHealth = -1.0f;
    private float _sentStamina = -1.0f;
    private float _sentSanity = -1.0f;
    private float _sentHunger = -1.0f;
    private float _sentThirst = -1.0f;
    private float _sentWetness = -1.0f;
    private float _sentBleeding = -1.0f;
    private float _sentPain = -1.0f;
    private float _sentBurn = -1.0f;
    }
}
