using Godot;

namespace Zalteno.Core.World.Sky;

/// <summary>
/// Publishes the night terms the STAR, SPACE and SCENE shaders all need, to
/// every material at once: the moon's direction, its disc light, and how
/// well the stars are seen through the cloud.
///
/// Two reasons this is a driver and not a read at each call site. STAR and
/// SPACE are separate pipelines that must show the *same* stars at the same
/// rotation — one uniform set, not two readings of it. And a clear night on
/// a snow field needs the SCENE ground to see the same moon the SKY is
/// drawing, with the overcast dimming moonlight and starlight by one cloud
/// number.
/// </summary>
public static class NightSky
{
	// Names shared with the scene, star and space shaders.
	private static readonly StringName ParamMoonDir =
		(StringName)"night_moon_dir";
	private static readonly StringName ParamMoonLight =
		(StringName)"night_moon_light";
	private static readonly StringName ParamStars =
		(StringName)"night_stars";
	private static readonly StringName ParamMoonPhase =
		(StringName)"night_moon_phase";
	private static readonly StringName ParamStarPole =
		(StringName)"night_star_pole";
	private static readonly StringName ParamStarTurn =
		(StringName)"night_star_turn";

	/// <summary>How much moon a snow field picks up right now: the disc's
	/// own brightness, killed while the moon is under the horizon.</summary>
	public static float MoonLight(float illumination, float moonY) =>
		Mathf.Clamp(illumination * Mathf.SmoothStep(-0.02f, 0.15f, moonY),
			0f, 1f);

	/// <summary>How much star comes through the cloud: all of it in a clear
	/// sky, none of it in a full overcast.</summary>
	public static float StarVisibility(float cloudCover) =>
		1f - Mathf.SmoothStep(0.3f, 0.9f, Mathf.Clamp(cloudCover, 0f, 1f));

	/// <summary>Ground moonlight attenuates by cloud too — this is what
	/// makes a blanket of cloud take the light off a snow field. But a
	/// cloud sheet is a bounce source; a full overcast keeps 25% of the
	/// moonlight, so snow and shadow hues stay readable.</summary>
	public static float MoonLightThroughCloud(float illumination, float moonY,
		float cloudCover) =>
		MoonLight(illumination, moonY) *
		Mathf.Lerp(1f, 0.25f, Mathf.SmoothStep(0.3f, 0.95f, Mathf.Clamp(cloudCover, 0f, 1f)));

	/// <summary>One value for every night shader: the moon's direction, its
	/// phased disc light, how well a star comes through this sky, and the
	/// rotation the STAR mesh is drawn at.</summary>
	public static void Push()
	{
		// Without a controller the moon and stars go dark and the phase sits at 0.5. Direction,
		// pole and turn keep their last pushed values.
		var cel = CelestialController.Instance;
		if (cel == null)
		{
			RenderingServer.GlobalShaderParameterSet(ParamMoonLight, 0f);
			RenderingServer.GlobalShaderParameterSet(ParamStars, 0f);
			RenderingServer.GlobalShaderParameterSet(ParamMoonPhase, 0.5f);
			return;
		}

		// A missing weather manager reads as a clear sky.
		float cloud = World.Weather.WeatherManager.Instance
			?.LiveCloudCoverage ?? 0f;
		// The moon's Y drives the horizon fade: no moonlight below -0.02, full from 0.15.
		var moon = cel.MoonDirection;
		RenderingServer.GlobalShaderParameterSet(ParamMoonDir, moon);
		// Illumination 0.8 with the moon well up under full overcast gives 0.8 × 0.25 = 0.2.
		RenderingServer.GlobalShaderParameterSet(ParamMoonLight,
			MoonLightThroughCloud(cel.MoonIllumination, moon.Y, cloud));
		// Cloud 0.6 sits halfway through the 0.3–0.9 fade, so the stars show at 0.5.
		RenderingServer.GlobalShaderParameterSet(ParamStars,
			StarVisibility(cloud));
		RenderingServer.GlobalShaderParameterSet(ParamMoonPhase,
			cel.CurrentMoonPhase);
		// Pole and turn come from the same controller, so STAR and SPACE rotate the sky
		// identically.
		RenderingServer.GlobalShaderParameterSet(ParamStarPole,
			cel.CelestialPole);
		RenderingServer.GlobalShaderParameterSet(ParamStarTurn,
			cel.SiderealRotation);
	}
}
