using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Net;
using Zalteno.Core.Vehicles;
using Zalteno.Core.World;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Realms;
using Zalteno.Core.World.Roots;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Audio;

/// <summary>
/// Composes the score and plays it. All of the musical judgement lives in
/// the pure halves - <see cref="MusicConductor"/> decides when, and
/// <see cref="MusicPlan"/> decides which mood - so this node only senses
/// the game, renders audio off the frame loop, and crossfades streams.
///
/// Every piece is rendered on <see cref="Task.Run(Action)">a task</see>
/// and played when it lands.
/// </summary>
[ScriptPath("res://Core/Audio/MusicDirector.cs")]
public sealed partial class MusicDirector : Node
{
    public const string NodeName = "MusicDirector";

    /// <summary>Radius, in metres, of the hostilities the score answers to.</summary>
    public const float ThreatRadius = 20f;

    public const float CruiseSpeed = 12f;

    /// <summary>Speed, in metres per second, taken for sailing.</summary>
    public const float SailSpeed = 2.5f;

    /// <summary>Default fade, in seconds, for a piece being faded out.</summary>
    public const float CrossFadeSeconds = 4f;

    /// <summary>The running director, or null before it is readied.</summary>
    public static MusicDirector Instance { get; private set; }

    private AudioStreamPlayer _player;
    private AudioStreamPlayer _stemPulse;       // the arpeggio
    private AudioStreamPlayer _stemDrum;
    private AudioStreamPlayer _stemPluck;
    private AudioStreamPlayer _outgoing;        // the piece being faded out
    private float _outLeft;
    private float _outTotal = CrossFadeSeconds;
    private float _outFrom;
    private bool _handover;                     // the queued piece follows a fade-out

    private readonly RandomNumberGenerator _rng = new();
    private MusicConductor _conductor = new(0);
    private MusicSituation _situation = MusicSituation.Calm(12f);
    private bool _loading;

    private Task<RenderedPiece> _rendering;
    private MusicMood _renderingMood;
    private int _lastSeed;

    private bool _wasInWorld;
    private float _fadeLeft;
    private float _fadeTotal;
    private float _senseTimer;
    private float _threat;

    // Live stem gains, linear, eased towards the plan's mix.
    private float _pulseGain;
    private float _drumGain;
    private float _pluckGain;
    private bool _hasStems;

    // The live stream's score, for STATUS.
    private Score _score;

    /// <summary>
    /// True while the game is loading. No new piece is composed or played,
    /// and any piece already composing when the flag rises is dropped; the
    /// current piece fades out over <paramref name="fadeSeconds"/>.
    /// </summary>
    public void SetLoading(bool loading, float fadeSeconds = 0.45f)
    {
        // A repeated call with the same value does nothing, so a second loading call cannot
        // restart the fade.
        if (_loading == loading) return;
        _loading = loading;

        // Leaving the loading state changes nothing else; composing simply resumes next frame.
        if (!loading) return;

        // Clearing _rendering drops the task's result; the task runs on but nothing reads it.
        _rendering = null; _handover = false;
        _fadeLeft = 0f; _score = null;
        CrossFadeOut(fadeSeconds);

        // The conductor still has a score playing in its head; end it so it
        // does not wait out a piece that will never be heard.
        if (_conductor.Playing is not null) _conductor.Ended();
    }

    /// <summary>
    /// Whether this director may still make audio streams, i.e. whether
    /// <see cref="Close"/> has not shut the gate.
    /// </summary>
    internal static bool MayMakeStreams { get { lock (Gate) return !_closing; } }

