using System;
using System.Collections.Generic;
using Zalteno.Core.App;
using Zalteno.Core.Net;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.Audio;

public static class AmbientScore
{
	/// <summary>
	/// Chord index, offset in sixteenths of a chord, duration in seconds, degree above the flute
	/// root, level and pan.
	/// </summary>
	private readonly record struct ThemeFluteNote(int Chord, float BeatOffset, float Duration,
		int Degree, float Level, float Pan);

	public const int SampleRate = 22050;

	private const int TableSize = 4096;

	public const int RootMidi = 38;

	/// <summary>
	/// The soft clip in ApplyScale approaches this but never reaches it.
	/// </summary>
	public const float Peak = 0.55f;

	public const float RmsTarget = 0.17f;

	public const float ChordSeconds = 16f;

	/// <summary>
	/// Progress, the main theme's progression and melody, and the seven-chord limits in Drive, the
	/// pulse and the theme all assume eight.
	/// </summary>
	public const int Chords = 8;

	/// <summary>Seconds the score runs on after the last chord.</summary>
	public const float TailSeconds = 10f;

	/// <summary>
	/// Semitone offsets, seven steps each. Pitch treats seven degrees as an octave, which
	/// FluteLift's +7 and the 7 in Figures rely on.
	/// </summary>
	private static readonly int[] Ionian = [ 0, 2, 4, 5, 7, 9, 11 ];
	private static readonly int[] Dorian = [ 0, 2, 3, 5, 7, 9, 10 ];
	private static readonly int[] Phrygian = [ 0, 1, 3, 5, 7, 8, 10 ];
	private static readonly int[] Lydian = [ 0, 2, 4, 6, 7, 9, 11 ];
	private static readonly int[] Mixolydian = [ 0, 2, 4, 5, 7, 9, 10 ];
	private static readonly int[] Aeolian = [ 0, 2, 3, 5, 7, 8, 10 ];
	private static readonly int[] Locrian = [ 0, 1, 3, 5, 6, 8, 10 ];
	private static readonly int[] HarmonicMinor = [ 0, 2, 3, 5, 7, 8, 11 ];

	/// <summary>
	/// Four-step cells for the driven pluck stream, in degrees above the chord.
	/// </summary>
	private static readonly int[][] Figures =
	[
		[ 0, 4, 7, 4 ],
		[ 0, 2, 4, 2 ],
		[ 0, 4, 2, 4 ],
		[ 0, 7, 4, 2 ],
		[ 7, 4, 2, 0 ],
		[ 0, 0, 4, 2 ],
	];

	private static readonly int[] MainThemeProgression = [ 0, 6, 3, 4, 2, 3, 6, 0 ];

	private static readonly ThemeFluteNote[] MainThemeMelody =
	[
		new(0, 6f, 3.5f, 0, 0.34f, -0.2f),
		new(0, 11f, 3.75f, 4, 0.38f, 0.15f),
		new(1, 1f, 2.6f, 3, 0.36f, -0.1f),
		new(1, 5f, 2.2f, 2, 0.33f, 0.2f),
		new(1, 8f, 4.5f, 1, 0.32f, 0f),
		new(2, 2f, 3.5f, 5, 0.4f, -0.25f),
		new(2, 7f, 2.2f, 4, 0.36f, 0.1f),
		new(2, 10f, 4f, 3, 0.34f, 0.25f),
		new(3, 2f, 3f, 1, 0.33f, -0.15f),
		new(3, 6f, 3f, 4, 0.37f, 0.15f),
		new(3, 10f, 4f, 6, 0.39f, -0.1f),
		new(4, 1f, 3.5f, 7, 0.44f, 0f),
		new(4, 6f, 2.5f, 6, 0.4f, -0.2f),
		new(4, 10f, 4f, 4, 0.38f, 0.2f),
		new(5, 2f, 3f, 5, 0.43f, -0.15f),
		new(5, 6f, 3.5f, 7, 0.45f, 0.05f),
		new(5, 11f, 3.2f, 5, 0.39f, 0.25f),
		new(6, 2f, 3.2f, 6, 0.4f, -0.2f),
		new(6, 7f, 2.8f, 3, 0.36f, 0.15f),
		new(6, 11f, 3.5f, 1, 0.33f, -0.1f),
		new(7, 2f, 2.8f, 2, 0.34f, 0.1f),
		new(7, 6f, 2.2f, 1, 0.3f, -0.15f),
		new(7, 9.5f, 6.5f, 0, 0.32f, 0f),
	];

	private static readonly float[] SineTable = BuildSine();

	private static readonly float[] PadTable = BuildPad();

	private static readonly float[] FluteHarmonic = [ 1f, 0.16f, 0.05f ];

	private static readonly int[] Combs = [ 1739, 1877, 1993, 2153 ];

	private static readonly int[] Allpasses = [ 556, 441 ];

	/// <summary>
	/// The base style of each mood, before season, weather and session adjust it.
	/// </summary>
	public static MoodStyle StyleOf(MusicMood mood) => mood switch
	{
		MusicMood.Dawn => new(
			Ionian, 18f, 4f, 9f, 0f, true, 3, 0.03f, 0.12f, 0f, 0.85f,
			10f, 10f) {
			Loudness = 0.5f, PadAttack = 6.5f,
		},
		MusicMood.Day => new(
			Dorian, ChordSeconds, 5f, 11f, 0.2f, true, 3, 0.037f, 0.22f, 0f, 0.88f,
			6f, 9f) {
			Loudness = 0.6f, Tempo = 68f, Drive = 0.24f,
		},
		MusicMood.Night => new(
			Aeolian, ChordSeconds, 9f, 20f, 0.55f, false, 3, 0.037f, 0.22f,
			2f, 0.9f, 6f, 9f) {
			Loudness = 0.54f, Tempo = 72f, Drive = 0.32f, PadAttack = 5.5f,
		},
		MusicMood.Hearth => new(
			Ionian, 18f, 8f, 14f, 0.3f, false, 3, 0.03f, 0.15f, 0f, 0.78f,
			7f, 9f) {
			Loudness = 0.42f, PadAttack = 6f,
		},
		MusicMood.Sea => new(
			Mixolydian, 14f, 6f, 12f, 0.2f, true, 3, 0.11f, 0.4f, 0f, 0.88f,
			6f, 8f) {
			Loudness = 0.65f,
		},
		MusicMood.Flight => new(
			Lydian, 12.5f, 2.5f, 5f, 0.3f, true, 3, 0.05f, 0.2f, 0f, 0.84f,
			4f, 7f) {
			Loudness = 0.75f, Tempo = 96f, Drive = 0.3f, PadAttack = 3f,
		},
		MusicMood.Dungeon => new(
			Phrygian, 20f, 12f, 22f, 0.5f, false, 2, 0.025f, 0.3f, 0f, 0.92f,
			8f, 10f) {
			Loudness = 0.55f,
		},
		MusicMood.Dread => new(
			Locrian, 14f, 6f, 14f, 0.7f, false, 3, 0.06f, 0.35f, 0f, 0.91f,
			5f, 8f) {
			Loudness = 0.7f, Tempo = 88f, Drive = 0.42f, PadAttack = 3f,
		},
		MusicMood.Threat => new(
			HarmonicMinor, 8f, 4f, 8f, 0.4f, false, 3, 0.08f, 0.25f, 0.5f, 0.82f,
			1.5f, 5f) {
			Loudness = 1f, Tempo = 120f, Drive = 1f, PadAttack = 1f,
		},
		MusicMood.Menu => new(
			Dorian, 12f, 3f, 7f, 0.3f, true, 3, 0.033f, 0.18f, 0f, 0.9f,
			3.5f, 6f) {
			Loudness = 0.64f, Tempo = 80f, Drive = 0.58f, PadAttack = 4.5f,
		},
		MusicMood.City => new(
			Aeolian, 18f, 8f, 18f, 0.55f, false, 3, 0.028f, 0.16f,
			0f, 0.91f, 7f, 10f) {
			Loudness = 0.52f, Tempo = 76f, Drive = 0.28f, PadAttack = 6f,
		},
		MusicMood.Contract => new(
			Phrygian, 10f, 3.5f, 7f, 0.5f, false, 3, 0.065f, 0.25f, 0f, 0.86f,
			2f, 5f) {
			Loudness = 0.8f, Tempo = 108f, Drive = 0.65f, PadAttack = 1.8f,
		},
		MusicMood.Siege => new(
			HarmonicMinor, 7.5f, 3f, 6.5f, 0.6f, false, 3, 0.095f, 0.30f, 0.48f, 0.82f,
			1.5f, 5f) {
			Loudness = 0.95f, Tempo = 128f, Drive = 1f, PadAttack = 0.9f,
		},
		MusicMood.Surge => new(
			Phrygian, 8f, 2.5f, 5.5f, 0.65f, false, 3, 0.105f, 0.35f, 0.45f, 0.9f,
			1.5f, 6f) {
			Loudness = 1f, Tempo = 135f, Drive = 1f, PadAttack = 0.8f,
		},
		_ => throw new ArgumentOutOfRangeException(nameof(mood), mood, null),
	};

