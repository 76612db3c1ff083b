/*
 * Describes one bootable world by its id, title, scene path and a generated flag.
 */
namespace Zalteno.Core.Net;

public readonly record struct WorldDefinition(
    string Id,
    string Title,
    string ScenePath,
    bool Generated);
