using Godot;
using System;
using Zalteno.Core.Audio;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// Procedural per-ignition jet voice synthesized on an AudioStreamGenerator.
/// No samples: turbine compressors whine with RPM, a fan-rush midband drives
/// the hiss, the afterburner adds a pulsing flame roar, and wind rushes past
/// the canopy with speed. Washes away with distance via the attenuation
/// filter; Doppler pitch is free.
/// One instance per jet (the aircraft's own sound, not the fleet).
/// </summary>
public sealed partial class JetAudio : AudioStreamPlayer3D
{
    private const int MixRate = 22050;
    private AudioStreamGeneratorPlayback _playback;
    /// <summary>
    /// The fixed seed gives every instance the same noise sequence.
    /// </summary>
    private readonly Random _random = new(64057);
    private SynthState _state;

    // Latest aircraft state, sampled per _Process block and eased inside the
    // synth so nothing steps.
    private float _targetRpm, _targetThrottle, _targetAfterburner, _targetSpeed;
    private bool _engineOn;

    /// <summary>Reference 0 dB radius. Jets are loud.</summary>
    public float Reach { get; set; } = 28f;

    public override void _Ready()
    {
        AudioBuses.Ensure();
        Stream = new AudioStreamGenerator
        {
            MixRate = MixRate,
            BufferLength = 0.12f,
        };
        Bus = "SFX";
        UnitSize = Reach;
        MaxDistance = 2400f;
        AttenuationFilterCutoffHz = 4200f;
        AttenuationFilterDb = -16f;
        DopplerTracking = DopplerTrackingEnum.PhysicsStep;
        // Playback must be started before GetStreamPlayback can hand back the generator playback.
        Play(0f);
        _playback = GetStreamPlayback() as AudioStreamGeneratorPlayback;
    }

    /// <summary>
    /// Drives the voice from the engine. rpm is clamped to [0,1.2],
    /// throttle and afterburner to [0,1], forwardSpeed (m/s) to non-negative;
    /// engineOn = any engine running. Targets are eased inside the synth,
    /// not here.
    /// </summary>
    public void Drive(float rpm, float throttle, float afterburner, float forwardSpeed, bool engineOn)
    {
        _targetRpm = Mathf.Clamp(rpm, 0f, 1.2f);
        _targetThrottle = Mathf.Clamp(throttle, 0f, 1f);
        _targetAfterburner = Mathf.Clamp(afterburner, 0f, 1f);
        _targetSpeed = MathF.Max(0f, forwardSpeed);
        _engineOn = engineOn;
    }

    public override void _Process(double delta)
    {
        if (_playback is null) return;
        int available = _playback.GetFramesAvailable();
        if (available <= 0) return;

        // Nothing running and silence reached: feed silence and skip the
        // synthesis.
        if (!_engineOn && _targetRpm < 0.005f && _state.Rpm < 0.005f
            && _targetSpeed < 12f && _state.Speed < 12f)
        {
            // Rpm and afterburner are snapped to zero so the next start eases from rest rather
            // than from a leftover value.
            _state.Rpm = 0f;
            _state.Afterburner = 0f;
            for (int i = 0; i < available; i++) _playback.PushFrame(Vector2.Zero);
            return;
        }

        // The buffer is sized to exactly the free frames, so the push never overfills the
        // generator.
        var buffer = new Vector2[available];
        for (int i = 0; i < available; i++)
        {
            float s = SynthesizeSample(_targetRpm, _targetThrottle, _targetAfterburner, _targetSpeed, ref _state, _random);
            buffer[i] = new Vector2(s, s);
        }
        _playback.PushBuffer(buffer);
    }

