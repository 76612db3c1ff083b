using System.Linq;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Items;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.World.Fx;

/// <summary>A sprayed all-round burst of one material's solid pieces: splinters fired hard, sherds
/// that thump and settle, shards, fast spent metal, heavy crumb. Layers: the pieces themselves,
/// a spray of fine grit, and a haze of dust, sparks and flashes, so a burst reads as one kind of
/// thing, sawdust one instant and a spray of rock the next.</summary>
public sealed partial class DebrisFX : Node3D
{
    public enum Material
    {
        Wood,
        Stone,
        Dirt,
        Metal,
        Glass,
        Leaves,
        Needles,
    }

    /// <summary>Breaks per frame whose remains are real fragments; the rest of the breaks that frame
    /// show only their dust bloom, so fire, a falling tree or a fed chainsaw costs little.</summary>
    private const int FullBreaksPerFrame = 6;

    private static ulong _breakFrame;
    private static int _breaksThisFrame;

    /// <summary>A fragile body came apart. Bursts of the material's remains: a settling bloom of its
    /// colour, its pieces, and heavier chunks, all sized from the body's extents.
    /// `tint` is the remains' base: pass what the block IS for a block, so chippings stay that
    /// block's colour for as long as they lie there; leave it off for spent metal, whose outcome
    /// belongs to the moment.</summary>
    public static void Break(Material material, Vector3 centre, Vector3 extents,
        Color? tint = null, float strength = 1f)
    {
        // Headless runs return before the counter is touched, so they never use up a frame's
        // budget.
        if (LaunchOptions.Headless) return;
        var frame = Engine.GetProcessFrames();
        // The count lives in statics and resets only when the process frame number changes, so
        // every Break in one frame shares one budget of six.
        if (frame != _breakFrame)
        {
            _breakFrame = frame;
            _breaksThisFrame = 0;
        }
        // Post-increment: the first six calls in a frame see 0 to 5 and go full, and the seventh
        // sees 6 and gets only the bloom below.
        var full = _breaksThisFrame++ < FullBreaksPerFrame;
        // Abs makes negative extents usable, and the 0.1 floor keeps a flat or zero-sized body
        // visible: extents (0, 0.5, 0) become (0.1, 0.5, 0.1).
        extents = extents.Abs().Max(new Vector3(0.1f, 0.1f, 0.1f));
        float biggest = (float)Mathf.Max(extents.X, Mathf.Max(extents.Y, extents.Z));
        // The body's volume stands in for how much of it there is to part.
        float mass = Mathf.Clamp(Mathf.Sqrt(extents.X * extents.Y * extents.Z * 8f), 0.3f, 3f);

        // The same for every material: a settling bloom of its own colour at the midpoint, the size
        // of the body, so each kind of break reads as this kind of thing.
        var (cloud, settleAlpha, settleFall) = material switch
        {
            // Rock is the heavy one: its bloom hangs and settles like pale dust.
            Material.Stone => (new Color(0.66f, 0.65f, 0.62f, 1f), 0.6f, 0.15f),
            Material.Wood => (new Color(0.62f, 0.52f, 0.38f, 1f), 0.45f, 0.05f),
            Material.Dirt => (new Color(0.4f, 0.31f, 0.22f, 1f), 0.6f, -0.4f),
            Material.Glass => (new Color(0.8f, 0.85f, 0.88f, 1f), 0.15f, 0.0f),
            Material.Leaves => (new Color(0.36f, 0.42f, 0.25f, 1f), 0.2f, 0.0f),
            _ => (new Color(0.3f, 0.29f, 0.28f, 1f), 0.45f, 0.3f),
        };
        // mass is the square root of 8 times the product of the half extents, held to 0.3 to 3.
        // Half extents of 0.5 each give mass 1 and a bloom count of 10, while half extents of 1
        // give 2.83 and 19.
        ImpactFX.Dust(centre, Vector3.Up, cloud, biggest * 1.4f + 0.8f,
            Mathf.RoundToInt(5f + mass * 5f), 3.2f, 1.2f + biggest, settleFall, settleAlpha);

        // Wood, stone and earth run two tiers: a second, gentler and denser dust settles at the
        // body's foot.
        if (!full) return;
        // The foot sits 0.9 of the half height below the centre, just above the body's bottom.
        if (material is Material.Wood or Material.Stone or Material.Dirt)
            ImpactFX.Dust(centre - new Vector3(0f, extents.Y * 0.9f, 0f), Vector3.Up,
                cloud, biggest + 0.6f, Mathf.RoundToInt(4f + mass * 3f), 2.4f,
                3f + biggest, 0f, settleAlpha * 0.8f);

        // The pieces fill the body's bay; wood and stone keep theirs few, the rest grow with the body.
        Spawn(material, centre, Vector3.Up, Mathf.Clamp(1.4f * strength, 0.4f, 3f), 1f, extents,
            material is Material.Wood or Material.Stone ? 0.7f : 1f + mass);

        // Then the heavier chunks: glass and leaves keep their own colours rather than the tint.
        int chunks = material is Material.Wood or Material.Stone
            ? Mathf.Clamp(Mathf.RoundToInt((2f + mass * 1.2f) * strength), 2, 4)
            : Mathf.Clamp(Mathf.RoundToInt((3f + mass * 4f) * strength), 2, 14);
        // With mass 1 and strength 1, wood and stone throw round(3.2) = 3 chunks (always 2 to 4),
        // other materials round(7) = 7 (2 to 14), and chunk speed is 5.5.
        float chunkSpeed = 3f + strength * 2.5f;
        // Glass shards keep scale 1. Other chunks add a quarter of the largest half extent, so
        // biggest 1 gives 0.95, held to 0.7 to 1.6.
        float chunkScale = material == Material.Glass ? 1f : Mathf.Clamp(0.7f + biggest * 0.25f, 0.7f, 1.6f);
        ImpactFX.Chunks(material, centre, extents, Vector3.Up, chunks, chunkSpeed, chunkScale,
            material is Material.Glass or Material.Leaves ? null : tint);

        // A hedge sheds a second, heavier fall of leaves.
        if (material == Material.Leaves)
            Spawn(Material.Leaves, centre, Vector3.Up, 2f, 1f, extents, 3f + mass);
    }

