using System;
using Godot;

namespace Zalteno.Core.World.Water;

public struct WaterMover
{
    public enum Kinds { Hull, Splash, Churn }

    public Kinds   Kind;
    public Vector2 Position;
    public Vector2 Forward;
    public Vector2 Velocity;
    public Vector2 Half;
    public float   Depth;
    public float   Foam;
    public float   Turbulence;

    // Twelve floats, the buffer's row: world x/z, forward, half extents, depth and foam,
    // ground velocity, kind and turbulence.
    public readonly void Pack(Span<float> into)
    {
        into[0] = Position.X;    into[1] = Position.Y;
        into[2] = Forward.X;     into[3] = Forward.Y;
        into[4] = Half.X;        into[5] = Half.Y;
        into[6] = Depth;         into[7] = Foam;
        into[8] = Velocity.X;    into[9] = Velocity.Y;
        into[10] = (int)Kind;    into[11] = Turbulence;
    }
}
