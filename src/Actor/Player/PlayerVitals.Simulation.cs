/*
 * Advances the player's vitals each frame from a delta time in seconds: hunger and thirst drain
 * and refill, consumable effects, bleeding, pain, sanity, wetness, body temperature, fire and
 * burning, natural and sleep healing, and incoming hits and falls. Each vital has a current value
 * and a Target value. Consumable effects raise the current value directly. Fill rates move it
 * toward the target only when no consumable is active. Costly world queries run on their own
 * timers and are cached in fields such as _calm, _dread, _fires, IsSheltered and IndoorShare,
 * which the other methods then read. UpdateShelter refreshes _fires and is called here only from
 * SimulateWetness, so the fire checks in SimulateElements use whatever reading that call last
 * stored.
 */
using System;
using Godot;
using Zalteno.Core;
using Zalteno.Core.Audio;
using Zalteno.Core.App;
using Zalteno.Core.Combat;
using Zalteno.Core.Items;
using Zalteno.Core.World.Weather;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Fx;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World;
using Zalteno.Core.World.Roots;
using Zalteno.Core.Client.ScreenFx;
using Zalteno.Core.Actor.Body;

namespace Zalteno.Core.Actor.Player;

public partial class PlayerVitals : Node
{
    /// <summary>
    /// Drains needs, delivers consumable effects, moves current values toward their targets, then
    /// applies bleeding, starvation and dehydration damage. On Easy the drain is 5% of normal:
    /// sprinting with a sprint factor of 2 and a dt of 0.5 gives HungerDrain × 2 × 0.05 × 0.5 =
    /// 0.05 × HungerDrain.
    /// </summary>
    private void SimulateNeeds(float dt)
    {
        var sprinting = _body?.IsSprinting ?? false;
        var runScale = DifficultyRules.Active == Difficulty.Easy? 0.05f: 1.0f;
        var hungerTick = HungerDrain * (sprinting ? HungerSprintFactor : 1.0f) * runScale * dt;
        var thirstTick = ThirstDrain * (sprinting ? ThirstSprintFactor : 1.0f) * runScale * dt;
        // Target and current drain by the same tick, so the gap of a pending refill is kept while
        // both fall, and neither goes below zero.
        TargetHunger = Mathf.Max(0f, TargetHunger - hungerTick);
        TargetThirst = Mathf.Max(0f, TargetThirst - thirstTick);
        _currentHunger = Mathf.Max(0f, _currentHunger - hungerTick);
        _currentThirst = Mathf.Max(0f, _currentThirst - thirstTick);
        if (_activeConsumables.Count > 0)
        {
            // Both loops run backwards so that RemoveAt on the current index never skips the next
            // element.
            for (var entryIndex = _activeConsumables.Count - 1; entryIndex >= 0; entryIndex -= 1)
            {
                var entry = _activeConsumables[entryIndex];
                for (var effectIndex = entry.Effects.Count - 1; effectIndex >= 0; effectIndex -= 1)
                {
                    var effect = entry.Effects[effectIndex];
                    // Each effect gives Rate per second, but never more than it has left: a Rate
                    // of 4 with a dt of 0.5 would give 2, but a Remaining of 1.5 limits it to 1.5.
                    var applied = Mathf.Min(
                        effect.Remaining,
                        effect.Rate * dt);
                    if (applied > 0.0f)
                    {
                        switch (effect.Stat)
                        {
                            case VitalStat.Hunger:
                                _currentHunger = Mathf.Min(MaxHunger, _currentHunger + applied);
                                break;
                            case VitalStat.Thirst:
                                _currentThirst = Mathf.Min(MaxThirst, _currentThirst + applied);
                                break;
                            case VitalStat.Health:
                                _currentHealth = Mathf.Min(MaxHealth, _currentHealth + applied);
                                break;
                            case VitalStat.Stamina:
                                _currentStamina = Mathf.Min(MaxStamina, _currentStamina + applied);
                                UpdateExhaustionFlags();
                                break;
                            case VitalStat.Sanity:
                                _currentSanity = Mathf.Min(MaxSanity, _currentSanity + applied);
                                break;
                            // With the bleeding and pain model off, Bleeding effects heal health
                            // and Pain effects restore sanity. With it on, this switch changes no
                            // stat for them, though the delivered amount below is still counted.
                            case VitalStat.Bleeding:
                                if (!BleedingAndPainModelled)
                                {
                                    _currentHealth = Mathf.Min(MaxHealth, _currentHealth + applied);
                                }

                                break;
                            case VitalStat.Pain:
                                if (!BleedingAndPainModelled)
                                {
                                    _currentSanity = Mathf.Min(MaxSanity, _currentSanity + applied);
                                }

                                break;
                        }
                        effect.DeliveredAmount += applied;
                    }

                    // The cap test allows 0.001 of float slack. Bleeding and Pain never count as
                    // capped, so their effects stay until they are reached. An effect whose stat
                    // fills up is dropped even if it had some amount left, and that leftover is
                    // lost.
                    var atCap = effect.Stat switch
                    {
                        VitalStat.Hunger => _currentHunger >= MaxHunger - 0.001f,
                        VitalStat.Thirst => _currentThirst >= MaxThirst - 0.001f,
                        VitalStat.Health => _currentHealth >= MaxHealth - 0.001f,
                        VitalStat.Stamina => _currentStamina >= MaxStamina - 0.001f,
                        VitalStat.Sanity => _currentSanity >= MaxSanity - 0.001f,
                        _ => false
                    };
                    if (effect.IsReached || atCap)
                    {
                        entry.Effects.RemoveAt(effectIndex);
                    }
                }
                // The entry is removed by its own index, which the reverse loop keeps valid.
                if (entry.IsComplete)
                {
                    _activeConsumables.RemoveAt(entryIndex);
                }
            }
        }
        if (_currentHunger < TargetHunger)
        {
            // A gradual refill waits until every consumable has finished, so the two never stack
            // within a frame.
            if (_activeConsumables.Count == 0)
            {
                _currentHunger = Mathf.MoveToward(
                    _currentHunger,
                    TargetHunger,
                    HungerFillRate * dt);
            }
        }
        else
        {
            // Once the current value meets or passes the target, the target is raised to match, so
            // later fills never pull the value back down.
            TargetHunger = _currentHunger;
        }
        if (_currentThirst < TargetThirst)
        {
            if (_activeConsumables.Count == 0)
            {
                _currentThirst = Mathf.MoveToward(
                    _currentThirst,
                    TargetThirst,
                    ThirstFillRate * dt);
            }
        }
        else
        {
            TargetThirst = _currentThirst;
        }
        if (_currentHealth < TargetHealth)
        {
            if (_activeConsumables.Count == 0)
            {
                _currentHealth = Mathf.MoveToward(
                    _currentHealth,
                    TargetHealth,
                    HealthFillRate * dt);
            }
        }
        else if (TargetHealth < _currentHealth)
        {
            TargetHealth = _currentHealth;
        }
        if (_currentStamina < TargetStamina)
        {
            if (_activeConsumables.Count == 0)
            {
                _currentStamina = Mathf.MoveToward(
                    _currentStamina,
                    TargetStamina,
                    StaminaFillRate * dt);
                // Stamina changes can cross exhaustion thresholds, so the flags are recomputed
                // after every stamina move here and in the consumable switch.
                UpdateExhaustionFlags();
            }
        }
        else if (TargetStamina < _currentStamina)
        {
            TargetStamina = _currentStamina;
        }
        if (_currentSanity < TargetSanity)
        {
            if (_activeConsumables.Count == 0)
            {
                _currentSanity = Mathf.MoveToward(
                    _currentSanity,
                    TargetSanity,
                    SanityFillRate * dt);
            }
        }
        else if (TargetSanity < _currentSanity)
        {
            TargetSanity = _currentSanity;
        }
        // Bleeding costs health in proportion to its level each second and then decays linearly at
        // BleedDecay per second. Pain only decays here.
        if (BleedingAndPainModelled)
        {
            if (CurrentBleeding > 0f)
            {
                TakeDamage(
                    CurrentBleeding * BleedDamagePerPoint * dt,
                    cause:DeathCause.FromBloodLoss(LastAttacker));
                CurrentBleeding = Mathf.Max(0f, CurrentBleeding - BleedDecay * dt);
            }
            if (CurrentPain > 0f)
            {
                CurrentPain = Mathf.Max(0f, CurrentPain - PainDecay * dt);
            }
        }
        if (_currentHunger <= 0f)
        {
            // On Easy, starvation and dehydration deal a tenth of their normal damage per second
            // while the need sits at zero.
            var starvingScale = DifficultyRules.Active == Difficulty.Easy? StarvingDamage * 0.1f: StarvingDamage;
            TakeDamage(
                starvingScale * dt,
                cause:DeathCause.Starvation);
        }
        if (_currentThirst <= 0f)
        {
            var parchedScale = DifficultyRules.Active == Difficulty.Easy? ParchedDamage * 0.1f: ParchedDamage;
            TakeDamage(
                parchedScale * dt,
                cause:DeathCause.Dehydration);
        }
    }
    /// <summary>
    /// Recomputes _calm only once every SendInterval seconds and keeps the cached value in between.
    /// Calm drops to 0 when there is no body or world runtime. The attunement predicate is passed
    /// only when a RootField exists.
    /// </summary>
    private void SimulateMonolithCalm(float dt)
    {
        _calmTimer -= dt;
        if (_calmTimer > 0.0f)
        {
            return;
        }
        _calmTimer = SendInterval;
        _calm = _body != null && WorldRuntime.Current is {} runtime
            ? MonolithSites.CalmAt(
                runtime.Field,
                _body.GlobalPosition,
                runtime.HeightAt,
                RootField.Current is {} roots ? new Func<MonolithId, bool>(roots.IsAttuned) : null)
            : 0f;
    }
    /// <summary>
    /// Applies sanity change for the time of day. Without a TimeManager nothing happens, not even
    /// calm regeneration. Monolith calm regenerates sanity in every phase. The night and midnight
    /// drains are scaled by the menace dread and by the root field's drain factor, which is 1 when
    /// there is no root field.
    /// </summary>
    internal void SimulateSanity(float dt)
    {
        if (TimeManager.Instance is not {} time)
        {
            return;
        }
        if (_calm > 0f)
        {
            AdjustSanity(MonolithSanityRegen * _calm * dt);
        }
        var dreadScale = NightMenace.DreadScale(NightMenace.Now()) * (RootField.Current?.SanityDrainFactor ?? 1f);
        switch (time.CurrentPhase)
        {
            case TimePhase.Midnight:
                // At night, nearby mobs drain sanity instead of letting it regenerate. In day
                // phases they only block regeneration. Phases not listed cause no change.
                if (_hasMobsNearby)
                {
                    AdjustSanity(-MidnightSanityDrain * dreadScale * dt);
                    return;
                }
                AdjustSanity(NightSanityRegen * dt);
                return;
            case TimePhase.Dusk or TimePhase.Night:
                if (_hasMobsNearby)
                {
                    AdjustSanity(-NightSanityDrain * dreadScale * dt);
                    return;
                }
                AdjustSanity(NightSanityRegen * dt);
                return;
            case TimePhase.Dawn or TimePhase.Morning or TimePhase.Afternoon:
                if (_hasMobsNearby)
                {
                    return;
                }
                AdjustSanity(DaySanityRegen * dt);
                return;
            default:
                return;
        }
    }
    /// <summary>
    /// Samples nearby mob dread every SendInterval seconds and drains sanity every frame from the
    /// cached value. _hasMobsNearby, set here, also gates the sanity changes in SimulateSanity and
    /// SimulateSleep.
    /// </summary>
    private void SimulateMobDread(float dt)
    {
        if (_body == null)
        {
            // With no body, dread and the mob flag are cleared at once rather than waiting for the
            // timer.
            _hasMobsNearby = false;
            _dread = 0f;
            return;
        }
        _dreadTimer -= dt;
        if (_dreadTimer <= 0f)
        {
            _dreadTimer = SendInterval;
            _dread = Dread.Around(_body, PanicMobRadius, out var committed);
            _hasMobsNearby = committed || _dread > 0f;
        }
        // Calm reduces dread in proportion: a dread of 0.6 with a calm of 0.5 gives 0.3, and a
        // calm of 1 cancels it fully.
        var effective = _dread * (1f - _calm);
        if (effective > 0f)
        {
            AdjustSanity(-PanicMobDrain * effective * dt);
        }
    }
    /// <summary>
    /// The internal setter overrides the sampled flag only until the next dread sample rewrites it.
    /// </summary>
    public bool HasMobsNearby { get => _hasMobsNearby; internal set => _hasMobsNearby = value; }
    public float MonolithCalm => _calm;
    public bool IsAttuned => _calm > 0.05f;
    /// <summary>
    /// Refreshes shelter and the fire reading, builds the weather exposure that drives wetness,
    /// then derives the effective body temperature and the freezing and overheating flags. Nothing
    /// happens with no body or while flying.
    /// </summary>
    internal void SimulateWetness(float dt)
    {
        if (_body == null || _body.Medium == PlayerController.MovementMedium.Fly)
        {
            return;
        }

        UpdateShelter(dt);
        UpdateGroundHeat(dt);
        var inDungeon = WeatherManager.IsInDungeon(_body.GlobalPosition);
        var sampler = WeatherManager.Instance;
        var weather = inDungeon
            ? WeatherSample.Subterranean
            : sampler?.AtPlayer ?? WeatherSample.Default;
        // Rain and snow reach the player only when they are neither sheltered nor in a dungeon.
        var direct = (IsSheltered | inDungeon) ? 0f : 1f;
        var heated = _body.CurrentSeat is {Heated:true};
        var air = heated ? _body.CurrentSeat.Vehicle.CabinAirC(weather.TemperatureC) : weather.TemperatureC;
        CabinWarmth = heated
            ? _body.CurrentSeat.Vehicle.CabinHeat
            : 0f;
        if (IsInWater)
        {
            StoredFireWarmth = 0f;
        }
        else if (_fires.Warmth > 0.05f)
        {
            var target = _fires.Warmth * MaxStoredFireWarmth;
            // The step (3 / Max) × Max works out to 3 units per second toward the level set by
            // nearby fire.
            StoredFireWarmth = Mathf.MoveToward(StoredFireWarmth, target, (3.0f / MaxStoredFireWarmth) * MaxStoredFireWarmth * dt);
        }
        else if (StoredFireWarmth > 0f)
        {
            // Away from fire, the stored warmth falls at MaxStoredFireWarmth / 90 per second, so a
            // full store empties in 90 seconds.
            StoredFireWarmth = Mathf.MoveToward(StoredFireWarmth, 0f, MaxStoredFireWarmth / 90f * dt);
        }
        var heldFireWarmth = _fires.HoldingFire ? 0.18f : 0f;
        var cabinHolding = CabinWarmth * 0.25f;
        var burningWarmth = IsBurning ? 1f : 0f;
        // The drying heat is the strongest of nearby fire, a held fire (0.18), a quarter of the
        // cabin warmth, and burning (1), clamped to 0..1.
        FireDryingHeat = Mathf.Clamp(Mathf.Max(_fires.Warmth, Mathf.Max(heldFireWarmth, Mathf.Max(cabinHolding, burningWarmth))), 0f, 1f);
        var exposure = new WetnessModel.Exposure(
            Swimming: _body.Medium == PlayerController.MovementMedium.Water,
            Wading: _body.IsWading,
            Rain: (sampler?.PlayerRainIntensity ?? 0f) * direct,
            Snow: (sampler?.PlayerSnowIntensity ?? 0f) * direct,
            TemperatureC: air,
            WindSpeed: (heated | inDungeon)
                ? 0f
                : Mathf.Lerp(sampler?.PlayerWindEffectiveSpeed ?? weather.WindSpeed, 0f, IndoorShare),
            Humidity: weather.Humidity,
            FireWarmth: FireDryingHeat);
        // The exposure is kept, with a flag marking it valid, so it can be read after the step.
        _lastWetnessExposure = exposure;
        _hasWetnessExposure = true;
        CurrentWetness = WetnessModel.Step(CurrentWetness, in exposure, dt);
        // The previous soaked state is passed in along with the new wetness.
        IsSoaked = WetnessModel.Soaked(CurrentWetness, IsSoaked);

        // Outdoors the temperature blends from feels-like to the actual air by IndoorShare, then
        // adds ground heat. With a feels-like of -5, an actual of 2 and a share of 0.5, that gives
        // -1.5 + GroundHeatC.
        var outside = heated ? air : Mathf.Lerp(weather.FeelsLikeC, weather.TemperatureC, IndoorShare) + GroundHeatC;
        EffectiveTemperatureC = ScreenFxModel.EffectiveTemperature(
            outside,
            WetnessFraction,
            _fires.Warmth,
            _fires.HoldingFire,
            IsBurning ? 1f : 0f,
            ClothingWarmth,
            StoredFireWarmth);
        if (IsAttuned)
        {
            // While attuned, the body temperature is held between 4 and ComfortLowC + 9.
            EffectiveTemperatureC = Mathf.Clamp(EffectiveTemperatureC, 4f, ComfortLowC + 9f);
        }
        IsFreezing = ScreenFxModel.Freezing(EffectiveTemperatureC, IsFreezing);
        IsOverheating = ScreenFxModel.Overheating(EffectiveTemperatureC, IsOverheating);
    }
    /// <summary>
    /// Banks elapsed time and returns true once per FireWearInterval. Negative dt is ignored. The
    /// carry is capped at 1 second, so a large dt still triggers a single wear. With an interval of
    /// 3, a bank of 2.9 plus 0.2 gives true and leaves 0.1, while a bank of 0 plus 10 gives true
    /// and leaves 1.
    /// </summary>
    internal static bool BankFireWear(ref float banked, float dt)
    {
        banked += Mathf.Max(0f, dt);
        if (banked < FireWearInterval)
        {
            return false;
        }
        banked = Mathf.Min(banked - FireWearInterval, 1f);
        return true;
    }
    /// <summary>
    /// Handles water, rain and snow against burning, contact with fire, the burn itself, and heat
    /// and cold damage. It uses EffectiveTemperatureC as last set by SimulateWetness.
    /// </summary>
    internal void SimulateElements(float dt)
    {
        if (_body?.Medium == PlayerController.MovementMedium.Fly)
        {
            return;
        }
        // Entering water puts out any burn at once, with a splash and a steam puff, and clears
        // stored fire warmth.
        if (IsInWater)
        {
            StoredFireWarmth = 0f;
            if (IsBurning)
            {
                ExtinguishBurn();
                if (_body != null)
                {
                    global::Zalteno.Core.Audio.Sfx.Play(
                        SfxCue.Splash,
                        _body.GlobalPosition + Vector3.Up * 0.5f,
                        1.2f);
                    FireSpotVisual.SpawnSteamPuff(
                        _body.GetTree()?.CurrentScene,
                        _body.GlobalPosition + Vector3.Up * 0.7f,
                        0.85f);
                }
            }
        }
        else
        {
            var rainWet = RainExposure;
            // Snow wetness comes from snowfall plus 35% of the snow cover, limited to 0..1, and is
            // zero under shelter.
            var snowWet = IsSheltered
                ? 0f
                : Mathf.Clamp(WeatherManager.Instance is {} weather
                    ? weather.PlayerSnowIntensity + weather.SnowCover * 0.35f
                    : 0f, 0f, 1f);
            var snowDouse = snowWet * 6.5f;
            // Dousing acts only above 0.35 and removes CurrentBurn at douse per second. Rain of
            // 0.1 with no snow gives 0.8 per second.
            var douse = rainWet * 8.0f + snowDouse;
            if (douse > 0.35f && IsBurning)
            {
                var drain = douse * dt;
                if (CurrentBurn <= drain)
                {
                    ExtinguishBurn();
                    if (_body != null)
                    {
                        global::Zalteno.Core.Audio.Sfx.Play(
                            SfxCue.Splash,
                            _body.GlobalPosition + Vector3.Up * 0.5f,
                            0.5f);
                        FireSpotVisual.SpawnSteamPuff(
                            _body.GetTree()?.CurrentScene,
                            _body.GlobalPosition + Vector3.Up * 0.8f,
                            0.65f);
                    }
                }
                else
                {
                    CurrentBurn -= drain;
                }
            }
        }
        // Standing in fire deals damage scaled by contact and fire resistance, adds pain, and
        // wears worn gear at FireWearInterval steps. It calls Ignite every frame in fire, even
        // when the damage is zero.
        if (_fires.InFire && !IsInWater)
        {
            var touch = DirectFireDamage * _fires.FireContact * FireResistanceFactor * dt;
            if (touch > 0f)
            {
                TakeDamage(touch, true, false, DeathCause.Fire);
                if (BleedingAndPainModelled)
                {
                    CurrentPain = Mathf.Min(100f, CurrentPain + touch * PainFromDamage * DifficultyRules.BleedingAndPainScale);
                }
                if (BankFireWear(ref _fireWearSeconds, dt))
                {
                    _bag?.Perform(InventoryOp.WearWorn, default);
                }
            }
            Ignite();
        }
        // Dry, a burn loses one second of CurrentBurn per second. Soaked, it takes half damage and
        // burns out twice as fast.
        if (IsBurning && !IsInWater)
        {
            var burnDamage = BurnDamagePerSecond * FireResistanceFactor * dt;
            var burnDrain = dt;
            if (IsSoaked)
            {
                burnDamage *= 0.5f;
                burnDrain = dt * 2f;
            }
            TakeDamage(
                burnDamage,
                cause:DeathCause.Burn);
            if (BleedingAndPainModelled)
            {
                CurrentPain = Mathf.Min(100f, CurrentPain + burnDamage * PainFromDamage * DifficultyRules.BleedingAndPainScale);
            }
            if (CurrentBurn <= burnDrain)
            {
                ExtinguishBurn();
            }
            else
            {
                CurrentBurn -= burnDrain;
                _burnSpreadTimer -= dt;
                if (_burnSpreadTimer <= 0.0f && _body != null && _body.IsInsideTree())
                {
                    // A burning player sends a heat pulse into the fire field every 0.85 seconds
                    // while the body is in the tree.
                    _burnSpreadTimer = 0.85f;
                    FireField.Current?.RequestHeatPulse(
                        _body.GlobalPosition + Vector3.Up * 0.45f,
                        heat:1.45f,
                        radius:1.55f);
                }
            }
        }
        IsOverheating = ScreenFxModel.Overheating(EffectiveTemperatureC, IsOverheating);
        if (EffectiveTemperatureC > HeatDamageThresholdC && !IsInWater)
        {
            // Heat damage grows with each degree above the threshold and also drains thirst at
            // twice the normal rate, at 5% of that on Easy.
            var heatDamage = (EffectiveTemperatureC - HeatDamageThresholdC) * HeatDamagePerDegree * FireResistanceFactor * dt;
            TakeDamage(heatDamage, cause:DeathCause.ExtremeHeat);
            var runScale = DifficultyRules.Active == Difficulty.Easy ? 0.05f : 1.0f;
            CurrentThirst = Mathf.Max(0f, CurrentThirst - ThirstDrain * 2.0f * runScale * dt);
        }
        if (EffectiveTemperatureC < FreezingDamageThresholdC && !IsInWater)
        {
            // Cold damage grows with each degree below the threshold and is not reduced by fire
            // resistance. Shivering burns hunger at 1.5× HungerDrain, taken from both target and
            // current.
            var freezeDamage = (FreezingDamageThresholdC - EffectiveTemperatureC) * FreezingDamagePerDegree * dt;
            TakeDamage(freezeDamage, cause:DeathCause.Hypothermia);
            var runScale = DifficultyRules.Active == Difficulty.Easy ? 0.05f : 1.0f;
            var burnedCalories = HungerDrain * 1.5f * runScale * dt;
            TargetHunger = Mathf.Max(0f, TargetHunger - burnedCalories);
            _currentHunger = Mathf.Max(0f, _currentHunger - burnedCalories);
        }
    }
    /// <summary>
    /// The forced reading lasts only until the next UpdateShelter refresh replaces _fires.
    /// </summary>
    internal void ForceFireReading(FireWarmth.Reading reading) => _fires = reading;
    public float CabinWarmth { get; private set; }
    /// <summary>
    /// Recovering means natural healing has a positive pace and health is not yet full.
    /// </summary>
    public bool IsRecovering { get { return NaturalHealPace() > 0f && CurrentHealth < MaxHealth; } }
    /// <summary>Health regained per second right now; 0 whenever
    /// `SimulateNaturalHealing` would not heal.</summary>
    public float NaturalHealPace()
    {
        if (IsDead || _sinceHarmed < NaturalHealDelay || IsBurning || IsStarving || IsParched)
        {
            return 0f;
        }
        if (BleedingAndPainModelled)
        {
            if (IsBleeding || CurrentPain > NaturalHealPainCeiling) return 0f;
        }
        // The pace ramps in after the delay: with a delay of 5, a ramp of 10 and 10 seconds since
        // harm, the ramp factor is 0.5.
        var ramp = NaturalHealRamp > 0.0f? Mathf.Clamp((_sinceHarmed - NaturalHealDelay) / NaturalHealRamp, 0f, 1f): 1f;
        // How well fed the player is comes from the lower of the hunger and thirst fractions. A
        // fed level of 0.5 with a hungry share of 0.25 gives a multiplier of 0.625.
        var fed = NeedsModelled ? Mathf.Min(CurrentHunger / Mathf.Max(MaxHunger, 1f), CurrentThirst / Mathf.Max(MaxThirst, 1f)) : 1f;
        return NaturalHealRate * ramp * Mathf.Lerp(NaturalHealHungryShare, 1f, Mathf.Clamp(fed, 0f, 1f));
    }
    /// <summary>
    /// Counts time since harm, then heals at the current pace. The target is raised with health so
    /// the fill logic in SimulateNeeds does not pull health back down.
    /// </summary>
    private void SimulateNaturalHealing(float dt)
    {
        _sinceHarmed += dt;
        var rate = NaturalHealPace();
        if (rate <= 0f || _currentHealth >= MaxHealth)
        {
            return;
        }
        _currentHealth = Mathf.Min(MaxHealth, _currentHealth + rate * dt);
        TargetHealth = Mathf.Max(TargetHealth, _currentHealth);
    }
    /// <summary>
    /// While asleep, heals, restores sanity and restores stamina in proportion to the in-game hours
    /// that pass. Unlike natural healing, sleep healing has no delay since the last harm.
    /// </summary>
    private void SimulateSleep(float dt)
    {
        if (!IsAsleep || IsDead || TimeManager.Instance is not {} sleepClock)
        {
            return;
        }
        // In-game hours that pass this frame.
        var gameHours = (float)(dt * sleepClock.InGameSecondsPerRealSecond / 3600.0);
        // Sleep heals only when nothing else would stop natural healing.
        if (!IsBurning && !IsStarving && !IsParched
            && !(BleedingAndPainModelled && (IsBleeding || CurrentPain > NaturalHealPainCeiling))
            && _currentHealth < MaxHealth)
        {
            // The same fed multiplier as NaturalHealPace, so a hungry or thirsty sleeper heals
            // more slowly.
            var fed = NeedsModelled ? Mathf.Min(CurrentHunger / Mathf.Max(MaxHunger, 1f), CurrentThirst / Mathf.Max(MaxThirst, 1f)) : 1f;
            var regained = SleepHealthPerHour * gameHours * Mathf.Lerp(NaturalHealHungryShare, 1f, Mathf.Clamp(fed, 0f, 1f));
            _currentHealth = Mathf.Min(MaxHealth, _currentHealth + regained);
            TargetHealth = Mathf.Max(TargetHealth, _currentHealth);
        }
        // Nearby mobs block sleep's sanity gain, but not its healing or stamina.
        if (!_hasMobsNearby)
        {
            AdjustSanity(SleepSanityPerHour * gameHours);
        }
        if (CurrentStamina < MaxStamina)
        {
            RestoreStamina(SleepStaminaPerHour * gameHours);
        }
    }
    /// <summary>
    /// Runs at most every 0.2 seconds. It refreshes the fire reading before any physics check, so
    /// that reading stays current even when no space state is available. In that case the shelter
    /// fields keep their old values.
    /// </summary>
    private void UpdateShelter(float dt)
    {
        _shelterTimer -= dt;
        if (_shelterTimer > 0.0f || _body == null || !_body.IsInsideTree())
        {
            return;
        }
        _shelterTimer = 0.2f;
        _fires = FireWarmth.Around(_body);
        if (_body.GetWorld3D()?.DirectSpaceState is not {} space)
        {
            return;
        }
        if (WeatherManager.IsInDungeon(_body.GlobalPosition))
        {
            IsSheltered = IsIndoors = true;
            IndoorShare = 1f;
            return;
        }
        if (_body.CurrentSeat is {Heated:true})
        {
            IsSheltered = IsIndoors = true;
            IndoorShare = 1f;
            return;
        }
        // From eye height, a ray 25 m straight up decides shelter. Eight horizontal rays of 14 m
        // then measure how enclosed the spot is.
        var eye = _body.GlobalPosition + Vector3.Up * 1.7f;
        IsSheltered = Rays.Cast(space, eye, eye + Vector3.Up * 25f, 8257u, default(Rid), false).Collided;
        if (!IsSheltered)
        {
            IsIndoors = false;
            IndoorShare = 0f;
            return;
        }
        const int rays = 8;
        var hits = 0;
        for (var i = 0; i < rays; i++)
        {
            var angle = i * Mathf.Tau / rays;
            var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            if (Rays.Cast(space, eye, eye + direction * 14f, 8257u, default(Rid), false).Collided)
            {
                hits++;
            }
        }
        // The hit fraction goes through a smoothstep between 0.45 and 0.85. With 5 of 8 hits the
        // share is about 0.41, so the player is not indoors. With 6 of 8 it is about 0.84, so they
        // are. Three or fewer hits give 0.
        IndoorShare = Mathf.SmoothStep(0.45f, 0.85f, hits / (float)rays);
        IsIndoors = IndoorShare >= 0.5f;
    }
    /// <summary>Where the last hit landed and how fast, recorded by
    /// <see cref="RecordHit"/>.</summary>
    public Vector3 LastHitPoint { get; private set; }
    public Vector3 LastHitVelocity { get; private set; }
    /// <summary>
    /// Stores the impact and sets _hitRecorded so the hit is marked as pending.
    /// </summary>
    public void RecordHit(Vector3 point, Vector3 velocity)
    {
        LastHitPoint = point;
        LastHitVelocity = velocity;
        _hitRecorded = true;
    }
    /// <summary>
    /// Looks up the body and inventory on first use. Armour reduces damage as 25 / (25 + armour):
    /// an armour of 25 gives 0.5, 75 gives 0.25, and no armour gives 1.
    /// </summary>
    public float ArmourFactor
    {
        get
        {
            _body ??= GetParent() as PlayerController;
            _bag ??= _body?.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
            var armour = _bag?.ArmourTotal ?? 0f;
            return armour <= 0.0f ? 1.0f : 25.0f / (25.0f + armour);
        }
    }
    /// <summary>0..1 multiplier on fire, burn and heat damage from worn
    /// fire-resistant gear; 1.0 means no protection.</summary>
    public float FireResistanceFactor
    {
        // A protection of 60 gives 0.25.
        get
        {
            _body ??= GetParent() as PlayerController;
            _bag ??= _body?.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
            var protection = _bag?.FireResistanceTotal ?? 0f;
            // Same shape as armour, with 20 as the half-protection point.
            return protection <= 0.0f ? 1.0f : 20f / (20f + protection);
        }
    }
    /// <summary>
    /// Clothing warmth falls from 100% when dry to 35% when fully wet: a warmth of 10 at a wetness
    /// of 0.5 gives 6.75.
    /// </summary>
    public float ClothingWarmth
    {
        get
        {
            _body ??= GetParent() as PlayerController;
            _bag ??= _body?.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
            var baseWarmth = _bag?.WarmthTotal ?? 0f;
            if (baseWarmth <= 0f) return 0f;
            var wetness = WetnessFraction;
            var scale = Mathf.Lerp(1.0f, 0.35f, wetness);
            return baseWarmth * scale;
        }
    }
    /// <summary>
    /// Ignores hits of zero or less, hits on a player already at zero health, and hits on a non-bot
    /// player before the world releases them. Armour reduces the amount, and any reduction wears
    /// worn gear. Pain and bleeding come from the reduced amount and are capped at 100.
    /// </summary>
    public void TakeHit(float amount, string? source = null, DeathCause? cause = null)
    {
        if (amount <= 0.0f || CurrentHealth <= 0.0f || (_body?.IsBot != true && WorldRuntime.Current is {IsPlayerReleased:false}))
        {
            return;
        }
        if (!string.IsNullOrWhiteSpace(source))
        {
            LastAttacker = source;
        }
        // An explicit cause takes priority. Otherwise known source names map to their causes, and
        // anything else becomes a creature cause named by the source or the last attacker.
        var deathCause = cause ?? (source switch {"Falling Tree" => DeathCause.FallingTree, "Explosion" => DeathCause.Explosion, "Vehicle" => DeathCause.Vehicle, _ => DeathCause.FromCreature(source ?? LastAttacker)});
        var buffered = amount * ArmourFactor;
        if (buffered < amount)
        {
            _bag?.Perform(InventoryOp.WearWorn, default);
        }
        if (BleedingAndPainModelled)
        {
            var scale = DifficultyRules.BleedingAndPainScale;
            CurrentPain = Mathf.Min(100f, CurrentPain + buffered * PainFromDamage * scale);
            CurrentBleeding = Mathf.Min(100f, CurrentBleeding + buffered * BleedFromDamage * scale);
        }
        TakeDamage(buffered, cause:deathCause);
    }
    /// <summary>Fall damage: records the impact, wears armour on hard landings,
    /// adds pain and bleeding, and counts falls the player survives.</summary>
    public void TakeFallDamage(float amount, float fallSpeed, Vector3? impactPoint = null)
    {
        if (amount <= 0f || CurrentHealth <= 0f || (_body?.IsBot != true && WorldRuntime.Current is {IsPlayerReleased:false}))
        {
            return;
        }
        // The recorded impact velocity keeps 35% of the body's horizontal speed and points down at
        // the fall speed.
        RecordHit(impactPoint ?? _body?.GlobalPosition ?? Vector3.Zero, _body != null ? new Vector3(_body.Velocity.X * 0.35f, -Mathf.Max(fallSpeed, 0f), _body.Velocity.Z * 0.35f) : Vector3.Down * Mathf.Max(fallSpeed, 0f));
        // Fall damage skips armour. Landings of 10 or more still wear worn gear.
        if (amount >= 10f)
        {
            _bag?.Perform(InventoryOp.WearWorn, default);
        }
        if (BleedingAndPainModelled)
        {
            var scale = DifficultyRules.BleedingAndPainScale;
            CurrentPain = Mathf.Min(100f, CurrentPain + amount * PainFromDamage * 0.8f * scale);
            // Falls dealing 25 or more also bleed, based on the amount over 20: a 30-point fall
            // adds 10 × BleedFromDamage × 0.5 × scale.
            if (amount >= 25f)
            {
                CurrentBleeding = Mathf.Min(100f, CurrentBleeding + (amount - 20f) * BleedFromDamage * 0.5f * scale);
            }
        }
        TakeDamage(amount, cause:DeathCause.Fall);
        // Only an authoritative, non-bot player who survives has the fall counted, using a height
        // derived from the fall speed with a gravity of 9.8.
        if (CurrentHealth > 0f && _body is {IsAuthority:true, IsBot:false})
        {
            var height = FallDamage.FallHeightForSpeed(fallSpeed, 9.8f);
            Stats.CharacterStatsTracker.Current?.RecordFallSurvived(height);
        }
    }
}
