using System;
using System.Collections.Generic;

namespace Zalteno.Core.World.Gen;

/// <summary>
/// The archipelago as a <em>continuous density field</em> with no assets behind it: the same
/// seed gives the same islands, and nothing is stored but a few knobs.
///
/// <para>The method is a seed-hashed cell search: discs sit one per cell of a coarse grid at a
/// jittered position, and the density at any point is the strongest disc overlapping it, the
/// coast warped and wrinkled by fBm. <c>Enumerate</c> is the generator's own account of what
/// exists, so a map drawn from it lays over exactly the world that answers <c>IsLand</c>.</para>
///
/// <para><b>The sea is the base, dry land is what breaks through it.</b> On <c>Continent</c> a
/// single warped disc at the origin is the mainland, a shelf of negative density around it
/// turns into the surrounding shallows, and bays, fjords and lakes are cut into it. Cell-noise
/// discs inside the mainland's province are left to the mainland; those out in the open ocean
/// are thinned and shrunk by <see cref="WorldPreset.OffshoreIslandScale"/>.</para>
/// </summary>
public sealed class IslandField
{
    /// <summary>A placed disc. A value type: enumerated thousands of times, materialised once.</summary>
    /// <param name="X">Centre position (block x).</param>
    /// <param name="Z">Centre position (block z).</param>
    /// <param name="Radius">Radius in blocks.</param>
    public readonly record struct Island(float X, float Z, float Radius);

    private readonly WorldPreset _preset;
    private readonly int _siteSeed;
    private readonly int _warpSeed;
    private readonly int _coastSeed;
    // Continent only: one land mass wearing the cell-noise's coastline — see Mainland.
    private readonly bool _continent;
    private readonly int _continentWarpSeed;
    private readonly int _baySeed;
    private readonly int _spineSeed;
    private readonly int _fjordSeed;
    private readonly int _lakeSeed;
    // Radius (in aspect-corrected space) within which cell-noise discs belong to the
    // mainland's province and take no part in the density.
    private readonly float _offshoreFrom;
    // Worst reach a disc can have at any query point, in cells. On Continent the discs that
    // count are the offshore ones, scaled by OffshoreIslandScale, so the search radius is
    // computed per layout.
    private readonly int _searchRadius;

    /// <summary>
    /// Reach of a disc past its nominal radius, in units of the radius, used to size the
    /// cell search.
    /// </summary>
    private const float OceanReach = 1.5f;

    /// <summary>
    /// Where the world edge stops being made of islands and becomes water, as a fraction of
    /// <see cref="WorldPreset.WorldRadius"/>. Everything past it is removed rather than left
    /// to chance, so no island can sit in the last step and leave the world a staircase.
    /// </summary>
    private const float EdgeGuardStart = 0.84f;

    /// <summary>
    /// Builds the field for a world and preset.
    /// </summary>
    public IslandField(WorldSeed seed, WorldPreset preset)
    {
        _preset = preset;
        _siteSeed = seed.Derive("island.sites");
        _warpSeed = seed.Derive("island.warp");
        _coastSeed = seed.Derive("island.coast");
        _continent = preset.Shape == WorldPreset.LandShape.Continent;
        _continentWarpSeed = seed.Derive("continent.warp");
        _baySeed = seed.Derive("continent.bays");
        _spineSeed = seed.Derive("relief.spine");
        _fjordSeed = seed.Derive("continent.fjords");
        _lakeSeed = seed.Derive("continent.lakes");
        // Half the warp amplitude is margin. TryIsland tests unwarped disc centres, while the
        // mainland itself is drawn in warped space.
        _offshoreFrom = preset.ContinentRadius + preset.ContinentWarpAmplitude * 0.5f;
        float islandRadius = (preset.Shape == WorldPreset.LandShape.Continent
            ? preset.IslandRadiusMax * preset.OffshoreIslandScale
            : preset.IslandRadiusMax);
        float maxReach = islandRadius * OceanReach + preset.IslandJitter * preset.IslandCellSize
            + preset.CoastWarpAmplitude;
        // Worked example: radius max 100, OceanReach 1.5, jitter 0.3 of a 256-block cell and a
        // coast warp of 40 give 266.8 blocks. That is 266.8 / 256 = 1.04, floored to 1, plus 1 =
        // 2, a 5 x 5 cell search.
        _searchRadius = TerrainNoise.Floor(maxReach / preset.IslandCellSize) + 1;
    }

