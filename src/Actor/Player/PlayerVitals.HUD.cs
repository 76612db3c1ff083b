using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.App;
using Zalteno.Core.Client.ScreenFx;
using Zalteno.Core.Combat;
using Zalteno.Core.Items;

using Zalteno.Core.Audio;
using Zalteno.Core.World;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Weather;
using Zalteno.Core.Vehicles;

namespace Zalteno.Core.Actor.Player;

public partial class PlayerVitals
{
    /// <summary>
    /// Steps wetness and body temperature: shelter and ground heat, the weather at the
    /// player (or a heated seat's cabin air), warmth stored from nearby fires, worn
    /// clothing, and the freezing and overheating flags that follow from them.
    /// </summary>
    internal void SimulateWetness(float dt)
    {
        // Flying skips wetness and temperature entirely, leaving the last values in place.
        if (_body is null || _body.Medium == PlayerController.MovementMedium.Fly) return;

        UpdateShelter(dt);
        UpdateGroundHeat(dt);

        var weather = WeatherManager.Instance;
        var sample = weather?.AtPlayer ?? WeatherSample.Default;
        float open = IsSheltered ? 0f : 1f;

        bool heatedSeat = _body.CurrentSeat is { Heated: true };
        float airC = heatedSeat ? _body.CurrentSeat.Vehicle.CabinAirC(sample.TemperatureC) : sample.TemperatureC;
        // This is zero whenever the player is not in a heated seat.
        CabinWarmth = heatedSeat ? _body.CurrentSeat.Vehicle.CabinHeat : 0f;

        // Water takes stored fire heat at once; away from a fire it drains in ninety seconds.
        if (IsInWater)
            StoredFireWarmth = 0f;
        else if (_fires.Warmth > 0.05f)
            StoredFireWarmth = Mathf.MoveToward(StoredFireWarmth, _fires.Warmth * MaxStoredFireWarmth, 3f * dt);
        else if (StoredFireWarmth > 0f)
            StoredFireWarmth = Mathf.MoveToward(StoredFireWarmth, 0f, MaxStoredFireWarmth / 90f * dt);

        var exposure = new WetnessModel.Exposure(
            _body.Medium == PlayerController.MovementMedium.Water,
            _body.IsWading,
            (weather?.PlayerRainIntensity ?? 0f) * open,
            (weather?.PlayerSnowIntensity ?? 0f) * open,
            airC,
            heatedSeat ? 0f : Mathf.Lerp(weather?.PlayerWindEffectiveSpeed ?? sample.WindSpeed, 0f, IndoorShare),
            sample.Humidity,
            _fires.Warmth);
        CurrentWetness = WetnessModel.Step(CurrentWetness, in exposure, dt);
        IsSoaked = WetnessModel.Soaked(CurrentWetness, IsSoaked);

        // Indoors, the felt temperature moves from wind chill toward plain air temperature. Ground
        // heat adds on top, except in a heated seat, where cabin air alone counts.
        float feltC = heatedSeat ? airC : Mathf.Lerp(sample.FeelsLikeC, sample.TemperatureC, IndoorShare) + GroundHeatC;
        EffectiveTemperatureC = ScreenFxModel.EffectiveTemperature(feltC, WetnessFraction, _fires.Warmth, _fires.HoldingFire, IsBurning ? 1f : 0f, ClothingWarmth, StoredFireWarmth);
        // Attuned players feel only between 4 and 29 degrees, whatever the conditions.
        if (IsAttuned)
            EffectiveTemperatureC = Mathf.Clamp(EffectiveTemperatureC, 4f, 29f);
        IsFreezing = ScreenFxModel.Freezing(EffectiveTemperatureC, IsFreezing);
        IsOverheating = ScreenFxModel.Overheating(EffectiveTemperatureC, IsOverheating);
    }

