using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Features;
using Zalteno.Core.World.Salvage;

namespace Zalteno.Core.Vehicles;

/// <summary>
/// Vehicle wrecks: derelict cars that rest on shores and lie among salvage piles at landmarks.
/// Placement is seeded from stable cell/landmark coordinates.
/// </summary>
public static class WreckSites
{
    /// <summary>Marks an id as a seeded wreck site; the type index sits in the low 16 bits.</summary>
    public const long SeededBit = 0x20000;

    public const long PlacedBit = 0x4000_0000_0000_0000;

    /// <summary>Fraction of the landmark radius at which wrecks are placed around its centre.</summary>
    private const float Offset = 0.34f;

    /// <summary>Edge of the synthetic beach-reference lattice (no terrain feature behind it).</summary>
    public const float BeachCell = 1100f;

    /// <summary>Radius of the outer ring probed for both sea and land around a coast point.</summary>
    public const float BeachReach = 160f;

    /// <summary>How far a beach site can show itself.</summary>
    public const float BeachSiteReach = 937.865f;

    /// <summary>Bit 8 of a beach site's id.</summary>
    private const int BeachTag = 0x100;

    /// <summary>Depth (m) a shore point is waded out to.</summary>
    private const float Wading = 0.42f;

    /// <summary>Samples per side of the coast grid laid over a beach cell.</summary>
    private const int CoastGrid = 10;

    /// <summary>
    /// Packs the rounded centre into bits 40-61 (x) and 18-39 (z), 22 bits each, with SeededBit at
    /// bit 17 and the type in bits 0-15. Coordinates wrap outside roughly ±2,097,152; for example,
    /// x = -5 is stored as 0x3FFFFB.
    /// </summary>
    public static long IdFor(float cx, float cz, int typeIndex)
    {
        long px = (long)Mathf.Round(cx) & 0x3FFFFF;
        long pz = (long)Mathf.Round(cz) & 0x3FFFFF;
        return (px << 40) | (pz << 18) | SeededBit | (typeIndex & 0xFFFF);
    }

    /// <summary>The landmark centre inside a placement id (22 bits each, signed round trip).</summary>
    public static (float X, float Z) CentreOf(long id)
    {
        static float Unpack(long bits)
        {
            // Sign-extends a 22-bit field: 0x3FFFFB ^ 0x200000 = 0x1FFFFB, and subtracting
            // 0x200000 gives -5 back. Values below 0x200000 come back unchanged.
            return (int)((bits ^ 0x200000) - 0x200000);
        }

        return (Unpack((id >> 40) & 0x3FFFFF), Unpack((id >> 18) & 0x3FFFFF));
    }

    /// <summary>Wrecks resting at one landmark, each beside a pile that is there.</summary>
    public static void WrecksOf(
        LandmarkFeature landmark,
        Func<float, float, float> heightAt,
        List<WreckPlacement> into)
    {
        (float cx, float cz) = landmark.Centre;
        // The key comes only from the landmark's rounded centre, so the same landmark always
        // yields the same wrecks.
        int key = (int)WorldSeed.Mix((uint)Mathf.Round(cx) ^ 0x5EED1EU, (uint)Mathf.Round(cz));
        var sites = new List<Vector2>();
        // Sorted by site index so the hash order is stable.
        List<VehicleSpec> specs = new(VehicleSpec.All.Values);
        // Hashes are keyed by SiteIndex, but sites and piles depend on which earlier specs placed
        // a wreck, so the iteration order must be fixed.
        specs.Sort((a, b) => a.SiteIndex.CompareTo(b.SiteIndex));
        foreach (VehicleSpec spec in specs)
        {
            int t = spec.SiteIndex;
            if (t <= 0 || spec.Floats || !spec.WreckChance.TryGetValue(landmark.Kind, out float chance))
                continue;
            // Hash slot 0 decides presence, slot 1 the ring heading and slot 2 the yaw, so the
            // three stay independent.
            if (WorldSeed.ToUnit(WorldSeed.Hash(key, t, 0)) >= chance)
                continue;
            // The piles already there are the evidence; the wrecks rest among them.
            var piles = new List<SalvagePlacement>();
            SalvageSites.PilesOf(landmark, heightAt, piles);
            float heading = WorldSeed.ToUnit(WorldSeed.Hash(key, t, 1)) * Mathf.Tau;
            float r = Offset * landmark.Radius;
            var at = new Vector2(cx, cz);
            // Starting below zero means the first candidate is always accepted, even with no piles
            // and no sites, when nearest stays float.MaxValue.
            float apart = -1f;
            for (int a = 0; a < 8; a++)
            {
                float angle = heading + a * Mathf.Tau / 8f;
                var candidate = new Vector2(cx + Mathf.Cos(angle) * r, cz + Mathf.Sin(angle) * r);
                float nearest = float.MaxValue;
                foreach (SalvagePlacement pile in piles)
                    nearest = Mathf.Min(nearest, candidate.DistanceTo(new Vector2(pile.Position.X, pile.Position.Z)));
                foreach (Vector2 other in sites)
                    nearest = Mathf.Min(nearest, candidate.DistanceTo(other) * 0.5f);
                if (nearest > apart)
                {
                    apart = nearest;
                    at = candidate;
                }
            }
            sites.Add(at);
            float yaw = WorldSeed.ToUnit(WorldSeed.Hash(key, t, 2)) * Mathf.Tau;
            into.Add(new WreckPlacement(IdFor(cx, cz, t), spec.Id, new Vector3(at.X, heightAt(at.X, at.Y), at.Y), yaw));
        }
    }

