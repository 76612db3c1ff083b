using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.Actor;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.App;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Terrain;
using Path = System.IO.Path;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Eyes. Every body's eyes take a colour, and a profile keeps it across a
/// save; older profiles without it get sensible defaults.
/// </summary>
public static class EyeTests
{
    public static void Register(Suite suite)
    {
        suite.Test("every body has tintable eyes", EveryBodyHasEyes);
        suite.Test("eye colour survives a profile save", ProfileRoundTrip);
        suite.Test("a profile from before eye colour gets the default", OldProfileGetsDefault);
    }

    /// <summary>Each body model has exactly two tintable eye surfaces.</summary>
    static void EveryBodyHasEyes()
    {
        foreach (string body in new[] { "PlayerMale", "PlayerFemale", "ZombieMale", "ZombieFemale" })
        {
            var scene = ResourceLoader.Load<PackedScene>(
                $"res://Assets/Models/Characters/{body}.glb", null, ResourceLoader.CacheMode.Reuse);
            // Instantiate makes nodes outside the scene tree, so they have to be freed by hand.
            // The finally block frees them even when the assert throws.
            var root = scene.Instantiate();
            try
            {
                // Apply's result must be 2 for every body. Presets[5] needs at least six presets.
                Assert.Equal(2, Eyes.Apply(root, Eyes.Presets[5].Colour), $"{body}: tintable eye surfaces");
            }
            finally
            {
                root.Free();
            }
        }
    }

    static void ProfileRoundTrip()
    {
        // Presets[7] needs at least eight presets.
        var saved = new CharacterProfile { Name = "Tester", Look = new Appearance { Eyes = Eyes.Presets[7].Colour } };
        var loaded = CharacterProfile.FromDictionary(saved.ToDictionary());
        // The colour is saved as a hex string (see "eyes" below), so only an approximate match is
        // expected.
        Assert.True(loaded.Look.Eyes.IsEqualApprox(saved.Look.Eyes),
            $"eye colour changed across a save: {saved.Look.Eyes} -> {loaded.Look.Eyes}");

        // A custom eye colour survives to within one 8-bit step per channel.
        var custom = new CharacterProfile { Look = new Appearance { Eyes = new Color(0.31f, 0.62f, 0.18f) } };
        var reloaded = CharacterProfile.FromDictionary(custom.ToDictionary()).Look.Eyes;
        // For example, 0.31 × 255 = 79.05 is stored as 79, and 79/255 ≈ 0.3098 is within one step.
        Assert.Near(custom.Look.Eyes.R, reloaded.R, 1f / 255f, "custom eye colour, red");
        Assert.Near(custom.Look.Eyes.G, reloaded.G, 1f / 255f, "custom eye colour, green");
        Assert.Near(custom.Look.Eyes.B, reloaded.B, 1f / 255f, "custom eye colour, blue");
    }

    /// <summary>A profile written before eye colour gets the default eyes.</summary>
    static void OldProfileGetsDefault()
    {
        // No "eyes" key at all, as in a profile saved before eye colour existed.
        var before = new Godot.Collections.Dictionary
        {
            ["id"] = "abc", ["name"] = "Old", ["body"] = 1,
        };
        // Equal, not approximate: a missing key must give exactly Eyes.Default.
        Assert.Equal(Eyes.Default, CharacterProfile.FromDictionary(before).Look.Eyes,
            "eye colour of a pre-eyes profile");

        // A profile from before hair styles keeps its eye colour and gets the default hair.
        var mid = new Godot.Collections.Dictionary
        {
            ["id"] = "abc", ["name"] = "Old", ["body"] = 1, ["eyes"] = "8a6e3a",
        };
        var midLook = CharacterProfile.FromDictionary(mid).Look;
        Assert.True(midLook.Eyes.IsEqualApprox(Color.FromHtml("8a6e3a")),
            "a pre-hair profile lost its eye colour");
        // The test expects body 1 to get the female default hair.
        Assert.Equal(HairStyles.DefaultStyle(BodyType.Female), midLook.Hair, "a pre-hair profile's hair");
    }
}
