using Godot;
using Xunit;
using Zalteno.Core.Actor;
using Zalteno.Core.Actor.Player;

namespace Zalteno.Tests;

/// <summary>The controller's engine-free rules: swimming, tripping and treating another player.</summary>
public class PlayerControllerTests
{
    [Fact]
    public void SwimmersDiveByTheLookAndPitchWithTheStroke()
    {
        // On the surface only a clear look down dives; under water a small pitch steers.
        Assert.Equal(0f, PlayerController.SwimDive(1f, -0.34f, underwater: false));
        Assert.True(PlayerController.SwimDive(1f, -0.34f, underwater: true) < -0.1f);
        Assert.Equal(0f, PlayerController.SwimDive(1f, 0.9f, underwater: false));
        Assert.Equal(0f, PlayerController.SwimDive(-1f, -0.9f, underwater: true));
        Assert.Equal(-1f, PlayerController.SwimDive(1f, -1f, underwater: true));

        Assert.Equal(Mathf.DegToRad(-45f), PlayerController.SwimTiltFor(new Vector3(0, -1, -1)), 4);
        Assert.Equal(-Mathf.DegToRad(PlayerController.SwimMaxTilt), PlayerController.SwimTiltFor(new Vector3(0, -2f, 0.8f)), 4);
        Assert.Equal(0f, PlayerController.SwimTiltFor(new Vector3(0, -1.5f, 0)));
    }

    [Fact]
    public void TrippingFollowsSpeedHazardAndFall()
    {
        var kind = TripHazard.HazardKind.Stone;
        // Too slow, or no hazard at all, never trips.
        Assert.Equal(TripHazard.TripOutcome.None, TripHazard.EvaluateCollision(kind, 1f, 3f, roll: 0f));
        Assert.Equal(TripHazard.TripOutcome.None, TripHazard.EvaluateCollision(TripHazard.HazardKind.None, 9f, 9f, roll: 0f));
        // A glancing run is a fumble at most; a hard sprint into a stone can go down in full.
        Assert.Equal(TripHazard.TripOutcome.Fumble, TripHazard.EvaluateCollision(kind, 2.5f, 4.8f, roll: 0.1f));
        Assert.Equal(TripHazard.TripOutcome.Trip, TripHazard.EvaluateCollision(kind, 6f, 7.5f, roll: 0.1f));
        Assert.Equal(TripHazard.TripOutcome.None, TripHazard.EvaluateCollision(kind, 6f, 7.5f, roll: 0.99f));

        Assert.Equal(TripHazard.TripOutcome.None, TripHazard.EvaluateLanding(8f, roll: 0f));
        Assert.Equal(TripHazard.TripOutcome.Fumble, TripHazard.EvaluateLanding(10f, roll: 0f));
        Assert.Equal(TripHazard.TripOutcome.Trip, TripHazard.EvaluateLanding(18f, roll: 0.99f));

        // A downed body gets up once still, or after the longest tumble.
        Assert.False(TripHazard.ShouldAttemptRecovery(0.5f, 1f, 2f, 3f, 0f));
        Assert.True(TripHazard.ShouldAttemptRecovery(1.2f, 1f, 2f, 3f, 0.5f));
        Assert.False(TripHazard.ShouldAttemptRecovery(2.5f, 1f, 2f, 3f, 5f));
        Assert.True(TripHazard.ShouldAttemptRecovery(3f, 1f, 2f, 3f, 5f));
    }

    [Fact]
    public void TreatingPicksThePatientInViewAndHoldsUntilDone()
    {
        var eye = new Vector3(0, 1.6f, 0);
        var others = new[] { (7L, new Vector3(0, 0, -2f)), (8L, new Vector3(1.5f, 0, -1f)), (9L, new Vector3(0, 0, -4f)) };
        // The one ahead and in reach is picked; nobody behind the healer is.
        Assert.Equal(7L, PlayerController.PickPatient(eye, Vector3.Forward, Vector3.Zero, others));
        Assert.Equal(0L, PlayerController.PickPatient(eye, Vector3.Back, Vector3.Zero, others));

        float held = 0f;
        Assert.Equal(PlayerController.TreatStep.Hold, PlayerController.StepTreat(ref held, 1f, 2f, true, true));
        Assert.Equal(PlayerController.TreatStep.Done, PlayerController.StepTreat(ref held, 1f, 2f, true, true));
        Assert.Equal(PlayerController.TreatStep.Cancel, PlayerController.StepTreat(ref held, 1f, 2f, true, false));
        Assert.Equal(0f, held);
    }
}
