using System;
using System.Collections.Generic;

namespace Zalteno.Core.World.Gen.Features;

/// <summary>
/// Rivers that run downhill and find the sea.
/// </summary>
public sealed class RiverNetwork
{
    public const float SpringCellSize = 1000f;

    /// <summary>Distance per node.</summary>
    private const float StepLength = 18f;
    /// <summary>
    /// 200 steps of 18 give 3600, which is exactly MaxLength. Populate's search span relies on
    /// rivers being no longer than that.
    /// </summary>
    private const int MaxSteps = 200;

    private const float MinSpringHeight = 35f;
    private const float SpringChance = 0.7f;

    /// <summary>The lowest point of the lookahead has to lie at least this far below the floor.</summary>
    private const float MinDrop = 0.25f;
    private const float TurnCost = 0.22f;
    private const float WanderBias = 1.3f;
    private const float MaxCut = 12f;
    private const int LookAhead = 12;

    private const float SettleReach = 8f;
    private const int SettleSamples = 5;
    private const float SettleDamping = 0.3f;

    private const int LoopSkip = 6;
    private const float LoopRadius = 34f;

    private const float MaturityLength = 1200f;
    private const float MinHalfWidth = 2f;
    private const float MaxHalfWidth = 7.5f;
    private const float MinDepth = 1.8f;
    private const float MaxDepth = 4f;
    private const float Freeboard = 0.55f;

    /// <summary>The wide fan looks this many times further ahead than the narrow one.</summary>
    private const int WideReach = 2;

    private const float TarnMinRadius = 26f;
    private const float TarnMaxRadius = 70f;
    private const float TarnSmallest = 15f;
    private const float TarnMinRim = -0.25f;

    private const int Subdivisions = 3;
    private const int PlanPasses = 2;
    private const float PlanRelax = 0.5f;
    private const int LevelPasses = 8;

    private readonly int _seed;
    private readonly float _worldRadius;
    private readonly Func<float, float, float> _baseHeight;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<long, Traced> _traces = new();

    /// <summary>Old behaviour, chosen with --river-fix=0 on the command line.</summary>
    public static readonly bool Legacy =
        Array.IndexOf(Environment.GetCommandLineArgs(), "--river-fix=0") >= 0;

    private static readonly Traced None = new(Array.Empty<RiverNode>(), Stop.Stuck, null);

    public RiverNetwork(int seed, float worldRadius, Func<float, float, float> baseHeight)
    {
        _seed = seed;
        _worldRadius = worldRadius;
        _baseHeight = baseHeight;
    }

    /// <summary>Longest any river can be, so a cell needs to look this far up its spine to catch one that misses its centre.</summary>
    public static float MaxLength => MaturityLength * 3;

    /// <summary>Every cache key is a packed spring, so this is every trace yet made.</summary>
    public int TracedSprings => _traces.Count;

    /// <summary>
    /// Emits this cell's share of every river near it.
    /// The trace is done once per spring and cached: every neighbour needs the same nodes to cut
    /// their own part out of them.
    /// </summary>
    public void Populate(float cellMinX, float cellMinZ, float cellSize, List<TerrainFeature> into)
    {
        // Margin added to the cell on each side, so nodes just outside it still join the slice
        // that this cell cuts from.
        float m = RiverFeature.MaxReach;
        float minX = cellMinX - m;
        float minZ = cellMinZ - m;
        float maxX = cellMinX + cellSize + m;
        float maxZ = cellMinZ + cellSize + m;

        // With MaxLength 3600 and a margin of 21 this is floor(3621 / 1000) + 1 = 4, so 9 x 9
        // spring cells are checked for every terrain cell.
        int span = TerrainNoise.Floor((MaxLength + m) / SpringCellSize) + 1;
        int cell = TerrainNoise.Floor(cellMinX / SpringCellSize);
        int cellZ = TerrainNoise.Floor(cellMinZ / SpringCellSize);

        for (int dz = -span; dz <= span; dz++)
        {
            for (int dx = -span; dx <= span; dx++)
            {
                Traced trace = TraceCached(cell + dx, cellZ + dz);
                RiverNode[] path = trace.Path;
                if (path.Length < 2) continue;

                AddSlice(path, cell + dx, cellZ + dz, minX, minZ, maxX, maxZ,
                    cellMinX, cellMinZ, cellSize, into);

                // Only the cell holding the river's last node emits its tarn.
                PondFeature? tarn = trace.Tarn;
                // Half-open bounds match the range test in AddSlice, so exactly one cell owns the
                // last node and the tarn is added once.
                if (tarn is not null
                    && path[^1].X >= cellMinX && path[^1].X < cellMinX + cellSize
                    && path[^1].Z >= cellMinZ && path[^1].Z < cellMinZ + cellSize)
                    into.Add(tarn);
            }
        }
    }