    /// <summary>
    /// Density at a point, from 1 at the heart of a disc down to <c>-1</c> at open water.
    /// </summary>
    /// <param name="x">Block x (horizontal only).</param>
    /// <param name="z">Block z.</param>
    /// <returns>Signed density.</returns>
    public float Continentalness(float x, float z)
        => Continentalness(x, z, out _, out _);

    /// <summary>
    /// Density at a point, together with the unscoured mainland density and the height at
    /// which fjords and lakes read as water.
    /// </summary>
    /// <param name="x">Block x (horizontal only).</param>
    /// <param name="z">Block z.</param>
    /// <param name="smooth">
    /// The mainland's density before fjords and lakes are cut into it, edge-guarded;
    /// <c>-1</c> off <c>Continent</c>.
    /// </param>
    /// <param name="waterReach">
    /// Height over the local sea floor at which something here reads as water;
    /// <see cref="float.MaxValue"/> where no fjord or lake reach applies.
    /// </param>
    public float Continentalness(float x, float z, out float smooth, out float waterReach)
    {
        // The coastline warp applies to the whole composite, mainland included.
        float sx = x;
        float sz = z;
        // Only disc and mainland lookups use the warped point. Coast noise and the edge guard
        // below are sampled at the true x, z.
        TerrainNoise.Warp(_warpSeed, ref sx, ref sz, _preset.CoastWarpAmplitude, _preset.CoastWarpFrequency, 2);

        // The score is signed land (positive) and sea (negative); the strongest contributor wins.
        float unscoured = -1f;
        waterReach = float.MaxValue;
        // Without a mainland the sea floor of -1 is the base. waterReach keeps MaxValue unless
        // Mainland reaches the scour.
        float best = _continent ? Mainland(sx, sz, out unscoured, out waterReach) : -1f;
        if (_preset.StartIslandRadius > 0f)
        {
            best = Math.Max(best, Falloff(sx, sz, 0f, 0f, _preset.StartIslandRadius));
        }

        float cell = _preset.IslandCellSize;
        int cx = TerrainNoise.Floor(sx / cell);
        int cz = TerrainNoise.Floor(sz / cell);

        for (int dz = -_searchRadius; dz <= _searchRadius; dz++)
        {
            for (int dx = -_searchRadius; dx <= _searchRadius; dx++)
            {
                // Discs inside the mainland's province are left to the mainland.
                if (TryIsland(cx + dx, cz + dz, out Island island, out bool province) && !province)
                {
                    // Off Continent province is never set, so every existing disc competes.
                    float score = Falloff(sx, sz, island.X, island.Z, island.Radius);
                    if (score > best)
                    {
                        best = score;
                    }
                }
            }
        }

        // Coast noise, strongest near the shoreline and fading out on solid land and open sea.
        float a = 1f - TerrainNoise.SmoothStep(0f, 0.45f, Math.Abs(best));
        if (a > 0f)
        {
            best += TerrainNoise.Fbm(_coastSeed, x, z, 3, _preset.CoastNoiseFrequency,
                    2f, 0.5f) * _preset.CoastNoiseAmplitude * a * Calm(x, z);
        }

        // smooth gets no cell discs and no coast noise, only the edge guard.
        smooth = ApplyEdgeGuard(x, z, unscoured);
        return ApplyEdgeGuard(x, z, best);
    }

