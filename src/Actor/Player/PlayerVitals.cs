using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.App;
using Zalteno.Core.Bots;
using Zalteno.Core.Client.ScreenFx;
using Zalteno.Core.Combat;
using Zalteno.Core.Items;
using Zalteno.Core.Stats;
using Zalteno.Core.World;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Actor.Player;

// Health, sanity, air, stamina, hunger and thirst; exhaustion states and the elements.

[GlobalClass]
public partial class PlayerVitals : Node
{
    // Named node in a host/guest player scene and <MultiplayerSynchronizer> RootPath. Constant NodeName.
    public const string NodeName = "Vitals";

    /// <summary>
    /// Setting the current value also snaps the target, so nothing eases back toward an older
    /// target.
    /// </summary>
    [Export] public float CurrentHealth { get => _currentHealth; set { _currentHealth = value; TargetHealth = value; } }

    public string LastAttacker { get; private set; }

    public DeathCause LastDamageCause { get; private set; }

    public DeathCause CauseOfDeath { get; private set; }

    [Export] public float CurrentStamina { get => _currentStamina; set { _currentStamina = value; TargetStamina = value; } }

    [Export] public float CurrentSanity { get => _currentSanity; set { _currentSanity = value; TargetSanity = value; } }

    // The comfortable band of felt temperature, in C.
    public const float ComfortLowC = 20f;

    public const float ComfortHighC = 24f;

    // The side the conditions are pulling the body: -1 too cold, 0 comfortable, 1 too hot.
    public int ComfortSide => FeltTemperatureC < ComfortLowC ? -1 : FeltTemperatureC > ComfortHighC ? 1 : 0;

    // Exhaustion thresholds — fractions of MaxStamina below which the player is locked out
    public const float RunEnergyThresholdRatio = 0.1f;

    public const float JogEnergyThresholdRatio = 0.02f;

    public const float SprintRecoveryRatio = 0.15f;

    public const float JogRecoveryRatio = 0.05f;

    public const int MaxConsumableStacks = 2;

    // Current hunger.
    [Export] public float CurrentHunger { get => _currentHunger; set { _currentHunger = value; TargetHunger = value; } }

    // Current thirst.
    [Export] public float CurrentThirst { get => _currentThirst; set { _currentThirst = value; TargetThirst = value; } }

    // How many consumable effects (food/drink/tonic) are currently in flight. Two at a time is the limit.
    public int ActiveConsumableCount => _activeConsumables.Count;

    public bool IsAtConsumableCapacity => _activeConsumables.Count >= MaxConsumableStacks;

    public IReadOnlyList<ActiveConsumable> ActiveConsumables => _activeConsumables;

    // Blood loss.
    [Export] public float CurrentBleeding { get; set; }

    [Export] public float CurrentPain { get; set; }

    public bool IsAsleep => _body?.IsSleeping ?? false;

    // How wet the clothes are, on 0 – 100.
    [Export] public float CurrentWetness { get; set; }

    /// <summary>Whether the difficulty models needs.</summary>
    public static bool NeedsModelled => DifficultyRules.ModelsNeeds;

    /// <summary>Whether the difficulty models bleeding and pain.</summary>
    public static bool BleedingAndPainModelled => DifficultyRules.ModelsBleedingAndPain;

    public bool IsStarving => CurrentHunger <= 0f;

    public bool IsParched => CurrentThirst <= 0f;

    // Bleeding at or below half a unit doesn't count.
    public bool IsBleeding => BleedingAndPainModelled && CurrentBleeding > 0.5f;

    public bool IsInPain => BleedingAndPainModelled && CurrentPain > 5f;

    public bool IsOverloaded
    {
        get
        {
            // The inventory is looked up once and then cached.
            var bag = _bag ??= _body?.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
            return bag?.Overloaded ?? false;
        }
    }

    // Dripping wet or worse.
    public bool IsSoaked { get; internal set; }

