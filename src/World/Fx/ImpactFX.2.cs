/*
 * Spawns short-lived visual effects, thrown debris and camera shake for impacts and explosions in
 * a Godot scene. Each one-shot particle, light or mesh effect goes through Host, which parents a
 * fresh node at the scene root and frees it on a timer shortly after the effect's life.
 * EnsureResources builds the shared meshes, materials, ramps and curves on first use. Explosion
 * composes the other effects, throws shrapnel through Throw and schedules CookOff blasts on
 * scene-tree timers, while LingeringFire and LingeringSmoke attach longer effects to a given
 * parent. ChunkPiece simulates each thrown piece per frame under a static live-count cap, and
 * CameraShake accumulates shake in a single node; every public entry point returns early in
 * headless launches.
 */
using Godot;
using System.Collections.Generic;
using Zalteno.Core.App;
using Zalteno.Core.Audio;

namespace Zalteno.Core.World.Fx
{
    /// <summary>
    /// Ad-hoc one-shot VFX builder. One-shot effects spawn under a throwaway host
    /// that frees itself once the longest effect has played out.
    /// </summary>
    public static class ImpactFX
    {
        /// <summary>
        /// Shared resources, built once by EnsureResources and reused by every effect; materials
        /// that get animated are duplicated per use rather than changed here.
        /// </summary>
        private static QuadMesh _puffMesh;
        private static BoxMesh _sparkMesh;
        private static SphereMesh _waveMesh;
        private static SphereMesh _coreMesh;
        private static StandardMaterial3D _coreMat;
        private static StandardMaterial3D _smokeMat;
        private static StandardMaterial3D _fireMat;
        private static StandardMaterial3D _sparkMat;
        private static ShaderMaterial _waveMat;
        /// <summary>
        /// The ramps and curves are shared as they are, and no code here changes them after
        /// creation.
        /// </summary>
        private static Gradient _fireRamp;
        private static Gradient _sparkRamp;
        private static Curve _grow;
        private static Curve _shrink;

        /// <summary>
        /// Builds every shared mesh, material, ramp and curve on the first call. Every entry point
        /// that uses these resources calls it first, either directly or through Host.
        /// </summary>
        private static void EnsureResources()
        {
            // _puffMesh is assigned first, so it serves as the built flag for the whole set.
            if (_puffMesh != null) return;

            // A unit quad, so each particle's scale is its puff size in world units.
            _puffMesh = new QuadMesh { Size = Vector2.One };
            // One noise puff texture, shared by the smoke material and the fire material below.
            var puff = Billow();

            // A thin, tall stick; the emitters that use it set ParticleFlagAlignY so each spark
            // points along its own velocity.
            _sparkMesh = new BoxMesh { Size = new Vector3(0.022f, 0.26f, 0.022f) };

            // A unit-radius sphere, so the scale Shockwave sets is the wave's radius in world
            // units.
            _waveMesh = new SphereMesh { Radius = 1.0f, Height = 2.0f, RadialSegments = 48, Rings = 24 };

            // Camera-facing round puffs. Alpha-blended and depth-tested, so smoke and
            // dust meet solid cover cleanly.
            _smokeMat = new StandardMaterial3D
            {
                AlbedoTexture = puff,
                VertexColorUseAsAlbedo = true,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
                BillboardKeepScale = true,
                Roughness = 1.0f,
                SpecularMode = BaseMaterial3D.SpecularModeEnum.Disabled,
                ProximityFadeEnabled = true,
                ProximityFadeDistance = 0.6f,
                DisableReceiveShadows = true,
                RenderPriority = 2,
            };

            // Uses the same puff as smoke but is additive and unshaded. The albedo above 1
            // multiplies the ramp's vertex colours, so fire renders brighter than its ramp values.
            _fireMat = new StandardMaterial3D
            {
                AlbedoTexture = puff,
                AlbedoColor = new Color(2.6f, 2.6f, 2.6f),
                VertexColorUseAsAlbedo = true,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                BlendMode = BaseMaterial3D.BlendModeEnum.Add,
                BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
                BillboardKeepScale = true,
                ProximityFadeEnabled = true,
                ProximityFadeDistance = 0.4f,
                DisableReceiveShadows = true,
                RenderPriority = 2,
            };

            // Additive and unshaded so sparks and fire read against the sun instead of in
            // its shadow.
            _sparkMat = new StandardMaterial3D
            {
                AlbedoColor = new Color(4.0f, 4.0f, 4.0f),
                VertexColorUseAsAlbedo = true,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                BlendMode = BaseMaterial3D.BlendModeEnum.Add,
                DisableReceiveShadows = true,
                RenderPriority = 2,
            };

            // HDR albedo so the bloom picks it up.
            _coreMesh = new SphereMesh { Radius = 1.0f, Height = 2.0f, RadialSegments = 16, Rings = 8 };
            // A template only: HotCore duplicates it for each blast because it tweens the alpha of
            // its own copy.
            _coreMat = new StandardMaterial3D
            {
                AlbedoColor = new Color(6.0f, 5.0f, 3.6f),
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                BlendMode = BaseMaterial3D.BlendModeEnum.Add,
                ProximityFadeEnabled = true,
                ProximityFadeDistance = 0.8f,
                DisableReceiveShadows = true,
                RenderPriority = 2,
            };

            // The owning tween drives the shader's progress.
            _waveMat = new ShaderMaterial { Shader = GD.Load<Shader>("res://Assets/Shaders/Fx/Shockwave.gdshader") };

            // Fire colour over a particle's life: near-white at birth, orange by 15%, red-brown
            // and about a third opaque by 75%, and fully transparent at the end.
            _fireRamp = new Gradient
            {
                Offsets = new float[] { 0.0f, 0.15f, 0.45f, 0.75f, 1.0f },
                Colors = new Color[]
                {
                    new Color(1.0f, 0.95f, 0.75f, 1.0f),
                    new Color(1.0f, 0.7f, 0.25f, 1.0f),
                    new Color(0.95f, 0.32f, 0.06f, 0.8f),
                    new Color(0.35f, 0.08f, 0.02f, 0.35f),
                    new Color(0.0f, 0.0f, 0.0f, 0.0f),
                }
            };

            // Spark colour over life: pale at birth, orange by 30%, then fading to a transparent
            // dark red.
            _sparkRamp = new Gradient
            {
                Offsets = new float[] { 0.0f, 0.3f, 1.0f },
                Colors = new Color[]
                {
                    new Color(1.0f, 0.95f, 0.8f, 1.0f),
                    new Color(1.0f, 0.6f, 0.2f, 1.0f),
                    new Color(0.6f, 0.1f, 0.0f, 0.0f),
                }
            };

            // Scale over life for puffs. It starts at 35% of the particle's scale, reaches 80% a
            // quarter of the way through and full size at the end, so smoke and fire billow
            // outward.
            _grow = new Curve();
            _grow.AddPoint(new Vector2(0.0f, 0.35f), 0.0f, 0.0f, Curve.TangentMode.Free, Curve.TangentMode.Free);
            _grow.AddPoint(new Vector2(0.25f, 0.8f), 0.0f, 0.0f, Curve.TangentMode.Free, Curve.TangentMode.Free);
            _grow.AddPoint(new Vector2(1.0f, 1.0f), 0.0f, 0.0f, Curve.TangentMode.Free, Curve.TangentMode.Free);

            // Scale over life that falls linearly from full size to 20%; sparks and embers use it.
            _shrink = new Curve();
            _shrink.AddPoint(new Vector2(0.0f, 1.0f), 0.0f, 0.0f, Curve.TangentMode.Free, Curve.TangentMode.Free);
            _shrink.AddPoint(new Vector2(1.0f, 0.2f), 0.0f, 0.0f, Curve.TangentMode.Free, Curve.TangentMode.Free);
        }

        /// <summary>
        /// Builds a new single-colour ramp on each call. Alpha fades in from 0 to the given alpha
        /// over the first 15% of life, then back to 0 at the end. With alpha 0.55, a puff peaks at
        /// 0.55 at 15% and is at about 0.28 halfway from there to death.
        /// </summary>
        private static Gradient Fade(Color colour, float alpha)
        {
            return new Gradient
            {
                Offsets = new float[] { 0.0f, 0.15f, 1.0f },
                Colors = new Color[]
                {
                    new Color(colour.R, colour.G, colour.B, 0.0f),
                    new Color(colour.R, colour.G, colour.B, alpha),
                    new Color(colour.R, colour.G, colour.B, 0.0f),
                }
            };
        }

        /// <summary>
        /// Throws a one-shot burst of spark sticks from at, aimed along direction within spread
        /// degrees. Each spark starts at 35% to 100% of speed and is pulled down by gravity of 14
        /// units per second squared. A count below 1 is raised to 1.
        /// </summary>
        public static void Sparks(Vector3 at, Vector3 direction, int count, float speed, float spread = 55f, float life = 0.45f)
        {
            // Host returns null when headless or when there is no scene root; nothing is spawned
            // in either case.
            var host = Host(at, life);
            if (host == null) return;

            // No Explosiveness is set here, so Emit applies 0.95 and nearly all sparks leave at
            // once; it also forces one-shot mode and turns off shadows.
            Emit(host, new CpuParticles3D
            {
                Name = "Sparks",
                Mesh = _sparkMesh,
                MaterialOverride = _sparkMat,
                Amount = Mathf.Max(1, count),
                Lifetime = life,
                Randomness = 0.5f,
                Direction = Aim(direction),
                Spread = spread,
                InitialVelocityMin = speed * 0.35f,
                InitialVelocityMax = speed,
                Gravity = new Vector3(0.0f, -14.0f, 0.0f),
                DampingMin = 1.0f,
                DampingMax = 3.0f,
                ParticleFlagAlignY = true,
                ScaleAmountMin = 0.5f,
                ScaleAmountMax = 1.3f,
                ScaleAmountCurve = _shrink,
                ColorRamp = _sparkRamp
            });
        }

