using System;

namespace Zalteno.Core.Actor.Player;

/// <summary>
/// Audible breathing for an exerting player. Below <see cref="StartsBelow"/>
/// of stamina the breathing becomes audible; its period and level scale
/// with how audible the effort is.
/// </summary>
public static class Pant
{
	/// <summary>Stamina fraction below which breathing is audible (below 30%).</summary>
	public const float StartsBelow = 0.3f;

	/// <summary>Share of the cycle spent inhaling (the rest exhales).</summary>
	public const float InhaleShare = 0.4f;

	/// <summary>
	/// Normalised breath audibility in [0,1]: 1 at empty stamina, 0 at the
	/// threshold and above. Non-finite input reads as silence so a stray NaN
	/// can never drive an endless pant.
	/// </summary>
	public static float Audibility(float staminaFraction)
	{
		if (!float.IsFinite(staminaFraction)) { return 0f; }
		// Worked example: stamina 0.15 gives 0.5 and empty stamina gives 1. Anything at or above
		// 0.3 clamps to 0.
		float audibility = Math.Clamp((StartsBelow - staminaFraction)
			/ StartsBelow, 0f, 1f);
		// Audibility under 0.05 (stamina above 0.285) snaps to silence, so a faint breath never
		// plays.
		return audibility < 0.05f ? 0f : audibility;
	}

	/// <summary>Breath period in seconds: breathier breathing is faster
	/// breathing (2.2 s calm → 0.9 s deep gasps).</summary>
	public static float PeriodSeconds(float audibility)
		=> 2.2f - 1.3f * Math.Clamp(audibility, 0f, 1f);

	/// <summary>Breath volume in dB, saturating at hard gasps.</summary>
	public static float VolumeDb(float audibility)
		=> -10f + 14f * Math.Clamp(audibility, 0f, 1f);
}
