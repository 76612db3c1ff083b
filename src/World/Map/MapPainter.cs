using System;
using System.Collections.Generic;
using Zalteno.Core.World.Foliage;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;
using Zalteno.Core.World.Gen.Features;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Map;

/// <summary>
/// Paints an aerial preview of terrain, water, settlements and growth. Pure data and pure code, so it renders
/// identically on every machine and can be inspected headlessly.
/// <para>
/// The image is three bytes per texel and presented as an uncompressed RGB image.
/// </para>
/// </summary>
public static partial class MapPainter
{
    /// <summary>Bytes per texel in the pixel buffer: red, green, blue.</summary>
    public const int Stride = 3;

    /// <summary>Bumped whenever the painter changes, so a stale renderer fails a test rather than passing on the wrong picture.</summary>
    public const int Version = 0;

    /// <summary>The steepest slope that still adds shade, degrees.</summary>
    const float ShadeSlope = 42f;

    /// <summary>How much the steeper slopes darken, so relief still reads against flat ground.</summary>
    const float ShadeDepth = 0.45f;

    /// <summary>The widest step at which water is painted.</summary>
    const float WaterDetailScale = 8f;

    /// <summary>The widest step at which settlement floors, roads and roofs are painted.</summary>
    const float CivilDetailScale = 16f;

    /// <summary>The widest step at which trees are still painted.</summary>
    const float ForestDetailScale = 16f;

    /// <summary>The forest cell size the painter's coarser scales are measured against.</summary>
    const float ForestCellPixels = 8f;

    /// <summary>The lowest forest density that still shows as canopy.</summary>
    const float MinForestDensity = 0.002f;

    /// <summary>The forest density at which the canopy is painted at full cover.</summary>
    const float FullForestDensity = 0.034f;

