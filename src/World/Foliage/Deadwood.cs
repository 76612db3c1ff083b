using System;
using Godot;

namespace Zalteno.Core.World.Foliage;

/// <summary>Deadstock: the furniture the forest keeps — stumps, logs that never left the ground,
/// the soft floor of moss. None of it grows or makes seed; it all samples one shared palette
/// texture: bark, moss, weathered wood (or the end grain) and rot.</summary>
public static class Deadwood
{
    public const float LogHalfLength = 1.5f;   // a log lies 3 long
    public const float LogRadius = 0.28f;
    public const float StumpRadius = 0.34f;

    private const string BarkTexture =
        "res://Assets/Nature/Quaternius/Ultimate Stylized Nature - May 2022/glTF/PineTree_Bark.jpg";
    private const int QuadPx = 128;

    private static Texture2D _palette;
    private static readonly Vector2 BarkUv = new(0.25f, 0.25f);
    private static readonly Vector2 WoodUv = new(0.75f, 0.25f);
    private static readonly Vector2 MossUv = new(0.25f, 0.75f);

    /// <summary>UV helpers inset inside the palette quadrants: bark top-left, moss bottom-left,
    /// the end-grain rings top-right.</summary>
    private static Vector2 BarkAt(float u, float v) => new(0.03f + 0.44f * u, 0.03f + 0.44f * v);
    /// <summary>
    /// v from 0 to 1 maps to 0.53–0.97, staying 0.03 inside the bottom-left quadrant, clear of the
    /// bark above and the rot beside it.
    /// </summary>
    private static Vector2 MossAt(float u, float v) => new(0.03f + 0.44f * u, 0.53f + 0.44f * v);
    /// <summary>
    /// u and v run from -1 to 1, as cos and sin, giving a circle of radius 0.22 about the centre of
    /// the top-right quadrant.
    /// </summary>
    private static Vector2 RingsAt(float u, float v) => new(0.75f + 0.22f * u, 0.25f + 0.22f * v);

    /// <summary>The shared palette sheet: bark top-left, moss below it, weathered wood (or the
    /// tree's end grain when there is one) top-right, rot bottom-right.</summary>
    public static Texture2D Palette => _palette ??= BuildPalette();

    /// <summary>One mesh of the five: [0,1] stumps, [2,3] logs, [4] the moss patch — built on
    /// first use and pooled for the process.</summary>
    public static Mesh MeshOf(int meshIndex) =>
        _meshes[meshIndex - 21]
            ??= (meshIndex - 21) switch
               {
                   0 => BuildStump(mossy: false),
                   1 => BuildStump(mossy: true),
                   2 => BuildLog(mossy: false),
                   3 => BuildLog(mossy: true),
                   _ => BuildMossPatch()
               };

    /// <summary>Forget the baked palette and meshes so the next use rebuilds them.</summary>
    public static void Reload()
    {
        // Meshes and textures already handed out keep working; only later calls build new ones.
        _palette = null;
        Array.Clear(_meshes);
    }

