using System;
using Godot;
using Color = Godot.Color;

namespace Zalteno.Core.World.Foliage
{
    /// <summary>
    /// Reeds, cattails and a floating pad, with or without a flower: the shore and still-water dressing of a world.
    /// Their colours come from a palette of four flat quadrants: the reed green, a dark mud brown, a second green for the
    /// pad, and a pale cream for the flower. Each kind is built once as a single mesh and shared by every plant of it.
    /// </summary>
    public static class ShorePlants
    {
        /// <summary>
        /// Each UV points at the centre of its 16x16 quadrant, as far as possible from the
        /// neighbouring colours, so filtering and the upper mip levels sample a single flat colour.
        /// </summary>
        private static readonly Vector2 ReedUv    = new(0.25f, 0.25f);
        private static readonly Vector2 CattailUv = new(0.75f, 0.25f);
        private static readonly Vector2 PadUv     = new(0.25f, 0.75f);
        private static readonly Vector2 BloomUv   = new(0.75f, 0.75f);

        private static Texture2D? _palette;
        private static Mesh? _reed, _cattail, _pad, _bloom;

        /// <summary>
        /// The 32x32 palette above, four 16x16 flat-colour quadrants with mipmaps.
        /// </summary>
        public static Texture2D Palette => _palette ??= BuildPalette();

        /// <summary>The mesh of a shore plant's kind (<see cref="ShorePlantKind"/>).</summary>
        public static Mesh MeshOf(int meshIndex) => meshIndex switch
        {
            17 => _reed     ??= BuildReed(),
            18 => _cattail  ??= BuildCattail(),
            19 => _pad      ??= BuildPad(bloom: false),
            _  => _bloom    ??= BuildPad(bloom: true),
        };

        /// <summary>Drops the palette and the meshes so the next use builds them again -- the hot-reload path.</summary>
        public static void Reload()
        {
            // Only the cached references are dropped. Meshes and textures already handed out stay
            // with whoever holds them until they ask again.
            _palette = null;
            _bloom = null;
            _pad = null;
            _cattail = null;
            _reed = null;
        }

        // ---- the palette ---------------------------------------------------------------------------------------------

        private static Texture2D BuildPalette()
        {
            // The image is created with mipmap storage, and GenerateMipmaps runs only after all
            // four quadrants are filled, so every level is built from the final colours.
            var image = Image.CreateEmpty(32, 32, true, Image.Format.Rgba8);
            void Fill(int qx, int qy, Color c)
            {
                for (int y = 0; y < 16; y++)
                    for (int x = 0; x < 16; x++)
                        image.SetPixel(qx * 16 + x, qy * 16 + y, c);
            }
            Fill(0, 0, new Color(0.30f, 0.46f, 0.20f, 1f));   // reed green
            Fill(1, 0, new Color(0.30f, 0.17f, 0.09f, 1f));   // mud brown
            Fill(0, 1, new Color(0.17f, 0.40f, 0.18f, 1f));   // pad green
            Fill(1, 1, new Color(0.98f, 0.93f, 0.90f, 1f));   // the flower
            image.GenerateMipmaps();
            return ImageTexture.CreateFromImage(image);
        }

        // ---- the meshes ----------------------------------------------------------------------------------------------

        private static Mesh BuildReed()
        {
            // A clump of reed stems, straight or slightly bowed, spread evenly over a small disc. One mesh shared by
            // every reed clump.
            var st = new SurfaceTool();
            st.Begin(Mesh.PrimitiveType.Triangles);
            var rng = new Rng(11);
            int blades = 22;
            for (int i = 0; i < blades; i++)
            {
                // Taking the square root of the radius spreads roots evenly by area over the disc;
                // a plain random radius would bunch them near the middle.
                float a = rng.Next() * Mathf.Tau, r = MathF.Sqrt(rng.Next()) * 0.34f;
                var root = new Vector3(MathF.Cos(a) * r, 0f, MathF.Sin(a) * r);
                float height = Mathf.Lerp(0.75f, 1.40f, rng.Next());
                AddBlade(st, root, a + (rng.Next() - 0.5f) * 0.8f, height, 0.05f, height * Mathf.Lerp(0.15f, 0.40f, rng.Next()), ReedUv);
            }
            return st.Commit();
        }

