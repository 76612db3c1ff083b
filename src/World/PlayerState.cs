using Godot;
using Zalteno.Core.App;

namespace Zalteno.Core.World;

/// <summary>
/// Snapshot of where a player is and what they look like. Pure data — no node
/// references.
/// </summary>
public readonly record struct PlayerState(
    string PlayerId,
    string CharacterId,
    string Name,
    BodyType Body,
    Vector3 Position,      // last known world position
    float Yaw,             // facing
    long SavedAtUnix       // when this snapshot was taken
);
