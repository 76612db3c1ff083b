using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Persistence;
using Zalteno.Core.World.Streaming;
using Zalteno.Core.World.Terrain;
using Biome = Zalteno.Core.World.Gen.BiomeTable.Biome;

namespace Zalteno.Core.World;

// Loose boulders across every biome, seated on the terrain. The scatter is keyed on a 10 m cell
// lattice and read straight from the seed, so the same boulders stand in the same places every
// run without any save data.
// Stones arrive staggered, a few per frame within a time budget, so crossing the ring never freezes the game.
public sealed partial class StoneScatter : Node3D
{
    public const string NodeName = "StoneScatter";
    public const uint StoneLayer = 1u << 9;
    public const float CellSize = 10f;

    /// <summary>Merge sink depth.</summary>
    public const float SinkDepth = 0.1f;

    /// <summary>Cap on how far a boulder leans with a slope, so it never tips over.</summary>
    const float MaxTilt = 45f * Mathf.Pi / 180f;

    TerrainSurface _surface;

    /// <summary>
    /// How far out boulders are bothered with at all.
    /// </summary>
    /// <value>Defaults to 60 m.</value>
    [Export] public float Radius { get; set; } = 60f;

    /// <summary>
    /// Where the scan last went out, so a step measures how far the target carried it instead of
    /// rescanning on the clock. Starting way out forces the first scan the moment a target appears.
    /// </summary>
    Vector2 _lastUpdateAt = new(float.MaxValue, float.MaxValue);

    readonly Dictionary<long, Node3D> _activeStones = new();
    readonly Dictionary<long, TumblingStone> _tumblingStones = new();
    readonly List<long> _scratchDoneTumbling = new();
    int _lastOverlayVersion = -1;

    /// <summary>
    /// The yaw each stone was built to carry, remembered with its cell, so reseating a stone on the
    /// current height field keeps its rotation.
    /// </summary>
    readonly Dictionary<long, float> _yawOfCell = new();
    /// <summary>
    /// Maps a chunk body's instance id to its cell and chunk index, so PieceOf can turn a collider
    /// into a chunk.
    /// </summary>
    readonly Dictionary<ulong, (long Cell, int Piece)> _pieceOfBody = new();
    /// <summary>
    /// Chunk slots per cell, indexed like the gone bits. A broken or not-yet-built chunk is null.
    /// </summary>
    readonly Dictionary<long, Node3D[]> _piecesOfCell = new();

    double _groundCheckTimer;
    const double GroundCheckInterval = 0.4;

    /// <summary>
    /// Holds 1 while a worker scan runs. It is written with Interlocked and read with Volatile from
    /// both threads.
    /// </summary>
    int _scanRunning;
    bool _scanDirty;
    readonly HashSet<long> _wanted = new();
    readonly List<long> _scratch = new();

    /// <summary>
    /// Gone is the ledger's bitmask of chunks already broken out, bit i for chunk i.
    /// </summary>
    readonly Queue<(long Id, Vector3 At, Tier Tier, uint Gone)> _pendingSpawns = new();
    readonly Queue<PendingPiece> _pendingPieces = new();
    readonly HashSet<long> _queuedSpawns = new();

    /// <summary>Cancels the worker when the node leaves the tree, so exiting mid-scan drops the work.</summary>
    readonly CancellationTokenSource _cancellation = new();

    /// <summary>
    /// Worker results for the main thread. The failure is kept as text, and each slot is an atomic swap
    /// either side can race without locking.
    /// </summary>
    List<ScannedStone> _completedScan;
    string _scanFailure;

    /// <summary>Time budget per frame for spawning boulders, in microseconds.</summary>
    const long SpawnBudgetUsec = 1500;

    readonly PackedScene[] _smallStones = new PackedScene[3];
    readonly PackedScene[] _mediumStones = new PackedScene[3];
    readonly PackedScene[] _largeStones = new PackedScene[3];
    static ShaderMaterial _boulderMaterial;

    public static StoneScatter Current { get; private set; }
    public Node3D Target { get; set; }

    sealed class TumblingStone
    {
        public required long CellId;
        public required Node3D Root;
        public required Tier Tier;
        public Vector3 Velocity;
        public Vector3 AngularVelocity;
        public float Yaw;
        public float Age;
        public float StillTime;
        public bool HitGround;
    }

    /// <summary>Wires the terrain surface in.</summary>
    public void Bind(TerrainSurface surface)
    {
        _surface = surface;
    }

    public override void _Ready()
    {
        Current = this;
        // Triple rock variants.
        for (var i = 0; i < 3; i++)
        {
            // Variant 0 uses the bare name; variants 1 and 2 add _2 and _3. A missing scene leaves
            // a null slot, and SpawnPiece builds a fallback body instead.
            var suf = i == 0 ? "" : $"_{i + 1}";
            var small = $"res://Assets/Models/Rocks/small_stone{suf}.tscn";
            var medium = $"res://Assets/Models/Rocks/medium_stone{suf}.tscn";
            var large = $"res://Assets/Models/Rocks/large_stone{suf}.tscn";

            if (ResourceLoader.Exists(small))
                _smallStones[i] = GD.Load<PackedScene>(small);

            if (ResourceLoader.Exists(medium))
                _mediumStones[i] = GD.Load<PackedScene>(medium);

            if (ResourceLoader.Exists(large))
                _largeStones[i] = GD.Load<PackedScene>(large);
        }
    }

