namespace Zalteno.Core.World.Gen
{
    /// <summary>
    /// The continents of the world. Land is not stamped into a flat
    /// heightmap; it is the *answer* to a field that everything else can
    /// ask about: "how far inland is this block?".
    ///
    /// The field is built from closed forms:
    ///
    ///     continentalness = max(falloff(starter), falloff(island...))
    ///                       + coast noise * coastiness
    ///
    /// Each grid cell either holds one island, decided by a hash of its
    /// coordinates, or none; only the cells near the sample point are
    /// visited, and nothing is stored.
    /// </summary>
    public sealed class IslandField
    {
        /// <summary>
        /// How many maximum island radii away a site can still raise the
        /// field. <see cref="Falloff"/> reaches its -1 floor at 1.5
        /// radii, so sites farther than this are not searched.
        /// </summary>
        private const float OceanReach = 1.5f;

        /// <summary>
        /// Past this fraction of <c>WorldRadius</c> the continentalness is
        /// pushed below the waterline, so the world ends in ocean. Scaled
        /// to <c>WorldRadius</c> rather than fixed, so the safety margin
        /// grows with the world.
        /// </summary>
        private const float EdgeGuardStart = 0.84f;

        private readonly WorldPreset _preset;
        private readonly int _siteSeed;
        private readonly int _warpSeed;
        private readonly int _coastSeed;
        private readonly int _searchRadius;

        public IslandField(WorldSeed seed, WorldPreset preset)
        {
            _preset = preset;
            _siteSeed = seed.Derive("island.sites");
            _warpSeed = seed.Derive("island.warp");
            _coastSeed = seed.Derive("island.coast");

            // The reach adds the jitter offset and the warp amplitude to the farthest falloff
            // distance, so a moved site near a cell border is still found.
            float reach = preset.IslandRadiusMax * OceanReach
                + preset.IslandJitter * preset.IslandCellSize
                + preset.CoastWarpAmplitude;
            // Example: IslandRadiusMax 300, jitter 0.3, cell 1000, warp 50 gives reach 450 + 300 +
            // 50 = 800, so the search radius is 0 + 1 = 1 and a 3x3 block of cells is visited.
            _searchRadius = TerrainNoise.Floor(reach / preset.IslandCellSize) + 1;
        }

        /// <summary>
        /// -1 is deep ocean, +1 is the heart of a continent, 0 is the
        /// waterline. Everything positive is land.
        /// </summary>
        public float Continentalness(float x, float z)
        {
            float px = x;
            float pz = z;
            // Warping copies into px and pz so that x and z stay unwarped: the coast noise and the
            // edge guard below sample true position, and only the island shapes are bent.
            TerrainNoise.Warp(_warpSeed, ref px, ref pz, _preset.CoastWarpAmplitude, _preset.CoastWarpFrequency, octaves: 2);

            // Starting at Falloff's -1 floor means a point with no starter and no nearby island is
            // deep ocean.
            float c = -1f;

            if (_preset.StartIslandRadius > 0f)
            {
                c = Falloff(px, pz, 0f, 0f, _preset.StartIslandRadius);
            }

            float cell = _preset.IslandCellSize;
            int cx = TerrainNoise.Floor(px / cell);
            int cz = TerrainNoise.Floor(pz / cell);

            for (int oz = -_searchRadius; oz <= _searchRadius; oz++)
            {
                for (int ox = -_searchRadius; ox <= _searchRadius; ox++)
                {
                    if (!TryIsland(cx + ox, cz + oz, out Island isle)) continue;

                    float v = Falloff(px, pz, isle.X, isle.Z, isle.Radius);
                    // The maximum, not a sum, is taken, so overlapping islands merge without
                    // rising above 1.
                    if (v > c) c = v;
                }
            }

            // Only the coast earns extra relief: coastiness fades to zero
            // once the field is 0.45 away from the waterline on either
            // side, and the noise is skipped there.
            float coastiness = 1f - TerrainNoise.SmoothStep(0f, 0.45f, c < 0f ? -c : c);
            if (coastiness > 0f)
            {
                c += TerrainNoise.Fbm(_coastSeed, x, z,
                    octaves: 3,
                    frequency: _preset.CoastNoiseFrequency,
                    lacunarity: 2f,
                    gain: 0.5f) * _preset.CoastNoiseAmplitude * coastiness;
            }

            return ApplyEdgeGuard(x, z, c);
        }