    /// <summary>True for a beach wreck's id.</summary>
    public static bool IsBeachSite(long id)
    {
        return (id & BeachTag) != 0;
    }

    /// <summary>
    /// How far a site can show itself: beach sites use <see cref="BeachSiteReach"/>, everything
    /// else a fixed 128 m.
    /// </summary>
    public static float SiteReach(long id)
    {
        return IsBeachSite(id) ? BeachSiteReach : 128f;
    }

    /// <summary>
    /// Beach wrecks per seed per beach cell, settled where they can be stood. Candidates are the
    /// cell's sea-land crossings, not its arbitrary centre; each winner is then landed on the
    /// nearest shore via <see cref="Landing"/>.
    /// </summary>
    public static void BeachWrecksOf(TerrainField field, int ix, int iz,
        Func<float, float, float> heightAt, List<WreckPlacement> into)
    {
        var placedAt = new List<Vector2>();
        float cellX = (ix + 0.5f) * BeachCell;
        float cellZ = (iz + 0.5f) * BeachCell;
        int key = field.Seed.Derive("beach-wrecks");
        List<Vector2> crossings = null;
        // Sorted by site index so the hash order is stable.
        List<VehicleSpec> beachSpecs = new(VehicleSpec.All.Values);
        beachSpecs.Sort((a, b) => a.SiteIndex.CompareTo(b.SiteIndex));
        foreach (VehicleSpec spec in beachSpecs)
        {
            int t = spec.SiteIndex;
            if (t <= 0 || spec.BeachChance <= 0f)
                continue;
            // Each spec uses slots t*4 upward: +0 for presence, +1 for the crossing pick, +3 for
            // the turn.
            if (WorldSeed.ToUnit(WorldSeed.Hash(key, ix, iz, t * 4)) >= spec.BeachChance)
                continue;
            // The coast grid is sampled lazily, only once some spec passes its chance, and then
            // reused for the rest of the cell.
            crossings ??= CoastCrossings(cellX, cellZ, heightAt);
            // An empty coast stays empty for every later spec, so the whole cell is abandoned.
            if (crossings.Count == 0)
                return;
            uint pick = WorldSeed.Hash(key, ix, iz, t * 4 + 1);
            Vector2 from = crossings[(int)(pick % (uint)crossings.Count)];
            // Seeded turn for the shore scan and the resting yaw.
            float turn = WorldSeed.ToUnit(WorldSeed.Hash(key, ix, iz, t * 4 + 3));
            (Vector3 At, float Yaw)? found = Landing(field, from, turn, heightAt, placedAt);
            if (found is null)
                continue;
            (Vector3 At, float Yaw) = found.Value;
            // Later specs in this cell must keep 14 m clear of this one.
            placedAt.Add(new Vector2(At.X, At.Z));
            // The tag goes into the type bits of the id, which is what IsBeachSite reads.
            into.Add(new WreckPlacement(IdFor(cellX, cellZ, t | BeachTag), spec.Id, At, Yaw));
        }
    }

