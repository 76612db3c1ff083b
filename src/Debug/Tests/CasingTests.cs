using Godot;
using Zalteno.Core.Actor.Equipment;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Pure-math tests for the casing-ejection cartridge data and velocity: caliber -> case size
/// lookup and the per-event ejection velocity (deterministic with a fixed seed).
/// </summary>
public static class CasingTests
{
    /// <param name="suite">SelfTest suite being populated.</param>
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("case size returns real cartridge dimensions and defaults to 9mm", CaseSizes);
        suite.Test("eject velocity bounds, carrier shift, and orientation rotation", EjectionVelocity);
    }

    /// <summary>Case size lookup: per-cartridge dims, unknown id falls back to pistol_ammo.</summary>
    private static void CaseSizes()
    {
        Vector2 pistol = CasingFx.CaseSize("pistol_ammo");
        Vector2 rifle = CasingFx.CaseSize("rifle_ammo");
        Vector2 hunting = CasingFx.CaseSize("hunting_ammo");
        Vector2 sniper = CasingFx.CaseSize("sniper_ammo");
        Vector2 shotgun = CasingFx.CaseSize("shotgun_ammo");
        Vector2 unknown = CasingFx.CaseSize("round_unknown");

        // X is case length and Y is diameter, both in metres, so 0.019 is the 19 mm in the
        // message. A miss by a factor of 1000 means a unit mix-up.
        SelfTest.Assert.Equal(new Vector2(0.019f, 0.0099f), pistol, "pistol_ammo size (19 x 9.9 mm)");
        SelfTest.Assert.Equal(new Vector2(0.045f, 0.0096f), rifle, "rifle_ammo size (45 x 9.6 mm)");
        SelfTest.Assert.Equal(new Vector2(0.051f, 0.012f), hunting, "hunting_ammo size (51 x 12 mm)");
        SelfTest.Assert.Equal(new Vector2(0.070f, 0.015f), sniper, "sniper_ammo size (70 x 15 mm)");
        SelfTest.Assert.Equal(new Vector2(0.070f, 0.020f), shotgun, "shotgun_ammo size (70 x 20 mm)");
        // Compared against the pistol result rather than a literal, so retuning the pistol
        // dimensions keeps the fallback check passing.
        SelfTest.Assert.Equal(pistol, unknown, "unknown id falls back to pistol_ammo");

        // Sniper is left out because it shares the 0.070 m length with shotgun, and a strict >
        // would fail.
        SelfTest.Assert.True(shotgun.X > pistol.X && shotgun.X > rifle.X && shotgun.X > hunting.X,
            "12ga length is largest");
        SelfTest.Assert.True(shotgun.Y > pistol.Y && shotgun.Y > rifle.Y && shotgun.Y > hunting.Y,
            "12ga diameter is largest");
    }

    /// <summary>
    /// EjectVelocity: every sample stays in its range under an identity basis, the carrier term
    /// shifts the mean linearly, and the basis transformation is exact (proven directly against
    /// an identical-seed identity reference).
    /// </summary>
    private static void EjectionVelocity()
    {
        // A fixed seed makes all 200 draws repeat on every run, so a range failure reproduces.
        RandomNumberGenerator rng = new RandomNumberGenerator { Seed = 20261109 };
        for (int i = 0; i < 200; i++)
        {
            Vector3 v = CasingFx.EjectVelocity(Basis.Identity, Vector3.Zero, rng);
            // These ranges hold only with an identity basis and zero carrier. Either term moves
            // the sample out of the local throw box.
            SelfTest.Assert.InRange(v.X, 2.5f, 4.0f, "eject velocity x (right) in [2.5, 4.0]");
            SelfTest.Assert.InRange(v.Y, 1.0f, 2.0f, "eject velocity y (up) in [1.0, 2.0]");
            SelfTest.Assert.InRange(v.Z, 0.0f, 0.8f, "eject velocity z (back) in [0.0, 0.8]");
        }

        // Carrier term shifts the throw linearly — the mean x of a seeded sequence under an
        // identity basis at carrier X=10 must exceed the zero-carrier mean by the carrier
        // magnitude over N=500 samples. Each sequence has its own generator with the same seed,
        // so both draw identical random values.
        float zeroSum = 0.0f;
        float tenSum = 0.0f;
        RandomNumberGenerator rngZero = new RandomNumberGenerator { Seed = 777 };
        // One generator per sequence with equal seeds gives both calls the same random draws. A
        // shared generator would feed them different values, and the mean gap would pick up
        // sampling noise.
        RandomNumberGenerator rngTen = new RandomNumberGenerator { Seed = 777 };
        for (int i = 0; i < 500; i++)
        {
            zeroSum += CasingFx.EjectVelocity(Basis.Identity, Vector3.Zero, rngZero).X;
            tenSum += CasingFx.EjectVelocity(Basis.Identity, new Vector3(10.0f, 0.0f, 0.0f), rngTen).X;
        }
        float zeroMean = zeroSum / 500.0f;
        float tenMean = tenSum / 500.0f;
        // The 0.001 tolerance is reachable only because the draws match, which leaves the carrier
        // as the sole difference.
        SelfTest.Assert.Near(10.0f, tenMean - zeroMean, 0.001f, "mean x shifts by 10 m/s carrier velocity");

        // Orientation transformation, proven directly against the identity reference with the
        // same seed: applying the test's own basis to the identity result must equal
        // EjectVelocity with that basis at the same seed, component-by-component. A 90° yaw is
        // non-trivial (it moves the lateral x throw onto another axis).
        Basis basis = new Basis(Vector3.Up, Mathf.Pi / 2.0f);
        RandomNumberGenerator rngRotated = new RandomNumberGenerator { Seed = 888 };
        RandomNumberGenerator rngRef = new RandomNumberGenerator { Seed = 888 };
        for (int i = 0; i < 50; i++)
        {
            Vector3 rotated = CasingFx.EjectVelocity(basis, Vector3.Zero, rngRotated);
            Vector3 refLocal = CasingFx.EjectVelocity(Basis.Identity, Vector3.Zero, rngRef);
            // Yaw of +90° about Up maps local (x, y, z) to (z, y, -x). For example, (3, 1.5, 0.4)
            // becomes (0.4, 1.5, -3).
            Vector3 expected = basis * refLocal;
            const float epsilon = 0.001f;
            SelfTest.Assert.Near(expected.X, rotated.X, epsilon, "rotated throw x matches basis transform");
            SelfTest.Assert.Near(expected.Y, rotated.Y, epsilon, "rotated throw y matches basis transform");
            SelfTest.Assert.Near(expected.Z, rotated.Z, epsilon, "rotated throw z matches basis transform");
        }
    }
}
