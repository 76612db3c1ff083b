using Godot;
using System;
using System.Linq;
using Zalteno.Core.App;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.World;

[Tool] // Allows running in the editor to easily tweak visuals
public partial class CelestialController : Node3D
{
	// Exported node references allow us to easily link these visual entities without relying on absolute scene-tree paths,
	// which spam the Godot Inspector with warning icons whenever the target node is temporarily absent.
	[Export] public TimeManager TimeManagerRef;
	[Export] public DirectionalLight3D SunLight;
	[Export] public DirectionalLight3D MoonLight;
	[Export] public WorldEnvironment EnvironmentRef;

	[ExportGroup("Celestial Mechanics")]
	[Export] public float Latitude = 45.0f; // Degrees North/South, gates aurora visibility
	
	// Context: The arc of the sun across the sky is defined by the axial tilt (23.5 degrees).
	// At Equinoxes (Spring & Autumn), the sun rises at 6AM, peaks at 12PM, and sets at 6PM.
	// Implementation: the daily arc is rotated around the X axis by a sine of the year
	// progress (up to 23.5 degrees). Rotating about X keeps the 06:00 sunrise and
	// 18:00 sunset while shifting the path of the sun across the sky.
	[ExportGroup("Colors")]
	[Export] public Color WinterSunColor = new Color(0.8f, 0.9f, 1.0f);
	[Export] public Color SummerSunColor = new Color(1.0f, 0.95f, 0.8f);

	[ExportGroup("Atmosphere")]
	[Export(PropertyHint.Range, "0,1")] public float Fogginess = 0.0f;
	[Export(PropertyHint.Range, "0,1")] public float CloudCoverage = 0.45f;
	[Export] public Color WeatherTint = Colors.White;

	[Export] public bool ForceEclipse { get; set; } = false;
	[Export] public float ForceEclipseOffsetDegrees { get; set; } = 0.0f;

	private bool _cliEclipse = false;
	private float _cliEclipseOffset = 0.0f;
	private float _liveEclipseFactor = 0.0f;

	public float LiveEclipseFactor => _liveEclipseFactor;

	[ExportGroup("Moon Lighting")]
	/// Peak contribution of the moon's directional light at full phase with the moon
	/// well above the horizon.
	[Export(PropertyHint.Range, "0,1,0.01")] public float MaxMoonEnergy { get; set; } = 0.26f;

	[ExportGroup("Aurora")]
	[Export] public bool AuroraCurtainEnabled { get; set; } = true;
	[Export(PropertyHint.Range, "0,3,0.05")] public float AuroraCurtainMaxIntensity { get; set; } = 1.5f;
	[Export(PropertyHint.Range, "0,80,1")] public float AuroraMinLatitude { get; set; } = 42.0f;
	[Export(PropertyHint.Range, "500,10000,100")] public float AuroraRegionScale { get; set; } = 3600.0f;

	private float _auroraCurtain = 0.0f;

	[ExportGroup("Editor Testing")]
	[Export(PropertyHint.Range, "0,24")] public float EditorTimeOfDay = 12.0f;

	public Vector3 SunDirection => SunLight != null ? SunLight.GlobalTransform.Basis.Z : Vector3.Up;
	public Vector3 MoonDirection => MoonLight != null ? MoonLight.GlobalTransform.Basis.Z : Vector3.Down;

	private bool _envSetup = false;

	private global::Zalteno.Core.World.Weather.WeatherManager _weatherManager;

	public static CelestialController Instance { get; private set; }

	public override void _Ready()
	{
		Instance = this;

		// Dev overrides from command-line args
		foreach (var arg in OS.GetCmdlineArgs().Concat(OS.GetCmdlineUserArgs()))
		{
			if (arg == "--eclipse")
			{
				_cliEclipse = true;
				_cliEclipseOffset = 0.0f;
			}
			else if (arg.StartsWith("--eclipse="))
			{
				_cliEclipse = true;
				// Text after "--eclipse=" is the offset in degrees; 10 is that prefix's length, as
				// 13, 14 and 9 are for the other prefixes.
				_cliEclipseOffset = arg[10..].ToFloat();
			}
			else if (arg.StartsWith("--moon-phase="))
			{
				_cliMoonPhase = Mathf.Clamp(arg[13..].ToFloat(), 0.0f, 1.0f);
			}
			else if (arg.StartsWith("--moon-energy="))
			{
				MaxMoonEnergy = arg[14..].ToFloat();
			}
			else if (arg == "--aurora")
			{
				_cliAuroraForce = 1.5f;
			}
			else if (arg.StartsWith("--aurora="))
			{
				_cliAuroraForce = arg[9..].ToFloat();
			}
		}

		// Resolve fallback dependencies if not provided in the inspector
		if (SunLight == null) SunLight = GetNodeOrNull<DirectionalLight3D>("../Sun");
		if (MoonLight == null) MoonLight = GetNodeOrNull<DirectionalLight3D>("../Moon");
		if (EnvironmentRef == null) EnvironmentRef = GetNodeOrNull<WorldEnvironment>("../WorldEnvironment");
		
		GD.Print($"[CelestialController] _Ready: SunLight is {(SunLight == null ? "NULL" : "OK")}");
		GD.Print($"[CelestialController] _Ready: MoonLight is {(MoonLight == null ? "NULL" : "OK")}");

		SetupEnvironment();
		ApplyGraphics();
		GameSettings.OnSettingsChanged += ApplyGraphics;

		_weatherManager = global::Zalteno.Core.World.Weather.WeatherManager.Instance;
		
		if (TimeManagerRef == null)
		{
			TimeManagerRef = TimeManager.Instance;
		}
		
		if (TimeManagerRef != null)
		{
			TimeManagerRef.OnSeasonChanged += HandleSeasonChanged;
			HandleSeasonChanged(TimeManagerRef.CurrentSeason); 
		}
		else
		{
			GD.PushWarning("CelestialController: no TimeManager; the sun will not move automatically.");
		}


	}

