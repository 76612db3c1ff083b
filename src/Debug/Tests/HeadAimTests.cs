/*
 * Exercises the pure helpers HeadAimPose.LimitTurn, LimitTurnInFrame and AimBasis, and
 * BoneMath.SlerpDirection, on plain vectors. Directions are taken with the head's forward as +Z
 * (Vector3.Back), so Vector3.Forward points straight behind. Most cases sit where the turn axis
 * degenerates: targets exactly or nearly behind, and slerp ends that are equal, opposite or zero.
 * They require finite, unit results that land on the limit. SlerpMatchesGodot also pins the safe
 * slerp to Godot's own on an ordinary arc.
 */
using Godot;
using static Zalteno.Core.Debug.SelfTest;
using Zalteno.Core.Actor.Poses;

namespace Zalteno.Core.Debug.Tests;

/// NPC heads turn toward the player, but a neck has to stay believable: a target straight behind
/// must not wind the head all the way round, and turning the head to face has to keep it upright.
/// The helpers are pure, so they are tested without booting a character.
public static class HeadAimTests
{
    public static void Register(Suite suite)
    {
        suite.Test("a target straight or nearly behind turns the head to its limit, without throwing", BehindIsLimited);
        suite.Test("a target behind and above or below turns sideways without pitching backwards", BehindWithPitchDoesNotFlipBack);
        suite.Test("the head turn limit is measured from the chest rather than the skeleton root", TurnedChestLimitsHeadFromChest);
        suite.Test("the aim basis keeps the head upright with zero roll", AimBasisStaysUpright);
        suite.Test("the safe direction slerp matches Godot's where Godot's works", SlerpMatchesGodot);
        suite.Test("the safe direction slerp survives degenerate input", SlerpSurvivesDegenerate);
    }

    private static void BehindIsLimited()
    {
        var limit = Mathf.DegToRad(70f);
        // Straight behind, plus three targets off it by tiny amounts on x, y or both, each close
        // enough to -Z that any axis built from it and +Z is nearly zero.
        Vector3[] targets =
        [
            Vector3.Forward,
            new Vector3(0.0000001f, 0f, -1f),
            new Vector3(0f, 0.000003f, -1f),
            new Vector3(-0.0002f, 0.0001f, -1f),
        ];

        foreach (var target in targets)
        {
            var limited = HeadAimPose.LimitTurn(target, limit);
            Assert.True(limited.IsFinite(), $"turn toward {target} is not finite: {limited}");
            Assert.Near(1f, limited.Length(), 0.0001f, $"turn toward {target} is not a unit direction");
            // Whichever way it swung, the result must lie 70° from +Z, within 0.1°.
            Assert.Near(70f, Mathf.RadToDeg(limited.AngleTo(Vector3.Back)), 0.1f, $"turn toward {target} stops off the neck's limit");
        }

        // A target inside the limit must be left alone.
        var inside = new Vector3(0.3f, 0.1f, 1f).Normalized();
        // The inside target is about 17.5° off +Z, well within 70°, so it must come back unchanged
        // to within 1e-5.
        Assert.Near(0f, HeadAimPose.LimitTurn(inside, limit).DistanceTo(inside), 0.00001f, "a target within reach is changed");
    }

    private static void BehindWithPitchDoesNotFlipBack()
    {
        var limit = Mathf.DegToRad(70f);
        var pitch = Mathf.DegToRad(35f);
        // Mostly behind (-0.9 on z), rising by 0.4 and barely to the right, so both yaw and pitch
        // need clamping.
        var target = new Vector3(0.01f, 0.4f, -0.9f).Normalized();

        var limited = HeadAimPose.LimitTurn(target, limit, pitch);
        // Pitch is read as the asin of Y and yaw as the atan2 of X over Z, so a clamped result
        // needs Z above zero, |pitch| at most 35° and |yaw| at 70°.
        Assert.True(limited.Z > 0f, "head should never face backwards");
        Assert.True(Mathf.Abs(Mathf.Asin(limited.Y)) <= pitch + 0.0001f, "pitch exceeded MaxPitch");
        Assert.Near(70f, Mathf.RadToDeg(Mathf.Abs(Mathf.Atan2(limited.X, limited.Z))), 0.1f, "yaw should clamp to MaxTurn");

        // Straight up has no yaw, so only the pitch limit applies, and the result must rise 35°.
        var up = HeadAimPose.LimitTurn(Vector3.Up, limit, pitch);
        Assert.Near(35f, Mathf.RadToDeg(Mathf.Asin(up.Y)), 0.1f, "pitch up should clamp to MaxPitch");
    }

