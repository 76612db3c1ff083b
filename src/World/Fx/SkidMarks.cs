using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Weather;

namespace Zalteno.Core.World.Fx;

// Skid marks are surface decorations, not tyre contacts.
//
// Each wheel key owns a course: quads laid from the previous accepted sample
// to the current one while the tyre keeps sliding. Courses are only accepted
// within LayRange of the camera.

public sealed partial class SkidMarks : Node3D
{
    public const string NodeName = "SkidMarks";

    private const float Step = 0.35f;
    private const float Lift = 0.04f;
    private const int ChunkQuads = 512;
    private const int ChunkCount = 8;
    private const float LayRange = 160.0f;
    private const int MaxSlots = 128;

    private static readonly StringName ParamHeads = new("heads");

    private static readonly StringName ParamSnowClock = new("snow_clock");

    public static SkidMarks? Current { get; private set; }

    // Per-slot arc-length cursor. Quads store their u origin rather than the
    // cursor itself, so a course of any length keeps its texture aligned.
    // Forgotten slots recycle at once, so the ceiling is about courses in
    // flight, not a cumulative count. Mirrored into the shader parameter only
    // on change.
    private readonly float[] _heads = new float[MaxSlots];
    private int _nextSlot;
    private readonly Stack<int> _freeSlots = new();
    private bool _headsDirty;

    private readonly Dictionary<long, Trail> _trails = new();

    // Round-robin over the chunks. Only the chunk under the write head takes
    // appends, so each rebuilds while it is being filled; the rest are frozen.
    private readonly Chunk[] _chunks = new Chunk[ChunkCount];
    private int _writing;

    private ShaderMaterial? _material;
    private float _now;
    private int _reported;
    private float _reportedAt;

    public override void _Ready()
    {
        Current = this;
        // TopLevel ignores the parent transform, so vertices can be written in world space.
        TopLevel = true;
        _material = new ShaderMaterial { Shader = GD.Load<Shader>("res://Assets/Shaders/Fx/SkidMark.gdshader") };
        for (var i = 0; i < ChunkCount; i++)
        {
            var instance = new MeshInstance3D { Name = $"Chunk{i}", CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, MaterialOverride = _material };
            AddChild(instance);
            _chunks[i] = new Chunk { Instance = instance };
        }
    }

    public override void _ExitTree()
    {
        // Clears Current only if it still points at this node, so a newer instance is not unset.
        if (ReferenceEquals(Current, this))
        {
            Current = null;
        }
    }

    public override void _Process(double delta)
    {
        _now += (float)delta;
        // The snow clock is pushed every frame because snow ageing in the shader depends on it.
        _material?.SetShaderParameter(ParamSnowClock, SnowTracks.Clock);
        if (_headsDirty)
        {
            _headsDirty = false;
            _material?.SetShaderParameter(ParamHeads, _heads);
        }
        foreach (var chunk in _chunks)
        {
            if (chunk.Dirty)
            {
                Rebuild(chunk);
            }
        }
        var total = QuadCount;
        // Logs at most once every 3 seconds, and only when the count has changed.
        if (total != _reported && _now - _reportedAt > 3.0f)
        {
            _reported = total;
            _reportedAt = _now;
            GD.Print($"[skid] {total} mark quad(s) held");
        }
    }

