using System;
using Godot;
using Zalteno.Core.Audio;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// Procedural exhaust synthesis: combustion pops per engine event, a sub-harmonic rumble and
/// filtered noise, all generated in real time into a stream generator. Each unit owns its
/// stream; the pop and rumble rates follow the smoothed RPM, so the sound rides up and down
/// with the engine.
/// </summary>
public sealed partial class CarAudio : AudioStreamPlayer3D
{
    private const int MixRate = 22050;

    private AudioStreamGeneratorPlayback _playback;
    private readonly Random _random = new(27677);
    public float RedlineRpm { get; set; } = 5200f;

    private float _rpm, _load, _on;
    private double _firePhase, _rumblePhase;
    private float _lowNoise, _midNoise;
    private float _hp, _lp;
    private float _targetRpm, _targetLoad;
    private bool _running;

    public override void _Ready()
    {
        AudioBuses.Ensure();
        Stream = new AudioStreamGenerator { MixRate = MixRate, BufferLength = 0.12f };
        Bus = "SFX";
        MaxDistance = 500f;
        DopplerTracking = DopplerTrackingEnum.PhysicsStep;
        Play();
        _playback = GetStreamPlayback() as AudioStreamGeneratorPlayback;
    }

    public void Drive(float rpmFraction, float throttle, bool running)
    {
        // RPM is scaled from a fraction of RedlineRpm; values above 1 push past redline unclamped.
        _targetRpm = rpmFraction * RedlineRpm;
        _targetLoad = throttle;
        _running = running;
    }

    public override void _Process(double delta)
    {
        if (_playback == null) return;
        int frames = _playback.GetFramesAvailable();
        if (frames <= 0) return;

        // Silence once the engine is off and fully faded out.
        if (!_running && _on < 0.002f && _rpm < 10f)
        {
            // Keeps the generator fed with zeros so playback does not underrun while silent.
            for (int f = 0; f < frames; f++) _playback.PushFrame(Vector2.Zero);
            return;
        }

        var buffer = new Vector2[frames];
        for (int f = 0; f < frames; f++)
        {
            // Per-sample smoothing, so the time constant depends on MixRate: 0.0015 per sample is
            // roughly 30 ms at 22050 Hz.
            _rpm += (_targetRpm - _rpm) * 0.0015f;
            _load += (_targetLoad - _load) * 0.001f;       // slower than RPM: throttle has mass
            // At 0.0004 per sample the fade takes about 0.1 s per time constant, giving audible
            // start and stop ramps.
            _on += ((_running ? 1f : 0f) - _on) * 0.0004f; // cranking/stopping fade
            float rawNoise = (float)(_random.NextDouble() * 2.0 - 1.0);
            _lowNoise += (rawNoise - _lowNoise) * 0.05f;   // ~low-pass: intake body
            _midNoise += (rawNoise - _midNoise) * 0.35f;   // lighter: exhaust hiss

            // Combustion pops: 3 events per revolution, exponentially decaying per event,
            // decaying faster at part throttle so off-throttle idle has its characteristic tick.
            double eventsPerSecond = _rpm / 60.0 * 3.0;
            // Phase wraps to [0,1) each sample; at 3000 rpm that is 150 events/s, or about 0.0068
            // per sample at 22050 Hz.
            _firePhase += eventsPerSecond / MixRate;
            _firePhase -= Math.Floor(_firePhase);
            // Decay rate runs from 5 at full throttle to 9 at zero load, so off-throttle pops die
            // out sooner within each event period.
            float pop = MathF.Exp(-(float)_firePhase * (5f + 4f * (1f - _load)))
                      * (MathF.Sin((float)(_firePhase * Math.PI * 2.0)) * 0.7f + _lowNoise * 1.2f);

            // Half the firing rate, so the rumble sits an octave below the pops.
            _rumblePhase += (eventsPerSecond * 0.5) / MixRate;
            _rumblePhase -= Math.Floor(_rumblePhase);
            float rumble = MathF.Sin((float)(_rumblePhase * Math.PI * 2.0)) * 0.25f;

            float hiss = _midNoise * 0.18f * _load * (0.3f + _rpm / RedlineRpm);
            float sample = (pop * (0.45f + 0.55f * _load) + rumble + hiss) * _on;

            // Smoothing: the raw pops are harmonically rich and would bite.
            _lp += (sample - _lp) * 0.35f;
            _hp = _lp;
            // Tanh soft-clips the mix so summed pops, rumble and hiss stay within ±0.7 however
            // loud they get.
            float output = MathF.Tanh(_hp * 1.6f) * 0.7f;
            buffer[f] = new Vector2(output, output);
        }
        _playback.PushBuffer(buffer);
    }
}