    public float WetnessFraction => CurrentWetness / 100f;

    public float FireDryingHeat { get; private set; }

    // What the soaked clock is buying back at the current exposure, in seconds — WetnessModel.SecondsUntilDry.
    // Null off soaked, and before the first tick: there is no exposure to ask the model with yet.
    public float? SoakedSecondsRemaining =>
        !IsSoaked || !_hasWetnessExposure ? null : WetnessModel.SecondsUntilDry(CurrentWetness, _lastWetnessExposure, 30f);

    // The outstanding burn over a drying rate made of what puts it out: soaked clothes and rain.
    public float? BurnSecondsRemaining
    {
        get
        {
            if (!IsBurning) return null;
            var drying = IsSoaked ? 2f : 1f;
            var exposure = RainExposure;
            if (exposure > 0.05f) drying += exposure * 8f;
            // Example: rain exposure 0.5 adds 4, so a 6 s burn lasts 6 / 5 = 1.2 s dry or 6 / 6 =
            // 1 s soaked. Exposure at or under 0.05 adds nothing.
            return CurrentBurn / Mathf.Max(drying, 0.01f);
        }
    }

    // When the bleeding falls back under the 0.5 threshold at the current decay, no fresh wound counted.
    // Off below the threshold and when no rate is set.
    public float? BleedingSecondsRemaining =>
        !IsBleeding || BleedDecay <= 0f ? null : Mathf.Max(0f, (CurrentBleeding - 0.5f) / BleedDecay);

    // When the pain falls back under its 5 threshold at the current decay.
    public float? PainSecondsRemaining =>
        !IsInPain || PainDecay <= 0f ? null : Mathf.Max(0f, (CurrentPain - 5f) / PainDecay);

    // When the stored warmth runs down to what the clothing no longer covers.
    // Off when not warmed, near a fire, with no stored warmth, or already dressed past warmth 2.
    public float? WarmedSecondsRemaining
    {
        get
        {
            if (!IsWarmed || _fires.Warmth > 0.05f || StoredFireWarmth <= 0f || ClothingWarmth >= 2f)
                return null;
            // Example: clothing warmth 0.5 leaves 1.5 for stored warmth to cover. With 6 stored,
            // losing 12/90 ≈ 0.133 a second, that is (6 − 1.5) / 0.133 ≈ 34 s.
            var onTop = Mathf.Max(0f, 2f - ClothingWarmth);
            if (StoredFireWarmth <= onTop) return 0f;
            const float decaysPerSecond = MaxStoredFireWarmth / StoredFireWarmthDecaySeconds;
            return (StoredFireWarmth - onTop) / decaysPerSecond;
        }
    }

    // Roof-and-walls cover: weather stops reaching the player.
    public bool IsSheltered { get; private set; }

    // Walled cover — cave, dungeon, building or car.
    public bool IsIndoors { get; private set; }

    // How far into the walled cover the player is, 0 — 1.
    public float IndoorShare { get; private set; }

    // Tests hold the share steady instead of letting it blend tick by tick.
    internal void ForceIndoorShare(float share)
    {
        IndoorShare = Mathf.Clamp(share, 0f, 1f);
        // Half or more of the way in counts as indoors.
        IsIndoors = IndoorShare >= 0.5f;
    }

    public bool IsFreezing { get; private set; }

    // Elements & hazards.
    [ExportGroup("Elements & Hazards")] [Export] public float CurrentBurn { get; set; }

    [Export] public float StoredFireWarmth { get; set; }

    public bool IsBurning => CurrentBurn > 0f;

    public bool IsOverheating { get; internal set; }

