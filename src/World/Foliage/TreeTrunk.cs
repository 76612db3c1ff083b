using Godot;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// One cylinder collider per placed tree.
/// </summary>
[GlobalClass]
public sealed partial class TreeTrunk : StaticBody3D
{
    /// <summary>Trunk height as a fraction of the tree's height.</summary>
    private const float TrunkHeightFraction = 0.55f;

    public TreeId Id { get; private init; }
    public TreePlacement Placement { get; private init; }

    public static TreeTrunk Create(TreePlacement tree)
    {
        // Trunk colliders are always at least 1 m tall, even for very small trees.
        float trunkHeight = Mathf.Max(1f, tree.Height * TrunkHeightFraction);
        float radius = TreeMaterial.TrunkRadiusOf(tree.MeshIndex) * tree.Scale;

        var node = new TreeTrunk
        {
            Name = $"Trunk_{tree.Id.Cx}_{tree.Id.Cz}",
            Id = tree.Id,
            Placement = tree,

            Position = tree.Position + Vector3.Up * (trunkHeight * 0.5f),

            // Saplings go on a layer of their own, which vehicles pass over.
            CollisionLayer = tree.Stage == TreeStage.Sapling ? TreeColliders.SaplingLayer : TreeColliders.TreeLayer,
            CollisionMask = 0u,
        };

        node.AddChild(new CollisionShape3D
        {
            Name = "Collision",
            Shape = new CylinderShape3D { Radius = radius, Height = trunkHeight },
        });

        return node;
    }
}
