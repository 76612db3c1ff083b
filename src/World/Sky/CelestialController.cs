using Godot;
using System;
using System.Linq;
using Zalteno.Core.App;
using Zalteno.Core.World;
using Zalteno.Core.World.Building;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.World.Sky;

[Tool]
public partial class CelestialController : Node3D
{
    private const double SynodicMonth = 29.530588853;
    private const double DraconicMonth = 27.212220817;
    private const double EarthObliquityDeg = 23.439291;
    private const double MoonInclinationDeg = 5.145396;

    [Export] public TimeManager TimeManagerRef;
    [Export] public DirectionalLight3D SunLight;
    [Export] public DirectionalLight3D MoonLight;
    [Export] public WorldEnvironment EnvironmentRef;

    [ExportGroup("Celestial Mechanics")]
    [Export(PropertyHint.Range, "-90,90,0.1")] public float Latitude { get; set; } = 50.0f;
    /// Drive the sun, moon and season from the live world position
    /// instead of the fixed Latitude and EditorDayOfYear.
    [Export] public bool UseWorldPosition { get; set; } = true;
    /// Degrees of latitude the observer moves across per world radius,
    /// applied half each side of Latitude.
    [Export(PropertyHint.Range, "0,90,0.5")] public float WorldLatitudeSpan { get; set; } = 30.0f;
    [Export(PropertyHint.Range, "0,180,0.5")] public float WorldLongitudeSpan { get; set; } = 30.0f;
    [Export(PropertyHint.Range, "-180,180,0.1")] public float Longitude { get; set; } = 0.0f;

    /// Latitude the sky actually used last frame, after the world
    /// position overrode it, for the inspector.
    public float EffectiveLatitude { get; private set; } = 50.0f;
    public float EffectiveLongitude { get; private set; }
    /// Altitude of the sun in degrees above the horizon, negative below it.
    public float SunAltitudeDegrees =>
        (float)Mathf.RadToDeg(Mathf.Asin(Mathf.Clamp(SunDirection.Y, -1.0f, 1.0f)));
    public float MoonAltitudeDegrees =>
        (float)Mathf.RadToDeg(Mathf.Asin(Mathf.Clamp(MoonDirection.Y, -1.0f, 1.0f)));
    public float CurrentMoonPhase { get; private set; } = 0.5f;
    [ExportGroup("Atmosphere")]
    [Export(PropertyHint.Range, "0,1")] public float Fogginess = 0.0f;
    [Export(PropertyHint.Range, "0,1")] public float ValleyMist = 0.0f;
    [Export(PropertyHint.Range, "0,1")] public float CloudCoverage = 0.45f;
    [Export] public Color WeatherTint = new Color(1.0f, 1.0f, 1.0f, 1.0f);

    [Export] public bool ForceEclipse { get; set; } = false;
    [Export] public float ForceEclipseOffsetDegrees { get; set; } = 0.0f;

    bool _cliEclipse;
    float _cliEclipseOffset = 0.0f;

    /// Eclipse obscuration right now, 0 uneclipsed, 1 totality.
    float _liveEclipseFactor;
    public float LiveEclipseFactor => _liveEclipseFactor;

    [ExportGroup("Moon Lighting")]
    [Export(PropertyHint.Range, "0,1,0.01")] public float MaxMoonEnergy { get; set; } = 0.12f;

    // The curtain itself is drawn by the sky shader; this drives its strength.
    [ExportGroup("Aurora")]
    [Export] public bool AuroraCurtainEnabled { get; set; } = true;
    [Export(PropertyHint.Range, "0,3,0.05")] public float AuroraCurtainMaxIntensity { get; set; } = 1.5f;
    [Export(PropertyHint.Range, "0,80,1")] public float AuroraMinLatitude { get; set; } = 42.0f;
    /// Size of the regions the aurora coverage map varies over.
    [Export(PropertyHint.Range, "500,10000,100")] public float AuroraRegionScale { get; set; } = 3600.0f;
    float _auroraCurtain;
    float _auroraKp = 0.4f;
    float _auroraSubstorm = 0.3f;
    float? _cliAuroraForce;
    float? _cliAuroraKp;
    float? _cliAuroraSubstorm;

    [ExportGroup("Shadows")]
    /// How far the shadow tip of a fixed pole may travel before the
    /// shadow re-bakes. 0 follows the sun continuously.
    [Export(PropertyHint.Range, "0,1,0.01")] public float ShadowStepMetres { get; set; }
    /// Set when --shadow-step overrides the graphics setting.
    bool _cliShadowStep;
    /// How long the two sun lights crossfade after a step.
    [Export(PropertyHint.Range, "0,3,0.05")] public float ShadowFadeSeconds { get; set; }
    /// Height of the notional pole whose shadow tip is tracked.
    const float ShadowPoleHeight = 10.0f;
    /// Most often the boundary may be crossed, so a sun that hovers on one
    /// cannot pump the shadow back and forth.
    const ulong ShadowStepMinMsec = 250;
    /// <summary>
    /// Caps a small step whatever the tip distance.
    /// </summary>
    static readonly float ShadowStepMaxAngle = Mathf.DegToRad(1.0f);
    /// Beyond this the shadow snaps straight to the sun instead of stepping.
    static readonly float ShadowSnapAngle = Mathf.DegToRad(5.0f);

    Vector3 _sunDirection = Vector3.Up;
    Vector3 _shadowDirection;
    bool _hasShadowDirection;
    ulong _shadowStepAt;
    ulong _shadowFadeAt;
    /// True once the last crossfade has finished.
    bool _shadowSnapped = true;
    /// <summary>
    /// Created only outside the editor, and only when SunLight had a parent. Without it SunLight is
    /// the only lamp and IdleSun is null.
    /// </summary>
    DirectionalLight3D _sunLightB;
    bool _sunIsA = true;
    /// The lamp carrying the current direction; the other one fades out
    /// after a step.
    DirectionalLight3D ActiveSun => _sunIsA || _sunLightB == null ? SunLight : _sunLightB;
    DirectionalLight3D IdleSun => _sunLightB == null ? null : (_sunIsA ? _sunLightB : SunLight);
    /// True while a sun is above the horizon and the scene uses its
    /// colour. False once the moon is carrying the light, when
    /// SunLight.LightEnergy and LightColor no longer describe the sun
    /// and should not be read as if they do.
    public bool SunActive { get; private set; }
    public float SunEnergy { get; private set; }
    public Color SunColor { get; private set; } = Colors.White;
    public Vector3 CelestialPole => _celestialPole;
    public float SiderealRotation => _siderealRotation;

    Vector3 _celestialPole = new Vector3(0,0.7071f, 0.7071f);
    float _siderealRotation = 0;

    VolumetricNoiseFog _volumetricNoiseFog;

    float? _cliMoonPhase;

    [ExportGroup("Editor Testing")]
    [Export(PropertyHint.Range, "0,24,0.1")] public float EditorTimeOfDay { get; set; } = 12.0f;
    [Export(PropertyHint.Range, "1,365,1")] public int EditorDayOfYear { get; set; } = 172;
    [Export(PropertyHint.Range, "0,1,0.01")] public float EditorMoonPhase { get; set; } = 0.5f;
    [Export] public Vector3 EditorWorldPosition { get; set; } = Vector3.Zero;

    [ExportGroup("Volumetric Fog")]
    [Export] public bool EnableDuskVolumetricFog { get; set; } = true;
    [Export] public bool ForceDuskFog { get; set; } = false;
    [Export] public bool ForceSpecialEvent { get; set; } = false;
    [Export(PropertyHint.Range, "0,1,0.01")] public float DuskFogIntensity { get; set; } = 1.0f;
    public bool IsSpecialDuskFogActive { get; private set; } = false;

    /// Whether today is a dusk-fog event day.
    public bool IsSpecialDuskFogActiveToday => IsEventDay(GetCurrentDayIndex());

    /// Whether yesterday was one; the fog before noon belongs to it.
    public bool IsSpecialDuskFogActiveYesterday => IsEventDay(GetCurrentDayIndex() - 1);

    /// Running day index across years, or the editor's day without a clock.
    public int GetCurrentDayIndex()
    {
        TimeManager tm = TimeManagerRef ?? TimeManager.Instance;
        if (tm != null)
            return (tm.Year - 1) * tm.DaysPerYear + tm.DayOfYear;
        return EditorDayOfYear;
    }

    /// The fog factor for one moment of the day, reading whichever event day
    /// that moment belongs to: before noon it is the previous day's.
    public float DuskFogFactorNow(float timeOfDay)
    {
        int today = GetCurrentDayIndex();
        // Dusk fog runs from 17:30 past midnight to 05:30, so a morning hour belongs to the event
        // that began the evening before. Example: 03:00 on day 10 reads day 9.
        int day = timeOfDay < 12.0f ? today - 1 : today;
        if (!IsEventDay(day) && !ForceDuskFog) return 0.0f;
        return ComputeDuskFogFactor(timeOfDay);
    }

    public int GetWorldSeed() => WorldRuntime.Current?.Seed ?? 1337;

    public bool IsEventDay(int dayIndex)
    {
        // Either force makes every day an event day.
        if (ForceSpecialEvent || ForceDuskFog) return true;
        return IsDuskFogEventDay(dayIndex, GetWorldSeed());
    }

