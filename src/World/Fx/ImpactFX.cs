/*
 * Spawns short-lived effects for hits and vehicle blasts: one-shot particle bursts, fading lights,
 * distortion spheres, camera shake, lingering wreck fire and smoke, and thrown debris pieces that
 * fall, bounce, settle and may burn. Most bursts go through Host, which makes a temporary node
 * under the scene root with a self-freeing timer, and Emit, which forces one-shot world-space
 * emission on the burst. EnsureResources, EnsureFlameResources and EnsureChunkResources build the
 * shared meshes, shader materials and curves once, and later spawns reuse them. Explosion combines
 * most of the other methods into one blast, and its shrapnel comes from a seeded generator so a
 * headless authority and each client throw the same pieces. Wind readings re-aim gravity on
 * longer-lived emitters each frame through WindFollower, UprightRig and ChunkPiece.
 */
using System.Collections.Generic;
using Godot;
using Zalteno.Core.Audio;
using Zalteno.Core.App;
using Zalteno.Core.World.Water;

namespace Zalteno.Core.World.Fx;

/// <summary>
/// Short-lived particle and flash FX for shell hits. Each effect tears
/// itself down once finished, so call sites fire-and-forget.
/// </summary>
public static partial class ImpactFX
{
    // Shared resources. Meshes, materials, and ramps are reused across
    // spawns; only the transient parents are created per effect.
    private static QuadMesh _puffMesh;
    /// <summary>
    /// Thin tall quad. With ParticleFlagAlignY set in Sparks, each spark stretches along its own
    /// velocity.
    /// </summary>
    private static QuadMesh _sparkMesh;
    /// <summary>
    /// Unit sphere (radius 1), so the value the Shockwave tween writes to scale equals the wave's
    /// radius in world units.
    /// </summary>
    private static SphereMesh _waveMesh;
    /// <summary>
    /// Plain smoke material, shared by ground skirts, smoke caps, wreck smoke and the trails of
    /// non-burning chunks. The fire-smoke and water-spray materials below come from the same
    /// factory with different arguments.
    /// </summary>
    private static ShaderMaterial _smokeMat;
    private static ShaderMaterial _dustMat;
    private static ShaderMaterial _fireSmokeMat;
    private static ShaderMaterial _waterSprayMat;
    private static ShaderMaterial _fireMat;
    private static ShaderMaterial _sparkMat;
    private static ShaderMaterial _waveMat;
    private static Gradient _fireRamp;
    private static Gradient _sparkRamp;
    private static Curve _grow;
    private static Curve _shrink;

    /// <summary>
    /// Buoyancy values handed to the wind's gravity helpers for wreck fires. UprightRig reapplies
    /// all three every frame, and LingeringFire uses the ember and smoke values for the first
    /// frame's gravity.
    /// </summary>
    private const float WreckFlameBuoyancyY = 2.4f;
    private const float WreckEmberBuoyancyY = 0.75f;
    private const float WreckSmokeBuoyancyY = 0.85f;

    /// <summary>
    /// Cap on live debris pieces across all throws. Throw stops spawning once _liveChunks reaches
    /// it; ChunkPiece.Build and _ExitTree keep the count.
    /// </summary>
    private const int MaxChunks = 96;
    /// <summary>
    /// Collision mask used by every debris ray, both the landing ray and the support probe.
    /// </summary>
    private const uint LandMask = 705u;
    /// <summary>
    /// Filled once by EnsureChunkResources and indexed directly in Throw, so a material with no
    /// entry would make that lookup throw.
    /// </summary>
    private static Dictionary<DebrisFX.Material, Mesh[]> _chunkMeshes;
    private static StandardMaterial3D _charMat;
    private static StandardMaterial3D _paneMat;
    /// <summary>
    /// Number of ChunkPiece nodes that have been built and have not yet left the tree.
    /// </summary>
    private static int _liveChunks;

    /// <summary>
    /// One-time setup, guarded by _puffMesh being null. Host, LingeringSmoke, EnsureFlameResources
    /// and non-headless Throw all call it, so spawning paths build the shared resources before
    /// first use.
    /// </summary>
    private static void EnsureResources()
    {
        if (_puffMesh != null) return;

        // Unit quad, so particle ScaleAmount values read directly as puff widths in world units.
        _puffMesh = new QuadMesh { Size = Vector2.One };
        _sparkMesh = new QuadMesh { Size = new Vector2(0.055f, 0.34f) };
        _waveMesh = new SphereMesh { Radius = 1f, Height = 2f, RadialSegments = 48, Rings = 24 };
        _smokeMat = FireWind.CreateFireSmokeMaterial(
            1f,
            0.7f,
            0.6f,
            0.38f,
            2.3f,
            0f,
            null,
            0.4f,
            2,
            0.35f);
        // Dust puffs use their own shader rather than the fire-smoke factory. Its first five
        // parameters get the same values passed for _smokeMat above.
        _dustMat = new ShaderMaterial
        {
            Shader = GD.Load<Shader>("res://Assets/Shaders/Fx/DustPuff.gdshader"),
            RenderPriority = 2,
        };
        _dustMat.SetShaderParameter("density", 1.0f);
        _dustMat.SetShaderParameter("erosion", 0.7f);
        _dustMat.SetShaderParameter("soft_distance", 0.6f);
        _dustMat.SetShaderParameter("translucency", 0.38f);
        _dustMat.SetShaderParameter("billow_scale", 2.3f);
        _fireSmokeMat = FireWind.CreateFireSmokeMaterial(
            1.08f,
            0.66f,
            0.65f,
            0.32f,
            2.1f,
            1.45f,
            new Color(1.0f, 0.38f, 0.05f),
            0.46f,
            2,
            0.18f);
        _waterSprayMat = FireWind.CreateFireSmokeMaterial(
            0.95f,
            0.78f,
            0.55f,
            0.68f,
            2.8f,
            0f,
            null,
            0.4f,
            2,
            0.68f);
        _fireMat = FireWind.CreateFireballMaterial(4.8f, 0.65f, 2);
        _sparkMat = FireWind.CreateSparkMaterial(4.5f, 22f, 2, 1.5f, true);
        _waveMat = new ShaderMaterial { Shader = GD.Load<Shader>("res://Assets/Shaders/Fx/Shockwave.gdshader") };

        // Alpha-only ramp. The colour stays white so the fireball shader supplies the hue; opacity
        // snaps in by 8% of life, holds near full until 72%, then fades to zero.
        _fireRamp = new Gradient
        {
            Offsets = [0f, 0.08f, 0.72f, 1f],
            Colors =
            [
                new Color(1f, 1f, 1f, 0f),
                new Color(1f, 1f, 1f, 0.96f),
                new Color(1f, 1f, 1f, 0.85f),
                new Color(1f, 1f, 1f, 0f),
            ],
        };
        // Spark colour runs from pale yellow to orange by 30% of life and ends dark red at zero
        // alpha.
        _sparkRamp = new Gradient
        {
            Offsets = [0f, 0.3f, 1f],
            Colors =
            [
                new Color(1f, 0.95f, 0.8f, 1f),
                new Color(1f, 0.6f, 0.2f, 1f),
                new Color(0.6f, 0.1f, 0f, 0f),
            ],
        };
        // Scale over life: puffs start at 35% size, reach 80% a quarter of the way in and end at
        // full size, so smoke swells as it ages.
        _grow = new Curve();
        _grow.AddPoint(new Vector2(0f, 0.35f));
        _grow.AddPoint(new Vector2(0.25f, 0.8f));
        _grow.AddPoint(new Vector2(1f, 1f));
        // Linear shrink from full size to 20%, used by sparks and embers.
        _shrink = new Curve();
        _shrink.AddPoint(new Vector2(0f, 1f));
        _shrink.AddPoint(new Vector2(1f, 0.2f));
    }

    /// <summary>
    /// Builds a new gradient for one colour on each call: transparent at birth, full given alpha at
    /// 15% of life, then a linear fade back to zero. For example, Fade(grey, 0.55f) peaks at 0.55
    /// opacity 15% of the way through each particle's life.
    /// </summary>
    private static Gradient Fade(Color colour, float alpha) => new()
    {
        Offsets = [0f, 0.15f, 1f],
        Colors =
        [
            new Color(colour.R, colour.G, colour.B, 0f),
            new Color(colour.R, colour.G, colour.B, alpha),
            new Color(colour.R, colour.G, colour.B, 0f),
        ],
    };

    // ------------------------------------------------------------------
    // Spark sprays
    // ------------------------------------------------------------------

