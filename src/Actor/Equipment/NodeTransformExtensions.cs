using Godot;

namespace Zalteno.Core.Actor.Equipment;

/// <summary>
/// Small helpers for walking a model's own transform chain.
/// </summary>
internal static class NodeTransformExtensions
{
    /// <summary>A node's transform relative to an ancestor (its chain of transforms, folded from the ancestor down).</summary>
    public static Transform3D TransformOf(this Node3D node, Node3D ancestor)
    {
        Transform3D transform = Transform3D.Identity;

        // The walk stops at the ancestor without using its transform. If the ancestor is not above
        // the node, it runs to the root.
        for (Node current = node; current != null && current != ancestor; current = current.GetParent())
        {
            // Each parent's transform goes on the left, so the result is ancestor-child * ... *
            // node. Nodes that are not Node3D add nothing.
            if (current is Node3D node3d) transform = node3d.Transform * transform;
        }

        return transform;
    }
}