    private static Texture2D BuildPalette()
    {
        // The image is 256 × 256 with mipmap space, split into four 128-pixel quadrants. Fill
        // takes the column, then the row.
        var image = Image.CreateEmpty(256, 256, true, Image.Format.Rgba8);
        void Fill(int qx, int qy, Color colour)
        {
            for (var yy = 0; yy < QuadPx; yy++)
                for (var xx = 0; xx < QuadPx; xx++)
                    image.SetPixel(qx * QuadPx + xx, qy * QuadPx + yy, colour);
        }
        // Moss is filled before the bark step because that step overwrites this quadrant with
        // bark-derived shading. Without a bark texture, this flat green stays.
        Fill(0, 1, new Color(0.17f, 0.27f, 0.10f)); // moss
        Fill(0, 0, new Color(0.28f, 0.20f, 0.14f)); // bark, when there is no bark texture
        if (ResourceLoader.Exists(BarkTexture))
        {
            var bark = ResourceLoader.Load<Texture2D>(BarkTexture, cacheMode: ResourceLoader.CacheMode.Reuse)?.GetImage();
            if (bark != null)
            {
                // Convert and GetPixel need an uncompressed image. The resize to QuadPx lets the
                // loops below map one pixel to one.
                if (bark.IsCompressed()) bark.Decompress();
                bark.Convert(Image.Format.Rgba8);
                bark.Resize(QuadPx, QuadPx, Image.Interpolation.Lanczos);
                // The bark quadrant takes the tinted texture; the moss quadrant is shaded by how far each
                // bark pixel sits from the texture's mean brightness.
                var meanSum = 0f;
                for (var yy = 0; yy < QuadPx; yy++)
                    for (var xx = 0; xx < QuadPx; xx++)
                    {
                        var c = bark.GetPixel(xx, yy);
                        meanSum += (c.R + c.G + c.B) / 3f;
                    }
                var mean = meanSum / (QuadPx * QuadPx);
                for (var yy = 0; yy < QuadPx; yy++)
                    for (var xx = 0; xx < QuadPx; xx++)
                    {
                        var c = bark.GetPixel(xx, yy);
                        image.SetPixel(xx, yy, new Color(c.R * 1.10f, c.G * 1.05f, c.B * 1.00f));
                        // A pixel 0.05 darker than the mean gives a shade of 0.75 and moss of
                        // (0.09, 0.1425, 0.0525). A pixel 0.1 or more brighter hits the 1.5 cap.
                        var shade = Mathf.Clamp(1f + ((c.R + c.G + c.B) / 3f - mean) * 5f, 0.55f, 1.5f);
                        image.SetPixel(xx, QuadPx + yy, new Color(0.12f * shade, 0.19f * shade, 0.07f * shade));
                    }
            }
        }
        Fill(1, 0, new Color(0.50f, 0.39f, 0.26f)); // weathered wood
        // The rings face is the tree's own end grain, pulled toward grey and darkened.
        var rings = TreeMaterial.EndGrain?.GetImage();
        if (rings != null)
        {
            if (rings.IsCompressed()) rings.Decompress();
            rings.Convert(Image.Format.Rgba8);
            rings.Resize(QuadPx, QuadPx, Image.Interpolation.Lanczos);
            for (var yy = 0; yy < QuadPx; yy++)
                for (var xx = 0; xx < QuadPx; xx++)
                {
                    var c = rings.GetPixel(xx, yy);
                    var mean = (c.R + c.G + c.B) / 3f;
                    image.SetPixel(QuadPx + xx, yy, new Color(
                        Mathf.Lerp(c.R, mean, 0.35f) * 0.72f,
                        Mathf.Lerp(c.G, mean, 0.35f) * 0.72f,
                        Mathf.Lerp(c.B, mean, 0.35f) * 0.72f));
                }
        }
        Fill(1, 1, new Color(0.20f, 0.15f, 0.11f)); // rot
        // Mipmaps keep the bark from turning into shimmering noise in the distance.
        image.GenerateMipmaps();
        return ImageTexture.CreateFromImage(image);
    }

    // ------------------------------------------------------------------ meshes

    private static readonly Mesh[] _meshes = new Mesh[5];

