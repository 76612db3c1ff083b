using System;
using System.Collections.Generic;
using System.Linq;
using Zalteno.Core.Audio;
using Zalteno.Core.World.Gen;
using Zalteno.Core.World.Landmarks;
using Zalteno.Core.World.Persistence;
using Zalteno.Core.World.Streaming;
using Zalteno.Core.World.Terrain;
using static Zalteno.Core.World.Gen.Frontier;
using BiomesW = Zalteno.Core.World.Gen.BiomeTable;

namespace Zalteno.Core.World.Deposits;

/// <summary>Ore deposits scattered around the target, at most one per grid cell. Each deposit is
/// a few rock pieces that can be mined one at a time.
/// <para>
/// The kinds come from <see cref="DepositDatabase"/>.
/// </para>
/// </summary>
public sealed partial class DepositScatter : global::Godot.Node3D {
    public const string NodeName = "DepositScatter";
    public const float CellSize = 24f;
    // How far a deposit sits below the ground.
    public const float SinkDepth = 0.15f;
    public const int MaxPieces = 6;
    // Radius of the core piece, before the kind's size is applied.
    private const float CoreRadius = 1.15f;

    /// <summary>The share of cells that may hold a deposit, by ring. Multiplied with the biome's
    /// factor below.</summary>
    private static readonly float[] DensityByRing = { 0.05f, 0.08f, 0.10f, 0.12f };

    /// <summary>How much of a cell is actually deposit, by climate biome.</summary>
    private static readonly float[] DensityByBiome = {
             1.0f,  1.5f,  1.3f,  1.0f,  1.4f,    1.0f,  0.9f, 0.75f, 0.8f,  0.9f,   1.0f, 1.1f, 1.2f, 1.4f, 1.6f,
    };

    /// <summary>
    /// This must equal the largest entry of DensityByBiome. If it were lower, the early test in
    /// TryPlace would reject cells that their biome would accept.
    /// </summary>
    private const float MaxBiomeDensity = 1.6f;

    // Seed salt of the placement rolls; the piece layout uses Salt + 4.
    private const int Salt = 120;

    /// <summary>Radius of the area filled with deposits.</summary>
    [global::Godot.Export] public float Radius { get; set; } = 90f;

    /// <summary>Normally the player; set before AddChild in a test.</summary>
    public global::Godot.Node3D? Target { get; set; }

    /// <summary>The scatter in the scene, set in <c>_Ready</c> and cleared when it leaves the tree.</summary>
    public static DepositScatter? Current { get; private set; }

    /// <summary>The deposit cell and piece a collider belongs to.</summary>
    public bool PieceOf(global::Godot.GodotObject? collider, out long cell, out int piece) {
        cell = 0;
        piece = 0;
        // The equality checks are always true. They only copy the found key into the out
        // parameters inside the expression.
        return collider != null
            && _pieceOfBody.TryGetValue(collider.GetInstanceId(), out (long Cell, int Piece) key)
            && (cell = key.Cell) == key.Cell
            && (piece = key.Piece) == key.Piece;
    }

    public bool KindOf(long cell, out DepositKind kind, out Ring ring) {
        kind = null;
        ring = Ring.StartIsland;
        // No surface has been bound yet, so no cell can be placed.
        if (_surface == null) {
            return false;
        }
        (int cx, int cz) = CellOf(cell);
        Godot.Vector3 _;
        return TryPlace(_surface, cx, cz, out _, out kind, out ring);
    }

    /// <summary>Where a piece of a deposit rests right now.</summary>
    public bool PositionOf(long cell, int piece, out Godot.Vector3 position) {
        if (_piecesOfCell.TryGetValue(cell, out Godot.Node3D?[]? lumps)
            && piece >= 0 && piece < lumps.Length
            && lumps[piece] is { } body
            && global::Godot.GodotObject.IsInstanceValid(body)) {
            position = body.GlobalPosition;
            return true;
        }
        // A piece without a node falls back to the deposit's own position.
        if (_active.TryGetValue(cell, out Godot.Node3D? orb) && global::Godot.GodotObject.IsInstanceValid(orb)) {
            position = orb.GlobalPosition;
            return true;
        }
        position = global::Godot.Vector3.Zero;
        return false;
    }

    /// <summary>The radius of a piece's collider, or 0.5 when the piece is not there.</summary>
    public float RadiusOf(long cell, int piece)
        => _piecesOfCell.TryGetValue(cell, out Godot.Node3D?[]? lumps)
            && piece >= 0 && piece < lumps.Length
            && lumps[piece] is { } body
            && global::Godot.GodotObject.IsInstanceValid(body)
                ? StoneScatter.ColliderRadius(body)
                : 0.5f;

    public void Bind(TerrainSurface surface) => _surface = surface;
    private TerrainSurface? _surface;
    /// <summary>
    /// The sentinel starts far away, so the first _Process with a target always scans.
    /// </summary>
    private global::Godot.Vector2 _lastUpdateAt = new(float.MaxValue, float.MaxValue);
    private double _groundCheckTimer;

