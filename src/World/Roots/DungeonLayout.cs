using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Godot;

namespace Zalteno.Core.World.Roots;

/// <summary>
/// The dungeon footprint itself: a path-first cave floorplan on a grid the
/// size of the Roots arena, with a boss chamber, perimeter alcoves, locked
/// room doors, and four floor clues.
///
/// Deterministic by (world seed, slot, floor).
/// </summary>
public sealed class DungeonLayout
{
    public const float Cell = 2f;
    public const int Size = 96;
    public const float Half = Size * Cell * 0.5f;          // 96
    public const float CorridorHalfWidth = 2.4f;            // legible cave throats read as corridors
    public const float StandClearance = 1.2f;
    static readonly ConcurrentDictionary<long, DungeonLayout> Cache = new();

    readonly bool[] _open = new bool[Size * Size];
    readonly bool[] _roomCell = new bool[Size * Size];
    readonly List<DungeonRoom> _rooms = new();
    readonly List<Vector2[]> _corridors = new();
    readonly List<(int A, int B)> _links = new();
    readonly List<DungeonDoorSite> _doors = new();
    readonly List<DungeonClueSite> _clues = new();

    // Clue-wake: a corridor half-width plus a room's own reaction reach.
    public const float WakeHallReach = 10f;
    public const float DoorWakeReach = 6.5f;

    public IReadOnlyList<DungeonRoom> Rooms => _rooms;
    public IReadOnlyList<Vector2[]> Corridors => _corridors;
    public IReadOnlyList<(int A, int B)> Links => _links;
    public IReadOnlyList<DungeonDoorSite> Doors => _doors;
    public IReadOnlyList<DungeonClueSite> Clues => _clues;
    public int EntranceIndex => 0;
    public int BossIndex { get; private set; }
    /// Entrance, chambers and boss: the main line, before the alcoves.
    public int MainCount => BossIndex + 1;
    public Vector2 Stairs { get; private set; }
    public Vector2 StairsDirection { get; private set; }
    /// Middle-floor descent well in the boss corner (opposite the entrance).
    public bool HasStairsDown => !IsBottomFloor;
    public Vector2 StairsDown { get; private set; }
    public Vector2 StairsDownDirection { get; private set; }
    /// Bottom-floor vault exit well: top of the stack (not a descent).
    public bool HasBossExit => IsBottomFloor;
    public Vector2 BossExit { get; private set; }
    public Vector2 BossExitDirection { get; private set; }
    public bool IsFallback { get; private set; }
    public int Seed { get; private init; }
    public int WorldSeedValue { get; private init; }
    public int Slot { get; private init; }
    public int Floor { get; private init; }
    /// Total floors this chain runs (2–4); <c>Floor == FloorCount - 1</c> is
    /// the root-mouth floor with the boss vault and emergence well.
    public int FloorCount { get; private init; } = 1;
    public bool IsBottomFloor => Floor >= FloorCount - 1;

    /// 0 = entrance, 1..count = chambers, count+1 = boss, +alcoves.
    /// <paramref name="floor"/> selects the stacked chain floor (0 top …).
    public static DungeonLayout For(int worldSeed, int slot, int floor = 0)
    {
        var f = Math.Clamp(floor, 0, 3);
        // worldSeed up to 2^32; keep 48 bits total so slot+floor survive.
        var key = ((long)(uint)worldSeed << 16) | ((uint)((slot & 0xFF) << 4) | (uint)(f & 0xF));
        // GetOrAdd may run Build more than once under contention but stores and returns one
        // instance, which every caller of that key then shares. Build is deterministic, so an
        // extra run is only wasted work.
        return Cache.GetOrAdd(key, _ => Build(worldSeed, slot, f));
    }

    // ─── the open mask ────────────────────────────────────────────────────

    public bool IsRoomCell(int ix, int iz) =>
        IsOpenCell(ix, iz) && _roomCell[iz * Size + ix];

    public bool IsOpenCell(int ix, int iz) =>
        ix >= 0 && ix < Size && iz >= 0 && iz < Size && _open[iz * Size + ix];

    public bool IsOpen(float x, float z) => IsOpenCell(CellOf(x), CellOf(z));

    /// <summary>
    /// The grid spans ±96 m: CellOf(0) is 48, CellOf(-96) is 0, and 96 m maps to 96, off the grid.
    /// CentreOf(48) is 1, so cell centres fall on odd metres.
    /// </summary>
    public static int CellOf(float metres) => (int)MathF.Floor((metres + Half) / Cell);
    public static float CentreOf(int cell) => (cell + 0.5f) * Cell - Half;

    /// Whether a body centred here keeps its footprint inside open floor — the
    /// generator and the spawner both lean on this (props may look at each
    /// other across a gap, never touch).
    public bool IsClear(Vector2 at, float radius)
    {
        // Cell offsets of the disc's extent, measured from the origin's cell; the loops widen them
        // by one each side because where the body sits inside its cell shifts the range. Radius
        // 1.2 gives r0 = -1, r1 = 0.
        int r0 = CellOf(-radius) - CellOf(0f);
        int r1 = CellOf(radius) - CellOf(0f);
        int cx = CellOf((float)at.X), cz = CellOf((float)at.Y);
        // 1.4142 m is half a cell's diagonal: any 2 m cell whose square could reach the disc has
        // its centre within radius + 1.4142. For StandClearance 1.2 that tests centres up to 2.61
        // m away. Cells off the grid count as rock.
        float rr = (radius + 1.4142f) * (radius + 1.4142f);
        for (int dz = r0 - 1; dz <= r1 + 1; dz++)
        {
            for (int dx = r0 - 1; dx <= r1 + 1; dx++)
            {
                float x = (float)(CentreOf(cx + dx) - at.X);
                float z = (float)(CentreOf(cz + dz) - at.Y);
                if (x * x + z * z > rr) continue;
                if (!IsOpenCell(cx + dx, cz + dz)) return false;
            }
        }
        return true;
    }

    public int OpenCount { get { int n = 0; foreach (var o in _open) if (o) n++; return n; } }

    /// The room a point sits inside, generously, or -1.
    public int RoomContaining(float x, float z)
    {
        int best = -1; float bestT = float.MaxValue;
        foreach (var r in _rooms)
        {
            float dx = x - (float)r.Centre.X, dz = z - (float)r.Centre.Y;
            // Reach is 3 m past the radius; among candidates the smaller distance relative to
            // radius wins. A point 10 m from a radius-20 centre (0.25) and 6 m from a radius-10
            // centre (0.36) goes to the big room.
            float edge = r.Radius + 3f;
            float dd = dx * dx + dz * dz;
            if (dd > edge * edge) continue;
            float t = dd / (r.Radius * r.Radius);
            if (t < bestT) { bestT = t; best = r.Index; }
        }
        return best;
    }