    /// <summary>Which material a prefab is made of, by its tags and id, so the fragments it falls
    /// into are leaves, stone, metal or wood without the item itself saying so.</summary>
    public static Material ForItem(ItemDefinition item)
    {
        // Checks run in order and the first match wins: a hedge tagged stone is leaves, and an id
        // holding both "forge" and "metal" is stone. Ids match anywhere in the string, and
        // anything unmatched is wood.
        if (item.Tags.Contains("plant") || item.Tags.Contains("hedge"))
            return Material.Leaves;
        if (item.Tags.Contains("stone") || item.Id.Contains("forge") || item.Id.Contains("concrete"))
            return Material.Stone;
        if (item.Id.Contains("metal") || item.Id.Contains("steel") || item.Id.Contains("iron"))
            return Material.Metal;
        return Material.Wood;
    }

    /// <summary>Breaks a placed prefab the way its material falls apart, over the footprint its
    /// `yaw` turns it to: the axis-aligned bound is measured edge by edge.</summary>
    public static void BreakItem(ItemDefinition item, Vector3 basePoint, float yaw = 0f)
    {
        if (LaunchOptions.Headless) return;
        var size = item.WorldSize;
        float cos = Mathf.Abs(Mathf.Cos(yaw));
        float sin = Mathf.Abs(Mathf.Sin(yaw));
        // Half width of the turned footprint along world X and Z. Size X 2, Z 1 at yaw 90° gives
        // half (0.5, h, 1), and at 45° both become 3 × 0.707 / 2 ≈ 1.06. Abs keeps every yaw
        // positive.
        var half = new Vector3(size.X * cos + size.Z * sin, size.Y, size.X * sin + size.Z * cos) * 0.5f;
        // basePoint is the foot, so the centre is raised by half the height.
        var centre = basePoint + Vector3.Up * size.Y * 0.5f;
        // A window breaks twice, as its own material and again as glass at half these extents, so
        // it takes two of the frame's six full breaks.
        Break(ForItem(item), centre, half, item.Tint);
        // A window's pane breaks as glass of its own, a little above the middle.
        if (item.Tags.Contains("window") || item.Tags.Contains("wide_window"))
            Break(Material.Glass, centre + Vector3.Up * size.Y * 0.1f, half * 0.5f);
        // Fire and forge spill what they held.
        if (item.Id.Contains("campfire"))
        {
            ImpactFX.Sparks(centre, Vector3.Up, 40, 6f, 70f, 1.6f);
            ImpactFX.Dust(centre, Vector3.Up, new Color(0.25f, 0.24f, 0.23f, 1f), 1.4f, 8, 3f, 1.5f, 0.8f, 0.6f);
        }
        else if (item.Id.Contains("forge"))
        {
            // Reached only when the id lacks "campfire". A forge already breaks as stone through
            // ForItem, and this adds metal pieces across the turned half extents.
            ImpactFX.Sparks(centre, Vector3.Up, 50, 8f, 75f, 1.4f);
            ImpactFX.Flash(centre, new Color(1f, 0.55f, 0.25f, 1f), 4f, 7f, 0.5f);
            Spawn(Material.Metal, centre, Vector3.Up, 2f, 1f, half);
        }
        // A big prefab coming down shakes the ground around it.
        if (size.Y * Mathf.Max(size.X, size.Z) >= 2f)
            ImpactFX.Shake(centre, 0.25f, 18f);
    }