    /// <summary>
    /// Renders resolution × resolution texels covering size world units from (originX, originZ).
    /// The result holds resolution² × Stride bytes.
    /// </summary>
    public static byte[] Paint(
        TerrainField field, float originX, float originZ,
        float size, int resolution,
        TerrainOverlay? overlay = null,
        TreeLedger? ledger = null)
    {
        // World units per texel, e.g. size 2048 at resolution 512 gives 4. Resolution must be
        // positive.
        float stride = size / resolution;
        // Row-major, with row 0 at originZ and column 0 at originX, three bytes per texel.
        byte[] pixels = new byte[resolution * resolution * Stride];

        // One ring of context around the frame, so every cell can take its slope from the land that actually
        // slopes it rather than being flattened against its own edge.
        int side = resolution + 2;
        TerrainSample[] grid = new TerrainSample[side * side];
        field.SampleGrid(originX - stride, originZ - stride, stride, side, side, grid);

        // Only a non-empty overlay reworks the sampled frame.
        bool works = overlay is { IsEmpty: false };

        // The whole grid is reworked, ring included, so slopes along the frame edge see the moved
        // heights too.
        if (works)
        {
            // Height moves first, so the colour below reads the relief the terrain actually stands on and
            // the slope draws the same shading the ground draws where a crater or a berm throws it.
            for (int r = 0; r < side; r++)
            {
                float sampleZ = originZ - stride + r * stride;

                for (int c = 0; c < side; c++)
                {
                    float sampleX = originX - stride + c * stride;
                    float delta = overlay!.DeltaAt(sampleX, sampleZ);

                    if (delta != 0f)
                    {
                        int index = r * side + c;
                        grid[index] = grid[index] with { Height = grid[index].Height + delta };
                    }
                }
            }
        }

        for (int row = 0; row < resolution; row++)
        {
            float z = originZ + row * stride;

            for (int column = 0; column < resolution; column++)
            {
                float x = originX + column * stride;
                // The sampled grid has a one-cell ring, so texel (row, column) sits at (row + 1,
                // column + 1). For example, texel (0, 0) is grid index side + 1.
                int frameIndex = (row + 1) * side + column + 1;
                TerrainSample sample = grid[frameIndex];
                int offset = (row * resolution + column) * Stride;

                // Below zero is sea, which skips slope shading and the overlay tint entirely.
                if (sample.Height < 0f)
                {
                    Write(pixels, offset, SeaColour(sample.Height, field.Preset));
                    continue;
                }

                float eastWest = grid[frameIndex + 1].Height - grid[frameIndex - 1].Height;
                float northSouth = grid[frameIndex + side].Height - grid[frameIndex - side].Height;
                // Each central difference spans two samples, one either side, so the run is two
                // strides.
                float slope = TerrainField.SlopeFromDeltas(eastWest, northSouth, stride * 2f);
                (float Red, float Green, float Blue) colour = LandColour(field, sample, x, z, slope);
                float red = colour.Red;
                float green = colour.Green;
                float blue = colour.Blue;

                if (works)
                {
                    // Torn ground and ground cut down by the overlay both tint toward bare earth, whichever
                    // is the stronger.
                    float damage = overlay!.DamageAt(x, z);
                    // This is the same delta already added to this texel's grid height. Only a cut
                    // (negative delta) tints: a 0.25 cut gives 0.5, and the cap of 0.85 is reached
                    // at a 0.425 cut. Raised ground clamps to 0.
                    float folded = overlay.DeltaAt(x, z);
                    // For example, damage 0.3 and a 0.3 cut give max(0.3, 0.6) = 0.6.
                    float tear = MathF.Max(Math.Clamp(damage, 0f, 1f), Math.Clamp(-folded / 0.5f, 0f, 0.85f));

                    if (tear > 0f)
                    {
                        red = red * (1f - tear) + 0.30f * tear;
                        green = green * (1f - tear) + 0.22f * tear;
                        blue = blue * (1f - tear) + 0.18f * tear;
                    }
                }

                Write(pixels, offset, (red, green, blue));
            }
        }

        // Layer order matters: forest first, water over it, then civil floors, roads and roofs.
        // Each has its own coarsest step. For example, at stride 12 forest and civil paint but
        // water does not.
        if (stride <= ForestDetailScale) PaintForest(field, grid, side, pixels, originX, originZ, size, stride, resolution, overlay, ledger);
        if (stride <= WaterDetailScale) PaintWater(field, pixels, originX, originZ, size, stride, resolution);
        if (stride <= CivilDetailScale) PaintCivil(field, pixels, originX, originZ, size, stride, resolution);

        // Airfields last, so their works paint over everything beneath them.
        if (stride <= 4f * ForestCellPixels) PaintAirfields(field, pixels, originX, originZ, size, stride, resolution);
        return pixels;
    }

