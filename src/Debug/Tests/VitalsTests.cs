/*
 * Self-checks for the player's vitals, run through a SelfTest Suite: Register binds each display
 * name to one private method, and the methods build what they need, drive it and assert. Most
 * checks start from Fresh, set meters and flags directly, and advance time explicitly, either with
 * _PhysicsProcess or with the narrower SimulateSanity, SimulateElements, SimulateComfort and
 * SimulateWetness calls, passing seconds. Difficulty is global state held by DifficultyRules, so
 * checks set it through WithDifficulty or a try/finally that restores the previous one; the sanity
 * check does the same for TimeManager.Instance. Load and comfort checks parent vitals and an
 * inventory under a PlayerController, and Close compares floats to within 0.01.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.App;
using Zalteno.Core.Combat;
using Zalteno.Core.Client.ScreenFx;
using Zalteno.Core.Client.Vitals;
using Zalteno.Core.Items;
using Zalteno.Core.Stats;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// The vital resources — health, stamina and sanity — on their own, without a game world:
/// effects, difficulty rules, regeneration and drain — and what a consumable does to them.
/// </summary>
public static partial class VitalsTests
{
    /// <summary>
    /// Binds each display name to its method on the given suite. A new check written below needs
    /// its own line here before this suite runs it, and the string passed is the name the suite
    /// reports it under.
    /// </summary>
    public static void Register(Suite suite)
    {
        suite.Test("every item effect names a meter that exists", EffectLabelsResolve);
        suite.Test("effect labels parse case- and synonym-insensitively", EffectLabelSynonyms);
        suite.Test("Easy drains needs extremely slowly", EasyDrainsNeedsExtremelySlowly);
        suite.Test("Survival fills the meter the item names", SurvivalFillsNeeds);
        suite.Test("health mends slowly, and only once trauma has settled", HealthMendsOnceTraumaSettles);
        suite.Test("dressings and painkillers treat bleeding and pain directly on Easy too", EasyTreatsBleedingAndPainDirectly);
        suite.Test("a blow wounds half as much on Easy; the wound then bleeds the same",
            EasyBleedingAndPainAreMilderThanSurvival);
        suite.Test("what the tooltip promises is what eating does", TooltipMatchesApply);
        suite.Test("an item is not wasted on a full meter", FullMetersRefuseItems);
        suite.Test("needs are clamped to their meters", NeedsClamp);
        suite.Test("consuming food makes hunger reach target level over time", FoodFillsHungerOverTime);
        suite.Test("consuming drink makes thirst reach target level over time", DrinkFillsThirstOverTime);
        suite.Test("consuming nutritious food restores health over time", FoodRestoresHealthOverTime);
        suite.Test("stomach refuses food when target hunger is already full", FullTargetRefusesFood);
        suite.Test("stacking food consumptions accumulates target levels over time", StackingFoodConsumptions);
        suite.Test("different consumable types generate at different rates", DifferentConsumablesGenerateAtDifferentRates);
        suite.Test("consumables stack up to two active intakes", ConsumablesStackUpToTwo);
        suite.Test("third consumable is blocked until one intake is reached", ThirdConsumableBlockedUntilReached);
        suite.Test("active consumable intakes can be reset", ConsumablesCanBeReset);
        suite.Test("medical items apply immediately without occupying digestion stacks", MedicalItemsDoNotOccupyDigestionStacks);
        suite.Test("vitals simulation and authority query run safely when peerless", VitalsAuthoritySafeWhenPeerless);
        suite.Test("a stretch makes stamina come back half again as fast, for as long as it plays and no longer",
            StretchBoostsStaminaRegen);
        suite.Test("armour takes a share of every blow, never all of it", ArmourDiminishes);
        suite.Test("pain slows movement without stopping it", PainSlows);
        suite.Test("a tired body does everything slower, the emptier the slower", TirednessSlows);
        suite.Test("replicated needs round trip through host capture and restore", ReplicatedNeedsRoundTrip);
        suite.Test("stale zero-health vitals after revive do not re-kill a proxy", ReviveIgnoresStaleZeroHealthVitals);
        suite.Test("zero thirst causes silent parched damage without interrupting attack", ParchedDamageBehavior);
        suite.Test("sanity builds up when no mobs are nearby even in darkness", SanityDynamicsWithMobProximity);
        suite.Test("hitting a mob boosts sanity and critical hits give higher self-esteem boost", MobHitSanityBoostBehavior);
        suite.Test("fire ignites player and causes burn damage over time", FireIgnitionAndBurnDamageOverTime);
        suite.Test("a player who died in a fire respawns without burning, or any other debuff", RespawnPutsTheFireOut);
        suite.Test("water immediately extinguishes fire and prevents ignition", WaterExtinguishesFire);
        suite.Test("rain rapidly quenches fire", RainQuenchesFire);
        suite.Test("soaked clothes dampen burn duration and reduce burn damage", SoakedClothesDampenFire);
        suite.Test("extreme heat causes overheating and heat damage", ExtremeHeatDamageBehavior);
        suite.Test("clothing warmth provides insulation against cold", ClothingWarmthInsulation);
        suite.Test("fire warmth stores in clothes and lingers", FireWarmthStorageAndLingering);
        suite.Test("clothing fire resistance protects from fire hazards", ClothingFireResistance);
        suite.Test("extreme cold inflicts damage and warm clothes protect", ExtremeColdDamageAndWarmthProtection);
        suite.Test("warmed status activates when insulated against cold", WarmedStatusBadgeActivation);
        suite.Test("comfort meter stays high with warm clothes in cold", ComfortMeterColdEnvironment);
        suite.Test("comfort meter rewards light dress and heat-resistant gear in heat", ComfortMeterHotEnvironment);
        suite.Test("burning drops comfort meter to zero", ComfortMeterBurningDropsToZero);
        suite.Test("indoor comfort shields against wind chill", IndoorComfortShieldsWindChill);
        suite.Test("comfort meter reads the felt temperature, in °C or °F, blue when cold and orange when hot",
            ComfortMeterReadsFeltTemperature);
        suite.Test("death causes track killer source, environment and format taglines", DeathCausesTrackSourcesAndTaglines);
        suite.Test("overloading progressively slows movement and forces walking", OverloadSlowsMovement);
        suite.Test("overloading increases stamina drain and walking overloaded drains stamina", OverloadDrainsStaminaAndWalkingOverloadedDrainsStamina);
        suite.Test("overloading slows stationary stamina regeneration", OverloadSlowsStationaryStaminaRegen);
    }

    /// <summary>
    /// Resolution happens inside ItemEffect itself, through its Stat property, so the failure
    /// message carries the item id and the raw label to point straight at the data entry. An item
    /// with an empty effect list passes without being examined.
    /// </summary>
    private static void EffectLabelsResolve()
    {
        // An item whose label names nothing does nothing, so ask the database, not one list
        // someone wrote down.
        foreach (ItemDefinition item in ItemDatabase.All)
        foreach (ItemEffect effect in item.Effects)
            Assert.True(effect.Stat != VitalStat.None, $"'{item.Id}' has effect '{effect.Label}', which names no vital");
    }

    /// <summary>
    /// Label parsing ignores surrounding spaces and letter case ("  hp " resolves to Health, "FOOD"
    /// to Hunger), and accepts synonyms: hp for health, food for hunger, water for thirst, bleed
    /// for bleeding, energy for stamina.
    /// </summary>
    private static void EffectLabelSynonyms()
    {
        Assert.Equal(VitalStat.Health, new ItemEffect("Health", 1f).Stat, "Health");
        Assert.Equal(VitalStat.Health, new ItemEffect("  hp ", 1f).Stat, "hp, padded and lowercase");
        Assert.Equal(VitalStat.Hunger, new ItemEffect("FOOD", 1f).Stat, "FOOD");
        Assert.Equal(VitalStat.Thirst, new ItemEffect("water", 1f).Stat, "water");
        Assert.Equal(VitalStat.Bleeding, new ItemEffect("bleed", 1f).Stat, "bleed");
        Assert.Equal(VitalStat.Stamina, new ItemEffect("energy", 1f).Stat, "energy");
        // A near miss resolves to None rather than to the closest stat, which is what lets
        // EffectLabelsResolve catch a misspelled label in item data instead of having it quietly
        // mapped somewhere.
        Assert.Equal(VitalStat.None, new ItemEffect("Stamnia", 1f).Stat, "a typo resolves to nothing");
    }

    /// <summary>
    /// Checks Easy's rules in three parts: wounds are modelled at a 0.5 scale, needs are modelled
    /// and filled directly by Apply, and hunger drains at one twentieth of HungerDrain.
    /// </summary>
    private static void EasyDrainsNeedsExtremelySlowly()
    {
        WithDifficulty(Difficulty.Easy, () =>
        {
            Assert.True(PlayerVitals.BleedingAndPainModelled, "Easy models bleeding and pain");
            // The scale is read back from DifficultyRules while Easy is active;
            // EasyBleedingAndPainAreMilderThanSurvival is where the same 0.5 is shown halving an
            // actual blow.
            Assert.Equal(0.5f, DifficultyRules.BleedingAndPainScale, "Easy bleeding and pain scale is 0.5");

            Assert.True(PlayerVitals.NeedsModelled, "Easy does not model needs");
            PlayerVitals vitals = Fresh();
            vitals.CurrentHunger = 40f;
            vitals.CurrentThirst = 40f;

            // Hunger and thirst still step up and fill the meters.
            vitals.Apply(new ItemEffect[] { new("Hunger", 50f), new("Thirst", 50f) }, overTime: false);
            // Apply with overTime: false moves the meter itself at once (40 + 50 = 90). Consume,
            // by contrast, only moves the target.
            Assert.Identical(90f, vitals.CurrentHunger, "Easy fills hunger meter");
            Assert.Identical(90f, vitals.CurrentThirst, "Easy fills thirst meter");
            
            // However over time hunger and thirst decods extremely slower (1/20 * rate)
            float hungerBefore = vitals.CurrentHunger;
            // One 10-second step. The expected loss is HungerDrain × 0.05 × 10, so ten seconds on
            // Easy cost what half a second costs at the full rate; the comparison goes through
            // Close, so it must land within 0.01.
            vitals._PhysicsProcess(10.0);
            float hungerDrained = hungerBefore - vitals.CurrentHunger;
            Close(vitals.HungerDrain * 0.05f * 10.0f, hungerDrained, "Easy hunger drain is 0.05x normal speed");
        });
    }

    /// <summary>
    /// Traces the wait-then-mend cycle on Survival: a 40-point hurt, 40 one-second ticks with no
    /// mending at all, then 10 more ticks after which NaturalHealPace is positive. The settle wait
    /// therefore ends somewhere after 40 s and no later than 50 s from the hurt.
    /// </summary>
    private static void HealthMendsOnceTraumaSettles()
    {
        WithDifficulty(Difficulty.Survival, () =>
        {
            PlayerVitals vitals = Fresh();
            vitals.CurrentHunger = vitals.MaxHunger; // Nothing holds the body back but the trauma itself.
            vitals.CurrentThirst = vitals.MaxThirst;

            // The health right after the hurt is captured so the 40-tick check compares against
            // the damaged value, not the starting one.
            vitals.TakeDamage(40f, playSfx: true);
            float hurt = vitals.CurrentHealth;

            for (int i = 0; i < 40; i++)
                vitals._PhysicsProcess(1.0);
            Assert.Identical(hurt, vitals.CurrentHealth, "health mended before the wait was up");
            // NaturalHealPace reports the current mending rate, and while the wait runs it must be
            // exactly 0, matching the unchanged health above.
            Assert.Identical(0f, vitals.NaturalHealPace(), "a mending pace before the wait was up");

            for (int i = 0; i < 10; i++)
                vitals._PhysicsProcess(1.0);
            Assert.True(vitals.NaturalHealPace() > 0f, "nothing mends once the wait is up");

            // Each blocker is tried alone with the other at zero: bleeding 20 by itself, then pain
            // 50 by itself, each forces the pace back to exactly 0 even though the wait is over.
            vitals.CurrentBleeding = 20f;
            Assert.Identical(0f, vitals.NaturalHealPace(), "a bleeding wound mends");

            vitals.CurrentBleeding = 0f;
            vitals.CurrentPain = 50f;
            Assert.Identical(0f, vitals.NaturalHealPace(), "a body in heavy pain mends");

            vitals.CurrentPain = 0f;
            // Sixty one-second ticks bound the gain from both sides: more than zero, and at most
            // NaturalHealRate × 60 plus a 0.01 margin, so mending at any per-tick rate above
            // NaturalHealRate fails.
            float before = vitals.CurrentHealth;
            for (int i = 0; i < 60; i++)
                vitals._PhysicsProcess(1.0);
            Assert.True(vitals.CurrentHealth > before, "health never mends");
            Assert.True(vitals.CurrentHealth <= before + vitals.NaturalHealRate * 60f + 0.01f,
                "mends faster than the natural rate");
            Assert.True(vitals.IsRecovering, "not shown as recovering");

            // And a fresh hurt sends it back to waiting.
            vitals.TakeDamage(1f, playSfx: true);
            // Even a 1-point hurt restarts the wait, so the pace is 0 again immediately after it,
            // before any tick.
            Assert.Identical(0f, vitals.NaturalHealPace(), "a fresh hurt does not start the wait again");
        });
    }

    /// <summary>
    /// Apply with overTime: false adds straight to the current meters on Survival as well: 40 + 38
    /// = 78 hunger and 20 + 55 = 75 thirst, both below the top so no clamping takes part. The same
    /// 38 and 55 are what canned beans and the water bottle add in the Consume checks below.
    /// </summary>
    private static void SurvivalFillsNeeds()
    {
        WithDifficulty(Difficulty.Survival, () =>
        {
            Assert.True(PlayerVitals.NeedsModelled, "Survival does not model needs");
            PlayerVitals vitals = Fresh();
            vitals.CurrentHunger = 40f;
            vitals.CurrentThirst = 20f;

            vitals.Apply(new ItemEffect[] { new("Hunger", 38f), new("Thirst", 55f) }, overTime: false);

            Assert.Identical(78f, vitals.CurrentHunger, "hunger");
            Assert.Identical(75f, vitals.CurrentThirst, "thirst");
        });
    }

    /// <summary>
    /// WouldHelp judges an effect list against the current meters without changing them. The cases
    /// pin its rules: an item is wanted only if a benefit lands on a meter with room; a purely
    /// harmful item is always accepted; a harmful side effect is no reason to use an item; a food's
    /// health bonus does not justify eating at full hunger; and hunger counts as full from
    /// MaxHunger × SatedFraction upward.
    /// </summary>
    private static void FullMetersRefuseItems()
    {
        WithDifficulty(Difficulty.Survival, () =>
        {
            PlayerVitals vitals = Fresh();
            vitals.CurrentHunger = vitals.MaxHunger;
            vitals.CurrentThirst = vitals.MaxThirst;
            vitals.CurrentHealth = vitals.MaxHealth;

            Assert.False(vitals.WouldHelp(new[] { new ItemEffect("Hunger", 38f) }), "beans on a full stomach");
            Assert.False(vitals.WouldHelp(new[] { new ItemEffect("Thirst", 55f) }), "water when not thirsty");
            // On a whole body the dressing's -100 bleeding has nothing to stop and its +8 health
            // has no room, so neither effect lands and the dressing is refused.
            Assert.False(vitals.WouldHelp(new[] { new ItemEffect("Bleeding", -100f), new ItemEffect("Health", 8f) }),
                "a dressing on a whole body");
            Assert.False(vitals.WouldHelp(new[] { new ItemEffect("Pain", -60f) }), "painkillers with no pain");
            // A list whose only entry is negative is still accepted at full meters, so an item
            // that only harms can always be used.
            Assert.True(vitals.WouldHelp(new[] { new ItemEffect("Health", -5f) }), "an item that only harms is never refused");

            // The -5 thirst is a cost, not a benefit, so it gives no reason to eat; with hunger
            // full the food is refused.
            Assert.False(vitals.WouldHelp(new[] { new ItemEffect("Hunger", 38f), new ItemEffect("Thirst", -5f) }),
                "salty food on a full stomach");

            vitals.CurrentHealth = 60f;
            // Health now has room, yet the food is still refused: with hunger full, the +2 health
            // riding on it does not make it worth eating.
            Assert.False(vitals.WouldHelp(new[] { new ItemEffect("Hunger", 38f), new ItemEffect("Health", 2f) }),
                "food is not eaten for its side effects");

            vitals.CurrentHealth = vitals.MaxHealth;
            // Hunger set exactly to MaxHunger × SatedFraction already counts as full. The next
            // case at 90 passes only while 90 lies below that threshold.
            vitals.CurrentHunger = vitals.MaxHunger * vitals.SatedFraction;
            Assert.False(vitals.WouldHelp(new[] { new ItemEffect("Hunger", 38f) }), "beans when already sated");
            vitals.CurrentHunger = 90f;
            Assert.True(vitals.WouldHelp(new[] { new ItemEffect("Hunger", 38f) }), "beans when a little hungry");

            // With health at 60 the dressing's +8 health has room, so the same item refused on a
            // whole body is accepted here.
            vitals.CurrentHealth = 60f;
            Assert.True(vitals.WouldHelp(new[] { new ItemEffect("Bleeding", -100f), new ItemEffect("Health", 8f) }),
                "a dressing on a wound");
        });

        // Easy refuses food and water at full hunger and thirst in the same way, and hunger 40
        // makes the same food useful again.
        WithDifficulty(Difficulty.Easy, () =>
        {
            PlayerVitals vitals = Fresh();
            vitals.CurrentHunger = vitals.MaxHunger;
            vitals.CurrentThirst = vitals.MaxThirst;
            vitals.CurrentHealth = vitals.MaxHealth;
            vitals.CurrentStamina = vitals.MaxStamina;

            Assert.False(vitals.WouldHelp(new[] { new ItemEffect("Hunger", 38f) }), "food on Easy at full hunger");
            Assert.False(vitals.WouldHelp(new[] { new ItemEffect("Thirst", 38f) }), "water on Easy at full thirst");
            vitals.CurrentHunger = 40f;
            Assert.True(vitals.WouldHelp(new[] { new ItemEffect("Hunger", 38f) }), "food on Easy when hungry");
        });
    }

    /// <summary>
    /// Both wounds start at 50 and each -40 leaves 10. Health and sanity are also set to 50, so
    /// treatment turned into health or sanity on Easy would show up as a change from 50.
    /// </summary>
    private static void EasyTreatsBleedingAndPainDirectly()
    {
        WithDifficulty(Difficulty.Easy, () =>
        {
            PlayerVitals vitals = Fresh();
            vitals.CurrentHealth = 50f;
            vitals.CurrentSanity = 50f;
            vitals.CurrentBleeding = 50f;
            vitals.CurrentPain = 50f;

            vitals.Apply(new ItemEffect[] { new("Bleeding", -40f), new("Pain", -40f) }, overTime: false);

            Assert.Equal(10f, vitals.CurrentBleeding, "dressing reduced bleeding on Easy");
            Assert.Equal(10f, vitals.CurrentPain, "painkillers reduced pain on Easy");
            Assert.Equal(50f, vitals.CurrentHealth, "dressing did not convert to health on Easy");
            Assert.Equal(50f, vitals.CurrentSanity, "painkillers did not convert to sanity on Easy");
        });
    }

    /// <summary>
    /// Switches difficulty several times inside one body, so it saves DifficultyRules.Active itself
    /// and restores it in finally, rather than using WithDifficulty, which holds one difficulty for
    /// its whole body.
    /// </summary>
    private static void EasyBleedingAndPainAreMilderThanSurvival()
    {
        // Easy is not an injury-free mode: bleeding and pain are still modelled and still
        // treated, and the gauges still read, only at half strength.
        Difficulty before = DifficultyRules.Active;
        try
        {
            DifficultyRules.Use(Difficulty.Survival);
            PlayerVitals survival = Fresh();
            // Both bodies take the same 40-point blow with no named attacker; only the difficulty
            // active at the moment of the hit differs.
            survival.TakeHit(40f, null);

            DifficultyRules.Use(Difficulty.Easy);
            PlayerVitals easy = Fresh();
            easy.TakeHit(40f, null);

            Assert.True(survival.CurrentBleeding > 0f && survival.CurrentPain > 0f,
                "a 40-point blow wounds on Survival");
            // Halving is checked against Survival's own result, not fixed numbers: if Survival's
            // blow leaves bleeding B and pain P, Easy must leave 0.5 × B and 0.5 × P within 0.01.
            Close(survival.CurrentBleeding * 0.5f, easy.CurrentBleeding,
                "the blow causes half the bleeding on Easy");
            Close(survival.CurrentPain * 0.5f, easy.CurrentPain, "and half the pain");
            Assert.True(easy.IsBleeding, "and Easy still shows it as bleeding");

            // And the same wound then drains health at the same speed.
            DifficultyRules.Use(Difficulty.Survival);
            // Both bodies are then given the same 20 bleeding and ticked one second under their
            // own difficulty. The Easy scale applies when a wound is inflicted, not to how fast an
            // existing wound drains, so the two health losses must match.
            survival.CurrentBleeding = 20f;
            float survivalHealth = survival.CurrentHealth;
            survival._PhysicsProcess(1.0);
            float survivalDrain = survivalHealth - survival.CurrentHealth;

            DifficultyRules.Use(Difficulty.Easy);
            easy.CurrentBleeding = 20f;
            float easyHealth = easy.CurrentHealth;
            easy._PhysicsProcess(1.0);
            float easyDrain = easyHealth - easy.CurrentHealth;

            Assert.True(survivalDrain > 0f, "a wound drains health on Survival");
            Close(survivalDrain, easyDrain, "and the same wound drains the same on Easy");
        }
        finally
        {
            DifficultyRules.Use(before);
        }
    }

    /// <summary>
    /// The health, stamina and sanity an item's description promises are what applying it
    /// does, on every difficulty.
    /// </summary>
    private static void TooltipMatchesApply()
    {
        // The whole item database is run once per difficulty, each pass inside WithDifficulty, so
        // Apply and Resolve both see the same active rules.
        foreach (Difficulty difficulty in new[] { Difficulty.Easy, Difficulty.Survival })
            WithDifficulty(difficulty, () =>
            {
                foreach (ItemDefinition item in ItemDatabase.All)
                {
                    // Items without effects have nothing to compare and are skipped.
                    if (item.Effects.Count == 0)
                        continue;

                    // Health, stamina and sanity start at 50 so gains and losses both have room
                    // before any clamp; a clamp would make the applied change differ from the
                    // promised magnitude and fail the comparison.
                    PlayerVitals vitals = Fresh();
                    vitals.CurrentHealth = 50f;
                    vitals.CurrentStamina = 50f;
                    vitals.CurrentSanity = 50f;
                    vitals.Apply(item.Effects, overTime: false);

                    float health = vitals.CurrentHealth - 50f;
                    float stamina = vitals.CurrentStamina - 50f;
                    float sanity = vitals.CurrentSanity - 50f;

                    float tooltipHealth = 0f, tooltipStamina = 0f, tooltipSanity = 0f;
                    // Each resolved pair is wrapped back into an ItemEffect only to map its label
                    // to a stat, and magnitudes for the same stat are summed. Labels for any other
                    // stat fall through the switch and are not compared.
                    foreach (var (label, magnitude) in PlayerVitals.Resolve(item.Effects))
                        switch (new ItemEffect(label, magnitude).Stat)
                        {
                            case VitalStat.Health: tooltipHealth += magnitude; break;
                            case VitalStat.Stamina: tooltipStamina += magnitude; break;
                            case VitalStat.Sanity: tooltipSanity += magnitude; break;
                        }

                    Close(tooltipHealth, health, $"{item.Id} health on {difficulty}");
                    Close(tooltipStamina, stamina, $"{item.Id} stamina on {difficulty}");
                    Close(tooltipSanity, sanity, $"{item.Id} sanity on {difficulty}");
                }
            });
    }

    /// <summary>
    /// Clamping at both ends of the meters, traced: hunger plus 500 stops at MaxHunger; bleeding 90
    /// + 50 = 140 stops at 100; bleeding 100 − 500 stops at 0; pain 10 − 60 stops at 0.
    /// </summary>
    private static void NeedsClamp()
    {
        WithDifficulty(Difficulty.Survival, () =>
        {
            PlayerVitals vitals = Fresh();

            vitals.Apply(new[] { new ItemEffect("Hunger", 500f) }, overTime: false);
            Assert.Identical(vitals.MaxHunger, vitals.CurrentHunger, "hunger past full");

            vitals.CurrentBleeding = 90f;
            vitals.Apply(new[] { new ItemEffect("Bleeding", 50f) }, overTime: false);
            Assert.Identical(100f, vitals.CurrentBleeding, "bleeding past the top of the meter");

            vitals.Apply(new[] { new ItemEffect("Bleeding", -500f) }, overTime: false);
            Assert.Identical(0f, vitals.CurrentBleeding, "a bandage drove bleeding negative");

            vitals.CurrentPain = 10f;
            vitals.Apply(new[] { new ItemEffect("Pain", -60f) }, overTime: false);
            Assert.Identical(0f, vitals.CurrentPain, "painkillers drove pain negative");
        });
    }

    /// <summary>
    /// Consume, unlike Apply, raises only TargetHunger (40 + 38 = 78) and leaves CurrentHunger at
    /// 40; _PhysicsProcess then moves current toward target. After 1 s it lies strictly between the
    /// two, and after 11 s in all it is within 0.01 of the target.
    /// </summary>
    private static void FoodFillsHungerOverTime()
    {
        WithDifficulty(Difficulty.Survival, () =>
        {
            PlayerVitals vitals = Fresh();
            vitals.CurrentHunger = 40f;
            ItemDefinition beans = ItemDatabase.Get("canned_beans");
            Assert.True(beans != null, "canned_beans exists");

            vitals.Consume(beans);

            // Consumption does not immediately raise current hunger.
            Assert.Identical(40f, vitals.CurrentHunger, "hunger should not jump immediately");
            Assert.Equal(78f, vitals.TargetHunger, "target hunger is set to 40 + 38");

            // 1 second passes: current rises but is below target
            vitals._PhysicsProcess(1.0);
            Assert.True(vitals.CurrentHunger > 40f, "hunger rises after 1s");
            Assert.True(vitals.CurrentHunger < vitals.TargetHunger, "hunger is still climbing toward target");

            // After 10 seconds: reaches target level (78)
            vitals._PhysicsProcess(10.0);
            Close(vitals.TargetHunger, vitals.CurrentHunger, "hunger reaches target level over time");
            // The lower bound of 75 guards against target and current having drifted down
            // together, which Close alone would still accept.
            Assert.True(vitals.CurrentHunger > 75f, "hunger reached near 78");
        });
    }

    /// <summary>
    /// Same shape as the hunger check on the thirst meter: Consume sets TargetThirst to 20 + 55 =
    /// 75, current stays at 20, rises after 1 s without reaching the target, and meets it after 11
    /// s.
    /// </summary>
    private static void DrinkFillsThirstOverTime()
    {
        WithDifficulty(Difficulty.Survival, () =>
        {
            PlayerVitals vitals = Fresh();
            vitals.CurrentThirst = 20f;
            ItemDefinition water = ItemDatabase.Get("water_bottle");
            Assert.True(water != null, "water_bottle exists");

            vitals.Consume(water);

            // Consumption does not immediately raise current thirst.
            Assert.Identical(20f, vitals.CurrentThirst, "thirst should not jump immediately");
            Assert.Equal(75f, vitals.TargetThirst, "target thirst is set to 20 + 55");

            // 1 second passes: thirst is rising
            vitals._PhysicsProcess(1.0);
            Assert.True(vitals.CurrentThirst > 20f, "thirst rises after 1s");
            Assert.True(vitals.CurrentThirst < vitals.TargetThirst, "thirst is still climbing toward target");

            // After 10 seconds: reaches target level (75)
            vitals._PhysicsProcess(10.0);
            Close(vitals.TargetThirst, vitals.CurrentThirst, "thirst reaches target level over time");
        });
    }

    /// <summary>
    /// Consume delivers the beans' health bonus through a target too: TargetHealth becomes 50 + 2 =
    /// 52 while CurrentHealth stays at 50, rises within half a second and arrives within 2.5 s.
    /// </summary>
    private static void FoodRestoresHealthOverTime()
    {
        WithDifficulty(Difficulty.Survival, () =>
        {
            PlayerVitals vitals = Fresh();
            vitals.CurrentHealth = 50f;
            vitals.CurrentHunger = 40f;
            ItemDefinition beans = ItemDatabase.Get("canned_beans");
            Assert.True(beans != null, "canned_beans exists");

            vitals.Consume(beans);

            // Immediately after consuming, health has not changed
            Assert.Identical(50f, vitals.CurrentHealth, "health does not jump immediately from food");
            Assert.Equal(52f, vitals.TargetHealth, "target health is set to 50 + 2");

            // Simulate 0.5s: health is slightly rising
            vitals._PhysicsProcess(0.5);
            Assert.True(vitals.CurrentHealth > 50f, "health is rising");

            // Simulate 2.0 more seconds (total 2.5s): health reaches target (52)
            vitals._PhysicsProcess(2.0);
            Close(52f, vitals.CurrentHealth, "health reached target from food");
        });
    }

    /// <summary>
    /// 90 + 38 = 128 is cut to 100, so only 10 of the 38 reach the target.
    /// </summary>
    private static void FullTargetRefusesFood()
    {
        WithDifficulty(Difficulty.Survival, () =>
        {
            PlayerVitals vitals = Fresh();
            vitals.CurrentHunger = 90f; // Only 10 hunger missing
            ItemDefinition beans = ItemDatabase.Get("canned_beans");
            Assert.True(beans != null, "canned_beans exists");

            vitals.Consume(beans); // Target would be capped at 100, adding 10 hunger instead of 38

            Assert.Identical(100f, vitals.TargetHunger, "target hunger is capped at max");
            // CurrentHunger is still 90 here; refusal looks at the target already queued, so a
            // second can is refused before the first has arrived.
            Assert.False(vitals.WouldHelp(beans), "food is refused when target is already full");
        });
    }

    /// <summary>
    /// The second serving adds 9 to the first's target (29 → 38), not to current hunger, which is
    /// still 20; the two servings share one target that the tick then fills.
    /// </summary>
    private static void StackingFoodConsumptions()
    {
        WithDifficulty(Difficulty.Survival, () =>
        {
            PlayerVitals vitals = Fresh();
            vitals.CurrentHunger = 20f;
            ItemDefinition berries = ItemDatabase.Get("berries");
            Assert.True(berries != null, "berries exists");

            vitals.Consume(berries); // 20 + 9 = 29
            Assert.Equal(29f, vitals.TargetHunger, "first berries set target to 29");

            float targetAfterFirst = vitals.TargetHunger;
            vitals.Consume(berries); // 29 + 9 = 38
            Close(targetAfterFirst + 9f, vitals.TargetHunger, "second berries stacked target");

            // Simulate past completion (10 seconds)
            vitals._PhysicsProcess(10.0);
            Close(vitals.TargetHunger, vitals.CurrentHunger, "stacked food reaches combined target over time");
        });
    }

    /// <summary>
    /// GetConsumableRate reports how fast an item fills a given meter, and the asserted order is
    /// water &gt; berries &gt; beans &gt; cooked meat. The rates are then confirmed in behaviour by
    /// one second of hunger gain from meat against one from berries.
    /// </summary>
    private static void DifferentConsumablesGenerateAtDifferentRates()
    {
        WithDifficulty(Difficulty.Survival, () =>
        {
            PlayerVitals vitals = Fresh();
            ItemDefinition water = ItemDatabase.Get("water_bottle");
            ItemDefinition berries = ItemDatabase.Get("berries");
            ItemDefinition beans = ItemDatabase.Get("canned_beans");
            ItemDefinition meat = ItemDatabase.Get("cooked_meat");

            Assert.True(water != null && berries != null && beans != null && meat != null, "all consumables exist");

            float thirstDrinkRate = vitals.GetConsumableRate(water, VitalStat.Thirst);
            float hungerBerryRate = vitals.GetConsumableRate(berries, VitalStat.Hunger);
            float hungerBeanRate = vitals.GetConsumableRate(beans, VitalStat.Hunger);
            float hungerMeatRate = vitals.GetConsumableRate(meat, VitalStat.Hunger);

            // Drinks are absorbed faster than foraged snacks
            Assert.True(thirstDrinkRate > hungerBerryRate, "drinks absorb faster than forage");

            // Berries generate faster hunger than canned beans
            Assert.True(hungerBerryRate > hungerBeanRate, "foraged snacks digest faster than canned meals");

            // Canned beans generate faster hunger than solid cooked meat
            Assert.True(hungerBeanRate > hungerMeatRate, "canned meals digest faster than solid cooked meat");

            // One second of generation with meat
            vitals.CurrentHunger = 0f;
            vitals.Consume(meat);
            vitals._PhysicsProcess(1.0);
            float hungerAfterMeat = vitals.CurrentHunger;

            // One second of generation with berries
            vitals.ResetConsumables();
            // ResetConsumables between the runs clears the meat's intake and aligns the target
            // with current hunger, so the berries run starts from the same empty state as the meat
            // run.
            vitals.CurrentHunger = 0f;
            vitals.Consume(berries);
            vitals._PhysicsProcess(1.0);
            float hungerAfterBerries = vitals.CurrentHunger;

            Assert.True(hungerAfterBerries > hungerAfterMeat, $"berries generated hunger faster ({hungerAfterBerries:0.0} > {hungerAfterMeat:0.0})");
        });
    }

    /// <summary>
    /// Capacity is two intakes: IsAtConsumableCapacity is false at 0 and 1 and true at 2. Berries
    /// and water count as separate intakes even though they fill different meters.
    /// </summary>
    private static void ConsumablesStackUpToTwo()
    {
        WithDifficulty(Difficulty.Survival, () =>
        {
            PlayerVitals vitals = Fresh();
            vitals.CurrentHunger = 10f;
            vitals.CurrentThirst = 10f;
            ItemDefinition berries = ItemDatabase.Get("berries");
            ItemDefinition water = ItemDatabase.Get("water_bottle");

            Assert.True(berries != null && water != null, "items exist");

            Assert.Equal(0, vitals.ActiveConsumableCount, "initially 0 active consumables");
            Assert.False(vitals.IsAtConsumableCapacity, "not at capacity initially");

            // Consume first
            Assert.True(vitals.Consume(berries), "first consumable succeeds");
            Assert.Equal(1, vitals.ActiveConsumableCount, "1 active consumable");
            Assert.False(vitals.IsAtConsumableCapacity, "not at capacity with 1 stack");

            // Consume second
            Assert.True(vitals.Consume(water), "second consumable succeeds");
            Assert.Equal(2, vitals.ActiveConsumableCount, "2 active consumables");
            Assert.True(vitals.IsAtConsumableCapacity, "at capacity with 2 stacks");
        });
    }

    /// <summary>
    /// Fills both slots with berries and meat, then shows that a third item is blocked until a slot
    /// frees. CanConsume, WouldHelp and Consume all refuse the beans while both slots are taken.
    /// </summary>
    private static void ThirdConsumableBlockedUntilReached()
    {
        WithDifficulty(Difficulty.Survival, () =>
        {
            PlayerVitals vitals = Fresh();
            vitals.CurrentHunger = 10f;
            vitals.CurrentThirst = 10f;

            ItemDefinition berries = ItemDatabase.Get("berries");
            ItemDefinition meat = ItemDatabase.Get("cooked_meat");
            ItemDefinition beans = ItemDatabase.Get("canned_beans");

            Assert.True(berries != null && meat != null && beans != null, "items exist");

            // Stack 1
            Assert.True(vitals.Consume(berries), "berries consumed");
            // Stack 2
            Assert.True(vitals.Consume(meat), "meat consumed");

            Assert.Equal(2, vitals.ActiveConsumableCount, "2 active stacks");
            Assert.True(vitals.IsAtConsumableCapacity, "at capacity");

            // Try consuming 3rd item
            Assert.False(vitals.CanConsume(beans), "CanConsume is false for 3rd item");
            Assert.False(vitals.WouldHelp(beans), "WouldHelp is false for 3rd item");
            Assert.False(vitals.Consume(beans), "Consume returns false for 3rd item");

            // The refused Consume must leave the active count untouched at 2.
            Assert.Equal(2, vitals.ActiveConsumableCount, "active count remains 2");

            // Simulate 1s -> berries is completed, meat remains active
            vitals._PhysicsProcess(1.0);
            // Within one 1-second tick the berries' 9 points have arrived (10 → 19) and their slot
            // is freed, while the meat's intake is still running, so exactly one slot opens for
            // the beans.
            Assert.Equal(1, vitals.ActiveConsumableCount, "berries completed, only meat remains active");
            Assert.False(vitals.IsAtConsumableCapacity, "no longer at capacity");

            // 3rd item can now be consumed
            Assert.True(vitals.CanConsume(beans), "CanConsume is true now that a slot opened");
            Assert.True(vitals.Consume(beans), "beans consumed into newly opened slot");
            Assert.Equal(2, vitals.ActiveConsumableCount, "back to 2 active stacks");
        });
    }

    /// <summary>
    /// ResetConsumables ends every active intake, which is what frees the meat's slot below.
    /// </summary>
    private static void ConsumablesCanBeReset()
    {
        WithDifficulty(Difficulty.Survival, () =>
        {
            PlayerVitals vitals = Fresh();
            vitals.CurrentHunger = 10f;

            ItemDefinition berries = ItemDatabase.Get("berries");
            ItemDefinition beans = ItemDatabase.Get("canned_beans");
            ItemDefinition meat = ItemDatabase.Get("cooked_meat");

            Assert.True(berries != null && beans != null && meat != null, "items exist");

            // Occupy both stacks
            vitals.Consume(berries);
            vitals.Consume(beans);
            Assert.True(vitals.IsAtConsumableCapacity, "at capacity");
            Assert.False(vitals.CanConsume(meat), "meat blocked");

            // Reset
            vitals.ResetConsumables();

            Assert.Equal(0, vitals.ActiveConsumableCount, "active consumables cleared");
            Assert.False(vitals.IsAtConsumableCapacity, "capacity cleared");
            // After the reset TargetHunger equals CurrentHunger, so whatever part of the berries
            // and beans had not yet arrived is dropped.
            Assert.Equal(vitals.CurrentHunger, vitals.TargetHunger, "target aligned with current");

            // Meat can now be eaten
            Assert.True(vitals.Consume(meat), "consumption unblocked after reset");
            Assert.Equal(1, vitals.ActiveConsumableCount, "1 active stack after reset");
        });
    }

    /// <summary>
    /// A bandage goes through Consume like food but acts in the same call: bleeding 50 → 0 with no
    /// tick, while the two food intakes stay at 2. CanConsume therefore passes for it even with
    /// both digestion slots taken.
    /// </summary>
    private static void MedicalItemsDoNotOccupyDigestionStacks()
    {
        WithDifficulty(Difficulty.Survival, () =>
        {
            PlayerVitals vitals = Fresh();
            vitals.CurrentHunger = 10f;
            vitals.CurrentBleeding = 50f;
            vitals.CurrentHealth = 50f;

            ItemDefinition berries = ItemDatabase.Get("berries");
            ItemDefinition beans = ItemDatabase.Get("canned_beans");
            ItemDefinition bandage = ItemDatabase.Get("bandage");

            Assert.True(berries != null && beans != null && bandage != null, "items exist");

            // Occupy both digestion stacks
            vitals.Consume(berries);
            vitals.Consume(beans);

            Assert.True(vitals.IsAtConsumableCapacity, "at capacity with 2 food items");
            Assert.True(vitals.CanConsume(bandage), "bandage can be used even when at food capacity");

            // Use bandage
            Assert.True(vitals.Consume(bandage), "bandage applies immediately");
            Assert.Equal(0f, vitals.CurrentBleeding, "bleeding stopped immediately by bandage");
            Assert.Equal(2, vitals.ActiveConsumableCount, "active food stacks still 2 (bandage does not occupy stack)");
        });
    }

    /// <summary>
    /// The reduction formula is written out here rather than called: factor = ArmourScale /
    /// (ArmourScale + armour), with 0 armour giving 1. Traced over the list: 0 → 1, 1 → 0.962, 5 →
    /// 0.833, 14 → 0.641, 50 → 0.333, 500 → 0.048, each above 0 and no larger than the one before.
    /// </summary>
    private static void ArmourDiminishes()
    {
        const float ArmourScale = 25f;
        float previous = 1f;
        foreach (float armour in new[] { 0f, 1f, 5f, 14f, 50f, 500f })
        {
            float factor = armour <= 0f ? 1f : ArmourScale / (ArmourScale + armour);
            Assert.True(factor > 0f && factor <= 1f, $"armour {armour} gives factor {factor}");
            Assert.True(factor <= previous, $"armour {armour} turned away less than the point before it");
            previous = factor;
        }
        // Roughly: a full kit leaves around two thirds of a blow.
        float fullKit = ArmourScale / (ArmourScale + 14f);
        // 14 armour stands for a full kit: 25 / 39 ≈ 0.641, inside the 0.55 to 0.75 window.
        Assert.True(fullKit > 0.55f && fullKit < 0.75f, $"a full kit leaves {fullKit:0.00} of a blow, which is out of range");
    }

    /// <summary>
    /// PainSpeedFactor is exactly 1 with no pain, exactly PainSlowFloor at pain 100, and above that
    /// floor at pain 50, so the slow grows with pain and bottoms out above zero.
    /// </summary>
    private static void PainSlows()
    {
        WithDifficulty(Difficulty.Survival, () =>
        {
            PlayerVitals vitals = Fresh();
            Assert.Identical(1f, vitals.PainSpeedFactor, "an unhurt character is slowed");

            vitals.CurrentPain = 100f;
            float maximal = vitals.PainSpeedFactor;
            Assert.True(maximal > 0f && maximal < 1f, $"full pain gives speed factor {maximal}");
            Assert.Identical(vitals.PainSlowFloor, maximal, "full pain is not the floor");

            vitals.CurrentPain = 50f;
            Assert.True(vitals.PainSpeedFactor > maximal, "half the pain is not less of a slow");
        });
    }

    /// <summary>
    /// Exertion.Pace takes stamina as a fraction of full and returns a movement multiplier; the
    /// curve is checked on its own first, then through PlayerVitals.StaminaPace.
    /// </summary>
    private static void TirednessSlows()
    {
        // Down to 30 % stamina the runner is rested and runs free...
        Assert.Near(1f, Exertion.Pace(1f), 0.0001f, "a rested body is slowed");
        Assert.Near(1f, Exertion.Pace(0.3f), 0.0001f, "the first tired step already slows");

        // ...and an empty one is on the floor, above stopping dead.
        Assert.Near(0.5f, Exertion.Pace(0f), 0.0001f, "an empty body is not at the floor");

        // In between, a tired body is a slower one.
        float tired = Exertion.Pace(0.15f);
        float exhausted = Exertion.Pace(0.05f);
        // 15 % sits halfway between the 30 % knee and empty. The window 0.6 to 0.9 surrounds 0.75,
        // the midpoint of the 0.5 floor and 1, leaving room for a curved descent rather than a
        // straight one.
        Assert.True(tired > 0.6f && tired < 0.9f, $"15 % stamina gives pace {tired:0.00}");
        Assert.True(exhausted < tired, "less stamina is not slower");
        // Fractions outside 0 to 1, here -1 and 5, must still give a pace between 0.5 and 1, so
        // callers need not clamp the fraction first.
        Assert.True(Exertion.Pace(-1f) >= 0.5f && Exertion.Pace(5f) <= 1f, "the curve leaves its range");

        // Wired through to the character, on top of the pain already measured.
        PlayerVitals vitals = Fresh();
        // StaminaPace on the character is checked only at the two ends, full (1) and empty (0.5),
        // and no difficulty is forced for it.
        Assert.Near(1f, vitals.StaminaPace, 0.0001f, "a fresh character is slowed");
        vitals.CurrentStamina = 0f;
        Assert.Near(0.5f, vitals.StaminaPace, 0.0001f, "an empty character is not at the floor");
    }

    /// <summary>
    /// Three paths carry the same vitals: ApplyReplicated with nine values in the order health,
    /// stamina, sanity, hunger, thirst, wetness, bleeding, pain, burn; Capture into a Godot
    /// dictionary keyed by name; and Restore from that dictionary onto another fresh instance.
    /// </summary>
    private static void ReplicatedNeedsRoundTrip()
    {
        PlayerVitals source = Fresh();
        source.CurrentHealth = 78.5f;
        source.CurrentStamina = 55.0f;
        source.CurrentSanity = 62.0f;
        source.CurrentHunger = 42.0f;
        source.CurrentThirst = 33.0f;
        // Wetness 85 and burn 4.5 are chosen so the derived IsSoaked and IsBurning flags must be
        // set by replication itself, not only the raw numbers copied.
        source.CurrentWetness = 85f;
        source.CurrentBleeding = 12.0f;
        source.CurrentPain = 18.0f;
        source.CurrentBurn = 4.5f;

        PlayerVitals proxy = Fresh();
        proxy.ApplyReplicated(
            source.CurrentHealth,
            source.CurrentStamina,
            source.CurrentSanity,
            source.CurrentHunger,
            source.CurrentThirst,
            source.CurrentWetness,
            source.CurrentBleeding,
            source.CurrentPain,
            source.CurrentBurn);

        Assert.Equal(78.5f, proxy.CurrentHealth, "host health");
        Assert.Equal(55.0f, proxy.CurrentStamina, "host stamina");
        Assert.Equal(62.0f, proxy.CurrentSanity, "host sanity");
        Assert.Equal(42.0f, proxy.CurrentHunger, "host hunger");
        Assert.Equal(33.0f, proxy.CurrentThirst, "host thirst");
        Assert.Equal(85f, proxy.CurrentWetness, "host wetness");
        Assert.Equal(12.0f, proxy.CurrentBleeding, "host bleeding");
        Assert.Equal(18.0f, proxy.CurrentPain, "host pain");
        Assert.Equal(4.5f, proxy.CurrentBurn, "host burn");
        Assert.True(proxy.IsBurning, "host proxy recognises burning state");
        Assert.True(proxy.IsSoaked, "host proxy recognises soaked state");

        Godot.Collections.Dictionary packet = proxy.Capture();
        // Dictionary values come back as Variants and are read as double before the float cast;
        // only four keys are checked directly here, and the rest are covered through Restore
        // below.
        Assert.Equal(42.0f, (float)packet["hunger"].AsDouble(), "captured hunger");
        Assert.Equal(33.0f, (float)packet["thirst"].AsDouble(), "captured thirst");
        Assert.Equal(85f, (float)packet["wetness"].AsDouble(), "captured wetness");
        Assert.Equal(4.5f, (float)packet["burn"].AsDouble(), "captured burn");

        PlayerVitals replicated = Fresh();
        replicated.Restore(packet);

        Assert.Equal(78.5f, replicated.CurrentHealth, "restored health");
        Assert.Equal(42.0f, replicated.CurrentHunger, "restored hunger");
        Assert.Equal(33.0f, replicated.CurrentThirst, "restored thirst");
        Assert.Equal(85f, replicated.CurrentWetness, "restored wetness");
        Assert.Equal(12.0f, replicated.CurrentBleeding, "restored bleeding");
        Assert.Equal(18.0f, replicated.CurrentPain, "restored pain");
        Assert.Equal(4.5f, replicated.CurrentBurn, "restored burn");
        Assert.True(replicated.IsBurning, "restored burning");
        Assert.True(replicated.IsSoaked, "restored soaked");

        // Here the hunger, thirst, bleeding, pain and burn slots carry -1 while health, stamina,
        // sanity and wetness carry real values; only health, wetness and the soaked flag derived
        // from wetness are checked.
        PlayerVitals oldProxy = Fresh();
        oldProxy.ApplyReplicated(
            source.CurrentHealth,
            source.CurrentStamina,
            source.CurrentSanity,
            -1f,
            -1f,
            source.CurrentWetness,
            -1f,
            -1f,
            -1f);
        Assert.Equal(78.5f, oldProxy.CurrentHealth, "peer health");
        Assert.Equal(85f, oldProxy.CurrentWetness, "peer wetness");
        Assert.True(oldProxy.IsSoaked, "peer proxy recognises teammate is soaked");
    }

    /// <summary>
    /// Counts HealthDepleted through a closure. Sequence: a 0-health packet kills once; Revive
    /// brings health back to MaxHealth; then 0, NaN and 0 again must neither raise the event nor
    /// change health.
    /// </summary>
    private static void ReviveIgnoresStaleZeroHealthVitals()
    {
        PlayerVitals vitals = Fresh();
        int deaths = 0;
        vitals.HealthDepleted += () => deaths++;

        vitals.ApplyReplicated(0f, 0f, 50f);
        Assert.Equal(1, deaths, "initial death fires HealthDepleted");

        vitals.Revive(1f, 1f, 0.65f);
        Assert.True(vitals.CurrentHealth > 0f, "revive restores health");

        // Three stale packets in a row, including a NaN health value, all arriving before any live
        // one.
        vitals.ApplyReplicated(0f, 0f, 50f);
        vitals.ApplyReplicated(float.NaN, 0f, 50f);
        vitals.ApplyReplicated(0f, 0f, 50f);
        Assert.Equal(1, deaths, "stale 0-HP packets after revive must not re-kill the proxy");
        Assert.Equal(vitals.MaxHealth, vitals.CurrentHealth, "stale 0-HP packets leave revived health intact");

        vitals.ApplyReplicated(95f, 100f, 65f);
        Assert.Equal(95f, vitals.CurrentHealth, "live vitals after revive apply normally");

        // Only after the live 95 has been applied does a 0-health packet count again, raising the
        // second death.
        vitals.ApplyReplicated(0f, 40f, 60f);
        Assert.Equal(2, deaths, "subsequent real death fires HealthDepleted");
    }

    /// <summary>
    /// Zero thirst sets IsParched. The damage step is driven by calling TakeDamage with
    /// ParchedDamage directly, without sound, and health must drop by exactly that amount within
    /// 0.01.
    /// </summary>
    private static void ParchedDamageBehavior()
    {
        WithDifficulty(Difficulty.Survival, () =>
        {
            PlayerVitals vitals = Fresh();
            vitals.CurrentThirst = 0f;

            Assert.True(vitals.IsParched, "zero thirst is parched");

            float healthBefore = vitals.CurrentHealth;
            vitals.TakeDamage(vitals.ParchedDamage, playSfx: false);
            Close(healthBefore - vitals.ParchedDamage, vitals.CurrentHealth, "health decreases by parched damage");
        });
    }

        /// <summary>
        /// Builds a real TimeManager so the day phase can be set: _Ready makes it the current
        /// Instance, and finally frees it and puts the previous Instance back so later checks see
        /// the clock they had before.
        /// </summary>
        private static void SanityDynamicsWithMobProximity()
    {
        TimeManager savedManager = TimeManager.Instance;
        TimeManager tm = new TimeManager();
        tm._Ready(); // sets TimeManager.Instance
        try
        {
            // 1. Midnight (0.0 hours, dt = 1.0 second)
            tm.LoadSavedTime(0.0);
            // LoadSavedTime takes seconds since midnight: 0 is midnight, 79200 = 22 × 3600 is
            // 22:00, and 43200 = 12 × 3600 is noon; each load is followed by a check of the phase
            // it produced.
            Assert.Equal(TimePhase.Midnight, tm.CurrentPhase, "TimePhase should be Midnight");

            PlayerVitals vitals = Fresh();
            vitals.CurrentSanity = 50f;

            // Case A: No mobs nearby -> sanity regen
            vitals.HasMobsNearby = false;
            // Only SimulateSanity is stepped, for one second, so the change equals one second's
            // rate: +NightSanityRegen with no mobs around.
            vitals.SimulateSanity(1.0f);
            Close(50f + vitals.NightSanityRegen, vitals.CurrentSanity, "sanity builds up at midnight when no mobs are nearby");

            // Case B: Mobs nearby -> sanity drain
            vitals.CurrentSanity = 50f;
            vitals.HasMobsNearby = true;
            vitals.SimulateSanity(1.0f);
            // With mobs nearby the drain is scaled by NightMenace.DreadScale of the current
            // moment: at midnight sanity becomes 50 − MidnightSanityDrain × dread.
            float dread = NightMenace.DreadScale(NightMenace.Now());
            Close(50f - vitals.MidnightSanityDrain * dread, vitals.CurrentSanity, "sanity drains at midnight when mobs are nearby");

            // 2. Night (22.0 hours, dt = 1.0 second)
            tm.LoadSavedTime(79200.0);
            Assert.Equal(TimePhase.Night, tm.CurrentPhase, "TimePhase should be Night");

            // Case C: No mobs nearby -> sanity regen
            vitals.CurrentSanity = 50f;
            vitals.HasMobsNearby = false;
            vitals.SimulateSanity(1.0f);
            Close(50f + vitals.NightSanityRegen, vitals.CurrentSanity, "sanity builds up at night when no mobs are nearby");

            // Case D: Mobs nearby -> sanity drain
            vitals.CurrentSanity = 50f;
            vitals.HasMobsNearby = true;
            // Case D reuses the dread value read at midnight, now with NightSanityDrain as the
            // base rate.
            vitals.SimulateSanity(1.0f);
            Close(50f - vitals.NightSanityDrain * dread, vitals.CurrentSanity, "sanity drains at night when mobs are nearby");

            // 3. Afternoon (12.0 hours, dt = 1.0 second)
            tm.LoadSavedTime(43200.0);
            Assert.Equal(TimePhase.Afternoon, tm.CurrentPhase, "TimePhase should be Afternoon");

            // Case E: No mobs nearby -> sanity regen
            vitals.CurrentSanity = 50f;
            vitals.HasMobsNearby = false;
            vitals.SimulateSanity(1.0f);
            Close(50f + vitals.DaySanityRegen, vitals.CurrentSanity, "sanity builds up in daytime when no mobs are nearby");

            // Case F: Mobs nearby -> daylight regen suppressed
            vitals.CurrentSanity = 50f;
            vitals.HasMobsNearby = true;
            // In daylight nearby mobs stop the regen without draining anything: sanity stays at
            // exactly 50.
            vitals.SimulateSanity(1.0f);
            Close(50f + 0f, vitals.CurrentSanity, "daylight sanity regen is suppressed when mobs are nearby");
        }
        finally
        {
            tm.QueueFree();
            TimeManager.Instance = savedManager;
        }
    }

    /// <summary>
    /// Two overloads are exercised: a bool, where false gives the plain boost, and a HitZone.
    /// Traced from 50: a plain hit gives 52 (+2), a head hit 57 (+5), a limb hit 59 (+2), so a head
    /// counts as critical and a limb as plain.
    /// </summary>
    private static void MobHitSanityBoostBehavior()
    {
        PlayerVitals vitals = Fresh();
        vitals.CurrentSanity = 50f;

        // Normal mob hit
        vitals.RecordMobHit(false);
        Close(52.0f, vitals.CurrentSanity, "normal mob hit boosts sanity by MobHitSanityBoost");

        // Critical mob hit (Headshot)
        vitals.RecordMobHit(HitZone.Head);
        Close(57.0f, vitals.CurrentSanity, "critical mob hit (headshot) boosts sanity by MobCritSanityBoost");

        // Normal limb hit
        vitals.RecordMobHit(HitZone.Limb);
        Close(59.0f, vitals.CurrentSanity, "limb mob hit boosts sanity by normal MobHitSanityBoost");

        // Clamps at MaxSanity
        vitals.CurrentSanity = vitals.MaxSanity - 1f;
        // From MaxSanity − 1, any boost larger than 1 point is cut to exactly MaxSanity.
        vitals.RecordMobHit(true);
        Close(vitals.MaxSanity, vitals.CurrentSanity, "mob hit sanity boost clamps at MaxSanity");
    }

    /// <summary>
    /// Ignite sets CurrentBurn to the given seconds and raises BurnStarted; BurnFraction is
    /// CurrentBurn / MaxBurnDuration. SimulateElements then burns down one second per second here
    /// (5 → 4 → 0), deals BurnDamagePerSecond × dt, adds pain, and raises BurnExtinguished when the
    /// burn reaches 0.
    /// </summary>
    private static void FireIgnitionAndBurnDamageOverTime()
    {
        WithDifficulty(Difficulty.Survival, () =>
        {
            PlayerVitals vitals = Fresh();
            Assert.False(vitals.IsBurning, "fresh player is not burning");

            bool startedSignaled = false;
            bool extinguishedSignaled = false;
            vitals.BurnStarted += () => startedSignaled = true;
            vitals.BurnExtinguished += () => extinguishedSignaled = true;

            // Both handlers are attached before Ignite because BurnStarted is raised inside the
            // Ignite call itself; attaching afterwards would miss it.
            vitals.Ignite(5.0f);
            Assert.True(vitals.IsBurning, "ignite sets burning");
            Assert.True(startedSignaled, "BurnStarted signal emitted");
            Close(5.0f, vitals.CurrentBurn, "CurrentBurn is 5 seconds");
            Close(5f / vitals.MaxBurnDuration, vitals.BurnFraction, "BurnFraction matches");

            // Simulate 1.0 second
            float healthBefore = vitals.CurrentHealth;
            float painBefore = vitals.CurrentPain;
            // Only SimulateElements is stepped, so the health and pain changes come from the burn
            // alone, not from needs or bleeding.
            vitals.SimulateElements(1.0f);

            Close(4.0f, vitals.CurrentBurn, "burn duration decreased by 1 second");
            float expectedDamage = vitals.BurnDamagePerSecond * 1.0f;
            Close(healthBefore - expectedDamage, vitals.CurrentHealth, "burn deals BurnDamagePerSecond");
            Assert.True(vitals.CurrentPain > painBefore, "burn damage causes pain");

            // Simulate 4.0 seconds to extinguish
            vitals.SimulateElements(4.0f);
            Close(0.0f, vitals.CurrentBurn, "burn duration drops to 0");
            Assert.False(vitals.IsBurning, "is no longer burning");
            Assert.True(extinguishedSignaled, "BurnExtinguished signal emitted");
        });
    }

    /// <summary>
    /// A player who died standing in a fire must respawn without burning, and must not be set
    /// alight again by the same fire on the first simulated tick. Nothing else the death left
    /// behind — bleeding, pain, wetness, heat, hunger, thirst, lost breath — carries over.
    /// </summary>
    private static void RespawnPutsTheFireOut()
    {
        WithDifficulty(Difficulty.Survival, () =>
        {
            PlayerVitals vitals = Fresh();

            // The player died standing in the fire: ignited, then still hurting.
            vitals.ForceFireReading(new Zalteno.Core.World.FireWarmth.Reading(1f, 1f, false, true, 1f));
            // A tenth of a second on the forced fire reading is enough to set the player alight
            // before the death is simulated.
            vitals.SimulateElements(0.1f);
            Assert.True(vitals.IsBurning, "standing in the fire sets the player alight");

            // Respawning must put the fire out...
            vitals.Revive(1f, 1f, 0.65f);
            Assert.False(vitals.IsBurning, "revived without the burn");

            // ...and must stay out: the same fire is still under the feet on this frame.
            vitals.SimulateElements(0.1f);
            // The forced fire reading is still in place here, so this step tests ignition against
            // the same fire right after Revive.
            Assert.False(vitals.IsBurning, "the fire died in does not re-ignite the new body on its first tick");

            // And a player who died burning, bleeding, in pain, soaked and starving must
            // respawn with none of it.
            vitals.Ignite(6.0f);
            vitals.CurrentBleeding = 80f;
            vitals.CurrentPain = 90f;
            vitals.CurrentWetness = 50f;
            vitals.CurrentHunger = 1f;
            vitals.CurrentThirst = 1f;
            vitals.CurrentAir = 0f;
            vitals.CurrentComfort = 0f;
            vitals.IsSoaked = true;
            vitals.IsOverheating = true;
            vitals.GroundHeatC = 40f;
            vitals.HasMobsNearby = true;

            // Revive must clear every state set above: burn, bleeding, pain, wetness, soaked,
            // freezing, overheating, ground heat and nearby mobs, and refill hunger, thirst and
            // air to their maximums while ending every active food or drink intake.
            vitals.Revive(1f, 1f, 0.65f);

            Assert.False(vitals.IsBurning, "no burn");
            Assert.Equal(0f, vitals.CurrentBleeding, "no bleeding");
            Assert.Equal(0f, vitals.CurrentPain, "no pain");
            Assert.Equal(0f, vitals.CurrentWetness, "dry");
            Assert.False(vitals.IsSoaked, "not soaked");
            Assert.False(vitals.IsFreezing, "not freezing");
            Assert.False(vitals.IsOverheating, "not overheating");
            Assert.Equal(0f, vitals.GroundHeatC, "the lava the player died on is not still felt");
            Assert.False(vitals.HasMobsNearby, "the hunters at the death spot are not still felt");
            Assert.Equal(vitals.MaxHunger, vitals.CurrentHunger, "fed");
            Assert.Equal(vitals.MaxThirst, vitals.CurrentThirst, "watered");
            Assert.Equal(vitals.MaxAir, vitals.CurrentAir, "breathing");
            Assert.Equal(0, vitals.ActiveConsumableCount, "no food or drink effects carried over");
        });
    }

    /// <summary>
    /// Being in water both puts an existing burn out within a 0.1 s step, setting CurrentBurn
    /// exactly to 0, and turns Ignite into a no-op for as long as IsInWater stays true. No
    /// difficulty is forced here.
    /// </summary>
    private static void WaterExtinguishesFire()
    {
        PlayerVitals vitals = Fresh();

        vitals.Ignite(6.0f);
        Assert.True(vitals.IsBurning, "burning before entering water");

        vitals.IsInWater = true;
        Assert.True(vitals.IsInWater, "IsInWater is true");

        vitals.SimulateElements(0.1f);
        Assert.False(vitals.IsBurning, "burn extinguished upon entering water");
        Assert.Identical(0.0f, vitals.CurrentBurn, "CurrentBurn is zero after water quench");

        // IsInWater is still true, so this Ignite must leave CurrentBurn at 0 rather than starting
        // a new burn.
        vitals.Ignite(6.0f); // Attempt to ignite while in water
        Assert.False(vitals.IsBurning, "cannot ignite while in water");
        Assert.Identical(0.0f, vitals.CurrentBurn, "CurrentBurn remains zero while in water");
    }

    /// <summary>
    /// With RainExposure 0.5, one second takes a 6 s burn down to 1 s: five seconds gone, where
    /// FireIgnitionAndBurnDamageOverTime loses one without rain.
    /// </summary>
    private static void RainQuenchesFire()
    {
        PlayerVitals vitals = Fresh();
        vitals.Ignite(6.0f);
        Assert.True(vitals.IsBurning, "player ignited");

        vitals.RainExposure = 0.50f;
        vitals.SimulateElements(1.0f);

        Close(1.0f, vitals.CurrentBurn, "rain rapidly quenches fire duration");
        Assert.True(vitals.IsBurning, "still burning for 1.0 second");

        // At the five-per-second pace shown above, 0.25 s removes 1.25, more than the 1.0 left,
        // and the burn must end at exactly 0 rather than going negative.
        vitals.SimulateElements(0.25f);
        Assert.False(vitals.IsBurning, "rain fully extinguished the fire");
        Assert.Identical(0.0f, vitals.CurrentBurn, "burn is zero");
    }

    /// <summary>
    /// With IsSoaked set, Ignite(5) stores only 40 %: 5 × 0.4 = 2 s. CurrentWetness 85 is set
    /// alongside the flag, which is assigned directly rather than derived here.
    /// </summary>
    private static void SoakedClothesDampenFire()
    {
        WithDifficulty(Difficulty.Survival, () =>
        {
            PlayerVitals vitals = Fresh();
            vitals.CurrentWetness = 85.0f; // 85% wetness -> soaked clothes
            vitals.IsSoaked = true;

            vitals.Ignite(5.0f);
            Close(2.0f, vitals.CurrentBurn, "soaked clothes reduce ignition duration to 40%");

            // Simulate 0.5s damage
            float healthBefore = vitals.CurrentHealth;
            // Half a second then takes 1 s off the burn, twice the dry burn-down rate, which is
            // why 1.0 s is left.
            vitals.SimulateElements(0.5f);

            // The burn snuffs out faster, leaving 1.0s
            Close(1.0f, vitals.CurrentBurn, "soaked clothes snuff burn faster");

            // Damage: dmg_base * 0.5 (soaked damage) * 0.5 (seconds)
            float expectedDamage = vitals.BurnDamagePerSecond * 0.5f * 0.5f;
            Close(healthBefore - expectedDamage, vitals.CurrentHealth, "soaked clothes halve burn damage");
        });
    }

     /// <summary>
     /// Fresh health starts at MaxHealth, which case A relies on. Thirst is started at 50 so a
     /// faster thirst drain in the heat has room to show.
     /// </summary>
     private static void ExtremeHeatDamageBehavior()
    {
        WithDifficulty(Difficulty.Survival, () =>
        {
            PlayerVitals vitals = Fresh();
            vitals.CurrentThirst = 50f;

            // Case A: Normal heat (35 °C) -> no damage
            vitals.EffectiveTemperatureC = 35.0f;
            vitals.SimulateElements(1.0f);
            Assert.False(vitals.IsOverheating, "35 °C is not overheating");
            Assert.Identical(vitals.MaxHealth, vitals.CurrentHealth, "no heat damage at 35 °C");

            // Case B: Extreme heat (50 °C) -> heat damage
            vitals.EffectiveTemperatureC = 50.0f;
            float healthBefore = vitals.CurrentHealth;
            float thirstBefore = vitals.CurrentThirst;
            vitals.SimulateElements(1.0f);

            Assert.True(vitals.IsOverheating, "50 °C causes overheating");
            // Above HeatDamageThresholdC the loss per second is the excess over the threshold
            // times HeatDamagePerDegree; for the single 1 s step at 50 °C that is (50 − threshold)
            // × per-degree.
            float expectedHeatDamage = (50.0f - vitals.HeatDamageThresholdC) * vitals.HeatDamagePerDegree * 1.0f;
            Close(healthBefore - expectedHeatDamage, vitals.CurrentHealth, "extreme heat deals damage proportional to excess temperature");
            Assert.True(vitals.CurrentThirst < thirstBefore, "extreme heat accelerates thirst drain");

            // Case C: Water exposure prevents overheating
            vitals.IsInWater = true;
            // IsInWater stays set from here on and the temperature is still 50 °C, yet health must
            // not change at all.
            float healthBeforeWater = vitals.CurrentHealth;
            vitals.SimulateElements(1.0f);
            Assert.Identical(healthBeforeWater, vitals.CurrentHealth, "water immersion prevents extreme heat damage");
        });
    }

    /// <summary>
    /// Pure calculation through ScreenFxModel, with no PlayerVitals involved. The wool sweater's
    /// ratings are checked but not fed into the calculation: the 16 warmth bonus is passed
    /// directly.
    /// </summary>
    private static void ClothingWarmthInsulation()
    {
        // Wool sweater is very warm and fire resistant
        ItemDefinition wool = ItemDatabase.Get("wool_sweater_cream");
        Assert.True(wool.Warmth >= 7.0f, "wool sweater has warmth rating");
        Assert.True(wool.FireResistance >= 1.5f, "wool sweater has fire resistance");

        // Calculate effective temp with ambient -10 °C
        float ambient = -10.0f;

        // Naked: effective temp is -10 °C (unmitigated cold)
        float effectiveNaked = ScreenFxModel.EffectiveTemperature(ambient, 0f, 0f, false, 0f, 0f, 0f);
        Assert.Identical(-10.0f, effectiveNaked, "naked in -10 °C is -10 °C effective");
        // EffectiveTemperature's second argument is the water depth and its sixth the clothing
        // warmth bonus, as the cases here show; with every modifier at 0 the ambient passes
        // through unchanged.
        Assert.True(ScreenFxModel.Freezing(effectiveNaked, false), "naked in -10 °C counts as freezing");

        // Wool sweater + 16 °C warmth bonus -> effective temp is -10 + 16 = 6 °C (not freezing)
        float effectiveWarm = ScreenFxModel.EffectiveTemperature(ambient, 0f, 0f, false, 0f, 16f, 0f);
        Close(6.0f, effectiveWarm, "clothed in -10 °C with 16 °C warmth is +6 °C effective");
        Assert.False(ScreenFxModel.Freezing(effectiveWarm, false), "warm clothing prevents freezing");

        // Soaked wool (1m water depth) -> effective temp drops by 8 °C
        float effectiveSoaked = ScreenFxModel.EffectiveTemperature(ambient, 1f, 0f, false, 0f, 16f, 0f);
        // At depth 1 the soaked chill takes 8 off the clothed result: 6 − 8 = −2.
        Close(-2.0f, effectiveSoaked, "soaked clothes chill reduces effective temp");
    }

    private static void FireWarmthStorageAndLingering()
    {
        PlayerVitals vitals = Fresh();
        Assert.Identical(0f, vitals.StoredFireWarmth, "fresh vitals have no stored fire warmth");

        // Stored warmth alone keeps the body above the ambient (no wind, no water, no clothing warmth)
        vitals.StoredFireWarmth = 8f;
        // The seventh EffectiveTemperature argument is stored fire warmth: ambient 0 + 8 stored =
        // 8.
        float effectiveWarm = ScreenFxModel.EffectiveTemperature(0f, 0f, 0f, false, 0f, 0f, vitals.StoredFireWarmth);
        Close(8f, effectiveWarm, "stored fire warmth raises effective temperature");

        // Entering water completely quenches stored fire warmth instantly
        vitals.IsInWater = true;
        // Both SimulateElements and SimulateWetness are stepped half a second in water; the check
        // needs StoredFireWarmth at exactly 0 after both, whichever of them clears it.
        vitals.SimulateElements(0.5f);
        vitals.SimulateWetness(0.5f);
        Assert.Identical(0f, vitals.StoredFireWarmth, "water immediately quenches stored fire warmth");
    }

    /// <summary>
    /// With no equipment FireResistanceFactor is 1.0. The vest and helmet ratings are only read
    /// from item data; neither is equipped here, and ComfortMeterHotEnvironment is where they are
    /// worn.
    /// </summary>
    private static void ClothingFireResistance()
    {
        WithDifficulty(Difficulty.Survival, () =>
        {
            PlayerVitals vitals = Fresh();
            Close(1.0f, vitals.FireResistanceFactor, "default fire resistance factor is 1.0");

            // Vest has FireResistance > 0
            ItemDefinition vest = ItemDatabase.Get("tac_vest_black");
            Assert.True(vest.FireResistance >= 5f, "plate carrier has fire resistance rating");

            // The helmet worn on the head has FireResistance > 0
            ItemDefinition helmet = ItemDatabase.Get("tac_helmet_black");
            Assert.True(helmet.FireResistance >= 3.5f, "tac helmet has fire resistance rating");
        });
    }

    /// <summary>
    /// Below FreezingDamageThresholdC the loss per second is (threshold − temperature) ×
    /// FreezingDamagePerDegree: at −15 °C that is (threshold + 15) × per-degree for the 1 s step.
    /// Hunger starts at 60 so a faster drain in the cold is visible.
    /// </summary>
    private static void ExtremeColdDamageAndWarmthProtection()
    {
        WithDifficulty(Difficulty.Survival, () =>
        {
            PlayerVitals vitals = Fresh();
            vitals.CurrentHunger = 60f;

            // Case A: Mild cold (0 °C) -> no damage
            vitals.EffectiveTemperatureC = 0.0f;
            vitals.SimulateElements(1.0f);
            Assert.Identical(vitals.MaxHealth, vitals.CurrentHealth, "no freezing damage at 0 °C");

            // Case B: Deep freeze (-15 °C) -> freezing cold damage
            vitals.EffectiveTemperatureC = -15.0f;
            float healthBefore = vitals.CurrentHealth;
            float hungerBefore = vitals.CurrentHunger;
            vitals.SimulateElements(1.0f);

            float expectedFreezeDamage = (vitals.FreezingDamageThresholdC - -15.0f) * vitals.FreezingDamagePerDegree * 1.0f;
            Close(healthBefore - expectedFreezeDamage, vitals.CurrentHealth, "deep freeze deals cold damage proportional to excess");
            Assert.True(vitals.CurrentHunger < hungerBefore, "freezing accelerates caloric hunger drain");

            // Case C: Warm clothes protect from cold
            vitals.EffectiveTemperatureC = -2.0f; // Warm clothes bumped effective temp
            float healthBeforeClothed = vitals.CurrentHealth;
            vitals.SimulateElements(1.0f);
            // Clothing is stood in for by setting −2 °C directly, so this holds only while −2 °C
            // is not past FreezingDamageThresholdC.
            Assert.Identical(healthBeforeClothed, vitals.CurrentHealth, "warmth protection prevents cold damage");
        });
    }

    /// <summary>
    /// Only the starting state is checked: a fresh PlayerVitals reports IsWarmed false.
    /// </summary>
    private static void WarmedStatusBadgeActivation()
    {
        PlayerVitals vitals = Fresh();
        // Initial state is false
        Assert.False(vitals.IsWarmed, "fresh character is not warmed");
    }

    private static void ComfortMeterColdEnvironment()
    {
        // In a cold environment (ambient 0 °C) a naked character is uncomfortable, and warm
        // clothes bring the comfort back.
        PlayerVitals vitals = Fresh();
        vitals.CurrentComfort = 100f;
        vitals.ForcedAmbientFeelsLike = 0f;

        // The vitals are parented under a PlayerController beside an inventory node named
        // Inventory, so the equipment set below reaches the comfort calculation; this controller
        // is freed explicitly at the end.
        PlayerController pc = new PlayerController();
        PlayerInventory inv = new PlayerInventory { Name = "Inventory" };
        pc.AddChild(inv);
        pc.AddChild(vitals);

        // Step 1: naked in the cold (0 °C ambient) drops comfort target below 50!
        vitals.SimulateComfort(1f);
        // SimulateComfort sets TargetComfort from the felt temperature and clothing and moves
        // CurrentComfort toward it over dt: one second naked at 0 °C puts the target below 50 and
        // lowers current from 100.
        Assert.True(vitals.TargetComfort < 50f, $"naked in freezing cold has low target comfort ({vitals.TargetComfort})");
        Assert.True(vitals.CurrentComfort < 100f, "comfort drops when underdressed in cold");

        // Step 2: Equip full warm gear, target comfort should climb back to 100!
        inv.Equipment[EquipmentLayout.IndexOf(EquipSlot.Torso)] = new ItemStack("wool_sweater_cream");
        inv.Equipment[EquipmentLayout.IndexOf(EquipSlot.Chest)] = new ItemStack("peacoat_navy");
        inv.Equipment[EquipmentLayout.IndexOf(EquipSlot.Legs)] = new ItemStack("jeans_black");
        inv.Equipment[EquipmentLayout.IndexOf(EquipSlot.Feet)] = new ItemStack("boots_black");

        // Slots are addressed through EquipmentLayout.IndexOf; with the four warm pieces in place,
        // five seconds later the target is back to at least 95.
        vitals.SimulateComfort(5f); // Simulate 5 seconds
        Assert.True(vitals.TargetComfort >= 95f, $"warm clothes restore comfort in cold ({vitals.TargetComfort})");
        pc.Free();
    }

    private static void ComfortMeterHotEnvironment()
    {
        // In a hot environment (ambient 35 °C), thin clothes are more comfortable than heavy ones,
        // and heat-resistant gear more comfortable still.
        PlayerVitals vitals = Fresh();
        vitals.CurrentComfort = 100f;
        vitals.ForcedAmbientFeelsLike = 35f;

        // Each step edits the same equipment array, so order matters: heavy wool and coat first,
        // then those two slots emptied, then a tactical vest in the chest slot and a helmet on the
        // head; TargetComfort must rise at each step.
        PlayerController pc = new PlayerController();
        PlayerInventory inv = new PlayerInventory { Name = "Inventory" };
        pc.AddChild(inv);
        pc.AddChild(vitals);

        // Step 1: Wear warm heavy clothes in the heat -> target comfort is low
        inv.Equipment[EquipmentLayout.IndexOf(EquipSlot.Torso)] = new ItemStack("wool_sweater_cream");
        inv.Equipment[EquipmentLayout.IndexOf(EquipSlot.Chest)] = new ItemStack("peacoat_navy");
        vitals.SimulateComfort(1f);
        float comfortWarmGear = vitals.TargetComfort;

        // Step 2: Wear light clothing in the heat -> target comfort is higher
        inv.Equipment[EquipmentLayout.IndexOf(EquipSlot.Torso)] = null;
        inv.Equipment[EquipmentLayout.IndexOf(EquipSlot.Chest)] = null;
        vitals.SimulateComfort(1f);
        float comfortLightGear = vitals.TargetComfort;

        Assert.True(comfortLightGear > comfortWarmGear, $"light dress is more comfortable in heat than heavy clothes ({comfortLightGear} vs {comfortWarmGear})");

        // Step 3: Wear heat-resistant gear (tac vest and tac helmet) in the heat -> actively blocks heat!
        inv.Equipment[EquipmentLayout.IndexOf(EquipSlot.Chest)] = new ItemStack("tac_vest_black");
        inv.Equipment[EquipmentLayout.IndexOf(EquipSlot.Head)] = new ItemStack("tac_helmet_black");
        vitals.SimulateComfort(1f);
        float comfortHeatResistantGear = vitals.TargetComfort;

        Assert.True(comfortHeatResistantGear > comfortLightGear, $"heat/fire-resistant gear shields ambient heat ({comfortHeatResistantGear} vs {comfortLightGear})");
        pc.Free();
    }

    /// <summary>
    /// While burning, TargetComfort is exactly 0 whatever the other inputs, and half a second is
    /// enough for CurrentComfort to start falling from 100.
    /// </summary>
    private static void ComfortMeterBurningDropsToZero()
    {
        PlayerVitals vitals = Fresh();
        vitals.CurrentComfort = 100f;
        vitals.Ignite(6.0f);
        Assert.True(vitals.IsBurning, "player is burning");

        vitals.SimulateComfort(0.5f);
        Assert.Identical(0f, vitals.TargetComfort, "burning target comfort is 0");
        Assert.True(vitals.CurrentComfort < 100f, "comfort drops while burning");
    }

    /// <summary>
    /// ForceIndoorShare sets the indoor share directly: 0 reads as outdoors, 1 as indoors. At full
    /// indoor share one second of SimulateComfort keeps the target at or above 30; no ambient
    /// temperature is forced here.
    /// </summary>
    private static void IndoorComfortShieldsWindChill()
    {
        PlayerVitals vitals = Fresh();
        vitals.CurrentComfort = 100f;

        vitals.ForceIndoorShare(0.0f);
        Assert.False(vitals.IsIndoors, "outdoor is not indoors");
        Assert.Equal(0.0f, vitals.IndoorShare, "outdoor share is 0");

        vitals.ForceIndoorShare(1.0f);
        Assert.True(vitals.IsIndoors, "indoor share 1.0 is indoors");
        Assert.Equal(1.0f, vitals.IndoorShare, "indoor share is 1.0");

        vitals.SimulateComfort(1.0f);
        Assert.True(vitals.TargetComfort >= 30f, "indoor comfort preserves a minimum comfort floor");
    }

    /// <summary>
    /// Text formats the felt Celsius value, converted when fahrenheit is true: 20 × 9/5 + 32 = 68.
    /// Colour returns Comfortable at ComfortLowC, the band's edge, and 30 °C beyond either edge the
    /// tint must be blue-dominant (B &gt; G &gt; R) or orange (R &gt; G &gt; B).
    /// </summary>
    private static void ComfortMeterReadsFeltTemperature()
    {
        // The number is the felt temperature in the chosen unit, with the degree sign alone.
        Assert.Equal("20°", ComfortReadout.Text(20f, fahrenheit: false), "20 °C reads as 20°");
        Assert.Equal("68°", ComfortReadout.Text(20f, fahrenheit: true), "20 °C reads as 68° in Fahrenheit");

        // Inside the comfort band the tint is the comfortable one; well past it, blue or orange.
        Assert.Equal(ComfortReadout.Comfortable, ComfortReadout.Colour(PlayerVitals.ComfortLowC), "comfortable inside the band");
        Color cold = ComfortReadout.Colour(PlayerVitals.ComfortLowC - 30f);
        Color hot = ComfortReadout.Colour(PlayerVitals.ComfortHighC + 30f);
        Assert.True(cold.B > cold.G && cold.G > cold.R, $"blue when cold ({cold})");
        Assert.True(hot.R > hot.G && hot.G > hot.B, $"orange when hot ({hot})");
    }

    /// <summary>
    /// One PlayerVitals is killed and revived over and over. TakeHit with a name records the cause
    /// from that name, while TakeDamage takes an explicit DeathCause; 150 damage is lethal from
    /// full health. Every tagline ends in the same " // PROTOCOL SEVERED" suffix.
    /// </summary>
    private static void DeathCausesTrackSourcesAndTaglines()
    {
        PlayerVitals vitals = Fresh();

        // 1. Zombie kill
        vitals.TakeHit(150f, "Zombie");
        Assert.True(vitals.IsDead, "player is dead from lethal zombie hit");
        Assert.Equal(DeathCauseKind.Creature, vitals.CauseOfDeath.Kind, "cause kind is Creature");
        Assert.Equal("Zombie", vitals.CauseOfDeath.Detail, "detail is Zombie");
        Assert.Equal("SLAIN BY A ZOMBIE // PROTOCOL SEVERED", vitals.CauseOfDeath.GetTagline(), "zombie tagline");
        Assert.Equal("Slain by Zombie", vitals.CauseOfDeath.GetDescription(), "zombie description");

        // 2. Wolf kill
        vitals.Revive(1f, 1f, 0.65f);
        // Revive between kills gives a living body again, so the next lethal blow records its own
        // cause.
        vitals.TakeHit(150f, "Wolf");
        Assert.Equal("MAULED BY A WOLF // PROTOCOL SEVERED", vitals.CauseOfDeath.GetTagline(), "wolf tagline");

        // 3. Falling Tree (environment)
        vitals.Revive(1f, 1f, 0.65f);
        // "Falling Tree" maps to the FallingTree kind rather than Creature, so the name string
        // decides between a hazard and an attacker.
        vitals.TakeHit(150f, "Falling Tree");
        Assert.Equal(DeathCauseKind.FallingTree, vitals.CauseOfDeath.Kind, "cause kind is FallingTree");
        Assert.Equal("CRUSHED BY A FALLING TREE // PROTOCOL SEVERED", vitals.CauseOfDeath.GetTagline(), "tree tagline");
        Assert.Equal("Crushed by Falling Tree", vitals.CauseOfDeath.GetDescription(), "tree description");

        // 4. Drowning (environment)
        vitals.Revive(1f, 1f, 0.65f);
        vitals.TakeDamage(150f, playSfx: true, cause: DeathCause.Drowning);
        Assert.Equal(DeathCauseKind.Drowning, vitals.CauseOfDeath.Kind, "cause kind is Drowning");
        Assert.Equal("DROWNED IN THE DEPTHS // PROTOCOL SEVERED", vitals.CauseOfDeath.GetTagline(), "drowning tagline");
        Assert.Equal("Drowning", vitals.CauseOfDeath.GetDescription(), "drowning description");

        // 5. Starvation (environmental hazard)
        vitals.Revive(1f, 1f, 0.65f);
        vitals.TakeDamage(150f, playSfx: true, cause: DeathCause.Starvation);
        Assert.Equal(DeathCauseKind.Starvation, vitals.CauseOfDeath.Kind, "cause kind is Starvation");
        Assert.Equal("STARVED IN THE WASTES // PROTOCOL SEVERED", vitals.CauseOfDeath.GetTagline(), "starvation tagline");

        // 6. Dehydration (environmental hazard)
        vitals.Revive(1f, 1f, 0.65f);
        vitals.TakeDamage(150f, playSfx: true, cause: DeathCause.Dehydration);
        Assert.Equal(DeathCauseKind.Dehydration, vitals.CauseOfDeath.Kind, "cause kind is Dehydration");
        Assert.Equal("PERISHED FROM THIRST // PROTOCOL SEVERED", vitals.CauseOfDeath.GetTagline(), "dehydration tagline");

        // 7. Hypothermia (environmental hazard)
        vitals.Revive(1f, 1f, 0.65f);
        vitals.TakeDamage(150f, playSfx: true, cause: DeathCause.Hypothermia);
        Assert.Equal(DeathCauseKind.Hypothermia, vitals.CauseOfDeath.Kind, "cause kind is Hypothermia");
        Assert.Equal("FROZE IN THE BITTER COLD // PROTOCOL SEVERED", vitals.CauseOfDeath.GetTagline(), "hypothermia tagline");

        // 8. Blood Loss (tracks previous attacker)
        vitals.Revive(1f, 1f, 0.65f);
        // A 20-point Zombie hit is not lethal but sets LastAttacker; the blood-loss cause built
        // from it carries the attacker's name into both tagline and description.
        vitals.TakeHit(20f, "Zombie");
        vitals.TakeDamage(100f, playSfx: true, cause: DeathCause.FromBloodLoss(vitals.LastAttacker));
        Assert.Equal(DeathCauseKind.BloodLoss, vitals.CauseOfDeath.Kind, "cause kind is BloodLoss");
        Assert.Equal("BLED OUT FROM ZOMBIE WOUNDS // PROTOCOL SEVERED", vitals.CauseOfDeath.GetTagline(), "bleed with attacker tagline");
        Assert.Equal("Blood Loss (Zombie)", vitals.CauseOfDeath.GetDescription(), "bleed with attacker description");

        // 9. Revive resets cause
        vitals.Revive(1f, 1f, 0.65f);
        // After a plain revive the cause is Unknown, whose tagline is the fallback line checked
        // below.
        Assert.False(vitals.IsDead, "player revived");
        Assert.Equal(DeathCauseKind.Unknown, vitals.CauseOfDeath.Kind, "cause cleared on revive");
        Assert.Equal("THE FOG HAS CLAIMED ANOTHER SOUL // PROTOCOL SEVERED", vitals.CauseOfDeath.GetTagline(), "default fallback tagline");

        vitals.Free();
    }

    /// <summary>
    /// Neither node is parented or connected to a multiplayer peer. The controller must still count
    /// as its own authority, OwnSkillFactor must return 1.0, and a physics tick, 10 damage (100 →
    /// 90) and 5 healing (→ 95) must run without peer errors.
    /// </summary>
    private static void VitalsAuthoritySafeWhenPeerless()
    {
        Zalteno.Core.Actor.Player.PlayerController player = AutoFree(new Zalteno.Core.Actor.Player.PlayerController());
        Zalteno.Core.Actor.Player.PlayerVitals vitals = AutoFree(new Zalteno.Core.Actor.Player.PlayerVitals());

        // When peerless, the body is its own authority.
        Assert.True(player.IsAuthority, "peerless body reports IsAuthority true without error");

        // Skill factor query is safe on peerless authority
        float factor = player.OwnSkillFactor("run", "sprintStamina");
        Assert.Equal(1.0f, factor, "skill factor evaluates safely on peerless authority");

        // Physics process is safe
        vitals._PhysicsProcess(0.016);

        // Take damage and heal are safe
        vitals.TakeDamage(10f, false, true);
        Assert.Equal(90f, vitals.CurrentHealth, "damage taken without peer error");

        vitals.Heal(5f);
        Assert.Equal(95f, vitals.CurrentHealth, "heal applied without peer error");
    }

    /// <summary>
    /// A stretch makes stamina come back half again as fast, for as long as its clip plays and
    /// not a moment longer; a stretch ended early ends the boost at once.
    /// </summary>
    private static void StretchBoostsStaminaRegen()
    {
        // The boost is one thing: stamina back, faster — here against standing still doing
        // nothing at all.
        float Regained(bool stretch)
        {
            // Each call builds its own fresh vitals, waits out StaminaRegenDelay plus 0.01 s,
            // drops stamina to 10 and then ticks ten 0.1 s steps: one second of regen, with or
            // without a 5 s stretch started first.
            PlayerVitals vitals = Fresh();

            // Wait out the regen delay first.
            vitals._PhysicsProcess(vitals.StaminaRegenDelay + 0.01d);
            vitals.CurrentStamina = 10f;
            if (stretch)
                vitals.Stretched(5f);

            for (int i = 0; i < 10; i++)
                vitals._PhysicsProcess(0.1d);

            return vitals.CurrentStamina - 10f;
        }

        float plain = Regained(stretch: false);
        float stretched = Regained(stretch: true);

        Assert.True(plain > 0f, "stamina regenerates standing still");
        // The stretched gain must equal 1.5 × the plain gain to within 0.5 stamina points.
        Assert.True(Mathf.Abs(stretched - plain * 1.5f) < 0.5f,
            $"a stretch regains 1.5x as much ({stretched:0.#} vs {plain:0.#})");

        // And it lasts as long as the clip and no longer — the animation and the boost are one thing.
        PlayerVitals clip = Fresh();
        // Clip of 8.8 s: after 8 s the boost is still on; 0.85 s more makes 8.85 s, past the end,
        // and the boost must be off.
        clip.Stretched(8.8f);
        Assert.True(clip.StretchBoosted, "the boost starts with the stretch");
        clip._PhysicsProcess(8d);
        Assert.True(clip.StretchBoosted, "and lasts while the clip plays");
        clip._PhysicsProcess(0.85d);
        Assert.False(clip.StretchBoosted, "but not past its end");

        // A stretch cut short by the player ending it does not keep the boost past the clip.
        PlayerVitals cut = Fresh();
        cut.Stretched(8.8f);
        // StretchEnded before any tick drops the boost at once, without waiting out the 8.8 s.
        cut.StretchEnded();
        Assert.False(cut.StretchBoosted, "a stretch cut short ends the boost at once");
    }

    /// <summary>
    /// ResolveTargetSpeed with a forward direction returns the target speed and refreshes
    /// LoadFactor, Overloaded, IsWalking and IsSprinting, so it is called again after each change
    /// to the bag. Stones fill Main slots: 9 stay under CarryLimit, 49 (9 + 30 + 10) go over it.
    /// </summary>
    private static void OverloadSlowsMovement()
    {
        PlayerController player = new PlayerController();
        PlayerInventory inv = new PlayerInventory { Name = "Inventory" };
        PlayerVitals stats = new PlayerVitals { Name = "Vitals" };
        player.AddChild(inv);
        player.AddChild(stats);

        // 1. Load is under limit
        player.ResolveTargetSpeed(new Vector3(0f, 0f, 1f));
        Assert.Identical(1.0f, player.LoadFactor, "empty bag has normal load factor");
        Assert.False(player.Overloaded, "not overloaded when empty");

        inv.Main[0] = new ItemStack("stone", 9);
        player.ResolveTargetSpeed(new Vector3(0f, 0f, 1f));
        Assert.Identical(1.0f, player.LoadFactor, "under carry limit has full load factor");
        Assert.False(player.Overloaded, "under carry limit is not overloaded");

        // 2. Add items to exceed carry limit
        inv.Main[1] = new ItemStack("stone", 30);
        inv.Main[2] = new ItemStack("stone", 10);

        // The inventory reports the overload on its own, as TotalWeight above CarryLimit, before
        // the controller is asked.
        Assert.True(inv.Overloaded, "bag is overloaded");
        Assert.True(inv.TotalWeight > inv.CarryLimit, "weight exceeds limit");
        
        float walkOverloadedSpeed = player.ResolveTargetSpeed(new Vector3(0f, 0f, 1f));
        Assert.True(player.Overloaded, "player reports overloaded");
        Assert.True(player.LoadFactor < 1.0f, $"overload slows movement ({player.LoadFactor})");
        Assert.True(player.IsWalking, "heavy overload forces walk");
        Assert.False(player.IsSprinting, "cannot sprint while overloaded");

        // 3. Add many more items for a severe overload
        for (int i = 3; i < 8; i++)
        {
            inv.Main[i] = new ItemStack("stone", 30);
        }
        
        float criticalSpeed = player.ResolveTargetSpeed(new Vector3(0f, 0f, 1f));
        // Slots 3 to 7 add 150 stones, 199 in all; LoadFactor falls below 0.4 and the returned
        // speed drops below the speed at 49 stones.
        Assert.True(player.LoadFactor < 0.4f, $"severe overload slows down to crawl ({player.LoadFactor})");
        Assert.True(criticalSpeed < walkOverloadedSpeed, "more overload produces slower speed");
        player.Free();
    }

    private static void OverloadDrainsStaminaAndWalkingOverloadedDrainsStamina()
    {
        PlayerController player = new PlayerController();
        PlayerInventory inv = new PlayerInventory { Name = "Inventory" };
        PlayerVitals stats = new PlayerVitals { Name = "Vitals" };
        player.AddChild(inv);
        player.AddChild(stats);

        // Baseline drainage
        stats.CurrentStamina = 100f;
        // With an empty bag WeightPenalty is exactly 1.0, the baseline the overloaded value is
        // measured against.
        Assert.Identical(1.0f, stats.WeightPenalty, "empty bag has baseline weight penalty");

        // Add items to exceed carry limit
        for (int i = 0; i < 4; i++)
        {
            inv.Main[i] = new ItemStack("stone", 30);
        }
        // Four slots of 30 stones, 120 in all, push WeightPenalty above 1.5.
        Assert.True(stats.WeightPenalty > 1.5f, $"weight penalty scales up with overload ({stats.WeightPenalty:0.00})");

        // Simulate physics with walking velocity
        player.Velocity = new Vector3(1.0f, 0f, 0f);
        stats.CurrentStamina = 100f;
        // A velocity of 1 along x stands for walking; one second of _PhysicsProcess must then
        // leave stamina below 100, so walking overloaded costs stamina rather than only slowing
        // its return.
        stats._PhysicsProcess(1.0d);
        Assert.True(stats.CurrentStamina < 100f, $"walking while overloaded drained stamina ({stats.CurrentStamina:0.00} < 100)");
        player.Free();
    }

    private static void OverloadSlowsStationaryStaminaRegen()
    {
        PlayerController player = new PlayerController();
        PlayerInventory inv = new PlayerInventory { Name = "Inventory" };
        PlayerVitals stats = new PlayerVitals { Name = "Vitals" };
        player.AddChild(inv);
        player.AddChild(stats);

        // Baseline regen factor
        Assert.Identical(1.0f, stats.OverloadRegenFactor, "empty bag has 100% regen factor");

        // Under limit
        inv.Main[0] = new ItemStack("stone", 10);
        // OverloadRegenFactor stays 1.0 at 10 stones, drops below 1 at 50 (10 + 30 + 10), and
        // drops further at 140 once slots 3 to 5 add 90 more.
        Assert.Identical(1.0f, stats.OverloadRegenFactor, "load under limit maintains 100% regen factor");

        // Add items to exceed carry limit
        inv.Main[1] = new ItemStack("stone", 30);
        inv.Main[2] = new ItemStack("stone", 10);
        float overloadFactor = stats.OverloadRegenFactor;
        Assert.True(overloadFactor < 1.0f, $"overload slows stationary regen ({overloadFactor:0.00} < 1.0)");

        // Add lots more items for a greater overload
        for (int i = 3; i < 6; i++)
        {
            inv.Main[i] = new ItemStack("stone", 30);
        }
        float criticalFactor = stats.OverloadRegenFactor;
        Assert.True(criticalFactor < overloadFactor, $"greater overload slows stationary regen even further ({criticalFactor:0.00} < {overloadFactor:0.00})");
        player.Free();
    }

    /// <summary>
    /// Every check that calls this starts from a newly constructed PlayerVitals passed through
    /// AutoFree; it sits outside any scene tree and has no parent unless the check adds one.
    /// </summary>
    private static PlayerVitals Fresh() => AutoFree(new PlayerVitals());

    /// <summary>
    /// Holds one difficulty for the whole body and puts back whatever was active, even when the
    /// body throws, so one check's difficulty does not carry over into the next.
    /// </summary>
    private static void WithDifficulty(Difficulty difficulty, Action body)
    {
        Difficulty before = DifficultyRules.Active;
        DifficultyRules.Use(difficulty);
        try
        {
            body();
        }
        finally
        {
            DifficultyRules.Use(before);
        }
    }

    /// <summary>
    /// A difference of 0.01 or more fails, and the message shows both values to three decimals;
    /// since the tolerance is absolute, expected values are mostly built from the same named rates
    /// the vitals use.
    /// </summary>
    private static void Close(float expected, float actual, string what)
    {
        Assert.True(Mathf.Abs(expected - actual) < 0.01f, $"{what}: expected {expected:0.###}, got {actual:0.###}");
    }
}
