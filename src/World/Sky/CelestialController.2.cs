/*
 * Turns game time, day of year and observer position into sun and moon directions, then uses them
 * to drive the sky shader, the directional sun lights, tonemap exposure, ambient light, distance
 * and volumetric fog, glass lighting and an aurora curtain. _Ready reads command-line overrides,
 * finds the lights and environment, creates a second sun light for shadow cross-fades and a
 * volumetric noise fog child, and applies the environment defaults once. Per frame, once a sun
 * light exists, _Process picks editor or TimeManager inputs and calls UpdateSunAndMoon,
 * UpdateSkyShader and UpdateEnvironment in that order; the later two read the sun, moon and
 * eclipse fields rather than recomputing them. Values such as _indoors, _auroraCurtain and
 * _shaftStrength are eased toward targets by the frame delta. Dusk-fog event days come from a
 * seeded schedule with one event in each four-day window.
 */
using Godot;
using System;
using System.Linq;
using Zalteno.Core.App;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.World.Sky;

/// <summary>
/// Master driver for the visual world-sky system.
///
/// Computes sun and moon positions on every render frame, writes them to the
/// sky shader material of the WorldEnvironment, and drives the sun/moon
/// directional lights, ambient light, fog, aurora and indoor dimming.
///
/// Architecture:
///   _Process()   — runs in the editor (Engine.IsEditorHint()) and at runtime.
///                  Drives everything off TimeManager when present, falling back
///                  to the editor-exported EditorTimeOfDay / EditorDayOfYear /
///                  EditorWorldPosition properties when not.
///   ComputeState()
///               — the pure astronomical computation. Returns a CelestialState
///                  record so debug overlays and tests can introspect without
///                  touching the scene.
///   SunAltitudeDegrees / MoonAltitudeDegrees — convenience getters for HUD debug.
///   Latitude     — configurable; sets the polar tilt of the observer.
///   Longitude    — configurable; converts the game time to *local* solar time.
/// </summary>
[Tool]
public partial class CelestialController : Node3D
{
    // ── Templates ──────────────────────────────────────────────────────────────

    public readonly record struct CelestialState(
        Vector3 SunDirection,
        Vector3 MoonDirection,
        float MoonPhase,            // 0..1, 0=new, 0.5=full
        float EffectiveLatitude,
        float EffectiveLongitude,
        float LocalSolarTime,       // 0..24, 12 = solar noon
        float SiderealRotation,
        Vector3 CelestialPole,
        float SunAltitudeDeg,
        float MoonAltitudeDeg);

    /// <summary>
    /// Set in _Ready and cleared in _ExitTree only while it still points at this node, so a newer
    /// controller's registration survives an older one leaving the tree.
    /// </summary>
    public static CelestialController Instance { get; private set; }

    /// <summary>
    /// Month lengths in days: phase is physicalDays divided by the synodic month, and the moon's
    /// node angle turns once per draconic month.
    /// </summary>
    private const double SynodicMonth    = 29.530588853;
    private const double DraconicMonth   = 27.212220817;
    /// <summary>
    /// Axial tilt, which bounds the sun's declination to about ±23.44 degrees; the next constant
    /// bounds the moon's offset from the ecliptic to about ±5.15 degrees.
    /// </summary>
    private const double EarthObliquityDeg = 23.439291;
    private const double MoonInclinationDeg = 5.145396;
    /// <summary>
    /// Day of a 365-day year at which dayAngle is zero; ComputeState scales it by daysPerYear/365,
    /// so a 28-day year puts the equinox near day 6.06.
    /// </summary>
    private const double SpringEquinoxDay = 79.0;

    // Height of the notional pole whose shadow tip is measured in ShadowTip.
    private const float ShadowPoleHeight = 10f;

    // No sooner than this between two small moves of the shadow.
    private const ulong ShadowStepMinMsec = 250;

    /// <summary>
    /// Length of the upward ray in Enclosure; WallReach is the length of each of its eight
    /// horizontal rays.
    /// </summary>
    private const float RoofReach = 30f;
    private const float WallReach = 14f;
    /// <summary>
    /// Enclosure is raycast at this interval rather than every frame; IndoorEaseRate of 1.6 per
    /// second makes a full 0 to 1 swing of _indoors take about 0.63 s.
    /// </summary>
    private const float IndoorCheckSeconds = 0.15f;
    private const float IndoorEaseRate = 1.6f;
    /// <summary>
    /// When fully indoors, fog visibility is raised to at least this many metres, and volumetric
    /// fog density is multiplied by IndoorVolumetricShare.
    /// </summary>
    private const float IndoorVisibility = 700f;
    private const float IndoorVolumetricShare = 0.12f;
    /// <summary>
    /// Collision mask handed to the Rays.Cast calls in Enclosure.
    /// </summary>
    private const uint IndoorMask = 8257u;

    /// <summary>
    /// XORed into the world seed before every WorldSeed.Hash call in IsDuskFogEventDay, giving the
    /// dusk-fog schedule its own hash input.
    /// </summary>
    private const int DuskFogSalt = 1179600723;

    /// <summary>
    /// Shader uniform names are cached as StringName fields so the per-frame SetShaderParameter
    /// calls in UpdateSkyShader need no string conversion.
    /// </summary>
    private static readonly StringName ParamAtmosphereTint = "atmosphere_tint";

    private static readonly StringName ParamAuroraCurtainIntensity = "aurora_curtain_intensity";

    private static readonly StringName ParamCirrusAmount = "cirrus_amount";

    private static readonly StringName ParamCloudCoverage = "cloud_coverage";

    private static readonly StringName ParamCloudOpacity = "cloud_opacity";

    private static readonly StringName ParamCloudTurbulence = "cloud_turbulence";

    private static readonly StringName ParamCloudWindDrift = "cloud_wind_drift";

    /// <summary>
    /// Receives _liveEclipseFactor, the same value that dims ambient light, fog and glow in
    /// UpdateEnvironment.
    /// </summary>
    private static readonly StringName ParamEclipseFactor = "eclipse_factor";

    private static readonly StringName ParamLightningFlash = "lightning_flash";

    private static readonly StringName ParamMoonDirection = "moon_direction";

    private static readonly StringName ParamMoonPhase = "moon_phase";

    private static readonly StringName ParamCelestialPole = "celestial_pole";

    private static readonly StringName ParamSeasonProgress = "season_progress";

    private static readonly StringName ParamSkyDarken = "sky_darken";

    /// <summary>
    /// Receives _siderealRotation, the hour angle plus the sun's right ascension from the last sky
    /// computation.
    /// </summary>
    private static readonly StringName ParamSkyRotation = "sky_rotation";

    private static readonly StringName ParamSunDirection = "sun_direction";

    private static readonly StringName ParamWindDirNorm = "wind_dir_norm";

    private static readonly Color NightLightColor = new Color(0.50f, 0.62f, 1.00f);
    private static readonly Color MoonLightColor  = new Color(0.66f, 0.74f, 0.95f);

    private const float NightLightEnergy = 0.09f;

    /// <summary>
    /// In StepShadowDirection a turn above one degree counts as a step even when the shadow tip has
    /// moved less than ShadowStepMetres.
    /// </summary>
    private static readonly float ShadowStepMaxAngle = Mathf.DegToRad(1.0f);

    /// <summary>
    /// Turns of five degrees or more skip the step throttle altogether and come back with snap set.
    /// </summary>
    private static readonly float ShadowSnapAngle = Mathf.DegToRad(5f);
    // ── Exports ────────────────────────────────────────────────────────────────

    [Export] public TimeManager TimeManagerRef;
    /// <summary>
    /// Any of these left unassigned are looked up in _Ready as the sibling nodes Sun, Moon and
    /// WorldEnvironment.
    /// </summary>
    [Export] public DirectionalLight3D SunLight;
    [Export] public DirectionalLight3D MoonLight;
    [Export] public WorldEnvironment EnvironmentRef;

    [ExportGroup("Celestial Mechanics")]
    /// Observer latitude in degrees. 50 = temperate UK-like; 0 would be equator.
    [Export(PropertyHint.Range, "-90,90,0.1")]
    public float Latitude { get; set; } = 50f;

    /// Observer longitude in degrees, used to convert the game time into
    /// this world location's own local solar time. 0 = Greenwich.
    [Export(PropertyHint.Range, "-180,180,0.1")]
    public float Longitude { get; set; } = 0f;

    /// Use the observer's horizontal world position to vary latitude and
    /// longitude across the loaded world.
    [Export]
    public bool UseWorldPosition { get; set; } = true;

    /// <summary>
    /// Total latitude range across the world: an observer at Z equal to the world radius gets
    /// Latitude plus half the span, so with 30 degrees Z = radius/2 adds 7.5 degrees.
    /// </summary>
    [Export(PropertyHint.Range, "0,90,0.5")]
    public float WorldLatitudeSpan { get; set; } = 30f;

    /// <summary>
    /// Same mapping along X for longitude; in ComputeState each 15 degrees away from Longitude
    /// shifts local solar time by one hour.
    /// </summary>
    [Export(PropertyHint.Range, "0,180,0.5")]
    public float WorldLongitudeSpan { get; set; } = 30f;

    /// <summary>
    /// Read by the aurora latitude gate in ComputeAuroraCurtainTarget.
    /// </summary>
    public float EffectiveLatitude { get; private set; } = 50f;
    public float EffectiveLongitude { get; private set; } = 0f;

