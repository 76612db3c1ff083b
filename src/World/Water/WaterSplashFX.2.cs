/*
 * Spawns short-lived splash effects on water. The static Spawn resolves a parent node and moves
 * the point to the sampled wave height, then BuildEffects turns the chosen SplashScale into up to
 * three one-shot CpuParticles3D emitters: droplets, mist and bubbles. EnsureResources builds the
 * meshes, materials and textures on the first spawn and keeps them in static fields that every
 * later splash reuses. The convenience helpers map inputs such as strength, speed or mass to a
 * scale and a velocity, then register a clamped ripple on WaterSystem.Instance. Each splash node
 * queues itself for freeing on a scene-tree timer that runs slightly longer than its longest
 * emitter.
 */
using Godot;

namespace Zalteno.Core.World.Water
{
    /// <summary>
    /// One-shot procedural splash effect spawned at a point when something enters water.
    /// Builds CPU particles programmatically (no external assets required) so footsteps,
    /// swimming strokes, dives and bullet impacts all share the same code path, and register
    /// a ripple on <see cref="WaterSystem"/> in synchrony.
    ///
    /// Usage:
    ///   WaterSplashFX.Spawn(worldPos, WaterSplashFX.SplashScale.Medium, velocity, parentNode);
    ///   or the convenience helpers WaterSplashFX.SpawnFootstep(worldPos) etc.
    /// </summary>
    public partial class WaterSplashFX : Node3D
    {
        /// <summary>
        /// Only the switch in BuildEffects reads these values, and each member selects one fixed
        /// set of particle counts, speeds and lifetimes there.
        /// </summary>
        public enum SplashScale
        {
            Tiny,      // light footstep
            Small,     // footstep / swim stroke
            Medium,    // small jump
            Large,     // body plunge
            Heavy,     // heavy creature / cliff dive
            Bullet,    // bullet impact
            BoatSpray  // lateral wake spray along boat
        }

        // Shared mesh/material resources (lazily initialized).
        private static ImageTexture _cachedSoftRadialTex;
        /// <summary>
        /// These static resources are assigned once by EnsureResources and then shared by every
        /// splash instance, so changing one of them changes all existing and future splashes.
        /// </summary>
        private static ImageTexture _cachedRingTex;
        private static StandardMaterial3D _cachedDropletMat;
        private static StandardMaterial3D _cachedMistMat;
        private static SphereMesh      _cachedDropletMesh;
        private static QuadMesh        _cachedMistMesh;

        // ─── Lifecycle ────────────────────────────────────────────────────

        private static void EnsureResources()
        {
            // _cachedSoftRadialTex is the first resource assigned, and all the others are created
            // in the same call, so this single null check guards the whole set.
            if (_cachedSoftRadialTex != null) return;

            // Soft radial falloff used as mist billboard texture.
            var img = Image.CreateEmpty(64, 64, false, Image.Format.Rgba8);
            Vector2 center = new Vector2(32, 32);
            float radius = 32f;
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Sampling at the pixel centre (x + 0.5) keeps the falloff symmetric. Dividing
                    // by 32 makes d reach 1 at the inscribed circle's edge, so the corners, where
                    // d is about 1.39, clamp to zero alpha.
                    float d = center.DistanceTo(new Vector2(x + 0.5f, y + 0.5f)) / radius;
                    float a = Mathf.Clamp(1f - d, 0f, 1f);
                    // Squaring makes the fade steeper. The centre pixel has d ≈ 0.022 and gets a ≈
                    // 0.96, while a pixel near the edge with d ≈ 0.98 gets a ≈ 0.0002.
                    a = a * a; // ease-out
                    img.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }
            _cachedSoftRadialTex = ImageTexture.CreateFromImage(img);

