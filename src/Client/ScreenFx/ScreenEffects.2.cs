using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.Actor;
using Zalteno.Core.Net;
using Zalteno.Core.World;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Client.ScreenFx;

/// One CanvasLayer above the world, one full-screen shader that reads the player's body
/// and the weather around them and answers with a covering veil, together with the
/// heartbeat and breath sounds that go with the pulse the screen is pulsing at.
///
/// Every channel is eased towards its target with its own rise and fall rate, and every
/// channel is also overridable (`Overrides`, `screenfx`) for the screenshot gallery and
/// for inspecting a state by hand.
public sealed partial class ScreenEffects : CanvasLayer
{
    /// <summary>
    /// The canvas layer this overlay draws on; layers with a higher index draw over it.
    /// </summary>
    public const int LayerIndex = 9;
    /// <summary>
    /// The radius, in world units, within which Dread is sampled around the body.
    /// </summary>
    public const float DreadRadius = 20f;
    private readonly Channel _cold = new("cold", rise: 0.08f, fall: 0.12f);
    private readonly Channel _heat = new("heat", rise: 0.10f, fall: 0.15f);
    private readonly Channel _wind = new("wind", rise: 0.8f, fall: 0.5f);
    private readonly Channel _snow = new("snow", rise: 0.6f, fall: 0.4f);
    private readonly Channel _rain = new("rain", rise: 0.5f, fall: 0.12f);
    private readonly Channel _lightning = new("lightning", rise: 60f, fall: 60f);
    private readonly Channel _afterimage = new("afterimage", rise: 8f, fall: 0.45f);
    private readonly Channel _darkness = new("darkness", rise: 0.04f, fall: 0.6f);
    private readonly Channel _fear = new("fear", rise: 1.2f, fall: 0.18f);
    private readonly Channel _exhaustion = new("exhaustion", rise: 0.9f, fall: 0.18f);
    private readonly Channel _lowHealth = new("lowhealth", rise: 1.5f, fall: 0.3f);
    private readonly Channel _hit = new("hit", rise: 40f, fall: 2.2f);
    private readonly Channel _pain = new("pain", rise: 0.6f, fall: 0.2f);
    private readonly Channel[] _channels;
    private ColorRect _rect = null!;
    private ShaderMaterial _material = null!;
    private float _clock,
        _heartPhase,
        _breathPhase,
        _lastHealth = -1f,
        _lastFlash,
        _threat,
        _threatTimer,
        _cameraToHead = 10f;
    private readonly List<Shot> _gallery = new();
    private string _galleryDir = string.Empty;
    private float _galleryStart = 25f, _gallerySettle = 1.6f, _galleryTimer;
    private int _galleryIndex = -1;
    private bool _galleryReady, _log;
    private float _logTimer;
    private Vector2 _windWorld = Vector2.Right;
    private Color _driftTint = new(0.72f, 0.69f, 0.63f);

    public static ScreenEffects? Instance { get; private set; }

    /// What the verb `screenfx` forces instead of reading the world, keyed by channel name.
    /// Empty during normal play; the gallery fills it from the command line.
    public static readonly Dictionary<string, float> Overrides = new(StringComparer.OrdinalIgnoreCase);
    public static readonly string[] ChannelNames =
        { "cold", "heat", "wind", "snow", "rain", "lightning", "afterimage", "darkness", "fear", "exhaustion", "lowhealth", "hit", "pain" };

    public ScreenEffects()
    {
        // This order must match ChannelNames, since the report and Read walk the channels by name.
        _channels = new[]
        {
            _cold, _heat, _wind, _snow, _rain, _lightning, _afterimage,
            _darkness, _fear, _exhaustion, _lowHealth, _hit, _pain,
        };
    }

    public override void _Ready()
    {
        // Only one instance is expected; the static commands and the report read whichever set
        // itself here last.
        Instance = this;
        Name = "ScreenFx";
        Layer = LayerIndex;
        _material = new ShaderMaterial
        {
            Shader = ResourceLoader.Load<Shader>("res://Assets/Shaders/ScreenEffects.gdshader",
                cacheMode: ResourceLoader.CacheMode.Reuse),
        };
        _rect = new ColorRect
        {
            Name = "ScreenFxRect",
            Material = _material,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Color = Colors.White, // the shader paints; the rect is only the canvas
        };
        UiKit.Fill(_rect);
        AddChild(_rect);
        ParseCommandLine();
        Visible = false; // shown only while some channel has something to draw
    }

