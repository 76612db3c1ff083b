using System;
using System.Numerics;

namespace Zalteno.Core.World.Gen.Civil;

/// <summary>
/// One building a settlement put down, where the survey can still look at it:
/// its footprint, the floor it was built to stand on, and its pieces.
/// </summary>
public sealed class SettlementBuilding
{
    public SettlementBuilding(int id, string type, float x, float z, float forwardX, float forwardZ,
                              float width, float depth, float floorY, PiecePlacement[] pieces,
                              bool concrete = false)
    {
        Id = id;
        Type = type;
        Concrete = concrete;
        X = x;
        Z = z;
        ForwardX = forwardX;
        ForwardZ = forwardZ;
        Width = width;
        Depth = depth;
        FloorY = floorY;
        Pieces = pieces;
    }

    /// <summary>
    /// The Id stays settable inside the assembly, so buildings can be renumbered after they are
    /// constructed.
    /// </summary>
    public int Id { get; internal set; }
    public string Type { get; }

    /// <summary>
    /// Whether this footprint is a raised <i>concrete pad</i> rather than a
    /// building.
    /// </summary>
    public bool Concrete { get; }
    public float X { get; }
    public float Z { get; }

    /// <summary>
    /// The building's own axes in the plane: <c>forward</c> the way a door
    /// faces, <c>right</c> the axis of <see cref="Width"/>.
    /// </summary>
    public float ForwardX { get; }
    public float ForwardZ { get; }

    /// <summary>
    /// Full width across <see cref="ForwardX"/>/<see cref="ForwardZ"/>; full
    /// depth along it.
    /// </summary>
    public float Width { get; }
    public float Depth { get; }

    /// <summary>
    /// The floor height this building was built to stand on, in metres.
    /// </summary>
    public float FloorY { get; }

    public PiecePlacement[] Pieces { get; }

    /// <summary>
    /// Whether a point lies within the footprint, widened by
    /// <paramref name="margin"/> on every side.
    /// </summary>
    public bool Covers(float x, float z, float margin)
    {
        float dx = x - X;
        float dz = z - Z;

        // Across the door axis, and along it.
        float along = dx * ForwardZ - dz * ForwardX;
        float across = dx * ForwardX + dz * ForwardZ;

        // The test is an oriented box, so a rotated building is tested along its own axes. With
        // Width 4 and margin 1, points up to 3 off the right axis pass.
        return MathF.Abs(along) <= Width * 0.5f + margin
               && MathF.Abs(across) <= Depth * 0.5f + margin;
    }

    /// <summary>
    /// The radius of this footprint: the distance from its centre to its
    /// corners.
    /// </summary>
    public float Reach => MathF.Sqrt(Width * Width + Depth * Depth) * 0.5f;
}