    /// <summary>
    /// Passed to the sky shader as moon_phase.
    /// </summary>
    public float CurrentMoonPhase { get; private set; } = 0.5f;

    /// <summary>
    /// Asin of the Y component of a unit direction gives its elevation; the clamp keeps asin
    /// defined when rounding pushes Y just past ±1. Y of 0.5 reads as 30 degrees.
    /// </summary>
    public float SunAltitudeDegrees =>
        Mathf.RadToDeg(Mathf.Asin(Mathf.Clamp(SunDirection.Y, -1f, 1f)));

    public float MoonAltitudeDegrees =>
        Mathf.RadToDeg(Mathf.Asin(Mathf.Clamp(MoonDirection.Y, -1f, 1f)));

    [ExportGroup("Colors")]
    [Export] public Color WinterSunColor = new Color(0.8f, 0.9f, 1.0f, 1.0f);
    [Export] public Color SummerSunColor = new Color(1.0f, 0.95f, 0.8f, 1.0f);

    [ExportGroup("Atmosphere")]
    [Export(PropertyHint.Range, "0,1")] public float Fogginess;
    [Export(PropertyHint.Range, "0,1")] public float CloudCoverage = 0.45f;
    [Export] public Color WeatherTint = Colors.White;

    /// Editor / QA eclipse override.
    [Export] public bool ForceEclipse { get; set; } = false;

    [Export] public float ForceEclipseOffsetDegrees { get; set; } = 0f;

    /// <summary>
    /// Set by --eclipse or --eclipse=N; _cliEclipseOffset holds N, or zero for the bare flag.
    /// </summary>
    private bool _cliEclipse = false;

    private float _cliEclipseOffset = 0f;

    /// Live eclipse factor (0..1).
    public float LiveEclipseFactor => _liveEclipseFactor;

    /// <summary>
    /// Eclipse strength 0..1; UpdateEnvironment starts dimming ambient light above 0.2 and pulls
    /// fog toward the night colour, and UpdateGlassLighting dims daylight by up to 90 percent.
    /// </summary>
    private float _liveEclipseFactor;

    [ExportGroup("Moon Lighting")]
    [Export(PropertyHint.Range, "0,1,0.01")]
    public float MaxMoonEnergy { get; set; } = 0.26f;

    /// <summary>
    /// Set by --moon-phase, clamped to 0..1; ComputeState prefers it over both the editor phase and
    /// the computed one.
    /// </summary>
    private float? _cliMoonPhase;

    // --aurora[=N] forces the curtain on at intensity N and skips the sun, cloud
    // and latitude gates, purely so it can be screen-checked day or night and at the
    // equator; left null in normal play, the computed target is used.
    private float? _cliAuroraForce;

    /// <summary>
    /// Eased aurora intensity sent to the shader; UpdateSkyShader moves it toward
    /// ComputeAuroraCurtainTarget each call.
    /// </summary>
    private float _auroraCurtain;

    [ExportGroup("Aurora")]
    /// Master toggle.
    [Export]
    public bool AuroraCurtainEnabled { get; set; } = true;

    /// Ceiling intensity; seasons scale below this.
    [Export(PropertyHint.Range, "0,3,0.05")]
    public float AuroraCurtainMaxIntensity { get; set; } = 1.5f;

    /// Observer latitude below which no aurora shows.
    [Export(PropertyHint.Range, "0,80,1")]
    public float AuroraMinLatitude { get; set; } = 42f;

    /// World-space metres per curtain lobe.
    [Export(PropertyHint.Range, "500,10000,100")]
    public float AuroraRegionScale { get; set; } = 3600f;

    [ExportGroup("Shadows")]
    /// How far the tip of a ShadowPoleHeight pole's shadow must travel before
    /// the shadow steps. Zero moves it whenever the sun moves.
    [Export(PropertyHint.Range, "0,1,0.01")]
    public float ShadowStepMetres { get; set; } = 0.04f;

    /// Seconds over which the two sun lights cross-fade after a shadow jump.
    [Export(PropertyHint.Range, "0,3,0.05")]
    public float ShadowFadeSeconds { get; set; }

    /// <summary>
    /// Returned by SunDirection only while SunLight is assigned; otherwise SunDirection reports
    /// straight up.
    /// </summary>
    private Vector3 _sunDirection = Vector3.Up;

    /// <summary>
    /// Direction the shadow was last moved to, whether one has been set yet, and the tick in
    /// milliseconds of that move, all kept by StepShadowDirection.
    /// </summary>
    private Vector3 _shadowDirection;
    private bool _hasShadowDirection;
    private ulong _shadowStepAt;

    /// <summary>
    /// Tick at which a cross-fade began; ApplySunLights measures fade progress from it.
    /// </summary>
    private ulong _shadowFadeAt;

    /// <summary>
    /// False while a cross-fade is running; ApplySunLights sets it back to true once the linear
    /// fade reaches 1.
    /// </summary>
    private bool _shadowSnapped = true;

    /// <summary>
    /// Runtime copy of SunLight made in _Ready; it is the other half of the shadow cross-fade and
    /// stays null in the editor.
    /// </summary>
    private DirectionalLight3D _sunLightB;

    /// <summary>
    /// Chooses which light of the pair ActiveSun returns.
    /// </summary>
    private bool _sunIsA = true;

    /// <summary>
    /// Set by ApplySunLights; UpdateEnvironment uses it to allow light shafts and
    /// UpdateGlassLighting to choose sun over moon colour and energy.
    /// </summary>
    public bool SunActive { get; private set; }

    public float SunEnergy { get; private set; }

    public Color SunColor { get; private set; } = Colors.White;

    /// <summary>
    /// Sent as sky_rotation by UpdateSkyShader.
    /// </summary>
    private float _siderealRotation;
    [ExportGroup("Editor Testing")]
    /// Editor-only: simulated hour 0..24 to drive sun/moon preview when no
    /// TimeManager is in the scene.
    [Export(PropertyHint.Range, "0,24,0.1")]
    public float EditorTimeOfDay { get; set; } = 12f;

    /// Editor-only: simulated 1-indexed day of year (1..365).
    [Export(PropertyHint.Range, "1,365,1")]
    public int EditorDayOfYear { get; set; } = 172;

    /// Editor-only: simulated moon phase. 0 = new, 0.5 = full.
    [Export(PropertyHint.Range, "0,1,0.01")]
    public float EditorMoonPhase { get; set; } = 0.5f;

    /// Editor-only: simulated observer position. When UseWorldPosition is set,
    /// the editor preview moves the sun and moon as if the observer were at
    /// this point in the world.
    [Export]
    public Vector3 EditorWorldPosition { get; set; } = Vector3.Zero;
    /// <summary>
    /// Initial pole raised 45 degrees toward +Z, the vector ComputeState builds for latitude 45 as
    /// (0, sin 45, cos 45).
    /// </summary>
    private Vector3 _celestialPole = new Vector3(0, 0.7071f, 0.7071f);

    /// <summary>
    /// Starts below the horizon; sent to the shader as moon_direction.
    /// </summary>
    private Vector3 _moonDir = Vector3.Down;
    /// <summary>
    /// Clamped to 0..1 and weighted by moon elevation when it lowers night exposure in
    /// UpdateEnvironment.
    /// </summary>
    private float _moonIllum;
    /// <summary>
    /// Tonemap exposure in full daylight; UpdateEnvironment raises it toward 1.936 at night.
    /// </summary>
    const float DayExposure = 1.1f;
    /// <summary>
    /// Keeps SetupEnvironment to a single run per controller.
    /// </summary>
    private bool _envSetup;

    [ExportGroup("Volumetric Fog")]
    [Export] public bool EnableDuskVolumetricFog { get; set; } = true;
    /// <summary>
    /// Makes IsEventDay true for any day and makes ComputeDuskFogFactor return DuskFogIntensity at
    /// any hour.
    /// </summary>
    [Export] public bool ForceDuskFog { get; set; } = false;
    /// <summary>
    /// Makes IsEventDay true but leaves the fog on the time-of-day curve from ComputeDuskFogFactor.
    /// </summary>
    [Export] public bool ForceSpecialEvent { get; set; } = false;
    [Export(PropertyHint.Range, "0,1,0.01")]
    public float DuskFogIntensity { get; set; } = 1.0f;

    /// <summary>
    /// Rewritten by UpdateEnvironment whenever the dusk-fog factor is computed, true while it
    /// exceeds 0.001.
    /// </summary>
    public bool IsSpecialDuskFogActive { get; private set; } = false;

    /// <summary>
    /// Unlike UpdateEnvironment, these do not hand the morning hours to the day before; they test
    /// the day index and the one before it.
    /// </summary>
    public bool IsSpecialDuskFogActiveToday => IsEventDay(GetCurrentDayIndex());

    public bool IsSpecialDuskFogActiveYesterday => IsEventDay(GetCurrentDayIndex() - 1);

