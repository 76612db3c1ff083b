using System;
using System.Collections.Generic;
using System.Threading;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Net;
using Zalteno.Core.World.Streaming;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Foliage;

/// <summary>
/// A solid layer for bushes and deadwood. The streamed prop meshes carry no collision, so each bush
/// near a viewpoint gets its own body: a cylinder smaller than the bush, so a walker can brush its
/// leaves. Logs and stumps get a body of their own too, with a separate shape for wheels.
/// </summary>
public sealed partial class BushColliders : Node3D
{
    /// <summary>Node name this layer is found by.</summary>
    public const string NodeName = "BushColliders";

    /// <summary>
    /// Its own bit, so a body can declare itself hard and stop dead at a hedge – the bit is about
    /// intent (a solid thing), not geometry.
    /// </summary>
    public const uint BushLayer = 1u << 16;

    /// <summary>
    /// Its own bit, so wheels find the wood on the ground.
    /// </summary>
    public const uint DeadwoodLayer = 1u << 22;
    const float CoreShare = 0.75f;
    const float WalkerRadius = 0.3f;
    const float LeafShare = 0.85f;
    const float MinCore = 0.1f;
    const float CoreHeight = 0.9f;
    const int RetiresPerFrame = 12;

    /// <summary>Shed at this radius.</summary>
    [Export] public float Radius { get; set; } = 24f;
    /// <summary>Sheds at this radius.</summary>
    [Export] public float DeadwoodRadius { get; set; } = 40f;
    /// <summary> Refreshes only after a meaningful move. </summary>
    [Export] public float UpdateMoveThreshold { get; set; } = 6f;
    /// <summary>Build time per frame.</summary>
    [Export] public long BuildBudgetUsec { get; set; } = 600;
    /// <summary>The viewpoint to refresh around.</summary>
    public Node3D? Target { get; set; }

    public int Count { get { return _bodies.Count; } }
    readonly Dictionary<long, StaticBody3D> _bodies = new();
    /// <summary>
    /// Used as a stack: Build takes from the end.
    /// </summary>
    readonly List<Core> _pending = new();
    readonly Queue<StaticBody3D> _retiring = new();
    readonly HashSet<long> _wanted = new();
    readonly List<long> _scratch = new();
    readonly List<Vector2> _foci = new();
    readonly List<Vector2> _laidOutAt = new();
    readonly Dictionary<int, (float Radius, float Height)> _sizes = new();
    CancellationTokenSource _cancellation = new();
    TerrainSurface? _surface;
    /// <summary>A crash in the background pass would just stop the colliders arriving, silently.</summary>
    string? _failure;
    List<Core>? _completed;
    /// <summary>
    /// Written by the background task and read here each frame.
    /// </summary>
    volatile bool _running;
    bool _dirty = true;
    public void Bind(TerrainSurface surface) { _surface = surface; _dirty = true; }
    public void Invalidate(Rect2 area) { _dirty = true; }
    public override void _EnterTree()
    {
        FellField.CellsChanged += OnCellsChanged;
    }

    void OnCellsChanged(IReadOnlyList<TreeId> cells)
    {
        _dirty = true;
    }

    public override void _ExitTree()
    {
        FellField.CellsChanged -= OnCellsChanged;
        // A pass cut short here publishes what it had, so a fresh pass follows on re-entering.
        _dirty = true;
        // The spent source is replaced so a later pass after re-entering the tree gets a live
        // token.
        _cancellation.Cancel();
        _cancellation.Dispose();
        _cancellation = new CancellationTokenSource();
        // The leaves belong to these bodies too.
        BushRustle.Clear();
        BushBend.Clear();
    }

