/*
 * Keeps a node's outdoor ambience in step with the weather, the sun, the terrain and how far the
 * listener is indoors. Drive turns a weather sample into target decibel levels for looped
 * recordings and into linear levels for synthesized voices. _Process eases each loop's volume
 * toward its target every frame. Each Drive call then has Fill render the synthesized voices into
 * an AudioStreamGenerator, but only for layers whose recording failed to load. Thunder starts a
 * recorded clap and rumble as one-shot players, and the generator rolls a synthesized rumble only
 * when no recorded rumble plays.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Audio;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.World.Weather;

/// <summary>Outdoor ambience for the listener. Looped wind, rain, surf, river and nature recordings
/// fade toward target volumes that the weather, the sun, the terrain and the shelter decide. A stream
/// generator synthesizes every layer that has no recording on this machine, and it also carries the
/// synthesized thunder.</summary>
public sealed partial class WeatherAudio : Node
{
    /// <summary>
    /// Sample rate of the generator stream; Coefficient also uses it to turn a cutoff in hertz into
    /// a filter coefficient.
    /// </summary>
    private const int MixRate = 22050;
    /// <summary>
    /// At 22050 Hz this buffer holds about 7717 stereo frames.
    /// </summary>
    private const float BufferSeconds = 0.35f;
    /// <summary>
    /// Caps one Fill at 4096 frames, about 0.19 s of audio.
    /// </summary>
    private const int MaxFramesPerFill = 4096;
    /// <summary>
    /// Most bubble transients that can sound at once; a new bubble is dropped while all of them are
    /// busy.
    /// </summary>
    private const int BubbleVoices = 16;
    /// <summary>
    /// Seconds between sea-distance probes; CoastalProximity returns the cached loudness in
    /// between.
    /// </summary>
    private const float CoastProbeSeconds = 0.5f;
    private AudioStreamPlayer _windAmbientPlayer;
    private AudioStreamPlayer _windGustPlayer;
    private AudioStreamPlayer _rainLightPlayer;
    private AudioStreamPlayer _rainMediumPlayer;
    private AudioStreamPlayer _rainHeavyPlayer;
    private AudioStreamPlayer _oceanSurfPlayer;
    /// <summary>
    /// True once any river loop loaded; the synthesized river is then silenced and the loops carry
    /// the sound.
    /// </summary>
    private bool _haveRiverLoops;
    private AudioStreamPlayer _owlPlayer;
    /// <summary>
    /// Engine clock of the previous OwlFromRecording call, used to scale the chance of a call by
    /// elapsed time.
    /// </summary>
    private float _lastOwlClock;
    private float _riverSlope;
    private AudioStreamPlayer _player;
    private AudioStreamGeneratorPlayback _playback;
    /// <summary>
    /// One-pole filter states kept between samples and between Fill calls, so the noise has no
    /// jumps at buffer edges.
    /// </summary>
    private float _windLow;
    private float _windLow2;
    private float _rainHigh;
    private float _rainLast;
    private float _thunderLow;
    private float _thunderLow2;
    /// <summary>
    /// Linear levels that Drive sets and Fill reads; each is zeroed when a recording carries that
    /// layer instead.
    /// </summary>
    private float _windLevel;
    private float _rainLevel;
    private float _hiss;
    private float _thunderEnergy;
    private float _birdLevel;
    private float _cricketLevel;
    private float _cricketPhase;
    private float _chirpClock;
    private float _birdPhase;
    private float _birdPan;
    private float _owlLevel;
    private float _frogLevel;
    private float _owlPhase;
    private float _owlPan;
    private float _frogPhase;
    private float _frogPan;
    private float _gullLevel;
    private float _gullPhase;
    private float _gullPan;
    private float _insectLevel;
    private float _insectPhase;
    private float _insectPhase2;
    private float _insectTremoloClock;
    private float _insectSwellClock;
    private float _nextBrookProbe;
    private float _riverLoudness;
    private float _pondLoudness;
    private float _riverLevel;
    private float _pondLevel;
    private float _riverLow;
    private float _riverLow2;
    private float _riverSlow;
    private float _riverFlutter;
    private float _riverRumble;
    private float _pondLow;
    private float _pondLow2;
    private float _pondSlow;
    private float _dripPhase;
    private float _dripPan;
    private float _nextBiomeProbe;
    private float _heightAboveGround;
    private BiomeTable.Biome? _biome;
    private float _coastLoudness;
    private float _nextCoastProbe;
    /// <summary>
    /// Target volumes in dB for the loop players; -80 stands for silence here and in ToDb.
    /// </summary>
    private float _targetWindAmbientDb = -80.0f;
    private float _targetWindGustDb = -80.0f;
    private float _targetRainLightDb = -80.0f;
    private float _targetRainMediumDb = -80.0f;
    private float _targetRainHeavyDb = -80.0f;
    private float _targetOceanSurfDb = -80.0f;
    /// <summary>
    /// Indexed by the RiverSound.Loop value, matching the names given in _Ready.
    /// </summary>
    private readonly AudioStreamPlayer[] _riverPlayers = new AudioStreamPlayer[6];
    /// <summary>
    /// Filled with -80 in _Ready, and later by Drive from the weights RiverSound.Mix is given.
    /// </summary>
    private readonly float[] _riverTargetDb = new float[6];
    private readonly float[] _riverWeights = new float[6];
    /// <summary>
    /// Indexed by the NatureSound.Bed value; a null entry means that bed is synthesized.
    /// </summary>
    private readonly AudioStreamPlayer[] _bedPlayers = new AudioStreamPlayer[6];
    private readonly float[] _bedTargetDb = new float[6];
    private AudioStream[] _owlCalls = Array.Empty<AudioStream>();
    /// <summary>
    /// River character from the last successful probe; the values persist when a probe finds no
    /// river.
    /// </summary>
    private float _riverVariant;
    private float _riverHalfWidth = 4.0f;
    /// <summary>
    /// Default filter coefficients, used until Drive or Thunder computes them from a cutoff.
    /// </summary>
    private float _windCut = 0.05f;
    private float _thunderDecay = 1.0f;
    private float _thunderCut = 0.05f;
    private float _chirpRate = 4.0f;
    /// <summary>
    /// The ages start far past any call length, so no synthesized call is already sounding at
    /// start.
    /// </summary>
    private float _birdAge = 99f;
    private float _birdFreq = 3000f;
    private float _birdLength = 0.1f;
    private float _owlAge = 99f;
    private float _frogAge = 99f;
    private float _frogFreq = 700f;
    private float _gullAge = 99f;
    private float _gullLength = 0.6f;
    private float _gullPitch = 1f;
    /// <summary>
    /// Parallel arrays, one slot per bubble voice; a voice is free while its age is at least its
    /// life, which holds for the zeroed start values.
    /// </summary>
    private readonly float[] _bubAge = new float[BubbleVoices];
    private readonly float[] _bubLife = new float[BubbleVoices];
    private readonly float[] _bubFreq = new float[BubbleVoices];
    private readonly float[] _bubChirp = new float[BubbleVoices];
    private readonly float[] _bubEnv = new float[BubbleVoices];
    private readonly float[] _bubFall = new float[BubbleVoices];
    private readonly float[] _bubPhase = new float[BubbleVoices];
    private readonly float[] _bubPan = new float[BubbleVoices];
    private float _dripAge = 99f;
    private float _dripLength = 0.08f;
    private float _dripFreq = 900f;
    /// <summary>
    /// The fixed seed makes the noise and random choices repeat from run to run for the same
    /// sequence of calls.
    /// </summary>
    private readonly Random _noise = new(24301);

    /// <summary>
    /// Builds the generator first, then one loop player per recording; any recording that fails to
    /// load leaves a null player, which turns on the synthesized fallback for that layer.
    /// </summary>
    public override void _Ready()
    {
        // Called before any player is put on the Ambient bus.
        AudioBuses.Ensure();
        _player = new AudioStreamPlayer
        {
            Name = "Generator",
            Stream = new AudioStreamGenerator { MixRate = MixRate, BufferLength = BufferSeconds },
            VolumeDb = 0.0f,
            Autoplay = false,
            Bus = "Ambient"
        };
        AddChild(_player);
        // The generator must be playing before GetStreamPlayback returns a playback to push frames
        // into.
        _player.Play();
        _playback = _player.GetStreamPlayback() as AudioStreamGeneratorPlayback;
        // While _playback is null, Fill returns at once, so nothing synthesized is heard.
        if (_playback is null)
        {
            GD.PrintErr("WeatherAudio: no generator playback; thunder will be silent.");
        }
        _windAmbientPlayer = CreateLoopPlayer("WindAmbient", "res://Assets/Audio/Weather/wind_ambient_loop.ogg");
        _windGustPlayer = CreateLoopPlayer("WindGust", "res://Assets/Audio/Weather/wind_gust_loop.ogg");
        _rainLightPlayer = CreateLoopPlayer("RainLight", "res://Assets/Audio/Weather/rain_light_loop.ogg");
        _rainMediumPlayer = CreateLoopPlayer("RainMedium", "res://Assets/Audio/Weather/rain_medium_loop.ogg");
        _rainHeavyPlayer = CreateLoopPlayer("RainHeavy", "res://Assets/Audio/Weather/rain_heavy_loop.ogg");
        _oceanSurfPlayer = CreateLoopPlayer("OceanSurf", "res://Assets/Audio/Ambience/ocean_surf_loop.ogg");
        // Targets start silent so loops that did load stay at -80 dB until Drive raises them.
        Array.Fill(_riverTargetDb, -80.0f);
        for (int i = 0; i < 6; i++)
        {
            // River and nature loops start at a random offset, so loops of similar length don't
            // line up.
            _riverPlayers[i] = CreateLoopPlayer($"River{(RiverSound.Loop)i}", RiverSound.Files[i], true);
            _haveRiverLoops |= _riverPlayers[i] is not null;
        }
        Array.Fill(_bedTargetDb, -80.0f);
        for (int i = 0; i < 6; i++)
        {
            _bedPlayers[i] = CreateLoopPlayer($"Nature{(NatureSound.Bed)i}", NatureSound.BedFiles[i], true);
        }
        // Owl calls are one-shot streams picked at random later; files that fail to load are
        // skipped.
        var owlCalls = new List<AudioStream>();
        foreach (var path in SampleBank.FilesIn("res://Assets/Audio/Ambience/Nature/Owl"))
        {
            var stream = GD.Load<AudioStream>(path);
            if (stream is not null)
            {
                owlCalls.Add(stream);
            }
        }
        _owlCalls = owlCalls.ToArray();
        // Without any owl call there is no owl player, and OwlFromRecording leaves the synthesized
        // hoot in charge.
        if (_owlCalls.Length > 0)
        {
            _owlPlayer = new AudioStreamPlayer { Name = "Owl", Bus = "Ambient" };
            AddChild(_owlPlayer);
        }
    }

    /// <summary>
    /// Returns null when the loop is missing, and callers treat null as a signal to synthesize. A
    /// loaded loop starts playing at -80 dB, so it can only fade in.
    /// </summary>
    private AudioStreamPlayer CreateLoopPlayer(string name, string resPath, bool randomStart = false)
    {
        var stream = SampleBank.Loop(resPath);
        if (stream is null)
        {
            GD.Print($"[weather] optional audio loop not found: {resPath}, using procedural fallback");
            return null;
        }
        var player = new AudioStreamPlayer
        {
            Name = name,
            Stream = stream,
            VolumeDb = -80.0f,
            Autoplay = false,
            Bus = "Ambient"
        };
        AddChild(player);
        // A random start lies anywhere in the stream's length; otherwise playback begins at zero.
        player.Play(randomStart ? (float)(_noise.NextDouble() * stream.GetLength()) : 0f);
        return player;
    }

    /// <summary>
    /// Moves volumes at 25 dB per second, so a full fade from -80 to 0 dB takes 3.2 s whatever the
    /// frame rate.
    /// </summary>
    public override void _Process(double delta)
    {
        var rate = (float)delta * 25.0f;
        UpdateVolume(_windAmbientPlayer, _targetWindAmbientDb, rate);
        UpdateVolume(_windGustPlayer, _targetWindGustDb, rate);
        UpdateVolume(_rainLightPlayer, _targetRainLightDb, rate);
        UpdateVolume(_rainMediumPlayer, _targetRainMediumDb, rate);
        UpdateVolume(_rainHeavyPlayer, _targetRainHeavyDb, rate);
        UpdateVolume(_oceanSurfPlayer, _targetOceanSurfDb, rate);
        for (int i = 0; i < _riverPlayers.Length; i++)
        {
            UpdateVolume(_riverPlayers[i], _riverTargetDb[i], rate);
        }
        for (int i = 0; i < _bedPlayers.Length; i++)
        {
            UpdateVolume(_bedPlayers[i], _bedTargetDb[i], rate);
        }
    }

    /// <summary>
    /// Skips missing players and players that have been freed.
    /// </summary>
    private static void UpdateVolume(AudioStreamPlayer player, float targetDb, float rate)
    {
        if (player is null || !GodotObject.IsInstanceValid(player))
        {
            return;
        }
        // MoveToward never overshoots, so the volume settles exactly on the target.
        player.VolumeDb = Mathf.MoveToward(player.VolumeDb, targetDb, rate);
    }

    /// <summary>Sets the ambience for the current weather, gust and listener position. When the
    /// weather is not audible every layer fades to silence.</summary>
    public void Drive(WeatherSample weather, float gust, bool audible = true, Vector3? viewPoint = null)
    {
        // When inaudible, every target drops to silence and every synthesized level is zeroed at
        // once.
        if (!audible)
        {
            _targetWindAmbientDb = -80.0f;
            _targetWindGustDb = -80.0f;
            _targetRainLightDb = -80.0f;
            _targetRainMediumDb = -80.0f;
            _targetRainHeavyDb = -80.0f;
            _targetOceanSurfDb = -80.0f;
            Array.Fill(_riverTargetDb, -80.0f);
            Array.Fill(_bedTargetDb, -80.0f);
            // The owl one-shot is stopped outright rather than faded.
            _owlPlayer?.Stop();
            _windLevel = 0.0f;
            _rainLevel = 0.0f;
            _thunderEnergy = 0.0f;
            _birdLevel = 0.0f;
            _cricketLevel = 0.0f;
            _owlLevel = 0.0f;
            _frogLevel = 0.0f;
            _riverLevel = 0.0f;
            _pondLevel = 0.0f;
            _gullLevel = 0.0f;
            _insectLevel = 0.0f;
            // With every level and the thunder energy at zero, Fill pushes silent frames.
            Fill();
            return;
        }
        // Gust raises the speed by up to half: a speed of 8 with gust 1 gives 12.
        var wind = weather.WindSpeed * (1.0f + gust * 0.5f);
        if (_windAmbientPlayer is not null)
        {
            // At wind 5.8 the ambient level is 0.5, so ToDb(0.35, -3) gives about -12.1 dB.
            var ambient = Mathf.Clamp((wind - 0.8f) / 10.0f, 0.0f, 1.0f);
            _targetWindAmbientDb = ToDb(ambient * 0.7f, -3.0f);
            _windAmbientPlayer.PitchScale = Mathf.Clamp(0.96f + wind * 0.007f, 0.9f, 1.25f);
            // During the special dusk fog the ambient wind is held at least at -24 dB and its
            // pitch drops by 12 percent.
            if (CelestialController.Instance?.IsSpecialDuskFogActive == true)
            {
                _targetWindAmbientDb = Mathf.Max(_targetWindAmbientDb, -24.0f);
                _windAmbientPlayer.PitchScale = Mathf.Clamp(_windAmbientPlayer.PitchScale * 0.88f, 0.78f, 1.15f);
            }
        }
        if (_windGustPlayer is not null)
        {
            // At wind 10 and gust 0.5 the gust level is 0.275 + 0.225 = 0.5, so ToDb(0.4, -2)
            // gives about -10 dB.
            var gustLevel = Mathf.Clamp(Mathf.Max(0.0f, wind - 5.0f) / 10.0f * 0.55f + Mathf.Max(0.0f, gust) * 0.45f, 0.0f, 1.0f);
            // Calm air, meaning wind under 4 with gust under 0.2, silences the gust loop outright.
            _targetWindGustDb = wind < 4.0f && gust < 0.2f ? -80.0f : ToDb(gustLevel * 0.8f, -2.0f);
            _windGustPlayer.PitchScale = Mathf.Clamp(0.92f + wind * 0.01f, 0.85f, 1.3f);
        }
        // Indoors defaults to 0 without a celestial controller; below 0.05 no muffling is applied.
        var indoors = CelestialController.Instance?.Indoors ?? 0.0f;
        if (indoors > 0.05f)
        {
            if (_windAmbientPlayer is not null)
            {
                _targetWindAmbientDb -= 14.0f * indoors;
            }
            if (_windGustPlayer is not null)
            {
                _targetWindGustDb -= 18.0f * indoors;
            }
        }
        var rain = weather.RainMmH;
        var snow = weather.SnowMmH;
        // Snow mutes the rain loops once it exceeds 80 percent of the rain: rain 1 with snow 0.85
        // gives 0.23, and snow 2 gives 0.
        var snowFactor = snow > rain * 0.8f ? Mathf.Clamp(1.0f - snow / (rain + 0.1f), 0.0f, 1.0f) : 1.0f;
        if (_rainLightPlayer is not null)
        {
            // Trapezoid envelope: up from 0 to 1.2 mm/h, held to 1.8 mm/h, out by 3.8 mm/h, so the
            // three rain loops cross-fade into each other.
            var rampUp = Mathf.Clamp(rain / 1.2f, 0.0f, 1.0f);
            // At 2.8 mm/h the light level is 1 × 0.5 = 0.5.
            var rampDown = Mathf.Clamp(1.0f - (rain - 1.8f) / 2.0f, 0.0f, 1.0f);
            var light = rampUp * rampDown;
            _targetRainLightDb = ToDb(light * snowFactor * 0.75f, -4.0f);
        }
        if (_rainMediumPlayer is not null)
        {
            // The medium loop rises from 1.2 to 3.0 mm/h, holds until 4.5 and is gone by 7.5; at
            // 2.1 mm/h it sits at 0.5.
            var rampUp = Mathf.Clamp((rain - 1.2f) / 1.8f, 0.0f, 1.0f);
            var rampDown = Mathf.Clamp(1.0f - (rain - 4.5f) / 3.0f, 0.0f, 1.0f);
            var medium = rampUp * rampDown;
            _targetRainMediumDb = ToDb(medium * snowFactor * 0.85f, -5.0f);
        }
        if (_rainHeavyPlayer is not null)
        {
            // The heavy loop ramps from 3.8 to 8 mm/h; at 6 mm/h the level is 0.52, giving about
            // -0.6 dB with the +5 offset.
            var heavy = Mathf.Clamp((rain - 3.8f) / 4.2f, 0.0f, 1.0f);
            _targetRainHeavyDb = ToDb(heavy * snowFactor * 1.0f, 5.0f);
        }
        if (indoors > 0.05f)
        {
            // Fully indoors, the roof cuts 16 dB in dry weather and 10 dB at 8 mm/h or more, so
            // heavy rain still comes through the roof.
            var roof = (10.0f + 6.0f * Mathf.Clamp(1.0f - rain / 8.0f, 0.0f, 1.0f)) * indoors;
            _targetRainLightDb -= roof;
            _targetRainMediumDb -= roof;
            _targetRainHeavyDb -= roof;
        }
        if (_oceanSurfPlayer is not null)
        {
            // Proximity at or below 0.02 silences the surf. Otherwise wind lifts the wave level,
            // for example by a factor of 0.85 at wind 10.
            var proximity = CoastalProximity(viewPoint);
            var wave = proximity * Mathf.Clamp(0.5f + wind * 0.035f, 0.0f, 1.0f);
            _targetOceanSurfDb = proximity <= 0.02f ? -80.0f : ToDb(wave * 0.75f, -3.5f);
            _oceanSurfPlayer.PitchScale = Mathf.Clamp(0.95f + wind * 0.005f, 0.9f, 1.15f);
        }

        // Without a celestial controller the sun is taken as 45 degrees above the horizon.
        var sun = CelestialController.Instance?.SunAltitudeDegrees ?? 45.0f;
        // Engine time in seconds; it drives the biome, brook, coast and owl throttles.
        var clock = (float)Time.GetTicksMsec() / 1000f;
        // The biome and the height above ground are probed four times a second. A missing view
        // point is probed at the origin.
        if (clock >= _nextBiomeProbe)
        {
            _nextBiomeProbe = clock + 0.25f;
            var view = viewPoint ?? Vector3.Zero;
            var world = WorldRuntime.Current;
            _biome = world?.BiomeAt((float)view.X, (float)view.Z);
            // Height above ground is never negative; without a world it is 0.
            _heightAboveGround = world is null ? 0f : Mathf.Max(0f, (float)(view.Y - world.Field.Height((float)view.X, (float)view.Z)));
        }
        // Each bed's level is stored before BedFromRecording decides whether a loop or the
        // generator plays it.
        var bed = NatureBeds.Of(sun, weather.TemperatureC, rain, wind, indoors, _biome, _heightAboveGround);
        _birdLevel = bed.Birds;
        _cricketLevel = bed.Crickets;
        _owlLevel = bed.Owls;
        _frogLevel = bed.Frogs;
        _insectLevel = bed.Insects;
        // Gulls take the coastal proximity cached by the ocean probe above, so the second call
        // here does not probe again inside the throttle window.
        _gullLevel = NatureBeds.Seabirds(sun, CoastalProximity(viewPoint), rain, wind, indoors, _heightAboveGround);
        var (river, pond) = BrookLevels(viewPoint, _heightAboveGround);
        // Fully indoors, water keeps 30 percent of its level.
        river *= 1f - 0.7f * indoors;
        _pondLevel = pond * (1f - 0.7f * indoors);

        // With river loops, the RiverSound.Mix result scales each loop by its entry in
        // _riverWeights.
        if (_haveRiverLoops)
        {
            var season = TimeManager.Instance?.CurrentSeason ?? Season.Summer;
            var loops = RiverSound.Mix(_riverHalfWidth, _riverSlope, season, sun, rain, _riverVariant, _riverWeights);
            for (int i = 0; i < _riverTargetDb.Length; i++)
            {
                // A missing loop stays silent, so its weight does not leak into the other loops.
                _riverTargetDb[i] = _riverPlayers[i] is null ? -80.0f : ToDb(_riverWeights[i] * river * loops * 0.85f, -3.0f);
            }
            // The synthesized river is silenced so it does not double the loops.
            _riverLevel = 0f;
        }
        else
        {
            _riverLevel = river;
        }
        // Cricket chirp rate follows the temperature.
        _chirpRate = NatureBeds.ChirpRate(weather.TemperatureC);
        // These calls come after every level is set, because each one zeroes the level it hands to
        // a recording.
        BedFromRecording(NatureSound.Bed.Crickets, ref _cricketLevel);
        BedFromRecording(NatureSound.Bed.Birds, ref _birdLevel);
        BedFromRecording(NatureSound.Bed.Gulls, ref _gullLevel);
        BedFromRecording(NatureSound.Bed.Frogs, ref _frogLevel);
        BedFromRecording(NatureSound.Bed.Insects, ref _insectLevel);
        BedFromRecording(NatureSound.Bed.Pond, ref _pondLevel);
        // Runs after the bed levels are set, because it reads _owlLevel and may zero it.
        OwlFromRecording(clock);

        // Fallback wind grows with the square root of speed above 1.5: wind 10 gives 0.26, and its
        // cutoff of about 400 Hz gives a coefficient near 0.108.
        if (_windAmbientPlayer is null) // synthesized fallback below
        {
            _windLevel = Mathf.Clamp(Mathf.Sqrt(Mathf.Max(wind - 1.5f, 0.0f)) * 0.09f, 0.0f, 0.5f);
            _windCut = Coefficient(Mathf.Lerp(90.0f, 900.0f, Mathf.Clamp(wind / 26.0f, 0.0f, 1.0f)));
        }
        else
        {
            _windLevel = 0f;
        }
        // At 4 mm/h the fallback rain level is 0.24 with hiss 0.71; when snow outweighs rain it
        // keeps only 5 percent.
        if (_rainLightPlayer is null) // synthesized fallback below
        {
            _rainLevel = Mathf.Clamp(Mathf.Sqrt(rain) * 0.12f, 0.0f, 0.5f) * (snow > rain ? 0.05f : 1.0f);
            _hiss = 1f - Mathf.Clamp(rain / 14.0f, 0.0f, 0.75f);
        }
        else
        {
            _rainLevel = 0f;
        }
        // Fill runs once per Drive call and tops up the generator with whatever frames it can
        // take.
        Fill();
    }

    /// <summary>How loud the nearest river and the nearest pond are at the listener. The water is
    /// probed twice a second and the result fades with the height above ground.</summary>
    private (float River, float Pond) BrookLevels(Vector3? viewPoint, float heightAboveGround)
    {
        // Returns silence without a world or a view point, and leaves the cached loudness
        // untouched.
        var world = WorldRuntime.Current;
        if (world is null || !viewPoint.HasValue)
        {
            return (0f, 0f);
        }
        var clock = (float)Time.GetTicksMsec() / 1000f;
        // The probe runs only every half second; in between, the cached loudness is reused and
        // only the height fade is applied anew.
        if (clock >= _nextBrookProbe)
        {
            _nextBrookProbe = clock + 0.5f;
            // Above 80 m no water is probed and both levels drop to zero.
            if (heightAboveGround > 80f)
            {
                _riverLoudness = 0f;
                _pondLoudness = 0f;
            }
            else
            {
                var field = world.Field;
                // A river needs its nearest point, because its width and slope are read there.
                var distance = BrookProximity.Nearest(
                    (x, z) => FreshWaterAt(field, x, z, true), (float)viewPoint.Value.X, (float)viewPoint.Value.Z,
                    out var nearestX, out var nearestZ);
                _riverLoudness = BrookProximity.Loudness(distance);
                // An infinite distance means no river was found, and the previous character values
                // are kept.
                if (float.IsFinite(distance)
                    && WaterLevel.RiverCharacterAt(
                        field, nearestX, nearestZ,
                        out var halfWidth, out var slope))
                {
                    _riverHalfWidth = halfWidth;
                    _riverSlope = slope;
                    _riverVariant = RiverSound.VariantAt(nearestX, nearestZ);
                }
                // Ponds need only a distance, since nothing else about them is read.
                _pondLoudness = BrookProximity.Loudness(BrookProximity.Distance(
                    (x, z) => FreshWaterAt(field, x, z, false), (float)viewPoint.Value.X, (float)viewPoint.Value.Z));
            }
        }
        // The fade uses the current height on every call, not the height at probe time.
        var fade = NatureBeds.GroundFade(heightAboveGround);
        return (_riverLoudness * fade, _pondLoudness * fade);
    }

    /// <summary>
    /// A point counts when WaterLevel.At reports water, the returned level exceeds 0.3, and the
    /// river flag matches the kind being sought.
    /// </summary>
    private static bool FreshWaterAt(TerrainField field, float x, float z, bool river)
    {
        return WaterLevel.At(field, x, z, field.Height(x, z), out var level, out var isRiver)
            && level > 0.3f && isRiver == river;
    }

    /// <summary>How close the listener is to the sea, re-probed twice a second. Without a world it
    /// falls off with the height of the ear alone.</summary>
    private float CoastalProximity(Vector3? viewPoint)
    {
        // With no view point, the ear is placed 2 m above the origin.
        var ear = viewPoint ?? new Vector3(0f, 2f, 0f);
        var world = WorldRuntime.Current;
        if (world is null)
        {
            // Without a world, an ear at 2 m gives 1 - 1/16 = 0.94, and an ear at 17 m or higher
            // gives 0.
            return Mathf.Clamp(1f - Mathf.Max(0f, (float)(ear.Y - 1.0)) / 16f, 0f, 1f);
        }
        var clock = (float)Time.GetTicksMsec() / 1000f;
        // Between probes the last loudness is returned unchanged, even if the ear has moved.
        if (clock >= _nextCoastProbe)
        {
            _nextCoastProbe = clock + CoastProbeSeconds;
            var distance = SurfProximity.DistanceToSea(world.Field.Height, (float)ear.X, (float)ear.Z);
            _coastLoudness = SurfProximity.Loudness(distance, (float)ear.Y);
        }
        return _coastLoudness;
    }

    /// <summary>
    /// With a loaded loop for this bed, the level becomes that loop's dB target and the synthesized
    /// level is zeroed.
    /// </summary>
    private void BedFromRecording(NatureSound.Bed bed, ref float level)
    {
        if (_bedPlayers[(int)bed] is null)
        {
            return;
        }
        _bedTargetDb[(int)bed] = NatureSound.BedDb(bed, level);
        level = 0f;
    }

    /// <summary>
    /// The recorded owl call is a random event whose chance grows with the elapsed time and the owl
    /// level; when an owl player exists, the synthesized hoot is always muted.
    /// </summary>
    private void OwlFromRecording(float clock)
    {
        if (_owlPlayer is null)
        {
            return;
        }
        // The clamp keeps a long gap, such as the first call, from making a call almost certain.
        var elapsed = Mathf.Clamp(clock - _lastOwlClock, 0f, 0.5f);
        _lastOwlClock = clock;
        // At 60 fps with level 1 the chance per call is about 0.0013, roughly one owl every 12.5
        // s. A new call waits until the previous one ends.
        if (!_owlPlayer.Playing && _owlLevel > 0.001f && _noise.NextDouble() < elapsed * 0.08f * _owlLevel)
        {
            _owlPlayer.Stream = _owlCalls[_noise.Next(_owlCalls.Length)];
            _owlPlayer.VolumeDb = NatureSound.OwlDb(_owlLevel);
            _owlPlayer.PitchScale = 0.95f + (float)_noise.NextDouble() * 0.1f;
            _owlPlayer.Play();
        }
        // Zeroing here stops Fill from also synthesizing a hoot.
        _owlLevel = 0f;
    }

    /// <summary>Converts a linear level to a volume in dB, offset by and capped at
    /// <paramref name="maxVolumeDb"/>. Levels at or below 0.001 are -80 dB.</summary>
    private static float ToDb(float linear, float maxVolumeDb = 0f)
    {
        // Anything at or below 0.001 is treated as silence.
        if (linear <= 0.001f)
        {
            return -80.0f;
        }
        // Level 0.5 with an offset of -3 gives -6.02 - 3 ≈ -9 dB. Levels above 1 are capped at the
        // offset.
        return Mathf.Clamp(Mathf.LinearToDb(linear) + maxVolumeDb, -80.0f, maxVolumeDb);
    }

    /// <summary>Plays a thunderclap heard from the given distance: the recorded clap and rumble where
    /// the files exist. When no recorded rumble plays, the generator rolls a synthesized one, softer
    /// under a recorded clap.</summary>
    public void Thunder(float distanceMetres)
    {
        // Distance is scaled to 0..1 over 5 km; at 2.5 km, far is 0.5.
        var far = Mathf.Clamp(distanceMetres / 5000.0f, 0.0f, 1.0f);
        // The clap is tried first, and whether it played decides how loud the rumble is.
        var recorded = PlayRecordedThunder(distanceMetres);
        // A recorded rumble replaces the synthesized one, so the generator's thunder energy is
        // cleared.
        if (PlayRecordedRumble(distanceMetres, recorded))
        {
            _thunderEnergy = 0f;
            return;
        }
        // At 2.5 km the synthesized rumble starts at 0.53, or 0.21 under a recorded clap. It
        // decays with a 2.8 s time constant through a low-pass near 855 Hz.
        var scale = recorded ? 0.4f : 1.0f;
        _thunderEnergy = Mathf.Lerp(0.9f, 0.16f, far) * scale;
        _thunderDecay = Mathf.Lerp(1.1f, 4.5f, far);
        _thunderCut = Coefficient(Mathf.Lerp(1600.0f, 110.0f, far));
    }

    /// <summary>
    /// Each clap gets a new player, so claps can overlap. Indoors lowers it by up to 12 dB.
    /// </summary>
    private bool PlayRecordedThunder(float distanceMetres)
    {
        var path = ThunderSound.FileFor(distanceMetres, _noise.Next());
        if (!ResourceLoader.Exists(path))
        {
            return false;
        }
        if (GD.Load<AudioStream>(path) is not AudioStream stream)
        {
            return false;
        }
        var indoors = CelestialController.Instance?.Indoors ?? 0f;
        var player = new AudioStreamPlayer
        {
            Name = $"Thunder",
            Stream = stream,
            VolumeDb = ThunderSound.GainDb(distanceMetres) - 12f * indoors,
            PitchScale = ThunderSound.PitchScale(distanceMetres, (float)_noise.NextDouble()),
            Bus = "Ambient"
        };
        AddChild(player);
        // The one-shot node frees itself when its stream ends.
        player.Finished += player.QueueFree;
        player.Play();
        return true;
    }

    /// <summary>
    /// Picks a random rumble file and returns false when it is missing or fails to load, which lets
    /// Thunder synthesize the rumble instead.
    /// </summary>
    private bool PlayRecordedRumble(float distanceMetres, bool underClap)
    {
        var path = NatureSound.RumbleFiles[_noise.Next(NatureSound.RumbleFiles.Length)];
        if (!ResourceLoader.Exists(path))
        {
            return false;
        }
        if (GD.Load<AudioStream>(path) is not AudioStream stream)
        {
            return false;
        }
        var indoors = CelestialController.Instance?.Indoors ?? 0f;
        var player = new AudioStreamPlayer
        {
            Name = $"ThunderRumble",
            Stream = stream,
            VolumeDb = NatureSound.RumbleDb(distanceMetres, underClap) - 12f * indoors,
            PitchScale = NatureSound.RumblePitch(distanceMetres),
            Bus = "Ambient"
        };
        AddChild(player);
        player.Finished += player.QueueFree;
        player.Play();
        return true;
    }

    /// <summary>
    /// Coefficient for a one-pole low-pass at the given cutoff: 400 Hz gives 1 - e^(-0.114) ≈
    /// 0.108, and higher cutoffs approach 1.
    /// </summary>
    private static float Coefficient(float hertz)
    {
        return 1f - Mathf.Exp(-2f * MathF.PI * hertz / MixRate);
    }

    /// <summary>Fills as much of the generator as it can take: the fallback wind and rain, the
    /// synthesized thunder, and every nature voice that has no recording on this machine.</summary>
    private void Fill()
    {
        // Each frame renders every active synthesized voice in turn, mixes the voices into left
        // and right, and pushes the whole buffer at once.
        if (_playback is null)
        {
            return;
        }
        // Only free space is filled, up to the cap, so the generator never gets more than it can
        // hold.
        var frames = Math.Min(_playback.GetFramesAvailable(), MaxFramesPerFill);
        if (frames <= 0)
        {
            return;
        }
        // A new buffer is allocated on each call, sized to the frames being written.
        var buffer = new Vector2[frames];
        for (int i = 0; i < frames; i++)
        {
            var wind = 0f;
            if (_windLevel > 0.001f)
            {
                // Two cascaded low-passes on white noise give the wind its steeper roll-off.
                var white = White();
                _windLow += (white - _windLow) * _windCut;
                _windLow2 += (_windLow - _windLow2) * _windCut;
                wind = _windLow2 * _windLevel * 6f;
            }
            var rain = 0f;
            if (_rainLevel > 0.001f)
            {
                var white = White();
                // A leaky difference of successive noise samples acts as a first-order high-pass
                // for the rain patter.
                _rainHigh = white - _rainLast + _rainHigh * 0.86f;
                _rainLast = white;
                // Hiss blends the high-passed noise with raw noise, so heavier rain sounds fuller.
                rain = (_rainHigh * _hiss + white * (1f - _hiss) * 0.55f) * _rainLevel;
            }
            var thunder = 0f;
            if (_thunderEnergy > 0.0005f)
            {
                var white = White();
                _thunderLow += (white - _thunderLow) * _thunderCut;
                _thunderLow2 += (_thunderLow - _thunderLow2) * _thunderCut;
                thunder = _thunderLow2 * _thunderEnergy * 9f;
                // Each sample scales the energy so it falls by a factor of e every _thunderDecay
                // seconds. Starting from 0.9 with decay 1.1, it drops below 0.0005 after about 8
                // s.
                _thunderEnergy *= Mathf.Exp(-1.0f / 22050.0f / _thunderDecay);
            }
            // Wind, rain and thunder go equally to both channels.
            var mono = wind + rain + thunder;
            // Grain is added on the left and subtracted on the right, which decorrelates the
            // channels a little while the weather plays.
            var grain = White() * 0.06f * (_windLevel + _rainLevel);
            var cricket = 0f;
            if (_cricketLevel > 0.001f)
            {
                // The chirp clock completes _chirpRate cycles per second, so at rate 4 each cycle
                // is 0.25 s and the trill 0.05 s.
                _chirpClock += (1f / 22050.0f) * _chirpRate;
                if (_chirpClock >= 1f)
                {
                    _chirpClock -= 1f;
                }
                // Three pulses in the first fifth of each chirp cycle.
                var trill = _chirpClock < 0.2f
                    ? Mathf.Max(0f, Mathf.Sin(_chirpClock / 0.2f * 2f * MathF.PI * 3f))
                    : 0f;
                // The 4000 Hz carrier is gated by the trill pulses.
                _cricketPhase += 4000f / 22050.0f;
                _cricketPhase -= Mathf.Floor(_cricketPhase);
                cricket = Mathf.Sin(_cricketPhase * 2.0f * MathF.PI) * trill * _cricketLevel * 0.06f;
            }
            var birds = 0f;
            if (_birdLevel > 0.001f)
            {
                _birdAge += 1.0f / 22050.0f;
                // Once the previous call has ended, a new chirp starts about 0.9 times a second at
                // level 1, at 2400–4800 Hz and lasting 0.06–0.18 s.
                if (_birdAge > _birdLength && _noise.NextDouble() < 0.9f / 22050.0f * _birdLevel)
                {
                    _birdAge = 0f;
                    _birdFreq = 2400f + (float)_noise.NextDouble() * 2400f;
                    _birdLength = 0.06f + (float)_noise.NextDouble() * 0.12f;
                    _birdPan = (float)_noise.NextDouble() * 2f - 1f;
                }
                if (_birdAge < _birdLength)
                {
                    var t = _birdAge / _birdLength;
                    _birdPhase += 1.0f / 22050.0f * _birdFreq * (1f + 0.35f * t); // upward glide
                    _birdPhase -= Mathf.Floor(_birdPhase);
                    birds = Mathf.Sin(_birdPhase * 2f * MathF.PI) * Mathf.Sin(t * MathF.PI) * _birdLevel * 0.07f;
                }
            }
            // River: filtered noise rumble + random bubble transients with a slow volume swell.
            var river = 0f;
            var riverL = 0f;
            var riverR = 0f;
            if (_riverLevel > 0.001f)
            {
                var white = White();
                // The fast and slow low-passes are subtracted, which leaves a band of noise for
                // the water.
                _riverLow += (white - _riverLow) * 0.5f;
                _riverLow2 += (white - _riverLow2) * 0.05f;
                _riverSlow += (White() - _riverSlow) * 0.0012f; // very slow volume swell
                _riverFlutter += (White() - _riverFlutter) * 0.006f; // stronger micro surface flutter
                _riverRumble += (White() - _riverRumble) * 0.02f;
                // The slow swell stays within 0.6–1 and the flutter within 0.45–1, so the river
                // never drops out.
                var waterSwell = Mathf.Clamp(0.8f + _riverSlow * 6f, 0.6f, 1f);
                var flutterSwell = Mathf.Clamp(0.8f + _riverFlutter * 9f, 0.45f, 1f);
                river = ((_riverLow - _riverLow2) * waterSwell * flutterSwell * 0.22f + _riverRumble * 0.9f * waterSwell) * _riverLevel * 0.35f;
                // Up to about 170 bubbles a second are started, fewer while the flutter is low.
                // Each takes the first free voice.
                if (_noise.NextDouble() < 170f / 22050.0f * flutterSwell)
                {
                    for (int v = 0; v < BubbleVoices; v++)
                    {
                        if (_bubAge[v] < _bubLife[v])
                        {
                            continue;
                        }
                        // A product of two uniforms skews pitches toward the low end of 300 to
                        // about 2760 Hz.
                        _bubFreq[v] = 300f * Mathf.Pow(2f, (float)_noise.NextDouble() * (float)_noise.NextDouble() * 3.2f);
                        // A 300 Hz bubble gets a decay rate of 12.9 + 7.3 ≈ 20.2 per second, a
                        // pitch rise of about 3.3 per second, and a life of 0.25 s.
                        var fall = 0.043f * _bubFreq[v] + 0.0014f * Mathf.Pow(_bubFreq[v], 1.5f);
                        _bubChirp[v] = 0.13f * fall + 0.0072f * Mathf.Pow(fall, 1.5f);
                        // Per-sample decay factor for that rate; after one life the envelope has
                        // fallen to e^-5, under 1 percent.
                        _bubFall[v] = Mathf.Exp(-fall / 22050.0f);
                        // Life is five decay time constants.
                        _bubLife[v] = 5f / fall;
                        _bubEnv[v] = 0.25f + (float)_noise.NextDouble() * 0.75f;
                        _bubPan[v] = ((float)_noise.NextDouble() * 2f - 1f) * 0.7f;
                        _bubAge[v] = 0f;
                        _bubPhase[v] = 0f;
                        break;
                    }
                }
                for (int v = 0; v < _bubAge.Length; v++)
                {
                    if (_bubAge[v] >= _bubLife[v])
                    {
                        continue;
                    }
                    // Pitch rises with age: the 300 Hz example ends near 1.8 times its start.
                    _bubPhase[v] += (1.0f / 22050.0f) * _bubFreq[v] * (1f + _bubChirp[v] * _bubAge[v]);
                    _bubPhase[v] -= Mathf.Floor(_bubPhase[v]);
                    _bubEnv[v] *= _bubFall[v];
                    _bubAge[v] += 1.0f / 22050.0f;
                    // A roughly 1 ms attack ramp avoids a click at onset.
                    var s = Mathf.Sin(_bubPhase[v] * 2f * MathF.PI) * _bubEnv[v] * Mathf.Min(1f, _bubAge[v] * 900f);
                    riverL += s * (1f - _bubPan[v]) * 0.5f;
                    riverR += s * (1f + _bubPan[v]) * 0.5f;
                }
                // Bubbles are scaled separately from the band noise and panned within ±0.7.
                var bubbleScale = _riverLevel * 0.16f;
                riverL *= bubbleScale;
                riverR *= bubbleScale;
            }
            // Pond: soft filtered rumble + the occasional plop (decaying sine).
            var pond = 0f;
            var drip = 0f;
            if (_pondLevel > 0.001f)
            {
                var white = White();
                // Both pond filters are slower than the river's, for a darker, quieter bed.
                _pondLow += (white - _pondLow) * 0.07f;
                _pondLow2 += (white - _pondLow2) * 0.012f;
                _pondSlow += (White() - _pondSlow) * 0.00025f;
                // The pond swell is clamped to 0–1, so the pond can fall silent for stretches.
                var waterSwell = Mathf.Clamp(0.15f + _pondSlow * 70f, 0f, 1f);
                pond = (_pondLow - _pondLow2) * waterSwell * _pondLevel * 0.3f;
                _dripAge += 1.0f / 22050.0f;
                // Once the previous plop has ended, plops come about 0.9 times a second at level
                // 1, at 500–1300 Hz and lasting 0.07–0.13 s.
                if (_dripAge > _dripLength && _noise.NextDouble() < 0.9f / 22050.0f * _pondLevel)
                {
                    _dripAge = 0f;
                    _dripFreq = 500f + (float)_noise.NextDouble() * 800f;
                    _dripLength = 0.07f + (float)_noise.NextDouble() * 0.06f;
                    _dripPan = (float)_noise.NextDouble() * 2f - 1f;
                }
                if (_dripAge < _dripLength)
                {
                    var t = _dripAge / _dripLength;
                    _dripPhase += 1.0f / 22050.0f * _dripFreq * (1f + 1.2f * t);
                    _dripPhase -= Mathf.Floor(_dripPhase);
                    // Each plop glides up to 2.2 times its start pitch, decays by exp(-5t), and
                    // ramps in over the first 1/60 of its length.
                    drip = Mathf.Sin(_dripPhase * 2f * MathF.PI) * Mathf.Exp(-5f * t) * Mathf.Min(1f, t * 60f) * _pondLevel * 0.1f;
                }
            }
            var water = river + pond;
            // Seabirds: gull calls with a warble and a falling pitch.
            var gulls = 0f;
            if (_gullLevel > 0.001f)
            {
                _gullAge += 1.0f / 22050.0f;
                // Calls come about 0.25 times a second at level 1 and last 0.35–0.85 s.
                if (_gullAge > _gullLength && _noise.NextDouble() < 0.25f / 22050.0f * _gullLevel)
                {
                    _gullAge = 0f;
                    _gullLength = 0.35f + (float)_noise.NextDouble() * 0.5f;
                    _gullPitch = 0.85f + (float)_noise.NextDouble() * 0.35f;
                    _gullPan = (float)_noise.NextDouble() * 2f - 1f;
                }
                if (_gullAge < _gullLength)
                {
                    var t = _gullAge / _gullLength;
                    var warble = 1f + 0.06f * Mathf.Sin(_gullAge * 38f);
                    // Pitch starts at 1.15 times a random 0.85–1.2 share of 1900 Hz and falls to
                    // 0.7 times by the end, with a ±6 percent warble.
                    _gullPhase += 1900f / 22050.0f * _gullPitch * (1.15f - 0.45f * t) * warble;
                    _gullPhase -= Mathf.Floor(_gullPhase);
                    gulls = (Mathf.Sin(_gullPhase * 2f * MathF.PI) + 0.35f * Mathf.Sin(_gullPhase * 2f * MathF.PI * 2f)) * Mathf.Sin(t * MathF.PI) * _gullLevel * 0.05f;
                }
            }
            // Owl: very rare three-note hoot.
            var owl = 0f;
            if (_owlLevel > 0.001f)
            {
                _owlAge += 1.0f / 22050.0f;
                // A new hoot needs the 2.2 s pattern finished, and starts about 0.08 times a
                // second at level 1.
                if (_owlAge > 2.2f && _noise.NextDouble() < 0.08f / 22050.0f * _owlLevel)
                {
                    _owlAge = 0f;
                    _owlPan = (float)_noise.NextDouble() * 2f - 1f;
                }
                if (_owlAge < 2.2f)
                {
                    // Two short notes and a long one, gliding slowly down from 380 Hz.
                    var t = _owlAge;
                    // Notes sound over 0–0.35 s, 0.6–0.9 s and 1.1–1.9 s; at 0.03 s the gate is
                    // 0.5.
                    var gate = HootGate(t, 0f, 0.35f) + HootGate(t, 0.6f, 0.9f) + HootGate(t, 1.1f, 1.9f);
                    _owlPhase += 1.0f / 22050.0f * (380f - 30f * t);
                    _owlPhase -= Mathf.Floor(_owlPhase);
                    owl = Mathf.Sin(_owlPhase * 2f * MathF.PI) * gate * _owlLevel * 0.1f;
                }
            }
            // Frog: slow pulsed low croak.
            var frog = 0f;
            if (_frogLevel > 0.001f)
            {
                _frogAge += 1.0f / 22050.0f;
                // Croaks last 0.35 s at 650–900 Hz and come about 1.6 times a second at level 1.
                if (_frogAge > 0.35f && _noise.NextDouble() < 1.6f / 22050.0f * _frogLevel)
                {
                    _frogAge = 0f;
                    _frogFreq = 650f + (float)_noise.NextDouble() * 250f;
                    _frogPan = (float)_noise.NextDouble() * 2f - 1f;
                }
                if (_frogAge < 0.35f)
                {
                    var t = _frogAge / 0.35f;
                    // The croak is pulsed 28 times a second.
                    var pulse = 0.5f + 0.5f * Mathf.Sin(_frogAge * 28f * 2f * MathF.PI);
                    _frogPhase += (1.0f / 22050.0f) * _frogFreq;
                    _frogPhase -= Mathf.Floor(_frogPhase);
                    frog = Mathf.Sin(_frogPhase * 2f * MathF.PI) * pulse * Mathf.Sin(t * MathF.PI) * _frogLevel * 0.08f;
                }
            }
            // Insects: two detuned carriers over a little noise, under a fast tremolo and a slow swell.
            var insects = 0f;
            if (_insectLevel > 0.001f)
            {
                // The swell cycles about every 2.9 s between 0.3 and 1; the tremolo runs at 16 Hz.
                _insectSwellClock += 1.0f / 22050.0f * 0.35f;
                if (_insectSwellClock >= 1f)
                {
                    _insectSwellClock -= 1f;
                }
                var swell = 0.65f + 0.35f * Mathf.Sin(_insectSwellClock * 2f * MathF.PI);
                _insectTremoloClock += 1.0f / 22050.0f * 16f;
                if (_insectTremoloClock >= 1f)
                {
                    _insectTremoloClock -= 1f;
                }
                var tremolo = 0.5f + 0.5f * Mathf.Sin(_insectTremoloClock * 2f * MathF.PI);
                _insectPhase += 1.0f / 22050f * 6200f;
                _insectPhase -= Mathf.Floor(_insectPhase);
                _insectPhase2 += 1.0f / 22050f * 7100f;
                _insectPhase2 -= Mathf.Floor(_insectPhase2);
                // The 6200 and 7100 Hz carriers are mixed 70/30.
                var carriers = Mathf.Sin(_insectPhase * 2f * MathF.PI) * 0.7f + Mathf.Sin(_insectPhase2 * 2f * MathF.PI) * 0.3f;
                var floor = White() * 0.2f;
                insects = (carriers + floor) * tremolo * swell * _insectLevel * 0.035f;
            }
            // A voice's pan of -1 sends it fully left and +1 fully right; the unpanned voices go
            // equally to both sides.
            var left = mono + grain + cricket + water + riverL + insects + birds * (1f - _birdPan) * 0.5f + owl * (1f - _owlPan) * 0.5f + gulls * (1f - _gullPan) * 0.5f + frog * (1f - _frogPan) * 0.5f + drip * (1f - _dripPan) * 0.5f;
            var right = mono - grain + cricket + water + riverR + insects + birds * (1f + _birdPan) * 0.5f + owl * (1f + _owlPan) * 0.5f + gulls * (1f + _gullPan) * 0.5f + frog * (1f + _frogPan) * 0.5f + drip * (1f + _dripPan) * 0.5f;
            // Each channel is clamped to ±1 so loud sums stay in range.
            buffer[i] = new Vector2(Mathf.Clamp(left, -1f, 1f), Mathf.Clamp(right, -1f, 1f));
        }
        // The whole buffer is pushed once, after all frames are rendered.
        _playback.PushBuffer(buffer);
    }

    /// <summary>1 between <c>start</c> and <c>end</c>, with 0.06 s linear ramps at either edge.</summary>
    private static float HootGate(float t, float start, float end)
    {
        // Ramps over 0.06 s at each edge: at t = 0.03 with start 0 the gate is 0.5. The gate is 0
        // outside the note.
        return Mathf.Clamp((t - start) / 0.06f, 0f, 1f) * Mathf.Clamp((end - t) / 0.06f, 0f, 1f);
    }

    private float White()
    {
        // Uniform noise in [-1, 1) from the shared seeded generator, so every White call advances
        // the same sequence.
        return (float)(_noise.NextDouble() * 2.0 - 1.0);
    }
}