    // contact: where the wheel was on the ground this frame.
    // normal: the surface it met, which tilts the quad cross-slope.
    // width: tyre width.
    // intensity 0..1: scales the surface's mark opacity.
    public void Lay(long key, Vector3 contact, Vector3 normal, float width, in GroundSurface surface, float intensity)
    {
        var trail = TrailFor(key);
        if (trail is null)
        {
            return;
        }
        // Lift raises the mark slightly along the surface normal so it sits above the ground it is
        // drawn on.
        var p = contact + (normal * Lift);
        Advance(trail, p);

        if (!trail.Live)
        {
            // First accepted sample after a gap starts a new record. The
            // gap is not filled by extrapolating a straight line from stale data.
            trail.Centre = p;
            trail.Live = true;
            // Left equal to Right is the marker for a seed sample. The widening step further down
            // relies on it.
            trail.Left = trail.Right = p;
            // Alpha 0 at the seed makes the first quad fade in from its back edge.
            trail.Colour = new Color(surface.Mark, 0.0f);
            return;
        }

        var travelled = p.DistanceTo(trail.Centre);
        // Samples closer than Step are skipped without moving Centre, so the distance keeps
        // growing until a quad is laid.
        if (travelled < Step)
        {
            // Too short a step to lay a quad yet.
            return;
        }
        // More than 4 m in one step, or a point at or beyond LayRange, reseeds the course here
        // without drawing a quad.
        if (travelled > 4.0f || !CloseToCamera(p))
        {
            // A slice too large for one quad, or one too far from the camera,
            // restarts the course from this sample. Drawing the old course
            // through it would display space this mark did not occupy.
            trail.Centre = p;
            trail.Left = trail.Right = p;
            trail.Colour = new Color(surface.Mark, 0.0f);
            return;
        }

        var dir = (p - trail.Centre) / travelled;
        var perpendicular = dir.Cross(normal);
        // Half the tyre width goes to each side. A width of 0.3 gives 0.15 left and right of p.
        var half = perpendicular.Normalized() * (width * 0.5f);
        var outerLeft = p - half;
        var outerRight = p + half;

        var colour = new Color(surface.Mark, Mathf.Clamp(surface.MarkOpacity * intensity, 0.0f, 1.0f));

        // The seed sample of a course has no previous frontier. Start it as its
        // own footprint so the first quad does not bridge back to wherever that
        // wheel happened to be in an earlier, unrelated visit.
        if (trail.Left == trail.Right)
        {
            // Widens the seed point into a footprint across the current direction, using the same
            // half width as the new frontier.
            trail.Left = trail.Centre - half;
            trail.Right = trail.Centre + half;
        }

        var chunk = Writable();
        // The head was already advanced by Advance this call, so it marks the far end of this
        // quad.
        var head = _heads[trail.Slot];
        // Each quad's u runs from tail to head along the course. With head 12.5 and travelled 0.5,
        // it spans u 12.0 to 12.5.
        var tail = head - travelled;

        // Reach carries the slot and how many metres of the course stay
        // visible; on snow the reach is effectively unbounded.
        var snow = surface.Kind == SurfaceKind.Snow && SnowTracks.Current is not null;
        var depth = snow ? SnowTracks.Lying(true, WeatherManager.Instance?.SnowDepth ?? 0.0f) : 0.0f;
        // Reach.x is the slot index, which the shader can use to look up that slot's head among
        // the heads values.
        var reach = new Vector2(trail.Slot, snow ? SnowReach : surface.MarkMetres);

        // When the footprint was laid and how long the snow holds it.
        // Non-snow surfaces leave the start at -1.
        var started = snow ? SnowTracks.Clock : -1.0f;
        var hold = snow ? SnowTracks.Hold(depth) : 1.0f;

        // One quad per sample, from the previous frontier to this one.
        chunk.Vertices.Add(trail.Left); chunk.Vertices.Add(trail.Right); chunk.Vertices.Add(outerRight); chunk.Vertices.Add(outerLeft);
        chunk.Colours.Add(trail.Colour); chunk.Colours.Add(trail.Colour); chunk.Colours.Add(colour); chunk.Colours.Add(colour);
        chunk.Uvs.Add(new Vector2(0.0f, tail)); chunk.Uvs.Add(new Vector2(1.0f, tail)); chunk.Uvs.Add(new Vector2(1.0f, head)); chunk.Uvs.Add(new Vector2(0.0f, head));
        for (var i = 0; i < 4; i++)
        {
            chunk.Reach.Add(reach);
            // Two floats per vertex, the start time and the hold, matching the Age capacity of
            // ChunkQuads × 8 and the RgFloat custom format.
            chunk.Age.Add(started);
            chunk.Age.Add(hold);
        }
        chunk.Dirty = true;

        trail.Centre = p;
        trail.Left = outerLeft;
        trail.Right = outerRight;
        trail.Colour = colour;
    }

    public void Stop(long key, Vector3? contact = null)
    {
        if (!_trails.TryGetValue(key, out var trail))
        {
            return;
        }
        // The course closes; final evidence still advances its head.
        trail.Live = false;
        // Only the head moves here. Centre stays put, and the next Lay reseeds because Live is
        // false.
        if (contact.HasValue)
        {
            Advance(trail, contact.Value);
        }
    }

    // The owner stopped simulating. Everything already written stays; only
    // the slot is released.
    public void Forget(long key)
    {
        if (!_trails.Remove(key, out var trail))
        {
            return;
        }
        // Everything this course could still have written reads as old, so a
        // fringe frozen mid-fade never holds a value the shader would find.
        _heads[trail.Slot] += 1000.0f;
        _headsDirty = true;
        _freeSlots.Push(trail.Slot);
    }

    // Finds or opens the course for a key. Returns null when every slot is
    // in use.
    private Trail? TrailFor(long key)
    {
        if (_trails.TryGetValue(key, out var trail))
        {
            return trail;
        }
        int slot;
        if (_freeSlots.Count > 0)
        {
            slot = _freeSlots.Pop();
        }
        else if (_nextSlot < MaxSlots)
        {
            slot = _nextSlot++;
        }
        else
        {
            // All 128 slots are held by live keys. The caller then lays nothing.
            return null;
        }
        trail = new Trail { Slot = slot };
        _trails[key] = trail;
        return trail;
    }

    private void Advance(Trail trail, Vector3 at)
    {
        if (trail.HasSeen)
        {
            // The head grows by every distance between accepted contacts, including steps too
            // short to lay a quad, so u stays continuous.
            _heads[trail.Slot] += trail.Seen.DistanceTo(at);
            _headsDirty = true;
        }
        trail.Seen = at;
        trail.HasSeen = true;
    }