    /// <summary>
    /// Steps what the elements do to the body: water and rain putting out a burn,
    /// standing in a fire, burning, and damage from extreme heat or cold.
    /// </summary>
    internal void SimulateElements(float dt)
    {
        // Unlike wetness, this still runs when there is no body; only flying stops it.
        if (_body is not null && _body.Medium == PlayerController.MovementMedium.Fly) return;

        if (IsInWater)
        {
            StoredFireWarmth = 0f;
            if (IsBurning)
            {
                ExtinguishBurn();
                if (_body is not null)
                    Sfx.Play(SfxCue.Splash, _body.GlobalPosition + Vector3.Up * 0.5f, 1.2f);
            }
        }
        else
        {
            float rain = RainExposure;
            if (rain > 0.05f && IsBurning)
            {
                // Rain eats into the burn at eight burn-seconds per second at full intensity. With
                // rain at 0.5 and dt 0.1, 0.4 is removed.
                float doused = rain * 8f * dt;
                // If the rain covers what is left of the burn, it is put out with a softer splash
                // instead of leaving a tiny remainder.
                if (CurrentBurn <= doused)
                {
                    ExtinguishBurn();
                    if (_body is not null)
                        Sfx.Play(SfxCue.Splash, _body.GlobalPosition + Vector3.Up * 0.5f, 0.5f);
                }
                else
                {
                    CurrentBurn -= doused;
                }
            }
        }

        if (_fires.InFire && !IsInWater)
        {
            float scorch = DirectFireDamage * _fires.FireContact * FireResistanceFactor * dt;
            if (scorch > 0f)
            {
                TakeDamage(scorch, notify: true, shake: false, cause: DeathCause.Fire);
                if (BleedingAndPainModelled)
                    CurrentPain = Mathf.Min(100f, CurrentPain + scorch * PainFromDamage);
                _bag?.Perform(InventoryOp.WearWorn, default, default, 0);
            }
            // Each tick in the fire refreshes the burn, so it keeps going while the player stands
            // in it.
            Ignite(6f);
        }

        if (IsBurning && !IsInWater)
        {
            float burn = BurnDamagePerSecond * FireResistanceFactor * dt;
            float spent = dt;
            // Soaked means half damage, and the remaining burn is used up twice as fast.
            if (IsSoaked)
            {
                // A soaked body burns at half the damage, and the burn runs out twice as fast.
                burn *= 0.5f;
                spent = dt * 2f;
            }
            TakeDamage(burn, notify: false, shake: false, cause: DeathCause.Burn);
            if (BleedingAndPainModelled)
                CurrentPain = Mathf.Min(100f, CurrentPain + burn * PainFromDamage);
            if (CurrentBurn <= spent) ExtinguishBurn();
            else CurrentBurn -= spent;
        }

        // The overheating flag is re-evaluated here as well, from the temperature the last wetness
        // step left.
        IsOverheating = ScreenFxModel.Overheating(EffectiveTemperatureC, IsOverheating);
        if (EffectiveTemperatureC > HeatDamageThresholdC && !IsInWater)
        {
            float heat = (EffectiveTemperatureC - HeatDamageThresholdC) * HeatDamagePerDegree * FireResistanceFactor * dt;
            TakeDamage(heat, notify: false, shake: false, cause: DeathCause.ExtremeHeat);
            // The default difficulty drains thirst at only 5% of the normal pace. Any other
            // difficulty uses the full pace.
            float pace = DifficultyRules.Active == default ? 0.05f : 1f;
            CurrentThirst = Mathf.Max(0f, CurrentThirst - ThirstDrain * 2f * pace * dt);
        }
        if (EffectiveTemperatureC < FreezingDamageThresholdC && !IsInWater)
        {
            float cold = (FreezingDamageThresholdC - EffectiveTemperatureC) * FreezingDamagePerDegree * dt;
            TakeDamage(cold, notify: false, shake: false, cause: DeathCause.Hypothermia);
            float pace = DifficultyRules.Active == default ? 0.05f : 1f;
            float hunger = HungerDrain * 1.5f * pace * dt;
            // Both the target and the current hunger drop, so a pending meal cannot quietly refill
            // what the cold took.
            TargetHunger = Mathf.Max(0f, TargetHunger - hunger);
            _currentHunger = Mathf.Max(0f, _currentHunger - hunger);
        }
    }

    /// <summary>Heat a heated vehicle seat's cabin gives the player; 0 outside one.</summary>
    public float CabinWarmth { get; private set; }

    /// <summary>Whether health is currently coming back on its own.</summary>
    public bool IsRecovering => NaturalHealPace() > 0f && CurrentHealth < MaxHealth;

