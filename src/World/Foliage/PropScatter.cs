/*
 * Fills a rectangular terrain area with instanced props by stepping over a grid of CellSize cells
 * and hashing each cell with the world seed, so the same area and settings always give the same
 * result. Cells under water go to ShorePlant for reeds or lilies. Land cells turn biome weights
 * and the forest understory into cumulative chances, and one roll per cell picks the tree, bush,
 * shrub, grey or deadwood family. Every placed prop appends a 20-float record to a list keyed by
 * mesh index and widens that mesh's vertical bounds. The stump and moss helpers write into the
 * same dictionaries and the same running total. Build then packs each list into a PropGroup.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Features;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// Scatters trees, bushes, deadwood and shore plants over a terrain tile.
/// </summary>
public static class PropScatter
{
    /// <summary>
    /// Grid spacing in world units. A tile 40 units wide gives 40 / 2.5 = 16 cells along that axis.
    /// </summary>
    public const float CellSize = 2.5f;
    /// <summary>
    /// Build tests this only before starting each cell. Total counts every record, including felled
    /// stumps and moss patches.
    /// </summary>
    private const int HardCap = 4000;

    /// <summary>
    /// Decides whether an underwater cell grows a plant, and returns its mesh index, height, scale
    /// and yaw. Returns false when the cell stays empty.
    /// </summary>
    private static bool ShorePlant(TerrainSurface surface, int seed, int cx, int cz,
        float x, float z, float bed, float qualityDensity,
        out int plant, out float y, out float scale, out float yaw)
    {
        plant = 0;
        scale = 1f;
        y = 0f;
        // Salts 46 to 49 give four separate unit values for the same cell. Yaw is that value times
        // 2π radians.
        yaw = (float)(WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, 46)) * Math.PI * 2.0);
        float layout = WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, 47));
        float choice = WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, 48));
        float size = WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, 49));

        // Low bed values use a simple density test. The limit is 0.8 × quality where TryPond finds
        // a pond at the point, otherwise 0.55 × quality. With quality 1 and no pond, a layout of
        // 0.6 is rejected.
        if (bed < 0.75f)
        {
            bool ashore = surface.Field.Features.TryPond(x, z, out _, out _);
            if (layout > (ashore ? 0.8f : 0.55f) * qualityDensity)
                return false;
            plant = choice < 0.32f ? 18 : 17;
            // The second factor shrinks plants toward bed 0. For example, bed 0.375 gives
            // Lerp(0.7, 1, 0.5) = 0.85.
            scale = Mathf.Lerp(0.8f, 1.5f, size)
                  * Mathf.Lerp(0.7f, 1f, bed / 0.75f);
            y = surface.Height(x, z);
            return true;
        }

        // Deeper beds measure water depth. The surface comes from a pond, or from a river level
        // where WaterLevel reports a river. Anything else counts as backwater with its surface at
        // ground level, so depth is 0.
        float ground = surface.Height(x, z);
        bool pond = surface.Field.Features.TryPond(x, z, out PondFeature p, out _);
        float surfaceY, flow = 0f;
        bool backwater = false;
        if (pond)
        {
            surfaceY = p.SurfaceY;
        }
        else if (WaterLevel.At(surface.Field, x, z, ground, out surfaceY, out bool river)
                 && river)
        {
            WaterLevel.RiverCharacterAt(surface.Field, x, z, out _, out flow);
            // A river whose level is at or below zero is also treated as backwater.
            if (surfaceY <= 0f) backwater = true;
        }
        else
        {
            backwater = true;
            surfaceY = ground;
        }
        float depth = surfaceY - ground;
        // The reed chance depends on depth, pond, flow and backwater, and is scaled by quality.
        float chance = ShorePlants.ShallowReedChance(depth, pond, flow, backwater) * qualityDensity;

        // Reeds and lilies share one layout value. Reeds take [0, chance) and lilies take the next
        // 0.35 × quality. With chance 0.2 and quality 1, a layout of 0.4 gives a lily and 0.6
        // gives nothing.
        if (layout < chance)
        {
            plant = 17;
            scale = Mathf.Lerp(0.8f, 1.5f, size);
            y = ground;
            return true;
        }
        // Lilies grow only in ponds with depth between 0.15 and 1.4.
        if (pond && depth >= 0.15f && depth <= 1.4f)
        {
            float lilyChance = 0.35f * qualityDensity;
            if (layout < chance + lilyChance)
            {
                plant = choice < 0.3f ? 20 : 19;
                scale = Mathf.Lerp(0.7f, 1.7f, size);
                // The lily sits 0.02 above the pond surface instead of on the ground.
                y = surfaceY + 0.02f;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Adds a stump prop for each ledger entry whose growth is Stump and whose placement lies
    /// inside the area. Each packed key becomes a TreeId whose cell is 5 units wide. A cheap
    /// overlap test against that 5×5 cell runs first. TreeIndex.At then recomputes the exact
    /// placement.
    /// </summary>
    private static void AddFelledStumps(TerrainSurface surface, Rect2 area, TreeLedger ledger,
        Dictionary<int, List<float>> lists, Dictionary<int, (float min, float max)> bounds, ref int total)
    {
        // Scratch buffer of 15 floats passed to TreeIndex.At.
        Span<float> stand = stackalloc float[15];
        foreach ((long packed, _) in ledger.FelledAt)
        {
            var id = TreeId.FromPacked(packed);
            if (ledger.GrowthOf(id) != TreeGrowth.Stump) continue;
            float ox = id.Cx * 5f;
            float oz = id.Cz * 5f;
            if (ox + 5f < area.Position.X || ox > area.End.X
                || oz + 5f < area.Position.Y || oz > area.End.Y)
                continue;
            if (!TreeIndex.At(surface, id, 1f, stand, out TreePlacement tree, null)
                || !DeadwoodSites.LeavesFelledStump(in tree))
                continue;
            // The exact position is tested half-open, [Position, End). A stump on a shared tile
            // border is therefore placed by only one tile.
            if (tree.Position.X < area.Position.X || tree.Position.X >= area.End.X
                || tree.Position.Z < area.Position.Y || tree.Position.Z >= area.End.Y
                || BushCuts.IsCut((float)tree.Position.X, (float)tree.Position.Z))
                continue;
            float scale = DeadwoodSites.FelledStumpScale(tree);
            var basis = new Basis(Vector3.Up, (float)tree.Yaw)
                      * Basis.FromScale(new Vector3(scale, scale, scale));
            var n = surface.Normal((float)tree.Position.X, (float)tree.Position.Z);
            // The stump is lowered by scale × 0.15 × sqrt(1 − ny²) / ny instead of being tilted.
            // The ny floor of 0.2 limits the last factor to about 4.9. Worked example: ny = 0.8
            // gives 0.6 / 0.8 = 0.75, so a scale-1 stump sinks 0.1125.
            float sank = (float)(tree.Position.Y - scale * 0.15f * MathF.Sqrt(
                (float)Math.Max(0.0, 1.0 - n.Y * n.Y)) / Math.Max(n.Y, 0.2f));
            // Each bucket is created lazily and its bounds are seeded with (MaxValue, MinValue),
            // so the first Min and Max replace them. Later code reads bounds[21] whenever
            // lists[21] exists, so the two must be added together.
            if (!lists.TryGetValue(21, out List<float>? bucket))
            {
                bucket = new List<float>(64);
                lists[21] = bucket;
                bounds[21] = (float.MaxValue, float.MinValue);
            }
            // Record layout, 20 floats: the three basis rows, each followed by one origin
            // component (a 3×4 row-major transform); tint RGB plus 1; scale; a per-instance hashed
            // value; and two zeros. Build divides the list length by 20, so every record must add
            // exactly 20 floats.
            bucket.Add((float)basis.Row0.X); bucket.Add((float)basis.Row0.Y); bucket.Add((float)basis.Row0.Z);
            bucket.Add((float)tree.Position.X);
            bucket.Add((float)basis.Row1.X); bucket.Add((float)basis.Row1.Y); bucket.Add((float)basis.Row1.Z);
            bucket.Add(sank);
            bucket.Add((float)basis.Row2.X); bucket.Add((float)basis.Row2.Y); bucket.Add((float)basis.Row2.Z);
            bucket.Add((float)tree.Position.Z);
            bucket.Add(1f); bucket.Add(1f); bucket.Add(1f);
            bucket.Add(1f);
            bucket.Add(scale);
            // Uses salt 45 of the stump's tree cell, the same salt used in the reed records.
            bucket.Add(WorldSeed.ToUnit(WorldSeed.Hash(surface.Field.Seed.Value,
                id.Cx, id.Cz, 45)));
            bucket.Add(0f); bucket.Add(0f);
            var range = bounds[21];
            // The range runs from the sunk base to base + scale × HeightOf(21).
            bounds[21] = (Math.Min(range.min, sank),
                Math.Max(range.max, sank + scale * PropMaterial.HeightOf(21)));
            total++;
        }
    }

    /// <summary>
    /// Places up to the count that PatchesAround returns of moss patches around a deadwood prop.
    /// The buffer holds 3. Each patch is aligned to the terrain normal and pressed slightly into
    /// the ground.
    /// </summary>
    private static void AddMossPatches(TerrainSurface surface, int cx, int cz, DeadSite deadwood,
        Dictionary<int, List<float>> lists, Dictionary<int, (float min, float max)> bounds, ref int total)
    {
        Span<DeadSite> patches = stackalloc DeadSite[3];
        int count = DeadwoodSites.PatchesAround(surface, cx, cz, deadwood, patches);
        for (int i = 0; i < count; i++)
        {
            var site = patches[i];
            var normal = surface.Normal(site.X, site.Z);
            // The multiplication order applies scale first, then yaw about the local up axis, then
            // the rotation from Up onto the terrain normal.
            var basis = new Basis(new Quaternion(Vector3.Up, normal))
                      * new Basis(Vector3.Up, (float)site.Yaw)
                      * Basis.FromScale(new Vector3(site.Scale, site.Scale, site.Scale));
            float tilt = (float)(MathF.Sqrt((float)Math.Max(0.0, 1.0 - normal.Y * normal.Y)) / Math.Max(normal.Y, 0.2f));
            // The sink grows with slope. For example, ny = 0.8 gives tilt 0.75, so y drops by
            // scale × 0.01 × 5.5 = 0.055 × scale.
            float y = surface.Height(site.X, site.Z) - site.Scale * 0.01f * (1f + tilt * 6f);
            // Salt 59 + i gives each patch from the same cell its own tint in [1.3, 1.5].
            float tint = Mathf.Lerp(1.3f, 1.5f, WorldSeed.ToUnit(WorldSeed.Hash(
                surface.Field.Seed.Value, cx, cz, 59 + i)));
            if (!lists.TryGetValue(25, out List<float>? bucket))
            {
                bucket = new List<float>(64);
                lists[25] = bucket;
                bounds[25] = (float.MaxValue, float.MinValue);
            }
            bucket.Add((float)basis.Row0.X); bucket.Add((float)basis.Row0.Y); bucket.Add((float)basis.Row0.Z);
            bucket.Add(site.X);
            bucket.Add((float)basis.Row1.X); bucket.Add((float)basis.Row1.Y); bucket.Add((float)basis.Row1.Z);
            bucket.Add(y);
            bucket.Add((float)basis.Row2.X); bucket.Add((float)basis.Row2.Y); bucket.Add((float)basis.Row2.Z);
            bucket.Add(site.Z);
            bucket.Add(tint); bucket.Add(tint); bucket.Add(tint);
            bucket.Add(1f);
            bucket.Add(site.Scale);
            // Every patch from one cell shares this salt-45 value.
            bucket.Add(WorldSeed.ToUnit(WorldSeed.Hash(surface.Field.Seed.Value,
                cx, cz, 45)));
            bucket.Add(0f); bucket.Add(0f);
            var bound = bounds[25];
            // The bounds reach scale × (1 − ny) below and above the patch, because tilting can
            // lift or drop its edges.
            float surfaceNormal = (float)(1.0 - normal.Y);
            bounds[25] = (Math.Min(bound.min, y - site.Scale * surfaceNormal),
                Math.Max(bound.max, y + site.Scale * (PropMaterial.HeightOf(25) + surfaceNormal)));
            total++;
        }
    }

    /// <param name="ledger">Felled trees; those left as stumps are placed as stump props.</param>
    public static PropTileData Build(TerrainSurface surface, Rect2 area, float qualityDensity,
        TreeLedger? ledger = null)
    {
        // A quality of zero or below returns the empty result before any sampling.
        if (qualityDensity <= 0) return PropTileData.Empty;
        int seed = surface.Field.Seed.Value;
        int jitterSeed = surface.Field.JitterSeed;
        // The cell count is rounded and at least 1, and the first cell is floored. An area
        // starting at X 10 with width 40 gives firstX 4 and cellsX 16, covering cells 4 to 19.
        int cellsX = Math.Max(1, Mathf.RoundToInt(area.Size.X / CellSize));
        int cellsZ = Math.Max(1, Mathf.RoundToInt(area.Size.Y / CellSize));
        int firstX = Mathf.FloorToInt(area.Position.X / CellSize);
        int firstZ = Mathf.FloorToInt(area.Position.Y / CellSize);

        var lists = new Dictionary<int, List<float>>();
        var bounds = new Dictionary<int, (float min, float max)>();
        int total = 0;

        // Stumps of felled trees come from the ledger.
        if (ledger is not null && ledger.Count > 0)
            AddFelledStumps(surface, area, ledger, lists, bounds, ref total);

        // BiomeTable.Weights fills this span and PropProfiles.Blend reads it, once per land cell.
        Span<float> barycentric = stackalloc float[15];
        // Forest stand seeds are computed once and reused by UnderstoryAt and ForestStand.At for
        // every cell.
        var seeds = ForestStand.SeedsFor(surface.Field.Seed);
        for (int iz = 0; iz < cellsZ && total < HardCap; iz++)
        {
            int cz = firstZ + iz;
            for (int ix = 0; ix < cellsX && total < HardCap; ix++)
            {
                int cx = firstX + ix;
                // Salts 20 and 21 jitter the sample point within the cell, and salt 22 is the
                // family roll. For cx = 4 and a unit value of 0.4, heightCx = 4.4 × 2.5 = 11.
                uint hash = WorldSeed.Hash(seed, cx, cz, 20);
                uint hashJitter = WorldSeed.Hash(seed, cx, cz, 21);
                uint hashLayout = WorldSeed.Hash(seed, cx, cz, 22);
                float heightCx = (cx + WorldSeed.ToUnit(hash)) * CellSize;
                float heightCz = (cz + WorldSeed.ToUnit(hashJitter)) * CellSize;

                // Cells under water only grow shore plants.
                float bed = surface.Field.WaterBed(heightCx, heightCz);
                // An underwater cell never falls through to land props: every path in this block
                // ends in continue. Damage or a clearing leaves it empty.
                if (bed > 0f)
                {
                    if (surface.Overlay.DamageAt(heightCx, heightCz) > 0f
                        || FoliageClearings.Covers(heightCx, heightCz)) continue;
                    if (!ShorePlant(surface, seed, cx, cz, heightCx, heightCz, bed, qualityDensity,
                            out int reedMesh, out float reedY, out float reedScale, out float reedYaw))
                        continue;
                    var reedBasis = new Basis(Vector3.Up, reedYaw)
                              * Basis.FromScale(new Vector3(reedScale, reedScale, reedScale));
                    if (!lists.TryGetValue(reedMesh, out List<float>? reedBucket))
                    {
                        reedBucket = new List<float>(256);
                        lists[reedMesh] = reedBucket;
                        bounds[reedMesh] = (float.MaxValue, float.MinValue);
                    }
                    // Reeds use the same 20-float record. Tint comes from salt 44 in [0.85, 1.12],
                    // and the per-instance value from salt 45.
                    float reedTint = Mathf.Lerp(0.85f, 1.12f, WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, 44)));
                    reedBucket.Add((float)reedBasis.Row0.X); reedBucket.Add((float)reedBasis.Row0.Y); reedBucket.Add((float)reedBasis.Row0.Z);
                    reedBucket.Add(heightCx);
                    reedBucket.Add((float)reedBasis.Row1.X); reedBucket.Add((float)reedBasis.Row1.Y); reedBucket.Add((float)reedBasis.Row1.Z);
                    reedBucket.Add(reedY);
                    reedBucket.Add((float)reedBasis.Row2.X); reedBucket.Add((float)reedBasis.Row2.Y); reedBucket.Add((float)reedBasis.Row2.Z);
                    reedBucket.Add(heightCz);
                    reedBucket.Add(reedTint); reedBucket.Add(reedTint); reedBucket.Add(reedTint);
                    reedBucket.Add(1f);
                    reedBucket.Add(reedScale);
                    reedBucket.Add(WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, 45)));
                    reedBucket.Add(0f); reedBucket.Add(0f);
                    var reedRange = bounds[reedMesh];
                    // Shore plants are neither sunk nor tilted, so their range starts at reedY.
                    bounds[reedMesh] = (Math.Min(reedRange.min, reedY),
                        Math.Max(reedRange.max, reedY + reedScale * PropMaterial.HeightOf(reedMesh)));
                    total++;
                    continue;
                }

                TerrainSample p = surface.Sample(heightCx, heightCz);
                float slopeDegrees = surface.SlopeDegrees(heightCx, heightCz);
                BiomeTable.Jitter j = BiomeTable.Sample(jitterSeed, heightCx, heightCz);
                BiomeTable.Weights(p.Height, p.Temperature, p.Moisture, slopeDegrees, j, barycentric);
                // Blend returns the tree and bush densities and a base tint. A cell where both
                // densities are zero or below is skipped before any further checks.
                var (tree, bush, tint) = PropProfiles.Blend(barycentric, p.Height, slopeDegrees);
                if (tree <= 0f && bush <= 0f) continue;
                // Nothing grows in water or on a landmark.
                if (surface.Field.WaterBed(heightCx, heightCz) > 0f) continue;
                // Each landmark kind is tested with its own radius: 1.5, 1 or 2.
                if (Zalteno.Core.World.Landmarks.MonolithSites.Covers(surface.Field, heightCx, heightCz, 1.5f)) continue;
                if (Zalteno.Core.World.Landmarks.CampSites.Covers(surface.Field, heightCx, heightCz, 1f)) continue;
                if (Zalteno.Core.World.Landmarks.AirfieldSites.Covers(surface.Field, heightCx, heightCz, 2f)) continue;

                // The forest stand's understory at this spot shapes every chance below.
                Stand under = ForestStand.UnderstoryAt(seeds, heightCx, heightCz);
                // groveWood = 4w(1 − w) peaks at 1 when Wood is 0.5 and falls to 0 at 0 or 1.
                // Squaring Thicket weakens low values.
                float groveWood = 4f * under.Wood * (1f - under.Wood);
                float groveThicket = under.Thicket * under.Thicket;
                float roll = WorldSeed.ToUnit(hashLayout);

                // Worked example: tree 0.02, Thicket 0, Wood 0.5 gives 0.02 × 6.25 × 0.12 × (0.7 +
                // 0.15 + 0.9) = 0.02625.
                float chancePartsy = tree * 6.25f * (0.12f + 2.9f * groveThicket)
                                   * (0.7f + 0.3f * under.Wood + 0.9f * groveWood);
                float chanceBushy = bush * 6.25f * (2.3f - 2.1f * under.Thicket) * (1f - 0.65f * under.Wood);
                float chanceShrubly = tree * 6.25f * 5f * (0.06f + 0.94f * under.Wood * under.Wood)
                                    * (1.25f - under.Thicket);
                float chanceGrey = tree * 6.25f * 0.9f * under.Wood * under.Wood;
                float chanceFallen = DeadwoodSites.ChanceOf(tree, under.Wood, 1f, qualityDensity);

                // Props thin out where a settlement needs open ground.
                float settlement = 1f - surface.Field.Civil.Clearance(heightCx, heightCz, 1f, true);
                chancePartsy *= settlement;
                chanceShrubly *= settlement;
                chanceGrey *= settlement;
                chanceFallen *= settlement;
                chanceBushy *= 1f - surface.Field.Civil.Clearance(heightCx, heightCz, 0f, false);

                // Damaged ground and cleared spots grow nothing.
                if (surface.Overlay.DamageAt(heightCx, heightCz) > 0f
                    || FoliageClearings.Covers(heightCx, heightCz))
                {
                    chancePartsy = 0f;
                    chanceBushy = 0f;
                    chanceShrubly = 0f;
                    chanceGrey = 0f;
                    chanceFallen = 0f;
                }

                // Deadwood has its own roll; when it passes, it takes the cell.
                if (WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, 32)) < chanceFallen)
                {
                    chancePartsy = chanceBushy = chanceShrubly = chanceGrey = 0f;
                    chanceFallen = 1f;
                }
                else
                {
                    chanceFallen = 0f;
                }

                // Salt 25 sets size within each family. Mix(hashClump) derives a second value for
                // tint variation. Salt 26 sets yaw and salt 27 the per-instance value.
                uint hashClump = WorldSeed.Hash(seed, cx, cz, 25);
                uint hashYaw = WorldSeed.Hash(seed, cx, cz, 26);
                uint hashWind = WorldSeed.Hash(seed, cx, cz, 27);
                float clumpiness = WorldSeed.ToUnit(hashClump);

                // The branches test running sums of the chances. With tree 0.1 and bushy 0.3, a
                // roll of 0.25 falls in the bushy range.
                int mesh;
                float meshScale;
                if (roll < chancePartsy)
                {
                    if (BushCuts.IsCut(heightCx, heightCz)) continue;
                    uint hashForm = WorldSeed.Hash(seed, cx, cz, 23);
                    // Mesh 9 is used only where Drift exceeds 0.55 and the Mix(hashForm) value is
                    // below 0.45. Otherwise mesh 1 is used. Larger clumpiness in thick groves adds
                    // extra size.
                    bool columnar = under.Drift > 0.55f
                        && WorldSeed.ToUnit(WorldSeed.Mix(hashForm)) < 0.45f;
                    mesh = columnar ? 9 : 1;
                    meshScale = columnar
                        ? Mathf.Lerp(0.7f, 1.45f, clumpiness) + clumpiness * clumpiness * groveThicket * 0.55f
                        : Mathf.Lerp(0.9f, 2.1f, clumpiness) + clumpiness * clumpiness * groveThicket * 1.3f;
                    float thin = Mathf.Lerp(0.5f, 0.78f, WorldSeed.ToUnit(WorldSeed.Mix(hashClump)));
                    tint = (
                        tint.Item1 * thin * 0.9f,
                        tint.Item2 * thin,
                        tint.Item3 * thin);
                }
                else if (roll < chancePartsy + chanceBushy)
                {
                    // Bushes, shrubs and grey props are thinned by quality through salt 33:
                    // quality 0.5 keeps cells whose value is below 0.5. The tree branch has no
                    // such test, and deadwood gets quality through ChanceOf.
                    if (qualityDensity < 1f
                        && WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, 33)) >= qualityDensity) continue;
                    if (BushCuts.IsCut(heightCx, heightCz)) continue;
                    uint hashForm = WorldSeed.Hash(seed, cx, cz, 24);
                    // Species = floor(Drift × 5 + signed × 0.75), clamped to 0–4. Drift 0.5 and
                    // signed 0.2 give floor(2.65) = 2, which is mesh 5. Only species 0 and 1 can
                    // become meshes 11 or 12.
                    int species = Math.Clamp((int)MathF.Floor(under.Drift * 5f
                        + WorldSeed.ToSigned(hashForm) * 0.75f), 0, 4);
                    // The two lowest species sometimes come as a lopped form.
                    bool cut = species < 2
                            && WorldSeed.ToUnit(WorldSeed.Mix(hashForm)) < 0.35f;
                    mesh = cut ? 11 + species : 3 + species;
                    meshScale = Mathf.Lerp(0.45f, 0.85f, clumpiness);
                }
                else if (roll < chancePartsy + chanceBushy + chanceShrubly)
                {
                    if (qualityDensity < 1f
                        && WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, 33)) >= qualityDensity) continue;
                    if (BushCuts.IsCut(heightCx, heightCz)) continue;
                    // Mesh 14 when the salt-28 value is below 0.55, otherwise 13. The tint is
                    // shifted down in red and up in green and blue.
                    mesh = WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, 28)) < 0.55f
                        ? 14 : 13;
                    meshScale = Mathf.Lerp(0.9f, 1.9f, clumpiness);
                    float thin = Mathf.Lerp(0.45f, 0.72f, WorldSeed.ToUnit(WorldSeed.Mix(hashClump)));
                    tint = (
                        tint.Item1 * thin * 0.55f,
                        tint.Item2 * thin * 1.15f,
                        tint.Item3 * thin * 1.3f);
                }
                else if (roll < chancePartsy + chanceBushy + chanceShrubly + chanceGrey)
                {
                    if (qualityDensity < 1f
                        && WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, 33)) >= qualityDensity) continue;
                    if (BushCuts.IsCut(heightCx, heightCz)) continue;
                    // Mesh 15 when the salt-28 value is below 0.7, otherwise 16. The tint is grey,
                    // in [0.85, 1.1].
                    mesh = WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, 28)) < 0.7f
                        ? 15 : 16;
                    meshScale = Mathf.Lerp(0.9f, 1.7f, clumpiness);
                    float shade = Mathf.Lerp(0.85f, 1.1f, WorldSeed.ToUnit(WorldSeed.Mix(hashClump)));
                    tint = (shade, shade, shade);
                }
                else if (roll < chancePartsy + chanceBushy + chanceShrubly + chanceGrey + chanceFallen)
                {
                    var stand = ForestStand.At(seeds, heightCx, heightCz);
                    // Pick chooses the deadwood mesh and scale, and can reject the cell.
                    if (!DeadwoodSites.Pick(seed, cx, cz, stand, p.Moisture, slopeDegrees,
                            clumpiness, out mesh, out meshScale)
                        || BushCuts.IsCut(heightCx, heightCz)) continue;
                    float dark = Mathf.Lerp(0.8f, 1.12f, WorldSeed.ToUnit(WorldSeed.Mix(hashClump)));
                    tint = (dark, dark, dark);
                }
                else continue;

                float yaw = (float)(WorldSeed.ToUnit(hashYaw) * Math.PI * 2.0);
                float heightY = surface.Height(heightCx, heightCz);
                float tilt = 0f;
                Basis basis = new Basis(Vector3.Up, yaw)
                            * Basis.FromScale(new Vector3(meshScale, meshScale, meshScale));

                // Meshes 21 and 22 sink as the felled stumps do. Tilt stays 0, so their bottom
                // bound is heightY.
                if (mesh == 21 || mesh == 22)
                {
                    // Stumps sink into the slope instead of tilting with it.
                    var normal = surface.Normal(heightCx, heightCz);
                    heightY -= (float)(meshScale * 0.15f * MathF.Sqrt((float)Math.Max(0.0, 1.0 - normal.Y * normal.Y))
                             / Math.Max(normal.Y, 0.2f));
                }
                else if (PropMaterial.IsBush(mesh) || mesh >= 13)
                {
                    // Bushes and ground props follow the terrain normal.
                    var normal = surface.Normal(heightCx, heightCz);
                    // The rotation onto the normal is applied after yaw and scale. Tilt, 1 − ny,
                    // later lowers the bottom bound.
                    basis = new Basis(new Quaternion(Vector3.Up, normal)) * basis;
                    tilt = (float)(1.0 - normal.Y);
                    // Meshes 13 and 14 are also pressed in by scale × (0.02 + 0.15 × slope
                    // factor). On flat ground that is 0.02 × scale.
                    if (mesh == 13 || mesh == 14)
                    {
                        float along = (float)(MathF.Sqrt((float)Math.Max(0.0, 1.0 - normal.Y * normal.Y))
                                    / Math.Max(normal.Y, 0.2f));
                        heightY -= meshScale * (0.02f + 0.15f * along);
                    }
                }

                // The bucket and its seeded bounds are created together, as in the helpers.
                if (!lists.TryGetValue(mesh, out List<float>? bucket))
                {
                    bucket = new List<float>(256);
                    lists[mesh] = bucket;
                    bounds[mesh] = (float.MaxValue, float.MinValue);
                }
                bucket.Add((float)basis.Row0.X); bucket.Add((float)basis.Row0.Y); bucket.Add((float)basis.Row0.Z);
                bucket.Add(heightCx);
                bucket.Add((float)basis.Row1.X); bucket.Add((float)basis.Row1.Y); bucket.Add((float)basis.Row1.Z);
                bucket.Add(heightY);
                bucket.Add((float)basis.Row2.X); bucket.Add((float)basis.Row2.Y); bucket.Add((float)basis.Row2.Z);
                bucket.Add(heightCz);
                // Only this path clamps tint, to [0, 1.5].
                bucket.Add(Mathf.Clamp(tint.Item1, 0f, 1.5f));
                bucket.Add(Mathf.Clamp(tint.Item2, 0f, 1.5f));
                bucket.Add(Mathf.Clamp(tint.Item3, 0f, 1.5f));
                bucket.Add(1f);
                bucket.Add(meshScale);
                bucket.Add(WorldSeed.ToUnit(hashWind));
                bucket.Add(0f);
                bucket.Add(0f);

                // The bottom extends scale × tilt below the base so tilted meshes stay inside the
                // range. The top adds scale × HeightOf(mesh).
                float bottom = heightY - meshScale * tilt;
                float top = heightY + meshScale * PropMaterial.HeightOf(mesh);
                var range = bounds[mesh];
                bounds[mesh] = (Math.Min(range.min, bottom), Math.Max(range.max, top));

                total++;

                // Deadwood gets moss patches with its own position, yaw and scale. They add to
                // total after this cell's check against HardCap.
                if (PropMaterial.IsDeadwood(mesh))
                    AddMossPatches(surface, cx, cz,
                        new DeadSite(mesh, heightCx, heightCz, meshScale, yaw), lists, bounds, ref total);
            }
        }

        // With no records at all, the shared empty result is returned.
        if (lists.Count == 0) return PropTileData.Empty;

        var groups = new List<PropGroup>(lists.Count);
        var data = new PropTileData { Groups = groups };
        // One group per mesh index. Count is the float count divided by 20, and MinY and MaxY come
        // from the accumulated bounds.
        foreach ((int mesh, List<float> list) in lists)
        {
            var (min, max) = bounds[mesh];
            groups.Add(new PropGroup
            {
                MeshIndex = mesh,
                Buffer = list.ToArray(),
                Count = list.Count / 20,
                MinY = min,
                MaxY = max,
            });
        }
        return data;
    }
}
