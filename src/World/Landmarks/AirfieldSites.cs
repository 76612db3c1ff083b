using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Civil;

namespace Zalteno.Core.World.Landmarks;

/// <summary>
/// Where the aircraft may live, and how the ground around them is prepared.
///
/// Each site's ground is levelled by <see cref="Flatten"/>; <see cref="GrassFactor"/> thins the
/// grass on and next to the tarmac, and <see cref="TryAt"/> reserves the clearway around a site.
/// </summary>
public static class AirfieldSites
{
    // ----- Geometry, relative to the threshold point ------------------------------

    public const float DefaultRunwayLength = 800f;
    public const float DefaultRunwayWidth = 28f;
    public const float ApproachClearwayLength = 96f;
    public const float ApproachClearwayHalfWidth = 12f;
    public const float DeckHeight = 0.05f;

    public const float TaxiwayHalfWidth = 9f;
    /// <summary>
    /// The apron spans local x 31 to 85 and z -78 to -2, mirrored in x when the apron side is -1.
    /// </summary>
    public const float ApronCentreX = 58f;
    public const float ApronCentreZ = -40f;
    public const float ApronHalfX = 27f;
    public const float ApronHalfZ = 38f;

    public const float HangarLocalX = 70f;
    public const float TowerLocalX = 54f;
    public const float TowerLocalZ = -89f;

    // ----- Ground preparation bands (metres from the tarmac) ----------------------

    public const float RoadMargin = 16f;

    /// <summary>Within this distance of the tarmac the ground is held at the site height.</summary>
    public const float PadMargin = 16f;

    /// <summary>Past this distance the terrain is returned unchanged by <see cref="Flatten"/>.</summary>
    public const float BlendMargin = 48f;

    /// <summary>Reach past the tarmac for the grass weighting: a belt of bare soil, then a
    /// feather up to full grass.</summary>
    private const float GrassBareMargin = 2.5f;
    private const float GrassFeather = 3.5f;

    // ----- Derived, for callers reasoning about "am I on an airfield" -------------

    /// <summary>Bounding circle around a site's centre; anything outside it is never
    /// affected by that site.</summary>
    public const float BoundingRadius = 520f;
    private const float BoundingRadiusSq = BoundingRadius * BoundingRadius;
    /// <summary>
    /// More than twice BoundingRadius, so no two sites' affected areas overlap.
    /// </summary>
    private const float MinSpacing = 2200f;

    /// <summary>
    /// Index 0 names the start-island site. Ring sites use the index matching their number.
    /// </summary>
    private static readonly string[] ArchipelagoNames =
    {
        "Zalteno", "Skärgård", "Nordvik", "Fjordhamn",
    };

    // Search passes, strictest first: (maximum height spread, maximum height).
    private static readonly (float MaxSpread, float MaxHeight)[] Passes =
    {
        (12f, 140f), (22f, 220f), (36f, 360f),
    };

    // ==================================================================
    // Public query
    // ==================================================================

    public static IReadOnlyList<AirfieldSite> Of(TerrainField field) => Sites(field);

    /// <summary>
    /// ??= stores civil.Airfields on the field on first use. Later calls read the stored array.
    /// </summary>
    private static AirfieldSite[] Sites(TerrainField field) => field.AirfieldCache ??= field.Civil.Airfields;

    // ==================================================================
    // Terrain integration
    // ==================================================================

    /// <summary>
    /// Prepared ground under the flight pad. Holds raw height at the site base near the
    /// tarmac, with a smoothstep blend band beyond; identity outside it.
    /// </summary>
    /// <param name="field">Owning terrain field; airfield cache stores build output.</param>
    /// <param name="x">World x.</param>
    /// <param name="z">World z.</param>
    /// <param name="raw">Unprepared terrain height.</param>
    public static float Flatten(TerrainField field, float x, float z, float raw) =>
        Flatten(field.AirfieldCache ?? Sites(field), x, z, raw);