    /// <summary>
    /// Shuts the gate on new pieces and waits for any piece still being
    /// rendered, up to <paramref name="timeoutMs"/>. Returns true if nothing
    /// is still running.
    /// </summary>
    internal static bool Close(int timeoutMs = 3000, bool reopen = false)
    {
        Task[] pending;
        lock (Gate)
        {
            _closing = true;
            // Finished renders are pruned so the snapshot holds only work Close must wait for.
            InFlight.RemoveAll(t => t.IsCompleted);
            pending = InFlight.ToArray();
        }

        // True only if nothing is still rendering. False after the timeout,
        // after which the caller must assume it is still running.
        bool closed;
        try
        {
            // WaitAll returns false on timeout and throws only once every task has finished, so an
            // exception still means nothing is running.
            closed = pending.Length == 0 || Task.WaitAll(pending, timeoutMs);
        }
        catch (AggregateException)
        {
            // Every task has finished; some were cancelled by the gate.
            closed = true;
        }

        // A caller that must listen again may reopen the gate once the
        // renders have settled.
        if (reopen) lock (Gate) _closing = false;

        return closed;
    }

    // Renders in flight, and the gate that stops new ones once closing.
    private static readonly List<Task> InFlight = new();
    private static readonly object Gate = new();
    private static bool _closing;

    // The stem layer is null for the whole triple when the mood is not layered.
    private readonly record struct RenderedPiece(
        Score Score, AudioStreamWav Main, AudioStreamWav Pulse, AudioStreamWav Drum, AudioStreamWav Pluck);

    /// <summary>
    /// Busy covers both a piece still being rendered and one that is audible.
    /// </summary>
    public bool Busy => _rendering is not null || (_player?.Playing ?? false);

    public override void _Ready()
    {
        Instance = this;
        _rng.Randomize();
        // The conductor is seeded from the randomized generator so each run times its pieces
        // differently.
        _conductor = new MusicConductor((int)_rng.Randi());
        _conductor.ResetForMenu();

        _player = NewPlayer("Piece", main: true);
        _stemPulse = NewPlayer("StemPulse", main: false);
        _stemDrum = NewPlayer("StemDrum", main: false);
        _stemPluck = NewPlayer("StemPluck", main: false);
        _outgoing = NewPlayer("Outgoing", main: true);
    }

    private AudioStreamPlayer NewPlayer(string name, bool main)
    {
        var p = new AudioStreamPlayer { Name = name, Bus = "Music" };
        // Only the player that currently holds the live piece may end it; once it is swapped into
        // the outgoing slot, or while a handover is pending, its Finished must not tell the
        // conductor the piece ended.
        if (main) p.Finished += () => { if (p == _player && !_handover) OnFinished(); };
        AddChild(p);
        return p;
    }

    public override void _ExitTree()
    {
        if (Instance == this)
        {
            // Only the live director clears the instance and waits on renders; a stale one leaves
            // both alone.
            Instance = null;
            // Quitting while a piece is still being rendered is possible.
            if (!Close()) GD.PrintErr("[music] a piece was still being written after 3 s at quit");
        }
    }