	public override void _ExitTree()
	{
		// Clears the static only if it still points here, so a newer controller that already
		// registered is kept.
		if (Instance == this) Instance = null;
		GameSettings.OnSettingsChanged -= ApplyGraphics;

		if (TimeManagerRef != null)
		{
			TimeManagerRef.OnSeasonChanged -= HandleSeasonChanged;
		}
	}

	public override void _Process(double delta)
	{
		if (SunLight == null) return; // Don't run sun logic if we couldn't find the light nodes
		
		if (Engine.IsEditorHint() || TimeManagerRef == null)
		{
			UpdateSunAndMoon(EditorTimeOfDay, 0.5f); // Nominal stand-in year progress for editor
			UpdateSkyShader(EditorTimeOfDay, delta);
			UpdateEnvironment();
			return;
		}

		// TotalInGameSeconds wraps every 86400 s, so 90000 s maps to 1.0 h.
		float actualTimeOfDay = (float)((TimeManagerRef.TotalInGameSeconds % 86400.0) / 3600.0);
		float actualYearProgress = TimeManagerRef.GetYearProgress();
		
		UpdateSunAndMoon(actualTimeOfDay, actualYearProgress);
		UpdateSkyShader(actualTimeOfDay, delta);
		UpdateEnvironment();
	}

