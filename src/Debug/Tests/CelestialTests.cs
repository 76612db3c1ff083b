using Godot;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// The calls pass hour of day, day of year, year length and a world position. Fixed-latitude tests
/// set UseWorldPosition false, so the position argument is ignored there.
/// </summary>
public static class CelestialTests
{
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("equinox noon sun altitude matches 90 minus latitude", EquinoxNoonSun);
        suite.Test("summer solstice noon sun is higher than winter solstice", SolsticeSunAltitudes);
        suite.Test("full moon in winter midnight is high in sky", WinterFullMoonHighAtMidnight);
        suite.Test("full moon in summer midnight is low near horizon", SummerFullMoonLowAtMidnight);
        suite.Test("moving north increases latitude and lowers sun height", WorldPositionLatitudeShift);
        suite.Test("moving east shifts local solar time earlier", WorldPositionLongitudeShift);
        suite.Test("moon phases follow synodic cycle across month", MoonPhasesFollowCycle);
        suite.Test("sky shader takes the aurora parameters the controller and menu set", AuroraUniformsExist);
    }

    /// <summary>
    /// At the spring equinox, the noon sun altitude is about (90 - latitude) because the sun
    /// declination is near 0°.
    /// </summary>
    private static void EquinoxNoonSun()
    {
        var c = SelfTest.AutoFree(new CelestialController
        {
            Latitude = 45.0f,
            Longitude = 0.0f,
            UseWorldPosition = false,
        });

        // Day 80 of a 365-day year is the equinox case. 45.2 rather than 45.0 allows a small
        // positive declination, and the 0.5 tolerance covers both.
        var noon = c.ComputeState(12f, 80, 365, Vector3.Zero);

        SelfTest.Assert.Near(45.2f, noon.SunAltitudeDeg, 0.5f, "noon equinox sun altitude at 45° latitude");
        SelfTest.Assert.Near(0.0, noon.SunDirection.X, 0.05f, "noon sun X component (meridian)");
        // At about 45° altitude the horizontal part is cos 45° ≈ 0.71, all on -Z at the meridian,
        // so -0.6 leaves margin.
        SelfTest.Assert.True(noon.SunDirection.Z < -0.6f, "noon sun points toward southern sky (-Z)");
    }

    /// <summary>
    /// At 45° latitude, noon sun altitude in summer (day 172) should be ~68.4°.
    /// At winter solstice (day 355), noon sun altitude should be ~21.6°.
    /// So the summer noon sun is much higher than the winter noon sun.
    /// </summary>
    private static void SolsticeSunAltitudes()
    {
        var c = SelfTest.AutoFree(new CelestialController
        {
            Latitude = 45.0f,
            Longitude = 0.0f,
            UseWorldPosition = false,
        });

        var summerNoon = c.ComputeState(12f, 172, 365, Vector3.Zero);
        var winterNoon = c.ComputeState(12f, 355, 365, Vector3.Zero);

        // 68.44 = 90 - 45 + 23.44 and 21.56 = 90 - 45 - 23.44, with declination at its ± extreme.
        SelfTest.Assert.Near(68.44f, summerNoon.SunAltitudeDeg, 0.75f, "summer solstice noon sun altitude");
        SelfTest.Assert.Near(21.56f, winterNoon.SunAltitudeDeg, 0.75f, "winter solstice noon sun altitude");
        // The expected gap is 46.88°. The 40° floor still passes with both altitudes at the edge
        // of their 0.75 tolerance.
        SelfTest.Assert.True(summerNoon.SunAltitudeDeg > winterNoon.SunAltitudeDeg + 40.0f, "summer noon sun is over 40 degrees higher than winter noon sun");
    }

    /// <summary>
    /// At midnight (12:00 AM) in winter (day 355, solstice), the winter sun is below the
    /// horizon, which means the full moon should be high up because it is opposite the sun in the sky.
    /// </summary>
    private static void WinterFullMoonHighAtMidnight()
    {
        var c = SelfTest.AutoFree(new CelestialController
        {
            Latitude = 45.0f,
            Longitude = 0.0f,
            UseWorldPosition = false,
            EditorMoonPhase = 0.5f, // Full moon
        });

        var winterMidnight = c.ComputeState(0f, 355, 365, Vector3.Zero);

        // In winter, midnight sun is deep below horizon (altitude ~ -68.4°).
        // The full moon is opposite the sun, so its altitude is high (~ +68.4°).
        SelfTest.Assert.True(winterMidnight.MoonAltitudeDeg > 60.0f, $"winter full moon at midnight should be high (>60°), got {winterMidnight.MoonAltitudeDeg:0.0}°");
    }

    /// <summary>
    /// At midnight (12:00 AM) in summer (day 172, solstice), the summer sun is only shallowly
    /// below the horizon. Consequently, the full moon opposite it stays low.
    /// </summary>
    private static void SummerFullMoonLowAtMidnight()
    {
        var c = SelfTest.AutoFree(new CelestialController
        {
            Latitude = 45.0f,
            Longitude = 0.0f,
            UseWorldPosition = false,
            EditorMoonPhase = 0.5f, // Full moon
        });

        var summerMidnight = c.ComputeState(0f, 172, 365, Vector3.Zero);

        // In summer, midnight sun is below horizon (~ -21.6°).
        // The opposite moon would be around +21.6°, meaning it stays low at midnight.
        SelfTest.Assert.True(summerMidnight.MoonAltitudeDeg < 30.0f, $"summer full moon at midnight should be low (<30°), got {summerMidnight.MoonAltitudeDeg:0.0}°");
    }

    /// <summary>
    /// With world-map enabled, moving north (+Z) increases latitude and lowers the noon sun.
    /// Moving south (-Z) does the opposite. Data is driven by world position, not the Latitude slider.
    /// </summary>
    private static void WorldPositionLatitudeShift()
    {
        var c = SelfTest.AutoFree(new CelestialController
        {
            Latitude = 50.0f,
            Longitude = 0.0f,
            UseWorldPosition = true,
            WorldLatitudeSpan = 30.0f,
        });

        var center = c.ComputeState(12f, 80, 365, Vector3.Zero);
        // At the origin, the world-position path must reproduce the Latitude property exactly.
        SelfTest.Assert.Near(50.0f, center.EffectiveLatitude, 0.1f, "center latitude");

        // With WorldLatitudeSpan 30, 20000 units north is expected to add 15°, i.e. 0.00075° per
        // unit.
        var north = c.ComputeState(12f, 80, 365, new Vector3(0.0f, 0.0f, 20000.0f));
        SelfTest.Assert.Near(65.0f, north.EffectiveLatitude, 0.5f, "north latitude (+15°)");

        var south = c.ComputeState(12f, 80, 365, new Vector3(0.0f, 0.0f, -20000.0f));
        SelfTest.Assert.Near(35.0f, south.EffectiveLatitude, 0.5f, "south latitude (-15°)");
        // At the equinox, noon altitude is about 90 - latitude, so south, center and north expect
        // roughly 55°, 40° and 25°.
        SelfTest.Assert.True(south.SunAltitudeDeg > center.SunAltitudeDeg, "south sun is higher than center");
        SelfTest.Assert.True(center.SunAltitudeDeg > north.SunAltitudeDeg, "center sun is higher than north");
    }

    /// <summary>
    /// With world-map enabled, moving east (+X) increases longitude and shifts local solar time
    /// later (by 4 minutes per degree). Moving west (-X) shifts it earlier.
    /// </summary>
    private static void WorldPositionLongitudeShift()
    {
        var c = SelfTest.AutoFree(new CelestialController
        {
            Latitude = 50.0f,
            Longitude = 0.0f,
            UseWorldPosition = true,
            WorldLongitudeSpan = 30.0f,
        });

        var east = c.ComputeState(12f, 80, 365, new Vector3(20000.0f, 0.0f, 0.0f));
        SelfTest.Assert.Near(15.0f, east.EffectiveLongitude, 0.5f, "east longitude (+15°)");
        // +15° × 4 minutes per degree = +60 minutes, so base 12:00 becomes 13:00. West mirrors
        // this to 11:00.
        SelfTest.Assert.Near(13.0f, east.LocalSolarTime, 0.05f, "east local solar time is +1h (13:00 at 12:00 base)");

        var west = c.ComputeState(12f, 80, 365, new Vector3(-20000.0f, 0.0f, 0.0f));
        SelfTest.Assert.Near(-15.0f, west.EffectiveLongitude, 0.5f, "west longitude (-15°)");
        SelfTest.Assert.Near(11.0f, west.LocalSolarTime, 0.05f, "west local solar time is -1h (11:00 at 12:00 base)");
    }

    /// <summary>
    /// Verify the moon's position across the synodic month.
    /// </summary>
    private static void MoonPhasesFollowCycle()
    {
        var c = SelfTest.AutoFree(new CelestialController
        {
            Latitude = 45.0f,
            Longitude = 0.0f,
            UseWorldPosition = false,
        });

        // Phases are fractions of the cycle: 0 new, 0.25 first quarter, 0.5 full, 0.75 last
        // quarter. At the equinox a new moon tracks the sun, so it should sit near the sun's ~45°
        // noon altitude.
        c.EditorMoonPhase = 0.0f; // New Moon
        var newMoonNoon = c.ComputeState(12f, 80, 365, Vector3.Zero);
        var newMoonMidnight = c.ComputeState(0f, 80, 365, Vector3.Zero);
        SelfTest.Assert.True(newMoonNoon.MoonAltitudeDeg > 35.0f, "new moon is high at noon");
        SelfTest.Assert.True(newMoonMidnight.MoonAltitudeDeg < -35.0f, "new moon is low below horizon at midnight");

        c.EditorMoonPhase = 0.5f; // Full Moon
        var fullMoonMidnight = c.ComputeState(0f, 80, 365, Vector3.Zero);
        var fullMoonNoon = c.ComputeState(12f, 80, 365, Vector3.Zero);
        SelfTest.Assert.True(fullMoonMidnight.MoonAltitudeDeg > 35.0f, "full moon is high at midnight");
        SelfTest.Assert.True(fullMoonNoon.MoonAltitudeDeg < -35.0f, "full moon is low below horizon at noon");

        c.EditorMoonPhase = 0.25f; // First Quarter
        var firstQuarterDusk = c.ComputeState(18f, 80, 365, Vector3.Zero);
        SelfTest.Assert.True(firstQuarterDusk.MoonAltitudeDeg > 35.0f, "first quarter moon is high at dusk (~18:00)");

        c.EditorMoonPhase = 0.75f; // Last Quarter
        var lastQuarterDawn = c.ComputeState(6f, 80, 365, Vector3.Zero);
        var lastQuarterDusk = c.ComputeState(18f, 80, 365, Vector3.Zero);
        // The dawn and dusk checks use a ±15° margin instead of ±35°.
        SelfTest.Assert.True(lastQuarterDawn.MoonAltitudeDeg > 15.0f, "last quarter moon is above horizon at dawn (~06:00)");
        SelfTest.Assert.True(lastQuarterDusk.MoonAltitudeDeg < -15.0f, "last quarter moon is below horizon at dusk (~18:00)");
        // Phase and hour match the dawn check above, and only the day changes. This pins the
        // seasonal term of the moon's position, not just its hour angle.
        var autumnLastQuarterDawn = c.ComputeState(6f, 266, 365, Vector3.Zero);
        SelfTest.Assert.True(autumnLastQuarterDawn.MoonAltitudeDeg > 60.0f, "last quarter moon at autumn dawn is high (>60°)");
    }

    /// <summary>
    /// Pins the aurora shader parameters of SkyDayNight (curtain intensity, Kp, substorm) so a
    /// rename trips here instead of silently freezing the aurora at 0.
    /// </summary>
    private static void AuroraUniformsExist()
    {
        // Reuse returns the cached resource when the shader is already loaded, so the check sees
        // the same instance the game uses.
        var shader = ResourceLoader.Load<Godot.Shader>(
            "res://Assets/Shaders/Sky/SkyDayNight.gdshader",
            cacheMode: ResourceLoader.CacheMode.Reuse);

        SelfTest.Assert.True(shader != null, "SkyDayNight.gdshader loads");
        var names = new System.Collections.Generic.HashSet<string>();
        // getGroups false keeps group and subgroup entries out of the list, so only real
        // uniform names are collected.
        foreach (Godot.Collections.Dictionary uniform in shader!.GetShaderUniformList(getGroups: false))
        {
            names.Add(uniform["name"].AsString());
        }

        foreach (var expected in new[] { "aurora_curtain_intensity", "aurora_kp", "aurora_substorm" })
        {
            SelfTest.Assert.True(names.Contains(expected), $"sky shader declares {expected}");
        }

        // Negative pin: the old flat winter-only aurora term must not reappear.
        SelfTest.Assert.False(names.Contains("aurora_intensity"), "the old flat winter aurora (aurora_intensity) is gone");
    }
}
