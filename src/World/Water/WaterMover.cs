using System;
using Godot;

namespace Zalteno.Core.World.Water;

/// <summary>
/// A thing on the sea (a hull footprint, a splash, churn): what the water sim reads to
/// disturb or foam under it. Packed into the sim's mover buffer.
/// </summary>
public struct WaterMover {
    /// <summary>
    /// Sent to the shader as 0, 1 or 2 in a float.
    /// </summary>
    public enum Kinds { Hull, Splash, Churn }

    /// <summary>The shader reads 12 floats per mover, in the order <see cref="Pack"/>
    /// writes them.</summary>
    public Kinds Kind;
    public Vector2 Position;
    public Vector2 Forward;
    /// <summary>The mover's velocity over the ground (world xz, m/s).</summary>
    public Vector2 Velocity;
    public Vector2 Half;
    public float Depth;
    public float Foam;
    /// <summary>How much broken water this footprint adds.</summary>
    public float Turbulence;

    /// <summary>
    /// into needs at least 12 floats. Velocity goes after Depth and Foam, not in field order, and
    /// the shader depends on this order.
    /// </summary>
    public readonly void Pack(Span<float> into) {
        into[0] = (float)Position.X; into[1] = (float)Position.Y;
        into[2] = (float)Forward.X; into[3] = (float)Forward.Y;
        into[4] = (float)Half.X; into[5] = (float)Half.Y;
        into[6] = Depth; into[7] = Foam;
        into[8] = (float)Velocity.X; into[9] = (float)Velocity.Y;
        into[10] = (float)Kind;
        into[11] = Turbulence;
    }
}