    // What is up right now, by cell id.
    private readonly Dictionary<long, global::Godot.Node3D> _active = new();
    private readonly Dictionary<long, TumblingDeposit> _tumbling = new();
    private readonly List<long> _scratchDoneTumbling = new();
    private sealed class TumblingDeposit {
        public required long CellId;
        public required global::Godot.Node3D Root;
        public required DepositKind Kind;
        public global::Godot.Vector3 Velocity;
        public global::Godot.Vector3 AngularVelocity;
        public float Yaw;
        public float Age;
        public float StillTime;
        public bool HitGround;
    }
    // The pieces of each active deposit, by cell id. A destroyed piece is null.
    private readonly Dictionary<long, global::Godot.Node3D?[]> _piecesOfCell = new();
    private readonly Dictionary<ulong, (long Cell, int Piece)> _pieceOfBody = new();
    private readonly HashSet<long> _wanted = new();
    private readonly List<long> _scratch = new();

    public int ActiveCount => _active.Count;

    private static readonly Dictionary<string, global::Godot.ShaderMaterial> Materials = new();

    /// <summary>Packs a cell's coordinates into one id.</summary>
    public static long CellId(int cx, int cz) => ((long)cx << 32) | (uint)cz;

    /// <summary>The inverse of <see cref="CellId"/>.</summary>
    public static (int Cx, int Cz) CellOf(long id) => ((int)(id >> 32), (int)id);

