/*
 * Declares the player's vital statistics as a Godot node: health, stamina, sanity, air, comfort,
 * hunger, thirst, bleeding, pain, burn, wetness and temperature exposure, along with the tuning
 * values, timers and snapshot fields that go with them. The exported properties appear in the
 * editor, and values saved in a scene override the initializers shown here. Health and sanity pass
 * through clamping setters that raise a depletion signal on the step to zero. Stamina is clamped
 * without a signal. The remaining vitals store whatever is assigned.
 */
using Godot;
using Zalteno.Core.Items;

namespace Zalteno.Core.Actor.Player
{
    [GlobalClass]
    public partial class PlayerVitals : Node
    {
        /// <summary>
        /// Carries five current values in one emission, so a listener gets health, stamina, sanity,
        /// air and comfort together instead of reading each property.
        /// </summary>
        [Signal]
        public delegate void VitalsChangedEventHandler(
            float currentHealth,
            float currentStamina,
            float currentSanity,
            float currentAir,
            float currentComfort
        );

        /// <summary>
        /// Its generated EmitSignalHealthDepleted method is called only from the CurrentHealth
        /// setter, on the transition from above zero to exactly zero.
        /// </summary>
        [Signal]
        public delegate void HealthDepletedEventHandler();
        /// <summary>
        /// Raised by the CurrentSanity setter under the same rule as HealthDepleted.
        /// </summary>
        [Signal]
        public delegate void SanityDepletedEventHandler();
        [Signal]
        public delegate void AirChangedEventHandler();
        [Signal]
        public delegate void AirDepletedEventHandler();
        [Signal]
        public delegate void BurnStartedEventHandler();
        [Signal]
        public delegate void BurnExtinguishedEventHandler();

        /// <summary>
        /// The hint string gives the editor's minimum, maximum, step and a unit suffix. Adding
        /// or_greater or or_less lets the inspector accept values past those bounds.
        /// </summary>
        [Export(PropertyHint.Range, "0,100,0.001,suffix:HP")]
        public float MaxHealth { get; set; } = 100.0f;
        public float CurrentHealth
        {
            get => _currentHealth;
            set
            {
                // The clamp uses MaxHealth as it stands at the moment of the write. Lowering
                // MaxHealth later does not shrink a value that is already stored.
                var next = Mathf.Clamp(value, 0.0f, MaxHealth);
                // Example: with health at 10, writing -5 clamps to 0 and emits once. A later write
                // of 0 finds _currentHealth already 0 and emits nothing. The signal fires before
                // the field is updated, so a handler that runs immediately and reads CurrentHealth
                // still sees 10.
                if (_currentHealth > 0.0f && next == 0.0f)
                    EmitSignalHealthDepleted();
                _currentHealth = next;
            }
        }
        [Export]
        public float TargetHealth { get; set; } = 100.0f;
        public string LastAttacker { get; set; } = "";
        public Vector3 LastHitPoint { get; set; }
        public Vector3 LastHitVelocity { get; set; }

        [Export(PropertyHint.Range, "0,1000,0.001,suffix:S")]
        public float MaxStamina { get; set; } = 10.0f;
        public float CurrentStamina
        {
            get => _currentStamina;
            // Example with MaxStamina 10: writing 10.5 stores 10, and spending JumpStaminaCost 0.5
            // from 0.3 stores 0 rather than -0.2. No signal is raised on reaching zero.
            set => _currentStamina = Mathf.Clamp(value, 0.0f, MaxStamina);
        }
        [Export]
        public float TargetStamina { get; set; } = 10.0f;
        /// <summary>
        /// These rates are per second, as the S/s suffix shows. The or_greater and or_less flags
        /// let the value be set outside the 0 to 10 slider.
        /// </summary>
        [Export(PropertyHint.Range, "0,10,0.001,suffix:S/s,or_greater,or_less")]
        public float SprintStaminaDrain { get; set; } = 0.4f;
        [Export(PropertyHint.Range, "0,10,0.001,suffix:S/s,or_greater,or_less")]
        public float JogStaminaDrain { get; set; } = 0.2f;
        [Export(PropertyHint.Range, "0,10,0.001,suffix:S")]
        public float JumpStaminaCost { get; set; } = 0.5f;
        [Export(PropertyHint.Range, "0,10,0.001,suffix:S/s")]
        public float SwimStaminaDrain { get; set; } = 1.2f;
        [Export(PropertyHint.Range, "0,2,0.001,suffix:S/s,or_greater,or_less")]
        public float SightConcentrationStaminaDrain { get; set; } = 0.5f;
        [Export(PropertyHint.Range, "0,10,0.001,suffix:S/s")]
        public float StaminaRegenRate { get; set; } = 0.55f;
        [Export(PropertyHint.Range, "0,1,0.001")]
        public float WalkStaminaRegenRatio { get; set; } = 0.35f;
        [Export(PropertyHint.Range, "0,10,0.001,suffix:s")]
        public float StaminaRegenDelay { get; set; } = 2.0f;
        [Export(PropertyHint.Range, "0,10,0.001,suffix:s")]
        public float StretchRegenBoost { get; set; } = 2.0f;
        /// <summary>
        /// Field initializers bypass the clamping setters. If MaxHealth or MaxStamina is set lower
        /// in a scene, the getters still return 100 and 10 until the first write through the
        /// property.
        /// </summary>
        private float _currentHealth = 100.0f;
        private float _currentStamina = 10.0f;

