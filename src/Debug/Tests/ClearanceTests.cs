/*
 * Self-tests for how limbs stay clear of walls, and for where a held item's tip lies. Register
 * adds four tests to a suite. Wall and Body build a thin box wall and a four-bone arm at Site. A
 * probe modifier records the hand's world position after the clearance modifier has run, and each
 * test removes what it added in a finally block. The two hand tests switch on the static
 * LimbClearance.AnyDistance before posing and switch it off afterwards.
 */
namespace Zalteno.Core.Debug.Tests;

using Godot;
using Zalteno.Core.Actor;
using Zalteno.Core.Actor.Equipment;
using Zalteno.Core.Actor.Player;
using Zalteno.Core.Actor.Poses;
using Zalteno.Core.Items;
using System.Linq;

/// <summary>
/// Walls: nothing goes through one, and a hand stops on its face with the arm bent.
/// </summary>
public static class ClearanceTests
{
	/// <summary>
	/// Every wall and body is placed relative to this point, so expected positions are measured as
	/// offsets from it.
	/// </summary>
	static readonly Vector3 Site = new(2000, 0, 2000);

	public static void Register(SelfTest.Suite suite)
	{
		suite.Test("a point behind a wall is found that deep, one in front of it is not",
			OverlapMeasuresDepth);
		suite.Test("a hand reaching into a wall is put back on its face, the arm bent to it",
			HandStopsAtWall);
		suite.Test("a hand short of a wall is left where the clip has it", HandShortOfWallIsLeft);
		suite.Test("a gun's tip is its muzzle and a tool's is its far end", HeldTipIsTheFarEnd);
	}