	/// <summary>
	/// The mood's style in a season: the season spaces the flute lines and colours the chords.
	/// </summary>
	public static MoodStyle StyleOf(MusicMood mood, Season season) => season switch
	{
		Season.Winter => (StyleOf(mood) with
		{
			// Sparser flute, lifted, in a slightly larger room.
			FluteGapMin = StyleOf(mood).FluteGapMin * 1.4f,
			FluteGapMax = StyleOf(mood).FluteGapMax * 1.4f,
			FluteLift = true,
			Room = Math.Min(0.93f, StyleOf(mood).Room + 0.03f),
		}),
		Season.Spring => (StyleOf(mood) with
		{
			FluteGapMin = StyleOf(mood).FluteGapMin * 0.9f,
			FluteGapMax = StyleOf(mood).FluteGapMax * 0.9f,
		}),
		Season.Autumn => (StyleOf(mood) with
		{
			FluteGapMin = StyleOf(mood).FluteGapMin * 1.15f,
			FluteGapMax = StyleOf(mood).FluteGapMax * 1.15f,
			SeventhChance = Math.Min(1f, StyleOf(mood).SeventhChance + 0.2f),
			FluteLift = false,
		}),
		_ => (StyleOf(mood) with
		{
			FluteGapMin = StyleOf(mood).FluteGapMin * 0.8f,
			FluteGapMax = StyleOf(mood).FluteGapMax * 0.8f,
		}),
	};

	public static MoodStyle StyleOf(MusicMood mood, Season season, MusicSky sky)
		=> StyleOf(mood, season, sky, MusicSession.Default);

	/// <summary>
	/// The full style: the season's, bent by the weather, then by the play mode and difficulty.
	/// </summary>
	public static MoodStyle StyleOf(
		MusicMood mood, Season season, MusicSky sky, MusicSession session)
	{
		MoodStyle styleOf = AmbientScore.StyleOf(mood, season);

		// Bend always starts from the season's style. Gap factors compound across the stages:
		// Winter, Fog and Survival give 1.4 × 1.6 × 1.15 ≈ 2.58 times the base gaps.
		MoodStyle Bend(float gaps, float sevenths, bool? lift, float depth, float breath, float room)
			=> styleOf with
			{
				FluteGapMin = styleOf.FluteGapMin * gaps,
				FluteGapMax = styleOf.FluteGapMax * gaps,
				SeventhChance = Math.Clamp(styleOf.SeventhChance + sevenths, 0f, 1f),
				FluteLift = lift ?? styleOf.FluteLift,
				DroneDepth = Math.Min(0.6f, styleOf.DroneDepth * depth),
				DroneBreath = styleOf.DroneBreath * breath,
				Room = Math.Min(0.93f, styleOf.Room + room),
			};

		// Dungeon is underground, so the weather does not reach it.
		if (mood != MusicMood.Dungeon)
			styleOf = sky switch
			{
				MusicSky.Grey => Bend(1.15f, 0.1f, false, 1f, 1f, 0f),
				MusicSky.Fog => Bend(1.6f, 0.1f, null, 0.6f, 0.7f, 0.03f),
				MusicSky.Rain => Bend(1.25f, 0.2f, false, 1.1f, 1.2f, 0.02f),
				MusicSky.Storm => Bend(1.4f, 0.35f, false, 1.6f, 1.8f, 0.03f),
				MusicSky.Snow => Bend(1.3f, -0.1f, true, 0.7f, 0.8f, 0.04f),
				MusicSky.Blizzard => Bend(1.5f, 0.1f, true, 1.5f, 1.6f, 0.04f),
				_ => styleOf,
			};

		// Competition pushes the score: a little faster, more drive, more sevenths, quicker pads.
		if (session.Mode == PlayMode.PvP)
			styleOf = styleOf with
			{
				Tempo = styleOf.Tempo > 0f ? styleOf.Tempo * 1.05f : 0f,
				Drive = styleOf.Drive > 0f ? Math.Min(1f, styleOf.Drive + 0.1f) : 0f,
				SeventhChance = Math.Min(1f, styleOf.SeventhChance + 0.12f),
				PadAttack = styleOf.PadAttack * 0.85f,
			};

		// Survival: the flute waits longer between its lines, with more sevenths, a deeper drone
		// and a little more room.
		if (session.Difficulty == Difficulty.Survival)
			styleOf = styleOf with
			{
				FluteGapMin = styleOf.FluteGapMin * 1.15f,
				FluteGapMax = styleOf.FluteGapMax * 1.15f,
				SeventhChance = Math.Min(1f, styleOf.SeventhChance + 0.1f),
				DroneDepth = Math.Min(0.6f, styleOf.DroneDepth * 1.15f),
				Room = Math.Min(0.93f, styleOf.Room + 0.01f),
			};

		return styleOf;
	}

	public static int[] ModeOf(MusicMood mood) => StyleOf(mood).Mode;

	/// <summary>
	/// Season, weather and session never change ChordSeconds, so the base style gives the same
	/// length Compose uses.
	/// </summary>
	public static float LengthOf(MusicMood mood) => Chords * StyleOf(mood).ChordSeconds + TailSeconds;

	public static int Pitch(int[] mode, int root, int degree)
	{
		// DivRem truncates toward zero, so a negative degree leaves a negative step; the
		// correction below turns it into floor division. In Aeolian from root 38, degree -1 gives
		// octave -1 and step 6, so 38 - 12 + 10 = 36.
		int octave = Math.DivRem(degree, mode.Length, out int step);
		if (step < 0)
		{
			step += mode.Length;
			octave--;
		}

		return root + 12 * octave + mode[step];
	}

