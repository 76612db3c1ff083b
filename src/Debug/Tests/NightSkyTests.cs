/*
 * Checks the night-sky model in NightSky and how it reaches the renderer: the pure moon-light and
 * star-visibility curves, the global shader parameters it writes, and the shaders that share one
 * star field between sky and water. The curve tests call NightSky's static functions over grids of
 * inputs and compare against bounds, orderings and exact values. The rendering tests tolerate
 * headless drivers by skipping their checks when the RenderingServer calls throw. The water test
 * reads shader sources as plain text and checks for fixed include paths and call strings, so
 * renaming a function or include in a shader fails it.
 */
using System;
using System.Collections.Generic;
using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.Debug.Tests;

public static class NightSkyTests
{
    /// <summary>
    /// Registers each check with the suite; the descriptions name the property each method asserts.
    /// </summary>
    public static void Register(Suite suite)
    {
        suite.Test("moon light: 0 for illumination 0, 0 below horizon, rises with height, equals illumination when high, bounded 0..1", MoonLightBehavior);
        suite.Test("star visibility: 1 at clear sky, 0 at full cloud, monotonic, bounded 0..1", StarVisibilityBehavior);
        suite.Test("moon light through cloud: never exceeds clear moon, clear matches direct, overcast 20-30%, non-negative", MoonLightThroughCloudBehavior);
        suite.Test("push without sky: does not throw and resets moon and stars to zero", PushWithoutSky);
        suite.Test("global uniforms: night_moon_dir, night_moon_light, and night_stars are declared", GlobalUniformsDeclared);
        suite.Test("the water mirrors the sky's own star field, turned with it, not a field of its own", WaterMirrorsTheSkysStars);
    }

    /// <summary>
    /// MoonLight takes illumination first and height second; the grid covers both sides of the
    /// horizon and out-of-range illumination (-0.5, 2) to prove clamping.
    /// </summary>
    static void MoonLightBehavior()
    {
        // 0 for illumination 0
        foreach (float height in new[] { -1f, -0.5f, 0f, 0.1f, 0.5f, 1f })
            Assert.Equal(0f, NightSky.MoonLight(0f, height),
                $"MoonLight(0, {height}) is 0");

        // 0 below horizon
        Assert.Equal(0f, NightSky.MoonLight(1f, -0.5f), "MoonLight is 0 well below horizon");

        // rises with height from 0 to 0.5
        float atHorizon = NightSky.MoonLight(1f, 0f);
        // The three heights 0, 0.1 and 0.5 at full illumination must give strictly increasing
        // values, so a curve that is flat anywhere in that span fails.
        float low = NightSky.MoonLight(1f, 0.1f);
        float high = NightSky.MoonLight(1f, 0.5f);
        Assert.True(atHorizon < low, $"MoonLight rises from 0.0 ({atHorizon}) to 0.1 ({low})");
        Assert.True(low < high, $"MoonLight rises from 0.1 ({low}) to 0.5 ({high})");

        // equals illumination when high
        Assert.Equal(0.85f, NightSky.MoonLight(0.85f, 0.9f), "MoonLight equals illumination for high moon (0.85)");
        // At height 0.9 the result must equal illumination exactly, so any height fade must
        // already be complete by then.
        Assert.Equal(0.40f, NightSky.MoonLight(0.4f, 0.9f), "MoonLight equals illumination for high moon (0.40)");

        // all results within 0..1
        float[] illuminations = { -0.5f, 0f, 0.5f, 1f, 2f };
        float[] heights = { -1f, -0.1f, 0f, 0.1f, 1f };
        foreach (float illumination in illuminations)
            foreach (float h in heights)
                Assert.InRange(NightSky.MoonLight(illumination, h), 0f, 1f,
                    $"MoonLight({illumination}, {h}) within 0..1");
    }

