/*
 * Turns the computed sky and weather into engine state every frame. ApplySky feeds the sky shader,
 * ApplyLight aims and tints the one directional light, ApplyEnvironment sets ambient, exposure and
 * fog, ApplyGround drives the terrain snow line and global shader parameters, and
 * ApplyPrecipitation switches the particle emitter between snow and rain. Each step returns early
 * when its node is missing, except ApplyGround's global parameters, which are always set. _aurora
 * and _precipKey persist between frames, and the snow settings captured in _Ready are what
 * ApplyPrecipitation restores.
 */
using System;
using Godot;
using Zalteno.Core.World;
using Zalteno.Core.World.Sky;

namespace Zalteno.Core.Client;

// Visual application: WorldEnvironment sky, light, terrain ground, precipitation.
public partial class MenuSky
{
	// ---- Visibility and light are the conditions on the page, applied once each ------------
	private void ApplySky(Sky sky, Weather weather, DateTime local, float delta)
	{
		if (_environment?.Environment?.Sky?.SkyMaterial
			is not ShaderMaterial shader)
			return;
		// Darkening starts once cloud passes 0.55 and gives up to 0.75 from cloud, plus up to 0.25
		// from precipitation; full cloud with full precipitation gives 1.
		var winter = Mathf.Clamp(Mathf.SmoothStep(0.55f, 1f, weather.Cloud) * 0.75f + weather.Precipitation * 0.25f, 0f, 1f);
		shader.SetShaderParameter("sun_direction", sky.Sun);
		shader.SetShaderParameter("moon_direction", sky.Moon);
		shader.SetShaderParameter("moon_phase", sky.MoonPhase);
		shader.SetShaderParameter("sky_rotation", sky.StarRotation);
		// Season index in winter-first order, taken from the local month through SeasonOf.
		shader.SetShaderParameter("season_progress", SeasonOf(local) switch
		{
			Season.Winter => 0f,
			Season.Spring => 1f,
			Season.Summer => 2f,
			_ => 3f,
		});
		shader.SetShaderParameter("cloud_coverage", weather.Cloud);
		shader.SetShaderParameter("cloud_opacity", Mathf.Lerp(0.7f, 0.95f, weather.Cloud));
		shader.SetShaderParameter("cirrus_amount", Mathf.Lerp(0.45f, 0.1f, weather.Cloud));
		shader.SetShaderParameter("cloud_turbulence", Mathf.Lerp(0.15f, 0.6f, weather.Precipitation));
		shader.SetShaderParameter("sky_darken", winter);

		// ---- The aurora: one roll per night, keyed on the evening's date -------------------
		// Before noon the night still belongs to the previous date.
		var today = local.Hour < 12 ? local.Date.AddDays(-1) : local.Date;
		// Whole days since DateTime.MinValue, so every frame of one night hashes to the same roll.
		var roll = Hash(today.Ticks / TimeSpan.TicksPerDay, 71);
		// Rolls below 0.35 give no aurora; the rest map linearly onto 0.5 to 1.6. For example, a
		// roll of 0.675 gives (0.675 - 0.35) / 0.65 = 0.5, so the target is 1.05.
		var target = roll < 0.35f ? 0f : Mathf.Lerp(0.5f, 1.6f, (roll - 0.35f) / 0.65f);
		// Only in real darkness and through a mostly clear sky.
		target *= 1f - Mathf.SmoothStep(-0.3f, -0.18f, sky.Sun.Y);
		target *= 1f - Mathf.SmoothStep(0.35f, 0.75f, weather.Cloud);
		// The level eases at 0.3 per second instead of jumping; rising from 0 to 1.05 takes 3.5
		// seconds.
		_aurora = Mathf.MoveToward(_aurora, target, 0.3f * delta);
		shader.SetShaderParameter("aurora_curtain_intensity", _aurora);
	}