    public override void _ExitTree()
    {
        if (ReferenceEquals(Instance, this)) Instance = null;
    }

    private static readonly StringName ParamClock = "clock",
        ParamHeart = "heart",
        ParamLungs = "lungs",
        ParamExhale = "exhale",
        ParamWindDir = "wind_dir",
        ParamHeadwind = "headwind",
        ParamDriftTint = "drift_tint",
        ParamHorizon = "horizon",
        ParamBreathLens = "breath_lens";

    public override void _Process(double delta)
    {
        // Capping the step at 0.1 s keeps a long frame from jumping the heart and breath phases
        // past several beats and firing a burst of sounds.
        float dt = Mathf.Min((float)delta, 0.1f); // a hitch is not a heartbeat
        _clock += dt;

        PlayerController? body = GameSession.Current?.LocalClient?.Body;
        PlayerVitals? vitals = GameSession.Current?.LocalClient?.Vitals;
        Camera3D? camera = GetViewport()?.GetCamera3D();
        // A missing, freed or dead body yields all-zero targets, so every channel eases back to
        // nothing rather than freezing where it was.
        Targets target = body == null || vitals == null
            || !GodotObject.IsInstanceValid(body) || body.IsDead
            ? default
            : Gather(body, vitals, camera);
        // 1.62 is the head height above the body's origin; with no camera or body the distance
        // falls back to 10, far enough that the breath lens ramp reads as fully off.
        _cameraToHead = camera != null && body != null && GodotObject.IsInstanceValid(body)
            ? camera.GlobalPosition.DistanceTo(body.GlobalPosition + Vector3.Up * 1.62f)
            : 10f;

        Ease(target, dt);
        // The phases before advancing are kept so BodySounds can tell which landmarks were crossed
        // during this frame.
        float heartBefore = _heartPhase, breathBefore = _breathPhase;
        AdvanceClocks(dt);
        BodySounds(heartBefore, breathBefore);
        Push(camera);
        RunGallery(dt);
        RunLog(dt);
    }

