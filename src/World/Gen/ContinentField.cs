using System;
using System.Collections.Generic;

namespace Zalteno.Core.World.Gen;

/// <summary>
/// The land of a continent world: one mainland <em>per continent</em>, each grown by the
/// same <see cref="IslandField"/> machinery from its own hashed seed, and blended back
/// together into a single surface and a single climate.
///
/// <b>Why per continent</b>, rather than voting the nearest one still: a continent's
/// radius now varies face to face, so "nearest centre" is no longer the same boundary
/// the ocean ramps were built for, and a mainland carved around one coast would clip the
/// others here. Each mainland keeps its <em>own</em> ocean ramp sized to its own shelf,
/// and its own hills and peaks from its own seed — two mountain ranges of different
/// reliefs feel different, which is what makes the <c>dramatic</c> worlds dramatic in
/// several places rather than one giant identical mountain.
///
/// <b>Where mainlands overlap</b> (they may, deliberately — that is what welds them into
/// land masses) the height is the strongest of the overlapping claims.
/// </summary>
public sealed class ContinentField
{
    /// <summary>The owner reported for a point that an offshore islet, not a mainland, raised.</summary>
    public const int IsletOwner = -2;

    /// <summary>
    /// This is the normalised distance past which a mainland gives no climate. It also scales the
    /// continent warp in the skip margin and the climate reach of signature sites.
    /// </summary>
    private const float ClimateReach = 1.6f;
    private const float LatitudeSpread = 0.18f;
    /// <summary>
    /// This is the blended climate weight at which strength reaches 1.
    /// </summary>
    private const float FullStrengthWeight = 0.06f;
    /// <summary>
    /// This is the canyon's outer edge in multiples of its half-width. The cull, the cut and the
    /// reference-ground rims must all agree on it.
    /// </summary>
    private const float CanyonOuterWidth = 2.6f;
    private const float CanyonUpperSlope = 1.2f;

    private readonly Part[] _parts;
    private readonly LandShaper _sea;
    private readonly LandShaper _isletShaper;
    private readonly ContinentLayout.OffshoreIsletsSpec? _islets;
    private readonly int _isletSiteSeed;
    private readonly int _isletWarpSeed;
    private readonly int _isletCoastSeed;
    private readonly int _isletSearchRadius;
    private readonly float _isletWorldLimit;
    private readonly int _isletSpan;
    private readonly int _isletStride;
    private readonly IsletCell[] _isletGrid;
    private readonly OffshoreIslet[] _isletList;
    private readonly int _signatureWarpSeed;
    private Lazy<SignatureSites>? _signatures;

    /// <summary>An offshore islet: its centre, its radius and the mainland it belongs to.</summary>
    public readonly record struct OffshoreIslet(float X, float Z, float Radius, ContinentLayout.Continent Nearest);

    /// <summary>
    /// A Radius of 0 marks a grid cell with no islet.
    /// </summary>
    private readonly record struct IsletCell(float X, float Z, float Radius);

    private sealed class Part
    {
        public required ContinentLayout.Continent Continent;
        public required IslandField Islands;
        public required LandShaper Shaper;

        /// <summary>Separate from <see cref="Shaper"/>'s noise — see the docs on its use.</summary>
        public required int MixSeed;

        /// <summary>
        /// The disc a mainland's terrain stops at — its shape grown by the furthest any of
        /// its noise can reach — widened by the water margin. Everything it does lies
        /// inside this, so where a point is outside <em>every</em> part's disc the answer
        /// is a simple ocean floor and the noise is never run.
        /// </summary>
        public required float SkipRadiusX;
        public required float SkipRadiusZ;

        /// <summary>Cached per part to avoid per-sample normalization.</summary>
        public required float LandingDirX;
        public required float LandingDirZ;

        /// <summary>
        /// This part's relief features, gathered once in the constructor from the
        /// continent's signature list (pre-filtered by <see cref="IsRelief"/>) so
        /// <see cref="Height"/> never enumerates every signature per sample.
        /// </summary>
        public required ContinentLayout.SignatureSpec[] ReliefSignatures;

        /// <summary>
        /// Per-signature reference ground: the raw mainland height at the feature centre,
        /// computed once in the constructor by running <see cref="RawHeight"/> per relief
        /// signature on this part, so each feature sits on its mainland's own ground.
        /// </summary>
        public float[] ReliefRef = Array.Empty<float>();
    }