    /// <summary>Every river whose spring is within <paramref name="radius"/>.</summary>
    public IEnumerable<RiverNode[]> Enumerate(float radius)
    {
        foreach (var (path, _, _) in EnumerateTraced(radius)) yield return path;
    }

    /// <summary>Every spring's river and why it stopped, for the test that wants the reasons rather than the paths.</summary>
    public IEnumerable<Traced> EnumerateTraced(float radius)
    {
        int span = TerrainNoise.Floor(radius / SpringCellSize) + 1;
        for (int cz = -span; cz <= span; cz++)
        for (int cx = -span; cx <= span; cx++)
        {
            Traced trace = TraceCached(cx, cz);
            if (trace.Path.Length >= 2) yield return trace;
        }
    }

    /// <summary>
    /// Adds one cell's segment of a river, as points with their own heights.
    /// </summary>
    private void AddSlice(RiverNode[] path, int springX, int springZ,
        float minX, float minZ, float maxX, float maxZ,
        float cellMinX, float cellMinZ, float cellSize, List<TerrainFeature> into)
    {
        int first = -1, last = -1;
        for (int i = 0; i < path.Length; i++)
        {
            var node = path[i];
            if (node.X < minX || node.X > maxX || node.Z < minZ || node.Z > maxZ) continue;
            if (first < 0) first = i;
            last = i;
        }
        if (first < 0) return;

        // One node either side so neither end is a corner.
        int from = Math.Max(0, first - 1);
        int to = Math.Min(path.Length - 1, last + 1);
        RiverNode[] slice = new RiverNode[to - from + 1];
        Array.Copy(path, from, slice, 0, slice.Length);

        // The seed depends only on the spring, so every cell that cuts a piece of this river uses
        // the same one.
        long seed = (long)WorldSeed.Hash(_seed, springX, springZ) << 20;

        // The node range this cell draws from.
        int rangeLo = slice.Length - 1;
        int rangeHi = 0;
        bool any = false;
        for (int i = 0; i < slice.Length; i++)
        {
            var node = slice[i];
            if (node.X < cellMinX || node.X >= cellMinX + cellSize
                || node.Z < cellMinZ || node.Z >= cellMinZ + cellSize) continue;
            // A river that left the cell and came back draws each stretch inside as a range of
            // its own, leaving the nodes outside between to the cell they lie in.
            if (any && i > rangeHi + 1)
            {
                into.Add(new RiverFeature(slice, rangeLo, rangeHi, seed, from));
                rangeLo = i;
            }
            rangeLo = Math.Min(rangeLo, i);
            rangeHi = Math.Max(rangeHi, i);
            any = true;
        }
        // With lo > hi the cell still adds the slice but draws no range of its own.
        if (!any) { rangeLo = 1; rangeHi = 0; }   // degenerate: an empty range

        into.Add(new RiverFeature(slice, rangeLo, rangeHi, seed, from));
    }

    private Traced TraceCached(int cellX, int cellZ)
    {
        // cellX fills the high 32 bits. cellZ is cast to uint so a negative z does not sign-extend
        // over them; for example (-1, 2) and (-1, -2) get different keys.
        long key = (long)cellX << 32 | (uint)cellZ;
        // TryGetValue comes first so a cached spring is never traced again. GetOrAdd with a value
        // traces before it checks, so threads racing on one key may each trace it, but all of them
        // get back whichever result was stored first.
        return _traces.TryGetValue(key, out Traced? trace) ? trace : _traces.GetOrAdd(key, TraceWhole(cellX, cellZ));
    }