    /// The dusk-fog event's days: one day in each block of four, picked
    /// from the world seed so nothing needs saving. Day 1 never has one.
    public static bool IsDuskFogEventDay(int dayIndex, int seed = 0)
    {
        // Zero and negative indexes also return false.
        if (dayIndex <= 1)
            return false;

        // Days 1-4 form block 0, days 5-8 block 1, and so on. Each block from 1 on gets exactly
        // one event day, 4*block+1+c with c from 0 to 3.
        int block = (dayIndex - 1) / 4;

        // Block 0: day 3 or 4.
        if (block == 0)
        {
            uint omit0 = WorldSeed.Hash(seed ^ 0x464F_4753, 0, 0);
            int skipIn0 = 3 + (int)(omit0 % 2u); // day 3 or 4
            return dayIndex == skipIn0;
        }

        // hk picks this block's day; the same hash shifted right by three bits supplies the second
        // pick when the day has to move.
        uint hk = WorldSeed.Hash(seed ^ 0x464F_4753, block, 0);
        int c = (int)(hk % 4u);

        // Recomputes where the previous block's event fell, as an offset 0-3 within its block, so
        // nothing has to be stored. Block 0's day 3 or 4 becomes offset 2 or 3.
        uint previous = WorldSeed.Hash(seed ^ 0x464F_4753, block - 1, 0);
        int skipIn;
        if (block - 1 == 0)
        {
            skipIn = 3 + (int)(previous % 2u) - 1; // day 3-1=2 or 4-1=3
        }
        else
        {
            skipIn = (int)(previous % 4u);
            // Mirrors the shift below for the previous block, judged from the raw pick of the
            // block before it.
            if (block - 2 >= 0)
            {
                uint beforeThat = WorldSeed.Hash(seed ^ 0x464F_4753, block - 2, 0);
                int before = block - 2 == 0
                    ? 2 + (int)(beforeThat % 2u)
                    : (int)(beforeThat % 4u);
                if (before == 3 && skipIn == 0) skipIn = 1 + (int)((previous >> 3) % 3u);
            }
        }
        // When the previous block's event fell on its last day and this one would fall on the
        // first, it moves to offset 1-3 so the two are not on consecutive days. Example: previous
        // event on day 8 and c = 0 (day 9) gives day 10, 11 or 12 instead.
        if (skipIn == 3 && c == 0) c = 1 + (int)((hk >> 3) % 3u);

        int eventDay = 4 * block + 1 + c;
        return dayIndex == eventDay;
    }

    public static int GetDaysUntilNextEvent(int currentDay, int seed = 0)
    {
        // Checks today and the next eight days. For any currentDay of 0 or more, that window holds
        // days 3-4 or a whole block from 1 on, so -1 only comes back for negative days.
        for (int i = 0; i <= 8; i++)
        {
            if (IsDuskFogEventDay(currentDay + i, seed))
                return i;
        }
        return -1;
    }

    /// Rises from 17:30 to full at 18:30, holds until 20:00, eases to 0.85
    /// by midnight, holds until 04:00 and fades out by 05:30.
    public float ComputeDuskFogFactor(float timeOfDay)
    {
        // Forced fog ignores EnableDuskVolumetricFog and the time of day; it is the same clamped
        // intensity around the clock.
        if (ForceDuskFog)
            return Mathf.Clamp(DuskFogIntensity, 0.0f, 1.0f);

        if (!EnableDuskVolumetricFog)
            return 0.0f;

        if (timeOfDay >= 17.5f && timeOfDay < 24.0f)
        {
            if (timeOfDay < 18.5f)
            {
                return Mathf.SmoothStep(17.5f, 18.5f, timeOfDay) * DuskFogIntensity;
            }
            if (timeOfDay < 20.0f)
            {
                return 1.0f * DuskFogIntensity;
            }
            // t is 0 at 20:00 and 1 at midnight; at 22:00 t = 0.5 and the factor is 0.925 ×
            // intensity.
            float t = (timeOfDay - 20.0f) / 4.0f; // eases toward the night level
            return Mathf.Lerp(1.0f, 0.85f, t) * DuskFogIntensity;
        }
        else if (timeOfDay >= 0.0f && timeOfDay < 5.5f)
        {
            if (timeOfDay < 4.0f)
            {
                return 0.85f * DuskFogIntensity;
            }
            // Edges given high to low make this a falling ramp: 1 at 04:00, 0 at 05:30.
            return Mathf.SmoothStep(5.5f, 4.0f, timeOfDay) * 0.85f * DuskFogIntensity;
        }

        // From 05:30 to 17:30, and for hours outside 0-24, there is no dusk fog.
        return 0.0f;
    }

    public override void _Ready()
    {
        // Set before the headless return, so Instance exists in a headless run too.
        Instance = this;

        // A headless run draws nothing, so the sky is never updated.
        if (LaunchOptions.Headless) { SetProcess(false); return; }

        // Command-line overrides.
        foreach (string arg in OS.GetCmdlineArgs().Concat(OS.GetCmdlineUserArgs()))
        {
            // Exact "--eclipse" is tested before the "--eclipse=" prefix. Each Substring offset is
            // its prefix length including '=', so renaming a flag means changing its offset too.
            if (arg == "--eclipse") { _cliEclipse = true; _cliEclipseOffset = 0.0f; }
            else if (arg.StartsWith("--eclipse=")) { _cliEclipse = true; _cliEclipseOffset = arg.Substring(10).ToFloat(); }
            else if (arg.StartsWith("--moon-phase=")) _cliMoonPhase = Mathf.Clamp(arg.Substring(13).ToFloat(), 0.0f, 1.0f);
            else if (arg.StartsWith("--moon-energy=")) MaxMoonEnergy = arg.Substring(14).ToFloat();
            else if (arg.StartsWith("--shadow-step=")) { ShadowStepMetres = Mathf.Max(arg.Substring(14).ToFloat(), 0f); _cliShadowStep = true; }
            else if (arg == "--aurora") _cliAuroraForce = 1.5f;
            else if (arg.StartsWith("--aurora=")) _cliAuroraForce = arg.Substring(9).ToFloat();
            else if (arg.StartsWith("--aurora-kp=")) _cliAuroraKp = Mathf.Clamp(arg.Substring(12).ToFloat(), 0f, 1f);
            else if (arg.StartsWith("--aurora-substorm=")) _cliAuroraSubstorm = Mathf.Clamp(arg.Substring(18).ToFloat(), 0f, 1f);
            else if (arg.StartsWith("--latitude=")) Latitude = Mathf.Clamp(arg.Substring(11).ToFloat(), -90f, 90f);
            else if (arg.StartsWith("--longitude=")) Longitude = Mathf.Clamp(arg.Substring(12).ToFloat(), -180f, 180f);
            else if (arg.StartsWith("--day=") || arg.StartsWith("--day-of-year="))
            {
                // Both day flags share this parse. The day is clamped to 1-365 whatever the
                // clock's year length, and a non-integer value is ignored.
                int eq = arg.IndexOf('=');
                if (int.TryParse(arg.Substring(eq + 1), out int day))
                    EditorDayOfYear = Mathf.Clamp(day, 1, 365);
            }
            else if (arg == "--dusk-fog") ForceDuskFog = true;
            else if (arg.StartsWith("--dusk-fog="))
            {
                ForceDuskFog = true;
                DuskFogIntensity = Mathf.Clamp(arg.Substring(11).ToFloat(), 0f, 1f);
            }
            else if (arg == "--dusk-event" || arg == "--special-dusk-fog") ForceSpecialEvent = true;
            else if (arg == "--envlog") _envLog = true;
            else if (arg == "--grade=off") GradeEnabled = false;
        }

        // Fail gracefully if paths don't exist in the editor scene
        if (SunLight == null) SunLight = GetNodeOrNull<DirectionalLight3D>("../Sun");
        if (MoonLight == null) MoonLight = GetNodeOrNull<DirectionalLight3D>("../Moon");
        if (EnvironmentRef == null) EnvironmentRef = GetNodeOrNull<WorldEnvironment>("../WorldEnvironment");
        
        GD.Print($"[CelestialController] _Ready: SunLight is {(SunLight == null ? "NULL" : "OK")}");
        GD.Print($"[CelestialController] _Ready: MoonLight is {(MoonLight == null ? "NULL" : "OK")}");

        // Instantiate the volumetric noise fog separately to isolate the math
        _volumetricNoiseFog = new VolumetricNoiseFog();
        AddChild(_volumetricNoiseFog);

        // A second directional light takes over whenever the sun's direction
        // steps, and the two crossfade instead of tracking continuously.

        if (SunLight != null && !Engine.IsEditorHint())
        {
            var parent = SunLight.GetParent();
            if (parent != null)
            {
                // The copy inherits SunLight's settings, starts hidden, and sits under the same
                // parent.
                _sunLightB = (DirectionalLight3D)SunLight.Duplicate();
                _sunLightB.Name = "SunShadowB";
                _sunLightB.Visible = false;
                // Deferred, because Godot refuses add_child on a parent still setting up its
                // children.
                parent.CallDeferred("add_child", _sunLightB);
            }
        }

        // By now _sunLightB exists, so ApplyGraphics reaches it.
        SetupEnvironment();
        ApplyGraphics();
        // Unsubscribed in _ExitTree, or the static event would keep calling into a freed node.
        GameSettings.OnSettingsChanged += ApplyGraphics;

        _weatherManager = WeatherManager.Instance;

        if (TimeManagerRef == null)
        {
            TimeManagerRef = TimeManager.Instance;
        }

        if (TimeManagerRef == null)
        {
            GD.PrintErr("CelestialController: no TimeManager; the sun will not move automatically.");
        }
    }