    private static BoxMesh _glassChip;
    private static Mesh _leaf;
    private static BoxMesh _needle;
    private static Mesh[] _rockChips;
    private static Mesh _woodChip;
    private static Mesh[] _dirtChips;
    private static BoxMesh _metalChip, _grit;
    private static StandardMaterial3D _woodMat, _stoneMat, _dirtMat, _metalMat, _glassMat, _leafMat, _gritMat;

    /// <summary>A curled strip of bark: an outer and an inner face, each a band of arcs wrapped
    /// around a trunk of `radius`, tapering toward both ends and closed along its edges and ends.</summary>
    public static ArrayMesh CreateBarkMesh(float length, float width, float thickness,
        float radius = 0.25f)
    {
        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        const int across = 3;
        const int along = 2;
        // Arc length over radius, in radians. The wood chip's 0.05 / 0.22 ≈ 0.23 rad, about 13°.
        float subtends = width / radius; // the angle the strip wraps around the trunk
        // Each row holds across + 1 = 4 vertices, and each face holds along + 1 = 3 rows, so the
        // outside takes indices 0 to 11 and the inside 12 to 23.
        int column = across + 1;
        // OUTSIDE: `along` rows of `across` facets, half a thickness out from the trunk's surface.
        int outward = 0;
        for (int group = 0; group <= along; group++)
        {
            float v = (float)group / along;
            float z = -length * 0.5f + v * length;
            // The arc narrows toward both ends so the flake tapers.
            float taper = 1f - 0.22f * Mathf.Pow((v - 0.5f) * 2f, 2f);
            for (int i = 0; i <= across; i++)
            {
                float across01 = (float)i / across;
                // taper is 1 in the middle row and 0.78 at both end rows, so the ends span 78% of
                // the arc.
                float arc = (-subtends * 0.5f + across01 * subtends) * taper;
                float sweep = radius + thickness * 0.5f; // centerline between the arcs
                // Each vertex lies on a circular arc around the trunk's centre (y = -radius).
                float x = sweep * Mathf.Sin(arc);
                // Subtracting radius puts the trunk's axis at y = -radius, so the middle of the
                // outer face sits at y = thickness / 2 and the inner at -thickness / 2.
                float y = sweep * Mathf.Cos(arc) - radius;
                tool.SetUV(new Vector2(across01, v));
                tool.AddVertex(new Vector3(x, y, z));
            }
        }
        // INSIDE, the same arc half a thickness in.
        int inward = column * (along + 1);
        for (int group = 0; group <= along; group++)
        {
            float v = (float)group / along;
            float z = -length * 0.5f + v * length;
            float taper = 1f - 0.22f * Mathf.Pow((v - 0.5f) * 2f, 2f);
            for (int i = 0; i <= across; i++)
            {
                float across01 = (float)i / across;
                float arc = (-subtends * 0.5f + across01 * subtends) * taper;
                float sweep = radius - thickness * 0.5f;
                float x = sweep * Mathf.Sin(arc);
                float y = sweep * Mathf.Cos(arc) - radius;
                tool.SetUV(new Vector2(across01, v));
                tool.AddVertex(new Vector3(x, y, z));
            }
        }
        for (int group = 0; group < along; group++)
        for (int side = 0; side < across; side++)
        {
            int a = outward + group * column + side;
            int b = outward + group * column + side + 1;
            int c = outward + (group + 1) * column + side;
            int d = outward + (group + 1) * column + side + 1;
            // Outer quads wind a, c, b and inner quads a, b, c. The opposite order turns each face
            // away from the other, and swapping either one turns it inward.
            tool.AddIndex(a); tool.AddIndex(c); tool.AddIndex(b);
            tool.AddIndex(b); tool.AddIndex(c); tool.AddIndex(d);
        }
        for (int group = 0; group < along; group++)
        for (int side = 0; side < across; side++)
        {
            int a = inward + group * column + side;
            int b = inward + group * column + side + 1;
            int c = inward + (group + 1) * column + side;
            int d = inward + (group + 1) * column + side + 1;
            tool.AddIndex(a); tool.AddIndex(b); tool.AddIndex(c);
            tool.AddIndex(b); tool.AddIndex(d); tool.AddIndex(c);
        }
        // Rungs along each long edge, bark meeting along both sides:
        for (int group = 0; group < along; group++)
        {
            int left = outward + group * column;
            int leftUp = outward + (group + 1) * column;
            int deepLeft = inward + group * column;
            int deepLeftUp = inward + (group + 1) * column;
            // Column 0 closes one long edge, and column `across` closes the other, wound the
            // opposite way.
            tool.AddIndex(left); tool.AddIndex(deepLeft); tool.AddIndex(leftUp);
            tool.AddIndex(leftUp); tool.AddIndex(deepLeft); tool.AddIndex(deepLeftUp);
        }
        for (int group = 0; group < along; group++)
        {
            int right = outward + group * column + across;
            int rightUp = outward + (group + 1) * column + across;
            int deepRight = inward + group * column + across;
            int deepRightUp = inward + (group + 1) * column + across;
            tool.AddIndex(right); tool.AddIndex(rightUp); tool.AddIndex(deepRight);
            tool.AddIndex(rightUp); tool.AddIndex(deepRightUp); tool.AddIndex(deepRight);
        }
        // Across each end, the outside wrapping over to the inside: material between them, not an
        // open seam.
        for (int side = 0; side < across; side++)
        {
            // Row 0 caps the near end and row `along` the far end, again wound in opposite senses.
            int a = outward + side;
            int b = outward + side + 1;
            int c = inward + side;
            int d = inward + side + 1;
            tool.AddIndex(a); tool.AddIndex(b); tool.AddIndex(d);
            tool.AddIndex(a); tool.AddIndex(d); tool.AddIndex(c);
        }
        for (int side = 0; side < across; side++)
        {
            int a = outward + along * column + side;
            int b = outward + along * column + side + 1;
            int c = inward + along * column + side;
            int d = inward + along * column + side + 1;
            tool.AddIndex(a); tool.AddIndex(c); tool.AddIndex(b);
            tool.AddIndex(c); tool.AddIndex(d); tool.AddIndex(b);
        }
        // Normals follow the winding, so any change of index order also changes the shading.
        tool.GenerateNormals();
        return tool.Commit();
    }

