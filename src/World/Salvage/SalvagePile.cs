using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.World.Gen.Features;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Salvage;

/// <summary>
/// A scattered handful of plating on the ground: cheap to strike, yields a little.
/// </summary>
/// <remarks>
/// What it breaks open into is rolled from the per-kind table (<see cref="SalvageLoot"/>) when it is
/// struck, not at placement. The look is a few rotated <see cref="BoxMesh"/>es, so the ground reads as
/// metal up close with no art.
/// </remarks>
public sealed partial class SalvagePile : StaticBody3D
{
    /// <summary>World layer 9, bit 8, and the only thing on it.</summary>
    public const uint SalvageLayer = 1u << 8;

    /// <summary>The surface a pile is made of.</summary>
    private const string IronSurface = "Iron";

    /// <summary>
    /// One rust material shared by every scenery box on every pile.
    /// </summary>
    private static StandardMaterial3D? _rust;

    /// <summary>The placement's id, which is stable across a reload and is what a respawn matches — not
    /// the node, which is thrown away.</summary>
    public SalvageId Id { get; private init; }

    /// <summary>
    /// How many units it gives up, from <see cref="SalvagePlacement.Yield"/>.
    /// </summary>
    public int Yield { get; private init; }

    /// <summary>
    /// Build one from its placement, geometry and name included.
    /// </summary>
    public static SalvagePile Create(SalvagePlacement placement)
    {
        // Id and Yield are private init and are set only here.
        var pile = new SalvagePile { Id = placement.Id, Yield = placement.Yield };

        // Named after its id, which is stable across rebuilds.
        pile.Name = $"Salvage{placement.Id.Packed:X}";
        pile.Position = placement.Position;
        pile.Rotation = new Vector3(0f, placement.Yaw, 0f);

        pile.CollisionLayer = SalvageLayer;
        pile.CollisionMask = 0;   // nothing: a pile is scenery, the body only lets a shot stop on it

        // The box is 0.9 high and raised by 0.45, so its bottom sits at the pile's origin on the
        // ground.
        pile.AddChild(new CollisionShape3D
        {
            Name = "Shape",
            Shape = new BoxShape3D { Size = new Vector3(1.3f, 0.9f, 1.3f) },
            Position = new Vector3(0f, 0.45f, 0f),
        });

        // One rust material for every scenery box on every pile, created once.
        _rust ??= new StandardMaterial3D
        {
            AlbedoColor = new Color(0.36f, 0.26f, 0.2f),
            Roughness = 0.85f,
            Metallic = 0.65f,
        };
        // Every pile gets this same instance, so a change to its properties shows on every pile at
        // once.
        var rust = _rust;

        // The worn "Iron" surface over the rust, or the plain rust where there is none.
        var surface = SurfaceTextures.Triplanar(rust, IronSurface, 0.9f, 1.2f, false) ?? rust;

        // The plating: slightly irregular boxes, stacked, so a pile is not a single cube sitting on the
        // ground but something that looks half-scattered — which is what wreckage is.
        var plating = new[]
        {
            (new Vector3(1.2f, 0.28f, 1.0f), new Vector3(0.0f, 0.14f, 0.0f), new Vector3(0.0f, 0.30f, 0.0f)),
            (new Vector3(0.95f, 0.22f, 0.8f), new Vector3(0.10f, 0.40f, -0.08f), new Vector3(0.18f, -0.50f, 0.10f)),
            (new Vector3(0.70f, 0.18f, 0.55f), new Vector3(-0.12f, 0.62f, 0.10f), new Vector3(-0.22f, 1.10f, 0.14f)),
        };
        // Each tuple is size, offset and rotation, and Rotation is in radians. The bottom box is
        // 0.28 high at y 0.14, so it rests on the ground.
        foreach (var (size, offset, rotation) in plating)
        {
            pile.AddChild(new MeshInstance3D
            {
                Mesh = new BoxMesh { Size = size },
                MaterialOverride = surface,
                Position = offset,
                Rotation = rotation,
            });
        }

        return pile;
    }
}
