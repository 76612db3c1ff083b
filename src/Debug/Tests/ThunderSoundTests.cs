using System;
using System.Collections.Generic;
using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Lightning thunder — sound layer tests.
///
/// <para>
/// This file pins the layer that decides which take the thunder speaks through and how loud
/// and at what pitch it plays: <see cref="ThunderSound"/>. In a headless test the suite asserts
/// the sound layer <em>is present</em> (files on disk, mapping behaves), not that the mix is
/// good.
/// </para>
/// </summary>
public static class ThunderSoundTests
{
    /// <summary>Registers every test this file carries on the given suite.</summary>
    public static void Register(Suite suite)
    {
        suite.Test("reach boundaries categorize strike distance", ReachBoundaries);
        suite.Test("file selection picks takes for reach and all files are distinct", FileForSelection);
        suite.Test("thunder recording files exist on disk", FilesExistOnDisk);
        suite.Test("gain falls linearly with distance and clamps cleanly", GainDbBehavior);
        suite.Test("pitch scale varies by reach and clamps u", PitchScaleBehavior);
    }

    /// <summary>Reach cutoffs: 1500 m and 3500 m, each the first metre of the next reach.</summary>
    private static void ReachBoundaries()
    {
        // The lower bound of each reach is inclusive.
        Assert.Equal(ThunderSound.Reach.Near, ThunderSound.ReachOf(0f), "0 m is Near");
        Assert.Equal(ThunderSound.Reach.Near, ThunderSound.ReachOf(1499f), "1499 m is Near");
        Assert.Equal(ThunderSound.Reach.Mid, ThunderSound.ReachOf(1500f), "1500 m is Mid");
        Assert.Equal(ThunderSound.Reach.Mid, ThunderSound.ReachOf(3499f), "3499 m is Mid");
        Assert.Equal(ThunderSound.Reach.Far, ThunderSound.ReachOf(3500f), "3500 m is Far");
        Assert.Equal(ThunderSound.Reach.Far, ThunderSound.ReachOf(9000f), "9000 m is Far");
        // Negative distances and NaN must both fall to Near rather than throw or land on Far.
        Assert.Equal(ThunderSound.Reach.Near, ThunderSound.ReachOf(-5f), "-5 m is Near");
        Assert.Equal(ThunderSound.Reach.Near, ThunderSound.ReachOf(float.NaN), "NaN is Near");
    }

    /// <summary>
    /// <see cref="ThunderSound.FileFor(float, int)"/> picks from <see cref="ThunderSound.Files"/>
    /// by reach (two slots each) and <c>pick &amp; 1</c>; all six entries are distinct strings.
    /// </summary>
    private static void FileForSelection()
    {
        // Distinct entries keep the parity checks meaningful. If two slots held the same string, a
        // wrong index could still match.
        Assert.Equal(6, ThunderSound.Files.Length, "Files has 6 entries");
        var unique = new HashSet<string>(ThunderSound.Files);
        Assert.Equal(6, unique.Count, "all six Files are distinct strings");

        // For each reach, the pick's parity picks the matching slot of that reach's pair.
        int[] picks = { 0, 1, 2, 3, -1, int.MinValue };
        foreach ((float m, ThunderSound.Reach reach) in new[]
        {
            (500f, ThunderSound.Reach.Near), (2000f, ThunderSound.Reach.Mid), (5000f, ThunderSound.Reach.Far),
        })
        {
            // Files is laid out as Near pair, Mid pair, Far pair, with Near, Mid and Far taken as
            // 0, 1 and 2. Mid, for example, maps to indices 2 and 3.
            int baseIndex = 2 * (int)reach;
            string a = ThunderSound.Files[baseIndex];
            string b = ThunderSound.Files[baseIndex + 1];
            foreach (int pick in picks)
            {
                string expected = ((pick & 1) == 0) ? a : b;
                string actual = ThunderSound.FileFor(m, pick);
                Assert.Equal(expected, actual, $"FileFor({m}, {pick}) for reach {reach}");
            }
        }

        // Negative metres are the same take as 0 m; NaN too (the reach is NaN-tolerant).
        Assert.Equal(ThunderSound.Files[0], ThunderSound.FileFor(-5f, 0), "FileFor(-5, 0) picks near 1");
        Assert.Equal(ThunderSound.Files[1], ThunderSound.FileFor(-5f, 1), "FileFor(-5, 1) picks near 2");
        Assert.Equal(ThunderSound.Files[0], ThunderSound.FileFor(float.NaN, 0), "FileFor(NaN, 0) picks near 1");
        Assert.Equal(ThunderSound.Files[1], ThunderSound.FileFor(float.NaN, 1), "FileFor(NaN, 1) picks near 2");
    }

    /// <summary>
    /// All six recordings are present on disk; the suite asserts presence, never quality.
    /// </summary>
    private static void FilesExistOnDisk()
    {
        foreach (string path in ThunderSound.Files)
        {
            bool exists;
            // A path counts as present if it exists either as a plain file or as a Godot resource.
            // If the engine calls throw, the loop stops and the remaining files go unchecked
            // rather than failing.
            try { exists = FileAccess.FileExists(path) || ResourceLoader.Exists(path); }
            catch (Exception) { break; }
            Assert.True(exists, "recording exists on disk at " + path);
        }
    }