	// ---- The two bodies ----------------------------------------------------------------------
	// One directional light: the sun while it is up, otherwise the moon when it is bright
	// enough, or a faint cool fill when neither is.
	private void ApplyLight(Sky sky, Weather weather)
	{
		if (_light == null)
			return;
		var overcast = Mathf.SmoothStep(0.55f, 1f, weather.Cloud);
		var daylight = Mathf.SmoothStep(-0.02f, 0.1f, sky.Sun.Y);
		Vector3 direction;
		Color color;
		float energy;
		// At -0.02 both branches give zero energy, because daylight and dusk are both 0 there, so
		// the handover from sun to moon or fill causes no jump.
		if (sky.Sun.Y > -0.02f)
		{
			direction = sky.Sun;
			energy = daylight * 1.55f * Mathf.Lerp(1f, 0.34f, overcast);
			var horizon = new Color(1f, 0.4f, 0.1f);
			var low = new Color(1f, 0.76f, 0.38f);
			var high = new Color(1f, 0.98f, 0.92f);
			// Below a height of 0.08 the colour blends from orange to gold; above it, from gold to
			// near white over the next 0.25. A height of 0.205 is halfway.
			color = sky.Sun.Y < 0.08f
				? horizon.Lerp(low, Mathf.Clamp(sky.Sun.Y / 0.08f, 0f, 1f))
				: low.Lerp(high, Mathf.Clamp((sky.Sun.Y - 0.08f) / 0.25f, 0f, 1f));
		}
		else
		{
			var dusk = 1f - Mathf.SmoothStep(-0.1f, -0.02f, sky.Sun.Y);
			// sin(phase * pi) is 0 at new moon (phase 0 or 1) and 1 at full moon (0.5), scaled by
			// how far the moon is above the horizon.
			var moonlight = Mathf.SmoothStep(0f, 0.12f, sky.Moon.Y) * Mathf.Sin(sky.MoonPhase * Mathf.Pi);
			color = new Color(0.72f, 0.82f, 0.98f);
			// A moon dimmer than 0.15 is replaced by a fixed fill from near overhead.
			if (moonlight > 0.15f)
			{
				direction = sky.Moon;
				energy = Mathf.Lerp(0.3f, 0.85f, moonlight);
			}
			else
			{
				direction = new Vector3(0.25f, 0.95f, 0.2f).Normalized();
				energy = 0.3f;
			}
			energy *= dusk * Mathf.Lerp(1f, 0.45f, overcast);
		}

		_light.Visible = energy > 0.005f;
		_light.LightEnergy = energy;
		_light.LightColor = color;
		_light.LightAngularDistance = 0f;
		_light.DirectionalShadowBlendSplits = false;
		_light.ShadowBlur = 0f;
		// The basis's Z column is the body's direction, so the light's -Z, along which a
		// directional light shines, points from the body toward the ground. Forward replaces Up
		// near vertical so the cross product does not collapse.
		var reference = Mathf.Abs(direction.Y) > 0.99f ? Vector3.Forward : Vector3.Up;
		var side = reference.Cross(direction).Normalized();
		_light.GlobalBasis = new Basis(side, direction.Cross(side).Normalized(), direction);
	}

	private void ApplyEnvironment(Sky sky, Weather weather)
	{
		var environment = _environment?.Environment;
		if (environment == null)
			return;
		var day = Mathf.SmoothStep(-0.1f, 0.1f, sky.Sun.Y);
		// Peaks at 1 with the sun on the horizon and falls to 0 at a height of 0.35 either side.
		var twilight = 1f - Mathf.SmoothStep(0f, 0.35f, Mathf.Abs(sky.Sun.Y));
		var overcast = Mathf.SmoothStep(0.5f, 1f, weather.Cloud);

		var ambient = new Color(0.14f, 0.18f, 0.28f)
			.Lerp(new Color(0.6f, 0.65f, 0.7f), day)
			.Lerp(new Color(0.42f, 0.28f, 0.32f), twilight * 0.6f);
		// Overcast pulls the ambient up to 60% of the way toward its own grey luminance.
		ambient = ambient.Lerp(new Color(ambient.Luminance, ambient.Luminance, ambient.Luminance), overcast * 0.6f);
		environment.AmbientLightColor = ambient;
		environment.AmbientLightEnergy = Mathf.Lerp(0.65f, 1f, day);
		environment.TonemapExposure = Mathf.Lerp(1.15f, 1f, day) * Mathf.Lerp(1f, 1.2f, overcast);

		var fogColor = new Color(0.1f, 0.14f, 0.22f)
			.Lerp(new Color(0.62f, 0.78f, 0.92f), day)
			.Lerp(new Color(0.85f, 0.48f, 0.26f), twilight * 0.7f);
		var greyFog = new Color(0.8f, 0.82f, 0.84f) * Mathf.Lerp(0.12f, 1f, day);
		// The blend is capped at 0.9 so some time-of-day tint always remains.
		environment.FogLightColor = fogColor.Lerp(greyFog, Mathf.Clamp(weather.Fog * 0.85f + overcast * 0.4f, 0f, 0.9f));
		// Fog 0.5 with precipitation 0.5 gives 0.002 + 0.009 + 0.002 = 0.013.
		environment.FogDensity = 0.002f + weather.Fog * 0.018f + weather.Precipitation * 0.004f;
	}

