using Godot;

namespace Zalteno.Core.World.Sky;

/// <summary>
/// God rays: this is volumetric fog, and a directional light already owns it.
/// There is no cheaper way to get shafts inside a lit frustum; the toggle is
/// the Graphics tab, the strength is the sun's own business.
///
/// The forest-cover cut below clears the inside of closed woodland, and
/// shafts need the sun to shine.
/// </summary>
public static class LightShafts
{
	/// <summary>
	/// Fog density at strength 1 with no mist. Full mist multiplies it by 3.5, to 0.0525.
	/// </summary>
	private const float FullDensity = 0.015f;

	/// <summary>
	/// Below this the fog volume is switched off (not just made dark):
	/// volumetric fog re-projects every frame it is on, at any density.
	/// </summary>
	public const float MinimumStrength = 0.03f;

	/// <summary>Haze strength with the sun low in an open sky.</summary>
	public const float OpenHazeStrength = 0.4f;

	/// <summary>Shafts only run at high and ultra shadow quality.</summary>
	public static bool QualityAllows(string shadowQuality) =>
		shadowQuality is "high" or "ultra";

	/// <summary>Computes the shaft strength from sun, weather, tree cover and indoors.</summary>
	public static float Strength(float sunAltitudeDeg, float cloudCover,
		float rain, float forestCover, float indoors, string shadowQuality, bool enabled = true)
	{
		if (!enabled || !QualityAllows(shadowQuality)) return 0f;
		// Shafts fade in between 1° and 7° of sun altitude, so there are none at the horizon.
		float sunUp = Mathf.SmoothStep(1f, 7f, sunAltitudeDeg);
		// A high sun weakens the shafts: the factor is 1 below 22° and 0.3 above 55°.
		float open = 1f - 0.7f * Mathf.SmoothStep(22f, 55f, sunAltitudeDeg);
		// Full cloud leaves 0.1 of the shafts. Rain of 0.4 or more removes them entirely.
		float clear = Mathf.Clamp(1f - cloudCover * 0.9f, 0f, 1f)
			* (1f - Mathf.SmoothStep(0f, 0.4f, rain));
		// Foreground tree cover removes the shafts.
		float cover = Mathf.SmoothStep(0.03f, 0.3f, forestCover);
		// Indoors at 1 zeroes the result whatever the sky does.
		return Mathf.Clamp(sunUp * open * clear
			* cover * (1 - indoors),
			0f, 1f);
	}

	/// <summary>Just the aerosol, without the forest cut: it is the sky's
	/// haze in the morning air, strongest with the sun low.</summary>
	public static float Haze(float sunAltitudeDeg, float cloudCover,
		float rain, float indoors, string shadowQuality, bool enabled = true)
	{
		if (!enabled || !QualityAllows(shadowQuality)) return 0f;
		// Haze starts a degree below the horizon and is full by 4°, ahead of the shafts.
		float sunUp = Mathf.SmoothStep(-1f, 4f, sunAltitudeDeg);
		// This is 0.4 below 8° of sun, easing to 0.14 above 35°.
		float low = Mathf.Lerp(0.14f, OpenHazeStrength,
			1f - Mathf.SmoothStep(8f, 35f, sunAltitudeDeg));
		// Cloud thins haze less than it thins shafts: full overcast keeps 0.4. Rain of 0.6 or more
		// clears it.
		float clear = Mathf.Clamp(1f - cloudCover * 0.6f, 0f, 1f)
			* (1f - Mathf.SmoothStep(0.1f, 0.6f, rain));
		return Mathf.Clamp(sunUp * low * clear * (1 - indoors), 0f, 1f);
	}

	/// <summary>Sets the environment's volumetric fog for the given strength;
	/// mist thickens it and twilight warms its colour. Returns whether the fog is on.</summary>
	public static bool Apply(Godot.Environment env,
		float strength, float mist, float twilight)
	{
		if (strength < MinimumStrength)
		{
			env.VolumetricFogEnabled = false;
			return false;
		}

		env.VolumetricFogEnabled = true;
		// Strength 0.5 with full mist gives 0.015 × 0.5 × 3.5 ≈ 0.026.
		env.VolumetricFogDensity = FullDensity * strength
			* (1f + 2.5f * Mathf.Clamp(mist, 0f, 1f));
		env.VolumetricFogAlbedo = new Color(1f, 0.97f, 0.9f, 1f)
			.Lerp(new Color(1f, 0.78f, 0.52f, 1f), Mathf.Clamp(twilight, 0f, 1f));
		// With no emission and no ambient inject, the fog only scatters the scene's lights.
		env.VolumetricFogEmission = Colors.Black;
		env.VolumetricFogEmissionEnergy = 0f;
		// Forward scattering makes shafts show brightest when looking toward the sun.
		env.VolumetricFogAnisotropy = 0.78f;
		env.VolumetricFogLength = 110f;
		env.VolumetricFogDetailSpread = 2f;
		env.VolumetricFogAmbientInject = 0f;
		env.VolumetricFogTemporalReprojectionEnabled = true;
		env.VolumetricFogTemporalReprojectionAmount = 0.9f;
		return true;
	}
}