    /// <summary>
    /// The coast near a beach cell: the midpoints between neighbouring grid samples where one is
    /// land and the other sea, over a <see cref="CoastGrid"/> by <see cref="CoastGrid"/> grid.
    /// </summary>
    private static List<Vector2> CoastCrossings(float cx, float cz, Func<float, float, float> heightAt)
    {
        const float step = BeachCell / CoastGrid;
        var sea = new bool[CoastGrid, CoastGrid];
        var at = new Vector2[CoastGrid, CoastGrid];
        for (int ez = 0; ez < CoastGrid; ez++)
        for (int ex = 0; ex < CoastGrid; ex++)
        {
            at[ex, ez] = new Vector2(cx - BeachCell / 2f + (ex + 0.5f) * step,
                cz - BeachCell / 2f + (ez + 0.5f) * step);
            // Only whether neighbouring flags differ is used below, so each crossing depends only
            // on which side of height 0 a sample falls.
            sea[ex, ez] = heightAt(at[ex, ez].X, at[ex, ez].Y) >= 0f;
        }

        var edges = new List<Vector2>();
        for (int ez = 0; ez < CoastGrid; ez++)
        for (int ex = 0; ex < CoastGrid; ex++)
        {
            if (ex + 1 < CoastGrid && sea[ex, ez] != sea[ex + 1, ez])
                edges.Add((at[ex, ez] + at[ex + 1, ez]) * 0.5f);
            if (ez + 1 < CoastGrid && sea[ex, ez] != sea[ex, ez + 1])
                edges.Add((at[ex, ez] + at[ex, ez + 1]) * 0.5f);
        }

        return edges;
    }

    /// <summary>
    /// Where a hulk lands near a coast point: the nearest sea-land crossing along sixteen rays from
    /// it, waded out to <see cref="Wading"/> depth, on low ground and clear of placed wrecks and
    /// landmarks. Returns <c>null</c> where the point is not near both sea and land, or where no
    /// ray finds a usable crossing.
    /// </summary>
    private static (Vector3 At, float OutwardYaw)? Landing(
        TerrainField field, Vector2 from, float turn, Func<float, float, float> heightAt,
        List<Vector2> placed)
    {
        // Only a point with both sea and land around it is near a coast.
        bool inWater = heightAt(from.X, from.Y) < 0f;
        bool onLand = !inWater;
        const int span = 16;
        const float step = 6.2831855f / span;
        // Stops as soon as both sea and land have been seen.
        for (int a = 0; a < span && !(inWater && onLand); a++)
        {
            float angle = a * step;
            // Even rays probe at BeachReach and odd rays at 80 m, so both a near ring and a far
            // ring are checked.
            float r = a % 2 == 0 ? BeachReach : 80f;
            bool water = heightAt(from.X + Mathf.Cos(angle) * r, from.Y + Mathf.Sin(angle) * r) < 0f;
            inWater |= water;
            onLand |= !water;
        }
        if (!(inWater && onLand))
            return null;

        const int steps = 53;
        Vector2 best = default;
        Vector2 bestSeaward = default;
        float bestReach = float.MaxValue;

        Vector2 Wade(Vector2 edge, Vector2 seaward)
        {
            Vector2 p = edge;
            // dir is a unit vector, so each step moves 1 m. Wading stops at Wading depth or after
            // 30 m, whichever comes first.
            for (int w = 0; w < 30 && heightAt(p.X, p.Y) > -Wading; w++)
                p += seaward;
            return p;
        }

        void Consider(Vector2 at, Vector2 seaward, float reach)
        {
            // Low ground with no high bank just behind it.
            Vector2 behind = at - seaward * 6f;
            // Rejects ground higher than 1.5 m, and a bank higher than 4 m sitting 6 m inland.
            if (heightAt(at.X, at.Y) > 1.5f || heightAt(behind.X, behind.Y) > 4f)
                return;
            foreach (Vector2 existing in placed)
            {
                if (at.DistanceTo(existing) < 14f)
                    return;
            }
            foreach (TerrainFeature nearby in field.Features.Enumerate(at.X, at.Y, 40f))
            {
                if (nearby is LandmarkFeature poi)
                {
                    (float px, float pz) = poi.Centre;
                    // Keeps beach wrecks 12 m outside any landmark's radius.
                    if (at.DistanceTo(new Vector2(px, pz)) < poi.Radius + 12f)
                        return;
                }
            }
            if (reach < bestReach)
            {
                best = at;
                bestSeaward = seaward;
                bestReach = reach;
            }
        }

        // Rays start at the seeded turn; a ray stops once it is longer than the best crossing.
        for (int ray = 0; ray < 16; ray++)
        {
            float crossing = (turn + ray / 16f) * Mathf.Tau;
            var dir = new Vector2(Mathf.Cos(crossing), Mathf.Sin(crossing));
            const float pace = 3f;
            int land = -1, sea = -1, shore = -1;
            // A ray stops once it is longer than the best crossing found so far, so later rays can
            // only shorten bestReach. 53 steps of 3 m is 159 m, just inside BeachReach.
            for (int s = 0; s <= steps && s * pace < bestReach; s++)
            {
                Vector2 probe = from + dir * (s * pace);
                float h = heightAt(probe.X, probe.Y);
                if (h >= 0.15f)
                {
                    // Land met within 12 steps (36 m) of open sea means the ray crossed from sea
                    // to land, so the seaward direction is back along the ray (-dir).
                    if (sea >= 0 && s - sea <= 12)
                    {
                        // Wading starts from the first sea-level sample after the deep water if
                        // one was seen, otherwise from this land sample.
                        Consider(Wade(from + dir * ((shore >= 0 ? shore : s) * pace), -dir), -dir, s * pace);
                        break;
                    }

                    land = s;
                    sea = -1;
                    shore = -1;
                }
                else if (h < -0.6f)
                {
                    // The mirror case: deep water within 36 m of land is a land-to-sea crossing,
                    // and seaward is along the ray.
                    if (land >= 0 && s - land <= 12)
                    {
                        Consider(Wade(from + dir * ((shore >= 0 ? shore : land) * pace), dir), dir, s * pace);
                        break;
                    }

                    sea = s;
                    land = -1;
                    shore = -1;
                }
                else if (land >= 0 && shore < 0 && h < 0f)
                {
                    shore = s;
                }
                else if (sea >= 0 && h >= 0f)
                {
                    shore = s;
                }
            }
        }

        if (bestReach == float.MaxValue)
            return null;

        // atan2(x, z) faces the hulk seaward. turn in [0, 1) then adds a seeded tilt of -15° to
        // +15°.
        float yaw = Mathf.Atan2(bestSeaward.X, bestSeaward.Y) + (turn - 0.5f) * Mathf.DegToRad(30f);
        return (new Vector3(best.X, heightAt(best.X, best.Y), best.Y), yaw);
    }

