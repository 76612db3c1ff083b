/*
 * Keeps lore-note visuals standing around a target body, streaming them in and out as it moves.
 * Each frame, _Process first applies any scan a worker task has finished. When the target has
 * moved far enough and no scan is running, it starts a new scan on the thread pool. It then stands
 * queued placements within a per-frame time budget. ApplyScan and the synchronous Restream both
 * diff the scanned placements against the standing set, fading out notes that fell out of range.
 * Each note is tinted on creation by whether the journal marks it discovered, and the journal's
 * StateChanged event retints all standing notes in place.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Streaming;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Progression;

/// <summary>
/// The field agent for lore notes. Their existence and placement come from
/// <see cref="LandmarkNotes"/>. This node keeps the notes near its
/// <see cref="Target"/> standing, building each one on first stream-in.
/// </summary>
public sealed partial class NoteField : Node3D
{
    public const string NodeName = "Notes";

    /// <summary>The radius notes are streamed within.</summary>
    public const float StreamRadius = 160f;

    /// <summary>
    /// Set in _Ready and cleared in _ExitTree only while it still points at this instance, so a
    /// newer instance that replaced it keeps its slot.
    /// </summary>
    public static NoteField Current { get; private set; }

    /// <summary>The body to stream notes around.</summary>
    public Node3D Target { get; set; }

    public int StandingCount => _standing.Count;

    /// <summary>The standing note nodes, by packed id.</summary>
    private readonly Dictionary<long, Node3D> _standing = new();

    /// <summary>The seal and light of each standing note, by packed id, so the
    /// read state can be refreshed in place.</summary>
    private readonly Dictionary<long, NoteVisual> _visuals = new();

    private sealed record NoteVisual(string NoteId, MeshInstance3D Seal, OmniLight3D Light);
    /// <summary>
    /// Keys from the most recently applied scan; DrainPendingSpawns checks it so a queued placement
    /// that left range before its turn is dropped.
    /// </summary>
    private readonly HashSet<long> _wanted = new();

    /// <summary>Placements queued by the most recent scan, not yet
    /// instantiated. The frame loop stands them a few per frame
    /// (SpawnBudgetUsec).</summary>
    private readonly Queue<NotePlacement> _pendingSpawns = new();
    /// <summary>
    /// Mirrors the keys held in _pendingSpawns so a later scan cannot enqueue the same note twice;
    /// a key leaves it when its placement is dequeued.
    /// </summary>
    private readonly HashSet<long> _queuedSpawns = new();

    /// <summary>Scans run on a worker; the result is applied on the next
    /// frame.</summary>
    private int _scanRunning;
    /// <summary>
    /// Raised by movement and cleared only when a scan is dispatched, so a move made while a scan
    /// runs still triggers another scan once it ends.
    /// </summary>
    private bool _scanDirty;
    /// <summary>
    /// Cancelled on exit so a worker still running discards its result instead of publishing it.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();
    private readonly List<NotePlacement> _scratch = new();
    /// <summary>
    /// Starts far from any ordinary position, so the first frame with a target counts as moved and
    /// scans.
    /// </summary>
    private Vector3 _lastStreamAt = new(float.MaxValue, 0f, float.MaxValue);
    /// <summary>
    /// Compared squared: 20 becomes 400, so a 15-unit move (225) does not rescan but a 21-unit move
    /// (441) does.
    /// </summary>
    private const float RestreamDistance = 20f;
    /// <summary>
    /// Handed from worker to main thread with Interlocked.Exchange, so each result list is applied
    /// once.
    /// </summary>
    private List<NotePlacement> _completedScan;
    private string _scanFailure;

    /// <summary>Time budget per frame for standing queued notes.</summary>
    private const long SpawnBudgetUsec = 1_000;

    public Node3D NodeOf(NoteId id)
    {
        // Returns null both for ids not standing and for nodes the engine has already freed.
        if (!_standing.TryGetValue(id.Packed, out var node) || !GodotObject.IsInstanceValid(node)) return null;
        return node;
    }

    // ---- standing ----

    public override void _Ready()
    {
        Current = this;
        // Shared meshes and materials must exist before the first CreateNoteVisual call.
        EnsureMeshes();
        Watch(JournalStore.Current);
    }

    public override void _ExitTree()
    {
        _cancellation.Cancel();
        _cancellation.Dispose();
        // Unsubscribes from the journal so it no longer calls into this node.
        Watch(null);
        if (Current == this) Current = null;
    }

    /// <summary>Read state lives in the journal; watching it keeps the
    /// standing notes' glow in step with it.</summary>
    private JournalStore _watching;
    private void Watch(JournalStore store)
    {
        // Skipping the same store prevents subscribing RefreshReadState twice.
        if (ReferenceEquals(_watching, store)) return;
        if (_watching != null) _watching.StateChanged -= RefreshReadState;
        _watching = store;
        if (store != null) store.StateChanged += RefreshReadState;
    }

    private void RefreshReadState()
    {
        // Visuals whose seal or light has been freed are skipped rather than touched.
        foreach (var visual in _visuals.Values)
            if (GodotObject.IsInstanceValid(visual.Seal)
                && GodotObject.IsInstanceValid(visual.Light))
                ApplyReadState(visual, JournalStore.Current.IsNoteDiscovered(visual.NoteId));
    }

    private static void ApplyReadState(NoteVisual visual, bool isRead)
    {
        // These colours and energies must stay in step with the ones CreateNoteVisual sets, or a
        // retint would look different from a fresh note.
        visual.Seal.MaterialOverride = isRead ? _readGlow : _unopenedGlow;
        visual.Light.LightColor = isRead
            ? new Color(0.35f, 0.70f, 0.85f, 1f)
            : new Color(0.95f, 0.65f, 0.2f, 1f);
        visual.Light.LightEnergy = isRead ? 0.3f : 0.8f;
    }

    public override void _Process(double delta)
    {
        // Worker exceptions are carried over as text and reported here on the main thread.
        var failure = Interlocked.Exchange(ref _scanFailure, null);
        if (failure != null) GD.PushError("[NoteField] worker scan failed: " + failure);
        var completed = Interlocked.Exchange(ref _completedScan, null);
        // The finished scan is applied before a new one may be dispatched, so results apply in
        // order.
        if (completed != null) ApplyScan(completed);
        // Without a valid target nothing new is scanned or stood, though a finished scan above is
        // still applied.
        if (Target == null || !GodotObject.IsInstanceValid(Target)) return;
        var position = Target.GlobalPosition;
        if (position.DistanceSquaredTo(_lastStreamAt) >= RestreamDistance * RestreamDistance)
            _scanDirty = true;
        // The running flag keeps at most one scan in flight; a dirty flag raised meanwhile waits
        // for the next free frame.
        if (_scanDirty && Volatile.Read(ref _scanRunning) == 0 && WorldRuntime.Current is { } world)
        {
            _scanDirty = false;
            _lastStreamAt = position;
            DispatchScan(world, position);
        }
        DrainPendingSpawns();
    }

    private void DispatchScan(WorldRuntime world, Vector3 around)
    {
        var field = world.Field;
        var surface = world.Surface;
        var keep = TravelDetail.Keep(25f, 60f, 0.65f);
        // The search radius is StreamRadius scaled by TravelDetail; at zero or less the worker
        // returns an empty list, which then removes every standing note.
        var radius = TravelDetail.GroundReach(StreamRadius * keep);
        var cancellation = _cancellation.Token;
        // Raised before the task starts so the next frame already sees a scan running.
        Interlocked.Exchange(ref _scanRunning, 1);
        // Field, surface, radius and token are captured on the main thread; the worker only reads
        // them and writes its result through the shared fields.
        Task.Run(() =>
        {
            try
            {
                var scanned = new List<NotePlacement>();
                if (radius > 0f && !cancellation.IsCancellationRequested)
                    LandmarkNotes.Near(field, (float)around.X, (float)around.Z, radius, surface.Height, scanned);
                // The finally below clears the running flag on success, failure and cancellation
                // alike, so scanning never stalls.
                if (!cancellation.IsCancellationRequested)
                    Interlocked.Exchange(ref _completedScan, scanned);
            }
            catch (Exception exception) { Interlocked.Exchange(ref _scanFailure, exception.ToString()); }
            finally { Interlocked.Exchange(ref _scanRunning, 0); }
        }, cancellation);
    }

    private void ApplyScan(List<NotePlacement> scanned)
    {
        // Re-watching picks up a journal store replaced since the last scan.
        Watch(JournalStore.Current);
        _wanted.Clear();
        foreach (var placement in scanned)
        {
            var key = placement.Id.Packed;
            _wanted.Add(key);
            // Enqueued only if neither standing nor already queued.
            if (!_standing.ContainsKey(key) && _queuedSpawns.Add(key))
                _pendingSpawns.Enqueue(placement);
        }
        List<long> gone = null;
        // Keys are collected first because removing from a Dictionary while enumerating it throws.
        foreach (var (key, node) in _standing)
            if (!_wanted.Contains(key))
            {
                (gone ??= new List<long>()).Add(key);
                StreamFade.OutAndFree(node);
            }
        if (gone != null)
            foreach (var key in gone)
            {
                _standing.Remove(key);
                _visuals.Remove(key);
            }
    }

    private void DrainPendingSpawns()
    {
        if (_pendingSpawns.Count == 0) return;
        // The allowance comes from the shared StreamBudget; zero or less means no notes stand this
        // frame.
        var allowance = StreamBudget.Allowance(SpawnBudgetUsec);
        if (allowance <= 0) return;
        var start = Time.GetTicksUsec();
        while (_pendingSpawns.Count > 0)
        {
            var placement = _pendingSpawns.Dequeue();
            var key = placement.Id.Packed;
            _queuedSpawns.Remove(key);
            // Placements dropped by a newer scan, or already standing, are discarded without cost.
            if (!_wanted.Contains(key) || _standing.ContainsKey(key)) continue;
            var node = CreateNoteVisual(placement, out var visual);
            _visuals[key] = visual;
            AddChild(node);
            StreamFade.In(node);
            _standing[key] = node;
            // The time is checked after each spawn, so a positive allowance always stands at least
            // one note and may overrun by one note's cost.
            if (Time.GetTicksUsec() - start >= (ulong)allowance) break;
        }
        // Reports the time actually used back to the shared budget.
        StreamBudget.Spend(Time.GetTicksUsec() - start);
    }

    /// <summary>The synchronous variant: stands every note within
    /// <see cref="StreamRadius"/> of <paramref name="around"/> at once.</summary>
    public void Restream(Vector3 around)
    {
        // Unlike the worker path, this uses the full StreamRadius and world.HeightAt, and stands
        // every note at once with no time budget.
        if (WorldRuntime.Current is not { } world) return;
        Watch(JournalStore.Current);
        _scratch.Clear();
        // _scratch is reused between calls; this runs on the main thread only.
        LandmarkNotes.Near(world.Field, (float)around.X, (float)around.Z, StreamRadius, world.HeightAt, _scratch);
        var wanted = new HashSet<long>();
        foreach (var placement in _scratch)
        {
            wanted.Add(placement.Id.Packed);
            if (!_standing.ContainsKey(placement.Id.Packed))
            {
                var node = CreateNoteVisual(placement, out var visual);
                _visuals[placement.Id.Packed] = visual;
                AddChild(node);
                StreamFade.In(node);
                _standing[placement.Id.Packed] = node;
            }
        }
        List<long> gone = null;
        foreach (var (key, node) in _standing)
            if (!wanted.Contains(key))
            {
                (gone ??= new List<long>()).Add(key);
                StreamFade.OutAndFree(node);
            }
        if (gone != null)
            foreach (var key in gone)
            {
                _standing.Remove(key);
                _visuals.Remove(key);
            }
    }

    // ---- lookup ----

    /// <summary>The nearest note within reach, from the deterministic
    /// placements.</summary>
    public static NotePlacement? Nearest(Vector3 at, float reach = 3.5f)
    {
        if (WorldRuntime.Current is not { } world) return null;
        // Static and computed from the placements alone, so it works whether or not the note is
        // standing.
        return LandmarkNotes.Nearest(world.Field, (float)at.X, (float)at.Z, reach, world.HeightAt);
    }

    // ---- visuals ----

    private static BoxMesh _tabletMesh;
    private static BoxMesh _sealMesh;
    private static StandardMaterial3D _coverMaterial;
    private static StandardMaterial3D _unopenedGlow;
    private static StandardMaterial3D _readGlow;

    private static void EnsureMeshes()
    {
        // Built once and shared by every note across instances.
        if (_tabletMesh != null) return;
        var cover = new StandardMaterial3D { AlbedoColor = new Color(0.12f, 0.11f, 0.13f, 1f), Roughness = 0.85f, Metallic = 0.15f };
        _coverMaterial = cover;
        _unopenedGlow = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.95f, 0.65f, 0.2f, 1f),
            EmissionEnabled = true, Emission = new Color(0.95f, 0.65f, 0.2f, 1f),
            EmissionEnergyMultiplier = 2.4f,
        };
        _readGlow = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.35f, 0.7f, 0.85f, 1f),
            EmissionEnabled = true, Emission = new Color(0.35f, 0.7f, 0.85f, 1f),
            EmissionEnergyMultiplier = 1f,
        };
        _tabletMesh = new BoxMesh { Size = new Vector3(0.38f, 0.06f, 0.48f), Material = _coverMaterial };
        // The seal defaults to the unopened glow; each instance sets its own MaterialOverride for
        // the read state.
        _sealMesh = new BoxMesh { Size = new Vector3(0.12f, 0.03f, 0.24f), Material = _unopenedGlow };
    }

    /// <summary>The note's footprint: a tablet, a glowing seal and a small
    /// light, both tinted by whether the note has been read.</summary>
    private Node3D CreateNoteVisual(NotePlacement placement, out NoteVisual visual)
    {
        // The node is named after the note's id and placed and turned as the placement gives.
        var root = new Node3D
        {
            Name = placement.Id.ToString(),
            Position = placement.Position,
            Rotation = new Vector3(0f, placement.Yaw, 0f),
        };
        var journal = JournalStore.Current;
        var isRead = journal.IsNoteDiscovered(placement.NoteIdString);
        root.AddChild(new MeshInstance3D { Mesh = _tabletMesh, CastShadow = GeometryInstance3D.ShadowCastingSetting.On });
        var seal = new MeshInstance3D
        {
            Mesh = _sealMesh,
            MaterialOverride = isRead ? _readGlow : _unopenedGlow,
            Position = new Vector3(0f, 0.04f, 0f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        root.AddChild(seal);
        var light = new OmniLight3D
        {
            LightColor = isRead ? new Color(0.35f, 0.7f, 0.85f, 1f) : new Color(0.95f, 0.65f, 0.2f, 1f),
            LightEnergy = isRead ? 0.3f : 0.8f,
            OmniRange = 2.5f,
            Position = new Vector3(0f, 0.2f, 0f),
        };
        root.AddChild(light);
        // Keeping seal and light lets RefreshReadState retint them without rebuilding the note.
        visual = new NoteVisual(placement.NoteIdString, seal, light);
        return root;
    }
}
