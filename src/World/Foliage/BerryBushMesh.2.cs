using Godot;
using Zalteno.Core.World.Gen;
namespace Zalteno.Core.World.Foliage;

/// <summary>
/// A berry bush — small, dark, dome-shaped.
/// </summary>
/// <remarks>
/// <para>
/// A <b>dome</b> sphere (slightly sunk, <i>squashed</i> by its scale)
/// with its berries set on the upper half: eighteen little dark spheres,
/// <i>fixed</i> positions derived from the id, so ripe and regrown bushes
/// alike show the same berrying.
/// </para>
/// </remarks>
public static class BerryBushMesh
{
    /// <summary>The bush's nominal height, which the berry heights are scaled by.</summary>
    private const float Height = 0.62f;

    /// <summary>Berries per bush.</summary>
    private const int Berries = 18;
    /// <summary>
    /// Salt for the berry hashes, so berry positions come from a stream apart from other hashes of
    /// the same cell.
    /// </summary>
    private const int BerrySeed = 0x8E78;

    private static StandardMaterial3D? _leaf, _fruit;

    public static Node3D Create(BerryPlacement bush)
    {
        Node3D root = new()
        {
            Name = bush.Id.ToString(),
            Position = bush.Position,
            Rotation = new Vector3(0.0f, bush.Yaw, 0.0f),
        };

        // The two materials are built once and shared by every bush; a recoloured bush needs its
        // own material.
        _leaf ??= new StandardMaterial3D
        {
            AlbedoColor = new Color(0.16f, 0.32f, 0.15f),
            Roughness = 0.94f,
        };
        _fruit ??= new StandardMaterial3D
        {
            // Deep plum — nearly black, so against green it reads at once.
            AlbedoColor = new Color(0.42f, 0.09f, 0.46f),
            Roughness = 0.34f,
            Metallic = 0.18f,
        };

        // The dome — slightly sunk so it never stands off the world.
        root.AddChild(new MeshInstance3D
        {
            Name = "Leaves",
            Mesh = new SphereMesh { Radius = 0.46f, Height = 1.054f, RadialSegments = 10, Rings = 5, Material = _leaf },
            Position = new Vector3(0.0f, 0.2604f, 0.0f),
            Scale = new Vector3(1.0f, 0.72f, 1.0f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.On,
        });

        // The berries, on the upper half of the dome. One shared tiny
        // sphere — eighteen nodes, one mesh.
        SphereMesh berryMesh = new()
        { Radius = 0.058f, Height = 0.116f, RadialSegments = 6, Rings = 3, Material = _fruit };
        (int cx, int cy) = bush.Id.Cell;
        for (int i = 0; i < Berries; i++)
        {
            // Three hashes per berry (i*3, +1, +2) keep angle, tilt and reach independent; the
            // same cell always gives the same eighteen berries.
            float a = WorldSeed.ToUnit(WorldSeed.Hash(BerrySeed, cx, cy, i * 3)) * 6.2831855f;
            // Tilt lies in 0.15 to 0.9, so berries sit between low and high on the upper half,
            // never at the very top.
            float tilt = 0.15f + WorldSeed.ToUnit(WorldSeed.Hash(BerrySeed, cx, cy, i * 3 + 1)) * 0.75f;
            float radial = 0.34f + WorldSeed.ToUnit(WorldSeed.Hash(BerrySeed, cx, cy, i * 3 + 2)) * 0.14f;
            // Cosine of the tilt shrinks the ring as berries rise, e.g. tilt 0.6 gives 0.8 times
            // the radius; Max guards against a negative root.
            float ct = Mathf.Sqrt(Mathf.Max(0.0f, 1.0f - tilt * tilt));
            root.AddChild(new MeshInstance3D
            {
                Name = "Berry" + i,
                Mesh = berryMesh,
                Position = new Vector3(Mathf.Cos(a) * radial * ct, 0.2604f + tilt * Height * 0.52f, Mathf.Sin(a) * radial * ct),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            });
        }

        // Berries are named "Berry" plus the index; BerryField.SetBerries finds them by that
        // prefix.
        return root;
    }
}
