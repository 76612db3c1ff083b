#nullable enable

using System;
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.Rigging;

/// <summary>Runs inside the skeleton: copies each rigid body's mapped bone onto that bone's pose.</summary>
public sealed partial class RagdollPoser : SkeletonModifier3D
{
	private readonly List<(PhysicalBone3D Body, int BoneId, int Depth)> _bodies = new();
	private List<(int DestId, int SrcId, Transform3D Offset)> _followers = new();
	private int _pelvis = -1;
	private readonly List<(int Child, int Parent, float RestDistance)> _pairs = new();
	private float _scale = 1f;

	/// <summary>Driven frames since this modifier was created.</summary>
	private int _frame;

	public (float Metres, string Bone) MaxStretch { get; private set; }
	public (float Metres, string Bone) Stretch { get; private set; }

	/// <param name="bodies">The driven chain (ragdoll bodies plus held limbs), one per bone.</param>
	/// <param name="rigScale">Uniform rig scale: positional drift is judged per scaled metre.</param>
	/// <param name="held">Bones with no body in the chain: held limbs get their rest pose restored
	/// each frame.</param>
	/// <param name="pelvis">Root of the torso: it is excluded from the stretch test.</param>
	public void Bind(IReadOnlyList<PhysicalBone3D> bodies, float rigScale, IReadOnlyList<int> held,
		List<(int DestId, int SrcId, Transform3D Offset)> followers, int pelvis)
	{
		_scale = Mathf.IsZeroApprox(rigScale) ? 1f : rigScale;
		_bodies.Clear();
		foreach (var b in bodies)
			_bodies.Add((b, b.GetBoneId(), 0));  // Depth filled in on the first modification.
		foreach (var id in held)
			_bodies.Add((null!, id, 0));
		_followers = followers;
		_pelvis = pelvis;
	}

	/// <summary>
	/// Held entries carry a null body and are posed before or after bodies only by depth, so a held
	/// limb under a driven bone takes its rest pose relative to that bone's pose this frame.
	/// </summary>
	public override void _ProcessModificationWithDelta(double delta)
	{
		var skeleton = GetSkeleton();
		if (skeleton is null || _bodies.Count == 0) return;

		// Parents first.
		if (_bodies[0].Depth == 0 && _bodies.Count > 1)
		{
			for (var i = 0; i < _bodies.Count; i++)
			{
				var depth = 1;
				var p = skeleton.GetBoneParent(_bodies[i].BoneId);
				while (p >= 0) { depth++; p = skeleton.GetBoneParent(p); }
				_bodies[i] = (_bodies[i].Body, _bodies[i].BoneId, depth);
			}
			_bodies.Sort((a, b) => a.Depth.CompareTo(b.Depth));
		}

		var toSkeletonBase = skeleton.GlobalTransform.AffineInverse();
		foreach (var (body, boneId, _) in _bodies)
		{
			if (boneId < 0) continue;

			// A held limb has no rigid body, so its rest pose is restored each frame.
			if (body is null)
			{
				skeleton.SetBonePosePosition(boneId, skeleton.GetBoneRest(boneId).Origin);
				skeleton.SetBonePoseRotation(boneId, skeleton.GetBoneRest(boneId).Basis.GetRotationQuaternion());
				continue;
			}

			if (!GodotObject.IsInstanceValid(body)) continue;
			// Orthonormalizing drops any scale or shear the physics body carries, so only the rig
			// scale is applied to the bone below.
			var bodyBasis = new Transform3D(body.GlobalTransform.Basis.Orthonormalized(), body.GlobalTransform.Origin);
			// The body sits at the bone pose times BodyOffset, so undoing the offset recovers the
			// bone pose.
			var bonePoseGlobal = bodyBasis * body.BodyOffset.AffineInverse();
			bonePoseGlobal.Basis = bonePoseGlobal.Basis.Orthonormalized().Scaled(Vector3.One * _scale);

			skeleton.SetBoneGlobalPose(boneId, toSkeletonBase * bonePoseGlobal);
		}

		// Followers run after all bodies so they read this frame's driven source poses.
		foreach (var (destId, srcId, offset) in _followers)
			skeleton.SetBoneGlobalPose(destId, skeleton.GetBoneGlobalPose(srcId) * offset);

		Measure(skeleton);
	}

	/// <summary>Worst positional drift of any bone from its parent, compared with their rest
	/// distance and judged per scaled metre; keeps this frame's worst and the worst so far.</summary>
	private void Measure(Skeleton3D skeleton)
	{
		var count = skeleton.GetBoneCount();

		// Pairs are built once from the rest pose; a later change to the bone hierarchy is not
		// picked up.
		if (_pairs.Count == 0)
		{
			// Root the rig at its main component: the root with the most bones keeps its own
			// connections; every other root is paired with the nearest main bone at rest.
			var inMain = new bool[count];
			var mainRoot = -1;
			var mainSize = -1;
			for (var i = 0; i < count; i++)
			{
				if (skeleton.GetBoneParent(i) >= 0) continue;
				var size = 0;
				for (var j = 0; j < count; j++)
				{
					var b = j;
					while (skeleton.GetBoneParent(b) >= 0) b = skeleton.GetBoneParent(b);
					if (b == i) size++;
				}
				// On equal sizes the lowest-index root stays the main one.
				if (size > mainSize) { mainSize = size; mainRoot = i; }
			}
			for (var i = 0; i < count; i++)
			{
				var b = i;
				while (skeleton.GetBoneParent(b) >= 0) b = skeleton.GetBoneParent(b);
				inMain[i] = b == mainRoot;
			}
			for (var bone = 0; bone < count; bone++)
			{
				var p = skeleton.GetBoneGlobalRest(bone);
				var parent = skeleton.GetBoneParent(bone);
				if (parent < 0 && !inMain[bone])
				{
					var best = float.MaxValue;
					for (var o = 0; o < count; o++)
					{
						// Only bones of the main component are candidates, so a detached root is
						// never paired with another detached bone.
						var d = inMain[o] ? p.Origin.DistanceTo(skeleton.GetBoneGlobalRest(o).Origin) : float.MaxValue;
						if (d < best) { best = d; parent = o; }
					}
				}
				var isPelvis = bone == _pelvis;
				// A main root has no parent, so it gets no pair, like the pelvis.
				if (parent < 0 || isPelvis) continue;
				_pairs.Add((bone, parent, p.Origin.DistanceTo(skeleton.GetBoneGlobalRest(parent).Origin)));
			}
		}

		var max = 0f;
		var worst = -1;
		foreach (var (bone, parent, distance) in _pairs)
		{
			var p = skeleton.GetBoneGlobalPose(bone);
			// Only growth beyond the rest distance counts; a bone that has moved closer gives a
			// negative value that never beats the zero start.
			var stretch = (p.Origin.DistanceTo(skeleton.GetBoneGlobalPose(parent).Origin) - distance) * _scale;
			if (stretch > max) { max = stretch; worst = bone; }
		}
		_frame++;
		// With no pair stretched this frame the bone is reported as "none" at 0.
		var name = worst >= 0 ? skeleton.GetBoneName(worst) : "none";
		Stretch = (max, name);
		// The worst so far only rises; nothing resets it.
		if (max > MaxStretch.Metres) MaxStretch = (max, $"{name} @frame {_frame}");
	}
}