    public bool IsWarmed
    {
        get
        {
            if (IsFreezing || IsOverheating || IsBurning)
                return false;
            if (ClothingWarmth + StoredFireWarmth < 2f)
                return false;
            // A forced ambient wins, and with no weather manager the air is taken as 10. Being
            // warmed also needs air under 14 C and an effective temperature above −4.
            return (_forcedAmbientFeelsLike ?? (_body != null && WeatherManager.IsInDungeon(_body.GlobalPosition)
                       ? WeatherSample.Subterranean.FeelsLikeC
                       : WeatherManager.Instance?.AtPlayer.FeelsLikeC ?? 10f))
                   < VolcanicGroundHeatC
                   && EffectiveTemperatureC > -4f;
        }
    }

    // Rough remaining burn fraction for a HUD bar.
    public float BurnFraction => MaxBurnDuration > 0f ? Mathf.Clamp(CurrentBurn / MaxBurnDuration, 0f, 1f) : 0f;

    // Swimming, wading, submerged, or forced by a test.
    public bool IsInWater
    {
        // Submersion deeper than 0.05 counts as in water even when not swimming or wading.
        get => (_body != null && (_body.Medium == PlayerController.MovementMedium.Water || _body.IsWading || _body.SubmersionDepth > 0.05f)) || IsSubmerged || _forcedInWater;
        set => _forcedInWater = value;
    }

    // How exposed the player is to rain right now, 0 — 1: 0 when sheltered or in a dungeon.
    public float RainExposure
    {
        // A forced exposure wins even over shelter.
        get => _forcedRainExposure ?? ((IsSheltered || (_body != null && WeatherManager.IsInDungeon(_body.GlobalPosition))) ? 0f : (WeatherManager.Instance?.PlayerRainIntensity ?? 0f));
        set => _forcedRainExposure = value;   // tests / scripted scenarios drive rain directly
    }

    // Heat the ground itself adds to the air where it's hot enough to feel, on top of the air's own temperature.
    public float GroundHeatC { get; internal set; }

    // How much the volcanic ground heats the air above it, in C.
    public const float VolcanicGroundHeatC = 14f;

    // The biome under the body is checked once a second; the heat eases toward its target.
    private float _groundHeatCheckIn;

    private float _groundHeatTarget;

    private void UpdateGroundHeat(float dt)
    {
        _groundHeatCheckIn -= dt;
        // GlobalPosition needs the body in the tree, and the biome lookup runs at most once a
        // second.
        if (_groundHeatCheckIn <= 0f && _body != null && _body.IsInsideTree())
        {
            _groundHeatCheckIn = 1f;
            var at = _body.GlobalPosition;
            bool volcanic =
                WorldRuntime.Current?.Field?.SurfaceBiome((float)at.X, (float)at.Z) == BiomeTable.Biome.Volcanic;
            // A flying body doesn't feel the ground.
            _groundHeatTarget = volcanic && _body.Medium != PlayerController.MovementMedium.Fly ? VolcanicGroundHeatC : 0f;
        }
        // Ground heat eases at 2 C a second, so the full 14 builds in 7 s.
        GroundHeatC = Mathf.MoveToward(GroundHeatC, _groundHeatTarget, 2f * dt);
    }

    // Persistents: forced overrides (scripted/tests).
    private bool _forcedInWater;
    private float? _forcedRainExposure;
    private float? _forcedAmbientFeelsLike;
    public float? ForcedAmbientFeelsLike { get => _forcedAmbientFeelsLike; set => _forcedAmbientFeelsLike = value; }

    // state machine fields
    private float _sinceHarmed;
    // Last exposure the wetness model was asked with; the flag keeps the HUD quiet until the first tick.
    private WetnessModel.Exposure _lastWetnessExposure;
    private bool _hasWetnessExposure;
    public const float MaxStoredFireWarmth = 12f;
    public const float StoredFireWarmthDecaySeconds = 90f;