    private float Mainland(float x, float z, out float unscoured, out float waterReach)
    {
        waterReach = float.MaxValue;
        float wx = x;
        float wz = z;
        TerrainNoise.Warp(_continentWarpSeed, ref wx, ref wz, _preset.ContinentWarpAmplitude,
            _preset.ContinentWarpFrequency, 2);
        // With an aspect of 2, a point at z = 2000 reads as 1000, so the mainland is stretched
        // along z.
        wz /= _preset.ContinentAspect;
        float distance = MathF.Sqrt(wx * wx + wz * wz);
        float d = _preset.ContinentRadius;

        // Linear across the body, and linear down the shelf beyond it.
        float h = distance <= d ? 1f - distance / d : -(distance - d) / _preset.ContinentShelf;

        // Bays cut into the rim, calmed near the spine.
        h += TerrainNoise.Fbm(_baySeed, x, z, 4, _preset.BayFrequency, 2f, 0.5f)
             * _preset.BayAmplitude
             * Calm(x, z);

        // Land eases into a flat crest near 1; anything above 1 is kept on top. Sea keeps
        // its full depth.
        if (h > 0f)
        {
            float over = h < 1f ? 1f - h : 0f;
            // The ease is continuous at both ends. h = 0.5 becomes 1 - 0.125 = 0.875, and h = 1.3
            // stays 1.3.
            h = 1f - over * over * over + (h > 1f ? h - 1f : 0f);
        }

        // Taken before the scour and before the -1 clamp below.
        unscoured = h;

        // Fjords and lakes are cut into the body, faded in across the shoreline.
        if ((_preset.FjordDepth > 0f || _preset.LakeDepth > 0f) && h > -0.1f)
        {
            // The fade is zero at h = -0.1 and full from 0.2, so the shelf and sea are never
            // deepened.
            h -= Scour(x, z, out waterReach) * TerrainNoise.SmoothStep(-0.1f, 0.2f, h);
        }

        // Only the floor is clamped, matching Falloff, while crests above 1 pass through.
        return h < -1f ? -1f : h;
    }

    /// <summary>
    /// Water cut into the mainland: fjords on the flank of the spine, and lakes in its
    /// hollows. Returned as a depth to subtract from the mainland's own density.
    /// </summary>
    private float Scour(float x, float z, out float waterReach)
    {
        float depth = 0f;
        waterReach = float.MaxValue;
        if (_preset.FjordDepth > 0f)
        {
            float axis = TerrainField.SpineAxis(_spineSeed, _preset, z);
            // flank is 1 from 0.6 spine widths on the low-x side of the axis and 0 at the axis.
            // Fjords therefore only cut one flank.
            float flank = 1f - TerrainNoise.SmoothStep(axis - _preset.SpineWidth * 0.6f, axis, x);
            if (flank > 0f)
            {
                float f = _preset.FjordFrequency;
                // x is sampled at a lower frequency than z, so fjords run FjordStretch times
                // longer along x.
                float stretch = f / _preset.FjordStretch;
                float ridge = TerrainNoise.Fbm(_fjordSeed, x * stretch, z * f, 3, 1f, 2f, 0.5f);
                // The fjord follows the zero contour of the ridge noise.
                float core = ridge < 0f ? -ridge : ridge;
                if (_preset.FjordReach > 0f)
                {
                    // Distance from the core, estimated through the ridge field's gradient.
                    float along = core / Math.Max(GradientOf(_fjordSeed, ridge, x * stretch,
                        z * f, stretch, f), 2.5f * f);
                    float s = 1f - TerrainNoise.SmoothStep(0f, _preset.FjordReach, along);
                    depth += _preset.FjordDepth * s * flank;
                    // Water reaches up the fjord's walls, less so away from the flank.
                    waterReach = Math.Min(waterReach,
                        along - 0.45f * _preset.FjordReach + (1f - flank) * _preset.ShoreRelief);
                }
                else
                {
                    // Here the width is in noise units of |ridge|, not blocks.
                    float s = 1f - TerrainNoise.SmoothStep(0f, _preset.FjordWidth, core);
                    depth += _preset.FjordDepth * s * flank;
                }
            }
        }

        if (_preset.LakeDepth > 0f)
        {
            // Off the spine's own axis, so the basins do not sit on the same lines as the folds.
            float lx = (x - z) * 0.70710677f * _preset.LakeFrequency;
            float lz = (x + z) * 0.70710677f * _preset.LakeFrequency * 0.3f;
            float ridge = TerrainNoise.Fbm(_lakeSeed, lx, lz, 3, 1f, 2f, 0.5f);
            float high = _preset.SpineStrength > 0f
                ? TerrainField.SpineBand(_spineSeed, _preset, x, z, 1f) : 0f;
            if (_preset.LakeReach > 0f)
            {
                // Distance past the lake threshold, estimated through the ridge field's gradient.
                float g = Math.Max(LakeGradient(x, z, ridge), 2.5f * _preset.LakeFrequency);
                // This is positive inside a lake and measured in blocks past the threshold.
                float gone = (ridge - _preset.LakeThreshold) / g;
                float s = TerrainNoise.SmoothStep(0f, _preset.LakeReach, gone);
                depth += _preset.LakeDepth * s * (1f - high);
                // On the spine the water reach is raised by the shore relief.
                waterReach = Math.Min(waterReach,
                    0.5f * _preset.LakeReach - gone + high * _preset.ShoreRelief);
            }
            else
            {
                // The hard-edged variant ramps over 0.06 of noise value.
                float s = TerrainNoise.SmoothStep(_preset.LakeThreshold,
                    _preset.LakeThreshold + 0.06f, ridge);
                if (s > 0f)
                {
                    depth += _preset.LakeDepth * s * (1f - high);
                }
            }
        }

        return depth;
    }

