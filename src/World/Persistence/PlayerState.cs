using Godot;
using Zalteno.Core.App;

namespace Zalteno.Core.World.Persistence;

/// <summary>
/// On-disk snapshot of one player's progress: who they are, which
/// <see cref="BodyType"/> they play, where they stand, and (optionally) which vehicle/seat
/// they occupy.
/// </summary>
/// <remarks>Immutable value type &mdash; build a new one instead of mutating.</remarks>
public readonly record struct PlayerState(
    string PlayerId,
    string CharacterId,
    string Name,
    BodyType Body,
    Vector3 Position,
    float Yaw,
    long SavedAtUnix,
    long VehicleId = 0,
    int SeatIndex = 0,
    Vector3 VehiclePosition = default);