    /// <summary>
    /// Health regained per second while awake: nothing until a while after the last harm,
    /// or while burning, starving, parched, bleeding or in strong pain; then ramping up,
    /// and slower the emptier hunger and thirst are.
    /// </summary>
    public float NaturalHealPace()
    {
        if (IsDead || _sinceHarmed < NaturalHealDelay || IsBurning || IsStarving || IsParched) return 0f;
        if (BleedingAndPainModelled && (IsBleeding || CurrentPain > NaturalHealPainCeiling)) return 0f;

        // A ramp of zero or less means full pace right after the delay. Otherwise, with a delay of
        // 10 and a ramp of 20, the pace is half at 20 seconds after harm.
        float ramp = NaturalHealRamp > 0f
            ? Mathf.Clamp((_sinceHarmed - NaturalHealDelay) / NaturalHealRamp, 0f, 1f)
            : 1f;
        float fed = NeedsModelled
            ? Mathf.Min(CurrentHunger / Mathf.Max(MaxHunger, 1f), CurrentThirst / Mathf.Max(MaxThirst, 1f))
            : 1f;
        // With empty hunger or thirst, healing runs at NaturalHealHungryShare of the rate. The
        // fuller need does not help; the emptier one decides.
        return NaturalHealRate * ramp * Mathf.Lerp(NaturalHealHungryShare, 1f, Mathf.Clamp(fed, 0f, 1f));
    }

    private void SimulateNaturalHealing(float dt)
    {
        // The timer advances even when no healing happens, so the delay keeps counting during a
        // block.
        _sinceHarmed += dt;
        float pace = NaturalHealPace();
        if (pace <= 0f || _currentHealth >= MaxHealth) return;

        _currentHealth = Mathf.Min(MaxHealth, _currentHealth + pace * dt);
        // The pending target is raised too, so it never sits below the healed value.
        TargetHealth = Mathf.Max(TargetHealth, _currentHealth);
    }

    /// <summary>
    /// While asleep, restores health, sanity (only with no creatures nearby) and stamina
    /// per in-game hour slept.
    /// </summary>
    private void SimulateSleep(float dt)
    {
        if (!IsAsleep || IsDead) return;
        var time = TimeManager.Instance;
        if (time is null) return;

        // This converts real seconds into in-game hours. At 60 in-game seconds per real second, 1
        // s of dt is 1/60 hour.
        float hours = (float)(dt * time.InGameSecondsPerRealSecond / 3600d);

        bool hurting = IsBurning || IsStarving || IsParched
            || (BleedingAndPainModelled && (IsBleeding || CurrentPain > NaturalHealPainCeiling));
        // Sleep healing is blocked by the same conditions as awake healing, but there is no harm
        // delay.
        if (!hurting && _currentHealth < MaxHealth)
        {
            float fed = NeedsModelled
                ? Mathf.Min(CurrentHunger / Mathf.Max(MaxHunger, 1f), CurrentThirst / Mathf.Max(MaxThirst, 1f))
                : 1f;
            float healed = SleepHealthPerHour * hours * Mathf.Lerp(NaturalHealHungryShare, 1f, Mathf.Clamp(fed, 0f, 1f));
            _currentHealth = Mathf.Min(MaxHealth, _currentHealth + healed);
            TargetHealth = Mathf.Max(TargetHealth, _currentHealth);
        }

        // Sanity comes back only with no creatures nearby. Health and stamina come back
        // regardless.
        if (!_hasMobsNearby)
            AdjustSanity(SleepSanityPerHour * hours);

        if (CurrentStamina < MaxStamina)
            RestoreStamina(SleepStaminaPerHour * hours);
    }

