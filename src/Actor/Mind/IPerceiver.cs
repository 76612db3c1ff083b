using Godot;

namespace Zalteno.Core.Actor.Mind;

/// <summary>
/// Anything that senses: where its body stands and faces, the senses it was born with, and the
/// memo of what it last saw.
/// </summary>
public interface IPerceiver
{
    /// <summary>The body's feet.</summary>
    Vector3 Position { get; }

    /// <summary>The facing, in radians; yaw 0 looks along -Z.</summary>
    float Yaw { get; }

    /// <summary>Sight, hearing and smell.</summary>
    SenseProfile Perception { get; }

    /// <summary>The last line-of-sight answer, reused while nothing has moved far.</summary>
    SightMemo SightMemo { get; }
}
