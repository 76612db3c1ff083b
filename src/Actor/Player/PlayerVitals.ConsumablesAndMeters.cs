/*
 * Keeps the player's vital meters and changes them from item effects, damage, healing, stamina
 * use, sanity shifts, save data and revival. Food and drink go through Consume: non-positive
 * effects land at once, while positive ones raise a Target meter and are recorded with a
 * per-second rate in an entry added to _activeConsumables. Target raises start from the higher of
 * the current and target values, so several items stack on top of gains still pending. When
 * BleedingAndPainModelled is false, bleeding becomes health at ×0.25 and pain becomes sanity at
 * ×0.5, with the sign flipped. Capture and Restore share the same dictionary keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.Combat;
using Zalteno.Core.Audio;
using Zalteno.Core.Items;
using Zalteno.Core.Stats;
using Zalteno.Core.World;

namespace Zalteno.Core.Actor.Player;

public partial class PlayerVitals : Node
{
    /// <summary>
    /// Applies each effect either at once or, with overTime, by raising Target meters. Negative
    /// health and stamina amounts always take effect at once, even with overTime.
    /// </summary>
    public void Apply(IReadOnlyList<ItemEffect> effects, bool overTime = false)
    {
        // Falls back to a factor of 1 when there is no body.
        float treat = _body?.OwnSkillFactor("first_aid", "treatment") ?? 1f;
        foreach (ItemEffect effect in effects)
        {
            float amount = effect.Amount;
            // Only reductions are scaled by the first-aid factor. With a factor of 1.5, bleeding
            // −10 becomes −15, while bleeding +10 stays +10.
            if (amount < 0f && effect.Stat is VitalStat.Bleeding or VitalStat.Pain)
                amount *= treat;
            switch (effect.Stat)
            {
                case VitalStat.Health:
                    // With overTime, the gain stacks on the higher of current and target, capped
                    // at MaxHealth. Current 40, target 55, amount 20 and max 100 give a target of
                    // 75.
                    if (amount >= 0f)
                    { if (overTime) TargetHealth = Mathf.Min(MaxHealth, Mathf.Max(_currentHealth, TargetHealth) + amount); else Heal(amount); }
                    else TakeDamage(-amount);
                    break;
                case VitalStat.Stamina:
                    if (amount >= 0f)
                    { if (overTime) TargetStamina = Mathf.Min(MaxStamina, Mathf.Max(_currentStamina, TargetStamina) + amount); else RestoreStamina(amount); }
                    else ConsumeStamina(-amount);
                    break;
                case VitalStat.Sanity:
                    // A negative sanity amount skips the target path even with overTime and goes
                    // through AdjustSanity at once.
                    if (overTime && amount >= 0f) TargetSanity = Mathf.Min(MaxSanity, Mathf.Max(_currentSanity, TargetSanity) + amount);
                    else AdjustSanity(amount);
                    break;
                case VitalStat.Hunger:
                    // Unlike health and stamina, the overTime path here also takes negative
                    // amounts, which lower the target. The result is clamped to 0..MaxHunger.
                    if (overTime) TargetHunger = Mathf.Clamp(Mathf.Max(_currentHunger, TargetHunger) + amount, 0f, MaxHunger);
                    else CurrentHunger = Mathf.Clamp(CurrentHunger + amount, 0f, MaxHunger);
                    break;
                case VitalStat.Thirst:
                    if (overTime) TargetThirst = Mathf.Clamp(Mathf.Max(_currentThirst, TargetThirst) + amount, 0f, MaxThirst);
                    else CurrentThirst = Mathf.Clamp(CurrentThirst + amount, 0f, MaxThirst);
                    break;
                case VitalStat.Bleeding:
                    // Without the bleeding model, a bleeding reduction becomes healing of −amount
                    // × 0.25. Without the pain model, a pain reduction gives half its size
                    // as sanity, so pain −10 gives sanity +5.
                    if (BleedingAndPainModelled)
                        CurrentBleeding = Mathf.Clamp(CurrentBleeding + amount, 0f, 100f);
                    else if (overTime) TargetHealth = Mathf.Min(MaxHealth, Mathf.Max(_currentHealth, TargetHealth) + -amount * 0.25f);
                    else Heal(-amount * 0.25f);
                    break;
                case VitalStat.Pain:
                    if (BleedingAndPainModelled)
                        CurrentPain = Mathf.Clamp(CurrentPain + amount, 0f, 100f);
                    else if (overTime) TargetSanity = Mathf.Min(MaxSanity, Mathf.Max(_currentSanity, TargetSanity) + -amount * 0.5f);
                    else AdjustSanity(-amount * 0.5f);
                    break;
            }
        }

        // Sends a single notification after every effect has been applied.
        NotifyChange();
    }

    /// <summary>The stat change per second a consumption item is worth on this stat.</summary>
    public float GetConsumableRate(ItemDefinition item, VitalStat stat)
    {
        // A positive IntakeRate on the item always wins. A zero, negative or missing rate falls
        // through to the tag checks.
        if (item?.IntakeRate is { } rate && rate > 0f)
            return rate;

        // Tag groups are tried in order and the first match decides. An item tagged both drink and
        // food uses the drink rates, and a canned item's Sanity effect gets 6.
        if (item != null && HasTag(item, "drink"))
            return stat == VitalStat.Thirst ? 18f : 15f;
        if (item != null && (HasTag(item, "forage") || HasTag(item, "snack") || HasTag(item, "fruit")))
            return stat == VitalStat.Hunger ? 12f : stat == VitalStat.Thirst ? 12f : 10f;
        if (item != null && (HasTag(item, "canned") || HasTag(item, "soup")))
            return stat switch { VitalStat.Hunger => 7f, VitalStat.Health => 2f, VitalStat.Thirst => 10f, _ => 6f };
        if (item != null && (HasTag(item, "food") || HasTag(item, "meat")))
            return stat switch { VitalStat.Hunger => 4f, VitalStat.Health => 1.5f, VitalStat.Thirst => 8f, _ => 5f };

        // Reached for a null item or an item with no matching tag. The configured fill rates
        // apply, and stats without one, such as bleeding and pain, get 5.
        return stat switch
        {
            VitalStat.Hunger => HungerFillRate,
            VitalStat.Thirst => ThirstFillRate,
            VitalStat.Health => HealthFillRate,
            VitalStat.Stamina => StaminaFillRate,
            VitalStat.Sanity => SanityFillRate,
            _ => 5f
        };
    }

    /// <summary>
    /// Compares tags ignoring case, unlike IsFoodOrDrink and IsDrink, which use exact comparison.
    /// </summary>
    static bool HasTag(ItemDefinition item, string tag)
    {
        for (int i = 0; i < item.Tags.Count; i++)
            if (string.Equals(item.Tags[i], tag, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// Consume an item if it would help. Food and drink start smooth gauge depletion;
    /// salves, bandages, and non-consumable items are applied immediately.
    /// </summary>
    public bool Consume(ItemDefinition item)
    {
        // Food and drink become a timed consumable entry. Everything else is applied at once
        // further down.
        if (IsFoodOrDrink(item))
        {
            // Returns false with no side effect when the consumable capacity is full or no effect
            // would help.
            if (IsAtConsumableCapacity || !WouldHelp(item.Effects)) return false;
            // The cooking skill factor only applies to cooked food, and only when a body exists.
            // Otherwise it is 1.
            float cooking = IsCookedFood(item) && _body != null ? _body.OwnSkillFactor("cooking", "mealValue") : 1f;
            ActiveConsumable entry = new(item.Id, item.DisplayName);
            for (int i = 0; i < item.Effects.Count; i++)
            {
                ItemEffect effect = item.Effects[i];
                // Non-positive effects land at once. They are not scaled by cooking and are not
                // added to the entry.
                if (effect.Amount <= 0f)
                {
                    ApplyDirectEffect(effect);
                    continue;
                }
                // The with expression builds a scaled copy of the effect, so the item definition's
                // own amounts are not changed.
                if (cooking != 1f) effect = effect with { Amount = effect.Amount * cooking };
                float ratePerSecond = GetConsumableRate(item, effect.Stat);
                // The target rises by the full amount now. The entry stores the same amount and
                // the stat's rate.
                ApplyTargetEffect(effect);
                entry.Effects.Add(new ActiveConsumableEffect(effect.Stat, effect.Amount, ratePerSecond));
            }
            // An item whose effects are all non-positive adds no entry, but it still plays its cue
            // and returns true.
            if (entry.Effects.Count > 0) _activeConsumables.Add(entry);
            PlayConsumeCue(IsDrink(item) ? SfxCue.Drink : SfxCue.Eat);
            NotifyChange();
            return true;
        }

        // Non-food items skip the capacity check and go through Apply with overTime false.
        if (!WouldHelp(item.Effects)) return false;
        Apply(item.Effects);
        return true;
    }

    /// <summary>
    /// Same flow as the item overload, but without an item. It uses the default rates, no cooking
    /// factor and no sound cue.
    /// </summary>
    public bool Consume(IReadOnlyList<ItemEffect> effects)
    {
        if (IsAtConsumableCapacity || !WouldHelp(effects)) return false;
        ActiveConsumable entry = new("generic_consumable", "Consumable");
        for (int i = 0; i < effects.Count; i++)
        {
            ItemEffect effect = effects[i];
            if (effect.Amount <= 0f) { ApplyDirectEffect(effect); continue; }
            float ratePerSecond = GetConsumableRate(null, effect.Stat);
            ApplyTargetEffect(effect);
            entry.Effects.Add(new ActiveConsumableEffect(effect.Stat, effect.Amount, ratePerSecond));
        }
        if (entry.Effects.Count > 0) _activeConsumables.Add(entry);
        NotifyChange();
        return true;
    }

    /// <summary>
    /// Only raises targets, starting from max(current, target). With the bleeding and pain model
    /// on, those two stats change no target here. With it off, a positive bleeding amount lowers
    /// the health target: bleeding +8 gives −2.
    /// </summary>
    void ApplyTargetEffect(ItemEffect effect)
    {
        float amount = effect.Amount;
        switch (effect.Stat)
        {
            case VitalStat.Hunger: TargetHunger = Mathf.Clamp(Mathf.Max(_currentHunger, TargetHunger) + amount, 0f, MaxHunger); break;
            case VitalStat.Thirst: TargetThirst = Mathf.Clamp(Mathf.Max(_currentThirst, TargetThirst) + amount, 0f, MaxThirst); break;
            case VitalStat.Health: TargetHealth = Mathf.Min(MaxHealth, Mathf.Max(_currentHealth, TargetHealth) + amount); break;
            case VitalStat.Stamina: TargetStamina = Mathf.Min(MaxStamina, Mathf.Max(_currentStamina, TargetStamina) + amount); break;
            case VitalStat.Sanity: TargetSanity = Mathf.Min(MaxSanity, Mathf.Max(_currentSanity, TargetSanity) + amount); break;
            case VitalStat.Bleeding:
                if (!BleedingAndPainModelled)
                    TargetHealth = Mathf.Min(MaxHealth, Mathf.Max(_currentHealth, TargetHealth) + -amount * 0.25f);
                break;
            case VitalStat.Pain:
                if (!BleedingAndPainModelled)
                    TargetSanity = Mathf.Min(MaxSanity, Mathf.Max(_currentSanity, TargetSanity) + -amount * 0.5f);
                break;
        }
    }

    /// <summary>
    /// Immediate counterpart of ApplyTargetEffect. It matches Apply without overTime, except that
    /// the first-aid scaling is not applied.
    /// </summary>
    void ApplyDirectEffect(ItemEffect effect)
    {
        float amount = effect.Amount;
        switch (effect.Stat)
        {
            case VitalStat.Health:
                if (amount < 0f) TakeDamage(-amount); else Heal(amount);
                break;
            case VitalStat.Stamina:
                if (amount < 0f) ConsumeStamina(-amount); else RestoreStamina(amount);
                break;
            case VitalStat.Sanity: AdjustSanity(amount); break;
            case VitalStat.Hunger: CurrentHunger = Mathf.Clamp(CurrentHunger + amount, 0f, MaxHunger); break;
            case VitalStat.Thirst: CurrentThirst = Mathf.Clamp(CurrentThirst + amount, 0f, MaxThirst); break;
            case VitalStat.Bleeding:
                if (BleedingAndPainModelled) CurrentBleeding = Mathf.Clamp(CurrentBleeding + amount, 0f, 100f);
                else Heal(-amount * 0.25f);
                break;
            case VitalStat.Pain:
                if (BleedingAndPainModelled) CurrentPain = Mathf.Clamp(CurrentPain + amount, 0f, 100f);
                else AdjustSanity(-amount * 0.5f);
                break;
        }
    }

    /// <summary>Discard pending timed food/drink gains without undoing effects already applied.</summary>
    public void ResetConsumables()
    {
        // Dropping the entries and setting each target to its current value cancels pending gains.
        // Amounts already in the current meters stay.
        _activeConsumables.Clear();
        TargetHunger = CurrentHunger;
        TargetThirst = CurrentThirst;
        TargetHealth = CurrentHealth;
        TargetStamina = CurrentStamina;
        TargetSanity = CurrentSanity;
        NotifyChange();
    }

    public bool CanConsume(ItemDefinition item)
    {
        // Capacity only blocks food and drink. Other items are judged only on whether they would
        // help.
        if (IsFoodOrDrink(item) && IsAtConsumableCapacity) return false;
        return WouldHelp(item.Effects);
    }

    public bool CanConsume(IReadOnlyList<ItemEffect> effects)
    {
        if (IsAtConsumableCapacity) return false;
        return WouldHelp(effects);
    }

    /// <summary>Whether an item is cooked food — one made by the cooking station's recipes.</summary>
    public static bool IsCookedFood(ItemDefinition item)
    {
        // The set is built on the first call and kept in a static field, and every later call
        // reuses it. Recipe outputs that ItemDatabase cannot find, or that are not food or drink,
        // are left out.
        _cooked ??= RecipeDatabase.All
            .Where(recipe => recipe.StationId == CookingStation)
            .Select(recipe => ItemDatabase.Get(recipe.Output.ItemId))
            .Where(output => output != null && IsFoodOrDrink(output))
            .Select(output => output.Id)
            .ToHashSet();
        return _cooked.Contains(item.Id);
    }

    /// <summary>Whether using an item applies a treatment effect the vitals model is tracking.</summary>
    public bool WouldTreat(ItemDefinition item)
    {
        // Only negative bleeding or pain effects count, and only while the player is bleeding or
        // in pain.
        for (int i = 0; i < item.Effects.Count; i++)
        {
            ItemEffect effect = item.Effects[i];
            if (effect.Amount >= 0f) continue;
            if (effect.Stat == VitalStat.Bleeding && IsBleeding
             || effect.Stat == VitalStat.Pain && IsInPain)
                return true;
        }
        return false;
    }

    /// <summary>
    /// True for an exact "food" or "drink" tag, or for any hunger or thirst effect of either sign.
    /// </summary>
    public static bool IsFoodOrDrink(ItemDefinition item)
    {
        for (int i = 0; i < item.Tags.Count; i++)
        {
            string tag = item.Tags[i];
            if (tag == "food" || tag == "drink") return true;
        }
        for (int i = 0; i < item.Effects.Count; i++)
        {
            VitalStat stat = item.Effects[i].Stat;
            if (stat == VitalStat.Hunger || stat == VitalStat.Thirst) return true;
        }
        return false;
    }

    /// <summary>
    /// Any thirst effect also marks the item as a drink, so the drink cue plays for it.
    /// </summary>
    public static bool IsDrink(ItemDefinition item)
    {
        for (int i = 0; i < item.Tags.Count; i++)
        {
            string tag = item.Tags[i];
            if (tag == "drink" || tag == "water" || tag == "beverage") return true;
        }
        for (int i = 0; i < item.Effects.Count; i++)
            if (item.Effects[i].Stat == VitalStat.Thirst) return true;
        return false;
    }

    /// <summary>Whether pressing use on an item with these effects would change anything.</summary>
    public bool WouldHelp(IReadOnlyList<ItemEffect> effects)
    {
        // First pass: each positive hunger or thirst effect helps unless its meter is sated. If
        // any were seen and all were sated, the item is refused even when it would also heal.
        bool consumable = false;
        foreach (ItemEffect effect in effects)
        {
            if (effect.Amount <= 0f) continue;
            if (effect.Stat == VitalStat.Hunger)
            {
                consumable = true;
                if (IsSated(_currentHunger, TargetHunger, MaxHunger)) continue;
                return true;
            }
            if (effect.Stat == VitalStat.Thirst)
            {
                consumable = true;
                if (!IsSated(_currentThirst, TargetThirst, MaxThirst)) return true;
            }
        }
        if (consumable)
            return false;
        // Second pass: a 0.01 margin treats a meter within 0.01 of its max as full.
        bool healthWouldHeal = Mathf.Max(_currentHealth, TargetHealth) < MaxHealth - 0.01f;
        bool staminaWouldRestore = Mathf.Max(_currentStamina, TargetStamina) < MaxStamina - 0.01f;
        bool sanityWouldImprove = Mathf.Max(_currentSanity, TargetSanity) < MaxSanity - 0.01f;
        foreach (ItemEffect effect in effects)
        {
            float amount = effect.Amount;
            // Negative amounts on the five main meters always count as helping. Bleeding and pain
            // ignore the sign and look at the current condition, or at health and sanity when the
            // model is off.
            bool helps = effect.Stat switch
            {
                VitalStat.Health => amount < 0f || healthWouldHeal,
                VitalStat.Stamina => amount < 0f || staminaWouldRestore,
                VitalStat.Sanity => amount < 0f || sanityWouldImprove,
                VitalStat.Hunger => amount < 0f || Mathf.Max(_currentHunger, TargetHunger) < MaxHunger - 0.01f,
                VitalStat.Thirst => amount < 0f || Mathf.Max(_currentThirst, TargetThirst) < MaxThirst - 0.01f,
                VitalStat.Bleeding => BleedingAndPainModelled ? CurrentBleeding > 0.01f : healthWouldHeal,
                VitalStat.Pain => BleedingAndPainModelled ? CurrentPain > 0.01f : sanityWouldImprove,
                _ => false
            };
            if (helps) return true;
        }
        return false;
    }

    /// <summary>
    /// Sated means the higher of current and target has reached max × SatedFraction.
    /// </summary>
    bool IsSated(float current, float target, float max)
        => Mathf.Max(current, target) >= max * SatedFraction;

    /// <summary>
    /// Goes through CanConsume, so food and drink are also refused when consumable capacity is
    /// full.
    /// </summary>
    public bool WouldHelp(ItemDefinition item) => CanConsume(item);

    /// <summary>The stat deltas a set of effects produces in the vitals model.</summary>
    public static List<(string Stat, float Amount)> Resolve(IReadOnlyList<ItemEffect> effects)
    {
        // Produces the display deltas: labels paired with amounts, using the same conversions as
        // Apply.
        var deltas = new List<(string Stat, float Amount)>();
        foreach (ItemEffect effect in effects)
        {
            float amount = effect.Amount;
            // Relies on enum order: stats numbered at or below Thirst pass through under their own
            // Label. Stats above Thirst other than Bleeding and Pain add no delta.
            if (BleedingAndPainModelled || effect.Stat <= VitalStat.Thirst)
            {
                deltas.Add((effect.Label, amount));
                continue;
            }
            switch (effect.Stat)
            {
                case VitalStat.Bleeding:
                    // Bleeding −12 gives Health +3. Pain −10 gives Sanity +5.
                    deltas.Add(("Health", -amount * 0.25f));
                    break;
                case VitalStat.Pain:
                    deltas.Add(("Sanity", -amount * 0.5f));
                    break;
            }
        }
        return deltas;
    }

    public void TakeDamage(float amount, bool playSfx = true, bool cancelAttack = true, DeathCause? cause = null)
    {
        // Ignores non-positive damage and any damage once health is already at zero.
        if (amount <= 0f || CurrentHealth <= 0f)
            return;
        // Non-bot bodies, including a missing body, take no damage while a world runtime exists
        // and the player is not yet released.
        if (_body?.IsBot != true && WorldRuntime.Current is { IsPlayerReleased: false })
            return;
        // LastDamageCause only changes when a cause is passed in. Otherwise the previous cause is
        // kept.
        if (cause is { } damageCause)
            LastDamageCause = damageCause;
        // Without a recorded hit, the hit point falls back to the body's position with zero
        // velocity. Clearing the flag means the next call needs a fresh record.
        if (!_hitRecorded)
        {
            LastHitVelocity = Vector3.Zero;
            LastHitPoint = _body?.GlobalPosition ?? Vector3.Zero;
        }
        _hitRecorded = false;
        // Current and target drop by the same amount, both floored at 0. Current 50 and target 70
        // with 20 damage become 30 and 50.
        _currentHealth = Mathf.Max(0f, _currentHealth - amount);
        TargetHealth = Mathf.Max(0f, TargetHealth - amount);
        _sinceHarmed = 0f;
        NotifyChange();
        if (_body is { IsAuthority: true, IsBot: false })
            CharacterStatsTracker.Current?.RecordDamageTaken(amount, cause ?? LastDamageCause);
        if (_currentHealth <= 0f)
        {
            // Prefers a LastDamageCause of known kind. Otherwise it uses the passed cause, or
            // Unknown.
            CauseOfDeath = LastDamageCause.Kind == DeathCauseKind.Unknown ? cause ?? DeathCause.Unknown : LastDamageCause;
            SendDeathHit();
            if (_body is { IsAuthority: true, IsBot: false })
                CharacterStatsTracker.Current?.RecordDeath();
        }
        // Hits below 0.5 make no sound. The last argument is clamp((amount − 10) × 0.25, −4, 4):
        // 10 damage gives 0, 2 gives −2, and 30 is capped at 4.
        if (playSfx && amount >= 0.5f && _body != null)
            Sfx.Play(Sfx.Voiced(SfxCue.Hurt, _body.Body), _body.GlobalPosition + Vector3.Up * 1.5f,
                Mathf.Clamp((amount - 10f) * 0.25f, -4f, 4f));
        if (cancelAttack && _body != null && _body.IsAttacking)
            _body.CancelAttack("damaged");
        // HealthDepleted is emitted last, after the sound and the attack cancel have run.
        if (_currentHealth <= 0f)
            EmitSignal(SignalName.HealthDepleted);
    }

    public void Heal(float amount)
    {
        if (amount <= 0f)
            return;

        // Capped at MaxHealth. The target is then raised so it never sits below the current value.
        _currentHealth = Mathf.Min(MaxHealth, _currentHealth + amount);
        TargetHealth = Mathf.Max(TargetHealth, _currentHealth);
        NotifyChange();
        if (_body is { IsAuthority: true, IsBot: false })
            CharacterStatsTracker.Current?.RecordHealed(amount);
    }

    /// <summary>
    /// Unlike the health methods, this sends no change notification. It does reset the exertion
    /// timer and re-check exhaustion.
    /// </summary>
    public void ConsumeStamina(float amount)
    {
        if (amount <= 0f)
            return;

        _currentStamina = Mathf.Max(0f, _currentStamina - amount);
        TargetStamina = Mathf.Max(0f, TargetStamina - amount);
        _timeSinceExertion = 0f;
        UpdateExhaustionFlags();
    }

    public void RestoreStamina(float amount)
    {
        if (amount <= 0f)
            return;

        // Same capping and target rule as Heal, but without stat tracking or notification.
        _currentStamina = Mathf.Min(MaxStamina, _currentStamina + amount);
        TargetStamina = Mathf.Max(TargetStamina, _currentStamina);
        UpdateExhaustionFlags();
    }

    public void AdjustSanity(float delta)
    {
        float previous = _currentSanity;
        // A negative delta lowers the target by the same amount. A positive one only raises the
        // target up to the new current value.
        _currentSanity = Mathf.Clamp(_currentSanity + delta, 0f, MaxSanity);
        if (delta < 0f)
            TargetSanity = Mathf.Max(0f, TargetSanity + delta);
        else
            TargetSanity = Mathf.Max(TargetSanity, _currentSanity);
        // Fires only when sanity crosses from above zero down to zero. Staying at zero does not
        // fire it again.
        if (previous > 0f && _currentSanity <= 0f)
            EmitSignal(SignalName.SanityDepleted);
    }

    public void RecordMobHit(bool isCritical = false)
    {
        // Critical hits use their own boost. A zero or negative configured boost changes nothing.
        float sanityBoost = isCritical ? MobCritSanityBoost : MobHitSanityBoost;
        if (sanityBoost > 0f)
            AdjustSanity(sanityBoost);
    }

    /// <summary>
    /// A head hit counts as a critical.
    /// </summary>
    public void RecordMobHit(Zalteno.Core.Combat.HitZone zone) => RecordMobHit(zone == Zalteno.Core.Combat.HitZone.Head);

    /// <summary>Meters as a dictionary, for the save file.</summary>
    public Godot.Collections.Dictionary Capture() => new()
    {
        ["health"] = CurrentHealth, ["stamina"] = CurrentStamina, ["sanity"] = CurrentSanity,
        ["air"] = CurrentAir, ["comfort"] = CurrentComfort,
        ["hunger"] = CurrentHunger, ["thirst"] = CurrentThirst,
        ["target_hunger"] = TargetHunger, ["target_thirst"] = TargetThirst, ["target_health"] = TargetHealth,
        ["bleeding"] = CurrentBleeding, ["pain"] = CurrentPain,
        ["wetness"] = CurrentWetness, ["burn"] = CurrentBurn, ["stored_fire_warmth"] = StoredFireWarmth
    };

    /// <summary>
    /// Restore meters from a save file.
    /// </summary>
    public void Restore(Godot.Collections.Dictionary meters)
    {
        // A missing key keeps the value already present. Stored values are clamped to 0..max.
        CurrentHealth = Clamped(meters, "health", CurrentHealth, MaxHealth);
        CurrentStamina = Clamped(meters, "stamina", CurrentStamina, MaxStamina);
        CurrentSanity = Clamped(meters, "sanity", CurrentSanity, MaxSanity);
        CurrentAir = Clamped(meters, "air", CurrentAir, MaxAir);
        CurrentComfort = Clamped(meters, "comfort", CurrentComfort, MaxComfort);
        CurrentHunger = Clamped(meters, "hunger", CurrentHunger, MaxHunger);
        CurrentThirst = Clamped(meters, "thirst", CurrentThirst, MaxThirst);
        // A missing target falls back to the just-restored current value, which leaves no pending
        // gain. Stamina and sanity targets are not among the keys.
        TargetHunger = meters.TryGetValue("target_hunger", out var th) ? Mathf.Clamp((float)th, 0f, MaxHunger) : CurrentHunger;
        TargetThirst = meters.TryGetValue("target_thirst", out var tt) ? Mathf.Clamp((float)tt, 0f, MaxThirst) : CurrentThirst;
        TargetHealth = meters.TryGetValue("target_health", out var tt2) ? Mathf.Clamp((float)tt2, 0f, MaxHealth) : CurrentHealth;
        CurrentBleeding = Clamped(meters, "bleeding", CurrentBleeding, 100f);
        CurrentPain = Clamped(meters, "pain", CurrentPain, 100f);
        CurrentWetness = Clamped(meters, "wetness", CurrentWetness, 100f);
        CurrentBurn = Clamped(meters, "burn", CurrentBurn, MaxBurnDuration);
        StoredFireWarmth = Clamped(meters, "stored_fire_warmth", StoredFireWarmth, MaxStoredFireWarmth);
        // The soaked flag is derived from restored wetness, because it is not saved.
        IsSoaked = WetnessModel.Soaked(CurrentWetness, false);
        // Pending consumable entries are not saved, so they are cleared here.
        _activeConsumables.Clear();
        // A saved dead character comes back at a tenth of MaxHealth.
        if (CurrentHealth <= 0f)
            CurrentHealth = MaxHealth * 0.1f;
        UpdateExhaustionFlags();
        NotifyChange();
    }

    /// <summary>
    /// A stored health of 250 with MaxHealth 100 loads as 100. A stored −5 loads as 0.
    /// </summary>
    static float Clamped(Godot.Collections.Dictionary meters, string key, float fallback, float max)
        => meters.TryGetValue(key, out var value) ? Mathf.Clamp((float)value.AsDouble(), 0f, max) : fallback;

    /// <summary>
    /// An air value below zero, the default, leaves air unchanged. Targets are not touched.
    /// </summary>
    public void SetValues(float health, float stamina, float sanity, float air = -1f)
    {
        CurrentHealth = Mathf.Clamp(health, 0f, MaxHealth);
        CurrentStamina = Mathf.Clamp(stamina, 0f, MaxStamina);
        CurrentSanity = Mathf.Clamp(sanity, 0f, MaxSanity);
        if (air >= 0f)
            CurrentAir = Mathf.Clamp(air, 0f, MaxAir);
        UpdateExhaustionFlags();
        NotifyChange();
    }

    /// <summary>
    /// Fresh life for the survivor: meters refill, conditions clear and pending consumables are discarded.
    /// </summary>
    public void Revive(float healthFraction = 1f, float staminaFraction = 1f, float sanityFraction = 0.65f)
    {
        // Runs first, so pending gains are discarded before the meters are refilled.
        ResetConsumables();
        CauseOfDeath = default;
        LastDamageCause = default;
        LastAttacker = null;
        // Fractions are floored at RunEnergyThresholdRatio, so a healthFraction of 0 still revives
        // with MaxHealth × that ratio.
        CurrentHealth = MaxHealth * Mathf.Clamp(healthFraction, RunEnergyThresholdRatio, 1f);
        CurrentStamina = MaxStamina * Mathf.Clamp(staminaFraction, RunEnergyThresholdRatio, 1f);
        CurrentSanity = MaxSanity * Mathf.Clamp(sanityFraction, RunEnergyThresholdRatio, 1f);
        CurrentHunger = MaxHunger;
        CurrentThirst = MaxThirst;
        CurrentAir = MaxAir;
        CurrentComfort = MaxComfort;
        CurrentBleeding = 0f;
        CurrentPain = 0f;
        CurrentWetness = 0f;
        CurrentBurn = 0f;
        StoredFireWarmth = 0f;
        _fires = default;
        _shelterTimer = 0f;
        FireDryingHeat = 0f;
        _lastWetnessExposure = default;
        _hasWetnessExposure = false;
        GroundHeatC = 0f;
        _groundHeatTarget = 0f;
        _groundHeatCheckIn = 0f;
        _dread = 0f;
        _dreadTimer = 0f;
        _hasMobsNearby = false;
        _timeSinceExertion = 0f;
        _stretchBoostLeft = 0f;
        IsSoaked = false;
        IsFreezing = false;
        IsOverheating = false;
        _sprintExhausted = false;
        _jogExhausted = false;
        _sentHealth = -1f;
        _awaitingLiveVitals = true;
        NotifyChange();
    }

    /// <summary>
    /// Hysteresis: a flag turns on at the low threshold and turns off only at the higher recovery
    /// ratio, keeping its state in between. Jogging uses at-or-below, while sprinting uses strictly
    /// below.
    /// </summary>
    private void UpdateExhaustionFlags()
    {
        if (CurrentStamina <= MaxStamina * JogEnergyThresholdRatio)
            _jogExhausted = true;
        else if (_jogExhausted && CurrentStamina >= MaxStamina * JogRecoveryRatio)
            _jogExhausted = false;

        if (CurrentStamina < MaxStamina * RunEnergyThresholdRatio)
            _sprintExhausted = true;
        else if (_sprintExhausted && CurrentStamina >= MaxStamina * SprintRecoveryRatio)
            _sprintExhausted = false;
    }
}