    /// <summary>
    /// A few times a second, reads the fires around the player and probes for a roof
    /// overhead and walls around to tell sheltered and indoors apart.
    /// </summary>
    private void UpdateShelter(float dt)
    {
        _shelterTimer -= dt;
        if (_shelterTimer > 0f || _body is null) return;
        // The probes run at most five times a second. The fires are read before the space check,
        // so warmth still updates without a physics space.
        _shelterTimer = 0.2f;

        _fires = FireWarmth.Around(_body);

        var space = _body.GetWorld3D()?.DirectSpaceState;
        if (space is null) return;

        // A heated seat counts as fully indoors without any probing.
        if (_body.CurrentSeat is { Heated: true })
        {
            IsSheltered = true;
            IsIndoors = true;
            IndoorShare = 1f;
            return;
        }

        Vector3 head = _body.GlobalPosition + Vector3.Up * 1.7f;
        IsSheltered = Rays.Cast(space, head, head + Vector3.Up * 25f, 8257u, default, false).Collided;
        // With no roof, walls are not probed, and open ground is never indoors.
        if (!IsSheltered)
        {
            IsIndoors = false;
            IndoorShare = 0f;
            return;
        }

        int walls = 0;
        for (int i = 0; i < 8; i++)
        {
            float angle = i * Mathf.Tau / 8f;
            var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            if (Rays.Cast(space, head, head + direction * 14f, 8257u, default, false).Collided)
                walls++;
        }
        // Five to eight of the eight rays hitting maps onto the 0.45–0.85 band. For example, 4
        // walls gives 0.5, then t = 0.125 and a share of about 0.04, so not indoors. 6 walls gives
        // t = 0.75 and a share of about 0.84, so indoors. 8 walls gives 1.
        IndoorShare = Mathf.SmoothStep(0.45f, 0.85f, walls / 8f);
        IsIndoors = IndoorShare >= 0.5f;
    }

    /// <summary>Where the last recorded hit landed.</summary>
    public Vector3 LastHitPoint { get; private set; }

    /// <summary>The velocity recorded with the last hit.</summary>
    public Vector3 LastHitVelocity { get; private set; }

    /// <summary>Records where the last hit landed and the velocity it came with.</summary>
    public void RecordHit(Vector3 point, Vector3 velocity) { LastHitPoint = point; LastHitVelocity = velocity; _hitRecorded = true; }

    /// <summary>
    /// The multiplier a creature's hit is taken at, from the armour being worn:
    /// 1 with none, and less by the 25/(25+armour) curve the more is worn.
    /// </summary>
    public float ArmourFactor
    {
        get
        {
            // Inventory and body are resolved lazily, so this works even before the first tick.
            _body ??= GetParent() as PlayerController;
            _bag ??= _body?.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
            float armour = _bag?.ArmourTotal ?? 0f;
            // 0 or less means the hit is taken in full. With 25 armour the factor is 25/50 = 0.5,
            // and with 75 it is 0.25. It never reaches 0.
            return armour <= 0f ? 1f : 25f / (25f + armour);
        }
    }

    /// <summary>
    /// How much of an incoming fire reaches through, from the worn pieces' total
    /// fire resistance: 1 with none, and less by the 20/(20+total) curve, on a
    /// separate channel from worn armour.
    /// </summary>
    public float FireResistanceFactor
    {
        get
        {
            _body ??= GetParent() as PlayerController;
            _bag ??= _body?.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
            float resistance = _bag?.FireResistanceTotal ?? 0f;
            // Same curve on its own channel, with 20 as the midpoint. A resistance of 20 halves
            // fire, burn and heat damage, and 60 leaves a quarter.
            return resistance <= 0f ? 1f : 20f / (20f + resistance);
        }
    }

    /// <summary>
    /// The body heat worn gear holds in: the worn pieces' total warmth, reduced
    /// by wetness down to 35% of it when fully soaked (<see cref="WetnessModel"/>).
    /// </summary>
    public float ClothingWarmth
    {
        get
        {
            _body ??= GetParent() as PlayerController;
            _bag ??= _body?.GetNodeOrNull<PlayerInventory>(Interned.Path("Inventory"));
            float warmth = _bag?.WarmthTotal ?? 0f;
            // Wetness scales the warmth linearly from 100% when dry to 35% when soaked. At half
            // wet, 10 warmth gives 6.75.
            return warmth <= 0f ? 0f : warmth * Mathf.Lerp(1f, 0.35f, WetnessFraction);
        }
    }