    public ContinentField(WorldSeed seed, WorldPreset world, ContinentLayout layout)
    {
        Layout = layout;
        _sea = new LandShaper(seed, world);

        // The offshore range is a <em>different kind</em> of land: none of the mainland's
        // shaping applies. On a little islet in the middle of the ocean a mountain
        // chooser would make it read as a mountain emerging from the sea, which is
        // exactly what these must not do. So they are shaped by their own, modest,
        // LandArchetype — rolling hills and a little relief detail, no mountains at all.
        WorldPreset isletWorld = new WorldPreset
        {
            Id               = world.Id + ".islets",
            WorldRadius      = world.WorldRadius,
            Land             = new LandArchetype
            {
                Elevation         = world.Elevation,
                HillAmplitude     = 15f,
                HillFrequency     = 0.0042f,
                HillOctaves       = 4,
                HillDamping       = 0.45f,
                MountainHeight    = 0f,
                DetailAmplitude   = 2.8f,
                DetailFrequency   = 0.015f,
                DetailOctaves     = 3,
                SeabedRelief      = world.SeabedRelief,
                SeabedFrequency   = world.SeabedFrequency,
                AltitudeCooling   = world.AltitudeCooling,
            },
        };
        _isletShaper = new LandShaper(new WorldSeed(seed.Derive("continent.islets")), isletWorld);
        // Islets are off when the spec is absent, its Chance is not positive or its CellSize is
        // not positive. That also keeps every later division by CellSize away from zero.
        _islets = layout.OffshoreIslets is { Chance: > 0f, CellSize: > 0f } ? layout.OffshoreIslets : null;
        _isletSiteSeed = seed.Derive("continent.islets.sites");
        _isletWarpSeed = seed.Derive("continent.islets.warp");
        _isletCoastSeed = seed.Derive("continent.islets.coast");
        _signatureWarpSeed = seed.Derive("continent.signatures.warp");
        // Islets stay 1200 inside the world radius. On a world smaller than that the limit is 0,
        // and only a site exactly at the origin could pass.
        _isletWorldLimit = MathF.Max(0f, layout.WorldRadius - 1200f);

        var parts = new List<Part>();
        foreach (var continent in layout.Continents)
        {
            // Every continent must name an archetype that exists as a world preset.
            LandArchetype archetype = continent.Land
                ?? throw new InvalidOperationException(
                    $"Continent '{continent.Id}' names archetype '{continent.ArchetypeId}', which is not a world in Data/Worlds.");
            // The per-continent seed comes from the Id, so two continents with the same Id get
            // identical terrain noise.
            var part = new WorldSeed(seed.Derive("continent." + continent.Id));
            var erosion = LandArchetype.ReadErosion(
                k => continent.Landform.TryGetValue(k, out var v) ? v : null, archetype.Erosion);
            var shaped = archetype.ForMainland(continent.RadiusX, continent.RadiusZ, continent.Relief, erosion);
            var mainland = new WorldPreset
            {
                Id          = world.Id + "." + continent.Id,
                Land        = shaped,
                WorldRadius = 10_000_000f,
                IslandChance     = 0f,
                StartIslandRadius = 0f,
            };
            // The disc is the mainland grown by its own shelf (how far the ocean ramp
            // can be beneath something) and by how far the two continuous fields can
            // carry land past the silhouette, plus the islets: outside every part's disc
            // the point is ocean, and no noise is run to learn that.
            var margin = shaped.ContinentShelf + ClimateReach * shaped.ContinentWarpAmplitude
                       + 2f * shaped.CoastWarpAmplitude + 600f;
            // A landing offset of length 1 or less has no usable direction, so the diagonal (1/√2,
            // 1/√2) is used instead.
            var landingLength = MathF.Sqrt(continent.LandingX * continent.LandingX + continent.LandingZ * continent.LandingZ);
            (float dirX, float dirZ) = landingLength > 1f
                ? (continent.LandingX / landingLength, continent.LandingZ / landingLength)
                : (0.70710677f, 0.70710677f);
            var relief = new List<ContinentLayout.SignatureSpec>();
            foreach (var sig in continent.Signatures)
                if (IsRelief(sig.Kind)) relief.Add(sig);
            parts.Add(new Part
            {
                Continent      = continent,
                Islands        = new IslandField(part, mainland),
                Shaper         = new LandShaper(part, mainland),
                MixSeed        = part.Derive("climate.mix"),
                SkipRadiusX    = continent.RadiusX + margin,
                SkipRadiusZ    = continent.RadiusZ + margin,
                LandingDirX    = dirX,
                LandingDirZ    = dirZ,
                ReliefSignatures = relief.ToArray(),
            });
        }
        // _parts is assigned before the islet grid is built because TryIslet and Nearest both read
        // it. Moving the islet block above this line would leave them with no mainlands to test
        // against.
        _parts = parts.ToArray();

        // Each landed islet site is listed once in a grid over the whole world, so
        // Continentalness only has to ask "is any of them close here". The search box
        // has to cover every cell whose islet could reach towards a tested column: the
        // largest radius out to its ocean reach, plus the site jitter and the warp.
        if (_islets is not null)
        {
            // This is the farthest an islet's influence can lie from its cell: the ocean reach of
            // the largest radius, the site jitter and the warp. For example, CellSize 400,
            // RadiusMax 100 and Jitter 0.3 give 150 + 120 + 55 = 325, which floors to 0, so the
            // search radius is 1, a 3x3 block of cells.
            var searchExtent = _islets.RadiusMax * IsletOceanReach + _islets.Jitter * _islets.CellSize + IsletWarpAmplitude;
            _isletSearchRadius = TerrainNoise.Floor(searchExtent / _islets.CellSize) + 1;
            // The grid spans cells -span..span on both axes. For example, WorldRadius 8000 and
            // CellSize 400 give span 21, stride 43 and 1849 cells.
            _isletSpan = TerrainNoise.Floor(layout.WorldRadius / _islets.CellSize) + 1;
            _isletStride = _isletSpan * 2 + 1;
            _isletGrid = new IsletCell[_isletStride * _isletStride];
            var list = new List<OffshoreIslet>();
            for (int cz = -_isletSpan; cz <= _isletSpan; cz++)
            {
                var row = (cz + _isletSpan) * _isletStride;
                for (int cx = -_isletSpan; cx <= _isletSpan; cx++)
                {
                    // A cell with no islet keeps its default value, and Radius 0 is what marks it
                    // empty everywhere the grid is read.
                    if (!TryIslet(cx, cz, out var ix, out var iz, out var radius)) continue;
                    _isletGrid[row + (cx + _isletSpan)] = new IsletCell(ix, iz, radius);
                    // Computed once, here — nothing at runtime re-asks which mainland an
                    // islet's site belongs to.
                    list.Add(new OffshoreIslet(ix, iz, radius, Nearest(ix, iz)));
                }
            }
            _isletList = list.ToArray();
        }
        else
        {
            _isletGrid = Array.Empty<IsletCell>();
            _isletList = Array.Empty<OffshoreIslet>();
        }
        // Run last: RawHeight(...) calls Continentalness(...), which reads _isletGrid /
        // _isletList — assigning those before this loop keeps the relief-ground
        // sample from seeing the pre-assignment empty arrays. See <see cref="Part.ReliefRef"/>.
        foreach (var part in _parts)
        {
            // ReliefRef runs parallel to ReliefSignatures, so index i names the same feature in
            // both.
            part.ReliefRef = new float[part.ReliefSignatures.Length];
            for (int i = 0; i < part.ReliefSignatures.Length; i++)
            {
                var sig = part.ReliefSignatures[i];
                var g = RawHeight(part, sig.X, sig.Z);
                // A canyon's ground is the lowest of its centre, its two rims across the
                // channel and two points half a radius along it, so the channel floor
                // is cut from the lowest ground it crosses.
                if (sig.Kind == ContinentLayout.SignatureKind.Canyon)
                {
                    var ridgeOffset = sig.RimRadius * CanyonOuterWidth;
                    // The rims sit CanyonOuterWidth rim radii to either side, along the
                    // perpendicular (-DirZ, DirX). Subtracting that perpendicular reaches the
                    // opposite rim.
                    g = MathF.Min(g, RawHeight(part, sig.X + -sig.DirZ * ridgeOffset, sig.Z + sig.DirX * ridgeOffset));
                    g = MathF.Min(g, RawHeight(part, sig.X - -sig.DirZ * ridgeOffset, sig.Z - sig.DirX * ridgeOffset));
                    g = MathF.Min(g, RawHeight(part, sig.X + sig.DirX * sig.Radius * 0.5f, sig.Z + sig.DirZ * sig.Radius * 0.5f));
                    g = MathF.Min(g, RawHeight(part, sig.X - sig.DirX * sig.Radius * 0.5f, sig.Z - sig.DirZ * sig.Radius * 0.5f));
                }
                part.ReliefRef[i] = g;
            }
        }
    }

