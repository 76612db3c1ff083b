/*
 * Builds and caches the meshes for stumps and fallen logs, each in a plain and a mossy form,
 * together with a shared palette texture. The palette is a 2×2 grid of bark, moss, light wood and
 * dark rot, and the stump faces and the moss point their UVs into it. Stumps are assembled vertex
 * by vertex with SurfaceTool. Logs reuse a tree stem mesh turned onto its side, and a mossy log
 * gets the moss as a second surface. Fixed seeds make every build of a mesh come out the same, and
 * Reload empties both caches so later calls rebuild them.
 */
using System.Runtime.InteropServices;
using Godot;

namespace Zalteno.Core.World.Foliage;

public static class Deadwood
{
    /// <summary>
    /// The log spans x from −1.5 to 1.5, in BuildLog and AddMoss alike.
    /// </summary>
    public const float LogHalfLength = 1.5f;
    public const float LogRadius = 0.28f;
    /// <summary>
    /// Radius of the stump's top tier; scaled by 0.92 it also sets the cut rim.
    /// </summary>
    public const float StumpRadius = 0.34f;

    /// <summary>
    /// A quadrant is 128 pixels square, so the 256-pixel palette holds two by two of them.
    /// </summary>
    private const int QuadPx = 128;

    private const string BarkTexture =
        "res://Assets/Nature/Quaternius/Ultimate Stylized Nature - May 2022/glTF/PineTree_Bark.jpg";

    /// <summary>
    /// Quadrant centres for single-colour faces: WoodUv is light wood at top right, MossUv moss at
    /// bottom left, RotUv dark rot at bottom right.
    /// </summary>
    private static readonly Vector2 BarkUv = new(0.25f, 0.25f);
    private static readonly Vector2 WoodUv = new(0.75f, 0.25f);
    private static readonly Vector2 MossUv = new(0.25f, 0.75f);
    private static readonly Vector2 RotUv = new(0.75f, 0.75f);

    // UVs inside the bark and moss quadrants, inset from the quadrant edges.
    private static Vector2 BarkAt(float u, float v) => new(0.03f + 0.44f * u, 0.03f + 0.44f * v);
    private static Vector2 MossAt(float u, float v) => new(0.03f + 0.44f * u, 0.53f + 0.44f * v);

    private static Texture2D _palette;
    /// <summary>
    /// Built on first use and kept until Reload.
    /// </summary>
    public static Texture2D Palette => _palette ??= BuildPalette();

    private static readonly Mesh[] _meshes = new Mesh[4];

    // 0 stump, 1 mossy stump, 2 log, 3 mossy log.
    public static Mesh MeshOf(int meshIndex)
    {
        // Valid indices run from 21 to 24 and map to slots 0 to 3; for example, 23 gives slot 2, a
        // plain log.
        int half = meshIndex - 21;
        return _meshes[half] ??= half switch
        {
            0 => BuildStump(false),
            1 => BuildStump(true),
            2 => BuildLog(false),
            _ => BuildLog(true),
        };
    }

    public static void Reload()
    {
        _palette = null;
        System.Array.Clear(_meshes);
    }

    private static Texture2D BuildPalette()
    {
        var image = Image.CreateEmpty(256, 256, true, Image.Format.Rgba8);
        void Fill(int qx, int qy, Color colour)
        {
            for (int y = 0; y < QuadPx; y++)
                for (int x = 0; x < QuadPx; x++)
                    image.SetPixel(qx * QuadPx + x, qy * QuadPx + y, colour);
        }
        // The flat moss and bark colours go in first, so both quadrants have a colour even when
        // the bark image is missing or unreadable.
        Fill(0, 1, new Color(0.17f, 0.27f, 0.10f, 1f));
        Fill(0, 0, new Color(0.28f, 0.20f, 0.14f, 1f));
        if (ResourceLoader.Exists(BarkTexture))
        {
            var source = ResourceLoader.Load<Texture2D>(BarkTexture, null,
                ResourceLoader.CacheMode.Reuse)?.GetImage();
            if (source is not null)
            {
                if (source.IsCompressed()) source.Decompress();
                source.Convert(Image.Format.Rgba8);
                source.Resize(QuadPx, QuadPx, Image.Interpolation.Lanczos);
                // The mean brightness of the resized bark is the reference that the moss shading
                // is measured against.
                float mean = 0f;
                for (int y = 0; y < QuadPx; y++)
                    for (int x = 0; x < QuadPx; x++)
                    {
                        var p = source.GetPixel(x, y);
                        mean += (p.R + p.G + p.B) / 3f;
                    }
                mean /= QuadPx * QuadPx;
                for (int y = 0; y < QuadPx; y++)
                    for (int x = 0; x < QuadPx; x++)
                    {
                        var p = source.GetPixel(x, y);
                        // The bark quadrant holds the bark image, warmed by raising red 10% and
                        // green 5%.
                        image.SetPixel(x, y, new Color(p.R * 1.10f, p.G * 1.05f, p.B, 1f));
                        // The moss takes on the bark's grain: a pixel 0.1 brighter than the mean
                        // gives a shade of 1.5, the top of the clamp, and one 0.09 darker gives
                        // 0.55, the bottom.
                        float shade = Mathf.Clamp(1f + ((p.R + p.G + p.B) / 3f - mean) * 5f,
                            0.55f, 1.5f);
                        image.SetPixel(x, QuadPx + y,
                            new Color(0.12f * shade, 0.19f * shade, 0.07f * shade, 1f));
                    }
            }
        }
        // The wood and rot quadrants are flat colours in every case.
        Fill(1, 0, new Color(0.50f, 0.39f, 0.26f, 1f));
        Fill(1, 1, new Color(0.20f, 0.15f, 0.11f, 1f));
        image.GenerateMipmaps();
        return ImageTexture.CreateFromImage(image);
    }

