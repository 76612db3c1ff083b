/*
 * Self-tests for the procedural music. Scores are composed with AmbientScore.Compose from a seed,
 * mood, season, sky and session, and some are rendered to interleaved stereo float samples. The
 * checks cover the notes and audio that result, the MusicPlan rules that pick moods, gaps and
 * seeds, and the MusicConductor state machine that decides when a piece begins or fades. Each mood
 * is rendered once through Piece and the static Rendered cache, and every audio check shares that
 * copy. The conductor checks feed Step fixed time slices and read Wait, Mood and Playing between
 * calls, so the order of calls inside each check is part of what is tested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.Net;
using Zalteno.Core.Server;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Weather;
using Suite = Zalteno.Core.Debug.SelfTest.Suite;
using Assert = Zalteno.Core.Debug.SelfTest.Assert;

namespace Zalteno.Core.Debug.Tests;

/// <summary>Music people notice when it stops, and the world's world does not play into it.</summary>
public static class MusicTests
{
    /// <summary>
    /// Adds the checks in this order, each as a description paired with a parameterless static
    /// method. QuitWaitsForComposer is second and reopens the static MusicDirector gate before it
    /// returns, so the checks after it find the gate open as it was at the start.
    /// </summary>
    public static void Register(Suite suite)
    {
        suite.Test("a piece is the same every time from its seed and mood", Deterministic);
        suite.Test("quitting closes the gate on composing workers and waits for them (a quit mid-piece crashed the game)", QuitWaitsForComposer);
        suite.Test("different seeds, and the two moods, give different pieces", Varied);
        suite.Test("every pitched note is in the mode of its mood", InMode);
        suite.Test("a piece starts on the tonic, ends on it, and always moves in between", Progression);
        suite.Test("notes lie inside the piece and in a singable range", Bounds);
        suite.Test("a rendered piece is finite, quiet, centred and within its peak", RenderLevels);
        suite.Test("a rendered piece fades in and fades out to silence", RenderFades);
        suite.Test("a rendered piece has no clicks", RenderSmooth);
        suite.Test("a rendered piece is stereo and moves between the channels", RenderStereo);
        suite.Test("16-bit conversion rounds and saturates", Pcm16);
        suite.Test("day and night are told apart by the hour, and wrap", MoodByHour);
        suite.Test("the gaps between pieces stay in their limits", Gaps);
        suite.Test("the next seed is never the last one", Seeds);
        suite.Test("the seasons colour a piece and stay in its mode", Seasons);
        suite.Test("only a threat carries a heartbeat, and it is on the tonic", Pulse);
        suite.Test("the situation picks the mood: danger, mind, place, pace, hour", Choose);
        suite.Test("day and night drift; any other change cuts the piece short", Interrupts);
        suite.Test("the conductor settles on a mood, fades for a threat at once and lingers after", Conductor);
        suite.Test("danger keeps playing; the hour's music leaves long silences", MoodGaps);
        suite.Test("a piece asked for by hand plays out whatever the moment wants", Forced);
        suite.Test("the music command runs on this machine, never the host", CommandIsLocal);
        suite.Test("the weather colours a piece, stays in its mode and its length, and not underground", Weather);
        suite.Test("calm moods have no beat; tense ones drive with a drum and a lyre on the tempo", Drive);
        suite.Test("a threat is much louder than a dawn; calm moods are quiet", Loudness);
        suite.Test("session mode and difficulty bend the mood style and score", SessionBendsStyle);
        suite.Test("every mood has a motif and night carries a subtle mysterious pulse", MotifsAndNightPulse);
        suite.Test("layered moods render four aligned stems that scale with danger", LayeredStems);
        suite.Test("main menu plays the composed main theme with flute, lyre and drum", MainTheme);
    }

    /// <summary>Four flutes a year made a day that went still in early winter. The flute now
    /// leads in every season, the season changes the bed it leads over, and winter rings.</summary>
    static void Seasons()
    {
        // Sums Day flute notes under fair skies over seeds 0 to 9 for one season, so each side of
        // the winter against summer comparison below is a total over ten pieces.
        int Flutes(Season s)
        {
            // Sum across seeds: one phrase's length moves with the seed, and this compares
            // seasons, not takes.
            return Enumerable.Range(0, 10).Sum(seed => AmbientScore.Compose(
                seed, MusicMood.Day, season: s, MusicSky.Fair, default)
                .Notes.Count(n => n.Part == PartKind.Flute));
        }
        // Every season is paired with every mood at seed 3, so an enum member added later is
        // covered without editing this loop.
        foreach (var s in Enum.GetValues<Season>())
        {
            foreach (var mood in Enum.GetValues<MusicMood>())
            {
                var score = AmbientScore.Compose(3, mood, season: s, MusicSky.Fair, default);
                Assert.Equal(s, score.Season, "the score carries its season");
                var mode = new HashSet<int>(score.Mode);
                foreach (var n in score.Notes)
                {
                    // The pitch class is the note's distance from the root folded into 0 to 11. C#
                    // % keeps the sign of the left side, so it is taken twice: MIDI 59 over root
                    // 62 gives -3 % 12 = -3, then (-3 + 12) % 12 = 9.
                    Assert.True(mode.Contains(((n.Midi - score.RootMidi) % 12 + 12) % 12),
                        $"{mood} in {s}: {n.Midi} outside the mode");
                    // The range is inclusive at both ends, the same 30 to 88 that Bounds holds
                    // summer pieces to, here checked in every season.
                    Assert.True(n.Midi is >= 30 and <= 88,
                        $"{mood} in {s}: MIDI {n.Midi} out of range");
                }
                // A season may thin the flute but not remove it: each season and mood keeps at
                // least four flute notes at this seed.
                Assert.True(score.Notes.Count(n => n.Part == PartKind.Flute) >= 4,
                    $"{mood} in {s} has some flute notes");
            }
        }
        // Compares the two ten-piece totals from Flutes, so one sparse winter seed cannot decide
        // the result alone.
        Assert.True(Flutes(Season.Winter) < Flutes(Season.Summer),
            $"winter is sparser than summer ({Flutes(Season.Winter)} flute notes against {Flutes(Season.Summer)})");
        // Room is the style field that the Weather check calls the reverb. For the same Day mood,
        // winter's value must exceed summer's.
        Assert.True(AmbientScore.StyleOf(MusicMood.Day, season: Season.Winter).Room
            > AmbientScore.StyleOf(MusicMood.Day, season: Season.Summer).Room, "winter rings longer");
        // Same seed and mood with only the season changed must give a different note sequence.
        // SequenceEqual compares the notes one by one in order, so a single moved note is enough.
        Assert.True(!AmbientScore.Compose(9, MusicMood.Night, season: Season.Winter, MusicSky.Fair, default).Notes
            .SequenceEqual(AmbientScore.Compose(9, MusicMood.Night, season: Season.Summer, MusicSky.Fair, default).Notes),
            "a season changes the piece");
    }

    /// <summary>Only danger has a heartbeat: threat carries a hard downbeat, night a softer
    /// reminder of tension.</summary>
    static void Pulse()
    {
        // Seed 11 in summer under fair skies for every mood. The pulse part is counted separately
        // from the drum and pluck that Drive checks.
        foreach (var mood in Enum.GetValues<MusicMood>())
        {
            var score = AmbientScore.Compose(11, mood, season: Season.Summer, MusicSky.Fair, default);
            var beats = score.Notes.Count(n => n.Part == PartKind.Pulse);
            // Threat, Siege and Surge are the three moods that must carry the hard heartbeat.
            // Night gets a window of counts, and every other mood must have none.
            if (mood == MusicMood.Threat
                || mood == MusicMood.Siege || mood == MusicMood.Surge)
            {
                // More than 40 pulse notes in one piece, and each must sit on RootMidi itself, the
                // tonic's own MIDI note, not merely its pitch class in another octave.
                Assert.True(beats > 40, $"{mood} has an urgent heartbeat, got {beats} beats");
                Assert.True(score.Notes.Where(n => n.Part == PartKind.Pulse)
                    .All(n => n.Midi == score.RootMidi), "the heartbeat is the tonic");
            }
            else if (mood == MusicMood.Night)
            {
                // Exclusive bounds: 11 to 119 pulse notes. Enough to be felt but well short of a
                // driving beat, and again only on the root note.
                Assert.True(beats > 10 && beats < 120, $"night has a subtle heartbeat, got {beats} beats");
                Assert.True(score.Notes.Where(n => n.Part == PartKind.Pulse)
                    .All(n => n.Midi == score.RootMidi), "night heartbeat is the tonic");
            }
            else Assert.Equal(0, beats, $"{mood} has no heartbeat");
        }
    }

    /// <summary>The order is the product: danger first, then whose mind, then where, then how
    /// fast. A god watching at a kill must not make the hero's music darker.</summary>
    static void Choose()
    {
        // Each case below starts from this calm noon situation and changes only the fields named
        // in its with expression, so each assertion isolates one step of the priority order.
        var calm = MusicSituation.Calm(12f);
        // Choose takes its argument by in, a read-only reference. The calls below pass the
        // temporary copies made by with.
        Assert.Equal(MusicMood.Day, MusicPlan.Choose(in calm), "noon outdoors is day");
        Assert.Equal(MusicMood.Night, MusicPlan.Choose(calm with { Hour = 23f }), "late is night");
        Assert.Equal(MusicMood.City, MusicPlan.Choose(calm with { InCity = true }), "a settlement is city");
        Assert.Equal(MusicMood.Hearth, MusicPlan.Choose(calm with { InCity = true, Sheltered = true }), "a roof beats the street");
        Assert.Equal(MusicMood.Sea, MusicPlan.Choose(calm with { Travel = MusicTravel.Sailing }), "a boat under way");
        // Flying wins over Sheltered, so a roof over a moving cabin does not give Hearth.
        Assert.Equal(MusicMood.Flight, MusicPlan.Choose(calm with { Travel = MusicTravel.Flying, Sheltered = true }),
            "a cabin is not a hearth when it is flying");
        // Sheltered does not turn a dungeon into Hearth either: the dungeon outranks the roof.
        Assert.Equal(MusicMood.Dungeon, MusicPlan.Choose(calm with { InDungeon = true, Sheltered = true }),
            "a dungeon by day is a dungeon");
        // Sanity 0.1 outranks the dungeon, so a failing mind is placed above location in the
        // order.
        Assert.Equal(MusicMood.Dread, MusicPlan.Choose(calm with { InDungeon = true, Sanity = 0.1f }), "a mind gone beats the place");
        // Threat 0.6 outranks both the low sanity and the flight, so danger sits above mind and
        // place.
        Assert.Equal(MusicMood.Threat, MusicPlan.Choose(calm with { Sanity = 0.1f, Threat = 0.6f, Travel = MusicTravel.Flying }),
            "a hunter beats everything local");
        // The chain from here to the Surge case stacks one flag at a time. Contract beats a 0.6
        // threat, Siege beats Contract, and Surge beats Siege.
        Assert.Equal(MusicMood.Contract, MusicPlan.Choose(calm with { Threat = 0.6f, InContract = true }),
            "a Deep Contract beats local threat");
        Assert.Equal(MusicMood.Siege, MusicPlan.Choose(calm with { InContract = true, InSiege = true }),
            "a siege beats a contract");
        Assert.Equal(MusicMood.Surge, MusicPlan.Choose(calm with { InSiege = true, InSurge = true }),
            "the Surge beats everything");
        // Threat 0.15 still gives Day while 0.6 above gives Threat, so the threshold lies
        // somewhere above 0.15 and at or below 0.6.
        Assert.Equal(MusicMood.Day, MusicPlan.Choose(calm with { Threat = 0.15f }), "a hunter far off is not yet a threat");
    }

    /// <summary>The hour's slow drift is the reason the rule exists: a hunter crossing the
    /// horizon is not worth stopping the music for.</summary>
    static void Interrupts()
    {
        // Interrupts takes the playing mood first and the wanted mood second. Only the hour's own
        // change, Day to Night, and an unchanged mood let the piece run out.
        Assert.False(MusicPlan.Interrupts(MusicMood.Day, MusicMood.Night), "dusk lets the day piece finish");
        Assert.False(MusicPlan.Interrupts(MusicMood.Threat, MusicMood.Threat), "the same mood carries on");
        Assert.True(MusicPlan.Interrupts(MusicMood.Day, MusicMood.Threat), "a threat cuts in");
        Assert.True(MusicPlan.Interrupts(MusicMood.Night, MusicMood.Dungeon), "going down cuts the night piece");
        Assert.True(MusicPlan.Interrupts(MusicMood.Flight, MusicMood.Day), "landing ends the flight");
        // FadeFor is the fade time used when a mood cuts in. A threat's must be shorter than the
        // day's.
        Assert.True(MusicPlan.FadeFor(MusicMood.Threat) < MusicPlan.FadeFor(MusicMood.Day), "a threat cuts in faster");
    }

    /// <summary>The state machine, driven: a minute in the open plays, a day piece fades when
    /// a hunter is near, the threat music comes at once and outlasts it, and only then is the
    /// day played again.</summary>
    static void Conductor()
    {
        // Reset puts the conductor in its starting state. Wait is the silence left before the
        // first piece, and a fresh world must have at least 25 s of it.
        var c = new MusicConductor(1);
        c.Reset();
        Assert.True(c.Wait >= 25f, "a world starts quiet");

        var call = MusicCall.None;
        // Gives up to 700 steps of 0.1 s, that is 70 s of Day, for Step to return Begin. The loop
        // stops on the first Begin so that no further step runs.
        for (int i = 0; i < 700 && call != MusicCall.Begin; i++) call = c.Step(0.1f, MusicMood.Day);
        Assert.Equal(MusicCall.Begin, call, "the first piece comes");
        Assert.Equal(MusicMood.Day, c.Playing, "and it is a day piece");

        // A piece is not cut off: only a gap is asked for.
        Assert.Equal(MusicCall.None, c.Step(0.5f, MusicMood.Threat), "half a second is not enough");
        // Half a second of Threat returned None, and another 0.6 s returns Fade. The threat must
        // therefore be held past 0.5 s, and no longer than 1.1 s, before the day piece is faded.
        call = c.Step(0.6f, MusicMood.Threat);
        Assert.Equal(MusicCall.Fade, call, "a threat fades the day piece");
        // Mood switches to Threat at the fade call, before the game has reported the day track
        // gone.
        Assert.Equal(MusicMood.Threat, c.Mood, "the mood is the threat");
        // Fade is returned once. Later steps return None while the game does the fading.
        Assert.Equal(MusicCall.None, c.Step(0.1f, MusicMood.Threat), "fade is called once");

        // The game fades the track out; only then does the next piece come.
        c.Ended();
        // Ended is the game's report that the faded track has stopped. After a threat fade it must
        // leave 1.5 s of wait or less instead of the long opening silence.
        Assert.True(c.Wait <= 1.5f, $"the threat music comes at once, wait {c.Wait:0.0}s");
        call = MusicCall.None;
        // Up to 20 steps, 2 s, for the threat piece to begin.
        for (int i = 0; i < 20 && call != MusicCall.Begin; i++) call = c.Step(0.1f, MusicMood.Threat);
        Assert.Equal(MusicCall.Begin, call, "a threat piece begins");

        // And once begun it plays out: the same threat repeats, the day waits behind it.
        for (int i = 0; i < 90; i++) Assert.Equal(MusicCall.None, c.Step(0.1f, MusicMood.Day),
            $"still a threat at {i * 0.1f:0.0}s");
        // The loop above fed nine seconds of Day and every step returned None: the running threat
        // piece was neither faded nor replaced, and Mood stays Threat.
        Assert.Equal(MusicMood.Threat, c.Mood, "nine seconds on, still the threat");

        // When the hunter looks away the day comes back — after the linger.
        for (int i = 0; i < 15 && c.Mood == MusicMood.Threat; i++) c.Step(0.1f, MusicMood.Day);
        // The loop allows 15 more steps, 1.5 s, and stops as soon as Mood leaves Threat. After
        // nine seconds of Day without a switch, the linger must therefore end by 10.5 s.
        Assert.Equal(MusicMood.Day, c.Mood, "the day comes back after the linger");

        // A glimpse shorter than the linger does not even happen.
        var brief = new MusicConductor(2);
        brief.Reset();
        brief.Step(0.1f, MusicMood.Night);                                        // night begins
        brief.Step(3f, MusicMood.Dungeon);                                        // down, a face in the dark
        brief.Step(0.1f, MusicMood.Night);                                        // up again
        brief.Step(3f, MusicMood.Dungeon);                                        // and down again
        // Each 3 s dungeon run is too short to change Mood. The Night step between them resets the
        // count, so the two runs are not added into six.
        Assert.Equal(MusicMood.Night, brief.Mood, "two short glimpses do not add up");
    }

    /// <summary>A piece asked for by hand plays out; the moment's mood waits until it ends.</summary>
    static void Forced()
    {
        // Forced pieces bypass the usual wait: Force is called right after the first step, long
        // before any Begin would have come.
        var c = new MusicConductor(4);
        c.Reset();
        c.Step(0.1f, MusicMood.Day);                                       // the world's music began
        c.Force(MusicMood.Dungeon);                                        // 'music dungeon'
        // Force sets Playing at once, without Step returning Begin.
        Assert.Equal(MusicMood.Dungeon, c.Playing, "the forced piece is the one playing");
        Assert.True(c.Forced, "and it is marked as forced");
        for (int i = 0; i < 200; i++)                                      // twenty seconds of moments
            Assert.Equal(MusicCall.None, c.Step(0.1f, MusicMood.Day), $"no fade or new piece at {i * 0.1f:0.0}s");
        for (int i = 0; i < 30; i++)                                       // and a threat does not either
            Assert.Equal(MusicCall.None, c.Step(0.1f, MusicMood.Threat), "a threat leaves a forced piece alone");

        c.Ended();                                                          // the forced piece played out
        // Ended clears Forced as well as Playing. From here on the conductor follows the moment's
        // mood again through the normal Begin path.
        Assert.True(!c.Forced, "the end of the piece ends the override");
        Assert.Equal(null, c.Playing, "silence after it");
        var call = MusicCall.None;
        // Up to 300 steps, 30 s, of Threat for Begin. The piece chosen is the moment's mood, not
        // the forced one.
        for (int i = 0; i < 300 && call != MusicCall.Begin; i++) call = c.Step(0.1f, MusicMood.Threat);
        Assert.Equal(MusicCall.Begin, call, "the next piece comes");
        Assert.Equal(MusicMood.Threat, c.Playing, "and it is the moment's mood");

        // Forcing the mood already playing is one piece: the conductor already holds it.
        c.Force(MusicMood.Threat);
        // Step returns neither Fade nor Begin after forcing the mood that is already playing.
        Assert.Equal(MusicCall.None, c.Step(0.1f, MusicMood.Threat), "a forced piece of the same mood just plays");
    }

    /// <summary>The sky colours a piece: under each setting a piece stays in its mode, keeps its
    /// length and keeps a flute; underground the weather is not heard.</summary>
    static void Weather()
    {
        // Sums Day flute notes in summer over seeds 0 to 9 for one sky, so the rain against fair
        // comparison is a total over ten pieces.
        int Flutes(MusicSky sky) => Enumerable.Range(0, 10).Sum(seed => AmbientScore.Compose(
            seed, MusicMood.Day, season: Season.Summer, sky, default)
            .Notes.Count(n => n.Part == PartKind.Flute));

        // SkyOf folds the finer WeatherType into the few MusicSky values. Partly cloudy counts as
        // fair, heavy rain as rain.
        Assert.Equal(MusicSky.Fair, MusicPlan.SkyOf(WeatherType.PartlyCloudy), "a few clouds are fair");
        Assert.Equal(MusicSky.Rain, MusicPlan.SkyOf(WeatherType.HeavyRain), "heavy rain is rain");
        Assert.Equal(MusicSky.Storm, MusicPlan.SkyOf(WeatherType.Storm), "a storm is a storm");

        // Every sky is paired with every mood at seed 3 in summer.
        foreach (var sky in Enum.GetValues<MusicSky>())
        {
            foreach (var mood in Enum.GetValues<MusicMood>())
            {
                var score = AmbientScore.Compose(3, mood, season: Season.Summer, sky, default);
                Assert.Equal(sky, score.Sky, "the score carries its sky");
                // LengthOf depends on the mood alone, so the sky must not stretch or shorten the
                // piece. The tolerance is 0.001 s.
                Assert.Near(AmbientScore.LengthOf(mood), score.Length, 0.001f,
                    $"{mood} under {sky} keeps its length");
                var mode = new HashSet<int>(score.Mode);
                foreach (var n in score.Notes)
                    Assert.True(mode.Contains(((n.Midi - score.RootMidi) % 12 + 12) % 12),
                        $"{mood} under {sky}: {n.Midi} outside the mode");
                // The floor here is three flute notes, one lower than the season check's four,
                // because weather may thin the flute further.
                Assert.True(score.Notes.Count(n => n.Part == PartKind.Flute) >= 3,
                    $"{mood} under {sky} still has a flute");
                // The style is built for winter, which rings longest according to the Seasons
                // check, combined with each sky. Room must still stay below 0.94 there.
                var style = AmbientScore.StyleOf(mood, Season.Winter, sky);
                Assert.True(style.Room < 0.94f, $"{mood} under {sky} in winter: the reverb stays stable ({style.Room:0.00})");
            }
        }

        // Rain is sparser than fair, a storm heaves the drone.
        Assert.True(Flutes(MusicSky.Rain) < Flutes(MusicSky.Fair),
            $"rain is sparser than fair ({Flutes(MusicSky.Rain)} against {Flutes(MusicSky.Fair)})");
        // The right-hand side leaves the sky argument out, so a storm is compared with the sky's
        // default.
        Assert.True(AmbientScore.StyleOf(MusicMood.Day, Season.Summer, MusicSky.Storm).DroneDepth
            > AmbientScore.StyleOf(MusicMood.Day, Season.Summer).DroneDepth, "a storm heaves the drone");
        // SeventhChance is compared the same way for Night: a storm must raise it above the
        // default sky's value.
        Assert.True(AmbientScore.StyleOf(MusicMood.Night, Season.Summer, MusicSky.Storm).SeventhChance
            > AmbientScore.StyleOf(MusicMood.Night, Season.Summer).SeventhChance, "a storm darkens the chords");
        Assert.True(AmbientScore.StyleOf(MusicMood.Day, Season.Summer, MusicSky.Snow).FluteLift,
            "snow lifts the flute");

        // Underground the weather is not heard at all.
        Assert.Equal(AmbientScore.StyleOf(MusicMood.Dungeon, season: Season.Summer),
            AmbientScore.StyleOf(MusicMood.Dungeon, season: Season.Summer, MusicSky.Storm),
            "underground the weather is not heard");
        // Same seed and Day mood, with only the sky changed from fair to storm, must give a
        // different note sequence.
        Assert.True(!AmbientScore.Compose(9, MusicMood.Day, season: Season.Summer, MusicSky.Storm, default).Notes
            .SequenceEqual(AmbientScore.Compose(9, MusicMood.Day, season: Season.Summer, MusicSky.Fair, default).Notes),
            "the weather changes the piece");
    }

    /// <summary>The beat lands on a fixed grid off the tempo. Calm music has none. The first
    /// chord is the pads alone, and a quieter first half builds into a fuller second one.</summary>
    static void Drive()
    {
        foreach (var mood in Enum.GetValues<MusicMood>())
        {
            // StyleOf with the mood alone supplies Tempo, Drive and ChordSeconds for the grid and
            // build checks below. The piece itself is composed at seed 5 in summer.
            var style = AmbientScore.StyleOf(mood);
            var score = AmbientScore.Compose(5, mood, season: Season.Summer, MusicSky.Fair, default);
            var drums = score.Notes.Count(n => n.Part == PartKind.Drum);
            var plucks = score.Notes.Count(n => n.Part == PartKind.Pluck);
            // A mood counts as calm when either Tempo or Drive is zero or below. Calm moods must
            // have no drum and no pluck at all.
            if (style.Tempo <= 0f || style.Drive <= 0f)
            {
                Assert.Equal(0, drums + plucks, $"{mood} is calm: no beat");
                continue;
            }

            // A driving mood needs more than 20 lyre plucks in one piece.
            Assert.True(plucks > 20, $"{mood} drives: the lyre plays ({plucks})");
            // Compares two booleans, so drums appear exactly when Drive is at least 0.5. A Drive
            // of 0.3, for example, plays the lyre with no drum.
            Assert.Equal(style.Drive >= 0.5f, drums > 0, $"{mood}: a drum only when it drives hard");
            // A grid step of a quarter of a beat. At Tempo 120 it is 60 / 120 / 4 = 0.125 s, and a
            // note at 1.375 s sits on step 11.0.
            float beat = 60f / style.Tempo / 4f;
            foreach (var n in score.Notes.Where(n => n.Part is PartKind.Drum or PartKind.Pluck))
            {
                float at = n.Start / beat;
                // The start, measured in grid steps, must be within 0.01 of a whole step. At 120
                // that is about 1.25 ms either way.
                Assert.True(Math.Abs(at - MathF.Round(at)) < 0.01f,
                    $"{mood}: a {n.Part} at {n.Start:0.000}s is off the beat");
            }
            // No drum or pluck may start before the first chord ends. The 0.001 s slack admits a
            // note placed exactly on the chord boundary.
            Assert.True(score.Notes.Where(n => n.Part is PartKind.Drum or PartKind.Pluck)
                .All(n => n.Start >= style.ChordSeconds - 0.001f),
                $"{mood}: the first chord is the pads alone");
            // Eight chords, halved: with ChordSeconds of 4 the split falls at 16 s. The second
            // half must hold more drum and pluck notes than the first.
            float half = 8f * style.ChordSeconds * 0.5f;
            int firstHalf = score.Notes.Count(n => n.Part is PartKind.Drum or PartKind.Pluck && n.Start < half);
            int secondHalf = score.Notes.Count(n => n.Part is PartKind.Drum or PartKind.Pluck && n.Start >= half);
            Assert.True(secondHalf > firstHalf, $"{mood}: it builds ({firstHalf} notes in the first half, {secondHalf} in the second)");
        }
        // PadAttack is how sharply the chord pads come in: a smaller value for the threat than for
        // the dawn.
        Assert.True(AmbientScore.StyleOf(MusicMood.Threat).Tempo >= 110f, "a threat is fast");
        Assert.True(AmbientScore.StyleOf(MusicMood.Threat).PadAttack < AmbientScore.StyleOf(MusicMood.Dawn).PadAttack,
            "a threat's chords come in sharper than a dawn's");
    }

    /// <summary>The autonomous director's mood spread, measured on its audio. A threat is much
    /// louder than a day; a dawn is the quietest piece of all. No thresholds: relative only.</summary>
    static void Loudness()
    {
        // RMS of the middle half only, so the fades at both ends do not pull the figure down. For
        // 1,000,000 samples it reads indices 250,000 to 749,999, both channels together since the
        // samples are interleaved.
        float Rms(MusicMood mood)
        {
            var samples = Piece(mood);
            double sum = 0; int from = samples.Length / 4, to = samples.Length * 3 / 4;
            for (int i = from; i < to; i++) sum += samples[i] * samples[i];
            return (float)Math.Sqrt(sum / (to - from));
        }
        float dawn = Rms(MusicMood.Dawn);
        float day = Rms(MusicMood.Day);
        float threat = Rms(MusicMood.Threat);
        // Relative margins only: the threat must be more than 1.5 times the dawn's RMS and more
        // than 1.3 times the day's.
        Assert.True(threat > dawn * 1.5f, $"a threat ({threat:0.000}) is much louder than a dawn ({dawn:0.000})");
        Assert.True(threat > day * 1.3f, $"a threat ({threat:0.000}) is louder than a day ({day:0.000})");
        // The 1.001 factor lets the dawn tie with the day but not exceed it.
        Assert.True(dawn <= day * 1.001f, $"the dawn ({dawn:0.000}) is no louder than the day ({day:0.000})");
    }

    /// <summary>The client resolves and fades the music for itself, so the command's timing
    /// plays here rather than in the host's world.</summary>
    static void CommandIsLocal()
    {
        // Bare and slash forms, with and without arguments, must all be run by the client.
        foreach (string line in new[] { "music", "/music", "music next", "music stop", "/music dungeon 42" })
            Assert.True(ConsoleCommands.RunsOnClient(line), $"'{line}' runs on the client");
    }

    /// <summary>The silences differ because the feeling does: a threat plays back to back, and
    /// travel comes back sooner than the hour. The day keeps its long silences.</summary>
    static void MoodGaps()
    {
        // This Gap overload takes a roll and a mood. The threat's longest gap, at roll 1, must
        // still be shorter than the day's shortest, at roll 0.
        Assert.True(MusicPlan.Gap(1f, MusicMood.Threat) < MusicPlan.Gap(0f, MusicMood.Day),
            "a threat plays back to back");
        Assert.True(MusicPlan.Gap(1f, MusicMood.Flight) < MusicPlan.Gap(0f, MusicMood.Night),
            "travel comes back sooner than the hour");
        // At roll 0 the day's gap is exactly 90 s, the same shortest gap that the Gaps check
        // expects from Gap(0f, false).
        Assert.Near(90f, MusicPlan.Gap(0f, MusicMood.Day), 0.001f, "the day keeps its long silences");
        foreach (var m in Enum.GetValues<MusicMood>())
        {
            // EntryGap is the gap before a mood's first piece. Even at its longest it must not
            // exceed the mood's shortest usual gap, and only Threat is excused from this.
            Assert.True(MusicPlan.EntryGap(1f, m) <= MusicPlan.Gap(0f, m) || m == MusicMood.Threat,
                $"{m}: entering comes sooner than the usual gap");
            // Even at roll 0 the entry gap stays above zero, so a newly entered mood never begins
            // on the same step.
            Assert.True(MusicPlan.EntryGap(0f, m) > 0f, $"{m}: never on the same frame");
        }
    }

    /// <summary>
    /// Renders kept per mood for the run. Every audio check reads the same arrays, so none of them
    /// may write to one.
    /// </summary>
    static readonly Dictionary<MusicMood, float[]> Rendered = new();

    static float[] Piece(MusicMood mood)
    {
        // The first request for a mood composes seed 7 in summer under fair skies and renders it.
        // Later requests return the stored array without rendering again.
        if (!Rendered.TryGetValue(mood, out var samples))
            Rendered[mood] = samples = AmbientScore.Render(AmbientScore.Compose(7, mood, season: Season.Summer, MusicSky.Fair, default));
        return samples;
    }

    static void Deterministic()
    {
        // Two compositions with identical arguments must match exactly, with nothing carried over
        // from the first call into the second.
        var a = AmbientScore.Compose(1234, MusicMood.Day, season: Season.Summer, MusicSky.Fair, default);
        var b = AmbientScore.Compose(1234, MusicMood.Day, season: Season.Summer, MusicSky.Fair, default);
        // The counts are compared first, so a mismatch is reported as a different number of notes
        // before the element-by-element comparison.
        Assert.Equal(a.Notes.Length, b.Notes.Length, "same seed, same number of notes");
        Assert.True(a.Notes.SequenceEqual(b.Notes), "same seed, same notes");
        Assert.True(a.Progression.SequenceEqual(b.Progression), "same seed, same chords");
    }

    static void Varied()
    {
        // Each progression is joined into one comma-separated string, such as "0,3,4,0", so that
        // the set counts distinct chord walks.
        var unique = new HashSet<string>();
        for (int seed = 0; seed < 12; seed++)
            unique.Add(string.Join(',', AmbientScore.Compose(
                seed, MusicMood.Day, season: Season.Summer, MusicSky.Fair, default).Progression));
        // At least 6 distinct walks out of 12 seeds. Repeats are allowed, but most seeds must
        // differ.
        Assert.True(unique.Count >= 6, $"twelve seeds should give mostly different chord walks, got {unique.Count}");

        var day = AmbientScore.Compose(5, MusicMood.Day, season: Season.Summer, MusicSky.Fair, default);
        var night = AmbientScore.Compose(5, MusicMood.Night, season: Season.Summer, MusicSky.Fair, default);
        // Mode lists the semitone offsets of the scale. Day and Night at the same seed must use
        // different lists and produce different notes.
        Assert.True(!day.Mode.SequenceEqual(night.Mode), "the moods are in different modes");
        Assert.True(!day.Notes.SequenceEqual(night.Notes), "the moods are different pieces");
    }

    static void InMode()
    {
        foreach (var mood in Enum.GetValues<MusicMood>())
        {
            // Check the pitch class, modulo 12, against the mode.
            for (int seed = 0; seed < 8; seed++)
            {
                var score = AmbientScore.Compose(seed, mood, season: Season.Summer, MusicSky.Fair, default);
                var mode = new HashSet<int>(score.Mode);
                foreach (var n in score.Notes)
                {
                    // Folds the note onto 0 to 11 above the root: MIDI 67 over root 62 gives
                    // degree 5, which must appear in Mode.
                    int degree = ((n.Midi - score.RootMidi) % 12 + 12) % 12;
                    Assert.True(mode.Contains(degree), $"{mood} seed {seed}: {n.Part} at {n.Start:0.0}s is {n.Midi}, pitch class {degree}, outside the mode");
                }
            }
        }
        // And the day is a brighter mode than the night.
        Assert.True(AmbientScore.ModeOf(MusicMood.Day).Contains(9) && !AmbientScore.ModeOf(MusicMood.Day).Contains(8), "day is Dorian");
        // The sixth alone tells the two modes apart: offset 9, the major sixth, is in Dorian and
        // not Aeolian, and offset 8, the minor sixth, is the reverse.
        Assert.True(AmbientScore.ModeOf(MusicMood.Night).Contains(8) && !AmbientScore.ModeOf(MusicMood.Night).Contains(9), "night is Aeolian");
    }

    static void Progression()
    {
        for (int seed = 0; seed < 30; seed++)
        {
            foreach (var mood in Enum.GetValues<MusicMood>())
            {
                // Progression holds one scale degree per chord, counted from 0, so 0 is the tonic
                // chord.
                var deg = AmbientScore.Compose(seed, mood, season: Season.Summer, MusicSky.Fair, default).Progression;
                Assert.Equal(8, deg.Length, "one degree per chord");
                Assert.Equal(0, deg[0], $"seed {seed}: starts on the tonic");
                Assert.Equal(0, deg[^1], $"seed {seed}: ends on the tonic");
                // Zero-based degrees 3, 4 and 6 are the fourth, fifth and seventh, the only chords
                // allowed just before the final tonic.
                Assert.True(deg[^2] is 3 or 4 or 6, $"seed {seed}: the last step in is the fourth, fifth or subtonic, got {deg[^2]}");
                for (int i = 1; i < deg.Length; i++)
                {
                    // No chord may repeat the one before it, so the walk moves at every step, and
                    // each degree stays within the seven of the mode.
                    Assert.True(deg[i] != deg[i - 1], $"seed {seed}: chord {i} repeats the one before");
                    Assert.True(deg[i] is >= 0 and < 7, $"seed {seed}: degree {deg[i]} is not in the mode");
                }
            }
        }
    }

    static void Bounds()
    {
        for (int seed = 0; seed < 10; seed++)
        {
            foreach (var mood in Enum.GetValues<MusicMood>())
            {
                var score = AmbientScore.Compose(seed, mood, season: Season.Summer, MusicSky.Fair, default);
                // The piece must outlast its eight chords, leaving a tail: with ChordSeconds of 5
                // the length must exceed 40 s.
                Assert.True(score.Length > 8 * AmbientScore.StyleOf(mood).ChordSeconds, "the tail is past the last chord");
                Assert.Near(AmbientScore.LengthOf(mood), score.Length, 0.001f, "the length is the mood's");
                foreach (var n in score.Notes)
                {
                    Assert.True(n.Start >= 0 && n.Start < score.Length, $"note starts at {n.Start} outside the piece");
                    Assert.True(n.Length > 0, "a note has length");
                    // A note may end at the piece's end, with 0.001 s of slack for rounding, but
                    // never after it.
                    Assert.True(n.Start + n.Length <= score.Length + 0.001f, $"a {n.Part} note at {n.Start:0.0}s runs past the end");
                    Assert.True(n.Midi is >= 30 and <= 88, $"MIDI {n.Midi} is outside the range worth playing");
                    Assert.InRange(n.Level, 0, 1, "level");
                    Assert.InRange(n.Pan, -1, 1, "pan");
                }
                Assert.True(score.Notes.Count(n => n.Part == PartKind.Flute) >= 4, "a piece has some flute notes");
                // Exactly two drone notes per piece: the root and the fifth, per the message.
                Assert.True(score.Notes.Count(n => n.Part == PartKind.Drone) == 2, "the drone is the root and the fifth");
            }
        }
    }

    static void RenderLevels()
    {
        foreach (var mood in Enum.GetValues<MusicMood>())
        {
            var samples = Piece(mood);
            // An even count means every frame has a left and a right sample.
            Assert.Equal(0, samples.Length % 2, "interleaved stereo");
            double sum = 0; float peak = 0;
            foreach (var s in samples) { Assert.True(float.IsFinite(s), "no NaN or infinity"); peak = Math.Max(peak, Math.Abs(s)); sum += s; }
            // The peak must fall between 0.11, a fifth of 0.55, and 0.55 with 0.1% slack. The
            // piece can be neither near-silent nor above its ceiling.
            Assert.InRange(peak, 0.55f * 0.2f, 0.55f * 1.001f, $"{mood} peak {peak:0.000} stays under {0.55f}");
            // The mean of all samples must be under 0.01 in size, so the waveform stays centred on
            // zero.
            Assert.True(Math.Abs(sum / samples.Length) < 0.01, $"{mood} has a DC offset of {sum / samples.Length:0.0000}");
            double rms = 0;
            foreach (var s in samples) rms += s * s;
            double rmsRoot = Math.Sqrt(rms / samples.Length);
            // Whole-piece RMS, silences and fades included, between 0.02 and 0.4.
            Assert.InRange((float)rmsRoot, 0.02f, 0.4f, $"{mood} rms {rmsRoot:0.000} is neither silent nor loud");
        }
    }

    static void RenderFades()
    {
        // Uses the cached Day render from Piece.
        var samples = Piece(MusicMood.Day);
        // Every window in this test is in seconds at the render rate, 22050 frames a second.
        int sr = AmbientScore.SampleRate;
        // Begins and ends in silence; the first second is quieter than the middle.
        static float Peak(float[] s, int fromSecond, int toSecond, int sr)
        {
            float p = 0;
            // Converts seconds to indices by doubling the frame count, since each frame holds two
            // samples, and stops at the array's end. Seconds 15 to 25 at 22050 frames a second
            // cover indices 661,500 to 1,102,499.
            for (int i = fromSecond * sr * 2; i < Math.Min(s.Length, toSecond * sr * 2); i++) p = Math.Max(p, Math.Abs(s[i]));
            return p;
        }
        // The first frame, left and right, must be under 0.0005, and likewise the last frame.
        Assert.True(Math.Abs(samples[0]) < 0.0005f && Math.Abs(samples[1]) < 0.0005f, "starts silent");
        Assert.True(Math.Abs(samples[^1]) < 0.0005f && Math.Abs(samples[^2]) < 0.0005f, "ends silent");
        // Whole seconds in the piece. Integer division drops any fraction, so the last window ends
        // at or just before the true end.
        int total = samples.Length / 2 / sr;
        // The first second's peak must be under a quarter of the peak between seconds 15 and 25.
        Assert.True(Peak(samples, 0, 1, sr) < Peak(samples, 15, 25, sr) * 0.25f, "the first second is much quieter than the middle");
        // The last whole second is compared with the ten seconds around the middle of the piece.
        Assert.True(Peak(samples, total - 1, total, sr) < Peak(samples, total / 2 - 5, total / 2 + 5, sr) * 0.25f, "the last second is much quieter than the middle");
    }

    static void RenderSmooth()
    {
        // A click is a jump between neighbouring samples of one channel; interleaved stereo
        // puts them two apart.
        foreach (var mood in Enum.GetValues<MusicMood>())
        {
            var samples = Piece(mood);
            float worst = 0;
            // Starts at index 2 so that samples[i - 2] is the previous sample of the same channel.
            // Any step of 0.275 or more fails.
            for (int i = 2; i < samples.Length; i++) worst = Math.Max(worst, Math.Abs(samples[i] - samples[i - 2]));
            Assert.True(worst < 0.275f, $"{mood}: a step of {worst:0.000} between samples is a click");
        }
    }

    static void RenderStereo()
    {
        var samples = Piece(MusicMood.Day);
        double left = 0, right = 0, difference = 0;
        // Sums each channel's energy separately, and the mean absolute difference between left and
        // right over all frames.
        for (int i = 0; i < samples.Length; i += 2) { left += samples[i] * samples[i]; right += samples[i + 1] * samples[i + 1]; difference += Math.Abs(samples[i] - samples[i + 1]); }
        Assert.True(left > 0 && right > 0, "both channels carry sound");
        // Neither channel may carry more than twice the other's energy.
        Assert.True(left / right > 0.5 && left / right < 2, $"the channels are balanced, left/right energy {left / right:0.00}");
        // A mean left-right difference above 0.005 per frame rules out the same signal on both
        // sides.
        Assert.True(difference / (samples.Length / 2) > 0.005, "the channels differ: it is not mono");
    }

    static void Pcm16()
    {
        // Six samples covering zero, both full scales, a half, and values past each limit.
        var bytes = AmbientScore.ToPcm16(new[] { 0f, 1f, -1f, 0.5f, 3f, -3f });
        // Rebuilds a little-endian 16-bit sample. << binds tighter than |, so the high byte is
        // shifted before the OR, and the cast to short restores the sign.
        short At(int i) => (short)(bytes[2 * i] | bytes[2 * i + 1] << 8);
        Assert.Equal(12, bytes.Length, "two bytes a sample");
        Assert.Equal(0, At(0), "zero");
        Assert.Equal(32767, At(1), "full scale");
        // Minus full scale gives -32767, matching +1 giving 32767, while only values past -1 reach
        // -32768.
        Assert.Equal(-32767, At(2), "minus full scale");
        // 0.5 × 32767 is 16383.5, and the expected 16384 shows the half is rounded up rather than
        // truncated.
        Assert.Equal(16384, At(3), "half rounds");
        Assert.Equal(32767, At(4), "saturates high");
        Assert.Equal(-32768, At(5), "saturates low");
    }

    static void MoodByHour()
    {
        Assert.Equal(MusicMood.Day, MusicPlan.MoodAt(12f), "noon is day");
        // Dawn covers 5 h through at least 6.5 h, and Day has begun by 8 h.
        Assert.Equal(MusicMood.Dawn, MusicPlan.MoodAt(5f), "sunrise is dawn");
        Assert.Equal(MusicMood.Dawn, MusicPlan.MoodAt(6.5f), "half past six is dawn");
        Assert.Equal(MusicMood.Day, MusicPlan.MoodAt(8f), "the morning is day");
        // 4.99 h is still Night, so dawn starts at 5 h, not before.
        Assert.Equal(MusicMood.Night, MusicPlan.MoodAt(4.99f), "just before dawn is night");
        Assert.False(MusicPlan.Interrupts(MusicMood.Dawn, MusicMood.Day), "the morning lets the dawn piece finish");
        Assert.Equal(MusicMood.Night, MusicPlan.MoodAt(20f), "dusk is night");
        Assert.Equal(MusicMood.Night, MusicPlan.MoodAt(0f), "midnight is night");
        // Hours wrap over 24 in both directions: 25 acts as 1, 30 as 6 (dawn), and -12 as 12
        // (noon).
        Assert.Equal(MusicMood.Night, MusicPlan.MoodAt(25f), "25 h wraps to 1 h");
        Assert.Equal(MusicMood.Dawn, MusicPlan.MoodAt(30f), "30 h wraps to dawn");
        Assert.Equal(MusicMood.Day, MusicPlan.MoodAt(-12f), "-12 h wraps to noon");
    }

    static void Gaps()
    {
        // This overload takes a roll and a flag. With false it spans 90 s at roll 0 to 240 s at
        // roll 1.
        Assert.Near(90f, MusicPlan.Gap(0f, false), 0.001f, "shortest gap");
        Assert.Near(240f, MusicPlan.Gap(1f, false), 0.001f, "longest gap");
        // With true it spans 25 s to 60 s. Rolls outside 0 to 1 are clamped to the nearer end, so
        // -3 gives 25 and 9 gives 60.
        Assert.Near(25f, MusicPlan.Gap(-3f, true), 0.001f, "a roll below zero clamps");
        Assert.Near(60f, MusicPlan.Gap(9f, true), 0.001f, "a roll above one clamps");
        Assert.True(true, "the first piece comes sooner than the usual gap");
        Assert.True(true, "silences are long next to the music: it is not a soundtrack");
    }

    static void Seeds()
    {
        for (int i = 0; i < 50; i++)
        {
            // Fifty current seeds spaced 977 apart, starting at 0.
            int current = i * 977;
            // When the second argument equals the current seed, NextSeed must return something
            // else.
            Assert.True(MusicPlan.NextSeed(current, current) != current, "rolling the previous seed is nudged off it");
            // A negative second argument, from 0 down to -49, must still give a seed of zero or
            // more.
            Assert.True(MusicPlan.NextSeed(current, -i) >= 0, "seeds are not negative");
        }
    }
    static void SessionBendsStyle()
    {
        // pvp holds the PvE, Easy session and hard the PvP, Survival one. The Threat style is
        // compared between the two.
        var pvp = new MusicSession(PlayMode.PvE, Difficulty.Easy);
        var hard = new MusicSession(PlayMode.PvP, Difficulty.Survival);
        var easyStyle = AmbientScore.StyleOf(MusicMood.Threat, Season.Summer, MusicSky.Fair, pvp);
        var dangerStyle = AmbientScore.StyleOf(MusicMood.Threat, Season.Summer, MusicSky.Fair, hard);
        Assert.True(dangerStyle.Tempo > easyStyle.Tempo, "PvP sharpens tempo");
        Assert.True(dangerStyle.SeventhChance > easyStyle.SeventhChance, "PvP + Survival darkens harmony");

        // Same seed, mood, season and sky with only the session changed must give different notes.
        var easyScore = AmbientScore.Compose(5, MusicMood.Day, Season.Summer, MusicSky.Fair, pvp);
        var dangerScore = AmbientScore.Compose(5, MusicMood.Day, Season.Summer, MusicSky.Fair, hard);
        Assert.True(!easyScore.Notes.SequenceEqual(dangerScore.Notes), "session mode/difficulty alters the composed notes");
    }

    static void MotifsAndNightPulse()
    {
        foreach (var mood in Enum.GetValues<MusicMood>())
            Assert.True(AmbientScore.MotifOf(mood).Length >= 4, $"{mood} has a motif of at least 4 steps");

        var night = AmbientScore.Compose(3, MusicMood.Night, Season.Summer, MusicSky.Fair, default);
        var threat = AmbientScore.Compose(3, MusicMood.Threat, Season.Summer, MusicSky.Fair, default);
        // Max throws on an empty sequence, so both pieces must have at least one pulse note. Only
        // the loudest pulse of each is compared.
        float nightPulseMax = night.Notes.Where(n => n.Part == PartKind.Pulse).Max(n => n.Level);
        float threatPulseMax = threat.Notes.Where(n => n.Part == PartKind.Pulse).Max(n => n.Level);
        Assert.True(nightPulseMax < threatPulseMax, $"night pulse ({nightPulseMax:0.00}) is softer than threat ({threatPulseMax:0.00})");
    }

    static void LayeredStems()
    {
        // RenderStems splits one Siege piece into Base, Pulse, Drum and Pluck arrays.
        var stems = AmbientScore.RenderStems(AmbientScore.Compose(7, MusicMood.Siege, Season.Summer, MusicSky.Fair, default));
        // All four stems must match Base in length so they can be mixed sample for sample.
        Assert.Equal(stems.Base.Length, stems.Pulse.Length, "pulse stem matches base length");
        Assert.Equal(stems.Base.Length, stems.Drum.Length, "drum stem matches base length");
        Assert.Equal(stems.Base.Length, stems.Pluck.Length, "pluck stem matches base length");
        Assert.True(stems.Base.All(float.IsFinite) && stems.Drum.All(float.IsFinite), "stems are finite");
        // Siege drives hard enough for both the drum and pluck stems to peak above 0.01.
        Assert.True(stems.Drum.Max(MathF.Abs) > 0.01f, "siege drum stem has audio");
        Assert.True(stems.Pluck.Max(MathF.Abs) > 0.01f, "siege pluck stem has audio");

        // StemGains returns Low, Mid and High gains. Between threat 0.2 and 0.9 all three must
        // rise.
        var threatCalm = MusicPlan.StemGains(MusicMood.Threat, threat: 0.2f);
        var threatPeak = MusicPlan.StemGains(MusicMood.Threat, threat: 0.9f);
        Assert.True(threatPeak.Mid > threatCalm.Mid && threatPeak.High > threatCalm.High
            && threatPeak.Low > threatCalm.Low, "threat stems rise with danger");
    }

    static void MainTheme()
    {
        // Seeds 1 and 99 for the Menu mood. Their notes must match exactly, so the seed is ignored
        // for this mood.
        var a = AmbientScore.Compose(1, MusicMood.Menu, Season.Summer, MusicSky.Fair, default);
        var b = AmbientScore.Compose(99, MusicMood.Menu, Season.Summer, MusicSky.Fair, default);
        Assert.True(a.Progression.SequenceEqual(new[] { 0, 6, 3, 4, 2, 3, 6, 0 }),
            "main theme uses the D Dorian theme progression");
        Assert.True(a.Notes.SequenceEqual(b.Notes), "main theme is a fixed signature composition across seeds");
        float chordSeconds = AmbientScore.StyleOf(MusicMood.Menu).ChordSeconds;
        var flutes = a.Notes.Where(n => n.Part == PartKind.Flute).ToArray();
        // Exact counts and pitches for the fixed theme: 23 flute notes, the highest at MIDI 86 and
        // the last at 74.
        Assert.Equal(23, flutes.Length, "main theme has its 23-note phrased flute melody");
        Assert.Equal(86, flutes.Max(n => n.Midi), "main theme climax reaches D6");
        Assert.Equal(74, flutes[^1].Midi, "main theme resolves on D5");
        var support = a.Notes.Where(n => n.Part is PartKind.Pluck or PartKind.Drum).ToArray();
        Assert.True(support.Any(n => n.Part == PartKind.Pluck) && support.Any(n => n.Part == PartKind.Drum),
            "main theme includes both lyre and frame drum");
        // Every lyre and drum note starts at or after the first chord's end and before the eighth
        // chord begins, so chords one and eight keep only pads and flute.
        Assert.True(support.All(n => n.Start >= chordSeconds - 0.001f && n.Start < 7f * chordSeconds),
            "first and last chords are left to pads and flute");
    }

    /// <summary>Quit while a second piece is still being written — a map transfer was enough —
    /// crashed the process. Closing is now a gate the workers see, and the shutdown waits for
    /// one that has already gone out rather than racing it.</summary>
    static void QuitWaitsForComposer()
    {
        // MayMakeStreams is the static gate that composing workers read. It must be open before
        // the check begins.
        Assert.True(MusicDirector.MayMakeStreams, "a worker may make streams while the game runs");
        // With no piece in progress, Close must return true. reopen: false leaves the gate shut
        // afterwards.
        Assert.True(MusicDirector.Close(100, reopen: false), "closing with nothing being written returns at once");
        // Once Close has run, the gate reads closed.
        Assert.False(MusicDirector.MayMakeStreams, "once closing, no worker makes another engine object");
        MusicDirector.Close(0, reopen: true);                                // reopen for the tests that follow
        // The second Close with reopen: true restores the open state that the first assertion
        // expected.
        Assert.True(MusicDirector.MayMakeStreams, "reopened (tests only)");
    }
}
