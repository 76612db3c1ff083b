/*
 * Turns a broken object into one-shot visual effects: dust, spinning chips of material, fine grit,
 * sparks, flashes and a camera shake, all scaled from the object's size and a strength value.
 * Break sizes a burst from half-extents, and BreakItem first derives those half-extents, a
 * material and extra effects from an item's size, yaw, tags and id. Spawn builds the chip
 * particles under a fresh DebrisFX node parented to the scene root and frees that node once its
 * longest particle life has passed. Meshes and materials are static, built once on the first Spawn
 * and shared by every burst. A static frame stamp and counter, shared by all callers, limit how
 * many full Break bursts run in one process frame.
 */
using System;
using System.Linq;
using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.World.Fx;

/// <summary>
/// Debris: little chips of material thrown out of a broken object, together with its
/// dust, sparks and flashes. Every burst is one-shot and frees itself when it is done.
/// Full breaks are capped per frame. Headless never spawns anything.
/// </summary>
public sealed partial class DebrisFX : Node3D
{
    /// <summary>
    /// Break's colour switch gives Metal and Needles the same dark default entry.
    /// </summary>
    public enum Material { Wood, Stone, Dirt, Metal, Glass, Leaves, Needles }

    /// <summary>
    /// Settings for one Spawn call. Spawn passes it by ref to Emit once per mesh, so every chip
    /// node of a burst shares the same speed, life and coat and is parented to the same fx node.
    /// </summary>
    struct Mold
    {
        public Material material; public float speed, life, spread, scale;
        public Vector3 direction, volume; public float strength;
        public StandardMaterial3D coat; public DebrisFX fx;
    }

    /// <summary>
    /// Only the first six Break calls in a process frame get chips, chunks and base dust. Later
    /// calls in that frame still get the main dust puff.
    /// </summary>
    private const int FullBreaksPerFrame = 6;
    /// <summary>
    /// The frame number of the last Break call, and how many Break calls have run in that frame.
    /// </summary>
    private static ulong _breakFrame; private static int _breaksThisFrame;
    /// <summary>
    /// These meshes and materials are null until EnsureResources builds them.
    /// </summary>
    private static BoxMesh _glassChip;
    private static Mesh _leaf;
    private static BoxMesh _needle, _grit, _metalChip;
    private static Mesh _woodChip;
    private static Mesh[] _rockChips, _dirtChips;
    private static StandardMaterial3D _glassMat, _leafMat, _gritMat, _woodMat, _stoneMat, _dirtMat, _metalMat;

    // -------------------------------- tools