	private void UpdateSunAndMoon(float timeOfDay, float yearProgress)
	{
		if (SunLight == null) return;

		// The daily arc lies in the X/Y plane: time of day maps linearly onto the angle
		// over 24 hours. The seasonal tilt then rotates that arc around the X axis.
		
		// 1. Time of Day (angle in radians)
		// The -0.25 offset puts 06:00 and 18:00 on the horizon
		float baseAngle = ((timeOfDay / 24.0f) - 0.25f) * Mathf.Tau;

		// 2. Year Progress (tilt angle simulating the seasons)
		// A sine of the year progress: zero at 0 and 0.5, +23.5 degrees at 0.25 and
		// -23.5 degrees at 0.75, so the transition is smooth all year round.
		float tiltAngleRads = Mathf.Sin(yearProgress * Mathf.Tau) * Mathf.DegToRad(23.5f); 
		
		float moonCycleDuration = 30.0f; // 30 in-game days

		// Current phase within the moon cycle [0, 1)
		double totalDays = (TimeManagerRef != null) ? (TimeManagerRef.TotalInGameSeconds / 86400.0) : 0.0;
		// A --moon-phase override replaces the day-derived phase; the sky shader computes the same
		// fallback so both stay in step.
		double phase = _cliMoonPhase ??
			(totalDays % moonCycleDuration) / moonCycleDuration;

		// Apply phase offset to baseAngle to get the moon's angle
		float moonPhaseAngle = (float)phase * Mathf.Tau;
		// Adding the phase to the sun angle puts the moon on the sun's side at phase 0 (new) and
		// opposite it at 0.5 (full), e.g. phase 0.5 adds pi.
		float moonTimeAngle = baseAngle + moonPhaseAngle;

		// Base direction vector at +Y (noon) for the sun
		var sunUpDir = new Vector3(Mathf.Cos(baseAngle), Mathf.Sin(baseAngle), 0.0f);
		
		// Rotate the vector by the tiltAngleRads around the X axis.
		sunUpDir = sunUpDir.Rotated(Vector3.Right, tiltAngleRads).Normalized();

		// Base direction vector at +Y (noon) for the moon
		var moonUpDir = new Vector3(Mathf.Cos(moonTimeAngle), Mathf.Sin(moonTimeAngle), 0.0f);

		// Moon shares the seasonal tilt so its rise/set path aligns with the sun.
		moonUpDir = moonUpDir.Rotated(Vector3.Right, tiltAngleRads).Normalized();

		// Eclipse override (inspector toggle or --eclipse)
		float cliEclipseOffset = _cliEclipse ? _cliEclipseOffset : ForceEclipseOffsetDegrees;
		if (ForceEclipse || _cliEclipse)
		{
			// Forcing new-moon phase makes lunarBrightness 0, so the moon adds no light while it
			// sits over the sun.
			phase = 0.0; 

			// DEV: angularly offset the moon from the sun so any near-alignment
			// becomes a visible eclipse.
			//  offset 0         -> dead centre  (total eclipse)
			//  offset ~1.5deg   -> partial eclipse
			//  offset >= ~2.9deg (sum of both radii) -> eclipse just misses.
			float eclipseOffsetDeg = cliEclipseOffset;
			if (Mathf.Abs(eclipseOffsetDeg) < 0.001f)
			{
				// A zero offset copies the sun direction exactly, so the separation below is 0 and
				// the factor reaches 1.
				moonUpDir = sunUpDir;
			}
			else
			{
				// Perpendicular to the sun direction
				var eclipseRadialDir = sunUpDir.Cross(Vector3.Up).Normalized();
				// Adds a tangent offset of the requested angle in radians and renormalizes; for
				// small offsets this matches the angle, so 1.5 degrees lands near 0.026 rad of
				// separation, inside the 0.051 rad sum of radii.
				moonUpDir = (sunUpDir + eclipseRadialDir * Mathf.DegToRad(eclipseOffsetDeg)).Normalized();
			}
		}

		// Exact angular separation between the moon and sun discs, compared against each
		// body's angular radius. An eclipse is just "the discs touch", so its severity is
		// always derived from the actual geometry.
		float sunSepRad = Mathf.Acos(Mathf.Clamp(sunUpDir.Dot(moonUpDir), -1.0f, 1.0f));
		const float sunAngularRadius = 0.025f;
		const float moonAngularRadius = 0.026f;
		float sumRadii = sunAngularRadius + moonAngularRadius;
		const float windOver = 0.003f;            // grace band just past total occlusion
		float fullCoverSep = Mathf.Abs(moonAngularRadius - sunAngularRadius) + windOver;
		// Severity is 0 once the discs no longer overlap (separation at or above 0.051 rad) and 1
		// once separation is at or below 0.004 rad (0.001 radius gap plus the 0.003 grace band),
		// linear between; e.g. a separation of 0.0275 rad gives (0.051-0.0275)/(0.051-0.004) =
		// 0.5. The Max guards the divisor if the radii are ever tuned so the band collapses.
		_liveEclipseFactor = Mathf.Clamp((sumRadii - sunSepRad) / Mathf.Max(sumRadii - fullCoverSep, 0.0001f), 0.0f, 1.0f);

		// 3. Build orientation basis utilizing Cross Products
		// Handle gimbal lock using Forward/Back up-direction fallback if directly toward Up
		var sunBasisYDir = Mathf.Abs(sunUpDir.Dot(Vector3.Up)) > 0.99f ? Vector3.Forward : Vector3.Up;
		var moonBasisYDir = Mathf.Abs(moonUpDir.Dot(Vector3.Up)) > 0.99f ? Vector3.Forward : Vector3.Up;

		// Sun Basis: sunUpDir is the direction the sun transform builds FROM
		// In 3D, DirectionalLight3D shines along its local -Z axis, so we align its local +Z with sunUpDir.
		var sunBasisX = sunUpDir.Cross(sunBasisYDir).Normalized();
		var sunBasisY = sunBasisX.Cross(sunUpDir).Normalized();
		
		// Local +Z points toward the body, so the light's -Z shines from it onto the scene;
		// SunDirection and MoonDirection read this same +Z back.
		var sunTransformBasis = new Basis(sunBasisX, sunBasisY, sunUpDir);
		// Add a slight 22.5 degree rotation around the local Z axis (sunUpDir axis)
		SunLight.Basis = sunTransformBasis.Rotated(sunUpDir, Mathf.DegToRad(22.5f));

		// Moon Basis: Local +Z aligns with moonUpDir
		if (MoonLight != null)
		{
			var moonBasisX = moonUpDir.Cross(moonBasisYDir).Normalized();
			var moonBasisY = moonBasisX.Cross(moonUpDir).Normalized();
			
			var moonBasis = new Basis(moonBasisX, moonBasisY, moonUpDir);
			// Add a slight 22.5 degree rotation around the moon's local Z axis
			MoonLight.Basis = moonBasis.Rotated(moonUpDir, Mathf.DegToRad(22.5f));
		}

		const float twilightStart = -0.1f;
		const float twilightEnd = 0.1f;

		// Daylight influence (1.0 for full day, 0.0 for full night)
		float dayStrength = Mathf.SmoothStep(twilightStart, twilightEnd, sunUpDir.Y);
		
		// Moon influence is exact inverse of sun
		float nightStrength = 1.0f - dayStrength;

		// Sun light fade-in just above the horizon (0.0 at or below it, 1.0 from 0.1 up)
		float twilightInfluence = Mathf.SmoothStep(0.0f, 0.1f, sunUpDir.Y);

		// Controlling Light Sources
		if (twilightInfluence > 0.0f)
		{
			// Sun is active
			SunLight.Visible = true;
			float darkness = _weatherManager?.SkyDarken ?? 0.0f;
			// Attenuation stays near 1 until the factor passes 0.25 and bottoms at 3% of sun
			// energy from 0.98 up.
			float eclipseAttenuation = Mathf.Lerp(1.0f, 0.03f, Mathf.SmoothStep(0.25f, 0.98f, _liveEclipseFactor)); // Real eclipses obscure the sun
			// Sun is the celestial master (1.55 base) and carries real shadows
			SunLight.LightEnergy = twilightInfluence * 1.55f
				* Mathf.Lerp(1.0f, 0.34f, darkness) * eclipseAttenuation;
			SunLight.ShadowOpacity = Mathf.Lerp(1.0f, 0.12f, Mathf.SmoothStep(0.25f, 0.95f, darkness));

			// Dynamic Light Color tied to sunUpDir.Y specifically
			Color redOrange = new Color(1.0f, 0.4f, 0.1f, 1.0f); // Reddish-orange
			Color sunset = new Color(1.0f, 0.76f, 0.38f, 1.0f); // Orange-yellow
			Color goldenWhite = new Color(1.0f, 0.98f, 0.92f, 1.0f); // Golden-white

			Color currentColor;
			// Colour runs red-orange at Y 0 to orange-yellow at 0.08, then to golden-white at
			// 0.33; e.g. Y 0.205 is halfway along the second blend.
			if (sunUpDir.Y < 0.08f)
			{
				// Blend exactly from Reddish-Orange (at the horizon) to Orange-Yellow (at 0.08)
				float t = Mathf.Clamp(sunUpDir.Y / 0.08f, 0.0f, 1.0f);
				currentColor = redOrange.Lerp(sunset, t);
			}
			else
			{
				// Blend exactly from Orange-Yellow (at 0.08) to Golden-White (at 0.33)
				float t = Mathf.Clamp((sunUpDir.Y - 0.08f) / 0.25f, 0.0f, 1.0f);
				currentColor = sunset.Lerp(goldenWhite, t);
			}
			
			SunLight.LightColor = currentColor;
		}
		else
		{
			// Sun is down -> Completely turn off to allow moonlight to dominate seamlessly
			SunLight.Visible = false;
		}

		// Lunar Illumination (dim fill light only at night)
		if (MoonLight != null)
		{
			float moonUpDirY = moonUpDir.Y;
			float moonElevationInfluence = Mathf.SmoothStep(0.0f, 0.1f, moonUpDirY);
			// Waxing-then-waning brightness: 0 at new moon, peak at full
			float lunarBrightness = Mathf.Sin((float)phase * Mathf.Pi);
			
			// All four factors multiply, so a new moon (phase 0 or 1), a moon below the horizon or
			// a day sky each give zero energy and hide the light.
			float moonEnergy = nightStrength * moonElevationInfluence * lunarBrightness * MaxMoonEnergy;

			if (moonEnergy > 0.0f)
			{
				MoonLight.Visible = true;
				MoonLight.LightEnergy = moonEnergy;
			}
			else
			{
				MoonLight.Visible = false;
			}
		}
	}