    /// <summary>
    /// A hit from a creature or hazard: taken through worn armour (which wears the
    /// armour down), adding pain and bleeding when those are modelled, and attributed
    /// to its source as the cause of death.
    /// </summary>
    public void TakeHit(float amount, string source = null)
    {
        if (amount <= 0f || CurrentHealth <= 0f) return;
        // No damage is taken while the world has not yet released the player.
        if (WorldRuntime.Current is { IsPlayerReleased: false }) return;
        if (!string.IsNullOrWhiteSpace(source)) LastAttacker = source;

        // Known hazard names map to fixed causes. Any other source, or the last attacker when it
        // is null, is read as a creature.
        var cause = source switch
        {
            "Falling Tree" => DeathCause.FallingTree,
            "Explosion"    => DeathCause.Explosion,
            "Vehicle"      => DeathCause.Vehicle,
            _              => DeathCause.FromCreature(source ?? LastAttacker),
        };

        float effective = amount * ArmourFactor;
        // Armour wears only when it actually reduced the hit. With no armour, the factor is 1 and
        // nothing is worn.
        if (effective < amount)
            _bag?.Perform(InventoryOp.WearWorn, default, default, 0);
        if (BleedingAndPainModelled)
        {
            CurrentPain = MathF.Min(100f, CurrentPain + effective * PainFromDamage);
            CurrentBleeding = MathF.Min(100f, CurrentBleeding + effective * BleedFromDamage);
        }
        TakeDamage(effective, notify: true, shake: true, cause: cause);
    }

    /// <summary>
    /// Applies a list of effects. Over-time effects are computed on top of the target stats
    /// so that applying multiple drink portions stacks smoothly without clamping out previous heals.
    /// </summary>
    public void Apply(IReadOnlyList<ItemEffect> effects, bool overTime = false)
    {
        foreach (var e in effects)
        {
            switch (e.Stat)
            {
                case VitalStat.Health:
                    // A harmful bonus (a novelty made to bite a gullible player) is dealt,
                    // not negated into a heal.
                    if (e.Amount >= 0f)
                    {
                        // A portion builds on whichever is higher, the current value or what is
                        // already pending. Then a second drink stacks on the first rather than
                        // restarting from the current value. The result is capped at the maximum.
                        if (overTime) TargetHealth = Mathf.Min(MaxHealth, Mathf.Max(_currentHealth, TargetHealth) + e.Amount);
                        else Heal(e.Amount);
                    }
                    else
                    {
                        // A negative health amount is dealt as damage rather than becoming a heal.
                        TakeDamage(-e.Amount, notify: true, shake: true);
                    }
                    break;
                case VitalStat.Stamina:
                    if (e.Amount >= 0f) { if (overTime) TargetStamina = Mathf.Min(MaxStamina, Mathf.Max(_currentStamina, TargetStamina) + e.Amount); else RestoreStamina(e.Amount); }
                    else ConsumeStamina(-e.Amount);
                    break;
                case VitalStat.Sanity: 
                    // A negative sanity amount, or any amount when not over time, adjusts sanity
                    // at once.
                    if (overTime && e.Amount >= 0f) TargetSanity = Mathf.Min(MaxSanity, Mathf.Max(_currentSanity, TargetSanity) + e.Amount); 
                    else AdjustSanity(e.Amount); 
                    break;
                case VitalStat.Hunger: 
                    if (overTime) TargetHunger = Mathf.Clamp(Mathf.Max(_currentHunger, TargetHunger) + e.Amount, 0f, MaxHunger);
                    else CurrentHunger = Mathf.Clamp(CurrentHunger + e.Amount, 0f, MaxHunger); 
                    break;
                case VitalStat.Thirst: 
                    if (overTime) TargetThirst = Mathf.Clamp(Mathf.Max(_currentThirst, TargetThirst) + e.Amount, 0f, MaxThirst);
                    else CurrentThirst = Mathf.Clamp(CurrentThirst + e.Amount, 0f, MaxThirst);
                    break;
                case VitalStat.Bleeding:
                    if (BleedingAndPainModelled) CurrentBleeding = Mathf.Clamp(CurrentBleeding + e.Amount, 0f, 100f);
                    else if (overTime) TargetHealth = Mathf.Min(MaxHealth, Mathf.Max(_currentHealth, TargetHealth) + -e.Amount * SendInterval);
                    else Heal(-e.Amount * SendInterval);
                    break;
                case VitalStat.Pain:
                    if (BleedingAndPainModelled) CurrentPain = Mathf.Clamp(CurrentPain + e.Amount, 0f, 100f);
                    else if (overTime) TargetSanity = Mathf.Min(MaxSanity, Mathf.Max(_currentSanity, TargetSanity) + -e.Amount * 0.5f);
                    else AdjustSanity(-e.Amount * 0.5f);
                    break;
            }
        }
        NotifyChange();
    }

