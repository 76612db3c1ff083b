using Godot;

namespace Zalteno.Core.Actor.Player;

/// <summary>
/// A wrist-watch the body wears, riding the live skeleton.
///
/// Built procedurally: a strap around the left forearm and a watch face on
/// the back of the wrist, both parented to a <see cref="BoneAttachment3D"/>
/// on LeftLowerArm so they follow the forearm. On the local player the face
/// boots and flickers with the HUD; on anyone else it rests at a steady glow.
/// It hides when a sleeve covers the wrist.
/// </summary>
public sealed partial class WristLink : Node3D
{
	private CylinderMesh _strap;
	private Node3D _watch;
	private MeshInstance3D _caseBody;
	private StandardMaterial3D _emitter;
	private Skeleton3D _skeleton;
	private int _forearm;
	private Vector3 _axis;
	private Vector3 _dorsal;
	private float _forearmLength;
	private float _width;
	private double _time;
	private double _coverTimer;
	private ulong _outfitSignature;

	public PlayerController Wearer { get; set; }
	public float Radius { get; private set; }

	private bool Local
	{
		get
		{
			var wearer = Wearer;
			// The face animates only for a wearer that is present, simulated and still a live
			// object.
			return wearer != null && wearer.Simulated && GodotObject.IsInstanceValid(wearer);
		}
	}

	/// <summary>Where the watch sits along the forearm, as a share of its
	/// length from the elbow toward the hand.</summary>
	private const float Along = 0.93f;
	private static readonly Color Glow = new(0.42f, 0.86f, 0.92f, 1f);
	private const float RestingGlow = 1.3f;
	private const double CoverCheckSeconds = 0.5;

	/// <summary>
	/// Builds a watch on the skeleton's left forearm for the given wearer.
	/// Null when the rig has no forearm or hand bone, or the hand sits on
	/// the elbow.
	/// </summary>
	public static WristLink Attach(Skeleton3D skeleton, PlayerController wearer)
	{
		int forearm = skeleton.FindBone("LeftLowerArm");
		int hand = skeleton.FindBone("LeftHand");
		if (forearm < 0 || hand < 0)
			return null;

		// The forearm's long axis runs from the elbow to the hand's rest
		// position.
		Vector3 wrist = skeleton.GetBoneRest(hand).Origin;
		float len = wrist.Length();
		if (len <= 0.0001f) return null;
		// This is a unit vector from the elbow toward the hand, in the forearm bone's local space.
		Vector3 axis = wrist / len;

		// The back of the wrist: up, taken into the bone's rest frame and
		// made square to the axis.
		Vector3 across = skeleton.GetBoneGlobalRest(forearm).Basis
			.Orthonormalized().Inverse() * Vector3.Up;
		// This removes the part of up that lies along the axis, leaving a direction square to the
		// forearm.
		across = (across - axis * across.Dot(axis)).Normalized();

		var attach = new BoneAttachment3D
		{
			Name = "WristLinkAttachment",
			BoneName = "LeftLowerArm",
		};
		// The attachment goes on the skeleton first so the watch is placed relative to the forearm
		// bone.
		skeleton.AddChild(attach);

		var link = new WristLink
		{
			Name = "WristLink",
			Wearer = wearer,
			_skeleton = skeleton,
			_forearm = forearm,
			_axis = axis,
			_dorsal = across,
			_forearmLength = len,
		};
		attach.AddChild(link);
		link.Build();
		return link;
	}