    public override void _ExitTree()
    {
        if (Instance == this) Instance = null;
        GameSettings.OnSettingsChanged -= ApplyGraphics;
        // _sunLightB lives under SunLight's parent, not under this node, so it is freed here
        // explicitly.
        if (_sunLightB != null && GodotObject.IsInstanceValid(_sunLightB))
        {
            _sunLightB.QueueFree();
            _sunLightB = null;
        }
        if (_volumetricNoiseFog != null && GodotObject.IsInstanceValid(_volumetricNoiseFog))
        {
            _volumetricNoiseFog.QueueFree();
            _volumetricNoiseFog = null;
        }
    }

    public override void _Process(double delta)
    {
        // Without SunLight nothing updates, not even fog or grade.
        if (SunLight == null) return;

        Vector3 observerPos = Vector3.Zero;
        // Editor and clockless runs use the Editor fields and a 365-day year.
        if (Engine.IsEditorHint() || TimeManagerRef == null)
        {
            observerPos = EditorWorldPosition;
            UpdateGrade(EditorTimeOfDay, EditorDayOfYear, 365);
            UpdateSunAndMoon(EditorTimeOfDay, EditorDayOfYear, 365, observerPos);
            UpdateSkyShader(EditorTimeOfDay, delta);
            UpdateEnvironment(EditorTimeOfDay, observerPos, delta);
        }
        else
        {
            Camera3D cam = GetViewport()?.GetCamera3D();
            if (cam != null && GodotObject.IsInstanceValid(cam))
                observerPos = cam.GlobalPosition;
            // Hours 0-24 from the running clock: 90 000 s is 3600 s into the day, 1.0 h.
            float timeOfDay = (float)(TimeManagerRef.TotalInGameSeconds % 86400.0 / 3600.0);
            int dayOfYear = TimeManagerRef.EffectiveDayOfYear;
            int daysPerYear = TimeManagerRef.DaysPerYear;
            // UpdateGrade reads SunDirection before UpdateSunAndMoon runs this frame. It must
            // precede UpdateEnvironment, which reads Grade.
            UpdateGrade(timeOfDay, dayOfYear, daysPerYear);
            UpdateSunAndMoon(timeOfDay, dayOfYear, daysPerYear, observerPos);
            UpdateSkyShader(timeOfDay, delta);
            UpdateEnvironment(timeOfDay, observerPos, delta);
        }
        NightSky.Push();
    }

    /// How enclosed the observer is, 0 under open sky to 1 fully indoors.
    public float Indoors => _indoors;
    /// True while the player is down in the dungeon. The mines are
    /// underground, so weather fog and tint are switched off there.
    public bool InDungeon { get; private set; }

    /// Eases the indoor factor toward a target that is re-probed every
    /// IndoorCheckSeconds; inside a dungeon it is fully indoors at once.
    void UpdateIndoors(Vector3 observer, double delta)
    {
        // The dungeon test is skipped in the editor. Inside, indoors jumps to 1 and the probe
        // timer resets, so the first frame outside probes at once.
        if (!Engine.IsEditorHint() && WeatherManager.IsInDungeon(observer))
        {
            InDungeon = true;
            _indoorTarget = 1.0f; _indoors = 1.0f; _indoorCheckIn = 0f;
            return;
        }
        InDungeon = false;

        _indoorCheckIn -= (float)delta;
        if (_indoorCheckIn <= 0f)
        {
            _indoorCheckIn = IndoorCheckSeconds;
            // Raycasts run only every IndoorCheckSeconds; in between the value eases.
            _indoorTarget = Engine.IsEditorHint() ? 0f : Enclosure(observer);
        }

        // At 1.6 per second, a full swing from 0 to 1 takes about 0.63 s.
        _indoors = Mathf.MoveToward(_indoors, _indoorTarget, IndoorEaseRate * (float)delta);
    }

    /// How enclosed a point is from 0 to 1: nothing without a roof overhead,
    /// otherwise by how many of eight horizontal rays hit a wall.
    float Enclosure(Vector3 at)
    {
        if (!IsInsideTree()) return 0f;
        PhysicsDirectSpaceState3D space = GetWorld3D()?.DirectSpaceState;
        if (space == null) return 0f;
        // No roof within RoofReach metres straight up means open sky, however many walls.
        if (!Rays.Cast(space, at, at + Vector3.Up * RoofReach, IndoorMask).Collided) return 0f;
        int walls = 0;
        for (int b = 0; b < 8; b++)
        {
            float bearing = (float)(b * Mathf.Tau / 8);
            Vector3 direction = new Vector3(Mathf.Cos(bearing), 0f, Mathf.Sin(bearing));
            if (Rays.Cast(space, at, at + direction * WallReach, IndoorMask).Collided) walls++;
        }
        // Three or fewer walls give 0, four about 0.04, five about 0.41, six about 0.84, seven or
        // eight 1.
        return Mathf.SmoothStep(0.45f, 0.85f, walls / 8f);
    }
    float _indoors;
    float _indoorTarget;
    float _indoorCheckIn;

    /// A ceiling this close overhead counts as a roof.
    const float RoofReach = 30f;
    const float WallReach = 14f;
    const float IndoorCheckSeconds = 0.15f;
    const float IndoorEaseRate = 1.6f;
    /// Least fog visibility once the ceiling and walls close in.
    const float IndoorVisibility = 700f;
    /// Share of the volumetric fog kept indoors.
    const float IndoorVolumetricShare = 0.12f;
    /// Physics layers the enclosure rays test against.
    const uint IndoorMask = 1u | (1u << 6) | (1u << 13);

    Vector3 _moonDir = Vector3.Down;
    /// <summary>
    /// Up when there is no SunLight.
    /// </summary>
    public Vector3 SunDirection => SunLight != null ? _sunDirection : Vector3.Up;
    public Vector3 MoonDirection => _moonDir;
    public float MoonIllumination => _moonIllum;
    float _moonIllum;
    const float NightLightEnergy = 0.08f;
    const float MoonlessVisibility = 1400f;
    bool _envSetup = false;

    /// Tonemap and post-grade values the look is tuned around.
    const float DayExposure = 1.1f;
    const float NightExposureGain = 0.72f;
    const float NightAgxContrast = 1f;
    const float MoonAdaptationRelief = 0.30f;
    const float BaseContrast = 1.08f;
    const float BaseSsaoIntensity = 2.5f;

    /// Opt-in with --envlog: prints the environment every few seconds so a
    /// filmstrip can be lined up with the numbers behind each frame.
    static bool _envLog;
    double _envLogTimer;

    public AtmosphereGrade.Look Grade { get; private set; } = AtmosphereGrade.Look.Neutral;
    public static bool GradeEnabled { get; private set; } = true;
    float _dayAgxContrast = 1.25f;

    private WeatherManager _weatherManager;
    private float _shaftStrength;
    bool _shaftsWereOn;

    // Sky shader parameter names, allocated once rather than per frame.
    private static readonly StringName ParamAgxContrast = "tonemap_agx_contrast";
    private static readonly StringName ParamAtmosphereTint = "atmosphere_tint";
    private static readonly StringName ParamAuroraCurtainIntensity = "aurora_curtain_intensity";
    private static readonly StringName ParamAuroraKp = "aurora_kp";
    private static readonly StringName ParamAuroraSubstorm = "aurora_substorm";
    private static readonly StringName ParamCirrusAmount = "cirrus_amount";
    private static readonly StringName ParamCloudCoverage = "cloud_coverage";
    private static readonly StringName ParamCloudOpacity = "cloud_opacity";
    private static readonly StringName ParamCloudTurbulence = "cloud_turbulence";
    private static readonly StringName ParamCloudWindDrift = "cloud_wind_drift";
    private static readonly StringName ParamEclipseFactor = "eclipse_factor";
    private static readonly StringName ParamLightningFlash = "lightning_flash";
    private static readonly StringName ParamMoonDirection = "moon_direction";
    private static readonly StringName ParamMoonPhase = "moon_phase";
    private static readonly StringName ParamCelestialPole = "celestial_pole";
    private static readonly StringName ParamSeasonProgress = "season_progress";
    private static readonly StringName ParamSkyDarken = "sky_darken";
    private static readonly StringName ParamSkyRotation = "sky_rotation";
    private static readonly StringName ParamSunDirection = "sun_direction";
    private static readonly StringName ParamWindDirNorm = "wind_dir_norm";
    static readonly Color NightLightColor = new Color(0.5f, 0.62f, 1.0f, 1.0f);
    static readonly Color MoonLightColor = new Color(0.66f, 0.74f, 0.95f, 1.0f);

    /// Sun and moon placement for one moment at one observer.
    public readonly record struct CelestialState(
        Vector3 SunDirection, Vector3 MoonDirection, float MoonPhase,
        float EffectiveLatitude, float EffectiveLongitude, float LocalSolarTime,
        float SiderealRotation, Vector3 CelestialPole,
        float SunAltitudeDeg, float MoonAltitudeDeg);

    public static CelestialController Instance { get; private set; }

