using Godot;

namespace Zalteno.Core.World.Salvage;

/// <summary>
/// One pile of wreckage standing in the ground, as a static body on the salvage layer.
/// </summary>
public sealed partial class SalvagePile : StaticBody3D
{
    /// <summary>Bit 8: the physics layer salvage piles stand on.</summary>
    public const uint SalvageLayer = 1u << 8;

    /// <summary>
    /// Id and Yield can be set only inside this class, which happens in Create.
    /// </summary>
    public SalvageId Id { get; private init; }

    /// <summary>What one strip hands over. Baked in at creation and affected by nothing after.</summary>
    public int Yield { get; private init; }

    public static SalvagePile Create(SalvagePlacement placement)
    {
        // The node name is the packed id in hex. CollisionMask 0 means the pile detects nothing
        // itself, while others find it on bit 8, which is layer 9 in the editor's numbering. The
        // collider is 0.9 tall and raised by 0.45, so its base sits at the pile's origin.
        SalvagePile pile = new()
        {
            Id = placement.Id,
            Yield = placement.Yield,
            Name = $"Salvage{placement.Id.Packed:X}",
            Position = placement.Position,
            Rotation = new Vector3(0f, placement.Yaw, 0f),
            CollisionLayer = SalvageLayer,
            CollisionMask = 0,
        };

        // A plain box collider, one shape per pile.
        pile.AddChild(new CollisionShape3D
        {
            Name = "Shape",
            Shape = new BoxShape3D { Size = new Vector3(1.3f, 0.9f, 1.3f) },
            Position = new Vector3(0f, 0.45f, 0f),
        });

        // One material is shared by all three meshes.
        StandardMaterial3D metal = new()
        {
            AlbedoColor = new Color(0.36f, 0.26f, 0.2f, 1f),
            Roughness = 0.85f,
            Metallic = 0.65f,
        };

        // Three boxes stacked with a slight tilt. Angles in radians.
        foreach ((Vector3 size, Vector3 at, Vector3 rotation) in new[]
        {
            (new Vector3(1.2f, 0.28f, 1.0f), new Vector3(0f, 0.14f, 0f), new Vector3(0f, 0.3f, 0f)),
            (new Vector3(0.95f, 0.22f, 0.8f), new Vector3(0.10f, 0.40f, -0.08f), new Vector3(0.18f, -0.5f, 0.1f)),
            (new Vector3(0.70f, 0.18f, 0.55f), new Vector3(-0.12f, 0.62f, 0.10f), new Vector3(-0.22f, 1.1f, 0.14f)),
        })
        {
            // The meshes are visual only; the box shape is the pile's single collider.
            pile.AddChild(new MeshInstance3D
            {
                Mesh = new BoxMesh { Size = size },
                MaterialOverride = metal,
                Position = at,
                Rotation = rotation,
            });
        }

        return pile;
    }
}