    /// <summary>
    /// Runtime days continue across years: with 28 days per year, Year 2 DayOfYear 3 gives index
    /// 31.
    /// </summary>
    public int GetCurrentDayIndex()
    {
        if (TimeManagerRef != null)
        {
            // Days are counted once across years: Year 1's last day is followed by
            // Year 2's first.
            return (TimeManagerRef.Year - 1) * TimeManagerRef.DaysPerYear
                 + TimeManagerRef.DayOfYear;
        }
        // Without a TimeManager there are no years, so the index is the editor day itself.
        return EditorDayOfYear;
    }
    public int GetWorldSeed()
    {
        // Falls back to 1337 when no world runtime is loaded, so editor previews still get a fixed
        // dusk-fog schedule.
        return Zalteno.Core.World.WorldRuntime.Current?.Seed ?? 1337;
    }

    public bool IsEventDay(int dayIndex)
    {
        // Either override forces the event regardless of the seeded schedule.
        if (ForceSpecialEvent || ForceDuskFog)
        {
            return true;
        }

        return IsDuskFogEventDay(dayIndex, GetWorldSeed());
    }

    /// <summary>
    /// Days are 1-based; window w spans days 4w+1 to 4w+4 and holds exactly one event, at day
    /// 4w+1+offset. Day 7 falls in window 1 (days 5 to 8); with offset 2 the event is day 7, unless
    /// the consecutive-day rule below moves it.
    /// </summary>
    public static bool IsDuskFogEventDay(int dayIndex, int seed = 0)
    {
        // Day 1 and anything earlier never hold an event.
        if (dayIndex <= 1)
        {
            return false;
        }

        // Day 4 gives (4-1)/4 = 0, day 5 gives 1, so windows start on days 1, 5, 9 and so on.
        int windowIndex = (dayIndex - 1) / 4;
        // One event per four-day window, placed by the world seed, so every
        // scene computes the same schedule for itself.
        if (windowIndex == 0)
        {
            uint firstHash = WorldSeed.Hash(seed ^ DuskFogSalt, 0, 0);
            // Window 0 can only use day 3 or 4, never days 1 or 2.
            int firstDay = 3 + (int)(firstHash % 2u);
            return dayIndex == firstDay;
        }

        uint hash = WorldSeed.Hash(seed ^ DuskFogSalt, windowIndex, 0);
        int offset = (int)(hash % 4u);

        uint prevHash = WorldSeed.Hash(seed ^ DuskFogSalt, windowIndex - 1, 0);
        int prevOffset;
        if (windowIndex - 1 == 0)
        {
            // Window 0's offset from day 1 is firstDay - 1, so 2 or 3, the same value the
            // first-window branch above produces.
            prevOffset = 3 + (int)(prevHash % 2u) - 1;
        }
        else
        {
            // For later windows the previous offset is recomputed exactly as that window computed
            // its own, including its own shift away from the window before it, so the check below
            // sees the day actually used.
            prevOffset = (int)(prevHash % 4u);
            if (windowIndex - 2 >= 0)
            {
                uint prevPrevHash = WorldSeed.Hash(seed ^ DuskFogSalt, windowIndex - 2, 0);
                // Uses the window 0 rule of offset 2 or 3 when the window two back is the first
                // one.
                uint prevPrevOffset = windowIndex - 2 == 0 ? 2u + prevPrevHash % 2u : prevPrevHash % 4u;
                if (prevPrevOffset == 3u && prevOffset == 0)
                {
                    prevOffset = 1 + (int)((prevHash >> 3) % 3u);
                }
            }
        }

        // Keep two events off consecutive days across a window boundary.
        if (prevOffset == 3 && offset == 0)
        {
            // Other bits of the same hash pick offset 1, 2 or 3, so an event on day 4w is never
            // followed by one on day 4w+1.
            offset = 1 + (int)((hash >> 3) % 3u);
        }

        // Example: window 2 with offset 1 gives 4·2 + 1 + 1 = day 10.
        int eventDay = 4 * windowIndex + 1 + offset;
        return dayIndex == eventDay;
    }

    /// <summary>
    /// Looks nine days ahead starting with today. Because every window from the first on has one
    /// event and an offset-0 event can never follow an offset-3 one, two events are at most seven
    /// days apart, so -1 comes back only when the span ends before the first event.
    /// </summary>
    public static int GetDaysUntilNextEvent(int currentDay, int seed = 0)
    {
        for (int i = 0; i <= 8; i++)
        {
            if (IsDuskFogEventDay(currentDay + i, seed))
            {
                return i; // 0 = today
            }
        }

        return -1;
    }

    /// <summary>
    /// Shape of the fog over a night: rises from 17:30 to full at 18:30, holds until 20:00, eases
    /// to 0.85 by midnight, holds 0.85 until 04:00 and fades out by 05:30. At 22:00 it is Lerp(1,
    /// 0.85, 0.5) = 0.925 times DuskFogIntensity.
    /// </summary>
    public float ComputeDuskFogFactor(float timeOfDay)
    {
        if (ForceDuskFog)
        {
            // The forced path ignores the hour and the EnableDuskVolumetricFog switch.
            return Mathf.Clamp(DuskFogIntensity, 0f, 1f);
        }

        if (!EnableDuskVolumetricFog)
        {
            return 0f;
        }

        if (timeOfDay >= 17.5f && timeOfDay < 24f)
        {
            if (timeOfDay < 18.5f)
            {
                return Mathf.SmoothStep(17.5f, 18.5f, timeOfDay) * DuskFogIntensity;
            }

            if (timeOfDay < 20.0f)
            {
                return DuskFogIntensity;
            }

            return Mathf.Lerp(1.0f, 0.85f, (timeOfDay - 20.0f) / 4.0f) * DuskFogIntensity;
        }

        if (timeOfDay >= 0f && timeOfDay < 5.5f)
        {
            if (timeOfDay < 4.0f)
            {
                return 0.85f * DuskFogIntensity;
            }

            // The edges run high to low, so the value falls from 1 at 04:00 to 0 at 05:30.
            return Mathf.SmoothStep(5.5f, 4.0f, timeOfDay) * 0.85f * DuskFogIntensity;
        }

        return 0f;
    }

