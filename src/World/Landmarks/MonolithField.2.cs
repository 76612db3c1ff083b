using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Roots;

namespace Zalteno.Core.World.Landmarks;

/// <summary>
/// Streams the monolith landmarks and the root vents around the players, gives each monolith a
/// collision body, and pulses the seam glow. Attuned monoliths and vents turn from amber to cyan.
/// </summary>
public sealed partial class MonolithField : Node3D
{
	public const string NodeName = "Monoliths";

	private const float RestreamDistance = 120f;
	private const float PulseSeconds = 4f;
	// The attuned seam runs the same pulse lifted by 1.3: 2.08 -> 6.76.
	private const float PulseLow = 1.6f;
	private const float PulseHigh = 5.2f;

	private const string ModelPath = "res://Assets/Landmarks/monolith/monolith.glb";
	private const string SeamMaterial = "monolith_seam";

	private readonly Dictionary<long, Node3D> _standing = new();
	private readonly List<MonolithPlacement> _scratch = new();
	private readonly List<Vector3> _anchors = new();
	private readonly List<Vector3> _lastAnchors = new();
	private readonly Dictionary<long, MeshInstance3D> _vents = new();

	private PackedScene _model;
	private StandardMaterial3D _seam;
	private StandardMaterial3D _seamAttuned;

	private static StandardMaterial3D _ventAmber;
	private static StandardMaterial3D _ventCyan;
	private static StandardMaterial3D _ventStone;

	// How many monoliths were attuned the last time the seams were dressed. Dressing walks every
	// standing monolith and vent, so it runs only when this changes.
	private int _dressedFor;
	private float _clock;
	private bool _ventsStreamed;

	public static MonolithField Current { get; private set; }

	/// <summary>The local player.</summary>
	public Node3D Target { get; set; }

	public int StandingCount => _standing.Count;

	public override void _Ready()
	{
		// The most recently readied field becomes Current.
		Current = this;
		if (ResourceLoader.Exists(ModelPath))
		{
			_model = ResourceLoader.Load<PackedScene>(ModelPath, cacheMode: ResourceLoader.CacheMode.Reuse);
		}
		else
		{
			GD.PrintErr($"[monoliths] no model at '{ModelPath}'; the pads will stand empty.");
		}
	}

	public override void _ExitTree()
	{
		// Only the field that is Current clears it, so a newer field is not unset when an older
		// one leaves.
		if (Current == this)
		{
			Current = null;
		}
	}

	/// <summary>
	/// Collects the global positions the sites stream around: the local player first, then every
	/// other player under the session's players root that is inside the tree.
	/// </summary>
	private void CollectAnchors()
	{
		_anchors.Clear();
		var local = Target;
		if (local != null && GodotObject.IsInstanceValid(local))
		{
			_anchors.Add(local.GlobalPosition);
		}
		var players = RootField.Current?.Session.PlayersRoot;
		if (players != null)
		{
			foreach (var child in players.GetChildren())
			{
				if (child is Node3D node && node != local && node.IsInsideTree())
				{
					_anchors.Add(node.GlobalPosition);
				}
			}
		}
	}

