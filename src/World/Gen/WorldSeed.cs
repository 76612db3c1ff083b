using System.Numerics;
using System.Runtime.CompilerServices;

namespace Zalteno.Core.World.Gen
{
    /// <summary>
    /// The world's single seed and the hash it expands through — the one "randomness" the whole project has.
    /// Everything built from a seed is a pure function of (seed, preset, chunk coordinates): no shared
    /// mutable RNG exists. That is what makes it thread-safe, free of cross-chunk state, and reproducible
    /// from a save-able number — and it means a region's content may depend only on the seed and its own
    /// coordinates: no time, no load order, no other region's state.
    /// </summary>
    public readonly struct WorldSeed(int value)
    {
        public readonly int Value = value;

        /// <summary>A new seed for one data channel, so subsystems never consume each other's coordinates.</summary>
        public int Derive(string channel) => (int)Mix((uint)Value, StringHash(channel));

        public override string ToString() => Value.ToString();

        /// <summary>The world's mixing step: xor-shift, multiply, xor-shift, multiply, xor-shift.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static uint Mix(uint h)
        {
            // Unsigned wraparound is the point here, for every multiply in this file.
            unchecked
            {
                // Each shift folds the high bits down and each multiply spreads them back up.
                // Inputs that differ by one bit, such as x and x+1, end up far apart.
                h ^= h >> 16;
                h *= 0x85ebca6b;
                h ^= h >> 13;
                h *= 0xc2b2ae35;
                h ^= h >> 16;
            }
            return h;
        }

        /// <summary>boost hash_combine-style: different orders hash differently, so (0,1) != (1,0).</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static uint Mix(uint a, uint b) =>
            Mix(unchecked(a ^ (b + 0x9e3779b9u + (a << 6) + (a >> 2))));

        /// <summary>
        /// A position's hash. unchecked() is the overflow rule every multiply in this file shares.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static uint Hash(int seed, int x, int y) =>
            Mix(Mix((uint)seed, unchecked((uint)(x * 668265261))), unchecked((uint)(y * 374761393)));

        /// <summary>A hash that depends on position <i>and</i> an index — lets the same chunk yield a stable set of features.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static uint Hash(int seed, int x, int y, int index) =>
            Mix(Hash(seed, x, y), unchecked((uint)(index * unchecked((int)0x9e3779b1u))));

        /// <summary>The hash's top 23 bits as a float.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float ToUnit(uint hash) => (float)(hash >> 9) * (1f / (1 << 23)); // [0, 1)

        /// <summary>
        /// A hash whose top 23 bits are zero gives -1. The largest value is just under 1.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float ToSigned(uint hash) => ToUnit(hash) * 2f - 1f;              // [-1, 1)

        /// <summary>
        /// Multiply-and-shift maps the full 32-bit hash onto [0, count) without a modulo. For
        /// example, hash 0x80000000 with count 10 gives 5. A count of 1 or less, negatives
        /// included, returns 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int ToRange(uint hash, int count) => count <= 1 ? 0 : (int)((ulong)hash * (uint)count >> 32);

        /// <summary>
        /// max is exclusive. If min is greater than max, the range simply runs backwards.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float ToRange(uint hash, float min, float max) => min + ToUnit(hash) * (max - min);

        private static uint StringHash(string text)
        {
            unchecked
            {
                uint h = 2166136261u;
                // This is the same FNV-1a as the preset fingerprint, but no whitespace is skipped.
                // Channel names that differ only by a space derive different seeds.
                foreach (char c in text) h = (h ^ c) * 16777619u;
                return h;
            }
        }
    }
}