    /// <summary>
    /// Returns how fast one stat moves while a consumable is being used: the item's own
    /// intake rate when it sets one, else a rate by its tags, else the base fill rate
    /// for the stat.
    /// </summary>
    public float GetConsumableRate(ItemDefinition? item, VitalStat stat)
    {
        // Explicit designer override takes precedence entirely.
        if (item?.IntakeRate is float r && r > 0) return r;

        // The groups are tried in order and the first match wins. A "drink" tag therefore outranks
        // "food" on the same item.
        if (item != null)
        {
            // Explicit functional tag match for fluids and foods.
            if (HasTag(item, "drink"))
                return stat switch
                {
                    VitalStat.Thirst => 18f,
                    _ => 15f,
                };
            if (HasTag(item, "forage") || HasTag(item, "snack") || HasTag(item, "fruit"))
                return stat switch
                {
                    VitalStat.Hunger => 12f,
                    VitalStat.Thirst => 12f,
                    _ => 10f,
                };
            if (HasTag(item, "canned") || HasTag(item, "soup"))
                return stat switch
                {
                    VitalStat.Hunger => 7f,
                    VitalStat.Health => 2f,
                    VitalStat.Thirst => 10f,
                    _ => 6f,
                };
            if (HasTag(item, "food") || HasTag(item, "meat"))
                return stat switch
                {
                    VitalStat.Hunger => 4f,
                    VitalStat.Health => 1.5f,
                    VitalStat.Thirst => 8f,
                    _ => 5f,
                };
        }

        // Fallbacks based on base filling rates
        return stat switch
        {
            VitalStat.Hunger => HungerFillRate,
            VitalStat.Thirst => ThirstFillRate,
            VitalStat.Health => HealthFillRate,
            VitalStat.Stamina => StaminaFillRate,
            VitalStat.Sanity => SanityFillRate,
            _ => 5f,
        };
    }

