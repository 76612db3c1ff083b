/*
 * Shows and hides fire effects on the player node this is a child of, following the vitals'
 * burning flag and whether the player is dead. _Ready builds every child effect once: two looping
 * emitters, a light, an optional audio player and a one-shot steam emitter. Each frame, _Process
 * reads the vitals and switches all of these on or off together. It keeps the previous frame's
 * state so it can spot the frame the fire goes out and check water and rain. Then it fires the
 * steam burst.
 */
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Audio;

namespace Zalteno.Core.Actor.Body
{
    /// <summary>
    /// The player coated in fire. It sits on the player and shows only while
    /// <see cref="PlayerVitals.IsBurning"/> holds: additive CPU flames and
    /// rising sparks around the body, a flickering warm OmniLight3D, and the
    /// campfire loop.
    ///
    /// On quench it doesn't just stop. If the player is in water or out in
    /// the rain as the fire goes out, it puffs a one-shot cloud of steam.
    /// </summary>
    [GlobalClass]
    public sealed partial class BurnVisual : Node3D
    {
        /// <summary>
        /// Stays null when the parent is not a PlayerController; _Process then returns at once and
        /// no effect ever turns on.
        /// </summary>
        private PlayerController _body;
        /// <summary>
        /// Looked up lazily from the body's "Vitals" child in _Process rather than in _Ready.
        /// </summary>
        private PlayerVitals _vitals;
        private CpuParticles3D _flames;
        private CpuParticles3D _embers;
        private CpuParticles3D _steam;
        private OmniLight3D _light;
        private AudioStreamPlayer3D _fireAudio;
        /// <summary>
        /// Burning state from the previous frame; comparing it with the current one finds the
        /// single frame where the fire stops.
        /// </summary>
        private bool _wasBurning;
        /// <summary>
        /// Phase shift of up to 100 seconds added to the clock, so separate instances start at
        /// different points of the flicker wave.
        /// </summary>
        private float _flickerOffset;

        public override void _Ready()
        {
            _body = GetParent() as PlayerController;
            _flickerOffset = GD.Randf() * 100f;
            // Every Setup call must finish here, because _Process uses _flames, _embers, _light
            // and _steam without null checks. Only the audio player may be missing.
            SetupFlames();
            SetupEmbers();
            SetupSteam();
            SetupLight();
            SetupAudio();
        }

        private void SetupFlames()
        {
            // Vertex colour is used as albedo, so each particle's ColorRamp colour tints the
            // radial blob texture. Additive blending makes overlapping flames brighten.
            var mat = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                BlendMode = BaseMaterial3D.BlendModeEnum.Add,
                BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
                BillboardKeepScale = true,
                DisableReceiveShadows = true,
                VertexColorUseAsAlbedo = true,
                AlbedoTexture = CreateFlameBlob(
                    new Color(1f, 0.95f, 0.60f, 1f),
                    new Color(1f, 0.45f, 0.12f, 0.85f),
                    new Color(0.70f, 0.10f, 0.02f, 0f)),
            };
            // LocalCoords false emits particles in world space, so flames already in flight trail
            // behind a moving player. Emitting starts false until _Process sees burning.
            _flames = new CpuParticles3D
            {
                Name = "BurnFlames",
                Position = new Vector3(0f, 0.9f, 0f),
                Emitting = false,
                LocalCoords = false,
                Amount = 28,
                Lifetime = 0.65f,
                Mesh = new QuadMesh { Size = new Vector2(0.35f, 0.42f) },
                MaterialOverride = mat,
                EmissionShape = CpuParticles3D.EmissionShapeEnum.Box,
                EmissionBoxExtents = new Vector3(0.22f, 0.45f, 0.22f),
                Direction = Vector3.Up,
                Spread = 20f,
                Gravity = new Vector3(0f, 0.8f, 0f),
                InitialVelocityMin = 0.6f,
                InitialVelocityMax = 1.2f,
                ScaleAmountMin = 0.7f,
                ScaleAmountMax = 1.3f,
                ColorRamp = new Gradient
                {
                    Offsets = new[] { 0f, 0.2f, 0.7f, 1f },
                    Colors = new[]
                    {
                        new Color(1f, 0.95f, 0.7f, 0.9f),
                        new Color(1f, 0.65f, 0.2f, 0.95f),
                        new Color(0.9f, 0.25f, 0.05f, 0.6f),
                        new Color(0.3f, 0.05f, 0.02f, 0f),
                    },
                },
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            // MaxValue is raised to 1.5 before adding points; with the default maximum of 1, the
            // 1.2 peak would be clamped.
            var curve = new Curve { MaxValue = 1.5f };
            curve.AddPoint(new Vector2(0f, 0.4f));
            curve.AddPoint(new Vector2(0.4f, 1.2f));
            // Over a flame's life its size starts at 0.4, swells to 1.2 at 40% of the lifetime,
            // and shrinks to 0.2 at the end. These factors multiply the random 0.7–1.3 scale.
            curve.AddPoint(new Vector2(1f, 0.2f));
            _flames.ScaleAmountCurve = curve;
            AddChild(_flames);
        }

