using System.Collections.Generic;
using System;
using System.Globalization;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Audio;
using Zalteno.Core.Net;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Client.Overlays;
using Zalteno.Core.Client.Widgets;
using Zalteno.Core.World;
using Zalteno.Core.World.Life;
using Zalteno.Core.World.Sky;
using Zalteno.Core.World.Water;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Client.ScreenFx;

/// <summary>
/// The world leaning on the eye (design §41.8): cold glass with a heartbeat in it, wet
/// lens, wind chapping the cornea, night that leaks up from the ground. One layer above
/// the world, the tunnel vision and the injury flash, and under every overlay.
///
/// One shader (<c>Assets/Shaders/Fx/ScreenEffects.gdshader</c>), many float uniforms.
/// This script decides what each one wants and eases toward it; the heart and the breath
/// are read from the body every frame and never faked.
/// </summary>
public sealed partial class ScreenEffects : CanvasLayer
{
    /// <summary>Above the world and the vision slit; under the overlays.</summary>
    public const int LayerIndex = 9;

    /// <summary>How far around the body the dread is read.</summary>
    public const float DreadRadius = 20f;

    /// <summary>Set on startup; read by <c>screenfx</c>.</summary>
    public static ScreenEffects Instance { get; private set; }

    /// <summary>
    /// What to leave alone, for taking pictures and for telling a screenshot why it looks
    /// the way it does (design §41.8.16). Keyed by channel name, or "heart"/"lungs". A
    /// clock left running keeps beating; a clock stopped holds still, so it goes here.
    /// </summary>
    public static readonly Dictionary<string, float> Overrides = new(StringComparer.OrdinalIgnoreCase);

    private readonly Channel _cold = new("cold", rise: 0.08f, fall: 0.12f);
    private readonly Channel _heat = new("heat", rise: 0.1f, fall: 0.15f);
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
    private readonly Channel _speed = new("speed", rise: 1f, fall: 0.8f);
    private readonly Channel _tumble = new("tumble", rise: 8f, fall: 1.6f);
    private readonly Channel _fumble = new("fumble", rise: 28f, fall: 3.2f);
    private readonly Channel _fall = new("fall", rise: 3.5f, fall: 4f);
    private readonly Channel[] _channels;

    private ColorRect _rect;
    private ShaderMaterial _material;

    private float _clock;
    private float _heartPhase;
    private float _breathPhase;
    /// <summary>
    /// -1 marks "no reading yet" so the first frame cannot read as a hit.
    /// </summary>
    private float _lastHealth = -1f;
    private float _lastFlash;
    private float _threat;
    private float _threatTimer;
    private float _cameraToHead = 10f;
    private Vector3 _cameraVelocity;
    private Vector3 _lastCameraPosition;
    private bool _hasCameraPosition;
    private float _travelSpeed;
    private Vector2 _lensFlow;
    private float _lensSpread;

    public ScreenEffects()
    {
        // Push and Read only see channels in this array. A channel missing from it is never sent
        // to the shader.
        _channels = [_cold, _heat, _wind, _snow, _rain, _lightning, _afterimage, _darkness,
            _fear, _exhaustion, _lowHealth, _hit, _pain, _speed, _tumble, _fumble, _fall];
    }

    private bool _isSubmerged;

    /// <summary>Current air, for the wind's direction (design §44.11).</summary>
    private Vector2 _windWorld = Vector2.Right;
    private Color _driftTint = new(0.72f, 0.69f, 0.63f, 1f);

    public override void _Ready()
    {
        Instance = this;
        Name = "ScreenFx";
        Layer = LayerIndex;

        _material = new ShaderMaterial
        {
            Shader = ResourceLoader.Load<Shader>("res://Assets/Shaders/Fx/ScreenEffects.gdshader",
                cacheMode: ResourceLoader.CacheMode.Reuse),
        };
        // The rect ignores the mouse, so clicks pass through to the world, and it is filled to
        // cover the whole view.
        _rect = new ColorRect
        {
            Name = "ScreenFxRect",
            Material = _material,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Color = Colors.White,
        };
        _rect.Fill();
        AddChild(_rect);

        ParseCommandLine();

        // Hidden until something is wrong: an idle machine pays for nothing and the
        // widgets and overlays stay perfectly sharp.
        Visible = false;
    }

    public override void _ExitTree()
    {
        // The instance is cleared only if it is still this node, so a newer instance that set
        // itself is not wiped.
        if (Instance == this)
            Instance = null;
    }