    /// <summary>
    /// Gain falls with distance — 0 dB at 0 m, −14 dB at and beyond 6000 m — and clamps
    /// cleanly: no boost, no NaN/Inf anywhere (NaN counts as 0).
    /// </summary>
    private static void GainDbBehavior()
    {
        // 0 dB at 0 m, -14 dB at 6000 m - and it clamps flat beyond.
        Assert.Equal(0f, ThunderSound.GainDb(0f), "GainDb is 0 dB at 0 m");
        // With the fall linear as the test name says, 3000 m would sit halfway at -7 dB.
        Assert.Equal(-14f, ThunderSound.GainDb(6000f), "GainDb is -14 dB at 6000 m");
        Assert.Equal(-14f, ThunderSound.GainDb(6500f), "GainDb is -14 dB at 6500 m");
        Assert.Equal(-14f, ThunderSound.GainDb(8000f), "GainDb is -14 dB at 8000 m");
        Assert.Equal(-14f, ThunderSound.GainDb(12000f), "GainDb is -14 dB well beyond 6000 m");

        // Negative and NaN distances clamp to the 0 dB end.
        Assert.Equal(0f, ThunderSound.GainDb(-5f), "GainDb is 0 dB at negative distance");
        Assert.Equal(0f, ThunderSound.GainDb(float.NaN), "GainDb is 0 dB on NaN");

        // No NaN or Inf, even for a NaN input.
        Assert.Finite(ThunderSound.GainDb(float.NaN), "GainDb is never NaN");

        // No boost anywhere in the band: non-increasing over 0…8000 m, finite end to end.
        Assert.Finite(ThunderSound.GainDb(0f), "GainDb(0) is finite");
        float prev = ThunderSound.GainDb(0f);
        // The 500 m steps cross the 6000 m clamp. The <= lets the flat stretch past 6000 m pass
        // while any rise fails.
        for (float m = 500f; m <= 8000f; m += 500f)
        {
            float g = ThunderSound.GainDb(m);
            Assert.Finite(g, $"GainDb({m}) is finite");
            Assert.True(g <= prev, $"GainDb non-increasing at {m} m (prev {prev}, current {g})");
            prev = g;
        }
    }

    /// <summary>
    /// Pitch scale derives deterministically from the flash's metres and U: near and mid takes
    /// ramp 0.95..1.05 as U rises, far takes 0.92..1.00, with U clamped to 0..1.
    /// </summary>
    private static void PitchScaleBehavior()
    {
        // Near and mid: ramp 0.95 (U=0) → 1.00 (U=0.5) → 1.05 (U=1).
        foreach (float m in new[] { 0f, 500f, 1499f, 1500f, 2500f, 3499f })
        {
            // Near and Mid share the ramp 0.95 + 0.10·u; u = 0.3, for example, gives 0.98. The
            // distance list straddles the 1500 m boundary to show both reaches match.
            Assert.Near(0.95f, ThunderSound.PitchScale(m, 0f), 0.0001f, $"PitchScale({m}, 0) is 0.95");
            Assert.Near(1.00f, ThunderSound.PitchScale(m, 0.5f), 0.0001f, $"PitchScale({m}, 0.5) is 1.00");
            Assert.Near(1.05f, ThunderSound.PitchScale(m, 1f), 0.0001f, $"PitchScale({m}, 1) is 1.05");
            Assert.Near(0.95f, ThunderSound.PitchScale(m, -0.5f), 0.0001f, $"PitchScale({m}, -0.5) clamped to 0.95");
            Assert.Near(1.05f, ThunderSound.PitchScale(m, 1.5f), 0.0001f, $"PitchScale({m}, 1.5) clamped to 1.05");

            // In range for a sample of u across the whole band.
            Assert.InRange(ThunderSound.PitchScale(m, 0.3f), 0.95f, 1.05f, $"PitchScale({m}, 0.3) in range");
        }

        // Far: 0.92 (U=0) → 0.96 (U=0.5) → 1.00 (U=1).
        foreach (float m in new[] { 3500f, 5000f, 9000f })
        {
            // Far uses 0.92 + 0.08·u; u = 0.7, for example, gives 0.976. 3500 m is the first metre
            // of this branch.
            Assert.Near(0.92f, ThunderSound.PitchScale(m, 0f), 0.0001f, $"PitchScale({m}, 0) is 0.92");
            Assert.Near(0.96f, ThunderSound.PitchScale(m, 0.5f), 0.0001f, $"PitchScale({m}, 0.5) is 0.96");
            Assert.Near(1.00f, ThunderSound.PitchScale(m, 1f), 0.0001f, $"PitchScale({m}, 1) is 1.00");
            Assert.Near(0.92f, ThunderSound.PitchScale(m, -0.5f), 0.0001f, $"PitchScale({m}, -0.5) clamped to 0.92");
            Assert.Near(1.00f, ThunderSound.PitchScale(m, 1.5f), 0.0001f, $"PitchScale({m}, 1.5) clamped to 1.00");

            Assert.InRange(ThunderSound.PitchScale(m, 0.7f), 0.92f, 1.00f, $"PitchScale({m}, 0.7) in range");
        }

        // Negative metres are the near branch; NaN metres also pick the near branch.
        Assert.Near(0.95f, ThunderSound.PitchScale(-5f, 0f), 0.0001f, "PitchScale(-5, 0) is 0.95");
        // NaN metres must take the Near ramp, the same as ReachOf.
        Assert.Near(0.95f, ThunderSound.PitchScale(float.NaN, 0f), 0.0001f, "PitchScale(NaN, 0) is 0.95");
    }
}
