namespace Zalteno.Core.Net;

/// <summary>
/// The world catalog — Requirements §4.3 category 2's "a handful of generated
/// worlds sharing the infrastructure"; ids are stable wire/save strings.
/// Archipelago is the default.
/// </summary>
public static class WorldCatalog
{
    public const string DefaultWorld = "archipelago";

    /// <summary>Catalog id of the Sandbox world.</summary>
    public const string SandboxWorld = "sandbox";

    /// <summary>
    /// The first entry doubles as the fallback in Resolve, so the default world must stay first.
    /// </summary>
    private static readonly WorldDefinition[] Worlds =
    {
        new("archipelago", "Archipelago",
            "res://Scenes/World/Archipelago.tscn", Generated: true),
        new("sandbox", "Sandbox",
            "res://Scenes/World/Sandbox.tscn", Generated: false),
    };

    public static System.Collections.Generic.IReadOnlyList<WorldDefinition> All => Worlds;

    /// <summary>
    /// Resolves a catalog id; false for unknown ids.
    /// </summary>
    public static bool TryResolve(string id, out WorldDefinition world)
    {
        // Ids are compared with ordinal, case-sensitive string equality, so "Sandbox" does not
        // match.
        foreach (WorldDefinition candidate in Worlds)
            if (candidate.Id == id)
            {
                world = candidate;
                return true;
            }

        world = default;
        return false;
    }

    /// <summary>
    /// An unknown id falls back to the first catalog entry, Archipelago, instead of failing; use
    /// TryResolve to detect it.
    /// </summary>
    public static WorldDefinition Resolve(string id)
        => TryResolve(id, out WorldDefinition world) ? world : System.Linq.Enumerable.First(Worlds);
}