	private void Build()
	{
		// Frame on the arm: `axis` runs along the forearm, `dorsal` out of
		// the back of the wrist, `tangent` around it. Every part below is
		// placed in terms of these.
		Vector3 along = _axis * _forearmLength * Along;
		Vector3 tangent = _axis.Cross(_dorsal).Normalized();
		// The basis columns are tangent, axis and dorsal, so local Y runs along the forearm, which
		// is the cylinder strap's height axis. Local Z points out of the back of the wrist, which
		// is where the watch face looks.
		Transform = new Transform3D(new Basis(tangent, _axis, _dorsal), along);

		// Proportions scale off the limb so short and tall bodies wear the
		// same watch.
		float span = _forearmLength / 0.26f;
		_width = 0.022f * span;

		var band = new StandardMaterial3D
		{
			AlbedoColor = new Color(0.035f, 0.037f, 0.04f, 1f), Roughness = 0.8f,
		};
		var onSteel = new StandardMaterial3D
		{
			AlbedoColor = new Color(0.16f, 0.17f, 0.18f, 1f),
			Metallic = 0.85f, Roughness = 0.32f,
		};
		var onGlass = new StandardMaterial3D
		{
			AlbedoColor = new Color(0.01f, 0.012f, 0.014f, 1f),
			Metallic = 0.2f, Roughness = 0.08f,
		};
		_emitter = new StandardMaterial3D
		{
			AlbedoColor = new Color(0.02f, 0.05f, 0.055f, 1f),
			EmissionEnabled = true,
			Emission = Glow,
			EmissionTexture = FaceTexture(),
			EmissionEnergyMultiplier = RestingGlow,
			Roughness = 0.1f,
		};

		_strap = new CylinderMesh
		{
			Height = _width,
			RadialSegments = 20,
			Rings = 1,
		};
		AddChild(new MeshInstance3D
		{
			Name = "Strap",
			Mesh = _strap,
			MaterialOverride = band,
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
		});

		// The watch sits on the back of the wrist; Fit pushes it out past
		// the strap.
		_watch = new Node3D { Name = "Watch" };
		AddChild(_watch);

		// Heavier case proportions: a chunkier rectangular body, not
		// the slim round smartwatch.
		float t = 0.011f * span;
		_caseBody = Part(_watch, new BoxMesh
		{
			Size = new Vector3(0.040f * span, 0.044f * span, t),
		}, onSteel, Vector3.Zero);
		// Short lugs top and bottom, set back behind the face so they
		// read as the bezel's edge, not a second strap.
		foreach (float side in new[] { -1f, 1f })
		{
			Part(_watch, new BoxMesh
			{
				Size = new Vector3(0.026f * span, 0.008f * span, t * 0.6f),
			}, onSteel, new Vector3(0f, side * (0.025f * span), -t * 0.15f));
		}
		// A flat black bezel against the screen's glow.
		Part(_watch, new BoxMesh
		{
			Size = new Vector3(0.036f * span, 0.040f * span, 0.0015f * span),
		}, onGlass, new Vector3(0f, 0f, t * 0.5f + 0.0006f * span));
		// The face itself, its own emitter proud of the bezel.
		Part(_watch, new PlaneMesh
		{
			Size = new Vector2(0.031f * span, 0.035f * span),
			Orientation = PlaneMesh.OrientationEnum.Z,
		}, _emitter, new Vector3(0f, 0f, t * 0.5f + 0.0016f * span));
		// A crown at the side, so it reads as a watch and not a disc.
		Part(_watch, new CylinderMesh
		{
			TopRadius = 0.0028f * span, BottomRadius = 0.0028f * span,
			Height = 0.004f * span, RadialSegments = 10,
		}, onSteel, new Vector3(0.0215f * span, 0.004f * span, 0f),
			new Basis(Vector3.Back, Mathf.Pi * 0.5f));
		// This must run after the parts exist, because Fit reads the case mesh depth from
		// _caseBody.
		Fit(Measure());
	}

	private static MeshInstance3D Part(
		Node3D parent, Mesh mesh, Material material, Vector3 at,
		Basis? turn = null)
	{
		var node = new MeshInstance3D
		{
			Mesh = mesh,
			MaterialOverride = material,
			Transform = new Transform3D(turn ?? Basis.Identity, at),
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
		};
		parent.AddChild(node);
		return node;
	}

	/// <summary>
	/// The face's glow mask: a bright ring near the rim, a soft spot in the
	/// middle and short hour ticks on a ring inside the bezel.
	/// </summary>
	private static ImageTexture FaceTexture()
	{
		const int n = 64;
		var img = Image.CreateEmpty(n, n, false, Image.Format.Rgba8);
		for (int y = 0; y < n; y++)
			for (int x = 0; x < n; x++)
			{
				// Sampling at pixel centres puts u and v in (-0.5, 0.5) with 0 at the middle of
				// the texture.
				float u = (x + 0.5f) / n - 0.5f;
				float v = (y + 0.5f) / n - 0.5f;
				float d = Mathf.Sqrt(u * u + v * v);
				// Bezel: a band near the outer edge.
				float bezel = Mathf.Clamp(1f - Mathf.Abs(d - 0.38f) / 0.035f, 0f, 1f);
				// Screen: a soft spot in the centre.
				float screen = Mathf.Clamp(1f - d / 0.07f, 0f, 1f);
				// Hour ticks: a short mark every thirty degrees on a ring
				// inside the bezel.
				float twelve = Mathf.Abs(d - 0.30f) < 0.03f
						&& Mathf.PosMod(Mathf.Atan2(v, u) + 0.13f, Mathf.Pi / 6f) < 0.26f ? 0.7f : 0f;
				// The 0.06 floor keeps the unlit face faintly glowing.
				float lit = Mathf.Max(Mathf.Max(bezel, screen), twelve) + 0.06f;
				img.SetPixel(x, y, new Color(lit, lit, lit, 1f));
			}
		return ImageTexture.CreateFromImage(img);
	}