    public override void _ExitTree()
    {
        // Stop the worker before the node goes, so a quit mid-scan does not leave it running.
        _cancellation.Cancel();
        _cancellation.Dispose();

        if (ReferenceEquals(Current, this))
            Current = null;
    }

    public override void _Process(double delta)
    {
        if (_surface == null) return;

        // Background scanner hand-off.
        var failure = Interlocked.Exchange(ref _scanFailure, null);
        if (failure != null) GD.PushError($"[StoneScatter] worker scan failed: {failure}");
        // The failure is reported before the result is taken. Both slots are swapped to null, so
        // each is handled once.
        var done = Interlocked.Exchange(ref _completedScan, null);
        if (done != null) ApplyScan(done);

        // Tumbling runs before the target and town checks, so a stone already moving keeps moving
        // when there is no target.
        UpdateTumbling((float)delta);

        if (Target == null || !GodotObject.IsInstanceValid(Target)) return;

        // Wait for town placement before scattering stones, since boulders skip built-up sites.
        if (!_surface.Field.Civil.BuildingsReady)
            return;

        _groundCheckTimer -= delta;
        if (_groundCheckTimer <= 0f)
        {
            // The ground check runs at most every 0.4 s, and only when the terrain overlay has
            // changed since the last one.
            _groundCheckTimer = GroundCheckInterval;
            var overlayVersion = _surface.Overlay.Version;
            if (overlayVersion != _lastOverlayVersion)
            {
                _lastOverlayVersion = overlayVersion;
                CheckActiveStonesGround();
            }
        }

        var focus = Target.GlobalPosition;
        // A scan goes out once the target is more than one cell (10 m) from where the last one
        // went out. _lastUpdateAt moves only on dispatch, so movement during a running scan sets
        // the flag again and queues the next scan.
        var focusGround = new Vector2(focus.X, focus.Z);

        // Measure how far the target has actually carried the scan rather than rescanning on a flat timer.
        if (focusGround.DistanceTo(_lastUpdateAt) > CellSize)
            _scanDirty = true;

        // Hand the grid scan to a background task to keep the main thread free.
        if (_scanDirty && Volatile.Read(ref _scanRunning) == 0)
        {
            _scanDirty = false;
            _lastUpdateAt = focusGround;
            DispatchScan(focusGround);
        }

        // Drain pending spawns and individual piece spawns within our time budget.
        DrainPendingSpawns();
    }

    public void Invalidate(Rect2 area)
    {
        // Forces a rescan next frame and a ground check at the next 0.4 s tick, whatever the
        // target's movement or the overlay version.
        _lastUpdateAt = new Vector2(float.MaxValue, float.MaxValue);
        _scanDirty = true;
        _lastOverlayVersion = -1;
        if (_surface == null) return;
        // Grows the area by 3 m on each side, so stones whose chunks spread up to 1.5 m from the
        // root are still checked.
        var expanded = new Rect2(area.Position.X - 3f, area.Position.Y - 3f, area.Size.X + 6f, area.Size.Y + 6f);
        foreach (var (id, root) in _activeStones)
        {
            if (!GodotObject.IsInstanceValid(root)) continue;
            if (_tumblingStones.ContainsKey(id)) continue; // Tumbling handles its own landing
            var pos2D = new Vector2(root.Position.X, root.Position.Z);
            if (!expanded.HasPoint(pos2D)) continue;

            var targetY = _surface.Height((float)root.Position.X, (float)root.Position.Z) - SinkDepth;
            // Offset is the stone's height above the sunk ground. A stone at Y 5.3 over ground
            // height 5.0 gives target 4.9 and offset 0.4, so it tumbles. Ground risen to 5.5 gives
            // -0.7, so it is seated. Between -0.3 and 0.12 the stone is left alone.
            var offset = (float)(root.Position.Y - targetY);

            if (offset > 0.12f)
            {
                // Buried in new talus. Tumble it out rather than snapping it.
                var cx = (int)(id >> 32);
                var cz = (int)(id & 0xFFFFFFFF);
                // The tier is not stored with the stone, so it is derived again from the seed. If
                // the cell no longer passes TryPlace on the changed ground, Small is used.
                var tier = Tier.Small;
                if (TryPlace(_surface, cx, cz, out _, out var resolvedTier)) tier = resolvedTier;
                StartTumbling(id, root, tier);
            }
            else if (offset < -0.3f)
            {
                // A cut took the ground out. Seat it on the new height instead of standing it in mid air.
                var at = new Vector3(root.Position.X, targetY, root.Position.Z);
                Seat(root, at, _yawOfCell.GetValueOrDefault(id));

                // Reseat its chips on the new ground too, or each one is left where the old ground was.
                var cx = (int)(id >> 32);
                var cz = (int)(id & 0xFFFFFFFF);
                if (TryPlace(_surface, cx, cz, out _, out var resolvedTier))
                    ReseatPieces(id, root, resolvedTier);
            }
        }
    }

    /// <summary>
    /// One boulder per cell at most, so <paramref name="cx"/>/<paramref name="cz"/> is the boulder's identity.
    /// </summary>
    public static long CellId(int cx, int cz) => ((long)cx << 32) | (uint)cz;

