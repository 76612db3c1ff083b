using System.Collections.Concurrent;
using System.Threading;
using Zalteno.Core.World.Gen;

namespace Zalteno.Core.World.Terrain;

/// <summary>
/// Sparse editable terrain layered over a procedural base.
///
/// Storage is tiles keyed by tile coordinate, created only where something was
/// written. An undisturbed world costs nothing.
///
/// Concurrency: readers call SampleAt / Touches without a lock. The tile
/// dictionary's float arrays are never replaced once created. Writers mutate
/// arrays in place and then bump Revision; a reader racing an in-progress edit
/// sees the old or the new value per sample, never a torn one.
/// </summary>
public sealed class TerrainOverlay
{
    /// <summary>
    /// TileMetres must divide evenly by SampleSpacing. With these values each tile holds 64 by 64,
    /// which is 4096 floats per array.
    /// </summary>
    public const int TileMetres = 64;
    public const float SampleSpacing = 1f;

    /// <summary>Sample grid dimension per tile axis.</summary>
    public const int TileSamples = TileMetres / (int)SampleSpacing;

    // A tile holds its height deltas and their damage.
    private sealed class Tile
    {
        public int Revision;
        public readonly float[] Samples = new float[TileSamples * TileSamples];

        // 0..1 damage for each overlay cell. Set to 1 by an edit and worn
        // back toward 0 by DecayDamage; heights stay at their edited values.
        public readonly float[] Damage = new float[TileSamples * TileSamples];
    }

    /// <summary>
    /// This is bumped once per call that changed anything, after the arrays were written.
    /// </summary>
    private int _version;

    // IsEmpty is read per sample, where ConcurrentDictionary.Count would be
    // costly; a flag set whenever a tile is created is cheap to read.
    private bool _hasTiles;

    private readonly ConcurrentDictionary<long, Tile> _tiles = new();

    public int Version => Volatile.Read(ref _version);
    /// <summary>
    /// Only Clear resets the flag. Tiles are never removed, so a tile restored back to all zeros
    /// still counts as non-empty.
    /// </summary>
    public bool IsEmpty => !Volatile.Read(ref _hasTiles);
    public int TileCount => _tiles.Count;

    /// <summary>Slowly erode cosmetic damage. Heights remain edited; only the
    /// integrity marker moves back toward undamaged.</summary>
    public bool DecayDamage(float amount, out Godot.Rect2 area)
    {
        bool any = false;
        float x0 = float.MaxValue, z0 = float.MaxValue;
        float x1 = float.MinValue, z1 = float.MinValue;
        // Enumerating a ConcurrentDictionary while writers add tiles is allowed, but tiles added
        // mid-pass may not be visited.
        foreach (var kv in _tiles)
        {
            Tile t = kv.Value;
            bool changed = false;
            for (int i = 0; i < t.Damage.Length; i++)
            {
                if (t.Damage[i] > 0f)
                {
                    t.Damage[i] -= amount;
                    // Snapping to zero stops tiny residues from counting as changes on every later
                    // pass, and it keeps damage from going below zero.
                    if (t.Damage[i] <= 0.001f) t.Damage[i] = 0f;
                    changed = true;
                    any = true;
                }
            }
            if (!changed) continue;
            Interlocked.Increment(ref t.Revision);
            int tx = (int)(kv.Key >> 32), tz = (int)(uint)kv.Key;
            float ox = tx * TileMetres, oz = tz * TileMetres;
            if (ox < x0) x0 = ox;
            if (oz < z0) z0 = oz;
            if (ox + TileMetres > x1) x1 = ox + TileMetres;
            if (oz + TileMetres > z1) z1 = oz + TileMetres;
        }
        if (any)
        {
            Interlocked.Increment(ref _version);
            // The area is the union of whole changed tiles in metres. For example, tiles (0,0) and
            // (1,-1) give x 0..128 and z -64..64.
            area = new Godot.Rect2(x0, z0, x1 - x0, z1 - z0);
        }
        else area = default;
        return any;
    }

    /// <summary>Overlay delta at a continuous world position, bilinear across
    /// the four surrounding samples. 0 where the base should show through.</summary>
    public float DeltaAt(float x, float z)
    {
        if (IsEmpty) return 0f;
        int ix = TerrainNoise.Floor(x), iz = TerrainNoise.Floor(z);
        float fx = x - ix, fz = z - iz;
        float d00 = SampleAt(ix, iz), d10 = SampleAt(ix + 1, iz);
        float d01 = SampleAt(ix, iz + 1), d11 = SampleAt(ix + 1, iz + 1);
        float a = d00 + (d10 - d00) * fx;
        float b = d01 + (d11 - d01) * fx;
        return a + (b - a) * fz;
    }