    /// The targets for this moment, from what is actually there.
    private Targets Gather(PlayerController body, PlayerVitals vitals, Camera3D? camera)
    {
        WeatherManager? weather = WeatherManager.Instance;
        WeatherSample air = weather?.AtPlayer ?? WeatherSample.Default;
        FireWarmth.Reading fire = FireWarmth.Around(body);
        bool inWater = body.Medium == PlayerController.MovementMedium.Water;

        // Shelter keeps the falling and whirling weather off the player.
        float exposure = vitals.IsSheltered ? 0f : 1f;

        // How cold the body is, not the air.
        float felt = vitals.EffectiveTemperatureC;
        float wind = weather?.PlayerWindEffectiveSpeed ?? air.WindSpeed;

        // Blizzard: snow whirled up off the ground plus falling snow driven by the wind.
        float blizzard = Mathf.Clamp(
            ((weather?.PlayerGroundBlizzard ?? 0f)
             + (weather?.PlayerSnowIntensity ?? 0f) * ScreenFxModel.Wind(wind) * 0.8f) * exposure,
            0f, 1f);

        float rain = (weather?.PlayerRainIntensity ?? 0f) * exposure;
        // Looking down shows less of the rain, never none of it.
        if (camera != null)
        {
            Vector3 aim = -camera.GlobalTransform.Basis.Z;
            // The aim's Y runs from -1 straight down to 1 straight up, so looking level gives 0.55
            // + 0.45 * 0.5 = 0.775 of the rain, and straight down still keeps 0.55.
            rain *= 0.55f + 0.45f * Mathf.Clamp(aim.Y + 0.5f, 0f, 1f);
        }

        // Under the water there is no rain on the eye.
        if (inWater) rain = 0f;

        float firelight = fire.Light;
        float sunAlt = CelestialController.Instance?.SunDirection.Y ?? 1f;
        float moonAlt = CelestialController.Instance?.MoonDirection.Y ?? -1f;
        float darkness = ScreenFxModel.Darkness(sunAlt, moonAlt, weather?.SkyDarken ?? 0f, firelight);
        float lightning = (weather?.LightningFlash ?? 0f)
            * (0.35f + 0.65f * Mathf.Clamp(darkness / 0.9f, 0f, 1f)); // a flash in daylight reads weaker

        // Dread is sampled every 0.25 s rather than every frame; between samples the last reading
        // of _threat stands.
        _threatTimer -= (float)GetProcessDeltaTime();
        if (_threatTimer <= 0f)
        {
            _threatTimer = 0.25f;
            _threat = Dread.Around(body, DreadRadius);
        }

        // The Max with 1 keeps a zero maximum from dividing by zero; the same guard is used for
        // stamina and health.
        float fear = ScreenFxModel.Fear(vitals.CurrentSanity / Mathf.Max(vitals.MaxSanity, 1f), _threat, darkness);
        float exhaustion = ScreenFxModel.Exhaustion(vitals.CurrentStamina / Mathf.Max(vitals.MaxStamina, 1f));
        float lowHealth = ScreenFxModel.LowHealth(vitals.CurrentHealth / Mathf.Max(vitals.MaxHealth, 1f));
        float pain = PlayerVitals.NeedsModelled ? ScreenFxModel.Pain(vitals.CurrentPain) : 0f;

        // A drop in health of more than a quarter point reads as a hit, sized by how far
        // it fell against 25 points and never weaker than 0.35.
        float hit = 0f;
        // _lastHealth starts at -1 so the first reading after spawn sets a baseline instead of
        // counting as a hit. A drop of 10 points gives 10/25 = 0.4; a drop of 2 is lifted to the
        // 0.35 floor.
        if (_lastHealth >= 0f && vitals.CurrentHealth < _lastHealth - 0.25f)
            hit = Mathf.Clamp((_lastHealth - vitals.CurrentHealth) / 25f, 0.35f, 1f);
        _lastHealth = vitals.CurrentHealth;

        return new Targets(
            Cold: ScreenFxModel.Cold(felt),
            Heat: ScreenFxModel.Heat(felt),
            Wind: ScreenFxModel.Wind(wind),
            Snow: blizzard,
            Rain: rain,
            Lightning: lightning,
            Darkness: darkness,
            Fear: fear,
            Exhaustion: exhaustion,
            LowHealth: lowHealth,
            Hit: hit,
            Pain: pain,
            WindWorld: air.Wind,
            DriftTint: DriftTintFor(air, blizzard, weather));
    }

    /// The colour of what the wind is carrying: grey dust by default, warming towards sand
    /// in hot, dry air, and paling towards snow with blowing snow or snow on the ground.
    private static Color DriftTintFor(
        WeatherSample air,
        float snow,
        WeatherManager? weather)
    {
        Color dusty = new(0.72f, 0.69f, 0.63f);
        Color sandy = new(0.86f, 0.72f, 0.5f);
        Color snowy = new(0.93f, 0.95f, 1f);
        Color drifting = dusty.Lerp(
            sandy,
            ScreenFxModel.Ramp(0.45f, 0.15f, air.Humidity) * ScreenFxModel.Ramp(18f, 30f, air.TemperatureC));
        // The ground underfoot counts too: a white world whirls white.
        float cover = Mathf.Max(snow, weather?.SnowCover ?? 0f);
        return drifting.Lerp(snowy, Mathf.Clamp(cover, 0f, 1f));
    }

