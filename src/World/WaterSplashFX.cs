/*
 * Spawns short-lived water splash effects: the static Spawn entry point puts a new node under the
 * given parent or the scene tree root, moves it to the height WaterSystem reports when it says
 * there is water at that spot, and fills it with up to three one-shot CPU particle emitters tuned
 * by a splash scale. Textures, materials and meshes are built once into static fields on the first
 * spawn and shared by every instance. The convenience spawners turn gameplay inputs such as
 * strength, impact speed, mass or boat speed into a scale, an emission velocity and a ripple size
 * for WaterSystem. Each effect frees itself through a scene-tree timer once its longest lifetime
 * plus a margin has passed.
 */
using Godot;

namespace Zalteno.Core.World;

/// <summary>
/// Reusable Godot3D splash/impact feedback. Used by swimming, boat landings, gunfire on water, projectiles etc.
///
/// Creates a short-lived Node3D holding CPUParticles3D droplets, mist and bubbles that
/// self-destruct once the effect is over. The convenience spawners also register a ripple with WaterSystem.
/// </summary>
public partial class WaterSplashFX : Node3D
{
    /// <summary>
    /// BuildEffects maps each value to particle counts, speeds, spread and lifetimes; a value
    /// outside the named ones gets the BoatSpray settings through the switch's default case.
    /// </summary>
    public enum SplashScale
    {
        Tiny,       // foot dip / wading
        Small,      // footstep
        Medium,     // foot step while walking / light swim stroke
        Large,      // landing, swimming stroke
        Heavy,      // boat land, high jump, meteor-like plunges
        Bullet,     // impact on water surface
        BoatSpray,  // wheel / prop spray along hull
    }

    // Cached shared resources (created once via EnsureResources)
    private static ImageTexture? _cachedSoftRadialTex;
    /// <summary>
    /// All of these fields are assigned together in one pass of EnsureResources, which checks only
    /// the first texture to decide whether the pass already ran.
    /// </summary>
    private static ImageTexture? _cachedRingTex;
    private static StandardMaterial3D? _cachedDropletMat;
    private static StandardMaterial3D? _cachedMistMat;
    private static StandardMaterial3D? _cachedBubbleMat;
    private static SphereMesh? _cachedDropletMesh;
    private static QuadMesh? _cachedMistMesh;
    private static SphereMesh? _cachedBubbleMesh;

    // -------------------------------------------------------------------------
    //  Static factory — spawns a detached effect in the tree
    // -------------------------------------------------------------------------

    /// Spawn an impact splash at world position. Returns null if no tree/parent available.
    public static WaterSplashFX? Spawn(
        Vector3 position,
        SplashScale scale = SplashScale.Medium,
        Vector3 velocity = default,
        Node? parentNode = null)
    {
        // Has to run before BuildEffects so the emitters receive non-null meshes and materials.
        EnsureResources();

        // Determine parent (defaults to the scene tree root)
        if (parentNode == null)
        {
            // The main loop is a SceneTree in a running game; if it is not, no default parent
            // exists and the method returns null before allocating a node.
            if (Engine.GetMainLoop() is SceneTree tree)
                parentNode = tree.Root;
        }
        if (parentNode == null) return null;

        // Snap to water surface if there is water here
        float y = position.Y;
        // The caller's Y is kept unless WaterSystem exists and reports water at this position; X
        // and Z are never changed.
        if (WaterSystem.Instance != null && WaterSystem.Instance.HasWaterAt(position))
            y = WaterSystem.Instance.GetWaveHeight(position);

        var fx = new WaterSplashFX();
        // The node is added before GlobalPosition is set and before BuildEffects, because a global
        // transform needs a node inside the tree and BuildEffects calls GetTree to schedule the
        // free.
        parentNode.AddChild(fx);
        fx.GlobalPosition = new Vector3(position.X, y, position.Z);
        fx.BuildEffects(scale, velocity);

        return fx;
    }

    /// Convenience: spawn footstep splash (smaller).
    public static void SpawnFootstep(Vector3 position, float strength = 1.0f, Node? parentNode = null)
    {
        // Strength picks the scale and scales the velocity and ripple: 1.0 gives Tiny, velocity
        // 1.2 up, ripple 0.25; 2.0 gives Small, velocity 2.4 up, ripple 0.5; 3.0 would give ripple
        // 0.75, clamped to 0.6.
        var scale = strength > 1.2f ? SplashScale.Small : SplashScale.Tiny;
        Spawn(position, scale, Vector3.Up * (1.2f * strength), parentNode);
        // Optional ripple registration
        WaterSystem.Instance?.RegisterRipple(position, Mathf.Clamp(0.25f * strength, 0.1f, 0.6f));
    }