    public override void _Process(double delta)
    {
        // A hitch frame counts as 0.1 s at most, so the eases, the clocks, the camera speed and
        // the gallery timer never leap by more than that.
        var dt = Mathf.Min((float)delta, 0.1f);
        _clock += dt;

        var body = GameSession.Current?.LocalClient?.Body;
        var vitals = GameSession.Current?.LocalClient?.Vitals;
        var camera = GetViewport()?.GetCamera3D();
        TrackCamera(camera, dt);

        // Underwater (design §41.8.9): the body or the camera below the water line
        // muffles the world.
        _isSubmerged = body != null && GodotObject.IsInstanceValid(body) && body.IsSubmerged
            || UnderwaterEffect.IsCameraSubmerged;
        AudioBuses.SetUnderwaterMuffled(_isSubmerged);
        AudioBuses.Update(dt);

        // With no body, no vitals, or a dead body, every target is the zero default. The channels
        // ease out, the wind direction goes to zero, and the drift tint goes to the default
        // colour.
        var targets = body == null || vitals == null || !GodotObject.IsInstanceValid(body) || body.IsDead
            ? default
            : Gather(body, vitals, camera);
        // The eye is taken as 1.62 above the body's origin. The distance stands at 10 when there
        // is no camera or no valid body, which is far from any first-person view.
        _cameraToHead = (float)(camera != null && body != null && GodotObject.IsInstanceValid(body)
            ? camera.GlobalPosition.DistanceTo(body.GlobalPosition + Vector3.Up * 1.62f)
            : 10d);

        Ease(targets, dt);

        // The clocks are read from the body, then advanced; the sound is played where
        // the crossing is, hence the captures (design §41.8.5).
        var heartBefore = _heartPhase;
        // Both phases are captured before AdvanceClocks, so BodySounds can tell which marks this
        // frame's step passed over. Capturing them after would play nothing.
        var breathBefore = _breathPhase;
        AdvanceClocks(dt);
        BodySounds(heartBefore, breathBefore, body != null && GodotObject.IsInstanceValid(body) ? body.Body : BodyType.Male);

        Push(camera);
        RunGallery(dt);
        RunLog(dt);
    }

    /// <summary>
    /// What each channel wants, read from the body and the weather.
    /// </summary>
    private Targets Gather(PlayerController body, PlayerVitals vitals, Camera3D camera)
    {
        var weather = WeatherManager.Instance;
        var air = weather?.AtPlayer ?? WeatherSample.Default;
        var warmth = FireWarmth.Around(body);
        var swimming = body.Medium == PlayerController.MovementMedium.Water;
        var exposed = vitals.IsSheltered ? 0f : 1f;

        var temperature = vitals.EffectiveTemperatureC;
        // IndoorShare 1 removes the wind entirely; 0.5 halves it.
        var wind = Mathf.Lerp(weather?.PlayerWindEffectiveSpeed ?? air.WindSpeed, 0f, vitals.IndoorShare);
        var snow = Mathf.Clamp(
            ((weather?.PlayerGroundBlizzard ?? 0f) + (weather?.PlayerSnowIntensity ?? 0f) * ScreenFxModel.Wind(wind) * 0.8f) * exposed,
            0f, 1f);
        // What reaches the glass is what the drops traverse AT the glass, not what hit
        // the player: a running body is carried along through its own air.
        var rain = (weather?.PlayerRainIntensity ?? 0f) * exposed;
        var drift = air.Wind * (1f - vitals.IndoorShare);
        if (camera != null)
        {
            var driftVelocity = new Vector3(drift.X, 0f, drift.Y);
            // The rain target may reach 1.15, above the 0..1 that an override is held to.
            rain = Mathf.Min(
                rain * ScreenFxModel.RainCatch(driftVelocity, _cameraVelocity, camera.GlobalTransform.Basis.Z),
                1.15f);
        }

        // Swimming, no rain reaches the glass.
        if (swimming)
            rain = 0f;

        var light = warmth.Light;
        // Without a sky controller, the sun is taken as overhead and the moon as below the
        // horizon.
        var sun = (float)(CelestialController.Instance?.SunDirection.Y ?? 1f);
        var moon = (float)(CelestialController.Instance?.MoonDirection.Y ?? -1f);
        var darkness = ScreenFxModel.Darkness(sun, moon, weather?.SkyDarken ?? 0f, light);
        // The flash weighs more the darker it is. At darkness 0 it keeps 35%, at 0.45 it keeps
        // 67.5%, and at 0.9 or above it keeps all of it.
        var flash = (weather?.LightningFlash ?? 0f) * (0.35f + 0.65f * Mathf.Clamp(darkness / 0.9f, 0f, 1f));

        // Dread is sampled four times a second. _threat holds the last sample between samples.
        _threatTimer -= (float)GetProcessDeltaTime();
        if (_threatTimer <= 0f)
        {
            _threatTimer = 0.25f;
            _threat = Dread.Around(body, DreadRadius);
        }

        // A max of 0 is read as 1, so the ratio never divides by zero.
        var fear = ScreenFxModel.Fear(vitals.CurrentSanity / Mathf.Max(vitals.MaxSanity, 1f), _threat, darkness);
        var exhaustion = ScreenFxModel.Exhaustion(vitals.CurrentStamina / Mathf.Max(vitals.MaxStamina, 1f));
        var lowHealth = ScreenFxModel.LowHealth(vitals.CurrentHealth / Mathf.Max(vitals.MaxHealth, 1f));
        var pain = PlayerVitals.NeedsModelled ? ScreenFxModel.Pain(vitals.CurrentPain) : 0f;

        var hit = 0f;
        // The first reading is skipped because of the -1 sentinel. Drops of 0.25 or less don't
        // count. The size of the hit scales with the loss: 5 lost gives 0.2, raised to 0.35; 10
        // lost gives 0.4; 25 or more gives 1.
        if (_lastHealth >= 0f && vitals.CurrentHealth < _lastHealth - 0.25f)
            hit = Mathf.Clamp((_lastHealth - vitals.CurrentHealth) / 25f, 0.35f, 1f);
        _lastHealth = vitals.CurrentHealth;

        var tumble = ScreenFxModel.Tumble(body.IsTripped, (float)body.Velocity.Length());
        var fumble = ScreenFxModel.Fumble(body.FumbleStrength);
        // Fall only counts while airborne, off the floor, not seated, and moving downward. It is
        // fed the downward speed as a positive number.
        var fall = body.Medium == PlayerController.MovementMedium.Air && !body.IsOnFloor()
            && !body.IsSeated && body.Velocity.Y < 0d
            ? ScreenFxModel.Fall((float)-body.Velocity.Y)
            : 0f;

        // The head is not out there: underwater there is water, not rain and cold.
        if (_isSubmerged)
            return new Targets(0, 0, 0, 0, 0, 0, 0, fear, exhaustion, lowHealth, hit, pain, 0f, 0f, 0f, 0f,
                Vector2.Zero, Colors.White);

        // Whatever carried it here: a horse, a wagon, a car. This is what it is like to
        // be going that fast (design §41.8.5).
        var speed = ScreenFxModel.TravelSpeed(body.Velocity, body.CurrentSeat?.Vehicle.Motion);
        var dt = (float)GetProcessDeltaTime();
        // Smoothing uses a 0.5 s time constant, independent of frame rate: after 0.5 s the value
        // is about 63% of the way there. While submerged this is not updated, so it resumes from
        // its old value.
        _travelSpeed = Mathf.Lerp(_travelSpeed, speed, 1f - Mathf.Exp(-dt / ScreenFxModel.SpeedLag));

        return new Targets(
            ScreenFxModel.Cold(temperature),
            Mathf.Max(ScreenFxModel.Heat(temperature), vitals.IsBurning ? 0.85f : 0f),
            ScreenFxModel.Wind(wind),
            snow,
            rain,
            flash,
            darkness,
            fear,
            exhaustion,
            lowHealth,
            hit,
            pain,
            ScreenFxModel.Speed(_travelSpeed),
            tumble,
            fumble,
            fall,
            WindWorld: air.Wind * (1f - vitals.IndoorShare),
            DriftTint: DriftTintFor(air, snow, weather));
    }

