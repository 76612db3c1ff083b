using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Godot;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Persistence;
using Zalteno.Core.World.Streaming;
using Zalteno.Core.World.Terrain;

namespace Zalteno.Core.World.Deposits;

/// <summary>
/// Ore deposits scattered on a cell grid around the player. Each deposit is a stack of
/// angular lumps of one rock with whatever ore runs through it, drawn from
/// <see cref="DepositKind"/>. Whether a place holds one, and which kind, come from context:
/// the frontier ring, the biome, the height and slope, and whether it sits on a road or a
/// building.
/// </summary>
public sealed partial class DepositScatter : Node3D
{
    public const string NodeName = "DepositScatter";

    public const float CellSize = 24f;
    public const float SinkDepth = 0.15f;

    public const int MaxPieces = 6;

    public Node3D? Target { get; set; }
    public static DepositScatter? Current { get; private set; }

    /// <summary>The quarries check the ground they stand on the way the stones do: the
    /// terrain deforming under them has to leave them standing, sunk, or in the air.</summary>
    private TerrainSurface? _surface;
    private double _groundCheckTimer;
    private const double GroundCheckInterval = 0.4;

    [Export] public float Radius { get; set; } = 90f;
    private const float CoreRadius = 1.15f;

    private static readonly float[] DensityByRing = [0.05f, 0.08f, 0.10f, 0.12f];
    private static readonly float[] DensityByBiome =
    [
        1.0f, 1.5f, 1.3f, 1.0f, 1.4f,
        1.0f, 0.9f, 0.75f, 0.8f, 0.9f,
        1.0f, 1.1f, 1.2f, 1.4f, 1.6f
    ];
    /// <summary>
    /// Must stay equal to the largest entry of DensityByBiome, or the early reject in TryPlace and
    /// ScanGrid would drop cells that the biome test would keep.
    /// </summary>
    private const float MaxBiomeDensity = 1.6f;

    /// <summary>Active deposits by cell id, so a cell in range and in the ledger is spawned
    /// once however often the focus moves.</summary>
    private readonly Dictionary<long, Node3D> _active = new();
    private readonly Dictionary<long, TumblingDeposit> _tumbling = new();
    private readonly List<long> _scratchDoneTumbling = [];
    private Vector2 _lastUpdateAt = new(float.MaxValue, float.MaxValue);
    /// <summary>The committed overlay's version the last ground check ran at: it moves only
    /// when a door opens, a road is laid or a building goes up, so the check is skipped
    /// while it has not.</summary>
    private int _lastOverlayVersion = -1;
    /// <summary>Body of a lump to its cell and its index within it, so one struck lump is
    /// removed on its own and the rest remembered to it.</summary>
    private readonly Dictionary<long, Node3D?[]> _piecesOfCell = new();
    private readonly Dictionary<ulong, (long Cell, int Piece)> _pieceOfBody = new();
    private readonly HashSet<long> _wanted = new();
    private readonly List<long> _scratch = [];
    /// <summary>Spawning and mesh setup comes after the diff, rate limited per frame:
    /// streaming fifty cells whose lumps and colliders have never been made before at once
    /// stalled a frame for ~50 ms, which is a visible freeze, not a hitch.</summary>
    private readonly Queue<(long Cell, Vector3 At, DepositKind Kind, uint Gone)> _pendingSpawns = new();
    private readonly HashSet<long> _queuedSpawns = [];

    private const long SpawnBudgetUsec = 1500;

    private readonly CancellationTokenSource _cancellation = new();
    private int _scanRunning;
    private bool _scanDirty;
    private List<ScannedDeposit>? _completedScan;
    private string? _scanFailure;

    private PackedScene? _lump;

    public void Bind(TerrainSurface surface) => _surface = surface;

    public override void _Ready()
    {
        Current = this;
        if (ResourceLoader.Exists("res://Assets/Items/stone/stone.glb"))
            _lump = GD.Load<PackedScene>("res://Assets/Items/stone/stone.glb");
    }

    public override void _ExitTree()
    {
        // Cancelled before disposal so a running scan stops at its next row and its result is
        // dropped.
        _cancellation.Cancel();
        _cancellation.Dispose();
        if (Current == this) Current = null;
    }

