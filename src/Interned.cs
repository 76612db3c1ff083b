/*
 * Caches Godot StringName, NodePath and Variant values in three thread-safe dictionaries keyed by
 * the source string, so each distinct string is converted once and later calls return the cached
 * value.
 */
using System.Collections.Concurrent;
using Godot;

namespace Zalteno.Core
{
    /// <summary>
    /// Central intern table for string, key, and NodePath resolution.
    /// Prevents repeated heap allocations on hot paths.
    /// </summary>
    public static class Interned
    {
        private static readonly ConcurrentDictionary<string, StringName> Names = new();
        private static readonly ConcurrentDictionary<string, NodePath> Paths = new();
        private static readonly ConcurrentDictionary<string, Variant> Keys = new();

        public static StringName Name(string text)
        {
            // A cache hit returns straight from TryGetValue; on a race GetOrAdd may run the static
            // factory more than once, but only one stored StringName is returned to every caller.
            return Names.TryGetValue(text, out var result) ? result : Names.GetOrAdd(text, static t => new StringName(t));
        }

        /// <summary>
        /// Passes an existing StringName through unchanged, so callers holding either type can use
        /// the same call.
        /// </summary>
        public static StringName Name(StringName name)
        {
            return name;
        }

        public static Variant Key(string text)
        {
            return Keys.TryGetValue(text, out var result) ? result : Keys.GetOrAdd(text, static t => Variant.CreateFrom(t));
        }

        public static NodePath Path(string text)
        {
            return Paths.TryGetValue(text, out var result) ? result : Paths.GetOrAdd(text, static t => new NodePath(t));
        }
    }
}