    private float RawHeight(Part part, float x, float z)
    {
        float c = Continentalness(x, z, out float smooth, out float waterReach, out int owner);
        // Continentalness is clamped to zero so a feature centre that sits offshore still gets a
        // ground sample. The sample always uses this part's shaper, whichever owner
        // Continentalness reports.
        return part.Shaper.Height(MathF.Max(c, 0f), x - part.Continent.X, z - part.Continent.Z, smooth, waterReach);
    }

    /// <summary>Whether a signature kind reshapes the terrain height.</summary>
    public static bool IsRelief(ContinentLayout.SignatureKind kind)
        => kind is ContinentLayout.SignatureKind.Mesa
            or ContinentLayout.SignatureKind.Caldera
            or ContinentLayout.SignatureKind.StoneHenge
            or ContinentLayout.SignatureKind.Meadow
            or ContinentLayout.SignatureKind.Mire
            or ContinentLayout.SignatureKind.Cirque
            or ContinentLayout.SignatureKind.Canyon;

    /// <summary>
    /// The world's computed signature sites, resolved on first use — the layout-only
    /// constructor runs before sites exist (the persisted header needs the layout alone),
    /// so this is attached afterwards.
    /// </summary>
    internal void AttachSignatures(Lazy<SignatureSites> signatures)
    {
        // A later call replaces any earlier attachment.
        _signatures = signatures;
    }

    public ContinentLayout Layout { get; }

    /// <summary>
    /// A point's continentalness, read together with who owns it: the largest over every
    /// mainland whose disc contains the point. Where that stays below the land bar, a
    /// nearby islet may raise it; such a point is reported with owner
    /// <see cref="IsletOwner"/>. A point under no mainland and no islet reports the
    /// nearest part consulted, or -1 where none was.
    /// </summary>
    public float Continentalness(float x, float z, out float smooth, out float waterReach, out int owner)
    {
        var land = ContinentContinentalness(x, z, out smooth, out waterReach, out owner);
        // Only a point below the bar pays for the islet scan; an islet can only ever
        // raise a point, never deepen it.
        if (_islets is not null && land < 0.25f)
        {
            var islet = IsletContinentalness(x, z);
            if (islet > land)
            {
                land         = islet;
                // Islet land reports smooth 0 and unlimited water reach, so nothing carries over
                // from the mainland that lost the vote.
                smooth       = 0f;
                waterReach   = float.MaxValue;
                owner        = IsletOwner;
            }
        }
        return land;
    }

    /// <summary>
    /// The pure continuous-mainland part of <see cref="Continentalness"/>, deliberately
    /// without folding in the islets.
    /// </summary>
    private float ContinentContinentalness(float x, float z, out float smooth, out float waterReach, out int owner)
    {
        // These are the defaults when no part's disc holds the point: continentalness -1, smooth
        // -1, unlimited water reach and owner -1.
        float best = -1f;
        smooth = -1f;
        waterReach = float.MaxValue;
        owner = -1;
        for (int i = 0; i < _parts.Length; i++)
        {
            var part = _parts[i];
            float dx = x - part.Continent.X, dz = z - part.Continent.Z;
            float nx = dx / part.SkipRadiusX, nz = dz / part.SkipRadiusZ;
            // This is an ellipse test in units of each part's skip radii. A point outside every
            // part's ellipse runs no IslandField noise and keeps the defaults above.
            if (nx * nx + nz * nz > 1f) continue;

            float c = part.Islands.Continentalness(dx, dz, out float s, out float r);
            // `owner < 0` covers the first part with anything to say even if its
            // continentalness is negative.
            if (c <= best && owner >= 0) continue;

            best = c;
            smooth = s;
            waterReach = r;
            owner = i;
        }
        return best;
    }