    public override void _Process(double delta)
    {
        if (_surface is null) return;

        // Exchange takes each hand-off exactly once. A newer scan that finishes before the main
        // thread reads the older one replaces it.
        string? scanFailure = Interlocked.Exchange(ref _scanFailure, null);
        if (scanFailure is not null) GD.PushError($"[DepositScatter] worker scan failed: {scanFailure}");
        List<ScannedDeposit>? scanned = Interlocked.Exchange(ref _completedScan, null);
        if (scanned is not null) ApplyScan(scanned);

        // Tumbles keep running while the target is missing or buildings are not ready.
        UpdateTumbling((float)delta);

        if (Target is null || !GodotObject.IsInstanceValid(Target))
            return;

        // Nothing is spawned or ledgered until the built overlay has committed: the holds
        // these check are shells until then, so any piece made now would sit on open terrain
        // until the player came close enough for them to notice it.
        if (!_surface.Field.Civil.BuildingsReady) return;

        // The ground under the active deposits is re-checked only when the overlay has
        // actually changed since the last check.
        _groundCheckTimer -= delta;
        // Runs at most every 0.4 s, and only does work when the overlay version changed.
        if (_groundCheckTimer <= 0)
        {
            _groundCheckTimer = GroundCheckInterval;
            int version = _surface.Overlay.Version;
            if (version != _lastOverlayVersion)
            {
                _lastOverlayVersion = version;
                CheckActiveDepositsGround();
            }
        }

        Vector3 focus = Target.GlobalPosition;
        Vector2 at = new(focus.X, focus.Z);
        // Rescans after 10 m of travel or on request. While a scan runs, the request waits in
        // _scanDirty.
        if (at.DistanceTo(_lastUpdateAt) > 10f) _scanDirty = true;
        if (_scanDirty && Volatile.Read(ref _scanRunning) == 0)
        {
            _scanDirty = false;
            _lastUpdateAt = at;
            DispatchScan(at);
        }
        DrainPendingSpawns();
    }

    /// <summary>
    /// The committed overlay changed under the area: force a rescan and re-read the ground
    /// under the deposits standing in it, letting them fall or respawning them at the new
    /// level.
    /// </summary>
    public void Invalidate(Rect2 area)
    {
        // MaxValue makes the next distance test exceed 10 m, and -1 makes the next ground check
        // run whatever the overlay version is.
        _lastUpdateAt = new Vector2(float.MaxValue, float.MaxValue);
        _scanDirty = true;
        _lastOverlayVersion = -1;
        if (_surface is null) return;
        // The edit plus a 3 m margin on every side.
        Rect2 reach = new(area.Position.X - 3f, area.Position.Y - 3f,
            area.Size.X + 6f, area.Size.Y + 6f);
        // Iterates a copy because StartTumbling, Forget and Spawn change _active.
        foreach (var (id, node) in new List<KeyValuePair<long, Node3D>>(_active))
        {
            if (!GodotObject.IsInstanceValid(node)) continue;
            if (_tumbling.ContainsKey(id)) continue;
            if (!reach.HasPoint(new Vector2(node.Position.X, node.Position.Z))) continue;
            // Expected resting height. More than 0.12 m above it, the deposit falls; more than 0.3
            // m below, it is respawned; in between, it is left alone.
            float ground = _surface.Height((float)node.Position.X, (float)node.Position.Z) - SinkDepth;
            float error = (float)(node.Position.Y - ground);
            if (error > 0.12f)
            {
                // Standing above the new ground: it starts its fall toward the terrain.
                var (cx, cz) = CellOf(id);
                if (TryPlace(_surface, cx, cz, out _, out DepositKind? kind, out _))
                    StartTumbling(id, node, kind!);
                continue;
            }
            if (error < -0.3f)
            {
                // Sunk below the new ground: respawn at the level its cell now carries.
                Vector3 at = new(node.Position.X, ground, node.Position.Z);
                var (cx, cz) = CellOf(id);
                if (TryPlace(_surface, cx, cz, out _, out DepositKind? kind, out _))
                {
                    // Passing the previous bodies keeps mined lumps missing and suppresses the
                    // fade-in.
                    var previous = _piecesOfCell.GetValueOrDefault(id) ?? [];
                    Forget(id);
                    Spawn(id, at, kind!, previous);
                }
            }
        }
    }

    /// <summary>
    /// Packs cx into the high 32 bits and cz into the low 32; casting cz to uint stops a negative
    /// cz from sign-extending over cx. Example: cx = 1, cz = -1 gives 0x00000001_FFFFFFFF, and
    /// CellOf returns (1, -1).
    /// </summary>
    public static long CellId(int cx, int cz) => ((long)cx << 32) | (uint)cz;
    public static (int Cx, int Cz) CellOf(long id) => ((int)(id >> 32), (int)(uint)id);

    // Immutable snapshot collected for main-thread consumption: the worker must not read or
    // mutate the renderer's dictionaries.
    internal readonly record struct ScannedDeposit(long CellId, Vector3 At, DepositKind Kind);