    /// <summary>
    /// <see cref="Flatten"/> against an explicit, caller-held site array.
    /// </summary>
    public static float Flatten(IReadOnlyList<AirfieldSite> sites, float x, float z, float raw)
    {
        // Returns on the first site in reach. Sites built by Site are at least MinSpacing (2200 m)
        // apart, more than two BoundingRadius circles (1040 m), so at most one of them can hold a
        // point.
        for (int i = 0; i < sites.Count; i++)
        {
            AirfieldSite site = sites[i];
            float dx = (float)(x - site.Centre.X);
            float dz = (float)(z - site.Centre.Z);
            // Squared centre distance rejects far sites before the costlier TarmacDistance, and it
            // needs no square root.
            if (dx * dx + dz * dz >= BoundingRadiusSq)
                continue;

            float d = site.TarmacDistance(x, z);
            if (d >= BlendMargin)
                continue;
            if (d <= PadMargin)
                return (float)site.Centre.Y;

            // Smoothstep across the 32 m band between PadMargin and BlendMargin. At d = 32, t = 1
            // - 16/32 = 0.5, which smoothstep keeps at 0.5, so the result is halfway between raw
            // and the site height. At d = 16 the result is the site height; at d = 48 it is raw.
            float t = 1f - (d - PadMargin) / (BlendMargin - PadMargin);
            t = t * t * (3f - 2f * t);
            return (float)(raw + (site.Centre.Y - raw) * t);
        }

        return raw;
    }

    /// <summary>
    /// True on the paved airfield deck (runway/taxi/apron), inside <paramref name="margin"/>
    /// metres of it.
    /// </summary>
    public static bool OnTarmac(TerrainField field, float x, float z, float margin = 0f)
    {
        foreach (AirfieldSite site in field.AirfieldCache ?? Sites(field))
        {
            float dx = (float)(x - site.Centre.X);
            float dz = (float)(z - site.Centre.Z);
            if (dx * dx + dz * dz >= BoundingRadiusSq)
                continue;

            if (site.TarmacDistance(x, z) <= margin)
                return true;
        }

        return false;
    }

    /// <summary>
    /// The airfield whose clearway holds (x, z), and whether there was one. <c>margin</c> widens
    /// the hold past its edges.
    /// </summary>
    public static bool TryAt(TerrainField field, float x, float z, float margin, out AirfieldSite found)
    {
        AirfieldSite[] all = field.AirfieldCache ?? Sites(field);
        // Negative margins shrink the hold, but the reach never shrinks below BoundingRadius.
        float hold = 16f + margin;
        float reach = BoundingRadius + System.MathF.Max(margin, 0f);
        float reachSq = reach * reach;
        for (int i = 0; i < all.Length; i++)
        {
            AirfieldSite site = all[i];
            float dx = (float)(x - site.Centre.X);
            float dz = (float)(z - site.Centre.Z);
            if (dx * dx + dz * dz >= reachSq)
                continue;
            if (site.ClearwayDistance(x, z) <= hold)
            {
                found = site;
                return true;
            }
        }

        found = default;
        return false;
    }

    /// <summary>
    /// True inside an airfield's clearway, widened by <paramref name="margin"/>.
    /// </summary>
    public static bool Covers(TerrainField field, float x, float z, float margin = 0f) =>
        TryAt(field, x, z, margin, out _);