    /// The sun's and moon's places in the sky for a time of day, a day of the
    /// year and an observer position.
    public CelestialState ComputeState(float timeOfDay, int dayOfYear, int daysPerYear,
        Vector3 observerPos)
    {
        // Without world-position variation the configured latitude and longitude are used
        // unchanged.
        float effectiveLatitude  = Latitude;
        float effectiveLongitude = Longitude;

        // World-space variation of latitude/longitude.
        if (UseWorldPosition)
        {
            // A 20000-unit radius is assumed when no world preset is available.
            float worldRadius = 20000f;
            if (Zalteno.Core.World.WorldRuntime.Current != null
                && Zalteno.Core.World.WorldRuntime.Current.Preset != null)
            {
                worldRadius = Zalteno.Core.World.WorldRuntime.Current.Preset.WorldRadius;
            }

            // Skips the variation for radii of 1 or less rather than dividing by a tiny number.
            if (worldRadius > 1f)
            {
                // The clamp to ±1.5 radii caps the shift at three quarters of the span, even for
                // observers far outside the world radius.
                float normalizedZ = Mathf.Clamp(observerPos.Z / worldRadius, -1.5f, 1.5f);
                float normalizedX = Mathf.Clamp(observerPos.X / worldRadius, -1.5f, 1.5f);

                // With Latitude 50, span 30 and Z equal to the radius, latitude becomes 65; the
                // result stays within ±89.9.
                effectiveLatitude = Mathf.Clamp(Latitude + normalizedZ * (WorldLatitudeSpan * 0.5f), -89.9f, 89.9f);
                effectiveLongitude = Longitude + normalizedX * (WorldLongitudeSpan * 0.5f);
            }
        }

        // Only the offset from the configured Longitude moves the clock, at one hour per 15
        // degrees: 30 degrees east adds two hours, and at the configured Longitude local solar
        // time equals game time.
        float lonOffsetHours = (effectiveLongitude - Longitude) / 15.0f;
        float localSolarTime = timeOfDay + lonOffsetHours;
        // The remainder keeps the sign, so a second wrap is needed: -1.5 becomes 22.5.
        localSolarTime = (float)((localSolarTime % 24.0 + 24.0) % 24.0);
        // Guards the division below against a zero or negative year length.
        double d = Math.Max(daysPerYear, 1);
        // Fraction of the year since the equinox as an angle, the sun's ecliptic longitude. Day
        // 172 at noon in a 365-day year gives (171.5 - 79)/365 of a turn, about 91 degrees, close
        // to the solstice.
        double dayAngle = ((dayOfYear - 1.0 + (localSolarTime / 24.0))
            - (SpringEquinoxDay * d / 365.0)) / d * (Math.PI * 2.0);
        // The remainder stays negative before the equinox; only sin and cos of it are used, so the
        // sign does no harm.
        dayAngle = dayAngle % (Math.PI * 2.0);

        double eps = Mathf.DegToRad(EarthObliquityDeg);
        double sinEps = Math.Sin(eps), cosEps = Math.Cos(eps);
        double sinL  = Math.Sin(dayAngle), cosL = Math.Cos(dayAngle);

        // Declination from the ecliptic longitude; at 91 degrees sin is near 1, so the declination
        // is about +23.4 degrees.
        double sinDelta = sinEps * sinL;
        double cosDelta = Math.Cos(Math.Asin(Mathf.Clamp((float)sinDelta, -1f, 1f)));
        // Right ascension, which differs from the ecliptic longitude because of the tilt.
        double alpha = Math.Atan2(cosEps * sinL, cosL);

        // Zero at local solar noon and 15 degrees per hour, so 18:00 gives π/2.
        double hourAngle = (localSolarTime - 12.0) * (Math.PI / 12.0);
        // Hour angle plus right ascension, wrapped to 0..2π, is the rotation of the sky sphere;
        // the moon's hour angle below is derived from it.
        double siderealAngle = hourAngle + alpha;
        siderealAngle = siderealAngle % (Math.PI * 2.0);
        if (siderealAngle < 0.0) siderealAngle += (Math.PI * 2.0);

        float siderealRotation = (float)siderealAngle;

        double phiObs = Mathf.DegToRad(effectiveLatitude);
        double sinPhi = Math.Sin(phiObs), cosPhi = Math.Cos(phiObs);
        // The pole is raised by the latitude toward +Z; at 50 degrees its Y is about 0.766.
        Vector3 pole = new Vector3(0f, (float)sinPhi, (float)cosPhi).Normalized();

        // Equatorial to horizontal conversion. At noon x is zero and y = cos(latitude -
        // declination): at latitude 50 with declination 23.4, y ≈ 0.894, an altitude of about 63
        // degrees, with z negative so the sun stands opposite the pole. At 18:00 x =
        // -cos(declination).
        double x =  (-cosDelta * Math.Sin(hourAngle));
        double y =  (sinPhi * sinDelta + cosPhi * cosDelta * Math.Cos(hourAngle));
        double z =  (cosPhi * sinDelta - sinPhi * cosDelta * Math.Cos(hourAngle));

        Vector3 sunDirection = new Vector3((float)x, (float)y, (float)z).Normalized();

        // Absolute day count: game seconds from TimeManager, else built from the
        // day of the year and the time of day.
        double physicalDays;
        // Counts from the start of play, so moon phase and node angle carry on across years.
        if (TimeManagerRef != null)
        {
            physicalDays =
                TimeManagerRef.TotalInGameSeconds / 86400.0;
        }
        else
        {
            // Built from the day and hour alone, so the moon's node angle here repeats with the
            // editor year.
            physicalDays =
                (dayOfYear-1)*86400.0 + timeOfDay*3600.0;
            physicalDays/= 86400.0;
        }

        double moonPhase;
        // Precedence: the command-line phase, then the editor phase whenever in the editor or
        // without a TimeManager, then the computed phase.
        if (_cliMoonPhase is float cliPhase)
        {
            moonPhase = cliPhase;
        }
        else if (Godot.Engine.IsEditorHint() || TimeManagerRef == null)
        {
            // Editor — driven directly by the editor properties
            moonPhase = EditorMoonPhase;
        }
        else
        {
            // Modulo keeps the sign, so wrap a negative result once manually
            moonPhase = (physicalDays / SynodicMonth) % 1.0;
            if (moonPhase < 0.0) moonPhase += 1.0;
        }
        // The moon's ecliptic longitude leads the sun's by phase times a full turn, so phase 0.5
        // puts it opposite the sun and phase 0 beside it.
        double moonPhaseAngle = (dayAngle + moonPhase * (Math.PI * 2.0)) % (Math.PI * 2.0);

        // Moon's orbit is tilted against the ecliptic; its node comes round once a draconic month
        double eps2 = Mathf.DegToRad(MoonInclinationDeg);
        // Angle of the orbital node, wrapped to one turn.
        double psi = ((physicalDays / DraconicMonth) * (Math.PI * 2.0)) % (Math.PI * 2.0);
        // The moon's offset from the ecliptic, zero when its longitude matches the node angle and
        // up to ±5.15 degrees a quarter turn away.
        double moonDeclicChange = eps2 * Math.Sin(moonPhaseAngle - psi);

        double sinDeltaM = Math.Sin(moonDeclicChange);
        double cosDeltaM = Math.Cos(moonDeclicChange);
        double sinAlphaM = Math.Sin(moonPhaseAngle);
        double cosAlphaM = Math.Cos(moonPhaseAngle);

        // Ecliptic to equatorial conversion using the same tilt as the sun: declination first,
        // right ascension below.
        double sinDeltaSceneM = sinDeltaM * cosEps
                              + cosDeltaM * sinEps * sinAlphaM;
        double cosDeltaSceneM = Math.Cos(Math.Asin(Mathf.Clamp((float)sinDeltaSceneM, -1f, 1f)));
        double alphaM = Math.Atan2(cosDeltaM * cosEps * sinAlphaM - sinDeltaM * sinEps, cosDeltaM * cosAlphaM);

        // The sidereal angle holds the sun's hour angle plus its right ascension, so subtracting
        // the moon's right ascension gives the moon's own hour angle.
        double hourAngleM = siderealAngle - alphaM;
        // Same horizontal conversion as the sun, so sun and moon share one observer frame and
        // pole.
        double xm = (-cosDeltaSceneM * Math.Sin(hourAngleM));
        double ym = (sinPhi * sinDeltaSceneM + cosPhi * cosDeltaSceneM * Math.Cos(hourAngleM));
        double zm = (cosPhi * sinDeltaSceneM - sinPhi * cosDeltaSceneM * Math.Cos(hourAngleM));

        Vector3 moonDirection = new Vector3((float)xm, (float)ym, (float)zm).Normalized();

        float sunAltitudeDeg = Mathf.RadToDeg(Mathf.Asin(Mathf.Clamp(sunDirection.Y, -1f, 1f)));
        float moonAltitudeDeg = Mathf.RadToDeg(Mathf.Asin(Mathf.Clamp(moonDirection.Y, -1f, 1f)));

        return new CelestialState(
            SunDirection: sunDirection,
            MoonDirection: moonDirection,
            MoonPhase: (float)moonPhase,
            EffectiveLatitude: effectiveLatitude,
            EffectiveLongitude: effectiveLongitude,
            LocalSolarTime: localSolarTime,
            SiderealRotation: siderealRotation,
            CelestialPole: pole,
            SunAltitudeDeg: sunAltitudeDeg,
            MoonAltitudeDeg: moonAltitudeDeg);
    }

    /// Whether the shadow should move to the sun's current direction.
    ///
    /// A small move waits until the shadow tip has travelled ShadowStepMetres
    /// (or the sun has turned ShadowStepMaxAngle) and ShadowStepMinMsec has
    /// passed; a move of ShadowSnapAngle or more is taken at once with snap set.
    public Vector3 SunDirection => SunLight != null ? _sunDirection : Vector3.Up;

    public Vector3 MoonDirection => _moonDir;

    /// <summary>
    /// Decides whether the shadow moves to sunDir. With a zero ShadowStepMetres, or before any
    /// direction is stored, it moves on any change and reports snap; otherwise small turns are
    /// throttled by tip travel, angle and time, and turns of ShadowSnapAngle or more move at once
    /// with snap set.
    /// </summary>
    private bool StepShadowDirection(Vector3 sunDir, out bool snap)
    {
        // Snap stays true on every path except the throttled small-move branch.
        snap = true;
        ulong now = Time.GetTicksMsec();

        if (_hasShadowDirection && ShadowStepMetres > 0f)
        {
            float angle = _shadowDirection.AngleTo(sunDir);
            if (angle < ShadowSnapAngle)
            {
                snap = false;

                // Tip travel grows as the sun sinks, because ShadowTip divides by elevation, so a
                // low sun meets ShadowStepMetres after a smaller turn.
                bool onStep  = ShadowTip(_shadowDirection).DistanceTo(ShadowTip(sunDir)) > ShadowStepMetres
                            || angle > ShadowStepMaxAngle;
                // Unsigned millisecond ticks; a move needs at least ShadowStepMinMsec since the
                // last one.
                bool waited  = now - _shadowStepAt >= ShadowStepMinMsec;
                if (!onStep || !waited)
                {
                    return false;
                }
            }
        }
        else if (_hasShadowDirection && _shadowDirection == sunDir)
        {
            // With no throttle, an unchanged direction is still not a move.
            return false;
        }

        _shadowDirection = sunDir;
        _hasShadowDirection = true;
        _shadowStepAt = now;
        return true;
    }

    /// <summary>
    /// Without the second light ActiveSun falls back to SunLight and IdleSun is null, which
    /// ApplySunLights checks before touching the idle light.
    /// </summary>
    private DirectionalLight3D ActiveSun => _sunIsA || _sunLightB == null ? SunLight : _sunLightB;
    private DirectionalLight3D IdleSun => _sunLightB == null ? null : (_sunIsA ? _sunLightB : SunLight);

    // ── Engine ─────────────────────────────────────────────────────────────────