	private void ApplyGraphics()
	{
		global::Zalteno.Core.App.GraphicsSettings.ApplyEnvironment(EnvironmentRef?.Environment, SunLight);
	}

	private void SetupEnvironment()
	{
		// Runs only once per controller; later passes through UpdateEnvironment override exposure
		// and glow every frame, so these values are starting points.
		if (EnvironmentRef == null || EnvironmentRef.Environment == null || _envSetup) return;
		var env = EnvironmentRef.Environment;

		// ACES with restrained exposure: bright noon surfaces still leave headroom so
		// snow drifts and high-albedo regions keep detail instead of clipping together.
		env.TonemapMode = Godot.Environment.ToneMapper.Aces;
		env.TonemapExposure = 1.05f;
		env.TonemapWhite = 6.0f;
		env.AdjustmentEnabled = true;
		// Slightly reduced saturation with a mild contrast lift.
		env.AdjustmentSaturation = 0.92f;
		env.AdjustmentContrast = 1.08f;
		env.AdjustmentBrightness = 1.0f;

		// Contact occlusion (roots/overhangs/cliff seams read as volume),
		// a wide low-amount SSIL bounce, and SSR for wet stone and the sea.
		env.SsaoEnabled = true;
		env.SsaoRadius = 1.8f;
		env.SsaoIntensity = 2.5f;
		env.SsaoPower = 1.4f;
		env.SsaoDetail = 0.6f;
		env.SsilEnabled = true;
		env.SsilRadius = 5.0f;
		env.SsilIntensity = 0.85f;
		env.SsrEnabled = true;
		env.SsrMaxSteps = 64;
		env.SsrFadeIn = 0.15f;
		env.SsrFadeOut = 2.0f;
		env.SsrDepthTolerance = 0.2f;
		// SDFGI bounce with occlusion and sky light.
		env.SdfgiEnabled = true;
		env.SdfgiUseOcclusion = true;
		env.SdfgiReadSkyLight = true;
		env.SdfgiBounceFeedback = 0.8f;
		env.SdfgiCascades = 4;
		env.SdfgiMinCellSize = 0.2f;

		// Soft bloom tied to real HDR bright regions.
		env.GlowEnabled = true;
		env.GlowNormalized = true;
		env.GlowIntensity = 0.8f;
		env.GlowBloom = 0.16f;
		env.GlowHdrThreshold = 1.05f;
		env.GlowBlendMode = Godot.Environment.GlowBlendModeEnum.Screen;

		_envSetup = true;
	}

