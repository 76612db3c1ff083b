using System.Runtime.CompilerServices;

namespace Zalteno.Core.World.Gen;

/// <summary>
/// The generator's randomness API: a PURE FUNCTION of (seed, x, y[, index]) to a value
/// in [0, 1]. No state, no iteration order, no positional draws — anything that pulled
/// "the next random number" would change the world when the traversal changed. Chunks
/// may be generated on worker threads in any order and still agree exactly.
/// Feature-wide parameters are derived with <see cref="Derive"/> instead — name the
/// channel ("mountain.gate", "river.3.curve"), because channel names are part of the
/// world contract: renaming one is observable exactly like reordering a loop.
/// </summary>
public readonly struct WorldSeed
{
    public readonly int Value;

    public WorldSeed(int value) => Value = value;

    /// <summary>Child seed for a named channel. FNV-1a over the characters, NOT
    /// String.GetHashCode (randomised per process since .NET Core 3.0) — keyed
    /// worlds would otherwise be non-reproducible.</summary>
    public int Derive(string channel) => (int)Mix((uint)Value, StringHash(channel));

    public override string ToString() => Value.ToString();

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static uint Mix(uint h)
    {
        h ^= h >> 16;
        h *= 0x85EBCA6Bu;
        h ^= h >> 13;
        h *= 0xC2B2AE35u;
        h ^= h >> 16;
        return h;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static uint Mix(uint a, uint b) => Mix(a ^ b + 0x9E3779B9u + (a << 6) + (a >> 2));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static uint Hash(int seed, int x, int y) => Mix(Mix((uint)seed, (uint)(x * 668265261)), (uint)(y * 374761393));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static uint Hash(int seed, int x, int y, int index) => Mix(Hash(seed, x, y), (uint)(index * unchecked((int)0x9E3779B1)));

    /// <summary>Top 23 bits: exactly representable as a float in [0, 1).</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float ToUnit(uint hash) => (hash >> 9) * (1f / (1 << 23));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float ToSigned(uint hash) => ToUnit(hash) * 2f - 1f;

    /// <summary>Multiply-shift mapping (Lemire), not % — no modulo bias.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int ToRange(uint hash, int count) => count <= 1 ? 0 : (int)((ulong)hash * (uint)count >> 32);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float ToRange(uint hash, float min, float max) => min + ToUnit(hash) * (max - min);

    private static uint StringHash(string text)
    {
        uint hash = 2166136261u;
        foreach (char c in text)
            hash = (hash ^ c) * 16777619u;
        return hash;
    }
}