    /// <summary>
    /// How fast the CAMERA is actually moving, smoothed, derived from its transforms.
    /// </summary>
    private void TrackCamera(Camera3D camera, float dt)
    {
        if (camera == null || dt <= 0f)
        {
            // The position is forgotten without a camera, so when one returns its first frame
            // starts fresh rather than reading the gap as movement.
            _hasCameraPosition = false;
            _cameraVelocity = Vector3.Zero;
            return;
        }

        var position = camera.GlobalPosition;
        if (_hasCameraPosition)
        {
            // Raw speed is position change over this frame's dt. Smoothing toward it uses a 0.15 s
            // time constant, independent of frame rate.
            var raw = (position - _lastCameraPosition) / dt;
            // A single teleport frame must not read as a speed.
            if (raw.Length() < 150f)
                _cameraVelocity = _cameraVelocity.Lerp(raw, 1f - Mathf.Exp(-dt / 0.15f));
        }

        _lastCameraPosition = position;
        _hasCameraPosition = true;
    }

    /// <summary>
    /// Earth the wind blew off and where it dropped it (design §41.8.5). The ground
    /// tints with SNOW too, because that is what a road looks like after a day of it.
    /// </summary>
    private static Color DriftTintFor(WeatherSample air, float snow, WeatherManager weather)
    {
        return WindborneDrift.Tint(air, Mathf.Max(snow, weather?.SnowCover ?? 0f), 0f);
    }

    /// <summary>
    /// One frame toward the target: fast in, slow out.
    /// </summary>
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
        Step(_speed, t.Speed, dt);
        Step(_tumble, t.Tumble, dt);
        Step(_fumble, t.Fumble, dt);
        Step(_fall, t.Fall, dt);

