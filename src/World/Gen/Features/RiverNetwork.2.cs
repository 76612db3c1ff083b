using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Zalteno.Core.World.Gen.Features
{
    /// <summary>
    /// Grows rivers out of the ground.
    ///
    /// A river here is not a few rings that happen to be near a chunk. Each one is traced
    /// whole from its spring until it can go no further - it reaches sea level, leaves the
    /// world, comes back on itself or finds no way down - and then that whole trace is
    /// emitted into whichever chunk it touches. Every chunk carves with the same nodes, so
    /// two chunks that both hold part of a river agree on it rather than each cutting its
    /// own copy.
    /// </summary>
    public sealed class RiverNetwork
    {
        /// <summary>Spacing of the spring grid, in metres.</summary>
        public const float SpringCellSize = 1000f;

        /// <summary>
        /// StepLength is the nominal spacing. Settle can move a node sideways, so the real spacing
        /// between nodes differs a little.
        /// </summary>
        private const float StepLength = 18f;      // metres per node
        private const int MaxSteps = 200;          // 3.6 km, the river's whole life

        private const float MinSpringHeight = 35f; // only mountains seed a river
        private const float SpringChance = 0.7f;   // some wet ground has none

        // Steepest descent is a lot of perfectly straight riverbed, so a noise field leans
        // the choice of direction one way or the other as the river goes.
        private const float MinDrop = 0.25f;   // how far the ground ahead has to fall below the floor

        private const float TurnCost = 0.22f;   // per step of turning - prefers going straight
        private const float WanderBias = 1.3f;   // how strongly the noise field leans each turn

        /// <summary>
        /// How far the ground ahead may rise above the river's floor before that way is
        /// closed to it.
        /// </summary>
        private const float MaxCut = 12f;

        /// <summary>
        /// Steps probed ahead along each candidate direction before choosing one.
        /// </summary>
        private const int LookAhead = 12;

        /// <summary>How far to either side a node looks for lower ground.</summary>
        private const float SettleReach = 8f;

        /// <summary>
        /// Samples taken on each side within SettleReach.
        /// </summary>
        private const int SettleSamples = 5;

        /// <summary>
        /// Only 30% of the offset to the lowest sample is applied per step, so the path eases
        /// toward a valley instead of snapping to it.
        /// </summary>
        private const float SettleDamping = 0.3f;

        /// <summary>Nodes within this many steps are allowed to come near us again.</summary>
        private const int LoopSkip = 6;

        /// <summary>
        /// The square of this radius is compared below. Two nodes closer than 34 m count as the
        /// river meeting itself.
        /// </summary>
        private const float LoopRadius = 34f;

        /// <summary>Distance down from spring to mouth at which the river has grown to
        /// full size. Before that the channel is narrower and shallower.</summary>
        private const float MaturityLength = 1200f;   // metres

        private const float MinHalfWidth = 2f;
        private const float MaxHalfWidth = 7.5f;
        private const float MinDepth = 1.8f;
        private const float MaxDepth = 4f;
        /// <summary>
        /// maxFloor starts this far below the spring and never rises, so the water surface never
        /// climbs downstream.
        /// </summary>
        private const float Freeboard = 0.55f;        // banks above the water, so it reads as a river and not as ground awash with water
        private readonly Func<float, float, float> _baseHeight;
        private readonly float _worldRadius;
        private readonly int _seed;

        // Traced rivers, keyed by the spring they start from. Both bounded by construction
        // (MaxSteps and the grid spring chance) and valid only for this network's own seed,
        // so this can never grow past what the area can hold or carry over into another world.
        private readonly ConcurrentDictionary<long, RiverNode[]> _traces = new ConcurrentDictionary<long, RiverNode[]>();

        public RiverNetwork(int seed, float worldRadius, Func<float, float, float> baseHeight)
        {
            _seed = seed;
            _worldRadius = worldRadius;
            _baseHeight = baseHeight;
        }

        /// <summary>The longest a single river is allowed to be, by construction.</summary>
        public static float MaxLength => MaxSteps * StepLength;

        /// <summary>How many spring cells have been traced so far.</summary>
        public int TracedSprings => _traces.Count;

        /// <summary>
        /// Adds every river that could touch this cell to it, each one whole. The area is taken
        /// wider than the cell by enough that a river passing just outside is still found.
        /// </summary>
        public void Populate(float cellMinX, float cellMinZ, float cellSize,
            List<TerrainFeature> into)
        {
            float reach = RiverFeature.MaxReach;
            float minX = cellMinX - reach, minZ = cellMinZ - reach;
            float maxX = cellMinX + cellSize + reach, maxZ = cellMinZ + cellSize + reach;

            // A river can run a long way from the spring it starts from, so look at every
            // spring that could reach into the cell rather than only the one that owns it.
            // Ownership is unchanged: whoever seeded it still answers for all of it.
            int span = TerrainNoise.Floor((MaxLength + reach) / SpringCellSize) + 1;
            int firstX = TerrainNoise.Floor(cellMinX / SpringCellSize);
            int firstZ = TerrainNoise.Floor(cellMinZ / SpringCellSize);

            for (int dz = -span; dz <= span; dz++)
                for (int dx = -span; dx <= span; dx++)
                {
                    RiverNode[] nodes = TraceCached(firstX + dx, firstZ + dz);
                    if (nodes.Length < 2) continue;
                    AddSlice(nodes, firstX + dx, firstZ + dz, minX, minZ, maxX, maxZ,
                        cellMinX, cellMinZ, cellSize, into);
                }
        }

        /// <summary>Every traced river whose spring cell lies within this radius of the
        /// origin, whole, traced the same way a chunk's terrain traces them.</summary>
        public IEnumerable<RiverNode[]> Enumerate(float radius)
        {
            int span = TerrainNoise.Floor(radius / SpringCellSize) + 1;
            for (int cz = -span; cz <= span; cz++)
                for (int cx = -span; cx <= span; cx++)
                {
                    RiverNode[] nodes = TraceCached(cx, cz);
                    if (nodes.Length >= 2) yield return nodes;
                }
        }

        private void AddSlice(RiverNode[] path, int springX, int springZ,
            float minX, float minZ, float maxX, float maxZ,
            float cellMinX, float cellMinZ, float cellSize,
            List<TerrainFeature> into)
        {
            int from = -1, to = -1;
            for (int i = 0; i < path.Length; i++)
            {
                RiverNode n = path[i];
                if (n.X < minX || n.X > maxX || n.Z < minZ || n.Z > maxZ) continue;
                if (from < 0) from = i;
                to = i;
            }
            if (from < 0) return;

            // One node is added on each side of the ones found, so the segments that cross the
            // edge of the area are still carved.
            int start = Math.Max(0, from - 1);
            int end = Math.Min(path.Length - 1, to + 1);
            var slice = new RiverNode[end - start + 1];
            Array.Copy(path, start, slice, 0, slice.Length);

            // Only the nodes inside the cell itself are owned, so each stretch of water is
            // added once, by the chunk it lies in, however many chunks carve the channel.
            int ownedFrom = slice.Length - 1, ownedTo = 0;
            bool ownedAny = false;
            int runFrom = -1;
            for (int i = 0; i <= slice.Length; i++)
            {
                bool inside = false;
                if (i < slice.Length)
                {
                    RiverNode n = slice[i];
                    // The lower edge counts as inside and the upper edge as outside, so a node lying
                    // exactly on a shared edge is owned by one cell only.
                    inside = !(n.X < cellMinX || n.X >= cellMinX + cellSize ||
                        n.Z < cellMinZ || n.Z >= cellMinZ + cellSize);
                }
                if (inside) { if (runFrom < 0) runFrom = i; continue; }
                if (runFrom < 0) continue;
                if (!ownedAny) { ownedFrom = runFrom; ownedTo = i - 1; ownedAny = true; }
                else
                {
                    // A later stretch inside the cell, after the river has left it and come back,
                    // is added as its own slice so the nodes outside the cell between are not owned.
                    int subStart = start + runFrom - 1;
                    int subEnd = Math.Min(path.Length - 1, start + i);
                    var sub = new RiverNode[subEnd - subStart + 1];
                    Array.Copy(path, subStart, sub, 0, sub.Length);
                    long subRun = ((long)WorldSeed.Hash(_seed, springX, springZ) << 20) ^ (uint)subStart;
                    into.Add(new RiverFeature(sub, 1, i - runFrom, subRun));
                }
                runFrom = -1;
            }
            // A slice with no node inside the cell carves but owns no water.
            if (!ownedAny) { ownedFrom = 1; ownedTo = 0; }

            // start is included so that slices of the same river starting at different nodes get
            // different ids. Its low 20 bits are XORed below the spring hash.
            long run = ((long)WorldSeed.Hash(_seed, springX, springZ) << 20) ^ (uint)start;

            into.Add(new RiverFeature(slice, ownedFrom, ownedTo, run));
        }

        // ---------------------------------------------------------------------
        // A whole river, committed once rather than recomputed per chunk. The same result
        // is asked for by every chunk it touches, and every one of them previously re-ran
        // the whole trace - which is already one noise field per node.
        private RiverNode[] TraceCached(int cellX, int cellZ)
        {
            // Cell X goes in the high 32 bits and cell Z in the low 32, with the cast to uint
            // keeping a negative Z from sign-extending over X.
            long key = ((long)cellX << 32) | (uint)cellZ;
            // Trace is evaluated before GetOrAdd, so two threads that miss together can both
            // trace; only one result is stored, and both are deterministic.
            return _traces.TryGetValue(key, out var cached) ? cached : _traces.GetOrAdd(key, Trace(cellX, cellZ));
        }

        // ---------------------------------------------------------------------
        private RiverNode[] Trace(int cellX, int cellZ)
        {
            // Springs do not appear in every cell.
            if (WorldSeed.ToUnit(WorldSeed.Hash(_seed, cellX, cellZ)) >= SpringChance)
                return Array.Empty<RiverNode>();

            // A spring exactly at the centre of a cell would let the grid show through as a
            // repeating pattern, so it is nudged off the centre by up to this many metres.
            float springOffset = 420f;
            // ToSigned presumably lies in -1..1, which would keep the spring within 420 m of the
            // cell centre on each axis. Salts 1 and 2 keep the X and Z offsets independent of the
            // spawn roll.
            float sourceX = (cellX + 0.5f) * SpringCellSize + WorldSeed.ToSigned(WorldSeed.Hash(_seed, cellX, cellZ, 1)) * springOffset;
            float sourceZ = (cellZ + 0.5f) * SpringCellSize + WorldSeed.ToSigned(WorldSeed.Hash(_seed, cellX, cellZ, 2)) * springOffset;

            float baseHeight = _baseHeight(sourceX, sourceZ);
            if (baseHeight < MinSpringHeight) return Array.Empty<RiverNode>();

            // First step: downhill, across a slope wide enough that no single column of
            // ground decides which way it goes.
            if (!InitialHeading(sourceX, sourceZ, out float dirX, out float dirZ))
                return Array.Empty<RiverNode>();

            var nodes = new List<RiverNode>(MaxSteps);
            float floor = baseHeight;
            // The floor is the lowest ground seen so far, and maxFloor is the ceiling on the
            // water. Both only ever go down.
            float maxFloor = baseHeight - Freeboard;
            float travelled = 0f;

            for (int i = 0; i < MaxSteps; i++)
            {
                // Choose the next direction by looking ahead along each candidate before
                // stepping, so the step does not carry the node onto ground the river
                // would have gone around.
                if (!Descend(sourceX, sourceZ, floor, dirX, dirZ,
                        out float nextX, out float nextZ)) break;
                dirX = nextX; dirZ = nextZ;

                // Settle moves the node sideways, so the previous position is kept to measure the
                // step that was really taken.
                float prevX = sourceX, prevZ = sourceZ;
                sourceX += dirX * StepLength;
                sourceZ += dirZ * StepLength;
                Settle(ref sourceX, ref sourceZ, dirX, dirZ);

                // The direction the water *actually* flows this step, not the one it was
                // chosen with - carving the bed along its chosen direction cut a wall
                // parallel to every step whenever the new node had settled off it.
                float actualDirX = sourceX - prevX;
                float actualDirZ = sourceZ - prevZ;
                float actual = MathF.Sqrt(actualDirX * actualDirX + actualDirZ * actualDirZ);
                // A step that did not move would give a direction of zero length, so the river
                // ends there.
                if (actual < 0.0001f) break;
                dirX = actualDirX / actual; dirZ = actualDirZ / actual;

                travelled += actual;

                if (Doubles(nodes, sourceX, sourceZ)) break;

                float h = _baseHeight(sourceX, sourceZ);
                floor = MathF.Min(floor, h);
                // This stops the trace if the settled node lies on ground too far above the lowest
                // floor reached.
                if (h - floor > MaxCut) break;

                // Width and depth grow linearly with distance travelled. At 600 m the river is
                // halfway, with a half width of 4.75 and a depth of 2.9.
                float maturity = Math.Clamp(travelled / MaturityLength, 0f, 1f);
                float halfWidth = TerrainNoise.Lerp(MinHalfWidth, MaxHalfWidth, maturity);
                float depth = TerrainNoise.Lerp(MinDepth, MaxDepth, maturity);

                // Sample the opposite banks so the water stays below the lower of them,
                // and never rises again further down the river.
                float bank = LowestBank(sourceX, sourceZ, dirX, dirZ, halfWidth);
                maxFloor = MathF.Min(maxFloor, MathF.Min(floor, bank) - Freeboard);
                // The water sits at whichever is lower: depth below the local floor, or MinDepth
                // under the ceiling that keeps the freeboard.
                float waterlineY = MathF.Min(floor - depth, maxFloor - MinDepth);
                nodes.Add(new RiverNode(sourceX, sourceZ, waterlineY, maxFloor, halfWidth));

                // The river ends on reaching sea level (a floor of 0 or below) or on passing
                // outside the world radius, after the node has been kept.
                if (floor <= 0f || sourceX * sourceX + sourceZ * sourceZ > _worldRadius * _worldRadius) break;
            }

            // Traces shorter than four nodes are dropped as empty, so callers never see a river
            // with one, two or three nodes.
            return nodes.Count >= 4 ? nodes.ToArray() : Array.Empty<RiverNode>();
        }

        /// <summary>
        /// Shifts a node sideways, across its direction of travel, part of the way toward
        /// the lowest ground within SettleReach on either side.
        /// </summary>
        private void Settle(ref float x, ref float z, float dirX, float dirZ)
        {
            // This turns the direction 90 degrees, giving the axis across the flow.
            float ox = -dirZ, oz = dirX;        // across the direction of travel
            float best = _baseHeight(x, z), bestOffset = 0f;

            for (int i = 1; i <= SettleSamples; i++)
            {
                float d = SettleReach * i / SettleSamples;

                float h = _baseHeight(x + ox * d, z + oz * d);
                // Only ground strictly lower wins, so on a tie the node stays put or keeps the
                // nearer offset.
                if (h < best) { best = h; bestOffset = d; }

                h = _baseHeight(x - ox * d, z - oz * d);
                if (h < best) { best = h; bestOffset = -d; }

            }

            x += ox * bestOffset * SettleDamping;
            z += oz * bestOffset * SettleDamping;
        }

        /// <summary>The lowest ground to either side of a node, so the bed is not
        /// machined up against a bank standing higher than everything about it.</summary>
        private float LowestBank(float x, float z, float dirX, float dirZ, float halfWidth)
        {
            // Across, not along: the banks are what the channel has to clear, and the
            // along-direction value is already what the node's own height is.
            float reach = halfWidth + 2f;
            // The samples are taken 2 m beyond the water's edge on each side.
            float ox = -dirZ * reach, oz = dirX * reach;

            return MathF.Min(_baseHeight(x + ox, z + oz), _baseHeight(x - ox, z - oz));
        }

        // ---------------------------------------------------------------------

        /// <summary>
        /// Which way to head out of the spring before anything else is known about the
        /// ground around it, leaning downhill by four samples ten metres away.
        /// </summary>
        private bool InitialHeading(float x, float z, out float dirX, out float dirZ)
        {
            float s = 10f;
            float h0 = _baseHeight(x - s, z), h1 = _baseHeight(x + s, z);
            float h2 = _baseHeight(x, z - s), h3 = _baseHeight(x, z + s);

            // Downhill is the *difference* between the samples either side of the spring;
            // flat ground gives no heading at all.
            dirX = h0 - h1;
            dirZ = h2 - h3;
            float len = MathF.Sqrt(dirX * dirX + dirZ * dirZ);
            if (len < 0.0001f) return false;

            dirX /= len; dirZ /= len;
            return true;
        }

        /// <summary>
        /// Returns false when no candidate in Fan passes Probe, which ends the trace.
        /// </summary>
        private bool Descend(float x, float z, float floor, float dirX, float dirZ, out float bestX, out float bestZ)
        {
            // A field of direction rather than a noise value, so a step several degrees
            // off the straight is common without the river forever heading *that* way.
            float wander = TerrainNoise.Fbm(_seed + 7717, x, z,
                octaves: 2, frequency: 0.0021f, lacunarity: 2f, gain: 0.5f) * WanderBias;

            bestX = dirX; bestZ = dirZ;
            float best = float.MaxValue;
            bool any = false;

            foreach (var (cos, sin, turns) in Fan)
            {
                float cx = dirX * cos - dirZ * sin;
                float cz = dirX * sin + dirZ * cos;

                if (!Probe(x, z, floor, cx, cz, out float lowest)) continue;
                // Turning in the direction the wander field leans costs less. A positive wander
                // lowers the cost of positive turns and raises the cost of negative ones.
                float cost = TurnCost * Math.Abs(turns) - wander * turns;
                // The lowest ground the candidate reaches, plus what it costs to turn that
                // way, decides between the candidates.
                float score = lowest + cost;
                // A strict comparison keeps the earlier entry in Fan on a tie, so straight ahead
                // wins ties.
                if (score >= best) continue;

                best = score; bestX = cx; bestZ = cz; any = true;
            }

            return any;
        }

        /// <returns>
        /// False if the ground along this direction rises more than MaxCut above the floor,
        /// or never falls far enough below it.
        /// </returns>
        private bool Probe(float x, float z, float floor, float dirX, float dirZ, out float lowest)
        {
            lowest = float.MaxValue;

            for (int i = 1; i <= LookAhead; i++)
            {
                float d = i * StepLength;
                float h = _baseHeight(x + dirX * d, z + dirZ * d);
                // A single sample too far above the floor closes the whole direction, even if
                // lower ground lies beyond it.
                if (h - floor > MaxCut) return false;
                if (h < lowest) lowest = h;
            }

            // The valley has to carry on below the node not just carry on downhill,
            // as a pass still designates a high point even when everything beyond it is lower.
            return lowest < floor - MinDrop;
        }

        /// <summary>True once the river has come back close to itself somewhere it was
        /// already going.</summary>
        private static bool Doubles(List<RiverNode> nodes, float x, float z)
        {
            // Skips the last LoopSkip nodes, which are necessarily close.
            for (int i = 0; i < nodes.Count - LoopSkip; i++)
            {
                // nodes.Count - LoopSkip is negative for short rivers, so the loop is skipped
                // until there are more than six nodes.
                float dx = nodes[i].X - x, dz = nodes[i].Z - z;
                if (dx * dx + dz * dz < LoopRadius * LoopRadius) return true;
            }

            return false;
        }

        // Up to 60 degrees either way, in 15-degree steps - enough that carving around the
        // foothills is possible, not enough that a river heads straight up a ridge.
        private static readonly (float cos, float sin, int turns)[] Fan =
        {
            (1, 0, 0),
            ( 0.9659258f,  0.25881904f, 1), ( 0.9659258f, -0.25881904f, -1),
            ( 0.8660254f,  0.5f,        2), ( 0.8660254f, -0.5f,        -2),
            ( 0.70710677f, 0.70710677f, 3), ( 0.70710677f, -0.70710677f, -3),
            ( 0.5f,        0.8660254f,  4), ( 0.5f,        -0.8660254f, -4),
        };
    }
}