    /// Convenience: spawn swim stroke splash + ripple.
    public static void SpawnSwimStroke(Vector3 position, float strength = 1.0f, Node? parentNode = null)
    {
        // Strength only changes the ripple: 1.0 gives 0.35, 3.0 gives 1.05, clamped to 0.8, and
        // 0.2 gives 0.07, raised to 0.15.
        Spawn(position, SplashScale.Small, Vector3.Up * 1.4f, parentNode);
        WaterSystem.Instance?.RegisterRipple(position, Mathf.Clamp(0.35f * strength, 0.15f, 0.8f));
    }

    /// Convenience: heavy plunge splash (boat landing, etc.) + bigger ripple.
    public static void SpawnPlunge(Vector3 position, float impactSpeed, float mass = 70f, Node? parentNode = null)
    {
        var scale = SplashScale.Medium;
        float ripple = 0.6f;
        // The tests run top to bottom and every branch overwrites the starting values, so speed 4
        // with mass 150 reaches Large (ripple 0.9) through the mass test, speed 3 with mass 70
        // gives Medium (0.6), and speed 1 with mass 70 gives Small (0.3).
        if (impactSpeed > 10f || mass > 300f) { scale = SplashScale.Heavy; ripple = 1.2f; }
        else if (impactSpeed > 5f || mass > 120f) { scale = SplashScale.Large; ripple = 0.9f; }
        else if (impactSpeed > 2.5f) { scale = SplashScale.Medium; ripple = 0.6f; }
        else { scale = SplashScale.Small; ripple = 0.3f; }

        // Emission velocity is 30 percent of impact speed, straight up: speed 10 gives 3.
        Spawn(position, scale, Vector3.Up * (impactSpeed * 0.3f), parentNode);
        WaterSystem.Instance?.RegisterRipple(position, ripple);
    }

    /// Convenience for bullet/projectile hit on water (pass surface normal as velocity hint).
    public static void SpawnBulletImpact(Vector3 position, Vector3 normal, Node? parentNode = null)
    {
        // A unit normal becomes a velocity of length 3 along it.
        Spawn(position, SplashScale.Bullet, normal * 3f, parentNode);
        WaterSystem.Instance?.RegisterRipple(position, 0.45f);
    }

    /// Convenience for boat propeller / wake spray along surface.
    public static void SpawnBoatSpray(Vector3 position, Vector3 lateralDir, float speed, Node? parentNode = null)
    {
        // With a unit lateral direction along X and speed 10 the velocity is (4, 1.5, 0) and the
        // ripple is 10 / 12 ≈ 0.83; speed 30 caps the ripple at 0.9 and speed 1 raises it to 0.25.
        Spawn(position, SplashScale.BoatSpray, lateralDir * (speed * 0.4f) + Vector3.Up * 1.5f, parentNode);
        WaterSystem.Instance?.RegisterRipple(position, Mathf.Clamp(speed / 12f, 0.25f, 0.9f));
    }

    // -------------------------------------------------------------------------
    //  Internal build + setup
    // -------------------------------------------------------------------------