        /// <summary>
        /// Emits a one-shot cloud of camera-facing puffs tinted by colour, fading through Fade.
        /// rise is the vertical gravity: the default -0.6 lets dust sink, and a positive value
        /// makes it climb. Damping is 1.2 to 2 times speed, so every puff stops within about 0.83 s
        /// whatever speed is passed. size scales both the puffs (60% to 120%) and the emission
        /// sphere (15%).
        /// </summary>
        public static void Dust(Vector3 at, Vector3 direction, Color colour, float size, int count = 6,
                                float life = 1.2f, float speed = 1.5f, float rise = -0.6f, float alpha = 0.55f)
        {
            var host = Host(at, life);
            if (host == null) return;

            // Dust sets no explosiveness, so Emit raises it to 0.95.
            Emit(host, new CpuParticles3D
            {
                Name = "Dust",
                Mesh = _puffMesh,
                MaterialOverride = _smokeMat,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Amount = Mathf.Max(1, count),
                Lifetime = life,
                Randomness = 0.4f,
                EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
                EmissionSphereRadius = size * 0.15f,
                Direction = Aim(direction),
                Spread = 40.0f,
                InitialVelocityMin = speed * 0.3f,
                InitialVelocityMax = speed,
                Gravity = new Vector3(0.0f, rise, 0.0f),
                DampingMin = speed * 1.2f,
                DampingMax = speed * 2.0f,
                AngleMin = 0.0f,
                AngleMax = 360.0f,
                AngularVelocityMin = -40.0f,
                AngularVelocityMax = 40.0f,
                ScaleAmountMin = size * 0.6f,
                ScaleAmountMax = size * 1.2f,
                ScaleAmountCurve = _grow,
                ColorRamp = Fade(colour, alpha)
            });
        }

        /// <summary>
        /// Emits a one-shot ball of additive fire puffs. Spread 180 sends them in every direction;
        /// damping slows them, then they drift upward under gravity of size × lift. Speeds, damping
        /// and scales are all proportional to size: size 3.4 gives speeds of 2.72 to 7.48 and
        /// scales of 1.53 to 2.89.
        /// </summary>
        public static void Fireball(Vector3 at, float size, float life = 0.9f, int amount = 18, float lift = 1.4f)
        {
            var host = Host(at, life);
            if (host == null) return;

            // Explosiveness is set to 0.9, which is above zero, so Emit keeps it instead of
            // applying 0.95.
            Emit(host, new CpuParticles3D
            {
                Name = "Fireball",
                Mesh = _puffMesh,
                MaterialOverride = _fireMat,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Amount = amount,
                Lifetime = life,
                Explosiveness = 0.9f,
                Randomness = 0.5f,
                EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
                EmissionSphereRadius = size * 0.2f,
                Direction = Vector3.Up,
                Spread = 180.0f,
                InitialVelocityMin = size * 0.8f,
                InitialVelocityMax = size * 2.2f,
                Gravity = new Vector3(0.0f, size * lift, 0.0f),
                DampingMin = size * 2.0f,
                DampingMax = size * 3.5f,
                AngleMin = 0.0f,
                AngleMax = 360.0f,
                AngularVelocityMin = -90.0f,
                AngularVelocityMax = 90.0f,
                ScaleAmountMin = size * 0.45f,
                ScaleAmountMax = size * 0.85f,
                ScaleAmountCurve = _grow,
                ColorRamp = _fireRamp
            });
        }

        /// <summary>
        /// Draws a bright additive sphere that grows from 30% of radius to full radius with an expo
        /// ease-out while its alpha falls to zero, both over seconds. The host frees it 0.3 s
        /// later.
        /// </summary>
        public static void HotCore(Vector3 at, float radius, float seconds = 0.28f)
        {
            var host = Host(at, seconds);
            if (host == null) return;

            // A copy for this blast, so tweening its alpha does not fade other cores that use the
            // shared template.
            var material = (StandardMaterial3D)_coreMat.Duplicate();
            var core = new MeshInstance3D
            {
                Name = "HotCore",
                Mesh = _coreMesh,
                MaterialOverride = material,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Scale = Vector3.One * radius * 0.3f
            };
            host.AddChild(core);

            // A parallel tween, so scale and alpha run together rather than one after the other.
            // It is created on the host and stops when the host is freed.
            var tween = host.CreateTween().SetParallel(true);
            tween.TweenProperty(core, "scale", Vector3.One * radius, seconds)
                 .SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Expo);
            // "albedo_color:a" addresses only the alpha channel of the colour property.
            tween.TweenProperty(material, "albedo_color:a", 0.0f, seconds)
                 .SetEase(Tween.EaseType.In).SetTrans(Tween.TransitionType.Quad);
        }