    /// <summary>A directional spray of glowing sparks and hot droplets.</summary>
    public static void Sparks(
        Vector3 at,
        Vector3 direction,
        int count,
        float speed,
        float spread = 55f,
        float life = 0.45f)
    {
        // Host returns null when headless or when no scene tree is running. Each method that uses
        // Host bails in that case, so callers need no checks of their own.
        Node3D host = Host(at, life);
        if (host == null) return;

        // Wind is sampled once at the impact point. These sparks have no WindFollower, so their
        // gravity stays fixed for their short life.
        FireWind.Reading wind = FireWind.CurrentAt(at);
        // Launch speeds run from 35% to 100% of speed; speed 20 gives 7 to 20. Count is floored at
        // 1, so a zero or negative count still emits one spark.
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
            Gravity = wind.SparkGravity(-14f),
            DampingMin = 1.0f,
            DampingMax = 3.0f,
            ParticleFlagAlignY = true,
            AnimOffsetMin = 0f,
            AnimOffsetMax = 1f,
            ScaleAmountMin = 0.5f,
            ScaleAmountMax = 1.3f,
            ScaleAmountCurve = _shrink,
            ColorRamp = _sparkRamp,
        });
    }

    // ------------------------------------------------------------------
    // Dust and smoke puffs
    // ------------------------------------------------------------------

    /// <summary>
    /// Billowing puffs that drift upward (or away) and fade — dirt kicked up
    /// by an impact or exhaust smoke. Greyscale mesh, tinted by the gradient.
    /// </summary>
    public static void Dust(
        Vector3 at,
        Vector3 direction,
        Color colour,
        float size,
        int count = 6,
        float life = 1.2f,
        float speed = 1.5f,
        float rise = -0.6f,
        float alpha = 0.55f)
    {
        Node3D host = Host(at, life);
        if (host == null) return;

        FireWind.Reading wind = FireWind.CurrentAt(at);
        // Emission radius and scale both follow size. Size 2 spawns puffs within 0.3 of the point,
        // 1.2 to 2.4 wide before the growth curve. Damping also scales with speed, so faster puffs
        // brake harder.
        Emit(host, new CpuParticles3D
        {
            Name = "Dust",
            Mesh = _puffMesh,
            MaterialOverride = _dustMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Amount = Mathf.Max(1, count),
            Lifetime = life,
            Randomness = 0.4f,
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = size * 0.15f,
            Direction = Aim(direction),
            Spread = 40f,
            InitialVelocityMin = speed * 0.3f,
            InitialVelocityMax = speed,
            Gravity = wind.SmokeGravity(rise),
            DampingMin = speed * 1.2f,
            DampingMax = speed * 2f,
            AngleMin = 0f,
            AngleMax = 360f,
            AngularVelocityMin = -40f,
            AngularVelocityMax = 40f,
            AnimOffsetMin = 0f,
            AnimOffsetMax = 1f,
            ScaleAmountMin = size * 0.6f,
            ScaleAmountMax = size * 1.2f,
            ScaleAmountCurve = _grow,
            ColorRamp = Fade(colour, alpha),
        });
    }

    /// <summary>
    /// A fireball: upward-biased burst of flame puffs that cool to smoke.
    /// The core of a vehicle explosion.
    /// </summary>
    public static void Fireball(Vector3 at, float size, float life = 0.9f, int amount = 18, float lift = 1.4f)
    {
        Node3D host = Host(at, life);
        if (host == null) return;

        // Uses the global wind reading rather than one sampled at the point, unlike Sparks and
        // Dust.
        FireWind.Reading wind = FireWind.Current();
        // Explosiveness 0.9 releases nearly every puff at once. Speed, damping and the buoyancy
        // handed to SmokeGravity all scale with size, so larger blasts throw puffs further and
        // lift them harder. Example: size 3.2 with lift 1.2 passes 3.84 as buoyancy.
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
            Spread = 180f,
            InitialVelocityMin = size * 0.8f,
            InitialVelocityMax = size * 2.2f,
            Gravity = wind.SmokeGravity(size * lift),
            DampingMin = size * 2f,
            DampingMax = size * 3.5f,
            AngleMin = 0f,
            AngleMax = 360f,
            AngularVelocityMin = -90f,
            AngularVelocityMax = 90f,
            AnimOffsetMin = 0f,
            AnimOffsetMax = 1f,
            ScaleAmountMin = size * 0.48f,
            ScaleAmountMax = size * 0.92f,
            ScaleAmountCurve = _grow,
            ColorRamp = _fireRamp,
        });
    }

    // ------------------------------------------------------------------
    // Light and sound
    // ------------------------------------------------------------------

    /// <summary>A brief white-hot core at the very centre of a blast.</summary>
    public static void HotCore(Vector3 at, float radius, float seconds = 0.24f)
    {
        // The host is given 0.08 s beyond the particle lifetime, on top of the 0.3 s margin Host
        // already adds.
        Node3D host = Host(at, seconds + 0.08f);
        if (host == null) return;

        // A new fireball material on each call, with brighter settings than the shared _fireMat;
        // it is not cached.
        ShaderMaterial mat = FireWind.CreateFireballMaterial(9.5f, 0.45f, 3);
        // Six near-simultaneous puffs that launch fast but are damped hard, so they swell into a
        // bright blob that barely travels. Ramp channels above 1 give an overbright core.
        Emit(host, new CpuParticles3D
        {
            Name = "HotCore",
            Mesh = _puffMesh,
            MaterialOverride = mat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Amount = 6,
            Lifetime = seconds,
            Explosiveness = 0.98f,
            Randomness = 0.22f,
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = radius * 0.18f,
            Direction = Vector3.Up,
            Spread = 180f,
            InitialVelocityMin = radius * 1.2f,
            InitialVelocityMax = radius * 2.6f,
            Gravity = Vector3.Up * (radius * 0.8f),
            DampingMin = radius * 4.5f,
            DampingMax = radius * 6.5f,
            AngleMin = 0f,
            AngleMax = 360f,
            AngularVelocityMin = -120f,
            AngularVelocityMax = 120f,
            AnimOffsetMin = 0f,
            AnimOffsetMax = 1f,
            ScaleAmountMin = radius * 1.15f,
            ScaleAmountMax = radius * 1.75f,
            ScaleAmountCurve = _grow,
            ColorRamp = new Gradient
            {
                Offsets = [0f, 0.14f, 0.55f, 1f],
                Colors =
                [
                    new Color(1.4f, 1.25f, 1f, 0.95f),
                    new Color(1.3f, 1.1f, 0.82f, 0.9f),
                    new Color(1f, 0.72f, 0.4f, 0.35f),
                    new Color(0.8f, 0.35f, 0.1f, 0f),
                ],
            },
        });
    }

    /// <summary>A short omni light that fades out over <paramref name="seconds"/>.</summary>
    public static void Flash(Vector3 at, Color colour, float energy, float range, float seconds)
    {
        Node3D host = Host(at, seconds);
        if (host == null) return;

        var light = new OmniLight3D
        {
            Name = "Flash",
            LightColor = colour,
            LightEnergy = energy,
            OmniRange = range,
            OmniAttenuation = 1.6f,
            ShadowEnabled = false,
        };
        host.AddChild(light);
        // Energy falls to zero with an exponential ease-out, so most of the brightness is gone
        // early. The host timer, set to seconds plus 0.3, frees the light afterwards.
        host.CreateTween()
            .TweenProperty(light, "light_energy", 0f, seconds)
            .SetEase(Tween.EaseType.Out)
            .SetTrans(Tween.TransitionType.Expo);
    }

    /// <summary>
    /// An expanding distortion sphere — the shock of an explosion racing
    /// outward from the blast point.
    /// </summary>
    public static void Shockwave(Vector3 at, float radius, float seconds = 0.6f, float strength = 1f)
    {
        Node3D host = Host(at, seconds);
        if (host == null) return;

        // Duplicated so each wave animates its own progress and strength without touching other
        // waves that share _waveMat.
        var mat = (ShaderMaterial)_waveMat.Duplicate();
        // Example: strength 0.52 sets a shader strength of 0.035 × 0.52 = 0.0182.
        mat.SetShaderParameter("strength", 0.035f * strength);
        var wave = new MeshInstance3D
        {
            Name = "Shockwave",
            Mesh = _waveMesh,
            MaterialOverride = mat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Scale = Vector3.One * 0.3f,
        };
        host.AddChild(wave);

        // Parallel tween: the sphere grows from 0.3 to radius while progress runs to 1 over the
        // same seconds. The cubic ease-out on scale makes the wave move fastest at first.
        Tween tween = host.CreateTween().SetParallel(true);
        tween.TweenProperty(wave, "scale", Vector3.One * radius, seconds)
            .SetEase(Tween.EaseType.Out)
            .SetTrans(Tween.TransitionType.Cubic);
        tween.TweenProperty(mat, "shader_parameter/progress", 1f, seconds);
    }

    private sealed partial class CameraShake : Node
    {
        /// <summary>
        /// One shake node serves the whole scene. Trauma from every blast is summed into it, capped
        /// at 1, and decays linearly at Decay per second. Offset amplitude is trauma squared times
        /// MaxOffset, so a half-strength shake moves the camera a quarter as far: 0.5² × 0.22 =
        /// 0.055.
        /// </summary>
        private const float MaxOffset = 0.22f;
        private const float Decay = 1.6f;

        /// <summary>
        /// Process-wide instance, created lazily under the root passed to Add and cleared in
        /// _ExitTree.
        /// </summary>
        private static CameraShake _instance;
        private Camera3D _camera;
        private float _trauma;
        private float _time;

        /// <summary>
        /// Callers pass the scene root and the active camera. The node is created again if the
        /// previous instance was freed.
        /// </summary>
        public static void Add(Node root, Camera3D camera, float amount)
        {
            if (_instance is null || !GodotObject.IsInstanceValid(_instance))
            {
                _instance = new CameraShake { Name = "CameraShake" };
                root.AddChild(_instance);
            }

            // One camera at a time: a new camera takes over and the old
            // one is put back where it was first.
            if (_instance._camera != camera)
            {
                _instance.Release();
                _instance._camera = camera;
            }
            // Trauma adds and clamps: two blasts of 0.7 give 1, not 1.4. At Decay 1.6, a full
            // shake settles in 0.625 s.
            _instance._trauma = Mathf.Min(1f, _instance._trauma + amount);
        }

        public override void _Process(double delta)
        {
            // If the camera has been freed, trauma is zeroed and nothing more is written until Add
            // supplies a camera again.
            if (_camera is null || !GodotObject.IsInstanceValid(_camera))
            {
                _camera = null;
                _trauma = 0f;
                return;
            }

            _trauma = Mathf.Max(0f, _trauma - (float)delta * Decay);
            // Once trauma reaches zero, Release resets both offsets to 0, so the camera is left
            // exactly centred.
            if (_trauma <= 0f)
            {
                Release();
                return;
            }

            _time += (float)delta;
            float strength = _trauma * _trauma * MaxOffset;
            // Different frequencies per axis so it reads as shake, not a pan.
            _camera.HOffset = strength * Mathf.Sin(_time * 53f) * Mathf.Cos(_time * 31f);
            _camera.VOffset = strength * Mathf.Sin(_time * 47f + 1.3f) * Mathf.Cos(_time * 23f);
        }

        public override void _ExitTree()
        {
            Release();
            // Our instance is gone for good — don't keep handing out a
            // freed node.
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// Zeroes the offsets only if the camera still exists, then forgets it. It is called on a
        /// camera switch, on decay to zero and on exit.
        /// </summary>
        private void Release()
        {
            if (_camera is not null && GodotObject.IsInstanceValid(_camera))
            {
                _camera.HOffset = 0f;
                _camera.VOffset = 0f;
            }
            _camera = null;
        }
    }

    /// <summary>
    /// Re-aims a particle system's gravity at the current wind every frame,
    /// so its plume keeps leaning with the wind while it lives.
    /// </summary>
    private sealed partial class WindFollower : Node
    {
        /// <summary>
        /// Selects which of the wind's gravity helpers is applied: flames, sparks or smoke.
        /// </summary>
        public enum Layer
        {
            Flame,
            Spark,
            Smoke,
        }

        /// <summary>
        /// Set at creation. The follower is always added as a child of Target, so it is freed along
        /// with it.
        /// </summary>
        public CpuParticles3D Target { get; init; }
        public float BuoyancyY { get; init; }
        public Layer Kind { get; init; }

        public override void _Process(double delta)
        {
            // Guards against a Target freed on its own.
            if (Target is null || !IsInstanceValid(Target)) return;

            // Wind is sampled at the emitter's current position, so an emitter that moves picks up
            // the wind where it is.
            FireWind.Reading wind = FireWind.CurrentAt(Target.GlobalPosition);
            Target.Gravity = Kind switch
            {
                Layer.Flame => wind.FlameGravity(BuoyancyY),
                Layer.Spark => wind.SparkGravity(BuoyancyY),
                _ => wind.SmokeGravity(BuoyancyY),
            };
        }
    }

    /// <summary>
    /// Builds an unparented flame emitter that emits continuously rather than once; callers add it
    /// to a node and set Emitting themselves. Amount is floored at 4 and emission radius at 0.1.
    /// EnsureFlameResources must have run, since this reads _flameMesh, _flameMat and _flameCurve.
    /// Passing a wind reading lets several emitters share one sample.
    /// </summary>
    private static CpuParticles3D Flames(
        Vector3 at, float size, int amount, float radius,
        FireWind.Reading? wind = null, bool localCoords = false)
    {
        FireWind.Reading w = wind ?? FireWind.Current();
        return new()
        {
            Name = "Flames",
            Mesh = _flameMesh,
            MaterialOverride = _flameMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            LocalCoords = localCoords,
            Position = at,
            Amount = Mathf.Max(4, amount),
            Lifetime = 0.48f,
            Randomness = 0.45f,
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = Mathf.Max(0.1f, radius),
            Direction = Vector3.Up,
            Spread = 20f,
            InitialVelocityMin = 0.55f,
            InitialVelocityMax = 1.45f,
            Gravity = w.FlameGravity(1.728f),
            DampingMin = 0.75f,
            DampingMax = 1.65f,
            // Flames lean and flicker asymmetrically; a Z-spin reads
            // flat-faced from the isometric view rather than wobbly.
            AngleMin = -45f,
            AngleMax = 45f,
            AngularVelocityMin = -60f,
            AngularVelocityMax = 60f,
            AnimOffsetMin = 0f,
            AnimOffsetMax = 1f,
            ScaleAmountMin = 0.5f * size,
            ScaleAmountMax = 1f * size,
            ScaleAmountCurve = _flameCurve,
        };
    }

    /// <summary>
    /// Flame setup, guarded by _flameMesh, which is assigned right after the guard. It calls
    /// EnsureResources first because flame users also need the shared puff mesh, smoke materials
    /// and curves.
    /// </summary>
    private static void EnsureFlameResources()
    {
        if (_flameMesh != null) return;
        EnsureResources();

        _flameMesh = new QuadMesh
        {
            Size = new Vector2(0.56f, 0.68f),
            SubdivideDepth = 2,
        };
        _flameMat = FireWind.CreateFlameMaterial(0.58f, 2.9f, 1.2f, 1f, 0.55f, 0.28f, 0.1f);
        // Tiny square quad for embers; their look comes from the spark material.
        _emberMesh = new QuadMesh { Size = new Vector2(0.042f, 0.042f) };
        _emberMat = FireWind.CreateSparkMaterial(3.5f, 18f, 2, 0f, false);
        // A standing thing burns from somewhere standing out of
        // it, so one directional core reads as a cone, not a
        // flame. Three sheets at an even spin build one mesh that
        // every wreck fire shares - see LingeringFire.
        FireWind.FlameSheetSpec[] sheets =
        [
            new(Vector3.Zero, 0f, 0.85f, 1.35f, -0.09f, 6, 0.14f,
                0.3f, 1f, 1f),
            new(Vector3.Zero, Mathf.Pi / 3f, 0.85f, 1.35f, -0.09f, 6, 0.47f,
                0.3f, 1f, 1f),
            new(Vector3.Zero, Mathf.Pi * 2f / 3f, 0.85f, 1.35f, -0.09f, 6, 0.81f,
                0.3f, 1f, 1f),
        ];
        var spec = new FireWind.FlameSheetSpec[3];
        for (int sheetIndex = 0; sheetIndex < sheets.Length; sheetIndex++)
            spec[sheetIndex] = sheets[sheetIndex];
        // Built once and shared by every LingeringFire core. Each core scales this mesh rather
        // than owning geometry.
        _wreckAnchoredMesh = FireWind.BuildAnchoredFlameMesh(spec);
        // Grows fast, holds the middle of its life, then burns out lowest.
        _flameCurve = new Curve();
        _flameCurve.AddPoint(new Vector2(0f, 0.48f));
        _flameCurve.AddPoint(new Vector2(0.24f, 1.05f));
        _flameCurve.AddPoint(new Vector2(1f, 0.35f));
    }

    /// <summary>A short upward burst of flame tongues.</summary>
    public static void FlameBurst(Vector3 at, float size, float life = 1f, int amount = 20)
    {
        Node3D host = Host(at, life);
        if (host == null) return;
        // Host has already run EnsureResources. The flame set is built here because this burst
        // uses the flame mesh, material and curve.
        EnsureFlameResources();

        FireWind.Reading wind = FireWind.Current();
        // Explosiveness 0.82 leaves a short trickle after the main burst. Buoyancy 2.2 × size is
        // used here and again by the follower below, so the lift stays the same while the wind
        // direction changes.
        var burst = new CpuParticles3D
        {
            Name = "FlameBurst",
            Mesh = _flameMesh,
            MaterialOverride = _flameMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            LocalCoords = false,
            Amount = Mathf.Max(4, amount),
            Lifetime = life,
            Explosiveness = 0.82f,
            Randomness = 0.45f,
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = size * 0.35f,
            Direction = Vector3.Up,
            Spread = 52f,
            InitialVelocityMin = size * 1.1f,
            InitialVelocityMax = size * 2.8f,
            Gravity = wind.FlameGravity(2.2f * size),
            DampingMin = size * 1.4f,
            DampingMax = size * 2.6f,
            AngleMin = -45f,
            AngleMax = 45f,
            AngularVelocityMin = -65f,
            AngularVelocityMax = 65f,
            AnimOffsetMin = 0f,
            AnimOffsetMax = 1f,
            ScaleAmountMin = 0.65f * size,
            ScaleAmountMax = 1.35f * size,
            ScaleAmountCurve = _flameCurve,
        };
        // Attached before Emit, so the follower enters the tree with the burst and re-aims its
        // gravity each frame.
        burst.AddChild(new WindFollower { Target = burst, BuoyancyY = 2.2f * size, Kind = WindFollower.Layer.Flame });
        Emit(host, burst);
    }

    /// <summary>Glowing embers thrown up from a blast that drift on the wind.</summary>
    public static void EmberBurst(Vector3 at, float radius, int count, float life = 3.2f)
    {
        Node3D host = Host(at, life);
        if (host == null) return;
        EnsureFlameResources();

        FireWind.Reading wind = FireWind.Current();
        // Embers live 3.2 s by default, long enough to drift, so a WindFollower keeps re-aiming
        // their gravity. Emission radius is 45% of radius with a 0.2 floor, and launch speeds are
        // fixed rather than scaled by size.
        var embers = new CpuParticles3D
        {
            Name = "BlastEmbers",
            Mesh = _emberMesh,
            MaterialOverride = _emberMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            LocalCoords = false,
            Amount = Mathf.Max(4, count),
            Lifetime = life,
            Explosiveness = 0.85f,
            Randomness = 0.55f,
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = Mathf.Max(0.2f, radius * 0.45f),
            Direction = Vector3.Up,
            Spread = 65f,
            InitialVelocityMin = 2.2f,
            InitialVelocityMax = 6.5f,
            Gravity = wind.SparkGravity(0.65f),
            DampingMin = 0.7f,
            DampingMax = 1.6f,
            AnimOffsetMin = 0f,
            AnimOffsetMax = 1f,
            ScaleAmountMin = 0.6f,
            ScaleAmountMax = 1.4f,
            ScaleAmountCurve = _shrink,
        };
        embers.AddChild(new WindFollower { Target = embers, BuoyancyY = 0.65f, Kind = WindFollower.Layer.Spark });
        Emit(host, embers);
    }

    /// <summary>
    /// A fire burning on a wreck. The flame grows, holds, and burns down
    /// instead of popping on at full volume, then the rig frees itself.
    /// </summary>
    public static void LingeringFire(Node3D parent, Vector3 offset, float seconds, float size = 1f, Vector3? spread = null)
    {
        // Headless instances and parents outside the tree get no fire, because the rig must hang
        // off a live parent to follow it and run its tween.
        if (LaunchOptions.Headless || !parent.IsInsideTree()) return;
        EnsureFlameResources();

        // Default footprint when no spread is given. ContactRadius below then comes to clamp(2 ×
        // 0.85, 1.1, 3.2) = 1.7.
        Vector3 extent = spread ?? new Vector3(0.9f, 0.6f, 2f);
        FireWind.Reading wind = FireWind.Current();
        // The rig acts as a warmth source while it lives. WarmthReach scales with size within 5 to
        // 12 (size 1 gives 7.5), and the tween below drives LiveWarmthScale down.
        var rig = new UprightRig
        {
            Name = "WreckFire",
            Position = offset,
            WarmthReach = Mathf.Clamp(7.5f * size, 5f, 12f),
            ContactRadius = Mathf.Clamp((float)Mathf.Max(extent.X, extent.Z) * 0.85f, 1.1f, 3.2f),
            LiveWarmthScale = 1f,
        };
        parent.AddChild(rig);

        var emitters = new List<CpuParticles3D>();
        // Seeded from the parent's instance id, so repeat calls on the same parent node place the
        // flame spots identically.
        var rng = new RandomNumberGenerator { Seed = parent.GetInstanceId() };
        var anchoredRoots = new List<(Node3D Root, float Scale)>();
        // Three cores at falling strength. Their flame emitter amounts come to 17, 13 and 11
        // (RoundToInt(12 × weight) + 5), and core scales to size, 0.7 × size and 0.5 × size.
        float[] weights = [1f, 0.7f, 0.5f];
        for (int i = 0; i < weights.Length; i++)
        {
            float weight = weights[i];
            // Spots spread over ±70% of extent X and ±80% of extent Z, at 30% of extent Y.
            var spot = new Vector3(
                rng.RandfRange(-0.7f, 0.7f) * extent.X,
                extent.Y * 0.3f,
                rng.RandfRange(-0.8f, 0.8f) * extent.Z);
            // Each core gets its own material instance, with i × 0.29 passed per core, so the
            // three cores do not share one material.
            ShaderMaterial coreMat = FireWind.CreateFlameMaterial(
                0.58f, 2.15f, 1.12f, 1f, 0.78f, 0.25f, 0.3f, false, false, i * 0.29f, 2, 1.5f, 1f, true);
            float scale = size * weight;
            var core = new MeshInstance3D
            {
                Name = $"WreckFlameCore_{i}",
                Position = spot,
                Scale = Vector3.One * scale,
                Mesh = _wreckAnchoredMesh,
                MaterialOverride = coreMat,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                ExtraCullMargin = 1f * scale,
            };
            rig.AddChild(core);
            // Stores each core with its full scale; the tween multiplies that scale by the current
            // ramp value.
            anchoredRoots.Add((core, scale));

            // A particle flame sits above each core, lifted 0.55 × size × weight. It is registered
            // in rig.Flames so UprightRig keeps re-aiming its gravity.
            CpuParticles3D flames = Flames(
                spot + Vector3.Up * (0.55f * size * weight),
                size * weight,
                Mathf.RoundToInt(12f * weight) + 5,
                0.28f * size * weight,
                wind);
            rig.AddChild(flames);
            rig.Flames.Add(flames);
            emitters.Add(flames);
        }

        // Embers and smoke are not sent through Emit and are not one-shot. They keep emitting
        // until the tween's final callback turns them off. Ember count scales with size: size 1
        // gives 30.
        var embers = new CpuParticles3D
        {
            Name = "Embers",
            Mesh = _emberMesh,
            MaterialOverride = _emberMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            LocalCoords = false,
            Position = Vector3.Up * extent.Y * 0.5f,
            Amount = Mathf.RoundToInt(30f * size),
            Lifetime = 2.8f,
            Randomness = 0.6f,
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(extent.X * 0.7f, 0.2f, extent.Z * 0.7f),
            Direction = Vector3.Up,
            Spread = 32f,
            InitialVelocityMin = 1.4f,
            InitialVelocityMax = 3.8f,
            Gravity = wind.SparkGravity(WreckEmberBuoyancyY),
            DampingMin = 0.35f,
            DampingMax = 1f,
            AnimOffsetMin = 0f,
            AnimOffsetMax = 1f,
            ScaleAmountMin = 0.55f,
            ScaleAmountMax = 1.25f,
            ScaleAmountCurve = _shrink,
        };
        rig.AddChild(embers);
        rig.Embers = embers;
        emitters.Add(embers);

        // Dark smoke above the flames: RoundToInt(22 × size) puffs, 22 at size 1, each living 4 s.
        var smoke = new CpuParticles3D
        {
            Name = "FireSmoke",
            Mesh = _puffMesh,
            MaterialOverride = _fireSmokeMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            LocalCoords = false,
            Position = Vector3.Up * (extent.Y * 0.3f + 0.2f * size),
            Amount = Mathf.RoundToInt(22f * size),
            Lifetime = 4f,
            Randomness = 0.4f,
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(extent.X * 0.6f, 0.35f * size, extent.Z * 0.6f),
            Direction = Vector3.Up,
            Spread = 16f,
            InitialVelocityMin = 1.2f,
            InitialVelocityMax = 2.6f,
            Gravity = wind.SmokeGravity(WreckSmokeBuoyancyY),
            AngleMin = 0f,
            AngleMax = 360f,
            AngularVelocityMin = -25f,
            AngularVelocityMax = 25f,
            AnimOffsetMin = 0f,
            AnimOffsetMax = 1f,
            ScaleAmountMin = 1f * size,
            ScaleAmountMax = 2f * size,
            ScaleAmountCurve = _grow,
            ColorRamp = Fade(new Color(0.06f, 0.055f, 0.05f, 1f), 0.78f),
        };
        rig.AddChild(smoke);
        rig.Smoke = smoke;
        emitters.Add(smoke);

        // FireLight flickers around Base. Base is 4 × size here, and the tween scales it with the
        // fire.
        var light = new FireLight
        {
            Name = "WreckFireLight",
            Position = Vector3.Up * (extent.Y * 0.5f + 0.8f),
            LightColor = new Color(1f, 0.52f, 0.2f),
            OmniRange = 11f * size,
            OmniAttenuation = 1.3f,
            ShadowEnabled = false,
            Base = 4f * size,
        };
        rig.AddChild(light);

        // These emitters bypass Emit, so they are switched on here and then run continuously.
        foreach (CpuParticles3D emitter in emitters)
            emitter.Emitting = true;

        // Snapshot of each emitter's scale range taken before the tween starts, so the burn-down
        // multiplies the original values instead of compounding.
        var scales = new (float Min, float Max)[emitters.Count];
        for (int i = 0; i < emitters.Count; i++)
            scales[i] = ((float)emitters[i].ScaleAmountMin, (float)emitters[i].ScaleAmountMax);

        // Light and cores start at zero and grow in over the first 0.45 s; the particle emitters
        // start at full scale.
        float glow = light.Base;
        light.Base = 0f;
        for (int i = 0; i < anchoredRoots.Count; i++)
            anchoredRoots[i].Root.Scale = Vector3.Zero;

        // Sequential tween on the rig, so it stops when the rig is freed. The lambdas still check
        // validity because individual children could be freed on their own.
        Tween tween = rig.CreateTween();
        // Grow in.
        tween.TweenMethod(Callable.From<float>(ramp =>
            {
                for (int i = 0; i < anchoredRoots.Count; i++)
                    if (GodotObject.IsInstanceValid(anchoredRoots[i].Root))
                        anchoredRoots[i].Root.Scale = Vector3.One * (anchoredRoots[i].Scale * ramp);
                if (GodotObject.IsInstanceValid(light))
                    light.Base = glow * ramp;
            }), 0f, 1f, 0.45f)
            .SetEase(Tween.EaseType.Out)
            .SetTrans(Tween.TransitionType.Quad);
        // Burn down over the fire's life.
        tween.TweenMethod(Callable.From<float>(left =>
            {
                // Burn-down runs the factor from 1 to 0.15 over max(0.2, seconds − 0.9). With the
                // 0.45 s grow and 0.45 s gutter, the visible fire lasts about seconds when seconds
                // is at least 1.1; seconds 10 gives 0.45 + 9.1 + 0.45 = 10 s. Particle scales
                // shrink only in this phase and stay at 15% through the gutter.
                for (int i = 0; i < emitters.Count; i++)
                {
                    if (GodotObject.IsInstanceValid(emitters[i]))
                    {
                        emitters[i].ScaleAmountMin = scales[i].Min * left;
                        emitters[i].ScaleAmountMax = scales[i].Max * left;
                    }
                }
                for (int i = 0; i < anchoredRoots.Count; i++)
                    if (GodotObject.IsInstanceValid(anchoredRoots[i].Root))
                        anchoredRoots[i].Root.Scale = Vector3.One * (anchoredRoots[i].Scale * left);
                if (GodotObject.IsInstanceValid(rig))
                    rig.LiveWarmthScale = left;
                if (GodotObject.IsInstanceValid(light))
                    light.Base = glow * left;
            }), 1f, 0.15f, Mathf.Max(0.2f, seconds - 0.9f))
            .SetEase(Tween.EaseType.In)
            .SetTrans(Tween.TransitionType.Quad);
        // Gutter out.
        tween.TweenMethod(Callable.From<float>(tail =>
            {
                // The gutter phase takes cores, warmth and light from 0.15 to 0 over 0.45 s.
                for (int i = 0; i < anchoredRoots.Count; i++)
                    if (GodotObject.IsInstanceValid(anchoredRoots[i].Root))
                        anchoredRoots[i].Root.Scale = Vector3.One * (anchoredRoots[i].Scale * tail);
                if (GodotObject.IsInstanceValid(rig))
                    rig.LiveWarmthScale = tail;
                if (GodotObject.IsInstanceValid(light))
                    light.Base = glow * tail;
            }), 0.15f, 0f, 0.45f)
            .SetEase(Tween.EaseType.In)
            .SetTrans(Tween.TransitionType.Quad);
        // Final stop: warmth forced to 0, cores hidden, and emission cleared. The interval that
        // follows lets live particles play out.
        tween.TweenCallback(Callable.From(() =>
        {
            if (GodotObject.IsInstanceValid(rig))
                rig.LiveWarmthScale = 0f;
            foreach ((Node3D root, float _) in anchoredRoots)
                if (GodotObject.IsInstanceValid(root))
                    root.Visible = false;
            foreach (CpuParticles3D emitter in emitters)
                emitter.Emitting = false;
        }));
        // Let the last particles finish before the rig goes.
        tween.TweenInterval(3.5);
        // Freeing the rig also frees every emitter, core, light and follower under it. For seconds
        // of 1.1 or more, the whole effect takes about seconds + 3.5 s.
        tween.TweenCallback(Callable.From(rig.QueueFree));
    }

    /// <summary>A vehicle going up: flash, fire, smoke, shockwaves and thrown debris.</summary>
    public static void Explosion(Vector3 at, float size = 1f, Color? paint = null, ulong seed = 0)
    {
        // Clamped to 0.3 to 4 so every size-scaled value below stays bounded; size 10 behaves as
        // size 4.
        size = Mathf.Clamp(size, 0.3f, 4f);
        // Headless instances spawn no visuals. With a non-zero seed they still draw the same
        // shrapnel as clients, and Throw keeps only burning pieces there, and only under an
        // authoritative fire field, so ground heat comes from the pieces clients see burning.
        if (LaunchOptions.Headless)
        {
            // Headless only throws the seeded shrapnel, so the burning
            // pieces match what every peer replays from the same seed.
            if (seed != 0)
            {
                // A water blast with a positive radius means the blast reached water. Shrapnel
                // from such a blast is thrown non-burning, the same rule the client branch below
                // uses.
                WaterSystem water = WaterSystem.Instance;
                var impact = water is not null && water.HasWaterAt(at)
                    ? FirePhysics.ComputeWaterBlast(size, (float)(at.Y - water.WaterLevel))
                    : default;
                bool dry = impact.Radius <= 0f;
                // These arguments match the client call further down (count, speed, size, seed and
                // burning rule). Any difference would make the headless draws diverge from the
                // clients' draws.
                Shrapnel(
                    at,
                    Vector3.Up,
                    Mathf.RoundToInt(9 * size),
                    14f * Mathf.Sqrt(size),
                    size,
                    paint ?? new Color(0.22f, 0.22f, 0.23f),
                    burning: dry,
                    seed);
            }
            return;
        }

        // Blast wave: radial wind and heat from this one centre.
        FirePhysics.RegisterBlastWave(at, 16f * size, size);
        // Bury the burst into whatever it hit: the ground under it, so it
        // sits in its own volume.
        Vector3 groundAt = at - Vector3.Up * 0.3f;
        // groundAt starts 0.3 below the blast and is pulled down to at most 0.1 above the terrain,
        // so an airburst still places its ground effects at the surface. A blast at Y 5 over
        // terrain at 1 gives groundAt.Y = 1.1.
        if (WorldRuntime.Current is { } world)
            groundAt.Y = Mathf.Min(
                groundAt.Y,
                world.HeightAt((float)at.X, (float)at.Z) + 0.1f);

        // A blast reaching the water lifts a geyser off the surface and
        // lowers the burst toward it.
        bool wet = false;
        Vector3 burstPoint = at;
        // depth is the blast's height above the water level. ComputeWaterBlast uses size and depth
        // to give the splash, and a positive radius marks the blast as wet.
        if (WaterSystem.Instance is { } ws && ws.HasWaterAt(at))
        {
            float depth = (float)(at.Y - ws.WaterLevel);
            var impact = FirePhysics.ComputeWaterBlast(size, depth);
            if (impact.Radius > 0f)
            {
                wet = true;
                // Wet blasts move the splash, the geyser and the low shockwave to the water
                // surface directly below the blast.
                burstPoint = new Vector3(at.X, ws.WaterLevel, at.Z);
                ws.RegisterSplash(burstPoint, impact);
            }
        }

        // Layers go in order: a white-hot core, a short hot flash and a longer orange flash, two
        // fireballs, flame and ember bursts, then two spark sprays.
        HotCore(at, 2.4f * size, 0.22f);
        Flash(
            at + Vector3.Up * 0.5f,
            new Color(1f, 0.88f, 0.66f, 1f),
            44f * size,
            34f * size,
            0.24f);
        Flash(
            at + Vector3.Up * 1.1f,
            new Color(1f, 0.52f, 0.18f, 1f),
            16f * size,
            26f * size,
            2.3f);
        // The second fireball starts 1.3 × size higher, lives about twice as long and has stronger
        // lift, forming the rising tail of the blast.
        Fireball(at, 3.2f * size, 1.05f, 22, 1.2f);
        Fireball(at + Vector3.Up * 1.3f * size, 2.9f * size, 2.15f, 20, 2.5f);
        FlameBurst(at, 2.3f * size, 1.15f, Mathf.RoundToInt(22 * size));
        EmberBurst(at, 2.2f * size, Mathf.RoundToInt(46 * size), 3.6f);
        // At size 1 this gives 84 fast sparks at up to 23, and a second spray of 36 slow ones
        // lasting 2.6 s.
        Sparks(at, Vector3.Up, Mathf.RoundToInt(84 * size), 23f * size, 85f, 1.25f);
        Sparks(at, Vector3.Up, Mathf.RoundToInt(36 * size), 8f * size, 78f, 2.6f); // hovering ash
        // Same shrapnel call as the headless branch; the pieces can burn only on dry blasts.
        Shrapnel(
            at,
            Vector3.Up,
            Mathf.RoundToInt(9 * size),
            14f * Mathf.Sqrt(size),
            size,
            paint ?? new Color(0.22f, 0.22f, 0.23f),
            burning: !wet,
            seed);
        DebrisFX.Spawn(DebrisFX.Material.Metal, at, Vector3.Up, 3f, 1.6f * size);
        // Ground debris only when the charge went off on dry ground; a
        // geyser already reads as spray.
        if (!wet)
            DebrisFX.Spawn(DebrisFX.Material.Dirt, groundAt, Vector3.Up, 3f, 1.3f * size);
        // Two waves, two speeds. The root one lifts off the ground a hair
        // below the burst; the elevated one sweeps the air.
        Shockwave(wet ? burstPoint + Vector3.Up * 0.2f : groundAt, 17f * size, 0.82f);
        // Elevated wave at the blast point: half the radius and about half the distortion strength
        // of the ground wave.
        Shockwave(at, 8.5f * size, 0.92f, 0.52f);

        if (wet)
        {
            // On water there is no dust cloud: the blast breaches to the
            // surface as spray instead.
            WaterBlastPlume(burstPoint, size);
        }
        else
        {
            GroundSkirt(groundAt, new Color(0.5f, 0.44f, 0.37f, 1f), size);
        }

        // The smoke column rises from 0.9 above the blast whether the blast is wet or dry.
        FireSmokeColumn(at + Vector3.Up * 0.9f, size);
        BlastHeatHaze(at, size);
        // Volume offset is LinearToDb(size) clamped to ±6 dB: size 1 gives 0, size 2 about +6, and
        // size 0.5 about −6.
        Sfx.Play(
            SfxCue.Explosion,
            at,
            Mathf.Clamp(Mathf.LinearToDb(size), -6f, 6f));
        // Shake reaches out to 58 × size. A camera 20 away from a size-1 blast gets 1.25 × (1 −
        // 20/58)² ≈ 0.54 trauma.
        Shake(at, 1.25f * size, 58f * size);
        // Cookoffs are scheduled on timers and go off after this method has returned.
        CookOff(at, size);
    }

    /// <summary>
    /// Ring of dust thrown out along the ground. Puffs start on a ring 0.4 to 1.2 × size across and
    /// are aimed sideways with full spread and high flatness, so they fan out almost horizontally,
    /// then size-scaled damping brakes them hard. Amount clamps the size factor to 0.6–2.2, so size
    /// 1 gives 24 puffs and size 4 gives 53.
    /// </summary>
    private static void GroundSkirt(Vector3 ground, Color colour, float size)
    {
        const float Life = 3.2f;
        Node3D skirt = Host(ground, Life);
        if (skirt == null) return;

        FireWind.Reading wind = FireWind.CurrentAt(ground);
        Emit(skirt, new CpuParticles3D
        {
            Name = "BlastGroundSkirt",
            Mesh = _puffMesh,
            MaterialOverride = _smokeMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Amount = Mathf.RoundToInt(24f * Mathf.Clamp(size, 0.6f, 2.2f)),
            Lifetime = Life,
            Explosiveness = 0.94f,
            Randomness = 0.35f,
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Ring,
            EmissionRingAxis = Vector3.Up,
            EmissionRingRadius = 1.2f * size,
            EmissionRingInnerRadius = 0.4f * size,
            EmissionRingHeight = 0.25f,
            Direction = new Vector3(1f, 0.1f, 0f),
            Spread = 180f,
            Flatness = 0.88f,
            InitialVelocityMin = 7.5f * size,
            InitialVelocityMax = 14.5f * size,
            Gravity = wind.SmokeGravity(0.55f),
            DampingMin = 5.5f * size,
            DampingMax = 9f * size,
            AngleMin = 0f,
            AngleMax = 360f,
            AngularVelocityMin = -45f,
            AngularVelocityMax = 45f,
            AnimOffsetMin = 0f,
            AnimOffsetMax = 1f,
            ScaleAmountMin = 2.0f * size,
            ScaleAmountMax = 3.9f * size,
            ScaleAmountCurve = _grow,
            ColorRamp = Fade(colour, 0.56f),
        });

    }

    /// <summary>
    /// Water version of the ground effects: a tall geyser column of spray plus a flatter spray
    /// skirt, both using the spray material with pale tints.
    /// </summary>
    private static void WaterBlastPlume(Vector3 surface, float size)
    {
        const float Life = 3.8f;
        // The host lives 3.8 s plus Host's margin, which covers the geyser; the skirt's 2.6 s fits
        // inside it.
        Node3D host = Host(surface, Life);
        if (host == null) return;

        FireWind.Reading wind = FireWind.CurrentAt(surface);
        // Over water the secondary effect is white spray rather than a
        // dark smoke cloud.

        Emit(host, new CpuParticles3D
        {
            Name = "WaterGeyser",
            Mesh = _puffMesh,
            MaterialOverride = _waterSprayMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Amount = Mathf.RoundToInt(28f * Mathf.Clamp(size, 0.6f, 2.5f)),
            Lifetime = Life,
            Explosiveness = 0.92f,
            Randomness = 0.35f,
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Ring,
            EmissionRingAxis = Vector3.Up,
            EmissionRingRadius = 1.6f * size,
            EmissionRingInnerRadius = 0.2f,
            EmissionRingHeight = 0.3f,
            Direction = Vector3.Up,
            Spread = 18f,
            InitialVelocityMin = 9.5f * size,
            InitialVelocityMax = 19f * size,
            Gravity = wind.SmokeGravity(-9.2f), // wet spray falls — weighty drops, not puffs
            DampingMin = 1.6f,
            DampingMax = 3f,
            // A slow lateral spin reads as roiling in the isometric view
            // without the angular aliasing a fast spin adds.
            AngleMin = 0f,
            AngleMax = 360f,
            AngularVelocityMin = -35f,
            AngularVelocityMax = 35f,
            AnimOffsetMin = 0f,
            AnimOffsetMax = 1f,
            ScaleAmountMin = 1.8f * size,
            ScaleAmountMax = 4.2f * size,
            ScaleAmountCurve = _grow,
            ColorRamp = Fade(new Color(0.84f, 0.9f, 0.94f, 1f), 0.72f),
        });

        // The spray skirt walking back out across the water.
        Emit(host, new CpuParticles3D
        {
            Name = "WaterSpraySkirt",
            Mesh = _puffMesh,
            MaterialOverride = _waterSprayMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Amount = Mathf.RoundToInt(22f * Mathf.Clamp(size, 0.6f, 2.2f)),
            Lifetime = 2.6f,
            Explosiveness = 0.95f,
            Randomness = 0.35f,
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Ring,
            EmissionRingAxis = Vector3.Up,
            EmissionRingRadius = 2.0f * size,
            EmissionRingInnerRadius = 0.6f * size,
            EmissionRingHeight = 0.25f,
            Direction = new Vector3(1f, 0.16f, 0f),
            Spread = 180f,
            Flatness = 0.85f,
            InitialVelocityMin = 8f * size,
            InitialVelocityMax = 15f * size,
            Gravity = wind.SmokeGravity(-2.4f),
            DampingMin = 4.5f,
            DampingMax = 7.5f,
            AngleMin = 0f,
            AngleMax = 360f,
            AngularVelocityMin = -45f,
            AngularVelocityMax = 45f,
            AnimOffsetMin = 0f,
            AnimOffsetMax = 1f,
            ScaleAmountMin = 1.6f * size,
            ScaleAmountMax = 3.4f * size,
            ScaleAmountCurve = _grow,
            ColorRamp = Fade(new Color(0.88f, 0.93f, 0.96f, 1f), 0.58f),
        });

    }

    /// <summary>
    /// Two-part blast smoke on one host: a dense stem rising from near the blast, and a wider cap
    /// emitted from a ring 2.6 × size higher. Both carry a WindFollower, so the column leans with
    /// the current wind while it lives.
    /// </summary>
    private static void FireSmokeColumn(Vector3 at, float size)
    {
        Node3D host = Host(at, 8.2f);
        if (host == null) return;
        FireWind.Reading wind = FireWind.CurrentAt(at);

        // Stem amount clamps size to 0.7–2.4; size 1 gives 22 puffs, each living 6.2 s.
        var stem = new CpuParticles3D
        {
            Name = "BlastSmokeStem",
            Mesh = _puffMesh,
            MaterialOverride = _fireSmokeMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Amount = Mathf.RoundToInt(22f * Mathf.Clamp(size, 0.7f, 2.4f)),
            Lifetime = 6.2f,
            Explosiveness = 0.86f,
            Randomness = 0.42f,
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = 0.85f * size,
            Direction = Vector3.Up,
            Spread = 34f,
            InitialVelocityMin = 2f * size,
            InitialVelocityMax = 4.8f * size,
            Gravity = wind.SmokeGravity(2f),
            DampingMin = 1.2f * size,
            DampingMax = 2.2f * size,
            AngleMin = 0f,
            AngleMax = 360f,
            AngularVelocityMin = -32f,
            AngularVelocityMax = 32f,
            AnimOffsetMin = 0f,
            AnimOffsetMax = 1f,
            ScaleAmountMin = 2.8f * size,
            ScaleAmountMax = 5.4f * size,
            ScaleAmountCurve = _grow,
            ColorRamp = Fade(new Color(0.08f, 0.075f, 0.07f, 1f), 0.88f),
        };
        stem.AddChild(new WindFollower { Target = stem, BuoyancyY = 2f, Kind = WindFollower.Layer.Smoke });
        Emit(host, stem);

        // The cap lives 8.2 s, the longest layer, matching the host's 8.2 s.
        var cap = new CpuParticles3D
        {
            Name = "BlastSmokeCap",
            Mesh = _puffMesh,
            MaterialOverride = _smokeMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Position = Vector3.Up * (2.6f * size),
            Amount = Mathf.RoundToInt(14f * Mathf.Clamp(size, 0.7f, 2.2f)),
            Lifetime = 8.2f,
            Explosiveness = 0.88f,
            Randomness = 0.4f,
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Ring,
            EmissionRingAxis = Vector3.Up,
            EmissionRingRadius = 1.4f * size,
            EmissionRingInnerRadius = 0.3f * size,
            EmissionRingHeight = 0.6f * size,
            Direction = Vector3.Up,
            Spread = 58f,
            InitialVelocityMin = 1.2f * size,
            InitialVelocityMax = 3f * size,
            Gravity = wind.SmokeGravity(1.25f),
            DampingMin = 0.9f,
            DampingMax = 1.8f,
            AngleMin = 0f,
            AngleMax = 360f,
            AngularVelocityMin = -20f,
            AngularVelocityMax = 20f,
            AnimOffsetMin = 0f,
            AnimOffsetMax = 1f,
            ScaleAmountMin = 4.2f * size,
            ScaleAmountMax = 7.4f * size,
            ScaleAmountCurve = _grow,
            ColorRamp = Fade(new Color(0.11f, 0.105f, 0.1f, 1f), 0.66f),
        };
        cap.AddChild(new WindFollower { Target = cap, BuoyancyY = 1.25f, Kind = WindFollower.Layer.Smoke });
        Emit(host, cap);
    }

    /// <summary>
    /// Haze lasts 3.8 s times size clamped to 0.7–2, so size 1 gives 3.8 s and size 3 gives 7.6 s.
    /// Its strength uses a separate 0.6–1.8 clamp.
    /// </summary>
    private static void BlastHeatHaze(Vector3 at, float size)
    {
        const float BaseLife = 3.8f;
        float life = BaseLife * Mathf.Clamp(size, 0.7f, 2f);
        Node3D host = Host(at, life);
        if (host == null) return;

        ShaderMaterial mat =
            FireWind.CreateHeatHazeMaterial(0.042f * Mathf.Clamp(size, 0.6f, 1.8f));
        // A height of 4.8 × size, centred 2.2 × size up, puts the quad's lower edge 0.2 × size
        // below the node. The node itself sits 0.4 × size above the blast, so the haze starts just
        // above it. The mesh is created per call because its dimensions depend on size.
        var haze = new MeshInstance3D
        {
            Name = "BlastHeatHaze",
            Position = Vector3.Up * (0.4f * size),
            Mesh = new QuadMesh
            {
                Size = new Vector2(3.6f * size, 4.8f * size),
                CenterOffset = new Vector3(0f, 2.2f * size, 0f),
            },
            MaterialOverride = mat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            ExtraCullMargin = 2.5f * size,
        };
        host.AddChild(haze);

        // Strength eases to zero over the full life; the host timer frees the haze afterwards.
        host.CreateTween()
            .TweenProperty(mat, "shader_parameter/strength", 0f, life)
            .SetEase(Tween.EaseType.In)
            .SetTrans(Tween.TransitionType.Quad);
    }

    /// <summary>
    /// Repeated smaller cookoffs over a few seconds, as a destroyed vehicle's
    /// ammunition goes up. Best-effort: nothing is spawned if there is no
    /// scene tree.
    /// </summary>
    private static void CookOff(Vector3 at, float size)
    {
        // Bails if the main loop is not a SceneTree. Each pop's calls also go through Host, which
        // does its own checks.
        if (Engine.GetMainLoop() is not SceneTree tree) return;

        // GD.RandRange on ints includes both ends, giving 2 to 4 pops. These draws use the global
        // generator rather than the shrapnel seed, so pops can differ between instances.
        int pops = GD.RandRange(2, 4);
        for (int i = 0; i < pops; i++)
        {
            float delay = (float)GD.RandRange(0.4, 2.8);
            // Offsets reach ±1.2 sideways and 0 to 0.8 up, scaled by size; a size-2 blast spreads
            // pops over ±2.4.
            Vector3 spot = at + new Vector3(
                (float)GD.RandRange(-1.2, 1.2),
                (float)GD.RandRange(0.0, 0.8),
                (float)GD.RandRange(-1.2, 1.2)) * size;
            // Timers belong to the tree, so pops still fire after whatever caused the blast is
            // gone. Each lambda captures its own spot.
            tree.CreateTimer(delay).Timeout += () =>
            {
                HotCore(spot, 1f * size, 0.18f);
                Flash(spot, new Color(1f, 0.6f, 0.25f, 1f), 9f * size, 12f * size, 0.5f);
                Fireball(spot, 1.4f * size, 0.75f, 10, 1.4f);
                FlameBurst(spot, 1.1f * size, 0.65f, Mathf.RoundToInt(10f * size));
                Sparks(spot, Vector3.Up, Mathf.RoundToInt(30f * size), 12f * size, 80f, 0.9f);
                Sfx.Play(SfxCue.Explosion, spot, -10f);
                Shake(spot, 0.25f * size, 25f * size);
            };
        }
    }

    /// <summary>
    /// Damage smoke from a wreck as it wallows or dies, so a smashed
    /// tank visibly trails instead of going suddenly silent.
    /// </summary>
    public static void LingeringSmoke(Node3D parent, Vector3 offset, float seconds, float size = 1f)
    {
        // Same guards as LingeringFire: headless instances and parents outside the tree get no
        // smoke.
        if (LaunchOptions.Headless || !parent.IsInsideTree()) return;
        EnsureResources();

        FireWind.Reading wind = FireWind.Current();
        // Not sent through Emit. It emits continuously as a child of the wreck, so it moves with
        // the wreck and is freed with it.
        var smoke = new CpuParticles3D
        {
            Name = "WreckSmoke",
            Mesh = _puffMesh,
            MaterialOverride = _smokeMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Position = offset,
            Amount = 24,
            Lifetime = 4.5f,
            Randomness = 0.4f,
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = 0.6f * size,
            Direction = Vector3.Up,
            Spread = 12f,
            InitialVelocityMin = 1f,
            InitialVelocityMax = 2f,
            Gravity = wind.SmokeGravity(0.55f),
            AngleMin = 0f,
            AngleMax = 360f,
            AngularVelocityMin = -20f,
            AngularVelocityMax = 20f,
            AnimOffsetMin = 0f,
            AnimOffsetMax = 1f,
            ScaleAmountMin = 1.6f * size,
            ScaleAmountMax = 3f * size,
            ScaleAmountCurve = _grow,
            ColorRamp = Fade(new Color(0.09f, 0.085f, 0.08f, 1f), 0.65f),
        };
        smoke.AddChild(new WindFollower { Target = smoke, BuoyancyY = 0.55f, Kind = WindFollower.Layer.Smoke });
        parent.AddChild(smoke);
        smoke.Emitting = true;

        // Two timers: the first stops emission after seconds, and the second frees the emitter 5 s
        // later (its 4.5 s particle lifetime plus 0.5 s) so the last puffs finish. Both check
        // validity in case the wreck was freed first.
        SceneTree tree = parent.GetTree();
        tree.CreateTimer(seconds).Timeout += () =>
        {
            if (GodotObject.IsInstanceValid(smoke)) smoke.Emitting = false;
        };
        tree.CreateTimer(seconds + 4.5f + 0.5f).Timeout += () =>
        {
            if (GodotObject.IsInstanceValid(smoke)) smoke.QueueFree();
        };
    }

    /// <summary>Shakes the active camera, falling off with distance from the blast.</summary>
    public static void Shake(Vector3 at, float strength, float radius)
    {
        if (LaunchOptions.Headless) return;
        if (Engine.GetMainLoop() is not SceneTree tree || tree.Root is not { } root) return;
        Camera3D camera = root.GetViewport()?.GetCamera3D();
        if (camera is null) return;

        // Quadratic falloff: the trauma added is strength × (1 − distance/radius)², which is zero
        // at or beyond radius. Radius is floored at 0.1 to avoid dividing by zero.
        float distance = (float)camera.GlobalPosition.DistanceTo(at);
        float falloff = 1f - Mathf.Clamp(distance / Mathf.Max(radius, 0.1f), 0f, 1f);
        if (falloff > 0f)
            CameraShake.Add(root, camera, strength * falloff * falloff);
    }

    // A transient parent under the scene root that frees itself once its
    // effects have finished.
    private static Node3D Host(Vector3 at, float life)
    {
        // Both guards return null, and callers treat null as "spawn nothing".
        if (LaunchOptions.Headless) return null;
        if (Engine.GetMainLoop() is not SceneTree tree || tree.Root is not { } root) return null;

        EnsureResources();
        var host = new Node3D { Name = "ImpactFX" };
        root.AddChild(host);
        host.GlobalPosition = at;
        // The host is freed at life plus a 0.3 s margin. The timer belongs to the tree, so it
        // fires even though nothing else keeps a reference to the host.
        tree.CreateTimer(life + 0.3f).Connect(SceneTreeTimer.SignalName.Timeout, Callable.From(host.QueueFree));
        return host;
    }

    private static void Emit(Node3D host, CpuParticles3D particles)
    {
        // Forces world-space one-shot emission, so particles stay where they spawned even though
        // they hang off a host node. An unset Explosiveness (0) becomes 0.95, while a caller's own
        // nonzero value is kept. Restart comes before Emitting so the burst starts from frame
        // zero.
        particles.LocalCoords = false;
        particles.OneShot = true;
        if (particles.Explosiveness <= 0)
            particles.Explosiveness = 0.95f;
        particles.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        host.AddChild(particles);
        particles.Restart();
        particles.Emitting = true;
    }

    /// <summary>
    /// Directions with length² of 0.0001 or less fall back to straight up instead of being
    /// normalised.
    /// </summary>
    private static Vector3 Aim(Vector3 direction) =>
        direction.LengthSquared() > 0.0001f ? direction.Normalized() : Vector3.Up;

    /// <summary>
    /// Scrap thrown from a blast point. A non-zero seed replays the same
    /// throw everywhere, so the server and every peer see the same shower.
    /// </summary>
    public static void Shrapnel(Vector3 at, Vector3 direction, int count, float speed, float size, Color paint, bool burning, ulong seed = 0)
    {
        // Always thrown as metal from a single point (zero extents), with a 28 s piece lifetime.
        // DrawShrapnel repeats these values, so its output matches this throw when direction is
        // up.
        Throw(
            DebrisFX.Material.Metal,
            at,
            Vector3.Zero,
            direction,
            count,
            speed,
            size,
            paint,
            burning,
            28f,
            seed);
    }

    /// <summary>
    /// Non-burning debris of any material, thrown from a box of the given extents with an unseeded
    /// generator. Piece lifetime depends on the material: leaves 6 s, wood and stone 2.5 s,
    /// everything else 12 s.
    /// </summary>
    public static void Chunks(
        DebrisFX.Material material,
        Vector3 at,
        Vector3 extents,
        Vector3 direction,
        int count,
        float speed,
        float size = 1f,
        Color? tint = null)
    {
        Throw(material, at, extents, direction, count, speed, size,
            tint, burning: false, lifetime: material switch
            {
                DebrisFX.Material.Leaves => 6f,
                DebrisFX.Material.Wood or DebrisFX.Material.Stone => 2.5f,
                _ => 12f,
            });
    }

    /// <summary>
    /// Shared throw for shrapnel and chunks. Pieces are drawn one by one from a single generator
    /// and added directly under the scene root, so they outlive whatever threw them.
    /// </summary>
    private static void Throw(
        DebrisFX.Material material,
        Vector3 at,
        Vector3 extents,
        Vector3 direction,
        int count,
        float speed,
        float size,
        Color? tint,
        bool burning,
        float lifetime,
        ulong seed = 0)
    {
        // Headless instances keep only burning throws, and only when the fire field is
        // authoritative. Those pieces are built bare and serve only to heat the ground.
        bool headless = LaunchOptions.Headless;
        if (headless
            && (!burning || FireField.Current is not { IsAuthority: true }))
        {
            return;
        }
        if (Engine.GetMainLoop() is not SceneTree { Root: { } root }) return;
        // Visual resources are skipped headless, but chunk meshes are still needed for each
        // piece's half-height.
        if (!headless) EnsureResources();
        EnsureChunkResources();

        Vector3 aim = Aim(direction);
        Mesh[] meshes = _chunkMeshes[material];
        StandardMaterial3D coat = CoatFor(material, tint);
        bool metal = material == DebrisFX.Material.Metal;
        // A zero seed means random: two 32-bit Randi calls fill the 64 bits. A non-zero seed makes
        // the throw reproducible on every instance.
        var rng = new RandomNumberGenerator
        {
            Seed = seed != 0 ? seed : ((ulong)GD.Randi() << 32) | GD.Randi(),
        };

        for (var i = 0; i < count; i++)
        {
            // The draw is taken before the cap and headless checks, so every index uses the same
            // random numbers. Skipping a piece never shifts the throws after it, and instances
            // that spawn different subsets still agree on each piece.
            ChunkThrow draw = DrawThrow(
                rng,
                aim,
                extents,
                speed,
                lifetime,
                burning);
            // Past the cap, new pieces are dropped rather than replacing older ones.
            if (_liveChunks >= MaxChunks) continue;
            if (headless && !draw.Burning) continue;

            var piece = new ChunkPiece
            {
                Name = "Chunk",
                Velocity = draw.Velocity,
                SpinAxis = draw.SpinAxis,
                SpinRate = draw.SpinRate,
                Lifetime = draw.Lifetime,
                Kind = material,
            };
            root.AddChild(piece);
            piece.GlobalPosition = at + draw.Offset;
            // MeshPick is reduced modulo the set's length to choose a shape. For metal, every
            // third piece (index 2, 5, 8…) uses the charred material, and trail is set, so metal
            // pieces always leave smoke.
            piece.Build(
                meshes[draw.MeshPick % (uint)meshes.Length],
                metal && i % 3 == 2 ? _charMat : coat,
                size * draw.SizeScale,
                draw,
                metal,
                headless);
        }
    }

    /// <summary>
    /// Draws one piece's throw from rng in a fixed order of eighteen calls, burning or not, so the
    /// sequence depends only on the seed and the piece's index.
    /// </summary>
    private static ChunkThrow DrawThrow(
        RandomNumberGenerator rng,
        Vector3 aim,
        Vector3 extents,
        float speed,
        float lifetime,
        bool burning)
    {
        // The aim is jittered by up to ±0.8 on each axis before normalising, which scatters pieces
        // in a cone around it.
        Vector3 axis = (aim + new Vector3(
            rng.Randf() - 0.5f,
            rng.Randf() - 0.5f,
            rng.Randf() - 0.5f) * 1.6f).Normalized();
        // Drawn every time, even when unused, so the order of calls never changes.
        float spray = (float)rng.Randf();
        // Pieces aimed flatter than Y 0.15 are lifted to between 0.15 and 0.55 and renormalised,
        // so nothing is thrown down into the ground. For example, spray 0.5 sets Y to 0.35 before
        // normalising.
        if (axis.Y < 0.15f)
            axis = new Vector3(
                axis.X,
                0.15f + spray * 0.4f,
                axis.Z).Normalized();
        // The start offset can be anywhere inside the extents box. Shrapnel passes zero extents,
        // so its pieces all start at the blast point plus 0.2 along their own axis.
        var offset = new Vector3(
            extents.X * (rng.Randf() * 2.0f - 1.0f),
            extents.Y * (rng.Randf() * 2.0f - 1.0f),
            extents.Z * (rng.Randf() * 2.0f - 1.0f));
        // Launch speed is 40% to 100% of speed, along the axis.
        var velocity = axis * (float)rng.RandfRange(speed * 0.4f, speed);
        var axis_spin = new Vector3(
            rng.Randf() - 0.5f,
            rng.Randf() - 0.5f,
            rng.Randf() - 0.5f).Normalized();
        var spin = (float)rng.RandfRange(4.0f, 14.0f);
        var life = lifetime * (float)rng.RandfRange(0.8f, 1.2f);
        uint mesh = rng.Randi();
        float pilot = (float)rng.RandfRange(0.7f, 1.3f);
        // A piece burns with a 35% chance, and only if the throw is burning. The fire and smoke
        // durations are drawn either way.
        bool flames = (float)rng.Randf() < 0.35f && burning;
        var fire = (float)rng.RandfRange(2.5f, 7.0f);
        var smoke = (float)rng.RandfRange(6.0f, 14.0f);
        // FireFor is zero for non-burning pieces, which keeps BurnAt and HeatWhatItLiesOn at zero
        // for them.
        return new ChunkThrow(
            offset + axis * 0.2f,
            velocity,
            axis_spin,
            spin,
            life,
            mesh,
            pilot,
            flames,
            flames ? fire : 0f,
            smoke);
    }

    /// <summary>
    /// One piece's drawn parameters. SizeScale multiplies the throw's size, and FireFor is both the
    /// flame duration and the span over which the piece heats the ground.
    /// </summary>
    private readonly record struct ChunkThrow(
        Vector3 Offset,
        Vector3 Velocity,
        Vector3 SpinAxis,
        float SpinRate,
        float Lifetime,
        uint MeshPick,
        float SizeScale,
        bool Burning,
        float FireFor,
        float SmokeFor);

    /// <summary>Read-only parity draw for melee shrapnel validation.</summary>
    internal static (Vector3 Offset, Vector3 Velocity, bool Burning)[] DrawShrapnel(
        ulong seed, int count, float speed, bool burning)
    {
        // Mirrors Shrapnel with an upward aim, zero extents and a 28 s lifetime. The same seed,
        // count, speed and burning flag give the same offsets, velocities and burn flags as the
        // spawned pieces; the blast position is not added to the offsets.
        var rng = new RandomNumberGenerator { Seed = seed };
        var result = new (Vector3, Vector3, bool)[count];
        for (int i = 0; i < count; i++)
        {
            ChunkThrow t = DrawThrow(rng, Aim(Vector3.Up), Vector3.Zero, speed, 28f, burning);
            result[i] = (t.Offset, t.Velocity, t.Burning);
        }
        return result;
    }

    /// <summary>Seed for one vehicle's throw - public so it is testable.</summary>
    public static ulong ShrapnelSeed(long vehicleId, bool wreckBlast = false) => (ulong)((vehicleId * unchecked((long)0x9E3779B97F4A7C15)) ^ (wreckBlast ? unchecked((long)0xC2B2AE3D27D4EB4F) : unchecked((long)0x165667919E3779A9))) | 1UL;

    /// <summary>Burn strength at a piece's age — public for the heat-discipline test.</summary>
    internal static float ShrapnelBurnAt(float age, float burnsFor) => ChunkPiece.BurnAt(age, burnsFor);
    /// <summary>Heat a burning shot lands with.</summary>
    internal static float ShrapnelLandingHeat => 2.8f;

    // Chunk mesh sets, one per debris material. Each is a few primitives
    // chosen by eye rather than authored props, so these don't depend on
    // any scene.
    private static void EnsureChunkResources()
    {
        // Built on the first throw, headless included.
        if (_chunkMeshes != null) return;

        var meshes = new Dictionary<DebrisFX.Material, Mesh[]>();
        // Metal scrap is flat plates and a bar, plus two small blocks.
        meshes[DebrisFX.Material.Metal] =
        [
            new BoxMesh { Size = new Vector3(0.55f, 0.03f, 0.4f) },
            new BoxMesh { Size = new Vector3(0.8f, 0.03f, 0.22f) },
            new BoxMesh { Size = new Vector3(0.35f, 0.025f, 0.3f) },
            new BoxMesh { Size = new Vector3(0.9f, 0.05f, 0.08f) },
            new BoxMesh { Size = new Vector3(0.28f, 0.22f, 0.3f) },
            new BoxMesh { Size = new Vector3(0.2f, 0.16f, 0.24f) },
        ];
        meshes[DebrisFX.Material.Wood] =
        [
            DebrisFX.CreateBarkMesh(0.36f, 0.12f, 0.02f, 0.28f),
            DebrisFX.CreateBarkMesh(0.26f, 0.09f, 0.016f, 0.24f),
            DebrisFX.CreateBarkMesh(0.2f, 0.07f, 0.014f, 0.2f),
            DebrisFX.CreateBarkMesh(0.3f, 0.1f, 0.018f, 0.26f),
        ];
        // Stone and dirt use low-poly squashed spheres from Pebble.
        meshes[DebrisFX.Material.Stone] =
        [
            Pebble(0.14f, 0.8f),
            Pebble(0.1f, 0.7f),
            Pebble(0.18f, 0.65f),
            Pebble(0.12f, 0.75f),
            Pebble(0.15f, 0.6f),
        ];
        meshes[DebrisFX.Material.Dirt] =
        [
            Pebble(0.09f, 0.75f),
            Pebble(0.12f, 0.6f),
            Pebble(0.07f, 0.85f),
        ];
        // Glass panes are 0.008 thick, and all of them use the shared transparent pane material.
        meshes[DebrisFX.Material.Glass] =
        [
            new BoxMesh { Size = new Vector3(0.22f, 0.008f, 0.14f) },
            new BoxMesh { Size = new Vector3(0.14f, 0.008f, 0.18f) },
            new BoxMesh { Size = new Vector3(0.3f, 0.008f, 0.06f) },
        ];
        meshes[DebrisFX.Material.Leaves] =
        [
            new BoxMesh { Size = new Vector3(0.45f, 0.025f, 0.025f) },
            new BoxMesh { Size = new Vector3(0.3f, 0.02f, 0.02f) },
        ];
        _chunkMeshes = meshes;

        // Charred coat used for every third metal piece.
        _charMat = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.07f, 0.065f, 0.06f),
            Metallic = 0.4f,
            Roughness = 0.8f,
        };
        // Alpha-blended, with culling off so thin panes show from both sides.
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
    /// Glass always gets the pane material and ignores tint. Other materials take the tint or a
    /// per-material default, and metal is darkened by 30% first, so default metal (0.22, 0.22,
    /// 0.23) becomes about (0.154, 0.154, 0.161). Materials are cached by final colour, so each
    /// distinct paint builds one material that lasts as long as the process.
    /// </summary>
    private static StandardMaterial3D CoatFor(DebrisFX.Material material, Color? tint)
    {
        if (material == DebrisFX.Material.Glass) return _paneMat;

        Color colour = tint ?? material switch
        {
            DebrisFX.Material.Wood => new Color(0.36f, 0.26f, 0.18f),
            DebrisFX.Material.Stone => new Color(0.52f, 0.51f, 0.49f),
            DebrisFX.Material.Dirt => new Color(0.3f, 0.23f, 0.16f),
            DebrisFX.Material.Leaves => new Color(0.3f, 0.22f, 0.13f),
            _ => new Color(0.22f, 0.22f, 0.23f),
        };
        bool metal = material == DebrisFX.Material.Metal;
        if (metal) colour = colour.Darkened(0.3f);

        if (!_paintMats.TryGetValue(colour, out StandardMaterial3D coat))
        {
            coat = new StandardMaterial3D
            {
                AlbedoColor = colour,
                Metallic = metal ? 0.2f : 0f,
                Roughness = metal ? 0.75f : 0.92f,
            };
            _paintMats[colour] = coat;
        }
        return coat;
    }

    /// <summary>
    /// Five segments and two rings give a coarse, faceted rock. squash sets height as a fraction of
    /// the diameter: r 0.1 with squash 0.7 gives height 0.14.
    /// </summary>
    internal static SphereMesh Pebble(float r, float squash) => new()
    {
        Radius = r,
        Height = r * 2f * squash,
        RadialSegments = 5,
        Rings = 2,
    };

    private sealed partial class ChunkPiece : Node3D, FireWarmth.ISource
    {
        /// <summary>
        /// Pieces use their own gravity of 13 and are moved by hand in _Process rather than by the
        /// physics engine. Rays are used only to find what they land on.
        /// </summary>
        private const float Gravity = 13f;
        private const float SmokeBuoyancyY = 0.9f;
        /// <summary>
        /// Peak burn strength, held until the final BurnFade second of the burn.
        /// </summary>
        public const float BurnStrength = 0.7f;
        public const float BurnFade = 1f;

        public Vector3 Velocity, SpinAxis = Vector3.Up;
        public float SpinRate, Lifetime = 12f;
        public DebrisFX.Material Kind;

        /// <summary>
        /// _halfHeight is the scaled mesh half-height; it keeps a piece resting on its bottom
        /// rather than its centre.
        /// </summary>
        private float _halfHeight, _age;
        private int _bounces;
        private bool _settled;
        /// <summary>
        /// Instance id of the collider a settled piece rests on, or 0 for bare terrain. It is
        /// checked each frame to see whether the support has gone.
        /// </summary>
        private ulong _supportingInstanceId;
        private bool _fading;
        /// <summary>
        /// Makes sure _liveChunks is decremented once, and only for pieces that Build counted.
        /// </summary>
        private bool _counted;
        private CpuParticles3D _fire, _smoke;
        private float _fireFor, _smokeFor;
        private float _flameBuoyancyY;
        private float _scale = 1f;
        private float _burnsFor;
        /// <summary>
        /// Countdown to the next heating attempt. It starts at zero, so a burning piece tries on
        /// its first settled frame.
        /// </summary>
        private float _heatIn;

        /// <summary>
        /// A settled burning piece tries to ignite nearby ground every 2 s, within HeatReach, with
        /// heat HeatAtFullBurn × the current burn strength.
        /// </summary>
        private const float HeatEvery = 2f;
        public const float HeatAtFullBurn = 4f;
        private const float HeatReach = 1.3f;

        /// <summary>Burn strength at an age, fading out over the last second of the burn.</summary>
        public static float BurnAt(float age, float burnsFor)
        {
            // Zero outside [0, burnsFor). Otherwise it is 0.7 until the last second, then falls
            // linearly. For burnsFor 5, age 4.5 gives 0.7 × 0.5 = 0.35 and age 2 gives 0.7.
            if (burnsFor <= 0f || age >= burnsFor || age < 0f) return 0f;
            return BurnStrength * Mathf.Clamp(
                (burnsFor - age) / BurnFade, 0f, 1f);
        }

        public float LiveWarmthScale
        {
            // Warmth follows the burn curve only for pieces that have a flame emitter; bare
            // headless pieces report zero here.
            get { return _fire is null ? 0f : BurnAt(_age, _fireFor); }
        }

        public float WarmthReach
        {
            // A piece at scale 1 has reach 2 and contact radius 0.5; both are clamped for very
            // small or very large pieces.
            get { return Mathf.Clamp(2f * _scale, 1.2f, 3f); }
        }

        public float ContactRadius
        {
            get { return Mathf.Clamp(0.5f * _scale, 0.35f, 0.8f); }
        }

        public void Build(
            Mesh mesh,
            StandardMaterial3D material,
            float size,
            ChunkThrow draw,
            bool trail,
            bool bare)
        {
            // Counted before the bare return, so headless pieces also count toward MaxChunks.
            _liveChunks++;
            _counted = true;
            // Everything the burn needs is decided by the draw; the age
            // gate in _Process is what turns the flames and smoke off.
            bool burning = draw.Burning;
            _burnsFor = draw.FireFor;
            // Piece scale is clamped to 0.2–3.9 and applied to the node, so the mesh and any child
            // emitters scale with it.
            float scale = Mathf.Clamp(size, 0.2f, 3.9f);
            _scale = scale;
            Scale = Vector3.One * scale;
            // Half-height in world units: the mesh bounds times scale.
            _halfHeight = (float)(mesh.GetAabb().Size.Y * 0.5 * scale);
            // Headless pieces stop here with no mesh, smoke or flame. Their burn duration is
            // already set, so HeatWhatItLiesOn still heats the field.
            if (bare) return;
            AddChild(new MeshInstance3D
            {
                Name = "Mesh",
                Mesh = mesh,
                MaterialOverride = material,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            });
            // Non-metal pieces that are not burning get nothing more; metal always trails smoke.
            if (!trail && !burning) return;
            FireWind.Reading wind = FireWind.CurrentAt(GlobalPosition);
            _smoke = new()
            {
                Name = "Smoke",
                Mesh = _puffMesh,
                MaterialOverride = burning
                    ? _fireSmokeMat
                    : _smokeMat,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                LocalCoords = false,
                Amount = 28,
                Lifetime = 2.2f,
                Randomness = 0.4f,
                Direction = Vector3.Up,
                Spread = 25f,
                InitialVelocityMin = 0.2f,
                InitialVelocityMax = 0.8f,
                Gravity = wind.SmokeGravity(SmokeBuoyancyY),
                DampingMin = 0.8f,
                DampingMax = 1.6f,
                AngleMin = 0f,
                AngleMax = 360f,
                AngularVelocityMin = -25f,
                AngularVelocityMax = 25f,
                AnimOffsetMin = 0f,
                AnimOffsetMax = 1f,
                ScaleAmountMin = 0.55f,
                ScaleAmountMax = 1.15f,
                ScaleAmountCurve = _grow,
                ColorRamp = Fade(
                    burning
                        ? new Color(0.08f, 0.075f, 0.07f, 1f)
                        : new Color(0.4f, 0.38f, 0.35f, 1f),
                    burning ? 0.68f : 0.32f),
            };
            AddChild(_smoke);
            _smoke.Emitting = true;
            // Burning pieces smoke for their drawn 6 to 14 s; cold metal trails smoke for only 1.2
            // s.
            _smokeFor = burning ? draw.SmokeFor : 1.2f;
            if (burning)
            {
                EnsureFlameResources();
                // Small world-space flame emitter at the piece's origin, so its particles stream
                // behind as the piece flies. Its lifetime is then cut to 0.5.
                _fire = Flames(
                    Vector3.Zero,
                    0.45f,
                    18,
                    0.08f,
                    localCoords: false);
                _fire.Lifetime = 0.5f;
                // The Y component of the gravity Flames computed is kept as the buoyancy that
                // FollowWind passes to FlameGravity every frame.
                _flameBuoyancyY = (float)_fire.Gravity.Y;
                AddChild(_fire);
                _fire.Emitting = true;
                _fireFor = draw.FireFor;
                // Joining FireWarmth makes the piece a warmth source; _ExitTree leaves it.
                FireWarmth.Join(this);
            }
        }

        /// <summary>
        /// Re-aims the smoke and flame at the current wind every frame
        /// while they are still emitting.
        /// </summary>
        private void FollowWind()
        {
            // Skips the wind sample once both emitters have stopped.
            bool smokeOn = _smoke is not null && _smoke.Emitting;
            bool fireOn = _fire is not null && _fire.Emitting;
            if (!smokeOn && !fireOn)
                return;
            FireWind.Reading wind = FireWind.CurrentAt(GlobalPosition);
            if (smokeOn)
                _smoke.Gravity = wind.SmokeGravity(SmokeBuoyancyY);
            if (fireOn)
                _fire.Gravity = wind.FlameGravity(_flameBuoyancyY);
        }

        public override void _Process(double delta)
        {
            var dt = (float)delta;
            _age += dt;
            // Emitters stop by age: fire after FireFor, smoke after SmokeFor. Particles already
            // alive play out.
            if (_fire is not null && _fire.Emitting && _age > _fireFor)
                _fire.Emitting = false;
            if (_smoke is not null && _smoke.Emitting && _age > _smokeFor)
                _smoke.Emitting = false;
            FollowWind();
            // After Lifetime the piece shrinks to 1% over 0.6 s (metal) or 1.2 s (others) and
            // frees itself; the _fading flag limits this to one tween. Motion continues during the
            // fade.
            if (_age > Lifetime && !_fading)
            {
                _fading = true;
                Tween fade = CreateTween();
                float melt = Kind == DebrisFX.Material.Metal ? 0.6f : 1.2f;
                fade.TweenProperty(
                        this, "scale",
                        Vector3.One * 0.01f, melt)
                    .SetEase(Tween.EaseType.In);
                fade.TweenCallback(Callable.From(QueueFree));
            }
            if (_settled) // a settled chunk still feels gravity if what it rests on goes
            {
                // A settled piece first heats what it lies on, then checks whether it should fall
                // again.
                HeatWhatItLiesOn(dt);
                bool drop = false;
                // A recorded support that has been freed or has left the tree makes the piece
                // drop.
                if (_supportingInstanceId != 0)
                {
                    GodotObject supporting =
                        GodotObject.InstanceFromId(_supportingInstanceId);
                    if (supporting is null || !IsInstanceValid(supporting)
                        || (supporting is Node node && !node.IsInsideTree()))
                        drop = true;
                }
                if (!drop)
                {
                    // Ground is the higher of the terrain height and a short downward ray from
                    // just above the piece to just below its bottom. It is negative infinity when
                    // there is no world runtime and the ray hits nothing.
                    float ground = WorldRuntime.Current is { } world
                        ? world.HeightAt((float)GlobalPosition.X, (float)GlobalPosition.Z)
                        : float.NegativeInfinity;
                    PhysicsDirectSpaceState3D probeSpace = GetWorld3D()?.DirectSpaceState;
                    if (probeSpace is not null)
                    {
                        var probe = PhysicsRayQueryParameters3D.Create(
                            GlobalPosition + Vector3.Up * 0.1f,
                            GlobalPosition + Vector3.Down * (_halfHeight + 0.25f),
                            LandMask);
                        Godot.Collections.Dictionary below = probeSpace.IntersectRay(probe);
                        if (below.Count > 0)
                            ground = (float)Mathf.Max(ground, below[Interned.Key("position")].AsVector3().Y);
                    }
                    // If the piece's bottom sits more than 0.12 above that ground, the support has
                    // moved or gone and the piece falls.
                    if (GlobalPosition.Y - _halfHeight > ground + 0.12f)
                        drop = true;
                }

                // A dropped piece starts falling again at 1 downward with a new random spin. These
                // draws use the global generator, not the throw seed.
                if (drop)
                {
                    _settled = false;
                    _supportingInstanceId = 0;
                    Velocity = new Vector3(0f, -1f, 0f);
                    SpinAxis = new Vector3(
                        (float)GD.RandRange(-1.0, 1.0),
                        (float)GD.RandRange(-1.0, 1.0),
                        (float)GD.RandRange(-1.0, 1.0)).Normalized();
                    SpinRate = (float)GD.RandRange(3.0, 7.0);
                }
                else
                {
                    // Still supported: settled pieces skip the motion step entirely.
                    return;
                }
            }

            // Simple integration: gravity 13 downward, then drag of 15% per second. At 60 fps,
            // velocity is scaled by about 0.9975 per frame.
            Velocity += Vector3.Down * Gravity * dt;
            Velocity *= 1f - 0.15f * dt;
            Vector3 before = GlobalPosition;
            Vector3 next = before + Velocity * dt;
            Rotate(SpinAxis, SpinRate * dt);

            float height = WorldRuntime.Current is { } wcentral
                ? wcentral.HeightAt((float)next.X, (float)next.Z)
                : float.NegativeInfinity;
            ulong impacted = 0;
            PhysicsDirectSpaceState3D space = GetWorld3D()?.DirectSpaceState;
            if (space is not null)
            {
                // The ray runs from the current position to the next one, extended by the
                // half-height, so a surface crossed during the step is still found.
                var query = PhysicsRayQueryParameters3D.Create(
                    before,
                    next + Vector3.Down * _halfHeight,
                    LandMask);
                Godot.Collections.Dictionary hit = space.IntersectRay(query);
                if (hit.Count > 0)
                {
                    // Scrap can land on something standing above the
                    // terrain; prefer the thing actually hit over the
                    // terrain height below it.
                    float stackingReading = (float)hit[Interned.Key("position")].AsVector3().Y;
                    // Hits below the terrain height are ignored, so the terrain wins when the ray
                    // finds something underground.
                    if (stackingReading >= height)
                    {
                        height = stackingReading;
                        if (hit.TryGetValue(Interned.Key("collider"), out Variant collider))
                        {
                            GodotObject scatteredAll = collider.AsGodotObject();
                            if (scatteredAll is not null)
                                impacted = scatteredAll.GetInstanceId();
                        }
                    }
                }
            }

            // On contact the piece is placed resting on the surface. Falling faster than 2.5, it
            // bounces through Land; slower, it settles with a random yaw, keeps its current scale
            // and records what it rests on.
            if (next.Y - _halfHeight <= height)
            {
                next.Y = height + _halfHeight;
                if (Velocity.Y < -2.5f)
                {
                    Land(next);
                }
                else
                {
                    _settled = true;
                    _supportingInstanceId = impacted;
                    GlobalTransform = new Transform3D(
                        new Basis(Vector3.Up, (float)GD.RandRange(0.0, Mathf.Tau)).Scaled(
                            Scale),
                        next);
                }
            }
            else
            {
                GlobalPosition = next;
            }
        }

        /// <summary>
        /// Heat goes into what a settled chunk actually lies on, through
        /// the fire field's own ignition rules.
        /// </summary>
        private void HeatWhatItLiesOn(float dt)
        {
            // Does nothing for pieces that never burned or have finished burning.
            if (_burnsFor <= 0f || _age >= _burnsFor) return;
            _heatIn -= dt;
            if (_heatIn > 0f) return;
            // Reset to 2 s before the strength test, so a weak burn waits a full interval before
            // trying again.
            _heatIn = HeatEvery;
            float burn = BurnAt(_age, _burnsFor);
            // Below 0.15, which is the final ~0.2 s of the burn (0.7 × 0.21 ≈ 0.15), nothing is
            // sent. At full burn the heat is 4 × 0.7 = 2.8.
            if (burn < 0.15f) return;
            // Only the fire field's authority ignites; on other instances nothing is sent.
            if (FireField.Current is { } field
                && field.IsAuthority)
                field.ServerTryIgniteNear(
                    GlobalPosition,
                    HeatAtFullBurn * burn,
                    HeatReach);
        }

        private void Land(Vector3 p)
        {
            // speed is the downward impact speed as a positive number. A stone hitting at 10 comes
            // back up at 3.5 and keeps 55% of its horizontal speed.
            var speed = (float)-Velocity.Y;
            float restitution = Kind switch
            {
                DebrisFX.Material.Stone => 0.35f,
                DebrisFX.Material.Glass => 0.15f,
                DebrisFX.Material.Dirt or DebrisFX.Material.Leaves => 0.1f,
                _ => 0.3f,
            };
            Velocity = new Vector3(
                Velocity.X * 0.55f,
                speed * restitution,
                Velocity.Z * 0.55f);
            SpinRate *= 0.6f;
            // Dust, sparks and sound play on the first landing only; later bounces only lose
            // speed.
            if (_bounces++ > 0) return;
            Color dust = Kind switch
            {
                DebrisFX.Material.Dirt => new Color(0.36f, 0.28f, 0.2f),
                DebrisFX.Material.Stone => new Color(0.58f, 0.57f, 0.55f),
                DebrisFX.Material.Wood => new Color(0.6f, 0.5f, 0.36f),
                _ => new Color(0.45f, 0.4f, 0.33f),
            };
            if (Kind != DebrisFX.Material.Glass)
                Dust(p, Vector3.Up, dust, 0.7f + speed * 0.05f, 3, 1f, 1.2f, 0.1f, 0.4f);
            if (Kind == DebrisFX.Material.Glass)
                Sparks(p, Vector3.Up, 3, 2f, 80f, 0.2f);
            // A thud plays only for hits faster than 6 by stone, wood or metal.
            if (speed > 6f
                && Kind is DebrisFX.Material.Stone or DebrisFX.Material.Wood
                    or DebrisFX.Material.Metal)
                Sfx.Play(SfxCue.HitDull, p, -14);
        }

        public override void _ExitTree()
        {
            // Leaves the warmth sources, and gives back the live-chunk slot only once.
            FireWarmth.Leave(this);
            if (_counted)
            {
                _counted = false;
                _liveChunks--;
            }
        }
    }

    /// <summary>
    /// Cache of debris coat materials keyed by final colour, filled by CoatFor.
    /// </summary>
    private static readonly Dictionary<Color, StandardMaterial3D> _paintMats = new();

    /// <summary>
    /// Flame resources, filled by EnsureFlameResources; _flameMesh also serves as its built-once
    /// guard.
    /// </summary>
    private static QuadMesh _flameMesh;
    // One mesh shared by every wreck fire's anchored flame cores.
    private static ArrayMesh _wreckAnchoredMesh;
    private static ShaderMaterial _flameMat;
    private static QuadMesh _emberMesh;
    private static ShaderMaterial _emberMat;
    private static Curve _flameCurve;

    /// <summary>
    /// Keeps a wreck fire upright on a tilting hull and re-aims its
    /// emitters at the wind every frame.
    /// </summary>
    private sealed partial class UprightRig : Node3D, FireWarmth.ISource
    {
        /// <summary>
        /// Warmth read through FireWarmth.ISource. LingeringFire's tween lowers LiveWarmthScale
        /// from 1 to 0 over the fire's life.
        /// </summary>
        public float LiveWarmthScale { get; set; } = 1f;
        public float WarmthReach { get; init; } = 7.5f;
        public float ContactRadius { get; init; } = 1.6f;
        /// <summary>
        /// Flame emitters in Flames take world-space wind gravity each frame; those in LocalFlames
        /// take a gravity computed from the rig's own motion and frame.
        /// </summary>
        public List<CpuParticles3D> Flames { get; } = new();
        public List<CpuParticles3D> LocalFlames { get; } = new();
        public CpuParticles3D Embers { get; set; }
        public CpuParticles3D Smoke { get; set; }
        /// <summary>
        /// Last frame's position, used to estimate the rig's velocity.
        /// </summary>
        private Vector3 _prevPos;
        private bool _hasPrevPos;
        private Vector3 _smoothedVel;

        public override void _Ready()
        {
            // Joins warmth when the node becomes ready, and leaves on exit.
            FireWarmth.Join(this);
        }
        public override void _ExitTree()
        {
            FireWarmth.Leave(this);
        }
        public override void _Process(double delta)
        {
            // dt is floored at 0.0001 to avoid dividing by zero in the velocity estimate.
            var dt = Mathf.Max((float)delta, 0.0001f);
            // Only the parent's heading is kept. Its forward axis is flattened to a yaw, and the
            // rig's transform is rebuilt with that yaw alone, so hull pitch and roll never tilt
            // the fire. If forward points almost straight up or down (XZ length² of 0.01 or less),
            // yaw falls back to 0.
            var forward = GetParent<Node3D>().GlobalBasis.Z;
            var yaw = new Vector2(forward.X, forward.Z).LengthSquared() > 0.01f ? Mathf.Atan2(forward.X, forward.Z) : 0f;
            GlobalTransform = new Transform3D(new Basis(Vector3.Up, yaw), GlobalPosition);
            var pos = GlobalPosition;
            if (_hasPrevPos)
            {
                // Finite-difference velocity. Readings faster than 40 (squared length 1600) reset
                // the smoothed value to zero; others blend in at dt × 10 per frame, about 17% at
                // 60 fps.
                Vector3 vel = (pos - _prevPos) / dt;

                // High variance (e.g. due to impulse/overcorrection) - skip
                if (vel.LengthSquared() < 40f * 40f)
                {
                    _smoothedVel = _smoothedVel.Lerp(
                        vel,
                        Mathf.Clamp(dt * 10f, 0f, 1f));
                }
                else
                {
                    _smoothedVel = Vector3.Zero;
                }
            }
            else
            {
                // The first frame only records a position.
                _hasPrevPos = true;
            }
            _prevPos = pos;

            // Wind is sampled once at the rig, so every emitter gets the same reading this frame.
            FireWind.Reading wind = FireWind.CurrentAt(pos);

            // Root emitters — apply full ambient directly
            Vector3 flameGravity = wind.FlameGravity(WreckFlameBuoyancyY);
            for (int i = 0; i < Flames.Count; i++)
                if (IsInstanceValid(Flames[i])) Flames[i].Gravity = flameGravity;

            // Local-frame emitters — seek per spec
            Vector3 myAccel = FirePhysics.ComputeMotionLocalGravity(
                wind, _smoothedVel, GlobalBasis, WreckFlameBuoyancyY);
            for (int i = 0; i < LocalFlames.Count; i++)
                if (IsInstanceValid(LocalFlames[i])) LocalFlames[i].Gravity = myAccel;

            // Embers and smoke use the same fixed buoyancy constants as LingeringFire's setup.
            if (Embers is not null && IsInstanceValid(Embers))
                Embers.Gravity = wind.SparkGravity(WreckEmberBuoyancyY);
            if (Smoke is not null && IsInstanceValid(Smoke))
                Smoke.Gravity = wind.SmokeGravity(WreckSmokeBuoyancyY);
        }
    }

    // A warm light on a fire, flickering harder in a strong wind.
    private sealed partial class FireLight : OmniLight3D
    {
        /// <summary>
        /// Target energy before flicker; LingeringFire's tween scales it in and out.
        /// </summary>
        [Export]
        public float Base { get; set; }

        /// <summary>
        /// Random start phase, so nearby fires do not flicker in step.
        /// </summary>
        private float _time = GD.Randf() * 10f;

        public override void _Process(double delta)
        {
            FireWind.Reading wind = FireWind.Current();
            // Each unit of wind FlickerBoost speeds up the flicker clock by 45% and widens the
            // swing by 35%.
            _time += (float)delta * (1f + wind.FlickerBoost * 0.45f);
            float breath = 1f + wind.FlickerBoost * 0.35f;
            // Three sines of amplitude 0.14, 0.09 and 0.05 around 0.72, clamped to 0.45–1.25. With
            // no boost the swing is ±0.28, so energy stays between 0.45 and 1.0 of Base. With
            // boost 1 the swing grows to ±0.378, reaching about 1.1 at the top and still clamped
            // at 0.45 at the bottom.
            float flicker = Mathf.Clamp(
                0.72f + (0.14f * Mathf.Sin(_time * 13f)
                    + 0.09f * Mathf.Sin(_time * 29f + 1.7f)
                    + 0.05f * Mathf.Sin(_time * 47f + 0.4f)) * breath,
                0.45f,
                1.25f);
            LightEnergy = Base * flicker;
        }
    }
}