    /// <summary>A leaf: two thin wings rising a little from a spine along its length, widest
    /// near the middle.</summary>
    private static ArrayMesh CreateLeafMesh(float length, float width)
    {
        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        // Four segments along the spine, each a triangle pair per wing.
        const int groups = 4;
        for (int group = 0; group < groups; group++)
        {
            float v0 = group / (float)groups;
            float v1 = (group + 1) / (float)groups;
            float a = (-0.5f + v0) * length;
            float b = (-0.5f + v1) * length;
            // Half width is width/2 · sin(π·v^0.8). It is zero at both tips and peaks where v^0.8
            // = 0.5, v ≈ 0.42, a little toward -z. Wings lift 0.35 of that half width.
            float mA = (float)(width * 0.5f * Mathf.Sin(Mathf.Pi * Mathf.Pow(v0, 0.8f)));
            float mB = (float)(width * 0.5f * Mathf.Sin(Mathf.Pi * Mathf.Pow(v1, 0.8f)));
            var c = new Vector3(0, 0, a);
            var d = new Vector3(0, 0, b);
            var pl = new Vector3(-mA, mA * 0.35f, a);
            var ql = new Vector3(-mB, mB * 0.35f, b);
            var pr = new Vector3(mA, mA * 0.35f, a);
            var qr = new Vector3(mB, mB * 0.35f, b);
            // The mesh is unindexed, with twelve vertices per segment and 48 in all, so
            // GenerateNormals gives each triangle its own flat normal.
            var corners = new[] { c, pl, d, d, pl, ql, c, d, pr, d, qr, pr };
            foreach (var corner in corners) tool.AddVertex(corner);
        }
        tool.GenerateNormals();
        return tool.Commit();
    }

