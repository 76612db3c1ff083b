using System.Linq;
using Godot;
using Zalteno.Core.Actor;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Actor.Poses;
using Zalteno.Core.Bots;
using Zalteno.Core.Client;
using Zalteno.Core.Client.Hud;
using Zalteno.Core.Client.Inventory;
using Zalteno.Core.Debug;
using Zalteno.Core.Items;
using Zalteno.Core.World;
using Zalteno.Core.World.Drops;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Terrain;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Emotes without a data file: each one is a number with a name and a length,
/// the pose eases in and out over it, the wheel picks one by direction, and
/// bots show one for some of their bubbles.
/// </summary>
public static class EmoteTests
{
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("every emote name parses back to its own number", NamesRoundTrip);
        suite.Test("the numbers on the wire are pinned", NumbersPinned);
        suite.Test("unknown names and out-of-range numbers are no emote", UnknownIsNone);
        suite.Test("the pose weight eases in, holds and eases out", EnvelopeShape);
        suite.Test("emote wheel deadzone cancels and wedges map clockwise from top", WheelWedgePicking);
        suite.Test("bot expressive bubbles map to matching emotes and distress bubbles stay clear", BotBubbleToEmoteMapping);
    }

    /// <summary>
    /// Every number on the list can be looked up by its name, in any
    /// capitalisation, and runs long enough to read.
    /// </summary>
    private static void NamesRoundTrip()
    {
        // Numbers run from 1 to Count. 0 is kept for clearing an emote, as UnknownIsNone shows.
        for (int number = 1; number <= Emotes.Count; number++)
        {
            string name = Emotes.NameOf(number);
            SelfTest.Assert.Equal(number, Emotes.Parse(name), $"{name} parses to {number}");
            SelfTest.Assert.Equal(number, Emotes.Parse(name.ToUpperInvariant()), $"{name} parses in capitals");
            // Over a second leaves room for the 0.1 s samples taken from each end in
            // EnvelopeShape.
            SelfTest.Assert.True(Emotes.SecondsOf(number) > 1f, $"{name} runs long enough to read");
        }
    }

    /// <summary>
    /// The numbers go over the wire, so renumbering one is a quiet change of
    /// what it plays to anyone on an older build. New emotes go on the end;
    /// this pins the beginning.
    /// </summary>
    private static void NumbersPinned()
    {
        SelfTest.Assert.Equal(1, Emotes.Wave, "wave is 1");
        SelfTest.Assert.Equal(2, Emotes.Point, "point is 2");
        SelfTest.Assert.Equal(3, Emotes.Cheer, "cheer is 3");
        SelfTest.Assert.Equal(4, Emotes.Shrug, "shrug is 4");
        SelfTest.Assert.Equal(5, Emotes.Salute, "salute is 5");
        // Adding an emote must raise this count. NamesRoundTrip and the wheel tests both read it.
        SelfTest.Assert.Equal(5, Emotes.Count, "five emotes so far");
    }

    /// <summary>
    /// Nothing that is not on the list plays anything — and 0, which is what
    /// clears one, has no name of its own.
    /// </summary>
    private static void UnknownIsNone()
    {
        SelfTest.Assert.Equal(0, Emotes.Parse("moonwalk"), "unknown name");
        SelfTest.Assert.Equal(0, Emotes.Parse(null), "no name");
        SelfTest.Assert.Equal(0, Emotes.Parse("  "), "blank name");
        SelfTest.Assert.Equal(string.Empty, Emotes.NameOf(0), "0 has no name");
        SelfTest.Assert.Equal(string.Empty, Emotes.NameOf(Emotes.Count + 1), "past the end has no name");
        SelfTest.Assert.Equal(0f, Emotes.SecondsOf(99), "no time for an unknown emote");
    }

    /// <summary>
    /// The pose weight starts at rest, eases in, holds fully in the middle and
    /// eases back out to rest at the end.
    /// </summary>
    private static void EnvelopeShape()
    {
        float seconds = Emotes.SecondsOf(Emotes.Wave);
        SelfTest.Assert.Equal(0f, EmotePose.Envelope(0f, seconds), "starts at rest");
        // These are exact checks: the weight must reach 1 at the midpoint and 0 at both ends, not
        // just come close.
        SelfTest.Assert.Equal(1f, EmotePose.Envelope(seconds * 0.5f, seconds), "holds fully in the middle");
        SelfTest.Assert.Equal(0f, EmotePose.Envelope(seconds, seconds), "ends at rest");

        // These samples sit 0.1 s from each end. Every emote runs over a second, so they never
        // reach the midpoint.
        float rising = EmotePose.Envelope(0.1f, seconds);
        SelfTest.Assert.True(rising > 0f && rising < 1f, "easing in");
        float falling = EmotePose.Envelope(seconds - 0.1f, seconds);
        SelfTest.Assert.True(falling > 0f && falling < 1f, "easing out");
    }

    /// <summary>
    /// The wheel picks an emote from a pointer offset relative to its centre, with a 32 px cancel
    /// radius.
    /// </summary>
    private static void WheelWedgePicking()
    {
        // Offsets are in screen space, where y grows downward, so (0, -90) is straight up. (10,
        // -10) is about 14 px from the centre, inside the 32 px radius.
        SelfTest.Assert.Equal(Emotes.None, EmoteWheel.PickWedge(
            Vector2.Zero, Emotes.Count, deadzoneRadius: 32f), "centre is cancel");
        SelfTest.Assert.Equal(Emotes.None, EmoteWheel.PickWedge(
            new Vector2(10f, -10f), Emotes.Count, deadzoneRadius: 32f), "inside deadzone is cancel");

        // The five wedges go clockwise from the top. Each sample points well inside its wedge; for
        // example, (90, -20) is about 78° clockwise of up.
        SelfTest.Assert.Equal(Emotes.Wave, EmoteWheel.PickWedge(
            new Vector2(0f, -90f), Emotes.Count, deadzoneRadius: 32f), "top wedge is wave");
        SelfTest.Assert.Equal(Emotes.Point, EmoteWheel.PickWedge(
            new Vector2(90f, -20f), Emotes.Count, deadzoneRadius: 32f), "upper-right wedge is point");
        SelfTest.Assert.Equal(Emotes.Cheer, EmoteWheel.PickWedge(
            new Vector2(55f, 80f), Emotes.Count, deadzoneRadius: 32f), "lower-right wedge is cheer");
        SelfTest.Assert.Equal(Emotes.Shrug, EmoteWheel.PickWedge(
            new Vector2(-55f, 80f), Emotes.Count, deadzoneRadius: 32f), "lower-left wedge is shrug");
        SelfTest.Assert.Equal(Emotes.Salute, EmoteWheel.PickWedge(
            new Vector2(-90f, -20f), Emotes.Count, deadzoneRadius: 32f), "upper-left wedge is salute");

        SelfTest.Assert.Equal("Wave", EmoteWheel.DisplayLabel(Emotes.Wave), "capitalised display label");
        SelfTest.Assert.Equal(string.Empty, EmoteWheel.DisplayLabel(Emotes.None), "empty label for none");
    }

    /// <summary>
    /// Expressive bubbles map to an emote. Distress bubbles (hurt, bleeding, fear, hungry) map to
    /// none.
    /// </summary>
    private static void BotBubbleToEmoteMapping()
    {
        SelfTest.Assert.Equal(Emotes.Wave, BotField.EmoteForBubble(BotBubbleKind.Follow), "follow -> wave");
        SelfTest.Assert.Equal(Emotes.Point, BotField.EmoteForBubble(BotBubbleKind.Danger), "danger -> point");
        SelfTest.Assert.Equal(Emotes.Point, BotField.EmoteForBubble(BotBubbleKind.Attack), "attack -> point");
        SelfTest.Assert.Equal(Emotes.Cheer, BotField.EmoteForBubble(BotBubbleKind.Build), "build -> cheer");
        SelfTest.Assert.Equal(Emotes.Shrug, BotField.EmoteForBubble(BotBubbleKind.No), "no -> shrug");
        SelfTest.Assert.Equal(Emotes.Salute, BotField.EmoteForBubble(BotBubbleKind.Yes), "yes -> salute");
        SelfTest.Assert.Equal(Emotes.None, BotField.EmoteForBubble(BotBubbleKind.Hurt), "hurt has no emote");
        SelfTest.Assert.Equal(Emotes.None, BotField.EmoteForBubble(BotBubbleKind.Bleeding), "bleeding has no emote");
        SelfTest.Assert.Equal(Emotes.None, BotField.EmoteForBubble(BotBubbleKind.Fear), "fear has no emote");
        SelfTest.Assert.Equal(Emotes.None, BotField.EmoteForBubble(BotBubbleKind.Hungry), "hungry has no emote");
    }
}