        Step(_lightning, t.Lightning, dt);
        // The print burns in at the moment of the flash whatever colour the world is,
        // so once the flash is spent the world is back and the eye is not.
        var burn = t.Lightning > _lastFlash ? Mathf.Max(_afterimage.Value, t.Lightning) : 0f;
        // Only on the frame the flash rises, darkness is cut by up to 80%: a flash of 1 leaves 0.2
        // of it, a flash of 0.5 leaves 0.6. This runs after darkness was stepped, so that step
        // cannot undo the cut this frame.
        if (t.Lightning > _lastFlash && !Overrides.ContainsKey(_darkness.Name))
            _darkness.Value *= 1f - 0.8f * t.Lightning;
        // _lastFlash must be updated only after both the burn and the darkness cut have compared
        // against it. Moved above them, a rising flash would never read as rising.
        _lastFlash = t.Lightning;
        // The afterimage target is the flash only while the flash is rising, then 0. The print
        // snaps in at its fast rise and fades at its own slow fall, long after the flash channel
        // has followed the weather back down.
        Step(_afterimage, burn, dt);

        // A fresh hit bigger than the current vignette sets the value directly, skipping the rise.
        // While hit is forced, Step simply returns the forced value.
        if (!Overrides.ContainsKey(_hit.Name))
        {
            // Another hurt over an old one starts the vignette again (design §41.8.5).
            if (t.Hit > _hit.Value)
                _hit.Value = t.Hit;
            else
                Step(_hit, 0f, dt);
        }
        else
            Step(_hit, 0f, dt);

        _windWorld = t.WindWorld;
        _driftTint = t.DriftTint;