    /// <summary>Where a cell's deposit stands, what it is made of, and the ring it is in -- or
    /// <c>false</c> where the cell holds none.
    /// <para>The density test against the ring is made <i>before</i> the surface is read, so most
    /// empty cells cost no terrain lookup.</para></summary>
    public static bool TryPlace(TerrainSurface surface, int cx, int cz,
                                out global::Godot.Vector3 position, out DepositKind kind, out Ring ring) {
        position = global::Godot.Vector3.Zero;
        kind = null!;
        ring = Ring.StartIsland;

        TerrainField field = surface.Field;
        int seed = field.Seed.Value;
        float cellCx = cx * CellSize + CellSize * 0.5f;
        float cellCz = cz * CellSize + CellSize * 0.5f;
        // The early test uses the ring at the cell's centre, but the kind is chosen with the ring
        // at the jittered spot (set below).
        Ring homeRing = RingAt(field.Preset, cellCx, cellCz);
        // The same roll is tested twice: here against the largest density any biome allows, and
        // against the biome's own density once the ground has been read.
        float test = WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, Salt));
        float ringDensity = DensityByRing[(int)homeRing];
        // This is a cheap early reject before any terrain read. In the first ring, a roll above
        // 0.05 × 1.6 = 0.08 ends here.
        if (test > ringDensity * MaxBiomeDensity) {
            return false;
        }

        // The spot is jittered inside its own cell to between 0.15 and 0.85 of the cell's width,
        // so it stays at least 3.6 units from each edge. For example, cx = 2 with a unit roll of
        // 0.5 gives jx = 2.15 + 0.35 = 2.5, so x = 60.
        float jx = cx + SinkDepth + 0.7f * WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, Salt + 1));
        float jz = cz + SinkDepth + 0.7f * WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, Salt + 2));
        float x = jx * CellSize;
        float z = jz * CellSize;

        float y = surface.Height(x, z);
        if (y < 0.4f) {
            return false; // under the sea
        }
        // A spot whose building clearance is above 0.1 within 3 units is skipped.
        if (field.Civil.Clearance(x, z, radius: 3f, requireGround: true) > 0.1f) {
            return false;
        }
        // A monolith site keeps its ground clear.
        if (MonolithSites.Covers(field, x, z, radius: 3f)) {
            return false;
        }
        float slopeDegrees = surface.SlopeDegrees(x, z);
        if (slopeDegrees > 38f) {
            return false;
        }
        ring = RingAt(field.Preset, x, z);
        BiomesW.Biome biome = field.ClimateBiome(x, z);
        // This uses the same roll as the early test, so this test can only narrow it. In the first
        // ring of a 0.75 biome, a roll must be at most 0.0375.
        if (test > ringDensity * DensityByBiome[(int)biome]) {
            return false; // passed the larger of the two densities, but not this biome's
        }

        IReadOnlyList<DepositKind> kinds = DepositDatabase.All;
        float totalWeight = 0f;
        foreach (DepositKind k in kinds) {
            if (k.Fits(ring, biome, y, slopeDegrees)) {
                totalWeight += k.Weight;
            }
        }
        if (totalWeight <= 0f) {
            return false;
        }

        // This is a weighted pick among the kinds that fit. Each fitting kind takes a slice of the
        // roll equal to its weight. If float rounding never drives the roll below zero, the last
        // fitting kind is kept.
        float roll = WorldSeed.ToUnit(WorldSeed.Hash(seed, cx, cz, Salt + 3)) * totalWeight;
        foreach (DepositKind k in kinds) {
            if (!k.Fits(ring, biome, y, slopeDegrees)) {
                continue;
            }
            kind = k;
            roll -= k.Weight;
            if (roll < 0f) {
                break;
            }
        }

        position = new global::Godot.Vector3(x, y - SinkDepth, z);
        return true;
    }

    public override void _Ready() {
        Current = this;
        // The stone mesh is optional. Without it, BuildLump falls back to a sphere.
        if (global::Godot.ResourceLoader.Exists("res://Assets/Items/stone/stone.glb")) {
            _lump = global::Godot.GD.Load<global::Godot.PackedScene>("res://Assets/Items/stone/stone.glb");
        }
    }

    public override void _ExitTree() {
        // Current is only cleared if it still points here, so a newer scatter that set itself in
        // _Ready is kept.
        if (ReferenceEquals(Current, this)) {
            Current = null;
        }
    }
    private global::Godot.PackedScene? _lump;

    public override void _Process(double delta) {
        if (_surface == null) {
            return;
        }
        // Tumbling keeps running even without a target or ready buildings, so falling deposits
        // still land.
        UpdateTumbling((float)delta);
        if (Target == null || !global::Godot.GodotObject.IsInstanceValid(Target)) {
            return;
        }
        // Placement reads the buildings' clearance, so wait until they are in.
        if (!_surface.Field.Civil.BuildingsReady) {
            return;
        }

        _groundCheckTimer -= delta;
        if (_groundCheckTimer <= 0) {
            _groundCheckTimer = GroundCheckInterval;
            CheckActiveDepositsGround();
        }

        global::Godot.Vector3 at = Target.GlobalPosition;
        var focus = new global::Godot.Vector2(at.X, at.Z);
        // Re-scan once the target has moved ten units.
        if (focus.DistanceTo(_lastUpdateAt) > 10f) {
            _lastUpdateAt = focus;
            UpdateScatter(focus);
        }
    }

    /// <summary>Re-seats the deposits inside <paramref name="area"/> after the ground there changed.
    /// <para>
    /// A deposit left floating tumbles down to the ground; a buried one is spawned again on the
    /// surface, keeping the pieces it has lost. Deposits outside the area are unaffected.
    /// </para>
    /// </summary>
    public void Invalidate(global::Godot.Rect2 area) {
        // This sentinel makes the next distance test exceed 10, so the following _Process does a
        // full re-scan.
        _lastUpdateAt = new global::Godot.Vector2(float.MaxValue, float.MaxValue); // Force reconcile on next check

        if (_surface == null) {
            return;
        }

        // Pad the rectangle by a little bit so the edges of a just-placed part don't get clipped.
        var padded = new global::Godot.Rect2(
            area.Position.X - 3.0f, area.Position.Y - 3.0f,
            area.Size.X + 6.0f, area.Size.Y + 6.0f);

        // The loop runs over a copy because StartTumbling, Forget and Spawn change _active while
        // it runs.
        foreach ((long cId, global::Godot.Node3D orb) in _active.ToArray()) {
            if (!global::Godot.GodotObject.IsInstanceValid(orb)) {
                continue;
            }
            if (_tumbling.ContainsKey(cId)) {
                continue; // it's already moving, so it'll land on its own
            }
            var flatPos = new global::Godot.Vector2(orb.Position.X, orb.Position.Z);
            if (padded.HasPoint(flatPos) == false) {
                continue;
            }
            float resY = _surface.Height(orb.Position.X, orb.Position.Z) - SinkDepth;
            float gapY = orb.Position.Y - resY;
            // The two limits differ: a rise of 0.12 above rest starts a fall, but a sinking must
            // pass 0.3 before a respawn. Gaps between those limits are left alone.
            if (gapY > 0.12f) {
                // The ground dropped away under it: let it fall.
                (int cx, int cz) = CellOf(cId);
                if (TryPlace(_surface, cx, cz, out global::Godot.Vector3 place, out DepositKind kind, out Ring ring)) {
                    StartTumbling(cId, orb, kind);
                }
            }
            else if (gapY < -0.3f) {
                global::Godot.Vector3 spot = new(orb.Position.X, resY, orb.Position.Z);
                (int cx, int cz) = CellOf(cId);
                if (TryPlace(_surface, cx, cz, out _, out DepositKind kind, out Ring ring)) {
                    // Keep the pieces the player's blows have already cost, or this one is free again.
                    global::Godot.Node3D?[] previous = _piecesOfCell.GetValueOrDefault(cId) ?? System.Array.Empty<global::Godot.Node3D?>();
                    Forget(cId);
                    Spawn(cId, spot, kind, previous);
                }
            }
        }
    }

    // Spawns the deposits of every cell in reach of the focus, re-seats the ones already up whose
    // ground moved, and fades out the ones now out of reach.
    private void UpdateScatter(global::Godot.Vector2 focus) {
        _wanted.Clear();
        float reach = TravelDetail.GroundReach(Radius * TravelDetail.Keep(25f, 60f, 0.5f) * TravelDetail.KeepAloft(60f, 140f, 0.5f));
        // The grid span is in cells. A reach of 90 gives ceil(3.75) = 4, so a 9 × 9 block of cells
        // is tested.
        int span = global::Godot.Mathf.CeilToInt(reach / CellSize);
        int focusCx = global::Godot.Mathf.FloorToInt(focus.X / CellSize);
        int focusCz = global::Godot.Mathf.FloorToInt(focus.Y / CellSize);
        float reachSq = reach * reach;
        for (int dz = -span; dz <= span; dz++) {
            for (int dx = -span; dx <= span; dx++) {
                int cx = focusCx + dx;
                int cz = focusCz + dz;
                if (!TryPlace(_surface!, cx, cz, out global::Godot.Vector3 spot, out DepositKind kind, out Ring ring)) {
                    continue;
                }
                float offX = spot.X - focus.X;
                float offZ = spot.Z - focus.Y;
                // Distance is measured to the jittered spot, not to the cell, so a cell inside the
                // span can still fall outside the round reach.
                if (offX * offX + offZ * offZ > reachSq) {
                    continue;
                }
                long id = CellId(cx, cz);
                _wanted.Add(id);
                if (_active.TryGetValue(id, out global::Godot.Node3D? orb) && global::Godot.GodotObject.IsInstanceValid(orb)) {
                    // Differences up to 0.05 from the placed height are ignored, so small height
                    // noise does not rebuild deposits.
                    if (!_tumbling.ContainsKey(id) && global::Godot.Mathf.Abs(orb.Position.Y - spot.Y) > 0.05f) {
                        if (orb.Position.Y - spot.Y > 0.12f) {
                            StartTumbling(id, orb, kind);
                        } else {
                            global::Godot.Node3D?[] previous = _piecesOfCell[id];
                            Forget(id);
                            Spawn(id, spot, kind, previous);
                        }
                    }
                } else {
                    DepositField? deposits = DepositField.Current;
                    // The value is a bitmask of broken pieces; bit i stands for piece i. With no
                    // DepositField present, nothing counts as broken.
                    uint gone = deposits == null ? 0u : (uint)deposits.Ledger.GoneOf(id, BreakLedger.Now());
                    uint all = BreakLedger.AllOf(PieceCount(id));
                    // A deposit whose every piece is still broken stays away.
                    if ((gone & all) != all) {
                        Spawn(id, spot, kind, null, gone);
                    }
                }
            }
        }

        // Cells to drop are gathered first, because Forget removes from _active, which cannot
        // change during a foreach.
        _scratch.Clear();
        foreach (long id in _active.Keys) {
            if (!_wanted.Contains(id)) {
                _scratch.Add(id);
            }
        }
        foreach (long id in _scratch) {
            Forget(id, fade: true);
        }
    }

    // Advances every tumbling deposit; once it goes still (or times out) its root is seated on the
    // ground and its pieces are settled at their final spots.
    private void UpdateTumbling(float dt) {
        if (_tumbling.Count == 0 || _surface == null) {
            return;
        }

        _scratchDoneTumbling.Clear();
        foreach ((long cId, TumblingDeposit tumbling) in _tumbling) {
            if (!global::Godot.GodotObject.IsInstanceValid(tumbling.Root)) {
                _scratchDoneTumbling.Add(cId);
                continue;
            }

            tumbling.Age += dt;
            tumbling.Velocity += global::Godot.Vector3.Down * Gravity * dt;
            // The horizontal speed is damped in flight. Over one second it keeps exp(-0.8), about
            // 45%.
            tumbling.Velocity.X *= global::Godot.Mathf.Exp(-0.8f * dt);
            tumbling.Velocity.Z *= global::Godot.Mathf.Exp(-0.8f * dt);

            global::Godot.Vector3 next = tumbling.Root.Position + tumbling.Velocity * dt;
            float groundY = _surface.Height(next.X, next.Z) - SinkDepth;
            global::Godot.Vector3 groundN = _surface.Normal(next.X, next.Z);
            bool touching = next.Y <= groundY;
            if (touching) {
                next.Y = groundY;

                // The sound plays only on the first frame of contact. HitGround stays set while
                // the deposit keeps touching.
                if (tumbling.Velocity.Y < -ImpactCrumbleSpeed && !tumbling.HitGround) {
                    // A hard landing crumbles.
                    Sfx.Play(SfxCue.StoneCrumble, next, -8f);
                }
                tumbling.HitGround = true;

                // Slide downhill: gravity's part along the ground, stronger the steeper the slope.
                global::Godot.Vector3 downSlope = global::Godot.Vector3.Down - groundN * global::Godot.Vector3.Down.Dot(groundN);
                if (downSlope.Length() > 0.05f) {
                    downSlope = downSlope.Normalized();
                    // Flatness is 0 on level ground and grows with the slope. At 30°, cos = 0.866
                    // gives 0.134, so steep ground pulls harder.
                    float flatness = 1f - global::Godot.Mathf.Clamp(groundN.Dot(global::Godot.Vector3.Up), 0f, 1f);
                    tumbling.Velocity += downSlope * 16f * flatness * dt;
                }

                float intoGround = tumbling.Velocity.Dot(groundN);
                if (intoGround < 0f) {
                    // This removes 115% of the speed into the ground, so the deposit leaves the
                    // surface with a small rebound of 15%.
                    tumbling.Velocity -= groundN * (intoGround * 1.15f);
                }
                float friction = global::Godot.Mathf.Exp(-4.5f * dt);
                tumbling.Velocity.X *= friction;
                tumbling.Velocity.Z *= friction;

                global::Godot.Vector3 slideAxis = tumbling.Velocity.Cross(groundN);
                if (slideAxis.LengthSquared() > 0.01f) {
                    // The spin axis is perpendicular to the motion and the ground normal, so the
                    // deposit rolls in the direction it slides.
                    tumbling.AngularVelocity = slideAxis * BounceDecayRate;
                } else {
                    tumbling.AngularVelocity *= global::Godot.Mathf.Exp(-6f * dt);
                }
            }
            else {
                tumbling.HitGround = false;
            }

            tumbling.Root.Position = next;
            float angularSpeed = tumbling.AngularVelocity.Length();
            if (angularSpeed > 0.01f) {
                var spinAxis = tumbling.AngularVelocity.Normalized();
                tumbling.Root.Basis = tumbling.Root.Basis.Rotated(spinAxis, angularSpeed * dt).Orthonormalized();
            }

            // Keep the pieces on the ground as the deposit moves.
            ReseatLumps(cId, tumbling.Root, tumbling.Kind);

            // The deposit counts as still when it is touching and below 0.3 units per second (the
            // square root of 0.09). It must stay still for 0.35 s, or the 6 s timeout ends the
            // tumble anyway.
            bool isStill = touching && tumbling.Velocity.LengthSquared() < StopSpeedSq;
            tumbling.StillTime = isStill ? tumbling.StillTime + dt : 0f;
            if (tumbling.StillTime >= StopHold || tumbling.Age >= TumbleTimeout) {
                tumbling.Root.Basis = StoneScatter.SeatBasis(_surface?.Normal(next.X, next.Z) ?? global::Godot.Vector3.Up, tumbling.Yaw);
                ReseatLumps(cId, tumbling.Root, tumbling.Kind);
                _scratchDoneTumbling.Add(cId);
            }
        }
        foreach (long cId in _scratchDoneTumbling) {
            _tumbling.Remove(cId);
        }
    }

    // Re-runs each piece's placement with the same cell-seeded rng that Spawn used, so every piece
    // keeps its offset from the root and sits on the ground below it.
    private void ReseatLumps(long cId, global::Godot.Node3D root, DepositKind kind) {
        if (!_piecesOfCell.TryGetValue(cId, out global::Godot.Node3D?[]? lumps)) {
            return;
        }
        global::Godot.RandomNumberGenerator rng = RngFor(cId);
        int n = PieceCount(rng);
        // The root yaw is drawn too, as Spawn draws it before any piece.
        _ = rng.Randf();

        for (int i = 0; i < n; i++) {
            // Piece 0 is the core at the root, so the n - 1 outer pieces share a full turn. With n
            // = 4, they start at 0°, 120° and 240°, then each gets up to ±0.4 rad of jitter.
            float yaw = i * global::Godot.Mathf.Tau / global::Godot.Mathf.Max(1, n - 1) + rng.RandfRange(-0.4f, 0.4f);
            float reach = rng.RandfRange(0.75f, 1.25f) * kind.Size;
            // Only the outer pieces draw a size roll. The number of draws per piece depends on i,
            // just as it does in Spawn.
            float scatter = (i == 0 ? CoreRadius : CoreRadius * rng.RandfRange(0.45f, 0.7f)) * kind.Size;
            // Spin and squash are drawn too, so the rng stays in step with Spawn.
            rng.RandfRange(0f, global::Godot.Mathf.Tau); rng.RandfRange(0f, global::Godot.Mathf.Tau);
            _ = rng.RandfRange(0f, global::Godot.Mathf.Tau);
            _ = rng.RandfRange(0.7f, 0.95f);

            if (i >= lumps.Length) {
                continue;
            }
            global::Godot.Node3D? body = lumps[i];
            if (body == null || !global::Godot.GodotObject.IsInstanceValid(body)) {
                continue;
            }

            global::Godot.Vector3 local = i == 0
                ? global::Godot.Vector3.Zero
                : new global::Godot.Vector3(global::Godot.Mathf.Cos(yaw) * reach, 0f, global::Godot.Mathf.Sin(yaw) * reach);
            global::Godot.Vector3 world = root.Transform * local;
            float sunkenY = (_surface?.Height(world.X, world.Z) ?? root.Position.Y) - SinkDepth;
            // Pieces are children of the root, so the grounded world point is brought back into
            // the root's local space.
            global::Godot.Vector3 sunkenLocal = root.Transform.AffineInverse() * new global::Godot.Vector3(world.X, sunkenY, world.Z);
            // The body is raised by half its radius, so about half of it shows above the sunk
            // ground height.
            body.Position = sunkenLocal + global::Godot.Vector3.Up * scatter * 0.5f;
        }
    }

    // Periodic check of the deposits near the target: one left floating tumbles down, a buried one
    // is spawned again on the surface. Farther ones are handled by the next reconcile.
    private void CheckActiveDepositsGround() {
        if (_surface == null || Target == null || !global::Godot.GodotObject.IsInstanceValid(Target)) {
            return;
        }

        global::Godot.Vector3 at = Target.GlobalPosition;
        // The loop runs over a copy because Forget and Spawn change _active while it runs.
        foreach ((long cId, global::Godot.Node3D orb) in _active.ToArray()) {
            if (!global::Godot.GodotObject.IsInstanceValid(orb) || _tumbling.ContainsKey(cId)) {
                continue;
            }
            if (orb.GlobalPosition.DistanceSquaredTo(at) > ReconcileRadiusSq) {
                continue;
            }

            float resY = _surface.Height(orb.Position.X, orb.Position.Z) - SinkDepth;
            float gapY = orb.Position.Y - resY;
            if (gapY > 0.12f) {
                (int cx, int cz) = CellOf(cId);
                if (TryPlace(_surface, cx, cz, out _, out DepositKind kind, out Ring ring)) {
                    StartTumbling(cId, orb, kind);
                }
            }
            else if (gapY < -0.3f) {
                global::Godot.Vector3 spot = new(orb.Position.X, resY, orb.Position.Z);
                (int cx, int cz) = CellOf(cId);
                if (TryPlace(_surface, cx, cz, out _, out DepositKind kind, out Ring ring)) {
                    // Keep the pieces the player's blows have already cost, or this one is free again.
                    global::Godot.Node3D?[] previous = _piecesOfCell.GetValueOrDefault(cId) ?? System.Array.Empty<global::Godot.Node3D?>();
                    Forget(cId);
                    Spawn(cId, spot, kind, previous);
                }
            }
        }
    }

    /// <summary>Removes a broken piece. <c>true</c> when it was the last one standing, and the
    /// whole deposit is gone.</summary>
    public bool MarkPieceDestroyed(long id, int piece) {
        if (!_piecesOfCell.TryGetValue(id, out global::Godot.Node3D?[]? lumps) || piece < 0 || piece >= lumps.Length) {
            return false;
        }
        global::Godot.Node3D? body = lumps[piece];
        if (body != null && global::Godot.GodotObject.IsInstanceValid(body)) {
            _pieceOfBody.Remove(body.GetInstanceId());
            body.QueueFree();
        }
        // The slot is nulled even when the node was already invalid, so a piece cannot count as
        // standing twice.
        lumps[piece] = null;
        foreach (global::Godot.Node3D? other in lumps) {
            if (other != null && global::Godot.GodotObject.IsInstanceValid(other)) {
                return false;
            }
        }
        Forget(id);
        return true;
    }

    /// <summary>Removes the pieces the break ledger holds as broken.</summary>
    public void Refresh(long id) {
        if (!_piecesOfCell.TryGetValue(id, out global::Godot.Node3D?[]? lumps)) {
            return;
        }
        DepositField? deposits = DepositField.Current;
        uint gone = deposits == null ? 0u : (uint)deposits.Ledger.GoneOf(id, BreakLedger.Now());
        for (int i = 0; i < lumps.Length; i++) {
            // After the last standing piece goes, MarkPieceDestroyed forgets the whole cell, so
            // the loop must stop there.
            if ((gone & (1u << i)) != 0 && MarkPieceDestroyed(id, i)) {
                return;
            }
        }
    }

    private void Forget(long id, bool fade = false) {
        if (_active.TryGetValue(id, out global::Godot.Node3D? orb)) {
            if (global::Godot.GodotObject.IsInstanceValid(orb)) {
                // Piece lookups are dropped before the root goes, so PieceOf no longer resolves
                // bodies that are being freed.
                foreach (global::Godot.Node child in orb.GetChildren()) {
                    _pieceOfBody.Remove(child.GetInstanceId());
                }
                // A fade frees the root later through StreamFade. Otherwise it is freed at the end
                // of the frame.
                if (fade) {
                    StreamFade.OutAndFree(orb);
                } else {
                    orb.QueueFree();
                }
            }
            _active.Remove(id);
        }
        _piecesOfCell.Remove(id);
        _tumbling.Remove(id);
    }

    /// <summary>Instances the deposit of cell <paramref name="id"/> at <paramref name="at"/>.
    /// <para>
    /// Pieces set in <paramref name="gone"/>, and pieces that are null in <paramref name="previous"/>,
    /// are not spawned. A fresh deposit (no <paramref name="previous"/>) fades in.
    /// </para>
    /// </summary>
    private void Spawn(long id, global::Godot.Vector3 at, DepositKind kind, global::Godot.Node3D?[]? previous, uint gone = 0) {
        global::Godot.RandomNumberGenerator rng = RngFor(id);
        int pieceCount = PieceCount(rng);
        var root = new global::Godot.Node3D { Name = $"Deposit_{kind.Id}" };
        // The root yaw is drawn after the piece count and before any piece draws, so the order of
        // draws here fixes every piece's layout.
        float yaw = rng.Randf() * global::Godot.Mathf.Tau;
        root.Position = at;
        root.Basis = StoneScatter.SeatBasis(_surface?.Normal(at.X, at.Z) ?? global::Godot.Vector3.Up, yaw);
        AddChild(root);

        global::Godot.ShaderMaterial material = MaterialFor(kind);
        var lumps = new global::Godot.Node3D?[pieceCount];
        for (int i = 0; i < pieceCount; i++) {
            // The core sits in the middle; the others stand around it.
            float yawI = i * global::Godot.Mathf.Tau / global::Godot.Mathf.Max(1, pieceCount - 1) + rng.RandfRange(-0.4f, 0.4f);
            float reach = rng.RandfRange(0.75f, 1.25f) * kind.Size;
            float scatter = (i == 0 ? CoreRadius : CoreRadius * rng.RandfRange(0.45f, 0.7f)) * kind.Size;
            var spin = new global::Godot.Vector3(
                rng.RandfRange(0f, global::Godot.Mathf.Tau),
                rng.RandfRange(0f, global::Godot.Mathf.Tau),
                rng.RandfRange(0f, global::Godot.Mathf.Tau));
            // Spin and squash are drawn even for skipped pieces, so the pieces after them keep the
            // same rolls.
            float squash = rng.RandfRange(0.7f, 0.95f);

            // A broken piece is not spawned, but its draws above keep the others in place.
            if ((gone & (1u << i)) != 0) {
                continue;
            }
            // When re-seating, only pieces that still had a node before are rebuilt, so pieces
            // already mined stay gone.
            if (previous != null && (i >= previous.Length || previous[i] == null)) {
                continue;
            }
            // Each piece sits on the ground below its own spot.
            global::Godot.Vector3 local = i == 0
                ? global::Godot.Vector3.Zero
                : new global::Godot.Vector3(global::Godot.Mathf.Cos(yawI) * reach, 0f, global::Godot.Mathf.Sin(yawI) * reach);
            // The offset is turned into world space with the root's seat basis, so the ground is
            // sampled under the piece's real spot.
            global::Godot.Vector3 world = root.Transform * local;
            float sunkenY = (_surface?.Height(world.X, world.Z) ?? at.Y) - SinkDepth;
            global::Godot.Vector3 sunkenLocal = root.Transform.AffineInverse() * new global::Godot.Vector3(world.X, sunkenY, world.Z);
            global::Godot.StaticBody3D body = BuildLump(scatter, squash, spin, material);
            body.Position = sunkenLocal + global::Godot.Vector3.Up * scatter * 0.5f;
            root.AddChild(body);
            lumps[i] = body;
            _pieceOfBody[body.GetInstanceId()] = (id, i);
        }
        _piecesOfCell[id] = lumps;
        _active[id] = root;
        // Only a fresh deposit fades in. A rebuilt one appears at once where the old one stood.
        if (previous == null) {
            StreamFade.In(root);
        }
    }

    /// <summary>One piece of a deposit: a static body with a sphere collider and the stone mesh
    /// (or a small sphere when the mesh is missing), scaled, turned and given the ore material.</summary>
    private global::Godot.StaticBody3D BuildLump(float radius, float squash, global::Godot.Vector3 spin, global::Godot.ShaderMaterial material) {
        var body = new global::Godot.StaticBody3D {
            // This is 512 + 1, so collision layers 1 and 10. The mask is 0, so the body detects
            // nothing itself and can only be hit.
            CollisionLayer = 513u,
            CollisionMask = 0,
        };
        // The collider is 0.9 of the piece's radius, a bit inside the mesh.
        body.AddChild(new global::Godot.CollisionShape3D { Shape = new global::Godot.SphereShape3D { Radius = radius * 0.9f } });

        global::Godot.Node3D? lump = _lump?.Instantiate<global::Godot.Node3D>();
        if (lump == null) {
            lump = new global::Godot.MeshInstance3D { Mesh = new global::Godot.SphereMesh { Radius = 0.1f, Height = 0.2f } };
        }
        // The fallback sphere has radius 0.1, so a scale of radius × 10 matches the piece radius.
        // For example, a radius of 1.15 gives a scale of 11.5.
        float size = radius * 10f;
        lump.Scale = new global::Godot.Vector3(size, size * squash, size);
        lump.Rotation = spin;
        ApplyMaterial(lump, material);
        body.AddChild(lump);
        return body;
    }

    private static void ApplyMaterial(global::Godot.Node node, global::Godot.Material material) {
        if (node is global::Godot.VisualInstance3D visual) {
            // This adds render layer bit 2048 (the twelfth layer) to every visual node, children
            // included.
            visual.Layers |= 2048u;
        }
        if (node is global::Godot.GeometryInstance3D geometry) {
            geometry.MaterialOverride = material;
        }
        foreach (global::Godot.Node child in node.GetChildren()) {
            ApplyMaterial(child, material);
        }
    }

    private static global::Godot.ShaderMaterial MaterialFor(DepositKind kind) {
        // Materials are static and keyed by kind id, so every scatter and every kind with the same
        // id shares one material.
        if (Materials.TryGetValue(kind.Id, out global::Godot.ShaderMaterial? cached)) {
            return cached;
        }
        var material = new global::Godot.ShaderMaterial {
            Shader = global::Godot.GD.Load<global::Godot.Shader>("res://Assets/Shaders/Terrain/OreRock.gdshader"),
        };
        material.SetShaderParameter("rock_colour", kind.Rock);
        material.SetShaderParameter("vein_colour", kind.Vein);
        material.SetShaderParameter("vein_amount", kind.VeinAmount);
        material.SetShaderParameter("vein_metal", kind.VeinMetal);
        material.SetShaderParameter("vein_roughness", kind.VeinRoughness);
        Materials[kind.Id] = material;
        return material;
    }

    // ----- scatter mechanics -----

    // Starts a deposit falling down the slope it stands on. A deposit already falling is left alone.
    private void StartTumbling(long cellId, global::Godot.Node3D root, DepositKind kind) {
        // A second start would reset the velocity and age of a deposit that is already falling.
        if (_tumbling.ContainsKey(cellId)) {
            return;
        }

        global::Godot.Vector3 slopeNormal = _surface?.Normal(root.Position.X, root.Position.Z) ?? global::Godot.Vector3.Up;
        var fallDir = global::Godot.Vector3.Down;
        var planeNormal = slopeNormal;
        // This removes the part of straight-down that points into the slope, leaving the downhill
        // direction along the ground.
        var fallDirOnSlope = fallDir - planeNormal * fallDir.Dot(slopeNormal);
        var slopedDir = fallDirOnSlope.Normalized();
        float yaw = RngFor(cellId).Randf() * global::Godot.Mathf.Tau;
        _tumbling[cellId] = new TumblingDeposit {
            CellId = cellId,
            Root = root,
            Kind = kind,
            Velocity = (slopedDir * TumbleDropMetersPerSecond) + (global::Godot.Vector3.Down * DropSpeed),
            AngularVelocity = slopedDir.Cross(slopeNormal) * BounceSpinRate,
            Yaw = yaw,
            Age = 0f,
            StillTime = 0f,
            HitGround = false,
        };
    }

    // Physics magic numbers
    private const float Gravity = 18f;
    // Starting speed straight down, and along the slope.
    private const float DropSpeed = 0.5f;
    private const float TumbleDropMetersPerSecond = 1.5f;
    private const float BounceSpinRate = 2f;
    private const float StopSpeedSq = 0.09f;
    private const float StopHold = 0.35f;
    // Spin while sliding, from the slide axis.
    private const float BounceDecayRate = 1.8f;
    private const float TumbleTimeout = 6.0f;
    // Landing faster than this plays the crumble sound.
    private const float ImpactCrumbleSpeed = 1.5f;
    private const double GroundCheckInterval = 0.4;

    /// <summary>Only deposits within 45 units of the target are checked on each ground check.</summary>
    private const float ReconcileRadiusSq = 2025f;

    // random generator tied to a cell, so the pieces stand the same way every time the cell is
    // spawned
    private static global::Godot.RandomNumberGenerator RngFor(long id)
        => new() { Seed = (ulong)WorldSeed.Hash((int)(id >> 32), (int)id, Salt + 4) };
    /// <summary>
    /// The result is inclusive on both ends, so a deposit has 3 to 6 pieces, never more than
    /// MaxPieces.
    /// </summary>
    private static int PieceCount(global::Godot.RandomNumberGenerator rng)
        => rng.RandiRange(3, 6);

    /// <summary>The number of pieces the deposit of cell <paramref name="id"/> breaks into.</summary>
    public static int PieceCount(long id) => PieceCount(RngFor(id));

    /// <summary>The yield of one piece: the kind's yield, scaled by the ring's richness and shared
    /// among the pieces, and never below one.</summary>
    public static int YieldOfPiece(DepositKind kind, Frontier.Ring ring, int pieces)
        => Godot.Mathf.Max(1, Godot.Mathf.RoundToInt(kind.Yield * Frontier.Richness(ring) / Godot.Mathf.Max(1, pieces)));

    /// <summary>One piece's share of a deposit's health, so mining all of it takes as long as the
    /// whole would.</summary>
    public static float HealthOfPiece(DepositKind kind, int pieces)
        => kind.Health / Godot.Mathf.Max(1, pieces);
}