    private void Ease(Targets t, float dt)
    {
        Step(_cold, t.Cold, dt);
        Step(_heat, t.Heat, dt);
        Step(_wind, t.Wind, dt);
        Step(_snow, t.Snow, dt);
        Step(_rain, t.Rain, dt);
        Step(_darkness, t.Darkness, dt);
        Step(_fear, t.Fear, dt);
        Step(_exhaustion, t.Exhaustion, dt);
        Step(_lowHealth, t.LowHealth, dt);
        Step(_pain, t.Pain, dt);

        // A rising flash leaves an afterimage at least as strong as itself.
        Step(_lightning, t.Lightning, dt);
        // The afterimage is fed only on the frame the flash target rises above last frame's; while
        // it holds or falls the target is zero and the afterimage fades at its own slow fall of
        // 0.45.
        float newFlash = t.Lightning > _lastFlash ? Mathf.Max(_afterimage.Value, t.Lightning) : 0f;
        // The dark is cut in proportion to the flash strength, e.g. a 0.5 flash leaves darkness at
        // 0.6 of itself; a forced darkness is left alone so the override keeps owning it.
        if (t.Lightning > _lastFlash && !Overrides.ContainsKey(_darkness.Name))
            _darkness.Value *= 1f - 0.8f * t.Lightning; // the flash lifts the dark
        _lastFlash = t.Lightning;
        Step(_afterimage, newFlash, dt);

        // A hit snaps up to its size and then eases away; an override owns the channel.
        if (!Overrides.ContainsKey(_hit.Name) && t.Hit > _hit.Value) _hit.Value = t.Hit;
        else Step(_hit, 0f, dt);

        _windWorld = t.WindWorld;
        _driftTint = t.DriftTint;
    }

    /// What is actually drawn this frame — the force wins outright, and the force's word
    /// for it is `screenfx <channel> auto`.
    private static void Step(Channel channel, float target, float dt)
    {
        if (Overrides.TryGetValue(channel.Name, out float forced))
            channel.Value = Mathf.Clamp(forced, 0f, 1f);
        else
            channel.Value = ScreenFxModel.Approach(channel.Value, target, channel.Rise, channel.Fall, dt);
    }

    private void AdvanceClocks(float dt)
    {
        float heartRate = ScreenFxModel.HeartRate(_fear.Value, _lowHealth.Value, _exhaustion.Value, _hit.Value);
        float breathRate = ScreenFxModel.BreathRate(_exhaustion.Value, _fear.Value, _cold.Value);
        // Rates are per minute, so dividing by 60 gives laps per second; at 72 beats a minute the
        // phase advances 1.2 laps per second.
        _heartPhase = Mathf.PosMod(_heartPhase + dt * heartRate / 60f, 1f);
        _breathPhase = Mathf.PosMod(_breathPhase + dt * breathRate / 60f, 1f);
    }

    /// The heart and breath as the shader sees them; a `heart` or `lungs` override pins
    /// the phase.
    public float HeartPulse => ScreenFxModel.HeartPulse(Overrides.TryGetValue("heart", out float h) ? h : _heartPhase);
    public float Lungs => ScreenFxModel.Lungs(Overrides.TryGetValue("lungs", out float l) ? l : _breathPhase);
    public float ExhaleProgress => ScreenFxModel.ExhaleProgress(Overrides.TryGetValue("lungs", out float l) ? l : _breathPhase);

    private void BodySounds(float heartBefore, float breathBefore)
    {
        // Any gallery shots queued means a gallery run, and body sounds stay off for all of it.
        if (_gallery.Count > 0) return; // the gallery shoots in silence

        // The heart sounds on its beat and the breath on its turns, each only while the
        // model says it can be heard.
        float heartAudible = ScreenFxModel.HeartAudibility(_fear.Value, _lowHealth.Value, _exhaustion.Value, _hit.Value);
        if (heartAudible > 0f)
        {
            float heartDeltaDb = Mathf.LinearToDb(heartAudible);
            // Lub is on the lap mark and dub at 0.17 of the lap; the else means a frame that
            // crosses both plays only the lub.
            if (Crossed(heartBefore, _heartPhase, 0f))
                Sfx.PlayFlat(SfxCue.HeartLub, heartDeltaDb);
            else if (Crossed(heartBefore, _heartPhase, 0.17f))
                Sfx.PlayFlat(SfxCue.HeartDub, heartDeltaDb);
        }

        float breathAudible = ScreenFxModel.BreathAudibility(_exhaustion.Value, _fear.Value);
        if (breathAudible > 0f)
        {
            float breathDeltaDb = Mathf.LinearToDb(breathAudible);
            if (Crossed(breathBefore, _breathPhase, 0f))
            {
                Sfx.PlayFlat(SfxCue.BreathIn, breathDeltaDb);
                // Returning here means a frame crossing both turns plays only the inhale, matching
                // the heart's rule.
                return;
            }
            if (Crossed(breathBefore, _breathPhase, 0.4f))
                Sfx.PlayFlat(SfxCue.BreathOut, breathDeltaDb);
        }
    }