            // Ring/expanding-wavefront texture (soft, no hard edge).
            var ringImg = Image.CreateEmpty(64, 64, false, Image.Format.Rgba8);
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float d = center.DistanceTo(new Vector2(x + 0.5f, y + 0.5f)) / radius;
                    // This Gaussian band peaks at alpha 1 where d = 0.72, about 23 px from the
                    // centre. At d = 0.72 ± 0.154 the exponent is −1, so alpha ≈ 0.37. At the
                    // centre the exponent is about −21.9, so alpha is effectively zero.
                    float ring = Mathf.Exp(-Mathf.Pow((d - 0.72f) * 6.5f, 2f));
                    ringImg.SetPixel(x, y, new Color(1f, 1f, 1f, ring));
                }
            }
            _cachedRingTex = ImageTexture.CreateFromImage(ringImg);

            // Droplet material: semi-transparent, slight sheen.
            var dropMat = new StandardMaterial3D();
            dropMat.AlbedoColor = new Color(0.88f, 0.96f, 1f, 0.85f);
            dropMat.Roughness = 0.05f;
            dropMat.Metallic = 0.05f;
            dropMat.MetallicSpecular = 0.8f;
            // Alpha transparency is needed here because the albedo alpha of 0.85 would have no
            // visible effect without it.
            dropMat.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
            dropMat.ShadingMode = BaseMaterial3D.ShadingModeEnum.PerPixel;
            dropMat.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
            // Droplets, mist and bubbles all use priority 2, so they sort against each other the
            // same way.
            dropMat.RenderPriority = 2;
            _cachedDropletMat = dropMat;

            // Droplet mesh: tiny sphere.
            var dropMesh = new SphereMesh();
            dropMesh.Radius = 0.03f;
            dropMesh.Height = 0.06f;
            dropMesh.RadialSegments = 6;
            dropMesh.Rings = 4;
            // Because the material is assigned to the mesh itself, the emitters only set Mesh and
            // need no material override.
            dropMesh.Material = _cachedDropletMat;
            _cachedDropletMesh = dropMesh;

            // Mist/spray material: soft white additive-looking foam.
            var mistMat = new StandardMaterial3D();
            mistMat.AlbedoColor = new Color(0.95f, 0.98f, 1f, 0.35f);
            // The mist quad takes its soft round shape entirely from the radial texture. Without
            // the texture each particle would render as a hard-edged square.
            mistMat.AlbedoTexture = _cachedSoftRadialTex;
            mistMat.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
            // Particle billboarding keeps each mist quad facing the camera. Unshaded mode keeps
            // the quads uniformly bright whatever the scene lighting.
            mistMat.BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles;
            mistMat.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
            mistMat.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
            mistMat.RenderPriority = 2;
            _cachedMistMat = mistMat;

            // Mist/spray mesh: small quad.
            var mistMesh = new QuadMesh();
            // This is the base size. BuildEffects multiplies it by mistScaleMin to mistScaleMax,
            // so a Heavy splash draws quads from 0.12 to 0.36 units across.
            mistMesh.Size = new Vector2(0.3f, 0.3f);
            mistMesh.Material = _cachedMistMat;
            _cachedMistMesh = mistMesh;

            // Bubble material: more transparent than droplets.
            var bubbleMat = new StandardMaterial3D();
            bubbleMat.AlbedoColor = new Color(0.9f, 0.98f, 1f, 0.6f);
            bubbleMat.Roughness = 0.05f;
            bubbleMat.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
            bubbleMat.ShadingMode = BaseMaterial3D.ShadingModeEnum.PerPixel;
            bubbleMat.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
            bubbleMat.RenderPriority = 2;
            _cachedBubbleMat = bubbleMat;

            // Bubble mesh: tiny sphere.
            var bubbleMesh = new SphereMesh();
            // The bubble geometry matches the droplet sphere. Only the material differs: bubbles
            // use a lower alpha of 0.6 and no metallic sheen.
            bubbleMesh.Radius = 0.03f;
            bubbleMesh.Height = 0.06f;
            bubbleMesh.RadialSegments = 6;
            bubbleMesh.Rings = 4;
            bubbleMesh.Material = _cachedBubbleMat;
            _cachedBubbleMesh = bubbleMesh;
        }

        /// <summary>
        /// These fields belong to the same lazily built set as the fields above and are filled only
        /// by EnsureResources.
        /// </summary>
        private static StandardMaterial3D _cachedBubbleMat;
        private static SphereMesh        _cachedBubbleMesh;

        // ─── Public API ───────────────────────────────────────────────────

        /// <summary>
        /// Spawn a splash at the given world position.
        /// velocity: direction/speed the entering object had (used for directional sprays).
        /// </summary>
        public static WaterSplashFX Spawn(Vector3 position,
                                          SplashScale scale = SplashScale.Medium,
                                          Vector3 velocity = default,
                                          Node parentNode = null)
        {
            // EnsureResources is called before any node is created, so BuildEffects can assume
            // every cached mesh is non-null.
            EnsureResources();

            // Resolve a parent node if none supplied (use the scene tree root).
            if (parentNode == null)
            {
                // When no parent is supplied, the splash is attached to the root viewport of the
                // running SceneTree.
                var tree = Engine.GetMainLoop() as SceneTree;
                if (tree != null) parentNode = tree.Root;
            }
            // If no parent can be resolved, nothing is created and null is returned. The
            // convenience helpers still register their ripple in that case.
            if (parentNode == null) return null;

            // Sample wave height so the splash sits on the surface.
            float surfaceY = position.Y;
            // The wave height is sampled only when a WaterSystem exists and reports water here.
            // Otherwise the caller's own Y is used unchanged.
            if (WaterSystem.Instance != null && WaterSystem.Instance.HasWaterAt(position))
            {
                surfaceY = WaterSystem.Instance.GetWaveHeight(position);
            }

            var fx = new WaterSplashFX();
            // The node is added to the tree before its position is set and before BuildEffects
            // runs, because BuildEffects needs GetTree() for its self-destruct timer.
            parentNode.AddChild(fx);
            fx.GlobalPosition = new Vector3(position.X, surfaceY, position.Z);
            fx.BuildEffects(scale, velocity);
            return fx;
        }

        /// <summary>Convenience: small splash when stepping into shallow water.</summary>
        public static void SpawnFootstep(Vector3 position, float strength = 1f, Node parentNode = null)
        {
            // A strength of 1 gives Tiny and an upward velocity of 1.2. A strength of 2 gives
            // Small and 2.4. The velocity only changes the spray direction for BoatSpray, so here
            // it has no visible effect.
            Spawn(position, strength > 1.2f ? SplashScale.Small : SplashScale.Tiny,
                  Vector3.Up * (1.2f * strength), parentNode);
            // The ripple strength is 0.25 × strength clamped to 0.1–0.6. For example, strength 2
            // gives 0.5, and strength 3 gives 0.75, which clamps to 0.6.
            WaterSystem.Instance?.RegisterRipple(position, Mathf.Clamp(0.25f * strength, 0.1f, 0.6f));
        }

        /// <summary>Convenience: rippling arm-stroke while swimming.</summary>
        public static void SpawnSwimStroke(Vector3 position, float strength = 1f, Node parentNode = null)
        {
            // The strength argument only affects the ripple. The splash itself is always Small.
            Spawn(position, SplashScale.Small, Vector3.Up * 1.4f, parentNode);
            WaterSystem.Instance?.RegisterRipple(position, Mathf.Clamp(0.35f * strength, 0.15f, 0.8f));
        }

        /// <summary>Convenience: splash when transitioning into water at speed (jump/dive).</summary>
        public static void SpawnPlunge(Vector3 position, float impactSpeed, float mass = 70f,
                                       Node parentNode = null)
        {
            SplashScale scale;
            float rippleStrength;

            // The checks run from largest to smallest and use strict greater-than, so the first
            // match wins. Speed 6 with mass 70 gives Large, speed 3 with mass 150 gives Large
            // through the mass test, and speed exactly 10 with mass 70 also gives Large.
            if (impactSpeed > 10f || mass > 300f)
            {
                scale = SplashScale.Heavy;
                rippleStrength = 1.2f;
            }
            else if (impactSpeed > 5f || mass > 120f)
            {
                scale = SplashScale.Large;
                rippleStrength = 0.9f;
            }
            else if (impactSpeed > 2.5f)
            {
                scale = SplashScale.Medium;
                rippleStrength = 0.6f;
            }
            else
            {
                scale = SplashScale.Small;
                rippleStrength = 0.3f;
            }

            // The upward velocity is 30% of the impact speed, so an impact at speed 6 passes (0,
            // 1.8, 0).
            Spawn(position, scale, Vector3.Up * (impactSpeed * 0.3f), parentNode);
            WaterSystem.Instance?.RegisterRipple(position, rippleStrength);
        }

        /// <summary>
        /// Convenience: bullet hit in/on water — spray + ripple ring.
        /// </summary>
        public static void SpawnBulletImpact(Vector3 position, Vector3 normal, Node parentNode = null)
        {
            // The surface normal is scaled by 3 and passed as the velocity. As with other
            // non-BoatSpray scales, BuildEffects still sprays the droplets straight up.
            Spawn(position, SplashScale.Bullet, normal * 3.0f, parentNode);
            WaterSystem.Instance?.RegisterRipple(position, 0.45f);
        }

        /// <summary>
        /// Convenience: boat lateral wash — lingering spray trail behind the boat.
        /// Caller should invoke this periodically with positions left as the boat moves.
        /// </summary>
        public static void SpawnBoatSpray(Vector3 position, Vector3 lateralDir, float speed,
                                          Node parentNode = null)
        {
            // For a lateralDir of (1,0,0) and a speed of 10, the velocity is (4, 1.5, 0).
            // BuildEffects then tilts the droplet spray along this vector.
            Spawn(position, SplashScale.BoatSpray, lateralDir * (speed * 0.4f) +
                  Vector3.Up * 1.5f, parentNode);
            // The ripple strength is speed / 12 clamped to 0.25–0.9. Speed 10 gives about 0.83,
            // and speed 2 gives 0.17, which is raised to 0.25.
            WaterSystem.Instance?.RegisterRipple(position, Mathf.Clamp(speed / 12f, 0.25f, 0.9f));
        }

        // ─── Internal ─────────────────────────────────────────────────────

        private void BuildEffects(SplashScale scale, Vector3 velocity)
        {
            float lifetime = 0.8f;
            int dropletCount;
            float dropledVelocityMin, dropletVelocityMax, dropletLifetime;
            float gravityWeight;
            float sprayAngle;
            // Every scale sprays droplets straight up except BoatSpray, which is the only case
            // that reads velocity.
            Vector3 dir = Vector3.Up;

            int mistCount;
            float mistLifetime;
            float mistScaleMin, mistScaleMax;
            float minLifetime;

            int bubbleCount;

            // Each case sets every local used below. A count of 0 disables the matching emitter,
            // and any value not listed in the enum falls through to the BoatSpray settings.
            switch (scale)
            {
                case SplashScale.Tiny:
                    dropletCount = 6;
                    dropledVelocityMin = 1.0f;
                    dropletVelocityMax = 2.0f;
                    dropletLifetime = 0.3f;
                    gravityWeight = -9.8f;
                    sprayAngle = 40f;
                    mistCount = 0;
                    mistLifetime = 0f;
                    mistScaleMin = mistScaleMax = 0f;
                    minLifetime = 0.4f;
                    bubbleCount = 0;
                    break;

                case SplashScale.Small:
                    dropletCount = 10;
                    dropledVelocityMin = 1.2f;
                    dropletVelocityMax = 2.6f;
                    dropletLifetime = 0.4f;
                    gravityWeight = -10f;
                    sprayAngle = 45f;
                    mistCount = 2;
                    mistLifetime = 0.4f;
                    mistScaleMin = 0.15f;
                    mistScaleMax = 0.35f;
                    minLifetime = 0.5f;
                    bubbleCount = 0;
                    break;

                case SplashScale.Medium:
                    dropletCount = 16;
                    dropledVelocityMin = 2.0f;
                    dropletVelocityMax = 3.8f;
                    dropletLifetime = 0.5f;
                    gravityWeight = -10.5f;
                    sprayAngle = 50f;
                    mistCount = 4;
                    mistLifetime = 0.6f;
                    mistScaleMin = 0.2f;
                    mistScaleMax = 0.55f;
                    minLifetime = 0.65f;
                    bubbleCount = 6;
                    break;

                case SplashScale.Large:
                    dropletCount = 26;
                    dropledVelocityMin = 2.8f;
                    dropletVelocityMax = 5.2f;
                    dropletLifetime = 0.65f;
                    gravityWeight = -11f;
                    sprayAngle = 55f;
                    mistCount = 8;
                    mistLifetime = 0.8f;
                    mistScaleMin = 0.3f;
                    mistScaleMax = 0.85f;
                    minLifetime = 0.85f;
                    bubbleCount = 12;
                    break;

                case SplashScale.Heavy:
                    dropletCount = 38;
                    dropledVelocityMin = 3.5f;
                    dropletVelocityMax = 6.8f;
                    dropletLifetime = 0.8f;
                    gravityWeight = -11.5f;
                    sprayAngle = 60f;
                    mistCount = 12;
                    mistLifetime = 1.0f;
                    mistScaleMin = 0.4f;
                    mistScaleMax = 1.2f;
                    minLifetime = 1.1f;
                    bubbleCount = 18;
                    break;

                case SplashScale.Bullet:
                    dropletCount = 14;
                    dropledVelocityMin = 2.5f;
                    dropletVelocityMax = 5.0f;
                    dropletLifetime = 0.4f;
                    gravityWeight = -12f;
                    sprayAngle = 25f;
                    mistCount = 3;
                    mistLifetime = 0.45f;
                    mistScaleMin = 0.15f;
                    mistScaleMax = 0.45f;
                    minLifetime = 0.55f;
                    bubbleCount = 4;
                    break;

                case SplashScale.BoatSpray:
                default:
                    dropletCount = 14;
                    dropledVelocityMin = 1.8f;
                    dropletVelocityMax = 4.0f;
                    dropletLifetime = 0.45f;
                    gravityWeight = -9.8f;
                    sprayAngle = 35f;
                    // Adding one unit of Up keeps the spray lifted. For the velocity (4, 1.5, 0),
                    // dir becomes (4, 2.5, 0) normalized, or about (0.85, 0.53, 0). Vectors with a
                    // squared length of 0.01 or less leave dir as straight up.
                    if (velocity.LengthSquared() > 0.01f) dir = (velocity + Vector3.Up * 1f).Normalized();
                    mistCount = 4;
                    mistLifetime = 0.5f;
                    mistScaleMin = 0.2f;
                    mistScaleMax = 0.6f;
                    minLifetime = 0.6f;
                    bubbleCount = 0;
                    break;
            }

            // The node lives as long as the longest of the droplet, mist and minimum lifetimes.
            // Heavy gives max(0.8, 1.0, 1.1) = 1.1, and Tiny gives 0.4 because its mist lifetime
            // is 0.
            lifetime = Mathf.Max(dropletLifetime, Mathf.Max(mistLifetime, minLifetime));

            // ── Droplets (CPU, small spheres) ───────────────────────────
            if (dropletCount > 0)
            {
                var droplets = new CpuParticles3D();
                droplets.Name = "Droplets";
                droplets.Mesh = _cachedDropletMesh;
                droplets.Amount = dropletCount;
                droplets.Lifetime = dropletLifetime;
                droplets.OneShot = true;
                // Explosiveness close to 1 releases nearly all droplets in one burst instead of
                // spreading them over the lifetime.
                droplets.Explosiveness = 0.9f;
                droplets.EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere;
                droplets.EmissionSphereRadius = 0.08f;
                droplets.Direction = dir;
                // Spread is an angle in degrees around Direction, so a Bullet's 25° gives a narrow
                // jet and a Heavy's 60° gives a wide crown.
                droplets.Spread = sprayAngle;
                droplets.InitialVelocityMin = dropledVelocityMin;
                droplets.InitialVelocityMax = dropletVelocityMax;
                // Gravity is set per emitter, so each scale's gravityWeight applies only to its
                // droplets and not to the mist or bubbles.
                droplets.Gravity = new Vector3(0, gravityWeight, 0);
                // The scale range multiplies the 0.03 sphere radius, so droplets range from 0.018
                // to 0.036 in radius.
                droplets.ScaleAmountMin = 0.6f;
                droplets.ScaleAmountMax = 1.2f;
                AddChild(droplets);
                droplets.Emitting = true;
            }

            // ── Mist/foam (CPU, billboarded quads) ──────────────────────
            if (mistCount > 0)
            {
                var mist = new CpuParticles3D();
                mist.Name = "Mist";
                mist.Mesh = _cachedMistMesh;
                mist.Amount = mistCount;
                mist.Lifetime = mistLifetime;
                mist.OneShot = true;
                mist.Explosiveness = 0.8f;
                mist.EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere;
                mist.EmissionSphereRadius = 0.12f;
                mist.Direction = Vector3.Up;
                mist.Spread = 50f;
                mist.InitialVelocityMin = 0.3f;
                mist.InitialVelocityMax = 1.0f;
                // The weak downward pull lets the mist hang in the air and sink slowly rather than
                // fall like the droplets.
                mist.Gravity = new Vector3(0, -0.4f, 0);
                mist.ScaleAmountMin = mistScaleMin;
                mist.ScaleAmountMax = mistScaleMax;
                AddChild(mist);
                mist.Emitting = true;
            }

            // ── Bubbles (rise slowly from below surface) ─────────────────
            if (bubbleCount > 0)
            {
                var bubbles = new CpuParticles3D();
                bubbles.Name = "Bubbles";
                // The bubble emitter sits 0.15 below the splash node, which was placed at the
                // sampled surface height, so bubbles start underwater.
                bubbles.Position = new Vector3(0, -0.15f, 0);
                bubbles.Mesh = _cachedBubbleMesh;
                bubbles.Amount = bubbleCount;
                // This fixed 0.6 s lifetime is not part of the lifetime max. Every scale that has
                // bubbles gets a timer of at least 0.7 s (Bullet: 0.55 + 0.15), so the bubbles
                // still finish first.
                bubbles.Lifetime = 0.6f;
                bubbles.OneShot = true;
                bubbles.Explosiveness = 0.75f;
                bubbles.EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere;
                bubbles.EmissionSphereRadius = 0.15f;
                bubbles.Direction = Vector3.Up;
                bubbles.Spread = 30f;
                bubbles.InitialVelocityMin = 0.4f;
                bubbles.InitialVelocityMax = 1.2f;
                bubbles.Gravity = new Vector3(0, 2.5f, 0); // buoyancy pulls bubbles up
                bubbles.ScaleAmountMin = 0.4f;
                bubbles.ScaleAmountMax = 0.9f;
                AddChild(bubbles);
                bubbles.Emitting = true;
            }

            // Auto-destroy the node after all particles finish.
            var tree = GetTree();
            // The extra 0.15 s lets the last particles fade before QueueFree removes the node
            // together with all of its emitter children. If GetTree() returns null, no timer is
            // created.
            tree?.CreateTimer(lifetime + 0.15f).Connect("timeout",
                Callable.From(QueueFree));
        }
    }
}