    /// <summary>Why Trace stopped.</summary>
    public enum Stop
    {
        Sea = 0,
        NoLowerGround = 1,
        Sill = 2,
        Stuck = 3,
        Looped = 4,
        WorldEdge = 5,
        MaxLength = 6
    }

    /// <summary>
    /// The path, why it stopped, and the tarn it ends in, if any.
    /// </summary>
    public sealed record Traced(RiverNode[] Path, Stop Why, PondFeature? Tarn);

    /// <summary>One river, whole and uncut, with the reason it stopped.</summary>
    private Traced TraceWhole(int cellX, int cellZ)
    {
        RiverNode[] path = Trace(cellX, cellZ, out Stop why);
        // Springless cells are cached too, all sharing None, so they are not traced again.
        // TracedSprings counts them.
        if (path.Length == 0) return None;

        // Only a river that ran out of lower ground can end in a tarn. Legacy never gets one.
        return new Traced(path, why, why == Stop.NoLowerGround && !Legacy ? Tarn(path, cellX, cellZ) : null);
    }

    /// <summary>
    /// This river's tarn, if it ends in a basin whose rim can hold water.
    /// </summary>
    private PondFeature? Tarn(RiverNode[] path, int cellX, int cellZ)
    {
        RiverNode last = path[^1];
        float floor = _baseHeight(last.X, last.Z);
        // Ends near sea level get no tarn.
        if (floor < 4f) return null;

        float length = 0f;
        for (int i = 1; i < path.Length; i++)
        {
            float x = path[i].X - path[i - 1].X;
            float z = path[i].Z - path[i - 1].Z;
            length += MathF.Sqrt(x * x + z * z);
        }
        float fullness = Math.Min(1f, length / MaturityLength);

        var ring = new PondShape(_seed + 9001, cellX, cellZ, 0);
        // The radius runs from 26 for a young river to 70 for a mature one and shrinks by 0.6 each
        // try. Starting at 70 it tries 70, 42, 25.2 and 15.12, then stops at 9.07.
        for (float reach = TerrainNoise.Lerp(TarnMinRadius, TarnMaxRadius, fullness);
             reach >= TarnSmallest;
             reach *= 0.6f)
        {
            float low = float.MaxValue;
            float high = float.MinValue;
            for (int i = 0; i < 16; i++)
            {
                (float dirX, float dirZ) = PondShape.RingDirection(i);
                float sampleReach = reach * ring.Reach(dirX, dirZ);
                float height = _baseHeight(last.X + dirX * sampleReach, last.Z + dirZ * sampleReach);
                low = MathF.Min(low, height);
                high = MathF.Max(high, height);
            }
            // A rim more than 0.25 below the floor spills, and no smaller ring is tried.
            if (low - floor < TarnMinRim) return null;
            // Rims more than 5 uneven are retried at a smaller radius.
            if (high - low > 5f) continue;

            // Clamped to 2.2..5.5. For example, a rim 1 above the floor gives 3.
            float restore = MathF.Min(5.5f, MathF.Max(2.2f, low - floor + 2f));
            return new PondFeature(last.X, last.Z, reach, restore, low, ring);
        }
        return null;
    }

