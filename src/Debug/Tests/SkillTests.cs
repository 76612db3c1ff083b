/*
 * Self-tests for the skill system, registered in a SelfTest suite. They cover the loaded skill
 * data, the XP curve, awards and the level cap, death loss, cleaning of claimed payloads, the save
 * file, effect scaling, the challenge and comfort multipliers, item-to-skill mapping and the
 * console switch. Most tests first call SkillDatabase.UseForTests(null), and those that use a
 * SkillSet build a fresh one, so no skill state passes between them. SkillsSwitch instead changes
 * the static SkillBook.Disabled and restores it in a finally block. The Total helper sums XpToNext
 * into cumulative XP, which lets a test aim an award at an exact level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Godot.Collections;
using Zalteno.Core.App;
using Zalteno.Core.Debug;
using Zalteno.Core.Items;
using Zalteno.Core.Server;
using Zalteno.Core.Stats.Skills;
using Assert = Zalteno.Core.Debug.SelfTest.Assert;

namespace Zalteno.Core.Debug.Tests
{
    /// <summary>
    /// Skills. The level curve, awards, the death loss, the wire reads
    /// and the effect lookup, which are plain functions and test anywhere. The file
    /// round-trip writes under <c>user://selftest/</c> and removes what it wrote.
    /// </summary>
    public static class SkillTests
    {
        public static void Register(SelfTest.Suite suite)
        {
            suite.Test("Skills.json loads with every movement, gathering and weapon skill and maps weapons to skills", DataLoads);
            // The figures are cumulative totals from level 0; the 71 is the sum of XpToNext over
            // levels 0 to 9, as Total computes it in Curve.
            suite.Test("XP curve is base * (L+1)^1.5: ~71 units to level 10, ~20 250 to 100", Curve);
            suite.Test("An award carries over several levels and stops at the cap", AwardAndCap);
            suite.Test("Unknown skills, NaN and non-positive awards bank nothing", AwardRejects);
            suite.Test("A death takes a share of the continuous level, part-levels included", DeathLoss);
            suite.Test("A claimed or synced payload is clamped and unknown ids dropped", ReadSanitises);
            suite.Test("skills.json round-trips through save and load", FileRoundTrip);
            suite.Test("Effects scale linearly with level and factors never reach zero", Effects);
            suite.Test("Challenge pays more for higher tiers, within 0.5x to 3x", Challenge);
            suite.Test("Every effect in Skills.json is one the game reads, and every weapon skill has its effects", EffectsAreRead);
            suite.Test("Rested pays 1.5x XP, miserable 0.5x, anything between 1x", ComfortFactor);
            suite.Test("Only an axe trains Woodcutting: no gun, bow or crossbow is a chopping tool", OnlyAxesChop);
            suite.Test("A mounted gun's rounds train no hand skill: not the rifle in hand, not Unarmed", MountedGunTrainsNothing);
            suite.Test("The skills console command switches every effect off and back on, and rejects anything else", SkillsSwitch);
        }

        /// <summary>
        /// Checks the data as loaded: eleven named skills, a level cap of 100, and four
        /// item-to-skill mappings plus bare hands. It also checks that every defined skill has XP
        /// sources and effects, and lists only item ids that ItemDatabase knows.
        /// </summary>
        private static void DataLoads()
        {
            SkillDatabase.UseForTests(null);

            foreach (var s in new[] { "run", "swim", "woodcutting", "foraging", "blades", "clubs",
                "spears", "axes", "pistols", "rifles", "shotguns" })
            {
                Assert.True(SkillDatabase.Has(s), $"skill '{s}' is defined");
            }
            Assert.Equal(100, SkillDatabase.MaxLevel, "levels go to 100");

            Assert.Equal("rifles", SkillDatabase.ForItem("tika3x")?.Id, "a Tika 3X hunting rifle trains Rifles");
            Assert.Equal("blades", SkillDatabase.ForItem("knife")?.Id, "a knife trains Blades");
            Assert.Equal("axes", SkillDatabase.ForItem("iron_axe")?.Id, "an axe used on a creature trains Axes");
            // ForItem returns null for an item tied to no skill; the ?.Id form in the lines above
            // turns such a null into a value that fails the Equal.
            Assert.True(SkillDatabase.ForItem("flashlight") == null, "a flashlight trains nothing");
            // An empty item id stands for empty hands, which map to the unarmed skill even though
            // unarmed is not in the list above.
            Assert.Equal("unarmed", SkillDatabase.ForItem("")?.Id, "bare hands train Unarmed");

            // Every skill has XP sources and effects, and every item name it claims exists.
            foreach (var def in SkillDatabase.All)
            {
                Assert.True(def.Xp.Count > 0, $"{def.Id} has at least one XP source");
                Assert.True(def.Effects.Count > 0, $"{def.Id} has at least one effect");
                foreach (string item in def.Items)
                {
                    // Cross-checks skill data against item data, so a renamed or misspelt item id
                    // in a skill's list fails here.
                    Assert.True(ItemDatabase.Has(item), $"{def.Id} names a real item '{item}'");
                }
            }
        }

        // ---- curve ------------------------------------------------------------

        private static float Total(int toLevel)
        {
            // XpToNext(l) is the cost of going from level l to l + 1, so this sums the costs of
            // levels 0 through toLevel - 1; Total(5) covers 0 to 4.
            float t = 0f;
            for (int l = 0; l < toLevel; l++)
            {
                t += SkillDatabase.XpToNext(l);
            }
            return t;
        }

        private static void Curve()
        {
            SkillDatabase.UseForTests(null);
            // The base is 50 * 0.01 = 0.5, and the cost from level L is 0.5 * (L + 1)^1.5. Level 0
            // costs 0.5 * 1 = 0.5, and level 50 costs 0.5 * 51^1.5, about 182.1.
            Assert.Near(50f * 0.01f, SkillDatabase.XpToNext(0), 0.001f, "level 0 -> 1 is half a unit");
            Assert.Near(50f * 0.01f * Mathf.Pow(51f, 1.5f), SkillDatabase.XpToNext(50), 0.01f, "level 50 -> 51");
            // Total(10) is 0.5 times the sum of k^1.5 for k = 1 to 10, about 0.5 * 142.7 = 71.3.
            // The tolerances grow with the totals: 2, then 10, then 60.
            Assert.Near(71f, Total(10), 2f, "about 71 units to level 10");
            Assert.Near(3624f, Total(50), 10f, "about 3 624 units to level 50");
            Assert.Near(20250f, Total(100), 60f, "about 20 250 units to level 100");
            Assert.True(SkillDatabase.XpToNext(99) > SkillDatabase.XpToNext(10), "later levels cost more");
        }

        private static void AwardAndCap()
        {
            SkillDatabase.UseForTests(null);
            var skills = new SkillSet();
            Assert.Equal(0, skills.Level("woodcutting"), "untrained skill is level 0");

            // Total(5) pays for levels 0 to 4 exactly, so five levels are taken and the extra 0.1
            // is left over.
            int gained = skills.Award("woodcutting", Total(5) + 0.1f);

            Assert.Equal(5, gained, "one big award takes five levels at once");
            Assert.Equal(5, skills.Level("woodcutting"), "level is 5");
            Assert.Near(0.1f, skills.Get("woodcutting").Xp, 0.01f, "the leftover is banked");

            // This is far beyond the roughly 20 250 the whole curve costs, so the award must run
            // into the cap.
            skills.Award("woodcutting", 1_000_000_000f);
            Assert.Equal(100, skills.Level("woodcutting"), "a huge award stops at the cap");
            // At the cap nothing stays banked, yet Fraction(100) below must still report a full
            // bar.
            Assert.Equal(0f, skills.Get("woodcutting").Xp, "nothing is banked at the cap");
            Assert.Equal(0, skills.Award("woodcutting", 5f), "the capped skill gains nothing more");
            Assert.Near(1f, skills.Get("woodcutting").Fraction(100), 0.0001f, "a capped bar is full");
        }

        private static void AwardRejects()
        {
            SkillDatabase.UseForTests(null);
            var skills = new SkillSet();
            // An unknown id, NaN, infinity, a negative and zero. None of them may even create an
            // entry, which is what the Entries count checks.
            skills.Award("juggling", 100f);
            skills.Award("run", float.NaN);
            skills.Award("run", float.PositiveInfinity);
            skills.Award("run", -5f);
            skills.Award("run", 0f);
            Assert.Equal(0, skills.Entries.Count, "nothing was banked");
        }

        private static void DeathLoss()
        {
            SkillDatabase.UseForTests(null);
            var skills = new SkillSet();

            // Level 20.0, nothing banked: lose 5 % of 20 = 1 level, back to 19.0.
            skills.Set("run", 20, 0f);
            // Level 3.5: lose 0.175 of a level, back to 3.325.
            skills.Set("swim", 3, SkillDatabase.XpToNext(3) * 0.5f);

            // One call applies the share to both entries. Run sits exactly on a level, while swim
            // is halfway through one, so the loss lands mid-level.
            skills.ApplyDeathLoss(0.05f);

            Assert.Equal(19, skills.Level("run"), "level 20.0 loses 5 % to 19.0");
            Assert.Near(0f, skills.Get("run").Xp, 0.01f, "with nothing banked");
            // Continuous(100) reads the level plus banked XP as a fraction of the next level,
            // which is how level 3 with half of XpToNext(3) banked reads as 3.5.
            Assert.Near(3.325f, skills.Get("swim").Continuous(100), 0.001f, "level 3.5 loses 5 % to 3.325");

            var other = new SkillSet();
            other.Set("run", 20, 1f);
            // A zero share must leave both the level and the banked 1 XP alone.
            other.ApplyDeathLoss(0f);
            Assert.Equal(20, other.Level("run"), "a zero share takes nothing");

            // Only the ordering between difficulties is pinned, not the size of either share.
            Assert.True(SkillDatabase.DeathLoss(Difficulty.Survival) >= SkillDatabase.DeathLoss(Difficulty.Easy),
                "Survival costs at least as much as Easy");
        }

        // ---- wire -------------------------------------------------------------

        private static void ReadSanitises()
        {
            SkillDatabase.UseForTests(null);

            // A claimed payload: out-of-range, negative, NaN, wrong-shaped, unknown, and the
            // file's [level, xp] form for one entry.
            var wire = new Dictionary
            {
                ["run"] = new Vector2(500, 3),                 // level clamped to 100, xp dropped
                ["swim"] = new Vector2(-4, 2),                 // negative level -> 0
                ["rifles"] = new Vector2(10, float.NaN),       // NaN dropped
                ["juggling"] = new Vector2(50, 1),             // unknown id dropped
                ["woodcutting"] = new Godot.Collections.Array { 7, 1e9f }, // the file's form, xp clamped to one level's worth
                ["blades"] = "lots",                           // junk ignored
            };

            var skills = new SkillSet();
            // Axes is set here but is absent from the payload, so finding it at 0 afterwards shows
            // that a full read clears the set before filling it.
            skills.Set("axes", 9, 0f);
            skills.Read(wire, full: true);

            Assert.Equal(100, skills.Level("run"), "a level past the cap is clamped to it");
            Assert.Equal(0f, skills.Get("run").Xp, "and holds no XP");
            Assert.Equal(0, skills.Level("swim"), "a negative level is 0");
            Assert.Equal(0, skills.Level("rifles"), "a NaN entry is dropped");
            Assert.False(skills.Entries.ContainsKey("juggling"), "an unknown skill is dropped");
            // An entry may be a Vector2 of level and XP, as on the wire, or a two-item Array, as
            // in the save file; both forms are read.
            Assert.Equal(7, skills.Level("woodcutting"), "the file's [level, xp] form is read");
            // The 1e9 XP on woodcutting is cut to XpToNext(7), the cost from 7 to 8, instead of
            // carrying it into later levels.
            Assert.Near(SkillDatabase.XpToNext(7), skills.Get("woodcutting").Xp, 0.01f, "banked XP is clamped to one level's worth");
            Assert.Equal(0, skills.Level("blades"), "a junk value is ignored");
            Assert.Equal(0, skills.Level("axes"), "a full read replaces what was there");

            // A partial read merges.
            var more = new Dictionary { ["axes"] = new Vector2(4, 0.5f) };
            // With full: false only the listed ids are set, so woodcutting and the rest keep what
            // the full read gave them.
            skills.Read(more, full: false);
            Assert.Equal(4, skills.Level("axes"), "a partial read merges");
            Assert.Equal(7, skills.Level("woodcutting"), "and keeps the rest");
        }

        private static void FileRoundTrip()
        {
            SkillDatabase.UseForTests(null);
            string path = "user://selftest/skills-roundtrip.json";

            var skills = new SkillSet();
            skills.Set("run", 12, 3.25f);
            skills.Set("rifles", 40, 17.5f);

            // Save reports success as a bool, so a failed write fails here before the load is
            // checked.
            Assert.True(SkillBook.Save(path, skills), "saved");

            var loaded = new SkillSet();
            SkillBook.Load(path, loaded);

            Assert.Equal(12, loaded.Level("run"), "run level survives");
            Assert.Near(3.25f, loaded.Get("run").Xp, 0.001f, "run XP survives");
            Assert.Equal(40, loaded.Level("rifles"), "rifles level survives");
            Assert.Equal(2, loaded.Entries.Count, "nothing else appears");

            // And the wire form round-trips to the same thing.
            var fromWire = new SkillSet();
            // ToDictionary produces a dictionary that Read accepts, so the in-memory wire form is
            // checked without the file.
            fromWire.Read(skills.ToDictionary(), full: true);
            Assert.Equal(40, fromWire.Level("rifles"), "the wire form round-trips too");

            DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(path));
            var gone = new SkillSet();
            SkillBook.Load(path, gone);
            Assert.Equal(0, gone.Entries.Count, "no file is no skills");
        }

        private static void Effects()
        {
            SkillDatabase.UseForTests(null);
            var skills = new SkillSet();
            // An untrained skill contributes 0 to any effect.
            Assert.Equal(0f, skills.Effect("run", "sprintStamina"), "an untrained skill does nothing");

            skills.Set("run", 50, 0f);
            // The value in the data is the effect at level 100, and Effect scales it linearly with
            // level, so level 50 gives half.
            float top = SkillDatabase.Get("run").Effects["sprintStamina"];
            Assert.Near(top * 0.5f, skills.Effect("run", "sprintStamina"), 0.0001f, "level 50 gives half the top effect");
            Assert.Equal(0f, skills.Effect("run", "noSuchEffect"), "an unknown effect is 0");

            skills.Set("run", 100, 0f);
            Assert.Near(top, skills.Effect("run", "sprintStamina"), 0.0001f, "level 100 gives the full effect");
            // The sign carries meaning: a negative sprintStamina lowers drain, and the -0.5 bound
            // keeps the cut under half.
            Assert.True(top < 0f && top > -0.5f, "Run at 100 cuts sprint drain, but by less than half (grounded)");

            // The statics with no session read as untrained.
            Assert.Near(1f, SkillBook.Factor("run", "sprintStamina"), 0.0001f, "with no session the factor is 1");
        }

        private static void Challenge()
        {
            // Challenge depends on the tier alone, so no database setup is needed. These four
            // points pin tier 1 at 1x, a 0.5 step from tier 1 to 2, and clamps of 3x at the top
            // and 0.5x at the bottom.
            Assert.Near(1.0f, SkillField.Challenge(1), 0.0001f, "tier 1 pays as listed");
            Assert.Near(1.5f, SkillField.Challenge(2), 0.0001f, "tier 2 pays half again");
            Assert.Near(3.0f, SkillField.Challenge(9), 0.0001f, "capped at 3x");
            Assert.Near(0.5f, SkillField.Challenge(-3), 0.0001f, "floored at 0.5x");
        }

        /// <summary>
        /// The payoff of a skill is authored data, so an effect name there that nothing
        /// reads does nothing for the player. And a skill trained with items must have
        /// effects, or the player grinds it to no end.
        /// </summary>
        private static void EffectsAreRead()
        {
            SkillDatabase.UseForTests(null);
            foreach (SkillDefinition def in SkillDatabase.All)
            {
                foreach (string e in def.Effects.Keys)
                {
                    // ReadEffects is the fixed list at the end of this class, so a new effect in
                    // the data also needs its name added there.
                    Assert.True(ReadEffects.Contains(e), $"{def.Id}.{e} is in the data but nothing reads it");
                }
                if (def.Items.Count > 0)
                {
                    Assert.True(def.Effects.Count > 0, $"{def.Id} trains with items but does nothing");
                }
            }
        }

        private static void ComfortFactor()
        {
            SkillDatabase.UseForTests(null);

            // The neutral band includes both of its edges: 80 already counts as rested and 20
            // still counts as neutral, while 79.9 and 19.9 fall just outside.
            Assert.Near(1.5f, SkillDatabase.ComfortFactor(100f), 0.0001f, "full comfort: rested");
            Assert.Near(1.5f, SkillDatabase.ComfortFactor(80f), 0.0001f, "80 is rested");
            Assert.Near(1.0f, SkillDatabase.ComfortFactor(79.9f), 0.0001f, "just under: neutral");
            Assert.Near(1.0f, SkillDatabase.ComfortFactor(20f), 0.0001f, "20 is still neutral");
            Assert.Near(0.5f, SkillDatabase.ComfortFactor(19.9f), 0.0001f, "below 20: miserable");
            Assert.Near(1.0f, SkillDatabase.ComfortFactor(float.NaN), 0.0001f, "NaN: neutral");
        }

        private static void SkillsSwitch()
        {
            // SkillBook.Disabled is static and outlives the test, so it is saved here and restored
            // in finally even when an assertion fails.
            bool was = SkillBook.Disabled;
            try
            {
                // SkillsCmd returns the reply text. The checks look only for OFF in it and for a
                // reply that starts with Usage.
                Assert.True(ConsoleCommands.SkillsCmd(new[] { "off" }).Contains("OFF"), "'skills off' reports the switch");
                Assert.True(SkillBook.Disabled, "'skills off' switches skills off");
                // With skills off a factor reads 1, the same as an untrained skill, so every skill
                // effect drops out.
                Assert.Equal(1f, SkillBook.Factor("rifles", "sway"), "with skills off a factor is 1, as at level 0");

                Assert.True(ConsoleCommands.SkillsCmd(new[] { "maybe" }).StartsWith("Usage"), "an unknown word prints the usage");
                Assert.True(SkillBook.Disabled, "an unknown word leaves the switch alone");

                ConsoleCommands.SkillsCmd(new[] { "on" });
                Assert.False(SkillBook.Disabled, "'skills on' switches them back on");
            }
            finally
            {
                SkillBook.Disabled = was;
            }
        }

        /// <summary>
        /// Nothing that shoots or loads may be tagged chopping, and every axe must be;
        /// "axe" shares a suffix with "pickaxe".
        /// </summary>
        private static void OnlyAxesChop()
        {
            int axes = 0;
            foreach (ItemDefinition item in ItemDatabase.All)
            {
                bool chops = item.Tags.Contains("chopping");
                // Firearms, anything tagged ranged, and ammunition all count as shooting or
                // loading.
                bool shootsOrLoads = item.IsFirearm || item.Tags.Contains("ranged") || item.Tags.Contains("ammo");
                Assert.False(chops && shootsOrLoads, $"{item.Id} shoots and is tagged chopping");

                if (item.Id.EndsWith("axe") && !item.Id.EndsWith("pickaxe"))
                {
                    Assert.True(chops, $"{item.Id} is an axe and should be tagged chopping");
                    axes++;
                }
            }
            // A lower bound on the axe count keeps the test from passing when the suffix check
            // finds too few axes.
            Assert.True(axes >= 4, $"found {axes} axes");
        }

        private static void MountedGunTrainsNothing()
        {
            // At a weapon station the rifle in hand must not train Rifles, and empty
            // hands must not train Unarmed.
            SkillDatabase.UseForTests(null);
            // HandSkill takes the held item and whether the player is at a mounted gun. On foot
            // the rifle maps to Rifles as ForItem does, while at the gun both the rifle and empty
            // hands give null.
            Assert.Equal("rifles", SkillField.HandSkill("tika3x", atMountedGun: false)?.Id,
                "on foot a rifle trains Rifles");
            Assert.True(SkillField.HandSkill("tika3x", atMountedGun: true) == null,
                "at a weapon station the rifle in hand trains nothing");
            Assert.True(SkillField.HandSkill("", atMountedGun: true) == null,
                "nor do empty hands train Unarmed there");
        }

        // Every key in the data, against the set the game reads. Comparing against the
        // file instead would let one side carry the other's mistake.
        private static readonly HashSet<string> ReadEffects = new HashSet<string>
        {
            "sprintStamina", "sprintSpeed", "swimStamina", "swimSpeed",
            "chopDamage", "chopStamina", "cutDamage",
            "damage", "attackStamina", "recoil", "sway", "reloadTime",
            "mineDamage", "toolWear", "buildCost",
            "jumpStamina", "jumpHeight", "crouchSpeed", "stealth", "spoorSight",
            "loadPenalty", "mealValue", "treatment", "fuelBurn", "looseGrip", "crashDamage", "steerRate",
            "drawTime", "queueSlots",
        };
    }
}