	/// <summary>
	/// The driven layer: an eighth-note pluck stream over the progression and, when the drive is
	/// high enough, a drum pattern under it. Both stop at the seventh chord.
	/// </summary>
	private static void Drive(
		List<ScoreNote> notes, Random rng, MoodStyle style, int[] mode, int[] progression,
		float chordSeconds)
	{
		// Beat length in seconds; Compose calls this only with Tempo above zero. In the downbeat
		// below, the 0.001 keeps a chord boundary that falls exactly on a beat from being pushed a
		// beat late by rounding. At 16 s chords and 120 BPM the step is 0.5 s and the downbeat is
		// 16 s.
		float step = 60f / style.Tempo;
		// A drive of 0.5 and up adds the drums and moves the first pluck to the end of the second
		// chord.
		bool backbeat = style.Drive >= 0.5f;

		// The first beat at or after the end of the first chord.
		float downbeat = MathF.Ceiling((chordSeconds - 0.001f) / step) * step;
		float death = 7 * chordSeconds;
		int[] cell = AmbientScore.Figures[rng.Next(AmbientScore.Figures.Length)];
		float spacing = backbeat ? step * 0.5f : step * 0.5f;
		float first = backbeat ? MathF.Ceiling((2 * chordSeconds - 0.001f) / step) * step : downbeat;
		const int root = AmbientScore.RootMidi;

		// Without the backbeat, the first half keeps only every other note.
		int index = 0;
		for (float at = first; at < death - 0.01f; at += spacing, index++)
		{
			// The continue still runs index++, so skipped slots keep the count. In the first half
			// only the even, held slots sound, one per beat.
			if (!backbeat && at < 4 * chordSeconds && index % 2 == 1)
				continue;

			// Runs from 0 at the downbeat toward 1 at the seventh chord, lifting the gain factor
			// from 0.72 to 1.10. A held note at full drive near the end reaches about 0.36 × 1.1 =
			// 0.40.
			float overdrive = (at - downbeat) / (death - downbeat);
			int chord = Math.Clamp((int)(at / chordSeconds), 0, progression.Length - 1);
			int degree = progression[chord] + cell[index % cell.Length];
			bool held = index % 2 == 0;
			int pitch = Pitch(mode, root, degree);
			float gain = (held ? 0.36f : 0.22f)
				* (0.72f + 0.38f * overdrive) * Math.Max(style.Drive, 0.55f);
			notes.Add(new(PartKind.Pluck, at, held ? 0.65f : 0.45f, pitch, Math.Min(gain, 1f), held ? -0.18f : 0.18f));
		}

		if (!backbeat)
			return;

		// Kick on the first beat of four, snare on the third, both growing toward the end.
		for (int count = 0; downbeat + count * step < death - 0.01f; count++)
		{
			float at = downbeat + count * step;
			float overdrive = (at - downbeat) / (death - downbeat);
			int beat = count % 4;
			if (beat == 0)
				notes.Add(new(PartKind.Drum, at, 0.9f, root, 0.6f + 0.3f * overdrive, -0.05f));
			else if (beat == 2)
				notes.Add(new(PartKind.Drum, at, 0.9f, root, 0.42f + 0.25f * overdrive, 0.05f));

			// An offbeat tick once the second half begins.
			if (at >= 4 * chordSeconds)
				notes.Add(new(PartKind.Drum, at + step * 0.5f, 0.5f, root, 0.2f + 0.15f * overdrive, 0.15f));

			// Now and then a fill on the last beat of the bar, in the later part.
			if (beat == 3 && overdrive > 0.5f && rng.NextDouble() < 0.5)
			{
				notes.Add(new(PartKind.Drum, at + step * 0.25f, 0.4f, root, 0.24f, -0.15f));
				notes.Add(new(PartKind.Drum, at + step * 0.75f, 0.4f, root, 0.28f, 0.15f));
			}

		}
	}

	/// <summary>
	/// The flute's motif, walked one entry per flute note.
	/// Degrees added to the chord degree, so the same tune is heard over every progression.
	/// </summary>
	public static int[] MotifOf(MusicMood mood) => mood switch
	{
		MusicMood.Dawn => [0, 2, 4, 6, 4],
		MusicMood.Day => [0, 4, 3, 2],
		MusicMood.Night => [0, 2, 1, 4, 0],
		MusicMood.Hearth => [0, 2, 4, 2, 0],
		MusicMood.Sea => [0, 4, 5, 4, 2],
		MusicMood.Flight => [0, 2, 4, 7, 4],
		MusicMood.Dungeon => [0, 1, 4, 1],
		MusicMood.Dread => [0, 1, 3, 1, 0],
		MusicMood.Threat => [0, 1, 4, 5, 4],
		MusicMood.Menu => [0, 4, 2, 5, 4],
		MusicMood.City => [0, 2, 4, 1, 0],
		MusicMood.Contract => [0, 1, 3, 4, 1],
		MusicMood.Siege => [0, 4, 5, 1, 0],
		MusicMood.Surge => [0, 1, 4, 6, 4],
		_ => [0, 2, 4, 2],
	};

	public static bool IsLayered(MusicMood mood)
		=> mood is MusicMood.Threat
			or MusicMood.Contract or MusicMood.Siege or MusicMood.Surge;

