using System;
using System.Collections.Generic;
using Zalteno.Core.World.Gen.Features;

namespace Zalteno.Core.World.Gen;

/// <summary>
/// Resolved positions and heights for every authored signature. The height
/// field and the scene both read these, so they agree on the settled sites.
/// <para>
/// Oasis and frozen-lake basins are snapped to nearby ground that is level
/// and dry enough to hold them (<see cref="SnapBasin"/>). A canyon's hamlet
/// pad is set back from its rim. Every other signature keeps its authored
/// center, with the ground height beneath it.
/// </para>
/// </summary>
public sealed class SignatureSites
{
    /// <summary>The search radius around the authored position when a basin
    /// is settled.</summary>
    public const float Search = 900f;

    /// <summary>The largest radius a settled basin may claim.</summary>
    public const float MaxPondRadius = 76f;

    /// <summary>The depth of the mire's shallow pool.</summary>
    public const float MirePoolDepth = 2.4f;

    /// <summary>How far beyond a canyon's rim, across its direction, the
    /// hamlet pad is set.</summary>
    public const float CanyonRuinSetback = 95f;

    readonly List<SignatureSite> _sites = new();
    readonly List<SignatureSite> _oases = new();
    readonly List<SignatureSite> _climates = new();
    readonly Dictionary<(int, int), List<SignatureSite>> _byCell = new();

    public SignatureSites(WorldSeed seed, ContinentLayout layout,
                          Func<float, float, float> baseHeight,
                          float cellSize)
    {
        int shapeSeed = seed.Derive("signatures.shape");
        // slot counts every signature across all continents in layout order, so each site gets its
        // own value.
        int slot = 0;
        foreach (var continent in layout.Continents)
        {
            foreach (var spec in continent.Signatures)
            {
                var site = Resolve(continent.Id, spec, shapeSeed, slot++, baseHeight);
                _sites.Add(site);
                if (site.Kind == ContinentLayout.SignatureKind.Oasis)
                    _oases.Add(site);
                if (site.Kind is ContinentLayout.SignatureKind.Mire
                    or ContinentLayout.SignatureKind.Mangrove
                    or ContinentLayout.SignatureKind.DeadMarsh)
                    _climates.Add(site);
                // Sites that carry their own terrain features are indexed by
                // the cell their pad lies in.
                if (site.Kind is ContinentLayout.SignatureKind.Oasis
                    or ContinentLayout.SignatureKind.FrozenLake
                    or ContinentLayout.SignatureKind.Mire
                    or ContinentLayout.SignatureKind.Mangrove
                    or ContinentLayout.SignatureKind.DeadMarsh
                    or ContinentLayout.SignatureKind.Anomaly
                    or ContinentLayout.SignatureKind.BituminousSeep)
                {
                    // For oases and frozen lakes the pad is the snapped center, so the site is
                    // filed under the cell where it settled, not where it was authored.
                    var key = (TerrainNoise.Floor(site.PadX / cellSize),
                               TerrainNoise.Floor(site.PadZ / cellSize));
                    // A cell may hold several sites. They are kept in resolve order.
                    if (!_byCell.TryGetValue(key, out var list))
                        _byCell[key] = list = new();
                    list.Add(site);
                }
            }
        }
    }

    public IReadOnlyList<SignatureSite> Sites => _sites;
    public IReadOnlyList<SignatureSite> Oases => _oases;
    public IReadOnlyList<SignatureSite> Climates => _climates;

    /// <summary>A mire pool's radius: a sixth of the site's radius, clamped
    /// to 26-58 m.</summary>
    public static float MirePoolRadius(SignatureSite site) =>
        Math.Clamp(site.Radius * 0.16f, 26f, 58f);

    /// <summary>A landmark pad's flattening radius, by signature kind.</summary>
    public static float PadRadius(SignatureSite site) =>
        site.Kind switch
        {
            ContinentLayout.SignatureKind.Meadow => Math.Clamp(site.Radius * 0.22f, 26f, 44f),
            ContinentLayout.SignatureKind.Cirque => Math.Clamp(site.Radius * 0.10f, 22f, 34f),
            ContinentLayout.SignatureKind.Canyon => 26f,
            _ => Math.Clamp(site.Radius * 0.32f, 24f, 42f),
        };

    /// <summary>
    /// A cell with no sites gets a shared empty array, and the lookup adds no entry.
    /// </summary>
    public IReadOnlyList<SignatureSite> InCell(int cellX, int cellZ) =>
        _byCell.TryGetValue((cellX, cellZ), out var l) ? l : Array.Empty<SignatureSite>();

    /// <summary>The seeded pond shape of a signature basin, keyed by the
    /// 512 m cell of its center.</summary>
    public static PondShape ShapeFor(int featureSeed, SignatureSite site)
    {
        int shapeCellX = TerrainNoise.Floor(site.X / 512f);
        int shapeCellZ = TerrainNoise.Floor(site.Z / 512f);
        // Two basins whose centers fall in the same 512 m cell get the same shape. Salt 7 keeps it
        // apart from seeded ponds, whose shapes use slots 0 to 2 of their cell.
        return new PondShape(featureSeed, shapeCellX, shapeCellZ, 7);
    }