    public static bool TryPlace(TerrainSurface surface, int cx, int cz,
        out Vector3 position, out DepositKind? kind, out Frontier.Ring ring)
    {
        position = Vector3.Zero;
        kind = null;
        ring = Frontier.Ring.StartIsland;

        TerrainField field = surface.Field;
        int seed = field.Seed.Value;
        float x = (cx + 0.5f) * CellSize;
        float z = (cz + 0.5f) * CellSize;
        // The density test uses the ring at the cell centre, as ScanGrid does. The ring used by
        // Fits and returned to the caller is the one at the jittered point.
        var cellRing = Frontier.RingAt(field.Preset, x, z);

        // One roll per cell: first against the ring's density at the largest biome factor,
        // then, once the biome is known, against the biome's own.
        float roll = WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, 120));
        float ringDensity = DensityByRing[(int)cellRing];
        // One roll serves both tests. A roll above ring density × 1.6 can pass no biome, so it is
        // rejected before any terrain lookup. Example: ring 0 gives 0.05 × 1.6 = 0.08.
        if (roll > ringDensity * MaxBiomeDensity) return false;

        // Jitters the deposit to between 0.15 and 0.85 of the cell, 3.6 m to 20.4 m into a 24 m
        // cell. ScanGrid repeats this formula and the two must stay identical.
        float jx = cx + 0.15f + 0.7f * WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, 121));
        float jz = cz + 0.15f + 0.7f * WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, 122));
        x = jx * CellSize;
        z = jz * CellSize;
        float height = surface.Height(x, z);
        if (height < 0.4f) return false;   // sea floor

        // On a road or a building, or on the ground of a monolith, camp or air strip: ore
        // does not stand in the middle of them.
        if (field.Civil.Clearance(x, z, 3f, true) > 0.1f
            || Landmarks.MonolithSites.Covers(field, x, z, 3f)
            || Landmarks.CampSites.Covers(field, x, z, 3f)
            || Landmarks.AirfieldSites.Covers(field, x, z, 4f)) return false;

        float slope = surface.SlopeDegrees(x, z);
        if (slope > 38f) return false;     // cliff and gully

        ring = Frontier.RingAt(field.Preset, x, z);
        var biome = field.ClimateBiome(x, z);
        var ct = field.Continents;
        string? continent = ct?.Nearest(x, z).Id;
        // The same roll, now against the biome's own factor. Example: ring density 0.10 × biome
        // factor 0.75 = 0.075.
        if (roll > ringDensity * DensityByBiome[(int)biome]) return false;

        var all = DepositDatabase.All;
        float total = 0f;
        foreach (var candidate in all)
            if (candidate.Fits(ring, biome, height, slope, continent))
                total += candidate.Weight;

        if (total <= 0f) return false;
        // Weighted pick over the kinds that fit. Example: weights 2, 1, 1 give a total of 4. A
        // unit value of 0.6 gives pick 2.4, which goes to 0.4 and then below zero on the second
        // kind.
        float pick = WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, 123)) * total;
        foreach (var candidate in all)
        {
            if (!candidate.Fits(ring, biome, height, slope, continent)) continue;
            kind = candidate;
            pick -= candidate.Weight;
            // If rounding keeps pick from going negative, kind is left at the last kind that fits.
            if (pick < 0f) break;
        }

        position = new(x, height - SinkDepth, z);
        return true;
    }

    /// <summary>
    /// A fresh stream's first draw is the count, so this matches the count Spawn reads.
    /// </summary>
    public static int PieceCount(long id) => PieceCount(RngFor(id));
    public static float HealthOfPiece(DepositKind kind, int pieces)
        => kind.Health / Mathf.Max(1, pieces);
    /// <summary>
    /// Yields at least 1 per piece. Example: Yield 10 × richness 1.5 / 4 pieces = 3.75, rounded to
    /// 4.
    /// </summary>
    public static int YieldOfPiece(DepositKind kind, Frontier.Ring ring, int pieces)
        => Mathf.Max(1, Mathf.RoundToInt(kind.Yield * Frontier.Richness(ring) / Mathf.Max(1, pieces)));

    /// <summary>The cell's own stream: count, rotations, and the sizes the ledger answers.</summary>
    private static RandomNumberGenerator RngFor(long id)
        => new() { Seed = (ulong)WorldSeed.Hash((int)(id >> 32), (int)(uint)id, 124) };

    /// <summary>
    /// Inclusive range, 3 to 6 pieces, so a piece mask fits in the low 6 bits.
    /// </summary>
    private static int PieceCount(RandomNumberGenerator rng) => rng.RandiRange(3, MaxPieces);

    public bool PieceOf(GodotObject? collider, out long cell, out int piece)
    {
        cell = 0;
        piece = 0;
        if (collider == null || !_pieceOfBody.TryGetValue(collider.GetInstanceId(), out var at)) return false;
        cell = at.Cell;
        piece = at.Piece;
        return true;
    }

    public bool KindOf(long cell, out DepositKind kind, out Frontier.Ring ring)
    {
        kind = null!;
        ring = Frontier.Ring.StartIsland;
        // The kind is derived again from the seed and terrain, not read from a stored record.
        if (_surface == null) return false;
        var (cx, cz) = CellOf(cell);
        return TryPlace(_surface, cx, cz, out _, out kind!, out ring);
    }

    public bool PositionOf(long cell, int piece, out Vector3 position)
    {
        if (_piecesOfCell.TryGetValue(cell, out var pieces) && piece >= 0 && piece < pieces.Length
            && pieces[piece] is { } body && GodotObject.IsInstanceValid(body))
        {
            position = body.GlobalPosition;
            return true;
        }

        // The piece is gone: fall back to the deposit's own place.
        if (_active.TryGetValue(cell, out var root) && GodotObject.IsInstanceValid(root))
        {
            position = root.GlobalPosition;
            return true;
        }
        position = Vector3.Zero;
        return false;
    }

    public float RadiusOf(long cell, int piece)
    {
        if (_piecesOfCell.TryGetValue(cell, out var pieces) && piece >= 0 && piece < pieces.Length
            && pieces[piece] is { } body && GodotObject.IsInstanceValid(body))
            return StoneScatter.ColliderRadius(body);
        // Fallback radius when the piece no longer exists.
        return 0.5f;
    }

    public int ActiveCount => _active.Count;

    internal static List<ScannedDeposit> ScanGrid(
        TerrainSurface surface, Vector2 focus, float radius,
        CancellationToken token = default)
    {
        List<ScannedDeposit> scanned = [];
        if (radius <= 0f) return scanned;
        TerrainField field = surface.Field;
        int seed = field.Seed.Value;
        // Example: radius 90 m over 24 m cells gives 4, a 9 × 9 block of cells, trimmed to the
        // circle below.
        int cellRadius = Mathf.CeilToInt(radius / CellSize);
        int focusCellX = Mathf.FloorToInt(focus.X / CellSize);
        // focus.Y holds the world Z.
        int focusCellZ = Mathf.FloorToInt(focus.Y / CellSize);
        float radiusSq = radius * radius;

        for (int rz = -cellRadius; rz <= cellRadius; rz++)
        {
            // The worker yields at every row: one scan is tens of milliseconds of noise
            // evaluation and must not outlive the owner that started it.
            if (token.IsCancellationRequested) break;
            int cz = focusCellZ + rz;
            for (int rx = -cellRadius; rx <= cellRadius; rx++)
            {
                int cx = focusCellX + rx;
                float cellX = (cx + 0.5f) * CellSize;
                float cellZ = (cz + 0.5f) * CellSize;
                var ring = Frontier.RingAt(field.Preset, cellX, cellZ);
                // Cheapest reject first: the cell's hash, tested against the ring's density
                // at the largest biome factor.
                if (WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, 120)) > DensityByRing[(int)ring] * MaxBiomeDensity) continue;

                // Tests the jittered point, not the cell centre, against the radius.
                float x = (cx + 0.15f + 0.7f * WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, 121))) * CellSize;
                float z = (cz + 0.15f + 0.7f * WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, 122))) * CellSize;
                float dx = (float)(x - focus.X), dz = (float)(z - focus.Y);
                if (dx * dx + dz * dz > radiusSq) continue;
                if (!TryPlace(surface, cx, cz, out Vector3 at, out DepositKind? kind, out _)) continue;
                scanned.Add(new ScannedDeposit(CellId(cx, cz), at, kind!));
            }
        }
        return scanned;
    }

    private void DispatchScan(Vector2 focus)
    {
        TerrainSurface surface = _surface!;
        float radius = TravelDetail.GroundClutterReach(Radius);
        CancellationToken token = _cancellation.Token;
        // Set before the task starts so the next frame does not dispatch a second scan. The
        // finally block clears it whether the scan succeeds, throws or is cancelled.
        Interlocked.Exchange(ref _scanRunning, 1);
        Task.Run(() =>
        {
            try
            {
                List<ScannedDeposit> scanned = ScanGrid(surface, focus, radius, token);
                // A cancelled scan may be partial, so it is dropped rather than handed over.
                if (!token.IsCancellationRequested)
                    Interlocked.Exchange(ref _completedScan, scanned);
            }
            catch (Exception exception)
            {
                // Stale deposits remain visible this pass; the exception is preserved for
                // the main-thread log (the old synchronous pass would have propagated).
                Interlocked.Exchange(ref _scanFailure, exception.ToString());
            }
            finally
            {
                Interlocked.Exchange(ref _scanRunning, 0);
            }
        }, token);
    }

    private void ApplyScan(List<ScannedDeposit> scanned)
    {
        _wanted.Clear();
        foreach ((long id, Vector3 at, DepositKind kind) in scanned)
        {
            _wanted.Add(id);
            // A tumbling deposit is left to its fall, and differences of 0.05 m or less are
            // ignored.
            if (_active.TryGetValue(id, out var current) && GodotObject.IsInstanceValid(current))
            {
                if (!_tumbling.ContainsKey(id)
                    && Mathf.Abs(current.Position.Y - at.Y) > 0.05f)
                {
                    // The overlay moved the ground under it (something was built beneath, or a
                    // floor was taken up). Ore left standing above the new ground falls onto
                    // it; ore sunk below it is rebuilt at the level under it.
                    if (current.Position.Y - at.Y > 0.12f)
                        StartTumbling(id, current, kind);
                    else
                    {
                        var previous = _piecesOfCell[id];
                        Forget(id);
                        Spawn(id, at, kind, previous);
                    }
                }
                continue;
            }

            // Without a DepositField, no piece counts as gone.
            uint gone = DepositField.Current?.Ledger.GoneOf(id, BreakLedger.Now()) ?? 0u;
            // Skips a cell whose every lump is in the ledger as gone. Example: 4 pieces need bits
            // 0–3 all set.
            if ((gone & BreakLedger.AllOf(PieceCount(id))) == BreakLedger.AllOf(PieceCount(id)))
                continue;

            // The set keeps a cell from being queued twice when scans arrive faster than the queue
            // drains.
            if (_queuedSpawns.Add(id))
                _pendingSpawns.Enqueue((id, at, kind, gone));
        }
        _scratch.Clear();
        foreach (long id in _active.Keys)
            if (!_wanted.Contains(id)) _scratch.Add(id);
        foreach (long id in _scratch)
            Forget(id, fade: true);
    }

    private void DrainPendingSpawns()
    {
        if (_pendingSpawns.Count == 0) return;
        long allowance = StreamBudget.Allowance(SpawnBudgetUsec);
        if (allowance <= 0) return;
        ulong used = Time.GetTicksUsec();
        while (_pendingSpawns.Count > 0)
        {
            var (id, at, kind, gone) = _pendingSpawns.Dequeue();
            _queuedSpawns.Remove(id);
            // A queued entry is stale once its cell left the wanted set or was spawned by another
            // path.
            if (!_wanted.Contains(id) || _active.ContainsKey(id)) continue;
            Spawn(id, at, kind, null, gone);
            // The budget is checked after each spawn, so one spawn always runs when any allowance
            // exists, and the last can overrun it.
            if (Time.GetTicksUsec() - used >= (ulong)allowance) break;
        }
        // Reports the time actually used, including any overrun.
        StreamBudget.Spend(Time.GetTicksUsec() - used);
    }

    public bool MarkPieceDestroyed(long id, int piece)
    {
        if (!_piecesOfCell.TryGetValue(id, out var pieces) || piece < 0 || piece >= pieces.Length)
            return false;

        var body = pieces[piece];
        if (body != null && GodotObject.IsInstanceValid(body))
        {
            _pieceOfBody.Remove(body.GetInstanceId());
            body.QueueFree();
        }
        // Slots are nulled rather than removed so piece indexes stay valid for _pieceOfBody and
        // the ledger.
        pieces[piece] = null;

        // Returns true only when the last lump goes, after which the whole deposit is forgotten.
        foreach (var alive in pieces)
            if (alive != null && GodotObject.IsInstanceValid(alive)) return false;

        Forget(id);
        return true;
    }

    /// <summary>
    /// Removes the lumps of this cell that the ledger says are gone, so a player who stops
    /// reaching a lump and comes back to it finds it as it was left.
    /// </summary>
    public void Refresh(long id)
    {
        if (!_piecesOfCell.TryGetValue(id, out var pieces)) return;
        uint gone = DepositField.Current?.Ledger.GoneOf(id, BreakLedger.Now()) ?? 0u;
        // Stops at the first call that returns true, because Forget has then removed this cell's
        // array.
        for (int i = 0; i < pieces.Length; i++)
            if ((gone & (1 << i)) != 0 && MarkPieceDestroyed(id, i)) return;
    }

    private void Forget(long id, bool fade = false)
    {
        if (_active.TryGetValue(id, out var existing))
        {
            if (GodotObject.IsInstanceValid(existing))
            {
                // The root's children are the lump bodies, so this drops every lookup entry of the
                // deposit.
                foreach (var child in existing.GetChildren())
                    _pieceOfBody.Remove(child.GetInstanceId());
                // Only where the deposit leaves while it can still be seen: freeing a lump
                // on the frame it streams out is a pop the distance already paid for.
                if (fade) StreamFade.OutAndFree(existing);
                else existing.QueueFree();
            }
            _active.Remove(id);
        }
        _piecesOfCell.Remove(id);
        // Forgetting also stops a tumble, so UpdateTumbling never moves a freed root.
        _tumbling.Remove(id);
    }

    private void Spawn(long id, Vector3 at, DepositKind kind, Node3D?[]? previous,
        uint gone = 0)
    {
        var rng = RngFor(id);
        int pieces = PieceCount(rng);
        var root = new Node3D { Name = "Deposit_" + kind.Id };

        // The seat rotation is one draw: the random yaw about the normal keeps the slant
        // and settles the rest, which is what a body at rest amounts to.
        float seat = (float)(rng.Randf() * Mathf.Tau);
        root.Position = at;
        root.Basis = StoneScatter.SeatBasis(_surface?.Normal((float)at.X, (float)at.Z) ?? Vector3.Up, seat);
        AddChild(root);
        var material = MaterialFor(kind);
        float moss = StoneScatter.MossFor(_surface?.Field.SurfaceBiome((float)at.X, (float)at.Z)
            ?? BiomeTable.Biome.Forest);
        var bodies = new Node3D?[pieces];
        for (int p = 0; p < pieces; p++)
        {
            // Angular lumps, one nucleus and the rest around it.
            float orbit = (float)((p * Mathf.Tau / Mathf.Max(1, pieces - 1))
                + rng.RandfRange(-0.4f, 0.4f));
            float spread = (float)(rng.RandfRange(0.75f, 1.25f) * kind.Size);
            // The nucleus is 1.15 × Size, and each outer lump 0.45–0.7 of that.
            float size = (float)(p == 0
                ? CoreRadius * kind.Size
                : CoreRadius * kind.Size * rng.RandfRange(0.45f, 0.7f));
            // So one stack is not one shape repeated.
            var spin = new Vector3(
                (float)rng.RandfRange(0, Mathf.Tau),
                (float)rng.RandfRange(0, Mathf.Tau),
                (float)rng.RandfRange(0, Mathf.Tau));
            float squash = (float)rng.RandfRange(0.7f, 0.95f);

            // The skip comes after every draw for this piece, so a missing lump does not shift the
            // random values the later lumps read.
            bool isMissing = ((int)gone & (1 << p)) != 0;
            // A null previous means a fresh spawn, so every lump not in the ledger is built;
            // otherwise only the lumps that still existed before are rebuilt.
            bool hadInstance = previous is null || (p < previous.Length && previous[p] != null);
            if (isMissing || !hadInstance) continue;

            // Outer pieces spread over pieces − 1 even angles, each shifted by up to ±0.4 rad.
            // Example: 4 pieces put 3 outer lumps near 0, 2.09 and 4.19 rad.
            Vector3 o = p == 0 ? Vector3.Zero
                : new Vector3(Mathf.Cos(orbit) * spread, 0, Mathf.Sin(orbit) * spread);
            // The lump sits on the ground under its own place, not on the nucleus's level.
            Vector3 worldAtO = root.Transform * o;
            float wy = (float)((_surface?.Height((float)worldAtO.X, (float)worldAtO.Z) ?? root.Position.Y) - SinkDepth);
            // The offset is in the root's seated, rotated frame, so the ground point goes back
            // through the inverse transform.
            Vector3 groundAtO = root.Transform.AffineInverse()
                * new Vector3(worldAtO.X, wy, worldAtO.Z);
            var body = BuildLump(size, squash, spin, material, moss);
            // Lifts the lump by half its size so it rests on the ground rather than being centred
            // in it.
            body.Position = groundAtO + Vector3.Up * size * 0.5f;
            root.AddChild(body);
            bodies[p] = body;
            _pieceOfBody[body.GetInstanceId()] = (id, p);
        }
        _piecesOfCell[id] = bodies;

        _active[id] = root;
        // Fade only where the deposit is actually new: re-creating pieces the ledger says are
        // gone (or half of a respawn) is not something that "appeared" a second ago.
        if (previous == null) StreamFade.In(root);
    }

    /// <summary>One angular lump with its collider.</summary>
    private StaticBody3D BuildLump(float radius, float squash, Vector3 spin,
        ShaderMaterial? material, float moss)
    {
        // Layer bits 0 and 9 (1 + 512). A mask of 0 means the lump detects nothing itself.
        var body = new StaticBody3D
        {
            CollisionLayer = 513u,
            CollisionMask = 0
        };
        body.AddChild(new CollisionShape3D
        {
            // Slightly under the lump's size (0.9) so a caster walking straight through the
            // middle of one is not stopped by a shell sized to the mesh's widest point.
            Shape = new SphereShape3D { Radius = radius * 0.9f },
        });
        Node3D mesh = _lump != null ? _lump.Instantiate<Node3D>()
            : new MeshInstance3D { Mesh = new SphereMesh { Radius = 0.1f, Height = 0.2f } };
        // The model is 0.1 m in radius: scaled up to the lump's radius.
        float scale = radius * 10f;
        mesh.Scale = new Vector3(scale, scale * squash, scale);
        mesh.Rotation = spin;
        ApplyMaterial(mesh, material, moss);
        body.AddChild(mesh);
        return body;
    }

    private static void ApplyMaterial(Node node, Material? material, float moss)
    {
        // Recursive because an imported scene can hold its meshes several levels down.
        if (node is VisualInstance3D visual) visual.Layers |= 1u << 11;
        if (node is GeometryInstance3D geometry)
        {
            geometry.MaterialOverride = material;
            geometry.SetInstanceShaderParameter("moss", moss);
        }
        foreach (var child in node.GetChildren()) ApplyMaterial(child, material, moss);
    }

    /// <summary>Cached per kind rather than per deposit: the shader and its parameters are
    /// the same for every deposit of a given rock; moss stays per-instance.</summary>
    private static readonly Dictionary<string, ShaderMaterial> Materials = [];

    /// <summary>
    /// The cache is static, shared by every scatter and keyed by kind id, so two kinds with the
    /// same id would share a material.
    /// </summary>
    private static ShaderMaterial MaterialFor(DepositKind kind)
    {
        if (Materials.TryGetValue(kind.Id, out var material)) return material;
        material = new ShaderMaterial
        {
            Shader = GD.Load<Shader>("res://Assets/Shaders/Terrain/OreRock.gdshader")
        };
        material.SetShaderParameter("rock_colour", kind.Rock);
        material.SetShaderParameter("vein_colour", kind.Vein);
        material.SetShaderParameter("vein_amount", kind.VeinAmount);
        material.SetShaderParameter("vein_metal", kind.VeinMetal);
        material.SetShaderParameter("vein_roughness", kind.VeinRoughness);
        Materials[kind.Id] = material;
        return material;
    }

    private sealed class TumblingDeposit
    {
        public required long CellId;
        public required Node3D Root;
        public required DepositKind Kind;
        public Vector3 Velocity;
        public Vector3 AngularVelocity;
        public float Yaw;
        public float Age;
        public float StillTime;
        public bool HitGround;
    }

    private void StartTumbling(long cellId, Node3D root, DepositKind kind)
    {
        if (_tumbling.ContainsKey(cellId)) return;
        // A small downward component on top of the slope's projection gets it rolling from
        // rest; the lateral projection still dominates.
        var normal = _surface?.Normal((float)root.Position.X, (float)root.Position.Z) ?? Vector3.Up;
        // The slope's downhill direction: down with its normal component taken out. On flat ground
        // this is the zero vector, so the deposit only drops.
        var lateral = (Vector3.Down - normal * Vector3.Down.Dot(normal)).Normalized();
        // Seeded from the cell, so the settle yaw is the same every time this cell tumbles.
        float randomYaw = (float)(RngFor(cellId).Randf() * Mathf.Tau);
        _tumbling[cellId] = new TumblingDeposit
        {
            CellId = cellId,
            Root = root,
            Kind = kind,
            Velocity = lateral * 1.5f + Vector3.Down * 0.5f,
            AngularVelocity = lateral.Cross(normal) * 2f,
            Yaw = randomYaw,
        };
    }

    private void UpdateTumbling(float dt)
    {
        if (_tumbling.Count == 0 || _surface == null) return;
        _scratchDoneTumbling.Clear();
        foreach (var kvp in _tumbling)
        {
            long id = kvp.Key;
            var t = kvp.Value;
            if (!GodotObject.IsInstanceValid(t.Root))
            {
                _scratchDoneTumbling.Add(id);
                continue;
            }
            t.Age += dt;

            // Gravity, then slope follow, the push back along the ground normal, damping and
            // roll.
            t.Velocity += Vector3.Down * 18.0f * dt;
            t.Velocity.X *= Mathf.Exp(-0.8f * dt);
            t.Velocity.Z *= Mathf.Exp(-0.8f * dt);
            var newPos = t.Root.Position + t.Velocity * dt;
            // The ground level under the new position, with the same sink depth a seated deposit
            // has.
            float groundY = _surface.Height((float)newPos.X, (float)newPos.Z) - SinkDepth;
            var groundNormal = _surface.Normal((float)newPos.X, (float)newPos.Z);

            bool touching = newPos.Y <= groundY;
            if (touching)
            {
                newPos.Y = groundY;
                // Plays the sound once per landing, only when the impact is faster than 1.5 m/s.
                // HitGround resets while airborne, so each new landing can play it.
                if (t.Velocity.Y < -1.5f && !t.HitGround)
                    Audio.Sfx.Play(Audio.SfxCue.StoneCrumble, newPos, -8f);
                t.HitGround = true;

                var horiz = Vector3.Down - groundNormal * Vector3.Down.Dot(groundNormal);
                if (horiz.Length() > 0.05f)
                {
                    horiz = horiz.Normalized();
                    // Zero on flat ground, growing as the normal tilts. Example: a 30° slope gives
                    // 1 − cos 30° ≈ 0.134.
                    float influence = (float)(1f - Mathf.Clamp(groundNormal.Dot(Vector3.Up), 0f, 1f));
                    t.Velocity += horiz * (16f * influence * dt);
                }
                float velNorm = (float)t.Velocity.Dot(groundNormal);
                // Removes the inward normal velocity and 15 % more, so a landing leaves a slight
                // rebound. Example: -2 m/s into the ground becomes +0.3 m/s out of it.
                if (velNorm < 0) t.Velocity -= groundNormal * velNorm * 1.15f;
                t.Velocity.X *= Mathf.Exp(-4.5f * dt);
                t.Velocity.Z *= Mathf.Exp(-4.5f * dt);

                // A lump rolls about the axis of its velocity crossed with the ground normal.
                // Below 0.1 m/s it slows its spin instead.
                var torque = t.Velocity.Cross(groundNormal);
                if (torque.LengthSquared() > 0.01f)
                    t.AngularVelocity = torque * 1.8f;
                else
                    t.AngularVelocity *= Mathf.Exp(-6.0f * dt);
            }
            else t.HitGround = false;

            t.Root.Position = newPos;
            float angSpeed = (float)t.AngularVelocity.Length();
            if (angSpeed > 0.01f)
            {
                var axis = t.AngularVelocity.Normalized();
                // Re-orthonormalised each frame so repeated small rotations do not skew the basis.
                t.Root.Basis = t.Root.Basis.Rotated(axis, angSpeed * dt).Orthonormalized();
            }
            // Keep every lump on the ground under it as the root tumbles.
            ReseatLumps(id, t.Root, t.Kind);

            // 0.09 is 0.3² and means slower than 0.3 m/s. The deposit settles after 0.35 s still
            // on the ground, or after 6 s whatever happens.
            if (touching && t.Velocity.LengthSquared() < 0.09f)
                t.StillTime += dt;
            else
                t.StillTime = 0f;

            if (t.StillTime >= 0.35f || t.Age >= 6f)
            {
                // Snap the root upright in place and re-seat the lumps on the ground the
                // final position settles into.
                t.Root.Basis = StoneScatter.SeatBasis(_surface?.Normal((float)newPos.X, (float)newPos.Z)
                    ?? Vector3.Up, t.Yaw);
                ReseatLumps(id, t.Root, t.Kind);
                _scratchDoneTumbling.Add(id);
            }
        }
        // Removed after the loop because the dictionary cannot change while it is enumerated.
        foreach (long id in _scratchDoneTumbling)
            _tumbling.Remove(id);
    }

    /// <summary>Re-seats a moving deposit's lumps onto the terrain under them.</summary>
    private void ReseatLumps(long id, Node3D root, DepositKind kind)
    {
        if (!_piecesOfCell.TryGetValue(id, out var pieces)) return;
        var rng = RngFor(id);
        int count = PieceCount(rng);
        // The seat yaw is drawn too, as Spawn draws it before any piece.
        rng.Randf();
        for (int p = 0; p < count; p++)
        {
            // Draw the same values Spawn does, in the same order.
            float orbit = (float)((p * Mathf.Tau / Mathf.Max(1, count - 1)) + rng.RandfRange(-0.4f, 0.4f));
            float spread = (float)(rng.RandfRange(0.75f, 1.25f) * kind.Size);
            float size = (float)(p == 0
                ? CoreRadius * kind.Size
                : CoreRadius * kind.Size * rng.RandfRange(0.45f, 0.7f));
            // Consumes the three spin draws and the squash draw without using them, so the next
            // piece's orbit, spread and size are read at the same point of each piece's draw
            // pattern.
            rng.RandfRange(0, Mathf.Tau); rng.RandfRange(0, Mathf.Tau); rng.RandfRange(0, Mathf.Tau);
            rng.RandfRange(0.7f, 0.95f);

            if (p >= pieces.Length || pieces[p] is not { } body || !GodotObject.IsInstanceValid(body)) continue;
            Vector3 o = p == 0 ? Vector3.Zero
                : new Vector3(Mathf.Cos(orbit) * spread, 0, Mathf.Sin(orbit) * spread);
            Vector3 worldAtO = root.Transform * o;
            float wy = (float)((_surface?.Height((float)worldAtO.X, (float)worldAtO.Z) ?? root.Position.Y) - SinkDepth);
            Vector3 groundAtO = root.Transform.AffineInverse()
                * new Vector3(worldAtO.X, wy, worldAtO.Z);
            body.Position = groundAtO + Vector3.Up * size * 0.5f;
        }
    }

    private void CheckActiveDepositsGround()
    {
        if (_surface == null || Target == null || !GodotObject.IsInstanceValid(Target))
            return;
        Vector3 focus = Target.GlobalPosition;
        foreach (var (id, node) in new List<KeyValuePair<long, Node3D>>(_active))
        {
            if (!GodotObject.IsInstanceValid(node)) continue;
            if (_tumbling.ContainsKey(id)) continue;
            // 2025 is 45², so only deposits within 45 m are re-checked.
            if (node.GlobalPosition.DistanceSquaredTo(focus) > 2025f) continue;

            float expected = _surface.Height((float)node.Position.X, (float)node.Position.Z) - SinkDepth;
            float drift = (float)(node.Position.Y - expected);
            if (drift > 0.12f)
            {
                var (cx, cz) = CellOf(id);
                if (TryPlace(_surface, cx, cz, out _, out DepositKind? kind, out _))
                    StartTumbling(id, node, kind!);
            }
            else if (drift < -0.3f)
            {
                Vector3 root = new(node.Position.X, expected, node.Position.Z);
                var (cx, cz) = CellOf(id);
                if (TryPlace(_surface, cx, cz, out _, out DepositKind? kind, out _))
                {
                    var previous = _piecesOfCell.GetValueOrDefault(id) ?? [];
                    Forget(id);
                    Spawn(id, root, kind!, previous);
                }
            }
        }
    }
}
