/*
 * Spawns short-lived visual effects for gunfire: a flash mesh and a light parented to the muzzle
 * node, smoke through ImpactFX.Dust, and per-surface bullet-impact bursts. Meshes and materials
 * are kept in static fields, built on first use and reused by every later call. Each node created
 * in this class is handed to FreeAfter, which deletes it on a SceneTree timer. ImpactBurst first
 * calls ImpactPuff for a generic particle burst, then adds surface-specific debris, sparks, flash
 * and dust from DebrisFX and ImpactFX.
 */
using System.Linq;
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.World.Fx;

namespace Zalteno.Core.Actor.Equipment;

// Muzzle flash, muzzle smoke and bullet-impact effects.
public static class GunFx
{
    /// <summary>
    /// Shared by all effects: each stays null until its first use and is then reused, never rebuilt
    /// or freed.
    /// </summary>
    private static StandardMaterial3D _flashMaterial;
    private static StandardMaterial3D _dustMaterial;
    private static StandardMaterial3D _bloodMaterial;
    private static SphereMesh _flashMesh;
    private static SphereMesh _fleshChip;
    private static Mesh _metalChip;
    private static Mesh _dustChip;
    private static StandardMaterial3D _chipMaterial;

    public static void MuzzleFlash(Node3D muzzle)
    {
        // Shared across muzzles: created lazily, never freed.
        _flashMaterial ??= Unshaded(new Color(1f, 0.82f, 0.45f), 6f);
        _flashMesh ??= new SphereMesh { Radius = 0.035f, Height = 0.07f, RadialSegments = 8, Rings = 4 };

        // The 2.2 Y scale stretches the 0.07 m sphere to about 0.154 m along the muzzle's Y, and
        // the random yaw makes repeated flashes look different.
        MeshInstance3D flash = new MeshInstance3D
        {
            Name = "MuzzleFlash",
            Mesh = _flashMesh,
            MaterialOverride = _flashMaterial,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Scale = new Vector3(1f, 2.2f, 1f),
            Position = new Vector3(0, 0.03f, 0),
            RotationDegrees = new Vector3(0, GD.Randf() * 360f, 0)
        };
        // Parented to the muzzle, so the flash moves with the gun for its brief life.
        muzzle.AddChild(flash);

        OmniLight3D light = new OmniLight3D
        {
            Name = "MuzzleLight",
            LightColor = new Color(1f, 0.72f, 0.38f),
            LightEnergy = 3.5f,
            OmniRange = 5f,
            ShadowEnabled = false
        };
        muzzle.AddChild(light);

        // The flash goes after 0.045 s and the light lingers to 0.06 s; if the muzzle is outside
        // the tree, FreeAfter frees both at once.
        FreeAfter(flash, 0.045f);
        FreeAfter(light, 0.06f);
    }

    // A few grey puffs of gunsmoke from the muzzle.
    public static void MuzzleSmoke(Vector3 at, Vector3 direction)
    {
        // No node is created here, so nothing is passed to FreeAfter.
        ImpactFX.Dust(
            at,
            direction,
            new Color(0.72f, 0.71f, 0.69f),
            0.35f,
            3,
            0.9f,
            1.4f,
            0.5f,
            0.22f);
    }

    // What a round struck.
    public enum Impact
    {
        /// <summary>
        /// None produces no effect: ImpactBurst and ImpactPuff both return on it.
        /// </summary>
        None,
        Ground,
        Flesh,
        Wood,
        Metal,
        Stone,
        Snow,
        Water,
    }

