using System;

namespace Zalteno.Core.Audio;

/// The music's timing, without a node: settles the wanted mood, asks for a fade when
/// the playing track no longer fits, and otherwise counts down the gap before the
/// next piece begins.
public sealed class MusicConductor
{
    private readonly Random _rng;
    private MusicMood _candidate;
    private float _held;
    /// <summary>
    /// While set, the next Step adopts the wanted mood at once, with no settle time.
    /// </summary>
    private bool _fresh;
    private bool _fading;
    private bool _forced;

    public MusicConductor(int seed)
    {
        _rng = new Random(seed);
        _fresh = true;
    }

    /// The settled mood.
    public MusicMood Mood { get; private set; }

    public MusicMood? Playing { get; private set; }
    /// <summary>
    /// Seconds until the next piece may begin. It is zero until Reset or ResetForMenu, so a Step
    /// before either begins at once.
    /// </summary>
    public float Wait { get; private set; }
    public float FadeSeconds { get; private set; }
    public bool Fading => _fading;
    public bool Forced => _forced;

    /// Marks a track of the given mood as playing by command: it is not faded for a
    /// mood change and plays until it ends.
    public void Force(MusicMood mood)
    {
        _fresh = false;
        _fading = false;
        _forced = true;
        Playing = mood;
    }

    /// Forgets the playing track and starts over with the first-piece delay; the next
    /// step takes its wanted mood as settled.
    public void Reset()
    {
        _fresh = true;
        _fading = false;
        _forced = false;
        _held = 0f;
        Playing = null;
        Wait = MusicPlan.Gap((float)_rng.NextDouble(), true);
    }

    /// Starts over settled on the menu mood, with the menu's entry wait.
    public void ResetForMenu()
    {
        _fresh = true;
        _fading = false;
        _forced = false;
        _held = 0f;
        Mood = _candidate = MusicMood.Menu;
        Playing = null;
        Wait = MusicPlan.EntryGap((float)_rng.NextDouble(), MusicMood.Menu);
    }

    public MusicCall Step(float dt, MusicMood wanted)
    {
        if (_fresh)
        {
            _fresh = false;
            Mood = _candidate = wanted;
            // Only Threat shortens the opening delay. Min means the wait is never lengthened.
            if (wanted == MusicMood.Threat) Wait = Math.Min(Wait, MusicPlan.EntryGap((float)_rng.NextDouble(), wanted));
        }

        if (wanted != Mood)
        {
            // A new candidate restarts the hold clock, so flickering between two moods never
            // settles either.
            if (wanted != _candidate)
            {
                _candidate = wanted;
                _held = 0f;
            }

            _held += dt;
            if (_held >= MusicPlan.Settle(Mood, wanted))
            {
                var from = Mood;
                Mood = wanted;
                _held = 0f;
                // Only with nothing playing and a change that is not between hour moods; a shorter
                // remaining wait is kept.
                if (Playing == null && MusicPlan.Interrupts(from, wanted)) Wait = Math.Min(Wait, MusicPlan.EntryGap((float)_rng.NextDouble(), wanted));
            }
        }
        else
        {
            _candidate = Mood;
            _held = 0f;
        }

        if (Playing is { } playing)
        {
            // The fade is asked for once. Until Ended, later steps return None.
            if (!_fading && !_forced && MusicPlan.Interrupts(playing, Mood))
            {
                _fading = true;
                FadeSeconds = MusicPlan.FadeFor(Mood);
                return MusicCall.Fade;
            }

            return MusicCall.None;
        }

        // The wait counts down only while nothing plays. Without a call to Ended after Begin, no
        // further piece starts.
        Wait -= dt;
        if (Wait > 0f) return MusicCall.None;

        Playing = Mood;
        return MusicCall.Begin;
    }

    public void Ended()
    {
        // A cut track is one that was faded, or whose mood no longer matches the settled one. It
        // gets the short entry wait instead of the full gap.
        var cut = _fading || (Playing != null && Playing != Mood);
        Playing = null;
        _fading = false;
        _forced = false;
        Wait = cut ? MusicPlan.EntryGap((float)_rng.NextDouble(), Mood) : MusicPlan.Gap((float)_rng.NextDouble(), Mood);
    }
}

/// What a step of the conductor asks of the player: nothing, begin the next piece,
/// or fade the one playing out.
public enum MusicCall
{
    None,
    Begin,
    Fade,
}