    /// The named room that visually owns a floor cell: the relatively nearest
    /// room centre within 1.3 radii plus 2 m of the cell, or -1.
    int RoomOwningCell(int ix, int iz)
    {
        float x = CentreOf(ix), z = CentreOf(iz);
        int best = -1; float bestT = float.MaxValue;
        foreach (var r in _rooms)
        {
            float dx = x - (float)r.Centre.X, dz = z - (float)r.Centre.Y;
            // 1.3 radii matches the box the carve scans for room cells, plus 2 m of slack for one
            // cell.
            float edge = r.Radius * 1.3f + 2f;
            float dd = dx * dx + dz * dz;
            if (dd > edge * edge) continue;
            float t = dd / (r.Radius * r.Radius);
            if (t < bestT) { bestT = t; best = r.Index; }
        }
        return best;
    }

    /// Named rooms reachable from `(x, z)` after walking the carved floorplan
    /// for at most `hallReach`, starting at the player's actual position. That
    /// makes chambers wake when their floor is physically connected — including
    /// irregular organic rooms and branch chains that were not simple
    /// entrance-to-main adjacency links.
    public void RoomsToWake(float x, float z, List<int> results,
        float hallReach = 10f)
    {
        results.Clear();
        int fx = CellOf(x), fz = CellOf(z);
        // Off the floor, in rock or off the grid, there is nothing to walk, so fall back to the
        // generous circle test.
        if (!IsOpenCell(fx, fz)) { int containing = RoomContaining(x, z); if (containing >= 0) results.Add(containing); return; }
        // Standing on room floor wakes just the room that owns the cell; nothing beyond it is
        // walked.
        if (IsRoomCell(fx, fz)) { int owner = RoomOwningCell(fx, fz); if (owner >= 0) results.Add(owner); return; }

        // A millimetre of slack so a reach of exactly hallReach, summed in floats from 2 m and
        // 2.83 m steps, still counts.
        float limit = hallReach + 0.001f;
        int start = fz * Size + fx;
        var best = new Dictionary<int, float> { [start] = 0f };
        var queue = new Queue<(int X, int Z, float Dist)>();
        queue.Enqueue((fx, fz, 0f));
        while (queue.Count > 0)
        {
            var node = queue.Dequeue();
            int cx = node.X, cz = node.Z; float dist = node.Dist;
            // The queue is first-in first-out, not ordered by distance, so a cell can be queued
            // again once a shorter route reaches it; an entry whose cell has since improved is
            // stale and skipped.
            if (dist > best[cz * Size + cx] + 0.0001f) continue;
            foreach (var (stepX, stepZ) in Eight)
            {
                int nx = cx + stepX, nz = cz + stepZ;
                if (!IsOpenCell(nx, nz)) continue;
                // A diagonal step needs both orthogonal neighbours open, so the walk never
                // squeezes between two rock corners.
                if (stepX != 0 && stepZ != 0 && !(IsOpenCell(cx + stepX, cz) && IsOpenCell(cx, cz + stepZ))) continue;
                // A diagonal step costs 2.83 m, a straight one 2 m.
                float step = stepX != 0 && stepZ != 0 ? Cell * 1.41421356f : Cell;
                // Room cells end the walk: the room wakes if half the step into it fits the reach,
                // and the search never continues through a room. With the default 10 m, a room
                // cell next to a hall cell reached at 8 m wakes at 9 m; from a hall cell at 10 m
                // it would need 11 m.
                if (IsRoomCell(nx, nz))
                {
                    // Half a step of overlap around the crossed door.
                    if (dist + step * 0.5f <= limit)
                    {
                        int owner = RoomOwningCell(nx, nz);
                        if (owner >= 0 && !results.Contains(owner)) results.Add(owner);
                    }
                    continue;
                }
                float next = dist + step;
                if (next > limit) continue;
                int index = nz * Size + nx;
                // Requeue only on a gain of more than a millimetre, so float noise alone doesn't
                // requeue a cell.
                if (!best.TryGetValue(index, out var known) || next < known - 0.001f)
                {
                    best[index] = next;
                    queue.Enqueue((nx, nz, next));
                }
            }
        }
    }

    /// Any idol room whose doorway threshold is close enough while closed.
    /// This is the physical locked-door wake: the doorway opens the dossier.
    /// Boss-vault doors wake only after <c>BossVault</c> is unlocked.
    public void DoorRoomsToWake(float x, float z, bool bossVaultUnlocked,
        List<int> results, float doorWakeReach = 6.5f)
    {
        results.Clear();
        int fx = CellOf(x), fz = CellOf(z);
        // Room floor wakes its owner first; door wakes follow, without duplicates.
        if (IsOpenCell(fx, fz) && IsRoomCell(fx, fz)) { int owner = RoomOwningCell(fx, fz); if (owner >= 0) results.Add(owner); }
        float reachSq = doorWakeReach * doorWakeReach;
        var point = new Vector2(x, z);
        for (int i = 0; i < _doors.Count; i++)
        {
            var door = _doors[i];
            // Boss vault stays invisible until it is unlocked.
            if (door.IsBossVaultDoor && !bossVaultUnlocked) continue;
            if (point.DistanceSquaredTo(door.Position) > reachSq) continue;
            if (results.Contains(door.RoomIndex)) continue;
            // Must not be more than 2.5 m past the threshold into the room.
            if ((point - door.Position).Dot(door.IntoRoom) > 2.5f) continue;
            results.Add(door.RoomIndex);
        }
    }

    /// Walking distance between two points through the open carve, in
    /// metres; -1 if they're not connected. Used to prove the ordeal survives
    /// a clue-room trip: every chamber that reads a clue is reachable, and
    /// the boss is *deeper* — the later memory is farther on, not a detour.
    public float PathLength(Vector2 from, Vector2 to)
    {
        // Both points must lie on the grid, within ±96 m, since their cell indices are used
        // directly. Distance counts 4-way steps of 2 m, so it runs longer than a straight line on
        // diagonals: 3 cells across and 4 along is 14 m, not 10 m. The same cell gives 0.
        int start = CellOf((float)from.Y) * Size + CellOf((float)from.X);
        int goal = CellOf((float)to.Y) * Size + CellOf((float)to.X);
        if (!_open[start] || !_open[goal]) return -1f;
        var dist = new int[Size * Size];
        Array.Fill(dist, -1);
        var queue = new Queue<int>();
        dist[start] = 0;
        queue.Enqueue(start);
        while (queue.Count > 0)
        {
            int i = queue.Dequeue();
            if (i == goal) return dist[i] * Cell;
            int cx = i % Size, cz = i / Size;
            foreach (var (dx, dz) in Four)
            {
                int nx = cx + dx, nz = cz + dz;
                if (!IsOpenCell(nx, nz)) continue;
                int n = nz * Size + nx;
                if (dist[n] >= 0) continue;
                dist[n] = dist[i] + 1;
                queue.Enqueue(n);
            }
        }
        return -1f;
    }