    /// <summary>Break event at a world point: dust always, up to N full debris bursts per
    /// frame. Sizing comes from the extents.</summary>
    public static void Break(Material material, Vector3 centre, Vector3 extents, Color? tint = null, float strength = 1f)
    {
        // Returns before the counter is touched, so headless runs never count toward the cap.
        if (App.LaunchOptions.Headless) return;
        ulong frame = Godot.Engine.GetProcessFrames();
        // The first Break of a new frame resets the count.
        if (frame != _breakFrame) { _breakFrame = frame; _breaksThisFrame = 0; }
        // Post-increment compares the old count: calls with counts 0 to 5 are full, and the
        // seventh call (count 6) is not.
        bool full = _breaksThisFrame++ < FullBreaksPerFrame;

        // Callers may pass negative or flat extents. For example (0, -0.5, 2) becomes (0.1, 0.5,
        // 2), so size and toughness never reach zero.
        extents = extents.Abs().Max(new Vector3(0.1f, 0.1f, 0.1f));
        // size is the largest half-extent.
        float size = Math.Max(extents.X, Math.Max(extents.Y, extents.Z));
        // Half-extents times 8 gives the full box volume. Unit half-extents of 0.5 give volume 1
        // and toughness 1. Half-extents of 0.1 give sqrt(0.008) ≈ 0.09, which is clamped up to
        // 0.3.
        float toughness = Math.Clamp(Mathf.Sqrt(extents.X * extents.Y * extents.Z * 8f), 0.3f, 3f);

        var (color, roughness, fall) = material switch
        {
            Material.Stone => (new Color(0.66f, 0.65f, 0.62f), 0.6f, 0.15f),
            Material.Wood => (new Color(0.62f, 0.52f, 0.38f), 0.45f, 0.05f),
            Material.Dirt => (new Color(0.40f, 0.31f, 0.22f), 0.6f, -0.4f),
            Material.Glass => (new Color(0.80f, 0.85f, 0.88f), 0.15f, 0.00f),
            Material.Leaves => (new Color(0.36f, 0.42f, 0.25f), 0.2f, 0.00f),
            _ => (new Color(0.30f, 0.29f, 0.28f), 0.45f, 0.30f),
        };

        // The main puff runs even past the per-frame cap. With toughness 1 it gets 10 particles,
        // and life grows with size.
        ImpactFX.Dust(centre, Vector3.Up, color,
            surface: size * 1.4f + 0.8f, amount: Mathf.RoundToInt(5f + toughness * 5f), speed: 3.2f,
            life: 1.2f + size, fall: fall, roughness: roughness);

        if (full)
        {
            // A second, slower, longer-lived cloud for wood, stone and dirt, placed 0.9 of the
            // half-height below the centre, close to the object's base.
            if (material is Material.Wood or Material.Stone or Material.Dirt)
                ImpactFX.Dust(centre - new Vector3(0f, extents.Y * 0.9f, 0f), Vector3.Up, color,
                    surface: size + 0.6f, amount: Mathf.RoundToInt(4f + toughness * 3f), speed: 2.4f,
                    life: 3f + size, fall: 0f, roughness: roughness * 0.8f);
            // Spawn clamps strength to the same 0.4–3 range again. Wood and Stone use a fixed
            // amount of 0.7. Stone at strength 1 gives 6 × 1.4 × 0.7 = 5.88, which rounds to 6
            // chips.
            Spawn(material, centre, Vector3.Up, strength: Mathf.Clamp(1.4f * strength, 0.4f, 3f),
                size: 1f, volume: extents,
                amount: material is Material.Wood or Material.Stone ? 0.7f : 1f + toughness);
            // Chunk count is 2–4 for wood and stone and 2–14 for the rest. At toughness 1 and
            // strength 1, wood gets round(3.2) = 3 and dirt gets 3 + 4 = 7.
            int count = material is Material.Wood or Material.Stone
                ? Mathf.Clamp(Mathf.RoundToInt((2f + toughness * 1.2f) * strength), 2, 4)
                : Mathf.Clamp(Mathf.RoundToInt((3f + toughness * 4f) * strength), 2, 14);
            float lift = 3f + strength * 2.5f;
            // Because size is at least 0.1, the value only reaches the 1.6 cap once size is 3.6.
            float clearance = material == Material.Glass ? 1f : Mathf.Clamp(0.7f + size * 0.25f, 0.7f, 1.6f);
            // Glass and leaf chunks ignore the caller's tint.
            ImpactFX.Chunks(material, centre, extents, Vector3.Up, count, lift: lift, clearance: clearance,
                tint: material is Material.Glass or Material.Leaves ? null : tint);
            // Leaves get a second, stronger leaf burst on top of the first Spawn.
            if (material == Material.Leaves)
                Spawn(Material.Leaves, centre, Vector3.Up, strength: 2f, size: 1f, volume: extents,
                    amount: 3f + toughness);
        }
    }

    /// <summary>What a placed item is made of.</summary>
    public static Material ForItem(ItemDefinition item)
    {
        // The order of these checks decides ties: plant or hedge tags win over stone, and stone
        // wins over metal ids. An id containing both "concrete" and "iron" maps to Stone. Anything
        // unmatched is Wood, and this method never returns Dirt, Glass or Needles.
        if (item.Tags.Contains("plant") || item.Tags.Contains("hedge")) return Material.Leaves;
        if (item.Tags.Contains("stone") || item.Id.Contains("forge") || item.Id.Contains("concrete")) return Material.Stone;
        if (item.Id.Contains("metal") || item.Id.Contains("steel") || item.Id.Contains("iron")) return Material.Metal;
        return Material.Wood;
    }