	private float? _cliMoonPhase;
	private float? _cliAuroraForce;

	private void UpdateEnvironment()
	{
		if (EnvironmentRef == null || EnvironmentRef.Environment == null) return;

		var env = EnvironmentRef.Environment;

		// Weather drives all live, blended atmosphere. Fall back to static exports if no manager.
		float liveFog = Fogginess;
		Color liveWeatherTint = WeatherTint;
		float skyDim = 0.0f;
		float flash = 0.0f;
		if (_weatherManager != null)
		{
			liveFog = _weatherManager.LiveFogginess;
			liveWeatherTint = _weatherManager.LiveAtmosphereTint;
			skyDim = _weatherManager.SkyDarken;       // overcast / storm dim the day
			flash = _weatherManager.LightningFlash;   // momentary sky whiteout boost
		}
		
		var sunUpDir = SunDirection;

		// Same elevation bounds as the sun/moon light handoff in UpdateSunAndMoon.
		const float twilightStart = -0.1f;
		const float twilightEnd = 0.1f;

		// Day Strength derives naturally from the Sun's more universal Y-elevation.
		float dayStrength = Mathf.SmoothStep(twilightStart, twilightEnd, sunUpDir.Y);
		// Peaks at 1 with the sun on the horizon in either direction and reaches 0 at |Y| 0.35, so
		// dawn and dusk both get the accent.
		float twilightInfluence = 1.0f - Mathf.SmoothStep(0.0f, 0.35f, Mathf.Abs(sunUpDir.Y));

		// Smooth night dimming directly tied to the sun's orbital status
		// Night has a distinct cool blue natural hue
		Color nightColor = new Color(0.155f, 0.185f, 0.27f, 1.0f);
		Color dayColor = new Color(0.6f, 0.65f, 0.7f);

		// Blend using the exact same dayStrength mask used by the DirectionalLight
		var finalLightColor = nightColor.Lerp(dayColor, dayStrength);

		// Warm, passive sunset accent at the horizon crossing
		Color sunsetColor = new Color(0.42f, 0.28f, 0.32f, 1.0f);
		finalLightColor = finalLightColor.Lerp(sunsetColor, twilightInfluence * 0.75f);

		// Eclipses dim overall surface ambience
		float eclipseAmbienceMod = Mathf.Lerp(1.0f, 0.08f, Mathf.SmoothStep(0.2f, 0.95f, _liveEclipseFactor));
		finalLightColor *= eclipseAmbienceMod;

		// Night factor fades out as the day strengthens
		float nightFactor = 1.0f - Mathf.SmoothStep(0.0f, 0.35f, dayStrength);

		// Evaluate night intensity strictly based on the actual directional light energy being emitted by the moon
		float moonNightEnergy = 0.0f;
		// Reads the energy UpdateSunAndMoon set this frame; the guard keeps the division by
		// MaxMoonEnergy finite.
		if (MoonLight != null && MoonLight.Visible && MaxMoonEnergy > 0.001f)
		{
			// Ratio of active energy relative to its absolute max
			float moonBrightnessRatio = Mathf.Clamp(MoonLight.LightEnergy / MaxMoonEnergy, 0.0f, 1.0f);
			moonNightEnergy = moonBrightnessRatio * Mathf.SmoothStep(0.0f, 0.15f, MoonDirection.Y);
		}

		// Reduce the resultant night mix by up to 85% when the moon is at its peak brightness.
		float finalNightMix = Mathf.Clamp(nightFactor * (1.0f - moonNightEnergy * 0.85f), 0.0f, 1.0f);

		// Normalize overall PBR radiance energy
		env.TonemapExposure = Mathf.Lerp(1.05f, 1.85f, finalNightMix) * Mathf.Lerp(1.0f, 1.3f, skyDim);

		// ---- 2. Dynamic Sky Color Tweening (Ambient / PBR Deep Shadows) ----
		// Deep Night (< -0.1)
		Color nightColorSky = new Color(0.032f, 0.045f, 0.075f, 1.0f);
		// Day (> 0.3)
		Color dayColorSky = new Color(0.62f, 0.78f, 0.92f, 1.0f);
		// Twilight/Sunrise (0.0)
		Color sunsetColorSky = new Color(0.85f, 0.48f, 0.26f, 1.0f);
		
		var currentAmbientColor = nightColorSky
			.Lerp(dayColorSky, dayStrength)
			.Lerp(sunsetColorSky, twilightInfluence * 0.85f);

		// Eclipses pull the sky back toward its night colour
		currentAmbientColor = currentAmbientColor.Lerp(nightColorSky,
			Mathf.SmoothStep(0.2f, 0.95f, _liveEclipseFactor) * 0.88f);

		// Overcast sky greying
		Color greySky = new Color(0.8f, 0.82f, 0.84f, 1.0f) * Mathf.Lerp(0.1f, 1.0f, dayStrength);
		currentAmbientColor = currentAmbientColor
			.Lerp(greySky, Mathf.Clamp(liveFog * 0.85f, 0.0f, 0.85f));

		// ---- 3. Dynamic Fog Color Tweening (Atmospheric Scatter / Fog Plane) ----
		Color currentFogLight = finalLightColor * liveWeatherTint;
		Color currentFogAmbient = currentAmbientColor * liveWeatherTint;
		// The light colour feeds ambient and the sky colour feeds fog light; the cross-over is
		// intended since both are then tinted by the weather.
		env.AmbientLightColor = currentFogLight.Lerp(currentFogLight * 0.55f, skyDim);
		env.FogLightColor = currentFogAmbient.Lerp(currentFogAmbient * 0.45f, skyDim);

		// Lightning flashes lift the ambient; canopy shading scales it.
		env.AmbientLightEnergy = (1.0f + flash * 3.5f) * Foliage.CanopyField.AmbientScale;

		// ---- Dynamic Volumetric Fog Scaling ----
		// Altitude attenuation: thicker air near sea level, thinning at higher altitudes.
		var cam = GetViewport()?.GetCamera3D();
		float camY = (cam != null && GodotObject.IsInstanceValid(cam)) ? Mathf.Max(cam.GlobalPosition.Y, 0.0f) : 0.0f;

		// Fog distance grows from 4800 units at sea level to 13500 units at 250 units altitude.
		float altitudeFalloff = Mathf.Clamp(camY / 250.0f, 0.0f, 1.0f);
		// Example: at 125 units altitude the falloff is 0.5, giving Lerp(1600, 4500, 0.5)*3 = 9150
		// units.
		float calmFogDistance = Mathf.Lerp(1600.0f, 4500.0f, altitudeFalloff) * 3.0f;

		// ---- Weather State Amplification ----
		// Extreme adverse atmosphere (blizzards, dense fog, sandstorms) collapses the visibility horizon.
		float weatherDistance = TerrainNoise.SmoothStep(0.0f, 0.95f, liveFog);
		// Full bad weather drives the distance toward 90 units; the next line keeps it from ever
		// falling below 45.
		float fogDistance = Mathf.Lerp(calmFogDistance, 90.0f, weatherDistance); // Clamps to an 90-meter horizon under full extreme scatter states
		fogDistance = Mathf.Max(fogDistance, 45.0f); // Absolute safety limit

		float fogBlend = TerrainNoise.SmoothStep(0.05f, 0.65f, liveFog);

		// Ground blizzard: fog thickens further, most strongly when the camera is
		// close to the ground.
		float groundBlizzard = _weatherManager?.GroundBlizzard ?? 0.0f;
		if (groundBlizzard > 0.01f && cam != null && GodotObject.IsInstanceValid(cam))
		{
			var worldRt = WorldRuntime.Current;
			// Without a world runtime the ground is taken at camera height, which counts as fully
			// near-ground.
			float groundY = worldRt?.Surface.Height(cam.GlobalPosition.X, cam.GlobalPosition.Z) ?? cam.GlobalPosition.Y;
			float aboveGround = cam.GlobalPosition.Y - groundY;
			float nearGround = 1.0f - Mathf.Clamp(aboveGround / 26.0f, 0.0f, 1.0f);
			float blizzardBlend = groundBlizzard * (0.45f + 0.55f * nearGround);
			// Multiplying by (14/d)^b moves log-distance a fraction b toward 14: b 0 keeps d, b 1
			// gives exactly 14; e.g. d 4800 with b 0.5 gives about 259.
			fogDistance *= MathF.Pow(14.0f / fogDistance, blizzardBlend); // pulls the fog distance toward ~14 m
			fogDistance = Mathf.Max(fogDistance, 13.0f);
			fogBlend = Mathf.Max(fogBlend, blizzardBlend);
		}

		// ---- DEPTH FOG PARAMETERS ----
		env.FogEnabled = true;
		env.FogMode = Godot.Environment.FogModeEnum.Exponential;
		// Exponential fog at density 3/d leaves about e^-3, roughly 5%, of the scene visible at
		// distance d.
		env.FogDensity = 3.0f / fogDistance;
		env.FogSunScatter = twilightInfluence * 0.12f * (1.0f - _liveEclipseFactor);

		// Aerial perspective rises with weather darkening.
		env.FogAerialPerspective = Mathf.Lerp(0.6f, 1.0f, skyDim);
		// The skybox haze tracks overall weather darkness; terrain fog follows
		// fogBlend above, including a close ground blizzard.
		float skyFogShare = Mathf.Clamp(Mathf.Max(fogBlend, skyDim * 0.45f), 0.15f, 1.0f);
		env.FogSkyAffect = skyFogShare * Mathf.Lerp(1.0f, 0.15f, _liveEclipseFactor);
		env.GlowIntensity = Mathf.Lerp(0.75f, 0.95f, twilightInfluence) * Mathf.Lerp(1.0f, 0.7f, _liveEclipseFactor);

		// Volumetric fog stays off; depth fog is the supported path.
		env.VolumetricFogEnabled = false;
	}