        /// <summary>
        /// Adds a point light without shadows whose energy falls to zero over seconds with an expo
        /// ease-out, so most of the light is gone early.
        /// </summary>
        public static void Flash(Vector3 at, Color colour, float energy, float range, float seconds)
        {
            var host = Host(at, seconds);
            if (host == null) return;

            var light = new OmniLight3D
            {
                Name = "Flash",
                LightColor = colour,
                LightEnergy = energy,
                OmniRange = range,
                OmniAttenuation = 1.6f,
                ShadowEnabled = false
            };
            host.AddChild(light);
            host.CreateTween().TweenProperty(light, "light_energy", 0.0f, seconds)
                .SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Expo);
        }

        /// <summary>
        /// Adds a sphere with its own copy of the shockwave shader. The sphere expands from a scale
        /// of 0.3 to radius over seconds, and the shader's progress parameter is tweened to 1 on
        /// the same clock. strength scales the shader's strength from a base of 0.035, so 0.5 gives
        /// 0.0175.
        /// </summary>
        public static void Shockwave(Vector3 at, float radius, float seconds = 0.6f, float strength = 1.0f)
        {
            var host = Host(at, seconds);
            if (host == null) return;

            // Copied so each wave has its own strength and progress.
            var material = (ShaderMaterial)_waveMat.Duplicate();
            material.SetShaderParameter("strength", 0.035f * strength);
            var wave = new MeshInstance3D
            {
                Name = "Shockwave",
                Mesh = _waveMesh,
                MaterialOverride = material,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Scale = Vector3.One * 0.3f
            };
            host.AddChild(wave);

            var tween = host.CreateTween().SetParallel(true);
            tween.TweenProperty(wave, "scale", Vector3.One * radius, seconds)
                 .SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic);
            tween.TweenProperty(material, "shader_parameter/progress", 1.0f, seconds);
        }

        /// <summary>
        /// Builds a full explosion from the other effects: a hot core, two lights, two fireballs,
        /// two spark bursts, shrapnel, two debris sprays, two shockwaves, three dust and smoke
        /// layers, a sound, camera shake and delayed cook-off blasts. paint tints the shrapnel and
        /// defaults to a dark grey.
        /// </summary>
        public static void Explosion(Vector3 at, float size = 1.0f, Color? paint = null)
        {
            // Checked here as well as inside each effect, so no cook-off timers or sound start
            // when headless.
            if (LaunchOptions.Headless) return;

            // Clamped to 0.3..4, so a size of 5 behaves as 4; every amount below scales with this
            // value.
            size = Mathf.Clamp(size, 0.3f, 4.0f);
            // A ground-level anchor for the ground dust, dirt debris and the large shockwave: 0.3
            // below the blast.
            var ground = at - Vector3.Up * 0.3f;
            var runtime = WorldRuntime.Current;
            // The anchor is lowered to 0.1 above the terrain when that is lower. With at.Y 5 and
            // terrain at 2, ground.Y becomes min(4.7, 2.1) = 2.1. A blast below the terrain keeps
            // at.Y - 0.3.
            if (runtime != null)
                ground.Y = Mathf.Min(ground.Y, runtime.HeightAt(at.X, at.Z) + 0.1f);

            HotCore(at, 2.6f * size, 0.28f);
            // Two lights: a short, strong white-yellow flash, and a weaker orange glow that lasts
            // 2.2 s.
            Flash(at + Vector3.Up * 0.5f, new Color(1.0f, 0.85f, 0.6f), 40.0f * size, 30.0f * size, 0.25f);
            Flash(at + Vector3.Up * 1.0f, new Color(1.0f, 0.55f, 0.22f), 14.0f * size, 24.0f * size, 2.2f);
            // Two fireballs: a large, fast one at the centre, and a smaller, longer-lived one 1.2
            // × size higher that rises faster with lift 2.4.
            Fireball(at, 3.4f * size, 1.0f, 24, 1.4f);
            Fireball(at + Vector3.Up * 1.2f * size, 2.6f * size, 1.8f, 16, 2.4f);
            // A fast spark burst and a slower, longer one. Counts scale with size and are rounded,
            // so size 1.2 gives 96 and 48 sparks.
            Sparks(at, Vector3.Up, Mathf.RoundToInt(80.0f * size), 22.0f * size, 85.0f, 1.3f);
            Sparks(at, Vector3.Up, Mathf.RoundToInt(40.0f * size), 7.0f * size, 75.0f, 3.0f);
            // Shrapnel speed grows with the square root of size, so doubling size raises speed by
            // about 41%. Size 1.2 throws 11 pieces at up to about 15.3.
            Shrapnel(at, Vector3.Up, Mathf.RoundToInt(9.0f * size), 14.0f * Mathf.Sqrt(size), size,
                     paint ?? new Color(0.22f, 0.22f, 0.23f), true);
            DebrisFX.Spawn(DebrisFX.Material.Metal, at, Vector3.Up, 3.0f, 1.6f * size, default, 1.0f);
            DebrisFX.Spawn(DebrisFX.Material.Dirt, ground, Vector3.Up, 3.0f, 1.3f * size, default, 1.0f);
            // A wide wave at ground level at full strength, and a smaller one at the blast centre
            // at half strength.
            Shockwave(ground, 16.0f * size, 0.8f, 1.0f);
            Shockwave(at, 8.0f * size, 0.9f, 0.5f);
            // Three layers: light ground dust that is thrown fast and rises slowly, dark smoke
            // that climbs strongly for 6 s, and a larger, higher cloud that lasts 8 s.
            Dust(ground, Vector3.Up, new Color(0.55f, 0.5f, 0.43f), 3.5f * size, 22, 3.0f, 9.0f * size, 0.2f, 0.5f);
            Dust(at + Vector3.Up * 0.8f, Vector3.Up, new Color(0.08f, 0.07f, 0.065f), 4.5f * size, 20, 6.0f, 3.5f * size, 1.8f, 0.85f);
            Dust(at + Vector3.Up * 3.0f * size, Vector3.Up, new Color(0.12f, 0.11f, 0.1f), 6.0f * size, 10, 8.0f, 1.5f * size, 1.2f, 0.6f);
            // Volume in dB follows size. LinearToDb(1) is 0; size 2 gives about +6.02, clamped to
            // +6; size 0.5 gives about -6.02, clamped to -6.
            Sfx.Play(SfxCue.Explosion, at, Mathf.Clamp(Mathf.LinearToDb(size), -6.0f, 6.0f));
            // Shake reaches 55 units per unit of size; a camera farther away than that feels
            // nothing.
            Shake(at, 1.2f * size, 55.0f * size);
            CookOff(at, size);
        }

        // A few smaller secondary blasts scattered around the first over the next seconds.
        private static void CookOff(Vector3 at, float size)
        {
            // The timers come from the scene tree itself, so the blasts fire even though no node
            // owns them. Without a SceneTree main loop, nothing is scheduled.
            var tree = Engine.GetMainLoop() as SceneTree;
            if (tree == null) return;

            // The integer overload includes both ends, giving 2, 3 or 4 blasts.
            var count = GD.RandRange(2, 4);
            for (var i = 0; i < count; i++)
            {
                // Each blast gets its own delay of 0.4 to 2.8 s and an offset of up to ±1.2 × size
                // sideways and 0 to 0.8 × size upward.
                var delay = (float)GD.RandRange(0.4, 2.8);
                var where = at + new Vector3((float)GD.RandRange(-1.2, 1.2),
                                             (float)GD.RandRange(0.0, 0.8),
                                             (float)GD.RandRange(-1.2, 1.2)) * size;
                // where is declared inside the loop, so each callback captures its own position.
                // Each secondary blast reuses the same effects at a smaller scale, with a fixed
                // -10 dB sound.
                tree.CreateTimer(delay).Timeout += () =>
                {
                    HotCore(where, 1.0f * size, 0.18f);
                    Flash(where, new Color(1.0f, 0.6f, 0.25f), 9.0f * size, 12.0f * size, 0.5f);
                    Fireball(where, 1.4f * size, 0.7f, 10, 1.4f);
                    Sparks(where, Vector3.Up, Mathf.RoundToInt(30.0f * size), 12.0f * size, 80.0f, 0.9f);
                    Sfx.Play(SfxCue.Explosion, where, -10.0f);
                    Shake(where, 0.25f * size, 25.0f * size);
                };
            }
        }

        /// <summary>
        /// Attaches a continuous smoke emitter to parent at offset, so the emitter follows parent.
        /// It emits for seconds and is freed once its last puffs have died.
        /// </summary>
        public static void LingeringSmoke(Node3D parent, Vector3 offset, float seconds, float size = 1.0f)
        {
            if (LaunchOptions.Headless || !parent.IsInsideTree()) return;
            EnsureResources();

            var smoke = new CpuParticles3D
            {
                Name = "WreckSmoke",
                Mesh = _puffMesh,
                MaterialOverride = _smokeMat,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Position = offset,
                Amount = 24,
                Lifetime = 4.5,
                Randomness = 0.4f,
                EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
                EmissionSphereRadius = 0.6f * size,
                Direction = Vector3.Up,
                Spread = 12.0f,
                InitialVelocityMin = 1.0f,
                InitialVelocityMax = 2.0f,
                Gravity = new Vector3(0.35f, 0.5f, 0.15f),
                AngleMin = 0.0f,
                AngleMax = 360.0f,
                AngularVelocityMin = -20.0f,
                AngularVelocityMax = 20.0f,
                ScaleAmountMin = 1.6f * size,
                ScaleAmountMax = 3.0f * size,
                ScaleAmountCurve = _grow,
                ColorRamp = Fade(new Color(0.09f, 0.085f, 0.08f), 0.6f)
            };
            // Added to parent rather than to a host, so it is freed together with parent if parent
            // goes first; the timer callbacks check validity for that case.
            parent.AddChild(smoke);
            smoke.Emitting = true;

            var tree = parent.GetTree();
            // Stops emitting after seconds; puffs already alive play out.
            tree.CreateTimer(seconds).Timeout += () =>
            {
                if (GodotObject.IsInstanceValid(smoke)) smoke.Emitting = false;
            };
            // Frees the emitter after seconds plus the 4.5 s particle lifetime plus a 0.5 s
            // margin, so seconds 10 frees it at 15 s.
            tree.CreateTimer(seconds + 4.5f + 0.5f).Timeout += () =>
            {
                if (GodotObject.IsInstanceValid(smoke)) smoke.QueueFree();
            };
        }

        /// <summary>
        /// Adds camera shake scaled by the camera's distance from at. Falloff is 1 at the point and
        /// 0 at radius, and it is squared. With radius 55, distance 20 and strength 1.2, falloff is
        /// about 0.636, and the added trauma is about 1.2 × 0.405 ≈ 0.49.
        /// </summary>
        public static void Shake(Vector3 at, float strength, float radius)
        {
            if (LaunchOptions.Headless) return;
            var root = (Engine.GetMainLoop() as SceneTree)?.Root;
            // Only the root viewport's current 3D camera is shaken.
            var camera = root?.GetViewport()?.GetCamera3D();
            if (camera == null) return;

            var distance = camera.GlobalPosition.DistanceTo(at);
            // radius is floored at 0.1 so the division cannot be by zero. A camera at or beyond
            // radius gets a falloff of 0, and nothing is added.
            var falloff = 1.0f - Mathf.Clamp(distance / Mathf.Max(radius, 0.1f), 0.0f, 1.0f);
            if (falloff > 0.0f) CameraShake.Add(root, camera, strength * falloff * falloff);
        }

        /// <summary>
        /// Final setup shared by the one-shot emitters: one-shot mode, no shadows, and
        /// explosiveness 0.95 unless the caller set a positive value. Restart runs after the
        /// emitter is added to the tree, so the burst starts fresh before Emitting is turned on.
        /// </summary>
        private static void Emit(Node3D host, CpuParticles3D particles)
        {
            particles.OneShot = true;
            if (particles.Explosiveness <= 0.0f) particles.Explosiveness = 0.95f;
            particles.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            host.AddChild(particles);
            particles.Restart();
            particles.Emitting = true;
        }

        /// <summary>
        /// Normalises direction, falling back to straight up when its length is below 0.01 (length
        /// squared 0.0001), so a zero vector never reaches an emitter.
        /// </summary>
        private static Vector3 Aim(Vector3 direction)
        {
            return direction.LengthSquared() > 0.0001f ? direction.Normalized() : Vector3.Up;
        }

        /// <summary>
        /// Creates the throwaway parent for one one-shot effect: a node at the scene root, placed
        /// at at. A scene-tree timer frees it life + 0.3 s later, together with its emitters,
        /// lights and tweens. Before returning a host, it builds the shared resources.
        /// </summary>
        private static Node3D Host(Vector3 at, float life)
        {
            if (LaunchOptions.Headless) return null;
            var tree = Engine.GetMainLoop() as SceneTree;
            var root = tree?.Root;
            if (root == null) return null;

            EnsureResources();

            var host = new Node3D { Name = "ImpactFX" };
            // Added before GlobalPosition is set, so the position is applied while the node is
            // already under the root.
            root.AddChild(host);
            host.GlobalPosition = at;
            // The extra 0.3 s lets the last particles and tweens finish before the host goes;
            // anything longer than life is cut off with it.
            tree.CreateTimer(life + 0.3f).Connect(
                SceneTreeTimer.SignalName.Timeout, Callable.From((System.Action)host.QueueFree));
            return host;
        }

        // -------------------------------------------------------------- lingering fire

        private const int FlameFrames = 4;
        /// <summary>
        /// Flame resources for LingeringFire and for burning chunks, built once by
        /// EnsureFlameResources.
        /// </summary>
        private static QuadMesh _flameMesh;
        private static StandardMaterial3D _flameMat;
        private static Gradient _flameRamp;
        private static Curve _flameCurve;

        /// <summary>
        /// Builds the flame quad, the atlas material, the ramp and the scale curve on first use. It
        /// calls EnsureResources first because the fire effects also use the shared spark and smoke
        /// resources.
        /// </summary>
        private static void EnsureFlameResources()
        {
            if (_flameMesh != null) return;
            EnsureResources();

            // Four flame poses on one horizontal strip; each particle holds one for its
            // whole life, so they read as different licks of flame rather than one
            // thing scaling.
            _flameMesh = new QuadMesh
            {
                // Tall and narrow reads as flame; a square quad reads as an explosion.
                Size = new Vector2(0.6f, 1.2f),
                CenterOffset = new Vector3(0.0f, 0.45f, 0.0f),
            };
            // The atlas holds FlameFrames columns in one row. Flames sets animation speed to zero,
            // so each particle's random anim offset picks one pose and keeps it.
            _flameMat = new StandardMaterial3D
            {
                AlbedoTexture = FlameAtlas(),
                AlbedoColor = new Color(2.2f, 2.2f, 2.2f),
                VertexColorUseAsAlbedo = true,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                BlendMode = BaseMaterial3D.BlendModeEnum.Add,
                BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
                BillboardKeepScale = true,
                ParticlesAnimHFrames = FlameFrames,
                ParticlesAnimVFrames = 1,
                ParticlesAnimLoop = false,
                ProximityFadeEnabled = true,
                ProximityFadeDistance = 0.3f,
                DisableReceiveShadows = true,
            };

            // Alpha starts at 0, so a new flame fades in over the first 7% of its life instead of
            // popping in.
            _flameRamp = new Gradient
            {
                // Hot core at the base, drops to orange through the middle, then
                // bleeds to a red-black tip.
                Offsets = new float[] { 0.0f, 0.07f, 0.30f, 0.65f, 1.0f },
                Colors = new Color[]
                {
                    new Color(1.0f, 0.85f, 0.55f, 0.0f),
                    new Color(1.0f, 0.82f, 0.45f, 1.0f),
                    new Color(1.0f, 0.52f, 0.13f, 0.95f),
                    new Color(0.8f, 0.20f, 0.04f, 0.55f),
                    new Color(0.2f, 0.03f, 0.00f, 0.0f),
                }
            };

            // Flame scale over life: 45% at birth, full size at 20%, then shrinking to 30% at
            // death.
            _flameCurve = new Curve();
            _flameCurve.AddPoint(new Vector2(0.0f, 0.45f), 0.0f, 0.0f, Curve.TangentMode.Free, Curve.TangentMode.Free);
            _flameCurve.AddPoint(new Vector2(0.2f, 1.00f), 0.0f, 0.0f, Curve.TangentMode.Free, Curve.TangentMode.Free);
            _flameCurve.AddPoint(new Vector2(1.0f, 0.30f), 0.0f, 0.0f, Curve.TangentMode.Free, Curve.TangentMode.Free);
        }

        /// <summary>
        /// A burning piece of wreckage: flame columns, embers, smoke and a flickering
        /// warm light, all under one group that shrinks over the given time and then
        /// frees itself.
        /// </summary>
        public static void LingeringFire(Node3D parent, Vector3 offset, float seconds,
                                         float size = 1.0f, Vector3? spread = null)
        {
            if (LaunchOptions.Headless || !parent.IsInsideTree()) return;
            EnsureFlameResources();

            // extent sizes the burning area. It sets where the columns go, the emitter boxes and
            // the heights; the default is 0.9 × 0.6 × 2.0.
            var extent = spread ?? new Vector3(0.9f, 0.6f, 2.0f);

            // Three columns, each jittered, so the part does not read as one flame.
            var fire = new UprightRig { Name = "WreckFire", Position = offset };
            // The rig is a child of parent, so it follows parent's position, and UprightRig strips
            // pitch and roll each frame.
            parent.AddChild(fire);
            var emitters = new List<CpuParticles3D>();
            // Seeded from the parent's instance id, so a given parent always gets the same column
            // layout.
            var rng = new RandomNumberGenerator { Seed = (ulong)parent.GetInstanceId() };
            // Column weights scale size, radius and amount; the amounts come to 32, 24 and 19 (26
            // × part, rounded, plus 6).
            foreach (var part in new[] { 1.0f, 0.7f, 0.5f })
            {
                var column = Flames(
                    new Vector3(rng.RandfRange(-0.7f, 0.7f) * extent.X,
                                extent.Y * 0.3f,
                                rng.RandfRange(-0.8f, 0.8f) * extent.Z),
                    size * part, Mathf.RoundToInt(26 * part) + 6, 0.35f * size * part);
                fire.AddChild(column);
                emitters.Add(column);
            }

            // Embers rise from a box around the base. With LocalCoords off, they stay where they
            // were emitted, so they trail behind a moving wreck.
            var embers = new CpuParticles3D
            {
                Name = "Embers",
                Mesh = _sparkMesh,
                MaterialOverride = _sparkMat,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                LocalCoords = false,
                Position = Vector3.Up * extent.Y * 0.5f,
                Amount = Mathf.RoundToInt(24 * size),
                Lifetime = 2.6f,
                Randomness = 0.6f,
                EmissionShape = CpuParticles3D.EmissionShapeEnum.Box,
                EmissionBoxExtents = new Vector3(extent.X * 0.7f, 0.2f, extent.Z * 0.7f),
                Direction = Vector3.Up,
                Spread = 30.0f,
                InitialVelocityMin = 1.5f,
                InitialVelocityMax = 4.0f,
                Gravity = new Vector3(0.4f, 0.5f, 0.2f),
                DampingMin = 0.3f,
                DampingMax = 1.0f,
                ParticleFlagAlignY = true,
                ScaleAmountMin = 0.3f,
                ScaleAmountMax = 0.7f,
                ScaleAmountCurve = _shrink,
                ColorRamp = _sparkRamp
            };
            fire.AddChild(embers);
            emitters.Add(embers);

            // Smoke starts 1.3 × size above the ember height, so it leaves from above the flames.
            var smoke = new CpuParticles3D
            {
                Name = "FireSmoke",
                Mesh = _puffMesh,
                MaterialOverride = _smokeMat,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                LocalCoords = false,
                Position = Vector3.Up * (extent.Y * 0.5f + 1.3f * size),
                Amount = Mathf.RoundToInt(18 * size),
                Lifetime = 3.0f,
                Randomness = 0.4f,
                EmissionShape = CpuParticles3D.EmissionShapeEnum.Box,
                EmissionBoxExtents = new Vector3(extent.X * 0.6f, 0.3f, extent.Z * 0.6f),
                Direction = Vector3.Up,
                Spread = 15.0f,
                InitialVelocityMin = 1.5f,
                InitialVelocityMax = 3.0f,
                Gravity = new Vector3(0.35f, 0.8f, 0.15f),
                AngleMin = 0.0f,
                AngleMax = 360.0f,
                AngularVelocityMin = -25.0f,
                AngularVelocityMax = 25.0f,
                ScaleAmountMin = 0.9f * size,
                ScaleAmountMax = 1.8f * size,
                ScaleAmountCurve = _grow,
                ColorRamp = Fade(new Color(0.05f, 0.045f, 0.04f), 0.75f)
            };
            fire.AddChild(smoke);
            emitters.Add(smoke);

            // FireLight sets its own energy every frame from Base, so the tween below dims Base
            // rather than LightEnergy.
            var light = new FireLight
            {
                Name = "WreckFireLight",
                Position = Vector3.Up * (extent.Y * 0.5f + 0.8f),
                LightColor = new Color(1.0f, 0.52f, 0.2f),
                OmniRange = 11.0f * size,
                OmniAttenuation = 1.3f,
                ShadowEnabled = false,
                Base = 4.0f * size
            };
            fire.AddChild(light);

            // All emitters start together, once the whole rig is built.
            foreach (var e in emitters) e.Emitting = true;

            // Everything dies down together over the fire's life, the light included.
            var scales = new (float min, float max)[emitters.Count];
            // The original scale ranges are captured once, so the tween multiplies these values
            // instead of compounding its own changes each frame.
            for (var i = 0; i < emitters.Count; i++)
                scales[i] = (emitters[i].ScaleAmountMin, emitters[i].ScaleAmountMax);
            // The starting light level, scaled by the same factor.
            var glow = light.Base;

            // A tween bound to the rig, so it stops if the rig is freed early along with its
            // parent.
            var tween = fire.CreateTween();
            // Drives a factor from 1 down to 0.15 over seconds with a quadratic ease-in, so the
            // fire stays close to full for most of its life and shrinks fastest near the end.
            // Halfway through, the factor is about 1 - 0.85 × 0.25 ≈ 0.79. Emitters and the light
            // are checked for validity because children can be freed separately.
            tween.TweenMethod(Callable.From((float left) =>
            {
                for (var i = 0; i < emitters.Count; i++)
                    if (GodotObject.IsInstanceValid(emitters[i]))
                    {
                        emitters[i].ScaleAmountMin = scales[i].min * left;
                        emitters[i].ScaleAmountMax = scales[i].max * left;
                    }
                if (GodotObject.IsInstanceValid(light)) light.Base = glow * left;
            }), 1f, 0.15f, seconds).SetEase(Tween.EaseType.In).SetTrans(Tween.TransitionType.Quad);
            // Runs after the dimming, because Tween steps run one after another by default.
            tween.TweenCallback(Callable.From(() =>
            {
                foreach (var e in emitters) e.Emitting = false;
            }));

            // Let the last particles play out before the group, light and all, is freed.
            tween.TweenInterval(3.5f);
            // Freeing the rig takes the emitters and the light with it. It runs 3.5 s after
            // emission stops, longer than any of its particle lifetimes (3 s at most).
            tween.TweenCallback(Callable.From(fire.QueueFree));
        }

        /// <summary>
        /// Builds one flame column at at with world-space particles, but does not add or start it.
        /// amount is raised to at least 4 and radius to at least 0.1. Anim speed 0 with offsets of
        /// 0..1 freezes each particle on one random atlas pose. Gravity pushes the licks up with a
        /// slight sideways drift.
        /// </summary>
        private static CpuParticles3D Flames(Vector3 at, float size, int amount, float radius)
        {
            return new CpuParticles3D
            {
                Name = "Flames",
                Mesh = _flameMesh,
                MaterialOverride = _flameMat,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                LocalCoords = false,
                Position = at,
                Amount = Mathf.Max(4, amount),
                Lifetime = 0.75,
                Randomness = 0.5f,
                // A wide enough source that neighbouring particles share almost nothing.
                EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
                EmissionSphereRadius = Mathf.Max(0.1f, radius),
                Direction = Vector3.Up,
                Spread = 10.0f,
                InitialVelocityMin = 0.8f,
                InitialVelocityMax = 2.2f,
                Gravity = new Vector3(0.5f, 2.8f, 0.2f),
                DampingMin = 0.5f,
                DampingMax = 1.5f,
                AngleMin = -12.0f,
                AngleMax = 12.0f,
                AnimOffsetMin = 0.0f,
                AnimOffsetMax = 1.0f,
                AnimSpeedMin = 0.0f,
                AnimSpeedMax = 0.0f,
                ScaleAmountMin = 0.55f * size,
                ScaleAmountMax = 1.1f * size,
                ScaleAmountCurve = _flameCurve,
                ColorRamp = _flameRamp
            };
        }

        /// <summary>
        /// Four licks of flame packed across one strip: a wide base tapering to a
        /// point, ragged sides, a guttering tip. Grey values carry the brightness and
        /// alpha carries the shape.
        /// </summary>
        private static ImageTexture FlameAtlas()
        {
            // Cells are 64 wide and 128 tall, matching the quad's 1:2 aspect; the frames sit side
            // by side in one row.
            const int cell = 64;
            var img = Image.CreateEmpty(cell * FlameFrames, cell * 2, false, Image.Format.Rgba8);

            // Each frame gets two noise fields: a coarse one, read along height, that leans the
            // whole lick, and a finer one that roughens its edges.
            for (var f = 0; f < FlameFrames; f++)
            {
                // Own seeds per lick, so they stop being four copies of the same flame.
                var noise = new FastNoiseLite
                {
                    Seed = 311 + f * 17,
                    Frequency = 0.9f,
                    FractalOctaves = 2,
                };
                var detail = new FastNoiseLite
                {
                    Seed = 97 + f * 31,
                    Frequency = 0.07f,
                    FractalOctaves = 3,
                };

                for (var y = 0; y < cell * 2; y++)
                {
                    // t is height up the flame, because image rows run downward: about 0.996 on
                    // the top row and about 0.004 on the bottom row.
                    var t = 1.0f - (y + 0.5f) / (cell * 2);

                    // A lean that grows with height.
                    var lean = noise.GetNoise1D(t * 2.0f) * 0.45f * t;

                    // Half-width as a fraction of the cell. Wide at the bottom,
                    // pinched to a tapering point at the top.
                    var halfWidth = 0.8f * Mathf.Pow(Mathf.Max(0f, 1.0f - t), 0.6f)
                                  * (0.55f + 0.45f * Mathf.SmoothStep(0f, 0.2f, t));

                    // The half-width above is 0.44 at the base, about 0.70 at t = 0.2 where its
                    // smoothstep reaches full, and about 0.20 at t = 0.9, so the flame swells just
                    // above the base and then tapers.
                    for (var x = 0; x < cell; x++)
                    {
                        // nx runs from about -0.98 at the left pixel to 0.98 at the right;
                        // subtracting lean shifts the flame's centre line sideways.
                        var nx = (x + 0.5f) / cell * 2.0f - 1.0f;
                        // Sampling at f × 200 + x gives each frame its own strip of the detail
                        // noise. Raggedness grows from a weight of 0.2 at the base to 0.7 at the
                        // tip.
                        var rag = detail.GetNoise2D(f * 200 + x, y) * (0.2f + 0.5f * t);
                        // lateral is 0 on the centre line and 1 at the half-width edge, plus
                        // noise; the max keeps the division finite if the width gets tiny near the
                        // top.
                        var lateral = Mathf.Abs(nx - lean) / Mathf.Max(halfWidth, 0.001f) + rag;

                        // Feathered edge, then a tip that gutters to nothing so the
                        // flame does not have a flat cap.
                        var body = 1.0f - Mathf.SmoothStep(0.5f, 1.0f, lateral);
                        // The line before keeps full opacity where lateral is under 0.5 and none
                        // past 1. This line fades the tip between t of about 0.65 and 1, with the
                        // boundary moved by the ragged noise.
                        body *= 1.0f - Mathf.SmoothStep(0.65f, 1.0f, t + rag * 0.6f);
                        // Fades the bottom 6% of height, about eight rows, so the base has no hard
                        // edge.
                        body *= Mathf.SmoothStep(0f, 0.06f, t);
                        body = Mathf.Clamp(body, 0f, 1f);

                        // Brighter at the core.
                        var core = (1.0f - Mathf.SmoothStep(0f, 0.75f, lateral)) * (1.0f - t * 0.5f);
                        // Grey runs from 0.5 at the edges to 1.0 on the core at the base. The t
                        // term in core halves the core toward the top, so a tip reaches at most
                        // 0.75.
                        var v = 0.5f + 0.5f * core;

                        img.SetPixel(f * cell + x, y, new Color(v, v, v, Mathf.Clamp(body, 0f, 1f)));
                    }
                }
            }
            // Built on the CPU once and shared by the flame material.
            return ImageTexture.CreateFromImage(img);
        }

        /// <summary>
        /// A shader-less puff mask: a radial blob roughened by two noise layers;
        /// the look of smoke or fire comes from the colour ramps and scale curves.
        /// </summary>
        private static ImageTexture Billow()
        {
            // A 128 × 128 mask for the unit puff quad.
            const int size = 128;
            var img = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);

            // Low-frequency noise bends the radial distance so the outline is lumpy; the grain
            // layer adds texture to both alpha and brightness.
            var shape = new FastNoiseLite
            {
                Seed = 4401,
                Frequency = 0.035f,
                FractalOctaves = 4,
            };
            var grain = new FastNoiseLite
            {
                Seed = 1907,
                Frequency = 0.06f,
                FractalOctaves = 3,
            };

            for (var y = 0; y < size; y++)
                for (var x = 0; x < size; x++)
                {
                    // dx and dy run from about -1 to 1, so before noise, radial is 0 at the centre
                    // and about 1.41 at the corners.
                    var dx = (x + 0.5f) / size * 2.0f - 1.0f;
                    var dy = (y + 0.5f) / size * 2.0f - 1.0f;
                    var radial = Mathf.Sqrt(dx * dx + dy * dy) + shape.GetNoise2D(x, y) * 0.3f;
                    var fine = 0.5f + 0.5f * grain.GetNoise2D(x, y);
                    // Fully opaque within radial 0.35 and transparent beyond 0.92; inside, the
                    // grain takes away up to 40% of the opacity.
                    var alpha = (1.0f - Mathf.SmoothStep(0.35f, 0.92f, radial)) * (0.6f + 0.4f * fine);
                    // Brightness is 0.75 to 1.0, so the ramps' vertex colours are only slightly
                    // darkened.
                    var value = 0.75f + 0.25f * fine;
                    img.SetPixel(x, y, new Color(value, value, value, Mathf.Clamp(alpha, 0f, 1f)));
                }

            // Mipmaps keep the puff smooth when particles are small on screen.
            img.GenerateMipmaps();
            return ImageTexture.CreateFromImage(img);
        }

        /// <summary>
        /// Keeps the fire upright, turned only with the parent's yaw, while it follows
        /// the parent's position.
        /// </summary>
        private sealed partial class UprightRig : Node3D
        {
            /// <summary>
            /// Rebuilds the global transform every frame from yaw alone. The parent's Z axis is
            /// flattened onto the ground plane and its angle taken with Atan2(x, z), so a Z along
            /// +X gives a yaw of π/2. When that axis is nearly vertical (flat length under 0.1),
            /// yaw falls back to 0. The basis is a pure rotation, so inherited scale is dropped
            /// too.
            /// </summary>
            public override void _Process(double delta)
            {
                var forward = GetParent<Node3D>().GlobalBasis.Z;
                var yaw = new Vector2(forward.X, forward.Z).LengthSquared() > 0.01f
                    ? Mathf.Atan2(forward.X, forward.Z)
                    : 0f;
                GlobalTransform = new Transform3D(new Basis(Vector3.Up, yaw), GlobalPosition);
            }
        }

        /// <summary>
        /// A light that flickers around its base energy. Flicker is the sum of three
        /// off-phase sines: a fast flutter, a slower breathing, and a surge, which
        /// reads as one unsteady source.
        /// </summary>
        private sealed partial class FireLight : OmniLight3D
        {
            /// <summary>
            /// Flicker multiplies this value every frame; LingeringFire's tween lowers it to dim
            /// the light.
            /// </summary>
            [Export] public float Base { get; set; }

            /// <summary>
            /// A random start between 0 and 10 s, so lights spawned together do not flicker in
            /// step.
            /// </summary>
            private float _time = GD.Randf() * 10f;

            public override void _Process(double delta)
            {
                _time += (float)delta;
                // 0.72 plus sines of amplitude 0.14, 0.09 and 0.05 keeps flicker between 0.44 and
                // 1.00, so energy never exceeds Base.
                var flicker = 0.72f
                            + 0.14f * Mathf.Sin(_time * 13.0f)
                            + 0.09f * Mathf.Sin(_time * 29.0f + 1.7f)
                            + 0.05f * Mathf.Sin(_time * 47.0f + 0.4f);
                LightEnergy = Base * flicker;
            }
        }

        /// <summary>
        /// Coat materials cached by their final colour and shared by every chunk of that colour;
        /// the key is the colour alone.
        /// </summary>
        private static readonly Dictionary<Color, StandardMaterial3D> _paintMats = new Dictionary<Color, StandardMaterial3D>();
        /// <summary>
        /// Mesh sets for each debris material, built once by EnsureChunkResources; Throw picks one
        /// at random for each piece.
        /// </summary>
        private static Dictionary<DebrisFX.Material, Mesh[]> _chunkMeshes;
        private static StandardMaterial3D _charMat;
        private static StandardMaterial3D _paneMat;
        // Cap on debris pieces alive at once.
        private const int MaxChunks = 96;

        // Not Terrain: the ground itself is sampled from the height map.
        private const uint LandMask = 705u;
        /// <summary>
        /// Counts ChunkPiece nodes that have been built and have not yet left the tree. Build
        /// raises it, ChunkPiece._ExitTree lowers it, and Throw stops spawning once it reaches
        /// MaxChunks.
        /// </summary>
        private static int _liveChunks;

        /// <summary>
        /// Throws metal pieces from a single point (zero extents) that last about 28 s, coated in
        /// paint that CoatFor darkens. Every metal piece trails smoke, and when burning, each piece
        /// has a 75% chance to carry flames.
        /// </summary>
        public static void Shrapnel(Vector3 at, Vector3 direction, int count, float speed, float size, Color paint, bool burning)
        {
            Throw(DebrisFX.Material.Metal, at, Vector3.Zero, direction, count, speed, size, paint, burning, 28.0f);
        }

        /// <summary>
        /// Throws debris of the given material from random points inside the box of extents around
        /// at, tinted when tint is given.
        /// </summary>
        public static void Chunks(DebrisFX.Material material, Vector3 at, Vector3 extents, Vector3 direction,
                                  int count, float speed, float size = 1.0f, Color? tint = null)
        {
            // Lifetime before fading: leaves 6 s, wood and stone 2.5 s, everything else 12 s;
            // Throw then varies each piece by ±20%.
            var lifetime = material == DebrisFX.Material.Leaves ? 6.0f
                : material is DebrisFX.Material.Wood or DebrisFX.Material.Stone ? 2.5f
                : 12.0f;
            Throw(material, at, extents, direction, count, speed, size, tint, false, lifetime);
        }

        /// <summary>
        /// Spawns up to count ChunkPiece nodes at the scene root, stopping early at the live-chunk
        /// cap, so count is a maximum.
        /// </summary>
        private static void Throw(DebrisFX.Material material, Vector3 at, Vector3 extents, Vector3 direction,
                                  int count, float speed, float size, Color? tint, bool burning, float lifetime)
        {
            if (LaunchOptions.Headless) return;
            var root = (Engine.GetMainLoop() as SceneTree)?.Root;
            if (root == null) return;

            EnsureResources();
            EnsureChunkResources();

            var aim = Aim(direction);
            var meshes = _chunkMeshes[material];
            var coat = CoatFor(material, tint);
            var metal = material == DebrisFX.Material.Metal;

            // The cap is rechecked on each pass because each Build raises the live count. With 90
            // alive and a count of 10, only 6 pieces appear.
            for (var i = 0; i < count && _liveChunks < MaxChunks; i++)
            {
                // Each direction is aim plus random jitter of up to ±0.8 per axis, renormalised,
                // which spreads the burst roughly around aim.
                var dir = (aim + new Vector3(GD.Randf() - 0.5f, GD.Randf() - 0.5f, GD.Randf() - 0.5f) * 1.6f).Normalized();
                // Never thrown into the ground.
                if (dir.Y < 0.15f)
                    dir = new Vector3(dir.X, 0.15f + GD.Randf() * 0.4f, dir.Z).Normalized();

                // The start point is uniform within the box of ±extents; Shrapnel passes zero
                // extents, so all its pieces start at at.
                var from = at + new Vector3(extents.X * (GD.Randf() * 2.0f - 1.0f),
                                            extents.Y * (GD.Randf() * 2.0f - 1.0f),
                                            extents.Z * (GD.Randf() * 2.0f - 1.0f));
                // Velocity is 40% to 100% of speed along dir, and spin is 4 to 14 radians per
                // second around a random axis.
                var piece = new ChunkPiece
                {
                    Name = "Chunk",
                    Velocity = dir * (float)GD.RandRange(speed * 0.4f, speed),
                    SpinAxis = new Vector3(GD.Randf() - 0.5f, GD.Randf() - 0.5f, GD.Randf() - 0.5f).Normalized(),
                    SpinRate = (float)GD.RandRange(4.0, 14.0),
                    Lifetime = lifetime * (float)GD.RandRange(0.8, 1.2),
                    Kind = material
                };
                // Added to the root before GlobalPosition is set; starting 0.2 along dir moves the
                // piece off the spawn point.
                root.AddChild(piece);
                piece.GlobalPosition = from + dir * 0.2f;
                // Picks a random mesh from the set. For metal, every third piece (i = 2, 5, 8 …)
                // gets the charred material, and every metal piece trails smoke.
                piece.Build(meshes[(int)(GD.Randi() % (uint)meshes.Length)],
                            metal && i % 3 == 2 ? _charMat : coat,
                            size,
                            burning && GD.Randf() < 0.75f,
                            metal);
            }
        }

        /// <summary>
        /// Builds the mesh sets for every debris material, plus the char and glass materials, once;
        /// the null check on _chunkMeshes makes later calls return at once. The dictionary is
        /// filled completely before _chunkMeshes is assigned.
        /// </summary>
        private static void EnsureChunkResources()
        {
            if (_chunkMeshes != null) return;

            var meshes = new Dictionary<DebrisFX.Material, Mesh[]>();
            meshes[DebrisFX.Material.Metal] = new Mesh[]
            {
                new BoxMesh { Size = new Vector3(0.55f, 0.03f, 0.4f) },
                new BoxMesh { Size = new Vector3(0.8f, 0.03f, 0.22f) },
                new BoxMesh { Size = new Vector3(0.35f, 0.025f, 0.3f) },
                new BoxMesh { Size = new Vector3(0.9f, 0.05f, 0.08f) },
                new BoxMesh { Size = new Vector3(0.28f, 0.22f, 0.3f) },
                new BoxMesh { Size = new Vector3(0.2f, 0.16f, 0.24f) },
            };
            meshes[DebrisFX.Material.Wood] = new Mesh[]
            {
                DebrisFX.CreateBarkMesh(0.36f, 0.12f, 0.02f, 0.28f),
                DebrisFX.CreateBarkMesh(0.26f, 0.09f, 0.016f, 0.24f),
                DebrisFX.CreateBarkMesh(0.2f, 0.07f, 0.014f, 0.2f),
                DebrisFX.CreateBarkMesh(0.3f, 0.1f, 0.018f, 0.26f),
            };
            // Stone and dirt use low-poly squashed spheres from Lump.
            meshes[DebrisFX.Material.Stone] = new Mesh[]
            {
                Lump(0.14f, 0.8f), Lump(0.1f, 0.7f), Lump(0.18f, 0.65f), Lump(0.12f, 0.75f), Lump(0.15f, 0.6f),
            };
            meshes[DebrisFX.Material.Dirt] = new Mesh[]
            {
                Lump(0.09f, 0.75f), Lump(0.12f, 0.6f), Lump(0.07f, 0.85f),
            };
            // Glass shards are very thin boxes drawn with _paneMat, whose culling is disabled so
            // both faces show.
            meshes[DebrisFX.Material.Glass] = new Mesh[]
            {
                new BoxMesh { Size = new Vector3(0.22f, 0.008f, 0.14f) },
                new BoxMesh { Size = new Vector3(0.14f, 0.008f, 0.18f) },
                new BoxMesh { Size = new Vector3(0.3f, 0.008f, 0.06f) },
            };
            meshes[DebrisFX.Material.Leaves] = new Mesh[]
            {
                new BoxMesh { Size = new Vector3(0.45f, 0.025f, 0.025f) },
                new BoxMesh { Size = new Vector3(0.3f, 0.02f, 0.02f) },
            };
            _chunkMeshes = meshes;

            // The charred material that Throw swaps in for every third metal piece.
            _charMat = new StandardMaterial3D
            {
                AlbedoColor = new Color(0.07f, 0.065f, 0.06f),
                Metallic = 0.4f,
                Roughness = 0.8f,
            };
            _paneMat = new StandardMaterial3D
            {
                AlbedoColor = new Color(0.75f, 0.88f, 0.92f, 0.5f),
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                Roughness = 0.05f,
                Metallic = 0.3f,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            };
        }

        /// <summary>
        /// Picks the chunk material. Glass always gets the shared pane. Otherwise the colour is
        /// tint or a per-material default, and metal is then darkened by 30%. The material for a
        /// colour is created on first use and reused for every later request with the same final
        /// colour, so one tinted explosion's pieces share a single material.
        /// </summary>
        private static StandardMaterial3D CoatFor(DebrisFX.Material material, Color? tint)
        {
            if (material == DebrisFX.Material.Glass) return _paneMat;

            var colour = tint ?? material switch
            {
                DebrisFX.Material.Wood => new Color(0.36f, 0.26f, 0.18f),
                DebrisFX.Material.Stone => new Color(0.52f, 0.51f, 0.49f),
                DebrisFX.Material.Dirt => new Color(0.3f, 0.23f, 0.16f),
                DebrisFX.Material.Leaves => new Color(0.3f, 0.22f, 0.13f),
                _ => new Color(0.22f, 0.22f, 0.23f)
            };
            // Applied after the tint as well, so Shrapnel's default paint of (0.22, 0.22, 0.23)
            // ends up darker still.
            if (material == DebrisFX.Material.Metal) colour = colour.Darkened(0.3f);

            if (!_paintMats.TryGetValue(colour, out var coat))
            {
                coat = new StandardMaterial3D
                {
                    AlbedoColor = colour,
                    Metallic = material == DebrisFX.Material.Metal ? 0.2f : 0.0f,
                    Roughness = material == DebrisFX.Material.Metal ? 0.75f : 0.92f,
                };
                _paintMats[colour] = coat;
            }
            return coat;
        }

        /// <summary>
        /// A five-segment, two-ring sphere flattened by squash: radius 0.14 with squash 0.8 gives a
        /// height of 0.224.
        /// </summary>
        internal static SphereMesh Lump(float radius, float squash)
        {
            return new SphereMesh { Radius = radius, Height = radius * 2.0f * squash, RadialSegments = 5, Rings = 2 };
        }

        private sealed partial class CameraShake : Node
        {
            /// <summary>
            /// The largest camera offset, reached only at full trauma. power is trauma squared ×
            /// 0.22, so trauma 0.5 gives at most 0.055.
            /// </summary>
            private const float MaxOffset = 0.22f;
            /// <summary>
            /// Trauma lost per second, so full trauma of 1.0 dies out in 0.625 s.
            /// </summary>
            private const float Decay = 1.6f;

            /// <summary>
            /// The single shake node under the root; Add creates a new one if this one has been
            /// freed.
            /// </summary>
            private static CameraShake _instance;

            private Camera3D _camera;
            private float _trauma;
            private float _time;

            /// <summary>
            /// Adds trauma for camera, capped at 1. When the shaken camera changes, the old
            /// camera's offsets are reset first so it is not left displaced.
            /// </summary>
            public static void Add(Node root, Camera3D camera, float amount)
            {
                if (_instance == null || !GodotObject.IsInstanceValid(_instance))
                {
                    _instance = new CameraShake { Name = "CameraShake" };
                    root.AddChild(_instance);
                }
                if (_instance._camera != camera)
                {
                    _instance.Release();
                    _instance._camera = camera;
                }
                // Repeated hits add up: two 0.6 hits give 1.0, not 1.2.
                _instance._trauma = Mathf.Min(1.0f, _instance._trauma + amount);
            }

            /// <summary>
            /// Decays trauma and sets the camera's horizontal and vertical offsets from products of
            /// sines at unrelated rates, which gives an irregular jitter.
            /// </summary>
            public override void _Process(double delta)
            {
                // A camera freed while shaking is simply dropped; there is nothing left to reset.
                if (_camera == null || !GodotObject.IsInstanceValid(_camera))
                {
                    _camera = null;
                    _trauma = 0f;
                    return;
                }
                _trauma = Mathf.Max(0f, _trauma - (float)delta * Decay);
                // Once trauma is spent, Release clears the offsets, and the node stays in the
                // tree, idle, until the next Add.
                if (_trauma <= 0f)
                {
                    Release();
                    return;
                }
                _time += (float)delta;
                var power = _trauma * _trauma * MaxOffset;
                _camera.HOffset = power * Mathf.Sin(_time * 53f) * Mathf.Cos(_time * 31f);
                _camera.VOffset = power * Mathf.Sin(_time * 47f + 1.3f) * Mathf.Cos(_time * 23f);
            }

            // Hand the camera back when this node leaves the tree.
            public override void _ExitTree()
            {
                Release();
                // Clears the static reference so the next Add creates a new node.
                if (_instance == this) _instance = null;
            }

            /// <summary>
            /// Zeroes the offsets on the held camera if it is still alive, then forgets it.
            /// </summary>
            private void Release()
            {
                if (_camera != null && GodotObject.IsInstanceValid(_camera))
                {
                    _camera.HOffset = 0f;
                    _camera.VOffset = 0f;
                }
                _camera = null;
            }
        }

        private sealed partial class ChunkPiece : Node3D
        {
            /// <summary>
            /// World-space velocity in units per second, integrated by _Process.
            /// </summary>
            public Vector3 Velocity;
            public Vector3 SpinAxis = Vector3.Up;
            public float SpinRate;
            /// <summary>
            /// Seconds before the piece starts shrinking away; Throw sets this and varies it per
            /// piece.
            /// </summary>
            public float Lifetime = 12.0f;
            public DebrisFX.Material Kind;

            /// <summary>
            /// Downward acceleration for chunks, in units per second squared.
            /// </summary>
            private const float Gravity = 13.0f;
            /// <summary>
            /// Half the mesh height at this piece's scale, used to keep the piece's bottom, not its
            /// centre, on the surface.
            /// </summary>
            private float _halfHeight;
            private float _age;
            private int _bounces;
            private bool _settled;
            /// <summary>
            /// Instance id of the collider the piece settled on, or 0 when it rests on the height
            /// map or no collider was recorded.
            /// </summary>
            private ulong _supportingInstanceId;
            private bool _fading;
            /// <summary>
            /// Whether this piece is included in _liveChunks, so _ExitTree decrements only once.
            /// </summary>
            private bool _counted;
            private CpuParticles3D _fire;
            private CpuParticles3D _smoke;
            /// <summary>
            /// The ages at which fire and smoke emission stop.
            /// </summary>
            private float _fireFor;
            private float _smokeFor;

            /// <summary>
            /// Counts the piece and gives it a random scale of 0.7 to 1.3 times size, with size
            /// clamped to 0.2..3. It then adds the mesh and, for trailing or burning pieces, a
            /// world-space smoke emitter and possibly a small flame. Throw calls it after adding
            /// the piece to the tree.
            /// </summary>
            public void Build(Mesh mesh, StandardMaterial3D material, float size, bool burning, bool trail)
            {
                _liveChunks++;
                _counted = true;
                var s = Mathf.Clamp(size, 0.2f, 3.0f) * (float)GD.RandRange(0.7, 1.3);
                Scale = Vector3.One * s;
                // Taken from the mesh's unrotated bounding box; a 0.22-tall metal block at scale
                // 1.2 gives 0.132.
                _halfHeight = mesh.GetAabb().Size.Y * 0.5f * s;

                AddChild(new MeshInstance3D
                {
                    Name = "Mesh",
                    Mesh = mesh,
                    MaterialOverride = material,
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                });

                // Only trailing or burning pieces leave smoke behind.
                if (!trail && !burning) return;

                // Burning pieces give dark, dense smoke; pieces that only trail give light grey
                // smoke at lower opacity.
                _smoke = new CpuParticles3D
                {
                    Name = "Smoke",
                    Mesh = _puffMesh,
                    MaterialOverride = _smokeMat,
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                    LocalCoords = false,
                    Amount = 28,
                    Lifetime = 2.2f,
                    Randomness = 0.4f,
                    Direction = Vector3.Up,
                    Spread = 25.0f,
                    InitialVelocityMin = 0.2f,
                    InitialVelocityMax = 0.8f,
                    Gravity = new Vector3(0.25f, 0.9f, 0.1f),
                    AngleMin = 0.0f,
                    AngleMax = 360.0f,
                    ScaleAmountMin = 0.5f,
                    ScaleAmountMax = 1.1f,
                    ScaleAmountCurve = _grow,
                    ColorRamp = Fade(burning ? new Color(0.08f, 0.075f, 0.07f) : new Color(0.40f, 0.38f, 0.35f),
                                     burning ? 0.65f : 0.3f)
                };
                AddChild(_smoke);
                _smoke.Emitting = true;
                // Burning smoke lasts 6 to 14 s; a trail lasts only 1.2 s, covering the first part
                // of the flight.
                _smokeFor = burning ? (float)GD.RandRange(6.0, 14.0) : 1.2f;

                if (burning)
                {
                    EnsureFlameResources();
                    // A small flame column at the piece's origin, with a shorter 0.5 s particle
                    // life, burning for 2.5 to 7 s.
                    _fire = Flames(Vector3.Zero, 0.45f, 18, 0.08f);
                    _fire.Lifetime = 0.5;
                    AddChild(_fire);
                    _fire.Emitting = true;
                    _fireFor = (float)GD.RandRange(2.5, 7.0);
                }
            }

            /// <summary>
            /// Advances the piece one frame. It stops fire and smoke at their ages and starts the
            /// shrink-and-free fade after Lifetime. It checks whether a settled piece is still
            /// supported; otherwise it applies gravity and drag, casts a ray to the next position,
            /// and bounces, settles or moves.
            /// </summary>
            public override void _Process(double delta)
            {
                var dt = (float)delta;
                _age += dt;

                // The emitters are only switched off, so their particles finish on their own.
                if (_fire != null && _fire.Emitting && _age > _fireFor) _fire.Emitting = false;
                if (_smoke != null && _smoke.Emitting && _age > _smokeFor) _smoke.Emitting = false;

                // Fading does not stop the simulation; the piece keeps moving while it shrinks.
                if (_age > Lifetime && !_fading)
                {
                    _fading = true;
                    var tween = CreateTween();
                    // Shrinks to 1% over 0.6 s for wood and stone, or 1.2 s otherwise, then frees
                    // the piece; _ExitTree then lowers the live count.
                    tween.TweenProperty(this, "scale", Vector3.One * 0.01f, Kind is DebrisFX.Material.Wood or DebrisFX.Material.Stone ? 0.6f : 1.2f).SetEase(Tween.EaseType.In);
                    tween.TweenCallback(Callable.From((System.Action)QueueFree));
                }

                // A resting piece stays put while whatever holds it is still there and it
                // is still on top of the ground or a surface under it.
                if (_settled)
                {
                    var supporter = true;
                    // A recorded supporter counts only while it still exists and, if it is a node,
                    // while it is inside the tree.
                    if (_supportingInstanceId != 0)
                    {
                        var node = GodotObject.InstanceFromId(_supportingInstanceId);
                        supporter = node != null && GodotObject.IsInstanceValid(node)
                                 && (!(node is Node n) || n.IsInsideTree());
                    }
                    if (supporter)
                    {
                        var runtime = WorldRuntime.Current;
                        // Surface height under the piece: the height map, raised to the physics
                        // hit of a ray from 0.1 above down to just below the piece's bottom, if
                        // that ray hits something.
                        var under = runtime != null
                            ? runtime.HeightAt(GlobalPosition.X, GlobalPosition.Z)
                            : float.NegativeInfinity;
                        var world = GetWorld3D()?.DirectSpaceState;
                        if (world != null)
                        {
                            var probe = PhysicsRayQueryParameters3D.Create(
                                GlobalPosition + Vector3.Up * 0.1f,
                                GlobalPosition + Vector3.Down * (_halfHeight + 0.25f),
                                LandMask);
                            var ray = world.IntersectRay(probe);
                            if (ray.Count > 0)
                                under = Mathf.Max(under, ray[Interned.Key("position")].AsVector3().Y);
                        }
                        // The piece is still resting if its bottom is at most 0.12 above that
                        // surface. With no height map and no ray hit, under stays at negative
                        // infinity and the piece starts falling.
                        supporter = GlobalPosition.Y - _halfHeight <= under + 0.12f;
                    }
                    if (supporter) return;
                    // What it rested on went away: start falling again.
                    _settled = false;
                    _supportingInstanceId = 0;
                    // It starts falling at a gentle 1 unit per second downward, with a new, slower
                    // spin of 3 to 7 radians per second.
                    Velocity = new Vector3(0, -1, 0);
                    SpinAxis = new Vector3(GD.Randf() - 0.5f, GD.Randf() - 0.5f, GD.Randf() - 0.5f).Normalized();
                    SpinRate = (float)GD.RandRange(3.0, 7.0);
                }
                // Gravity is applied first, then linear drag of 15% per second; at 10 units per
                // second downward and a dt of 1/60, the drag removes about 0.025 per frame.
                Velocity += Vector3.Down * Gravity * dt;
                Velocity *= 1.0f - 0.15f * dt;

                // Terrain and clutter alike: a casing piece can come to rest on
                // a bush or a wall rather than on dirt.
                var from = GlobalPosition;
                var to = from + Velocity * dt;
                Rotate(SpinAxis, SpinRate * dt);

                var runtimeNow = WorldRuntime.Current;
                // The floor defaults to the height map at the destination, or negative infinity
                // when there is no world runtime.
                var floor = runtimeNow != null ? runtimeNow.HeightAt(to.X, to.Z) : float.NegativeInfinity;
                var supporterId = 0UL;
                var space = GetWorld3D()?.DirectSpaceState;
                if (space != null)
                {
                    // Casts the ray from the current position to the destination, extended down by
                    // _halfHeight, so it also covers where the piece's bottom will be.
                    var ray = PhysicsRayQueryParameters3D.Create(
                        from,
                        to + Vector3.Down * _halfHeight,
                        LandMask);
                    var hit = space.IntersectRay(ray);
                    if (hit.Count > 0)
                    {
                        var top = hit[Interned.Key("position")].AsVector3().Y;
                        // A physics hit is used only if it is at or above the height map; the
                        // collider's id is then kept as the support.
                        if (top >= floor)
                        {
                            floor = top;
                            if (hit.TryGetValue(Interned.Key("collider"), out var hc))
                            {
                                var body = hc.AsGodotObject();
                                if (body != null) supporterId = body.GetInstanceId();
                            }
                        }
                    }
                }
                // Contact means the bottom is at or below the floor; the piece is snapped on top
                // of it. Falling faster than 2.5 bounces through Land; anything slower settles.
                if (to.Y - _halfHeight <= floor)
                {
                    to.Y = floor + _halfHeight;
                    // After Land, to stays on the floor, and the bounced velocity carries the
                    // piece upward next frame.
                    if (Velocity.Y < -2.5f) Land(to);
                    else
                    {
                        // Settling lays the piece flat with a random yaw and keeps its scale. The
                        // method then returns before GlobalPosition is set, because the transform
                        // already includes to.
                        _settled = true;
                        _supportingInstanceId = supporterId;
                        // Lie flat with a random yaw.
                        GlobalTransform = new Transform3D(
                            new Basis(Vector3.Up, (float)GD.RandRange(0.0, Mathf.Tau)).Scaled(Scale),
                            to);
                        return;
                    }
                }
                GlobalPosition = to;
            }

            /// <summary>
            /// Bounces the piece: vertical speed is reflected and multiplied by a material
            /// restitution, and horizontal speed and spin are cut. Stone hitting at 10 leaves at
            /// 3.5 upward.
            /// </summary>
            private void Land(Vector3 p)
            {
                var impact = -Velocity.Y;
                var restitution = Kind switch
                {
                    DebrisFX.Material.Stone => 0.35f,
                    DebrisFX.Material.Glass => 0.15f,
                    DebrisFX.Material.Dirt or DebrisFX.Material.Leaves => 0.1f,
                    _ => 0.3f
                };
                // Horizontal speed keeps 55% at each bounce, so sliding dies out within a few
                // contacts.
                Velocity = new Vector3(Velocity.X * 0.55f, impact * restitution, Velocity.Z * 0.55f);
                SpinRate *= 0.6f;

                // First contact only: a chunk that bounces four times should
                // not puff four times.
                if (_bounces++ > 0) return;

                // Dirt, stone, wood and any other material puff dust in a matching colour, sized
                // 0.7 plus 5% of the impact speed (impact 10 gives 1.2); glass gives three small
                // sparks instead.
                switch (Kind)
                {
                    case DebrisFX.Material.Dirt:
                        Dust(p, Vector3.Up, new Color(0.36f, 0.28f, 0.20f), 0.7f + impact * 0.05f, 3, 1.0f, 1.2f, 0.1f, 0.4f);
                        break;
                    case DebrisFX.Material.Stone:
                        Dust(p, Vector3.Up, new Color(0.58f, 0.57f, 0.55f), 0.7f + impact * 0.05f, 3, 1.0f, 1.2f, 0.1f, 0.4f);
                        break;
                    case DebrisFX.Material.Wood:
                        Dust(p, Vector3.Up, new Color(0.60f, 0.50f, 0.36f), 0.7f + impact * 0.05f, 3, 1.0f, 1.2f, 0.1f, 0.4f);
                        break;
                    case DebrisFX.Material.Glass:
                        Sparks(p, Vector3.Up, 3, 2.0f, 80f, 0.2f);
                        break;
                    default:
                        Dust(p, Vector3.Up, new Color(0.45f, 0.40f, 0.33f), 0.7f + impact * 0.05f, 3, 1.0f, 1.2f, 0.1f, 0.4f);
                        break;
                }

                // Like the puff, this is reached only on the first contact; it plays a dull hit
                // for stone, wood or metal landing faster than 6.
                if (impact > 6.0f && Kind is DebrisFX.Material.Stone or DebrisFX.Material.Wood or DebrisFX.Material.Metal)
                {
                    Sfx.Play(SfxCue.HitDull, p, -14f);
                }
            }

            /// <summary>
            /// Lowers the live count for a piece that Build counted; clearing _counted stops a
            /// second decrement.
            /// </summary>
            public override void _ExitTree()
            {
                if (!_counted) return;
                _counted = false;
                _liveChunks--;
            }
        }
    }
}