    public CelestialState ComputeState(float timeOfDay, int dayOfYear, int daysPerYear, Vector3 observerPos)
    {
        float lat = Latitude;
        float lon = Longitude;
        if (UseWorldPosition)
        {
            // Map the observer's position onto latitude and longitude offsets.
            float worldRadius = 20000.0f;
            if (WorldRuntime.Current != null && WorldRuntime.Current.Preset != null)
            {
                worldRadius = WorldRuntime.Current.Preset.WorldRadius;
            }
            if (worldRadius > 1.0f)
            {
                // Example: radius 20 000, Z = 10 000 and a span of 30 give ny = 0.5 and latitude
                // 50 + 7.5 = 57.5. Beyond 1.5 radii the offset stops growing. Longitude is neither
                // clamped nor wrapped.
                float ny = (float)Mathf.Clamp(observerPos.Z / worldRadius, -1.5, 1.5);
                float nx = (float)Mathf.Clamp(observerPos.X / worldRadius, -1.5, 1.5);
                lat = Mathf.Clamp(Latitude + ny * (WorldLatitudeSpan * 0.5f), -89.9f, 89.9f);
                lon = Longitude + nx * (WorldLongitudeSpan * 0.5f);
            }
        }

        float worldLonDeg = lon - Longitude;
        // 15° of longitude per hour, so an observer 10° east of Longitude runs about 40 minutes
        // ahead.
        float localSolarTime = timeOfDay + (worldLonDeg / 15.0f);
        // The double modulo brings negative times into 0-24, so -1 becomes 23.
        localSolarTime = (float)((localSolarTime % 24.0 + 24.0) % 24.0);
        
        const double SpringEquinoxDay = 79.0;
        double D = Math.Max(daysPerYear, 1);
        // Zero at the spring equinox, day 79 of 365 rescaled to the clock's year length; with 120
        // days a year it falls near day 27. The remainder keeps its sign, so dates before it give
        // negative angles, which the sines handle.
        double orbitalAngle = ((dayOfYear - 1.0 + localSolarTime / 24.0) - SpringEquinoxDay * D / 365.0) / D * 2 * Math.PI;
        orbitalAngle = orbitalAngle % (2 * Math.PI);
        
        double epsilon = Mathf.DegToRad(EarthObliquityDeg);
        double sinE = Math.Sin(epsilon);
        double cosE = Math.Cos(epsilon);
        double sinO = Math.Sin(orbitalAngle);
        double cosO = Math.Cos(orbitalAngle);
        
        // sunDecl is used as a sine; cosSunDecl recovers the cosine through Asin.
        double sunDecl = sinE * sinO;
        double cosSunDecl = Math.Cos(Math.Asin(Mathf.Clamp((float)sunDecl, -1.0f, 1.0f)));
        double sunRA = Math.Atan2(cosE * sinO, cosO);
        
        // Zero at local solar noon, advancing π/12 per hour.
        double hourDelta = (localSolarTime - 12.0) * (Math.PI / 12.0);
        
        double siderealRot = (hourDelta + sunRA) % (2 * Math.PI);
        if (siderealRot < 0) siderealRot += 2 * Math.PI;
        float siderealRotation = (float)siderealRot;
        
        double latRad = Mathf.DegToRad(lat);
        double sinLat = Math.Sin(latRad);
        double cosLat = Math.Cos(latRad);
        
        // The pole stands as high above the horizon as the latitude, toward +Z.
        Vector3 celestialPole = new Vector3(0, (float)sinLat, (float)cosLat).Normalized();
        
        double sunX = -cosSunDecl * Math.Sin(hourDelta);
        // At noon this is cos(lat − decl). At latitude 50 on the June solstice the sun stands
        // about 63.4° high.
        double sunY = sinLat * sunDecl + cosLat * cosSunDecl * Math.Cos(hourDelta);
        double sunZ = cosLat * sunDecl - sinLat * cosSunDecl * Math.Cos(hourDelta);
        Vector3 sunDir = new Vector3((float)sunX, (float)sunY, (float)sunZ).Normalized();

        // Without a clock, elapsed days are counted from the start of the current year.
        double daysElapsed = (TimeManagerRef != null
            ? TimeManagerRef.TotalInGameSeconds
            : (dayOfYear - 1.0) * 86400.0 + timeOfDay * 3600.0) / 86400.0;
        double moonPhase;
        // Priority is --moon-phase, then the editor slider, then the synodic cycle.
        if (_cliMoonPhase.HasValue)
        {
            moonPhase = _cliMoonPhase.Value;
        }
        else if (Engine.IsEditorHint() || TimeManagerRef == null)
        {
            moonPhase = EditorMoonPhase;
        }
        else
        {
            moonPhase = daysElapsed / SynodicMonth % 1.0;
            if (moonPhase < 0) moonPhase += 1;
        }

        // Phase 0 puts the moon at the sun's ecliptic longitude, 0.5 opposite it.
        double moonAngle = (orbitalAngle + moonPhase * 2 * Math.PI) % (2 * Math.PI);
        double moonInclination = Mathf.DegToRad(MoonInclinationDeg);

        // The moon's orbit is tilted to the ecliptic, with its nodes
        // turning over the draconic month.
        double phaseOffset = daysElapsed / DraconicMonth * 2 * Math.PI % (2 * Math.PI);
        // Ecliptic latitude of up to ±MoonInclinationDeg, zero where the orbit crosses the
        // ecliptic.
        double moonNodeAngle = moonInclination * Math.Sin(moonAngle - phaseOffset);
        double moonSinNode = Math.Sin(moonNodeAngle);
        double moonCosNode = Math.Cos(moonNodeAngle);
        double moonSinOrbit = Math.Sin(moonAngle);
        double moonCosOrbit = Math.Cos(moonAngle);

        // Same ecliptic-to-equatorial conversion as the sun, now with a nonzero ecliptic latitude.
        double moonSinDecl = moonSinNode * cosE + moonCosNode * sinE * moonSinOrbit;
        double cosMoonDecl = Math.Cos(Math.Asin(Mathf.Clamp((float)moonSinDecl, -1.0f, 1.0f)));
        double moonRA = Math.Atan2(moonCosNode * cosE * moonSinOrbit - moonSinNode * sinE, moonCosNode * moonCosOrbit);

        // Hour angle from the shared sidereal rotation; for the sun the same difference gives back
        // hourDelta.
        double moonHourAngle = siderealRot - moonRA;
        
        double moonX = -cosMoonDecl * Math.Sin(moonHourAngle);
        double moonY = sinLat * moonSinDecl + cosLat * cosMoonDecl * Math.Cos(moonHourAngle);
        double moonZ = cosLat * moonSinDecl - sinLat * cosMoonDecl * Math.Cos(moonHourAngle);
        Vector3 moonDir = new Vector3((float)moonX, (float)moonY, (float)moonZ).Normalized();

        float sunAlt = (float)Mathf.RadToDeg(Mathf.Asin(Mathf.Clamp(sunDir.Y, -1.0f, 1.0f)));
        float moonAlt = (float)Mathf.RadToDeg(Mathf.Asin(Mathf.Clamp(moonDir.Y, -1.0f, 1.0f)));

        return new CelestialState(
            sunDir,
            moonDir,
            (float)moonPhase,
            lat,
            lon,
            localSolarTime,
            siderealRotation,
            celestialPole,
            sunAlt,
            moonAlt
        );
    }