    /// Whether a phase crossed a landmark this frame, counting the once-per-lap wrap.
    private static bool Crossed(float before, float after, float mark) =>
        after >= before ? before < mark && after >= mark : before < mark || after >= mark;

    public float Read(string channel)
    {
        foreach (Channel c in _channels)
            if (string.Equals(c.Name, channel, StringComparison.OrdinalIgnoreCase)) return c.Value;
        return 0f;
    }

    private void Push(Camera3D? camera)
    {
        float mix = GameSettings.ScreenEffects;
        bool any = false;
        foreach (Channel c in _channels)
        {
            float value = c.Value * mix;
            // Values below 0.002 after the settings mix count as nothing, so the layer hides once
            // every channel has faded that far.
            any |= value > 0.002f;
            _material.SetShaderParameter(c.Param, value);
        }

        Visible = any;
        // Hidden, the remaining parameters are not pushed, since nothing draws them.
        if (!any) return;

        _material.SetShaderParameter(ParamClock, _clock);
        _material.SetShaderParameter(ParamHeart, HeartPulse);
        _material.SetShaderParameter(ParamLungs, Lungs);
        _material.SetShaderParameter(ParamExhale, ExhaleProgress);
        _material.SetShaderParameter(ParamBreathLens, 1f - ScreenFxModel.Ramp(0.35f, 0.9f, _cameraToHead)); // full with the camera at the head, gone once it pulls away

        // The drift tint pales towards snow as the snow channel rises.
        _material.SetShaderParameter(ParamDriftTint, _driftTint.Lerp(new Color(0.93f, 0.95f, 1f), _snow.Value));

        Vector2 wind = Vector2.Right;
        float headwind = 0f;
        float horizon = 0.5f;
        if (camera != null)
        {
            // Project the wind onto the camera: its sideways part leans the streaks, and its
            // forward part is the headwind, negative for a tailwind.
            Basis basis = camera.GlobalTransform.Basis;
            Vector3 air = new(_windWorld.X, 0f, _windWorld.Y);
            // Near-still wind keeps the default rightward direction and zero headwind instead of
            // normalising a tiny vector.
            if (air.Length() > 0.01f)
            {
                air /= air.Length();
                float across = air.Dot(basis.X);
                // basis.Z points backwards, so -basis.Z is forward; wind blowing along the view is
                // a tailwind and comes out negative.
                headwind = -air.Dot(-basis.Z);
                // The small fixed 0.12 vertical part keeps the streak direction from being exactly
                // flat and gives it a constant slight slant.
                wind = new Vector2(across, 0.12f).Normalized();
            }

            // Where the horizon sits on screen, from the camera's pitch against its field
            // of view.
            float elevation = Mathf.Asin(Mathf.Clamp((-basis.Z).Y, -1f, 1f));
            float halfFov = Mathf.DegToRad(camera.Fov * 0.5f);
            // With the camera level the horizon sits at 0.5; pitched up by the half field of view
            // it reaches 1. The -1..2 clamp keeps it finite when the tangent grows large near
            // vertical.
            horizon = Mathf.Clamp(0.5f + 0.5f * Mathf.Tan(elevation) / Mathf.Tan(halfFov), -1f, 2f);
        }
        _material.SetShaderParameter(ParamWindDir, wind);
        _material.SetShaderParameter(ParamHeadwind, headwind);
        _material.SetShaderParameter(ParamHorizon, horizon);
    }