        [Export(PropertyHint.Range, "0,100,0.001,suffix:S")]
        public float MaxSanity { get; set; } = 100.0f;
        public float CurrentSanity
        {
            get => _currentSanity;
            set
            {
                // Same clamp-then-signal rule as CurrentHealth, bounded by MaxSanity. The
                // SanityDepleted signal fires before _currentSanity changes.
                var next = Mathf.Clamp(value, 0.0f, MaxSanity);
                if (_currentSanity > 0.0f && next == 0.0f)
                    EmitSignalSanityDepleted();
                _currentSanity = next;
            }
        }
        [Export]
        public float TargetSanity { get; set; } = 100.0f;
        [Export(PropertyHint.Range, "0,2,0.001,suffix:S/s")]
        public float MidnightSanityDrain { get; set; } = 0.8f;
        [Export(PropertyHint.Range, "0,2,0.001,suffix:S/s")]
        public float NightSanityDrain { get; set; } = 0.4f;
        [Export(PropertyHint.Range, "0,2,0.001,suffix:S/s")]
        public float DaySanityRegen { get; set; } = 0.2f;
        [Export(PropertyHint.Range, "0,2,0.001,suffix:S/s")]
        public float NightSanityRegen { get; set; } = 0.03f;
        /// <summary>
        /// These three are not exported, so they do not appear in the inspector and stay 0 until
        /// code assigns them.
        /// </summary>
        public float PanicMobRadius { get; set; }
        public float PanicMobDrain { get; set; }
        public float MonolithSanityRegen { get; set; }
        [Export(PropertyHint.Range, "0,100,0.001,suffix:S")]
        public float MobHitSanityBoost { get; set; } = 6.0f;
        [Export(PropertyHint.Range, "0,100,0.001,suffix:S")]
        public float MobCritSanityBoost { get; set; } = 4.0f;
        private float _currentSanity = 100.0f;

        [Export(PropertyHint.Range, "0,100,0.001,suffix:/100 Air")]
        public float MaxAir { get; set; } = 100.0f;
        /// <summary>
        /// Air has no clamping setter, so a value outside 0 to MaxAir is stored as given. No
        /// AirChanged or AirDepleted signal is raised here.
        /// </summary>
        public float CurrentAir { get; set; } = 100.0f;
        [Export(PropertyHint.Range, "0,100,0.001,suffix:/100 Air/s")]
        public float AirDrainRate { get; set; } = 0.5f;
        [Export(PropertyHint.Range, "0,100,0.001,suffix:/100 Air/s")]
        public float AirRegenRate { get; set; } = 2.0f;
        [Export(PropertyHint.Range, "0,20,0.1")]
        public float DrowningDamage { get; set; } = 2.0f;
        private float _currentHunger;
        private float _currentThirst;
        private float _sinceHarmed = 0.0f;
        private bool _hasWetnessExposure = false;
        private bool _forcedInWater = false;
        private float _groundHeatCheckIn = -1.0f;
        private float _groundHeatTarget = 0.0f;
        private bool _forcedSubmerged = false;
        private PlayerController _body;
        private PlayerInventory _bag;
        private float _timeSinceExertion;
        private float _stretchBoostLeft;
        private bool _sprintExhausted;
        private bool _jogExhausted;