    /// <summary>
    /// Wrecks within a radius of a point: those of the landmarks in reach and of every beach cell
    /// whose wrecks may stand inside it.
    /// </summary>
    public static void Near(TerrainField field, float x, float z, float radius,
        Func<float, float, float> heightAt, List<WreckPlacement> into)
    {
        // Compared against squared distances, so no square root is needed.
        float reach = radius * radius;

        void Keep(int before)
        {
            // Iterating backwards keeps RemoveAt from shifting entries not yet checked. Only
            // entries added since before are touched.
            for (int i = into.Count - 1; i >= before; i--)
            {
                float dx = into[i].Position.X - x, dz = into[i].Position.Z - z;
                if (dx * dx + dz * dz > reach)
                    into.RemoveAt(i);
            }
        }

        foreach (TerrainFeature feature in field.Features.Enumerate(x, z, radius))
        {
            if (feature is LandmarkFeature landmark)
            {
                int before = into.Count;
                WrecksOf(landmark, heightAt, into);
                // A wreck can rest outside the asked radius; drop those.
                Keep(before);
            }
        }

        // Beach wrecks can sit far from their own cell's centre.
        float span = radius + BeachSiteReach;
        // Beach wrecks can land up to BeachSiteReach from their cell. For example, radius 100
        // gives span 1037.865, so about one cell on each side is visited.
        int x0 = Mathf.FloorToInt((x - span) / BeachCell), x1 = Mathf.FloorToInt((x + span) / BeachCell);
        int z0 = Mathf.FloorToInt((z - span) / BeachCell), z1 = Mathf.FloorToInt((z + span) / BeachCell);
        for (int iz = z0; iz <= z1; iz++)
        for (int ix = x0; ix <= x1; ix++)
        {
            int before = into.Count;
            BeachWrecksOf(field, ix, iz, heightAt, into);
            Keep(before);
        }
    }
}
