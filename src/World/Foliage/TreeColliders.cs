using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.App;
using Zalteno.Core.Net;
using Zalteno.Core.World.Streaming;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Foliage {
    /// <summary>Builds trunk colliders for the trees standing around the followed target and, on the authority, around every session body.</summary>
    public sealed partial class TreeColliders : Node3D {
        public const string NodeName = "TreeColliders";
        /// <summary>Collision layer of standing trunks; saplings have a layer of their own.</summary>
        public const uint TreeLayer = 1u << 7;
        public const uint SaplingLayer = 1u << 23;
        /// <summary>
        /// Mask for queries that should hit saplings and standing trunks alike.
        /// </summary>
        public const uint AnyTreeLayer = TreeLayer | SaplingLayer;
        /// <summary>
        /// Caps frees per frame on top of the time budget.
        /// </summary>
        private const int RetiresPerFrame = 12;

        [Export] public float Radius { get; set; } = 40f;
        [Export] public float UpdateMoveThreshold { get; set; } = 8f;
        [Export] public long BuildBudgetUsec { get; set; } = 800;
        public Node3D Target { get; set; }
        public int TrunkCount => _trunks.Count;
        /// <summary>Every trunk currently built.</summary>
        public IReadOnlyCollection<TreeTrunk> Standing => _trunks.Values;
        /// <summary>The trunk built for a cell, or null when there is none.</summary>
        public TreeTrunk Find(TreeId id) => _trunks.TryGetValue(id.Packed, out TreeTrunk trunk) ? trunk : null;

        private readonly Dictionary<long, TreeTrunk> _trunks = new Dictionary<long, TreeTrunk>();
        private readonly List<TreePlacement> _pending = new List<TreePlacement>();
        private readonly Queue<TreeTrunk> _retiring = new Queue<TreeTrunk>();
        private readonly HashSet<long> _wanted = new HashSet<long>();
        private readonly List<long> _scratch = new List<long>();
        private CancellationTokenSource _cancellation = new CancellationTokenSource();
        private readonly List<Vector2> _foci = new List<Vector2>();
        private readonly List<Vector2> _laidOutAt = new List<Vector2>();
        private bool _dirty = true;
        private TerrainSurface _surface;
        private List<TreePlacement> _completed;
        private string _failure;
        private volatile bool _running;
        private bool _stale;

        /// <summary>True once a collection has been installed at least once: until then there are not the trees yet, only the absence of them.</summary>
        public bool IsReady { get; private set; }

        /// <summary>The fall ended the tree: its trunk comes out of the world now rather than when the scene moves on.</summary>
        public void Remove(TreeId id) {
            if (_trunks.Remove(id.Packed, out TreeTrunk trunk)) {
                // Detached at once so the collider is out of the world this frame, not only when
                // the queued free runs at frame end.
                trunk.GetParent()?.RemoveChild(trunk);
                trunk.QueueFree();
            }
            // A placement queued before the fell would otherwise be built again.
            for (int i = _pending.Count - 1; i >= 0; i--) if (_pending[i].Id == id) _pending.RemoveAt(i);
        }

        public void Bind(TerrainSurface surface) { _surface = surface; _dirty = true; }
        public override void _EnterTree() => FellField.CellsChanged += OnCellsChanged;
        /// <summary>A fell changes the ground here and now, so its trunk is torn down here and now too rather than on the next streamed
        /// install. A collection running or waiting was computed before the change, so it is discarded and laid out again.</summary>
        private void OnCellsChanged(IReadOnlyList<TreeId> cells) {
            foreach (TreeId id in cells) Remove(id);
            _dirty = true;
            if (_running || Volatile.Read(ref _completed) != null) _stale = true;
        }
        public override void _ExitTree() { FellField.CellsChanged -= OnCellsChanged; SaplingBend.Clear(); if (_running) _stale = true; _cancellation.Cancel(); _cancellation.Dispose(); _cancellation = new CancellationTokenSource(); }

        public override void _Process(double delta) {
            // Runs before the early return so sapling bending keeps stepping even without a
            // surface or foci.
            SaplingBend.Step((float)delta, _trunks.Values);
            if (_surface == null || !ReadFoci()) return; // nothing to stand trees around and nothing left to free
            string failure = Interlocked.Exchange(ref _failure, null);
            if (failure != null) GD.PrintErr($"[trees] collider pass failed: {failure}");
            // The foci are copied to an array because the worker reads them off the main thread
            // while _foci is cleared every frame. _laidOutAt records where this pass was laid out,
            // for FociMoved.
            if (!_running && (_dirty || FociMoved())) { _dirty = false; _laidOutAt.Clear(); _laidOutAt.AddRange(_foci); Dispatch(_foci.ToArray()); }
            Collect();
            Build();
        }

        /// <summary>Gathers the points trees are stood around: the target and, on the authority, every session body, since peers' bodies are
        /// simulated here too. Returns whether there is anything to do.</summary>
        private bool ReadFoci() {
            _foci.Clear();
            // The target counts only while travel stays low enough to walk, or always on a headless run.
            if (Target != null && GodotObject.IsInstanceValid(Target) && (LaunchOptions.Headless || TravelDetail.Height <= 45f)) _foci.Add(new Vector2(Target.GlobalPosition.X, Target.GlobalPosition.Z));
            GameSession session = GameSession.Current;
            if (session != null && session.IsAuthority)
                foreach (Node3D body in session.Bodies.Values)
                    if (body != Target && GodotObject.IsInstanceValid(body) && body.IsInsideTree()) _foci.Add(new Vector2(body.GlobalPosition.X, body.GlobalPosition.Z));
            // Keep polling while anything is still held, or trees left behind by the last body would never be freed.
            return _foci.Count > 0 || _trunks.Count > 0 || _pending.Count > 0 || _retiring.Count > 0;
        }

        private bool FociMoved() {
            if (_foci.Count != _laidOutAt.Count) return true;
            // Any focus moving UpdateMoveThreshold or more, or the number of foci changing, sets
            // off a new layout.
            for (int i = 0; i < _foci.Count; i++) if (_foci[i].DistanceTo(_laidOutAt[i]) >= UpdateMoveThreshold) return true;
            return false;
        }

        private void Dispatch(Vector2[] foci) {
            TerrainSurface surface = _surface;
            float radius = Radius;
            CancellationToken token = _cancellation.Token;
            TreeLedger ledger = FellField.Current?.Ledger ?? TreeLedger.Empty;
            // Set before the task starts so the next frame cannot dispatch a second pass while
            // this one runs.
            _running = true;
            Task.Run(() => {
                var into = new List<TreePlacement>();
                try {
                    var seen = new HashSet<long>();
                    foreach (Vector2 focus in foci) {
                        if (token.IsCancellationRequested) break;
                        Collect(surface, focus, radius, into, ledger, seen);
                    }
                }
                catch (Exception error) {
                    Interlocked.Exchange(ref _failure, error.ToString());
                }
                finally { Interlocked.Exchange(ref _completed, into); _running = false; }
            });
        }

        /// <summary>Every standing tree's placement within the radius of one focus; a tree already laid out from an earlier cell or focus is skipped.</summary>
        private static void Collect(TerrainSurface surface, Vector2 focus, float radius, List<TreePlacement> into, TreeLedger ledger, HashSet<long> seen) {
            Span<float> scratch = stackalloc float[15];
            // With Radius 40 this is 8 cells each way, so 17 by 17 = 289 cells are examined around
            // each focus.
            int cells = Mathf.CeilToInt(radius / 5f);
            TreeId centre = TreeIndex.CellOf(focus.X, focus.Y);
            // Distances are compared squared to skip the square root. Radius 40 gives a limit of
            // 1600.
            float limit = radius * radius;
            // Tree availability is read-only shared state; this loop keeps per-cell working memory stack-local.
            for (int dz = -cells; dz <= cells; dz++) {
                for (int dx = -cells; dx <= cells; dx++) {
                    TreeId id = new TreeId(centre.Cx + dx, centre.Cz + dz);
                    if (!TreeIndex.At(surface, id, 1f, scratch, out TreePlacement placement, ledger)) continue;
                    float ex = (float)(placement.Position.X - focus.X), ez = (float)(placement.Position.Z - focus.Y);
                    if (ex * ex + ez * ez > limit) continue;
                    if (!seen.Add(placement.Id.Packed)) continue; // already laid out from an earlier cell or focus
                    into.Add(placement);
                }
            }
        }

        private void Collect() {
            List<TreePlacement> completed = Interlocked.Exchange(ref _completed, null);
            if (completed == null) return;
            // This collection was computed before a fell and could still hold the felled cells, so
            // installing it would rebuild their trunks. It is dropped, and the dirty flag makes
            // the next frame lay out again.
            if (_stale) { _stale = false; _dirty = true; return; }
            _wanted.Clear();
            // Unbuilt placements from the previous collection are replaced by this one.
            _pending.Clear();
            foreach (TreePlacement placement in completed) {
                _wanted.Add(placement.Id.Packed);
                // A cell already standing keeps its trunk rather than getting a second one.
                if (!_trunks.ContainsKey(placement.Id.Packed)) _pending.Add(placement);
            }

            _scratch.Clear();
            foreach (long key in _trunks.Keys) if (!_wanted.Contains(key)) _scratch.Add(key);
            // A trunk leaves _trunks now, so a later collection that wants the cell again gets a
            // fresh trunk. Freeing waits for Build's budget. Keys are gathered first because a
            // dictionary cannot change while it is enumerated.
            foreach (long key in _scratch) { TreeTrunk trunk = _trunks[key]; _trunks.Remove(key); _retiring.Enqueue(trunk); }
            // Set even when the collection is empty: no trees is still an answer.
            IsReady = true;
        }

        private void Build() {
            if (_pending.Count == 0 && _retiring.Count == 0) return;
            long budget = StreamBudget.Allowance(BuildBudgetUsec);
            if (budget <= 0) return;
            ulong started = Time.GetTicksUsec();
            int freed = 0;
            while (_retiring.Count > 0 && freed < RetiresPerFrame) {
                TreeTrunk trunk = _retiring.Dequeue();
                // Trunks already freed or queued elsewhere are skipped and do not count toward the
                // per-frame cap.
                if (GodotObject.IsInstanceValid(trunk) && !trunk.IsQueuedForDeletion()) { trunk.QueueFree(); freed++; }
                // Running out of time while retiring ends the frame with nothing built.
                if (Time.GetTicksUsec() - started >= (ulong)budget) { StreamBudget.Spend(Time.GetTicksUsec() - started); return; }
            }
            while (_pending.Count > 0) {
                // Taking from the end keeps RemoveAt constant-time.
                TreePlacement placement = _pending[^1];
                _pending.RemoveAt(_pending.Count - 1);
                // The budget is checked only after a real build, so each frame with any budget
                // builds at least one trunk.
                if (!_trunks.ContainsKey(placement.Id.Packed)) {
                    TreeTrunk trunk = TreeTrunk.Create(placement);
                    _trunks[placement.Id.Packed] = trunk;
                    AddChild(trunk);
                    if (Time.GetTicksUsec() - started >= (ulong)budget) break;
                }
            }
            StreamBudget.Spend(Time.GetTicksUsec() - started);
        }
    }
}
