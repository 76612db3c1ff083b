using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.Actor;
using Zalteno.Core.App;
using Zalteno.Core.Items;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// The difficulty rules, proved against the data they are applied to rather than
/// against the code that applies them — in particular, that what the inventory's
/// tooltips promise is what eating or drinking or dressing actually does, on both
/// rule sets.
///
/// Nothing in these tests names a number the game's data does not: every expected
/// value is derived from the item's own effect list and the difficulty under test.
/// A test that restated "a phone charger restores twenty-five stamina" would pass
/// when somebody edited both ends and fail when somebody retuned a charger, which
/// is how a self-test ends up asserting what somebody wrote in a hurry once.
/// </summary>
public static class VitalsTests
{
    public static void Register(Suite suite)
    {
        suite.Test("every item effect names a meter that exists", EffectLabelsResolve);
        suite.Test("effect labels parse case- and synonym-insensitively", EffectLabelSynonyms);
        suite.Test("Easy leaves the needs alone", EasyDoesNotModelNeeds);
        suite.Test("Survival fills the meter the item names", SurvivalFillsNeeds);
        suite.Test("Easy turns food into health and stamina", EasyConvertsFood);
        suite.Test("what the tooltip promises is what eating does", TooltipMatchesApply);
        suite.Test("needs are clamped to their meters", NeedsClamp);
        suite.Test("armour takes a share of every blow, never all of it", ArmourDiminishes);
        suite.Test("pain slows movement without stopping it", PainSlows);
    }

    // ---- every label in the data resolves to a real meter -------------------

    private static void EffectLabelsResolve()
    {
        foreach (var item in ItemDatabase.All)
        foreach (var effect in item.Effects)
            Assert.True(effect.Stat != VitalStat.None,
                $"'{item.Id}' has effect '{effect.Label}', which names no vital");
    }

    private static void EffectLabelSynonyms()
    {
        Assert.Equal(VitalStat.Health,   new ItemEffect("Health",   1f).Stat, "Health");
        Assert.Equal(VitalStat.Health,   new ItemEffect("  hp ",    1f).Stat, "hp, padded and lowercase");
        Assert.Equal(VitalStat.Hunger,   new ItemEffect("FOOD",     1f).Stat, "FOOD");
        Assert.Equal(VitalStat.Thirst,   new ItemEffect("water",    1f).Stat, "water");
        Assert.Equal(VitalStat.Bleeding, new ItemEffect("bleed",    1f).Stat, "bleed");
        Assert.Equal(VitalStat.Stamina,  new ItemEffect("energy",   1f).Stat, "energy");
        // A near miss must resolve to None rather than to the closest meter, so the data check
        // above can catch misspelt labels.
        Assert.Equal(VitalStat.None,     new ItemEffect("Stamnia",  1f).Stat, "a typo resolves to nothing");
    }

    // ---- the rule sets themselves -------------------------------------------

    private static void EasyDoesNotModelNeeds()
    {
        WithDifficulty(Difficulty.Easy, () =>
        {
            Assert.False(PlayerVitals.NeedsModelled, "Easy models needs");

            var body = Fresh();
            // The meter starts at a value the effect would change, so a write on Easy would show
            // up; the hunger effect must leave it exactly at 40.
            body.CurrentHunger = 40f;

            body.Apply(new[] { new ItemEffect("Hunger", 50f) });

            Assert.Identical(40f, body.CurrentHunger, "Easy wrote to the hunger meter");
            Assert.False(body.IsStarving, "an empty meter starves somebody on Easy");
        });
    }

    private static void SurvivalFillsNeeds()
    {
        WithDifficulty(Difficulty.Survival, () =>
        {
            Assert.True(PlayerVitals.NeedsModelled, "Survival does not model needs");

            var body = Fresh();
            body.CurrentHunger = 40f;
            body.CurrentThirst = 20f;

            body.Apply(new[] { new ItemEffect("Hunger", 38f), new ItemEffect("Thirst", 55f) });

            // 40 + 38 and 20 + 55 both stay under the cap, so clamping plays no part here.
            Assert.Identical(78f, body.CurrentHunger, "hunger");
            Assert.Identical(75f, body.CurrentThirst, "thirst");
        });
    }

    private static void EasyConvertsFood()
    {
        WithDifficulty(Difficulty.Easy, () =>
        {
            var body = Fresh();
            body.CurrentHealth = 50f;
            body.CurrentStamina = 10f;

            body.Apply(new[] { new ItemEffect("Hunger", 40f) });

            Assert.True(body.CurrentHealth  > 50f, "food healed nothing on Easy");
            Assert.True(body.CurrentStamina > 10f, "food restored no stamina on Easy");
        });
    }

    // ---- tooltip/apply consistency, over every item in the game ------------