    // Builds the static cache on first use.
    private static void EnsureResources()
    {
        // One check is enough because every cache field is filled in the same pass below.
        if (_cachedSoftRadialTex != null) return;

        // Soft radial splash disc (white + soft alpha)
        var img = Image.CreateEmpty(64, 64, false, Image.Format.Rgba8);
        Vector2 c = new Vector2(32, 32);
        float r = 32f;
        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                // Distance from the pixel centre to the image centre, divided by the 32-pixel
                // radius: 0 at the centre, 1 at the edge midpoints and above 1 in the corners.
                float d = c.DistanceTo(new Vector2(x + 0.5f, y + 0.5f)) / r;
                // Alpha falls off as the square of 1 - d, so d = 0.5 gives 0.25 and anything at or
                // beyond the edge is fully transparent.
                float a = Mathf.Clamp(1f - d, 0f, 1f);
                a = a * a;
                img.SetPixel(x, y, new Color(1, 1, 1, a));
            }
        }
        _cachedSoftRadialTex = ImageTexture.CreateFromImage(img);

        // Soft ring / glow ring
        var ringImg = Image.CreateEmpty(64, 64, false, Image.Format.Rgba8);
        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                float d = c.DistanceTo(new Vector2(x + 0.5f, y + 0.5f)) / r;
                // Gaussian band peaking at alpha 1 where d = 0.72; at d = 0.72 ± 0.154 the
                // exponent is -1, so alpha drops to about 0.37.
                float band = Mathf.Exp(-Mathf.Pow((d - 0.72f) * 6.5f, 2));
                ringImg.SetPixel(x, y, new Color(1, 1, 1, band));
            }
        }
        _cachedRingTex = ImageTexture.CreateFromImage(ringImg);

        // Cached materials (shared across all instances — much cheaper than per-spawn allocation)
        _cachedDropletMat = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.88f, 0.96f, 1f, 0.85f),
            Roughness = 0.05f,
            Metallic = 0.05f,
            MetallicSpecular = 0.8f,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.PerPixel,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            RenderPriority = 2,
        };
        _cachedDropletMesh = new SphereMesh
        {
            Radius = 0.030f,
            Height = 0.060f,
            RadialSegments = 6,
            Rings = 4,
        };
        // Setting the material on the mesh is how these particles get it; the emitters below
        // assign only the mesh.
        _cachedDropletMesh.Material = _cachedDropletMat;

        // Billboard mode Particles turns each mist quad to face the camera while still applying
        // the per-particle scale range.
        _cachedMistMat = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.95f, 0.98f, 1f, 0.35f),
            AlbedoTexture = _cachedSoftRadialTex,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            RenderPriority = 2,
        };
        _cachedMistMesh = new QuadMesh { Size = new Vector2(0.30f, 0.30f) };
        _cachedMistMesh.Material = _cachedMistMat;

        _cachedBubbleMat = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.9f, 0.98f, 1f, 0.6f),
            Roughness = 0.05f,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.PerPixel,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            RenderPriority = 2,
        };
        _cachedBubbleMesh = new SphereMesh
        {
            Radius = 0.030f,
            Height = 0.060f,
            RadialSegments = 6,
            Rings = 4,
        };
        _cachedBubbleMesh.Material = _cachedBubbleMat;
    }

    /// <summary>
    /// Starts from default parameters, lets the switch override them for the scale, then adds the
    /// droplet, mist and bubble emitters whose counts are above zero and schedules the node's own
    /// removal.
    /// </summary>
    private void BuildEffects(SplashScale scale, Vector3 velocity)
    {
        // Configure parameters per scale
        float life = 0.55f;        // fallback/main lifetime
        int dropletAmount = 10;
        float dropletVelMin = 1.5f, dropletVelMax = 4f;
        float dropletLife = 0.38f;
        float spread = 50f;
        float gravityY = -10f;
        int mistAmount = 6;
        float mistLife = 0.4f, mistScaleMin = 0.3f, mistScaleMax = 1.1f;
        int bubbleAmount = 0;
        Vector3 primaryDir = Vector3.Up;

        switch (scale)
        {
            case SplashScale.Tiny:
                dropletAmount = 6; dropletVelMin = 1.0f; dropletVelMax = 2.0f; dropletLife = 0.3f;
                // Tiny sets mistAmount to 0, so no mist emitter is made; bubbles appear only for
                // Medium, Large, Heavy and Bullet, where bubbleAmount is set above 0.
                spread = 40f; gravityY = -9.8f; mistAmount = 0; mistLife = 0f; life = 0.4f;
                break;
            case SplashScale.Small:
                dropletAmount = 10; dropletVelMin = 1.2f; dropletVelMax = 2.6f; dropletLife = 0.4f;
                spread = 45f; gravityY = -10f; mistAmount = 2; mistLife = 0.4f; mistScaleMin = 0.15f; mistScaleMax = 0.35f; life = 0.5f;
                break;
            case SplashScale.Medium:
                dropletAmount = 16; dropletVelMin = 2.0f; dropletVelMax = 3.8f; dropletLife = 0.5f;
                spread = 50f; gravityY = -10.5f; mistAmount = 4; mistLife = 0.6f; mistScaleMin = 0.2f; mistScaleMax = 0.55f;
                bubbleAmount = 6; life = 0.65f;
                break;
            case SplashScale.Large:
                dropletAmount = 26; dropletVelMin = 2.8f; dropletVelMax = 5.2f; dropletLife = 0.65f;
                spread = 55f; gravityY = -11f; mistAmount = 8; mistLife = 0.8f; mistScaleMin = 0.3f; mistScaleMax = 0.85f;
                bubbleAmount = 12; life = 0.85f;
                break;
            case SplashScale.Heavy:
                dropletAmount = 38; dropletVelMin = 3.5f; dropletVelMax = 6.8f; dropletLife = 0.8f;
                spread = 60f; gravityY = -11.5f; mistAmount = 12; mistLife = 1.0f; mistScaleMin = 0.4f; mistScaleMax = 1.2f;
                bubbleAmount = 18; life = 1.1f;
                break;
            case SplashScale.Bullet:
                dropletAmount = 14; dropletVelMin = 2.5f; dropletVelMax = 5f; dropletLife = 0.4f;
                spread = 25f; gravityY = -12f; mistAmount = 3; mistLife = 0.45f; mistScaleMin = 0.15f; mistScaleMax = 0.45f;
                bubbleAmount = 4; life = 0.55f;
                break;
            case SplashScale.BoatSpray:
            default:
                dropletAmount = 14; dropletVelMin = 1.8f; dropletVelMax = 4f; dropletLife = 0.45f;
                spread = 35f; gravityY = -9.8f; mistAmount = 4; mistLife = 0.5f; mistScaleMin = 0.2f; mistScaleMax = 0.6f;
                life = 0.6f;
                // This is the only branch that reads velocity, and only when its length is above
                // 0.1; SpawnBoatSpray's (4, 1.5, 0) plus one up becomes (4, 2.5, 0), normalized to
                // about (0.85, 0.53, 0).
                if (velocity.LengthSquared() > 0.01f)
                    primaryDir = (velocity + Vector3.Up * 1f).Normalized();
                break;
        }

        // The free delay covers the longest of the three lifetimes: Heavy gives max(0.8, 1.0, 1.1)
        // = 1.1 and Tiny gives max(0.3, 0, 0.4) = 0.4.
        life = Mathf.Max(dropletLife, Mathf.Max(mistLife, life));

        // Droplets - use cached shared material + mesh
        if (dropletAmount > 0)
        {
            // OneShot with explosiveness 0.9 releases nearly all droplets in one burst; spread is
            // the cone half-angle in degrees around primaryDir.
            var droplets = new CpuParticles3D
            {
                Name = "Droplets",
                Mesh = _cachedDropletMesh,
                Amount = dropletAmount,
                Lifetime = dropletLife,
                OneShot = true,
                Explosiveness = 0.9f,
                EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
                EmissionSphereRadius = 0.08f,
                Direction = primaryDir,
                Spread = spread,
                InitialVelocityMin = dropletVelMin,
                InitialVelocityMax = dropletVelMax,
                Gravity = new Vector3(0, gravityY, 0),
                ScaleAmountMin = 0.6f,
                ScaleAmountMax = 1.2f,
            };
            AddChild(droplets);
            // Emission starts only after the emitter is in the tree under the already positioned
            // node.
            droplets.Emitting = true;
        }

        // Mist / surface spray ring - cached material + mesh
        if (mistAmount > 0)
        {
            var mist = new CpuParticles3D
            {
                Name = "Mist",
                Mesh = _cachedMistMesh,
                Amount = mistAmount,
                Lifetime = mistLife,
                OneShot = true,
                Explosiveness = 0.8f,
                EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
                EmissionSphereRadius = 0.12f,
                Direction = Vector3.Up,
                Spread = 50f,
                InitialVelocityMin = 0.3f,
                InitialVelocityMax = 1.0f,
                Gravity = new Vector3(0, -0.4f, 0),
                ScaleAmountMin = mistScaleMin,
                ScaleAmountMax = mistScaleMax,
            };
            AddChild(mist);
            mist.Emitting = true;
        }

        // Bubbles - cached material + mesh
        if (bubbleAmount > 0)
        {
            // Starts 0.15 below the surface point and has upward gravity, so the bubbles rise and
            // speed up instead of falling.
            var bubbles = new CpuParticles3D
            {
                Name = "Bubbles",
                Position = new Vector3(0, -0.15f, 0),
                Mesh = _cachedBubbleMesh,
                Amount = bubbleAmount,
                Lifetime = 0.6f,
                OneShot = true,
                Explosiveness = 0.75f,
                EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
                EmissionSphereRadius = 0.15f,
                Direction = Vector3.Up,
                Spread = 30f,
                InitialVelocityMin = 0.4f,
                InitialVelocityMax = 1.2f,
                Gravity = new Vector3(0, 2.5f, 0),
                ScaleAmountMin = 0.4f,
                ScaleAmountMax = 0.9f,
            };
            AddChild(bubbles);
            bubbles.Emitting = true;
        }

        // Self-destruct after max lifetime + buffer
        var tree = GetTree();
        // Without a tree no timer is created and the node would stay until something else frees
        // it; Spawn always adds the node first, so this holds on that path.
        if (tree != null)
        {
            // The 0.15 second margin comes after the longest lifetime; Heavy frees after 1.25
            // seconds.
            var timer = tree.CreateTimer((double)(life + 0.15f));
            // QueueFree removes this node and its emitter children; the static cached meshes,
            // materials and textures stay for later spawns.
            timer.Connect(SceneTreeTimer.SignalName.Timeout, Callable.From(QueueFree));
        }
    }
}