    /// Positions for a room's ring props/watchers, spread around the wheel so
    /// the lantern wall and its eyes never line up the way a ring of N always
    /// has with itself. Only ever returns points that are clear to stand.
    public Vector2[] Places(int room, int count, float ring = 0.5f)
    {
        var r = _rooms[room];
        var forRoom = new List<Vector2>();
        // The uint cast keeps the spoke index non-negative for negative seeds.
        int turn = (int)((uint)(Seed + room * 31) % (uint)Wheel.Length);
        for (int i = 0; i < count; i++)
        {
            Vector2? found = null;
            // A point that finds no clear spot on this ring is retried at a
            // smaller ring.
            for (float want = ring; want >= 0.2f && found is null; want -= 0.1f)
            {
                for (int k = 0; k < Wheel.Length && found is null; k++)
                {
                    // Each point starts on its own spoke, spread evenly round the 12-spoke wheel:
                    // count 3 starts at turn + 0, 4, 8; count 5 at + 0, 2, 4, 7, 9. k then walks
                    // on from there.
                    int place = (turn + i * Wheel.Length / Math.Max(1, count) + k) % Wheel.Length;
                    var candidate = r.Centre + Wheel[place] * (want * r.Radius);
                    if (IsClear(candidate, StandClearance) &&
                        !TooClose(forRoom, candidate, 2f)) found = candidate;
                }
            }
            // A point with no clear spot on any ring is dropped, so the result can hold fewer than
            // count points, each at least 2 m from the others.
            if (found is { } p) forRoom.Add(p);
        }
        return forRoom.ToArray();
    }

    static bool TooClose(List<Vector2> others, Vector2 point, float apart)
    {
        foreach (var other in others)
            if (other.DistanceSquaredTo(point) < apart * apart) return true;
        return false;
    }

    static readonly Vector2[] Wheel =
    {
        new(1, 0), new(0.8660254f, 0.5f), new(0.5f, 0.8660254f), new(0, 1),
        new(-0.5f, 0.8660254f), new(-0.8660254f, 0.5f), new(-1, 0), new(-0.8660254f, -0.5f),
        new(-0.5f, -0.8660254f), new(0, -1), new(0.5f, -0.8660254f), new(0.8660254f, -0.5f),
    };

    static readonly (int, int)[] Eight =
    {
        (1, 0), (-1, 0), (0, 1), (0, -1), (1, 1), (1, -1), (-1, 1), (-1, -1),
    };

    static readonly (int, int)[] Four =
    {
        (1, 0), (-1, 0), (0, 1), (0, -1),
    };

    // ─── where the party comes up ─────────────────────────────────────────

    /// Where `index`-th of a group arrives: just inside the entrance chamber,
    /// facing down the hall toward the first branch, fanned a little so the
    /// party doesn't stack on one pixel.
    public Vector2 Arrival(int index = 0)
    {
        var room = _rooms[EntranceIndex];
        // StairsDirection points away from the first corridor, so its negation faces down it; this
        // is only meaningful after PlaceStairs has run.
        Vector2 toward = -StairsDirection;                       // from the stair head down the hall
        Vector2 side = new(-toward.Y, toward.X);                 // across the hall
        // index % 3 - 1 gives lanes -1, 0, +1, 2.4 m apart across the hall; a fourth arrival
        // reuses the first lane.
        float spread = (index % 3 - 1) * CorridorHalfWidth;
        var want = room.Centre + toward * (room.Radius * 0.25f) + side * spread;
        return Nearest(want, StandClearance);
    }

    /// Arrival floor for bottom floors / missing well: inside the boss corner,
    /// before the vault.
    public Vector2 BossArrival(int index = 0)
    {
        var boss = _rooms[BossIndex];
        // BossIndex is at least 4 from either planner, so the room before it is always the last
        // chamber.
        var approach = _rooms[BossIndex - 1];
        Vector2 toward = (approach.Centre - boss.Centre).Normalized();   // boss → its host
        Vector2 side = new(-toward.Y, toward.X);
        float spread = (index % 3 - 1) * CorridorHalfWidth;
        var want = boss.Centre + toward * (boss.Radius * 0.62f) + side * spread;
        return Nearest(want, StandClearance);
    }

    /// Arrival at the **middle-floor** stair-down well (StairsDown), not the
    /// vault mouth. Falls back to BossArrival on the bottom floor.
    public Vector2 StairsDownArrival(int index = 0)
    {
        if (!HasStairsDown) return BossArrival(index);
        var boss = _rooms[BossIndex];
        Vector2 toward = -StairsDownDirection;   // from stair head down the hall toward the entrance
        Vector2 side = new(-toward.Y, toward.X);
        float spread = (index % 3 - 1) * CorridorHalfWidth;
        var want = boss.Centre + toward * (boss.Radius * 0.2f) + side * spread;
        return Nearest(want, StandClearance);
    }

    /// The nearest spot to `want` that is clear for a body of `clearance` —
    /// always lands on floor even if `want` itself doesn't.
    public Vector2 Nearest(Vector2 want, float clearance)
    {
        if (IsClear(want, clearance)) return want;
        // Ring search outwards: bounded, and finds the nearest floor.
        for (float r = 1f; r <= 24f; r++)
            foreach (var d in Wheel)
            {
                var p = want + d * r;
                if (IsClear(p, clearance)) return p;
            }
        // Nothing clear within 24 m: the entrance centre, with no clearance check.
        return _rooms[0].Centre;
    }

    public Vector2 DoorOf(int room)
    {
        var r = _rooms[room];
        var previous = _rooms[Math.Max(0, room - 1)];
        var facing = (previous.Centre - r.Centre).Normalized();
        return Nearest(r.Centre + facing * (r.Radius * 0.55f), StandClearance);
    }

    // ─── the generator ─────────────────────────────────────────────────────

    internal static DungeonLayout Build(int worldSeed, int slot, int floor = 0)
    {
        var chainFloors = TaprootChamber.FloorCount(worldSeed, slot);
        var f = Math.Clamp(floor, 0, Math.Max(0, chainFloors - 1));
        uint baseMix = (uint)(slot * 40503 + 17);
        // Top floor matches the pre-chain roots mouth; deeper floors derive a
        // new mix so each stacked chamber is a different dungeon instance.
        uint floorMix = f == 0
            ? baseMix
            : Zalteno.Core.World.Gen.WorldSeed.Mix(baseMix, (uint)(f * 131071 + 997));
        int seed = (int)Zalteno.Core.World.Gen.WorldSeed
            .Mix((uint)new Zalteno.Core.World.Gen.WorldSeed(worldSeed).Derive("roots.dungeon"), floorMix);
        for (int attempt = 0; attempt < MaxAttempts; attempt++)
        {
            var layout = new DungeonLayout
            {
                Seed = seed, WorldSeedValue = worldSeed, Slot = slot,
                Floor = f, FloorCount = chainFloors,
            };
            // Each attempt draws from its own seed derived from the layout seed, so retries replay
            // identically.
            var rng = new Random(seed + attempt * 7919);
            if (layout.TryPlan(rng, attempt) && layout.Validate()) return layout;
        }
        // Geometrically guaranteed fallback: a plain five-room line that
        // can't fail.
        var fallback = new DungeonLayout
        {
            Seed = seed, WorldSeedValue = worldSeed, Slot = slot, Floor = f,
            FloorCount = chainFloors, IsFallback = true,
        };
        fallback.PlanPlain();
        fallback.Validate();   // result ignored: the fallback stands as it is
        return fallback;
    }