    public override void _Process(double delta)
    {
        // The clock belongs to the frame, so time inside the menu still ends.
        BushRustle.Step((float)delta);
        Vector3 viewer;
        var cam = GetViewport()?.GetCamera3D();
        // Bending follows the camera, then the target, then the origin.
        viewer = cam != null && GodotObject.IsInstanceValid(cam) ? cam.GlobalPosition : Target != null && GodotObject.IsInstanceValid(Target) ? Target.GlobalPosition : Vector3.Zero;
        BushBend.Step((float)delta, viewer);
        if (_surface == null || !ReadFoci())
        {
            return;
        }

        // Takes and clears the failure in one step, so each one is printed once.
        string? failure = Interlocked.Exchange(ref _failure, null);
        if (failure != null)
        {
            GD.PrintErr($"[bushes] collider pass failed: {failure}");
        }
        // One pass at a time. A change made during a pass keeps _dirty set, so it is picked up
        // after the pass ends.
        if (!_running && (_dirty || FociMoved()))
        {
            _dirty = false;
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
        if (Target != null && GodotObject.IsInstanceValid(Target) && (LaunchOptions.Headless || TravelDetail.Height <= 25f))
        {
            _foci.Add(new Vector2(Target.GlobalPosition.X, Target.GlobalPosition.Z));
        }

        var session = GameSession.Current;
        if (session != null && session.IsAuthority)
        {
            foreach (Node3D body in session.Bodies.Values)
            {
                // The target is already a focus; this keeps it from being counted twice.
                if (body != Target && GodotObject.IsInstanceValid(body) && body.IsInsideTree())
                {
                    _foci.Add(new Vector2(body.GlobalPosition.X, body.GlobalPosition.Z));
                }
            }
        }
        // Keeps processing while bodies or queues remain. With no foci, the next pass returns
        // nothing and every body retires.
        return _foci.Count > 0 || _bodies.Count > 0 || _pending.Count > 0 || _retiring.Count > 0;
    }

    bool FociMoved()
    {
        // A change in the number of foci counts as a move.
        if (_foci.Count != _laidOutAt.Count) return true;
        for (int index = 0; index < _foci.Count; index++)
        {
            // Foci are compared by position in the list, so a reordering also counts as a move.
            if (_foci[index].DistanceTo(_laidOutAt[index]) >= UpdateMoveThreshold)
            {
                return true;
            }
        }
        return false;
    }

    void Dispatch(Vector2[] foci)
    {
        // Everything the task needs is read here on the main thread; the task uses only these
        // copies.
        var surface = _surface!;
        float radius = Radius;
        // Deadwood never reaches less far than bushes.
        float deadwoodRadius = Mathf.Max(DeadwoodRadius, radius);
        var token = _cancellation.Token;
        float quality = LaunchOptions.Headless ? 1f : PropField.QualityDensity(GameSettings.GrassQuality);
        var ledger = FellField.Current?.Ledger ?? TreeLedger.Empty;
        // Set before the task starts, so the next frame cannot dispatch a second pass.
        _running = true;
        System.Threading.Tasks.Task.Run(() =>
        {
            var found = new List<Core>();
            try
            {
                var seen = new HashSet<long>();
                foreach (Vector2 focus in foci)
                {
                    if (token.IsCancellationRequested) break;
                    var area = new Rect2(focus.X - radius, focus.Y - radius, radius * 2f, radius * 2f);
                    foreach (PropGroup group in PropScatter.Build(surface, area, quality, ledger).Groups)
                    {
                        if (!PropMaterial.IsBush(group.MeshIndex) && !PropMaterial.IsDeadwood(group.MeshIndex))
                        {
                            continue;
                        }
                        for (int index = 0; index < group.Count; index++)
                        {
                            // Each instance takes 20 floats. The origin is read from 3, 7 and 11,
                            // two basis columns from 0/4/8 and 1/5/9, and the scale from 16.
                            int offset = index * 20;
                            float x = group.Buffer[offset + 3];
                            float y = group.Buffer[offset + 7];
                            float z = group.Buffer[offset + 11];
                            // Packs the raw bits of x into the high half and z into the low half.
                            // The uint cast keeps a negative z from sign-extending over x. Equal
                            // positions always give equal keys, so overlapping foci yield each
                            // instance once.
                            long key = ((long)BitConverter.SingleToInt32Bits(x) << 32) | (uint)BitConverter.SingleToInt32Bits(z);
                            float distanceX = x - focus.X;
                            float distanceZ = z - focus.Y;
                            // The range test runs before seen.Add, so an instance outside this
                            // focus's circle is not marked seen and a later focus that covers it
                            // can still take it.
                            if (distanceX * distanceX + distanceZ * distanceZ > radius * radius || !seen.Add(key))
                            {
                                continue;
                            }
                            var axis = new Vector3(group.Buffer[offset + 0], group.Buffer[offset + 4], group.Buffer[offset + 8]);
                            var up = new Vector3(group.Buffer[offset + 1], group.Buffer[offset + 5], group.Buffer[offset + 9]);
                            axis = axis.LengthSquared() > 1e-6f ? axis.Normalized() : Vector3.Right;
                            up = up.LengthSquared() > 1e-6f ? up.Normalized() : Vector3.Up;
                            found.Add(new Core(key, x, y, z, group.Buffer[offset + 16], group.MeshIndex, axis, up));
                        }
                    }
                    // The deadwood pass runs only when its radius exceeds the bush radius. The
                    // shared seen set skips sites the prop scatter already gave at the same x and
                    // z.
                    if (deadwoodRadius > radius)
                    {
                        var deadwoodArea = new Rect2(focus.X - deadwoodRadius, focus.Y - deadwoodRadius, deadwoodRadius * 2f, deadwoodRadius * 2f);
                        foreach (DeadSite site in DeadwoodSites.Collect(surface, deadwoodArea, quality, ledger))
                        {
                            // Only deadwood gets a body here.
                            if (!PropMaterial.IsDeadwood(site.Mesh)) continue;
                            long key = ((long)BitConverter.SingleToInt32Bits(site.X) << 32) | (uint)BitConverter.SingleToInt32Bits(site.Z);
                            float distanceX = site.X - focus.X;
                            float distanceZ = site.Z - focus.Y;
                            if (distanceX * distanceX + distanceZ * distanceZ > deadwoodRadius * deadwoodRadius || !seen.Add(key)) continue;
                            float height = surface.Height(site.X, site.Z);
                            Vector3 normal = surface.Normal(site.X, site.Z);
                            Vector3 axis, up;
                            if (PropMaterial.IsLog(site.Mesh))
                            {
                                var basis = new Basis(new Quaternion(Vector3.Up, normal)) * new Basis(Vector3.Up, site.Yaw);
                                axis = basis.X.Normalized();
                                up = basis.Y.Normalized();
                            }
                            else
                            {
                                // Sinks the stump on a slope.
                                height -= (float)(site.Scale * 0.15f * MathF.Sqrt((float)Math.Max(0d, 1d - normal.Y * normal.Y))
                                    / Math.Max(normal.Y, 0.2));
                                var basis = new Basis(Vector3.Up, site.Yaw);
                                axis = basis.X.Normalized();
                                up = Vector3.Up;
                            }
                            found.Add(new Core(key, site.X, height, site.Z, site.Scale, site.Mesh, axis, up));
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
                // Runs even after an exception or cancellation. Whatever was found so far is
                // published and _running clears. Collect treats that list as the whole wanted set.
                Interlocked.Exchange(ref _completed, found);
                _running = false;
            }
        }, CancellationToken.None);
    }

    void Collect()
    {
        List<Core>? found = Interlocked.Exchange(ref _completed, null);
        if (found == null)
        {
            return;
        }
        _wanted.Clear();
        _pending.Clear();
        foreach (Core core in found)
        {
            _wanted.Add(core.Key);
            // Deadwood is queued after the bushes, so `Build`, which pops from the end, builds it first.
            if (!_bodies.ContainsKey(core.Key) && !PropMaterial.IsDeadwood(core.Mesh)) _pending.Add(core);
        }
        foreach (Core core in found)
        {
            if (!_bodies.ContainsKey(core.Key) && PropMaterial.IsDeadwood(core.Mesh)) _pending.Add(core);
        }
        // Bodies the viewpoints have moved past go. They are queued rather than freed here, so the
        // frees share the build budget.
        _scratch.Clear();
        foreach (long key in _bodies.Keys)
        {
            if (!_wanted.Contains(key))
            {
                _scratch.Add(key);
            }
        }
        foreach (long key in _scratch)
        {
            // Dropped from the map now, so a later pass that wants this key again builds a fresh
            // body while the old one waits to be freed.
            StaticBody3D body = _bodies[key];
            _bodies.Remove(key);
            _retiring.Enqueue(body);
        }
    }

    void Build()
    {
        if (_pending.Count == 0 && _retiring.Count == 0)
        {
            return;
        }
        long allowance = StreamBudget.Allowance(BuildBudgetUsec);
        if (allowance <= 0) return;
        ulong start = Time.GetTicksUsec();
        int retired = 0;
        // Frees go first, at most RetiresPerFrame of them. Each checks the clock, so a long retire
        // queue can use the whole frame.
        while (_retiring.Count > 0 && retired < RetiresPerFrame)
        {
            StaticBody3D body = _retiring.Dequeue();
            // Bodies already freed elsewhere are skipped and do not count toward the cap.
            if (GodotObject.IsInstanceValid(body) && !body.IsQueuedForDeletion())
            {
                body.QueueFree();
                retired++;
            }
            if (Time.GetTicksUsec() - start >= (ulong)allowance)
            {
                StreamBudget.Spend(Time.GetTicksUsec() - start);
                return;
            }
        }
        while (_pending.Count > 0)
        {
            Core core = _pending[^1];
            _pending.RemoveAt(_pending.Count - 1);
            // Skips a key that already has a body.
            if (_bodies.ContainsKey(core.Key))
            {
                continue;
            }
            if (PropMaterial.IsDeadwood(core.Mesh))
            {
                BuildDeadwood(core);
                // The clock is checked after each body, so at least one is built per frame and the
                // last one may run past the allowance.
                if (Time.GetTicksUsec() - start >= (ulong)allowance) break;
                continue;
            }
            var (extent, height) = SizeOf(core.Mesh);
            // Example: extent 1 at scale 1 gives 1 * 0.75 - 0.3 = 0.45 m. A walker of radius 0.3
            // then stops at 0.75 of the bush's half-width. It is never below MinCore.
            float radius = MathF.Max(MinCore, extent * core.Scale * CoreShare - WalkerRadius);
            // The model's own height where it has one, but never lower than 0.4 m.
            float cylinderHeight = MathF.Max(0.4f, height * core.Scale * CoreHeight);
            var body = new StaticBody3D
            {
                Name = "Bush",
                Position = new Vector3(core.X, core.Y + cylinderHeight * 0.5f, core.Z),
                    CollisionLayer = BushLayer,
                    CollisionMask = 0,
            };
            body.AddChild(new CollisionShape3D { Shape = new CylinderShape3D { Radius = radius, Height = cylinderHeight } });
            body.SetMeta(BushCuts.MetaKey, BushCuts.IdAt(core.X, core.Z));
            body.SetMeta(BushCuts.ScaleKey, core.Scale);
            // The leaves are reach, not shape – see FoliageHitbox. A taller, wider cylinder, over
            // the whole height of the mesh.
            float leafHeight = height * core.Scale;
            AddReach(body,
                new CylinderShape3D { Radius = MathF.Max(MinCore, extent * core.Scale * LeafShare), Height = leafHeight },
                new Vector3(0, (leafHeight - cylinderHeight) * 0.5f, 0),
                false, extent * core.Scale);
            _bodies[core.Key] = body;
            AddChild(body);
            if (Time.GetTicksUsec() - start >= (ulong)allowance) break;
        }
        StreamBudget.Spend(Time.GetTicksUsec() - start);
    }

    /// <summary>
    /// A log's box or a stump's disc, with a shape for wheels and the reach the player swings at.
    /// </summary>
    void BuildDeadwood(Core core)
    {
        bool isLog = PropMaterial.IsLog(core.Mesh);
        var body = new StaticBody3D { Name = "Deadwood", CollisionLayer = BushLayer, CollisionMask = 0 };
        // The walker's shape sits on the bush layer; wheels get their own on the deadwood layer.
        if (isLog)
        {
            // The log's basis, rebuilt from its axis and up.
            Vector3 up = core.Up.LengthSquared() > 1e-6f ? core.Up.Normalized() : Vector3.Up;
            // Removes the part of the axis along up. If the axis is parallel to up, nothing is
            // left and Right is used instead.
            Vector3 across = core.Axis - up * core.Axis.Dot(up);
            across = across.LengthSquared() > 1e-6f ? across.Normalized() : Vector3.Right;
            Vector3 along = across.Cross(up).Normalized();
            var basis = new Basis(across, up, along);
            float breadth = 0.504f * core.Scale;
            // The log is 3 m at scale 1, shortened a little so the stop sits at the log's ends.
            float length = 3f * core.Scale * 0.95f;
            // Lifts the box by half its breadth along up so it rests on the ground instead of
            // being half buried.
            body.Transform = new Transform3D(basis, new Vector3(core.X, core.Y, core.Z) + up * (breadth * 0.5f));
            // Depth at scale 1 is 0.56 - 0.3 = 0.26 m, and never below 0.2 m.
            body.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new Vector3(length, breadth, MathF.Max(0.2f, 0.56f * core.Scale - WalkerRadius)) } });
            body.SetMeta(BushCuts.MetaKey, BushCuts.IdAt(core.X, core.Z));
            body.SetMeta(BushCuts.ScaleKey, core.Scale);
            body.SetMeta(BushCuts.StumpKey, true);
            body.SetMeta(BushCuts.RottenKey, true);
            var (radius, capsuleHeight, tilt) = LogObstacleSpec(core.Scale);
            // A capsule lying along the log, for wheels.
            var obstacle = new StaticBody3D
            {
                Name = "VehicleObstacle",
                Position = new Vector3(0, tilt - breadth * 0.5f, 0),
                CollisionLayer = DeadwoodLayer,
                CollisionMask = 0,
            };
            obstacle.AddChild(new CollisionShape3D
            {
                Rotation = new Vector3(0, 0, MathF.PI / 2f),
                Shape = new CapsuleShape3D { Radius = radius, Height = capsuleHeight },
            });
            body.AddChild(obstacle);
            // The reach box takes the full 3 m length and the whole breadth, unlike the shortened,
            // narrowed walker box.
            AddReach(body, new BoxShape3D { Size = new Vector3(3f * core.Scale, 0.56f * core.Scale, 0.56f * core.Scale) }, Vector3.Zero, true, 0.28f * core.Scale);
        }
        else
        {
            float height = 0.32f * core.Scale;
            body.Position = new Vector3(core.X, core.Y + height * 0.5f, core.Z);
            body.AddChild(new CollisionShape3D { Shape = new CylinderShape3D { Radius = MathF.Max(MinCore, 0.34f * core.Scale - WalkerRadius), Height = height } });
            body.SetMeta(BushCuts.MetaKey, BushCuts.IdAt(core.X, core.Z));
            body.SetMeta(BushCuts.ScaleKey, core.Scale);
            body.SetMeta(BushCuts.StumpKey, true);
            // A wheel takes the **hull** (`BuildStumpHullPoints`). The walker keeps the cylinder above.
            var obstacle = new StaticBody3D { Name = "VehicleObstacle", Position = new Vector3(0, -(height * 0.5f), 0), CollisionLayer = DeadwoodLayer, CollisionMask = 0 };
            obstacle.AddChild(new CollisionShape3D { Shape = new ConvexPolygonShape3D { Points = BuildStumpHullPoints(core.Scale) } });
            body.AddChild(obstacle);
            AddReach(body, new CylinderShape3D { Radius = 0.374f * core.Scale, Height = height + 0.05f * core.Scale }, new Vector3(0, 0.02f * core.Scale, 0), true, 0.34f * core.Scale);
        }
        _bodies[core.Key] = body;
        AddChild(body);
    }

    /// <summary>
    /// The capsule a log is driven over with: its radius, its height and its lift, at
    /// <paramref name="scale"/> (never below <c>MinCore</c>).
    /// </summary>
    internal static (float Radius, float Height, float Tilt) LogObstacleSpec(float scale)
    {
        // Tiny logs are sized as scale MinCore. For example, scale 0.05 gives a radius of 0.1 *
        // 0.2688 ≈ 0.027 m.
        float breadth = System.MathF.Max(scale, MinCore);
        float radius = 0.2688f * breadth;
        float height = 3f * breadth;
        float tilt = 0.24024f * breadth;
        return (radius, height, tilt);
    }

    /// <summary>
    /// The stump's hull for wheels: three rings of eight points, from the sunk base up to the top,
    /// at <paramref name="scale"/> (never below <c>MinCore</c>).
    /// </summary>
    internal static Vector3[] BuildStumpHullPoints(float scale)
    {
        float breadth = MathF.Max(scale, MinCore);
        var rings = new[] { 0.442f * breadth, 0.34f * breadth, 0.2652f * breadth };
        // The bottom ring sits a little below the base and the rings narrow upward. At scale 1
        // they have radii 0.442, 0.34 and 0.2652 m at heights -0.02, 0.22 and 0.33 m.
        var heights = new[] { -0.02f * breadth, 0.22f * breadth, 0.33f * breadth };
        var points = new Vector3[8 * rings.Length];
        for (int vertex = 0; vertex < 8 * rings.Length; vertex++)
        {
            int ring = vertex / 8;
            // Eight points per ring, 45° apart.
            float angle = (float)(vertex % 8 / 8f * Math.Tau);
            points[vertex] = new Vector3(MathF.Cos(angle) * rings[ring], heights[ring], MathF.Sin(angle) * rings[ring]);
        }
        return points;
    }

    static void AddReach(StaticBody3D body, Shape3D shape, Vector3 offset, bool solid, float reach)
    {
        // A headless server builds no reach volumes.
        if (LaunchOptions.Headless && LaunchOptions.Mode == AppMode.Server)
        {
            return;
        }
        var hit = new FoliageHitbox { Name = "Reach", Solid = solid, Reach = reach, Position = offset };
        hit.AddChild(new CollisionShape3D { Shape = shape });
        body.AddChild(hit);
    }

    /// <summary>
    /// The position and scale of the body held for a cut id, if any.
    /// </summary>
    public bool TryFind(long id, out Vector3 position, out float scale)
    {
        // A linear scan, matched on the cut id stored in each body's metadata.
        foreach (StaticBody3D body in _bodies.Values)
        {
            if (GodotObject.IsInstanceValid(body) && body.HasMeta(BushCuts.MetaKey) && body.GetMeta(BushCuts.MetaKey).AsInt64() == id)
            {
                position = body.GlobalPosition;
                scale = body.GetMeta(BushCuts.ScaleKey).AsSingle();
                return true;
            }
        }
        position = default;
        // A miss reports scale 1 and a zero position.
        scale = 1f;
        return false;
    }

    (float Radius, float Height) SizeOf(int meshIndex)
    {
        if (_sizes.TryGetValue(meshIndex, out var size))
        {
            return size;
        }
        Aabb box = PropMaterial.MeshOf(meshIndex).GetAabb();
        // Cached per mesh index. The radius is half the wider horizontal side, and the height is
        // the box top (End.Y) measured from the mesh origin, not the box size.
        return _sizes[meshIndex] = ((float)(Mathf.Max(box.Size.X, box.Size.Z) * 0.5), (float)box.End.Y);
    }

    readonly record struct Core(long Key, float X, float Y, float Z, float Scale, int Mesh, Vector3 Axis, Vector3 Up);
}