        private void SetupEmbers()
        {
            var mat = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                BlendMode = BaseMaterial3D.BlendModeEnum.Add,
                BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
                BillboardKeepScale = true,
                DisableReceiveShadows = true,
                VertexColorUseAsAlbedo = true,
                AlbedoTexture = CreateFlameBlob(
                    new Color(1f, 1f, 0.8f, 1f),
                    new Color(1f, 0.6f, 0.15f, 0.9f),
                    new Color(0.5f, 0.1f, 0f, 0f)),
            };
            // Fewer, smaller and longer-lived particles than the flames, with a wider spread, so
            // these rise further above the body.
            _embers = new CpuParticles3D
            {
                Name = "BurnEmbers",
                Position = new Vector3(0f, 1.0f, 0f),
                Emitting = false,
                LocalCoords = false,
                Amount = 18,
                Lifetime = 1.4f,
                Mesh = new QuadMesh { Size = new Vector2(0.05f, 0.05f) },
                MaterialOverride = mat,
                EmissionShape = CpuParticles3D.EmissionShapeEnum.Box,
                EmissionBoxExtents = new Vector3(0.25f, 0.5f, 0.25f),
                Direction = Vector3.Up,
                Spread = 30f,
                Gravity = new Vector3(0f, 0.5f, 0f),
                InitialVelocityMin = 0.8f,
                InitialVelocityMax = 1.8f,
                ScaleAmountMin = 0.5f,
                ScaleAmountMax = 1.2f,
                ColorRamp = new Gradient
                {
                    Offsets = new[] { 0f, 0.4f, 1f },
                    Colors = new[]
                    {
                        new Color(1f, 0.9f, 0.4f, 1f),
                        new Color(1f, 0.4f, 0.1f, 0.8f),
                        new Color(0.4f, 0.05f, 0f, 0f),
                    },
                },
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            AddChild(_embers);
        }

        private void SetupSteam()
        {
            // Mix blending, unlike the additive fire materials, draws the steam as translucent
            // white over the scene instead of adding light.
            var mat = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                BlendMode = BaseMaterial3D.BlendModeEnum.Mix,
                BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
                BillboardKeepScale = true,
                DisableReceiveShadows = true,
                VertexColorUseAsAlbedo = true,
                AlbedoTexture = CreateSteamBlob(),
            };
            // OneShot with 0.85 explosiveness releases most of the 22 particles near the start of
            // one 1.2-second cycle. After that it stops, until _Process restarts it.
            _steam = new CpuParticles3D
            {
                Name = "SteamQuench",
                Position = new Vector3(0f, 0.8f, 0f),
                Emitting = false,
                OneShot = true,
                Explosiveness = 0.85f,
                LocalCoords = false,
                Amount = 22,
                Lifetime = 1.2f,
                Mesh = new QuadMesh { Size = new Vector2(0.45f, 0.45f) },
                MaterialOverride = mat,
                EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
                EmissionSphereRadius = 0.35f,
                Direction = Vector3.Up,
                Spread = 45f,
                Gravity = new Vector3(0f, 0.4f, 0f),
                InitialVelocityMin = 0.8f,
                InitialVelocityMax = 1.6f,
                ScaleAmountMin = 0.8f,
                ScaleAmountMax = 2.0f,
                ColorRamp = new Gradient
                {
                    Offsets = new[] { 0f, 0.2f, 0.7f, 1f },
                    Colors = new[]
                    {
                        new Color(0.9f, 0.92f, 0.95f, 0f),
                        new Color(0.9f, 0.92f, 0.95f, 0.65f),
                        new Color(0.85f, 0.88f, 0.92f, 0.35f),
                        new Color(0.8f, 0.82f, 0.85f, 0f),
                    },
                },
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            AddChild(_steam);
        }

        private void SetupLight()
        {
            // Starts hidden; _Process sets its visibility and rescales LightEnergy each burning
            // frame, so the 1.6 set here is the base value.
            _light = new OmniLight3D
            {
                Name = "BurnLight",
                Position = new Vector3(0f, 1.1f, 0f),
                LightColor = new Color(1f, 0.52f, 0.18f, 1f),
                LightEnergy = 1.6f,
                OmniRange = 4.8f,
                OmniAttenuation = 1.4f,
                ShadowEnabled = false,
                Visible = false,
            };
            AddChild(_light);
        }