    /// <summary>Bilinear 0..1 damage at a continuous position. A 0 means this
    /// point has no cosmetic damage; 1 means it has just been edited.</summary>
    public float DamageAt(float x, float z)
    {
        if (IsEmpty) return 0f;
        int ix = TerrainNoise.Floor(x), iz = TerrainNoise.Floor(z);
        float fx = x - ix, fz = z - iz;
        float d00 = SampleDamageAt(ix, iz), d10 = SampleDamageAt(ix + 1, iz);
        float d01 = SampleDamageAt(ix, iz + 1), d11 = SampleDamageAt(ix + 1, iz + 1);
        float a = d00 + (d10 - d00) * fx;
        float b = d01 + (d11 - d01) * fx;
        return a + (b - a) * fz;
    }

    /// <summary>Delta at a sample index. Reads outside any edited tile return 0,
    /// including negative indices (floor division, not truncation).</summary>
    public float SampleAt(int sampleX, int sampleZ)
    {
        int tx = FloorDiv(sampleX, TileSamples);
        int tz = FloorDiv(sampleZ, TileSamples);
        if (!_tiles.TryGetValue(Key(tx, tz), out Tile t)) return 0f;
        int lx = sampleX - tx * TileSamples;
        int lz = sampleZ - tz * TileSamples;
        return t.Samples[lz * TileSamples + lx];
    }

    /// <summary>Cosmetic damage at the same sample index as SampleAt. Reads
    /// outside any edited tile return 0 (undamaged).</summary>
    public float SampleDamageAt(int sampleX, int sampleZ)
    {
        int tx = FloorDiv(sampleX, TileSamples);
        int tz = FloorDiv(sampleZ, TileSamples);
        if (!_tiles.TryGetValue(Key(tx, tz), out Tile t)) return 0f;
        int lx = sampleX - tx * TileSamples;
        int lz = sampleZ - tz * TileSamples;
        return t.Damage[lz * TileSamples + lx];
    }

    /// <summary>True if this overlay has anything in the area of the given
    /// chunk plus one metre each way.</summary>
    public bool Touches(float originX, float originZ, float size)
    {
        if (IsEmpty) return false;
        // The range is padded by one sample each way because bilinear lookups at a chunk edge read
        // ix + 1. For example, an origin of 64 and size 64 span samples 63..129, which is tiles
        // 0..2.
        int tx0 = FloorDiv(TerrainNoise.Floor(originX) - 1, TileSamples);
        int tx1 = FloorDiv(TerrainNoise.Floor(originX + size) + 1, TileSamples);
        int tz0 = FloorDiv(TerrainNoise.Floor(originZ) - 1, TileSamples);
        int tz1 = FloorDiv(TerrainNoise.Floor(originZ + size) + 1, TileSamples);
        for (int tz = tz0; tz <= tz1; tz++)
            for (int tx = tx0; tx <= tx1; tx++)
                if (_tiles.ContainsKey(Key(tx, tz))) return true;
        return false;
    }

    /// <summary>A sample index bounding box of an edit.</summary>
    public readonly record struct Rect(float X, float Z, float Width, float Depth);

    // Brush falloff: delta falls off as (1 - (d/r)^2)^2, so a brushed edge
    // has no ledge.

    /// <summary>Sculpt. Positive raises; negative cuts, clamped to limit
    /// metres either way. Returns the area to mark dirty, or null if nothing
    /// changed.</summary>
    public Rect? ApplyBrush(float centreX, float centreZ, float radius, float strength, float limit)
    {
        if (radius <= 0f || strength == 0f) return null;
        int x0 = TerrainNoise.Floor(centreX - radius);
        int x1 = TerrainNoise.Floor(centreX + radius) + 1;
        int z0 = TerrainNoise.Floor(centreZ - radius);
        int z1 = TerrainNoise.Floor(centreZ + radius) + 1;
        float r2 = radius * radius;
        bool any = false;
        for (int z = z0; z <= z1; z++)
            for (int x = x0; x <= x1; x++)
            {
                float dx = x - centreX, dz = z - centreZ;
                float dist2 = dx * dx + dz * dz;
                if (dist2 > r2) continue;
                // For example, with radius 4 and distance 2, t = 1 - 4/16 = 0.75 and fall =
                // 0.5625.
                float t = 1f - dist2 / r2;
                float fall = t * t;
                float delta = strength * fall;
                // The tile is created before the clamp check, so a stroke that changes nothing can
                // still leave a new all-zero tile.
                Tile tile = TileFor(x, z, out int i);
                float next = tile.Samples[i] + delta;
                // Clamping after the add makes repeated strokes saturate at plus or minus limit. A
                // sample already at the limit compares equal and gets no damage or revision bump.
                next = next < -limit ? -limit : next > limit ? limit : next;
                if (next != tile.Samples[i])
                {
                    tile.Samples[i] = next;
                    tile.Damage[i] = 1f;
                    Interlocked.Increment(ref tile.Revision);
                    any = true;
                }
            }
        if (!any) return null;
        Interlocked.Increment(ref _version);
        // The Rect is in sample indices. For example, centre 10.5 and radius 2 give x0 = 8, x1 =
        // 13 and width 5.
        return new Rect(x0, z0, x1 - x0, z1 - z0);
    }

