using System;
using Godot;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Actor.Poses;
using Zalteno.Core.Actor.Rigging;

namespace Zalteno.Core.Debug.Tests;

/// <summary>
/// Seated turns go into the spine, and first-person looking leaves the seated model alone.
/// </summary>
public static class SeatTwistTests
{
    public static void Register(SelfTest.Suite suite)
    {
        suite.Test("the spine shares of a seated turn add up to the whole", SharesAddUp);
        suite.Test("a seated turn twists the spine by the whole angle and leaves the pelvis and legs alone", SpineTakesTheTurn);
        suite.Test("looking around in first person while seated leaves the character facing forward in the seat", SeatedFirstPersonKeepsLegsForward);
    }

    /// <summary>Looking off to one side in first person while seated must not turn the seated model.</summary>
    static void SeatedFirstPersonKeepsLegsForward()
    {
        var player = SelfTest.AutoFree(new PlayerController());
        var model = new Node3D { Name = "Model" };
        player.AddChild(model);
        player.ModelPath = "Model";
        // Without a host the player never enters the tree, so _Ready is called by hand to set it
        // up either way.
        SelfTest.Host?.AddChild(player);
        if (!player.IsInsideTree()) player._Ready();

        var car = SelfTest.AutoFree(new Vehicles.Car { Record = new Vehicles.VehicleRecord { Id = 1, SpecId = "mule4" } });
        var driver = new Vehicles.Vehicle.Seat { Vehicle = car, Index = 0, Label = "Driver", IsHelm = true, Local = Transform3D.Identity };
        player.EnterSeat(driver);
        player.PinToSeat(Transform3D.Identity);
        // The model's basis once pinned is the reference every look must leave untouched.
        Basis seatBasis = model.Basis;

        // The yaws go past ±90° and round to 180°, all with a 20° downward pitch.
        foreach (float yawDeg in new float[] { 45f, 90f, 120f, -120f, 180f })
        {
            player.SyncFirstPersonFacing(Mathf.DegToRad(yawDeg), Mathf.DegToRad(-20f));
            SelfTest.Assert.True(model.Basis.IsEqualApprox(seatBasis), $"seated model rotated on SyncFirstPersonFacing({yawDeg} deg): got {model.Basis.GetEuler()}, expected {seatBasis.GetEuler()}");
        }
    }

    /// <summary>The twist split is only whole if the spine bones' shares add to one.</summary>
    static void SharesAddUp()
    {
        float sum = 0;
        foreach (float share in SeatTwistPose.Shares)
        {
            // A zero share would leave a spine bone stiff even when the sum is one.
            SelfTest.Assert.True(share > 0f, "every spine bone takes some of the turn");
            sum += share;
        }
        SelfTest.Assert.Near(1f, sum, 0.0001f, "the shares add up to one");
    }

    /// <summary>On a toy skeleton (Hips/Spine/Chest/UpperChest and both legs), a 50° twist shows up as 50° of
    /// yaw across the three spine bones and none on the pelvis or either leg.</summary>
    static void SpineTakesTheTurn()
    {
        var skeleton = SelfTest.AutoFree(new Skeleton3D());
        string[] names = ["Hips", "Spine", "Chest", "UpperChest", "LeftUpperLeg", "RightUpperLeg"];
        // Hips is the root. Spine → Chest → UpperChest form one chain, and both legs hang off
        // Hips.
        int[] parents = [-1, 0, 1, 2, 0, 0];
        for (int i = 0; i < names.Length; i++)
        {
            skeleton.AddBone(names[i]);
            skeleton.SetBoneParent(i, parents[i]);
            // Each bone sits a touch above its parent.
            skeleton.SetBoneRest(i, new Transform3D(Basis.Identity, i == 0 ? Vector3.Zero : Vector3.Up * 0.2f));
        }
        // Puts every bone at rest, so any yaw read afterwards comes from the twist alone.
        skeleton.ResetBonePoses();

        SelfTest.AutoFree(new SeatTwistPose { Twist = Mathf.DegToRad(50f) }).Apply(skeleton);

        float spineYaw = 0;
        // Bones 1 to 3 are Spine, Chest and UpperChest. Their yaws must sum to the whole 50°.
        for (int i = 1; i <= 3; i++) spineYaw += TurnClipYaw(skeleton.GetBonePoseRotation(i));
        SelfTest.Assert.Near(50f, Mathf.RadToDeg(spineYaw), 0.1f, "the three spine bones turn by the whole angle between them");
        // The pelvis and legs are held far tighter than the spine sum: 0.001° against 0.1°.
        SelfTest.Assert.Near(0f, Mathf.RadToDeg(TurnClipYaw(skeleton.GetBonePoseRotation(0))), 0.001f, "the pelvis is not turned");
        SelfTest.Assert.Near(0f, Mathf.RadToDeg(TurnClipYaw(skeleton.GetBonePoseRotation(4))), 0.001f, "the left leg is not turned");
        SelfTest.Assert.Near(0f, Mathf.RadToDeg(TurnClipYaw(skeleton.GetBonePoseRotation(5))), 0.001f, "the right leg is not turned");
    }

    /// <summary>The yaw of a bone's pose rotation, as TurnClip measures it.</summary>
    static float TurnClipYaw(Quaternion q) => TurnClip.Twist(q);
}
