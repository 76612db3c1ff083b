using System;
using Godot;
using Zalteno.Core.Audio;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// The tug's own sound, synthesised in real time into a generator stream.
///
/// A 34 Hz plant-room hum carries the whole craft and climbs with power and
/// speed. Above it sits the field's shimmer, with an airframe tremor inside
/// it; boost lifts the shimmer higher and louder. Under speed comes the wind
/// of going somewhere, a hush of air that grows with the square of speed.
/// Everything is pushed through a soft saturation so the mix never clips.
/// Engaging or dropping the cloak sweeps a tone through the field: downward
/// when it engages, upward when it resolves. None of these are waveforms
/// off a shelf: each is computed sample by sample.
/// </summary>
public sealed partial class CraftAudio : AudioStreamPlayer3D
{
    private readonly Random _random = new(113424);
    private AudioStreamGeneratorPlayback? _playback;

    private float _power;
    private float _speed;
    private float _boost;
    private float _targetPower;
    private float _targetSpeed;
    private float _targetBoost;
    private double _humPhase;
    private double _shimmerPhase;
    private double _tremorPhase;
    private float _wind;
    private float _sweepLeft;      // 1 -> 0 across the sweep
    private bool _sweepOn;         // direction: on engages, off resolves
    private double _sweepPhase;

    private const int MixRate = 22_050;

    public override void _Ready()
    {
        AudioBuses.Ensure();
        Stream = new AudioStreamGenerator { MixRate = MixRate, BufferLength = 0.12f };
        Bus = "SFX";
        UnitSize = 9f;
        MaxDistance = 260f;
        AttenuationFilterCutoffHz = 3000f;
        AttenuationFilterDb = -18f;
        DopplerTracking = DopplerTrackingEnum.PhysicsStep;
        Play();
        _playback = GetStreamPlayback() as AudioStreamGeneratorPlayback;
    }

    /// <summary>Fed every frame with the drive's power, its speed and
    /// whether boost is held.</summary>
    public void Drive(float power, float speed, bool boost)
    {
        _targetPower = power;
        _targetSpeed = speed;
        _targetBoost = boost ? 1f : 0f;
    }

    public void Cloak(bool on)
    {
        // Calling this again mid-sweep restarts the sweep from the top in the new direction.
        _sweepOn = on;
        _sweepLeft = 1f;
    }

    public override void _Process(double delta)
    {
        if (_playback is null)
        {
            return;
        }
        int frames = _playback.GetFramesAvailable();
        if (frames <= 0)
        {
            return;
        }

        // When power is at rest and targeted at rest and no cloak sweep is running, silence is
        // pushed without running the synthesis. Snapping power to 0 keeps the next start from
        // easing in from a tiny leftover.
        // The phases and wind are not touched, so sound resumes where it left off.
        if (_targetPower < 0.005f && _power < 0.005f && _sweepLeft <= 0f)
        {
            _power = 0f;
            for (int i = 0; i < frames; i++)
            {
                _playback.PushFrame(Vector2.Zero);
            }
            return;
        }

        var buffer = new Vector2[frames];
        for (int i = 0; i < frames; i++)
        {
            // These are one-pole smoothers run per sample, not per frame. At 0.0006 the time
            // constant is about 1 / 0.0006 ≈ 1667 samples, or about 76 ms at 22050 Hz, so steps in
            // the inputs never click.
            _power += (_targetPower - _power) * 0.0006f;
            _speed += (_targetSpeed - _speed) * 0.0008f;
            _boost += (_targetBoost - _boost) * 0.001f;

            float rush = (float)(_random.NextDouble() * 2.0 - 1.0);
            // This low-passes white noise into a soft hush. The cutoff opens with speed, from a
            // coefficient of 0.03 at rest to 0.08 at speed 1.
            _wind += (rush - _wind) * (0.03f + 0.05f * _speed);

            // The deep tone the Tug itself makes: a drone that climbs
            // with power and speed.
            _humPhase += (34.0 + 14.0 * _power + 10.0 * _speed) / MixRate;
            // Wrapped every 1000 cycles, where the 2.004× and 3.01× partials also complete whole cycles.
            if (_humPhase >= 1000.0) _humPhase -= 1000.0;
            // The partials sit slightly off 2× and 3×, so they beat slowly against the fundamental
            // instead of locking. At power 0 and speed 0 the hum is 34 Hz; at power 1 and speed 1
            // it is 58 Hz.
            float bow = (float)(_humPhase * Mathf.Tau);
            float hum = Mathf.Sin(bow) * 0.55f
                      + Mathf.Sin(bow * 2.004f) * 0.28f
                      + Mathf.Sin(bow * 3.01f) * 0.10f;

            _tremorPhase += (4.2 + 3.0 * _speed) / MixRate;
            _tremorPhase -= Math.Floor(_tremorPhase);
            // The tremor swings between 0.1 and 1.0, so the shimmer dips but never fully vanishes.
            float tremor = 0.55f + 0.45f * Mathf.Sin((float)(_tremorPhase * Mathf.Tau));

            _shimmerPhase += (610.0 + 420.0 * _speed + 260.0 * _boost) / MixRate;
            _shimmerPhase -= Math.Floor(_shimmerPhase);
            float shimmer = Mathf.Sin((float)(_shimmerPhase * Mathf.Tau)) * tremor
                          * (0.012f + 0.03f * _speed + 0.030f * _boost);

            float air = _wind * 0.35f * _speed * _speed;
            // Power enters squared, so half power gives a quarter of the drive into tanh. The tanh
            // bounds the sum to ±0.7 whatever the inputs.
            float sample = MathF.Tanh((hum * 0.3f + shimmer + air) * _power * _power * 1.3f) * 0.7f;

            // The cloak sweep runs for 1.8 s, faded in and out by a sine arch.
            if (_sweepLeft > 0f)
            {
                // 2.5195264e-05 is 1 / (1.8 s × 22050 Hz), so the sweep lasts exactly 39,690
                // samples.
                _sweepLeft = MathF.Max(0f, _sweepLeft - 2.5195264e-05f);
                float t = 1f - _sweepLeft;
                // This goes from high to low when engaging and from low to high when resolving. t
                // runs from 0 to 1 across the sweep.
                float sweepHz = _sweepOn ? Mathf.Lerp(1900f, 240f, t) : Mathf.Lerp(240f, 1900f, t);
                _sweepPhase += sweepHz / MixRate;
                _sweepPhase -= Math.Floor(_sweepPhase);
                // The squared sine arch starts and ends at zero, so the sweep adds no step at
                // either edge.
                float arch = MathF.Sin(MathF.PI * t);
                sample += (Mathf.Sin((float)(_sweepPhase * Mathf.Tau)) * 0.55f + rush * 0.2f) * arch * arch * 0.14f;
            }

            buffer[i] = new Vector2(sample, sample);
        }
        _playback.PushBuffer(buffer);
    }
}