	/// <summary>
	/// The box is 0.2 m thick and centred at faceZ - 0.1, so it spans faceZ - 0.2 to faceZ and its
	/// face toward the body lies at faceZ. With faceZ -0.4, the face is at -0.4 and the box runs
	/// back to -0.6.
	/// </summary>
	static StaticBody3D Wall(Node host, float faceZ)
	{
		var wall = new StaticBody3D
		{
			CollisionLayer = 1,
			Name = "ClearanceWall",
		};
		wall.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new(4, 4, 0.2f) } });
		wall.Position = Site + new Vector3(0, 1.4f, faceZ - 0.1f);
		host.AddChild(wall);
		return wall;
	}

	static void Remove(Node host, Node node)
	{
		if (node is CollisionObject3D body)
		{
			// Clearing the layer first means physics queries stop reporting the body before it is
			// removed and freed.
			body.CollisionLayer = 0;
		}
		host.RemoveChild(node);
		node.Free();
	}

	/// <summary>A point behind a wall is measured that deep into it, and back to its face.</summary>
	static void OverlapMeasuresDepth()
	{
		var host = SelfTest.Host;
		var space = host?.GetViewport()?.World3D?.DirectSpaceState;
		if (host is null || space is null)
		{
			return;
		}
		var wall = Wall(host, -0.4f);
		try
		{
			var origin = Site + new Vector3(0, 1.4f, 0);
			// Starting at z 0 and ending at z -0.55 puts the hand 0.15 m past the face at -0.4.
			// Adding the 0.05 radius gives the expected 0.2 m in along.
			SelfTest.Assert.True(LimbClearance.Overlap(space, origin, Site + new Vector3(0, 1.4f, -0.55f),
				0.05f, 9153u, out var along, out var direction),
				"a hand 15 cm into the wall is through it");
			SelfTest.Assert.Near(0.2f, along, 0.01f, "it comes back 15 cm to the face and 5 cm more to clear it");
			SelfTest.Assert.True(direction.Dot(Vector3.Back) > 0.99f, "pushed back toward the body");

			SelfTest.Assert.False(LimbClearance.Overlap(space, origin, Site + new Vector3(0, 1.4f, -0.2f),
				0.05f, 9153u, out _, out _),
				"a hand 20 cm short of the wall is clear of it");
		}
		finally
		{
			Remove(host, wall);
		}
	}

	/// <summary>
	/// The rest offsets place the hand at Site + (0.2, 1.4, -0.55): hips up 1, upper arm up 0.4,
	/// then -0.28 and -0.27 along Z.
	/// </summary>
	static (Skeleton3D skeleton, ClearanceProbe probe, LimbClearance clearance) Body(Node host)
	{
		var skeleton = new Skeleton3D { Name = "ClearanceBody", Position = Site };
		var root = skeleton.AddBone("Hips");
		skeleton.SetBoneRest(root, new Transform3D(Basis.Identity, new Vector3(0, 1f, 0)));
		var upper = skeleton.AddBone("LeftUpperArm");
		skeleton.SetBoneParent(upper, root);
		skeleton.SetBoneRest(upper, new Transform3D(Basis.Identity, new Vector3(0.2f, 0.4f, 0)));
		var lower = skeleton.AddBone("LeftLowerArm");
		skeleton.SetBoneParent(lower, upper);
		skeleton.SetBoneRest(lower, new Transform3D(Basis.Identity, new Vector3(0, 0, -0.28f)));
		var hand = skeleton.AddBone("LeftHand");
		skeleton.SetBoneParent(hand, lower);
		skeleton.SetBoneRest(hand, new Transform3D(Basis.Identity, new Vector3(0, 0, -0.27f)));
		skeleton.ResetBonePoses();

		// Head and RightHand are turned off, so only the left hand is adjusted, at full influence.
		var clearance = new LimbClearance { Name = "LimbClearance", Influence = 1, Head = false,
			RightHand = false };
		skeleton.AddChild(clearance);

		// The probe is added after the clearance modifier, so it reads the hand after the push.
		var probe = new ClearanceProbe { Bone = hand };
		skeleton.AddChild(probe);
		host.AddChild(skeleton);
		return (skeleton, probe, clearance);
	}

	/// <summary>Drives the skeleton the way a draw does: the pose chain, then the modifiers.</summary>
	static void Pose(Skeleton3D skeleton)
	{
		// Sending the update notification runs the modifiers now, without waiting for a frame.
		skeleton.Notification((int)Skeleton3D.NotificationUpdateSkeleton);
	}

	/// <summary>A hand that would come through the wall stops on its face instead.</summary>
	static void HandStopsAtWall()
	{
		var host = SelfTest.Host;
		if (host is null)
		{
			return;
		}
		LimbClearance.AnyDistance = true;
		var wall = Wall(host, -0.4f);
		var (skeleton, probe, clearance) = Body(host);
		try
		{
			Pose(skeleton);
			var reach = (float)(probe.Seen.Z - Site.Z);
			SelfTest.Assert.True(clearance.LastLeftPush > 0.1f,
				$"the hand was pushed ({clearance.LastLeftPush:0.000} m)");
			// The expected -0.35 is the face at -0.4 plus the 0.05 m clearance.
			SelfTest.Assert.Near(-0.35f, reach, 0.02f, "the wrist ends 5 cm short of the wall's face, not 15 cm into it");
			SelfTest.Assert.Near(1.4f, (float)(probe.Seen.Y - Site.Y), 0.03f,
				"pushed straight back off the face, not up or down");
		}
		finally
		{
			Remove(host, skeleton);
			Remove(host, wall);
			LimbClearance.AnyDistance = false;
		}
	}

	/// <summary>A hand that stops short of the wall is not pushed back.</summary>
	static void HandShortOfWallIsLeft()
	{
		var host = SelfTest.Host;
		if (host is null)
		{
			return;
		}
		LimbClearance.AnyDistance = true;
		// The face at -0.9 lies 0.35 m beyond the hand's rest reach of -0.55, so there is nothing
		// to push off.
		var wall = Wall(host, -0.9f);
		var (skeleton, probe, clearance) = Body(host);
		try
		{
			Pose(skeleton);
			SelfTest.Assert.Equal(0f, clearance.LastLeftPush, "nothing to push off");
			// -0.55 is the straight arm's reach, -0.28 - 0.27.
			SelfTest.Assert.Near(-0.55f, (float)(probe.Seen.Z - Site.Z), 0.005f, "the arm stays straight out");
		}
		finally
		{
			Remove(host, skeleton);
			Remove(host, wall);
			LimbClearance.AnyDistance = false;
		}
	}

	/// <summary>A firearm's tip is its muzzle and a tool's is its far end, never its grip.</summary>
	static void HeldTipIsTheFarEnd()
	{
		ItemDatabase.Reload();
		foreach (var definition in ItemDatabase.All)
		{
			if (definition.ModelPath.Length == 0)
			{
				continue;
			}
			var scene = ResourceLoader.Load<PackedScene>(definition.ModelPath);
			if (scene is null)
			{
				continue;
			}
			// Only firearms and items tagged "axe" are checked. Items with no model path, or a
			// model that fails to load, are skipped.
			if (definition.Firearm is null && !definition.Tags.Contains("axe"))
			{
				continue;
			}
			var model = scene.Instantiate<Node3D>();
			var tip = PlayerController.TipOf(model);

			if (definition.Firearm is not null)
			{
				var muzzle = WeaponModules.Muzzle(model);
				if (muzzle is not null)
				{
					// The muzzle is brought into the model's own space, the same space the tip is
					// measured in.
					SelfTest.Assert.Near(0f, tip.DistanceTo(muzzle.TransformOf(model).Origin), 0.0001f,
						$"{definition.Id}: the tip is the muzzle");
				}
			}
			SelfTest.Assert.True(tip.Length() > 0.08f,
				$"{definition.Id}: the tip is well out from the grip ({tip.Length():0.00} m)");
			// The instance is never added to the tree, so it is freed here.
			model.Free();
		}
	}
}

/// <summary>
/// A modifier that reads where its limb was left, after every modifier that moves it has run.
/// </summary>
[Tool]
[GlobalClass]
public partial class ClearanceProbe : SkeletonModifier3D
{
	/// <summary>
	/// An index into the parent skeleton's bones.
	/// </summary>
	public int Bone { get; set; }

	/// <summary>The hand's world position once everything that moves it has run.</summary>
	public Vector3 Seen { get; private set; }

	public override void _ProcessModification()
	{
		if (GetSkeleton() is { } skeleton)
		{
			// The bone's pose is relative to the skeleton, so the skeleton's global transform
			// turns it into a world position.
			Seen = skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(Bone).Origin;
		}
	}
}