    /// <summary>
    /// The nearest site centre and its ground distance. No gate: when any site exists there
    /// is always exactly one nearest.
    /// </summary>
    public static bool TryNearest(TerrainField field, float x, float z, out AirfieldSite nearest, out float distance)
    {
        IReadOnlyList<AirfieldSite> all = Of(field);
        nearest = default;
        distance = float.MaxValue;
        float bestSq = float.MaxValue;
        for (int i = 0; i < all.Count; i++)
        {
            float dx = (float)(x - all[i].Centre.X);
            float dz = (float)(z - all[i].Centre.Z);
            float distSq = dx * dx + dz * dz;
            if (distSq < bestSq)
            {
                bestSq = distSq;
                nearest = all[i];
            }
        }

        // True only when at least one site exists. On an empty list nearest is default and
        // distance stays float.MaxValue.
        if (bestSq < float.MaxValue)
        {
            distance = MathF.Sqrt(bestSq);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Grass-surface weighting under/around a site's hard deck: 0 where tarmac lies (bare
    /// soil), 1 well clear, a smooth feather between.
    /// </summary>
    public static float GrassFactor(TerrainField field, float x, float z)
    {
        AirfieldSite[] all = field.AirfieldCache ?? Sites(field);
        float factor = 1f;
        for (int i = 0; i < all.Length; i++)
        {
            AirfieldSite site = all[i];
            float dx = (float)(x - site.Centre.X);
            float dz = (float)(z - site.Centre.Z);
            if (dx * dx + dz * dz >= BoundingRadiusSq)
                continue;

            // A 2.5 m belt past the tarmac is bare (0). Grass then feathers in over 3.5 m: at
            // tarmac distance 4.25 m, inner = 1.75, f = 0.5, and smoothstep keeps 0.5.
            float inner = site.TarmacDistance(x, z) - GrassBareMargin;
            if (inner <= 0f)
                return 0f;
            if (inner < GrassFeather)
            {
                float f = inner / GrassFeather;
                f = f * f * (3f - 2f * f);
                // The lowest weight across sites wins. A bare point returns 0 at once.
                factor = MathF.Min(factor, f);
            }
        }

        return factor;
    }

    /// <summary>
    /// Chooses the world's airfield sites: one near each continent when the world has
    /// continents, otherwise one near the start island plus up to three further out.
    /// </summary>
    internal static AirfieldSite[] Site(TerrainField field, CivilView civil)
    {
        List<AirfieldSite> sites = new();
        ContinentField continents = field.Continents;
        if (continents != null)
        {
            // One site per continent, searched from its centre; the first continent searches
            // from the showroom instead when there is one.
            IReadOnlyList<ContinentLayout.Continent> flowns = continents.Layout.Continents;
            int flownIndex = 0;
            for (int c = 0; c < flowns.Count; c++)
            {
                ContinentLayout.Continent cont = flowns[c];
                // For radii 1000 m and 2000 m the reach is max(600, 800) = 800 m.
                float reach = MathF.Max(600f, MathF.Min(cont.RadiusX, cont.RadiusZ) * 0.8f);
                float pullX = cont.X;
                float pullZ = cont.Z;
                if (c == 0 && civil.Showroom is Vector3 gift)
                {
                    pullX = (float)gift.X;
                    pullZ = (float)gift.Z;
                    // A search pulled to the showroom is capped at 1400 m.
                    reach = MathF.Min(reach, 1400f);
                }

                if (!TrySiteNear(field, civil, pullX, pullZ, reach, sites, out Vector3 centre, out float yaw, out int side))
                    continue;
                // Counts only placed sites, so ordinals stay 1..n even when a continent yields
                // none.
                flownIndex++;
                int ordinal = flownIndex;
                string raw = $"F {ordinal}";
                sites.Add(new AirfieldSite(ordinal, raw, $"{raw} {cont.Name}", centre, yaw, DefaultRunwayLength, DefaultRunwayWidth, side));
            }
        }
        else
        {
            // Archipelago fallback: one site near the start island first.
            float innerReach = MathF.Max(900f, field.Preset.StartIslandRadius * 1.15f);
            if (TrySiteNear(field, civil, 0f, 0f, innerReach, sites, out Vector3 inner, out float innerYaw, out int innerSide))
                sites.Add(new AirfieldSite(1, "F 1", $"F 1 {ArchipelagoNames[0]}", inner, innerYaw, DefaultRunwayLength, DefaultRunwayWidth, innerSide));

            // Then up to three more, spread around a ring scaled to the world size.
            float islandReach = MathF.Min(field.Preset.WorldRadius * 0.78f, 9500f);
            // The outer ring needs a world radius above about 2051 m (1600 / 0.78).
            if (islandReach > 1600f)
            {
                float radius = islandReach * 0.58f;
                // The count check caps the archipelago at four sites in total.
                for (int j = 0; j < 3 && sites.Count < 4; j++)
                {
                    // Three pulls 120° apart, turned 0.55 rad off the axes.
                    float ang = j * MathF.PI * 2f / 3f + 0.55f;
                    float pullX = MathF.Cos(ang) * radius;
                    float pullZ = MathF.Sin(ang) * radius;
                    if (!TrySiteNear(field, civil, pullX, pullZ, islandReach * 0.45f, sites, out Vector3 site, out float yaw, out int side))
                        continue;
                    // Numbering follows placement order, so a failed pull shifts later names down.
                    int n = sites.Count + 1;
                    string name = n - 1 < ArchipelagoNames.Length ? ArchipelagoNames[n - 1] : $"Bas {n}";
                    string raw = $"F {n}";
                    sites.Add(new AirfieldSite(n, raw, $"{raw} {name}", site, yaw, DefaultRunwayLength, DefaultRunwayWidth, side));
                }
            }
        }

        if (sites.Count > 0)
        {
            GD.Print($"[airfields] {sites.Count} sited: " +
                string.Join(", ", sites.ConvertAll(airfield => $"{airfield.Name} ({airfield.RunwayLabel()}) at ({airfield.Centre.X:0}, {airfield.Centre.Z:0}) h={airfield.Centre.Y:0.0}m")));
        }
        else
        {
            GD.PrintErr("[airfields] no suitable ground found; world has no airfields.");
        }

        return sites.ToArray();
    }

    /// <summary>
    /// Walk a spiral of rings out from the pull centre and keep the best candidate of the
    /// first pass that yields one. Passes are tried strictest first.
    /// </summary>
    private static bool TrySiteNear(TerrainField field, CivilView civil, float originX, float originZ, float maxRadius,
        List<AirfieldSite> existing, out Vector3 bestCentre, out float bestYaw, out int bestSide)
    {
        bestCentre = default;
        bestYaw = 0f;
        bestSide = 1;
        float bestMetric = float.MaxValue;
        bool found = false;

        Vector3? showroom = civil.Showroom;
        float worldRadius = field.Preset.WorldRadius;
        float searchRadius = worldRadius - BoundingRadius;
        foreach ((float maxSpread, float maxHeight) in Passes)
        {
            const float step = 110f;
            const int rings = 100;
            // Reset per pass, so a looser pass never competes with a stricter pass's result.
            bestMetric = float.MaxValue;
            found = false;
            for (int ring = 1; ring <= rings; ring++)
            {
                // The rings follow a sunflower spiral: the radius grows as the square root of the
                // ring and the angle turns by the golden angle, so candidates cover the disc
                // evenly. Ring 1 sits at 110 m and ring 100 at 1100 m, so a maxRadius above 1100 m
                // searches no further.
                float r = step * MathF.Sqrt(ring);
                if (r > maxRadius)
                    break;

                const float golden = 2.399963f; // ~137.5 degrees
                float ang = ring * golden;
                float cx = originX + MathF.Cos(ang) * r;
                float cz = originZ + MathF.Sin(ang) * r;
                // Keeps the candidate's whole bounding circle inside the world radius, measured
                // from the world origin.
                if (cx * cx + cz * cz > searchRadius * searchRadius)
                    continue;

                // Spacing against the centres of sites already placed.
                bool tooClose = false;
                for (int e = 0; e < existing.Count; e++)
                {
                    float edx = (float)(cx - existing[e].Centre.X);
                    float edz = (float)(cz - existing[e].Centre.Z);
                    if (edx * edx + edz * edz < MinSpacing * MinSpacing)
                    {
                        tooClose = true;
                        break;
                    }
                }

                if (tooClose)
                    continue;

                // Keep the whole site clear of the showroom.
                if (showroom is Vector3 hub)
                {
                    float hdx = (float)(cx - hub.X);
                    float hdz = (float)(cz - hub.Z);
                    if (hdx * hdx + hdz * hdz < BoundingRadius * BoundingRadius)
                        continue;
                }

                float y0 = field.BaseHeight(cx, cz);
                if (y0 < 2.5f)
                    continue;
                // The 4 m tolerance matches the cheap ring in EvaluateCandidate. The probes then
                // apply maxHeight strictly.
                if (y0 > maxHeight + 4f)
                    continue;
                if (civil.SettlementAt(cx, cz) != null)
                    continue;

                // Candidate orientations: the runway's yaw and which side the apron
                // lies on; among survivors pick the flattest.
                for (int i = 0; i < 6; i++)
                {
                    // Six yaws in 30° steps cover a half turn. The apron side alternates with ring
                    // + i, so within one ring yaws 0°, 60° and 120° get one side and 30°, 90° and
                    // 150° get the other.
                    float yaw = i * (MathF.PI / 6f);
                    int side = ((ring + i) & 1) == 0 ? 1 : -1;
                    if (!EvaluateCandidate(field, civil, cx, cz, yaw, side, maxSpread, maxHeight, out float avgH, out float spread))
                        continue;

                    // A metre of height spread costs as much as 250 m of distance from the pull
                    // centre. A site 500 m out adds 2.
                    float metric = spread + r * 0.004f; // prefer flat, then near centre
                    if (metric < bestMetric)
                    {
                        bestMetric = metric;
                        bestCentre = new Vector3(cx, avgH, cz);
                        bestYaw = yaw;
                        bestSide = side;
                        found = true;
                    }
                }

                // A metric under 6 ends the ring walk early.
                if (found && bestMetric < 6f)
                    break; // rings only get farther; this one is good enough
            }

            // The first pass that yields any candidate wins, even if a looser pass might find
            // flatter ground.
            if (found)
                break; // a passing constraint set wins; don't relax further
        }

        return found;
    }

    private static bool EvaluateCandidate(TerrainField field, CivilView civil, float cx, float cz, float yaw,
        int apronSide, float maxSpread, float maxHeight, out float avgHeight, out float spread)
    {
        avgHeight = 0f;
        spread = 0f;

        float sin = MathF.Sin(yaw);
        float cos = MathF.Cos(yaw);

        // Cheap ring first.
        const float half = DefaultRunwayLength * 0.5f;
        // Four cheap samples (centre, both runway ends, apron centre) reject most candidates with
        // a 4 m tolerance before the civil overlap test and the probes run.
        float c0 = field.BaseHeight(cx, cz);
        float cLong = field.BaseHeight(cx + half * sin, cz + half * cos);
        float cLongNeg = field.BaseHeight(cx - half * sin, cz - half * cos);
        float lateral = apronSide * ApronCentreX;
        float apron = field.BaseHeight(cx + lateral * cos + ApronCentreZ * sin, cz - lateral * sin + ApronCentreZ * cos);
        float minH = MathF.Min(MathF.Min(c0, cLong), MathF.Min(cLongNeg, apron));
        float maxH = MathF.Max(MathF.Max(c0, cLong), MathF.Max(cLongNeg, apron));
        if (minH < 2f || maxH > maxHeight + 4f || maxH - minH > maxSpread + 4f)
            return false;

        if (OverlapsCivil(civil, cx, cz, sin, cos, apronSide))
            return false;

        // Ground probe inside the footprint.
        float low = float.MaxValue;
        float high = float.MinValue;
        float sum = 0f;
        int samples = 0;
        // Nine centreline probes, 100 m apart, from -400 m to +400 m along the runway.
        for (int i = -4; i <= 4; i++)
        {
            float t = i * (half / 4f);
            if (!ProbePoint(field, civil, cx, cz, sin, cos, 0f, t, maxHeight, ref low, ref high, ref sum, ref samples))
                return false;
        }

        // Four probes past the apron corners: lx is 25 or 91 (times apronSide) and lz is -84 or 4,
        // each 6 m beyond the apron's 27 m and 38 m half extents.
        for (int side = -1; side <= 1; side += 2)
        {
            float lx = apronSide * (ApronCentreX + side * 33f);
            for (int end = -1; end <= 1; end += 2)
            {
                float lz = ApronCentreZ + end * 44f;
                if (!ProbePoint(field, civil, cx, cz, sin, cos, lx, lz, maxHeight, ref low, ref high, ref sum, ref samples))
                    return false;
            }
        }

        spread = high - low;
        if (spread > maxSpread)
            return false;
        // Floors the site height at 2.5 m. This height is what Flatten holds
        // near the tarmac.
        avgHeight = MathF.Max(sum / samples, 2.5f);
        return true;
    }

    private static bool OverlapsCivil(CivilView civil, float cx, float cz, float sin, float cos, int apronSide)
    {
        const float halfLen = DefaultRunwayLength * 0.5f;
        const float halfW = DefaultRunwayWidth * 0.5f;
        const float apronInner = ApronCentreX - ApronHalfX;
        // The taxiway box spans from the runway edge (14 m) to the apron's inner edge (58 - 27 =
        // 31 m), centred at 22.5 m. Its half width is 8.5 + 2 = 10.5 m, so it overlaps both by 2
        // m. TaxiwayHalfWidth serves as its extent along the runway.
        float taxiCx = apronSide * ((halfW + apronInner) * 0.5f);
        float taxiHalfX = (apronInner - halfW) * 0.5f + 2f;

        float apronCx = apronSide * ApronCentreX;

        float LocalDist(float wx, float wz)
        {
            float dx = wx - cx;
            float dz = wz - cz;
            float lx = dx * cos - dz * sin;
            float lz = dx * sin + dz * cos;
            float d = BoxSdf(lx, lz, 0f, 0f, halfW, halfLen);
            d = MathF.Min(d, BoxSdf(lx, lz, apronCx, ApronCentreZ, ApronHalfX, ApronHalfZ));
            d = MathF.Min(d, BoxSdf(lx, lz, taxiCx, ApronCentreZ, taxiHalfX, TaxiwayHalfWidth));
            return d;
        }

        foreach (Settlement island in civil.Settlements)
        {
            // Coarse circle test, so LocalDist runs only for settlements near enough to matter.
            float bound = BoundingRadius + island.Reach + 16f;
            float ddx = island.X - cx;
            float ddz = island.Z - cz;
            if (ddx * ddx + ddz * ddz > bound * bound)
                continue;

            // A settlement centre must lie beyond BlendMargin plus its reach plus 8 m from the
            // tarmac, so the flatten band stays off it.
            if (LocalDist(island.X, island.Z) <= BlendMargin + island.Reach + 8f)
                return true;
        }

        // Road nodes more than 600 m from the candidate are skipped.
        float searchSq = 600f * 600f;
        foreach (Road road in civil.Roads)
        {
            float clearance = 48f + road.CoreHalfWidth + 10f;
            RoadNode[] nodes = road.Nodes;
            for (int i = 0; i < nodes.Length; i++)
            {
                float x = nodes[i].X;
                float z = nodes[i].Z;
                float ddx = x - cx;
                float ddz = z - cz;
                if (ddx * ddx + ddz * ddz > searchSq)
                    continue;
                if (LocalDist(x, z) <= clearance)
                    return true;
                if (i + 1 >= nodes.Length)
                    continue;
                // Each segment's midpoint is tested too, so a road whose nodes lie either side of
                // the tarmac is still caught.
                float midX = (x + nodes[i + 1].X) * 0.5f;
                float midZ = (z + nodes[i + 1].Z) * 0.5f;
                if (LocalDist(midX, midZ) <= clearance)
                    return true;
            }
        }

        return false;
    }

    /// <summary>Exact 2D signed distance to a box in local coordinates.</summary>
    private static float BoxSdf(float x, float z, float cx, float cz, float hx, float hz)
    {
        float dx = MathF.Abs(x - cx) - hx;
        float dz = MathF.Abs(z - cz) - hz;
        float outX = MathF.Max(dx, 0f);
        float outZ = MathF.Max(dz, 0f);
        // Negative inside the box. At its centre the result is minus the smaller half extent, e.g.
        // -14 for the 14 × 400 runway box.
        return MathF.Sqrt(outX * outX + outZ * outZ) + MathF.Min(MathF.Max(dx, dz), 0f);
    }

    private static bool ProbePoint(TerrainField field, CivilView civil, float cx, float cz, float sin, float cos, float lx, float lz,
        float maxHeight, ref float low, ref float high, ref float sum, ref int samples)
    {
        // Local lz runs along the runway and lx across it. LocalDist in OverlapsCivil applies the
        // inverse rotation.
        float wx = cx + lx * cos + lz * sin;
        float wz = cz - lx * sin + lz * cos;
        // The height before the airfield flatten, so a probe measures the site's own ground.
        float y = civil.PreAirfieldHeight(wx, wz);
        // Probes hold the strict limits: at least 2 m and at most maxHeight.
        if (y < 2f || y > maxHeight)
            return false;
        // A site must not stand on water.
        if (field.WaterBed(wx, wz) > 0f)
            return false;
        // Nor inside a monolith's clearance.
        if (MonolithSites.Covers(field, wx, wz, DefaultRunwayWidth))
            return false;

        low = MathF.Min(low, y);
        high = MathF.Max(high, y);
        sum += y;
        samples++;
        return true;
    }
}