    /// <summary>Whether a boulder stands in a cell, and where. Every client derives the same answer.</summary>
    public static bool TryPlace(TerrainSurface surface, int cx, int cz, out Vector3 position, out Tier tier)
    {
        position = Vector3.Zero;
        tier = Tier.Small;

        var roll = WorldSeed.Hash(surface.Field.Seed.Value, cx, cz, 110);
        var density = WorldSeed.Hash(surface.Field.Seed.Value, cx, cz, 111);

        // Only cells whose density roll is 0.3 or less hold a stone, about three in ten. The same
        // value then sets x within the cell.
        if (WorldSeed.ToUnit(density) > 0.3f) return false;

        var x = (cx + WorldSeed.ToUnit(density)) * CellSize;
        var z = (cz + WorldSeed.ToUnit(roll)) * CellSize;

        var h = surface.Height(x, z);
        if (h < 0f) return false; // under the sea

        if (surface.Field.Civil.Clearance(x, z, 1.5f) > 0.5f)
            return false;

        if (MonolithSites.Covers(surface.Field, x, z, 1.5f))
            return false;

        if (CampSites.Covers(surface.Field, x, z, 1f) || AirfieldSites.Covers(surface.Field, x, z, 2)) return false;

        // Bigger boulders where the ground is steep.
        var slope = surface.SlopeDegrees(x, z);
        // The chance of Large grows with slope: 0.05 on flat ground, 0.4 at 40 degrees and
        // steeper. At 20 degrees it is 0.225, giving Large 22.5%, Medium 30% and Small 47.5%.
        var chance = Mathf.Lerp(0.05f, 0.4f, Mathf.Clamp(slope / 40f, 0f, 1f));
        var pick = WorldSeed.ToUnit(roll);
        tier = pick < chance ? Tier.Large : pick < chance + 0.30f ? Tier.Medium : Tier.Small;

        // Sunk a little so the base never floats above the ground.
        position = new Vector3(x, h - SinkDepth, z);
        return true;
    }

    public static float HealthOf(Tier tier) => tier switch
    {
        Tier.Small => 20f,
        Tier.Medium => 180f,
        _ => 600f,
    };

    /// <summary>Material a boulder of this tier yields.</summary>
    public static int YieldOf(Tier tier) => tier switch
    {
        Tier.Small => 1,
        Tier.Medium => 4,
        _ => 10,
    };

    /// <summary>
    /// Rounded and never below 1. A Large rock of 15 chunks gives 10 / 15 = 0.67, rounded to 1 per
    /// chunk. A single Small stone gives 1.
    /// </summary>
    public static int YieldOfPiece(Tier tier, int pieces) =>
        Mathf.Max(1, Mathf.RoundToInt((float)YieldOf(tier) / Mathf.Max(1, pieces)));

    /// <summary>
    /// Split evenly: a Medium rock of 6 chunks gives 180 / 6 = 30 health each.
    /// </summary>
    public static float HealthOfPiece(Tier tier, int pieces) => HealthOf(tier) / Mathf.Max(1, pieces);

    /// <summary>
    /// Builds a fresh generator, so this matches the count SpawnStone draws first for the same
    /// cell.
    /// </summary>
    public static int PieceCount(long id, Tier tier) => PieceCount(RngFor(id), tier);

    public bool PieceOf(GodotObject collider, out long cell, out int piece)
    {
        cell = 0;
        piece = 0;
        if (collider == null || !_pieceOfBody.TryGetValue(collider.GetInstanceId(), out var found)) return false;
        (cell, piece) = found;
        return true;
    }

    public bool PositionOf(long cell, out Vector3 position)
    {
        position = Vector3.Zero;
        if (!_activeStones.TryGetValue(cell, out var root) || !GodotObject.IsInstanceValid(root)) return false;
        position = root.GlobalPosition;
        return true;
    }

    public bool PositionOf(long cell, int piece, out Vector3 position)
    {
        if (_piecesOfCell.TryGetValue(cell, out var pieces) && piece >= 0 && piece < pieces.Length
            && pieces[piece] is { } body && GodotObject.IsInstanceValid(body))
        {
            position = body.GlobalPosition;
            return true;
        }
        // Falls back to the stone's root when the chunk is gone or out of range.
        return PositionOf(cell, out position);
    }

    public float RadiusOf(long cell, int piece)
    {
        if (_piecesOfCell.TryGetValue(cell, out var pieces) && piece >= 0 && piece < pieces.Length && pieces[piece] is { } body && GodotObject.IsInstanceValid(body))
        {
            return ColliderRadius(body);
        }
        if (!_activeStones.TryGetValue(cell, out var root) || !GodotObject.IsInstanceValid(root)) return 0.5f;
        return ColliderRadius(root);
    }

    internal static float ColliderRadius(Node3D body)
    {
        foreach (Node child in body.GetChildren())
        {
            if (child is CollisionShape3D shape && shape.Shape is SphereShape3D sphere)
            {
                // Uses the largest global scale axis, so a stretched sphere reports its widest
                // extent. With no sphere child, the radius is 0.5.
                var scale = shape.GlobalBasis.Scale;
                return (float)(sphere.Radius * Mathf.Max(scale.X, Mathf.Max(scale.Y, scale.Z)));
            }
        }
        return 0.5f;
    }

    internal readonly record struct ScannedStone(long CellId, Vector3 At, Tier Tier);

