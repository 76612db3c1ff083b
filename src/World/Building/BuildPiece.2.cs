/*
 * Builds a static physics body for one placed structure from an item definition, and tracks its
 * health. Create adds a box collider and box mesh raised by half the item's height, and for the
 * campfire item also a loaded model and a fire effect. Health stays between 0 and MaxHealth, which
 * is the item's durability but at least 1. Each health change tints the piece's own material
 * toward a fixed dark colour in step with the health lost.
 */
using Godot;
using Zalteno.Core.Items;

namespace Zalteno.Core.World.Building;

/// <summary>A single placed build part with health, mesh, and collider.</summary>
[GlobalClass]
public sealed partial class BuildPiece : StaticBody3D
{
    /// <summary>
    /// Bit 6, value 64; Create also sets this bit in the collision mask, so pieces collide with
    /// each other.
    /// </summary>
    public const uint BuildLayer = 1u << 6; // Build layer.
    public int PieceId { get; private set; }
    public string ItemId { get; private set; } = string.Empty;
    public float Health { get; private set; }
    public float MaxHealth { get; private set; }

    private MeshInstance3D _mesh = default!;
    private StandardMaterial3D _mat = default!;
    private Color _baseColor;

    public void ApplyDamage(float damage)
    {
        // Goes through SetHealth, so health stops at zero; negative damage heals, up to MaxHealth.
        SetHealth(Health - damage);
    }

    public void SetHealth(float health)
    {
        Health = Mathf.Clamp(health, 0, MaxHealth);
        UpdateDamageVisuals();
    }

    private void UpdateDamageVisuals()
    {
        // _mat is set only in Create, so a piece not made by Create skips the tint.
        if (_mat == null) return;
        // Health 25 of 100 gives ratio 0.25, so the colour moves 75% toward the dark colour;
        // MaxHealth 0 counts as undamaged.
        float ratio = MaxHealth > 0 ? Health / MaxHealth : 1f;
        // Darken as it gets damaged
        if (ratio < 1f)
        {
            Color targetColor = _baseColor.Lerp(new Color(0.3f, 0.1f, 0.08f), 1f - ratio);
            _mat.AlbedoColor = targetColor;
        }
    }

    /// <summary>Create a new build piece at a given position and yaw.</summary>
    public static BuildPiece Create(int id, ItemDefinition item,
                                     Vector3 position, float yaw, float health)
    {
        var size = item.WorldSize;
        var piece = new BuildPiece
        {
            Name = $"Piece{id}",
            PieceId = id,
            ItemId = item.Id,
            MaxHealth = Mathf.Max(1, item.Durability),
            Health = Mathf.Clamp(health, 0, Mathf.Max(1, item.Durability)),
            Position = position,
            Rotation = new Vector3(0, yaw, 0),
            CollisionLayer = BuildLayer,
            CollisionMask = 0b100_0001, // Default(1) + Build(64)
        };

        // Collider and mesh share this offset so the node's position is the piece's bottom centre;
        // a height of 2 gives a local offset of (0, 1, 0).
        var halfH = size.Y * 0.5f;
        var local = new Vector3(0, halfH, 0);

        // Only the collider size is clamped per axis to 0.05..8; the mesh keeps the item's raw
        // size.
        var col = new CollisionShape3D
        {
            Name = "Collision",
            Position = local,
            Shape = new BoxShape3D
            {
                Size = size.Clamp(Vector3.One * 0.05f, Vector3.One * 8f),
            },
        };
        piece.AddChild(col);

        // Mesh
        piece._baseColor = item.Tint;
        // Each piece gets its own material, so darkening one piece leaves the others unchanged.
        piece._mat = new StandardMaterial3D
        {
            AlbedoColor = item.Tint,
            Roughness = 0.85f,
        };

        piece._mesh = new MeshInstance3D
        {
            Name = "Mesh",
            Position = local,
            Mesh = new BoxMesh { Size = size },
            MaterialOverride = piece._mat,
        };
        piece.AddChild(piece._mesh);
        // Tints pieces created with less than full health.
        piece.UpdateDamageVisuals();

        // Campfires get a fire effect
        if (item.Id == "campfire")
        {
            // Use the campfire model when the resource exists
            if (ResourceLoader.Exists("res://Assets/Items/campfire/campfire.glb"))
            {
                // Unless the load yields a Node3D, the box mesh stays visible.
                var loadedNode = GD.Load<PackedScene>("res://Assets/Items/campfire/campfire.glb")?.Instantiate();
                if (loadedNode is Node3D loadedModel)
                {
                    loadedModel.Name = "CampfireModel";
                    piece.AddChild(loadedModel);
                    piece._mesh.Visible = false; // hide box when model is loaded
                }
            }

            var fire = new CampfireFire { Name = "CampfireFire" };
            piece.AddChild(fire);
            fire.Position = new Vector3(0, 0.02f, 0);
        }

        return piece;
    }
}