    private static void TurnedChestLimitsHeadFromChest()
    {
        var limit = Mathf.DegToRad(50f);
        var pitch = Mathf.DegToRad(35f);
        // The chest is turned 110° from the skeleton.
        var chest = new Basis(Vector3.Up, Mathf.DegToRad(110f));

        // Vector3.Back lies 0° from the skeleton's +Z but 110° from the chest's, so it is clamped
        // only if the 50° limit is measured from the chest, which pulls it in to 50° off chest.Z.
        var limited = HeadAimPose.LimitTurnInFrame(Vector3.Back, chest, limit, pitch);
        var offChest = Mathf.RadToDeg(limited.AngleTo(chest.Z));
        Assert.Near(50f, offChest, 0.2f, "head should clamp to MaxTurn from the turned chest, not skeleton +Z");
    }

    private static void AimBasisStaysUpright()
    {
        var direction = new Vector3(0.8f, -0.3f, 0.5f).Normalized();
        // +Z must equal the direction and X must have no vertical part; Y must point up, and a
        // determinant of 1 rules out a mirrored basis.
        var basis = HeadAimPose.AimBasis(direction);

        Assert.Near(0f, basis.Z.DistanceTo(direction), 0.00001f, "AimBasis +Z does not match forward");
        Assert.Near(0f, basis.X.Y, 0.00001f, "AimBasis right vector has roll");
        Assert.True(basis.Y.Y > 0f, "AimBasis up vector is inverted");
        Assert.Near(1f, basis.Determinant(), 0.0001f, "AimBasis is not orthonormal");
    }

    private static void SlerpMatchesGodot()
    {
        var start = new Vector3(0.2f, 0.1f, 1f).Normalized();
        var end = new Vector3(-0.8f, 0.3f, 0.2f).Normalized();

        // Weights 0 and 1 test the two ends, and 0.25 and 0.5 test points along the arc.
        foreach (var weight in new[] { 0f, 0.25f, 0.5f, 1f })
        {
            var safe = BoneMath.SlerpDirection(start, end, weight);
            var godot = start.Slerp(end, weight);
            Assert.Near(0f, safe.DistanceTo(godot), 0.0001f, $"differs from Godot's at weight {weight}");
        }
    }

    private static void SlerpSurvivesDegenerate()
    {
        // Nearly equal and exactly opposite directions are the degenerate cases of the rotation axis.
        var nearBehind = BoneMath.SlerpDirection(Vector3.Back, new Vector3(0.0000001f, 0f, 1f), 0.5f);
        Assert.Near(1f, nearBehind.Length(), 0.0001f, "near-equal directions do not give a unit vector");

        // Opposite ends have no unique arc between them, so any halfway result passes as long as
        // it is unit length and 90° from the start.
        var behind = BoneMath.SlerpDirection(Vector3.Back, Vector3.Forward, 0.5f);
        Assert.Near(1f, behind.Length(), 0.0001f, "opposite directions do not give a unit vector");
        Assert.Near(90f, Mathf.RadToDeg(behind.AngleTo(Vector3.Back)), 0.1f, "halfway round from opposite is not a right angle");

        // A direction that came out of a normalise can be exactly zero.
        Assert.True(BoneMath.SlerpDirection(Vector3.Zero, Vector3.Back, 0.5f).IsFinite(), "a zero start is not finite");
        // A zero at either end must still give finite components; the length is not checked here.
        Assert.True(BoneMath.SlerpDirection(Vector3.Back, Vector3.Zero, 0.5f).IsFinite(), "a zero end is not finite");
    }
}