    public override void _Ready()
    {
        // Set before the headless check, so Instance is available even where processing is
        // switched off.
        Instance = this;

        // A headless run has no sky to draw.
        if (Zalteno.Core.App.LaunchOptions.Headless)
        {
            // With processing off, _Process never runs, so lights, shader and environment are not
            // driven.
            SetProcess(false);
            return;
        }

        // Parse command-line arguments
        var rawArgs = OS.GetCmdlineArgs().Concat(OS.GetCmdlineUserArgs());
        foreach (string arg in rawArgs)
        {
            if (arg == "--eclipse")
            {
                _cliEclipse = true;
                _cliEclipseOffset = 0.0f;
            }
            else if (arg.StartsWith("--eclipse="))
            {
                _cliEclipse = true;
                // Substring(10) drops the ten characters of "--eclipse=".
                _cliEclipseOffset = arg.Substring(10).ToFloat();
            }
            else if (arg.StartsWith("--moon-phase="))
            {
                _cliMoonPhase = Mathf.Clamp(arg.Substring(13).ToFloat(), 0f, 1f);
            }
            else if (arg.StartsWith("--moon-energy="))
            {
                MaxMoonEnergy = arg.Substring(14).ToFloat();
            }
            else if (arg.StartsWith("--shadow-step="))
            {
                ShadowStepMetres = Mathf.Max(arg.Substring(14).ToFloat(), 0f);
            }
            else if (arg == "--aurora")
            {
                // The bare flag uses 1.5, the default AuroraCurtainMaxIntensity.
                _cliAuroraForce = 1.5f;
            }
            else if (arg.StartsWith("--aurora="))
            {
                _cliAuroraForce = arg.Substring(9).ToFloat();
            }
            else if (arg.StartsWith("--latitude="))
            {
                Latitude = Mathf.Clamp(arg.Substring(11).ToFloat(), -90f, 90f);
            }
            else if (arg.StartsWith("--longitude="))
            {
                Longitude = Mathf.Clamp(arg.Substring(12).ToFloat(), -180f, 180f);
            }
            else if (arg.StartsWith("--day=") || arg.StartsWith("--day-of-year="))
            {
                // Handles both spellings by splitting at '='; a value that does not parse as an
                // integer is ignored, and the day only affects paths that read EditorDayOfYear,
                // which are taken when no TimeManager is used.
                int eqIndex = arg.IndexOf('=');
                if (int.TryParse(arg.Substring(eqIndex + 1), out int dayVal))
                {
                    EditorDayOfYear = Mathf.Clamp(dayVal, 1, 365);
                }
            }
            else if (arg == "--dusk-fog")
            {
                ForceDuskFog = true;
            }
            else if (arg.StartsWith("--dusk-fog="))
            {
                ForceDuskFog = true;
                DuskFogIntensity = Mathf.Clamp(arg.Substring(11).ToFloat(), 0f, 1f);
            }
            else if (arg == "--dusk-event" || arg == "--special-dusk-fog")
            {
                ForceSpecialEvent = true;
            }
        }

        // Fallback lookups assume the lights and environment are siblings of this node.
        if (SunLight == null)
        {
            SunLight = GetNodeOrNull<DirectionalLight3D>("../Sun");
        }
        if (MoonLight == null)
        {
            MoonLight = GetNodeOrNull<DirectionalLight3D>("../Moon");
        }
        if (EnvironmentRef == null)
        {
            EnvironmentRef = GetNodeOrNull<WorldEnvironment>("../WorldEnvironment");
        }

        GD.Print("[CelestialController] _Ready: SunLight is " + (SunLight == null ? "NULL" : "OK"));
        GD.Print("[CelestialController] _Ready: MoonLight is " + (MoonLight == null ? "NULL" : "OK"));

        // Created here and freed in _ExitTree; UpdateEnvironment feeds it the dusk-fog factor.
        _volumetricNoiseFog = new Zalteno.Core.World.Weather.VolumetricNoiseFog();
        AddChild(_volumetricNoiseFog);

        // In the editor no duplicate is made, so ActiveSun stays SunLight and no cross-fade takes
        // place.
        if (SunLight != null && !Engine.IsEditorHint())
        {
            var parent = SunLight.GetParent();
            if (parent != null)
            {
                // The copy takes SunLight's settings, gets its own name and stays hidden until a
                // fade gives it energy.
                _sunLightB = (DirectionalLight3D)SunLight.Duplicate();
                _sunLightB.Name = "SunShadowB";
                _sunLightB.Visible = false;
                // Deferred because the parent may still be adding its own children during _Ready,
                // when a direct AddChild would fail.
                parent.CallDeferred(Node.MethodName.AddChild, _sunLightB);
            }
        }

        // SetupEnvironment writes fixed defaults first; ApplyGraphics runs after, so whatever
        // GraphicsSettings writes over them stands, and it runs again on every settings change.
        SetupEnvironment();
        ApplyGraphics();
        GameSettings.OnSettingsChanged += ApplyGraphics;
        // Cached once; when null, the exported fog, cloud and tint values stand in for live
        // weather.
        _weatherManager = WeatherManager.Instance;

        // As with the lights above, a scene that hasn't wired the reference
        // still finds the autoload.
        if (TimeManagerRef == null)
        {
            TimeManagerRef = TimeManager.Instance;
        }

        if (TimeManagerRef != null)
        {
            TimeManagerRef.OnSeasonChanged += HandleSeasonChanged;
            // Called once by hand so the sun colour matches the current season before any change
            // event arrives.
            HandleSeasonChanged(TimeManagerRef.CurrentSeason);
        }
        else
        {
            GD.PrintErr("CelestialController: no TimeManager; the sun will not move automatically.");
        }
    }

    /// <summary>
    /// Undoes _Ready: the settings and season handlers are unsubscribed and the created second
    /// light and fog node are freed.
    /// </summary>
    public override void _ExitTree()
    {
        if (Instance == this)
        {
            Instance = null;
        }

        GameSettings.OnSettingsChanged -= ApplyGraphics;
        if (_sunLightB != null && GodotObject.IsInstanceValid(_sunLightB))
        {
            _sunLightB.QueueFree();
            _sunLightB = null;
        }
        if (TimeManagerRef != null)
        {
            TimeManagerRef.OnSeasonChanged -= HandleSeasonChanged;
        }

        if (_volumetricNoiseFog != null && GodotObject.IsInstanceValid(_volumetricNoiseFog))
        {
            _volumetricNoiseFog.QueueFree();
            _volumetricNoiseFog = null;
        }
    }

    /// <summary>
    /// Only used to log light-shaft on and off transitions.
    /// </summary>
    private bool _shaftsWereOn = false;
    private float _shaftStrength;
    private WeatherManager _weatherManager;
    /// <summary>
    /// Enclosure blend 0..1 eased by UpdateIndoors; _indoorTarget is the last raycast result and
    /// _indoorCheckIn counts down to the next cast.
    /// </summary>
    private float _indoors;
    private float _indoorTarget;
    private float _indoorCheckIn;

    public override void _Process(double delta)
    {
        // Without a sun light nothing is updated, including the sky shader and fog.
        if (SunLight == null) return;

        // ── Editor branch ────────────────────────────────────────────────────
        Vector3 observerPos = Vector3.Zero;
        // Also taken at runtime when no TimeManager exists, using the editor time, day and
        // position with a 365-day year.
        if (Engine.IsEditorHint() || TimeManagerRef == null)
        {
            observerPos = EditorWorldPosition;
            UpdateSunAndMoon(EditorTimeOfDay, EditorDayOfYear, 365, observerPos);
            UpdateSkyShader(EditorTimeOfDay, delta);
            UpdateEnvironment(EditorTimeOfDay, observerPos, delta);
            return;
        }

        // ── Runtime branch ────────────────────────────────────────────────────
        Camera3D cam = GetViewport()?.GetCamera3D();
        if (cam != null && GodotObject.IsInstanceValid(cam))
        {
            observerPos = cam.GlobalPosition;
        }

        // 86,400 game seconds = 1 game day.
        float timeOfDay = (float)((TimeManagerRef.TotalInGameSeconds % 86400.0) / 3600.0);
        int dayOfYear = TimeManagerRef.DayOfYear;
        int daysPerYear = TimeManagerRef.DaysPerYear;

        UpdateSunAndMoon(timeOfDay, dayOfYear, daysPerYear, observerPos);
        UpdateSkyShader(timeOfDay, delta);
        UpdateEnvironment(timeOfDay, observerPos, delta);
    }

    /// <summary>
    /// Splits energy between the two sun lights during a cross-fade: the active light gets energy
    /// times fade and the idle light the rest, so the total holds steady. With ShadowFadeSeconds
    /// 0.5 and 250 ms elapsed the linear fade is 0.5, which SmoothStep leaves at 0.5.
    /// </summary>
    private void ApplySunLights(float energy, Color color, float shadowOpacity)
    {
        float fade = 1.0f;
        if (!_shadowSnapped)
        {
            // (ticks ms / 1000) / ShadowFadeSeconds = ticks ms / (ShadowFadeSeconds * 1000)
            float elapsedS = (Time.GetTicksMsec() - _shadowFadeAt) / (ShadowFadeSeconds * 1000f);
            fade = Mathf.Clamp(elapsedS, 0f, 1f);
            if (fade >= 1f)
            {
                _shadowSnapped = true;
            }
            // Completion is checked on the linear value before easing; the eased value only shapes
            // the split.
            fade = Mathf.SmoothStep(0f, 1f, fade);
        }

        SunActive = true;
        SunEnergy = energy;
        SunColor = color;

        DirectionalLight3D active = ActiveSun;
        active.Visible = true;
        active.LightEnergy = energy * fade;
        active.LightColor = color;
        active.ShadowOpacity = shadowOpacity;

        DirectionalLight3D idle = IdleSun;
        if (idle != null)
        {
            // The idle light is hidden once the fade is done, so it casts no shadow at zero
            // energy.
            idle.Visible = fade < 1f;
            idle.LightEnergy = energy * (1f - fade);
            idle.LightColor = color;
            idle.ShadowOpacity = shadowOpacity;
        }
    }