    static SignatureSite Resolve(string continentId,
                                 ContinentLayout.SignatureSpec spec,
                                 int shapeSeed, int slot,
                                 Func<float, float, float> baseHeight)
    {
        if (spec.Kind is ContinentLayout.SignatureKind.Oasis
            or ContinentLayout.SignatureKind.FrozenLake)
        {
            // A basin's radius is capped, and its center is settled on
            // nearby level ground; the lowest ground around it is its height.
            float extent = MathF.Min(spec.Radius, MaxPondRadius);
            // The site's height is the lowest ring height at the settled center, not the ground
            // under the authored point. For example, an authored radius of 120 m settles as a 76 m
            // basin.
            var (sx, sz, basinHeight) = SnapBasin(spec.X, spec.Z, extent, shapeSeed, slot, baseHeight);
            return new SignatureSite(
                continentId, spec.Id, spec.Kind,
                sx, sz, extent, spec.Height, spec.RimRadius, basinHeight,
                spec.DirX, spec.DirZ, sx, sz);
        }

        if (spec.Kind == ContinentLayout.SignatureKind.Canyon)
        {
            // The hamlet is set back from the rim, across the canyon's
            // direction, at the ground height of its pad.
            float setback = spec.RimRadius + CanyonRuinSetback;
            // (-DirZ, DirX) is the direction turned a quarter turn. With direction (1, 0) and a
            // rim radius of 40, the setback is 135 m, so the pad lands 135 m along +Z from the
            // canyon center, rounded to whole metres.
            var padX = MathF.Round(spec.X + -spec.DirZ * setback);
            var padZ = MathF.Round(spec.Z + spec.DirX * setback);
            // Only the pad moves. The canyon center stays authored, and the stored height is the
            // ground under the pad.
            return new SignatureSite(continentId, spec.Id, spec.Kind,
                spec.X, spec.Z, spec.Radius, spec.Height, spec.RimRadius,
                baseHeight(padX, padZ), spec.DirX, spec.DirZ, padX, padZ);
        }

        float ground = baseHeight(spec.X, spec.Z);
        // Here the pad equals the authored center, so any cell index uses the authored point.
        return new SignatureSite(continentId, spec.Id, spec.Kind,
            spec.X, spec.Z, spec.Radius, spec.Height, spec.RimRadius,
            ground, spec.DirX, spec.DirZ, spec.X, spec.Z);
    }

    /// <summary>
    /// Settles a basin near its authored position. Candidates on rings out to
    /// <see cref="Search"/> are scored by how level the ground is a full
    /// radius out, with a small penalty for distance. A candidate below 6 m or
    /// above 140 m is skipped, and so is one whose ring dips below 4 m.
    /// Returns the chosen center and the lowest ring height.
    /// </summary>
    static (float, float, float) SnapBasin(
        float x, float z, float radius, int shapeSeed, int slot,
        Func<float, float, float> baseHeight)
    {
        // If no candidate passes the checks, the authored point is kept, with its ground height
        // raised to at least 6 m.
        float best = float.MaxValue;
        float bestX = x, bestZ = z;
        float bestHeight = MathF.Max(baseHeight(x, z), 6f);
        // Rings sit at 0, 120, ... 840 m. The next step, 960, is past the search radius.
        for (float dist = 0f; dist <= Search; dist += 120f)
        {
            // The center gets one candidate. Rings up to 360 m get 8, and outer rings get dist /
            // 45, for example 18 at 840 m.
            int count = dist == 0f ? 1 : Math.Max(8, (int)(dist / 45f));
            for (int i = 0; i < count; i++)
            {
                var (dirX, dirZ) = Direction(i, count);
                var cx = MathF.Round(x + dirX * dist);
                var cz = MathF.Round(z + dirZ * dist);
                var surface = baseHeight(cx, cz);
                if (surface < 6f || surface > 140f)
                    continue;

                // Sample the ring a full radius out from the candidate.
                float lowest = float.MaxValue, highest = float.MinValue;
                for (int point = 0; point < 16; point++)
                {
                    var (ringX, ringZ) = PondShape.RingDirection(point);
                    // The ring is a plain circle at the full radius. The basin's seeded shape is
                    // not applied here.
                    var u = radius;
                    var sample = baseHeight(cx + ringX * u, cz + ringZ * u);
                    lowest = MathF.Min(lowest, sample);
                    highest = MathF.Max(highest, sample);
                }
                if (lowest < 4f)
                    continue;

                // An 8 m ring spread costs 1, and the full search distance costs 0.6. A 4 m spread
                // at the center scores 0.5, so it beats a 2 m spread 480 m out (0.25 + 0.32 =
                // 0.57). The strict comparison keeps the earlier, nearer candidate on a tie.
                var score = (highest - lowest) / 8f + dist / Search * 0.6f;
                if (score < best)
                    (best, bestX, bestZ, bestHeight) = (score, cx, cz, lowest);
            }
        }
        return (bestX, bestZ, bestHeight);
    }

    /// <summary>
    /// A unit direction for index i of n, evenly spaced around the edges of
    /// a square ring and then normalized.
    /// </summary>
    static (float X, float Z) Direction(int i, int n)
    {
        // Because i < n, stepIndex lies in [0, 4), and its integer part picks one of four edges.
        // With n = 8, i = 0 gives the corner (1, -1) and i = 3 gives (0, 1).
        float stepIndex = (float)i / n * 4f;
        int axis = (int)stepIndex;
        float t = (stepIndex - axis) * 2f - 1f;   // -1 .. 1 along the ring edge
        var (x, z) = axis switch
        {
            0 => (1f, t),
            1 => (-t, 1f),
            2 => (-1f, -t),
            _ => (t, -1f)
        };
        // One component is always ±1, so m is at least 1 and never zero.
        var m = MathF.Sqrt(x * x + z * z);
        return (x / m, z / m);
    }
}
