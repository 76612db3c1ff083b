using Godot;

namespace Zalteno.Core.World.Streaming;

/// <summary>
/// One shared frame allowance for world build work. Each site asks for its OWN cap;
/// all of them draw from the same pool and <b>stop at the end of the frame</b> — so no
/// combination, across any sites, can spend longer than the frame that was budgeted.
/// </summary>
public static class StreamBudget
{
	/// <summary>
	/// Target frame the per-frame work (streaming/spawn caps) is sized against (µs →
	/// <c>3000</c> = 3 ms). <b>Tunable at runtime, and when <see cref="AdaptiveEnabled"/>
	/// the streaming budget drives itself between this and <see cref="MaxFrameUsec"/> from
	/// measured frame time — under a light GPU load it FLOATS UP to absorb a backlog quickly,
	/// and when the headroom goes it eases back down to this floor.</b> Adaptive off keeps
	/// this exact cap.
	/// </summary>
	public static long FrameUsec { get; set; } = 3000;

	/// <summary>Hard ceiling for the adaptive range (µs → <c>8000</c> = 8 ms). Only used when
	/// <see cref="AdaptiveEnabled"/> — backlog recovery is worth reaching for more frame time.
	/// The adapter still backs off under GPU load.</summary>
	public static long MaxFrameUsec { get; set; } = 8000;

	/// <summary>Master switch for gentle CPU/GPU headroom balancing. When on (default) the
	/// allowance eases between <see cref="FrameUsec"/> and <see cref="MaxFrameUsec"/> based on
	/// how long the frame has left over once CPU time is taken out — generous when the GPU is
	/// light, down to the floor under GPU load. Flip off for a rock-solid fixed cap.</summary>
	public static bool AdaptiveEnabled { get; set; } = true;

	private static long _spent;
	/// <summary>
	/// Starts at a value the frame counter will not hold, so the first Roll resets spending and
	/// takes a sample.
	/// </summary>
	private static ulong _frame = ulong.MaxValue;

	public const double GpuHeadroomThresholdMs = 1.5;
	private const double AdaptStep = 0.2; // EMA toward the target per frame

	private static double _smoothedUsec = 3000d;
	private static long _lastBaseUsec = 3000;

	// The live allowance the rest of the world uses.
	public static long EffectiveFrameUsec { get; private set; } = 3000;

	/// <summary>The site's own cap, or what is left of this frame's shared pool if that is less.</summary>
	public static long Allowance(long ownCapUsec)
	{
		Roll();
		// Zero or negative once recorded spending reaches or passes the effective allowance. A
		// smaller own cap passes through unchanged.
		return System.Math.Min(ownCapUsec, EffectiveFrameUsec - _spent);
	}

	/// <summary>Record work done this frame (after a site spends its allowance).</summary>
	public static void Spend(ulong usec)
	{
		Roll();
		_spent += (long)usec;
	}

	/// <summary>Allowance driven by CPU/GPU headroom. When frame time exceeds active CPU time
	/// by more than <see cref="GpuHeadroomThresholdMs"/>, the renderer has headroom — use extra,
	/// capped at <paramref name="maxUsec"/>. Invalid samples keep the base. Pure for tests.</summary>
	public static long ComputeAdaptiveUsec(double frameMs, double cpuMs, long baseUsec, long maxUsec)
	{
		// Taking the larger keeps Clamp's lower bound at or below its upper one, as Math.Clamp
		// requires, even if MaxFrameUsec is set under the base.
		long hi = System.Math.Max(baseUsec, maxUsec);
		// Zero here includes the value Roll passes when fps is 1 or less.
		if (frameMs <= 0 || cpuMs <= 0 || double.IsNaN(frameMs) || double.IsNaN(cpuMs))
			return baseUsec;
		double gpuHeadroomMs = frameMs - cpuMs;
		if (gpuHeadroomMs <= GpuHeadroomThresholdMs)
			return baseUsec;
		// Example: a 16.7 ms frame with 10 ms of CPU leaves 6.7 ms, which is 5.2 ms over the
		// threshold. That adds 2600 µs, so 3000 becomes 5600. Reaching 8000 needs 11.5 ms of
		// headroom.
		long extra = (long)((gpuHeadroomMs - GpuHeadroomThresholdMs) * 500.0); // +500 µs per 1 ms of headroom
		return System.Math.Clamp(baseUsec + extra, baseUsec, hi);
	}

	/// <summary>Feed one frame sample. <see cref="Roll"/> calls this once per engine frame;
	/// tests can call it directly.</summary>
	public static long SampleFrame(double frameMs, double cpuMs)
	{
		long baseUsec = FrameUsec;
		if (_lastBaseUsec != baseUsec)
		{
			// Live base changed — restart from it, steady.
			_lastBaseUsec = baseUsec;
			_smoothedUsec = baseUsec;
		}
		if (!AdaptiveEnabled)
		{
			EffectiveFrameUsec = baseUsec;
			return EffectiveFrameUsec;
		}
		long target = ComputeAdaptiveUsec(frameMs, cpuMs, baseUsec, MaxFrameUsec);
		// Each frame closes a fifth of the gap. Moving from 3000 toward 5600 it reads 3520, then
		// 3936, and is about 89% of the way after ten frames.
		_smoothedUsec += (target - _smoothedUsec) * AdaptStep; // smooth, no hitches
		// Clamped again because MaxFrameUsec can be lowered live below the smoothed value. Max
		// keeps the bounds ordered.
		EffectiveFrameUsec = System.Math.Clamp((long)System.Math.Round(_smoothedUsec),
			baseUsec, System.Math.Max(baseUsec, MaxFrameUsec));
		return EffectiveFrameUsec;
	}

	/// <summary>
	/// Drops any smoothed growth and restarts the allowance at the current base.
	/// </summary>
	public static void ResetAdaptive()
	{
		_lastBaseUsec = FrameUsec;
		_smoothedUsec = FrameUsec;
		EffectiveFrameUsec = FrameUsec;
	}

	private static void Roll()
	{
		// The first call in each new process frame empties the shared pool and takes that frame's
		// sample. Later calls in the same frame see the same numbers.
		ulong frame = Engine.GetProcessFrames();
		if (frame != _frame)
		{
			_frame = frame;
			_spent = 0;
			if (AdaptiveEnabled)
			{
				// Active CPU time is process plus physics-process time; whatever is left over
				// from the wall frame counts as GPU headroom.
				double fps = Performance.GetMonitor(Performance.Monitor.TimeFps);
				double processMs = Performance.GetMonitor(Performance.Monitor.TimeProcess);
				double physicsMs = Performance.GetMonitor(Performance.Monitor.TimePhysicsProcess);
				// Guards the division. A rate of 1 or less gives 0, which ComputeAdaptiveUsec
				// treats as an invalid sample.
				double frameMs = fps > 1.0 ? 1000.0 / fps : 0.0;
				// These monitors report seconds, hence the scaling to milliseconds.
				double cpuMs = (processMs + physicsMs) * 1000.0;
				SampleFrame(frameMs, cpuMs);
			}
			else
			{
				EffectiveFrameUsec = FrameUsec;
			}
		}
	}
}