    // ── Public helpers ─────────────────────────────────────────────────────────

    private static void OrientSunLight(DirectionalLight3D light, Vector3 lightDir)
    {
        // Vector3.Up is parallel to the light at the poles, and a parallel
        // up-vector yields a degenerate basis, so pick another one there.
        Vector3 up = Mathf.Abs(lightDir.Dot(Vector3.Up)) > 0.99f ? Vector3.Forward : Vector3.Up;
        // Right and corrected up make an orthonormal basis around lightDir; the 0.99 test swaps
        // the helper up vector when lightDir is within about 8 degrees of vertical.
        Vector3 right = lightDir.Cross(up).Normalized();
        Vector3 correctedUp = right.Cross(lightDir).Normalized();

        // Rolling about lightDir itself leaves the lit direction unchanged and only turns the
        // basis around it.
        light.Basis = new Basis(right, correctedUp, lightDir).Rotated(lightDir, Mathf.DegToRad(22.5f));
    }

    private Zalteno.Core.World.Weather.VolumetricNoiseFog _volumetricNoiseFog;
    // ── Environment ─────────────────────────────────────────────────────────────

    private void ApplyGraphics()
    {
        GraphicsSettings.ApplyEnvironment(EnvironmentRef?.Environment, SunLight);
        GraphicsSettings.ApplyEnvironment(null, _sunLightB);
    }

    /// <summary>
    /// Tip of a ShadowPoleHeight pole's shadow on flat ground, relative to its foot: opposite the
    /// sun horizontally, at height times the cotangent of elevation. A sun at 30 degrees, direction
    /// (0.866, 0.5, 0), gives a tip 17.3 m away along -X.
    /// </summary>
    private static Vector2 ShadowTip(Vector3 toSun)
    {
        // Elevation is floored at 0.05 so the tip stays finite near and below the horizon, at most
        // 200 m for a 10 m pole.
        float elevation = Mathf.Max(toSun.Y, 0.05f);
        return new Vector2(toSun.X, toSun.Z) * (-ShadowPoleHeight / elevation);
    }

    /// <summary>
    /// Applied once; UpdateEnvironment later overwrites TonemapExposure, GlowIntensity and
    /// SsrEnabled, so those values here are only starting points.
    /// </summary>
    private void SetupEnvironment()
    {
        if (EnvironmentRef == null || EnvironmentRef.Environment == null || _envSetup)
        {
            return;
        }

        Godot.Environment env = EnvironmentRef.Environment;
        env.TonemapMode = Godot.Environment.ToneMapper.Agx;
        env.TonemapExposure = DayExposure;
        env.TonemapWhite = 6f;
        env.AdjustmentEnabled = true;
        env.AdjustmentSaturation = 1f;
        env.AdjustmentContrast = 1.08f;
        env.AdjustmentBrightness = 1f;
        env.SsaoEnabled = true;
        env.SsaoRadius = 1.8f;
        env.SsaoIntensity = 2.5f;
        env.SsaoPower = 1.4f;
        env.SsaoDetail = 0.6f;
        env.SsilEnabled = true;
        env.SsilRadius = 5f;
        env.SsilIntensity = 0.85f;
        env.SsrEnabled = true;
        env.SsrMaxSteps = 64;
        env.SsrFadeIn = 0.15f;
        env.SsrFadeOut = 2f;
        env.SsrDepthTolerance = 0.2f;
        env.SdfgiEnabled = true;
        env.SdfgiUseOcclusion = true;
        env.SdfgiReadSkyLight = true;
        env.SdfgiBounceFeedback = 0.8f;
        env.SdfgiCascades = 4;
        env.SdfgiMinCellSize = 0.2f;
        env.GlowEnabled = true;
        env.GlowNormalized = true;
        env.GlowIntensity = 0.8f;
        env.GlowBloom = 0.16f;
        env.GlowHdrThreshold = 1.05f;
        env.GlowBlendMode = Godot.Environment.GlowBlendModeEnum.Screen;
        _envSetup = true;
    }

