/*
 * Holds a world's id, title, scene path and generated flag as one immutable value.
 */
using Godot;
using Godot.Collections;
using Key = Godot.Key;

namespace Zalteno.Core.Net
{
    /// <summary>
    /// As a record struct, two definitions are equal only when all four fields match.
    /// </summary>
    public readonly record struct WorldDefinition(string Id, string Title, string ScenePath, bool Generated);
}
