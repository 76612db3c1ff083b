using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.World.Foliage;

namespace Zalteno.Core.World.Building;

/// <summary>
/// Clipped greenery: one of the bushes the foliage props are made of, stretched to the
/// item's size rather than scaled evenly.
/// </summary>
public static class Hedge
{
    public const string Tag = "hedge";

    /// <summary>How close to the ground a hedge has to stand to lean with it.</summary>
    private const float GroundReach = 0.4f;

    /// <summary>The same green as the props it is made of.</summary>
    private static readonly Color Tint = new(0.36f, 0.46f, 0.33f, 1f);

    public static bool Is(ItemDefinition item)
    {
        foreach (var tag in item.Tags)
            if (tag == Tag)
                return true;
        return false;
    }

    /// <summary>
    /// Stretch a bush so that it has the size the item asks for and stands on its own
    /// base rather than its centre.
    /// </summary>
    public static Node3D Build(ItemDefinition item, int pieceId, Vector3 position, float yaw)
    {
        // The bush is looked up by the model's file name without folder or extension.
        int prop = PropMaterial.IndexOf(item.ModelPath.GetFile().GetBaseName());
        if (prop < 0)
        {
            GD.PrintErr($"[build] hedge '{item.Id}' names '{item.ModelPath}', which is not a bush the props know.");
            return null;
        }

        var mesh = PropMaterial.MeshOf(prop);
        var box = mesh.GetAabb();
        // A mesh with no height or no width would scale to an infinity.
        if (box.Size.X <= 0.01f || box.End.Y <= 0.01f || box.Size.Z <= 0.01f)
            return null;

        // Pinned to the base and the middle rather than stretched from the centre, so the
        // bottom of the bush is where the ground is.
        var want = item.WorldSize;
        // Width and depth divide by the box's full size, but height divides by its top above the
        // mesh origin, so the bush is sized from its origin upwards. A box 4 wide and 2 tall asked
        // to be 2 by 1 gives 0.5 on both.
        var scale = new Vector3(want.X / box.Size.X, want.Y / box.End.Y, want.Z / box.Size.Z);
        var centre = box.GetCenter();

        var multimesh = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseColors = true,
            UseCustomData = true,
            Mesh = mesh,
            InstanceCount = 1
        };
        // Standing close to the ground, it takes the ground's lean, so it is neither
        // buried on the uphill side nor floating on the downhill one.
        var tilt = Basis.Identity;
        var world = WorldRuntime.Current;
        // The test is either side of the ground, so a hedge sunk slightly into a slope also leans.
        if (world is not null && Mathf.Abs(position.Y - world.HeightAt(position.X, position.Z)) < GroundReach)
        {
            // In the bush's own frame: the node is already turned by the yaw.
            var normal = new Basis(Vector3.Up, yaw).Inverse() * world.Surface.Normal(position.X, position.Z);
            // This is the shortest turn that carries straight up onto the ground normal, so the
            // lean has no twist about the normal.
            tilt = new Basis(new Quaternion(Vector3.Up, normal));
        }
        multimesh.SetInstanceTransform(0, new Transform3D(tilt * Basis.FromScale(scale),
            tilt * new Vector3(-centre.X * scale.X, 0f, -centre.Z * scale.Z)));
        multimesh.SetInstanceColor(0, Tint);
        // The red channel carries the vertical stretch. Green is a per-piece value in [0, 1) that
        // spreads neighbouring ids apart, for example 1 gives 0.618 and 2 gives 0.236.
        multimesh.SetInstanceCustomData(0, new Color(scale.Y, pieceId * 0.618034f % 1f, 0f, 0f));

        return new MultiMeshInstance3D
        {
            Name = "Model",
            Multimesh = multimesh,
            MaterialOverride = PropMaterial.MaterialOf(prop),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.On
        };
    }

}