        // Underwater none of these (design §41.8.9): the water's own look carries that
        // picture. Each is cut to zero unless a screenshot forced it on.
        if (!_isSubmerged)
            return;
        if (!Overrides.ContainsKey(_rain.Name))
            _rain.Value = 0f;
        if (!Overrides.ContainsKey(_snow.Name))
            _snow.Value = 0f;
        if (!Overrides.ContainsKey(_cold.Name))
            _cold.Value = 0f;
        if (!Overrides.ContainsKey(_heat.Name))
            _heat.Value = 0f;
        if (!Overrides.ContainsKey(_wind.Name))
            _wind.Value = 0f;
        if (!Overrides.ContainsKey(_lightning.Name))
            _lightning.Value = 0f;
        if (!Overrides.ContainsKey(_afterimage.Name))
            _afterimage.Value = 0f;
        if (!Overrides.ContainsKey(_darkness.Name))
            _darkness.Value = 0f;
    }

    private static void Step(Channel channel, float target, float dt)
    {
        if (Overrides.TryGetValue(channel.Name, out var forced))
        {
            // Forced values are always held to 0..1, whatever was stored.
            channel.Value = Mathf.Clamp(forced, 0f, 1f);
            return;
        }

        channel.Value = ScreenFxModel.Approach(channel.Value, target, channel.Rise, channel.Fall, dt);
    }

    private void AdvanceClocks(float dt)
    {
        var heart = ScreenFxModel.HeartRate(_fear.Value, _lowHealth.Value, _exhaustion.Value, _hit.Value);
        var breath = ScreenFxModel.BreathRate(_exhaustion.Value, _fear.Value, _cold.Value);
        // Rates are per minute, so a beat is rate/60 of a cycle per second. PosMod keeps both
        // phases in 0..1.
        _heartPhase = Mathf.PosMod(_heartPhase + dt * heart / 60f, 1f);
        _breathPhase = Mathf.PosMod(_breathPhase + dt * breath / 60f, 1f);
    }

    /// <summary>
    /// The unit pulse the live clock is at <b>this frame</b> (design §41.8.5): one lub
    /// then one dub. Read from the clock, so the number and the vignette cannot disagree.
    /// </summary>
    public float HeartPulse =>
        ScreenFxModel.HeartPulse(Overrides.TryGetValue("heart", out var phase) ? phase : _heartPhase);

    /// <summary>The lung fill the live clock is at this frame, 0..1: breathing made visible (design §41.8.5).</summary>
    public float Lungs =>
        ScreenFxModel.Lungs(Overrides.TryGetValue("lungs", out var phase) ? phase : _breathPhase);

    /// <summary>How far through the exhale the live breath clock is.</summary>
    public float ExhaleProgress =>
        ScreenFxModel.ExhaleProgress(Overrides.TryGetValue("lungs", out var phase) ? phase : _breathPhase);

    /// <summary>
    /// The lub and the dub, and the breath in and out (design §41.8.5) - the SAME events
    /// the pictures above were read from, so nothing here invents a second heartbeat or
    /// a second breath. <paramref name="voice"/> is whose breath it is.
    /// </summary>
    private void BodySounds(float heartBefore, float breathBefore, BodyType voice)
    {
        // A comparison set is played without its body: its clocks are frozen, so there is
        // nothing for the ear to hear (design §41.8.5).
        if (_gallery.Count > 0)
            return;

        var loudness = ScreenFxModel.HeartAudibility(_fear.Value, _lowHealth.Value, _exhaustion.Value, _hit.Value);
        if (loudness > 0f)
        {
            // The dB value is only taken when loudness is above 0, because the log of 0 is minus
            // infinity. The else-if plays at most one of lub or dub per frame. On a wrap, for
            // example 0.9 to 0.05, mark 0 counts as crossed and mark 0.17 does not.
            var db = Mathf.LinearToDb(loudness);
            // The lub at the top of the beat, the dub 0.17 of a beat after it.
            if (Crossed(heartBefore, _heartPhase, 0f))
                Sfx.PlayFlat(SfxCue.HeartLub, db);
            else if (Crossed(heartBefore, _heartPhase, ScreenFxModel.DubPhase))
                Sfx.PlayFlat(SfxCue.HeartDub, db);
        }

        // Drawn in at the top of the breath and let go later in it (design §41.8.5).
        var airLoudness = ScreenFxModel.BreathAudibility(_exhaustion.Value, _fear.Value);
        if (airLoudness > 0f)
        {
            var db = Mathf.LinearToDb(airLoudness);
            if (Crossed(breathBefore, _breathPhase, 0f))
                Sfx.PlayFlat(Sfx.Voiced(SfxCue.BreathIn, voice), db);
            else if (Crossed(breathBefore, _breathPhase, 0.4f))
                Sfx.PlayFlat(Sfx.Voiced(SfxCue.BreathOut, voice), db);
        }
    }

    /// <summary>
    /// Whether the clock crossed <paramref name="mark"/> between the two readings. The clocks
    /// are 0..1 and only ever advance, so a wrap is the one case that must not read as a
    /// crossing of every mark at once.
    /// </summary>
    private static bool Crossed(float before, float after, float mark) =>
        after >= before ? before < mark && after >= mark : before < mark || after >= mark;

    /// <summary>A channel's live value (diagnostics and gallery logging).</summary>
    public float Read(string channel)
    {
        foreach (var c in _channels)
        {
            if (string.Equals(c.Name, channel, StringComparison.OrdinalIgnoreCase))
                return c.Value;
        }

        return 0f;
    }

    private void Push(Camera3D camera)
    {
        var strength = GameSettings.ScreenEffects;
        var any = false;
        foreach (var channel in _channels)
        {
            // Underwater only what the body itself feels stays on the glass, and
            // whatever a screenshot forced.
            var felt = channel == _fear || channel == _exhaustion || channel == _lowHealth
                || channel == _hit || channel == _pain;
            // Settings strength scales every channel, forced ones included. Underwater, a weather
            // channel is pushed as 0 unless forced, even if its eased value is not 0.
            var value = _isSubmerged && !felt && !Overrides.ContainsKey(channel.Name) ? 0f : channel.Value * strength;
            // Anything above 0.002 keeps the layer visible. When everything is below that, the
            // shader is not run at all.
            any |= value > 0.002f;
            _material.SetShaderParameter(channel.Param, value);
        }

        // The layer stays hidden while the FLIR or station sight view is active, whatever the
        // channels say.
        Visible = any && FlirView.Active == null && StationSightView.Active == null;
        if (!Visible)
            return;

        // The remaining uniforms are only pushed while visible. The shader keeps whatever they
        // held when it last drew.
        _material.SetShaderParameter(ParamClock, _clock);
        _material.SetShaderParameter(ParamHeart, HeartPulse);
        _material.SetShaderParameter(ParamLungs, Lungs);
        _material.SetShaderParameter(ParamExhale, ExhaleProgress);
        _material.SetShaderParameter(ParamBreathLens, _isSubmerged ? 0f : 1f - ScreenFxModel.Ramp(0.35f, 0.9f, _cameraToHead));
        // The drift tint is pulled toward a near white as the eased snow rises.
        _material.SetShaderParameter(ParamDriftTint, _driftTint.Lerp(new Color(0.93f, 0.95f, 1f, 1f), _snow.Value));

        // Which side of the view the wind comes from (design §41.8.5).
        var headwind = 0f;
        var horizon = 0.5f;
        if (camera != null)
        {
            var basis = camera.GlobalTransform.Basis;
            var away = new Vector3(_windWorld.X, 0f, _windWorld.Y);
            var length = away.Length();
            // headwind is 1 when the air moves along the camera's +Z, back toward the viewer, and
            // -1 when it moves the way the camera looks. Below 0.01 of wind, it stays 0.
            if (length > 0.01f)
                headwind = (float)(away.Dot(basis.Z) / length);

            // Where the horizon is, as a height on the glass: the tangent of the pitch
            // against the tangent of half the vertical field of view.
            var pitch = (float)Mathf.Asin(Mathf.Clamp((-basis.Z).Y, -1d, 1d));
            var verticalHalfFov = Mathf.DegToRad(camera.Fov * 0.5f);
            horizon = Mathf.Clamp(0.5f + 0.5f * Mathf.Tan(pitch) / Mathf.Tan(verticalHalfFov), -1f, 2f);
        }

        _material.SetShaderParameter(ParamHeadwind, headwind);
        _material.SetShaderParameter(ParamHorizon, horizon);

        // The lens flow, glided so it does not jump with the camera.
        var viewFlow = Vector2.Zero;
        var viewSpread = 0f;
        if (camera != null && !_isSubmerged)
        {
            (viewFlow, viewSpread) = ScreenFxModel.LensFlow(
                new Vector3(_windWorld.X, 0f, _windWorld.Y),
                _cameraVelocity,
                camera.GlobalTransform.Basis);
        }

        // This uses the unclamped frame time with a 0.35 s time constant. Underwater the lens flow
        // glides back to zero rather than snapping.
        var glide = 1f - Mathf.Exp(-(float)GetProcessDeltaTime() / 0.35f);
        _lensFlow = _lensFlow.Lerp(viewFlow, glide);
        _lensSpread = Mathf.Lerp(_lensSpread, viewSpread, glide);
        _material.SetShaderParameter(ParamLensFlow, _lensFlow);
        _material.SetShaderParameter(ParamLensSpread, _lensSpread);
    }

    private static readonly StringName ParamClock = "clock";
    private static readonly StringName ParamHeart = "heart";
    private static readonly StringName ParamLungs = "lungs";
    private static readonly StringName ParamExhale = "exhale";
    private static readonly StringName ParamHeadwind = "headwind";
    private static readonly StringName ParamDriftTint = "drift_tint";
    private static readonly StringName ParamHorizon = "horizon";
    private static readonly StringName ParamBreathLens = "breath_lens";
    private static readonly StringName ParamLensFlow = "lens_flow";
    private static readonly StringName ParamLensSpread = "lens_spread";

    /// <summary>
    /// One channel of the shader, and how quickly it answers (rise in)
    /// or lets go (fall out).
    /// </summary>
    private sealed class Channel(string name, float rise, float fall)
    {
        public readonly string Name = name;
        /// <summary>
        /// The shader uniform carries the channel's own name, converted once here rather than every
        /// frame.
        /// </summary>
        public readonly StringName Param = (StringName)name;
        public readonly float Rise = rise;
        public readonly float Fall = fall;
        public float Value;
    }

    /// <summary>What each channel wants this frame, and the air that carries the drift.</summary>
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
        float Speed,
        float Tumble,
        float Fumble,
        float Fall,
        Vector2 WindWorld,
        Color DriftTint);

    /// <summary>
    /// The renderer's controls (design azimuth-v pt 18): called from the main
    /// thread by the debug console, just like the time and weather commands.
    /// </summary>
    public static string Command(string[] args)
    {
        if (args.Length == 0)
        {
            if (Instance == null)
                return "Screen effects are not running (no session on this machine).";

            var values = new List<string>();
            // ChannelNames must spell the same names as the channels. Read gives 0 for a name it
            // does not know.
            foreach (var name in ChannelNames)
            {
                var forced = Overrides.ContainsKey(name) ? "*" : string.Empty;
                values.Add(string.Create(CultureInfo.InvariantCulture, $"{name}={Instance.Read(name):0.00}{forced}"));
            }

            return string.Join("  ", values)
                + string.Create(CultureInfo.InvariantCulture, $"   heart={Instance.HeartPulse:0.00} lungs={Instance.Lungs:0.00}")
                + "\n* = forced. screenfx <channel> <0-1|auto>, screenfx auto, screenfx <preset>.";
        }

        if (args[0].Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            Overrides.Clear();
            return "Screen effects back to the world.";
        }

        // A first word naming a preset always applies it, even with a value after it. Several
        // presets share a channel's name. A preset replaces every earlier override.
        if (Presets.TryGetValue(args[0], out var preset))
        {
            Overrides.Clear();
            foreach (var (name, amount) in preset)
                Overrides[name] = amount;
            return $"Screen effects preset '{args[0]}'.";
        }

        if (args.Length < 2)
            return "Usage: screenfx [channel <0-1|auto> | preset | auto]";

        if (args[1].Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            Overrides.Remove(args[0]);
            return $"{args[0]} back to the world.";
        }

        if (!float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            return $"'{args[1]}' is not a number.";

        if (Array.IndexOf(ChannelNames, args[0].ToLowerInvariant()) < 0
            && args[0] is not ("heart" or "lungs"))
            return $"No channel '{args[0]}'. Channels: {string.Join(", ", ChannelNames)}, heart, lungs.";

        // The key is stored as typed. The dictionary ignores case, so "Cold" and "cold" are one
        // entry.
        Overrides[args[0]] = Mathf.Clamp(value, 0f, 1f);
        return $"{args[0]} forced to {value:0.00}.";
    }

    public static readonly string[] ChannelNames =
    [
        "cold", "heat", "wind", "snow", "rain", "lightning", "afterimage", "darkness",
        "fear", "exhaustion", "lowhealth", "hit", "pain", "speed", "tumble", "fumble", "fall",
    ];

    /// <summary>Named poses for <c>screenfx preset</c> and the picture gallery (design §41.8.16).</summary>
    public static readonly Dictionary<string, Dictionary<string, float>> Presets = new(StringComparer.OrdinalIgnoreCase)
    {
        ["none"] = new() { ["cold"] = 0f, ["heat"] = 0f, ["wind"] = 0f, ["snow"] = 0f, ["rain"] = 0f,
            ["lightning"] = 0f, ["afterimage"] = 0f, ["darkness"] = 0f, ["fear"] = 0f, ["exhaustion"] = 0f,
            ["lowhealth"] = 0f, ["hit"] = 0f, ["pain"] = 0f, ["speed"] = 0f },
        ["speed"] = new() { ["speed"] = 0.85f },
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
        ["exhausted"] = new() { ["exhaustion"] = 1f, ["lungs"] = 0.35f, ["heart"] = 0.3f },
        ["lowhealth"] = new() { ["lowhealth"] = 0.9f, ["heart"] = 0.05f },
        ["hit"] = new() { ["hit"] = 1f, ["lowhealth"] = 0.3f },
        ["pain"] = new() { ["pain"] = 0.9f },
        ["hypothermia"] = new() { ["cold"] = 0.9f, ["darkness"] = 0.6f, ["fear"] = 0.5f,
            ["exhaustion"] = 0.4f, ["lungs"] = 0.6f, ["heart"] = 0.05f },
        ["heatstroke"] = new() { ["heat"] = 1f, ["exhaustion"] = 0.75f, ["lowhealth"] = 0.45f,
            ["lungs"] = 0.3f, ["heart"] = 0.05f },
        ["stormnight"] = new() { ["rain"] = 0.8f, ["wind"] = 0.7f, ["darkness"] = 0.7f,
            ["lightning"] = 0.6f, ["afterimage"] = 0.6f, ["fear"] = 0.35f, ["heart"] = 0.05f },
        ["deathsdoor"] = new() { ["lowhealth"] = 1f, ["fear"] = 0.8f, ["pain"] = 0.6f,
            ["exhaustion"] = 0.5f, ["heart"] = 0.05f, ["lungs"] = 0.3f },
    };

    /// <summary>One picture of the gallery: a preset at an hour in a weather.</summary>
    private readonly record struct Shot(string Name, string Preset, float Hour, WeatherType Weather);

    private static readonly Shot[] GalleryShots =
    [
        new("none", "none", 11f, WeatherType.PartlyCloudy),
        new("cold", "cold", 11f, WeatherType.PartlyCloudy),
        new("freezing", "freezing", 11f, WeatherType.PartlyCloudy),
        new("heat", "heat", 11f, WeatherType.Clear),
        new("wind", "wind", 11f, WeatherType.PartlyCloudy),
        new("exhausted", "exhausted", 11f, WeatherType.PartlyCloudy),
        new("lowhealth", "lowhealth", 11f, WeatherType.PartlyCloudy),
        new("hit", "hit", 11f, WeatherType.PartlyCloudy),
        new("pain", "pain", 11f, WeatherType.PartlyCloudy),
        new("fear", "fear", 11f, WeatherType.PartlyCloudy),
        new("heatstroke", "heatstroke", 11f, WeatherType.Clear),
        new("deathsdoor", "deathsdoor", 11f, WeatherType.PartlyCloudy),
        new("rain", "rain", 11f, WeatherType.HeavyRain),
        new("blizzard", "blizzard", 11f, WeatherType.Blizzard),
        new("night_none", "none", 23f, WeatherType.Clear),
        new("darkness", "darkness", 23f, WeatherType.Clear),
        new("hypothermia", "hypothermia", 23f, WeatherType.Snow),
        new("lightning", "lightning", 23f, WeatherType.Storm),
        new("afterimage", "afterimage", 23f, WeatherType.Storm),
        new("stormnight", "stormnight", 23f, WeatherType.Storm),
    ];

    private string _galleryDir = string.Empty;
    /// <summary>
    /// The first shot waits this many seconds, or the second value of --screenfx-gallery.
    /// </summary>
    private float _galleryStart = 25f;
    // Settled BEFORE every shot, including the first (design §41.8.11): the
    // weather's dt-integrated EWMA was still at the code default on shot 00 at one
    // second, which is calibration artefact rather than a bug in the picture.
    private float _gallerySettle = 1.6f;
    private float _galleryTimer;
    private int _galleryIndex = -1;
    private bool _galleryReady;

    private bool _log;
    private float _logTimer;

    private void ParseCommandLine()
    {
        foreach (var arg in OS.GetCmdlineUserArgs())
        {
            if (arg.StartsWith("--screenfx=", StringComparison.Ordinal))
            {
                foreach (var pair in arg["--screenfx=".Length..].Split(','))
                {
                    var parts = pair.Split(':');
                    // Each pair is "name:value" or a bare word. With a bare word, a preset or
                    // "auto" applies. A pair with more than one colon passes only its first part.
                    Command(parts.Length == 2 ? [parts[0], parts[1]] : [parts[0]]);
                }
            }
            else if (arg.StartsWith("--screenfx-gallery=", StringComparison.Ordinal))
            {
                var parts = arg["--screenfx-gallery=".Length..].Split(',');
                _galleryDir = parts[0];
                if (parts.Length > 1)
                    _galleryStart = parts[1].ToFloat();
                _gallery.AddRange(GalleryShots);
                DirAccess.MakeDirRecursiveAbsolute(_galleryDir);
            }
            else if (arg == "--screenfx-log")
                _log = true;
        }
    }

    /// <summary>
    /// The gallery's shots: one after another in one run once <c>--screenfx-gallery=DIR</c> is
    /// given, each a preset with the time and weather asked for, let settle, then
    /// photographed (design §41.8.16).
    /// </summary>
    private readonly List<Shot> _gallery = [];

    private async void RunGallery(float dt)
    {
        if (_gallery.Count == 0 || _galleryReady)
            return;

        _galleryTimer += dt;

        if (_galleryIndex < 0)
        {
            if (_galleryTimer < _galleryStart)
                return;
            _galleryIndex = 0;
            StageShot(null, _gallery[0]);
            return;
        }

        if (_galleryTimer < _gallerySettle)
            return;

        var shot = _gallery[_galleryIndex];
        var path = $"{_galleryDir}/{_galleryIndex:00}_{shot.Name}.png";
        // The flag is set before the await, so frames that arrive while waiting for the draw
        // return early and do not stage or shoot twice.
        _galleryReady = true;
        // The image is read after the frame has drawn, so it holds the picture with this shot's
        // overrides applied.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        var image = GetViewport().GetTexture().GetImage();
        GD.Print($"SCREENFX gallery {shot.Name} -> {path} result={image.SavePng(path)} {Command([]).Split('\n')[0]}");
        _galleryIndex++;
        _galleryReady = false;

        if (_galleryIndex < _gallery.Count)
        {
            // The shot just taken is passed as previous, so StageShot can skip time and weather
            // that did not change.
            StageShot(_gallery[_galleryIndex - 1], _gallery[_galleryIndex]);
            return;
        }

        _gallery.Clear();
        GD.Print("SCREENFX gallery done");
        GetTree().Quit();
    }

    private void StageShot(Shot? previous, Shot next)
    {
        _galleryTimer = 0f;
        ApplyPreset(Presets[next.Preset]);

        // Time and weather only when they CHANGE, and a change is waited out properly:
        // the sky fades between states, so a short settle would photograph it mid-fade
        // (design §41.8.11).
        var settle = previous == null || previous.Value.Hour != next.Hour
            || previous.Value.Weather != next.Weather;
        // A change of hour or weather waits 6 s; the same sky waits 1.6 s.
        _gallerySettle = settle ? 6f : 1.6f;
        if (!settle)
            return;
        // Hours are turned into seconds of the day: 23 h is 82800 s.
        TimeManager.Instance?.RequestSetTime(next.Hour * 3600d);
        WeatherManager.Instance?.SetWeatherType(next.Weather, snap: true);
    }

    /// <summary>
    /// Channels the preset does not name go to zero (and so does what a screenshot had
    /// forced over the lot), so every picture compares the same set (design §41.8.11).
    /// </summary>
    private static void ApplyPreset(IReadOnlyDictionary<string, float> values)
    {
        // Every channel is zeroed first, then the preset laid over it. Heart and lungs are forced
        // only when the preset names them; otherwise they stay live.
        Overrides.Clear();
        foreach (var name in ChannelNames)
            Overrides[name] = 0f;
        foreach (var (name, value) in values)
            Overrides[name] = value;
    }

    private void RunLog(float dt)
    {
        if (!_log)
            return;

        _logTimer += dt;
        if (_logTimer < 1f)
            return;
        // The timer resets to zero rather than carrying the remainder, so lines come at least one
        // second apart.
        _logTimer = 0f;

        var air = WeatherManager.Instance?.AtPlayer ?? WeatherSample.Default;
        var vitals = GameSession.Current?.LocalClient?.Vitals;
        var line = string.Create(CultureInfo.InvariantCulture, $"SCREENFX t={_clock:0} feels={air.FeelsLikeC:0.0}C wind={WeatherManager.Instance?.PlayerWindEffectiveSpeed ?? 0f:0.0}m/s wet={vitals?.CurrentWetness ?? 0f:0} sheltered={vitals?.IsSheltered ?? false} threat={_threat:0.00} cam={_cameraVelocity.Length():0.0}m/s lens_flow=({_lensFlow.X:0.00},{_lensFlow.Y:0.00}) spread={_lensSpread:0.00} ");
        GD.Print(line + Command([]).Split('\n')[0]);
    }
}