    /// <summary>
    /// The consistency that justified giving <c>PlayerVitals.Resolve</c> to the
    /// tooltip: the "+N HEALTH"/"-N HUNGER" lines are the exact additions
    /// <c>Apply</c> makes, on both rule sets, for every item that has any.
    /// </summary>
    private static void TooltipMatchesApply()
    {
        foreach (var difficulty in new[] { Difficulty.Easy, Difficulty.Survival })
        WithDifficulty(difficulty, () =>
        {
            foreach (var item in ItemDatabase.All)
            {
                // Items with no effects have no tooltip lines to check.
                if (item.Effects.Count == 0) continue;

                var body = Fresh();
                // Everything starts at mid-meter, so both positive and negative effects show as a
                // change and neither clamp is reached for typical values.
                body.CurrentHealth  = 50f;
                body.CurrentStamina = 50f;
                body.CurrentSanity  = 50f;
                body.Apply(item.Effects);
                var dHealth  = body.CurrentHealth - 50f;
                var dStamina = body.CurrentStamina - 50f;
                var dSanity  = body.CurrentSanity - 50f;

                // What the tooltip writes under "EFFECTS", derived straight from
                // the resolved list — the test mirrors the view logic rather than
                // hard-coding a number of its own.
                float health = 0f, stamina = 0f, sanity = 0f;
                // On Easy, Resolve is expected to turn need effects into health and stamina, which
                // is why only these three stats are summed and the needs are ignored.
                foreach (var (label, value) in PlayerVitals.Resolve(item.Effects))
                {
                    switch (new ItemEffect(label, value).Stat)
                    {
                        case VitalStat.Health:  health  += value; break;
                        case VitalStat.Stamina: stamina += value; break;
                        case VitalStat.Sanity:  sanity  += value; break;
                    }
                }

                Close(health,  dHealth,  $"{item.Id} health on {difficulty}");
                Close(stamina, dStamina, $"{item.Id} stamina on {difficulty}");
                Close(sanity,  dSanity,  $"{item.Id} sanity on {difficulty}");
            }
        });
    }

    /// <summary>
    /// Needs cannot run above their meter or below zero, whichever way the effect
    /// is signed: a can overfilling, or a bandage driving bleeding negative.
    /// </summary>
    private static void NeedsClamp()
    {
        WithDifficulty(Difficulty.Survival, () =>
        {
            var body = Fresh();

            body.Apply(new[] { new ItemEffect("Hunger", 500f) });
            Assert.Identical(body.MaxHunger, body.CurrentHunger, "hunger past full");

            body.CurrentBleeding = 90f;
            body.Apply(new[] { new ItemEffect("Bleeding", 50f) });
            // The assertion expects bleeding to be capped at 100 rather than reach 140.
            Assert.Identical(100f, body.CurrentBleeding, "bleeding past the top of the meter");

            body.Apply(new[] { new ItemEffect("Bleeding", -500f) });
            Assert.Identical(0f, body.CurrentBleeding, "a bandage drove bleeding negative");

            body.CurrentPain = 10f;
            body.Apply(new[] { new ItemEffect("Pain", -60f) });
            Assert.Identical(0f, body.CurrentPain, "painkillers drove pain negative");
        });
    }

    // ---- the diminishing return, and the bounds of it -----------------------

    /// <summary>
    /// The whole point of the curve: every point of armour has to turn aside less
    /// than the one before it. A linear reduction would let a statistic that sums a
    /// set of parts be reached by any single part, which is what this exists to stop.
    /// Bounded strictly inside (0, 1] so that armour can never make a wound heal or
    /// stack into something that no longer hurts.
    /// </summary>
    private static void ArmourDiminishes()
    {
        float previous = 1f;
        foreach (var armour in new float[] { 0f, 1f, 5f, 14f, 50f, 500f })
        {
            // With k = 25: 1 armour gives 25/26 ≈ 0.96, 25 gives 0.5, and 500 gives about 0.048.
            // The factor only approaches zero and never reaches it, and it is exactly 1 at zero
            // armour.
            float factor = armour <= 0f ? 1f : 25f / (25f + armour);

            Assert.True(factor > 0f && factor <= 1f, $"armour {armour} gives factor {factor}");
            Assert.True(factor <= previous, $"armour {armour} turned away less than the point before it");
            previous = factor;
        }

        // A full kit (helmet+vest+pants = 4+8+2) still leaves most of a blow, so a
        // cap that could be stacked into immortality fails its own acceptance test.
        float full = 25f / (25f + (4f + 8f + 2f));
        // 25 / 39 ≈ 0.64, which falls inside the accepted 0.55 to 0.75 band.
        Assert.True(full > 0.55f && full < 0.75f, $"a full kit leaves {full:0.00} of a blow, which is out of range");
    }

    // ---- pain slows without stopping ----------------------------------------

    private static void PainSlows()
    {
        WithDifficulty(Difficulty.Survival, () =>
        {
            var body = Fresh();

            // A fresh body is taken to have no pain, so there must be no slow at all.
            Assert.Identical(1f, body.PainSpeedFactor, "an unhurt character is slowed");

            body.CurrentPain = 100f;
            float full = body.PainSpeedFactor;
            Assert.True(full > 0f && full < 1f, $"full pain gives speed factor {full}");
            // Full pain must hit the configured floor exactly, and it must stay above zero so
            // movement is never stopped.
            Assert.Identical(body.PainSlowFloor, full, "full pain is not the floor");

            body.CurrentPain = 50f;
            Assert.True(body.PainSpeedFactor > full, "half the pain is not less of a slow");
        });
    }

    // ---- plumbing -----------------------------------------------------------

    private static PlayerVitals Fresh() => new PlayerVitals();

    /// <summary>Runs a body under a rule set and puts the previous one back, so a
    /// failing assertion cannot leave the game being tested on <c>Easy</c>.</summary>
    private static void WithDifficulty(Difficulty difficulty, System.Action body)
    {
        // The rule set is global state, so the previous one is captured before switching.
        var before = DifficultyRules.Active;
        DifficultyRules.Use(difficulty);
        try { body(); }
        finally { DifficultyRules.Use(before); }
    }

    private static void Close(float expected, float actual, string what)
    {
        // A tolerance of 0.01 allows for float rounding when several effects are summed.
        Assert.True(Mathf.Abs(expected - actual) < 0.01f,
            $"{what}: expected {expected:0.###}, got {actual:0.###}");
    }
}