    /// <summary>
    /// Draws a tree symbol for each forest patch of <see cref="ForestCellPixels"/> texels: the first
    /// tree the patch's cells grow (felled ones, per <paramref name="ledger"/>, grow nothing), of the
    /// kind its biome and stand pick. Patches sit on the world grid and the frame is padded by one,
    /// so neighbouring tiles meet without a seam.
    /// </summary>
    static void PaintForest(TerrainField field, TerrainSample[] grid, int side, byte[] pixels, float originX, float originZ,
        float size, float stride, int resolution, TerrainOverlay? overlay, TreeLedger? ledger)
    {
        var surface = new TerrainSurface(field, overlay ?? new TerrainOverlay());
        var seeds = ForestStand.SeedsFor(field.Seed);
        Span<float> weights = stackalloc float[BiomeTable.Count];
        float patch = ForestCellPixels * stride;
        int first = (int)MathF.Floor((originX - patch) / patch), last = (int)MathF.Floor((originX + size + patch) / patch);
        int top = (int)MathF.Floor((originZ - patch) / patch), bottom = (int)MathF.Floor((originZ + size + patch) / patch);
        for (int pz = top; pz <= bottom; pz++)
        {
            for (int px = first; px <= last; px++)
            {
                // The cells whose origin lies inside the patch, in row order; the first that grows wins.
                int x0 = (int)MathF.Ceiling(px * patch / TreeIndex.CellSize), x1 = (int)MathF.Ceiling((px + 1) * patch / TreeIndex.CellSize);
                int z0 = (int)MathF.Ceiling(pz * patch / TreeIndex.CellSize), z1 = (int)MathF.Ceiling((pz + 1) * patch / TreeIndex.CellSize);
                bool drawn = false;
                for (int cz = z0; cz < z1 && !drawn; cz++)
                {
                    for (int cx = x0; cx < x1 && !drawn; cx++)
                    {
                        var id = new TreeId(cx, cz);
                        if (!TreeIndex.At(surface, id, 1f, weights, out TreePlacement tree, ledger)) continue;
                        float x = (float)tree.Position.X, z = (float)tree.Position.Z;
                        Stand stand = ForestStand.At(in seeds, x, z);
                        float roll = WorldSeed.ToUnit(WorldSeed.Hash(field.Seed.Value, cx, cz, 60));
                        MapTreeKind kind = PickTreeKind(weights, in stand, roll);
                        StampTree(pixels, resolution, (int)MathF.Floor((x - originX) / stride),
                            (int)MathF.Floor((z - originZ) / stride), kind, stand.Hue);
                        drawn = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// The biome colours blended by height, temperature, moisture and slope, then darkened with the slope so
    /// relief reads from above.
    /// </summary>
    static (float Red, float Green, float Blue) LandColour(TerrainField field, TerrainSample sample, float x, float z, float slope)
    {
        (float Red, float Green, float Blue) blended = BiomeTable.BlendedColour(
            sample.Height, sample.Temperature, sample.Moisture,
            slope, BiomeTable.Sample(field.JitterSeed, x, z));
        float red = blended.Red;
        float green = blended.Green;
        float blue = blended.Blue;
        // MathF: the slope is a float, so Math.Min would widen it and round-trip through double.
        float shade = 1f - MathF.Min(slope, ShadeSlope) / ShadeSlope * ShadeDepth;
        return (red * shade, green * shade, blue * shade);
    }

    /// <summary>Shallow water reads pale blue, deep water dark navy, so the coastline carries its depths.</summary>
    static (float Red, float Green, float Blue) SeaColour(float height, WorldPreset preset)
    {
        // Depth as a fraction of the ocean floor. Halfway down reads (0.15, 0.375, 0.54); at or
        // below the floor it is (0.05, 0.20, 0.38).
        float depth = Math.Clamp(-height / MathF.Abs(preset.OceanFloor), 0f, 1f);
        float light = 1f - depth;
        return (0.05f + 0.20f * light, 0.20f + 0.35f * light, 0.38f + 0.32f * light);
    }

    /// <summary>
    /// Every pond and stream the field carries near the frame, stamped along its span at its own radius and,
    /// for a pond, its own shape.
    /// </summary>
    static void PaintWater(TerrainField field, byte[] pixels, float originX, float originZ, float size, float stride, int resolution)
    {
        var patches = new List<WaterPatch>();
        float half = size * 0.5f;
        // The search circle reaches 64 units past the frame's half-width, so patches centred just
        // outside still stamp their overlap.
        field.Features.CollectWaterNear(originX + half, originZ + half, half + 64f, patches);
        (float Red, float Green, float Blue) coatCore = (0.16f, 0.42f, 0.62f);

        foreach (WaterPatch patch in patches)
        {
            // A patch is never thinner than 0.75 of a stride, so narrow streams stay visible at
            // coarse steps.
            float radius = MathF.Max(patch.Radius, stride * 0.75f);
            float spanX = patch.Bx - patch.Ax;
            float spanZ = patch.Bz - patch.Az;
            float length = MathF.Sqrt(spanX * spanX + spanZ * spanZ);
            // Stamps are spaced at most max(0.6 radius, stride) apart. For example, length 100,
            // radius 10 and stride 4 give spacing 6 and 17 steps, which is 18 stamps. The count is
            // at least 1, so a zero-length patch still stamps.
            int steps = Math.Max(1, (int)(length / MathF.Max(radius * 0.6f, stride)) + 1);

            for (int step = 0; step <= steps; step++)
            {
                float fraction = steps == 0 ? 0f : (float)step / steps;
                float stampX = patch.Ax + spanX * fraction;
                float stampZ = patch.Az + spanZ * fraction;
                Stamp(pixels, resolution, coatCore, (stampX - originX) / stride, (stampZ - originZ) / stride, radius / stride, patch.Shape);
            }
        }
    }

    /// <summary>
    /// Settlement floors, then roads, then building roofs at the finest steps, each layer painted over the
    /// one before it.
    /// </summary>
    static void PaintCivil(TerrainField field, byte[] pixels, float originX, float originZ, float size, float stride, int resolution)
    {
        SettlementNetwork civil = field.Civil;
        float right = originX + size;
        float far = originZ + size;
        (float Red, float Green, float Blue) gravelRoad = (0.74f, 0.63f, 0.45f);
        (float Red, float Green, float Blue) asphalt = (0.16f, 0.16f, 0.17f);

        // Floors first, in the network's own order.
        foreach (Settlement settlement in civil.Settlements)
        {
            float reach = settlement.Reach;

            if (settlement.X + reach < originX || settlement.X - reach > right
                || settlement.Z + reach < originZ || settlement.Z - reach > far) continue;

            // The bounding box is clamped to the frame; the +1 on the far edge covers truncation
            // of the cast.
            int left = Math.Max(0, (int)((settlement.X - reach - originX) / stride));
            int rightColumn = Math.Min(resolution - 1, (int)((settlement.X + reach - originX) / stride) + 1);
            int topRow = Math.Max(0, (int)((settlement.Z - reach - originZ) / stride));
            int bottomRow = Math.Min(resolution - 1, (int)((settlement.Z + reach - originZ) / stride) + 1);

            for (int row = topRow; row <= bottomRow; row++)
                for (int column = left; column <= rightColumn; column++)
                {
                    // Civil and airfield layers test the texel centre, (column + 0.5) * stride,
                    // while the terrain was sampled at the texel's corner, originX + column *
                    // stride.
                    float cellX = originX + (column + 0.5f) * stride;
                    float cellZ = originZ + (row + 0.5f) * stride;
                    float inside = settlement.Clearing(cellX, cellZ);
                    if (inside <= 0f) continue;

                    int offset = (row * resolution + column) * Stride;
                    // A clearing value of 1 moves each channel 60% of the way to the floor tone.
                    // For example, red 0.30 becomes 0.30 + 0.36 * 0.6 = 0.516.
                    float pull = inside * 0.60f;

                    // The floor pulls the ground toward a pale, slightly warm grey as deep as the clearing reaches.
                    for (int channel = 0; channel < 3; channel++)
                    {
                        float tone = channel switch { 0 => 0.66f, 1 => 0.61f, _ => 0.52f };
                        float wanted = pixels[offset + channel] / 255f;
                        pixels[offset + channel] = ToByte(wanted + (tone - wanted) * pull);
                    }
                }
        }

        // Roads in two bands, the lesser roads first and the arteries over them.
        for (int band = 0; band < 2; band++)
        {
            foreach (Road road in civil.Roads)
            {
                // Only class values 0 and 1 are painted. Class 1 goes down in the first pass and
                // class 0 over it in the second; roads of any other class are skipped.
                if ((int)road.Class != 1 - band) continue;
                // Roads are at least 0.6 of a stride wide, so they survive coarse steps.
                float reach = MathF.Max(road.HalfWidth + Road.ShoulderOf(road.Class), stride * 0.6f);
                var metal = road.Class == RoadClass.Tarmac ? asphalt : gravelRoad;

                for (int stroke = 0; stroke + 1 < road.Nodes.Length; stroke++)
                {
                    RoadNode a = road.Nodes[stroke];
                    RoadNode b = road.Nodes[stroke + 1];

                    if (MathF.Max(a.X, b.X) + reach < originX || MathF.Min(a.X, b.X) - reach > right
                        || MathF.Max(a.Z, b.Z) + reach < originZ || MathF.Min(a.Z, b.Z) - reach > far) continue;

                    float spanX = b.X - a.X;
                    float spanZ = b.Z - a.Z;
                    float length = MathF.Sqrt(spanX * spanX + spanZ * spanZ);
                    // Stamp spacing never exceeds half a stride, so strokes stay unbroken at any
                    // step.
                    int steps = Math.Max(1, (int)(length / MathF.Max(reach * 0.6f, stride * 0.5f)) + 1);

                    for (int step = 0; step <= steps; step++)
                    {
                        float fraction = (float)step / steps;
                        Stamp(pixels, resolution, metal,
                            (a.X + spanX * fraction - originX) / stride,
                            (a.Z + spanZ * fraction - originZ) / stride,
                            reach / stride);
                    }
                }
            }
        }

        // Roofs last, and only while the texels stand close enough to resolve individual buildings.
        if (stride > 4f) return;

        (float Red, float Green, float Blue) roof = (0.36f, 0.27f, 0.20f);

        foreach (SettlementBuilding building in civil.Buildings)
        {
            float reach = building.Reach;

            if (building.X + reach < originX || building.X - reach > right
                || building.Z + reach < originZ || building.Z - reach > far) continue;

            int left = Math.Max(0, (int)((building.X - reach - originX) / stride));
            int rightColumn = Math.Min(resolution - 1, (int)((building.X + reach - originX) / stride) + 1);
            int topRow = Math.Max(0, (int)((building.Z - reach - originZ) / stride));
            int bottomRow = Math.Min(resolution - 1, (int)((building.Z + reach - originZ) / stride) + 1);

            for (int row = topRow; row <= bottomRow; row++)
                for (int column = left; column <= rightColumn; column++)
                {
                    if (!building.Covers(originX + (column + 0.5f) * stride, originZ + (row + 0.5f) * stride, 0f)) continue;
                    Write(pixels, (row * resolution + column) * Stride, roof);
                }
        }
    }

    /// <summary>
    /// The airfields the field carries: a tarmac apron fading out just past the pavement, dark pavement inside
    /// it, and at the finer steps a dashed centreline and threshold bars painted on the runway.
    /// </summary>
    static void PaintAirfields(TerrainField field, byte[] pixels, float originX, float originZ, float size, float stride, int resolution)
    {
        IReadOnlyList<AirfieldSite> airfields = AirfieldSites.Of(field);
        if (airfields.Count == 0) return;

        float right = originX + size;
        float far = originZ + size;
        // How far from its centre an airfield is searched for texels.
        const float halfLength = 520f;
        (float Red, float Green, float Blue) asphalt = (0.17f, 0.18f, 0.20f);
        (float Red, float Green, float Blue) tarmac = (0.42f, 0.43f, 0.39f);
        (float Red, float Green, float Blue) paint = (0.86f, 0.87f, 0.84f);

        for (int a = 0; a < airfields.Count; a++)
        {
            AirfieldSite airfield = airfields[a];

            if (airfield.Centre.X + halfLength < originX || airfield.Centre.X - halfLength > right
                || airfield.Centre.Z + halfLength < originZ || airfield.Centre.Z - halfLength > far) continue;

            int left = Math.Max(0, (int)((airfield.Centre.X - halfLength - originX) / stride));
            int rightColumn = Math.Min(resolution - 1, (int)((airfield.Centre.X + halfLength - originX) / stride) + 1);
            int topRow = Math.Max(0, (int)((airfield.Centre.Z - halfLength - originZ) / stride));
            int bottomRow = Math.Min(resolution - 1, (int)((airfield.Centre.Z + halfLength - originZ) / stride) + 1);

            for (int row = topRow; row <= bottomRow; row++)
            {
                float cellZ = originZ + (row + 0.5f) * stride;

                for (int column = left; column <= rightColumn; column++)
                {
                    float cellX = originX + (column + 0.5f) * stride;
                    (float localX, float localZ) = airfield.ToLocal(cellX, cellZ);
                    float tarmacDistance = airfield.TarmacDistanceLocal(localX, localZ);

                    // Beyond 6 metres nothing is drawn; 0 to 6 is the fading apron; 0 or less is
                    // pavement.
                    if (tarmacDistance > 6f) continue;

                    int offset = (row * resolution + column) * Stride;

                    if (tarmacDistance > 0f)
                    {
                        // Outside the pavement the apron fades to nothing six metres out.
                        Blend(pixels, offset, tarmac, (1f - tarmacDistance / 6f) * 0.45f);
                        continue;
                    }

                    // Markings only at the finer steps, where they are wider than a texel.
                    bool marked = false;

                    // The centreline is max(1.2, 0.6 stride) either side of the axis, 4.8 at
                    // stride 8. Dashes run 16 on, 16 off, measured from the runway end, and stop
                    // 26 short of each end. The dash count stays non-negative there, so % never
                    // sees a negative.
                    if (stride <= 8f && MathF.Abs(localX) <= MathF.Max(1.2f, stride * 0.6f)
                        && MathF.Abs(localZ) <= airfield.HalfLength - 26f) marked = (localZ + airfield.HalfLength) % 32f < 16f;
                    else if (stride <= 8f && MathF.Abs(localX) <= airfield.HalfWidth - 2.5f
                        && MathF.Abs(localZ) >= airfield.HalfLength - 22f && MathF.Abs(localZ) <= airfield.HalfLength - 8f) marked = true;

                    Write(pixels, offset, marked ? paint : asphalt);
                }
            }
        }
    }

    /// <summary>Stamps a blob at a fractional texel position, so a feature keeps its place instead of a fixed margin.</summary>
    static void Stamp(byte[] pixels, int resolution, (float Red, float Green, float Blue) colour, float centreX, float centreY, float radius, PondShape? shape = null)
    {
        int left = Math.Max(0, (int)(centreX - radius));
        int right = Math.Min(resolution - 1, (int)(centreX + radius) + 1);
        int top = Math.Max(0, (int)(centreY - radius));
        int bottom = Math.Min(resolution - 1, (int)(centreY + radius) + 1);
        float radiusSquared = radius * radius;

        for (int row = top; row <= bottom; row++)
            for (int column = left; column <= right; column++)
            {
                // The offset is measured from the texel centre in texel units, matching radius /
                // stride from the callers.
                float dx = column + 0.5f - centreX;
                float dy = row + 0.5f - centreY;
                float allowed = shape == null ? 1f : shape.Fraction(dx, dy);

                // A pond's own shape allows it this much of the radius in each direction. A stream passes
                // nothing in and so stamps its whole disc.
                if (dx * dx + dy * dy > radiusSquared * allowed * allowed) continue;
                // Stamps overwrite rather than blend, so a later stamp hides an earlier one.
                Write(pixels, (row * resolution + column) * Stride, colour);
            }
    }

    /// <summary>
    /// Picks the kind of tree drawn at a spot from the biome weights there, weighted by the stand's conifer
    /// share, mix and blight, using <paramref name="roll"/> in [0, 1).
    /// </summary>
    internal static MapTreeKind PickTreeKind(ReadOnlySpan<float> weights, in Stand stand, float roll)
    {
        float conifer = 0f;
        float birch = 0f;
        float maple = 0f;
        float dead = 0f;

        // Weights must hold at least 15 entries, one per biome index.
        for (int biome = 0; biome < 15; biome++)
        {
            float weight = weights[biome];
            if (weight <= 0f) continue;

            TreeProfile profile = TreeProfiles.For((BiomeTable.Biome)biome);
            if (profile.Density <= 0f) continue;

            conifer += (profile.FirWeight + profile.PineWeight) * weight;
            birch += profile.BirchWeight * weight;
            maple += profile.MapleWeight * weight;
            dead += profile.DeadWeight * weight;
        }

        // A stand conifer share of 0 scales conifers by 0.45, and a share of 1 by 1.55. Mix trades
        // birch (0.55 to 1.45) against maple in the same range, and blight lifts dead from 0.5 to
        // 1.9.
        conifer *= 0.45f + 1.1f * stand.Conifer;
        birch *= 0.55f + 0.9f * stand.Mix;
        maple *= 0.55f + 0.9f * (1f - stand.Mix);
        dead *= 0.5f + 1.4f * stand.Blight;

        float total = conifer + birch + maple + dead;
        // With no weighted trees at all, the spot falls back to birch.
        if (total <= 1e-6f) return MapTreeKind.Birch;

        // For example, conifer 2, birch 1, maple 1, dead 0 and roll 0.6 give pick 2.4. That passes
        // conifer, leaves 0.4, and picks birch.
        float pick = roll * total;
        if (pick < conifer) return MapTreeKind.Conifer;
        pick -= conifer;
        if (pick < birch) return MapTreeKind.Birch;
        pick -= birch;
        return pick < maple ? MapTreeKind.Maple : MapTreeKind.Dead;
    }

    /// <summary>
    /// Blends a five-by-six tree glyph over the image, its trunk foot near (<paramref name="cx"/>,
    /// <paramref name="cy"/>). A maple's crown turns from green toward autumn red as <paramref name="hue"/> rises.
    /// </summary>
    static void StampTree(byte[] pixels, int resolution, int cx, int cy, MapTreeKind kind, float hue)
    {
        byte[] glyph = kind switch
        {
            MapTreeKind.Conifer => ConiferGlyph,
            MapTreeKind.Birch => BirchGlyph,
            MapTreeKind.Maple => MapleGlyph,
            _ => DeadGlyph,
        };

        (float Red, float Green, float Blue) light;
        (float Red, float Green, float Blue) mid;
        (float Red, float Green, float Blue) dark;
        (float Red, float Green, float Blue) trunk;

        switch (kind)
        {
            case MapTreeKind.Conifer:
                light = (0.08f, 0.24f, 0.16f);
                mid = (0.05f, 0.17f, 0.11f);
                dark = (0.03f, 0.11f, 0.08f);
                trunk = (0.17f, 0.12f, 0.08f);
                break;
            case MapTreeKind.Birch:
                light = (0.24f, 0.42f, 0.16f);
                mid = (0.16f, 0.31f, 0.12f);
                dark = (0.10f, 0.21f, 0.08f);
                trunk = (0.80f, 0.78f, 0.72f);
                break;
            case MapTreeKind.Maple:
                // The crown is fully green at hue 0.62 or below and fully autumn at 0.94 or above.
                float autumn = Math.Clamp((hue - 0.62f) / 0.32f, 0f, 1f);
                light = (0.14f + 0.24f * autumn, 0.28f - 0.08f * autumn, 0.10f - 0.04f * autumn);
                mid = (0.09f + 0.19f * autumn, 0.21f - 0.08f * autumn, 0.07f - 0.03f * autumn);
                dark = (0.06f + 0.12f * autumn, 0.14f - 0.06f * autumn, 0.05f - 0.02f * autumn);
                trunk = (0.18f, 0.12f, 0.07f);
                break;
            default:
                light = (0.34f, 0.31f, 0.28f);
                mid = (0.28f, 0.25f, 0.22f);
                dark = (0.22f, 0.19f, 0.17f);
                trunk = (0.26f, 0.23f, 0.20f);
                break;
        }

        for (int glyphRow = 0; glyphRow < 6; glyphRow++)
        {
            // Glyph rows cover cy - 4 through cy + 1 and columns cx - 2 through cx + 2. Each texel
            // is clipped on its own, so trees at the frame edge draw in part.
            int row = cy - 4 + glyphRow;
            if (row < 0 || row >= resolution) continue;

            for (int glyphColumn = 0; glyphColumn < 5; glyphColumn++)
            {
                byte code = glyph[glyphRow * 5 + glyphColumn];
                if (code == 0) continue;

                int column = cx - 2 + glyphColumn;
                if (column < 0 || column >= resolution) continue;

                ((float Red, float Green, float Blue) colour, float alpha) = code switch
                {
                    1 => (light, 0.80f),
                    2 => (mid, 0.84f),
                    3 => (dark, 0.86f),
                    _ => (trunk, kind == MapTreeKind.Birch ? 0.88f : 0.82f),
                };
                Blend(pixels, (row * resolution + column) * Stride, colour, alpha);
            }
        }
    }

    /// <summary>Mixes a colour over the texel at <paramref name="offset"/> by <paramref name="alpha"/>.</summary>
    static void Blend(byte[] pixels, int offset, (float Red, float Green, float Blue) colour, float alpha)
    {
        float keep = 1f - alpha;
        pixels[offset] = ToByte(pixels[offset] / 255f * keep + colour.Red * alpha);
        pixels[offset + 1] = ToByte(pixels[offset + 1] / 255f * keep + colour.Green * alpha);
        pixels[offset + 2] = ToByte(pixels[offset + 2] / 255f * keep + colour.Blue * alpha);
    }

    /// <summary>Writes a colour over the texel at <paramref name="offset"/>.</summary>
    static void Write(byte[] pixels, int offset, (float Red, float Green, float Blue) colour)
    {
        pixels[offset] = ToByte(colour.Red);
        pixels[offset + 1] = ToByte(colour.Green);
        pixels[offset + 2] = ToByte(colour.Blue);
    }

    /// <summary>A 0..1 channel as a rounded, clamped byte.</summary>
    static byte ToByte(float value) => (byte)Math.Clamp((int)(value * 255f + 0.5f), 0, 255);

    // Tree glyphs, five texels wide and six tall, top row first: 0 empty, 1 light, 2 mid, 3 dark crown, 4 trunk.
    static readonly byte[] ConiferGlyph =
    {
        0, 0, 2, 0, 0,
        0, 1, 2, 3, 0,
        0, 0, 2, 0, 0,
        0, 1, 2, 3, 0,
        1, 2, 2, 3, 3,
        0, 0, 4, 0, 0,
    };

    static readonly byte[] BirchGlyph =
    {
        0, 0, 1, 0, 0,
        0, 1, 2, 3, 0,
        0, 1, 2, 3, 0,
        0, 0, 2, 3, 0,
        0, 0, 4, 0, 0,
        0, 0, 4, 0, 0,
    };

    static readonly byte[] MapleGlyph =
    {
        0, 1, 2, 3, 0,
        1, 1, 2, 3, 3,
        1, 2, 2, 3, 3,
        0, 2, 3, 3, 0,
        0, 0, 4, 0, 0,
        0, 0, 4, 0, 0,
    };

    static readonly byte[] DeadGlyph =
    {
        0, 0, 0, 0, 0,
        1, 0, 0, 0, 3,
        0, 1, 0, 3, 0,
        0, 0, 4, 0, 0,
        0, 0, 4, 0, 0,
        0, 0, 4, 0, 0,
    };

    /// <summary>Which glyph and colours a tree on the map is drawn with.</summary>
    internal enum MapTreeKind : byte { Conifer, Birch, Maple, Dead }
}