	public static Score Compose(
		int seed,
		MusicMood mood,
		Season season = Season.Summer,
		MusicSky sky = MusicSky.Fair,
		MusicSession session = default)
	{
		// Mood, season and the session all fold into the seed; the sky does not.
		Random rng = new(seed * 7919
			+ ((int)mood * 104729)
				+ ((int)season * 1299709)
				+ ((int)session.Mode * 16381)
				+ ((int)session.Difficulty * 32749)
				+ 31);
		MoodStyle style = StyleOf(mood, season, sky, session);

		if (mood == MusicMood.Menu)
			return ComposeMainTheme(seed, season, sky, session, style);

		int[] mode = style.Mode;
		float chordSeconds = style.ChordSeconds;
		float length = (Chords * chordSeconds) + TailSeconds;
		int[] progression = Progress(rng);
		List<ScoreNote> notes = [];

		// Two held drones, the root and the fifth degree, panned apart.
		notes.Add(new(PartKind.Drone, 0f, length, RootMidi, 0.5f, -0.15f));
		notes.Add(new(PartKind.Drone, 0f, length, Pitch(mode, RootMidi, 4), 0.3f, 0.15f));

		// Pad: each chord overlaps its neighbours, with its root doubled an octave down.
		for (int chord = 0; chord < progression.Length; chord++)
		{
			int degree = progression[chord];
			// Each pad enters 2.5 s before its chord and holds 3 s past it, so neighbours overlap
			// by 5.5 s. At 16 s chords, chord 2 starts at 29.5 s and lasts 21.5 s.
			float at = Math.Max(0f, chord * chordSeconds - 2.5f);
			float held = ((chord + 1) * chordSeconds) + 3f - at;
			int[] tones = rng.NextDouble() < style.SeventhChance
				? [degree, degree + 2, degree + 4, degree + 6]
				: [degree, degree + 2, degree + 4];

			// Base 50 less 12 equals base 38: the chord root an octave under the triad.
			notes.Add(new(PartKind.Pad, at, held, AmbientScore.Pitch(mode, 50, degree) - 12, 0.46f, 0f));
			for (int tone = 0; tone < tones.Length; tone++)
			{
				// The tones spread from -0.45 to 0.45; three tones land at -0.45, 0 and 0.45.
				float pan = tones.Length == 1 ? 0f : ((-0.5f + (float)tone / (tones.Length - 1)) * 0.9f);
				notes.Add(new(
					PartKind.Pad, at, held, AmbientScore.Pitch(mode, 50, tones[tone]),
					0.34f - (tone * 0.03f), pan));
			}
		}

		// Voice: motif over chord degrees, with pauses between.
		int[] motif = MotifOf(mood);
		int fluteRoot = RootMidi + (12 * style.FluteOctave);
		float at2 = Math.Min(5f, chordSeconds * 0.4f) + (float)(rng.NextDouble() * 4);
		float end = (Chords * chordSeconds) - 4f;
		int walk = 0;
		while (at2 < end)
		{
			int chord = Math.Clamp((int)(at2 / chordSeconds), 0, progression.Length - 1);
			int degree = progression[chord];
			// The else branch picks 0, 2 or 4 and leaves the motif position where it was.
			int degreeOffset = rng.NextDouble() < 0.78 ? motif[walk++ % motif.Length] : ((2 * rng.Next(0, 3)));
			// Seven degrees make an octave, so the lift raises the note an octave half the time.
			int midi = Pitch(mode, fluteRoot, degree + degreeOffset + (style.FluteLift ? rng.Next(0, 2) * 7 : 0));
			while (midi > 88)
				midi -= 12;

			notes.Add(new(PartKind.Flute, at2, 7f, midi, 0.25f + (float)(rng.NextDouble() * 0.2), (float)(rng.NextDouble() * 1.6 - 0.8)));

			// Sometimes a second, shorter flute answers a moment later with the next motif step.
			if (rng.NextDouble() < 0.33)
			{
				int degreeOffset2 = motif[walk++ % motif.Length];
				int midi2 = Pitch(mode, fluteRoot, degree + degreeOffset2);
				while (midi2 > 88)
					midi2 -= 12;

				notes.Add(new(
					PartKind.Flute, at2 + 1.4f + (float)rng.NextDouble(), 3f, midi2,
					0.2f, (float)((rng.NextDouble() * 1.6) - 0.8)));
			}

			at2 += style.FluteGapMin + (float)(rng.NextDouble() * (style.FluteGapMax - style.FluteGapMin));
		}

		// Pulse: a steady double beat on the root from the second chord to the seventh.
		if (style.Pulse > 0f)
		{
			float phase = chordSeconds;
			float dissolve = 7 * chordSeconds;
			bool clock = mood == MusicMood.Night;
			// The loop only advances because Pulse is above zero. The second hit follows by 0.4 ×
			// Pulse, at most 0.26 s, at 70% gain.
			for (float at = phase; at < dissolve; at += style.Pulse)
			{
				float overdrive = (at - phase) / (dissolve - phase);
				float gain = clock ? 0.18f + 0.12f * overdrive : 0.35f + 0.4f * overdrive;
				notes.Add(new(PartKind.Pulse, at, 0.6f, RootMidi, gain, 0f));
				notes.Add(new(
					PartKind.Pulse, at + Math.Min(0.26f, (style.Pulse * 0.4f)),
					0.6f, RootMidi, (gain * 0.7f), 0f));
			}
		}

		if (style.Tempo > 0f && style.Drive > 0f)
			AmbientScore.Drive(notes, rng, style, mode, progression, chordSeconds);

		// List.Sort is not stable, so notes that start together may come out in any order.
		notes.Sort((a, b) => a.Start.CompareTo(b.Start));
		return new(mood, season, sky, seed, length, RootMidi, mode, progression, [.. notes], session);
	}

	/// <summary>
	/// The menu's main theme: a fixed progression and melody over the menu style, with a
	/// pluck line, fillers and drums building toward the end.
	/// </summary>
	private static Score ComposeMainTheme(
		int seed, Season season, MusicSky sky, MusicSession session, MoodStyle style)
	{
		int[] mode = style.Mode;
		float chordSeconds = style.ChordSeconds;
		float length = (Chords * chordSeconds) + TailSeconds;
		int[] progression =
			[.. new ReadOnlySpan<int>(AmbientScore.MainThemeProgression)];
		List<ScoreNote> notes = [
			new(PartKind.Drone, 0f, length, AmbientScore.RootMidi, 0.5f, -0.15f),
			new(PartKind.Drone, 0f, length, Pitch(mode, AmbientScore.RootMidi, 4), 0.3f, 0.15f),
		];

		for (int chord = 0; chord < progression.Length; chord++)
		{
			int degree = progression[chord];
			float at = Math.Max(0f, chord * chordSeconds - 2.5f);
			float held = ((chord + 1) * chordSeconds) + 3f - at;
			// Sevenths always on the fourth and seventh chords, and on the second and fifth
			// when the style leans toward sevenths.
			bool majorTint = chord is 3 or 6;
			bool seventh = majorTint || style.SeventhChance >= 0.45f && chord is (1 or 4);
			int[] tones = seventh ? [degree, degree + 2, degree + 4, degree + 6] : [degree, degree + 2, degree + 4];
			notes.Add(new(
				PartKind.Pad, at, held, AmbientScore.Pitch(mode, 50, degree) - 12, 0.46f, 0f));
			for (int tone = 0; tone < tones.Length; tone++)
			{
				float pan = tones.Length == 1 ? 0f : ((-0.5f + (float)tone / (tones.Length - 1)) * 0.9f);
				notes.Add(new(
					PartKind.Pad, at, held, AmbientScore.Pitch(mode, 50, tones[tone]),
					0.34f - (tone * 0.03f), pan));
			}
		}

		int fluteRoot = RootMidi + (12 * style.FluteOctave);
		// Offsets scale with this style's chord length, but durations do not. At 12 s chords, an
		// offset of 6 lands 4.5 s into the chord.
		float beatSeconds = chordSeconds / AmbientScore.ChordSeconds;
		foreach (ThemeFluteNote voice in AmbientScore.MainThemeMelody)
		{
			float at = (voice.Chord * chordSeconds) + (voice.BeatOffset * beatSeconds);
			float held = Math.Min(voice.Duration, length - at - 0.1f);
			int midi = Pitch(mode, fluteRoot, voice.Degree);
			while (midi > 88)
				midi -= 12;

			notes.Add(new(PartKind.Flute, at, held, midi, voice.Level, voice.Pan));
		}

		if (style.Tempo > 0f && style.Drive > 0f)
		{
			float step = 60f / style.Tempo;
			// At 12 s chords and 80 BPM the step is 0.75 s, so beats 16 to 111 run from 12 s to
			// 83.25 s, from the second chord to the end of the seventh.
			int firstBeat = (int)MathF.Ceiling((chordSeconds - 0.001f) / step);
			int lastBeat = (int)MathF.Floor((7 * chordSeconds - 0.01f) / step);
			const int root = AmbientScore.RootMidi;

			// An eighth-note melody cell on the root register, and broken-chord fillers above it.
			int fillFloor = 50;
			int[] melodyCell = [ 0, 0, 7, 0, 4, 0, 7, 0 ];
			int[] fillerCells = [ 0, 4, 7, 4, 2, 4, 7, 4 ];

			for (int beat = firstBeat; beat <= lastBeat; beat++)
			{
				float start = beat * step;
				int chord = Math.Clamp((int)(start / chordSeconds), 1, 6);
				int degree = progression[chord];
				int beatInBar = beat % 4;
				// Two eighths per beat over an eight-entry cell, so the cell repeats every four
				// beats, in step with beatInBar counted from time zero.
				int cellIndex = beat * 2;
				int melodyA = Pitch(mode, root, degree + melodyCell[cellIndex % melodyCell.Length]);
				int melodyB = Pitch(mode, root, degree + melodyCell[(cellIndex + 1) % melodyCell.Length]);

				float melodyGain = chord >= 4 ? 0.38f : 0.28f;
				notes.Add(new(PartKind.Pluck, start, 0.55f, melodyA, melodyGain, -0.12f));
				notes.Add(new(PartKind.Pluck, start + step * 0.5f, 0.42f, melodyB, melodyGain * 0.68f, 0.12f));

				// Fillers join from the fourth chord, and a second one from the sixth.
				if (chord >= 3)
				{
					int fill = Pitch(mode, fillFloor, degree + fillerCells[beat % fillerCells.Length]);
					notes.Add(new(
						PartKind.Pluck, start + step * 0.25f, 0.45f, fill,
						chord >= 5 ? 0.26f : 0.18f, -0.28f));
				}
				if (chord >= 5)
				{
					int fill = Pitch(mode, fillFloor, degree + fillerCells[(beat + 2) % fillerCells.Length]);
					notes.Add(new(PartKind.Pluck, start + step * 0.75f, 0.45f, fill, 0.24f, 0.28f));
				}

				// Drums from the third chord: kick on the first beat, snare on the third, and
				// softer hits on the others once the theme builds.
				if (chord >= 2)
				{
					if (beatInBar == 0)
						notes.Add(new(
							PartKind.Drum, start, 0.9f, root, chord >= 4 ? 0.64f : 0.44f, -0.05f));
					else if (beatInBar == 2)
						notes.Add(new(
							PartKind.Drum, start, 0.9f, root, chord >= 4 ? 0.46f : 0.3f, 0.05f));
					else if (chord >= 4)
					{
						notes.Add(new(PartKind.Drum, start, 0.6f, root, chord >= 5 ? 0.3f : 0.2f, -0.08f));
						if (chord >= 5 && beatInBar == 3)
							notes.Add(new(PartKind.Drum, start + step * 0.5f, 0.5f, root, 0.24f, 0.12f));
					}
				}
			}
		}

		notes.Sort((a, b) => a.Start.CompareTo(b.Start));
		return new(MusicMood.Menu, season, sky, seed, length, RootMidi, mode, progression, [.. notes], session);
	}