    public void Ignite(float duration = 6f)
    {
        // Nothing ignites in water.
        if (IsInWater) return;
        duration *= FireResistanceFactor;
        if (IsSoaked) duration *= 0.4f;
        else if (CurrentWetness > 15f) duration *= Mathf.Lerp(1f, 0.5f, CurrentWetness / 40f);
        if (duration <= 0f) return;
        // MaxBurnDuration is the ceiling on the burn.
        bool wasBurning = IsBurning;
        // Taking the max means a fresh ignition never shortens a burn already running, and the
        // clamp holds it within 0 to MaxBurnDuration.
        CurrentBurn = Mathf.Clamp(Mathf.Max(CurrentBurn, duration), 0f, MaxBurnDuration);
        // BurnStarted fires only on the step from not burning to burning, not on each refresh.
        if (!wasBurning && IsBurning) EmitSignal(SignalName.BurnStarted);
    }

    // Wipes the burn and tells the screen, so the flicker fades out now instead of with a timer.
    public void ExtinguishBurn()
    {
        // With no burn there is nothing to fade, so no signal is sent.
        if (CurrentBurn <= 0f) return;
        CurrentBurn = 0f;
        EmitSignal(SignalName.BurnExtinguished);
    }

    /// <summary>
    /// Example: pain 50 gives a factor halfway between 1 and PainSlowFloor.
    /// </summary>
    public float PainSpeedFactor =>
        BleedingAndPainModelled && CurrentPain > 0f
            ? Mathf.Lerp(1f, PainSlowFloor, Mathf.Clamp(CurrentPain / 100f, 0f, 1f))
            : 1f;

    public float WeightPenalty
    {
        get
        {
            _body ??= GetParent() as PlayerController;
            _bag ??= _body?.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
            if (_bag == null || _bag.CarryLimit <= 0f) return 1f;

            var ratio = _bag.TotalWeight / _bag.CarryLimit;
            // The conditioning skill scales the load penalty.
            var gate = _body?.OwnSkillFactor("conditioning", "loadPenalty") ?? 1f;
            if (ratio > 1f)
            {
                var overage = ratio - 1f;
                // Both branches give 1.5 at exactly the limit, so the penalty has no jump. With a
                // skill gate of 1, 1.2 times the limit gives 1.8, 0.8 gives 1.3, and half load or
                // less gives 1.
                return 1f + (0.5f + overage * 1.5f) * gate;
            }
            return 1f + Mathf.Max(0f, ratio - 0.5f) * gate;
        }
    }

    // Regen tax for carrying over the limit (0.15 – 1).
    public float OverloadRegenFactor
    {
        get
        {
            _body ??= GetParent() as PlayerController;
            _bag ??= _body?.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
            if (_bag == null || _bag.CarryLimit <= 0f || _bag.TotalWeight <= _bag.CarryLimit) return 1f;
            var overage = (_bag.TotalWeight - _bag.CarryLimit) / _bag.CarryLimit;
            var gate = _body?.OwnSkillFactor("conditioning", "loadPenalty") ?? 1f;
            // Example: 50% over the limit gives 1 / 1.4 ≈ 0.71. The 0.15 floor is reached at about
            // 7 times over.
            return Mathf.Clamp(1f / (1f + overage * 0.8f * gate), 0.15f, 1f);
        }
    }

    public bool IsSubmerged
    {
        get => _body?.IsSubmerged == true || _forcedSubmerged;
        set => _forcedSubmerged = value;
    }

    /// <summary>
    /// Drowning needs both conditions: submerged and air at zero.
    /// </summary>
    public bool IsDrowning => IsSubmerged && CurrentAir <= 0f;

    public float AirFraction => MaxAir > 0f ? Mathf.Clamp(CurrentAir / MaxAir, 0f, 1f) : 1f;

    // A timed stamina regen boost after stretching; local to this body and never replicated.
    public bool StretchBoosted => _stretchBoostLeft > 0f;

    public void Stretched(float seconds) => _stretchBoostLeft = Mathf.Max(0f, seconds);

    public void StretchEnded() => _stretchBoostLeft = 0f;

    // Whether the player has enough stamina to start or continue sprinting
    public bool CanRun => !_sprintExhausted && CurrentStamina >= MaxStamina * RunEnergyThresholdRatio;