    /// <summary>Builds a crumb shaped around its half extents.</summary>
    public static ArrayMesh CreateCrumbMesh(Vector3 half, int seed)
    {
        // A fixed seed makes the lump repeatable: the same half extents and seed always give the
        // same shape, so the cached sets built from seeds 7 to 13 look the same every run.
        var rng = new RandomNumberGenerator { Seed = (ulong)seed };
        // One point along each of the six axis directions, pushed out by a random share of the half
        // extent and jittered, so each crumb is an irregular eight-faced lump.
        Vector3 Point(Vector3 axis)
        {
            // Along its own axis a tip lies at least 0.55 − 0.3 = 0.25 of the half extent out, so
            // it always stays on its own side of the centre.
            float r = rng.RandfRange(0.55f, 1.25f);
            return axis * half * r
                + new Vector3(
                    rng.RandfRange(-0.3f, 0.3f) * half.X,
                    rng.RandfRange(-0.3f, 0.3f) * half.Y,
                    rng.RandfRange(-0.3f, 0.3f) * half.Z);
        }
        var pr = Point(Vector3.Right); //                 +X
        var pl = Point(Vector3.Left); //                 -X
        var pu = Point(Vector3.Up); //             +Y
        var pd = Point(Vector3.Down); //           -Y
        var pb = Point(Vector3.Back); //           +Z
        var pf = Point(Vector3.Forward); //           -Z
        // Eight triangles, one per octant, wound outward so backface culling keeps the visible side
        // no matter which way a fragment lands.
        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        var tris = new[] {
            pu, pb, pr,   pu, pr, pf,     pu, pf, pl,   pu, pl, pb,   // top half (apex pu)
            pd, pr, pb,   pd, pf, pr,     pd, pl, pf,   pd, pb, pl,   // bottom half (apex pd)
        };
        // The loop adds each listed triple as first, third, second, reversing the table's order.
        // The table and this swap together set the winding.
        for (int i = 0; i < tris.Length; i += 3) { tool.AddVertex(tris[i]); tool.AddVertex(tris[i + 2]); tool.AddVertex(tris[i + 1]); }
        tool.GenerateNormals();
        return tool.Commit();
    }