    public override void _Process(double delta)
    {
        float dt = (float)delta;
        bool inWorld = TimeManager.Instance is not null;

        // Back to the title, or out to a world: reset rather than carry a
        // score from one side of the transition into the other.
        if (!inWorld && _wasInWorld)
        {
            // Leaving the world is a hard stop with no fade; entering one below crossfades the
            // menu piece out.
            StopStems();
            _player?.Stop();
            _outgoing?.Stop();
            _rendering = null; _score = null;
            _fadeLeft = 0f; _outLeft = 0f; _handover = false;
            _conductor.ResetForMenu();
        }
        else if (inWorld && !_wasInWorld)
        {
            StopStems();
            _rendering = null; _handover = false;
            CrossFadeOut();
            _score = null;
            _fadeLeft = 0f;
            _conductor.Reset();
        }
        _wasInWorld = inWorld;

        // The outgoing piece fades from the level it was playing at.
        if (_outLeft > 0f && _outgoing is not null)
        {
            _outLeft -= dt;
            if (_outLeft <= 0f) { _outgoing.Stop(); _outLeft = 0f; }
            else
            {
                float t = 1f - _outLeft / _outTotal;
                // Equal-power curve on linear gain: halfway through, t = 0.5 and the level is
                // cos(pi/4), about 0.707 of where it started.
                float db = (float)(_outFrom * Mathf.Cos(Mathf.Pi / 2.0 * t));
                // The floor of 0.0001 is -80 dB, so a zero gain never becomes negative infinity
                // decibels.
                _outgoing.VolumeDb = Mathf.LinearToDb(Mathf.Max(db, 0.0001f));
            }
        }

        // While loading, nothing new is composed or played.
        if (_loading) return;

        if (inWorld)
            _situation = Sense(dt);
        else
        {
            // The menu has no game state to sense, but the session is still read so the score
            // knows the mode and difficulty.
            _situation = MusicSituation.Calm(12f) with { Session = ReadSession() };
        }
        var mood = inWorld
            ? MusicPlan.Choose(_situation)
            : MusicMood.Menu;

        // The piece being written to audio, once made ready on its thread.
        if (_rendering is { IsCompleted: true } done)
        {
            _rendering = null;
            // The handed-over piece played on until now, so its crossfade starts only when the
            // replacement is ready.
            if (_handover) { _handover = false; CrossFadeOut(); }

            if (done.IsFaulted || done.IsCanceled)
            {
                GD.PrintErr($"[music] could not render a piece: {done.Exception?.GetBaseException().Message}");
                _conductor.Ended();
            }
            else if (_conductor.Fading
                     || (!_conductor.Forced && _renderingMood != _conductor.Mood))
            {
                // The score moved on while this one was being written.
                _conductor.Ended();
            }
            else if (_player is not null)
            {
                var (piece, main, pulse, drum, pluck) = done.Result;
                _score = piece;
                _player.Stream = main;
                _player.VolumeDb = 0f;
                _player.Play();
                _hasStems = pulse is not null;
                if (_hasStems)
                {
                    StartStem(_stemPulse, pulse);
                    StartStem(_stemDrum, drum);
                    StartStem(_stemPluck, pluck);
                    // The stems snap to the mix for the moment they start rather than easing up
                    // from silence.
                    var (gp, gd, gk) = MusicPlan.StemGains(_renderingMood, _situation.Threat);
                    _pulseGain = gp; _drumGain = gd; _pluckGain = gk;
                    ApplyStemVolumes(1f);
                }
                else
                {
                    StopStems();
                }
            }
        }

        switch (_conductor.Step(dt, mood))
        {
            case MusicCall.Begin:
                Begin(_conductor.Mood);
                break;
            case MusicCall.Fade:
                if (_player?.Playing == true)
                {
                    _fadeTotal = _fadeLeft = _conductor.FadeSeconds;
                    GD.Print($"[music] fading the {_score?.Mood.ToString().ToLowerInvariant()} piece for {_conductor.Mood.ToString().ToLowerInvariant()}");
                }
                break;
        }

        float fade = 1f;
        if (_fadeLeft > 0f && _player is not null)
        {
            _fadeLeft -= dt;
            if (_fadeLeft <= 0f)
            {
                // Reaching the end of a fade counts as the piece finishing, so the conductor
                // starts its wait.
                StopStems();
                _player.Stop();
                _player.VolumeDb = 0f;
                OnFinished();
                fade = 0f;
            }
            else
            {
                // Linear fade on the main player: with 4 s total and 1 s gone, fade is 0.75, about
                // -2.5 dB.
                fade = _fadeLeft / _fadeTotal;
                _player.VolumeDb = Mathf.LinearToDb(Mathf.Max(fade, 0.0001f));
            }
        }

        // The stems ease towards the mix for the CURRENT threat while the
        // piece plays on.
        if (_hasStems && _player?.Playing == true && _score is not null)
        {
            var (gp, gd, gk) = MusicPlan.StemGains(_score.Mood, _situation.Threat);
            // At 60 frames per second dt is about 0.0167, so each frame closes about 4% of the
            // gap; the cap stops a long frame from overshooting.
            float rate = Math.Min(1f, dt * 2.5f);
            _pulseGain = Mathf.Lerp(_pulseGain, gp, rate);
            _drumGain = Mathf.Lerp(_drumGain, gd, rate);
            _pluckGain = Mathf.Lerp(_pluckGain, gk, rate);
            ApplyStemVolumes(fade);
        }
    }