    /// <summary>
    /// Indoors is updated first because visibility, volumetric density, shafts and glass lighting
    /// below all read _indoors.
    /// </summary>
    private void UpdateEnvironment(float timeOfDay, Vector3 observerPos, double delta)
    {
        if (EnvironmentRef == null || EnvironmentRef.Environment == null)
        {
            return;
        }

        Godot.Environment env = EnvironmentRef.Environment;
        UpdateIndoors(observerPos, delta);

        float fogginess = Fogginess;
        Color tint = WeatherTint;
        float skyDarken = 0f;
        float lightning = 0f;
        if (_weatherManager != null)
        {
            fogginess = _weatherManager.LiveFogginess;
            tint = _weatherManager.LiveAtmosphereTint;
            skyDarken = _weatherManager.SkyDarken;
            lightning = _weatherManager.LightningFlash;
        }

        float sunY = SunDirection.Y;
        // Dayness runs from 0 at sun Y -0.1 to 1 at +0.1; twilight is 1 at the horizon and 0 once
        // |Y| reaches 0.35, about 20.5 degrees.
        float dayness = Mathf.SmoothStep(-0.1f, 0.1f, sunY);
        float twilight = 1f - Mathf.SmoothStep(0f, 0.35f, Mathf.Abs(sunY));

        Color dayAmbient = new Color(0.6f, 0.65f, 0.7f);
        Color nightAmbient = new Color(0.155f, 0.185f, 0.27f);
        Color duskAmbient = new Color(0.42f, 0.28f, 0.32f);
        // At the horizon dayness is 0.5 and twilight 1, so ambient sits halfway between night and
        // day and is then pulled 75 percent of the way to dusk.
        Color ambient = nightAmbient.Lerp(dayAmbient, dayness).Lerp(duskAmbient, twilight * 0.75f);
        // No dimming below an eclipse factor of 0.2; at 0.95 and above ambient falls to 8 percent.
        float eclipseDim = Mathf.Lerp(1f, 0.08f, Mathf.SmoothStep(0.2f, 0.95f, _liveEclipseFactor));
        Color ambientLit = ambient * eclipseDim;

        // Night is 1 while the sun is well down and reaches 0 once dayness passes 0.35.
        float night = 1f - Mathf.SmoothStep(0f, 0.35f, dayness);
        float moonlight = 0f;
        if (MoonLight != null && MoonLight.Visible)
        {
            // Moonlight counts only above the horizon, fully once moon Y reaches 0.15.
            moonlight = Mathf.Clamp(_moonIllum, 0f, 1f) * Mathf.SmoothStep(0f, 0.15f, MoonDirection.Y);
        }
        // A bright, high moon cancels up to 85 percent of the night exposure boost.
        float nightExposure = Mathf.Clamp(night * (1f - moonlight * 0.85f), 0f, 1f);
        // A moonless night gives 1.936; a full moon high up gives night times 0.15, which is
        // Lerp(1.1, 1.936, 0.15) ≈ 1.23; storm darkening multiplies by up to 1.3.
        env.TonemapExposure = Mathf.Lerp(DayExposure, 1.936f, nightExposure) * Mathf.Lerp(1f, 1.3f, skyDarken);

        Color dayFog = new Color(0.62f, 0.78f, 0.92f);
        Color nightFog = new Color(0.032f, 0.045f, 0.075f);
        Color duskFog = new Color(0.85f, 0.48f, 0.26f);
        Color fogColor = nightFog.Lerp(dayFog, dayness).Lerp(duskFog, twilight * 0.85f);
        // A full eclipse pulls the fog colour 88 percent of the way to the night colour.
        fogColor = fogColor.Lerp(nightFog, Mathf.SmoothStep(0.2f, 0.95f, _liveEclipseFactor) * 0.88f);
        // The overcast grey is dimmed to 10 percent at night, and heavy fog can blend at most 85
        // percent toward it.
        Color overcast = new Color(0.8f, 0.82f, 0.84f) * Mathf.Lerp(0.1f, 1f, dayness);
        fogColor = fogColor.Lerp(overcast, Mathf.Clamp(fogginess * 0.85f, 0f, 0.85f));

        Color ambientTinted = ambientLit * tint;
        Color fogTinted = fogColor * tint;
        // Sky darkening lowers ambient by up to 45 percent and fog light by up to 55 percent.
        env.AmbientLightColor = ambientTinted.Lerp(ambientTinted * 0.55f, skyDarken);
        env.FogLightColor = fogTinted.Lerp(fogTinted * 0.45f, skyDarken);
        // A lightning flash of 1 raises ambient energy to 4.5 times before the canopy scale is
        // applied.
        env.AmbientLightEnergy = (1f + lightning * 3.5f) * CanopyField.AmbientScale;

        Camera3D cam = GetViewport()?.GetCamera3D();
        // Camera height mapped to 0 at ground level and 1 at 250 m or above.
        float altitude = Mathf.Clamp(
            (cam != null && GodotObject.IsInstanceValid(cam) ? Mathf.Max(cam.GlobalPosition.Y, 0f) : 0f) / 250f, 0f, 1f);
        // Clear-air visibility is 4800 m at ground level and 13500 m from 250 m up, dropping to 90
        // m as fogginess reaches 0.95.
        float visibility = Mathf.Lerp(Mathf.Lerp(1600f, 4500f, altitude) * 3f, 90f, TerrainNoise.SmoothStep(0f, 0.95f, fogginess));
        visibility = Mathf.Max(visibility, 45f);
        float skyAffect = TerrainNoise.SmoothStep(0.05f, 0.65f, fogginess);

        float blizzardFog = 0f;
        float blizzard = _weatherManager?.GroundBlizzard ?? 0f;
        if (blizzard > 0.01f && cam != null && GodotObject.IsInstanceValid(cam))
        {
            // Without a loaded world the camera's own height stands in for the ground, making the
            // camera count as on the ground.
            float ground = Zalteno.Core.World.WorldRuntime.Current?.Surface.Height(cam.GlobalPosition.X, cam.GlobalPosition.Z)
                ?? cam.GlobalPosition.Y;
            // Near-ground weight is 1 at the surface and 0 from 26 m above it; far from the ground
            // a blizzard still adds 45 percent of its strength.
            float nearGround = 1f - Mathf.Clamp((cam.GlobalPosition.Y - ground) / 26f, 0f, 1f);
            blizzardFog = blizzard * (0.45f + 0.55f * nearGround);
            // Geometric blend from the current visibility toward 14 m: a blizzard fog of 1 gives
            // 14 m, and 0.5 applied to 4800 m gives about 259 m.
            visibility *= MathF.Pow(14f / visibility, blizzardFog);
            visibility = Mathf.Max(visibility, 13f);
            skyAffect = Mathf.Max(skyAffect, blizzardFog);
        }

        // Fully indoors the visibility is at least IndoorVisibility, so outdoor fog does not fill
        // rooms.
        visibility = Mathf.Lerp(visibility, Mathf.Max(visibility, IndoorVisibility), _indoors);
        visibility = Mathf.Min(visibility, GraphicsSettings.FogVisibility);

        env.FogEnabled = true;
        env.FogMode = Godot.Environment.FogModeEnum.Exponential;
        // Exponential fog leaves e^-3, about 5 percent, of the scene visible at the visibility
        // distance.
        env.FogDensity = 3f / visibility;
        // Sun scatter appears only around sunrise and sunset and disappears during an eclipse.
        env.FogSunScatter = twilight * 0.12f * (1f - _liveEclipseFactor);
        env.FogAerialPerspective = Mathf.Lerp(0.6f, 1f, skyDarken);
        // The sky is always fogged at least 15 percent, before the eclipse reduction.
        float skyFog = Mathf.Clamp(Mathf.Max(skyAffect, skyDarken * 0.45f), 0.15f, 1f);
        env.FogSkyAffect = skyFog * Mathf.Lerp(1f, 0.15f, _liveEclipseFactor);
        env.GlowIntensity = Mathf.Lerp(0.75f, 0.95f, twilight) * Mathf.Lerp(1f, 0.7f, _liveEclipseFactor);

        // The flag is written only when it changes.
        bool wantSsr = GraphicsSettings.SsrWanted(_weatherManager?.SurfaceWetness ?? 0f);
        if (env.SsrEnabled != wantSsr)
        {
            env.SsrEnabled = wantSsr;
        }

        int today = GetCurrentDayIndex();
        // Before noon the fog still belongs to the evening before.
        int eventDay = timeOfDay < 12f ? today - 1 : today;
        bool isEvent = IsEventDay(eventDay);
        float duskFogFactor = 0f;
        if (isEvent || ForceDuskFog)
        {
            duskFogFactor = ComputeDuskFogFactor(timeOfDay);
        }

        IsSpecialDuskFogActive = duskFogFactor > 0.001f;
        if (duskFogFactor > 0.001f)
        {
            env.VolumetricFogEnabled = true;
            // A factor of 1 outdoors gives density 0.024; fully indoors it is 0.024 × 0.12 =
            // 0.00288.
            env.VolumetricFogDensity = Mathf.Lerp(0f, 0.024f, duskFogFactor) * Mathf.Lerp(1f, IndoorVolumetricShare, _indoors);
            Color duskTint = new Color(0.25f, 0.18f, 0.35f);
            env.VolumetricFogAlbedo = fogColor.Lerp(duskTint, 0.52f * duskFogFactor);
            env.VolumetricFogEmission = new Color(0.016f, 0.022f, 0.038f) * duskFogFactor;
            env.VolumetricFogEmissionEnergy = 0.8f;
            env.VolumetricFogAnisotropy = 0.56f;
            env.VolumetricFogLength = 220f;
            env.VolumetricFogDetailSpread = 1.6f;
            env.VolumetricFogAmbientInject = 0.95f;
            env.VolumetricFogTemporalReprojectionEnabled = true;
            env.VolumetricFogTemporalReprojectionAmount = 0.92f;
            Color violet = new Color(0.38f, 0.26f, 0.48f);
            // Dusk fog pushes ambient up to 35 percent toward a brighter violet tint.
            env.AmbientLightColor = env.AmbientLightColor.Lerp(env.AmbientLightColor * violet * 1.5f, 0.35f * duskFogFactor);
            if (_volumetricNoiseFog != null)
            {
                _volumetricNoiseFog.DensityScale = Mathf.Lerp(1f, IndoorVolumetricShare, _indoors);
            }
            _volumetricNoiseFog?.Update(duskFogFactor, fogColor, tint, observerPos, delta);
        }
        else
        {
            // Light shafts are considered only while dusk fog is off, and only with the sun
            // active.
            float shaftTarget = 0f;
            if (SunActive)
            {
                shaftTarget = LightShafts.Strength(
                    SunAltitudeDegrees,
                    _weatherManager?.LiveCloudCoverage ?? 0f,
                    Mathf.Clamp((_weatherManager?.LiveRainIntensity ?? 0f) + (_weatherManager?.LiveSnowIntensity ?? 0f), 0f, 1f),
                    CanopyField.WoodCover,
                    _indoors,
                    GameSettings.ShadowQuality);
            }

            // Shaft strength moves at most 0.6 per second, so it cannot jump with a sudden weather
            // change.
            _shaftStrength = Mathf.MoveToward(_shaftStrength, shaftTarget, (float)delta * 0.6f);
            bool shaftsOn = LightShafts.Apply(env, _shaftStrength, skyAffect, twilight);
            // Logs only on transitions rather than every frame.
            if (shaftsOn != _shaftsWereOn)
            {
                _shaftsWereOn = shaftsOn;
                GD.Print(shaftsOn
                    ? $"[shafts] on (strength {_shaftStrength:0.00}, sun {SunAltitudeDegrees:0}°, wood {CanopyField.WoodCover:0.00})"
                    : "[shafts] off");
            }
            // Still called every frame without dusk fog, with a zero factor.
            _volumetricNoiseFog?.Update(0f, fogColor, tint, observerPos, delta);
        }

        UpdateGlassLighting(env, dayness);
    }

    /// <summary>
    /// Hands glass materials the current ambient, the key light and a daylight amount. The key
    /// light is the sun when active, else a visible moon at a tenth of its energy, else white with
    /// zero energy.
    /// </summary>
    private void UpdateGlassLighting(Godot.Environment env, float dayness)
    {
        // Daylight is cut to 10 percent at full eclipse.
        float eclipseDim = Mathf.Lerp(1f, 0.1f, _liveEclipseFactor);
        float daylight = dayness * eclipseDim;

        Color lightColor = SunActive
            ? SunColor
            : (MoonLight != null && MoonLight.Visible ? MoonLight.LightColor : Colors.White);
        float lightEnergy = SunActive
            ? SunEnergy
            : (MoonLight != null && MoonLight.Visible ? MoonLight.LightEnergy * 0.1f : 0f);

        Zalteno.Core.World.Building.BuildingMaterials.UpdateGlassLighting(
            env.AmbientLightColor, env.AmbientLightEnergy, lightColor, lightEnergy, daylight, _indoors);
    }