        private static Mesh BuildCattail()
        {
            // A tuft of tapering rushes, and above it a few thin, slightly bowed stems, each topped by a seed head.
            var st = new SurfaceTool();
            st.Begin(Mesh.PrimitiveType.Triangles);
            var rng = new Rng(23);
            int rushes = 9;
            for (int i = 0; i < rushes; i++)
            {
                float a = rng.Next() * Mathf.Tau, r = MathF.Sqrt(rng.Next()) * 0.22f;
                var root = new Vector3(MathF.Cos(a) * r, 0f, MathF.Sin(a) * r);
                // Rushes point their bow straight out from the clump's middle, along the same
                // angle as their root.
                AddBlade(st, root, a, Mathf.Lerp(0.55f, 1.0f, rng.Next()), 0.055f, 0.30f, ReedUv);
            }
            int stalks = 6;
            for (int i = 0; i < stalks; i++)
            {
                float a = rng.Next() * Mathf.Tau, r = MathF.Sqrt(rng.Next()) * 0.14f;
                var root = new Vector3(MathF.Cos(a) * r, 0f, MathF.Sin(a) * r);
                float height = Mathf.Lerp(1.25f, 1.65f, rng.Next());
                float lean = rng.Next() * Mathf.Tau, bow = height * 0.10f;
                // Leaning each stalk on its own random angle, rather than outward, keeps the seed
                // heads from fanning out evenly.
                AddBlade(st, root, lean, height, 0.016f, bow, ReedUv, tapered: false);   // the stem's thin and nearly upright
                // This follows the stem's centreline at t = 0.8, where the bow has reached t² =
                // 0.64 of its full amount and the height 0.8 of its full height, so the head sits
                // on the stem a fifth below its tip.
                var baseCentre = root + new Vector3(MathF.Cos(lean), 0f, MathF.Sin(lean)) * bow * 0.64f + Vector3.Up * height * 0.8f;
                AddHead(st, baseCentre, length: 0.17f, radius: 0.030f);                  // the head -- one for each stalk
            }
            return st.Commit();
        }

        /// <summary>
        /// One blade, root→tip, in four segments: full width at the root, narrowing to a tenth of it at the tip when
        /// tapered and to three-quarters otherwise; the centreline rises to the given height and bows out by the given
        /// amount on the square of the height fraction. Every vertex takes the same normal and UV.
        /// </summary>
        private static void AddBlade(SurfaceTool st, Vector3 root, float direction, float height, float width, float bow, Vector2 uv, bool tapered = true)
        {
            var dir = new Vector3(MathF.Cos(direction), 0f, MathF.Sin(direction));
            // This is dir turned a quarter turn in the horizontal plane, so the blade's width
            // always lies across its bow direction.
            var side = new Vector3(-dir.Z, 0f, dir.X);
            var l = new Vector3[5];
            var r = new Vector3[5];
            for (int k = 0; k < 5; k++)
            {
                float t = k / 4f;
                var centre = root + dir * bow * t * t + Vector3.Up * height * t;
                // Example: with width 0.05 and tapered, the half-width falls from 0.025 at the
                // root to 0.0025 at the tip. Untapered, it ends at 0.01875.
                float half = width * (tapered ? 1f - 0.9f * t : 1f - 0.25f * t) * 0.5f;   // an untapered blade narrows only to three-quarters of its width
                l[k] = centre - side * half;
                r[k] = centre + side * half;
            }
            // Tilting the shared normal toward the bow lights the blade a little as if it faces
            // outward, rather than flat from above.
            var normal = (Vector3.Up + dir * 0.35f).Normalized();
            for (int k = 0; k < 4; k++)
            {
                // Both triangles of a segment use the same winding, so the strip faces one way
                // from root to tip.
                Tri(st, l[k], r[k], l[k + 1], normal, uv);
                Tri(st, r[k], r[k + 1], l[k + 1], normal, uv);
            }
        }