    /// <summary>Break an item from its base point and yaw, using its own size (rotated footprint).
    /// Items that own an idiom add it on top: window glass, campfire embers/ash, forge sparks and
    /// metal debris.</summary>
    public static void BreakItem(ItemDefinition item, Vector3 basePoint, float yaw = 0f)
    {
        if (App.LaunchOptions.Headless) return;
        // WorldSize is a full size; the extents built from it are halved.
        Vector3 s = item.WorldSize;
        // Absolute cos and sin give the axis-aligned bounds of the footprint turned about Y.
        float c = Mathf.Abs(Mathf.Cos(yaw)), sn = Mathf.Abs(Mathf.Sin(yaw));
        // At yaw 90° X and Z swap. A 2 × 1 footprint at 45° spans (2 + 1) × 0.707 ≈ 2.12 on both
        // axes, so each half-extent is about 1.06.
        Vector3 extents = new Vector3(s.X * c + s.Z * sn, s.Y, s.X * sn + s.Z * c) * 0.5f;
        // basePoint is the bottom of the item, so the centre sits half the height above it.
        Vector3 centre = basePoint + Vector3.Up * s.Y * 0.5f;
        Material material = ForItem(item);
        // Each Break here counts toward the per-frame cap. A window item makes two calls and can
        // use two of the six slots.
        Break(material, centre, extents, item.Tint);
        // The pane is half the item's extents and sits a tenth of the height above the centre,
        // with no tint.
        if (item.Tags.Contains("window") || item.Tags.Contains("wide_window"))
            Break(Material.Glass, centre + Vector3.Up * s.Y * 0.1f, extents * 0.5f);
        // Id substrings pick the extra effects. Campfire and forge exclude each other, and
        // campfire is checked first.
        if (item.Id.Contains("campfire"))
        {
            ImpactFX.Sparks(centre, Vector3.Up, 40, speed: 6f, spread: 70f, life: 1.6f);
            ImpactFX.Dust(centre, Vector3.Up, new Color(0.25f, 0.24f, 0.23f), surface: 1.4f, amount: 8,
                speed: 3f, life: 1.5f, fall: 0.8f, roughness: 0.6f);
        }
        else if (item.Id.Contains("forge"))
        {
            ImpactFX.Sparks(centre, Vector3.Up, 50, speed: 8f, spread: 75f, life: 1.4f);
            ImpactFX.Flash(centre, new Color(1f, 0.55f, 0.25f), radius: 4f, energy: 7f, life: 0.5f);
            // This metal burst goes straight to Spawn, so it is not limited by the per-frame cap.
            Spawn(Material.Metal, centre, Vector3.Up, strength: 2f, size: 1f, volume: extents);
        }
        // Uses the unrotated size. An item 1 wide, 2 tall and 1 deep gives 2 × 1 = 2 and shakes.
        if (s.Y * Mathf.Max(s.X, s.Z) >= 2f) ImpactFX.Shake(centre, max: 0.25f, radius: 18f);
    }

    // -------------------------------- meshes