    /// <summary>
    /// Places the sun and moon for one moment at one observer and lights the scene from them: the
    /// sun by day, with stepped shadows, the eclipse and the weather's darkening; the moon by
    /// night, as bright as its phase.
    /// </summary>
    internal void UpdateSunAndMoon(float timeOfDay, int dayOfYear, int daysPerYear, Vector3 observerPos)
    {
        if (SunLight == null) return;
        CelestialState state = ComputeState(timeOfDay, dayOfYear, daysPerYear, observerPos);
        Vector3 sunDir = state.SunDirection;
        Vector3 moonDir = state.MoonDirection;
        float phase = state.MoonPhase;

        // The eclipse override (inspector or --eclipse) makes the moon new and lays it on the
        // sun, offset by the asked angle: 0 is total, about 1.5° partial, past 2.9° a miss.
        if (ForceEclipse || _cliEclipse)
        {
            phase = 0f;
            float offsetDeg = _cliEclipse ? _cliEclipseOffset : ForceEclipseOffsetDegrees;
            moonDir = Mathf.Abs(offsetDeg) < 0.001f
                ? sunDir
                : (sunDir + sunDir.Cross(Vector3.Up).Normalized() * Mathf.DegToRad(offsetDeg)).Normalized();
        }

        _sunDirection = sunDir;
        _moonDir = moonDir;
        CurrentMoonPhase = phase;
        EffectiveLatitude = state.EffectiveLatitude;
        EffectiveLongitude = state.EffectiveLongitude;
        _siderealRotation = state.SiderealRotation;
        _celestialPole = state.CelestialPole;
        // The lit share of the moon's disc: 0 new, 1 full.
        _moonIllum = 0.5f * (1f - Mathf.Cos(phase * Mathf.Tau));

        // The eclipse is the overlap of the two discs: 0 once they part (0.051 rad), 1 once the
        // moon covers the sun with a little to spare (0.004 rad).
        const float SunAngularRadius = 0.025f;
        const float MoonAngularRadius = 0.026f;
        const float WindOver = 0.003f;
        float separation = Mathf.Acos(Mathf.Clamp(sunDir.Dot(moonDir), -1f, 1f));
        float sumRadii = SunAngularRadius + MoonAngularRadius;
        float fullCover = Mathf.Abs(MoonAngularRadius - SunAngularRadius) + WindOver;
        _liveEclipseFactor = Mathf.Clamp((sumRadii - separation) / Mathf.Max(sumRadii - fullCover, 0.0001f), 0f, 1f);

        // The sun lamp turns only when the shadow has moved far enough; a small step crossfades
        // the two lamps, a large one snaps.
        if (StepShadowDirection(sunDir, out bool snap))
        {
            if (!snap && _sunLightB != null)
            {
                _sunIsA = !_sunIsA;
                _shadowSnapped = false;
                _shadowFadeAt = Time.GetTicksMsec();
            }
            OrientSunLight(ActiveSun, _shadowDirection);
        }

        float dayStrength = Mathf.SmoothStep(-0.1f, 0.1f, sunDir.Y);
        // The sun fades in just above the horizon: 0 at it, full from Y 0.1.
        float sunUp = Mathf.SmoothStep(0f, 0.1f, sunDir.Y);
        if (sunUp > 0f)
        {
            float darkness = _weatherManager?.SkyDarken ?? 0f;
            // A real eclipse takes the sun down to 3% at totality.
            float eclipse = Mathf.Lerp(1f, 0.03f, Mathf.SmoothStep(0.25f, 0.98f, _liveEclipseFactor));
            float energy = sunUp * 1.55f * Mathf.Lerp(1f, 0.34f, darkness) * eclipse;
            float shadowOpacity = Mathf.Lerp(1f, 0.12f, Mathf.SmoothStep(0.25f, 0.95f, darkness));
            // Red-orange at the horizon, orange-yellow by Y 0.08, golden white by 0.33.
            var horizon = new Color(1f, 0.4f, 0.1f);
            var low = new Color(1f, 0.76f, 0.38f);
            var high = new Color(1f, 0.98f, 0.92f);
            Color color = sunDir.Y < 0.08f
                ? horizon.Lerp(low, Mathf.Clamp(sunDir.Y / 0.08f, 0f, 1f))
                : low.Lerp(high, Mathf.Clamp((sunDir.Y - 0.08f) / 0.25f, 0f, 1f));
            ApplySunLights(energy, color, shadowOpacity);
        }
        else
        {
            // The sun is down: its lamps go dark and the moon carries the light.
            SunActive = false;
            SunEnergy = 0f;
            SunLight.Visible = false;
            if (_sunLightB != null) _sunLightB.Visible = false;
        }

        if (MoonLight != null)
        {
            OrientSunLight(MoonLight, moonDir);
            // Night, a risen moon and a lit disc all multiply, so any one of them at zero hides it.
            float moonEnergy = (1f - dayStrength) * Mathf.SmoothStep(0f, 0.1f, moonDir.Y)
                * Mathf.Sin(phase * Mathf.Pi) * MaxMoonEnergy;
            MoonLight.Visible = moonEnergy > 0f;
            MoonLight.LightEnergy = Mathf.Max(moonEnergy, 0f);
            MoonLight.LightColor = MoonLightColor;
        }
    }

    /// <summary>
    /// Returns true when the shadow direction moved to sunDir. snap is false whenever the change
    /// stays under ShadowSnapAngle, so the caller crossfades instead of jumping. A small change
    /// moves only once the shadow tip has travelled more than ShadowStepMetres or the sun has
    /// turned more than ShadowStepMaxAngle, and never sooner than ShadowStepMinMsec after the last
    /// step. The first call, a jump of ShadowSnapAngle or more, and a ShadowStepMetres of 0 take
    /// the new direction at once.
    /// </summary>
    bool StepShadowDirection(Vector3 sunDir, out bool snap)
    {
        snap = true;
        ulong now = Time.GetTicksMsec();
        if (_hasShadowDirection && ShadowStepMetres > 0f)
        {
            float separation = (float)_shadowDirection.AngleTo(sunDir);
            if (separation < ShadowSnapAngle)
            {
                snap = false;
                bool moved = ShadowTip(_shadowDirection).DistanceTo(ShadowTip(sunDir)) > ShadowStepMetres
                    || separation > ShadowStepMaxAngle;
                if (!moved || now - _shadowStepAt < ShadowStepMinMsec) return false;
            }
        }
        else if (_hasShadowDirection && _shadowDirection == sunDir) return false;
        _shadowDirection = sunDir;
        _hasShadowDirection = true;
        _shadowStepAt = now;
        return true;
    }

    /// Aiming is the same function either way, so the two lamps agree.
    static void OrientSunLight(DirectionalLight3D light, Vector3 lightDir)
    {
        // Near vertical, Up would be almost parallel to lightDir, so Forward replaces it to keep
        // the cross product usable.
        Vector3 reference = Mathf.Abs(lightDir.Dot(Vector3.Up)) > 0.99f ? Vector3.Forward : Vector3.Up;
        Vector3 right = lightDir.Cross(reference).Normalized();
        Vector3 up = right.Cross(lightDir).Normalized();
        // The light shines along the basis's -Z, away from lightDir. The fixed 22.5° roll is
        // applied the same way to both lamps.
        light.Basis = new Basis(right, up, lightDir).Rotated(lightDir, Mathf.DegToRad(22.5f));
    }

    /// Lights the active sun and fades the idle one out after a step.
    void ApplySunLights(float energy, Color color, float shadowOpacity)
    {
        float fade = 1f;
        if (!_shadowSnapped)
        {
            fade = Mathf.Clamp((Time.GetTicksMsec() - _shadowFadeAt) / (ShadowFadeSeconds * 1000f), 0f, 1f);
            if (fade >= 1f) _shadowSnapped = true;
            // _shadowSnapped is settled on the linear value before easing.
            fade = Mathf.SmoothStep(0f, 1f, fade);
        }
        SunActive = true;
        SunEnergy = energy;
        SunColor = color;
        DirectionalLight3D active = ActiveSun;
        active.Visible = true;
        // Active gets energy × fade and idle energy × (1 − fade), so the pair always sums to
        // energy while they swap.
        active.LightEnergy = energy * fade;
        active.LightColor = color;
        active.ShadowOpacity = shadowOpacity;
        DirectionalLight3D idle = IdleSun;
        if (idle != null)
        {
            // The idle lamp is hidden once the fade completes.
            idle.Visible = fade < 1f;
            idle.LightEnergy = energy * (1f - fade);
            idle.LightColor = color;
            idle.ShadowOpacity = shadowOpacity;
        }
    }

    /// Where the tip of a pole of fixed height casts its shadow for a
    /// given direction to the sun.
    static Vector2 ShadowTip(Vector3 toSun)
    {
        // The height is floored at 0.05 so a sun at or below the horizon still gives a finite tip,
        // at most 200 m out. The tip lies away from the sun: 10 m from the pole's foot at 45°,
        // about 17.3 m at 30°. A fixed metre threshold therefore steps more often as the sun gets
        // lower.
        float dy = (float)Mathf.Max(toSun.Y, 0.05f);
        return new Vector2(toSun.X, toSun.Z) * (-ShadowPoleHeight / dy);
    }

    private void UpdateGrade(float timeOfDay, int dayOfYear, int daysPerYear)
    {
        if (!GradeEnabled)
        {
            Grade = AtmosphereGrade.Look.Neutral;
            return;
        }
        WeatherManager wx = _weatherManager;
        // The year fraction is 0 on day 1. Cloud cover counts from 0.35 and saturates at 0.95, and
        // valley mist weighs 0.6 against fog. Without a weather manager, clouds, rain, snow and
        // storm read 0, while fog uses the exported fields.
        AtmosphereGrade.Input input = new AtmosphereGrade.Input(
            (float)SunDirection.Y, timeOfDay < 12.0f, (dayOfYear - 1f) / Mathf.Max(daysPerYear, 1),
            Mathf.SmoothStep(0.35f, 0.95f, wx?.LiveCloudCoverage ?? 0f), wx?.LiveRainIntensity ?? 0f,
            wx?.LiveSnowIntensity ?? 0f, Mathf.Max(wx?.LiveFogginess ?? Fogginess,
                (wx?.LiveValleyMist ?? ValleyMist) * 0.6f),
            wx?.LiveStorminess ?? 0f);
        Grade = AtmosphereGrade.Evaluate(in input);
    }

    /// Shadow step honours ShadowQuality unless --shadow-step was given.
    void ApplyGraphics()
    {
        if (!_cliShadowStep)
            ShadowStepMetres = GraphicsSettings.ShadowStepFor(GameSettings.ShadowQuality);
        GraphicsSettings.ApplyEnvironment(EnvironmentRef?.Environment, SunLight);
        // The second lamp gets the same light settings.
        GraphicsSettings.ApplyEnvironment(null, _sunLightB);
    }

