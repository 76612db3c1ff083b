using Zalteno.Core.Actor.Mind;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Items;
using Zalteno.Core.Stats.Skills;

namespace Zalteno.Core.Debug.Tests {
    /// <summary>
    /// <para>
    /// The skill system's body skills. What it pins:
    /// </para>
    /// <para>
    /// <see cref="BodySkillsLoad"/> — every body skill is defined, swinging
    /// a bare fist trains Unarmed, and an item with nothing to say about
    /// itself trains nothing.
    /// </para>
    /// <para>
    /// <see cref="Stealth"/> — the stealth factor is a parameter of the AI's
    /// <c>Senses.PlayerPresence</c>, so the test calls it directly: a
    /// practised player crouched is quieter and harder to see, a practised
    /// player standing up is no different from an apprentice, and no stealth
    /// value makes a moving player unfindable.
    /// </para>
    /// <para>
    /// <see cref="CookedFood"/> — what counts as cooked: a campfire recipe's
    /// meal or drink, not raw meat, picked berries or the campfire itself.
    /// </para>
    /// <para>
    /// <see cref="Gains"/> — each gain's promised number at level 100, read
    /// off <c>SkillDatabase</c>.
    /// </para>
    /// </summary>
    public static class BodySkillTests {
        public static void Register(SelfTest.Suite suite) {
            suite.Test("Every body skill is defined and bare hands train Unarmed", BodySkillsLoad);
            suite.Test("Sneaking's stealth shrinks a crouched player's noise and silhouette, never a standing one", Stealth);
            suite.Test("Cooked food is what a campfire recipe makes to eat or drink", CookedFood);
            suite.Test("Level 100 gains: a tenth higher jump, a third less stamina for it, a quarter more from a meal", Gains);
        }

        private static void BodySkillsLoad() {
            // Both tests that read SkillDatabase make this call before any lookup.
            SkillDatabase.UseForTests(null);

            foreach (string id in new[] { "jumping", "sneaking", "conditioning", "unarmed", "mining", "construction", "cooking", "first_aid" }) {
                SelfTest.Assert.True(SkillDatabase.Has(id), $"skill '{id}' is defined");
            }

            // An empty item id stands for bare hands. The ?. turns a missing skill into a null
            // that fails the comparison, so it does not throw.
            SelfTest.Assert.Equal("unarmed", SkillDatabase.ForItem("")?.Id, "bare hands train Unarmed");
            SelfTest.Assert.True(SkillDatabase.ForItem("flashlight") == null, "a flashlight still trains nothing");
        }

        private static void Stealth() {
            // These calls differ only in the crouch flag and the final stealth factor. 1 is the
            // apprentice baseline, and 0.7 is the level-100 Sneaking stealth multiplier pinned in
            // Gains.
            Presence crouchedUnskilled = Senses.PlayerPresence(2, Godot.Vector3.Zero, new Godot.Vector3(1f, 0f, 0f), false, true, false, false, false, false, false, 1f);
            Presence crouched = Senses.PlayerPresence(2, Godot.Vector3.Zero, new Godot.Vector3(1f, 0f, 0f), false, true, false, false, false, false, false, 0.7f);
            // When crouched, both noise and visibility scale by exactly the stealth factor. For
            // example, noise 10 becomes 7.
            SelfTest.Assert.Near(crouchedUnskilled.Noise * 0.7f, crouched.Noise, 0.0001f, "a practised sneak is 30 % quieter crouched");
            SelfTest.Assert.Near(crouchedUnskilled.Visibility * 0.7f, crouched.Visibility, 0.0001f, "and 30 % harder to see");

            // The crouch flag is now false, so the same 0.7 stealth must leave both values
            // unchanged.
            Presence standing = Senses.PlayerPresence(2, Godot.Vector3.Zero, new Godot.Vector3(1f, 0f, 0f), false, false, false, false, false, false, false, 0.7f);
            Presence standingUnskilled = Senses.PlayerPresence(2, Godot.Vector3.Zero, new Godot.Vector3(1f, 0f, 0f), false, false, false, false, false, false, false, 1f);
            SelfTest.Assert.Near(standingUnskilled.Noise, standing.Noise, 0.0001f, "standing up, the skill does nothing");
            SelfTest.Assert.Near(standingUnskilled.Visibility, standing.Visibility, 0.0001f, "standing up, still seen as before");

            // Never darkness to fade into: whatever stealth reads, moving still carries a presence.
            Presence any = Senses.PlayerPresence(2, Godot.Vector3.Zero, new Godot.Vector3(1f, 0f, 0f), false, true, false, false, false, false, false, -5f);
            SelfTest.Assert.True(any.Visibility > 0f && any.Noise > 0f, "no stealth value makes a moving player invisible");
        }

        private static void CookedFood() {
            SelfTest.Assert.True(PlayerVitals.IsCookedFood(ItemDatabase.Get("cooked_meat")), "cooked meat is cooked");
            SelfTest.Assert.True(PlayerVitals.IsCookedFood(ItemDatabase.Get("herbal_tea")), "tea brewed at the fire counts");
            SelfTest.Assert.True(!PlayerVitals.IsCookedFood(ItemDatabase.Get("raw_meat")), "raw meat is not");
            SelfTest.Assert.True(!PlayerVitals.IsCookedFood(ItemDatabase.Get("berries")), "picked berries are not");
            SelfTest.Assert.True(!PlayerVitals.IsCookedFood(ItemDatabase.Get("campfire")), "the campfire itself is not food");
        }

        private static void Gains() {
            SkillDatabase.UseForTests(null);
            SkillSet skills = new SkillSet();
            foreach (string id in new[] { "jumping", "cooking", "first_aid", "sneaking", "conditioning" }) {
                // Each skill is set to the maximum level; the 0 in the second argument is the same
                // for every skill.
                skills.Set(id, SkillDatabase.MaxLevel, 0f);
            }

            // Effect returns an offset from 1, so an effect of -0.3 becomes a multiplier of 0.7
            // and +0.25 becomes 1.25.
            float Mult(string id, string effect) { return 1f + skills.Effect(id, effect); }

            // Jumping: 10 % higher, for 30 % less stamina.
            SelfTest.Assert.Near(1.1f, Mult("jumping", "jumpHeight"), 0.0001f, "jump 10 % higher");
            SelfTest.Assert.Near(0.7f, Mult("jumping", "jumpStamina"), 0.0001f, "for 30 % less stamina");

            // Cooking and First Aid: 25 % more from the thing itself.
            SelfTest.Assert.Near(1.25f, Mult("cooking", "mealValue"), 0.0001f, "a cooked meal gives a quarter more");
            SelfTest.Assert.Near(1.25f, Mult("first_aid", "treatment"), 0.0001f, "a dressing does a quarter more");

            // Sneaking and Conditioning.
            SelfTest.Assert.Near(1.2f, Mult("sneaking", "crouchSpeed"), 0.0001f, "crouch 20 % faster");
            SelfTest.Assert.Near(0.7f, Mult("sneaking", "stealth"), 0.0001f, "and 30 % harder to notice");
            // Conditioning's 0.7 has the same form as Sneaking's stealth: 30 % is removed from the
            // load penalty.
            SelfTest.Assert.Near(0.7f, Mult("conditioning", "loadPenalty"), 0.0001f, "a heavy pack's extra drain cut by 30 %");
        }
    }
}