    /// <summary>
    /// How much of the bays and coast noise survive here, 1 in the lowland and less on the
    /// crest of the spine.
    /// </summary>
    private float Calm(float x, float z)
    {
        if (_preset.SpineCalm <= 0f || _preset.SpineStrength <= 0f)
        {
            return 1f;
        }

        // The band is wider here (1.8) than the band that scales the lakes (1).
        return 1f - _preset.SpineCalm * TerrainField.SpineBand(_spineSeed, _preset, x, z, 1.8f);
    }

    /// <summary>Magnitude of the ridge field's gradient, by forward differences from a known sample.</summary>
    private float GradientOf(int seed, float n, float fx, float fz, float perMetreX, float perMetreZ)
    {
        // The 8-block forward step reuses the known sample n. perMetre converts the 8 blocks into
        // the noise's own coordinates, so it must match how n was sampled.
        float gx = (TerrainNoise.Fbm(seed, fx + 8f * perMetreX, fz, 3, 1f, 2f, 0.5f) - n) / 8f;
        float gz = (TerrainNoise.Fbm(seed, fx, fz + 8f * perMetreZ, 3, 1f, 2f, 0.5f) - n) / 8f;
        return MathF.Sqrt(gx * gx + gz * gz);
    }

    /// <summary>The same, along the 45-degree axes the lakes are drawn on.</summary>
    private float LakeGradient(float x, float z, float l)
    {
        float f = _preset.LakeFrequency;
        // This must mirror the rotation and scale at the lake sampling in Scour, or the gradient
        // describes a different field.
        float Ridge(float px, float pz) => TerrainNoise.Fbm(_lakeSeed, (px - pz) * 0.70710677f * f,
            (px + pz) * 0.70710677f * f * 0.3f, 3, 1f, 2f, 0.5f);
        float gx = (Ridge(x + 8f, z) - l) / 8f;
        float gz = (Ridge(x, z + 8f) - l) / 8f;
        return MathF.Sqrt(gx * gx + gz * gz);
    }

    /// <summary>
    /// Every disc whose centre lies within <paramref name="radius"/> of the origin, in no
    /// particular order, starting with the start island when there is one.
    /// </summary>
    /// <param name="radius">Distance from the origin, in blocks.</param>
    /// <returns>
    /// The placed islands, recomputed on each walk rather than stored.
    /// </returns>
    public IEnumerable<Island> Enumerate(float radius)
    {
        float c = _preset.IslandCellSize;
        // The +1 adds a ring of cells whose jittered centres can still fall within radius. The
        // exact cut is the centre test below.
        int span = TerrainNoise.Floor(radius / c) + 1;

        if (_preset.StartIslandRadius > 0f)
        {
            // The start island belongs to no cell and may overlap cell discs near the origin.
            yield return new Island(0f, 0f, _preset.StartIslandRadius);
        }

        for (int z = -span; z <= span; z++)
        {
            for (int x = -span; x <= span; x++)
            {
                // Only the centre is tested, so a disc reaching into radius from outside is left
                // out.
                if (TryIsland(x, z, out Island island, out _) && island.X * island.X + island.Z * island.Z <= radius * radius)
                {
                    yield return island;
                }
            }
        }
    }