    /// <summary>
    /// The static synthesis kernel, the unit-testable behavior: given targets
    /// and a state, returns one soft-clipped mono sample. Deterministic for a
    /// given (targets, rng sequence).
    /// </summary>
    public static float SynthesizeSample(float targetRpm, float targetThrottle,
        float targetAfterburner, float targetSpeed, ref SynthState st, Random rng)
    {
        // Every parameter eased so synthesis diffs don't alias.
        st.Rpm += (targetRpm - st.Rpm) * 0.0007f;
        // These are per-sample one-pole easings. At 22050 Hz a 0.0007 step has a time constant
        // near 1/0.0007 ≈ 1430 samples, about 65 ms, so targets set once per frame glide instead
        // of stepping.
        st.Throttle += (targetThrottle - st.Throttle) * 0.0005f;
        st.Afterburner += (targetAfterburner - st.Afterburner) * 0.0014f;
        st.Speed += (targetSpeed - st.Speed) * 0.0004f;

        // Filtered noise sources: a heavily-smoothed one (low), a slower one
        // (mid), and a differenced high-pass.
        float white = (float)(rng.NextDouble() * 2.0 - 1.0);
        st.LowNoise += (white - st.LowNoise) * 0.045f;
        st.MidNoise += (white - st.MidNoise) * 0.22f;
        // The leaky difference of successive white samples acts as a high-pass, feeding the bright
        // canopy rush.
        st.HiNoise = 0.88f * (st.HiNoise + white - st.HiPrev);
        st.HiPrev = white;

        // Compressor whine: fundamental plus a duller second harmonic. Pitch
        // climbs steeply with rpm and a touch with throttle - the signature
        // shriek riding the spin-up.
        double whineFreq = 520.0 + 1650.0 * st.Rpm + 180.0 * st.Throttle;
        st.WhinePhase += whineFreq * (1f / MixRate);
        // Wrapping keeps the phase in [0,1), so the double never grows over a long flight and the
        // sine arguments stay small and precise.
        st.WhinePhase -= Math.Floor(st.WhinePhase);
        float whine = (float)(st.WhinePhase * Math.Tau);
        // Full afterburner drops the whine peak from 0.075 to 0.045 × rpm, letting the roar
        // dominate.
        float whineAmp = st.Rpm * (0.075f - 0.03f * st.Afterburner);
        float whineTone = (MathF.Sin(whine) * 0.85f + MathF.Sin(2f * whine) * 0.15f) * whineAmp;

        // Fan-rush turbulence, rising with the square of rpm.
        float rpmPow = st.Rpm * st.Rpm;
        float throttleBoost = 0.24f + 0.76f * st.Throttle;  // idle hiss persists
        float hiss = (st.MidNoise * 0.55f + st.LowNoise * 0.95f) * rpmPow * throttleBoost * 0.55f;

        // Afterburner: low noise pulsed at 52-86 Hz plus a crackle from the
        // squared white noise.
        float burner = 0f;
        if (st.Afterburner > 0.005f)
        {
            st.BurnerPhase += (52.0 + 34.0 * st.Afterburner) * (1f / MixRate);
            st.BurnerPhase -= Math.Floor(st.BurnerPhase);

            float pitch = 0.65f + 0.35f * MathF.Sin((float)(st.BurnerPhase * Math.Tau));
            burner = (st.LowNoise * 2.1f * pitch + st.MidNoise * 0.65f
                + MathF.Sign(white) * white * white * 0.45f) * st.Afterburner * 0.72f;
        }

        // Wind past the canopy, fading in above 30 m/s.
        float shear = Math.Clamp((st.Speed - 30f) / 195f, 0f, 1.2f);
        float shearRush = (st.HiNoise * 0.35f + st.MidNoise * 0.22f) * shear * shear * 0.24f;

        // Tanh soft-clips the summed layers, so the output always stays within ±0.82 however the
        // layers stack.
        return MathF.Tanh((whineTone + hiss + burner + shearRush) * 1.45f) * 0.82f;
    }

    /// <summary>
    /// Per-instance synthesis state.
    /// </summary>
    public struct SynthState
    {
        public float Rpm, Throttle, Afterburner, Speed;
        public double WhinePhase, BurnerPhase;
        public float LowNoise, MidNoise, HiNoise, HiPrev;
    }
}
