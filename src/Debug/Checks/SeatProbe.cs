using Godot;
using Zalteno.Core.Actor.Player;

namespace Zalteno.Core.Debug.Checks;

/// <summary>
/// Three seconds after the local player has sat down — long enough for the first physics ticks
/// and the final pose — prints, for each interesting bone of the model, where it is now in the seat's
/// own frame, with the hand targets, the body origin and the arm's reach beside them, so offsets are
/// chosen from data.
/// </summary>
[ScriptPath("res://Core/Debug/Checks/SeatProbe.cs")]
public sealed partial class SeatProbe : Node
{
    /// <summary>
    /// Seconds accumulated only on frames when the player is seated with a skeleton; it is never
    /// reset, so seconds from separate sittings add up.
    /// </summary>
    private float _seatedFor = 0f;
    /// <summary>
    /// Output happens once per node lifetime; after that, every frame returns straight away.
    /// </summary>
    private bool _printed = false;

    private static readonly string[] Bones =
    {
        "Hips", "Spine", "Chest", "Head",
        "LeftUpperLeg", "LeftLowerLeg", "LeftFoot",
        "LeftUpperArm", "LeftHand", "RightHand",
    };

    public override void _Process(double delta)
    {
        if (_printed)
            return;
        var body = PlayerController.Local;
        if (body == null)
            return;
        var seat = body.CurrentSeat;
        var skeleton = body.Skeleton;
        if (seat == null || skeleton == null)
            return;
        _seatedFor += (float)delta;
        if (_seatedFor < 3.0f)
            return;
        _printed = true;

        var vehicle = seat.Vehicle;
        // Into the seat's own frame: parent x seat.Local, inverted. Everything printed below is then in
        // metres from the anchor, independent of where the car stands.
        var toSeat = (vehicle.GlobalTransform * seat.Local).AffineInverse();
        GD.Print(
            $"[seatprobe] {vehicle.Record.SpecId} seat {seat.Index} ({seat.Label}) anchor " +
            $"{seat.Local.Origin.Snapped(Vector3.One * 0.01f)} "
            + $"pelvis offset {vehicle.SeatPelvisOffset}"
        );
        foreach (string name in Bones)
        {
            int index = skeleton.FindBone(name);
            // Models without one of these bone names simply skip it.
            if (index < 0)
                continue;
            // GetBoneGlobalPose is relative to the skeleton node, so the skeleton's own transform
            // is applied first to get world space.
            Vector3 world = skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(index).Origin;
            GD.Print($"[seatprobe]   {name,-14} {(toSeat * world).Snapped(Vector3.One * 0.01f)}");
        }
        // The hand targets, printed beside the same bones: where the hand is and where it should be.
        if (vehicle.HandTargets(seat, out Vector3 leftTarget, out Vector3 rightTarget))
        {
            GD.Print($"[seatprobe]   grip L         {(toSeat * leftTarget).Snapped(Vector3.One * 0.01f)}");
            GD.Print($"[seatprobe]   grip R         {(toSeat * rightTarget).Snapped(Vector3.One * 0.01f)}");
        }
        GD.Print($"[seatprobe]   body origin    {(toSeat * body.GlobalPosition).Snapped(Vector3.One * 0.01f)}");
        // The reach the arms actually have, so "the reach would have to exceed two-bone reach" becomes
        // a number rather than a vibe.
        int shoulder = skeleton.FindBone("RightUpperArm");
        int wrist = skeleton.FindBone("RightLowerArm");
        int hand = skeleton.FindBone("RightHand");
        if (shoulder >= 0 && wrist >= 0 && hand >= 0)
        {
            Vector3 shoulderAt = skeleton.GetBoneGlobalPose(shoulder).Origin;
            Vector3 wristAt = skeleton.GetBoneGlobalPose(wrist).Origin;
            Vector3 handAt = skeleton.GetBoneGlobalPose(hand).Origin;
            // Bone poses are in skeleton space, so lengths are multiplied by the skeleton's X
            // scale to get metres; a non-uniform scale would make this approximate.
            float scale = skeleton.GlobalTransform.Basis.Scale.X;
            // Reach is upper arm plus forearm, meaning shoulder to elbow to hand, which is the
            // most a two-bone chain can stretch.
            GD.Print($"[seatprobe]   arm reach      {(shoulderAt.DistanceTo(wristAt) + wristAt.DistanceTo(handAt)) * scale:0.000} m (upper {shoulderAt.DistanceTo(wristAt) * scale:0.000})");
        }
    }
}