    /// <summary>
    /// One cell's island, or none: whether a disc exists there, and where. A pure function
    /// of <c>(seed, preset, cell)</c>, which is what makes the grid agree with itself across
    /// chunk borders and lets it be asked in any order.
    ///
    /// <para>On <c>Continent</c> a disc inside the mainland's footprint is flagged as
    /// <paramref name="province"/>; outside it, discs are subject to the island chance and
    /// scaled down.</para>
    /// </summary>
    private bool TryIsland(int cellX, int cellZ, out Island island, out bool province)
    {
        // r decides only the island chance. Salts 1 to 3 draw x, z and radius independently of it.
        uint r = WorldSeed.Hash(_siteSeed, cellX, cellZ);
        province = false;
        float c = _preset.IslandCellSize;

        // On Continent the chance test waits until the province is known, so province discs are
        // always placed.
        if (!_continent && WorldSeed.ToUnit(r) >= _preset.IslandChance)
        {
            island = default;
            return false;
        }

        float jitter = _preset.IslandJitter * c;
        float x = (cellX + 0.5f) * c + WorldSeed.ToSigned(WorldSeed.Hash(_siteSeed, cellX, cellZ, 1)) * jitter;
        float z = (cellZ + 0.5f) * c + WorldSeed.ToSigned(WorldSeed.Hash(_siteSeed, cellX, cellZ, 2)) * jitter;
        float radius = WorldSeed.ToRange(WorldSeed.Hash(_siteSeed, cellX, cellZ, 3), _preset.IslandRadiusMin, _preset.IslandRadiusMax);

        if (_continent)
        {
            // Inside the mainland's footprint the disc is the mainland's province. Out in the
            // open ocean the same discs would read as stray islands, so they thin out and
            // shrink there instead.
            float az = z / _preset.ContinentAspect;
            // This is the mainland's aspect-corrected space, tested on the unwarped centre.
            province = x * x + az * az < _offshoreFrom * _offshoreFrom;
            if (!province)
            {
                if (WorldSeed.ToUnit(r) >= _preset.IslandChance)
                {
                    island = default;
                    return false;
                }

                // The search radius was sized from this scaled maximum.
                radius *= _preset.OffshoreIslandScale;
            }
        }

        island = new Island(x, z, radius);
        return true;
    }

    /// <summary>
    /// Falloff of one disc as a signed value in <c>[-1, 1]</c>: 1 at the centre, falling
    /// linearly to 0 at the radius and twice as steeply beyond it, clamped at <c>-1</c>.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static float Falloff(float x, float z, float siteX, float siteZ, float radius)
    {
        float dx = x - siteX;
        float dz = z - siteZ;

        float d = MathF.Sqrt(dx * dx + dz * dz) / radius;
        // Linear inside the radius, steeper beyond it, clamped at open sea.
        float v = d <= 1f ? 1f - d : -(d - 1f) / 0.5f;
        return v < -1f ? -1f : v;
    }

    /// <summary>
    /// Tapers continentalness to open water across the band between
    /// <see cref="EdgeGuardStart"/>x and 100% of the world radius.
    /// </summary>
    private float ApplyEdgeGuard(float x, float z, float c)
    {
        float d = MathF.Sqrt(x * x + z * z);
        float r = _preset.WorldRadius;
        // With a world radius of 4000 the taper runs from 3360 to 4000 blocks.
        float t = TerrainNoise.SmoothStep(r * EdgeGuardStart, r, d);
        if (t <= 0f)
        {
            return c;
        }

        // Deep enough that no disc in the last step can bring land back here.
        c -= t * 2f;
        return c < -1f ? -1f : c;
    }
}