    /// <summary>
    /// An islet's dome reaches -1 at this many radii beyond its coast.
    /// </summary>
    private const float IsletOceanReach = 1.5f;
    private const float IsletWarpAmplitude = 55f;
    private const float IsletWarpFrequency = 0.0022f;
    private const float IsletCoastNoiseAmplitude = 0.16f;
    private const float IsletCoastNoiseFrequency = 0.0045f;

    /// <summary>
    /// The maximum of every nearby islet's own radial dome at
    /// (<paramref name="x"/>, <paramref name="z"/>), domain-warped first (see
    /// <see cref="TerrainNoise.Warp"/>) so the coastline reads irregular rather than a
    /// perfect circle: positive inland of the islet's coast (rising linearly to 1 at its
    /// centre), and negative out to sea, reaching -1 at <see cref="IsletOceanReach"/>x its
    /// radius beyond the coast.
    /// </summary>
    private float IsletContinentalness(float x, float z)
    {
        // -1 outside every nearby islet's own reach.
        var s_ = _islets!.CellSize;
        var baseCellX = TerrainNoise.Floor(x / s_);
        var baseCellZ = TerrainNoise.Floor(z / s_);
        var minCellX = Math.Max(-_isletSpan, baseCellX - _isletSearchRadius);
        var maxCellX = Math.Min(_isletSpan, baseCellX + _isletSearchRadius);
        var minCellZ = Math.Max(-_isletSpan, baseCellZ - _isletSearchRadius);
        var maxCellZ = Math.Min(_isletSpan, baseCellZ + _isletSearchRadius);
        // The window is empty when the point lies outside the grid by more than the search radius.
        if (minCellX > maxCellX || minCellZ > maxCellZ) return -1f;

        var anyCandidate = false;
        // This cheap scan stops at the first occupied cell, so the warp is paid for only when some
        // islet is near.
        for (int cz = minCellZ; cz <= maxCellZ && !anyCandidate; cz++)
        {
            var row = (cz + _isletSpan) * _isletStride;
            for (int cx = minCellX; cx <= maxCellX; cx++)
                if (_isletGrid[row + (cx + _isletSpan)].Radius > 0f) { anyCandidate = true; break; }
        }
        if (!anyCandidate) return -1f;

        // One coastline warp for the whole block, not one per cell: the warp barely
        // varies over the block, so every islet cell is measured against the same
        // warped coordinate.
        var wx = x;
        var wz = z;
        TerrainNoise.Warp(_isletWarpSeed, ref wx, ref wz, IsletWarpAmplitude, IsletWarpFrequency, 2);

        var best = -1f;
        for (int cz = minCellZ; cz <= maxCellZ; cz++)
        {
            var row = (cz + _isletSpan) * _isletStride;
            for (int cx = minCellX; cx <= maxCellX; cx++)
            {
                var cell = _isletGrid[row + (cx + _isletSpan)];
                if (cell.Radius <= 0f) continue;
                var dx = wx - cell.X;
                var dz = wz - cell.Z;
                var radius = cell.Radius;
                // The reach is 2.5 radii, which is 1 + IsletOceanReach. That is the distance where
                // the dome below reaches -1, so skipped cells could contribute nothing.
                var maxReach = radius * 2.5f;
                var d2 = dx * dx + dz * dz;
                if (d2 >= maxReach * maxReach) continue;
                var dist = MathF.Sqrt(d2);

                // For example, with radius 100: dist 50 gives 0.5, dist 175 gives -75/150 = -0.5,
                // and dist 250 gives -1.
                var r = dist <= radius
                    ? 1f - dist / radius
                    : -(dist - radius) / (radius * IsletOceanReach);

                if (r > best) best = r;
            }
        }
        // The result stays -1 when every islet was beyond its reach, and no coast noise is added
        // then.
        if (best <= -1f) return -1f;

        // Near r=0 only (deep ocean needs no perturbation, and the crown is left as it
        // is) — enough for the coastline to read as a real, non-circular shape.
        var coastStrength = 1f - TerrainNoise.SmoothStep(0f, 0.45f, best < 0f ? -best : best);
        if (coastStrength > 0f)
        {
            // This noise is sampled at the unwarped position, independent of the warp used for the
            // distance.
            var coastJitter = TerrainNoise.Fbm(_isletCoastSeed, x, z, 3, IsletCoastNoiseFrequency, 2f, 0.5f)
                              * IsletCoastNoiseAmplitude * coastStrength;
            best += coastJitter;
        }

        return Math.Clamp(best, -1f, 1f);
    }

