/*
 * Declares a nested node type and an immutable hit record for the camera's aim.
 */
using Godot;

namespace Zalteno.Core.Actor.Player;

public partial class ThirdPersonCamera : Node3D
{
    private sealed partial class LookTick : Node
    {
    }

    /// <summary>
    /// Being a record struct, two hits compare equal when every field matches.
    /// </summary>
    public readonly record struct AimHit(
        bool HasHit, Vector3 Point, Vector3 Normal, GodotObject Collider, Rid Rid);
}
