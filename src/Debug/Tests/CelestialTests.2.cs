/*
 * Registers seven self-test cases that check the sun and moon positions
 * CelestialController.ComputeState reports. Each case builds its own controller through
 * SelfTest.AutoFree with a fixed latitude and longitude. It then calls ComputeState with an hour,
 * a day index, a 365-day year and a world position, and asserts on the altitudes, sun direction,
 * effective coordinates and local solar time it returns. The cases run only once Register has
 * handed them to a suite. The two position cases turn on UseWorldPosition so the Vector3 argument
 * shifts the coordinates; the other cases pass Vector3.Zero.
 */
namespace Zalteno.Core.Debug.Tests;

using Zalteno.Core.World.Sky;
using Godot;

public static class CelestialTests
{
    /// <summary>
    /// Each name given to suite.Test is the text a failure reports, so it should keep describing
    /// what its method asserts.
    /// </summary>
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("equinox noon sun altitude matches 90 minus latitude", EquinoxNoonSun);
        suite.Test("summer solstice noon sun is higher than winter solstice", SolsticeSunAltitudes);
        suite.Test("full moon in winter midnight is high in sky", WinterFullMoonHighAtMidnight);
        suite.Test("full moon in summer midnight is low near horizon", SummerFullMoonLowAtMidnight);
        suite.Test("moving north increases latitude and lowers sun height", WorldPositionLatitudeShift);
        suite.Test("moving east shifts local solar time earlier", WorldPositionLongitudeShift);
        suite.Test("moon phases follow synodic cycle across month", MoonPhasesFollowCycle);
    }

    private static void EquinoxNoonSun()
    {
        var ctrl = SelfTest.AutoFree(new CelestialController
        {
            Latitude = 45f,
            Longitude = 0f,
            UseWorldPosition = false,
        });

        // Equinox noon (day 80) at 45 latitude: sun altitude should be about 45°
        var state = ctrl.ComputeState(12f, 80, 365, Vector3.Zero);
        // The tolerance of 0.5 accepts 44.7° to 45.7°, which brackets the textbook 90 − 45 = 45°
        // for a zero-declination sun.
        SelfTest.Assert.Near(45.2f, state.SunAltitudeDeg, 0.5f, "noon equinox sun altitude at 45° latitude");
        SelfTest.Assert.Near(0f, state.SunDirection.X, 0.05f, "noon sun X component (meridian)");
        // Together with the X check, this pins the noon sun to the meridian and to the -Z side, so
        // a flipped axis fails here.
        SelfTest.Assert.True(state.SunDirection.Z < -0.6f, "noon sun points toward southern sky (-Z)");
    }

    private static void SolsticeSunAltitudes()
    {
        var ctrl = SelfTest.AutoFree(new CelestialController
        {
            Latitude = 45f,
            Longitude = 0f,
            UseWorldPosition = false,
        });

        var summerNoon = ctrl.ComputeState(12f, 172, 365, Vector3.Zero);
        var winterNoon = ctrl.ComputeState(12f, 355, 365, Vector3.Zero);

        // The expected values come from 90 − 45 ± 23.44: 45 + 23.44 = 68.44° in summer and 45 −
        // 23.44 = 21.56° in winter, each with a 0.75° tolerance.
        SelfTest.Assert.Near(68.44f, summerNoon.SunAltitudeDeg, 0.75f, "summer solstice noon sun altitude");
        SelfTest.Assert.Near(21.56f, winterNoon.SunAltitudeDeg, 0.75f, "winter solstice noon sun altitude");
        // The nominal gap is 68.44 − 21.56 = 46.88°, so requiring more than 40° still passes
        // within the tolerances above.
        SelfTest.Assert.True(summerNoon.SunAltitudeDeg > winterNoon.SunAltitudeDeg + 40f,
            "summer noon sun is over 40 degrees higher than winter noon sun");
    }

    private static void WinterFullMoonHighAtMidnight()
    {
        var ctrl = SelfTest.AutoFree(new CelestialController
        {
            Latitude = 45f,
            Longitude = 0f,
            UseWorldPosition = false,
            EditorMoonPhase = 0.5f, // Full Moon
        });

        // Day 355 is around winter solstice, time 0 is midnight
        var state = ctrl.ComputeState(0f, 355, 365, Vector3.Zero);
        // The test expects a full moon to sit roughly opposite the winter midnight sun, so it
        // should be near +68° and clear the 60° bound.
        SelfTest.Assert.True(state.MoonAltitudeDeg > 60f,
            $"winter full moon at midnight should be high (>60°), got {state.MoonAltitudeDeg:0.0}°");
    }

    private static void SummerFullMoonLowAtMidnight()
    {
        var ctrl = SelfTest.AutoFree(new CelestialController
        {
            Latitude = 45f,
            Longitude = 0f,
            UseWorldPosition = false,
            EditorMoonPhase = 0.5f, // Full Moon
        });

        // Day 172 is summer solstice
        var state = ctrl.ComputeState(0f, 172, 365, Vector3.Zero);
        // The summer pairing is the mirror case: an opposite moon near +21.6° should stay under
        // the 30° bound.
        SelfTest.Assert.True(state.MoonAltitudeDeg < 30f,
            $"summer full moon at midnight should be low (<30°), got {state.MoonAltitudeDeg:0.0}°");
    }

    private static void WorldPositionLatitudeShift()
    {
        var ctrl = SelfTest.AutoFree(new CelestialController
        {
            Latitude = 50f,
            Longitude = 0f,
            UseWorldPosition = true,
            WorldLatitudeSpan = 30f,
        });

        // At Vector3.Zero the effective latitude must equal the Latitude property, so position
        // only adds an offset.
        var center = ctrl.ComputeState(12f, 80, 365, Vector3.Zero);
        SelfTest.Assert.Near(50f, center.EffectiveLatitude, 0.1f, "center latitude");

        // North (+Z) by half span (+15 deg)
        var north = ctrl.ComputeState(12f, 80, 365, new Vector3(0f, 0f, 20000f));
        // The test expects 20000 units along +Z to map to half of WorldLatitudeSpan: 30 / 2 = 15°,
        // giving 50 + 15 = 65°.
        SelfTest.Assert.Near(65f, north.EffectiveLatitude, 0.5f, "north latitude (+15°)");

        // South (-Z) by half span (-15 deg)
        var south = ctrl.ComputeState(12f, 80, 365, new Vector3(0f, 0f, -20000f));
        SelfTest.Assert.Near(35f, south.EffectiveLatitude, 0.5f, "south latitude (-15°)");

        // Higher latitude (north) lowers noon sun altitude
        SelfTest.Assert.True(south.SunAltitudeDeg > center.SunAltitudeDeg, "south sun is higher than center");
        // These comparisons rely on noon sun altitude falling as latitude rises: 35° < 50° < 65°
        // should give falling altitudes.
        SelfTest.Assert.True(center.SunAltitudeDeg > north.SunAltitudeDeg, "center sun is higher than north");
    }

    private static void WorldPositionLongitudeShift()
    {
        var ctrl = SelfTest.AutoFree(new CelestialController
        {
            Latitude = 50f,
            Longitude = 0f,
            UseWorldPosition = true,
            WorldLongitudeSpan = 30f,
        });

        // East (+X) by half span (+15 deg)
        var east = ctrl.ComputeState(12f, 80, 365, new Vector3(20000f, 0f, 0f));
        // The test expects +X to map to longitude the same way +Z maps to latitude: 20000 units
        // give 30 / 2 = 15°.
        SelfTest.Assert.Near(15f, east.EffectiveLongitude, 0.5f, "east longitude (+15°)");
        // At 4 minutes of solar time per degree, 15° × 4 = 60 minutes, so a 12:00 base becomes
        // 13:00 east and 11:00 west.
        SelfTest.Assert.Near(13f, east.LocalSolarTime, 0.05f, "east local solar time is +1h (13:00 at 12:00 base)");

        // West (-X) by half span (-15 deg)
        var west = ctrl.ComputeState(12f, 80, 365, new Vector3(-20000f, 0f, 0f));
        SelfTest.Assert.Near(-15f, west.EffectiveLongitude, 0.5f, "west longitude (-15°)");
        SelfTest.Assert.Near(11f, west.LocalSolarTime, 0.05f, "west local solar time is -1h (11:00 at 12:00 base)");
    }

    /// <summary>
    /// A single controller is reused here, so every ComputeState call reads whatever
    /// EditorMoonPhase was last set above it. Moving a call past the next phase assignment changes
    /// which phase it checks.
    /// </summary>
    private static void MoonPhasesFollowCycle()
    {
        var ctrl = SelfTest.AutoFree(new CelestialController
        {
            Latitude = 45f,
            Longitude = 0f,
            UseWorldPosition = false,
        });

        // Phase 0.0 (New Moon)
        ctrl.EditorMoonPhase = 0f;
        var newNoon = ctrl.ComputeState(12f, 80, 365, Vector3.Zero);
        var newMidnight = ctrl.ComputeState(0f, 80, 365, Vector3.Zero);
        SelfTest.Assert.True(newNoon.MoonAltitudeDeg > 35f, "new moon is high at noon");
        // Phase 0 should track the sun, so on the equinox the moon is high at noon and below −35°
        // at midnight.
        SelfTest.Assert.True(newMidnight.MoonAltitudeDeg < -35f, "new moon is low below horizon at midnight");

        // Phase 0.5 (Full Moon)
        ctrl.EditorMoonPhase = 0.5f;
        var fullMidnight = ctrl.ComputeState(0f, 80, 365, Vector3.Zero);
        var fullNoon = ctrl.ComputeState(12f, 80, 365, Vector3.Zero);
        SelfTest.Assert.True(fullMidnight.MoonAltitudeDeg > 35f, "full moon is high at midnight");
        SelfTest.Assert.True(fullNoon.MoonAltitudeDeg < -35f, "full moon is low below horizon at noon");

        // Phase 0.25 (First Quarter)
        ctrl.EditorMoonPhase = 0.25f;
        // The tests expect a quarter phase to put the moon a quarter turn from the sun, high at
        // 18:00 for 0.25 and at 06:00 for 0.75.
        var firstQuarterDusk = ctrl.ComputeState(18f, 80, 365, Vector3.Zero);
        SelfTest.Assert.True(firstQuarterDusk.MoonAltitudeDeg > 35f, "first quarter moon is high at dusk (~18:00)");

        // Phase 0.75 (Last Quarter)
        ctrl.EditorMoonPhase = 0.75f;
        var lastQuarterDawn = ctrl.ComputeState(6f, 80, 365, Vector3.Zero);
        var lastQuarterDusk = ctrl.ComputeState(18f, 80, 365, Vector3.Zero);
        SelfTest.Assert.True(lastQuarterDawn.MoonAltitudeDeg > 15f, "last quarter moon is above horizon at dawn (~06:00)");
        SelfTest.Assert.True(lastQuarterDusk.MoonAltitudeDeg < -15f, "last quarter moon is below horizon at dusk (~18:00)");

        // Check that last quarter dawn in another season is also high
        var lastQuarterAutumnDawn = ctrl.ComputeState(6f, 266, 365, Vector3.Zero);
        // Day 266 is the autumn equinox, where the test expects the last-quarter moon at dawn to
        // clear 60°, above the 15° bound used for day 80.
        SelfTest.Assert.True(lastQuarterAutumnDawn.MoonAltitudeDeg > 60f, "last quarter moon at autumn dawn is high (>60°)");
    }
}
