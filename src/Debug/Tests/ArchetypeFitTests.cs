/*
 * Checks that ForMainland refits a preset's land archetype to a mainland's two radii. The fit must
 * force the Continent shape, take radiusX as the continent radius and radiusZ/radiusX as the
 * aspect, and scale horizontal lengths by the new-to-old radius ratio while dividing frequencies
 * by it. Vertical heights and the elevation spline must stay as they are, and non-positive radii
 * must be rejected. Each test resolves its own preset through WorldPreset.TryResolve and reads the
 * Land archetype, so no test depends on another's state.
 */
using System;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// The first continent Season's extents are the mainland's radii (World/Gen/LandArchetype.cs).
/// Pure spline arithmetic; no Context, no tile.
/// </summary>
public static class ArchetypeFitTests
{
    /// <summary>
    /// The tests share nothing and each resolves its preset afresh, so the order of registration
    /// does not matter.
    /// </summary>
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("fitting scandinavia to radii sets continent shape and aspect", ScandinaviaFittedShapeAndAspect);
        suite.Test("lengths scale and frequencies invert with radius", LengthsScaleAndFrequenciesInvert);
        suite.Test("heights and amplitudes are untouched", HeightsAndAmplitudesUntouched);
        suite.Test("island shape archetype fits to continent", IslandShapeArchetypeFitsToContinent);
        suite.Test("non-positive radii throw argument out of range", NonPositiveRadiiThrow);
    }

    static void ScandinaviaFittedShapeAndAspect()
    {
        SelfTest.Assert.True(WorldPreset.TryResolve("scandinavia", out var src), "scandinavia preset resolves");

        // With radiusX 5800 and radiusZ 4800, the fit should report ContinentRadius 5800 and an
        // aspect of 4800/5800, about 0.8276.
        var fit = src.Land.ForMainland(5800f, 4800f, 1f);
        SelfTest.Assert.Equal(WorldPreset.LandShape.Continent, fit.Shape, "fitted shape is continent");
        SelfTest.Assert.Equal(5800f, fit.ContinentRadius, "continent radius matches radiusX");
        // The tolerance here is an absolute 1e-5 on a ratio near 0.83.
        SelfTest.Assert.Near(4800f / 5800f, fit.ContinentAspect, 1E-05f, "aspect matches 4800/5800 within 1e-5");
    }

    static void LengthsScaleAndFrequenciesInvert()
    {
        SelfTest.Assert.True(WorldPreset.TryResolve("scandinavia", out var src), "scandinavia preset resolves");
        var fit = src.Land.ForMainland(5800f, 4800f, 1f);

        // This is the expected scale factor. If the source radius were 2900, s would be 2:
        // SpineWidth would double and FjordFrequency would halve.
        float s = 5800f / src.Land.ContinentRadius;

        // Each tolerance is the expected value times 1e-6, a relative error of one part in a
        // million, so the check holds whatever the magnitude of the preset's numbers.
        SelfTest.Assert.Near(src.Land.SpineWidth * s, fit.SpineWidth, src.Land.SpineWidth * s * 1E-06f, "SpineWidth scales with s");
        SelfTest.Assert.Near(src.Land.ContinentWarpAmplitude * s, fit.ContinentWarpAmplitude, src.Land.ContinentWarpAmplitude * s * 1E-06f, "ContinentWarpAmplitude scales with s");
        // Dividing a frequency by s multiplies its wavelength by s, so fjords and bays keep their
        // size relative to the resized landmass.
        SelfTest.Assert.Near(src.Land.FjordFrequency / s, fit.FjordFrequency, src.Land.FjordFrequency / s * 1E-06f, "FjordFrequency inverts with s");
        SelfTest.Assert.Near(src.Land.BayFrequency / s, fit.BayFrequency, src.Land.BayFrequency / s * 1E-06f, "BayFrequency inverts with s");
    }

    static void HeightsAndAmplitudesUntouched()
    {
        SelfTest.Assert.True(WorldPreset.TryResolve("scandinavia", out var src), "scandinavia preset resolves");
        var fit = src.Land.ForMainland(5800f, 4800f, 1f);

        // These are compared with Equal rather than Near, so the fit must carry vertical
        // quantities over unchanged, with no arithmetic round trip.
        SelfTest.Assert.Equal(src.Land.MountainHeight, fit.MountainHeight, "MountainHeight untouched");
        SelfTest.Assert.Equal(src.Land.HillAmplitude, fit.HillAmplitude, "HillAmplitude untouched");
        SelfTest.Assert.Equal(src.Land.ShoreRelief, fit.ShoreRelief, "ShoreRelief untouched");
        SelfTest.Assert.Equal(src.Land.FjordReach, fit.FjordReach, "FjordReach untouched");
        SelfTest.Assert.Equal(src.Land.SeabedRelief, fit.SeabedRelief, "SeabedRelief untouched");
        SelfTest.Assert.Equal(src.Land.ContinentShelf, fit.ContinentShelf, "ContinentShelf untouched");
        // ReferenceEquals requires the very same spline object. A copy with equal contents would
        // fail this check.
        SelfTest.Assert.True(ReferenceEquals(fit.Elevation, src.Land.Elevation), "shares elevation spline instance");
    }

    static void IslandShapeArchetypeFitsToContinent()
    {
        SelfTest.Assert.True(WorldPreset.TryResolve("archipelago", out var src), "archipelago preset resolves");
        // The source is confirmed to be Islands first, so the next assertions prove that
        // ForMainland overrides the shape rather than inheriting it.
        SelfTest.Assert.Equal(WorldPreset.LandShape.Islands, src.Land.Shape, "archipelago source is islands shape");

        var fit = src.Land.ForMainland(5000f, 5000f, 1f);
        SelfTest.Assert.Equal(WorldPreset.LandShape.Continent, fit.Shape, "fitted shape is continent");
        // 5000/5000 is exactly 1 in floating point, which is why exact Equal is safe here.
        SelfTest.Assert.Equal(1f, fit.ContinentAspect, "equal radii give continent aspect 1.0");
    }

    static void NonPositiveRadiiThrow()
    {
        SelfTest.Assert.True(WorldPreset.TryResolve("scandinavia", out var src), "scandinavia preset resolves");

        // The flag is reset before every case so that one throwing case cannot hide a later case
        // that fails to throw.
        bool thrown = false;
        // Only ArgumentOutOfRangeException is caught. Any other exception type escapes and fails
        // the test by propagating.
        try { src.Land.ForMainland(0f, 5000f, 1f); }
        catch (ArgumentOutOfRangeException) { thrown = true; }
        SelfTest.Assert.True(thrown, "radiusX == 0 throws ArgumentOutOfRangeException");

        thrown = false;
        try { src.Land.ForMainland(-100f, 5000f, 1f); }
        catch (ArgumentOutOfRangeException) { thrown = true; }
        SelfTest.Assert.True(thrown, "radiusX < 0 throws ArgumentOutOfRangeException");

        thrown = false;
        // The same zero and negative cases are repeated for radiusZ, with radiusX held at a valid
        // 5000, so each axis is checked on its own.
        try { src.Land.ForMainland(5000f, 0f, 1f); }
        catch (ArgumentOutOfRangeException) { thrown = true; }
        SelfTest.Assert.True(thrown, "radiusZ == 0 throws ArgumentOutOfRangeException");

        thrown = false;
        try { src.Land.ForMainland(5000f, -100f, 1f); }
        catch (ArgumentOutOfRangeException) { thrown = true; }
        SelfTest.Assert.True(thrown, "radiusZ < 0 throws ArgumentOutOfRangeException");
    }
}