    /// The `screenfx` verb. No arguments: what is on and how hard. Otherwise a preset, a
    /// channel value, or `auto` — `screenfx cold 0.8`, `screenfx auto`, `screenfx blizzard`.
    public static string Command(string[] args)
    {
        // With no arguments this only reports; it needs a running instance to read the eased
        // values, so it answers without one rather than printing zeros.
        if (args.Length == 0)
        {
            if (Instance == null) return "Screen effects are not running (no session on this machine).";
            List<string> lines = new();
            foreach (string name in ChannelNames)
            {
                string forced = Overrides.ContainsKey(name) ? "*" : string.Empty;
                lines.Add(string.Create(CultureInfo.InvariantCulture, $"{name}={Instance.Read(name):0.00}{forced}"));
            }
            return string.Join("  ", lines)
                + string.Create(CultureInfo.InvariantCulture, $"   heart={Instance.HeartPulse:0.00} lungs={Instance.Lungs:0.00}")
                + "\n* = forced. screenfx <channel> <0-1|auto>, screenfx auto, screenfx <preset>.";
        }

        if (args[0].Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            Overrides.Clear();
            return "Screen effects back to the world.";
        }

        // A preset through the verb clears every other override first, so only the preset's named
        // channels are forced and the rest return to the world.
        if (Presets.TryGetValue(args[0], out var preset))
        {
            Overrides.Clear();
            foreach ((string name, float amount) in preset) Overrides[name] = amount;
            return $"Screen effects preset '{args[0]}'.";
        }

        if (args.Length < 2) return "Usage: screenfx [channel <0-1|auto> | preset | auto]";
        if (args[1].Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            Overrides.Remove(args[0]);
            return $"{args[0]} back to the world.";
        }

        if (!float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            return $"'{args[1]}' is not a number.";
        // Overrides is case-insensitive, but ChannelNames is a plain array, so the name is lowered
        // before the lookup; "heart" and "lungs" are phases, not channels, and are accepted only
        // in lower case here.
        if (Array.IndexOf(ChannelNames, args[0].ToLowerInvariant()) < 0 && args[0] is not ("heart" or "lungs"))
            return $"No channel '{args[0]}'. Channels: {string.Join(", ", ChannelNames)}, heart, lungs.";
        // The stored value is clamped to 0..1 while the reply echoes the number as typed, so "cold
        // 3" answers 3.00 but forces 1.
        Overrides[args[0]] = Mathf.Clamp(value, 0f, 1f);
        return $"{args[0]} forced to {value:0.00}.";
    }

    /// Named states for `screenfx` and the gallery. Through `screenfx` only the named
    /// channels are forced and the others are left to the world; `none` forces every
    /// channel to zero.
    public static readonly Dictionary<string, Dictionary<string, float>> Presets =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["none"] = new()
            {
                ["cold"] = 0f, ["heat"] = 0f, ["wind"] = 0f, ["snow"] = 0f, ["rain"] = 0f, ["lightning"] = 0f, ["afterimage"] = 0f,
                ["darkness"] = 0f, ["fear"] = 0f, ["exhaustion"] = 0f, ["lowhealth"] = 0f, ["hit"] = 0f, ["pain"] = 0f,
            },
            ["cold"] = new() { ["cold"] = 0.55f, ["lungs"] = 0.62f },
            ["freezing"] = new() { ["cold"] = 1f, ["lungs"] = 0.6f },
            ["heat"] = new() { ["heat"] = 1f },
            ["wind"] = new() { ["wind"] = 1f },
            ["blizzard"] = new() { ["wind"] = 1f, ["snow"] = 1f, ["cold"] = 0.7f, ["lungs"] = 0.7f },
            ["rain"] = new() { ["rain"] = 1f },
            ["lightning"] = new() { ["lightning"] = 0.85f, ["afterimage"] = 0.85f },
            ["afterimage"] = new() { ["afterimage"] = 0.8f, ["darkness"] = 0.5f },
            ["darkness"] = new() { ["darkness"] = 0.9f },
            ["fear"] = new() { ["fear"] = 0.9f, ["heart"] = 0.05f },
            ["exhausted"] = new() { ["exhaustion"] = 1f, ["lungs"] = 0.35f, ["heart"] = 0.30f },
            ["lowhealth"] = new() { ["lowhealth"] = 0.9f, ["heart"] = 0.05f },
            ["hit"] = new() { ["hit"] = 1f, ["lowhealth"] = 0.3f },
            ["pain"] = new() { ["pain"] = 0.9f },

            // Compound states: several channels at once.
            ["hypothermia"] = new() { ["cold"] = 0.9f, ["darkness"] = 0.6f, ["fear"] = 0.5f, ["exhaustion"] = 0.4f, ["lungs"] = 0.6f, ["heart"] = 0.05f },
            ["heatstroke"] = new() { ["heat"] = 1f, ["exhaustion"] = 0.75f, ["lowhealth"] = 0.45f, ["lungs"] = 0.3f, ["heart"] = 0.05f },
            ["stormnight"] = new() { ["rain"] = 0.8f, ["wind"] = 0.7f, ["darkness"] = 0.7f, ["lightning"] = 0.6f, ["afterimage"] = 0.6f, ["fear"] = 0.35f, ["heart"] = 0.05f },
            ["deathsdoor"] = new() { ["lowhealth"] = 1f, ["fear"] = 0.8f, ["pain"] = 0.6f, ["exhaustion"] = 0.5f, ["heart"] = 0.05f, ["lungs"] = 0.3f },
        };