	public override void _Process(double delta)
	{
		CollectAnchors();
		// With no anchors there is nothing to stream around, so the pulse and the dressing pass
		// also wait.
		if (_anchors.Count == 0)
		{
			return;
		}
		// The pulse runs only while there is a valid local player.
		if (Target is { } local && GodotObject.IsInstanceValid(local))
		{
			Pulse((float)delta);
		}

		int attuned = RootField.Current?.AttunedCount ?? 0;
		// New monoliths and vents are dressed when placed, so this pass only catches attunement
		// changes on ones already standing.
		if (attuned != _dressedFor)
		{
			_dressedFor = attuned;
			foreach (var (bits, body) in _standing)
			{
				DressSeam(body, new MonolithId(bits));
			}
			foreach (var (bits, glow) in _vents)
			{
				DressVent(glow, new MonolithId(bits));
			}
		}
		// Restream once the root network exists and the vents have not been streamed yet, when the
		// number of anchors changes, or when any anchor has moved 120 m since the last restream.
		var streamAll = !_ventsStreamed && RootField.Current?.Network != null;
		// Anchors are compared by index. This holds while the local player stays first and the
		// other players keep their child order.
		if (_anchors.Count != _lastAnchors.Count)
		{
			streamAll = true;
		}
		else
		{
			for (int i = 0; i < _anchors.Count && !streamAll; i++)
			{
				// Squared distances skip the square root: 120 m becomes 14400.
				streamAll = _anchors[i].DistanceSquaredTo(_lastAnchors[i]) >= RestreamDistance * RestreamDistance;
			}
		}
		if (!streamAll)
		{
			return;
		}
		_lastAnchors.Clear();
		_lastAnchors.AddRange(_anchors);
		Restream(_anchors);
	}

	/// <summary>
	/// Streams the monoliths within 3 km of a single point.
	/// </summary>
	public void Restream(Vector3 around)
	{
		Restream(new[] { around });
	}

	/// <summary>
	/// Streams the monoliths within 3 km of any anchor, each site once, and frees those no anchor
	/// reaches any more. The vents stream around the first anchor.
	/// </summary>
	public void Restream(IReadOnlyList<Vector3> anchors)
	{
		// Without the model, vents are not streamed either, because the vent pass runs only past
		// this check.
		if (_model == null || WorldRuntime.Current is not { } runtime || anchors.Count == 0)
		{
			return;
		}
		// Vents follow only the first anchor, which is the local player whenever one is valid.
		RestreamVents(anchors[0]);
		_scratch.Clear();
		// Several anchors can reach the same site, so each packed id is placed once.
		var seen = new HashSet<long>();
		var near = new List<MonolithPlacement>();
		foreach (var anchor in anchors)
		{
			near.Clear();
			MonolithSites.Near(runtime.Field, anchor.X, anchor.Z, 3000f, runtime.HeightAt, near);
			foreach (var placement in near)
			{
				if (seen.Add(placement.Id.Packed))
				{
					_scratch.Add(placement);
				}
			}
		}

		var live = new HashSet<long>();
		foreach (var placement in _scratch)
		{
			live.Add(placement.Id.Packed);
			if (_standing.ContainsKey(placement.Id.Packed))
			{
				continue;
			}
			var node = (Node3D)_model.Instantiate();
			node.Name = placement.Id.ToString();
			node.Position = placement.Position;
			node.Rotation = new Vector3(0f, placement.Yaw, 0f);
			AddChild(node);
			_standing[placement.Id.Packed] = node;
			Solidify(node);
			// The seam material comes from the first model placed and is the one Pulse animates.
			// Surfaces without an override draw the mesh's own material, so every monolith pulses
			// with it.
			_seam ??= FindSeam(node);
			DressSeam(node, placement.Id);
		}

		// Stale ids are gathered first because the dictionary cannot be changed while it is
		// enumerated.
		List<long> gone = null;
		foreach (var (bits, _) in _standing)
		{
			if (!live.Contains(bits))
			{
				(gone ??= new List<long>()).Add(bits);
			}
		}
		if (gone == null)
		{
			return;
		}
		foreach (var bits in gone)
		{
			// QueueFree takes effect at frame end. The id leaves the map now, so a later restream
			// places a fresh node.
			_standing[bits].QueueFree();
			_standing.Remove(bits);
		}
	}