    /// <summary>A curved strip of bark: a cylinder sector with an outer and an inner face,
    /// closed along its edges and at both ends.</summary>
    public static ArrayMesh CreateBarkMesh(float length, float width, float thickness, float radius = 0.25f)
    {
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        // The strip has 3 segments across its curve and 2 along its length.
        const int arc = 3, along = 2;
        // Arc length divided by radius gives the angle in radians: 0.05 / 0.22 ≈ 0.23 for the wood
        // chip.
        float angle = width / radius;
        // Each row has 4 vertices and each face has 3 rows, so the inner face's vertices start at
        // index 12 out of 24.
        int rows = arc + 1, outer = 0, inner = (along + 1) * rows;
        for (int side = 0; side < 2; side++)
        {
            // The outer face sits half the thickness outside the radius and the inner face half
            // inside.
            float r = radius + (side == 0 ? thickness * 0.5f : -thickness * 0.5f);
            // The inner face is wound the other way so it faces away from the outer one.
            bool flip = side == 1;
            for (int a = 0; a <= along; a++)
            {
                // y is used as the Z coordinate, so the strip's length runs along Z.
                float t = a / (float)along, y = -length * 0.5f + t * length;
                // The strip narrows toward both ends.
                float trunkR = 1f - 0.22f * Mathf.Pow((t - 0.5f) * 2f, 2f);
                for (int k = 0; k <= arc; k++)
                {
                    // At the two end rows trunkR is 0.78, so those rows span 78% of the full
                    // angle.
                    float u = k / (float)arc, au = (-angle * 0.5f + u * angle) * trunkR;
                    st.SetUV(new Vector2(u, t));
                    // Subtracting radius puts the cylinder axis at y = −radius, so the middle of
                    // the strip sits near the origin.
                    st.AddVertex(new Vector3(r * Mathf.Sin(au), r * Mathf.Cos(au) - radius, y));
                }
            }
            // Each cell between two rows and two arc steps becomes two triangles: v and w lie on
            // one row, x and z on the next.
            for (int a = 0; a < along; a++) for (int k = 0; k < arc; k++)
            {
                int v = (side == 0 ? outer : inner) + a * rows + k, w = v + 1,
                    x = (side == 0 ? outer : inner) + (a + 1) * rows + k, z = x + 1;
                // The winding order decides which side each face's generated normal points to.
                if (!flip) { st.AddIndex(v); st.AddIndex(x); st.AddIndex(w); st.AddIndex(w); st.AddIndex(x); st.AddIndex(z); }
                else { st.AddIndex(v); st.AddIndex(w); st.AddIndex(x); st.AddIndex(w); st.AddIndex(z); st.AddIndex(x); }
            }
        }
        // Walls join the outer and inner faces along both long edges: the k = 0 column and the k =
        // arc column.
        for (int a = 0; a < along; a++)
        {
            int o0 = outer + a * rows, o1 = outer + (a + 1) * rows, i0 = inner + a * rows, i1 = inner + (a + 1) * rows;
            st.AddIndex(o0); st.AddIndex(i0); st.AddIndex(o1); st.AddIndex(o1); st.AddIndex(i0); st.AddIndex(i1);
            int r0 = outer + a * rows + arc, r1 = outer + (a + 1) * rows + arc, j0 = inner + a * rows + arc, j1 = inner + (a + 1) * rows + arc;
            st.AddIndex(r0); st.AddIndex(r1); st.AddIndex(j0); st.AddIndex(r1); st.AddIndex(j1); st.AddIndex(j0);
        }
        // Caps join the two faces across the first row and across the last row (a = along).
        for (int k = 0; k < arc; k++)
        {
            int o0 = outer + k, o1 = outer + k + 1, i0 = inner + k, i1 = inner + k + 1;
            st.AddIndex(o0); st.AddIndex(o1); st.AddIndex(i1); st.AddIndex(o0); st.AddIndex(i1); st.AddIndex(i0);
            int q0 = outer + along * rows + k, q1 = outer + along * rows + k + 1, p0 = inner + along * rows + k, p1 = inner + along * rows + k + 1;
            st.AddIndex(q0); st.AddIndex(p0); st.AddIndex(q1); st.AddIndex(q1); st.AddIndex(p0); st.AddIndex(p1);
        }
        st.GenerateNormals();
        return st.Commit();
    }

    /// <summary>One leaf: a strip along Z, pointed at both ends, its two halves raised into a
    /// shallow V.</summary>
    private static ArrayMesh CreateLeafMesh(float length, float width)
    {
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        // The leaf is built from four segments from one tip to the other.
        const int along = 4;
        for (int a = 0; a < along; a++)
        {
            // y0 and y1 are fractions of the length from 0 to 1.
            float y0 = a / (float)along, y1 = (a + 1) / (float)along;
            float z0 = (-0.5f + y0) * length, z1 = (-0.5f + y1) * length;
            // sin(π·y^0.8) is zero at both tips, which makes them pointed. The sampled widths are
            // about 0.86, 0.97 and 0.60 of full width at y = 0.25, 0.5 and 0.75.
            float half0 = width * 0.5f * Mathf.Sin(Mathf.Pi * Mathf.Pow(y0, 0.8f));
            float half1 = width * 0.5f * Mathf.Sin(Mathf.Pi * Mathf.Pow(y1, 0.8f));
            var cl = new Vector3(0f, 0f, z0);
            var cn = new Vector3(0f, 0f, z1);
            // The edges are raised by 0.35 of the half-width over the midrib, which lies lowest
            // and forms the V.
            var ll = new Vector3(-half0, half0 * 0.35f, z0);
            var ln = new Vector3(-half1, half1 * 0.35f, z1);
            var rl = new Vector3(half0, half0 * 0.35f, z0);
            var rn = new Vector3(half1, half1 * 0.35f, z1);
            // No indices are used, so each segment adds 12 fresh vertices: two triangles for each
            // half.
            foreach (var p in new[] { cl, ll, cn, cn, ll, ln, cl, cn, rl, cn, rn, rl })
                st.AddVertex(p);
        }
        st.GenerateNormals();
        return st.Commit();
    }