    /// <summary>A stump: ten segments to a ring, a flared root ring sunk below the ground, two
    /// wall rings and a wobbly cut top. A mossy stump wears moss on its far side and lower rows
    /// and on its top; a bare one shows the end-grain rings on the cut.</summary>
    private static Mesh BuildStump(bool mossy)
    {
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        var rng = new Rng(mossy ? 71 : 53);
        const int seg = 10;
        float[] ring = { 0.493f, 0.357f, StumpRadius }, y = { -0.08f, 0.050f, 0.240f };
        var p = new Vector3[4][];
        for (var row = 0; row < 4; row++) p[row] = new Vector3[seg];
        for (var i = 0; i < seg; i++)
        {
            var a = (float)(i / (float)seg * Mathf.Tau);
            // wob (0.91–1.09) is shared by all four rows of a column, so the stump bulges as one
            // piece. flare (1–1.35) widens only the root ring, out to about 0.73. The four Next
            // calls per column must stay in this order, or every stump changes shape.
            var wob = 1f + (rng.Next() - 0.5f) * 0.18f;
            var n = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            var flare = 1f + rng.Next() * 0.35f;
            for (var row = 0; row < 3; row++)
                p[row][i] = n * (ring[row] * wob * (row == 0 ? flare : 1f)) + Vector3.Up * y[row];
            // The cut height is 0.27–0.36, plus 0.07 on about one column in five, so it is at most
            // 0.43.
            var topY = 0.27f + rng.Next() * 0.09f + (rng.Next() < 0.2f ? 0.07f : 0f);
            p[3][i] = n * (ring[2] * 0.92f * wob) + Vector3.Up * topY;
        }
        for (var row = 0; row < 3; row++)
            for (var i = 0; i < seg; i++)
            {
                var j = (i + 1) % seg;
                // A segment is moss-backed if it's inside the far side's arc or in the lower two rows
                var farSide = (i >= 6 || i <= 1) ? 1f : 0f;
                var mossy_seg = mossy && (farSide > 0 || row < 2);
                // Each quad gets one flat normal, from column i only, tilted upward by the 0.4.
                var n = new Vector3(p[row][i].X + p[row + 1][i].X, 0.4f, p[row][i].Z + p[row + 1][i].Z).Normalized();
                var u0 = i / (float)seg; var u1 = (i + 1) / (float)seg;
                var v0 = row / 3f; var v1 = (row + 1) / 3f;
                var q = new[] { p[row][i], p[row][j], p[row + 1][j], p[row + 1][i] };
                var uv = mossy_seg
                    ? new[] { MossAt(u0, v0), MossAt(u1, v0), MossAt(u1, v1), MossAt(u0, v1) }
                    : new[] { BarkAt(u0, v0), BarkAt(u1, v0), BarkAt(u1, v1), BarkAt(u0, v1) };
                Tri(st, q[0], q[1], q[2], n, uv[0], uv[1], uv[2]);
                Tri(st, q[0], q[2], q[3], n, uv[0], uv[2], uv[3]);
            }
        // 0.27 is the lowest cut height, so the centre never sits above the rim.
        var center = new Vector3(0f, 0.27f, 0f);
        for (var i = 0; i < seg; i++)
        {
            var j = (i + 1) % seg;
            var mossTop = mossy;
            if (mossTop)
            {
                // A mossy stump is green on top as well.
                Tri(st, center, p[3][i], p[3][j], Vector3.Up, MossUv);
                continue;
            }
            var ang0 = (float)(i / (float)seg * Mathf.Tau); var ang1 = (float)(j / (float)seg * Mathf.Tau);
            Tri(st, center, p[3][i], p[3][j], Vector3.Up,
                RingsAt(0, 0), RingsAt(Mathf.Cos(ang0), Mathf.Sin(ang0)), RingsAt(Mathf.Cos(ang1), Mathf.Sin(ang1)));
        }
        return st.Commit();
    }