    /// <summary>
    /// Walks the 10 m cell lattice around <paramref name="focus"/>, calling <see cref="TryPlace"/> rather
    /// than copying its rolls so the two can never disagree about where a stone is. Pure, so it can run
    /// off the main thread.
    /// </summary>
    internal static List<ScannedStone> ScanGrid(TerrainSurface surface, Vector2 focus, float radius, CancellationToken token = default)
    {
        var found = new List<ScannedStone>();
        if (radius <= 0f) return found;

        // half covers the radius in whole cells. Radius 60 gives 6, a 13 by 13 block, and the
        // circle test below trims the corners. FloorToInt keeps negative coordinates in the right
        // cell.
        var half = Mathf.CeilToInt(radius / CellSize);
        var originX = Mathf.FloorToInt(focus.X / CellSize);
        var originZ = Mathf.FloorToInt(focus.Y / CellSize);
        var radiusSq = radius * radius;

        // Read once up front instead of once per cell.
        var seed = surface.Field.Seed.Value;

        for (var dz = -half; dz <= half; dz++)
        {
            // Cancellation is checked once per row, so a cancelled scan returns a partial list.
            if (token.IsCancellationRequested) break;
            var cz = originZ + dz;
            for (var dx = -half; dx <= half; dx++)
            {
                var cx = originX + dx;

                // Cheap rejection first: the density roll and the ring distance come from two hashes,
                // so TryPlace only runs for cells that pass both.
                var spawnRoll = WorldSeed.Hash(seed, cx, cz, 111);
                if (WorldSeed.ToUnit(spawnRoll) > 0.3f) continue;

                // These rolls must use the same salts as TryPlace (111 for the spawn chance and x,
                // 110 for z), or the ring test measures a point where no stone stands.
                var cellX = (cx + WorldSeed.ToUnit(spawnRoll)) * CellSize;
                var cellZ = (cz + WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, 110))) * CellSize;
                var dxm = cellX - focus.X;
                var dzm = cellZ - focus.Y;
                if (dxm * dxm + dzm * dzm > radiusSq) continue;

                if (!TryPlace(surface, cx, cz, out var at, out var tier)) continue;
                found.Add(new ScannedStone(CellId(cx, cz), at, tier));
            }
        }
        return found;
    }

    void DispatchScan(Vector2 focus)
    {
        var surface = _surface;
        var radius = TravelDetail.GroundClutterReach(Radius);
        var token = _cancellation.Token;
        // Set before the task starts so later frames cannot dispatch a second scan. The finally
        // below clears it even when the scan throws.
        Interlocked.Exchange(ref _scanRunning, 1);

        Task.Run(() =>
        {
            try
            {
                // A newer result replaces any the main thread has not picked up yet, so only the
                // latest is applied.
                var found = ScanGrid(surface, focus, radius, token);

                // A cancelled scan may be half-built, so it is dropped.
                if (!token.IsCancellationRequested)
                    Interlocked.Exchange(ref _completedScan, found);
            }
            catch (Exception thrown)
            {
                Interlocked.Exchange(ref _scanFailure, thrown.ToString());
            }
            finally
            {
                Interlocked.Exchange(ref _scanRunning, 0);
            }
        }, token);
    }

    void ApplyScan(List<ScannedStone> scanned)
    {
        _wanted.Clear();
        foreach (var entry in scanned)
        {
            var id = entry.CellId;
            var at = entry.At;
            var tier = entry.Tier;
            _wanted.Add(id);
            if (!_activeStones.TryGetValue(id, out var existing) || !GodotObject.IsInstanceValid(existing))
            {
                // A node freed elsewhere leaves a stale entry, which is dropped so the cell can
                // spawn again. _queuedSpawns keeps a cell queued once across repeated scans until
                // it is dequeued.
                if (_activeStones.ContainsKey(id)) Forget(id);

                // Chunks already broken out of this rock stay out.
                var gone = StoneField.Current?.Ledger.GoneOf(id, BreakLedger.Now()) ?? 0;

                // Every chunk Spawn would build for this cell.
                var whole = BreakLedger.AllOf(PieceCount(id, tier));

                // A rock with every chunk gone is not spawned at all.
                if ((gone & whole) != whole && _queuedSpawns.Add(id))
                    _pendingSpawns.Enqueue((id, at, tier, gone));
            }
            else if (!_tumblingStones.ContainsKey(id))
            {
                var currentY = existing.Position.Y;
                var targetY = at.Y;
                // Drift under 0.05 m is ignored. More than 0.12 m above the new seat, it tumbles.
                // Any other difference, including every case where the stone is lower, is fixed by
                // reseating.
                if (Mathf.Abs(currentY - targetY) > 0.05f)
                {
                    if ((currentY - targetY) > 0.12f)
                    {
                        // Buried in new talus. Tumble it out of the wall.
                        StartTumbling(id, existing, tier);
                    }
                    else
                    {
                        // A cut took the ground out. Seat it on the new height instead of leaving it floating.
                        Seat(existing, at, _yawOfCell.GetValueOrDefault(id));
                        ReseatPieces(id, existing, tier);
                    }
                }
            }
        }

        // Unwanted ids are gathered first because Forget removes from _activeStones, which cannot
        // change while it is enumerated.
        _scratch.Clear();
        foreach (var id in _activeStones.Keys)
        {
            if (!_wanted.Contains(id)) _scratch.Add(id);
        }
        foreach (var id in _scratch)
        {
            Forget(id, true);
        }
    }

    void DrainPendingSpawns()
    {
        if (_pendingPieces.Count == 0 && _pendingSpawns.Count == 0) return;

        var allowance = StreamBudget.Allowance(SpawnBudgetUsec);
        if (allowance <= 0) return; // Nothing left in this frame's budget

        var start = Time.GetTicksUsec();

        // Half-built rocks finish before new ones start.
        while (_pendingPieces.Count > 0)
        {
            var piece = _pendingPieces.Dequeue();
            // Chunks whose stone was forgotten or left the ring while they waited are dropped.
            if (_wanted.Contains(piece.CellId) && _activeStones.ContainsKey(piece.CellId) && GodotObject.IsInstanceValid(piece.Root) && !piece.Root.IsQueuedForDeletion())
                SpawnPiece(piece);

            // Once draining starts, at least one chunk is handled per frame, even when that chunk
            // alone overruns the allowance.
            if (Time.GetTicksUsec() - start >= (ulong)allowance)
            {
                StreamBudget.Spend(Time.GetTicksUsec() - start);
                return;
            }
        }

        while (_pendingSpawns.Count > 0)
        {
            var (id, at, tier, gone) = _pendingSpawns.Dequeue();
            // Removed from the queued set before the checks, so a cell skipped here can be queued
            // again by a later scan.
            _queuedSpawns.Remove(id);
            if (!_wanted.Contains(id) || _activeStones.ContainsKey(id)) continue;

            // SpawnStone spends from the same start and allowance, so a large rock can stop
            // partway and leave its remaining chunks in _pendingPieces.
            SpawnStone(id, at, tier, gone, start, (ulong)allowance);
            if (Time.GetTicksUsec() - start >= (ulong)allowance) break;
        }

        StreamBudget.Spend(Time.GetTicksUsec() - start);
    }

    /// <summary>Updates the representation of a boulder after its broken chunks changed.</summary>
    public void Refresh(long id)
    {
        if (!_piecesOfCell.TryGetValue(id, out var pieces)) return;
        var gone = StoneField.Current?.Ledger.GoneOf(id, BreakLedger.Now()) ?? 0;
        // Stops once the last chunk goes, since MarkPieceDestroyed has then forgotten the cell and
        // its arrays.
        for (var i = 0; i < pieces.Length; i++)
            if ((gone & (1u << i)) != 0 && MarkPieceDestroyed(id, i)) return;
    }

    /// <summary>Removes one chunk; returns true when it was the last one and the boulder is gone.</summary>
    public bool MarkPieceDestroyed(long id, int piece)
    {
        if (!_piecesOfCell.TryGetValue(id, out var pieces) || piece < 0 || piece >= pieces.Length) return false;
        if (pieces[piece] is { } body && GodotObject.IsInstanceValid(body))
        {
            _pieceOfBody.Remove(body.GetInstanceId());
            body.QueueFree();
        }
        pieces[piece] = null;
        var visible = false;
        foreach (var remaining in pieces) if (remaining != null && GodotObject.IsInstanceValid(remaining)) { visible = true; break; }
        // Only when no live chunk remains is the cell forgotten and true returned. A repeat call
        // after that finds no entry and returns false.
        if (!visible) Forget(id);
        return !visible;
    }

    void Forget(long id, bool fade = false)
    {
        if (_activeStones.TryGetValue(id, out var node))
        {
            if (GodotObject.IsInstanceValid(node))
            {
                // Chunks are direct children of the root, so this covers every body registered for
                // the cell in _pieceOfBody.
                foreach (var child in node.GetChildren()) _pieceOfBody.Remove(child.GetInstanceId());
                _pieceOfBody.Remove(node.GetInstanceId());
                if (fade) StreamFade.OutAndFree(node);
                else node.QueueFree();
            }
            _activeStones.Remove(id);
        }
        _piecesOfCell.Remove(id);
        _yawOfCell.Remove(id);
        _tumblingStones.Remove(id);
    }

    /// <summary>
    /// A new generator per call, seeded from the cell alone, so every caller replays the same
    /// sequence for a cell.
    /// </summary>
    static RandomNumberGenerator RngFor(long id) => new()
    {
        Seed = (ulong)WorldSeed.Hash((int)(id >> 32), (int)(id & 0xFFFFFFFF), 113),
    };

    /// <summary>
    /// Both bounds are inclusive: 5 to 7 chunks for Medium, 12 to 18 for Large, all within the 32
    /// bits of the gone mask.
    /// </summary>
    static int PieceCount(RandomNumberGenerator rng, Tier tier) => tier switch
    {
        Tier.Medium => rng.RandiRange(5, 7),
        Tier.Large => rng.RandiRange(12, 18),
        _ => 1,
    };

    void SpawnStone(long id, Vector3 at, Tier tier, uint gone, ulong budgetStart, ulong allowanceUsec)
    {
        var rng = RngFor(id);

        var pieceCount = PieceCount(rng, tier);

        var root = new Node3D();

        var randYaw = (float)(WorldSeed.ToUnit(rng.Randi()) * Mathf.Tau);
        _yawOfCell[id] = randYaw;
        Seat(root, at, randYaw);
        AddChild(root);

        var pieces = new Node3D[pieceCount];
        var moss = MossFor(_surface?.Field.SurfaceBiome(at.X, at.Z) ?? Biome.Rock);

        // Both maps are filled before any chunk is built, since queued chunks are only placed
        // while the cell is in _activeStones, and they fill this same array.
        _piecesOfCell[id] = pieces;
        _activeStones[id] = root;
        bool budgetDepleted = false;

        for (var i = 0; i < pieceCount; i++)
        {
            var variant = (int)(rng.Randi() % 3);
            var spread = tier == Tier.Large ? 1.5f : 0.8f;
            float offX = 0, offZ = 0, lift = 0, scale = 1f;
            var spin = Vector3.Zero;

            // Every chunk takes its draws even when it is already broken, so the surviving chunks
            // keep the layout the seed gives them, whichever ones are gone.
            if (pieceCount > 1)
            {
                offX = (float)rng.RandfRange(-spread, spread);
                offZ = (float)rng.RandfRange(-spread, spread);
                lift = (float)rng.RandfRange(0f, spread * 0.5f);

                spin = new Vector3(
                    rng.RandfRange(0, Mathf.Tau),
                    rng.RandfRange(0, Mathf.Tau),
                    rng.RandfRange(0, Mathf.Tau)
                );

                scale = (float)rng.RandfRange(0.6f, 1.4f);
            }

            // A rock already half broken reappears as exactly what it left behind: the chunks that came out
            // stay out, the ones still in the wall stand.
            if ((gone & (1u << i)) != 0) continue;

            var item = new PendingPiece(id, root, pieces, i, tier, variant, pieceCount > 1, at, offX, offZ, lift, spin, scale, moss);
            // The first surviving chunk is always built here; the budget is checked only after
            // each one.
            if (!budgetDepleted)
            {
                SpawnPiece(item);
                // Past the frame allowance the rest of the chunks wait in the queue.
                if (Time.GetTicksUsec() - budgetStart >= allowanceUsec) budgetDepleted = true;
            }
            else
            {
                _pendingPieces.Enqueue(item);
            }
        }

        // Fade the boulder in rather than popping it into existence.
        StreamFade.In(root);
    }

    void SpawnPiece(PendingPiece item)
    {
        PackedScene mineralScene = item.Tier switch
        {
            Tier.Medium => _mediumStones[item.Variant],
            Tier.Large => _largeStones[item.Variant],
            _ => _smallStones[item.Variant],
        };

        Node3D model = mineralScene?.Instantiate<Node3D>();
        if (model == null)
        {
            model = CreateFallbackBody(item.Tier, item.Variant);
        }

        if (item.Multi)
        {
            // The ground under the chunk's own offset is mapped into the root's local frame, so
            // each chunk sits on the terrain below it although the root is tilted by its seat. The
            // lift is then added along the root's local up.
            var localGround = item.Root.Transform.AffineInverse() * GroundAt(item.BaseAt.X + item.OffsetX, item.BaseAt.Z + item.OffsetZ);
            model.Position = new Vector3(localGround.X, localGround.Y + item.Lift, localGround.Z);
            model.Rotation = item.Spin;
            model.Scale = new Vector3(item.Scale, item.Scale, item.Scale);
        }

        Dress(model, item.Moss);
        item.Root.AddChild(model);
        item.Pieces[item.Index] = model;
        _pieceOfBody[model.GetInstanceId()] = (item.CellId, item.Index);
    }

    static ShaderMaterial BoulderMaterial()
    {
        // Loaded once and shared by every boulder, with moss set per instance. Null when the
        // shader file is missing.
        if (_boulderMaterial != null || !ResourceLoader.Exists("res://Assets/Shaders/Terrain/Boulder.gdshader"))
            return _boulderMaterial;

        _boulderMaterial = new ShaderMaterial { Shader = GD.Load<Shader>("res://Assets/Shaders/Terrain/Boulder.gdshader") };
        _boulderMaterial.SetShaderParameter("rock_albedo", GD.Load<Texture2D>("res://Assets/Biomes/Rock/albedo.png"));
        _boulderMaterial.SetShaderParameter("rock_normal", GD.Load<Texture2D>("res://Assets/Biomes/Rock/normal.png"));
        _boulderMaterial.SetShaderParameter("rock_roughness", GD.Load<Texture2D>("res://Assets/Biomes/Rock/roughness.png"));
        return _boulderMaterial;
    }

    internal static float MossFor(Biome biome) => biome switch
    {
        Biome.Rainforest or Biome.Swamp => 0.85f,
        Biome.Taiga or Biome.Forest => 0.70f,
        Biome.Meadow => 0.55f,
        Biome.Tundra or Biome.Plains or Biome.Grassland => 0.35f,
        Biome.Rock or Biome.Snow or Biome.Glacier => 0.12f,
        _ => 0f, // bare stone elsewhere
    };

    static void Dress(Node node, float moss)
    {
        if (node is VisualInstance3D visual) visual.Layers |= 1u << 11;
        var material = BoulderMaterial();
        if (material == null) return;
        if (node is MeshInstance3D mesh)
        {
            mesh.MaterialOverride = material;
            mesh.SetInstanceShaderParameter("moss", moss);
        }
        foreach (var child in node.GetChildren()) Dress(child, moss);
    }

    /// <summary>
    /// The ground under a point, sunk by <see cref="SinkDepth"/>.
    /// </summary>
    Vector3 GroundAt(float x, float z) =>
        new(x, (_surface?.Height(x, z) ?? 0f) - SinkDepth, z);

    void Seat(Node3D root, Vector3 at, float yaw)
    {
        root.Position = at;
        root.Basis = SeatBasis(_surface?.Normal(at.X, at.Z) ?? Vector3.Up, yaw);
    }

    /// <summary>A basis standing against the ground's own normal with <paramref name="yaw"/> as its heading.</summary>
    public static Basis SeatBasis(Vector3 groundNormal, float yaw)
    {
        // A near-zero normal falls back to straight up.
        var up = groundNormal.LengthSquared() < 1e-4f ? Vector3.Up : groundNormal.Normalized();
        var tilt = (float)up.AngleTo(Vector3.Up);
        // Slerps part of the way back toward vertical. A normal 60 degrees off gives 45 / 60 =
        // 0.75 of the way, ending at 45 degrees.
        if (tilt > MaxTilt) up = Vector3.Up.Slerp(up, MaxTilt / tilt).Normalized();

        var heading = Vector3.Forward.Rotated(Vector3.Up, yaw);
        var side = up.Cross(heading);
        if (side.LengthSquared() < 1e-4f) return new Basis(Vector3.Up, yaw);

        side = side.Normalized();
        // Z completes the frame from side and up.
        return new Basis(side, up, side.Cross(up));
    }

    static StaticBody3D CreateFallbackBody(Tier tier, int variant)
    {
        var radius = tier switch
        {
            Tier.Large => 0.8f + variant * 0.02f,
            Tier.Medium => 0.5f + variant * 0.02f,
            _ => 0.26f + variant * 0.01f,
        };
        // Collides on layer 1 and StoneLayer (bit 9, which the editor lists as layer 10). Mask 0
        // means it detects nothing itself.
        var body = new StaticBody3D
        {
            Name = $"{tier}Stone_{variant + 1}",
            CollisionLayer = StoneLayer | 1u,
            CollisionMask = 0,
        };
        body.AddChild(new CollisionShape3D { Name = "CollisionShape3D", Shape = new SphereShape3D { Radius = radius } });

        // Dress the fallback with the shared stone model when there is one, a plain sphere otherwise.
        if (ResourceLoader.Exists("res://Assets/Items/stone/stone.glb")
            && GD.Load<PackedScene>("res://Assets/Items/stone/stone.glb")?.Instantiate() is Node3D stone)
        {
            stone.Name = "Model";
            var size = radius * 10f;
            stone.Scale = new Vector3(size, size * 0.85f, size);
            body.AddChild(stone);
        }
        else
        {
            body.AddChild(new MeshInstance3D { Name = "MeshInstance3D", Mesh = new SphereMesh { Radius = radius, Height = radius * 1.8f } });
        }
        return body;
    }
    void StartTumbling(long cellId, Node3D root, Tier tier)
    {
        // A stone already tumbling keeps its current motion.
        if (_tumblingStones.ContainsKey(cellId)) return;

        var yaw = _yawOfCell.GetValueOrDefault(cellId);
        var normal = _surface?.Normal(root.Position.X, root.Position.Z) ?? Vector3.Up;

        var downSlope = Vector3.Down;
        var alongNormal = normal;
        // Gravity projected onto the ground plane gives the downhill direction. The stone starts
        // at 1.5 m/s down it plus 0.5 m/s straight down, spinning about the axis across the slope.
        var tangent = downSlope - alongNormal * downSlope.Dot(normal);
        var tangentDir = tangent.Normalized();

        var stone = new TumblingStone
        {
            CellId = cellId,
            Root = root,
            Tier = tier,
            Yaw = yaw,
            Velocity = tangentDir * 1.5f + Vector3.Down * 0.5f,
            AngularVelocity = tangentDir.Cross(normal) * 2.0f,
            Age = 0f,
            StillTime = 0f,
            HitGround = false
        };

        _tumblingStones[cellId] = stone;
    }

    void UpdateTumbling(float dt)
    {
        if (_tumblingStones.Count == 0 || _surface == null) return;

        _scratchDoneTumbling.Clear();

        foreach (var (id, stone) in _tumblingStones)
        {
            if (!GodotObject.IsInstanceValid(stone.Root))
            {
                // A freed root ends its tumble without any reseat.
                _scratchDoneTumbling.Add(id);
                continue;
            }

            stone.Age += dt;
            // Gravity is 18 m/s². Horizontal speed decays as e^(-0.8 t) in the air and e^(-4.5 t)
            // on the ground.
            stone.Velocity += Vector3.Down * (18f * dt);

            var vxz_decay = Mathf.Exp(-0.8f * dt);
            stone.Velocity.X *= vxz_decay;
            stone.Velocity.Z *= vxz_decay;

            var oldPos = stone.Root.Position;
            var newPos = oldPos + stone.Velocity * dt;
            var height = _surface.Height(newPos.X, newPos.Z) - SinkDepth;
            var normal = _surface.Normal(newPos.X, newPos.Z);

            var onGround = newPos.Y <= height;
            if (onGround)
            {
                newPos.Y = height;
                // The sound plays only on the first ground frame after being airborne, and only
                // for impacts faster than 1.5 m/s downward.
                if (stone.Velocity.Y < -1.5f && !stone.HitGround)
                {
                    // Shale slide sound on impact
                    Audio.Sfx.Play(Audio.SfxCue.StoneCrumble, newPos, -8f);
                }
                stone.HitGround = true;

                var tangentG = Vector3.Down - normal * Vector3.Down.Dot(normal);
                if (tangentG.Length() > 0.05f)
                {
                    tangentG = tangentG.Normalized();
                    // Steepness is 1 minus the cosine of the slope angle. 30 degrees gives about
                    // 0.13, a downhill pull near 2.1 m/s².
                    var steepness = 1f - Mathf.Clamp(normal.Dot(Vector3.Up), 0f, 1f);
                    stone.Velocity += tangentG * (16f * steepness) * dt;
                }

                var vn = (float)stone.Velocity.Dot(normal);
                if (vn < 0f)
                {
                    // Removes 115% of the inward normal speed, so 15% comes back as a bounce. -2
                    // m/s into the slope leaves 0.3 m/s out of it.
                    stone.Velocity -= normal * (vn * 1.15f);
                }

                var ground_vxz_decay = Mathf.Exp(-4.5f * dt);
                stone.Velocity.X *= ground_vxz_decay;
                stone.Velocity.Z *= ground_vxz_decay;

                var rollAxis = stone.Velocity.Cross(normal);
                if (rollAxis.LengthSquared() > 0.01f)
                {
                    stone.AngularVelocity = rollAxis * 1.8f;
                }
                else
                {
                    stone.AngularVelocity *= Mathf.Exp(-6.0f * dt);
                }
            }
            else
            {
                stone.HitGround = false;
            }

            stone.Root.Position = newPos;

            var angSpeed = (float)stone.AngularVelocity.Length();
            if (angSpeed > 0.01f)
            {
                var axis = stone.AngularVelocity.Normalized();
                stone.Root.Basis = stone.Root.Basis.Rotated(axis, angSpeed * dt).Orthonormalized();
            }

            ReseatPieces(id, stone.Root, stone.Tier);

            // Settled means on the ground under 0.3 m/s (0.09 squared) for 0.35 s straight. Six
            // seconds is the cap regardless.
            if (onGround && stone.Velocity.LengthSquared() < 0.09f)
            {
                stone.StillTime += dt;
            }
            else
            {
                stone.StillTime = 0f;
            }

            if (stone.StillTime >= 0.35f || stone.Age >= 6.0f)
            {
                // Settling seats the stone against the ground with its stored yaw, dropping the
                // rotation it picked up while rolling.
                Seat(stone.Root, newPos, stone.Yaw);
                ReseatPieces(id, stone.Root, stone.Tier);
                _scratchDoneTumbling.Add(id);
            }
        }

        // Removal waits until after the loop, since the dictionary is being enumerated.
        foreach (var id in _scratchDoneTumbling)
        {
            _tumblingStones.Remove(id);
        }
    }

    void ReseatPieces(long id, Node3D root, Tier tier)
    {
        if (!_piecesOfCell.TryGetValue(id, out var pieces)) return;

        RandomNumberGenerator rng = RngFor(id);

        var pieceCount = PieceCount(rng, tier);
        if (pieceCount <= 1) return; // A single stone has no chunks to lay out

        // The yaw roll is drawn and dropped, as SpawnStone draws it before the chunks.
        rng.Randi();

        var spread = tier == Tier.Large ? 1.5f : 0.8f;

        for (var i = 0; i < pieceCount; i++)
        {
            // The variant roll is drawn and dropped so each chunk here takes eight draws, as each
            // chunk does in SpawnStone when there are several.
            var discard = rng.Randi() % 3;
            var offX = (float)rng.RandfRange(-spread, spread);
            var offZ = (float)rng.RandfRange(-spread, spread);
            var lift = (float)rng.RandfRange(0f, spread * 0.5f);

            var spin = new Vector3(
                rng.RandfRange(0, Mathf.Tau),
                rng.RandfRange(0, Mathf.Tau),
                rng.RandfRange(0, Mathf.Tau)
            );

            var scale = (float)rng.RandfRange(0.6f, 1.4f);

            if (i < pieces.Length)
            {
                var model = pieces[i];
                if (model != null && GodotObject.IsInstanceValid(model))
                {
                    var globalPos = root.GlobalPosition + new Vector3(offX, 0f, offZ);
                    var localGround = root.Transform.AffineInverse() * GroundAt(globalPos.X, globalPos.Z);
                    model.Position = new Vector3(localGround.X, localGround.Y + lift, localGround.Z);
                }
            }
        }
    }

    void CheckActiveStonesGround()
    {
        if (_surface == null || Target == null || !GodotObject.IsInstanceValid(Target)) return;

        var targetPos = Target.GlobalPosition;

        foreach (var (id, root) in _activeStones)
        {
            if (!GodotObject.IsInstanceValid(root)) continue;
            if (_tumblingStones.ContainsKey(id)) continue; // Tumbling stones handle their own landing

            var stonePos = root.GlobalPosition;
            // Only stones within 45 m of the target are checked here. Others wait for Invalidate
            // or the next scan.
            if (stonePos.DistanceSquaredTo(targetPos) > 45f * 45f) continue;

            var currentY = root.Position.Y;
            var targetY = _surface.Height(root.Position.X, root.Position.Z) - SinkDepth;
            var offset = currentY - targetY;

            if (offset > 0.12f)
            {
                // Buried in new talus. Tumble it out rather than snapping it.
                var cx = (int)(id >> 32);
                var cz = (int)(id & 0xFFFFFFFF);
                var tier = Tier.Small;
                if (TryPlace(_surface, cx, cz, out _, out var resolvedTier)) tier = resolvedTier;
                StartTumbling(id, root, tier);
            }
            else if (offset < -0.3f)
            {
                // A cut took the ground out. Seat it on the new height instead of leaving it floating there.
                var at = new Vector3(root.Position.X, targetY, root.Position.Z);
                Seat(root, at, _yawOfCell.GetValueOrDefault(id));

                // And reseat its chips on the new ground, or each one floats where the old ground was.
                var cx = (int)(id >> 32);
                var cz = (int)(id & 0xFFFFFFFF);
                if (TryPlace(_surface, cx, cz, out _, out var resolvedTier))
                    ReseatPieces(id, root, resolvedTier);
            }
        }
    }

    readonly record struct PendingPiece(
        long CellId, Node3D Root, Node3D[] Pieces, int Index, Tier Tier,
        int Variant, bool Multi, Vector3 BaseAt, float OffsetX, float OffsetZ,
        float Lift, Vector3 Spin, float Scale, float Moss);

    public enum Tier { Small, Medium, Large }
}
