using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalteno.Core.Rigging;

/// <summary>
/// A Godot skeleton turned into a ragdoll: a PhysicalBoneSimulator3D child whose bodies are
/// measured from the rig rather than named.
///
/// Each bone is linked to the rest-space child furthest along its parent's lengthwise axis,
/// and a link long enough becomes a capsule body. A body's target that gets no body of its own
/// becomes a small sphere. Names only decide the joint: how far it may bend or swing.
/// Digits and bones outside the largest rest tree get no body.
/// </summary>
public sealed partial class Ragdoll : PhysicalBoneSimulator3D
{
	public const uint RagdollLayer = 4u;

	/// <summary>
	/// Ragdolls collide with the world but not with each other, so corpses rest on the
	/// ground instead of shoving each other.
	/// </summary>
	public const uint RagdollMask = 1u | 64u | 128u;

	/// <summary>
	/// Fold direction for knees and elbows whose bend cannot be measured from the rest pose
	/// (see <see cref="PlanHinge"/>).
	/// </summary>
	private static readonly Vector3 RigForward = Vector3.Back;

	private readonly List<PhysicalBone3D> _bones = new();

	/// <summary>
	/// Bones between bodies that have no body of their own, held at rest.
	/// </summary>
	private readonly List<int> _held = [];

	/// <summary>
	/// The bone of the pelvis body, handed to the poser.
	/// </summary>
	private int _pelvis = -1;

	private readonly HashSet<int> _jointed = [];
	private readonly List<(int Bone, int Parent)> _detached = [];

	private Vector3 _pendingVelocity;
	private Vector3 _pendingHitPoint;
	private Vector3 _pendingHitVelocity;

	/// <summary>Physics frames before <see cref="Kick"/>.</summary>
	private int _kickIn = -1;

	private RagdollPoser _poser;

	/// <summary>
	/// Rest relative transform and joint per attached body, for the bend and gap measures.
	/// </summary>
	private readonly List<JointRest> _rests = [];

	private readonly Dictionary<PhysicalBone3D, (Role Role, Vector3 HingeAxis, float Lower, float Upper, float Swing)> _jointSpecs = new();

	/// <summary>
	/// The joint specs of the ragdoll being built, for the static body factories.
	/// </summary>
	[ThreadStatic]
	private static Dictionary<PhysicalBone3D, (Role Role, Vector3 HingeAxis, float Lower, float Upper, float Swing)> Specs;

	/// <summary>
	/// Physics frames traced since spawn, for --ragdoll-trace diagnostics.
	/// </summary>
	private int _traced;

	private readonly record struct JointRest(PhysicalBone3D Body, PhysicalBone3D Parent, Basis RestRelative, Vector3 AnchorInParent, Role Role, Vector3 HingeAxis, float Lower, float Upper, float Swing);

	public IReadOnlyList<PhysicalBone3D> Bodies => _bones;

	/// <summary>
	/// Build summaries already printed, so each rig is logged once per run.
	/// </summary>
	private static readonly HashSet<string> Logged = [];

	/// <summary>Set by the --ragdoll-trace command line argument.</summary>
	public static bool Trace { get; set; } = OS.GetCmdlineUserArgs().Contains("--ragdoll-trace");

	public RagdollPoser Poser => _poser;

	/// <summary>
	/// A transform without scale and without shear, for placement that must stay rigid.
	/// </summary>
	private static Transform3D Unscaled(Transform3D transform)
	{
		return new Transform3D(transform.Basis.Orthonormalized(), transform.Origin);
	}

	/// <summary>
	/// Builds a ragdoll on <paramref name="skeleton"/> and starts it, or returns null when the
	/// rig gives no bodies.
	/// </summary>
	public static Ragdoll Spawn(Skeleton3D skeleton, float totalMass, Vector3 bodyVelocity, Vector3 hitPoint, Vector3 hitVelocity)
	{
		// A rig of fewer than two bones has no link to measure.
		if (skeleton.GetBoneCount() < 2) return null;
		var ragdoll = new Ragdoll {
			Name = "Ragdoll",
		};
		skeleton.AddChild(ragdoll);
		// Mass is at least 1, so later sharing never divides a zero or negative total.
		if (!ragdoll.Build(skeleton, Mathf.Max(1f, totalMass)))
		{
			ragdoll.QueueFree();
			return null;
		}
		ragdoll._pendingVelocity = bodyVelocity;
		ragdoll._pendingHitPoint = hitPoint;
		ragdoll._pendingHitVelocity = hitVelocity;
		var scaledSkeleton = skeleton.GlobalTransform;
		ragdoll.PhysicalBonesStartSimulation();
		// Bodies are posed twice: first at global rest, so the joints below are rebuilt between
		// rest-placed bodies, then at the start pose.
		foreach (PhysicalBone3D bone in ragdoll._bones)
			bone.GlobalTransform = Unscaled(scaledSkeleton * skeleton.GetBoneGlobalRest(bone.GetBoneId())) * bone.BodyOffset;

		foreach (PhysicalBone3D bone in ragdoll._bones)
		{
			if (!ragdoll._jointSpecs.TryGetValue(bone, out var joint))
				continue;
			// Switching the joint type away and back rebuilds the joint between the moved
			// bodies; the limits are then applied again.
			PhysicalBone3D.JointTypeEnum type = bone.JointType;
			bone.JointType = type == PhysicalBone3D.JointTypeEnum.Pin ? PhysicalBone3D.JointTypeEnum.Cone : PhysicalBone3D.JointTypeEnum.Pin;
			bone.JointType = type;
			ApplyLimits(bone, joint.Role, joint.Lower, joint.Upper, joint.Swing, joint.HingeAxis != Vector3.Zero);
		}
		// Must run after the rest placement and before the start pose, so recorded rest relatives
		// and anchors come from the rest layout.
		ragdoll.RecordRest(skeleton);
		var pose = ragdoll.StartPose(skeleton);
		foreach (PhysicalBone3D bone in ragdoll._bones)
			bone.GlobalTransform = Unscaled(scaledSkeleton * pose[bone.GetBoneId()]) * bone.BodyOffset;

		// Where each detached part rides, relative to the bone it follows, as posed at spawn.
		var riders = new List<(int Bone, int Parent, Transform3D Attachment)>();
		foreach (var (bone, parent) in ragdoll._detached)
			riders.Add((bone, parent, skeleton.GetBoneGlobalPose(parent).AffineInverse() * skeleton.GetBoneGlobalPose(bone)));

		// Zero influence leaves the skeleton to the poser; the simulation no longer writes bone
		// poses itself.
		ragdoll.Influence = 0f;

		var poser = new RagdollPoser { Name = "RagdollPoser" };
		poser.Bind(ragdoll._bones, scaledSkeleton.Basis.Scale.Y, ragdoll._held, riders, ragdoll._pelvis);
		skeleton.AddChild(poser);
		ragdoll._poser = poser;
		// One frame of countdown: _PhysicsProcess lets one physics frame pass, then kicks on the
		// next, after the bodies are placed.
		ragdoll._kickIn = 1;

		return ragdoll;
	}