	/// <summary>
	/// Eight chord degrees that start and end on the tonic, never repeating a chord back to back.
	/// </summary>
	private static int[] Progress(Random rng)
	{
		// Each step adds 1 to 6 mod 7, so a chord never repeats the one before. The loop fills
		// chords 1 to 5.
		int[] opens = [1, 2, 3, 4, 5, 6];
		int[] chords = new int[AmbientScore.Chords];
		chords[0] = 0;

		int index = 1;
		while (index < Chords - 2)
		{
			int degree = (chords[index - 1] + opens[rng.Next(opens.Length)]) % 7;

			// Not the same twice running, and not the tonic on the sixth chord.
			if (degree == chords[index - 1] || (index == Chords - 3 && degree == 0))
				continue;

			chords[index] = degree;
			index++;
		}

		// The seventh chord is one of a fixed few, different from the sixth.
		int[] answers = [3, 4, 6];

		int answer;
		// At most one of the three answers equals the sixth chord, so this loop always ends. All
		// three are nonzero, so the closing tonic never repeats the seventh chord.
		do
		{
			answer = answers[rng.Next(answers.Length)];
		}
		while (answer == chords[5]);

		chords[6] = answer;
		chords[7] = 0;
		return chords;
	}

	private static float[] BuildSine()
	{
		float[] table = new float[AmbientScore.TableSize + 1];
		for (int i = 0; i <= AmbientScore.TableSize; i++)
		{
			table[i] = MathF.Sin(MathF.Tau * i / AmbientScore.TableSize);
		}
		return table;
	}

	private static float[] BuildPad()
	{
		float[] table = new float[AmbientScore.TableSize + 1];
		float peak = 0f;
		for (int i = 0; i < AmbientScore.TableSize; i++)
		{
			float phase = (MathF.Tau * i) / AmbientScore.TableSize;
			float sum = 0f;
			for (int partial = 1; partial <= 12; partial++)
			{
				sum += MathF.Sin(partial * phase + partial * 0.35f) / MathF.Pow(partial, 1.15f);
			}

			table[i] = sum;
			peak = Math.Max(peak, Math.Abs(sum));
		}

		for (int i = 0; i < AmbientScore.TableSize; i++)
		{
			table[i] /= peak;
		}

		// The guard entry repeats the first so interpolation wraps smoothly. It is set after
		// normalising, which is why the loop above stops short of it.
		table[AmbientScore.TableSize] = table[0];
		return table;
	}

	private static float Lookup(float[] table, float phase)
	{
		// The phase must lie in [0, 1). The tables carry one guard entry past TableSize for the
		// interpolation, and a phase of 1 or more would read past it. Every caller wraps its phase
		// back below 1.
		float position = phase * AmbientScore.TableSize;
		int index = (int)position;
		float fraction = position - index;
		return table[index] + ((table[index + 1] - table[index]) * fraction);
	}

	private static float Hz(int midi)
	{
		return 440f * MathF.Pow(2f, (midi - 69) / 12f);
	}

	private static float Swell(float t, float length, float attack, float release)
	{
		// A raised-cosine ramp in at the start and out at the end.
		float gain = 1f;
		if (t < attack)
		{
			float x = t / attack;
			gain = 0.5f - (0.5f * MathF.Cos(MathF.PI * x));
		}

		float remaining = length - t;
		if (remaining < release)
		{
			float x = Math.Max(remaining, 0f) / release;
			gain *= 0.5f - (0.5f * MathF.Cos(MathF.PI * x));
		}

		return gain;
	}

	/// <summary>
	/// Render a whole Score into stereo interleaved float samples.
	/// </summary>
	public static float[] Render(Score score)
	{
		int frames = (int)(score.Length * AmbientScore.SampleRate);
		float[] left = new float[frames];
		float[] right = new float[frames];
		// The style is rebuilt from the score's own fields, so it matches the one Compose used.
		MoodStyle style = StyleOf(score.Mood, score.Season, score.Sky, score.Session);

		AmbientScore.RenderNotes(score.Notes, left, right, style);

		Reverberate(left, right, style.Room);

		return AmbientScore.Master(left, right, frames, style);
	}