    public bool CanSprint => CanRun;

    // The Exertion pace read off the player's stamina ratio.
    public float StaminaPace => Exertion.Pace(CurrentStamina / Mathf.Max(1f, MaxStamina));

    public bool IsDead => CurrentHealth <= 0f;

    // Whether the player has enough stamina to start or continue jogging
    public bool CanJog => !_jogExhausted && CurrentStamina > MaxStamina * JogEnergyThresholdRatio;

    public bool IsJogExhausted => _jogExhausted;
    public bool IsSprintExhausted => _sprintExhausted;

    // Link to PlayerController

    private PlayerController _body;
    private PlayerInventory _bag;

    // Host-only stamina drain
    private float _timeSinceExertion;

    // Stretch boost remaining, seconds.
    private float _stretchBoostLeft;

    // Exhaustion flags
    private bool _sprintExhausted;
    private bool _jogExhausted;

    // Bot LOD: a bot's vitals run one physics tick in BotVitalsStride, on the time saved up.
    private ulong _botVitalsTick;

    private float _botVitalsAccum;
    private const ulong BotVitalsStride = 4;

    private bool _hitRecorded;

    // Change-driven sync

    // Comfort sync: host-only, change-driven at SendInterval or on the heartbeat
    private float _sentComfort;

    private float _sinceSent;

    private bool _awaitingLiveVitals;
    private const float SendInterval = 0.25f;
    private const float HeartbeatSeconds = 2f;

    // Forced submerged flag (scripted/tests)
    private bool _forcedSubmerged;

    // Mob dread
    private float _dreadTimer;

    private float _dread;
    private bool _hasMobsNearby;

    // The Monolith's calm.
    private float _calmTimer;

    private float _calm;

    private float _fireWearSeconds;
    internal const float FireWearInterval = 1f;

    private float _shelterTimer;

    private float _burnSpreadTimer;

    // What the fire tick last read.
    private Zalteno.Core.World.FireWarmth.Reading _fires;

    // The air temperature of a heated seat.
    public const float CabinHeatedC = 21f;

    private static HashSet<string> _cooked;

    public const string CookingStation = "campfire";

    public override void _Ready()
    {
        _body = GetParent() as PlayerController;
        // A clamp to the [0, Max] range, on whatever value this carried over the wire or off disk.
        CurrentHealth = Mathf.Clamp(CurrentHealth, 0f, MaxHealth);
        CurrentStamina = Mathf.Clamp(CurrentStamina, 0f, MaxStamina);
        CurrentSanity = Mathf.Clamp(CurrentSanity, 0f, MaxSanity);
        CurrentAir = Mathf.Clamp(CurrentAir, 0f, MaxAir);
        CurrentComfort = Mathf.Clamp(CurrentComfort, 0f, MaxComfort);
        CurrentHunger = Mathf.Clamp(CurrentHunger, 0f, MaxHunger);
        CurrentThirst = Mathf.Clamp(CurrentThirst, 0f, MaxThirst);
        TargetHealth = CurrentHealth;
        TargetStamina = CurrentStamina;
        TargetSanity = CurrentSanity;
        TargetHunger = CurrentHunger;
        TargetThirst = CurrentThirst;
        // Seeding the last emitted values keeps the first tick from reporting a change that didn't
        // happen.
        _lastEmittedAir = CurrentAir;
        _lastEmittedComfort = CurrentComfort;
        UpdateExhaustionFlags();
        NotifyChange();
    }

    /// <summary>
    /// Off the tree or without a multiplayer peer the node counts as authority, so offline play and
    /// tests simulate.
    /// </summary>
    private bool HasAuthority =>
        !IsInsideTree() || !Multiplayer.HasMultiplayerPeer() || IsMultiplayerAuthority();

