using Godot;

namespace Zalteno.Core.Audio;

/// <summary>
/// One composed score, pre-rendered — four stems as mono samples:
/// a low air bed, the deep pulse, the drum, and the soft melodic pluck.
/// </summary>
public readonly record struct ScoreStems(float[] Base, float[] Pulse,
	float[] Drum, float[] Pluck);