    const int MaxAttempts = 80;

    /// Lay the spine chain.
    bool TryPlan(Random rng, int attempt)
    {
        int midChambers = 3 + rng.Next(3);                // 3..5
        var centres = new List<Vector2>();
        var radii = new List<float>();

        // Entrance.
        float eRadius = 11 + rng.Next(0, 3);
        // The entrance hugs the west edge: radius 11 gives eSpan 79 and x in -75..-67, with z
        // anywhere in ±79.
        int eSpan = (int)(Half - eRadius - 6f);
        centres.Add(new Vector2(-(eSpan - 4) + rng.Next(0, 9), rng.Next(-eSpan, eSpan + 1)));
        radii.Add(eRadius);

        for (int i = 1; i <= midChambers + 1; i++)            // +1 = boss
        {
            bool boss = i == midChambers + 1;
            // Chamber radius 11–16, boss 19–23.
            float radius = boss ? 19 + rng.Next(0, 5) : 11 + rng.Next(0, 6);
            int span = (int)(Half - radius - 6f);
            var from = centres[i - 1];
            float fromRadius = radii[i - 1];
            bool placed = false;
            for (int tries = 0; tries < MaxAttempts && !placed; tries++)
            {
                var candidate = new Vector2(rng.Next(-span, span + 1), rng.Next(-span, span + 1));
                float heading = (float)candidate.DistanceTo(from);
                // Centre spacing is both radii plus 12–44 m of hall: radii 12 and 14 put centres
                // 38–70 m apart.
                if (heading < fromRadius + radius + 12f || heading > fromRadius + radius + 44f) continue;   // walkable, not telepathic
                // the lair keeps well away from the entrance
                if (boss && candidate.DistanceTo(centres[0]) < 100) continue;
                if (!RoomFits(centres, radii, candidate, radius, gap: 9f)) continue;
                if (!CorridorClear(centres, radii, i - 1, from, candidate)) continue;
                centres.Add(candidate);
                radii.Add(radius);
                placed = true;
            }
            // One unplaceable room fails the whole attempt; Build retries with a fresh layout and
            // seed.
            if (!placed) return false;
        }

        for (int i = 0; i < centres.Count; i++)
        {
            var kind = i == 0 ? DungeonRoomKind.Entrance
                : i == centres.Count - 1 ? DungeonRoomKind.Boss : DungeonRoomKind.Chamber;
            _rooms.Add(new DungeonRoom(i, kind, centres[i], radii[i], i));
            if (i > 0) _links.Add((i - 1, i));
        }
        BossIndex = centres.Count - 1;

        // Perimeter lairs attach to the main spine only. They end in short
        // organic alcoves rather than private sub-rooms copied from the boss.
        int optStubs = 1 + rng.Next(0, 3);
        for (int s = 0; s < optStubs; s++)
        {
            for (int tries = 0; tries < 30; tries++)
            {
                // The upper bound BossIndex + 1 makes the host a main-line room, never an earlier
                // alcove.
                int host = rng.Next(0, _rooms.Count - 1 > 0 ? BossIndex + 1 : 1);   // host is any main-line room
                var h = _rooms[host];
                float r = 6 + rng.Next(0, 3);
                int span = (int)(Half - r - 6f);
                var centre = new Vector2(rng.Next(-span, span + 1), rng.Next(-span, span + 1));
                float heading = (float)centre.DistanceTo(h.Centre);
                // Alcove radius 6–8, centred 8–22 m of hall beyond both radii from its host.
                if (heading < h.Radius + r + 8f || heading > h.Radius + r + 22f) continue;
                var cs = new List<Vector2>(); var rs = new List<float>();
                foreach (var room in _rooms) { cs.Add(room.Centre); rs.Add(room.Radius); }
                if (!RoomFits(cs, rs, centre, r, gap: 6f)) continue;
                if (!CorridorClear(cs, rs, host, h.Centre, centre)) continue;
                _rooms.Add(new DungeonRoom(_rooms.Count, DungeonRoomKind.Alcove, centre, r, -1));
                // Alcove links come after every spine link, so the first BossIndex links and
                // corridors are the main line in order.
                _links.Add((host, _rooms.Count - 1));
                break;
            }
        }

        Carve(attempt);
        return true;
    }

    /// The plain fallback dungeon: five named rooms on a straight line.
    void PlanPlain()
    {
        float[] xs = { -72, -36, 0, 36, 66 };
        float[] rs = { 11, 12, 12, 12, 20 };
        for (int i = 0; i < xs.Length; i++)
        {
            // Entrance → 0, boss → the last of the five; anything between is a
            // Chamber, like the path-first generator's.
            var kind = i == 0 ? DungeonRoomKind.Entrance
                : i == xs.Length - 1 ? DungeonRoomKind.Boss : DungeonRoomKind.Chamber;
            _rooms.Add(new DungeonRoom(i, kind, new Vector2(xs[i], 0), rs[i], i));
            if (i > 0) _links.Add((i - 1, i));
        }
        BossIndex = xs.Length - 1;
        Carve(0);
    }

    static bool RoomFits(List<Vector2> centres, List<float> radii, Vector2 candidate,
        float r, float gap)
    {
        for (int i = 0; i < centres.Count; i++)
            if (candidate.DistanceTo(centres[i]) < r + radii[i] + gap) return false;
        return true;
    }

    /// <summary>
    /// fromRoom is skipped because the hall starts at its centre, where the distance is zero. The
    /// candidate isn't in the lists yet, so only other rooms are tested.
    /// </summary>
    static bool CorridorClear(List<Vector2> centres, List<float> radii, int fromRoom,
        Vector2 from, Vector2 to)
    {
        // Other rooms planted on this hall's line would make it neither one
        // story nor two — keep 7 m of wall between corridor and strangers.
        for (int i = 0; i < centres.Count; i++)
            if (i != fromRoom && DistanceToSegment(centres[i], from, to) < radii[i] + 7f) return false;
        return true;
    }

    static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
    {
        var ab = b - a;
        float len = (float)ab.LengthSquared();
        float t = len <= 0.0001f ? 0f : (float)Math.Clamp((p - a).Dot(ab) / len, 0f, 1f);
        return (float)p.DistanceTo(a + ab * t);
    }