	/// <summary>
	/// Render a Score as four stereo stems: the drones, pads and flute; the pulse; the drums;
	/// and the plucks. All four share one gain, taken from their sum.
	/// </summary>
	public static ScoreStems RenderStems(Score score)
	{
		int frames = (int)(score.Length * AmbientScore.SampleRate);
		MoodStyle style = StyleOf(score.Mood, score.Season, score.Sky, score.Session);
		float[] bedL = new float[frames];
		float[] bedR = new float[frames];
		float[] pulseL = new float[frames];
		float[] pulseR = new float[frames];
		float[] drumL = new float[frames];
		float[] drumR = new float[frames];
		float[] pluckL = new float[frames];
		float[] pluckR = new float[frames];

		foreach (ScoreNote note in score.Notes)
		{
			switch (note.Part)
			{
				case PartKind.Pulse:
					AmbientScore.AddPulse(pulseL, pulseR, note);
					break;
				case PartKind.Drum:
					AmbientScore.AddDrum(drumL, drumR, note);
					break;
				case PartKind.Pluck:
					AmbientScore.AddPluck(pluckL, pluckR, note);
					break;
				case PartKind.Flute:
					AmbientScore.AddFlute(bedL, bedR, note);
					break;
				default:
					AmbientScore.AddSustained(bedL, bedR, note, style);
					break;
			}
		}

		// Each stem carries its own reverb tail.
		Reverberate(bedL, bedR, style.Room);
		Reverberate(pulseL, pulseR, style.Room);
		Reverberate(drumL, drumR, style.Room);
		Reverberate(pluckL, pluckR, style.Room);

		// The gain is measured on the sum of the stems, so together they sound like the full mix.
		float[] sumL = new float[frames];
		float[] sumR = new float[frames];
		for (int i = 0; i < frames; i++)
		{
			sumL[i] = bedL[i] + pulseL[i] + drumL[i] + pluckL[i];
			sumR[i] = bedR[i] + pulseR[i] + drumR[i] + pluckR[i];
		}

		float scale = AmbientScore.ComputeScale(sumL, sumR, frames, style);
		return new(
			AmbientScore.ApplyScale(bedL, bedR, frames, style, scale),
			AmbientScore.ApplyScale(pulseL, pulseR, frames, style, scale),
			AmbientScore.ApplyScale(drumL, drumR, frames, style, scale),
			AmbientScore.ApplyScale(pluckL, pluckR, frames, style, scale));
	}

	private static void RenderNotes(ScoreNote[] notes, float[] left, float[] right, MoodStyle style)
	{
		foreach (ScoreNote note in notes)
		{
			switch (note.Part)
			{
				case PartKind.Flute:
					AmbientScore.AddFlute(left, right, note);
					break;
				case PartKind.Pulse:
					AmbientScore.AddPulse(left, right, note);
					break;
				case PartKind.Drum:
					AmbientScore.AddDrum(left, right, note);
					break;
				case PartKind.Pluck:
					AmbientScore.AddPluck(left, right, note);
					break;
				default:
					AmbientScore.AddSustained(left, right, note, style);
					break;
			}
		}
	}

	// Equal-power pan across the stereo field.
	private static (float Left, float Right) Gains(float pan)
	{
		// A pan of -1 gives (1, 0), 0 gives 0.707 each, and 1 gives (0, 1); the squares always sum
		// to 1.
		float angle = ((Math.Clamp(pan, -1f, 1f) + 1f) * MathF.PI * 0.25f);
		return (MathF.Cos(angle), MathF.Sin(angle));
	}

	/// <summary>
	/// The drone and the pad. Both are long tones over a simple periodic oscillator, so they share a
	/// path. The drone breathes slowly, and the root drone carries a sine an octave below it.
	/// </summary>
	private static void AddSustained(float[] left, float[] right, ScoreNote note, MoodStyle style)
	{
		int first = Math.Max(0, (int)(note.Start * AmbientScore.SampleRate));
		int last = Math.Min(left.Length, (int)((note.Start + note.Length) * AmbientScore.SampleRate));
		bool drone = note.Part == PartKind.Drone;
		float hz = AmbientScore.Hz(note.Midi);

		// Two copies detuned either way, each panned to its own side of the note.
		float detune = hz * 1.0022f / AmbientScore.SampleRate;
		float detune2 = hz * 0.9978f / AmbientScore.SampleRate;
		(float lowerLeft, float lowerRight) = Gains(note.Pan - 0.35f);
		(float upperLeft, float upperRight) = Gains(note.Pan + 0.35f);

		// Drones take 10 s as their attack. Capping attack and release at a third of the
		// note each keeps the two ramps from overlapping.
		float attack = Math.Min(
			drone ? 10f : style.PadAttack, note.Length / 3f);
		float release = Math.Min(drone ? 12f : 6f, note.Length / 3f);

		// Start phases differ per pitch, so the voices do not sit phase-aligned.
		float phase = note.Midi * 0.137f % 1f;
		float phase2 = note.Midi * 0.291f % 1f;
		float rootPhase = 0f;
		float rootStep = hz * 0.5f / AmbientScore.SampleRate;

		// The root drone gets a sine an octave below.
		bool pulse = drone && note.Midi == AmbientScore.RootMidi;
		float smoothLeft = 0f;
		float smoothRight = 0f;

		// A one-pole low-pass per side that opens as the note swells, further on louder styles.
		float tauSlow = MathF.Min(0.45f, 6.2831855f * 220f / AmbientScore.SampleRate);
		float tauZero = MathF.Min(0.75f, 6.2831855f * (720f + (620f * style.Loudness)) / AmbientScore.SampleRate);
		for (int index = first; index < last; index++)
		{
			float t = (index - first) / (float)AmbientScore.SampleRate;
			float env = AmbientScore.Swell(t, note.Length, attack, release);

			float gain = note.Level * env;
			if (drone)
			{
				// With DroneDepth at most 0.6, as the bends cap it, this factor stays between 0.4
				// and 1.6 and never flips the sign.
				gain *= 1f + (style.DroneDepth * MathF.Sin(6.2831855f * style.DroneBreath * t + note.Midi * 0.5f));
			}

			float a0 = Lookup(AmbientScore.PadTable, phase);
			float b0 = Lookup(AmbientScore.PadTable, phase2);
			float sampleLeft = (a0 * lowerLeft) + (b0 * upperLeft);
			float sampleRight = (a0 * lowerRight) + (b0 * upperRight);
			if (pulse)
			{
				float beat = 0.28f * Lookup(AmbientScore.SineTable, rootPhase);
				sampleLeft += beat;
				sampleRight += beat;
				rootPhase += rootStep;
				if (rootPhase >= 1f)
				{
					rootPhase -= 1f;
				}
			}

			float wet = tauSlow + ((tauZero - tauSlow) * env);
			smoothLeft += wet * (sampleLeft - smoothLeft);
			smoothRight += wet * (sampleRight - smoothRight);
			left[index] += gain * smoothLeft * 0.5f;
			right[index] += gain * smoothRight * 0.5f;
			phase += detune;
			phase2 += detune2;
			if (phase >= 1f)
			{
				phase -= 1f;
			}

			if (phase2 >= 1f)
			{
				phase2 -= 1f;
			}
		}
	}