    public override void _PhysicsProcess(double delta)
    {
        // Only the authority simulates.
        if (IsInsideTree() && !HasAuthority) return;
        _body ??= GetParent() as PlayerController;
        var dt = (float)delta;
        PlayerController bot;
        // Bots under LOD simulate one tick in BotVitalsStride, on the time saved up.
        if ((bot = _body) is { IsBot: true } && BotField.LoadLod)
        {
            _botVitalsTick++;
            _botVitalsAccum += dt;
            // Adding the peer id's hash staggers bots across the four ticks, so they don't all
            // simulate on the same frame.
            if ((_botVitalsTick + (uint)_body.PeerId.GetHashCode()) % BotVitalsStride != 0) return;
            // The skipped ticks' time is spent at once: four ticks of 1/60 s give a dt of about
            // 0.067 s.
            dt = _botVitalsAccum;
            _botVitalsAccum = 0f;
        }

    // Replication gets the same dt as the simulation, including a bot's saved-up time.
    PushReplication(dt);

        var consumed = false;

        // Flying spends no stamina on movement, jumps or swimming.
        if (_body != null && _body.Medium != PlayerController.MovementMedium.Fly)
        {
            // Only horizontal speed counts: a squared speed over 0.01 is above 0.1 units a second,
            // and vertical motion is ignored.
            var moving = _body.Velocity.X * _body.Velocity.X + _body.Velocity.Z * _body.Velocity.Z > 0.01f;

        _bag ??= _body.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
            var load = _body.OwnSkillFactor("conditioning", "loadPenalty");
            var weightFactor = WeightPenalty;
            var overage = _bag != null && _bag.CarryLimit > 0f && _bag.TotalWeight > _bag.CarryLimit
                ? (_bag.TotalWeight - _bag.CarryLimit) / _bag.CarryLimit : 0f;
            // The pace stamina gate applies only on land.
            float gate = _body.Medium == PlayerController.MovementMedium.Ground ? _body.Pace.Stamina : 1f;
            if (_body.IsSprinting && moving)
            {
                ConsumeStamina(
                    SprintStaminaDrain
                    * weightFactor * gate
                    * _body.OwnSkillFactor("run", "sprintStamina")
                    * dt);
                consumed = true;
            }
            else if (_body.IsJogging && moving)
            {
                ConsumeStamina(JogStaminaDrain * weightFactor * gate * dt);
                consumed = true;
            }
            else if (moving && overage > 0f)
            {
                // Walking over the limit drains 1.5 times a jog plus 2 per unit of overage, so 50%
                // over adds 1 on top.
                var covered = (JogStaminaDrain * 1.5f + overage * 2f) * load * gate;
                ConsumeStamina(covered * dt);
                consumed = true;
            }
            if (_body.JumpedThisFrame)
            {
                // A jump is a one-off cost, not scaled by dt.
                ConsumeStamina(JumpStaminaCost * weightFactor * _body.OwnSkillFactor("jumping", "jumpStamina"));
                consumed = true;
            }
            // Swimming against the water, not drifting with its flow, costs stamina.
            var waterVelocity = _body.Velocity - _body.WaterFlow;
            waterVelocity.Y = 0;
            // A squared speed of 0.09 is 0.3 units a second relative to the flow.
            if (_body.Medium == PlayerController.MovementMedium.Water && waterVelocity.LengthSquared() > 0.09f)
            {
                ConsumeStamina(SwimStaminaDrain * weightFactor * _body.OwnSkillFactor("swim", "swimStamina") * dt);
                consumed = true;
            }
            // Steadying the aim is a physical hold, not just a pose — the arm muscles work to resist sway while the player is still staying
            // on target. Both the firearm and the archery hold.
            if (_body.HoldingFirearm && (_body.IsAiming && _body.IsSteadyingAim || _body.IsArcheryExerting))
                consumed = true;
        }

        if (consumed)
        {
            _timeSinceExertion = 0f;
        }
        else
        {
            _timeSinceExertion += dt;
            // Regen begins only after StaminaRegenDelay seconds with no exertion.
            if (_timeSinceExertion >= StaminaRegenDelay && CurrentStamina < MaxStamina)
            {
                var walkVelocity = _body != null ? _body.Velocity : Vector3.Zero;
                var horizSq = walkVelocity.X * walkVelocity.X + walkVelocity.Z * walkVelocity.Z;
                // Walking, or moving without sprinting or jogging, regens at WalkStaminaRegenRatio
                // of the full rate.
                float pace = _body != null
                    && (_body.IsWalking || (horizSq > 0.01f && !_body.IsSprinting && !_body.IsJogging))
                    ? WalkStaminaRegenRatio : 1f;
                float boost = StretchBoosted ? StretchRegenBoost : 1f;
                CurrentStamina = Mathf.Min(MaxStamina,
                    CurrentStamina + StaminaRegenRate * pace * boost * OverloadRegenFactor * dt);
            }
        }
        // The stretch boost runs down whether or not regen is happening.
        _stretchBoostLeft = Mathf.Max(0f, _stretchBoostLeft - dt);

        UpdateExhaustionFlags();
        // Calm runs before comfort, which reads it, and wetness runs before comfort, which reads
        // WetnessFraction.
        SimulateMonolithCalm(dt);
        SimulateMobDread(dt);
        SimulateSanity(dt);
        SimulateWetness(dt);
        SimulateElements(dt);
        SimulateComfort(dt);
        SimulateNeeds(dt);
        SimulateAir(dt);
        SimulateNaturalHealing(dt);
        // Sleep runs after comfort and needs because it reads both.
        SimulateSleep(dt);  // after comfort and needs — it reads both

        // Hunger and thirst are not in this check, so a change in them alone doesn't call
        // NotifyChange.
        if (Mathf.Abs(CurrentHealth - _lastEmittedHealth) > 0.01f ||
            Mathf.Abs(CurrentStamina - _lastEmittedStamina) > 0.01f ||
            Mathf.Abs(CurrentSanity - _lastEmittedSanity) > 0.01f ||
            Mathf.Abs(CurrentComfort - _lastEmittedComfort) > 0.01f ||
            Mathf.Abs(CurrentAir - _lastEmittedAir) > 0.01f)
        {
            NotifyChange();
        }
    }