    void SetupEnvironment()
    {
        // Runs once; a missing environment leaves it unset.
        if (EnvironmentRef == null || EnvironmentRef.Environment == null || _envSetup) return;

        Godot.Environment env = EnvironmentRef.Environment;
        env.TonemapMode = Godot.Environment.ToneMapper.Agx;
        env.TonemapExposure = DayExposure;
        env.TonemapWhite = 6f;
        // Read after choosing AgX, as the day end of the contrast blend in UpdateEnvironment.
        // The AgX contrast is set by name: engines before 4.5 lack the property and keep the default.
        Variant agx = env.Get(ParamAgxContrast);
        if (agx.VariantType != Variant.Type.Nil) _dayAgxContrast = agx.AsSingle();

        env.AdjustmentEnabled = true;
        env.AdjustmentSaturation = 1.0f;
        env.AdjustmentContrast = BaseContrast;
        env.AdjustmentBrightness = 1.0f;

        env.SsaoEnabled = true;
        env.SsaoRadius = 1.8f;
        env.SsaoIntensity = BaseSsaoIntensity;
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

    internal void UpdateEnvironment(float timeOfDay, Vector3 observerPos, double delta)
    {
        if (EnvironmentRef == null || EnvironmentRef.Environment == null) return;

        Godot.Environment env = EnvironmentRef.Environment;

        UpdateIndoors(observerPos, delta);

        float currentFogginess = Fogginess;
        float currentValleyMist = ValleyMist;
        Color currentWeatherTint = WeatherTint;
        float currentSkyDarken = 0.0f;
        float currentLightningFlash = 0.0f;

        if (InDungeon)
        {
            currentFogginess = 0f;
            currentValleyMist = 0f;
            currentWeatherTint = Colors.White;
            currentSkyDarken = 0f;
            currentLightningFlash = 0f;
        }
        else if (_weatherManager != null)
        {
            currentFogginess = _weatherManager.LiveFogginess;
            currentValleyMist = _weatherManager.LiveValleyMist;
            currentWeatherTint = _weatherManager.LiveAtmosphereTint;
            currentSkyDarken = _weatherManager.SkyDarken;
            currentLightningFlash = _weatherManager.LightningFlash;
        }

        // Calculate Dayness (0.0 = night, 1.0 = day)
        float elevation = (float)SunDirection.Y;
        // A sun Y of ±0.1 is about ±5.7°. twilight peaks at the horizon and is gone once |Y|
        // reaches 0.35, about 20.5°.
        float dayness = Mathf.SmoothStep(-0.1f, 0.1f, elevation);
        float twilight = 1f - Mathf.SmoothStep(0.0f, 0.35f, Mathf.Abs(elevation));

        Color nightFog = new Color(0.065f, 0.08f, 0.12f, 1.0f);
        Color dayFog = new Color(0.6f, 0.65f, 0.7f, 1.0f);
        Color twilightFog = new Color(0.42f, 0.28f, 0.32f, 1.0f);

        Color fogColor = nightFog.Lerp(dayFog, dayness).Lerp(twilightFog, twilight * 0.75f);
        // At totality ambient falls to NightLightEnergy, 8% of normal.
        float eclipseNightFactor = Mathf.Lerp(1.0f, NightLightEnergy,
            Mathf.SmoothStep(0.2f, 0.95f, _liveEclipseFactor));
        Color ambientColor = fogColor * eclipseNightFactor;
        
        // How far the scene has settled into night, 0.0 by day, 1.0 under
        // the stars. A visible moon takes part of the night adaptation back.
        float nightAmount = 1.0f - Mathf.SmoothStep(0.0f, 0.35f, dayness);
        float moonContribution = 0.0f;
        if (MoonLight != null && MoonLight.Visible)
        {
            moonContribution = Mathf.Clamp(_moonIllum, 0.0f, 1.0f)
                             * (float)Mathf.SmoothStep(0, 0.15f, MoonDirection.Y);
        }

        // How much of the night reading stays once the moon is accounted for.
        float h = Mathf.Clamp(nightAmount * (1.0f - moonContribution * MoonAdaptationRelief), 0.0f, 1.0f);
        GrassMaterial.SetNight(nightAmount);

        float moonAdapt = Mathf.Clamp(nightAmount * (1.0f - moonContribution), 0.0f, 1.0f);

        // Night exposure ends at 1.1 × 0.72 ≈ 0.79. A storm-darkened sky lifts exposure up to
        // 1.3×, by day only.
        env.TonemapExposure = Mathf.Lerp(DayExposure, DayExposure * NightExposureGain, h)
                              * Mathf.Lerp(1f, 1.3f, currentSkyDarken * (1f - nightAmount))
                              * Grade.Exposure;
        env.Set(ParamAgxContrast, Mathf.Lerp(_dayAgxContrast, NightAgxContrast, h));
        Color nightSky = new Color(0.032f, 0.045f, 0.075f, 1.0f);
        Color daySky = new Color(0.62f, 0.78f, 0.92f, 1.0f);
        Color twilightSky = new Color(0.85f, 0.48f, 0.26f, 1.0f);

        Color skyColor = nightSky.Lerp(daySky, dayness)
            .Lerp(twilightSky, twilight * 0.85f)
            .Lerp(nightSky, Mathf.SmoothStep(0.2f, 0.95f, _liveEclipseFactor) * 0.88f);
        skyColor = skyColor.Lerp(skyColor * 0.55f, moonAdapt);

        Color overcastTint = new Color(0.8f, 0.82f, 0.84f, 1.0f) * Mathf.Lerp(0.1f, 1.0f, dayness);
        skyColor = skyColor.Lerp(overcastTint, Mathf.Clamp(currentFogginess * 0.85f, 0.0f, 0.85f));

        // The dusk-fog tint further down lerps on top of this colour, and glass lighting reads the
        // result, so this must be set first.
        env.AmbientLightColor = (ambientColor * currentWeatherTint * Grade.AmbientColor)
            .Lerp(ambientColor * currentWeatherTint * Grade.AmbientColor * 0.55f, currentSkyDarken);
        env.FogLightColor = (skyColor * currentWeatherTint * Grade.FogColor)
            .Lerp(skyColor * currentWeatherTint * Grade.FogColor * 0.45f, currentSkyDarken);
        // A full lightning flash gives 4.5× ambient.
        env.AmbientLightEnergy = (1.0f + currentLightningFlash * 3.5f) * CanopyField.AmbientScale;

        // Native distance fog for long-range atmosphere; height fog handles
        // low-lying valley mist on top of it.
        var viewport = GetViewport();
        Camera3D cam = viewport?.GetCamera3D();
        float camHeight = (float)((cam != null && GodotObject.IsInstanceValid(cam))
            ? Mathf.Max(cam.GlobalPosition.Y, 0.0)
            : Mathf.Max(observerPos.Y, 0.0));

        float altTerm = Mathf.Clamp(camHeight / 250.0f, 0.0f, 1.0f);
        // 1600 m at ground level to 4500 m from 250 m up, then tripled to 4800-13 500 m.
        float dayAmbient = Mathf.Lerp(1600.0f, 4500.0f, altTerm);
        // Clear-air visibility, longer from higher up.
        dayAmbient *= 3f;

        // Valley mist fills from Y 0 up to 16-32 m depending on its strength.
        float valleyTop = 0.0f + Mathf.Lerp(16.0f, 32.0f, currentValleyMist);
        float valleySpan = valleyTop - 0.0f;

        float valleyMistWeight = 0.0f;
        if (camHeight < valleyTop && valleySpan > 0.001f)
        {
            // Full at Y 0, falling linearly to 0 at valleyTop: mist 0.5 (top 24 m) with the camera
            // at 12 m gives 0.25.
            valleyMistWeight = Mathf.Clamp((valleyTop - camHeight) / valleySpan, 0.0f, 1.0f) * currentValleyMist;
        }

        // Valley mist is taken out of the general haze, so it thickens fog only through its height
        // weight.
        float haze = Mathf.Max(0.0f, currentFogginess - currentValleyMist);
        float hazeAmount = Mathf.Max(haze, valleyMistWeight);

        float nightCurve = TerrainNoise.SmoothStep(0.0f, 0.95f, hazeAmount);
        // Geometric blend from dayAmbient down to 90 m; with 4800 m and a curve of 0.5, visibility
        // is about 657 m.
        float visibility = dayAmbient * MathF.Pow(90f / dayAmbient, nightCurve);
        visibility = Mathf.Max(visibility, 45.0f);
        float wetFogCurve = TerrainNoise.SmoothStep(0.05f, 0.65f, hazeAmount);

        float groundBlizzard = 0f;
        // No ground blizzard underground.
        if (!InDungeon)
            groundBlizzard = _weatherManager?.GroundBlizzard ?? 0f;
        if (groundBlizzard > 0.01f && cam != null && GodotObject.IsInstanceValid(cam))
        {
            float surfaceY = (float)(WorldRuntime.Current?.Surface.Height((float)cam.GlobalPosition.X, (float)cam.GlobalPosition.Z)
                             ?? cam.GlobalPosition.Y);
            // 1 at the surface, 0 from 26 m above it. Without a world surface the camera height is
            // used, which counts as on the ground.
            float under = (float)(1.0 - Mathf.Clamp((cam.GlobalPosition.Y - surfaceY) / 26.0, 0.0, 1.0));
            // Close to the ground the wind is whiteout; a few metres up it eases back.
            float wall = groundBlizzard * (0.45f + 0.55f * under);
            // Same geometric pull, toward 14 m.
            visibility *= MathF.Pow(14f / visibility, wall);
            visibility = Mathf.Max(visibility, 13.0f);
            wetFogCurve = Mathf.Max(wetFogCurve, wall);
        }

        // Without moonlight the night closes in.
        if (moonAdapt > 0.001f && visibility > MoonlessVisibility)
            visibility *= MathF.Pow(MoonlessVisibility / visibility, moonAdapt);

        // Indoors, keep at least IndoorVisibility.
        visibility = Mathf.Lerp(visibility, Mathf.Max(visibility, IndoorVisibility), _indoors);
        // The graphics setting caps visibility.
        visibility = Mathf.Min(visibility, GraphicsSettings.FogVisibility);

        env.FogEnabled = true;
        env.FogMode = Godot.Environment.FogModeEnum.Exponential;
        // Exponential fog reaches 1 − e⁻³, about 95%, at the visibility distance.
        env.FogDensity = 3.0f / visibility;

        if (currentValleyMist > 0.001f)
        {
            env.FogHeight = valleyTop;
            // Height fog thins to nothing fully indoors.
            env.FogHeightDensity = Mathf.Lerp(0.0f, 0.065f, currentValleyMist) * (1f - _indoors);
        }
        else
        {
            env.FogHeight = 0.0f;
            env.FogHeightDensity = 0.0f;
        }

        float duskMultiplier = currentValleyMist * twilight * 0.28f;
        float fogSun = Mathf.Max(Grade.FogSun, 0f) * Mathf.SmoothStep(-0.05f, 0.05f, elevation);
        // Sun scatter fades during an eclipse.
        env.FogSunScatter = Mathf.Max((twilight * 0.12f + fogSun) * (1.0f - _liveEclipseFactor) + duskMultiplier, 0.0f);
        // Aerial perspective thickens under a darkened sky.
        env.FogAerialPerspective = Mathf.Lerp(0.6f, 1.0f, currentSkyDarken);
        // How much the sky joins the fog.
        float coverage = Mathf.Clamp(Mathf.Max(haze, currentSkyDarken * 0.45f), 0.12f, 1.0f);
        env.FogSkyAffect = coverage * Mathf.Lerp(1.0f, 0.15f, _liveEclipseFactor);

        // Glow rises at twilight and drops during an eclipse.
        var glow = Mathf.Lerp(0.75f, 0.95f, twilight);
        env.GlowIntensity = glow * Mathf.Lerp(1.0f, 0.7f, _liveEclipseFactor);

        // Saturation, contrast and AO follow the grade.
        env.AdjustmentSaturation = Mathf.Clamp(1.0f + Grade.Saturation, 0.5f, 1.5f);
        env.AdjustmentContrast = Mathf.Clamp(BaseContrast + Grade.Contrast, 0.8f, 1.4f);
        env.SsaoIntensity = BaseSsaoIntensity * Grade.Ao;

        // Diagnostic (--envlog): the settled environment every five seconds.
        if (_envLog && (_envLogTimer -= delta) <= 0)
        {
            _envLogTimer = 5.0;
            GD.Print($"[envlog] t={timeOfDay:0.00} sunY={elevation:0.000} "
                   + $"sun={(SunActive ? SunEnergy : 0f):0.00} moon={(MoonLight != null && MoonLight.Visible ? MoonLight.LightEnergy : 0.0):0.000} "
                   + $"vol={env.VolumetricFogEnabled}/{env.VolumetricFogDensity:0.0000} "
                   + $"hfog={env.FogHeight:0.0}/{env.FogHeightDensity:0.000} "
                   + $"aerial={env.FogAerialPerspective:0.00} skyaff={env.FogSkyAffect:0.00} "
                   + $"mode={env.FogMode} fogOn={env.FogEnabled} ambient={env.AmbientLightColor} x{env.AmbientLightEnergy:0.00} sky={env.AmbientLightSkyContribution:0.00} "
                   + $"exposure={env.TonemapExposure:0.00} agx={env.Get(ParamAgxContrast)} "
                   + $"fog={env.FogLightColor} d={env.FogDensity:0.00000} "
                   + $"sat={env.AdjustmentSaturation:0.00} con={env.AdjustmentContrast:0.00} "
                   + $"sdfgi={env.SdfgiEnabled} grade sun={Grade.Sun} amb={Grade.Ambient}");
        }

        {
        // SSR is written only when the wanted state changes.
        bool wantSsr = GraphicsSettings.SsrWanted(_weatherManager?.SurfaceWetness ?? 0f);
        if (env.SsrEnabled != wantSsr) env.SsrEnabled = wantSsr;
        }

        {
            // No dusk fog in the dungeon; a factor above 0.001 counts as active.
            float duskFactor = InDungeon ? 0.0f : DuskFogFactorNow(timeOfDay);
            IsSpecialDuskFogActive = duskFactor > 0.001f;
            if (duskFactor > 0.001f)
            {
                env.VolumetricFogEnabled = true;
                // Up to 0.011 at full dusk factor, cut to 12% indoors.
                env.VolumetricFogDensity = Mathf.Lerp(0.0f, 0.011f, duskFactor) * Mathf.Lerp(1f, IndoorVolumetricShare, _indoors);
                Color duskBase = new Color(0.25f, 0.18f, 0.35f, 1.0f);
                env.VolumetricFogAlbedo = MistAlbedo(currentWeatherTint, dayness).Lerp(duskBase, 0.52f * duskFactor);
                env.VolumetricFogEmission = new Color(0.04f, 0.05f, 0.075f, 1.0f) * duskFactor;
                env.VolumetricFogEmissionEnergy = 0.8f;
                env.VolumetricFogAnisotropy = 0.56f;
                env.VolumetricFogLength = 220.0f;
                env.VolumetricFogDetailSpread = 1.6f;
                env.VolumetricFogAmbientInject = 0.95f;
                env.VolumetricFogTemporalReprojectionEnabled = true;
                env.VolumetricFogTemporalReprojectionAmount = 0.92f;
                Color ambientBase = new Color(0.38f, 0.26f, 0.48f, 1.0f);
                env.AmbientLightColor = env.AmbientLightColor.Lerp(env.AmbientLightColor * ambientBase * 1.5f, 0.35f * duskFactor);
                if (_volumetricNoiseFog != null)
                    _volumetricNoiseFog.DensityScale = Mathf.Lerp(1f, IndoorVolumetricShare, _indoors);
                _volumetricNoiseFog?.Update(duskFactor, MistAlbedo(Colors.White, dayness), currentWeatherTint, observerPos, delta);
            }
            else
            {
                // Light shafts, only while the sun is up outside the dungeon.
                float target = 0f;
                if (SunActive && !InDungeon)
                {
                    target = LightShafts.Strength(SunAltitudeDegrees,
                        _weatherManager?.LiveCloudCoverage ?? 0f,
                        Mathf.Clamp((_weatherManager?.LiveRainIntensity ?? 0f)
                                  + (_weatherManager?.LiveSnowIntensity ?? 0f), 0f, 1f),
                        CanopyField.WoodCover, _indoors,
                        GameSettings.ShadowQuality, GameSettings.LightShafts);
                    target = Mathf.Max(target, LightShafts.Haze(SunAltitudeDegrees,
                        _weatherManager?.LiveCloudCoverage ?? 0f,
                        Mathf.Clamp((_weatherManager?.LiveRainIntensity ?? 0f)
                                  + (_weatherManager?.LiveSnowIntensity ?? 0f), 0f, 1f),
                        _indoors, GameSettings.ShadowQuality, GameSettings.LightShafts));
                }
                // Eases at 0.6 per second; in the dungeon it drops to 0 at once.
                _shaftStrength = InDungeon ? 0f :
                    Mathf.MoveToward(_shaftStrength, target, (float)delta * 0.6f);
                float shaftFog = Mathf.Max(wetFogCurve, currentValleyMist);
                // Logged only when the state changes.
                bool shaftsOn = LightShafts.Apply(env, _shaftStrength, shaftFog, twilight);
                if (shaftsOn != _shaftsWereOn)
                {
                    _shaftsWereOn = shaftsOn;
                    GD.Print(shaftsOn
                        ? $"[shafts] on (strength {_shaftStrength:0.00}, sun {SunAltitudeDegrees:0}°, wood {CanopyField.WoodCover:0.00})"
                        : "[shafts] off");
                }
                _volumetricNoiseFog?.Update(0f, skyColor, currentWeatherTint, observerPos, delta);
            }
        }

        UpdateGlassLighting(env, dayness);
    }

    static Color MistAlbedo(Color tint, float dayness)
    {
        // Brighter mist by night, greyer by day, then tinted.
        return new Color(0.85f, 0.87f, 0.92f, 1.0f).Lerp(new Color(0.45f, 0.47f, 0.52f, 1.0f), Mathf.Clamp(dayness, 0.0f, 1.0f)) * tint;
    }

    private void UpdateGlassLighting(Godot.Environment env, float dayness)
    {
        float factor = Mathf.Lerp(1.0f, 0.10f, _liveEclipseFactor);
        float lightIntensity = dayness * factor;

        Color lightColor = SunActive ? SunColor : (MoonLight != null && MoonLight.Visible ? MoonLight.LightColor : Colors.White);
        float lightEnergy = (float)(SunActive ? SunEnergy : (MoonLight != null && MoonLight.Visible ? MoonLight.LightEnergy * 0.1f : 0.0));

        BuildingMaterials.UpdateGlassLighting(env.AmbientLightColor, env.AmbientLightEnergy,
            lightColor, lightEnergy, lightIntensity, _indoors);
    }

    private void UpdateSkyShader(float timeOfDay, double delta)
    {
        // Skipped unless the sky material is a ShaderMaterial.
        if (EnvironmentRef == null || EnvironmentRef.Environment?.Sky?.SkyMaterial is not ShaderMaterial mat) return;

        float seasonShaderValue = 1.0f;
        if (TimeManagerRef != null)
        {
            // Winter 0, spring 1, summer 2, autumn 3; the aurora reads the same code.
            seasonShaderValue = TimeManagerRef.CurrentSeason switch
            {
                Season.Winter => 0.0f,
                Season.Spring => 1.0f,
                Season.Summer => 2.0f,
                Season.Autumn => 3.0f,
                _ => 1.0f
            };
        }
        else if (Engine.IsEditorHint())
        {
            int day = EditorDayOfYear;
            // Outside the editor without a clock, the value stays at spring.
            if (day < 60 || day >= 335) seasonShaderValue = 0.0f;
            else if (day < 152) seasonShaderValue = 1.0f;
            else if (day < 244) seasonShaderValue = 2.0f;
            else seasonShaderValue = 3.0f;
        }

        float currentCloudCoverage = CloudCoverage;

        if (_weatherManager != null)
        {
            currentCloudCoverage = _weatherManager.LiveCloudCoverage;
            mat.SetShaderParameter(ParamCirrusAmount, _weatherManager.LiveCirrus);
            mat.SetShaderParameter(ParamCloudOpacity, _weatherManager.LiveCloudOpacity);
            mat.SetShaderParameter(ParamCloudWindDrift, new Vector2((float)_weatherManager.CloudWindDriftX, (float)_weatherManager.CloudWindDriftY));
            Vector2 windDirNorm = new Vector2(Mathf.Cos(Mathf.DegToRad(_weatherManager.WindAngleDegrees)), Mathf.Sin(Mathf.DegToRad(_weatherManager.WindAngleDegrees)));
            mat.SetShaderParameter(ParamWindDirNorm, windDirNorm);
            mat.SetShaderParameter(ParamCloudTurbulence, _weatherManager.CloudTurbulence);
            mat.SetShaderParameter(ParamSkyDarken, _weatherManager.SkyDarken);
            mat.SetShaderParameter(ParamLightningFlash, _weatherManager.LightningFlash);
            mat.SetShaderParameter(ParamAtmosphereTint, _weatherManager.LiveAtmosphereTint);
        }

        mat.SetShaderParameter(ParamSunDirection, SunDirection);
        mat.SetShaderParameter(ParamMoonDirection, _moonDir);
        mat.SetShaderParameter(ParamMoonPhase, CurrentMoonPhase);
        mat.SetShaderParameter(ParamEclipseFactor, _liveEclipseFactor);
        mat.SetShaderParameter(ParamSkyRotation, _siderealRotation);
        mat.SetShaderParameter(ParamCelestialPole, _celestialPole);
        mat.SetShaderParameter(ParamSeasonProgress, seasonShaderValue);
        mat.SetShaderParameter(ParamCloudCoverage, currentCloudCoverage);

        // Aurora Curtain Overlay: render geomagnetic curtains above the atmosphere dome.
        float weatherSkyDarken = _weatherManager?.SkyDarken ?? 0f;
        float targetCurtain = ComputeAuroraCurtainTarget((float)SunDirection.Y, currentCloudCoverage, weatherSkyDarken, seasonShaderValue);
        // Rises faster than it fades.
        float auroraSpeed = (targetCurtain > _auroraCurtain ? 0.42f : 0.22f) * (float)delta;
        _auroraCurtain = Mathf.MoveToward(_auroraCurtain, targetCurtain, auroraSpeed);
        // Below 0.003 the curtain is cut to 0.
        if (_auroraCurtain < 0.003f) _auroraCurtain = 0.0f;
        mat.SetShaderParameter(ParamAuroraCurtainIntensity, _auroraCurtain);
        // Command-line values override the per-night ones.
        mat.SetShaderParameter(ParamAuroraKp, _cliAuroraKp ?? _auroraKp);
        mat.SetShaderParameter(ParamAuroraSubstorm, _cliAuroraSubstorm ?? _auroraSubstorm);

    }

    private float ComputeAuroraCurtainTarget(float sunElevation, float cloudCoverage, float skyDarken, float seasonShaderValue)
    {
        if (!AuroraCurtainEnabled)
            return 0.0f;

        // --aurora / --aurora=N forces the curtain to a fixed strength.
        if (_cliAuroraForce.HasValue)
            return _cliAuroraForce.Value;

        // Only once the sun is well below the horizon.
        float sunTerm = 1.0f - Mathf.SmoothStep(-0.22f, -0.06f, sunElevation);
        // A sun Y of −0.22 (about −12.7°) or lower gives full strength; above −0.06 (about −3.4°)
        // there is none.
        if (sunTerm <= 0.001f)
            return 0.0f;

        // Cloud cover of about 0.87 alone, or SkyDarken of about 0.71 alone, removes the curtain.
        float cloudTerm = Mathf.Clamp(1.0f - cloudCoverage * 1.15f - skyDarken * 1.4f, 0.0f, 1.0f);
        if (cloudTerm <= 0.001f)
            return 0.0f;

        // 0 at AuroraMinLatitude, 1 at 75°; with 42 the midpoint 58.5 gives 0.5. The divisor is
        // floored at 1, so a minimum of 75 or above neither divides by zero nor flips sign.
        float latTerm = Mathf.Clamp((EffectiveLatitude - AuroraMinLatitude) / Mathf.Max(75.0f - AuroraMinLatitude, 1.0f), 0.0f, 1.0f);
        if (latTerm <= 0.0f)
            return 0.0f;

        // A coarse, slowly drifting regional coverage map, so areas light up
        // and fade over the hours.
        double timeHours = (TimeManagerRef?.TotalInGameSeconds ?? 0.0) / 3600.0;
        // Without a camera, coverage is a flat 0.55.
        float coverage = 0.55f;
        Camera3D sampleCam = GetViewport()?.GetCamera3D();
        if (sampleCam != null && GodotObject.IsInstanceValid(sampleCam) && AuroraRegionScale > 1f)
        {
            // The map drifts 55 m per hour along X and −34 m along Z.
            float coverageDrift = (float)(timeHours * 55.0);
            float coverageWarpZ = (float)(timeHours * -34.0);
            float sx = (float)((sampleCam.GlobalPosition.X + coverageDrift) / AuroraRegionScale);
            float sz = (float)((sampleCam.GlobalPosition.Z + coverageWarpZ) / AuroraRegionScale);
            float regionMask = TerrainNoise.Fbm(0x00A0_704A, sx, sz, 3, 1.0f, 2.0f, 0.5f);
            // Noise at −0.12 or below gives 0; about 0.47 and above gives 1.
            coverage = Mathf.Clamp((regionMask + 0.12f) * 1.7f, 0f, 1f);
        }
        if (coverage <= 0.001f)
            return 0.0f;

        // One seeded roll per in-game day.
        double days = (TimeManagerRef?.TotalInGameSeconds ?? 0.0) / 86400.0;
        // The roll depends only on the day count, not the world seed, and changes at each in-game
        // midnight.
        int day = (int)Math.Floor(days);
        const uint auroraSalt = 0x9E3779B9;
        // The constants exceed int.MaxValue, hence unchecked; the product wraps.
        uint naturalDayHash = (uint)(day * unchecked((int)0x9E3779B1) ^ unchecked((int)auroraSalt));
        float nightRoll = Hash01(naturalDayHash);

        // Substorm pulsing: a slow wave whose phase is seeded per night.
        float substorm = Mathf.Sin((float)(timeHours * 1.7) + nightRoll * 20.0f)
                       * Mathf.Sin((float)(timeHours * 0.41) + 3.0f);
        // 0 when substorm is −1, 1 from about 0.82 up.
        float pulseTerm = Mathf.Clamp(0.55f + 0.55f * substorm, 0f, 1f);
        // Nights with a roll below about 0.21 get no aurora; intensity saturates at a roll near
        // 0.95.
        float intensityFactor = Mathf.Clamp(nightRoll * 1.35f - 0.28f, 0f, 1f) * pulseTerm;
        // Kp and substorm change only when every check above passes; otherwise the shader keeps
        // the last values.
        _auroraKp = Mathf.Clamp(nightRoll * 1.1f - 0.05f, 0f, 1f);
        _auroraSubstorm = Mathf.Clamp((pulseTerm - 0.45f) * 1.8f, 0f, 1f) * _auroraKp;

        if (intensityFactor <= 0.001f)
            return 0.0f;

        // Strongest in winter, weakest in summer.
        float seasonCurtainScale = seasonShaderValue < 0.5f ? 1.0f
            : seasonShaderValue > 2.5f ? 0.9f
            : seasonShaderValue > 1.5f ? 0.30f : 0.6f;
        return AuroraCurtainMaxIntensity * sunTerm * cloudTerm * latTerm * coverage
            * intensityFactor * seasonCurtainScale;
    }

    static float Hash01(uint x)
    {
        // The uint multiplies wrap. The low 24 bits are divided by 2^24 − 1, so both 0 and 1 are
        // reachable.
        x ^= x >> 16; x *= 0x7FEB352Du; x ^= x >> 15; x *= 0x846CA68Bu; x ^= x >> 16;
        return (x & 0x00FFFFFFu) / 16777215f;
    }

}