    // The visible spall off a bullet impact: a particle puff plus material-specific debris,
    // sparks, flashes and dust.
    public static void ImpactBurst(Node parent, Vector3 at, Vector3 normal, Impact kind)
    {
        // A parent outside the tree gets nothing, since the puff must be added under it and
        // positioned globally.
        if (kind == Impact.None || !parent.IsInsideTree())
            return;

        ImpactPuff(parent, at, normal, kind);

        // A normal with squared length at or below 0.001 (length under about 0.03) falls back to
        // world up, so Normalized never runs on a zero vector.
        Vector3 patch = normal.LengthSquared() > 0.001f ? normal.Normalized() : Vector3.Up;
        // Bursts start 4 cm off the surface along the normal; ImpactPuff uses its own 2 cm offset.
        Vector3 burstAt = at + patch * 0.04f;
        switch (kind)
        {
            case Impact.Ground:
                // Dirt debris and brown dust thrown up off earth.
                DebrisFX.Spawn(DebrisFX.Material.Dirt, burstAt, patch, 0.5f, 0.45f, default, 1f);
                // Adding Up*0.6 tilts the throw upward without normalizing, e.g. a wall normal
                // (1,0,0) becomes (1,0.6,0).
                ImpactFX.Dust(
                    burstAt, patch + Vector3.Up * 0.6f,
                    new Color(0.50f, 0.42f, 0.32f), 0.9f, 5, 1.6f, 3.0f, -0.8f, 0.55f);
                break;
            case Impact.Stone:
                // Stone chips, sparks, a brief flash and pale powder off the face.
                DebrisFX.Spawn(DebrisFX.Material.Stone, burstAt, patch, 0.5f, 0.4f, default, 1f);
                ImpactFX.Sparks(burstAt, patch, 14, 6f, 55f, 0.28f);
                ImpactFX.Flash(burstAt, new Color(1f, 0.8f, 0.5f), 2f, 3f, 0.07f);
                ImpactFX.Dust(
                    burstAt, patch,
                    new Color(0.66f, 0.65f, 0.62f), 0.7f, 4, 1.2f,
                    2.4f, -0.3f, 0.5f);
                break;
            case Impact.Wood:
                // Wood splinters.
                DebrisFX.Spawn(DebrisFX.Material.Wood, burstAt, patch, 0.5f, 0.45f, default, 1f);
                break;
            // Metal gets no DebrisFX call; its chips come only from ImpactPuff's gold particles.
            case Impact.Metal:
                ImpactFX.Sparks(burstAt, patch, 16, 9f, 50f, 0.4f);
                ImpactFX.Flash(burstAt, new Color(1f, 0.75f, 0.45f), 2.5f, 3.5f, 0.08f);
                ImpactFX.Dust(
                    burstAt, patch,
                    new Color(0.35f, 0.34f, 0.33f), 0.4f, 2, 0.8f,
                    0.8f, 0.4f, 0.3f);
                break;
            case Impact.Snow:
                ImpactFX.Dust(
                    burstAt, patch + Vector3.Up * 0.5f,
                    new Color(0.93f, 0.95f, 0.98f), 0.9f, 6, 1.4f, 2.6f, -0.4f, 0.7f);
                break;
            case Impact.Water:
                // Water always throws straight up, ignoring the surface normal.
                ImpactFX.Dust(
                    burstAt, Vector3.Up,
                    new Color(0.85f, 0.92f, 0.97f), 0.6f, 5, 0.9f, 3.2f, -3.5f, 0.6f);
                break;
            case Impact.Flesh:
                // Placeholder blood: a small dark-red dust burst.
                ImpactFX.Dust(
                    burstAt, patch,
                    new Color(0.45f, 0.04f, 0.04f), 0.45f, 3, 0.5f,
                    1.6f, -2f, 0.6f);
                break;
        }
    }

