using System.Linq;
using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.Actor;
using Zalteno.Core.App;

namespace Zalteno.Core.Debug.Tests
{
    /// <summary>
    /// Player eye colour, end to end: every body has eyes to recolour, and the
    /// colour survives into the profile a save writes.
    /// </summary>
    public static class EyeTests
    {
        public static void Register(Suite suite)
        {
            suite.Test("every body has tintable eyes", EveryBodyHasEyes);
            suite.Test("eye colour survives a profile save", ProfileRoundTrip);
            suite.Test("a profile from before eye colour gets the default", OldProfileGetsDefault);
        }

        /// <summary>
        /// Each of the four bodies has two eye surfaces, and Eyes.Apply has to
        /// recolour both.
        /// </summary>
        private static void EveryBodyHasEyes()
        {
            // Only these four bodies are checked, and each one is loaded from its .glb.
            foreach (string body in new[] { "PlayerMale", "PlayerFemale", "ZombieMale", "ZombieFemale" })
            {
                var scene = ResourceLoader.Load<PackedScene>(
                    $"res://Assets/Characters/{body}.glb", null, ResourceLoader.CacheMode.Reuse);
                // The instance is never added to the scene tree, so it has to be freed by hand.
                Node inst = scene.Instantiate();
                try
                {
                    // Apply returns the number of surfaces it recoloured, and both eyes have to be
                    // among them. Any preset serves, since only the count is checked.
                    Assert.Equal(2, Eyes.Apply(inst, Eyes.Presets[5].Item2),
                                 $"{body}: tintable eye surfaces");
                }
                finally
                {
                    inst.Free();
                }
            }
        }

        /// <summary>
        /// A preset colour survives ToDictionary and FromDictionary, and a colour
        /// that is not a preset keeps its red, green and blue to within one step.
        /// </summary>
        private static void ProfileRoundTrip()
        {
            var profile = new CharacterProfile
            {
                Name = "Tester",
                Look = new Appearance { Eyes = Eyes.Presets[7].Item2 },
            };
            // The profile goes through the same dictionary form a save writes.
            var loaded = CharacterProfile.FromDictionary(profile.ToDictionary());
            // A preset colour only has to come back approximately equal, not bit for bit.
            Assert.True(loaded.Look.Eyes.IsEqualApprox(profile.Look.Eyes),
                        $"eye colour changed across a save: {profile.Look.Eyes} -> {loaded.Look.Eyes}");

            // and a colour that is not a preset
            var custom = new CharacterProfile
            {
                Look = new Appearance { Eyes = new Color(0.31f, 0.62f, 0.18f) },
            };
            Color back = CharacterProfile.FromDictionary(custom.ToDictionary()).Look.Eyes;
            // The tolerance is one step of an 8-bit channel, 1/255 or about 0.0039. For example,
            // 0.31 is 79.05 steps, so it may come back as 79 steps, about 0.3098.
            Assert.Near(custom.Look.Eyes.R, back.R, 1f / 255f, "custom eye colour, red");
            Assert.Near(custom.Look.Eyes.G, back.G, 1f / 255f, "custom eye colour, green");
            Assert.Near(custom.Look.Eyes.B, back.B, 1f / 255f, "custom eye colour, blue");
        }

        /// <summary>
        /// A profile saved before eye colour existed has no "eyes" field at all,
        /// and it defaults the way hair does.
        /// </summary>
        private static void OldProfileGetsDefault()
        {
            // This profile has no "eyes" key at all.
            var old = new Godot.Collections.Dictionary
            {
                ["id"] = "abc", ["name"] = "Old", ["body"] = 1,
            };
            // Here the match has to be exact against Eyes.Default.
            Assert.Equal(Eyes.Default, CharacterProfile.FromDictionary(old).Look.Eyes,
                         "eye colour of a pre-eyes profile");

            // and a profile saved before hair existed keeps its eye colour and
            // gets the body's default hair
            var stored = new Godot.Collections.Dictionary
            {
                ["id"] = "abc", ["name"] = "Old", ["body"] = 1, ["eyes"] = "8a6e3a",
            };
            // This profile has "eyes" but no hair field.
            Appearance look = CharacterProfile.FromDictionary(stored).Look;
            Assert.True(look.Eyes.IsEqualApprox(Color.FromHtml("8a6e3a")),
                        "a pre-hair profile lost its eye colour");
            // Body 1 is expected to map to BodyType.Female, and the hair falls back to that body's
            // default style.
            Assert.Equal(HairStyles.DefaultStyle(BodyType.Female), look.Hair,
                         "a pre-hair profile's hair");
        }
    }
}