    /// <summary>Flatten. Moves each sample's delta toward the value that brings
    /// the ground to target, by at most speed per call, clamped to limit metres
    /// either way. baseHeight must be the ground without the overlay; sampling
    /// the overlay-added surface would make every repeated stroke shrink the
    /// next one.</summary>
    public Rect? FlattenBrush(
        float centreX,
        float centreZ,
        float radius,
        float target,
        float speed,
        float limit,
        System.Func<float, float, float> baseHeight)
    {
        if (radius <= 0f || speed <= 0f || !float.IsFinite(target)) return null;
        int x0 = TerrainNoise.Floor(centreX - radius);
        int x1 = TerrainNoise.Floor(centreX + radius) + 1;
        int z0 = TerrainNoise.Floor(centreZ - radius);
        int z1 = TerrainNoise.Floor(centreZ + radius) + 1;
        float r2 = radius * radius;
        bool any = false;
        for (int z = z0; z <= z1; z++)
            for (int x = x0; x <= x1; x++)
            {
                float dx = x - centreX, dz = z - centreZ;
                float dist2 = dx * dx + dz * dz;
                if (dist2 > r2) continue;
                float at = 1f - dist2 / r2;
                // The full step applies where at >= 0.5, which is distance <= radius/√2, and it
                // drops linearly to zero at the rim. At radius 4 and distance 3, at = 0.4375 and
                // move = 0.875 * speed.
                float move = speed * Godot.Mathf.Min(1f, at * 2f);
                float addGoal = target - baseHeight(x, z);
                // The goal is clamped, so a target further than limit from the base stops at
                // limit.
                addGoal = addGoal < -limit ? -limit : addGoal > limit ? limit : addGoal;
                Tile tile = TileFor(x, z, out int i);
                float prev = tile.Samples[i];
                float next = Godot.Mathf.MoveToward(prev, addGoal, move);
                if (next != prev)
                {
                    tile.Samples[i] = next;
                    tile.Damage[i] = 1f;
                    Interlocked.Increment(ref tile.Revision);
                    any = true;
                }
            }
        if (!any) return null;
        Interlocked.Increment(ref _version);
        return new Rect(x0, z0, x1 - x0, z1 - z0);
    }

    /// <summary>Restore. Moves deltas and damage toward zero at the same rate,
    /// with the brush falloff, and only in tiles that already exist.</summary>
    public Rect? RestoreBrush(float centreX, float centreZ, float radius, float speed)
    {
        if (radius <= 0f || speed <= 0f || IsEmpty) return null;
        int x0 = TerrainNoise.Floor(centreX - radius);
        int x1 = TerrainNoise.Floor(centreX + radius) + 1;
        int z0 = TerrainNoise.Floor(centreZ - radius);
        int z1 = TerrainNoise.Floor(centreZ + radius) + 1;
        float r2 = radius * radius;
        bool any = false;
        for (int z = z0; z <= z1; z++)
            for (int x = x0; x <= x1; x++)
            {
                float dx = x - centreX, dz = z - centreZ;
                float dist2 = dx * dx + dz * dz;
                if (dist2 > r2) continue;
                float at = 1f - dist2 / r2;
                // The same step is applied to metres of height and to 0..1 damage. At speed 0.5 at
                // the centre, damage 1 clears in 2 calls, while a delta of 3 takes 6.
                float move = speed * at * at;
                int tx = FloorDiv(x, TileSamples), tz = FloorDiv(z, TileSamples);
                // This must stay the same packing as Key, or restore strokes would miss tiles that
                // the other brushes created.
                long key = ((long)tx << 32) | (uint)tz;
                // This brush never creates tiles, so restoring untouched ground allocates nothing.
                if (!_tiles.TryGetValue(key, out Tile t)) continue;
                int lx = x - tx * TileSamples;
                int i = (z - tz * TileSamples) * TileSamples + lx;
                float prevS = t.Samples[i];
                float prevC = t.Damage[i];
                float nextS = Godot.Mathf.MoveToward(prevS, 0f, move);
                float nextC = Godot.Mathf.MoveToward(prevC, 0f, move);
                if (nextS != prevS || nextC != prevC)
                {
                    t.Samples[i] = nextS;
                    t.Damage[i] = nextC;
                    Interlocked.Increment(ref t.Revision);
                    any = true;
                }
            }
        if (!any) return null;
        Interlocked.Increment(ref _version);
        return new Rect(x0, z0, x1 - x0, z1 - z0);
    }