    /// <summary>Built on first use.</summary>
    private static void EnsureResources()
    {
        // Everything is built together on first use, with _woodChip as the marker. A new shared
        // mesh or material belongs in this method, or it stays null.
        if (_woodChip != null) return;
        // Wood's pieces are curled strips, peeled the way bark is.
        _woodChip = CreateBarkMesh(0.14f, 0.05f, 0.012f, 0.22f);

        // Earth's pieces are lumps of it with their broken faces showing, several shapes
        // rather than one prism repeated.
        _dirtChips =
        [
            CreateCrumbMesh(new Vector3(0.05f, 0.04f, 0.045f), 11),
            CreateCrumbMesh(new Vector3(0.07f, 0.018f, 0.055f), 12),
            CreateCrumbMesh(new Vector3(0.035f, 0.03f, 0.032f), 13),
        ];
        _metalChip = Chip(new Vector3(0.20f, 0.012f, 0.13f));
        _woodMat = Coat(new Color(0.38f, 0.27f, 0.18f), 0.92f);
        // A white albedo times the per-piece vertex colour means the ramp in Fragments is the
        // piece's whole tone.
        _stoneMat = Coat(Colors.White, 0.85f, perParticle: true); // tones arrive per piece
        _dirtMat = Coat(Colors.White, 0.95f, perParticle: true); // so does earth, see Fragments
        _metalMat = Coat(new Color(0.22f, 0.22f, 0.23f), 0.55f);
        // Glass comes apart as thin shards.
        _glassChip = Chip(new Vector3(0.09f, 0.006f, 0.06f));
        _leaf = CreateLeafMesh(0.16f, 0.085f);
        _needle = Chip(new Vector3(0.012f, 0.012f, 0.11f));
        _grit = Chip(new Vector3(0.035f, 0.008f, 0.02f));
        // Rock's pieces are several lumps of different proportions, so no two chips read as the
        // same slab.
        _rockChips =
        [
            CreateCrumbMesh(new Vector3(0.055f, 0.045f, 0.05f), 7),
            CreateCrumbMesh(new Vector3(0.085f, 0.018f, 0.06f), 8),
            CreateCrumbMesh(new Vector3(0.095f, 0.026f, 0.03f), 9),
            CreateCrumbMesh(new Vector3(0.04f, 0.034f, 0.038f), 10),
        ];
        // Glass is see-through with culling off, so a thin shard shows from either side.
        var glass = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.75f, 0.88f, 0.92f, 0.55f),
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            Roughness = 0.05f, Metallic = 0.3f,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
        _glassMat = glass;
        // Vertex tone for green pieces rides per piece, so a leaf tuft's parts differ among
        // themselves instead of being one repeated flake.
        var greenery = new StandardMaterial3D { VertexColorUseAsAlbedo = true, Roughness = 0.9f,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            SpecularMode = BaseMaterial3D.SpecularModeEnum.Disabled };
        _leafMat = greenery;
        var sawdust = new StandardMaterial3D { VertexColorUseAsAlbedo = true, Roughness = 0.95f,
            SpecularMode = BaseMaterial3D.SpecularModeEnum.Disabled };
        _gritMat = sawdust;
    }

    /// <summary>A material the same way every burst's pieces wear it: specular off.</summary>
    private static StandardMaterial3D Coat(Color albedo, float roughness, bool perParticle = false) => new()
    {
        AlbedoColor = albedo, VertexColorUseAsAlbedo = perParticle, Roughness = roughness,
        SpecularMode = BaseMaterial3D.SpecularModeEnum.Disabled};

    /// <summary>A box piece of the given size.</summary>
    private static BoxMesh Chip(Vector3 size) => new() { Size = size };

    /// <summary>Paints a burst of a material's remains from a point already broken.</summary>
    /// <param name="volume">Pieces settle through a bay of this size instead of a point, zero
    /// leaving the spot be.</param>
    /// <param name="amount">Scales how many pieces the burst throws.</param>
    public static void Spawn(Material material, Vector3 position, Vector3 away = default,
        float strength = 1f, float size = 1f, Vector3 volume = default, float amount = 1f)
    {
        // Without a scene tree and root, nothing is built or added.
        if (LaunchOptions.Headless || Engine.GetMainLoop() is not SceneTree { Root: not null })
            return;
        EnsureResources();
        // The burst leans upward: away (1, 0, 0) becomes (1, 0.8, 0), normalised ≈ (0.78, 0.62,
        // 0). A zero or near-zero away fires straight up.
        var spray = away.LengthSquared() > 0.0001f ? (away.Normalized() + Vector3.Up * 0.8f).Normalized() : Vector3.Up;
        // Held to 0.4 to 3 for every caller, and the clamped value also drives the grit and haze.
        strength = Mathf.Clamp(strength, 0.4f, 3f);
        var (meshes, coat, count, speed, life, spread, scale) = material switch
        {
            Material.Wood => (new Mesh[] { _woodChip }, _woodMat, 5, 2.5f, 0.48f, 50f, 1f),
            Material.Stone => (_rockChips, _stoneMat, 6, 3.6f, 0.42f, 60f, 1f),
            Material.Metal => (new Mesh[] { _metalChip }, _metalMat, 12, 5f, 1.2f, 70f, 1f),
            Material.Glass => (new Mesh[] { _glassChip }, _glassMat, 18, 3f, 1.1f, 75f, 1f),
            Material.Leaves => (new Mesh[] { _leaf }, _leafMat, 14, 1.6f, 5f, 80f, 1f),
            Material.Needles => (new Mesh[] { _needle }, _gritMat, 30, 1.4f, 5f, 80f, 1f),
            _ => (_dirtChips, _dirtMat, 10, 1.8f, 0.6f, 70f, 1.1f),
        };
        size = Mathf.Clamp(size, 0.2f, 4f); // bounded, so an absurd size cannot draw an absurd burst
        scale *= size;
        var fx = new DebrisFX { Name = "Debris" };
        ((SceneTree)Engine.GetMainLoop()).Root.AddChild(fx);
        fx.GlobalPosition = position;
        // There are at least two pieces, and each mesh gets the ceiling of its share, so totals
        // round up. Dirt wanting 20 from three meshes gets 7 each, 21, and stone wanting 6 from
        // four meshes gets 2 each, 8.
        int emitted = Mathf.Max(2, Mathf.RoundToInt(count * strength * amount));
        int per = Mathf.Max(1, Mathf.CeilToInt((float)emitted / meshes.Length));
        foreach (var mesh in meshes) Fragments(mesh, per);
        // Wood, earth and glass carry a spray of fine grit besides their pieces.
        Grit(fx, material, spray, strength, size);
        // The node is freed life + 0.15 s after the burst, once the one-shot pieces are done. The
        // grit's 0.35 s is shorter than every material that throws it.
        fx.GetTree()?.CreateTimer(life + 0.15f).Connect(SceneTreeTimer.SignalName.Timeout,
            Callable.From(fx.QueueFree));
        Haze(material, position, spray, strength, size);

        // Here emitted is the per-mesh count, not the total above.
        void Fragments(Mesh mesh, int emitted)
        {
            // A zero volume emits from a 0.07 sphere, while any other volume uses a box of those
            // extents. Leaves and needles fall at -2.4 with more damping and a sideways push so
            // they drift, and everything else falls at -11.
            var fragments = new CpuParticles3D
            {
                Name = "Chips", Mesh = mesh, MaterialOverride = coat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Amount = emitted,
                Lifetime = life, OneShot = true, Explosiveness = 1.0f,
                // Pieces scatter through the bay the body filled when there is one to fill, else from
                // a point:
                EmissionShape = volume == Vector3.Zero ? CpuParticles3D.EmissionShapeEnum.Sphere
                    : CpuParticles3D.EmissionShapeEnum.Box,
                EmissionSphereRadius = 0.07f, EmissionBoxExtents = volume, Direction = spray, Spread = spread,
                InitialVelocityMin = speed * 0.45f * strength, InitialVelocityMax = speed * strength,
                Gravity = new Vector3(0f,
                    material is Material.Leaves or Material.Needles ? -2.4f : -11f, 0f),
                DampingMin = material is Material.Leaves or Material.Needles ? 1.2f : 0.6f,
                DampingMax = material is Material.Leaves or Material.Needles ? 2f : 0.6f,
                TangentialAccelMin = material is Material.Leaves or Material.Needles ? -2.5f : 0f,
                TangentialAccelMax = material is Material.Leaves or Material.Needles ? 2.5f : 0f,
                AngularVelocityMin = -540f, AngularVelocityMax = 540f,
                ScaleAmountMin = scale * 0.6f, ScaleAmountMax = scale * 1.4f,
            };
            if (material is Material.Leaves or Material.Needles)
            {
                var green = new Gradient();
                bool coniferousFall = material == Material.Needles;
                // A new Gradient already holds points at 0 and 1, so indices 0 and 1 are its ends.
                // AddPoint comes after, because a middle point added first would take index 1.
                green.SetColor(0, coniferousFall ? new Color(0.10f, 0.26f, 0.12f) : new Color(0.22f, 0.40f, 0.12f));
                green.SetColor(1, coniferousFall ? new Color(0.30f, 0.34f, 0.12f) : new Color(0.62f, 0.52f, 0.16f));
                green.AddPoint(0.5f, new Color(0.36f, 0.50f, 0.16f));
                fragments.ColorInitialRamp = green;
                var shrink = new Curve();
                // Full size until the last fifth of its life then quickly to nothing, so a leaf goes
                // before it can hang in the air.
                shrink.AddPoint(new Vector2(0f, 1f));
                // Full size until 80% of life, then down to zero: with a 5 s life, that is the
                // last second.
                shrink.AddPoint(new Vector2(0.8f, 1f));
                shrink.AddPoint(new Vector2(1f, 0f));
                fragments.ScaleAmountCurve = shrink;
            }
            // Rock and earth run a per-piece tone from lighter to darker, the way their pieces
            // differ among themselves in reality.
            else if (material is Material.Stone or Material.Dirt)
            {
                var tones = new Gradient();
                bool rock = material == Material.Stone;
                tones.SetColor(0, rock ? new Color(0.36f, 0.35f, 0.34f) : new Color(0.22f, 0.16f, 0.11f));
                tones.SetColor(1, rock ? new Color(0.66f, 0.64f, 0.61f) : new Color(0.40f, 0.31f, 0.22f));
                fragments.ColorInitialRamp = tones;
            }
            fx.AddChild(fragments);
            // Restart comes before Emitting so the one-shot burst starts from its beginning.
            fragments.Restart();
            fragments.Emitting = true;
        }
    }

    private static void Grit(Node3D fx, Material material, Vector3 direction, float strength,
        float size)
    {
        var nameColor = material switch
        {
            Material.Wood => new Color(0.44f, 0.32f, 0.22f),
            Material.Dirt => new Color(0.30f, 0.23f, 0.16f),
            Material.Glass => new Color(0.85f, 0.95f, 1.00f),
            _ => (Color?)null,
        };
        // Only wood, dirt and glass throw grit. Every other material returns here with nothing
        // added.
        if (nameColor is not Color color) return;
        // The count is 6 × strength, at least 3, so strength 0.4 gives 3 and strength 3 gives 18.
        // Speed scales the same way, 2 to 6 at strength 1.
        var dust = new CpuParticles3D
        {
            Name = "Grit", Mesh = _grit, MaterialOverride = _gritMat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Color = color,
            Amount = Mathf.Max(3, Mathf.RoundToInt(6 * strength)), Lifetime = 0.35f, OneShot = true,
            Explosiveness = 1.0f, EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = 0.05f, Direction = direction, Spread = 50f,
            InitialVelocityMin = 2f * strength, InitialVelocityMax = 6f * strength,
            Gravity = new Vector3(0f, -12f, 0f), DampingMin = 1f, DampingMax = 2f,
            ScaleAmountMin = size * 0.5f, ScaleAmountMax = size * 1.3f,
        };
        fx.AddChild(dust);
        dust.Restart();
        dust.Emitting = true;
    }

    /// <summary>The haze around a burst: dust, sparks and flashes by material, so the remains read as
    /// the record of this one break.</summary>
    private static void Haze(Material material, Vector3 position, Vector3 direction,
        float strength, float size)
    {
        // size 1 and strength 1 give 0.85, and strength 3 gives 1.55.
        float spread = size * (0.5f + strength * 0.35f);
        switch (material)
        {
            case Material.Wood:
                // Blade dust: a low puff, drifting away rather than settling.
                ImpactFX.Dust(position, direction, new Color(0.78f, 0.66f, 0.48f, 1f),
                    spread * 0.9f, 4, 0.9f, 1.2f * strength, -0.6f, 0.4f);
                break;
            case Material.Stone:
                // A stone break flings a few hot flecks and a brief flash along with its dust.
                ImpactFX.Dust(position, direction, new Color(0.62f, 0.61f, 0.59f, 1f),
                    spread, 6, 1.4f, 1.8f * strength, -0.6f, 0.5f);
                // The spark count grows with the square of strength, 9 at 1 and 57 at 3.
                ImpactFX.Sparks(position, direction, 3 + Mathf.RoundToInt(6f * strength * strength),
                    5f + 1.5f * strength, 65, 0.28f);
                ImpactFX.Flash(position, new Color(1f, 0.8f, 0.5f), 1.2f + strength, 3f, 0.07f);
                break;
            case Material.Glass:
                ImpactFX.Sparks(position, direction,
                    Mathf.RoundToInt(4 * strength), 2.5f, 80, 0.25f);
                break;
            case Material.Metal:
                // Spark speed grows with the square root of strength, 7 at 1 and about 12.1 at 3.
                ImpactFX.Sparks(position, direction, Mathf.RoundToInt(10 * strength),
                    7f * Mathf.Sqrt(strength), 70, 0.5f);
                ImpactFX.Dust(position, direction, new Color(0.3f, 0.29f, 0.28f),
                    spread, 3, 1f, 1f, 0.4f, 0.35f);
                break;
            // Leaves and needles get no haze, only their pieces.
            case Material.Leaves:
            case Material.Needles:
                break;
            default:
                // Earth's own settling cloud.
                ImpactFX.Dust(position, direction, new Color(0.42f, 0.33f, 0.24f),
                    spread * 1.2f, 6, 1.4f, 1.6f * strength, -1f, 0.6f);
                break;
        }
    }

    /// <summary>The material a break in the ground of this biome comes apart as.</summary>
    public static Material ForGround(BiomeTable.Biome biome) =>
        biome is BiomeTable.Biome.Rock or BiomeTable.Biome.Volcanic ? Material.Stone : Material.Dirt;
}