    void Carve(int attempt)
    {
        // Rooms first: each room's noisy disc is floor and room cell.
        int noiseSeed = Seed + 101;
        foreach (var r in _rooms)
        {
            // The room's bounding box, clamped to the grid, rather than
            // scanning all 9,216 cells for every room.
            int x0 = Math.Max(1, CellOf((float)(r.Centre.X - r.Radius * 1.3f)));
            int x1 = Math.Min(Size - 2, CellOf((float)(r.Centre.X + r.Radius * 1.3f)));
            int z0 = Math.Max(1, CellOf((float)(r.Centre.Y - r.Radius * 1.3f)));
            int z1 = Math.Min(Size - 2, CellOf((float)(r.Centre.Y + r.Radius * 1.3f)));
            for (int cz = z0; cz <= z1; cz++)
                for (int cx = x0; cx <= x1; cx++)
            {
                var p = new Vector2(CentreOf(cx), CentreOf(cz));
                // Noise ±20 %, so a room's outline is irregular, not a circle.
                float wobble = 1f + 0.20f * Gen.TerrainNoise.Simplex(noiseSeed,
                    (float)p.X * 0.07f, (float)p.Y * 0.07f);
                if (p.DistanceTo(r.Centre) <= r.Radius * wobble)
                {
                    _open[cz * Size + cx] = true;
                    _roomCell[cz * Size + cx] = true;
                }
            }
        }
        // Corridors: a noisy line between the centres, about 5 m wide — wide
        // enough to read as a corridor rather than a drilled tube.
        int corridorSeed = Seed + 202;
        for (int li = 0; li < _links.Count; li++)
        {
            var (a, b) = _links[li];
            Vector2 from = _rooms[a].Centre, to = _rooms[b].Centre;
            float heading = (float)from.DistanceTo(to);
            Vector2 dir = (to - from) / heading, normal = new(-dir.Y, dir.X);

            // Waypoints at most 3 m apart, and at least two segments: a 45 m link gives 15
            // segments.
            int steps = Math.Max(2, (int)MathF.Ceiling(heading / (Cell + 1f)));
            var segment = new Vector2[steps + 1];
            for (int s = 0; s <= steps; s++)
            {
                float u = s / (float)steps;
                // Mid-hall wobble, pinned dead still where it meets a room.
                float anchored = 4f * u * (1 - u);
                float withheld = 7f * Gen.TerrainNoise.Simplex(corridorSeed, u * heading * 0.045f, li * 9.7f + attempt * 0f) * anchored;
                segment[s] = from + dir * (heading * u) + normal * withheld;
            }
            _corridors.Add(segment);

            // Only _open is set: hall cells are open cells outside every room disc, which the wake
            // walk, the door search and the clue spots all rely on.
            for (int s = 0; s < steps; s++) CarveSegment(segment[s], segment[s + 1]);
        }

        // Pillars: small rock columns left standing inside chambers and the boss room.
        var rng = new Random(Seed + 303 + attempt);
        foreach (var r in _rooms)
        {
            int stub = r.Kind switch
            {
                DungeonRoomKind.Chamber => r.Radius >= 13f ? 3 : 2,
                DungeonRoomKind.Boss => 5,
                _ => 0,
            };
            var placed = new List<Vector2>();
            for (int i = 0; i < 60 && placed.Count < stub; i++)
            {
                float ring = r.Radius * (0.4f + 0.35f * (float)rng.NextDouble());
                var dir = new Vector2(rng.Next(-100, 101), rng.Next(-100, 101));
                // The zero vector has no direction and is skipped.
                if (dir.LengthSquared() < 1) continue;
                var p = r.Centre + dir.Normalized() * ring;
                p = new(MathF.Round((float)p.X), MathF.Round((float)p.Y));
                // The 4 m clearance is checked before this pillar is cut. With 5 m from the centre
                // and 6 m from waypoints, the closed cells (within 1.7 m) stay over 3.3 m from the
                // room centre and 4.3 m from any waypoint.
                if (!IsClear(p, 4f) || p.DistanceTo(r.Centre) < 5 ||
                    TooClose(placed, p, 8f) || NearCorridor(p, 6f)) continue;
                placed.Add(p);
                for (int cz = CellOf((float)(p.Y - 2)); cz <= CellOf((float)(p.Y + 2)); cz++)
                    for (int cx = CellOf((float)(p.X - 2)); cx <= CellOf((float)(p.X + 2)); cx++)
                    {
                        float dx = CentreOf(cx) - (float)p.X, dz = CentreOf(cz) - (float)p.Y;
                        // Only _open is cleared; _roomCell stays set, and IsRoomCell hides it by
                        // requiring an open cell. The site is rounded to whole metres and cell
                        // centres sit on odd metres, so a pillar closes 1, 2 or 4 cells: at (0, 0)
                        // the four centres at (±1, ±1) lie 1.41 m away, inside 1.7 m.
                        if (dx * dx + dz * dz <= 2.89f && cx > 0 && cx < Size - 1 && cz > 0 && cz < Size - 1)
                            _open[cz * Size + cx] = false;
                    }
            }
        }

        // Only cave reachable from the mouth counts as floor.
        DropIslands();
        // Stairs before doors and clues: clue spots keep clear of the stairs.
        PlaceStairs();
        if (HasStairsDown) PlaceStairsDown();
        else if (HasBossExit) PlaceBossExit();
        PlaceDoors();
        if (IsBottomFloor) PlaceClues();
    }

    /// Capsule carve between two corridor waypoints: every cell centre within
    /// the half-width of the segment is floor, so adjoining waypoints can never
    /// pinch the bore into separate pieces.
    void CarveSegment(Vector2 a, Vector2 b)
    {
        // Box margin is the half-width plus one cell, so no cell whose centre lies within 2.4 m is
        // missed. The bore is about 4.8 m wide, two to three cells across.
        float reach = CorridorHalfWidth + 2.0f;
        int x0 = Math.Max(1, CellOf((float)Math.Min(a.X, b.X) - reach));
        int x1 = Math.Min(Size - 2, CellOf((float)Math.Max(a.X, b.X) + reach));
        int z0 = Math.Max(1, CellOf((float)Math.Min(a.Y, b.Y) - reach));
        int z1 = Math.Min(Size - 2, CellOf((float)Math.Max(a.Y, b.Y) + reach));
        for (int cz = z0; cz <= z1; cz++)
            for (int cx = x0; cx <= x1; cx++)
                if (DistanceToSegment(new Vector2(CentreOf(cx), CentreOf(cz)), a, b)
                    <= CorridorHalfWidth) _open[cz * Size + cx] = true;
    }

    bool NearCorridor(Vector2 at, float within)
    {
        foreach (var segment in _corridors)
            foreach (var p in segment)
                if (p.DistanceSquaredTo(at) < within * within) return true;
        return false;
    }

    /// <summary>
    /// Flood fills 4-connected floor from the entrance centre cell and closes the rest, including
    /// pockets joined only corner to corner. If the start cell is closed, every cell is dropped and
    /// Validate fails on OpenCount.
    /// </summary>
    void DropIslands()
    {
        var entrance = _rooms[EntranceIndex].Centre;
        int start = CellOf((float)entrance.Y) * Size + CellOf((float)entrance.X);
        var seen = new bool[Size * Size];
        var queue = new Queue<int>();
        if (_open[start]) { seen[start] = true; queue.Enqueue(start); }
        while (queue.Count > 0)
        {
            int i = queue.Dequeue();
            int cx = i % Size, cz = i / Size;
            foreach (var (dx, dz) in Four)
            {
                int nx = cx + dx, nz = cz + dz;
                if (!IsOpenCell(nx, nz)) continue;
                int n = nz * Size + nx;
                if (seen[n]) continue;
                seen[n] = true;
                queue.Enqueue(n);
            }
        }
        for (int i = 0; i < _open.Length; i++) _open[i] = _open[i] && seen[i];
    }