    /// <summary>Grows one river downhill from (<paramref name="cellX"/>, <paramref name="cellZ"/>)'s spring.</summary>
    private RiverNode[] Trace(int cellX, int cellZ, out Stop why)
    {
        why = Stop.MaxLength;

        // The same hash decides whether a spring exists, so a cell's answer never changes between
        // calls.
        if (WorldSeed.ToUnit(WorldSeed.Hash(_seed, cellX, cellZ)) >= SpringChance)
            return Array.Empty<RiverNode>();

        float reach = 420f;
        float x = (cellX + 0.5f) * SpringCellSize
                  + WorldSeed.ToSigned(WorldSeed.Hash(_seed, cellX, cellZ, 1)) * reach;
        float z = (cellZ + 0.5f) * SpringCellSize
                  + WorldSeed.ToSigned(WorldSeed.Hash(_seed, cellX, cellZ, 2)) * reach;

        float height = _baseHeight(x, z);
        if (height < MinSpringHeight) return System.Array.Empty<RiverNode>();

        if (!InitialHeading(x, z, out float dirX, out float dirZ))
            return System.Array.Empty<RiverNode>();

        List<RiverNode> nodes = new(MaxSteps);
        // floor is the lowest ground reached so far. It never rises, so later heights are compared
        // against the deepest point passed.
        float floor = height;
        float lid = height - Freeboard;
        float length = 0f;

        for (int i = 0; i < MaxSteps; i++)
        {
            if (!Descend(x, z, floor, dirX, dirZ, out float newDirX, out float newDirZ))
            {
                why = Stop.NoLowerGround;
                break;
            }
            dirX = newDirX;
            dirZ = newDirZ;

            float oldX = x;
            float oldZ = z;
            x += dirX * StepLength;
            z += dirZ * StepLength;
            Settle(ref x, ref z, dirX, dirZ);

            // Settle can move a node sideways. Take the direction from the
            // segment that actually arrives there.
            float segmentX = x - oldX;
            float segmentZ = z - oldZ;
            float segmentLength = MathF.Sqrt(segmentX * segmentX + segmentZ * segmentZ);
            // A zero-length step would make the normalisation below divide by zero.
            if (segmentLength < 0.0001f) { why = Stop.Stuck; break; }
            // Settle moves a node at most 8 x 0.3 = 2.4 sideways, so the heading can bend slightly
            // off the fan direction.
            dirX = segmentX / segmentLength;
            dirZ = segmentZ / segmentLength;
            length += segmentLength;

            // A river that has come back on itself stops here.
            if (Doubles(nodes, x, z)) { why = Stop.Looped; break; }

            float below = _baseHeight(x, z);

            floor = MathF.Min(floor, below);
            // The path has climbed more than 12 above the lowest point it passed.
            if (below - floor > MaxCut) { why = Stop.Sill; break; }

            float t = MathF.Min(1f, length / MaturityLength);
            float halfWidth = TerrainNoise.Lerp(MinHalfWidth, MaxHalfWidth, t);
            float depth = TerrainNoise.Lerp(MinDepth, MaxDepth, t);

            // The channel must be a hollow in the land, so its own banks decide
            // how high its water may stand.
            float bank = LowestBank(x, z, dirX, dirZ, halfWidth);
            // lid only falls, so the water never stands higher downstream than upstream.
            lid = MathF.Min(lid, MathF.Min(floor, bank) - Freeboard);

            // The bed stays at least MinDepth under the water. Water is clamped at 0, the sea
            // level used by the Sea stop.
            nodes.Add(new RiverNode(x, z, MathF.Min(floor - depth, lid - MinDepth),
                MathF.Max(lid, 0f), halfWidth));

            // Both stops are tested after the node is added, so the node that reaches the sea or
            // the edge stays in the path.
            if (floor <= 0f) { why = Stop.Sea; break; }
            if (x * x + z * z > _worldRadius * _worldRadius) { why = Stop.WorldEdge; break; }
        }

        // A handful of nodes barely register.
        return nodes.Count < 4 ? System.Array.Empty<RiverNode>() : Refine(nodes);
    }

