/*
 * Scatters ground litter over one terrain tile and returns it as per-kind instance buffers, drawn
 * with shared meshes. Build rejects low quality, then UnderTrees walks the tree index cells around
 * the tile and drops cones, twigs, an occasional branch and shed needles or leaves around each
 * tree. OpenGround then walks a 2 m grid and rolls scree, pebbles or twigs from slope, biome
 * weights, water and forest cover. Both passes feed one Into accumulator, which filters each spot,
 * writes its transform and bounds, and stops both passes once HardCap is reached. Every random
 * value hashes the world seed with cell coordinates and a channel number, so a tile always comes
 * out the same. Meshes and the palette are built lazily from fixed seeds and cached until Reload.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Foliage;

/// <summary>Tile-local ground litter woven from the foliage that exists.
/// Fallen cones, twigs and a fallen branch under each tree (a dead one sheds no cones),
/// needles or leaves under the living ones, and on open ground scree, pebbles and twigs,
/// denser on steep and stony land.
/// Damaged ground, clearings, the road, the monoliths', camps' and airfield's sites and the
/// water keep none of it. Littering nothing below 0.6.
///
/// One mesh per kind, built once, all sharing one colour palette; deterministic on the tile.</summary>
public static class GroundLitter
{
    public const float TileSize = 32f;
    public const float Radius = 32f;
    /// <summary>
    /// Side of one open-ground cell in metres; a 32 m tile gives 16 × 16 = 256 cells, each rolling
    /// at most one piece.
    /// </summary>
    public const float CellSize = 2f;
    public const float MinQuality = 0.6f;
    /// <summary>
    /// Instance limit over all kinds together for one tile; once reached, Place ignores further
    /// calls and both passes stop their loops.
    /// </summary>
    public const int HardCap = 2400;
    /// <summary>Largest crown radius litter spreads under (metres)</summary>
    public const float MaxCrown = 4f;

    /// <summary>Pixel size of one palette quadrant</summary>
    private const int QuadPx = 32;

    /// <summary>
    /// Lazily built by Palette and reset by Reload; null means the next read rebuilds it.
    /// </summary>
    private static Texture2D? _palette;

    /// <summary>One shared colour atlas of 4×2 quadrants.</summary>
    public static Texture2D Palette => _palette ??= BuildPalette();

    /// <summary>
    /// UV at the centre of quadrant (qx, qy) in the 4 × 2 atlas, e.g. Cell(1, 0) = (0.375, 0.25).
    /// Sampling the centre, furthest from the neighbouring quadrants, keeps filtering on that
    /// quadrant's own solid colour.
    /// </summary>
    private static Vector2 Cell(int qx, int qy) =>
        new((qx + 0.5f) / 4f,
            (qy + 0.5f) / 2f);

    /// <summary>Palette and memoised meshes rebuild on next use.</summary>
    public static void Reload()
    {
        // Both caches are cleared together so a rebuilt mesh and the palette it points into stay
        // in step.
        _palette = null;
        System.Array.Clear(_meshes);
    }

    /// <summary>One mesh per kind, built once: a hundred fallen cones on a busy floor cost one
    /// draw, not a hundred. 26 cones, 27 twigs, 28 a fallen branch, 29 pebbles, 30 scree,
    /// 50 needles, 51 leaves. Texture comes from the palette.</summary>
    public static Mesh MeshOf(int meshIndex)
    {
        // Kinds 26–30 map to slots 0–4 and 50, 51 to 5, 6; the seven slots match the length of
        // _meshes.
        var slot = meshIndex switch
        {
            50 => 5,
            51 => 6,
            _ => meshIndex - 26,
        };

        // Slot 4 (kind 30) reaches the default arm and is built as scree; each slot is built on
        // first request and then reused.
        return _meshes[slot] ??= slot switch
        {
            0 => BuildCones(),
            1 => BuildTwigs(),
            2 => BuildBranch(),
            3 => BuildPebbles(),
            5 => BuildNeedles(),
            6 => BuildLeaves(),
            _ => BuildScree(),
        };
    }

    /// <summary>
    /// Fixed UVs into the palette; each mesh colours a whole face with one of these points, so a
    /// face takes one flat colour.
    /// </summary>
    private static readonly Vector2 ConeUv = Cell(0, 0);
    private static readonly Vector2 BarkUv = Cell(1, 0);
    private static readonly Vector2 StoneUv = Cell(0, 1);
    private static readonly Vector2 LichenUv = Cell(1, 1);
    private static readonly Vector2 NeedleUv = Cell(2, 0);
    private static readonly Vector2 NeedleGreyUv = Cell(3, 0);
    private static readonly Vector2 LeafUv = Cell(2, 1);
    private static readonly Vector2 LeafPaleUv = Cell(3, 1);

    /// <summary>
    /// Per-build accumulator: filters candidate spots, appends one 20-float record per accepted
    /// instance into a list per kind, and tracks each kind's vertical extent for Finish.
    /// </summary>
    private sealed class Into
    {
        private readonly TerrainSurface _surface;
        private readonly Rect2 _area;
        /// <summary>
        /// Instance floats per kind, 20 per instance: 12 for the transform, then the three stretch
        /// scales, 1, size, sizeUnit and two zeros.
        /// </summary>
        private readonly Dictionary<int, List<float>> _lists = new();
        /// <summary>
        /// Lowest instance origin and highest top per kind, later stored as the group's MinY and
        /// MaxY.
        /// </summary>
        private readonly Dictionary<int, (float MinY, float MaxY)> _bounds = new();
        /// <summary>
        /// Instances accepted so far over all kinds; compared against HardCap.
        /// </summary>
        private int _total;

        public Into(TerrainSurface surface, Rect2 area, float quality)
        {
            _surface = surface;
            _area = area;
            Quality = quality;
        }

        public float Quality { get; }
        public bool Full => _total >= HardCap;

        /// <summary>One instance, skipped on damaged or cleared ground, a landmark site, the
        /// road, and the water unless it is a bank.</summary>
        public void Place(int kind, float x, float z, float yawUnit, float sizeUnit, bool bank)
        {
            // The bounds check repeats the callers' so that Place on its own never writes outside
            // the tile.
            if (Full || !_area.HasPoint(new Vector2(x, z)))
            {
                return;
            }

            var field = _surface.Field;
            // Each test reads the terrain field at the spot; bank lets open-ground wet-bank pieces
            // through the water test but not the others.
            if (_surface.Overlay.DamageAt(x, z) > 0f
                || FoliageClearings.Covers(x, z)
                || !bank && field.WaterBed(x, z) > 0f
                || MonolithSites.Covers(field, x, z, 1f)
                || CampSites.Covers(field, x, z, 0.5f)
                || AirfieldSites.Covers(field, x, z, 2f))
            {
                return; // reads the live field — nothing fallen on a stand, and
                        // never a cone or a cast leaf on the water
            }

            var clearance = field.Civil.Clearance(x, z, 0.3f, true);
            // Fully cleared spots are dropped; partly cleared ones survive only when the clearance
            // is below a pseudo-random threshold from the yaw value. E.g. yawUnit 0.1 gives
            // Fraction(1.7) = 0.7, so clearance 0.5 keeps the piece and 0.8 drops it, thinning
            // litter toward the road.
            if (clearance >= 1f || (clearance > 0f && clearance > Fraction(yawUnit * 17f)))
            {
                return;
            }

            // Spots whose ground lies below zero height are skipped.
            var y = _surface.Height(x, z);
            if (y < 0f)
            {
                return;
            }

            // Per kind: size range for Lerp and the jitter width for the per-instance scale.
            var (minimum, maximum, jitter) = kind switch
            {
                26 => (0.85f, 1.2f, 0.18f),
                27 => (0.8f, 1.3f, 0.2f),
                28 => (0.7f, 1.3f, 0.2f),
                29 => (0.8f, 1.4f, 0.3f),
                50 => (0.8f, 1.3f, 0.22f),
                51 => (0.8f, 1.3f, 0.25f),
                _ => (0.7f, 1.4f, 0.3f),
            };
            var size = Mathf.Lerp(minimum, maximum, sizeUnit);
            // Finite differences over 0.5 m: with heights h, h(x+0.5), h(z+0.5), this vector
            // points along the ground's upward normal (unnormalised), so a flat spot gives (0,
            // 0.5, 0).
            var normal = new Vector3(y - _surface.Height(x + 0.5f, z), 0.5f, y - _surface.Height(x, z + 0.5f));
            // Applied to the mesh right to left: uniform scale, then a yaw about up, then the
            // shortest rotation from up onto the ground normal, so the piece lies on the slope.
            var basis = new Basis(new Quaternion(Vector3.Up, normal.Normalized()))
                        * new Basis(Vector3.Up, yawUnit * Mathf.Tau)
                        * Basis.FromScale(new Vector3(size, size, size));
            var lift = y - 0.01f; // sunk a centimetre — no hover over the ground
            // Extra per-instance scale around 1, e.g. sizeUnit 1.0 with jitter 0.2 gives 1.1,
            // sizeUnit 0 gives 0.9.
            var scale = 1f + (sizeUnit - 0.5f) * jitter;
            var flat = kind is 29 or 30 || kind == 51; // pebbles, scree and leaves stretch sideways
            // Only flat kinds get uneven scales; yawUnit 1.0 gives stretch 0.06, so the first
            // component is 1.06 × scale and the third 0.94 × scale.
            var stretch = flat ? (yawUnit - 0.5f) * 0.12f : 0f;

            // First instance of a kind opens its list and seeds its bounds with inverted extremes
            // so the first Min/Max replaces them.
            if (!_lists.TryGetValue(kind, out var list))
            {
                list = new List<float>(256);
                _lists[kind] = list;
                _bounds[kind] = (float.MaxValue, float.MinValue);
            }

            // Transform3D component order: each basis row followed by its origin component.
            list.Add(basis.Row0.X); list.Add(basis.Row0.Y); list.Add(basis.Row0.Z); list.Add(x);
            list.Add(basis.Row1.X); list.Add(basis.Row1.Y); list.Add(basis.Row1.Z); list.Add(lift);
            list.Add(basis.Row2.X); list.Add(basis.Row2.Y); list.Add(basis.Row2.Z); list.Add(z);
            // These floats follow the 12 transform floats and fill the rest of the 20-float
            // record; Finish divides the list length by 20 to count instances.
            list.Add(scale * (1f + stretch));
            list.Add(scale);
            list.Add(scale * (1f - stretch));
            list.Add(1f);
            list.Add(size);
            list.Add(sizeUnit);
            list.Add(0f); list.Add(0f);

            var (belowY, aboveY) = _bounds[kind];
            // The top is estimated from the kind's material height times the instance size.
            _bounds[kind] = (Math.Min(belowY, lift), Math.Max(aboveY, lift + size * PropMaterial.HeightOf(kind)));
            _total++;
        }

        public PropTileData Finish()
        {
            // A tile with no accepted instance returns the shared empty value instead of an empty
            // group list.
            if (_total == 0)
            {
                return PropTileData.Empty;
            }

            var groups = new List<PropGroup>(_lists.Count);
            foreach (var (kind, list) in _lists)
            {
                var (minimum, maximum) = _bounds[kind];
                // One group per kind that received at least one instance; iteration order follows
                // the dictionary.
                groups.Add(new PropGroup { MeshIndex = kind, Buffer = list.ToArray(), Count = list.Count / 20, MinY = minimum, MaxY = maximum });
            }

            return new PropTileData { Groups = groups };
        }
    }

    /// <summary>
    /// Small xorshift generator used only to build the fixed meshes, so each mesh shape is
    /// identical from run to run.
    /// </summary>
    private sealed class Rng
    {
        private uint _state;

        public Rng(uint seed)
        {
            // Multiplies the seed by a large odd constant and adds one, so small seeds such as 11
            // or 23 start from well-spread, non-zero states.
            _state = seed * 2654435761u + 1u;
        }

        public float Next()
        {
            _state ^= _state << 13;
            _state ^= _state >> 17;
            _state ^= _state << 5;
            // Keeps the low 24 bits and scales by 2^24, giving a value in [0, 1) that fits a
            // float's mantissa exactly.
            return (_state & 0xFFFFFFu) / 16777216f;
        }
    }

    /// <summary>
    /// One slot per mesh kind as mapped in MeshOf; null slots are built on demand.
    /// </summary>
    private static readonly Mesh?[] _meshes = new Mesh?[7];

    /// <summary>
    /// Fractional part, in [0, 1), e.g. 1.7 → 0.7, and -0.3 → 0.7 since Floor rounds down.
    /// </summary>
    private static float Fraction(float value) => value - Mathf.Floor(value);

    /// <summary>
    /// Deterministic value in [0, 1) for a seed, integer cell coordinates and a channel; separate
    /// channel numbers give independent values for the same cell.
    /// </summary>
    private static float Unit(int seed, int x, int z, int channel) =>
        WorldSeed.ToUnit(WorldSeed.Hash(seed, x, z, channel));

    /// <summary>
    /// Smoothstep: 0 at or below from, 1 at or above to, easing between, e.g. Smooth(16, 34, 25) =
    /// 0.5.
    /// </summary>
    private static float Smooth(float from, float to, float value)
    {
        var t = Math.Clamp((value - from) / (to - from), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <param name="qualityDensity">debris fraction (gate, ≥0.6)</param>
    /// <param name="ledger">optional; passed on to the tree lookup</param>
    public static PropTileData Build(TerrainSurface surface, Rect2 area, float qualityDensity,
                        TreeLedger? ledger = null)
    {
        // Below 0.6 no litter is built at all rather than a thinned one.
        if (qualityDensity < MinQuality)
        {
            return PropTileData.Empty; // better bare than junk
        }

        var into = new Into(surface, area, qualityDensity);
        // Scratch buffer for the 15 biome weights, written in turn by the tree lookup and by
        // BiomeTable in OpenGround.
        Span<float> weights = stackalloc float[15];

        // Tree litter is placed first, so when HardCap is reached the open-ground pass loses out.
        UnderTrees(surface, area, ledger, weights, into);
        OpenGround(surface, area, weights, into);
        return into.Finish();
    }

    private static void UnderTrees(TerrainSurface surface, Rect2 area, TreeLedger? ledger,
                        Span<float> weights, Into into)
    {
        var seed = surface.Field.Seed.Value;
        // Grown by 4 m, the largest crown radius, so trees standing just outside the tile still
        // drop litter inside it.
        var (firstCx, firstCz, cells, rows) = TreeIndex.CellsOf(area.Grow(4f));
        for (var row = 0; row < rows && !into.Full; row++)
        {
            var cz = firstCz + row;
            for (var column = 0; column < cells && !into.Full; column++)
            {
                var cx = firstCx + column;
                var id = new TreeId(cx, cz);
                // Cells without a tree are skipped; the ledger is passed through untouched.
                if (!TreeIndex.At(surface, id, 1f, weights, out var tree, ledger))
                {
                    continue;
                }

                var conifer = TreeMaterial.IsConifer(tree.MeshIndex);
                var dead = tree.IsDead;
                // Crown radius from height, clamped to 1.2–4 m: a 10 m tree gives 1.6 m, a 30 m
                // tree is capped at 4 m.
                var crown = Mathf.Clamp(tree.Height * 0.16f, 1.2f, MaxCrown);

                // a living conifer keeps a scatter of cones under its crown. A dead one keeps
                // its shedding (twigs) but sheds no new cones.
                var scatter = conifer && !dead
                    ? 3 + (int)(Unit(seed, id.Cx, id.Cz, 900) * 4f) : 0;
                // Living conifers get 3–6 cones, every dead tree exactly 5 twigs, any other living
                // tree 2–4.
                var debris = dead
                    ? 5 : 2 + (int)(Unit(seed, id.Cx, id.Cz, 901) * 3f); // twigs on the floor
                // Chance of one fallen branch: 0.7 under a dead tree, 0.25 under a living conifer,
                // 0.35 otherwise.
                var loss = dead ? 0.7f : conifer ? 0.25f : 0.35f;
                // Indices run cones first, then twigs, and the final index is the single
                // fallen-branch roll.
                for (var index = 0; index < scatter + debris + 1; index++)
                {
                    int kind;
                    float reach;
                    if (index < scatter)
                    {
                        kind = 26;
                        // Distance in crown radii; the square root pushes values outward, so cones
                        // land 0.35–1.0 crowns out, thinning toward the trunk.
                        reach = 0.35f + 0.65f * MathF.Sqrt(Unit(seed, id.Cx, id.Cz, 910 + index));
                    }
                    else if (index < scatter + debris)
                    {
                        kind = 27;
                        // Twigs reach 0.3–1.1 crowns, so some fall just past the crown's edge.
                        reach = 0.3f + 0.8f * MathF.Sqrt(Unit(seed, id.Cx, id.Cz, 910 + index));
                    }
                    else
                    {
                        // The branch is kept only when this roll is below loss.
                        if (Unit(seed, id.Cx, id.Cz, 902) >= loss)
                        {
                            continue;
                        }

                        kind = 28;
                        reach = 0.5f + 0.6f * Unit(seed, id.Cx, id.Cz, 910 + index);
                    }

                    // Angle around the trunk; with reach and crown it gives the ground position.
                    var spot = Unit(seed, id.Cx, id.Cz, 930 + index) * Mathf.Tau;
                    var x = tree.Position.X + MathF.Cos(spot) * reach * crown;
                    var z = tree.Position.Z + MathF.Sin(spot) * reach * crown;
                    // Each piece survives with probability equal to the quality, e.g. about 60 %
                    // at the 0.6 floor and all at 1.0.
                    if (area.HasPoint(new Vector2(x, z)) && Unit(seed, id.Cx, id.Cz, 950 + index) < into.Quality)
                    {
                        into.Place(kind, x, z, Unit(seed, id.Cx, id.Cz, 960 + index), Unit(seed, id.Cx, id.Cz, 970 + index), false);
                    }
                }

                // a living tree sheds needles or leaves under its crown.
                if (!dead)
                {
                    var shedKind = conifer ? 50 : 51;
                    // 5–9 needle or leaf clumps per living tree, on their own channel range from
                    // 1000 up.
                    var shed = 5 + (int)(Unit(seed, id.Cx, id.Cz, 1000) * 5f);
                    for (var step = 0; step < shed; step++)
                    {
                        // Linear reach of 0.15–1.0 crowns, so clumps gather toward the trunk more
                        // than cones do.
                        var reach = 0.15f + 0.85f * Unit(seed, id.Cx, id.Cz, 1010 + step);
                        var spot = Unit(seed, id.Cx, id.Cz, 1020 + step) * Mathf.Tau;
                        var x = tree.Position.X + MathF.Cos(spot) * reach * crown;
                        var z = tree.Position.Z + MathF.Sin(spot) * reach * crown;
                        if (area.HasPoint(new Vector2(x, z))
                            && Unit(seed, id.Cx, id.Cz, 1030 + step) < into.Quality)
                        {
                            into.Place(shedKind, x, z,
                                Unit(seed, id.Cx, id.Cz, 1040 + step),
                                Unit(seed, id.Cx, id.Cz, 1050 + step), false);
                        }
                    }
                }
            }
        }
    }

    private static void OpenGround(TerrainSurface surface, Rect2 area, Span<float> weights, Into into)
    {
        var seed = surface.Field.Seed.Value;
        var jitterSeed = surface.Field.JitterSeed;
        // Forest seeds are only queried later, for cells whose roll passes the scree and pebble
        // bands.
        var trees = ForestStand.SeedsFor(surface.Field.Seed);
        // At least one column and row even for a tile narrower than one cell.
        var columns = System.Math.Max(1, Mathf.RoundToInt(area.Size.X / CellSize));
        var rows = System.Math.Max(1, Mathf.RoundToInt(area.Size.Y / CellSize));
        var firstColumn = Mathf.FloorToInt(area.Position.X / CellSize);
        var firstRow = Mathf.FloorToInt(area.Position.Y / CellSize);

        for (var row = 0; row < rows && !into.Full; row++)
        {
            var z = firstRow + row;
            for (var column = 0; column < columns && !into.Full; column++)
            {
                var x = firstColumn + column;
                // Each cell's piece sits at a hashed point inside its 2 m square, so the grid does
                // not show.
                var placementX = (x + Unit(seed, x, z, 980)) * CellSize;
                var placementZ = (z + Unit(seed, x, z, 981)) * CellSize;
                var unit = Unit(seed, x, z, 982);

                var bed = surface.Field.WaterBed(placementX, placementZ);
                // Beyond 0.6 of water-bed depth a cell gets nothing; shallower bed is a bank and
                // is handled below.
                if (bed > 0.6f)
                {
                    continue; // deep in the water bed: none
                }

                var slope = surface.SlopeDegrees(placementX, placementZ);
                var sample = surface.Sample(placementX, placementZ);
                BiomeTable.Weights(
                    sample.Height, sample.Temperature, sample.Moisture, slope,
                    BiomeTable.Sample(jitterSeed, placementX, placementZ), weights);
                // Stony share as a weighted sum of particular biome weights; wooded is the sum of
                // two others and suppresses scree and pebbles.
                var stony = weights[1] + 0.6f * weights[4] + 0.5f * weights[0]
                            + 0.5f * weights[13] + 0.4f * weights[14];
                var wooded = weights[2] + weights[3];

                var on = Smooth(16f, 34f, slope);
                // Scree appears only past 26° and is full at 40°. E.g. slope 40, stony 1, wooded
                // 0: scree band = 0.22 + 0.08 = 0.30.
                var thresholdScree = (0.22f * Smooth(26f, 40f, slope) + 0.08f * stony * on) * (1f - wooded);
                // Continuing that example: pebble band = 0.06 + 0.22 + 0.2 = 0.48, so rolls below
                // 0.30 give scree and 0.30–0.78 pebbles; any water bed adds 0.35 regardless of
                // woodland.
                var thresholdBrash = (0.06f + 0.22f * on + 0.2f * stony) * (1f - wooded)
                              + (bed > 0f ? 0.35f : 0f); // wet banks
                var thresholdCones = 0f;

                // The cover lookup runs only when the roll already falls past the scree and pebble
                // bands, the only case where its band can matter.
                if (unit >= thresholdScree + thresholdBrash)
                {
                    ForestStand.CoverAt(trees, placementX, placementZ, out var cover);
                    thresholdCones = 0.45f * cover;
                }

                // A single roll picks among consecutive bands, so scree, pebbles and twigs never
                // stack in one cell.
                var roll = unit;
                int kind;
                if (roll < thresholdScree)
                {
                    kind = 30;
                }
                else if (roll < thresholdScree + thresholdBrash)
                {
                    kind = 29;
                }
                else if (roll < thresholdScree + thresholdBrash + thresholdCones)
                {
                    // The thresholdCones band places kind 27, twigs, with probability up to 0.45
                    // under full cover.
                    kind = 27;
                }
                else
                {
                    continue;
                }

                // Same quality thinning as under trees; bank is set for any wet cell so Place does
                // not reject it as water.
                if (Unit(seed, x, z, 983) < into.Quality)
                {
                    into.Place(kind, placementX, placementZ,
                        Unit(seed, x, z, 984), Unit(seed, x, z, 985),
                        bed > 0f);
                }
            }
        }
    }

    private static Texture2D BuildPalette()
    {
        // 128 × 64 RGBA image with mipmaps, four quadrants across and two down, matching the Cell
        // layout.
        var image = Image.CreateEmpty(4 * QuadPx, 2 * QuadPx, true, Image.Format.Rgba8);

        // Paints one 32 × 32 quadrant a single solid colour.
        void Fill(int qx, int qy, Color colour)
        {
            for (var py = 0; py < QuadPx; py++)
            {
                for (var px = 0; px < QuadPx; px++)
                {
                    image.SetPixel(qx * QuadPx + px, qy * QuadPx + py, colour);
                }
            }
        }

        Fill(0, 0, new Color(0.55f, 0.36f, 0.2f, 1f));  // cone
        Fill(1, 0, new Color(0.5f, 0.43f, 0.34f, 1f));  // bark
        Fill(0, 1, new Color(0.5f, 0.49f, 0.46f, 1f));  // stone
        Fill(1, 1, new Color(0.4f, 0.44f, 0.34f, 1f));  // lichen
        Fill(2, 0, new Color(0.72f, 0.48f, 0.25f, 1f)); // needle
        Fill(3, 0, new Color(0.68f, 0.6f, 0.46f, 1f));  // grey needle
        Fill(2, 1, new Color(0.4f, 0.3f, 0.2f, 1f));    // leaf
        Fill(3, 1, new Color(0.53f, 0.44f, 0.3f, 1f));  // pale leaf
        // Rebuilds the mip chain after filling, since the image was created with mipmaps enabled.
        image.GenerateMipmaps(false);
        return ImageTexture.CreateFromImage(image);
    }

    private static Mesh BuildCones()
    {
        var st = Begin();
        var rng = new Rng(11u);
        // Three cones in one mesh within about ±0.17 m of the origin, so one instance shows a
        // small cluster.
        for (var cone = 0; cone < 3; cone++)
        {
            var yaw = rng.Next() * Mathf.Tau;
            var centre = new Vector3((rng.Next() - 0.5f) * 0.34f, 0f, (rng.Next() - 0.5f) * 0.34f);
            // Mostly level axis with a slight random tilt.
            var axis = new Vector3(MathF.Cos(yaw), (rng.Next() - 0.5f) * 0.25f, MathF.Sin(yaw)).Normalized();
            var length = 0.08f + rng.Next() * 0.035f;
            var radius = 0.024f + rng.Next() * 0.006f;
            // Raised by most of the radius so the cone rests on rather than in the ground.
            var start = centre - axis * (length * 0.5f) + Vector3.Up * (radius * 0.85f);
            // Radius along the cone as fractions of its maximum: narrow stem, widest near the
            // base, tapering to the tip.
            float[] profile = { 0.4f, 1f, 0.8f, 0.3f };
            var path = new Vector3[profile.Length];
            var radii = new float[profile.Length];
            for (var step = 0; step < profile.Length; step++)
            {
                path[step] = start + axis * (length * step / (profile.Length - 1));
                radii[step] = radius * profile[step];
            }

            // Four sides with a half-step twist per ring, so ring corners alternate and the cone
            // looks scaled.
            Stick(st, path, radii, 4, ConeUv, 0.5f, false);
        }

        return st.Commit();
    }

    private static Mesh BuildTwigs()
    {
        var st = Begin();
        var rng = new Rng(23u);
        for (var twig = 0; twig < 3; twig++)
        {
            var yaw = rng.Next() * Mathf.Tau;
            var start = new Vector3((rng.Next() - 0.5f) * 0.4f, 0f, (rng.Next() - 0.5f) * 0.4f);
            var length = 0.22f + rng.Next() * 0.25f;
            var radius = 0.008f + rng.Next() * 0.004f;
            var path = Bent(rng, start, yaw, length, 3, radius, 0.35f);
            // Radii taper from full to half over the four path points produced by three segments.
            Stick(st, path, new[] { radius, radius * 0.85f, radius * 0.7f, radius * 0.5f }, 3, BarkUv, 0f, false);
            if (twig == 0)
            {
                // Only the first twig gets a side fork, growing from its second path point.
                var fork = path[1];
                var side = Bent(rng, fork, yaw + 0.6f, length * 0.45f, 2, radius * 0.7f, 0.3f);
                // Bent lifts its first point by the radius; resetting it puts the fork's base on
                // the main twig's axis.
                side[0] = fork;
                Stick(st, side, new[] { radius * 0.7f, radius * 0.55f, radius * 0.4f }, 3, BarkUv, 0f, false);
            }
        }

        return st.Commit();
    }

    private static Mesh BuildBranch()
    {
        var st = Begin();
        var rng = new Rng(37u);
        // A 1.5 m main limb in five segments with little wander, so it reads as a straight fallen
        // branch.
        var main = Bent(rng, new Vector3(-0.1f, 0f, 0f), 0f, 1.5f, 5, 0.035f, 0.12f);
        // Six radii for six path points, tapering linearly by 0.00525 per point; the capped start
        // closes the thick sawn end.
        Stick(st, main, new[] { 0.035f, 0.02975f, 0.0245f, 0.01925f, 0.014f, 0.00875f }, 5, BarkUv, 0f, true);
        for (var limb = 0; limb < 2; limb++)
        {
            // Limbs grow from main path points 2 and 3, one to each side, the second shorter and
            // thinner.
            var root = main[2 + limb];
            var yaw = limb == 0 ? 0.55f : -0.7f;
            var radius = 0.035f * (0.45f - limb * 0.1f);
            var path = Bent(rng, root, yaw, 0.5f - limb * 0.12f, 3, radius, 0.25f);
            path[0] = root;
            Stick(st, path, new[] { radius, radius * 0.8f, radius * 0.55f, radius * 0.3f }, 4, BarkUv, 0f, false);
            var tipRoot = path[2];
            // Each limb ends in a short tip bent further the same way, rooted at the limb's third
            // point.
            var tip = Bent(rng, tipRoot, yaw * 2f, 0.16f, 1, radius * 0.4f, 0.2f);
            tip[0] = tipRoot;
            Stick(st, tip, new[] { radius * 0.4f, radius * 0.25f }, 3, BarkUv, 0f, false);
        }

        // A final stub at main point 4 with the same radius as the main limb at that point.
        var end = Bent(rng, main[4], -0.4f, 0.2f, 1, 0.00875f, 0.2f);
        end[0] = main[4];
        Stick(st, end, new[] { 0.00875f, 0.00875f * 0.6f }, 3, BarkUv, 0f, false);
        return st.Commit();
    }

    private static Mesh BuildNeedles()
    {
        var st = Begin();
        var rng = new Rng(61u);
        // 110 needles in one clump of about 0.28 m radius.
        for (var needle = 0; needle < 110; needle++)
        {
            var reach = 0.28f * MathF.Sqrt(rng.Next()) * (0.6f + 0.4f * rng.Next());
            var angle = rng.Next() * Mathf.Tau;
            // Height 4.5–6 cm, with less random lift toward the clump's rim.
            var position = new Vector3(MathF.Cos(angle) * reach,
                0.045f + rng.Next() * 0.015f * (1f - reach / 0.3f),
                MathF.Sin(angle) * reach);
            var yaw = rng.Next() * Mathf.Tau;
            var length = 0.025f + rng.Next() * 0.02f;
            var along = new Vector3(MathF.Cos(yaw), (rng.Next() - 0.5f) * 0.2f, MathF.Sin(yaw)) * length;
            var across = new Vector3(-MathF.Sin(yaw), 0f, MathF.Cos(yaw)) * 0.005f;
            var uv = rng.Next() < 0.35f ? NeedleGreyUv : NeedleUv;
            // Each needle is one thin triangle, 1 cm wide at its base; the inside point below
            // makes Face turn it upward.
            Face(st, position - along - across, position - along + across, position + along,
                position + Vector3.Down * 0.05f, uv);
        }

        return st.Commit();
    }

    private static Mesh BuildLeaves()
    {
        var st = Begin();
        var rng = new Rng(67u);
        for (var leaf = 0; leaf < 24; leaf++)
        {
            var reach = 0.35f * MathF.Sqrt(rng.Next());
            var angle = rng.Next() * Mathf.Tau;
            // Each leaf sits 0.8 mm higher than the previous one, so overlapping leaves never
            // share a plane.
            var centre = new Vector3(MathF.Cos(angle) * reach, 0.03f + leaf * 0.0008f, MathF.Sin(angle) * reach);
            var yaw = rng.Next() * Mathf.Tau;
            var length = 0.06f + rng.Next() * 0.04f;
            var width = length * (0.45f + rng.Next() * 0.15f);
            var along = new Vector3(MathF.Cos(yaw), 0f, MathF.Sin(yaw));
            var across = new Vector3(-MathF.Sin(yaw), 0f, MathF.Cos(yaw));
            // Curl raises the leaf's side corners above its midline, cupping it.
            var curl = width * (0.25f + rng.Next() * 0.25f);
            var stem = centre - along * (length * 0.5f);
            var tip = centre + along * (length * 0.5f) + Vector3.Up * (curl * 0.3f);
            var middle = centre + along * (length * 0.08f);
            var left = middle + across * (width * 0.5f) + Vector3.Up * curl;
            var right = middle - across * (width * 0.5f) + Vector3.Up * curl;
            var inside = centre + Vector3.Down * 0.05f;
            var uv = rng.Next() < 0.4f ? LeafPaleUv : LeafUv;
            // Four triangles around the midpoint make a diamond blade from stem to tip, plus one
            // sliver for the leaf stalk.
            Face(st, stem, left, middle, inside, uv);
            Face(st, middle, left, tip, inside, uv);
            Face(st, stem, middle, right, inside, uv);
            Face(st, middle, tip, right, inside, uv);
            var petiole = stem - along * (length * 0.22f);
            Face(st, stem - across * 0.0012f, stem + across * 0.0012f, petiole, inside, uv);
        }

        return st.Commit();
    }

    private static Mesh BuildPebbles()
    {
        var st = Begin();
        var rng = new Rng(41u);
        for (var pebble = 0; pebble < 6; pebble++)
        {
            // Six small pebbles, 2–5 cm, scattered over a 0.5 m square and flattened to about half
            // height.
            var position = new Vector3((rng.Next() - 0.5f) * 0.5f, 0f, (rng.Next() - 0.5f) * 0.5f);
            var size = 0.02f + rng.Next() * 0.03f;
            var radii = new Vector3(size * (0.9f + rng.Next() * 0.4f), size * (0.5f + rng.Next() * 0.2f), size);
            // Raised only 0.2 of the height while the lower ring sits 0.35 down, so the open
            // underside stays below the mesh's ground plane.
            Blob(st, position + Vector3.Up * (radii.Y * 0.2f), radii, rng, StoneUv, StoneUv, 0.18f);
        }

        return st.Commit();
    }

    private static Mesh BuildScree()
    {
        var st = Begin();
        var rng = new Rng(53u);
        for (var stone = 0; stone < 7; stone++)
        {
            var position = new Vector3((rng.Next() - 0.5f) * 1.4f, 0f, (rng.Next() - 0.5f) * 1.4f);
            // The product of two random values skews stone sizes small, 6–22 cm, with few large
            // ones.
            var size = 0.06f + rng.Next() * rng.Next() * 0.16f;
            var radii = new Vector3(size * (0.8f + rng.Next() * 0.5f),
                size * (0.55f + rng.Next() * 0.25f),
                size * (0.8f + rng.Next() * 0.4f));
            // About 40 % of scree stones carry a lichen top.
            Blob(st, position + Vector3.Up * (radii.Y * 0.3f), radii, rng,
                rng.Next() < 0.4f ? LichenUv : StoneUv, StoneUv, 0.28f);
        }

        return st.Commit();
    }

    private static SurfaceTool Begin()
    {
        var st = new SurfaceTool();
        // Every mesh here is a plain triangle list; normals and UVs are set per vertex in Face.
        st.Begin(Mesh.PrimitiveType.Triangles);
        return st;
    }

    /// <summary>
    /// Builds a wandering centreline lifted by the radius. The heading drifts by up to ±wander
    /// radians per segment, and heights jitter by ±radius/2 around from.Y + radius, never below 0.6
    /// × radius. Returns segments + 1 points.
    /// </summary>
    private static Vector3[] Bent(Rng rng, Vector3 from, float yaw, float length, int segments, float radius, float wander)
    {
        var path = new Vector3[segments + 1];
        var point = from + Vector3.Up * radius;
        path[0] = point;
        var heading = yaw;
        for (var segment = 1; segment <= segments; segment++)
        {
            heading += (rng.Next() - 0.5f) * 2f * wander;
            point += new Vector3(MathF.Cos(heading), 0f, MathF.Sin(heading)) * (length / segments);
            path[segment] = new Vector3(point.X,
                Math.Max(radius * 0.6f, point.Y + (rng.Next() - 0.5f) * radius),
                point.Z);
        }

        return path;
    }

    private static void Stick(SurfaceTool st, Vector3[] path, float[] radii, int sides, Vector2 uv,
                        float twist = 0f, bool capStart = false)
    {
        var rings = new Vector3[path.Length][];
        for (var ring = 0; ring < path.Length; ring++)
        {
            // Direction along the path; the last ring reuses the final segment's direction, so the
            // path needs at least two points.
            var direction = (ring == path.Length - 1 ? path[ring] - path[ring - 1] : path[ring + 1] - path[ring]).Normalized();
            // The frame normally comes from the cross product with up; near-vertical directions
            // would make it degenerate, so a fixed axis is used instead.
            var side = Math.Abs(direction.Y) > 0.95f ? Vector3.Right : direction.Cross(Vector3.Up).Normalized();
            var up = side.Cross(direction).Normalized();
            rings[ring] = new Vector3[sides];
            for (var corner = 0; corner < sides; corner++)
            {
                // Twist turns each ring by ring × twist steps of one side.
                var angle = (corner + ring * twist) / sides * Mathf.Tau;
                rings[ring][corner] = path[ring] + (side * MathF.Cos(angle) + up * MathF.Sin(angle)) * radii[ring];
            }
        }

        for (var ring = 0; ring < path.Length - 1; ring++)
        {
            // The segment midpoint serves as the inside point, so each quad's two triangles face
            // outward.
            var inside = (path[ring] + path[ring + 1]) * 0.5f;
            for (var corner = 0; corner < sides; corner++)
            {
                var next = (corner + 1) % sides;
                Face(st, rings[ring][corner], rings[ring][next], rings[ring + 1][next], inside, uv);
                Face(st, rings[ring][corner], rings[ring + 1][next], rings[ring + 1][corner], inside, uv);
            }
        }

        var end = path[path.Length - 1];
        // Closes the far end with a point one end-radius beyond the last ring along the final
        // direction.
        var tip = end + (end - path[path.Length - 2]).Normalized() * radii[radii.Length - 1];
        for (var corner = 0; corner < sides; corner++)
        {
            Face(st, rings[rings.Length - 1][corner], rings[rings.Length - 1][(corner + 1) % sides], tip, end, uv);
        }

        if (capStart)
        {
            // The optional start cap fans to a point 2 mm behind the first ring; using path[1] as
            // inside makes its faces point backward.
            var back = path[0] - (path[1] - path[0]).Normalized() * 0.002f;
            for (var corner = 0; corner < sides; corner++)
            {
                Face(st, rings[0][corner], rings[0][(corner + 1) % sides], back, path[1], uv);
            }
        }
    }

    private static void Blob(SurfaceTool st, Vector3 centre, Vector3 radii, Rng rng, Vector2 topUv, Vector2 sideUv,
                        float jag = 0.18f)
    {
        // One random turn per blob so its five corners do not line up across stones.
        var turn = rng.Next() * Mathf.Tau;

        Vector3 Corner(float angle, float ring, float height)
        {
            // Each corner draws its own wobble, so the ring radius varies by up to ±jag.
            var wobble = 1f + (rng.Next() - 0.5f) * 2f * jag;
            return centre + new Vector3(MathF.Cos(angle + turn) * radii.X * ring * wobble,
                radii.Y * height,
                MathF.Sin(angle + turn) * radii.Z * ring * wobble);
        }

        // Apex height also wobbles by up to ±jag / 2 of the vertical radius.
        var top = centre + new Vector3(0f, radii.Y * (1f + (rng.Next() - 0.5f) * jag), 0f);
        var upper = new Vector3[5];
        var lower = new Vector3[5];
        for (var corner = 0; corner < 5; corner++)
        {
            var angle = corner / 5f * Mathf.Tau;
            // Upper ring is narrower, offset by 0.3 rad from the lower, giving a faceted top; no
            // bottom is built.
            upper[corner] = Corner(angle + 0.3f, 0.8f, 0.55f);
            lower[corner] = Corner(angle, 1f, -0.35f);
        }

        for (var corner = 0; corner < 5; corner++)
        {
            var next = (corner + 1) % 5;
            Face(st, top, upper[corner], upper[next], centre, topUv);
            Face(st, upper[corner], lower[corner], lower[next], centre, sideUv);
            Face(st, upper[corner], lower[next], upper[next], centre, sideUv);
        }
    }

    /// <summary>One triangle facing away from <paramref name="inside"/>; degenerate ones are dropped.</summary>
    private static void Face(SurfaceTool st, Vector3 a, Vector3 b, Vector3 c, Vector3 inside, Vector2 uv)
    {
        var normal = (b - a).Cross(c - a);
        // Flips the triangle when its normal points toward inside, judged from the triangle's
        // centroid.
        if (normal.Dot((a + b + c) / 3f - inside) < 0f)
        {
            (b, c) = (c, b);
            normal = -normal;
        }

        // Triangles with almost zero area are dropped, since their normal cannot be normalised.
        if (normal.LengthSquared() < 1e-14f)
        {
            return;
        }

        normal = normal.Normalized();
        st.SetNormal(normal);
        st.SetUV(uv);
        // Godot treats clockwise winding as the front face, so the vertices go out as a, c, b to
        // face along the normal.
        st.AddVertex(a);
        st.SetNormal(normal);
        st.SetUV(uv);
        st.AddVertex(c);
        st.SetNormal(normal);
        st.SetUV(uv);
        st.AddVertex(b);
    }
}