    /// <summary>
    /// Samples cover from 0 to 1 in steps of 0.1 and allows a 1e-4 rise between steps for float
    /// error, so small plateaus pass but any real brightening with more cloud fails.
    /// </summary>
    static void StarVisibilityBehavior()
    {
        Assert.Equal(1f, NightSky.StarVisibility(0f), "StarVisibility is 1 at cover 0");
        Assert.Equal(0f, NightSky.StarVisibility(1f), "StarVisibility is 0 at cover 1");

        // monotonic non-increasing as cover rises
        float prev = NightSky.StarVisibility(0f);
        for (int i = 1; i <= 10; i++)
        {
            // i * 0.1f instead of repeated addition keeps the last sample at 1.0 within float
            // rounding.
            float cover = i * 0.1f;
            float v = NightSky.StarVisibility(cover);
            Assert.True(v <= prev + 1e-4f, $"StarVisibility non-increasing at cover {cover:0.0}");
            prev = v;
        }

        // clamped 0..1 outside [0, 1]
        Assert.InRange(NightSky.StarVisibility(-1f), 0f, 1f, "StarVisibility(-1) within 0..1");
        Assert.InRange(NightSky.StarVisibility(2f), 0f, 1f, "StarVisibility(2) within 0..1");
    }

    /// <summary>
    /// Ties the cloud-dimmed moon light to the clear-sky MoonLight: it may only dim, must be
    /// unchanged at cover 0, and at full cover must keep a fixed fraction of the direct light.
    /// </summary>
    static void MoonLightThroughCloudBehavior()
    {
        float[] illuminations = { 0f, 0.5f, 1f };
        float[] heights = { -0.5f, 0f, 0.5f, 0.9f };
        float[] covers = { 0f, 0.2f, 0.5f, 0.8f, 1f };

        // never exceeds clear-sky MoonLight
        foreach (float illumination in illuminations)
            foreach (float height in heights)
            {
                // The clear value is computed once per illumination and height pair and reused as
                // the ceiling for every cover; 1e-4 absorbs rounding.
                float clear = NightSky.MoonLight(illumination, height);
                foreach (float cover in covers)
                    Assert.True(NightSky.MoonLightThroughCloud(illumination, height, cover) <= clear + 1e-4f,
                        $"MoonLightThroughCloud({illumination}, {height}, {cover}) <= MoonLight");
            }

        // cover = 0 clear sky matches MoonLight exactly
        foreach (float illumination in new[] { 0f, 0.3f, 0.7f, 1f })
            foreach (float height in new[] { -0.2f, 0f, 0.2f, 0.8f })
                Assert.Equal(NightSky.MoonLight(illumination, height),
                    NightSky.MoonLightThroughCloud(illumination, height, 0f),
                    $"Clear sky gives exact MoonLight ({illumination}, {height})");

        // cover = 1 overcast is between 20% and 30%
        float direct = NightSky.MoonLight(1f, 0.8f);
        // Height 0.8 at full illumination is used because the direct light must be positive for
        // the ratio below to mean anything; e.g. a direct light of 1.0 requires an overcast result
        // between 0.2 and 0.3.
        float overcast = NightSky.MoonLightThroughCloud(1f, 0.8f, 1f);
        Assert.True(direct > 0f, "high moon gives positive direct light");
        Assert.InRange(overcast / direct, 0.2f, 0.3f, "full overcast gives 20% to 30% of direct light");

        // non-negative for extreme cover values
        float[] extremeCovers = { -0.5f, 0f, 0.5f, 1f, 1.5f };
        foreach (float illumination in new[] { -0.5f, 0f, 0.5f, 1f, 2f })
            foreach (float height in new[] { -1f, -0.1f, 0f, 0.1f, 1f })
                foreach (float cover in extremeCovers)
                    Assert.True(NightSky.MoonLightThroughCloud(illumination, height, cover) >= 0f,
                        $"MoonLightThroughCloud({illumination}, {height}, {cover}) never negative");
    }

    /// <summary>
    /// Push is called without a celestial controller present, then the two globals are read back
    /// and must be zero.
    /// </summary>
    static void PushWithoutSky()
    {
        // Must not throw, even with no celestial controller.
        NightSky.Push();

        // A default Variant has type Nil, so if reading the globals throws, both type checks below
        // fail and no assertion runs.
        Variant moonLight = default;
        Variant stars = default;
        try
        {
            moonLight = RenderingServer.GlobalShaderParameterGet("night_moon_light");
            stars = RenderingServer.GlobalShaderParameterGet("night_stars");
        }
        catch
        {
            // Tolerate headless graphics drivers that do not expose global shader parameters.
        }

        // The value is accepted as Int or Float and cast to float, so either storage form of zero
        // passes.
        if (moonLight.VariantType is Variant.Type.Float or Variant.Type.Int)
            Assert.Equal(0f, (float)moonLight, "Push sets night_moon_light to 0");

        if (stars.VariantType is Variant.Type.Float or Variant.Type.Int)
            Assert.Equal(0f, (float)stars, "Push sets night_stars to 0");
    }

