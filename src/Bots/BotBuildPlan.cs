using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.Bots;

/// <summary>
/// One piece of a build template: the item to place, its offset from the anchor, its yaw, and
/// whether it snaps to the ground.
/// </summary>
public readonly record struct BotBuildPiece(string ItemId, Vector3 Offset, float YawDegrees, bool GroundSnap);

/// <summary>
/// A named set of pieces placed relative to one anchor.
/// </summary>
public sealed class BotBuildTemplate
{
    /// <summary>
    /// Id, Name and Pieces must be set at initialisation.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// Empty when no description is given.
    /// </summary>
    public string Description { get; init; } = "";
    public required IReadOnlyList<BotBuildPiece> Pieces { get; init; }

    /// <summary>The widest structural footprint (metres).</summary>
    public float FootprintRadius { get; init; } = 4f;
}