        /// <summary>
        /// Every island whose centre lies within <paramref name="radius"/>
        /// of the origin, starter first.
        /// </summary>
        public System.Collections.Generic.IEnumerable<Island> Enumerate(float radius)
        {
            float cell = _preset.IslandCellSize;
            // The extra cell covers jittered centres that fall inside the radius from a
            // neighbouring cell; the distance test below filters the rest.
            int span = TerrainNoise.Floor(radius / cell) + 1;

            if (_preset.StartIslandRadius > 0f)
            {
                yield return new Island(0f, 0f, _preset.StartIslandRadius);
            }

            for (int cz = -span; cz <= span; cz++)
            {
                for (int cx = -span; cx <= span; cx++)
                {
                    if (!TryIsland(cx, cz, out Island isle)) continue;
                    // Only the centre is tested, so an island may reach past the radius.
                    if (isle.X * isle.X + isle.Z * isle.Z > radius * radius) continue;
                    yield return isle;
                }
            }
        }

        /// <summary>
        /// The single decision point: is there a continent in this cell,
        /// and if so where and how big. Pure function of cell coordinates
        /// so the field and the enumerator cannot disagree.
        /// </summary>
        private bool TryIsland(int cellX, int cellZ, out Island island)
        {
            // The unsuffixed hash decides presence, and suffixes 1, 2 and 3 give separate values
            // for x, z and radius, so each cell always yields the same island.
            if (WorldSeed.ToUnit(WorldSeed.Hash(_siteSeed, cellX, cellZ)) >= _preset.IslandChance)
            {
                island = default;
                return false;
            }

            float cell = _preset.IslandCellSize;
            float jitter = _preset.IslandJitter * cell;

            // The +0.5 centres the site in its cell before the jitter moves it.
            float cx = (cellX + 0.5f) * cell + WorldSeed.ToSigned(WorldSeed.Hash(_siteSeed, cellX, cellZ, 1)) * jitter;
            float cz = (cellZ + 0.5f) * cell + WorldSeed.ToSigned(WorldSeed.Hash(_siteSeed, cellX, cellZ, 2)) * jitter;
            float r = WorldSeed.ToRange(WorldSeed.Hash(_siteSeed, cellX, cellZ, 3), _preset.IslandRadiusMin, _preset.IslandRadiusMax);

            island = new Island(cx, cz, r);
            return true;
        }

        /// <summary>
        /// One continent's contribution to continentalness: 1 at the
        /// centre, 0 at the rim, falling twice as fast outside it and
        /// floored at -1.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private static float Falloff(float x, float z, float siteX, float siteZ, float radius)
        {
            float dx = x - siteX;
            float dz = z - siteZ;
            float t = System.MathF.Sqrt(dx * dx + dz * dz) / radius;

            // Outside the rim the slope is -2 per radius: t = 1.25 gives -0.5 and t = 1.5 gives
            // -1, which is where OceanReach stops the search.
            float v = t <= 1f
                ? 1f - t
                : -(t - 1f) / 0.5f;
            return v < -1f ? -1f : v;
        }

        private float ApplyEdgeGuard(float x, float z, float c)
        {
            float d = System.MathF.Sqrt(x * x + z * z);

            // At the wall the field drops by 2, so every column past it
            // sits firmly below the waterline; the result is floored at -1.
            float t = TerrainNoise.SmoothStep(_preset.WorldRadius * EdgeGuardStart, _preset.WorldRadius, d);
            // Example: WorldRadius 10000 starts the guard at 8400; closer columns are returned
            // untouched.
            if (t <= 0f) return c;

            c -= t * 2f;
            return c < -1f ? -1f : c;
        }

        /// <summary>
        /// One continent. Cells without one simply do not construct it.
        /// </summary>
        public readonly record struct Island(float X, float Z, float Radius);
    }

    /// <summary>
    /// Everything <see cref="Terrain"/> needs to answer for one column.
    /// Height is in world units; temperature and moisture are unitless
    /// in [-1, 1].
    /// </summary>
    public readonly record struct TerrainSample(float Height, float Temperature, float Moisture);

    /// <summary>
    /// A noise value together with its partial derivatives.
    /// </summary>
    public readonly record struct NoiseGradient(float Value, float Dx, float Dy);
}