    /// <summary>
    /// Collects the declared global shader parameter names and requires all six night globals; an
    /// empty list or a throwing driver returns early without asserting.
    /// </summary>
    static void GlobalUniformsDeclared()
    {
        var names = new HashSet<string>();
        try
        {
            Godot.Collections.Array<StringName> list = RenderingServer.GlobalShaderParameterGetList();
            if (list == null || list.Count == 0) return;

            foreach (StringName entry in list)
            {
                // Each entry is read either as a dictionary carrying a "name" key or as a plain
                // string, so both list shapes add names to the set.
                Variant value = entry;
                if (value.VariantType == Variant.Type.Dictionary)
                {
                    var dict = value.AsGodotDictionary();
                    if (dict.TryGetValue("name", out Variant name))
                        names.Add(name.AsString());
                }
                else
                {
                    names.Add(value.AsString());
                }
            }
        }
        catch
        {
            // Tolerate headless graphics drivers that do not expose this.
            return;
        }

        Assert.True(names.Contains("night_moon_dir"), "global uniform night_moon_dir is declared");
        Assert.True(names.Contains("night_moon_light"), "global uniform night_moon_light is declared");
        Assert.True(names.Contains("night_stars"), "global uniform night_stars is declared");
        Assert.True(names.Contains("night_moon_phase"), "global uniform night_moon_phase is declared");
        Assert.True(names.Contains("night_star_pole"), "global uniform night_star_pole is declared");
        Assert.True(names.Contains("night_star_turn"), "global uniform night_star_turn is declared");
    }

    /// <summary>
    /// Proves the water reuses the sky's star field: both shaders include the shared Starfield file
    /// and rotate their ray by pole and turn, with the water receiving these as night_star_pole and
    /// night_star_turn globals.
    /// </summary>
    static void WaterMirrorsTheSkysStars()
    {
        string skyShader = FileAccess.GetFileAsString("res://Assets/Shaders/Sky/SkyDayNight.gdshader");
        string underShader = FileAccess.GetFileAsString("res://Assets/Shaders/Water/UnderSurface.gdshaderinc");
        string skyReflection = FileAccess.GetFileAsString("res://Assets/Shaders/Water/SkyReflection.gdshaderinc");

        Assert.True(FileAccess.FileExists("res://Assets/Shaders/Sky/Starfield.gdshaderinc"),
            "the shared star field exists");
        Assert.True(skyShader.Contains("res://Assets/Shaders/Sky/Starfield.gdshaderinc")
                && skyShader.Contains("sf_starfield(")
                && skyShader.Contains("sf_sky_dir(eye_dir, celestial_pole, sky_rotation)"),
            "the sky draws its stars from the shared field, turned by its pole and sidereal rotation");
        Assert.True(underShader.Contains("res://Assets/Shaders/Sky/Starfield.gdshaderinc")
                && underShader.Contains("sf_sky_dir(dir, night_star_pole, night_star_turn)"),
            "the water turns its ray by the same pole and rotation, handed over as globals");
        // A leftover under_star_hash would mean the water still hashes its own stars, which would
        // not line up with the sky.
        Assert.True(!underShader.Contains("under_star_hash"),
            "the water keeps no star field of its own");
        Assert.True(skyReflection.Contains("water_stars(r, "),
            "the surface reflection draws the shared field");

        // Reflection checks only that the two properties exist by name, because the pole and turn
        // globals are read from them.
        Type celestial = typeof(CelestialController);
        Assert.True(celestial.GetProperty("CelestialPole") != null
                && celestial.GetProperty("SiderealRotation") != null,
            "the sky exposes the pole and turn the water needs");
    }
}