    /// <summary>
    /// Smooths the traced path, splits each step into <see cref="Subdivisions"/> points along a curve,
    /// caps the water at every point by its own banks, and eases both levels downward.
    /// </summary>
    private RiverNode[] Refine(List<RiverNode> traced)
    {
        int count = traced.Count;
        float[] xs = new float[count];
        float[] zs = new float[count];
        for (int i = 0; i < count; i++)
        {
            xs[i] = traced[i].X;
            zs[i] = traced[i].Z;
        }

        float[] nextXs = new float[count];
        float[] nextZs = new float[count];
        // Endpoints stay fixed. Each interior point moves halfway to its neighbours' midpoint: xs
        // 0, 10, 0 gives 0, 5, 0 after one pass. The buffers swap so each pass reads only the
        // previous pass.
        for (int pass = 0; pass < PlanPasses; pass++)
        {
            nextXs[0] = xs[0];
            nextZs[0] = zs[0];
            nextXs[count - 1] = xs[count - 1];
            nextZs[count - 1] = zs[count - 1];
            for (int i = 1; i < count - 1; i++)
            {
                nextXs[i] = xs[i] + ((xs[i - 1] + xs[i + 1]) * 0.5f - xs[i]) * PlanRelax;
                nextZs[i] = zs[i] + ((zs[i - 1] + zs[i + 1]) * 0.5f - zs[i]) * PlanRelax;
            }
            (xs, nextXs) = (nextXs, xs);
            (zs, nextZs) = (nextZs, zs);
        }

        // For example, 4 traced nodes give 3 x 3 + 1 = 10 points.
        int total = (count - 1) * Subdivisions + 1;
        float[] outX = new float[total];
        float[] outZ = new float[total];
        float[] bed = new float[total];
        float[] water = new float[total];
        float[] halfWidth = new float[total];

        for (int i = 0; i < count - 1; i++)
        {
            // At the ends, the end index is repeated as the missing Catmull-Rom neighbour.
            int before = i > 0 ? i - 1 : 0;
            int after = i + 2 < count ? i + 2 : count - 1;
            for (int s = 0; s < Subdivisions; s++)
            {
                float t = s / (float)Subdivisions;
                int k = i * Subdivisions + s;
                outX[k] = CatmullRom(xs[before], xs[i], xs[i + 1], xs[after], t);
                outZ[k] = CatmullRom(zs[before], zs[i], zs[i + 1], zs[after], t);
                bed[k] = TerrainNoise.Lerp(traced[i].BedY, traced[i + 1].BedY, t);
                water[k] = TerrainNoise.Lerp(traced[i].WaterY, traced[i + 1].WaterY, t);
                halfWidth[k] = TerrainNoise.Lerp(traced[i].HalfWidth, traced[i + 1].HalfWidth, t);
            }
        }
        // The loop stops short of t = 1, so the last point is written here.
        outX[total - 1] = xs[count - 1];
        outZ[total - 1] = zs[count - 1];
        bed[total - 1] = traced[count - 1].BedY;
        water[total - 1] = traced[count - 1].WaterY;
        halfWidth[total - 1] = traced[count - 1].HalfWidth;

        // The water never stands above the lowest bank seen so far.
        float lid = float.MaxValue;
        for (int k = 0; k < total; k++)
        {
            int prev = k > 0 ? k - 1 : 0;
            int next = k < total - 1 ? k + 1 : total - 1;
            // The heading is taken from both neighbours. Coincident neighbours fall back to +X so
            // LowestBank still gets a unit vector.
            float dirX = outX[next] - outX[prev];
            float dirZ = outZ[next] - outZ[prev];
            float len = MathF.Sqrt(dirX * dirX + dirZ * dirZ);
            if (len > 0.0001f)
            {
                dirX /= len;
                dirZ /= len;
            }
            else
            {
                dirX = 1f;
                dirZ = 0f;
            }
            lid = MathF.Min(lid, LowestBank(outX[k], outZ[k], dirX, dirZ, halfWidth[k]) - Freeboard);
            water[k] = MathF.Max(MathF.Min(water[k], lid), 0f);
        }

        EaseLevels(water);
        EaseLevels(bed);

        RiverNode[] result = new RiverNode[total];
        for (int k = 0; k < total; k++)
            result[k] = new RiverNode(outX[k], outZ[k], MathF.Min(bed[k], water[k] - MinDepth), water[k], halfWidth[k]);
        return result;
    }