    /// One shadow-state per shape: an effect channel with its own easing rates.
    private sealed class Channel
    {
        public readonly string Name;
        public readonly StringName Param;
        public readonly float Rise;
        public readonly float Fall;
        public float Value;

        public Channel(string name, float rise, float fall)
        {
            Name = name;
            Param = name;
            Rise = rise;
            Fall = fall;
        }
    }

    /// One frame of the gallery: a preset staged at an hour and in a weather.
    private readonly record struct Shot(string Name, string Preset, float Hour, WeatherType Weather);

    private readonly record struct Targets(
        float Cold,
        float Heat,
        float Wind,
        float Snow,
        float Rain,
        float Lightning,
        float Darkness,
        float Fear,
        float Exhaustion,
        float LowHealth,
        float Hit,
        float Pain,
        Vector2 WindWorld,
        Color DriftTint);

    private static readonly Shot[] GalleryShots =
    {
        // Daytime states.
        new("none", "none", 11f, WeatherType.PartlyCloudy), new("cold", "cold", 11f, WeatherType.PartlyCloudy),
        new("freezing", "freezing", 11f, WeatherType.PartlyCloudy),
        new("heat", "heat", 11f, WeatherType.Clear), new("wind", "wind", 11f, WeatherType.PartlyCloudy),
        new("exhausted", "exhausted", 11f, WeatherType.PartlyCloudy), new("lowhealth", "lowhealth", 11f, WeatherType.PartlyCloudy),
        new("hit", "hit", 11f, WeatherType.PartlyCloudy), new("pain", "pain", 11f, WeatherType.PartlyCloudy),
        new("fear", "fear", 11f, WeatherType.PartlyCloudy),

        new("heatstroke", "heatstroke", 11f, WeatherType.Clear),
        new("deathsdoor", "deathsdoor", 11f, WeatherType.PartlyCloudy),
        new("rain", "rain", 11f, WeatherType.HeavyRain), new("blizzard", "blizzard", 11f, WeatherType.Blizzard),

        // Night states.
        new("night_none", "none", 23f, WeatherType.Clear),
        new("darkness", "darkness", 23f, WeatherType.Clear),
        new("hypothermia", "hypothermia", 23f, WeatherType.Snow),
        new("lightning", "lightning", 23f, WeatherType.Storm),
        new("afterimage", "afterimage", 23f, WeatherType.Storm),
        new("stormnight", "stormnight", 23f, WeatherType.Storm),
    };

    private async void RunGallery(float dt)
    {
        // _galleryReady is set across the await, so frames arriving while a capture is pending
        // return here and do not start a second one.
        if (_gallery.Count == 0 || _galleryReady) return;
        _galleryTimer += dt;

        if (_galleryIndex < 0)
        {
            // The first shot waits _galleryStart seconds, 25 by default, so the world can load
            // before staging.
            if (_galleryTimer < _galleryStart) return;
            _galleryIndex = 0;
            StageShot(null, _gallery[0]);
            return;
        }

        if (_galleryTimer < _gallerySettle) return;
        Shot shot = _gallery[_galleryIndex];
        string path = $"{_galleryDir}/{_galleryIndex:00}_{shot.Name}.png";
        _galleryReady = true;
        // Waiting for the frame to finish drawing makes the captured image include this frame's
        // overlay.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        Image capture = GetViewport().GetTexture().GetImage();
        GD.Print($"SCREENFX gallery {shot.Name} -> {path} result={capture.SavePng(path)} {Command(Array.Empty<string>()).Split('\n')[0]}");
        _galleryIndex++;
        _galleryReady = false;
        if (_galleryIndex >= _gallery.Count)
        {
            _gallery.Clear();
            GD.Print("SCREENFX gallery done");
            // The gallery ends the program once the last shot is saved.
            GetTree().Quit(0);
            return;
        }

        StageShot(shot, _gallery[_galleryIndex]);
    }