    private bool TryIslet(int cellX, int cellZ, out float ix, out float iz, out float radius)
    {
        var o = _islets!;
        // Chance is compared against a per-cell hash, so the same seed always places the same
        // islets. Hash indices 1 to 3 give that cell's independent offsets and radius.
        if (WorldSeed.ToUnit(WorldSeed.Hash(_isletSiteSeed, cellX, cellZ)) >= o.Chance)
        {
            ix = iz = radius = 0f;
            return false;
        }
        var s  = o.CellSize;
        var jitter = o.Jitter * s;
        ix     = (cellX + 0.5f) * s + WorldSeed.ToSigned(WorldSeed.Hash(_isletSiteSeed, cellX, cellZ, 1)) * jitter;
        iz     = (cellZ + 0.5f) * s + WorldSeed.ToSigned(WorldSeed.Hash(_isletSiteSeed, cellX, cellZ, 2)) * jitter;
        radius = WorldSeed.ToRange(WorldSeed.Hash(_isletSiteSeed, cellX, cellZ, 3), o.RadiusMin, o.RadiusMax);
        // Sites farther than the world limit from the origin are rejected.
        if (ix * ix + iz * iz > _isletWorldLimit * _isletWorldLimit) return false;

        // The band is the distance from each mainland's own normalised rim, measured
        // along the direction its radii are scaled by; the islet must sit inside the
        // band for the nearest of them.
        var best = float.MaxValue;
        for (int i = 0; i < _parts.Length; i++)
        {
            var continent = _parts[i].Continent;
            // This is negative inside a mainland and positive outside it, measured in that
            // mainland's own radius towards the site. The minimum over parts is the nearest rim.
            var distanceAlong = (continent.NormalizedDistance(ix, iz) - 1f) * continent.RadiusToward(ix, iz);
            if (distanceAlong < best) best = distanceAlong;
        }
        // The site must lie between a quarter of ClearMargin and CoastMargin beyond the nearest
        // rim.
        if (best < o.ClearMargin * 0.25f || best > o.CoastMargin) return false;

        var c = ContinentContinentalness(ix, iz, out _, out _, out _);
        // The centre must also be clearly ocean by the mainlands' own continentalness (at most
        // -0.22), so the shelf noise cannot have put land there.
        if (c > -0.22f) return false;
        return true;
    }

    /// <summary>Every offshore islet the world placed, with the mainland it belongs to.</summary>
    public IReadOnlyList<OffshoreIslet> EnumerateOffshoreIslets() => _isletList;

    public float Continentalness(float x, float z)
        => Continentalness(x, z, out _, out _, out _);

    public float Height(float x, float z)
    {
        float c = Continentalness(x, z, out float smooth, out float waterReach, out int owner);
        // Only a mainland owner (index ≥ 0) with positive continentalness gets that part's shaper
        // and relief. Any positive value with no mainland owner comes from an islet.
        if (c > 0f && owner >= 0)
        {
            var part = _parts[owner];
            var h = part.Shaper.Height(c, x - part.Continent.X, z - part.Continent.Z, smooth, waterReach);
            if (part.ReliefSignatures.Length > 0) h = ApplySignatureRelief(part, x, z, c, h);
            return h;
        }
        // Land raised by an islet is shaped by the islets' own archetype; everything
        // else is the plain sea floor.
        return c > 0f && owner == IsletOwner
            ? _isletShaper.Height(c, x, z, float.NaN, float.MaxValue)
            : _sea.Height(c, x, z, float.NaN, float.MaxValue);
    }

