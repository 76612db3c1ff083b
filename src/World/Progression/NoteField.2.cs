using System;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Streaming;

namespace Zalteno.Core.World.Progression;

/// <summary>
/// Streams the lore notes lying near the target into the world as small glowing tablets.
/// </summary>
public sealed partial class NoteField : Node3D {
    /// <summary>Name the field's node goes by in the scene.</summary>
    public const string NodeName = "Notes";
    /// <summary>Radius the notes are streamed within.</summary>
    public const float StreamRadius = 160f;
    private const float RestreamDistance = 20f;
    private static StandardMaterial3D _coverMaterial;
    private static StandardMaterial3D _unopenedGlow;
    private static StandardMaterial3D _readGlow;
    private static BoxMesh _tabletMesh;
    private static BoxMesh _sealMesh;

    /// <summary>The one field in the world, or null between worlds.</summary>
    public static NoteField Current { get; private set; }

    /// <summary>Node whose position decides where the notes stream; usually the player.</summary>
    public Node3D Target { get; set; }

    private readonly Dictionary<long, Node3D> _standing = new();
    private readonly List<NotePlacement> _scratch = new();
    /// <summary>
    /// Starts far away so the first frame with a valid target always streams; the squared distance
    /// overflows to infinity, which never passes the gait check.
    /// </summary>
    private Vector3 _lastStreamAt = new(float.MaxValue, 0f, float.MaxValue);

    /// <summary>Notes currently standing in the world.</summary>
    public int StandingCount => _standing.Count;

    /// <summary>Makes the field reachable and builds the shared meshes.</summary>
    public override void _Ready() {
        Current = this;
        EnsureMeshes();
    }

    /// <summary>Releases the single-field slot.</summary>
    public override void _ExitTree() {
        // Only the field still registered clears the slot, so an older field leaving cannot null
        // out a newer one that set itself in _Ready.
        if (ReferenceEquals(Current, this)) {
            Current = null;
        }
    }

    /// <summary>Re-streams only when the target has walked a stream's gait away.</summary>
    public override void _Process(double delta) {
        var target = Target;
        if (target is null || !GodotObject.IsInstanceValid(target)) {
            return;
        }
        var position = target.GlobalPosition;
        // Squared distances avoid a square root: a 20-unit gait compares against 400.
        if (position.DistanceSquaredTo(_lastStreamAt) < RestreamDistance * RestreamDistance) {
            return;
        }
        // Recorded before the runtime check in Restream, so if no runtime exists the field waits
        // for another 20 units of movement before trying again.
        _lastStreamAt = position;
        Restream(position);
    }

    /// <summary>Spawns the notes in range and frees the ones out of it, the stream/unstream halo.</summary>
    public void Restream(Vector3 around) {
        var runtime = WorldRuntime.Current;
        if (runtime is null) {
            return;
        }
        _scratch.Clear();
        LandmarkNotes.Near(runtime.Field, around.X, around.Z, StreamRadius, runtime.HeightAt, _scratch);
        var keep = new HashSet<long>();
        foreach (var placement in _scratch) {
            keep.Add(placement.Id.Packed);
            // Standing tablets are left as they are, so their read or unread glow is not updated
            // until they leave range and stream back in.
            if (_standing.ContainsKey(placement.Id.Packed)) {
                continue;
            }
            var visual = CreateNoteVisual(placement);
            AddChild(visual);
            StreamFade.In(visual);
            _standing[placement.Id.Packed] = visual;
        }

        // Stays null when nothing left range, so a still target allocates nothing. Removal waits
        // until the enumeration has finished.
        List<long> stale = null;
        foreach (var (id, visual) in _standing) {
            if (keep.Contains(id)) {
                continue;
            }
            (stale ??= new List<long>()).Add(id);
            // Forgotten at once while still fading, so a note that comes back into range gets a
            // fresh visual.
            StreamFade.OutAndFree(visual);
        }
        if (stale is not null) {
            foreach (var id in stale) {
                _standing.Remove(id);
            }
        }
    }

    /// <summary>Nearest note to a point in the xz plane within reach, null if none.</summary>
    public static NotePlacement? Nearest(Vector3 at, float reach = 3.5f) {
        var runtime = WorldRuntime.Current;
        if (runtime is null) {
            return null;
        }
        return LandmarkNotes.Nearest(runtime.Field, at.X, at.Z, reach, runtime.HeightAt);
    }

    private static void EnsureMeshes() {
        // The meshes and materials are static and shared, so they are built by the first field
        // only.
        if (_tabletMesh is not null) {
            return;
        }
        _coverMaterial = new StandardMaterial3D { AlbedoColor = new Color(0.12f, 0.11f, 0.13f), Roughness = 0.85f, Metallic = 0.15f };
        _unopenedGlow = new StandardMaterial3D {
            AlbedoColor = new Color(0.95f, 0.65f, 0.2f),
            EmissionEnabled = true,
            Emission = new Color(0.95f, 0.65f, 0.2f),
            EmissionEnergyMultiplier = 2.4f,
        };
        _readGlow = new StandardMaterial3D {
            AlbedoColor = new Color(0.35f, 0.7f, 0.85f),
            EmissionEnabled = true,
            Emission = new Color(0.35f, 0.7f, 0.85f),
            EmissionEnergyMultiplier = 1f,
        };
        _tabletMesh = new BoxMesh { Size = new Vector3(0.38f, 0.06f, 0.48f) };
        _tabletMesh.Material = _coverMaterial;
        _sealMesh = new BoxMesh { Size = new Vector3(0.12f, 0.03f, 0.24f) };
        _sealMesh.Material = _unopenedGlow;
    }

    private Node3D CreateNoteVisual(NotePlacement placement) {
        var root = new Node3D {
            Name = placement.Id.ToString(),
            Position = placement.Position,
            Rotation = new Vector3(0f, placement.Yaw, 0f),
        };
        var tablet = new MeshInstance3D {
            Mesh = _tabletMesh,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.On,
        };
        root.AddChild(tablet);

        // Read only at creation.
        var discovered = JournalStore.Current.IsNoteDiscovered(placement.NoteIdString);
        var seal = new MeshInstance3D {
            Mesh = _sealMesh,
            Position = new Vector3(0f, 0.04f, 0f),
            MaterialOverride = discovered ? _readGlow : _unopenedGlow,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        root.AddChild(seal);

        var glow = new OmniLight3D {
            LightColor = discovered ? new Color(0.35f, 0.7f, 0.85f) : new Color(0.95f, 0.65f, 0.2f),
            LightEnergy = discovered ? 0.3f : 0.8f,
            OmniRange = 2.5f,
            Position = new Vector3(0f, 0.2f, 0f),
        };
        root.AddChild(glow);
        return root;
    }
}
