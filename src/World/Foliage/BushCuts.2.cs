/*
 * Maps world X/Z positions to packed ids of a 2.5 m grid and tells, from a published table of fell
 * times, which cells are currently cut. A cell counts as cut until RegrowSeconds have passed
 * between its fell time and Now, which is set from outside. Health, log counts and yields come
 * from a bush's scale, and yields get a 0-or-1 nudge hashed from the id so that neighbouring
 * bushes differ.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Godot;

namespace Zalteno.Core.World.Foliage;

public static class BushCuts
{
    public const float RegrowDays = 14f;
    public static readonly StringName MetaKey = "bush_id";
    public static readonly StringName ScaleKey = "bush_scale";
    public static readonly StringName StumpKey = "stump";
    public static readonly StringName RottenKey = "rotten_log";
    private static double _now;
    private static Dictionary<long, double> _cut = new();
    private const float Cell = 2.5f;
    public const int RottenLogYield = 1;

    public static double Now { get => Volatile.Read(ref _now); set => Volatile.Write(ref _now, value); }

    public static double RegrowSeconds => RegrowDays * 86400.0;

    /// <summary>
    /// The column floor(x/2.5) sits in the high 32 bits and the row floor(z/2.5) in the low 32
    /// bits. The row goes through uint so a negative row doesn't sign-extend over the column: x=6,
    /// z=-1 gives column 2, row -1, id 0x00000002_FFFFFFFF.
    /// </summary>
    public static long IdAt(float x, float z)
        => ((long)MathF.Floor(x / Cell) << 32) | (uint)(int)MathF.Floor(z / Cell);

    /// <summary>
    /// Reverses IdAt by reading the low half back as a signed row and adding 0.5 to reach the cell
    /// centre: the id above gives (6.25, -1.25).
    /// </summary>
    public static Vector2 CentreOf(long id)
        => new(((int)(id >> 32) + 0.5f) * Cell, (unchecked((int)(uint)id) + 0.5f) * Cell);

    /// <summary>
    /// Swaps in the whole table at once, so each lookup reads either the old reference or the new
    /// one.
    /// </summary>
    public static void Publish(Dictionary<long, double> cut) => Volatile.Write(ref _cut, cut);

    public static bool IsCut(float x, float z) => IsCut(IdAt(x, z));

    /// <summary>
    /// An id that is absent, or was felled RegrowSeconds (1,209,600 s) or longer ago, reads as not
    /// cut.
    /// </summary>
    public static bool IsCut(long id)
        => Volatile.Read(ref _cut).TryGetValue(id, out double felledAt)
            && Now - felledAt < RegrowSeconds;

    public static float HealthOf(float scale) => RegrowDays + 22f * scale;
    public static float StumpHealthOf(float scale) => 40f + 36f * scale;
    public static float RottenLogHealthOf(float scale) => 24f + RegrowDays * scale;

    public static int LogsOf(float scale) => scale >= 1.25f ? 2 : 1;

    public static int ForageYieldOf(long id, float scale, bool mushroom)
    {
        // Takes bit 16 of the id's folded halves multiplied by 2654435761, so a given id always
        // gets the same 0 or 1.
        int dither = (int)((unchecked((uint)(id ^ (id >> 32))) * 2654435761u >> 16) % 2);
        if (!mushroom) return 1 + dither;
        float grown = scale - 0.9f;
        // A mushroom at scale 1.9 gives 1 + round(1.0) + dither, which is 2 or 3. The result is
        // clamped to 1–3.
        return Math.Clamp(1 + (int)MathF.Round(grown) + dither, 1, 3);
    }

    public static int YieldOf(long id, float scale)
    {
        uint hash = unchecked((uint)(id ^ (id >> 32))) * 2654435761u;
        // At scale 1 this is 1 + round(1.3) + bit, which is 2 or 3. Large scales stop at 6.
        return Math.Clamp(1 + (int)MathF.Round(scale * 1.3f) + (int)((hash >> 16) % 2), 2, 6);
    }
}