    /// The entrance stairs get a head: carved open, away from the first
    /// corridor, so they never emerge into a wall.
    void PlaceStairs()
    {
        var entrance = _rooms[EntranceIndex];
        // The third waypoint of corridor 0, the entrance-to-first-chamber hall starting at the
        // entrance centre, lies at most about 6 m along it and gives the hall's direction.
        Vector2 down = _corridors.Count > 0 && _corridors[0].Length > 1
            ? _corridors[0][Math.Min(2, _corridors[0].Length - 1)] : entrance.Centre + new Vector2(1, 0);
        Vector2 away = entrance.Centre - down;
        StairsDirection = away.LengthSquared() < 0.01f ? new Vector2(-1, 0) : away.Normalized();
        // The head retreats to the deepest clear floor on its line.
        var head = entrance.Centre;
        // Walk out in 0.5 m steps to 1.4 radii and keep the last point with 1.6 m clearance; the
        // first blocked step ends the walk, so the head never jumps a pillar to floor beyond. If
        // the first step is blocked, the head stays on the centre.
        for (float r = 1f; r < entrance.Radius * 1.4f; r += 0.5f)
        {
            var p = entrance.Centre + StairsDirection * r;
            if (!IsClear(p, 1.6f)) break;
            head = p;
        }
        Stairs = head;
    }

    /// Middle-floor only: the descent well in the **boss corner** (outer end),
    /// opposite the entrance hall — same role as the bottom floor's vault exit.
    void PlaceStairsDown()
    {
        PlaceVaultFarWall(out var head, out var dir);
        StairsDown = head;
        StairsDownDirection = dir;
    }

    /// Bottom floor only: a plain emergence well in the boss corner.
    void PlaceBossExit()
    {
        PlaceVaultFarWall(out var head, out var dir);
        BossExit = head;
        BossExitDirection = dir;
    }

    void PlaceVaultFarWall(out Vector2 head, out Vector2 dir)
    {
        var boss = _rooms[BossIndex];
        var approach = _rooms[Math.Max(0, BossIndex - 1)];
        var away = boss.Centre - approach.Centre;
        // Points from the approach chamber through the boss centre, so the well sits on the side
        // away from where the party comes in.
        dir = away.LengthSquared() < 0.01f ? new Vector2(1, 0) : away.Normalized();
        head = boss.Centre;
        for (float r = 1f; r < boss.Radius * 1.4f; r += 0.5f)
        {
            var p = boss.Centre + dir * r;
            if (!IsClear(p, 1.6f)) break;
            head = p;
        }
    }

    /// Locked room doors: at most one in each corridor throat per end. The
    /// boss vault door on the bottom floor needs room for its code pad.
    void PlaceDoors()
    {
        _doors.Clear();
        // _links[li] and _corridors[li] describe the same hall: Carve builds one corridor per
        // link, in link order, spine links first and alcove links after. Reordering either list
        // breaks the pairing.
        for (int li = 0; li < _links.Count && li < _corridors.Count; li++)
        {
            var (roomA, roomB) = _links[li];
            var segment = _corridors[li];
            if (segment.Length < 3) continue;

            // Last waypoint before the corridor enters the far room.
            int endWaypoint = -1;
            for (int i = segment.Length - 2; i >= 0; i--)
            {
                bool current = IsRoomCell(CellOf((float)segment[i].X), CellOf((float)segment[i].Y));
                bool next = IsRoomCell(CellOf((float)segment[i + 1].X), CellOf((float)segment[i + 1].Y));
                if (!current && next) { endWaypoint = i; break; }
            }
            // First waypoint where the corridor leaves the near room.
            int startWaypoint = -1;
            for (int i = 0; i < segment.Length - 1; i++)
            {
                bool current = IsRoomCell(CellOf((float)segment[i].X), CellOf((float)segment[i].Y));
                bool next = IsRoomCell(CellOf((float)segment[i + 1].X), CellOf((float)segment[i + 1].Y));
                if (current && !next) { startWaypoint = i; break; }
            }

            var samples = SampleCorridorPolyline(segment);
            if (samples.Count < 3) continue;

            // Distance along the throat from the mouth (0) toward the room chord (+).
            float mouthDist = endWaypoint >= 0
                ? ClosestSampleDistance(samples, (segment[endWaypoint] + segment[endWaypoint + 1]) * 0.5f)
                : samples[^1].Dist * 0.65f;
            // Path distance where the corridor leaves room A, or 35 % of the path when no waypoint
            // pair crosses its edge; mouthDist does the same for room B at 65 %.
            float roomChord = startWaypoint >= 0
                ? ClosestSampleDistance(samples, (segment[startWaypoint] + segment[startWaypoint + 1]) * 0.5f)
                : samples[^1].Dist * 0.35f;
            // Hall length between the two room edges, floored at 0 when they cross.
            float throatLen = MathF.Max(0f, mouthDist - roomChord);
            // Only the approach-to-boss link on the bottom floor needs code-pad space.
            bool canCodePad = IsBottomFloor && roomB == BossIndex && roomA == BossIndex - 1;
            // Search windows from each end: 88 % of the throat clamped to 3.5–16 m at room B's
            // end, 85 % clamped to 3.5–14 m at room A's. A 10 m throat gives 8.8 m and 8.5 m; the
            // windows overlap, so both ends can pick nearby spots, which TryAddDoor then merges.
            float bossBack = MathF.Min(16f, MathF.Max(3.5f, throatLen * 0.88f));
            // stepSign -1 searches back from room B's end and the door belongs to B; +1 searches
            // forward from room A's end and the door belongs to A. Either way the tangent, and so
            // intoRoom, points at the owning room.
            if (FindBestThroatDoor(samples, mouthDist, stepSign: -1, bossBack, canCodePad,
                    out var bossWall, out var bossInto, out var bossLeft, out var bossRight,
                    out var bossTall))
                TryAddDoor(roomB, roomA, bossWall, bossInto, bossLeft, bossRight, bossTall);

            float alcoveBack = MathF.Min(14f, MathF.Max(3.5f, throatLen * 0.85f));
            if (FindBestThroatDoor(samples, roomChord, stepSign: +1, alcoveBack,
                    requireCodePadSpace: false,
                    out var openWall, out var openInto, out var openLeft, out var openRight,
                    out var openTall))
                TryAddDoor(roomA, roomB, openWall, openInto, openLeft, openRight, openTall);
        }
    }

    /// Polyline samples: position + distance from path start.
    static List<(Vector2 Pos, float Dist)> SampleCorridorPolyline(Vector2[] path)
    {
        var samples = new List<(Vector2, float)>(path.Length * 6);
        float dist = 0f;
        samples.Add((path[0], 0f));
        const float sampleStep = 0.5f;
        for (int seg = 0; seg < path.Length - 1; seg++)
        {
            var a = path[seg];
            var b = path[seg + 1];
            float segLen = (float)a.DistanceTo(b);
            if (segLen < 0.01f) continue;
            // Samples at most 0.5 m apart with cumulative path distance: a 3 m segment adds six.
            // Zero-length segments add nothing.
            int stepCount = Math.Max(1, (int)MathF.Ceiling(segLen / sampleStep));
            for (int t = 1; t <= stepCount; t++)
            {
                float f = t / (float)stepCount;
                dist += segLen / stepCount;
                samples.Add((a + (b - a) * f, dist));
            }
        }
        return samples;
    }

