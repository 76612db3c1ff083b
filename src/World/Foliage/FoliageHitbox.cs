using Godot;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// Tells <see cref="BushRustle"/> when a body brushes through foliage.
/// </summary>
/// <remarks>
/// <para>
/// Two kinds, and which is which is the whole point. <b>Solid</b> is the part
/// you would have to climb over -- the log, the stump, the thicket -- and it
/// sits on <see cref="Layer"/> without watching anything.
/// </para>
/// <para>
/// <b>Trigger</b> watches the walkers and reports each body that enters or
/// leaves it.
/// </para>
/// </remarks>
public sealed partial class FoliageHitbox : Area3D
{
    /// <summary>
    /// The layer foliage hitboxes sit on, apart from everything else.
    /// </summary>
    public const uint Layer = 1u << 17;

    /// <summary>What may do the treading.</summary>
    private const uint Walkers = (1u << 1) | (1u << 3) | (1u << 11);

    /// <summary>
    /// Read in _Ready, so it has to be set when the hitbox is made, before it enters the tree.
    /// </summary>
    public bool Solid { get; init; }

    public float Reach { get; init; }

    public override void _Ready()
    {
        CollisionLayer = Layer;
        // A solid box watches nothing but stays monitorable, so other areas can still find it.
        CollisionMask = Solid ? (uint)0 : Walkers;
        Monitoring = !Solid;
        Monitorable = true;

        // Only triggers report bodies; a solid box has no signals hooked up.
        if (!Solid)
        {
            BodyEntered += OnBodyEntered;
            BodyExited += OnBodyExited;
        }
    }

    private void OnBodyEntered(Node3D body) => BushRustle.Entered(this, body);
    private void OnBodyExited(Node3D body) => BushRustle.Left(this, body);
}
