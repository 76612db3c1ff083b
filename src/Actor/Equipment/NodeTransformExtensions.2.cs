/*
 * Composes local transforms from a node up to an ancestor, giving the node's transform in that
 * ancestor's space; if ancestor isn't above it, the walk reaches the root.
 */
using Godot;
using Zalteno.Core.World.Fx;

namespace Zalteno.Core.Actor.Equipment;

internal static class NodeTransformExtensions
{
    // Composite of local transforms from node up to (excluding) ancestor.
    public static Transform3D TransformOf(this Node3D node, Node3D ancestor)
    {
        Transform3D transform = Transform3D.Identity;
        for (Node n = node; n != null && n != ancestor; n = n.GetParent())
        {
            if (n is Node3D local)
                transform = local.Transform * transform;
        }
        return transform;
    }
}