	/// <summary>
	/// Size the strap to the wrist radius from <see cref="Measure"/> and
	/// push the case out past it.
	/// </summary>
	private void Fit(float radius)
	{
		Radius = radius;
		if (_strap != null)
		{
			// 4% over the measured radius keeps the strap surface just outside the skin.
			_strap.TopRadius = radius * 1.04f;
			_strap.BottomRadius = radius * 1.04f;
		}
		if (_watch != null)
		{
			// Proud of this wrist, not of the widest arm in the game.
			var box = _caseBody.Mesh as BoxMesh;
			if (box != null)
				_watch.Position = new Vector3(0f, 0f, radius * 1.04f + box.Size.Z * 0.45f);
		}
	}

	/// <summary>
	/// The character's body skin. A rig named "<c>&lt;Name&gt;Rig</c>" holds
	/// its skinned body as a child of the skeleton named "<c>&lt;Name&gt;</c>".
	/// Null when there is no such node, or it has no mesh or no skin.
	/// </summary>
	private MeshInstance3D BodySkin()
	{
		string rig = _skeleton.GetParent()?.Name ?? string.Empty;
		string mesh = rig.EndsWith("Rig", System.StringComparison.Ordinal)
				? rig[..^3] : rig;
		var skin = _skeleton.GetNodeOrNull<MeshInstance3D>(mesh);
		return skin != null && skin.Mesh != null && skin.Skin != null ? skin : null;
	}

	/// <summary>
	/// Drop the watch when clothing covers the wrist: any other visible
	/// skinned mesh under the rig, neither the body skin nor the watch
	/// itself, with enough vertices over the strap band hides it.
	/// </summary>
	private void HideUnderSleeves(double delta)
	{
		_coverTimer -= delta;
		if (_coverTimer > 0) return;
		// _coverTimer starts at 0, so the first frame checks at once and later checks run at most
		// every CoverCheckSeconds.
		_coverTimer = CoverCheckSeconds;

		// Gather the candidate covers and a signature of which they are.
		var bodySkin = BodySkin();
		// A skeleton with no parent is searched on its own.
		Node rig = _skeleton.GetParent() ?? (Node)_skeleton;
		var covers = new System.Collections.Generic.List<MeshInstance3D>();
		ulong signature = 17;
		foreach (Node node in rig.FindChildren("*", "MeshInstance3D", true, false))
		{
			if (node is not MeshInstance3D mesh) continue;
			if (mesh.Mesh == null || mesh.Skin == null || mesh == bodySkin) continue;
			// IsAncestorOf skips the watch's own meshes, which live under the rig too.
			if (!mesh.Visible || IsAncestorOf(mesh)) continue;
			covers.Add(mesh);
			// This is an order-sensitive rolling hash of instance ids, and ulong arithmetic wraps
			// on overflow. The same meshes found in a different order give a new signature and so
			// a recount.
			signature = signature * 31 + mesh.GetInstanceId();
		}

		// The answer is stable while the outfit stands, so a recount is only
		// done when the set of meshes changes.
		if (signature == _outfitSignature) return;
		_outfitSignature = signature;

		bool any = false;
		foreach (var mesh in covers)
			any |= Around(mesh) >= 6;
		Visible = !any;
	}