    // The course key: the owner's instance id with three bits of wheel index.
    public static long KeyOf(GodotObject owner, int wheel)
    {
        // The wheel index keeps only its low three bits, so wheels 0 to 7 get distinct keys and
        // wheel 8 yields the same key as wheel 0. The instance id is shifted left three bits to
        // make room.
        return ((long)owner.GetInstanceId() << 3) | ((uint)wheel & 0b111);
    }

    private sealed class Chunk
    {
        public MeshInstance3D Instance = null!;
        public readonly List<Vector3> Vertices = new(ChunkQuads * 4);
        public readonly List<Color> Colours = new(ChunkQuads * 4);
        public readonly List<Vector2> Uvs = new(ChunkQuads * 4);
        public readonly List<Vector2> Reach = new(ChunkQuads * 4);
        public readonly List<float> Age = new(ChunkQuads * 8);
        public bool Dirty;
        public int Quads => Vertices.Count / 4;
    }

    private sealed class Trail
    {
        public Vector3 Centre;
        public Vector3 Left;
        public Vector3 Right;
        public Color Colour;
        public bool Live;
        public int Slot;

        // Latest accepted contact. Used only to advance the course's head.
        public Vector3 Seen;
        public bool HasSeen;
    }

    public int QuadCount
    {
        get
        {
            var total = 0;
            foreach (var chunk in _chunks)
            {
                total += chunk.Quads;
            }
            return total;
        }
    }

    // Geometric only: with no camera every sample is accepted.
    private bool CloseToCamera(Vector3 at)
    {
        var camera = GetViewport()?.GetCamera3D();
        // Compares squared distances, 160² = 25600, to avoid a square root.
        return camera is null || camera.GlobalPosition.DistanceSquaredTo(at) < LayRange * LayRange;
    }

    // The chunk under the write head. A full chunk moves the head on and the
    // next chunk is emptied for reuse.
    private Chunk Writable()
    {
        var chunk = _chunks[_writing];
        if (chunk.Quads < ChunkQuads)
        {
            return chunk;
        }
        // The ring holds 8 × 512 = 4096 quads. When the head wraps, the oldest chunk is emptied
        // and its marks vanish at once.
        _writing = (_writing + 1) % ChunkCount;
        chunk = _chunks[_writing];
        chunk.Vertices.Clear();
        chunk.Colours.Clear();
        chunk.Uvs.Clear();
        chunk.Reach.Clear();
        chunk.Age.Clear();
        // Forces a rebuild even if nothing is appended this frame, so the cleared marks disappear.
        chunk.Dirty = true;
        return chunk;
    }

    private const float SnowReach = 100000.0f;

    // Custom0 carries the age pair as two floats per vertex.
    private const Mesh.ArrayFormat AgeFormat = (Mesh.ArrayFormat)((long)Mesh.ArrayCustomFormat.RgFloat << (int)Mesh.ArrayFormat.FormatCustom0Shift);

    private static void Rebuild(Chunk chunk)
    {
        // The flag is cleared first, so an empty chunk is also marked clean after its mesh is
        // dropped.
        chunk.Dirty = false;
        var quads = chunk.Quads;
        if (quads == 0)
        {
            chunk.Instance.Mesh = null;
            return;
        }

        var indices = new int[quads * 6];
        for (var q = 0; q < quads; q++)
        {
            var v = q * 4;
            var at = q * 6;
            // Each quad becomes two triangles, (0,1,2) and (0,2,3), following the vertex order in
            // Lay: left, right, outer right, outer left.
            indices[at] = v;
            indices[at + 1] = v + 1;
            indices[at + 2] = v + 2;
            indices[at + 3] = v;
            indices[at + 4] = v + 2;
            indices[at + 5] = v + 3;
        }

        var normals = new Vector3[chunk.Vertices.Count];
        // All normals point up, whatever slope the quad lies on.
        System.Array.Fill(normals, Vector3.Up);

        var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = chunk.Vertices.ToArray();
        arrays[(int)Mesh.ArrayType.Normal] = normals;
        arrays[(int)Mesh.ArrayType.Color] = chunk.Colours.ToArray();
        arrays[(int)Mesh.ArrayType.TexUV] = chunk.Uvs.ToArray();
        arrays[(int)Mesh.ArrayType.TexUV2] = chunk.Reach.ToArray();
        arrays[(int)Mesh.ArrayType.Custom0] = chunk.Age.ToArray();
        arrays[(int)Mesh.ArrayType.Index] = indices;

        // The existing ArrayMesh is reused and its surfaces are replaced, rather than a new mesh
        // being allocated on every rebuild.
        var mesh = chunk.Instance.Mesh as ArrayMesh ?? new ArrayMesh();
        mesh.ClearSurfaces();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays, null, null, AgeFormat);
        chunk.Instance.Mesh = mesh;

        // Quads of one chunk lie anywhere in the world, so culling must never
        // hide the chunk as a whole.
        chunk.Instance.CustomAabb = new Aabb(new Vector3(-100000.0f, -10000.0f, -100000.0f), new Vector3(200000.0f, 20000.0f, 200000.0f));
    }
}