    /// <summary>
    /// Runs on the render task; it throws instead of letting a finished render make streams once
    /// the gate is shut.
    /// </summary>
    private static void ThrowIfClosing()
    {
        if (!MayMakeStreams)
            throw new OperationCanceledException("the game is quitting");
    }

    /// <summary>
    /// 16-bit stereo at 22050 Hz, so one second of audio is 22050 x 2 x 2 = 88200 bytes.
    /// </summary>
    private static AudioStreamWav WavStream(byte[] pcm) => new()
    {
        Format = AudioStreamWav.FormatEnum.Format16Bits,
        MixRate = 22050,
        Stereo = true,
        Data = pcm,
    };

    // ---- stems -------------------------------------------------------------

    private static void StartStem(AudioStreamPlayer stem, AudioStreamWav stream)
    {
        if (stem is null) return;
        stem.Stream = stream;
        stem.VolumeDb = -80f;          // silent until the poll sails it in
        stem.Play();
    }

    private void StopStems()
    {
        _hasStems = false;
        _stemPulse?.Stop();
        _stemDrum?.Stop();
        _stemPluck?.Stop();
    }

    /// <summary>
    /// Drives each stem to its gain, scaled by the piece's own fade, so the
    /// fade-out takes the stems off with it.
    /// </summary>
    private void ApplyStemVolumes(float masterFade)
    {
        SetStemDb(_stemPulse, _pulseGain * masterFade);
        SetStemDb(_stemDrum, _drumGain * masterFade);
        SetStemDb(_stemPluck, _pluckGain * masterFade);
    }

    private static void SetStemDb(AudioStreamPlayer stem, float linear)
    {
        if (stem is null || !stem.Playing) return;
        stem.VolumeDb = Mathf.LinearToDb(Mathf.Max(linear, 0.0001f));
    }

    private void CrossFadeOut(float seconds = CrossFadeSeconds)
    {
        StopStems();
        if (_player is null || !_player.Playing || _outgoing is null) return;

        _outgoing.Stop();
        (_player, _outgoing) = (_outgoing, _player);
        // Starting from the live level means a piece already fading continues down from where it
        // was instead of jumping back to full.
        _outFrom = Mathf.DbToLinear(_outgoing.VolumeDb);
        // The floor keeps the division in the fade step from ever being by zero.
        _outTotal = Mathf.Max(seconds, 0.01f);
        _outLeft = _outTotal;
        _player.VolumeDb = 0f;
    }

    private void OnFinished()
    {
        StopStems();
        _fadeLeft = 0f;
        _score = null;
        _conductor.Ended();
    }

    // ---- composing ---------------------------------------------------------

