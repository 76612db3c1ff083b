/*
 * Drives the player's engine-free rules through static calls with literal inputs: wetness steps
 * and the soaked hysteresis, pant loudness and breath period, emote lookup and its arm envelope,
 * and the animator's blend half-lives. Each test builds its inputs and checks only the returned
 * values.
 */
using Xunit;
using Zalteno.Core.Actor;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Actor.Poses;

namespace Zalteno.Tests;

/// <summary>The player's engine-free rules: wetness, panting, the emote catalogue and its pose, and the
/// settle out of an animation switch.</summary>
public class PlayerTests
{
    [Fact]
    public void SwimmingSoaksAndWadingHoldsAtTheCap()
    {
        var swim = new WetnessModel.Exposure(Swimming: true, Wading: false, Rain: 0f, Snow: 0f, TemperatureC: 20f, WindSpeed: 0f);
        // One second of swimming from zero lands exactly on SwimRate, and five more seconds end at
        // Max, so the step clamps rather than overshooting.
        float w = WetnessModel.Step(0f, in swim, 1f);
        Assert.Equal(WetnessModel.SwimRate, w, 3);
        Assert.Equal(WetnessModel.Max, WetnessModel.Step(w, in swim, 5f));

        // Standing in water dries only down to the wade cap, and never below what it was.
        var wade = new WetnessModel.Exposure(Swimming: false, Wading: true, Rain: 0f, Snow: 0f, TemperatureC: 20f, WindSpeed: 0f);
        Assert.Equal(WetnessModel.WadeCap, WetnessModel.Step(60f, in wade, 100f), 3);
        Assert.Equal(20f, WetnessModel.Step(20f, in wade, 100f), 3);

        // Out of the water it dries; a fire dries faster than calm air.
        var air = new WetnessModel.Exposure(false, false, 0f, 0f, 20f, 0f);
        // `with` copies air and sets only FireWarmth, so the comparison isolates the fire.
        var fire = air with { FireWarmth = 1f };
        Assert.True(WetnessModel.Step(80f, in fire, 10f) < WetnessModel.Step(80f, in air, 10f));
        Assert.True(WetnessModel.Step(80f, in air, 10f) < 80f);

        // Soaked begins above 40 and ends only once back through 30.
        Assert.True(WetnessModel.Soaked(41f, wasSoaked: false));
        Assert.False(WetnessModel.Soaked(35f, wasSoaked: false));
        // At 35, between the two thresholds, the result just repeats wasSoaked.
        Assert.True(WetnessModel.Soaked(35f, wasSoaked: true));
        Assert.False(WetnessModel.Soaked(29f, wasSoaked: true));
    }

    [Fact]
    public void PantingStartsBelowThirtyPercentAndQuickensWithEffort()
    {
        Assert.Equal(0f, Pant.Audibility(0.5f));
        Assert.Equal(0f, Pant.Audibility(float.NaN));
        // 0.15 lies halfway from the 0.3 threshold down to empty, hence half audibility; a NaN
        // stamina reads as silent, not as empty.
        Assert.Equal(0.5f, Pant.Audibility(0.15f), 4);
        Assert.Equal(1f, Pant.Audibility(0f));
        Assert.True(Pant.PeriodSeconds(1f) < Pant.PeriodSeconds(0.2f));
        Assert.Equal(0.9f, Pant.PeriodSeconds(1f), 4);
    }

    [Fact]
    public void EmotesResolveByNameAndId()
    {
        // Parse trims and ignores case, and an unknown name gives None; id 0 has no name, and an
        // id past Count lasts zero seconds.
        Assert.Equal(Emotes.Wave, Emotes.Parse(" Wave "));
        Assert.Equal(Emotes.None, Emotes.Parse("dance"));
        Assert.Equal("salute", Emotes.NameOf(Emotes.Salute));
        Assert.Equal(string.Empty, Emotes.NameOf(0));
        Assert.Equal(0f, Emotes.SecondsOf(Emotes.Count + 1));
    }

    [Fact]
    public void EmoteArmsEaseInHoldAndEaseOut()
    {
        float seconds = Emotes.SecondsOf(Emotes.Wave);
        Assert.Equal(0f, EmotePose.Envelope(0f, seconds));
        float rising = EmotePose.Envelope(0.1f, seconds);
        Assert.True(rising > 0f && rising < 1f);
        // The arms are fully up at half the emote's length and back to zero exactly at its end.
        Assert.Equal(1f, EmotePose.Envelope(seconds * 0.5f, seconds));
        Assert.Equal(0f, EmotePose.Envelope(seconds, seconds));
    }

    [Fact]
    public void ASwitchSettlesQuicklyUnderARaisedGunAndSlowlyOutOfATurn()
    {
        // The half-life depends on the state being left and on the gun: 0.06 s versus 0.26 s out
        // of TurnLeft, and 0.1 s from Ground to Crouch.
        Assert.Equal(0.06f, PlayerAnimator.HalfLife("TurnLeft", "Ground", gunRaised: true));
        Assert.Equal(0.26f, PlayerAnimator.HalfLife("TurnLeft", "Ground", gunRaised: false));
        Assert.Equal(0.1f, PlayerAnimator.HalfLife("Ground", "Crouch", gunRaised: false));
    }
}
