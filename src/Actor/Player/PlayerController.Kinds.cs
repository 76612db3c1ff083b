using Godot;
using Zalteno.Core.Items;
using Zalteno.Core.World.Building;
namespace Zalteno.Core.Actor.Player;

#pragma warning disable CA1001 // Godot node; lifetime managed by scene tree.
public partial class PlayerController : CharacterBody3D
#pragma warning restore CA1001
{

    /// <summary>Orientation behaviour. <c>Strafe</c> keeps the body facing where
    /// the player looked. <c>FaceMovement</c> turns the body's facing toward its
    /// travel direction.</summary>
    public enum FacingMode { Strafe, FaceMovement }

    /// <summary>
    /// None is first, so a default field means no hold.
    /// </summary>
    private enum HoldPhase { None, Pending, Charging }

    /// <summary>Which locomotion rule applies this tick.</summary>
    public enum MovementMedium { Ground, Air, Water, Fly }

    public enum TreatStep { Hold, Done, Cancel }
}

/// <summary>
/// Value equality compares every field, Current included.
/// </summary>
public readonly record struct PaintAim(
    int PieceId, ItemDefinition Item,
    PaintClass Class, PaintMaterial Material,
    PaintSide Side, PaintSlot Slot, int Current);
