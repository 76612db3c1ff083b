/*
 * Lays out a building front as a grid of columns by levels, each cell a wall, window or door.
 * Every cell starts with a bitmask of allowed tiles. TrySolve repeatedly fixes the most
 * constrained undecided cell with a seeded coin toss, then calls Propagate to strip options the
 * adjacency rules forbid. A contradiction abandons the attempt, and Solve reseeds and retries.
 */
using System;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.World.Gen.Civil;

/// <summary>
/// Window and door layout of a building front, solved by constraint propagation with seeded choices.
/// </summary>
public static class SettlementFacade
{
    /// <summary>
    /// Tile options are bits of a cell's domain. The final cast turns the index of the one
    /// remaining bit into the FacadeTile value, so wall, window and door become 0, 1 and 2.
    /// </summary>
    private const int
        WallBit = 1,
        WindowBit = 2,
        DoorBit = 4;

    public static FacadeTile[,] Solve(
        int columns, int levels, Func<int, bool> glazed,
        int doorColumn, Func<int, bool> stone, uint hash)
    {
        // A failed attempt reseeds by XORing the hash with a multiple of a fixed odd constant,
        // which gives 24 distinct but reproducible seeds.
        for (uint attempt = 0; attempt < 24; attempt++)
        {
            var grid = TrySolve(columns, levels, glazed, doorColumn, stone, hash ^ (attempt * 2654435769u));
            if (grid is not null) return grid;
        }
        // If every attempt fails, the front gets no windows. Cells keep the default value 0, the
        // same value a wall resolves to, plus the door when one is requested.
        var bare = new FacadeTile[columns, levels];
        if (doorColumn >= 0) bare[doorColumn, 0] = FacadeTile.Door;
        return bare;
    }

    private static FacadeTile[,] TrySolve(
        int cols, int levels, Func<int, bool> glazed,
        int doorColumn, Func<int, bool> stone, uint hash)
    {
        // Only glazed levels may hold windows; other levels are fixed to wall from the start.
        var domain = new int[cols, levels];
        for (int x = 0; x < cols; x++)
            for (int y = 0; y < levels; y++)
                domain[x, y] = glazed(y) ? WindowBit | WallBit : WallBit;

        // doors are ground floor facade openings
        if (doorColumn >= 0) domain[doorColumn, 0] = DoorBit;

        if (!Propagate(domain, cols, levels)) return null;

        // Forcing the low bit keeps the xorshift state nonzero, because a zero state would stay
        // zero forever.
        uint rng = hash | 1u;
        while (true)
        {
            // Picks the undecided cell with the fewest options. Ties go to the smallest per-cell
            // hash, which is the same in every round, so the visiting order is fixed for a given
            // hash.
            int best = int.MaxValue, bx = -1, by = -1;
            uint bestTie = 0;
            for (int x = 0; x < cols; x++)
                for (int y = 0; y < levels; y++)
                {
                    int size = Count(domain[x, y]);
                    if (size <= 1) continue;
                    uint tie = Mix(hash, x, y);
                    if (size < best || (size == best && tie < bestTie))
                    {
                        best = size; bx = x; by = y; bestTie = tie;
                    }
                }
            // No cell has more than one option left, so the layout is decided.
            if (bx < 0) break;

            // The odds of a window are weight/(1+weight). A weight of 0.25 gives 0.2 for edge bays
            // on stone levels; 1.1 gives about 0.52 elsewhere.
            float weight = (bx == 0 || bx == cols - 1) && stone(by) ? 0.25f : 1.1f;
            bool open = Next(ref rng) * (1f + weight) < weight;

            // a glazed level must keep at least one cell that can still be a window
            if (!open && glazed(by))
            {
                bool supported = false;
                for (int x = 0; x < cols; x++) supported |= x != bx && (domain[x, by] & WindowBit) != 0;
                open = !supported;
            }
            domain[bx, by] = open ? WindowBit : WallBit;
            // A contradiction discards the whole attempt rather than backtracking.
            if (!Propagate(domain, cols, levels)) return null;
        }

        var grid = new FacadeTile[cols, levels];
        for (int y = 0; y < levels; y++)
        {
            bool any = false;
            for (int x = 0; x < cols; x++)
            {
                // Each domain now holds exactly one bit, since Propagate rejects empty ones.
                grid[x, y] = (FacadeTile)Lowest(domain[x, y]);
                any |= grid[x, y] == FacadeTile.Window;
            }
            // a glazed level needs at least one window
            if (glazed(y) && !any && cols > 1) return null;
        }
        return grid;
    }

    /// <summary>
    /// Sweeps the grid until no domain shrinks, returning false as soon as one becomes empty.
    /// Windows must stack up to the top level: if the top level is wall-only, the level below loses
    /// its window option, and so on down each column.
    /// </summary>
    private static bool Propagate(int[,] d, int cols, int levels)
    {
        bool changed = true;
        while (changed)
        {
            changed = false;
            for (int x = 0; x < cols; x++)
                for (int y = 0; y < levels; y++)
                {
                    int before = d[x, y];
                    int set = before;
                    // a window needs a possible window above it
                    if (y + 1 < levels && (d[x, y + 1] & WindowBit) == 0) set &= ~WindowBit;
                    // and a window below forces one here
                    if (y > 0 && d[x, y - 1] == WindowBit) set &= WindowBit;
                    // at most a pair of glazed bays side by side
                    if (x >= 2 && d[x - 1, y] == WindowBit && d[x - 2, y] == WindowBit) set &= ~WindowBit;
                    if (x + 2 < cols && d[x + 1, y] == WindowBit && d[x + 2, y] == WindowBit) set &= ~WindowBit;
                    // no window between two windows
                    if (x >= 1 && x + 1 < cols && d[x - 1, y] == WindowBit && d[x + 1, y] == WindowBit)
                        set &= ~WindowBit;
                    if (set == 0) return false;
                    if (set != before) { d[x, y] = set; changed = true; }
                }
        }
        return true;
    }

    private static int Count(int bits) => System.Numerics.BitOperations.PopCount((uint)bits);
    private static int Lowest(int bits) => System.Numerics.BitOperations.TrailingZeroCount(bits);

    private static uint Mix(uint h, int a, int b)
    {
        h ^= (uint)(a * -2048144789);
        h ^= (uint)(b * -1028477387);
        h ^= h >> 16; h *= 0x7feb352d; h ^= h >> 15;
        return h;
    }

    /// <summary>
    /// Xorshift step. The top 24 bits divided by 2^24 give a float in [0,1).
    /// </summary>
    private static float Next(ref uint s)
    {
        s ^= s << 13; s ^= s >> 17; s ^= s << 5;
        return (s >> 8) / 1.6777216e7f;
    }
}
