using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.World.Foliage;
namespace Zalteno.Core.World.Building
{
    /// <summary>
    /// A piece of hedgerow: the same clipped bush the ground itself grows,
    /// drawn with the props' own mesh and material rather than built as scenery.
    /// </summary>
    public static class Hedge
    {
        public const string Tag = "hedge";

        /// <summary>How close to the land a piece's foot has to be to be set onto it.</summary>
        private const float GroundReach = 0.4f;

        /// <summary>The green a hedge is drawn in.</summary>
        private static readonly Color Tint = new Color(0.36f, 0.46f, 0.33f, 1f);

        public static bool Is(ItemDefinition item)
        {
            // Tags must match exactly, including case.
            foreach (var tag in item.Tags) if (tag == Tag) return true;
            return false;
        }

        /// <summary>null when the item names no bush the props know, or the bush has no size.</summary>
        public static Node3D Build(ItemDefinition item, int pieceId, Vector3 position, float yaw)
        {
            // The bush is looked up by the model file's base name, with no directory or extension.
            var index = PropMaterial.IndexOf(item.ModelPath.GetFile().GetBaseName());
            if (index < 0)
            {
                GD.PrintErr($"[build] hedge '{item.Id}' names '{item.ModelPath}', which is not a bush the props know.");
                return null;
            }

            var mesh = PropMaterial.MeshOf(index);
            var source = mesh.GetAabb();
            // Height is measured by End.Y, from the mesh origin up, not by Size.Y. This guards the
            // divisions below against zero.
            if (source.Size.X <= 0.01f || source.End.Y <= 0.01f || source.Size.Z <= 0.01f) return null;

            // A hedge is a wall, so every axis is fit to its own extent.
            var spread = item.WorldSize;
            // Each axis is scaled on its own. A source 2 wide with a hedge 4 wide gives X a scale
            // of 2.
            var scale = new Vector3(spread.X / source.Size.X, spread.Y / source.End.Y, spread.Z / source.Size.Z);
            var centre = source.GetCenter();

            var multimesh = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                UseColors = true,
                UseCustomData = true,
                Mesh = mesh,
                InstanceCount = 1,
            };

            // Set onto the ground the piece actually occupies, so a hedge along a
            // slope follows it the way a plant does, and a garden on the plain
            // keeps its flat transform.
            var basis = Basis.Identity;
            var world = WorldRuntime.Current;
            // The hedge is tilted only when its foot lies within GroundReach of the terrain.
            // Pieces raised on other builds stay upright.
            if (world is not null && Mathf.Abs(position.Y - world.HeightAt(position.X, position.Z)) < GroundReach)
            {
                // The normal is brought into the piece's yaw-free frame, since the parent node
                // already carries the yaw.
                var onto = new Basis(Vector3.Up, yaw).Inverse() * world.Surface.Normal(position.X, position.Z);
                basis = new Basis(new Quaternion(Vector3.Up, onto));
            }
            multimesh.SetInstanceTransform(0, new Transform3D(
                basis * Basis.FromScale(scale),
                basis * new Vector3(-centre.X * scale.X, 0f, -centre.Z * scale.Z)));
            multimesh.SetInstanceColor(0, Tint);
            // Carries the height scale, plus a per-piece value in the range 0 to 1 spread by the
            // golden-ratio fraction, to the prop material.
            multimesh.SetInstanceCustomData(0, new Color(scale.Y, (pieceId * 0.618034f) % 1f, 0f, 0f));

            return new MultiMeshInstance3D
            {
                Name = "Model",
                Multimesh = multimesh,
                MaterialOverride = PropMaterial.MaterialOf(index),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.On,
            };
        }
    }
}