    /// <summary>Lowers each level toward the weighted average of itself and its neighbours; never raises one.</summary>
    private static void EaseLevels(float[] level)
    {
        int count = level.Length;
        // Eased values go into a separate array, so a pass reads only levels from before that
        // pass.
        float[] eased = new float[count];
        for (int pass = 0; pass < LevelPasses; pass++)
        {
            for (int i = 0; i < count; i++)
            {
                float before = level[i > 0 ? i - 1 : 0];
                float after = level[i < count - 1 ? i + 1 : count - 1];
                // Weights are 1-2-1. For example, 10, 4, 10 eases the middle to 7, which the min
                // rejects, while an end of 10 next to 4 becomes (10 + 20 + 4) / 4 = 8.5.
                eased[i] = (before + 2f * level[i] + after) * 0.25f;
            }
            for (int i = 0; i < count; i++)
                level[i] = MathF.Min(level[i], eased[i]);
        }
    }

    private static float CatmullRom(float p0, float p1, float p2, float p3, float t)
    {
        float t2 = t * t;
        float t3 = t2 * t;
        return 0.5f * (2f * p1 + (p2 - p0) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
                       + (p3 - p0 + 3f * (p1 - p2)) * t3);
    }

    /// <summary>Lowest ground just outside the channel, on either side.</summary>
    private float LowestBank(float x, float z, float dirX, float dirZ, float halfWidth)
    {
        float reach = halfWidth + 2f;
        float sideX = -dirZ * reach;
        float sideZ = dirX * reach;
        return MathF.Min(_baseHeight(x + sideX, z + sideZ), _baseHeight(x - sideX, z - sideZ));
    }

    private static readonly (float x, float z, int turns)[]
        Fan =
        {
            (1.0f, 0.0f, 0), (0.9659258f, 0.25881904f, 1), (0.9659258f, -0.25881904f, -1),
            (0.8660254f, 0.5f, 2), (0.8660254f, -0.5f, -2), (0.70710677f, 0.70710677f, 3),
            (0.70710677f, -0.70710677f, -3), (0.5f, 0.8660254f, 4), (0.5f, -0.8660254f, -4)
        };

    /// <summary>Sharper turns, tried only when nothing in <see cref="Fan"/> leads downhill.</summary>
    private static readonly (float x, float z, int turns)[]
        WideFan =
        {
            (0.25881904f, 0.9659258f, 5), (0.25881904f, -0.9659258f, -5), (0.0f, 1.0f, 6), (0.0f, -1.0f, -6),
            (-0.25881904f, 0.9659258f, 7), (-0.25881904f, -0.9659258f, -7), (-0.5f, 0.8660254f, 8),
            (-0.5f, -0.8660254f, -8), (-0.70710677f, 0.70710677f, 9), (-0.70710677f, -0.70710677f, -9),
            (-0.8660254f, 0.5f, 10), (-0.8660254f, -0.5f, -10)
        };

    /// <summary>
    /// The cheapest direction in <paramref name="fan"/> that leads downhill: the lowest ground ahead,
    /// plus a cost per turn, less the wander bias.
    /// </summary>
    private bool Pick((float x, float z, int turns)[] fan, int reach,
        float x, float z, float floor, float dirX, float dirZ, float wander,
        out float bestX, out float bestZ)
    {
        bestX = dirX;
        bestZ = dirZ;
        float bestScore = float.MaxValue;
        bool found = false;

        foreach (var fill in fan)
        {
            // This rotates the fan entry into the heading's frame: x runs along dirX, dirZ and z
            // runs across it. Fan steps are 15 degrees, up to 60 here and 75..150 in WideFan.
            float candX = dirX * fill.x - dirZ * fill.z;
            float candZ = dirX * fill.z + dirZ * fill.x;

            if (!Probe(x, z, floor, candX, candZ, reach, out var lowest)) continue;

            int turns = fill.turns < 0 ? -fill.turns : fill.turns;
            // |turns| costs 0.22 per 15 degrees. wander is signed and subtracts turns, so it
            // favours turns of one sign over the other.
            float score = lowest + TurnCost * turns
                          - wander * fill.turns;

            // Strict: on a tie the earlier direction wins.
            if (score >= bestScore) continue;

            bestScore = score;
            bestX = candX;
            bestZ = candZ;
            found = true;
        }

        return found;
    }

