/*
 * Holds a fixed table of bootable world scenes and looks one up by id, falling back to the first
 * entry when the id is unknown.
 */
using System.Collections.Generic;
using System.Linq;

namespace Zalteno.Core.Net;

/// <summary>
/// The small, intentionally non-dynamic set of world scenes the game knows how to boot.
/// </summary>
public static class WorldCatalog
{
    public const string DefaultWorld = "world";

    private static readonly WorldDefinition[] Worlds =
    {
        new("world", "Generated World", "res://Scenes/World/World.tscn", true),
    };

    public static IReadOnlyList<WorldDefinition> All => Worlds;

    public static bool TryResolve(string id, out WorldDefinition world)
    {
        foreach (var candidate in Worlds)
        {
            if (candidate.Id != id) continue;
            world = candidate;
            return true;
        }

        // On a miss the out value is the default struct, with its strings null.
        world = default;
        return false;
    }

    /// <summary>
    /// This never fails while the table has an entry: an unknown id such as "arena" returns the
    /// "world" entry.
    /// </summary>
    public static WorldDefinition Resolve(string id) =>
        TryResolve(id, out var world) ? world : Worlds.First();
}