	private static void AddFlute(float[] left, float[] right, ScoreNote note)
	{
		int first = Math.Max(0, (int)(note.Start * AmbientScore.SampleRate));
		int last = Math.Min(left.Length, first + (int)(note.Length * AmbientScore.SampleRate));
		float hz = AmbientScore.Hz(note.Midi);
		(float leftGain, float rightGain) = Gains(note.Pan);
		float attack = Math.Min(0.35f, note.Length / 3f);
		float release = Math.Min(1.5f, note.Length / 2f);
		float level = note.Level * 0.32f;

		// A few harmonics summed straight, each with its own phase.
		float[] phases = new float[AmbientScore.FluteHarmonic.Length];
		float breath = note.Midi * 0.173f % 1f;
		float breathStep = 4.8f / AmbientScore.SampleRate;
		for (int index = first; index < last; index++)
		{
			float t = (index - first) / (float)AmbientScore.SampleRate;
			float gain = level * AmbientScore.Swell(t, note.Length, attack, release)
				* (1f - 0.12f * t / note.Length);

			// A slow vibrato that sets in after the attack.
			float settle = 0.004f * Math.Clamp((t - 0.6f) / 0.8f, 0f, 1f);
			float vibrato = 1f + (settle * Lookup(AmbientScore.SineTable, breath));
			breath += breathStep;
			if (breath >= 1f)
			{
				breath -= 1f;
			}

			// Harmonics that would come too close to the Nyquist limit are left out.
			float sample = 0f;
			for (int partial = 0; partial < AmbientScore.FluteHarmonic.Length; partial++)
			{
				// The step is the frequency as a fraction of the rate; 0.45 is about 9.9 kHz at
				// 22050 Hz. Partials rise, so the first one over the limit stops the rest. Flute
				// notes are capped at midi 88, about 1319 Hz, so all three partials sound there.
				float phaseStep = hz * (partial + 1) * vibrato / AmbientScore.SampleRate;
				if (phaseStep >= 0.45f)
				{
					break;
				}

				sample += AmbientScore.FluteHarmonic[partial] * Lookup(AmbientScore.SineTable, phases[partial]);
				phases[partial] += phaseStep;
				if (phases[partial] >= 1f)
				{
					phases[partial] -= 1f;
				}
			}

			left[index] += gain * sample * leftGain;
			right[index] += gain * sample * rightGain;
		}
	}

	/// <summary>
	/// The pulse: a sine at the note under a fast exponential decay, its pitch starting a fifth
	/// above and settling onto the note.
	/// </summary>
	private static void AddPulse(float[] left, float[] right, ScoreNote note)
	{
		int first = Math.Max(0, (int)(note.Start * AmbientScore.SampleRate));
		int last = Math.Min(left.Length, first + (int)(note.Length * AmbientScore.SampleRate));
		float hz = AmbientScore.Hz(note.Midi);
		(float leftGain, float rightGain) = Gains(note.Pan);
		float phase = 0f;
		for (int index = first; index < last; index++)
		{
			float t = (index - first) / (float)AmbientScore.SampleRate;
			float attack = Math.Min(1f, t / 0.008f);
			float release = Math.Clamp((note.Length - t) / 0.05f, 0f, 1f);
			float gain = note.Level * 0.9f * attack * release
				* MathF.Exp(-t / 0.16f);
			float sample = gain * Lookup(AmbientScore.SineTable, phase);
			left[index] += sample * leftGain;
			right[index] += sample * rightGain;

			// The pitch starts at 1.5 times the note, a fifth up, and falls toward it with a 35 ms
			// time constant.
			phase += hz * (1f + (0.5f * MathF.Exp(-t / 0.035f))) / AmbientScore.SampleRate;
			if (phase >= 1f)
			{
				phase -= 1f;
			}
		}
	}

	// A seed from the note itself, so every render of a note makes the same noise.
	private static uint NoiseSeed(ScoreNote note)
	{
		// The low bit is forced on because a xorshift state of zero would stay zero and never
		// vary. Two notes of the same pitch starting in the same millisecond get the same noise.
		return ((uint)((note.Midi * 2654435761L) ^ (long)((uint)(note.Start * 1000f) * 40503u) ^ 2654435769L)) | 1u;
	}

	private static float Noise(ref uint state)
	{
		state ^= state << 13;
		state ^= state >> 17;
		state ^= state << 5;
		// The low 24 bits map onto about -1 to 1: 0 gives -1 and 16777215 gives just over 1.
		return ((state & 0xFFFFFFu) / 8388607f) - 1f;
	}

	/// <summary>
	/// The drum: a short sine thump whose pitch falls from about 92 Hz to 42 Hz, a low-passed noise
	/// snap on top, and the two summed through tanh.
	/// </summary>
	private static void AddDrum(float[] left, float[] right, ScoreNote note)
	{
		int first = Math.Max(0, (int)(note.Start * AmbientScore.SampleRate));
		int last = Math.Min(left.Length, first + (int)(note.Length * AmbientScore.SampleRate));
		(float leftGain, float rightGain) = Gains(note.Pan);
		uint state = AmbientScore.NoiseSeed(note);
		float phase = 0f;
		float low = 0f;
		for (int index = first; index < last; index++)
		{
			float t = (index - first) / (float)AmbientScore.SampleRate;
			float attack = Math.Min(1f, t / 0.002f);
			float release = Math.Min(1f, (note.Length - t) / 0.05f);

			float hz = 42f + 50f * MathF.Exp(-t / 0.024f);
			phase += hz / AmbientScore.SampleRate;
			if (phase >= 1f)
			{
				phase -= 1f;
			}

			float body = MathF.Exp(-t / 0.16f) * Lookup(AmbientScore.SineTable, phase);

			low += 0.22f * (Noise(ref state) - low);
			float snap = 0.28f * MathF.Exp(-t / 0.012f) * low;
			// tanh keeps each drum sample under 0.95 × Level, however body and snap add up.
			float sample = note.Level * 0.95f * attack * release * MathF.Tanh((body + snap) * 1.15f);
			left[index] += sample * leftGain;
			right[index] += sample * rightGain;
		}
	}