    /// <summary>
    /// Reads the game state the score answers to. The threat is re-sensed
    /// every half second; the rest every frame.
    /// </summary>
    private MusicSituation Sense(float dt)
    {
        var time = TimeManager.Instance;
        var weather = WeatherManager.Instance;
        float hour = time?.GetTimeOfDayFloat() ?? 12f;
        var season = time?.CurrentSeason ?? Season.Summer;

        var sky = weather is null ? MusicSky.Fair
            : MusicPlan.SkyOf(weather.AtPlayer.Classify());
        var session = ReadSession();
        var game = GameSession.Current;

        // The siege, the surge and any active contract.
        bool siege = game?.Horde?.IsSieging == true;
        bool surge = game?.Roots?.Surge == SurgeState.Active;
        bool contract = game?.Roots?.AnyContractActive == true;

        var player = PlayerController.Local;
        // With no living player the threat is zeroed and the situation falls back to on-foot, full
        // sanity, outdoors.
        if (player is null || !GodotObject.IsInstanceValid(player) || player.IsDead)
        {
            _threat = 0f;
            return new MusicSituation(hour, season, false, false, MusicTravel.OnFoot,
                0f, 1f, sky, false, contract, siege, surge, session);
        }

        // The threat is re-read every half second; between reads the last value is reused.
        _senseTimer -= dt;
        if (_senseTimer <= 0f)
        {
            _senseTimer = 0.5f;
            _threat = Dread.Around(player, ThreatRadius);
        }

        var pos = player.GlobalPosition;
        bool inDungeon = WorldRuntime.Current?.RealmAt(pos.X, pos.Z) is DungeonRealm;
        // A dungeon takes precedence; a position there is never also counted as a town.
        bool inTown = !inDungeon
            && WorldRuntime.Current?.Field.Civil.SettlementAt(pos.X, pos.Z) is not null;

        var vitals = game?.LocalClient?.Vitals;
        // Sanity as a fraction of the maximum, for example 30 of 60 gives 0.5; the floor of 1
        // keeps a zero maximum from dividing by zero, and no vitals counts as full.
        float sanity = vitals is not null
            ? vitals.CurrentSanity / Mathf.Max(vitals.MaxSanity, 1f) : 1f;
        // Indoors only when more than 60% of the surroundings count as indoor.
        bool indoors = vitals is not null && vitals.IndoorShare > 0.6f;

        // A boat sails above 2.5 m/s in either direction; a helicopter or craft flies only with
        // its engine on and above 12 m/s.
        var travel = player.CurrentSeat?.Vehicle switch
        {
            Boat boat when Mathf.Abs(boat.ForwardSpeed) > SailSpeed => MusicTravel.Sailing,
            Helicopter or Craft when player.CurrentSeat.Vehicle.EngineOn
                && player.CurrentSeat.Vehicle.LinearVelocity.Length() > CruiseSpeed => MusicTravel.Flying,
            _ => MusicTravel.OnFoot,
        };

        return new MusicSituation(hour, season, inDungeon, indoors, travel,
            _threat, sanity, sky, inTown, contract, siege, surge, session);
    }

    /// <summary>
    /// The play mode and difficulty of the current session, as the score may
    /// know it.
    /// </summary>
    private static MusicSession ReadSession()
    {
        var g = GameSession.Current;
        return new MusicSession(g?.Teams?.Rules.Mode ?? default,
            g?.Difficulty ?? DifficultyRules.Active);
    }

    // ---- PLAY use -------------------------------------------------------

    /// <summary>
    /// Composes a piece now, without waiting out the hour, optionally with a
    /// given mood, seed and sky. Used by the PLAY tool. A piece already
    /// playing plays on until the new one is ready, then crossfades.
    /// </summary>
    public string PlayNow(MusicMood? mood = null, int? seed = null, MusicSky? sky = null)
    {
        var choice = mood ?? _conductor.Mood;
        _rendering = null; _fadeLeft = 0f;
        // A handover is needed only when something is audible to hand over from.
        _handover = _player is not null && _player.Playing;

        // The conductor is forced before Begin, so the landing piece is not dropped as a stale
        // mood.
        _conductor.Force(choice);
        Begin(choice, forcedSeed: seed, forcedSky: sky);

        string crossfade = _handover ? "; the current piece plays on until it is ready, then crossfades" : "";
        return $"Composing a {choice.ToString().ToLowerInvariant()} piece for {_situation.Season.ToString().ToLowerInvariant()}, {(sky ?? _situation.Sky).ToString().ToLowerInvariant()} (seed {_lastSeed}){crossfade}.";
    }

    /// <summary>
    /// Stops the score outright - mid-piece, with nothing to come - and
    /// leaves the conductor waiting out a fresh hour.
    /// </summary>
    public string StopNow()
    {
        if (!Busy)
            return $"Nothing is playing; the next {_conductor.Mood.ToString().ToLowerInvariant()} piece is in {Mathf.Max(_conductor.Wait, 0f):0}s.";

        StopStems();
        _player?.Stop(); _outgoing?.Stop();
        _outLeft = 0f; _handover = false;
        _rendering = null;
        // Ending the piece through the conductor leaves it waiting out a fresh interval before the
        // next piece.
        OnFinished();
        return $"Music stopped; the next {_conductor.Mood.ToString().ToLowerInvariant()} piece is in {_conductor.Wait:0}s.";
    }