	/// <summary>
	/// Streams a vent over every deep root node within 3 km of a point, and frees the vents that
	/// fall outside it.
	/// </summary>
	private void RestreamVents(Vector3 around)
	{
		var network = RootField.Current?.Network;
		if (network == null)
		{
			return;
		}
		EnsureVentMaterials();
		_ventsStreamed = true;
		var live = new HashSet<long>();
		foreach (var node in network.Nodes)
		{
			if (!node.IsDeep)
			{
				continue;
			}
			var dx = node.Position.X - around.X;
			var dz = node.Position.Z - around.Z;
			// Only horizontal distance counts, and height is ignored. 3 km squared is 9,000,000.
			if (dx * dx + dz * dz > 3000f * 3000f)
			{
				continue;
			}
			live.Add(node.Id.Packed);
			if (_vents.ContainsKey(node.Id.Packed))
			{
				continue;
			}
			// The stone ring, the glow and the light share one node, so freeing the glow's parent
			// removes the whole vent.
			var row = new Node3D { Name = $"Vent{node.Id}", Position = node.Position };
			row.AddChild(new MeshInstance3D
			{
				Mesh = new TorusMesh { InnerRadius = 1f, OuterRadius = PulseLow },
				MaterialOverride = _ventStone,
				Position = new Vector3(0f, 0.15f, 0f),
			});
			// DressVent swaps the glow's material between the shared amber and cyan with attunement.
			var glow = new MeshInstance3D
			{
				Mesh = new CylinderMesh { TopRadius = 1f, BottomRadius = 1f, Height = 0.05f },
				Position = new Vector3(0f, 0.12f, 0f),
				CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
			};
			row.AddChild(glow);
			row.AddChild(new OmniLight3D
			{
				LightColor = new Color(0.25f, 0.85f, 0.95f),
				LightEnergy = 0.9f,
				OmniRange = 7f,
				Position = new Vector3(0f, 0.8f, 0f),
			});
			AddChild(row);
			_vents[node.Id.Packed] = glow;
			DressVent(glow, node.Id);
		}
		List<long> stale = null;
		foreach (var bits in _vents.Keys)
		{
			if (!live.Contains(bits))
			{
				(stale ??= new List<long>()).Add(bits);
			}
		}
		if (stale == null)
		{
			return;
		}
		foreach (var bits in stale)
		{
			if (_vents.Remove(bits, out var glow))
			{
				// The glow's parent is the vent row, so this frees the ring, glow and light
				// together.
				glow.GetParent()?.QueueFree();
			}
		}
	}

	private static void DressVent(MeshInstance3D glow, MonolithId id)
	{
		// A missing root field counts as not attuned, so the vent stays amber.
		glow.MaterialOverride = RootField.Current?.IsAttuned(id) == true ? _ventCyan : _ventAmber;
	}

	/// <summary>
	/// Builds the shared vent materials once, so dressing assigns a shared reference instead of
	/// allocating per vent.
	/// </summary>
	private static void EnsureVentMaterials()
	{
		_ventStone ??= new StandardMaterial3D
		{
			AlbedoColor = new Color(0.1f, 0.1f, 0.12f),
			Roughness = 0.9f,
		};
		_ventAmber ??= new StandardMaterial3D
		{
			AlbedoColor = new Color(0.95f, 0.6f, 0.15f),
			EmissionEnabled = true,
			Emission = new Color(0.95f, 0.6f, 0.15f),
			EmissionEnergyMultiplier = PulseLow,
		};
		_ventCyan ??= new StandardMaterial3D
		{
			AlbedoColor = new Color(0.25f, 0.85f, 0.95f),
			EmissionEnabled = true,
			Emission = new Color(0.25f, 0.85f, 0.95f),
			EmissionEnergyMultiplier = 3f,
		};
	}