        [Export(PropertyHint.Range, "0,1,0.001,or_greater")]
        public float MaxComfort { get; set; } = 0.335f;
        public float CurrentComfort { get; set; }
        [Export]
        public float TargetComfort { get; set; } = 0.0f;
        public float FeltTemperatureC { get; set; }
        /// <summary>
        /// Hunger and thirst limits and fill rates are not exported and start at 0 until assigned.
        /// </summary>
        public float MaxHunger { get; set; }
        public float CurrentHunger
        {
            get => _currentHunger;
            // A plain pass-through with no clamp or signal, unlike health and sanity.
            set => _currentHunger = value;
        }
        public float TargetHunger { get; set; }
        public float MaxThirst { get; set; }
        public float CurrentThirst
        {
            get => _currentThirst;
            set => _currentThirst = value;
        }
        public float TargetThirst { get; set; }
        public float HungerFillRate { get; set; }
        public float ThirstFillRate { get; set; }
        public float HealthFillRate { get; set; }
        public float StaminaFillRate { get; set; }
        public float SanityFillRate { get; set; }
        [Export(PropertyHint.Range, "0,1,0.001")]
        public float SatedFraction { get; set; } = 0.7f;
        [Export(PropertyHint.Range, "0.001,2,0.001,suffix:/s")]
        public float HungerDrain { get; set; } = 113.5f / 2400.0f;
        [Export(PropertyHint.Range, "0.001,2,0.001,suffix:/s")]
        public float ThirstDrain { get; set; } = 113.5f / 2400.0f;
        [Export(PropertyHint.Range, "1,3,0.001,suffix:×")]
        public float HungerSprintFactor { get; set; } = 1.2f;
        [Export(PropertyHint.Range, "1,5,0.001,suffix:×")]
        public float ThirstSprintFactor { get; set; } = 2.0f;
        [Export(PropertyHint.Range, "0,20,0.1,suffix:health/s")]
        public float StarvingDamage { get; set; } = 2.0f;
        [Export(PropertyHint.Range, "0,20,0.1,suffix:health/s")]
        public float ParchedDamage { get; set; } = 5.0f;
        /// <summary>
        /// CurrentBleeding and CurrentPain are exported, so a scene can start the player already
        /// bleeding or in pain.
        /// </summary>
        [Export(PropertyHint.Range, "0,10,0.001,suffix:/s")]
        public float CurrentBleeding { get; set; } = 0.0f;
        [Export(PropertyHint.Range, "0,1,0.001,suffix:juice/s")]
        public float BleedDamagePerPoint { get; set; } = 0.5f;
        [Export(PropertyHint.Range, "0,0.1,0.001,suffix:dmg/m")]
        public float BleedDecay { get; set; } = 0.005f;
        [Export(PropertyHint.Range, "0,1,0.001,suffix:S")]
        public float CurrentPain { get; set; } = 0.0f;
        [Export(PropertyHint.Range, "0,1,0.001,suffix:S")]
        public float PainFromDamage { get; set; } = 0.25f;
        [Export(PropertyHint.Range, "0,5,0.001,suffix:/s")]
        public float BleedFromDamage { get; set; } = 2.0f;
        [Export(PropertyHint.Range, "0,60,0.1,suffix:s")]
        public float NaturalHealDelay { get; set; } = 20.0f;
        [Export(PropertyHint.Range, "0,60,0.1,suffix:s")]
        public float NaturalHealRamp { get; set; } = 20.0f;
        [Export(PropertyHint.Range, "1,20,0.5,suffix:/s")]
        public float NaturalHealRate { get; set; } = 15.0f;
        [Export(PropertyHint.Range, "0,1,0.01")]
        public float NaturalHealHungryShare { get; set; } = 0.41f;
        [Export(PropertyHint.Range, "0,1,0.001,suffix:S")]
        public float NaturalHealPainCeiling { get; set; } = 0.9f;
        [Export(PropertyHint.Range, "0,2,0.001,suffix:health/h")]
        public float SleepHealthPerHour { get; set; } = 0.7f;
        [Export(PropertyHint.Range, "0,20,0.001,suffix:sanity/h")]
        public float SleepSanityPerHour { get; set; } = 0f;
        [Export(PropertyHint.Range, "0,200,0.1,suffix:/h")]
        public float SleepStaminaPerHour { get; set; } = 50.0f;
        /// <summary>
        /// Private, so wetness can only be read and written inside this class.
        /// </summary>
        private float CurrentWetness { get; set; }
        [Export(PropertyHint.Range, "0,1,0.001,suffix:S/s")]
        public float PainDecay { get; set; } = 0.02f;
        public float PainSlowFloor { get; set; }
        public bool IsSoaked { get; set; }
        public float CurrentBurn { get; set; }
        public float MaxBurnDuration { get; set; }
        public float BurnDamagePerSecond { get; set; }
        [Export(PropertyHint.Range, "0,5,0.001,suffix:health/s")]
        public float DirectFireDamage { get; set; } = 1.0f;
        [Export(PropertyHint.Range, "0,200,0.1,suffix:C")]
        public float HeatDamageThresholdC { get; set; } = 335.0f;
        [Export(PropertyHint.Range, "0,1,0.001,suffix:health/s")]
        public float HeatDamagePerDegree { get; set; } = 0.008f;
        [Export(PropertyHint.Range, "0,200,0.1,suffix:C")]
        public float FreezingDamageThresholdC { get; set; } = -15.0f;
        [Export(PropertyHint.Range, "0,1,0.001,suffix:health/s")]
        public float FreezingDamagePerDegree { get; set; } = 0.004f;
        /// <summary>
        /// A 0 to 50 range with no unit suffix in the hint.
        /// </summary>
        [Export(PropertyHint.Range, "0,50,0.001")]
        public float StoredFireWarmth { get; set; } = 0.0f;
        public bool IsOverheating { get; set; }
        public bool IsInWater { get; set; }
        public float RainExposure { get; set; }
        public float GroundHeatC { get; set; }
        public bool IsSubmerged { get; set; }
        /// <summary>
        /// Given in kelvin, unlike the Celsius thresholds near it. 323.15 K equals 50 °C.
        /// </summary>
        [Export(PropertyHint.Range, "0,1500,0.1,suffix:K")]
        public float FireDryingHeat { get; set; } = 323.15f;
        public bool IsSheltered { get; set; }
        public bool IsIndoors { get; set; }
        [Export(PropertyHint.Range, "0,1,0.001")]
        public float IndoorShare { get; set; } = 0.18f;
        [Export(PropertyHint.Range, "-50,100,0.1,suffix:C")]
        public float EffectiveTemperatureC { get; set; } = 36.0f;
        public bool IsFreezing { get; set; }
        public float CabinWarmth { get; set; }
        /// <summary>
        /// Five fields whose names match the five VitalsChanged arguments, stored separately from
        /// the live properties.
        /// </summary>
        private float _lastEmittedHealth;
        private float _lastEmittedStamina;
        private float _lastEmittedSanity;
        private float _lastEmittedAir;
        private float _lastEmittedComfort;
        private bool _hitRecorded;
        /// <summary>
        /// Each starts at -1, which is outside the 0 to max range the clamped health, stamina and
        /// sanity setters can store.
        /// </summary>
        private float _sentHealth = -1.0f;
        private float _sentStamina = -1.0f;
        private float _sentSanity = -1.0f;
        private float _sentHunger = -1.0f;
        private float _sentThirst = -1.0f;
        private float _sentWetness = -1.0f;
        private float _sentBleeding = -1.0f;
        private float _sentPain = -1.0f;
        private float _sentBurn = -1.0f;
        private float _sentComfort = -1.0f;
        private float _sinceSent;
        public bool _awaitingLiveVitals;
        /// <summary>
        /// An unsigned tick counter paired with a float accumulator, both starting at zero.
        /// </summary>
        private ulong _botVitalsTick;
        private float _botVitalsAccum;
        /// <summary>
        /// Read-only views of _dread and _calm. Outside code can read these levels but cannot set
        /// them.
        /// </summary>
        public float DreadLevel => _dread;
        public bool HasMobsNearby
        {
            // The setter is private, so only this class can change whether mobs count as nearby.
            get => _hasMobsNearby;
            private set => _hasMobsNearby = value;
        }
        public float CalmLevel => _calm;
        private float _dreadTimer;
        private float _dread = 0.0f;
        private bool _hasMobsNearby = false;
        private float _calmTimer;
        private float _calm = 0.0f;
        private float _fireWearSeconds;
        /// <summary>
        /// Readonly, so the 0.5 interval is fixed for each instance after construction.
        /// _burnSpreadTimer and _shelterTimer start at zero.
        /// </summary>
        private readonly float _burnSpreadInterval = 0.5f;
        private float _shelterTimer = 0.0f;
        private float _burnSpreadTimer = 0.0f;
    }
}