    static float ClosestSampleDistance(List<(Vector2 Pos, float Dist)> samples, Vector2 target)
    {
        float best = float.MaxValue;
        float bestDist = 0f;
        for (int i = 0; i < samples.Count; i++)
        {
            var d = (float)samples[i].Pos.DistanceSquaredTo(target);
            if (d < best) { best = d; bestDist = samples[i].Dist; }
        }
        return bestDist;
    }

    /// Closed threshold where the floorplan meets rock, walking off the chord:
    /// the throat sample with the narrowest walls on both sides, each side
    /// still at least 1.1 m clear.
    ///
    /// <paramref name="requireCodePadSpace"/>: boss-vault doors need open floor
    /// 1.8 m behind the threshold for the code pad.
    bool FindBestThroatDoor(List<(Vector2 Pos, float Dist)> samples, float mouthDist,
        int stepSign, float maxBack, bool requireCodePadSpace,
        out Vector2 bestPos, out Vector2 bestIntoRoom,
        out float bestLeft, out float bestRight, out bool bestTall)
    {
        bestPos = Vector2.Zero;
        bestIntoRoom = Vector2.Down;
        bestLeft = CorridorHalfWidth;
        bestRight = CorridorHalfWidth;
        bestTall = false;
        float bestScore = float.MaxValue;
        bool found = false;

        for (int i = 1; i < samples.Count - 1; i++)
        {
            float back = (samples[i].Dist - mouthDist) * stepSign;
            if (back < 0 || back > maxBack) continue;
            var pos = samples[i].Pos;
            if (!IsOpen((float)pos.X, (float)pos.Y)) continue;

            // Tangent over about ±1.5 m of path, three samples each way, to smooth the corridor's
            // wobble.
            int lo = Math.Max(0, i - 3);
            int hi = Math.Min(samples.Count - 1, i + 3);
            var tangent = stepSign < 0
                ? samples[hi].Pos - samples[lo].Pos
                : samples[lo].Pos - samples[hi].Pos;
            if (tangent.LengthSquared() < 0.001f) continue;
            var forward = tangent.Normalized();
            var plusX = new Vector2(forward.Y, -forward.X);

            float leftRock = RayToRock(pos, -plusX, 24f);
            float rightRock = RayToRock(pos, plusX, 24f);
            // Shift toward the roomier side, at most 2 m, to centre the door in the bore: rock at
            // 1 m left and 4 m right moves it 1.5 m right, leaving 2.5 m each side.
            float lateral = Math.Clamp((rightRock - leftRock) * 0.5f, -2f, 2f);
            var throat = pos + plusX * lateral;
            if (!IsOpen((float)throat.X, (float)throat.Y)) throat = pos;

            // Too pinched on either side: skip this throat.
            MeasureBulkheadSpan(throat, forward, plusX, out float leftSpan,
                out float rightSpan, out float minClearLeft, out float minClearRight,
                out bool underTall);
            if (minClearLeft < 1.1f || minClearRight < 1.1f) continue;

            if (requireCodePadSpace)
            {
                // The pad site is 1.8 m on the hall side of the threshold, opposite intoRoom.
                var padSite = throat - forward * 1.8f;
                if (!IsOpen((float)padSite.X, (float)padSite.Y)) continue;
            }

            // Narrow walls win; a tall ceiling over the throat, lopsided walls
            // and depth past the mouth all cost.
            float wallSpan = leftSpan + rightSpan;
            float tallBonus = underTall ? 8f : 0f;
            float asymmetry = MathF.Abs(leftSpan - rightSpan) * 0.35f;
            float depthBonus = back * 0.14f;
            // Lowest score wins and the earlier sample keeps ties. Spans 2.5 + 2.5 at 4 m back
            // score 5 + 0 + 0.56 = 5.56; the same spot under a tall ceiling scores 13.56.
            float score = wallSpan + tallBonus + asymmetry + depthBonus;
            if (score < bestScore)
            {
                bestScore = score;
                bestPos = throat;
                bestIntoRoom = forward;
                bestLeft = leftSpan;
                bestRight = rightSpan;
                bestTall = underTall;
                found = true;
            }
        }

        return found;
    }

    float RayToRock(Vector2 origin, Vector2 dir, float maxDist)
    {
        const float rayStep = 0.25f;
        // Steps of 0.25 m; the origin itself is never tested, so the result is at least 0.25 m.
        // Points off the grid count as rock.
        for (float d = rayStep; d <= maxDist; d += rayStep)
            if (!IsOpen((float)(origin.X + dir.X * d), (float)(origin.Y + dir.Y * d))) return d;
        return maxDist;
    }

    void MeasureBulkheadSpan(Vector2 origin, Vector2 intoRoom, Vector2 plusX,
        out float leftSpan, out float rightSpan,
        out float minClearLeft, out float minClearRight, out bool underTall)
    {
        leftSpan = 0f;
        rightSpan = 0f;
        minClearLeft = float.MaxValue;
        minClearRight = float.MaxValue;

        // Three strips, 0.65 m either side of the threshold along intoRoom: spans keep the widest
        // reading, clearances the tightest.
        foreach (float frac in new[] { -0.65f, 0f, 0.65f })
        {
            var strip = origin + intoRoom * frac;
            float left = RayToRock(strip, -plusX, 26f);
            float right = RayToRock(strip, plusX, 26f);
            leftSpan = MathF.Max(leftSpan, left);
            rightSpan = MathF.Max(rightSpan, right);
            minClearLeft = MathF.Min(minClearLeft, left);
            minClearRight = MathF.Min(minClearRight, right);
        }

        // Under a tall ceiling: any room cell across the span.
        underTall = false;
        // The break leaves only the inner loop; the !underTall condition then ends the outer one.
        for (float x = -leftSpan; x <= rightSpan && !underTall; x += 0.5f)
            foreach (float d in new[] { -0.55f, 0f, 0.55f })
            {
                var probe = origin + plusX * x + intoRoom * d;
                if (IsRoomCell(CellOf((float)probe.X), CellOf((float)probe.Y))) { underTall = true; break; }
            }
    }

