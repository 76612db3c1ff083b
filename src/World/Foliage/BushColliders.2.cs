using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Net;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Foliage;

/// <summary>Cylinders in the bush cores around every walker: characters stop where the
/// leaves begin, not where the centre is. Dead wood gets a box or a thin disc.</summary>
public sealed partial class BushColliders : Node3D
{
    public const string NodeName = "BushColliders";

    public const uint BushLayer = 1u << 16;

    /// <summary>Share of the mesh's half-width that counts as the bush core.</summary>
    const float CoreShare = 0.75f;

    /// <summary>The walker's own radius, taken off the core so it stops at the leaves.</summary>
    const float WalkerRadius = 0.3f;

    /// <summary>The thinnest core a bush or stump ever gets.</summary>
    const float MinCore = 0.1f;

    /// <summary>Share of the mesh's height that the core cylinder covers.</summary>
    const float CoreHeight = 0.9f;

    [Export] public float Radius { get; set; } = 24f;
    [Export] public float UpdateMoveThreshold { get; set; } = 6f;
    [Export] public long BuildBudgetUsec { get; set; } = 600;
    public Node3D Target { get; set; }

    readonly Dictionary<long, StaticBody3D> _bodies = new();
    readonly List<Core> _pending = new();
    readonly HashSet<long> _wanted = new();
    readonly List<long> _scratch = new();
    readonly List<Vector2> _foci = new();
    readonly List<Vector2> _laidOutAt = new();
    readonly Dictionary<int, (float Radius, float Height)> _sizes = new();

    TerrainSurface _surface;
    List<Core> _completed;
    string _failure;
    volatile bool _running;
    CancellationTokenSource _cancellation = new();
    bool _dirty = true;

    public int Count => _bodies.Count;

    public void Bind(TerrainSurface surface)
    {
        _surface = surface;
        _dirty = true;
    }

    /// <summary>Fell field changed: the next pass re-derives every bush against the ledger.</summary>
    public void Invalidate(Rect2 area) => _dirty = true;

    public override void _EnterTree() => FellField.CellsChanged += OnCellsChanged;

    void OnCellsChanged(IReadOnlyList<TreeId> cells) => _dirty = true;

    public override void _ExitTree()
    {
        FellField.CellsChanged -= OnCellsChanged;
        // A pass cut short here publishes what it had, so a fresh pass follows on re-entering.
        _dirty = true;
        // The token is cancelled and replaced so that re-entering the tree dispatches with a live
        // token. A pass already running only stops at its next focus check.
        _cancellation.Cancel();
        _cancellation.Dispose();
        _cancellation = new CancellationTokenSource();
    }

    public override void _Process(double delta)
    {
        if (_surface == null || !ReadFoci()) return;

        // Exchange takes the message and clears it in one step, so each failure is printed once.
        string failure = Interlocked.Exchange(ref _failure, null);
        if (failure != null) GD.PrintErr("[bushes] collider pass failed: " + failure);

        // Only one pass runs at a time. _dirty is cleared before dispatch, so a change that
        // arrives while the worker runs sets it again and triggers one more pass afterwards.
        if (!_running && (_dirty || FociMoved()))
        {
            _dirty = false;
            // This snapshots the positions used for the pass. FociMoved measures against it, and a
            // change in focus count, such as a body joining or leaving, counts as movement.
            _laidOutAt.Clear();
            _laidOutAt.AddRange(_foci);
            Dispatch(_foci.ToArray());
        }

        Collect();
        Build();
    }

    bool ReadFoci()
    {
        _foci.Clear();
        // Own walker first; the authority also lays colliders out around every remote body.
        if (Target != null && GodotObject.IsInstanceValid(Target))
            _foci.Add(new Vector2(Target.GlobalPosition.X, Target.GlobalPosition.Z));
        GameSession session = GameSession.Current;
        if (session is { IsAuthority: true })
            foreach (Node3D body in session.Bodies.Values)
                if (body != Target && GodotObject.IsInstanceValid(body) && body.IsInsideTree())
                    _foci.Add(new Vector2(body.GlobalPosition.X, body.GlobalPosition.Z));
        // With no foci there is nothing to lay out, so _Process skips both dispatch and building.
        return _foci.Count > 0;
    }

    bool FociMoved()
    {
        if (_foci.Count != _laidOutAt.Count) return true;
        for (int i = 0; i < _foci.Count; i++)
            if (_foci[i].DistanceTo(_laidOutAt[i]) >= UpdateMoveThreshold) return true;
        return false;
    }