        private void SetupAudio()
        {
            var stream = SampleBank.Loop("res://Assets/Audio/Ambience/campfire_loop.ogg");
            // If the loop cannot be loaded, no player is created and _fireAudio stays null.
            // _Process checks for that before playing or stopping.
            if (stream == null) return;
            _fireAudio = new AudioStreamPlayer3D
            {
                Name = "BurnAudio",
                Stream = stream,
                VolumeDb = -7f,
                MaxDistance = 14f,
                UnitSize = 2.5f,
                AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.InverseDistance,
                Bus = "Ambient",
                Autoplay = false,
            };
            AddChild(_fireAudio);
        }

        public override void _Process(double delta)
        {
            // Leaves _wasBurning untouched while the body is missing or freed.
            if (_body == null || !GodotObject.IsInstanceValid(_body)) return;

            // Retried every frame until found; while it is null, burning reads as false.
            if (_vitals == null)
                _vitals = _body.GetNodeOrNull<PlayerVitals>(Interned.Path("Vitals"));

            // A dead player counts as not burning. Dying while on fire therefore also passes
            // through the quench check below.
            bool burning = _vitals?.IsBurning == true && !_body.IsDead;

            if (burning)
            {
                float t = (float)Time.GetTicksMsec() * 0.001f + _flickerOffset;
                // Two sine waves at 14 and 26 radians per second give 0.8 ± 0.2, a range of 0.6 to
                // 1.0. With t = 0 that is 0.8, so the energy is 1.6 × 0.8 = 1.28. The light's
                // energy stays between 0.96 and 1.6.
                float flicker = 0.8f
                    + Mathf.Sin(t * 14f) * 0.12f
                    + Mathf.Sin(t * 26f) * 0.08f;
                _flames.Emitting = true;
                _embers.Emitting = true;
                _light.Visible = true;
                _light.LightEnergy = 1.6f * flicker;
                // Only starts the loop when it is not already playing; calling Play every frame
                // would restart it from the beginning.
                if (_fireAudio != null && !_fireAudio.Playing) _fireAudio.Play();
            }
            else
            {
                _flames.Emitting = false;
                _embers.Emitting = false;
                _light.Visible = false;
                // Runs on every non-burning frame, so the fire effects stay off no matter what
                // turned them on.
                if (_fireAudio != null && _fireAudio.Playing) _fireAudio.Stop();
                // True only on the first frame after burning ends, because _wasBurning is updated
                // after this check.
                if (_wasBurning)
                {
                    // Gone out THIS tick — if something quenched it rather
                    // than the fuel running dry, say so.
                    if (_vitals?.IsInWater == true || (_vitals?.RainExposure ?? 0f) > 0.05f)
                    {
                        // Restart resets the one-shot emitter, so a second quench can produce a
                        // fresh burst even if the last one has not finished. The emitter is then
                        // set to emit again.
                        _steam.Restart();
                        _steam.Emitting = true;
                    }
                }
            }
            // Must stay after the quench check, or the transition frame would never be seen.
            _wasBurning = burning;
        }

        /// <summary>
        /// Radial fill from the centre (0.5, 0.5) to the right edge makes a round 48×48 blob.
        /// Texels outside that radius take the outer colour, so a transparent outer colour gives
        /// soft, round edges.
        /// </summary>
        private static GradientTexture2D CreateFlameBlob(Color inner, Color mid, Color outer)
        {
            return new GradientTexture2D
            {
                Width = 48, Height = 48,
                Fill = GradientTexture2D.FillEnum.Radial,
                FillFrom = new Vector2(0.5f, 0.5f), FillTo = new Vector2(1f, 0.5f),
                Gradient = new Gradient { Offsets = new[] { 0f, 0.45f, 1f }, Colors = new[] { inner, mid, outer } },
            };
        }

        /// <summary>
        /// Same radial layout as the flame blob, but pure white with alpha falling from 0.85 to 0.
        /// The particles' ColorRamp supplies the grey tint and fade.
        /// </summary>
        private static GradientTexture2D CreateSteamBlob()
        {
            return new GradientTexture2D
            {
                Width = 48, Height = 48,
                Fill = GradientTexture2D.FillEnum.Radial,
                FillFrom = new Vector2(0.5f, 0.5f), FillTo = new Vector2(1f, 0.5f),
                Gradient = new Gradient
                {
                    Offsets = new[] { 0f, 0.35f, 0.8f, 1f },
                    Colors = new[]
                    {
                        new Color(1f, 1f, 1f, 0.85f), new Color(1f, 1f, 1f, 0.5f),
                        new Color(1f, 1f, 1f, 0.15f), new Color(1f, 1f, 1f, 0f),
                    },
                },
            };
        }
    }
}