    private float ApplySignatureRelief(Part part, float x, float z, float c, float height)
    {
        // The weight ramps from 0 at continentalness 0.06 to full at 0.22, so
        // features fade out towards the coast.
        var weight = TerrainNoise.SmoothStep(0.06f, 0.22f, c);
        // Below the ramp every feature fades to nothing, so the sea-side faces stay
        // connected to the below-water floor rather than standing on invented relief land.
        if (weight <= 0f) return height;

        var sigs = part.ReliefSignatures;
        for (int i = 0; i < sigs.Length; i++)
        {
            var sig = sigs[i];
            // Matches every arm's own outer reach without tracking each kind's exact
            // constant here.
            var extent = sig.Kind == ContinentLayout.SignatureKind.Canyon
                ? sig.Radius + sig.RimRadius * CanyonOuterWidth + 80f
                : MathF.Max(sig.Radius, sig.RimRadius) + 80f;
            var ddx = x - sig.X;
            var ddz = z - sig.Z;
            // This cull uses the unwarped distance. The 80 m pad in the extent exceeds every warp
            // amplitude used below (70 at most).
            if (ddx * ddx + ddz * ddz >= extent * extent) continue;

            switch (sig.Kind)
            {
                case ContinentLayout.SignatureKind.Mesa:
                    // Broad, soft table: a low first terrace, then the rise to full height.
                    var mesaWarpedX = x;
                    var mesaWarpedZ = z;
                    TerrainNoise.Warp(_signatureWarpSeed, ref mesaWarpedX, ref mesaWarpedZ, 34f, 0.0042f, 2);
                    var mdx = mesaWarpedX - sig.X;
                    var mdz = mesaWarpedZ - sig.Z;
                    var mr = MathF.Sqrt(mdx * mdx + mdz * mdz);
                    var mouter = MathF.Max(sig.RimRadius, sig.Radius + 75f);
                    if (mr >= mouter) break;
                    var ft = 1f - TerrainNoise.SmoothStep(sig.Radius, mouter, mr);
                    // The rise goes up to 0.3 of the height over the outer 45% of the falloff,
                    // then from 0.3 to full over the rest.
                    var rise = ft < 0.45f
                        ? 0.3f * TerrainNoise.SmoothStep(0f, 0.45f, ft)
                        : 0.3f + 0.7f * TerrainNoise.SmoothStep(0.45f, 1f, ft);
                    height += sig.Height * rise * weight;
                    break;
                case ContinentLayout.SignatureKind.Caldera:
                    var warpedX = x;
                    var warpedZ = z;
                    TerrainNoise.Warp(_signatureWarpSeed, ref warpedX, ref warpedZ, 42f, 0.0026f, 2);
                    var cdx = warpedX - sig.X;
                    var cdz = warpedZ - sig.Z;
                    var cr = MathF.Sqrt(cdx * cdx + cdz * cdz);
                    var outer = MathF.Max(sig.RimRadius, sig.Radius + 160f);
                    if (cr >= outer) break;

                    // The rim is lowered on the side facing the landing, so the crater
                    // opens towards it.
                    var landing = 0f;
                    if (cr > 1f)
                    {
                        var dirDot = (ddx * part.LandingDirX + ddz * part.LandingDirZ) / cr;
                        landing = TerrainNoise.SmoothStep(0.84f, 0.96f, dirDot);
                    }
                    var ringRise = TerrainNoise.SmoothStep(sig.Radius * 0.52f, sig.Radius * 0.92f, cr);
                    var ringFall = 1f - TerrainNoise.SmoothStep(sig.Radius * 1.08f, outer, cr);
                    var ring = ringRise * ringFall;
                    var bowl = 1f - TerrainNoise.SmoothStep(sig.Radius * 0.48f, sig.Radius * 0.88f, cr);
                    // On the landing side the rim keeps only 15% of its lift.
                    var lift = sig.Height * ring * (1f - 0.85f * landing);
                    // The bowl sinks by up to 0.32 of the feature height, and 518 keeps the result
                    // at 6 or above.
                    var sink = -(sig.Height * 0.32f) * bowl;
                    height = MathF.Max(6f, height + (lift + sink) * weight);
                    break;
                case ContinentLayout.SignatureKind.StoneHenge:
                    // A low lift at the centre, scaled down to nothing by the outer radius.
                    var hdx = x - sig.X;
                    var hdz = z - sig.Z;
                    var hr = MathF.Max(sig.RimRadius, sig.Radius * 1.4f);
                    if (hdx * hdx + hdz * hdz >= hr * hr) break;
                    var hgate = 1f - TerrainNoise.SmoothStep(sig.Radius * 0.42f, hr, MathF.Sqrt(hdx * hdx + hdz * hdz));
                    height += sig.Height * hgate * weight;
                    break;
                case ContinentLayout.SignatureKind.Meadow:
                    // A raised plateau on the mainland's own ground, with a slight lean
                    // following the local ground and a floor above the waterline.
                    var oasisWarpedX = x;
                    var oasisWarpedZ = z;
                    TerrainNoise.Warp(_signatureWarpSeed, ref oasisWarpedX, ref oasisWarpedZ, 48f, 0.0031f, 2);
                    var odx = oasisWarpedX - sig.X;
                    var odz = oasisWarpedZ - sig.Z;
                    var oasisR = MathF.Sqrt(odx * odx + odz * odz);
                    var oasisOuter = MathF.Max(sig.RimRadius, sig.Radius + 60f);
                    if (oasisR >= oasisOuter) break;
                    var taper = 1f - TerrainNoise.SmoothStep(sig.Radius, oasisOuter, oasisR);
                    var flat  = 1f - TerrainNoise.SmoothStep(0f, sig.Radius, oasisR);
                    // The lean follows the local ground at 0.1 m per metre of difference, clamped
                    // to ±2 m.
                    var sunFactor = Math.Clamp((height - part.ReliefRef[i]) * 0.1f, -2f, 2f);
                    var oasisBase = part.ReliefRef[i] + sig.Height * (0.55f + 0.45f * flat) + sunFactor;
                    var oasisTop = MathF.Max(oasisBase, 5f);
                    height = TerrainNoise.Lerp(height, oasisTop, taper * weight);
                    break;
                case ContinentLayout.SignatureKind.Mire:
                    // A sunken pan, lowered over a fixed 0.35r..reach window.
                    var mireWarpedX = x;
                    var mireWarpedZ = z;
                    TerrainNoise.Warp(_signatureWarpSeed, ref mireWarpedX, ref mireWarpedZ, 70f, 0.0036f, 2);
                    var mdx2 = mireWarpedX - sig.X;
                    var mdz2 = mireWarpedZ - sig.Z;
                    var mr2 = MathF.Sqrt(mdx2 * mdx2 + mdz2 * mdz2);
                    var mouter2 = MathF.Max(sig.RimRadius, sig.Radius + 120f);
                    if (mr2 >= mouter2) break;
                    var depth = 1f - TerrainNoise.SmoothStep(sig.Radius * 0.35f, mouter2, mr2);
                    var mire = height - sig.Height * depth * weight;
                    // The pan's floor stays at 3 m, above the waterline.
                    const float mireBasinFloor = 3f;
                    // Min means the mire only ever lowers ground. Ground already below the 3 m
                    // floor is left as it is.
                    height = MathF.Min(height, MathF.Max(mire, mireBasinFloor));
                    break;
                case ContinentLayout.SignatureKind.Cirque:
                    var cirqueWarpedX = x;
                    var cirqueWarpedZ = z;
                    TerrainNoise.Warp(_signatureWarpSeed, ref cirqueWarpedX, ref cirqueWarpedZ, 38f, 0.0029f, 2);
                    var cdx2 = cirqueWarpedX - sig.X;
                    var cdz2 = cirqueWarpedZ - sig.Z;
                    var cr2 = MathF.Sqrt(cdx2 * cdx2 + cdz2 * cdz2);
                    var couter = MathF.Max(sig.RimRadius, sig.Radius + 140f);
                    if (cr2 >= couter) break;
                    // How strongly this point is on the cirque's own open end, facing the
                    // landing.
                    float align = 0f;
                    var clen = MathF.Sqrt(ddx * ddx + ddz * ddz);
                    if (clen > 1f)
                    {
                        var dot = (ddx * part.LandingDirX + ddz * part.LandingDirZ) / clen;
                        // Alignment is 0 where the direction cosine is 0.25 or less and 1 at 0.75
                        // or more. 588 then removes the wall there.
                        align = TerrainNoise.SmoothStep(0.25f, 0.75f, dot);
                    }
                    var between = 1f - TerrainNoise.SmoothStep(sig.Radius * 0.55f, sig.Radius * 0.90f, cr2);
                    // The bowl floor is anchored to the mainland's own ground.
                    var bowlFloor = MathF.Max(part.ReliefRef[i] - sig.Height * 0.06f, 6f);
                    var newHeight = TerrainNoise.Lerp(height, bowlFloor, between * weight);
                    // The ring wall around the bowl, open on the side facing the landing.
                    var wallRise = TerrainNoise.SmoothStep(sig.Radius * 0.7f, sig.Radius * 1.05f, cr2);
                    var wallFall = 1f - TerrainNoise.SmoothStep(sig.Radius * 1.15f, couter, cr2);
                    height = newHeight + sig.Height * wallRise * wallFall * (1f - align) * weight;
                    break;
                case ContinentLayout.SignatureKind.Canyon:
                    // A terraced channel along the canyon's direction, cut down from the
                    // surrounding ground and faded out towards both ends.
                    var canyonWarpedX = x;
                    var canyonWarpedZ = z;
                    TerrainNoise.Warp(_signatureWarpSeed, ref canyonWarpedX, ref canyonWarpedZ, 60f, IsletWarpFrequency, 2);
                    var kdx = canyonWarpedX - sig.X;
                    var kdz = canyonWarpedZ - sig.Z;
                    var along = kdx * sig.DirX + kdz * sig.DirZ;
                    // across is the distance perpendicular to the canyon direction (-DirZ, DirX),
                    // and along is the distance parallel to it.
                    var across = MathF.Abs(kdx * -sig.DirZ + kdz * sig.DirX);
                    var halfWidth = MathF.Max(20f, sig.RimRadius);
                    if (across >= halfWidth * CanyonOuterWidth || MathF.Abs(along) >= sig.Radius) break;
                    var canyonFloor = MathF.Max(part.ReliefRef[i] - sig.Height, 4f);
                    float canyonWall;
                    if (across < halfWidth)
                    {
                        // This gives four terraces. Up to 22% of the half-width out the wall
                        // equals the floor, and at the half-width it equals floor + Height.
                        var steps = (1f - TerrainNoise.SmoothStep(0.22f, 1f, across / halfWidth)) * 4f;
                        var step = MathF.Floor(steps);
                        var terrace = (step + TerrainNoise.SmoothStep(0.62f, 1f, steps - step)) / 4f;
                        canyonWall = canyonFloor + sig.Height * (1f - terrace);
                    }
                    else
                    {
                        // Beyond the half-width the wall keeps climbing by 1.2 m per metre, so the
                        // cut blends back into higher ground.
                        canyonWall = canyonFloor + sig.Height + (across - halfWidth) * CanyonUpperSlope;
                    }
                    var fade = 1f - TerrainNoise.SmoothStep(sig.Radius * 0.7f, sig.Radius, MathF.Abs(along));
                    // Min means the canyon only ever cuts down.
                    height = TerrainNoise.Lerp(height, MathF.Min(height, canyonWall), fade * weight);
                    break;
            }
        }
        return height;
    }