    /// <summary>A crumb: six jittered points along the axes of the half-size box, joined into
    /// an eight-faced solid. The seed keeps each shape the same on every run.</summary>
    public static ArrayMesh CreateCrumbMesh(Vector3 half, int seed)
    {
        // A fixed seed repeats the same draws, so seeds 7–13 always give the same shapes.
        var rng = new RandomNumberGenerator { Seed = (ulong)seed };
        // Each call makes four draws in a set order (scale first, then X, Y and Z jitter), so
        // reordering the calls below changes every shape. Each point lands at 55–125% along its
        // axis, offset by up to 30% of the half-size on each axis.
        Vector3 Point(Vector3 axis) => axis * half * rng.RandfRange(0.55f, 1.25f)
            + new Vector3(rng.RandfRange(-0.3f, 0.3f) * half.X, rng.RandfRange(-0.3f, 0.3f) * half.Y,
                rng.RandfRange(-0.3f, 0.3f) * half.Z);
        var p0 = Point(Vector3.Right);
        var p1 = Point(Vector3.Left);
        var p2 = Point(Vector3.Up);
        var p3 = Point(Vector3.Down);
        var p4 = Point(Vector3.Back);
        var p5 = Point(Vector3.Forward);
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        // Four triangles fan around the top point and four around the bottom point, forming an
        // octahedron.
        var tris = new[]
        {
            p2, p4, p0, p2, p0, p5, p2, p5, p1, p2, p1, p4,
            p3, p0, p4, p3, p5, p0, p3, p1, p5, p3, p4, p1,
        };
        // Vertices are added in the order 0, 2, 1, which reverses the winding the table is listed
        // in.
        for (int i = 0; i < tris.Length; i += 3)
        {
            st.AddVertex(tris[i]);
            st.AddVertex(tris[i + 2]);
            st.AddVertex(tris[i + 1]);
        }
        st.GenerateNormals();
        return st.Commit();
    }

