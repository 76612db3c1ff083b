using System;
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.World.Roots
{
    /// <summary>
    /// Breadth-first route through the actual dungeon graph.
    ///
    /// Routing is over cells the world itself opens. Line of sight demands
    /// BodyHalfWidth of clearance, walking body-width scanlines through the
    /// real opening tests, so a "clear" segment is one a body of that width
    /// can be pushed along.
    /// </summary>
    public sealed class DungeonRoute
    {
        /// <summary>Body half-width kept clear on each side of a straight-line test.</summary>
        public const float BodyHalfWidth = 0.55f;

        private const int CachedFields = 24;
        private const int LookAhead = 40;
        private const ushort Unreached = ushort.MaxValue;
        private static readonly Dictionary<(int, int, int), DungeonRoute> Routes = [];
        private readonly DungeonLayout _layout;
        private readonly Dictionary<int, ushort[]> _fields = [];
        private readonly Queue<int> _order = [];

        /// <summary>
        /// Per-seed, per-slot, per-floor. Keyed beyond (seed, slot) because a
        /// descent swaps the level without changing either, and a stale route
        /// would send monsters through rock.
        /// </summary>
        public static DungeonRoute For(int worldSeed, int slot, int floor = 0)
        {
            // Floors outside 0..3 are clamped, so every floor above 3 shares floor 3's route and
            // cache entry.
            floor = Math.Clamp(floor, 0, 3);
            (int, int, int) key = (worldSeed, slot, floor);
            if (!Routes.TryGetValue(key, out DungeonRoute? route))
            {
                // The whole route cache is dropped once it holds more than 128 entries; routes are
                // rebuilt on the next request.
                if (Routes.Count > 128) Routes.Clear();
                route = new DungeonRoute(DungeonLayout.For(worldSeed, slot, floor));
                Routes[key] = route;
            }
            return route;
        }

        private DungeonRoute(DungeonLayout layout)
        {
            _layout = layout;
        }

        /// <summary>
        /// The point the monster should steer towards this frame: the player when
        /// the straight line between them is unobstructed, otherwise the farthest
        /// clearly visible point along the network.
        /// </summary>
        public Vector2 Step(Vector2 from, Vector2 to)
        {
            int fromCellX = CellOf(from.X);
            int fromCellZ = CellOf(from.Y);
            int toCellX = CellOf(to.X);
            int toCellZ = CellOf(to.Y);
            // With either end on a closed cell there is no field to follow, so the monster steers
            // straight at the target.
            if (!_layout.IsOpenCell(fromCellX, fromCellZ) || !_layout.IsOpenCell(toCellX, toCellZ) || Clear(from, to))
            {
                return to;
            }

            ushort[] field = FieldTo(toCellZ * 96 + toCellX);
            int cell = fromCellZ * 96 + fromCellX;
            // The monster's cell has no path to the target, so there is no downhill step; it
            // steers straight.
            if (field[cell] == Unreached) return to;

            Vector2 best = to;
            bool found = false;
            int current = cell;
            for (int i = 0; i < LookAhead && field[current] > 0; i++)
            {
                int next = Downhill(field, current);
                if (next < 0) break;
                current = next;
                Vector2 point = CentreOf(current);
                if (Clear(from, point))
                {
                    best = point;
                    found = true;
                }
                else if (found)
                {
                    // Stops at the first blocked cell after a visible run, so the result is the
                    // end of the first visible stretch, never a cell seen again past an
                    // obstruction.
                    break;
                }
            }

            // Nothing along the route is visible, so the monster moves one cell along it.
            if (!found)
            {
                int neighbour = Downhill(field, cell);
                return neighbour < 0 ? to : CentreOf(neighbour);
            }
            return field[current] == 0 && Clear(from, to) ? to : best;
        }

        /// <summary>
        /// Straight-floor test using the layout's opening tests. Samples along
        /// the line at roughly 0.5 m spacing and demands BodyHalfWidth clearance
        /// on each side, perpendicular to travel.
        /// </summary>
        public bool Clear(Vector2 a, Vector2 b)
        {
            Vector2 along = b - a;
            float length = along.Length();
            // Coincident points count as clear, which also avoids dividing by zero below.
            if (length < 0.01f) return true;
            Vector2 side = new Vector2(-along.Y, along.X) / length * BodyHalfWidth;
            // Samples include both ends. For example, a length of 2.3 gives 4 steps and 5 samples
            // 0.575 apart, each testing the centre and both sides.
            int steps = Math.Max(1, (int)(length / 0.5f));
            for (int i = 0; i <= steps; i++)
            {
                Vector2 at = a + along * (i / (float)steps);
                if (!Open(at) || !Open(at + side) || !Open(at - side)) return false;
            }
            return true;
        }

        private bool Open(Vector2 p) => _layout.IsOpen(p.X, p.Y);

        private int Downhill(ushort[] field, int cell)
        {
            int x = cell % 96;
            int z = cell / 96;
            int best = -1;
            ushort bestValue = field[cell];
            (int dx, int dz)[] neighbours = [(1, 0), (-1, 0), (0, 1), (0, -1)];
            foreach ((int dx, int dz) in neighbours)
            {
                int cellX = x + dx;
                int cellZ = z + dz;
                if (!_layout.IsOpenCell(cellX, cellZ)) continue;
                int next = cellZ * 96 + cellX;
                // Only strictly lower counts, so ties keep the first neighbour in +x, -x, +z, -z
                // order. Returns -1 at the target cell.
                if (field[next] < bestValue)
                {
                    bestValue = field[next];
                    best = next;
                }
            }
            return best;
        }

        /// <summary>One BFS from a target cell, cached per target: monsters ask from many cells but the target rarely changes cell, so only a small number of fields is kept.</summary>
        private ushort[] FieldTo(int target)
        {
            if (_fields.TryGetValue(target, out ushort[]? cached)) return cached;

            // Cells are indexed z * 96 + x, so (5, 2) is 197. Any distance is at most 9215, below
            // the Unreached marker.
            ushort[] field = new ushort[96 * 96];
            Array.Fill(field, Unreached);
            Queue<int> queue = new();
            field[target] = 0;
            queue.Enqueue(target);
            while (queue.Count > 0)
            {
                int cell = queue.Dequeue();
                int x = cell % 96;
                int z = cell / 96;
                ushort step = (ushort)(field[cell] + 1);
                void Visit(int nx, int nz)
                {
                    if (!_layout.IsOpenCell(nx, nz)) return;
                    int next = nz * 96 + nx;
                    // In breadth-first order the first visit gives the shortest distance, so later
                    // visits are ignored.
                    if (field[next] != Unreached) return;
                    field[next] = step;
                    queue.Enqueue(next);
                }
                Visit(x + 1, z);
                Visit(x - 1, z);
                Visit(x, z + 1);
                Visit(x, z - 1);
            }

            // Eviction is first-in first-out: a cache hit does not refresh a field's place, so the
            // 25th distinct target drops the oldest even if it is still in use.
            if (_order.Count >= CachedFields) _fields.Remove(_order.Dequeue());
            _fields[target] = field;
            _order.Enqueue(target);
            return field;
        }

        private static int CellOf(float metres) => DungeonLayout.CellOf(metres);
        private static Vector2 CentreOf(int cell) => new(DungeonLayout.CentreOf(cell % 96), DungeonLayout.CentreOf(cell / 96));
    }
}
