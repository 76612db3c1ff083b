using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Actor.Body;
using Zalteno.Core.World.Roots;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.World.Landmarks;

/// <summary>
/// The stones in the ground, standing exactly where the sites place them. They stream in a ring of 3,000 m
/// round every anchor (the local play head and each remote player), and go once no anchor's ring holds them.
/// Each carries its own collision, and its seam pulses amber, or cyan once its root node is attuned.</summary>
public sealed partial class MonolithField : Node3D
{
    public const string NodeName = "Monoliths";

    private readonly Dictionary<long, Node3D>     _standing = [];
    /// <summary>
    /// Reused on every pass: the placements from all rings, with duplicates removed.
    /// </summary>
    private readonly List<MonolithPlacement>      _scratch  = [];
    private readonly List<Vector3>                _anchors     = [];
    private readonly List<Vector3>                _lastAnchors = [];

    /// <summary>How far any anchor must move, or the anchor count change, before the ring is streamed again.
    /// A stone that is still in the ring keeps its node (so keeps its collider).</summary>
    private const float RestreamDistance = 120f;

    /// <summary>The attunement pulse: one cycle every `PulseSeconds`, with the seam's emission energy eased
    /// between `PulseLow` and `PulseHigh` (the attuned seam uses the same pair raised by 1.3).</summary>
    private const float PulseSeconds = 4f;
    private const float PulseLow     = 1.6f;

    private const float PulseHigh = 5.2f;

    /// <summary>The authored model, and the name its seam surface's material carries.</summary>
    private const string ModelPath  = "res://Assets/Landmarks/monolith/monolith.glb";
    private const string SeamMaterial = "monolith_seam";

    private PackedScene       _model;
    private StandardMaterial3D _seam;
    private StandardMaterial3D _seamAttuned;
    /// <summary>
    /// Starts at 0, so with nothing attuned the first step redresses nothing.
    /// </summary>
    private int               _dressedFor;   // the attuned count it was dressed for, so a change redresses them

    /// <summary>The towers, one per deep root node within the ring around the first anchor, amber until the
    /// node is attuned and cyan after. Keyed by the node's packed id; the value is the tower's glow disc.</summary>
    private readonly Dictionary<long, MeshInstance3D> _vents = [];

    private float _clock;          // seconds into the cycle, across every stone on the field
    private bool  _ventsStreamed;

    /// <summary>
    /// Static, so every field shares the same three tower materials, made once.
    /// </summary>
    private static StandardMaterial3D _ventAmber;
    private static StandardMaterial3D _ventCyan;
    private static StandardMaterial3D _ventStone;

    /// <summary>The field this stands in, or null before it has entered the tree.</summary>
    public static MonolithField Current { get; private set; }

    /// <summary>Where this streams around, and what keeps the pulse going. A head that is not a valid
    /// instance is not a position to stand stones at.</summary>
    public Node3D Target { get; set; }

    /// <summary>How many are standing and in the tree right now.</summary>
    public int StandingCount
    {
        get { return _standing.Count; }
    }

    public override void _Ready()
    {
        // Published before the pads exist: streaming is armed from `_Process`, on the first step there is
        // an anchor at all.
        Current = this;
        // Checked first so a missing model logs once. After that, _model stays null and Restream
        // does nothing.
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
        // The static must not hold a dead field.
        if (Current == this)
        {
            // Cleared only if it is still this, so a newer field is not unset.
            Current = null;
        }
    }

    /// <summary>The anchors each ring streams around: the play head if there is one, then every other body
    /// under the session's players root. The target is not counted twice.</summary>
    private void CollectAnchors()
    {
        _anchors.Clear();
        if (Target != null && GodotObject.IsInstanceValid(Target))
        {
            _anchors.Add(Target.GlobalPosition);
        }

        if (RootField.Current?.Session.PlayersRoot is { } players)
        {
            foreach (Node child in players.GetChildren())
            {
                // The target is skipped here because it was already added first. Bodies outside
                // the tree have no global position to read.
                if (child is Node3D body && body != Target && body.IsInsideTree())
                {
                    _anchors.Add(body.GlobalPosition);
                }
            }
        }
    }