    /// <summary>
    /// Builds the shared meshes and materials. Spawn calls this before it reads any of them.
    /// </summary>
    private static void EnsureResources()
    {
        // _woodChip is assigned first, so a non-null value marks the whole set as built.
        if (_woodChip != null) return;
        // Built once, shared by every burst.
        _woodChip = CreateBarkMesh(length: 0.14f, width: 0.05f, thickness: 0.012f, radius: 0.22f);
        _dirtChips = new[]
        {
            CreateCrumbMesh(new Vector3(0.050f, 0.040f, 0.045f), seed: 11),
            CreateCrumbMesh(new Vector3(0.070f, 0.018f, 0.055f), seed: 12),
            CreateCrumbMesh(new Vector3(0.035f, 0.030f, 0.032f), seed: 13),
        };
        _metalChip = Chip(new Vector3(0.2f, 0.012f, 0.13f));
        _woodMat = Coat(new Color(0.38f, 0.27f, 0.18f), 0.92f);
        // Stone and dirt use white albedo with vertex colour, so the tone ramps set in Emit are
        // the colour you see.
        _stoneMat = Coat(Colors.White, 0.85f, true);
        _dirtMat = Coat(Colors.White, 0.95f, true);
        _metalMat = Coat(new Color(0.22f, 0.22f, 0.23f), 0.55f);
        _glassChip = Chip(new Vector3(0.09f, 0.006f, 0.06f));
        // Half-transparent and drawn from both sides.
        _glassMat = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.75f, 0.88f, 0.92f, 0.55f), Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            Roughness = 0.05f, Metallic = 0.3f, CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
        _leaf = CreateLeafMesh(0.16f, 0.085f);
        _needle = Chip(new Vector3(0.012f, 0.012f, 0.11f));
        _grit = Chip(new Vector3(0.035f, 0.008f, 0.02f));
        _rockChips = new[]
        {
            CreateCrumbMesh(new Vector3(0.055f, 0.045f, 0.050f), seed: 7),
            CreateCrumbMesh(new Vector3(0.085f, 0.018f, 0.060f), seed: 8),
            CreateCrumbMesh(new Vector3(0.095f, 0.026f, 0.030f), seed: 9),
            CreateCrumbMesh(new Vector3(0.040f, 0.034f, 0.038f), seed: 10),
        };
        // Leaf colour comes only from the ramp set in Emit. Needles also use the grit material and
        // get their ramp the same way.
        _leafMat = new StandardMaterial3D
        {
            VertexColorUseAsAlbedo = true, Roughness = 0.9f, CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            SpecularMode = BaseMaterial3D.SpecularModeEnum.Disabled,
        };
        // Grit colour comes from the Color that Grit sets on its particles.
        _gritMat = new StandardMaterial3D
        {
            VertexColorUseAsAlbedo = true, Roughness = 0.95f,
            SpecularMode = BaseMaterial3D.SpecularModeEnum.Disabled,
        };
    }

    /// <summary>
    /// perParticle lets a particle's colour replace albedo. Wood and metal keep a fixed albedo
    /// instead.
    /// </summary>
    private static StandardMaterial3D Coat(Color albedo, float roughness, bool perParticle = false) => new()
    {
        AlbedoColor = albedo, VertexColorUseAsAlbedo = perParticle,
        Roughness = roughness, SpecularMode = BaseMaterial3D.SpecularModeEnum.Disabled,
    };

    private static BoxMesh Chip(Vector3 size) => new() { Size = size };

    // -------------------------------- engine

    public static void Spawn(Material material, Vector3 position, Vector3 away = default,
        float strength = 1f, float size = 1f, Vector3 volume = default, float amount = 1f)
    {
        // Without a scene tree root there is nowhere to attach the burst.
        if (App.LaunchOptions.Headless || Engine.GetMainLoop() is not SceneTree tree || tree.Root == null) return;
        EnsureResources();
        var m = new Mold
        {
            volume = volume, strength = strength, material = material,
            direction = away.LengthSquared() > 0.0001f ? (away.Normalized() + Vector3.Up * 0.8f).Normalized() : Vector3.Up,
        };
        // The clamped strength drives chip count and speed here, and grit and haze below.
        m.strength = Mathf.Clamp(m.strength, 0.4f, 3f);
        (Mesh[] meshes, StandardMaterial3D coat, int budget, float speed, float life, float spread, float scale)
            = material switch
        {
            Material.Wood => (new Mesh[] { _woodChip }, _woodMat, 5, 2.5f, 0.48f, 50f, 1f),
            Material.Stone => (_rockChips, _stoneMat, 6, 3.6f, 0.42f, 60f, 1f),
            Material.Metal => (new Mesh[] { _metalChip }, _metalMat, 12, 5f, 1.2f, 70f, 1f),
            Material.Glass => (new Mesh[] { _glassChip }, _glassMat, 18, 3f, 1.1f, 75f, 1f),
            Material.Leaves => (new Mesh[] { _leaf }, _leafMat, 14, 1.6f, 5f, 80f, 1f),
            Material.Needles => (new Mesh[] { _needle }, _gritMat, 30, 1.4f, 5f, 80f, 1f),
            _ => (_dirtChips, _dirtMat, 10, 1.8f, 0.6f, 70f, 1.1f),
        };
        // The default row covers Dirt and any value not listed.
        m.coat = coat; m.speed = speed; m.life = life; m.spread = spread; m.scale = scale;
        size = Mathf.Clamp(size, 0.2f, 4f);
        m.scale *= size;
        // A new container node holds every particle node of this burst.
        m.fx = new DebrisFX { Name = "Debris" };
        tree.Root.AddChild(m.fx);
        // Set after AddChild because a global position needs the node to be in the tree.
        m.fx.GlobalPosition = position;
        // Total chip count, with at least 2.
        int emitted = Math.Max(2, Mathf.RoundToInt(budget * m.strength * amount));
        // The count is split across meshes with ceiling division. Stone's 6 chips over 4 meshes
        // give 2 each, so 8 are emitted.
        int per = Math.Max(1, Mathf.CeilToInt(emitted / (float)meshes.Length));
        // The chip nodes of one burst all read the same Mold.
        foreach (var mesh in meshes) Emit(mesh, per, ref m);
        Grit(m.fx, m.material, m.direction, m.strength, size);
        // The shortest chip life (stone, 0.42) already exceeds grit's 0.35, so grit is finished
        // before the node is freed. Freeing the node removes all its particle children.
        m.fx.GetTree()?.CreateTimer(m.life + 0.15f).Connect(SceneTreeTimer.SignalName.Timeout, Callable.From(m.fx.QueueFree));
        // Haze effects go through ImpactFX and are not children of this node.
        Haze(m.material, position, m.direction, m.strength, size);
    }

    private static void Grit(Node3D fx, Material material, Vector3 direction, float strength, float size)
    {
        // Fine grit for wood, dirt and glass; the other materials get none.
        Color? grit = material switch
        {
            Material.Wood => new Color(0.44f, 0.32f, 0.22f),
            Material.Dirt => new Color(0.30f, 0.23f, 0.16f),
            Material.Glass => new Color(0.85f, 0.95f, 1f),
            _ => null,
        };
        // Only wood, dirt and glass get grit.
        if (grit is null) return;
        var g = new CpuParticles3D
        {
            Name = "Grit", Mesh = _grit, MaterialOverride = _gritMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Color = grit.Value, Amount = Mathf.Max(3, Mathf.RoundToInt(6 * strength)), Lifetime = 0.35f, OneShot = true,
            Explosiveness = 1f, EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = 0.05f,
            Direction = direction, Spread = 50f, InitialVelocityMin = 2f * strength, InitialVelocityMax = 6f * strength,
            Gravity = new Vector3(0f, -12f, 0f), DampingMin = 1f, DampingMax = 2f,
            ScaleAmountMin = size * 0.5f, ScaleAmountMax = size * 1.3f,
        };
        fx.AddChild(g);
        // Restart then Emitting makes the one-shot fire now.
        g.Restart();
        g.Emitting = true;
    }

    private static void Emit(Mesh mesh, int emitted, ref Mold m)
    {
        // Chips come from a small sphere when no volume is given. Otherwise they come from a box
        // whose extents are the half-sizes passed to Break.
        var chips = new CpuParticles3D
        {
            Name = "Chips", Mesh = mesh, MaterialOverride = m.coat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Amount = emitted, Lifetime = m.life, OneShot = true, Explosiveness = 1f,
            EmissionShape = m.volume == Vector3.Zero ? CpuParticles3D.EmissionShapeEnum.Sphere : CpuParticles3D.EmissionShapeEnum.Box,
            EmissionSphereRadius = 0.07f, EmissionBoxExtents = m.volume,
            Direction = m.direction, Spread = m.spread, InitialVelocityMin = m.speed * 0.45f * m.strength, InitialVelocityMax = m.speed * m.strength,
            Gravity = new Vector3(0f, m.material is Material.Leaves or Material.Needles ? -2.4f : -11f, 0f),
            DampingMin = m.material is Material.Leaves or Material.Needles ? 1.2f : 0.6f,
            DampingMax = m.material is Material.Leaves or Material.Needles ? 2f : 0.6f,
            TangentialAccelMin = m.material is Material.Leaves or Material.Needles ? -2.5f : 0f,
            TangentialAccelMax = m.material is Material.Leaves or Material.Needles ? 2.5f : 0f,
            AngularVelocityMin = -540f, AngularVelocityMax = 540f,
            ScaleAmountMin = m.scale * 0.6f, ScaleAmountMax = m.scale * 1.4f,
        };
        if (m.material is Material.Leaves or Material.Needles)
        {
            // Each leaf or needle starts with its own green, and shrinks away at the end of its life.
            var fade = new Gradient();
            bool needles = m.material == Material.Needles;
            // A new Gradient already has stops at 0 and 1, which SetColor recolours, and AddPoint
            // adds a third, middle green. Each particle takes a random colour along the ramp.
            fade.SetColor(0, needles ? new Color(0.10f, 0.26f, 0.12f) : new Color(0.22f, 0.40f, 0.12f));
            fade.SetColor(1, needles ? new Color(0.30f, 0.34f, 0.12f) : new Color(0.62f, 0.52f, 0.16f));
            fade.AddPoint(0.5f, new Color(0.36f, 0.50f, 0.16f));
            chips.ColorInitialRamp = fade;
            // Full size until 80% of the life, then shrinking linearly to zero.
            var shrink = new Curve();
            shrink.AddPoint(new Vector2(0f, 1f));
            shrink.AddPoint(new Vector2(0.8f, 1f));
            shrink.AddPoint(new Vector2(1f, 0f));
            chips.ScaleAmountCurve = shrink;
        }
        else if (m.material is Material.Stone or Material.Dirt)
        {
            // A spread of tones per chip instead of one colour.
            var tones = new Gradient();
            // Stone and dirt chips take a random tone between a dark and a light end. Wood, metal
            // and glass chips get no ramp.
            bool stone = m.material == Material.Stone;
            tones.SetColor(0, stone ? new Color(0.36f, 0.35f, 0.34f) : new Color(0.22f, 0.16f, 0.11f));
            tones.SetColor(1, stone ? new Color(0.66f, 0.64f, 0.61f) : new Color(0.40f, 0.31f, 0.22f));
            chips.ColorInitialRamp = tones;
        }
        // The chips are set up fully before being added to the burst node.
        m.fx.AddChild(chips);
        chips.Restart();
        chips.Emitting = true;
    }

    /// <summary>The rest of a break: dust for wood, stone, metal and earth, sparks and a flash
    /// for stone, sparks for glass and metal. Leaves and needles add nothing.</summary>
    private static void Haze(Material material, Vector3 position, Vector3 direction, float strength, float size)
    {
        // spread grows with size and strength: size 1 at strength 1 gives 0.85. It is passed as
        // Dust's fourth argument.
        float spread = size * (0.5f + strength * 0.35f);
        switch (material)
        {
            case Material.Wood:
                ImpactFX.Dust(position, direction, new Color(0.78f, 0.66f, 0.48f),
                    spread * 0.9f, amount: 4, speed: 0.9f, life: 1.2f * strength, fall: -0.6f, roughness: 0.4f);
                break;
            case Material.Stone:
                ImpactFX.Dust(position, direction, new Color(0.62f, 0.61f, 0.59f),
                    spread, amount: 6, speed: 1.4f, life: 1.8f * strength, fall: -0.6f, roughness: 0.5f);
                // The spark count grows with the square of strength: 9 at strength 1 and 57 at
                // strength 3.
                ImpactFX.Sparks(position, direction, 3 + Mathf.RoundToInt(6f * strength * strength),
                    speed: 5f + 1.5f * strength, spread: 65f, life: 0.28f);
                ImpactFX.Flash(position, new Color(1f, 0.8f, 0.5f),
                    radius: 1.2f + strength, energy: 3f, life: 0.07f);
                break;
            case Material.Glass:
                // Strength 0.4 gives round(1.6) = 2 sparks.
                ImpactFX.Sparks(position, direction, Mathf.RoundToInt(4f * strength), speed: 2.5f, spread: 80f, life: 0.25f);
                break;
            case Material.Metal:
                // Spark speed grows only with the square root of strength.
                ImpactFX.Sparks(position, direction, Mathf.RoundToInt(10f * strength),
                    speed: 7f * Mathf.Sqrt(strength), spread: 70f, life: 0.5f);
                ImpactFX.Dust(position, direction, new Color(0.3f, 0.29f, 0.28f), spread, amount: 3, speed: 1f, life: 1f, fall: 0.4f, roughness: 0.35f);
                break;
            case Material.Leaves:
            case Material.Needles:
                break;
            // Reached by Dirt and by any value not listed.
            default:
                ImpactFX.Dust(position, direction, new Color(0.42f, 0.33f, 0.24f),
                    spread * 1.2f, amount: 6, speed: 1.4f, life: 1.6f * strength, fall: -1f, roughness: 0.6f);
                break;
        }
    }

    /// <summary>What the ground of a biome breaks into: rock and volcanic ground as stone,
    /// everything else as dirt.</summary>
    public static Material ForGround(BiomeTable.Biome biome) =>
        biome is BiomeTable.Biome.Rock or BiomeTable.Biome.Volcanic ? Material.Stone : Material.Dirt;
}