	/// <summary>
	/// The global pose of every bone as the animation left it, with held bones at rest and
	/// jointed bones at their rest offset from their parent.
	/// </summary>
	private Transform3D[] StartPose(Skeleton3D skeleton)
	{
		int bones = skeleton.GetBoneCount();
		var global = new Transform3D[bones];
		var done = new bool[bones];
		var held = new HashSet<int>(_held);
		// Memoised walk: a parent is resolved before its child in any order, so each bone is
		// computed once.
		Transform3D Get(int bone)
		{
			if (done[bone])
				return global[bone];
			int parent = skeleton.GetBoneParent(bone);
			Transform3D local = held.Contains(bone)
				? skeleton.GetBoneRest(bone)
				: skeleton.GetBonePose(bone);
			if (_jointed.Contains(bone))
			{
				// Hanging from a body: the pose keeps the bone's rotation, not its offset.
				local.Origin = skeleton.GetBoneRest(bone).Origin;
			}
			global[bone] = parent >= 0 ? Get(parent) * local : local;
			done[bone] = true;
			return global[bone];
		}
		for (int bone = 0; bone < bones; bone++)
			Get(bone);
		return global;
	}

	private void RecordRest(Skeleton3D skeleton)
	{
		// A body's Parent is its nearest physical ancestor; its rest orientation and joint
		// anchor are recorded relative to that body.
		var byBone = new Dictionary<int, PhysicalBone3D>();
		foreach (PhysicalBone3D bone in _bones)
			byBone[bone.GetBoneId()] = bone;
		foreach (PhysicalBone3D bone in _bones)
		{
			PhysicalBone3D parent = null;
			// Walks up past bones without bodies until one has a body; a root body gets no rest
			// entry and is never measured.
			for (int ancestor = skeleton.GetBoneParent(bone.GetBoneId()); ancestor >= 0 && parent is null; ancestor = skeleton.GetBoneParent(ancestor))
				byBone.TryGetValue(ancestor, out parent);
			if (parent is not null && _jointSpecs.TryGetValue(bone, out var spec))
				_rests.Add(new JointRest(
					bone,
					parent,
					parent.GlobalBasis.Orthonormalized().Inverse() * bone.GlobalBasis.Orthonormalized(),
					parent.GlobalTransform.AffineInverse() * (bone.GlobalTransform * bone.JointOffset.Origin),
					spec.Role,
					spec.HingeAxis,
					spec.Lower,
					spec.Upper,
					spec.Swing));
		}
	}

