/*
 * Fills one terrain tile with seabed flora instances and builds the meshes and colour sheet they
 * are drawn with. Build walks a jittered grid of world cells and drops cells by quality roll,
 * depth, water bed, damage and slope. For each surviving cell it scores every kind as Suitability
 * weight times DriftOf, then hands the winner to Place. Place writes a 20-float
 * transform-and-colour record into a per-mesh buffer and widens that mesh's height bounds. The
 * meshes and the 4x4 palette are built in code on first request, cached in static fields, and
 * dropped by Reload.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Terrain;
using Zalteno.Core.World.Water;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// Everything that grows on the seabed: eelgrass, wrack and kelp, the
/// encrusters (mussels, stones), the warm-water corals and sea fans, and
/// starfish.
///
/// Each candidate cell weighs every kind by depth, rock and warmth
/// (<see cref="Suitability"/>), multiplies each weight by a per-kind noise
/// drift so a species gathers in patches, and places the strongest one.
/// Warmth is read once per tile from the terrain temperature; rock is the
/// slope plus a coherent outcrop field (<see cref="RockinessAt"/>).
/// </summary>
public static class SeabedFlora
{
    /// <summary>The size of a tile this scatterer fills.</summary>
    public const float TileSize = 32f;

    /// <summary>
    /// How far a grid reaches past its tile, and how far apart the candidate
    /// cells sit.
    /// </summary>
    public const float Radius = 56f,
                       CellSize = 1.8f;

    /// <summary>Below this quality density a tile gets no flora at all.</summary>
    public const float MinQuality = 0.6f;

    /// <summary>The most instances one tile places.</summary>
    public const int HardCap = 2400;

    /// <summary>The shallow edge: nothing grows in water shallower than this.</summary>
    public const float MinDepth = 0.6f;

    /// <summary>
    /// How much roof there must be above the ground. A kelp bed poking above
    /// the surface is nonsense, even for a fraction of a second in a swell.
    /// </summary>
    public const float Headroom = 0.6f;

    /// <summary>How many kinds there are.</summary>
    public const int KindCount = 9;

    /// <summary>The mesh index of the first kind.</summary>
    private const int FirstMesh = 39;

    /// <summary>Floats per placed instance in a group buffer.</summary>
    private const int Stride = 20;

    /// <summary>Whether the kind grows upward and so has to fit below the surface.</summary>
    public static bool StandsUp(Kind kind) =>
        kind is Kind.Eelgrass or Kind.Wrack or Kind.Kelp or Kind.BrainCoral or Kind.BranchCoral or Kind.SeaFan;

    /// <summary>
    /// Kinds map onto a contiguous block of mesh indices, FirstMesh plus the enum value; Kelp (2)
    /// becomes 41. MeshOf subtracts FirstMesh again, so the two must stay in step.
    /// </summary>
    public static int MeshIndexOf(Kind kind) => FirstMesh + (int)kind;

    // --- The sheet ------------------------------------------------------
    //
    // Sixteen cells of 32px on a 128px sheet, one flat colour each. Every mesh
    // vertex samples the centre of its cell.

    private const int QuadPx = 32, Quads = 4;

    /// <summary>
    /// UV points at the centre of each palette cell, given as column then row. Every mesh vertex of
    /// a part uses one of these, so a part takes the flat colour that BuildPalette paints into that
    /// cell.
    /// </summary>
    private static readonly Vector2 EelGreen = Cell(0, 0), EelOld = Cell(1, 0),
        WrackOlive = Cell(2, 0), WrackBladder = Cell(3, 0),
        KelpBlade = Cell(0, 1), KelpStipe = Cell(1, 1),
        MusselShell = Cell(2, 1), Stone = Cell(3, 1),
        Coralline = Cell(0, 2), Barnacle = Cell(1, 2),
        BrainTop = Cell(2, 2), BrainGroove = Cell(3, 2),
        BranchPink = Cell(0, 3), BranchTip = Cell(1, 3),
        FanPurple = Cell(2, 3), StarOrange = Cell(3, 3);

    /// <summary>
    /// Cell(2, 1) gives ((2 + 0.5) / 4, (1 + 0.5) / 4) = (0.625, 0.375). Sampling the centre keeps
    /// filtering inside the 32px block.
    /// </summary>
    private static Vector2 Cell(int column, int row) =>
        new((column + 0.5f) / Quads, (row + 0.5f) / Quads);

    /// <summary>
    /// Null until Palette is first read, and again after Reload.
    /// </summary>
    private static Texture2D? _palette;

    /// <summary>The sheet, 128px, mipmapped.</summary>
    public static Texture2D Palette => _palette ??= BuildPalette();

    /// <summary>The flora table. Member meshes are built on first use and then kept.</summary>
    public static Mesh MeshOf(int meshIndex)
    {
        // Valid input is 39 to 47. Any other value gives an index outside the nine-entry cache,
        // and the array access throws before a mesh is built.
        int kind = meshIndex - FirstMesh;
        // The ??= stores the new mesh in the cache, so each kind is built once until Reload. The
        // discard arm is reached only by Starfish, because every other kind is listed.
        return _meshes[kind] ??= (Kind)kind switch
        {
            Kind.Eelgrass => BuildEelgrass(),
            Kind.Wrack => BuildWrack(),
            Kind.Kelp => BuildKelp(),
            Kind.Mussels => BuildMussels(),
            Kind.Stones => BuildStones(),
            Kind.BrainCoral => BuildBrainCoral(),
            Kind.BranchCoral => BuildBranchCoral(),
            Kind.SeaFan => BuildSeaFan(),
            _ => BuildStarfish(),
        };
    }

    /// <summary>
    /// One slot per kind, Starfish being the last value, so nine slots. Entries stay null until
    /// MeshOf fills them.
    /// </summary>
    private static readonly Mesh[] _meshes = new Mesh[(int)Kind.Starfish + 1];

    /// <summary>
    /// Drop the sheet and the member meshes; both are rebuilt on next use.
    /// </summary>
    public static void Reload()
    {
        _palette = null;
        // Clearing only nulls the cached references. Meshes or textures already handed to callers
        // stay as they are; only later calls get rebuilt objects.
        Array.Clear(_meshes);
    }

    // --- Where things grow ----------------------------------------------

    /// <summary>0..1: steep slopes and outcrops are rock, the rest is soft bottom.</summary>
    public static float RockinessAt(int seed, float x, float z, float slope)
    {
        // Outcrops come from simplex noise at a 38-unit scale with its own seed offset. Noise up
        // to 0.2 gives no outcrop and noise from 0.5 gives full rock.
        float outcrop = Smooth(0.2f, 0.5f, TerrainNoise.Simplex(seed + 6151, x / 38f, z / 38f));
        // Whichever is larger wins, so steep ground is rock even with no outcrop. At a 15 degree
        // slope t = 6/11 ≈ 0.545, and the slope ramp gives about 0.57.
        return Math.Max(Smooth(9f, 20f, slope), outcrop);
    }

    /// <summary>Writes one weight per kind, indexed by <see cref="Kind"/>.</summary>
    public static void Suitability(float depth, float rock, float warmth, Span<float> into)
    {
        // The span must hold at least KindCount entries. All nine are overwritten on every call,
        // so Build can reuse one buffer without clearing it. Example with depth 3, rock 0 and
        // warmth 0.2: eelgrass 0.875, mussels 0.1125, stones 0.15, starfish 0.22. Wrack and kelp
        // get 0 because rock is 0, and corals and sea fans get 0 because warmth is below 0.45.
        float soft = 1f - rock;
        // cold is 1 at warmth up to 0.35 and 0 from 0.8. Wrack keeps a quarter of its weight in
        // warm water, while kelp drops to zero.
        float cold = 1f - Smooth(0.35f, 0.8f, warmth);
        // Ramps from 0 at MinDepth to 1 at depth 1. Kelp and sea fans leave it out because their
        // own depth ramps only start at 2.4 and 3.
        float submerged = Smooth(MinDepth, 1f, depth);
        // Soft bottom is squared, so rock 0.5 already cuts eelgrass to a quarter. It fades out
        // between depth 5 and 9, and cold water trims it to at least 0.75 of full.
        into[(int)Kind.Eelgrass] = submerged * soft * soft * Smooth(0.6f, 1.6f, depth) * (1f - Smooth(5f, 9f, depth))
            * (0.75f + 0.25f * Smooth(0f, 0.4f, warmth));
        into[(int)Kind.Wrack] = submerged * rock * (1f - Smooth(2.5f, 5f, depth)) * (0.25f + 0.75f * cold);
        into[(int)Kind.Kelp] = rock * Smooth(2.4f, 4f, depth) * (1f - Smooth(16f, 26f, depth)) * cold * 1.1f;
        // Mussels keep a quarter of their weight on soft ground, and the 0.45 factor holds them
        // below the plants.
        into[(int)Kind.Mussels] = submerged * (0.25f + 0.75f * rock) * (1f - Smooth(4f, 8f, depth)) * 0.45f;
        into[(int)Kind.Stones] = submerged * (0.15f * soft + 0.6f * rock);
        // Corals and sea fans all scale by this ramp, so at warmth up to 0.45 they score zero.
        float tropical = Smooth(0.45f, 0.85f, warmth);
        // The 1.5 and 1.35 factors raise coral weights above 1 in warm, rocky water. A coral there
        // can outscore kinds whose weights stay at or below 1.
        into[(int)Kind.BranchCoral] = submerged * tropical * (0.2f + 0.8f * rock) * Smooth(0.9f, 1.6f, depth)
            * (1f - Smooth(7f, 12f, depth)) * 1.5f;
        into[(int)Kind.BrainCoral] = submerged * tropical * (0.3f + 0.7f * rock) * Smooth(1.2f, 2.5f, depth)
            * (1f - Smooth(12f, 18f, depth)) * 1.35f;
        into[(int)Kind.SeaFan] = tropical * rock * Smooth(3f, 5f, depth) * (1f - Smooth(18f, 26f, depth));
        // Starfish ignore rock and warmth and keep a small constant share at any depth shallower
        // than 12.
        into[(int)Kind.Starfish] = submerged * (1f - Smooth(12f, 20f, depth)) * 0.22f;
    }

    /// <summary>0..1: a per-kind noise field that gathers each kind into patches.</summary>
    public static float DriftOf(int seed, Kind kind, float x, float z)
    {
        // A larger scale stretches the noise, so patches get wider: kelp beds at 20 units, mussel
        // clumps at 6. Wrack is the only unlisted kind and takes 10.
        float scale = kind switch
        {
            Kind.Eelgrass => 16f,
            Kind.Kelp => 20f,
            Kind.Mussels => 6f,
            Kind.Stones => 9f,
            Kind.BrainCoral => 8f,
            Kind.BranchCoral => 7f,
            Kind.SeaFan => 12f,
            Kind.Starfish => 5f,
            _ => 10f,
        };
        // The per-kind seed offset of 7907 times the enum value gives every kind its own field.
        // Patches of different kinds therefore overlap independently.
        float noise = TerrainNoise.Simplex(seed + 8111 + (int)kind * 7907, x / scale, z / scale);
        // Noise at or below -0.25 gives 0, so that kind scores nothing there. From 0.4 it gives 1,
        // leaving the full weight.
        return Smooth(-0.25f, 0.4f, noise);
    }

    /// <summary>Scatters the flora of one tile.</summary>
    public static PropTileData Build(TerrainSurface surface, Rect2 area, float qualityDensity)
    {
        // qualityDensity is also the per-cell keep threshold further down, so a higher value keeps
        // more cells.
        if (qualityDensity < MinQuality)
            return PropTileData.Empty;

        int seed = surface.Field.Seed.Value;
        TerrainField field = surface.Field;
        float x0 = (float)area.Position.X;
        float z0 = (float)area.Position.Y;
        float x1 = (float)area.End.X;
        float z1 = (float)area.End.Y;
        float midX = (x0 + x1) * 0.5f;
        float midZ = (z0 + z1) * 0.5f;

        // A tile that is dry at every corner and in the middle has no seabed.
        if (surface.Height(x0, z0) > 3f && surface.Height(x1, z0) > 3f && surface.Height(x0, z1) > 3f
            && surface.Height(x1, z1) > 3f && surface.Height(midX, midZ) > 3f)
            return PropTileData.Empty;

        // Every cell of the tile shares this one warmth value sampled at the tile centre.
        // Warmth-driven kinds can therefore change in a step from one tile to the next.
        float warmth = WaterSystem.WarmthForTemperature(field.Sample(midX, midZ).Temperature);
        // One nine-float scratch buffer on the stack, refilled by Suitability for each cell.
        Span<float> weights = stackalloc float[KindCount];
        // A 32-unit tile spans 18 or 19 world cells, depending on where it starts. The count is
        // never less than one.
        int columns = Math.Max(1, Mathf.FloorToInt(area.End.X / CellSize) - Mathf.FloorToInt(area.Position.X / CellSize) + 1);
        // The grid is aligned to world multiples of CellSize, not to the tile. Neighbouring tiles
        // can both visit a border column, but the HasPoint test later keeps each jittered point
        // only in the tile that contains it.
        int rows = Math.Max(1, Mathf.FloorToInt(area.End.Y / CellSize) - Mathf.FloorToInt(area.Position.Y / CellSize) + 1);
        // These are world cell indices, and they key every hash roll. A cell's jitter and rolls
        // depend on seed and cell alone, not on which tile builds it.
        int firstColumn = Mathf.FloorToInt(area.Position.X / CellSize);
        int firstRow = Mathf.FloorToInt(area.Position.Y / CellSize);
        // Both maps are keyed by mesh index. lists gathers instance records, and bounds tracks the
        // lowest and highest Y those instances reach.
        var lists = new Dictionary<int, List<float>>();
        var bounds = new Dictionary<int, (float, float)>();
        // Counts only instances Place accepted. Both loops stop once HardCap is reached.
        int placed = 0;

        for (int row = 0; row < rows && placed < HardCap; row++)
        {
            int cz = firstRow + row;
            for (int column = 0; column < columns && placed < HardCap; column++)
            {
                int cx = firstColumn + column;
                // Each cell gets one point jittered inside it. With cx 5 and a roll of 0.5, x =
                // 5.5 × 1.8 = 9.9.
                float x = (cx + Unit(seed, cx, cz, 1200)) * CellSize;
                float z = (cz + Unit(seed, cx, cz, 1201)) * CellSize;
                // Channels 1200 to 1205 are separate rolls for the same cell: x jitter, z jitter,
                // keep roll, placement roll, yaw and size.
                if (!area.HasPoint(new Vector2(x, z)) || Unit(seed, cx, cz, 1202) >= qualityDensity)
                    continue;

                float ground = surface.Height(x, z);
                // Depth is the negated ground height, so height 0 is treated as the surface;
                // ground at -3 means depth 3.
                float depth = -ground;
                // Points are dropped where the water is shallower than MinDepth, where the field
                // reports a positive water bed value, or where the overlay shows damage.
                if (depth < MinDepth || field.WaterBed(x, z) > 0f || surface.Overlay.DamageAt(x, z) > 0f)
                    continue;

                float slope = surface.SlopeDegrees(x, z);
                // Slopes of 42 degrees or more take nothing, although rockiness already saturates
                // at 20.
                if (slope >= 42f)
                    continue;

                Suitability(depth, RockinessAt(seed, x, z, slope), warmth, weights);
                int best = -1;
                float bestScore = 0f;
                // Keeps the kind with the highest weight times drift. Weights of 0.02 or less skip
                // the noise lookup. Only a strictly higher score replaces the leader, so on a tie
                // the lower enum value wins. If every score is 0, best stays -1.
                for (int kind = 0; kind < KindCount; kind++)
                {
                    if (weights[kind] <= 0.02f)
                        continue;
                    float score = weights[kind] * DriftOf(seed, (Kind)kind, x, z);
                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = kind;
                    }
                }

                // The chance of placing is three times the best score, capped at 0.92: a score of
                // 0.1 places with chance 0.3. Scores from about 0.307 reach the cap. Place runs
                // only after the roll passes, and it can still refuse.
                if (best >= 0
                    && Unit(seed, cx, cz, 1203) < Math.Min(0.92f, bestScore * 3f)
                    && Place((Kind)best, surface, x, z, ground, depth,
                        Unit(seed, cx, cz, 1204), Unit(seed, cx, cz, 1205), lists, bounds))
                    placed++;
            }
        }

        if (placed == 0)
            return PropTileData.Empty;

        // Each mesh index becomes one group. Count is the buffer length divided by Stride, so
        // Place must always add exactly Stride floats.
        var groups = new List<PropGroup>(lists.Count);
        foreach (var (meshIndex, buffer) in lists)
        {
            var (minY, maxY) = bounds[meshIndex];
            groups.Add(new PropGroup
            {
                MeshIndex = meshIndex,
                Buffer = buffer.ToArray(),
                Count = buffer.Count / Stride,
                MinY = minY,
                MaxY = maxY,
            });
        }
        return new PropTileData { Groups = groups };
    }

    private static bool Place(Kind kind, TerrainSurface surface, float x, float z, float ground, float depth,
        float yawUnit, float sizeUnit, Dictionary<int, List<float>> lists, Dictionary<int, (float, float)> bounds)
    {
        int meshIndex = MeshIndexOf(kind);
        // Scale range per kind. The discard arm belongs to Stones, the one kind not listed.
        var (minSize, maxSize) = kind switch
        {
            Kind.Eelgrass => (0.7f, 1.3f),
            Kind.Wrack => (0.8f, 1.5f),
            Kind.Kelp => (0.8f, 1.7f),
            Kind.Mussels => (0.8f, 1.5f),
            Kind.BrainCoral => (0.9f, 2.4f),
            Kind.BranchCoral => (1.1f, 2.2f),
            Kind.SeaFan => (0.7f, 1.5f),
            Kind.Starfish => (0.8f, 1.4f),
            _ => (0.7f, 1.6f),
        };
        // sizeUnit also sets the tone below, so larger instances come out brighter.
        float size = Mathf.Lerp(minSize, maxSize, sizeUnit);
        // fit is the scale at which the mesh height from PropMaterial.HeightOf reaches depth minus
        // Headroom. For a mesh height of 1.2 at depth 3, fit = (3 - 0.6) / 1.2 = 2.
        float fit = (depth - Headroom) / PropMaterial.HeightOf(meshIndex);
        if (StandsUp(kind))
        {
            // Only upright kinds shrink to fit. At depth 1.5, with that same 1.2 height, kelp
            // drops to 0.75. At depth 1 the fit of 0.33 is below 0.6 × 0.8 = 0.48, so the cell is
            // rejected.
            size = Math.Min(size, fit);
            if (size < minSize * 0.6f)
                return false;
        }

        // Ground normal from height differences half a unit along x and z. Flat ground gives (0,
        // 0.5, 0), which normalizes to straight up.
        Vector3 normal = new Vector3(ground - surface.Height(x + 0.5f, z), 0.5f, ground - surface.Height(x, z + 0.5f)).Normalized();
        bool hugsGround = kind is Kind.Mussels or Kind.Stones or Kind.BrainCoral or Kind.Starfish;
        // Encrusters, brain coral and starfish lie along the full ground normal. Everything else
        // uses the halfway direction between world up and the normal, so it leans about half as
        // far.
        Vector3 up = hugsGround ? normal : (Vector3.Up + normal).Normalized();
        // Applied right to left: uniform scale, then a yaw about local up, then the shortest
        // rotation carrying world up onto up.
        Basis basis = new Basis(new Quaternion(Vector3.Up, up))
            * new Basis(Vector3.Up, yawUnit * MathF.Tau)
            * Basis.FromScale(new Vector3(size, size, size));

        // Sink a leaning instance a little so its foot stays in the ground.
        float lean = MathF.Sqrt(Math.Max(0f, 1f - (float)(up.Y * up.Y))) / Math.Max((float)up.Y, 0.2f);
        float baseY = ground - size * (0.02f + 0.1f * lean);

        float tone = Mathf.Lerp(0.85f, 1.12f, sizeUnit);
        // A small warm-to-cool shift between -0.06 and just under 0.06. It raises red and lowers
        // blue by the same fraction, taken from the yaw roll.
        float shift = (Fraction(yawUnit * 5f) - 0.5f) * 0.12f;
        float red = tone * (1f + shift);
        float green = tone;
        float blue = tone * (1f - shift);
        // The colourful kinds drop that shift and take one of four tints instead. The tint comes
        // from a faster multiple of the same yaw roll, so it varies separately from the facing.
        if (kind is Kind.BrainCoral or Kind.BranchCoral or Kind.SeaFan or Kind.Starfish)
        {
            var (r, g, b) = (int)(Fraction(yawUnit * 13f) * 4f) switch
            {
                0 => (1.12f, 0.86f, 0.92f),
                1 => (0.86f, 1f, 1.14f),
                2 => (1.14f, 1.04f, 0.78f),
                _ => (1f, 1f, 1f),
            };
            red = tone * r;
            green = tone * g;
            blue = tone * b;
        }

        // The first instance of a mesh creates its buffer. Its bounds start at (MaxValue,
        // MinValue), so the first real min and max replace them.
        if (!lists.TryGetValue(meshIndex, out var buffer))
        {
            buffer = new List<float>(512);
            lists[meshIndex] = buffer;
            bounds[meshIndex] = (float.MaxValue, float.MinValue);
        }

        // Record layout: three basis rows, each followed by one translation component (x, baseY,
        // z), forming a 3x4 row-major transform. Next come RGB with alpha 1, then size, sizeUnit
        // and two zero slots, 20 floats matching Stride.
        buffer.Add((float)basis.Row0.X);
        buffer.Add((float)basis.Row0.Y);
        buffer.Add((float)basis.Row0.Z);
        buffer.Add(x);
        buffer.Add((float)basis.Row1.X);
        buffer.Add((float)basis.Row1.Y);
        buffer.Add((float)basis.Row1.Z);
        buffer.Add(baseY);
        buffer.Add((float)basis.Row2.X);
        buffer.Add((float)basis.Row2.Y);
        buffer.Add((float)basis.Row2.Z);
        buffer.Add(z);
        buffer.Add(red);
        buffer.Add(green);
        buffer.Add(blue);
        buffer.Add(1f);
        buffer.Add(size);
        buffer.Add(sizeUnit);
        buffer.Add(0f);
        buffer.Add(0f);

        var (low, high) = bounds[meshIndex];
        // tilt is 1 - up.Y: 0 when upright, 0.2 at up.Y = 0.8. The bounds widen by size × tilt
        // below the base and above the scaled mesh height.
        float tilt = (float)(1d - up.Y);
        bounds[meshIndex] = (Math.Min(low, baseY - size * tilt),
            Math.Max(high, baseY + size * (PropMaterial.HeightOf(meshIndex) + tilt)));
        return true;
    }

    /// <summary>
    /// Always in [0, 1), negative input included: -0.3 gives 0.7.
    /// </summary>
    private static float Fraction(float value) => value - MathF.Floor(value);

    /// <summary>
    /// The roll takes only the world seed, the cell coordinates and a channel number, so the tile
    /// being built has no effect on it.
    /// </summary>
    private static float Unit(int seed, int x, int z, int channel) =>
        WorldSeed.ToUnit(WorldSeed.Hash(seed, x, z, channel));

    private static float Smooth(float from, float to, float value)
    {
        // Smoothstep: 0 at or below from, 1 at or above to. Smooth(0.2, 0.5, 0.35) gives t = 0.5
        // and returns 0.5. Every call here passes from below to.
        float t = Math.Clamp((value - from) / (to - from), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    // --- Building the sheet and the meshes ------------------------------

    private static Texture2D BuildPalette()
    {
        // A 128px RGBA8 image with mipmap storage. All sixteen Paint calls cover distinct cells,
        // so the fill colour is overwritten everywhere.
        Image image = Image.CreateEmpty(Quads * QuadPx, Quads * QuadPx, true, Image.Format.Rgba8);
        image.Fill(new Color(0.3f, 0.3f, 0.2f, 1f));

        void Paint(Vector2 cell, Color colour)
        {
            // Recovers the cell from its centre UV: 0.625 × 4 = 2.5, truncated to column 2.
            int column = (int)(cell.X * Quads);
            int row = (int)(cell.Y * Quads);
            for (int py = 0; py < QuadPx; py++)
            {
                for (int px = 0; px < QuadPx; px++)
                    image.SetPixel(column * QuadPx + px, row * QuadPx + py, colour);
            }
        }

        Paint(EelGreen, new Color(0.22f, 0.4f, 0.15f, 1f));
        Paint(EelOld, new Color(0.4f, 0.4f, 0.19f, 1f));
        Paint(WrackOlive, new Color(0.4f, 0.33f, 0.12f, 1f));
        Paint(WrackBladder, new Color(0.5f, 0.4f, 0.15f, 1f));
        Paint(KelpBlade, new Color(0.45f, 0.32f, 0.12f, 1f));
        Paint(KelpStipe, new Color(0.32f, 0.23f, 0.1f, 1f));
        Paint(MusselShell, new Color(0.11f, 0.12f, 0.18f, 1f));
        Paint(Stone, new Color(0.4f, 0.39f, 0.36f, 1f));
        Paint(Coralline, new Color(0.66f, 0.44f, 0.48f, 1f));
        Paint(Barnacle, new Color(0.72f, 0.7f, 0.64f, 1f));
        Paint(BrainTop, new Color(0.8f, 0.62f, 0.26f, 1f));
        Paint(BrainGroove, new Color(0.52f, 0.38f, 0.18f, 1f));
        Paint(BranchPink, new Color(0.88f, 0.42f, 0.56f, 1f));
        Paint(BranchTip, new Color(0.95f, 0.78f, 0.7f, 1f));
        Paint(FanPurple, new Color(0.62f, 0.2f, 0.58f, 1f));
        Paint(StarOrange, new Color(0.84f, 0.42f, 0.16f, 1f));
        image.GenerateMipmaps(false);
        return ImageTexture.CreateFromImage(image);
    }

    private static Mesh BuildEelgrass()
    {
        // Every builder starts its Rng from a fixed seed, so its mesh comes out the same after
        // each Reload.
        SurfaceTool st = Begin();
        var rng = new Rng(101u);
        for (int i = 0; i < 20; i++)
        {
            float angle = rng.Next() * MathF.Tau;
            // The square root spreads the 20 blade roots evenly over a disc of radius 0.25 instead
            // of crowding them at the centre. About a quarter of the blades take the older colour.
            float reach = MathF.Sqrt(rng.Next()) * 0.25f;
            var root = new Vector3(MathF.Cos(angle) * reach, 0f, MathF.Sin(angle) * reach);
            float length = 0.45f + rng.Next() * 0.45f;
            float bend = 0.15f + rng.Next() * 0.35f;
            float heading = rng.Next() * MathF.Tau;
            Ribbon(st, root, heading, length, bend, 0.032f, 0.022f, 3, rng.Next() < 0.25f ? EelOld : EelGreen);
        }
        return st.Commit();
    }

    private static Mesh BuildWrack()
    {
        SurfaceTool st = Begin();
        var rng = new Rng(103u);
        for (int i = 0; i < 8; i++)
        {
            // Eight fronds spaced around the circle, each jittered by up to 0.5 rad. Each forks at
            // its end into two shorter ribbons 0.45 rad to either side, with a bladder bead at the
            // fork.
            float heading = i / 8f * MathF.Tau + rng.Next() * 0.5f;
            var root = new Vector3((rng.Next() - 0.5f) * 0.08f, 0f, (rng.Next() - 0.5f) * 0.08f);
            float length = 0.22f + rng.Next() * 0.15f;
            Vector3 fork = Ribbon(st, root, heading, length, 0.45f, 0.045f, 0.035f, 2, WrackOlive);
            Ribbon(st, fork, heading + 0.45f, length * 0.6f, 0.3f, 0.035f, 0.02f, 2, WrackOlive);
            Ribbon(st, fork, heading - 0.45f, length * 0.6f, 0.3f, 0.035f, 0.02f, 2, WrackOlive);
            Bead(st, fork + new Vector3(0f, 0.01f, 0f), 0.018f, WrackBladder);
        }
        return st.Commit();
    }

    private static Mesh BuildKelp()
    {
        SurfaceTool st = Begin();
        var rng = new Rng(107u);
        for (int i = 0; i < 3; i++)
        {
            float angle = i / 3f * MathF.Tau + rng.Next();
            var root = new Vector3(MathF.Cos(angle) * 0.22f, 0f, MathF.Sin(angle) * 0.22f);
            // Each of the three stipes is 0.2 shorter than the one before, so the cluster is
            // uneven in height.
            float length = 0.9f + rng.Next() * 0.35f - i * 0.2f;
            float heading = rng.Next() * MathF.Tau;
            Bead(st, root + new Vector3(0f, 0.03f, 0f), 0.05f, KelpStipe);
            // Two ribbons crossed at 90 degrees make the stipe visible from every side. Only the
            // first one's end point anchors the blades.
            Vector3 top = Ribbon(st, root, heading, length, 0.08f, 0.03f, 0.025f, 3, KelpStipe);
            Ribbon(st, root, heading + MathF.PI / 2f, length, 0.08f, 0.03f, 0.025f, 3, KelpStipe);
            for (int blade = 0; blade < 4; blade++)
            {
                // The four blades fan from -0.6 to +0.6 rad around the stipe heading.
                float bladeHeading = heading + (blade - 1.5f) * 0.4f;
                float bladeLength = 0.7f + rng.Next() * 0.35f - i * 0.12f;
                Ribbon(st, top, bladeHeading, bladeLength, 0.55f + rng.Next() * 0.3f, 0.14f, 0.07f, 3, KelpBlade);
            }
        }
        return st.Commit();
    }

    private static Mesh BuildMussels()
    {
        SurfaceTool st = Begin();
        var rng = new Rng(109u);
        for (int i = 0; i < 12; i++)
        {
            float angle = rng.Next() * MathF.Tau;
            // Twelve shells on a disc of radius 0.22, each with its own yaw and tilt, then four
            // barnacle beads scattered over a 0.3 square.
            float reach = MathF.Sqrt(rng.Next()) * 0.22f;
            var at = new Vector3(MathF.Cos(angle) * reach, 0.015f, MathF.Sin(angle) * reach);
            float yaw = rng.Next() * MathF.Tau;
            float length = 0.045f + rng.Next() * 0.025f;
            Shell(st, at, yaw, length, length * 0.45f, length * 0.35f, 0.3f + rng.Next() * 0.6f, MusselShell);
        }
        for (int i = 0; i < 4; i++)
            Bead(st, new Vector3((rng.Next() - 0.5f) * 0.3f, 0.012f, (rng.Next() - 0.5f) * 0.3f), 0.012f, Barnacle);
        return st.Commit();
    }

    private static Mesh BuildStones()
    {
        SurfaceTool st = Begin();
        var rng = new Rng(113u);
        for (int i = 0; i < 4; i++)
        {
            var centre = new Vector3((rng.Next() - 0.5f) * 0.9f, 0f, (rng.Next() - 0.5f) * 0.9f);
            // The product of two rolls leans toward small values, so most stones are near the 0.07
            // minimum and few reach 0.25.
            float size = 0.07f + rng.Next() * rng.Next() * 0.18f;
            var radii = new Vector3(size * (0.9f + rng.Next() * 0.4f), size * (0.55f + rng.Next() * 0.3f),
                size * (0.9f + rng.Next() * 0.3f));
            // The centre is lifted by 0.3 of the vertical radius while Blob's lower ring sits 0.35
            // below it. Each stone's base therefore sinks slightly below zero. About 60% get a
            // coralline top.
            Blob(st, centre + Vector3.Up * (radii.Y * 0.3f), radii, rng, rng.Next() < 0.6f ? Coralline : Barnacle, Stone);
        }
        return st.Commit();
    }

    private static Mesh BuildBrainCoral()
    {
        SurfaceTool st = Begin();
        var rng = new Rng(127u);
        // A large dome with a smaller one beside it, both built by Dome with the shared Rng.
        Dome(st, new Vector3(0f, 0f, 0f), 0.32f, 0.3f, rng);
        Dome(st, new Vector3(0.36f, 0f, 0.1f), 0.15f, 0.13f, rng);
        return st.Commit();
    }

    private static Mesh BuildBranchCoral()
    {
        SurfaceTool st = Begin();
        var rng = new Rng(131u);
        for (int i = 0; i < 8; i++)
        {
            float angle = i / 8f * MathF.Tau + rng.Next() * 0.5f;
            var outward = new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle));
            Vector3 root = outward * (0.04f + rng.Next() * 0.08f);
            float length = 0.22f + rng.Next() * 0.14f;
            // Each branch rises mostly upward and leans outward by a random amount. It kinks at a
            // joint 55% along, and the tip part uses the paler colour.
            Vector3 direction = (Vector3.Up * 1.2f + outward * (0.4f + rng.Next() * 0.5f)).Normalized();
            Vector3 joint = root + direction * length * 0.55f;
            Vector3 tip = root + direction * length;
            Branch(st, root, joint, 0.034f, 0.026f, BranchPink);
            Branch(st, joint, tip, 0.026f, 0.014f, BranchTip);
            // Every even branch, four of the eight, grows a side twig from its joint, turned
            // sideways around the trunk.
            if (i % 2 == 0)
            {
                Vector3 side = (direction + new Vector3(-outward.Z, 0f, outward.X) * 0.7f).Normalized();
                Branch(st, joint, joint + side * length * 0.45f, 0.02f, 0.012f, BranchTip);
            }
        }
        return st.Commit();
    }

    private static Mesh BuildSeaFan()
    {
        SurfaceTool st = Begin();
        var rng = new Rng(137u);
        for (int i = 0; i < 2; i++)
        {
            float angle = i * 0.9f + rng.Next() * 0.4f;
            var across = new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle));
            var root = new Vector3(i * 0.18f, 0f, (rng.Next() - 0.5f) * 0.15f);
            // Two fans, the second shorter by 0.15 and turned further. Each has a short stalk up
            // to a hub, then a fan of triangles from the hub.
            float height = 0.55f - i * 0.15f + rng.Next() * 0.1f;
            float width = height * 0.85f;
            Vector3 hub = root + Vector3.Up * height * 0.15f;
            Branch(st, root, hub, 0.02f, 0.016f, FanPurple);
            Vector3 previous = default;
            for (int k = 0; k <= 8; k++)
            {
                // Nine rim points span ±1.25 rad from vertical, giving eight triangles. The value
                // of previous is first read at k = 1, after the first rim point has set it.
                float spread = Mathf.Lerp(-1.25f, 1.25f, k / 8f);
                float reach = 0.8f + rng.Next() * 0.25f;
                Vector3 rim = hub + (Vector3.Up * MathF.Cos(spread) * (height * 0.85f)
                    + across * MathF.Sin(spread) * width * 0.6f) * reach;
                if (k > 0)
                    Tri(st, hub, previous, rim, FanPurple, 0.3f);
                previous = rim;
            }
        }
        return st.Commit();
    }

    private static Mesh BuildStarfish()
    {
        SurfaceTool st = Begin();
        var rng = new Rng(139u);
        for (int i = 0; i < 2; i++)
        {
            var centre = new Vector3(i * 0.22f, 0f, i * 0.1f);
            // Two stars, a larger one at the origin and a smaller one offset beside it.
            float arm = i == 0 ? 0.1f : 0.07f;
            float turn = rng.Next() * MathF.Tau;
            Vector3 top = centre + Vector3.Up * arm * 0.3f;
            Vector3 below = centre - Vector3.Up * 0.1f;
            for (int a = 0; a < 5; a++)
            {
                float heading = turn + a * MathF.Tau / 5f;
                var along = new Vector3(MathF.Cos(heading), 0f, MathF.Sin(heading));
                var side = new Vector3(-along.Z, 0f, along.X);
                Vector3 tip = centre + along * arm + Vector3.Up * arm * 0.05f;
                Vector3 ridge = centre + along * arm * 0.5f + Vector3.Up * arm * 0.2f;
                Vector3 left = centre + along * arm * 0.25f + side * arm * 0.22f;
                Vector3 right = centre + along * arm * 0.25f - side * arm * 0.22f;
                // Each arm is four faces around a raised ridge point. The point below the centre
                // serves as the inside reference, so every face turns up and out.
                Solid(st, top, left, ridge, below, StarOrange);
                Solid(st, top, ridge, right, below, StarOrange);
                Solid(st, left, tip, ridge, below, StarOrange);
                Solid(st, ridge, tip, right, below, StarOrange);
            }
        }
        return st.Commit();
    }

    private static void Dome(SurfaceTool st, Vector3 at, float radius, float height, Rng rng)
    {
        // Three rings at 0, 0.5 and 0.85 of the height, narrowing to half the radius. Each ring is
        // rotated half a step from the one below. The jitter scales all three coordinates, so the
        // surface wobbles in and out as well as up.
        float[] rise = { 0f, 0.5f, 0.85f };
        float[] spread = { 1f, 0.88f, 0.5f };
        var rings = new Vector3[rise.Length][];
        for (int r = 0; r < rise.Length; r++)
        {
            rings[r] = new Vector3[8];
            for (int s = 0; s < 8; s++)
            {
                float angle = (s + r * 0.5f) / 8f * MathF.Tau;
                float jitter = 1f + (rng.Next() - 0.5f) * 0.18f;
                rings[r][s] = at + new Vector3(MathF.Cos(angle) * radius * spread[r] * jitter,
                    height * rise[r] * jitter,
                    MathF.Sin(angle) * radius * spread[r] * jitter);
            }
        }

        Vector3 inside = at + Vector3.Up * height * 0.2f;
        Vector3 crown = at + Vector3.Up * height;
        // The lower band uses the groove colour and the upper band the top colour. The last ring
        // then closes in a fan to the crown. The inside point at 0.2 height orients every face
        // outward.
        for (int r = 0; r < rings.Length - 1; r++)
        {
            Vector2 uv = r == 0 ? BrainGroove : BrainTop;
            for (int s = 0; s < 8; s++)
            {
                int next = (s + 1) % 8;
                Solid(st, rings[r][s], rings[r][next], rings[r + 1][next], inside, uv);
                Solid(st, rings[r][s], rings[r + 1][next], rings[r + 1][s], inside, uv);
            }
        }

        int last = rings.Length - 1;
        for (int s = 0; s < 8; s++)
            Solid(st, rings[last][s], rings[last][(s + 1) % 8], crown, inside, BrainTop);
    }

    private static void Branch(SurfaceTool st, Vector3 from, Vector3 to, float baseRadius, float tipRadius, Vector2 uv)
    {
        Vector3 axis = (to - from).Normalized();
        // Crossing with up degenerates when the axis is near vertical, so world right serves as
        // the first side direction there.
        Vector3 side = Math.Abs(axis.Y) > 0.95f ? Vector3.Right : axis.Cross(Vector3.Up).Normalized();
        Vector3 other = side.Cross(axis).Normalized();
        var bottom = new Vector3[3];
        var top = new Vector3[3];
        for (int i = 0; i < 3; i++)
        {
            float angle = i / 3f * MathF.Tau;
            Vector3 offset = side * MathF.Cos(angle) + other * MathF.Sin(angle);
            bottom[i] = from + offset * baseRadius;
            top[i] = to + offset * tipRadius;
        }

        Vector3 middle = (from + to) * 0.5f;
        // A three-sided prism from base radius to tip radius, closed by a point cap one tip radius
        // past the end. Each cap face is oriented from a point just behind the end.
        Vector3 cap = to + axis * tipRadius;
        for (int i = 0; i < 3; i++)
        {
            int next = (i + 1) % 3;
            Solid(st, bottom[i], bottom[next], top[next], middle, uv);
            Solid(st, bottom[i], top[next], top[i], middle, uv);
            Solid(st, top[i], top[next], cap, to - axis * 0.001f, uv);
        }
    }

    private static SurfaceTool Begin()
    {
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        return st;
    }

    /// <summary>A strip that leans over along its heading; returns where it ends.</summary>
    private static Vector3 Ribbon(SurfaceTool st, Vector3 from, float heading, float length, float bend,
        float baseWidth, float tipWidth, int segments, Vector2 uv)
    {
        var forward = new Vector3(MathF.Cos(heading), 0f, MathF.Sin(heading));
        var side = new Vector3(-forward.Z, 0f, forward.X);
        Vector3 at = from;
        float step = length / segments;
        for (int s = 0; s < segments; s++)
        {
            float t0 = (float)s / segments;
            float t1 = (float)(s + 1) / segments;
            // The lean grows with distance along the strip and equals bend at the end. With bend
            // 0.5 the last segment points 0.5 up and 0.7 forward before normalizing.
            float curl = bend * (t1 + t1 * t1) * 0.5f;
            Vector3 direction = (Vector3.Up * (1f - curl) + forward * curl * 1.4f).Normalized();
            Vector3 next = at + direction * step;
            float w0 = Mathf.Lerp(baseWidth, tipWidth, t0) * 0.5f;
            float w1 = Mathf.Lerp(baseWidth, tipWidth, t1) * 0.5f;
            // Width is halved to get the offset on each side, and it tapers from base to tip over
            // the segments.
            Quad(st, at - side * w0, at + side * w0, next + side * w1, next - side * w1, uv, 0.55f);
            at = next;
        }
        return at;
    }

    private static void Bead(SurfaceTool st, Vector3 at, float radius, Vector2 uv)
    {
        Vector3 top = at + Vector3.Up * radius;
        Vector3 bottom = at - Vector3.Up * radius;
        // Two crossed diamonds, one in the x plane and one in the z plane, give a small bead that
        // reads the same from most angles.
        Quad(st, bottom, at + new Vector3(radius, 0f, 0f), top, at - new Vector3(radius, 0f, 0f), uv, 0.3f);
        Quad(st, bottom, at + new Vector3(0f, 0f, radius), top, at - new Vector3(0f, 0f, radius), uv, 0.3f);
    }

    private static void Shell(SurfaceTool st, Vector3 at, float yaw, float length, float width, float height,
        float tilt, Vector2 uv)
    {
        // The tilt raises the long axis, and side and up are rebuilt from it. The shell is a
        // double pyramid: a front and back apex around four middle points.
        Vector3 forward = new Vector3(MathF.Cos(yaw), tilt * 0.4f, MathF.Sin(yaw)).Normalized();
        Vector3 side = forward.Cross(Vector3.Up).Normalized();
        Vector3 up = side.Cross(forward).Normalized();
        Vector3 front = at + forward * length * 0.5f;
        Vector3 back = at - forward * length * 0.5f;
        Vector3 left = at + side * width * 0.5f;
        Vector3 right = at - side * width * 0.5f;
        Vector3 top = at + up * height * 0.5f;
        Vector3 bottom = at - up * height * 0.3f;
        foreach (var (p, q) in new[] { (left, top), (top, right), (right, bottom), (bottom, left) })
        {
            Tri(st, back, p, q, uv, 0.3f);
            Tri(st, front, q, p, uv, 0.3f);
        }
    }

    private static void Blob(SurfaceTool st, Vector3 centre, Vector3 radii, Rng rng, Vector2 topUv, Vector2 sideUv)
    {
        float turn = rng.Next() * MathF.Tau;

        // Each corner draws its own jitter from the shared Rng. Changing the number or order of
        // Corner calls therefore changes every later stone.
        Vector3 Corner(float angle, float ring, float height)
        {
            float jitter = 1f + (rng.Next() - 0.5f) * 2f * 0.2f;
            return centre + new Vector3(MathF.Cos(angle + turn) * radii.X * ring * jitter,
                radii.Y * height,
                MathF.Sin(angle + turn) * radii.Z * ring * jitter);
        }

        Vector3 peak = centre + new Vector3(0f, radii.Y, 0f);
        var upper = new Vector3[5];
        var lower = new Vector3[5];
        for (int i = 0; i < 5; i++)
        {
            float angle = i / 5f * MathF.Tau;
            // The upper ring is narrower and turned 0.3 rad against the lower ring, so side faces
            // zigzag instead of lining up.
            upper[i] = Corner(angle + 0.3f, 0.8f, 0.55f);
            lower[i] = Corner(angle, 1f, -0.35f);
        }

        for (int i = 0; i < 5; i++)
        {
            int next = (i + 1) % 5;
            Solid(st, peak, upper[i], upper[next], centre, topUv);
            Solid(st, upper[i], lower[i], lower[next], centre, sideUv);
            Solid(st, upper[i], lower[next], upper[next], centre, sideUv);
        }
    }

    private static void Quad(SurfaceTool st, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector2 uv, float upBias)
    {
        Tri(st, a, b, c, uv, upBias);
        Tri(st, a, c, d, uv, upBias);
    }

    /// <summary>A thin, two-sided face: its normal faces up and leans further up by <paramref name="upBias"/>.</summary>
    private static void Tri(SurfaceTool st, Vector3 a, Vector3 b, Vector3 c, Vector2 uv, float upBias)
    {
        Vector3 normal = (b - a).Cross(c - a);
        // Near-zero-area triangles are skipped so normalizing never divides by zero.
        if (normal.LengthSquared() < 1e-14f)
            return;
        normal = normal.Normalized();
        if (normal.Y < 0)
            normal = -normal;
        // The normal is flipped to point upward, then pulled further toward world up by upBias.
        // Lighting on thin parts therefore follows up more than the face.
        Emit(st, a, b, c, normal.Lerp(Vector3.Up, upBias).Normalized(), uv);
    }

    /// <summary>A face of a closed body, turned to face away from <paramref name="inside"/>.</summary>
    private static void Solid(SurfaceTool st, Vector3 a, Vector3 b, Vector3 c, Vector3 inside, Vector2 uv)
    {
        Vector3 normal = (b - a).Cross(c - a);
        if (normal.LengthSquared() < 1e-14f)
            return;
        // If the face normal points toward the inside reference, swapping b and c together with
        // negating the normal turns the face outward. The winding stays consistent with the
        // normal.
        if (normal.Dot((a + b + c) / 3f - inside) < 0)
        {
            (b, c) = (c, b);
            normal = -normal;
        }
        Emit(st, a, b, c, normal.Normalized(), uv);
    }

    private static void Emit(SurfaceTool st, Vector3 a, Vector3 b, Vector3 c, Vector3 normal, Vector2 uv)
    {
        // Vertices go out as a, c, b. Under Godot's clockwise front-face winding, this makes the
        // side that (b - a) × (c - a) points to the front face.
        st.SetNormal(normal);
        st.SetUV(uv);
        st.AddVertex(a);
        st.SetNormal(normal);
        st.SetUV(uv);
        st.AddVertex(c);
        st.SetNormal(normal);
        st.SetUV(uv);
        st.AddVertex(b);
    }

    private sealed class Rng
    {
        private uint _state;

        public Rng(uint seed) => _state = seed * 2654435761u + 1;

        public float Next()
        {
            _state ^= _state << 13;
            _state ^= _state >> 17;
            _state ^= _state << 5;
            // A 32-bit xorshift step. The low 24 bits over 2^24 give a float in [0, 1) in steps of
            // 2^-24.
            return (_state & 0xFFFFFF) / (float)0x1000000;
        }
    }

    /// <summary>The kinds of seabed flora, in mesh order.</summary>
    public enum Kind
    {
        /// <summary>
        /// The explicit values are the indices for Suitability, the mesh cache and the drift seed
        /// offsets, and the offset from FirstMesh. KindCount must equal the number of values.
        /// </summary>
        Eelgrass = 0,
        Wrack = 1,
        Kelp = 2,
        Mussels = 3,
        Stones = 4,
        BrainCoral = 5,
        BranchCoral = 6,
        SeaFan = 7,
        Starfish = 8,
    }
}