	/// <summary>
	/// How many vertices of <paramref name="mesh"/> sit over the watch band,
	/// in bone-local terms: within the strap's width along the forearm's
	/// axis and within half a forearm round it.
	/// </summary>
	private int Around(MeshInstance3D mesh)
	{
		// A mesh with no bind for this forearm counts zero, so it can never hide the watch.
		if (!TryBindPose(mesh.Skin, out Transform3D toBone)) return 0;
		float centre = _forearmLength * Along;
		float cap = _forearmLength * 0.5f;
		int count = 0;
		for (int s = 0; s < mesh.Mesh.GetSurfaceCount(); s++)
		{
			var arrays = mesh.Mesh.SurfaceGetArrays(s);
			var positions = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
			// The positions are already copied out, so the surface array can be freed before the
			// loop.
			arrays.Dispose();
			foreach (Vector3 v in positions)
			{
				Vector3 local = toBone * v;
				float along = local.Dot(_axis);
				// Only vertices inside the strap's width along the forearm count. Anything half a
				// forearm or more off the axis is left out as not sleeve.
				if (Mathf.Abs(along - centre) > _width * 0.5f) continue;
				if ((local - _axis * along).Length() < cap) count++;
			}
		}
		return count;
	}

	/// <summary>
	/// Fit the strap to the wrist the watch is actually worn on: the widest
	/// reach round the axis of the body skin's vertices under the band,
	/// ignoring anything half a forearm out. Falls back to a fixed share of
	/// the forearm when nothing is found.
	/// </summary>
	private float Measure()
	{
		float centre = _forearmLength * Along;
		// The band is sampled a little wider than half the strap, by 1% of the forearm, so a
		// sparse mesh still has vertices in range.
		float reach = _width * 0.5f + _forearmLength * 0.01f;
		// Reject anything measured half a forearm away from the bone:
		// that is the torso, not the wrist resting against it.
		float cap = _forearmLength * 0.5f;
		float best = 0f;

		if (BodySkin() is MeshInstance3D bodySkin &&
				TryBindPose(bodySkin.Skin, out Transform3D toBone))
		{
			for (int s = 0; s < bodySkin.Mesh.GetSurfaceCount(); s++)
			{
				var arrays = bodySkin.Mesh.SurfaceGetArrays(s);
				var positions = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
				arrays.Dispose();
				foreach (Vector3 v in positions)
				{
					Vector3 local = toBone * v;
					float along = local.Dot(_axis);
					if (Mathf.Abs(along - centre) > reach) continue;
					float around = (local - _axis * along).Length();
					if (around < cap && around > best) best = around;
				}
			}
		}

		// Nothing under the band falls back to 13% of the forearm. For a 0.26 forearm that is
		// 0.0338.
		if (best <= 0f)
			return _forearmLength * 0.13f;
		// Hug the limb: a touch over the widest under the band; the shell's
		// own depth keeps it off the skin.
		return Mathf.Clamp(best + _forearmLength * 0.012f,
				_forearmLength * 0.08f, cap);
	}

	/// <summary>
	/// The mesh's bind pose for the forearm, matched by bone index or by
	/// bone name. False when the mesh has no bind for this bone.
	/// </summary>
	private bool TryBindPose(Skin skin, out Transform3D toBone)
	{
		string name = _skeleton.GetBoneName(_forearm);
		for (int i = 0; i < skin.GetBindCount(); i++)
			if (skin.GetBindBone(i) == _forearm
					|| skin.GetBindName(i) == (StringName)name)
			{
				toBone = skin.GetBindPose(i);
				return true;
			}
		toBone = Transform3D.Identity;
		return false;
	}

	public override void _Process(double delta)
	{
		// Clothing is checked whether or not the face has an emitter.
		HideUnderSleeves(delta);
		if (_emitter == null) return;

		// The face is the wearer's own state. On another player's body it
		// sits at a steady glow instead.
		if (!Local)
		{
			// The glow is reset every frame, so a wearer that stops being local drops straight
			// back to the steady glow.
			_emitter.EmissionEnergyMultiplier = RestingGlow;
			return;
		}
		_time += delta;

		// The face boots and flickers with the HUD.
		float boot = Zalteno.Core.Client.Hud.HudProjection.LiveBoot;
		float dirty = Zalteno.Core.Client.Hud.HudProjection.LiveGlitch;
		// boot*(1-boot)*4 peaks at 1 when boot is 0.5 and is 0 at both 0 and 1, so the face flares
		// only mid-boot and settles back to RestingGlow. For example, boot 0.5 gives 1.3 + 2 =
		// 3.3, and boot 1 gives 1.3.
		float energy = RestingGlow + 2f * boot * (1f - boot) * 4f;
		// Time is cut into 1/28 s slots and every third slot is dimmed to 15%, so while the HUD
		// glitch is above 0.05 the face stutters about nine times a second.
		if (dirty > 0.05f && (int)(_time * 28) % 3 == 0)
			energy *= 0.15f;
		_emitter.EmissionEnergyMultiplier = energy;
	}
}