    void Dispatch(Vector2[] foci)
    {
        TerrainSurface surface = _surface;
        float radius = Radius;
        CancellationToken token = _cancellation.Token;
        // Headless is the authority: it lays out every bush at full density; the quality
        // setting is a client's knob, not the server's.
        float quality = LaunchOptions.Headless
            ? 1f : PropField.QualityDensity(GameSettings.GrassQuality);
        // The ledger is captured once per pass, so the worker sees one consistent fell state.
        TreeLedger ledger = FellField.Current?.Ledger ?? TreeLedger.Empty;
        _running = true;
        Task.Run(() =>
        {
            List<Core> cores = new();
            try
            {
                HashSet<long> keys = new();
                foreach (Vector2 focus in foci)
                {
                    if (token.IsCancellationRequested) break;
                    Rect2 bounds = new(focus.X - radius, focus.Y - radius, radius * 2, radius * 2);
                    foreach (PropGroup group in PropScatter.Build(surface, bounds, quality, ledger).Groups)
                    {
                        if (!PropMaterial.IsBush(group.MeshIndex)
                            && !PropMaterial.IsDeadwood(group.MeshIndex)) continue;
                        for (int i = 0; i < group.Count; i++)
                        {
                            // Each instance takes 20 floats in the buffer: a 12-float 3x4
                            // transform with the origin at 3, 7 and 11, then 4 color floats, then
                            // 4 custom floats. Offset 16 is the first custom float, read here as
                            // the scale. Offsets 0 and 8 are the x and z parts of the basis X
                            // axis, which give a log's fall direction.
                            int o = i * 20;
                            float x = group.Buffer[o + 3], y = group.Buffer[o + 7], z = group.Buffer[o + 11];
                            // The key packs the raw bits of x into the high half and z into the
                            // low half. The uint cast stops a negative z from sign-extending over
                            // x's bits. Two instances share a key only when both coordinates are
                            // bit-identical.
                            long key = ((long)BitConverter.SingleToInt32Bits(x) << 32)
                                | (uint)BitConverter.SingleToInt32Bits(z);
                            float dx = x - focus.X, dz = z - focus.Y;
                            if (dx * dx + dz * dz > radius * radius) continue;
                            // Foci circles overlap, so the same bush can turn up under several
                            // walkers. The first one wins and later ones are dropped, so each bush
                            // yields one Core.
                            if (!keys.Add(key)) continue;
                            cores.Add(new Core(key, x, y, z, group.Buffer[o + 16], group.MeshIndex,
                                group.Buffer[o], group.Buffer[o + 8]));
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Interlocked.Exchange(ref _failure, exception.ToString());
            }
            finally
            {
                // This runs even on failure or cancellation, so a partial list is still published
                // and _running always clears. Without it, no later pass would ever start.
                Interlocked.Exchange(ref _completed, cores);
                _running = false;
            }
        }, CancellationToken.None);
    }

    void Collect()
    {
        // Collect takes the result at most once. It keeps bodies that are still wanted and queues
        // only new keys.
        List<Core> cores = Interlocked.Exchange(ref _completed, null);
        if (cores == null) return;
        _wanted.Clear();
        _pending.Clear();
        foreach (Core core in cores)
        {
            _wanted.Add(core.Key);
            if (!_bodies.ContainsKey(core.Key)) _pending.Add(core);
        }
        _scratch.Clear();
        // Stale keys are gathered first because _bodies cannot be modified while it is being
        // enumerated.
        foreach (long key in _bodies.Keys)
            if (!_wanted.Contains(key)) _scratch.Add(key);
        foreach (long key in _scratch)
        {
            _bodies[key].QueueFree();
            _bodies.Remove(key);
        }
    }

    void Build()
    {
        ulong started = Time.GetTicksUsec();
        while (_pending.Count > 0)
        {
            // Popping from the end avoids shifting the list on every removal.
            Core core = _pending[^1];
            _pending.RemoveAt(_pending.Count - 1);
            // A body may already exist for this key, and building a second one would orphan the
            // first in _bodies.
            if (_bodies.ContainsKey(core.Key)) continue;
            if (PropMaterial.IsDeadwood(core.Mesh))
            {
                BuildDeadwood(core);
                // The budget is checked only after a body is built, so every frame makes progress
                // even with a tiny budget. Example: with 600 µs and 150 µs per body, about 4
                // bodies are built per frame.
                if (Time.GetTicksUsec() - started >= (ulong)BuildBudgetUsec) break;
                continue;
            }
            (float trunkRadius, float height) = SizeOf(core.Mesh);
            // The height never drops below 0.4. Example: a mesh 2 units tall at scale 1 gives 1.8.
            // The body sits at Y + 0.9, so the cylinder's base rests at the bush's origin.
            float coreHeight = Mathf.Max(0.4f, height * core.Scale * CoreHeight);

            StaticBody3D body = new() { Name = "Bush" };
            body.Position = new Vector3(core.X, core.Y + coreHeight * 0.5f, core.Z);
            body.CollisionLayer = BushLayer;
            // A zero mask means these bodies never detect anything; other bodies collide against
            // them on BushLayer.
            body.CollisionMask = 0;
            body.AddChild(new CollisionShape3D
            {
                // The walker's own radius comes off the core, so the walker stops at its
                // own ring where the leaves begin.
                Shape = new CylinderShape3D { Radius = Mathf.Max(MinCore,
                    trunkRadius * core.Scale * CoreShare - WalkerRadius), Height = coreHeight },
            }, false, Node.InternalMode.Disabled);
            body.SetMeta(BushCuts.MetaKey, BushCuts.IdAt(core.X, core.Z));
            body.SetMeta(BushCuts.ScaleKey, core.Scale);
            _bodies[core.Key] = body;
            AddChild(body);
            if (Time.GetTicksUsec() - started >= (ulong)BuildBudgetUsec) break;
        }
    }

    /// <summary>Both dead kinds. A log is a BOX along its fall: one cylinder on the
    /// horizontal trunk would stand upright at its midpoint and wall half the path off.
    /// A stump stays a thin disc.</summary>
    void BuildDeadwood(Core core)
    {
        bool log = PropMaterial.IsLog(core.Mesh);
        StaticBody3D body = new() { Name = "Deadwood" };
        body.CollisionLayer = BushLayer;
        body.CollisionMask = 0;
        if (log)
        {
            Vector3 along = new Vector3(core.AxisX, 0f, core.AxisZ).Normalized();
            float diameter = 0.504f * core.Scale;
            float length = 3.0f * core.Scale * 0.95f;
            // The basis columns are X = fall direction, Y = up and Z = their cross product. The
            // box's length therefore runs along the fallen trunk.
            body.Transform = new Transform3D(new Basis(along, Vector3.Up, along.Cross(Vector3.Up).Normalized()),
                new Vector3(core.X, core.Y + diameter * 0.5f, core.Z));
            body.AddChild(new CollisionShape3D
            {
                Shape = new BoxShape3D { Size = new Vector3(length,
                    diameter, Mathf.Max(0.2f, 0.56f * core.Scale - WalkerRadius)) },
            }, false, Node.InternalMode.Disabled);
            // The id follows the body's own origin.
            body.SetMeta(BushCuts.MetaKey, BushCuts.IdAt(core.X, core.Z));
            body.SetMeta(BushCuts.ScaleKey, core.Scale);
            // A log is handled like a felled stump.
            body.SetMeta(BushCuts.StumpKey, true);
            body.SetMeta(BushCuts.RottenKey, true);
        }
        else
        {
            float height = 0.32f * core.Scale;
            body.Position = new Vector3(core.X, core.Y + height * 0.5f, core.Z);
            body.AddChild(new CollisionShape3D
            {
                Shape = new CylinderShape3D { Radius = Mathf.Max(MinCore,
                    0.34f * core.Scale - WalkerRadius), Height = height },
            }, false, Node.InternalMode.Disabled);
            body.SetMeta(BushCuts.MetaKey, BushCuts.IdAt(core.X, core.Z));
            body.SetMeta(BushCuts.ScaleKey, core.Scale);
            body.SetMeta(BushCuts.StumpKey, true);
        }
        _bodies[core.Key] = body;
        AddChild(body);
    }

    /// <summary>The body carrying the given bush id, wherever it is.</summary>
    public bool TryFind(long id, out Vector3 position, out float scale)
    {
        // This is a linear scan over all bodies, matched by the stored id rather than by key.
        foreach (StaticBody3D body in _bodies.Values)
            if (GodotObject.IsInstanceValid(body) && body.HasMeta(BushCuts.MetaKey)
                && body.GetMeta(BushCuts.MetaKey).AsInt64() == id)
            {
                position = body.GlobalPosition;
                scale = body.GetMeta(BushCuts.ScaleKey).AsSingle();
                return true;
            }
        position = default;
        // On a miss the scale reads as 1 and the position as zero.
        scale = 1f;
        return false;
    }

    (float Radius, float Height) SizeOf(int meshIndex)
    {
        // One mesh read per kind, not per bush.
        if (!_sizes.TryGetValue(meshIndex, out (float Radius, float Height) size))
        {
            Aabb bounds = PropMaterial.MeshOf(meshIndex).GetAabb();
            // The radius is half of the wider horizontal extent. The height is the AABB top,
            // measured from the mesh origin rather than from its lowest point.
            size = (Mathf.Max(bounds.Size.X, bounds.Size.Z) * 0.5f, bounds.End.Y);
            _sizes[meshIndex] = size;
        }
        return size;
    }

    /// <summary>What the worker keeps per bush or piece of dead wood.</summary>
    readonly record struct Core(long Key, float X, float Y, float Z, float Scale, int Mesh,
        float AxisX, float AxisZ);
}
