using Godot;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Actor.Mind;

/// <summary>
/// Who a sensed entry is: a player by peer id, or a creature by its packed animal id.
/// <see cref="None"/> is the absent sentinel.
/// </summary>
public readonly record struct Quarry(long Peer, int Animal)
{
    /// <summary>A player, by peer id.</summary>
    public static Quarry Player(long peerId) => new(peerId, -1);

    /// <summary>A creature, by its animal id.</summary>
    public static Quarry Creature(AnimalId id) => new(0, id.Packed);

    /// <summary>
    /// None shares Animal -1 with players but has Peer 0, so Peer alone tells them apart.
    /// </summary>
    public static readonly Quarry None = new(0, -1);

    /// <summary>
    /// Peer 0 is never a player. An animal id must be non-negative, and any negative Animal with
    /// Peer 0 also reads as None.
    /// </summary>
    public bool IsNone => Peer == 0 && Animal < 0;
    /// <summary>
    /// This ignores Animal entirely, so a nonzero peer is a player whatever Animal holds.
    /// </summary>
    public bool IsPlayer => Peer != 0;
    public bool IsAnimal => Peer == 0 && Animal >= 0;

    /// <summary>
    /// The player test comes first, matching the precedence of IsPlayer over Animal.
    /// </summary>
    public override string ToString() => IsPlayer ? $"peer {Peer}" : IsAnimal ? $"animal {new AnimalId(Animal)}" : "nobody";
}

/// <summary>
/// One body as perception sees it: where it is, how fast it is moving, how loud and how visible it
/// is, whether it is lit, its species and whether it is sheltered.
/// </summary>
public readonly record struct Presence(
    Quarry Who,
    Vector3 Position,
    Vector3 Velocity,
    float Height,
    float Noise,
    float Visibility,
    bool Lit,
    AnimalSpecies Species,
    bool Sheltered = false
)
{
    /// <summary>Horizontal speed above 0.3 units per second.</summary>
    public bool IsMoving => Velocity.X * Velocity.X + Velocity.Z * Velocity.Z > 0.09f;
}

/// <summary>
/// One sound: where it was made, how far it carries, what kind it is, who it is about, who made it
/// and the species involved.
/// </summary>
public readonly record struct SoundEvent(
    long Serial,
    Vector3 Position,
    float Radius,
    SoundKind Kind,
    Quarry About,
    int MadeBy,
    AnimalSpecies Species
);