    private bool Descend(float x, float z, float floor, float dirX, float dirZ,
        out float bestX, out float bestZ)
    {
        float wander = TerrainNoise.Fbm(_seed + 7717, x, z, 2, 0.0021f, 2f, 0.5f) * WanderBias;

        if (Pick(Fan, LookAhead, x, z, floor, dirX, dirZ, wander, out bestX, out bestZ)) return true;

        // The wide fan looks 24 x 18 = 432 ahead, against 216 for the narrow one.
        return !Legacy && Pick(WideFan, WideReach * LookAhead, x, z, floor, dirX, dirZ, wander, out bestX, out bestZ);
    }

    /// <summary>
    /// Whether the ground ahead along a direction drops at least <see cref="MinDrop"/> below the floor
    /// without ever rising more than <see cref="MaxCut"/> above it.
    /// </summary>
    private bool Probe(float x, float z, float floor, float dirX, float dirZ, int lookAhead, out float lowest)
    {
        lowest = float.MaxValue;
        for (int i = 1; i <= lookAhead; i++)
        {
            // Samples lie 18 apart, from 18 to 18 x lookAhead.
            float reach = i * StepLength;
            float height = _baseHeight(x + dirX * reach, z + dirZ * reach);
            if (height - floor > MaxCut) return false;
            if (height < lowest) lowest = height;
        }
        return lowest < floor - MinDrop;
    }

    /// <summary>
    /// True if the river has walked back over its older self: any node but the last
    /// <see cref="LoopSkip"/> within <see cref="LoopRadius"/>.
    /// </summary>
    private static bool Doubles(List<RiverNode> nodes, float x, float z)
    {
        // The last six nodes are excluded because consecutive nodes lie about 18 apart, which is
        // inside the 34 radius.
        for (int i = 0; i < nodes.Count - LoopSkip; i++)
        {
            float dx = nodes[i].X - x;
            float dz = nodes[i].Z - z;
            if (dx * dx + dz * dz < LoopRadius * LoopRadius) return true;
        }
        return false;
    }

    /// <summary>
    /// Nudges a node sideways toward the lowest ground across its path.
    /// </summary>
    private void Settle(ref float x, ref float z, float dirX, float dirZ)
    {
        // Perpendicular to travel.
        float sideX = -dirZ;
        float sideZ = dirX;

        float bestHeight = _baseHeight(x, z);
        float bestOffset = 0f;

        for (int i = 1; i <= SettleSamples; i++)
        {
            // Offsets are 1.6, 3.2 and so on up to 8. Strict < means that on a tie the nearer and
            // left-hand sample wins.
            float offset = SettleReach * i / SettleSamples;
            float leftHeight = _baseHeight(x + sideX * offset, z + sideZ * offset);
            if (leftHeight < bestHeight)
            {
                bestHeight = leftHeight;
                bestOffset = offset;
            }

            float rightHeight = _baseHeight(x - sideX * offset, z - sideZ * offset);
            if (rightHeight < bestHeight)
            {
                bestHeight = rightHeight;
                bestOffset = -offset;
            }
        }

        x += sideX * bestOffset * SettleDamping;
        z += sideZ * bestOffset * SettleDamping;
    }

    /// <summary>Heading straight down the local slope; false where the ground is flat.</summary>
    private bool InitialHeading(float x, float z, out float dirX, out float dirZ)
    {
        float northH = _baseHeight(x - 10f, z);
        float southH = _baseHeight(x + 10f, z);
        float eastH = _baseHeight(x, z - 10f);
        float westH = _baseHeight(x, z + 10f);

        // Central differences over 20 give the negative gradient, which points downhill.
        dirX = northH - southH;
        dirZ = eastH - westH;

        float len = MathF.Sqrt(dirX * dirX + dirZ * dirZ);
        if (len < 0.0001f) return false;

        dirX /= len;
        dirZ /= len;
        return true;
    }
}
