using System;
using System.Globalization;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.Client.Hud
{
    /// <summary>
    /// Holographic-projection wrapper for the player HUD: a full-screen
    /// <see cref="CanvasGroup"/> that owns the scan-in curtain, the
    /// scanline/flicker finish and the glitch treatment of the HUD under its
    /// subtree.
    ///
    /// It stands in for the HUD's parent from the outside — callers keep
    /// calling <c>AddChild(foo)</c>. The wrapper connects to its own parent's
    /// resize and re-exposes the parent's <c>Size</c> as <see cref="Root"/>
    /// (an inert, full-screen <see cref="Control"/> tracking the parent, or the
    /// viewport when there is none). Visibility is untouched.
    ///
    /// Glitch model:
    /// <list type="bullet">
    /// <item>Random short pulses while the body's sanity is low; the lower the
    /// sanity, the more often and the stronger they come.</item>
    /// <item>Transient <c>burst</c>s from health drops and, during a lightning
    /// flash, the weather's flash bloom.</item>
    /// <item>The larger of the two drives the shader — they are not added on
    /// top of each other. Gated by <see cref="GameSettings.HudProjection"/>;
    /// <c>Off</c> skips the boot curtain.</item>
    /// </list>
    /// The <c>boot</c> curtain re-runs whenever the resolved body changes, and
    /// runs back to dark while the body is dead.
    /// </summary>
    public sealed partial class HudProjection : CanvasGroup
    {
        /// <summary>The scan-in curtain duration.</summary>
        private const float BootSeconds = 1.3f;

        private const float SanityGlitchStart = 0.45f;

        private static readonly StringName BootParam = "boot";
        private static readonly StringName GlitchParam = "glitch";
        private static readonly StringName FxParam = "fx";

        /// <summary>The live glitch level exported to the rest of the HUD.
        /// Refreshed every frame from <c>_Process</c>; <c>0</c> with no
        /// projection in the scene.</summary>
        public static float LiveGlitch { get; private set; }

        public static float LiveBoot { get; private set; } = 1f;

        public Control Root { get; }

        /// <summary>The player whose vitals drive the boot (the only signal for
        /// "a new body") and whose sanity/health drive the glitch. <c>null</c> =
        /// no body (death, title); the wrapper then idles.</summary>
        public PlayerController Body { get; set; }

        public PlayerVitals Vitals { get; set; }

        private readonly ShaderMaterial _material;
        private readonly RandomNumberGenerator _rng = new();

        private float _boot = 1f;      // 0 = fully dark, glitching in
        private float _burst;          // transient glitch, decays over time
        private float _pulse;          // current low-sanity pulsation
        private float _pulseTime;
        private float _lastHealth = -1f;
        private PlayerController _bootedFor;

        // Screenshot/test pinning, --user-args style like the rest: hold the
        // projection at a glitch level / boot phase regardless of the live
        // body.
        private readonly float _pinnedGlitch = PinnedArg("--hud-glitch=");
        private readonly float _pinnedBoot = PinnedArg("--hud-boot=");

        private static float PinnedArg(string prefix)
        {
            foreach (string arg in OS.GetCmdlineUserArgs())
                if (arg.StartsWith(prefix) && float.TryParse(arg[prefix.Length..], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                    return Mathf.Clamp(value, 0f, 1f);
            // -1 means "not pinned". Any parsed value is clamped into 0..1, so it can never
            // collide with -1.
            return -1f;
        }

        public HudProjection()
        {
            Name = "Projection";
            FitMargin = 8f;
            ClearMargin = 8f;

            _material = new ShaderMaterial { Shader = GD.Load<Shader>("res://Assets/Shaders/Ui/HudProjection.gdshader") };
            _material.SetShaderParameter("halo_color", HoloStyle.Cyan);
            Material = _material;

            Root = new Control { Name = "Root", MouseFilter = Control.MouseFilterEnum.Ignore };
            AddChild(Root);
        }

        public override void _Ready()
        {
            if (GetParent() is Control parent)
                parent.Resized += FitRoot;
            FitRoot();
        }

        public override void _ExitTree()
        {
            // Unsubscribe from the same parent subscribed to in _Ready, so a freed wrapper is not
            // called on resize.
            if (GetParent() is Control parent)
                parent.Resized -= FitRoot;
            // The statics go back to neutral values so HUD readers see no glitch and an open
            // curtain once the projection is gone.
            LiveGlitch = 0f;
            LiveBoot = 1f;
        }

        private void FitRoot()
        {
            // With no Control parent, the viewport size is used instead.
            Vector2 rect = GetParent() is Control parent ? parent.Size : GetViewportRect().Size;
            Root.Position = Vector2.Zero;
            Root.Size = rect;
        }

        public override void _Process(double delta)
        {
            float dt = (float)delta;
            float fx = GameSettings.HudProjection;
            UpdateBoot(dt, fx);
            float glitch = UpdateGlitch(dt);
            // -1 = "no pin": clamp of Arg's parsed value stays in 0..1
            if (_pinnedGlitch >= 0f) glitch = _pinnedGlitch;
            // The pin overwrites _boot after UpdateBoot, so it holds every frame no matter what
            // the body does.
            if (_pinnedBoot >= 0f) _boot = _pinnedBoot;
            LiveGlitch = glitch;
            LiveBoot = _boot;
            _material.SetShaderParameter(BootParam, _boot);
            _material.SetShaderParameter(GlitchParam, glitch);
            _material.SetShaderParameter(FxParam, fx);
        }

        /// <summary>Re-plays part of the boot curtain over whatever is already
        /// on screen, to hide a rebuild of the display.</summary>
        public void Rescan()
        {
            // This only darkens the curtain and never brightens it. From 0.6 it reopens in 0.4 *
            // 1.3 = 0.52 s.
            _boot = Mathf.Min(_boot, 0.6f);
        }

        private void UpdateBoot(float dt, float fx)
        {
            PlayerController body = Body != null && GodotObject.IsInstanceValid(Body) ? Body : null;
            PlayerVitals vitals = Vitals;
            var dead = vitals != null && GodotObject.IsInstanceValid(vitals) && vitals.IsDead;

            // Any change of body reference re-runs the curtain, including the body becoming null
            // or freed, since an invalid body is read as null above.
            if (!ReferenceEquals(body, _bootedFor))
            {
                _bootedFor = body;
                _boot = 0f;   // new body: re-scan in
            }

            if (dead)
            {
                // While dead, the curtain closes at 3 per second, from fully open to dark in about
                // 0.33 s, and never reopens until the body is alive.
                _boot = Mathf.MoveToward(_boot, 0f, dt * 3f);
                return;
            }
            // With the effect off, the curtain snaps fully open. Otherwise it opens from 0 over
            // BootSeconds.
            _boot = fx <= 0f ? 1f : Mathf.MoveToward(_boot, 1f, dt / BootSeconds);
        }

        private float UpdateGlitch(float dt)
        {
            // The burst decays at 3 per second, so a 0.85 burst is gone in about 0.28 s.
            _burst = Mathf.MoveToward(_burst, 0f, dt * 3f);
            PlayerVitals vitals = Vitals;
            if (vitals != null && GodotObject.IsInstanceValid(vitals))
            {
                float health = vitals.CurrentHealth;
                // The -1 sentinel stops a burst on the first sample after vitals appear, and the
                // 0.5 margin ignores tiny drops. For example, a drop of 20 gives 0.3 + 20/40 =
                // 0.8, a drop of 40 clamps to 0.85, and a drop of 1 gives 0.325.
                if (_lastHealth >= 0f && health < _lastHealth - 0.5f && !vitals.IsDead)
                {
                    float drop = _lastHealth - health;
                    _burst = Mathf.Max(_burst, Mathf.Clamp(0.3f + drop / 40f, 0.3f, 0.85f));
                }
                _lastHealth = health;
                UpdateSanityPulses(dt, vitals);
            }
            else
            {
                _lastHealth = -1f;
                _pulse = 0f;
            }

            // Only the part of the flash above 0.55 counts. A full flash of 1.0 gives 0.45 * 1.4 =
            // 0.63.
            if (WeatherManager.Instance is { } weather && weather.LightningFlash > 0.55f)
                _burst = Mathf.Max(_burst, (weather.LightningFlash - 0.55f) * 1.4f);

            // Burst and pulse are not summed; the stronger one wins.
            return Mathf.Clamp(Mathf.Max(_burst, _pulse), 0f, 1f);
        }

        private void UpdateSanityPulses(float dt, PlayerVitals vitals)
        {
            // While a pulse is running, no new roll is made. The pulse drops to 0 once its timer
            // runs out.
            if (_pulseTime > 0f)
            {
                _pulseTime -= dt;
                if (_pulseTime <= 0f) _pulse = 0f;
                return;
            }

            // No sanity gauge (max 0) reads as full.
            float sanity = vitals.MaxSanity > 0f ? vitals.CurrentSanity / vitals.MaxSanity : 1f;
            // The edges are reversed, so strain is 0 at sanity 0.45 or above and 1 at 0.05 or
            // below. Sanity 0.25 gives 0.5.
            float strain = Mathf.SmoothStep(SanityGlitchStart, 0.05f, sanity);
            if (strain <= 0f) return;

            float chance = Mathf.Lerp(0.1f, 0.9f, strain);
            // Scaling by dt makes this roughly "chance" pulses per second whatever the frame rate.
            // At full strain that is about 0.9 per second.
            if (_rng.Randf() < chance * dt)
            {
                _pulse = Mathf.Lerp(0.25f, 0.8f, strain) * _rng.RandfRange(0.7f, 1f);
                _pulseTime = _rng.RandfRange(0.08f, 0.1f + 0.25f * strain);
            }
        }
    }
}