    /// <summary>
    /// The mainland a point is nearest <em>by that mainland's own terms</em> — distance
    /// measured in a unit that makes every mainland's boundary the unit circle.
    /// </summary>
    public ContinentLayout.Continent Nearest(float x, float z)
    {
        // At least one continent is required; with none, _parts[0] throws.
        var best = _parts[0].Continent;
        float bestD = float.MaxValue;
        foreach (var part in _parts)
        {
            float d = part.Continent.NormalizedDistance(x, z);
            if (d < bestD) { bestD = d; best = part.Continent; }
        }
        return best;
    }

    /// <summary>
    /// The smooth climate of a point: a weighted blend of every mainland that can reach
    /// it, nearer ones counting for more.
    ///
    /// Two mainlands can both be near a point in the strait between them, and taking
    /// either one's climate alone would put a hard line of a different biome climate in
    /// the middle of that water — which is exactly what must not exist.
    ///
    /// So climate is a weighted mean, each mainland weighted by
    /// <c>(ClimateReach - d)^4</c> of its normalised distance <c>d</c>:
    /// <c>sum(w_i * climate_i) / sum(w_i)</c>. It is a continuous function of position
    /// everywhere, and exactly the owning mainland's own climate where only one reaches.
    /// Signature sites and oases then adjust the result locally.
    /// </summary>
    public RegionClimate Blend(float x, float z, out float strength)
    {
        float total = 0f, t = 0f, m = 0f, v = 0f, g = 0f;

        foreach (var part in _parts)
        {
            var c = part.Continent;
            float o = c.NormalizedDistance(x, z);
            if (o >= ClimateReach) continue;

            var d = ClimateReach - o;
            // The weight is (1.6 - d)^4. For example, d = 0 gives 6.5536, d = 1 gives 0.1296, and
            // d = 1.6 gives 0.
            var w = d * d * d * d;

            var cm = Regions.Climate(c.Region);
            float temperature = cm.Temperature, moisture = cm.Moisture, variety = cm.Variety, cooling = cm.Cooling;

            // The transitional biome: a second vote, as a centred fbm field at a low
            // frequency, against the raw world position — the mainland's own mix seed,
            // its own level. Remapping it a little around the centre gives a band a few
            // hundred metres across rather than a hard edge.
            if (c.HasSecond && c.Mix > 0f)
            {
                var noise = 0.5f + 0.5f * TerrainNoise.Fbm(part.MixSeed, x, z, 3, 0.00035f, 2f, 0.5f);
                // Mix shifts the noise before the vote. At 0.5 it is neutral, and values above 0.5
                // widen the second climate's share.
                var vote  = TerrainNoise.SmoothStep(0.38f, 0.62f, noise + (c.Mix - 0.5f));
                var cs = Regions.Climate(c.Second);
                temperature = TerrainNoise.Lerp(temperature, cs.Temperature, vote);
                moisture    = TerrainNoise.Lerp(moisture,    cs.Moisture,    vote);
                variety     = TerrainNoise.Lerp(variety,     cs.Variety,     vote);
                cooling     = TerrainNoise.Lerp(cooling,     cs.Cooling,     vote);
            }

            // Latitude: z from the centre, in this mainland's own reach.
            var latitude = System.Math.Clamp((z - c.Z) / c.RadiusZ, -1f, 1f);

            t += w * (temperature + c.TempOffset + LatitudeSpread * latitude);
            m += w * (moisture + c.MoistOffset);
            v += w * variety;
            g += w * cooling;
            total += w;
        }

        // With no mainland in reach, a fixed neutral climate is returned with strength 0.
        if (total <= 0f) { strength = 0f; return new RegionClimate(0f, 0.5f, 1f, 1f); }

        var inv = 1f / total;
        // A lone mainland's weight reaches FullStrengthWeight (0.06) at about d = 1.1, so strength
        // is 1 inside that. It falls off linearly in weight out to d = 1.6.
        strength = total >= FullStrengthWeight ? 1f : total / FullStrengthWeight;
        var baseT = t * inv;
        var baseM = m * inv;
        var baseV = v * inv;
        var baseG = g * inv;

        // Signature sites: per-feature microclimates, reaching a little past the
        // feature's own footprint.
        if (_signatures is not null)
        {
            var climates = _signatures.Value.Climates;
            for (int i = 0; i < climates.Count; i++)
            {
                var cs = climates[i];
                var dx = x - cs.X;
                var dz = z - cs.Z;
                var reach = cs.Kind == ContinentLayout.SignatureKind.Canyon
                    ? cs.Radius + cs.RimRadius
                    : MathF.Max(cs.RimRadius, cs.Radius * ClimateReach);
                if (dx * dx + dz * dz >= reach * reach) continue;
                var dist = MathF.Sqrt(dx * dx + dz * dz);
                switch (cs.Kind)
                {
                    case ContinentLayout.SignatureKind.Mire:
                        var ramp = 1f - TerrainNoise.SmoothStep(cs.Radius * 0.5f, reach, dist);
                        // Mire moisture is only raised towards at least 0.9, never lowered.
                        baseM = TerrainNoise.Lerp(baseM, MathF.Max(baseM, 0.9f), ramp);
                        break;
                    case ContinentLayout.SignatureKind.Cirque:
                        var w2 = 1f - TerrainNoise.SmoothStep(cs.Radius * 0.6f, reach, dist);
                        baseT -= 0.14f * w2;
                        break;
                    case ContinentLayout.SignatureKind.Canyon:
                        // Shade in the channel dries the moisture.
                        var across = MathF.Abs(dx * -cs.DirZ + dz * cs.DirX);
                        var along = MathF.Abs(dx * cs.DirX + dz * cs.DirZ);
                        var band = (1f - TerrainNoise.SmoothStep(cs.RimRadius, cs.RimRadius * 3f, across))
                                 * (1f - TerrainNoise.SmoothStep(cs.Radius * 0.8f, cs.Radius + cs.RimRadius, along));
                        // Moisture in the channel drops by up to 40%.
                        baseM = TerrainNoise.Lerp(baseM, baseM * 0.6f, band);
                        break;
                    default: break;
                }
            }
        }

        // Oases: wet, mild and even ground around each site.
        if (_signatures is not null)
        {
            var oases = _signatures.Value.Oases;
            for (int i = 0; i < oases.Count; i++)
            {
                var oasis = oases[i];
                var odx = x - oasis.X;
                var odz = z - oasis.Z;
                var oasisReach = MathF.Max(oasis.RimRadius, oasis.Radius * 2.5f);
                if (odx * odx + odz * odz >= oasisReach * oasisReach) continue;
                var oasisDist = MathF.Sqrt(odx * odx + odz * odz);
                var wet = 1f - TerrainNoise.SmoothStep(oasis.Radius * 0.85f, oasisReach, oasisDist);
                // The oasis raises moisture to at least 0.78, caps temperature at 0.26 and pulls
                // variety towards 0.35.
                baseM = TerrainNoise.Lerp(baseM, MathF.Max(baseM, 0.78f), wet);
                baseT = TerrainNoise.Lerp(baseT, MathF.Min(baseT, 0.26f), wet);
                baseV = TerrainNoise.Lerp(baseV, 0.35f, wet);
            }
        }

        return new RegionClimate(baseT, baseM, baseV, baseG);
    }
}
