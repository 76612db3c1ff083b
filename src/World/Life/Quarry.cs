using Godot;

namespace Zalteno.Core.World.Life;

/// <summary>
/// What something is hunting — a player by peer id, or one animal by its packed id. It isn’t a
/// <see cref="Godot.Node3D"/>, just two numbers, so it can be passed around by value.
/// </summary>
public readonly record struct Quarry(long Peer, int Animal)
{
    /// <summary>Nothing to hunt.</summary>
    public static readonly Quarry None = new(0, -1);

    /// <summary>
    /// A peer id of 0 gives a value equal to None.
    /// </summary>
    public static Quarry Player(long peerId) => new(peerId, -1);

    public static Quarry Creature(AnimalId id) => new(0, id.Packed);

    public bool IsNone => Peer == 0 && Animal < 0;

    /// <summary>
    /// Only Peer is checked, so a non-zero Peer counts as a player whatever Animal holds.
    /// </summary>
    public bool IsPlayer => Peer != 0;

    public bool IsAnimal => Peer == 0 && Animal >= 0;

    public override string ToString()
    {
        if (IsPlayer)
            return $"peer {Peer}";

        return IsAnimal ? $"animal {new AnimalId(Animal)}" : "nobody";
    }
}

/// <summary>
/// What something in the world currently presents — its position, how fast it’s moving, how much noise it is
/// making, and how visible it is there.
/// </summary>
public readonly record struct Presence(
    Quarry Who,
    Vector3 Position,
    Vector3 Velocity,
    float Height,
    float Noise,
    float Visibility,
    bool Lit,
    AnimalSpecies Species)
{
    /// <summary>
    /// Counts only horizontal speed above 0.3 m/s (0.3² = 0.09), so falling or jumping in place is
    /// not moving.
    /// </summary>
    public bool IsMoving => Velocity.X * Velocity.X + Velocity.Z * Velocity.Z > 0.09f;
}