	/// <summary>
	/// Pulses the shared seam material, and its attuned copy, on one cycle of PulseSeconds.
	/// </summary>
	private void Pulse(float delta)
	{
		if (_seam == null)
		{
			return;
		}
		// PosMod keeps the clock in [0, 4) however long the frame, so the cosine phase never
		// drifts or grows without bound.
		_clock = Mathf.PosMod(_clock + delta, PulseSeconds);
		// A 0-to-1 wave: 0 s gives 0 (energy 1.6), 1 s gives 0.5 (3.4), 2 s gives 1 (5.2), and 4 s
		// comes back to 1.6.
		var wave = (1f - Mathf.Cos(_clock / PulseSeconds * Mathf.Tau)) / 2f;
		_seam.EmissionEnergyMultiplier = Mathf.Lerp(PulseLow, PulseHigh, wave);
		if (_seamAttuned != null)
		{
			// The same pulse, lifted by 1.3.
			_seamAttuned.EmissionEnergyMultiplier = Mathf.Lerp(PulseLow * 1.3f, PulseHigh * 1.3f, wave);
		}
	}

	public static void Solidify(Node node)
	{
		// Once a mesh instance gets a body, its own children are not searched, so meshes nested
		// under a mesh get no collision.
		if (node is MeshInstance3D instance && instance.Mesh is { } mesh)
		{
			// Layer 1 with mask 0 lets others collide with the monolith, while the body itself
			// detects nothing.
			var body = new StaticBody3D { Name = "Collision", CollisionLayer = 1, CollisionMask = 0 };
			body.AddChild(new CollisionShape3D { Shape = mesh.CreateTrimeshShape() });
			instance.AddChild(body);
			return;
		}
		foreach (var child in node.GetChildren())
		{
			Solidify(child);
		}
	}

	/// <summary>
	/// Gives an attuned monolith's seam surfaces a cyan copy of the seam material, and clears the
	/// override otherwise.
	/// </summary>
	private void DressSeam(Node3D body, MonolithId id)
	{
		if (_seam == null)
		{
			return;
		}
		var attuned = RootField.Current?.IsAttuned(id) == true;
		if (attuned && _seamAttuned == null)
		{
			// Made once, on the first attuned monolith, and shared by all of them.
			_seamAttuned = (StandardMaterial3D)_seam.Duplicate();
			var cyan = new Color(0.25f, 0.85f, 0.95f);
			_seamAttuned.AlbedoColor = cyan;
			_seamAttuned.Emission = cyan;
		}
		// A null override drops a monolith back to the shared, pulsing amber seam when it is no
		// longer attuned.
		OverrideSeam(body, attuned ? _seamAttuned : null);
	}

	/// <summary>
	/// Overrides every surface whose material name holds the seam's, in the node and all its
	/// children.
	/// </summary>
	private static void OverrideSeam(Node node, Material material)
	{
		if (node is MeshInstance3D instance && instance.Mesh is { } mesh)
		{
			for (int surface = 0; surface < mesh.GetSurfaceCount(); surface++)
			{
				// Matching is by material name, case-insensitive, so any surface whose material
				// name contains the seam name is recoloured.
				if (mesh.SurfaceGetMaterial(surface) is StandardMaterial3D bound
					&& bound.ResourceName.Contains(SeamMaterial, System.StringComparison.OrdinalIgnoreCase))
				{
					instance.SetSurfaceOverrideMaterial(surface, material);
				}
			}
		}
		foreach (var child in node.GetChildren())
		{
			OverrideSeam(child, material);
		}
	}

	/// <summary>
	/// A depth-first search that returns the first matching surface material, or null if the model
	/// has none. In that case pulsing and dressing stay off.
	/// </summary>
	private static StandardMaterial3D FindSeam(Node node)
	{
		if (node is MeshInstance3D instance && instance.Mesh is { } mesh)
		{
			for (int surface = 0; surface < mesh.GetSurfaceCount(); surface++)
			{
				if (mesh.SurfaceGetMaterial(surface) is StandardMaterial3D material
					&& material.ResourceName.Contains(SeamMaterial, System.StringComparison.OrdinalIgnoreCase))
				{
					return material;
				}
			}
		}
		foreach (var child in node.GetChildren())
		{
			if (FindSeam(child) is { } found)
			{
				return found;
			}
		}
		return null;
	}
}