    public override void _Process(double delta)
    {
        CollectAnchors();
        if (_anchors.Count == 0)
        {
            // With no anchor nothing pulses or streams, and whatever stands stays.
            return;                                                // no eye on the scene: nothing to see them
        }

        if (Target != null && GodotObject.IsInstanceValid(Target))
        {
            // The pulse needs a valid target. Remote players alone keep the stones standing, but
            // the seam holds its last energy.
            Pulse((float)delta);
        }

        // The dress follows the net: a root attuned glows cyan where it stands.
        int count = RootField.Current?.AttunedCount ?? 0;
        // Only the count is compared. Each new stone is dressed as it is placed, so a redress is
        // only needed when attunement changes.
        if (count != _dressedFor)
        {
            _dressedFor = count;
            foreach (var (packed, body) in _standing)
            {
                DressSeam(body, new MonolithId(packed));
            }

            foreach (var (packed, glow) in _vents)
            {
                DressVent(glow, new MonolithId(packed));
            }
        }

        // Towers appear once the network exists, even when no anchor has moved far enough to restream.
        bool reVent = !_ventsStreamed && RootField.Current?.Network != null;
        // A player joining or leaving forces a pass.
        if (_anchors.Count != _lastAnchors.Count)
        {
            reVent = true;
        }
        else
        {
            for (int i = 0; i < _anchors.Count && !reVent; i++)
            {
                // Anchors are compared index by index, so CollectAnchors must keep its order.
                // Squared: 120 m is 14,400.
                reVent = _anchors[i].DistanceSquaredTo(_lastAnchors[i]) >= RestreamDistance * RestreamDistance;
            }
        }

        if (!reVent)
        {
            return;
        }

        // Recorded before Restream, so an early return still counts as having streamed from here.
        _lastAnchors.Clear();
        _lastAnchors.AddRange(_anchors);
        Restream(_anchors);
    }

    /// <summary>The single-anchor form, for a caller or a test that names the one place it wants the ring around.</summary>
    public void Restream(Vector3 around)
    {
        Restream(new[] { around });
    }

    /// <summary>Everything within 3,000 m of any of these comes in, and anything else this field put in
    /// the scene goes.</summary>
    public void Restream(IReadOnlyList<Vector3> anchors)
    {
        // With no model the tower pass is skipped too, because it runs after this check.
        if (_model == null || WorldRuntime.Current is not { } world || anchors.Count == 0)
        {
            return;
        }

        // Towers stream only around the first anchor, which is the target whenever it is valid.
        // Stones stream around every anchor.
        RestreamVents(anchors[0]);

        _scratch.Clear();
        // A stone in two rings is kept once, under its packed id.
        var seen = new HashSet<long>();
        // Each anchor asks for the whole radius itself. A stone in two rings is collected once.
        var scratch = new List<MonolithPlacement>();
        foreach (Vector3 anchor in anchors)
        {
            scratch.Clear();
            MonolithSites.Near(world.Field, anchor.X, anchor.Z, 3000f, world.HeightAt, scratch);
            foreach (MonolithPlacement placement in scratch)
            {
                if (seen.Add(placement.Id.Packed))
                {
                    _scratch.Add(placement);
                }
            }
        }

        var keep = new HashSet<long>();
        foreach (MonolithPlacement placement in _scratch)
        {
            keep.Add(placement.Id.Packed);
            if (_standing.ContainsKey(placement.Id.Packed))
            {
                continue;
            }

            Node3D node = _model.Instantiate<Node3D>();
            node.Name     = placement.Id.ToString();
            node.Position = placement.Position;
            node.Rotation = new Vector3(0f, placement.Yaw, 0f);
            AddChild(node);
            _standing[placement.Id.Packed] = node;

            Solidify(node);        // a stone you cannot bump into is not a monolith, it is a picture of one
            // Taken from the first stone placed and kept for good. Pulse changes only this one
            // material, so every stone without an override breathes in step.
            _seam ??= FindSeam(node);
            // Dressed on arrival, so a new stone is right without waiting for the count to change.
            DressSeam(node, placement.Id);
            // Under the wet: a hard surface. Skipped headless: a mesh is a GPU resource.
            if (!LaunchOptions.Headless)
            {
                WorldWetLook.RegisterTree(node, WetLook.SurfaceKind.Hard, true);
            }
        }

        // Anything outside every ring goes.
        List<long> gone = null;
        // Removing from a dictionary while enumerating it throws, so keys are gathered first.
        // QueueFree lets the node go at the end of the frame.
        foreach (var (packed, node) in _standing)
        {
            if (!keep.Contains(packed))
            {
                (gone ??= []).Add(packed);
                node.QueueFree();
            }
        }

        if (gone == null)
        {
            return;
        }

        foreach (long packed in gone)
        {
            _standing.Remove(packed);
        }
    }