    void TryAddDoor(int roomIdx, int otherIdx, Vector2 at, Vector2 intoRoom,
        float leftSpan, float rightSpan, bool underTall)
    {
        // The vault door: the boss room on the bottom floor, entered from its approach.
        bool bossVault = IsBottomFloor && roomIdx == BossIndex && otherIdx == BossIndex - 1;

        // Doors within 6.5 m of each other are one door: the first such existing door is kept or
        // replaced in place, keeping its index, and nothing is added. A vault door beats any other
        // and is never displaced; otherwise a door outside a tall ceiling beats one under it, and
        // a narrower one wins only by more than 0.5 m.
        for (int i = 0; i < _doors.Count; i++)
        {
            var pos = _doors[i].Position;
            if (pos.DistanceSquaredTo(at) >= 6.5 * 6.5) continue;
            var cur = _doors[i];
            bool better;
            if (bossVault && !cur.IsBossVaultDoor) better = true;
            else if (cur.IsBossVaultDoor) better = false;
            else if (cur.UnderTallCeiling != underTall)
                better = !underTall;
            else
                better = leftSpan + rightSpan + 0.5f < cur.LeftSpan + cur.RightSpan;
            if (better)
                _doors[i] = new DungeonDoorSite(i, roomIdx, otherIdx, at, intoRoom,
                    bossVault, leftSpan, rightSpan, underTall);
            return;
        }
        _doors.Add(new DungeonDoorSite(_doors.Count, roomIdx, otherIdx, at, intoRoom,
            bossVault, leftSpan, rightSpan, underTall));
    }

    /// <summary>
    /// Four clue anchors on the bottom floor. The boss room and the alcoves
    /// hung off it carry none; two other alcoves come first, then chambers,
    /// the remaining alcoves, and the entrance as filler.
    /// </summary>
    void PlaceClues()
    {
        _clues.Clear();
        // The boss room and its own alcoves are kept free of clues.
        var priority = new HashSet<int> { BossIndex };
        foreach (var (a, b) in _links)
        {
            if (a == BossIndex && _rooms[b].Kind == DungeonRoomKind.Alcove) priority.Add(b);
            else if (b == BossIndex && _rooms[a].Kind == DungeonRoomKind.Alcove) priority.Add(a);
        }
        const int clueCount = 4;
        const int alcovesFirst = 2;   // spread the clues across the spine lairs

        var hosts = new List<int>(clueCount);
        var alcoves = new List<int>();
        var chambers = new List<int>();
        foreach (var r in _rooms)
        {
            if (priority.Contains(r.Index)) continue;
            if (r.Kind == DungeonRoomKind.Alcove) alcoves.Add(r.Index);
            else if (r.Kind == DungeonRoomKind.Chamber) chambers.Add(r.Index);
        }
        // Example: alcoves [7, 8] and chambers [1, 2, 3, 4] give hosts 7, 8, 1, 2. With no alcoves
        // and three chambers, the entrance is the fourth.
        int take = Math.Min(alcovesFirst, alcoves.Count);
        for (int i = 0; i < take && hosts.Count < clueCount; i++) hosts.Add(alcoves[i]);
        for (int i = 0; i < chambers.Count && hosts.Count < clueCount; i++) hosts.Add(chambers[i]);
        for (int i = take; i < alcoves.Count && hosts.Count < clueCount; i++) hosts.Add(alcoves[i]);
        if (hosts.Count < clueCount) hosts.Add(EntranceIndex);   // the entrance as filler
        int recycle = 0;
        while (hosts.Count < clueCount && chambers.Count > 0)
            hosts.Add(chambers[recycle++ % chambers.Count]);

        var placed = new List<Vector2>(clueCount);
        for (int digit = 0; digit < hosts.Count && digit < clueCount; digit++)
        {
            var room = _rooms[hosts[digit]];
            Vector2? at = FindClueSpot(room, digit, placed);
            if (at is not { } spot) continue;
            var toward = room.Centre - spot;
            var facing = toward.LengthSquared() > 0.01f ? toward.Normalized() : Vector2.Down;
            placed.Add(spot);
            _clues.Add(new DungeonClueSite(digit, room.Index, spot, facing));
        }
    }

    /// A clear spot on a ring at 74, 62, 50 or 35 % of the room's radius, on
    /// room floor and away from the stairs, doors and other clues; failing
    /// that, the nearest clear spot to the room's centre.
    Vector2? FindClueSpot(DungeonRoom room, int digit, List<Vector2> existing)
    {
        // Each room and digit start on a different spoke; the uint cast keeps the index
        // non-negative.
        int turn = (int)((uint)(Seed + room.Index * 19 + digit * 7) % (uint)Wheel.Length);
        foreach (float fraction in new[] { 0.74f, 0.62f, 0.5f, 0.35f })
        {
            for (int k = 0; k < Wheel.Length; k++)
            {
                var dir = Wheel[(turn + k) % Wheel.Length];
                var at = room.Centre + dir * (room.Radius * fraction);
                if (!IsClear(at, StandClearance)) continue;
                if (!IsRoomCell(CellOf((float)at.X), CellOf((float)at.Y))) continue;   // not up a door mouth
                // Keep clues off the stairs.
                if (at.DistanceSquaredTo(Stairs) < 4.5f * 4.5f) continue;
                bool nearDoor = false;
                foreach (var door in _doors)
                    if (door.Position.DistanceSquaredTo(at) < 4.5f * 4.5f) { nearDoor = true; break; }
                if (nearDoor) continue;
                if (TooClose(existing, at, 4f)) continue;
                return at;
            }
        }
        // This fallback skips the room-floor, stairs, door and spacing rules.
        return Nearest(room.Centre, StandClearance);   // a small room: at least plant it in the middle
    }

    // ─── the continuity the router enforces, rather than hopes ─────────────

    bool Validate()
    {
        // Both planners give at least five rooms. 600 open cells is 2,400 m², about 6.5 % of the
        // grid.
        if (_rooms.Count < 5 || OpenCount < 600) return false;
        foreach (var r in _rooms)
        {
            if (!IsClear(r.Centre, 1f)) return false;
            if (r.Index != EntranceIndex &&
                PathLength(_rooms[EntranceIndex].Centre, r.Centre) < 0f) return false;
        }
        // Every waypoint must still be floor after pillars and DropIslands.
        foreach (var segment in _corridors)
            foreach (var p in segment) if (!IsClear(p, 0.6f)) return false;

        if (!IsClear(Stairs, 1.4f) || Arrival(0).DistanceTo(Stairs) < 7 ||
            !IsClear(Arrival(0), StandClearance)) return false;
        if (HasStairsDown)
        {
            if (!IsClear(StairsDown, 1.4f) || StairsDownArrival(0).DistanceTo(StairsDown) < 5.5 ||
                !IsClear(StairsDownArrival(0), StandClearance)) return false;
        }
        if (HasBossExit)
        {
            if (!IsClear(BossExit, 1.4f) || BossArrival(0).DistanceTo(BossExit) < 6.4f) return false;
        }

        // Deeper = farther on: the boss is the farthest main-line room from the entrance.
        float toLair = PathLength(_rooms[EntranceIndex].Centre, _rooms[BossIndex].Centre);
        if (toLair < 60) return false;
        // Alcoves are not compared: only chambers must be nearer than the boss, which must be at
        // least 60 m of walking away.
        for (int i = 1; i < BossIndex; i++)
            if (PathLength(_rooms[EntranceIndex].Centre, _rooms[i].Centre) >= toLair) return false;
        return true;
    }
}