    // A one-shot particle burst at the impact. TopLevel, so the parent's transform does not move it.
    private static void ImpactPuff(Node parent, Vector3 at, Vector3 normal, Impact kind)
    {
        // The same guard as ImpactBurst, so AddChild never runs on a detached parent.
        if (kind == Impact.None || !parent.IsInsideTree())
            return;

        bool flesh = kind == Impact.Flesh;
        bool metal = kind == Impact.Metal;
        // Metal particles use this unshaded material, so their gold Color shows at full strength
        // without lighting; wood, stone, ground and the rest use the lit _chipMaterial.
        _dustMaterial ??= Unshaded(new Color(0.62f, 0.56f, 0.46f), 0f, transparent: false, vertexColour: true);
        _chipMaterial ??= new StandardMaterial3D
        {
            VertexColorUseAsAlbedo = true,
            Roughness = 0.95f,
            SpecularMode = BaseMaterial3D.SpecularModeEnum.Disabled
        };
        _bloodMaterial ??= Unshaded(new Color(0.42f, 0.03f, 0.03f), 0f, transparent: false, vertexColour: true);

        // Per kind: flesh emits 14 round drops for 0.35 s with no spin; metal 20 thin flakes for
        // 0.28 s, faster and under heavier gravity; every other kind 18 crumbs for 0.6 s that fall
        // slowly.
        CpuParticles3D body = new CpuParticles3D
        {
            Name = "BulletImpact",
            TopLevel = true,
            Emitting = false,
            OneShot = true,
            Explosiveness = 1f,
            Amount = flesh ? 14 : metal ? 20 : 18,
            Lifetime = flesh ? 0.35 : metal ? 0.28 : 0.6,
            Mesh = flesh ? (_fleshChip ??= new SphereMesh { Radius = 0.02f, Height = 0.04f, RadialSegments = 8, Rings = 4 })
                : metal ? (_metalChip ??= DebrisFX.CreateCrumbMesh(new Vector3(0.035f, 0.008f, 0.020f), 3))
                : (_dustChip ??= DebrisFX.CreateCrumbMesh(new Vector3(0.036f, 0.026f, 0.032f), 5)),
            MaterialOverride = flesh ? _bloodMaterial : metal ? _dustMaterial : _chipMaterial,
            AngularVelocityMin = flesh ? 0f : -720f,
            AngularVelocityMax = flesh ? 0f : 720f,
            Direction = Vector3.Up,
            Spread = metal ? 45f : 35f,
            InitialVelocityMin = flesh ? 1.2f : metal ? 2.4f : 1.0f,
            InitialVelocityMax = flesh ? 3.0f : metal ? 5.2f : 2.6f,
            Gravity = new Vector3(0f, flesh ? -9f : metal ? -11f : -2.5f, 0f),
            ScaleAmountMin = 0.5f,
            ScaleAmountMax = 1.4f,
            DampingMin = 1.0f,
            DampingMax = 3.0f,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Color = kind switch
            {
                Impact.Wood => new Color(0.55f, 0.42f, 0.28f),
                Impact.Stone => new Color(0.70f, 0.69f, 0.66f),
                Impact.Metal => new Color(0.98f, 0.82f, 0.40f),
                _ => Colors.White
            }
        };

        // Added to the tree before GlobalTransform is set; TopLevel then keeps the burst where it
        // was placed, whatever the parent does.
        parent.AddChild(body);

        Vector3 up = normal.LengthSquared() > 0.001f ? normal.Normalized() : Vector3.Up;
        // If up is within about 18 degrees of Forward (|dot| > 0.95), Right is used instead, so
        // the cross product never nears zero.
        Vector3 seed = Mathf.Abs(up.Dot(Vector3.Forward)) > 0.95f ? Vector3.Right : Vector3.Forward;
        Vector3 tangent = seed.Cross(up).Normalized();
        // The basis maps the particles' local Up direction onto the surface normal, so the Spread
        // cone opens out of the surface.
        body.GlobalTransform = new Transform3D(new Basis(tangent, up, tangent.Cross(up)), at + up * 0.02f);
        // Restart resets the one-shot system, then Emitting fires the whole burst at once
        // (Explosiveness 1).
        body.Restart();
        body.Emitting = true;
        // 1.2 s outlasts the longest Lifetime of 0.6 s, so no particle is cut off.
        FreeAfter(body, 1.2f);
    }

    private static StandardMaterial3D Unshaded(Color colour, float emission, bool transparent = false, bool vertexColour = false)
    {
        StandardMaterial3D material = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            AlbedoColor = colour,
            VertexColorUseAsAlbedo = vertexColour,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            DisableReceiveShadows = true,
        };
        if (emission > 0f)
        {
            // Emission is folded into the albedo: e.g. the flash colour (1, 0.82, 0.45) times 6
            // gives (6, 4.92, 2.7), brighter than plain unshaded white; alpha is kept.
            material.AlbedoColor = new Color(colour.R * emission, colour.G * emission, colour.B * emission, colour.A);
        }

        if (transparent)
        {
            // Additive alpha blending; no caller in this class passes transparent as true.
            material.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
            material.BlendMode = BaseMaterial3D.BlendModeEnum.Add;
        }

        return material;
    }

    private static void FreeAfter(Node node, float seconds)
    {
        // GetTree is null when the node is outside the tree; it is then freed at once instead of
        // waiting on a timer.
        SceneTree tree = node.GetTree();
        if (tree == null)
        {
            node.QueueFree();
            return;
        }

        tree.CreateTimer(seconds).Timeout += () =>
        {
            // The node may already be gone by then, for instance freed along with its muzzle
            // parent.
            if (GodotObject.IsInstanceValid(node))
                node.QueueFree();
        };
    }
}