    /// Puts a shot's preset in place, and when the hour or weather changes from the
    /// previous shot (or there is none) sets them directly and waits longer to settle.
    private void StageShot(Shot? previous, Shot next)
    {
        _galleryTimer = 0f;
        ApplyPreset(Presets[next.Preset]);
        // A missing previous shot counts as a change, so the first shot always sets its hour and
        // weather.
        bool changes = previous is not Shot last
            || last.Hour != next.Hour
            || last.Weather != next.Weather;
        // A shot that changes time or weather waits 6 s to settle; one that only changes the
        // preset waits 1.6 s.
        _gallerySettle = changes ? 6f : 1.6f;
        if (!changes) return;
        TimeManager.Instance?.RequestSetTime(next.Hour * 3600d);
        WeatherManager.Instance?.SetWeatherType(next.Weather, true);
    }

    /// Overrides as a precise set: every channel is cleared to zero first, so a shot
    /// inherits nothing from the one before it.
    private static void ApplyPreset(Dictionary<string, float> values)
    {
        Overrides.Clear();
        // Every channel is forced to zero before the preset's values, unlike the verb, which
        // leaves unnamed channels to the world.
        foreach (string channel in ChannelNames) Overrides[channel] = 0f;
        foreach ((string name, float value) in values) Overrides[name] = value;
    }

    private void RunLog(float dt)
    {
        if (!_log) return;
        _logTimer += dt;
        if (_logTimer < 1f) return;
        _logTimer = 0f;
        // The log reports the world's air, not a channel that just happened along.
        WeatherSample air = WeatherManager.Instance?.AtPlayer ?? WeatherSample.Default;
        PlayerVitals? vitals = GameSession.Current?.LocalClient?.Vitals;
        GD.Print(string.Create(CultureInfo.InvariantCulture,
                $"SCREENFX t={_clock:0} feels={air.FeelsLikeC:0.0}C wind={WeatherManager.Instance?.PlayerWindEffectiveSpeed ?? 0f:0.0}m/s "
                + $"wet={vitals?.CurrentWetness ?? 0f:0} sheltered={vitals?.IsSheltered ?? false} threat={_threat:0.00} ")
            + Command(Array.Empty<string>()).Split('\n')[0]);
    }

    // Command-line entry for the screenshot gallery: `--screenfx=cold:0.8,wind:1 --screenfx-log`
    // or `--screenfx-gallery=<dir>`. User args only — the gallery must be impossible to run by
    // accident and invisible to a normal boot.
    private void ParseCommandLine()
    {
        foreach (string arg in OS.GetCmdlineUserArgs())
        {
            if (arg.StartsWith("--screenfx=", StringComparison.Ordinal))
            {
                // 11 is the length of "--screenfx=".
                const int Prefix = 11;
                foreach (string pair in arg[Prefix..].Split(','))
                {
                    string[] parts = pair.Split(':');
                    // Each pair goes through the same verb as the console, so "cold:0.8" forces a
                    // channel and a bare name applies a preset or "auto".
                    Command(parts.Length == 2 ? new[] { parts[0], parts[1] } : new[] { parts[0] });
                }
            }
            else if (arg.StartsWith("--screenfx-gallery=", StringComparison.Ordinal))
            {
                // 19 is the length of "--screenfx-gallery="; an optional second field after a
                // comma replaces the start delay.
                const int Prefix = 19;
                string[] parts = arg[Prefix..].Split(',');
                _galleryDir = parts[0];
                if (parts.Length > 1) _galleryStart = parts[1].ToFloat();
                _gallery.AddRange(GalleryShots);
                DirAccess.MakeDirRecursiveAbsolute(_galleryDir);
            }
            else if (arg == "--screenfx-log")
            {
                _log = true;
            }
        }
    }
}