    /// <summary>A log: the tree's stem mesh laid on its side along X, centred on the origin and
    /// lifted so it rests on the ground, with the log material. A mossy log also gets a moss
    /// sheet along its top.</summary>
    private static Mesh BuildLog(bool mossy)
    {
        // Lay the vertical stem down: (x, y, z) → (y - 1.5, lift - x, z), normals (x, y, z) → (y, -x, z).
        var lift = 0.24024f;
        static Vector3 LayDir(Vector3 v) => new(v.Y, -v.X, v.Z);
        var stem = TreeStemMesh.GetOrCreateStemMesh(20, 0.308f, 0.2296f, 3f);
        var a = stem.SurfaceGetArrays(0);
        var vertices = a[(int)Mesh.ArrayType.Vertex].AsVector3Array();
        var normals = a[(int)Mesh.ArrayType.Normal].AsVector3Array();
        var layedV = new Vector3[vertices.Length]; var layedN = new Vector3[vertices.Length];
        for (var i = 0; i < vertices.Length; i++)
        {
            // This is a rotation by -90° about Z with determinant +1, so the winding and normal
            // lengths survive and the index buffer is copied as is. The -1.5 goes with the stem
            // length of 3: a stem spanning Y 0 to 3 lands on X -1.5 to 1.5.
            layedV[i] = new Vector3(vertices[i].Y - LogHalfLength, lift - vertices[i].X, vertices[i].Z);
            layedN[i] = LayDir(normals[i]);
        }
        var arr = new Godot.Collections.Array();
        // AddSurfaceFromArrays expects exactly ArrayType.Max slots. Slots left unset stay null, so
        // no other stem arrays are carried over.
        arr.Resize((int)Mesh.ArrayType.Max);
        arr[(int)Mesh.ArrayType.Vertex] = layedV;
        arr[(int)Mesh.ArrayType.Normal] = layedN;
        arr[(int)Mesh.ArrayType.TexUV] = a[(int)Mesh.ArrayType.TexUV];
        arr[(int)Mesh.ArrayType.TexUV2] = a[(int)Mesh.ArrayType.TexUV2];
        arr[(int)Mesh.ArrayType.Index] = a[(int)Mesh.ArrayType.Index];
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arr);
        mesh.SurfaceSetMaterial(0, TreeMaterial.LogMaterial(20));
        if (mossy)
            AddMoss(mesh, baseRadius: 0.308f, topRadius: 0.2296f, lift: lift);
        return mesh;
    }

    /// <summary>A moss sheet for a standing trunk of the given radii and length.</summary>
    public static Mesh TrunkSheet(float baseRadius, float topRadius, float length)
    {
        var mesh = new ArrayMesh();
        AddMoss(mesh, baseRadius: baseRadius, topRadius: topRadius, lift: 0f, halfLength: length / 2f, stemSpace: true);
        return mesh;
    }

    /// <summary>Adds one moss surface wrapped over the top of a lying trunk: 32 to 96 sections along
    /// its length (scaled with halfLength) and 24 steps around, its spread across the top varying
    /// with a few sine lobes and tapering at both ends. With stemSpace the sheet is turned upright
    /// for a standing trunk.</summary>
    private static void AddMoss(ArrayMesh mesh, float baseRadius, float topRadius, float lift, float halfLength = LogHalfLength, bool stemSpace = false)
    {
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        var rng = new Rng(131);
        var stretch = halfLength / LogHalfLength; // the lobe shape stretches, not repeats
        // halfLength 1.5 gives 32 sections, 3 gives 64, and 4.5 or more is capped at 96. Anything
        // at or under 1.5 stays at 32.
        var sections = Mathf.Clamp(Mathf.RoundToInt(32f * stretch), 32, 96);
        // The seed is fixed and the phases are drawn in this order, so every moss sheet shares one
        // lobe pattern, only stretched with length.
        var phase = new[] { (float)(rng.Next() * Mathf.Tau), (float)(rng.Next() * Mathf.Tau), (float)(rng.Next() * Mathf.Tau), (float)(rng.Next() * Mathf.Tau), (float)(rng.Next() * Mathf.Tau), (float)(rng.Next() * Mathf.Tau) };
        var step = (float)(Mathf.Tau / 12.0);
        for (var s = 0; s < sections; s++)
            for (var c = 0; c < 24; c++)
            {
                // Each cell emits two triangles as six separate vertices with no index buffer, so
                // the minimum is 32 × 24 × 6 = 4608 vertices.
                Bsp(s, c);
                Bsp(s + 1, c);
                Bsp(s + 1, c + 1);
                Bsp(s, c);
                Bsp(s + 1, c + 1);
                Bsp(s, c + 1);
            }
        st.Commit(mesh);
        // The material goes on the surface just committed, so this holds whether or not the mesh
        // already has surfaces; a log's stem is surface 0.
        mesh.SurfaceSetMaterial(mesh.GetSurfaceCount() - 1, PropMaterial.DeadwoodMaterial);
        float Shape(float t, float puSeed, float puSeed2, float puSeed3)
        {
            var along = t * stretch;
            var bump = 1.05f                         // the lobe's own body
                       + 0.35f * Mathf.Sin(along * 7f + puSeed)   // the lobe's own swell
                       + 0.20f * Mathf.Sin(along * 17f + puSeed2) // long knobs
                       + 0.08f * Mathf.Sin(along * 41f + puSeed3);
            // Both factors are 1 for t in 0.12–0.88 and fall toward 0 at the ends. The second
            // SmoothStep runs from 1 down to 0.88, so it falls as t nears 1.
            var end = Mathf.SmoothStep(0f, 0.12f, t) * Mathf.SmoothStep(1f, 0.88f, t);
            // bump lies between 0.42 and 1.68. The taper keeps 35% of it at the tips, and the
            // clamp holds the half-width between 0.15 and 1.55 rad.
            return Mathf.Clamp(bump * (0.35f + 0.65f * end), 0.15f, 1.55f);
        }
        // One side of the top takes the first three phases, the other side the last three.
        Vector3 Point(int section, int around, out Vector3 normal)
        {
            // section runs from 0 to sections inclusive, so t spans 0.02 to 0.98 and the sheet
            // stops 2% short of each end.
            var t = Mathf.Lerp(0.02f, 0.98f, section / (float)sections);
            var up = Shape(t, phase[0], phase[1], phase[2]);
            var down = Shape(t, phase[3], phase[4], phase[5]);
            var turn = around / 24f * 2f - 1f;
            // turn runs from -1 to 1 across the 25 vertices around. The negative half scales by up
            // and the positive half by down, so u is the angle from the top, at most 1.55 rad
            // (about 89°) to either side.
            var u = turn < 0f ? turn * up : turn * down;
            var pitch = Mathf.PosMod(MathF.PI - u, step);
            // This is the radius of a 12-sided trunk at angle u, relative to its corner radius,
            // with a corner wherever pi - u is a multiple of step. It is 1 at a corner and
            // cos(15°) ≈ 0.966 mid-face, so the sheet follows the flats rather than a circle.
            var wrap = MathF.Cos(step / 2f) / MathF.Cos(pitch - step / 2f); // hugs the faceted trunk
            // The 0.004 + 0.012 × (1 - turn²) stand-off holds the sheet off the bark: 0.016 along
            // the top ridge and 0.004 at both edges.
            var radius = Mathf.Lerp(baseRadius, topRadius, t) * wrap + 0.004f + 0.012f * (1f - turn * turn);
            normal = new Vector3(0f, MathF.Cos(u), MathF.Sin(u));
            normal = (normal + Vector3.Up * 0.6f).Normalized();
            return new Vector3(Mathf.Lerp(-halfLength, halfLength, t), lift + MathF.Cos(u) * radius, MathF.Sin(u) * radius);
        }
        void Bsp(int section, int around)
        {
            var position = Point(section, around, out var normal);
            if (stemSpace)
                // (x, y, z) → (-y, x + halfLength, z) stands the sheet up; the normal turns with it, (-ny, nx, nz).
                (position, normal) = (new Vector3(-position.Y, position.X + halfLength, position.Z), new Vector3(-normal.Y, normal.X, normal.Z));
            st.SetNormal(normal);
            st.SetUV(MossAt(around / 24f, section / (float)sections));
            st.AddVertex(position);
        }
    }

    /// <summary>A low moss patch: 24 steps around, an outer rim just under the ground whose radius
    /// wobbles with a few sine terms, an inner ring at about half that radius slightly raised, and
    /// a centre point a little higher still.</summary>
    private static Mesh BuildMossPatch()
    {
        const int count = 24;
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        var rng = new Rng(179);
        var phaseInner = (float)(rng.Next() * Mathf.Tau);
        var phaseOuter = (float)(rng.Next() * Mathf.Tau);
        var phaseMid = (float)(rng.Next() * Mathf.Tau);
        var phaseAgree = (float)(rng.Next() * Mathf.Tau);
        var inner = new Vector3[count]; var outer = new Vector3[count];
        var innerUv = new Vector2[count]; var outerUv = new Vector2[count];
        var center = new Vector3(0f, 0.06f, 0f);
        var centerUv = UvOf(center);
        for (var c = 0; c < count; c++)
        {
            var a = (float)(c / (float)count * Mathf.Tau);
            var n = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            // The four sine amplitudes sum to 0.30, so the raw radius ranges 0.28–0.88 before the
            // clamp.
            var radius = 0.58f + 0.130f * MathF.Sin(a + phaseInner) + 0.080f * MathF.Sin(2f * a + phaseOuter) + 0.050f * MathF.Sin(3f * a + phaseMid) + 0.040f * MathF.Sin(5f * a + phaseAgree);
            radius = Mathf.Clamp(radius, 0.34f, 0.82f);
            // inner holds the rim, from -0.007 to -0.003 below the ground. outer holds the raised
            // ring at 0.52 of the radius, 0.034 to 0.042 high.
            var liftInner = -0.005f + (rng.Next() - 0.5f) * 0.004f;      // the rim, just under the ground
            inner[c] = n * radius + Vector3.Up * liftInner;
            innerUv[c] = UvOf(inner[c]);
            var outerRadius = radius * 0.52f;
            var liftOuter = 0.038f + (rng.Next() - 0.5f) * 0.008f;       // the raised ring
            outer[c] = n * outerRadius + Vector3.Up * liftOuter;
            outerUv[c] = UvOf(outer[c]);
        }
        for (var c = 0; c < count; c++)
        {
            var j = (c + 1) % count;
            // Normal takes the corners in the reverse of the triangle's order, so the cross
            // product points out of the clockwise front face.
            var capNormal = Normal(center, outer[j], outer[c]);
            Tri(st, center, outer[c], outer[j], capNormal, centerUv, outerUv[c], outerUv[j]);
            var sideNormal = Normal(outer[c], outer[j], inner[j]);
            Tri(st, outer[c], inner[j], outer[j], sideNormal, outerUv[c], innerUv[j], outerUv[j]);
            var edgeNormal = Normal(outer[c], inner[j], inner[c]);
            Tri(st, outer[c], inner[c], inner[j], edgeNormal, outerUv[c], innerUv[c], innerUv[j]);
        }
        return st.Commit();

        // This maps X and Z from -0.75 to 0.75 onto the moss quadrant. A rim at 0.82 gives 1.047,
        // which is clamped to the quadrant edge.
        Vector2 UvOf(Vector3 position) => MossAt((float)Mathf.Clamp(position.X / 1.5f + 0.5f, 0f, 1f), (float)Mathf.Clamp(position.Z / 1.5f + 0.5f, 0f, 1f));
        Vector3 Normal(Vector3 faceIn, Vector3 b, Vector3 d)
        {
            var normal = (b - faceIn).Cross(d - faceIn);
            // The face normal is normalised before the 0.8 upward bias, so the bias bends small
            // and large faces alike.
            normal = normal.Normalized() + Vector3.Up * 0.8f;
            return normal.Normalized(); // bent upward so the patch shades softly
        }
    }

    private static void Quad(SurfaceTool st, Vector3 a, Vector3 b, Vector3 c, Vector3 d,
        Vector3 normal, Vector2 uv)
    {
        Tri(st, a, b, c, normal, uv);
        Tri(st, a, c, d, normal, uv);
    }

    private static void Tri(SurfaceTool st, Vector3 a, Vector3 b, Vector3 c, Vector3 normal, Vector2 ua, Vector2 ub, Vector2 uc)
    {
        st.SetNormal(normal); st.SetUV(ua); st.AddVertex(a);
        st.SetNormal(normal); st.SetUV(ub); st.AddVertex(b);
        st.SetNormal(normal); st.SetUV(uc); st.AddVertex(c);
    }

    private static void Tri(SurfaceTool st, Vector3 a, Vector3 b, Vector3 c, Vector3 normal, Vector2 uv)
    {
        foreach (var v in new[] { a, b, c })
        {
            st.SetNormal(normal);
            st.SetUV(uv);
            st.AddVertex(v);
        }
    }

    /// <summary>Tiny xorshift — deterministic per seed.</summary>
    private struct Rng
    {
        private uint _state;
        /// <summary>
        /// uint arithmetic is unchecked by default, so the multiply wraps modulo 2^32. Equal seeds
        /// always give equal sequences.
        /// </summary>
        public Rng(uint seed) => _state = seed * 2654435761u + 1u;
        public Rng(int seed) : this((uint)seed) { }
        public float Next()
        {
            _state ^= _state << 13;
            _state ^= _state >> 17;
            _state ^= _state << 5;
            // This takes the low 24 bits over 2^24, giving values in [0, 1) in steps of
            // 1/16777216.
            return (_state & 0xFFFFFF) / 16777216f;
        }
    }
}