    private void Begin(MusicMood mood, int? forcedSeed = null, MusicSky? forcedSky = null)
    {
        var season = _situation.Season;
        var sky = forcedSky ?? _situation.Sky;   // a forced climate outlives the re-sense
        var session = _situation.Session;

        // Render on a thread, so no frame pays for the composition.
        Task<RenderedPiece> task;
        // A forced seed bypasses the generator; otherwise each seed is derived from the last one
        // and a fresh random draw.
        int seed = forcedSeed ?? MusicPlan.NextSeed(_lastSeed, (int)_rng.Randi());
        _lastSeed = seed;
        _renderingMood = mood;
        // Checking the gate and adding the task to InFlight under one lock means Close either sees
        // this render in its snapshot or this call sees the gate shut; a render can never start
        // unseen by Close.
        lock (Gate)
        {
            // No new piece may begin once the game is closing; a piece
            // already running re-checks the gate before it hands back.
            if (_closing) return;

            task = Task.Run(() =>
            {
                var score = AmbientScore.Compose(seed, mood, season, sky, session);
                if (AmbientScore.IsLayered(mood))
                {
                    var rendered = AmbientScore.RenderStems(score);
                    var musicPcm = AmbientScore.ToPcm16(rendered.Base);
                    var pulsePcm = AmbientScore.ToPcm16(rendered.Pulse);
                    var drumPcm = AmbientScore.ToPcm16(rendered.Drum);
                    var pluckPcm = AmbientScore.ToPcm16(rendered.Pluck);
                    // Checked after the long render and before building streams, so a piece
                    // finished during quit ends in an exception rather than handing back streams.
                    ThrowIfClosing();
                    return new RenderedPiece
                    {
                        Score = score, Main = WavStream(musicPcm),
                        Pulse = WavStream(pulsePcm),
                        Drum = WavStream(drumPcm),
                        Pluck = WavStream(pluckPcm),
                    };
                }

                var pcm = AmbientScore.ToPcm16(AmbientScore.Render(score));
                ThrowIfClosing();
                return new RenderedPiece { Score = score, Main = WavStream(pcm) };
            });
            InFlight.RemoveAll(t => t.IsCompleted);
            InFlight.Add(task);
        }
        _rendering = task;

        GD.Print($"[music] composing a {mood.ToString().ToLowerInvariant()} piece for {season.ToString().ToLowerInvariant()}, {sky.ToString().ToLowerInvariant()} (seed {seed})");
    }

    // ---- reporting ---------------------------------------------------------

    /// <summary>
    /// What the music is doing, for the STATUS tool and the diagnostics log.
    /// </summary>
    public string Describe()
    {
        if (_loading)
            return "Music: paused (loading)";

        // What the mood WOULD be if the conductor switched now, shown beside
        // the mood in force when the two differ.
        string wouldBe = (TimeManager.Instance is null
            ? MusicMood.Menu : MusicPlan.Choose(_situation)).ToString();
        string inForce = _conductor.Mood.ToString();
        string mood = wouldBe == inForce ? inForce : $"{inForce} -> {wouldBe}";
        string thrt = _situation.Threat > 0f ? $"  threat {_situation.Threat:0.00}" : "";

        if (_rendering is not null)
            return $"Music: composing {_renderingMood} ({_situation.Season}, {_situation.Sky}, seed {_lastSeed})   mood {mood}{thrt}";

        if (_player is not null && _player.Playing && _score is not null)
        {
            float pos = (float)_player.GetPlaybackPosition();
            string fade = _fadeLeft > 0f ? $"  fading {_fadeLeft:0.0}s" : "";
            return $"Music: {_score.Mood} ({_score.Season}, {_score.Sky}, seed {_score.Seed}) {Clock(pos)}/{Clock(_score.Length)}{fade}   mood {mood}{thrt}";
        }
        return $"Music: silent, next {_conductor.Mood} in {Mathf.Max(_conductor.Wait, 0f):0}s   mood {mood}{thrt}";
    }

    /// <summary>
    /// Minutes and zero-padded seconds: 125.7 s reads 2:05.
    /// </summary>
    private static string Clock(float seconds) => $"{(int)seconds / 60}:{(int)seconds % 60:D2}";
}