	/// <summary>
	/// The pluck: a Karplus-Strong string mixed with a decaying, low-passed saw at the same pitch,
	/// and for low notes a sine an octave under it.
	/// </summary>
	private static void AddPluck(float[] left, float[] right, ScoreNote note)
	{
		int first = Math.Max(0, (int)(note.Start * AmbientScore.SampleRate));
		int last = Math.Min(left.Length, first + (int)(note.Length * AmbientScore.SampleRate));
		(float leftGain, float rightGain) = Gains(note.Pan);
		// The string's pitch comes from a whole-sample period, so it drifts off the note as the
		// period shortens. At midi 72 the 42.14-sample period rounds to 42, about 6 cents sharp,
		// while the saw stays on the exact pitch.
		int period = Math.Max(2, (int)MathF.Round(AmbientScore.SampleRate / AmbientScore.Hz(note.Midi)));
		float[] line = new float[period];
		uint state = AmbientScore.NoiseSeed(note);
		for (int index = 0; index < period; index++)
		{
			line[index] = AmbientScore.Noise(ref state);
		}

		// A light low-pass on the string before it sounds.
		for (int pass = 0; pass < 2; pass++)
		{
			float previous = line[line.Length - 1];
			for (int index = 0; index < period; index++)
			{
				float current = line[index];
				line[index] = 0.5f * (current + previous);
				previous = current;
			}
		}

		int head = 0;
		float body = 0f;
		float tone = 0f;
		float hz = AmbientScore.Hz(note.Midi);
		float step = hz / AmbientScore.SampleRate;
		float toneStep = hz * 0.5f / AmbientScore.SampleRate;

		// Low notes get a sine an octave below.
		bool low = note.Midi < 55;
		float filtered = 0f;
		for (int index = first; index < last; index++)
		{
			float t = (index - first) / (float)AmbientScore.SampleRate;
			float attack = Math.Min(1f, t / 0.003f);
			float release = Math.Min(1f, (note.Length - t) / 0.06f);
			int next = head + 1 == period ? 0 : head + 1;
			float in_ = line[head];
			// The sample read before this update is the one that sounds. The string averages each
			// sample with the next and loses half a percent per trip round the loop. At midi 38
			// the period is 300 samples, about 73 trips a second, so the low end keeps roughly
			// 0.995^73, about 0.69, of its level each second.
			line[head] = 0.4975f * (in_ + line[next]);
			head = next;
			float saw = 2f * body - 1f;
			body += step;
			if (body >= 1f)
			{
				body -= 1f;
			}

			// The saw's low-pass closes as the note goes on.
			float coef = 0.03f + 0.35f * MathF.Exp(-t / 0.08f);
			filtered += coef * (saw - filtered);
			float voiced = MathF.Exp(-t / 0.24f) * filtered;
			if (low)
			{
				voiced += 0.35f * MathF.Exp(-t / 0.26f) * Lookup(AmbientScore.SineTable, tone);
				tone += toneStep;
				if (tone >= 1f)
				{
					tone -= 1f;
				}
			}

			float sample = MathF.Tanh(((0.35f * in_) + (0.65f * voiced)) * 1.35f);
			float gain = note.Level * 0.68f * attack * release * sample;
			left[index] += gain * leftGain;
			right[index] += gain * rightGain;
		}
	}

	/// <summary>
	/// Adds a comb-and-allpass reverb to both channels, the right one with slightly longer delays.
	/// </summary>
	private static void Reverberate(float[] left, float[] right, float room)
	{
		// The right channel's delays run 23 samples longer, about 1 ms at 22050 Hz, so the two
		// tails differ.
		float[] wetLeft = AmbientScore.Tail(left, 0, room);
		float[] wetRight = AmbientScore.Tail(right, 23, room);
		for (int index = 0; index < left.Length; index++)
		{
			// The wet level: 0.75 dry plus 0.55 wet.
			left[index] = left[index] * 0.75f + wetLeft[index] * 0.55f;
			right[index] = right[index] * 0.75f + wetRight[index] * 0.55f;
		}
	}

	/// <summary>
	/// The wet signal: four damped feedback combs in parallel, then two allpasses in series.
	/// </summary>
	private static float[] Tail(float[] input, int offset, float room)
	{
		float[] sum = new float[input.Length];
		foreach (int delay in AmbientScore.Combs)
		{
			int stage = delay + offset;
			float[] line = new float[stage];
			float smooth = 0f;
			int head = 0;
			for (int i = 0; i < input.Length; i++)
			{
				// The comb reads what it wrote stage samples ago, so the first left echo comes
				// after 1739 samples, about 79 ms.
				float raw = line[head];
				smooth = (raw * 0.65f) + (smooth * 0.35f);
				// The damping filter passes DC at unity, so the loop gain is room, and the tail
				// only dies away while room stays below 1. The style bends cap it at 0.93.
				line[head] = input[i] + (smooth * room);
				sum[i] += raw * 0.25f;
				head = head + 1;
				if (head == stage)
				{
					head = 0;
				}
			}
		}

		foreach (int delay in AmbientScore.Allpasses)
		{
			int stage = delay + offset;
			float[] line = new float[stage];
			int head = 0;
			for (int i = 0; i < sum.Length; i++)
			{
				float delayed = line[head];
				float value = sum[i];
				float output = delayed - (0.5f * value);
				line[head] = value + (0.5f * output);
				sum[i] = output;
				head = head + 1;
				if (head == stage)
				{
					head = 0;
				}
			}
		}
		return sum;
	}

	private static float[] Master(float[] left, float[] right, int frames, MoodStyle style)
	{
		float scale = AmbientScore.ComputeScale(left, right, frames, style);
		return AmbientScore.ApplyScale(left, right, frames, style, scale);
	}

	/// <summary>
	/// The gain that brings the faded mix's RMS over its middle half to the target, scaled by the
	/// style's loudness.
	/// </summary>
	private static float ComputeScale(float[] left, float[] right, int frames, MoodStyle style)
	{
		float length = frames / (float)AmbientScore.SampleRate;
		double area = 0;
		int samples = 0;
		for (int i = 0; i < frames; i++)
		{
			float env = AmbientScore.Swell(i / (float)AmbientScore.SampleRate, length, style.FadeIn, style.FadeOut);
			float a = left[i] * env;
			float b = right[i] * env;
			// Only the middle half is measured, after the fades, so the intro, the ending and the
			// tail do not pull the level.
			if (i > frames / 4 && i < (frames * 3) / 4)
			{
				area += (a * a) + (b * b);
				samples += 2;
			}
		}
		float rms = samples > 0 ? (float)Math.Sqrt(area / samples) : 0f;
		// A silent mix gives a scale of zero instead of a division by zero. With an RMS of 0.05
		// and a loudness of 0.6, the scale is 0.17 × 0.6 / 0.05 = 2.04.
		return rms > 0f ? AmbientScore.RmsTarget * Math.Clamp(style.Loudness, 0.05f, 1f) / rms : 0f;
	}

	private static float[] ApplyScale(float[] left, float[] right, int frames, MoodStyle style, float scale)
	{
		const float knee = 0.385f;
		// Knee plus shoulder equals Peak, so tanh's limit of 1 puts the ceiling at 0.55. A scaled
		// sample of 0.6 comes out at 0.385 + 0.165 × tanh(1.303), about 0.527.
		const float shoulder = AmbientScore.Peak - knee;
		float[] pcm = new float[frames * 2];
		float length = frames / (float)AmbientScore.SampleRate;
		for (int i = 0; i < frames; i++)
		{
			float env = AmbientScore.Swell(i / (float)AmbientScore.SampleRate, length, style.FadeIn, style.FadeOut);
			for (int channel = 0; channel < 2; channel++)
			{
				float sample = (channel == 0 ? left[i] : right[i]) * env * scale;

				// Unity below the knee, a tanh shoulder above it that approaches the peak.
				float magnitude = Math.Abs(sample);
				if (magnitude > knee)
				{
					sample = MathF.CopySign(
						knee + (shoulder * MathF.Tanh(
							(magnitude - knee) / shoulder)),
						sample);
				}
				pcm[(2 * i) + channel] = sample;
			}
		}
		return pcm;
	}

	/// <summary>
	/// 16-bit little-endian PCM, interleaved.
	/// </summary>
	public static byte[] ToPcm16(float[] samples)
	{
		byte[] bytes = new byte[samples.Length * 2];
		for (int i = 0; i < samples.Length; i++)
		{
			// ApplyScale keeps samples within ±0.55, so the clamp matters only for other input.
			// The low byte is written first.
			short value = (short)Math.Clamp((int)MathF.Round(samples[i] * 32767f), -32768, 32767);
			bytes[2 * i] = (byte)(value & 0xFF);
			bytes[2 * i + 1] = (byte)((value >> 8) & 0xFF);
		}
		return bytes;
	}
}