	/// <summary>
	/// How many joints bend past their limits by more than <paramref name="slackDegrees"/>,
	/// with a readable breakdown and the hinge closest to its stop.
	/// </summary>
	public (int OverLimit, string Detail) MeasureBends(float slackDegrees = 8f)
	{
		int over = 0;
		var lines = new List<string>();
		string tightest = "none";
		float tightestMargin = float.MaxValue;
		foreach (JointRest joint in _rests)
		{
			if (!GodotObject.IsInstanceValid(joint.Body) || !GodotObject.IsInstanceValid(joint.Parent))
				continue;
			Basis current = joint.Parent.GlobalTransform.Basis.Orthonormalized().Inverse() * joint.Body.GlobalTransform.Basis.Orthonormalized();
			Basis local = joint.RestRelative.Inverse() * current;
			// The rest-relative difference: zero degrees means the joint sits exactly as it did at
			// rest.
			Quaternion q = local.GetRotationQuaternion().Normalized();
			float degrees = Mathf.RadToDeg(q.GetAngle());
			Vector3 axis = degrees > 0.01f ? q.GetAxis() : Vector3.Zero;
			// Angles past 180 are the same turn the short way round, so the axis flips to keep the
			// sign of the bend.
			if (degrees > 180f) { degrees = 360f - degrees; axis = -axis; }
			if (joint.HingeAxis != Vector3.Zero)
			{
				// The bend about the hinge axis, and whatever turns off it.
				float about = axis.Dot(joint.HingeAxis) * degrees;
				// Off-axis share from the axis component square to the hinge; for example 30°
				// about an axis at 60° to the hinge gives about 26° off-axis.
				float outOfPlane = degrees * Mathf.Sqrt(Mathf.Max(0f,
					1f - axis.Dot(joint.HingeAxis) * axis.Dot(joint.HingeAxis)));
				// Negative margin means the hinge is already past a limit; the smallest margin
				// names the tightest hinge.
				float margin = Mathf.Min(about - joint.Lower, joint.Upper - about);
				if (margin < tightestMargin)
				{
					tightestMargin = margin;
					tightest = $"{joint.Body.Name} {about:0}° (limits {joint.Lower:0}..{joint.Upper:0}, off-axis {outOfPlane:0}°)";
				}
				if (about < joint.Lower - slackDegrees || about > joint.Upper + slackDegrees
					|| outOfPlane > 25f)
				{
					over++;
					lines.Add($"{joint.Body.Name} bends {about:0}° (limits {joint.Lower:0}..{joint.Upper:0}), off-axis {outOfPlane:0}°");
				}
			}
			else
			{
				// Swing and twist, split about the body's forward axis.
				Vector3 rest = Vector3.Forward;
				// Twist is the quaternion's projection onto the forward axis; the rest of the turn
				// is swing.
				Vector3 vector = new(q.X, q.Y, q.Z);
				var twist = new Quaternion(rest.X * vector.Dot(rest), rest.Y * vector.Dot(rest),
					rest.Z * vector.Dot(rest), q.W);
				// A pure 180° swing leaves no twist part, so identity stands in for it.
				twist = twist.LengthSquared() > 1e-10f ? twist.Normalized() : Quaternion.Identity;
				float twistErr = Mathf.RadToDeg(twist.GetAngle());
				twistErr = twistErr > 180f ? 360f - twistErr : twistErr;
				Quaternion swingQ = (q * twist.Inverse()).Normalized();
				float swingErr = Mathf.RadToDeg(swingQ.GetAngle());
				swingErr = swingErr > 180f ? 360f - swingErr : swingErr;
				float twistLimit = ConeSpans(joint.Role).Item2;
				if (swingErr > joint.Swing + slackDegrees || twistErr > twistLimit + slackDegrees)
				{
					over++;
					lines.Add($"{joint.Body.Name} ({joint.Role}) swing {swingErr:0}°/{joint.Swing:0}, twist {twistErr:0}°/{twistLimit:0}");
				}
			}
		}
		return (over, $"{_rests.Count} joints, {over} over limit; tightest hinge: {tightest}" +
			(lines.Count > 0 ? "; " + string.Join("; ", lines) : string.Empty));
	}

	/// <summary>
	/// Largest distance between a body's joint anchor and where its parent holds it, and the
	/// name of that body.
	/// </summary>
	public (float Gap, string Bone) MeasureJointGaps()
	{
		float worst = 0f;
		string name = "none";
		foreach (JointRest joint in _rests)
		{
			if (!GodotObject.IsInstanceValid(joint.Body) || !GodotObject.IsInstanceValid(joint.Parent))
				continue;
			Vector3 anchor = joint.Parent.GlobalTransform * joint.AnchorInParent;
			Vector3 tip = joint.Body.GlobalTransform * joint.Body.JointOffset.Origin;
			float gap = anchor.DistanceTo(tip);
			if (gap > worst)
			{
				worst = gap;
				name = joint.Body.Name;
			}
		}
		return (worst, name);
	}

	public void Dismiss()
	{
		if (IsInsideTree()) PhysicalBonesStopSimulation();
		_poser?.QueueFree();
		QueueFree();
	}

	/// <summary>
	/// Traces the first frames when asked, then kicks once the countdown runs out.
	/// </summary>
	public override void _PhysicsProcess(double delta)
	{
		// Tracing stops after 40 frames; the detailed line prints every tenth frame.
		if (Trace && _traced < 40 && _bones.Count > 0)
		{
			var bone = _bones[0];
			float fastest = 0f;
			string fastestName = "";
			foreach (PhysicalBone3D b in _bones)
			{
				float speed = b.LinearVelocity.Length();
				if (speed > fastest)
				{
					fastest = speed;
					fastestName = b.Name;
				}
			}
			if (_traced % 10 == 0)
			{
				var skeleton = GetSkeleton();
				if (skeleton is not null)
				{
					GD.Print($"RAGDOLL f={_traced} body basis scale {bone.GlobalTransform.Basis.Scale.Snapped(Vector3.One * 0.001f)}, "
						+ $"bone pose scale {skeleton.GetBoneGlobalPose(bone.GetBoneId()).Basis.Scale.Snapped(Vector3.One * 0.001f)}, "
						+ $"influence {Influence}, "
						+ $"poser {(_poser is not null && _poser.IsInsideTree() ? "in tree" : "missing")} active={_poser?.Active}");
				}
			}
			GD.Print($"RAGDOLL f={_traced} {bone.Name} at {bone.GlobalPosition.Snapped(Vector3.One * 0.01f)} "
				+ $"v={bone.LinearVelocity.Length():0.00} fastest {fastestName} {fastest:0.00} m/s");
			_traced++;
		}
		if (_kickIn < 0)
			return;
		// Counts down once per frame; at zero it kicks, then stays at -1 so the kick happens only
		// once.
		if (_kickIn-- > 0)
			return;
		Kick();
	}

