using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Foliage;

/// <summary>Where on the forest floor a fallen log or a stump of dead wood is.</summary>
[StructLayout(LayoutKind.Auto)]
public readonly record struct DeadSite(int Mesh, float X, float Z, float Scale, float Yaw);

/// <summary>
/// Deadwood on the forest floor: logs and stumps keyed to the age of the stand, kept off water, landmarks, damaged
/// ground and clearings, plus the stumps that felled trees leave behind.
/// </summary>
public static class DeadwoodSites
{
    private const float Rate = 0.14f;
    private const float Margin = 0.3f;
    private const float Reach = 1.7f;

    public const int MaxPatches = 3;

    /// <summary>
    /// The deadwood's per-cell chance: the bush density times the wood cover squared and the kept share of the
    /// ground; none where the quality density is not positive.
    /// </summary>
    public static float ChanceOf(float bushDensity, float wood, float kept, float qualityDensity) => !(qualityDensity <= 0f) ? bushDensity * 2.5f * 2.5f * Rate * wood * wood * kept : 0f;

    /// <summary>
    /// Whether deadwood lies here and what kind: older or blighted stands hold more of it, older and wetter ground
    /// more stumps, and nothing fallen lies on a slope steeper than 24 degrees.
    /// </summary>
    public static bool Pick(int seed, int cx, int cz, Stand whole, float moisture, float slope, float size, out int meshIndex, out float scale)
    {
        // The outputs are set before any early return, so a false result still leaves mesh 0 and
        // scale 1.
        meshIndex = 0;
        scale = 1f;
        // With age and blight both at 0, only 20% of cells pass this test; at 1, every cell
        // passes.
        var occupancy = 0.2f + 0.8f * Math.Max(whole.Age, whole.Blight);
        if (WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, 29)) > occupancy) return false;
        // For age 0.5 and moisture 0.4 the stump chance is 0.08 + 0.175 + 0.12 = 0.375, always
        // kept between 0.05 and 0.8.
        var stump = WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, 30)) < Mathf.Clamp(0.08f + 0.35f * whole.Age + 0.3f * moisture, 0.05f, 0.8f);
        var fallen = WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, 31)) < 0.45f;
        // Only fallen wood is limited by slope; upright pieces stay on any slope.
        if (fallen && slope > 24f) return false;
        meshIndex = fallen ? (stump ? 24 : 23) : (stump ? 22 : 21);
        scale = Mathf.Lerp(0.85f, fallen ? 1.6f : 1.7f, size);
        return true;
    }

    /// <summary>
    /// How wide a standing stump is, in units of the mesh's 0.3128 footprint, read off the felled tree's stem base.
    /// </summary>
    public static float FelledStumpScale(TreePlacement tree) =>
        Mathf.Clamp(TreeStemMesh.StemBaseDiameter(tree) * 0.5f / 0.3128f, 0.35f, 1.9f);

    public static bool TryAt(TerrainSurface surface, ForestStand.Seeds standSeeds, float qualityDensity, int cx, int cz, out DeadSite site)
    {
        site = default;
        var seed = surface.Field.Seed.Value;
        // Each 2.5-wide cell holds at most one site, jittered inside it; for cx = 4 and a hash
        // unit of 0.5, x = 11.25.
        var x = (cx + WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, 20))) * 2.5f;
        var z = (cz + WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, 21))) * 2.5f;
        // Not in water, near a landmark, on damaged ground or in a clearing.
        if (surface.Field.WaterBed(x, z) > 0f || MonolithSites.Covers(surface.Field, x, z, 1.5f) || CampSites.Covers(surface.Field, x, z, 1f) || AirfieldSites.Covers(surface.Field, x, z, 2f) || surface.Overlay.DamageAt(x, z) > 0f || FoliageClearings.Covers(x, z)) return false;
        var sample = surface.Sample(x, z);
        var slope = surface.SlopeDegrees(x, z);
        var innerPack = BiomeTable.Sample(surface.Field.JitterSeed, x, z);
        Span<float> innerW = stackalloc float[15];
        BiomeTable.Weights(sample.Height, sample.Temperature, sample.Moisture, slope, innerPack, innerW);
        var recentred = PropProfiles.Blend(innerW, sample.Height, slope);
        var newWood = recentred.Item1;
        var scrubWood = recentred.Item2;
        // The scrub wood is used only here, to rule out ground that carries neither kind of wood.
        if (newWood <= 0f && scrubWood <= 0f) return false;
        var props = ForestStand.UnderstoryAt(in standSeeds, x, z);
        var kept = 1f - surface.Field.Civil.Clearance(x, z, 1f, precise: true);
        // For bush density 1, wood 0.8 and nothing cleared, the chance is 6.25 × 0.14 × 0.64 ≈
        // 0.56; a chance of 1 or more always passes.
        if (WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, 32)) >= ChanceOf(newWood, props.Wood, kept, qualityDensity)) return false;

        var stand = ForestStand.At(in standSeeds, x, z);
        var size = WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, 25));
        if (!Pick(seed, cx, cz, stand, sample.Moisture, slope, size, out var mesh, out var scale) || BushCuts.IsCut(x, z)) return false;
        site = new(mesh, x, z, scale, (float)(WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, 26)) * Mathf.Tau));
        return true;
    }

    /// <summary>
    /// The moss patches around a stump, into the given span; the count is how many it wrote.
    /// Only the stump meshes grow them.
    /// </summary>
    public static int PatchesAround(TerrainSurface surface, int cx, int cz, DeadSite site, Span<DeadSite> into)
    {
        if (site.Mesh != 22 && site.Mesh != 24) return 0;
        var seed = surface.Field.Seed.Value;
        // One to three patches, never more than MaxPatches, so the stackalloc in Collect is always
        // large enough.
        var patches = 1 + (WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, 51)) < 0.6f ? 1 : 0)
                        + (WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, 52)) < 0.25f ? 1 : 0);
        var logged = PropMaterial.IsLog(site.Mesh);
        var dx = MathF.Cos(site.Yaw);
        var dz = MathF.Sin(site.Yaw);
        var count = 0;
        for (var i = 0; i < patches && count < into.Length; i++)
        {
            var alongJitter = WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, 53 + (i * 3)));
            var across = WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, 54 + (i * 3)));
            var bob = WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, 55 + (i * 3)));
            float ux;
            float uz;
            if (logged)
            {
                // Along the log, on alternating sides of it.
                ux = Mathf.Lerp(-1.3f, 1.3f, alongJitter);
                uz = (i % 2 == 0 ? 1f : -1f) * (0.55f + (0.35f * across));
            }
            else
            {
                var angle = (float)(alongJitter * Mathf.Tau);
                var reach = 0.65f + (0.40f * across);
                ux = MathF.Cos(angle) * reach;
                uz = MathF.Sin(angle) * reach;
            }
            var scale = Mathf.Lerp(0.8f, 1.5f, bob);
            // Turns the local offset (ux along, uz across) by the site's yaw and scales it by the
            // site's scale, so the patches follow the stump's size and lie.
            var px = site.X + (site.Scale * ((dx * ux) + (dz * uz)));
            var pz = site.Z + (site.Scale * (-dz * ux + (dx * uz)));
            // Patches use smaller landmark radii than the site itself, and a rejected patch is
            // skipped rather than retried, so fewer patches than planned may be written.
            if (surface.Field.WaterBed(px, pz) > 0f || surface.Overlay.DamageAt(px, pz) > 0f || FoliageClearings.Covers(px, pz) || MonolithSites.Covers(surface.Field, px, pz, 1f) || CampSites.Covers(surface.Field, px, pz, 1f) || AirfieldSites.Covers(surface.Field, px, pz, 1f)) continue;
            into[count++] = new(25, px, pz, scale, (float)(WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, 56 + i)) * Mathf.Tau));
        }
        return count;
    }

    /// <summary>
    /// Every deadwood site that can reach the area: the cells a margin past its edges with their patches, then the
    /// stumps the ledger's felled trees leave behind.
    /// </summary>
    public static List<DeadSite> Collect(TerrainSurface surface, Rect2 area, float qualityDensity, TreeLedger? ledger)
    {
        var sites = new List<DeadSite>();
        // Neither cells nor felled stumps can add anything here, so the scan is skipped entirely.
        if (qualityDensity <= 0f && (ledger is null || ledger.Count == 0)) return sites;
        // The scan reaches 5.44 past each edge so that sites in neighbouring cells that extend
        // into the area are still returned. For an area spanning x 10 to 20 this gives cells 1
        // through 10.
        var jitter = 5.44f;
        var standSeeds = ForestStand.SeedsFor(surface.Field.Seed);
        var startX = Mathf.FloorToInt((area.Position.X - jitter) / 2.5);
        var endX = Mathf.FloorToInt((area.End.X + jitter) / 2.5);
        var startZ = Mathf.FloorToInt((area.Position.Y - jitter) / 2.5);
        var endZ = Mathf.FloorToInt((area.End.Y + jitter) / 2.5);
        if (qualityDensity > 0f)
        {
            // Allocated once outside the loops and reused for every site; PatchesAround writes
            // from index 0 each time.
            Span<DeadSite> patchesInto = stackalloc DeadSite[MaxPatches];
            for (var cz = startZ; cz <= endZ; cz++)
                for (var cx = startX; cx <= endX; cx++)
                    if (TryAt(surface, standSeeds, qualityDensity, cx, cz, out var site))
                    {
                        sites.Add(site);
                        var held = PatchesAround(surface, cx, cz, site, patchesInto);
                        for (var i = 0; i < held; i++) sites.Add(patchesInto[i]);
                    }
        }
        if (ledger is not null && ledger.Count > 0)
        {
            Span<float> slots = stackalloc float[15];
            foreach (var (key, _) in ledger.FelledAt)
            {
                var packed = TreeId.FromPacked(key);
                if (ledger.GrowthOf(packed) != TreeGrowth.Stump) continue;
                if (!TreeIndex.At(surface, packed, 1f, slots, out var felledTree, null) || !LeavesFelledStump(in felledTree) || BushCuts.IsCut((float)felledTree.Position.X, (float)felledTree.Position.Z)) continue;
                // The Rect2's Y axis holds world z, and the margin here is the same one the cell
                // scan uses.
                if (felledTree.Position.X < area.Position.X - jitter || felledTree.Position.X > area.End.X + jitter) continue;
                if (felledTree.Position.Z < area.Position.Y - jitter || felledTree.Position.Z > area.End.Y + jitter) continue;
                // A felled stump keeps the tree's own yaw and is sized from its stem rather than
                // hashed.
                sites.Add(new(21, (float)felledTree.Position.X, (float)felledTree.Position.Z, FelledStumpScale(felledTree), felledTree.Yaw));
            }
        }
        return sites;
    }

    /// <summary>Whether a felled tree leaves a standing stump: any stage but the first.</summary>
    public static bool LeavesFelledStump(in TreePlacement tree) => tree.Stage != default;

    /// <summary>The ground the deadwood sites cover, so trees keep off it.</summary>
    public readonly struct Footprints
    {
        private readonly DeadSite[] _sites;

        /// <summary>
        /// Copies the list, so any later change to the caller's list leaves these footprints
        /// unchanged.
        /// </summary>
        public Footprints(List<DeadSite> sites) => _sites = [.. sites];

        public bool IsEmpty => _sites.Length == 0;

        /// <summary>Whether a point is on a piece of deadwood.</summary>
        public bool Covers(float x, float z)
        {
            // Every site is checked in turn, so the cost grows with the number of sites.
            foreach (var site in _sites)
            {
                var ex = x - site.X;
                var ez = z - site.Z;
                if (PropMaterial.IsLog(site.Mesh))
                {
                    // A log lies along its own yaw: its length along that lie, its width across it.
                    var cos = MathF.Cos(site.Yaw);
                    var sin = MathF.Sin(site.Yaw);
                    // This frame is the inverse of the yaw rotation in PatchesAround, so
                    // lengthwise and acrosswise give back the local offsets there; change both
                    // together or logs and their patches stop lining up.
                    var lengthwise = (cos * ex) - (sin * ez);
                    var acrosswise = (sin * ex) + (cos * ez);
                    // At scale 1.2 a log covers 1.95 to each side of its centre along its length
                    // and 0.686 across it.
                    if (MathF.Abs(lengthwise) <= (Deadwood.LogHalfLength * site.Scale) + 0.15f && MathF.Abs(acrosswise) <= (0.322f * site.Scale) + Margin) return true;
                }
                else if (PropMaterial.IsMossPatch(site.Mesh))
                {
                    // A moss patch covers its 0.82 base disc, scaled.
                    var r = (0.82f * site.Scale) + 0.1f;
                    if ((ex * ex) + (ez * ez) <= r * r) return true;
                }
                else
                {
                    // Anything else covers its 0.544 base disc, scaled, plus the margin.
                    var r = (0.544f * site.Scale) + Margin;
                    if ((ex * ex) + (ez * ez) <= r * r) return true;
                }
            }
            return false;
        }
    }
}
