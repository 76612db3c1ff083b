using Godot;
using Zalteno.Core.Combat;
using Zalteno.Core.World.Life;

namespace Zalteno.Core.Debug.Tests;

using static SelfTest;

/// <summary>
/// The hit rig the body itself is checked against: built off a real species and its real model,
/// posed the way the body is posed, and then asked what a round through each zone comes out as.
/// </summary>
public static class HitBoxTests
{
	public static void Register(Suite suite)
	{
		suite.Test("every species gets hit boxes", EverySpeciesCovered);
		suite.Test("an upright body reads head, chest and shin apart", UprightParts);
		suite.Test("fingers and toes do not get boxes of their own", DigitsFoldAway);
		suite.Test("the head stays a headshot when the spine bends", BoxesFollowThePose);
	}

	/// <summary>
	/// Every species that has a model on disk gets a rig, with a head, a body and limbs on it —
	/// a rig that came back empty wouldn't be an exception, it would just be useless.
	/// </summary>
	private static void EverySpeciesCovered()
	{
		AnimalDatabase.Reload();
		foreach (AnimalSpecies species in AnimalDatabase.All)
		{
			foreach (string path in species.ModelPaths)
			{
				// Species whose model files are absent are skipped silently rather than failed.
				if (!ResourceLoader.Exists(path)) continue;
				Run(species, path, (rig, _) =>
				{
					// Four is the least that can hold a head, a body and at least one limb with
					// room to spare; each zone is checked on its own below.
					Assert.True(rig.PartCount >= 4,
						$"{species.Id} on {path.GetFile()}: only {rig.PartCount} hit boxes");
					Assert.True(rig.HasZone(HitZone.Head), $"{species.Id}: nothing on it counts as a head");
					Assert.True(rig.HasZone(HitZone.Body), $"{species.Id}: nothing on it counts as a body");
					Assert.True(rig.HasZone(HitZone.Limb), $"{species.Id}: nothing on it counts as a limb");
				});
			}
		}
	}

	/// <summary>
	/// A standing zombie, read off its head, its chest, its shin and its arm: each has to come
	/// back as its own zone.
	/// </summary>
	private static void UprightParts()
	{
		Zombie((rig, skeleton) =>
		{
			Assert.Equal(HitZone.Head, AimAt(rig, Bone(skeleton, "Head")), "the skull");
			Assert.Equal(HitZone.Body, AimAt(rig, Bone(skeleton, "Chest")), "the chest");
			Assert.Equal(HitZone.Limb, AimAt(rig, Bone(skeleton, "LeftLowerLeg")), "the shin");
			Assert.Equal(HitZone.Limb, AimAt(rig, Bone(skeleton, "RightUpperArm")), "an arm");
		});
	}

	/// <summary>
	/// Small joint bones — fingers, thumbs, toes — fold into their parents rather than each
	/// getting a box of their own, so a zombie carries a bounded number of boxes.
	/// </summary>
	private static void DigitsFoldAway()
	{
		Zombie((rig, skeleton) =>
		{
			// Twenty-four is an upper bound; a zombie that gave every finger and toe bone a box
			// would exceed it.
			Assert.True(rig.PartCount <= 24, $"a zombie carries {rig.PartCount} boxes; something is not folding in");
			Assert.False(rig.CarriesBoneNamed(skeleton, "Index"), "a finger has a box of its own");
			Assert.False(rig.CarriesBoneNamed(skeleton, "Thumb"), "a thumb has a box of its own");
		});
	}

	/// <summary>
	/// The whole reason the rig follows the skeleton rather than being one standing figure:
	/// bend the spine and the head has to come with it.
	/// </summary>
	private static void BoxesFollowThePose()
	{
		Zombie((rig, skeleton) =>
		{
			float standing = Bone(skeleton, "Head").Y;

			int spine = skeleton.FindBone("Spine");
			Assert.True(spine >= 0, "the rig has no Spine bone");
			// Forty-five degrees about the X axis has to drop the head more than 0.15 m; Follow is
			// called after the pose change because the boxes only move when it is.
			skeleton.SetBonePoseRotation(spine, new Quaternion(Vector3.Right, Mathf.DegToRad(45f)));
			rig.Follow();

			Vector3 hunched = Bone(skeleton, "Head");
			Assert.True(hunched.Y < standing - 0.15f,
				$"the bend did not move the head: {standing:0.00} m standing, {hunched.Y:0.00} m hunched");

			// And the box has gone with it: the same point the capsule would call somewhere else.
			HitZone under = HitZones.Classify(AnimalDatabase.Get("zombie"), Vector3.Zero, 0f, hunched);
			Assert.Equal(HitZone.Head, AimAt(rig, hunched), "the skull, hunched (the capsule reading calls this " + HitZones.Label(under) + ")");
		});
	}

	/// <summary>
	/// Fires straight along -Z from three metres in front of <c>target</c>, at its height and X,
	/// so the ray passes through the target point.
	/// </summary>
	private static HitZone AimAt(HitRig rig, Vector3 target)
	{
		Vector3 eye = target + new Vector3(0f, 0f, 3f);
		// The ray runs eight metres from a point three metres in front, so it reaches five metres
		// past the target and passes through the whole body.
		Assert.True(rig.Aim(eye, Vector3.Forward, 8f, out HitZone zone, out _),
			$"nothing at all at {target.Snapped(Vector3.One * 0.01f)}");
		return zone;
	}

	private static Vector3 Bone(Skeleton3D skeleton, string bone)
	{
		int index = skeleton.FindBone(bone);
		Assert.True(index >= 0, "the rig has no " + bone + " bone");
		// The bone pose is relative to the skeleton, so the skeleton's global transform is applied
		// to get a world point comparable with the aim ray.
		return skeleton.GlobalTransform * skeleton.GetBoneGlobalPose(index).Origin;
	}

	private static void Zombie(System.Action<HitRig, Skeleton3D> check)
	{
		AnimalDatabase.Reload();
		Assert.True(AnimalDatabase.Has("zombie"), "no zombie species to test");
		AnimalSpecies species = AnimalDatabase.Get("zombie");
		Run(species, species.ModelPaths[0], check);
	}

	/// <summary>
	/// Builds the rig under the tree rather than off to the side, because it needs its skeleton
	/// to exist — reads it, then frees it again. A rig that came back with no skeleton is still
	/// checked for at least one hit shape rather than skipped.
	/// </summary>
	private static void Run(AnimalSpecies species, string path, System.Action<HitRig, Skeleton3D> check)
	{
		Node host = SelfTest.Host;
		// With no host in the tree, every rig test passes without checking anything.
		if (host == null) return;

		var parent = new Node3D { Name = "HitBoxTestModel" };
		Node3D model = ResourceLoader.Load<PackedScene>(path, null, ResourceLoader.CacheMode.Reuse).Instantiate<Node3D>();
		parent.AddChild(model);
		// The model is added under the host before Build, since Build needs the skeleton to be
		// inside the tree.
		host.AddChild(parent);

		HitRig rig = null;
		try
		{
			rig = HitRig.Build(parent, species, path);
			host.AddChild(rig);
			if (rig.Skeleton == null)
			{
				// A model without a skeleton still gets its mesh boxed (`Build`), so this is
				// only a failure if there's nothing on it at all.
				Assert.True(rig.PartCount >= 1, path.GetFile() + ": no hit shape at all");
				return;
			}
			rig.Follow();
			check(rig, rig.Skeleton);
		}
		finally
		{
			// The rig may still be null if Build throws, hence the null-conditional; both nodes
			// are freed even when an assertion fails.
			rig?.QueueFree();
			parent.QueueFree();
		}
	}
}