    private void SimulateAir(float dt)
    {
        if (IsSubmerged)
        {
            if (CurrentAir > 0f)
            {
                CurrentAir = Mathf.Max(0f, CurrentAir - AirDrainRate * dt);
                if (CurrentAir <= 0f)
                {
                    // AirDepleted fires once, on the tick air reaches zero. After that each
                    // submerged tick does drowning damage.
                    EmitSignal(SignalName.AirDepleted);
                }
            }
            else
            {
                TakeDamage(DrowningDamage * dt, cause: DeathCause.Drowning);
            }
        }
        else if (CurrentAir < MaxAir)
        {
            CurrentAir = Mathf.Min(MaxAir, CurrentAir + AirRegenRate * dt);
        }

        if (Mathf.Abs(CurrentAir - _lastEmittedAir) > 0.01f)
        {
            _lastEmittedAir = CurrentAir;
            EmitSignal(SignalName.AirChanged, CurrentAir, MaxAir);
        }
    }

    internal void SimulateComfort(float dt)
    {
        // Burning overrides the air: comfort drains and the felt temperature climbs toward the burn's heat.
        if (IsBurning)
        {
            TargetComfort = 0f;
            // Comfort drains at 40 a second. Felt temperature climbs 40 C a second toward the
            // effective temperature or 60, whichever is higher, and the return skips the weather.
            CurrentComfort = Mathf.MoveToward(CurrentComfort, 0f, 40f * dt);
            FeltTemperatureC = Mathf.MoveToward(FeltTemperatureC,
                Mathf.Max(EffectiveTemperatureC, 60f), 40f * dt);
            return;
        }
        // A heated seat has its own air.
        var seat = _body?.CurrentSeat;
        bool seated = seat?.Heated == true;
        bool dungeon = _body != null && WeatherManager.IsInDungeon(_body.GlobalPosition);
        WeatherSample sample = dungeon
            ? WeatherSample.Subterranean
            : WeatherManager.Instance?.AtPlayer ?? WeatherSample.Default;
        // Surface and interior air are blended by how far indoors the body is; hot ground adds its heat on top.
        float surfaceAir = sample.FeelsLikeC;
        float interiorAir = sample.TemperatureC;
        // Example: feels-like 5, air temperature 15 and an indoor share of 0.5 give 10.
        float interior = Mathf.Lerp(surfaceAir, interiorAir, IndoorShare);
        float airC = _forcedAmbientFeelsLike ?? (seated
            ? CabinHeatedC
            : interior + GroundHeatC);
        float targetFelt;
        // At or below the cabin heat of 21 the cool-air formula applies.
        if (airC <= CabinHeatedC)
        {
            // Cool air: wet clothes chill, clothing and stored fire warmth insulate, a held or nearby fire adds heat.
            targetFelt = ScreenFxModel.Clothed(
                airC - 8f * WetnessFraction,
                ClothingWarmth + StoredFireWarmth) + (_fires.HoldingFire ? 3f : 0f) + _fires.Warmth * 20f;
        }
        else
        {
            // Warm air: the clothing's effect, a fire's heat, fire resistance and sweat-wet clothes.
            var warm = ScreenFxModel.Clothed(airC, ClothingWarmth);
            float garmentWorn = warm - airC;
            // A fire resistance factor of 0.5 takes half of the ground heat added above off the felt heat.
            float resisted = (1f - FireResistanceFactor) * (_forcedAmbientFeelsLike == null && !seated ? GroundHeatC : 0f);
            float wetSweat = 5f * WetnessFraction;
            float heatFire = _fires.Warmth * 15f;
            targetFelt = airC + garmentWorn + heatFire - resisted - wetSweat;
        }
        // Felt temperature eases at 8 C a second, but comfort below is set from the target, not
        // from the eased value.
        FeltTemperatureC = Mathf.MoveToward(FeltTemperatureC, targetFelt, 8f * dt);
        // Comfort is 100 inside the band, easing to 0 either side of it.
        if (targetFelt >= ComfortLowC && targetFelt <= ComfortHighC)
            TargetComfort = 100f;
        else if (targetFelt < ComfortLowC)
        {
            float diff = ComfortLowC - targetFelt;
            // Comfort falls 3.5 per degree outside the band. A target of 10 gives 65, and comfort
            // reaches 0 about 28.6 degrees out, below −8.6 C or above 52.6 C.
            float cold = Mathf.Clamp(100f - diff * 3.5f, 0f, 100f);
            // Indoors the cold eases: comfort is floored at 30 times the indoor share.
            TargetComfort = Mathf.Max(cold, 30f * IndoorShare);
        }
        else
        {
            float diff = targetFelt - ComfortHighC;
            float hot = Mathf.Clamp(100f - diff * 3.5f, 0f, 100f);
            TargetComfort = hot;
        }
        // The Monolith's calm pulls comfort back toward full.
        TargetComfort = Mathf.Lerp(TargetComfort, 100f, _calm);
        CurrentComfort = Mathf.MoveToward(CurrentComfort, TargetComfort, 20f * dt);
        if (CurrentComfort < 20f)
        {
            // Discomfort wears on sanity, harder the further comfort falls.
            float severity = (20f - CurrentComfort) / 20f;
            AdjustSanity(-severity * 0.15f * dt);
        }
        else if (CurrentComfort >= 90f && IsWarmed)
        {
            // Being comfortable and warmed restores sanity slowly.
            AdjustSanity(0.05f * dt);
        }
    }
}
