using Godot;

namespace Zalteno.Core.Stats;

// Above this fraction you move and mine at full pace. Below it the pace eases smoothly down to
// half speed at empty, so the curve blends rather than steps.
public static class Exertion
{
	public const float TiredBelow = 0.3f;
	public const float EmptyPace = 0.5f;

	public static float Pace(float staminaFraction)
	{
		// SmoothStep returns 1 at or above TiredBelow; stamina 0.15 gives 0.5, so pace 0.75.
		float fraction = Mathf.SmoothStep(0f, TiredBelow, Mathf.Clamp(staminaFraction, 0f, 1f));
		return Mathf.Lerp(EmptyPace, 1f, fraction);
	}
}