    private static Mesh BuildStump(bool mossy)
    {
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);

        // Each variant has a fixed seed, so a stump has the same shape on every build and after
        // Reload.
        int seed = mossy ? 71 : 53;
        var ring = new Rng(seed);
        const int segments = 10;
        const int tiers = 3;
        // Three side tiers step in from a flared base to StumpRadius; a fourth ring, filled per
        // segment below, is the uneven cut rim.
        float[] tierRadius = { 0.493f, 0.357f, StumpRadius };
        float[] tierY = { -0.080f, 0.050f, 0.240f };
        var tier = new Vector3[tiers + 1][];
        for (int t = 0; t <= tiers; t++) tier[t] = new Vector3[segments];
        for (int s = 0; s < segments; s++)
        {
            float angle = s / (float)segments * Mathf.Tau;
            // The radius jitter lies between 0.91 and 1.09 and applies to every ring of the
            // segment, so each side face keeps a steady line.
            float wobble = 1f + (ring.Next() - 0.5f) * 0.18f;
            var dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            // Up to 35% extra spread, applied only to the bottom tier.
            float flare = 1f + ring.Next() * 0.35f;
            for (int t = 0; t < tiers; t++)
                tier[t][s] = dir * tierRadius[t] * wobble * (t == 0 ? flare : 1f)
                    + Vector3.Up * tierY[t];
            // The rim sits at a height of 0.27 to 0.36, and about one segment in five is raised a
            // further 0.07.
            float cut = 0.270f + ring.Next() * 0.09f + (ring.Next() < 0.2f ? 0.07f : 0f);
            tier[tiers][s] = dir * StumpRadius * 0.92f * wobble + Vector3.Up * cut;
        }

        for (int t = 0; t < tiers; t++)
            for (int s = 0; s < segments; s++)
            {
                int next = (s + 1) % segments;
                // Segments 6 to 9, 0 and 1 count as the front, six of the ten.
                bool front = s >= 6 || s <= 1;
                var normal = ((tier[t][s] + tier[t + 1][s]) with { Y = 0.4f }).Normalized();
                // A mossy stump has moss on every front face and on the two lower tiers all round,
                // which leaves bark only on the back of the top tier.
                bool mosses = mossy && (front || t < 2);
                float u0 = s / (float)segments, u1 = (s + 1) / (float)segments;
                float v0 = t / (float)tiers, v1 = (t + 1) / (float)tiers;
                var quad = new[] { tier[t][s], tier[t][next], tier[t + 1][next], tier[t + 1][s] };
                var uv = mosses
                    ? new[] { MossAt(u0, v0), MossAt(u1, v0), MossAt(u1, v1), MossAt(u0, v1) }
                    : new[] { BarkAt(u0, v0), BarkAt(u1, v0), BarkAt(u1, v1), BarkAt(u0, v1) };
                Tri(st, quad[0], quad[1], quad[2], normal, uv[0], uv[1], uv[2]);
                Tri(st, quad[0], quad[2], quad[3], normal, uv[0], uv[2], uv[3]);
            }