	// ---- Ground snow, wetness and wind for the terrain and the global shader parameters ------
	private void ApplyGround(Weather weather)
	{
		if (_terrain != null)
		{
			// GroundSnow tops out at 0.95, so the division maps it to 0–1, lowering the snow line
			// from 280 to 10. The band is 40 wide.
			var snowLine = Mathf.Lerp(280f, 10f, weather.GroundSnow / 0.95f);
			_terrain.GroundMaterial.SetShaderParameter("band_snow_line", new Vector2(snowLine, snowLine + 40f));
		}
		RenderingServer.GlobalShaderParameterSet("snow_cover", weather.GroundSnow);
		RenderingServer.GlobalShaderParameterSet("surface_wetness", weather.Wetness);
		RenderingServer.GlobalShaderParameterSet("wind_speed_ms", weather.Wind);
		RenderingServer.GlobalShaderParameterSet("wind_direction", new Vector2(0.85f, 0.5f));
	}

	// The particle system is only reconfigured when the kind or level of precipitation changes.
	private void ApplyPrecipitation(Weather weather)
	{
		if (_precipitation == null)
			return;
		// Precipitation 0.3 gives 1.2, which rounds to level 1.
		var level = Mathf.Clamp(Mathf.RoundToInt(weather.Precipitation * 4f), 0, 4);
		var key = level != 0 ? $"{(weather.Snowing ? "snow" : "rain")}{level}" : "none";
		// Restart would reset the emission, so an unchanged key leaves the emitter alone.
		if (key == _precipKey)
			return;
		_precipKey = key;
		if (level == 0)
		{
			_precipitation.Emitting = false;
			return;
		}

		if (weather.Snowing)
		{
			_precipitation.Mesh = _snowMesh;
			_precipitation.Direction = _snowDirection;
			_precipitation.Gravity = new Vector3(0f, _snowGravity, 0f);
			_precipitation.InitialVelocityMin = _snowVelocityMin;
			_precipitation.InitialVelocityMax = _snowVelocityMax;
			_precipitation.Lifetime = _snowLifetime;
			_precipitation.Preprocess = _snowLifetime;
			// Level 3 restores the scene's own count. Integer division gives 100 at level 1 from a
			// count of 300, and at least one particle is kept.
			_precipitation.Amount = Math.Max(1, _snowAmount * level / 3);
		}
		else
		{
			_precipitation.Mesh = _rainMesh;
			_precipitation.Direction = new Vector3(0.12f, -1f, 0.08f);
			_precipitation.Gravity = new Vector3(0f, -9.8f, 0f);
			_precipitation.InitialVelocityMin = 14f;
			_precipitation.InitialVelocityMax = 18f;
			// Preprocess equals Lifetime so the rain appears already falling through the whole
			// volume.
			_precipitation.Lifetime = 3.2;
			_precipitation.Preprocess = 3.2;
			_precipitation.Amount = 500 * level;
		}
		_precipitation.Emitting = true;
		_precipitation.Restart();
	}

	// Thin, translucent, unshaded streaks that stay upright.
	private static Mesh BuildRainMesh()
	{
		var material = new StandardMaterial3D
		{
			ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
			Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
			AlbedoColor = new Color(0.75f, 0.82f, 0.9f, 0.35f),
			BillboardMode = BaseMaterial3D.BillboardModeEnum.FixedY,
		};
		return new QuadMesh
		{
			Size = new Vector2(0.018f, 0.55f),
			Material = material,
		};
	}
}