    /// <summary>
    /// Season is encoded for the shader as 0 winter, 1 spring, 2 summer, 3 autumn; it stays 1 at
    /// runtime without a TimeManager.
    /// </summary>
    private void UpdateSkyShader(float timeOfDay, double delta)
    {
        if (EnvironmentRef == null)
        {
            return;
        }

        if (EnvironmentRef.Environment?.Sky?.SkyMaterial is not ShaderMaterial sky)
        {
            return;
        }

        float season = 1f;
        if (TimeManagerRef != null)
        {
            season = TimeManagerRef.CurrentSeason switch
            {
                Season.Winter => 0f,
                Season.Spring => 1f,
                Season.Summer => 2f,
                Season.Autumn => 3f,
                _ => 1f,
            };
        }
        else if (Engine.IsEditorHint())
        {
            // Editor day ranges: 335 on or before 60 winter, 60 to 151 spring, 152 to 243 summer,
            // 244 to 334 autumn.
            int day = EditorDayOfYear;
            season = day >= 335 || day < 60 ? 0f
                   : day >= 244 ? 3f
                   : day >= 152 ? 2f
                   : 1f;
        }

        // Without weather only cloud coverage is sent from the export, and the other weather
        // uniforms keep their previous values.
        float clouds = CloudCoverage;
        if (_weatherManager != null)
        {
            clouds = _weatherManager.LiveCloudCoverage;
            sky.SetShaderParameter(ParamCirrusAmount, _weatherManager.LiveCirrus);
            sky.SetShaderParameter(ParamCloudOpacity, _weatherManager.LiveCloudOpacity);
            sky.SetShaderParameter(ParamCloudWindDrift,
                new Vector2((float)_weatherManager.CloudWindDriftX, (float)_weatherManager.CloudWindDriftY));
            // Wind angle in degrees becomes a unit vector; 90 degrees gives (0, 1).
            Vector2 windDir = new Vector2(
                Mathf.Cos(Mathf.DegToRad(_weatherManager.WindAngleDegrees)),
                Mathf.Sin(Mathf.DegToRad(_weatherManager.WindAngleDegrees)));
            sky.SetShaderParameter(ParamWindDirNorm, windDir);
            sky.SetShaderParameter(ParamCloudTurbulence, _weatherManager.CloudTurbulence);
            sky.SetShaderParameter(ParamSkyDarken, _weatherManager.SkyDarken);
            sky.SetShaderParameter(ParamLightningFlash, _weatherManager.LightningFlash);
            sky.SetShaderParameter(ParamAtmosphereTint, _weatherManager.LiveAtmosphereTint);
        }

        sky.SetShaderParameter(ParamSunDirection, SunDirection);
        sky.SetShaderParameter(ParamMoonDirection, _moonDir);
        sky.SetShaderParameter(ParamMoonPhase, CurrentMoonPhase);
        sky.SetShaderParameter(ParamEclipseFactor, _liveEclipseFactor);
        sky.SetShaderParameter(ParamSkyRotation, _siderealRotation);
        sky.SetShaderParameter(ParamCelestialPole, _celestialPole);
        sky.SetShaderParameter(ParamSeasonProgress, season);
        sky.SetShaderParameter(ParamCloudCoverage, clouds);

        float skyDarken = _weatherManager?.SkyDarken ?? 0f;
        // The eased intensity below follows this target; it uses the same season code sent to the
        // shader.
        float auroraTarget = ComputeAuroraCurtainTarget(SunDirection.Y, clouds, skyDarken, season);
        // The curtain brightens faster than it fades.
        float auroraRate = (auroraTarget > _auroraCurtain ? 0.42f : 0.22f) * (float)delta;
        _auroraCurtain = Mathf.MoveToward(_auroraCurtain, auroraTarget, auroraRate);
        // Tiny leftovers snap to zero so the shader sees a curtain that is fully off.
        if (_auroraCurtain < 0.003f)
        {
            _auroraCurtain = 0f;
        }
        sky.SetShaderParameter(ParamAuroraCurtainIntensity, _auroraCurtain);
    }

    /// <summary>
    /// Multiplies gates for darkness, clear sky, latitude, region, storm activity and season,
    /// returning zero as soon as any of them is off. The command-line force returns its value
    /// before any of these gates.
    /// </summary>
    private float ComputeAuroraCurtainTarget(float sunElevation, float cloudCoverage, float skyDarken, float seasonShaderValue)
    {
        if (!AuroraCurtainEnabled)
        {
            return 0f;
        }

        if (_cliAuroraForce is float forced)
        {
            return forced;
        }

        // Zero while the sun is above about -3.4 degrees (Y -0.06), full once it is below about
        // -12.7 degrees (Y -0.22).
        float darkness = 1f - Mathf.SmoothStep(-0.22f, -0.06f, sunElevation);
        if (darkness <= 0.001f)
        {
            return 0f;
        }

        // Clouds at 0.4 with no darkening give 0.54; coverage of about 0.87 or more removes the
        // aurora.
        float clearSky = Mathf.Clamp(1f - cloudCoverage * 1.15f - skyDarken * 1.4f, 0f, 1f);
        if (clearSky <= 0.001f)
        {
            return 0f;
        }

        // Zero at AuroraMinLatitude and 1 at 75 degrees; with the default 42, latitude 58.5 gives
        // 0.5. The Max keeps the divisor at least 1 when the minimum is 74 or higher.
        float latitude = Mathf.Clamp((EffectiveLatitude - AuroraMinLatitude) / Mathf.Max(75f - AuroraMinLatitude, 1f), 0f, 1f);
        if (latitude <= 0f)
        {
            return 0f;
        }

        // Without a TimeManager, time stands at zero, so the drift and nightly roll stay fixed.
        double seconds = TimeManagerRef?.TotalInGameSeconds ?? 0d;
        double hours = seconds / 3600d;

        // Without a camera a fixed middle region value is used.
        float region = 0.55f;
        Camera3D cam = GetViewport()?.GetCamera3D();
        if (cam != null && GodotObject.IsInstanceValid(cam) && AuroraRegionScale > 1f)
        {
            // The curtain pattern drifts across the world over the hours.
            float driftX = (float)(hours * 55d);
            float driftZ = (float)(hours * -34d);
            float u = (cam.GlobalPosition.X + driftX) / AuroraRegionScale;
            float v = (cam.GlobalPosition.Z + driftZ) / AuroraRegionScale;
            // Noise is shifted by 0.12, scaled by 1.7 and clamped, so areas where it is -0.12 or
            // lower get no aurora.
            region = Mathf.Clamp((TerrainNoise.Fbm(10514506, u, v, 3, 1f, 2f, 0.5f) + 0.12f) * 1.7f, 0f, 1f);
        }

        if (region <= 0.001f)
        {
            return 0f;
        }

        // One roll per game day decides how active the night is.
        float nightRoll = Hash01((uint)((int)Math.Floor(seconds / 86400d) * -1640531535 ^ -1640531527));
        // Two sines at different hourly rates beat against each other; the roll shifts the first
        // so each night's rhythm differs.
        float pulse = Mathf.Sin((float)(hours * 1.7) + nightRoll * 20f) * Mathf.Sin((float)(hours * 0.41) + 3f);
        float activity = Mathf.Clamp(0.55f + 0.55f * pulse, 0f, 1f);
        // Rolls below about 0.21 give a quiet night with no aurora; rolls of about 0.95 and above
        // reach full strength.
        float storm = Mathf.Clamp(nightRoll * 1.35f - 0.28f, 0f, 1f) * activity;
        if (storm <= 0.001f)
        {
            return 0f;
        }

        // Winter 1, autumn 0.9, spring 0.6, summer 0.3, matched against the shader season code.
        float seasonScale = seasonShaderValue < 0.5f ? 1f
                          : seasonShaderValue > 2.5f ? 0.9f
                          : seasonShaderValue > 1.5f ? 0.3f
                          : 0.6f;

        // Example: 1.5 × darkness 1 × clear sky 0.54 × latitude 0.5 × region 0.55 × storm 0.6 ×
        // winter 1 ≈ 0.13.
        return AuroraCurtainMaxIntensity * darkness * clearSky * latitude * region * storm * seasonScale;
    }

    /// <summary>
    /// Integer mix with shifts and multiplies that wrap in 32 bits; the low 24 bits are scaled to
    /// 0..1 inclusive.
    /// </summary>
    private static float Hash01(uint x)
    {
        x ^= x >> 16;
        x *= 2146121005u;
        x ^= x >> 15;
        x *= 2221713035u;
        x ^= x >> 16;
        return (x & 16777215u) / 16777215f;
    }

    /// <summary>
    /// Only winter and summer change the colour; other seasons keep the last one applied.
    /// </summary>
    private void HandleSeasonChanged(Season newSeason)
    {
        if (SunLight == null)
        {
            return;
        }

        if (newSeason == Season.Winter)
        {
            SunLight.LightColor = WinterSunColor;
            return;
        }

        if (newSeason == Season.Summer)
        {
            SunLight.LightColor = SummerSunColor;
        }
    }

    /// <summary>
    /// Eased enclosure amount, 0 outdoors to 1 fully enclosed.
    /// </summary>
    public float Indoors => _indoors;

    /// <summary>
    /// Raycasts run once per IndoorCheckSeconds, while the eased value moves every frame; in the
    /// editor the target is always 0.
    /// </summary>
    private void UpdateIndoors(Vector3 observer, double delta)
    {
        _indoorCheckIn -= (float)delta;
        if (_indoorCheckIn <= 0f)
        {
            _indoorCheckIn = IndoorCheckSeconds;
            _indoorTarget = Engine.IsEditorHint() ? 0f : Enclosure(observer);
        }

        _indoors = Mathf.MoveToward(_indoors, _indoorTarget, IndoorEaseRate * (float)delta);
    }

    // How enclosed a point is: a roof overhead and walls on most sides.
    private float Enclosure(Vector3 at)
    {
        // Outside the scene tree there is no physics space, and the point counts as outdoors.
        PhysicsDirectSpaceState3D space = IsInsideTree() ? GetWorld3D()?.DirectSpaceState : null;
        if (space == null)
        {
            return 0f;
        }

        // Without a hit overhead within RoofReach nothing else is tested.
        if (!Rays.Cast(space, at, at + Vector3.Up * RoofReach, IndoorMask, default(Rid), false).Collided)
        {
            return 0f;
        }

        int walls = 0;
        // Eight rays 45 degrees apart; each hit within WallReach counts as one wall.
        for (int i = 0; i < 8; i++)
        {
            float angle = i * Mathf.Tau / 8f;
            Vector3 dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            if (Rays.Cast(space, at, at + dir * WallReach, IndoorMask, default(Rid), false).Collided)
            {
                walls++;
            }
        }

        // Three walls or fewer give 0, four about 0.04, five about 0.41, six about 0.84 and seven
        // or eight give 1.
        return Mathf.SmoothStep(0.45f, 0.85f, walls / 8f);
    }
}