    /// <summary>
    /// Whether an item's tag list carries a tag, ignoring case.
    /// </summary>
    private static bool HasTag(ItemDefinition item, string tag)
    {
        for (int i = 0; i < item.Tags.Count; i++)
            if (string.Equals(item.Tags[i], tag, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// Consumes an item. Food and drink are taken over time: each positive effect raises
    /// its stat's target, starting from what is already pending, and is paid out at the
    /// item's rate, while the other effects act at once. Anything else applies all its
    /// effects at once. Returns false when the item would do nothing or there is no room
    /// for it.
    /// </summary>
    public bool Consume(ItemDefinition item)
    {
        bool modelled = IsFoodOrDrink(item);

        if (modelled)
        {
            // At capacity, or with nothing to fill, the item stays in the bag.
            if (IsAtConsumableCapacity) return false;
            // The capacity check comes first, so a full stomach refuses the item even when it
            // would help.
            if (!WouldHelp(item.Effects)) return false;

            var active = new ActiveConsumable(item.Id, item.DisplayName);
            for (var i = 0; i < item.Effects.Count; i++)
            {
                var e = item.Effects[i];
                // Zero or negative amounts act at once and never enter the timed payout. Only
                // positive effects raise targets.
                if (e.Amount <= 0f) { ApplyDirectEffect(e); continue; }
                float rate = GetConsumableRate(item, e.Stat);
                ApplyTargetEffect(e);
                active.Effects.Add(new(e.Stat, e.Amount, rate));
            }
            // An item with only direct effects leaves no active consumable behind.
            if (active.Effects.Count > 0) _activeConsumables.Add(active);
            PlayConsumeCue(IsDrink(item) ? SfxCue.Drink : SfxCue.Eat);
            NotifyChange();
            return true;
        }

        // Anything else - medicine, a novelty, a bare bonus item - acts at once.
        if (!WouldHelp(item.Effects)) return false;
        Apply(item.Effects);
        return true;
    }

    /// <summary>
    /// Applies a raw effect list as a consumable, taken over time like food or drink.
    /// </summary>
    public bool Consume(IReadOnlyList<ItemEffect> effects)
    {
        if (IsAtConsumableCapacity) return false;
        if (!WouldHelp(effects)) return false;

        // Raw effects carry a fixed generic identity and use the base rates, since there is no
        // item to look up.
        var active = new ActiveConsumable("generic_consumable", "Consumable");
        for (var i = 0; i < effects.Count; i++)
        {
            var e = effects[i];
            if (e.Amount <= 0f) { ApplyDirectEffect(e); continue; }
            float rate = GetConsumableRate(null, e.Stat);
            ApplyTargetEffect(e);
            active.Effects.Add(new(e.Stat, e.Amount, rate));
        }
        if (active.Effects.Count > 0) _activeConsumables.Add(active);
        NotifyChange();
        return true;
    }

    private void ApplyTargetEffect(ItemEffect effect)
    {
        float amount = effect.Amount;
        switch (effect.Stat)
        {
            case VitalStat.Hunger:
                // Same stacking rule as in Apply: start from the higher of the current value and
                // the pending target, add the amount, and clamp to 0..MaxHunger. With 40 current,
                // 60 pending and +30, the target becomes 90.
                TargetHunger = Mathf.Clamp(Mathf.Max(_currentHunger, TargetHunger) + amount, 0f, MaxHunger);
                break;
            case VitalStat.Thirst:
                TargetThirst = Mathf.Clamp(Mathf.Max(_currentThirst, TargetThirst) + amount, 0f, MaxThirst);
                break;
            case VitalStat.Health:
                TargetHealth = Mathf.Min(MaxHealth, Mathf.Max(_currentHealth, TargetHealth) + amount);
                break;
            case VitalStat.Stamina:
                TargetStamina = Mathf.Min(MaxStamina, Mathf.Max(_currentStamina, TargetStamina) + amount);
                break;
            case VitalStat.Sanity:
                TargetSanity = Mathf.Min(MaxSanity, Mathf.Max(_currentSanity, TargetSanity) + amount);
                break;
            case VitalStat.Bleeding:
                if (BleedingAndPainModelled)
                    break;
                TargetHealth = Mathf.Min(MaxHealth, Mathf.Max(_currentHealth, TargetHealth) + -amount * SendInterval);
                break;
            case VitalStat.Pain:
                if (BleedingAndPainModelled)
                    break;
                TargetSanity = Mathf.Min(MaxSanity, Mathf.Max(_currentSanity, TargetSanity) + -amount * 0.5f);
                break;
        }
    }

    private void ApplyDirectEffect(ItemEffect effect)
    {
        float amount = effect.Amount;
        switch (effect.Stat)
        {
            case VitalStat.Health:
                if (amount < 0f) TakeDamage(-amount, notify: true, shake: true);
                else Heal(amount);
                break;
            case VitalStat.Stamina:
                if (amount < 0f) ConsumeStamina(-amount);
                else RestoreStamina(amount);
                break;
            case VitalStat.Sanity:
                AdjustSanity(amount);
                break;
            case VitalStat.Hunger:
                CurrentHunger = Mathf.Clamp(CurrentHunger + amount, 0f, MaxHunger);
                break;
            case VitalStat.Thirst:
                CurrentThirst = Mathf.Clamp(CurrentThirst + amount, 0f, MaxThirst);
                break;
            case VitalStat.Bleeding:
                if (BleedingAndPainModelled) CurrentBleeding = Mathf.Clamp(CurrentBleeding + amount, 0f, 100f);
                else Heal(-amount * SendInterval);
                break;
            case VitalStat.Pain:
                if (BleedingAndPainModelled) CurrentPain = Mathf.Clamp(CurrentPain + amount, 0f, 100f);
                else AdjustSanity(-amount * 0.5f);
                break;
        }
    }

    /// <summary>
    /// Clears any currently running consumable drinking/eating active processes
    /// and syncs visual target bars to match current absolute vitals.
    /// </summary>
    public void ResetConsumables()
    {
        // Dropping running consumables discards their pending amounts. Targets are snapped back so
        // the bars show no pending fill.
        _activeConsumables.Clear();
        TargetHunger = CurrentHunger;
        TargetThirst = CurrentThirst;
        TargetHealth = CurrentHealth;
        TargetStamina = CurrentStamina;
        TargetSanity = CurrentSanity;
        NotifyChange();
    }

    /// <summary>
    /// Whether consuming an item would do anything: food and drink need room under the
    /// consumable capacity, and any item needs an effect that helps (see <see cref="WouldHelp(IReadOnlyList{ItemEffect})"/>).
    /// </summary>
    public bool CanConsume(ItemDefinition item) => !(IsFoodOrDrink(item) && IsAtConsumableCapacity) && WouldHelp(item.Effects);

    /// <summary>
    /// Raw effect lists always count as food or drink for the capacity check.
    /// </summary>
    public bool CanConsume(IReadOnlyList<ItemEffect> effects) => !IsAtConsumableCapacity && WouldHelp(effects);

    public static bool IsFoodOrDrink(ItemDefinition item)
    {
        for (var i = 0; i < item.Tags.Count; i++)
        {
            var t = item.Tags[i];
            // This match is case-sensitive, unlike HasTag.
            if (t is "food" or "drink") return true;
        }

        for (var i = 0; i < item.Effects.Count; i++)
        {
            var s = item.Effects[i].Stat;
            if (s is VitalStat.Hunger or VitalStat.Thirst) return true;
        }
        return false;
    }

    public static bool IsDrink(ItemDefinition item)
    {
        for (var i = 0; i < item.Tags.Count; i++)
        {
            var t = item.Tags[i];
            if (t is "drink" or "water" or "beverage") return true;
        }

        for (var i = 0; i < item.Effects.Count; i++)
        {
            var s = item.Effects[i].Stat;
            if (s is VitalStat.Thirst) return true;
        }
        return false;
    }

    /// <summary>
    /// Would applying these effects do anything? Food or drink helps only while hunger or
    /// thirst is short of sated. Otherwise a bonus must fill a stat that has headroom, a
    /// penalty always counts, and bleeding or pain count while there is any to treat.
    /// </summary>
    public bool WouldHelp(IReadOnlyList<ItemEffect> effects)
    {
        bool foodOrDrinkInvolved = false;
        foreach (var e in effects)
        {
            // Only positive hunger or thirst amounts mark the item as food or drink here. A
            // negative one falls through to the second loop, where a penalty counts as helping.
            if (e.Amount <= 0f) continue;
            if (e.Stat == VitalStat.Hunger)
            {
                foodOrDrinkInvolved = true;
                if (!IsSated(_currentHunger, TargetHunger, MaxHunger)) return true;
            }
            else if (e.Stat == VitalStat.Thirst)
            {
                foodOrDrinkInvolved = true;
                if (!IsSated(_currentThirst, TargetThirst, MaxThirst)) return true;
            }
        }

        // Food or drink with every need it fills already sated does nothing.
        if (foodOrDrinkInvolved) return false;

        // The 0.01 margin keeps float drift just under the maximum from counting as room.
        bool healthRoom = Mathf.Max(_currentHealth, TargetHealth) < MaxHealth - 0.01f;
        bool staminaRoom = Mathf.Max(_currentStamina, TargetStamina) < MaxStamina - 0.01f;
        bool sanityRoom = Mathf.Max(_currentSanity, TargetSanity) < MaxSanity - 0.01f;
        foreach (var e in effects)
        {
            bool helps = e.Stat switch
            {
                VitalStat.Health => e.Amount < 0f || healthRoom,
                VitalStat.Stamina => e.Amount < 0f || staminaRoom,
                VitalStat.Sanity => e.Amount < 0f || sanityRoom,
                VitalStat.Hunger => e.Amount < 0f || Mathf.Max(_currentHunger, TargetHunger) < MaxHunger - 0.01f,
                VitalStat.Thirst => e.Amount < 0f || Mathf.Max(_currentThirst, TargetThirst) < MaxThirst - 0.01f,
                VitalStat.Bleeding => BleedingAndPainModelled ? CurrentBleeding > 0.01f : healthRoom,
                VitalStat.Pain => BleedingAndPainModelled ? CurrentPain > 0.01f : sanityRoom,
                _ => false,
            };
            if (helps) return true;
        }
        return false;
    }

    /// <summary>
    /// Whether a need counts as met: its current or pending value has reached the sated
    /// share of its maximum.
    /// </summary>
    private bool IsSated(float current, float target, float max) =>
        Mathf.Max(current, target) >= max * SatedFraction;

    /// <summary>Shorthand for <see cref="CanConsume(ItemDefinition)"/>.</summary>
    public bool WouldHelp(ItemDefinition item) => CanConsume(item);
}
