using Godot;
using Zalteno.Core.Audio;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// Procedural rotor voice for a helicopter.
///
/// Blade-pass flutter, a transmission rumble an octave below it, a tail rotor and a turbine whine with its broadband swirl,
/// synthesised sample by sample into a generator stream and driven by rotor RPM, collective load and the engine state.
/// </summary>
public sealed partial class RotorAudio : AudioStreamPlayer3D
{
    const int MixRate = 22050;

    public float BladePassHz { get; set; } = 47.7f;
    public float TailHz { get; set; } = 193f;
    public float Reach { get; set; } = 18f;

    AudioStreamGeneratorPlayback _playback;
    float _rpm;
    float _load;
    float _turbine;
    double _bladePhase;
    double _tailPhase;
    double _whinePhase;
    double _rumblePhase;
    float _lowNoise;
    float _hiNoise;
    float _hiPrev;
    float _targetRpm;
    float _targetLoad;
    bool _engineOn;

    public override void _Ready()
    {
        AudioBuses.Ensure();
        // At 22050 Hz, a 0.12 s buffer holds about 2646 frames. That is the most one _Process call
        // can push.
        Stream = new AudioStreamGenerator { MixRate = MixRate, BufferLength = 0.12f };
        Bus = "SFX";
        UnitSize = Reach;
        MaxDistance = 1800f;
        AttenuationFilterCutoffHz = 3500f;
        AttenuationFilterDb = -18f;
        DopplerTracking = DopplerTrackingEnum.PhysicsStep;
        Play();
        // The playback object is available only once the player is playing, so Play must come
        // first.
        _playback = GetStreamPlayback() as AudioStreamGeneratorPlayback;
    }

    /// <summary>
    /// This only stores targets. The per-sample smoothing in _Process turns sudden changes into
    /// ramps.
    /// </summary>
    public void Drive(float rpm, float collective, bool engineOn)
    {
        _targetRpm = rpm;
        _targetLoad = collective;
        _engineOn = engineOn;
    }

    readonly System.Random _random = new(19229);

    public override void _Process(double delta)
    {
        if (_playback == null)
        {
            return;
        }
        var frames = _playback.GetFramesAvailable();
        if (frames <= 0)
        {
            return;
        }
        // Nothing commanded and the rotors below the floor: push the silence we already owe, run nothing.
        // Pushing silence keeps the generator from running dry while the rotors are still.
        var silent = _targetRpm < 0.005f && _rpm < 0.005f && !_engineOn && _turbine < 0.005f;
        if (silent)
        {
            _rpm = 0f;
            for (var i = 0; i < frames; i++)
            {
                _playback.PushFrame(Vector2.Zero);
            }
            return;
        }
        var frame = new Vector2[frames];

        for (var i = 0; i < frames; i++)
        {
            // Smooth the command (the spool has inertia).
            _rpm += (_targetRpm - _rpm) * 0.0008f;
            // The coefficients are per sample, so they scale with MixRate. At 22050 Hz, rotor
            // speed settles with a time constant near 57 ms, load near 113 ms, and the turbine
            // near 0.38 s.
            _load += (_targetLoad - _load) * 0.0004f;
            // The turbine follows the engine state far slower than the rotor follows its command.
            _turbine += ((_engineOn ? 1f : 0f) - _turbine) * 0.00012f;

            var white = (float)(_random.NextDouble() * 2 - 1);
            // Lowpassed noise for the blade flutter.
            _lowNoise += (white - _lowNoise) * 0.08f;
            // Highpassed noise for the turbine swirl.
            _hiNoise = 0.9f * (_hiNoise + white - _hiPrev);
            _hiPrev = white;

            // At _rpm 1.0 this is 47.7 Hz blade-pass, 23.85 Hz rumble and 193 Hz tail, each
            // loudness scaled by _rpm squared.
            double f0 = _rpm * BladePassHz;
            _bladePhase += f0 / MixRate;
            // Blade phase is wrapped because the pulse envelope reads it directly. exp(-9 × phase)
            // fades each pulse to about 0.0001 before the next pass.
            _bladePhase -= Mathf.Floor(_bladePhase);

            // The flutter: one pulse per blade pass, shaped in time.
            var blade = Mathf.Exp(-(float)_bladePhase * 9f);
            var flutterGain = (_rpm * _rpm) * (0.25f + 0.75f * _load);
            var flutter = (blade * (_lowNoise * 1.6f + 0.6f * Mathf.Sin((float)(_bladePhase * Mathf.Tau)))) * flutterGain;
            // Transmission rumble, an octave below blade-pass.
            _rumblePhase += f0 * 0.5 / MixRate;
            _rumblePhase -= Mathf.Floor(_rumblePhase);
            var rumble = Mathf.Sin((float)(_rumblePhase * Mathf.Tau)) * 0.22f * (_rpm * _rpm);
            // The tail rotor: far faster, far quieter.
            _tailPhase += _rpm * TailHz / MixRate;
            _tailPhase -= Mathf.Floor(_tailPhase);
            var g = (float)(_tailPhase * Mathf.Tau);
            var tail = (Mathf.Sin(g) + 0.5f * Mathf.Sin(2 * g) + 0.25f * Mathf.Sin(3 * g)) * 0.05f * (_rpm * _rpm);

            // The turbine whine, rising with spool and load.
            _whinePhase += (700 + 1200 * _turbine + 200 * _load) / MixRate;
            _whinePhase -= Mathf.Floor(_whinePhase);
            // Whine pitch spans 700 Hz with the turbine cold to 2100 Hz with turbine and load both
            // at 1.
            var whine = Mathf.Sin((float)(_whinePhase * Mathf.Tau)) * 0.035f * _turbine;
            // The turbine's broadband swirl.
            var swirl = _hiNoise * 0.05f * _turbine * (0.5f + _load);

            var s = (flutter + rumble + tail + whine + swirl) * 1.4f;
            // Tanh soft-clips the summed voices, and the 0.8 keeps every sample within ±0.8.
            var soft = Mathf.Tanh(s) * 0.8f;
            frame[i] = new Vector2(soft, soft);
        }

        _playback.PushBuffer(frame);
    }
}
