using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Zalteno.Core.World.Gen.Features
{
    /// <summary>
    /// The bridge between uniform hashed-cell storage and terrain too large for one cell: generates a cell's
    /// features from its own hash once, then composes every neighbouring cell's contribution at a point.
    /// A feature whose bounds reach past its own cell's edge by at most <c>maxReach</c> is always found:
    /// the search radius grows with maxReach / cellSize.
    ///
    /// Cache keyed by (cellX, cellZ) packed into a long — shared across all chunks and threads (values are
    /// immutable once built, and a rare duplicate build is fine, so it's safe to use ConcurrentDictionary
    /// without locking).
    /// </summary>
    public sealed class FeatureGrid(float cellSize, float maxReach, FeatureGrid.Populate populate)
    {
        public delegate void Populate(int cellX, int cellZ, List<TerrainFeature> into);

        private readonly float _cellSize = cellSize;
        private readonly Populate _populate = populate;
        /// <summary>
        /// Example: with maxReach 500 and cellSize 1000, this is 0 + 1 = 1, a 3×3 scan. With
        /// maxReach 2500 it is 3, a 7×7 scan.
        /// </summary>
        private readonly int _searchRadius = TerrainNoise.Floor(maxReach / cellSize) + 1;
        private readonly ConcurrentDictionary<long, TerrainFeature[]> _cells = new();

        /// <summary>
        /// Every empty cell shares this one array, so caching an empty cell allocates nothing.
        /// </summary>
        private static readonly TerrainFeature[] Empty = Array.Empty<TerrainFeature>();

        /// <summary>Cells currently held — a runaway number means a chunk stream that never retires.</summary>
        public int CachedCells => _cells.Count;

        /// <summary>
        /// Applies every carving feature overlapping (x, z) to the base height (minimum of overlapping carved
        /// values), then blends the strongest-influence building feature over that result.
        /// </summary>
        public float Apply(float x, float z, float baseHeight)
        {
            // Floor, not truncation, so negative coordinates fall in negative cells. For example,
            // x = -10 with cellSize 1000 gives cell -1, not 0.
            int centerX = TerrainNoise.Floor(x / _cellSize);
            int centerZ = TerrainNoise.Floor(z / _cellSize);

            // The carved result only ever moves down from the base height.
            float carved = baseHeight;
            float bestValue = 0f;
            float bestInfluence = 0f;

            for (int dz = -_searchRadius; dz <= _searchRadius; dz++)
            {
                for (int dx = -_searchRadius; dx <= _searchRadius; dx++)
                {
                    TerrainFeature[] cell = CellAt(centerX + dx, centerZ + dz);
                    foreach (var feature in cell)
                    {
                        if (!feature.Touches(x, z)) continue;
                        if (!feature.Evaluate(x, z, baseHeight, out float value, out float influence)) continue;
                        // A zero influence is ignored for carving and building features alike.
                        if (influence <= 0f) continue;

                        if (feature.IsCarving)
                        {
                            // Each carving is blended toward base by its own influence, and only
                            // the lowest result is kept. A carving whose value is above base can
                            // therefore never raise the ground.
                            float v = TerrainNoise.Lerp(baseHeight, value, influence);
                            if (v < carved) carved = v;
                        }
                        else if (influence > bestInfluence || (influence == bestInfluence && value > bestValue))
                        {
                            // On an influence tie the higher surface wins, so the choice does not
                            // depend on which cell is scanned first.
                            bestInfluence = influence;
                            bestValue = value;
                        }
                    }
                }
            }

            // The building surface is blended over the carved result. A landmark pad at full
            // influence replaces any carving beneath it. For example, carved 4, pad 10 and
            // influence 0.5 give 7.
            return bestInfluence > 0f ? TerrainNoise.Lerp(carved, bestValue, bestInfluence) : carved;
        }

        /// <summary>True when any feature overlapping (x, z) marks it foundation — the point keeps its height
        /// whatever the carving says, so no seam lands inside a building.</summary>
        public bool Protects(float x, float z)
        {
            int centerX = TerrainNoise.Floor(x / _cellSize);
            int centerZ = TerrainNoise.Floor(z / _cellSize);
            for (int dz = -_searchRadius; dz <= _searchRadius; dz++)
            for (int dx = -_searchRadius; dx <= _searchRadius; dx++)
            {
                foreach (var feature in CellAt(centerX + dx, centerZ + dz))
                {
                    // Touches is the cheap bounds test, so Protects only runs on features whose
                    // box contains the point.
                    if (feature.Touches(x, z) && feature.Protects(x, z)) return true;
                }
            }

            return false;
        }

        /// <summary>The first Landmark overlapping (x, z), or null.</summary>
        public LandmarkFeature LandmarkAt(float x, float z)
        {
            int centerX = TerrainNoise.Floor(x / _cellSize);
            int centerZ = TerrainNoise.Floor(z / _cellSize);
            for (int dz = -_searchRadius; dz <= _searchRadius; dz++)
            for (int dx = -_searchRadius; dx <= _searchRadius; dx++)
            {
                foreach (var feature in CellAt(centerX + dx, centerZ + dz))
                {
                    // "First" follows the scan order: rows from -dz upward, cells from -dx
                    // rightward.
                    if (feature is LandmarkFeature landmark && feature.Touches(x, z)) return landmark;
                }
            }

            return null;
        }

        /// <summary>The strongest standing water any carving feature here holds at (x, z), in metres above the
        /// sea level — 0 where none does.</summary>
        public float WaterBed(float x, float z)
        {
            int centerX = TerrainNoise.Floor(x / _cellSize);
            int centerZ = TerrainNoise.Floor(z / _cellSize);
            // The bed starts at 0, so a feature reporting zero or negative water never lowers the
            // result.
            float bed = 0f;
            for (int dz = -_searchRadius; dz <= _searchRadius; dz++)
            for (int dx = -_searchRadius; dx <= _searchRadius; dx++)
            {
                foreach (var feature in CellAt(centerX + dx, centerZ + dz))
                {
                    if (feature.IsCarving && feature.Touches(x, z))
                        bed = MathF.Max(bed, feature.WaterBed(x, z));
                }
            }

            return bed;
        }

        /// <summary>The pond holding the most water at (x, z) and that water, in metres above the sea level.
        /// False, with no pond and a zero bed, where no pond holds any.</summary>
        public bool TryPond(float x, float z, out PondFeature pond, out float bed)
        {
            int centerX = TerrainNoise.Floor(x / _cellSize);
            int centerZ = TerrainNoise.Floor(z / _cellSize);
            pond = null;
            bed = 0f;
            for (int dz = -_searchRadius; dz <= _searchRadius; dz++)
            for (int dx = -_searchRadius; dx <= _searchRadius; dx++)
            {
                foreach (var feature in CellAt(centerX + dx, centerZ + dz))
                {
                    if (feature is not PondFeature candidate || !feature.Touches(x, z)) continue;
                    float water = candidate.WaterBed(x, z);
                    // The comparison is strict, so a tie keeps the pond found first, and a pond
                    // holding no water is never chosen.
                    if (water > bed)
                    {
                        bed = water;
                        pond = candidate;
                    }
                }
            }
            return bed > 0f;
        }

        /// <summary>Appends the standing water of every feature in the cells around (x, z) within radius to the
        /// caller's buffer — reused across calls (no per-point allocation).</summary>
        public void CollectWaterNear(float x, float z, float radius, List<WaterPatch> into)
        {
            // The search radius is added so that features in outer cells whose reach crosses into
            // the circle are included. For example, radius 0 with search radius 1 gives span 2, a
            // 5×5 scan.
            int span = TerrainNoise.Floor(radius / _cellSize) + 1 + _searchRadius;
            int cellX = TerrainNoise.Floor(x / _cellSize);
            int cellZ = TerrainNoise.Floor(z / _cellSize);
            for (int dz = -span; dz <= span; dz++)
            for (int dx = -span; dx <= span; dx++)
            {
                var cell = CellAt(cellX + dx, cellZ + dz);
                // No Touches or distance test is applied: every feature in the span adds its
                // water. The buffer is appended to and never cleared here.
                foreach (var feature in cell)
                    feature.CollectWater(into);
            }
        }

        /// <summary>Iterates every feature whose cell is within the square footprint around (centreX, centreZ).
        /// Each feature lives in one cell, so none repeats.</summary>
        public IEnumerable<TerrainFeature> Enumerate(float centreX, float centreZ, float radius)
        {
            // The span does not include the search radius. A feature whose cell lies outside the
            // square is not returned, even if its bounds reach inside.
            int span = TerrainNoise.Floor(radius / _cellSize) + 1;
            int cellX = TerrainNoise.Floor(centreX / _cellSize);
            int cellZ = TerrainNoise.Floor(centreZ / _cellSize);
            for (int dz = -span; dz <= span; dz++)
                for (int dx = -span; dx <= span; dx++)
                {
                    var cell = CellAt(cellX + dx, cellZ + dz);
                    foreach (var feature in cell)
                        yield return feature;
                }
        }

        private TerrainFeature[] CellAt(int cellX, int cellZ)
        {
            // cellX fills the high 32 bits. cellZ is cast to uint so that a negative Z does not
            // sign-extend over X.
            long key = ((long)cellX << 32) | (uint)cellZ;
            // A cache hit returns without calling populate. Only a miss builds the cell.
            if (_cells.TryGetValue(key, out var cell)) return cell;

            var built = new List<TerrainFeature>();
            _populate(cellX, cellZ, built);
            // Empty cells store the shared array rather than a fresh one.
            TerrainFeature[] result = built.Count == 0 ? Empty : built.ToArray();

            // A racing build is harmless: generation is a pure function of the seed and coordinates.
            return _cells.GetOrAdd(key, result);
        }
    }
}
