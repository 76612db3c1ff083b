using System;
using Godot;
using Zalteno.Core.Audio;

namespace Zalteno.Core.Vehicles;

/// <summary>Rotor and engine sound for a helicopter, synthesized sample by sample into a generator stream.</summary>
public sealed partial class RotorAudio : AudioStreamPlayer3D {
	public float BladePassHz { get; set; } = 47.7F;
	public float TailHz { get; set; } = 193.0F;
	public float Reach { get; set; } = 18.0F;

	const int MixRate = 22050;

	AudioStreamGeneratorPlayback? _playback;
	readonly System.Random _random = new(19229);
	float _rpm, _load, _turbine;
	double _bladePhase, _tailPhase, _whinePhase, _rumblePhase;
	float _lowNoise, _hiNoise, _hiPrev;
	float _targetRpm, _targetLoad;
	bool _engineOn;

	public override void _Ready() {
		AudioBuses.Ensure();
		Stream = new AudioStreamGenerator { MixRate = MixRate, BufferLength = 0.12F };
		Bus = "SFX";
		UnitSize = Reach;
		MaxDistance = 1800.0F;
		AttenuationFilterCutoffHz = 3500.0F;
		AttenuationFilterDb = -18.0F;
		DopplerTracking = DopplerTrackingEnum.PhysicsStep;
		Play();
		_playback = GetStreamPlayback() as AudioStreamGeneratorPlayback;
	}

	/// <param name="collective">How hard the blades are working (collective, really).</param>
	public void Drive(float rpm, float collective, bool engineOn) { _targetRpm = rpm; _targetLoad = collective; _engineOn = engineOn; }

	public override void _Process(double delta) {
		if (_playback is null) return;
		// Only as many frames as the generator can take are synthesized, keeping latency within
		// its 0.12 s buffer.
		int available = _playback.GetFramesAvailable();
		if (available <= 0) return;

		// Once everything has spun down, silence is pushed so the buffer keeps running
		if (_targetRpm < 0.005F && _rpm < 0.005F && !_engineOn && _turbine < 0.005F) {
			_rpm = 0F;
			for (int h = 0; h < available; h++) _playback.PushFrame(Vector2.Zero);
			return;
		}

		var frames = new Vector2[available];
		for (int i = 0; i < available; i++) {
			// Per-sample smoothing toward the targets; at 22050 Hz a coefficient of 0.0008 closes
			// about 1 - e^-17.6 of the rpm gap each second.
			_rpm += (_targetRpm - _rpm) * 0.0008F;
			_load += (_targetLoad - _load) * 0.0004F;
			// The turbine spools up and down slower than the rotor, so it keeps whining briefly
			// after shutdown.
			_turbine += ((_engineOn ? 1.0F : 0.0F) - _turbine) * 0.00012F;

			float noise = (float)(_random.NextDouble() * 2.0 - 1.0);
			_lowNoise += (noise - _lowNoise) * 0.080F; // smoothed: air movement
			_hiNoise = 0.900F * (_hiNoise + noise - _hiPrev); _hiPrev = noise; // differentiated: hiss
			double stepAngle = _rpm * BladePassHz;

			// Blade passing: the loud part is the impulse as each blade moves through the disc, not the rotation
			_bladePhase += stepAngle * (1.0 / MixRate);
			// Only the fractional part is kept, so the phase stays in [0, 1) and the impulse
			// envelope restarts on every blade pass.
			_bladePhase -= System.Math.Floor(_bladePhase);
			// Envelope decays from 1 at the start of a pass to about e^-9 at its end.
			float impulse = MathF.Exp(-(float)_bladePhase * 9.0F);
			// Blade loudness goes with rpm squared; with zero collective it still sounds at a
			// quarter of full.
			float bladeGain = _rpm * _rpm * (0.25F + 0.75F * _load);
			float blade = impulse * (_lowNoise * 1.6F + MathF.Sin((float)(_bladePhase * Mathf.Tau)) * 0.6F) * bladeGain;

			// Hub thump at half the blade-pass rate
			_rumblePhase += stepAngle * 0.5 * (1.0 / MixRate);
			float rumble = MathF.Sin((float)(_rumblePhase * Mathf.Tau)) * 0.22F * _rpm * _rpm;

			// The tail rotor, a harmonic stack rather than a single tone
			_tailPhase += _rpm * TailHz * (1.0F / MixRate);
			float th = (float)(_tailPhase * Mathf.Tau);
			float tail = (MathF.Sin(th) + 0.5F * MathF.Sin(2.0F * th) + 0.25F * MathF.Sin(3.0F * th)) * 0.050F * _rpm * _rpm;

			// The turbine whine, rising with spool-up and load
			_whinePhase += (700.0 + 1200.0 * _turbine + 200.0 * _load) * (1.0 / MixRate);
			float whine = MathF.Sin((float)(_whinePhase * Mathf.Tau)) * 0.035F * _turbine;
			float hiss = _hiNoise * 0.05F * _turbine * (0.5F + _load);

			// tanh soft-clips the mix
			float mix = MathF.Tanh((blade + rumble + tail + whine + hiss) * 1.4F) * 0.8F;
			frames[i] = new Vector2(mix, mix);
		}
		_playback.PushBuffer(frames);
	}
}
