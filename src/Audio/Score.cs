using Godot;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.Audio;

/// <summary>
/// How a music mood shapes its score: the pad mode, the chord rhythm, the
/// gaps of each flute run, the drone breath and depth, plus the stem tone —
/// the cadence pulse, the reverb hall, and how the stem fades in and out.
/// </summary>
public readonly record struct MoodStyle(int[] Mode, float ChordSeconds,
	float FluteGapMin, float FluteGapMax, float SeventhChance,
	bool FluteLift, int FluteOctave, float DroneBreath, float DroneDepth,
	float Pulse, float Room, float FadeIn, float FadeOut)
{
	/// <summary>
	/// Tempo and Drive have no initializer, so they stay 0 unless a mood sets them.
	/// </summary>
	public float Tempo { get; init; }
	public float Drive { get; init; }
	/// <summary>
	/// Falls back to 0.65 when a mood leaves it unset, but default(MoodStyle) skips initializers
	/// and leaves this and PadAttack at 0.
	/// </summary>
	public float Loudness { get; init; } = 0.65f;
	public float PadAttack { get; init; } = 4.5f;
}

/// <summary>
/// One note of a composed score. <see cref="Midi"/> is the note's number.
/// </summary>
public readonly record struct ScoreNote(PartKind Part, float Start, float Length,
	int Midi, float Level, float Pan);

/// <summary>
/// A whole composed piece: its notes and the parameters that produced them.
/// </summary>
public sealed record Score(MusicMood Mood, Season Season, MusicSky Sky,
	int Seed, float Length, int RootMidi, int[] Mode, int[] Progression,
	ScoreNote[] Notes, MusicSession Session = default);

/// <summary>The instrument a score note is played on.</summary>
public enum PartKind
{
	Pad,
	Drone,
	Flute,
	Pluck,
	Drum,
	Pulse,
}