        /// <summary>
        /// A cattail's head: a six-sided upright prism of the given length and radius, with a cap fanned up to a point
        /// half again the radius above its top.
        /// </summary>
        private static void AddHead(SurfaceTool st, Vector3 baseCentre, float length, float radius)
        {
            const int Sides = 6;
            for (int k = 0; k < Sides; k++)
            {
                float a = k / (float)Sides * Mathf.Tau, b = (k + 1) / (float)Sides * Mathf.Tau;
                var bl = baseCentre + new Vector3(MathF.Cos(a) * radius, 0f, MathF.Sin(a) * radius);
                var br = baseCentre + new Vector3(MathF.Cos(b) * radius, 0f, MathF.Sin(b) * radius);
                var tl = bl + Vector3.Up * length;
                var tr = br + Vector3.Up * length;
                // The small upward part of the normal keeps the head's sides from shading as pure
                // vertical walls.
                var outward = new Vector3(MathF.Cos((a + b) * 0.5f), 0.2f, MathF.Sin((a + b) * 0.5f)).Normalized();
                Tri(st, bl, br, tl, outward, CattailUv);
                Tri(st, br, tr, tl, outward, CattailUv);
                // the cap, fanned up to a point above the top.
                Tri(st, tl, tr, baseCentre + Vector3.Up * (length + radius * 1.5f), Vector3.Up, CattailUv);
            }
        }

        /// <summary>
        /// A floating pad: a fan of triangles from a middle at 0.012 high to a rim of radius 0.4 at 0.035 high, with the
        /// first two of its twenty-four wedges left out as the pad's notch -- and, on the bloom, two rings of petals out
        /// from the middle: nine reaching r = 0.15 at 0.11 high, then seven, turned half a petal, reaching r = 0.09 at
        /// 0.17 high.
        /// </summary>
        private static Mesh BuildPad(bool bloom)
        {
            const int Wedges = 24;
            Vector3 Rim(int i) { float a = i / (float)Wedges * Mathf.Tau; return new Vector3(MathF.Cos(a) * 0.4f, 0.035f, MathF.Sin(a) * 0.4f); }
            var st = new SurfaceTool();
            st.Begin(Mesh.PrimitiveType.Triangles);
            var centre = new Vector3(0f, 0.012f, 0f);
            // Starting at 2 leaves out wedges 0 and 1 as the notch, giving 22 triangles. Rim(24)
            // lands on the same angle as Rim(0), so the last wedge closes against where the notch
            // begins.
            for (int i = 2; i < Wedges; i++)
                Tri(st, centre, Rim(i), Rim(i + 1), Vector3.Up, PadUv);
            if (bloom)
                // Two rings of single-triangle petals, each rising from near the middle to its tip.
                for (int ring = 0; ring < 2; ring++)
                {
                    int n = ring == 0 ? 9 : 7;
                    float petalR = ring == 0 ? 0.15f : 0.09f, petalH = ring == 0 ? 0.11f : 0.17f;
                    for (int i = 0; i < n; i++)
                    {
                        // The second ring is turned by half a petal, i + 0.5 over 7, so its petals
                        // fall between those of the first ring.
                        float a = (i + ring * 0.5f) / n * Mathf.Tau;
                        var dir = new Vector3(MathF.Cos(a), 0f, MathF.Sin(a));
                        var side = new Vector3(-dir.Z, 0f, dir.X);
                        // Each petal's base sits just off the middle and 0.04 up, above the pad's
                        // middle at 0.012, so it never meets the pad surface.
                        var bPoint = dir * 0.02f + Vector3.Up * 0.04f;
                        var tip = dir * petalR + Vector3.Up * petalH;
                        Tri(st, bPoint + side * 0.028f, bPoint - side * 0.028f, tip, (Vector3.Up + dir * 0.5f).Normalized(), BloomUv);
                    }
                }
            return st.Commit();
        }

        private static void Tri(SurfaceTool st, Vector3 a, Vector3 b, Vector3 c, Vector3 normal, Vector2 uv)
        {
            foreach (var v in new[] { a, b, c }) { st.SetNormal(normal); st.SetUV(uv); st.AddVertex(v); }
        }

        private struct Rng
        {
            private uint _state;
            /// <summary>
            /// Fixed seeds make each build come out the same, so a rebuilt mesh after Reload
            /// matches the one before it.
            /// </summary>
            public Rng(uint seed) { _state = seed * 2654435761u + 1u; }
            public Rng(int seed) : this((uint)seed) { }
            /// <summary>
            /// Xorshift step on 32-bit state; the low 24 bits over 2^24 give a float in [0, 1) that
            /// never reaches 1.
            /// </summary>
            public float Next() { _state ^= _state << 13; _state ^= _state >> 17; _state ^= _state << 5; return (_state & 0xFFFFFF) / (float)0x1000000; }
        }
    }
}