	/// <summary>
	/// Measures the rig and adds its bodies; false when it gives none.
	/// </summary>
	private bool Build(Skeleton3D skeleton, float totalMass)
	{
		// Capsule and Sphere are static and add their joint specs through this thread-static
		// field.
		Specs = _jointSpecs;
		int count = skeleton.GetBoneCount();
		var infos = new BoneInfo[count];
		for (int index = 0; index < count; index++)
			infos[index] = new BoneInfo { Index = index, Parent = skeleton.GetBoneParent(index), GlobalRest = skeleton.GetBoneGlobalRest(index) };

		Vector3 min = new(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
		for (int index = 0; index < count; index++)
		{
			if (infos[index].Parent >= 0)
				infos[infos[index].Parent].Children.Add(index);
			min = min.Min(infos[index].GlobalRest.Origin);
			max = max.Max(infos[index].GlobalRest.Origin);
		}
		Vector3 size = max - min;
		float rigSize = Mathf.Max(size.X, Mathf.Max(size.Y, size.Z));
		// All bones at one point give no size to scale bodies from.
		if (rigSize <= 1e-5f)
			return false;
		float minSegment = rigSize * MinSegmentFraction;

		// Rig sizes are in skeleton units; the bodies are scaled into the world by the
		// skeleton's own scale.
		Transform3D scaledSkeleton = skeleton.GlobalTransform;
		// Y scale alone is used, so non-uniform skeleton scale is not honoured by the bodies.
		float skeletonScale = scaledSkeleton.Basis.Scale.Y;

		if (Trace)
		{
			for (int index = 0; index < Math.Min(count, 6); index++)
				GD.Print($"RAGDOLL bone {skeleton.GetBoneName(index)} parent={infos[index].Parent} global-rest scale {infos[index].GlobalRest.Basis.Scale.Snapped(Vector3.One * 0.001f)} " +
					$"local-rest scale {skeleton.GetBoneRest(index).Basis.Scale.Snapped(Vector3.One * 0.001f)} " +
					$"pose scale {skeleton.GetBoneGlobalPose(index).Basis.Scale.Snapped(Vector3.One * 0.001f)}");
			GD.Print($"RAGDOLL rig size {rigSize:0.###} (skeleton units), skeleton global scale {skeleton.GlobalTransform.Basis.Scale.Snapped(Vector3.One * 0.001f)}, world size ~{rigSize * skeleton.GlobalTransform.Basis.Scale.Y:0.00} m");
		}

		// The rest tree under the root with most descendants is the body; bones under any
		// other root are detached.
		for (int index = 0; index < count; index++)
			if (infos[index].Parent < 0)
				CountDescendants(infos, index);
		// Ties keep the lower-indexed root.
		int body = -1;
		for (int index = 0; index < count; index++)
			if (infos[index].Parent < 0 && (body < 0 || infos[index].Descendants > infos[body].Descendants))
				body = index;
		for (int index = 0; index < count; index++)
		{
			int walk = index;
			while (infos[walk].Parent >= 0)
				walk = infos[walk].Parent;
			infos[index].Detached = walk != body;
		}
		foreach (BoneInfo info in infos)
		{
			if (info.Children.Count == 0)
			{
				// A tip aims at a detached root just ahead along its own axis, if there is one.
				if (!info.Detached && info.Parent >= 0)
				{
					Vector3 tip = info.GlobalRest.Origin;
					Vector3 axis = info.GlobalRest.Basis.Y.Normalized();
					// Only detached roots closer than 30% of the rig and within about 37° of the
					// tip's Y axis can be aimed at.
					float best = rigSize * 0.3f;
					foreach (BoneInfo other in infos)
						if (other.Detached && other.Parent < 0)
						{
							Vector3 toBone = other.GlobalRest.Origin - tip;
							if (toBone.Length() < best && toBone.Length() > 1e-5f && axis.Dot(toBone.Normalized()) > 0.8f)
							{
								best = toBone.Length();
								info.Target = other.Index;
								info.Segment = best;
							}
						}
				}
				continue;
			}
			Vector3 origin = info.GlobalRest.Origin;
			Vector3 parentAxis = info.Parent >= 0 ? origin - infos[info.Parent].GlobalRest.Origin : Vector3.Zero;
			float bestScore = float.MinValue;
			foreach (int childIndex in info.Children)
			{
				Vector3 toChild = infos[childIndex].GlobalRest.Origin - origin;
				float length = toChild.Length();
				if (length <= 1e-5f)
					continue;
				// Progress along the parent axis wins first: a spine bone continues the
				// spine's own line above the shoulders, which sit to one side, and a thigh
				// continues the pelvis straight down. A bone with no parent axis takes the
				// child carrying most bones.
				float score = parentAxis.LengthSquared() > 1e-8f
					? parentAxis.Normalized().Dot(toChild / length) + length / rigSize
					: infos[childIndex].Descendants;
				if (score > bestScore)
				{
					bestScore = score;
					info.Target = childIndex;
					info.Segment = length;
				}
			}
		}

		// Roots that branch at most once, detached bones and digits get no body; the rest
		// need a link of a minimum length.
		foreach (BoneInfo info in infos)
		{
			string lower = skeleton.GetBoneName(info.Index).ToLowerInvariant();
			int relatives = 0;
			foreach (int child in info.Children)
				relatives += infos[child].Descendants > 0 ? 1 : 0;
			// A root with at most one child carrying bones is passed through; the pelvis search
			// below may undo this for the pelvis.
			if ((info.Parent < 0 && relatives <= 1) || info.Detached || IsDigit(lower))
				info.Excluded = true;
			else if (info.Target >= 0 && info.Segment >= minSegment)
				info.Physical = true;
		}
		// The pelvis: descend from the body's root while a single child carries the rest of
		// the skeleton. Where several children carry bones, it stays and links to the largest.
		BoneInfo pelvis = infos[body];
		while (true)
		{
			BoneInfo carrier = null;
			int carriers = 0;
			foreach (int child in pelvis.Children)
				if (infos[child].Descendants > 0)
				{
					carriers++;
					carrier = carrier is null || infos[child].Descendants > carrier.Descendants ? infos[child] : carrier;
				}
			// Stops at the first bone with two or more carriers that is not excluded, such as hips
			// splitting into legs and spine.
			if (carrier is null || carriers >= 2 && !pelvis.Excluded)
			{
				if (carrier is null)
					break;
				pelvis.Target = carrier.Index;
				pelvis.Segment = pelvis.GlobalRest.Origin.DistanceTo(carrier.GlobalRest.Origin);
				break;
			}
			pelvis = carrier;
		}
		// The pelvis always gets a body when it has a target, even if it was excluded above.
		pelvis.Excluded = false;
		pelvis.Physical = pelvis.Target >= 0;
		_pelvis = pelvis.Index;

		// A torso or neck body between two of its kind folds into the one above, which then
		// reaches on to the next; shallowest bones first.
		var byDepth = new List<BoneInfo>(infos);
		// Shallowest first, so each merge extends the body above before its own child is checked.
		byDepth.Sort((a, b) => Depth(infos, a.Index).CompareTo(Depth(infos, b.Index)));
		foreach (BoneInfo info in byDepth)
		{
			if (!info.Physical)
				continue;
			Role role = Classify(skeleton.GetBoneName(info.Index), info, infos);
			if (role is not (Role.Torso or Role.Neck))
				continue;
			BoneInfo above = null;
			for (int walk = info.Parent; walk >= 0 && above is null; walk = infos[walk].Parent)
				above = infos[walk].Physical ? infos[walk] : null;
			if (above is not null
				&& Classify(skeleton.GetBoneName(above.Index), above, infos) == role
				&& Classify(skeleton.GetBoneName(info.Target), infos[info.Target], infos) == role)
			{
				info.Physical = false;
				above.Target = info.Target;
				above.Segment = above.GlobalRest.Origin.DistanceTo(infos[info.Target].GlobalRest.Origin);
			}
		}

		// A shoulder or clavicle that leads on to another body joins the body above it.
		foreach (BoneInfo info in infos)
		{
			string lower = skeleton.GetBoneName(info.Index).ToLowerInvariant();
			// The pelvis is kept even when named like a shoulder.
			if (info.Physical && info.Index != pelvis.Index && info.Target >= 0 && infos[info.Target].Physical
				&& (lower.Contains("shoulder") || lower.Contains("clavicle")))
			{
				info.Physical = false;
			}
		}

		if (Trace)
		{
			foreach (BoneInfo info in infos)
				GD.Print($"RAGDOLL build {skeleton.GetBoneName(info.Index)}: parent {(info.Parent >= 0 ? skeleton.GetBoneName(info.Parent) : "-")}, "
					+ $"target {(info.Target >= 0 ? skeleton.GetBoneName(info.Target) : "-")} {info.Segment / rigSize:0.000} of rig, physical {info.Physical}, excluded {info.Excluded}, detached {info.Detached}");
		}
		// Capsule radius follows the link's length, widened for bones that branch three ways
		// or more.
		foreach (BoneInfo info in infos)
		{
			if (!info.Physical)
				continue;
			float minWidth = 0f;
			foreach (int child in info.Children)
				minWidth = Mathf.Max(minWidth, infos[child].GlobalRest.Origin.DistanceTo(info.GlobalRest.Origin));
			info.Length = info.Segment;
			// For example a 0.5-unit link in a 2-unit rig gives 0.11, inside 0.03..0.22.
			info.Radius = Mathf.Clamp(
				Mathf.Max(info.Segment * 0.22f, info.Children.Count >= 3 ? minWidth * 0.45f : 0f),
				rigSize * 0.015f,
				rigSize * 0.11f);
		}

		foreach (BoneInfo info in infos)
		{
			// A body's target that gets no body of its own becomes a leaf sphere, sized by
			// its children.
			if (info.Physical && info.Target >= 0)
			{
				BoneInfo parent = infos[info.Target];
				// Excluded targets such as digits stay without a body.
				if (!parent.Physical && !parent.Excluded)
				{
					float minWidth = 0f;
					foreach (int child in parent.Children)
						minWidth = Mathf.Max(minWidth, infos[child].GlobalRest.Origin.DistanceTo(parent.GlobalRest.Origin));
					parent.Leaf = true;
					parent.Radius = Mathf.Clamp(
						Mathf.Max(minWidth * 0.6f, info.Segment * 0.35f),
						rigSize * 0.02f,
						rigSize * 0.06f);
				}
			}
		}

		// Mass is shared by the square root of each body's volume, within half to 1.6 times
		// the average.
		var parts = new List<string>();
		float volumeSum = 0f;
		int ragdolls = 0;
		foreach (BoneInfo info in infos)
			volumeSum += Mathf.Sqrt(Volume(info));
		foreach (BoneInfo info in infos)
			ragdolls += (info.Physical || info.Leaf) ? 1 : 0;
		if (volumeSum <= 0f)
			return false;
		foreach (BoneInfo info in infos)
		{
			if (!info.Physical && !info.Leaf)
				continue;
			Role role = Classify(skeleton.GetBoneName(info.Index), info, infos);
			Hinge? hinge = !info.Physical ? null : PlanHinge(skeleton, info, infos, role);
			PhysicalBone3D bone = info.Physical
				? Capsule(skeleton, info, infos[info.Target], role, hinge, skeletonScale)
				: Sphere(skeleton, info, infos[info.Parent], role, skeletonScale);
			parts.Add($"{skeleton.GetBoneName(info.Index)}={role}");
			// ragdolls is at least one here, since this body is counted.
			float average = totalMass / ragdolls;
			bone.Mass = Mathf.Clamp(
				totalMass * Mathf.Sqrt(Volume(info)) / volumeSum,
				average * 0.5f,
				average * 1.6f);
			AddChild(bone);
			_bones.Add(bone);
		}
		FindHeldAndDetached(infos);
		string detail = $"{count} bones, {_bones.Count} bodies, {_held.Count} held at rest";
		// Keyed on first bone name and counts, so the same rig logs once per run.
		if (Logged.Add(skeleton.GetBoneName(0) + detail))
			GD.Print($"[ragdoll] {skeleton.GetOwner()?.Name ?? skeleton.Name}: {detail}: {string.Join(", ", parts)}"
				+ (_detached.Count > 0 ? "; follows " + string.Join(", ", _detached.ConvertAll(d => skeleton.GetBoneName(d.Bone) + "->" + skeleton.GetBoneName(d.Parent))) : string.Empty));
		// Bodies of one ragdoll never collide with each other; only joints hold them together.
		for (int first = 0; first < _bones.Count; first++)
			for (int second = first + 1; second < _bones.Count; second++)
				_bones[first].AddCollisionExceptionWith(_bones[second]);
		return _bones.Count > 0;
	}

	/// <summary>
	/// Sorts the bones hanging under bodies: a bone with a body is jointed, one without but with
	/// a body further down is held, and each detached root follows the body whose link passes
	/// nearest to it.
	/// </summary>
	private void FindHeldAndDetached(BoneInfo[] infos)
	{
		var bodies = new HashSet<int>();
		foreach (PhysicalBone3D bone in _bones)
			bodies.Add(bone.GetBoneId());
		var hasBody = new bool[infos.Length];
		// Marks every ancestor of a body; stops early at one already marked, since its ancestors
		// are too.
		foreach (int body in bodies)
			for (int anchor = infos[body].Parent; anchor >= 0 && !hasBody[anchor]; anchor = infos[anchor].Parent)
				hasBody[anchor] = true;

		for (int index = 0; index < infos.Length; index++)
		{
			bool joins = false;
			for (int anchor = infos[index].Parent; anchor >= 0 && !joins; anchor = infos[anchor].Parent)
				joins = bodies.Contains(anchor);
			if (!joins)
				continue;
			if (bodies.Contains(index))
				_jointed.Add(index);
			else if (hasBody[index])
				_held.Add(index);
		}

		foreach (BoneInfo relative in infos)
		{
			if (!relative.Detached || relative.Parent >= 0)
				continue;
			Vector3 origin = relative.GlobalRest.Origin;
			float best = float.MaxValue;
			int near = -1;
			foreach (int anchor in bodies)
			{
				Vector3 at = infos[anchor].GlobalRest.Origin;
				Vector3 span = (infos[anchor].Target >= 0 ? infos[infos[anchor].Target].GlobalRest.Origin : at) - at;
				// Projects the root onto the body's link, clamped to its ends, and picks the
				// nearest point.
				float progress = span.LengthSquared() > 1e-10f ? Mathf.Clamp((origin - at).Dot(span) / span.LengthSquared(), 0f, 1f) : 0f;
				float distance = origin.DistanceTo(at + span * progress);
				if (distance < best)
				{
					best = distance;
					near = anchor;
				}
			}
			if (near >= 0)
				_detached.Add((relative.Index, near));
		}
	}

	private static bool IsDigit(string lowerName)
	{
		// Plain substring match: any name containing these words counts as a digit.
		return lowerName.Contains("thumb") || lowerName.Contains("index") || lowerName.Contains("middle")
			|| lowerName.Contains("ring") || lowerName.Contains("pinky") || lowerName.Contains("little")
			|| lowerName.Contains("toe") || lowerName.Contains("finger");
	}

	private static int Depth(BoneInfo[] infos, int index)
	{
		int depth = 0;
		for (int walk = infos[index].Parent; walk >= 0; walk = infos[walk].Parent)
			depth++;
		return depth;
	}

	private static int CountDescendants(BoneInfo[] infos, int index)
	{
		int size = 0;
		foreach (int child in infos[index].Children)
			size += CountDescendants(infos, child) + 1;
		infos[index].Descendants = size;
		return size;
	}

	private static float Volume(BoneInfo info)
	{
		if (info.Physical)
			return Mathf.Pi * info.Radius * info.Radius * Mathf.Max(info.Length, info.Radius * 2f);
		return info.Leaf ? 4f / 3f * Mathf.Pi * info.Radius * info.Radius * info.Radius : 0f;
	}

	/// <summary>
	/// Joint behaviour per body, from the bone's name, or from its branching when the name
	/// says nothing.
	/// </summary>
	private static Role Classify(string rawName, BoneInfo info, BoneInfo[] infos)
	{
		// Separators are stripped so upper_leg, upper.leg and UpperLeg match the same word.
		string name = rawName.ToLowerInvariant().Replace("_", string.Empty).Replace(".", string.Empty);
		bool Has(params string[] parts)
		{
			foreach (string part in parts)
				if (name.Contains(part))
					return true;
			return false;
		}
		// Order matters: lower-limb words win before hand or leg words, and head before neck.
		if (Has("lowerleg", "legslower", "shin", "calf", "knee", "leglower", "crus"))
			return Role.Knee;
		if (Has("lowerarm", "forearm", "elbow", "armlower"))
			return Role.Elbow;
		if (Has("tail"))
			return Role.Tail;
		if (Has("hand", "foot", "toe", "wrist", "ankle", "hoof", "paw"))
			return Role.Extremity;
		if (Has("head"))
			return Role.Head;
		if (Has("neck"))
			return Role.Neck;
		if (Has("upperleg", "thigh", "upperarm", "shoulder", "clavicle"))
			return Role.UpperLimb;
		if (Has("hip", "pelvis", "spine", "chest", "torso", "abdomen"))
			return Role.Torso;
		// Untagged: branching and root bones are torso, leaf spheres extremities.
		if (info.Children.Count >= 3 || info.Parent < 0)
			return Role.Torso;
		return info.Leaf ? Role.Extremity : Role.Other;
	}

	private static PhysicalBone3D Capsule(Skeleton3D skeleton, BoneInfo info, BoneInfo target, Role role, Hinge? hinge, float metres)
	{
		Vector3 local = info.GlobalRest.AffineInverse() * target.GlobalRest.Origin;
		// Half the link in the bone's own rest frame; the body centre sits here.
		float half = local.Length() * 0.5f;
		Basis look = LookDown(local);
		Vector3 limb = info.GlobalRest.Origin.DirectionTo(target.GlobalRest.Origin);
		PhysicalBone3D bone = NewBone(skeleton, info, look, half, role, hinge, limb, metres);
		// Capsule shapes run along Y; turn them onto the body's Z axis.
		bone.AddChild(new CollisionShape3D
		{
			Shape = new CapsuleShape3D
			{
				Radius = info.Radius * metres,
				Height = Mathf.Max(half * 2f, info.Radius * 2f) * metres,
			},
			Transform = new Transform3D(new Basis(Vector3.Right, Vector3.Back, Vector3.Down), Vector3.Zero),
		});
		return bone;
	}

	private static PhysicalBone3D Sphere(Skeleton3D skeleton, BoneInfo info, BoneInfo parent, Role role, float metres)
	{
		Vector3 limb = parent.GlobalRest.Origin.DirectionTo(info.GlobalRest.Origin);
		Vector3 local = info.GlobalRest.Basis.Inverse() * limb;
		if (local.LengthSquared() < 1e-8f)
			local = Vector3.Up;
		// A leaf sphere faces away from its parent, one diameter long.
		local = local.Normalized() * info.Radius * 2f;
		PhysicalBone3D bone = NewBone(skeleton, info, LookDown(local), local.Length() * 0.5f, role, null, limb, metres);
		bone.AddChild(new CollisionShape3D
		{
			Shape = new SphereShape3D { Radius = info.Radius * metres },
		});
		return bone;
	}

	private static Basis LookDown(Vector3 direction)
	{
		// Near-vertical directions swap the up hint, since LookingAt fails with parallel vectors.
		Vector3 up = Mathf.Abs(direction.Normalized().Dot(Vector3.Up)) > 0.98f ? Vector3.Back : Vector3.Up;
		return Basis.LookingAt(direction, up);
	}

	private static bool IsLimb(Role role)
	{
		return role is Role.UpperLimb or Role.Knee or Role.Elbow or Role.Other;
	}

	/// <summary>
	/// A hinge for a limb already bent at rest, folding further the way it bends; knees and
	/// elbows with no measurable bend fold toward a fixed rig direction. Null for a cone joint.
	/// </summary>
	private static Hinge? PlanHinge(Skeleton3D skeleton, BoneInfo info, BoneInfo[] infos, Role role)
	{
		BoneInfo parent = null;
		for (int walk = info.Parent; walk >= 0 && parent is null; walk = infos[walk].Parent)
			parent = infos[walk].Physical ? infos[walk] : null;
		if (parent is null || info.Target < 0)
			return null;
		Role parentRole = Classify(skeleton.GetBoneName(parent.Index), parent, infos);
		Vector3 inbound = parent.GlobalRest.Origin.DirectionTo(info.GlobalRest.Origin);
		Vector3 outbound = info.GlobalRest.Origin.DirectionTo(infos[info.Target].GlobalRest.Origin);
		float bend = Mathf.RadToDeg(inbound.AngleTo(outbound));
		// The part of the inbound direction not along the outbound link, reversed: the side the
		// limb already bends toward.
		Vector3 fold = outbound * outbound.Dot(inbound) - inbound;
		if (bend >= 20f && IsLimb(parentRole) && fold.LengthSquared() > 1e-6f)
		{
			if (IsLimb(role))
				return new Hinge(fold.Normalized(), -(bend * 0.5f) - 4f, Mathf.Max(150f - bend, 20f));
			if (role == Role.Extremity && bend >= 45f)
				return new Hinge(fold.Normalized(), -40f, 25f);
		}
		if (role is Role.Knee or Role.Elbow)
			return new Hinge(role == Role.Knee ? -RigForward : RigForward, -4f, role == Role.Knee ? 135f : 140f);
		return null;
	}

	private static PhysicalBone3D NewBone(Skeleton3D skeleton, BoneInfo info, Basis look, float half, Role role, Hinge? hinge, Vector3 limb, float metres)
	{
		var bone = new PhysicalBone3D
		{
			Name = "Physical_" + skeleton.GetBoneName(info.Index),
			BodyOffset = new Transform3D(look, look * new Vector3(0f, 0f, -half * metres)),
			CollisionLayer = RagdollLayer,
			CollisionMask = RagdollMask,
			Friction = 0.9f,
			Bounce = 0f,
			LinearDamp = 0.1f,
			AngularDamp = 1.5f,
			CanSleep = true,
		};
		bone.Set("bone_name", skeleton.GetBoneName(info.Index));
		Vector3 forward = Vector3.Forward;
		if (hinge is { } plan)
		{
			// The hinge axis is square to the limb and the fold, in the body's own frame.
			Vector3 fold = plan.Fold;
			// Projects the fold square to the limb; if it lies along the limb, Up projected stands
			// in.
			fold -= limb * limb.Dot(fold);
			if (fold.LengthSquared() < 0.0001f)
				fold = Vector3.Up - limb * limb.Dot(Vector3.Up);
			Vector3 axis = limb.Cross(fold.Normalized());
			Basis bodyBasis = info.GlobalRest.Basis.Orthonormalized() * look;
			Vector3 localAxis = (bodyBasis.Inverse() * axis).Normalized();
			// The joint sits at the far end of the body, at its rest position on the parent side.
			bone.JointOffset = new Transform3D(Frame(forward, localAxis), new Vector3(0f, 0f, half * metres));
			bone.JointType = PhysicalBone3D.JointTypeEnum.Hinge;
			ApplyLimits(bone, role, plan.Lower, plan.Upper, 0f, true);
			Specs?.Add(bone, (role, localAxis, plan.Lower, plan.Upper, 0f));
			return bone;
		}
		float swing = ConeSpans(role).Swing;
		Vector3 side = Mathf.Abs(forward.Dot(Vector3.Right)) > 0.9f ? Vector3.Up : Vector3.Right;
		bone.JointOffset = new Transform3D(Frame(forward, side), new Vector3(0f, 0f, half * metres));
		bone.JointType = PhysicalBone3D.JointTypeEnum.Cone;
		Specs?.Add(bone, (role, Vector3.Zero, 0f, 0f, swing));
		ApplyLimits(bone, role, 0f, 0f, swing, false);
		return bone;
	}

	/// <summary>Cone joint swing and twist spans per role, in degrees.</summary>
	private static (float Swing, float Twist) ConeSpans(Role role)
	{
		return role switch
		{
			Role.Torso => (30f, 25f),
			Role.Neck => (40f, 35f),
			Role.Head => (25f, 20f),
			Role.UpperLimb => (65f, 40f),
			Role.Extremity => (30f, 10f),
			Role.Tail => (55f, 25f),
			_ => (35f, 25f),
		};
	}

	private static void ApplyLimits(PhysicalBone3D bone, Role role, float lower, float upper, float swing, bool hinge)
	{
		if (hinge)
		{
			// The joint measures its angle opposite to the planned fold.
			bone.Set("joint_constraints/angular_limit_enabled", true);
			bone.Set("joint_constraints/angular_limit_lower", -upper);
			bone.Set("joint_constraints/angular_limit_upper", -lower);
			return;
		}
		bone.Set("joint_constraints/swing_span", swing);
		bone.Set("joint_constraints/twist_span", ConeSpans(role).Twist);
	}

	/// <summary>
	/// A right-handed basis with <paramref name="x"/> as its X axis and Z as near
	/// <paramref name="z"/> as square to it allows.
	/// </summary>
	private static Basis Frame(Vector3 x, Vector3 z)
	{
		x = x.Normalized();
		// Removes the X component from Z before normalising; Z parallel to X leaves no valid
		// frame.
		z = (z - x * x.Dot(z)).Normalized();
		Vector3 y = z.Cross(x);
		return new Basis(x, y, z);
	}

	private enum Role
	{
		Torso,
		Neck,
		Head,
		UpperLimb,
		Knee,
		Elbow,
		Extremity,
		Tail,
		Other,
	}

	/// <summary>
	/// Shortest link, as a share of the rig size, that gets a body.
	/// </summary>
	private const float MinSegmentFraction = 0.045f;

	/// <summary>
	/// Cap on the hit speed a kick passes on.
	/// </summary>
	private const float MaxKickSpeed = 12f;

	/// <summary>
	/// Sets every body moving with the carried velocity and the hit, and pushes the body
	/// nearest the hit point harder.
	/// </summary>
	private void Kick()
	{
		if (_bones.Count == 0)
			return;
		// Hit speed is capped, and a unit shot direction is kept only for a meaningful hit.
		float recoil = Mathf.Min(_pendingHitVelocity.Length(), MaxKickSpeed);
		Vector3 shot = recoil > 0.01f ? _pendingHitVelocity.Normalized() : Vector3.Zero;
		// Along the shot the body moves at no less than a share of the hit speed.
		float push = Mathf.Max(_pendingVelocity.Dot(shot), recoil * 0.55f);
		Vector3 vertical = _pendingVelocity - shot * _pendingVelocity.Dot(shot);
		Vector3 velocity = vertical + shot * push;
		// A small lift with the hit.
		velocity += Vector3.Up * Mathf.Min(recoil * 0.18f, 1.5f);
		PhysicalBone3D first = null;
		float nearest = float.MaxValue;
		foreach (PhysicalBone3D bone in _bones)
		{
			bone.ApplyCentralImpulse(velocity * bone.Mass);
			float distance = bone.GlobalPosition.DistanceSquaredTo(_pendingHitPoint);
			if (distance < nearest)
			{
				nearest = distance;
				first = bone;
			}
		}
		if (first is not null && recoil > 0.01f)
			first.ApplyImpulse(shot * Mathf.Min(recoil, MaxKickSpeed) * first.Mass, (_pendingHitPoint - first.GlobalPosition).LimitLength(0.5f));
	}

	/// <summary>
	/// A planned fold: the direction the bend opens toward and its limits in degrees.
	/// </summary>
	private readonly record struct Hinge(Vector3 Fold, float Lower, float Upper);

	private sealed class BoneInfo
	{
		public int Index;
		public int Parent;
		public Transform3D GlobalRest;
		public int Descendants;
		public float Segment;
		public bool Physical;
		public bool Leaf;
		public bool Excluded;
		public bool Detached;
		public float Radius;
		public float Length;
		public readonly List<int> Children = new();
		public int Target = -1;
	}
}