	private void UpdateSkyShader(float timeOfDay, double delta)
	{
		if (EnvironmentRef == null) return;
		var sky = EnvironmentRef.Environment?.Sky;
		if (sky?.SkyMaterial is ShaderMaterial shaderMat)
		{
			// Use the combined continuous tilt angle for the sky shader too
			float baseAngle = ((timeOfDay / 24.0f) - 0.25f) * Mathf.Tau;
			
			double totalDays = (TimeManagerRef != null) ? (TimeManagerRef.TotalInGameSeconds / 86400.0) : 0.0;
			double phase = _cliMoonPhase ?? (totalDays % 30.0) / 30.0;

			float currentSeasonShaderValue = 1.0f; // Default Spring
			if (TimeManagerRef != null)
			{
				currentSeasonShaderValue = TimeManagerRef.CurrentSeason switch
				{
					Season.Winter => 0.0f,
					Season.Spring => 1.0f,
					Season.Summer => 2.0f,
					Season.Autumn => 3.0f,
					_ => 1.0f
				};
			}

			// Cloud parameters: coverage, cirrus, cloud opacity, drift and darkening come
			// live from WeatherManager when present.
			float cloudCoverage = CloudCoverage;
			if (_weatherManager != null)
			{
				cloudCoverage = _weatherManager.LiveCloudCoverage;
				shaderMat.SetShaderParameter("cirrus_amount", _weatherManager.LiveCirrus);
				shaderMat.SetShaderParameter("cloud_opacity", _weatherManager.LiveCloudOpacity);
				shaderMat.SetShaderParameter("cloud_wind_drift",
					new Vector2((float)_weatherManager.CloudWindDriftX, (float)_weatherManager.CloudWindDriftY));
				// Wind heading as a unit vector for the cloud shader.
				Vector2 windDirNorm = new Vector2(
					Mathf.Cos(Mathf.DegToRad(_weatherManager.WindAngleDegrees)),
					Mathf.Sin(Mathf.DegToRad(_weatherManager.WindAngleDegrees)));
				shaderMat.SetShaderParameter("wind_dir_norm", windDirNorm);
				shaderMat.SetShaderParameter("cloud_turbulence", _weatherManager.CloudTurbulence);
				shaderMat.SetShaderParameter("sky_darken", _weatherManager.SkyDarken);
				shaderMat.SetShaderParameter("lightning_flash", _weatherManager.LightningFlash);
				shaderMat.SetShaderParameter("atmosphere_tint", _weatherManager.LiveAtmosphereTint);
			}

			shaderMat.SetShaderParameter("sun_direction", SunDirection);
			shaderMat.SetShaderParameter("moon_direction", MoonLight?.GlobalTransform.Basis.Z ?? Vector3.Down);
			shaderMat.SetShaderParameter("moon_phase", (float)phase);
			shaderMat.SetShaderParameter("eclipse_factor", _liveEclipseFactor);
			// Rotate the sky texture so the sun lands precisely at the shader meridian (X = 0.0)
			shaderMat.SetShaderParameter("sky_rotation", baseAngle);
			shaderMat.SetShaderParameter("season_progress", currentSeasonShaderValue);
			shaderMat.SetShaderParameter("cloud_coverage", cloudCoverage);

			// ---- Aurora curtains ----
			// The target is gated by darkness, clear sky, latitude, a regional field and a
			// per-night draw; the live value eases toward it (faster up than down).
			float skyDarkenNow = _weatherManager?.SkyDarken ?? 0.0f;
			float auroraTarget = ComputeAuroraCurtainTarget(SunDirection.Y, cloudCoverage,
				skyDarkenNow, currentSeasonShaderValue);
			// Curtains rise at 0.42 per second and fade at 0.22 per second, so a target drop
			// lingers about twice as long as it took to build.
			float auroraRate = (auroraTarget > _auroraCurtain ? 0.42f : 0.22f) * (float)delta;
			_auroraCurtain = Mathf.MoveToward(_auroraCurtain, auroraTarget, auroraRate);
			// Snaps tiny tails to exactly zero so the shader sees a clean off.
			if (_auroraCurtain < 0.003f) _auroraCurtain = 0.0f;
			shaderMat.SetShaderParameter("aurora_curtain_intensity", _auroraCurtain);
		}
	}