        // The cap is a fan from a hub at height 0.27 out to each pair of rim points, every
        // triangle facing straight up.
        var hub = new Vector3(0f, 0.27f, 0f);
        for (int s = 0; s < segments; s++)
        {
            int next = (s + 1) % segments;
            // Without moss, segments 0 and 5 show rot and the other segments light wood.
            var uv = mossy ? MossUv : s % 5 == 0 ? RotUv : WoodUv;
            Tri(st, hub, tier[tiers][s], tier[tiers][next], Vector3.Up, uv);
        }
        return st.Commit();
    }

    private static Mesh BuildLog(bool mossy)
    {
        // LayDir turns a stem direction so the stem's up axis becomes +X. Lay turns positions the
        // same way and then shifts them: a vertex at stem height y lands at x = y − 1.5, and one
        // at stem x sits at height lift − x.
        Vector3 LayDir(Vector3 v) => new(v.Y, -v.X, v.Z);
        const float lift = 0.24024f;
        Vector3 Lay(Vector3 v) => new(v.Y - LogHalfLength, lift - v.X, v.Z);

        var arrays = TreeStemMesh.GetOrCreateStemMesh(
            20, 0.308f, 0.2296f, 3f).SurfaceGetArrays(0);
        var verticesAbove = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
        var normalsAbove  = arrays[(int)Mesh.ArrayType.Normal].AsVector3Array();
        // The turned positions and normals are written into new arrays.
        var verticesCut = new Vector3[verticesAbove.Length];
        var normalsCut  = new Vector3[verticesAbove.Length];
        for (int i = 0; i < verticesAbove.Length; i++)
        {
            verticesCut[i] = Lay(verticesAbove[i]);
            normalsCut[i]  = LayDir(normalsAbove[i]);
        }

        var arraysCut = new Godot.Collections.Array();
        arraysCut.Resize((int)Mesh.ArrayType.Max);
        arraysCut[(int)Mesh.ArrayType.Vertex]   = verticesCut;
        arraysCut[(int)Mesh.ArrayType.Normal]   = normalsCut;
        // UVs and indices pass through unchanged, because turning the vertices changes neither;
        // arrays not set here stay empty.
        arraysCut[(int)Mesh.ArrayType.TexUV]    = arrays[(int)Mesh.ArrayType.TexUV];
        arraysCut[(int)Mesh.ArrayType.Index]    = arrays[(int)Mesh.ArrayType.Index];
        var cutMesh = new ArrayMesh();
        cutMesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arraysCut);
        cutMesh.SurfaceSetMaterial(0,
            TreeMaterial.LogMaterial(20));
        // The moss is given the same two radii and the same lift as the stem request, so it sits
        // on the log's surface.
        if (mossy)
            AddMoss(cutMesh, 0.308f, 0.2296f, lift);
        return cutMesh;
    }

    private static void AddMoss(ArrayMesh mesh, float baseRadius, float topRadius, float lift)
    {
        // The 32 sectors run along the log and the 24 rings across its top. Each cell becomes two
        // triangles made of six separately added vertices, with no index array.
        const int sectors = 32, rings = 24;
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);

        // A single fixed seed gives every mossy log the same moss outline.
        var rng = new Rng(131);
        var phase = new[]
        {
            rng.Next() * Mathf.Tau, rng.Next() * Mathf.Tau, rng.Next() * Mathf.Tau,
            rng.Next() * Mathf.Tau, rng.Next() * Mathf.Tau, rng.Next() * Mathf.Tau,
        };
        // The angle between the log's flat faces, which makes twelve faces round the axis.
        float step = Mathf.Pi / 6f;
        for (int s = 0; s < sectors; s++)
            for (int r = 0; r < rings; r++)
            {
                MossSideQuad(s, r);
                MossSideQuad(s + 1, r);
                MossSideQuad(s + 1, r + 1);

                MossSideQuad(s, r);
                MossSideQuad(s + 1, r + 1);
                MossSideQuad(s, r + 1);
            }
        // Committing into an existing mesh appends a new surface, so the moss is the last surface
        // and receives the deadwood material.
        st.Commit(mesh);
        mesh.SurfaceSetMaterial(mesh.GetSurfaceCount() - 1, PropMaterial.DeadwoodMaterial);

        static float SideField(float t, float p0, float p1, float p2)
        {
            // Three sine waves of rising frequency make a wavy moss edge around 1.05 radians.
            float raw = 1.05f + 0.35f * Mathf.Sin(t * 7f + p0)
                + 0.20f * Mathf.Sin(t * 17f + p1) + 0.08f * Mathf.Sin(t * 41f + p2);
            // The fade ramps up over the first 12% of the length and down over the last 12%. Near
            // the ends the swell falls toward 35% of its raw value, and the clamp then holds it
            // between 0.15 and 1.55 radians.
            float fade = Mathf.SmoothStep(0f, 0.12f, t) * Mathf.SmoothStep(1f, 0.88f, t);
            return Mathf.Clamp(raw * (0.35f + 0.65f * fade), 0.15f, 1.55f);
        }

        Vector3 MossSample(int s, int r, out Vector3 normal)
        {
            // t runs from 0.02 to 0.98 along the log, keeping the moss just short of the cut ends.
            float t = Mathf.Lerp(0.02f, 0.98f, s / (float)sectors);
            float swellA = SideField(t, phase[0], phase[1], phase[2]);
            float swellB = SideField(t, phase[3], phase[4], phase[5]);
            // theta runs from −1 to 1 across the rings. Each half is stretched by its own swell,
            // so the moss reaches a different angle down each flank from the top line, where side
            // is 0.
            float theta = r / (float)rings * 2f - 1f;
            float side = theta < 0f ? theta * swellA : theta * swellB;
            float angle = (Mathf.Pi - side) % step;
            if (angle < 0f) angle += step;
            // The radius is pushed out to follow flat faces: the factor is 1 at mid-face and about
            // 1.035 at a corner, giving a twelve-faced prism rather than a round cylinder.
            float offset = Mathf.Cos(step * 0.5f) / Mathf.Cos(angle - step * 0.5f);
            // The moss is thickest along the top line at 0.016 and thins to 0.004 at its edges.
            float thickness = 0.004f + 0.012f * (1f - theta * theta);
            float r_ = Mathf.Lerp(baseRadius, topRadius, t) * offset + thickness;
            normal = new Vector3(0f, Mathf.Cos(side), Mathf.Sin(side));
            // Each normal leans upward, pulling the moss's shading toward that of an upward face.
            normal = (normal + Vector3.Up * 0.6f).Normalized();
            return new Vector3(Mathf.Lerp(-LogHalfLength, LogHalfLength, t),
                lift + Mathf.Cos(side) * r_,
                Mathf.Sin(side) * r_);
        }

        void MossSideQuad(int s, int r)
        {
            // Adds one triangle corner, with its UV placed in the moss quadrant by its ring and
            // sector.
            var p = MossSample(s, r, out var n);
            st.SetNormal(n);
            st.SetUV(MossAt(r / (float)rings, s / (float)sectors));
            st.AddVertex(p);
        }
    }

    /// <summary>
    /// Splits a-b-c-d into a-b-c and a-c-d, so the corners must run in order round the quad.
    /// </summary>
    private static void Quad(SurfaceTool st, Vector3 a, Vector3 b, Vector3 c, Vector3 d,
        Vector3 normal, Vector2 uv)
    {
        Tri(st, a, b, c, normal, uv);
        Tri(st, a, c, d, normal, uv);
    }

    /// <summary>
    /// A flat-shaded triangle with one normal and a separate UV for each corner.
    /// </summary>
    private static void Tri(SurfaceTool st, Vector3 a, Vector3 b, Vector3 c, Vector3 normal,
        Vector2 ua, Vector2 ub, Vector2 uc)
    {
        st.SetNormal(normal); st.SetUV(ua); st.AddVertex(a);
        st.SetNormal(normal); st.SetUV(ub); st.AddVertex(b);
        st.SetNormal(normal); st.SetUV(uc); st.AddVertex(c);
    }

    /// <summary>
    /// Like the triangle above, but all three corners share one UV, for single-colour faces.
    /// </summary>
    private static void Tri(SurfaceTool st, Vector3 a, Vector3 b, Vector3 c, Vector3 normal, Vector2 uv)
    {
        foreach (var v in new[] { a, b, c }) { st.SetNormal(normal); st.SetUV(uv); st.AddVertex(v); }
    }

    private struct Rng
    {
        private uint _state;
        /// <summary>
        /// The seed is scaled and then offset by one, so seed 0 still starts from a nonzero state;
        /// xorshift produces only zeros from a zero state.
        /// </summary>
        public Rng(uint seed) => _state = seed * 2654435761u + 1;
        public Rng(int seed) : this((uint)seed) { }
        public float Next()
        {
            _state ^= _state << 13;
            _state ^= _state >> 17;
            _state ^= _state << 5;
            // Keeps the low 24 bits and divides by 2^24, which gives a value in [0, 1).
            return (_state & 0xFFFFFF) / 16777216f;
        }
    }
}