    /// <summary>Drops every delta.</summary>
    public void Clear()
    {
        _tiles.Clear();
        Volatile.Write(ref _hasTiles, false);
        Interlocked.Increment(ref _version);
    }

    /// <summary>Current tiles as tile coordinates, revision and their live
    /// sample and damage arrays.</summary>
    public System.Collections.Generic.IEnumerable<(int tileX, int tileZ, int revision, float[] samples, float[] damage)> Snapshot()
    {
        foreach (var kv in _tiles)
        {
            Tile t = kv.Value;
            // These are the live arrays, not copies. Writers keep changing them after this yields.
            yield return ((int)(kv.Key >> 32), (int)(uint)kv.Key, t.Revision, t.Samples, t.Damage);
        }
    }

    /// <summary>Replaces a tile's samples wholesale. Used by save loading.
    /// damage defaults to all-zero so saves without damage restore as
    /// undamaged ground.</summary>
    public void Restore(int tileX, int tileZ, int revision, System.ReadOnlySpan<float> samples, System.ReadOnlySpan<float> damage = default)
    {
        if (samples.Length != TileSamples * TileSamples)
            throw new System.ArgumentException($"A tile is {TileSamples * TileSamples} samples, not {samples.Length}.", nameof(samples));
        // An existing tile is reused, and its arrays are overwritten in place rather than
        // replaced.
        Tile t = _tiles.GetOrAdd(Key(tileX, tileZ), _ => new Tile());
        Volatile.Write(ref _hasTiles, true);
        samples.CopyTo(t.Samples);
        // Any other length, including the empty default, zeroes the damage.
        if (damage.Length == TileSamples * TileSamples)
            damage.CopyTo(t.Damage);
        else System.Array.Clear(t.Damage, 0, t.Damage.Length);
        // The saved revision is set directly, not bumped.
        t.Revision = revision;
        Interlocked.Increment(ref _version);
    }

    /// <summary>Checksum of every sample bit, folded per tile with a key-
    /// dependent start and summed over all tiles.</summary>
    public ulong Checksum()
    {
        ulong total = 0;
        foreach (var kv in _tiles)
        {
            // These are the FNV-1a 64-bit offset basis and prime, folded over one 32-bit word per
            // sample. Damage is left out. Per-tile hashes are summed, so the total does not depend
            // on dictionary enumeration order. The multiply and sum wrap silently.
            ulong sum = 14695981039346656037UL ^ (ulong)kv.Key;
            foreach (float s in kv.Value.Samples)
            {
                sum = (sum ^ (uint)System.BitConverter.SingleToInt32Bits(s)) * 1099511628211UL;
            }
            total += sum;
        }
        return total;
    }

    /// <summary>
    /// A missing tile reports 0, the same as a freshly created one.
    /// </summary>
    public int RevisionOf(int tileX, int tileZ)
        => _tiles.TryGetValue(Key(tileX, tileZ), out Tile t) ? t.Revision : 0;

    private Tile TileFor(int sampleX, int sampleZ, out int index)
    {
        int tx = FloorDiv(sampleX, TileSamples);
        int tz = FloorDiv(sampleZ, TileSamples);
        Tile t = _tiles.GetOrAdd(Key(tx, tz), _ => new Tile());
        Volatile.Write(ref _hasTiles, true);
        int lx = sampleX - tx * TileSamples;
        int lz = sampleZ - tz * TileSamples;
        index = lz * TileSamples + lx;
        return t;
    }

    /// <summary>
    /// tileX fills the high 32 bits and tileZ the low 32 as uint, so a negative tileZ cannot
    /// sign-extend over tileX. The shift back at decode recovers a signed tileX, and (int)(uint)key
    /// recovers tileZ.
    /// </summary>
    private static long Key(int tileX, int tileZ) => ((long)tileX << 32) | (uint)tileZ;

    private static int FloorDiv(int value, int divisor)
    {
        int q = value / divisor;
        // C# division truncates toward zero, so a negative remainder means the value was rounded
        // up and needs one subtracted. For example, FloorDiv(-1, 64) is -1, giving local index -1
        // + 64 = 63; FloorDiv(-64, 64) is -1 with remainder 0.
        return value % divisor >= 0 ? q : q - 1;
    }
}