    /// <summary>Towers for every deep node of the network within the ring around `around`; towers whose node
    /// has left the ring go.</summary>
    private void RestreamVents(Vector3 around)
    {
        RootNetwork network = RootField.Current?.Network;
        if (network == null)
        {
            return;
        }

        EnsureVentMaterials();
        _ventsStreamed = true;
        const float Stream = 3000f;    // the ring's radius: one radius for stones and towers both

        List<long> gone = null;

        var seen = new HashSet<long>();
        foreach (RootNode node in network.Nodes)
        {
            if (!node.IsDeep)
            {
                continue;
            }

            float dx = node.Position.X - around.X;
            float dz = node.Position.Z - around.Z;
            // Only horizontal distance counts. 3,000 m squared is 9,000,000.
            if (dx * dx + dz * dz > Stream * Stream)
            {
                continue;
            }

            // Towers already standing are marked as seen too, so they survive the sweep below.
            seen.Add(node.Id.Packed);
            if (_vents.ContainsKey(node.Id.Packed))
            {
                continue;
            }

            var anchor = new Node3D { Name = $"Vent{node.Id}", Position = node.Position };

            // The socket: a dark stone torus where the node leaves the ground, with the glow disc inside it.
            var socket = new MeshInstance3D
            {
                Mesh = new TorusMesh { InnerRadius = 1, OuterRadius = 1.6f },
                MaterialOverride = _ventStone,
                Position = new Vector3(0, 0.15f, 0),
            };
            anchor.AddChild(socket);

            if (!LaunchOptions.Headless)
            {
                WorldWetLook.Register(socket, WetLook.SurfaceKind.Hard);
            }

            MeshInstance3D glow = new MeshInstance3D
            {
                Mesh = new CylinderMesh { TopRadius = 1, BottomRadius = 1, Height = 0.05f },
                Position = new Vector3(0, 0.12f, 0),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            anchor.AddChild(glow);
            anchor.AddChild(new OmniLight3D                        // a tower in the dark is part of the map: small light, short range
            {
                LightColor  = new Color(0.25f, 0.85f, 0.95f, 1f),
                LightEnergy = 0.9f,
                OmniRange   = 7f,
                Position    = new Vector3(0, 0.8f, 0),
            });

            AddChild(anchor);

            // The glow disc is stored; its parent is the tower root, which is what removal frees.
            _vents[node.Id.Packed] = glow;
            DressVent(glow, node.Id);
        }

        // Same reason: gather first, then remove after the loop.
        foreach (long packed in _vents.Keys)
        {
            if (!seen.Contains(packed))
            {
                (gone ??= []).Add(packed);
            }
        }

        if (gone == null)
        {
            return;
        }

        foreach (long packed in gone)
        {
            if (_vents.Remove(packed, out MeshInstance3D tower))
            {
                // Freeing the parent takes the socket, the glow and the light with it.
                tower.GetParent()?.QueueFree();
            }
        }
    }

    /// <summary>The tower's colour tracks the attunement: amber, then cyan once its node is attuned.</summary>
    private static void DressVent(MeshInstance3D glow, MonolithId id)
    {
        // `??` binds tighter than `?:`, so this reads (IsAttuned ?? false) ? cyan : amber; with no
        // root field every tower is amber.
        glow.MaterialOverride = RootField.Current?.IsAttuned(id) ?? false ? _ventCyan : _ventAmber;
    }

    private static void EnsureVentMaterials()
    {
        _ventStone ??= new StandardMaterial3D
        {
            AlbedoColor = new Color(0.10f, 0.10f, 0.12f),
            Roughness   = 0.9f,
        };
        // Tower glows are fixed: amber sits at PulseLow, cyan at 3, and neither one pulses.
        _ventAmber ??= new StandardMaterial3D                  // the unattuned amber
        {
            AlbedoColor                = new Color(0.95f, 0.60f, 0.15f),
            EmissionEnabled            = true,
            Emission                   = new Color(0.95f, 0.60f, 0.15f),
            EmissionEnergyMultiplier   = PulseLow,
        };
        _ventCyan  ??= new StandardMaterial3D                  // the attuned state
        {
            AlbedoColor                = new Color(0.25f, 0.85f, 0.95f),
            EmissionEnabled            = true,
            Emission                   = new Color(0.25f, 0.85f, 0.95f),
            EmissionEnergyMultiplier   = 3f,
        };
    }

    /// <summary>The breath, and the only work this field does while it stands. One shared cosine lifts the
    /// seam's emission between its floor and its peak. The attuned material holds its own (brighter) pair.</summary>
    private void Pulse(float delta)
    {
        if (_seam == null)
        {
            return;
        }

        // PosMod keeps the clock in [0, PulseSeconds) and stops it growing without bound.
        _clock = Mathf.PosMod(_clock + delta, PulseSeconds);
        // t runs 0 → 1 → 0 over the cycle: 0 s gives 1.6, 1 s gives 3.4, 2 s gives 5.2, 4 s is
        // back at 1.6.
        float t = (float)((1.0 - Mathf.Cos(_clock / PulseSeconds * Mathf.Tau)) * 0.5);   // 0..1, eased, no snap
        _seam.EmissionEnergyMultiplier = Mathf.Lerp(PulseLow, PulseHigh, t);

        // Attuned range: 1.6 × 1.3 = 2.08 up to 5.2 × 1.3 = 6.76, on the same t.
        if (_seamAttuned != null)
        {
            // The attunement pulse, in cyan, from the same breath: the same pair raised by 1.3.
            _seamAttuned.EmissionEnergyMultiplier = Mathf.Lerp(PulseLow * 1.3f, PulseHigh * 1.3f, t);
        }
    }

    /// <summary>The unattuned stones keep the model's own seam material; the attuned ones get a cyan
    /// duplicate of it, made once and shared.</summary>
    private void DressSeam(Node3D body, MonolithId id)
    {
        if (_seam == null)
        {
            return;
        }

        bool attuned = RootField.Current?.IsAttuned(id) ?? false;
        if (attuned && _seamAttuned == null)
        {
            // Made lazily on the first attuned stone, then shared by all attuned stones. It keeps
            // the seam's other settings and only changes colour.
            _seamAttuned = (StandardMaterial3D)_seam.Duplicate();
            var cyan = new Color(0.25f, 0.85f, 0.95f);
            _seamAttuned.AlbedoColor = cyan;
            _seamAttuned.Emission    = cyan;
        }

        // Null clears the override and puts back the model's own amber seam.
        OverrideSeam(body, attuned ? _seamAttuned : null);
    }

    private static void OverrideSeam(Node node, Material material)
    {
        if (node is MeshInstance3D mesh && mesh.Mesh is { } source)
        {
            for (int i = 0; i < source.GetSurfaceCount(); i++)
            {
                // Every surface whose material name holds the seam name, in every mesh below, is
                // overridden, not just the first.
                if (source.SurfaceGetMaterial(i) is StandardMaterial3D surface
                    && surface.ResourceName.Contains(SeamMaterial, StringComparison.OrdinalIgnoreCase))
                {
                    mesh.SetSurfaceOverrideMaterial(i, material);
                }
            }
        }

        foreach (Node child in node.GetChildren())
        {
            OverrideSeam(child, material);
        }
    }

    /// <summary>A collider for every mesh in there, off the mesh itself, so what stands is what a body
    /// runs into.</summary>
    public static void Solidify(Node node)
    {
        // A mesh's own children are not visited: the collider is made once per mesh branch.
        if (node is MeshInstance3D { Mesh: { } mesh })
        {
            var body = new StaticBody3D
            {
                Name           = "Collision",
                CollisionLayer = 1u,
                CollisionMask  = 0,
            };
            // A trimesh shape follows the mesh exactly and is concave, which suits a body that
            // never moves.
            body.AddChild(new CollisionShape3D { Shape = mesh.CreateTrimeshShape() });
            node.AddChild(body);
            return;
        }

        foreach (Node child in node.GetChildren())
        {
            Solidify(child);
        }
    }

    /// <summary>The authored model's seam material: the first surface material whose name holds
    /// `SeamMaterial`, or null.</summary>
    private static StandardMaterial3D FindSeam(Node node)
    {
        if (node is MeshInstance3D { Mesh: { } mesh })
        {
            for (int i = 0; i < mesh.GetSurfaceCount(); i++)
            {
                if (mesh.SurfaceGetMaterial(i) is StandardMaterial3D material
                    && material.ResourceName.Contains(SeamMaterial, StringComparison.OrdinalIgnoreCase))
                {
                    return material;
                }
            }
        }

        foreach (Node child in node.GetChildren())
        {
            if (FindSeam(child) is { } found)
            {
                return found;
            }
        }

        return null;
    }
}