	/// <summary>
	/// Target curtain strength: darkness, clear sky, latitude, a drifting regional field
	/// and a per-night draw, scaled by season.
	/// </summary>
	private float ComputeAuroraCurtainTarget(float sunElevation, float cloudCoverage, float skyDarken,
		float seasonShaderValue)
	{
		if (!AuroraCurtainEnabled) return 0.0f;
		// A forced strength bypasses every other gate, including daylight.
		if (_cliAuroraForce.HasValue) return _cliAuroraForce.Value; // dev: --aurora[=strength]

		// Darkness is 1 once the sun is at or below -0.22 elevation and 0 at or above -0.06.
		float darkness = 1.0f - Mathf.SmoothStep(-0.22f, -0.06f, sunElevation);
		if (darkness <= 0.001f) return 0.0f;

		float clearSky = Mathf.Clamp(1.0f - cloudCoverage * 1.15f - skyDarken * 1.4f, 0.0f, 1.0f);
		if (clearSky <= 0.001f) return 0.0f;

		// Maps the minimum latitude to 0 and 75 degrees to 1; e.g. 45 degrees with a 42 minimum
		// gives 3/33, about 0.09. The Max keeps the divisor at least 1 if the minimum is set near
		// or past 75.
		float latitude = Mathf.Clamp((Latitude - AuroraMinLatitude) / Mathf.Max(75.0f - AuroraMinLatitude, 1.0f), 0.0f, 1.0f);
		if (latitude <= 0.0f) return 0.0f;

		double seconds = TimeManagerRef?.TotalInGameSeconds ?? 0.0;
		double hours = seconds / 3600.0;

		// Regional field sampled at the camera, drifting with time; without a camera a
		// neutral default applies.
		float regional = 0.55f;
		var camera = GetViewport()?.GetCamera3D();
		if (camera != null && GodotObject.IsInstanceValid(camera) && AuroraRegionScale > 1.0f)
		{
			// Offsets the sample point by 55 units per in-game hour in X and -34 in Z, so the
			// field drifts across the world over time.
			float macroSx = (float)(hours * 55.0), macroSz = (float)(hours * -34.0);
			float rx = (camera.GlobalPosition.X + macroSx) / AuroraRegionScale;
			float rz = (camera.GlobalPosition.Z + macroSz) / AuroraRegionScale;
			regional = Mathf.Clamp((TerrainNoise.Fbm(10514506, rx, rz, 3, 1.0f, 2.0f, 0.5f) + 0.12f) * 1.7f, 0.0f, 1.0f);
		}
		if (regional <= 0.001f) return 0.0f;

		// Per-night identity from a hash of the day number.
		uint nightDay = (uint)(int)Math.Floor(seconds / 86400.0);
		float nightSalt = Hash01(unchecked(nightDay * 0x9E3779B1u ^ 0x9E3779B9u));
		float wave = Mathf.Sin((float)(hours * 1.7) + nightSalt * 20.0f)
			* Mathf.Sin((float)(hours * 0.41) + 3.0f);
		float visibility = Mathf.Clamp(0.55f + 0.55f * wave, 0.0f, 1.0f);

		// Most nights few or no curtains: low per-night salts leave the sky dormant.
		float appearance = Mathf.Clamp(nightSalt * 1.35f - 0.28f, 0.0f, 1.0f) * visibility;
		if (appearance <= 0.001f) return 0.0f;

		// Season gate: strongest in winter, then autumn and spring, weakest in summer.
		float seasonFactor = seasonShaderValue < 0.5f ? 1.0f // Winter
				: seasonShaderValue > 2.5f ? 0.9f            // Autumn
				: seasonShaderValue > 1.5f ? 0.3f            // Summer
				: 0.6f;                                       // Spring

		return AuroraCurtainMaxIntensity * darkness * clearSky * latitude * regional * appearance * seasonFactor;
	}

	/// <summary>Tiny integer hash to a 0..1 float, local to the night's modulator.</summary>
	private static float Hash01(uint x)
	{
		x ^= x >> 16; x *= 0x7FEB352Du;
		x ^= x >> 15; x *= 0x846CA68Bu;
		x ^= x >> 16;
		// Keeps the low 24 bits and divides by 2^24-1, so the result covers 0..1 inclusive.
		return (x & 0xFFFFFF) / 16777215f;
	}

	private void HandleSeasonChanged(Season newSeason)
	{
		if (SunLight == null) return;

		// Spring and Autumn leave the current colour as it is; UpdateSunAndMoon overwrites
		// LightColor every frame the sun is up anyway.
		switch (newSeason)
		{
			case Season.Winter:
				SunLight.LightColor = WinterSunColor;
				break;
			case Season.Summer:
				SunLight.LightColor = SummerSunColor;
				break;
		}
	}
}
