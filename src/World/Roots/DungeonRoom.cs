/*
 * Immutable value records for a dungeon layout: rooms with a centre and radius, door sites between
 * two rooms, and clue sites placed in rooms.
 */
using Godot;
using Zalteno.Core.World.Roots;

namespace Zalteno.Core.World.Roots {
    public readonly record struct DungeonRoom(int Index, DungeonRoomKind Kind, Vector2 Centre, float Radius, int Ordinal);
    /// <summary>
    /// As readonly record structs, two door sites with equal fields compare equal.
    /// </summary>
    public readonly record struct DungeonDoorSite(
        int Index, int RoomIndex, int OtherRoomIndex, Vector2 Position, Vector2 IntoRoom,
        bool IsBossVaultDoor, float LeftSpan, float RightSpan, bool UnderTallCeiling);
    public readonly record struct DungeonClueSite(int DigitIndex, int RoomIndex, Vector2 Position, Vector2 Facing);
}
