/*
 * Keeps inland water (river ribbons, the collision volumes beneath them, and ponds) built in a
 * ring around a target node as it moves. _Process watches the target's distance from the last scan
 * focus. Once it passes RefreshMove and no scan or queued run is outstanding, DispatchScan
 * snapshots the built patch indices and runs ComputePlan on a worker task, which groups WaterPatch
 * descriptors by run, decides what to build or drop, and prepares plain mesh arrays. Finished
 * plans return through a concurrent queue. The main thread applies them, then mounts runs, adds
 * per-patch volumes and tears down retired holders, a slice per frame under StreamBudget; a
 * generation counter discards plans that finish after the node leaves the tree. Rebuild performs
 * the same selection synchronously on the main thread.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Gen.Features;
using Zalteno.Core.World.Streaming;
using Zalteno.Core.World.Water;

namespace Zalteno.Core.World.Terrain;

/// <summary>
/// The near-player ring of inland water, built from the deterministic `WaterPatch` descriptors.
///
/// <para>Each river run is drawn as ribbon meshes with rounded ends, and every patch of it gets a
/// `RiverVolume` beneath the surface. A round patch becomes a pond with a cylinder volume.</para>
///
/// <para>Scanning and mesh building run on a worker thread. The scene nodes are mounted and torn down on
/// the main thread within the stream budget. The ring tracks only <see cref="Target"/>.</para>
/// </summary>
public sealed partial class WaterSurfaces : Node3D
{
    public const string NodeName = "Water";
    /// <summary>
    /// Extra radius beyond Range for river patches: they are collected and kept in their run out to
    /// Range + 160 m, but only patches within Range make a run needed. Ponds use Range alone.
    /// </summary>
    public const float RiverMargin = 160f;

    /// <summary>Upper bound on the per-frame stream budget this layer spends mounting and tearing down
    /// water.</summary>
    private const long StreamBudgetCapUsec = 1500;
    /// <summary>
    /// Teardown removes at most this many children from the head retiring holder per loop pass,
    /// then rechecks the time budget before continuing.
    /// </summary>
    private const int TeardownChildrenPerFrame = 16;
    /// <summary>
    /// Rim vertices in a pond fan: BuildPondMeshData makes one triangle per segment, so 64
    /// triangles over 65 vertices.
    /// </summary>
    private const int PondOutlineSegments = 64;
    /// <summary>
    /// Ground heights bounding the shore fade: SmoothStep gives 0 at or below -1 m base height and
    /// 1 at or above 0.4 m, stored in the green vertex channel of each ribbon.
    /// </summary>
    private const float MouthFadeFrom = -1f;
    private const float MouthFadeTo = 0.4f;
    /// <summary>
    /// Target horizontal spacing in metres when Subdivide splits a span: a 10 m span gets ceil(10 /
    /// 3) = 4 pieces, capped at 8.
    /// </summary>
    private const float RibbonStep = 3f;
    private const int OverOcean = 8;
    /// <summary>
    /// Arc segments per half-disc end cap; each cap adds CapSteps + 2 vertices (a centre plus
    /// CapSteps + 1 rim points) and CapSteps triangles.
    /// </summary>
    private const int CapSteps = 8;

    /// <summary>
    /// Incremented when the node leaves the tree; each plan carries the value read at dispatch and
    /// is dropped on apply if the two differ.
    /// </summary>
    private int _scanGeneration;
    /// <summary>
    /// True from dispatch until any plan is dequeued, so normally only one scan is outstanding at a
    /// time.
    /// </summary>
    private bool _scanInFlight;
    /// <summary>
    /// Set, together with the focus to scan, when the target has moved far enough; the scan waits
    /// until no scan is in flight and every prepared run has been mounted.
    /// </summary>
    private bool _rescanWanted;
    private Vector3 _wantedFocus;
    /// <summary>
    /// Exception text from the worker, handed over with Interlocked.Exchange so _Process prints
    /// each failure once.
    /// </summary>
    private string _workerFailure;
    /// <summary>
    /// Hand-off from worker to main thread; the only collection in this class that the worker
    /// writes.
    /// </summary>
    private readonly ConcurrentQueue<WaterPlan> _completedPlans = new();
    /// <summary>
    /// Prepared runs waiting to be mounted on the main thread, in plan order.
    /// </summary>
    private readonly Queue<PreparedRun> _pendingRuns = new();
    /// <summary>
    /// Per-patch volumes for mounted river holders, added after the surfaces so mounting a run
    /// stays short; the holder's centre is carried so each volume is positioned relative to it.
    /// </summary>
    private readonly Queue<(Node3D Run, float CentreX, float CentreZ, WaterPatch Patch)> _pendingVolumes = new();
    /// <summary>
    /// Hidden holders whose children are being removed in slices before the holder itself is freed.
    /// </summary>
    private readonly Queue<Node3D> _retiringHolders = new();

    /// <summary>
    /// Radius in metres around the target within which patches make a run needed and ponds are
    /// kept.
    /// </summary>
    [Export] public float Range { get; set; } = 420f;
    /// <summary>
    /// Distance the target must move from the last scan focus before another scan is requested.
    /// </summary>
    [Export] public float RefreshMove { get; set; } = 48f;

    /// <summary>Flow speed per square root of the surface gradient, clamped between
    /// <see cref="MinFlowSpeed"/> and <see cref="MaxFlowSpeed"/>.</summary>
    [Export] public float FlowPerGradient { get; set; } = 9f;
    [Export] public float MinFlowSpeed { get; set; } = 0.35f;
    /// <summary>
    /// Also normalises the ribbon speed channel, and is passed to the river shader as max_speed
    /// once, when the material is built in _Ready.
    /// </summary>
    [Export] public float MaxFlowSpeed { get; set; } = 4f;

    /// <summary>
    /// Unit cylinder shared by every pond that has no Shape, scaled to the patch radius in X and Z.
    /// </summary>
    private CylinderMesh _disc;
    private ShaderMaterial _material;
    private ShaderMaterial _riverMaterial;

    /// <summary>
    /// Mounted holder for each run key, ponds included.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<long, Node3D> _live = new();
    /// <summary>
    /// Patch indices each mounted holder was built from; scans compare against this, not against
    /// the nodes.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<long, System.Collections.Generic.HashSet<int>> _liveLengths = new();
    /// <summary>
    /// Scratch collections reused by Rebuild; the worker path allocates its own.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<int>> _needed = new();
    private readonly System.Collections.Generic.List<WaterPatch> _scratch = new();
    private readonly System.Collections.Generic.List<long> _stale = new();
    private readonly System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<WaterPatch>> _runs = new();

    private TerrainField _field;

    /// <summary>
    /// Starts very far away, so the first distance test passes even apart from the _built flag.
    /// </summary>
    private Vector3 _lastBuiltAt = new(float.MaxValue, 0f, float.MaxValue);
    private bool _built;
    /// <summary>
    /// Starts at -1 so the first count is always printed; after that the log prints only when the
    /// count changes.
    /// </summary>
    private int _lastReported = -1;

    /// <summary>
    /// The only node whose position drives scans; while it is null or freed no scan starts, but
    /// queued work still drains.
    /// </summary>
    public Node3D Target { get; set; }
    /// <summary>
    /// Counts mounted runs only, not runs still waiting in the queue.
    /// </summary>
    public int LiveCount => _live.Count;

    /// <summary>
    /// Must be called before scanning: without a field, _Process returns after draining queued work
    /// and DispatchScan does nothing.
    /// </summary>
    public void Bind(TerrainField field)
    {
        _field = field;
    }

    /// <summary>
    /// Invalidates any scan still running by bumping the generation, and drops all queued work;
    /// holders already mounted stay as children. Plans already queued are discarded and clear the
    /// in-flight flag, while a plan that arrives later fails the generation check in
    /// ApplyCompletedPlans.
    /// </summary>
    public override void _ExitTree()
    {
        System.Threading.Interlocked.Increment(ref _scanGeneration);
        _pendingRuns.Clear();
        _pendingVolumes.Clear();
        _retiringHolders.Clear();
        while (_completedPlans.TryDequeue(out _)) { _scanInFlight = false; }
    }

    public override void _Ready()
    {
        // In headless runs no materials are built and _Process is disabled, so no water is ever
        // scanned or mounted.
        if (Zalteno.Core.App.LaunchOptions.Headless)
        {
            SetProcess(false);
            return;
        }
        _disc = new CylinderMesh { TopRadius = 1f, BottomRadius = 1f, Height = 0.04f, RadialSegments = 24, Rings = 1 };
        _material = new ShaderMaterial { Shader = GD.Load<Shader>("res://Assets/Shaders/Water/Pond.gdshader") };
        // Every water material shares this one foam noise instance, so the canister under the player lights
        // exactly the texels these surfaces display.
        _material.SetShaderParameter("foam_texture", Water.FoamTexture.Get());
        _riverMaterial = BuildRiverMaterial();
        _riverMaterial.SetShaderParameter("foam_texture", Water.FoamTexture.Get());
    }

    /// <summary>Forward the swimmer's interaction canister to both water materials. A null
    /// <paramref name="surface"/> keeps whatever texture the shader already holds.</summary>
    public void PushInteraction(Texture surface, Vector4 origin, Vector2 extent, bool ready)
    {
        // Either material is null before _Ready or when headless; PushMaterialInteraction skips a
        // null material.
        PushMaterialInteraction(_material, surface, origin, extent, ready);
        PushMaterialInteraction(_riverMaterial, surface, origin, extent, ready);
    }

    private static void PushMaterialInteraction(
        ShaderMaterial material, Texture surface, Vector4 origin, Vector2 extent, bool ready
    )
    {
        if (material is null)
        {
            return;
        }
        if (surface is not null)
        {
            material.SetShaderParameter(Interned.Name("interact_surface"), surface);
        }
        material.SetShaderParameter(Interned.Name("interact_origin"), origin);
        material.SetShaderParameter(Interned.Name("interact_extent"), extent);
        // The shader receives the ready flag as a float, 1 or 0.
        material.SetShaderParameter(Interned.Name("interact_ready"), ready ? 1f : 0f);
    }

    /// <summary>
    /// Builds the shared river material with two seamless noise textures on fixed seeds, one
    /// generated as a normal map. max_speed is taken from MaxFlowSpeed at this point, so a later
    /// change reaches new ribbons' colours but not this parameter.
    /// </summary>
    private ShaderMaterial BuildRiverMaterial()
    {
        ShaderMaterial material = new() { Shader = GD.Load<Shader>("res://Assets/Shaders/Water/River.gdshader") };
        material.SetShaderParameter("ripple_normal", new NoiseTexture2D
        {
            Width = 256,
            Height = 256,
            Seamless = true,
            AsNormalMap = true,
            BumpStrength = 5f,
            GenerateMipmaps = true,
            Noise = new FastNoiseLite
            {
                NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth,
                Frequency = 0.022f,
                FractalOctaves = 3,
                Seed = 7
            }
        });
        material.SetShaderParameter("ripple_noise", new NoiseTexture2D
        {
            Width = 256,
            Height = 256,
            Seamless = true,
            GenerateMipmaps = true,
            Noise = new FastNoiseLite
            {
                NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth,
                Frequency = 0.030f,
                FractalOctaves = 4,
                Seed = 19
            }
        });
        // Raises the material's sort priority above the default of 0.
        material.RenderPriority = 8;
        material.SetShaderParameter("max_speed", MaxFlowSpeed);
        // Sea level 0 matches the datum that BuildRibbonMeshData keeps ribbon centres at least
        // 0.02 m above.
        material.SetShaderParameter("sea_level", 0f);
        return material;
    }

    public override void _Process(double delta)
    {
        // Worker errors are reported here on the main thread; the worker also queues an empty
        // plan, so the in-flight flag is still cleared.
        string failure = Interlocked.Exchange(ref _workerFailure, null);
        if (failure is not null)
        {
            GD.PrintErr($"[water] background plan failed: {failure}");
        }
        // Applying and draining run before the target check, so queued mounts and teardowns finish
        // even when Target is gone.
        ApplyCompletedPlans();
        DrainPendingWork();
        if (_field is null || Target is null || !GodotObject.IsInstanceValid(Target))
        {
            return;
        }
        Vector3 focus = Target.GlobalPosition;
        // Moving only records the wish; if a scan is running, the latest focus is the one used
        // when the next scan is dispatched.
        if (!_built || focus.DistanceTo(_lastBuiltAt) >= RefreshMove)
        {
            _lastBuiltAt = focus;
            _built = true;
            _wantedFocus = focus;
            _rescanWanted = true;
        }
        // Waiting for _pendingRuns to empty keeps the snapshot taken from _liveLengths current;
        // otherwise runs still queued would look unbuilt and be planned again.
        if (_rescanWanted && !_scanInFlight && _pendingRuns.Count == 0)
        {
            _rescanWanted = false;
            DispatchScan(_wantedFocus);
        }
    }

    private void DispatchScan(Vector3 focus)
    {
        if (_field is null)
        {
            return;
        }
        // The field and exported settings are copied into locals so the worker reads no node
        // properties.
        TerrainField field = _field;
        float range = Range, riverMargin = RiverMargin;
        float flowPerGradient = FlowPerGradient;
        float minFlowSpeed = MinFlowSpeed;
        float maxFlowSpeed = MaxFlowSpeed;
        int generation = Volatile.Read(ref _scanGeneration);
        // Deep copy of the built index sets, because the main thread replaces entries in
        // _liveLengths while the worker runs.
        Dictionary<long, HashSet<int>> liveSnapshot = new(_liveLengths.Count);
        foreach ((long key, HashSet<int> lengths) in _liveLengths)
        {
            liveSnapshot[key] = new HashSet<int>(lengths);
        }
        _scanInFlight = true;
        // The worker calls field.Features.CollectWaterNear and field.BaseHeight off the main
        // thread.
        Task.Run(() =>
        {
            try
            {
                WaterPlan plan = ComputePlan(
                    field, focus, range, riverMargin,
                    flowPerGradient, minFlowSpeed, maxFlowSpeed, liveSnapshot, generation
                );
                // The main thread drains this queue under StreamBudget.
                _completedPlans.Enqueue(plan);
            }
            catch (System.Exception exc)
            {
                Interlocked.Exchange(ref _workerFailure, exc.ToString());
                // A failed scan still queues a plan so that ApplyCompletedPlans clears
                // _scanInFlight; generation -1 does not match the counter, which counts up from
                // zero, so the plan changes nothing else.
                _completedPlans.Enqueue(new WaterPlan
                {
                    Generation = -1,
                    PatchCount = 0,
                    StaleKeys = new List<long>(),
                    Runs = new List<PreparedRun>(),
                });
            }
        });
    }

    /// <summary>
    /// Runs on the worker. Collects patches within Range + RiverMargin, groups them by run key and
    /// decides, for each run, whether to skip it or prepare a build, then lists built runs that are
    /// no longer found. Mesh data is built here, so the main thread only uploads it.
    /// </summary>
    private static WaterPlan ComputePlan(
        TerrainField field, Vector3 focus, float range, float riverMargin,
        float flowPerGradient, float minFlowSpeed, float maxFlowSpeed,
        Dictionary<long, HashSet<int>> liveLengths, int generation
    )
    {
        List<WaterPatch> patches = new();
        field.Features.CollectWaterNear((float)focus.X, (float)focus.Z, range + riverMargin, patches);
        Dictionary<long, List<WaterPatch>> runs = new();
        Dictionary<long, List<int>> needed = new();
        foreach (WaterPatch patch in patches)
        {
            (float centreX, float centreZ) = patch.Centre;
            float dx = (float)(centreX - focus.X), dz = (float)(centreZ - focus.Z);
            float distance2 = dx * dx + dz * dz;
            // With Range 420 and margin 160, a river patch 500 m away joins its run (500 < 580)
            // but does not make it needed; a pond 500 m away is skipped.
            float band = patch.IsRound ? range : range + riverMargin;
            if (distance2 > band * band)
            {
                continue;
            }
            if (!runs.TryGetValue(patch.Run, out List<WaterPatch> list))
            {
                list = new List<WaterPatch>();
                runs[patch.Run] = list;
            }
            list.Add(patch);
            if (distance2 <= range * range)
            {
                if (!needed.TryGetValue(patch.Run, out List<int> lengths))
                {
                    lengths = new List<int>();
                    needed[patch.Run] = lengths;
                }
                lengths.Add(patch.Index);
            }
        }

        HashSet<long> found = new();
        List<PreparedRun> runsToApply = new();
        foreach ((long key, List<WaterPatch> run) in runs)
        {
            found.Add(key);
            // Sorting by patch index puts contiguous stretches next to each other for the ribbon
            // split below.
            run.Sort((a, b) => a.Index.CompareTo(b.Index));
            bool needs = needed.TryGetValue(key, out List<int> lengths);
            // A built run is left alone unless some needed index is outside its built set. Only
            // needed indices count, so patches lying in the margin alone never force a rebuild.
            if (liveLengths.TryGetValue(key, out HashSet<int> built))
            {
                if (needs && !Covers(built, lengths))
                {
                    // Grew past what is built. Apply-only replacement publishes the complete successor
                    // and retires this subgroup once the new mount exists, so there is no fake water hole.
                }
                else
                {
                    continue;
                }
            }
            else if (!needs)
            {
                found.Remove(key);
                continue;
            }
            (float centreX, float centreZ) = run[0].Centre;
            // A run counts as a pond when its first patch is round, and only that patch is drawn.
            if (run[0].IsRound)
            {
                runsToApply.Add(new PreparedRun
                {
                    Key = key,
                    IsPond = true,
                    CentreX = centreX,
                    CentreZ = centreZ,
                    Patches = run,
                    Lengths = Lengths(run),
                    PondMesh = run[0].Shape is null ? null : BuildPondMeshData(run[0]),
                });
            }
            else
            {
                List<RibbonMeshData> ribbons = new();
                int start = 0;
                // Splits the sorted run wherever indices jump, one ribbon per contiguous stretch.
                // Example: indices 3, 4, 5, 9, 10 give ribbons 3..5 and 9..10; reaching index ==
                // run.Count flushes the last stretch.
                for (int index = 1; index <= run.Count; index++)
                {
                    if (index < run.Count && run[index].Index == run[index - 1].Index + 1)
                    {
                        continue;
                    }
                    ribbons.Add(BuildRibbonMeshData(
                        field, run.GetRange(start, index - start), centreX, centreZ,
                        flowPerGradient, minFlowSpeed, maxFlowSpeed
                    ));
                    start = index;
                }
                runsToApply.Add(new PreparedRun
                {
                    Key = key,
                    IsPond = false,
                    CentreX = centreX,
                    CentreZ = centreZ,
                    Patches = run,
                    Lengths = Lengths(run),
                    Ribbons = ribbons,
                });
            }
        }

        // A built run stays mounted while any of its patches lies inside the band, even with none
        // within Range; it becomes stale only once none is found at all.
        List<long> stale = new();
        foreach (long key in liveLengths.Keys)
        {
            if (!found.Contains(key))
            {
                stale.Add(key);
            }
        }
        return new WaterPlan
        {
            Generation = generation,
            PatchCount = patches.Count,
            StaleKeys = stale,
            Runs = runsToApply,
        };
    }

    private void ApplyCompletedPlans()
    {
        while (_completedPlans.TryDequeue(out WaterPlan plan))
        {
            // Any dequeued plan, even one that is discarded, ends the in-flight scan.
            _scanInFlight = false;
            if (plan.Generation != Volatile.Read(ref _scanGeneration))
            {
                continue;
            }
            // Stale runs are hidden and retired at once, and their index sets are removed so later
            // scans treat them as unbuilt.
            foreach (long key in plan.StaleKeys)
            {
                if (_live.Remove(key, out Node3D holder))
                {
                    RetireHolder(holder);
                }
                _liveLengths.Remove(key);
            }
            // Runs are only queued here; DrainPendingWork mounts them under the time budget.
            foreach (PreparedRun run in plan.Runs)
            {
                _pendingRuns.Enqueue(run);
            }
            // The reported count includes runs still waiting to be mounted.
            int reportCount = _live.Count + _pendingRuns.Count;
            if (reportCount != _lastReported)
            {
                _lastReported = reportCount;
                GD.Print($"[water] {reportCount} inland run(s) within {Range:0} m " +
                    $"({plan.PatchCount} patch(es) found)");
            }
        }
    }

    /// <summary>Hides a removed run at once and queues it for teardown, a few children per frame.</summary>
    private void RetireHolder(Node3D holder)
    {
        // Holders already freed or queued for deletion are ignored, so nothing is freed twice.
        if (!GodotObject.IsInstanceValid(holder) || holder.IsQueuedForDeletion())
        {
            return;
        }
        // Hiding removes the holder from view at once, and volumes still queued for it are then
        // skipped because DrainPendingWork checks Visible.
        holder.Visible = false;
        _retiringHolders.Enqueue(holder);
    }

    /// <summary>
    /// Works through three queues in order (mount runs, add volumes, tear down), stopping once the
    /// elapsed time reaches the frame's allowance and reporting the time used with Spend.
    /// </summary>
    private void DrainPendingWork()
    {
        if (_pendingRuns.Count == 0 && _pendingVolumes.Count == 0 && _retiringHolders.Count == 0)
        {
            return;
        }
        long allowance = StreamBudget.Allowance(StreamBudgetCapUsec);
        // When the allowance for this frame is zero or less, nothing is done until a later frame.
        if (allowance <= 0)
        {
            return;
        }
        ulong started = Time.GetTicksUsec();
        while (_pendingRuns.Count > 0)
        {
            PreparedRun run = _pendingRuns.Dequeue();
            // A rebuilt run replaces its previous holder, which is retired only now that the
            // successor exists, so water is never absent between the two.
            if (_live.TryGetValue(run.Key, out Node3D previous))
            {
                RetireHolder(previous);
            }
            _live[run.Key] = MountPreparedRun(run);
            _liveLengths[run.Key] = run.Lengths;
            BuildCount++;
            // The time check follows the work, so each call mounts at least one run even when that
            // overruns the allowance.
            if (Time.GetTicksUsec() - started >= (ulong)allowance)
            {
                StreamBudget.Spend(Time.GetTicksUsec() - started);
                return;
            }
        }
        while (_pendingVolumes.Count > 0)
        {
            (Node3D holder, float cx, float cz, WaterPatch patch) = _pendingVolumes.Dequeue();
            // Volumes for a holder retired or freed before they were added are dropped.
            if (GodotObject.IsInstanceValid(holder) && !holder.IsQueuedForDeletion() && holder.Visible)
            {
                holder.AddChild(CreateChannelVolume(patch, cx, cz));
            }
            if (Time.GetTicksUsec() - started >= (ulong)allowance)
            {
                StreamBudget.Spend(Time.GetTicksUsec() - started);
                return;
            }
        }
        while (_retiringHolders.Count > 0)
        {
            // Peek keeps a partly emptied holder at the head, so the next pass or frame continues
            // with it.
            Node3D holder = _retiringHolders.Peek();
            if (!GodotObject.IsInstanceValid(holder) || holder.IsQueuedForDeletion())
            {
                _retiringHolders.Dequeue();
                continue;
            }
            int childCount = holder.GetChildCount();
            int removals = Mathf.Min(childCount, TeardownChildrenPerFrame);
            for (int i = 0; i < removals; i++)
            {
                // Removes from the end of the child list, so the indices still to be removed stay
                // valid during the loop.
                Node child = holder.GetChild(childCount - 1 - i);
                holder.RemoveChild(child);
                child.QueueFree();
            }
            if (holder.GetChildCount() == 0)
            {
                _retiringHolders.Dequeue();
                holder.QueueFree();
            }
            if (Time.GetTicksUsec() - started >= (ulong)allowance)
            {
                // break rather than return, so the time spent here still reaches the Spend call
                // below.
                break;
            }
        }
        StreamBudget.Spend(Time.GetTicksUsec() - started);
    }

    /// <summary>
    /// Creates the scene nodes for one prepared run on the main thread. A pond is built whole,
    /// volume included; a river holder gets its ribbon surfaces now and one queued volume per
    /// patch.
    /// </summary>
    private Node3D MountPreparedRun(PreparedRun run)
    {
        if (run.IsPond)
        {
            // One round patch is a small pond, not a run of ground water.
            WaterPatch pond = run.Patches[0];
            return CreatePond(pond, run.CentreX, run.CentreZ, run.PondMesh);
        }
        Node3D holder = new() { Name = $"River_{run.CentreX:0}_{run.CentreZ:0}", Position = new Vector3(run.CentreX, 0f, run.CentreZ) };
        if (run.Ribbons is not null)
        {
            foreach (RibbonMeshData ribbon in run.Ribbons)
            {
                holder.AddChild(new MeshInstance3D
                {
                    Name = $"Surface_{ribbon.StartIndex}",
                    Mesh = UploadRibbonMesh(ribbon),
                    MaterialOverride = _riverMaterial,
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                });
            }
        }
        // The holder enters the tree before its volumes are queued, so they attach to a node
        // already in the scene.
        AddChild(holder);
        foreach (WaterPatch patch in run.Patches)
        {
            _pendingVolumes.Enqueue((holder, run.CentreX, run.CentreZ, patch));
        }
        return holder;
    }

    /// <summary>How many inland runs have been built since startup. A diagnostic counter: it must climb
    /// while the player walks along one meander and then stop, not climb and discard every frame.</summary>
    internal int BuildCount { get; private set; }

    /// <summary>Whether run `run` currently has patch `index` built.</summary>
    internal bool IsBuilt(long run, int index)
    {
        // Checks the indices the mounted holder was built from, so a run still waiting in the
        // queue reads as not built.
        return _liveLengths.TryGetValue(run, out HashSet<int> lengths) && lengths.Contains(index);
    }

    /// <summary>
    /// Synchronous version of the scan: the same band and needed rules as ComputePlan, but nodes
    /// are created and freed immediately, with no worker, budget or generation check. It
    /// dereferences _field, so Bind must have been called.
    /// </summary>
    internal void Rebuild(Vector3 focus)
    {
        _scratch.Clear();
        _field.Features.CollectWaterNear((float)focus.X, (float)focus.Z, Range + RiverMargin, _scratch);

        _runs.Clear();
        _needed.Clear();
        foreach (WaterPatch patch in _scratch)
        {
            (float centreX, float centreZ) = patch.Centre;
            float dx = (float)(centreX - focus.X), dz = (float)(centreZ - focus.Z);
            float distance2 = dx * dx + dz * dz;
            float band = patch.IsRound ? Range : Range + RiverMargin;
            if (distance2 > band * band)
            {
                continue;
            }
            if (!_runs.TryGetValue(patch.Run, out List<WaterPatch> list))
            {
                list = new List<WaterPatch>();
                _runs[patch.Run] = list;
            }
            list.Add(patch);
            if (distance2 <= Range * Range)
            {
                if (!_needed.TryGetValue(patch.Run, out List<int> lengths))
                {
                    lengths = new List<int>();
                    _needed[patch.Run] = lengths;
                }
                lengths.Add(patch.Index);
            }
        }

        HashSet<long> found = new();
        foreach ((long key, List<WaterPatch> run) in _runs)
        {
            found.Add(key);
            run.Sort((a, b) => a.Index.CompareTo(b.Index));
            bool needs = _needed.TryGetValue(key, out List<int> lengths);
            if (_live.TryGetValue(key, out Node3D built))
            {
                // Here the old holder is freed before its successor is created, unlike the queued
                // path.
                if (needs && !Covers(_liveLengths[key], lengths))
                {
                    built.QueueFree();
                }
                else
                {
                    continue;
                }
            }
            else if (!needs)
            {
                found.Remove(key);
                continue;
            }
            _live[key] = CreateRun(run);
            _liveLengths[key] = Lengths(run);
            BuildCount++;
        }

        // Stale runs are freed at once rather than sliced through the teardown queue.
        _stale.Clear();
        foreach (long key in _live.Keys)
        {
            if (!found.Contains(key))
            {
                _stale.Add(key);
            }
        }
        foreach (long key in _stale)
        {
            _live[key].QueueFree();
            _live.Remove(key);
            _liveLengths.Remove(key);
        }

        if (_live.Count != _lastReported)
        {
            _lastReported = _live.Count;
            GD.Print($"[water] {_live.Count} inland run(s) within {Range:0} m " +
                $"({_scratch.Count} patch(es) found)");
        }
    }

    /// <summary>
    /// True when every needed index is in the built set; an empty needed list counts as covered.
    /// </summary>
    private static bool Covers(HashSet<int> built, List<int> needed)
    {
        foreach (int index in needed)
        {
            if (!built.Contains(index))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The run's index set, stored as its built coverage in _liveLengths.
    /// </summary>
    private static HashSet<int> Lengths(List<WaterPatch> run)
    {
        HashSet<int> lengths = new(run.Count);
        foreach (WaterPatch patch in run)
        {
            lengths.Add(patch.Index);
        }
        return lengths;
    }

    /// <summary>One whole run: surface ribbons plus collision volumes, or a single round pond.</summary>
    private Node3D CreateRun(List<WaterPatch> run)
    {
        // Unlike MountPreparedRun, this builds the ribbons and every volume at once on the calling
        // thread.
        WaterPatch first = run[0];
        (float centreX, float centreZ) = first.Centre;
        if (first.IsRound)
        {
            return CreatePond(first, centreX, centreZ);
        }

        // The surface is split into index-contiguous segments rather than one mesh per whole run, so a
        // gap in the run's descriptors is left without surface instead of being bridged.
        Node3D channel = new() { Name = $"River_{centreX:0}_{centreZ:0}", Position = new Vector3(centreX, 0f, centreZ) };
        int segmentStart = 0;
        for (int index = 1; index <= run.Count; index++)
        {
            if (index < run.Count && run[index].Index == run[index - 1].Index + 1)
            {
                continue;
            }
            channel.AddChild(new MeshInstance3D
            {
                Name = $"Surface_{run[segmentStart].Index}",
                Mesh = BuildRibbon(run.GetRange(segmentStart, index - segmentStart), centreX, centreZ),
                MaterialOverride = _riverMaterial,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            });
            segmentStart = index;
        }

        // Every patch of the run also gets a water volume beneath it.
        foreach (WaterPatch patch in run)
        {
            channel.AddChild(CreateChannelVolume(patch, centreX, centreZ));
        }
        AddChild(channel);
        return channel;
    }

    /// <summary>
    /// Builds a pond as a WaterVolume with collision layer bits 16u and no mask, holding a cylinder
    /// volume whose top sits at the surface and a flat surface mesh. Example: SurfaceY 2 and Depth
    /// 0.4 give a depth of max(0.4, 0.6) + 1 = 1.6, so the cylinder spans y 0.4 to 2.0.
    /// </summary>
    private Node3D CreatePond(WaterPatch patch, float centreX, float centreZ, PondMeshData preparedMesh = null)
    {
        float volumeDepth = VolumeDepth(patch);
        WaterVolume pond = new()
        {
            Name = $"Pond_{centreX:0}_{centreZ:0}",
            Position = new Vector3(centreX, 0f, centreZ),
            CollisionLayer = 16u,
            CollisionMask = 0u,
        };
        pond.AddChild(new CollisionShape3D
        {
            Name = "Volume",
            Shape = new CylinderShape3D { Radius = patch.Radius, Height = volumeDepth },
            Position = new Vector3(0f, patch.SurfaceY - volumeDepth * 0.5f, 0f),
        });
        // A patch with a Shape gets an exact outline mesh, from the worker's prepared data when
        // given; otherwise the shared disc is scaled by the radius.
        Mesh pondMesh = patch.Shape is not null
            ? UploadPondMesh(preparedMesh ?? BuildPondMeshData(patch))
            : _disc;
        pond.AddChild(new MeshInstance3D
        {
            Name = "Surface",
            Mesh = pondMesh,
            MaterialOverride = _material,
            Position = new Vector3(0f, patch.SurfaceY, 0f),
            Scale = patch.Shape is null ? new Vector3((float)patch.Radius, 1f, (float)patch.Radius) : Vector3.One,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        });
        AddChild(pond);
        return pond;
    }

    /// <summary>
    /// Plain arrays for a pond fan, built off the main thread and turned into a mesh by
    /// UploadPondMesh.
    /// </summary>
    internal sealed class PondMeshData
    {
        public required Vector3[] Vertices;
        public required Vector3[] Normals;
        public required Vector2[] Uvs;
        public required int[] Indices;
    }

    /// <summary>
    /// Per-vertex arrays for one ribbon. Tangents holds four floats per vertex, and StartIndex is
    /// the first patch index, used in the surface node's name.
    /// </summary>
    internal sealed class RibbonMeshData
    {
        public required int StartIndex;
        public required Vector3[] Vertices;
        public required Vector3[] Normals;
        public required Vector2[] Uvs;
        /// <summary>
        /// Second UV channel: X is 0 along one edge and on cap rims, 1 along the other edge and 0.5
        /// at cap centres; Y is always 0.
        /// </summary>
        public required Vector2[] Banks;
        /// <summary>
        /// Red holds normalised speed, green the shore fade, blue the fall, alpha 1.
        /// </summary>
        public required Color[] Colours;
        public required float[] Tangents;
        public required int[] Indices;
    }

    /// <summary>
    /// Worker output for one run, enough to mount it without reading the field. Lengths becomes the
    /// run's entry in _liveLengths once mounted.
    /// </summary>
    private sealed class PreparedRun
    {
        public required long Key;
        public required bool IsPond;
        public required float CentreX;
        public required float CentreZ;
        public required List<WaterPatch> Patches;
        public required HashSet<int> Lengths;
        /// <summary>
        /// Null for rivers and for ponds without a Shape; Ribbons is null for ponds.
        /// </summary>
        public PondMeshData PondMesh;
        public List<RibbonMeshData> Ribbons;
    }

    /// <summary>Worker-owned water snapshot. Contains only values, descriptors and plain arrays; no Node,
    /// Resource or FastNoiseLite reference crosses the thread boundary.</summary>
    private sealed class WaterPlan
    {
        public required int Generation;
        public required int PatchCount;
        public required List<long> StaleKeys;
        public required List<PreparedRun> Runs;
    }

    /// <summary>Exact radial outline for an irregular pond, drawn as a flat fan. A cylinder scaled in X/Z
    /// can only draw a circle.</summary>
    internal static PondMeshData BuildPondMeshData(WaterPatch patch)
    {
        // One centre vertex plus one rim vertex per outline segment; each segment is one triangle
        // from the centre.
        Vector3[] vertices = new Vector3[PondOutlineSegments + 1];
        Vector3[] normals = new Vector3[vertices.Length];
        Vector2[] uvs = new Vector2[vertices.Length];
        int[] indices = new int[PondOutlineSegments * 3];

        // Horizontal surface cap.
        vertices[0] = Vector3.Zero;
        normals[0] = Vector3.Up;
        uvs[0] = Vector2.Zero;
        for (int segment = 0; segment < PondOutlineSegments; segment++)
        {
            float angle = (float)(segment * Mathf.Tau / PondOutlineSegments);
            float dx = Mathf.Cos(angle), dz = Mathf.Sin(angle);
            // The patch's radius in this direction places the rim point, so the outline follows an
            // irregular shore.
            float edgeRadius = patch.RadiusToward(dx, dz);
            vertices[segment + 1] = new Vector3(dx * edgeRadius, 0f, dz * edgeRadius);
            normals[segment + 1] = Vector3.Up;
            // UVs are the local X/Z position in metres, so texture scale does not depend on pond
            // size.
            uvs[segment + 1] = new Vector2(dx * edgeRadius, dz * edgeRadius);
            indices[segment * 3] = 0;
            indices[segment * 3 + 1] = segment + 1;
            // The modulo closes the fan: with 64 segments, segment 63 uses vertices 0, 64 and 1.
            indices[segment * 3 + 2] = (segment + 1) % PondOutlineSegments + 1;
        }
        return new PondMeshData { Vertices = vertices, Normals = normals, Uvs = uvs, Indices = indices };
    }

    /// <summary>
    /// Converts the prepared arrays into an ArrayMesh with one triangle surface; slots not set
    /// after Resize stay null.
    /// </summary>
    private static ArrayMesh UploadPondMesh(PondMeshData data)
    {
        using Godot.Collections.Array mesh = new();
        mesh.Resize((int)Mesh.ArrayType.Max);
        mesh[(int)Mesh.ArrayType.Vertex] = data.Vertices;
        mesh[(int)Mesh.ArrayType.Normal] = data.Normals;
        mesh[(int)Mesh.ArrayType.TexUV] = data.Uvs;
        mesh[(int)Mesh.ArrayType.Index] = data.Indices;
        ArrayMesh array = new();
        array.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, mesh);
        return array;
    }

    /// <summary>
    /// Box volume for one river patch, placed at the patch centre relative to the run origin, with
    /// its long axis along A to B. It carries the flow and both endpoints with their surface
    /// heights.
    /// </summary>
    private WaterVolume CreateChannelVolume(WaterPatch patch, float originX, float originZ)
    {
        (float cx, float cz) = patch.Centre;
        float ex = patch.Bx - patch.Ax, ez = patch.Bz - patch.Az;
        float span = Mathf.Sqrt(ex * ex + ez * ez);
        float drop = Mathf.Abs(patch.SurfaceA - patch.SurfaceB);
        // Cross-section rectangle: the water depth plus the vertical range of the surface itself.
        // Sizing it from depth alone left the whole top of a long drop standing proud of the box.
        float volumeDepth = VolumeDepth(patch) + drop;
        // Example: SurfaceA 5, SurfaceB 3, Depth 0.8 give a depth of 1.8 + 2 = 3.8 and a top of 5,
        // so the box is centred at y 3.1.
        float surfaceTop = Mathf.Max(patch.SurfaceA, patch.SurfaceB);
        RiverVolume volume = new()
        {
            Name = $"Seg_{patch.Index}",
            Position = new Vector3(cx - originX, 0f, cz - originZ),
            CollisionLayer = 16u,
            CollisionMask = 0u,
            // Downstream flow along this transect.
            Flow = FlowAlong(patch, ex, ez, span),
            A = new Vector3(patch.Ax, patch.SurfaceA, patch.Az),
            B = new Vector3(patch.Bx, patch.SurfaceB, patch.Bz),
        };
        volume.AddChild(new CollisionShape3D
        {
            Name = "Volume",
            Shape = new BoxShape3D { Size = new Vector3(patch.Radius * 2f, volumeDepth, span + patch.Radius * 0.5f) },
            Position = new Vector3(0f, surfaceTop - volumeDepth * 0.5f, 0f),
            Rotation = new Vector3(0f, Mathf.Atan2(ex, ez), 0f),
        });
        return volume;
    }

    /// <summary>
    /// Main-thread wrapper that builds and uploads ribbon data with the node's current settings.
    /// </summary>
    private ArrayMesh BuildRibbon(List<WaterPatch> run, float originX, float originZ)
    {
        return UploadRibbonMesh(BuildRibbonMeshData(
            _field, run, originX, originZ, FlowPerGradient, MinFlowSpeed, MaxFlowSpeed
        ));
    }

    /// <summary>
    /// Turns a contiguous, index-sorted stretch of river patches into a ribbon: one centre sample
    /// per patch endpoint (patch count + 1), smoothed speed and fall, Catmull-Rom subdivision, a
    /// left/right vertex pair per sample and a half-disc cap at each end. Positions are relative to
    /// originX/Z, and the method is static so the worker can call it.
    /// </summary>
    internal static RibbonMeshData BuildRibbonMeshData(
        TerrainField field, List<WaterPatch> run, float originX, float originZ,
        float flowPerGradient, float minFlowSpeed, float maxFlowSpeed
    )
    {
        int sample_count = run.Count + 1;
        Vector3[] centre = new Vector3[sample_count];
        float[] radius = new float[sample_count], speed = new float[sample_count];
        // Each node takes the larger normalised speed of the patches on either side, and the last
        // node takes the last patch's. Example: flows 1 and 3 with a maximum of 4 give node speeds
        // 0.25, 0.75, 0.75.
        for (int i = 0; i < run.Count; i++)
        {
            var patch = run[i];
            float dx = patch.Bx - patch.Ax, dz = patch.Bz - patch.Az;
            Vector3 flow = FlowAlong(patch, dx, dz, Mathf.Sqrt(dx * dx + dz * dz),
                flowPerGradient, minFlowSpeed, maxFlowSpeed);
            // The 0.01 floor keeps a zero MaxFlowSpeed from dividing by zero.
            float direct = (float)(flow.Length() / Mathf.Max(maxFlowSpeed, 0.01f));
            speed[i] = Mathf.Max(speed[i], direct);
            speed[i + 1] = direct;
        }

        // Sample 0 is the first patch's A end and sample i + 1 is patch i's B end; the A ends of
        // later patches are not read.
        centre[0] = new Vector3(run[0].Ax - originX, run[0].SurfaceA, run[0].Az - originZ);
        radius[0] = run[0].Radius;
        for (int i = 0; i < run.Count; i++)
        {
            var patch = run[i];
            centre[i + 1] = new Vector3(patch.Bx - originX, patch.SurfaceB, patch.Bz - originZ);
            radius[i + 1] = patch.Radius;
            // Radius follows the same rule as speed: each node takes the wider of its two
            // neighbouring patches.
            radius[i] = Mathf.Max(radius[i], patch.Radius);
        }

        SmoothAlong(speed);
        Subdivide(ref centre, ref radius, ref speed);
        sample_count = centre.Length;
        float[] fall = new float[sample_count];
        for (int i = 0; i < sample_count; i++)
        {
            // Central difference over the neighbouring samples, one-sided at the ends. Example:
            // upstream y 10 and downstream y 9, 4 m apart horizontally, give a fall of 0.25.
            Vector3 upstream = centre[Mathf.Max(i - 1, 0)], downstream = centre[Mathf.Min(i + 1, sample_count - 1)];
            Vector2 horizontal = Flat(downstream - upstream);
            float horizontalDistance = (float)horizontal.Length();
            // Surface descent per horizontal metre, clamped to 0..1 for the shader.
            fall[i] = horizontalDistance > 0.001f
                ? (float)Mathf.Clamp((upstream.Y - downstream.Y) / horizontalDistance, 0f, 1f)
                : 0f;
        }
        SmoothAlong(fall);

        // The deck is two vertices per sample; each end is closed with a half-disc cap fanned from
        // its end node.
        int vertexCount = sample_count * 2;
        int capVertices = CapSteps + 2;
        int totalVertexCount = vertexCount + capVertices * 2;
        // Fade the surface out toward the coast by the ground height above sea level.
        const float mouthFadeFrom = MouthFadeFrom, mouthFadeTo = MouthFadeTo;
        float[] shore = new float[sample_count];
        for (int i = 0; i < sample_count; i++)
        {
            // Without a field the ground counts as infinitely high, so the shore fade stays at 1.
            float land = field == null ? float.MaxValue : field.BaseHeight((float)(centre[i].X + originX), (float)(centre[i].Z + originZ));
            shore[i] = Mathf.SmoothStep(mouthFadeFrom, mouthFadeTo, land);
        }
        // Keep the surface slightly above sea datum.
        for (int i = 0; i < sample_count; i++) centre[i].Y = Mathf.Max(centre[i].Y, 0.02f);
        Vector3[] vertices = new Vector3[totalVertexCount];
        Vector3[] normals = new Vector3[totalVertexCount];
        Vector2[] uvs = new Vector2[totalVertexCount];
        Vector2[] banks = new Vector2[totalVertexCount];
        Color[] colours = new Color[totalVertexCount];
        float[] tangents = new float[totalVertexCount * 4];
        Vector3[] lateralByNode = new Vector3[sample_count];
        Vector3[] nodeNormals = new Vector3[sample_count];
        float[] distanceByNode = new float[sample_count];
        float distance = 0;
        for (int i = 0; i < sample_count; i++)
        {
            Vector3 toMinus = i > 0 ? centre[i] - centre[i - 1] : Vector3.Zero;
            Vector3 toPlus = i + 1 < sample_count ? centre[i + 1] - centre[i] : Vector3.Zero;
            // The lateral direction follows the bisector of the incoming and outgoing flat directions.
            Vector2 flatTo = Flat(toMinus).Normalized(), flatAfter = Flat(toPlus).Normalized();
            // At an end one direction is zero, so the bisector is the single neighbouring
            // direction; when both are zero or cancel in a full reversal, it falls back to
            // Vector2.Down.
            Vector2 bisector = (flatTo + flatAfter).Normalized();
            if (bisector == Vector2.Zero)
            {
                bisector = Vector2.Down;
            }
            // The bisector turned 90° in the horizontal plane; vertex 2i lies on one side of the
            // centre and 2i + 1 on the other.
            Vector3 lateral = new(bisector.Y, 0f, -bisector.X);
            lateralByNode[i] = lateral;
            vertices[i * 2] = centre[i] - lateral * radius[i];
            vertices[i * 2 + 1] = centre[i] + lateral * radius[i];
            // The chord across the neighbouring samples crossed with the lateral gives a normal
            // that tilts with the slope.
            Vector3 tangent = ((i + 1 < sample_count ? centre[i + 1] : centre[i]) -
                (i > 0 ? centre[i - 1] : centre[i])).Cross(lateral);
            // Face up; a degenerate or non-finite normal falls back to straight up.
            Vector3 tangentUnit = tangent.Normalized();
            if (tangentUnit.Y < 0) tangentUnit = -tangentUnit;
            if (!tangentUnit.IsFinite() || tangentUnit.LengthSquared() < 0.5f) tangentUnit = Vector3.Up;
            nodeNormals[i] = tangentUnit;
            normals[i * 2] = tangentUnit; normals[i * 2 + 1] = tangentUnit;
            if (i > 0) distance += (float)(centre[i] - centre[i - 1]).Length();
            distanceByNode[i] = distance;
            // U runs from 0 to the full width in metres, and V is the distance along the centre
            // line in metres.
            uvs[i * 2] = new Vector2(0, distance); uvs[i * 2 + 1] = new Vector2(radius[i] * 2, distance);
            banks[i * 2] = new Vector2(0f, 0f);
            banks[i * 2 + 1] = new Vector2(1f, 0f);
            colours[i * 2] = colours[i * 2 + 1] = new Color(speed[i], shore[i], fall[i], 1);
            for (int c = 0; c < 2; c++)
            {
                int vertex = (i * 2 + c) * 4;
                // Both deck vertices use the lateral direction as tangent, with w = 1.
                tangents[vertex] = (float)lateral.X; tangents[vertex + 1] = 0; tangents[vertex + 2] = (float)lateral.Z; tangents[vertex + 3] = 1;
            }
        }

        // Two triangles per span plus CapSteps triangles for each of the two caps.
        int[] indices = new int[(sample_count - 1) * 6 + CapSteps * 3 * 2];
        for (int i = 0; i < sample_count - 1; i++)
        {
            int a = i * 2, b = a + 1, c = a + 2, d = a + 3;
            int index = i * 6;
            indices[index] = a; indices[index + 1] = c; indices[index + 2] = b;
            indices[index + 3] = b; indices[index + 4] = c; indices[index + 5] = d;
        }

        // Round both ends of the ribbon with a half-disc cap.
        int end_index = (sample_count - 1) * 6;
        for (int node_index = 0; node_index < 2; node_index++)
        {
            int node = node_index == 0 ? 0 : sample_count - 1;
            Vector3 lateral = lateralByNode[node];
            void SetCorner(int index, Vector3 position, float distanceX, float distanceZ, float bank)
            {
                vertices[index] = position;
                normals[index] = nodeNormals[node];
                uvs[index] = new Vector2(distanceX, distanceZ);
                banks[index] = new Vector2(bank, 0);
                colours[index] = new Color(speed[node], shore[node], fall[node], 1);
                tangents[index * 4] = (float)lateral.X; tangents[index * 4 + 1] = 0;
                tangents[index * 4 + 2] = (float)lateral.Z; tangents[index * 4 + 3] = 1;
            }
            // Points outward past the end: against the flow at the first node, with it at the
            // last.
            Vector3 along = new Vector3(-lateral.Z, 0, lateral.X) * (float)(node_index == 0 ? -1 : 1);
            float r = radius[node];
            int cap_first = vertexCount + node_index * capVertices;
            // Cap centre: U sits mid-width at r and bank X at 0.5, matching the middle of the
            // deck.
            SetCorner(cap_first, centre[node], r, distanceByNode[node], 0.5f);
            for (int i = 0; i <= CapSteps; i++)
            {
                // The angle runs 0 to π, so the rim starts at the -lateral edge, bulges outward
                // along 'along' and ends at the +lateral edge, landing exactly on the deck's two
                // edge vertices.
                float a = (float)(Mathf.Pi * i / CapSteps);
                float rayX = -Mathf.Cos(a), rayZ = Mathf.Sin(a);
                Vector3 position = centre[node] + lateral * (rayX * r) + along * (rayZ * r);
                float ringDistance = distanceByNode[node] + rayZ * r * (node_index == 0 ? -1 : 1);
                // U goes from 0 to 2r across the cap like the deck, and V keeps growing outward,
                // becoming less than the node's distance at the start cap.
                SetCorner(cap_first + 1 + i, position, r + rayX * r, ringDistance, 0);
            }

            // Radial triangles over every cap segment.
            for (int segment = 0; segment < CapSteps; segment++)
            {
                int current = cap_first + 1 + segment, next = current + 1;
                indices[end_index++] = cap_first;
                // Winding is swapped between the caps because their outward directions are
                // opposite, so both keep the same facing.
                indices[end_index++] = node_index == 0 ? next : current;
                indices[end_index++] = node_index == 0 ? current : next;
            }
        }
        return new RibbonMeshData
        {
            StartIndex = run[0].Index,
            Vertices = vertices,
            Normals = normals,
            Uvs = uvs,
            Banks = banks,
            Colours = colours,
            Tangents = tangents,
            Indices = indices,
        };
    }

    /// <summary>
    /// Banks go into the second UV channel and Colours into vertex colour; tangents use the flat
    /// four-floats-per-vertex layout.
    /// </summary>
    private static ArrayMesh UploadRibbonMesh(RibbonMeshData data)
    {
        using var arrays = new Godot.Collections.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = data.Vertices;
        arrays[(int)Mesh.ArrayType.Normal] = data.Normals;
        arrays[(int)Mesh.ArrayType.TexUV] = data.Uvs;
        arrays[(int)Mesh.ArrayType.TexUV2] = data.Banks;
        arrays[(int)Mesh.ArrayType.Color] = data.Colours;
        arrays[(int)Mesh.ArrayType.Tangent] = data.Tangents;
        arrays[(int)Mesh.ArrayType.Index] = data.Indices;

        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        return mesh;
    }

    /// <summary>World-space horizontal flow over one transect, or zero for a degenerate span.</summary>
    private Vector3 FlowAlong(WaterPatch patch, float dx, float dz, float span)
    {
        return FlowAlong(patch, dx, dz, span, FlowPerGradient, MinFlowSpeed, MaxFlowSpeed);
    }

    /// <summary>
    /// Speed grows with the square root of the gradient and is clamped. An uphill span (SurfaceB
    /// above SurfaceA) has zero drop and gets MinFlowSpeed. Example: a 1 m drop over 25 m gives 9 ×
    /// √0.04 = 1.8 m/s along A to B.
    /// </summary>
    private static Vector3 FlowAlong(WaterPatch patch, float dx, float dz, float span,
        float flowPerGradient, float minFlowSpeed, float maxFlowSpeed)
    {
        if (span < 0.001f)
        {
            return Vector3.Zero;
        }
        float drop = Mathf.Max(patch.SurfaceA - patch.SurfaceB, 0f);
        float gradient = drop / span;
        float rate = Mathf.Clamp(flowPerGradient * Mathf.Sqrt(gradient), minFlowSpeed, maxFlowSpeed);
        return new Vector3(dx / span, 0f, dz / span) * rate;
    }

    /// <summary>
    /// Two passes of a 1-2-1 kernel with the endpoints held fixed. Example: 0, 4, 0 becomes 0, 2, 0
    /// and then 0, 1, 0; arrays shorter than three are left unchanged.
    /// </summary>
    private static void SmoothAlong(float[] values)
    {
        if (values.Length < 3) return;
        var smoothed = new float[values.Length];
        for (int pass = 0; pass < 2; pass++)
        {
            smoothed[0] = values[0];
            smoothed[smoothed.Length - 1] = values[values.Length - 1];
            for (int i = 1; i < values.Length - 1; i++)
                smoothed[i] = (values[i - 1] + 2 * values[i] + values[i + 1]) * 0.25f;
            smoothed.CopyTo(values, 0);
        }
    }

    /// <summary>
    /// Replaces each span with 1 to 8 evenly spaced samples, about one per RibbonStep metres
    /// horizontally, interpolating radius and speed linearly, and keeps the final sample. Example:
    /// two samples 7 m apart give ceil(7 / 3) = 3 steps, so 4 samples. Fewer than two samples are
    /// returned unchanged.
    /// </summary>
    private static void Subdivide(ref Vector3[] centre, ref float[] radius, ref float[] speed)
    {
        int sourceCount = centre.Length;
        if (sourceCount < 2)
        {
            return;
        }
        var newCentre = new List<Vector3>(sourceCount * 4);
        var newRadius = new List<float>(sourceCount * 4);
        var newSpeed = new List<float>(sourceCount * 4);
        for (int span = 0; span < sourceCount - 1; span++)
        {
            Vector3 previous = centre[Mathf.Max(span - 1, 0)], current = centre[span];
            Vector3 next = centre[span + 1], after = centre[Mathf.Min(span + 2, sourceCount - 1)];
            // Catmull-Rom height between samples, clamped so it never rises above the straight line
            // between them nor dips below the lower of the two.
            int subdivisions = Mathf.Clamp(Mathf.CeilToInt(Flat(next - current).Length() / RibbonStep), 1, 8);
            for (int step = 0; step < subdivisions; step++)
            {
                float t = step / (float)subdivisions;
                var position = current.Lerp(next, t);
                float t2 = t * t, t3 = t2 * t;
                float y = (float)(0.5 * ((2 * current.Y) +
                    (-previous.Y + next.Y) * t +
                    (2 * previous.Y - 5 * current.Y + 4 * next.Y - after.Y) * t2 +
                    (-previous.Y + 3 * current.Y - 3 * next.Y + after.Y) * t3));
                // Example: current.Y 5 and next.Y 3 at t 0.5 give a straight-line height of 4; a
                // spline value of 4.3 is cut to 4, and 2.8 is raised to 3.
                position.Y = Mathf.Max(Mathf.Min(y, position.Y),
                    Mathf.Min(current.Y, next.Y));
                newCentre.Add(position);
                newRadius.Add(Mathf.Lerp(radius[span], radius[span + 1], t));
                newSpeed.Add(Mathf.Lerp(speed[span], speed[span + 1], t));
            }
        }
        newCentre.Add(centre[sourceCount - 1]); newRadius.Add(radius[sourceCount - 1]); newSpeed.Add(speed[sourceCount - 1]);
        centre = newCentre.ToArray(); radius = newRadius.ToArray(); speed = newSpeed.ToArray();
    }

    /// The horizontal part of a 3D value that this river interface treats as 2D.
    private static Vector2 Flat(Vector3 value)
    {
        return new Vector2(value.X, value.Z);
    }

    /// Vertical water depth for a `WaterPatch`: its `Depth` or a 0.6 m floor, whichever is larger, plus one metre.
    private static float VolumeDepth(WaterPatch patch)
    {
        // Example: Depth 0.3 gives 1.6 m, Depth 2 gives 3 m.
        return Mathf.Max(patch.Depth, 0.6f) + 1f;
    }
}
